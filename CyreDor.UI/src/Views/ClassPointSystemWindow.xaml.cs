/*
 * Runs a WPF window that keeps points for each learner and each group of one class in one term,
 * and saves them in a per-user store. Picking a class or term calls LoadClassOption, which
 * rebuilds learnerRows and groupRows from the store while isLoadingClass is set, then writes the
 * cleaned state straight back. After that, PropertyChanged handlers on learner rows, group rows
 * and member choices call SaveCurrentClassPoints whenever points, group names, colors or members
 * change. The three guard flags stop those handlers from firing during bulk updates. Groups are
 * shown four per page, and the panel has two modes: awarding group points or building the groups.
 * A PIN prompt runs once the window is idle, resets ask for the PIN again, and a ranked top-ten
 * board can be built from this class or from every class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using AppMessageBox = CyreDor.Application.Services.AppMessageBox;

namespace CyreDor.UI.Views;

public partial class ClassPointSystemWindow
{
    /// <summary>
    /// One learner as a leaderboard candidate before ranking. Detail holds the group name in class
    /// scope and the class name in all-classes scope.
    /// </summary>
    private sealed record LeaderboardEntry(string Name, string Detail, int Points);

    /// <summary>
    /// Maximum number of rows the leaderboard shows. The tie footnote reads ranked[9] directly,
    /// which is the last shown row only while this value is 10.
    /// </summary>
    private const int LeaderboardSize = 10;
    /// <summary>
    /// Scope of the last leaderboard built. It drives the scope button styling and is passed to the
    /// presentation board.
    /// </summary>
    private bool isLeaderboardAllClasses;
    /// <summary>
    /// Ranked rows currently on the leaderboard. Copy and Present read from here, while the
    /// ItemsControl gets a separate copy.
    /// </summary>
    private readonly List<PointLeaderboardRow> leaderboardRows = [];
    /// <summary>
    /// Live learner rows for the loaded class and term, bound to LearnersItemsControl. The default
    /// view filters them with LearnerMatchesSearch, and each row stays hooked to
    /// OnLearnerPointChanged until the next load.
    /// </summary>
    private readonly ObservableCollection<PointLearnerRow> learnerRows = [];
    /// <summary>
    /// All groups in display order. A group's index here picks its fallback color and its default
    /// "Group n" name.
    /// </summary>
    private readonly ObservableCollection<PointGroupRow> groupRows = [];
    /// <summary>
    /// The slice of groupRows for the current page, at most GroupsPerPage items, rebuilt by
    /// RefreshVisibleGroupRows.
    /// </summary>
    private readonly ObservableCollection<PointGroupRow> visibleGroupRows = [];
    /// <summary>
    /// The only term keys kept. NormalizeTermKey maps any other value to DefaultTermKey.
    /// </summary>
    private static readonly IReadOnlyList<string> TermOptions = ["Term 1", "Term 2", "Term 3"];
    private const int DefaultGroupCount = 4;
    private const int GroupsPerPage = 4;
    /// <summary>
    /// The default intervals also serve as the lower clamp bound in the Normalize methods, so an
    /// interval is never below 1.
    /// </summary>
    private const int DefaultLearnerPointInterval = 1;
    private const int DefaultGroupPointInterval = 1;
    private const int MaxLearnerPointInterval = 999;
    private const int MaxGroupPointInterval = 999;
    private const string DefaultTermKey = "Term 1";
    /// <summary>
    /// Display names for the color swatches. Name i is paired with
    /// PresentationGroupPickerService.GetDefaultGroupColor(i) in RefreshGroupColorSettings.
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
    /// Used only to shuffle learners when groups are made automatically.
    /// </summary>
    private readonly Random random = new();
    /// <summary>
    /// Holds only the class options that have at least one student name, as filtered in the
    /// constructor.
    /// </summary>
    private readonly List<RandomPickerClassOption> classOptions;
    /// <summary>
    /// Loaded once in the constructor, changed in place, and saved whole by SaveCurrentClassPoints
    /// and the PIN setup.
    /// </summary>
    private readonly ClassPointSystemStore pointStore;
    /// <summary>
    /// Zero-based page of groups. RefreshVisibleGroupRows clamps it into range.
    /// </summary>
    private int currentGroupPageIndex;
    /// <summary>
    /// The key used to store the loaded class. It is "Point System" when no option is loaded, and
    /// empty only before the first load.
    /// </summary>
    private string currentClassName = string.Empty;
    private string currentTermKey = DefaultTermKey;
    private int learnerPointInterval = DefaultLearnerPointInterval;
    private int groupPointInterval = DefaultGroupPointInterval;
    /// <summary>
    /// True while the group panel is in Group Points mode; false in Make Groups mode, where names,
    /// members and counts can be edited.
    /// </summary>
    private bool showGroupPointControls = true;
    /// <summary>
    /// Set for the length of LoadClassOption so that handlers fired by the rebuild neither save nor
    /// react.
    /// </summary>
    private bool isLoadingClass;
    /// <summary>
    /// Set while a group award changes each member's points, so each learner change does not save
    /// on its own.
    /// </summary>
    private bool isApplyingGroupPointChange;
    /// <summary>
    /// Set while member choices are rebuilt, so clearing selections does not look like a user
    /// choice.
    /// </summary>
    private bool isUpdatingGroupMemberChoices;
    /// <summary>
    /// Makes the PIN prompt run only once, even if Loaded is raised again.
    /// </summary>
    private bool hasCheckedAccessPin;

    /// <summary>
    /// Both quick actions close the popup first, so it does not stay open over the leaderboard
    /// panel.
    /// </summary>
    private void OnQuickActionTopClassClick(object sender, RoutedEventArgs e)
    {
        QuickActionsPopup.IsOpen = false;
        ShowLeaderboard(false);
    }

    private void OnQuickActionTopAllClassesClick(object sender, RoutedEventArgs e)
    {
        QuickActionsPopup.IsOpen = false;
        ShowLeaderboard(true);
    }

    /// <summary>
    /// The scope buttons inside the panel rebuild the board for the other scope, using the same
    /// ranking.
    /// </summary>
    private void OnLeaderboardClassScopeClick(object sender, RoutedEventArgs e) => ShowLeaderboard(false);

    private void OnLeaderboardAllScopeClick(object sender, RoutedEventArgs e) => ShowLeaderboard(true);

    private void OnCloseLeaderboardClick(object sender, RoutedEventArgs e) =>
        LeaderboardPanel.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Builds the top 10 leaderboard for the class currently loaded in the
    /// point system, or for every class.
    /// </summary>
    private void ShowLeaderboard(bool allClasses)
    {
        // Stored so the scope buttons and the presentation board know which scope is showing.
        isLeaderboardAllClasses = allClasses;

        // Learners with zero or negative points are left out. Equal points are ordered by name and
        // then by detail, ignoring case, so ties are listed in a stable order.
        var ranked = (allClasses ? GetAllClassesLeaderboardEntries() : GetClassLeaderboardEntries())
            .Where(entry => entry.Points > 0)
            .OrderByDescending(entry => entry.Points)
            .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Detail, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        leaderboardRows.Clear();
        // Tied entries take the rank of the row above them, so ranks can skip. For example, points
        // 9, 7, 7, 5 get ranks 1, 2, 2, 4.
        for (var index = 0; index < ranked.Count && index < LeaderboardSize; index++)
        {
            var entry = ranked[index];
            var rank = index > 0 && ranked[index - 1].Points == entry.Points
                ? leaderboardRows[index - 1].Rank
                : index + 1;

            // The second argument is the medal place: the rank for ranks 1 to 3, and 0 otherwise.
            // Tied rows share a medal, so two learners ranked 3 both get 3.
            leaderboardRows.Add(new PointLeaderboardRow(
                rank,
                rank <= 3 ? rank : 0,
                entry.Name,
                entry.Detail,
                entry.Points));
        }

        // Passes a new list so the control receives a new reference each time the board is
        // rebuilt.
        LeaderboardItemsControl.ItemsSource = leaderboardRows.ToList();

        // Counts class options that have learners, not the classes that actually appear on the
        // board.
        var classesLoaded = classOptions.Count;
        LeaderboardTitleText.Text = allClasses ? "Top 10 - All Classes" : "Top 10 in Class";
        LeaderboardSubtitleText.Text = allClasses
            ? $"{classesLoaded} {(classesLoaded == 1 ? "class" : "classes")} handled | {currentTermKey}"
            : $"{currentClassName} | {currentTermKey}";

        var hasRows = leaderboardRows.Count > 0;
        LeaderboardScrollViewer.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        LeaderboardEmptyPanel.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
        LeaderboardEmptyText.Text = allClasses
            ? $"No learner has points yet in {currentTermKey}. Learners appear here once they earn points."
            : $"No learner in {currentClassName} has points yet in {currentTermKey}. Learners appear here once they earn points.";

        LeaderboardCopyButton.IsEnabled = hasRows;
        LeaderboardPresentButton.IsEnabled = hasRows;

        // Counts entries past the tenth that have the same points as the tenth, and is only
        // evaluated when there are more than ten. For example, if entries 11 and 12 tie entry 10
        // at 4 points, the footnote reads "2 more learners also have 4 points."
        var hiddenTieCount = ranked.Count > LeaderboardSize
            ? ranked.Skip(LeaderboardSize).Count(entry => entry.Points == ranked[9].Points)
            : 0;
        LeaderboardFootnoteText.Text = hiddenTieCount switch
        {
            0 => string.Empty,
            1 => $"1 more learner also has {FormatPoints(ranked[9].Points)}.",
            _ => $"{hiddenTieCount} more learners also have {FormatPoints(ranked[9].Points)}."
        };
        LeaderboardFootnoteText.Visibility = hiddenTieCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Restyles the scope buttons and scrolls back to the top before the panel is shown,
        // because a rebuilt board may be shorter than the old scroll position.
        ApplyLeaderboardScopeButtons();
        LeaderboardScrollViewer.ScrollToTop();
        LeaderboardPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Name + group for every learner in the class currently loaded in the
    /// point system. The group name doubles as the "per class" detail text.
    /// </summary>
    private List<LeaderboardEntry> GetClassLeaderboardEntries() =>
        learnerRows
            .Select(row => new LeaderboardEntry(row.Name, row.GroupName?.Trim() ?? string.Empty, row.Points))
            .ToList();

    /// <summary>
    /// Every learner in every class option. The loaded class uses its live
    /// rows; the other classes use their saved points for the current term.
    /// </summary>
    private List<LeaderboardEntry> GetAllClassesLeaderboardEntries()
    {
        // Learners of every class are collected unfiltered; ShowLeaderboard removes zero scores
        // and ranks them.
        var entries = new List<LeaderboardEntry>();

        foreach (var option in classOptions)
        {
            var className = option.ClassName ?? string.Empty;

            // The loaded class is matched ignoring case and read from its live rows, so points
            // that have not been saved yet still count.
            if (string.Equals(className, currentClassName, StringComparison.OrdinalIgnoreCase))
            {
                entries.AddRange(learnerRows.Select(row =>
                    new LeaderboardEntry(row.Name, className, row.Points)));
                continue;
            }

            // Other classes use saved points for currentTermKey only. Their names are cleaned the
            // same way LoadClassOption cleans them: blanks dropped, trimmed, duplicates merged
            // ignoring case. A name with no stored record scores 0.
            var storedPoints = GetStoredPoints(className);
            entries.AddRange(option.StudentNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name => new LeaderboardEntry(
                    name,
                    className,
                    storedPoints.TryGetValue(name, out var points) ? points : 0)));
        }

        return entries;
    }

    /// <summary>
    /// Exactly one scope button is styled as active at a time.
    /// </summary>
    private void ApplyLeaderboardScopeButtons()
    {
        SetScopeButtonState(LeaderboardClassScopeButton, isActive: !isLeaderboardAllClasses);
        SetScopeButtonState(LeaderboardAllScopeButton, isActive: isLeaderboardAllClasses);
    }

    /// <summary>
    /// The active style uses a resource reference, so the primary brush follows the palette
    /// resource. The inactive style clears the background and uses the theme text brush.
    /// </summary>
    private static void SetScopeButtonState(Button button, bool isActive)
    {
        if (isActive)
        {
            button.SetResourceReference(Control.BackgroundProperty, "PointPrimaryBrush");
            button.Foreground = System.Windows.Media.Brushes.White;
            return;
        }

        button.Background = System.Windows.Media.Brushes.Transparent;
        button.SetResourceReference(Control.ForegroundProperty, "PointTextBrush");
    }

    /// <summary>
    /// Copies the loaded top 10 (title, subtitle, ranks, names and points,
    /// plus the tie footnote) to the clipboard.
    /// </summary>
    private void OnCopyLeaderboardClick(object sender, RoutedEventArgs e)
    {
        // Nothing is copied when the board is empty; ShowLeaderboard also disables this button in
        // that case.
        if (leaderboardRows.Count == 0) return;

        var builder = new StringBuilder();
        builder.AppendLine(LeaderboardTitleText.Text);
        builder.AppendLine(LeaderboardSubtitleText.Text);
        builder.AppendLine();

        foreach (var row in leaderboardRows)
        {
            // The group or class detail appears in parentheses only when the row has one, for
            // example "2. Ann (Group 1) - 7 points".
            var detail = row.HasDetail ? $" ({row.Detail})" : string.Empty;
            builder.AppendLine($"{row.Rank}. {row.Name}{detail} - {FormatPoints(row.Points)}");
        }

        // The tie footnote is copied only while it is visible, so an empty footnote adds no blank
        // lines.
        if (LeaderboardFootnoteText.Visibility == Visibility.Visible)
        {
            builder.AppendLine();
            builder.AppendLine(LeaderboardFootnoteText.Text);
        }

        // TrimEnd removes the final line break added by AppendLine.
        Clipboard.SetText(builder.ToString().TrimEnd());
        AppMessageBox.Show("The top 10 list was copied to the clipboard.", "Top 10 Copied",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Opens the presentation board for the loaded top 10 over this window.
    /// </summary>
    private void OnPresentLeaderboardClick(object sender, RoutedEventArgs e)
    {
        if (leaderboardRows.Count == 0) return;

        // A hidden footnote is passed as an empty string rather than its stale text.
        var footnote = LeaderboardFootnoteText.Visibility == Visibility.Visible
            ? LeaderboardFootnoteText.Text
            : string.Empty;

        // The board gets a copy of the rows, so rebuilding this window's leaderboard later does
        // not change what it shows.
        var presentationBoard = new PointLeaderboardShowWindow(
            isLeaderboardAllClasses,
            LeaderboardSubtitleText.Text,
            leaderboardRows.ToList(),
            footnote)
        {
            Owner = this
        };
        presentationBoard.ShowDialog();
    }

    /// <summary>
    /// Formats points with a singular/plural "point(s)" suffix.
    /// </summary>
    private static string FormatPoints(int points) =>
        points.ToString("N0", CultureInfo.CurrentCulture) + " " + (points == 1 ? "point" : "points");

    /// <summary>
    /// Builds the window for the given class options and selects the preferred class, or the first
    /// one. Item sources are assigned before any selection is set. Sizing and the PIN check are
    /// deferred to the SourceInitialized and Loaded events.
    /// </summary>
    public ClassPointSystemWindow(IEnumerable<RandomPickerClassOption> classOptions, string? preferredClassName = null)
    {
        InitializeComponent();
        ClassroomPickerTheme.ApplyLightPalette(this, "PointSystemLightPalette");

        // Classes without student names are dropped, so every selectable option has at least one
        // learner.
        this.classOptions = classOptions.Where(option => option.StudentNames.Count > 0).ToList();
        pointStore = ClassPointSystemStoreService.LoadForCurrentUser();
        // Opens in the term used last. An unknown or missing saved term falls back to "Term 1".
        currentTermKey = NormalizeTermKey(pointStore.LastSelectedTermKey);
        LearnersItemsControl.ItemsSource = learnerRows;
        // The filter is installed once. RefreshLearnerSearchFilter re-runs it after searches,
        // sorts and group name changes.
        CollectionViewSource.GetDefaultView(learnerRows).Filter = LearnerMatchesSearch;
        GroupPointsItemsControl.ItemsSource = visibleGroupRows;
        TermSelectorComboBox.ItemsSource = TermOptions;
        // This selection equals currentTermKey, so OnTermSelectionChanged returns at its equality
        // check and neither saves nor reloads.
        TermSelectorComboBox.SelectedItem = currentTermKey;
        ClassSelectorComboBox.ItemsSource = this.classOptions;
        LearnerPointIntervalTextBox.Text = learnerPointInterval.ToString();
        GroupPointIntervalTextBox.Text = groupPointInterval.ToString();
        // Picks the option matching preferredClassName, using the matcher's own rules. When
        // nothing matches, the next step falls back to the first option.
        ClassSelectorComboBox.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(
            this.classOptions,
            preferredClassName);

        if (ClassSelectorComboBox.SelectedItem is null)
            ClassSelectorComboBox.SelectedIndex = this.classOptions.Count > 0 ? 0 : -1;

        // With no option selected at all, LoadClassOption(null) builds the empty "Point System"
        // view, so currentClassName and the labels are still set.
        if (ClassSelectorComboBox.SelectedItem is not RandomPickerClassOption)
            LoadClassOption(null);

        // Sizing happens when the window handle exists; the PIN check waits until the window has
        // loaded.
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

    private void OnPointSystemWindowLoaded(object sender, RoutedEventArgs e)
    {
        // The flag is set before the dispatch, so a second Loaded event cannot queue a second PIN
        // dialog.
        if (hasCheckedAccessPin) return;

        hasCheckedAccessPin = true;
        // Queued at ApplicationIdle, so the PIN dialog opens over a fully drawn window. If the
        // check fails, the window closes.
        Dispatcher.BeginInvoke(new Action(EnsurePointSystemAccessPinOrClose), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Fills the screen's work area, which leaves out the taskbar, instead of maximizing. The state
    /// is made Normal first because the bounds set below are the ones a normal window uses.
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

    private void EnsurePointSystemAccessPinOrClose()
    {
        if (!EnsurePointSystemAccessPin())
            Close();
    }

    /// <summary>
    /// Returns true only when the PIN dialog returns true. A valid saved four-digit PIN must be
    /// entered; otherwise (none, blank or malformed) the user must set a new PIN.
    /// </summary>
    private bool EnsurePointSystemAccessPin()
    {
        var savedPin = pointStore.AccessPin?.Trim() ?? string.Empty;
        if (IsFourDigitPin(savedPin))
        {
            var enterPinWindow = new PointSystemPinWindow(false, savedPin) { Owner = this };
            return enterPinWindow.ShowDialog() == true;
        }

        var setPinWindow = new PointSystemPinWindow(true) { Owner = this };
        if (setPinWindow.ShowDialog() != true) return false;

        // The new PIN is saved at once, so the next time the window opens it asks for this PIN
        // instead of setting one.
        pointStore.AccessPin = setPinWindow.Pin;
        ClassPointSystemStoreService.SaveForCurrentUser(pointStore);
        return true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Saves the live rows before closing, including when the failed PIN check closes the
        // window.
        SaveCurrentClassPoints();
        base.OnClosing(e);
    }

    /// <summary>
    /// Acts as a toggle only in Group Points mode. If the panel is open in Make Groups mode, the
    /// click switches it to point mode instead of closing it.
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
    /// Opens the panel in Make Groups mode. The first time, for a class with learners, it creates
    /// the default number of empty groups: for example, 3 learners give 3 groups, and 10 learners
    /// give 4.
    /// </summary>
    private void OnMakeGroupsButtonClick(object sender, RoutedEventArgs e)
    {
        OpenGroupPanel(showPointControls: false);

        if (learnerRows.Count == 0) return;

        if (groupRows.Count == 0)
        {
            // SelectDefaultGroupCount sets the combo box, and GetSelectedGroupCount reads it back,
            // so this order matters.
            SelectDefaultGroupCount();
            EnsureManualGroups(GetSelectedGroupCount());
            ResetGroupPageToFirst();
            SaveCurrentClassPoints();
        }

        RefreshGroupMemberChoices();
        RefreshGroupSummary();
    }

    /// <summary>
    /// Switches the shared panel between its two modes. The group count combo and the make buttons
    /// show only in Make Groups mode; the color settings and reset buttons show only in Group
    /// Points mode. Each row's flags, the page and the colors are re-applied.
    /// </summary>
    private void OpenGroupPanel(bool showPointControls)
    {
        showGroupPointControls = showPointControls;

        GroupPanelTitleText.Text = showPointControls ? "Group Points" : "Make Groups";
        var groupCreationVisibility = showPointControls ? Visibility.Collapsed : Visibility.Visible;
        PointGroupCountComboBox.Visibility = groupCreationVisibility;
        ManualMakeGroupsButton.Visibility = groupCreationVisibility;
        AutoMakeGroupsButton.Visibility = groupCreationVisibility;
        GroupPointSettingsButton.Visibility = showPointControls ? Visibility.Visible : Visibility.Collapsed;
        // Any open color popup is closed when the mode changes, so it never stays open in Make
        // Groups mode.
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

    private void OnGroupPointSettingsClick(object sender, RoutedEventArgs e)
    {
        // The swatches are rebuilt just before the popup opens, so they reflect colors and names
        // changed since the popup was last open.
        if (!GroupPointSettingsPopup.IsOpen)
        {
            RefreshGroupColorSettings();
        }

        GroupPointSettingsPopup.IsOpen = !GroupPointSettingsPopup.IsOpen;
    }

    /// <summary>
    /// Builds one block per group: a title and swatches for the eleven named default colors. A
    /// group whose color is not one of these also gets a "Current color" swatch. Hex values are
    /// compared ignoring case.
    /// </summary>
    private void RefreshGroupColorSettings()
    {
        GroupColorSettingsPanel.Children.Clear();
        // With no groups, only a hint is shown.
        if (groupRows.Count == 0)
        {
            GroupColorSettingsPanel.Children.Add(new TextBlock
            {
                Text = "Create groups to choose their colors.",
                Foreground = (System.Windows.Media.Brush)FindResource("PointMutedBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        var selectedBorder = (System.Windows.Media.Brush)FindResource("PointStrongTextBrush");
        var defaultBorder = (System.Windows.Media.Brush)FindResource("PointControlStrokeBrush");
        foreach (var group in groupRows)
        {
            // The group's position picks the default color used when its stored hex is missing or
            // invalid.
            var groupIndex = groupRows.IndexOf(group);
            var selectedColor = ResolveGroupColor(group.ColorHex, groupIndex);
            var groupSettings = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            groupSettings.Children.Add(new TextBlock
            {
                Text = group.GroupName,
                Foreground = selectedBorder,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            var swatches = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var colorOptions = Enumerable.Range(0, GroupColorNames.Count)
                .Select(index => (Name: GroupColorNames[index],
                    Color: PresentationGroupPickerService.GetDefaultGroupColor(index)))
                .ToList();
            if (!colorOptions.Any(option => string.Equals(option.Color, selectedColor, StringComparison.OrdinalIgnoreCase)))
                colorOptions.Add(("Current color", selectedColor));

            foreach (var (colorName, colorHex) in colorOptions)
            {
                var isSelected = string.Equals(colorHex, selectedColor, StringComparison.OrdinalIgnoreCase);

                var swatch = new Button
                {
                    Width = 27,
                    Height = 27,
                    Margin = new Thickness(0, 0, 5, 5),
                    Padding = new Thickness(0),
                    Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex)),
                    BorderBrush = isSelected ? selectedBorder : defaultBorder,
                    BorderThickness = new Thickness(isSelected ? 2.5 : 1),
                    Content = isSelected ? "✓" : string.Empty,
                    Foreground = PresentationGroupPickerService.ShouldUseDarkText(colorHex) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White,
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Tag = "ThemePolishOptOut",
                    CommandParameter = colorHex,
                    ToolTip = $"{group.GroupName}: {colorName} ({colorHex})"
                };
                System.Windows.Automation.AutomationProperties.SetName(swatch, $"Set {group.GroupName} color to {colorName}");
                // Each handler captures its own group, hex and swatch panel. Setting ColorHex
                // raises PropertyChanged, which OnGroupRowPropertyChanged saves, and only this
                // group's swatches are restyled.
                swatch.Click += delegate
                {
                    group.ColorHex = colorHex;
                    foreach (var option in swatches.Children.OfType<Button>())
                    {
                        var optionSelected = string.Equals(option.CommandParameter as string, colorHex, StringComparison.OrdinalIgnoreCase);
                        option.BorderBrush = optionSelected ? selectedBorder : defaultBorder;
                        option.BorderThickness = new Thickness(optionSelected ? 2.5 : 1);
                        option.Content = optionSelected ? "✓" : string.Empty;
                    }
                };
                swatches.Children.Add(swatch);
            }
            groupSettings.Children.Add(swatches);
            GroupColorSettingsPanel.Children.Add(groupSettings);
        }
    }

    /// <summary>
    /// Uses the stored hex in its normalized form when it is valid; otherwise uses the default
    /// color for this group's position.
    /// </summary>
    private static string ResolveGroupColor(string? colorHex, int groupIndex) =>
        PresentationGroupPickerService.TryNormalizeColorHex(colorHex, out var normalized)
            ? normalized
            : PresentationGroupPickerService.GetDefaultGroupColor(groupIndex);

    private void OnLearnerPointIntervalLostFocus(object sender, RoutedEventArgs e)
    {
        CommitLearnerPointInterval();
    }

    /// <summary>
    /// Enter commits immediately. Marking the key handled stops it from reaching other handlers.
    /// </summary>
    private void OnLearnerPointIntervalKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        CommitLearnerPointInterval();
        e.Handled = true;
    }

    /// <summary>
    /// Empty or unparsable text, including numbers too large for int, becomes 1. The value is then
    /// clamped to 1 to 999 and written back: "0" becomes 1, and "5000" becomes 999. Rows and the
    /// store are updated only when the value actually changes.
    /// </summary>
    private void CommitLearnerPointInterval()
    {
        var requestedInterval = int.TryParse(LearnerPointIntervalTextBox.Text.Trim(), out var parsedInterval)
            ? parsedInterval
            : DefaultLearnerPointInterval;
        requestedInterval = NormalizeLearnerPointInterval(requestedInterval);
        LearnerPointIntervalTextBox.Text = requestedInterval.ToString();

        if (learnerPointInterval == requestedInterval) return;

        learnerPointInterval = requestedInterval;
        ApplyLearnerPointInterval();
        // No save during a load, because LoadClassOption writes the textbox itself and saves once
        // at its end.
        if (!isLoadingClass) SaveCurrentClassPoints();
    }

    private void OnNumberOnlyPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typed text with any non-digit, including a minus sign, is rejected, so the interval
        // boxes can never hold a negative value.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// Rejects pasted data that is not text, and text containing any non-digit character, including
    /// spaces.
    /// </summary>
    private void OnNumberOnlyPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var text = e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        if (text.Any(character => !char.IsDigit(character))) e.CancelCommand();
    }

    private void OnGroupPointIntervalLostFocus(object sender, RoutedEventArgs e)
    {
        CommitGroupPointInterval();
    }

    private void OnGroupPointIntervalKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        CommitGroupPointInterval();
        e.Handled = true;
    }

    private void CommitGroupPointInterval()
    {
        var requestedInterval = int.TryParse(GroupPointIntervalTextBox.Text.Trim(), out var parsedInterval)
            ? parsedInterval
            : DefaultGroupPointInterval;
        requestedInterval = NormalizeGroupPointInterval(requestedInterval);
        GroupPointIntervalTextBox.Text = requestedInterval.ToString();

        if (groupPointInterval == requestedInterval) return;

        groupPointInterval = requestedInterval;
        ApplyGroupPointInterval();
        if (!isLoadingClass) SaveCurrentClassPoints();
    }

    private void OnPreviousGroupPageClick(object sender, RoutedEventArgs e)
    {
        // The paging buttons are also disabled at the ends; these checks keep the index in range
        // regardless.
        if (currentGroupPageIndex <= 0) return;

        currentGroupPageIndex--;
        RefreshVisibleGroupRows();
    }

    private void OnNextGroupPageClick(object sender, RoutedEventArgs e)
    {
        if (currentGroupPageIndex >= GetGroupPageCount() - 1) return;

        currentGroupPageIndex++;
        RefreshVisibleGroupRows();
    }

    private void OnGroupPointsPanelMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Keeps clicks on the panel from starting a window drag.
        e.Handled = true;
    }

    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drags only on a pressed left button, never while maximized, and never when the press
        // began on a control that handles clicks itself.
        if (e.ButtonState != MouseButtonState.Pressed
            || WindowState == WindowState.Maximized
            || IsInteractiveDragSource(e.OriginalSource)) return;

        DragMove();
    }

    /// <summary>
    /// Walks up from the clicked element through its visual parents. Any button, combo box, scroll
    /// bar or text box along the way counts as an interactive source.
    /// </summary>
    private static bool IsInteractiveDragSource(object source)
    {
        for (var current = source as System.Windows.DependencyObject;
             current is not null;
             current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.ComboBox
                or System.Windows.Controls.Primitives.ScrollBar
                or System.Windows.Controls.TextBox)
                return true;
        }

        return false;
    }

    private void OnClassSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection that is not a class option, such as a cleared selection, loads the empty
        // "Point System" view.
        LoadClassOption(ClassSelectorComboBox.SelectedItem as RandomPickerClassOption);
    }

    private void OnTermSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedTerm = NormalizeTermKey(TermSelectorComboBox.SelectedItem as string);
        // Re-selecting the current term does nothing. Otherwise the old term is saved under its
        // own key before the switch, and then the same class is reloaded for the new term.
        if (string.Equals(selectedTerm, currentTermKey, StringComparison.OrdinalIgnoreCase)) return;

        SaveCurrentClassPoints();
        currentTermKey = selectedTerm;
        pointStore.LastSelectedTermKey = currentTermKey;
        LoadClassOption(ClassSelectorComboBox.SelectedItem as RandomPickerClassOption);
    }

    /// <summary>
    /// Rebuilds the whole view for a class in currentTermKey. Names are cleaned and sorted, points
    /// and intervals come from the stored entry for this class and term, stored groups are
    /// restored, and everything ends with a save. That save replaces the stored learner list, so
    /// points for names no longer in the option are dropped.
    /// </summary>
    private void LoadClassOption(RandomPickerClassOption? option)
    {
        isLoadingClass = true;

        // Old rows are unhooked first, so rows left over from the previous class can no longer
        // trigger saves.
        foreach (var learner in learnerRows)
        {
            learner.PropertyChanged -= OnLearnerPointChanged;
        }

        // Group handlers are removed before the collections are cleared, for the same reason.
        DetachGroupRows();
        learnerRows.Clear();
        groupRows.Clear();

        currentClassName = option?.ClassName ?? "Point System";
        ClassLabelText.Text = $"{currentClassName} | {currentTermKey}";
        // The search box is cleared, so every learner of the new class is visible.
        SearchLearnersTextBox.Text = string.Empty;

        // Blank names are dropped, the rest are trimmed, duplicates are merged ignoring case, and
        // the result is sorted by name. With a null option the list is empty.
        var studentNames = option?.StudentNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList()
            ?? [];

        var storedPoints = GetStoredPoints(currentClassName);
        var classStore = GetClassStore(currentClassName);
        // Stored intervals are clamped to 1 to 999 in case the store holds values outside that
        // range.
        learnerPointInterval = NormalizeLearnerPointInterval(classStore?.LearnerPointInterval ?? DefaultLearnerPointInterval);
        groupPointInterval = NormalizeGroupPointInterval(classStore?.GroupPointInterval ?? DefaultGroupPointInterval);
        LearnerPointIntervalTextBox.Text = learnerPointInterval.ToString();
        GroupPointIntervalTextBox.Text = groupPointInterval.ToString();

        for (var index = 0; index < studentNames.Count; index++)
        {
            var studentName = studentNames[index];
            var row = new PointLearnerRow
            {
                Number = index + 1,
                Name = studentName,
                IsFemale = option is not null && option.TryGetStudentIsFemale(studentName, out var isFemale)
                    ? isFemale
                    : null,
                Points = storedPoints.TryGetValue(studentName, out var points) ? points : 0,
                PointInterval = learnerPointInterval
            };
            row.PropertyChanged += OnLearnerPointChanged;
            learnerRows.Add(row);
        }

        // Groups must be restored after the learner rows exist, because stored members are matched
        // against them by name.
        LoadStoredGroups(classStore);
        // The count options depend on the number of learners and groups, so they are set after
        // both are loaded.
        UpdateGroupCountOptions();
        ApplyLearnerPointInterval();
        ApplyGroupPointControlsVisibility();
        ApplyGroupEditingState();
        ApplyGroupPointInterval();
        ResetGroupPageToFirst();
        RefreshGroupMemberChoices();
        // The flag covers only the rebuild. The summary refresh and the final save below run in
        // full.
        isLoadingClass = false;
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Matches the class name ignoring case, and matches a stored term only after it is normalized,
    /// so an entry with an unknown term counts as "Term 1". The first match wins.
    /// </summary>
    private ClassPointClassStore? GetClassStore(string className) =>
        pointStore.Classes.FirstOrDefault(candidate =>
            string.Equals(candidate.ClassName, className, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeTermKey(candidate.TermKey), currentTermKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps trimmed names to points, ignoring case. When two records share a name, the last one
    /// wins: "Ann" 3 followed by "ann " 5 gives Ann 5. With no stored entry the result is empty,
    /// and every learner starts at 0.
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

    private void OnLearnerPointChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Points changes are saved. Changes to the row's group name, number or interval are
        // not saved from here.
        if (isLoadingClass || isApplyingGroupPointChange || e.PropertyName != nameof(PointLearnerRow.Points)) return;
        SaveCurrentClassPoints();
    }

    private void OnGroupRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (isLoadingClass) return;

        // A group points change updates the summary total and is saved.
        if (e.PropertyName == nameof(PointGroupRow.Points))
        {
            RefreshGroupSummary();
            SaveCurrentClassPoints();
        }
        else if (e.PropertyName == nameof(PointGroupRow.GroupName))
        {
            // After a rename, every member's GroupName is rebuilt from the member lists. The color
            // popup is rebuilt only when it is open, so its titles stay current.
            SyncLearnerGroupNamesFromMembers();
            SaveCurrentClassPoints();
            if (GroupPointSettingsPopup.IsOpen) RefreshGroupColorSettings();
        }
        else if (e.PropertyName == nameof(PointGroupRow.ColorHex))
        {
            SaveCurrentClassPoints();
        }
    }

    private void OnAddPointClick(object sender, RoutedEventArgs e)
    {
        var row = GetButtonData<PointLearnerRow>(sender);
        // There is no lower bound, so repeated subtraction can take a learner below zero. The
        // Points setter triggers the save through OnLearnerPointChanged.
        if (row is not null) row.Points += learnerPointInterval;
    }

    private void OnSubtractPointClick(object sender, RoutedEventArgs e)
    {
        var row = GetButtonData<PointLearnerRow>(sender);
        if (row is not null) row.Points -= learnerPointInterval;
    }

    /// <summary>
    /// Checks the text as it would look after the keystroke replaces the selection. For example,
    /// "12" with the caret at the end plus "a" gives "12a", which is rejected. Selecting all of
    /// "12" and typing "-" gives "-", which is allowed as a number still being typed.
    /// </summary>
    private void OnLearnerPointsPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            e.Handled = true;
            return;
        }

        var proposedText = BuildProposedText(textBox, e.Text);
        e.Handled = !IsValidLearnerPointsText(proposedText);
    }

    private void OnLearnerPointsPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Paste uses the same check as typing. A paste that is not text, or that would make the
        // box invalid, is cancelled.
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
        // Selecting all on focus means the first keystroke replaces the old total.
        if (sender is TextBox textBox) textBox.SelectAll();
    }

    private void OnLearnerPointsLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitLearnerPointsTextBox(sender as TextBox);
    }

    private void OnLearnerPointsKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        // Enter commits and selects all again, so another number can be typed straight away.
        // Escape throws the edit away.
        if (e.Key == Key.Enter)
        {
            CommitLearnerPointsTextBox(textBox);
            textBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Escape) return;

        RestoreLearnerPointsTextBox(textBox);
        textBox.SelectAll();
        e.Handled = true;
    }

    /// <summary>
    /// Valid text sets the row's points and saves through the Points handler. Text that is empty, a
    /// lone "-", or out of range leaves the points unchanged. Either way the box is rewritten from
    /// the row.
    /// </summary>
    private static void CommitLearnerPointsTextBox(TextBox? textBox)
    {
        if (textBox?.DataContext is not PointLearnerRow learner) return;

        if (int.TryParse((textBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var points))
        {
            learner.Points = points;
        }

        RestoreLearnerPointsTextBox(textBox);
    }

    /// <summary>
    /// Rewrites the box from the row's points in invariant format, without group separators.
    /// </summary>
    private static void RestoreLearnerPointsTextBox(TextBox textBox)
    {
        if (textBox.DataContext is PointLearnerRow learner)
        {
            textBox.Text = learner.Points.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Replaces the selected range with the input. For example, "150" with selection start 1 and
    /// length 1, plus input "9", gives "190".
    /// </summary>
    private static string BuildProposedText(TextBox textBox, string input)
    {
        var text = textBox.Text ?? string.Empty;
        return text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, input ?? string.Empty);
    }

    /// <summary>
    /// Empty text and a lone "-" are accepted as numbers still being typed. NumberStyles.Integer
    /// also allows surrounding spaces and a leading "+" or "-". Values outside int range fail.
    /// </summary>
    private static bool IsValidLearnerPointsText(string text)
    {
        var trimmedText = (text ?? string.Empty).Trim();
        return trimmedText.Length == 0 || trimmedText == "-"
            || int.TryParse(trimmedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
    }

    private void OnLearnerSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The sort and quick action popups close while typing, so they do not cover the filtered
        // list.
        SortLearnersPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        RefreshLearnerSearchFilter();
    }

    private void RefreshLearnerSearchFilter()
    {
        CollectionViewSource.GetDefaultView(learnerRows).Refresh();
    }

    /// <summary>
    /// A blank search matches every learner. Otherwise the text is matched against the learner's
    /// name or group name, ignoring case under the current culture. The null checks cover the
    /// filter running before the search box exists.
    /// </summary>
    private bool LearnerMatchesSearch(object item)
    {
        if (item is not PointLearnerRow learner) return false;

        var searchText = SearchLearnersTextBox?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(searchText)) return true;

        return learner.Name.Contains(searchText, StringComparison.CurrentCultureIgnoreCase)
            || learner.GroupName.Contains(searchText, StringComparison.CurrentCultureIgnoreCase);
    }

    private void OnQuickActionsClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        var shouldOpen = !QuickActionsPopup.IsOpen;
        QuickActionsPopup.IsOpen = shouldOpen;
        // Opening the menu also hides the interval settings panel, so it always starts closed.
        if (shouldOpen) LearnerPointSettingsPanel.Visibility = Visibility.Collapsed;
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
    /// Toggles the interval panel. When it is shown, the box is refilled from the current interval,
    /// dropping any uncommitted text, and focused with its text selected.
    /// </summary>
    private void OnQuickActionSettingsClick(object sender, RoutedEventArgs e)
    {
        LearnerPointSettingsPanel.Visibility = LearnerPointSettingsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (LearnerPointSettingsPanel.Visibility != Visibility.Visible) return;
        LearnerPointIntervalTextBox.Text = learnerPointInterval.ToString();
        LearnerPointIntervalTextBox.Focus();
        LearnerPointIntervalTextBox.SelectAll();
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
        // ApplyLearnerOrder renumbers the rows, so the order chosen here becomes the slideshow
        // order.
        ApplyLearnerOrder(learnerRows.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    private void OnSortLearnersByGroupClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        // Maps each trimmed group name to the position of its first group, ignoring case, so
        // learners can follow the order of the group panel.
        var groupOrder = groupRows
            .Select((group, index) => new { GroupName = group.GroupName.Trim(), Index = index })
            .Where(group => !string.IsNullOrWhiteSpace(group.GroupName))
            .GroupBy(group => group.GroupName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.OrdinalIgnoreCase);
        // Learners with a group come first, ordered by their group's panel position. Group names
        // missing from the map go after those, then the rest are ordered by group name and learner
        // name. Learners without a group come last.
        ApplyLearnerOrder(learnerRows
            .OrderBy(row => string.IsNullOrWhiteSpace(row.GroupName) ? 1 : 0)
            .ThenBy(row => groupOrder.TryGetValue(row.GroupName.Trim(), out var index) ? index : int.MaxValue)
            .ThenBy(row => row.GroupName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    private void OnSortLearnersByMaleClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        // Learners marked not female come first, then female, then unknown, each ordered by name.
        // The female sort below swaps the first two.
        ApplyLearnerOrder(learnerRows
            .OrderBy(row => row.IsFemale == false ? 0 : row.IsFemale == true ? 1 : 2)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    private void OnSortLearnersByFemaleClick(object sender, RoutedEventArgs e)
    {
        SortLearnersPopup.IsOpen = false;
        ApplyLearnerOrder(learnerRows
            .OrderBy(row => row.IsFemale == true ? 0 : row.IsFemale == false ? 1 : 2)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    private void ApplyLearnerOrder(IEnumerable<PointLearnerRow> orderedRows)
    {
        // The rows are copied to a list before the Clear, because orderedRows is a lazy query over
        // learnerRows.
        var orderedLearners = orderedRows.ToList();
        learnerRows.Clear();

        for (var index = 0; index < orderedLearners.Count; index++)
        {
            // Number follows the new order, starting at 1. The slideshow orders learners by
            // Number.
            orderedLearners[index].Number = index + 1;
            learnerRows.Add(orderedLearners[index]);
        }

        RefreshLearnerSearchFilter();
    }

    /// <summary>
    /// Resizes the groups to the selected count in Make Groups mode and empties every member list,
    /// so all learners become unassigned.
    /// </summary>
    private void OnManualMakeGroupsClick(object sender, RoutedEventArgs e)
    {
        OpenGroupPanel(showPointControls: false);
        if (learnerRows.Count == 0) return;

        EnsureManualGroups(GetSelectedGroupCount());
        ResetGroupPageToFirst();
        RefreshGroupMemberChoices();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Rebuilds the groups and deals shuffled learners into them in turn, so sizes differ by at
    /// most one: 10 learners in 3 groups gives 4, 3 and 3. Old names and colors are kept by
    /// position, and old points are kept by group name.
    /// </summary>
    private void OnAutoMakeGroupsClick(object sender, RoutedEventArgs e)
    {
        if (learnerRows.Count == 0) return;

        var groupCount = GetSelectedGroupCount();
        // Taken before the rows are cleared, so a group that keeps its name also keeps its points.
        var oldPointsByGroupName = groupRows.ToDictionary(
            group => group.GroupName,
            group => group.Points,
            StringComparer.OrdinalIgnoreCase);
        var oldGroupNames = groupRows.Select(group => group.GroupName).ToList();
        var oldGroupColors = groupRows.Select(group => group.ColorHex).ToList();

        DetachGroupRows();
        groupRows.Clear();
        foreach (var learner in learnerRows)
        {
            learner.GroupName = string.Empty;
        }
        // Ordering by random keys shuffles the learners.
        var shuffledLearners = learnerRows.OrderBy(_ => random.Next()).ToList();

        for (var index = 0; index < groupCount; index++)
        {
            // A blank old name, or a position past the old groups, gets "Group n", numbered from
            // 1.
            var groupName = index < oldGroupNames.Count && !string.IsNullOrWhiteSpace(oldGroupNames[index])
                ? oldGroupNames[index].Trim()
                : $"Group {index + 1}";

            var group = new PointGroupRow
            {
                GroupName = groupName,
                ColorHex = ResolveGroupColor(index < oldGroupColors.Count
                    ? oldGroupColors[index]
                    : null, index),
                Points = oldPointsByGroupName.TryGetValue(groupName, out var points) ? points : 0,
                IsPointControlsVisible = showGroupPointControls,
                IsMemberEditingVisible = !showGroupPointControls,
                IsGroupEditingEnabled = !showGroupPointControls,
                PointInterval = groupPointInterval
            };
            group.PropertyChanged += OnGroupRowPropertyChanged;
            groupRows.Add(group);
        }

        for (var index = 0; index < shuffledLearners.Count; index++)
        {
            var group = groupRows[index % groupRows.Count];
            var learner = shuffledLearners[index];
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
    /// Uses the combo box value when it holds one; otherwise uses the smaller of the learner count
    /// and 4. The result is clamped to 1 to the learner count, so no group can start without a
    /// possible member: 3 learners with 5 selected gives 3.
    /// </summary>
    private int GetSelectedGroupCount()
    {
        var requestedCount = PointGroupCountComboBox.SelectedItem is int selectedCount
            ? selectedCount
            : Math.Max(1, Math.Min(learnerRows.Count, GroupsPerPage));
        return Math.Clamp(requestedCount, 1, Math.Max(1, learnerRows.Count));
    }

    private void SelectDefaultGroupCount()
    {
        // The default is 4, lowered to the learner count. The cap of 20 matches the list built by
        // UpdateGroupCountOptions.
        var maximumGroups = Math.Max(1, Math.Min(learnerRows.Count, 20));
        PointGroupCountComboBox.SelectedItem = Math.Clamp(DefaultGroupCount, 1, maximumGroups);
    }

    /// <summary>
    /// Point buttons show only in Group Points mode; member editing shows only in Make Groups mode.
    /// </summary>
    private void ApplyGroupPointControlsVisibility()
    {
        foreach (var group in groupRows)
        {
            group.IsPointControlsVisible = showGroupPointControls;
            group.IsMemberEditingVisible = !showGroupPointControls;
        }
    }

    private void ApplyGroupEditingState()
    {
        // Group counts, names and members can be edited only in Make Groups mode.
        var editingAllowed = !showGroupPointControls;
        PointGroupCountComboBox.IsEnabled = editingAllowed;
        ManualMakeGroupsButton.IsEnabled = editingAllowed;
        AutoMakeGroupsButton.IsEnabled = editingAllowed;

        foreach (var group in groupRows)
        {
            group.IsGroupEditingEnabled = editingAllowed;
        }
    }

    private static bool IsFourDigitPin(string pin) => pin.Length == 4 && pin.All(char.IsDigit);

    /// <summary>
    /// Matches a trimmed key to a term option ignoring case, and returns the option's own spelling:
    /// " term 2 " gives "Term 2". Null or unknown keys give "Term 1".
    /// </summary>
    private static string NormalizeTermKey(string? termKey) =>
        TermOptions.FirstOrDefault(option =>
            string.Equals(option, termKey?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? DefaultTermKey;

    private static int NormalizeLearnerPointInterval(int interval) =>
        Math.Clamp(interval, DefaultLearnerPointInterval, MaxLearnerPointInterval);

    private static int NormalizeGroupPointInterval(int interval) =>
        Math.Clamp(interval, DefaultGroupPointInterval, MaxGroupPointInterval);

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
    /// Pages are the group count divided by 4, rounded up, with at least one: 9 groups give 3
    /// pages, and 0 groups give 1.
    /// </summary>
    private int GetGroupPageCount() => Math.Max(1, (int)Math.Ceiling(groupRows.Count / (double)GroupsPerPage));

    private void ResetGroupPageToFirst()
    {
        currentGroupPageIndex = 0;
        RefreshVisibleGroupRows();
    }

    private void RefreshVisibleGroupRows()
    {
        var pageCount = GetGroupPageCount();
        // The page index is clamped first, so a smaller group count cannot leave it past the last
        // page.
        currentGroupPageIndex = Math.Clamp(currentGroupPageIndex, 0, pageCount - 1);

        visibleGroupRows.Clear();
        // With 9 groups, page index 2 shows only the ninth group.
        foreach (var group in groupRows.Skip(currentGroupPageIndex * GroupsPerPage).Take(GroupsPerPage))
        {
            visibleGroupRows.Add(group);
        }

        // The pager shows only when there are more than four groups.
        var showPaging = groupRows.Count > GroupsPerPage;
        GroupPaginationPanel.Visibility = showPaging ? Visibility.Visible : Visibility.Collapsed;
        GroupPageText.Text = $"{currentGroupPageIndex + 1} of {pageCount}";
        PreviousGroupPageButton.IsEnabled = showPaging && currentGroupPageIndex > 0;
        NextGroupPageButton.IsEnabled = showPaging && currentGroupPageIndex < pageCount - 1;
    }

    /// <summary>
    /// Keeps existing groups by position, with their names, colors and points, drops groups beyond
    /// the count, and adds "Group n" rows as needed. Every member list is emptied. Handlers are
    /// removed first and added back only after each row's properties are set, so these edits do not
    /// save one by one.
    /// </summary>
    private void EnsureManualGroups(int groupCount)
    {
        var existingGroups = groupRows.ToList();
        DetachGroupRows();
        groupRows.Clear();

        for (var index = 0; index < groupCount; index++)
        {
            var group = index < existingGroups.Count ? existingGroups[index] : new PointGroupRow { GroupName = $"Group {index + 1}" };
            // A name is made unique only against the groups already re-added, which are the
            // earlier positions.
            group.GroupName = GetUniqueGroupName(group.GroupName, group, index);
            group.ColorHex = ResolveGroupColor(group.ColorHex, index);
            group.ClearMembers();
            group.SelectedMemberChoice = null;
            group.IsPointControlsVisible = showGroupPointControls;
            group.IsMemberEditingVisible = !showGroupPointControls;
            group.IsGroupEditingEnabled = !showGroupPointControls;
            group.PointInterval = groupPointInterval;
            group.PropertyChanged += OnGroupRowPropertyChanged;
            groupRows.Add(group);
        }

        // Every member list is now empty, so this clears every learner's group name.
        SyncLearnerGroupNamesFromMembers();
    }

    private void OnAddGroupPointClick(object sender, RoutedEventArgs e)
    {
        if (GetButtonData<PointGroupRow>(sender) is { } group) ApplyGroupPointChange(group, groupPointInterval);
    }

    private void OnSubtractGroupPointClick(object sender, RoutedEventArgs e)
    {
        if (GetButtonData<PointGroupRow>(sender) is { } group) ApplyGroupPointChange(group, -groupPointInterval);
    }

    /// <summary>
    /// Adds the change to each member's personal total and to the group's
    /// own total.
    /// </summary>
    private void ApplyGroupPointChange(PointGroupRow group, int pointChange)
    {
        // The interval is at least 1, so a zero change does not come from the buttons; it is
        // ignored here in any case.
        if (pointChange == 0) return;

        // Learner names are unique ignoring case after LoadClassOption, so this lookup has one row
        // per name. Members with no matching learner are skipped.
        var learnersByName = learnerRows.ToDictionary(
            learner => learner.Name,
            learner => learner,
            StringComparer.OrdinalIgnoreCase);

        // Skip per-learner saves; the group point change below saves once.
        isApplyingGroupPointChange = true;
        try
        {
            foreach (var memberName in group.Members)
            {
                if (learnersByName.TryGetValue(memberName, out var learner))
                    learner.Points += pointChange;
            }
        }
        finally
        {
            isApplyingGroupPointChange = false;
        }

        // Example: with an interval of 2 and three members, each member gains 2, and the group
        // also gains 2, not 6. This change raises OnGroupRowPropertyChanged, which refreshes the
        // total and saves once.
        group.Points += pointChange;
    }

    /// <summary>
    /// Reads the row from the button's CommandParameter, or from its Tag if that does not hold one.
    /// Returns null when the sender is not a button or neither property holds a T.
    /// </summary>
    private static T? GetButtonData<T>(object sender) where T : class
    {
        if (sender is not Button button) return null;
        return button.CommandParameter as T ?? button.Tag as T;
    }

    private void OnAddGroupMemberClick(object sender, RoutedEventArgs e)
    {
        // The target group comes from the button's Tag, and the learner from that group's selected
        // choice. Nothing happens when either is missing.
        var group = (sender as Button)?.Tag as PointGroupRow;
        var learner = group?.SelectedMemberChoice?.Learner;
        if (group is null || learner is null) return;

        // AssignLearnerToGroup also removes the learner from any group they were in, so a learner
        // is in at most one group.
        AssignLearnerToGroup(learner, group);
        group.SelectedMemberChoice = null;
        RefreshGroupMemberChoices();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    private void OnRemoveGroupMemberClick(object sender, RoutedEventArgs e)
    {
        var memberName = (sender as Button)?.Tag as string;
        if (string.IsNullOrWhiteSpace(memberName)) return;

        // Only the first group holding the name loses it, which is enough while every learner
        // belongs to at most one group.
        foreach (var group in groupRows)
        {
            if (!group.HasMember(memberName)) continue;
            group.RemoveMember(memberName);
            break;
        }

        var learner = learnerRows.FirstOrDefault(row => string.Equals(row.Name, memberName, StringComparison.OrdinalIgnoreCase));
        if (learner is not null) learner.GroupName = string.Empty;

        RefreshGroupMemberChoices();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    private void OnResetGroupPointsClick(object sender, RoutedEventArgs e)
    {
        // Needs at least one group and a confirmed PIN. Each zeroed group saves through its
        // PropertyChanged handler, and the final save runs once more.
        if (groupRows.Count == 0
            || !ConfirmPointSystemPinForReset("Reset Group Points", "Enter your 4-digit PIN to reset all group points for this class and term to zero."))
            return;

        foreach (var group in groupRows)
        {
            group.Points = 0;
        }

        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    private void OnResetAllClick(object sender, RoutedEventArgs e)
    {
        // Only learner points are zeroed; group totals stay. Each change saves through
        // OnLearnerPointChanged before the final save.
        if (learnerRows.Count == 0
            || !ConfirmPointSystemPinForReset("Reset Points", "Enter your 4-digit PIN to reset all learner points for this class and term to zero."))
            return;

        foreach (var learner in learnerRows)
        {
            learner.Points = 0;
        }

        SaveCurrentClassPoints();
    }

    private bool ConfirmPointSystemPinForReset(string title, string subtitle)
    {
        // Without a valid saved PIN, the reset goes through the set-PIN flow instead, and setting
        // a PIN counts as confirmation.
        var savedPin = pointStore.AccessPin?.Trim() ?? string.Empty;
        if (!IsFourDigitPin(savedPin))
            return EnsurePointSystemAccessPin();

        var confirmationWindow = new PointSystemPinWindow(false, savedPin, title, subtitle, "Reset")
        {
            Owner = this
        };
        return confirmationWindow.ShowDialog() == true;
    }

    private void OnCopySummaryClick(object sender, RoutedEventArgs e)
    {
        if (learnerRows.Count == 0) return;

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

        // Incomplete task titles come from the task tracker store for this class and term, matched
        // to the current learner names.
        var taskStore = TaskTrackerStoreService.LoadForCurrentUser();
        var incompleteTasksByStudent = TaskTrackerStoreService.BuildIncompleteTaskTitlesByStudent(
            taskStore,
            currentClassName,
            learnerRows.Select(row => row.Name),
            currentTermKey);

        // Slides follow the on-screen numbering. Learners with no entry get an empty task list.
        var learners = learnerRows
            .OrderBy(row => row.Number)
            .Select(row => new PointSlideItem(
                row.Name,
                row.Points,
                incompleteTasksByStudent.TryGetValue(row.Name, out var incompleteTasks)
                    ? incompleteTasks
                    : Array.Empty<string>()))
            .ToList();

        var slideshow = new ClassPointSlideshowWindow(currentClassName, learners)
        {
            Owner = this
        };
        slideshow.ShowDialog();
    }

    /// <summary>
    /// Writes the class name and the learner point total, then groups by points (highest first)
    /// with their member counts, then learners by points (highest first). Ties are ordered by name,
    /// ignoring case.
    /// </summary>
    private string BuildSummaryText()
    {
        var builder = new StringBuilder();
        builder.AppendLine(currentClassName);
        builder.AppendLine($"Total points: {learnerRows.Sum(row => row.Points)}");
        builder.AppendLine();

        if (groupRows.Count > 0)
        {
            builder.AppendLine("Group Points:");
            foreach (var group in groupRows.OrderByDescending(group => group.Points).ThenBy(group => group.GroupName, StringComparer.CurrentCultureIgnoreCase))
            {
                builder.AppendLine($"{group.GroupName}: {group.Points} ({group.MemberCountText})");
            }
            builder.AppendLine();
        }

        foreach (var learner in learnerRows.OrderByDescending(row => row.Points).ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            builder.AppendLine($"{learner.Name}: {learner.Points}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The text depends on the mode. In point mode it shows the group count and the sum of group
    /// points, for example "3 groups - 12 group points".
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
    /// Gives each group one choice per learner who is in no group, so a learner who joins any group
    /// disappears from every list. For example, with 5 learners and 2 assigned, each group offers 3
    /// choices. Old choices are unhooked before they are cleared.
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
                foreach (var existingChoice in group.MemberChoices)
                {
                    existingChoice.PropertyChanged -= OnGroupMemberChoicePropertyChanged;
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

    private void OnGroupMemberChoicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only user changes to IsSelected count. Changes made while choices are rebuilt or a class
        // loads are ignored.
        if (isUpdatingGroupMemberChoices || isLoadingClass || e.PropertyName != nameof(PointGroupMemberChoice.IsSelected)
            || sender is not PointGroupMemberChoice choice)
            return;

        // A checked choice assigns the learner. An unchecked one removes the learner only if they
        // are still a member of that group.
        if (choice.IsSelected)
        {
            AssignLearnerToGroup(choice.Learner, choice.Group);
        }
        else if (choice.Group.HasMember(choice.Learner.Name))
        {
            choice.Group.RemoveMember(choice.Learner.Name);
            choice.Learner.GroupName = string.Empty;
        }

        // The choices are rebuilt after every change, so the lists never offer a learner who
        // already has a group.
        RefreshGroupMemberChoices();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// First makes the target's name unique, so a blank name becomes "Group n". Then the learner is
    /// removed from every group, including the target, before being added to it, so they end up in
    /// exactly one group.
    /// </summary>
    private void AssignLearnerToGroup(PointLearnerRow learner, PointGroupRow targetGroup)
    {
        targetGroup.GroupName = GetUniqueGroupName(
            targetGroup.GroupName,
            targetGroup,
            groupRows.IndexOf(targetGroup));

        foreach (var group in groupRows)
        {
            group.RemoveMember(learner.Name);
        }

        targetGroup.AddMember(learner.Name);
        learner.GroupName = targetGroup.GroupName;
    }

    /// <summary>
    /// Rebuilds each learner's GroupName from the member lists; learners in no group get an empty
    /// name. The filter is refreshed because the search matches group names.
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
                if (learner is not null) learner.GroupName = groupName;
            }
        }

        RefreshLearnerSearchFilter();
    }

    /// <summary>
    /// Unhooks the event handlers from the current group rows and their
    /// member choices.
    /// </summary>
    private void DetachGroupRows()
    {
        foreach (var group in groupRows)
        {
            // The member choice handlers are removed too, so choices from discarded groups cannot
            // change anything later.
            group.PropertyChanged -= OnGroupRowPropertyChanged;

            foreach (var choice in group.MemberChoices)
            {
                choice.PropertyChanged -= OnGroupMemberChoicePropertyChanged;
            }
        }
    }

    /// <summary>
    /// Uniqueness is enforced when the name box loses focus, not on every keystroke. A blank name
    /// becomes "Group n", and a duplicate gets a number added.
    /// </summary>
    private void OnGroupNameTextBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if ((sender as TextBox)?.DataContext is not PointGroupRow group) return;

        var uniqueName = GetUniqueGroupName(group.GroupName, group, groupRows.IndexOf(group));
        if (!string.Equals(group.GroupName, uniqueName, StringComparison.Ordinal))
        {
            group.GroupName = uniqueName;
        }

        SyncLearnerGroupNamesFromMembers();
        RefreshGroupSummary();
        SaveCurrentClassPoints();
    }

    /// <summary>
    /// Compares trimmed names ignoring case, skipping the group being named, and adds the first
    /// free number from 2. For example, if "Red" exists, renaming another group to "red" gives "red
    /// 2", or "red 3" if that is also taken.
    /// </summary>
    private string GetUniqueGroupName(string? groupName, PointGroupRow currentGroup, int groupIndex)
    {
        var trimmedName = (groupName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedName)) trimmedName = $"Group {Math.Max(1, groupIndex + 1)}";

        var uniqueName = trimmedName;
        var duplicateNumber = 2;
        while (groupRows.Any(group => group != currentGroup
                                      && string.Equals(group.GroupName?.Trim(), uniqueName, StringComparison.OrdinalIgnoreCase)))
        {
            uniqueName = $"{trimmedName} {duplicateNumber}";
            duplicateNumber++;
        }

        return uniqueName;
    }

    /// <summary>
    /// Offers 1 to the smaller of the learner count and 20, with at least 1. Selects the current
    /// group count, or the default of 4 when there are no groups: 25 learners with no groups offers
    /// 1 to 20 with 4 selected, and 2 learners offers 1 and 2 with 2 selected.
    /// </summary>
    private void UpdateGroupCountOptions()
    {
        var maximumGroups = Math.Max(1, Math.Min(learnerRows.Count, 20));
        PointGroupCountComboBox.ItemsSource = Enumerable.Range(1, maximumGroups).ToList();
        var requestedCount = groupRows.Count > 0 ? groupRows.Count : Math.Clamp(DefaultGroupCount, 1, maximumGroups);
        PointGroupCountComboBox.SelectedItem = Math.Clamp(requestedCount, 1, maximumGroups);
    }

    private void LoadStoredGroups(ClassPointClassStore? classStore)
    {
        var learnersByName = learnerRows.ToDictionary(row => row.Name, row => row, StringComparer.OrdinalIgnoreCase);
        // No stored groups leaves groupRows empty, and Make Groups will then create the defaults.
        if (classStore?.Groups is null || classStore.Groups.Count == 0) return;

        var assignedLearnerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Stored groups with blank names are skipped. A fallback color uses the group's position
        // among the groups kept, not its position in the store.
        foreach (var storedGroup in classStore.Groups.Where(group => !string.IsNullOrWhiteSpace(group.GroupName)))
        {
            var group = new PointGroupRow
            {
                GroupName = storedGroup.GroupName.Trim(),
                ColorHex = ResolveGroupColor(storedGroup.ColorHex, groupRows.Count),
                Points = storedGroup.Points,
                IsGroupEditingEnabled = !showGroupPointControls,
                PointInterval = groupPointInterval
            };

            foreach (var memberName in storedGroup.Members.Where(member => !string.IsNullOrWhiteSpace(member)))
            {
                // Member names are trimmed and matched to the current learners. Unknown names are
                // dropped, and a learner listed in several groups stays only in the first.
                if (!learnersByName.TryGetValue(memberName.Trim(), out var learner)
                    || !assignedLearnerNames.Add(learner.Name))
                    continue;

                learner.GroupName = group.GroupName;
                group.AddMember(learner.Name);
            }

            // Events from the hooked row are ignored until isLoadingClass is cleared. The mode
            // flags are applied afterwards by LoadClassOption.
            group.PropertyChanged += OnGroupRowPropertyChanged;
            groupRows.Add(group);
        }

        SyncLearnerGroupNamesFromMembers();
    }

    private void SaveCurrentClassPoints()
    {
        // Before the first load currentClassName is empty, so nothing is written.
        if (string.IsNullOrWhiteSpace(currentClassName)) return;

        // Finds the entry for this class and term, or adds a new one, so each class keeps separate
        // points for each term.
        var classStore = GetClassStore(currentClassName);
        if (classStore is null)
        {
            classStore = new ClassPointClassStore { ClassName = currentClassName, TermKey = currentTermKey };
            pointStore.Classes.Add(classStore);
        }

        // The name and term are rewritten even on a found entry, so stored casing and unnormalized
        // terms take the current spelling.
        classStore.ClassName = currentClassName;
        classStore.TermKey = currentTermKey;
        pointStore.LastSelectedTermKey = currentTermKey;
        // The learner list is replaced entirely, so stored learners not loaded in this view are
        // removed.
        classStore.Learners = learnerRows
            .Select(row => new ClassPointLearnerStore
            {
                StudentName = row.Name,
                Points = row.Points
            })
            .ToList();
        classStore.LearnerPointInterval = learnerPointInterval;
        classStore.GroupPointInterval = groupPointInterval;
        // Every save writes the group lock as off with an empty lock PIN.
        classStore.AreGroupAssignmentsLocked = false;
        classStore.GroupLockPin = string.Empty;
        // Groups are saved in panel order with a resolved color, so the store always holds a
        // usable hex and the same fallback color on reload.
        classStore.Groups = groupRows
            .Select((group, index) => new ClassPointGroupStore
            {
                GroupName = group.GroupName,
                ColorHex = ResolveGroupColor(group.ColorHex, index),
                Points = group.Points,
                Members = group.Members.ToList()
            })
            .ToList();

        // The whole store is written, including the PIN, the last term and all other classes and
        // terms.
        ClassPointSystemStoreService.SaveForCurrentUser(pointStore);
    }
}
