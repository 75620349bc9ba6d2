/*
 * Provides bindable row models for learners, point groups and group-member choices, plus the
 * code-behind of a profile view that filters numeric text boxes and pastes clipboard text into a
 * data grid. The row models raise change notifications for their own properties and for the
 * derived texts built from them, such as the "+N"/"-N" labels and the learner count. Numeric boxes
 * accept only digits, and only as many as MaxLength still allows, whether typed or pasted. Grid
 * pasting remembers the current cell as an anchor (row index, editable-column index), commits
 * pending edits, then hands the clipboard text and anchor to the view model's PasteProfileData.
 * Edits are also pushed to the view model on a background dispatcher pass after a cell edit ends
 * or focus leaves the grid.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public sealed class PointLearnerRow : INotifyPropertyChanged
{
    private int points;
    private int pointInterval = 1;
    private string groupName = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Number { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool? IsFemale { get; set; }

    public bool HasGroup => !string.IsNullOrWhiteSpace(GroupName);

    public string AddPointText => $"+{PointInterval}";

    public string SubtractPointText => $"-{PointInterval}";

    public string GroupName
    {
        get => groupName;
        set
        {
            // Unlike PointGroupRow, null is stored as given; HasGroup still reads null as having
            // no group.
            if (string.Equals(groupName, value, StringComparison.Ordinal))
            {
                return;
            }

            groupName = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupName)));
            // HasGroup is computed from GroupName, so it is announced as well or bindings to it
            // would go stale.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasGroup)));
        }
    }

    public int Points
    {
        get => points;
        set
        {
            if (points == value)
            {
                return;
            }

            points = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Points)));
        }
    }

    public int PointInterval
    {
        get => pointInterval;
        set
        {
            // Values below 1 are raised to 1, e.g. 0 or -5 become 1, so the labels never read "+0"
            // or "+-5".
            var normalized = Math.Max(1, value);
            if (pointInterval == normalized)
            {
                return;
            }

            pointInterval = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PointInterval)));
            // Both labels are computed from PointInterval and have no setters, so their changes
            // must be raised here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AddPointText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubtractPointText)));
        }
    }
}

public sealed class PointGroupRow : INotifyPropertyChanged
{
    /// <summary>
    /// Member names are matched and sorted case-insensitively under the current culture, so "ana"
    /// and "Ana" count as the same learner.
    /// </summary>
    private static readonly StringComparer MemberNameComparer = StringComparer.CurrentCultureIgnoreCase;

    private int points;
    private int pointInterval = 1;
    private string groupName = string.Empty;
    private string colorHex = string.Empty;
    private bool isPointControlsVisible = true;
    private bool isMemberEditingVisible;
    private bool isGroupEditingEnabled = true;
    private PointGroupMemberChoice? selectedMemberChoice;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<string> Members { get; } = new();

    public ObservableCollection<PointGroupMemberChoice> MemberChoices { get; } = new();

    public string GroupName
    {
        get => groupName;
        set
        {
            // Null is stored as empty, so the getter never returns null.
            var normalized = value ?? string.Empty;
            if (string.Equals(groupName, normalized, StringComparison.Ordinal))
            {
                return;
            }

            groupName = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupName)));
        }
    }

    public string ColorHex
    {
        get => colorHex;
        set
        {
            var normalized = value ?? string.Empty;
            // The comparison ignores case, so changing only letter case, e.g. "#ff0000" to
            // "#FF0000", keeps the old value and raises nothing.
            if (string.Equals(colorHex, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            colorHex = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorHex)));
        }
    }

    /// <summary>
    /// Computed from Members; AddMember, RemoveMember and ClearMembers raise its notification, but
    /// editing Members directly does not.
    /// </summary>
    public string MemberCountText => Members.Count == 1 ? "1 learner" : $"{Members.Count} learners";

    public string AddPointText => $"+{PointInterval}";

    public string SubtractPointText => $"-{PointInterval}";

    public PointGroupMemberChoice? SelectedMemberChoice
    {
        get => selectedMemberChoice;
        set
        {
            // Compared by reference, so a different choice object for the same learner still
            // counts as a change.
            if (ReferenceEquals(selectedMemberChoice, value))
            {
                return;
            }

            selectedMemberChoice = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedMemberChoice)));
        }
    }

    public bool IsPointControlsVisible
    {
        get => isPointControlsVisible;
        set
        {
            if (isPointControlsVisible == value)
            {
                return;
            }

            isPointControlsVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPointControlsVisible)));
        }
    }

    public bool IsMemberEditingVisible
    {
        get => isMemberEditingVisible;
        set
        {
            if (isMemberEditingVisible == value)
            {
                return;
            }

            isMemberEditingVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMemberEditingVisible)));
        }
    }

    public bool IsGroupEditingEnabled
    {
        get => isGroupEditingEnabled;
        set
        {
            if (isGroupEditingEnabled == value)
            {
                return;
            }

            isGroupEditingEnabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGroupEditingEnabled)));
        }
    }

    public int PointInterval
    {
        get => pointInterval;
        set
        {
            var normalized = Math.Max(1, value);
            if (pointInterval == normalized)
            {
                return;
            }

            pointInterval = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PointInterval)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AddPointText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubtractPointText)));
        }
    }

    public bool HasMember(string memberName)
        => Members.Any(member => MemberNameComparer.Equals(member, memberName));

    public void AddMember(string memberName)
    {
        // Input is trimmed, and blank names or names already present under the case-insensitive
        // match are ignored.
        var normalized = (memberName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized) || HasMember(normalized))
        {
            return;
        }

        // Advances past every entry that sorts at or before the new name, which keeps Members
        // sorted as long as names are added this way. Example: ["Ana", "Cy"] plus "Ben" stops at
        // index 1, giving ["Ana", "Ben", "Cy"].
        var insertionIndex = 0;
        while (insertionIndex < Members.Count && MemberNameComparer.Compare(Members[insertionIndex], normalized) <= 0)
        {
            insertionIndex++;
        }

        Members.Insert(insertionIndex, normalized);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemberCountText)));
    }

    public void RemoveMember(string memberName)
    {
        // Finds the stored spelling first so that the exact string can be removed, e.g. "ana"
        // removes "Ana"; the argument is not trimmed.
        var existing = Members.FirstOrDefault(member => MemberNameComparer.Equals(member, memberName));
        if (existing is null)
        {
            return;
        }

        Members.Remove(existing);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemberCountText)));
    }

    public void ClearMembers()
    {
        // Returning early on an empty list avoids raising a notification when nothing changed.
        if (Members.Count == 0)
        {
            return;
        }

        Members.Clear();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemberCountText)));
    }

    public int Points
    {
        get => points;
        set
        {
            if (points == value)
            {
                return;
            }

            points = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Points)));
        }
    }
}

/// <summary>
/// Pairs one group with one learner and a selection flag; Name is read from the learner on each
/// access, and ToString returns it for controls that show the item without a template.
/// </summary>
public sealed class PointGroupMemberChoice : INotifyPropertyChanged
{
    private bool isSelected;

    public PointGroupMemberChoice(PointGroupRow group, PointLearnerRow learner, bool isSelected)
    {
        Group = group;
        Learner = learner;
        // The field is set directly, so construction raises no change notification.
        this.isSelected = isSelected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public PointGroupRow Group { get; }

    public PointLearnerRow Learner { get; }

    public string Name => Learner.Name;

    public override string ToString() => Name;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

}

public partial class ClassProfileView : UserControl
{
    /// <summary>
    /// Last known paste anchor, used when the grid has no current cell; the column counts editable
    /// columns only.
    /// </summary>
    private int lastPasteRowIndex;
    private int lastPasteColumnIndex;

    public ClassProfileView()
    {
        InitializeComponent();
    }

    private void NumericTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Removing first keeps the handler from being registered twice when Loaded fires again for
        // the same box.
        DataObject.RemovePastingHandler(textBox, NumericTextBox_Pasting);
        DataObject.AddPastingHandler(textBox, NumericTextBox_Pasting);
    }

    private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            e.Handled = true;
            return;
        }

        // Rejects the whole input if any character would be dropped. Example: MaxLength 3, text
        // "12", no selection leaves room for 1 digit, so "5" passes and a further "6" is rejected.
        e.Handled = GetAllowedDigits(textBox, e.Text).Length != e.Text.Length;
    }

    private void NumericTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space is swallowed at key level as well as going through the text-input filter.
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    private void NumericTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes without text content are cancelled outright.
        if (sender is not TextBox textBox || !e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var pastedText = e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        var digits = GetAllowedDigits(textBox, pastedText);
        // The default paste is always cancelled; the filtered digits are inserted by hand below
        // instead.
        e.CancelCommand();

        if (digits.Length == 0)
        {
            return;
        }

        var currentText = textBox.Text ?? string.Empty;
        // Both selection values are clamped so that Remove and Insert stay within the current
        // text.
        var selectionStart = Math.Clamp(textBox.SelectionStart, 0, currentText.Length);
        var selectionLength = Math.Clamp(textBox.SelectionLength, 0, currentText.Length - selectionStart);

        textBox.Text = currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, digits);
        // The caret goes right after the inserted digits, with nothing selected.
        textBox.SelectionStart = selectionStart + digits.Length;
        textBox.SelectionLength = 0;
    }

    private static string GetAllowedDigits(TextBox textBox, string? text)
    {
        var availableLength = GetAvailableLength(textBox);
        // Keeps digits in their original order and cuts them to the room left, e.g. "a1b2c3" with
        // room for 2 gives "12". char.IsDigit also accepts Unicode decimal digits other than 0-9.
        return new string((text ?? string.Empty).Where(char.IsDigit).Take(availableLength).ToArray());
    }

    private static int GetAvailableLength(TextBox textBox)
    {
        // A MaxLength of 0 means the box has no length limit.
        if (textBox.MaxLength <= 0)
        {
            return int.MaxValue;
        }

        var currentLength = textBox.Text?.Length ?? 0;
        var selectedLength = Math.Clamp(textBox.SelectionLength, 0, currentLength);
        // Selected text will be replaced, so it does not count against the limit. Example:
        // MaxLength 5, text "1234", 2 selected gives 5 - (4 - 2) = 3.
        return Math.Max(0, textBox.MaxLength - (currentLength - selectedLength));
    }

    private void ProfileGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Any modifier combination that includes Ctrl passes, so Ctrl+Shift+V also pastes.
        if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
        {
            return;
        }

        // The key is marked handled only when a paste ran; otherwise it continues to the grid as
        // normal.
        if (PasteClipboardIntoProfileGrid())
        {
            e.Handled = true;
        }
    }

    private void ProfileGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject dependencyObject)
        {
            return;
        }

        // A right-click makes the cell under the pointer current and selected, so a paste from the
        // context menu lands there.
        var cell = FindAncestor<DataGridCell>(dependencyObject);
        var row = cell is null ? null : FindAncestor<DataGridRow>(cell);
        if (cell is null || row?.Item is null)
        {
            return;
        }

        // Pending cell and row edits are committed before the current cell moves.
        ProfileGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ProfileGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ProfileGrid.CurrentCell = new DataGridCellInfo(row.Item, cell.Column);
        ProfileGrid.SelectedCells.Clear();
        ProfileGrid.SelectedCells.Add(ProfileGrid.CurrentCell);
        UpdateLastPasteAnchor();
        cell.Focus();
    }

    private void ProfileGridContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu contextMenu)
        {
            return;
        }

        foreach (var menuItem in contextMenu.Items.OfType<MenuItem>())
        {
            // Every item gets the same state: enabled only while the clipboard holds text.
            menuItem.IsEnabled = Clipboard.ContainsText();
        }
    }

    private void PasteProfileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        PasteClipboardIntoProfileGrid();
    }

    private void PasteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        PasteClipboardIntoProfileGrid();
    }

    private bool PasteClipboardIntoProfileGrid()
    {
        // Returns false, doing nothing, when there is no ClassProfileViewModel or no clipboard
        // text.
        if (DataContext is not ClassProfileViewModel viewModel || !Clipboard.ContainsText())
        {
            return false;
        }

        var (rowIndex, columnIndex) = GetPasteAnchor();

        ProfileGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ProfileGrid.CommitEdit(DataGridEditingUnit.Row, true);
        viewModel.PasteProfileData(Clipboard.GetText(), rowIndex, columnIndex);
        return true;
    }

    private void ProfileGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        UpdateLastPasteAnchor();
    }

    private void UpdateLastPasteAnchor()
    {
        if (!TryGetCurrentPasteAnchor(out var rowIndex, out var columnIndex))
        {
            return;
        }

        lastPasteRowIndex = rowIndex;
        lastPasteColumnIndex = columnIndex;
    }

    private (int RowIndex, int ColumnIndex) GetPasteAnchor()
    {
        if (TryGetCurrentPasteAnchor(out var rowIndex, out var columnIndex))
        {
            lastPasteRowIndex = rowIndex;
            lastPasteColumnIndex = columnIndex;
            return (rowIndex, columnIndex);
        }

        // Fallback when no current cell is found: the stored row is clamped to the grid (0 when it
        // is empty) and the column to 0 or 1. Example: 3 items and a stored row of 7 give row 2.
        var lastRowIndex = Math.Max(0, ProfileGrid.Items.Count - 1);
        return (Math.Clamp(lastPasteRowIndex, 0, lastRowIndex), Math.Clamp(lastPasteColumnIndex, 0, 1));
    }

    private bool TryGetCurrentPasteAnchor(out int rowIndex, out int columnIndex)
    {
        rowIndex = -1;
        columnIndex = 0;

        // Uses the current cell's item when there is one, otherwise the grid's CurrentItem.
        var currentItem = ProfileGrid.CurrentCell.Item ?? ProfileGrid.CurrentItem;
        var currentRowIndex = ProfileGrid.Items.IndexOf(currentItem);
        // A null or unknown item gives -1 here, and the out values are left unused.
        if (currentRowIndex < 0)
        {
            return false;
        }

        rowIndex = currentRowIndex;
        columnIndex = GetEditableColumnIndex(ProfileGrid.CurrentCell.Column ?? ProfileGrid.CurrentColumn);
        return true;
    }

    private void ProfileGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        CommitTableEditsAfterBindingUpdates();
    }

    private void ProfileGrid_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving to something inside the grid, such as an editor in a cell, does not trigger
        // a commit.
        if (sender is DataGrid grid && e.NewFocus is DependencyObject newFocus && IsDescendantOf(newFocus, grid))
        {
            return;
        }

        CommitTableEditsAfterBindingUpdates();
    }

    private void CommitTableEditsAfterBindingUpdates()
    {
        // Background priority runs this after pending higher-priority dispatcher work, including
        // data binding, so the view model sees the values just edited.
        Dispatcher.BeginInvoke(() =>
        {
            ProfileGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ProfileGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (DataContext is ClassProfileViewModel viewModel)
            {
                viewModel.CommitTableEdits(false);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private int GetEditableColumnIndex(DataGridColumn? currentColumn)
    {
        // No column, or a read-only one, maps to the first editable column.
        if (currentColumn is null || currentColumn.IsReadOnly)
        {
            return 0;
        }

        // The index counts only editable columns in display order. Example: display order
        // read-only, editable B, editable C, with C current, gives 1.
        var editableColumns = ProfileGrid.Columns
            .Where(column => !column.IsReadOnly)
            .OrderBy(column => column.DisplayIndex)
            .ToList();

        var columnIndex = editableColumns.IndexOf(currentColumn);
        return columnIndex >= 0 ? columnIndex : 0;
    }

    private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
    {
        // Walks the combined visual and logical parent chain, starting with the child itself.
        for (var current = child; current is not null; current = GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? GetParent(DependencyObject child)
    {
        // The visual parent is tried first; non-visual elements, or visuals with no visual parent,
        // fall back to their logical parent.
        var parent = child is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(child) : null;
        if (parent is not null)
        {
            return parent;
        }

        return child switch
        {
            FrameworkElement element => element.Parent,
            FrameworkContentElement contentElement => contentElement.Parent,
            _ => null
        };
    }

    /// <summary>
    /// The start element is tested too, so it is returned if it is already a T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        for (DependencyObject? current = child; current is not null; current = GetParent(current))
        {
            if (current is T typedMatch)
            {
                return typedMatch;
            }
        }

        return null;
    }
}
