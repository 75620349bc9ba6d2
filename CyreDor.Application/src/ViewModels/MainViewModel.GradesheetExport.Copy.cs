/*
 * Runs the class-record gradesheet export popup. Opening it checks that classes exist and that the
 * template file is present, then rebuilds the export options and the summary subject choices.
 * Exporting turns the chosen option into output paths through a folder or save dialog. It then
 * writes the workbooks on a background task while IsExportingClassRecordGradesheets blocks
 * re-entry and stops the popup from closing. The two-subject summary path pairs learners from two
 * class tabs by match key and averages their three term grades. Subject-name defaulting keeps its
 * last automatic value in _lastAutoClassRecordGradesheetSummarySubjectName so that a name the user
 * typed survives later refreshes.
 */
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// The toolkit generates a command property from this method, named after it with a Command
    /// suffix, for the view to bind to.
    /// </summary>
    [RelayCommand]
    private void OpenClassRecordGradesheetExportPopup()
    {
        // The checks run in a fixed order: no classes, then an export already running, then a
        // missing template. Each one returns before any state is captured or the options are
        // rebuilt.
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please add at least one class in Input Data before exporting gradesheets.",
                "No Class Available",
                MessageBoxImage.Warning);
            return;
        }

        // A second open while an export is running does nothing, so the option list is never
        // rebuilt under a running export.
        if (IsExportingClassRecordGradesheets)
        {
            return;
        }

        var templatePath = GetClassRecordGradesheetTemplatePath();
        if (!File.Exists(templatePath))
        {
            AppMessageBox.Show(
                "The Class Record gradesheet template was not found. Please reinstall CyreDor or restore Templates\\ClassRecord_Gradesheet_Template.xlsx beside the app.",
                "Template Missing",
                MessageBoxImage.Warning);
            return;
        }

        // This runs before the options are rebuilt, so the learner counts computed by the refresh
        // come after this capture of the selected tab.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);
        // The refresh also reselects the first option, so whatever was chosen in an earlier
        // session of the popup is dropped.
        RefreshClassRecordGradesheetExportOptions();
        IsClassRecordGradesheetExportPopupOpen = true;
    }

    [RelayCommand]
    private void CloseClassRecordGradesheetExportPopup()
    {
        // While workbooks are being written the popup cannot be dismissed. It closes only after a
        // successful export sets the open flag to false.
        if (IsExportingClassRecordGradesheets)
        {
            return;
        }

        IsClassRecordGradesheetExportPopupOpen = false;
    }

    [RelayCommand]
    private void SelectClassRecordGradesheetExportOption(ClassRecordGradesheetExportOption? option)
    {
        // A null parameter leaves the current selection unchanged instead of clearing it.
        if (option is null)
        {
            return;
        }

        SelectedClassRecordGradesheetExportOption = option;
    }

    [RelayCommand]
    private async Task ExportSelectedClassRecordGradesheets()
    {
        // This guard covers re-invocation while workbooks are being written. The flag itself is
        // set only further down, after the dialogs have returned.
        if (IsExportingClassRecordGradesheets)
        {
            return;
        }

        var option = SelectedClassRecordGradesheetExportOption;
        if (option is null)
        {
            AppMessageBox.Show(
                "Please choose a class before exporting gradesheets.",
                "Choose Class",
                MessageBoxImage.Information);
            return;
        }

        // The template is checked again at export time, so a template removed after the popup
        // opened still stops the export before any dialog appears.
        var templatePath = GetClassRecordGradesheetTemplatePath();
        if (!File.Exists(templatePath))
        {
            AppMessageBox.Show(
                "The Class Record gradesheet template was not found. Please reinstall CyreDor or restore Templates\\ClassRecord_Gradesheet_Template.xlsx beside the app.",
                "Template Missing",
                MessageBoxImage.Warning);
            return;
        }

        // State is captured again so that the learner lists read below reflect edits made while
        // the popup was open.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);

        // The summary option is built with an empty index list, so it has to branch off here,
        // before the empty-index check below would reject it.
        if (option.IsTwoSubjectSummary)
        {
            await ExportClassRecordGradesheetSummarySelection(templatePath).ConfigureAwait(true);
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

        // Out-of-range and duplicate indices are dropped, and so are classes with no learners. For
        // example, indices [0, 2, 2, 5] with three configured entries and class 2 empty leave only
        // class 0.
        var selectedClasses = option.ClassIndices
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

        // The wording depends on whether the option covered every class or a single tab.
        if (selectedClasses.Count == 0)
        {
            AppMessageBox.Show(
                option.IsAllClasses
                    ? "Please upload names in at least one class tab before exporting gradesheets."
                    : "Please upload names for this class tab before exporting the gradesheet.",
                "No Students Available",
                MessageBoxImage.Warning);
            return;
        }

        IReadOnlyList<ClassRecordGradesheetWorkbookTarget> targets;
        if (option.IsAllClasses)
        {
            // With All Classes the user picks one folder, and each class gets its own workbook
            // inside it.
            var folderDialog = new OpenFolderDialog
            {
                Title = "Choose Folder for Class Record Gradesheets",
                Multiselect = false
            };

            if (folderDialog.ShowDialog() != true)
            {
                return;
            }

            // The set is case-insensitive to match Windows paths. It is passed to
            // GetUniqueOutputPath and grows after each pick, so later classes see the paths
            // already handed to earlier ones even though no file exists yet.
            var reservedOutputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            targets = selectedClasses
                .Select(item =>
                {
                    var outputPath = GetUniqueOutputPath(
                        folderDialog.FolderName,
                        BuildClassRecordGradesheetWorkbookFileName(item.Entry),
                        reservedOutputPaths);
                    reservedOutputPaths.Add(outputPath);
                    return new ClassRecordGradesheetWorkbookTarget(item.Entry, item.Students, outputPath);
                })
                .ToList();
        }
        else
        {
            // For a single-class option the filtered list holds at most that one class, and the
            // earlier count check guarantees it is not empty.
            var selected = selectedClasses[0];
            var classLabel = BuildClassRecordExportClassLabel(selected.Entry);
            var saveDialog = new SaveFileDialog
            {
                Title = "Export " + classLabel + " Gradesheet",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = BuildClassRecordGradesheetWorkbookFileName(selected.Entry)
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // The extension helper runs on the dialog result as well, so the target path that is
            // written always goes through it.
            targets = new[] { new ClassRecordGradesheetWorkbookTarget(selected.Entry, selected.Students, EnsureExcelFileExtension(saveDialog.FileName)) };
        }

        // The profile is resolved on the UI thread before Task.Run. It falls back to an empty
        // context when the provider is unset or returns null.
        var profile = ClassRecordExportProfileContextProvider?.Invoke() ?? CreateEmptyClassRecordExportProfileContext();
        // The busy flag is raised only after every dialog has been confirmed, so cancelling a
        // dialog never leaves it set.
        IsExportingClassRecordGradesheets = true;
        try
        {
            // Workbooks are written one after another on the thread pool. An exception stops the
            // loop, but files already written stay on disk. ConfigureAwait(true) resumes on the UI
            // thread, where the popup flag and the message box are touched.
            await Task.Run(() =>
            {
                foreach (var target in targets)
                {
                    ExportClassRecordGradesheetWorkbook(templatePath, target.OutputPath, target.Students, target.ClassEntry, profile);
                }
            }).ConfigureAwait(true);

            IsClassRecordGradesheetExportPopupOpen = false;
            // Every requested index that produced no target is counted as skipped. For example,
            // All Classes with 4 indices where one class has no learners gives 3 targets and
            // reports 1 skipped.
            var skippedClassCount = option.ClassIndices.Count - targets.Count;
            var message = targets.Count == 1
                ? "Gradesheet exported successfully using the Class Record gradesheet template."
                : $"{targets.Count} gradesheet workbooks exported successfully using the Class Record gradesheet template.";
            if (skippedClassCount > 0)
            {
                message += $" {skippedClassCount} class(es) with no uploaded learners were skipped.";
            }

            // Only the first output path goes to the message box, even when several workbooks were
            // written.
            AppMessageBox.Show(
                message,
                "Gradesheets Exported",
                MessageBoxImage.Information,
                targets[0].OutputPath);
        }
        catch (UnauthorizedAccessException)
        {
            // UnauthorizedAccessException is not an IOException, so permission failures land here
            // and not in the file-in-use branch below.
            AppMessageBox.Show(
                "CyreDor could not write to the selected folder. Please choose a folder where you have permission to save files.",
                "Export Permission Needed",
                MessageBoxImage.Warning);
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The Excel file is currently open or locked by another app. Please close the workbook, then try exporting the gradesheets again.",
                "Excel File In Use",
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "Unable to export the gradesheets: " + ex.Message,
                "Export Failed",
                MessageBoxImage.Error);
        }
        finally
        {
            // The flag is cleared on success, on each handled failure and on exceptions alike,
            // which re-enables closing and exporting.
            IsExportingClassRecordGradesheets = false;
        }
    }

    private async Task ExportClassRecordGradesheetSummarySelection(string templatePath)
    {
        // A null choice, or one whose index no longer fits ConfiguredClassRecordEntries, resolves
        // to null and takes the prompt below.
        var firstSelection = ResolveClassRecordGradesheetSubjectSelection(SelectedClassRecordGradesheetSummarySubject1);
        var secondSelection = ResolveClassRecordGradesheetSubjectSelection(SelectedClassRecordGradesheetSummarySubject2);

        if (firstSelection is null || secondSelection is null)
        {
            AppMessageBox.Show(
                "Please choose two subject tabs before exporting the summary gradesheet.",
                "Choose Subjects",
                MessageBoxImage.Information);
            return;
        }

        // The two tabs are compared by class index, not by subject name, so two tabs that share a
        // subject name are still allowed.
        if (firstSelection.ClassIndex == secondSelection.ClassIndex)
        {
            AppMessageBox.Show(
                "Please choose two different subject tabs for the summary gradesheet.",
                "Choose Different Subjects",
                MessageBoxImage.Information);
            return;
        }

        // A null name is treated as empty, and the trimmed form is what is used for the dialog
        // title, the file name and the workbook.
        var subjectName = (ClassRecordGradesheetSummarySubjectName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(subjectName))
        {
            AppMessageBox.Show(
                "Please enter the subject name to show in the summary gradesheet.",
                "Subject Name Required",
                MessageBoxImage.Information);
            return;
        }

        // Rows are built from both tabs before any dialog appears. This check only fails when both
        // tabs have no learners.
        var summaryRows = CreateClassRecordGradesheetSummaryRows(firstSelection.Students, secondSelection.Students);
        if (summaryRows.Count == 0)
        {
            AppMessageBox.Show(
                "Please upload names in at least one selected subject tab before exporting the summary gradesheet.",
                "No Students Available",
                MessageBoxImage.Warning);
            return;
        }

        var summaryEntry = CreateClassRecordGradesheetSummaryEntry(subjectName, firstSelection.Entry, secondSelection.Entry);
        var saveDialog = new SaveFileDialog
        {
            Title = "Export " + subjectName + " Summary Gradesheet",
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

        var outputPath = EnsureExcelFileExtension(saveDialog.FileName);
        // This uses the same fallback as the per-class export: an empty profile context when no
        // provider result is available.
        var profile = ClassRecordExportProfileContextProvider?.Invoke() ?? CreateEmptyClassRecordExportProfileContext();
        IsExportingClassRecordGradesheets = true;
        try
        {
            // A single summary workbook is written off the UI thread, and ConfigureAwait(true)
            // returns to the UI thread for the popup flag and the message.
            await Task.Run(() =>
            {
                ExportClassRecordGradesheetSummaryWorkbook(templatePath, outputPath, summaryRows, summaryEntry, profile);
            }).ConfigureAwait(true);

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
                "Unable to export the summary gradesheet: " + ex.Message,
                "Export Failed",
                MessageBoxImage.Error);
        }
        finally
        {
            // The busy flag is cleared here as well, because the calling command returns right
            // after awaiting this method.
            IsExportingClassRecordGradesheets = false;
        }
    }

    private void RefreshClassRecordGradesheetExportOptions()
    {
        ClassRecordGradesheetExportOptions.Clear();

        // Each class is paired with its position in ConfiguredClassRecordEntries. That position is
        // the index every option and choice carries back to the export code.
        var classOptions = ConfiguredClassRecordEntries
            .Select((entry, index) => new
            {
                Entry = entry,
                Index = index,
                LearnerCount = GetClassRecordStudentsForPicker(index).Count
            })
            .ToList();

        // A summary choice shows the subject name when one is set and falls back to the class
        // label when it is blank.
        var summaryChoices = classOptions
            .Select(item => new ClassRecordGradesheetSubjectChoice(
                item.Index,
                BuildClassRecordExportClassLabel(item.Entry),
                string.IsNullOrWhiteSpace(item.Entry.SubjectName)
                    ? BuildClassRecordExportClassLabel(item.Entry)
                    : item.Entry.SubjectName.Trim(),
                $"{item.LearnerCount} learner(s)",
                item.LearnerCount))
            .ToList();

        // Summary choices are rebuilt before the option list, so the two subject pickers are
        // already valid when an option gets selected.
        RefreshClassRecordGradesheetSummarySubjectChoices(summaryChoices);

        // The combined options appear only with two or more classes. With one class, the list
        // holds just that class's own option.
        if (classOptions.Count > 1)
        {
            ClassRecordGradesheetExportOptions.Add(new ClassRecordGradesheetExportOption(
                "All Classes",
                "Export one Excel gradesheet workbook per class.",
                true,
                classOptions.Select(item => item.Index).ToList(),
                false));

            ClassRecordGradesheetExportOptions.Add(new ClassRecordGradesheetExportOption(
                "Two-Subject Summary",
                "Average the Term 1, Term 2, and Term 3 final grades from two selected subject tabs.",
                false,
                Array.Empty<int>(),
                true));
        }

        // Per-class options always come after the combined ones, in configuration order.
        foreach (var item in classOptions)
        {
            var classLabel = BuildClassRecordExportClassLabel(item.Entry);
            ClassRecordGradesheetExportOptions.Add(new ClassRecordGradesheetExportOption(
                classLabel,
                $"{item.LearnerCount} learner(s)",
                false,
                new[] { item.Index },
                false));
        }

        // This picks All Classes when there are several classes and the only class otherwise. It
        // is null when no class is configured.
        SelectedClassRecordGradesheetExportOption = ClassRecordGradesheetExportOptions.FirstOrDefault();
    }

    private void RefreshClassRecordGradesheetSummarySubjectChoices(IReadOnlyList<ClassRecordGradesheetSubjectChoice> choices)
    {
        // The indices are read before the collection is rebuilt. The new choice objects are then
        // matched by ClassIndex rather than by reference.
        var preferredFirstIndex = SelectedClassRecordGradesheetSummarySubject1?.ClassIndex;
        var preferredSecondIndex = SelectedClassRecordGradesheetSummarySubject2?.ClassIndex;

        ClassRecordGradesheetSummarySubjectChoices.Clear();
        foreach (var choice in choices)
        {
            ClassRecordGradesheetSummarySubjectChoices.Add(choice);
        }

        // Selections are settled first, because the default subject name is derived from them.
        EnsureClassRecordGradesheetSummarySelections(preferredFirstIndex, preferredSecondIndex);
        RefreshClassRecordGradesheetSummarySubjectNameDefault();
    }

    private void EnsureClassRecordGradesheetSummarySelections(int? preferredFirstIndex = null, int? preferredSecondIndex = null)
    {
        // With no choices, both selections are cleared, so the summary export then reports that
        // two tabs must be chosen.
        if (ClassRecordGradesheetSummarySubjectChoices.Count == 0)
        {
            SelectedClassRecordGradesheetSummarySubject1 = null;
            SelectedClassRecordGradesheetSummarySubject2 = null;
            return;
        }

        var selectedFirst = SelectedClassRecordGradesheetSummarySubject1;
        // Subject 1 takes the preferred index first, then the current selection's index, then the
        // first choice.
        var first = ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice => choice.ClassIndex == preferredFirstIndex)
            ?? (selectedFirst is null
                ? null
                : ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice => choice.ClassIndex == selectedFirst.ClassIndex))
            ?? ClassRecordGradesheetSummarySubjectChoices[0];

        var selectedSecond = SelectedClassRecordGradesheetSummarySubject2;
        // Subject 2 follows the same order but must differ from subject 1, and then falls back to
        // any other choice. For example, with choices 0, 1 and 2 where both preferences are 1,
        // subject 1 becomes 1 and subject 2 falls through to 0. With only one choice, subject 2 is
        // null.
        var second = ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice => choice.ClassIndex == preferredSecondIndex && choice.ClassIndex != first.ClassIndex)
            ?? (selectedSecond is null
                ? null
                : ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice => choice.ClassIndex == selectedSecond.ClassIndex && choice.ClassIndex != first.ClassIndex))
            ?? ClassRecordGradesheetSummarySubjectChoices.FirstOrDefault(choice => choice.ClassIndex != first.ClassIndex);

        SelectedClassRecordGradesheetSummarySubject1 = first;
        SelectedClassRecordGradesheetSummarySubject2 = second;
    }

    private void RefreshClassRecordGradesheetSummarySubjectNameDefault()
    {
        var defaultName = BuildClassRecordGradesheetSummarySubjectName(SelectedClassRecordGradesheetSummarySubject1, SelectedClassRecordGradesheetSummarySubject2);
        // The name is replaced only when it is blank or still equals the last automatic value. So
        // "Math / Science" can become "Math / English" after a selection change, but a name the
        // user typed stays.
        if (string.IsNullOrWhiteSpace(ClassRecordGradesheetSummarySubjectName)
            || string.Equals(ClassRecordGradesheetSummarySubjectName.Trim(), _lastAutoClassRecordGradesheetSummarySubjectName, StringComparison.Ordinal))
        {
            ClassRecordGradesheetSummarySubjectName = defaultName;
        }

        // This is updated even when the user's name was kept, so the next refresh compares against
        // the newest automatic value.
        _lastAutoClassRecordGradesheetSummarySubjectName = defaultName;
    }

    private static string BuildClassRecordGradesheetSummarySubjectName(ClassRecordGradesheetSubjectChoice? first, ClassRecordGradesheetSubjectChoice? second)
    {
        // Names are deduplicated ignoring case. "Math" and "math" therefore count as one name and
        // give "Math Summary", while two different names give "Math / Science".
        var names = new[] { first?.SubjectName, second?.SubjectName }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return names.Count switch
        {
            >= 2 => names[0] + " / " + names[1],
            1 => names[0] + " Summary",
            _ => "Two-Subject Summary"
        };
    }

    private ClassRecordGradesheetSubjectSelection? ResolveClassRecordGradesheetSubjectSelection(ClassRecordGradesheetSubjectChoice? choice)
    {
        if (choice is null || choice.ClassIndex < 0 || choice.ClassIndex >= ConfiguredClassRecordEntries.Count)
        {
            return null;
        }

        return new ClassRecordGradesheetSubjectSelection(
            choice.ClassIndex,
            ConfiguredClassRecordEntries[choice.ClassIndex],
            GetClassRecordStudentsForPicker(choice.ClassIndex).ToList());
    }

    private IReadOnlyList<ClassRecordGradesheetSummaryStudentRow> CreateClassRecordGradesheetSummaryRows(
        IReadOnlyList<Student> firstSubjectStudents,
        IReadOnlyList<Student> secondSubjectStudents)
    {
        // Second-subject learners are indexed by match key, and learners with blank keys are
        // excluded so they never pair. When keys repeat, only the first learner with that key is
        // kept for pairing.
        var secondSubjectLookup = secondSubjectStudents
            .Select(student => new { Student = student, Key = GetClassRecordGradesheetStudentMatchKey(student) })
            .Where(item => !string.IsNullOrWhiteSpace(item.Key))
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Student, StringComparer.Ordinal);

        var matchedSecondSubjectKeys = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<ClassRecordGradesheetSummaryStudentRow>();

        // Each first-subject learner yields exactly one row, paired when a second-subject learner
        // has the same key. Two first-subject learners with one key both pair with that same
        // second-subject learner.
        foreach (var firstStudent in firstSubjectStudents)
        {
            var key = GetClassRecordGradesheetStudentMatchKey(firstStudent);
            secondSubjectLookup.TryGetValue(key, out var secondStudent);
            if (!string.IsNullOrWhiteSpace(key) && secondStudent is not null)
            {
                matchedSecondSubjectKeys.Add(key);
            }

            rows.Add(CreateClassRecordGradesheetSummaryRow(firstStudent, secondStudent));
        }

        // Second-subject learners whose key was matched are skipped, including later learners that
        // share a matched key. Others get a row on their own. For example, first [A, B] and second
        // [B, C] give rows A, B (paired) and C.
        foreach (var secondStudent in secondSubjectStudents)
        {
            var key = GetClassRecordGradesheetStudentMatchKey(secondStudent);
            if (!string.IsNullOrWhiteSpace(key) && matchedSecondSubjectKeys.Contains(key))
            {
                continue;
            }

            rows.Add(CreateClassRecordGradesheetSummaryRow(null, secondStudent));
        }

        return rows;
    }

    private ClassRecordGradesheetSummaryStudentRow CreateClassRecordGradesheetSummaryRow(Student? firstSubjectStudent, Student? secondSubjectStudent)
    {
        // Name and gender come from the first-subject learner when present. A row with neither
        // learner throws.
        var sourceStudent = firstSubjectStudent ?? secondSubjectStudent
            ?? throw new ArgumentException("At least one student is required.", nameof(secondSubjectStudent));

        // Quarter indices 0 to 2 cover the three terms, and each term passes the pair of grades to
        // AverageClassRecordGrades. A missing side contributes null.
        var averagedGrades = Enumerable.Range(0, 3)
            .Select(quarterIndex => AverageClassRecordGrades(new double?[]
            {
                GetClassRecordGradesheetTermGrade(firstSubjectStudent, quarterIndex),
                GetClassRecordGradesheetTermGrade(secondSubjectStudent, quarterIndex)
            }))
            .ToList();

        return new ClassRecordGradesheetSummaryStudentRow(
            GetClassRecordStudentDisplayName(sourceStudent),
            sourceStudent.IsFemale,
            averagedGrades);
    }

    private double? GetClassRecordGradesheetTermGrade(Student? student, int quarterIndex)
    {
        // A missing learner yields null for the term instead of a grade.
        if (student is null)
        {
            return null;
        }

        // The term's final grade is computed from the quarter prefix, the student's values for
        // that quarter and the additional points applied under that prefix.
        var prefix = GetClassRecordQuarterPrefix(quarterIndex);
        var values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
        var additionalPoints = GetAppliedClassRecordAdditionalGrade(student, prefix);
        return CalculateClassRecordFinalGrade(student, prefix, values, additionalPoints);
    }
}
