/*
 * Runs a 55-tile treasure-hunt board for the teams of a chosen class and term, and keeps each map
 * saved per class and term. The constructor loads the point-system store and the hunt store and
 * fills the class and term selectors. LoadContext then builds team names, colors and point values,
 * and either restores the saved game or starts a new TreasureHuntGame. Team and tile clicks, and
 * the public Presentation methods a second view can call, all mutate the same game, save it,
 * rebuild the board in RefreshView and raise PresentationStateChanged. The settings popup edits
 * draft point lists that reach the live lists only when committed.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.QuizBee;

namespace CyreDor.UI.Views;

public partial class TreasureHuntingWindow : Window
{
    /// <summary>
    /// Supplies saved group names, group colors and the last selected term; it is loaded once and
    /// only read here.
    /// </summary>
    private readonly ClassPointSystemStore pointStore;
    /// <summary>
    /// Holds one saved map per class and term; SaveProgress replaces the current entry and writes
    /// the whole store back.
    /// </summary>
    private readonly TreasureHuntStore huntStore;
    /// <summary>
    /// False when the hunt store could not be read; SaveProgress then returns false without
    /// writing, so the empty fallback store is never saved over the unreadable one.
    /// </summary>
    private readonly bool canSave;
    /// <summary>
    /// Team name to hex color, case-insensitive and rebuilt by LoadContext; RefreshView and
    /// GetRevealedTileAppearance index it directly, so each team in game.Teams needs an entry.
    /// </summary>
    private readonly Dictionary<string, string> groupColors = new(StringComparer.OrdinalIgnoreCase);
    private TreasureHuntGame? game;
    /// <summary>
    /// The team that TryReveal credits with the next tile; LoadContext sets it to the first team
    /// name.
    /// </summary>
    private string selectedTeam = string.Empty;
    private string currentClass = string.Empty;
    private string currentTerm = string.Empty;
    /// <summary>
    /// Live point lists used to build new games and saved snapshots; both start as a single value
    /// of 1.
    /// </summary>
    private readonly List<int> plusPointValues = [1];
    private readonly List<int> minusPointValues = [1];
    /// <summary>
    /// Draft lists shown as chips in the settings popup; ResetSettingsDraft copies the live lists
    /// in and ApplyDraftPointValues copies them back.
    /// </summary>
    private readonly List<int> editingPlusValues = [];
    private readonly List<int> editingMinusValues = [];
    /// <summary>
    /// Delay between the mouse leaving the top controls and the controls collapsing.
    /// </summary>
    private readonly DispatcherTimer topControlsHideTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private bool topControlsVisible;
    /// <summary>
    /// While true, OnContextChanged ignores selector changes, so setting both selectors in code
    /// triggers a single explicit LoadContext instead of one per selector.
    /// </summary>
    private bool initializing = true;
    /// <summary>
    /// The sound effects and music track listed here are the ones this window plays.
    /// </summary>
    private readonly QuizBeeAudio audio = new(
        "treasure-hunting-audio.json",
        [
            QuizBeeSound.TileFlip,
            QuizBeeSound.TreasureFound,
            QuizBeeSound.TrapHit,
            QuizBeeSound.EmptySpot,
            QuizBeeSound.TeamSelected,
            QuizBeeSound.MapComplete
        ],
        [QuizBeeMusic.Treasure]);
    /// <summary>
    /// One-shot delay that brings the treasure music back after the map-complete fanfare silenced
    /// it.
    /// </summary>
    private readonly DispatcherTimer musicResume = new() { Interval = TimeSpan.FromSeconds(7.0) };
    /// <summary>
    /// Setting the toggles and slider in the constructor raises their change handlers; this flag
    /// keeps those handlers from pushing values back into audio until setup is done.
    /// </summary>
    private bool audioControlsReady;

    /// <summary>
    /// Raised after every visible state change so a presentation view can pull a fresh
    /// GetPresentationState snapshot.
    /// </summary>
    public event EventHandler? PresentationStateChanged;

    /// <summary>
    /// Builds a read-only snapshot of the board: each team with score, brushes and selection flag,
    /// all 55 tiles numbered from 1, copies of both point lists, undo availability, revealed count
    /// and the current status text.
    /// </summary>
    public TreasurePresentationState GetPresentationState()
    {
        var teams = game?.Teams.Select(name =>
        {
            // A team missing from groupColors falls back to this teal instead of throwing, unlike
            // RefreshView.
            var color = groupColors.TryGetValue(name, out var value) ? value : "#247984";
            return new TreasurePresentationTeam(
                name,
                game!.GetScore(name),
                Brush(color),
                PresentationGroupPickerService.ShouldUseDarkText(color) ? Brushes.Black : Brushes.White,
                string.Equals(name, selectedTeam, StringComparison.OrdinalIgnoreCase));
        }).ToArray() ?? [];
        // With no game, the snapshot carries empty team and tile arrays and a revealed count of 0.
        var tiles = game is null
            ? []
            : Enumerable.Range(0, 55).Select(index =>
            {
                var owner = game.GetOwner(index);
                if (owner is null)
                {
                    // Hidden tiles expose only their number, so the presentation side cannot see
                    // owner or value before the reveal.
                    return new TreasurePresentationTile(index + 1, null, null, null, null);
                }

                var value = game.GetValue(index);
                var (background, foreground) = GetRevealedTileAppearance(owner, value);
                return new TreasurePresentationTile(index + 1, owner, value, background, foreground);
            }).ToArray();
        return new TreasurePresentationState(
            currentClass,
            currentTerm,
            teams,
            tiles,
            plusPointValues.ToArray(),
            minusPointValues.ToArray(),
            game?.CanUndo ?? false,
            game?.RevealedCount ?? 0,
            StatusText.Text);
    }

    /// <summary>
    /// Turns this window into a display only: the top bar and class/term panel are collapsed, their
    /// gaps zeroed, and team cards and tiles stop taking hits, so changes arrive only through the
    /// public Presentation methods.
    /// </summary>
    public void SetPresentationDisplayMode()
    {
        TopBarGrid.Visibility = Visibility.Collapsed;
        ClassTermPanel.Visibility = Visibility.Collapsed;
        TopBarGap.Height = new GridLength(0);
        GroupsGap.Height = new GridLength(0);
        TeamsPanel.IsHitTestVisible = false;
        BoardGrid.IsHitTestVisible = false;
    }

    /// <summary>
    /// Switches class and term by case-insensitive match against the selector items; it does
    /// nothing if either name is unknown or the pair is already current. The casts work because the
    /// constructor sets both ItemsSource values to string collections.
    /// </summary>
    public void SelectPresentationContext(string className, string termKey)
    {
        var classNameMatch = ((IEnumerable<string>)ClassSelector.ItemsSource).Cast<string>().FirstOrDefault(name => string.Equals(name, className, StringComparison.OrdinalIgnoreCase));
        var termKeyMatch = ((IEnumerable<string>)TermSelector.ItemsSource).Cast<string>().FirstOrDefault(term => string.Equals(term, termKey, StringComparison.OrdinalIgnoreCase));
        if (classNameMatch is null || termKeyMatch is null
            || (string.Equals(currentClass, classNameMatch, StringComparison.OrdinalIgnoreCase)
                && string.Equals(currentTerm, termKeyMatch, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Suppressing OnContextChanged here avoids a LoadContext with the new class but the old
        // term; finally resets the flag even if a setter throws, and the one LoadContext call
        // follows.
        initializing = true;
        try
        {
            ClassSelector.SelectedItem = classNameMatch;
            TermSelector.SelectedItem = termKeyMatch;
        }
        finally
        {
            initializing = false;
        }
        LoadContext();
    }

    /// <summary>
    /// Same effect as clicking a team card; the stored name takes the casing from game.Teams, not
    /// from the caller.
    /// </summary>
    public void SelectPresentationTeam(string name)
    {
        var team = game?.Teams.FirstOrDefault(team => string.Equals(team, name, StringComparison.OrdinalIgnoreCase));
        if (team is null)
        {
            return;
        }

        selectedTeam = team;
        RefreshView();
        audio.Play(QuizBeeSound.TeamSelected);
        StatusText.Text = $"{team} selected. Reveal a tile to collect its treasure.";
        NotifyPresentationStateChanged();
    }

    /// <summary>
    /// Converts a 1-based tile number to the board index; numbers outside 1 to 55 are ignored.
    /// </summary>
    public void RevealPresentationTile(int oneBasedNumber)
    {
        if (oneBasedNumber is >= 1 and <= 55)
        {
            Reveal(oneBasedNumber - 1);
        }
    }

    /// <summary>
    /// Acts only when the game reports an undo happened; the music restarts because the undone
    /// reveal may have completed the map and silenced it.
    /// </summary>
    public void UndoPresentationLastReveal()
    {
        if (game?.UndoLastReveal() != true)
        {
            return;
        }

        SaveProgress();
        RefreshView();
        ResumeMusicNow();
        audio.Play(QuizBeeSound.TileFlip);
        StatusText.Text = "Last reveal undone.";
        NotifyPresentationStateChanged();
    }

    /// <summary>
    /// Unlike OnNewMapClick, this asks for no confirmation and ignores the settings draft, building
    /// the map from the live point values and current teams.
    /// </summary>
    public void StartNewPresentationMap()
    {
        if (game is null)
        {
            return;
        }

        game = new TreasureHuntGame(game.Teams, plusPointValues, minusPointValues);
        var saveSucceeded = SaveProgress();
        RefreshView();
        ResumeMusicNow();
        audio.Play(QuizBeeSound.TileFlip);
        StatusText.Text = saveSucceeded ? "A new map is ready. Choose a team and reveal a tile."
            : "A new map is ready, but progress could not be saved.";
        NotifyPresentationStateChanged();
    }

    /// <summary>
    /// Validates both lists (at most 35 treasure values and 9 trap values, unique, 1 to 9999) and
    /// throws before changing anything. The new values replace the current game only while no tile
    /// is revealed; with 3 tiles revealed the map keeps its values and the new ones apply to the
    /// next map.
    /// </summary>
    public void SetPresentationPointValues(IReadOnlyList<int> plusValues, IReadOnlyList<int> minusValues)
    {
        if (!TreasureHuntGame.AreValidPointValues(plusValues, 35) || !TreasureHuntGame.AreValidPointValues(minusValues, 9))
        {
            throw new ArgumentException("Enter unique point values from 1 to 9999 for each tile type.");
        }

        plusPointValues.Clear();
        plusPointValues.AddRange(plusValues);
        minusPointValues.Clear();
        minusPointValues.AddRange(minusValues);
        // Refreshes the popup chips so they show the values just applied from outside.
        ResetSettingsDraft();
        if (game?.RevealedCount == 0)
        {
            game = new TreasureHuntGame(game.Teams, plusPointValues, minusPointValues);
        }

        var saveSucceeded = SaveProgress();
        RefreshView();
        // The save failure message wins; otherwise the wording depends on whether the running map
        // kept its old values.
        StatusText.Text = !saveSucceeded ? "Point values are set for this session, but could not be saved." : game?.RevealedCount > 0
            ? "Point values saved for the next map. This map keeps its current values."
            : "Point values saved for this map.";
        NotifyPresentationStateChanged();
    }

    private void NotifyPresentationStateChanged() => PresentationStateChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Order matters: controls must exist before the audio controls are set, stores must be loaded
    /// before selectors pick a term, and selectors are filled while initializing is true so that
    /// LoadContext runs once at the end.
    /// </summary>
    public TreasureHuntingWindow(IEnumerable<RandomPickerClassOption> classOptions, string? preferredClassName = null)
    {
        InitializeComponent();
        topControlsHideTimer.Tick += OnTopControlsHideTimerTick;
        Closed += (_, _) => topControlsHideTimer.Stop();

        MusicToggle.IsChecked = audio.MusicEnabled;
        SoundToggle.IsChecked = audio.EffectsEnabled;
        VolumeSlider.Value = Math.Round(audio.Volume * 100);
        audioControlsReady = true;
        // The resume timer fires once: it stops itself before restarting the treasure track.
        musicResume.Tick += (_, _) =>
        {
            musicResume.Stop();
            audio.SetMusic(QuizBeeMusic.Treasure);
        };
        Loaded += (_, _) => audio.SetMusic(QuizBeeMusic.Treasure);
        Closed += (_, _) =>
        {
            musicResume.Stop();
            audio.Dispose();
        };

        pointStore = ClassPointSystemStoreService.LoadForCurrentUser();
        try
        {
            huntStore = TreasureHuntStoreService.LoadForCurrentUser();
            canSave = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            huntStore = new TreasureHuntStore();
            canSave = false;
        }

        var optionList = classOptions.ToList();
        var classes = optionList.Select(option => option.ClassName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no class options a single placeholder class keeps the selector and the store keys
        // usable.
        if (classes.Count == 0) classes.Add("Classroom");
        ClassSelector.ItemsSource = classes;
        var matchedClassOption = RandomPickerClassOptionMatcher.FindPreferredClassOption(optionList, preferredClassName);
        // Uses the option matching the preferred class name, or else the first distinct class.
        ClassSelector.SelectedItem = matchedClassOption?.ClassName ?? classes[0];

        var terms = new[] { "Term 1", "Term 2", "Term 3" };
        TermSelector.ItemsSource = terms;
        // Restores the term last used in the point system, matched case-insensitively, or falls
        // back to Term 1.
        TermSelector.SelectedItem = terms.FirstOrDefault(term =>
            string.Equals(term, pointStore.LastSelectedTermKey, StringComparison.OrdinalIgnoreCase)) ?? terms[0];
        initializing = false;
        LoadContext();

        // Escape closes the settings popup if it is open and the window only when it is not;
        // marking it handled stops controls from also reacting.
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape)
            {
                return;
            }
            if (SettingsPopup.IsOpen)
            {
                SettingsPopup.IsOpen = false;
            }
            else
            {
                Close();
            }
            args.Handled = true;
        };
    }

    private void OnMusicToggled(object sender, RoutedEventArgs e)
    {
        if (audioControlsReady)
        {
            audio.SetMusicEnabled(MusicToggle.IsChecked == true);
        }
    }

    private void OnSoundToggled(object sender, RoutedEventArgs e)
    {
        if (audioControlsReady)
        {
            audio.SetEffectsEnabled(SoundToggle.IsChecked == true);
        }
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (audioControlsReady)
        {
            // The slider works in percent and audio in a 0 to 1 fraction, so a slider value of 65
            // sets volume 0.65.
            audio.SetVolume(e.NewValue / 100.0);
        }
    }

    /// <summary>
    /// The flip plays at once and the outcome sound 120 ms later, chosen by the sign of points.
    /// When the map completes, music stops, the fanfare plays after 1.4 s, and the resume timer
    /// restarts its 7 s countdown from zero.
    /// </summary>
    private void PlayRevealSounds(int points, bool mapComplete)
    {
        audio.Play(QuizBeeSound.TileFlip);
        audio.PlayAfter(
            points > 0 ? QuizBeeSound.TreasureFound : points < 0 ? QuizBeeSound.TrapHit : QuizBeeSound.EmptySpot,
            TimeSpan.FromMilliseconds(120));
        if (!mapComplete)
        {
            return;
        }

        audio.SetMusic(QuizBeeMusic.None);
        audio.PlayAfter(QuizBeeSound.MapComplete, TimeSpan.FromSeconds(1.4));
        musicResume.Stop();
        musicResume.Start();
    }

    /// <summary>
    /// Cancels any pending delayed resume so the timer cannot restart the music a second time
    /// later.
    /// </summary>
    private void ResumeMusicNow()
    {
        musicResume.Stop();
        audio.SetMusic(QuizBeeMusic.Treasure);
    }

    /// <summary>
    /// A manual toggle cancels any pending auto-hide before flipping visibility.
    /// </summary>
    private void OnTopControlsToggleClick(object sender, RoutedEventArgs e)
    {
        topControlsHideTimer.Stop();
        SetTopControlsVisible(!topControlsVisible);
    }

    private void OnTopControlsMouseEnter(object sender, MouseEventArgs e) => topControlsHideTimer.Stop();

    /// <summary>
    /// Auto-hide starts only when the controls are shown; the timer decides later whether hiding is
    /// still allowed.
    /// </summary>
    private void OnTopControlsMouseLeave(object sender, MouseEventArgs e)
    {
        if (topControlsVisible)
        {
            topControlsHideTimer.Start();
        }
    }

    /// <summary>
    /// On each tick, a mouse back over the controls cancels hiding; an open popup or dropdown
    /// leaves the timer running so hiding is retried every 600 ms until it closes.
    /// </summary>
    private void OnTopControlsHideTimerTick(object? sender, EventArgs e)
    {
        if (TopBarGrid.IsMouseOver || ClassTermPanel.IsMouseOver)
        {
            topControlsHideTimer.Stop();
            return;
        }

        if (SettingsPopup.IsOpen || ClassSelector.IsDropDownOpen || TermSelector.IsDropDownOpen)
        {
            return;
        }

        topControlsHideTimer.Stop();
        SetTopControlsVisible(false);
    }

    /// <summary>
    /// Hiding collapses title, actions and class/term panel and shrinks the gaps from 18 to 0 and
    /// 10, then closes the settings popup so it does not float over hidden controls.
    /// </summary>
    private void SetTopControlsVisible(bool visible)
    {
        topControlsVisible = visible;
        TopBarTitle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        TopBarActions.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ClassTermPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        TopBarGap.Height = new GridLength(visible ? 18 : 0);
        GroupsGap.Height = new GridLength(visible ? 18 : 10);
        TopControlsToggleButton.Content = visible ? "▲" : "▼";
        TopControlsToggleButton.ToolTip = visible ? "Hide Treasure Hunting controls" : "Show Treasure Hunting controls";
        AutomationProperties.SetName(TopControlsToggleButton,
            visible ? "Hide Treasure Hunting controls" : "Show Treasure Hunting controls");
        if (!visible)
        {
            SettingsPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Opening always reloads the draft from the live values, so edits left from an earlier closed
    /// popup are discarded.
    /// </summary>
    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        if (SettingsPopup.IsOpen)
        {
            SettingsPopup.IsOpen = false;
            return;
        }
        ResetSettingsDraft();
        SettingsPopup.IsOpen = true;
    }

    private void OnContextChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!initializing) LoadContext();
    }

    /// <summary>
    /// Rebuilds everything for the selected class and term: team names from saved groups or four
    /// generated ones, colors saved or by index, point values from the saved map, then the restored
    /// or new game. Returns early if either selector has no string selected.
    /// </summary>
    private void LoadContext()
    {
        if (ClassSelector.SelectedItem is not string className || TermSelector.SelectedItem is not string termName)
        {
            return;
        }

        currentClass = className;
        currentTerm = termName;
        var names = PresentationGroupPickerService.GetSavedGroupNames(pointStore, className, termName);
        if (names.Count == 0) names = PresentationGroupPickerService.BuildGroupNames(4);
        groupColors.Clear();
        var savedColors = PresentationGroupPickerService.GetSavedGroupColors(pointStore, className, termName);
        for (var index = 0; index < names.Count; index++)
        {
            // Teams without a saved color get the default color for their position, so colors stay
            // stable across loads.
            groupColors[names[index]] = savedColors.TryGetValue(names[index], out var color)
                ? color
                : PresentationGroupPickerService.GetDefaultGroupColor(index);
        }

        var savedGame = huntStore.Find(className, termName);
        plusPointValues.Clear();
        // Caps of 35 treasure and 9 trap values match the limits used by the settings popup.
        plusPointValues.AddRange(GetSavedPointValues(savedGame?.PlusPointValues, savedGame?.PlusPoints ?? 1, 35));
        minusPointValues.Clear();
        minusPointValues.AddRange(GetSavedPointValues(savedGame?.MinusPointValues, savedGame?.MinusPoints ?? 1, 9));
        ResetSettingsDraft();
        try
        {
            // A saved map is restored against the current team names; none saved means a fresh map
            // with the loaded point values.
            game = savedGame is null
                ? new TreasureHuntGame(names, plusPointValues, minusPointValues)
                : TreasureHuntGame.Restore(savedGame, names);
            StatusText.Text = savedGame is null ? "Choose a team, then reveal a tile."
                : $"Resumed {className} · {termName}. Choose a team to continue.";
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        {
            game = new TreasureHuntGame(names, plusPointValues, minusPointValues);
            StatusText.Text = "The saved map no longer matches these teams. A new map is ready.";
        }

        // Overrides any earlier status so the user learns this round will not be saved.
        if (!canSave) StatusText.Text = "Saved maps could not be read. This round will not be saved.";
        selectedTeam = names[0];
        RefreshView();
        NotifyPresentationStateChanged();
    }

    /// <summary>
    /// Discards and recreates every team card and all 55 tile buttons with fresh click handlers;
    /// nothing is updated in place, so any change to the game is visible only after this runs.
    /// </summary>
    private void RefreshView()
    {
        if (game is null) return;
        var teamStyle = (Style)FindResource("TreasureTeamCardStyle");
        var hiddenStyle = (Style)FindResource("TreasureHiddenTileStyle");
        var revealedStyle = (Style)FindResource("TreasureRevealedTileStyle");

        TeamsPanel.Children.Clear();
        foreach (var name in game.Teams)
        {
            var color = groupColors[name];
            var textBrush = PresentationGroupPickerService.ShouldUseDarkText(color) ? Brushes.Black : Brushes.White;
            var isSelected = string.Equals(name, selectedTeam, StringComparison.OrdinalIgnoreCase);
            var button = new Button
            {
                Style = teamStyle,
                Tag = isSelected ? "selected" : null,
                Content = BuildTeamCardContent(name, game.GetScore(name), textBrush, isSelected),
                MinWidth = 170,
                Height = 76,
                Margin = new Thickness(0, 0, 12, 10),
                Padding = new Thickness(16, 8, 16, 8),
                Background = Brush(color)
            };
            // The accessible name carries the score because the card itself shows it only
            // visually.
            AutomationProperties.SetName(button, $"Select {name}, {game.GetScore(name)} points");
            button.Click += (_, _) =>
            {
                selectedTeam = name;
                RefreshView();
                audio.Play(QuizBeeSound.TeamSelected);
                StatusText.Text = name + " selected. Reveal a tile to collect its treasure.";
                NotifyPresentationStateChanged();
            };
            TeamsPanel.Children.Add(button);
        }

        BoardGrid.Children.Clear();
        for (var index = 0; index < 55; index++)
        {
            // A for loop shares one index variable across iterations, so the click handler needs
            // its own copy to reveal the right tile.
            var tileIndex = index;
            var owner = game.GetOwner(index);
            var points = game.GetValue(index);
            Button tile;
            if (owner is null)
            {
                tile = new Button { Style = hiddenStyle, Margin = new Thickness(6) };
                AutomationProperties.SetName(tile, $"Hidden treasure tile {index + 1}");
            }
            else
            {
                var (tileBrush, textBrush) = GetRevealedTileAppearance(owner, points);
                tile = new Button
                {
                    Style = revealedStyle,
                    Margin = new Thickness(6),
                    Background = tileBrush,
                    Content = BuildRevealedTileContent(owner, points, textBrush)
                };
                AutomationProperties.SetName(tile, $"Tile {index + 1}, {owner}, {points} points");
            }
            // Revealed tiles get the handler too; whether a second reveal does anything is decided
            // by game.TryReveal.
            tile.Click += (_, _) => Reveal(tileIndex);
            BoardGrid.Children.Add(tile);
        }
        UndoButton.IsEnabled = game.CanUndo;
    }

    /// <summary>
    /// The selected team gets a TURN badge docked right, with the name filling the rest; below it
    /// sits the large score and its unit. The unit uses the absolute score, so 1 and -1 read "pt"
    /// while 0 and 2 read "pts".
    /// </summary>
    private static UIElement BuildTeamCardContent(string name, int score, Brush foreground, bool isSelected)
    {
        var content = new DockPanel();
        if (isSelected)
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 1, 8, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)),
                Child = new TextBlock
                {
                    Text = "TURN",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                }
            };
            DockPanel.SetDock(badge, Dock.Right);
            content.Children.Add(badge);
        }
        content.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = foreground,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 160,
            VerticalAlignment = VerticalAlignment.Center
        });
        var scoreLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
        scoreLine.Children.Add(new TextBlock
        {
            Text = score.ToString(CultureInfo.InvariantCulture),
            FontSize = 28,
            FontWeight = FontWeights.Black,
            Foreground = foreground
        });
        scoreLine.Children.Add(new TextBlock
        {
            Text = Math.Abs(score) == 1 ? "pt" : "pts",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = foreground,
            Opacity = 0.85,
            Margin = new Thickness(5, 0, 0, 6),
            VerticalAlignment = VerticalAlignment.Bottom
        });
        var panel = new StackPanel();
        panel.Children.Add(content);
        panel.Children.Add(scoreLine);
        return panel;
    }

    /// <summary>
    /// Nonzero tiles get an icon chosen by sign above the value; the value reads "+5" for 5, "-3"
    /// for -3 and "Empty" for 0, followed by the owner's name trimmed to fit.
    /// </summary>
    private static UIElement BuildRevealedTileContent(string owner, int points, Brush foreground)
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (points != 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = points > 0 ? "\uE735" : "\uE7BA",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 18,
                Foreground = foreground,
                Opacity = 0.9,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = points == 0 ? "Empty" : points > 0 ? $"+{points}" : points.ToString(CultureInfo.InvariantCulture),
            FontSize = points == 0 ? 22 : 32,
            FontWeight = FontWeights.Black,
            Foreground = foreground,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = owner,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = foreground,
            Opacity = 0.9,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 104
        });
        return panel;
    }

    /// <summary>
    /// Empty tiles use resource brushes, traps a fixed red gradient with white text, and treasures
    /// the owner's group color with black or white text picked for contrast.
    /// </summary>
    private (Brush Background, Brush Foreground) GetRevealedTileAppearance(string owner, int points)
    {
        if (points == 0)
        {
            return ((Brush)FindResource("TreasureEmptyBrush"), (Brush)FindResource("TreasureMutedBrush"));
        }
        if (points < 0)
        {
            return (new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FF5A78"),
                    (Color)ColorConverter.ConvertFromString("#C81E3F"), 90), Brushes.White);
        }
        var color = groupColors[owner];
        return (Brush(color), PresentationGroupPickerService.ShouldUseDarkText(color) ? Brushes.Black : Brushes.White);
    }

    /// <summary>
    /// Relies on RefreshView adding tiles to BoardGrid in index order; it must run after
    /// RefreshView, or the rebuild would discard the animated button.
    /// </summary>
    private void PlayRevealPop(int index)
    {
        if (index < 0 || index >= BoardGrid.Children.Count
            || BoardGrid.Children[index] is not FrameworkElement tile)
        {
            return;
        }

        // Scales from 60% to full size in 420 ms, with a back ease that overshoots slightly before
        // settling.
        var transform = new ScaleTransform(0.6, 0.6);
        tile.RenderTransformOrigin = new Point(0.5, 0.5);
        tile.RenderTransform = transform;
        var animation = new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(420))
        {
            EasingFunction = new BackEase { Amplitude = 0.6, EasingMode = EasingMode.EaseOut }
        };
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }

    /// <summary>
    /// Nothing happens unless the game accepts the reveal for the selected team. Then it saves,
    /// rebuilds, animates the new tile and plays sounds; the save result is ignored here because
    /// SaveProgress reports its own failures.
    /// </summary>
    private void Reveal(int index)
    {
        if (game is null || !game.TryReveal(index, selectedTeam, out var points)) return;
        SaveProgress();
        RefreshView();
        PlayRevealPop(index);
        PlayRevealSounds(points, game.IsComplete);
        if (game.IsComplete)
        {
            // Ties list every leader: scores 12, 15, 15 for A, B, C give "Winner: B, C with 15
            // points".
            var best = game.Teams.Max(game.GetScore);
            var winners = game.Teams.Where(team => game.GetScore(team) == best);
            StatusText.Text = $"Map complete! Winner: {string.Join(", ", winners)} with {best} points.";
        }
        else
        {
            var remaining = 55 - game.RevealedCount;
            // Trap points are negative, so the message negates them to print the amount lost.
            StatusText.Text = points switch
            {
                > 0 => $"{selectedTeam} found {points} treasure point{(points == 1 ? "" : "s")}! {remaining} tiles remain.",
                0 => $"{selectedTeam} found an empty spot. {remaining} tiles remain.",
                _ => $"{selectedTeam} hit a trap and lost {-points} points. {remaining} tiles remain."
            };
        }

        NotifyPresentationStateChanged();
    }

    /// <summary>
    /// Closes the popup first so it does not stay open over the board after the undo.
    /// </summary>
    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        UndoPresentationLastReveal();
    }

    /// <summary>
    /// Commits any typed but unadded value first, asks for confirmation only if a tile is already
    /// revealed, then applies the draft values to the new map.
    /// </summary>
    private void OnNewMapClick(object sender, RoutedEventArgs e)
    {
        if (game is null) return;
        // An invalid pending value stops the new map and leaves the validation message showing.
        if (!TryCommitPendingPointValues()) return;
        if (game.RevealedCount > 0 && !AppMessageBox.ShowChoice(
                "Start a new treasure map? The current map and scores for this class and term will be replaced.",
                "New Treasure Map", "Start new map", "Keep current map", MessageBoxImage.Question))
        {
            return;
        }
        ApplyDraftPointValues();
        game = new TreasureHuntGame(game.Teams, plusPointValues, minusPointValues);
        var saveSucceeded = SaveProgress();
        RefreshView();
        ResumeMusicNow();
        audio.Play(QuizBeeSound.TileFlip);
        SettingsPopup.IsOpen = false;
        StatusText.Text = saveSucceeded ? "A new map is ready. Choose a team and reveal a tile." : "A new map is ready, but progress could not be saved.";
        NotifyPresentationStateChanged();
    }

    /// <summary>
    /// The game is rebuilt only when the values really changed and nothing is revealed; saving is
    /// attempted either way so the new values are stored for the next map.
    /// </summary>
    private void OnSavePointValuesClick(object sender, RoutedEventArgs e)
    {
        if (game is null || !TryCommitPendingPointValues()) return;
        if (ApplyDraftPointValues() && game.RevealedCount == 0)
        {
            game = new TreasureHuntGame(game.Teams, plusPointValues, minusPointValues);
            RefreshView();
        }
        var saveSucceeded = SaveProgress();
        SettingsPopup.IsOpen = false;
        StatusText.Text = !saveSucceeded ? "Point values are set for this session, but they could not be saved." : game.RevealedCount > 0
            ? "Saved " + DescribePointValues() + " for the next map. This map keeps its current values."
            : "Saved " + DescribePointValues() + " for this map.";
        NotifyPresentationStateChanged();
    }

    private void OnAddPlusPointClick(object sender, RoutedEventArgs e)
    {
        // The caps passed here (35 treasure, 9 trap) limit how many values the draft can hold.
        TryAddPointValue(PlusPointInputTextBox, editingPlusValues, 35, "+");
    }

    private void OnAddMinusPointClick(object sender, RoutedEventArgs e)
    {
        TryAddPointValue(MinusPointInputTextBox, editingMinusValues, 9, "−");
    }

    /// <summary>
    /// Enter in the input adds the value like the button, and is marked handled so it goes no
    /// further.
    /// </summary>
    private void OnPlusPointInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OnAddPlusPointClick(sender, e);
        e.Handled = true;
    }

    private void OnMinusPointInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OnAddMinusPointClick(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Makes the draft equal to the live values and clears both inputs and any validation message.
    /// </summary>
    private void ResetSettingsDraft()
    {
        editingPlusValues.Clear();
        editingPlusValues.AddRange(plusPointValues);
        editingMinusValues.Clear();
        editingMinusValues.AddRange(minusPointValues);
        PlusPointInputTextBox.Clear();
        MinusPointInputTextBox.Clear();
        SettingsValidationText.Visibility = Visibility.Collapsed;
        RefreshPointValueChips();
    }

    private void RefreshPointValueChips()
    {
        RenderPointValueChips(PlusValuesPanel, editingPlusValues, "+");
        RenderPointValueChips(MinusValuesPanel, editingMinusValues, "−");
    }

    /// <summary>
    /// Draws one removable chip per value. The remove button is disabled when only one value is
    /// left, so the popup cannot empty a list; values are unique, so Remove deletes exactly that
    /// chip's value.
    /// </summary>
    private void RenderPointValueChips(Panel panel, List<int> pointValues, string sign)
    {
        panel.Children.Clear();
        foreach (var value in pointValues)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(new TextBlock
            {
                Text = $"{sign}{value}",
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            var remove = new Button
            {
                Content = new TextBlock { Text = "×", Foreground = Brushes.White },
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                IsEnabled = pointValues.Count > 1,
                ToolTip = $"Remove {sign}{value}"
            };
            remove.Click += (_, _) =>
            {
                pointValues.Remove(value);
                RefreshPointValueChips();
                SettingsValidationText.Visibility = Visibility.Collapsed;
            };
            label.Children.Add(remove);
            panel.Children.Add(new Border
            {
                Child = label,
                Padding = new Thickness(9, 4, 6, 4),
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(12),
                Background = Brush(sign == "+" ? "#176447" : "#8F3B4A")
            });
        }
    }

    /// <summary>
    /// Checks in order: a whole number in range, then not a duplicate, then room in the list.
    /// NumberStyles.None after Trim accepts " 12 " as 12 but rejects "-5", "+5" and "1,000". Each
    /// failure shows a message and returns false.
    /// </summary>
    private bool TryAddPointValue(TextBox input, List<int> pointValues, int maximumCount, string sign)
    {
        if (!int.TryParse(input.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            || !TreasureHuntGame.IsValidCustomPoints(value))
        {
            return ShowPointValueError("Enter a whole number from 1 to 9999.");
        }
        if (pointValues.Contains(value))
        {
            return ShowPointValueError($"{sign}{value} is already in the list.");
        }
        if (pointValues.Count >= maximumCount)
        {
            return ShowPointValueError($"This map has only {maximumCount} {(sign == "+" ? "treasure" : "trap")} tiles.");
        }
        pointValues.Add(value);
        input.Clear();
        SettingsValidationText.Visibility = Visibility.Collapsed;
        RefreshPointValueChips();
        return true;
    }

    /// <summary>
    /// Typed text that was never added counts as part of the draft, so it is added first; a bad
    /// entry stops the commit. The result is whether both draft lists are valid as a whole.
    /// </summary>
    private bool TryCommitPendingPointValues()
    {
        if (!string.IsNullOrWhiteSpace(PlusPointInputTextBox.Text)
            && !TryAddPointValue(PlusPointInputTextBox, editingPlusValues, 35, "+"))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(MinusPointInputTextBox.Text)
            && !TryAddPointValue(MinusPointInputTextBox, editingMinusValues, 9, "−"))
        {
            return false;
        }
        return TreasureHuntGame.AreValidPointValues(editingPlusValues, 35)
            && TreasureHuntGame.AreValidPointValues(editingMinusValues, 9);
    }

    /// <summary>
    /// SequenceEqual is order-sensitive, so the same values in a new order count as changed; the
    /// draft is copied into the live lists whether or not they differ.
    /// </summary>
    private bool ApplyDraftPointValues()
    {
        var pointValuesChanged = !plusPointValues.SequenceEqual(editingPlusValues)
            || !minusPointValues.SequenceEqual(editingMinusValues);
        plusPointValues.Clear();
        plusPointValues.AddRange(editingPlusValues);
        minusPointValues.Clear();
        minusPointValues.AddRange(editingMinusValues);
        return pointValuesChanged;
    }

    /// <summary>
    /// Plus values 5 and 10 with trap value 3 give "+5, +10 and −3".
    /// </summary>
    private string DescribePointValues()
        => string.Join(", ", plusPointValues.Select(value => $"+{value}"))
           + " and " + string.Join(", ", minusPointValues.Select(value => $"−{value}"));

    /// <summary>
    /// Uses the saved list when valid; otherwise it falls back to the single older-style value, or
    /// to 1 if that is out of range. A missing list with 20 gives [20]; with 0 it gives [1].
    /// </summary>
    private static IReadOnlyList<int> GetSavedPointValues(IReadOnlyList<int>? values, int legacyValue, int maximumCount)
    {
        return TreasureHuntGame.AreValidPointValues(values, maximumCount)
            ? values.ToArray()
            : [TreasureHuntGame.IsValidCustomPoints(legacyValue) ? legacyValue : 1];
    }

    /// <summary>
    /// Returns false so validation checks can report and fail in one return statement.
    /// </summary>
    private bool ShowPointValueError(string message)
    {
        SettingsValidationText.Text = message;
        SettingsValidationText.Visibility = Visibility.Visible;
        return false;
    }

    /// <summary>
    /// Returns false without a message when saving is disabled or there is no game. File errors
    /// show a warning, and play continues with the state held in memory.
    /// </summary>
    private bool SaveProgress()
    {
        if (!canSave || game is null) return false;
        try
        {
            // Stores the live point values with the snapshot, so a map that kept its old values
            // still saves the new ones for the next map.
            huntStore.Replace(game.CreateSnapshot(currentClass, currentTerm, plusPointValues, minusPointValues));
            TreasureHuntStoreService.SaveForCurrentUser(huntStore);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppMessageBox.Show(
                "Treasure Hunting could not save this round. You can keep playing, but progress may be lost when the window closes.",
                "Save Failed", MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Parses a hex color string; ColorConverter throws on a string it cannot parse.
    /// </summary>
    private static Brush Brush(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
