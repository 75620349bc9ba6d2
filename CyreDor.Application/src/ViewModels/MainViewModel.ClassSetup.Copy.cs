/*
 * Class setup and roster commands for the main view model. SaveClassSetup validates the setup and
 * closes its popup, then queues the heavier refresh on the WPF dispatcher. In class-record mode
 * that refresh works on the class entries; otherwise it works on the twenty subject names and the
 * quarter views. Class-record entries can be added or removed; removing a configured entry also
 * removes its indexed state and moves the tab selection. Students are added, deleted or edited
 * either in the advisory list (Students) or in the selected class record's collection, and each
 * change ends with a refresh and a roster-changed event.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
using CyreDor.Application.Services;
using CyreDor.Application.Collections;
using ClosedXML.Excel;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Copies the configured component weights into the header row of every quarter. When no
    /// percentages are configured, each slot is set to null, so old weights do not stay on the
    /// headers.
    /// </summary>
    private void ApplyClassRecordComponentPercentagesToHeaderRows()
    {
        var hasConfiguredPercentages = TryGetClassRecordComponentPercentages(
            out var writtenWorkPercentage,
            out var performanceTaskPercentage,
            out var initialAssessmentPercentage,
            out var quarterlyAssessmentPercentage);

        // The same three weights go to all four quarters, so no quarter has weights of its own.
        ApplyWsColumnPercentages(
            Q1HeaderExtra,
            hasConfiguredPercentages ? writtenWorkPercentage : null,
            hasConfiguredPercentages ? performanceTaskPercentage : null,
            hasConfiguredPercentages ? initialAssessmentPercentage : null);
        ApplyWsColumnPercentages(
            Q2HeaderExtra,
            hasConfiguredPercentages ? writtenWorkPercentage : null,
            hasConfiguredPercentages ? performanceTaskPercentage : null,
            hasConfiguredPercentages ? initialAssessmentPercentage : null);
        ApplyWsColumnPercentages(
            Q3HeaderExtra,
            hasConfiguredPercentages ? writtenWorkPercentage : null,
            hasConfiguredPercentages ? performanceTaskPercentage : null,
            hasConfiguredPercentages ? initialAssessmentPercentage : null);
        ApplyWsColumnPercentages(
            Q4HeaderExtra,
            hasConfiguredPercentages ? writtenWorkPercentage : null,
            hasConfiguredPercentages ? performanceTaskPercentage : null,
            hasConfiguredPercentages ? initialAssessmentPercentage : null);
    }

    /// <summary>
    /// Each weight is written rounded to two decimals with midpoints away from zero, and a null
    /// weight stays null. For example, 0.125 becomes 0.13, where banker's rounding would give 0.12.
    /// </summary>
    private static void ApplyWsColumnPercentages(
        ObservableCollection<double?> row,
        double? component1,
        double? component2,
        double? component3)
    {
        // This runs before the indexed writes below, which assume the row already has the
        // class-record layout.
        EnsureClassRecordValuesLayout(row);
        row[12] = component1 is null ? null : Math.Round(component1.Value, 2, MidpointRounding.AwayFromZero);
        row[ClassRecordTemplateAssessmentWsColumn] = component2 is null ? null : Math.Round(component2.Value, 2, MidpointRounding.AwayFromZero);
        row[ClassRecordLegacyComponentColumnCount] = component3 is null ? null : Math.Round(component3.Value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Nulls every slot but keeps the row's length, so later indexed writes still line up. An empty
    /// row is left as it is.
    /// </summary>
    private static void ClearClassRecordSupplementRow(ObservableCollection<double?> row)
    {
        for (var columnIndex = 0; columnIndex < row.Count; columnIndex++)
        {
            row[columnIndex] = null;
        }
    }

    /// <summary>
    /// An invalid setup shows its message and returns before anything changes, so the popup stays
    /// open for correction.
    /// </summary>
    [RelayCommand]
    private void SaveClassSetup()
    {
        if (!CanSaveClassSetup())
        {
            ShowInvalidClassSetupMessage();
            return;
        }

        // These two settings apply to both modes, so they come before the class-record branch
        // returns.
        ShouldPromptMaximizeAfterSetup = true;
        IsSetupPopupOpen = false;

        // Class-record mode returns after queuing its own refresh and never reaches the
        // subject-name handling below.
        if (IsClassRecordMode)
        {
            // Background priority queues this behind higher-priority dispatcher work such as input
            // and rendering, so the popup close is handled before the refresh starts.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                NormalizeClassRecordEntries();
                SyncLegacyClassRecordFields();
                RefreshConfiguredClassRecordEntries();
                OnPropertyChanged(nameof(ClassInfoLabel));
                OnPropertyChanged(nameof(PageSubtitle));
            }, DispatcherPriority.Background);
            return;
        }

        // A null section name becomes an empty string before trimming.
        SectionName = (SectionName ?? string.Empty).Trim();
        // Duplicates are checked on the names as they stand, before the normalization below is
        // applied.
        var duplicateSubjects = GetDuplicateSubjectNames();
        if (duplicateSubjects.Count > 0)
        {
            ShowDuplicateSubjectMessage(duplicateSubjects);
            return;
        }

        // Each of the twenty subject slots is normalized in place and written back through its
        // property.
        Subject1Name = NormalizeSubjectName(Subject1Name);
        Subject2Name = NormalizeSubjectName(Subject2Name);
        Subject3Name = NormalizeSubjectName(Subject3Name);
        Subject4Name = NormalizeSubjectName(Subject4Name);
        Subject5Name = NormalizeSubjectName(Subject5Name);
        Subject6Name = NormalizeSubjectName(Subject6Name);
        Subject7Name = NormalizeSubjectName(Subject7Name);
        Subject8Name = NormalizeSubjectName(Subject8Name);
        Subject9Name = NormalizeSubjectName(Subject9Name);
        Subject10Name = NormalizeSubjectName(Subject10Name);
        Subject11Name = NormalizeSubjectName(Subject11Name);
        Subject12Name = NormalizeSubjectName(Subject12Name);
        Subject13Name = NormalizeSubjectName(Subject13Name);
        Subject14Name = NormalizeSubjectName(Subject14Name);
        Subject15Name = NormalizeSubjectName(Subject15Name);
        Subject16Name = NormalizeSubjectName(Subject16Name);
        Subject17Name = NormalizeSubjectName(Subject17Name);
        Subject18Name = NormalizeSubjectName(Subject18Name);
        Subject19Name = NormalizeSubjectName(Subject19Name);
        Subject20Name = NormalizeSubjectName(Subject20Name);

        // The quarter views get the new setup first; the label, visible subject count, sort
        // options and deletable-subject list are then derived from it. The upload hint shows only
        // while no names have been uploaded.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ApplyClassSetupToQuarterViews();
            OnPropertyChanged(nameof(ClassInfoLabel));
            EnsureVisibleSubjectCountMatchesFilledSubjects();
            UpdateSortCriteriaOptions();
            RefreshDeletableSubjectOptions();
            ShowUploadNamesHint = !HasUploadedNames;
        }, DispatcherPriority.Background);
    }

    [RelayCommand]
    private void AddAnotherClass()
    {
        // The guard returns quietly when the limit is reached; no message is shown.
        if (!CanAddMoreClasses)
        {
            return;
        }

        ClassRecordEntries.Add(new ClassRecordEntry());
    }

    /// <summary>
    /// A null entry, or one not in ClassRecordEntries, is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveClassRecordEntry(ClassRecordEntry? entry)
    {
        if (entry is null || !ClassRecordEntries.Contains(entry))
        {
            return;
        }

        // An index of -1 means the entry was never configured. Only its setup panel is then
        // removed; no tab, indexed state or selection is touched.
        var configuredEntryIndex = ConfiguredClassRecordEntries.IndexOf(entry);
        var hasConfiguredClassRecordState = configuredEntryIndex >= 0;
        if (!ConfirmRemoveClassRecordEntry(entry, hasConfiguredClassRecordState))
        {
            return;
        }

        // A selection of -1 is treated as 0 so the index arithmetic below stays non-negative.
        var removedSelectedIndex = Math.Max(0, SelectedClassRecordIndex);
        var configuredEntryCountBeforeRemoval = ConfiguredClassRecordEntries.Count;
        // The new selection is computed from the counts before removal, because the configured
        // list shrinks afterward.
        var selectedIndexAfterRemoval = configuredEntryIndex >= 0
            ? GetSelectedClassRecordIndexAfterRemoval(removedSelectedIndex, configuredEntryIndex, configuredEntryCountBeforeRemoval)
            : removedSelectedIndex;
        if (configuredEntryIndex >= 0)
        {
            // The open tab's runtime state is captured under the old index before the indexed
            // state is removed, so unsaved edits are stored before indices shift.
            CaptureClassRecordRuntimeState(removedSelectedIndex);
            RemoveClassRecordIndexedState(configuredEntryIndex);
            // The highest valid index after removal is the old count minus one, clamped to 0. For
            // example, removing from three configured entries allows indices 0 to 1; removing the
            // only one allows 0.
            PrepareClassRecordSelectionForRemoval(selectedIndexAfterRemoval, Math.Max(0, configuredEntryCountBeforeRemoval - 1));
        }

        // The legacy fields are synced right after removal so they reflect the shortened list.
        ClassRecordEntries.Remove(entry);
        SyncLegacyClassRecordFields();

        // Runs after removal, which may have emptied the entry list, and before the configured
        // entries are rebuilt from it.
        EnsureClassRecordEntryRow();
        RefreshConfiguredClassRecordEntries();

        // Selection, roster flags and the analysis rows only change when a configured tab was
        // actually removed.
        if (configuredEntryIndex >= 0)
        {
            RestoreClassRecordSelectionAfterRemoval(selectedIndexAfterRemoval);
            OnPropertyChanged(nameof(HasAnyClassRecordStudentNames));
            if (IsTestResultAnalysisPopupOpen)
            {
                RefreshTestResultAnalysisTopRows();
            }

            ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        }
        OnPropertyChanged(nameof(ClassInfoLabel));
        OnPropertyChanged(nameof(PageSubtitle));
        OnPropertyChanged(nameof(EditClassRecordComponentsTargetText));
        OnPropertyChanged(nameof(CanAddMoreClasses));
    }

    private static bool ConfirmRemoveClassRecordEntry(ClassRecordEntry entry, bool hasConfiguredClassRecordState)
    {
        // A blank dropdown label falls back to a generic phrase, so the prompt never shows an
        // empty name.
        var entryLabel = string.IsNullOrWhiteSpace(entry.ClassRecordDropdownLabel)
            ? "this class setup panel"
            : entry.ClassRecordDropdownLabel.Trim();
        // The stronger warning about losing the tab and saved data appears only for configured
        // entries.
        var message = hasConfiguredClassRecordState
            ? $"Delete {entryLabel} from Class Setup? This will also remove its Class Record tab and saved class data."
            : $"Delete {entryLabel} from Class Setup?";

        // The choice returned here decides whether removal goes ahead.
        return AppMessageBox.ShowChoice(
            message,
            "Delete Class",
            "Delete Class",
            "Cancel",
            System.Windows.MessageBoxImage.Warning);
    }


    [RelayCommand]
    private void OpenSortPopup()
    {
        // Sort options are rebuilt before the preview, so the preview uses current criteria.
        UpdateSortCriteriaOptions();
        RefreshSortPreview();
        IsSortPopupOpen = true;
    }

    [RelayCommand]
    private void OpenSettingsPopup()
    {
        RefreshDeletableSubjectOptions();
        // The factory-reset prompt is reset on both open and close, so a half-finished
        // confirmation never carries over.
        ResetFactoryResetPrompt();
        OnPropertyChanged(nameof(SettingsRemarksTitle));
        OnPropertyChanged(nameof(SettingsRemarksDescription));
        IsSettingsPopupOpen = true;
    }

    [RelayCommand]
    private void CloseSettingsPopup()
    {
        ResetFactoryResetPrompt();
        IsSettingsPopupOpen = false;
    }

    /// <summary>
    /// Works in two steps: the first press enters selection mode, and the second opens the edit
    /// popup for the selected rows.
    /// </summary>
    [RelayCommand]
    private void ToggleEditMode()
    {
        if (!IsEditModeActive)
        {
            IsEditModeActive = true;
            return;
        }

        OpenEditStudentPopupFromSelection();
    }

    [RelayCommand]
    private void ToggleClassAdvisoryEditMode()
    {
        if (!IsClassAdvisoryEditMode)
        {
            IsClassAdvisoryEditMode = true;
            return;
        }

        // Edit mode is left only if the popup really opened. When zero or several students are
        // selected, the mode stays on so the selection can be corrected.
        OpenEditSelectedStudentsFromAdvisory();
        if (IsEditStudentPopupOpen)
        {
            IsClassAdvisoryEditMode = false;
        }
    }

    [RelayCommand]
    private void CancelClassAdvisoryEditMode()
    {
        IsClassAdvisoryEditMode = false;
    }

    [RelayCommand]
    private void OpenClassAdvisoryAddStudentPopup()
    {
        // The form is cleared on both open and close, so stale input never reappears.
        ResetClassAdvisoryAddStudentForm();
        IsClassAdvisoryEditMode = false;
        IsClassAdvisoryAddStudentPopupOpen = true;
    }

    [RelayCommand]
    private void CloseClassAdvisoryAddStudentPopup()
    {
        IsClassAdvisoryAddStudentPopupOpen = false;
        ResetClassAdvisoryAddStudentForm();
    }

    [RelayCommand]
    private void SaveClassAdvisoryNewStudent()
    {
        // Names are uppercased and the middle initial normalized before validation and the
        // duplicate check. A null gender becomes an empty string.
        var lastName = ToStudentNameUpperCase(ClassAdvisoryNewLastName);
        var firstName = ToStudentNameUpperCase(ClassAdvisoryNewFirstName);
        var middleInitial = NormalizeMiddleInitial(ClassAdvisoryNewMiddleInitial);
        var gender = (ClassAdvisoryNewGender ?? string.Empty).Trim();

        // Last and first name are checked before gender, so a student missing both sees only the
        // name message.
        if (string.IsNullOrWhiteSpace(lastName) || string.IsNullOrWhiteSpace(firstName))
        {
            AppMessageBox.Show(
                "Please enter the student's last name and first name before saving.",
                "Incomplete Student Details",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(gender))
        {
            AppMessageBox.Show(
                "Please select the student's gender.",
                "Incomplete Student Details",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // A student counts as a duplicate when the full display name matches, or when last name,
        // first name and middle initial all match (&& binds tighter than ||). Comparisons ignore
        // case under the current culture. Trailing periods are stripped from the existing initial,
        // so "P." matches "P".
        var displayName = BuildStudentDisplayName(lastName, firstName, middleInitial);
        var duplicateExists = Students.Any(student =>
            string.Equals(student.Name?.Trim(), displayName, StringComparison.CurrentCultureIgnoreCase) ||
            string.Equals(student.LastName?.Trim(), lastName, StringComparison.CurrentCultureIgnoreCase) &&
            string.Equals(student.FirstName?.Trim(), firstName, StringComparison.CurrentCultureIgnoreCase) &&
            string.Equals(student.MiddleInitial?.Trim().TrimEnd('.'), middleInitial, StringComparison.CurrentCultureIgnoreCase));

        if (duplicateExists)
        {
            AppMessageBox.Show(
                $"{displayName} is already in the class advisory list.",
                "Duplicate Student",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Only "Female", in any case, sets IsFemale; any other gender value is stored as male.
        // Each quarter gets an extra-values row of 39 null slots.
        var newStudent = new Student
        {
            Name = displayName,
            LastName = lastName,
            FirstName = firstName,
            MiddleInitial = middleInitial,
            IsFemale = string.Equals(gender, "Female", StringComparison.OrdinalIgnoreCase),
            Q1 = [],
            Q2 = [],
            Q3 = [],
            Q4 = [],
            Q1Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
            Q2Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
            Q3Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
            Q4Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39))
        };

        // The student is added, names are marked uploaded, and the list is sorted, all before the
        // state is saved and views refreshed. That way the saved order matches the displayed
        // order.
        Students.Add(newStudent);
        HasUploadedNames = true;
        ReorderStudentsAlphabetically();
        ApplyNamesUploadStateToQuarterViews();
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();

        IsClassAdvisoryAddStudentPopupOpen = false;
        ResetClassAdvisoryAddStudentForm();
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        AppMessageBox.Show(
            $"{displayName} added successfully.",
            "Student Added",
            System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private void DeleteSelectedClassAdvisoryStudent()
    {
        // Rows without a source student are skipped, since nothing could be deleted for them.
        var selectedRows = AdvisoryStudentRows
            .Where(row => row.IsSelected && row.SourceStudent is not null)
            .ToList();

        if (selectedRows.Count == 0)
        {
            AppMessageBox.Show(
                "Please select at least one student before deleting.",
                "No Student Selected",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Distinct collapses several rows that point to the same student, so the count in the
        // prompt and the removals are per student.
        var uniqueStudents = selectedRows
            .Select(row => row.SourceStudent!)
            .Distinct()
            .ToList();
        var primaryStudent = uniqueStudents[0];
        // A blank stored name falls back to the first selected row's first and last name.
        var displayName = string.IsNullOrWhiteSpace(primaryStudent.Name)
            ? $"{selectedRows[0].FirstName} {selectedRows[0].LastName}".Trim()
            : primaryStudent.Name.Trim();

        var confirmed = AppMessageBox.ShowChoice(
            uniqueStudents.Count == 1
                ? $"Delete {displayName} from the Official List?"
                : $"Delete the {uniqueStudents.Count} selected students from the Official List?",
            uniqueStudents.Count == 1 ? "Confirm Delete" : "Confirm Bulk Delete",
            "Delete",
            "Cancel",
            System.Windows.MessageBoxImage.Warning);

        if (!confirmed)
        {
            return;
        }

        // Only the advisory Students collection changes here; the state is then saved and views
        // refreshed once for the whole batch.
        foreach (var student in uniqueStudents)
        {
            Students.Remove(student);
        }

        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
        IsClassAdvisoryEditMode = false;
        // Leaving edit mode and clearing the selection keep deleted rows from staying selected.
        ClearEditSelection();
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);

        AppMessageBox.Show(
            uniqueStudents.Count == 1
                ? $"{displayName} was deleted successfully."
                : $"{uniqueStudents.Count} students were deleted successfully.",
            uniqueStudents.Count == 1 ? "Student Deleted" : "Students Deleted",
            System.Windows.MessageBoxImage.Information);
    }

    private void OpenEditSelectedStudentsFromAdvisory()
    {
        var selectedRows = AdvisoryStudentRows
            .Where(row => row.IsSelected && row.SourceStudent is not null)
            .ToList();

        OpenEditSelectedStudentRows(selectedRows);
    }

    public void OpenEditSelectedStudentRows(IEnumerable<ClassAdvisoryStudentRow> selectedRows)
    {
        // Rows without a source student are ignored. Exactly one student must remain, or a warning
        // is shown and nothing changes.
        var rowsWithStudents = selectedRows.Where(row => row.SourceStudent is not null).ToList();

        if (rowsWithStudents.Count == 0)
        {
            AppMessageBox.Show(
                "Please select one student before clicking Edit.",
                "No Student Selected",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (rowsWithStudents.Count > 1)
        {
            AppMessageBox.Show(
                "Please select only one student to edit.",
                "Select One Student",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Grade criteria are rebuilt from the configured subjects so the popup offers only current
        // subjects.
        EditGradeCriteriaOptions.Clear();
        foreach (var subjectName in GetConfiguredSubjectNames())
        {
            EditGradeCriteriaOptions.Add(subjectName);
        }

        SelectedEditStudentNames.Clear();
        _selectedEditStudents.Clear();
        // Each row is deselected as it is copied, so the grid selection is cleared once the popup
        // opens.
        foreach (var row in rowsWithStudents)
        {
            var displayName = (row.SourceStudent?.Name ?? string.Empty).Trim();
            SelectedEditStudentNames.Add(displayName);
            _selectedEditStudents.Add(row.SourceStudent!);
            row.IsSelected = false;
        }

        EditStudentName = rowsWithStudents.Count == 1
            ? (rowsWithStudents[0].SourceStudent?.Name ?? string.Empty).Trim()
            : string.Empty;
        // Gender shows "Female" only when the student's IsFemale is true; otherwise "Male".
        SelectedEditStudentGender = rowsWithStudents.Count == 1 && rowsWithStudents[0].SourceStudent?.IsFemale == true
            ? "Female"
            : "Male";
        SelectedEditGradeCriterion = EditGradeCriteriaOptions.FirstOrDefault() ?? string.Empty;
        EditGradeValue = string.Empty;
        // The normalized status decides which of the two status flags start checked; any other
        // status leaves both unchecked.
        var editedStudentStatus = rowsWithStudents.Count == 1
            ? NormalizeStudentStatus(_selectedEditStudents[0].Status)
            : string.Empty;
        IsTransferredOutSelected = string.Equals(editedStudentStatus, "TRANSFERRED OUT", StringComparison.OrdinalIgnoreCase);
        IsDroppedOutSelected = string.Equals(editedStudentStatus, "DROPPED OUT", StringComparison.OrdinalIgnoreCase);
        // Edit mode is switched off before the popup opens, so the next toggle starts selection
        // over.
        IsEditModeActive = false;
        IsEditStudentPopupOpen = true;
        OnPropertyChanged(nameof(CanEditSelectedStudentName));
    }

    public void AddStudentToSelectedClassRecord(string lastName, string firstName, string middleInitial, string gender)
    {
        var normalizedLastName = ToStudentNameUpperCase(lastName);
        var normalizedFirstName = ToStudentNameUpperCase(firstName);
        var normalizedMiddleInitial = NormalizeMiddleInitial(middleInitial);
        var displayName = BuildStudentDisplayName(normalizedLastName, normalizedFirstName, normalizedMiddleInitial);
        // Works on the selected class tab's collection, which is created if missing. Duplicates
        // are therefore checked within that tab only, using the same name-or-parts rule as the
        // advisory add.
        var targetStudents = GetOrCreateClassRecordStudentsCollection(SelectedClassRecordIndex);
        var duplicateExists = targetStudents.Any(student =>
            string.Equals(student.Name?.Trim(), displayName, StringComparison.CurrentCultureIgnoreCase) ||
            string.Equals(student.LastName?.Trim(), normalizedLastName, StringComparison.CurrentCultureIgnoreCase) &&
            string.Equals(student.FirstName?.Trim(), normalizedFirstName, StringComparison.CurrentCultureIgnoreCase) &&
            string.Equals(student.MiddleInitial?.Trim().TrimEnd('.'), normalizedMiddleInitial, StringComparison.CurrentCultureIgnoreCase));

        if (duplicateExists)
        {
            AppMessageBox.Show(
                $"{displayName} is already in this class tab.",
                "Duplicate Student",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // This student gets no fixed-size extra rows; EnsureClassRecordQuarterCapacity sizes its
        // quarter data instead.
        var newStudent = new Student
        {
            Name = displayName,
            LastName = normalizedLastName,
            FirstName = normalizedFirstName,
            MiddleInitial = normalizedMiddleInitial,
            IsFemale = string.Equals(gender, "Female", StringComparison.OrdinalIgnoreCase),
            Q1 = [],
            Q2 = [],
            Q3 = [],
            Q4 = []
        };
        EnsureClassRecordQuarterCapacity(newStudent);

        // The tab's list is rebuilt in sorted order with the new student included and replaced in
        // one ReplaceRange call.
        var orderedStudents = SortStudentsAlphabetically(targetStudents.Concat([newStudent])).ToList();
        targetStudents.ReplaceRange(orderedStudents);

        RefreshCurrentClassRecordStudents();
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);

        AppMessageBox.Show(
            $"{displayName} added successfully.",
            "Student Added",
            System.Windows.MessageBoxImage.Information);
    }

    public bool RemoveStudentsFromSelectedClassRecord(IEnumerable<ClassAdvisoryStudentRow> selectedRows)
    {
        // Only students in the selected tab's collection are removed; selected rows from elsewhere
        // are filtered out.
        var targetStudents = GetOrCreateClassRecordStudentsCollection(SelectedClassRecordIndex);

        var studentsToRemove = selectedRows
            .Where(row => row.SourceStudent is not null)
            .Select(row => row.SourceStudent!)
            .Where(targetStudents.Contains)
            .Distinct()
            .ToList();

        // Returns false when nothing is removed, whether no student matched or the prompt was
        // cancelled, and true only after a removal.
        if (studentsToRemove.Count == 0)
        {
            AppMessageBox.Show(
                "Please select one student before removing.",
                "No Student Selected",
                System.Windows.MessageBoxImage.Warning);
            return false;
        }

        var displayName = GetClassRecordStudentDisplayName(studentsToRemove[0]);
        var confirmed = AppMessageBox.ShowChoice(
            studentsToRemove.Count == 1
                ? $"Remove {displayName} from this class tab?"
                : $"Remove the {studentsToRemove.Count} selected students from this class tab?",
            studentsToRemove.Count == 1 ? "Confirm Remove" : "Confirm Bulk Remove",
            "Remove",
            "Cancel",
            System.Windows.MessageBoxImage.Warning);

        if (!confirmed)
        {
            return false;
        }

        foreach (var student in studentsToRemove)
        {
            targetStudents.Remove(student);
        }

        // The state is saved and all views refreshed before the tab's own student list, so the tab
        // reflects the saved roster.
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
        RefreshCurrentClassRecordStudents();
        OnPropertyChanged(nameof(HasAnyClassRecordStudentNames));
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);

        AppMessageBox.Show(
            studentsToRemove.Count == 1
                ? $"{displayName} was removed successfully."
                : $"{studentsToRemove.Count} students were removed successfully.",
            studentsToRemove.Count == 1 ? "Student Removed" : "Students Removed",
            System.Windows.MessageBoxImage.Information);
        return true;
    }

    [RelayCommand]
    private void CancelEditMode()
    {
        // Leaving edit mode also clears the row selections in the quarter views.
        IsEditModeActive = false;
        ClearQuarterSelections();
    }

    [RelayCommand]
    private void OpenAddStudentPopup()
    {
        NewStudentName = string.Empty;
        // The gender defaults to the first option both when the popup opens and when it closes.
        SelectedNewStudentGender = StudentGenderOptions[0];
        IsAddStudentPopupOpen = true;
    }

    [RelayCommand]
    private void CloseAddStudentPopup()
    {
        IsAddStudentPopupOpen = false;
        NewStudentName = string.Empty;
        SelectedNewStudentGender = StudentGenderOptions[0];
    }

    [RelayCommand]
    private void SaveAddedStudent()
    {
        // The single name field is uppercased and stored as the whole Name; last and first name
        // stay unset. A blank name stops the add.
        var normalizedName = ToStudentNameUpperCase(NewStudentName);
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            AppMessageBox.Show(
                "Please enter the student name before adding a student.",
                "Incomplete Student Details",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var newStudent = new Student
        {
            Name = normalizedName,
            IsFemale = string.Equals(SelectedNewStudentGender, "Female", StringComparison.OrdinalIgnoreCase),
            Q1 = [],
            Q2 = [],
            Q3 = [],
            Q4 = [],
            Q1Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
            Q2Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
            Q3Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
            Q4Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39))
        };

        // The list is sorted right after adding, so the new student appears in alphabetical
        // position.
        Students.Add(newStudent);
        ReorderStudentsAlphabetically();
        RefreshAllQuarterViews();
        IsAddStudentPopupOpen = false;
        NewStudentName = string.Empty;
        SelectedNewStudentGender = StudentGenderOptions[0];
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);

        AppMessageBox.Show(
            $"{normalizedName} added successfully.",
            "Student Added",
            System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private void CloseSortPopup()
    {
        IsSortPopupOpen = false;
    }

    [RelayCommand]
    private void OpenRemarksPopup()
    {
        // The editor fields are loaded before the popup opens so it shows current remarks values.
        LoadRemarksEditorFields();
        IsRemarksPopupOpen = true;
    }
}
