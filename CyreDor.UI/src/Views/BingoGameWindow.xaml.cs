/*
 * Runs a shared Bingo board for a chosen class and term, where Point System groups claim numbered
 * squares and completed patterns count as BINGO. Choosing a class or term saves the current round,
 * then LoadContext restores that context's snapshot from the Bingo store or starts a default 9 x
 * 20 Line game. BuildView creates the group rows and one button per square, and RefreshView
 * repaints colours, winning borders, summaries and status. Each successful change, from a button
 * or from a public Presentation method, updates the BingoGame, calls SaveProgress and redraws, and
 * every redraw raises PresentationStateChanged so a listener can call GetPresentationState. The
 * updating flag stops selector change handlers from running while code sets the selectors itself.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using MessageBox = CyreDor.Application.Services.AppMessageBox;

namespace CyreDor.UI.Views;

public partial class BingoGameWindow : Window
{
    /// <summary>
    /// Distance from the top of the window, in device-independent units, within which the pointer
    /// reveals the header overlay in OnPreviewMouseMove.
    /// </summary>
    private const double HeaderRevealEdge = 24;

    /// <summary>
    /// Feeds PatternSelector. BuildView and SetPresentationPattern look up the game's pattern here
    /// with First, which throws if the pattern has no entry.
    /// </summary>
    private static readonly PatternChoice[] Patterns =
    [
        new(BingoPattern.Line, "Line - any direction"),
        new(BingoPattern.Horizontal, "Horizontal line"),
        new(BingoPattern.Vertical, "Vertical line"),
        new(BingoPattern.Diagonal, "Diagonal line"),
        new(BingoPattern.FourCorners, "Four corners"),
        new(BingoPattern.Border, "Border"),
        new(BingoPattern.Full, "Full grid")
    ];

    /// <summary>
    /// Called on each LoadContext, so reloading reads the current Point System groups and colours
    /// rather than a copy taken at startup.
    /// </summary>
    private readonly Func<ClassPointSystemStore> groupProvider;
    private readonly BingoGameStoreService storeService;
    /// <summary>
    /// In-memory snapshots keyed by class and term. SaveProgress puts the current round into it and
    /// then writes the whole store.
    /// </summary>
    private readonly BingoGameStore store;
    /// <summary>
    /// Rows bound to GroupsList. Their Number (index + 1) is the "G n" label shown on claimed
    /// squares.
    /// </summary>
    private readonly List<BingoGroupRow> groups = [];
    /// <summary>
    /// Parallel to cellGroupLabels: entry i is the button for square i + 1. BuildView clears and
    /// refills both together.
    /// </summary>
    private readonly List<Button> cells = [];
    private readonly List<TextBlock> cellGroupLabels = [];
    /// <summary>
    /// Keyed case-insensitively by group name. LoadContext replaces it with the colours saved for
    /// the loaded class and term.
    /// </summary>
    private IReadOnlyDictionary<string, string> groupColors =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private BingoGame? game;
    /// <summary>
    /// className and termKey change only after a load succeeds, so they always name the context of
    /// the game on screen. SaveProgress writes under them and RestoreContextSelectors reverts to
    /// them.
    /// </summary>
    private string className = string.Empty;
    private string termKey = "Term 1";
    private string? selectedGroup;
    private string? storageError;
    /// <summary>
    /// True while code assigns selector items, so OnContextChanged and OnPatternChanged ignore the
    /// SelectionChanged events this causes.
    /// </summary>
    private bool updating;
    /// <summary>
    /// False once loading the store failed. SaveProgress then refuses to write, so the unreadable
    /// file is not replaced by an empty store.
    /// </summary>
    private bool storeReadable = true;
    private bool presentationDisplayMode;

    /// <summary>
    /// Raised at the end of every RefreshView and also when a requested change is rejected, so a
    /// listener can re-read GetPresentationState either way.
    /// </summary>
    public event EventHandler? PresentationStateChanged;

    /// <summary>
    /// Builds a snapshot of the board for a listener, with one-based square numbers. With no game
    /// it reports a 9 x 20 Line game of length 5 with no cells. A square is flagged as winning when
    /// it lies in any completed pattern of any group.
    /// </summary>
    public BingoPresentationState GetPresentationState()
    {
        IReadOnlyDictionary<string, IReadOnlyList<int[]>>? completedPatterns =
            game?.GetCompletedPatterns();
        HashSet<int> winningCells = completedPatterns?.Values
            .SelectMany(patterns => patterns)
            .SelectMany(pattern => pattern)
            .ToHashSet() ?? [];
        BingoPresentationGroup[] presentationGroups = groups.Select(group => new BingoPresentationGroup(
            group.Name,
            group.Number,
            group.Color,
            group.TextColor,
            group.Summary,
            group.IsSelected)).ToArray();
        BingoPresentationCell[] presentationCells = game is null
            ? []
            : Enumerable.Range(0, game.CellCount).Select(index =>
                {
                    string? owner = game.GetOwner(index);
                    // Colours come from the group row whose name matches the owner exactly; with
                    // no match both colours are null.
                    BingoGroupRow? group = groups.FirstOrDefault(item => item.Name == owner);
                    return new BingoPresentationCell(
                        index + 1,
                        owner,
                        group?.Color,
                        group?.TextColor,
                        winningCells.Contains(index));
                }).ToArray();

        return new BingoPresentationState(
            className,
            termKey,
            game?.Pattern ?? BingoPattern.Line,
            game?.LineLength ?? 5,
            game?.Rows ?? 9,
            game?.Columns ?? 20,
            presentationGroups,
            presentationCells,
            selectedGroup,
            game?.CanUndo ?? false,
            game?.CanRedo ?? false,
            game?.ClaimedCount > 0,
            StatusText.Text);
    }

    /// <summary>
    /// One-way switch; no code clears the flag. Disabling hit testing keeps the mouse off groups
    /// and board, and unfocusable cells keep the keyboard from pressing them, so only the public
    /// methods change the round.
    /// </summary>
    public void SetPresentationDisplayMode()
    {
        presentationDisplayMode = true;
        HeaderOverlay.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        GroupsScrollViewer.IsHitTestVisible = false;
        BoardArea.IsHitTestVisible = false;
        // Covers existing cells only; cells built later take the flag at creation in BuildView.
        foreach (Button cell in cells)
            cell.Focusable = false;
    }

    /// <summary>
    /// Switches the class and term from outside. Names match case-insensitively against the
    /// selector items. Unknown names, or a failed save of the current round, leave everything as is
    /// and raise the event so the caller can resynchronise.
    /// </summary>
    public void SelectPresentationContext(string newClassName, string newTermKey)
    {
        RandomPickerClassOption? option = ClassSelector.ItemsSource.Cast<RandomPickerClassOption>()
            .FirstOrDefault(item => string.Equals(
                item.ClassName,
                newClassName,
                StringComparison.OrdinalIgnoreCase));
        if (option is null ||
            !TermSelector.ItemsSource.Cast<string>().Any(term => string.Equals(
                term,
                newTermKey,
                StringComparison.OrdinalIgnoreCase)))
        {
            PresentationStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Same context: nothing to save or load.
        if (string.Equals(className, option.ClassName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(termKey, newTermKey, StringComparison.OrdinalIgnoreCase))
            return;
        if (!SaveProgress())
        {
            PresentationStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Selectors are set under updating so OnContextChanged does not save and load a second
        // time; LoadContext is called directly below.
        updating = true;
        ClassSelector.SelectedItem = option;
        // Safe to use First because the term was found above. The list's own casing is kept, so
        // "term 2" selects "Term 2".
        TermSelector.SelectedItem = TermSelector.ItemsSource.Cast<string>()
            .First(term => string.Equals(term, newTermKey, StringComparison.OrdinalIgnoreCase));
        updating = false;
        if (!LoadContext())
        {
            RestoreContextSelectors();
            PresentationStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SelectPresentationGroup(string groupName)
    {
        BingoGroupRow? group = groups.FirstOrDefault(item =>
            string.Equals(item.Name, groupName, StringComparison.OrdinalIgnoreCase));
        // Lookup ignores case but stores the row's own spelling, which RefreshView compares
        // exactly.
        if (group is null || group.Name == selectedGroup)
            return;
        selectedGroup = group.Name;
        RefreshView();
    }

    /// <summary>
    /// Takes a one-based square number. On a 9 x 20 grid CellCount is 180, so 1 to 180 are accepted
    /// and square 180 maps to index 179.
    /// </summary>
    public void TogglePresentationSquare(int oneBasedNumber)
    {
        if (game is null || selectedGroup is null || oneBasedNumber < 1 ||
            oneBasedNumber > game.CellCount)
            return;
        int index = oneBasedNumber - 1;
        // A false result is reported as the square belonging to its current owner. Nothing is
        // saved, but the event still fires so the listener sees the new status text.
        if (!game.ToggleClaim(index, selectedGroup))
        {
            StatusText.Text = $"Square {oneBasedNumber} belongs to {game.GetOwner(index)}.";
            PresentationStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        // The result is not checked here; a failed save stores its message in storageError, which
        // RefreshView shows instead of the normal status.
        SaveProgress();
        RefreshView();
    }

    public void ClearPresentationSquare(int oneBasedNumber)
    {
        if (game is null || oneBasedNumber < 1 || oneBasedNumber > game.CellCount ||
            !game.ClearCell(oneBasedNumber - 1))
            return;
        SaveProgress();
        RefreshView();
    }

    public void UndoPresentationChange()
    {
        // "!= true" covers both a null game and a false result from Undo.
        if (game?.Undo() != true)
            return;
        SaveProgress();
        RefreshView();
    }

    public void RedoPresentationChange()
    {
        if (game?.Redo() != true)
            return;
        SaveProgress();
        RefreshView();
    }

    /// <summary>
    /// Replaces the game with a fresh one of the same size, groups, pattern and line length,
    /// dropping all claims. BuildView rebuilds the board around the new object.
    /// </summary>
    public void ResetPresentationRound()
    {
        if (game is null)
            return;
        game = new BingoGame(game.Rows, game.Columns, game.Groups, game.Pattern, game.LineLength);
        SaveProgress();
        BuildView();
    }

    /// <summary>
    /// Changes the pattern on the existing game, so claims stay. The selectors are synced under
    /// updating so OnPatternChanged does not call back into this method.
    /// </summary>
    public void SetPresentationPattern(BingoPattern pattern, int lineLength)
    {
        if (game is null || (game.Pattern == pattern && game.LineLength == lineLength))
            return;
        game.SetPattern(pattern, lineLength);
        updating = true;
        PatternSelector.SelectedItem = Patterns.First(choice => choice.Kind == pattern);
        LineLengthSelector.SelectedItem = lineLength;
        updating = false;
        SaveProgress();
        RefreshView();
    }

    /// <summary>
    /// A new size means a new game and a new cell count, so claims are dropped and the board is
    /// rebuilt. Line length is capped by the smaller side: length 5 on a 4 x 3 grid becomes 3.
    /// </summary>
    public void SetPresentationGridSize(int rows, int columns)
    {
        if (game is null || (game.Rows == rows && game.Columns == columns))
            return;
        game = new BingoGame(
            rows,
            columns,
            game.Groups,
            game.Pattern,
            Math.Min(game.LineLength, Math.Min(rows, columns)));
        SaveProgress();
        BuildView();
    }

    /// <summary>
    /// Uses the current user's Point System store and a default Bingo store service.
    /// </summary>
    public BingoGameWindow(
        IEnumerable<RandomPickerClassOption> classes,
        string? preferredClassName = null,
        bool presentationDisplayMode = false)
        : this(
            classes,
            preferredClassName,
            ClassPointSystemStoreService.LoadForCurrentUser,
            new BingoGameStoreService(),
            presentationDisplayMode)
    {
    }

    /// <summary>
    /// Loading problems with the Bingo file (I/O, access or bad JSON) leave an empty store with
    /// saving turned off and a message kept for the status line.
    /// </summary>
    public BingoGameWindow(
        IEnumerable<RandomPickerClassOption> classes,
        string? preferredClassName,
        Func<ClassPointSystemStore> groupProvider,
        BingoGameStoreService storeService,
        bool presentationDisplayMode = false)
    {
        this.presentationDisplayMode = presentationDisplayMode;
        this.groupProvider = groupProvider;
        this.storeService = storeService;
        try { store = storeService.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            store = new BingoGameStore();
            storeReadable = false;
            storageError = "Saved Bingo progress could not be read. The existing file has been preserved.";
        }
        // Held through InitializeComponent and selector setup so no SelectionChanged handler runs
        // before a game exists; the single LoadContext at the end does the first load.
        updating = true;
        InitializeComponent();
        if (presentationDisplayMode)
            SetPresentationDisplayMode();
        List<RandomPickerClassOption> availableClasses = classes.ToList();
        ClassSelector.ItemsSource = availableClasses;
        // Preferred class if matched, else the first class, else null, which LoadContext treats as
        // no class selected.
        ClassSelector.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(
                                         availableClasses,
                                         preferredClassName) ??
                                     availableClasses.FirstOrDefault();
        TermSelector.ItemsSource = new[] { "Term 1", "Term 2", "Term 3" };
        // The term last used in the Point System is matched after trimming and ignoring case;
        // anything else falls back to Term 1.
        string savedTerm = groupProvider().LastSelectedTermKey;
        TermSelector.SelectedItem = new[] { "Term 1", "Term 2", "Term 3" }.FirstOrDefault(
            term => string.Equals(term, savedTerm?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Term 1";
        PatternSelector.ItemsSource = Patterns;
        // Range(3, 18) yields 3 to 20; rows and columns offer the same sequence.
        RowsSelector.ItemsSource = Enumerable.Range(3, 18);
        ColumnsSelector.ItemsSource = RowsSelector.ItemsSource;
        GroupsList.ItemsSource = groups;
        updating = false;
        LoadContext();
        Closing += OnClosing;
    }

    /// <summary>
    /// Saves the round of the old context before switching. If that save or the new load fails, the
    /// selectors go back to the context that is still on screen.
    /// </summary>
    private void OnContextChanged(object sender, SelectionChangedEventArgs e)
    {
        if (updating)
            return;
        if (!SaveProgress())
        {
            RestoreContextSelectors();
            return;
        }
        if (!LoadContext())
            RestoreContextSelectors();
    }

    private void RestoreContextSelectors()
    {
        updating = true;
        // Matched by exact class name; null if the class is no longer listed.
        ClassSelector.SelectedItem = ClassSelector.ItemsSource.Cast<RandomPickerClassOption>()
            .FirstOrDefault(option => option.ClassName == className);
        TermSelector.SelectedItem = termKey;
        updating = false;
    }

    /// <summary>
    /// Returns false when a load is abandoned, leaving the previous game and context untouched.
    /// Returns true otherwise, including when no class is selected.
    /// </summary>
    private bool LoadContext()
    {
        if (ClassSelector.SelectedItem is not RandomPickerClassOption option)
        {
            RefreshView();
            return true;
        }

        string selectedTerm = TermSelector.SelectedItem as string ?? "Term 1";
        ClassPointSystemStore liveStore = groupProvider();
        IReadOnlyList<string> groupNames =
            PresentationGroupPickerService.GetSavedGroupNames(liveStore, option.ClassName, selectedTerm);
        IReadOnlyDictionary<string, string> colors =
            PresentationGroupPickerService.GetSavedGroupColors(liveStore, option.ClassName, selectedTerm);
        BingoGameSnapshot? snapshot = store.Find(option.ClassName, selectedTerm);
        bool migratedSixRow = false;
        BingoGame loadedGame;
        try
        {
            // With no snapshot a default 9 x 20 Line game of length 5 is created. Restore can
            // throw InvalidDataException or ArgumentException, caught below, when the snapshot
            // does not fit the current groups or grid rules.
            loadedGame = snapshot is null
                ? new BingoGame(9, 20, groupNames, BingoPattern.Line, 5)
                : BingoGame.Restore(snapshot, groupNames);
            // A 15 x 12 round is rebuilt as 9 x 20; both have 180 squares. Line length is capped
            // at 9, the smaller side of the new grid, and the result is saved right after the
            // board is built.
            if (loadedGame.Rows == 15 && loadedGame.Columns == 12)
            {
                BingoGameSnapshot migrated = loadedGame.CreateSnapshot();
                migrated.Rows = 9;
                migrated.Columns = 20;
                migrated.LineLength = Math.Min(migrated.LineLength, 9);
                loadedGame = BingoGame.Restore(migrated, groupNames);
                migratedSixRow = true;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
        {
            // No dialogs in display mode: the status explains and the previous game stays.
            if (presentationDisplayMode)
            {
                StatusText.Text = "Saved Bingo round does not match this class's Point System groups. Open Bingo directly to start a new round.";
                return false;
            }
            if (!MessageBox.ShowChoice(
                    "Saved Bingo groups or grid settings differ from this class's current Point System groups. Start a new round?",
                    "Bingo Groups Changed",
                    "New Round",
                    "Cancel",
                    MessageBoxImage.Warning))
            {
                // If no game was loaded before, the board is hidden and both texts say so;
                // otherwise the old game stays visible and current.
                if (game is null)
                {
                    BoardViewbox.Visibility = Visibility.Collapsed;
                    EmptyText.Text = "Saved round not loaded";
                    StatusText.Text = "Bingo round not loaded";
                }
                return false;
            }
            // Starting a new default round means the mismatched snapshot is overwritten at the
            // next SaveProgress.
            loadedGame = new BingoGame(9, 20, groupNames, BingoPattern.Line, 5);
        }
        className = option.ClassName;
        termKey = selectedTerm;
        groupColors = colors;
        game = loadedGame;
        // Reset here because the cancelled path above may have replaced this text.
        EmptyText.Text = "No Point System groups saved for this class and term.";
        // The first group becomes the one that claims squares; null when the class has no groups.
        selectedGroup = groupNames.FirstOrDefault();
        BuildView();
        // Saves the converted round, then refreshes again so a failed save's message reaches the
        // status line.
        if (migratedSixRow)
        {
            SaveProgress();
            RefreshView();
        }
        return true;
    }

    /// <summary>
    /// Rebuilds group rows and every square button from the current game, then repaints through
    /// RefreshView. It is needed whenever the groups, the grid size or the game object change.
    /// </summary>
    private void BuildView()
    {
        if (game is null)
            return;
        groups.Clear();
        groups.AddRange(game.Groups.Select((name, index) =>
        {
            // The colour saved for the name is used when present, else a default chosen by the
            // group's position.
            string color = groupColors.TryGetValue(name, out string? savedColor)
                ? savedColor
                : PresentationGroupPickerService.GetDefaultGroupColor(index);
            SolidColorBrush textColor = PresentationGroupPickerService.ShouldUseDarkText(color)
                ? Brushes.Black
                : Brushes.White;
            return new BingoGroupRow(name, index + 1, BrushFrom(color), textColor);
        }));
        GroupsList.Items.Refresh();
        updating = true;
        RowsSelector.SelectedItem = game.Rows;
        ColumnsSelector.SelectedItem = game.Columns;
        PatternSelector.SelectedItem = Patterns.First(pattern => pattern.Kind == game.Pattern);
        // Lengths run from 3 to the smaller side: 9 x 20 gives Range(3, 7), which is 3 to 9.
        LineLengthSelector.ItemsSource = Enumerable.Range(3, Math.Min(game.Rows, game.Columns) - 2);
        LineLengthSelector.SelectedItem = game.LineLength;
        updating = false;
        BoardGrid.Children.Clear();
        cells.Clear();
        cellGroupLabels.Clear();
        BoardGrid.Rows = game.Rows;
        BoardGrid.Columns = game.Columns;
        // 56 units per square, so 9 x 20 gives a 1120 x 504 board.
        BoardGrid.Width = game.Columns * 56;
        BoardGrid.Height = game.Rows * 56;
        for (int index = 0; index < game.CellCount; index++)
        {
            var number = new TextBlock
            {
                Text = (index + 1).ToString(),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var group = new TextBlock
            {
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            // The number sits in a DownOnly Viewbox that shrinks long numbers to fit but never
            // enlarges them. RefreshView reaches it through Content, Children[0] and Child, so
            // this nesting must stay as built.
            content.Children.Add(new Viewbox
            {
                Child = number,
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(4, 1, 4, 0)
            });
            Grid.SetRow(group, 1);
            content.Children.Add(group);
            // Tag holds the zero-based index that OnCellClick reads.
            var cell = new Button { Tag = index, Content = content, Style = (Style)FindResource("BingoCell") };
            cell.Focusable = !presentationDisplayMode;
            cell.Click += OnCellClick;
            var clearSquare = new MenuItem
            {
                Header = "Clear square",
                CommandParameter = index,
                Icon = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Eraser, Width = 16, Height = 16 }
            };
            clearSquare.Click += OnCellClear;
            cell.ContextMenu = new ContextMenu();
            cell.ContextMenu.Items.Add(clearSquare);
            // The clear item is enabled only when the square has an owner, checked against the
            // game at the moment the menu opens.
            cell.ContextMenu.Opened += (_, _) => clearSquare.IsEnabled = game.GetOwner((int)clearSquare.CommandParameter) is not null;
            BoardGrid.Children.Add(cell);
            cells.Add(cell);
            cellGroupLabels.Add(group);
        }
        RefreshView();
    }

    /// <summary>
    /// The UI handlers ignore input in display mode and forward to the public methods, adding 1
    /// because those take one-based numbers.
    /// </summary>
    private void OnSelectGroup(object sender, RoutedEventArgs e)
    {
        if (presentationDisplayMode)
            return;
        if ((sender as FrameworkElement)?.DataContext is BingoGroupRow group)
            SelectPresentationGroup(group.Name);
    }

    private void OnCellClick(object sender, RoutedEventArgs e)
    {
        if (presentationDisplayMode)
            return;
        if ((sender as Button)?.Tag is int index)
            TogglePresentationSquare(index + 1);
    }

    private void OnCellClear(object sender, RoutedEventArgs e)
    {
        if (presentationDisplayMode)
            return;
        if (game is null || (sender as MenuItem)?.CommandParameter is not int index || game.GetOwner(index) is null)
            return;
        // Marks the click handled so the routed event goes no further.
        e.Handled = true;
        ClearPresentationSquare(index + 1);
    }

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        UndoPresentationChange();
    }

    private void OnRedo(object sender, RoutedEventArgs e)
    {
        RedoPresentationChange();
    }

    private void OnPatternChanged(object sender, SelectionChangedEventArgs e)
    {
        // Needs both a pattern and a line length selected; with either missing, nothing changes.
        if (updating || game is null || PatternSelector.SelectedItem is not PatternChoice pattern ||
            LineLengthSelector.SelectedItem is not int lineLength)
            return;
        SetPresentationPattern(pattern.Kind, lineLength);
    }

    /// <summary>
    /// Only a real size change is applied. If the user declines the new round, the selectors go
    /// back to the current size.
    /// </summary>
    private void OnApplySize(object sender, RoutedEventArgs e)
    {
        if (game is null || RowsSelector.SelectedItem is not int rows || ColumnsSelector.SelectedItem is not int columns ||
            (rows == game.Rows && columns == game.Columns))
            return;
        if (!ConfirmNewRound())
        {
            RowsSelector.SelectedItem = game.Rows;
            ColumnsSelector.SelectedItem = game.Columns;
            return;
        }
        SetPresentationGridSize(rows, columns);
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        if (game is null || !ConfirmNewRound()) return;
        ResetPresentationRound();
    }

    private bool ConfirmNewRound()
    {
        // Rounds with no claimed squares are replaced without asking.
        return game?.ClaimedCount == 0 || MessageBox.ShowChoice(
            "Clear the shared grid and start a new round? Point System scores will not change.",
            "New Bingo Round",
            "New Round",
            "Keep Playing",
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Saves first so claims survive, then reloads groups and colours from the live Point System
    /// store.
    /// </summary>
    private void OnReloadGroups(object sender, RoutedEventArgs e)
    {
        if (!SaveProgress()) return;
        LoadContext();
    }

    private void OnFullScreen(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button is not down, so that case
        // is ignored.
        if (WindowState != WindowState.Normal || e.LeftButton != MouseButtonState.Pressed) return;
        try { DragMove(); }
        catch (InvalidOperationException) { }
    }

    private void OnToggleSettings(object sender, RoutedEventArgs e)
    {
        if (SettingsPanel.Visibility == Visibility.Visible)
        {
            OnCloseSettings(sender, e);
            return;
        }

        SettingsPanel.Visibility = Visibility.Visible;
        // Focus moves into the opened panel, and back to the settings button when it closes.
        SettingsPanel.Focus();
    }

    private void OnCloseSettings(object sender, RoutedEventArgs e)
    {
        SettingsPanel.Visibility = Visibility.Collapsed;
        SettingsButton.Focus();
    }

    /// <summary>
    /// Shows the header while the pointer is near the top edge, over the header panel, or while a
    /// header menu is open. In display mode it stays hidden.
    /// </summary>
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (presentationDisplayMode)
        {
            HeaderOverlay.Visibility = Visibility.Collapsed;
            base.OnPreviewMouseMove(e);
            return;
        }
        Point windowPoint = e.GetPosition(this);
        if (windowPoint.Y <= HeaderRevealEdge && HeaderOverlay.Visibility != Visibility.Visible)
        {
            HeaderOverlay.Visibility = Visibility.Visible;
            // UpdateLayout measures a header that has just appeared, so the ActualWidth and
            // ActualHeight checks below work on this same move.
            HeaderOverlay.UpdateLayout();
        }

        Point panelPoint = e.GetPosition(HeaderPanel);
        bool pointerOverHeader = HeaderOverlay.Visibility == Visibility.Visible &&
                                 panelPoint.X >= 0 && panelPoint.X < HeaderPanel.ActualWidth &&
                                 panelPoint.Y >= 0 && panelPoint.Y < HeaderPanel.ActualHeight;
        HeaderOverlay.Visibility = windowPoint.Y <= HeaderRevealEdge || pointerOverHeader || IsHeaderMenuOpen()
            ? Visibility.Visible
            : Visibility.Collapsed;
        base.OnPreviewMouseMove(e);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Leaving the window hides the header unless one of its menus is open; in display mode it
        // always hides.
        if (presentationDisplayMode || !IsHeaderMenuOpen())
            HeaderOverlay.Visibility = Visibility.Collapsed;
        base.OnMouseLeave(e);
    }

    private bool IsHeaderMenuOpen()
    {
        // Only the settings panel and the class, term and pattern drop-downs count here.
        return SettingsPanel.Visibility == Visibility.Visible ||
               ClassSelector.IsDropDownOpen ||
               TermSelector.IsDropDownOpen ||
               PatternSelector.IsDropDownOpen;
    }

    /// <summary>
    /// A press outside the settings panel closes it. Presses on the settings button are left to
    /// OnToggleSettings, which would otherwise reopen the panel just closed here.
    /// </summary>
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        if (SettingsPanel.Visibility == Visibility.Visible &&
            e.OriginalSource is DependencyObject source &&
            !IsWithin(source, SettingsPanel) && !IsWithin(source, SettingsButton))
            SettingsPanel.Visibility = Visibility.Collapsed;
        base.OnPreviewMouseDown(e);
    }

    /// <summary>
    /// Walks up visual parents, falling back to logical parents for elements that have no visual
    /// parent or are not Visuals, such as content elements.
    /// </summary>
    private static bool IsWithin(DependencyObject source, DependencyObject ancestor)
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            if (current == ancestor)
                return true;
            DependencyObject? parent = current is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : null;
            parent ??= System.Windows.LogicalTreeHelper.GetParent(current);
            current = parent;
        }
        return false;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // While any drop-down is open, Enter goes to the ComboBox as normal. Otherwise Enter
        // closes an open settings panel.
        if (e.Key == Key.Enter && (ClassSelector.IsDropDownOpen || TermSelector.IsDropDownOpen ||
                                   PatternSelector.IsDropDownOpen || LineLengthSelector.IsDropDownOpen ||
                                   RowsSelector.IsDropDownOpen || ColumnsSelector.IsDropDownOpen))
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        if (e.Key == Key.Enter && SettingsPanel.Visibility == Visibility.Visible)
        {
            OnCloseSettings(this, e);
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Returns true without writing when there is nothing to save: no game, no groups or no class.
    /// Returns false when the store could not be read or the write fails. The snapshot is put into
    /// the in-memory store before the write, so it is kept there even if the write fails.
    /// </summary>
    private bool SaveProgress()
    {
        if (game is null || game.Groups.Count == 0 || string.IsNullOrWhiteSpace(className)) return true;
        if (!storeReadable) return false;
        store.Put(className, termKey, game.CreateSnapshot());
        try
        {
            storeService.Save(store);
            storageError = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            storageError = "Bingo progress could not be saved. Your current round is still open.";
            // Set directly because some callers do not refresh after a failed save.
            StatusText.Text = storageError;
            return false;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (SaveProgress()) return;
        // Cancel is set when the user chooses Keep Playing, so the window stays open with the
        // round intact.
        e.Cancel = !MessageBox.ShowChoice(
            "Bingo progress could not be saved. Close without saving this round?",
            "Unsaved Bingo Round",
            "Close Without Saving",
            "Keep Playing",
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Repaints every square and group row from the game without rebuilding controls. Unclaimed
    /// squares use resource references so theme brushes apply. Squares in a completed pattern get a
    /// gold border 3 thick instead of 1.
    /// </summary>
    private void RefreshView()
    {
        bool hasGroups = game?.Groups.Count > 0;
        BoardViewbox.Visibility = hasGroups ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Visibility = hasGroups ? Visibility.Collapsed : Visibility.Visible;
        UndoButton.IsEnabled = game?.CanUndo ?? false;
        RedoButton.IsEnabled = game?.CanRedo ?? false;
        ResetButton.IsEnabled = hasGroups;
        if (game is null)
        {
            PresentationStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        IReadOnlyDictionary<string, IReadOnlyList<int[]>> completedPatterns = game.GetCompletedPatterns();
        HashSet<int> winningCells = completedPatterns.Values.SelectMany(patterns => patterns)
            .SelectMany(pattern => pattern).ToHashSet();
        for (int index = 0; index < cells.Count; index++)
        {
            string? owner = game.GetOwner(index);
            BingoGroupRow? group = groups.FirstOrDefault(item => item.Name == owner);
            Button cell = cells[index];
            if (group is null)
            {
                cell.SetResourceReference(Control.BackgroundProperty, "ControlSurfaceBrush");
                cell.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            }
            else
            {
                cell.Background = group.Color;
                cell.Foreground = group.TextColor;
            }
            if (winningCells.Contains(index))
                cell.BorderBrush = BrushFrom("#FFC857");
            else
                cell.SetResourceReference(Control.BorderBrushProperty, "StrokeBrush");
            cell.BorderThickness = new Thickness(winningCells.Contains(index) ? 3 : 1);
            cell.ToolTip = owner is null ? $"Square {index + 1}" : $"Square {index + 1} | {owner}";
            // The accessible name mirrors the tooltip, for example "Square 12 | Team A".
            System.Windows.Automation.AutomationProperties.SetName(cell, cell.ToolTip.ToString());
            cellGroupLabels[index].Text = group is null ? string.Empty : $"G{group.Number}";
            if (group is null)
                cellGroupLabels[index].SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            else
                cellGroupLabels[index].Foreground = group.TextColor;
            var number = (TextBlock)((Viewbox)((Grid)cell.Content).Children[0]).Child;
            if (group is null)
                number.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            else
                number.Foreground = group.TextColor;
        }
        foreach (BingoGroupRow group in groups)
        {
            group.IsSelected = group.Name == selectedGroup;
            // Summary reads like "4 squares | BINGO (2)", the count being that group's completed
            // patterns.
            group.Summary = $"{game.GetClaimedCount(group.Name)} squares" +
                            (completedPatterns[group.Name].Count > 0
                                ? $" | BINGO ({completedPatterns[group.Name].Count})"
                                : string.Empty);
        }
        GridCountText.Text = $"{game.Rows} x {game.Columns} | {game.ClaimedCount}/{game.CellCount} claimed";
        // The line-length choice shows only for pattern values up to and including Diagonal in the
        // enum order.
        LineLengthPanel.Visibility = game.Pattern <= BingoPattern.Diagonal ? Visibility.Visible : Visibility.Collapsed;
        // A pending storage error takes priority over the normal "group | class" status.
        StatusText.Text = storageError ?? (hasGroups ? $"{selectedGroup} | {className}" : "No groups available");
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static SolidColorBrush BrushFrom(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Frozen brushes are immutable and can be shared by every square of a group.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Notifies bindings when IsSelected or Summary change, so RefreshView updates the list without
    /// calling Items.Refresh. Name, number and colours are fixed until BuildView creates new rows.
    /// </summary>
    private sealed class BingoGroupRow : ObservableObject
    {
        private bool isSelected;
        private string summary;

        public BingoGroupRow(string name, int number, Brush color, Brush textColor)
        {
            Name = name;
            Number = number;
            Color = color;
            TextColor = textColor;
            summary = string.Empty;
        }

        public string Name { get; }
        public int Number { get; }
        public Brush Color { get; }
        public Brush TextColor { get; }
        public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
        public string Summary { get => summary; set => SetProperty(ref summary, value); }
    }

    /// <summary>
    /// Pairs a pattern value with the label listed in PatternSelector.
    /// </summary>
    private sealed record PatternChoice(BingoPattern Kind, string Name);
}
