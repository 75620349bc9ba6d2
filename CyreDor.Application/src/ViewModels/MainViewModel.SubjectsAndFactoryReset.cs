/*
 * Handles the main window's remarks, sorting, subject-slot, integrated-subject, data-deletion and
 * factory-reset commands, plus the helpers that push class setup into the five quarter views and
 * rebuild the advisory roster. Most commands follow one path: they change state held here (subject
 * names, IntegratedSubjects, remarks rule lists, Students), then call
 * ApplyClassSetupToQuarterViews or RefreshAllQuarterViews so Q1View through Q4View and FinalView
 * pick up the change. Grade changes are persisted through SaveClassRankingGradeState. Factory
 * reset takes two calls: DeleteAllQuarterData only opens the confirmation prompt, and
 * ConfirmFactoryReset rechecks access and the typed confirmation before clearing anything. The
 * name helpers split and format "Last, First M." strings for the advisory rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Saves the remarks editor into the quarter rule list or the final-grade rule list, chosen
        /// by IsEditingFinalRemarks. The existing list objects are cleared and refilled rather than
        /// replaced, and the matching configured flag is set to true.
        /// </summary>
        [RelayCommand]
        private void SaveRemarksConfiguration()
        {
            // A null result means the editor input was rejected, so the early return leaves both
            // rule lists, both flags and the popup untouched.
            List<RemarksRangeDefinition>? updatedRules = BuildRemarksRulesFromEditor();

            if (updatedRules is null)
            {
                return;
            }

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

            // The new rules are pushed into the quarter views before the refresh, so the refreshed
            // rows are computed with the updated remarks.
            ApplyRemarksConfigurationToQuarterViews();
            RefreshAllQuarterViews();
            IsRemarksPopupOpen = false;
            // Both derived properties depend on the configured flags set above, so bindings are
            // told to re-read them.
            OnPropertyChanged(nameof(CanShowEditRemarksButton));
            OnPropertyChanged(nameof(HasConfiguredRemarksForActiveContext));
            AppMessageBox.Show(
                IsEditingFinalRemarks
                    ? "Final Grade remarks updated successfully."
                    : $"{AcademicPeriodName} remarks updated successfully.",
                "Remarks Updated",
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Does nothing when no quarter view is active; otherwise it sorts that single view and
        /// closes the sort popup.
        /// </summary>
        [RelayCommand]
        private void ApplySort()
        {
            if (ActiveQuarterView == null)
            {
                return;
            }

            // The criteria list is rebuilt first so the membership check below runs against the
            // current subject set, not a stale one.
            UpdateSortCriteriaOptions();

            // A criterion that no longer exists, for example after its subject was deleted, falls
            // back to the first option, or to "Final Grade" when the option list is empty.
            if (!SortCriteriaOptions.Contains(SelectedSortCriterion))
            {
                SelectedSortCriterion = SortCriteriaOptions.FirstOrDefault() ?? "Final Grade";
            }

            // Only "Descending" in any letter case sorts descending; any other value, null
            // included, sorts ascending.
            bool descending = string.Equals(SelectedSortOrder, "Descending", StringComparison.OrdinalIgnoreCase);
            ActiveQuarterView.ApplySort(SelectedSortCriterion, descending);

            IsSortPopupOpen = false;
        }

        /// <summary>
        /// Reveals one more subject slot; once VisibleSubjectCount reaches MaximumSubjectCount the
        /// call is a no-op.
        /// </summary>
        [RelayCommand]
        private void AddSubject()
        {
            if (VisibleSubjectCount < MaximumSubjectCount)
            {
                VisibleSubjectCount++;
            }
        }

        /// <summary>
        /// Changes no setup state; it closes the settings popup and shows a message whose wording
        /// depends on IsClassRecordMode.
        /// </summary>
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

        /// <summary>
        /// Removes the active period's grades for every student after a guard and a confirmation;
        /// cancelling the confirmation leaves everything unchanged.
        /// </summary>
        [RelayCommand]
        private void DeleteSelectedQuarterData()
        {
            if (!CanClearSelectedQuarterData || ActiveQuarterView == null)
            {
                AppMessageBox.Show(
                    $"Please open {AcademicPeriodRangeLabel} before deleting {AcademicPeriodNameLower} data.",
                    $"{AcademicPeriodName} Data Unavailable",
                    MessageBoxImage.Warning);
                return;
            }

            if (!AppMessageBox.ShowChoice(
                    $"Delete all uploaded grades and highlights for {ActiveQuarterLabel}?",
                    $"Confirm {AcademicPeriodName} Delete",
                    "Delete Data",
                    "Cancel",
                    MessageBoxImage.Warning))
            {
                return;
            }

            // Only the quarter of the active view is cleared for each student; the other quarters
            // keep their data.
            foreach (Student student in Students)
            {
                ClearQuarterData(student, ActiveQuarterView.Quarter);
            }

            // The view's uploaded-subject state is reset and the cleared grades are saved before
            // the refresh, so the refreshed views and the saved state agree.
            ActiveQuarterView.ResetUploadedSubjectState();
            SaveClassRankingGradeState();
            RefreshAllQuarterViews();
            IsSettingsPopupOpen = false;

            AppMessageBox.Show(
                $"{ActiveQuarterLabel} data deleted successfully.",
                $"{AcademicPeriodName} Data Deleted",
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Re-raises the premium-dependent properties and re-evaluates the factory-reset command's
        /// CanExecute. Because CanUseFactoryReset reads static service flags, call this after admin
        /// or activation status changes so the button and its tooltip follow.
        /// </summary>
        public void RefreshPremiumFeatureAccess()
        {
            OnPropertyChanged(nameof(IsFactoryResetEnabled));
            OnPropertyChanged(nameof(FactoryResetToolTip));
            DeleteAllQuarterDataCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The CanExecute binding disables the command in the UI, but the access check is repeated
        /// in the body because Execute can still be invoked directly.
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

            // Only the first step of the reset: the prompt is cleared and the confirmation is
            // shown, and no data is removed here.
            ResetFactoryResetPrompt();
            IsFactoryResetConfirmationVisible = true;
        }

        [RelayCommand]
        private void CancelFactoryReset()
        {
            ResetFactoryResetPrompt();
        }

        /// <summary>
        /// Performs the actual factory reset after rechecking premium access and the typed
        /// confirmation, in that order.
        /// </summary>
        [RelayCommand]
        private void ConfirmFactoryReset()
        {
            if (!CanUseFactoryReset())
            {
                AppMessageBox.Show(
                    "Premium Account is required to use Factory Reset.",
                    "Premium Required",
                    MessageBoxImage.Information);
                return;
            }

            // The warning names FactoryResetRequiredText as the text the user must type; until
            // CanConfirmFactoryReset is true nothing is cleared.
            if (!CanConfirmFactoryReset)
            {
                AppMessageBox.Show(
                    $"Please type {FactoryResetRequiredText} to confirm the factory reset.",
                    "Confirmation Required",
                    MessageBoxImage.Warning);
                return;
            }

            // Clears the student list and all class-record and tagging caches first, so the view
            // updates later in this method run against empty data.
            Students.Clear();
            _classRecordStudentsByIndex.Clear();
            _classRecordRuntimeSnapshots.Clear();
            _classRecordAdditionalGrades.Clear();
            _classRecordHpsHoverLabels.Clear();
            _taggingStatusDefinitions.Clear();
            _taggingSelectionsByStudentName.Clear();
            // Bumping the version lets anything watching TaggingSnapshotVersion see that the
            // tagging data changed, even though the collections were only cleared.
            TaggingSnapshotVersion++;
            // A new empty collection replaces the current class-record student list instead of
            // clearing the existing one.
            CurrentClassRecordStudents = new BulkObservableCollection<Student>();
            IntegratedSubjects.Clear();
            GradeLevel = string.Empty;
            SectionName = string.Empty;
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
            // Both the visible hover hint and its editable draft go back to the same default text.
            ClassRecordHpsHoverHintText = DefaultClassRecordHpsHoverHintText;
            ClassRecordHpsHoverHintDraft = DefaultClassRecordHpsHoverHintText;
            // The roster events are raised after Students is cleared, so handlers see an empty
            // roster.
            AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
            ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
            EditStudentName = string.Empty;
            EditGradeValue = string.Empty;
            SelectedEditGradeCriterion = string.Empty;
            NewStudentName = string.Empty;
            SelectedNewStudentGender = StudentGenderOptions[0];
            IsTransferredOutSelected = false;
            IsDroppedOutSelected = false;
            // Three visible subject slots matches the minimum that subject deletion and
            // integrated-subject creation also enforce with Math.Max(3, ...).
            VisibleSubjectCount = 3;
            // Four sub-subject fields are shown by default; AddIntegratedSubSubjectField lets this
            // grow to at most 8.
            VisibleIntegratedSubSubjectCount = 4;
            ShouldPromptMaximizeAfterSetup = false;
            HasConfiguredQuarterRemarks = false;
            HasConfiguredFinalRemarks = false;
            IsClassRecordAdditionalGradeEnabled = false;
            SelectedGeneralAverageDisplayOption = "Whole Number";
            ResetSubjectNames();
            ResetIntegratedSubjectInputs();
            ResetRemarksConfiguration();
            RestoreClassRecordTransmutationSnapshot(null);
            ResetWithAwardsRules();
            ClearClassRecordSupplementRow(Q1HeaderExtra);
            ClearClassRecordSupplementRow(Q2HeaderExtra);
            ClearClassRecordSupplementRow(Q3HeaderExtra);
            ClearClassRecordSupplementRow(Q4HeaderExtra);
            // Passing an empty source array to CopyGradedValues is how the four graded rows are
            // emptied.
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
            // Clears the confirmation prompt again, so the typed text does not carry into the next
            // reset attempt.
            ResetFactoryResetPrompt();
            ResetUploadedSubjectStates();
            ResetClassRankingGradeState();
            // Only after every field is back at its default are the quarter count, class setup,
            // remarks and display option pushed to the quarter views.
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
            // Subscribers to FactoryResetCompleted run before the completion message is shown.
            FactoryResetCompleted?.Invoke();

            AppMessageBox.Show(
                "All class data has been removed. You can now start over with a fresh setup.",
                "Factory Reset Complete",
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Factory reset is allowed for the current admin user or for an activated installation;
        /// either one is enough.
        /// </summary>
        private static bool CanUseFactoryReset()
        {
            return LoginSecurityService.IsCurrentUserAdmin || OnlineActivationService.IsActivated;
        }

        /// <summary>
        /// Deletes a subject chosen by name from settings, closing the popup and showing a
        /// confirmation of what was removed.
        /// </summary>
        [RelayCommand]
        private void DeleteSpecificSubject()
        {
            string normalizedSubjectName = NormalizeSubjectName(SelectedSubjectToDelete);

            if (string.IsNullOrWhiteSpace(normalizedSubjectName))
            {
                AppMessageBox.Show(
                    "Please select a subject before deleting it from the class setup.",
                    "No Subject Selected",
                    MessageBoxImage.Warning);
                return;
            }

            int selectedSubjectIndex = FindSubjectIndexByName(normalizedSubjectName);

            // A name that no longer matches any slot means the dropdown is stale, so its options
            // are rebuilt before returning.
            if (selectedSubjectIndex < 0)
            {
                AppMessageBox.Show(
                    "The selected subject could not be found. Please reopen Settings and try again.",
                    "Subject Not Found",
                    MessageBoxImage.Warning);
                RefreshDeletableSubjectOptions();
                return;
            }

            DeleteSubjectAtIndex(selectedSubjectIndex, closeSettingsPopup: true, showDeletedMessage: true);
        }

        /// <summary>
        /// Deletes the slot given by the command parameter without closing settings or showing a
        /// message; an unparseable parameter makes the call a no-op.
        /// </summary>
        [RelayCommand]
        private void DeleteSubjectSlot(object? parameter)
        {
            if (!TryParseSubjectIndexParameter(parameter, out int slotNumber))
            {
                return;
            }

            DeleteSubjectAtIndex(slotNumber, closeSettingsPopup: false, showDeletedMessage: false);
        }

        /// <summary>
        /// Returns false, changing nothing, when the index is outside 0 to MaximumSubjectCount
        /// minus 1; otherwise it removes the subject or its whole integrated group and returns
        /// true.
        /// </summary>
        private bool DeleteSubjectAtIndex(int selectedSubjectIndex, bool closeSettingsPopup, bool showDeletedMessage)
        {
            if (selectedSubjectIndex < 0 || selectedSubjectIndex >= MaximumSubjectCount)
            {
                return false;
            }

            string normalizedSubjectName = NormalizeSubjectName(GetSubjectName(selectedSubjectIndex));

            // A slot belongs to an integrated group if it is the main subject or lies in the
            // sub-subject range. Example: MainSubjectIndex 2, StartIndex 3 and three sub-subjects
            // cover slots 2 to 5, so selecting slot 4 matches that group.
            IntegratedSubjectDefinition? matchedDefinition = IntegratedSubjects.FirstOrDefault(definition =>
                definition.MainSubjectIndex == selectedSubjectIndex ||
                (selectedSubjectIndex >= definition.StartIndex &&
                 selectedSubjectIndex < definition.StartIndex + definition.SubSubjectNames.Count));

            List<string> removedSubjectNames = new();
            List<int> subjectIndexesToRemove = new();

            // Deleting any member of an integrated group removes the main subject, every
            // sub-subject slot and the group definition together.
            if (matchedDefinition is not null)
            {
                subjectIndexesToRemove.Add(matchedDefinition.MainSubjectIndex);
                subjectIndexesToRemove.AddRange(Enumerable.Range(matchedDefinition.StartIndex, matchedDefinition.SubSubjectNames.Count));
                removedSubjectNames.Add(matchedDefinition.MainSubjectName);
                removedSubjectNames.AddRange(matchedDefinition.SubSubjectNames);
                IntegratedSubjects.Remove(matchedDefinition);
            }
            else
            {
                subjectIndexesToRemove.Add(selectedSubjectIndex);
                removedSubjectNames.Add(normalizedSubjectName);
            }

            HashSet<int> subjectIndexSet = subjectIndexesToRemove.ToHashSet();

            // The slot snapshot is filtered by old index, so the surviving subjects keep their
            // relative order when the layout is rebuilt.
            List<SubjectLayoutSlot> layoutSlots = GetSubjectSlotSnapshots()
                .Where(slot => !subjectIndexSet.Contains(slot.OldIndex))
                .Select(CreateSubjectLayoutSlot)
                .ToList();

            // The map from old to new slot index is built from the surviving slots and drives both
            // the layout change and the remapping of the remaining integrated groups.
            Dictionary<int, int> subjectIndexMap = CreateSubjectIndexMap(layoutSlots);

            ApplySubjectLayout(layoutSlots, subjectIndexMap);
            // The other integrated definitions are shifted to their new slot indexes; null is
            // passed because no definition is being replaced here.
            RemapIntegratedSubjectDefinitions(subjectIndexMap, null);
            SaveClassRankingGradeState();
            // At least three slots stay visible even when fewer subjects remain.
            VisibleSubjectCount = System.Math.Max(3, layoutSlots.Count);

            ApplyClassSetupToQuarterViews();
            RefreshDeletableSubjectOptions();

            if (closeSettingsPopup)
            {
                IsSettingsPopupOpen = false;
            }

            // For a group deletion the message lists the main and sub-subject names, skipping
            // blank ones; for a single slot it shows only that slot's name.
            string deletedSubjectNames = matchedDefinition is null
                ? normalizedSubjectName
                : string.Join(", ", removedSubjectNames.Where(name => !string.IsNullOrWhiteSpace(name)));

            if (showDeletedMessage)
            {
                AppMessageBox.Show(
                    $"Deleted the subject setup and grades for: {deletedSubjectNames}.",
                    "Subject Deleted",
                    MessageBoxImage.Information);
            }

            return true;
        }

        [RelayCommand]
        private void OpenIntegratedSubjectPopup()
        {
            // The draft is reset on every open, so a previously abandoned entry does not reappear.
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
            // Caps the visible sub-subject input fields at 8.
            if (VisibleIntegratedSubSubjectCount < 8)
            {
                VisibleIntegratedSubSubjectCount++;
            }
        }

        /// <summary>
        /// Creates an integrated subject from the popup draft: a main subject plus at least two
        /// sub-subjects laid out in consecutive slots.
        /// </summary>
        [RelayCommand]
        private void AddIntegratedSubject()
        {
            string mainSubjectName = NormalizeSubjectName(IntegratedMainSubjectName);
            List<string> subSubjectNames = GetIntegratedSubSubjectNames();
            // An empty main name or zero sub-subjects is reported as incomplete; exactly one
            // sub-subject gets its own message below.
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

            // The new layout is computed without changing anything; on failure the returned
            // message is shown and the current setup stays as it is.
            if (!TryBuildIntegratedSubjectLayout(
                    mainSubjectName,
                    subSubjectNames,
                    out List<SubjectLayoutSlot> layoutSlots,
                    out Dictionary<int, int> subjectIndexMap,
                    out IntegratedSubjectDefinition? replacedDefinition,
                    out string failureMessage))
            {
                AppMessageBox.Show(
                    failureMessage,
                    "Unable To Add Integrated Subject",
                    MessageBoxImage.Warning);
                return;
            }

            // The layout is applied and the other definitions are remapped before the replaced
            // definition is removed and the new one is added.
            ApplySubjectLayout(layoutSlots, subjectIndexMap);
            RemapIntegratedSubjectDefinitions(subjectIndexMap, replacedDefinition);

            if (replacedDefinition is not null)
            {
                IntegratedSubjects.Remove(replacedDefinition);
            }

            // The main subject's slot is looked up by name in the new layout, and its sub-subjects
            // are recorded as starting in the next slot; for example, main at 4 gives StartIndex
            // 5.
            int mainSubjectIndex = layoutSlots.FindIndex(slot => SubjectNamesEqual(slot.Name, mainSubjectName));
            IntegratedSubjects.Add(new IntegratedSubjectDefinition
            {
                MainSubjectName = mainSubjectName,
                MainSubjectIndex = mainSubjectIndex,
                StartIndex = mainSubjectIndex + 1,
                IsIncludedInFinalGrade = IntegratedSubjectIsIncludedInFinalGrade,
                SubSubjectNames = subSubjectNames
            });

            ApplyClassSetupToQuarterViews();
            VisibleSubjectCount = System.Math.Max(3, layoutSlots.Count);
            RefreshDeletableSubjectOptions();
            SaveClassRankingGradeState();
            IsIntegratedSubjectPopupOpen = false;
        }

        /// <summary>
        /// Copies the subject names and integrated definitions into all five views, then rebuilds
        /// the sort criteria and refreshes, so every view shows the same setup.
        /// </summary>
        private void ApplyClassSetupToQuarterViews()
        {
            ApplyClassSetup(Q1View);
            ApplyClassSetup(Q2View);
            ApplyClassSetup(Q3View);
            ApplyClassSetup(Q4View);
            ApplyClassSetup(FinalView);
            UpdateSortCriteriaOptions();
            RefreshAllQuarterViews();
        }

        /// <summary>
        /// Refreshes each view, rebuilds the advisory rows, and increments StudentListVersion so
        /// observers of that counter know the list changed.
        /// </summary>
        private void RefreshAllQuarterViews()
        {
            Q1View.RefreshActiveQuarterForAll();
            Q2View.RefreshActiveQuarterForAll();
            Q3View.RefreshActiveQuarterForAll();
            Q4View.RefreshActiveQuarterForAll();
            FinalView.RefreshActiveQuarterForAll();
            RefreshAdvisoryStudentRows();
            StudentListVersion++;
        }

        /// <summary>
        /// Rebuilds the combined, male and female advisory lists from Students. Rows are sorted
        /// males first (false sorts before true), then by last name, first name and middle initial
        /// ignoring case, and numbered separately per gender from 1. Example: two males and one
        /// female give males 1 and 2 and the female 1, with the combined list holding the males
        /// first.
        /// </summary>
        private void RefreshAdvisoryStudentRows()
        {
            AdvisoryStudentRows.Clear();
            AdvisoryMaleStudentRows.Clear();
            AdvisoryFemaleStudentRows.Clear();

            var mappedRows = new List<ClassAdvisoryStudentRow>();
            foreach (Student student in Students)
            {
                string lastName = (student.LastName ?? string.Empty).Trim();
                string firstName = (student.FirstName ?? string.Empty).Trim();
                // Trailing periods are removed so "B." and "B" produce the same initial.
                string middleInitial = (student.MiddleInitial ?? string.Empty).Trim().TrimEnd('.');

                // The full Name is parsed only for a missing last or first name; the middle
                // initial is never taken from the parsed parts.
                if (string.IsNullOrWhiteSpace(lastName) || string.IsNullOrWhiteSpace(firstName))
                {
                    var parts = ParseStudentNameParts(student.Name);
                    if (string.IsNullOrWhiteSpace(lastName))
                    {
                        lastName = parts.LastName;
                    }

                    if (string.IsNullOrWhiteSpace(firstName))
                    {
                        firstName = parts.FirstName;
                    }
                }

                // Students with no usable name part at all get no advisory row.
                if (string.IsNullOrWhiteSpace(lastName) &&
                    string.IsNullOrWhiteSpace(firstName) &&
                    string.IsNullOrWhiteSpace(middleInitial))
                {
                    continue;
                }

                mappedRows.Add(new ClassAdvisoryStudentRow
                {
                    LastName = ToStudentNameUpperCase(lastName),
                    FirstName = ToStudentNameUpperCase(firstName),
                    MiddleInitial = ToStudentNameUpperCase(middleInitial),
                    IsFemale = student.IsFemale,
                    SourceStudent = student
                });
            }

            int maleCounter = 1;
            int femaleCounter = 1;
            foreach (ClassAdvisoryStudentRow row in mappedRows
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
        /// The value is lowercased first because TextInfo.ToTitleCase leaves words that are
        /// entirely uppercase unchanged; "ANA" becomes "Ana" only after lowering. Null or blank
        /// input gives an empty string.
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

        /// <summary>
        /// Trims the value and uppercases it with the current culture; null or blank input gives an
        /// empty string.
        /// </summary>
        private static string ToStudentNameUpperCase(string? value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            return normalized.ToUpper(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Clears the advisory add-student fields and selects the first gender option.
        /// </summary>
        private void ResetClassAdvisoryAddStudentForm()
        {
            ClassAdvisoryNewLastName = string.Empty;
            ClassAdvisoryNewFirstName = string.Empty;
            ClassAdvisoryNewMiddleInitial = string.Empty;
            ClassAdvisoryNewGender = StudentGenderOptions[0];
        }

        /// <summary>
        /// Strips trailing periods before uppercasing, so "b." becomes "B"; blank input gives an
        /// empty string.
        /// </summary>
        private static string NormalizeMiddleInitial(string? value)
        {
            string normalized = (value ?? string.Empty).Trim().TrimEnd('.');
            return string.IsNullOrWhiteSpace(normalized)
                ? string.Empty
                : ToStudentNameUpperCase(normalized);
        }

        /// <summary>
        /// Formats "Last, First M." and adds the period itself. Example: ("Reyes", "Ana", "B.")
        /// becomes "Reyes, Ana B."; with a blank initial the result is "Reyes, Ana". The initial is
        /// not uppercased here.
        /// </summary>
        private static string BuildStudentDisplayName(string lastName, string firstName, string middleInitial)
        {
            string middleSuffix = string.IsNullOrWhiteSpace(middleInitial)
                ? string.Empty
                : $" {middleInitial.Trim().TrimEnd('.')}.";

            return $"{lastName}, {firstName}{middleSuffix}".Trim();
        }

        /// <summary>
        /// Splits a "Last, Given" name at the first comma; a name without a comma is returned whole
        /// as the last name. The last given token is taken as the middle initial only when it has
        /// at most two characters after its trailing dots are removed.
        /// </summary>
        private static (string LastName, string FirstName, string MiddleInitial) ParseStudentNameParts(string? fullName)
        {
            string normalized = (fullName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            if (!normalized.Contains(','))
            {
                return (normalized, string.Empty, string.Empty);
            }

            string[] splitLastName = normalized.Split(new[] { ',' }, 2);
            string lastName = splitLastName[0].Trim();
            string givenNames = splitLastName.Length > 1 ? splitLastName[1].Trim() : string.Empty;

            if (string.IsNullOrWhiteSpace(givenNames))
            {
                return (lastName, string.Empty, string.Empty);
            }

            var tokens = givenNames.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (tokens.Count == 0)
            {
                return (lastName, string.Empty, string.Empty);
            }

            if (tokens.Count == 1)
            {
                return (lastName, tokens[0], string.Empty);
            }

            // Example: "Reyes, Ana Marie B." gives ("Reyes", "Ana Marie", "B"), while "Reyes, Ana
            // Marie" keeps "Ana Marie" as the first name because "Marie" is longer than two
            // characters.
            string tail = tokens[^1].Trim().TrimEnd('.');
            if (tail.Length <= 2)
            {
                string firstName = string.Join(" ", tokens.Take(tokens.Count - 1));
                return (lastName, firstName, tail.ToUpperInvariant());
            }

            return (lastName, givenNames, string.Empty);
        }

        /// <summary>
        /// Copies the configured period count and period name into all five views, so their labels
        /// and available periods stay in step.
        /// </summary>
        private void ApplyQuarterCountToQuarterViews()
        {
            int quarterCount = ConfiguredQuarterCount;
            string academicPeriodName = AcademicPeriodName;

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

        /// <summary>
        /// Copies all twenty slot names, blank ones included, and then the integrated definitions
        /// into the given view.
        /// </summary>
        private void ApplyClassSetup(QuarterViewModel quarterView)
        {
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

        /// <summary>
        /// Every view, the final view included, receives the same provider; null is accepted by the
        /// parameter type.
        /// </summary>
        public void SetGradesheetTemplateContextProvider(Func<QuarterViewModel, GradesheetTemplateContext?>? provider)
        {
            Q1View.GradesheetTemplateContextProvider = provider;
            Q2View.GradesheetTemplateContextProvider = provider;
            Q3View.GradesheetTemplateContextProvider = provider;
            Q4View.GradesheetTemplateContextProvider = provider;
            FinalView.GradesheetTemplateContextProvider = provider;
        }

        /// <summary>
        /// Pairs each slot's name with its teacher, drops slots whose name is blank, and trims both
        /// values, mapping a null teacher to an empty string. The order follows slot number with
        /// gaps closed; for example, a blank slot 2 leaves slot 1 followed by slot 3.
        /// </summary>
        public IReadOnlyList<GradesheetTemplateSubject> GetGradesheetTemplateSubjects()
        {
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
            .Select(subject => new GradesheetTemplateSubject(subject.Name.Trim(), subject.Teacher?.Trim() ?? string.Empty))
            .ToList();
        }

        /// <summary>
        /// Shows or hides the row selection checkboxes in all five views according to
        /// IsEditModeActive.
        /// </summary>
        private void ApplyEditModeToQuarterViews()
        {
            Q1View.ShowSelectionCheckboxes = IsEditModeActive;
            Q2View.ShowSelectionCheckboxes = IsEditModeActive;
            Q3View.ShowSelectionCheckboxes = IsEditModeActive;
            Q4View.ShowSelectionCheckboxes = IsEditModeActive;
            FinalView.ShowSelectionCheckboxes = IsEditModeActive;
        }

        /// <summary>
        /// Deselects rows in all five views.
        /// </summary>
        private void ClearQuarterSelections()
        {
            Q1View.ClearSelectedRows();
            Q2View.ClearSelectedRows();
            Q3View.ClearSelectedRows();
            Q4View.ClearSelectedRows();
            FinalView.ClearSelectedRows();
        }

        /// <summary>
        /// Copies HasUploadedNames to all five views.
        /// </summary>
        private void ApplyNamesUploadStateToQuarterViews()
        {
            Q1View.HasUploadedNames = HasUploadedNames;
            Q2View.HasUploadedNames = HasUploadedNames;
            Q3View.HasUploadedNames = HasUploadedNames;
            Q4View.HasUploadedNames = HasUploadedNames;
            FinalView.HasUploadedNames = HasUploadedNames;
        }
    }
}
