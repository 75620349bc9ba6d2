/*
 * Runs the main window's commands for the remarks editor, sorting, subject and integrated-subject
 * setup, per-quarter data deletion and factory reset, and copies class setup into five quarter
 * views (Q1 to Q4 and Final). Deleting a subject and adding an integrated subject follow the same
 * path: build a new slot layout and an old-to-new index map, apply it with ApplySubjectLayout,
 * remap the integrated definitions, then push names to the views through
 * ApplyClassSetupToQuarterViews. That method ends by refreshing every view and rebuilding the
 * advisory student rows. Factory reset checks admin or activation status both when the prompt
 * opens and when it is confirmed, and also needs typed confirmation text before it clears the
 * class state and restores defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void CloseRemarksPopup()
    {
        IsRemarksPopupOpen = false;
    }

    [RelayCommand]
    private void AddRemarksRuleField()
    {
        // Caps the remarks editor at eight rule fields; further clicks do nothing.
        if (VisibleRemarksRuleCount < 8)
        {
            VisibleRemarksRuleCount++;
        }
    }

    [RelayCommand]
    private void SaveRemarksConfiguration()
    {
        var updatedRules = BuildRemarksRulesFromEditor();
        // A null result means the editor content was rejected, so nothing is saved and the popup
        // stays open.
        if (updatedRules is null)
        {
            return;
        }

        // The chosen rule list is cleared and refilled in place rather than reassigned, so code
        // holding the same list object sees the new rules.
        if (IsEditingFinalRemarks)
        {
            _finalRemarksRules.Clear();
            _finalRemarksRules.AddRange(updatedRules);
            HasConfiguredFinalRemarks = true;
        }
        else
        {
            _quarterRemarksRules.Clear();
            _quarterRemarksRules.AddRange(updatedRules);
            HasConfiguredQuarterRemarks = true;
        }
        // Rules reach the quarter views before the refresh, so the recomputed rows use the new
        // remarks.
        ApplyRemarksConfigurationToQuarterViews();
        RefreshAllQuarterViews();
        IsRemarksPopupOpen = false;
        // Raised by hand so bindings re-read these derived values after the configured flags above
        // change.
        OnPropertyChanged(nameof(CanShowEditRemarksButton));
        OnPropertyChanged(nameof(HasConfiguredRemarksForActiveContext));
        AppMessageBox.Show(
            IsEditingFinalRemarks
                ? "Final Grade remarks updated successfully."
                : AcademicPeriodName + " remarks updated successfully.",
            "Remarks Updated",
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ApplySort()
    {
        if (ActiveQuarterView is null)
        {
            return;
        }

        // Options are rebuilt first; a criterion that is no longer offered falls back to the first
        // option, or to "Final Grade" when the list is empty.
        UpdateSortCriteriaOptions();
        if (!SortCriteriaOptions.Contains(SelectedSortCriterion))
        {
            SelectedSortCriterion = SortCriteriaOptions.FirstOrDefault() ?? "Final Grade";
        }

        // Any order text other than "Descending" (any casing) sorts ascending.
        var descending = string.Equals(SelectedSortOrder, "Descending", StringComparison.OrdinalIgnoreCase);
        ActiveQuarterView.ApplySort(SelectedSortCriterion, descending);
        IsSortPopupOpen = false;
    }

    [RelayCommand]
    private void AddSubject()
    {
        // Bounded by MaximumSubjectCount; extra clicks at the limit are ignored.
        if (VisibleSubjectCount < MaximumSubjectCount)
        {
            VisibleSubjectCount++;
        }
    }

    [RelayCommand]
    private void EditClassSetup()
    {
        IsSettingsPopupOpen = false;
        AppMessageBox.Show(
            IsClassRecordMode
                ? "Class Record setup is now managed in Input Data under Class Setup."
                : "Class setup is managed in Input Data under Advisory Setup.",
            "Use Input Data",
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void DeleteSelectedQuarterData()
    {
        // Both the gate property and a non-null active view are required before anything is
        // deleted.
        if (!CanClearSelectedQuarterData || ActiveQuarterView is null)
        {
            AppMessageBox.Show(
                $"Please open {AcademicPeriodRangeLabel} before deleting {AcademicPeriodNameLower} data.",
                AcademicPeriodName + " Data Unavailable",
                MessageBoxImage.Warning);
            return;
        }

        var shouldDelete = AppMessageBox.ShowChoice(
            "Delete all uploaded grades and highlights for " + ActiveQuarterLabel + "?",
            "Confirm " + AcademicPeriodName + " Delete",
            "Delete Data",
            "Cancel",
            MessageBoxImage.Warning);

        if (!shouldDelete)
        {
            return;
        }

        // Grades are cleared on every student, but only for the active view's quarter; other
        // quarters are left as they are.
        foreach (var student in Students)
        {
            ClearQuarterData(student, ActiveQuarterView.Quarter);
        }

        // The active view's uploaded-subject state is reset and ranking grade state is saved
        // before all views refresh, so the refreshed rows reflect the cleared data.
        ActiveQuarterView.ResetUploadedSubjectState();
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
        IsSettingsPopupOpen = false;

        AppMessageBox.Show(
            ActiveQuarterLabel + " data deleted successfully.",
            AcademicPeriodName + " Data Deleted",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Public hook for use after admin or activation status changes. CanUseFactoryReset reads
    /// static services, so the bindings and the command's CanExecute are re-evaluated here
    /// explicitly.
    /// </summary>
    public void RefreshPremiumFeatureAccess()
    {
        OnPropertyChanged(nameof(IsFactoryResetEnabled));
        OnPropertyChanged(nameof(FactoryResetToolTip));
        DeleteAllQuarterDataCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only opens the typed-confirmation prompt and clears no data. The permission check is
    /// repeated in the body because the command can run while its CanExecute state is out of date.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseFactoryReset))]
    private void DeleteAllQuarterData()
    {
        if (!CanUseFactoryReset())
        {
            AppMessageBox.Show(
                "Premium Account is required to use Factory Reset.",
                "Premium Required",
                MessageBoxImage.Information);
            return;
        }

        ResetFactoryResetPrompt();
        IsFactoryResetConfirmationVisible = true;
    }

    [RelayCommand]
    private void CancelFactoryReset()
    {
        ResetFactoryResetPrompt();
    }

    [RelayCommand]
    private void ConfirmFactoryReset()
    {
        // Permission is checked again at confirm time because status can change while the prompt
        // is open.
        if (!CanUseFactoryReset())
        {
            AppMessageBox.Show(
                "Premium Account is required to use Factory Reset.",
                "Premium Required",
                MessageBoxImage.Information);
            return;
        }

        // Without the required confirmation text, the reset stops with a warning and the prompt
        // stays visible.
        if (!CanConfirmFactoryReset)
        {
            AppMessageBox.Show(
                "Please type " + FactoryResetRequiredText + " to confirm the factory reset.",
                "Confirmation Required",
                MessageBoxImage.Warning);
            return;
        }

        // Student collections and lookup maps are emptied first. The tagging snapshot version is
        // bumped and CurrentClassRecordStudents gets a new empty collection rather than being
        // cleared.
        Students.Clear();
        _classRecordStudentsByIndex.Clear();
        _classRecordRuntimeSnapshots.Clear();
        _classRecordAdditionalGrades.Clear();
        _classRecordHpsHoverLabels.Clear();
        _taggingStatusDefinitions.Clear();
        _taggingSelectionsByStudentName.Clear();
        TaggingSnapshotVersion++;
        CurrentClassRecordStudents = new BulkObservableCollection<Student>();
        IntegratedSubjects.Clear();
        GradeLevel = string.Empty;
        SectionName = string.Empty;
        // Setup and sort choices return to their defaults: a four-quarter structure, "Final Grade"
        // sorted descending, and the first quarter selected.
        SelectedQuarterCountOption = "Four-quarter Structure";
        HasUploadedNames = false;
        ShowUploadNamesHint = false;
        SelectedSubjectToDelete = string.Empty;
        SelectedSortCriterion = "Final Grade";
        SelectedSortOrder = "Descending";
        SelectedQuarterIndex = 0;
        IsEditModeActive = false;
        IsEditStudentPopupOpen = false;
        IsAddStudentPopupOpen = false;
        IsSortPopupOpen = false;
        IsIntegratedSubjectPopupOpen = false;
        IsEditComponentPopupOpen = false;
        IsClassRecordGradesheetExportPopupOpen = false;
        IsEditDescriptorPopupOpen = false;
        IsTransmutationTablePopupOpen = false;
        IsEditHpsHintPopupOpen = false;
        IsTestResultAnalysisPopupOpen = false;
        IsWithAwardsSetupPopupOpen = false;
        ClassRecordHpsHoverHintText = DefaultClassRecordHpsHoverHintText;
        ClassRecordHpsHoverHintDraft = DefaultClassRecordHpsHoverHintText;
        // Roster-changed events fire after both student lists are empty, so subscribers rebuild
        // from empty rosters.
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        EditStudentName = string.Empty;
        EditGradeValue = string.Empty;
        SelectedEditGradeCriterion = string.Empty;
        NewStudentName = string.Empty;
        SelectedNewStudentGender = StudentGenderOptions[0];
        IsTransferredOutSelected = false;
        IsDroppedOutSelected = false;
        VisibleSubjectCount = 3;
        VisibleIntegratedSubSubjectCount = 4;
        ShouldPromptMaximizeAfterSetup = false;
        HasConfiguredQuarterRemarks = false;
        HasConfiguredFinalRemarks = false;
        IsClassRecordAdditionalGradeEnabled = false;
        SelectedGeneralAverageDisplayOption = "Whole Number";
        // Helper resets run after the simple properties. The apply and notify calls further down
        // then push this default state into all five quarter views and the header rows.
        ResetSubjectNames();
        ResetIntegratedSubjectInputs();
        ResetRemarksConfiguration();
        RestoreClassRecordTransmutationSnapshot(null);
        ResetWithAwardsRules();
        ClearClassRecordSupplementRow(Q1HeaderExtra);
        ClearClassRecordSupplementRow(Q2HeaderExtra);
        ClearClassRecordSupplementRow(Q3HeaderExtra);
        ClearClassRecordSupplementRow(Q4HeaderExtra);
        CopyGradedValues(Array.Empty<double?>(), Q1GradedRow);
        CopyGradedValues(Array.Empty<double?>(), Q2GradedRow);
        CopyGradedValues(Array.Empty<double?>(), Q3GradedRow);
        CopyGradedValues(Array.Empty<double?>(), Q4GradedRow);
        ClearClassRecordSupplementRow(Q1MaleGroupRow);
        ClearClassRecordSupplementRow(Q1FemaleGroupRow);
        ClearClassRecordSupplementRow(Q2MaleGroupRow);
        ClearClassRecordSupplementRow(Q2FemaleGroupRow);
        ClearClassRecordSupplementRow(Q3MaleGroupRow);
        ClearClassRecordSupplementRow(Q3FemaleGroupRow);
        ClearClassRecordSupplementRow(Q4MaleGroupRow);
        ClearClassRecordSupplementRow(Q4FemaleGroupRow);
        ClearEditSelection();
        ClearQuarterSelections();
        ResetFactoryResetPrompt();
        ResetUploadedSubjectStates();
        ResetClassRankingGradeState();
        // The apply calls run only after all state above is reset, so each view is rebuilt from
        // defaults.
        ApplyQuarterCountToQuarterViews();
        ApplyClassSetupToQuarterViews();
        ApplyRemarksConfigurationToQuarterViews();
        ApplyGeneralAverageDisplayOption();
        NotifyClassRecordComponentSettingsChanged();
        ApplyClassRecordComponentPercentagesToHeaderRows();
        RefreshDeletableSubjectOptions();
        RefreshSortPreview();
        IsSettingsPopupOpen = false;
        IsSetupPopupOpen = false;
        // Raised before the completion message box is shown.
        FactoryResetCompleted?.Invoke();

        AppMessageBox.Show(
            "All class data has been removed. You can now start over with a fresh setup.",
            "Factory Reset Complete",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Static because it reads only static service state; admins may reset without activation, and
    /// anyone else needs online activation.
    /// </summary>
    private static bool CanUseFactoryReset()
    {
        return LoginSecurityService.IsCurrentUserAdmin || OnlineActivationService.IsActivated;
    }

    [RelayCommand]
    private void DeleteSpecificSubject()
    {
        // The selection is normalized before lookup, and a blank selection stops with a warning.
        var normalizedSelectedSubject = NormalizeSubjectName(SelectedSubjectToDelete);
        if (string.IsNullOrWhiteSpace(normalizedSelectedSubject))
        {
            AppMessageBox.Show(
                "Please select a subject before deleting it from the class setup.",
                "No Subject Selected",
                MessageBoxImage.Warning);
            return;
        }

        // A name that no longer matches any slot refreshes the option list so the user can choose
        // again.
        var selectedSubjectIndex = FindSubjectIndexByName(normalizedSelectedSubject);
        if (selectedSubjectIndex < 0)
        {
            AppMessageBox.Show(
                "The selected subject could not be found. Please reopen Settings and try again.",
                "Subject Not Found",
                MessageBoxImage.Warning);
            RefreshDeletableSubjectOptions();
            return;
        }

        // Deletes started from Settings close the popup and confirm the result; deletes started
        // from a slot button through DeleteSubjectSlot do neither.
        DeleteSubjectAtIndex(selectedSubjectIndex, closeSettingsPopup: true, showDeletedMessage: true);
    }

    [RelayCommand]
    private void DeleteSubjectSlot(object? parameter)
    {
        // A parameter that cannot be parsed into a subject index is ignored without any message.
        if (!TryParseSubjectIndexParameter(parameter, out var selectedSubjectIndex))
        {
            return;
        }

        DeleteSubjectAtIndex(selectedSubjectIndex);
    }

    /// <summary>
    /// Returns false only for an index outside 0 to MaximumSubjectCount - 1. Otherwise it removes
    /// the subject, rebuilds the layout and returns true, even when the slot was empty.
    /// </summary>
    private bool DeleteSubjectAtIndex(
        int selectedSubjectIndex,
        bool closeSettingsPopup = false,
        bool showDeletedMessage = false)
    {
        if (selectedSubjectIndex < 0 || selectedSubjectIndex >= MaximumSubjectCount)
        {
            return false;
        }

        var selectedSubjectName = NormalizeSubjectName(GetSubjectName(selectedSubjectIndex));
        // Finds the integrated subject that owns this slot, either as its main subject or as one
        // of its sub-subject slots, which run from StartIndex to StartIndex + count - 1. For
        // example, StartIndex 4 with three sub-subjects covers slots 4, 5 and 6.
        var ownerIntegratedSubject = IntegratedSubjects.FirstOrDefault(definition =>
            definition.MainSubjectIndex == selectedSubjectIndex
            || (selectedSubjectIndex >= definition.StartIndex
                && selectedSubjectIndex < definition.StartIndex + definition.SubSubjectNames.Count));
        var deletedSubjectIndices = new List<int>();
        var deletedSubjectNames = new List<string>();

        // Deleting any part of an integrated subject deletes the whole group: the main slot, every
        // sub-subject slot and the definition itself.
        if (ownerIntegratedSubject is not null)
        {
            deletedSubjectIndices.Add(ownerIntegratedSubject.MainSubjectIndex);
            deletedSubjectIndices.AddRange(Enumerable.Range(
                ownerIntegratedSubject.StartIndex,
                ownerIntegratedSubject.SubSubjectNames.Count));
            deletedSubjectNames.Add(ownerIntegratedSubject.MainSubjectName);
            deletedSubjectNames.AddRange(ownerIntegratedSubject.SubSubjectNames);
            IntegratedSubjects.Remove(ownerIntegratedSubject);
        }
        else
        {
            deletedSubjectIndices.Add(selectedSubjectIndex);
            deletedSubjectNames.Add(selectedSubjectName);
        }

        // Kept slots stay in their original relative order; deleting slot 1 from slots 0, 1 and 2
        // keeps 0 and 2. The map built from the kept slots is then used both to apply the layout
        // and to remap definitions.
        var deletedSubjectIndexSet = deletedSubjectIndices.ToHashSet();
        var remainingSlots = GetSubjectSlotSnapshots()
            .Where(slot => !deletedSubjectIndexSet.Contains(slot.OldIndex))
            .Select(CreateSubjectLayoutSlot)
            .ToList();
        var subjectIndexMap = CreateSubjectIndexMap(remainingSlots);

        ApplySubjectLayout(remainingSlots, subjectIndexMap);
        // The owning definition has already been removed from IntegratedSubjects, so there is no
        // definition to exclude here.
        RemapIntegratedSubjectDefinitions(subjectIndexMap, null);
        SaveClassRankingGradeState();

        // At least three subject fields stay visible even when fewer subjects remain.
        VisibleSubjectCount = Math.Max(3, remainingSlots.Count);
        ApplyClassSetupToQuarterViews();
        RefreshDeletableSubjectOptions();

        if (closeSettingsPopup)
        {
            IsSettingsPopupOpen = false;
        }

        // A group delete lists every non-blank name separated by commas, and a single delete shows
        // the one normalized name.
        var deletedSubjectDisplay = ownerIntegratedSubject is not null
            ? string.Join(", ", deletedSubjectNames.Where(name => !string.IsNullOrWhiteSpace(name)))
            : selectedSubjectName;

        if (showDeletedMessage)
        {
            AppMessageBox.Show(
                "Deleted the subject setup and grades for: " + deletedSubjectDisplay + ".",
                "Subject Deleted",
                MessageBoxImage.Information);
        }
        return true;
    }

    [RelayCommand]
    private void OpenIntegratedSubjectPopup()
    {
        ResetIntegratedSubjectDraft();
        IsIntegratedSubjectPopupOpen = true;
    }

    [RelayCommand]
    private void CloseIntegratedSubjectPopup()
    {
        IsIntegratedSubjectPopupOpen = false;
    }

    [RelayCommand]
    private void AddIntegratedSubSubjectField()
    {
        // Caps the integrated-subject form at eight sub-subject fields.
        if (VisibleIntegratedSubSubjectCount < 8)
        {
            VisibleIntegratedSubSubjectCount++;
        }
    }

    [RelayCommand]
    private void AddIntegratedSubject()
    {
        var mainSubjectName = NormalizeSubjectName(IntegratedMainSubjectName);
        var subSubjectNames = GetIntegratedSubSubjectNames();

        // An integrated subject needs a main name and at least two sub-subjects; the empty case
        // and the single-sub-subject case get separate messages.
        if (string.IsNullOrWhiteSpace(mainSubjectName) || subSubjectNames.Count == 0)
        {
            AppMessageBox.Show(
                "Please enter the main subject and at least one sub-subject before adding the integrated subject.",
                "Incomplete Integrated Subject",
                MessageBoxImage.Warning);
            return;
        }

        if (subSubjectNames.Count == 1)
        {
            AppMessageBox.Show(
                "Please enter at least two sub-subjects before adding the integrated subject.",
                "Incomplete Integrated Subject",
                MessageBoxImage.Warning);
            return;
        }

        // Building the layout can fail with a message. On success it returns the new slot order,
        // the index map and any existing definition that the new one replaces.
        if (!TryBuildIntegratedSubjectLayout(
                mainSubjectName,
                subSubjectNames,
                out var updatedSlots,
                out var subjectIndexMap,
                out var replacedIntegratedSubject,
                out var errorMessage))
        {
            AppMessageBox.Show(errorMessage, "Unable To Add Integrated Subject", MessageBoxImage.Warning);
            return;
        }

        ApplySubjectLayout(updatedSlots, subjectIndexMap);
        // The replaced definition is passed to the remap and then removed, before the new
        // definition is added.
        RemapIntegratedSubjectDefinitions(subjectIndexMap, replacedIntegratedSubject);

        if (replacedIntegratedSubject is not null)
        {
            IntegratedSubjects.Remove(replacedIntegratedSubject);
        }

        // The main subject's index is looked up by name in the new layout, and its sub-subjects
        // are taken to start in the next slot. If the name is not found, FindIndex gives -1 and
        // StartIndex becomes 0.
        var mainSubjectIndex = updatedSlots.FindIndex(slot => SubjectNamesEqual(slot.Name, mainSubjectName));
        IntegratedSubjects.Add(new IntegratedSubjectDefinition
        {
            MainSubjectName = mainSubjectName,
            MainSubjectIndex = mainSubjectIndex,
            StartIndex = mainSubjectIndex + 1,
            IsIncludedInFinalGrade = IntegratedSubjectIsIncludedInFinalGrade,
            SubSubjectNames = subSubjectNames
        });
        // Views are updated only after the new definition is added, so SetIntegratedSubjects
        // receives it.
        ApplyClassSetupToQuarterViews();
        VisibleSubjectCount = Math.Max(3, updatedSlots.Count);
        RefreshDeletableSubjectOptions();
        SaveClassRankingGradeState();
        IsIntegratedSubjectPopupOpen = false;
    }

    private void ApplyClassSetupToQuarterViews()
    {
        // All five views get the same subject names and integrated list, and then the sort options
        // are rebuilt and every view refreshed.
        ApplyClassSetup(Q1View);
        ApplyClassSetup(Q2View);
        ApplyClassSetup(Q3View);
        ApplyClassSetup(Q4View);
        ApplyClassSetup(FinalView);
        UpdateSortCriteriaOptions();
        RefreshAllQuarterViews();
    }

    private void RefreshAllQuarterViews()
    {
        // Refreshes each view's rows, rebuilds the advisory rows from Students, and bumps
        // StudentListVersion so anything bound to that counter re-evaluates.
        Q1View.RefreshActiveQuarterForAll();
        Q2View.RefreshActiveQuarterForAll();
        Q3View.RefreshActiveQuarterForAll();
        Q4View.RefreshActiveQuarterForAll();
        FinalView.RefreshActiveQuarterForAll();
        RefreshAdvisoryStudentRows();
        StudentListVersion++;
    }

    private void RefreshAdvisoryStudentRows()
    {
        // The three row lists are rebuilt from scratch on every call, so row numbers always match
        // the current order.
        AdvisoryStudentRows.Clear();
        AdvisoryMaleStudentRows.Clear();
        AdvisoryFemaleStudentRows.Clear();
        var rows = new List<ClassAdvisoryStudentRow>();
        foreach (var student in Students)
        {
            var lastName = (student.LastName ?? string.Empty).Trim();
            var firstName = (student.FirstName ?? string.Empty).Trim();
            var middleInitial = (student.MiddleInitial ?? string.Empty).Trim().TrimEnd('.');

            // If the split name fields are blank, the combined Name is parsed, and only the
            // missing fields are taken from the parse.
            if (string.IsNullOrWhiteSpace(lastName) || string.IsNullOrWhiteSpace(firstName))
            {
                var parsed = ParseStudentNameParts(student.Name);
                if (string.IsNullOrWhiteSpace(lastName))
                {
                    lastName = parsed.LastName;
                }

                if (string.IsNullOrWhiteSpace(firstName))
                {
                    firstName = parsed.FirstName;
                }
            }

            // Students with no usable name part at all are skipped and get no number.
            if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(middleInitial))
            {
                continue;
            }

            rows.Add(new ClassAdvisoryStudentRow
            {
                LastName = ToStudentNameUpperCase(lastName),
                FirstName = ToStudentNameUpperCase(firstName),
                MiddleInitial = ToStudentNameUpperCase(middleInitial),
                IsFemale = student.IsFemale,
                SourceStudent = student
            });
        }

        // Males come first (false sorts before true), then rows are ordered by last name, first
        // name and middle initial, ignoring case. Each gender is numbered from 1 on its own, while
        // AdvisoryStudentRows keeps the combined order; two males and one female are numbered 1, 2
        // and 1.
        var maleCounter = 1;
        var femaleCounter = 1;
        foreach (var row in rows
                 .OrderBy(row => row.IsFemale)
                 .ThenBy(row => row.LastName, StringComparer.CurrentCultureIgnoreCase)
                 .ThenBy(row => row.FirstName, StringComparer.CurrentCultureIgnoreCase)
                 .ThenBy(row => row.MiddleInitial, StringComparer.CurrentCultureIgnoreCase))
        {
            if (row.IsFemale)
            {
                row.Number = femaleCounter.ToString();
                AdvisoryFemaleStudentRows.Add(row);
                femaleCounter++;
            }
            else
            {
                row.Number = maleCounter.ToString();
                AdvisoryMaleStudentRows.Add(row);
                maleCounter++;
            }

            AdvisoryStudentRows.Add(row);
        }
    }

    /// <summary>
    /// Lowercases before title-casing because ToTitleCase leaves all-capital words unchanged; "DELA
    /// CRUZ" becomes "Dela Cruz".
    /// </summary>
    private static string ToStudentNameTitleCase(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(normalized.ToLower(CultureInfo.CurrentCulture));
    }

    private static string ToStudentNameUpperCase(string? value)
    {
        // Null or whitespace gives an empty string; any other value is trimmed and upper-cased
        // using the current culture.
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized)
            ? string.Empty
            : normalized.ToUpper(CultureInfo.CurrentCulture);
    }

    private void ResetClassAdvisoryAddStudentForm()
    {
        ClassAdvisoryNewLastName = string.Empty;
        ClassAdvisoryNewFirstName = string.Empty;
        ClassAdvisoryNewMiddleInitial = string.Empty;
        ClassAdvisoryNewGender = StudentGenderOptions[0];
    }

    private static string NormalizeMiddleInitial(string? value)
    {
        // Trailing dots are removed before upper-casing, so "q." becomes "Q".
        var normalized = (value ?? string.Empty).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(normalized)
            ? string.Empty
            : ToStudentNameUpperCase(normalized);
    }

    private static string BuildStudentDisplayName(string lastName, string firstName, string middleInitial)
    {
        // The middle initial is trimmed and gets a single trailing dot but keeps its casing:
        // ("Doe", "Jane", "q..") gives "Doe, Jane q.". A blank last name still leaves the leading
        // comma.
        var middleSegment = string.IsNullOrWhiteSpace(middleInitial)
            ? string.Empty
            : " " + middleInitial.Trim().TrimEnd('.') + ".";
        return (lastName + ", " + firstName + middleSegment).Trim();
    }

    /// <summary>
    /// Reads "Last, First M." text. Without a comma the whole text is the last name. After the
    /// comma, a final word of at most two characters (dots removed) becomes the upper-cased middle
    /// initial, and otherwise the whole remainder is the first name. "Doe, Jane Ann q." gives
    /// ("Doe", "Jane Ann", "Q"), while "Doe, Jane Anne" keeps "Jane Anne" as the first name.
    /// </summary>
    private static (string LastName, string FirstName, string MiddleInitial) ParseStudentNameParts(string? fullName)
    {
        var normalized = (fullName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        if (!normalized.Contains(','))
        {
            return (normalized, string.Empty, string.Empty);
        }

        // Splits on the first comma only, so any later commas stay in the remainder.
        var segments = normalized.Split(new[] { ',' }, 2);
        var lastName = segments[0].Trim();
        var remainder = segments.Length > 1 ? segments[1].Trim() : string.Empty;

        if (string.IsNullOrWhiteSpace(remainder))
        {
            return (lastName, string.Empty, string.Empty);
        }

        var remainderParts = remainder.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (remainderParts.Count == 0)
        {
            return (lastName, string.Empty, string.Empty);
        }

        // A single word after the comma is the first name, and no middle initial is taken from it.
        if (remainderParts.Count == 1)
        {
            return (lastName, remainderParts[0], string.Empty);
        }

        var possibleMiddleInitial = remainderParts[^1].Trim().TrimEnd('.');
        // Two-character words also count, so "Doe, Mary Jo" yields "Jo" as the middle initial.
        if (possibleMiddleInitial.Length <= 2)
        {
            var firstName = string.Join(" ", remainderParts.Take(remainderParts.Count - 1));
            return (lastName, firstName, possibleMiddleInitial.ToUpperInvariant());
        }

        return (lastName, remainder, string.Empty);
    }

    private void ApplyQuarterCountToQuarterViews()
    {
        // The quarter count and period name are read once and copied to all five views, including
        // Final.
        var quarterCount = ConfiguredQuarterCount;
        var academicPeriodName = AcademicPeriodName;
        Q1View.AvailableQuarterCount = quarterCount;
        Q1View.AcademicPeriodName = academicPeriodName;
        Q2View.AvailableQuarterCount = quarterCount;
        Q2View.AcademicPeriodName = academicPeriodName;
        Q3View.AvailableQuarterCount = quarterCount;
        Q3View.AcademicPeriodName = academicPeriodName;
        Q4View.AvailableQuarterCount = quarterCount;
        Q4View.AcademicPeriodName = academicPeriodName;
        FinalView.AvailableQuarterCount = quarterCount;
        FinalView.AcademicPeriodName = academicPeriodName;
    }

    private void ApplyClassSetup(QuarterViewModel quarterView)
    {
        // Copies all twenty subject slots, including blank ones, so views also pick up slots
        // emptied by a delete.
        quarterView.Subject1Name = Subject1Name;
        quarterView.Subject2Name = Subject2Name;
        quarterView.Subject3Name = Subject3Name;
        quarterView.Subject4Name = Subject4Name;
        quarterView.Subject5Name = Subject5Name;
        quarterView.Subject6Name = Subject6Name;
        quarterView.Subject7Name = Subject7Name;
        quarterView.Subject8Name = Subject8Name;
        quarterView.Subject9Name = Subject9Name;
        quarterView.Subject10Name = Subject10Name;
        quarterView.Subject11Name = Subject11Name;
        quarterView.Subject12Name = Subject12Name;
        quarterView.Subject13Name = Subject13Name;
        quarterView.Subject14Name = Subject14Name;
        quarterView.Subject15Name = Subject15Name;
        quarterView.Subject16Name = Subject16Name;
        quarterView.Subject17Name = Subject17Name;
        quarterView.Subject18Name = Subject18Name;
        quarterView.Subject19Name = Subject19Name;
        quarterView.Subject20Name = Subject20Name;
        quarterView.SetIntegratedSubjects(IntegratedSubjects);
    }

    public void SetGradesheetTemplateContextProvider(
        Func<QuarterViewModel, GradesheetTemplateContext?>? provider)
    {
        // The same provider, which may be null, is set on every view.
        Q1View.GradesheetTemplateContextProvider = provider;
        Q2View.GradesheetTemplateContextProvider = provider;
        Q3View.GradesheetTemplateContextProvider = provider;
        Q4View.GradesheetTemplateContextProvider = provider;
        FinalView.GradesheetTemplateContextProvider = provider;
    }

    public IReadOnlyList<GradesheetTemplateSubject> GetGradesheetTemplateSubjects()
    {
        // Returns subjects in slot order from 1 to 20 and skips blank names. Names and teacher
        // names are trimmed, and a null teacher becomes an empty string.
        return new[]
            {
                (Name: Subject1Name, Teacher: Subject1TeacherName),
                (Name: Subject2Name, Teacher: Subject2TeacherName),
                (Name: Subject3Name, Teacher: Subject3TeacherName),
                (Name: Subject4Name, Teacher: Subject4TeacherName),
                (Name: Subject5Name, Teacher: Subject5TeacherName),
                (Name: Subject6Name, Teacher: Subject6TeacherName),
                (Name: Subject7Name, Teacher: Subject7TeacherName),
                (Name: Subject8Name, Teacher: Subject8TeacherName),
                (Name: Subject9Name, Teacher: Subject9TeacherName),
                (Name: Subject10Name, Teacher: Subject10TeacherName),
                (Name: Subject11Name, Teacher: Subject11TeacherName),
                (Name: Subject12Name, Teacher: Subject12TeacherName),
                (Name: Subject13Name, Teacher: Subject13TeacherName),
                (Name: Subject14Name, Teacher: Subject14TeacherName),
                (Name: Subject15Name, Teacher: Subject15TeacherName),
                (Name: Subject16Name, Teacher: Subject16TeacherName),
                (Name: Subject17Name, Teacher: Subject17TeacherName),
                (Name: Subject18Name, Teacher: Subject18TeacherName),
                (Name: Subject19Name, Teacher: Subject19TeacherName),
                (Name: Subject20Name, Teacher: Subject20TeacherName)
            }
            .Where(subject => !string.IsNullOrWhiteSpace(subject.Name))
            .Select(subject => new GradesheetTemplateSubject(
                subject.Name.Trim(),
                subject.Teacher?.Trim() ?? string.Empty))
            .ToList();
    }

    private void ApplyEditModeToQuarterViews()
    {
        // Selection checkboxes follow edit mode on every view.
        Q1View.ShowSelectionCheckboxes = IsEditModeActive;
        Q2View.ShowSelectionCheckboxes = IsEditModeActive;
        Q3View.ShowSelectionCheckboxes = IsEditModeActive;
        Q4View.ShowSelectionCheckboxes = IsEditModeActive;
        FinalView.ShowSelectionCheckboxes = IsEditModeActive;
    }

    private void ClearQuarterSelections()
    {
        // Clears row selections on all five views.
        Q1View.ClearSelectedRows();
        Q2View.ClearSelectedRows();
        Q3View.ClearSelectedRows();
        Q4View.ClearSelectedRows();
        FinalView.ClearSelectedRows();
    }

    private void ApplyNamesUploadStateToQuarterViews()
    {
        // Copies the names-uploaded flag to every view.
        Q1View.HasUploadedNames = HasUploadedNames;
        Q2View.HasUploadedNames = HasUploadedNames;
        Q3View.HasUploadedNames = HasUploadedNames;
        Q4View.HasUploadedNames = HasUploadedNames;
        FinalView.HasUploadedNames = HasUploadedNames;
    }
}
