/*
 * Frames upload chunks as one kind byte, a 16-byte upload id and a big-endian 32-bit chunk index,
 * followed by raw payload bytes. Encode builds a frame from a 32-hex-digit id, and TryParse
 * reverses it, returning the id as lowercase hex.
 */
using System.Buffers.Binary;

namespace Telsaren.StdLib.Web.Protocol;

/// <summary>Owns the versioned binary upload wire contract; no JSON or base64 is permitted here.</summary>
public static class WebUploadChunkCodec
{
    public const byte ChunkKind = 1;
    /// <summary>
    /// Header is 1 + 16 + 4 = 21 bytes.
    /// </summary>
    public const int HeaderLength = 1 + 16 + sizeof(int);

    public static bool TryParse(
        ReadOnlySpan<byte> frame,
        out string uploadId,
        out int chunkIndex,
        out ReadOnlySpan<byte> payload)
    {
        uploadId = "";
        chunkIndex = 0;
        payload = default;
        if (frame.Length < HeaderLength || frame[0] != ChunkKind) return false;
        uploadId = Convert.ToHexStringLower(frame.Slice(1, 16));
        chunkIndex = BinaryPrimitives.ReadInt32BigEndian(frame.Slice(17, sizeof(int)));
        // The payload is a slice over the caller's frame, not a copy.
        payload = frame[HeaderLength..];
        // A negative index fails even though the out values are already filled.
        return chunkIndex >= 0;
    }

    public static byte[] Encode(string uploadId, int chunkIndex, ReadOnlySpan<byte> payload)
    {
        // The "N" format means exactly 32 hex digits with no hyphens, so FromHexString yields the
        // 16 bytes copied below.
        if (!Guid.TryParseExact(uploadId, "N", out _) || chunkIndex < 0)
            throw new ArgumentException("The upload chunk identity is invalid.");
        var frame = new byte[HeaderLength + payload.Length];
        frame[0] = ChunkKind;
        Convert.FromHexString(uploadId).CopyTo(frame.AsSpan(1, 16));
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(17, sizeof(int)), chunkIndex);
        payload.CopyTo(frame.AsSpan(HeaderLength));
        return frame;
    }
}
