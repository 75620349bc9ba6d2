/*
 * Builds and maintains a per-student tagging grid from the main view model's student list: three
 * fixed checkbox columns, a status flag, and any number of user-added status columns. The
 * constructor loads the persisted store, restores the column definitions and builds the rows while
 * saving is suppressed, then saves once. Each rebuild carries check state across by matching
 * students first by positive id and then by sex plus normalized name, looking at the current rows
 * before the stored snapshot. Column changes and the watched row checkbox changes are pushed to
 * the main view model and written back through TaggingStoreService. The edit and export popups
 * work on separate working lists; the edit list is applied only by SaveEditStatusPopup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public class TaggingViewModel : ObservableObject
    {
        /// <summary>
        /// Supplies the students and receives the column definitions and per-student selections;
        /// the constructor hooks its PropertyChanged and FactoryResetCompleted events.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Students whose PropertyChanged is currently hooked. HashSet.Add and Remove return false
        /// on a repeat, which keeps a student from being hooked twice or unhooked when it was never
        /// hooked.
        /// </summary>
        private readonly HashSet<Student> _observedStudents = new();
        /// <summary>
        /// The students collection instance whose CollectionChanged is hooked. It is compared by
        /// reference so the same instance is not subscribed again.
        /// </summary>
        private ObservableCollection<Student>? _subscribedStudents;
        /// <summary>
        /// Last loaded or successfully saved snapshot. RebuildRows uses its Students as the
        /// fallback source of row state, and SaveTaggingState checks it before overwriting
        /// anything.
        /// </summary>
        private TaggingStore _taggingStore;
        /// <summary>
        /// True only while the constructor restores state, so the saves inside RebuildRows do
        /// nothing until restoring is complete.
        /// </summary>
        private bool _isApplyingTaggingStore;

        private bool _isAddStatusPopupOpen;
        private bool _isEditStatusPopupOpen;
        private bool _isExportStatusPopupOpen;
        private bool _isAllExportStatusesSelected;
        /// <summary>
        /// Raised while code, rather than the user, changes the select-all flag or the item
        /// selections, so the select-all setter does not push its value back onto every option.
        /// </summary>
        private bool _isUpdatingExportSelection;
        private bool _isStatusColumnVisible;
        /// <summary>
        /// The three fixed columns start visible. They are hidden only when removed in the edit
        /// popup and saved.
        /// </summary>
        private bool _isCheckAColumnVisible = true;
        private bool _isCheckBColumnVisible = true;
        private bool _isCheckCColumnVisible = true;
        private string _statusColumnHeader = "Status";
        private string _checkAHeader = "4Ps Beneficiary";
        private string _checkBHeader = "PWD";
        private string _checkCHeader = "ARAL";
        private string _newStatusColumnName = string.Empty;

        /// <summary>
        /// One row per student with a non-blank name. RebuildRows replaces the whole list rather
        /// than patching it.
        /// </summary>
        public ObservableCollection<TaggingRow> Rows { get; } = new();
        public ObservableCollection<StatusColumnDefinition> AdditionalStatusColumns { get; } = new();
        /// <summary>
        /// Working copy for the edit popup. Renames and deletions here take effect only in
        /// SaveEditStatusPopup.
        /// </summary>
        public ObservableCollection<EditableColumnHeaderItem> EditableColumnHeaders { get; } = new();
        /// <summary>
        /// One option per visible fixed column and per additional column, rebuilt each time the
        /// export popup opens.
        /// </summary>
        public ObservableCollection<ExportStatusSelectionItem> ExportStatusOptions { get; } = new();

        public IRelayCommand OpenAddStatusPopupCommand { get; }
        public IRelayCommand ConfirmAddStatusColumnCommand { get; }
        public IRelayCommand CancelAddStatusPopupCommand { get; }
        public IRelayCommand OpenEditStatusPopupCommand { get; }
        public IRelayCommand SaveEditStatusPopupCommand { get; }
        public IRelayCommand CancelEditStatusPopupCommand { get; }
        public IRelayCommand OpenExportStatusPopupCommand { get; }
        public IRelayCommand CancelExportStatusPopupCommand { get; }
        public IRelayCommand<EditableColumnHeaderItem> DeleteStatusColumnCommand { get; }

        public string PageTitle => "Tagging";
        public string PageSubtitle => "No. | Students Name | status and checkboxes";

        public bool IsAddStatusPopupOpen
        {
            get => _isAddStatusPopupOpen;
            set => SetProperty(ref _isAddStatusPopupOpen, value);
        }

        public bool IsStatusColumnVisible
        {
            get => _isStatusColumnVisible;
            set => SetProperty(ref _isStatusColumnVisible, value);
        }

        public bool IsCheckAColumnVisible
        {
            get => _isCheckAColumnVisible;
            set => SetProperty(ref _isCheckAColumnVisible, value);
        }

        public bool IsCheckBColumnVisible
        {
            get => _isCheckBColumnVisible;
            set => SetProperty(ref _isCheckBColumnVisible, value);
        }

        public bool IsCheckCColumnVisible
        {
            get => _isCheckCColumnVisible;
            set => SetProperty(ref _isCheckCColumnVisible, value);
        }

        public bool IsEditStatusPopupOpen
        {
            get => _isEditStatusPopupOpen;
            set => SetProperty(ref _isEditStatusPopupOpen, value);
        }

        public bool IsExportStatusPopupOpen
        {
            get => _isExportStatusPopupOpen;
            set => SetProperty(ref _isExportStatusPopupOpen, value);
        }

        public bool IsAllExportStatusesSelected
        {
            get => _isAllExportStatusesSelected;
            // SetProperty returns false when the value is unchanged, so nothing is propagated
            // then. When code raises the guard, only the field changes. A user toggle copies the
            // new value to every option.
            set
            {
                if (!SetProperty(ref _isAllExportStatusesSelected, value))
                    return;

                if (_isUpdatingExportSelection)
                    return;

                SetAllExportStatusSelections(value);
            }
        }

        public string StatusColumnHeader
        {
            get => _statusColumnHeader;
            set => SetProperty(ref _statusColumnHeader, value);
        }

        public string CheckAHeader
        {
            get => _checkAHeader;
            set => SetProperty(ref _checkAHeader, value);
        }

        public string CheckBHeader
        {
            get => _checkBHeader;
            set => SetProperty(ref _checkBHeader, value);
        }

        public string CheckCHeader
        {
            get => _checkCHeader;
            set => SetProperty(ref _checkCHeader, value);
        }

        public string NewStatusColumnName
        {
            get => _newStatusColumnName;
            set => SetProperty(ref _newStatusColumnName, value);
        }

        /// <summary>
        /// Order matters here. Load the store, wire the commands and events, subscribe to the
        /// students, restore the definitions, rebuild the rows under the save guard, then save
        /// once.
        /// </summary>
        public TaggingViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            _taggingStore = TaggingStoreService.LoadForCurrentUser();
            OpenAddStatusPopupCommand = new RelayCommand(OpenAddStatusPopup);
            ConfirmAddStatusColumnCommand = new RelayCommand(ConfirmAddStatusColumn);
            CancelAddStatusPopupCommand = new RelayCommand(CancelAddStatusPopup);
            OpenEditStatusPopupCommand = new RelayCommand(OpenEditStatusPopup);
            SaveEditStatusPopupCommand = new RelayCommand(SaveEditStatusPopup);
            CancelEditStatusPopupCommand = new RelayCommand(CancelEditStatusPopup);
            OpenExportStatusPopupCommand = new RelayCommand(OpenExportStatusPopup);
            CancelExportStatusPopupCommand = new RelayCommand(CancelExportStatusPopup);
            DeleteStatusColumnCommand = new RelayCommand<EditableColumnHeaderItem>(DeleteStatusColumn);

            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
            _mainViewModel.FactoryResetCompleted += ResetTaggingState;
            // Subscribing before the first rebuild means later student additions, removals and
            // renames trigger RebuildRows.
            SubscribeToStudentsCollection(_mainViewModel.Students);
            // The try/finally clears the guard even if restoring or rebuilding throws, so later
            // saves are not blocked for good.
            _isApplyingTaggingStore = true;
            try
            {
                RestoreTaggingState();
                RebuildRows();
            }
            finally
            {
                _isApplyingTaggingStore = false;
            }
            // This one save persists the trimmed or defaulted headers and the freshly matched rows
            // that the guarded rebuild skipped.
            SaveTaggingState();
        }

        private void OpenAddStatusPopup()
        {
            NewStatusColumnName = string.Empty;
            IsAddStatusPopupOpen = true;
        }

        private void ConfirmAddStatusColumn()
        {
            // A blank name falls back to a numbered default. With two columns already present, an
            // empty input gives "Status 3". The key is "Status_" plus a GUID in "N" format, and
            // SaveEditStatusPopup relies on that prefix to recognize additional columns.
            var trimmedName = (NewStatusColumnName ?? string.Empty).Trim();
            var columnName = string.IsNullOrWhiteSpace(trimmedName) ? $"Status {AdditionalStatusColumns.Count + 1}" : trimmedName;
            var definition = new StatusColumnDefinition
            {
                ColumnKey = $"Status_{Guid.NewGuid():N}",
                ColumnName = columnName
            };

            AdditionalStatusColumns.Add(definition);

            // Each existing row is told about the new key before all rows are synced and the state
            // is saved.
            foreach (var row in Rows)
            {
                row.EnsureAdditionalStatusKey(definition.ColumnKey);
            }

            SyncTaggingDefinitionsToMainViewModel();
            SyncAllRowsToMainViewModel();
            SaveTaggingState();
            IsAddStatusPopupOpen = false;
        }

        private void CancelAddStatusPopup()
        {
            IsAddStatusPopupOpen = false;
        }

        private void OpenEditStatusPopup()
        {
            // Rebuilds the working list from the current headers. The three fixed columns are
            // added even when currently hidden, so saving without deleting them again makes them
            // visible.
            EditableColumnHeaders.Clear();
            EditableColumnHeaders.Add(new EditableColumnHeaderItem
            {
                ColumnKey = "CheckA",
                ColumnName = CheckAHeader,
                IsDeletable = true
            });
            EditableColumnHeaders.Add(new EditableColumnHeaderItem
            {
                ColumnKey = "CheckB",
                ColumnName = CheckBHeader,
                IsDeletable = true
            });
            EditableColumnHeaders.Add(new EditableColumnHeaderItem
            {
                ColumnKey = "CheckC",
                ColumnName = CheckCHeader,
                IsDeletable = true
            });
            foreach (var column in AdditionalStatusColumns)
            {
                EditableColumnHeaders.Add(new EditableColumnHeaderItem
                {
                    ColumnKey = column.ColumnKey,
                    ColumnName = column.ColumnName,
                    IsDeletable = true
                });
            }

            IsEditStatusPopupOpen = true;
        }

        private void SaveEditStatusPopup()
        {
            var checkA = EditableColumnHeaders.FirstOrDefault(item => item.ColumnKey == "CheckA");
            var checkB = EditableColumnHeaders.FirstOrDefault(item => item.ColumnKey == "CheckB");
            var checkC = EditableColumnHeaders.FirstOrDefault(item => item.ColumnKey == "CheckC");
            // For each fixed column, being present in the working list means visible, with its
            // trimmed name or the default when blank. Being absent means hidden, with the header
            // reset to its default.
            if (checkA is not null)
            {
                var normalized = (checkA.ColumnName ?? string.Empty).Trim();
                CheckAHeader = string.IsNullOrWhiteSpace(normalized) ? "4Ps Beneficiary" : normalized;
                IsCheckAColumnVisible = true;
            }
            else
            {
                IsCheckAColumnVisible = false;
                CheckAHeader = "4Ps Beneficiary";
            }

            if (checkB is not null)
            {
                var normalized = (checkB.ColumnName ?? string.Empty).Trim();
                CheckBHeader = string.IsNullOrWhiteSpace(normalized) ? "PWD" : normalized;
                IsCheckBColumnVisible = true;
            }
            else
            {
                IsCheckBColumnVisible = false;
                CheckBHeader = "PWD";
            }

            if (checkC is not null)
            {
                var normalized = (checkC.ColumnName ?? string.Empty).Trim();
                CheckCHeader = string.IsNullOrWhiteSpace(normalized) ? "ARAL" : normalized;
                IsCheckCColumnVisible = true;
            }
            else
            {
                IsCheckCColumnVisible = false;
                CheckCHeader = "ARAL";
            }
            // Additional columns are recognized by the "Status_" key prefix. Blank names become
            // "Status".
            var editedStatusColumns = EditableColumnHeaders
                .Where(item => item.ColumnKey.StartsWith("Status_", StringComparison.Ordinal))
                .Select(item => new StatusColumnDefinition
                {
                    ColumnKey = item.ColumnKey,
                    ColumnName = string.IsNullOrWhiteSpace(item.ColumnName) ? "Status" : item.ColumnName.Trim()
                })
                .ToList();

            var editedKeys = editedStatusColumns
                .Select(item => item.ColumnKey)
                .ToHashSet(StringComparer.Ordinal);

            // Drops the columns deleted in the popup. The loop runs backwards so RemoveAt does not
            // shift entries still to be visited.
            for (var index = AdditionalStatusColumns.Count - 1; index >= 0; index--)
            {
                if (!editedKeys.Contains(AdditionalStatusColumns[index].ColumnKey))
                {
                    AdditionalStatusColumns.RemoveAt(index);
                }
            }

            // Reorders the collection in place to match the edited order. A key that is not found
            // is inserted, and a found one is renamed and moved to the target index. Example:
            // current [X, Y], edited [Y, X]. At index 0, Y sits at 1 and is moved to 0, giving [Y,
            // X]. At index 1, X is already in place.
            for (var index = 0; index < editedStatusColumns.Count; index++)
            {
                var edited = editedStatusColumns[index];
                var existingIndex = AdditionalStatusColumns
                    .Select((column, currentIndex) => new { column, currentIndex })
                    .FirstOrDefault(item => string.Equals(item.column.ColumnKey, edited.ColumnKey, StringComparison.Ordinal))
                    ?.currentIndex ?? -1;

                if (existingIndex < 0)
                {
                    AdditionalStatusColumns.Insert(index, edited);
                    continue;
                }

                AdditionalStatusColumns[existingIndex].ColumnName = edited.ColumnName;
                if (existingIndex != index)
                {
                    AdditionalStatusColumns.Move(existingIndex, index);
                }
            }

            // Realigns every row's additional statuses to the final column list before syncing and
            // saving.
            foreach (var row in Rows)
            {
                row.SyncAdditionalStatuses(AdditionalStatusColumns);
            }

            SyncTaggingDefinitionsToMainViewModel();
            SyncAllRowsToMainViewModel();
            SaveTaggingState();

            IsEditStatusPopupOpen = false;
        }

        private void CancelEditStatusPopup()
        {
            IsEditStatusPopupOpen = false;
        }

        private void OpenExportStatusPopup()
        {
            RebuildExportStatusOptions();
            IsExportStatusPopupOpen = true;
        }

        private void CancelExportStatusPopup()
        {
            IsExportStatusPopupOpen = false;
        }

        private void RebuildExportStatusOptions()
        {
            // Unhooks the outgoing options so discarded items no longer drive the select-all flag.
            foreach (var option in ExportStatusOptions)
            {
                option.PropertyChanged -= OnExportStatusOptionPropertyChanged;
            }

            ExportStatusOptions.Clear();
            if (IsCheckAColumnVisible)
                AddExportStatusOption("CheckA", CheckAHeader);
            if (IsCheckBColumnVisible)
                AddExportStatusOption("CheckB", CheckBHeader);
            if (IsCheckCColumnVisible)
                AddExportStatusOption("CheckC", CheckCHeader);
            foreach (var column in AdditionalStatusColumns)
            {
                AddExportStatusOption(column.ColumnKey, column.ColumnName);
            }

            // Every option is added selected, so select-all starts true, or false when there are
            // no options. The guard stops this assignment from looping over the items again.
            _isUpdatingExportSelection = true;
            IsAllExportStatusesSelected = ExportStatusOptions.Count > 0;
            _isUpdatingExportSelection = false;
        }

        private void AddExportStatusOption(string key, string name)
        {
            var item = new ExportStatusSelectionItem
            {
                ColumnKey = key,
                StatusName = string.IsNullOrWhiteSpace(name) ? "Status" : name,
                IsSelected = true
            };
            item.PropertyChanged += OnExportStatusOptionPropertyChanged;
            ExportStatusOptions.Add(item);
        }

        private void OnExportStatusOptionPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Recomputes select-all from the items. It is true only when the list is non-empty and
            // every item is selected.
            if (e.PropertyName != nameof(ExportStatusSelectionItem.IsSelected))
                return;

            _isUpdatingExportSelection = true;
            IsAllExportStatusesSelected = ExportStatusOptions.Count > 0 && ExportStatusOptions.All(item => item.IsSelected);
            _isUpdatingExportSelection = false;
        }

        private void SetAllExportStatusSelections(bool isSelected)
        {
            // Each item change can re-enter OnExportStatusOptionPropertyChanged, so when selecting
            // all, the flag may briefly read false until the last item is set. The guard keeps
            // those interim values from restarting this loop.
            _isUpdatingExportSelection = true;
            foreach (var option in ExportStatusOptions)
            {
                option.IsSelected = isSelected;
            }
            _isUpdatingExportSelection = false;
        }

        private void DeleteStatusColumn(EditableColumnHeaderItem? column)
        {
            // Removes the entry only from the working list. Hiding a fixed column or dropping an
            // additional column happens in SaveEditStatusPopup, and a cancelled edit is discarded
            // when the list is rebuilt on the next open.
            if (column is null || !column.IsDeletable)
                return;

            EditableColumnHeaders.Remove(column);
        }

        private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A replaced Students collection or a bumped StudentListVersion resubscribes and
            // rebuilds. During a bulk update the rebuild is deferred, and the end of the bulk
            // update triggers a single rebuild.
            if (e.PropertyName == nameof(MainViewModel.Students) || e.PropertyName == nameof(MainViewModel.StudentListVersion))
            {
                SubscribeToStudentsCollection(_mainViewModel.Students);
                if (!_mainViewModel.IsBulkUpdatingStudents) RebuildRows();
            }
            else if (e.PropertyName == nameof(MainViewModel.IsBulkUpdatingStudents) && !_mainViewModel.IsBulkUpdatingStudents)
            {
                RebuildRows();
            }
        }

        private void SubscribeToStudentsCollection(ObservableCollection<Student> students)
        {
            // Skips the work for the same instance. Otherwise it unhooks the old collection and
            // its students before hooking the new ones.
            if (ReferenceEquals(_subscribedStudents, students))
                return;

            if (_subscribedStudents is not null)
            {
                _subscribedStudents.CollectionChanged -= OnStudentsCollectionChanged;
                DetachStudentObservers(_subscribedStudents);
            }

            _subscribedStudents = students;
            _subscribedStudents.CollectionChanged += OnStudentsCollectionChanged;
            AttachStudentObservers(_subscribedStudents);
        }

        private void OnStudentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Keeps the per-student hooks in step with added and removed items even during a bulk
            // update; only the rebuild is deferred.
            if (e.OldItems is not null)
            {
                foreach (Student student in e.OldItems)
                    DetachStudentObserver(student);
            }

            if (e.NewItems is not null)
            {
                foreach (Student student in e.NewItems)
                    AttachStudentObserver(student);
            }

            if (_mainViewModel.IsBulkUpdatingStudents)
                return;

            RebuildRows();
        }

        private void AttachStudentObservers(IEnumerable<Student> students)
        {
            foreach (var student in students)
                AttachStudentObserver(student);
        }

        private void DetachStudentObservers(IEnumerable<Student> students)
        {
            foreach (var student in students)
                DetachStudentObserver(student);
        }

        private void AttachStudentObserver(Student student)
        {
            if (!_observedStudents.Add(student))
                return;

            student.PropertyChanged += OnStudentPropertyChanged;
        }

        private void DetachStudentObserver(Student student)
        {
            if (!_observedStudents.Remove(student))
                return;

            student.PropertyChanged -= OnStudentPropertyChanged;
        }

        private void OnStudentPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Name and IsFemale matter, because they form the displayed row and the fallback
            // match key.
            if (e.PropertyName != nameof(Student.Name) && e.PropertyName != nameof(Student.IsFemale))
                return;

            if (_mainViewModel.IsBulkUpdatingStudents)
                return;

            RebuildRows();
        }

        private void RebuildRows()
        {
            // Unhooks the old rows so they stop syncing and saving once they are discarded.
            foreach (var row in Rows)
            {
                row.PropertyChanged -= OnTaggingRowPropertyChanged;
            }

            // Snapshots of the current rows, keyed by positive id and by name key. Queues hand out
            // duplicates in order. Example: two rows keyed "F|ANA CRUZ" give the first matching
            // student the first row's state and the second student the second row's state.
            var previousRowsById = Rows
                .Where(row => row.StudentId > 0)
                .GroupBy(row => row.StudentId)
                .ToDictionary(
                    group => group.Key,
                    group => new Queue<TaggingRowState>(group.Select(TaggingRowState.FromRow)));

            var previousRowsByName = Rows
                .GroupBy(row => GetTaggingStudentKey(row.StudentName, row.IsFemale), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => new Queue<TaggingRowState>(group.Select(TaggingRowState.FromRow)),
                    StringComparer.OrdinalIgnoreCase);

            // Same lookups over the stored snapshot, used when no current row matches. A null
            // Students list counts as empty.
            var storedRows = _taggingStore.Students ?? new List<TaggingStudentStore>();
            var storedRowsById = storedRows
                .Where(row => row.StudentId > 0)
                .GroupBy(row => row.StudentId)
                .ToDictionary(group => group.Key, group => new Queue<TaggingStudentStore>(group));

            var storedRowsByName = storedRows
                .GroupBy(row => GetTaggingStudentKey(row.StudentName, row.IsFemale), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => new Queue<TaggingStudentStore>(group),
                    StringComparer.OrdinalIgnoreCase);

            // Numbering starts at 1 and counts only students with a non-blank name, so skipped
            // entries leave no gaps.
            Rows.Clear();
            var no = 1;
            foreach (var student in _mainViewModel.Students.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
            {
                var previous = GetTaggingRowState(student, previousRowsById, previousRowsByName, storedRowsById, storedRowsByName);
                var row = new TaggingRow
                {
                    No = no++,
                    StudentId = student.Id,
                    StudentName = student.Name,
                    IsFemale = student.IsFemale,
                    IsStatusChecked = previous.IsStatusChecked,
                    IsCheckedA = previous.IsCheckedA,
                    IsCheckedB = previous.IsCheckedB,
                    IsCheckedC = previous.IsCheckedC
                };
                // Restores the additional statuses for the current column definitions from the
                // matched state.
                row.RestoreAdditionalStatuses(AdditionalStatusColumns, previous.AdditionalStatuses);
                row.PropertyChanged += OnTaggingRowPropertyChanged;
                Rows.Add(row);
            }

            // After a rebuild, the definitions and every row are pushed to the main view model,
            // then the state is saved.
            SyncTaggingDefinitionsToMainViewModel();
            SyncAllRowsToMainViewModel();
            SaveTaggingState();
        }

        private void OnTaggingRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not TaggingRow row)
                return;

            // Only the status flag, the three checkboxes and the "Item[]" indexer-change name
            // trigger a sync of that row and a save. Other property changes are ignored.
            if (e.PropertyName != nameof(TaggingRow.IsStatusChecked) &&
                e.PropertyName != nameof(TaggingRow.IsCheckedA) &&
                e.PropertyName != nameof(TaggingRow.IsCheckedB) &&
                e.PropertyName != nameof(TaggingRow.IsCheckedC) &&
                e.PropertyName != "Item[]")
                return;

            SyncRowToMainViewModel(row);
            SaveTaggingState();
        }

        private void SyncTaggingDefinitionsToMainViewModel()
        {
            _mainViewModel.UpdateTaggingStatusDefinitions(
                IsCheckAColumnVisible,
                CheckAHeader,
                IsCheckBColumnVisible,
                CheckBHeader,
                IsCheckCColumnVisible,
                CheckCHeader,
                AdditionalStatusColumns.Select(column => (column.ColumnKey, column.ColumnName)));
        }

        private void SyncAllRowsToMainViewModel()
        {
            foreach (var row in Rows)
            {
                SyncRowToMainViewModel(row);
            }
        }

        private void SyncRowToMainViewModel(TaggingRow row)
        {
            // The main view model receives the row keyed by StudentName, together with the three
            // checkboxes and a snapshot of the additional statuses.
            _mainViewModel.UpdateStudentTaggingSelection(
                row.StudentName,
                row.IsCheckedA,
                row.IsCheckedB,
                row.IsCheckedC,
                row.SnapshotAdditionalStatuses());
        }

        /// <summary>
        /// Detached copy of a row's checks, taken from a live row or a stored record, so the state
        /// survives Rows.Clear in RebuildRows.
        /// </summary>
        private sealed class TaggingRowState
        {
            public bool IsStatusChecked { get; init; }
            public bool IsCheckedA { get; init; }
            public bool IsCheckedB { get; init; }
            public bool IsCheckedC { get; init; }
            public Dictionary<string, bool> AdditionalStatuses { get; init; } = new();

            public static TaggingRowState FromRow(TaggingRow row)
            {
                return new TaggingRowState
                {
                    IsStatusChecked = row.IsStatusChecked,
                    IsCheckedA = row.IsCheckedA,
                    IsCheckedB = row.IsCheckedB,
                    IsCheckedC = row.IsCheckedC,
                    AdditionalStatuses = row.SnapshotAdditionalStatuses()
                };
            }

            /// <summary>
            /// A null AdditionalStatuses dictionary in the store becomes an empty one.
            /// </summary>
            public static TaggingRowState FromStore(TaggingStudentStore row)
            {
                return new TaggingRowState
                {
                    IsStatusChecked = row.IsStatusChecked,
                    IsCheckedA = row.IsCheckedA,
                    IsCheckedB = row.IsCheckedB,
                    IsCheckedC = row.IsCheckedC,
                    AdditionalStatuses = row.AdditionalStatuses ?? new Dictionary<string, bool>()
                };
            }
        }

        private void RestoreTaggingState()
        {
            // Visibility flags are copied as stored. Headers are trimmed, and blank ones fall back
            // to their defaults.
            IsCheckAColumnVisible = _taggingStore.IsCheckAColumnVisible;
            CheckAHeader = string.IsNullOrWhiteSpace(_taggingStore.CheckAHeader) ? "4Ps Beneficiary" : _taggingStore.CheckAHeader.Trim();
            IsCheckBColumnVisible = _taggingStore.IsCheckBColumnVisible;
            CheckBHeader = string.IsNullOrWhiteSpace(_taggingStore.CheckBHeader) ? "PWD" : _taggingStore.CheckBHeader.Trim();
            IsCheckCColumnVisible = _taggingStore.IsCheckCColumnVisible;
            CheckCHeader = string.IsNullOrWhiteSpace(_taggingStore.CheckCHeader) ? "ARAL" : _taggingStore.CheckCHeader.Trim();

            AdditionalStatusColumns.Clear();
            // Stored columns with a blank key are dropped. Keys are trimmed, and blank names
            // become "Status".
            foreach (var column in (_taggingStore.AdditionalStatusColumns ?? new List<TaggingAdditionalStatusStore>()).Where(column => !string.IsNullOrWhiteSpace(column.ColumnKey)))
            {
                AdditionalStatusColumns.Add(new StatusColumnDefinition
                {
                    ColumnKey = column.ColumnKey.Trim(),
                    ColumnName = string.IsNullOrWhiteSpace(column.ColumnName) ? "Status" : column.ColumnName.Trim()
                });
            }
        }

        private void ResetTaggingState()
        {
            // Runs after a factory reset. Handlers are detached before the lists are cleared so
            // discarded rows and options stop reacting.
            foreach (var row in Rows)
            {
                row.PropertyChanged -= OnTaggingRowPropertyChanged;
            }

            foreach (var option in ExportStatusOptions)
            {
                option.PropertyChanged -= OnExportStatusOptionPropertyChanged;
            }

            Rows.Clear();
            AdditionalStatusColumns.Clear();
            EditableColumnHeaders.Clear();
            ExportStatusOptions.Clear();

            IsCheckAColumnVisible = true;
            CheckAHeader = "4Ps Beneficiary";
            IsCheckBColumnVisible = true;
            CheckBHeader = "PWD";
            IsCheckCColumnVisible = true;
            CheckCHeader = "ARAL";
            NewStatusColumnName = string.Empty;
            IsAddStatusPopupOpen = false;
            IsEditStatusPopupOpen = false;
            IsExportStatusPopupOpen = false;
            // A fresh store together with the already cleared Rows leaves RebuildRows with no
            // prior state, so every row is rebuilt with all checks off.
            _taggingStore = new TaggingStore();

            RebuildRows();
            SaveTaggingState();
        }

        private TaggingRowState GetTaggingRowState(
            Student student,
            Dictionary<int, Queue<TaggingRowState>> previousRowsById,
            Dictionary<string, Queue<TaggingRowState>> previousRowsByName,
            Dictionary<int, Queue<TaggingStudentStore>> storedRowsById,
            Dictionary<string, Queue<TaggingStudentStore>> storedRowsByName)
        {
            // Lookup precedence is: current row by id, current row by name key, stored row by id,
            // stored row by name key, then an all-false default. Id matches apply only to positive
            // ids. Each match is dequeued so it is not reused within the same lookup.
            if (student.Id > 0 && previousRowsById.TryGetValue(student.Id, out var byIdStates) && byIdStates.Count > 0)
            {
                return byIdStates.Dequeue();
            }

            var fallbackKey = GetTaggingStudentKey(student.Name, student.IsFemale);
            if (previousRowsByName.TryGetValue(fallbackKey, out var byNameStates) && byNameStates.Count > 0)
            {
                return byNameStates.Dequeue();
            }

            if (student.Id > 0 && storedRowsById.TryGetValue(student.Id, out var storedByIdRows) && storedByIdRows.Count > 0)
            {
                return TaggingRowState.FromStore(storedByIdRows.Dequeue());
            }

            if (storedRowsByName.TryGetValue(fallbackKey, out var storedByNameRows) && storedByNameRows.Count > 0)
            {
                return TaggingRowState.FromStore(storedByNameRows.Dequeue());
            }

            return new TaggingRowState();
        }

        private void SaveTaggingState()
        {
            // Suppressed while the constructor applies the stored state.
            if (_isApplyingTaggingStore)
                return;

            // Refuses to replace a store that holds students with a list that has no named rows,
            // for example when the student list is still empty. This keeps saved tags from being
            // overwritten by an empty list.
            if (!Rows.Any(row => !string.IsNullOrWhiteSpace(row.StudentName)) &&
                (_taggingStore.Students?.Count ?? 0) > 0)
            {
                return;
            }

            try
            {
                // Writes only named rows and non-blank column keys, with blank column names saved
                // as "Status".
                var store = new TaggingStore
                {
                    IsCheckAColumnVisible = IsCheckAColumnVisible,
                    CheckAHeader = CheckAHeader,
                    IsCheckBColumnVisible = IsCheckBColumnVisible,
                    CheckBHeader = CheckBHeader,
                    IsCheckCColumnVisible = IsCheckCColumnVisible,
                    CheckCHeader = CheckCHeader,
                    AdditionalStatusColumns = AdditionalStatusColumns
                        .Where(column => !string.IsNullOrWhiteSpace(column.ColumnKey))
                        .Select(column => new TaggingAdditionalStatusStore
                        {
                            ColumnKey = column.ColumnKey,
                            ColumnName = string.IsNullOrWhiteSpace(column.ColumnName) ? "Status" : column.ColumnName.Trim()
                        })
                        .ToList(),
                    Students = Rows
                        .Where(row => !string.IsNullOrWhiteSpace(row.StudentName))
                        .Select(row => new TaggingStudentStore
                        {
                            StudentId = row.StudentId,
                            StudentName = row.StudentName,
                            IsFemale = row.IsFemale,
                            IsStatusChecked = row.IsStatusChecked,
                            IsCheckedA = row.IsCheckedA,
                            IsCheckedB = row.IsCheckedB,
                            IsCheckedC = row.IsCheckedC,
                            AdditionalStatuses = row.SnapshotAdditionalStatuses()
                        })
                        .ToList()
                };

                TaggingStoreService.SaveForCurrentUser(store);
                // The snapshot is replaced only after a successful save. On failure the exception
                // is swallowed and fallback matching keeps the last good store.
                _taggingStore = store;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the sex-plus-name match key. Example: female "  ana   cruz " gives "F|ANA CRUZ".
        /// The lookups also compare keys ignoring case.
        /// </summary>
        private static string GetTaggingStudentKey(string studentName, bool isFemale)
            => $"{(isFemale ? "F" : "M")}|{CollapseWhitespace(studentName ?? string.Empty).ToUpperInvariant()}";

        /// <summary>
        /// Splits on the space character, drops empty pieces, trims each piece and rejoins with
        /// single spaces, so "a   b" becomes "a b".
        /// </summary>
        private static string CollapseWhitespace(string value)
            => string.Join(" ", (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
