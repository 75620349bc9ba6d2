/*
 * Drives the presenter window's side controls for three features: a Bingo board mirrored from a
 * controlled Bingo window, an RFCOMM Bluetooth listener that lets a paired phone control the
 * presentation, and an Oral Recitation window that can sit on the presentation display while its
 * picker buttons stay here. The Bingo and Oral Recitation handlers forward user actions to the
 * controlled window, then refresh the local controls from the state that window reports. Bluetooth
 * startup and StopBluetoothRemote share the listener, provider, cancellation source and a lease
 * taken with a zero wait, so startup fails at once while the lease is held elsewhere. The picker
 * options popup lists classes that have student names and reloads saved groups for the chosen
 * class and term.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyreDor.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using System.Threading;
using CyreDor.UI.Services;
using WinTimer = System.Windows.Threading.DispatcherTimer;

namespace CyreDor.UI.Views;


/// <summary>
/// Presents rendered PowerPoint and PDF Lesson Deck pages in this app without a PowerPoint dependency.
/// </summary>
public partial class PowerPointStandalonePresentationWindow : Window
{
    /// <summary>
    /// Rebuilds the button grid only when the layout differs, then restyles every button from the
    /// state on each call. Buttons are looked up by Number - 1, so cell numbers must run from 1 to
    /// Count; for example, a 5x5 board maps numbers 1..25 to buttons 0..24.
    /// </summary>
    private void SyncBingoControllerCells(BingoPresentationState state)
    {
        // Comparing count and columns catches every resize: 4x6 to 6x4 keeps 24 cells but changes
        // columns, and a rows-only change alters the count.
        if (bingoControllerCells.Count != state.Cells.Count
            || BingoControllerBoardGrid.Columns != state.Columns)
        {
            // Both collections are cleared together so that list index and grid child stay aligned
            // for the Number - 1 lookup below.
            BingoControllerBoardGrid.Children.Clear();
            bingoControllerCells.Clear();
            BingoControllerBoardGrid.Rows = state.Rows;
            BingoControllerBoardGrid.Columns = state.Columns;
            foreach (var state_cell in state.Cells)
            {
                // Tag holds the square number that OnBingoCellClick reads back.
                var cell = new Button
                {
                    Tag = state_cell.Number,
                    Content = state_cell.Number.ToString(CultureInfo.InvariantCulture),
                    MinWidth = 0,
                    MinHeight = 0,
                    Margin = new Thickness(1),
                    Padding = new Thickness(0),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold
                };
                cell.Click += OnBingoCellClick;
                // The context menu item carries the same square number, so a right-click clears
                // that square through OnBingoClearCellClick.
                var clear = new MenuItem { Header = "Clear square", Tag = state_cell.Number };
                clear.Click += OnBingoClearCellClick;
                cell.ContextMenu = new ContextMenu { Items = { clear } };
                BingoControllerBoardGrid.Children.Add(cell);
                bingoControllerCells.Add(cell);
            }
            // Font size is recalculated only after a rebuild, because only then do the cell count
            // and grid shape change.
            UpdateBingoControllerCellFontSize();
        }
        foreach (var cell in state.Cells)
        {
            var button = bingoControllerCells[cell.Number - 1];
            // A null Color marks an unclaimed square, and a null TextColor falls back to white
            // text.
            button.Background = cell.Color ?? BingoUnclaimedBrush;
            button.Foreground = cell.TextColor ?? Brushes.White;
            // Winning squares get a 3-pixel gold border; all other squares get the normal 1-pixel
            // border.
            button.BorderBrush = cell.IsWinning ? Brushes.Gold : BingoCellBorderBrush;
            button.BorderThickness = new Thickness(cell.IsWinning ? 3 : 1);
            var owner = cell.OwnerName is null
                ? $"Square {cell.Number}"
                : $"Square {cell.Number} | {cell.OwnerName}";
            // With no group selected, the tooltip explains why a click cannot claim the square.
            button.ToolTip = state.SelectedGroup is null
                ? owner + " | Select a group to claim squares"
                : owner;
            // Buttons are re-enabled on every sync whatever their claim state.
            button.IsEnabled = true;
        }
    }
    private void OnBingoContextSelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // Returns while isSyncingBingoControls is set, so selections made during a sync are not
        // sent back. A context change is sent only when both a class and a term are selected.
        if (isSyncingBingoControls || controlledBingoWindow is null
            || BingoControllerClassComboBox.SelectedItem is not CyreDor.Application.ViewModels.RandomPickerClassOption option
            || BingoControllerTermComboBox.SelectedItem is not string term) return;
        controlledBingoWindow.SelectPresentationContext(option.ClassName, term);
    }
    private void OnBingoPatternSelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // A pattern change needs both a pattern and an integer line length; if either is missing,
        // nothing is sent.
        if (isSyncingBingoControls || controlledBingoWindow is null
            || BingoControllerPatternComboBox.SelectedItem is not BingoPatternOption option
            || BingoControllerLineLengthComboBox.SelectedItem is not int lineLength)
            return;
        controlledBingoWindow.SetPresentationPattern(option.Pattern, lineLength);
    }
    private void OnBingoGroupClick(object sender, RoutedEventArgs e)
    {
        // The clicked group comes from the element's DataContext. Elements bound to anything else
        // are ignored.
        if (sender is FrameworkElement { DataContext: BingoPresentationGroup group })
            controlledBingoWindow?.SelectPresentationGroup(group.Name);
    }
    private void OnBingoGroupSelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // Uses the same sync guard as the other combo handlers, so setting the group
        // programmatically does not re-select it.
        if (isSyncingBingoControls
            || controlledBingoWindow is null
            || BingoControllerGroupsComboBox.SelectedItem is not
                BingoPresentationGroup group) return;
        controlledBingoWindow.SelectPresentationGroup(group.Name);
    }
    private void OnBingoCellClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is an int square number reach the Bingo window.
        if (sender is Button { Tag: int cell })
            controlledBingoWindow?.TogglePresentationSquare(cell);
    }
    private void OnBingoClearCellClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: int cell })
            controlledBingoWindow?.ClearPresentationSquare(cell);
    }
    private void OnBingoUndoClick(object sender, RoutedEventArgs e) =>
        controlledBingoWindow?.UndoPresentationChange();
    private void OnBingoRedoClick(object sender, RoutedEventArgs e) =>
        controlledBingoWindow?.RedoPresentationChange();
    private void OnBingoResetClick(object sender, RoutedEventArgs e)
    {
        // The field is copied into a local so the null check, the state read and the reset all use
        // the same window.
        var window = controlledBingoWindow;
        if (window is null) return;
        // Asks for confirmation only when squares are claimed; an empty board resets straight
        // away.
        if (window.GetPresentationState().HasClaimedSquares &&
            MessageBox.Show(this, "Clear the Bingo grid and start a new round?", "New Bingo Round",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        window.ResetPresentationRound();
    }
    private void OnBingoApplySizeClick(object sender, RoutedEventArgs e)
    {
        var window = controlledBingoWindow;
        // Both size combos must hold integers, otherwise the click does nothing.
        if (window is null || BingoControllerRowsComboBox.SelectedItem is not int rows ||
            BingoControllerColumnsComboBox.SelectedItem is not int columns) return;
        var state = window.GetPresentationState();
        // Applying the current size is a no-op, so no round is lost.
        if (rows == state.Rows && columns == state.Columns) return;
        if (state.HasClaimedSquares && MessageBox.Show(this,
            "Changing the Bingo grid size starts a new round. Continue?", "Change Bingo Grid",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // On decline, the controller is resynced from the unchanged state so the size combos
            // go back to the current rows and columns.
            SyncBingoController(state);
            return;
        }
        window.SetPresentationGridSize(rows, columns);
    }
    private void OnBingoCloseClick(object sender, RoutedEventArgs e) => controlledBingoWindow?.Close();

    /// <summary>
    /// Toggles Bluetooth control. A click while running stops it; otherwise it checks the user,
    /// takes the lease, checks the adapter and radio, creates the RFCOMM provider, binds the
    /// listener and starts advertising. The button stays disabled for the whole sequence.
    /// </summary>
    private async void OnBluetoothRemoteClick(object sender, RoutedEventArgs e)
    {
        BluetoothRemoteButton.IsEnabled = false;
        try
        {
            // A non-null cancellation source means Bluetooth is running or still starting, so this
            // click turns it off.
            if (bluetoothCancellation is not null)
            {
                StopBluetoothRemote();
                return;
            }
            // Companion displays and empty decks return silently; the finally block still
            // re-enables the button.
            if (isCompanionDisplay || slides.Count == 0) return;
            bluetoothUsername = CyreDor.Application.Services.LoginSecurityService.CurrentUser?.Username?.Trim()
                ?? string.Empty;
            // A blank or missing username throws here, and the catch below shows the message.
            if (string.IsNullOrEmpty(bluetoothUsername))
                throw new InvalidOperationException("Sign in to CyreDor first.");
            // WaitAsync(0) returns false at once if the lease is taken. bluetoothHasLease records
            // ownership so StopBluetoothRemote releases the lease exactly once.
            if (!await BluetoothPresentationLease.WaitAsync(0))
                throw new InvalidOperationException("Disable Bluetooth control in the other CyreDor presentation first.");
            bluetoothHasLease = true;
            bluetoothCancellation = new CancellationTokenSource();
            var token = bluetoothCancellation.Token;
            // Each startup await uses a token linked to the session token with a single 10-second
            // budget, so either a timeout or StopBluetoothRemote cancels startup.
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(token);
            startup.CancelAfter(TimeSpan.FromSeconds(10));
            var adapter = await Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync()
                .AsTask(startup.Token);
            // A null adapter compares as not true and is treated as having no Classic support.
            if (adapter?.IsClassicSupported != true)
                throw new InvalidOperationException("This computer needs a Bluetooth Classic adapter.");
            var radio = await adapter.GetRadioAsync().AsTask(startup.Token);
            if (radio?.State != Windows.Devices.Radios.RadioState.On)
                throw new InvalidOperationException("Turn on Bluetooth in Windows settings first.");
            bluetoothProvider = await Windows.Devices.Bluetooth.Rfcomm
                .RfcommServiceProvider.CreateAsync(
                    Windows.Devices.Bluetooth.Rfcomm.RfcommServiceId.FromUuid(
                        BluetoothPresentationService)).AsTask(startup.Token);
            if (bluetoothProvider is null)
                throw new InvalidOperationException("Windows could not enable Bluetooth control.");
            bluetoothSessionId = Guid.NewGuid();
            bluetoothListener = new Windows.Networking.Sockets.StreamSocketListener();
            bluetoothListener.ConnectionReceived += OnBluetoothConnectionReceived;
            // The listener binds with Bluetooth encryption plus authentication, so unauthenticated
            // links are refused by the socket layer.
            await bluetoothListener.BindServiceNameAsync(
                bluetoothProvider.ServiceId.AsString(),
                Windows.Networking.Sockets.SocketProtectionLevel.BluetoothEncryptionWithAuthentication)
                .AsTask(startup.Token);
            // Catches a stop request made during binding, before advertising starts.
            token.ThrowIfCancellationRequested();
            // The false argument asks Windows not to make the radio discoverable while advertising
            // the service.
            bluetoothProvider.StartAdvertising(bluetoothListener, false);
            BluetoothRemoteText.Text = "Bluetooth: on";
            BluetoothRemoteButton.ToolTip = "Waiting for a paired phone. Click to disable Bluetooth control.";
        }
        catch (Exception exception)
        {
            // Any failure undoes the partial setup and releases the lease. If the window has
            // already closed, no message is shown.
            StopBluetoothRemote();
            if (bluetoothWindowClosed) return;
            MessageBox.Show(this, exception is OperationCanceledException
                ? "Bluetooth startup was cancelled or timed out."
                : exception.Message, "Bluetooth Control", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            // Runs on every exit path, including the early returns and the stop branch.
            BluetoothRemoteButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Marshals a UI update onto the dispatcher. The update is skipped once dispatcher shutdown has
    /// begun or the window is closed, and an invoke cancelled by shutdown is swallowed.
    /// </summary>
    private async Task UpdateBluetoothUiAsync(Action update)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (!bluetoothWindowClosed) update();
            });
        }
        catch (TaskCanceledException)
        {
        }
    }

    private async Task WriteBluetoothReplyAsync(Stream output,
        PresentationBluetoothRequest request, bool ok, string? error, CancellationToken token)
    {
        // The snapshot is built on the dispatcher because it reads UI text and window state.
        // acceptsRemoteCommand is false only after a successful "end" command; for example, ok
        // true with type "command" and action "end" gives false, while any failed request gives
        // true.
        var snapshot = await Dispatcher.InvokeAsync(() => new
        {
            bluetoothSessionId,
            title = PresentationTitleText.Text,
            currentSlide = currentSlideIndex + 1,
            slideCount = slides.Count,
            presentation = isSlideFullScreen || companionDisplayWindow is { IsVisible: true },
            acceptsRemoteCommand = !ok || request.Type != "command" || request.Action != "end",
            tools = GetPresentationRemoteToolsState()
        });
        // Each reply write gets its own 5-second limit, linked to the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        // The reply envelope is version 1 and echoes the request's requestId so the phone can
        // match it to its request.
        await PresentationBluetoothProtocol.WriteAsync(output, new
        {
            version = 1,
            requestId = request.RequestId,
            ok,
            error,
            snapshot
        }, timeout.Token);
    }

    /// <summary>
    /// Can be called more than once: fields are nulled and the lease flag is cleared, so a second
    /// call finds nothing left to stop. The teardown runs under bluetoothGate so it does not
    /// interleave with other code that takes that lock.
    /// </summary>
    private void StopBluetoothRemote()
    {
        lock (bluetoothGate)
        {
            // Cancelling first lets pending startup steps and reads see cancellation before their
            // objects are disposed.
            bluetoothCancellation?.Cancel();
            bluetoothPeer?.Dispose();
            bluetoothPeer = null;
            // Errors from StopAdvertising are ignored so the listener and token source are still
            // disposed.
            try { bluetoothProvider?.StopAdvertising(); }
            catch { }
            bluetoothListener?.Dispose();
            bluetoothListener = null;
            bluetoothProvider = null;
            bluetoothCancellation?.Dispose();
            bluetoothCancellation = null;
        }
        // The lease is released outside the lock, guarded by the flag so an unowned lease is never
        // released.
        if (bluetoothHasLease)
        {
            bluetoothHasLease = false;
            BluetoothPresentationLease.Release();
        }
        BluetoothRemoteText.Text = "Bluetooth: off";
        BluetoothRemoteButton.ToolTip = "Enable offline control from a paired phone";
    }

    /// <summary>
    /// On a companion display, the click is forwarded to the owning presenter so the recitation
    /// flow always starts from the presenter.
    /// </summary>
    private void OnOralRecitationClick(object sender, RoutedEventArgs e)
    {
        if (isCompanionDisplay && base.Owner is PowerPointStandalonePresentationWindow presenter)
        {
            presenter.OnOralRecitationClick(sender, e);
            return;
        }
        RandomPickerOptionsPopup.IsOpen = false;
        RandomPickerHistoryPopup.IsOpen = false;
        // The target is the companion display when one is in use, otherwise this window; a null
        // target means the companion could not be opened.
        var displayTarget = GetOralRecitationDisplayTarget();
        if (displayTarget is null)
        {
            MessageBox.Show(this,
                "The fullscreen presentation display is not ready yet. Please wait for the slide preview to load, then try again.",
                "Presentation Display Not Ready",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        // Split controls means the recitation window shows on the companion while its picker
        // buttons are mounted in this window.
        var splitControls = displayTarget != this;
        // Class name falls back from the random picker class to the point slideshow class to the
        // preferred class name.
        var window = displayTarget.OpenOralRecitationOnThisDisplay(
            selectedRandomPickerClass?.ClassName ?? selectedPointSlideshowClass?.ClassName ?? GetPreferredClassName(),
            splitControls);
        // Focus returns to this window so the presenter can pick students without clicking the
        // other display.
        if (splitControls)
        {
            AttachOralRecitationController(window);
            Activate();
            OralRecitationPickStudentButton.Focus();
        }
    }

    private PowerPointStandalonePresentationWindow? GetOralRecitationDisplayTarget()
    {
        // Returns this window when running as a companion or when the companion display is turned
        // off.
        if (isCompanionDisplay || !openCompanionDisplay) return this;
        if (companionDisplayWindow == null)
        {
            // Try once to open the companion display before reporting it unavailable.
            OpenCompanionDisplayIfReady(false);
        }
        // Can still be null if the open attempt above did not create the companion window.
        return companionDisplayWindow;
    }

    /// <summary>
    /// Manual startup placement lets the caller size the window to the display bounds; Topmost
    /// keeps it above the slide window.
    /// </summary>
    private OralRecitationWindow CreateOralRecitationWindow(
        string? className,
        string? storageDirectory = null)
        => new(randomPickerClassOptions, className, storageDirectory)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowState = WindowState.Normal,
            ShowActivated = true,
            Topmost = true
        };
    /// <summary>Opens or brings forward the Oral Recitation window on this display.</summary>
    private OralRecitationWindow OpenOralRecitationOnThisDisplay(
        string? className,
        bool useExternalPicker = false)
    {
        // A visible window is reused; only its picker mode and z-order are updated, and the
        // className argument is ignored.
        if (activeOralRecitationWindow is { IsVisible: true } openWindow)
        {
            openWindow.SetPresentationPickerControls(useExternalPicker);
            BringPresentationOverlayToFront(openWindow, GetPresentationDisplayBounds(), !useExternalPicker);
            return openWindow;
        }
        var recitationWindow = CreateOralRecitationWindow(className);
        recitationWindow.SetPresentationPickerControls(useExternalPicker);
        // With an external picker the window opens without taking focus, so the presenter window
        // keeps keyboard focus.
        recitationWindow.ShowActivated = !useExternalPicker;
        recitationWindow.Owner = this;
        activeOralRecitationWindow = recitationWindow;
        // This handler clears activeOralRecitationWindow when the user closes the window.
        recitationWindow.Closed += OnOralRecitationWindowClosed;
        var bounds = GetPresentationDisplayBounds();
        // With no display bounds, the window keeps its default size and position.
        if (bounds is not null)
        {
            recitationWindow.Left = bounds.Value.Left;
            recitationWindow.Top = bounds.Value.Top;
            recitationWindow.Width = bounds.Value.Width;
            recitationWindow.Height = bounds.Value.Height;
        }
        recitationWindow.Show();
        BringPresentationOverlayToFront(recitationWindow, bounds, !useExternalPicker);
        // A second bring-to-front runs at ContextIdle, after layout. It reads the window's current
        // picker mode in case it changed in the meantime.
        Dispatcher.BeginInvoke(new Action(() =>
            BringPresentationOverlayToFront(recitationWindow, GetPresentationDisplayBounds(),
                !recitationWindow.UsesExternalPresentationPickerControls)),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
        return recitationWindow;
    }

    private void AttachOralRecitationController(OralRecitationWindow recitationWindow)
    {
        // Re-attaching the same window skips re-subscribing, which would double the handlers, but
        // still remounts the header and refreshes the controls.
        if (!ReferenceEquals(controlledOralRecitationWindow, recitationWindow))
        {
            DetachOralRecitationController();
            controlledOralRecitationWindow = recitationWindow;
            recitationWindow.PresentationPickerStateChanged += OnControlledOralRecitationStateChanged;
            recitationWindow.Closed += OnControlledOralRecitationClosed;
        }
        recitationWindow.SetPresentationPickerControls(true);
        // The recitation header is moved into this window's host until RestorePresentationHeader
        // puts it back.
        recitationWindow.MountPresentationHeader(OralRecitationHeaderHost);
        OralRecitationControlBar.Visibility = Visibility.Visible;
        SyncOralRecitationController(recitationWindow);
    }

    private void DetachOralRecitationController()
    {
        // Handlers are removed and the field is cleared before the header is restored, so state
        // events raised during restore are not handled. The control bar is hidden even when
        // nothing was attached.
        var recitationWindow = controlledOralRecitationWindow;
        if (recitationWindow != null)
        {
            recitationWindow.PresentationPickerStateChanged -= OnControlledOralRecitationStateChanged;
            recitationWindow.Closed -= OnControlledOralRecitationClosed;
            controlledOralRecitationWindow = null;
            recitationWindow.RestorePresentationHeader();
            recitationWindow.SetPresentationPickerControls(false);
        }
        OralRecitationControlBar.Visibility = Visibility.Collapsed;
    }

    private void OnControlledOralRecitationStateChanged(object? sender, EventArgs e)
    {
        // Events from a window that is no longer the controlled one are ignored.
        if (sender is OralRecitationWindow recitationWindow
            && ReferenceEquals(recitationWindow, controlledOralRecitationWindow))
            SyncOralRecitationController(recitationWindow);
    }

    private void OnControlledOralRecitationClosed(object? sender, EventArgs e)
    {
        // A close from a previously controlled window leaves the current attachment alone.
        if (ReferenceEquals(sender, controlledOralRecitationWindow))
            DetachOralRecitationController();
    }

    private void SyncOralRecitationController(OralRecitationWindow recitationWindow)
    {
        OralRecitationControllerClassText.Text = recitationWindow.PresentationPickerClassName
            + " · " + recitationWindow.PresentationPickerTermKey;
        OralRecitationControllerStudentText.Text = recitationWindow.PresentationPickerStudentName;
        OralRecitationControllerRemainingText.Text = recitationWindow.PresentationPickerRemainingText;
        OralRecitationControllerStatusText.Text = recitationWindow.PresentationPickerStatus;
        OralRecitationPickStudentButton.IsEnabled = recitationWindow.CanPickPresentationStudent;
        OralRecitationResetPickerButton.IsEnabled = recitationWindow.CanResetPresentationPicker;
        // The button text has three states: running shows Picking…, a picked student shows Pick
        // Another Student, otherwise Pick Student.
        OralRecitationPickStudentText.Text = recitationWindow.IsPresentationPickerRunning
            ? "Picking…"
            : recitationWindow.HasPresentationSelectedStudent ? "Pick Another Student" : "Pick Student";
    }

    private void OnOralRecitationPickStudentControlClick(object sender, RoutedEventArgs e)
        => controlledOralRecitationWindow?.PickPresentationStudent();

    private void OnOralRecitationResetPickerControlClick(object sender, RoutedEventArgs e)
        => controlledOralRecitationWindow?.ResetPresentationPicker();

    private void OnOralRecitationCloseControlClick(object sender, RoutedEventArgs e)
        => controlledOralRecitationWindow?.Close();

    private void OnOralRecitationWindowClosed(object? sender, EventArgs e)
    {
        // Ignores closes of windows that are no longer the active one.
        if (sender is not OralRecitationWindow recitationWindow
            || !ReferenceEquals(recitationWindow, activeOralRecitationWindow))
            return;
        recitationWindow.Closed -= OnOralRecitationWindowClosed;
        activeOralRecitationWindow = null;
        // Activation is deferred to ContextIdle so the closing window finishes first. On a
        // companion display the owner presenter is focused if there is one, otherwise this window.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var presenter = isCompanionDisplay
                ? base.Owner as PowerPointStandalonePresentationWindow ?? this
                : this;
            if (IsVisible && presenter.IsVisible) { presenter.Activate(); presenter.Focus(); }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void CloseOralRecitationOnThisDisplay()
    {
        if (activeOralRecitationWindow is not { } recitationWindow) return;
        // Unsubscribing before Close stops OnOralRecitationWindowClosed from running its refocus
        // for a close made in code.
        recitationWindow.Closed -= OnOralRecitationWindowClosed;
        activeOralRecitationWindow = null;
        recitationWindow.Close();
    }

    private void OpenPresentationPickerOptions()
    {
        // Keeps only classes with at least one non-blank student name; an empty result shows a
        // message instead of the popup.
        var options = randomPickerClassOptions
            .Where(option => option.StudentNames.Any(name => !string.IsNullOrWhiteSpace(name)))
            .ToList();
        if (options.Count == 0)
        {
            MessageBox.Show(this,
                "Please upload or add student names first.",
                "No Students Found",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        PresentationPickerClassComboBox.ItemsSource = options;
        // Selection priority is the current picker class, then the preferred class match, then the
        // first listed class.
        PresentationPickerClassComboBox.SelectedItem = selectedRandomPickerClass
            ?? CyreDor.Application.ViewModels.RandomPickerClassOptionMatcher.FindPreferredClassOption(
                options, GetPreferredClassName())
            ?? options[0];
        PresentationGroupTermComboBox.ItemsSource = PointSlideshowTermOptions;
        PresentationGroupTermComboBox.SelectedItem = selectedGroupPickerTermKey
            ?? GetSelectedPointSlideshowTermKey();
        GroupPickerMode.IsChecked = useGroupPicker;
        IndividualPickerMode.IsChecked = !useGroupPicker;
        RefreshPresentationGroupOptions();
        // Each call flips the popup, so a second call closes it.
        RandomPickerOptionsPopup.IsOpen = !RandomPickerOptionsPopup.IsOpen;
    }

    private void OnPickerModeChanged(object sender, RoutedEventArgs e)
    {
        // Mode events can fire before the named elements are created, so the handler does nothing
        // until they exist.
        if (GroupPickerOptionsPanel is null || StartPresentationPickerText is null) return;
        var group = GroupPickerMode.IsChecked == true;
        GroupPickerOptionsPanel.Visibility = group ? Visibility.Visible : Visibility.Collapsed;
        StartPresentationPickerText.Text = group ? "Spin Wheel" : "Pick Student";
        RefreshPresentationGroupOptions();
    }

    private void OnPresentationPickerClassOrTermChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshPresentationGroupOptions();
    }

    private IReadOnlyList<string> RefreshPresentationGroupOptions()
    {
        // Returns an empty list until the controls exist, so early selection events have no
        // effect.
        if (PresentationGroupTermComboBox is null || PresentationSavedGroupsList is null
            || StartPresentationPickerButton is null) return Array.Empty<string>();
        // The store is reloaded on every refresh, so the group list reflects saved changes.
        var store = CyreDor.Application.Services.ClassPointSystemStoreService.LoadForCurrentUser();
        var term = NormalizePointSlideshowTermKey(
            PresentationGroupTermComboBox.SelectedItem as string);
        // With no class selected, both the group names and the case-insensitive color map are
        // empty.
        var groups = PresentationPickerClassComboBox.SelectedItem is
            CyreDor.Application.ViewModels.RandomPickerClassOption option
            ? CyreDor.Application.Services.PresentationGroupPickerService.GetSavedGroupNames(
                store, option.ClassName, term)
            : Array.Empty<string>();
        var groupColors = PresentationPickerClassComboBox.SelectedItem is
            CyreDor.Application.ViewModels.RandomPickerClassOption colorOption
            ? CyreDor.Application.Services.PresentationGroupPickerService.GetSavedGroupColors(
                store, colorOption.ClassName, term)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        UpdatePresentationGroupOptions(groups, groupColors);
        return groups;
    }
}
