/*
 * Frames presentation-remote messages over a Bluetooth stream as a 4-byte little-endian length
 * followed by web-style JSON. It also holds the checks a request must pass before a slide command
 * or an automatic phone approval is accepted. The sync protocol reuses its frame limit and JSON
 * options.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CyreDor.Application.Services;

namespace CyreDor.UI.Services;

internal static class PresentationBluetoothProtocol
{
    internal const int MaximumFrameBytes = 16 * 1024;
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static async Task<PresentationBluetoothRequest> ReadAsync(Stream input, CancellationToken token)
    {
        var header = new byte[4];
        await input.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero, negative and over-16 KiB lengths are rejected before allocating, so a bad header
        // cannot force a large buffer.
        if (length is < 1 or > MaximumFrameBytes) throw new InvalidDataException("Invalid Bluetooth message size.");
        var payload = new byte[length];
        await input.ReadExactlyAsync(payload, token);
        var request = JsonSerializer.Deserialize<PresentationBluetoothRequest>(payload, Json);
        if (request is null || request.Version != 1 || request.RequestId == Guid.Empty) throw new InvalidDataException("Unsupported Bluetooth protocol.");
        return request;
    }

    internal static async Task WriteAsync(Stream output, object response, CancellationToken token)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(response, Json);
        // The same size limit applies to outgoing messages, so a response the peer could not read
        // is never sent.
        if (payload.Length is < 1 or > MaximumFrameBytes) throw new InvalidDataException("Invalid Bluetooth message size.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await output.WriteAsync(header, token);
        await output.WriteAsync(payload, token);
        await output.FlushAsync(token);
    }

    internal static bool IsAllowedCommand(PresentationBluetoothRequest request, Guid sessionId, int slideCount) =>
        request.Type == "command" && request.SessionId == sessionId &&
        PresentationRemoteCommands.IsAllowed(request.Action, request.SlideNumber, slideCount, request.Options);

    /// <summary>
    /// Duplicate request ids fail because HashSet.Add returns false, and once 4096 ids are held
    /// every further command is refused.
    /// </summary>
    internal static bool TryRecordCommand(PresentationBluetoothRequest request, Guid sessionId, int slideCount,
        HashSet<Guid> history) =>
        request.RequestId != Guid.Empty && IsAllowedCommand(request, sessionId, slideCount) && history.Count < 4096 &&
        history.Add(request.RequestId);

    /// <summary>
    /// Only the supplied value is capped at 128 characters, measured before trimming; " Teacher1 "
    /// and "teacher1" match.
    /// </summary>
    internal static bool IsSameTeacher(string? supplied, string? current) => !string.IsNullOrWhiteSpace(supplied) &&
        !string.IsNullOrWhiteSpace(current) && supplied.Length <= 128 && string.Equals(supplied.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The hello must name the session's teacher, and that teacher must also be the one signed in
    /// now.
    /// </summary>
    internal static bool CanAutomaticallyAllowPairedPhone(bool isPaired, PresentationBluetoothRequest hello,
        string? sessionTeacher, string? signedInTeacher) => isPaired && hello.Type == "hello" &&
        IsSameTeacher(hello.Username, sessionTeacher) && IsSameTeacher(sessionTeacher, signedInTeacher);
}
