/*
 * Shows a grid of learners against tasks for one class and one term, backed by a single tracker
 * store that is loaded once for the current user and saved after each change. Class and term tab
 * changes lead to LoadSelectedTracker, which rebuilds the rows and the checkbox columns from the
 * store and creates any missing class, term or student entries. Three overlay popups add tasks,
 * rename or delete them, and export final notices to a Word file, and opening one closes the
 * others. Guard flags keep selection and property-change handlers quiet while the code itself sets
 * selections or rebuilds rows.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WpfCalendarItem = System.Windows.Controls.Primitives.CalendarItem;

namespace CyreDor.UI.Views;

public partial class TaskTrackerWindow : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Loaded once in the constructor and changed in place. Every save writes this whole object, so
    /// all edits must go through this instance.
    /// </summary>
    private readonly TaskTrackerStore trackerStore;
    /// <summary>
    /// Bound as the grid's ItemsSource once in the constructor. It is cleared and refilled, never
    /// replaced, so the binding stays valid.
    /// </summary>
    private readonly ObservableCollection<TaskTrackerStudentRow> studentRows = new();
    private List<RandomPickerClassOption> classOptions = new();
    /// <summary>
    /// True while LoadSelectedTracker builds cells, so check changes during that time are not
    /// written back to the store.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// True while RefreshClassOptions sets ItemsSource and selections on the tabs, so the tab
    /// selection handlers skip their reloads. One load then runs at the end.
    /// </summary>
    private bool isRefreshingClassOptions;
    /// <summary>
    /// Suppresses OnEditTaskSelectionChanged while the edit list is being refilled. The title is
    /// then refreshed once, explicitly.
    /// </summary>
    private bool isUpdatingEditTaskSelection;
    private string currentClassName = string.Empty;
    /// <summary>
    /// Holds the term key of the grid on screen. The final notice and delete-confirm texts use it.
    /// </summary>
    private string currentTermKey = "Term 1";

    public TaskTrackerWindow()
    {
        InitializeComponent();
        // The store is read once here. Later reloads rebuild the view from this in-memory copy,
        // not from disk.
        trackerStore = TaskTrackerStoreService.LoadForCurrentUser();
        TaskGrid.ItemsSource = studentRows;
        // The first population waits for Loaded, so the tab controls and the DataContext are in
        // place before class options are read.
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RefreshClassOptions();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Before the control has loaded, OnLoaded will refresh anyway, so a DataContext change
        // only triggers a refresh once the control is loaded.
        if (IsLoaded)
            RefreshClassOptions();
    }

    /// <summary>
    /// Rebuilds the class tabs from the view model and then loads the grid for whichever class ends
    /// up selected. Classes with no student names are dropped, so a tab always has learners to
    /// show. With no view model, the list is empty and LoadSelectedTracker shows the "no class
    /// records" state.
    /// </summary>
    private void RefreshClassOptions()
    {
        isRefreshingClassOptions = true;
        try
        {
            var vm = this.DataContext as TaskTrackerViewModel;
            classOptions = vm?.GetClassOptions().Where(option => option.StudentNames.Count > 0).ToList()
                ?? new();
            ClassTabs.ItemsSource = classOptions;

            var preferred = RandomPickerClassOptionMatcher.FindPreferredClassOption(
                classOptions,
                vm?.GetPreferredClassName());
            ClassTabs.SelectedItem = preferred;
            // If no preferred option is found, the first tab is used. With zero options, the index
            // is -1, which leaves nothing selected.
            if (ClassTabs.SelectedItem == null)
                ClassTabs.SelectedIndex = classOptions.Count > 0 ? 0 : -1;

            // The term tabs keep their own selection across refreshes. Only an unset term
            // selection falls back to the first tab.
            if (TermTabs.SelectedIndex < 0)
                TermTabs.SelectedIndex = 0;
        }
        finally
        {
            isRefreshingClassOptions = false;
        }

        // Runs after the finally block, so the tab handlers are live again and the grid is loaded
        // exactly once for this refresh.
        LoadSelectedTracker();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Acts only when the hosting window's DataContext is a ShellViewModel. Otherwise the click
        // does nothing.
        if (Window.GetWindow(this)?.DataContext is ShellViewModel shell)
            shell.ShowTeacherPortalCommand.Execute(null);
    }

    private void OnClassTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so selectors nested inside the tab content also
        // raise it here. Comparing against ClassTabs ignores those.
        if (isRefreshingClassOptions || !ReferenceEquals(sender, ClassTabs))
            return;

        CloseTaskPopups();
        LoadSelectedTracker();
    }

    private void OnTermTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isRefreshingClassOptions || !ReferenceEquals(sender, TermTabs))
            return;

        // The term key is captured before reloading, so popups and status text use the new term.
        currentTermKey = GetSelectedTermKey();
        CloseTaskPopups();
        LoadSelectedTracker();
    }

    private void OnOpenAddTaskPopupClick(object sender, RoutedEventArgs e)
    {
        if (ClassTabs.SelectedItem is not RandomPickerClassOption)
            return;

        CloseFinalNoticePopup();
        CloseEditTaskPopup();
        TaskTitleTextBox.Clear();
        AddTaskPopupOverlay.Visibility = Visibility.Visible;
        ApplyAddTaskPopupButtonContrast();
        TaskTitleTextBox.Focus();
        Keyboard.Focus(TaskTitleTextBox);
    }

    private void OnCloseAddTaskPopupClick(object sender, RoutedEventArgs e)
    {
        CloseAddTaskPopup();
    }

    private void OnConfirmAddTaskClick(object sender, RoutedEventArgs e)
    {
        if (AddTask())
            CloseAddTaskPopup();
    }

    private void OnTaskTitleKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseAddTaskPopup();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
            return;

        if (AddTask())
            CloseAddTaskPopup();
        e.Handled = true;
    }

    private void CloseAddTaskPopup()
    {
        TaskTitleTextBox.Clear();
        AddTaskPopupOverlay.Visibility = Visibility.Collapsed;
    }

    private void ApplyAddTaskPopupButtonContrast()
    {
        ApplyAddTaskPopupButtonBrushes();
        // The brushes are applied now and again at Loaded priority, after the pending layout work
        // for the newly visible overlay has run. Resource references then hold over anything set
        // during that pass.
        Dispatcher.BeginInvoke(ApplyAddTaskPopupButtonBrushes,
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ApplyAddTaskPopupButtonBrushes()
    {
        // Resource references, unlike fixed brushes, follow later changes to the named brushes.
        AddTaskCancelButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            "ControlTextBrush");
        AddTaskCancelButtonLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            "ControlTextBrush");
        AddTaskConfirmButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            "OnDarkBrush");
        AddTaskConfirmButtonLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            "OnDarkBrush");
    }

    private void OnOpenEditTaskPopupClick(object sender, RoutedEventArgs e)
    {
        var termStore = GetCurrentTermStore();
        // GetCurrentTermStore can create an empty term entry as a side effect. The popup needs at
        // least one task to select.
        if (termStore == null || termStore.Tasks.Count == 0)
        {
            TrackerStatusText.Text = "Add a task first before editing.";
            return;
        }

        CloseFinalNoticePopup();
        CloseAddTaskPopup();
        isUpdatingEditTaskSelection = true;
        // Setting null first makes the ListBox rebuild its items even when the same list instance
        // is assigned again.
        EditTaskListBox.ItemsSource = null;
        EditTaskListBox.ItemsSource = termStore.Tasks;
        EditTaskListBox.SelectedIndex = 0;
        isUpdatingEditTaskSelection = false;
        RefreshEditTaskTitle();
        EditTaskPopupOverlay.Visibility = Visibility.Visible;
        EditTaskTitleTextBox.Focus();
        EditTaskTitleTextBox.SelectAll();
        Keyboard.Focus(EditTaskTitleTextBox);
    }

    private void OnCloseEditTaskPopupClick(object sender, RoutedEventArgs e)
    {
        CloseEditTaskPopup();
    }

    private void OnEditTaskSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isUpdatingEditTaskSelection)
            return;
        RefreshEditTaskTitle();
    }

    private void OnEditTaskTitleKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseEditTaskPopup();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
            return;

        SaveTaskChanges();
        e.Handled = true;
    }

    private void OnSaveTaskChangesClick(object sender, RoutedEventArgs e)
    {
        SaveTaskChanges();
    }

    private void OnDeleteTaskClick(object sender, RoutedEventArgs e)
    {
        DeleteSelectedTask();
    }

    private void CloseTaskPopups()
    {
        CloseAddTaskPopup();
        CloseEditTaskPopup();
        CloseFinalNoticePopup();
    }

    private void OnTrackerHeaderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (TrackerHeaderActions == null)
            return;

        // Example: a header 900 wide stacks the actions under the title, in row 1, column 0,
        // spanning both columns with a top margin of 14. At 1080 or wider, they sit in row 1's
        // neighbour, column 1 of row 0, with no margin.
        var stackActions = e.NewSize.Width < 1080;
        Grid.SetRow(TrackerHeaderActions, stackActions ? 1 : 0);
        Grid.SetColumn(TrackerHeaderActions, stackActions ? 0 : 1);
        Grid.SetColumnSpan(TrackerHeaderActions, stackActions ? 2 : 1);
        TrackerHeaderActions.Margin = stackActions
            ? new Thickness(0, 14, 0, 0)
            : new Thickness(0);
    }

    /// <summary>
    /// Builds recipients from the in-memory store for the class and term on screen, passing the
    /// learner names in grid order.
    /// </summary>
    private IReadOnlyList<TaskTrackerFinalNoticeRecipient> GetFinalNoticeRecipients()
    {
        return TaskTrackerFinalNoticeWordExportService.BuildRecipients(
            trackerStore,
            currentClassName,
            studentRows.Select(row => row.StudentName),
            currentTermKey);
    }

    private void OnOpenFinalNoticeClick(object sender, RoutedEventArgs e)
    {
        // Commits any pending checkbox edit, first the cell and then the row, so the latest ticks
        // reach the cells and the store before recipients are computed.
        TaskGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        TaskGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var recipients = GetFinalNoticeRecipients();
        if (recipients.Count == 0)
        {
            AppMessageBox.Show(
                "No incomplete requirements are recorded for this class and term.",
                "Export Final Notice",
                MessageBoxImage.Information);
            return;
        }

        CloseTaskPopups();
        // The first entry has a null student name, which means all learners. Example: with 3
        // recipients, the list holds "All learners with incomplete requirements (3)" followed by
        // one entry per learner.
        var choices = new List<FinalNoticeLearnerChoice>
        {
            new($"All learners with incomplete requirements ({recipients.Count})", null)
        };
        choices.AddRange(recipients.Select(recipient =>
            new FinalNoticeLearnerChoice(
                $"{recipient.StudentName} ({recipient.Requirements.Count} incomplete)",
                recipient.StudentName)));
        FinalNoticeLearnerComboBox.ItemsSource = choices;
        FinalNoticeLearnerComboBox.SelectedIndex = 0;
        // The school name comes from the view model's export context provider when both are
        // present. Otherwise the field starts empty and must be typed before export.
        FinalNoticeSchoolTextBox.Text =
            (DataContext as TaskTrackerViewModel)?.WordExportContextProvider?.Invoke().SchoolName
            ?? string.Empty;
        FinalNoticeSubjectTextBox.Text =
            (ClassTabs.SelectedItem as RandomPickerClassOption)?.SubjectName ?? string.Empty;
        FinalNoticeDatePicker.SelectedDate = DateTime.Today;
        FinalNoticeReminderTextBox.Clear();
        FinalNoticeValidationText.Text = string.Empty;
        FinalNoticeContextText.Text = $"{currentClassName} - {currentTermKey}";
        FinalNoticePopupOverlay.Visibility = Visibility.Visible;
        FinalNoticeLearnerComboBox.Focus();
    }

    private void OnCloseFinalNoticeClick(object sender, RoutedEventArgs e)
    {
        CloseFinalNoticePopup();
        ExportFinalNoticeButton.Focus();
    }

    private void CloseFinalNoticePopup()
    {
        FinalNoticePopupOverlay.Visibility = Visibility.Collapsed;
        // Dropping the ItemsSource means the next opening rebuilds the choices from fresh
        // recipients.
        FinalNoticeLearnerComboBox.ItemsSource = null;
    }

    private void OnFinalNoticeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        OnCloseFinalNoticeClick(sender, e);
        e.Handled = true;
    }

    private void OnNoticeCalendarLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not WpfCalendarItem calendarItem)
            return;

        // Each calendar navigation button found in the template takes the calendar item's
        // foreground. A missing part is skipped.
        foreach (var partName in new[] { "PART_HeaderButton", "PART_PreviousButton", "PART_NextButton" })
        {
            if (calendarItem.Template.FindName(partName, calendarItem) is System.Windows.Controls.Button navigationButton)
                navigationButton.Foreground = calendarItem.Foreground;
        }

        // FindResource throws if "FinalNoticeCalendarText" cannot be found.
        if (calendarItem.Template.FindName("PART_HeaderButton", calendarItem) is System.Windows.Controls.Button headerButton)
            headerButton.ContentTemplate = (DataTemplate)FindResource("FinalNoticeCalendarText");
    }

    private void OnExportFinalNoticeClick(object sender, RoutedEventArgs e)
    {
        if (FinalNoticeLearnerComboBox.SelectedItem is not FinalNoticeLearnerChoice choice)
            return;

        if (string.IsNullOrWhiteSpace(FinalNoticeSchoolTextBox.Text)
            || string.IsNullOrWhiteSpace(FinalNoticeSubjectTextBox.Text)
            || FinalNoticeDatePicker.SelectedDate == null)
        {
            FinalNoticeValidationText.Text = "Enter the school, subject, and a valid notice date.";
            return;
        }

        // Recipients are recomputed, not reused from when the popup opened. A null choice keeps
        // everyone, and a name choice keeps the matching learner, compared case-insensitively in
        // the current culture.
        var recipients = GetFinalNoticeRecipients()
            .Where(recipient => choice.StudentName == null
                || string.Equals(recipient.StudentName, choice.StudentName, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        if (recipients.Count == 0)
        {
            FinalNoticeValidationText.Text = "No incomplete requirements remain for the selected learner(s).";
            return;
        }

        // Characters that are invalid in file names become '-'. Example: class "10/A" in "Term 1"
        // gives "Final Notice - 10-A - Term 1.docx".
        var fileName = $"Final Notice - {currentClassName} - {currentTermKey}.docx";
        fileName = new string(fileName.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '-' : character).ToArray());
        var dialog = new SaveFileDialog
        {
            Title = "Export Final Notice",
            FileName = fileName,
            Filter = "Word document (*.docx)|*.docx",
            DefaultExt = ".docx",
            AddExtension = true
        };
        var owner = Window.GetWindow(this);
        // The dialog is owned by the hosting window when there is one. Cancel or close returns
        // without exporting.
        if ((owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true)
            return;

        try
        {
            var context = new TaskTrackerFinalNoticeContext(
                FinalNoticeSchoolTextBox.Text.Trim(),
                currentClassName,
                FinalNoticeSubjectTextBox.Text.Trim(),
                currentTermKey,
                FinalNoticeDatePicker.SelectedDate.Value,
                FinalNoticeReminderTextBox.Text.Trim());
            TaskTrackerFinalNoticeWordExportService.Export(dialog.FileName, context, recipients);
            CloseFinalNoticePopup();
            AppMessageBox.Show(
                $"Exported {recipients.Count} final notice{(recipients.Count == 1 ? string.Empty : "s")}.",
                "Export Final Notice",
                MessageBoxImage.Information,
                dialog.FileName);
        }
        catch (Exception ex)
        {
            // On failure the popup stays open with its inputs intact, so the export can be
            // retried.
            FinalNoticeValidationText.Text = "Could not export the notice. " + ex.Message;
        }
    }

    private void CloseEditTaskPopup()
    {
        EditTaskTitleTextBox.Clear();
        EditTaskListBox.ItemsSource = null;
        EditTaskPopupOverlay.Visibility = Visibility.Collapsed;
    }

    private void RefreshEditTaskTitle()
    {
        EditTaskTitleTextBox.Text = (EditTaskListBox.SelectedItem as TaskTrackerTaskStore)?.Title ?? string.Empty;
        EditTaskTitleTextBox.SelectAll();
    }

    /// <summary>
    /// Renames the selected task in place. Check entries are keyed by task Id, not by title, so
    /// existing ticks stay linked. A blank title keeps the popup open with focus on the box.
    /// </summary>
    private void SaveTaskChanges()
    {
        if (EditTaskListBox.SelectedItem is not TaskTrackerTaskStore task)
            return;

        var title = EditTaskTitleTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            EditTaskTitleTextBox.Focus();
            Keyboard.Focus(EditTaskTitleTextBox);
            return;
        }

        task.Title = title;
        TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
        CloseEditTaskPopup();
        LoadSelectedTracker();
    }

    private void DeleteSelectedTask()
    {
        if (EditTaskListBox.SelectedItem is not TaskTrackerTaskStore task)
            return;

        var confirmed = AppMessageBox.ShowChoice(
            $"Delete \"{task.Title}\" from {currentClassName} - {currentTermKey}?",
            "Delete Task",
            "Delete",
            "Cancel",
            MessageBoxImage.Warning);
        if (!confirmed)
            return;

        var termStore = GetCurrentTermStore();
        if (termStore == null)
            return;

        // The task's entry is also removed from every student's check map in this term, so no
        // check entries are left for a task Id that no longer exists.
        termStore.Tasks.Remove(task);
        foreach (var student in termStore.Students)
            student.ChecksByTaskId.Remove(task.Id);

        TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
        CloseEditTaskPopup();
        LoadSelectedTracker();
    }

    /// <summary>
    /// Returns true only when a task was added, so callers close the popup just on success. The new
    /// task is appended, so it becomes the last checkbox column.
    /// </summary>
    private bool AddTask()
    {
        if (ClassTabs.SelectedItem is not RandomPickerClassOption option)
            return false;

        var title = TaskTitleTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            TaskTitleTextBox.Focus();
            Keyboard.Focus(TaskTitleTextBox);
            return false;
        }

        var termStore = GetOrCreateTermStore(option.ClassName, GetSelectedTermKey());
        termStore.Tasks.Add(new TaskTrackerTaskStore
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = title,
            CreatedAtUtc = DateTime.UtcNow
        });
        TaskTitleTextBox.Clear();
        TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
        LoadSelectedTracker();
        return true;
    }

    /// <summary>
    /// Rebuilds the whole grid for the selected class and term. Rows and cells are recreated, and
    /// columns are rebuilt after rows, so each binding Cells[i] finds a cell. Row cells follow
    /// termStore.Tasks order, which keeps column i, each row's Cells[i] and Tasks[i] aligned.
    /// </summary>
    private void LoadSelectedTracker()
    {
        if (ClassTabs.SelectedItem is not RandomPickerClassOption option)
        {
            currentClassName = string.Empty;
            studentRows.Clear();
            TaskGrid.Columns.Clear();
            OpenEditTaskButton.IsEnabled = false;
            ExportFinalNoticeButton.IsEnabled = false;
            TrackerStatusText.Text = "No class records with learners are available.";
            return;
        }

        isLoading = true;
        try
        {
            currentClassName = option.ClassName;
            currentTermKey = GetSelectedTermKey();
            var termStore = GetOrCreateTermStore(currentClassName, currentTermKey);
            studentRows.Clear();

            // Names are trimmed, blanks are dropped, case-insensitive duplicates are merged and
            // the result is sorted. Example: " Ben", "ana", "", "Ana" gives "ana", "Ben". Distinct
            // keeps the first spelling seen.
            var studentNames = option.StudentNames
                .Select(name => name?.Trim())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            for (var rowIndex = 0; rowIndex < studentNames.Count; rowIndex++)
            {
                var studentName = studentNames[rowIndex];
                var studentStore = GetOrCreateStudentStore(termStore, studentName);
                var row = new TaskTrackerStudentRow(rowIndex + 1, studentName);
                foreach (var task in termStore.Tasks)
                {
                    // A task with no recorded entry for this student leaves isChecked at false, so
                    // it shows as unticked.
                    studentStore.ChecksByTaskId.TryGetValue(task.Id, out var isChecked);
                    var cell = new TaskTrackerCheckCell(studentName, task.Id, isChecked);
                    // Subscribed after the cell is built with its stored value, so building the
                    // cell does not write back. isLoading also covers any change raised during the
                    // load.
                    cell.PropertyChanged += OnTaskCheckCellPropertyChanged;
                    row.Cells.Add(cell);
                }
                studentRows.Add(row);
            }

            BuildTaskGridColumns(termStore.Tasks);
            OpenEditTaskButton.IsEnabled = termStore.Tasks.Count > 0;
            ExportFinalNoticeButton.IsEnabled = termStore.Tasks.Count > 0;
            // Saved on every load so the class, term and student entries created above are written
            // out, even when nothing was ticked.
            TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
            TrackerStatusText.Text =
                $"{currentClassName} - {currentTermKey} - {studentNames.Count} learner{(studentNames.Count == 1 ? string.Empty : "s")}, {termStore.Tasks.Count} task{(termStore.Tasks.Count == 1 ? string.Empty : "s")}";
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds the columns: two read-only text columns, then one two-way checkbox column per task.
    /// Example: tasks A and B give "No.", "Learner", then A bound to Cells[0].IsChecked and B to
    /// Cells[1].IsChecked.
    /// </summary>
    private void BuildTaskGridColumns(IReadOnlyList<TaskTrackerTaskStore> tasks)
    {
        TaskGrid.Columns.Clear();
        // TryFindResource returns null when a style is missing, and the column then uses its
        // default look.
        var numberCellStyle = TryFindResource("TaskTrackerNumberCellStyle") as System.Windows.Style;
        var textCellStyle = TryFindResource("TaskTrackerTextCellStyle") as System.Windows.Style;
        TaskGrid.Columns.Add(new DataGridTextColumn
        {
            Header = CreateGridHeader("No."),
            Binding = new System.Windows.Data.Binding(nameof(TaskTrackerStudentRow.Number)),
            Width = new System.Windows.Controls.DataGridLength(62),
            ElementStyle = numberCellStyle,
            IsReadOnly = true
        });
        TaskGrid.Columns.Add(new DataGridTextColumn
        {
            Header = CreateGridHeader("Learner"),
            Binding = new System.Windows.Data.Binding(nameof(TaskTrackerStudentRow.StudentName)),
            Width = new System.Windows.Controls.DataGridLength(260),
            ElementStyle = textCellStyle,
            IsReadOnly = true
        });

        var cellStyle = TryFindResource("TaskTrackerCheckBoxStyle") as System.Windows.Style;
        for (var i = 0; i < tasks.Count; i++)
        {
            TaskGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = CreateTaskHeader(tasks[i].Title),
                Binding = new System.Windows.Data.Binding($"Cells[{i}].IsChecked")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                },
                Width = new System.Windows.Controls.DataGridLength(140),
                ElementStyle = cellStyle,
                EditingElementStyle = cellStyle
            });
        }
    }

    private static TextBlock CreateTaskHeader(string title)
    {
        // Blank titles show as "Task". Task headers are capped at 128 wide, so long titles wrap
        // and are then trimmed with an ellipsis.
        return CreateGridHeader(string.IsNullOrWhiteSpace(title) ? "Task" : title.Trim(), 128);
    }

    private static TextBlock CreateGridHeader(string title, double maxWidth = double.PositiveInfinity)
    {
        var header = new TextBlock
        {
            Text = title,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            MaxWidth = maxWidth,
            FontWeight = FontWeights.SemiBold,
            Tag = "ThemePolishOptOut"
        };
        header.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        return header;
    }

    /// <summary>
    /// Persists one tick. The store entry is found again by class, term, student name and task Id,
    /// then the whole store is saved. The handler returns early while loading, for other
    /// properties, or when no class is shown.
    /// </summary>
    private void OnTaskCheckCellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (isLoading || e.PropertyName != nameof(TaskTrackerCheckCell.IsChecked)
            || sender is not TaskTrackerCheckCell cell || string.IsNullOrWhiteSpace(currentClassName))
            return;

        var termStore = GetOrCreateTermStore(currentClassName, currentTermKey);
        var studentStore = GetOrCreateStudentStore(termStore, cell.StudentName);
        studentStore.ChecksByTaskId[cell.TaskId] = cell.IsChecked;
        TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
    }

    private string GetSelectedTermKey()
    {
        // Uses the selected term tab's Tag string, trimmed. A missing, non-string or blank Tag
        // falls back to "Term 1".
        return (TermTabs.SelectedItem as TabItem)?.Tag as string is { } termKey
            && !string.IsNullOrWhiteSpace(termKey)
            ? termKey.Trim()
            : "Term 1";
    }

    /// <summary>
    /// Returns null only when no class is selected. Otherwise it finds or creates the term entry,
    /// so calling it can add an empty term to the store.
    /// </summary>
    private TaskTrackerTermStore? GetCurrentTermStore()
    {
        if (ClassTabs.SelectedItem is not RandomPickerClassOption option)
            return null;

        return GetOrCreateTermStore(option.ClassName, GetSelectedTermKey());
    }

    /// <summary>
    /// Finds the class and the term case-insensitively, appending new entries when either is
    /// missing. It also records the term as the class's last selected one, with blank keys stored
    /// as "Term 1".
    /// </summary>
    private TaskTrackerTermStore GetOrCreateTermStore(string className, string termKey)
    {
        var classStore = trackerStore.Classes.FirstOrDefault(item =>
            string.Equals(item.ClassName, className, StringComparison.OrdinalIgnoreCase));
        if (classStore == null)
        {
            classStore = new TaskTrackerClassStore
            {
                ClassName = className
            };
            trackerStore.Classes.Add(classStore);
        }

        classStore.LastSelectedTermKey = string.IsNullOrWhiteSpace(termKey) ? "Term 1" : termKey.Trim();

        var termStore = classStore.Terms.FirstOrDefault(item =>
            string.Equals(item.TermKey, termKey, StringComparison.OrdinalIgnoreCase));
        if (termStore == null)
        {
            termStore = new TaskTrackerTermStore
            {
                TermKey = termKey
            };
            classStore.Terms.Add(termStore);
        }

        return termStore;
    }

    /// <summary>
    /// Matching is case-insensitive, the same rule LoadSelectedTracker uses to merge duplicate
    /// names, so names differing only in case share one student entry.
    /// </summary>
    private static TaskTrackerStudentStore GetOrCreateStudentStore(TaskTrackerTermStore termStore, string studentName)
    {
        var studentStore = termStore.Students.FirstOrDefault(item =>
            string.Equals(item.StudentName, studentName, StringComparison.OrdinalIgnoreCase));
        if (studentStore == null)
        {
            studentStore = new TaskTrackerStudentStore
            {
                StudentName = studentName
            };
            termStore.Students.Add(studentStore);
        }

        return studentStore;
    }

    /// <summary>
    /// Label is the combo box text. A null StudentName stands for all learners with incomplete
    /// requirements.
    /// </summary>
    private sealed record FinalNoticeLearnerChoice(string Label, string? StudentName);
}
