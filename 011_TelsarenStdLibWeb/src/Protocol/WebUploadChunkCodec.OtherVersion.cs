/*
 * Encodes and parses upload chunk frames with this layout: byte 0 is the kind (1), bytes 1–16 hold
 * the upload ID as raw bytes, bytes 17–20 hold a big-endian chunk index, and the remaining bytes
 * are the payload.
 */
using System;
using System.Buffers.Binary;

namespace Telsaren.StdLib.Web.Protocol;

public static class WebUploadChunkCodec
{
    public const byte ChunkKind = 1;
    public const int HeaderLength = 21;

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
        // The ID comes back as 32 lowercase hex characters, so an "N"-format Guid string passed to
        // Encode round-trips, with its case lowered.
        uploadId = Convert.ToHexStringLower(frame.Slice(1, 16));
        chunkIndex = BinaryPrimitives.ReadInt32BigEndian(frame.Slice(17, 4));
        payload = frame[HeaderLength..];
        // An index read with its high bit set is negative, so the call returns false even though
        // the outputs are filled.
        return chunkIndex >= 0;
    }

    public static byte[] Encode(string uploadId, int chunkIndex, ReadOnlySpan<byte> payload)
    {
        if (!Guid.TryParseExact(uploadId, "N", out _) || chunkIndex < 0)
            throw new ArgumentException("The upload chunk identity is invalid.");
        var encoded = new byte[HeaderLength + payload.Length];
        encoded[0] = ChunkKind;
        Convert.FromHexString(uploadId).AsSpan().CopyTo(encoded.AsSpan(1, 16));
        BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(17, 4), chunkIndex);
        payload.CopyTo(encoded.AsSpan(HeaderLength));
        return encoded;
    }
}
