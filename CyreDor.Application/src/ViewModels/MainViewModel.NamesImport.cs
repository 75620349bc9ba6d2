using System.IO;
using System.Windows;
using ClosedXML.Excel;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// The names import of the Class Record tabs: one masterlist file fills the selected tab, or the
/// tabs of the same grade and section (the advisory class's subjects).
/// </summary>
public partial class MainViewModel
{
    /// <summary>
    /// Fills the empty tabs of the selected tab's grade and section; tabs that already hold names
    /// keep them.
    /// </summary>
    private (int ImportedRows, int SkippedRows) ApplyImportedNamesAcrossAdvisoryClassRecordTabs(string filePath)
        => ApplyImportedNamesToAdvisoryClassRecordTabs(filePath, onlyEmptyTabs: true);

    /// <summary>
    /// Replaces the roster of every tab of the selected tab's grade and section.
    /// </summary>
    private (int ImportedRows, int SkippedRows) ApplyImportedNamesToAllAdvisoryClassRecordTabs(string filePath)
        => ApplyImportedNamesToAdvisoryClassRecordTabs(filePath, onlyEmptyTabs: false);

    private (int ImportedRows, int SkippedRows) ApplyImportedNamesToAdvisoryClassRecordTabs(string filePath, bool onlyEmptyTabs)
    {
        var students = LoadClassRecordStudentsFromFile(filePath);
        if (students is null)
        {
            ShowInvalidClassRecordNamesFormatMessage();
            return (0, 0);
        }

        var selected = ConfiguredClassRecordEntries[SelectedClassRecordIndex];
        for (var classIndex = 0; classIndex < ConfiguredClassRecordEntries.Count; classIndex++)
        {
            var entry = ConfiguredClassRecordEntries[classIndex];
            var sameClass = classIndex == SelectedClassRecordIndex
                || (string.Equals(entry.GradeLevel?.Trim(), selected.GradeLevel?.Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(entry.SectionName?.Trim(), selected.SectionName?.Trim(), StringComparison.OrdinalIgnoreCase));
            var roster = GetOrCreateClassRecordStudentsCollection(classIndex);
            if (!sameClass || (onlyEmptyTabs && roster.Count > 0))
            {
                continue;
            }

            // Each tab gets its own Student objects, so scores entered in one subject stay there.
            roster.ReplaceRange(students.Select(CopyImportedStudent).ToList());
        }

        RefreshCurrentClassRecordStudents();
        return (students.Count, CountNumberedRowsWithoutName(filePath));
    }

    private Student CopyImportedStudent(Student source)
    {
        var copy = new Student
        {
            Name = source.Name,
            LastName = source.LastName,
            FirstName = source.FirstName,
            MiddleInitial = source.MiddleInitial,
            IsFemale = source.IsFemale
        };
        EnsureClassRecordQuarterCapacity(copy);
        return copy;
    }

    /// <summary>
    /// Rows below the header that carry a number in column A but no name in columns B and C.
    /// </summary>
    private static int CountNumberedRowsWithoutName(string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var workbook = new XLWorkbook(stream);
        var sheet = workbook.Worksheets.First();
        if (!TryFindNamesHeaderRow(sheet, out var headerRowNumber))
        {
            return 0;
        }

        var lastRowNumber = sheet.LastRowUsed()?.RowNumber() ?? 1;
        return Enumerable.Range(headerRowNumber + 1, Math.Max(0, lastRowNumber - headerRowNumber))
            .Select(sheet.Row)
            .Count(row => int.TryParse(row.Cell(1).GetString().Trim(), out _)
                && string.IsNullOrWhiteSpace(row.Cell(2).GetString())
                && string.IsNullOrWhiteSpace(row.Cell(3).GetString()));
    }

    private string GetClassRecordDisplayLabel(int classIndex)
        => classIndex >= 0 && classIndex < ConfiguredClassRecordEntries.Count
            ? ConfiguredClassRecordEntries[classIndex].ClassRecordDropdownLabel
            : "this class";

    /// <summary>
    /// Replaces the selected tab's roster with the names in the file; progress reports the number
    /// of names read.
    /// </summary>
    private async Task ImportStudentNamesAsync(string filePath, IProgress<int> progress)
    {
        IsClassRecordUploadingNames = true;
        try
        {
            var students = await Task.Run(() => LoadClassRecordStudentsFromFile(filePath));
            if (students is null)
            {
                ShowInvalidClassRecordNamesFormatMessage();
                return;
            }

            progress.Report(students.Count);
            GetOrCreateClassRecordStudentsCollection(SelectedClassRecordIndex).ReplaceRange(students);
            RefreshCurrentClassRecordStudents();
            MarkNamesUploaded();
            ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
            AppMessageBox.Show(
                $"Student names uploaded successfully from {Path.GetFileName(filePath)}.\n\n{students.Count} student row(s) imported.",
                "Upload Complete",
                MessageBoxImage.Information);
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The Excel file is currently open or locked by another app. Please close the workbook, then try uploading again.",
                "Excel File In Use",
                MessageBoxImage.Warning);
        }
        finally
        {
            IsClassRecordUploadingNames = false;
        }
    }
}
