/*
 * Builds the presenter window, either from ready slides or from a slide task that is still
 * loading, and drives a Treasure Hunting board from it. The board window opens on the
 * presentation-display window, which owns it and tracks it. This window becomes its controller:
 * attaching hides and disables the other tool bars and saves their prior state, and detaching puts
 * that state back. Each PresentationStateChanged from the board flows into SyncTreasureController,
 * which redraws the controls. Team, tile, undo, value and new-map actions call back into the
 * board, and isSyncingTreasureControls stops redrawing from echoing selection changes back to it.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow
{
    private readonly object bluetoothGate = new();
    private string bluetoothUsername = string.Empty;
    /// <summary>
    /// Class-name keys are compared ignoring case under the current culture, so "Grade 5" and
    /// "grade 5" share one entry.
    /// </summary>
    private readonly Dictionary<string, int> randomPickerCycleStartNumbers = new(StringComparer.CurrentCultureIgnoreCase);
    private string remoteUsername = string.Empty;
    private readonly List<PresentationRemoteAcknowledgement> remoteAcknowledgements = [];
    /// <summary>
    /// A GUID in "N" format, 32 hex digits with no dashes. A new one is made on every board state
    /// change and on every detach, so a key read earlier no longer matches after either.
    /// </summary>
    private string remoteTreasureKey = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Tile buttons are kept in board order and looked up by tile.Number - 1 in
    /// SyncTreasureController, which relies on tiles being numbered 1..N.
    /// </summary>
    private readonly List<System.Windows.Controls.Button> treasureControllerTiles = [];
    private IReadOnlyList<PowerPointSlideContent> slides = Array.Empty<PowerPointSlideContent>();
    private readonly List<System.Windows.Controls.MediaElement> activeVideoElements = [];
    private readonly Random randomStudentSelector = new();
    /// <summary>
    /// Keyed per class name with the same case-insensitive, current-culture rule as
    /// randomPickerCycleStartNumbers.
    /// </summary>
    private readonly Dictionary<string, List<PowerPointRandomPickerHistoryEntry>> randomStudentHistoryByClass = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Starts at 300 device-independent pixels.
    /// </summary>
    private GridLength currentPreviewWidth = new(300);

    public PowerPointStandalonePresentationWindow(
        IReadOnlyList<PowerPointSlideContent> slides,
        string presentationTitle,
        bool startOnPresentationDisplay = false,
        bool openCompanionDisplay = false,
        bool isCompanionDisplay = false,
        IEnumerable<RandomPickerClassOption>? randomPickerClassOptions = null,
        string? preferredClassName = null,
        Func<string?>? preferredClassNameProvider = null,
        string? randomPickerStorageDirectory = null)
    {
        // Assigned before InitializeComponent and LoadPersistedPresentationState run, so anything
        // those calls reach can already read the storage directory.
        this.randomPickerStorageDirectory = randomPickerStorageDirectory;
        InitializeComponent();
        PowerPointPresentationTheme.Apply(this);
        PreparePresentationControlOverlays();
        InitializePointSlideshowTermSelector();
        this.startFullScreen = startOnPresentationDisplay;
        this.openCompanionDisplay = openCompanionDisplay;
        this.isCompanionDisplay = isCompanionDisplay;
        // A null option set becomes an empty list, and an empty list later makes
        // OnTreasureHuntClick refuse to open.
        this.randomPickerClassOptions = randomPickerClassOptions?.ToList() ?? [];
        // Runs before preferredClassName and its provider are assigned, so that state is not yet
        // set when this loads.
        LoadPersistedPresentationState();
        this.preferredClassName = preferredClassName;
        this.preferredClassNameProvider = preferredClassNameProvider;
        // Slides whose image file is missing on disk are dropped; for example, 10 slides with 2
        // missing images leaves 8.
        this.slides = slides.Where(slide => File.Exists(slide.ImagePath)).ToList();
        // A null, empty or whitespace-only title falls back to the generic caption.
        PresentationTitleText.Text = string.IsNullOrWhiteSpace(presentationTitle) ? "PowerPoint Presentation" : presentationTitle;
        if (startOnPresentationDisplay)
        {
            MoveToPresentationDisplay();
        }
        ShowCurrentSlide();
    }

    /// <summary>
    /// Does the same setup as the first constructor, but the slides come as a task. The task is
    /// parked in pendingSlidesTask and a loading state is shown instead of a slide, so slides stays
    /// empty until the task is consumed elsewhere.
    /// </summary>
    public PowerPointStandalonePresentationWindow(
        Task<IReadOnlyList<PowerPointSlideContent>> slidesTask,
        string presentationTitle,
        bool startOnPresentationDisplay = false,
        bool openCompanionDisplay = false,
        bool isCompanionDisplay = false,
        IEnumerable<RandomPickerClassOption>? randomPickerClassOptions = null,
        string? preferredClassName = null,
        Func<string?>? preferredClassNameProvider = null,
        string? randomPickerStorageDirectory = null)
    {
        this.randomPickerStorageDirectory = randomPickerStorageDirectory;
        InitializeComponent();
        PowerPointPresentationTheme.Apply(this);
        PreparePresentationControlOverlays();
        InitializePointSlideshowTermSelector();
        this.startFullScreen = startOnPresentationDisplay;
        this.openCompanionDisplay = openCompanionDisplay;
        this.isCompanionDisplay = isCompanionDisplay;
        this.randomPickerClassOptions = randomPickerClassOptions?.ToList() ?? [];
        LoadPersistedPresentationState();
        this.preferredClassName = preferredClassName;
        this.preferredClassNameProvider = preferredClassNameProvider;
        pendingSlidesTask = slidesTask;
        PresentationTitleText.Text = string.IsNullOrWhiteSpace(presentationTitle) ? "PowerPoint Presentation" : presentationTitle;
        if (startOnPresentationDisplay)
        {
            MoveToPresentationDisplay();
        }

        ShowLoadingState("Preparing slideshow", "CyreDor is preparing the slides. Please wait.");
    }

    private void OnTreasureHuntClick(object sender, RoutedEventArgs e)
    {
        // A companion display hands the click to the presenter window that owns it, so the whole
        // flow runs there. If the owner is some other window, the click carries on locally.
        if (isCompanionDisplay)
        {
            if (Owner is PowerPointStandalonePresentationWindow presenter)
            {
                presenter.OnTreasureHuntClick(sender, e);
                return;
            }
        }

        if (randomPickerClassOptions.Count == 0)
        {
            AppMessageBox.Show("Please add a class roster before opening Treasure Hunting.", "No Classes Found", MessageBoxImage.Information);
            return;
        }

        // The board needs companion display mode and a separate monitor; if either is missing,
        // only a message is shown.
        if (!openCompanionDisplay || !HasSeparatePresentationMonitor())
        {
            AppMessageBox.Show(
                "Connect a second display in Extend mode to show the treasure board to students while keeping the controls here.",
                "Presentation Display Required",
                MessageBoxImage.Information);
            return;
        }

        RandomPickerOptionsPopup.IsOpen = false;
        RandomPickerHistoryPopup.IsOpen = false;
        // A null result means the presentation-display window is not yet available.
        var presentationWindow = GetOralRecitationDisplayTarget();
        if (presentationWindow is null)
        {
            AppMessageBox.Show(
                "The presentation display is not ready yet. Wait for the slide preview to load, then try again.",
                "Presentation Display Not Ready",
                MessageBoxImage.Information);
            return;
        }

        var existingTreasure = presentationWindow.activeTreasureWindow;
        // Reuses a board that is already visible: the controller re-attaches and the board is
        // raised, so no second board is created.
        if (existingTreasure is not null && existingTreasure.IsVisible)
        {
            AttachTreasureController(existingTreasure);
            BringPresentationOverlayToFront(existingTreasure, GetPresentationDisplayBounds(), false);
            Activate();
            return;
        }

        // Closes every other overlay on the presentation display first, so the board is the only
        // overlay shown.
        presentationWindow.activeRandomStudentOverlayWindow?.Close();
        presentationWindow.activeTimerWindow?.Close();
        presentationWindow.activePointSlideshowWindow?.Close();
        presentationWindow.activeOralRecitationWindow?.Close();
        presentationWindow.activeBingoWindow?.Close();
        presentationWindow.activeNotesFullscreenWindow?.Close();
        // Window.Close can be cancelled by a Closing handler. If any overlay is still visible
        // after the closes above, the board is not opened.
        if ((presentationWindow.activeRandomStudentOverlayWindow?.IsVisible == true)
            || (presentationWindow.activeTimerWindow?.IsVisible == true)
            || (presentationWindow.activePointSlideshowWindow?.IsVisible == true)
            || (presentationWindow.activeOralRecitationWindow?.IsVisible == true)
            || (presentationWindow.activeBingoWindow?.IsVisible == true)
            || (presentationWindow.activeNotesFullscreenWindow?.IsVisible == true))
        {
            return;
        }

        // The class falls back in order: the random picker's class, then the point slideshow's
        // class, then the preferred class name.
        var context = selectedRandomPickerClass?.ClassName
            ?? selectedPointSlideshowClass?.ClassName
            ?? GetPreferredClassName();
        // Owned by the presentation window and topmost, it sits above that display. ShowActivated
        // = false keeps focus on the presenter controls.
        var treasure = new TreasureHuntingWindow(randomPickerClassOptions, context)
        {
            Owner = presentationWindow,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowState = WindowState.Normal,
            ShowActivated = false,
            Topmost = true
        };
        treasure.SetPresentationDisplayMode();
        // A null context takes the board's own current class. The term comes from the group picker
        // key, or else from the point slideshow term selector.
        treasure.SelectPresentationContext(
            context ?? treasure.GetPresentationState().ClassName,
            selectedGroupPickerTermKey ?? GetSelectedPointSlideshowTermKey());
        // The reference lives on the presentation window, and its own Closed handler clears it
        // there.
        presentationWindow.activeTreasureWindow = treasure;
        treasure.Closed += presentationWindow.OnTreasureWindowClosed;
        var bounds = GetPresentationDisplayBounds();
        // When display bounds are known, the board covers the whole display; otherwise it keeps
        // its default size.
        if (bounds is { } presentationBounds)
        {
            treasure.Left = presentationBounds.Left;
            treasure.Top = presentationBounds.Top;
            treasure.Width = presentationBounds.Width;
            treasure.Height = presentationBounds.Height;
        }

        treasure.Show();
        AttachTreasureController(treasure);
        BringPresentationOverlayToFront(treasure, bounds, false);
        // Raised once now and again at ContextIdle, after pending layout and rendering work, with
        // bounds read afresh at that point.
        Dispatcher.BeginInvoke(() => BringPresentationOverlayToFront(treasure, GetPresentationDisplayBounds(), false), System.Windows.Threading.DispatcherPriority.ContextIdle);
        // Takes focus back to the presenter window, since the board was shown without activation.
        Activate();
        Focus();
    }

    private void OnTreasureWindowClosed(object? sender, EventArgs e)
    {
        // Clears the reference only when the closing window is the one being tracked, so a stale
        // board closing late cannot clear a newer one.
        if (sender is TreasureHuntingWindow closed && ReferenceEquals(closed, activeTreasureWindow))
        {
            closed.Closed -= OnTreasureWindowClosed;
            activeTreasureWindow = null;
        }
    }

    private void CloseTreasureOnThisDisplay()
    {
        activeTreasureWindow?.Close();
    }

    private void AttachTreasureController(TreasureHuntingWindow treasure)
    {
        // The bar and button state is snapshotted only when switching to a different board.
        // Re-attaching the same board skips it, so the saved values are not replaced by the
        // already hidden ones. Detaching first restores any previous board's snapshot before a new
        // one is taken.
        if (!ReferenceEquals(controlledTreasureWindow, treasure))
        {
            DetachTreasureController();
            controlledTreasureWindow = treasure;
            treasure.PresentationStateChanged += OnTreasurePresentationStateChanged;
            treasure.Closed += OnControlledTreasureClosed;
            treasurePreviousRandomPickerBar = RandomPickerControlBar.Visibility;
            treasurePreviousTimerBar = TimerControlBar.Visibility;
            treasurePreviousPointSlideshowBar = PointSlideshowControlBar.Visibility;
            treasurePreviousOralRecitationBar = OralRecitationControlBar.Visibility;
            treasurePreviousBingoBar = BingoControlBar.Visibility;
            treasurePreviousRandomPickerEnabled = RandomPickerOptionsButton.IsEnabled;
            treasurePreviousTimerEnabled = TimerButton.IsEnabled;
            treasurePreviousPointSlideshowEnabled = PointSlideshowButton.IsEnabled;
            treasurePreviousOralRecitationEnabled = OralRecitationButton.IsEnabled;
            treasurePreviousBingoEnabled = BingoButton.IsEnabled;
            RandomPickerControlBar.Visibility = Visibility.Collapsed;
            TimerControlBar.Visibility = Visibility.Collapsed;
            PointSlideshowControlBar.Visibility = Visibility.Collapsed;
            OralRecitationControlBar.Visibility = Visibility.Collapsed;
            BingoControlBar.Visibility = Visibility.Collapsed;
            RandomPickerOptionsButton.IsEnabled = false;
            TimerButton.IsEnabled = false;
            PointSlideshowButton.IsEnabled = false;
            OralRecitationButton.IsEnabled = false;
            BingoButton.IsEnabled = false;
        }

        // Runs on every attach, so a re-attach still shows the bar, fits its size and refreshes it
        // from the board's current state.
        TreasureControlBar.Visibility = Visibility.Visible;
        UpdateTreasureControllerAvailableSize();
        SyncTreasureController(treasure.GetPresentationState());
    }

    private void DetachTreasureController()
    {
        // Changing the key on detach makes any key issued for the old board out of date.
        remoteTreasureKey = Guid.NewGuid().ToString("N");
        TreasureControllerSettingsPopup.IsOpen = false;
        var treasure = controlledTreasureWindow;
        // Restoring happens only when a board is attached; the treasure bar is collapsed in either
        // case.
        if (treasure is not null)
        {
            treasure.PresentationStateChanged -= OnTreasurePresentationStateChanged;
            treasure.Closed -= OnControlledTreasureClosed;
            controlledTreasureWindow = null;
            RandomPickerControlBar.Visibility = treasurePreviousRandomPickerBar;
            TimerControlBar.Visibility = treasurePreviousTimerBar;
            PointSlideshowControlBar.Visibility = treasurePreviousPointSlideshowBar;
            OralRecitationControlBar.Visibility = treasurePreviousOralRecitationBar;
            BingoControlBar.Visibility = treasurePreviousBingoBar;
            RandomPickerOptionsButton.IsEnabled = treasurePreviousRandomPickerEnabled;
            TimerButton.IsEnabled = treasurePreviousTimerEnabled;
            PointSlideshowButton.IsEnabled = treasurePreviousPointSlideshowEnabled;
            OralRecitationButton.IsEnabled = treasurePreviousOralRecitationEnabled;
            BingoButton.IsEnabled = treasurePreviousBingoEnabled;
        }

        TreasureControlBar.Visibility = Visibility.Collapsed;
    }

    private void OnControlledTreasureClosed(object? sender, EventArgs e)
    {
        // Ignores Closed events from any board other than the one being controlled.
        if (!ReferenceEquals(sender, controlledTreasureWindow))
        {
            return;
        }

        DetachTreasureController();
        if (IsVisible) Activate();
    }

    private void OnTreasurePresentationStateChanged(object? sender, EventArgs e)
    {
        // The key changes even when the sender is not the controlled board; the controls are
        // redrawn only for the controlled one.
        remoteTreasureKey = Guid.NewGuid().ToString("N");
        if (controlledTreasureWindow is { } treasure && ReferenceEquals(sender, treasure))
        {
            SyncTreasureController(treasure.GetPresentationState());
        }
    }

    private void UpdateTreasureControllerAvailableSize()
    {
        if (TreasureControlBar is null || PresentationControlOverlayHost is null || PresentationRoot is null)
        {
            return;
        }

        // The bar height is the controls row height minus the overlay host's top margin and the
        // bar's bottom margin, clamped to 0..650. A row of 500 with margins 20 and 10 gives 470; a
        // row of 800 gives 770, capped to 650. If the row has no height yet, the current bar
        // height is left unchanged.
        var controlsRow = PresentationRoot.RowDefinitions[1].ActualHeight;
        if (controlsRow <= 0)
        {
            return;
        }

        TreasureControlBar.Height = Math.Min(650, Math.Max(
            0,
            controlsRow
                - PresentationControlOverlayHost.Margin.Top
                - TreasureControlBar.Margin.Bottom));
    }

    private void SyncTreasureController(TreasurePresentationState state)
    {
        // While this flag is set, the SelectedItem changes below do not push a context change back
        // to the board. The finally block clears it even if a resource lookup throws.
        isSyncingTreasureControls = true;
        try
        {
            TreasureControllerClassComboBox.ItemsSource = randomPickerClassOptions;
            // The class is matched ordinal and case-insensitively; no match leaves the class
            // selection empty.
            TreasureControllerClassComboBox.SelectedItem = randomPickerClassOptions.FirstOrDefault(option =>
                string.Equals(option.ClassName, state.ClassName, StringComparison.OrdinalIgnoreCase));
            TreasureControllerTermComboBox.ItemsSource = PointSlideshowTermOptions;
            TreasureControllerTermComboBox.SelectedItem = state.TermKey;
            TreasureControllerStatusText.Text = state.Status;
            TreasureControllerCountText.Text = $"{state.RevealedCount}/{state.Tiles.Count} revealed";
            TreasureControllerUndoButton.IsEnabled = state.CanUndo;
            // A text box is not overwritten while it holds keyboard focus, so values being typed
            // are kept across syncs.
            if (!TreasureControllerPlusValuesTextBox.IsKeyboardFocusWithin)
            {
                TreasureControllerPlusValuesTextBox.Text = string.Join(", ", state.PlusValues);
            }

            if (!TreasureControllerMinusValuesTextBox.IsKeyboardFocusWithin)
            {
                TreasureControllerMinusValuesTextBox.Text = string.Join(", ", state.MinusValues);
            }

            // Team buttons are rebuilt on every sync; each carries its team name in Tag for
            // OnTreasureTeamClick.
            TreasureControllerTeamsPanel.Children.Clear();
            var selectedTeamBrush = (System.Windows.Media.Brush)FindResource("PptStrongTextBrush");
            foreach (var team in state.Teams)
            {
                var teamButton = new System.Windows.Controls.Button
                {
                    Tag = team.Name,
                    Width = 168,
                    Height = 48,
                    Margin = new Thickness(0, 0, 8, 5),
                    Padding = new Thickness(8, 2, 8, 2),
                    Background = team.Color,
                    Style = (System.Windows.Style?)FindResource("PresentationTreasureButtonStyle"),
                    Foreground = team.TextColor,
                    BorderBrush = team.IsSelected ? selectedTeamBrush : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(team.IsSelected ? 2 : 1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Content = new System.Windows.Controls.StackPanel
                    {
                        Children =
                        {
                            new System.Windows.Controls.TextBlock
                            {
                                Text = team.Name,
                                FontWeight = FontWeights.Bold,
                                Foreground = team.TextColor,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            new System.Windows.Controls.TextBlock
                            {
                                Text = $"{team.Score} points",
                                FontSize = 10,
                                Foreground = team.TextColor
                            }
                        }
                    }
                };
                teamButton.Click += OnTreasureTeamClick;
                TreasureControllerTeamsPanel.Children.Add(teamButton);
            }

            // Tile buttons are recreated only when the tile count changes; otherwise the existing
            // ones are restyled in place.
            if (treasureControllerTiles.Count != state.Tiles.Count)
            {
                TreasureControllerBoardGrid.Children.Clear();
                treasureControllerTiles.Clear();
                foreach (var tile in state.Tiles)
                {
                    var button = new System.Windows.Controls.Button
                    {
                        Tag = tile.Number,
                        MinWidth = 0,
                        MinHeight = 0,
                        Margin = new Thickness(2),
                        Padding = new Thickness(1),
                        Style = (System.Windows.Style?)FindResource("PresentationTreasureButtonStyle"),
                        FontSize = 16,
                        FontWeight = FontWeights.Bold
                    };
                    button.Click += OnTreasureTileClick;
                    TreasureControllerBoardGrid.Children.Add(button);
                    treasureControllerTiles.Add(button);
                }
            }

            var neutralBrush = (System.Windows.Media.Brush)FindResource("PptNeutralBrush");
            var textBrush = (System.Windows.Media.Brush)FindResource("PptStrongTextBrush");
            var emptyTileBrush = (System.Windows.Media.Brush)FindResource("PptThumbBrush");
            foreach (var tile in state.Tiles)
            {
                var button = treasureControllerTiles[tile.Number - 1];
                // Null points means the tile is unrevealed and shows its number. 0 shows "Empty",
                // 5 shows "+5" and -3 shows "-3".
                button.Content = tile.Points switch
                {
                    null => tile.Number.ToString(),
                    0 => "Empty",
                    > 0 => $"+{tile.Points}",
                    _ => tile.Points.ToString()!
                };
                button.Background = tile.Color ?? neutralBrush;
                // Without a tile text colour, the text uses the strong text brush on the neutral
                // background, or white on a coloured tile.
                button.Foreground = tile.TextColor ?? (tile.Color is null ? textBrush : System.Windows.Media.Brushes.White);
                // Unrevealed tiles get the thumb-brush border and a hand cursor, and only they
                // invite a reveal.
                button.BorderBrush = tile.Points is null ? emptyTileBrush : tile.Color ?? System.Windows.Media.Brushes.Transparent;
                button.Cursor = tile.Points is null ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
                button.ToolTip = tile.OwnerName is null
                    ? $"Reveal tile {tile.Number} for the selected team"
                    : $"Tile {tile.Number}: {tile.OwnerName}, {tile.Points} points";
            }
        }
        finally
        {
            isSyncingTreasureControls = false;
        }
    }

    private void OnTreasureContextSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Runs only for user changes, with a controlled board and both a class and a term
        // selected.
        if (isSyncingTreasureControls
            || controlledTreasureWindow is null
            || TreasureControllerClassComboBox.SelectedItem is not RandomPickerClassOption classOption
            || TreasureControllerTermComboBox.SelectedItem is not string termKey)
        {
            return;
        }

        controlledTreasureWindow.SelectPresentationContext(classOption.ClassName, termKey);
    }

    private void OnTreasureTeamClick(object sender, RoutedEventArgs e)
    {
        // The Tag pattern accepts only the string name set on team buttons, so other senders do
        // nothing.
        if (sender is System.Windows.Controls.Button { Tag: string teamName })
        {
            controlledTreasureWindow?.SelectPresentationTeam(teamName);
        }
    }

    private void OnTreasureTileClick(object sender, RoutedEventArgs e)
    {
        // Tile buttons carry their 1-based tile number as an int in Tag.
        if (sender is System.Windows.Controls.Button { Tag: int tileNumber })
        {
            controlledTreasureWindow?.RevealPresentationTile(tileNumber);
        }
    }

    private void OnTreasureUndoClick(object sender, RoutedEventArgs e)
    {
        controlledTreasureWindow?.UndoPresentationLastReveal();
        TreasureControllerSettingsPopup.IsOpen = false;
    }

    private void OnTreasureSettingsClick(object sender, RoutedEventArgs e)
    {
        // Redraws the controls from the board just before the popup opens, so it shows current
        // values; the click then toggles the popup.
        if (!TreasureControllerSettingsPopup.IsOpen && controlledTreasureWindow is { } treasure)
        {
            SyncTreasureController(treasure.GetPresentationState());
        }

        TreasureControllerSettingsPopup.IsOpen = !TreasureControllerSettingsPopup.IsOpen;
    }

    private void OnTreasureSettingsPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        TreasureControllerSettingsPopup.IsOpen = false;
        e.Handled = true;
    }

    private void OnTreasureSaveValuesClick(object sender, RoutedEventArgs e)
    {
        if (controlledTreasureWindow is not { } treasure)
        {
            return;
        }

        var plusValues = ParseTreasurePointValues(TreasureControllerPlusValuesTextBox.Text, negative: false);
        var minusValues = ParseTreasurePointValues(TreasureControllerMinusValuesTextBox.Text, negative: true);
        // Up to 35 treasure values and 9 trap values are allowed. A null result from the parser,
        // or a failed check, shows the message and leaves the board unchanged.
        if (!TreasureHuntGame.AreValidPointValues(plusValues, 35)
            || !TreasureHuntGame.AreValidPointValues(minusValues, 9))
        {
            AppMessageBox.Show(
                "Enter distinct comma-separated values from 1 to 9999: up to 35 treasure values and 9 trap values.",
                "Invalid Point Values",
                MessageBoxImage.Information);
            return;
        }

        treasure.SetPresentationPointValues(plusValues, minusValues);
        TreasureControllerSettingsPopup.IsOpen = false;
    }

    /// <summary>
    /// Splits on commas, trims each part and drops empty parts. Leading signs are stripped, and the
    /// rest must be plain digits (NumberStyles.None). Trap values come back as positive numbers:
    /// "-3, −5, 7" with negative set gives [3, 5, 7]. Empty text, inner spaces, decimals or values
    /// beyond int range make the whole result null.
    /// </summary>
    private static int[]? ParseTreasurePointValues(string? text, bool negative)
    {
        var parts = (text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        var values = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            var digits = negative
                ? parts[index].TrimStart('-', '−')
                : parts[index].TrimStart('+');
            if (!int.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out values[index]))
            {
                return null;
            }
        }

        return values;
    }

    private void OnTreasureNewMapClick(object sender, RoutedEventArgs e)
    {
        if (controlledTreasureWindow is not { } treasure)
        {
            return;
        }

        // Asks for confirmation only once at least one tile is revealed. A fresh board is replaced
        // without a prompt.
        if (treasure.GetPresentationState().RevealedCount > 0
            && !AppMessageBox.ShowChoice(
                "Start a new treasure map? The current map and scores for this class and term will be replaced.",
                "New Treasure Map",
                "Start New Map",
                "Cancel",
                MessageBoxImage.Question))
        {
            return;
        }

        treasure.StartNewPresentationMap();
        TreasureControllerSettingsPopup.IsOpen = false;
    }

    private void OnTreasureCloseClick(object sender, RoutedEventArgs e)
    {
        // Closing the board raises OnControlledTreasureClosed here, which detaches the controller,
        // and OnTreasureWindowClosed on the presentation window, which clears its reference.
        controlledTreasureWindow?.Close();
    }
}
