using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace Telsaren.WorkerProtocol;

/// <summary>
/// Kinds of frame exchanged between a controlling application and a Worker host. The numeric
/// values travel on the wire; add new kinds only at the end.
/// </summary>
public enum WorkerMessageKind : ushort
{
    Hello,
    HelloOk,
    Ready,
    Run,
    Cancel,
    Cancelled,
    Result,
    Error,
    Progress,
    Heartbeat,
    HeartbeatAck,
    Shutdown,
    ShutdownAck,
    DebugMessage,
    DebugCommand,
    DebugTarget,
    ProfileResult,
    ProtocolError,
}

/// <summary>
/// One frame: its kind, the job it belongs to (Guid.Empty for session-wide frames), the job's
/// attempt and an opaque payload.
/// </summary>
public sealed record WorkerFrame(WorkerMessageKind Kind, Guid CorrelationId, byte[] Payload, int Attempt = 1);

/// <summary>
/// Reads and writes frames. Each frame is a 26-byte little-endian header (kind: 2 bytes,
/// correlation id: 16, attempt: 4, payload length: 4) followed by the payload.
/// </summary>
public static class WorkerFrameCodec
{
    public const int HeaderBytes = 26;

    /// <summary>Payloads above 16 MiB are refused on write and on read.</summary>
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;

    public static async ValueTask WriteAsync(Stream stream, WorkerFrame frame, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(frame);
        var payload = frame.Payload ?? [];
        if (payload.Length > MaximumPayloadBytes)
            throw new WorkerProtocolException("frame_too_large", "The Worker frame exceeds its size limit.");

        var buffer = new byte[HeaderBytes + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(buffer, (ushort)frame.Kind);
        frame.CorrelationId.TryWriteBytes(buffer.AsSpan(2, 16));
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(18), frame.Attempt);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(22), payload.Length);
        payload.CopyTo(buffer, HeaderBytes);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <exception cref="EndOfStreamException">The peer closed the connection.</exception>
    /// <exception cref="WorkerProtocolException">The frame is malformed.</exception>
    public static async ValueTask<WorkerFrame> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[HeaderBytes];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);

        var kind = (WorkerMessageKind)BinaryPrimitives.ReadUInt16LittleEndian(header);
        if (!Enum.IsDefined(kind))
            throw new WorkerProtocolException("unknown_message_kind", "The Worker frame has an unknown kind.");
        var correlationId = new Guid(header.AsSpan(2, 16));
        var attempt = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(18));
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(22));
        if (length < 0 || length > MaximumPayloadBytes)
            throw new WorkerProtocolException("frame_too_large", "The Worker frame has an invalid payload length.");

        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return new WorkerFrame(kind, correlationId, payload, attempt);
    }
}

/// <summary>Source-generated JSON metadata for the Worker protocol's JSON payloads.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(WorkerBootstrap))]
[JsonSerializable(typeof(WorkerManifest))]
[JsonSerializable(typeof(WorkerHello))]
[JsonSerializable(typeof(WorkerReady))]
[JsonSerializable(typeof(WorkerDebugTarget))]
[JsonSerializable(typeof(WorkerRemoteError))]
[JsonSerializable(typeof(WorkerProfileResult))]
[JsonSerializable(typeof(WorkerProtocolErrorPayload))]
public partial class WorkerProtocolJsonContext : JsonSerializerContext
{
}
