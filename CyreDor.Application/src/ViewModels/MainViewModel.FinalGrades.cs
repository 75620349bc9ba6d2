/*
 * Fills a class record spreadsheet template through the Open XML SDK. For each component of a
 * student's row it computes a total, a percentage score (PS) and a weighted score (WS), rounds
 * them to two decimals, and writes them as numbers. It also hides score columns and rows that are
 * not in use. The path runs from WriteClassRecordTemplateComponentComputedValues into
 * CalculateClassRecordTemplateComponentPsValue. That method picks one of three ways to compute PS:
 * sub-component weighting, per-assessment weights, or a plain sum ratio. The low-level helpers
 * find or create rows, cells and column ranges by A1 reference, keeping rows, cells and column
 * ranges in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Core.Models;
#nullable enable

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Computes PS for one component and derives WS as PS times the component percentage over 100;
    /// for example, PS 80 with a 30 percent component gives WS 24. It then writes the total, PS and
    /// WS into the component's three columns, rounding each to two decimals and clearing any cell
    /// whose value is null.
    /// </summary>
    private void WriteClassRecordTemplateComponentComputedValues(
        Worksheet worksheet,
        int row,
        System.Collections.ObjectModel.ObservableCollection<double?> values,
        System.Collections.ObjectModel.ObservableCollection<double?> hpsRow,
        System.Collections.ObjectModel.ObservableCollection<double?> gradedRow,
        IReadOnlyList<double> assessmentWeights,
        IReadOnlyList<double?> componentPercentages,
        Student student,
        string quarterPrefix,
        int componentIndex,
        ClassRecordTemplateComponentLayout component)
    {
        var psValue = CalculateClassRecordTemplateComponentPsValue(
            componentIndex,
            values,
            hpsRow,
            gradedRow,
            assessmentWeights,
            student,
            quarterPrefix,
            out var hasStudentValue,
            out var studentTotal);

        // ElementAtOrDefault yields null when the list has no entry at componentIndex, so WS is
        // left blank instead of throwing.
        var componentPercentage = componentPercentages.ElementAtOrDefault(componentIndex);
        double? wsValue = psValue is null || componentPercentage is null
            ? null
            : psValue.Value * componentPercentage.Value / 100;

        // The total is written only when at least one graded, non-exempt score was present, so a
        // student with no scores gets an empty cell rather than 0.
        WriteNullableClassRecordTemplateValue(
            GetOrCreateCell(worksheet, row, component.TotalColumn),
            NormalizeClassRecordTemplateComputedValue(hasStudentValue ? studentTotal : null));
        WriteNullableClassRecordTemplateValue(
            GetOrCreateCell(worksheet, row, component.PsColumn),
            NormalizeClassRecordTemplateComputedValue(psValue));
        WriteNullableClassRecordTemplateValue(
            GetOrCreateCell(worksheet, row, component.WsColumn),
            NormalizeClassRecordTemplateComputedValue(wsValue));
    }

    /// <summary>
    /// Sums the student's graded, non-exempt scores into studentTotal and then chooses how PS is
    /// computed: sub-component weighting when sub-components exist, per-assessment weights for
    /// component index 2, and otherwise the total over the summed highest possible scores. It
    /// returns null when the student has no value or no usable denominator.
    /// </summary>
    private double? CalculateClassRecordTemplateComponentPsValue(
        int componentIndex,
        System.Collections.ObjectModel.ObservableCollection<double?> values,
        System.Collections.ObjectModel.ObservableCollection<double?> hpsRow,
        System.Collections.ObjectModel.ObservableCollection<double?> gradedRow,
        IReadOnlyList<double> assessmentWeights,
        Student student,
        string quarterPrefix,
        out bool hasStudentValue,
        out double studentTotal)
    {
        var start = GetClassRecordHpsComponentStart(componentIndex);
        var inputCount = ClassRecordHpsComponentInputCounts.ElementAtOrDefault(componentIndex);
        var subComponents = GetClassRecordSubComponents(componentIndex);
        // With sub-components, the student total spans the sum of their ScoreColumnCount columns
        // rather than the component's input count.
        var denominatorScoreColumnCount = subComponents.Count > 0
            ? subComponents.Sum(group => group.ScoreColumnCount)
            : inputCount;
        studentTotal = SumClassRecordTemplateValues(
            values,
            start,
            denominatorScoreColumnCount,
            gradedRow,
            student,
            quarterPrefix,
            out hasStudentValue);
        // Without any student score there is nothing to grade, so PS is null and the caller clears
        // both the PS and WS cells.
        if (!hasStudentValue)
        {
            return null;
        }

        // The predicate keeps sub-component weighting consistent with the plain sums by excluding
        // ungraded and exempted columns.
        if (subComponents.Count > 0)
        {
            return ClassRecordSubComponentWeighting.CalculatePercentageScore(
                values,
                hpsRow,
                start,
                subComponents,
                index => IsClassRecordColumnGraded(gradedRow, index)
                         && !IsClassRecordScoreExempted(student, quarterPrefix, index));
        }

        // Component index 2 weights each column's own ratio instead of pooling raw points.
        if (componentIndex == 2)
        {
            return CalculateClassRecordTemplateQuarterlyAssessmentPsValue(
                values,
                hpsRow,
                gradedRow,
                start,
                inputCount,
                assessmentWeights,
                student,
                quarterPrefix);
        }

        // The denominator sums the highest possible scores of every graded, non-exempt column,
        // including columns where the student has no score, so a blank counts as zero. For
        // example, 18 of 20 plus a blank of 10 gives 18 / 30 * 100 = 60. A missing or zero
        // denominator yields null.
        var denominator = SumClassRecordTemplateValues(hpsRow, start, inputCount, gradedRow, student, quarterPrefix, out var hasDenominator);
        return hasDenominator && denominator > 0
            ? (double?)(studentTotal / denominator * 100)
            : null;
    }

    /// <summary>
    /// Returns a weighted average of per-column score ratios, scaled to 100. With weights 1 and 3
    /// and scores 40/50 and 45/50, the result is (0.8*1 + 0.9*3) / 4 * 100 = 87.5. A graded column
    /// left blank still adds its weight to the denominator, so it counts as zero.
    /// </summary>
    private static double? CalculateClassRecordTemplateQuarterlyAssessmentPsValue(
        System.Collections.ObjectModel.ObservableCollection<double?> values,
        System.Collections.ObjectModel.ObservableCollection<double?> hpsRow,
        System.Collections.ObjectModel.ObservableCollection<double?> gradedRow,
        int start,
        int inputCount,
        IReadOnlyList<double> assessmentWeights,
        Student student,
        string quarterPrefix)
    {
        double weightedTotal = 0;
        double weightedDenominator = 0;
        var hasStudentValue = false;
        // Only columns that have both an input slot and a weight take part; extra inputs or extra
        // weights are ignored.
        var availableColumnCount = Math.Min(inputCount, assessmentWeights.Count);

        for (var offset = 0; offset < availableColumnCount; offset++)
        {
            var absoluteIndex = start + offset;
            if (!IsClassRecordColumnGraded(gradedRow, absoluteIndex)
                || IsClassRecordScoreExempted(student, quarterPrefix, absoluteIndex))
            {
                continue;
            }

            weightedDenominator += assessmentWeights[offset];
            var score = values.ElementAtOrDefault(absoluteIndex);
            if (!score.HasValue)
            {
                continue;
            }

            var denominator = hpsRow.ElementAtOrDefault(absoluteIndex);
            // A scored column with a missing or non-positive highest possible score makes the
            // whole PS null rather than dividing by zero or skipping the column.
            if (!denominator.HasValue || denominator.Value <= 0)
            {
                return null;
            }

            weightedTotal += score.Value / denominator.Value * assessmentWeights[offset];
            hasStudentValue = true;
        }

        return hasStudentValue && weightedDenominator > 0
            ? weightedTotal / weightedDenominator * 100
            : null;
    }

    /// <summary>
    /// Adds the present values in columns start through start + count - 1, skipping ungraded or
    /// exempted columns and blanks. hasValue reports whether anything was added, so a real zero can
    /// be told apart from no data. A count of zero, or indices past the end of the collection, add
    /// nothing.
    /// </summary>
    private static double SumClassRecordTemplateValues(
        System.Collections.ObjectModel.ObservableCollection<double?> values,
        int start,
        int count,
        System.Collections.ObjectModel.ObservableCollection<double?> gradedRow,
        Student? student,
        string? quarterPrefix,
        out bool hasValue)
    {
        double total = 0;
        hasValue = false;

        for (var offset = 0; offset < count; offset++)
        {
            var index = start + offset;
            if (!IsClassRecordColumnGraded(gradedRow, index)
                || IsClassRecordScoreExempted(student, quarterPrefix, index))
            {
                continue;
            }

            var value = values.ElementAtOrDefault(index);
            if (!value.HasValue)
            {
                continue;
            }

            total += value.Value;
            hasValue = true;
        }

        return total;
    }

    /// <summary>
    /// An out-of-range component index falls back to start 0 instead of throwing.
    /// </summary>
    private static int GetClassRecordHpsComponentStart(int componentIndex)
    {
        return componentIndex < 0 || componentIndex >= ClassRecordHpsComponentStartIndices.Length
            ? 0
            : ClassRecordHpsComponentStartIndices[componentIndex];
    }

    /// <summary>
    /// The graded toggle applies only to columns that TryGetClassRecordHpsColumnInfo places in
    /// section 0 or 1, and only within that section's input count; the count lookup is reached only
    /// after the section check passes.
    /// </summary>
    private static bool SupportsClassRecordGradedToggle(int absoluteIndex)
    {
        var hasSection = TryGetClassRecordHpsColumnInfo(absoluteIndex, out var sectionIndex, out var columnIndex);
        return hasSection
               && sectionIndex is 0 or 1
               && columnIndex >= 0
               && columnIndex < ClassRecordHpsComponentInputCounts[sectionIndex];
    }

    /// <summary>
    /// Columns without a toggle always count. Toggle columns count only when gradedRow holds a
    /// positive value there, so a null, zero, negative or missing entry excludes the column from
    /// every sum.
    /// </summary>
    private static bool IsClassRecordColumnGraded(System.Collections.ObjectModel.ObservableCollection<double?> gradedRow, int absoluteIndex)
    {
        if (!SupportsClassRecordGradedToggle(absoluteIndex))
        {
            return true;
        }

        var graded = gradedRow.ElementAtOrDefault(absoluteIndex);
        return graded is > 0;
    }

    /// <summary>
    /// Rounds to two decimals with midpoints going away from zero; for example, 0.125 becomes 0.13
    /// instead of 0.12.
    /// </summary>
    private static double? NormalizeClassRecordTemplateComputedValue(double? value)
    {
        return value is null
            ? null
            : Math.Round(value.Value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Hiding also sets the height to 0 with a custom-height flag. Unhiding drops the height only
    /// when it is zero, so a real custom height set in the template is preserved.
    /// </summary>
    private static void SetClassRecordTemplateRowHidden(Worksheet worksheet, int rowIndex, bool hidden)
    {
        var row = GetOrCreateRow(worksheet, rowIndex);
        if (hidden)
        {
            row.Hidden = true;
            row.Height = 0;
            row.CustomHeight = true;
            return;
        }

        row.Hidden = null;
        if (row.Height is not null && Math.Abs(row.Height.Value) <= 0)
        {
            row.Height = null;
            row.CustomHeight = null;
        }
    }

    /// <summary>
    /// Removes values, formulas and inline strings from every written, performance and assessment
    /// column in the row, leaving the cell elements and their styles in place.
    /// </summary>
    private static void ClearClassRecordTemplateInputCells(Worksheet worksheet, int row)
    {
        foreach (var column in ClassRecordTemplateWrittenColumns
                     .Concat(ClassRecordTemplatePerformanceColumns)
                     .Concat(ClassRecordTemplateAssessmentColumns))
        {
            ClearCellValue(GetOrCreateCell(worksheet, row, column));
        }
    }

    /// <summary>
    /// Copies each mapped source value into its target column. An exempted score is shown as the
    /// text "E", and a missing value clears the cell so stale template data does not remain.
    /// </summary>
    private static void WriteClassRecordTemplateMappedValues(
        Worksheet worksheet,
        int row,
        System.Collections.ObjectModel.ObservableCollection<double?> values,
        IReadOnlyList<ClassRecordTemplateScoreColumn> scoreColumns,
        Student? student = null,
        string? quarterPrefix = null)
    {
        foreach (var scoreColumn in scoreColumns)
        {
            var cell = GetOrCreateCell(worksheet, row, scoreColumn.TargetColumn);
            if (IsClassRecordScoreExempted(student, quarterPrefix, scoreColumn.SourceIndex))
            {
                SetTextCell(worksheet, row, scoreColumn.TargetColumn, "E");
                continue;
            }

            WriteNullableClassRecordTemplateValue(cell, values.ElementAtOrDefault(scoreColumn.SourceIndex));
        }
    }

    /// <summary>
    /// The assessment total column is hidden unconditionally after the three component layouts are
    /// applied.
    /// </summary>
    private static void ApplyClassRecordTemplateColumnVisibility(Worksheet worksheet, ClassRecordTemplateExportLayout layout)
    {
        ApplyClassRecordTemplateColumnVisibility(worksheet, layout.Written);
        ApplyClassRecordTemplateColumnVisibility(worksheet, layout.Performance);
        ApplyClassRecordTemplateColumnVisibility(worksheet, layout.Assessment);
        SetClassRecordTemplateColumnHidden(
            worksheet,
            ClassRecordTemplateAssessmentTotalColumn,
            hidden: true);
    }

    /// <summary>
    /// Every column in AllScoreColumns is shown when some ScoreColumns entry targets it and hidden
    /// otherwise.
    /// </summary>
    private static void ApplyClassRecordTemplateColumnVisibility(Worksheet worksheet, ClassRecordTemplateComponentLayout component)
    {
        var visibleColumns = component.ScoreColumns
            .Select(scoreColumn => scoreColumn.TargetColumn)
            .ToHashSet();

        foreach (var columnIndex in component.AllScoreColumns)
        {
            SetClassRecordTemplateColumnHidden(
                worksheet,
                columnIndex,
                hidden: !visibleColumns.Contains(columnIndex));
        }
    }

    /// <summary>
    /// In SpreadsheetML the Columns element must come before SheetData, so a newly created one is
    /// inserted ahead of it.
    /// </summary>
    private static void SetClassRecordTemplateColumnHidden(Worksheet worksheet, int columnIndex, bool hidden)
    {
        var columns = worksheet.GetFirstChild<Columns>();
        if (columns is null)
        {
            columns = new Columns();
            var sheetData = worksheet.GetFirstChild<SheetData>();
            if (sheetData is not null)
            {
                worksheet.InsertBefore(columns, sheetData);
            }
            else
            {
                worksheet.PrependChild(columns);
            }
        }

        // Finds the existing range, if any, whose Min..Max span covers the column.
        var existingColumn = columns.Elements<Column>()
            .FirstOrDefault(candidate => candidate.Min is not null
                                         && candidate.Max is not null
                                         && candidate.Min.Value <= (uint)columnIndex
                                         && candidate.Max.Value >= (uint)columnIndex);
        // With no covering range, a single-column entry is inserted before the first range with a
        // larger Min, keeping ranges in ascending order.
        if (existingColumn is null)
        {
            var updatedColumn = new Column
            {
                Min = (uint)columnIndex,
                Max = (uint)columnIndex,
                CustomWidth = true
            };
            ApplyClassRecordTemplateColumnHiddenState(updatedColumn, hidden);
            var insertBefore = columns.Elements<Column>()
                .FirstOrDefault(candidate => candidate.Min is not null
                                             && candidate.Min.Value > (uint)columnIndex);
            if (insertBefore is null)
            {
                columns.AppendChild(updatedColumn);
            }
            else
            {
                columns.InsertBefore(updatedColumn, insertBefore);
            }
            return;
        }

        // Splits the covering range around the target column so only that column changes. For
        // example, range 3..8 with column 5 becomes 3..4, 5..5 with the new hidden state, and
        // 6..8. Each piece is a clone inserted in order after the original, which is then removed.
        var min = (int)(existingColumn.Min?.Value ?? (uint)columnIndex);
        var max = (int)(existingColumn.Max?.Value ?? (uint)columnIndex);

        var segments = new List<Column>();
        if (min < columnIndex)
        {
            segments.Add(CloneClassRecordTemplateColumn(existingColumn, min, columnIndex - 1));
        }

        var segment = CloneClassRecordTemplateColumn(existingColumn, columnIndex, columnIndex);
        ApplyClassRecordTemplateColumnHiddenState(segment, hidden);
        segments.Add(segment);

        if (columnIndex < max)
        {
            segments.Add(CloneClassRecordTemplateColumn(existingColumn, columnIndex + 1, max));
        }

        var insertAfter = (OpenXmlElement)existingColumn;
        foreach (var replacement in segments)
        {
            insertAfter.InsertAfterSelf(replacement);
            insertAfter = replacement;
        }

        existingColumn.Remove();
    }

    /// <summary>
    /// A deep clone keeps the source range's width, style and other attributes; only the bounds
    /// change.
    /// </summary>
    private static Column CloneClassRecordTemplateColumn(Column source, int min, int max)
    {
        var column = (Column)source.CloneNode(true);
        column.Min = (uint)min;
        column.Max = (uint)max;
        return column;
    }

    /// <summary>
    /// A hidden column gets width 0. Unhiding clears the width only when it is zero, so template
    /// widths survive.
    /// </summary>
    private static void ApplyClassRecordTemplateColumnHiddenState(Column column, bool hidden)
    {
        if (hidden)
        {
            column.Hidden = true;
            column.Width = 0;
            column.CustomWidth = true;
            return;
        }

        column.Hidden = null;
        if (column.Width is not null && Math.Abs(column.Width.Value) <= 0)
        {
            column.Width = null;
            column.CustomWidth = null;
        }
    }

    /// <summary>
    /// Matches the sheet name case-insensitively and resolves its relationship id to the worksheet
    /// part. It throws when either the sheet or the id is missing.
    /// </summary>
    private static WorksheetPart GetWorksheetPartByName(WorkbookPart workbookPart, string sheetName)
    {
        var sheet = workbookPart.Workbook.Sheets?
            .Elements<Sheet>()
            .FirstOrDefault(candidate => string.Equals(candidate.Name?.Value, sheetName, StringComparison.OrdinalIgnoreCase));
        if (sheet is null)
        {
            throw new InvalidOperationException($"The class record template is missing the {sheetName} worksheet.");
        }

        var relationshipId = sheet.Id?.Value
            ?? throw new InvalidOperationException($"The {sheetName} worksheet is missing its relationship id.");

        return (WorksheetPart)workbookPart.GetPartById(relationshipId);
    }

    private static void SetTextCell(Worksheet worksheet, string cellReference, string value)
    {
        SetTextCell(worksheet, GetRowIndex(cellReference), GetColumnIndex(cellReference), value);
    }

    /// <summary>
    /// Trims the text and clears the cell when the result is empty. Otherwise it writes an inline
    /// string, which needs no shared string table entry.
    /// </summary>
    private static void SetTextCell(Worksheet worksheet, int rowIndex, int columnIndex, string value)
    {
        var cell = GetOrCreateCell(worksheet, rowIndex, columnIndex);
        var normalizedValue = value?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(normalizedValue))
        {
            ClearCellValue(cell);
            return;
        }

        ClearCellValue(cell);
        cell.DataType = CellValues.InlineString;
        var inlineString = new InlineString();
        inlineString.AppendChild(new Text { Text = normalizedValue });
        cell.AppendChild(inlineString);
    }

    private static void SetNumberCell(Worksheet worksheet, string cellReference, double value)
    {
        SetNumberCell(
            worksheet,
            GetRowIndex(cellReference),
            GetColumnIndex(cellReference),
            value);
    }

    /// <summary>
    /// Drops any formula and inline string first, so the stored number is not overridden by stale
    /// content. The number is written with the invariant culture so the decimal separator is always
    /// a period.
    /// </summary>
    private static void SetNumberCell(Worksheet worksheet, int rowIndex, int columnIndex, double value)
    {
        var cell = GetOrCreateCell(worksheet, rowIndex, columnIndex);
        cell.CellFormula = null;
        cell.InlineString = null;
        cell.DataType = CellValues.Number;
        cell.CellValue = new CellValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static void WriteNullableClassRecordTemplateValue(Cell cell, double? value)
    {
        if (value is null)
        {
            ClearCellValue(cell);
            return;
        }

        cell.CellFormula = null;
        cell.InlineString = null;
        cell.DataType = CellValues.Number;
        cell.CellValue = new CellValue(value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Clears DataType as well, so an emptied cell is not left typed as a string or number with no
    /// value.
    /// </summary>
    private static void ClearCellValue(Cell cell)
    {
        cell.RemoveAllChildren<CellFormula>();
        cell.RemoveAllChildren<CellValue>();
        cell.RemoveAllChildren<InlineString>();
        cell.DataType = null;
    }

    /// <summary>
    /// Looks the cell up by A1 reference, ignoring case. A new cell goes before the first cell with
    /// a higher column index, keeping cells in column order. Cells without a reference parse to
    /// column 0 and are never chosen as the insertion point.
    /// </summary>
    private static Cell GetOrCreateCell(Worksheet worksheet, int rowIndex, int columnIndex)
    {
        var row = GetOrCreateRow(worksheet, rowIndex);
        var cellReference = $"{GetColumnName(columnIndex)}{rowIndex}";

        var existingCell = row.Elements<Cell>()
            .FirstOrDefault(candidate => string.Equals(candidate.CellReference?.Value, cellReference, StringComparison.OrdinalIgnoreCase));
        if (existingCell is not null)
        {
            return existingCell;
        }

        var newCell = new Cell { CellReference = cellReference };
        var insertBefore = row.Elements<Cell>()
            .FirstOrDefault(candidate => GetColumnIndex(candidate.CellReference?.Value ?? string.Empty) > columnIndex);

        if (insertBefore is null)
        {
            row.AppendChild(newCell);
        }
        else
        {
            row.InsertBefore(newCell, insertBefore);
        }

        return newCell;
    }

    /// <summary>
    /// Creates SheetData when it is absent. A new row is inserted before the first row with a
    /// higher RowIndex, keeping rows in ascending order.
    /// </summary>
    private static Row GetOrCreateRow(Worksheet worksheet, int rowIndex)
    {
        var sheetData = worksheet.GetFirstChild<SheetData>();
        if (sheetData is null)
        {
            sheetData = worksheet.PrependChild(new SheetData());
        }

        var row = sheetData.Elements<Row>()
            .FirstOrDefault(candidate => candidate.RowIndex?.Value == rowIndex);
        if (row is not null)
        {
            return row;
        }

        row = new Row { RowIndex = (uint)rowIndex };
        var insertBefore = sheetData.Elements<Row>()
            .FirstOrDefault(candidate => candidate.RowIndex?.Value > rowIndex);

        if (insertBefore is null)
        {
            sheetData.AppendChild(row);
        }
        else
        {
            sheetData.InsertBefore(row, insertBefore);
        }

        return row;
    }

    /// <summary>
    /// Keeps only the digits, so "C12" gives 12; a reference with no digits gives 0.
    /// </summary>
    private static int GetRowIndex(string cellReference)
    {
        var digits = new string(cellReference.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var value) ? value : 0;
    }

    /// <summary>
    /// Reads the letters as base 26 with A = 1, so "AB" gives 1 * 26 + 2 = 28; a reference with no
    /// letters gives 0.
    /// </summary>
    private static int GetColumnIndex(string cellReference)
    {
        var letters = new string(cellReference.Where(char.IsLetter).ToArray()).ToUpperInvariant();

        var value = 0;
        foreach (var letter in letters)
        {
            value = (value * 26) + (letter - 'A' + 1);
        }

        return value;
    }

    /// <summary>
    /// Inverts GetColumnIndex. For 28, (27 % 26) gives 'B' and the remaining 1 gives 'A', yielding
    /// "AB". A zero or negative index returns an empty name.
    /// </summary>
    private static string GetColumnName(int columnIndex)
    {
        var value = columnIndex;
        var name = string.Empty;

        while (value > 0)
        {
            var remainder = (value - 1) % 26;
            name = (char)('A' + remainder) + name;
            value = (value - 1) / 26;
        }

        return name;
    }

    /// <summary>
    /// Maps quarter indices 0 to 2 to the template's sheet names. Any other index returns false
    /// with an empty name.
    /// </summary>
    private static bool TryGetClassRecordTemplateSheetName(int quarterIndex, out string sheetName)
    {
        sheetName = quarterIndex switch
        {
            0 => "TERM1",
            1 => "TERM2",
            2 => "TERM3",
            _ => string.Empty
        };

        return !string.IsNullOrWhiteSpace(sheetName);
    }

    /// <summary>
    /// The template is read from a Templates folder under the application's base directory.
    /// </summary>
    private static string GetClassRecordTemplatePath()
    {
        return System.IO.Path.Combine(AppContext.BaseDirectory, "Templates", ClassRecordTemplateFileName);
    }
}
