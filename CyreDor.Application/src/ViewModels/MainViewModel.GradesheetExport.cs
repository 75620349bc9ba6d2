/*
 * Exports class record gradesheets from a popup. Opening the popup checks that classes exist and
 * the template file is present, captures the selected tab's state, then rebuilds the export
 * options. The export command either writes one workbook per chosen class on a background task,
 * or, for the two-subject summary, pairs learners from two class tabs and averages their three
 * term grades into one workbook. IsExportingClassRecordGradesheets is a shared busy flag: it is
 * set just before background work and cleared in finally, and the open, close and export commands
 * do nothing while it is true. Summary subject picks and the auto-filled summary name are carried
 * across option refreshes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    // Manual gradesheet exports create one workbook per configured class tab.

    [RelayCommand]
    private void OpenClassRecordGradesheetExportPopup()
    {
        // Refuse to open with no configured classes, because every export option is built from
        // ConfiguredClassRecordEntries.
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please add at least one class in Input Data before exporting gradesheets.",
                "No Class Available",
                MessageBoxImage.Warning);
            return;
        }

        // Return silently while an export runs, so the options list is not rebuilt under an export
        // that is still writing files.
        if (IsExportingClassRecordGradesheets)
        {
            return;
        }

        // Check the template before showing the popup; the export commands check again, since the
        // file can disappear while the popup is open.
        if (!File.Exists(GetClassRecordGradesheetTemplatePath()))
        {
            AppMessageBox.Show(
                "The Class Record gradesheet template was not found. Please reinstall CyreDor or restore Templates\\ClassRecord_Gradesheet_Template.xlsx beside the app.",
                "Template Missing",
                MessageBoxImage.Warning);
            return;
        }

        // Capture the selected tab's state before the refresh, so the learner counts in the
        // options are read after that capture.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);
        RefreshClassRecordGradesheetExportOptions();
        IsClassRecordGradesheetExportPopupOpen = true;
    }

    [RelayCommand]
    private void CloseClassRecordGradesheetExportPopup()
    {
        // Keep the popup open while exporting; a successful export closes it itself after the
        // background work finishes.
        if (IsExportingClassRecordGradesheets)
        {
            return;
        }

        IsClassRecordGradesheetExportPopupOpen = false;
    }

    [RelayCommand]
    private void SelectClassRecordGradesheetExportOption(ClassRecordGradesheetExportOption? option)
    {
        // A null option is ignored, so the previous selection stays in place.
        if (option is null)
        {
            return;
        }

        SelectedClassRecordGradesheetExportOption = option;
    }

    [RelayCommand]
    private async Task ExportSelectedClassRecordGradesheets()
    {
        if (IsExportingClassRecordGradesheets)
        {
            return;
        }

        // Copy the selection into a local so the rest of the export uses one fixed option even if
        // the bound selection changes during the await.
        ClassRecordGradesheetExportOption? option = SelectedClassRecordGradesheetExportOption;
        if (option is null)
        {
            AppMessageBox.Show(
                "Please choose a class before exporting gradesheets.",
                "Choose Class",
                MessageBoxImage.Information);
            return;
        }

        string templatePath = GetClassRecordGradesheetTemplatePath();
        // Checked again here because the template may have been removed after the popup opened.
        if (!File.Exists(templatePath))
        {
            AppMessageBox.Show(
                "The Class Record gradesheet template was not found. Please reinstall CyreDor or restore Templates\\ClassRecord_Gradesheet_Template.xlsx beside the app.",
                "Template Missing",
                MessageBoxImage.Warning);
            return;
        }

        // Capture again so the student lists read below include any edits made since the popup
        // opened.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);

        // The summary option carries an empty ClassIndices list, so it has to branch off before
        // the count check below, which would otherwise ask the user to choose a class.
        if (option.IsTwoSubjectSummary)
        {
            await ExportClassRecordGradesheetSummarySelection(templatePath);
            return;
        }

        if (option.ClassIndices.Count == 0)
        {
            AppMessageBox.Show(
                "Please choose a class before exporting gradesheets.",
                "Choose Class",
                MessageBoxImage.Information);
            return;
        }

        // Out-of-range indices are dropped, duplicates are removed, and classes with no students
        // are dropped; students are copied into lists now so the background task uses a fixed
        // snapshot. Example: indices [0, 1, 2] where class 1 has no learners gives candidates for
        // classes 0 and 2.
        var exportTargetCandidates = option.ClassIndices
            .Where(index => index >= 0 && index < ConfiguredClassRecordEntries.Count)
            .Distinct()
            .Select(index => new
            {
                Index = index,
                Entry = ConfiguredClassRecordEntries[index],
                Students = GetClassRecordStudentsForPicker(index).ToList()
            })
            .Where(item => item.Students.Count > 0)
            .ToList();

        // The message depends on the option, because a single-class option has only one tab the
        // user can fix.
        if (exportTargetCandidates.Count == 0)
        {
            AppMessageBox.Show(
                option.IsAllClasses
                    ? "Please upload names in at least one class tab before exporting gradesheets."
                    : "Please upload names for this class tab before exporting the gradesheet.",
                "No Students Available",
                MessageBoxImage.Warning);
            return;
        }

        var outputTargets = new List<ClassRecordGradesheetWorkbookTarget>();
        if (option.IsAllClasses)
        {
            // All Classes asks for a folder once; file names come from each class entry rather
            // than from a save dialog.
            var folderDialog = new OpenFolderDialog
            {
                Title = "Choose Folder for Class Record Gradesheets",
                Multiselect = false
            };

            if (folderDialog.ShowDialog() != true)
            {
                return;
            }

            // Comparison ignores case, matching how Windows file names collide. The set is passed
            // to GetUniqueOutputPath and grows with each chosen path, so classes later in the
            // batch can see names already taken by earlier ones.
            var reservedOutputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            outputTargets = exportTargetCandidates
                .Select(item =>
                {
                    string outputPath = GetUniqueOutputPath(
                        folderDialog.FolderName,
                        BuildClassRecordGradesheetWorkbookFileName(item.Entry),
                        reservedOutputPaths);
                    reservedOutputPaths.Add(outputPath);

                    return new ClassRecordGradesheetWorkbookTarget(
                        item.Entry,
                        item.Students,
                        outputPath);
                })
                .ToList();
        }
        else
        {
            // A single-class option holds one index, so the one surviving candidate is the target.
            var selectedTarget = exportTargetCandidates[0];
            string classLabel = BuildClassRecordExportClassLabel(selectedTarget.Entry);
            var saveDialog = new SaveFileDialog
            {
                Title = $"Export {classLabel} Gradesheet",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = BuildClassRecordGradesheetWorkbookFileName(selectedTarget.Entry)
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // The extension is enforced on the chosen name so the workbook is always written as
            // .xlsx.
            outputTargets.Add(new ClassRecordGradesheetWorkbookTarget(
                selectedTarget.Entry,
                selectedTarget.Students,
                EnsureExcelFileExtension(saveDialog.FileName)));
        }

        // The profile is fetched on the UI thread before the background work starts; when no
        // provider is set, an empty profile is used instead.
        ClassRecordExportProfileContext profile =
            ClassRecordExportProfileContextProvider?.Invoke() ?? CreateEmptyClassRecordExportProfileContext();

        // The flag is set only after every dialog has returned, so a cancelled dialog leaves it
        // untouched.
        IsExportingClassRecordGradesheets = true;

        try
        {
            // Workbooks are written one after another. An exception stops the loop and falls into
            // the catches below, and workbooks written earlier in the batch stay on disk.
            await Task.Run(() =>
            {
                foreach (ClassRecordGradesheetWorkbookTarget outputTarget in outputTargets)
                {
                    ExportClassRecordGradesheetWorkbook(
                        templatePath,
                        outputTarget.OutputPath,
                        outputTarget.Students,
                        outputTarget.ClassEntry,
                        profile);
                }
            });

            IsClassRecordGradesheetExportPopupOpen = false;
            // Everything dropped while building candidates counts as skipped, including
            // out-of-range and duplicate indices. Example: 5 indices, 2 classes with no learners,
            // gives 3 targets and 2 skipped.
            int skippedCount = option.ClassIndices.Count - outputTargets.Count;
            string successMessage = outputTargets.Count == 1
                ? "Gradesheet exported successfully using the Class Record gradesheet template."
                : $"{outputTargets.Count} gradesheet workbooks exported successfully using the Class Record gradesheet template.";
            if (skippedCount > 0)
            {
                successMessage += $" {skippedCount} class(es) with no uploaded learners were skipped.";
            }

            // Only the first output path is passed to the message box, even when several workbooks
            // were written.
            AppMessageBox.Show(
                successMessage,
                "Gradesheets Exported",
                MessageBoxImage.Information,
                outputTargets[0].OutputPath);
        }
        catch (UnauthorizedAccessException)
        {
            // Caught before IOException and Exception so a permission failure gets its own
            // guidance.
            AppMessageBox.Show(
                "CyreDor could not write to the selected folder. Please choose a folder where you have permission to save files.",
                "Export Permission Needed",
                MessageBoxImage.Warning);
        }
        catch (IOException)
        {
            // IOException is treated as a locked or open file, which is the usual cause when Excel
            // holds the target.
            AppMessageBox.Show(
                "The Excel file is currently open or locked by another app. Please close the workbook, then try exporting the gradesheets again.",
                "Excel File In Use",
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                $"Unable to export the gradesheets: {ex.Message}",
                "Export Failed",
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success, failure and every caught exception, so the popup never stays locked
            // in the busy state.
            IsExportingClassRecordGradesheets = false;
        }
    }

    /// <summary>
    /// Builds one workbook from two class tabs. Each row is one learner, matched across the tabs by
    /// match key, holding the average of the two tabs' term grades.
    /// </summary>
    private async Task ExportClassRecordGradesheetSummarySelection(string templatePath)
    {
        // Each pick resolves to null when it is unset or its class index is out of range, and the
        // two cases are reported together.
        ClassRecordGradesheetSubjectSelection? firstSubject =
            ResolveClassRecordGradesheetSubjectSelection(SelectedClassRecordGradesheetSummarySubject1);
        ClassRecordGradesheetSubjectSelection? secondSubject =
            ResolveClassRecordGradesheetSubjectSelection(SelectedClassRecordGradesheetSummarySubject2);

        if (firstSubject is null || secondSubject is null)
        {
            AppMessageBox.Show(
                "Please choose two subject tabs before exporting the summary gradesheet.",
                "Choose Subjects",
                MessageBoxImage.Information);
            return;
        }

        // Picks are compared by class index, since the same tab on both sides would average a
        // grade with itself.
        if (firstSubject.ClassIndex == secondSubject.ClassIndex)
        {
            AppMessageBox.Show(
                "Please choose two different subject tabs for the summary gradesheet.",
                "Choose Different Subjects",
                MessageBoxImage.Information);
            return;
        }

        // A null name is treated as empty and the name is trimmed, so whitespace alone counts as
        // missing.
        string subjectName = (ClassRecordGradesheetSummarySubjectName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(subjectName))
        {
            AppMessageBox.Show(
                "Please enter the subject name to show in the summary gradesheet.",
                "Subject Name Required",
                MessageBoxImage.Information);
            return;
        }

        IReadOnlyList<ClassRecordGradesheetSummaryStudentRow> summaryRows =
            CreateClassRecordGradesheetSummaryRows(firstSubject.Students, secondSubject.Students);

        // Each learner in either tab produces a row, so zero rows happens only when both tabs have
        // no students.
        if (summaryRows.Count == 0)
        {
            AppMessageBox.Show(
                "Please upload names in at least one selected subject tab before exporting the summary gradesheet.",
                "No Students Available",
                MessageBoxImage.Warning);
            return;
        }

        // A synthetic entry named after the summary supplies both the default file name and the
        // workbook's class details.
        ClassRecordEntry summaryEntry = CreateClassRecordGradesheetSummaryEntry(
            subjectName,
            firstSubject.Entry,
            secondSubject.Entry);

        var saveDialog = new SaveFileDialog
        {
            Title = $"Export {subjectName} Summary Gradesheet",
            Filter = "Excel Files (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = BuildClassRecordGradesheetWorkbookFileName(summaryEntry)
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        string outputPath = EnsureExcelFileExtension(saveDialog.FileName);
        ClassRecordExportProfileContext profile =
            ClassRecordExportProfileContextProvider?.Invoke() ?? CreateEmptyClassRecordExportProfileContext();

        // As with class exports, the busy flag is set only after the save dialog returns.
        IsExportingClassRecordGradesheets = true;

        try
        {
            await Task.Run(() => ExportClassRecordGradesheetSummaryWorkbook(
                templatePath,
                outputPath,
                summaryRows,
                summaryEntry,
                profile));

            IsClassRecordGradesheetExportPopupOpen = false;
            AppMessageBox.Show(
                "Summary gradesheet exported successfully using the average of the selected subject term grades.",
                "Gradesheet Exported",
                MessageBoxImage.Information,
                outputPath);
        }
        catch (UnauthorizedAccessException)
        {
            AppMessageBox.Show(
                "CyreDor could not write to the selected folder. Please choose a folder where you have permission to save files.",
                "Export Permission Needed",
                MessageBoxImage.Warning);
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The Excel file is currently open or locked by another app. Please close the workbook, then try exporting the summary gradesheet again.",
                "Excel File In Use",
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                $"Unable to export the summary gradesheet: {ex.Message}",
                "Export Failed",
                MessageBoxImage.Error);
        }
        finally
        {
            IsExportingClassRecordGradesheets = false;
        }
    }

    /// <summary>
    /// Rebuilds the popup choices from the configured classes, and also refreshes the summary
    /// subject choices from the same list.
    /// </summary>
    private void RefreshClassRecordGradesheetExportOptions()
    {
        ClassRecordGradesheetExportOptions.Clear();

        // Learner counts are read once per class and reused for the option text, the subject
        // choices and their counts.
        var classChoices = ConfiguredClassRecordEntries
            .Select((entry, index) => new
            {
                Entry = entry,
                Index = index,
                LearnerCount = GetClassRecordStudentsForPicker(index).Count
            })
            .ToList();

        // A subject choice shows the class label and uses the trimmed subject name, falling back
        // to the label when the entry has no subject name.
        RefreshClassRecordGradesheetSummarySubjectChoices(classChoices
            .Select(item => new ClassRecordGradesheetSubjectChoice(
                item.Index,
                BuildClassRecordExportClassLabel(item.Entry),
                string.IsNullOrWhiteSpace(item.Entry.SubjectName)
                    ? BuildClassRecordExportClassLabel(item.Entry)
                    : item.Entry.SubjectName.Trim(),
                $"{item.LearnerCount} learner(s)",
                item.LearnerCount))
            .ToList());

        // All Classes and Two-Subject Summary are offered only with two or more classes; the
        // summary needs two different tabs.
        if (classChoices.Count > 1)
        {
            ClassRecordGradesheetExportOptions.Add(new ClassRecordGradesheetExportOption(
                "All Classes",
                "Export one Excel gradesheet workbook per class.",
                IsAllClasses: true,
                ClassIndices: classChoices.Select(item => item.Index).ToList()));

            ClassRecordGradesheetExportOptions.Add(new ClassRecordGradesheetExportOption(
                "Two-Subject Summary",
                "Average the Term 1, Term 2, and Term 3 final grades from two selected subject tabs.",
                IsAllClasses: false, IsTwoSubjectSummary: true,
                ClassIndices: Array.Empty<int>()));
        }

        foreach (var item in classChoices)
        {
            string label = BuildClassRecordExportClassLabel(item.Entry);
            ClassRecordGradesheetExportOptions.Add(new ClassRecordGradesheetExportOption(
                label,
                $"{item.LearnerCount} learner(s)",
                IsAllClasses: false, ClassIndices: new[] { item.Index }));
        }

        // With several classes this selects All Classes, with one class it selects that class, and
        // with none it selects null.
        SelectedClassRecordGradesheetExportOption = ClassRecordGradesheetExportOptions.FirstOrDefault();

    }

    /// <summary>
    /// The old picks are read as indices before Clear, so they can be restored onto the new choice
    /// objects by index.
    /// </summary>
    private void RefreshClassRecordGradesheetSummarySubjectChoices(IReadOnlyList<ClassRecordGradesheetSubjectChoice> choices)
    {
        int? preferredFirstIndex = SelectedClassRecordGradesheetSummarySubject1?.ClassIndex;
        int? preferredSecondIndex = SelectedClassRecordGradesheetSummarySubject2?.ClassIndex;

        ClassRecordGradesheetSummarySubjectChoices.Clear();
        foreach (ClassRecordGradesheetSubjectChoice choice in choices)
        {
            ClassRecordGradesheetSummarySubjectChoices.Add(choice);
        }

        EnsureClassRecordGradesheetSummarySelections(preferredFirstIndex, preferredSecondIndex);
        RefreshClassRecordGradesheetSummarySubjectNameDefault();
    }

    /// <summary>
    /// Picks subject 1 as the preferred index, else the current pick's index, else the first
    /// choice. Subject 2 uses the same order but never takes subject 1's index, and is null when
    /// only one choice exists.
    /// </summary>
    private void EnsureClassRecordGradesheetSummarySelections(
        int? preferredFirstIndex = null,
        int? preferredSecondIndex = null)
    {
        if (ClassRecordGradesheetSummarySubjectChoices.Count == 0)
        {
            SelectedClassRecordGradesheetSummarySubject1 = null;
            SelectedClassRecordGradesheetSummarySubject2 = null;
            return;
        }

        ClassRecordGradesheetSubjectChoice? selectedFirst =
            ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice => choice.ClassIndex == preferredFirstIndex)
            ?? (SelectedClassRecordGradesheetSummarySubject1 is not null
                ? ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice => choice.ClassIndex == SelectedClassRecordGradesheetSummarySubject1.ClassIndex)
                : null)
            ?? ClassRecordGradesheetSummarySubjectChoices[0];

        // Example: choices 0, 1 and 2, with both preferred indices and the current subject 2 equal
        // to 1. Subject 1 becomes 1, both candidates for subject 2 are rejected for equalling it,
        // and subject 2 falls back to choice 0.
        ClassRecordGradesheetSubjectChoice? selectedSecond =
            ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice =>
                choice.ClassIndex == preferredSecondIndex && choice.ClassIndex != selectedFirst.ClassIndex)
            ?? (SelectedClassRecordGradesheetSummarySubject2 is not null
                ? ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice =>
                    choice.ClassIndex == SelectedClassRecordGradesheetSummarySubject2.ClassIndex &&
                    choice.ClassIndex != selectedFirst.ClassIndex)
                : null)
            ?? ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice => choice.ClassIndex != selectedFirst.ClassIndex);

        SelectedClassRecordGradesheetSummarySubject1 = selectedFirst;
        SelectedClassRecordGradesheetSummarySubject2 = selectedSecond;
    }

    private void RefreshClassRecordGradesheetSummarySubjectNameDefault()
    {
        string defaultName = BuildClassRecordGradesheetSummarySubjectName(
            SelectedClassRecordGradesheetSummarySubject1,
            SelectedClassRecordGradesheetSummarySubject2);

        if (string.IsNullOrWhiteSpace(ClassRecordGradesheetSummarySubjectName) ||
            string.Equals(ClassRecordGradesheetSummarySubjectName.Trim(),
                _lastAutoClassRecordGradesheetSummarySubjectName,
                StringComparison.Ordinal))
        {
            ClassRecordGradesheetSummarySubjectName = defaultName;
        }

        // Stored every time, so the next refresh can tell whether the current name is still the
        // automatic one.
        _lastAutoClassRecordGradesheetSummarySubjectName = defaultName;
    }

    /// <summary>
    /// Example: "Math" and "Science" give "Math / Science"; "Math" and "math" are one name without
    /// regard to case, giving "Math Summary"; two blank names give "Two-Subject Summary".
    /// </summary>
    private static string BuildClassRecordGradesheetSummarySubjectName(
        ClassRecordGradesheetSubjectChoice? first,
        ClassRecordGradesheetSubjectChoice? second)
    {
        List<string> subjectNames = new[]
            {
                first?.SubjectName,
                second?.SubjectName
            }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return subjectNames.Count switch
        {
            >= 2 => $"{subjectNames[0]} / {subjectNames[1]}",
            1 => $"{subjectNames[0]} Summary",
            _ => "Two-Subject Summary"
        };
    }

    private ClassRecordGradesheetSubjectSelection? ResolveClassRecordGradesheetSubjectSelection(
        ClassRecordGradesheetSubjectChoice? choice)
    {
        // A stale choice whose index no longer fits the entries resolves to null, just like an
        // unset choice.
        if (choice is null ||
            choice.ClassIndex < 0 ||
            choice.ClassIndex >= ConfiguredClassRecordEntries.Count)
        {
            return null;
        }

        return new ClassRecordGradesheetSubjectSelection(
            choice.ClassIndex,
            ConfiguredClassRecordEntries[choice.ClassIndex],
            GetClassRecordStudentsForPicker(choice.ClassIndex).ToList());
    }

    /// <summary>
    /// Rows follow the first tab's order, and each first-tab learner is paired with a second-tab
    /// learner that has the same key. Second-tab learners left unmatched are appended after them on
    /// their own.
    /// </summary>
    private IReadOnlyList<ClassRecordGradesheetSummaryStudentRow> CreateClassRecordGradesheetSummaryRows(
        IReadOnlyList<Student> firstSubjectStudents,
        IReadOnlyList<Student> secondSubjectStudents)
    {
        // Learners with blank keys never match. When several second-tab learners share a key, the
        // first one is kept, so two first-tab learners with that key both pair with it.
        Dictionary<string, Student> secondByLearner = secondSubjectStudents
            .Select(student => new
            {
                Student = student,
                Key = GetClassRecordGradesheetStudentMatchKey(student)
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Key))
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Student, StringComparer.Ordinal);

        // Records which second-tab keys were paired, so the second loop does not add those
        // learners again.
        var matchedSecondKeys = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<ClassRecordGradesheetSummaryStudentRow>();

        foreach (Student firstStudent in firstSubjectStudents)
        {
            string key = GetClassRecordGradesheetStudentMatchKey(firstStudent);
            secondByLearner.TryGetValue(key, out Student? secondStudent);

            // Only real matches are recorded; a first-tab learner with no partner still gets a row
            // with the second side null.
            if (!string.IsNullOrWhiteSpace(key) && secondStudent is not null)
            {
                matchedSecondKeys.Add(key);
            }

            rows.Add(CreateClassRecordGradesheetSummaryRow(firstStudent, secondStudent));
        }

        foreach (Student secondStudent in secondSubjectStudents)
        {
            string key = GetClassRecordGradesheetStudentMatchKey(secondStudent);
            // Every second-tab learner whose key was matched is skipped here, including later
            // duplicates of that key, while blank-key learners are always appended.
            if (!string.IsNullOrWhiteSpace(key) && matchedSecondKeys.Contains(key))
            {
                continue;
            }

            rows.Add(CreateClassRecordGradesheetSummaryRow(firstSubjectStudent: null, secondSubjectStudent: secondStudent));
        }

        return rows;
    }

    private ClassRecordGradesheetSummaryStudentRow CreateClassRecordGradesheetSummaryRow(
        Student? firstSubjectStudent,
        Student? secondSubjectStudent)
    {
        // Name and gender come from the first-tab learner when present, otherwise from the second;
        // two nulls are rejected.
        Student studentForIdentity = firstSubjectStudent ?? secondSubjectStudent ??
                                     throw new ArgumentException("At least one student is required.", nameof(secondSubjectStudent));

        // Quarter indices 0, 1 and 2 map to the three term grades. A missing learner gives null
        // for its side, and AverageClassRecordGrades receives the pair.
        var averageTermGrades = Enumerable.Range(0, 3)
            .Select(quarterIndex => AverageClassRecordGrades(
                GetClassRecordGradesheetTermGrade(firstSubjectStudent, quarterIndex),
                GetClassRecordGradesheetTermGrade(secondSubjectStudent, quarterIndex)))
            .ToList();

        return new ClassRecordGradesheetSummaryStudentRow(
            GetClassRecordStudentDisplayName(studentForIdentity),
            studentForIdentity.IsFemale,
            averageTermGrades);
    }

    /// <summary>
    /// Computes a learner's final grade for one term from that quarter's values plus any applied
    /// additional grade, using the prefix that matches the quarter.
    /// </summary>
    private double? GetClassRecordGradesheetTermGrade(Student? student, int quarterIndex)
    {
        if (student is null)
        {
            // A null student yields a null grade, which is how a learner missing from one tab
            // reaches the averaging step.
            return null;
        }

        string prefix = GetClassRecordQuarterPrefix(quarterIndex);
        ObservableCollection<double?> values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
        double? additional = GetAppliedClassRecordAdditionalGrade(student, prefix);
        return CalculateClassRecordFinalGrade(student, prefix, values, additional);
    }

}
