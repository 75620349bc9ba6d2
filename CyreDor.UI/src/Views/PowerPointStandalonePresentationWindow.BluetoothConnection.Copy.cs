/*
 * Serves one paired companion phone at a time over a Bluetooth RFCOMM socket until the phone goes
 * silent, the session is cancelled, a step fails, or an accepted end command closes the window.
 * The connection handler claims the shared bluetoothPeer slot under bluetoothGate, checks pairing,
 * requires a Hello message, then loops reading requests and answering each through
 * WriteBluetoothReplyAsync. Every accept-or-refuse decision runs on the WPF dispatcher because it
 * reads window state such as controlsExpanded and currentVideo. The file also declares native
 * interop shapes and the slide content records.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using CyreDor.UI.Services;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using WpfControls = System.Windows.Controls;
using WpfGrid = System.Windows.Controls.Grid;
using WpfMouse = System.Windows.Input.Mouse;
using WpfMediaElement = System.Windows.Controls.MediaElement;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfImage = System.Windows.Controls.Image;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfStretch = System.Windows.Media.Stretch;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfThickness = System.Windows.Thickness;
using WpfVisibility = System.Windows.Visibility;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    private delegate bool MonitorEnumProc(nint monitorHandle, nint hdcMonitor, ref NativeRect monitorRect, nint data);

    /// <summary>
    /// Members are combined with bitwise OR; EsContinuous sits in the top bit, so it never overlaps
    /// the other two.
    /// </summary>
    [System.Flags]
    private enum ExecutionState : uint
    {
        EsSystemRequired = 0x00000001u,
        EsDisplayRequired = 0x00000002u,
        EsContinuous = 0x80000000u
    }

    /// <summary>
    /// Holds edges, not a size: width is Right minus Left, so Left 100 and Right 1380 give 1280.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private struct NativeMonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public uint Flags;
    }

    private async void OnBluetoothConnected(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
    {
        var socket = args.Socket;
        CancellationToken connectionToken;
        // A socket is dropped if its listener has since been replaced, if there is no session
        // cancellation, or if a peer is already held. The token is read under the same lock so it
        // belongs to the session that accepted this socket.
        lock (bluetoothGate)
        {
            if (!ReferenceEquals(sender, bluetoothListener) ||
                bluetoothCancellation is null || bluetoothPeer is not null)
            {
                socket.Dispose();
                return;
            }

            bluetoothPeer = socket;
            connectionToken = bluetoothCancellation.Token;
        }

        try
        {
            try
            {
                // Resolving the device from the remote host name is what lets the pairing check
                // below reject unpaired phones.
                var device = await BluetoothDevice.FromHostNameAsync(socket.Information.RemoteHostName)
                    .AsTask(connectionToken);
                try
                {
                    if (device is null || !device.DeviceInformation.Pairing.IsPaired)
                    {
                        throw new InvalidOperationException("Only paired phones can connect.");
                    }

                    using var input = socket.InputStream.AsStreamForRead();
                    using var output = socket.OutputStream.AsStreamForWrite();
                    using var readCancel = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);

                    // A phone that connects but sends no Hello within 12 seconds cancels
                    // ReadAsync, which lands in the catch and ends the connection.
                    readCancel.CancelAfter(TimeSpan.FromSeconds(12));
                    var hello = await PresentationBluetoothProtocol.ReadAsync(input, readCancel.Token);
                    // The check runs on the dispatcher; a null or non-Hello first message gets a
                    // failure reply and ends the connection.
                    if (!await Dispatcher.InvokeAsync(() =>
                            hello is not null && hello.Type == PresentationBluetoothType.Hello))
                    {
                        await WriteBluetoothReplyAsync(output, hello, false,
                            "Use the same teacher account as CyreDor Windows.",
                            connectionToken);
                        return;
                    }
                    connectionToken.ThrowIfCancellationRequested();
                    await WriteBluetoothReplyAsync(output, hello, true, null, connectionToken);
                    await Dispatcher.InvokeAsync(() =>
                        BluetoothStatus.Text = "Companion connected.");
                    // Command ids accepted on this connection only; a new connection starts with
                    // an empty set.
                    var appliedCommands = new HashSet<Guid>();
                    while (!connectionToken.IsCancellationRequested)
                    {
                        using var requestCancel = CancellationTokenSource.CreateLinkedTokenSource(
                            connectionToken);
                        // Each request must arrive within 12 seconds of the previous reply, so the
                        // phone has to keep polling, for example with Snapshot, or the link ends
                        // through the catch.
                        requestCancel.CancelAfter(TimeSpan.FromSeconds(12));
                        var request = await PresentationBluetoothProtocol.ReadAsync(
                            input, requestCancel.Token);
                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                            connectionToken);
                        // Limits the wait for the UI thread to 4 seconds; if the dispatcher is too
                        // busy, the cancelled call ends the connection instead of leaving the
                        // phone waiting.
                        deadline.CancelAfter(TimeSpan.FromSeconds(4));
                        // The checks run in this order: unsupported type, expanded controls,
                        // requests without a CommandId passing, a repeated id passing again
                        // without a recheck so a resend is acknowledged, then an unsupported
                        // action. Only a first-time supported command records its id. A null
                        // result means accepted.
                        string? blocked = await Dispatcher.InvokeAsync(() =>
                                request.Type is not
                                    (PresentationBluetoothType.Snapshot or
                                     PresentationBluetoothType.Command)
                                    ? "Unsupported command."
                                    : controlsExpanded ? "Pinch out and hide controls first" :
                                    request.CommandId is not { } id ? null :
                                    appliedCommands.Contains(id) ? null :
                                    request.Action is null ||
                                    !PresentationBluetoothProtocol.Supports(
                                        request.Action, HasSlides,
                                        currentVideo is not null, LiveEnabled, PenEnabled) ?
                                        "Action is unavailable. Refresh and try again." :
                                        (appliedCommands.Add(id), (string?)null).Item2,
                                System.Windows.Threading.DispatcherPriority.Normal,
                                deadline.Token);
                        await WriteBluetoothReplyAsync(output, request, blocked == null,
                            blocked, connectionToken);
                        // An accepted end command closes the window only after its success reply
                        // is written.
                        if (blocked == null &&
                            request.Type == "command" &&
                            request.Action == "end")
                        {
                            await Dispatcher.InvokeAsync(Close);
                            return;
                        }
                        if (blocked != null)
                        {
                            continue;
                        }
                    }
                }
                finally
                {
                    device?.Dispose();
                }
            }
            catch (Exception error)
            {
                // Unpaired devices, timeouts, cancellation and stream errors all show their
                // message here, which the finally then replaces with the waiting text.
                await UpdateBluetoothUiAsync(() =>
                    BluetoothStatus.Text = error.Message);
            }
        }
        finally
        {
            socket.Dispose();
            lock (bluetoothGate)
            {
                // The slot is cleared only if it still holds this socket.
                if (ReferenceEquals(bluetoothPeer, socket)) bluetoothPeer = null;
            }
            await UpdateBluetoothUiAsync(() =>
            {
                BluetoothStatus.Text = "Waiting for CyreDor companion…";
            });
        }
    }
}

public sealed record PowerPointSlideContent(string? ImagePath, IReadOnlyList<PowerPointSlideVideo> Videos, string Notes);
public sealed record PowerPointSlideVideo(string FilePath, double Left, double Top, double Width, double Height);
