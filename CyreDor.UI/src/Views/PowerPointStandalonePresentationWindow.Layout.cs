/*
 * Builds the presentation window's whole visual tree in code instead of markup.
 * InitializeComponent creates a three-row root grid (header, stretching content, footer), makes it
 * the window content, and then runs four builders in a fixed order. Each builder creates its
 * controls, stores them in the internal fields, wires their events to the class's handlers, and
 * attaches its finished part to PresentationRoot or to PresentationControlOverlayHost. The tool
 * control bars start collapsed through CreateControlBar, so nothing but the header, slide area,
 * loading overlay and footer is visible until a bar's Visibility is changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyreDor.Application.Services;
using Microsoft.Win32;
using QRCoder;
using Color = System.Windows.Media.Color;
using DateTime = System.DateTime;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Processes = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Rectangle = System.Windows.Shapes.Rectangle;
using RadioButton = System.Windows.Controls.RadioButton;
using RoutedEventHandler = System.Windows.RoutedEventHandler;
using Size = System.Windows.Size;
using Task = System.Threading.Tasks.Task;
using Thumb = System.Windows.Controls.Primitives.Thumb;
using TextBox = System.Windows.Controls.TextBox;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    /// <summary>
    /// Pairs a bingo pattern value with the text shown for it.
    /// </summary>
    private sealed record BingoPatternOption(BingoPattern Pattern, string Name);
    /// <summary>
    /// Seven pattern choices in a fixed order, with Line first; the array is static, so every
    /// window shares the same option instances.
    /// </summary>
    private static readonly BingoPatternOption[] BingoPatternOptions =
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
    /// Static brushes are created once per process and shared by every window instance; the colours
    /// are fixed RGB values rather than theme resources.
    /// </summary>
    private static readonly Brush BingoUnclaimedBrush = new SolidColorBrush(Color.FromRgb(15, 35, 41));
    private static readonly Brush BingoCellBorderBrush = new SolidColorBrush(Color.FromRgb(42, 89, 99));
    private static readonly Guid BluetoothPresentationService = new("7A98DF36-2604-4F48-A78F-6B342F30AA11");
    /// <summary>
    /// With an initial and maximum count of 1 the semaphore admits one holder at a time, and
    /// because it is static that limit spans every window in the process, not just this one.
    /// </summary>
    private static readonly SemaphoreSlim BluetoothPresentationLease = new(1, 1);
    /// <summary>
    /// Three fixed term labels, shared by all instances.
    /// </summary>
    private static readonly IReadOnlyList<string> PointSlideshowTermOptions = ["Term 1", "Term 2", "Term 3"];
    /// <summary>
    /// The value -1 as a native-sized integer, the handle Win32 SetWindowPos takes as its
    /// insert-after argument to place a window above all non-topmost windows.
    /// </summary>
    private static readonly nint HwndTopMost = new(-1);
    /// <summary>
    /// The first pair of picker brushes is for the selecting state and the second pair for the
    /// selected state, each giving a control background and a border colour.
    /// </summary>
    private static readonly Brush RandomPickerSelectingControlBackgroundBrush = new SolidColorBrush(Color.FromRgb(12, 29, 34));
    private static readonly Brush RandomPickerSelectingControlBorderBrush = new SolidColorBrush(Color.FromRgb(56, 191, 211));
    private static readonly Brush RandomPickerSelectedControlBackgroundBrush = new SolidColorBrush(Color.FromRgb(14, 93, 53));
    private static readonly Brush RandomPickerSelectedControlBorderBrush = new SolidColorBrush(Color.FromRgb(25, 214, 111));
    /// <summary>
    /// Holds the two string keys that go with one group-picker selection.
    /// </summary>
    private sealed record GroupPickerSelectionContext(string HistoryKey, string TermKey);

    /// <summary>
    /// These fields are assigned only by InitializeComponent and the Build methods below, so they
    /// stay null until InitializeComponent has run.
    /// </summary>
    internal Grid PresentationRoot;
    internal RowDefinition HeaderRow;
    internal RowDefinition FooterRow;
    internal Border HeaderBar;
    internal TextBlock PresentationTitleText;
    internal Button ChooseSlideButton;
    internal Button RandomPickerOptionsButton;
    internal Popup RandomPickerOptionsPopup;
    internal RadioButton IndividualPickerMode;
    internal RadioButton GroupPickerMode;
    internal ComboBox PresentationPickerClassComboBox;
    internal StackPanel GroupPickerOptionsPanel;
    internal ComboBox PresentationGroupTermComboBox;
    internal TextBlock PresentationGroupCountText;
    internal ItemsControl PresentationSavedGroupsList;
    internal TextBlock PresentationGroupEmptyText;
    internal Button StartPresentationPickerButton;
    internal TextBlock StartPresentationPickerText;
    internal Button OralRecitationButton;
    internal Button TimerButton;
    internal Button PointSlideshowButton;
    internal Button BingoButton;
    internal Border RandomPickerControlBar;
    internal TextBlock RandomPickerControllerClassText;
    internal TextBlock RandomPickerControllerStudentText;
    internal TextBlock RandomPickerDisplaySizeText;
    internal Slider RandomPickerDisplaySizeSlider;
    internal Button RandomPickerHistoryButton;
    internal TextBlock RandomPickerHistoryButtonText;
    internal Popup RandomPickerHistoryPopup;
    internal TextBlock RandomPickerHistoryHeaderText;
    internal TextBlock RandomPickerHistoryClassText;
    internal ListBox RandomPickerHistoryListBox;
    internal TextBlock RandomPickerHistoryEmptyText;
    internal CheckBox RandomPickerAllowRepeatCheckBox;
    internal Button RandomPickerSpinAgainButton;
    internal TextBlock RandomPickerSpinAgainText;
    internal Border TimerControlBar;
    internal TextBlock TimerControllerTimeText;
    internal TextBlock TimerControllerStatusText;
    internal TextBox TimerMinutesTextBox;
    internal TextBox TimerSecondsTextBox;
    internal Button TimerStartControlButton;
    internal Button TimerPauseControlButton;
    internal Button TimerMusicControlButton;
    internal TextBlock TimerMusicControlText;
    internal Button TimerAlarmControlButton;
    internal TextBlock TimerAlarmControlText;
    internal Slider TimerMusicVolumeSlider;
    internal TextBlock TimerDisplaySizeText;
    internal Slider TimerDisplaySizeSlider;
    internal Border PointSlideshowControlBar;
    internal TextBlock PointSlideshowControllerClassText;
    internal ComboBox PointSlideshowTermComboBox;
    internal TextBlock PointSlideshowControllerLearnerText;
    internal CheckBox PointSlideshowShowPointsCheckBox;
    internal CheckBox PointSlideshowShowIncompleteTasksCheckBox;
    internal Button PointSlideshowPreviousControlButton;
    internal Button PointSlideshowMusicControlButton;
    internal TextBlock PointSlideshowMusicControlText;
    internal Button PointSlideshowPlayPauseControlButton;
    internal TextBlock PointSlideshowPlayPauseControlText;
    internal Button PointSlideshowNextControlButton;
    internal StackPanel PresentationControlOverlayHost;
    internal Border BingoControlBar;
    internal Button BingoControllerCloseButton;
    internal ComboBox BingoControllerClassComboBox;
    internal ComboBox BingoControllerTermComboBox;
    internal ComboBox BingoControllerPatternComboBox;
    internal StackPanel BingoControllerLineLengthPanel;
    internal ComboBox BingoControllerLineLengthComboBox;
    internal TextBlock BingoControllerStatusText;
    internal ItemsControl BingoControllerGroupsList;
    internal ComboBox BingoControllerGroupsComboBox;
    internal TextBlock BingoControllerGridCountText;
    internal ComboBox BingoControllerRowsComboBox;
    internal ComboBox BingoControllerColumnsComboBox;
    internal Border BingoControllerBoardArea;
    internal UniformGrid BingoControllerBoardGrid;
    internal Button BingoControllerUndoButton;
    internal Button BingoControllerRedoButton;
    internal Button BingoControllerResetButton;
    internal Border OralRecitationControlBar;
    internal Grid OralRecitationHeaderHost;
    internal TextBlock OralRecitationControllerClassText;
    internal Button OralRecitationCloseControlButton;
    internal TextBlock OralRecitationControllerStudentText;
    internal TextBlock OralRecitationControllerRemainingText;
    internal Button OralRecitationPickStudentButton;
    internal TextBlock OralRecitationPickStudentText;
    internal Button OralRecitationResetPickerButton;
    internal TextBlock OralRecitationControllerStatusText;
    internal ColumnDefinition CurrentPreviewColumn;
    internal ColumnDefinition PreviewSplitterColumn;
    internal ColumnDefinition MainSlideColumn;
    internal Border CurrentSlidePreviewPanel;
    internal TextBlock CurrentSlidePreviewStatusText;
    internal Image CurrentSlidePreviewImage;
    internal TextBlock CurrentSlidePreviewEmptyText;
    internal TextBlock CurrentSlideNotesText;
    internal GridSplitter PreviewGridSplitter;
    internal Border SlideFrame;
    internal Image SlideImage;
    internal Canvas VideoOverlayCanvas;
    internal Border PresentationLoadingOverlay;
    internal TextBlock LoadingTitleText;
    internal TextBlock LoadingStatusText;
    internal ProgressBar LoadingProgressBar;
    internal Border FooterBar;
    internal Button MobileRemoteButton;
    internal TextBlock MobileRemoteText;
    internal Button BluetoothRemoteButton;
    internal TextBlock BluetoothRemoteText;
    internal Button PreviousButton;
    internal TextBlock SlideCounterText;
    internal Button NextButton;

    /// <summary>
    /// Subscribes the window's key and load events, then builds a root grid whose header and footer
    /// rows size to their content while the star row takes the remaining height; in a 1000-pixel
    /// window with a 60-pixel header and a 40-pixel footer the middle row gets 900. The root
    /// becomes Content before the builders run, and the builder order sets the order of the root's
    /// children: header, tool bars, overlay host, slide area, footer.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewKeyDown += OnWindowPreviewKeyDown;
        KeyDown += OnWindowKeyDown;
        Loaded += OnWindowLoaded;

        PresentationRoot = new Grid();
        PresentationRoot.SizeChanged += OnBingoPresentationRootSizeChanged;
        HeaderRow = new RowDefinition { Height = GridLength.Auto };
        FooterRow = new RowDefinition { Height = GridLength.Auto };
        PresentationRoot.RowDefinitions.Add(HeaderRow);
        PresentationRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        PresentationRoot.RowDefinitions.Add(FooterRow);
        Content = PresentationRoot;

        BuildHeader();
        BuildControlBars();
        BuildSlideArea();
        BuildFooter();
    }

    /// <summary>
    /// Builds row 0: the title, the tool buttons, and the picker options popup that hangs from the
    /// Picker button.
    /// </summary>
    private void BuildHeader()
    {
        PresentationTitleText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        ChooseSlideButton = CreateButton("Slides", OnChooseSlideClick);
        RandomPickerOptionsButton = CreateButton("Picker", OnSpinWheelClick);

        // The two radio buttons share a GroupName, so checking one unchecks the other; only
        // Checked is handled, so the handler runs for the mode that was just chosen, not for the
        // one being cleared.
        IndividualPickerMode = new RadioButton { Content = "Individual", GroupName = "PresentationPickerMode" };
        IndividualPickerMode.Checked += OnPickerModeChanged;
        GroupPickerMode = new RadioButton { Content = "Group", GroupName = "PresentationPickerMode" };
        GroupPickerMode.Checked += OnPickerModeChanged;
        PresentationPickerClassComboBox = new ComboBox();
        // The class and term selectors report to the same handler, so a change in either reaches
        // one place.
        PresentationPickerClassComboBox.SelectionChanged += OnPresentationPickerClassOrTermChanged;
        PresentationGroupTermComboBox = new ComboBox();
        PresentationGroupTermComboBox.SelectionChanged += OnPresentationPickerClassOrTermChanged;
        PresentationGroupCountText = new TextBlock();
        PresentationSavedGroupsList = new ItemsControl();
        PresentationGroupEmptyText = new TextBlock();
        // Groups the term selector, group count, saved groups list and empty text in one panel
        // nested inside the popup, so the group-only controls can be shown or hidden together
        // through a single field.
        GroupPickerOptionsPanel = CreatePanel(Orientation.Vertical,
            PresentationGroupTermComboBox, PresentationGroupCountText, PresentationSavedGroupsList, PresentationGroupEmptyText);
        StartPresentationPickerText = new TextBlock();
        // The button's content is a TextBlock held in a field, so its caption can be changed
        // through StartPresentationPickerText without replacing the button's Content.
        StartPresentationPickerButton = CreateButton(StartPresentationPickerText, OnStartPresentationPickerClick);
        // The popup opens below the Picker button, and because StaysOpen is false it closes when
        // the user clicks outside it.
        RandomPickerOptionsPopup = new Popup
        {
            PlacementTarget = RandomPickerOptionsButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = CreatePopupBorder(CreatePanel(Orientation.Vertical,
                CreatePanel(Orientation.Horizontal, IndividualPickerMode, GroupPickerMode),
                PresentationPickerClassComboBox,
                GroupPickerOptionsPanel,
                StartPresentationPickerButton))
        };

        OralRecitationButton = CreateButton("Oral recitation", OnOralRecitationClick);
        TimerButton = CreateButton("Timer", OnTimerClick);
        PointSlideshowButton = CreateButton("Points", OnPointSlideshowClick);
        BingoButton = CreateButton("Bingo", OnBingoClick);
        // These three buttons are kept only in locals, so no field refers to them after
        // construction.
        var treasureButton = CreateButton("Treasure hunt", OnTreasureHuntClick);
        var quizMakerButton = CreateButton("Quiz maker", OnQuizMakerClick);
        var closeButton = CreateButton("Close", OnCloseClick);

        // The popup sits in the panel beside the buttons but takes no space there; its child is
        // shown in the popup's own window.
        var headerButtons = CreatePanel(Orientation.Horizontal,
            ChooseSlideButton, RandomPickerOptionsButton, RandomPickerOptionsPopup,
            OralRecitationButton, TimerButton, PointSlideshowButton, BingoButton, treasureButton, quizMakerButton,
            closeButton);
        // DockPanel fills its last child by default, so the title added after the right-docked
        // buttons takes all the width they leave.
        var headerContent = new DockPanel();
        DockPanel.SetDock(headerButtons, Dock.Right);
        headerContent.Children.Add(headerButtons);
        headerContent.Children.Add(PresentationTitleText);

        // The header bar goes in row 0, the auto-sized HeaderRow.
        HeaderBar = new Border { Child = headerContent };
        Grid.SetRow(HeaderBar, 0);
        PresentationRoot.Children.Add(HeaderBar);
    }

    /// <summary>
    /// Builds the picker, timer and point-slideshow bars, stacks them over the slide row, creates
    /// the overlay host, and then builds the bars that go into that host.
    /// </summary>
    private void BuildControlBars()
    {
        RandomPickerControllerClassText = new TextBlock();
        RandomPickerControllerStudentText = new TextBlock();
        RandomPickerDisplaySizeText = new TextBlock();
        RandomPickerDisplaySizeSlider = new Slider();
        RandomPickerDisplaySizeSlider.ValueChanged += OnRandomPickerDisplaySizeChanged;
        RandomPickerHistoryButtonText = new TextBlock();
        // The history button also shows a TextBlock held in a field, so its label can be updated
        // in place.
        RandomPickerHistoryButton = CreateButton(RandomPickerHistoryButtonText, OnRandomPickerHistoryClick);
        RandomPickerHistoryHeaderText = new TextBlock();
        RandomPickerHistoryClassText = new TextBlock();
        RandomPickerHistoryListBox = new ListBox();
        RandomPickerHistoryEmptyText = new TextBlock();
        var clearHistoryButton = CreateButton("Clear", OnRandomPickerClearHistoryClick);
        // This popup opens above the history button, whereas the options popup opens below, and it
        // also closes on an outside click.
        RandomPickerHistoryPopup = new Popup
        {
            PlacementTarget = RandomPickerHistoryButton,
            Placement = PlacementMode.Top,
            StaysOpen = false,
            Child = CreatePopupBorder(CreatePanel(Orientation.Vertical,
                RandomPickerHistoryHeaderText, RandomPickerHistoryClassText, RandomPickerHistoryListBox,
                RandomPickerHistoryEmptyText, clearHistoryButton))
        };
        RandomPickerAllowRepeatCheckBox = new CheckBox { Content = "Allow repeats" };
        RandomPickerSpinAgainText = new TextBlock();
        RandomPickerSpinAgainButton = CreateButton(RandomPickerSpinAgainText, OnRandomStudentSpinControlClick);
        var randomPickerCloseButton = CreateButton("Close", OnRandomStudentCloseControlClick);
        // CreateControlBar returns the bar collapsed, so the picker bar is hidden until its
        // Visibility is changed.
        RandomPickerControlBar = CreateControlBar(CreatePanel(Orientation.Horizontal,
            CreatePanel(Orientation.Vertical, RandomPickerControllerClassText, RandomPickerControllerStudentText),
            CreatePanel(Orientation.Vertical, RandomPickerDisplaySizeText, RandomPickerDisplaySizeSlider),
            RandomPickerHistoryButton, RandomPickerHistoryPopup, RandomPickerAllowRepeatCheckBox,
            RandomPickerSpinAgainButton, randomPickerCloseButton));

        TimerControllerTimeText = new TextBlock();
        TimerControllerStatusText = new TextBlock();
        TimerMinutesTextBox = new TextBox();
        // Both duration boxes share the same three handlers; PreviewTextInput fires before the
        // text is inserted, so the handler can reject characters before the box changes.
        TimerMinutesTextBox.PreviewTextInput += OnTimerDurationPreviewTextInput;
        // PreviewKeyDown also sees keys such as Space, which raise no text input event.
        TimerMinutesTextBox.PreviewKeyDown += OnTimerDurationPreviewKeyDown;
        // LostFocus gives the handler a point to act on the box's value once editing of that box
        // ends.
        TimerMinutesTextBox.LostFocus += OnTimerDurationLostFocus;
        TimerSecondsTextBox = new TextBox();
        TimerSecondsTextBox.PreviewTextInput += OnTimerDurationPreviewTextInput;
        TimerSecondsTextBox.PreviewKeyDown += OnTimerDurationPreviewKeyDown;
        TimerSecondsTextBox.LostFocus += OnTimerDurationLostFocus;
        // Start, Pause and Reset are three separate buttons, each with its own handler.
        TimerStartControlButton = CreateButton("Start", OnTimerStartControlClick);
        TimerPauseControlButton = CreateButton("Pause", OnTimerPauseControlClick);
        var timerResetButton = CreateButton("Reset", OnTimerResetControlClick);
        TimerMusicControlText = new TextBlock();
        // The music and alarm buttons both show TextBlocks held in fields, so their labels can
        // change without replacing the buttons.
        TimerMusicControlButton = CreateButton(TimerMusicControlText, OnTimerMusicControlClick);
        TimerAlarmControlText = new TextBlock();
        TimerAlarmControlButton = CreateButton(TimerAlarmControlText, OnTimerAlarmControlClick);
        TimerMusicVolumeSlider = new Slider();
        TimerMusicVolumeSlider.ValueChanged += OnTimerMusicVolumeChanged;
        TimerDisplaySizeText = new TextBlock();
        TimerDisplaySizeSlider = new Slider();
        TimerDisplaySizeSlider.ValueChanged += OnTimerDisplaySizeChanged;
        var timerCloseButton = CreateButton("Close", OnTimerCloseControlClick);
        // The timer bar lays out, left to right, the time and status texts, the minute and second
        // boxes, the run buttons, sound controls, the size control and Close.
        TimerControlBar = CreateControlBar(CreatePanel(Orientation.Horizontal,
            CreatePanel(Orientation.Vertical, TimerControllerTimeText, TimerControllerStatusText),
            TimerMinutesTextBox, TimerSecondsTextBox,
            TimerStartControlButton, TimerPauseControlButton, timerResetButton,
            TimerMusicControlButton, TimerAlarmControlButton, TimerMusicVolumeSlider,
            CreatePanel(Orientation.Vertical, TimerDisplaySizeText, TimerDisplaySizeSlider),
            timerCloseButton));

        PointSlideshowControllerClassText = new TextBlock();
        PointSlideshowTermComboBox = new ComboBox();
        PointSlideshowTermComboBox.SelectionChanged += OnPointSlideshowTermSelectionChanged;
        PointSlideshowControllerLearnerText = new TextBlock();
        PointSlideshowShowPointsCheckBox = new CheckBox { Content = "Show points" };
        // Checked and Unchecked on both boxes go to one handler, so every toggle of either option
        // reaches the same method.
        PointSlideshowShowPointsCheckBox.Checked += OnPointSlideshowContentOptionChanged;
        PointSlideshowShowPointsCheckBox.Unchecked += OnPointSlideshowContentOptionChanged;
        PointSlideshowShowIncompleteTasksCheckBox = new CheckBox { Content = "Show incomplete tasks" };
        PointSlideshowShowIncompleteTasksCheckBox.Checked += OnPointSlideshowContentOptionChanged;
        PointSlideshowShowIncompleteTasksCheckBox.Unchecked += OnPointSlideshowContentOptionChanged;
        PointSlideshowPreviousControlButton = CreateButton("Previous", OnPointSlideshowPreviousControlClick);
        PointSlideshowMusicControlText = new TextBlock();
        PointSlideshowMusicControlButton = CreateButton(PointSlideshowMusicControlText, OnPointSlideshowMusicControlClick);
        var chooseMusicButton = CreateButton("Music...", OnPointSlideshowChooseMusicControlClick);
        PointSlideshowPlayPauseControlText = new TextBlock();
        // The play/pause button shows a TextBlock held in a field, so one button can show either
        // state through its text.
        PointSlideshowPlayPauseControlButton = CreateButton(PointSlideshowPlayPauseControlText, OnPointSlideshowPlayPauseControlClick);
        PointSlideshowNextControlButton = CreateButton("Next", OnPointSlideshowNextControlClick);
        var pointSlideshowCloseButton = CreateButton("Close", OnPointSlideshowCloseControlClick);
        PointSlideshowControlBar = CreateControlBar(CreatePanel(Orientation.Horizontal,
            CreatePanel(Orientation.Vertical, PointSlideshowControllerClassText, PointSlideshowTermComboBox, PointSlideshowControllerLearnerText),
            CreatePanel(Orientation.Vertical, PointSlideshowShowPointsCheckBox, PointSlideshowShowIncompleteTasksCheckBox),
            PointSlideshowPreviousControlButton, PointSlideshowMusicControlButton, chooseMusicButton,
            PointSlideshowPlayPauseControlButton, PointSlideshowNextControlButton, pointSlideshowCloseButton));

        // The three bars are stacked in one panel; a collapsed bar takes no height, so whichever
        // bar is visible sits at the top of the panel.
        var toolBars = CreatePanel(Orientation.Vertical, RandomPickerControlBar, TimerControlBar, PointSlideshowControlBar);
        // Top alignment keeps the panel at the height of its visible bars instead of stretching it
        // over the whole slide row.
        toolBars.VerticalAlignment = VerticalAlignment.Top;
        // The slide area is added to row 1 later with the default z-index of 0, so without this
        // value it would be drawn over the bars.
        Panel.SetZIndex(toolBars, 2);
        Grid.SetRow(toolBars, 1);
        PresentationRoot.Children.Add(toolBars);

        // A second top-aligned host in row 1, also raised to z-index 2; it must exist before the
        // three builders below, which add to it.
        PresentationControlOverlayHost = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        Panel.SetZIndex(PresentationControlOverlayHost, 2);
        Grid.SetRow(PresentationControlOverlayHost, 1);
        PresentationRoot.Children.Add(PresentationControlOverlayHost);

        // These builders run after the host is created because they add their bars to
        // PresentationControlOverlayHost.
        BuildBingoControlBar();
        BuildOralRecitationControlBar();
        BuildTreasureControlBar();
    }

    /// <summary>
    /// Builds the bingo bar: context and pattern selectors, the group list, the grid size controls,
    /// the board, and undo/redo/reset; the finished bar goes into the overlay host.
    /// </summary>
    private void BuildBingoControlBar()
    {
        BingoControllerCloseButton = CreateButton("Close", OnBingoCloseClick);
        BingoControllerClassComboBox = new ComboBox();
        // Class and term share one handler, and pattern and line length share another, so either
        // selector in a pair triggers the same update.
        BingoControllerClassComboBox.SelectionChanged += OnBingoContextSelectionChanged;
        BingoControllerTermComboBox = new ComboBox();
        BingoControllerTermComboBox.SelectionChanged += OnBingoContextSelectionChanged;
        BingoControllerPatternComboBox = new ComboBox();
        BingoControllerPatternComboBox.SelectionChanged += OnBingoPatternSelectionChanged;
        BingoControllerLineLengthComboBox = new ComboBox();
        BingoControllerLineLengthComboBox.SelectionChanged += OnBingoPatternSelectionChanged;
        // The line-length selector sits in its own panel, so the panel field can hide or show it
        // as a unit.
        BingoControllerLineLengthPanel = CreatePanel(Orientation.Horizontal, BingoControllerLineLengthComboBox);
        BingoControllerStatusText = new TextBlock();

        // The item template is built in code: each item becomes a Button whose Content is bound by
        // an empty Binding to the item itself, for example a group named "Team A" shows as a
        // button labelled with that item.
        var groupButtonFactory = new FrameworkElementFactory(typeof(Button));
        groupButtonFactory.SetBinding(ContentControl.ContentProperty, new Binding());
        // The handler is added to the factory, so every generated button raises OnBingoGroupClick;
        // the clicked item can be read from the sender's DataContext.
        groupButtonFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnBingoGroupClick));
        BingoControllerGroupsList = new ItemsControl
        {
            ItemTemplate = new DataTemplate { VisualTree = groupButtonFactory }
        };

        // The groups are also offered in a combo box with its own SelectionChanged handler.
        BingoControllerGroupsComboBox = new ComboBox();
        BingoControllerGroupsComboBox.SelectionChanged += OnBingoGroupSelectionChanged;
        BingoControllerGridCountText = new TextBlock();
        // No selection handler is attached to the rows and columns boxes, so in this file the only
        // event tied to the grid size is the Apply button's click.
        BingoControllerRowsComboBox = new ComboBox();
        BingoControllerColumnsComboBox = new ComboBox();
        var applySizeButton = CreateButton("Apply", OnBingoApplySizeClick);
        // UniformGrid gives every child an equal cell, so the board cells share the grid's area
        // evenly.
        BingoControllerBoardGrid = new UniformGrid();
        BingoControllerBoardArea = new Border { Child = BingoControllerBoardGrid };
        // SizeChanged is watched on the surrounding border rather than on the grid, so the handler
        // hears about the space given to the board area.
        BingoControllerBoardArea.SizeChanged += OnBingoControllerBoardSizeChanged;
        BingoControllerUndoButton = CreateButton("Undo", OnBingoUndoClick);
        BingoControllerRedoButton = CreateButton("Redo", OnBingoRedoClick);
        BingoControllerResetButton = CreateButton("Reset", OnBingoResetClick);

        // The bar stacks the selector row, status text, both group views, the size row, the board
        // and the history buttons from top to bottom.
        BingoControlBar = CreateControlBar(CreatePanel(Orientation.Vertical,
            CreatePanel(Orientation.Horizontal, BingoControllerClassComboBox, BingoControllerTermComboBox,
                BingoControllerPatternComboBox, BingoControllerLineLengthPanel, BingoControllerCloseButton),
            BingoControllerStatusText,
            BingoControllerGroupsList,
            BingoControllerGroupsComboBox,
            CreatePanel(Orientation.Horizontal, BingoControllerGridCountText, BingoControllerRowsComboBox,
                BingoControllerColumnsComboBox, applySizeButton),
            BingoControllerBoardArea,
            CreatePanel(Orientation.Horizontal, BingoControllerUndoButton, BingoControllerRedoButton, BingoControllerResetButton)));
        // The bingo bar is added to the overlay host collapsed, like every bar made by
        // CreateControlBar.
        PresentationControlOverlayHost.Children.Add(BingoControlBar);
    }

    /// <summary>
    /// Builds the oral recitation bar and adds it to the overlay host after the bingo bar.
    /// </summary>
    private void BuildOralRecitationControlBar()
    {
        OralRecitationControllerClassText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        OralRecitationCloseControlButton = CreateButton("Close", OnOralRecitationCloseControlClick);
        // The class text and the Close button share the single cell of the header grid; the
        // right-aligned button is added second, so it is drawn over the right end of the text.
        OralRecitationCloseControlButton.HorizontalAlignment = HorizontalAlignment.Right;
        OralRecitationHeaderHost = new Grid();
        OralRecitationHeaderHost.Children.Add(OralRecitationControllerClassText);
        OralRecitationHeaderHost.Children.Add(OralRecitationCloseControlButton);
        OralRecitationControllerStudentText = new TextBlock();
        OralRecitationControllerRemainingText = new TextBlock();
        OralRecitationPickStudentText = new TextBlock();
        // The pick button's caption is a TextBlock held in a field, so its text can change in
        // place.
        OralRecitationPickStudentButton = CreateButton(OralRecitationPickStudentText, OnOralRecitationPickStudentControlClick);
        OralRecitationResetPickerButton = CreateButton("Reset", OnOralRecitationResetPickerControlClick);
        OralRecitationControllerStatusText = new TextBlock();

        OralRecitationControlBar = CreateControlBar(CreatePanel(Orientation.Vertical,
            OralRecitationHeaderHost,
            OralRecitationControllerStudentText,
            OralRecitationControllerRemainingText,
            CreatePanel(Orientation.Horizontal, OralRecitationPickStudentButton, OralRecitationResetPickerButton),
            OralRecitationControllerStatusText));
        PresentationControlOverlayHost.Children.Add(OralRecitationControlBar);
    }

    /// <summary>
    /// Builds row 1's main content: a preview panel, a splitter and the slide frame, plus a loading
    /// overlay that spans all three columns.
    /// </summary>
    private void BuildSlideArea()
    {
        var slideArea = new Grid();
        // The preview and splitter columns size to their content while the slide column takes the
        // remaining width.
        CurrentPreviewColumn = new ColumnDefinition { Width = GridLength.Auto };
        PreviewSplitterColumn = new ColumnDefinition { Width = GridLength.Auto };
        MainSlideColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        slideArea.ColumnDefinitions.Add(CurrentPreviewColumn);
        slideArea.ColumnDefinitions.Add(PreviewSplitterColumn);
        slideArea.ColumnDefinitions.Add(MainSlideColumn);

        CurrentSlidePreviewStatusText = new TextBlock();
        CurrentSlidePreviewImage = new Image { Stretch = Stretch.Uniform };
        CurrentSlidePreviewEmptyText = new TextBlock();
        var notesFullscreenButton = CreateButton("Notes", OnOpenNotesFullscreenClick);
        CurrentSlideNotesText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The preview image and the empty-state text share one grid cell, so the text is drawn
        // over the image area.
        CurrentSlidePreviewPanel = new Border
        {
            Child = CreatePanel(Orientation.Vertical,
                CurrentSlidePreviewStatusText,
                new Grid { Children = { CurrentSlidePreviewImage, CurrentSlidePreviewEmptyText } },
                notesFullscreenButton,
                new ScrollViewer { Content = CurrentSlideNotesText })
        };
        Grid.SetColumn(CurrentSlidePreviewPanel, 0);
        slideArea.Children.Add(CurrentSlidePreviewPanel);

        // With PreviousAndNext, dragging the 5-pixel splitter in column 1 resizes column 0 and
        // column 2.
        PreviewGridSplitter = new GridSplitter { Width = 5, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        Grid.SetColumn(PreviewGridSplitter, 1);
        slideArea.Children.Add(PreviewGridSplitter);

        // The slide image and the video canvas share one cell; the canvas is added second, so it
        // is drawn above the image and matches its cell.
        SlideImage = new Image { Stretch = Stretch.Uniform };
        VideoOverlayCanvas = new Canvas();
        // The canvas reports size changes to its handler, so anything placed on it can follow the
        // frame's size.
        VideoOverlayCanvas.SizeChanged += OnVideoOverlayCanvasSizeChanged;
        SlideFrame = new Border
        {
            Child = new Grid { Children = { SlideImage, VideoOverlayCanvas } }
        };
        Grid.SetColumn(SlideFrame, 2);
        slideArea.Children.Add(SlideFrame);

        LoadingTitleText = new TextBlock();
        LoadingStatusText = new TextBlock();
        LoadingProgressBar = new ProgressBar();
        // The loading overlay is not collapsed here, unlike the control bars, so it is visible
        // when the window first appears.
        PresentationLoadingOverlay = new Border
        {
            Child = CreatePanel(Orientation.Vertical, LoadingTitleText, LoadingStatusText, LoadingProgressBar)
        };
        // Spanning all three columns and added last, the overlay is drawn over the preview, the
        // splitter and the slide frame.
        Grid.SetColumnSpan(PresentationLoadingOverlay, 3);
        slideArea.Children.Add(PresentationLoadingOverlay);

        // The slide area goes in row 1 but is added after the bar hosts; their z-index of 2 keeps
        // them drawn above it.
        Grid.SetRow(slideArea, 1);
        PresentationRoot.Children.Add(slideArea);
    }

    /// <summary>
    /// Builds row 2: the two remote buttons, slide navigation and the slide counter.
    /// </summary>
    private void BuildFooter()
    {
        MobileRemoteText = new TextBlock();
        // Both remote buttons show TextBlocks held in fields, so their labels can change without
        // replacing the buttons.
        MobileRemoteButton = CreateButton(MobileRemoteText, OnMobileRemoteClick);
        BluetoothRemoteText = new TextBlock();
        BluetoothRemoteButton = CreateButton(BluetoothRemoteText, OnBluetoothRemoteClick);
        PreviousButton = CreateButton("Previous", OnPreviousClick);
        SlideCounterText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        NextButton = CreateButton("Next", OnNextClick);

        // The footer lays out left to right: mobile remote, Bluetooth remote, Previous, the
        // counter and Next.
        FooterBar = new Border
        {
            Child = CreatePanel(Orientation.Horizontal,
                MobileRemoteButton, BluetoothRemoteButton, PreviousButton, SlideCounterText, NextButton)
        };
        // The footer bar goes in row 2, the auto-sized FooterRow.
        Grid.SetRow(FooterBar, 2);
        PresentationRoot.Children.Add(FooterBar);
    }

    /// <summary>
    /// Content can be a string, which WPF shows as text, or an element such as a TextBlock the
    /// caller keeps in order to change the label later; the handler is attached before the button
    /// is returned.
    /// </summary>
    private static Button CreateButton(object content, RoutedEventHandler click)
    {
        var button = new Button { Content = content };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Adds the children in argument order, which sets their on-screen order; WPF allows an element
    /// only one parent, so passing an element that is already in another panel throws
    /// InvalidOperationException.
    /// </summary>
    private static StackPanel CreatePanel(Orientation orientation, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Every bar starts Collapsed, which takes no layout space and draws nothing, until its
    /// Visibility is set to Visible.
    /// </summary>
    private static Border CreateControlBar(UIElement content)
    {
        return new Border { Child = content, Visibility = Visibility.Collapsed };
    }

    /// <summary>
    /// The popup draws nothing behind its child, so the border supplies the presentation panel
    /// background and the presentation text colour, both following the theme.
    /// </summary>
    private static Border CreatePopupBorder(UIElement content)
    {
        var border = new Border { Child = content };
        // SetResourceReference acts like a DynamicResource, so replacing the brush under that key
        // later updates the border without rebuilding it.
        border.SetResourceReference(Border.BackgroundProperty, "PptPanelBrush");
        // TextBlock.ForegroundProperty inherits, so setting it on the border colours every text
        // descendant that does not set its own foreground.
        border.SetResourceReference(TextBlock.ForegroundProperty, "PptStrongTextBrush");
        return border;
    }
}
