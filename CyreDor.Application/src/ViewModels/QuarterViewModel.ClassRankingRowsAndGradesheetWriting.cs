/*
 * Fills two spreadsheet templates through the Open XML SDK. The first is a class-ranking sheet:
 * student rows, header merges that span up to the average column, per-column settings and the
 * sheet dimension. The second is a gradesheet: the template is copied to the output path, its
 * chosen worksheet is renamed after the subject, and header cells and separate male and female
 * name blocks are written. Unused template rows are then deleted with later rows shifted up,
 * before formulas, the signature row and defined names are added based on the kept counts. Order
 * matters because row deletion renumbers everything below it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public partial class QuarterViewModel : ObservableObject
{
    /// <summary>
    /// Gives one column its own Column element. Any existing range that covers columnIndex is split
    /// around it and then removed. For example, a range 3–7 with index 5 leaves clones for 3–4 and
    /// 6–7 in the old position, and a new element for 5 is appended at the end. The appended
    /// element breaks Min ordering, which SortWorksheetColumns restores.
    /// </summary>
    private static void SetWorksheetColumnSettings(
        Worksheet worksheet,
        int columnIndex,
        bool hidden,
        Column? templateColumn)
    {
        var columns = GetOrCreateColumns(worksheet);
        var columnsInRange = columns.Elements<Column>()
            .Where(column => ColumnRangeContains(column, columnIndex))
            .ToList();

        foreach (var column in columnsInRange)
        {
            // A missing Min is read as 1 and a missing Max as Min, the same rule
            // ColumnRangeContains uses, so both methods match the same elements.
            var min = (int)(column.Min?.Value ?? 1);
            var max = (int)(column.Max?.Value ?? (uint)min);

            if (min < columnIndex)
            {
                // InsertBefore places the leftover pieces where the original sat, keeping their
                // relative order before the original is removed below.
                columns.InsertBefore(CloneColumnForRange(column, min, columnIndex - 1), column);
            }

            if (columnIndex < max)
            {
                columns.InsertBefore(CloneColumnForRange(column, columnIndex + 1, max), column);
            }

            column.Remove();
        }

        // Without a template the column gets a custom width of 8.5. A template is deep-cloned so
        // the element it came from stays in its own sheet.
        var targetColumn = templateColumn == null
            ? new Column
            {
                Width = 8.5,
                CustomWidth = true
            }
            : (Column)templateColumn.CloneNode(true);

        targetColumn.Min = (uint)columnIndex;
        targetColumn.Max = (uint)columnIndex;
        targetColumn.Hidden = hidden;
        columns.Append(targetColumn);
    }

    private static Columns GetOrCreateColumns(Worksheet worksheet)
    {
        var columns = worksheet.GetFirstChild<Columns>();
        if (columns != null)
        {
            return columns;
        }

        // A new Columns element goes before SheetData because the worksheet schema requires cols
        // to precede sheetData.
        columns = new Columns();
        var sheetData = worksheet.GetFirstChild<SheetData>();
        if (sheetData != null)
        {
            worksheet.InsertBefore(columns, sheetData);
        }
        else
        {
            worksheet.Append(columns);
        }

        return columns;
    }

    private static Column? FindWorksheetColumn(Columns columns, int columnIndex)
    {
        return columns.Elements<Column>().FirstOrDefault(column => ColumnRangeContains(column, columnIndex));
    }

    private static bool ColumnRangeContains(Column column, int columnIndex)
    {
        var min = (int)(column.Min?.Value ?? 1);
        var max = (int)(column.Max?.Value ?? (uint)min);
        return columnIndex >= min && columnIndex <= max;
    }

    private static Column CloneColumnForRange(Column source, int min, int max)
    {
        var clone = (Column)source.CloneNode(true);
        clone.Min = (uint)min;
        clone.Max = (uint)max;
        return clone;
    }

    /// <summary>
    /// Rebuilds the Columns children ordered by Min and then Max. The sorted list holds deep
    /// copies, so removing all original children does not affect what is re-appended.
    /// </summary>
    private static void SortWorksheetColumns(Worksheet worksheet)
    {
        var columns = worksheet.GetFirstChild<Columns>();
        if (columns == null)
        {
            return;
        }

        var sortedColumns = columns.Elements<Column>()
            .OrderBy(column => column.Min?.Value ?? 0)
            .ThenBy(column => column.Max?.Value ?? 0)
            .Select(column => (Column)column.CloneNode(true))
            .ToList();

        columns.RemoveAllChildren<Column>();
        foreach (var column in sortedColumns)
        {
            columns.Append(column);
        }
    }

    /// <summary>
    /// Copies only row-level attributes such as height, style, visibility and outline. Cells are
    /// left untouched.
    /// </summary>
    private static void CopyRowLayout(Row sourceRow, Row targetRow)
    {
        targetRow.Height = sourceRow.Height;
        targetRow.CustomHeight = sourceRow.CustomHeight;
        targetRow.StyleIndex = sourceRow.StyleIndex;
        targetRow.CustomFormat = sourceRow.CustomFormat;
        targetRow.Hidden = sourceRow.Hidden;
        targetRow.OutlineLevel = sourceRow.OutlineLevel;
        targetRow.Collapsed = sourceRow.Collapsed;
        targetRow.ThickTop = sourceRow.ThickTop;
        targetRow.ThickBot = sourceRow.ThickBot;
    }

    /// <summary>
    /// Blanks every cell from column 1 through the average column for each row in the inclusive
    /// range. GetOrCreateCell creates missing cells, so afterwards every position exists. An
    /// inverted range does nothing.
    /// </summary>
    private static void ClearClassRankingTemplateDataRows(Worksheet worksheet, int startRow, int endRow)
    {
        if (endRow < startRow)
        {
            return;
        }

        for (var rowIndex = startRow; rowIndex <= endRow; rowIndex++)
        {
            for (var column = 1; column <= ClassRankingTemplateAverageColumn; column++)
            {
                ClearCellContent(GetOrCreateCell(worksheet, GetCellReference(column, rowIndex)));
            }
        }
    }

    /// <summary>
    /// Column A holds the running number, B the upper-cased last name, C the first name and D the
    /// middle initial. Subject grades start at column 5 in subjectColumns order, so three subjects
    /// fill E, F and G. The row's Final goes in ClassRankingTemplateAverageColumn.
    /// </summary>
    private static void WriteClassRankingTemplateStudentRow(
        Worksheet worksheet,
        int rowIndex,
        int studentNumber,
        QuarterStudentRow row,
        IReadOnlyList<ClassRankingSubjectExportColumn> subjectColumns)
    {
        var nameParts = GetClassRankingTemplateNameParts(row);

        SetCellNumber(worksheet, GetCellReference(1, rowIndex), studentNumber);
        SetCellText(worksheet, GetCellReference(2, rowIndex), ToClassRankingTemplateUpper(nameParts.LastName));
        SetCellText(worksheet, GetCellReference(3, rowIndex), ToClassRankingTemplateUpper(nameParts.FirstName));
        SetCellText(worksheet, GetCellReference(4, rowIndex), FormatClassRankingTemplateMiddleInitial(nameParts.MiddleInitial));

        for (var index = 0; index < subjectColumns.Count; index++)
        {
            SetCellNumber(
                worksheet,
                GetCellReference(5 + index, rowIndex),
                GetRowSubjectGrade(row, subjectColumns[index].SubjectIndex));
        }

        SetCellNumber(worksheet, GetCellReference(ClassRankingTemplateAverageColumn, rowIndex), row.Final);
    }

    /// <summary>
    /// The ranking key is the row's final grade, which may be null.
    /// </summary>
    private static double? GetClassRankingTemplateSortGrade(QuarterStudentRow row, IReadOnlyList<ClassRankingSubjectExportColumn> subjectColumns)
    {
        return row.Final;
    }

    /// <summary>
    /// Structured fields are used when the source student has a nonblank first name or middle
    /// initial. Otherwise the display name of the source student, or the row's own name when there
    /// is no source student, is split by SplitClassRankingTemplateDisplayName.
    /// </summary>
    private static ClassRankingTemplateNameParts GetClassRankingTemplateNameParts(QuarterStudentRow row)
    {
        var sourceStudent = row.SourceStudent;
        if (!string.IsNullOrWhiteSpace(sourceStudent?.FirstName) || !string.IsNullOrWhiteSpace(sourceStudent?.MiddleInitial))
        {
            return new ClassRankingTemplateNameParts(
                sourceStudent?.LastName?.Trim() ?? string.Empty,
                sourceStudent?.FirstName?.Trim() ?? string.Empty,
                sourceStudent?.MiddleInitial?.Trim() ?? string.Empty);
        }

        return SplitClassRankingTemplateDisplayName(sourceStudent?.Name ?? row.Name);
    }

    /// <summary>
    /// Expects "Last, Given Middle" after title-casing and whitespace collapsing. A normalized
    /// "Dela Cruz, Juan Carlos M." gives last "Dela Cruz", given parts [Juan, Carlos, M.], middle
    /// "M." and first "Juan Carlos". With no comma the whole value becomes the last name.
    /// </summary>
    private static ClassRankingTemplateNameParts SplitClassRankingTemplateDisplayName(string? value)
    {
        var normalized = CollapseWhitespace(ToStudentNameTitleCase(value));
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new ClassRankingTemplateNameParts(string.Empty, string.Empty, string.Empty);
        }

        var commaIndex = normalized.IndexOf(',');
        if (commaIndex < 0)
        {
            return new ClassRankingTemplateNameParts(normalized, string.Empty, string.Empty);
        }

        var lastName = normalized[..commaIndex].Trim();
        var givenNames = normalized[(commaIndex + 1)..].Trim();
        var firstName = givenNames;
        var givenParts = givenNames
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        var middleInitial = string.Empty;
        // A single given name is never taken as a middle initial, so "Cruz, M." keeps "M." as the
        // first name.
        if (givenParts.Count > 1 && LooksLikeClassRankingMiddleInitial(givenParts[^1]))
        {
            middleInitial = givenParts[^1];
            firstName = string.Join(" ", givenParts.Take(givenParts.Count - 1));
        }

        return new ClassRankingTemplateNameParts(lastName, firstName, middleInitial);
    }

    /// <summary>
    /// Accepts one to three letters once outer dots and spaces are removed. More than one letter
    /// needs a trailing dot. "M" and "Ma." pass but "Jo" does not. "M.A." fails because its inner
    /// dot is not a letter.
    /// </summary>
    private static bool LooksLikeClassRankingMiddleInitial(string value)
    {
        var compact = value.Trim();
        var letters = compact.Trim('.').Replace(" ", string.Empty);
        return letters.Length > 0 &&
               letters.Length <= 3 &&
               letters.All(char.IsLetter) &&
               (compact.EndsWith(".", StringComparison.Ordinal) || letters.Length == 1);
    }

    private static string FormatClassRankingTemplateMiddleInitial(string value)
    {
        // Dots are trimmed and one is re-added, so "m" and "m." both become "M.". A blank value
        // stays empty rather than becoming ".".
        var initials = ToClassRankingTemplateUpper(value).TrimEnd('.');
        return string.IsNullOrWhiteSpace(initials) ? string.Empty : $"{initials}.";
    }

    private static string ToClassRankingTemplateUpper(string? value)
    {
        return CollapseWhitespace(value ?? string.Empty).ToUpperInvariant();
    }

    /// <summary>
    /// Splits on the space character only, dropping empty pieces and trimming each piece, then
    /// joins with single spaces. Null becomes an empty string.
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        return string.Join(" ", (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Sets the used range to A1 through the average column at lastRow. A dimension element is
    /// created first in the worksheet when missing.
    /// </summary>
    private static void SetClassRankingTemplateDimension(Worksheet worksheet, int lastRow)
    {
        var dimension = worksheet.GetFirstChild<SheetDimension>();
        if (dimension == null)
        {
            dimension = new SheetDimension();
            worksheet.PrependChild(dimension);
        }

        dimension.Reference = $"A1:{GetColumnName(ClassRankingTemplateAverageColumn)}{lastRow}";
    }

    /// <summary>
    /// Rows 1–4 and 6–8 are treated as header rows. Row 5 is left out, so its merges survive. Any
    /// single-row merge starting at column A in those rows is removed whatever its end column, then
    /// each is re-merged from A to the average column. The header then matches the current subject
    /// count.
    /// </summary>
    private static void UpdateClassRankingTemplateHeaderMergedCells(Worksheet worksheet)
    {
        var headerRows = new HashSet<int> { 1, 2, 3, 4, 6, 7, 8 };
        var mergeCells = GetOrCreateMergeCells(worksheet);
        foreach (var mergeCell in mergeCells.Elements<MergeCell>().ToList())
        {
            if (IsClassRankingTemplateHeaderMerge(mergeCell.Reference?.Value, headerRows))
            {
                mergeCell.Remove();
            }
        }

        var averageColumn = GetColumnName(ClassRankingTemplateAverageColumn);
        foreach (var row in headerRows.OrderBy(row => row))
        {
            mergeCells.Append(new MergeCell { Reference = new StringValue($"A{row}:{averageColumn}{row}") });
        }

        // The count attribute is recomputed from the actual children after the removals and
        // additions.
        mergeCells.Count = (uint)mergeCells.Elements<MergeCell>().Count();
    }

    private static MergeCells GetOrCreateMergeCells(Worksheet worksheet)
    {
        var mergeCells = worksheet.GetFirstChild<MergeCells>();
        if (mergeCells != null)
        {
            return mergeCells;
        }

        mergeCells = new MergeCells();
        var sheetData = worksheet.GetFirstChild<SheetData>();
        if (sheetData != null)
        {
            // A new MergeCells element is inserted directly after SheetData.
            worksheet.InsertAfter(mergeCells, sheetData);
        }
        else
        {
            worksheet.Append(mergeCells);
        }

        return mergeCells;
    }

    /// <summary>
    /// Matches references of the form "A1:K1": exactly two bounds, a start column of A (a leading
    /// '$' is ignored, case-insensitive), start and end on the same row, and that row in
    /// headerRows. A blank reference, a single-cell reference or an unparsable one returns false.
    /// </summary>
    private static bool IsClassRankingTemplateHeaderMerge(string? reference, ISet<int> headerRows)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        var bounds = reference.Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (bounds.Length != 2 ||
            !TryParseCellReference(bounds[0], out var start) ||
            !TryParseCellReference(bounds[1], out var end))
        {
            return false;
        }

        return string.Equals(start.Column.TrimStart('$'), "A", StringComparison.OrdinalIgnoreCase) &&
               start.Row == end.Row &&
               headerRows.Contains(start.Row);
    }

    /// <summary>
    /// Keeps students in their existing order, skips blank names, title-cases the rest and carries
    /// the female flag used to split the blocks later.
    /// </summary>
    private IReadOnlyList<GradesheetStudentExportRow> CreateGradesheetStudentRows()
    {
        return Students
            .Where(student => !string.IsNullOrWhiteSpace(student.Name))
            .Select(student => new GradesheetStudentExportRow(
                ToStudentNameTitleCase(student.Name),
                student.IsFemale))
            .ToList();
    }

    private static void WriteGradesheetTemplateWorkbook(
        string templatePath,
        string outputPath,
        GradesheetTemplateContext context,
        GradesheetTemplateSubject subject,
        IReadOnlyList<GradesheetStudentExportRow> studentRows)
    {
        // The output folder is created when the path names one. The template is copied over any
        // existing file and then opened for editing, so the template file itself is never
        // modified.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.Copy(templatePath, outputPath, true);

        using var document = SpreadsheetDocument.Open(outputPath, true);
        WriteGradesheetTemplateWorkbook(document, context, subject, studentRows);
    }

    /// <summary>
    /// Uses the sheet named GradesheetTemplateWorksheetName (case-insensitive), falling back to the
    /// first sheet. It throws when the workbook part, sheet list, sheet or relationship id is
    /// missing.
    /// </summary>
    private static void WriteGradesheetTemplateWorkbook(
        SpreadsheetDocument document,
        GradesheetTemplateContext context,
        GradesheetTemplateSubject subject,
        IReadOnlyList<GradesheetStudentExportRow> studentRows)
    {
        var workbookPart = document.WorkbookPart
            ?? throw new InvalidOperationException("The CyreDor gradesheet template is missing workbook data.");
        var sheets = workbookPart.Workbook.GetFirstChild<Sheets>()
            ?? throw new InvalidOperationException("The CyreDor gradesheet template is missing worksheets.");
        var sheet = sheets.Elements<Sheet>().FirstOrDefault(sheet => string.Equals(sheet.Name?.Value, GradesheetTemplateWorksheetName, StringComparison.OrdinalIgnoreCase))
            ?? sheets.Elements<Sheet>().FirstOrDefault()
            ?? throw new InvalidOperationException("The CyreDor gradesheet template is empty.");
        var relationshipId = sheet.Id?.Value
            ?? throw new InvalidOperationException("The CyreDor gradesheet template has an invalid worksheet relationship.");
        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(relationshipId);
        var worksheetName = GetSafeWorksheetName(subject.SubjectName);

        // The rename happens before UpdateGradesheetDefinedNames, which receives the new name
        // together with the signature row returned by the sheet writer.
        sheet.Name = worksheetName;

        ReplaceGradesheetSchoolLogo(worksheetPart, context.SchoolLogoPath);
        var signatureRow = WriteGradesheetTemplateSheet(workbookPart, worksheetPart.Worksheet, context, subject, studentRows);
        UpdateGradesheetDefinedNames(workbookPart, worksheetName, signatureRow);
        NormalizeGradesheetWorkbookForExcel(workbookPart);

        workbookPart.Workbook.Save();
    }

    private static int WriteGradesheetTemplateSheet(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        GradesheetTemplateContext context,
        GradesheetTemplateSubject subject,
        IReadOnlyList<GradesheetStudentExportRow> studentRows)
    {
        // Header values go to fixed template addresses. Grade level and section come from
        // splitting the single GradeAndSection string.
        var (gradeAndLevel, section) = SplitGradesheetGradeSection(context.GradeAndSection);
        SetCellText(worksheet, "D5", context.Region);
        SetCellText(worksheet, "G5", context.Division);
        SetCellText(worksheet, "J5", context.SchoolId);
        SetCellText(worksheet, "D6", context.SchoolName);
        SetCellText(worksheet, "J6", context.SchoolYear);
        SetCellText(worksheet, "D9", gradeAndLevel);
        SetCellText(worksheet, "I9", subject.SubjectName);
        SetCellText(worksheet, "D10", section);
        SetCellText(worksheet, "I10", subject.SubjectTeacherName);

        // At most 50 students per sex are kept, and any beyond that are dropped from the sheet.
        // The name check repeats the filter from CreateGradesheetStudentRows for rows built
        // elsewhere.
        var maleStudents = studentRows
            .Where(student => !student.IsFemale && !string.IsNullOrWhiteSpace(student.Name))
            .Take(50)
            .ToList();
        var femaleStudents = studentRows
            .Where(student => student.IsFemale && !string.IsNullOrWhiteSpace(student.Name))
            .Take(50)
            .ToList();
        // Names are written into the full template blocks before TrimUnusedGradesheetStudentRows
        // runs, because that method finds the blocks by their fixed template row numbers.
        WriteStudentNames(worksheet, maleStudents, 14, GradesheetMaleEndRow);
        WriteStudentNames(worksheet, femaleStudents, GradesheetFemaleStartRow, GradesheetFemaleEndRow);
        TrimUnusedGradesheetStudentRows(worksheet, maleStudents.Count, femaleStudents.Count);

        ApplyGradesheetFinalGradeAndDescriptorFormulas(
            workbookPart,
            worksheet,
            maleStudents.Count,
            femaleStudents.Count,
            context.DescriptorRules,
            context.RemarkRules);

        // Row 14 is the first male row, so the row after both kept blocks is 14 + males + females.
        // For example, 20 males and 18 females give row 53.
        var signatureRow = 14 + maleStudents.Count + femaleStudents.Count + 1;
        AddGradesheetSignatureRow(workbookPart, worksheet, signatureRow);

        NormalizeGradesheetWorksheetForExcel(worksheet);
        worksheet.Save();

        return signatureRow;
    }

    /// <summary>
    /// When endRow is given, the whole block from startRow to endRow is renumbered 1, 2, 3… in
    /// column B and cleared in columns C–K. Names then fill column C from startRow and stop past
    /// endRow. With a null endRow there is no numbering, no clearing and no limit.
    /// </summary>
    private static void WriteStudentNames(
        Worksheet worksheet,
        IEnumerable<GradesheetStudentExportRow> students,
        int startRow,
        int? endRow)
    {
        if (endRow.HasValue)
        {
            for (var row = startRow; row <= endRow.Value; row++)
            {
                SetCellNumber(worksheet, GetCellReference(2, row), row - startRow + 1);
                ClearGradesheetStudentOutputCells(worksheet, row);
            }
        }

        var rowIndex = startRow;
        foreach (var student in students.Where(student => !string.IsNullOrWhiteSpace(student.Name)))
        {
            if (endRow.HasValue && rowIndex > endRow.Value)
            {
                return;
            }

            SetCellText(worksheet, GetCellReference(3, rowIndex), student.Name);
            rowIndex++;
        }
    }

    private static void ClearGradesheetStudentOutputCells(Worksheet worksheet, int row)
    {
        for (var column = 3; column <= 11; column++)
        {
            ClearCellContent(GetOrCreateCell(worksheet, GetCellReference(column, row)));
        }
    }

    private static void TrimUnusedGradesheetStudentRows(Worksheet worksheet, int maleRowCount, int femaleRowCount)
    {
        // Counts are clamped to 0–50, the same limit used when the name lists were taken.
        var maleCount = Math.Clamp(maleRowCount, 0, 50);
        var femaleCount = Math.Clamp(femaleRowCount, 0, 50);

        // The female block is trimmed first because it lies below the male block. Deleting male
        // rows first would shift the female rows up, and the GradesheetFemaleStartRow and
        // GradesheetFemaleEndRow constants would then point at the wrong rows.
        var femaleUsedEndRow = GradesheetFemaleStartRow + femaleCount - 1;
        if (femaleUsedEndRow < GradesheetFemaleEndRow)
        {
            DeleteWorksheetRows(worksheet, femaleUsedEndRow + 1, GradesheetFemaleEndRow);
        }

        // With 20 males the used block ends at row 33, and rows 34 through GradesheetMaleEndRow
        // are deleted.
        var maleUsedEndRow = 14 + maleCount - 1;
        if (maleUsedEndRow < GradesheetMaleEndRow)
        {
            DeleteWorksheetRows(worksheet, maleUsedEndRow + 1, GradesheetMaleEndRow);
        }
    }

    /// <summary>
    /// Removes rows startRow to endRow and shifts every later row up by the deleted count,
    /// rewriting each cell reference to the new row. For example, deleting rows 20–63 removes 44
    /// rows, so row 70 becomes row 26. Rows without a RowIndex are read as 0 and left in place.
    /// </summary>
    private static void DeleteWorksheetRows(Worksheet worksheet, int startRow, int endRow)
    {
        if (endRow < startRow)
        {
            return;
        }

        var rowCount = endRow - startRow + 1;
        var sheetData = worksheet.GetFirstChild<SheetData>();
        if (sheetData != null)
        {
            foreach (var row in sheetData.Elements<Row>().ToList())
            {
                var rowIndex = (int)(row.RowIndex?.Value ?? 0);
                if (rowIndex >= startRow && rowIndex <= endRow)
                {
                    row.Remove();
                    continue;
                }

                if (rowIndex <= endRow)
                {
                    continue;
                }

                var newRowIndex = rowIndex - rowCount;
                row.RowIndex = (uint)newRowIndex;
                foreach (var cell in row.Elements<Cell>())
                {
                    if (!string.IsNullOrWhiteSpace(cell.CellReference?.Value))
                    {
                        cell.CellReference = SetCellReferenceRow(cell.CellReference?.Value!, newRowIndex);
                    }
                }
            }
        }

        // References outside SheetData are adjusted only after the rows have moved, using the same
        // start, end and count.
        UpdateWorksheetReferencesAfterRowDelete(worksheet, startRow, endRow, rowCount);
    }
}
