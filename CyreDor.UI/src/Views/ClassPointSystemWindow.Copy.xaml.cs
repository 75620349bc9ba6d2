/*
 * Runs a class point tracker: learners of the chosen class and term get point rows that can be
 * searched, sorted and split into groups, and group points also flow to each member. A per-user
 * ClassPointSystemStore is loaded once in the constructor, and once the window has loaded a
 * 4-digit PIN is asked for or created; the window closes if that step fails. Nearly every change
 * ends in SaveCurrentClassPoints, which rebuilds the current class-and-term record from the rows
 * and hands the whole store back for saving. Three flags stop property-change handlers from saving
 * or reacting while rows are rebuilt in bulk.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CyreDor.UI.Views;

public partial class ClassPointSystemWindow : Window
{
    /// <summary>
    /// Group count selected when no groups exist yet, clamped to the learner count and to the
    /// 20-option cap.
    /// </summary>
    private const int DefaultGroupCount = 4;
    /// <summary>
    /// Groups shown at once in the group panel; a fifth group starts a second page.
    /// </summary>
    private const int GroupsPerPage = 4;
    /// <summary>
    /// Also the lower bound of the learner step: NormalizeLearnerPointInterval clamps to 1..999, so
    /// 0 or a negative step cannot be stored.
    /// </summary>
    private const int DefaultLearnerPointInterval = 1;
    /// <summary>
    /// Also the lower bound of the group step, clamped to 1..999 by NormalizeGroupPointInterval.
    /// </summary>
    private const int DefaultGroupPointInterval = 1;
    private const int MaxLearnerPointInterval = 999;
    private const int MaxGroupPointInterval = 999;
    /// <summary>
    /// Fallback term used whenever a stored or selected term key is missing or not one of
    /// TermOptions.
    /// </summary>
    private const string DefaultTermKey = "Term 1";
    /// <summary>
    /// The only term keys the window accepts; NormalizeTermKey maps any other input to
    /// DefaultTermKey.
    /// </summary>
    private static readonly IReadOnlyList<string> TermOptions = ["Term 1", "Term 2", "Term 3"];
    /// <summary>
    /// Display names for the palette swatches; each name's position is passed to
    /// PresentationGroupPickerService.GetDefaultGroupColor to get its colour.
    /// </summary>
    private static readonly IReadOnlyList<string> GroupColorNames =
    [
        "Blue",
        "Red",
        "Green",
        "Purple",
        "Orange",
        "Teal",
        "Pink",
        "Indigo",
        "Olive",
        "Brown",
        "Golden Yellow"
    ];

    /// <summary>
    /// Learner rows of the loaded class; bound through a filtered default view, and reordered only
    /// by clearing and refilling in ApplyLearnerOrder.
    /// </summary>
    private readonly ObservableCollection<PointLearnerRow> learnerRows = [];
    /// <summary>
    /// All groups of the loaded class, in order; this order decides default colours, sort-by-group
    /// order and the order stored on save.
    /// </summary>
    private readonly ObservableCollection<PointGroupRow> groupRows = [];
    /// <summary>
    /// The slice of groupRows on the current page, rebuilt by RefreshVisibleGroupRows; this is what
    /// the group list is bound to.
    /// </summary>
    private readonly ObservableCollection<PointGroupRow> visibleGroupRows = [];
    /// <summary>
    /// Shared generator used only to shuffle learners for automatic grouping.
    /// </summary>
    private readonly Random random = new();
    /// <summary>
    /// Classes that have at least one student name; classes with none are dropped in the
    /// constructor and never offered.
    /// </summary>
    private readonly List<RandomPickerClassOption> classOptions;
    /// <summary>
    /// Key for the store record together with currentTermKey; set to "Point System" when no class
    /// is loaded.
    /// </summary>
    private string currentClassName = string.Empty;
    private string currentTermKey = DefaultTermKey;
    private readonly ClassPointSystemStore pointStore;
    /// <summary>
    /// Zero-based page within groupRows; RefreshVisibleGroupRows clamps it back into range whenever
    /// the group count shrinks.
    /// </summary>
    private int currentGroupPageIndex;
    private int learnerPointInterval = DefaultLearnerPointInterval;
    private int groupPointInterval = DefaultGroupPointInterval;
    /// <summary>
    /// True while LoadClassOption rebuilds rows, so handlers fired by the rebuild neither save
    /// half-built state nor react to it.
    /// </summary>
    private bool isLoadingClass;
    /// <summary>
    /// True only inside ApplyGroupPointChange, so each member's Points change does not cause its
    /// own save.
    /// </summary>
    private bool isApplyingGroupPointChange;
    /// <summary>
    /// True while RefreshGroupMemberChoices rebuilds the choice lists, so clearing or adding
    /// choices is not taken as a user pick.
    /// </summary>
    private bool isUpdatingGroupMemberChoices;
    /// <summary>
    /// Mode of the group panel: true shows point buttons, false shows member editing and the
    /// group-making controls.
    /// </summary>
    private bool showGroupPointControls = true;
    /// <summary>
    /// Makes the PIN check run once even if Loaded is raised again.
    /// </summary>
    private bool hasCheckedAccessPin;

    public ClassPointSystemWindow(IEnumerable<RandomPickerClassOption> classOptions, string? preferredClassName = null)
    {
        // Must run first: every named control used below is created by InitializeComponent.
        InitializeComponent();
        this.classOptions = classOptions
            .Where(option => option.StudentNames.Count > 0)
            .ToList();
        // The store is loaded once here and kept for the window's life; all later reads and saves
        // use this same object.
        pointStore = ClassPointSystemStoreService.LoadForCurrentUser();
        currentTermKey = NormalizeTermKey(pointStore.LastSelectedTermKey);

        LearnersItemsControl.ItemsSource = learnerRows;
        CollectionViewSource.GetDefaultView(learnerRows).Filter = LearnerMatchesSearch;
        GroupPointsItemsControl.ItemsSource = visibleGroupRows;
        TermSelectorComboBox.ItemsSource = TermOptions;
        // The term is selected before any class, and since it equals currentTermKey,
        // OnTermSelectionChanged returns at once if it is raised here.
        TermSelectorComboBox.SelectedItem = currentTermKey;
        ClassSelectorComboBox.ItemsSource = this.classOptions;
        LearnerPointIntervalTextBox.Text = learnerPointInterval.ToString();
        GroupPointIntervalTextBox.Text = groupPointInterval.ToString();
        // Tries the preferred class first; if none matches, the first class is picked, and with no
        // classes the index becomes -1.
        ClassSelectorComboBox.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(this.classOptions, preferredClassName);
        if (ClassSelectorComboBox.SelectedItem is null)
        {
            ClassSelectorComboBox.SelectedIndex = this.classOptions.Count > 0 ? 0 : -1;
        }

        // Only the no-class case is loaded directly here, so the window still gets a named, empty
        // state and a stored record under "Point System".
        if (ClassSelectorComboBox.SelectedItem is not RandomPickerClassOption)
        {
            LoadClassOption(null);
        }
        // Sizing is hooked to SourceInitialized so the bounds are set before the window is first
        // shown.
        SourceInitialized += OnPointSystemWindowSourceInitialized;
        Loaded += OnPointSystemWindowLoaded;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPointSystemWindowSourceInitialized(object? sender, EventArgs e)
    {
        FitWindowToWorkArea();
    }

    /// <summary>
    /// Loaded can fire again, for example after the window is re-parented, so hasCheckedAccessPin
    /// keeps the PIN dialog from showing twice.
    /// </summary>
    private void OnPointSystemWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (hasCheckedAccessPin)
        {
            return;
        }

        hasCheckedAccessPin = true;
        // Deferred to ApplicationIdle so the modal PIN dialog, owned by this window, opens only
        // after the window has finished its layout and render work.
        Dispatcher.BeginInvoke(new Action(EnsurePointSystemAccessPinOrClose), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Fills the desktop work area, which leaves the taskbar visible, instead of maximising; state
    /// is set to Normal first so the bounds take effect.
    /// </summary>
    private void FitWindowToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        WindowState = WindowState.Normal;
        Left = workArea.Left;
        Top = workArea.Top;
        Width = workArea.Width;
        Height = workArea.Height;
    }

    /// <summary>
    /// A cancelled or failed PIN dialog closes the window, and closing still runs OnClosing, which
    /// saves the current class.
    /// </summary>
    private void EnsurePointSystemAccessPinOrClose()
    {
        if (!EnsurePointSystemAccessPin())
        {
            Close();
        }
    }

    /// <summary>
    /// With a valid stored PIN the user must enter it; otherwise a create dialog opens, and only a
    /// confirmed new PIN is written to the store and saved at once. Returns true only when a dialog
    /// reports true.
    /// </summary>
    private bool EnsurePointSystemAccessPin()
    {
        var storedPin = pointStore.AccessPin?.Trim() ?? string.Empty;
        // A stored value such as "12a4" or "123" is treated as no PIN, so the user is asked to
        // create a new one.
        if (IsFourDigitPin(storedPin))
        {
            var enterWindow = new PointSystemPinWindow(false, storedPin)
            {
                Owner = this
            };
            return enterWindow.ShowDialog() == true;
        }

        var createWindow = new PointSystemPinWindow(true, string.Empty)
        {
            Owner = this
        };
        if (createWindow.ShowDialog() != true)
        {
            return false;
        }

        pointStore.AccessPin = createWindow.Pin;
        ClassPointSystemStoreService.SaveForCurrentUser(pointStore);
        return true;
    }

    /// <summary>
    /// Saving here covers every way the window closes, including the close that follows a failed
    /// PIN check.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        SaveCurrentClassPoints();
        base.OnClosing(e);
    }

    /// <summary>
    /// Acts as a toggle only while the panel already shows point controls; if it is hidden or in
    /// group-making mode, it is reopened in point mode.
    /// </summary>
    private void OnGroupPointsButtonClick(object sender, RoutedEventArgs e)
    {
        if (GroupPointsPanel.Visibility == Visibility.Visible && showGroupPointControls)
        {
            GroupPointsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        OpenGroupPanel(showPointControls: true);
    }

    /// <summary>
    /// Opens the panel in editing mode; the first time a class with learners has no groups, the
    /// default number of empty groups is created and saved.
    /// </summary>
    private void OnMakeGroupsButtonClick(object sender, RoutedEventArgs e)
    {
        OpenGroupPanel(showPointControls: false);
        if (learnerRows.Count == 0)
        {
            return;
        }

        if (groupRows.Count == 0)
        {
            SelectDefaultGroupCount();
            EnsureManualGroups(GetSelectedGroupCount());
            ResetGroupPageToFirst();
            SaveCurrentClassPoints();
        }

        RefreshGroupMemberChoices();
        RefreshGroupSummary();
    }

    /// <summary>
    /// showGroupPointControls is set before the Apply and Refresh calls because each of them reads
    /// it to decide what the rows and buttons show.
    /// </summary>
    private void OpenGroupPanel(bool showPointControls)
    {
        showGroupPointControls = showPointControls;
        GroupPanelTitleText.Text = showPointControls ? "Group Points" : "Make Groups";
        var groupEditingVisibility = showPointControls ? Visibility.Collapsed : Visibility.Visible;
        PointGroupCountComboBox.Visibility = groupEditingVisibility;
        ManualMakeGroupsButton.Visibility = groupEditingVisibility;
        AutoMakeGroupsButton.Visibility = groupEditingVisibility;
        GroupPointSettingsButton.Visibility = showPointControls ? Visibility.Visible : Visibility.Collapsed;
        // The colour popup is closed on every mode switch so it never stays open over a panel that
        // changed.
        GroupPointSettingsPopup.IsOpen = false;
        ResetGroupPointsButton.Visibility = showPointControls ? Visibility.Visible : Visibility.Collapsed;
        ApplyGroupPointControlsVisibility();
        ApplyGroupEditingState();
        ApplyGroupPointInterval();
        RefreshVisibleGroupRows();
        RefreshGroupColorSettings();
        GroupPointsPanel.Visibility = Visibility.Visible;
        RefreshGroupSummary();
    }

    private void OnCloseGroupPointsClick(object sender, RoutedEventArgs e)
    {
        GroupPointSettingsPopup.IsOpen = false;
        GroupPointsPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The swatches are rebuilt only when opening, so they reflect any colour or name changes made
    /// since the popup was last shown.
    /// </summary>
    private void OnGroupPointSettingsClick(object sender, RoutedEventArgs e)
    {
        if (!GroupPointSettingsPopup.IsOpen)
        {
            RefreshGroupColorSettings();
        }

        GroupPointSettingsPopup.IsOpen = !GroupPointSettingsPopup.IsOpen;
    }

    /// <summary>
    /// Rebuilds one block per group: its name and a row of palette swatches, with the group's
    /// current colour ticked. A colour that is not in the palette is added as an extra "Current
    /// color" swatch so it can still be seen and reselected.
    /// </summary>
    private void RefreshGroupColorSettings()
    {
        GroupColorSettingsPanel.Children.Clear();
        if (groupRows.Count == 0)
        {
            GroupColorSettingsPanel.Children.Add(new TextBlock
            {
                Text = "Create groups to choose their colors.",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 215, 220)),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        foreach (var group in groupRows)
        {
            // IndexOf gives the group's position, which ResolveGroupColor uses to pick a default
            // when the stored colour cannot be normalised.
            var groupIndex = groupRows.IndexOf(group);
            var selectedColor = ResolveGroupColor(group.ColorHex, groupIndex);
            var settingsRow = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            settingsRow.Children.Add(new TextBlock
            {
                Text = group.GroupName,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            var swatches = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var colors = GroupColorNames
                .Select((name, index) => (name, color: PresentationGroupPickerService.GetDefaultGroupColor(index)))
                .ToList();
            // The palette check ignores case, so a stored colour that differs from a palette entry
            // only in letter case is still shown as that entry.
            if (!colors.Any(option => string.Equals(option.color, selectedColor, StringComparison.OrdinalIgnoreCase)))
            {
                colors.Add(("Current color", selectedColor));
            }

            foreach (var (name, colorHex) in colors)
            {
                var isSelected = string.Equals(colorHex, selectedColor, StringComparison.OrdinalIgnoreCase);
                var swatch = new Button
                {
                    Width = 27,
                    Height = 27,
                    Margin = new Thickness(0, 0, 5, 5),
                    Padding = new Thickness(0),
                    Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex)),
                    BorderBrush = isSelected ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 113, 128)),
                    BorderThickness = new Thickness(isSelected ? 2.5 : 1),
                    Content = isSelected ? "✓" : string.Empty,
                    Foreground = PresentationGroupPickerService.ShouldUseDarkText(colorHex) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White,
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Tag = "ThemePolishOptOut",
                    CommandParameter = colorHex,
                    ToolTip = $"{group.GroupName}: {name} ({colorHex})"
                };
                AutomationProperties.SetName(swatch, $"Set {group.GroupName} color to {name}");
                // The lambda captures this iteration's group, colorHex and swatches panel, so each
                // swatch updates only its own group. Nothing is saved here; the ColorHex change is
                // left to OnGroupRowPropertyChanged, which saves on that property.
                swatch.Click += (_, _) =>
                {
                    group.ColorHex = colorHex;
                    // Restyles every swatch in this group's row so exactly the clicked colour
                    // shows the white border and tick.
                    foreach (var button in swatches.Children.OfType<Button>())
                    {
                        var buttonSelected = string.Equals(button.CommandParameter as string, colorHex, StringComparison.OrdinalIgnoreCase);
                        button.BorderBrush = buttonSelected ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 113, 128));
                        button.BorderThickness = new Thickness(buttonSelected ? 2.5 : 1);
                        button.Content = buttonSelected ? "✓" : string.Empty;
                    }
                };
                swatches.Children.Add(swatch);
            }

            settingsRow.Children.Add(swatches);
            GroupColorSettingsPanel.Children.Add(settingsRow);
        }
    }

    /// <summary>
    /// Falls back to the position-based default colour when the stored value is null or cannot be
    /// normalised, so every group always gets a usable colour.
    /// </summary>
    private static string ResolveGroupColor(string? colorHex, int groupIndex)
    {
        return PresentationGroupPickerService.TryNormalizeColorHex(colorHex, out var normalizedColor)
            ? normalizedColor
            : PresentationGroupPickerService.GetDefaultGroupColor(groupIndex);
    }

    private void OnLearnerPointIntervalLostFocus(object sender, RoutedEventArgs e)
    {
        CommitLearnerPointInterval();
    }

    private void OnLearnerPointIntervalKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        CommitLearnerPointInterval();
        e.Handled = true;
    }

    /// <summary>
    /// Blank or unparsable text becomes the default, then the value is clamped: "abc" gives 1, "0"
    /// gives 1, "5000" gives 999. The box is rewritten with the result so it never shows a value
    /// that is not in use.
    /// </summary>
    private void CommitLearnerPointInterval()
    {
        var intervalText = LearnerPointIntervalTextBox.Text.Trim();
        var interval = int.TryParse(intervalText, out var parsedInterval)
            ? parsedInterval
            : DefaultLearnerPointInterval;
        interval = NormalizeLearnerPointInterval(interval);

        LearnerPointIntervalTextBox.Text = interval.ToString();
        // An unchanged value skips the row update and the save, so losing focus without editing
        // does not write the store.
        if (learnerPointInterval == interval)
        {
            return;
        }

        learnerPointInterval = interval;
        ApplyLearnerPointInterval();
        // During a class load the store is written once at the end of LoadClassOption instead.
        if (!isLoadingClass)
        {
            SaveCurrentClassPoints();
        }
    }

    private void OnNumberOnlyPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects any typed text that holds a non-digit, so a minus sign cannot be entered and the
        // step can never be typed as negative.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void OnNumberOnlyPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes without plain text, or with any non-digit character, are cancelled; pasted digits
        // are still clamped on commit.
        if (!e.DataObject.GetDataPresent(DataFormats.Text)
            || ((e.DataObject.GetData(DataFormats.Text) as string) ?? string.Empty).Any(character => !char.IsDigit(character)))
        {
            e.CancelCommand();
        }
    }

    private void OnGroupPointIntervalLostFocus(object sender, RoutedEventArgs e)
    {
        CommitGroupPointInterval();
    }

    private void OnGroupPointIntervalKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        CommitGroupPointInterval();
        e.Handled = true;
    }

    /// <summary>
    /// Same steps as CommitLearnerPointInterval for the group step: parse, default to 1, clamp to
    /// 1..999, rewrite the box, and save only when the value changed outside a load.
    /// </summary>
    private void CommitGroupPointInterval()
    {
        var intervalText = GroupPointIntervalTextBox.Text.Trim();
        var interval = int.TryParse(intervalText, out var parsedInterval)
            ? parsedInterval
            : DefaultGroupPointInterval;
        interval = NormalizeGroupPointInterval(interval);

        GroupPointIntervalTextBox.Text = interval.ToString();
        if (groupPointInterval == interval)
        {
            return;
        }

        groupPointInterval = interval;
        ApplyGroupPointInterval();
        if (!isLoadingClass)
        {
            SaveCurrentClassPoints();
        }
    }

    private void OnPreviousGroupPageClick(object sender, RoutedEventArgs e)
    {
        if (currentGroupPageIndex <= 0)
        {
            return;
        }

        currentGroupPageIndex--;
        RefreshVisibleGroupRows();
    }

    /// <summary>
    /// GetGroupPageCount is at least 1, so with four or fewer groups the last page index is 0 and
    /// this does nothing.
    /// </summary>
    private void OnNextGroupPageClick(object sender, RoutedEventArgs e)
    {
        if (currentGroupPageIndex >= GetGroupPageCount() - 1)
        {
            return;
        }

        currentGroupPageIndex++;
        RefreshVisibleGroupRows();
    }

    /// <summary>
    /// Marking the press handled stops it from bubbling on to ancestor elements.
    /// </summary>
    private void OnGroupPointsPanelMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// DragMove is only called while the left button is down and the window is not maximised, and
    /// never when the press started on an interactive control.
    /// </summary>
    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed
            || WindowState == WindowState.Maximized
            || IsInteractiveDragSource(e.OriginalSource))
        {
            return;
        }

        DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, so a press on a button's inner text or a
    /// text box's inner parts still counts as that control.
    /// </summary>
    private static bool IsInteractiveDragSource(object source)
    {
        for (DependencyObject? current = source as DependencyObject;
             current is not null;
             current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase
                || current is System.Windows.Controls.ComboBox
                || current is System.Windows.Controls.Primitives.ScrollBar
                || current is System.Windows.Controls.TextBox)
            {
                return true;
            }
        }

        return false;
    }

    private void OnClassSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LoadClassOption(ClassSelectorComboBox.SelectedItem as RandomPickerClassOption);
    }

    /// <summary>
    /// Saves the old term first, then switches currentTermKey and reloads, so points from one term
    /// are never written under the other.
    /// </summary>
    private void OnTermSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedTermKey = NormalizeTermKey(TermSelectorComboBox.SelectedItem as string);
        if (string.Equals(selectedTermKey, currentTermKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SaveCurrentClassPoints();
        currentTermKey = selectedTermKey;
        pointStore.LastSelectedTermKey = currentTermKey;
        LoadClassOption(ClassSelectorComboBox.SelectedItem as RandomPickerClassOption);
    }

    /// <summary>
    /// Rebuilds everything for one class in the current term: learner rows from the class names,
    /// points and both step sizes from the stored record, then stored groups. Old handlers are
    /// detached before the rows are cleared so discarded rows cannot call back into this window.
    /// </summary>
    private void LoadClassOption(RandomPickerClassOption? option)
    {
        isLoadingClass = true;
        foreach (var row in learnerRows)
        {
            row.PropertyChanged -= OnLearnerPointChanged;
        }
        DetachGroupRows();
        learnerRows.Clear();
        groupRows.Clear();

        currentClassName = option?.ClassName ?? "Point System";
        // Clearing the search box also clears any filter left over from the previous class.
        ClassLabelText.Text = $"{currentClassName} | {currentTermKey}";
        SearchLearnersTextBox.Text = string.Empty;
        var storedPoints = GetStoredPoints(currentClassName);
        var classStore = GetClassStore(currentClassName);
        learnerPointInterval = NormalizeLearnerPointInterval(classStore?.LearnerPointInterval ?? DefaultLearnerPointInterval);
        groupPointInterval = NormalizeGroupPointInterval(classStore?.GroupPointInterval ?? DefaultGroupPointInterval);
        LearnerPointIntervalTextBox.Text = learnerPointInterval.ToString();
        GroupPointIntervalTextBox.Text = groupPointInterval.ToString();

        // Names are trimmed, blanks dropped, duplicates removed ignoring case, then sorted; for
        // example " Ana", "ana" and "Ben" give Ana and Ben, numbered 1 and 2.
        var learners = option?.StudentNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList() ?? [];

        for (var index = 0; index < learners.Count; index++)
        {
            var name = learners[index];
            var row = new PointLearnerRow
            {
                Number = index + 1,
                Name = name
            };
            // IsFemale stays null when the class option cannot tell, which the gender sorts place
            // last.
            row.IsFemale = option is not null && option.TryGetStudentIsFemale(name, out var isFemale)
                ? isFemale
                : null;
            row.Points = storedPoints.TryGetValue(name, out var savedPoints)
                ? savedPoints
                : 0;
            row.PointInterval = learnerPointInterval;
            row.PropertyChanged += OnLearnerPointChanged;
            learnerRows.Add(row);
        }

        // Groups are loaded after the learner rows because LoadStoredGroups looks learners up by
        // name.
        LoadStoredGroups(classStore);

        // Runs after groups are loaded so the count box can select the stored group count.
        UpdateGroupCountOptions();
        ApplyLearnerPointInterval();
        // LoadStoredGroups does not set the point or member visibility on new rows; this call
        // applies the current panel mode to them.
        ApplyGroupPointControlsVisibility();
        ApplyGroupEditingState();
        ApplyGroupPointInterval();
        ResetGroupPageToFirst();
        RefreshGroupMemberChoices();
        // The flag is cleared before the final save so the save is not skipped, and the record is
        // rewritten with the trimmed, deduplicated names and clamped steps.
        isLoadingClass = false;
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Matches class name and term ignoring case; a stored term that is not one of TermOptions
    /// counts as "Term 1". The first match wins.
    /// </summary>
    private ClassPointClassStore? GetClassStore(string className)
    {
        return pointStore.Classes.FirstOrDefault(candidate =>
            string.Equals(candidate.ClassName, className, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeTermKey(candidate.TermKey), currentTermKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps each stored, trimmed learner name to its points, ignoring case; if a name appears
    /// twice, for example "Ana" with 3 and "ana " with 5, the later entry wins and Ana gets 5. No
    /// record gives an empty map, so every learner starts at 0.
    /// </summary>
    private Dictionary<string, int> GetStoredPoints(string className)
    {
        var classStore = GetClassStore(className);
        return classStore?.Learners
            .Where(learner => !string.IsNullOrWhiteSpace(learner.StudentName))
            .GroupBy(learner => learner.StudentName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Points, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each single point change is saved at once, except during a class load or a group point
    /// change, which save once themselves.
    /// </summary>
    private void OnLearnerPointChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!isLoadingClass && !isApplyingGroupPointChange && e.PropertyName == nameof(PointLearnerRow.Points))
        {
            SaveCurrentClassPoints();
        }
    }

    /// <summary>
    /// Points changes refresh the total and save; renames update every member's group label before
    /// saving, so search and sort-by-group see the new name; colour changes just save.
    /// </summary>
    private void OnGroupRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (isLoadingClass)
        {
            return;
        }

        if (e.PropertyName == nameof(PointGroupRow.Points))
        {
            RefreshGroupSummary();
            SaveCurrentClassPoints();
        }
        else if (e.PropertyName == nameof(PointGroupRow.GroupName))
        {
            SyncLearnerGroupNamesFromMembers();
            SaveCurrentClassPoints();
            if (GroupPointSettingsPopup.IsOpen)
            {
                RefreshGroupColorSettings();
            }
        }
        else if (e.PropertyName == nameof(PointGroupRow.ColorHex))
        {
            SaveCurrentClassPoints();
        }
    }

    /// <summary>
    /// The step is added through the row's Points setter, and the save follows from
    /// OnLearnerPointChanged.
    /// </summary>
    private void OnAddPointClick(object sender, RoutedEventArgs e)
    {
        var row = GetButtonData<PointLearnerRow>(sender);
        if (row is not null)
        {
            row.Points += learnerPointInterval;
        }
    }

    private void OnSubtractPointClick(object sender, RoutedEventArgs e)
    {
        var row = GetButtonData<PointLearnerRow>(sender);
        if (row is not null)
        {
            row.Points -= learnerPointInterval;
        }
    }

    /// <summary>
    /// Checks the text as it would look after the keystroke replaces the selection; a keystroke
    /// that would make it invalid is dropped.
    /// </summary>
    private void OnLearnerPointsPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            e.Handled = true;
            return;
        }

        e.Handled = !IsValidLearnerPointsText(BuildProposedText(textBox, e.Text));
    }

    private void OnLearnerPointsPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox
            || !e.DataObject.GetDataPresent(DataFormats.Text)
            || e.DataObject.GetData(DataFormats.Text) is not string pastedText
            || !IsValidLearnerPointsText(BuildProposedText(textBox, pastedText)))
        {
            e.CancelCommand();
        }
    }

    private void OnLearnerPointsGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }

    private void OnLearnerPointsLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitLearnerPointsTextBox(sender as TextBox);
    }

    private void OnLearnerPointsKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            CommitLearnerPointsTextBox(textBox);
            textBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            RestoreLearnerPointsTextBox(textBox);
            textBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Text that does not parse, such as "" or "-", leaves the points unchanged; in every case the
    /// box is then rewritten from the row, so "007" shows as "7".
    /// </summary>
    private static void CommitLearnerPointsTextBox(TextBox? textBox)
    {
        if (textBox?.DataContext is not PointLearnerRow row)
        {
            return;
        }

        if (int.TryParse((textBox.Text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedPoints))
        {
            row.Points = parsedPoints;
        }

        RestoreLearnerPointsTextBox(textBox);
    }

    /// <summary>
    /// Escape and every commit use this to show the row's stored points in invariant format.
    /// </summary>
    private static void RestoreLearnerPointsTextBox(TextBox textBox)
    {
        if (textBox.DataContext is PointLearnerRow row)
        {
            textBox.Text = row.Points.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Builds the text a keystroke or paste would produce: with "12" selected from index 1 for one
    /// character, typing "5" gives "15".
    /// </summary>
    private static string BuildProposedText(TextBox textBox, string input)
    {
        var currentText = textBox.Text ?? string.Empty;
        return currentText
            .Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, input ?? string.Empty);
    }

    /// <summary>
    /// Empty text and a lone "-" are allowed as in-between states so a user can clear the box or
    /// start a negative number; anything else must parse as an int, so a value beyond int range is
    /// rejected.
    /// </summary>
    private static bool IsValidLearnerPointsText(string text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        return trimmed.Length == 0
            || trimmed == "-"
            || int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Open popups are closed when the search changes so their actions do not apply to a list the
    /// user no longer sees.
    /// </summary>
    private void OnLearnerSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        RefreshLearnerSearchFilter();
    }

    private void RefreshLearnerSearchFilter()
    {
        CollectionViewSource.GetDefaultView(learnerRows).Refresh();
    }

    /// <summary>
    /// A blank search shows every row; otherwise the text must appear in the learner's name or
    /// group name, ignoring case in the current culture.
    /// </summary>
    private bool LearnerMatchesSearch(object item)
    {
        if (item is not PointLearnerRow row)
        {
            return false;
        }

        var searchText = SearchLearnersTextBox?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        return row.Name.Contains(searchText, StringComparison.CurrentCultureIgnoreCase)
            || row.GroupName.Contains(searchText, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// The two learner popups are kept mutually exclusive, and the settings panel inside quick
    /// actions starts hidden each time it opens.
    /// </summary>
    private void OnQuickActionsClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        var willOpen = !QuickActionsPopup.IsOpen;
        QuickActionsPopup.IsOpen = willOpen;
        if (willOpen)
        {
            LearnerPointSettingsPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void OnQuickActionSlideshowClick(object sender, RoutedEventArgs e)
    {
        QuickActionsPopup.IsOpen = false;
        OnOpenSlideshowClick(sender, e);
    }

    private void OnQuickActionCopySummaryClick(object sender, RoutedEventArgs e)
    {
        QuickActionsPopup.IsOpen = false;
        OnCopySummaryClick(sender, e);
    }

    /// <summary>
    /// The popup stays open here; showing the panel refreshes the step box and focuses it with the
    /// text selected, ready to overwrite.
    /// </summary>
    private void OnQuickActionSettingsClick(object sender, RoutedEventArgs e)
    {
        LearnerPointSettingsPanel.Visibility = LearnerPointSettingsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (LearnerPointSettingsPanel.Visibility == Visibility.Visible)
        {
            LearnerPointIntervalTextBox.Text = learnerPointInterval.ToString();
            LearnerPointIntervalTextBox.Focus();
            LearnerPointIntervalTextBox.SelectAll();
        }
    }

    private void OnQuickActionResetAllClick(object sender, RoutedEventArgs e)
    {
        QuickActionsPopup.IsOpen = false;
        OnResetAllClick(sender, e);
    }

    private void OnSortLearnersClick(object sender, RoutedEventArgs e)
    {
        QuickActionsPopup.IsOpen = false;
        SortLearnersPopup.IsOpen = !SortLearnersPopup.IsOpen;
    }

    private void OnSortLearnersByNameClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        ApplyLearnerOrder(learnerRows.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Learners without a group come last; grouped learners follow the panel order of their group,
    /// using the first index when names repeat, then group name, then learner name.
    /// </summary>
    private void OnSortLearnersByGroupClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        var groupOrder = groupRows
            .Select((group, index) => new { GroupName = group.GroupName.Trim(), Index = index })
            .Where(group => !string.IsNullOrWhiteSpace(group.GroupName))
            .GroupBy(group => group.GroupName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.OrdinalIgnoreCase);

        ApplyLearnerOrder(learnerRows
            .OrderBy(row => string.IsNullOrWhiteSpace(row.GroupName) ? 1 : 0)
            .ThenBy(row => groupOrder.TryGetValue(row.GroupName.Trim(), out var groupIndex) ? groupIndex : int.MaxValue)
            .ThenBy(row => row.GroupName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Order is male, then female, then unknown, each by name; the female sort swaps the first two.
    /// </summary>
    private void OnSortLearnersByMaleClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        ApplyLearnerOrder(learnerRows
            .OrderBy(row => row.IsFemale == false ? 0 : (row.IsFemale == true ? 1 : 2))
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    private void OnSortLearnersByFemaleClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        ApplyLearnerOrder(learnerRows
            .OrderBy(row => row.IsFemale == true ? 0 : (row.IsFemale == false ? 1 : 2))
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The ordering is copied to a list before Clear, because the query reads learnerRows and would
    /// otherwise see an emptied collection. Numbers are reassigned in the new order.
    /// </summary>
    private void ApplyLearnerOrder(IEnumerable<PointLearnerRow> orderedRows)
    {
        var orderedList = orderedRows.ToList();
        learnerRows.Clear();
        for (var index = 0; index < orderedList.Count; index++)
        {
            orderedList[index].Number = index + 1;
            learnerRows.Add(orderedList[index]);
        }

        RefreshLearnerSearchFilter();
    }

    /// <summary>
    /// Resizes the groups to the selected count, clears all memberships so the user assigns
    /// learners by hand, and saves.
    /// </summary>
    private void OnManualMakeGroupsClick(object sender, RoutedEventArgs e)
    {
        OpenGroupPanel(showPointControls: false);
        if (learnerRows.Count == 0)
        {
            return;
        }

        EnsureManualGroups(GetSelectedGroupCount());
        ResetGroupPageToFirst();
        RefreshGroupMemberChoices();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Rebuilds the groups and deals shuffled learners out in turn. Names and colours carry over by
    /// position, and points carry over by name, so a group that keeps its name keeps its total. For
    /// example, 10 learners in 4 groups get 3, 3, 2 and 2 members.
    /// </summary>
    private void OnAutoMakeGroupsClick(object sender, RoutedEventArgs e)
    {
        if (learnerRows.Count == 0)
        {
            return;
        }

        var groupCount = GetSelectedGroupCount();
        var groupPointTotals = groupRows
            .ToDictionary(group => group.GroupName, group => group.Points, StringComparer.OrdinalIgnoreCase);
        var groupNames = groupRows.Select(group => group.GroupName).ToList();
        var groupColors = groupRows.Select(group => group.ColorHex).ToList();

        DetachGroupRows();
        groupRows.Clear();
        foreach (var learner in learnerRows)
        {
            learner.GroupName = string.Empty;
        }

        // Sorting by a fresh random key per learner gives a new random order on each click.
        var shuffledLearners = learnerRows.OrderBy(_ => random.Next()).ToList();
        for (var index = 0; index < groupCount; index++)
        {
            var groupName = index < groupNames.Count && !string.IsNullOrWhiteSpace(groupNames[index])
                ? groupNames[index].Trim()
                : $"Group {index + 1}";

            var row = new PointGroupRow
            {
                GroupName = groupName,
                ColorHex = ResolveGroupColor(index < groupColors.Count ? groupColors[index] : null, index),
                Points = groupPointTotals.TryGetValue(groupName, out var savedPoints) ? savedPoints : 0,
                IsPointControlsVisible = showGroupPointControls,
                IsMemberEditingVisible = !showGroupPointControls,
                IsGroupEditingEnabled = !showGroupPointControls,
                PointInterval = groupPointInterval
            };
            // The handler is attached after the initializer so setting the initial values does not
            // run it.
            row.PropertyChanged += OnGroupRowPropertyChanged;
            groupRows.Add(row);
        }

        for (var learnerIndex = 0; learnerIndex < shuffledLearners.Count; learnerIndex++)
        {
            var group = groupRows[learnerIndex % groupRows.Count];
            var learner = shuffledLearners[learnerIndex];
            learner.GroupName = group.GroupName;
            group.AddMember(learner.Name);
        }

        RefreshGroupSummary();
        ApplyGroupPointControlsVisibility();
        ResetGroupPageToFirst();
        RefreshGroupMemberChoices();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Uses the count box value, or up to 4 when nothing is selected, and always clamps to
    /// 1..learner count: 6 with 5 learners gives 5, and 0 learners gives 1.
    /// </summary>
    private int GetSelectedGroupCount()
    {
        var selectedValue = PointGroupCountComboBox.SelectedItem is int selected
            ? selected
            : Math.Max(1, Math.Min(Math.Max(learnerRows.Count, 1), DefaultGroupCount));
        return Math.Clamp(selectedValue, 1, Math.Max(1, learnerRows.Count));
    }

    /// <summary>
    /// The default is 4, capped by the learner count and 20: a class of 3 gets 3 groups.
    /// </summary>
    private void SelectDefaultGroupCount()
    {
        var maximumGroupCount = Math.Max(1, Math.Min(learnerRows.Count, 20));
        PointGroupCountComboBox.SelectedItem = Math.Clamp(DefaultGroupCount, 1, maximumGroupCount);
    }

    private void ApplyGroupPointControlsVisibility()
    {
        foreach (var group in groupRows)
        {
            group.IsPointControlsVisible = showGroupPointControls;
            group.IsMemberEditingVisible = !showGroupPointControls;
        }
    }

    /// <summary>
    /// Group count and naming controls are enabled only in editing mode, so in point mode the
    /// groups cannot be reshaped.
    /// </summary>
    private void ApplyGroupEditingState()
    {
        var canEditGroups = !showGroupPointControls;
        PointGroupCountComboBox.IsEnabled = canEditGroups;
        ManualMakeGroupsButton.IsEnabled = canEditGroups;
        AutoMakeGroupsButton.IsEnabled = canEditGroups;
        foreach (var group in groupRows)
        {
            group.IsGroupEditingEnabled = canEditGroups;
        }
    }

    private static bool IsFourDigitPin(string pin)
    {
        return pin.Length == 4 && pin.All(char.IsDigit);
    }

    /// <summary>
    /// Trims and matches ignoring case, so " term 2" gives "Term 2"; null, empty and unknown keys
    /// give "Term 1".
    /// </summary>
    private static string NormalizeTermKey(string? termKey)
    {
        return TermOptions.FirstOrDefault(option => string.Equals(option, termKey?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? DefaultTermKey;
    }

    private static int NormalizeLearnerPointInterval(int interval)
    {
        return Math.Clamp(interval, DefaultLearnerPointInterval, MaxLearnerPointInterval);
    }

    private static int NormalizeGroupPointInterval(int interval)
    {
        return Math.Clamp(interval, DefaultGroupPointInterval, MaxGroupPointInterval);
    }

    private void ApplyLearnerPointInterval()
    {
        foreach (var learner in learnerRows)
        {
            learner.PointInterval = learnerPointInterval;
        }
    }

    private void ApplyGroupPointInterval()
    {
        foreach (var group in groupRows)
        {
            group.PointInterval = groupPointInterval;
        }
    }

    /// <summary>
    /// Rounds up and never returns 0: 9 groups give 3 pages and 0 groups give 1, so "1 of 1" is
    /// shown.
    /// </summary>
    private int GetGroupPageCount()
    {
        return Math.Max(1, (int)Math.Ceiling(groupRows.Count / (double)GroupsPerPage));
    }

    private void ResetGroupPageToFirst()
    {
        currentGroupPageIndex = 0;
        RefreshVisibleGroupRows();
    }

    /// <summary>
    /// Clamps the page first, so after the group count shrinks, for example from 9 groups on page 3
    /// down to 4, the view moves back to page 1. Page 3 of 9 groups skips 8 and shows the ninth.
    /// </summary>
    private void RefreshVisibleGroupRows()
    {
        var pageCount = GetGroupPageCount();
        currentGroupPageIndex = Math.Clamp(currentGroupPageIndex, 0, pageCount - 1);

        visibleGroupRows.Clear();
        foreach (var group in groupRows
                         .Skip(currentGroupPageIndex * GroupsPerPage)
                         .Take(GroupsPerPage))
        {
            visibleGroupRows.Add(group);
        }

        var showPagination = groupRows.Count > GroupsPerPage;
        GroupPaginationPanel.Visibility = showPagination ? Visibility.Visible : Visibility.Collapsed;
        GroupPageText.Text = $"{currentGroupPageIndex + 1} of {pageCount}";
        PreviousGroupPageButton.IsEnabled = showPagination && currentGroupPageIndex > 0;
        NextGroupPageButton.IsEnabled = showPagination && currentGroupPageIndex < pageCount - 1;
    }

    /// <summary>
    /// Keeps existing rows, with their names, colours and points, for the first groupCount
    /// positions, adds "Group n" rows for the rest and drops extras. Every kept row loses its
    /// members, so learners must be assigned again.
    /// </summary>
    private void EnsureManualGroups(int groupCount)
    {
        var existingRows = groupRows.ToList();
        DetachGroupRows();
        groupRows.Clear();

        for (var index = 0; index < groupCount; index++)
        {
            var row = index < existingRows.Count
                ? existingRows[index]
                : new PointGroupRow { GroupName = $"Group {index + 1}" };
            // groupRows is being refilled, so a name is only checked against rows already added;
            // an earlier row keeps a shared name and a later one gets a suffix.
            row.GroupName = GetUniqueGroupName(row.GroupName, row, index);
            row.ColorHex = ResolveGroupColor(row.ColorHex, index);
            row.ClearMembers();
            row.SelectedMemberChoice = null;
            row.IsPointControlsVisible = showGroupPointControls;
            row.IsMemberEditingVisible = !showGroupPointControls;
            row.IsGroupEditingEnabled = !showGroupPointControls;
            row.PointInterval = groupPointInterval;
            row.PropertyChanged += OnGroupRowPropertyChanged;
            groupRows.Add(row);
        }

        // With all members cleared, this blanks every learner's group label.
        SyncLearnerGroupNamesFromMembers();
    }

    private void OnAddGroupPointClick(object sender, RoutedEventArgs e)
    {
        var group = GetButtonData<PointGroupRow>(sender);
        if (group is not null)
        {
            ApplyGroupPointChange(group, groupPointInterval);
        }
    }

    private void OnSubtractGroupPointClick(object sender, RoutedEventArgs e)
    {
        var group = GetButtonData<PointGroupRow>(sender);
        if (group is not null)
        {
            ApplyGroupPointChange(group, -groupPointInterval);
        }
    }

    /// <summary>
    /// Adds the change to every member found by name and once to the group itself: a step of 2 on a
    /// group of 3 gives each member +2 and the group +2. Names with no matching learner are
    /// skipped.
    /// </summary>
    private void ApplyGroupPointChange(PointGroupRow group, int pointChange)
    {
        if (pointChange == 0)
        {
            return;
        }

        // Learner names were deduplicated ignoring case during load, so building this
        // case-insensitive map does not meet duplicate keys.
        var learnersByName = learnerRows.ToDictionary(
            learner => learner.Name,
            StringComparer.OrdinalIgnoreCase);

        isApplyingGroupPointChange = true;
        try
        {
            foreach (var memberName in group.Members)
            {
                if (learnersByName.TryGetValue(memberName, out var learner))
                {
                    learner.Points += pointChange;
                }
            }
        }
        finally
        {
            isApplyingGroupPointChange = false;
        }

        group.Points += pointChange;
    }

    /// <summary>
    /// Looks at CommandParameter first, then Tag, and returns null when the sender is not a Button
    /// or neither holds a T.
    /// </summary>
    private static T? GetButtonData<T>(object sender) where T : class
    {
        if (sender is not Button button)
        {
            return null;
        }

        return button.CommandParameter as T ?? button.Tag as T;
    }

    /// <summary>
    /// The group comes from the button's Tag and the learner from the group's selected choice;
    /// without both, nothing changes.
    /// </summary>
    private void OnAddGroupMemberClick(object sender, RoutedEventArgs e)
    {
        var group = (sender as Button)?.Tag as PointGroupRow;
        var learner = group?.SelectedMemberChoice?.Learner;
        if (group is null || learner is null)
        {
            return;
        }

        AssignLearnerToGroup(learner, group);
        group.SelectedMemberChoice = null;
        RefreshGroupMemberChoices();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Removes the learner from the first group that lists them and blanks their group label,
    /// matching the name ignoring case.
    /// </summary>
    private void OnRemoveGroupMemberClick(object sender, RoutedEventArgs e)
    {
        var memberName = (sender as Button)?.Tag as string;
        if (string.IsNullOrWhiteSpace(memberName))
        {
            return;
        }

        foreach (var group in groupRows)
        {
            if (group.HasMember(memberName))
            {
                group.RemoveMember(memberName);
                break;
            }
        }

        var learner = learnerRows.FirstOrDefault(row => string.Equals(row.Name, memberName, StringComparison.OrdinalIgnoreCase));
        if (learner is not null)
        {
            learner.GroupName = string.Empty;
        }

        RefreshGroupMemberChoices();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Needs at least one group and a PIN; only group totals are zeroed, learner points stay as
    /// they are.
    /// </summary>
    private void OnResetGroupPointsClick(object sender, RoutedEventArgs e)
    {
        if (groupRows.Count == 0
            || !ConfirmPointSystemPinForReset("Reset Group Points", "Enter your 4-digit PIN to reset all group points for this class and term to zero."))
        {
            return;
        }

        foreach (var group in groupRows)
        {
            group.Points = 0;
        }

        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Zeroes learner points only; group totals are not touched.
    /// </summary>
    private void OnResetAllClick(object sender, RoutedEventArgs e)
    {
        if (learnerRows.Count == 0)
        {
            return;
        }

        if (!ConfirmPointSystemPinForReset("Reset Points", "Enter your 4-digit PIN to reset all learner points for this class and term to zero."))
        {
            return;
        }

        foreach (var learner in learnerRows)
        {
            learner.Points = 0;
        }

        SaveCurrentClassPoints();
    }

    /// <summary>
    /// With a valid stored PIN, the user must enter it in a reset-titled dialog. With none,
    /// EnsurePointSystemAccessPin asks for a new one, and creating it counts as confirming the
    /// reset.
    /// </summary>
    private bool ConfirmPointSystemPinForReset(string title, string subtitle)
    {
        var storedPin = pointStore.AccessPin?.Trim() ?? string.Empty;
        if (!IsFourDigitPin(storedPin))
        {
            return EnsurePointSystemAccessPin();
        }

        var enterWindow = new PointSystemPinWindow(false, storedPin, title, subtitle, "Reset")
        {
            Owner = this
        };
        return enterWindow.ShowDialog() == true;
    }

    private void OnCopySummaryClick(object sender, RoutedEventArgs e)
    {
        if (learnerRows.Count == 0)
        {
            return;
        }

        Clipboard.SetText(BuildSummaryText());
        AppMessageBox.Show("The point summary was copied to the clipboard.", "Point Summary Copied", MessageBoxImage.Information);
    }

    private void OnOpenSlideshowClick(object sender, RoutedEventArgs e)
    {
        if (learnerRows.Count == 0)
        {
            AppMessageBox.Show("Please add or upload student names first, then open the point slideshow again.", "No Learners Found", MessageBoxImage.Warning);
            return;
        }

        // Incomplete tasks are looked up for the same class name, learner names and term, so each
        // slide can list that learner's open tasks.
        var trackerStore = TaskTrackerStoreService.LoadForCurrentUser();
        var incompleteTasksByStudent = TaskTrackerStoreService.BuildIncompleteTaskTitlesByStudent(
            trackerStore,
            currentClassName,
            learnerRows.Select(row => row.Name),
            currentTermKey);

        // Slides follow the current display numbering, so a learner sort changes the slideshow
        // order; learners with no open tasks get an empty list.
        var slides = learnerRows
            .OrderBy(row => row.Number)
            .Select(row => new PointSlideItem(
                row.Name,
                row.Points,
                incompleteTasksByStudent.TryGetValue(row.Name, out var incompleteTasks)
                    ? incompleteTasks
                    : Array.Empty<string>()))
            .ToList();

        var slideshowWindow = new ClassPointSlideshowWindow(currentClassName, slides, false)
        {
            Owner = this
        };
        slideshowWindow.ShowDialog();
    }

    /// <summary>
    /// Layout: class name, the total of learner points, then groups by points descending with
    /// member counts, then learners by points descending; ties sort by name. TrimEnd drops the
    /// final line break.
    /// </summary>
    private string BuildSummaryText()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{currentClassName}");
        builder.AppendLine($"Total points: {learnerRows.Sum(row => row.Points)}");
        builder.AppendLine();

        if (groupRows.Count > 0)
        {
            builder.AppendLine("Group Points:");
            foreach (var group in groupRows
                .OrderByDescending(group => group.Points)
                .ThenBy(group => group.GroupName, StringComparer.CurrentCultureIgnoreCase))
            {
                builder.AppendLine($"{group.GroupName}: {group.Points} ({group.MemberCountText})");
            }

            builder.AppendLine();
        }

        foreach (var learner in learnerRows
            .OrderByDescending(row => row.Points)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            builder.AppendLine($"{learner.Name}: {learner.Points}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// In point mode the text shows the group count and the sum of group points, for example "3
    /// groups - 12 group points".
    /// </summary>
    private void RefreshGroupSummary()
    {
        if (groupRows.Count == 0)
        {
            GroupSummaryText.Text = showGroupPointControls
                ? "Choose a number of groups, then click Make Groups or Auto Groups."
                : "Choose a number of groups, then assign learners to each group.";
            return;
        }

        GroupSummaryText.Text = showGroupPointControls
            ? $"{groupRows.Count} groups - {groupRows.Sum(group => group.Points)} group points"
            : $"{groupRows.Count} groups - assign learners to each group";
    }

    /// <summary>
    /// Gives every group the same list of choices: all learners not yet in any group. Old choices
    /// are unsubscribed first so discarded ones cannot call back, and the flag makes the rebuild
    /// itself ignored by OnGroupMemberChoicePropertyChanged.
    /// </summary>
    private void RefreshGroupMemberChoices()
    {
        isUpdatingGroupMemberChoices = true;
        try
        {
            var assignedLearnerNames = groupRows
                .SelectMany(group => group.Members)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var group in groupRows)
            {
                foreach (var choice in group.MemberChoices)
                {
                    choice.PropertyChanged -= OnGroupMemberChoicePropertyChanged;
                }

                group.SelectedMemberChoice = null;
                group.MemberChoices.Clear();
                foreach (var learner in learnerRows.Where(learner => !assignedLearnerNames.Contains(learner.Name)))
                {
                    var choice = new PointGroupMemberChoice(group, learner, false);
                    choice.PropertyChanged += OnGroupMemberChoicePropertyChanged;
                    group.MemberChoices.Add(choice);
                }
            }
        }
        finally
        {
            isUpdatingGroupMemberChoices = false;
        }
    }

    /// <summary>
    /// Checking a choice moves the learner into that group; unchecking removes them only if they
    /// are still a member. The lists are then rebuilt, so the toggled choice is thrown away and the
    /// learner leaves or rejoins every group's list.
    /// </summary>
    private void OnGroupMemberChoicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (isUpdatingGroupMemberChoices || isLoadingClass || e.PropertyName != nameof(PointGroupMemberChoice.IsSelected) || sender is not PointGroupMemberChoice choice)
        {
            return;
        }

        if (choice.IsSelected)
        {
            AssignLearnerToGroup(choice.Learner, choice.Group);
        }
        else if (choice.Group.HasMember(choice.Learner.Name))
        {
            choice.Group.RemoveMember(choice.Learner.Name);
            choice.Learner.GroupName = string.Empty;
        }

        RefreshGroupMemberChoices();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// The target's name is made unique first so the learner's label points to one group. The
    /// learner is removed from every group, the target included, before being added, so they end up
    /// in exactly one group.
    /// </summary>
    private void AssignLearnerToGroup(PointLearnerRow learner, PointGroupRow targetGroup)
    {
        targetGroup.GroupName = GetUniqueGroupName(targetGroup.GroupName, targetGroup, groupRows.IndexOf(targetGroup));
        foreach (var group in groupRows)
        {
            group.RemoveMember(learner.Name);
        }

        targetGroup.AddMember(learner.Name);
        learner.GroupName = targetGroup.GroupName;
    }

    /// <summary>
    /// Clears every label and sets it again from group membership; if a learner were listed in two
    /// groups, the later group's name would win. The filter is refreshed because search also
    /// matches group names.
    /// </summary>
    private void SyncLearnerGroupNamesFromMembers()
    {
        foreach (var learner in learnerRows)
        {
            learner.GroupName = string.Empty;
        }

        foreach (var group in groupRows)
        {
            var groupName = (group.GroupName ?? string.Empty).Trim();
            foreach (var memberName in group.Members)
            {
                var learner = learnerRows.FirstOrDefault(row => string.Equals(row.Name, memberName, StringComparison.OrdinalIgnoreCase));
                if (learner is not null)
                {
                    learner.GroupName = groupName;
                }
            }
        }

        RefreshLearnerSearchFilter();
    }

    /// <summary>
    /// Must run before groupRows is cleared, otherwise rows and choices that are thrown away would
    /// keep calling the group handlers.
    /// </summary>
    private void DetachGroupRows()
    {
        foreach (var group in groupRows)
        {
            group.PropertyChanged -= OnGroupRowPropertyChanged;
            foreach (var choice in group.MemberChoices)
            {
                choice.PropertyChanged -= OnGroupMemberChoicePropertyChanged;
            }
        }
    }

    /// <summary>
    /// On leaving a name box, a blank or duplicate name is replaced by a unique one, member labels
    /// are synced and the result is saved.
    /// </summary>
    private void OnGroupNameTextBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if ((sender as TextBox)?.DataContext is not PointGroupRow group)
        {
            return;
        }

        var uniqueGroupName = GetUniqueGroupName(group.GroupName, group, groupRows.IndexOf(group));
        // An ordinal comparison means a change in case or surrounding spaces, such as " red " to
        // "red", is also written back.
        if (!string.Equals(group.GroupName, uniqueGroupName, StringComparison.Ordinal))
        {
            group.GroupName = uniqueGroupName;
        }

        SyncLearnerGroupNamesFromMembers();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Trims the name, uses "Group n" for blanks, then adds 2, 3 and so on while another group has
    /// the same name ignoring case: with "Red" taken, "red" becomes "red 2", and with both taken,
    /// "red 3".
    /// </summary>
    private string GetUniqueGroupName(string? groupName, PointGroupRow currentGroup, int groupIndex)
    {
        var trimmedName = (groupName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            trimmedName = $"Group {Math.Max(1, groupIndex + 1)}";
        }

        var uniqueName = trimmedName;
        var suffix = 2;
        while (groupRows.Any(group => !ReferenceEquals(group, currentGroup)
                                      && string.Equals(group.GroupName?.Trim(), uniqueName, StringComparison.OrdinalIgnoreCase)))
        {
            uniqueName = $"{trimmedName} {suffix}";
            suffix++;
        }

        return uniqueName;
    }

    /// <summary>
    /// Offers 1 to the learner count, at most 20 and at least 1, and selects the current group
    /// count or 4, clamped to that range.
    /// </summary>
    private void UpdateGroupCountOptions()
    {
        var maximumGroupCount = Math.Max(1, Math.Min(learnerRows.Count, 20));
        PointGroupCountComboBox.ItemsSource = Enumerable.Range(1, maximumGroupCount).ToList();
        var defaultGroupCount = groupRows.Count > 0 ? groupRows.Count : Math.Clamp(DefaultGroupCount, 1, maximumGroupCount);
        PointGroupCountComboBox.SelectedItem = Math.Clamp(defaultGroupCount, 1, maximumGroupCount);
    }

    /// <summary>
    /// Rebuilds the stored groups, skipping groups with blank names. Member names are trimmed and
    /// matched ignoring case; names not in the class, or already placed in an earlier group, are
    /// skipped, so each learner ends up in at most one group.
    /// </summary>
    private void LoadStoredGroups(ClassPointClassStore? classStore)
    {
        var learnersByName = learnerRows.ToDictionary(row => row.Name, row => row, StringComparer.OrdinalIgnoreCase);
        if (classStore?.Groups is null || classStore.Groups.Count == 0)
        {
            return;
        }

        var assignedLearnerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var savedGroup in classStore.Groups.Where(group => !string.IsNullOrWhiteSpace(group.GroupName)))
        {
            var row = new PointGroupRow
            {
                GroupName = savedGroup.GroupName.Trim(),
                ColorHex = ResolveGroupColor(savedGroup.ColorHex, groupRows.Count),
                Points = savedGroup.Points,
                IsGroupEditingEnabled = !showGroupPointControls,
                PointInterval = groupPointInterval
            };

            foreach (var memberName in savedGroup.Members.Where(member => !string.IsNullOrWhiteSpace(member)))
            {
                if (!learnersByName.TryGetValue(memberName.Trim(), out var learner) || !assignedLearnerNames.Add(learner.Name))
                {
                    continue;
                }

                learner.GroupName = row.GroupName;
                row.AddMember(learner.Name);
            }

            row.PropertyChanged += OnGroupRowPropertyChanged;
            groupRows.Add(row);
        }

        SyncLearnerGroupNamesFromMembers();
    }

    /// <summary>
    /// Finds or creates the record for the current class and term, then replaces its learners, step
    /// sizes and groups with a fresh copy of the rows and passes the whole store to the save
    /// service. It runs after almost every change.
    /// </summary>
    private void SaveCurrentClassPoints()
    {
        if (string.IsNullOrWhiteSpace(currentClassName))
        {
            return;
        }

        var classStore = GetClassStore(currentClassName);
        if (classStore is null)
        {
            classStore = new ClassPointClassStore
            {
                ClassName = currentClassName,
                TermKey = currentTermKey
            };
            pointStore.Classes.Add(classStore);
        }

        classStore.ClassName = currentClassName;
        classStore.TermKey = currentTermKey;
        pointStore.LastSelectedTermKey = currentTermKey;
        classStore.Learners = learnerRows
            .Select(row => new ClassPointLearnerStore
            {
                StudentName = row.Name,
                Points = row.Points
            })
            .ToList();
        classStore.LearnerPointInterval = learnerPointInterval;
        classStore.GroupPointInterval = groupPointInterval;
        // Each save resets the group lock flag and lock PIN on this record.
        classStore.AreGroupAssignmentsLocked = false;
        classStore.GroupLockPin = string.Empty;
        classStore.Groups = groupRows
            .Select((group, index) => new ClassPointGroupStore
            {
                GroupName = group.GroupName,
                ColorHex = ResolveGroupColor(group.ColorHex, index),
                Points = group.Points,
                Members = group.Members.ToList()
            })
            .ToList();
        ClassPointSystemStoreService.SaveForCurrentUser(pointStore);
    }
}
