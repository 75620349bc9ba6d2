/*
 * Shows one tagging row per named student in the main view model's student list, each with a
 * status flag, three fixed check columns and any number of user-added status columns. Rows are
 * rebuilt whenever the student collection, a student's name or sex, or the bulk-update flag
 * changes. Each rebuild carries check values forward by matching live rows first and then
 * persisted entries, by student id and then by a sex-and-name key. After each rebuild, column edit
 * or checkbox change, column definitions and row selections are pushed back to MainViewModel and
 * the whole state is written through TaggingStoreService. The add and edit popups work on staging
 * values that reach the live columns only when confirmed.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public class TaggingViewModel : ObservableObject
{
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Students whose PropertyChanged is currently hooked; the set makes attach and detach
    /// idempotent, so a student is never subscribed twice or unsubscribed when it was never hooked.
    /// </summary>
    private readonly HashSet<Student> _observedStudents = new();
    /// <summary>
    /// The student collection instance whose CollectionChanged is hooked, compared by reference so
    /// that re-raising Students for the same instance does not resubscribe.
    /// </summary>
    private ObservableCollection<Student> _subscribedStudents;
    /// <summary>
    /// Last loaded or successfully saved state. RebuildRows restores checks from its Students for
    /// students with no live row, and SaveTaggingState replaces it only after a write succeeds.
    /// </summary>
    private TaggingStore _taggingStore;
    /// <summary>
    /// True only while the constructor restores stored state; SaveTaggingState returns immediately
    /// while it is set.
    /// </summary>
    private bool _isApplyingTaggingStore;
    private bool _isAddStatusPopupOpen;
    private bool _isEditStatusPopupOpen;
    private bool _isExportStatusPopupOpen;
    private bool _isAllExportStatusesSelected;
    /// <summary>
    /// Set while code, not the user, changes IsAllExportStatusesSelected or the option selections,
    /// so the select-all setter does not push its value back onto every option.
    /// </summary>
    private bool _isUpdatingExportSelection;
    private bool _isStatusColumnVisible;
    /// <summary>
    /// The three fixed check columns start visible and the separate status column starts hidden;
    /// these headers are also the fallbacks used whenever a header is blank.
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
    /// One row per student with a non-blank name, numbered from 1; the collection is cleared and
    /// refilled on each rebuild rather than edited in place.
    /// </summary>
    public ObservableCollection<TaggingRow> Rows { get; } = new();
    public ObservableCollection<StatusColumnDefinition> AdditionalStatusColumns { get; } = new();
    /// <summary>
    /// Staging copy of the column list used only by the edit popup; changes reach the live columns
    /// only through SaveEditStatusPopup.
    /// </summary>
    public ObservableCollection<EditableColumnHeaderItem> EditableColumnHeaders { get; } = new();
    /// <summary>
    /// Rebuilt each time the export popup opens, so it reflects the columns that are visible at
    /// that moment.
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

    /// <summary>
    /// A user toggle sets every option to the same value. When the option handler or the rebuild
    /// sets this flag under the guard, only the flag changes. For example, with three options,
    /// unchecking one sets the flag to false without clearing the other two.
    /// </summary>
    public bool IsAllExportStatusesSelected
    {
        get => _isAllExportStatusesSelected;
        set
        {
            if (!SetProperty(ref _isAllExportStatusesSelected, value))
            {
                return;
            }

            if (_isUpdatingExportSelection)
            {
                return;
            }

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
    /// Subscriptions are made before the restore, so later student changes are seen. The restore
    /// and first rebuild run with saving suppressed, and a single explicit save afterwards writes
    /// the merged result once.
    /// </summary>
    public TaggingViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        // Loaded first because RestoreTaggingState and RebuildRows both read it.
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
        SubscribeToStudentsCollection(_mainViewModel.Students);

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

        SaveTaggingState();
    }

    private void OpenAddStatusPopup()
    {
        NewStatusColumnName = string.Empty;
        IsAddStatusPopupOpen = true;
    }

    private void ConfirmAddStatusColumn()
    {
        // A null or blank name falls back to a numbered default: with two extra columns already
        // present, the new one is named "Status 3".
        var trimmedName = (NewStatusColumnName ?? string.Empty).Trim();
        var statusColumnName = string.IsNullOrWhiteSpace(trimmedName)
            ? $"Status {AdditionalStatusColumns.Count + 1}"
            : trimmedName;

        // The key is "Status_" followed by a GUID as 32 hex digits. SaveEditStatusPopup relies on
        // that prefix to tell extra columns from the fixed CheckA/B/C keys.
        var definition = new StatusColumnDefinition
        {
            ColumnKey = $"Status_{Guid.NewGuid():N}",
            ColumnName = statusColumnName
        };

        AdditionalStatusColumns.Add(definition);
        // Every existing row gets the new key before syncing, so the snapshots sent to
        // MainViewModel and the saved store include the column.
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

    /// <summary>
    /// Builds the staging list with the three fixed columns first and the extra columns after them,
    /// all deletable. The fixed columns are added even when hidden, so saving without deleting them
    /// again makes them visible.
    /// </summary>
    private void OpenEditStatusPopup()
    {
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
        // A fixed column's presence in the staging list is what decides its visibility on save.
        var checkAColumn = EditableColumnHeaders.FirstOrDefault(item => item.ColumnKey == "CheckA");
        var checkBColumn = EditableColumnHeaders.FirstOrDefault(item => item.ColumnKey == "CheckB");
        var checkCColumn = EditableColumnHeaders.FirstOrDefault(item => item.ColumnKey == "CheckC");

        // A kept column takes its trimmed edited name, or the default when blank. A deleted column
        // is hidden and its header goes back to the default, so re-adding it later starts from the
        // default name.
        if (checkAColumn != null)
        {
            var checkANameTrimmed = (checkAColumn.ColumnName ?? string.Empty).Trim();
            CheckAHeader = string.IsNullOrWhiteSpace(checkANameTrimmed) ? "4Ps Beneficiary" : checkANameTrimmed;
            IsCheckAColumnVisible = true;
        }
        else
        {
            IsCheckAColumnVisible = false;
            CheckAHeader = "4Ps Beneficiary";
        }

        if (checkBColumn != null)
        {
            var checkBNameTrimmed = (checkBColumn.ColumnName ?? string.Empty).Trim();
            CheckBHeader = string.IsNullOrWhiteSpace(checkBNameTrimmed) ? "PWD" : checkBNameTrimmed;
            IsCheckBColumnVisible = true;
        }
        else
        {
            IsCheckBColumnVisible = false;
            CheckBHeader = "PWD";
        }

        if (checkCColumn != null)
        {
            var checkCNameTrimmed = (checkCColumn.ColumnName ?? string.Empty).Trim();
            CheckCHeader = string.IsNullOrWhiteSpace(checkCNameTrimmed) ? "ARAL" : checkCNameTrimmed;
            IsCheckCColumnVisible = true;
        }
        else
        {
            IsCheckCColumnVisible = false;
            CheckCHeader = "ARAL";
        }

        // Only entries whose key starts with the "Status_" prefix are extra columns; blank names
        // become "Status" and others are trimmed.
        var editableAdditionalColumns = EditableColumnHeaders
            .Where(item => item.ColumnKey.StartsWith("Status_", StringComparison.Ordinal))
            .Select(item => new StatusColumnDefinition
            {
                ColumnKey = item.ColumnKey,
                ColumnName = string.IsNullOrWhiteSpace(item.ColumnName) ? "Status" : item.ColumnName.Trim()
            })
            .ToList();

        var existingKeys = editableAdditionalColumns.Select(item => item.ColumnKey).ToHashSet();

        // The live collection is reconciled in place, so existing definition instances are kept.
        // Removals walk backwards so the remaining indexes stay valid.
        for (var index = AdditionalStatusColumns.Count - 1; index >= 0; index--)
        {
            if (!existingKeys.Contains(AdditionalStatusColumns[index].ColumnKey))
            {
                AdditionalStatusColumns.RemoveAt(index);
            }
        }

        // Puts each staged column at its staged position by inserting it, or by renaming and
        // moving the existing one. Example: live [X,Y,Z] with staging [Z,X]: Y is removed, giving
        // [X,Z]; Z at index 1 moves to 0, giving [Z,X]; X is already at 1.
        for (var index = 0; index < editableAdditionalColumns.Count; index++)
        {
            var edited = editableAdditionalColumns[index];
            // Finds the column's current position; the null-conditional access yields -1 when no
            // column has this key.
            var currentIndex = AdditionalStatusColumns
                .Select((column, currentIndex) => new { column, currentIndex })
                .FirstOrDefault(item => item.column.ColumnKey == edited.ColumnKey)?.currentIndex ?? -1;

            if (currentIndex < 0)
            {
                AdditionalStatusColumns.Insert(index, edited);
                continue;
            }

            AdditionalStatusColumns[currentIndex].ColumnName = edited.ColumnName;
            if (currentIndex != index)
            {
                AdditionalStatusColumns.Move(currentIndex, index);
            }
        }

        // Rows drop or add per-column values to match the final column set before the state is
        // synced and saved.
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

    /// <summary>
    /// Handlers on the old options are removed before clearing, so discarded items cannot call back
    /// into this view model.
    /// </summary>
    private void RebuildExportStatusOptions()
    {
        foreach (var option in ExportStatusOptions)
        {
            option.PropertyChanged -= OnExportStatusOptionPropertyChanged;
        }

        ExportStatusOptions.Clear();

        // Only visible fixed columns are offered, while every extra column is offered; all options
        // start selected.
        if (IsCheckAColumnVisible)
        {
            AddExportStatusOption("CheckA", CheckAHeader);
        }

        if (IsCheckBColumnVisible)
        {
            AddExportStatusOption("CheckB", CheckBHeader);
        }

        if (IsCheckCColumnVisible)
        {
            AddExportStatusOption("CheckC", CheckCHeader);
        }

        foreach (var column in AdditionalStatusColumns)
        {
            AddExportStatusOption(column.ColumnKey, column.ColumnName);
        }

        // Sets select-all without looping over the options, which are already selected; with no
        // options the flag is false.
        _isUpdatingExportSelection = true;
        IsAllExportStatusesSelected = ExportStatusOptions.Count > 0;
        _isUpdatingExportSelection = false;
    }

    /// <summary>
    /// Blank names show as "Status". The handler is attached before adding, so the first user
    /// toggle already updates select-all.
    /// </summary>
    private void AddExportStatusOption(string key, string name)
    {
        var option = new ExportStatusSelectionItem
        {
            ColumnKey = key,
            StatusName = string.IsNullOrWhiteSpace(name) ? "Status" : name,
            IsSelected = true
        };

        option.PropertyChanged += OnExportStatusOptionPropertyChanged;
        ExportStatusOptions.Add(option);
    }

    private void OnExportStatusOptionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ExportStatusSelectionItem.IsSelected))
        {
            return;
        }

        _isUpdatingExportSelection = true;
        // Select-all is true only when at least one option exists and every option is selected.
        IsAllExportStatusesSelected = ExportStatusOptions.Count > 0 && ExportStatusOptions.All(item => item.IsSelected);
        _isUpdatingExportSelection = false;
    }

    private void SetAllExportStatusSelections(bool isSelected)
    {
        _isUpdatingExportSelection = true;
        foreach (var option in ExportStatusOptions)
        {
            option.IsSelected = isSelected;
        }

        _isUpdatingExportSelection = false;
    }

    /// <summary>
    /// Removes the entry only from the staging list; columns are hidden or deleted when the edit is
    /// saved, and cancelling discards the removal.
    /// </summary>
    private void DeleteStatusColumn(EditableColumnHeaderItem? column)
    {
        if (column == null || !column.IsDeletable)
        {
            return;
        }

        EditableColumnHeaders.Remove(column);
    }

    /// <summary>
    /// A replaced collection or a version bump resubscribes (a no-op for the same instance) and
    /// rebuilds unless a bulk update is running. When the bulk flag drops back to false, one
    /// rebuild catches up on every change skipped meanwhile.
    /// </summary>
    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Students) or nameof(MainViewModel.StudentListVersion))
        {
            SubscribeToStudentsCollection(_mainViewModel.Students);
            if (!_mainViewModel.IsBulkUpdatingStudents)
            {
                RebuildRows();
            }
        }
        else if (e.PropertyName == nameof(MainViewModel.IsBulkUpdatingStudents) && !_mainViewModel.IsBulkUpdatingStudents)
        {
            RebuildRows();
        }
    }

    /// <summary>
    /// The previous collection and its students are unhooked before the new one is hooked, so only
    /// one list drives rebuilds.
    /// </summary>
    private void SubscribeToStudentsCollection(ObservableCollection<Student> students)
    {
        if (ReferenceEquals(_subscribedStudents, students))
        {
            return;
        }

        if (_subscribedStudents != null)
        {
            _subscribedStudents.CollectionChanged -= OnStudentsCollectionChanged;
            DetachStudentObservers(_subscribedStudents);
        }

        _subscribedStudents = students;
        _subscribedStudents.CollectionChanged += OnStudentsCollectionChanged;
        AttachStudentObservers(_subscribedStudents);
    }

    /// <summary>
    /// Student observers are kept in step even during bulk updates so the hooked set stays
    /// accurate; only the rebuild is deferred.
    /// </summary>
    private void OnStudentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (Student student in e.OldItems)
            {
                DetachStudentObserver(student);
            }
        }

        if (e.NewItems != null)
        {
            foreach (Student student in e.NewItems)
            {
                AttachStudentObserver(student);
            }
        }

        if (_mainViewModel.IsBulkUpdatingStudents)
        {
            return;
        }

        RebuildRows();
    }

    private void AttachStudentObservers(IEnumerable<Student> students)
    {
        foreach (var student in students)
        {
            AttachStudentObserver(student);
        }
    }

    private void DetachStudentObservers(IEnumerable<Student> students)
    {
        foreach (var student in students)
        {
            DetachStudentObserver(student);
        }
    }

    private void AttachStudentObserver(Student student)
    {
        if (!_observedStudents.Add(student))
        {
            return;
        }

        student.PropertyChanged += OnStudentPropertyChanged;
    }

    private void DetachStudentObserver(Student student)
    {
        if (!_observedStudents.Remove(student))
        {
            return;
        }

        student.PropertyChanged -= OnStudentPropertyChanged;
    }

    /// <summary>
    /// Only the name and sex matter, because they are copied into each row and make up the name
    /// matching key.
    /// </summary>
    private void OnStudentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not nameof(Student.Name) and not nameof(Student.IsFemale))
        {
            return;
        }

        if (_mainViewModel.IsBulkUpdatingStudents)
        {
            return;
        }

        RebuildRows();
    }

    /// <summary>
    /// Rebuilds rows from the current student list while keeping check values. Current rows and
    /// stored entries are first indexed by id and by sex-and-name key, and each student then takes
    /// the first unused match. Students with blank names get no row, and numbering skips them.
    /// </summary>
    private void RebuildRows()
    {
        foreach (var row in Rows)
        {
            row.PropertyChanged -= OnTaggingRowPropertyChanged;
        }

        // Only positive ids are indexed, so rows with id 0 or below can be matched only by name.
        // Queues let students sharing an id or key consume matches in order: two female students
        // named "Ana Cruz" with id 0 take the first and second old row under "F|ANA CRUZ".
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

        // A null stored student list is treated as empty.
        var storedRows = _taggingStore.Students ?? new List<TaggingStudentStore>();
        var storedRowsById = storedRows
            .Where(row => row.StudentId > 0)
            .GroupBy(row => row.StudentId)
            .ToDictionary(group => group.Key, group => new Queue<TaggingStudentStore>(group));

        var storedRowsByName = storedRows
            .GroupBy(row => GetTaggingStudentKey(row.StudentName, row.IsFemale), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => new Queue<TaggingStudentStore>(group), StringComparer.OrdinalIgnoreCase);

        // Row handlers were removed above, so clearing and refilling does not trigger a save for
        // each row.
        Rows.Clear();
        var number = 1;

        foreach (var student in _mainViewModel.Students
                     .Where(student => !string.IsNullOrWhiteSpace(student.Name)))
        {
            var previousState = GetTaggingRowState(student, previousRowsById, previousRowsByName, storedRowsById, storedRowsByName);

            var row = new TaggingRow
            {
                No = number++,
                StudentId = student.Id,
                StudentName = student.Name,
                IsFemale = student.IsFemale,
                IsStatusChecked = previousState.IsStatusChecked,
                IsCheckedA = previousState.IsCheckedA,
                IsCheckedB = previousState.IsCheckedB,
                IsCheckedC = previousState.IsCheckedC
            };

            // Carries the saved per-column values over onto the current extra columns.
            row.RestoreAdditionalStatuses(AdditionalStatusColumns, previousState.AdditionalStatuses);

            // Hooked after the properties are set, so filling in the initial values does not sync
            // or save each row.
            row.PropertyChanged += OnTaggingRowPropertyChanged;
            Rows.Add(row);
        }

        SyncTaggingDefinitionsToMainViewModel();
        SyncAllRowsToMainViewModel();
        SaveTaggingState();
    }

    /// <summary>
    /// Check values detached from any row, captured either from a live row before it is discarded
    /// or from a stored entry.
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

    /// <summary>
    /// Each checkbox change syncs only that row and then saves the whole state.
    /// </summary>
    private void OnTaggingRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not TaggingRow row)
        {
            return;
        }

        // "Item[]" is the name raised for indexer changes and is treated here as a change to an
        // extra status value.
        if (e.PropertyName is nameof(TaggingRow.IsStatusChecked)
            or nameof(TaggingRow.IsCheckedA)
            or nameof(TaggingRow.IsCheckedB)
            or nameof(TaggingRow.IsCheckedC)
            or "Item[]")
        {
            SyncRowToMainViewModel(row);
            SaveTaggingState();
        }
    }

    /// <summary>
    /// Sends visibility, headers and the extra columns as key/name pairs in their current order.
    /// </summary>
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

    /// <summary>
    /// Rows are identified to MainViewModel by student name. The status flag is not sent and is
    /// kept only in the saved store.
    /// </summary>
    private void SyncRowToMainViewModel(TaggingRow row)
    {
        _mainViewModel.UpdateStudentTaggingSelection(
            row.StudentName,
            row.IsCheckedA,
            row.IsCheckedB,
            row.IsCheckedC,
            row.SnapshotAdditionalStatuses());
    }

    /// <summary>
    /// Restores only the column setup; rows are rebuilt separately. Headers are trimmed and blank
    /// ones fall back to defaults. Extra columns with blank keys are dropped, keys are trimmed and
    /// blank names become "Status".
    /// </summary>
    private void RestoreTaggingState()
    {
        IsCheckAColumnVisible = _taggingStore.IsCheckAColumnVisible;
        CheckAHeader = string.IsNullOrWhiteSpace(_taggingStore.CheckAHeader)
            ? "4Ps Beneficiary"
            : _taggingStore.CheckAHeader.Trim();

        IsCheckBColumnVisible = _taggingStore.IsCheckBColumnVisible;
        CheckBHeader = string.IsNullOrWhiteSpace(_taggingStore.CheckBHeader)
            ? "PWD"
            : _taggingStore.CheckBHeader.Trim();

        IsCheckCColumnVisible = _taggingStore.IsCheckCColumnVisible;
        CheckCHeader = string.IsNullOrWhiteSpace(_taggingStore.CheckCHeader)
            ? "ARAL"
            : _taggingStore.CheckCHeader.Trim();

        AdditionalStatusColumns.Clear();
        foreach (var column in (_taggingStore.AdditionalStatusColumns ?? new List<TaggingAdditionalStatusStore>())
                     .Where(column => !string.IsNullOrWhiteSpace(column.ColumnKey)))
        {
            AdditionalStatusColumns.Add(new StatusColumnDefinition
            {
                ColumnKey = column.ColumnKey.Trim(),
                ColumnName = string.IsNullOrWhiteSpace(column.ColumnName) ? "Status" : column.ColumnName.Trim()
            });
        }
    }

    /// <summary>
    /// Handlers are removed before the collections are cleared so nothing saves mid-reset. With the
    /// rows cleared and a new empty store, RebuildRows finds no earlier values and every check
    /// starts false.
    /// </summary>
    private void ResetTaggingState()
    {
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

        _taggingStore = new TaggingStore();
        RebuildRows();
        SaveTaggingState();
    }

    /// <summary>
    /// Tries in order: a live row by id, a live row by name key, a stored entry by id, then a
    /// stored entry by name key. Each match is dequeued, so it cannot serve a second student; with
    /// no match every value is false.
    /// </summary>
    private TaggingRowState GetTaggingRowState(
        Student student,
        IReadOnlyDictionary<int, Queue<TaggingRowState>> previousRowsById,
        IReadOnlyDictionary<string, Queue<TaggingRowState>> previousRowsByName,
        IReadOnlyDictionary<int, Queue<TaggingStudentStore>> storedRowsById,
        IReadOnlyDictionary<string, Queue<TaggingStudentStore>> storedRowsByName)
    {
        // Id lookups need a positive id, matching the way the id indexes were built.
        if (student.Id > 0 && previousRowsById.TryGetValue(student.Id, out var previousStateByIdQueue) && previousStateByIdQueue.Count > 0)
        {
            return previousStateByIdQueue.Dequeue();
        }

        var studentKey = GetTaggingStudentKey(student.Name, student.IsFemale);
        if (previousRowsByName.TryGetValue(studentKey, out var previousStateByNameQueue) && previousStateByNameQueue.Count > 0)
        {
            return previousStateByNameQueue.Dequeue();
        }

        if (student.Id > 0 && storedRowsById.TryGetValue(student.Id, out var storedByIdQueue) && storedByIdQueue.Count > 0)
        {
            return TaggingRowState.FromStore(storedByIdQueue.Dequeue());
        }

        if (storedRowsByName.TryGetValue(studentKey, out var storedByNameQueue) && storedByNameQueue.Count > 0)
        {
            return TaggingRowState.FromStore(storedByNameQueue.Dequeue());
        }

        return new TaggingRowState();
    }

    /// <summary>
    /// Skipped while the constructor restores state. Also skipped when no row has a name but the
    /// store still holds students, so a rebuild over an empty or unloaded student list does not
    /// replace stored entries with an empty list.
    /// </summary>
    private void SaveTaggingState()
    {
        if (_isApplyingTaggingStore)
        {
            return;
        }

        if (Rows.All(row => string.IsNullOrWhiteSpace(row.StudentName)) &&
            (_taggingStore.Students?.Count ?? 0) > 0)
        {
            return;
        }

        try
        {
            // A new store is built from the live state, leaving out columns with blank keys and
            // rows with blank names.
            var taggingStore = new TaggingStore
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

            // _taggingStore is replaced only after the write returns. If the write throws, the
            // exception is dropped and the previous store is kept.
            TaggingStoreService.SaveForCurrentUser(taggingStore);
            _taggingStore = taggingStore;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the name matching key from sex and name: ("  Ana   Cruz ", true) becomes "F|ANA
    /// CRUZ". The lookups also compare keys without regard to case.
    /// </summary>
    private static string GetTaggingStudentKey(string studentName, bool isFemale)
    {
        var normalized = CollapseWhitespace(studentName ?? string.Empty).ToUpperInvariant();
        return $"{(isFemale ? "F" : "M")}|{normalized}";
    }

    /// <summary>
    /// Splits only on the space character, trims each piece and drops empty pieces, so "a   b "
    /// becomes "a b"; tabs and other whitespace stay.
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        return string.Join(" ", (value ?? string.Empty).Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
    }
}
