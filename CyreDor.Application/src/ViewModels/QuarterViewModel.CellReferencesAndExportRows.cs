/*
 * Helpers for editing Open XML spreadsheets and for writing ClosedXML export rows on behalf of the
 * quarter view model. The row-deletion helpers shift row ranges and formula references after a
 * block of rows is removed, so ranges and formulas keep pointing at the same data. The cell
 * helpers find or insert rows and cells in ascending row and column order before replacing their
 * content. The export methods first write a header row, then one row per displayed student; the
 * columns are per-period grades when IsFinalQuarter is set and the visible subjects otherwise.
 * Subject columns come from the twenty name slots: blank slots are skipped, but each subject keeps
 * its slot index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Win32;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class QuarterViewModel : ObservableObject
{
    /// <summary>
    /// Computes a range's new bounds after the rows deleteStartRow..deleteEndRow (inclusive) are
    /// removed, and returns null when nothing of the range survives. Example with rows 10–12
    /// deleted and rowsDeleted 3: range 5–20 becomes 5–17, range 11–20 becomes 10–17, and range
    /// 5–11 becomes 5–9.
    /// </summary>
    private static (int StartRow, int EndRow)? AdjustRowRangeForDeletedRows(
        int rangeStartRow,
        int rangeEndRow,
        int deleteStartRow,
        int deleteEndRow,
        int rowsDeleted)
    {
        // The range lies wholly above the deleted block, so its row numbers stay valid.
        if (rangeEndRow < deleteStartRow)
        {
            return (rangeStartRow, rangeEndRow);
        }

        // The range lies wholly below the deleted block, so both ends move up by the deleted
        // count.
        if (rangeStartRow > deleteEndRow)
        {
            return (rangeStartRow - rowsDeleted, rangeEndRow - rowsDeleted);
        }

        // Every row of the range was deleted, so there is nothing left to return.
        if (rangeStartRow >= deleteStartRow && rangeEndRow <= deleteEndRow)
        {
            return null;
        }

        var adjustedStartRow = rangeStartRow;
        var adjustedEndRow = rangeEndRow;

        // A start row inside the deleted block moves to deleteStartRow, because the first
        // surviving row after the block takes that number.
        if (rangeStartRow >= deleteStartRow)
        {
            adjustedStartRow = deleteStartRow;
        }

        if (rangeEndRow > deleteEndRow)
        {
            adjustedEndRow = rangeEndRow - rowsDeleted;
        }
        else
        {
            adjustedEndRow = deleteStartRow - 1;
        }

        // Guards against a partial overlap that leaves the end row above the start row.
        return adjustedEndRow >= adjustedStartRow ? (adjustedStartRow, adjustedEndRow) : null;
    }

    /// <summary>
    /// Rewrites each cell reference found by FormulaCellReferenceRegex. A reference into the
    /// deleted rows becomes #REF!, a reference above them is kept, and a reference below them moves
    /// up while keeping its $ row marker. Example with rows 10–12 deleted and rowsDeleted 3: C11
    /// becomes #REF!, A4 stays A4, and B$15 becomes B$12.
    /// </summary>
    private static string AdjustFormulaForDeletedRows(string formula, int startRow, int endRow, int rowsDeleted)
    {
        return FormulaCellReferenceRegex.Replace(formula, match =>
        {
            var rowToken = match.Groups["row"].Value;
            var isAbsoluteRow = rowToken.StartsWith('$');
            var rowNumberText = isAbsoluteRow ? rowToken[1..] : rowToken;
            // A row token that does not parse as an int, for example because of overflow, leaves
            // the reference untouched.
            if (!int.TryParse(rowNumberText, out var referencedRow))
            {
                return match.Value;
            }

            if (referencedRow >= startRow && referencedRow <= endRow)
            {
                return "#REF!";
            }

            // At this point the row is known to lie above startRow, so the reference needs no
            // change.
            if (referencedRow <= endRow)
            {
                return match.Value;
            }

            var adjustedRow = referencedRow - rowsDeleted;
            return match.Groups["column"].Value + (isAbsoluteRow ? "$" : string.Empty) + adjustedRow;
        });
    }

    /// <summary>
    /// Accepts one to three letters and then digits after trimming, each part with an optional $.
    /// The column group keeps its $ marker and only the row marker becomes IsAbsoluteRow. For
    /// example, "$b$7" gives column "$b", an absolute row and row 7. Row digits too large for an
    /// int make the parse fail.
    /// </summary>
    private static bool TryParseCellReference(string reference, out CellReferenceParts cellReference)
    {
        cellReference = default;
        var match = Regex.Match(reference.Trim(), @"^(?<column>\$?[A-Za-z]{1,3})(?<row>\$?\d+)$", RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return false;
        }

        var rowToken = match.Groups["row"].Value;
        var isAbsoluteRow = rowToken.StartsWith('$');
        var rowNumberText = isAbsoluteRow ? rowToken[1..] : rowToken;
        if (!int.TryParse(rowNumberText, out var rowIndex))
        {
            return false;
        }

        cellReference = new CellReferenceParts(match.Groups["column"].Value, isAbsoluteRow, rowIndex);
        return true;
    }

    /// <summary>
    /// Rebuilds a reference on a new row, keeping the column text and the $ row marker as parsed.
    /// For example, "$B", absolute, with row 9 gives "$B$9".
    /// </summary>
    private static string FormatCellReference(CellReferenceParts cellReference, int row)
    {
        return cellReference.Column + (cellReference.IsAbsoluteRow ? "$" : string.Empty) + row;
    }

    /// <summary>
    /// GetColumnName(string) keeps letters only, so any $ markers are dropped: "$C$5" with row 8
    /// becomes "C8".
    /// </summary>
    private static string SetCellReferenceRow(string cellReference, int row)
    {
        return GetColumnName(cellReference) + row;
    }

    /// <summary>
    /// Defined names are matched by name alone, ignoring case. The print area is set to columns A–K
    /// and the filter range to C13:K, both ending at printableEndRow. For example, a sheet named
    /// Grades with end row 40 gives 'Grades'!$A$1:$K$40.
    /// </summary>
    private static void UpdateGradesheetDefinedNames(WorkbookPart workbookPart, string worksheetName, int printableEndRow)
    {
        var definedNames = workbookPart.Workbook.DefinedNames;
        if (definedNames == null)
        {
            return;
        }

        var quotedWorksheetName = QuoteWorksheetName(worksheetName);
        foreach (var definedName in definedNames.Elements<DefinedName>())
        {
            if (string.Equals(definedName.Name?.Value, "_xlnm.Print_Area", StringComparison.OrdinalIgnoreCase))
            {
                definedName.Text = $"{quotedWorksheetName}!$A$1:${GetColumnName(11)}${printableEndRow}";
            }
            else if (string.Equals(definedName.Name?.Value, "_xlnm._FilterDatabase", StringComparison.OrdinalIgnoreCase))
            {
                definedName.Text = $"{quotedWorksheetName}!${GetColumnName(3)}${13}:${GetColumnName(11)}${printableEndRow}";
            }
        }
    }

    private static string QuoteWorksheetName(string worksheetName)
    {
        // Doubles any embedded apostrophes and wraps the name in single quotes: O'Neil becomes
        // 'O''Neil'. A null name gives ''.
        return "'" + (worksheetName ?? string.Empty).Replace("'", "''") + "'";
    }

    /// <summary>
    /// Follows Excel's sheet-name rules: forbidden characters become '-', spaces and apostrophes
    /// are trimmed from both ends, and the result is cut to 31 characters. An empty result falls
    /// back to "Gradesheet".
    /// </summary>
    private static string GetSafeWorksheetName(string preferredName)
    {
        var sanitized = string.IsNullOrWhiteSpace(preferredName)
            ? "Gradesheet"
            : preferredName.Trim();

        foreach (var invalidCharacter in new[] { ':', '\\', '/', '?', '*', '[', ']' })
        {
            sanitized = sanitized.Replace(invalidCharacter, '-');
        }

        sanitized = sanitized.Trim().Trim('\'').Trim();
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            sanitized = "Gradesheet";
        }

        return sanitized.Length <= 31 ? sanitized : sanitized[..31];
    }

    /// <summary>
    /// A blank or whitespace value leaves the cell empty and untyped. Any other value is stored as
    /// an inline string, with space preservation so that leading and trailing spaces survive.
    /// </summary>
    private static void SetCellText(Worksheet worksheet, string cellReference, string value)
    {
        var cell = GetOrCreateCell(worksheet, cellReference);
        ClearCellContent(cell);

        if (string.IsNullOrWhiteSpace(value))
        {
            cell.DataType = null;
            return;
        }

        cell.DataType = CellValues.InlineString;
        cell.InlineString = new InlineString(new Text(value) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// A null value leaves the cell cleared. Numbers are written with the invariant culture, so the
    /// decimal separator is always a period, with up to eight decimals: 85.5 gives "85.5". A null
    /// DataType marks the cell as numeric.
    /// </summary>
    private static void SetCellNumber(Worksheet worksheet, string cellReference, double? value)
    {
        var cell = GetOrCreateCell(worksheet, cellReference);
        ClearCellContent(cell);

        if (value is null)
        {
            return;
        }

        cell.CellValue = new CellValue(value.Value.ToString("0.########", CultureInfo.InvariantCulture));
        cell.DataType = null;
    }

    /// <summary>
    /// The cell receives only the formula, because ClearCellContent has already removed any cached
    /// value.
    /// </summary>
    private static void SetCellFormula(Worksheet worksheet, string cellReference, string formula)
    {
        var cell = GetOrCreateCell(worksheet, cellReference);
        ClearCellContent(cell);
        cell.CellFormula = new CellFormula(formula);
        cell.DataType = null;
    }

    /// <summary>
    /// All four parts are reset so that an old formula, value or string type cannot survive next to
    /// new content. The cell's other attributes, such as its style, are left as they are.
    /// </summary>
    private static void ClearCellContent(Cell cell)
    {
        cell.CellFormula = null;
        cell.CellValue = null;
        cell.InlineString = null;
        cell.DataType = null;
    }

    /// <summary>
    /// Creates SheetData when the sheet has none. A new row goes before the first row with a higher
    /// index, which keeps rows in ascending order as long as they already were.
    /// </summary>
    private static Row GetOrCreateRow(Worksheet worksheet, int rowIndex)
    {
        var sheetData = worksheet.GetFirstChild<SheetData>();
        if (sheetData == null)
        {
            sheetData = worksheet.AppendChild(new SheetData());
        }

        var row = sheetData.Elements<Row>().FirstOrDefault(existingRow => existingRow.RowIndex?.Value == rowIndex);
        if (row != null)
        {
            return row;
        }

        row = new Row { RowIndex = (uint)rowIndex };
        var nextRow = sheetData.Elements<Row>().FirstOrDefault(existingRow => existingRow.RowIndex?.Value > rowIndex);
        if (nextRow == null)
        {
            sheetData.Append(row);
        }
        else
        {
            sheetData.InsertBefore(row, nextRow);
        }

        return row;
    }

    /// <summary>
    /// Finds or creates the row the same way as GetOrCreateRow, taking the row number from the
    /// reference's digits. Cells are matched by exact CellReference text, so "a1" and "A1" count as
    /// different cells. A new cell goes before the first cell with a higher column index.
    /// </summary>
    private static Cell GetOrCreateCell(Worksheet worksheet, string cellReference)
    {
        var sheetData = worksheet.GetFirstChild<SheetData>();
        if (sheetData == null)
        {
            sheetData = worksheet.AppendChild(new SheetData());
        }

        var targetRowIndex = GetRowIndex(cellReference);
        var row = sheetData.Elements<Row>().FirstOrDefault(existingRow => existingRow.RowIndex?.Value == targetRowIndex);
        if (row == null)
        {
            row = new Row { RowIndex = targetRowIndex };
            var nextRow = sheetData.Elements<Row>().FirstOrDefault(existingRow => existingRow.RowIndex?.Value > targetRowIndex);
            if (nextRow == null)
            {
                sheetData.Append(row);
            }
            else
            {
                sheetData.InsertBefore(row, nextRow);
            }
        }

        var cell = row.Elements<Cell>().FirstOrDefault(existingCell => existingCell.CellReference?.Value == cellReference);
        if (cell != null)
        {
            return cell;
        }

        cell = new Cell { CellReference = cellReference };
        var targetColumnIndex = GetColumnIndex(GetColumnName(cellReference));
        // A cell with no reference gets column index 0, so it never counts as lying after the
        // target column.
        var nextCell = row.Elements<Cell>().FirstOrDefault(existingCell => GetColumnIndex(GetColumnName(existingCell.CellReference?.Value ?? string.Empty)) > targetColumnIndex);
        if (nextCell == null)
        {
            row.Append(cell);
        }
        else
        {
            row.InsertBefore(cell, nextCell);
        }

        return cell;
    }

    private static string GetCellReference(int columnIndex, int rowIndex)
    {
        return $"{GetColumnName(columnIndex)}{rowIndex}";
    }

    /// <summary>
    /// Collects every digit in the reference: "B12" gives 12. Text with no digits, or digits that
    /// overflow a uint, falls back to row 1.
    /// </summary>
    private static uint GetRowIndex(string cellReference)
    {
        var rowPart = new string((cellReference ?? string.Empty).Where(char.IsDigit).ToArray());
        return uint.TryParse(rowPart, out var rowIndex) ? rowIndex : 1U;
    }

    /// <summary>
    /// Keeps letters only, so "$AB$3" gives "AB".
    /// </summary>
    private static string GetColumnName(string cellReference)
    {
        return new string((cellReference ?? string.Empty).Where(char.IsLetter).ToArray());
    }

    /// <summary>
    /// Converts to Excel's base-26 column letters, which have no zero digit, by decrementing before
    /// each modulo. For example, 28 gives 27 % 26 = 1 ('B'), then 1 becomes 0 ('A'), so the result
    /// is "AB". Zero or a negative index gives "".
    /// </summary>
    private static string GetColumnName(int columnIndex)
    {
        var dividend = columnIndex;
        var columnName = string.Empty;

        while (dividend > 0)
        {
            dividend--;
            var modulo = dividend % 26;
            columnName = (char)('A' + modulo) + columnName;
            dividend /= 26;
        }

        return columnName;
    }

    /// <summary>
    /// The inverse of GetColumnName(int): "AB" gives 1 × 26 + 2 = 28, and the comparison ignores
    /// case. Empty or null text gives 0.
    /// </summary>
    private static int GetColumnIndex(string columnName)
    {
        var result = 0;
        var normalizedColumnName = (columnName ?? string.Empty).ToUpperInvariant();

        foreach (var character in normalizedColumnName)
        {
            result *= 26;
            result += character - 'A' + 1;
        }

        return result;
    }

    /// <summary>
    /// Replaces the same forbidden characters as GetSafeWorksheetName, but does not trim
    /// apostrophes or limit the length. A blank label falls back to "Class Ranking".
    /// </summary>
    private string GetWorksheetName()
    {
        var baseName = GetExportFileLabel();

        foreach (var invalidCharacter in new[] { ':', '\\', '/', '?', '*', '[', ']' })
        {
            baseName = baseName.Replace(invalidCharacter, '-');
        }

        return string.IsNullOrWhiteSpace(baseName) ? "Class Ranking" : baseName;
    }

    /// <summary>
    /// The final-grade view always uses "Final_Grade". Q1–Q4 append the period number to
    /// AcademicPeriodName, so "Term" with Q2 gives "Term_2". Any other Quarter value is returned
    /// unchanged.
    /// </summary>
    private string GetExportFileLabel()
    {
        if (IsFinalQuarter)
        {
            return "Final_Grade";
        }

        return Quarter switch
        {
            "Q1" => $"{AcademicPeriodName}_1",
            "Q2" => $"{AcademicPeriodName}_2",
            "Q3" => $"{AcademicPeriodName}_3",
            "Q4" => $"{AcademicPeriodName}_4",
            _ => Quarter
        };
    }

    /// <summary>
    /// Writes row 1 with No. and Name first, then either one header per period up to
    /// AvailableQuarterCount or the visible subject names, then the closing three columns.
    /// columnIndex is not incremented after Comment, so the styled range ends exactly at that
    /// column; with four periods this is columns 1–9.
    /// </summary>
    private void WriteExportHeader(IXLWorksheet worksheet)
    {
        var columnIndex = 1;
        worksheet.Cell(1, columnIndex++).Value = "No.";
        worksheet.Cell(1, columnIndex++).Value = "Name";

        if (IsFinalQuarter)
        {
            for (var periodIndex = 1; periodIndex <= AvailableQuarterCount; periodIndex++)
            {
                worksheet.Cell(1, columnIndex++).Value = GetPeriodColumnHeader(periodIndex);
            }

            worksheet.Cell(1, columnIndex++).Value = "General Average";
            worksheet.Cell(1, columnIndex++).Value = "Remarks";
            worksheet.Cell(1, columnIndex).Value = "Comment";
        }
        else
        {
            foreach (var subjectName in GetVisibleSubjectNames())
            {
                worksheet.Cell(1, columnIndex++).Value = subjectName;
            }

            worksheet.Cell(1, columnIndex++).Value = "Final";
            worksheet.Cell(1, columnIndex++).Value = "Remarks";
            worksheet.Cell(1, columnIndex).Value = "Comment";
        }

        var headerRange = worksheet.Range(1, 1, 1, columnIndex);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E8EC");
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    /// <summary>
    /// Data starts on row 2, directly below the header, with columns filled in the same order
    /// WriteExportHeader uses.
    /// </summary>
    private void WriteExportRows(IXLWorksheet worksheet)
    {
        var rowIndex = 2;
        foreach (var row in DisplayedStudents)
        {
            var columnIndex = 1;
            worksheet.Cell(rowIndex, columnIndex++).Value = row.Number;
            worksheet.Cell(rowIndex, columnIndex++).Value = row.Name;

            if (IsFinalQuarter)
            {
                // Quarters 1–3 are always written and quarter 4 only when AvailableQuarterCount is
                // 4. Where the student's status applies to that quarter, the remarks text replaces
                // the grade.
                worksheet.Cell(rowIndex, columnIndex++).Value = GetExportCellValue(row.Quarter1Final, row.StatusAppliesToQuarter1, row.Remarks);
                worksheet.Cell(rowIndex, columnIndex++).Value = GetExportCellValue(row.Quarter2Final, row.StatusAppliesToQuarter2, row.Remarks);
                worksheet.Cell(rowIndex, columnIndex++).Value = GetExportCellValue(row.Quarter3Final, row.StatusAppliesToQuarter3, row.Remarks);
                if (AvailableQuarterCount == 4)
                {
                    worksheet.Cell(rowIndex, columnIndex++).Value = GetExportCellValue(row.Quarter4Final, row.StatusAppliesToQuarter4, row.Remarks);
                }
                // The general average uses the configured format, so with two-decimal display
                // 88.456 is written as "88.46".
                worksheet.Cell(rowIndex, columnIndex++).Value = GetExportCellValue(row.Final, row.StatusAppliesToFinalSummary, row.Remarks, GeneralAverageFormatString);
                worksheet.Cell(rowIndex, columnIndex++).Value = row.Remarks;
                worksheet.Cell(rowIndex, columnIndex).Value = row.Comment;
            }
            else
            {
                foreach (var subjectValue in GetVisibleSubjectValues(row))
                {
                    worksheet.Cell(rowIndex, columnIndex++).Value = subjectValue;
                }

                // The quarter final is rounded to a whole number and written as text, and a
                // missing final becomes an empty cell.
                worksheet.Cell(rowIndex, columnIndex++).Value = row.Final?.ToString("0") ?? string.Empty;
                worksheet.Cell(rowIndex, columnIndex++).Value = row.Remarks;
                worksheet.Cell(rowIndex, columnIndex).Value = row.Comment;
            }

            rowIndex++;
        }

        // Borders are applied only when at least one student row was written. The range covers the
        // header row through the last used column.
        if (rowIndex > 2)
        {
            var dataRange = worksheet.Range(1, 1, rowIndex - 1, worksheet.LastColumnUsed().ColumnNumber());
            dataRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        }
    }

    /// <summary>
    /// Returns the trimmed, non-blank names in slot order. This matches the order of
    /// GetClassRankingTemplateSubjectColumns, so header cells line up with the values from
    /// GetVisibleSubjectValues.
    /// </summary>
    private IReadOnlyList<string> GetVisibleSubjectNames()
    {
        return new[]
        {
            Subject1Name, Subject2Name, Subject3Name, Subject4Name, Subject5Name,
            Subject6Name, Subject7Name, Subject8Name, Subject9Name, Subject10Name,
            Subject11Name, Subject12Name, Subject13Name, Subject14Name, Subject15Name,
            Subject16Name, Subject17Name, Subject18Name, Subject19Name, Subject20Name
        }
        .Where(name => !string.IsNullOrWhiteSpace(name))
        .Select(name => name.Trim())
        .ToList();
    }

    /// <summary>
    /// Keeps each subject's zero-based slot index alongside its name. For example, "Math" in slot
    /// 1, a blank slot 2 and "Science" in slot 3 give (0, Math) and (2, Science).
    /// </summary>
    private IReadOnlyList<ClassRankingSubjectExportColumn> GetClassRankingTemplateSubjectColumns()
    {
        var subjectNames = new[]
        {
            Subject1Name, Subject2Name, Subject3Name, Subject4Name, Subject5Name,
            Subject6Name, Subject7Name, Subject8Name, Subject9Name, Subject10Name,
            Subject11Name, Subject12Name, Subject13Name, Subject14Name, Subject15Name,
            Subject16Name, Subject17Name, Subject18Name, Subject19Name, Subject20Name
        };

        var columns = new List<ClassRankingSubjectExportColumn>();
        for (var subjectIndex = 0; subjectIndex < subjectNames.Length; subjectIndex++)
        {
            var subjectName = subjectNames[subjectIndex]?.Trim();
            if (string.IsNullOrWhiteSpace(subjectName))
            {
                continue;
            }

            columns.Add(new ClassRankingSubjectExportColumn(subjectIndex, subjectName));
        }

        return columns;
    }

    public IReadOnlyList<(int SubjectIndex, string SubjectName)> GetClassRankingReportSubjects()
    {
        return GetClassRankingTemplateSubjectColumns()
            .Select(column => (column.SubjectIndex, column.SubjectName))
            .ToList();
    }

    /// <summary>
    /// A student with no status is always active. Otherwise the term counts as inactive from the
    /// status quarter onward, compared through GetStatusQuarterIndex.
    /// </summary>
    public bool IsClassRankingTermInactive(Student student)
    {
        if (string.IsNullOrWhiteSpace(student.Status))
        {
            return false;
        }

        return GetStatusQuarterIndex(Quarter) >= GetStatusQuarterIndex(student.StatusQuarter);
    }

    /// <summary>
    /// Returns null for the final-grade view, for an index outside
    /// 0..ClassRankingTemplateMaximumSubjectCount-1, and for an inactive student. Otherwise it
    /// returns GetDisplayedGrade.
    /// </summary>
    public double? GetClassRankingTermGrade(Student student, int subjectIndex)
    {
        if (IsFinalQuarter || subjectIndex < 0 || subjectIndex >= ClassRankingTemplateMaximumSubjectCount)
        {
            return null;
        }

        if (IsClassRankingTermInactive(student))
        {
            return null;
        }

        return GetDisplayedGrade(student, subjectIndex);
    }

    private IEnumerable<string> GetVisibleSubjectValues(QuarterStudentRow row)
    {
        var visibleColumns = GetClassRankingTemplateSubjectColumns();
        var allValues = new[]
        {
            row.S1, row.S2, row.S3, row.S4, row.S5, row.S6, row.S7, row.S8, row.S9, row.S10,
            row.S11, row.S12, row.S13, row.S14, row.S15, row.S16, row.S17, row.S18, row.S19, row.S20
        };

        // Values are taken by the original slot index of each non-blank subject name, so blank
        // slots are skipped without shifting later subjects.
        foreach (var column in visibleColumns)
        {
            var value = allValues[column.SubjectIndex];
            // Rounds to at most two decimals in the current culture: 89.456 gives "89.46" and 90
            // gives "90". Null becomes an empty cell.
            yield return value?.ToString("0.##") ?? string.Empty;
        }
    }

    /// <summary>
    /// Status text wins only when it applies and is non-blank. Otherwise the number is formatted,
    /// rounding to a whole number by default, and null gives "".
    /// </summary>
    private string GetExportCellValue(double? numericValue, bool showStatus, string statusText, string numericFormat = "0")
    {
        if (showStatus && !string.IsNullOrWhiteSpace(statusText))
        {
            return statusText;
        }

        return numericValue?.ToString(numericFormat) ?? string.Empty;
    }

    public string GetPeriodColumnHeader(int periodIndex)
    {
        return $"{AcademicPeriodName} {periodIndex}";
    }

    /// <summary>
    /// Replaces the stored definitions with new copies, including a new SubSubjectNames list, so
    /// later edits to the caller's objects do not change what is held here.
    /// </summary>
    public void SetIntegratedSubjects(IEnumerable<IntegratedSubjectDefinition> integratedSubjects)
    {
        _integratedSubjects.Clear();
        _integratedSubjects.AddRange(integratedSubjects.Select(definition => new IntegratedSubjectDefinition
        {
            MainSubjectName = definition.MainSubjectName,
            MainSubjectIndex = definition.MainSubjectIndex,
            StartIndex = definition.StartIndex,
            IsIncludedInFinalGrade = definition.IsIncludedInFinalGrade,
            SubSubjectNames = definition.SubSubjectNames.ToList()
        }));
    }

    /// <summary>
    /// Replaces the stored rules with new copies of each label and grade bound.
    /// </summary>
    public void SetRemarksRules(IEnumerable<RemarksRangeDefinition> remarksRules)
    {
        _remarksRules.Clear();
        _remarksRules.AddRange(remarksRules.Select(rule => new RemarksRangeDefinition
        {
            Label = rule.Label,
            MinGrade = rule.MinGrade,
            MaxGrade = rule.MaxGrade
        }));
    }

    /// <summary>
    /// Only the exact option text, compared without regard to case, enables two decimals; every
    /// other value, null included, rounds to whole numbers.
    /// </summary>
    public string GeneralAverageFormatString =>
        string.Equals(FinalAverageDisplayOption, "Up to Two Decimal Points", StringComparison.OrdinalIgnoreCase)
            ? "0.00"
            : "0";

    public string QuarterResultDisplayFormatString => "0";

    public bool IsIntegratedMainSubject(int subjectIndex) =>
        _integratedSubjects.Any(definition => definition.MainSubjectIndex == subjectIndex);

    /// <summary>
    /// A sub-subject occupies the half-open span starting at StartIndex. With StartIndex 5 and
    /// three sub-subject names, indexes 5, 6 and 7 match and 8 does not.
    /// </summary>
    public bool IsIntegratedSubSubject(int subjectIndex) =>
        _integratedSubjects.Any(definition => subjectIndex >= definition.StartIndex && subjectIndex < definition.StartIndex + definition.SubSubjectNames.Count);
}
