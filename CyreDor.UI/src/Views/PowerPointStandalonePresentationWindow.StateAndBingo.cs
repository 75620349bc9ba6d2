/*
 * Opens a Bingo board on the second monitor and mirrors its state into a controller bar in this
 * presenter window. OnBingoClick checks the preconditions, then either reuses the visible board or
 * closes the other overlays and creates a new BingoGameWindow owned by the display window.
 * AttachBingoController subscribes to the board's events, saves and hides the other control bars,
 * and calls SyncBingoController to fill the controller from the board's state.
 * DetachBingoController undoes that when the board closes or another board is attached.
 * remoteBingoKey is replaced on every detach and every board state change.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WndPath = System.IO.Path;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    private readonly bool startFullScreen;
    private readonly bool openCompanionDisplay;
    private readonly bool isCompanionDisplay;
    private readonly List<RandomPickerClassOption> randomPickerClassOptions;
    private readonly string preferredClassName;
    private readonly Func<string?>? preferredClassNameProvider;
    private readonly string randomPickerStorageDirectory;
    private readonly Task<IReadOnlyList<PowerPointSlideContent>> pendingSlidesTask;
    /// <summary>
    /// Companion window that shows content on the presentation monitor.
    /// </summary>
    private PowerPointStandalonePresentationWindow? companionDisplayWindow;
    /// <summary>
    /// Board that this window owns as the display owner; OnBingoWindowClosed clears it when that
    /// board closes.
    /// </summary>
    private BingoGameWindow? activeBingoWindow;
    /// <summary>
    /// Board whose state this window's controller bar follows. It can live on another window (the
    /// display owner), so it is tracked apart from activeBingoWindow.
    /// </summary>
    private BingoGameWindow? controlledBingoWindow;
    /// <summary>
    /// Cell buttons of the controller's board; UpdateBingoControllerCellFontSize resizes them all
    /// to one font size.
    /// </summary>
    private readonly List<Button> bingoControllerCells = [];
    /// <summary>
    /// True while SyncBingoController writes into the controller's controls; it is reset in a
    /// finally block.
    /// </summary>
    private bool isSyncingBingoControls;
    /// <summary>
    /// Snapshot of the other control bars and buttons, taken on first attach to a board and
    /// restored by DetachBingoController.
    /// </summary>
    private Visibility previousRandomPickerControlVisibility;
    private Visibility previousTimerControlVisibility;
    private Visibility previousPointSlideshowControlVisibility;
    private Visibility previousOralRecitationControlVisibility;
    private bool previousRandomPickerButtonEnabled;
    private bool previousOralRecitationButtonEnabled;
    private bool previousTimerButtonEnabled;
    private bool previousPointSlideshowButtonEnabled;
    private Windows.Networking.Sockets.StreamSocketListener? bluetoothListener;
    private Windows.Devices.Bluetooth.Rfcomm.RfcommServiceProvider? bluetoothProvider;
    private Windows.Networking.Sockets.StreamSocket? bluetoothPeer;
    private CancellationTokenSource? bluetoothCancellation;
    private Guid bluetoothSessionId;
    private bool bluetoothHasLease;
    private bool bluetoothWindowClosed;
    /// <summary>
    /// Replaced with a new GUID on every detach and every board state change, so its value changes
    /// whenever the Bingo state does.
    /// </summary>
    private string remoteBingoKey = Guid.NewGuid().ToString("N");
    private PowerPointRandomStudentOverlayWindow? activeRandomStudentOverlayWindow;
    private PowerPointRandomStudentOverlayWindow? controlledRandomStudentOverlayWindow;
    private ClassroomTimerWindow? activeTimerWindow;
    private ClassroomTimerWindow? controlledTimerWindow;
    private ClassPointSlideshowWindow? activePointSlideshowWindow;
    private ClassPointSlideshowWindow? controlledPointSlideshowWindow;
    private OralRecitationWindow? activeOralRecitationWindow;
    private OralRecitationWindow? controlledOralRecitationWindow;
    private RandomPickerClassOption? selectedRandomPickerClass;
    private RandomPickerClassOption? selectedPointSlideshowClass;
    private bool useGroupPicker;
    private string? selectedGroupPickerTermKey;
    private GroupPickerSelectionContext? controlledGroupSelection;
    private (string HistoryKey, string Student)? pendingGroupPick;
    private PowerPointNotesFullscreenWindow? activeNotesFullscreenWindow;

    private Guid remoteSessionId;
    private CancellationTokenSource? remoteCancellation;
    private Task? remoteLoop;
    private bool remoteEndRequested;

    private int currentSlideIndex;
    private int currentSlidePixelWidth;
    private int currentSlidePixelHeight;
    private bool isWindowLoaded;
    private bool isSlideFullScreen;
    private bool isSyncingPointSlideshowControls;
    private bool isSyncingRandomPickerControls;
    private bool isSyncingTimerControls;

    /// <summary>
    /// MONITORINFOF_PRIMARY bit of the monitor info flags; HasSeparatePresentationMonitor uses it
    /// to tell the primary monitor apart.
    /// </summary>
    private const uint MonitorInfoPrimary = 0x00000001;
    /// <summary>
    /// Flag values for the SetWindowPos native call.
    /// </summary>
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    private const uint SwpNoOwnerZOrder = 0x0200;

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(
        IntPtr hdc,
        IntPtr clipRect,
        MonitorEnumProc enumProc,
        IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(
        IntPtr monitorHandle,
        ref NativeMonitorInfo monitorInfo);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr windowHandle,
        IntPtr insertAfterHandle,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr windowHandle, out NativeRect rect);

    /// <summary>
    /// With EsContinuous, the flags passed here stay in force for the thread until another call
    /// replaces them.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    private const ExecutionState KeepAwakeExecutionState =
        ExecutionState.EsSystemRequired | ExecutionState.EsDisplayRequired | ExecutionState.EsContinuous;
    /// <summary>
    /// Static, so one count is shared by every instance of this window; ownsKeepAwakeRequest
    /// records whether this instance holds one of them.
    /// </summary>
    private static int activeKeepAwakeRequestCount;

    private bool ownsKeepAwakeRequest;

    private void OnBingoClick(object sender, RoutedEventArgs e)
    {
        // A companion display has no controller of its own, so the click is handed to the owning
        // presenter window.
        if (isCompanionDisplay && base.Owner is PowerPointStandalonePresentationWindow ownerWindow)
        {
            ownerWindow.OnBingoClick(sender, e);
            return;
        }

        if (randomPickerClassOptions.Count == 0)
        {
            MessageBox.Show(this, "Please add a class roster before opening Bingo.", "No Classes Found",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The board must go on a separate, non-overlapping monitor. Without one, the students
        // would see the controls too.
        if (!openCompanionDisplay || !HasSeparatePresentationMonitor())
        {
            MessageBox.Show(this, "Connect a second display in Extend mode to show the Bingo board to students while keeping the controls here.", "Presentation Display Required",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Closes the picker popups so they do not stay open over the controller.
        RandomPickerOptionsPopup.IsOpen = false;
        RandomPickerHistoryPopup.IsOpen = false;
        // The window that will own the board on the presentation display; it is null until the
        // slide preview has loaded.
        var displayOwner = GetOralRecitationDisplayTarget();
        if (displayOwner is null)
        {
            MessageBox.Show(this, "The presentation display is not ready yet. Wait for the slide preview to load, then try again.",
                "Presentation Display Not Ready", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A visible board is reused rather than duplicated. It is reattached and raised, and focus
        // returns to this window.
        if (displayOwner.activeBingoWindow is { IsVisible: true } existingBingo)
        {
            AttachBingoController(existingBingo);
            BringPresentationOverlayToFront(existingBingo, GetPresentationDisplayBounds(), false);
            Activate();
            return;
        }

        // Only one overlay may occupy the presentation display, so every other overlay is closed
        // first.
        displayOwner.activeRandomStudentOverlayWindow?.Close();
        displayOwner.activeTimerWindow?.Close();
        displayOwner.activePointSlideshowWindow?.Close();
        displayOwner.activeOralRecitationWindow?.Close();
        displayOwner.activeNotesFullscreenWindow?.Close();
        // If any overlay is still visible after Close, for example because its closing was
        // cancelled, Bingo is not opened.
        if (displayOwner.activeRandomStudentOverlayWindow is { IsVisible: true }
            || displayOwner.activeTimerWindow is { IsVisible: true }
            || displayOwner.activePointSlideshowWindow is { IsVisible: true }
            || displayOwner.activeOralRecitationWindow is { IsVisible: true }
            || displayOwner.activeNotesFullscreenWindow is { IsVisible: true })
        {
            return;
        }

        // The class comes from the random picker selection, then the slideshow selection, then the
        // preferred class name.
        var selectedClassName = selectedRandomPickerClass?.ClassName
                                ?? selectedPointSlideshowClass?.ClassName
                                ?? GetPreferredClassName();
        // ShowActivated false keeps keyboard focus on this presenter window, and Topmost keeps the
        // board above the slides.
        var bingo = new BingoGameWindow(randomPickerClassOptions, selectedClassName, presentationDisplayMode: true)
        {
            Owner = displayOwner,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowState = WindowState.Normal,
            ShowActivated = false,
            Topmost = true
        };
        // If no class name was found, the board's own default class is used. The term comes from
        // the group picker or, failing that, from the slideshow.
        bingo.SelectPresentationContext(selectedClassName ?? bingo.GetPresentationState().ClassName,
            selectedGroupPickerTermKey ?? GetSelectedPointSlideshowTermKey());
        // The board is stored on the display owner, and its close handler is hooked there too, so
        // the owner's reference is cleared even when this window is a different one.
        displayOwner.activeBingoWindow = bingo;
        bingo.Closed += displayOwner.OnBingoWindowClosed;
        var displayBounds = GetPresentationDisplayBounds();
        // Without monitor bounds, the board keeps its default position and size.
        if (displayBounds is { } monitor)
        {
            bingo.Left = monitor.Left;
            bingo.Top = monitor.Top;
            bingo.Width = monitor.Width;
            bingo.Height = monitor.Height;
        }

        bingo.Show();
        AttachBingoController(bingo);
        BringPresentationOverlayToFront(bingo, displayBounds, false);
        // Raises the board again once layout has settled (ContextIdle), in case another window
        // came in front during the first show.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
            new Action(() => BringPresentationOverlayToFront(bingo, GetPresentationDisplayBounds(), false)));
        // The board opened without activation; this gives focus back to the controls.
        Activate();
        Focus();
    }

    private void OnBingoWindowClosed(object? sender, EventArgs e)
    {
        // The reference check stops an older board's late Closed event from clearing a newer
        // board.
        if (sender is BingoGameWindow bingo && ReferenceEquals(bingo, activeBingoWindow))
        {
            bingo.Closed -= OnBingoWindowClosed;
            activeBingoWindow = null;
        }
    }

    private void CloseBingoOnThisDisplay()
    {
        activeBingoWindow?.Close();
    }

    /// <summary>
    /// Lists every monitor through EnumDisplayMonitors and converts its device-pixel bounds to WPF
    /// units with the main window's transform, or the identity matrix if there is none. It returns
    /// true only when a primary and a non-primary monitor are both found and the first non-primary
    /// one does not intersect the primary according to Rect.IntersectsWith. Mirrored displays
    /// report the same bounds, so they fail the test.
    /// </summary>
    private static bool HasSeparatePresentationMonitor()
    {
        var monitors = new List<(Rect bounds, bool isPrimary)>();
        MonitorEnumProc callback = (monitorHandle, _, ref _, _) =>
        {
            var monitorInfo = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
            if (!GetMonitorInfo(monitorHandle, ref monitorInfo))
            {
                // Returning true continues the enumeration, so a monitor whose info cannot be read
                // is simply skipped.
                return true;
            }

            var mainWindow = System.Windows.Application.Current?.MainWindow;
            var source = mainWindow is null ? null : PresentationSource.FromVisual(mainWindow);
            var matrix = source?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
            var topLeft = matrix.Transform(new Point(
                checked((int)monitorInfo.Monitor.Left),
                checked((int)monitorInfo.Monitor.Top)));
            var bottomRight = matrix.Transform(new Point(
                checked((int)monitorInfo.Monitor.Right),
                checked((int)monitorInfo.Monitor.Bottom)));
            monitors.Add((new Rect(topLeft, bottomRight), (monitorInfo.Flags & MonitorInfoPrimary) == MonitorInfoPrimary));
            return true;
        };
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        var primary = monitors.FirstOrDefault(monitor => monitor.isPrimary);
        var secondary = monitors.FirstOrDefault(monitor => !monitor.isPrimary);
        // A missing primary or secondary monitor leaves FirstOrDefault's default tuple, whose
        // empty Rect equals default, so the result is false.
        return primary.bounds != default && secondary.bounds != default && !primary.bounds.IntersectsWith(secondary.bounds);
    }

    private void AttachBingoController(BingoGameWindow bingo)
    {
        // Setup runs only when the controller switches to a different board. Detaching first
        // restores the earlier snapshot, so the new snapshot is taken from the restored bars
        // rather than the hidden ones.
        if (!ReferenceEquals(controlledBingoWindow, bingo))
        {
            DetachBingoController();
            controlledBingoWindow = bingo;
            bingo.PresentationStateChanged += OnBingoPresentationStateChanged;
            bingo.Closed += OnControlledBingoClosed;
            previousRandomPickerControlVisibility = RandomPickerControlBar.Visibility;
            previousTimerControlVisibility = TimerControlBar.Visibility;
            previousPointSlideshowControlVisibility = PointSlideshowControlBar.Visibility;
            previousOralRecitationControlVisibility = OralRecitationControlBar.Visibility;
            previousRandomPickerButtonEnabled = RandomPickerOptionsButton.IsEnabled;
            previousOralRecitationButtonEnabled = OralRecitationButton.IsEnabled;
            previousTimerButtonEnabled = TimerButton.IsEnabled;
            previousPointSlideshowButtonEnabled = PointSlideshowButton.IsEnabled;
            RandomPickerControlBar.Visibility = Visibility.Collapsed;
            TimerControlBar.Visibility = Visibility.Collapsed;
            PointSlideshowControlBar.Visibility = Visibility.Collapsed;
            OralRecitationControlBar.Visibility = Visibility.Collapsed;
            RandomPickerOptionsButton.IsEnabled = false;
            OralRecitationButton.IsEnabled = false;
            TimerButton.IsEnabled = false;
            PointSlideshowButton.IsEnabled = false;
        }

        // These steps run on every attach, including a repeat attach to the same board.
        BingoControlBar.Visibility = Visibility.Visible;
        UpdateBingoControllerAvailableSize();
        SyncBingoController(bingo.GetPresentationState());
    }

    private void OnBingoPresentationRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBingoControllerAvailableSize();
    }

    /// <summary>
    /// Fits the controller bar into the height of the presentation row, capped at 650. For example,
    /// a row of 800 with a top margin of 40 and a bottom margin of 20 gives 740, which is cut to
    /// 650. Negative results become 0.
    /// </summary>
    private void UpdateBingoControllerAvailableSize()
    {
        if (BingoControlBar is null || PresentationControlOverlayHost is null || PresentationRoot is null)
        {
            return;
        }

        // Row 1 of PresentationRoot holds the presentation; a height of 0 before layout causes an
        // early return.
        var presentationHeight = PresentationRoot.RowDefinitions[1].ActualHeight;
        if (presentationHeight <= 0)
        {
            return;
        }

        var availableHeight = presentationHeight -
                              PresentationControlOverlayHost.Margin.Top -
                              BingoControlBar.Margin.Bottom;
        BingoControlBar.Height = Math.Min(650,
            Math.Max(0, availableHeight));
    }

    private void OnBingoControllerBoardSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBingoControllerCellFontSize();
    }

    /// <summary>
    /// Sizes the font of every controller cell from the board height per row. For example, 300
    /// units over 10 rows gives 30 per row, 30 × 0.55 = 16.5, which is clamped to 11. 120 units
    /// over 12 rows gives 5.5, which is raised to 6.
    /// </summary>
    private void UpdateBingoControllerCellFontSize()
    {
        if (BingoControllerBoardArea is null || BingoControllerBoardGrid is null ||
            BingoControllerBoardGrid.Rows <= 0 || bingoControllerCells.Count == 0)
        {
            return;
        }

        // Fill the available height of the controller-owned board.
        var availableHeight = BingoControllerBoardArea.ActualHeight -
                              BingoControllerBoardArea.Padding.Top -
                              BingoControllerBoardArea.Padding.Bottom -
                              BingoControllerBoardArea.BorderThickness.Top -
                              BingoControllerBoardArea.BorderThickness.Bottom;
        if (availableHeight <= 0)
        {
            return;
        }

        var straightHighlightFit = availableHeight / BingoControllerBoardGrid.Rows;
        var cellFontSize = Math.Clamp(straightHighlightFit * 0.55, 6, 11);
        foreach (var button in bingoControllerCells)
        {
            button.FontSize = cellFontSize;
        }
    }

    /// <summary>
    /// Unsubscribes from the controlled board and restores the snapshot taken in
    /// AttachBingoController. The key is renewed and the bar collapsed even when no board was
    /// attached.
    /// </summary>
    private void DetachBingoController()
    {
        remoteBingoKey = Guid.NewGuid().ToString("N");
        if (controlledBingoWindow is not null)
        {
            controlledBingoWindow.PresentationStateChanged -= OnBingoPresentationStateChanged;
            controlledBingoWindow.Closed -= OnControlledBingoClosed;
            controlledBingoWindow = null;
            RandomPickerControlBar.Visibility = previousRandomPickerControlVisibility;
            TimerControlBar.Visibility = previousTimerControlVisibility;
            PointSlideshowControlBar.Visibility = previousPointSlideshowControlVisibility;
            OralRecitationControlBar.Visibility = previousOralRecitationControlVisibility;
            RandomPickerOptionsButton.IsEnabled = previousRandomPickerButtonEnabled;
            OralRecitationButton.IsEnabled = previousOralRecitationButtonEnabled;
            TimerButton.IsEnabled = previousTimerButtonEnabled;
            PointSlideshowButton.IsEnabled = previousPointSlideshowButtonEnabled;
        }

        BingoControlBar.Visibility = Visibility.Collapsed;
    }

    private void OnControlledBingoClosed(object? sender, EventArgs e)
    {
        // Close events from a board that is no longer controlled are ignored.
        if (sender != controlledBingoWindow)
        {
            return;
        }

        DetachBingoController();
        // A hidden window is not activated, so a closed board does not bring up a window that is
        // not visible.
        if (IsVisible)
        {
            Activate();
        }
    }

    private void OnBingoPresentationStateChanged(object? sender, EventArgs e)
    {
        // The key is renewed for every state change, even one from a board that is not controlled.
        // Only the controlled board updates the controls.
        remoteBingoKey = Guid.NewGuid().ToString("N");
        if (controlledBingoWindow is not null && sender == controlledBingoWindow)
        {
            SyncBingoController(controlledBingoWindow.GetPresentationState());
        }
    }

    /// <summary>
    /// Copies the full board state into the controller's controls. The isSyncingBingoControls flag
    /// is raised for the whole update, and the finally block always lowers it, even if an error
    /// occurs.
    /// </summary>
    private void SyncBingoController(BingoPresentationState state)
    {
        isSyncingBingoControls = true;
        try
        {
            BingoControllerClassComboBox.ItemsSource = randomPickerClassOptions;
            BingoControllerClassComboBox.SelectedItem = randomPickerClassOptions.FirstOrDefault(option =>
                string.Equals(option.ClassName, state.ClassName, StringComparison.OrdinalIgnoreCase));
            BingoControllerTermComboBox.ItemsSource = PointSlideshowTermOptions;
            BingoControllerTermComboBox.SelectedItem = state.TermKey;
            BingoControllerPatternComboBox.ItemsSource = BingoPatternOptions;
            // First throws if state.Pattern is missing from BingoPatternOptions, so every pattern
            // the board reports must be listed there.
            BingoControllerPatternComboBox.SelectedItem = BingoPatternOptions.First(option => option.Pattern == state.Pattern);
            // Line lengths run from 3 up to the shorter board side. A 5 × 7 board gives 3, 4 and
            // 5.
            var maxLineLength = Math.Min(state.Rows, state.Columns);
            BingoControllerLineLengthComboBox.ItemsSource = Enumerable.Range(3, maxLineLength - 2).ToArray();
            BingoControllerLineLengthComboBox.SelectedItem = state.LineLength;
            // This depends on the BingoPattern order: only patterns at or below Line show the
            // line-length selector.
            BingoControllerLineLengthPanel.Visibility = state.Pattern <= BingoPattern.Line ? Visibility.Visible : Visibility.Collapsed;
            // Rows and columns can each be set from 3 to 20.
            var boardSizeOptions = Enumerable.Range(3, 18).ToArray();
            BingoControllerRowsComboBox.ItemsSource = boardSizeOptions;
            BingoControllerColumnsComboBox.ItemsSource = boardSizeOptions;
            BingoControllerRowsComboBox.SelectedItem = state.Rows;
            BingoControllerColumnsComboBox.SelectedItem = state.Columns;
            BingoControllerGroupsList.ItemsSource = state.Groups;
            // Up to four groups are shown as a list; more than four switch to a combo box that
            // preselects the selected group.
            var hasManyGroups = state.Groups.Count > 4;
            BingoControllerGroupsList.Visibility = hasManyGroups ? Visibility.Collapsed : Visibility.Visible;
            BingoControllerGroupsComboBox.Visibility = hasManyGroups ? Visibility.Visible : Visibility.Collapsed;
            BingoControllerGroupsComboBox.ItemsSource = state.Groups;
            BingoControllerGroupsComboBox.SelectedItem = state.Groups.FirstOrDefault(group => group.IsSelected);
            // Shows the size and how many cells have an owner, for example "5 × 5 | 7/25 claimed".
            BingoControllerGridCountText.Text =
                $"{state.Rows} × {state.Columns} | {state.Cells.Count(cell => cell.OwnerName is not null)}/{state.Cells.Count} claimed";
            BingoControllerStatusText.Text = state.Status;
            BingoControllerUndoButton.IsEnabled = state.CanUndo;
            BingoControllerRedoButton.IsEnabled = state.CanRedo;
            // Reset needs at least one group.
            BingoControllerResetButton.IsEnabled = state.Groups.Count > 0;

            // Cells are updated last, while the sync flag is still set.
            SyncBingoControllerCells(state);
        }
        finally
        {
            isSyncingBingoControls = false;
        }
    }
}
