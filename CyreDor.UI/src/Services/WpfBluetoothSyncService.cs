/*
 * Runs a Bluetooth Classic RFCOMM server that sends the signed-in teacher's data snapshot to a
 * paired phone. StartAsync captures the teacher, the snapshot callback and the UI dispatcher, then
 * advertises the service. Each accepted connection runs OnConnection, which serves one phone at a
 * time through a hello, a header reply, ordered chunk requests and a done request. The lock guards
 * the listener, the cancellation source and the current peer shared between those handlers and
 * Stop. Snapshot creation, account checks and status updates all run on the UI dispatcher.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using System.IO;
using CyreDor.Application.Services;
using System.Windows.Threading;

namespace CyreDor.UI.Services;

internal sealed class WpfBluetoothSyncService
{
    static readonly WpfBluetoothSyncService current = new();
    readonly object gate = new();
    CancellationTokenSource? cancellation;
    StreamSocketListener? listener;
    RfcommServiceProvider? provider;
    StreamSocket? peer;
    Func<object>? snapshotProvider;
    Dispatcher? dispatcher;
    string username = string.Empty;
    internal static WpfBluetoothSyncService Current => current;
    internal bool IsEnabled => cancellation is not null;
    internal event Action? StatusChanged;
    internal string Status { get; private set; } = "Bluetooth sync is off";

    internal async Task StartAsync(Func<object> getSnapshot, Dispatcher ui)
    {
        if (IsEnabled) throw new InvalidOperationException("Bluetooth sync is already enabled.");
        // The username is fixed at start; every later phone and transfer is checked against it and
        // against the live sign-in.
        username = LoginSecurityService.CurrentUser?.Username?.Trim() ?? string.Empty;
        if (username.Length == 0 || LoginSecurityService.IsCurrentUserAdmin)
            throw new InvalidOperationException("Sign in to your teacher account first.");
        snapshotProvider = getSnapshot;
        dispatcher = ui;
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        // Startup steps share a 10-second limit, and because the source is linked, Stop also
        // aborts them.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(token);
        startup.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            SetStatus("Starting Bluetooth sync...");
            var device = await BluetoothAdapter.GetDefaultAsync().AsTask(startup.Token);
            if (device is null || !device.IsClassicSupported) throw new InvalidOperationException("A Bluetooth Classic adapter is required.");
            var radio = await device.GetRadioAsync().AsTask(startup.Token);
            if (radio is null || radio.State != Windows.Devices.Radios.RadioState.On) throw new InvalidOperationException("Turn on Bluetooth in Windows Settings.");
            token.ThrowIfCancellationRequested();
            provider = await RfcommServiceProvider.CreateAsync(RfcommServiceId.FromUuid(WpfBluetoothSyncProtocol.ServiceId)).AsTask(startup.Token);
            if (provider is null) throw new InvalidOperationException("Windows could not start Bluetooth sync.");
            listener = new StreamSocketListener();
            listener.ConnectionReceived += OnConnection;
            await listener.BindServiceNameAsync(provider.ServiceId.AsString(),
                SocketProtectionLevel.BluetoothEncryptionWithAuthentication).AsTask(startup.Token);
            // Rechecks cancellation so a Stop during the bind does not reach StartAdvertising on a
            // released provider.
            token.ThrowIfCancellationRequested();
            provider.StartAdvertising(listener, false);
            SetStatus("Waiting for a paired phone");
        }
        catch
        {
            // Failure at any step releases whatever was created and clears IsEnabled before the
            // error reaches the caller.
            Stop();
            throw;
        }
    }

    /// <summary>
    /// Event handler on the listener; exceptions are caught inside, since an async void method has
    /// no caller to observe them.
    /// </summary>
    async void OnConnection(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
    {
        var socket = args.Socket;
        CancellationToken token;
        lock (gate)
        {
            // A connection from an older listener, after Stop, or while another phone is being
            // served is closed at once.
            if (sender != listener || cancellation is null || peer is not null) { socket.Dispose(); return; }
            peer = socket;
            token = cancellation.Token;
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The whole session, including every read and reply, must finish within 3 minutes.
        deadline.CancelAfter(TimeSpan.FromMinutes(3));
        try
        {
            using var device = await BluetoothDevice.FromHostNameAsync(socket.Information.RemoteHostName).AsTask(deadline.Token);
            if (device is null || !device.DeviceInformation.Pairing.IsPaired)
                throw new InvalidOperationException("Only paired phones can sync.");
            using var input = socket.InputStream.AsStreamForRead();
            using var output = socket.OutputStream.AsStreamForWrite();
            var hello = await ReadWithTimeout(input, deadline.Token);
            // Checked on the dispatcher: the hello must name the teacher captured at start, who
            // must still be signed in.
            var automatic = await dispatcher!.InvokeAsync(() => hello.Type == "hello" &&
                PresentationBluetoothProtocol.IsSameTeacher(hello.Username, username) &&
                PresentationBluetoothProtocol.IsSameTeacher(username, LoginSecurityService.CurrentUser?.Username));
            if (!automatic)
            {
                await Reply(output, new { version = 1, requestId = hello.RequestId, success = false,
                    message = "Sign in to the same teacher account in Windows." }, deadline.Token);
                return;
            }
            SetStatus("Sending data to " + device.Name);
            // The snapshot is built on the UI thread at background priority, after rechecking the
            // account so data from another sign-in is never sent.
            var snapshot = await dispatcher!.InvokeAsync(() =>
            {
                deadline.Token.ThrowIfCancellationRequested();
                if (!PresentationBluetoothProtocol.IsSameTeacher(username, LoginSecurityService.CurrentUser?.Username))
                    throw new InvalidOperationException("Teacher account changed.");
                return snapshotProvider!();
            }, DispatcherPriority.Background, deadline.Token);
            var transfer = new WpfBluetoothSnapshotTransfer(snapshot, username);
            await Reply(output, new { version = 1, requestId = hello.RequestId, success = true,
                data = new { username, transferId = transfer.Id, bytes = transfer.Bytes.Length, chunks = transfer.Chunks, sha256 = transfer.Sha256 } }, deadline.Token);
            while (!deadline.IsCancellationRequested)
            {
                var request = await ReadWithTimeout(input, deadline.Token);
                // The account is rechecked before every request; a sign-out or account switch
                // mid-transfer aborts the connection.
                var teacherChanged = !await dispatcher!.InvokeAsync(() =>
                    PresentationBluetoothProtocol.IsSameTeacher(transfer.Username, LoginSecurityService.CurrentUser?.Username));
                if (teacherChanged) throw new InvalidOperationException("Teacher account changed.");
                if (transfer.CanComplete(request))
                {
                    await Reply(output, new { version = 1, requestId = request.RequestId, success = true }, deadline.Token);
                    SetStatus("Data sent to " + device.Name);
                    return;
                }
                try
                {
                    var data = transfer.ReadChunk(request);
                    await Reply(output, new { version = 1, requestId = request.RequestId, success = true,
                        transferId = transfer.Id, index = request.Index, bytes = data }, deadline.Token);
                }
                catch (InvalidDataException exception)
                {
                    await Reply(output, new { version = 1, requestId = request.RequestId, success = false,
                        message = exception.Message }, deadline.Token);
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            // Errors after Stop stay silent so Stop's status is not overwritten.
            if (!token.IsCancellationRequested)
                SetStatus("Sync disconnected: " + exception.Message);
        }
        finally
        {
            socket.Dispose();
            // Clears peer only if it is still this socket, which frees the slot for the next
            // phone.
            lock (gate) if (peer == socket) peer = null;
        }
    }

    static async Task<WpfBluetoothSyncRequest> ReadWithTimeout(Stream input, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each incoming message gets 15 seconds on top of the session deadline.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        return await WpfBluetoothSyncProtocol.ReadAsync(input, timeout.Token);
    }

    static async Task Reply(Stream output, object response, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await PresentationBluetoothProtocol.WriteAsync(output, response, timeout.Token);
    }

    void SetStatus(string value)
    {
        // Does nothing before the first start or once the dispatcher shuts down; calls from other
        // threads are posted to the dispatcher.
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => SetStatus(value)); return; }
        Status = value;
        StatusChanged?.Invoke();
    }

    internal void Stop()
    {
        lock (gate)
        {
            cancellation?.Cancel();
            peer?.Dispose();
            peer = null;
            // Advertising errors are ignored so the rest of the teardown still runs.
            try { provider?.StopAdvertising(); } catch { }
            listener?.Dispose();
            listener = null;
            provider = null;
            cancellation?.Dispose();
            cancellation = null;
            // The dispatcher and username are kept, so SetStatus can still report the off state.
            snapshotProvider = null;
        }
        SetStatus("Bluetooth sync is off");
    }
}
