/*
 * Connects the presenter's controller panels to two overlay windows and a Bluetooth remote. Bingo
 * and oral recitation actions are forwarded to the controlled window. The panels are then
 * refreshed from the state those windows report. The Bluetooth toggle acquires a shared lease,
 * opens an RFCOMM listener with an encrypted, authenticated socket and advertises it. It tears
 * everything down through StopBluetoothRemote, which is also the only place the lease is released.
 * The Bluetooth fields are swapped under bluetoothGate, and UI updates from background work go
 * through UpdateBluetoothUiAsync.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using CyreDor.Application.ViewModels;
using CyreDor.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow
{
    /// <summary>
    /// Rebuilds the button grid only when the cell count or column count changes, but restyles
    /// every button on each call. Buttons are looked up by Number - 1, so the Nth cell in
    /// state.Cells must carry Number N. For example, cell 13 on a 5x5 board maps to index 12.
    /// </summary>
    private void SyncBingoControllerCells(BingoPresentationState state)
    {
        // Comparing count and columns is enough for a full grid: 24 cells in 6 columns means 4
        // rows, so an unchanged count and column count implies unchanged rows.
        if (bingoControllerCells.Count != state.Cells.Count ||
            BingoControllerBoardGrid.Columns != state.Columns)
        {
            // The grid children and bingoControllerCells are cleared together so list positions
            // keep matching cell numbers.
            BingoControllerBoardGrid.Children.Clear();
            bingoControllerCells.Clear();
            BingoControllerBoardGrid.Rows = state.Rows;
            BingoControllerBoardGrid.Columns = state.Columns;
            foreach (var cell in state.Cells)
            {
                // The Tag holds the cell number, which both click handlers read back through a
                // property pattern.
                var button = new Button
                {
                    Tag = cell.Number,
                    Content = cell.Number.ToString(),
                    MinWidth = 0,
                    MinHeight = 0,
                    Margin = new Thickness(1),
                    Padding = new Thickness(0),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold
                };
                button.Click += OnBingoCellClick;
                var clear = new MenuItem
                {
                    Header = "Clear square",
                    Tag = cell.Number
                };
                clear.Click += OnBingoClearCellClick;
                // Each square gets its own one-item context menu whose Tag repeats the cell
                // number.
                button.ContextMenu = new ContextMenu { Items = { clear } };
                BingoControllerBoardGrid.Children.Add(button);
                bingoControllerCells.Add(button);
            }
            // The font size is recomputed only after a rebuild, when the button set has changed.
            UpdateBingoControllerCellFontSize();
        }
        // Brushes come from resources on every sync, so the panel follows the current theme
        // dictionaries.
        var bareBrush = (Brush)FindResource("PptPanelBrush");
        var strokeBrush = (Brush)FindResource("PptControlStrokeBrush");
        var strongTextBrush = (Brush)FindResource("PptStrongTextBrush");
        foreach (var cell in state.Cells)
        {
            var button = bingoControllerCells[cell.Number - 1];
            // An unclaimed cell (Color null) uses the panel brush with strong text. A claimed cell
            // uses white text unless the cell supplies its own TextColor.
            button.Background = cell.Color ?? bareBrush;
            button.Foreground = cell.TextColor ?? (cell.Color == null
                ? strongTextBrush
                : Brushes.White);
            // Winning squares get a 3-pixel gold border; all others revert to a 1-pixel stroke.
            button.BorderBrush = cell.IsWinning ? Brushes.Gold : strokeBrush;
            button.BorderThickness = new Thickness(cell.IsWinning ? 3 : 1);
            var label = cell.OwnerName == null
                ? $"Square {cell.Number}"
                : $"Square {cell.Number} | {cell.OwnerName}";
            // Without a selected group, the tooltip tells the presenter why clicking won't claim
            // the square.
            button.ToolTip = state.SelectedGroup == null
                ? $"{label} | Select a group to claim squares"
                : label;
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns while isSyncingBingoControls is set, so selections changed during that flag are not
    /// sent back to the board window. Both class and term must be selected before the context is
    /// applied.
    /// </summary>
    private void OnBingoContextSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isSyncingBingoControls || controlledBingoWindow == null ||
            BingoControllerClassComboBox.SelectedItem is not RandomPickerClassOption option ||
            BingoControllerTermComboBox.SelectedItem is not string term)
        {
            return;
        }
        controlledBingoWindow.SelectPresentationContext(option.ClassName, term);
    }

    /// <summary>
    /// The pattern and line length are sent together, so nothing is applied until both combo boxes
    /// hold a value.
    /// </summary>
    private void OnBingoPatternSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isSyncingBingoControls || controlledBingoWindow == null ||
            BingoControllerPatternComboBox.SelectedItem is not BingoPatternOption option ||
            BingoControllerLineLengthComboBox.SelectedItem is not int lineLength)
        {
            return;
        }
        controlledBingoWindow.SetPresentationPattern(option.Pattern, lineLength);
    }

    /// <summary>
    /// Group buttons are bound to a BingoPresentationGroup through DataContext, and the group is
    /// identified to the board by name.
    /// </summary>
    private void OnBingoGroupClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is BingoPresentationGroup group)
        {
            controlledBingoWindow?.SelectPresentationGroup(group.Name);
        }
    }

    /// <summary>
    /// The combo box path ends in the same SelectPresentationGroup call as the group buttons.
    /// </summary>
    private void OnBingoGroupSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isSyncingBingoControls || controlledBingoWindow == null ||
            BingoControllerGroupsComboBox.SelectedItem is not BingoPresentationGroup group)
        {
            return;
        }
        controlledBingoWindow.SelectPresentationGroup(group.Name);
    }

    /// <summary>
    /// The board window decides what toggling means, such as claiming for the selected group.
    /// </summary>
    private void OnBingoCellClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int number })
        {
            controlledBingoWindow?.TogglePresentationSquare(number);
        }
    }

    /// <summary>
    /// Clearing comes from the square's context menu, whose MenuItem Tag holds the cell number.
    /// </summary>
    private void OnBingoClearCellClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: int number })
        {
            controlledBingoWindow?.ClearPresentationSquare(number);
        }
    }

    private void OnBingoUndoClick(object sender, RoutedEventArgs e)
    {
        controlledBingoWindow?.UndoPresentationChange();
    }

    private void OnBingoRedoClick(object sender, RoutedEventArgs e)
    {
        controlledBingoWindow?.RedoPresentationChange();
    }

    /// <summary>
    /// Asks for confirmation only when squares are claimed. An empty board resets straight away,
    /// and cancelling leaves the round untouched.
    /// </summary>
    private void OnBingoResetClick(object sender, RoutedEventArgs e)
    {
        var window = controlledBingoWindow;
        if (window == null)
        {
            return;
        }
        if (window.GetPresentationState().HasClaimedSquares &&
            !CyreDor.Application.Services.AppMessageBox.ShowChoice(
                "Clear the Bingo grid and start a new round?",
                "New Bingo Round",
                "Start New Round",
                "Cancel",
                MessageBoxImage.Question))
        {
            return;
        }
        window.ResetPresentationRound();
    }

    /// <summary>
    /// Does nothing when either size box is empty or the chosen size equals the current one.
    /// </summary>
    private void OnBingoApplySizeClick(object sender, RoutedEventArgs e)
    {
        var window = controlledBingoWindow;
        if (window == null ||
            BingoControllerRowsComboBox.SelectedItem is not int rows ||
            BingoControllerColumnsComboBox.SelectedItem is not int columns)
        {
            return;
        }
        var state = window.GetPresentationState();
        if (rows == state.Rows && columns == state.Columns)
        {
            return;
        }
        if (state.HasClaimedSquares &&
            !CyreDor.Application.Services.AppMessageBox.ShowChoice(
                "Changing the Bingo grid size starts a new round. Continue?",
                "Change Bingo Grid",
                "Change Grid",
                "Cancel",
                MessageBoxImage.Question))
        {
            // On cancel the controller is re-synced from the state read before the prompt, instead
            // of the new size being applied.
            SyncBingoController(state);
            return;
        }
        window.SetPresentationGridSize(rows, columns);
    }

    private void OnBingoCloseClick(object sender, RoutedEventArgs e)
    {
        controlledBingoWindow?.Close();
    }

    /// <summary>
    /// The button stays disabled for the whole async start, and finally re-enables it on every
    /// exit, including early returns. A second click therefore can't start two setups.
    /// </summary>
    private async void OnBluetoothRemoteClick(object sender, RoutedEventArgs e)
    {
        BluetoothRemoteButton.IsEnabled = false;
        try
        {
            // A live cancellation source means Bluetooth is on, so this click turns it off.
            if (bluetoothCancellation != null)
            {
                StopBluetoothRemote();
                return;
            }
            if (isCompanionDisplay || slides.Count == 0)
            {
                return;
            }
            // A signed-in user is required. The checks before the lease throw while
            // bluetoothHasLease is still false, so the catch's StopBluetoothRemote releases
            // nothing.
            bluetoothUsername = CyreDor.Application.Services.LoginSecurityService.CurrentUser?.Username?.Trim()
                                ?? string.Empty;
            if (string.IsNullOrEmpty(bluetoothUsername))
            {
                throw new InvalidOperationException("Sign in to CyreDor first.");
            }
            // The lease is tried with a zero timeout, so a second presentation fails immediately
            // instead of waiting for the first to give it up.
            if (!await BluetoothPresentationLease.WaitAsync(0))
            {
                throw new InvalidOperationException(
                    "Disable Bluetooth control in the other CyreDor presentation first.");
            }
            // The flag is set right after acquisition so any later failure's StopBluetoothRemote
            // releases the lease exactly once.
            bluetoothHasLease = true;
            bluetoothCancellation = new CancellationTokenSource();
            var token = bluetoothCancellation.Token;
            // Startup awaits use a linked token that also expires after 10 seconds. The outer
            // token lives on until StopBluetoothRemote cancels it.
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(token);
            startup.CancelAfter(TimeSpan.FromSeconds(10));
            var adapter =
                await Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync()
                    .AsTask(startup.Token);
            // RFCOMM needs Bluetooth Classic, so an adapter with only Low Energy support is
            // rejected.
            if (adapter == null || !adapter.IsClassicSupported)
            {
                throw new InvalidOperationException(
                    "This computer needs a Bluetooth Classic adapter.");
            }
            var radio = await adapter.GetRadioAsync().AsTask(startup.Token);
            if (radio == null || radio.State !=
                Windows.Devices.Radios.RadioState.On)
            {
                throw new InvalidOperationException(
                    "Turn on Bluetooth in Windows settings first.");
            }
            bluetoothProvider =
                await Windows.Devices.Bluetooth.Rfcomm
                    .RfcommServiceProvider.CreateAsync(
                        Windows.Devices.Bluetooth.Rfcomm.RfcommServiceId.FromUuid(
                            BluetoothPresentationService)).AsTask(startup.Token);
            if (bluetoothProvider == null)
            {
                throw new InvalidOperationException(
                    "Windows could not enable Bluetooth control.");
            }
            // A fresh session id per start lets replies tell one Bluetooth session from another.
            bluetoothSessionId = Guid.NewGuid();
            bluetoothListener = new Windows.Networking.Sockets.StreamSocketListener();
            bluetoothListener.ConnectionReceived += OnBluetoothConnectionReceived;
            // Binding with BluetoothEncryptionWithAuthentication requires an authenticated,
            // encrypted link before a connection is accepted.
            await bluetoothListener.BindServiceNameAsync(
                    bluetoothProvider.ServiceId.AsString(),
                    Windows.Networking.Sockets.SocketProtectionLevel.
                        BluetoothEncryptionWithAuthentication).AsTask(startup.Token);
            // If StopBluetoothRemote ran during the awaits, this aborts before advertising
            // restarts a torn-down session.
            token.ThrowIfCancellationRequested();
            // Not discoverable: the tooltip directs the user to a phone that is already paired.
            bluetoothProvider.StartAdvertising(bluetoothListener,
                radioDiscoverable: false);
            BluetoothRemoteText.Text = "Bluetooth: on";
            BluetoothRemoteButton.ToolTip =
                "Waiting for a paired phone. Click to disable Bluetooth control.";
        }
        catch (Exception exception)
        {
            // Any failure, including the timeout, tears down partial state. No message is shown
            // once the window has closed.
            StopBluetoothRemote();
            if (bluetoothWindowClosed)
            {
                return;
            }
            CyreDor.Application.Services.AppMessageBox.Show(
                exception is OperationCanceledException
                    ? "Bluetooth startup was cancelled or timed out."
                    : exception.Message,
                "Bluetooth Control",
                MessageBoxImage.Information,
                null);
        }
        finally
        {
            BluetoothRemoteButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs an update on the UI thread, skipping it when the dispatcher is shutting down or the
    /// window has closed.
    /// </summary>
    private async Task UpdateBluetoothUiAsync(Action update)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // Checked inside the dispatched call because the window can close between queueing
                // and running.
                if (!bluetoothWindowClosed)
                {
                    update();
                }
            });
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Builds the reply envelope and writes it with a 5-second timeout linked to the session token.
    /// </summary>
    private async Task WriteBluetoothReplyAsync(Stream output,
        PresentationBluetoothRequest request, bool ok, string error,
        CancellationToken token)
    {
        // The payload reads controls and slide state, so it is gathered on the UI thread. current
        // is 1-based, so slide index 0 reports 1.
        var payload = await Dispatcher.InvokeAsync(() => new
        {
            sessionId = bluetoothSessionId,
            title = PresentationTitleText.Text,
            current = currentSlideIndex + 1,
            total = slides.Count,
            fullscreen = isSlideFullScreen ||
                         companionDisplayWindow?.IsVisible == true,
            canConfigure = !ok || request.Type != "command" ||
                           request.Action != "end",
            remoteTools = GetPresentationRemoteToolsState()
        });
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        await PresentationBluetoothProtocol.WriteAsync(output,
            new { version = 1, requestId = request.RequestId, ok, error,
                payload }, timeout.Token);
    }

    /// <summary>
    /// Safe to call when nothing is running: every field is null-checked, and the lease is released
    /// only while bluetoothHasLease is set.
    /// </summary>
    private void StopBluetoothRemote()
    {
        lock (bluetoothGate)
        {
            // Cancelling first lets pending reads and writes on the token stop before the peer and
            // listener they use are disposed.
            bluetoothCancellation?.Cancel();
            bluetoothPeer?.Dispose();
            bluetoothPeer = null;
            try
            {
                // Exceptions from StopAdvertising are swallowed so the listener and cancellation
                // source are still disposed.
                bluetoothProvider?.StopAdvertising();
            }
            catch
            {
            }
            bluetoothListener?.Dispose();
            bluetoothListener = null;
            bluetoothProvider = null;
            bluetoothCancellation?.Dispose();
            bluetoothCancellation = null;
        }
        // The lease is released outside the lock, and clearing the flag first keeps a repeat call
        // from releasing it twice.
        if (bluetoothHasLease)
        {
            bluetoothHasLease = false;
            BluetoothPresentationLease.Release();
        }
        BluetoothRemoteText.Text = "Bluetooth: off";
        BluetoothRemoteButton.ToolTip =
            "Enable offline control from a paired phone";
    }

}
partial class PowerPointStandalonePresentationWindow
{
    /// <summary>
    /// A companion display forwards to its owner, so the picker is always driven from the main
    /// presentation window.
    /// </summary>
    private void OnOralRecitationClick(object sender, RoutedEventArgs e)
    {
        if (isCompanionDisplay && base.Owner is PowerPointStandalonePresentationWindow remoteMaster)
        {
            remoteMaster.OnOralRecitationClick(sender, e);
            return;
        }
        RandomPickerOptionsPopup.IsOpen = false;
        RandomPickerHistoryPopup.IsOpen = false;
        // With a companion display, the recitation overlay opens there while its controls stay in
        // this window.
        var targetWindow = GetOralRecitationDisplayTarget();
        if (targetWindow == null)
        {
            CyreDor.Application.Services.AppMessageBox.Show("The fullscreen presentation display is not ready yet. Please wait for the slide preview to load, then try again.", "Presentation Display Not Ready", MessageBoxImage.Information, null);
            return;
        }
        // When the target is another window, the overlay switches to external picker controls and
        // this window hosts the control bar.
        var controlsOnThisDisplay = targetWindow != this;
        var recitationWindow = targetWindow.OpenOralRecitationOnThisDisplay(selectedRandomPickerClass?.ClassName
                                                                            ?? selectedPointSlideshowClass?.ClassName
                                                                            ?? GetPreferredClassName(),controlsOnThisDisplay);
        if (controlsOnThisDisplay)
        {
            AttachOralRecitationController(recitationWindow);
            Activate();
            // Focus returns to this window's Pick Student button so the presenter keeps keyboard
            // control here.
            OralRecitationPickStudentButton.Focus();
        }
    }

    /// <summary>
    /// Returns this window when it is itself the companion or no companion is wanted. Otherwise it
    /// tries to open the companion without focusing it. If that still leaves companionDisplayWindow
    /// null, null is returned and the caller shows the not-ready message.
    /// </summary>
    private PowerPointStandalonePresentationWindow GetOralRecitationDisplayTarget()
    {
        if (isCompanionDisplay || !openCompanionDisplay)
        {
            return this;
        }
        if (companionDisplayWindow == null)
        {
            OpenCompanionDisplayIfReady(focusDisplay: false);
        }
        return companionDisplayWindow;
    }

    /// <summary>
    /// Manual startup placement lets the caller size the window to the presentation display bounds
    /// before Show.
    /// </summary>
    private OralRecitationWindow CreateOralRecitationWindow(string className,
        string? storageDirectory = null)
    {
        return new OralRecitationWindow(randomPickerClassOptions, className,
            storageDirectory, null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowState = WindowState.Normal,
            ShowActivated = true,
            Topmost = true
        };
    }

    /// <summary>
    /// Reuses a visible overlay instead of stacking a second one, updating its picker mode and
    /// bringing it forward. It is activated only when its picker controls are local.
    /// </summary>
    private OralRecitationWindow OpenOralRecitationOnThisDisplay(
        string className, bool useExternalPicker = false)
    {
        if (activeOralRecitationWindow is { IsVisible: true } existingWindow)
        {
            existingWindow.SetPresentationPickerControls(useExternalPicker);
            BringPresentationOverlayToFront(existingWindow,
                GetPresentationDisplayBounds(),
                activate: !useExternalPicker);
            return existingWindow;
        }
        var recitationWindow = CreateOralRecitationWindow(className);
        recitationWindow.SetPresentationPickerControls(useExternalPicker);
        recitationWindow.ShowActivated =!useExternalPicker;
        recitationWindow.Owner = this;
        // The overlay is tracked before Show so OnOralRecitationWindowClosed can recognise it.
        activeOralRecitationWindow = recitationWindow;
        recitationWindow.Closed += OnOralRecitationWindowClosed;
        var displayBounds = GetPresentationDisplayBounds();
        // When no display bounds are available, the window keeps its default size and position.
        if (displayBounds is { } bounds)
        {
            recitationWindow.Left = bounds.Left;
            recitationWindow.Top = bounds.Top;
            recitationWindow.Width = bounds.Width;
            recitationWindow.Height = bounds.Height;
        }
        recitationWindow.Show();
        BringPresentationOverlayToFront(recitationWindow, displayBounds,
            activate: !useExternalPicker);
        // Brings the overlay forward again once the dispatcher is idle. Bounds and picker mode are
        // read fresh at that point, so a mode change made meanwhile is respected.
        Dispatcher.BeginInvoke(() => BringPresentationOverlayToFront(
            recitationWindow, GetPresentationDisplayBounds(),
            activate: !recitationWindow.UsesExternalPresentationPickerControls),
            DispatcherPriority.ContextIdle);
        return recitationWindow;
    }

    /// <summary>
    /// Handlers and the palette are wired only when a different window is attached. The previous
    /// window is detached first so events aren't subscribed twice.
    /// </summary>
    private void AttachOralRecitationController(
        OralRecitationWindow recitationWindow)
    {
        if (!ReferenceEquals(controlledOralRecitationWindow, recitationWindow))
        {
            DetachOralRecitationController();
            controlledOralRecitationWindow = recitationWindow;
            // Merging the overlay's palette lets the control bar use the same brushes as the
            // overlay.
            OralRecitationControlBar.Resources.MergedDictionaries.Add(
                recitationWindow.Palette);
            recitationWindow.PresentationPickerStateChanged +=
                OnControlledOralRecitationStateChanged;
            recitationWindow.Closed += OnControlledOralRecitationClosed;
        }
        // These steps run on every attach, so re-attaching the same window re-mounts its header
        // and refreshes the bar.
        recitationWindow.SetPresentationPickerControls(true);
        recitationWindow.MountPresentationHeader(OralRecitationHeaderHost);
        OralRecitationControlBar.Visibility = Visibility.Visible;
        SyncOralRecitationController(recitationWindow);
    }

    /// <summary>
    /// Undoes an attach in reverse order: unsubscribe, forget the window, give back its header,
    /// restore local picker controls, drop the palette. The bar is collapsed even when nothing was
    /// attached.
    /// </summary>
    private void DetachOralRecitationController()
    {
        if (controlledOralRecitationWindow is { } recitationWindow)
        {
            recitationWindow.PresentationPickerStateChanged -=
                OnControlledOralRecitationStateChanged;
            recitationWindow.Closed -= OnControlledOralRecitationClosed;
            controlledOralRecitationWindow = null;
            recitationWindow.RestorePresentationHeader();
            recitationWindow.SetPresentationPickerControls(false);
            OralRecitationControlBar.Resources.MergedDictionaries.Remove(
                recitationWindow.Palette);
        }
        OralRecitationControlBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Events from a window that is no longer controlled are ignored.
    /// </summary>
    private void OnControlledOralRecitationStateChanged(object? sender, EventArgs e)
    {
        if (sender is OralRecitationWindow recitationWindow &&
            ReferenceEquals(recitationWindow, controlledOralRecitationWindow))
        {
            SyncOralRecitationController(recitationWindow);
        }
    }

    private void OnControlledOralRecitationClosed(object? sender, EventArgs e)
    {
        if (ReferenceEquals(sender, controlledOralRecitationWindow))
        {
            DetachOralRecitationController();
        }
    }

    private void SyncOralRecitationController(OralRecitationWindow recitationWindow)
    {
        OralRecitationControllerClassText.Text = recitationWindow.PresentationPickerClassName +
                                                 " · " + recitationWindow.PresentationPickerTermKey;
        OralRecitationControllerStudentText.Text =
            recitationWindow.PresentationPickerStudentName;
        OralRecitationControllerRemainingText.Text =
            recitationWindow.PresentationPickerRemainingText;
        OralRecitationControllerStatusText.Text =
            recitationWindow.PresentationPickerStatus;
        OralRecitationPickStudentButton.IsEnabled =
            recitationWindow.CanPickPresentationStudent;
        OralRecitationResetPickerButton.IsEnabled =
            recitationWindow.CanResetPresentationPicker;
        // The label has three states: "Picking…" while a pick runs, then "Pick Another Student"
        // once a student is chosen, else "Pick Student".
        OralRecitationPickStudentText.Text = recitationWindow.IsPresentationPickerRunning
            ? "Picking…"
            : recitationWindow.HasPresentationSelectedStudent
                ? "Pick Another Student"
                : "Pick Student";
    }

    private void OnOralRecitationPickStudentControlClick(object sender,
        RoutedEventArgs e)
    {
        controlledOralRecitationWindow?.PickPresentationStudent();
    }

    private void OnOralRecitationResetPickerControlClick(object sender,
        RoutedEventArgs e)
    {
        controlledOralRecitationWindow?.ResetPresentationPicker();
    }

    private void OnOralRecitationCloseControlClick(object sender, RoutedEventArgs e)
    {
        controlledOralRecitationWindow?.Close();
    }

    /// <summary>
    /// Acts only for the tracked overlay, so a replaced or already released window's late Closed
    /// event does nothing.
    /// </summary>
    private void OnOralRecitationWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not OralRecitationWindow closedWindow ||
            !ReferenceEquals(closedWindow, activeOralRecitationWindow))
        {
            return;
        }
        closedWindow.Closed -= OnOralRecitationWindowClosed;
        activeOralRecitationWindow = null;
        // Focus returns at ContextIdle to the presentation, which is the owner when this is a
        // companion. This happens only if both windows are still visible.
        Dispatcher.BeginInvoke(() =>
        {
            var presentation = isCompanionDisplay
                ? base.Owner as PowerPointStandalonePresentationWindow ?? this
                : this;
            if (!IsVisible || !presentation.IsVisible)
            {
                return;
            }
            presentation.Activate();
            presentation.Focus();
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Unsubscribes before Close so OnOralRecitationWindowClosed does not run and pull focus back
    /// to the presentation.
    /// </summary>
    private void CloseOralRecitationOnThisDisplay()
    {
        if (activeOralRecitationWindow is not { } recitationWindow)
        {
            return;
        }
        recitationWindow.Closed -= OnOralRecitationWindowClosed;
        activeOralRecitationWindow = null;
        recitationWindow.Close();
    }
}
