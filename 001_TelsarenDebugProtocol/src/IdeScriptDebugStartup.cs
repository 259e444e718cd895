/*
 * Frames JSON handshake messages as a 4-byte little-endian length followed by UTF-8 JSON, and
 * wraps inner debug transports so their stream is exposed only after that handshake succeeds. The
 * client wrapper connects its inner transport, writes a version-1 handshake with its session id
 * and nonce, then blocks reading the result. The server wrapper waits for the inner connection,
 * reads and validates the handshake, and writes the result back even on rejection before throwing.
 * Each wrapper permits a single attempt. Mobile debug wire constants and two validated holders,
 * each keeping a copied 32-byte secret and a lowercase SHA-256 hex string, follow.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.DebugProtocol;

/// <summary>
/// Handshake sent by the connecting side of an IDE Script debug connection.
/// </summary>
public sealed record IdeScriptDebugHandshake(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("nonce")] string Nonce);

/// <summary>
/// Reply to a handshake: Accepted true comes with a null Code and an empty Message, while a
/// rejection carries a code such as "invalid_session" and a readable message.
/// </summary>
public sealed record IdeScriptDebugHandshakeResult(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("message")] string Message);

public static class IdeScriptDebugHandshakeSerializer
{
    /// <summary>
    /// 16384 bytes, checked on both write and read, so a bad length prefix cannot make Read rent an
    /// oversized buffer.
    /// </summary>
    public const int MaximumPayloadBytes = 16 * 1024;

    public static void WriteHandshake(Stream stream, IdeScriptDebugHandshake handshake) =>
        Write(stream, handshake);

    public static IdeScriptDebugHandshake? ReadHandshake(Stream stream) =>
        Read<IdeScriptDebugHandshake>(stream);

    public static void WriteResult(Stream stream, IdeScriptDebugHandshakeResult result) =>
        Write(stream, result);

    public static IdeScriptDebugHandshakeResult? ReadResult(Stream stream) =>
        Read<IdeScriptDebugHandshakeResult>(stream);

    /// <summary>
    /// Serializes the value and validates its size before writing anything, so an oversized or
    /// empty payload throws without putting a partial frame on the stream.
    /// </summary>
    private static void Write<T>(Stream stream, T value)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(value);

        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        if (payload.Length is 0 or > MaximumPayloadBytes)
            throw new InvalidDataException("The IDE Script debug handshake payload is invalid.");

        Span<byte> length = stackalloc byte[sizeof(int)];
        // The prefix is the payload byte count in little-endian order; a 300-byte payload is sent
        // as 2C 01 00 00 followed by the 300 JSON bytes.
        BinaryPrimitives.WriteInt32LittleEndian(length, payload.Length);
        stream.Write(length);
        stream.Write(payload);
        // Flushed so the peer receives the whole frame before this side goes on to block waiting
        // for a reply.
        stream.Flush();
    }

    /// <summary>
    /// Returns default when the stream ends before a full prefix or payload arrives, and throws
    /// when the prefix is out of range.
    /// </summary>
    private static T? Read<T>(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        Span<byte> length = stackalloc byte[sizeof(int)];
        if (!ReadExact(stream, length)) return default;
        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(length);
        // A prefix with its high bit set reads as negative and is rejected here along with zero
        // and anything over the cap.
        if (payloadLength is <= 0 or > MaximumPayloadBytes)
            throw new InvalidDataException("The IDE Script debug handshake payload is invalid.");

        // The pool may hand back a larger array, so only the first payloadLength bytes are filled
        // and deserialized.
        var payload = System.Buffers.ArrayPool<byte>.Shared.Rent(payloadLength);
        try
        {
            if (!ReadExact(stream, payload.AsSpan(0, payloadLength))) return default;
            return JsonSerializer.Deserialize<T>(payload.AsSpan(0, payloadLength));
        }
        finally
        {
            // Returned in finally so the rented buffer goes back to the pool on success, early
            // return and deserialization failure alike.
            System.Buffers.ArrayPool<byte>.Shared.Return(payload);
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the span is full; a
    /// zero-byte read means end of stream and yields false.
    /// </summary>
    private static bool ReadExact(Stream stream, Span<byte> buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer[offset..]);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}

/// <summary>
/// Server-side endpoint that authenticates a single incoming IDE Script debug
/// connection before exposing its stream.
/// </summary>
public sealed class AuthenticatedIdeScriptDebugServerTransport
    : IDebugTransportServer, IDebugTransport
{
    private readonly IDebugTransportServer _inner;
    private readonly string _expectedSessionId;
    private readonly string _expectedNonce;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can claim the single attempt atomically.
    /// </summary>
    private int _authenticationAttempted;
    private bool _authenticated;
    private bool _disposed;

    public AuthenticatedIdeScriptDebugServerTransport(
        IDebugTransportServer inner,
        string expectedSessionId,
        string expectedNonce)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedNonce);
        _expectedSessionId = expectedSessionId;
        _expectedNonce = expectedNonce;
    }

    /// <summary>
    /// Throws until WaitForConnectionAsync has accepted a handshake, so callers cannot use the raw
    /// stream of an unauthenticated peer.
    /// </summary>
    public Stream Stream
    {
        get
        {
            if (!_authenticated) throw new InvalidOperationException("The IDE Script debug transport is not authenticated.");
            return _inner.Stream;
        }
    }

    public bool IsConnected => _authenticated && _inner.IsConnected;
    /// <summary>
    /// Passed through without an authentication check, so it can be read before or after the
    /// handshake.
    /// </summary>
    public string ConnectionInfo => _inner.ConnectionInfo;

    public async Task WaitForConnectionAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Claimed before connecting, so a failed or rejected attempt still uses up the endpoint
        // and a second call throws.
        if (Interlocked.Exchange(ref _authenticationAttempted, 1) != 0)
            throw new InvalidOperationException("The IDE Script debug endpoint accepts one connection.");

        await _inner.WaitForConnectionAsync(ct);
        // The handshake read and write below take no token, so cancellation is checked once more
        // before they start.
        ct.ThrowIfCancellationRequested();
        var handshake = IdeScriptDebugHandshakeSerializer.ReadHandshake(_inner.Stream);
        var result = Validate(handshake);
        // The result is written before the rejection is thrown, so the client sees the code and
        // message instead of only a dropped connection.
        IdeScriptDebugHandshakeSerializer.WriteResult(_inner.Stream, result);
        if (!result.Accepted)
            throw new InvalidDataException(result.Message);
        _authenticated = true;
    }

    private IdeScriptDebugHandshakeResult Validate(IdeScriptDebugHandshake? handshake)
    {
        // A null handshake, from a stream that closed early, also fails this check and is reported
        // as an incompatible version.
        if (handshake?.ProtocolVersion != 1)
        {
            return Reject("incompatible_version",
                "The IDE Script debug protocol version is incompatible.");
        }
        if (!string.Equals(handshake.SessionId, _expectedSessionId, StringComparison.Ordinal))
        {
            return Reject("invalid_session", "The IDE Script debug session is invalid.");
        }
        if (!FixedTimeEquals(handshake.Nonce, _expectedNonce))
        {
            return Reject("authentication_failed", "The IDE Script debug connection could not be authenticated.");
        }
        return new IdeScriptDebugHandshakeResult(1, true, null, "");
    }

    private static IdeScriptDebugHandshakeResult Reject(string code, string message) =>
        new(1, false, code, message);

    /// <summary>
    /// Byte arrays of different length return false at once; equal-length arrays go to
    /// CryptographicOperations.FixedTimeEquals, whose time does not depend on where they differ. A
    /// null nonce from the JSON is compared as an empty string.
    /// </summary>
    private static bool FixedTimeEquals(string provided, string expected)
    {
        var providedBytes = System.Text.Encoding.UTF8.GetBytes(provided ?? "");
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expected);
        return providedBytes.Length == expectedBytes.Length &&
               System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                   providedBytes, expectedBytes);
    }

    /// <summary>
    /// Repeated calls return early, so the inner transport is disposed only once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _inner.Dispose();
    }
}

/// <summary>
/// Client-side endpoint that authenticates against an IDE Script debug server
/// before exposing its stream.
/// </summary>
public sealed class AuthenticatedIdeScriptDebugClientTransport
    : IDebugTransportClient, IDebugTransport
{
    private readonly IDebugTransportClient _inner;
    private readonly string _sessionId;
    private readonly string _nonce;
    private int _authenticationAttempted;
    private bool _authenticated;
    private bool _disposed;

    public AuthenticatedIdeScriptDebugClientTransport(
        IDebugTransportClient inner,
        string sessionId,
        string nonce)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(nonce);
        _sessionId = sessionId;
        _nonce = nonce;
    }

    public Stream Stream
    {
        get
        {
            if (!_authenticated) throw new InvalidOperationException("The IDE Script debug transport is not authenticated.");
            return _inner.Stream;
        }
    }

    public bool IsConnected => _authenticated && _inner.IsConnected;

    public void Connect(int timeoutMs = 5000)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // As on the server, the attempt is claimed before connecting, so any failure leaves this
        // wrapper unusable for another Connect.
        if (Interlocked.Exchange(ref _authenticationAttempted, 1) != 0)
            throw new InvalidOperationException("The IDE Script debug transport accepts one connection.");

        _inner.Connect(timeoutMs);
        // The client speaks first; ReadResult then blocks until the server's framed reply arrives
        // or the stream ends.
        IdeScriptDebugHandshakeSerializer.WriteHandshake(
            _inner.Stream,
            new IdeScriptDebugHandshake(1, _sessionId, _nonce));
        var result = IdeScriptDebugHandshakeSerializer.ReadResult(_inner.Stream);
        // A null result (stream ended), a version other than 1 or a rejection all throw; the
        // server's message is used when one was received.
        if (result is not { ProtocolVersion: 1, Accepted: true })
        {
            throw new InvalidDataException(
                result?.Message ?? "Studio disconnected during IDE Script debug authentication.");
        }
        _authenticated = true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _inner.Dispose();
    }
}

/// <summary>
/// Versioned wire constants for mobile debug transports.
/// </summary>
public static class MobileDebugTransportContract
{
    public const string ProtocolVersion = "1";
    public const int MaximumHelloBytes = 8 * 1024;
    public const string HostArgument = "--telsaren-debug-host";
    public const string PortArgument = "--telsaren-debug-port";
    public const string SessionArgument = "--telsaren-debug-session";
    public const string CertificatePinArgument = "--telsaren-debug-cert-sha256";
    public const string SecretLaunchFileName = "telsaren-debug-launch-secret";
    public static readonly TimeSpan DefaultCandidateTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan FreshnessWindow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Accepts exactly 64 hexadecimal characters, which decode to the 32 bytes the identity and
    /// expectation constructors require; any other length or a non-hex character surfaces as
    /// ArgumentException.
    /// </summary>
    public static byte[] ParseSecret(string value)
    {
        if (value.Length != 64)
            throw new ArgumentException("The mobile debug launch secret is invalid.", nameof(value));
        try
        {
            return Convert.FromHexString(value);
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("The mobile debug launch secret is invalid.", nameof(value), ex);
        }
    }
}

/// <summary>
/// Values the server expects a mobile debug client to present.
/// </summary>
public sealed class MobileDebugServerExpectations
{
    private readonly byte[] _secret;

    public MobileDebugServerExpectations(
        string sessionId,
        string runtimeVersion,
        string bundleIdentifier,
        string imageSha256,
        ReadOnlySpan<byte> secret,
        string protocolVersion = MobileDebugTransportContract.ProtocolVersion)
    {
        SessionId = RequireValue(sessionId, nameof(sessionId));
        RuntimeVersion = RequireValue(runtimeVersion, nameof(runtimeVersion));
        BundleIdentifier = RequireValue(bundleIdentifier, nameof(bundleIdentifier));
        ImageSha256 = RequireSha256(imageSha256, nameof(imageSha256));
        ProtocolVersion = RequireValue(protocolVersion, nameof(protocolVersion));
        if (secret.Length != 32)
            throw new ArgumentException("The mobile debug launch secret must contain 32 bytes.", nameof(secret));
        // ToArray copies the span, so later changes to the caller's buffer do not alter the stored
        // secret.
        _secret = secret.ToArray();
    }

    public string SessionId { get; }
    public string RuntimeVersion { get; }
    public string BundleIdentifier { get; }
    public string ImageSha256 { get; }
    public string ProtocolVersion { get; }
    internal ReadOnlySpan<byte> Secret => _secret;

    internal static string RequireValue(string value, string name)
    {
        // Null, empty and whitespace-only values fail, as do values over 512 characters; accepted
        // values are returned untrimmed.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512)
            throw new ArgumentException("A non-empty bounded value is required.", name);
        return value;
    }

    internal static string RequireSha256(string value, string name)
    {
        if (value.Length != 64 || !value.All(Uri.IsHexDigit))
            throw new ArgumentException("A SHA-256 hexadecimal value is required.", name);
        // Lowercased so hashes supplied in either case are stored the same way on both client and
        // server sides.
        return value.ToLowerInvariant();
    }
}

/// <summary>
/// Authentication material presented by a mobile debug client.
/// </summary>
public sealed class MobileDebugClientIdentity
{
    private readonly byte[] _secret;

    public MobileDebugClientIdentity(
        string sessionId,
        string runtimeVersion,
        string bundleIdentifier,
        string imageSha256,
        ReadOnlySpan<byte> secret,
        string protocolVersion = MobileDebugTransportContract.ProtocolVersion,
        DateTimeOffset? issuedAtUtc = null)
    {
        SessionId = MobileDebugServerExpectations.RequireValue(sessionId, nameof(sessionId));
        RuntimeVersion = MobileDebugServerExpectations.RequireValue(runtimeVersion, nameof(runtimeVersion));
        BundleIdentifier = MobileDebugServerExpectations.RequireValue(bundleIdentifier, nameof(bundleIdentifier));
        ImageSha256 = MobileDebugServerExpectations.RequireSha256(imageSha256, nameof(imageSha256));
        ProtocolVersion = MobileDebugServerExpectations.RequireValue(protocolVersion, nameof(protocolVersion));
        if (secret.Length != 32)
            throw new ArgumentException("The mobile debug launch secret must contain 32 bytes.", nameof(secret));
        _secret = secret.ToArray();
        // Stored as given; null is allowed and the timestamp is not range-checked here.
        IssuedAtUtc = issuedAtUtc;
    }

    public string SessionId { get; }
    public string RuntimeVersion { get; }
    public string BundleIdentifier { get; }
    public string ImageSha256 { get; }
    public string ProtocolVersion { get; }
    public DateTimeOffset? IssuedAtUtc { get; }
    internal ReadOnlySpan<byte> Secret => _secret;
}

/// <summary>
/// Records a rejected candidate by its code and the milliseconds elapsed.
/// </summary>
public sealed record MobileDebugRejectedCandidate(string Code, long ElapsedMilliseconds);

/// <summary>
/// An InvalidOperationException that also carries a string Code.
/// </summary>
public sealed class MobileDebugHandshakeException : InvalidOperationException
{
    public string Code { get; }
}
