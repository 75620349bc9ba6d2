/*
 * Fills a copy of a Word attendance template with header text, logos, a term meeting title and
 * male and female learner rows. ExportFromTemplate copies the template to the target path and
 * opens the copy. It treats the first body table as the header and the second as the attendance
 * table. It finds row prototypes, removes all rows after the first two, then WriteGroup clones the
 * prototypes once per group and once per learner. ReplaceParagraphs and SetParagraphText rewrite
 * cell text while keeping existing run formatting, and ReplaceLogo points each header image at a
 * new image part.
 */
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CyreDor.Application.ViewModels;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;

namespace CyreDor.Application.Services;

public static class HrptaAttendanceWordExportService
{
    /// <summary>
    /// Image bytes fed into a PNG part when a logo path is blank or the file does not exist, so the
    /// logo slot still references an image part.
    /// </summary>
    private static readonly byte[] BlankLogo = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYGBgAAAABQABpfZFQAAAAABJRU5ErkJggg==");

    public static void ExportFromTemplate(
        string filePath,
        string templatePath,
        OfficialListWordExportContext context,
        int term,
        DateTime meetingDate,
        IReadOnlyList<ClassAdvisoryStudentRow> maleStudents,
        IReadOnlyList<ClassAdvisoryStudentRow> femaleStudents)
    {
        // Only 1 to 3 get past this check, so the switch default below only ever receives 3.
        if (term is < 1 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(term));
        }

        // Full paths are compared without regard to case because editing the copy in place would
        // otherwise rewrite the template itself.
        if (Path.GetFullPath(filePath).Equals(Path.GetFullPath(templatePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Choose a different location so the attendance template is not overwritten.");
        }

        // The template is only read; any existing file at filePath is replaced, and every later
        // edit goes to the copy.
        File.Copy(templatePath, filePath, overwrite: true);
        using var document = WordprocessingDocument.Open(filePath, isEditable: true);
        var main = document.MainDocumentPart
            ?? throw new InvalidOperationException("Attendance template has no document.");
        var body = main.Document.Body
            ?? throw new InvalidOperationException("Attendance template has no body.");
        var tables = body.Elements<Table>().ToList();
        if (tables.Count < 2)
        {
            throw new InvalidOperationException("Attendance template tables are missing.");
        }

        // The header row is expected to have the division logo in cell 0, the text in cell 1 and
        // the school logo in cell 2.
        var header = tables[0].Elements<TableRow>().First().Elements<TableCell>().ToList();
        ReplaceParagraphs(header[1],
            $"Schools Division of {context.DivisionName.Trim()}",
            context.SchoolName.Trim().ToUpperInvariant(),
            context.CityName.Trim());
        ReplaceLogo(main, header[0], context.DivisionLogoPath);
        ReplaceLogo(main, header[2], context.SchoolLogoPath);

        var attendance = tables[1];
        var rows = attendance.Elements<TableRow>().ToList();
        var title = rows[0].Elements<TableCell>().First();
        var term2Text = term switch
        {
            1 => "1ST",
            2 => "2ND",
            _ => "3RD"
        };
        // The title cell's first line keeps its existing text. The date uses the en-US culture, so
        // the month name is English on any machine before it is uppercased. A blank school year
        // still produces a paragraph, but an empty one.
        ReplaceParagraphs(title,
            title.Elements<Paragraph>().First().InnerText,
            $"{term2Text} TERM HRPTA MEETING",
            meetingDate.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-US")).ToUpperInvariant(),
            context.GradeSection.Trim().ToUpperInvariant(),
            string.IsNullOrWhiteSpace(context.SchoolYear) ? string.Empty : $"SY {context.SchoolYear.Trim()}");

        // The second row also has five cells, so it is excluded by reference. Both prototypes are
        // captured before the removal below, and the detached rows can still be cloned.
        var studentPrototype = rows.FirstOrDefault(row =>
                row.Elements<TableCell>().Count() == 5 && row != rows[1])
            ?? throw new InvalidOperationException("Attendance template has no learner row.");
        var groupPrototype = rows.FirstOrDefault(row => row.Elements<TableCell>().Count() == 3)
            ?? throw new InvalidOperationException("Attendance template has no group row.");
        // Only the title row and the column heading row survive; every learner and group row is
        // rebuilt from the prototypes.
        foreach (var row in rows.Skip(2))
        {
            row.Remove();
        }

        // TableHeader makes both kept rows repeat at the top of each page when the table runs over
        // several pages.
        foreach (var row in rows.Take(2))
        {
            var rowProperties = row.GetFirstChild<TableRowProperties>()
                ?? row.PrependChild(new TableRowProperties());
            if (rowProperties.GetFirstChild<TableHeader>() == null)
            {
                rowProperties.Append(new TableHeader());
            }
        }

        WriteGroup(attendance, groupPrototype, studentPrototype, "MALE", maleStudents);
        WriteGroup(attendance, groupPrototype, studentPrototype, "FEMALE", femaleStudents);

        // The adviser name goes into the paragraph just before the one reading "Adviser". If no
        // such paragraph exists, or nothing precedes it, this step is skipped without error.
        var adviser = body.Elements<Paragraph>()
            .FirstOrDefault(p => p.InnerText.Trim().Equals("Adviser", StringComparison.OrdinalIgnoreCase))
            ?.PreviousSibling<Paragraph>();
        if (adviser != null)
        {
            SetParagraphText(adviser, context.AdviserName.Trim().ToUpperInvariant());
        }

        document.PackageProperties.Creator = "CyreDor";
        document.PackageProperties.LastModifiedBy = "CyreDor";
        document.PackageProperties.Title = "HRPTA Attendance Sheet";
        // Disposing the document at the end of the using block writes the package to disk.
        main.Document.Save();
    }

    private static void WriteGroup(
        Table table,
        TableRow groupPrototype,
        TableRow studentPrototype,
        string label,
        IReadOnlyList<ClassAdvisoryStudentRow> students)
    {
        // The group row keeps the prototype's layout. The label goes in the first cell and every
        // other cell is cleared.
        var groupRow = (TableRow)groupPrototype.CloneNode(true);
        var groupCells = groupRow.Elements<TableCell>().ToList();
        for (var index = 0; index < groupCells.Count; index++)
        {
            ReplaceParagraphs(groupCells[index], index == 0 ? label : string.Empty);
        }
        table.Append(groupRow);

        foreach (var student in students)
        {
            var row = (TableRow)studentPrototype.CloneNode(true);
            var rowProperties = row.GetFirstChild<TableRowProperties>()
                ?? row.PrependChild(new TableRowProperties());
            // CantSplit stops a learner row from breaking across a page boundary.
            if (rowProperties.GetFirstChild<CantSplit>() == null)
            {
                rowProperties.Append(new CantSplit());
            }
            var cells = row.Elements<TableCell>().ToList();
            // The five values map to the five prototype cells in order, and the last two cells are
            // cleared.
            var values = new[]
            {
                student.LastName.Trim().ToUpperInvariant(),
                student.FirstName.Trim().ToUpperInvariant(),
                student.MiddleInitial.Trim().ToUpperInvariant(),
                string.Empty,
                string.Empty
            };
            for (var index = 0; index < 5; index++)
            {
                ReplaceParagraphs(cells[index], values[index]);
            }

            table.Append(row);
        }
    }

    /// <summary>
    /// Matches the cell's paragraph count to values. With 3 paragraphs and 5 values, 2 unformatted
    /// paragraphs are appended; with 3 paragraphs and 1 value, the last 2 are removed.
    /// </summary>
    private static void ReplaceParagraphs(TableCell cell, params string[] values)
    {
        var paragraphs = cell.Elements<Paragraph>().ToList();
        while (paragraphs.Count < values.Length)
        {
            var paragraph = new Paragraph();
            cell.Append(paragraph);
            paragraphs.Add(paragraph);
        }

        for (var index = 0; index < values.Length; index++)
        {
            SetParagraphText(paragraphs[index], values[index]);
        }

        foreach (var paragraph in paragraphs.Skip(values.Length))
        {
            paragraph.Remove();
        }
    }

    private static void SetParagraphText(Paragraph paragraph, string text)
    {
        // Clones the first run formatting found before the runs are removed, so the single new run
        // keeps it. ParagraphProperties children are kept.
        var properties = paragraph.Descendants<RunProperties>().FirstOrDefault()?.CloneNode(true);
        foreach (var child in paragraph.ChildElements.Where(element => element is not ParagraphProperties).ToList())
        {
            child.Remove();
        }

        var run = new Run();
        if (properties != null)
        {
            run.Append(properties);
        }

        // Preserve keeps leading and trailing spaces in the text.
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        paragraph.Append(run);
    }

    private static void ReplaceLogo(MainDocumentPart main, TableCell cell, string? imagePath)
    {
        var blip = cell.Descendants<Blip>().FirstOrDefault()
            ?? throw new InvalidOperationException("Attendance template logo slot is missing.");
        var oldId = blip.Embed?.Value;
        var hasImage = !string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath);
        // An unsupported extension throws here, before any part is added to the document.
        var partType = hasImage ? GetImagePartType(imagePath!) : ImagePartType.Png;
        var imagePart = main.AddImagePart(partType);
        using (Stream imageStream = hasImage
            ? File.OpenRead(imagePath!)
            : new MemoryStream(BlankLogo))
        {
            imagePart.FeedData(imageStream);
        }

        blip.Embed = main.GetIdOfPart(imagePart);
        // The old part is deleted only when no Blip in the main document still uses its id. If
        // both header cells share one image part, the first call keeps it and the second call
        // deletes it.
        if (!string.IsNullOrEmpty(oldId) &&
            !main.Document.Descendants<Blip>().Any(item => item.Embed?.Value == oldId))
        {
            main.DeletePart(oldId);
        }
    }

    private static PartTypeInfo GetImagePartType(string path)
    {
        // Only the file extension is matched, ignoring case; the file contents are not checked.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => ImagePartType.Png,
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            ".gif" => ImagePartType.Gif,
            ".bmp" => ImagePartType.Bmp,
            ".tif" or ".tiff" => ImagePartType.Tiff,
            _ => throw new InvalidOperationException("Use a PNG, JPEG, GIF, BMP, or TIFF school logo.")
        };
    }
}
