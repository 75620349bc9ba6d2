/*
 * A WPF view that tracks, for each class with learners and each term tab, which tasks every
 * learner has completed, and exports Word final notices for unfinished work. All edits go into one
 * tracker store that is loaded for the current user in the constructor, and that store is saved
 * after every change. Choosing a class or term tab runs LoadSelectedTracker, which rebuilds the
 * learner rows and one checkbox column per task. Toggling a checkbox flows from its cell's
 * PropertyChanged event back into the store. Three overlay popups (add task, edit task, final
 * notice) share the window, and opening one closes the others.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Microsoft.Win32;

namespace CyreDor.UI.Views;

public partial class TaskTrackerWindow : UserControl
{
    /// <summary>
    /// Holds the whole tracker store for the current user. Every class, term, task and check is
    /// changed on this object in place, and the whole object is passed to SaveForCurrentUser after
    /// each change.
    /// </summary>
    private readonly TaskTrackerStore trackerStore;
    private List<RandomPickerClassOption> classOptions = [];
    /// <summary>
    /// The grid's ItemsSource is this one instance, so the Clear and Add calls in
    /// LoadSelectedTracker update the grid without rebinding.
    /// </summary>
    private readonly ObservableCollection<TaskTrackerStudentRow> studentRows = [];
    /// <summary>
    /// True while LoadSelectedTracker builds rows, so that cell changes during the rebuild are not
    /// treated as user edits.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Suppresses the tab selection handlers while RefreshClassOptions resets the tabs, so the
    /// tracker loads once at the end instead of once per selection change.
    /// </summary>
    private bool isRefreshingClassOptions;
    /// <summary>
    /// Suppresses OnEditTaskSelectionChanged while the edit list is being rebound.
    /// </summary>
    private bool isUpdatingEditTaskSelection;
    /// <summary>
    /// Class and term shown in the grid. The cell handler, recipient building and export file names
    /// read these.
    /// </summary>
    private string currentClassName = string.Empty;
    private string currentTermKey = "Term 1";

    public TaskTrackerWindow()
    {
        InitializeComponent();
        // The store is loaded once per control instance. Later changes are written back through
        // SaveForCurrentUser and are not reloaded.
        trackerStore = TaskTrackerStoreService.LoadForCurrentUser();
        TaskGrid.ItemsSource = studentRows;
        // The first population waits for Loaded. After that, DataContext changes repopulate only
        // when the control is already loaded.
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RefreshClassOptions();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsLoaded)
        {
            RefreshClassOptions();
        }
    }

    private void RefreshClassOptions()
    {
        isRefreshingClassOptions = true;

        try
        {
            // Only classes with at least one student name become tabs. A missing or different
            // DataContext yields an empty list, and the view then shows the "no class records"
            // state.
            classOptions = (DataContext as TaskTrackerViewModel)?
                .GetClassOptions()
                .Where(static option => option.StudentNames.Count > 0)
                .ToList() ?? [];
            ClassTabs.ItemsSource = classOptions;

            // The view model's preferred class is tried first. If no option matches, the first tab
            // is selected, or none when the list is empty.
            ClassTabs.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(
                classOptions,
                (DataContext as TaskTrackerViewModel)?.GetPreferredClassName());

            if (ClassTabs.SelectedItem is null)
            {
                ClassTabs.SelectedIndex = classOptions.Count > 0 ? 0 : -1;
            }

            // Makes sure some term tab is selected, so GetSelectedTermKey reads a tab rather than
            // falling back.
            if (TermTabs.SelectedIndex < 0)
            {
                TermTabs.SelectedIndex = 0;
            }
        }
        finally
        {
            isRefreshingClassOptions = false;
        }

        // Runs after the flag is cleared, so the tracker loads exactly once for the final
        // selection.
        LoadSelectedTracker();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this)?.DataContext is ShellViewModel shellViewModel)
        {
            shellViewModel.ShowTeacherPortalCommand.Execute(null);
        }
    }

    private void OnClassTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event. Checking OriginalSource ignores selection changes
        // that bubble up from selectors nested inside the class tabs, such as the grid.
        if (isRefreshingClassOptions || !ReferenceEquals(e.OriginalSource, ClassTabs))
        {
            return;
        }

        CloseTaskPopups();
        LoadSelectedTracker();
    }

    private void OnTermTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isRefreshingClassOptions || sender != TermTabs)
        {
            return;
        }

        // The term key is updated before the reload. LoadSelectedTracker also reads the same key
        // again.
        currentTermKey = GetSelectedTermKey();
        CloseTaskPopups();
        LoadSelectedTracker();
    }

    private void OnOpenAddTaskPopupClick(object sender, RoutedEventArgs e)
    {
        // Adding a task needs a class, so the popup does not open when no class tab is selected.
        if (ClassTabs.SelectedItem is not RandomPickerClassOption)
        {
            return;
        }

        CloseFinalNoticePopup();
        CloseEditTaskPopup();
        TaskTitleTextBox.Clear();
        AddTaskPopupOverlay.Visibility = Visibility.Visible;
        // Runs after the overlay is shown, so the visible buttons get the white foreground.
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
        {
            CloseAddTaskPopup();
        }
    }

    private void OnTaskTitleKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseAddTaskPopup();
            e.Handled = true;
            return;
        }

        // Only Enter submits. The popup stays open when AddTask rejects an empty title, and the
        // key is marked handled either way.
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (AddTask())
        {
            CloseAddTaskPopup();
        }

        e.Handled = true;
    }

    private void CloseAddTaskPopup()
    {
        TaskTitleTextBox.Clear();
        AddTaskPopupOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the white foreground now and again at Loaded dispatcher priority. The second pass runs
    /// after pending layout and style work for the newly visible overlay, so the buttons still end
    /// up white afterwards.
    /// </summary>
    private void ApplyAddTaskPopupButtonContrast()
    {
        AddTaskCancelButton.Foreground = Brushes.White;
        AddTaskConfirmButton.Foreground = Brushes.White;
        AddTaskCancelButtonLabel.Foreground = Brushes.White;
        AddTaskConfirmButtonLabel.Foreground = Brushes.White;

        Dispatcher.BeginInvoke(() =>
        {
            AddTaskCancelButton.Foreground = Brushes.White;
            AddTaskConfirmButton.Foreground = Brushes.White;
            AddTaskCancelButtonLabel.Foreground = Brushes.White;
            AddTaskConfirmButtonLabel.Foreground = Brushes.White;
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnOpenEditTaskPopupClick(object sender, RoutedEventArgs e)
    {
        TaskTrackerTermStore? termStore = GetCurrentTermStore();
        // A null term store means no class is selected. The popup opens only when the current
        // class and term already have tasks.
        if (termStore is null || termStore.Tasks.Count == 0)
        {
            TrackerStatusText.Text = "Add a task first before editing.";
            return;
        }

        CloseFinalNoticePopup();
        CloseAddTaskPopup();
        // Setting ItemsSource to null and then back to the same Tasks list forces a fresh binding.
        // The flag keeps these resets from triggering RefreshEditTaskTitle, which is then called
        // once explicitly for index 0.
        isUpdatingEditTaskSelection = true;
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
        {
            return;
        }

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

        // Enter saves the selected task's title, and Escape discards the edit by closing the
        // popup.
        if (e.Key != Key.Enter)
        {
            return;
        }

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

    /// <summary>
    /// When the header is narrower than 1080 pixels, the action buttons move under the title (row
    /// 1, column 0, spanning both columns, 14 pixels top margin). At 1080 or wider they sit beside
    /// the title in row 0, column 1.
    /// </summary>
    private void OnTrackerHeaderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (TrackerHeaderActions is null)
        {
            return;
        }

        bool stackActions = e.NewSize.Width < 1080;
        Grid.SetRow(TrackerHeaderActions, stackActions ? 1 : 0);
        Grid.SetColumn(TrackerHeaderActions, stackActions ? 0 : 1);
        Grid.SetColumnSpan(TrackerHeaderActions, stackActions ? 2 : 1);
        TrackerHeaderActions.Margin = stackActions
            ? new Thickness(0, 14, 0, 0)
            : new Thickness(0);
    }

    /// <summary>
    /// Builds recipients from the whole store for the current class and term, limited to the
    /// learner names shown in the grid, in grid order.
    /// </summary>
    private IReadOnlyList<TaskTrackerFinalNoticeRecipient> GetFinalNoticeRecipients()
    {
        return TaskTrackerFinalNoticeWordExportService.BuildRecipients(
            trackerStore,
            currentClassName,
            studentRows.Select(static row => row.StudentName),
            currentTermKey);
    }

    private void OnOpenFinalNoticeClick(object sender, RoutedEventArgs e)
    {
        // Commits any pending cell and row edits first, so a checkbox still in edit mode reaches
        // its cell, and through the cell handler the store, before recipients are computed.
        TaskGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        TaskGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        IReadOnlyList<TaskTrackerFinalNoticeRecipient> recipients = GetFinalNoticeRecipients();
        if (recipients.Count == 0)
        {
            AppMessageBox.Show("No incomplete requirements are recorded for this class and term.", "Export Final Notice", MessageBoxImage.Information);
            return;
        }

        CloseTaskPopups();
        // The first choice has a null student name, which the export treats as "all recipients".
        // For example, 3 recipients give "All learners with incomplete requirements (3)" followed
        // by 3 per-learner entries.
        List<FinalNoticeLearnerChoice> choices = [new($"All learners with incomplete requirements ({recipients.Count})", null)];
        choices.AddRange(recipients.Select(recipient => new FinalNoticeLearnerChoice(
            $"{recipient.StudentName} ({recipient.Requirements.Count} incomplete)",
            recipient.StudentName)));
        FinalNoticeLearnerComboBox.ItemsSource = choices;
        FinalNoticeLearnerComboBox.SelectedIndex = 0;
        // The school name comes from the view model's optional context provider, and the subject
        // from the selected class tab. Both stay editable before export.
        FinalNoticeSchoolTextBox.Text = (DataContext as TaskTrackerViewModel)?.WordExportContextProvider?.Invoke().SchoolName ?? string.Empty;
        FinalNoticeSubjectTextBox.Text = (ClassTabs.SelectedItem as RandomPickerClassOption)?.SubjectName ?? string.Empty;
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
        // Clearing ItemsSource drops the recipient choices. The next open rebuilds them from
        // current data.
        FinalNoticeLearnerComboBox.ItemsSource = null;
    }

    private void OnFinalNoticeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        OnCloseFinalNoticeClick(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Runs for the notice calendar's CalendarItem. It copies the item's foreground onto the
    /// header, previous and next template buttons, and gives the header button a content template
    /// taken from the resources.
    /// </summary>
    private void OnNoticeCalendarLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.CalendarItem calendarItem)
        {
            return;
        }

        foreach (string partName in new[] { "PART_HeaderButton", "PART_PreviousButton", "PART_NextButton" })
        {
            if (calendarItem.Template.FindName(partName, calendarItem) is Button button)
            {
                button.Foreground = calendarItem.Foreground;
            }
        }

        if (calendarItem.Template.FindName("PART_HeaderButton", calendarItem) is Button headerButton)
        {
            headerButton.ContentTemplate = (DataTemplate)FindResource("FinalNoticeCalendarText");
        }
    }

    private void OnExportFinalNoticeClick(object sender, RoutedEventArgs e)
    {
        if (FinalNoticeLearnerComboBox.SelectedItem is not FinalNoticeLearnerChoice selectedLearner)
        {
            return;
        }

        // The school, subject and date are required. A failure is shown inside the popup, which
        // stays open.
        if (string.IsNullOrWhiteSpace(FinalNoticeSchoolTextBox.Text) ||
            string.IsNullOrWhiteSpace(FinalNoticeSubjectTextBox.Text) ||
            !FinalNoticeDatePicker.SelectedDate.HasValue)
        {
            FinalNoticeValidationText.Text = "Enter the school, subject, and a valid notice date.";
            return;
        }

        // Recipients are recomputed at export time, not taken from when the popup opened. For
        // example, if the chosen learner has since had all their boxes ticked, the filtered list
        // is empty and nothing is exported.
        List<TaskTrackerFinalNoticeRecipient> recipients = GetFinalNoticeRecipients()
            .Where(recipient => selectedLearner.StudentName is null ||
                                string.Equals(recipient.StudentName, selectedLearner.StudentName, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        if (recipients.Count == 0)
        {
            FinalNoticeValidationText.Text = "No incomplete requirements remain for the selected learner(s).";
            return;
        }

        string fileName = $"Final Notice - {currentClassName} - {currentTermKey}.docx";
        // Replaces each character that is invalid in a file name with '-'. For example, class
        // "7/A" and "Term 1" give "Final Notice - 7-A - Term 1.docx".
        fileName = new string(fileName
            .Select(static character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character)
            .ToArray());

        var dialog = new SaveFileDialog
        {
            Title = "Export Final Notice",
            FileName = fileName,
            Filter = "Word document (*.docx)|*.docx",
            DefaultExt = ".docx",
            AddExtension = true
        };

        // The dialog is owned by the host window when there is one. Any result other than true
        // (cancel or close) stops the export.
        if (Window.GetWindow(this) is Window owner ? dialog.ShowDialog(owner) != true : dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The context uses the trimmed popup fields plus the current class and term.
            // SelectedDate.Value is present because validation above required it.
            TaskTrackerFinalNoticeContext context = new(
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
        catch (Exception exception)
        {
            FinalNoticeValidationText.Text = $"Could not export the notice. {exception.Message}";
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
        // With no selection, the title box is blank rather than keeping the previous title.
        EditTaskTitleTextBox.Text = (EditTaskListBox.SelectedItem as TaskTrackerTaskStore)?.Title ?? string.Empty;
        EditTaskTitleTextBox.SelectAll();
    }

    private void SaveTaskChanges()
    {
        if (EditTaskListBox.SelectedItem is not TaskTrackerTaskStore task)
        {
            return;
        }

        string updatedTitle = EditTaskTitleTextBox.Text.Trim();
        // A blank or whitespace title is not saved. Focus returns to the box and the popup stays
        // open.
        if (string.IsNullOrWhiteSpace(updatedTitle))
        {
            EditTaskTitleTextBox.Focus();
            Keyboard.Focus(EditTaskTitleTextBox);
            return;
        }

        // Renames the stored task in place. The reload then rebuilds the column headers with the
        // new title.
        task.Title = updatedTitle;
        TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
        CloseEditTaskPopup();
        LoadSelectedTracker();
    }

    private void DeleteSelectedTask()
    {
        if (EditTaskListBox.SelectedItem is not TaskTrackerTaskStore task)
        {
            return;
        }

        // Asks for Yes or No, owned by the host window when there is one. Any answer other than
        // Yes cancels the delete.
        bool confirmed = (Window.GetWindow(this) is Window owner
            ? MessageBox.Show(
                owner,
                $"Delete \"{task.Title}\" from {currentClassName} - {currentTermKey}?",
                "Delete Task",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning)
            : MessageBox.Show(
                $"Delete \"{task.Title}\" from {currentClassName} - {currentTermKey}?",
                "Delete Task",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning)) == MessageBoxResult.Yes;

        if (!confirmed)
        {
            return;
        }

        TaskTrackerTermStore? termStore = GetCurrentTermStore();
        if (termStore is null)
        {
            return;
        }

        termStore.Tasks.Remove(task);
        // Also removes the deleted task's id from every student's check map, so no check entries
        // are left pointing at a task that no longer exists.
        foreach (TaskTrackerStudentStore student in termStore.Students)
        {
            student.ChecksByTaskId.Remove(task.Id);
        }

        TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
        CloseEditTaskPopup();
        LoadSelectedTracker();
    }

    /// <summary>
    /// Returns true only when a task was added. The key and click handlers close the popup on true
    /// and keep it open on false.
    /// </summary>
    private bool AddTask()
    {
        if (ClassTabs.SelectedItem is not RandomPickerClassOption classOption)
        {
            return false;
        }

        string title = TaskTitleTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            TaskTitleTextBox.Focus();
            Keyboard.Focus(TaskTitleTextBox);
            return false;
        }

        // Creates the class and term entries if they do not exist yet, so the first task of a new
        // term also creates that term.
        TaskTrackerTermStore termStore = GetOrCreateTermStore(classOption.ClassName, GetSelectedTermKey());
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
    /// Rebuilds the grid from the store for the selected class and term tab. Missing class, term
    /// and student entries are created on the way, which is why the store is saved even when
    /// nothing was edited.
    /// </summary>
    private void LoadSelectedTracker()
    {
        if (ClassTabs.SelectedItem is not RandomPickerClassOption classOption)
        {
            // No class is selected: the grid is emptied and editing and export are disabled.
            currentClassName = String.Empty;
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
            currentClassName = classOption.ClassName;
            currentTermKey = GetSelectedTermKey();
            TaskTrackerTermStore termStore = GetOrCreateTermStore(currentClassName, currentTermKey);
            studentRows.Clear();

            // Names are trimmed, blanks are dropped, and case-insensitive duplicates are removed
            // keeping the first occurrence, then sorted ignoring case. For example, [" Ana",
            // "ana", "", "Ben"] becomes ["Ana", "Ben"], numbered 1 and 2.
            List<string> studentNames = classOption.StudentNames
                .Select(static name => name?.Trim())
                .Where(static name => !String.IsNullOrWhiteSpace(name))
                .Select(static name => name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            for (int index = 0; index < studentNames.Count; index++)
            {
                string studentName = studentNames[index];
                TaskTrackerStudentStore studentStore = GetOrCreateStudentStore(termStore, studentName);
                TaskTrackerStudentRow row = new(index + 1, studentName);

                // Cells are added in the same order as termStore.Tasks. BuildTaskGridColumns binds
                // column k to Cells[k], so both loops must walk the same list in the same order.
                foreach (TaskTrackerTaskStore task in termStore.Tasks)
                {
                    // A task with no stored entry for this student reads as unchecked, because
                    // TryGetValue leaves the out value false.
                    studentStore.ChecksByTaskId.TryGetValue(task.Id, out bool isChecked);
                    TaskTrackerCheckCell cell = new(studentName, task.Id, isChecked);
                    cell.PropertyChanged += OnTaskCheckCellPropertyChanged;
                    row.Cells.Add(cell);
                }

                studentRows.Add(row);
            }

            BuildTaskGridColumns(termStore.Tasks);
            // Editing and export are enabled only when this class and term have at least one task.
            OpenEditTaskButton.IsEnabled = termStore.Tasks.Count > 0;
            ExportFinalNoticeButton.IsEnabled = termStore.Tasks.Count > 0;
            TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
            // For example, 1 learner and 3 tasks give "7A - Term 1 - 1 learner, 3 tasks".
            TrackerStatusText.Text = $"{currentClassName} - {currentTermKey} - {studentNames.Count} learner{(studentNames.Count == 1 ? String.Empty : "s")}, {termStore.Tasks.Count} task{(termStore.Tasks.Count == 1 ? String.Empty : "s")}";
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Replaces all columns: a read-only number column, a read-only learner column, then one
    /// checkbox column per task. Cell styles come from resources and stay null when a resource key
    /// is not found.
    /// </summary>
    private void BuildTaskGridColumns(IReadOnlyList<TaskTrackerTaskStore> tasks)
    {
        TaskGrid.Columns.Clear();
        Style numberCellStyle = TryFindResource("TaskTrackerNumberCellStyle") as Style;
        Style textCellStyle = TryFindResource("TaskTrackerTextCellStyle") as Style;
        TaskGrid.Columns.Add(new DataGridTextColumn
        {
            Header = CreateGridHeader("No."),
            Binding = new System.Windows.Data.Binding("Number"),
            Width = new DataGridLength(62),
            ElementStyle = numberCellStyle,
            IsReadOnly = true
        });
        TaskGrid.Columns.Add(new DataGridTextColumn
        {
            Header = CreateGridHeader("Learner"),
            Binding = new System.Windows.Data.Binding(nameof(TaskTrackerStudentRow.StudentName)),
            Width = new DataGridLength(260),
            ElementStyle = textCellStyle,
            IsReadOnly = true
        });

        Style? checkStyle = TryFindResource("TaskTrackerCheckBoxStyle") as Style;
        for (int index = 0; index < tasks.Count; index++)
        {
            TaskGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = CreateTaskHeader(tasks[index].Title),
                Binding = new System.Windows.Data.Binding($"Cells[{index}].IsChecked")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(140),
                ElementStyle = checkStyle,
                EditingElementStyle = checkStyle
            });
        }
    }

    private static TextBlock CreateTaskHeader(string title)
    {
        // A blank task title shows as "Task". The header is capped at 128 pixels inside the
        // 140-pixel column, so long titles wrap and are trimmed with an ellipsis.
        return CreateGridHeader(String.IsNullOrWhiteSpace(title) ? "Task" : title.Trim(), maxWidth: 128);
    }

    private static TextBlock CreateGridHeader(string title, double maxWidth = double.PositiveInfinity)
    {
        return new TextBlock
        {
            Text = title,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = maxWidth,
            Foreground = Brushes.White,
            FontWeight = FontWeights.Black,
            Tag = "ThemePolishOptOut"
        };
    }

    /// <summary>
    /// Writes one toggled checkbox into the store and saves the whole store, so each click is saved
    /// at once. Changes made during a reload, changes to other properties, and changes when no
    /// class is loaded are ignored.
    /// </summary>
    private void OnTaskCheckCellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (isLoading || e.PropertyName != nameof(TaskTrackerCheckCell.IsChecked) || sender is not TaskTrackerCheckCell cell || String.IsNullOrWhiteSpace(currentClassName))
        {
            return;
        }

        TaskTrackerTermStore termStore = GetOrCreateTermStore(currentClassName, currentTermKey);
        TaskTrackerStudentStore studentStore = GetOrCreateStudentStore(termStore, cell.StudentName);
        studentStore.ChecksByTaskId[cell.TaskId] = cell.IsChecked;
        TaskTrackerStoreService.SaveForCurrentUser(trackerStore);
    }

    /// <summary>
    /// The term key is the trimmed string Tag of the selected term tab. "Term 1" is used when no
    /// tab is selected or the tag is missing or blank.
    /// </summary>
    private string GetSelectedTermKey()
    {
        if (TermTabs.SelectedItem is TabItem term && term.Tag is string key && !String.IsNullOrWhiteSpace(key))
        {
            return key.Trim();
        }

        return "Term 1";
    }

    /// <summary>
    /// Returns null only when no class is selected. Otherwise the term entry is created if it is
    /// missing, which also updates the class's last selected term.
    /// </summary>
    private TaskTrackerTermStore? GetCurrentTermStore()
    {
        if (ClassTabs.SelectedItem is not RandomPickerClassOption classOption)
        {
            return null;
        }

        return GetOrCreateTermStore(classOption.ClassName, GetSelectedTermKey());
    }

    /// <summary>
    /// Finds or adds the class and term entries, matching names ignoring case, so "7a" and "7A"
    /// share one entry. As a side effect it records the term key as the class's last selected term,
    /// using "Term 1" when the key is blank.
    /// </summary>
    private TaskTrackerTermStore GetOrCreateTermStore(string className, string termKey)
    {
        TaskTrackerClassStore classStore = trackerStore.Classes.FirstOrDefault(item => String.Equals(item.ClassName, className, StringComparison.OrdinalIgnoreCase))
            ?? new TaskTrackerClassStore { ClassName = className };
        if (!trackerStore.Classes.Contains(classStore))
        {
            trackerStore.Classes.Add(classStore);
        }

        classStore.LastSelectedTermKey = String.IsNullOrWhiteSpace(termKey) ? "Term 1" : termKey.Trim();

        TaskTrackerTermStore termStore = classStore.Terms.FirstOrDefault(item => String.Equals(item.TermKey, termKey, StringComparison.OrdinalIgnoreCase))
            ?? new TaskTrackerTermStore { TermKey = termKey };
        if (!classStore.Terms.Contains(termStore))
        {
            classStore.Terms.Add(termStore);
        }

        return termStore;
    }

    /// <summary>
    /// Finds or adds the student entry within the term, matching names ignoring case.
    /// </summary>
    private static TaskTrackerStudentStore GetOrCreateStudentStore(TaskTrackerTermStore termStore, string studentName)
    {
        TaskTrackerStudentStore studentStore = termStore.Students.FirstOrDefault(item => String.Equals(item.StudentName, studentName, StringComparison.OrdinalIgnoreCase))
            ?? new TaskTrackerStudentStore { StudentName = studentName };
        if (!termStore.Students.Contains(studentStore))
        {
            termStore.Students.Add(studentStore);
        }

        return studentStore;
    }

    /// <summary>
    /// One entry in the final notice learner list. Label is the displayed text, and a null
    /// StudentName stands for all recipients.
    /// </summary>
    private sealed record FinalNoticeLearnerChoice(string Label, string? StudentName);
}
