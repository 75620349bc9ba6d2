using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CyreDor.Application.Services;

/// <summary>
/// One officer line of the export: the position, the name, and whether the position is printed
/// beside the name.
/// </summary>
public sealed record OfficerWordExportEntry(string Position, string OfficerName, bool ShowPositionLabel);

/// <summary>
/// Writes the Class Officers or HRPTA Officers list into a copy of the Word template: the title,
/// the class and school year, one line per officer, and the adviser's name.
/// </summary>
public static class ClassOfficersWordExportService
{
    public static void ExportFromTemplate(
        string filePath,
        string templatePath,
        OfficialListWordExportContext context,
        string documentTitle,
        IReadOnlyList<OfficerWordExportEntry> officers)
    {
        if (Path.GetFullPath(filePath).Equals(Path.GetFullPath(templatePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Choose a different location so the officers template is not overwritten.");
        }

        File.Copy(templatePath, filePath, overwrite: true);
        using var document = WordprocessingDocument.Open(filePath, isEditable: true);
        var main = document.MainDocumentPart
            ?? throw new InvalidOperationException("Officers template has no document.");
        var body = main.Document.Body
            ?? throw new InvalidOperationException("Officers template has no body.");

        var lines = new List<string>
        {
            context.SchoolName.Trim().ToUpperInvariant(),
            documentTitle.Trim().ToUpperInvariant(),
            $"{context.GradeSection.Trim()}   SY {context.SchoolYear.Trim()}".Trim(),
            string.Empty
        };
        lines.AddRange(officers
            .Where(officer => !string.IsNullOrWhiteSpace(officer.OfficerName) || officer.ShowPositionLabel)
            .Select(officer => officer.ShowPositionLabel
                ? $"{officer.Position.Trim()}: {officer.OfficerName.Trim()}"
                : officer.OfficerName.Trim()));
        lines.Add(string.Empty);
        lines.Add(context.AdviserName.Trim().ToUpperInvariant());
        lines.Add("Adviser");

        // The template's section properties stay last, so the page setup is kept.
        var sectionProperties = body.GetFirstChild<SectionProperties>();
        foreach (var line in lines)
        {
            var paragraph = new Paragraph(new Run(new Text(line) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
            if (sectionProperties is null)
            {
                body.Append(paragraph);
            }
            else
            {
                body.InsertBefore(paragraph, sectionProperties);
            }
        }

        document.PackageProperties.Creator = "CyreDor";
        document.PackageProperties.Title = documentTitle;
        main.Document.Save();
    }
}
