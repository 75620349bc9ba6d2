/*
 * Keeps a per-student grid of checklist ticks in step with the main view model's student list, and
 * writes it to a per-user store through ClassChecklistStoreService. The constructor loads the
 * store, restores the item columns, builds the rows and saves once. After that, changes to the
 * main list are batched onto the dispatcher and rebuild every row. A rebuild keeps each student's
 * ticks from the current rows when the same Student object is still present. Otherwise it takes
 * them from the stored rows, matched by student Id first and then by a name key. Cells are matched
 * to items by position, but they are saved and restored by item Id, so renaming or reordering
 * items does not lose ticks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class ClassChecklistViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the grade, section, upload flag, student collections and the bulk-update flag. Its
    /// change events drive every rebuild here.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// The student collection instance whose CollectionChanged is currently hooked, kept so the
    /// handler can be moved when the main view model swaps in a new collection.
    /// </summary>
    private ObservableCollection<Student>? _subscribedStudents;
    /// <summary>
    /// The store as last loaded or last saved. RebuildStudents falls back to it for students with
    /// no live row, and SaveChecklistState checks it before overwriting.
    /// </summary>
    private ClassChecklistStore _checklistStore;
    /// <summary>
    /// Set only while the constructor restores state, so the restore and first rebuild do not save
    /// half-built data.
    /// </summary>
    private bool _isApplyingChecklistStore;
    /// <summary>
    /// Merges any number of change notifications into one pending dispatcher callback.
    /// </summary>
    private bool _rebuildStudentsScheduled;
    /// <summary>
    /// Added when the store has no usable items and after a factory reset. A name already in the
    /// list, compared case-insensitively, is skipped.
    /// </summary>
    private static readonly string[] DefaultChecklistItemNames =
    [
        "NSO/ Live Birth",
        "Voluntary Contribution"
    ];

    public string PageTitle => "Class Checklist";

    public string PageSubtitle => $"Grade {DisplayOrPlaceholder(_mainViewModel.GradeLevel)} - {DisplayOrPlaceholder(_mainViewModel.SectionName)}";

    /// <summary>
    /// A computed property, so each method that adds or removes items raises its change
    /// notification by hand.
    /// </summary>
    public bool HasChecklistItems => ChecklistItems.Count > 0;

    public bool ShowUploadNamesReminder => !_mainViewModel.HasUploadedNames;

    public bool CanAddChecklistItems => _mainViewModel.HasUploadedNames;

    /// <summary>
    /// A flat list that holds a header row before each sex group, followed by that group's student
    /// rows. Header rows also carry cells, so every row's cell index lines up with ChecklistItems.
    /// </summary>
    public ObservableCollection<ChecklistStudentRow> Students { get; } = [];

    /// <summary>
    /// The order here defines the columns. Cells[i] of every row belongs to ChecklistItems[i], so
    /// any insert or removal here must be mirrored in each row's Cells.
    /// </summary>
    public ObservableCollection<ChecklistItemDefinition> ChecklistItems { get; } = [];

    /// <summary>
    /// Students ticked for SelectedSortChecklistItem, rebuilt from scratch by RefreshSortPreview.
    /// </summary>
    public ObservableCollection<ChecklistSortPreviewRow> SortPreviewRows { get; } = [];

    /// <summary>
    /// Ids are the keys of the saved CheckedByItemId maps, so they must stay distinct.
    /// RestoreChecklistItems moves this past the highest restored Id.
    /// </summary>
    private int _nextChecklistItemId = 1;

    [ObservableProperty]
    private bool isInsertItemPopupOpen;

    [ObservableProperty]
    private bool isSortPopupOpen;

    [ObservableProperty]
    private bool isEditItemPopupOpen;

    /// <summary>
    /// Backs the insert popup. It is cleared when the popup opens, when it closes and after a
    /// successful insert.
    /// </summary>
    [ObservableProperty]
    private string newChecklistItemName = string.Empty;

    [ObservableProperty]
    private DateTime? newChecklistItemDeadline;

    /// <summary>
    /// Each change rebuilds the sort preview through the generated partial hook below.
    /// </summary>
    [ObservableProperty]
    private ChecklistItemDefinition? selectedSortChecklistItem;

    [ObservableProperty]
    private ChecklistItemDefinition? selectedEditChecklistItem;

    /// <summary>
    /// Holds the editable copy of the selected item. It is loaded by LoadSelectedEditChecklistItem
    /// and compared against the item on save.
    /// </summary>
    [ObservableProperty]
    private string editChecklistItemName = string.Empty;

    [ObservableProperty]
    private DateTime? editChecklistItemDeadline;

    /// <summary>
    /// Items are restored before the rows are built, so EnsureCellCount gives every new row one
    /// cell per restored item. The flag blocks saves until both steps finish, and the finally
    /// clears it even if a step throws.
    /// </summary>
    public ClassChecklistViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        _checklistStore = ClassChecklistStoreService.LoadForCurrentUser();

        SubscribeToStudentsCollection(_mainViewModel.Students);
        _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        _mainViewModel.FactoryResetCompleted += ResetChecklistState;

        _isApplyingChecklistStore = true;
        try
        {
            RestoreChecklistItems();
            RebuildStudents();
        }
        finally
        {
            _isApplyingChecklistStore = false;
        }

        // Persist the initial checklist scaffold immediately so the Class Checklist
        // reflects the current uploaded student list even before the user makes
        // another manual toggle.
        SaveChecklistState();
    }

    /// <summary>
    /// Generated by the toolkit and called only when the value actually changes.
    /// </summary>
    partial void OnSelectedSortChecklistItemChanged(ChecklistItemDefinition? value)
    {
        RefreshSortPreview();
    }

    partial void OnSelectedEditChecklistItemChanged(ChecklistItemDefinition? value)
    {
        LoadSelectedEditChecklistItem();
    }

    /// <summary>
    /// Sends each main view model property to the notifications or the rebuild it affects. Each
    /// branch returns, so one event triggers at most one of these reactions.
    /// </summary>
    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.GradeLevel) or nameof(MainViewModel.SectionName))
        {
            OnPropertyChanged(nameof(PageSubtitle));
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.HasUploadedNames))
        {
            OnPropertyChanged(nameof(ShowUploadNamesReminder));
            OnPropertyChanged(nameof(CanAddChecklistItems));
            return;
        }

        // A changed Students or version value may mean a new collection instance, so the handler
        // is moved before anything else. During a bulk update the rebuild waits for the flag to
        // clear, which the branch below catches.
        if (e.PropertyName is nameof(MainViewModel.Students) or nameof(MainViewModel.StudentListVersion))
        {
            SubscribeToStudentsCollection(_mainViewModel.Students);

            if (_mainViewModel.IsBulkUpdatingStudents)
            {
                return;
            }

            ScheduleRebuildStudents();
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.IsBulkUpdatingStudents)
            && !_mainViewModel.IsBulkUpdatingStudents)
        {
            ScheduleRebuildStudents();
        }
    }

    /// <summary>
    /// When the same instance is passed again, nothing changes, so repeated notifications do not
    /// stack duplicate handlers.
    /// </summary>
    private void SubscribeToStudentsCollection(ObservableCollection<Student>? students)
    {
        if (ReferenceEquals(_subscribedStudents, students))
        {
            return;
        }

        if (_subscribedStudents is not null)
        {
            _subscribedStudents.CollectionChanged -= OnStudentsCollectionChanged;
        }

        _subscribedStudents = students;
        _subscribedStudents.CollectionChanged += OnStudentsCollectionChanged;
    }

    /// <summary>
    /// Single adds and removes trigger a rebuild. During a bulk update they are ignored, because
    /// one rebuild is scheduled when the update ends.
    /// </summary>
    private void OnStudentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_mainViewModel.IsBulkUpdatingStudents)
        {
            return;
        }

        ScheduleRebuildStudents();
    }

    /// <summary>
    /// Queues at most one rebuild at Background priority, so a burst of changes is handled after it
    /// finishes. For example, adding 30 students one at a time raises 30 events but causes one
    /// rebuild. The flag is cleared inside the callback before rebuilding, so a change made during
    /// the rebuild can queue another one.
    /// </summary>
    private void ScheduleRebuildStudents()
    {
        if (_rebuildStudentsScheduled)
        {
            return;
        }

        _rebuildStudentsScheduled = true;

        (System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(() =>
        {
            _rebuildStudentsScheduled = false;
            RebuildStudents();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds all rows from the advisory lists. Each student's ticks come from the old row for
    /// the same Student object if there is one, otherwise from a stored row. Listeners, counts, the
    /// preview and the store are then refreshed, in that order.
    /// </summary>
    private void RebuildStudents()
    {
        // The row-level IsChecked flag is keyed by object reference. When a student appears in
        // several rows, the last one wins.
        var checkedStateByStudentReference = Students
            .Where(row => row.SourceStudent is not null)
            .GroupBy(row => row.SourceStudent!)
            .ToDictionary(group => group.Key, group => group.Last().IsChecked);

        // Headers are left out here; their placeholder Student objects are created fresh on each
        // rebuild and would never match.
        var previousCellStateByStudentReference = Students
            .Where(row => row.SourceStudent is not null && !row.IsSectionHeader)
            .GroupBy(row => row.SourceStudent!)
            .ToDictionary(group => group.Key, group => GetCellStateByItemId(group.Last()));

        // Queues let stored rows that share an Id be handed out one per student, in saved order.
        // Rows with Id 0 or less can only be matched by name.
        var storedRowsById = (_checklistStore.Students ?? [])
            .Where(row => row.StudentId > 0)
            .GroupBy(row => row.StudentId)
            .ToDictionary(group => group.Key, group => new Queue<ClassChecklistStudentStore>(group));

        // Keyed by sex plus the normalized upper-case name, compared without case, so the same
        // spelling under the other sex does not match.
        var storedRowsByName = (_checklistStore.Students ?? [])
            .GroupBy(row => GetChecklistStudentKey(row.StudentName, row.IsFemale), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => new Queue<ClassChecklistStudentStore>(group), StringComparer.OrdinalIgnoreCase);

        // Old cells are unhooked before the clear, so leftover references to them cannot trigger
        // saves or recounts.
        foreach (var row in Students)
        {
            DetachRowCellListeners(row);
        }

        Students.Clear();

        var maleStudents = GetAdvisoryStudentRows(isFemale: false);
        var femaleStudents = GetAdvisoryStudentRows(isFemale: true);

        // Numbering runs on across both groups. With 3 male students, the males get 1 to 3 and the
        // first female gets 4.
        int checklistNumber = 1;

        if (maleStudents.Count > 0)
        {
            const string maleLabel = "Male Students";
            var maleHeader = CreateSectionHeaderRow(maleLabel);
            Students.Add(maleHeader);

            foreach (var advisoryStudent in maleStudents)
            {
                var row = CreateStudentRow(advisoryStudent, checklistNumber++, checkedStateByStudentReference, previousCellStateByStudentReference, storedRowsById, storedRowsByName);
                Students.Add(row);
            }
        }

        if (femaleStudents.Count > 0)
        {
            const string femaleLabel = "Female Students";
            var femaleHeader = CreateSectionHeaderRow(femaleLabel);
            Students.Add(femaleHeader);

            foreach (var advisoryStudent in femaleStudents)
            {
                var row = CreateStudentRow(advisoryStudent, checklistNumber++, checkedStateByStudentReference, previousCellStateByStudentReference, storedRowsById, storedRowsByName);
                Students.Add(row);
            }
        }

        // The final save is skipped when no student rows were built but the store still holds
        // students.
        OnPropertyChanged(nameof(HasChecklistItems));
        OnPropertyChanged(nameof(PageSubtitle));
        RefreshChecklistItemCounts();
        RefreshSortPreview();
        SaveChecklistState();
    }

    /// <summary>
    /// Header rows get the same number of cells as student rows, so column indexes match across the
    /// whole list. They have no Number or StudentId.
    /// </summary>
    private ChecklistStudentRow CreateSectionHeaderRow(string label)
    {
        var row = new ChecklistStudentRow
        {
            SourceStudent = new Student { Name = label },
            DisplayName = label,
            IsSectionHeader = true
        };

        EnsureCellCount(row);
        AttachRowCellListeners(row);
        return row;
    }

    /// <summary>
    /// The stored lookup always runs, so it uses up a queued stored row even when the student's
    /// live state wins. Live state is used whenever this Student object had a row before the
    /// rebuild.
    /// </summary>
    private ChecklistStudentRow CreateStudentRow(
        AdvisoryStudentSnapshot advisoryStudent,
        int number,
        IReadOnlyDictionary<Student, bool> checkedStateByStudentReference,
        IReadOnlyDictionary<Student, Dictionary<int, bool>> previousCellStateByStudentReference,
        Dictionary<int, Queue<ClassChecklistStudentStore>> storedRowsById,
        Dictionary<string, Queue<ClassChecklistStudentStore>> storedRowsByName)
    {
        var storedCellStateByItemId = GetStoredCellState(advisoryStudent, storedRowsById, storedRowsByName);
        var previousCellStateByItemId = previousCellStateByStudentReference.TryGetValue(advisoryStudent.SourceStudent, out var cachedCellState)
            ? cachedCellState
            : storedCellStateByItemId;

        var row = new ChecklistStudentRow
        {
            Number = number.ToString(),
            StudentId = advisoryStudent.SourceStudent.Id,
            SourceStudent = advisoryStudent.SourceStudent,
            DisplayName = advisoryStudent.DisplayName,
            IsFemale = advisoryStudent.SourceStudent.IsFemale,
            IsChecked = checkedStateByStudentReference.TryGetValue(advisoryStudent.SourceStudent, out var isChecked) && isChecked
        };

        EnsureCellCount(row);
        // Cells are created unchecked first, then set from the chosen id-to-state map. Items
        // missing from that map stay unchecked.
        ApplyCellStateByItemId(row, previousCellStateByItemId);
        AttachRowCellListeners(row);
        return row;
    }

    /// <summary>
    /// Prefers the main view model's advisory rows and formats their names. Falls back to raw
    /// students of the requested sex, sorted by name without case, only when the advisory list
    /// yields no row with a non-blank name.
    /// </summary>
    private List<AdvisoryStudentSnapshot> GetAdvisoryStudentRows(bool isFemale)
    {
        var rows = (isFemale ? _mainViewModel.AdvisoryFemaleStudentRows : _mainViewModel.AdvisoryMaleStudentRows)
            .Where(row => row.SourceStudent is not null)
            .Select(row => new AdvisoryStudentSnapshot(
                row.SourceStudent!,
                BuildAdvisoryDisplayName(row.LastName, row.FirstName, row.MiddleInitial)))
            .Where(row => !string.IsNullOrWhiteSpace(row.DisplayName))
            .ToList();

        if (rows.Count > 0)
        {
            return rows;
        }

        return _mainViewModel.Students
            .Where(student => student.IsFemale == isFemale && !string.IsNullOrWhiteSpace(student.Name))
            .OrderBy(student => student.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(student => new AdvisoryStudentSnapshot(student, student.Name.Trim()))
            .ToList();
    }

    /// <summary>
    /// Builds "Last, First M." and drops blank parts. For example, last " Cruz ", first "Ana" and
    /// middle "b" give "Cruz, Ana b.". With no last name this gives "Ana b.". When all three are
    /// blank the result is empty, and the caller filters that row out.
    /// </summary>
    private static string BuildAdvisoryDisplayName(string? lastName, string? firstName, string? middleInitial)
    {
        var middleInitialText = FormatMiddleInitial(middleInitial);
        var firstAndMiddle = string.Join(" ", new[]
        {
            (firstName ?? string.Empty).Trim(),
            middleInitialText
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

        return string.Join(", ", new[]
        {
            (lastName ?? string.Empty).Trim(),
            firstAndMiddle
        }.Where(part => !string.IsNullOrWhiteSpace(part)))
            .Trim();
    }

    /// <summary>
    /// Ends with exactly one dot. "M", "M." and "M.." all become "M.". Blank input gives an empty
    /// string.
    /// </summary>
    private static string FormatMiddleInitial(string? middleInitial)
    {
        var trimmed = (middleInitial ?? string.Empty).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(trimmed)
            ? string.Empty
            : trimmed + ".";
    }

    /// <summary>
    /// Only pads the row up to the item count and never removes cells. New cells start unchecked
    /// and are already hooked.
    /// </summary>
    private void EnsureCellCount(ChecklistStudentRow row)
    {
        while (row.Cells.Count < ChecklistItems.Count)
        {
            var cell = new ChecklistCellState();
            cell.PropertyChanged += OnChecklistCellPropertyChanged;
            row.Cells.Add(cell);
        }
    }

    /// <summary>
    /// Removing the handler before adding it keeps one subscription per cell, even though cells
    /// from EnsureCellCount were hooked already.
    /// </summary>
    private void AttachRowCellListeners(ChecklistStudentRow row)
    {
        foreach (var cell in row.Cells)
        {
            cell.PropertyChanged -= OnChecklistCellPropertyChanged;
            cell.PropertyChanged += OnChecklistCellPropertyChanged;
        }
    }

    private void DetachRowCellListeners(ChecklistStudentRow row)
    {
        foreach (var cell in row.Cells)
        {
            cell.PropertyChanged -= OnChecklistCellPropertyChanged;
        }
    }

    /// <summary>
    /// Only IsChecked changes matter. Each tick recounts every item, rebuilds the preview and
    /// writes the whole store.
    /// </summary>
    private void OnChecklistCellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ChecklistCellState.IsChecked))
        {
            return;
        }

        RefreshChecklistItemCounts();
        RefreshSortPreview();
        SaveChecklistState();
    }

    [RelayCommand]
    private void OpenInsertItemPopup()
    {
        NewChecklistItemName = string.Empty;
        NewChecklistItemDeadline = null;
        IsInsertItemPopupOpen = true;
    }

    [RelayCommand]
    private void CloseInsertItemPopup()
    {
        IsInsertItemPopupOpen = false;
        NewChecklistItemName = string.Empty;
        NewChecklistItemDeadline = null;
    }

    /// <summary>
    /// Opens on the item currently chosen for sorting, or the first item when none is chosen.
    /// </summary>
    [RelayCommand]
    private void OpenEditItemPopup()
    {
        if (ChecklistItems.Count == 0)
        {
            AppMessageBox.Show(
                "Please add at least one checklist item before editing.",
                "No Checklist Items",
                MessageBoxImage.Warning);
            return;
        }

        SelectedEditChecklistItem = SelectedSortChecklistItem ?? ChecklistItems.FirstOrDefault();
        // The toolkit setter skips its change hook when the value is unchanged, so this call still
        // refreshes the fields when the same item is picked again.
        LoadSelectedEditChecklistItem();
        IsEditItemPopupOpen = true;
    }

    [RelayCommand]
    private void CloseEditItemPopup()
    {
        IsEditItemPopupOpen = false;
        EditChecklistItemName = string.Empty;
        EditChecklistItemDeadline = null;
        SelectedEditChecklistItem = null;
    }

    /// <summary>
    /// Trims the name and rejects blanks. The chosen date is stored as text in the "Due MMM dd,
    /// yyyy" form that TryParseDeadlineText reads back.
    /// </summary>
    [RelayCommand]
    private void InsertChecklistItem()
    {
        var itemName = (NewChecklistItemName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(itemName))
        {
            AppMessageBox.Show(
                "Please enter the item name before inserting it into the checklist.",
                "Item Name Required",
                MessageBoxImage.Warning);
            return;
        }

        var deadlineText = NewChecklistItemDeadline is DateTime deadline
            ? $"Due {deadline:MMM dd, yyyy}"
            : string.Empty;

        // This appends a new unchecked cell to every row, including headers, so the columns stay
        // aligned.
        AddChecklistItem(itemName, deadlineText);
        OnPropertyChanged(nameof(HasChecklistItems));

        // Only the first item inserted into an empty selection becomes the sort target. Later
        // inserts leave the current choice as it is.
        if (SelectedSortChecklistItem is null)
        {
            SelectedSortChecklistItem = ChecklistItems.LastOrDefault();
        }

        RefreshSortPreview();
        SaveChecklistState();

        IsInsertItemPopupOpen = false;
        NewChecklistItemName = string.Empty;
        NewChecklistItemDeadline = null;
    }

    /// <summary>
    /// The item is replaced with a new instance that keeps the same Id, so the saved ticks stay
    /// linked to it. Names are compared case-sensitively, so changing only the letter case counts
    /// as an edit.
    /// </summary>
    [RelayCommand]
    private void SaveChecklistItemChanges()
    {
        if (SelectedEditChecklistItem is null)
        {
            AppMessageBox.Show(
                "Please choose the checklist item you want to edit.",
                "No Item Selected",
                MessageBoxImage.Warning);
            return;
        }

        var itemName = (EditChecklistItemName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(itemName))
        {
            AppMessageBox.Show(
                "Please enter the checklist item name before saving changes.",
                "Item Name Required",
                MessageBoxImage.Warning);
            return;
        }

        var index = ChecklistItems.IndexOf(SelectedEditChecklistItem);
        if (index < 0)
        {
            AppMessageBox.Show(
                "The selected checklist item could not be found anymore.",
                "Item Not Found",
                MessageBoxImage.Warning);
            return;
        }

        // An empty deadline clears the text. Otherwise it is written in the same format
        // InsertChecklistItem uses.
        var deadlineText = EditChecklistItemDeadline is null
            ? string.Empty
            : $"Due {EditChecklistItemDeadline:MMM dd, yyyy}";

        if (string.Equals(SelectedEditChecklistItem.Name, itemName, StringComparison.CurrentCulture)
            && string.Equals(SelectedEditChecklistItem.DeadlineText, deadlineText, StringComparison.CurrentCulture))
        {
            AppMessageBox.Show(
                "No changes were made to the selected checklist item. Click Cancel instead.",
                "Nothing To Save",
                MessageBoxImage.Warning);
            return;
        }

        var updatedItem = new ChecklistItemDefinition
        {
            Id = SelectedEditChecklistItem.Id,
            Name = itemName,
            DeadlineText = deadlineText
        };

        // The replacement starts without the old item's counts, so RefreshChecklistItemCounts
        // below fills them in again.
        ChecklistItems[index] = updatedItem;
        SelectedEditChecklistItem = updatedItem;
        SelectedSortChecklistItem = updatedItem;

        RefreshChecklistItemCounts();
        RefreshSortPreview();
        SaveChecklistState();

        IsEditItemPopupOpen = false;
        AppMessageBox.Show(
            $"{itemName} updated successfully.",
            "Checklist Item Updated",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Asks for confirmation and then removes the item and the cell at the same index from every
    /// row, so later columns shift left and stay aligned. Rows with too few cells are skipped.
    /// </summary>
    [RelayCommand]
    private void DeleteChecklistItem()
    {
        if (SelectedEditChecklistItem is null)
        {
            AppMessageBox.Show(
                "Please choose the checklist item you want to delete.",
                "No Item Selected",
                MessageBoxImage.Warning);
            return;
        }

        var index = ChecklistItems.IndexOf(SelectedEditChecklistItem);
        if (index < 0)
        {
            AppMessageBox.Show(
                "The selected checklist item could not be found anymore.",
                "Item Not Found",
                MessageBoxImage.Warning);
            return;
        }

        var confirmed = AppMessageBox.ShowChoice(
            $"Delete the checklist item \"{SelectedEditChecklistItem.Name}\"?",
            "Delete Checklist Item",
            "Delete Item",
            "Cancel",
            MessageBoxImage.Warning);

        if (!confirmed)
        {
            return;
        }

        ChecklistItems.RemoveAt(index);

        foreach (var row in Students)
        {
            if (row.Cells.Count > index)
            {
                // The removed cell is unhooked, so it cannot trigger further saves.
                row.Cells[index].PropertyChanged -= OnChecklistCellPropertyChanged;
                row.Cells.RemoveAt(index);
            }
        }

        // Checked before the edit selection is replaced, because the comparison needs the deleted
        // instance.
        if (ReferenceEquals(SelectedSortChecklistItem, SelectedEditChecklistItem))
        {
            SelectedSortChecklistItem = ChecklistItems.FirstOrDefault();
        }

        SelectedEditChecklistItem = ChecklistItems.FirstOrDefault();
        LoadSelectedEditChecklistItem();

        OnPropertyChanged(nameof(HasChecklistItems));
        RefreshChecklistItemCounts();
        RefreshSortPreview();
        SaveChecklistState();

        // The popup stays open while items remain, showing the new first item.
        if (ChecklistItems.Count == 0)
        {
            IsEditItemPopupOpen = false;
        }

        AppMessageBox.Show(
            "Checklist item deleted successfully.",
            "Checklist Item Deleted",
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void OpenSortPopup()
    {
        if (ChecklistItems.Count == 0)
        {
            AppMessageBox.Show(
                "Please insert at least one checklist item before sorting.",
                "No Checklist Items",
                MessageBoxImage.Warning);
            return;
        }

        // Keeps an existing sort choice and only fills in a missing one.
        SelectedSortChecklistItem ??= ChecklistItems.FirstOrDefault();
        RefreshSortPreview();
        IsSortPopupOpen = true;
    }

    [RelayCommand]
    private void CloseSortPopup()
    {
        IsSortPopupOpen = false;
    }

    [RelayCommand]
    private void ExportChecklistSortToPdf()
    {
        AppMessageBox.Show(
            "PDF export for checklist sorting is not implemented yet.",
            "Export to PDF",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Lists the student rows whose cell for the selected item is ticked, sorted by name without
    /// case and numbered from 1. Three ticked rows become 1, 2 and 3 in alphabetical order. It
    /// stays empty when nothing is selected or the selection is no longer in the list.
    /// </summary>
    private void RefreshSortPreview()
    {
        SortPreviewRows.Clear();

        if (SelectedSortChecklistItem is null)
        {
            return;
        }

        var itemIndex = ChecklistItems.IndexOf(SelectedSortChecklistItem);
        if (itemIndex < 0)
        {
            return;
        }

        var checkedRows = Students
            .Where(row => !row.IsSectionHeader)
            .Select(row => new ChecklistSortPreviewRow
            {
                Name = row.Name,
                IsChecked = row.Cells.Count > itemIndex && row.Cells[itemIndex].IsChecked
            })
            .Where(row => row.IsChecked)
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        for (var index = 0; index < checkedRows.Count; index++)
        {
            checkedRows[index].Number = index + 1;
            SortPreviewRows.Add(checkedRows[index]);
        }
    }

    /// <summary>
    /// Runs after the main view model's factory reset. Cells are cleared before the rebuild, so
    /// every surviving Student object maps to an empty state and outranks the stored state. All
    /// students therefore come back unchecked. The default items are seeded again, with Ids
    /// counting from 1.
    /// </summary>
    private void ResetChecklistState()
    {
        foreach (var row in Students)
        {
            DetachRowCellListeners(row);
            row.Cells.Clear();
        }

        ChecklistItems.Clear();
        SortPreviewRows.Clear();
        SelectedSortChecklistItem = null;
        SelectedEditChecklistItem = null;
        NewChecklistItemName = string.Empty;
        NewChecklistItemDeadline = null;
        EditChecklistItemName = string.Empty;
        EditChecklistItemDeadline = null;
        IsInsertItemPopupOpen = false;
        IsSortPopupOpen = false;
        IsEditItemPopupOpen = false;
        _nextChecklistItemId = 1;

        SeedDefaultChecklistItems();
        RebuildStudents();
        OnPropertyChanged(nameof(HasChecklistItems));
        SaveChecklistState();
    }

    /// <summary>
    /// Rebuilds the item list from the store and skips entries with blank names. An entry with an
    /// Id of 0 or less gets the next counter value. For example, stored Ids 3, 0 and 5 become 3, 4
    /// and 5, with the counter ending at 6.
    /// </summary>
    private void RestoreChecklistItems()
    {
        ChecklistItems.Clear();
        _nextChecklistItemId = 1;

        foreach (var item in (_checklistStore.Items ?? []).Where(item => !string.IsNullOrWhiteSpace(item.Name)))
        {
            var restoredId = item.Id > 0 ? item.Id : _nextChecklistItemId;
            ChecklistItems.Add(new ChecklistItemDefinition
            {
                Id = restoredId,
                Name = item.Name.Trim(),
                DeadlineText = item.DeadlineText?.Trim() ?? string.Empty
            });
            _nextChecklistItemId = Math.Max(_nextChecklistItemId, restoredId + 1);
        }

        if (ChecklistItems.Count == 0)
        {
            SeedDefaultChecklistItems();
        }

        SelectedSortChecklistItem ??= ChecklistItems.FirstOrDefault();
        OnPropertyChanged(nameof(HasChecklistItems));
    }

    /// <summary>
    /// Adds each default name not already present. When the list was empty this also sets the first
    /// item as the sort target.
    /// </summary>
    private void SeedDefaultChecklistItems()
    {
        foreach (var itemName in DefaultChecklistItemNames)
        {
            if (ChecklistItems.Any(item => string.Equals(item.Name, itemName, StringComparison.CurrentCultureIgnoreCase)))
            {
                continue;
            }

            AddChecklistItem(itemName);
        }

        SelectedSortChecklistItem ??= ChecklistItems.FirstOrDefault();
        OnPropertyChanged(nameof(HasChecklistItems));
    }

    /// <summary>
    /// Takes the next Id and adds a hooked, unchecked cell to every current row, then recounts. The
    /// caller is responsible for the preview and the save.
    /// </summary>
    private void AddChecklistItem(string itemName, string deadlineText = "")
    {
        ChecklistItems.Add(new ChecklistItemDefinition
        {
            Id = _nextChecklistItemId++,
            Name = itemName,
            DeadlineText = deadlineText
        });

        foreach (var row in Students)
        {
            var cell = new ChecklistCellState();
            cell.PropertyChanged += OnChecklistCellPropertyChanged;
            row.Cells.Add(cell);
        }

        RefreshChecklistItemCounts();
    }

    /// <summary>
    /// Section headers are left out of both numbers. With 20 students and 7 ticked for an item,
    /// that item gets 7 of 20. Rows with too few cells count as unticked.
    /// </summary>
    private void RefreshChecklistItemCounts()
    {
        var totalCount = Students.Count(row => !row.IsSectionHeader);

        for (var itemIndex = 0; itemIndex < ChecklistItems.Count; itemIndex++)
        {
            var checkedCount = Students.Count(row => !row.IsSectionHeader && row.Cells.Count > itemIndex && row.Cells[itemIndex].IsChecked);
            ChecklistItems[itemIndex].CheckedCount = checkedCount;
            ChecklistItems[itemIndex].TotalCount = totalCount;
        }
    }

    /// <summary>
    /// Looks a student up by Id when the Id is positive and unused stored rows remain for it.
    /// Otherwise it uses the sex-plus-name key. Each match is dequeued, so two students with the
    /// same name take two stored rows in order. No match gives an empty map.
    /// </summary>
    private Dictionary<int, bool> GetStoredCellState(
        AdvisoryStudentSnapshot advisoryStudent,
        Dictionary<int, Queue<ClassChecklistStudentStore>> storedRowsById,
        Dictionary<string, Queue<ClassChecklistStudentStore>> storedRowsByName)
    {
        ClassChecklistStudentStore? storedRow = null;

        if (advisoryStudent.SourceStudent.Id > 0
            && storedRowsById.TryGetValue(advisoryStudent.SourceStudent.Id, out var storedByIdQueue)
            && storedByIdQueue.Count > 0)
        {
            storedRow = storedByIdQueue.Dequeue();
        }
        else
        {
            var normalizedName = GetChecklistStudentKey(advisoryStudent.DisplayName, advisoryStudent.SourceStudent.IsFemale);
            if (storedRowsByName.TryGetValue(normalizedName, out var storedByNameQueue) && storedByNameQueue.Count > 0)
            {
                storedRow = storedByNameQueue.Dequeue();
            }
        }

        return storedRow?.CheckedByItemId ?? [];
    }

    /// <summary>
    /// Converts positional cells into item Id to state. With items Id 4 and Id 7, cells [true,
    /// false] become {4: true, 7: false}. The loop stops at the shorter of the two lists.
    /// </summary>
    private Dictionary<int, bool> GetCellStateByItemId(ChecklistStudentRow row)
    {
        var state = new Dictionary<int, bool>();

        for (var itemIndex = 0; itemIndex < ChecklistItems.Count && itemIndex < row.Cells.Count; itemIndex++)
        {
            state[ChecklistItems[itemIndex].Id] = row.Cells[itemIndex].IsChecked;
        }

        return state;
    }

    /// <summary>
    /// Only sets cells whose item Id appears in the map. Others keep their current value.
    /// </summary>
    private void ApplyCellStateByItemId(ChecklistStudentRow row, IReadOnlyDictionary<int, bool> stateByItemId)
    {
        for (var itemIndex = 0; itemIndex < ChecklistItems.Count && itemIndex < row.Cells.Count; itemIndex++)
        {
            if (stateByItemId.TryGetValue(ChecklistItems[itemIndex].Id, out var isChecked))
            {
                row.Cells[itemIndex].IsChecked = isChecked;
            }
        }
    }

    /// <summary>
    /// A full snapshot of items and non-header rows replaces the store on every call.
    /// </summary>
    private void SaveChecklistState()
    {
        if (_isApplyingChecklistStore)
        {
            return;
        }

        // Together these stop an empty runtime list from wiping out saved student rows. An empty
        // list is saved only when the store has no students either.
        var hasRuntimeChecklistContent = Students.Any(row => !row.IsSectionHeader);
        var hasStoredChecklistContent = (_checklistStore.Students?.Count ?? 0) > 0;

        // Preserve the last saved checklist when the Advisory Class list is empty
        // (for example during startup before names are loaded).
        if (!hasRuntimeChecklistContent && hasStoredChecklistContent)
        {
            return;
        }

        try
        {
            var snapshot = new ClassChecklistStore
            {
                Items = ChecklistItems
                    .Select(item => new ClassChecklistItemStore
                    {
                        Id = item.Id,
                        Name = item.Name,
                        DeadlineText = item.DeadlineText
                    })
                    .ToList(),
                Students = Students
                    .Where(row => !row.IsSectionHeader)
                    .Select(row => new ClassChecklistStudentStore
                    {
                        StudentId = row.StudentId,
                        StudentName = row.Name,
                        IsFemale = row.IsFemale,
                        CheckedByItemId = GetCellStateByItemId(row)
                    })
                    .ToList()
            };

            ClassChecklistStoreService.SaveForCurrentUser(snapshot);
            // The in-memory store is replaced only after a successful write, so later rebuilds
            // fall back to what is on disk.
            _checklistStore = snapshot;
        }
        catch
        {
            // Keep the UI responsive even if storage is temporarily unavailable.
        }
    }

    /// <summary>
    /// Example: "  Dela  Cruz, Ana " for a female student gives "F|DELA CRUZ, ANA".
    /// </summary>
    private static string GetChecklistStudentKey(string studentName, bool isFemale)
    {
        var normalized = CollapseWhitespace(studentName);
        return $"{(isFemale ? "F" : "M")}|{normalized.ToUpperInvariant()}";
    }

    /// <summary>
    /// Splits only on the space character and drops empty pieces, so runs of spaces collapse into
    /// one.
    /// </summary>
    private static string CollapseWhitespace(string value) =>
        string.Join(" ", (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Copies the selected item into the edit fields, or clears them when nothing is selected.
    /// </summary>
    private void LoadSelectedEditChecklistItem()
    {
        if (SelectedEditChecklistItem is null)
        {
            EditChecklistItemName = string.Empty;
            EditChecklistItemDeadline = null;
            return;
        }

        EditChecklistItemName = SelectedEditChecklistItem.Name;
        EditChecklistItemDeadline = TryParseDeadlineText(SelectedEditChecklistItem.DeadlineText);
    }

    /// <summary>
    /// Reverses the text format written on insert and edit. It strips an optional "Due " prefix and
    /// parses the rest with DateTime.TryParse. Blank or unparseable text gives null.
    /// </summary>
    private static DateTime? TryParseDeadlineText(string? deadlineText)
    {
        var text = (deadlineText ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text.StartsWith("Due ", StringComparison.OrdinalIgnoreCase))
        {
            text = text[4..];
        }

        return DateTime.TryParse(text, out var parsedDate)
            ? parsedDate
            : null;
    }

    /// <summary>
    /// Pairs the underlying Student object, which is used as the key for carried-over state, with
    /// the formatted name shown on the row.
    /// </summary>
    private sealed record AdvisoryStudentSnapshot(
        Student SourceStudent,
        string DisplayName);

    /// <summary>
    /// Shows "--" for a missing grade or section in the subtitle.
    /// </summary>
    private static string DisplayOrPlaceholder(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "--" : value.Trim();
}
