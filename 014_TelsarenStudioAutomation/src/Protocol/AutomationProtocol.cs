/*
 * Frames JSON messages for the Extension Host. Each frame is a four-byte little-endian length
 * followed by that many UTF-8 JSON bytes, capped at one mebibyte. Writing serializes with the
 * shared AutomationJson options, rejects oversized payloads, writes the prefix and then the
 * payload, and flushes. Reading takes the prefix, validates the length, reads exactly that many
 * bytes and parses them into a JsonDocument. Every framing fault surfaces as an
 * ExtensionHostProtocolException carrying a short machine-readable code.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Protocol;

public sealed record ExtensionHostHandshake(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("extensionId")] string ExtensionId,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("minimumAutomationApiVersion")] string MinimumAutomationApiVersion,
    [property: JsonPropertyName("targetAutomationApiVersion")] string TargetAutomationApiVersion,
    [property: JsonPropertyName("hostProductVersion")] string HostProductVersion);

public sealed record ExtensionHostHandshakeResult(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("automationApiVersion")] string AutomationApiVersion);

public static class ExtensionHostMessageSerializer
{
    /// <summary>
    /// This is 1,048,576 bytes. The limit counts the payload only, not the four-byte prefix, and
    /// both write and read enforce it.
    /// </summary>
    public const int MaximumPayloadBytes = 1024 * 1024;

    public static async ValueTask WriteAsync<T>(
        Stream stream,
        T message,
        CancellationToken cancellationToken = default)
        where T : notnull
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(message);

        var payload = JsonSerializer.SerializeToUtf8Bytes(message, AutomationJson.Options);
        // The size is checked before anything is written, so an oversized message leaves the
        // stream untouched rather than half-framed.
        if (payload.Length > MaximumPayloadBytes)
        {
            throw new ExtensionHostProtocolException(
                "payload_too_large",
                $"The Extension Host message exceeds the {MaximumPayloadBytes}-byte limit.");
        }

        var prefix = new byte[sizeof(int)];
        // For example, a 300-byte payload yields the prefix bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(prefix, payload.Length);
        await stream.WriteAsync(prefix, cancellationToken);
        await stream.WriteAsync(payload, cancellationToken);
        // Flushing pushes the whole frame to the peer instead of leaving part of it buffered.
        await stream.FlushAsync(cancellationToken);
    }

    public static async ValueTask<JsonDocument?> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var prefix = new byte[sizeof(int)];
        var prefixBytesRead = await ReadAtMostAsync(stream, prefix, cancellationToken);
        // Zero bytes read here means the stream ended cleanly between messages, so null signals
        // end of input rather than an error.
        if (prefixBytesRead == 0)
        {
            return null;
        }

        if (prefixBytesRead != prefix.Length)
        {
            throw new ExtensionHostProtocolException(
                "malformed_request",
                "The Extension Host message ended inside its length prefix.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        // The prefix is read as signed, so a set high bit, such as FF FF FF FF meaning -1, is
        // rejected here instead of becoming a huge length.
        if (length <= 0)
        {
            throw new ExtensionHostProtocolException(
                "malformed_request",
                "The Extension Host message length must be positive.");
        }
        if (length > MaximumPayloadBytes)
        {
            throw new ExtensionHostProtocolException(
                "payload_too_large",
                $"The Extension Host message exceeds the {MaximumPayloadBytes}-byte limit.");
        }

        // The rented array may be longer than requested, so only the first length bytes are read
        // and parsed.
        var buffer = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            var bytesRead = await ReadAtMostAsync(stream, buffer.AsMemory(0, length), cancellationToken);
            if (bytesRead != length)
            {
                throw new ExtensionHostProtocolException(
                    "malformed_request",
                    "The Extension Host message ended before its JSON payload was complete.");
            }

            try
            {
                // ToArray copies the payload out of the pooled buffer, because the buffer goes
                // back to the pool in finally while the returned document is still in use.
                return JsonDocument.Parse(buffer.AsMemory(0, length).ToArray());
            }
            catch (JsonException exception)
            {
                throw new ExtensionHostProtocolException(
                    "malformed_request",
                    "The Extension Host message contains invalid JSON.",
                    exception);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Loops because one ReadAsync call may return fewer bytes than requested. The returned count
    /// is below buffer.Length only when the stream ends early.
    /// </summary>
    private static async ValueTask<int> ReadAtMostAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < buffer.Length)
        {
            var bytesRead = await stream.ReadAsync(buffer[totalRead..], cancellationToken);
            if (bytesRead == 0)
            {
                break;
            }

            totalRead += bytesRead;
        }

        return totalRead;
    }
}

/// <summary>
/// Code holds a short token such as payload_too_large or malformed_request for callers to branch
/// on, while Message keeps the readable text.
/// </summary>
public sealed class ExtensionHostProtocolException(string code, string message, Exception? innerException)
    : IOException(message, innerException)
{
    public ExtensionHostProtocolException(string code, string message)
        : this(code, message, null)
    {
    }

    public string Code { get; } = code;
}
