/*
 * Keeps a teacher's class-record state consistent as classes are removed, switched and loaded.
 * Per-class dictionaries and analysis results are re-keyed when a class index disappears. A names
 * template is written to a worksheet with ClosedXML and read back into sorted students, with a
 * blank-name row switching the list to female. Per-class snapshots deep-copy the live quarter
 * header, graded and group rows so they can be copied back later, with every value list padded to
 * the current column layout. Loading indicators use version counters, a minimum visible window and
 * a countdown timer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Rebuilds the additional-grades dictionary so its class indexes follow the removal, and drops
    /// the entries of the removed class (their shifted index is -1). ToList materialises the query
    /// first because it enumerates the dictionary that is cleared next. Example with removedIndex
    /// 2: keys at class 1, 2 and 3 end up at 1, dropped, and 2.
    /// </summary>
    private void ShiftClassRecordAdditionalGradesAfterRemoval(int removedIndex)
    {
        var shiftedEntries = _classRecordAdditionalGrades
            .Select(pair => (
                ClassIndex: GetShiftedClassRecordIndexAfterRemoval(pair.Key.ClassIndex, removedIndex),
                Key: pair.Key.Key,
                Value: pair.Value))
            .Where(item => item.ClassIndex >= 0)
            .ToList();

        // Clearing before reinserting keeps shifted keys from colliding with keys not yet moved,
        // as when class 3 becomes 2 while the old class 2 entry is still present.
        _classRecordAdditionalGrades.Clear();
        foreach (var entry in shiftedEntries)
        {
            _classRecordAdditionalGrades[(entry.ClassIndex, entry.Key)] = entry.Value;
        }
    }

    /// <summary>
    /// Applies the same re-keying to the HPS hover labels, keeping each label's quarter prefix and
    /// absolute item index and changing only the class index.
    /// </summary>
    private void ShiftClassRecordHpsHoverLabelsAfterRemoval(int removedIndex)
    {
        var shiftedEntries = _classRecordHpsHoverLabels
            .Select(pair => (
                ClassIndex: GetShiftedClassRecordIndexAfterRemoval(pair.Key.ClassIndex, removedIndex),
                Key: pair.Key.QuarterPrefix,
                ItemIndex: pair.Key.AbsoluteIndex,
                Label: pair.Value))
            .Where(item => item.ClassIndex >= 0)
            .ToList();

        _classRecordHpsHoverLabels.Clear();
        foreach (var entry in shiftedEntries)
        {
            _classRecordHpsHoverLabels[(entry.ClassIndex, entry.Key, entry.ItemIndex)] = entry.Label;
        }
    }

    /// <summary>
    /// Works on the live analysis results in place rather than rebuilding them. ToList snapshots
    /// each selection because the loops modify the collection. Removal must come before the
    /// decrement: in the other order, results of class removedIndex + 1 would drop to removedIndex
    /// and then be deleted too.
    /// </summary>
    private void ShiftClassRecordItemAnalysesAfterRemoval(int removedIndex)
    {
        foreach (var result in ClassRecordItemAnalysisResults.Where(result => result.ClassIndex == removedIndex).ToList())
        {
            ClassRecordItemAnalysisResults.Remove(result);
        }

        foreach (var result in ClassRecordItemAnalysisResults.Where(result => result.ClassIndex > removedIndex).ToList())
        {
            result.ClassIndex--;
        }
    }

    /// <summary>
    /// Maps an index to its position after a class is removed, using -1 to mean the entry belongs
    /// to the removed class and must be dropped. Example with removedIndex 2: 1 stays 1, 2 becomes
    /// -1, and 5 becomes 4.
    /// </summary>
    private static int GetShiftedClassRecordIndexAfterRemoval(int classIndex, int removedIndex)
    {
        if (classIndex < removedIndex)
        {
            return classIndex;
        }

        return classIndex == removedIndex ? -1 : classIndex - 1;
    }

    /// <summary>
    /// Rows 1 and 2 hold the title and instructions, row 3 is empty, row 4 is the header, then come
    /// the male rows, one separator row and the female rows. When femaleRowCount is null the female
    /// list is as long as the male list. With the defaults, males use rows 5–44, the separator is
    /// row 45 and females use rows 46–85.
    /// </summary>
    internal static void WriteClassRecordNamesTemplateWorksheet(
        ClosedXML.Excel.IXLWorksheet sheet,
        int maleRowCount = 40,
        int? femaleRowCount = null)
    {
        var resolvedFemaleRowCount = femaleRowCount ?? maleRowCount;
        var titleRow = 1;
        var instructionRow = 2;
        var headerRow = 4;
        var firstMaleRow = headerRow + 1;
        var lastMaleRow = firstMaleRow + maleRowCount - 1;
        var femaleSeparatorRow = lastMaleRow + 1;
        var firstFemaleRow = femaleSeparatorRow + 1;
        var lastFemaleRow = firstFemaleRow + resolvedFemaleRowCount - 1;

        sheet.Style.Font.FontName = "Inter";
        sheet.Style.Font.FontSize = 11;
        sheet.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;

        // The merged A–D ranges let the title and the wrapped instructions span the whole table
        // width.
        sheet.Range("A1:D1").Merge();
        sheet.Cell("A1").Value = "CyreDor Student Names Template";
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Font.FontSize = 18;
        sheet.Cell("A1").Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
        sheet.Cell("A1").Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#123B4A");
        sheet.Cell("A1").Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

        sheet.Range("A2:D2").Merge();
        sheet.Cell("A2").Value = "Fill in the students below using this exact format. Use the blank separator row to start Female Students. Do not leave blank rows within a gender list.";
        sheet.Cell("A2").Style.Alignment.WrapText = true;
        sheet.Cell("A2").Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#214552");
        sheet.Cell("A2").Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#EAF8FB");
        sheet.Cell("A2").Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

        // The importer's header search looks at these columns A and B, comparing their normalized
        // text with "no" and with "name" or "last".
        sheet.Cell("A4").Value = "No.";
        sheet.Cell("B4").Value = "Last Name";
        sheet.Cell("C4").Value = "First Name";
        sheet.Cell("D4").Value = "Middle Initial";
        var headerRange = sheet.Range("A4:D4");
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
        headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#1C7086");
        headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
        headerRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        headerRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        headerRange.Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.FromHtml("#0F3E4B");
        headerRange.Style.Border.InsideBorderColor = ClosedXML.Excel.XLColor.FromHtml("#0F3E4B");

        for (var row = firstMaleRow; row <= lastMaleRow; row++)
        {
            // Numbering starts at 1 and counts only rows inside the male block. The female block
            // restarts at 1 below.
            sheet.Cell(row, 1).Value = row - firstMaleRow + 1;
        }

        // The separator's text goes only in column A, and the importer never reads that column.
        // Its name columns B–D stay empty, so on import the row has a blank name and switches
        // every later student to female.
        var separatorRange = sheet.Range(femaleSeparatorRow, 1, femaleSeparatorRow, 4);
        separatorRange.Style.Font.Bold = true;
        separatorRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#2A6170");
        separatorRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#D7F0F6");
        separatorRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
        sheet.Cell(femaleSeparatorRow, 1).Value = "Female Students - keep this separator row, then continue the list below";
        sheet.Cell(femaleSeparatorRow, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;

        for (var row = firstFemaleRow; row <= lastFemaleRow; row++)
        {
            sheet.Cell(row, 1).Value = row - firstFemaleRow + 1;
        }

        // The light borders cover both lists and the separator as one block, while the darker
        // header border above stays distinct.
        var tableRange = sheet.Range(firstMaleRow, 1, lastFemaleRow, 4);
        tableRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        tableRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        tableRange.Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.FromHtml("#B9D4DC");
        tableRange.Style.Border.InsideBorderColor = ClosedXML.Excel.XLColor.FromHtml("#D7E7EC");
        tableRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
        sheet.Range(firstMaleRow, 1, lastFemaleRow, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
        sheet.Range(firstMaleRow, 4, lastFemaleRow, 4).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

        // Zebra shading is based on the absolute row number, so even rows get the tint (with
        // defaults, row 6 is tinted and row 5 is white). The separator is skipped so it keeps its
        // own fill.
        for (var row = firstMaleRow; row <= lastFemaleRow; row++)
        {
            if (row == femaleSeparatorRow)
            {
                continue;
            }

            var backgroundHtml = row % 2 == 0 ? "#F8FCFD" : "#FFFFFF";
            sheet.Range(row, 1, row, 4).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(backgroundHtml);
        }

        sheet.Column(1).Width = 8;
        sheet.Column(2).Width = 24;
        sheet.Column(3).Width = 24;
        sheet.Column(4).Width = 15;
        sheet.Row(titleRow).Height = 30;
        sheet.Row(instructionRow).Height = 42;
        sheet.Row(headerRow).Height = 24;
        sheet.Row(femaleSeparatorRow).Height = 24;
        // Freezing through the header row keeps the title, instructions and column headings
        // visible while scrolling the lists.
        sheet.SheetView.FreezeRows(headerRow);
        sheet.PageSetup.CenterHorizontally = true;
        sheet.PageSetup.Margins.Top = 0.5;
        sheet.PageSetup.Margins.Bottom = 0.5;
        sheet.PageSetup.Margins.Left = 0.4;
        sheet.PageSetup.Margins.Right = 0.4;
    }

    /// <summary>
    /// Returns null when no header row is found, or the imported students in alphabetical order
    /// otherwise. Only the first worksheet is read. The share flags let the file be read while
    /// another program still has it open for writing.
    /// </summary>
    private static List<Student>? LoadClassRecordStudentsFromFile(string fileName)
    {
        using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var workbook = new ClosedXML.Excel.XLWorkbook(stream);
        var sheet = workbook.Worksheets.First();
        if (!TryFindNamesHeaderRow(sheet, out var headerRowNumber))
        {
            return null;
        }

        var students = new List<Student>();
        // The loop runs from the row below the header to the last used row, so trailing formatted
        // but empty rows past that point are never visited.
        var lastRowNumber = sheet.LastRowUsed()?.RowNumber() ?? 1;
        var isFemale = false;

        for (var rowNumber = headerRowNumber + 1; rowNumber <= lastRowNumber; rowNumber++)
        {
            var row = sheet.Row(rowNumber);
            var lastName = row.Cell(2).GetString().Trim();
            var firstName = row.Cell(3).GetString().Trim();
            var middleInitial = NormalizeMiddleInitial(row.Cell(4).GetString());

            // A blank first name means column B holds a single full name, which is used as-is and
            // not title-cased. The split last, first and middle fields are then stored empty.
            var hasFirstName = !string.IsNullOrWhiteSpace(firstName);
            var normalizedLastName = hasFirstName ? lastName : string.Empty;
            var normalizedFirstName = hasFirstName ? firstName : string.Empty;
            var normalizedMiddleInitial = hasFirstName ? middleInitial : string.Empty;
            var studentName = hasFirstName
                ? BuildStudentDisplayName(ToStudentNameTitleCase(normalizedLastName), ToStudentNameTitleCase(normalizedFirstName), normalizedMiddleInitial)
                : lastName;

            // A row with no usable name acts as the gender separator. The flag never resets, so
            // every later student is female, and extra blank rows are simply skipped. A stray
            // blank row inside the male list therefore marks the rest of the males as female.
            if (string.IsNullOrWhiteSpace(studentName))
            {
                isFemale = true;
                continue;
            }

            var student = new Student
            {
                Name = studentName,
                LastName = hasFirstName ? ToStudentNameTitleCase(normalizedLastName) : string.Empty,
                FirstName = hasFirstName ? ToStudentNameTitleCase(normalizedFirstName) : string.Empty,
                MiddleInitial = normalizedMiddleInitial,
                IsFemale = isFemale,
                Q1 = new ObservableCollection<double?>(),
                Q2 = new ObservableCollection<double?>(),
                Q3 = new ObservableCollection<double?>(),
                Q4 = new ObservableCollection<double?>()
            };
            // The new quarter collections start empty and are padded to the full component column
            // count before use.
            EnsureClassRecordQuarterCapacity(student);
            students.Add(student);
        }

        return SortStudentsAlphabetically(students).ToList();
    }

    /// <summary>
    /// Does nothing outside class-record mode, and clamps a negative index to 0. Students are
    /// cloned into the snapshot only for the selected class when no stored student collection
    /// exists for that index; otherwise the snapshot's student list is empty. The quarter rows are
    /// copied into new lists, so later edits to the live collections leave the snapshot untouched.
    /// Any earlier snapshot for the index is replaced.
    /// </summary>
    private void CaptureClassRecordRuntimeState(int classIndex)
    {
        if (!IsClassRecordMode)
        {
            return;
        }

        var normalizedIndex = Math.Max(0, classIndex);
        var snapshot = new ClassRecordRuntimeSnapshot(
            (!_classRecordStudentsByIndex.ContainsKey(normalizedIndex) && normalizedIndex == SelectedClassRecordIndex)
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

        _classRecordRuntimeSnapshots[normalizedIndex] = snapshot;
    }

    /// <summary>
    /// Returns without change when no snapshot exists for the clamped index, and unlike capture it
    /// does not check the mode. Snapshot students are cloned again, so the same snapshot can be
    /// restored more than once. They fill the collection only when it is empty, so students already
    /// loaded are not overwritten.
    /// </summary>
    private void RestoreClassRecordRuntimeState(int classIndex)
    {
        var normalizedIndex = Math.Max(0, classIndex);
        if (!_classRecordRuntimeSnapshots.TryGetValue(normalizedIndex, out var snapshot))
        {
            return;
        }

        var students = GetOrCreateClassRecordStudentsCollection(normalizedIndex);
        if (students.Count == 0 && snapshot.Students.Count > 0)
        {
            students.ReplaceRange(snapshot.Students.Select(CloneClassRecordStudent));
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
        // Runs after all the copies so the component percentages are applied to the restored
        // header rows.
        ApplyClassRecordComponentPercentagesToHeaderRows();
    }

    /// <summary>
    /// Makes a deep copy: the quarter score lists are re-laid-out to the current column count, the
    /// extra and active-quarter lists are copied as they are, and the highlight map gets its own
    /// dictionary.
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
            Q1 = new ObservableCollection<double?>(NormalizeClassRecordValuesLayout(student.Q1)),
            Q2 = new ObservableCollection<double?>(NormalizeClassRecordValuesLayout(student.Q2)),
            Q3 = new ObservableCollection<double?>(NormalizeClassRecordValuesLayout(student.Q3)),
            Q4 = new ObservableCollection<double?>(NormalizeClassRecordValuesLayout(student.Q4)),
            Q1Extra = new ObservableCollection<double?>(student.Q1Extra),
            Q2Extra = new ObservableCollection<double?>(student.Q2Extra),
            Q3Extra = new ObservableCollection<double?>(student.Q3Extra),
            Q4Extra = new ObservableCollection<double?>(student.Q4Extra),
            ActiveQuarter = new ObservableCollection<double?>(student.ActiveQuarter),
            HighlightedCells = new Dictionary<string, bool>(student.HighlightedCells)
        };
    }

    /// <summary>
    /// Copies identity and status only. Final and Remarks are not carried over, and every score,
    /// extra and highlight collection starts empty.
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
            Q1 = new ObservableCollection<double?>(),
            Q2 = new ObservableCollection<double?>(),
            Q3 = new ObservableCollection<double?>(),
            Q4 = new ObservableCollection<double?>(),
            Q1Extra = new ObservableCollection<double?>(),
            Q2Extra = new ObservableCollection<double?>(),
            Q3Extra = new ObservableCollection<double?>(),
            Q4Extra = new ObservableCollection<double?>(),
            ActiveQuarter = new ObservableCollection<double?>(),
            HighlightedCells = new Dictionary<string, bool>()
        };
    }

    /// <summary>
    /// Copies live values into a new list in the current layout, upgrading a legacy-length list and
    /// padding with nulls.
    /// </summary>
    private static List<double?> CloneValues(ObservableCollection<double?> source) =>
        NormalizeClassRecordValuesLayout(source);

    /// <summary>
    /// A null source is treated as empty, giving a list that is entirely nulls at full column
    /// width.
    /// </summary>
    private static List<double?> CloneStoredClassRecordValues(IEnumerable<double?>? source) =>
        NormalizeClassRecordValuesLayout((source ?? Enumerable.Empty<double?>()).ToList());

    private static List<double?> CloneGradedValues(ObservableCollection<double?> source) =>
        NormalizeClassRecordValuesLayout(source);

    /// <summary>
    /// Unlike the plain value copy, an empty or null source yields the default graded values
    /// instead of a list of nulls.
    /// </summary>
    private static List<double?> CloneStoredClassRecordGradedValues(IEnumerable<double?>? source)
    {
        var values = (source ?? Enumerable.Empty<double?>()).ToList();
        return values.Count == 0
            ? CreateDefaultClassRecordGradedValues()
            : NormalizeClassRecordValuesLayout(values);
    }

    /// <summary>
    /// Only elements that differ are assigned, so unchanged cells raise no collection-change
    /// notifications. The target is padded first so the indexer cannot go out of range.
    /// ElementAtOrDefault yields null for missing source positions. Target elements beyond the
    /// component column count are left as they are.
    /// </summary>
    private static void CopyValues(IReadOnlyList<double?> source, ObservableCollection<double?> target)
    {
        var normalizedSource = NormalizeClassRecordValuesLayout(source);
        EnsureClassRecordValuesLayout(target);
        for (int i = 0; i < ClassRecordComponentColumnCount; i++)
        {
            var value = normalizedSource.ElementAtOrDefault(i);
            if (!EqualityComparer<double?>.Default.Equals(target[i], value))
            {
                target[i] = value;
            }
        }
    }

    /// <summary>
    /// An empty source is replaced by the default graded values before copying, so restoring an
    /// empty snapshot resets the row to its defaults instead of clearing it.
    /// </summary>
    private static void CopyGradedValues(IReadOnlyList<double?> source, ObservableCollection<double?> target)
    {
        var normalizedSource = source.Count == 0
            ? CreateDefaultClassRecordGradedValues()
            : NormalizeClassRecordValuesLayout(source);
        EnsureClassRecordValuesLayout(target);
        for (int i = 0; i < ClassRecordComponentColumnCount; i++)
        {
            var value = normalizedSource.ElementAtOrDefault(i);
            if (!EqualityComparer<double?>.Default.Equals(target[i], value))
            {
                target[i] = value;
            }
        }
    }

    /// <summary>
    /// Scans from the first used row to at most MaximumSubjectCount rows further, or to the last
    /// used row if that comes sooner. A header row needs column A to contain "no" and column B to
    /// contain "name" or "last". On the generated template, the search reaches row 4 ("No." and
    /// "Last Name") and returns 4.
    /// </summary>
    private static bool TryFindNamesHeaderRow(ClosedXML.Excel.IXLWorksheet sheet, out int headerRowNumber)
    {
        headerRowNumber = 0;
        var startRow = sheet.FirstRowUsed()?.RowNumber() ?? 1;
        var endRow = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? startRow, startRow + MaximumSubjectCount);
        for (int rowNumber = startRow; rowNumber <= endRow; rowNumber++)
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
    /// Changes the collection in place. A list of exactly the legacy length gets a null inserted at
    /// index 28, which moves the stored values from that index onward one place right. The list is
    /// then padded with nulls to the current column count.
    /// </summary>
    private static void EnsureClassRecordValuesLayout(ObservableCollection<double?> values)
    {
        if (values.Count == ClassRecordLegacyComponentColumnCount)
        {
            values.Insert(28, null);
        }

        EnsureCollectionSize(values, ClassRecordComponentColumnCount);
    }

    /// <summary>
    /// Does the same upgrade as the in-place version but on a new list, leaving the source
    /// unchanged. Lists longer than the current column count are not truncated.
    /// </summary>
    private static List<double?> NormalizeClassRecordValuesLayout(IReadOnlyList<double?> source)
    {
        var normalized = source.ToList();
        if (normalized.Count == ClassRecordLegacyComponentColumnCount)
        {
            normalized.Insert(28, null);
        }

        while (normalized.Count < ClassRecordComponentColumnCount)
        {
            normalized.Add(null);
        }

        return normalized;
    }

    private static void EnsureCollectionSize(ObservableCollection<double?> values, int size)
    {
        while (values.Count < size)
        {
            values.Add(null);
        }
    }


    /// <summary>
    /// Shown when the names file has no recognisable header row. It describes both accepted
    /// layouts, the single Name column and the split name columns.
    /// </summary>
    private static void ShowInvalidClassRecordNamesFormatMessage()
    {
        AppMessageBox.Show(
            "Incorrect Excel format.\n\nExpected columns similar to:\nNo. | Name\n\nor\n\nNo. | Last Name | First Name | Middle Initial",
            "Invalid Excel Format",
            System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// This is a substring test after NormalizeHeader, ignoring case, so headings like "No." or
    /// "Student Name" match as well as exact tokens.
    /// </summary>
    private static bool HeaderMatches(string header, string expectedToken) =>
        NormalizeHeader(header).Contains(expectedToken, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Delays so that loading takes at least 1200 ms in total. Example: if loading started 500 ms
    /// ago, it waits a further 700 ms; past 1200 ms it returns at once.
    /// </summary>
    private static async Task EnsureMinimumClassRecordLoadingDurationAsync(DateTime loadingStartedAtUtc)
    {
        var elapsed = (int)(DateTime.UtcNow - loadingStartedAtUtc).TotalMilliseconds;
        var remaining = 1200 - elapsed;
        if (remaining > 0)
        {
            await Task.Delay(remaining);
        }
    }

    /// <summary>
    /// Opens a 750 ms minimum visible window for the ranking loader and increments the version
    /// counter that each completion call also increments and captures.
    /// </summary>
    public void BeginClassRankingOpeningLoading()
    {
        _classRankingLoadingVisibleUntilUtc = DateTime.UtcNow.AddMilliseconds(750);
        _classRankingLoadingVersion++;
        IsClassRankingLoading = true;
    }

    /// <summary>
    /// Hides the loader at once if the 750 ms window has passed. Otherwise it starts the delayed
    /// completion without awaiting it, passing the captured version and the time left. Example:
    /// completing 300 ms after Begin leaves a 450 ms delay.
    /// </summary>
    public void CompleteClassRankingLoading()
    {
        var loadingVersion = ++_classRankingLoadingVersion;
        var remainingVisibleTime = _classRankingLoadingVisibleUntilUtc - DateTime.UtcNow;
        if (remainingVisibleTime <= TimeSpan.Zero)
        {
            IsClassRankingLoading = false;
            return;
        }

        _ = CompleteClassRankingLoadingAfterDelayAsync(loadingVersion, remainingVisibleTime);
    }

    /// <summary>
    /// Only the opening path sets a visible-until time for the class record loader; the switch path
    /// below only increments the version.
    /// </summary>
    public void BeginClassRecordOpeningLoading()
    {
        _classRecordLoadingVisibleUntilUtc = DateTime.UtcNow.AddMilliseconds(750);
        _classRecordLoadingVersion++;
        StartClassRecordLoading(isOpening: true);
    }

    public void BeginClassRecordSwitchLoading()
    {
        _classRecordLoadingVersion++;
        StartClassRecordLoading(isOpening: false);
    }

    /// <summary>
    /// Uses the opening estimate or the switch estimate, restarts the stopwatch, and writes the
    /// text immediately so the first display already shows an estimate before any timer tick. The
    /// timer is created on first use and reused on later calls.
    /// </summary>
    private void StartClassRecordLoading(bool isOpening)
    {
        _isClassRecordOpeningLoad = isOpening;
        _currentClassRecordLoadingEstimateMilliseconds = isOpening
            ? _estimatedClassRecordOpeningMilliseconds
            : _estimatedClassRecordSwitchMilliseconds;
        _classRecordLoadingStopwatch.Restart();
        UpdateClassRecordLoadingRemainingText();
        _classRecordLoadingCountdownTimer ??= CreateClassRecordLoadingCountdownTimer();
        _classRecordLoadingCountdownTimer.Start();
        IsClassRecordLoading = true;
    }
    /// <summary>
    /// A 200 ms DispatcherTimer ticks on the dispatcher thread that created it, so the countdown
    /// text is refreshed there about five times a second.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer CreateClassRecordLoadingCountdownTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };

        timer.Tick += (_, _) => UpdateClassRecordLoadingRemainingText();
        return timer;
    }

    /// <summary>
    /// Rounds the remaining time up to whole seconds with a floor of 1, and shows "Finishing up..."
    /// once the estimate is used up. Example: with a 3000 ms estimate and 1250 ms elapsed, 1750 ms
    /// remain and the text shows 2 s; with 10 ms left it shows 1 s.
    /// </summary>
    private void UpdateClassRecordLoadingRemainingText()
    {
        var remainingMilliseconds = _currentClassRecordLoadingEstimateMilliseconds
            - _classRecordLoadingStopwatch.Elapsed.TotalMilliseconds;
        if (remainingMilliseconds <= 0)
        {
            ClassRecordLoadingRemainingText = "Finishing up...";
            return;
        }

        var remainingSeconds = Math.Max(1, (int)Math.Ceiling(remainingMilliseconds / 1000d));
        ClassRecordLoadingRemainingText = $"Estimated time remaining: {remainingSeconds} s";
    }
}
