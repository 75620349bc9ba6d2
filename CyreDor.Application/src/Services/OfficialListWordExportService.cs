/*
 * Fills a Word official-list template with class data by copying the template to the target path,
 * opening the copy for editing and rewriting its text in place before saving. Labels are found by
 * matching top-level paragraph text, the school header as the first row of the second top-level
 * table, and the learner list as the first top-level table. Every text write goes through
 * SetParagraphText, which keeps the first run's formatting and replaces all runs with a single
 * one. Labels, header or logos that cannot be found are skipped, while a missing main part, body
 * or learner table throws.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CyreDor.Application.ViewModels;
using System.IO;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;

namespace CyreDor.Application.Services;

/// <summary>
/// Values written into the template; a logo path that is blank, missing on disk or of an unknown
/// extension leaves the template's picture in place.
/// </summary>
public sealed record OfficialListWordExportContext(
    string GradeSection,
    string SchoolYear,
    string AdviserName,
    string DivisionName,
    string SchoolName,
    string CityName,
    string DivisionLogoPath,
    string SchoolLogoPath);

public static class OfficialListWordExportService
{
    /// <summary>
    /// Minimum cells per learner row: three name cells for a male learner, a spacer cell at index
    /// 3, then three name cells for a female learner.
    /// </summary>
    private const int StudentColumnCount = 7;

    public static void ExportFromTemplate(
        string filePath,
        string templatePath,
        OfficialListWordExportContext context,
        IReadOnlyList<ClassAdvisoryStudentRow> maleStudents,
        IReadOnlyList<ClassAdvisoryStudentRow> femaleStudents)
    {
        // Full paths are compared ignoring case, so a relative path or a differently cased path
        // naming the template itself is rejected before File.Copy would overwrite it.
        if (string.Equals(Path.GetFullPath(filePath), Path.GetFullPath(templatePath), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a different save location so the built-in Official List template is not overwritten.");

        // All edits go to the copy; an existing file at filePath is replaced.
        File.Copy(templatePath, filePath, true);

        using var document = WordprocessingDocument.Open(filePath, true);
        var mainPart = document.MainDocumentPart
            ?? throw new InvalidOperationException("The Official List template is missing its main document.");
        var body = mainPart.Document.Body
            ?? throw new InvalidOperationException("The Official List template is missing its document body.");

        WriteDocumentLabels(body, context);
        WriteSchoolHeader(mainPart, body, context);
        WriteStudentTable(body, maleStudents, femaleStudents);

        mainPart.Document.Save();
    }

    private static void WriteDocumentLabels(Body body, OfficialListWordExportContext context)
    {
        var paragraphs = body.Elements<Paragraph>().ToList();

        SetMatchingParagraphText(paragraphs, "OFFICIAL LIST", "OFFICIAL LIST");
        // The trailing space makes this match the first paragraph starting with "GRADE ", and a
        // blank grade restores the placeholder text.
        SetMatchingParagraphText(paragraphs, "GRADE ",
            string.IsNullOrWhiteSpace(context.GradeSection)
                ? "GRADE & SECTION"
                : context.GradeSection.Trim().ToUpperInvariant());
        SetMatchingParagraphText(paragraphs, "SY:",
            $"SY: {(string.IsNullOrWhiteSpace(context.SchoolYear) ? "_________" : context.SchoolYear.Trim())}");

        // The adviser's name sits in the paragraph just before the one whose whole trimmed text is
        // "Adviser"; if that paragraph is first in the body there is no previous sibling and
        // nothing is written.
        var adviserNameParagraph = paragraphs
            .FirstOrDefault(paragraph => string.Equals(GetText(paragraph).Trim(), "Adviser", StringComparison.OrdinalIgnoreCase))
            ?.PreviousSibling<Paragraph>();

        if (adviserNameParagraph is not null)
        {
            SetParagraphText(adviserNameParagraph,
                string.IsNullOrWhiteSpace(context.AdviserName)
                    ? "ADVISER"
                    : context.AdviserName.Trim().ToUpperInvariant());
        }
    }

    private static void WriteSchoolHeader(
        MainDocumentPart mainPart,
        Body body,
        OfficialListWordExportContext context)
    {
        // Only the first row of the second top-level table is used, with cells 0 and 2 holding
        // logos and cell 1 the text.
        var headerCells = body.Elements<Table>()
            .Skip(1)
            .FirstOrDefault()
            ?.Elements<TableRow>()
            .FirstOrDefault()
            ?.Elements<TableCell>()
            .ToList();

        // A missing table or a row with fewer than three cells leaves the header unchanged.
        if (headerCells is not { Count: >= 3 })
            return;

        // For example, a division name of "  North " gives "Schools Division of North", and a
        // blank one gives underscores.
        ReplaceCellParagraphs(headerCells[1],
            $"Schools Division of {FirstNonEmpty(context.DivisionName, "__________")}",
            FirstNonEmpty(context.SchoolName, "SCHOOL NAME").ToUpperInvariant(),
            context.CityName?.Trim() ?? string.Empty);
        ReplaceCellImage(mainPart, headerCells[0], context.DivisionLogoPath);
        ReplaceCellImage(mainPart, headerCells[2], context.SchoolLogoPath);
    }

    private static void WriteStudentTable(
        Body body,
        IReadOnlyList<ClassAdvisoryStudentRow> maleStudents,
        IReadOnlyList<ClassAdvisoryStudentRow> femaleStudents)
    {
        var table = body.Elements<Table>().FirstOrDefault()
            ?? throw new InvalidOperationException("The Official List template is missing its learner table.");
        var rows = table.Elements<TableRow>().ToList();

        if (rows.Count < 2)
            throw new InvalidOperationException("The Official List template learner table has no data row.");

        // Row 0 is the column header and is kept; row 1 is held as the pattern, and every data
        // row, including row 1, is removed so sample rows in the template never remain.
        var templateRow = rows[1];
        foreach (var existingDataRow in rows.Skip(1).ToList())
            existingDataRow.Remove();

        // The longer list sets the row count: 12 male and 9 female learners give 12 rows, the last
        // 3 with blank female cells; two empty lists still give one blank row.
        var rowCount = Math.Max(1, Math.Max(maleStudents.Count, femaleStudents.Count));

        for (var index = 0; index < rowCount; index++)
        {
            // A deep clone carries over the pattern row's borders and cell formatting.
            var row = (TableRow)templateRow.CloneNode(true);
            var cells = row.Elements<TableCell>().ToList();

            if (cells.Count < StudentColumnCount)
                throw new InvalidOperationException("The Official List template learner row has an unexpected format.");

            WriteStudentCells(cells, 0, index < maleStudents.Count ? maleStudents[index] : null);
            SetCellText(cells[3], string.Empty);
            WriteStudentCells(cells, 4, index < femaleStudents.Count ? femaleStudents[index] : null);
            table.Append(row);
        }
    }

    private static void WriteStudentCells(IReadOnlyList<TableCell> cells, int startColumn, ClassAdvisoryStudentRow? student)
    {
        // A null student writes empty strings, so padding rows carry no sample text from the
        // pattern.
        SetCellText(cells[startColumn], student?.LastName?.Trim().ToUpperInvariant() ?? string.Empty);
        SetCellText(cells[startColumn + 1], student?.FirstName?.Trim().ToUpperInvariant() ?? string.Empty);
        SetCellText(cells[startColumn + 2], FormatMiddleInitial(student?.MiddleInitial));
    }

    private static string FormatMiddleInitial(string? value)
    {
        // For example, " j. " becomes "J.", while "." trims to nothing and yields an empty string.
        var initial = (value ?? string.Empty).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(initial) ? string.Empty : initial.ToUpperInvariant() + ".";
    }

    private static void SetMatchingParagraphText(IEnumerable<Paragraph> paragraphs, string currentTextPrefix, string newText)
    {
        // Matches on the trimmed text of all runs together, ignoring case; only the first matching
        // paragraph is changed.
        var paragraph = paragraphs.FirstOrDefault(item =>
            GetText(item).Trim().StartsWith(currentTextPrefix, StringComparison.OrdinalIgnoreCase));
        if (paragraph is not null)
            SetParagraphText(paragraph, newText);
    }

    /// <summary>
    /// Leaves the cell with exactly one paragraph per value; paragraphs appended here have no run
    /// to copy formatting from, so their text uses default formatting.
    /// </summary>
    private static void ReplaceCellParagraphs(TableCell cell, params string[] values)
    {
        var paragraphs = cell.Elements<Paragraph>().ToList();
        while (paragraphs.Count < values.Length)
        {
            var paragraph = new Paragraph();
            cell.Append(paragraph);
            paragraphs.Add(paragraph);
        }

        for (var index = 0; index < values.Length; index++)
            SetParagraphText(paragraphs[index], values[index]);

        foreach (var extraParagraph in paragraphs.Skip(values.Length).ToList())
            extraParagraph.Remove();
    }

    private static void ReplaceCellImage(MainDocumentPart mainPart, TableCell cell, string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            return;

        // Only an existing picture is replaced: the cell's first image reference is repointed, and
        // a cell without one stays as it is.
        var blip = cell.Descendants<Blip>().FirstOrDefault();
        if (blip?.Embed?.Value is null)
            return;

        var imagePartType = GetImagePartType(imagePath);
        if (imagePartType is null)
            return;

        var imagePart = mainPart.AddImagePart(imagePartType.Value);
        using (var stream = File.OpenRead(imagePath))
            imagePart.FeedData(stream);

        // Repointing the reference keeps the template's picture size and position, so the new
        // image is drawn in the old frame.
        blip.Embed = mainPart.GetIdOfPart(imagePart);
    }

    private static PartTypeInfo? GetImagePartType(string imagePath)
    {
        // An unrecognised extension returns null, which makes the caller skip the image.
        return Path.GetExtension(imagePath).ToLowerInvariant() switch
        {
            ".png" => ImagePartType.Png,
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            ".gif" => ImagePartType.Gif,
            ".bmp" => ImagePartType.Bmp,
            ".tif" or ".tiff" => ImagePartType.Tiff,
            _ => null
        };
    }

    private static void SetCellText(TableCell cell, string text)
    {
        var paragraphs = cell.Elements<Paragraph>().ToList();
        // A cell with no paragraph gets a new one appended before writing.
        var paragraph = paragraphs.FirstOrDefault() ?? new Paragraph();

        if (paragraph.Parent is null)
            cell.Append(paragraph);

        SetParagraphText(paragraph, text);

        foreach (var extraParagraph in paragraphs.Skip(1).ToList())
            extraParagraph.Remove();
    }

    private static void SetParagraphText(Paragraph paragraph, string text)
    {
        // The first run's properties are cloned before runs are removed, so the new text keeps
        // that run's font and styling; other runs' formatting is dropped and paragraph properties
        // are untouched.
        var sourceRunProperties = paragraph.Elements<Run>().FirstOrDefault()?.RunProperties?.CloneNode(true);

        foreach (var existingRun in paragraph.Elements<Run>().ToList())
            existingRun.Remove();

        var run = new Run();
        if (sourceRunProperties is not null)
            run.Append(sourceRunProperties);
        // Preserve keeps leading and trailing spaces in the written text.
        run.Append(new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
        paragraph.Append(run);
    }

    private static string GetText(OpenXmlElement element)
    {
        // Joining every descendant text node in order lets a label split across several runs still
        // match.
        return string.Concat(element.Descendants<Text>().Select(text => text.Text));
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first value that is not blank, trimmed, or an empty string if all are blank.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
