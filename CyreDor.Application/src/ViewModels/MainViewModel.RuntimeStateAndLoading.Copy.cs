/*
 * Keeps per-class class-record data aligned when a class is removed, writes the student-names
 * Excel template and reads students back from a filled copy, and saves and restores per-class grid
 * rows as snapshots. Every value row is brought to ClassRecordComponentColumnCount entries: a row
 * of the legacy length gets a null inserted at position 28, and any shorter row is padded with
 * nulls. Student import depends on the template's layout: a header row, names in columns B to D,
 * and a blank separator row before the female students. The class-ranking and class-record loading
 * flags stay visible for a minimum time, and a shared version counter lets a newer Begin or
 * Complete call cancel an older delayed hide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Calculators;
using CyreDor.Application.Diagnostics;
using CyreDor.Application.Exporters;
using CyreDor.Application.Models;
using CyreDor.Application.Services;
using CyreDor.Application.Collections;
using CyreDor.Core.Models;
using Microsoft.Win32;
using Application = System.Windows.Application;
using AppMessageBox = CyreDor.Application.Services.AppMessageBox;
using ClosedXML.Excel;
using XLColor = ClosedXML.Excel.XLColor;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Dictionary keys contain the class index, so the dictionary is rebuilt. Entries of the
    /// removed class are dropped and later classes move down by one. For example, removing class 2
    /// turns keys 1, 2, 3 into 1, (dropped), 2.
    /// </summary>
    private void ShiftClassRecordAdditionalGradesAfterRemoval(int removedIndex)
    {
        var shifted = _classRecordAdditionalGrades
            .Select(pair => (ClassIndex: GetShiftedClassRecordIndexAfterRemoval(pair.Key.ClassIndex, removedIndex), pair.Key.QuarterName, pair.Value))
            .Where(item => item.ClassIndex >= 0)
            .ToList();

        // The Select above is lazy, so ToList must run before Clear; clearing first would leave
        // nothing to re-add.
        _classRecordAdditionalGrades.Clear();
        foreach (var item in shifted)
        {
            _classRecordAdditionalGrades[(item.ClassIndex, item.QuarterName)] = item.Value;
        }
    }

    /// <summary>
    /// Applies the same re-indexing as the additional grades, keeping each key's quarter name and
    /// column index unchanged.
    /// </summary>
    private void ShiftClassRecordHpsHoverLabelsAfterRemoval(int removedIndex)
    {
        var shifted = _classRecordHpsHoverLabels
            .Select(pair => (ClassIndex: GetShiftedClassRecordIndexAfterRemoval(pair.Key.ClassIndex, removedIndex), pair.Key.QuarterName, pair.Key.ColumnIndex, pair.Value))
            .Where(item => item.ClassIndex >= 0)
            .ToList();

        _classRecordHpsHoverLabels.Clear();
        foreach (var item in shifted)
        {
            _classRecordHpsHoverLabels[(item.ClassIndex, item.QuarterName, item.ColumnIndex)] = item.Value;
        }
    }

    /// <summary>
    /// Analysis results carry ClassIndex as a mutable property, so they are fixed in place rather
    /// than rebuilt. Each pass enumerates a ToList copy, so the collection can be changed during
    /// the loop.
    /// </summary>
    private void ShiftClassRecordItemAnalysesAfterRemoval(int removedIndex)
    {
        foreach (var result in ClassRecordItemAnalysisResults
                     .Where(result => result.ClassIndex == removedIndex)
                     .ToList())
        {
            ClassRecordItemAnalysisResults.Remove(result);
        }

        // This must run after the removal pass; decrementing first would turn class removedIndex+1
        // into removedIndex, and its results would then be deleted too.
        foreach (var result in ClassRecordItemAnalysisResults
                     .Where(result => result.ClassIndex > removedIndex)
                     .ToList())
        {
            result.ClassIndex--;
        }
    }

    /// <summary>
    /// Maps an old class index to its index after a removal, returning -1 for the removed class so
    /// callers can filter it out. With removedIndex 1: 0 stays 0, 1 gives -1, and 3 gives 2.
    /// </summary>
    private static int GetShiftedClassRecordIndexAfterRemoval(int classIndex, int removedIndex)
    {
        if (classIndex < removedIndex)
        {
            return classIndex;
        }

        if (classIndex == removedIndex)
        {
            return -1;
        }

        return classIndex - 1;
    }

    /// <summary>
    /// Lays out a title in row 1, instructions in row 2, the header in row 4, numbered male rows
    /// from row 5, one separator row, then numbered female rows. With the defaults (40 male rows,
    /// female count null so it falls back to 40), male rows are 5–44, the separator is 45 and
    /// female rows are 46–85.
    /// </summary>
    internal static void WriteClassRecordNamesTemplateWorksheet(IXLWorksheet sheet, int maleRowCount = 40, int? femaleRowCount = null)
    {
        var actualFemaleRowCount = femaleRowCount ?? maleRowCount;
        const int nameStartRow = 5;
        var nameEndRow = nameStartRow + maleRowCount - 1;
        var femaleSeparatorRow = nameEndRow + 1;
        var femaleStartRow = femaleSeparatorRow + 1;
        var femaleEndRow = femaleStartRow + actualFemaleRowCount - 1;

        // Sheet-wide font and alignment are set first, so the cell and range styles below override
        // them.
        sheet.Style.Font.FontName = "Inter";
        sheet.Style.Font.FontSize = 11;
        sheet.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        sheet.Range("A1:D1").Merge();
        sheet.Cell("A1").Value = "CyreDor Student Names Template";
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Font.FontSize = 18;
        sheet.Cell("A1").Style.Font.FontColor = XLColor.White;
        sheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#123B4A");
        sheet.Cell("A1").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        sheet.Range("A2:D2").Merge();
        sheet.Cell("A2").Value = "Fill in the students below using this exact format. Use the blank separator row to start Female Students. Do not leave blank rows within a gender list.";
        sheet.Cell("A2").Style.Alignment.WrapText = true;
        sheet.Cell("A2").Style.Font.FontColor = XLColor.FromHtml("#214552");
        sheet.Cell("A2").Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF8FB");
        sheet.Cell("A2").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        sheet.Cell("A4").Value = "No.";
        sheet.Cell("B4").Value = "Last Name";
        sheet.Cell("C4").Value = "First Name";
        sheet.Cell("D4").Value = "Middle Initial";

        var headerRange = sheet.Range("A4:D4");
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1C7086");
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        headerRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#0F3E4B");
        headerRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#0F3E4B");

        // Column A gets a running number from 1 for each block; the name columns are left blank
        // for the user.
        for (var row = nameStartRow; row <= nameEndRow; row++)
        {
            sheet.Cell(row, 1).Value = row - nameStartRow + 1;
        }

        var femaleMarkerRange = sheet.Range(femaleSeparatorRow, 1, femaleSeparatorRow, 4);
        femaleMarkerRange.Style.Font.Bold = true;
        femaleMarkerRange.Style.Font.FontColor = XLColor.FromHtml("#2A6170");
        femaleMarkerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#D7F0F6");
        femaleMarkerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        // The loader reads names only from columns B to D, so this row's empty name cells are what
        // mark the following rows as female when the file is read back.
        sheet.Cell(femaleSeparatorRow, 1).Value = "Female Students - keep this separator row, then continue the list below";
        sheet.Cell(femaleSeparatorRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

        for (var row = femaleStartRow; row <= femaleEndRow; row++)
        {
            sheet.Cell(row, 1).Value = row - femaleStartRow + 1;
        }

        var rowsRange = sheet.Range(nameStartRow, 1, femaleEndRow, 4);
        rowsRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        rowsRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        rowsRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#B9D4DC");
        rowsRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#D7E7EC");
        rowsRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Range(nameStartRow, 1, femaleEndRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        sheet.Range(nameStartRow, 4, femaleEndRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Alternating fill follows absolute row parity: row 5 is white and row 6 is tinted. The
        // separator is skipped so its own fill stays.
        for (var row = nameStartRow; row <= femaleEndRow; row++)
        {
            if (row == femaleSeparatorRow)
            {
                continue;
            }

            var fillHex = row % 2 == 0 ? "#F8FCFD" : "#FFFFFF";
            sheet.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.FromHtml(fillHex);
        }

        sheet.Column(1).Width = 8;
        sheet.Column(2).Width = 24;
        sheet.Column(3).Width = 24;
        sheet.Column(4).Width = 15;
        sheet.Row(1).Height = 30;
        sheet.Row(2).Height = 42;
        sheet.Row(4).Height = 24;
        sheet.Row(femaleSeparatorRow).Height = 24;
        // Freezes rows 1–4, so the title, instructions and column headers stay visible while
        // scrolling.
        sheet.SheetView.FreezeRows(4);
        sheet.PageSetup.CenterHorizontally = true;
        sheet.PageSetup.Margins.Top = 0.5;
        sheet.PageSetup.Margins.Bottom = 0.5;
        sheet.PageSetup.Margins.Left = 0.4;
        sheet.PageSetup.Margins.Right = 0.4;
    }

    /// <summary>
    /// Returns null when no header row is found, so the caller can report a bad format; otherwise
    /// it returns the students sorted alphabetically. Only the first worksheet is read, from the
    /// row after the header through the last used row.
    /// </summary>
    private static List<Student>? LoadClassRecordStudentsFromFile(string fileName)
    {
        // FileShare.ReadWrite | Delete lets the file be read while another process still has it
        // open for writing.
        using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var workbook = new XLWorkbook(stream);
        var sheet = workbook.Worksheets.First();

        if (!TryFindNamesHeaderRow(sheet, out var headerRowNumber))
        {
            return null;
        }

        var students = new List<Student>();
        var lastRowNumber = sheet.LastRowUsed()?.RowNumber() ?? 1;
        var sawFemaleMarker = false;
        for (var rowNumber = headerRowNumber + 1; rowNumber <= lastRowNumber; rowNumber++)
        {
            var row = sheet.Row(rowNumber);
            var lastName = row.Cell(2).GetString().Trim();
            var firstName = row.Cell(3).GetString().Trim();
            var middleInitial = NormalizeMiddleInitial(row.Cell(4).GetString());
            // A row counts as a structured name only when column C has text. If C is empty, column
            // B is used as the display name as-is (trimmed, not title-cased), and the separate
            // name fields and middle initial are left empty.
            var hasStructuredName = !string.IsNullOrWhiteSpace(firstName);
            var normalizedLastName = hasStructuredName ? lastName : string.Empty;
            var displayName = hasStructuredName
                ? BuildStudentDisplayName(ToStudentNameTitleCase(normalizedLastName), ToStudentNameTitleCase(firstName), middleInitial)
                : lastName;

            // A blank row is skipped and switches the flag on. The flag is never reset, so the
            // first blank row after the header makes every later student female, and further blank
            // rows change nothing.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                sawFemaleMarker = true;
                continue;
            }

            var student = new Student
            {
                Name = displayName,
                LastName = hasStructuredName ? ToStudentNameTitleCase(normalizedLastName) : string.Empty,
                FirstName = hasStructuredName ? ToStudentNameTitleCase(firstName) : string.Empty,
                MiddleInitial = hasStructuredName ? middleInitial : string.Empty,
                IsFemale = sawFemaleMarker,
                Q1 = new System.Collections.ObjectModel.ObservableCollection<double?>(),
                Q2 = new System.Collections.ObjectModel.ObservableCollection<double?>(),
                Q3 = new System.Collections.ObjectModel.ObservableCollection<double?>(),
                Q4 = new System.Collections.ObjectModel.ObservableCollection<double?>()
            };

            // Pads each quarter list to the full column count so that every grade cell has a slot.
            EnsureClassRecordQuarterCapacity(student);
            students.Add(student);
        }

        return SortStudentsAlphabetically(students).ToList();
    }

    /// <summary>
    /// Saves the current grid rows for a class into _classRecordRuntimeSnapshots, doing nothing
    /// outside class-record mode. A negative index is stored under 0. Every row is stored as a new
    /// normalized list, so later edits to the live collections do not change the snapshot.
    /// </summary>
    private void CaptureClassRecordRuntimeState(int classIndex)
    {
        if (!IsClassRecordMode)
        {
            return;
        }

        var normalizedIndex = Math.Max(0, classIndex);

        // Students are copied only for the selected class when it has no per-index students
        // collection yet; otherwise an empty list is stored, and restore will not touch the
        // students.
        _classRecordRuntimeSnapshots[normalizedIndex] = new ClassRecordRuntimeSnapshot(
            !_classRecordStudentsByIndex.ContainsKey(normalizedIndex) && normalizedIndex == SelectedClassRecordIndex
                ? CurrentClassRecordStudents.Select(CloneClassRecordStudent).ToList()
                : new List<Student>(),
            CloneValues(Q1HeaderExtra),
            CloneValues(Q2HeaderExtra),
            CloneValues(Q3HeaderExtra),
            CloneValues(Q4HeaderExtra),
            CloneGradedValues(Q1GradedRow),
            CloneGradedValues(Q2GradedRow),
            CloneGradedValues(Q3GradedRow),
            CloneGradedValues(Q4GradedRow),
            CloneValues(Q1MaleGroupRow),
            CloneValues(Q1FemaleGroupRow),
            CloneValues(Q2MaleGroupRow),
            CloneValues(Q2FemaleGroupRow),
            CloneValues(Q3MaleGroupRow),
            CloneValues(Q3FemaleGroupRow),
            CloneValues(Q4MaleGroupRow),
            CloneValues(Q4FemaleGroupRow));
    }

    /// <summary>
    /// Writes a saved snapshot back into the live rows; if none exists for the (clamped) index,
    /// nothing changes.
    /// </summary>
    private void RestoreClassRecordRuntimeState(int classIndex)
    {
        var normalizedIndex = Math.Max(0, classIndex);
        if (!_classRecordRuntimeSnapshots.TryGetValue(normalizedIndex, out var snapshot))
        {
            return;
        }

        var studentsCollection = GetOrCreateClassRecordStudentsCollection(normalizedIndex);
        // Snapshot students are loaded only into an empty collection, so a class that already
        // holds students keeps them.
        if (studentsCollection.Count == 0 && snapshot.Students.Count > 0)
        {
            studentsCollection.ReplaceRange(snapshot.Students.Select(CloneClassRecordStudent));
        }

        CopyValues(snapshot.Q1HeaderExtra, Q1HeaderExtra);
        CopyValues(snapshot.Q2HeaderExtra, Q2HeaderExtra);
        CopyValues(snapshot.Q3HeaderExtra, Q3HeaderExtra);
        CopyValues(snapshot.Q4HeaderExtra, Q4HeaderExtra);
        CopyGradedValues(snapshot.Q1GradedRow, Q1GradedRow);
        CopyGradedValues(snapshot.Q2GradedRow, Q2GradedRow);
        CopyGradedValues(snapshot.Q3GradedRow, Q3GradedRow);
        CopyGradedValues(snapshot.Q4GradedRow, Q4GradedRow);
        CopyValues(snapshot.Q1MaleGroupRow, Q1MaleGroupRow);
        CopyValues(snapshot.Q1FemaleGroupRow, Q1FemaleGroupRow);
        CopyValues(snapshot.Q2MaleGroupRow, Q2MaleGroupRow);
        CopyValues(snapshot.Q2FemaleGroupRow, Q2FemaleGroupRow);
        CopyValues(snapshot.Q3MaleGroupRow, Q3MaleGroupRow);
        CopyValues(snapshot.Q3FemaleGroupRow, Q3FemaleGroupRow);
        CopyValues(snapshot.Q4MaleGroupRow, Q4MaleGroupRow);
        CopyValues(snapshot.Q4FemaleGroupRow, Q4FemaleGroupRow);
        // Runs after all header rows hold the restored values.
        ApplyClassRecordComponentPercentagesToHeaderRows();
    }

    /// <summary>
    /// Makes a deep copy: every collection and the highlighted-cells dictionary is new, so edits to
    /// the clone never reach the original. Quarter grade lists are normalized to the current
    /// layout, while the extra lists and ActiveQuarter are copied as they are.
    /// </summary>
    private static Student CloneClassRecordStudent(Student student)
    {
        return new Student
        {
            Id = student.Id,
            Name = student.Name,
            LastName = student.LastName,
            FirstName = student.FirstName,
            MiddleInitial = student.MiddleInitial,
            Lrn = student.Lrn,
            Age = student.Age,
            IsFemale = student.IsFemale,
            Status = student.Status,
            StatusQuarter = student.StatusQuarter,
            Final = student.Final,
            Remarks = student.Remarks,
            Q1 = new System.Collections.ObjectModel.ObservableCollection<double?>(NormalizeClassRecordValuesLayout(student.Q1)),
            Q2 = new System.Collections.ObjectModel.ObservableCollection<double?>(NormalizeClassRecordValuesLayout(student.Q2)),
            Q3 = new System.Collections.ObjectModel.ObservableCollection<double?>(NormalizeClassRecordValuesLayout(student.Q3)),
            Q4 = new System.Collections.ObjectModel.ObservableCollection<double?>(NormalizeClassRecordValuesLayout(student.Q4)),
            Q1Extra = new System.Collections.ObjectModel.ObservableCollection<double?>(student.Q1Extra),
            Q2Extra = new System.Collections.ObjectModel.ObservableCollection<double?>(student.Q2Extra),
            Q3Extra = new System.Collections.ObjectModel.ObservableCollection<double?>(student.Q3Extra),
            Q4Extra = new System.Collections.ObjectModel.ObservableCollection<double?>(student.Q4Extra),
            ActiveQuarter = new System.Collections.ObjectModel.ObservableCollection<double?>(student.ActiveQuarter),
            HighlightedCells = new Dictionary<string, bool>(student.HighlightedCells)
        };
    }

    /// <summary>
    /// Copies only identity and status fields. Final, Remarks and all grades are left out, and
    /// every collection starts empty without padding.
    /// </summary>
    private static Student CloneClassRecordStudentIdentity(Student student)
    {
        return new Student
        {
            Id = student.Id,
            Name = student.Name,
            LastName = student.LastName,
            FirstName = student.FirstName,
            MiddleInitial = student.MiddleInitial,
            Lrn = student.Lrn,
            Age = student.Age,
            IsFemale = student.IsFemale,
            Status = student.Status,
            StatusQuarter = student.StatusQuarter,
            Q1 = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            Q2 = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            Q3 = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            Q4 = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            Q1Extra = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            Q2Extra = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            Q3Extra = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            Q4Extra = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            ActiveQuarter = new System.Collections.ObjectModel.ObservableCollection<double?>(),
            HighlightedCells = new Dictionary<string, bool>()
        };
    }

    /// <summary>
    /// Returns a new normalized list; CloneGradedValues below does the same thing for graded rows.
    /// </summary>
    private static List<double?> CloneValues(System.Collections.ObjectModel.ObservableCollection<double?> source)
        => NormalizeClassRecordValuesLayout(source);

    /// <summary>
    /// A null source is treated as empty, which gives a list of all nulls at full column count.
    /// </summary>
    private static List<double?> CloneStoredClassRecordValues(IEnumerable<double?>? source)
        => NormalizeClassRecordValuesLayout((source ?? Enumerable.Empty<double?>()).ToList());

    private static List<double?> CloneGradedValues(System.Collections.ObjectModel.ObservableCollection<double?> source)
        => NormalizeClassRecordValuesLayout(source);

    /// <summary>
    /// Unlike CloneStoredClassRecordValues, an empty or null stored graded row is replaced by
    /// CreateDefaultClassRecordGradedValues instead of a list of nulls.
    /// </summary>
    private static List<double?> CloneStoredClassRecordGradedValues(IEnumerable<double?>? source)
    {
        var values = (source ?? Enumerable.Empty<double?>()).ToList();
        return values.Count > 0 ? NormalizeClassRecordValuesLayout(values) : CreateDefaultClassRecordGradedValues();
    }

    /// <summary>
    /// The target is padded first so that indexed writes stay in range. Only cells whose value
    /// differs are assigned, so unchanged cells raise no collection-change notifications. Values
    /// past ClassRecordComponentColumnCount are ignored, and a short source writes null into the
    /// remaining cells.
    /// </summary>
    private static void CopyValues(IReadOnlyList<double?> source, System.Collections.ObjectModel.ObservableCollection<double?> target)
    {
        var normalizedValues = NormalizeClassRecordValuesLayout(source);
        EnsureClassRecordValuesLayout(target);
        for (var index = 0; index < ClassRecordComponentColumnCount; index++)
        {
            var value = normalizedValues.ElementAtOrDefault(index);
            if (!EqualityComparer<double?>.Default.Equals(target[index], value))
            {
                target[index] = value;
            }
        }
    }

    /// <summary>
    /// Same cell-by-cell copy as CopyValues, except an empty source writes the default graded
    /// values.
    /// </summary>
    private static void CopyGradedValues(IReadOnlyList<double?> source, System.Collections.ObjectModel.ObservableCollection<double?> target)
    {
        var normalizedValues = source.Count > 0 ? NormalizeClassRecordValuesLayout(source) : CreateDefaultClassRecordGradedValues();
        EnsureClassRecordValuesLayout(target);
        for (var index = 0; index < ClassRecordComponentColumnCount; index++)
        {
            var value = normalizedValues.ElementAtOrDefault(index);
            if (!EqualityComparer<double?>.Default.Equals(target[index], value))
            {
                target[index] = value;
            }
        }
    }

    /// <summary>
    /// Checks rows from the first used row, at most MaximumSubjectCount rows further, stopping at
    /// the last used row. The match is a case-insensitive substring test on NormalizeHeader output:
    /// column A must contain "no" and column B "name" or "last". Both the template's "No. | Last
    /// Name" and the "No. | Name" form qualify.
    /// </summary>
    private static bool TryFindNamesHeaderRow(IXLWorksheet sheet, out int headerRowNumber)
    {
        headerRowNumber = 0;
        var firstRow = sheet.FirstRowUsed()?.RowNumber() ?? 1;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? firstRow;
        var maxRow = Math.Min(lastRow, firstRow + MaximumSubjectCount);

        for (var rowNumber = firstRow; rowNumber <= maxRow; rowNumber++)
        {
            var row = sheet.Row(rowNumber);
            if (!HeaderMatches(row.Cell(1).GetString(), "no"))
            {
                continue;
            }

            if (HeaderMatches(row.Cell(2).GetString(), "name") || HeaderMatches(row.Cell(2).GetString(), "last"))
            {
                headerRowNumber = rowNumber;
                return true;
            }
        }

        return false;
    }

    private static void EnsureClassRecordQuarterCapacity(Student student)
    {
        EnsureClassRecordValuesLayout(student.Q1);
        EnsureClassRecordValuesLayout(student.Q2);
        EnsureClassRecordValuesLayout(student.Q3);
        EnsureClassRecordValuesLayout(student.Q4);
    }

    /// <summary>
    /// A list of the legacy length gets a null inserted at position 28, shifting later values right
    /// by one, and is then padded. Lists of any other length are only padded, and longer lists are
    /// left as they are.
    /// </summary>
    private static void EnsureClassRecordValuesLayout(System.Collections.ObjectModel.ObservableCollection<double?> values)
    {
        if (values.Count == ClassRecordLegacyComponentColumnCount)
        {
            values.Insert(28, null);
        }

        EnsureCollectionSize(values, ClassRecordComponentColumnCount);
    }

    /// <summary>
    /// Applies the same legacy-insert and padding rule as EnsureClassRecordValuesLayout, but on a
    /// new list, so the source is not changed.
    /// </summary>
    private static List<double?> NormalizeClassRecordValuesLayout(IReadOnlyList<double?> source)
    {
        var values = source.ToList();
        if (values.Count == ClassRecordLegacyComponentColumnCount)
        {
            values.Insert(28, null);
        }

        while (values.Count < ClassRecordComponentColumnCount)
        {
            values.Add(null);
        }

        return values;
    }

    private static void EnsureCollectionSize(System.Collections.ObjectModel.ObservableCollection<double?> values, int size)
    {
        while (values.Count < size)
        {
            values.Add(null);
        }
    }

    private static void ShowInvalidClassRecordNamesFormatMessage()
    {
        AppMessageBox.Show(
            "Incorrect Excel format.\n\nExpected columns similar to:\nNo. | Name\n\nor\n\nNo. | Last Name | First Name | Middle Initial",
            "Invalid Excel Format",
            MessageBoxImage.Warning);
    }

    private static bool HeaderMatches(string? header, string expectedToken)
        => NormalizeHeader(header).Contains(expectedToken, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Waits out whatever remains of 1200 ms since loading began. If it started 500 ms ago, it
    /// waits 700 ms; if 1500 ms ago, it returns at once.
    /// </summary>
    private static async Task EnsureMinimumClassRecordLoadingDurationAsync(DateTime loadingStartedAtUtc)
    {
        var elapsedMilliseconds = (int)(DateTime.UtcNow - loadingStartedAtUtc).TotalMilliseconds;
        var remainingMilliseconds = 1200 - elapsedMilliseconds;
        if (remainingMilliseconds > 0)
        {
            await Task.Delay(remainingMilliseconds);
        }
    }
    /// <summary>
    /// Keeps the ranking loader visible for at least 750 ms. Incrementing the version cancels any
    /// delayed hide that an earlier Complete call scheduled.
    /// </summary>
    public void BeginClassRankingOpeningLoading()
    {
        _classRankingLoadingVisibleUntilUtc = DateTime.UtcNow.AddMilliseconds(750);
        _classRankingLoadingVersion++;
        IsClassRankingLoading = true;
    }
    /// <summary>
    /// Incrementing the version and capturing it ties the delayed hide to this call only. If the
    /// 750 ms window has passed, the flag clears at once. For example, with Begin at t=0 and
    /// Complete at t=300, the hide is scheduled for about t=750. The task is discarded and not
    /// awaited.
    /// </summary>
    public void CompleteClassRankingLoading()
    {
        var completionVersion = ++_classRankingLoadingVersion;
        var remainingVisibleTime = _classRankingLoadingVisibleUntilUtc - DateTime.UtcNow;
        if (remainingVisibleTime <= TimeSpan.Zero)
        {
            IsClassRankingLoading = false;
            return;
        }

        _ = CompleteClassRankingLoadingAfterDelayAsync(completionVersion, remainingVisibleTime);
    }

    /// <summary>
    /// Applies the same 750 ms minimum and version cancellation as the class-ranking loader.
    /// </summary>
    public void BeginClassRecordOpeningLoading()
    {
        _classRecordLoadingVisibleUntilUtc = DateTime.UtcNow.AddMilliseconds(750);
        _classRecordLoadingVersion++;
        IsClassRecordLoading = true;
    }

    public void CompleteClassRecordLoading()
    {
        var completionVersion = ++_classRecordLoadingVersion;
        var remainingVisibleTime = _classRecordLoadingVisibleUntilUtc - DateTime.UtcNow;

        if (remainingVisibleTime <= TimeSpan.Zero)
        {
            IsClassRecordLoading = false;
            return;
        }

        _ = CompleteClassRecordLoadingAfterDelayAsync(completionVersion, remainingVisibleTime);
    }

    /// <summary>
    /// After the delay, the flag is cleared only if no Begin or Complete call has changed the
    /// version since. The change runs through RunOnApplicationDispatcher so the bound property is
    /// set on the application dispatcher.
    /// </summary>
    private async Task CompleteClassRankingLoadingAfterDelayAsync(
        int completionVersion,
        TimeSpan delay)
    {
        await Task.Delay(delay);

        if (completionVersion == _classRankingLoadingVersion)
        {
            RunOnApplicationDispatcher(() => IsClassRankingLoading = false);
        }
    }
    /// <summary>
    /// Mirrors the class-ranking delayed hide, using the class-record version and flag.
    /// </summary>
    private async Task CompleteClassRecordLoadingAfterDelayAsync(
        int completionVersion,
        TimeSpan delay)
    {
        await Task.Delay(delay);

        if (completionVersion == _classRecordLoadingVersion)
        {
            RunOnApplicationDispatcher(() => IsClassRecordLoading = false);
        }
    }
}
