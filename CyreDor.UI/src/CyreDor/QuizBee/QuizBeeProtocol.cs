/*
 * Frames JSON messages on a stream as a 4-byte little-endian length followed by the UTF-8 payload.
 * Reading and writing both enforce a size of 1 byte to 16 KiB. Serialization uses type metadata
 * from QuizBeeJsonContext, so only message types registered there can be sent or received.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace CyreDor.QuizBee;

internal static class QuizBeeProtocol
{
    internal const string ServiceUuid = "d8cc8856-7457-4593-9ee4-ecfc303c613b";
    internal const int MaximumTeamNameLength = 24;
    const int MaximumFrameBytes = 16 * 1024;
    static JsonTypeInfo<T> MessageType<T>() =>
        (JsonTypeInfo<T>?)QuizBeeJsonContext.Default.GetTypeInfo(typeof(T)) ??
        throw new InvalidOperationException("Unsupported Quiz Bee message.");

    internal static async Task<T> ReadAsync<T>(Stream input, CancellationToken token) where T : class
    {
        var header = new byte[4];
        // ReadExactlyAsync throws if the stream ends before the full header or payload arrives.
        await input.ReadExactlyAsync(header, token);
        int size = BinaryPrimitives.ReadInt32LittleEndian(header);
        // This also rejects a negative length from a corrupt header and keeps a bad header from
        // forcing a large allocation.
        if (size is < 1 or > MaximumFrameBytes) throw new InvalidDataException("Invalid Quiz Bee message size.");
        var payload = new byte[size];
        await input.ReadExactlyAsync(payload, token);
        // A payload of literal JSON null deserializes to null and is rejected.
        return JsonSerializer.Deserialize(payload, MessageType<T>()) ??
               throw new InvalidDataException("Invalid Quiz Bee message.");
    }

    internal static async Task WriteAsync<T>(Stream output, T message, CancellationToken token)
    {
        await WriteBytesAsync(output, JsonSerializer.SerializeToUtf8Bytes(message, MessageType<T>()), token);
    }

    internal static async Task WriteBytesAsync(Stream output, byte[] payload, CancellationToken token)
    {
        if (payload.Length is < 1 or > MaximumFrameBytes) throw new InvalidDataException("Invalid Quiz Bee message size.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await output.WriteAsync(header, token);
        await output.WriteAsync(payload, token);
        // Flushing pushes the whole frame out instead of leaving it buffered.
        await output.FlushAsync(token);
    }
}
