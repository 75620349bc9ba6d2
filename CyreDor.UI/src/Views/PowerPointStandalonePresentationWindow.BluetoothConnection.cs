/*
 * Lets a single paired phone drive the presentation over a Bluetooth RFCOMM socket. The listener
 * callback claims bluetoothPeer under bluetoothGate and checks pairing. It then reads a hello
 * within 12 seconds and has bmu judge it on the dispatcher. After replying, it loops over
 * requests. hc.bmx checks and applies each request on the UI thread within a 4-second deadline,
 * and its result decides the reply. Any failure ends the connection, and an accepted "end" command
 * also closes the window. Native interop types for execution state and monitor enumeration are
 * declared at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CyreDor.Application.Services;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    private sealed partial class hc
    {
        /// <summary>
        /// Runs its checks in order and returns null for success or the message sent back to the
        /// phone. A "status" request passes only the account and session checks and changes
        /// nothing.
        /// </summary>
        internal string bmx()
        {
            // The dispatcher may start this late. If the 4-second deadline has already passed,
            // this throws instead of applying a stale command.
            deadline.Token.ThrowIfCancellationRequested();
            if (!CyreDor.UI.Services.PresentationBluetoothProtocol.IsSameTeacher(bmw.bmt.bmr.bluetoothUsername,
                    CyreDor.Application.Services.LoginSecurityService.CurrentUser?.Username))
            {
                return "The Windows teacher account changed. Reconnect."
                    ;
            }

            if (request.SessionId != bmw.bmt.bmr.bluetoothSessionId)
            {
                return "This presentation disconnected. Reconnect."
                    ;
            }

            if (request.Type == "status")
            {
                return null
                    ;
            }

            if (!CyreDor.UI.Services.PresentationBluetoothProtocol.IsAllowedCommand(request,
                    bmw.bmt.bmr.bluetoothSessionId, bmw.bmt.bmr.slides.Count))
            {
                return "Invalid presentation command or slide number."
                    ;
            }

            if (!CyreDor.UI.Services.PresentationBluetoothProtocol.TryRecordCommand(request,
                    bmw.bmt.bmr.bluetoothSessionId, bmw.bmt.bmr.slides.Count, bmw.applied))
            {
                return "Duplicate command or session limit reached. Reconnect."
                    ;
            }

            try
            {
                // Only InvalidOperationException becomes a reply. Other exceptions propagate
                // through the dispatcher await to the handler's catch and end the connection.
                bmw.bmt.bmr.ApplyMobileRemoteCommand(new global::CyreDor.Application.Services.PresentationRemoteCommand
                { Action = request.Action, SlideNumber = request.SlideNumber, Options = request.Options });
            }
            catch (InvalidOperationException ex)
            {
                return ex.Message
                    ;
            }

            return null;
        }
    }

    private async void OnBluetoothConnectionReceived(StreamSocketListener sender,
        StreamSocketListenerConnectionReceivedEventArgs args)
    {
        ha connection = new ha();
        connection.bmr = this;
        StreamSocket socket = args.Socket;
        lock (bluetoothGate)
        {
            // Rejects the socket when the listener has been replaced, when no cancellation source
            // exists, or when a phone is already connected.
            if (sender != bluetoothListener || bluetoothCancellation == null || bluetoothPeer != null)
            {
                socket.Dispose();
                return;
            }

            bluetoothPeer = socket;
            // The token is captured inside the lock so it belongs to the same listener generation
            // that accepted the socket.
            connection.token = bluetoothCancellation.Token;
        }

        try
        {
            try
            {
                hb session = new hb();
                session.bmt = connection;
                using (session.device = await BluetoothDevice.FromHostNameAsync(socket.Information.RemoteHostName)
                           .AsTask(session.bmt.token))
                {
                    // An unknown or unpaired device throws here, which reaches the catch below and
                    // sets the disconnect tooltip.
                    if (session.device == null || !session.device.DeviceInformation.Pairing.IsPaired)
                    {
                        throw new System.InvalidOperationException("Only paired phones can connect.");
                    }

                    using (Stream input = System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead(socket.InputStream))
                    using (Stream output = System.IO.WindowsRuntimeStreamExtensions.AsStreamForWrite(socket.OutputStream))
                    using (CancellationTokenSource helloTimeout =
                           System.Threading.CancellationTokenSource.CreateLinkedTokenSource(session.bmt.token))
                    {
                        helloTimeout.CancelAfter(System.TimeSpan.FromSeconds(12L));
                        session.hello = await CyreDor.UI.Services.PresentationBluetoothProtocol.ReadAsync(input,
                            helloTimeout.Token);
                        // When bmu returns false, the phone gets a rejection reply and the method
                        // returns. The finally block still disposes the socket and clears
                        // bluetoothPeer.
                        if (!await Dispatcher.InvokeAsync<bool>(session.bmu))
                        {
                            await WriteBluetoothReplyAsync(output, session.hello, false,
                                "Use the same teacher account as CyreDor Windows.", session.bmt.token);
                            return;
                        }

                        // Checks again before acknowledging, because cancellation may have arrived
                        // while the dispatcher call ran.
                        session.bmt.token.ThrowIfCancellationRequested();
                        await WriteBluetoothReplyAsync(output, session.hello, true, null, session.bmt.token);
                        await Dispatcher.InvokeAsync(session.bmv);
                        session.applied = new HashSet<Guid>();
                        while (!session.bmt.token.IsCancellationRequested)
                        {
                            hc exchange = new hc();
                            exchange.bmw = session;
                            using (CancellationTokenSource readTimeout =
                                   System.Threading.CancellationTokenSource.CreateLinkedTokenSource(exchange.bmw.bmt.token))
                            {
                                // Each read must finish within 12 seconds. A phone that stays
                                // silent longer has its read cancelled, which ends the connection
                                // through the catch.
                                readTimeout.CancelAfter(System.TimeSpan.FromSeconds(12L));
                                exchange.request = await CyreDor.UI.Services.PresentationBluetoothProtocol.ReadAsync(
                                    input, readTimeout.Token);
                                using (exchange.deadline =
                                       System.Threading.CancellationTokenSource.CreateLinkedTokenSource(exchange.bmw.bmt.token))
                                {
                                    // The same deadline token is passed to InvokeAsync, so a
                                    // queued call that has not started by then is cancelled rather
                                    // than run.
                                    exchange.deadline.CancelAfter(System.TimeSpan.FromSeconds(4L));
                                    string failure = await Dispatcher.InvokeAsync<string>(exchange.bmx,
                                        DispatcherPriority.Send, exchange.deadline.Token);
                                    // The reply is written with the connection token instead of
                                    // the deadline. A request that used up most of its 4 seconds
                                    // still gets an answer.
                                    await WriteBluetoothReplyAsync(output, exchange.request, failure == null, failure,
                                        exchange.bmw.bmt.token);
                                    if (failure == null && exchange.request.Type == "command" &&
                                        exchange.request.Action == "end")
                                    {
                                        // The window is closed only after the success reply for
                                        // "end" has been written.
                                        await Dispatcher.InvokeAsync(Close);
                                        return;
                                    }

                                    if (failure != null)
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                await UpdateBluetoothUiAsync(() =>
                {
                    // Once the connection token is cancelled, the tooltip is left unchanged and
                    // shows no disconnect message.
                    if (!connection.token.IsCancellationRequested)
                    {
                        BluetoothRemoteButton.ToolTip = "Phone disconnected. Reconnect from mobile. " + error.Message;
                    }
                });
            }
        }
        finally
        {
            socket.Dispose();
            lock (bluetoothGate)
            {
                // Clears the field only if it still refers to this socket, so it never resets a
                // different peer.
                if (bluetoothPeer == socket)
                {
                    bluetoothPeer = null;
                }
            }

            await UpdateBluetoothUiAsync(connection.bms);
        }
    }

    /// <summary>
    /// Flag values that are combined bitwise. EsContinuous is the highest bit of the uint.
    /// </summary>
    [Flags]
    private enum ExecutionState : uint
    {
        EsSystemRequired = 1,
        EsDisplayRequired = 2,
        EsContinuous = 2147483648
    }

    private delegate bool MonitorEnumProc(IntPtr monitorHandle, IntPtr hdcMonitor,
        ref PowerPointStandalonePresentationWindow.NativeRect monitorRect, IntPtr data);

    /// <summary>
    /// Field order and types mirror the Win32 MONITORINFO layout. Size holds the structure's byte
    /// size.
    /// </summary>
    private struct NativeMonitorInfo
    {
        public int Size;

        public PowerPointStandalonePresentationWindow.NativeRect Monitor;

        public PowerPointStandalonePresentationWindow.NativeRect WorkArea;

        public uint Flags;
    }

    /// <summary>
    /// Edges are screen coordinates, so width is Right minus Left and height is Bottom minus Top.
    /// </summary>
    private struct NativeRect
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;
    }
}
