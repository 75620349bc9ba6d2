/*
 * Reads learner grades from gradesheet worksheets through ClosedXML and provides the name, status,
 * quarter, file-name and output-path helpers used by the export commands. It also writes the Class
 * Ranking workbook with the Open XML SDK. The template is copied to the output path, and its first
 * worksheet is renamed. The sheet then gets metadata in rows 2–8, subject headers in row 10 and
 * one student per row from row 11. Logos are replaced and the workbook is saved last. Data row 64
 * and header columns 13 and 14 act as style sources whenever rows or subject columns go beyond the
 * template's own layout.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using ClosedXmlWorkbook = ClosedXML.Excel.XLWorkbook;
using Path = System.IO.Path;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using XmlCell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using XmlCellFormat = DocumentFormat.OpenXml.Spreadsheet.CellFormat;
using XmlCellFormats = DocumentFormat.OpenXml.Spreadsheet.CellFormats;
using XmlColor = DocumentFormat.OpenXml.Spreadsheet.Color;
using XmlColumn = DocumentFormat.OpenXml.Spreadsheet.Column;
using XmlColumns = DocumentFormat.OpenXml.Spreadsheet.Columns;
using XmlDimension = DocumentFormat.OpenXml.Spreadsheet.Dimension;
using XmlFill = DocumentFormat.OpenXml.Spreadsheet.Fill;
using XmlFonts = DocumentFormat.OpenXml.Spreadsheet.Fonts;
using XmlRow = DocumentFormat.OpenXml.Spreadsheet.Row;
using XmlSheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using XmlSharedStringTable = DocumentFormat.OpenXml.Spreadsheet.SharedStringTable;
using XmlSharedStringTablePart = DocumentFormat.OpenXml.Packaging.SharedStringTablePart;
using XmlWorksheetStatement = DocumentFormat.OpenXml.Spreadsheet.Worksheet;

namespace CyreDor.Application.ViewModels;

public partial class QuarterViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Reads learner names from the workbook's learner-name section when available.
    /// </summary>
    private static IReadOnlyList<GradeUploadRow> ReadGradesheetTemplateGradeUploadRows(IXLWorksheet sheet, int gradeColumnIndex)
    {
        var rows = new List<GradeUploadRow>();
        // An empty sheet yields row 0, so the loop never runs and an empty list is returned.
        int lastRowUsed = sheet.LastRowUsed()?.RowNumber() ?? 0;

        var learnerNameHeaderCell = FindGradesheetHeaderCell(sheet, "learnersnames");
        // If no "learnersnames" header is found, the section is assumed to start in column 2 and
        // the header cell passed on is null.
        int learnerNameSectionColumn = learnerNameHeaderCell?.Address.ColumnNumber ?? 2;
        int learnerNameDataColumn = FindGradesheetLearnerNameDataColumn(sheet, learnerNameHeaderCell);
        // The scanned span runs at least to the data column, and otherwise to the last used column
        // capped at three columns past the section start. Example: section 2, data 3, last used 20
        // gives max(3, min(20, 5)) = 5.
        int sectionLastColumn = Math.Max(
            learnerNameDataColumn,
            Math.Min(sheet.LastColumnUsed()?.ColumnNumber() ?? learnerNameDataColumn, learnerNameSectionColumn + 3));
        // Rows above the first section header are ignored. The flag is never reset, so a later
        // header row is just skipped.
        bool inLearnerSection = false;

        for (int rowNumber = 1; rowNumber <= lastRowUsed; rowNumber++)
        {
            var row = sheet.Row(rowNumber);

            // The header test runs before the stop test, so a row that matches both counts as a
            // header.
            if (IsGradesheetLearnerSectionHeader(row, learnerNameSectionColumn, sectionLastColumn))
            {
                inLearnerSection = true;
                continue;
            }

            // The stop check comes before the section check, so a stop row above the first header
            // ends the scan with no rows.
            if (IsGradesheetUploadStopRow(row, learnerNameSectionColumn, sectionLastColumn))
            {
                break;
            }

            if (!inLearnerSection)
            {
                continue;
            }

            string studentName = GetGradesheetStudentName(row, learnerNameDataColumn, learnerNameSectionColumn, sectionLastColumn);
            // Only text accepted as a student name produces a row; its grade is null when the
            // grade cell holds no number.
            if (IsGradesheetStudentName(studentName))
            {
                rows.Add(new GradeUploadRow(studentName, TryGetGradeFromCell(row.Cell(gradeColumnIndex))));
            }
        }

        return rows;
    }

    private double? TryGetGradeForCurrentQuarter(IXLRow row)
    {
        // Q1–Q4 read fixed columns 3–6. Any other quarter gives -1, and no cell is read.
        int gradeColumnIndex = Quarter switch
        {
            "Q1" => 3,
            "Q2" => 4,
            "Q3" => 5,
            "Q4" => 6,
            _ => -1
        };

        return gradeColumnIndex > 0 ? TryGetGradeFromCell(row.Cell(gradeColumnIndex)) : null;
    }

    private bool TryGetGradesheetGradeColumnForCurrentQuarter(IXLWorksheet sheet, out int gradeColumnIndex)
    {
        // Only Q1–Q3 map to a number, so Q4 or any other quarter reports no grade column.
        int quarterNumber = Quarter switch
        {
            "Q1" => 1,
            "Q2" => 2,
            "Q3" => 3,
            _ => 0
        };

        if (quarterNumber <= 0)
        {
            gradeColumnIndex = -1;
            return false;
        }

        // The first header combines the configured period name with the number and is passed
        // through NormalizeHeader. The fallback uses the other wording, "quarter2" when the period
        // is "Term" and "term2" otherwise, in already lowercase form.
        string schoolYearPeriodHeader = NormalizeHeader($"{AcademicPeriodName}{quarterNumber}");
        string genericTermOrQuarterHeader = string.Equals(AcademicPeriodName, "Term", StringComparison.OrdinalIgnoreCase)
            ? $"quarter{quarterNumber}"
            : $"term{quarterNumber}";

        // A column index of zero or less means the header was not found.
        gradeColumnIndex = FindGradesheetHeaderColumn(sheet, schoolYearPeriodHeader);
        if (gradeColumnIndex <= 0)
        {
            gradeColumnIndex = FindGradesheetHeaderColumn(sheet, genericTermOrQuarterHeader);
        }

        return gradeColumnIndex > 0;
    }

    private static double? TryGetGradeFromCell(IXLCell cell)
    {
        // Numeric cells are returned directly. Text is parsed with the current culture first, so
        // the invariant parse only applies when that fails; blank or non-numeric text returns
        // null.
        if (cell.TryGetValue<double>(out double numeric))
        {
            return numeric;
        }

        string raw = cell.GetString().Trim();
        if (double.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out double currentCultureValue) ||
            double.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out currentCultureValue))
        {
            return currentCultureValue;
        }

        return null;
    }

    private static string NormalizeName(string? name)
    {
        // Removes every whitespace character and lowercases invariantly, so names match regardless
        // of spacing or case. Example: "Dela Cruz, Ana" becomes "delacruz,ana".
        return string.IsNullOrWhiteSpace(name)
            ? string.Empty
            : new string(name.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }

    private static string ToStudentNameTitleCase(string? value)
    {
        // Text is lowercased first because ToTitleCase leaves all-uppercase words unchanged.
        // Example: "ANA DELA CRUZ" becomes "Ana Dela Cruz".
        string text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower(CultureInfo.CurrentCulture));
    }

    private static string NormalizeStudentStatus(string? status)
    {
        // Null or whitespace becomes empty; anything else is only trimmed.
        return string.IsNullOrWhiteSpace(status)
            ? string.Empty
            : status.Trim();
    }

    private static int GetStatusQuarterIndex(string quarter)
    {
        // Unknown quarter text falls back to 1 instead of failing.
        return quarter switch
        {
            "Q1" => 1,
            "Q2" => 2,
            "Q3" => 3,
            "Q4" => 4,
            _ => 1
        };
    }


    /// <summary>
    /// Gets the saved grade through the grade row's current parallel-array adapter.
    /// </summary>
    private static double? GetGrade(ObservableCollection<double?>? grades, int index)
        => grades == null || index < 0 || index >= grades.Count ? null : grades[index];

    /// <summary>
    /// Gets the visible subject-column name while the grids still use positional grade arrays.
    /// </summary>
    private string GetSubjectName(int subjectIndex) => subjectIndex switch
    {
        0 => Subject1Name,
        1 => Subject2Name,
        2 => Subject3Name,
        3 => Subject4Name,
        4 => Subject5Name,
        5 => Subject6Name,
        6 => Subject7Name,
        7 => Subject8Name,
        8 => Subject9Name,
        9 => Subject10Name,
        10 => Subject11Name,
        11 => Subject12Name,
        12 => Subject13Name,
        13 => Subject14Name,
        14 => Subject15Name,
        15 => Subject16Name,
        16 => Subject17Name,
        17 => Subject18Name,
        18 => Subject19Name,
        19 => Subject20Name,
        _ => $"Subject {subjectIndex + 1}"
    };

    private void RefreshGradesheetDownloadOptions(GradesheetTemplateContext context)
    {
        // Clearing first keeps repeated refreshes from stacking duplicate options.
        GradesheetDownloadOptions.Clear();

        // Subjects with blank names are dropped, and names and teachers are trimmed on copies made
        // by `with`, so the context's records are left unchanged.
        var subjects = context.Subjects
            .Where(subject => !string.IsNullOrWhiteSpace(subject.SubjectName))
            .Select(subject => subject with
            {
                SubjectName = subject.SubjectName.Trim(),
                SubjectTeacherName = subject.SubjectTeacherName?.Trim() ?? string.Empty
            })
            .ToList();

        // The "All Subjects" entry, flagged true and carrying every subject, exists only when at
        // least one subject survives and is always listed first.
        if (subjects.Count > 0)
        {
            GradesheetDownloadOptions.Add(new GradesheetDownloadOption(
                "All Subjects",
                "Download one Excel workbook per subject.",
                true,
                subjects));
        }

        foreach (var subject in subjects)
        {
            // The description shows the teacher when one is known and falls back to a generic hint
            // otherwise.
            string teacher = string.IsNullOrWhiteSpace(subject.SubjectTeacherName)
                ? "Download this subject as one Excel workbook."
                : $"Subject teacher: {subject.SubjectTeacherName}";

            GradesheetDownloadOptions.Add(new GradesheetDownloadOption(
                subject.SubjectName,
                teacher,
                false,
                new[] { subject }));
        }

        // This selects "All Subjects" when any subject exists, and null when the list is empty.
        SelectedGradesheetDownloadOption = GradesheetDownloadOptions.FirstOrDefault();
    }

    private string BuildGradesheetWorkbookFileName(GradesheetTemplateSubject subject)
    {
        // A blank subject name becomes "Subject". Example: label L with subject "Math/Sci" gives
        // "L_Math-Sci_Gradesheet.xlsx" after sanitizing.
        string subjectName = string.IsNullOrWhiteSpace(subject.SubjectName)
            ? "Subject"
            : subject.SubjectName.Trim();

        return SanitizeFileName($"{GetExportFileLabel()}_{subjectName}_Gradesheet.xlsx");
    }

    private static string SanitizeFileName(string fileName)
    {
        string sanitized = fileName;
        // Each character the platform forbids in file names is replaced by '-'. The fallback name
        // applies only when the input itself was blank.
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            sanitized = sanitized.Replace(invalid, '-');
        }

        return string.IsNullOrWhiteSpace(sanitized) ? "Gradesheet.xlsx" : sanitized;
    }

    private static string GetUniqueOutputPath(string folderPath, string fileName, ISet<string>? reservedPaths = null)
    {
        string candidate = Path.Combine(folderPath, fileName);
        // reservedPaths lets a batch avoid giving two exports the same path before either file
        // exists. Lookups use the set's own comparer.
        if (!File.Exists(candidate) && reservedPaths?.Contains(candidate) != true)
        {
            return candidate;
        }

        // Numbering starts at 2 and counts up until a free, unreserved name is found. Example:
        // "A.xlsx" taken gives "A (2).xlsx", then "A (3).xlsx".
        string name = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        int suffix = 2;

        do
        {
            candidate = Path.Combine(folderPath, $"{name} ({suffix++}){extension}");
        }
        while (File.Exists(candidate) || reservedPaths?.Contains(candidate) == true);

        return candidate;
    }

    private static string GetGradesheetTemplatePath()
    {
        // Templates are looked up in a "Templates" folder under the application's base directory.
        return Path.Combine(AppContext.BaseDirectory, "Templates", GradesheetTemplateFileName);
    }

    private static string GetClassRankingTemplatePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Templates", ClassRankingTemplateFileName);
    }

    private static string EnsureExcelFileExtension(string? fileName)
    {
        // Blank input comes back as an empty string rather than ".xlsx".
        string trimmed = (fileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return trimmed;
        }

        // Any other extension is replaced: "report.xls" becomes "report.xlsx" and "report" becomes
        // "report.xlsx".
        return string.Equals(Path.GetExtension(trimmed), ".xlsx", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : Path.ChangeExtension(trimmed, ".xlsx");
    }

    private static void VerifyGradesheetOutput(string outputPath)
    {
        // A missing or zero-length file after writing is reported as an IOException.
        if (string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
        {
            throw new IOException("The gradesheet export finished, but the Excel file was not created in the selected destination folder.");
        }
    }

    private static void VerifyClassRankingTemplateOutput(string outputPath)
    {
        // Same check as the gradesheet version, with a Class Ranking message.
        if (string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
        {
            throw new IOException("The Class Ranking export finished, but the Excel file was not created in the selected destination folder.");
        }
    }

    private void WriteClassRankingTemplateWorkbook(
        string templatePath,
        string outputPath,
        GradesheetTemplateContext context,
        IReadOnlyList<ClassRankingSubjectExportColumn> subjectColumns,
        IReadOnlyList<QuarterStudentRow> exportRows)
    {
        // The target folder is created when missing. File.Copy with overwrite replaces any
        // existing file, so edits go to the copy and never to the template.
        string? directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.Copy(templatePath, outputPath, overwrite: true);
        // The using declaration disposes the package when the method returns, after the overload
        // below has made its edits.
        using var document = SpreadsheetDocument.Open(outputPath, isEditable: true);
        WriteClassRankingTemplateWorkbook(document, context, subjectColumns, exportRows);
    }

    private void WriteClassRankingTemplateWorkbook(
        SpreadsheetDocument document,
        GradesheetTemplateContext context,
        IReadOnlyList<ClassRankingSubjectExportColumn> subjectColumns,
        IReadOnlyList<QuarterStudentRow> exportRows)
    {
        // Each missing piece of the package raises an InvalidOperationException naming what is
        // absent. Only the first worksheet is ever edited.
        WorkbookPart workbookPart = document.WorkbookPart
            ?? throw new InvalidOperationException("The Class Ranking template is missing workbook data.");
        Sheets sheets = workbookPart.Workbook.GetFirstChild<Sheets>()
            ?? throw new InvalidOperationException("The Class Ranking template is missing worksheets.");
        XmlSheet sheet = sheets.Elements<XmlSheet>().FirstOrDefault()
            ?? throw new InvalidOperationException("The Class Ranking template is empty.");
        string relationshipId = sheet.Id?.Value
            ?? throw new InvalidOperationException("The Class Ranking template has an invalid worksheet relationship.");
        WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(relationshipId);

        // The first worksheet is renamed through GetSafeWorksheetName regardless of its template
        // name.
        sheet.Name = GetSafeWorksheetName("FINAL RATING");
        // Sheet content is written first, then logos are replaced, then the workbook is normalized
        // and saved.
        WriteClassRankingTemplateSheet(workbookPart, worksheetPart.Worksheet, context, subjectColumns, exportRows);
        // A null context passes null logo paths.
        ReplaceClassRankingHeaderLogos(worksheetPart, context?.DivisionLogoPath, context?.SchoolLogoPath);
        NormalizeGradesheetWorkbookForExcel(workbookPart);
        workbookPart.Workbook.Save();
    }

    private void WriteClassRankingTemplateSheet(
        WorkbookPart workbookPart,
        XmlWorksheetStatement worksheet,
        GradesheetTemplateContext context,
        IReadOnlyList<ClassRankingSubjectExportColumn> subjectColumns,
        IReadOnlyList<QuarterStudentRow> exportRows)
    {
        // Headers and column widths are set before data rows, which are created and cleared before
        // any student is written.
        WriteClassRankingTemplateMetadata(workbookPart, worksheet, context);
        WriteClassRankingTemplateSubjectHeaders(worksheet, subjectColumns);
        ApplyClassRankingTemplateColumnSettings(worksheet, subjectColumns.Count);
        UpdateClassRankingTemplateHeaderMergedCells(worksheet);

        // Data starts at row 11. Example: 25 students need rows to 35 and 64 physical rows are
        // kept; 80 students need row 90. With none, 10 is used.
        int requiredLastRow = exportRows.Count == 0 ? 10 : 11 + exportRows.Count - 1;
        int physicalLastRow = Math.Max(64, requiredLastRow);

        // Rows are created and styled up to the physical last row first, so clearing and writing
        // always find their cells; clearing removes leftover template content.
        EnsureClassRankingTemplateDataRows(worksheet, physicalLastRow);
        ClearClassRankingTemplateDataRows(worksheet, 11, physicalLastRow);

        // Each student goes to row 11 + index with rank index + 1, so the first student is ranked
        // 1 on row 11.
        for (var rowIndex = 0; rowIndex < exportRows.Count; rowIndex++)
        {
            WriteClassRankingTemplateStudentRow(
                worksheet,
                11 + rowIndex,
                rowIndex + 1,
                exportRows[rowIndex],
                subjectColumns);
        }

        // The recorded sheet dimension never drops below row 69.
        SetClassRankingTemplateDimension(worksheet, Math.Max(69, physicalLastRow));
        NormalizeGradesheetWorksheetForExcel(worksheet);
        worksheet.Save();
        // The stylesheet is saved here because ApplyClassRankingTemplateSchoolNameStyle appended a
        // cell format.
        workbookPart.WorkbookStylesPart?.Stylesheet.Save();
    }

    private static void WriteClassRankingTemplateMetadata(WorkbookPart workbookPart, XmlWorksheetStatement worksheet, GradesheetTemplateContext context)
    {
        // A null context leaves all metadata cells and the A3 style as in the template.
        if (context == null)
        {
            return;
        }

        // The lines are written to fixed cells A2–A8; A5 is not touched.
        SetCellText(worksheet, "A2", BuildSchoolsDivisionLine(context.Division));
        SetCellText(worksheet, "A3", ToClassRankingTemplateUpper(context.SchoolName));
        SetCellText(worksheet, "A4", context.Division);
        SetCellText(worksheet, "A6", "FINAL RATING");
        SetCellText(worksheet, "A7", ToClassRankingTemplateUpper(context.GradeAndSection));
        SetCellText(worksheet, "A8", BuildSchoolYearLine(context.SchoolYear));
        // This runs after A3 gets its text so the school name receives its new style.
        ApplyClassRankingTemplateSchoolNameStyle(workbookPart, worksheet);
    }

    private static string BuildSchoolsDivisionLine(string division)
    {
        // Whitespace is collapsed before the prefix check. Example: "North" becomes "Schools
        // Division of North", while text already starting "Schools Division" is kept as is.
        string text = CollapseWhitespace(division ?? string.Empty);
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return text.StartsWith("Schools Division", StringComparison.OrdinalIgnoreCase)
            ? text
            : $"Schools Division of {text}";
    }

    private static string BuildSchoolYearLine(string schoolYear)
    {
        // Blank input gives an empty line; otherwise the collapsed text is prefixed with "School
        // Year ".
        string text = CollapseWhitespace(schoolYear ?? string.Empty);
        return string.IsNullOrWhiteSpace(text) ? string.Empty : $"School Year {text}";
    }

    private static (string GradeLevel, string Section) SplitGradesheetGradeSection(string? gradeAndSection)
    {
        string text = CollapseWhitespace(gradeAndSection ?? string.Empty);
        if (string.IsNullOrWhiteSpace(text))
        {
            return (string.Empty, string.Empty);
        }

        // The text is split at the first hyphen only. Example: "Grade 7 - A" gives ("7", "A");
        // text with no hyphen becomes the grade level with an empty section.
        string[] parts = text.Split('-', 2, StringSplitOptions.TrimEntries);
        string gradeLevel = NormalizeGradesheetGradeLevel(parts.ElementAtOrDefault(0) ?? string.Empty);
        string section = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        return (gradeLevel, section);
    }

    private static string NormalizeGradesheetGradeLevel(string? gradeLevel)
    {
        string text = CollapseWhitespace(gradeLevel ?? string.Empty);
        // Only the first matching prefix is removed, case-insensitively. Example: "GRADE 7" gives
        // "7" and "Gr. 10" gives "10".
        foreach (string prefix in new[] { "Grade", "Gr." })
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text[prefix.Length..].Trim();
                break;
            }
        }

        return CollapseWhitespace(text);
    }

    private static void WriteClassRankingTemplateSubjectHeaders(XmlWorksheetStatement worksheet, IReadOnlyList<ClassRankingSubjectExportColumn> subjectColumns)
    {
        // Every subject header cell in row 10 is blanked first, so template headers do not remain
        // when fewer subjects are exported.
        for (int column = 5; column <= ClassRankingTemplateLastSubjectColumn; column++)
        {
            SetCellText(
                worksheet,
                GetCellReference(column, 10),
                string.Empty);
        }

        // Subjects fill row 10 from column 5 in list order.
        for (var index = 0; index < subjectColumns.Count; index++)
        {
            SetCellText(
                worksheet,
                GetCellReference(5 + index, 10),
                FormatClassRankingTemplateSubjectHeader(subjectColumns[index].SubjectName));
        }

        SetCellText(
            worksheet,
            GetCellReference(ClassRankingTemplateAverageColumn, 10),
            "AVERAGE");
        // Styles are reapplied after the text is written, using row 10's column 13 and 14 cells as
        // sources.
        ApplyClassRankingTemplateHeaderStyles(worksheet);
    }

    private static string FormatClassRankingTemplateSubjectHeader(string subjectName)
    {
        string normalized = CollapseWhitespace(subjectName ?? string.Empty);
        // Matching uses the NormalizeHeader form, so only these two subjects are abbreviated;
        // every other name is uppercased.
        return NormalizeHeader(normalized) switch
        {
            "mathematics" => "MATH",
            "aralingpanlipunan" => "AR.PA.",
            _ => ToClassRankingTemplateUpper(normalized)
        };
    }

    private static void EnsureClassRankingTemplateDataRows(XmlWorksheetStatement worksheet, int lastRow)
    {
        // Row 64 is the style source. Its column 13 style is reused for extra subject columns and
        // its column 14 style for the average column; these cells are created if absent.
        XmlRow sourceRow = GetOrCreateRow(worksheet, 64);
        uint? middleNameStyle = GetOrCreateCell(
            worksheet,
            GetCellReference(13, 64)).StyleIndex?.Value;
        uint? averageStyle = GetOrCreateCell(
            worksheet,
            GetCellReference(14, 64)).StyleIndex?.Value;

        for (int rowIndex = 11; rowIndex <= lastRow; rowIndex++)
        {
            XmlRow row = GetOrCreateRow(worksheet, rowIndex);
            // Rows beyond the template's row 64 copy that row's layout before their cells are
            // styled.
            if (rowIndex > 64)
            {
                CopyRowLayout(sourceRow, row);
            }

            for (int columnIndex = 1; columnIndex <= ClassRankingTemplateAverageColumn; columnIndex++)
            {
                string reference = GetCellReference(columnIndex, rowIndex);
                XmlCell cell = GetOrCreateCell(worksheet, reference);
                int sourceColumn = GetClassRankingTemplateStyleSourceColumn(columnIndex);

                // Subject columns past 13 always take the column-13 style, and the average column
                // takes the column-14 style. Other columns are restyled from row 64 only below row
                // 64 or when unstyled. Example: column 8 on row 30 keeps its style, while on row
                // 70 it takes row 64's column 8 style.
                if (columnIndex > 13
                    && columnIndex <= ClassRankingTemplateLastSubjectColumn)
                {
                    cell.StyleIndex = middleNameStyle.HasValue ? (UInt32Value)middleNameStyle.Value : null;
                }
                else if (columnIndex == ClassRankingTemplateAverageColumn)
                {
                    cell.StyleIndex = averageStyle.HasValue ? (UInt32Value)averageStyle.Value : null;
                }
                else if (rowIndex > 64 || cell.StyleIndex == null)
                {
                    uint? sourceStyle = GetOrCreateCell(
                        worksheet,
                        GetCellReference(sourceColumn, 64)).StyleIndex?.Value;
                    cell.StyleIndex = sourceStyle.HasValue ? (UInt32Value)sourceStyle.Value : null;
                }
            }
        }
    }

    private static void ApplyClassRankingTemplateHeaderStyles(XmlWorksheetStatement worksheet)
    {
        // Columns 5–13 of the header row keep their template styles. Only the added subject
        // columns and the average column are overwritten.
        uint? middleNameHeaderStyle = GetOrCreateCell(
            worksheet,
            GetCellReference(13, 10)).StyleIndex?.Value;
        uint? averageHeaderStyle = GetOrCreateCell(
            worksheet,
            GetCellReference(14, 10)).StyleIndex?.Value;

        for (int columnIndex = 5; columnIndex <= ClassRankingTemplateAverageColumn; columnIndex++)
        {
            XmlCell cell = GetOrCreateCell(
                worksheet,
                GetCellReference(columnIndex, 10));

            if (columnIndex > 13
                && columnIndex <= ClassRankingTemplateLastSubjectColumn)
            {
                cell.StyleIndex = middleNameHeaderStyle.HasValue ? (UInt32Value)middleNameHeaderStyle.Value : null;
            }
            else if (columnIndex == ClassRankingTemplateAverageColumn)
            {
                cell.StyleIndex = averageHeaderStyle.HasValue ? (UInt32Value)averageHeaderStyle.Value : null;
            }
        }
    }

    private static void ApplyClassRankingTemplateSchoolNameStyle(
        WorkbookPart workbookPart,
        XmlWorksheetStatement worksheet)
    {
        // Without a stylesheet or cell formats, A3 keeps its existing style.
        WorkbookStylesPart? stylesPart = workbookPart.WorkbookStylesPart;
        Stylesheet? stylesheet = stylesPart?.Stylesheet;
        XmlCellFormats? cellFormats = stylesheet?.CellFormats;
        if (stylesPart == null || stylesheet == null || cellFormats == null)
        {
            return;
        }

        XmlCell cell = GetOrCreateCell(worksheet, "A3");
        // A3's format is cloned, or a new one is made when its index is out of range, so other
        // cells sharing the original format are not affected.
        uint sourceIndex = cell.StyleIndex?.Value ?? 0u;
        XmlCellFormat derivedFormat = sourceIndex < cellFormats.Count()
            ? (XmlCellFormat)cellFormats.ElementAt((int)sourceIndex).CloneNode(deep: true)
            : new XmlCellFormat();

        // Centering plus ShrinkToFit lets a long school name fit the cell without wrapping.
        Alignment alignment = (Alignment?)derivedFormat.Alignment?.CloneNode(deep: true) ?? new Alignment();
        alignment.Horizontal = HorizontalAlignmentValues.Center;
        alignment.Vertical = VerticalAlignmentValues.Center;
        alignment.ShrinkToFit = true;
        derivedFormat.Alignment = alignment;
        derivedFormat.ApplyAlignment = true;

        // The clone is appended, the count is resynced and A3 points at the last index. Example:
        // 40 formats gives index 40 and count 41. Each call appends another format.
        cellFormats.AppendChild(derivedFormat);
        cellFormats.Count = (uint)cellFormats.Count();
        cell.StyleIndex = cellFormats.Count!.Value - 1U;
    }

    private static int GetClassRankingTemplateStyleSourceColumn(int columnIndex)
    {
        // Subject columns past 13 borrow column 13 and the average column borrows column 14;
        // others map to themselves. Example: 9 maps to 9 and 17 maps to 13.
        if (columnIndex >= 5
            && columnIndex <= ClassRankingTemplateLastSubjectColumn)
        {
            return Math.Min(columnIndex, 13);
        }

        return columnIndex == ClassRankingTemplateAverageColumn
            ? 14
            : columnIndex;
    }

    private static void ApplyClassRankingTemplateColumnSettings(
        XmlWorksheetStatement worksheet,
        int visibleSubjectCount)
    {
        // The count is clamped to the template's capacity. Example: 6 subjects leave columns 5–10
        // visible and hide the rest up to the last subject column.
        int clampedSubjectCount = Math.Clamp(
            visibleSubjectCount,
            0,
            ClassRankingTemplateMaximumSubjectCount);
        XmlColumns columns = GetOrCreateColumns(worksheet);
        // Deep copies of the column 13 and 14 definitions serve as width templates; either is null
        // when the template does not define that column.
        var middleNameColumn = FindWorksheetColumn(columns, 13)
            ?.CloneNode(deep: true) as XmlColumn;
        var averageColumn = FindWorksheetColumn(columns, 14)
            ?.CloneNode(deep: true) as XmlColumn;

        for (int subjectIndex = 5;
            subjectIndex <= ClassRankingTemplateLastSubjectColumn;
            subjectIndex++)
        {
            bool hidden = subjectIndex >= 5 + clampedSubjectCount;
            SetWorksheetColumnSettings(worksheet, subjectIndex, hidden, middleNameColumn);
        }

        SetWorksheetColumnSettings(
            worksheet,
            ClassRankingTemplateAverageColumn,
            hidden: false,
            averageColumn);
        // Column definitions are re-sorted by index after edits so the col entries stay in
        // ascending order.
        SortWorksheetColumns(worksheet);
    }
}
