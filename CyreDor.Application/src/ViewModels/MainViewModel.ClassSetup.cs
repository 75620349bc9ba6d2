/*
 * Handles class setup and roster editing for the main view model. It saves the setup popup, adds
 * and removes class record panels, opens and closes popups, and adds, edits or deletes students in
 * the advisory list or in the selected class record tab. Methods marked [RelayCommand] reach the
 * view as generated commands; the public methods are called directly. Setup saving validates
 * first, closes the popup, then queues its refresh work on the WPF dispatcher at Background
 * priority. Roster changes follow one order: change the student collection, save state and refresh
 * views, raise a roster-changed event, then confirm with a message box.
 */
using CyreDor.Application.Services;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyreDor.Core.Models;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ClosedXML.Excel;
using CellValues = DocumentFormat.OpenXml.Spreadsheet.CellValues;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = CyreDor.Application.Services.AppMessageBox;
using Clipboard = System.Windows.Clipboard;
using ExcelFile = ClosedXML.Excel.XLWorkbook;
using ExcelWorksheet = ClosedXML.Excel.IXLWorksheet;
using ExcelRow = ClosedXML.Excel.IXLRow;
using ExcelCell = ClosedXML.Excel.IXLCell;
using ExcelBorderStyleValues = ClosedXML.Excel.XLBorderStyleValues;
using ExcelPageOrientationValues = ClosedXML.Excel.XLPageOrientation;
using ExcelPaperSize = ClosedXML.Excel.XLPaperSize;
using ExcelPassword = System.Security.SecureString;
using ExcelWorkbook = ClosedXML.Excel.XLWorkbook;
using YearMonth = System.DateTime;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Looks up the three component percentages once and writes the same values into the Q1 to
        /// Q4 header rows. When the lookup returns false, all three slots in each row are set to
        /// null, so values from an earlier setup do not stay behind. The fourth out value is
        /// discarded.
        /// </summary>
        private void ApplyClassRecordComponentPercentagesToHeaderRows()
        {
            var hasPercentages = TryGetClassRecordComponentPercentages(
                out var component1,
                out var component2,
                out var component3,
                out _);

            // Each quarter gets identical values, so this path cannot give the quarters different
            // percentages.
            ApplyWsColumnPercentages(
                Q1HeaderExtra,
                hasPercentages ? component1 : null,
                hasPercentages ? component2 : null,
                hasPercentages ? component3 : null);
            ApplyWsColumnPercentages(
                Q2HeaderExtra,
                hasPercentages ? component1 : null,
                hasPercentages ? component2 : null,
                hasPercentages ? component3 : null);
            ApplyWsColumnPercentages(
                Q3HeaderExtra,
                hasPercentages ? component1 : null,
                hasPercentages ? component2 : null,
                hasPercentages ? component3 : null);
            ApplyWsColumnPercentages(
                Q4HeaderExtra,
                hasPercentages ? component1 : null,
                hasPercentages ? component2 : null,
                hasPercentages ? component3 : null);
        }

        /// <summary>
        /// Writes component1 to index 12, component2 to ClassRecordTemplateAssessmentWsColumn and
        /// component3 to ClassRecordLegacyComponentColumnCount of one header row.
        /// EnsureClassRecordValuesLayout runs before any of these writes, because
        /// ObservableCollection's indexer throws ArgumentOutOfRangeException for an index at or
        /// past Count.
        /// </summary>
        private static void ApplyWsColumnPercentages(
            ObservableCollection<double?> row,
            double? component1,
            double? component2,
            double? component3)
        {
            EnsureClassRecordValuesLayout(row);
            SetWsColumnPercentage(row, 12, component1);
            SetWsColumnPercentage(row, ClassRecordTemplateAssessmentWsColumn, component2);
            SetWsColumnPercentage(row, ClassRecordLegacyComponentColumnCount, component3);
        }

        /// <summary>
        /// Rounds to two decimals with midpoints away from zero, so 0.125 becomes 0.13 where
        /// banker's rounding would give 0.12, and 66.6666 becomes 66.67. A null percentage stays
        /// null and clears the slot.
        /// </summary>
        private static void SetWsColumnPercentage(ObservableCollection<double?> row, int index, double? percentage)
        {
            double? rounded = percentage.HasValue
                ? Math.Round(percentage.Value, 2, MidpointRounding.AwayFromZero)
                : null;

            // Assigns only when the value differs; Nullable.Equals treats two nulls as equal. The
            // indexer setter raises a Replace notification even for an identical value, so this
            // check keeps unchanged slots from redrawing bound grids.
            if (!Nullable.Equals(row[index], rounded))
            {
                row[index] = rounded;
            }
        }

        /// <summary>
        /// Sets each slot to null in place instead of calling Clear, so Count and the column layout
        /// are kept for later indexed writes. Each assignment raises its own Replace notification,
        /// and an empty row is left as it is.
        /// </summary>
        private static void ClearClassRecordSupplementRow(ObservableCollection<double?> row)
        {
            for (var index = 0; index < row.Count; index++)
            {
                row[index] = null;
            }
        }

        /// <summary>
        /// Validates, closes the setup popup, then takes one of two paths. In class record mode it
        /// defers entry normalization and label refreshes. Otherwise it trims the section name,
        /// stops on duplicate subject names, normalizes the twenty subject names and defers the
        /// quarter-view rebuild.
        /// </summary>
        [RelayCommand]
        private void SaveClassSetup()
        {
            // An invalid setup shows a message and returns before IsSetupPopupOpen is cleared, so
            // the popup stays open for correction.
            if (!CanSaveClassSetup())
            {
                ShowInvalidClassSetupMessage();
                return;
            }

            ShouldPromptMaximizeAfterSetup = true;
            IsSetupPopupOpen = false;

            if (IsClassRecordMode)
            {
                // BeginInvoke returns at once and runs the lambda later on the UI thread.
                // Background priority is below input and render, so the popup close is processed
                // before the refresh work starts.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Normalize, sync and refresh run in this order. ClassInfoLabel and
                    // PageSubtitle are raised last, so bindings re-read them only after the
                    // entries are settled.
                    NormalizeClassRecordEntries();
                    SyncLegacyClassRecordFields();
                    RefreshConfiguredClassRecordEntries();
                    OnPropertyChanged(nameof(ClassInfoLabel));
                    OnPropertyChanged(nameof(PageSubtitle));
                }), DispatcherPriority.Background);

                return;
            }

            // A null section name becomes an empty string before trimming, so SectionName is
            // non-null from here on.
            SectionName = (SectionName ?? string.Empty).Trim();

            // Duplicates are checked on the raw names, before NormalizeSubjectName. A non-empty
            // result returns with none of the twenty names rewritten and no deferred refresh
            // queued.
            var duplicateSubjects = GetDuplicateSubjectNames();
            if (duplicateSubjects.Count > 0)
            {
                ShowDuplicateSubjectMessage(duplicateSubjects);
                return;
            }

            // Each name goes back through its property setter, so change notifications fire per
            // subject before the queued refresh runs.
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

            // Queued after normalization, so the quarter views, visible subject count, sort
            // criteria and deletable-subject options are rebuilt from the final names. The upload
            // hint is shown only while HasUploadedNames is false.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyClassSetupToQuarterViews();
                OnPropertyChanged(nameof(ClassInfoLabel));
                EnsureVisibleSubjectCountMatchesFilledSubjects();
                UpdateSortCriteriaOptions();
                RefreshDeletableSubjectOptions();
                ShowUploadNamesHint = !HasUploadedNames;
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Does nothing while CanAddMoreClasses is false; otherwise it appends one blank
        /// ClassRecordEntry.
        /// </summary>
        [RelayCommand]
        private void AddAnotherClass()
        {
            if (!CanAddMoreClasses)
            {
                return;
            }

            ClassRecordEntries.Add(new ClassRecordEntry());
        }

        /// <summary>
        /// Removes a setup panel. When the entry also has a configured class record, its indexed
        /// state and tab go too, and the selection is moved to a tab that still exists.
        /// </summary>
        [RelayCommand]
        private void RemoveClassRecordEntry(ClassRecordEntry entry)
        {
            // A null entry, or one not in ClassRecordEntries, is ignored with no prompt.
            if (entry is null || !ClassRecordEntries.Contains(entry))
            {
                return;
            }

            // A value of -1 means the panel has no configured class record, so only the setup row
            // is removed and the branches below that use the index are skipped.
            var configuredIndex = ConfiguredClassRecordEntries.IndexOf(entry);

            // The prompt wording depends on whether saved class data will be lost. Cancel returns
            // before anything has been changed.
            if (!ConfirmRemoveClassRecordEntry(entry, configuredIndex >= 0))
            {
                return;
            }

            // The count and selection are read before any removal, so the new selected index is
            // worked out against the old list. A negative SelectedClassRecordIndex is treated as
            // 0. When the entry is not configured, the selection is kept as it was.
            var previousEntryCount = ConfiguredClassRecordEntries.Count;
            var previousSelectedIndex = Math.Max(0, SelectedClassRecordIndex);
            var expectedSelectedIndex = configuredIndex >= 0
                ? GetSelectedClassRecordIndexAfterRemoval(previousSelectedIndex, configuredIndex, previousEntryCount)
                : previousSelectedIndex;

            if (configuredIndex >= 0)
            {
                // Runtime state is captured first, while previousSelectedIndex still points at the
                // class it pointed at before removal. Indexed state is removed next, and the
                // selection is prepared against the reduced count: 3 entries become 2, and 1 entry
                // becomes 0 through Math.Max.
                CaptureClassRecordRuntimeState(previousSelectedIndex);
                RemoveClassRecordIndexedState(configuredIndex);
                PrepareClassRecordSelectionForRemoval(expectedSelectedIndex, Math.Max(0, previousEntryCount - 1));
            }

            // The setup entry is removed only after its indexed state, then the legacy fields and
            // the configured list are rebuilt from the shorter ClassRecordEntries.
            ClassRecordEntries.Remove(entry);
            SyncLegacyClassRecordFields();
            EnsureClassRecordEntryRow();
            RefreshConfiguredClassRecordEntries();

            // Only a configured removal restores the selection, refreshes the analysis rows when
            // that popup is open, and raises ClassRecordStudentRosterChanged.
            if (configuredIndex >= 0)
            {
                RestoreClassRecordSelectionAfterRemoval(expectedSelectedIndex);
                OnPropertyChanged(nameof(HasAnyClassRecordStudentNames));
                if (IsTestResultAnalysisPopupOpen)
                {
                    RefreshTestResultAnalysisTopRows();
                }

                ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
            }

            // Raised in both cases so bindings re-read these values after the entry list has
            // changed.
            OnPropertyChanged(nameof(ClassInfoLabel));
            OnPropertyChanged(nameof(PageSubtitle));
            OnPropertyChanged(nameof(EditClassRecordComponentsTargetText));
            OnPropertyChanged(nameof(CanAddMoreClasses));
        }

        /// <summary>
        /// Uses the entry's trimmed dropdown label as the panel name, or a generic phrase when the
        /// label is blank. The data-loss sentence is added only when configured state exists. A
        /// true result lets the removal go ahead.
        /// </summary>
        private static bool ConfirmRemoveClassRecordEntry(ClassRecordEntry entry, bool hasConfiguredClassRecordState)
        {
            var panelName = string.IsNullOrWhiteSpace(entry.ClassRecordDropdownLabel)
                ? "this class setup panel"
                : entry.ClassRecordDropdownLabel.Trim();

            var message = hasConfiguredClassRecordState
                ? $"Delete {panelName} from Class Setup? This will also remove its Class Record tab and saved class data."
                : $"Delete {panelName} from Class Setup?";

            return MessageBox.ShowChoice(
                message,
                "Delete Class",
                "Delete Class",
                "Cancel",
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Criteria and preview are rebuilt before the popup opens, so it shows the current subject
        /// setup.
        /// </summary>
        [RelayCommand]
        private void OpenSortPopup()
        {
            UpdateSortCriteriaOptions();
            RefreshSortPreview();
            IsSortPopupOpen = true;
        }

        /// <summary>
        /// The factory-reset prompt is reset on open as well as on close, so its state does not
        /// carry over between openings. The two remarks labels are re-raised so they are re-read
        /// before the popup shows.
        /// </summary>
        [RelayCommand]
        private void OpenSettingsPopup()
        {
            RefreshDeletableSubjectOptions();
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
        /// Two-step command. The first press only turns IsEditModeActive on. A press while it is on
        /// opens the editor from the current selection and leaves the flag for the editor to clear.
        /// </summary>
        [RelayCommand]
        private void ToggleEditMode()
        {
            if (!IsEditModeActive)
            {
                IsEditModeActive = true;
            }
            else
            {
                OpenEditStudentPopupFromSelection();
            }
        }

        /// <summary>
        /// Same two-step pattern for the advisory list, but edit mode is left only when the edit
        /// popup actually opened. With no selection or more than one, a warning shows and edit mode
        /// stays on so the selection can be corrected.
        /// </summary>
        [RelayCommand]
        private void ToggleClassAdvisoryEditMode()
        {
            if (!IsClassAdvisoryEditMode)
            {
                IsClassAdvisoryEditMode = true;
                return;
            }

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

        /// <summary>
        /// Leaves advisory edit mode and resets the form before showing it. Closing resets the form
        /// again, so a cancelled entry leaves no values behind.
        /// </summary>
        [RelayCommand]
        private void OpenClassAdvisoryAddStudentPopup()
        {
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

        /// <summary>
        /// Names are upper-cased and the middle initial normalized before validation, so input of
        /// only spaces fails the blank check. Gender must be chosen here; any value other than
        /// "Female" (case-insensitive) is stored as male.
        /// </summary>
        [RelayCommand]
        private void SaveClassAdvisoryNewStudent()
        {
            var lastName = ToStudentNameUpperCase(ClassAdvisoryNewLastName);
            var firstName = ToStudentNameUpperCase(ClassAdvisoryNewFirstName);
            var middleInitial = NormalizeMiddleInitial(ClassAdvisoryNewMiddleInitial);
            var gender = (ClassAdvisoryNewGender ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(lastName) || string.IsNullOrWhiteSpace(firstName))
            {
                MessageBox.Show("Please enter the student's last name and first name before saving.", "Incomplete Student Details", MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(gender))
            {
                MessageBox.Show("Please select the student's gender.", "Incomplete Student Details", MessageBoxImage.Warning);
                return;
            }

            var displayName = BuildStudentDisplayName(lastName, firstName, middleInitial);

            // A student counts as a duplicate when the built display name matches, or when last
            // name, first name and middle initial all match. Comparisons ignore case under the
            // current culture, and trailing periods are stripped from the stored initial first, so
            // "A." matches "A".
            var isDuplicateStudent = Students.Any(student =>
                string.Equals(student.Name?.Trim(), displayName, StringComparison.CurrentCultureIgnoreCase)
                || (string.Equals(student.LastName?.Trim(), lastName, StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(student.FirstName?.Trim(), firstName, StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(student.MiddleInitial?.Trim().TrimEnd('.'), middleInitial, StringComparison.CurrentCultureIgnoreCase)));

            if (isDuplicateStudent)
            {
                MessageBox.Show($"{displayName} is already in the class advisory list.", "Duplicate Student", MessageBoxImage.Warning);
                return;
            }

            // Advisory students start with empty quarter lists and four Extra rows of 39 nulls
            // each. SaveAddedStudent uses the same row length.
            var student = new Student
            {
                Name = displayName,
                LastName = lastName,
                FirstName = firstName,
                MiddleInitial = middleInitial,
                IsFemale = string.Equals(gender, "Female", StringComparison.OrdinalIgnoreCase),
                Q1 = new ObservableCollection<double?>(),
                Q2 = new ObservableCollection<double?>(),
                Q3 = new ObservableCollection<double?>(),
                Q4 = new ObservableCollection<double?>(),
                Q1Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
                Q2Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
                Q3Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
                Q4Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39))
            };

            // The order is: add, mark names as uploaded, re-sort, push upload state to the quarter
            // views, save grade state, then refresh the views. The roster event fires only after
            // the popup is closed and the form reset.
            Students.Add(student);
            HasUploadedNames = true;
            ReorderStudentsAlphabetically();
            ApplyNamesUploadStateToQuarterViews();
            SaveClassRankingGradeState();
            RefreshAllQuarterViews();

            IsClassAdvisoryAddStudentPopupOpen = false;
            ResetClassAdvisoryAddStudentForm();
            AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);

            MessageBox.Show($"{displayName} added successfully.", "Student Added", MessageBoxImage.Information);
        }

        /// <summary>
        /// Only selected rows with a SourceStudent count, and Distinct merges rows that point at
        /// the same student. The prompt therefore counts students, not rows.
        /// </summary>
        [RelayCommand]
        private void DeleteSelectedClassAdvisoryStudent()
        {
            var selectedRows = AdvisoryStudentRows
                .Where(row => row.IsSelected && row.SourceStudent is not null)
                .ToList();

            if (selectedRows.Count == 0)
            {
                MessageBox.Show("Please select at least one student before deleting.", "No Student Selected", MessageBoxImage.Warning);
                return;
            }

            var selectedStudents = selectedRows.Select(row => row.SourceStudent).Distinct().ToList();
            // Distinct keeps first-seen order, so selectedStudents[0] is the student of
            // selectedRows[0]. That is why the name fallback below reads that row.
            if (selectedStudents[0] is not { } selectedStudent)
            {
                return;
            }

            // Falls back to "First Last" from the row when the student's Name is blank.
            var studentName = string.IsNullOrWhiteSpace(selectedStudent.Name)
                ? $"{selectedRows[0].FirstName} {selectedRows[0].LastName}".Trim()
                : selectedStudent.Name.Trim();

            if (!MessageBox.ShowChoice(
                    selectedStudents.Count == 1
                        ? $"Delete {studentName} from the Official List?"
                        : $"Delete the {selectedStudents.Count} selected students from the Official List?",
                    selectedStudents.Count == 1 ? "Confirm Delete" : "Confirm Bulk Delete",
                    "Delete",
                    "Cancel",
                    MessageBoxImage.Warning))
            {
                return;
            }

            // Students are removed by reference. Grade state is then saved and views refreshed
            // before edit mode and the selection are cleared.
            foreach (var student in selectedStudents)
            {
                Students.Remove(student);
            }

            SaveClassRankingGradeState();
            RefreshAllQuarterViews();

            IsClassAdvisoryEditMode = false;
            ClearEditSelection();
            AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);

            MessageBox.Show(
                selectedStudents.Count == 1
                    ? $"{studentName} was deleted successfully."
                    : $"{selectedStudents.Count} students were deleted successfully.",
                selectedStudents.Count == 1 ? "Student Deleted" : "Students Deleted",
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Takes the advisory rows that are selected and have a student, and passes them to the
        /// shared editor opener.
        /// </summary>
        private void OpenEditSelectedStudentsFromAdvisory()
        {
            var selectedRows = AdvisoryStudentRows
                .Where(row => row.IsSelected && row.SourceStudent is not null)
                .ToList();

            OpenEditSelectedStudentRows(selectedRows);
        }

        /// <summary>
        /// Needs exactly one row with a SourceStudent; zero or several show a warning and change
        /// nothing. On success it fills the criteria from the configured subjects and records the
        /// student. It clears that row's IsSelected flag and fills the form with the student's
        /// name, gender and status.
        /// </summary>
        public void OpenEditSelectedStudentRows(IEnumerable<ClassAdvisoryStudentRow> selectedRows)
        {
            var selectedStudentRows = selectedRows
                .Where(row => row.SourceStudent is not null)
                .ToList();

            if (selectedStudentRows.Count == 0)
            {
                MessageBox.Show("Please select one student before clicking Edit.", "No Student Selected", MessageBoxImage.Warning);
                return;
            }

            if (selectedStudentRows.Count > 1)
            {
                MessageBox.Show("Please select only one student to edit.", "Select One Student", MessageBoxImage.Warning);
                return;
            }

            // Criteria are rebuilt on each open so they follow the current subject setup. The
            // first is preselected below, or an empty string when no subjects are configured.
            EditGradeCriteriaOptions.Clear();
            foreach (var subjectName in GetConfiguredSubjectNames())
            {
                EditGradeCriteriaOptions.Add(subjectName);
            }

            SelectedEditStudentNames.Clear();
            _selectedEditStudents.Clear();
            foreach (var row in selectedStudentRows)
            {
                SelectedEditStudentNames.Add((row.SourceStudent?.Name ?? string.Empty).Trim());
                _selectedEditStudents.Add(row.SourceStudent!);
                row.IsSelected = false;
            }

            EditStudentName = selectedStudentRows.Count == 1
                ? (selectedStudentRows[0].SourceStudent?.Name ?? string.Empty).Trim()
                : string.Empty;
            SelectedEditStudentGender = selectedStudentRows.Count == 1 && (selectedStudentRows[0].SourceStudent?.IsFemale ?? false)
                ? "Female"
                : "Male";
            SelectedEditGradeCriterion = EditGradeCriteriaOptions.FirstOrDefault() ?? string.Empty;
            EditGradeValue = string.Empty;
            // Status is normalized before matching. The two flags are separate comparisons, so any
            // other status leaves both false.
            var selectedStudentStatus = selectedStudentRows.Count == 1
                ? NormalizeStudentStatus(_selectedEditStudents[0].Status)
                : string.Empty;
            IsTransferredOutSelected = string.Equals(selectedStudentStatus, "TRANSFERRED OUT", StringComparison.OrdinalIgnoreCase);
            IsDroppedOutSelected = string.Equals(selectedStudentStatus, "DROPPED OUT", StringComparison.OrdinalIgnoreCase);

            // IsEditModeActive is cleared as the popup opens, so ToggleEditMode's next press turns
            // edit mode on again rather than reopening the editor.
            IsEditModeActive = false;
            IsEditStudentPopupOpen = true;
            OnPropertyChanged(nameof(CanEditSelectedStudentName));
        }

        /// <summary>
        /// Adds to the class record tab at SelectedClassRecordIndex, getting or creating that tab's
        /// collection first. The same duplicate rule as the advisory path applies, but only within
        /// this tab. No Extra rows are set here; EnsureClassRecordQuarterCapacity is applied to the
        /// new student before it is inserted.
        /// </summary>
        public void AddStudentToSelectedClassRecord(string lastName, string firstName, string middleInitial, string gender)
        {
            var normalizedLastName = ToStudentNameUpperCase(lastName);
            var normalizedFirstName = ToStudentNameUpperCase(firstName);
            var normalizedMiddleInitial = NormalizeMiddleInitial(middleInitial);
            var displayName = BuildStudentDisplayName(normalizedLastName, normalizedFirstName, normalizedMiddleInitial);
            var students = GetOrCreateClassRecordStudentsCollection(SelectedClassRecordIndex);

            var isDuplicateStudent = students.Any(student =>
                string.Equals(student.Name?.Trim(), displayName, StringComparison.CurrentCultureIgnoreCase)
                || (string.Equals(student.LastName?.Trim(), normalizedLastName, StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(student.FirstName?.Trim(), normalizedFirstName, StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(student.MiddleInitial?.Trim().TrimEnd('.'), normalizedMiddleInitial, StringComparison.CurrentCultureIgnoreCase)));

            if (isDuplicateStudent)
            {
                MessageBox.Show($"{displayName} is already in this class tab.", "Duplicate Student", MessageBoxImage.Warning);
                return;
            }

            var student = new Student
            {
                Name = displayName,
                LastName = normalizedLastName,
                FirstName = normalizedFirstName,
                MiddleInitial = normalizedMiddleInitial,
                IsFemale = string.Equals(gender, "Female", StringComparison.OrdinalIgnoreCase),
                Q1 = new ObservableCollection<double?>(),
                Q2 = new ObservableCollection<double?>(),
                Q3 = new ObservableCollection<double?>(),
                Q4 = new ObservableCollection<double?>()
            };
            EnsureClassRecordQuarterCapacity(student);

            // The new student is appended, the whole list sorted, and ReplaceRange swaps the
            // collection's contents in one call instead of inserting at a computed position.
            var orderedStudents = SortStudentsAlphabetically(students.Concat(new[] { student })).ToList();
            students.ReplaceRange(orderedStudents);

            RefreshCurrentClassRecordStudents();
            ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
            MessageBox.Show($"{displayName} added successfully.", "Student Added", MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns true only when students were removed. It returns false for an empty selection,
        /// for rows whose student is not in this tab's collection, or for a cancelled prompt. The
        /// Contains filter keeps rows from another list from removing anything here.
        /// </summary>
        public bool RemoveStudentsFromSelectedClassRecord(IEnumerable<ClassAdvisoryStudentRow> selectedRows)
        {
            var students = GetOrCreateClassRecordStudentsCollection(SelectedClassRecordIndex);
            var selectedStudents = selectedRows
                .Where(row => row.SourceStudent is not null)
                .Select(row => row.SourceStudent)
                .Where(students.Contains)
                .Distinct()
                .ToList();

            if (selectedStudents.Count == 0)
            {
                MessageBox.Show("Please select one student before removing.", "No Student Selected", MessageBoxImage.Warning);
                return false;
            }

            var firstStudentName = GetClassRecordStudentDisplayName(selectedStudents[0]);

            if (!MessageBox.ShowChoice(
                    selectedStudents.Count == 1
                        ? $"Remove {firstStudentName} from this class tab?"
                        : $"Remove the {selectedStudents.Count} selected students from this class tab?",
                    selectedStudents.Count == 1 ? "Confirm Remove" : "Confirm Bulk Remove",
                    "Remove",
                    "Cancel",
                    MessageBoxImage.Warning))
            {
                return false;
            }

            // After removal, grade state is saved and both quarter and class record views are
            // refreshed. HasAnyClassRecordStudentNames is raised again because the tab may now be
            // empty.
            foreach (var student in selectedStudents)
            {
                students.Remove(student);
            }

            SaveClassRankingGradeState();
            RefreshAllQuarterViews();
            RefreshCurrentClassRecordStudents();
            OnPropertyChanged(nameof(HasAnyClassRecordStudentNames));
            ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);

            MessageBox.Show(
                selectedStudents.Count == 1
                    ? $"{firstStudentName} was removed successfully."
                    : $"{selectedStudents.Count} students were removed successfully.",
                selectedStudents.Count == 1 ? "Student Removed" : "Students Removed",
                MessageBoxImage.Information);
            return true;
        }

        /// <summary>
        /// Leaves edit mode and clears quarter selections without opening the editor.
        /// </summary>
        [RelayCommand]
        private void CancelEditMode()
        {
            IsEditModeActive = false;
            ClearQuarterSelections();
        }

        /// <summary>
        /// Opens with an empty name and the first gender option. StudentGenderOptions must hold at
        /// least one item, or index 0 throws.
        /// </summary>
        [RelayCommand]
        private void OpenAddStudentPopup()
        {
            NewStudentName = string.Empty;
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

        /// <summary>
        /// Single-field variant: only Name is set, with no separate last name, first name or middle
        /// initial, and gender comes from the selected option. After adding, it only re-sorts and
        /// refreshes views, without the upload-state and grade-state calls made by
        /// SaveClassAdvisoryNewStudent.
        /// </summary>
        [RelayCommand]
        private void SaveAddedStudent()
        {
            var studentName = ToStudentNameUpperCase(NewStudentName);
            if (string.IsNullOrWhiteSpace(studentName))
            {
                MessageBox.Show("Please enter the student name before adding a student.", "Incomplete Student Details", MessageBoxImage.Warning);
                return;
            }

            var student = new Student
            {
                Name = studentName,
                IsFemale = string.Equals(SelectedNewStudentGender, "Female", StringComparison.OrdinalIgnoreCase),
                Q1 = new ObservableCollection<double?>(),
                Q2 = new ObservableCollection<double?>(),
                Q3 = new ObservableCollection<double?>(),
                Q4 = new ObservableCollection<double?>(),
                Q1Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
                Q2Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
                Q3Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)),
                Q4Extra = new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39))
            };

            Students.Add(student);
            ReorderStudentsAlphabetically();
            RefreshAllQuarterViews();
            IsAddStudentPopupOpen = false;
            NewStudentName = string.Empty;
            SelectedNewStudentGender = StudentGenderOptions[0];
            AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);

            MessageBox.Show($"{studentName} added successfully.", "Student Added", MessageBoxImage.Information);
        }

        [RelayCommand]
        private void CloseSortPopup()
        {
            IsSortPopupOpen = false;
        }

        /// <summary>
        /// Fields are loaded before IsRemarksPopupOpen is set, so the popup opens with them already
        /// filled.
        /// </summary>
        [RelayCommand]
        private void OpenRemarksPopup()
        {
            LoadRemarksEditorFields();
            IsRemarksPopupOpen = true;
        }

        [RelayCommand]
        private void CloseRemarksPopup()
        {
            IsRemarksPopupOpen = false;
        }

        /// <summary>
        /// Shows one more remarks rule field, capped at 8. From 7 it goes to 8, and at 8 further
        /// presses do nothing.
        /// </summary>
        [RelayCommand]
        private void AddRemarksRuleField()
        {
            if (VisibleRemarksRuleCount < 8)
            {
                VisibleRemarksRuleCount++;
            }
        }
    }
}
