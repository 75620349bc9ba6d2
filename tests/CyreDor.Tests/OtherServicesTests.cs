/*
 * Exports school forms to files in a temp folder and opens the results with ClosedXML or Open XML
 * to check their layout. The checks cover splitting the books form across sheets, merging program
 * break rows and paging the final notices.
 */
using ClosedXML.Excel;
using CyreDor.Application.Services;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace CyreDor.Tests;

public sealed class OtherServicesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes to its own temp folder,
    /// which Dispose deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cyredor-export-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Books_form_is_written_on_one_sheet_per_eight_books()
    {
        // Nine books are one more than a sheet holds, so a second sheet is needed.
        var form = new BooksIssuedReturnedFormStore
        {
            Books = Enumerable.Range(1, 9).Select(index => new BooksIssuedReturnedBookStore { Title = $"Book {index}" }).ToList(),
            Learners = [new() { StudentName = "Reyes, Ana", IsFemale = true }],
        };
        var path = Path.Combine(_folder, "sf3.xlsx");

        BooksIssuedReturnedExcelExportService.Export(path, new("301234", "Rizal HS", "2026-2027", "7", "Rose", "Ms. Cruz"), form);

        using var workbook = new XLWorkbook(path);
        // Sheet names give the book range, so the ninth book appears as "9-9".
        Assert.Equal(["SF3 Books 1-8", "SF3 Books 9-9"], workbook.Worksheets.Select(sheet => sheet.Name));
    }

    [Fact]
    public void Program_break_rows_span_the_five_weekdays()
    {
        var path = Path.Combine(_folder, "program.docx");

        // A break row has no per-day subjects; its MergedText is written across the day columns.
        ProgramWordExportService.ExportSchedule(path, "Class Program", "Grade 7 - Rose", [
            new ProgramWordExportRow("7:00-8:00", "Math", "Math", "Math", "Math", "Math"),
            new ProgramWordExportRow("8:00-8:15", Kind: ProgramWordExportRowKind.Break, MergedText: "Health Break")]);

        using var document = WordprocessingDocument.Open(path, false);
        var rows = document.MainDocumentPart!.Document.Body!.Descendants<TableRow>().ToList();
        var breakRow = rows.Single(row => row.InnerText.Contains("Health Break"));
        // The last cell of the break row spans five grid columns, one for each weekday.
        Assert.Equal(5, breakRow.Elements<TableCell>().Last().TableCellProperties!.GridSpan!.Val!.Value);
    }

    [Fact]
    public void Final_notice_gives_each_learner_a_page_listing_their_requirements()
    {
        var path = Path.Combine(_folder, "notice.docx");

        // Two learners, the second with two requirements.
        TaskTrackerFinalNoticeWordExportService.Export(path, new("Rizal HS", "7 - Rose", "Math", "Term 1", new DateTime(2026, 3, 5), ""),
            [new("Ana", ["Essay"]), new("Ben", ["Quiz", "Project"])]);

        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart!.Document.Body!;
        // Two learners need one page break, placed before the second learner's page.
        Assert.Single(body.Descendants<PageBreakBefore>());
        Assert.Contains("Project", body.InnerText);
        // The date argument appears in the document written out with the month name.
        Assert.Contains("March 5, 2026", body.InnerText);
    }
}
