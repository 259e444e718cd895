/*
 * Moves TestProtocolFrame values over a stream as a 4-byte little-endian length followed by that
 * many bytes of UTF-8 JSON. WriteAsync serializes and checks the size before writing anything,
 * then sends prefix and body and flushes. ReadAsync reads the prefix and then the body through
 * ReadAtMostAsync and deserializes with the shared options. A clean end of stream between frames
 * yields null, and every framing or JSON failure surfaces as a TestProtocolException carrying a
 * short code.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.TestProtocol;

/// <summary>Little-endian length-prefixed frames with a 64-KiB maximum.</summary>
public static class TestProtocolFrameSerializer
{
    public const int MaximumFrameBytes = 64 * 1_024;

    public static async ValueTask WriteAsync(
        Stream stream,
        TestProtocolFrame frame,
        CancellationToken cancellationToken = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, TestProtocolJson.Options);
        // The size is checked before writing, so an oversized frame leaves nothing on the stream:
        // 65,536 bytes pass, 65,537 throw.
        if (bytes.Length == 0 || bytes.Length > MaximumFrameBytes)
        {
            throw new TestProtocolException("frame_too_large", "The test protocol frame exceeds 64 KiB.");
        }

        var prefix = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, bytes.Length);
        await stream.WriteAsync(prefix, cancellationToken);
        await stream.WriteAsync(bytes, cancellationToken);
        // Flushing pushes buffered bytes to the transport so the peer can read this frame now.
        await stream.FlushAsync(cancellationToken);
    }

    public static async ValueTask<TestProtocolFrame?> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        var prefix = new byte[sizeof(int)];
        var prefixRead = await ReadAtMostAsync(stream, prefix, cancellationToken);
        // No bytes at all means the peer closed between frames, which is reported as null rather
        // than an error.
        if (prefixRead == 0)
        {
            return null;
        }

        // For example, 2 of the 4 prefix bytes followed by end of stream lands here.
        if (prefixRead != prefix.Length)
        {
            throw new TestProtocolException("truncated_prefix", "The test protocol frame prefix was truncated.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        // The prefix is read as a signed int, so a value with the high bit set is negative and
        // rejected with zero; the upper bound also caps the allocation below.
        if (length <= 0 || length > MaximumFrameBytes)
        {
            throw new TestProtocolException("invalid_frame_size", "The test protocol frame has an invalid size.");
        }

        var payload = new byte[length];
        var payloadRead = await ReadAtMostAsync(stream, payload, cancellationToken);
        if (payloadRead != length)
        {
            throw new TestProtocolException("truncated_frame", "The test protocol frame was truncated.");
        }

        try
        {
            // A JSON null literal deserializes to null and is reported as invalid_json.
            return JsonSerializer.Deserialize<TestProtocolFrame>(payload, TestProtocolJson.Options)
                ?? throw new TestProtocolException("invalid_json", "The test protocol frame is empty.");
        }
        catch (JsonException exception)
        {
            throw new TestProtocolException("invalid_json", "The test protocol frame is not valid JSON.", exception);
        }
    }

    /// <summary>
    /// Stream.ReadAsync may return fewer bytes than asked, so this loops until full; a total below
    /// the length means the stream ended first.
    /// </summary>
    private static async ValueTask<int> ReadAtMostAsync(
        Stream stream,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < destination.Length)
        {
            var read = await stream.ReadAsync(destination.Slice(total), cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}

/// <summary>
/// Deriving from IOException lets handlers for I/O errors also catch protocol failures, with Code
/// such as "truncated_frame" naming the cause.
/// </summary>
public sealed class TestProtocolException(
    string code,
    string message,
    Exception? innerException = null) : IOException(message, innerException)
{
    public string Code { get; } = code;
}
