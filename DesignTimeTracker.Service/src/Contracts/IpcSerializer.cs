using System.Buffers.Binary;
using System.Text.Json;

namespace DesignTimeTracker.Contracts.Serialization;

/// <summary>
/// A message on the pipe: Type is the message class's name, Payload its JSON.
/// </summary>
public record IpcEnvelope(string Type, JsonElement Payload);

/// <summary>
/// Frames envelopes on a stream as a 4-byte little-endian length followed by that many bytes of
/// UTF-8 JSON; agents write and the service reads through this class.
/// </summary>
public static class IpcSerializer
{
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var envelope = new IpcEnvelope(typeof(T).Name, JsonSerializer.SerializeToElement(message));
        var body = JsonSerializer.SerializeToUtf8Bytes(envelope);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the next envelope, or null once the other side has closed the stream.
    /// </summary>
    public static async Task<IpcEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false) < 4)
            return null;

        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<IpcEnvelope>(body);
    }

    public static T? Unwrap<T>(IpcEnvelope envelope) => envelope.Payload.Deserialize<T>();
}
