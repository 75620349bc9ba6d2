/*
 * Frames remote-control messages as a four-byte little-endian length followed by a UTF-8 JSON body
 * of at most 16 KB, and checks incoming requests before they are acted on. ReadAsync and
 * WriteAsync use the same web-default JSON options, so names are camelCase on the wire and matched
 * without regard to case when read. A request counts as a command only if its type is "command",
 * its session matches and PresentationRemoteCommands.IsAllowed accepts it. TryRecordCommand also
 * refuses request ids it has already seen. A paired phone is admitted automatically only when the
 * hello, session and signed-in teacher names all agree.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyreDor.Application.Services;
namespace CyreDor.UI.Services;
/// <summary>Restricted Bluetooth request. The sender never supplies a file path.</summary>
internal sealed class PresentationBluetoothRequest
{
    public int Version { get; set; }
    public string Type { get; set; } = string.Empty;
    public Guid RequestId { get; set; }
    public Guid SessionId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public int? SlideNumber { get; set; }
    public PresentationRemoteOptions? Options { get; set; }
}

internal static class PresentationBluetoothProtocol
{
    /// <summary>
    /// Both directions share this cap, and the reader checks it before allocating, so a bad header
    /// cannot make it allocate more than 16 KB.
    /// </summary>
    internal const int MaximumFrameBytes = 16 * 1024;

    internal static async Task<PresentationBluetoothRequest> ReadAsync(Stream input, CancellationToken token)
    {
        byte[] header = new byte[4];
        await input.ReadExactlyAsync(header, token).ConfigureAwait(false);
        // Header bytes 10 00 00 00 give a length of 16. A header with the top bit set reads as
        // negative and fails the lower bound.
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 1 or > MaximumFrameBytes) throw new InvalidDataException("Invalid Bluetooth message size.");
        byte[] payload = new byte[length];
        await input.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        // The `is not { Version: 1 }` pattern also rejects a null result from a JSON `null` body.
        // A missing requestId stays Guid.Empty and is refused as well.
        var request = JsonSerializer.Deserialize<PresentationBluetoothRequest>(payload, Json);
        if (request is not { Version: 1 } || request.RequestId == Guid.Empty)
            throw new InvalidDataException("Unsupported Bluetooth protocol.");
        return request;
    }

    internal static async Task WriteAsync(Stream output, object response, CancellationToken token)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(response, Json);
        // The writer applies the same limit as the reader, so it never sends a frame that the
        // other side would reject for its size.
        if (payload.Length is < 1 or > MaximumFrameBytes) throw new InvalidDataException("Invalid Bluetooth message size.");
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await output.WriteAsync(header, token).ConfigureAwait(false);
        await output.WriteAsync(payload, token).ConfigureAwait(false);
        // Flushing pushes the whole frame out now instead of leaving it in a buffer.
        await output.FlushAsync(token).ConfigureAwait(false);
    }

    internal static bool IsAllowedCommand(PresentationBluetoothRequest request, Guid sessionId, int slideCount)
    {
        return request.Type == "command" && request.SessionId == sessionId &&
            PresentationRemoteCommands.IsAllowed(request.Action, request.SlideNumber, slideCount, request.Options!);
    }

    internal static bool TryRecordCommand(PresentationBluetoothRequest request, Guid sessionId, int slideCount, HashSet<Guid> history)
    {
        // The checks run in order and Add runs last, so a rejected command never uses up its id.
        // Add returns false for a repeated id, which refuses replays. Once the history holds 4096
        // ids, every command fails until the caller clears the set.
        return request.RequestId != Guid.Empty && IsAllowedCommand(request, sessionId, slideCount) &&
            history.Count < 4096 && history.Add(request.RequestId);
    }

    internal static bool IsSameTeacher(string supplied, string? current)
    {
        // Either name being blank gives false. A supplied name longer than 128 characters is
        // refused before trimming. Otherwise the trimmed names are compared ignoring case, so "
        // Teacher " matches "teacher".
        return !string.IsNullOrWhiteSpace(supplied) && !string.IsNullOrWhiteSpace(current) &&
            supplied.Length <= 128 && string.Equals(supplied.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool CanAutomaticallyAllowPairedPhone(bool isPaired, PresentationBluetoothRequest hello,
        string sessionTeacher, string? signedInTeacher)
    {
        // Chaining the two checks means the hello name, the session teacher and the signed-in
        // teacher must all be the same account.
        return isPaired && hello.Type == "hello" &&
            IsSameTeacher(hello.Username, sessionTeacher) && IsSameTeacher(sessionTeacher, signedInTeacher);
    }

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
