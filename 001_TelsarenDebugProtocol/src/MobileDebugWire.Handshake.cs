/*
 * Builds, signs and exchanges the handshake messages of a mobile debug session over a stream.
 * CreateHello fills a hello from the client identity, adds a random nonce, and sets Proof to a
 * lowercase hex HMAC-SHA256 that ComputeProof takes over the hello's fields. Hellos and responses
 * travel as JSON in frames made of a four-byte big-endian length and 1 to 8192 payload bytes.
 * Reads throw IOException when the stream ends early, and MobileDebugWireException for a bad
 * length or JSON that cannot be parsed.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telsaren.DebugProtocol;

internal static class MobileDebugWire
{
  internal static MobileDebugHello CreateHello(MobileDebugClientIdentity identity)
  {
    var hello = new MobileDebugHello
    {
      ProtocolVersion = identity.ProtocolVersion,
      SessionId = identity.SessionId,
      IssuedAtUnixMilliseconds = (identity.IssuedAtUtc ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds(),
      RuntimeVersion = identity.RuntimeVersion,
      BundleIdentifier = identity.BundleIdentifier,
      ImageSha256 = identity.ImageSha256,
      ClientNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()
    };

    // Proof is set after every other field because ComputeProof reads them, so changing a field
    // afterwards breaks the match.
    hello.Proof = Convert.ToHexString(ComputeProof(hello, identity.Secret)).ToLowerInvariant();
    return hello;
  }

  /// <summary>
  /// A verifier must append the same fields in this same order, or the HMAC differs.
  /// </summary>
  internal static byte[] ComputeProof(MobileDebugHello hello, ReadOnlySpan<byte> secret)
  {
    using var material = new MemoryStream();
    AppendField(material, hello.ProtocolVersion);
    AppendField(material, hello.SessionId);

    Span<byte> issuedAt = stackalloc byte[8];
    BinaryPrimitives.WriteInt64BigEndian(issuedAt, hello.IssuedAtUnixMilliseconds);
    material.Write(issuedAt);

    AppendField(material, hello.RuntimeVersion);
    AppendField(material, hello.BundleIdentifier);
    // The image hash is lowercased first, so hex in either case gives the same proof.
    AppendField(material, hello.ImageSha256.ToLowerInvariant());
    AppendField(material, hello.ClientNonce);

    // GetBuffer can be longer than the written data, so only the first Length bytes are hashed.
    return HMACSHA256.HashData(secret, material.GetBuffer().AsSpan(0, (int)material.Length));
  }

  /// <summary>
  /// Writes each field as a four-byte big-endian byte count followed by its UTF-8 bytes, so "abc"
  /// becomes 00 00 00 03 61 62 63. The count keeps "ab" plus "c" and "a" plus "bc" from producing
  /// the same material.
  /// </summary>
  private static void AppendField(Stream stream, string value)
  {
    var encoded = Encoding.UTF8.GetBytes(value);
    Span<byte> length = stackalloc byte[4];
    BinaryPrimitives.WriteInt32BigEndian(length, encoded.Length);
    stream.Write(length);
    stream.Write(encoded);
  }

  internal static Task WriteHelloAsync(Stream stream, MobileDebugHello hello, CancellationToken ct)
    => WriteFrameAsync(stream, JsonSerializer.SerializeToUtf8Bytes(hello, MobileDebugJsonContext.Default.MobileDebugHello), ct);

  internal static async Task<MobileDebugHello> ReadHelloAsync(Stream stream, CancellationToken ct)
  {
    var payload = await ReadFrameAsync(stream, ct).ConfigureAwait(false);
    try
    {
      return JsonSerializer.Deserialize(payload, MobileDebugJsonContext.Default.MobileDebugHello)
        ?? throw new MobileDebugWireException("malformed");
    }
    catch (JsonException)
    {
      throw new MobileDebugWireException("malformed");
    }
  }

  internal static Task WriteResponseAsync(Stream stream, bool accepted, string code, CancellationToken ct)
    => WriteFrameAsync(
      stream,
      JsonSerializer.SerializeToUtf8Bytes(new MobileDebugHandshakeResponse { Accepted = accepted, Code = code }, MobileDebugJsonContext.Default.MobileDebugHandshakeResponse),
      ct);

  /// <summary>
  /// Every exception from the write is discarded, including cancellation, so callers never see a
  /// failure from sending a response.
  /// </summary>
  internal static async Task TryWriteResponseAsync(Stream stream, bool accepted, string code, CancellationToken ct)
  {
    try
    {
      await WriteResponseAsync(stream, accepted, code, ct).ConfigureAwait(false);
    }
    catch
    {
    }
  }

  internal static async Task<MobileDebugHandshakeResponse> ReadResponseAsync(Stream stream, CancellationToken ct)
  {
    var payload = await ReadFrameAsync(stream, ct).ConfigureAwait(false);
    try
    {
      return JsonSerializer.Deserialize(payload, MobileDebugJsonContext.Default.MobileDebugHandshakeResponse)
        ?? throw new MobileDebugWireException("malformed-response");
    }
    catch (JsonException)
    {
      throw new MobileDebugWireException("malformed-response");
    }
  }

  private static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken ct)
  {
    // Both sides check the same limit of 1 to 8192 bytes; a 300-byte payload gets the header 00 00
    // 01 2C.
    if (payload.Length <= 0 || payload.Length > 8192)
      throw new MobileDebugWireException("oversized");

    var header = new byte[4];
    BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
    await stream.WriteAsync(header, ct).ConfigureAwait(false);
    await stream.WriteAsync(payload, ct).ConfigureAwait(false);
    await stream.FlushAsync(ct).ConfigureAwait(false);
  }

  private static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken ct)
  {
    var header = new byte[4];
    if (!await ReadExactAsync(stream, header, ct).ConfigureAwait(false))
      throw new IOException("The mobile debug candidate disconnected.");

    // A header with its top bit set reads as a negative length and fails the check here.
    var length = BinaryPrimitives.ReadInt32BigEndian(header);
    if (length <= 0 || length > 8192)
      throw new MobileDebugWireException("oversized");

    var payload = new byte[length];
    if (!await ReadExactAsync(stream, payload, ct).ConfigureAwait(false))
      throw new IOException("The mobile debug candidate disconnected.");

    return payload;
  }

  /// <summary>
  /// A stream read can return fewer bytes than asked for, so this loops until the buffer is full; a
  /// read of zero means the stream has ended and returns false.
  /// </summary>
  private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
  {
    var offset = 0;
    while (offset < buffer.Length)
    {
      var received = await stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
      if (received == 0) return false;
      offset += received;
    }

    return true;
  }
}
