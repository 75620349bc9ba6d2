/*
 * Fills a student's row of the class record template through the OpenXML SDK and supplies the
 * low-level cell, row and column editing it relies on. For each component, the graded, non-exempt
 * scores are summed, then turned into a percentage score (PS) by one of three paths: sub-component
 * weighting, weighted quarterly assessment for component 2, or a plain score total over the
 * highest-possible-score total. The PS is scaled by the component percentage into a weighted score
 * (WS), and the total, PS and WS are rounded to two decimals before being written. Only components
 * 0 and 1 honour the graded row, and exempted scores are written as "E". The visibility helpers
 * hide unused score columns by splitting `Columns` ranges, and the cell and row helpers keep
 * elements in ascending order.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Core.Models;
using Application = System.Windows.Application;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using WpfPadding = System.Windows.Thickness;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Writes the component's score total, PS and WS into the columns named by the layout. Each of
    /// the three cells is cleared rather than zeroed when its value is unknown. For example, a PS
    /// of 80 with a component percentage of 25 gives a WS of 80 * 25 / 100 = 20.
    /// </summary>
    private void WriteClassRecordTemplateComponentComputedValues(
        Worksheet worksheet,
        int row,
        ObservableCollection<double?> values,
        ObservableCollection<double?> hpsRow,
        ObservableCollection<double?> gradedRow,
        IReadOnlyList<double> assessmentWeights,
        IReadOnlyList<double?> componentPercentages,
        Student student,
        string quarterPrefix,
        int componentIndex,
        ClassRecordTemplateComponentLayout component)
    {
        var componentPsValue = CalculateClassRecordTemplateComponentPsValue(
            componentIndex,
            values,
            hpsRow,
            gradedRow,
            assessmentWeights,
            student,
            quarterPrefix,
            out var hasStudentValue,
            out var studentTotal);

        // An index beyond the list yields null, which leaves WS empty.
        var componentPercentage = componentPercentages.ElementAtOrDefault(componentIndex);
        double? componentWsValue = componentPsValue.HasValue && componentPercentage.HasValue
            ? componentPsValue.Value * componentPercentage.Value / 100d
            : (double?)null;

        // The total is shown only when at least one graded, non-exempt score exists, so a student
        // with no entries gets a blank cell instead of 0.
        var componentScoreValue = hasStudentValue ? studentTotal : (double?)null;
        WriteNullableClassRecordTemplateValue(GetOrCreateCell(worksheet, row, component.TotalColumn), NormalizeClassRecordTemplateComputedValue(componentScoreValue));
        WriteNullableClassRecordTemplateValue(GetOrCreateCell(worksheet, row, component.PsColumn), NormalizeClassRecordTemplateComputedValue(componentPsValue));
        WriteNullableClassRecordTemplateValue(GetOrCreateCell(worksheet, row, component.WsColumn), NormalizeClassRecordTemplateComputedValue(componentWsValue));
    }

    /// <summary>
    /// Computes the component's PS as a 0–100 value, or null when the student has no counted score
    /// or no usable highest-possible total. It also returns the raw counted total through
    /// `studentTotal` and whether any score was counted through `hasStudentValue`.
    /// </summary>
    private double? CalculateClassRecordTemplateComponentPsValue(
        int componentIndex,
        ObservableCollection<double?> values,
        ObservableCollection<double?> hpsRow,
        ObservableCollection<double?> gradedRow,
        IReadOnlyList<double> assessmentWeights,
        Student student,
        string quarterPrefix,
        out bool hasStudentValue,
        out double studentTotal)
    {
        int start = GetClassRecordHpsComponentStart(componentIndex);
        // An out-of-range component index gives 0 inputs, so nothing is summed and the result is
        // null.
        int inputCount = ClassRecordHpsComponentInputCounts.ElementAtOrDefault(componentIndex);
        var subComponents = GetClassRecordSubComponents(componentIndex);
        // With sub-components, the score span is the sum of their score columns rather than the
        // component's input count.
        int scoreColumnCount = subComponents.Count > 0
            ? subComponents.Sum(group => group.ScoreColumnCount)
            : inputCount;
        // The same graded and exemption filter is applied here as in the PS paths, so the total
        // matches the scores the PS is built from.
        studentTotal = SumClassRecordTemplateValues(values, start, scoreColumnCount, gradedRow, student, quarterPrefix, out hasStudentValue);
        if (!hasStudentValue)
        {
            return null;
        }

        if (subComponents.Count > 0)
        {
            // The predicate hands sub-component weighting the same rule used everywhere else: a
            // column counts only if it is graded and not exempted for this student.
            return ClassRecordSubComponentWeighting.CalculatePercentageScore(
                values,
                hpsRow,
                start,
                subComponents,
                index => IsClassRecordColumnGraded(gradedRow, index) && !IsClassRecordScoreExempted(student, quarterPrefix, index));
        }

        // Component 2 is the quarterly assessment, whose inputs carry individual weights instead
        // of being pooled.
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

        // The highest-possible scores are filtered by the student's exemptions too, so numerator
        // and denominator cover the same columns. For example, scores 18 and 7 against HPS 20 and
        // 10 give 25 / 30 * 100 ≈ 83.33.
        var hpsTotal = SumClassRecordTemplateValues(hpsRow, start, inputCount, gradedRow, student, quarterPrefix, out var hasHpsValue);
        return hasHpsValue && hpsTotal > 0
            ? (studentTotal / hpsTotal) * 100d
            : null;
    }

    /// <summary>
    /// Averages each assessment's score ratio by its weight. For example, weights 1 and 2 with
    /// scores 8/10 and 15/20 give (0.8*1 + 0.75*2) / 3 * 100 ≈ 76.67.
    /// </summary>
    private static double? CalculateClassRecordTemplateQuarterlyAssessmentPsValue(
        ObservableCollection<double?> values,
        ObservableCollection<double?> hpsRow,
        ObservableCollection<double?> gradedRow,
        int start,
        int inputCount,
        IReadOnlyList<double> assessmentWeights,
        Student student,
        string quarterPrefix)
    {
        double weightedScore = 0;
        double totalWeight = 0;
        bool hasCount = false;

        // Only as many inputs as there are weights are considered, so surplus inputs or weights
        // are ignored.
        for (int index = 0; index < Math.Min(inputCount, assessmentWeights.Count); index++)
        {
            int sourceIndex = start + index;
            if (!IsClassRecordColumnGraded(gradedRow, sourceIndex) || IsClassRecordScoreExempted(student, quarterPrefix, sourceIndex))
            {
                continue;
            }

            // The weight is added before the score is checked, so a counted assessment with no
            // score still enlarges the denominator and acts like a zero.
            totalWeight += assessmentWeights[index];
            var score = values.ElementAtOrDefault(sourceIndex);
            if (!score.HasValue)
            {
                continue;
            }

            var highestPossible = hpsRow.ElementAtOrDefault(sourceIndex);
            // A scored assessment with a missing or non-positive highest possible score makes the
            // whole PS null rather than skipping that one assessment.
            if (!highestPossible.HasValue || highestPossible.Value <= 0)
            {
                return null;
            }

            weightedScore += score.Value / highestPossible.Value * assessmentWeights[index];
            hasCount = true;
        }

        // The result is null when no assessment had a score or all counted weights sum to zero.
        return hasCount && totalWeight > 0 ? (weightedScore / totalWeight) * 100d : null;
    }

    /// <summary>
    /// Adds the counted values in `count` columns from `start`. `hasValue` becomes true only if at
    /// least one graded, non-exempt cell held a number, which separates "no entries" from a real
    /// total of 0.
    /// </summary>
    private static double SumClassRecordTemplateValues(ObservableCollection<double?> values, int start, int count, ObservableCollection<double?> gradedRow, Student student, string quarterPrefix, out bool hasValue)
    {
        double total = 0;
        hasValue = false;
        for (int index = 0; index < count; index++)
        {
            int sourceIndex = start + index;
            if (!IsClassRecordColumnGraded(gradedRow, sourceIndex) || IsClassRecordScoreExempted(student, quarterPrefix, sourceIndex))
            {
                continue;
            }

            var value = values.ElementAtOrDefault(sourceIndex);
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
    /// Falls back to 0 for an index outside the start table.
    /// </summary>
    private static int GetClassRecordHpsComponentStart(int componentIndex)
    {
        return componentIndex < 0 || componentIndex >= ClassRecordHpsComponentStartIndices.Length
            ? 0
            : ClassRecordHpsComponentStartIndices[componentIndex];
    }

    /// <summary>
    /// The graded on/off switch exists only for inputs of components 0 and 1 that lie within that
    /// component's input count.
    /// </summary>
    private static bool SupportsClassRecordGradedToggle(int absoluteIndex)
    {
        return TryGetClassRecordHpsColumnInfo(absoluteIndex, out var componentIndex, out var inputIndex)
            && componentIndex is >= 0 and <= 1
            && inputIndex >= 0
            && inputIndex < ClassRecordHpsComponentInputCounts[componentIndex];
    }

    /// <summary>
    /// Columns without the toggle always count as graded. Toggled columns count only when the
    /// graded row holds a value above 0, so a missing entry means not graded.
    /// </summary>
    private static bool IsClassRecordColumnGraded(ObservableCollection<double?> gradedRow, int absoluteIndex)
    {
        if (!SupportsClassRecordGradedToggle(absoluteIndex))
        {
            return true;
        }

        var value = gradedRow.ElementAtOrDefault(absoluteIndex);
        return value.HasValue && value.GetValueOrDefault() > 0;
    }

    /// <summary>
    /// Rounds half away from zero to two decimals, so 66.6666 becomes 66.67, and null stays null.
    /// </summary>
    private static double? NormalizeClassRecordTemplateComputedValue(double? value)
    {
        return value.HasValue
            ? Math.Round(value.Value, 2, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>
    /// Hiding sets a zero custom height as well as the hidden flag. Unhiding drops the height only
    /// when it is 0, so a row's real custom height survives.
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
        if (row.Height?.Value == 0)
        {
            row.Height = null;
            row.CustomHeight = null;
        }
    }

    /// <summary>
    /// Removes values and formulas from every written, performance and assessment input column of
    /// the row, while the cell elements and their styles remain.
    /// </summary>
    private static void ClearClassRecordTemplateInputCells(Worksheet worksheet, int row)
    {
        foreach (var columnIndex in ClassRecordTemplateWrittenColumns
                     .Concat(ClassRecordTemplatePerformanceColumns)
                     .Concat(ClassRecordTemplateAssessmentColumns))
        {
            ClearCellValue(GetOrCreateCell(worksheet, row, columnIndex));
        }
    }

    /// <summary>
    /// Copies each mapped source value into its target column. Exempted scores are written as the
    /// text "E", and empty values clear the cell.
    /// </summary>
    private static void WriteClassRecordTemplateMappedValues(
        Worksheet worksheet,
        int row,
        ObservableCollection<double?> values,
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
    /// The assessment total column is hidden on every call, whatever the layout holds.
    /// </summary>
    private static void ApplyClassRecordTemplateColumnVisibility(Worksheet worksheet, ClassRecordTemplateExportLayout layout)
    {
        ApplyClassRecordTemplateColumnVisibility(worksheet, layout.Written);
        ApplyClassRecordTemplateColumnVisibility(worksheet, layout.Performance);
        ApplyClassRecordTemplateColumnVisibility(worksheet, layout.Assessment);
        SetClassRecordTemplateColumnHidden(worksheet, ClassRecordTemplateAssessmentTotalColumn, true);
    }

    /// <summary>
    /// Score columns that the component has but does not currently use are hidden, and used ones
    /// are shown.
    /// </summary>
    private static void ApplyClassRecordTemplateColumnVisibility(Worksheet worksheet, ClassRecordTemplateComponentLayout component)
    {
        var visibleColumns = component.ScoreColumns.Select(scoreColumn => scoreColumn.TargetColumn).ToHashSet();
        foreach (var columnIndex in component.AllScoreColumns)
        {
            SetClassRecordTemplateColumnHidden(worksheet, columnIndex, !visibleColumns.Contains(columnIndex));
        }
    }

    /// <summary>
    /// Sets the hidden state of one column through the worksheet's `Columns` ranges. A range
    /// covering several columns is split so the other columns keep their settings. For example, a
    /// range 3–7 with column 5 becomes 3–4, 5–5 and 6–7.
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
                // In the worksheet schema, `Columns` must come before `SheetData`, so a new
                // element is placed ahead of it.
                worksheet.InsertBefore(columns, sheetData);
            }
            else
            {
                worksheet.PrependChild(columns);
            }
        }

        var existingColumn = columns.Elements<Column>()
            .FirstOrDefault(candidate => (candidate.Min?.Value ?? 0) <= columnIndex && (candidate.Max?.Value ?? 0) >= columnIndex);
        if (existingColumn is null)
        {
            // With no covering range, a single-column entry is made.
            var newColumn = new Column
            {
                Min = (uint)columnIndex,
                Max = (uint)columnIndex,
                CustomWidth = true,
            };
            ApplyClassRecordTemplateColumnHiddenState(newColumn, hidden);
            // The new entry is placed before the first range that starts to its right, keeping
            // ranges sorted by `Min`.
            var insertBeforeColumn = columns.Elements<Column>()
                .FirstOrDefault(candidate => (candidate.Min?.Value ?? 0) > columnIndex);
            if (insertBeforeColumn is null)
            {
                columns.AppendChild(newColumn);
            }
            else
            {
                columns.InsertBefore(newColumn, insertBeforeColumn);
            }
            return;
        }

        int oldMin = (int)(existingColumn.Min?.Value ?? (uint)columnIndex);
        int oldMax = (int)(existingColumn.Max?.Value ?? (uint)columnIndex);
        var updatedColumns = new List<Column>();
        if (oldMin < columnIndex)
        {
            // Each piece is a deep clone of the original, so width, style and other attributes
            // carry over to the split ranges.
            updatedColumns.Add(CloneClassRecordTemplateColumn(existingColumn, oldMin, columnIndex - 1));
        }

        var targetColumn = CloneClassRecordTemplateColumn(existingColumn, columnIndex, columnIndex);
        ApplyClassRecordTemplateColumnHiddenState(targetColumn, hidden);
        updatedColumns.Add(targetColumn);

        if (columnIndex < oldMax)
        {
            updatedColumns.Add(CloneClassRecordTemplateColumn(existingColumn, columnIndex + 1, oldMax));
        }

        // The pieces are chained after the original so they keep ascending order. The original is
        // then removed.
        OpenXmlElement insertionAnchor = existingColumn;
        foreach (var updatedColumn in updatedColumns)
        {
            insertionAnchor.InsertAfterSelf(updatedColumn);
            insertionAnchor = updatedColumn;
        }

        existingColumn.Remove();
    }

    private static Column CloneClassRecordTemplateColumn(Column source, int min, int max)
    {
        var clone = (Column)source.CloneNode(true);
        clone.Min = (uint)min;
        clone.Max = (uint)max;
        return clone;
    }

    /// <summary>
    /// Same rule as for rows: hiding forces a zero custom width, and unhiding clears only a zero
    /// width so real widths stay.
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
        if (column.Width?.Value == 0)
        {
            column.Width = null;
            column.CustomWidth = null;
        }
    }

    /// <summary>
    /// Looks up a sheet by name, ignoring case. A missing sheet or relationship id throws instead
    /// of returning null.
    /// </summary>
    private static WorksheetPart? GetWorksheetPartByName(WorkbookPart workbookPart, string sheetName)
    {
        var sheet = workbookPart.Workbook.Sheets?.Elements<Sheet>()
            .FirstOrDefault(candidate => string.Equals(candidate.Name?.Value, sheetName, StringComparison.OrdinalIgnoreCase));

        if (sheet is null)
        {
            throw new InvalidOperationException($"The class record template is missing the {sheetName} worksheet.");
        }

        var relationshipId = sheet.Id?.Value ?? throw new InvalidOperationException($"The {sheetName} worksheet is missing its relationship id.");
        return (WorksheetPart)workbookPart.GetPartById(relationshipId);
    }

    private static void SetTextCell(Worksheet worksheet, string cellReference, string value)
    {
        SetTextCell(worksheet, GetRowIndex(cellReference), GetColumnIndex(cellReference), value);
    }

    /// <summary>
    /// The value is trimmed, and null or whitespace clears the cell. Other text is stored as an
    /// inline string after the old formula or value is removed.
    /// </summary>
    private static void SetTextCell(Worksheet worksheet, int rowIndex, int columnIndex, string value)
    {
        var cell = GetOrCreateCell(worksheet, rowIndex, columnIndex);
        var text = value?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            ClearCellValue(cell);
            return;
        }

        ClearCellValue(cell);
        cell.DataType = CellValues.InlineString;
        cell.AppendChild(new InlineString(new Text(text)));
    }

    private static void SetNumberCell(Worksheet worksheet, string cellReference, double value)
    {
        SetNumberCell(worksheet, GetRowIndex(cellReference), GetColumnIndex(cellReference), value);
    }

    /// <summary>
    /// Drops any formula so the written number is not replaced on recalculation. The invariant
    /// culture keeps the decimal separator a period in every locale.
    /// </summary>
    private static void SetNumberCell(Worksheet worksheet, int rowIndex, int columnIndex, double value)
    {
        var cell = GetOrCreateCell(worksheet, rowIndex, columnIndex);
        cell.CellFormula = null;
        cell.InlineString = null;
        cell.DataType = CellValues.Number;
        cell.CellValue = new CellValue(value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Shares the number-writing steps with `SetNumberCell` but acts on a cell already found, and
    /// clears it for null.
    /// </summary>
    private static void WriteNullableClassRecordTemplateValue(Cell cell, double? value)
    {
        if (!value.HasValue)
        {
            ClearCellValue(cell);
            return;
        }

        cell.CellFormula = null;
        cell.InlineString = null;
        cell.DataType = CellValues.Number;
        cell.CellValue = new CellValue(value.Value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Removes content only: the cell element and its style index stay in place.
    /// </summary>
    private static void ClearCellValue(Cell cell)
    {
        cell.RemoveAllChildren<CellFormula>();
        cell.RemoveAllChildren<CellValue>();
        cell.RemoveAllChildren<InlineString>();
        cell.DataType = null;
    }

    /// <summary>
    /// Finds a cell by its A1-style reference, ignoring case, or makes one. New cells are inserted
    /// before the first cell with a higher column so the row stays in column order. Cells without a
    /// reference count as column 0 in that comparison.
    /// </summary>
    private static Cell GetOrCreateCell(Worksheet worksheet, int rowIndex, int columnIndex)
    {
        var row = GetOrCreateRow(worksheet, rowIndex);
        var cellReference = $"{GetColumnName(columnIndex)}{rowIndex}";
        var cell = row.Elements<Cell>()
            .FirstOrDefault(candidate => string.Equals(candidate.CellReference?.Value, cellReference, StringComparison.OrdinalIgnoreCase));

        if (cell is not null)
        {
            return cell;
        }

        cell = new Cell { CellReference = cellReference };
        var insertBefore = row.Elements<Cell>()
            .FirstOrDefault(candidate => GetColumnIndex(candidate.CellReference?.Value ?? string.Empty) > columnIndex);

        if (insertBefore is null)
        {
            row.AppendChild(cell);
        }
        else
        {
            row.InsertBefore(cell, insertBefore);
        }

        return cell;
    }

    /// <summary>
    /// Rows are kept in ascending `RowIndex` order, with a new row inserted before the first higher
    /// index. A `SheetData` element is added if the sheet has none.
    /// </summary>
    private static Row GetOrCreateRow(Worksheet worksheet, int rowIndex)
    {
        var sheetData = worksheet.GetFirstChild<SheetData>() ?? worksheet.PrependChild(new SheetData());
        var row = sheetData.Elements<Row>()
            .FirstOrDefault(candidate => candidate.RowIndex?.Value == (uint)rowIndex);

        if (row is null)
        {
            row = new Row { RowIndex = (uint)rowIndex };
            var insertBefore = sheetData.Elements<Row>()
                .FirstOrDefault(candidate => candidate.RowIndex?.Value > (uint)rowIndex);

            if (insertBefore is null)
            {
                sheetData.AppendChild(row);
            }
            else
            {
                sheetData.InsertBefore(row, insertBefore);
            }
        }

        return row;
    }

    /// <summary>
    /// Reads all digits in the reference as the row number, and 0 if there are none.
    /// </summary>
    private static int GetRowIndex(string cellReference)
    {
        return int.TryParse(new string(cellReference.Where(char.IsDigit).ToArray()), out int rowIndex)
            ? rowIndex
            : 0;
    }

    /// <summary>
    /// Builds the column number from the reference's letters, upper-cased. Each letter is folded in
    /// positionally, with `ClassRecordSummaryRemarkColumn` as the radix and
    /// `ClassRecordGradesheetFemaleStartRow` as the letter offset; `GetColumnName` is the inverse.
    /// </summary>
    private static int GetColumnIndex(string cellReference)
    {
        var columnText = new string(cellReference.Where(char.IsLetter).ToArray()).ToUpperInvariant();
        int columnIndex = 0;
        foreach (char letter in columnText)
        {
            columnIndex = (columnIndex * ClassRecordSummaryRemarkColumn) + letter - ClassRecordGradesheetFemaleStartRow + 1;
        }

        return columnIndex;
    }

    /// <summary>
    /// Turns a column number back into letters by repeatedly taking the remainder of one less than
    /// the value, using the same two constants as `GetColumnIndex`. A value of 0 or less gives an
    /// empty name.
    /// </summary>
    private static string GetColumnName(int columnIndex)
    {
        int dividend = columnIndex;
        string columnName = string.Empty;

        while (dividend > 0)
        {
            int modulo = (dividend - 1) % ClassRecordSummaryRemarkColumn;
            char letter = Convert.ToChar(ClassRecordGradesheetFemaleStartRow + modulo);
            columnName = letter + columnName;
            dividend = (dividend - modulo) / ClassRecordSummaryRemarkColumn;
        }

        return columnName;
    }

    /// <summary>
    /// Quarter indexes 0–2 map to the TERM1–TERM3 sheets. Any other index returns false with an
    /// empty name.
    /// </summary>
    private static bool TryGetClassRecordTemplateSheetName(int quarterIndex, out string sheetName)
    {
        sheetName = quarterIndex switch
        {
            0 => "TERM1",
            1 => "TERM2",
            2 => "TERM3",
            _ => string.Empty,
        };

        return !string.IsNullOrWhiteSpace(sheetName);
    }

    /// <summary>
    /// The template is resolved in a Templates folder under the application's base directory, not
    /// the working directory.
    /// </summary>
    private static string GetClassRecordTemplatePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Templates", ClassRecordTemplateFileName);
    }
}
