using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.DebugProtocol;

/// <summary>
/// Reads and writes debug messages. On a stream each message is one frame: a 4-byte big-endian
/// length, then that many bytes of UTF-8 JSON.
/// </summary>
public static class DebugProtocolSerializer
{
    /// <summary>Frames above this size are refused on read and on write.</summary>
    public const int MaxFrameBytes = 64 * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] SerializeMessage(DebugMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return JsonSerializer.SerializeToUtf8Bytes(message, Options);
    }

    /// <exception cref="JsonException">The payload is not a known debug message.</exception>
    public static DebugMessage DeserializeMessage(ReadOnlySpan<byte> payload) =>
        JsonSerializer.Deserialize<DebugMessage>(payload, Options)
        ?? throw new JsonException("The debug message is empty.");

    public static void WriteMessage(Stream stream, DebugMessage message)
    {
        var payload = SerializeMessage(message);
        if (payload.Length > MaxFrameBytes)
            throw new InvalidDataException("The debug message exceeds the frame limit.");

        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
        stream.Write(header);
        stream.Write(payload);
        stream.Flush();
    }

    /// <summary>
    /// Reads one message; returns null when the stream ends before a new frame starts.
    /// </summary>
    public static DebugMessage? ReadMessage(Stream stream)
    {
        var header = new byte[4];
        var read = ReadFully(stream, header);
        if (read == 0)
            return null;
        if (read < header.Length)
            throw new EndOfStreamException("The debug stream ended inside a frame header.");

        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > MaxFrameBytes)
            throw new InvalidDataException($"Invalid debug frame length {length}.");

        var payload = new byte[length];
        if (ReadFully(stream, payload) < length)
            throw new EndOfStreamException("The debug stream ended inside a frame.");

        return DeserializeMessage(payload);
    }

    private static int ReadFully(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var received = stream.Read(buffer, offset, buffer.Length - offset);
            if (received == 0)
                break;
            offset += received;
        }

        return offset;
    }
}
