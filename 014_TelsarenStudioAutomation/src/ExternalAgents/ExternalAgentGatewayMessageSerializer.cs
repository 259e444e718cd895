/*
 * Frames gateway messages on a stream as a 4-byte little-endian length prefix followed by a UTF-8
 * JSON payload. WriteAsync serializes with AutomationJson.Options, rejects oversized payloads,
 * then writes the prefix and payload and flushes. ReadAsync reads and validates the prefix, reads
 * exactly that many bytes into a pooled buffer, and parses them into a JsonDocument. The caller
 * owns that document and disposes it. Both directions zero their payload bytes once finished.
 * Every framing failure throws ExternalAgentGatewayProtocolException with a code, except a clean
 * end of stream between frames.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;

namespace Telsaren.Studio.Automation.ExternalAgents;

public static class ExternalAgentGatewayMessageSerializer
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes. The limit counts only the JSON payload, not the 4-byte
    /// prefix.
    /// </summary>
    public const int MaximumPayloadBytes = 4 * 1024 * 1024;

    public static async ValueTask WriteAsync<T>(
        Stream stream,
        T message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(message);

        var payload = JsonSerializer.SerializeToUtf8Bytes(message, AutomationJson.Options);
        if (payload.Length > MaximumPayloadBytes)
        {
            // The serialized bytes are zeroed before throwing, so nothing of the message is
            // written or left behind.
            Array.Clear(payload);
            throw new ExternalAgentGatewayProtocolException(
                "payload_too_large",
                $"The external-agent gateway message exceeds the {MaximumPayloadBytes}-byte limit.");
        }

        try
        {
            var prefix = new byte[sizeof(int)];
            // For example, a 300-byte payload (0x012C) gives the prefix bytes 2C 01 00 00.
            BinaryPrimitives.WriteInt32LittleEndian(prefix, payload.Length);
            await stream.WriteAsync(prefix, cancellationToken);
            await stream.WriteAsync(payload, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        finally
        {
            // Runs even when a write fails or is cancelled.
            Array.Clear(payload);
        }
    }

    public static async ValueTask<JsonDocument?> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var prefix = new byte[sizeof(int)];
        var prefixRead = await ReadAtMostAsync(stream, prefix, cancellationToken);
        // Zero prefix bytes means the stream ended cleanly between frames, so null signals an
        // orderly end instead of an error.
        if (prefixRead == 0)
        {
            return null;
        }
        // Getting 1 to 3 bytes means the peer stopped partway through the prefix.
        if (prefixRead != prefix.Length)
        {
            throw new ExternalAgentGatewayProtocolException(
                "malformed_request",
                "The external-agent gateway message ended inside its length prefix.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        // The prefix is read as a signed int, so a high top bit yields a negative length and is
        // rejected here, along with zero.
        if (length <= 0)
        {
            throw new ExternalAgentGatewayProtocolException(
                "malformed_request",
                "The external-agent gateway message length must be positive.");
        }
        if (length > MaximumPayloadBytes)
        {
            throw new ExternalAgentGatewayProtocolException(
                "payload_too_large",
                $"The external-agent gateway message exceeds the {MaximumPayloadBytes}-byte limit.");
        }

        // Rent can return a larger array than requested, so every use below is sliced to length.
        var buffer = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            var bodyRead = await ReadAtMostAsync(stream, buffer.AsMemory(0, length), cancellationToken);
            if (bodyRead != length)
            {
                throw new ExternalAgentGatewayProtocolException(
                    "malformed_request",
                    "The external-agent gateway message ended before its JSON payload was complete.");
            }

            try
            {
                // ToArray copies the payload, so the returned document does not reference the
                // pooled array that the finally block clears and returns.
                return JsonDocument.Parse(buffer.AsMemory(0, length).ToArray());
            }
            catch (JsonException exception)
            {
                throw new ExternalAgentGatewayProtocolException(
                    "malformed_request",
                    "The external-agent gateway message contains invalid JSON.",
                    exception);
            }
        }
        finally
        {
            // clearArray zeroes the buffer before it goes back to the shared pool.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than asked. For example, a prefix can
    /// arrive as 3 bytes and then 1. It stops at end of stream and returns the count, which callers
    /// compare with the expected size.
    /// </summary>
    private static async ValueTask<int> ReadAtMostAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer[totalRead..], cancellationToken);
            if (read == 0)
            {
                break;
            }

            totalRead += read;
        }
        return totalRead;
    }
}
