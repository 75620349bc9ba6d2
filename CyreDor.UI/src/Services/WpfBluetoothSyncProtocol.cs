/*
 * Defines the request shape and framing for sending a serialized snapshot to a phone, plus a
 * per-connection transfer that splits the snapshot into 8 KiB chunks. A transfer validates and
 * hashes the data once, then serves chunks strictly in order. It accepts a completion request only
 * after the last chunk was served.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;

namespace CyreDor.UI.Services;

internal sealed class WpfBluetoothSyncRequest
{
    public int Version { get; set; }
    public Guid RequestId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public Guid TransferId { get; set; }
    public int Index { get; set; }
}

internal static class WpfBluetoothSyncProtocol
{
    /// <summary>
    /// RFCOMM service UUID the listener advertises; a phone must connect to this id.
    /// </summary>
    internal static readonly Guid ServiceId = new("ca2c7436-2f8d-4c85-924e-e2c5fb81c6b4");
    internal const int ChunkBytes = 8 * 1024;
    internal const int MaximumBytes = 32 * 1024 * 1024;

    internal static async Task<WpfBluetoothSyncRequest> ReadAsync(Stream input, CancellationToken token)
    {
        var header = new byte[4];
        await input.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 1 or > PresentationBluetoothProtocol.MaximumFrameBytes)
            throw new InvalidDataException("Invalid Bluetooth message size.");
        var payload = new byte[length];
        await input.ReadExactlyAsync(payload, token);
        var request = JsonSerializer.Deserialize<WpfBluetoothSyncRequest>(payload, PresentationBluetoothProtocol.Json);
        if (request is null || request.Version != 1 || request.RequestId == Guid.Empty)
            throw new InvalidDataException("Unsupported Bluetooth sync protocol.");
        return request;
    }
}

internal sealed class WpfBluetoothSnapshotTransfer
{
    internal Guid Id { get; } = Guid.NewGuid();
    internal string Username { get; }
    internal byte[] Bytes { get; }
    internal string Sha256 { get; }
    /// <summary>
    /// Ceiling division: 20000 bytes gives (20000 + 8191) / 8192 = 3 chunks of 8192, 8192 and 3616
    /// bytes.
    /// </summary>
    internal int Chunks => (Bytes.Length + WpfBluetoothSyncProtocol.ChunkBytes - 1) / WpfBluetoothSyncProtocol.ChunkBytes;
    int nextIndex;

    internal WpfBluetoothSnapshotTransfer(object snapshot, string username)
    {
        Bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, PresentationBluetoothProtocol.Json);
        if (Bytes.Length is < 1 or > WpfBluetoothSyncProtocol.MaximumBytes)
            throw new InvalidDataException("WPF data exceeds the 32 MB Bluetooth transfer limit.");
        // The serialized snapshot must carry version 1 and a username matching the transfer's
        // teacher; a missing property throws from GetProperty.
        using var document = JsonDocument.Parse(Bytes);
        var root = document.RootElement;
        if (root.GetProperty("version").GetInt32() != 1 ||
            !PresentationBluetoothProtocol.IsSameTeacher(root.GetProperty("username").GetString(), username))
            throw new InvalidDataException("The Windows teacher account changed.");
        Username = username;
        // Uppercase hex SHA-256 of the exact serialized bytes that the chunks carry.
        Sha256 = Convert.ToHexString(SHA256.HashData(Bytes));
    }

    internal string ReadChunk(WpfBluetoothSyncRequest request)
    {
        // Each index can be served only once and in sequence, so a repeated or skipped index ends
        // the transfer with an error.
        if (request.Type != "chunk" || request.TransferId != Id || request.Index != nextIndex || nextIndex >= Chunks)
            throw new InvalidDataException("Invalid WPF transfer or chunk order.");
        var offset = nextIndex++ * WpfBluetoothSyncProtocol.ChunkBytes;
        var length = Math.Min(WpfBluetoothSyncProtocol.ChunkBytes, Bytes.Length - offset);
        // Base64 expands a full chunk to 10924 characters, which stays inside the 16 KiB response
        // frame.
        return Convert.ToBase64String(Bytes, offset, length);
    }

    internal bool CanComplete(WpfBluetoothSyncRequest request) =>
        request.Type == "done" && request.TransferId == Id && request.Index == Chunks && nextIndex == Chunks;
}
