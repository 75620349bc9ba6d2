/*
 * Sends a signed-in, non-admin teacher's data to a paired phone over a Bluetooth RFCOMM channel,
 * and receives attendance exports back. StartAsync checks the adapter and radio, then advertises
 * an RFCOMM service on an encrypted, authenticated listener, and OnConnection serves one phone at
 * a time. The phone's first frame sets the direction. "hello" starts a snapshot download, where
 * the phone pulls base64 chunks in order and ends with "done". "attendance-begin" starts an
 * upload, where chunks are appended in order and only a complete export with a matching checksum
 * reaches the importer. The teacher account is checked again on the UI dispatcher for every frame,
 * and Stop cancels the work and releases the socket and listener.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CyreDor.Application.Services;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using System.Windows.Threading;
namespace CyreDor.UI.Services;
/// <summary>
/// Every sync frame uses this one shape, and Type decides which fields matter: hello, chunk, done,
/// attendance-begin, attendance-chunk or attendance-done.
/// </summary>
internal sealed class WpfBluetoothSyncRequest
{
    public int Version { get; set; }
    public string Type { get; set; } = string.Empty;
    public Guid RequestId { get; set; }
    public string Username { get; set; } = string.Empty;
    public Guid TransferId { get; set; }
    public int Index { get; set; }
    public int Bytes { get; set; }
    public int Chunks { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
}

internal static class WpfBluetoothSyncProtocol
{
    /// <summary>
    /// An 8192-byte chunk becomes 10924 base64 characters, which still fits inside a 16 KB frame
    /// together with its JSON envelope.
    /// </summary>
    internal const int ChunkBytes = 8 * 1024;
    internal const int MaximumBytes = 32 * 1024 * 1024;

    internal static async Task<WpfBluetoothSyncRequest> ReadAsync(Stream input, CancellationToken token)
    {
        byte[] header = new byte[4];
        await input.ReadExactlyAsync(header, token).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // This is the same 16 KB frame limit as PresentationBluetoothProtocol, written here as a
        // literal.
        if (length is < 1 or > 16 * 1024) throw new InvalidDataException("Invalid Bluetooth message size.");
        byte[] payload = new byte[length];
        await input.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        var request = JsonSerializer.Deserialize<WpfBluetoothSyncRequest>(payload, PresentationBluetoothProtocol.Json);
        if (request is not { Version: 1 } || request.RequestId == Guid.Empty)
            throw new InvalidDataException("Unsupported Bluetooth sync protocol.");
        return request;
    }

    /// <summary>
    /// This is the RFCOMM service UUID that StartAsync advertises.
    /// </summary>
    internal static readonly Guid ServiceId = new("ca2c7436-2f8d-4c85-924e-e2c5fb81c6b4");
}

internal sealed class WpfBluetoothSnapshotTransfer
{
    /// <summary>
    /// Holds the only chunk index the phone may ask for next. It only moves forward.
    /// </summary>
    private int nextIndex;
    internal Guid Id { get; } = Guid.NewGuid();
    internal string Username { get; }
    internal byte[] Bytes { get; }
    internal string Sha256 { get; }
    /// <summary>
    /// This is ceiling division. For 20000 bytes it gives (20000 + 8191) / 8192 = 3 chunks of 8192,
    /// 8192 and 3616 bytes.
    /// </summary>
    internal int Chunks => (Bytes.Length + WpfBluetoothSyncProtocol.ChunkBytes - 1) / WpfBluetoothSyncProtocol.ChunkBytes;

    internal WpfBluetoothSnapshotTransfer(object snapshot, string username)
    {
        // The snapshot is serialized once here, so later changes to the source data are not part
        // of this transfer.
        Bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, PresentationBluetoothProtocol.Json);
        if (Bytes.Length is < 1 or > WpfBluetoothSyncProtocol.MaximumBytes)
            throw new InvalidDataException("WPF data exceeds the 32 MB Bluetooth transfer limit.");
        using JsonDocument document = JsonDocument.Parse(Bytes);
        var root = document.RootElement;
        // The serialized snapshot must itself contain version 1 and the same teacher name. If
        // either property is missing, GetProperty throws KeyNotFoundException.
        if (root.GetProperty("version").GetInt32() != 1 ||
            !PresentationBluetoothProtocol.IsSameTeacher(root.GetProperty("username").GetString()!, username))
            throw new InvalidDataException("The Windows teacher account changed.");
        Username = username;
        // ToHexString gives an uppercase 64-character hash, which the phone receives in the
        // transfer header.
        Sha256 = Convert.ToHexString(SHA256.HashData(Bytes));
    }

    internal string ReadChunk(WpfBluetoothSyncRequest request)
    {
        // Chunks must be asked for strictly as 0, 1, 2 and so on. A repeated, skipped or
        // past-the-end index throws.
        if (request.Type != "chunk" || request.TransferId != Id || request.Index != nextIndex || nextIndex >= Chunks)
            throw new InvalidDataException("Invalid WPF transfer or chunk order.");
        // The post-increment computes the offset from the current index before advancing. For
        // index 2 of 20000 bytes the offset is 16384 and the length is min(8192, 3616) = 3616.
        int offset = nextIndex++ * WpfBluetoothSyncProtocol.ChunkBytes;
        return Convert.ToBase64String(Bytes, offset, Math.Min(WpfBluetoothSyncProtocol.ChunkBytes, Bytes.Length - offset));
    }

    internal bool CanComplete(WpfBluetoothSyncRequest request)
        => request.Type == "done" && request.TransferId == Id && request.Index == Chunks && nextIndex == Chunks;
}

internal sealed class WpfBluetoothAttendanceTransfer
{
    /// <summary>
    /// An attendance upload may be at most 4 MB.
    /// </summary>
    internal const int MaximumBytes = 4 * 1024 * 1024;
    private readonly MemoryStream data = new();
    private readonly int size;
    private readonly string sha256;
    private int next;
    internal int Chunks { get; }
    internal Guid Id { get; } = Guid.NewGuid();

    internal WpfBluetoothAttendanceTransfer(WpfBluetoothSyncRequest request)
    {
        // The begin frame must give a size, a chunk count that matches it by the same ceiling
        // division, and a 64-character hex SHA-256. For example, 10000 bytes must claim 2 chunks.
        if (request.Type != "attendance-begin" || request.Bytes is < 1 or > MaximumBytes ||
            request.Chunks != (request.Bytes + WpfBluetoothSyncProtocol.ChunkBytes - 1) / WpfBluetoothSyncProtocol.ChunkBytes ||
            request.Sha256?.Length != 64 || !request.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid attendance transfer size or checksum. Existing attendance was kept.");
        size = request.Bytes; Chunks = request.Chunks; sha256 = request.Sha256;
    }

    internal void Append(WpfBluetoothSyncRequest request)
    {
        if (request.Type != "attendance-chunk" || request.TransferId != Id || request.Index != next || next >= Chunks)
            throw new InvalidDataException("Attendance chunks arrived out of order. Existing attendance was kept.");
        // Invalid base64 makes FromBase64String throw a FormatException.
        byte[] chunk = Convert.FromBase64String(request.Data);
        // Every chunk except the last must be a full 8192 bytes, and the last must be exactly the
        // remainder. With a size of 10000 that means 8192 and then 1808.
        if (chunk.Length != Math.Min(WpfBluetoothSyncProtocol.ChunkBytes, size - (int)data.Length)) throw new InvalidDataException("Incomplete attendance data. Existing attendance was kept.");
        data.Write(chunk); next++;
    }

    internal bool CanComplete(WpfBluetoothSyncRequest request)
        => request.Type == "attendance-done" && request.TransferId == Id && request.Index == Chunks && next == Chunks;

    internal MobileAttendanceExport Finish(WpfBluetoothSyncRequest request)
    {
        // Finish runs the completion check again and confirms that the buffered length equals the
        // declared size.
        if (!CanComplete(request) || data.Length != size) throw new InvalidDataException("Incomplete attendance export. Existing attendance was kept.");
        var bytes = data.ToArray();
        // The hash is compared ignoring case, so a lowercase hex checksum from the phone still
        // matches the uppercase ToHexString output.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Attendance checksum did not match. Existing attendance was kept.");
        return JsonSerializer.Deserialize<MobileAttendanceExport>(bytes, PresentationBluetoothProtocol.Json) ??
            throw new InvalidDataException("Invalid attendance export. Existing attendance was kept.");
    }
}

/// <summary>Restricted sync with one paired phone over a Bluetooth RFCOMM channel.</summary>
internal sealed class WpfBluetoothSyncService
{
    /// <summary>
    /// Guards listener, cancellation and peer, which OnConnection and Stop touch from different
    /// threads.
    /// </summary>
    private readonly object gate = new();
    private CancellationTokenSource? cancellation;
    private StreamSocketListener? listener;
    private RfcommServiceProvider? provider;
    /// <summary>
    /// This is the one socket being served. Any connection that arrives while it is set is closed
    /// straight away.
    /// </summary>
    private StreamSocket? peer;
    private Func<object>? snapshotProvider;
    private Func<MobileAttendanceExport, MobileAttendanceImportResult>? attendanceImporter;
    private Dispatcher? dispatcher;
    private string username = string.Empty;
    /// <summary>
    /// The status is only assigned on the dispatcher thread, through SetStatus.
    /// </summary>
    internal string Status { get; private set; } = "Bluetooth sync is off";
    /// <summary>
    /// True from StartAsync until Stop clears the cancellation source.
    /// </summary>
    internal bool IsEnabled => cancellation is not null;
    internal event Action? StatusChanged;
    internal static WpfBluetoothSyncService Current { get; } = new();

    internal async Task StartAsync(Func<object> getSnapshot, Dispatcher ui,
        Func<MobileAttendanceExport, MobileAttendanceImportResult>? importAttendance = null)
    {
        if (IsEnabled) throw new InvalidOperationException("Bluetooth sync is already enabled.");
        // The teacher name is captured at start. Every later frame is checked against both this
        // name and whoever is signed in at that moment.
        username = LoginSecurityService.CurrentUser?.Username?.Trim() ?? string.Empty;
        if (username.Length == 0 || LoginSecurityService.IsCurrentUserAdmin)
            throw new InvalidOperationException("Sign in to your teacher account first.");
        snapshotProvider = getSnapshot; attendanceImporter = importAttendance; dispatcher = ui;
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        // Limits the adapter, radio, provider and bind steps to 10 seconds, and is linked to the
        // service token so Stop also aborts startup.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(token);
        startup.CancelAfter(TimeSpan.FromSeconds(10));
        // Any failure, including the startup timeout, calls Stop to release the partly built
        // provider and listener and to clear IsEnabled, then rethrows.
        try
        {
            SetStatus("Starting Bluetooth sync...");
            var adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(startup.Token);
            if (adapter is null || !adapter.IsClassicSupported) throw new InvalidOperationException("A Bluetooth Classic adapter is required.");
            var radio = await adapter.GetRadioAsync().AsTask(startup.Token);
            if (radio is null || radio.State != Windows.Devices.Radios.RadioState.On)
                throw new InvalidOperationException("Turn on Bluetooth in Windows Settings.");
            // This check between awaits stops a Stop that happened during startup from going on to
            // advertise.
            token.ThrowIfCancellationRequested();
            provider = await RfcommServiceProvider.CreateAsync(
                RfcommServiceId.FromUuid(WpfBluetoothSyncProtocol.ServiceId)).AsTask(startup.Token);
            if (provider is null) throw new InvalidOperationException("Windows could not start Bluetooth sync.");
            listener = new StreamSocketListener();
            listener.ConnectionReceived += OnConnection;
            await listener.BindServiceNameAsync(provider.ServiceId.AsString(),
                Windows.Networking.Sockets.SocketProtectionLevel.BluetoothEncryptionWithAuthentication).AsTask(startup.Token);
            token.ThrowIfCancellationRequested();
            provider.StartAdvertising(listener, false);
            SetStatus("Waiting for a paired phone");
        }
        catch { Stop(); throw; }
    }

    /// <summary>
    /// This is an async void handler, so it catches every exception itself instead of letting one
    /// escape.
    /// </summary>
    private async void OnConnection(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
    {
        var socket = args.Socket;
        CancellationToken token;
        lock (gate)
        {
            // Closes the new socket if the listener has been replaced, the service is stopped, or
            // a phone is already being served.
            if (!ReferenceEquals(sender, listener) || cancellation is null || peer is not null) { socket.Dispose(); return; }
            peer = socket; token = cancellation.Token;
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The whole session is capped at 180 seconds, and each read also has its own 15-second
        // limit.
        deadline.CancelAfter(TimeSpan.FromSeconds(180));
        try
        {
            using var device = await BluetoothDevice.FromHostNameAsync(socket.Information.RemoteHostName).AsTask(deadline.Token);
            if (device is null || !device.DeviceInformation.Pairing.IsPaired) throw new InvalidOperationException("Only paired phones can sync.");
            using var input = socket.InputStream.AsStreamForRead();
            using var output = socket.OutputStream.AsStreamForWrite();
            var hello = await ReadWithTimeout(input, deadline.Token);
            // Runs on the dispatcher to read the signed-in user. The first frame must name both
            // the teacher captured at start and the current teacher.
            bool accepted = await dispatcher!.InvokeAsync(() =>
                hello.Type is "hello" or "attendance-begin" &&
                PresentationBluetoothProtocol.IsSameTeacher(hello.Username, username) &&
                PresentationBluetoothProtocol.IsSameTeacher(username, LoginSecurityService.CurrentUser?.Username));
            if (!accepted)
            {
                await Reply(output, new { version = 1, requestId = hello.RequestId, ok = false,
                    error = "Sign in to the same teacher account in Windows." }, deadline.Token);
                return;
            }
            if (hello.Type == "attendance-begin")
            {
                await ReceiveAttendance(input, output, hello, device.Name, deadline.Token);
                return;
            }
            SetStatus("Sending data to " + device.Name);
            // Builds the snapshot on the UI thread at Background priority. It checks the account
            // again first and throws if the deadline has passed.
            var snapshot = await dispatcher!.InvokeAsync(() =>
            {
                deadline.Token.ThrowIfCancellationRequested();
                if (!PresentationBluetoothProtocol.IsSameTeacher(username, LoginSecurityService.CurrentUser?.Username))
                    throw new InvalidOperationException("Teacher account changed.");
                return snapshotProvider!();
            }, DispatcherPriority.Background, deadline.Token);
            // If construction fails on size, version or name, the outer catch only sets the status
            // and no reply is sent.
            var transfer = new WpfBluetoothSnapshotTransfer(snapshot, username);
            await Reply(output, new { version = 1, requestId = hello.RequestId, ok = true,
                transfer = new { username, transferId = transfer.Id, bytes = transfer.Bytes.Length, chunks = transfer.Chunks,
                sha256 = transfer.Sha256 } }, deadline.Token);
            while (!deadline.IsCancellationRequested)
            {
                var request = await ReadWithTimeout(input, deadline.Token);
                bool sameTeacher = await dispatcher.InvokeAsync(() =>
                    PresentationBluetoothProtocol.IsSameTeacher(transfer.Username, LoginSecurityService.CurrentUser?.Username));
                if (!sameTeacher) throw new InvalidOperationException("Teacher account changed.");
                // "done" is tested before ReadChunk, so a closing frame is never treated as a bad
                // chunk.
                if (transfer.CanComplete(request))
                {
                    await Reply(output, new { version = 1, requestId = request.RequestId, ok = true }, deadline.Token);
                    SetStatus("Data sent to " + device.Name);
                    return;
                }
                try
                {
                    string chunk = transfer.ReadChunk(request);
                    await Reply(output, new { version = 1, requestId = request.RequestId, ok = true,
                        transferId = transfer.Id, index = request.Index, data = chunk }, deadline.Token);
                }
                catch (InvalidDataException error)
                {
                    await Reply(output, new { version = 1, requestId = request.RequestId, ok = false,
                        error = error.Message }, deadline.Token);
                    return;
                }
            }
        }
        catch (Exception error)
        {
            // When the service token was cancelled, Stop sets its own status, so nothing is
            // reported here. A deadline timeout is still reported.
            if (!token.IsCancellationRequested) SetStatus("Sync disconnected: " + error.Message);
        }
        finally
        {
            // The peer slot is cleared only if it still holds this socket, because Stop may have
            // cleared it already.
            socket.Dispose();
            lock (gate) if (ReferenceEquals(peer, socket)) peer = null;
        }
    }

    private async Task ReceiveAttendance(Stream input, Stream output, WpfBluetoothSyncRequest begin, string phone, CancellationToken token)
    {
        // Tracks the latest frame so that an error reply echoes its request id.
        var request = begin;
        try
        {
            if (attendanceImporter is null) throw new InvalidOperationException("Update CyreDor Windows to receive attendance exports.");
            var transfer = new WpfBluetoothAttendanceTransfer(begin);
            SetStatus("Receiving attendance from " + phone);
            await Reply(output, new { version = 1, requestId = begin.RequestId, ok = true, transferId = transfer.Id }, token);
            while (!token.IsCancellationRequested)
            {
                request = await ReadWithTimeout(input, token);
                bool sameTeacher = await dispatcher!.InvokeAsync(() =>
                    PresentationBluetoothProtocol.IsSameTeacher(begin.Username, LoginSecurityService.CurrentUser?.Username));
                if (!sameTeacher) throw new InvalidOperationException("The Windows teacher account changed. Existing attendance was kept.");
                // For the finished payload, the teacher name inside the export must match both the
                // begin frame and the signed-in teacher before the importer runs.
                if (transfer.CanComplete(request))
                {
                    var payload = transfer.Finish(request);
                    var result = await dispatcher!.InvokeAsync(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        if (!PresentationBluetoothProtocol.IsSameTeacher(begin.Username, payload.Username) ||
                            !PresentationBluetoothProtocol.IsSameTeacher(payload.Username, LoginSecurityService.CurrentUser?.Username))
                            throw new InvalidOperationException("The teacher account changed. Existing attendance was kept.");
                        return attendanceImporter!(payload);
                    }, DispatcherPriority.Background, token);
                    await Reply(output, new { version = 1, requestId = request.RequestId, ok = true, result }, token);
                    SetStatus($"Imported {result.Imported} attendance marks from {phone}");
                    return;
                }
                // Any frame that does not complete the transfer goes to Append, which throws on a
                // wrong type, order or length.
                transfer.Append(request);
                await Reply(output, new { version = 1, requestId = request.RequestId, ok = true,
                    transferId = transfer.Id, index = request.Index }, token);
            }
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            // This error reply can throw in turn, and that exception then reaches OnConnection's
            // catch.
            await Reply(output, new { version = 1, requestId = request.RequestId, ok = false, error = error.Message }, token);
            SetStatus("Attendance export rejected: " + error.Message);
        }
    }

    /// <summary>
    /// Each read gets 15 seconds, linked to the caller's token.
    /// </summary>
    private static async Task<WpfBluetoothSyncRequest> ReadWithTimeout(Stream input, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        return await WpfBluetoothSyncProtocol.ReadAsync(input, timeout.Token);
    }

    /// <summary>
    /// Each reply gets 10 seconds to be written.
    /// </summary>
    private static async Task Reply(Stream output, object response, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await PresentationBluetoothProtocol.WriteAsync(output, response, timeout.Token);
    }

    /// <summary>
    /// Moves the update onto the dispatcher. It does nothing before StartAsync has set a dispatcher
    /// or once the dispatcher has begun shutting down.
    /// </summary>
    private void SetStatus(string value)
    {
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => SetStatus(value)); return; }
        Status = value; StatusChanged?.Invoke();
    }

    internal void Stop()
    {
        lock (gate)
        {
            // Cancelling first lets handlers still running see the cancellation before their
            // socket is disposed. Errors from StopAdvertising are ignored.
            cancellation?.Cancel(); peer?.Dispose(); peer = null;
            try { provider?.StopAdvertising(); } catch { }
            listener?.Dispose(); listener = null; provider = null;
            // Clearing the cancellation source makes IsEnabled false, so StartAsync can run again.
            cancellation?.Dispose(); cancellation = null; snapshotProvider = null; attendanceImporter = null;
        }
        SetStatus("Bluetooth sync is off");
    }
}
