/*
 * Encodes a target byte buffer as a list of copy and literal operations against a basis buffer,
 * and rebuilds the target from that encoding. Create indexes the basis, scans the target for
 * matches and writes a header of the tag, target length and operation count, followed by the
 * operations. It gives up with null whenever the encoding would not pay off. Apply checks the
 * header and every operation's bounds, then replays the operations into a new array.
 * WebChartProtocol holds size limits and JSON settings for chart data.
 */
namespace Telsaren.StdLib.Web.Protocol;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public static class WebCanvasFrameDifference
{
    /// <summary>
    /// Create keeps an encoding only when it is shorter than this fraction of the target; a
    /// 1000-byte target needs fewer than 800 encoded bytes.
    /// </summary>
    public const double MaximumRelativeSize = 0.8;
    public const int MaximumOperations = 8192;
    /// <summary>
    /// Serves as both the basis index stride and the minimum match length, so inputs shorter than
    /// this are never encoded.
    /// </summary>
    private const int MatchBlockBytes = 32;
    /// <summary>
    /// Written first by Create and required by Apply before anything else is read.
    /// </summary>
    private const uint Magic = 0x31444357;

    /// <summary>
    /// Returns null when either input is under 32 bytes, when more than MaximumOperations
    /// operations are needed, or when the encoding is not small enough.
    /// </summary>
    public static byte[]? Create(ReadOnlySpan<byte> basis, ReadOnlySpan<byte> target)
    {
        if (basis.Length < MatchBlockBytes || target.Length < MatchBlockBytes)
        {
            return null;
        }
        var basisBlocks = BuildBasisIndex(basis);
        var operations = new List<Operation>();
        var literalStart = 0;
        for (int position = 0; position <= target.Length - MatchBlockBytes;)
        {
            // Only the first 8 bytes form the lookup key, so each candidate is confirmed by the
            // full 32-byte comparison below.
            ulong key = BinaryPrimitives.ReadUInt64LittleEndian(target[position..]);
            int basisOffset = -1, length = 0;
            if (basisBlocks.TryGetValue(key, out var offsets))
            {
                foreach (var offset in offsets)
                {
                    if (!basis.Slice(offset, MatchBlockBytes).SequenceEqual(target.Slice(position, MatchBlockBytes)))
                    {
                        continue;
                    }
                    // Extends the match byte by byte until a mismatch or the end of either buffer;
                    // the strict comparison below keeps the earliest candidate on ties.
                    int matched = MatchBlockBytes;
                    while (offset + matched < basis.Length
                        && position + matched < target.Length
                        && basis[offset + matched] == target[position + matched])
                    {
                        matched++;
                    }
                    if (matched > length)
                    {
                        basisOffset = offset;
                        length = matched;
                    }
                }
            }
            // Unmatched bytes just advance the scan and stay pending as part of the literal that
            // starts at literalStart.
            if (basisOffset < 0)
            {
                position++;
                continue;
            }
            // The pending literal is flushed first so operations stay in target order.
            AddLiteral(operations, target[literalStart..position]);
            // The matched bytes are stored, but only their length is serialized for a copy.
            operations.Add(new(true, basisOffset, target.Slice(position, length).ToArray()));
            // Checked after each copy so an overly fragmented target is abandoned early.
            if (operations.Count > MaximumOperations)
            {
                return null;
            }
            position += length;
            literalStart = position;
        }
        // Flushes the tail, including the last bytes under 32 that the loop cannot scan.
        AddLiteral(operations, target[literalStart..]);
        if (operations.Count > MaximumOperations)
        {
            return null;
        }
        if (operations.Count == 0)
        {
            return null;
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // BinaryWriter writes little-endian, matching Apply. Each operation is a kind byte (1 for
        // copy, 0 for literal), then either an offset and length, or a length and the raw bytes.
        writer.Write(Magic);
        writer.Write(target.Length);
        writer.Write(operations.Count);
        foreach (var operation in operations)
        {
            writer.Write((byte)(operation.IsCopy ? 1 : 0));
            if (operation.IsCopy)
            {
                writer.Write(operation.BasisOffset);
                writer.Write(operation.Data.Length);
            }
            else
            {
                writer.Write(operation.Data.Length);
                writer.Write(operation.Data);
            }
        }
        var encoded = stream.ToArray();
        return encoded.Length < target.Length * MaximumRelativeSize ? encoded : null;
    }

    /// <summary>
    /// Throws InvalidDataException on any malformed input, and targetLength must equal the length
    /// recorded in the header.
    /// </summary>
    public static byte[] Apply(ReadOnlySpan<byte> basis, ReadOnlySpan<byte> difference, int targetLength)
    {
        // 12 bytes is the tag, length and count header.
        if (difference.Length < 12 || targetLength < 0 || BinaryPrimitives.ReadUInt32LittleEndian(difference) != Magic)
        {
            throw new InvalidDataException("Canvas frame difference is truncated or has an unknown version.");
        }
        int expectedLength = BinaryPrimitives.ReadInt32LittleEndian(difference[4..]);
        int count = BinaryPrimitives.ReadInt32LittleEndian(difference[8..]);
        if (expectedLength != targetLength || count < 1 || count > MaximumOperations)
        {
            throw new InvalidDataException("Canvas frame difference header is invalid.");
        }
        var target = new byte[targetLength];
        int source = 12, destination = 0;
        for (int index = 0; index < count; index++)
        {
            if (source >= difference.Length)
            {
                throw new InvalidDataException("Canvas frame difference operation is truncated.");
            }
            byte kind = difference[source++];
            if (kind == 0)
            {
                int length = ReadInt32(difference, ref source);
                // The bounds are tested by subtraction so that adding a large length to a position
                // cannot overflow int.
                if (length < 0 || source > difference.Length - length || destination > targetLength - length)
                {
                    throw new InvalidDataException("Canvas frame literal bounds are invalid.");
                }
                difference.Slice(source, length).CopyTo(target.AsSpan(destination));
                source += length;
                destination += length;
            }
            else if (kind == 1)
            {
                int offset = ReadInt32(difference, ref source), length = ReadInt32(difference, ref source);
                if (offset < 0 || length < 0 || offset > basis.Length - length || destination > targetLength - length)
                {
                    throw new InvalidDataException("Canvas frame copy bounds are invalid.");
                }
                basis.Slice(offset, length).CopyTo(target.AsSpan(destination));
                destination += length;
            }
            else
            {
                throw new InvalidDataException("Canvas frame difference operation is unknown.");
            }
        }
        // Trailing bytes, or output shorter than declared, are rejected so that only an exact
        // reconstruction is returned.
        if (source != difference.Length || destination != targetLength)
        {
            throw new InvalidDataException("Canvas frame difference does not reconstruct the declared frame.");
        }
        return target;
    }

    /// <summary>
    /// Only block-aligned basis offsets are indexed, so copies always start at multiples of 32. For
    /// each key, only the first 8 offsets are kept, which bounds the candidate search.
    /// </summary>
    private static Dictionary<ulong, List<int>> BuildBasisIndex(ReadOnlySpan<byte> basis)
    {
        var index = new Dictionary<ulong, List<int>>();
        for (int offset = 0; offset <= basis.Length - MatchBlockBytes; offset += MatchBlockBytes)
        {
            ulong key = BinaryPrimitives.ReadUInt64LittleEndian(basis[offset..]);
            if (!index.TryGetValue(key, out var offsets))
            {
                index.Add(key, offsets = []);
            }
            if (offsets.Count < 8)
            {
                offsets.Add(offset);
            }
        }
        return index;
    }

    private static void AddLiteral(List<Operation> operations, ReadOnlySpan<byte> literal)
    {
        if (literal.Length != 0)
        {
            operations.Add(new(false, 0, literal.ToArray()));
        }
    }

    /// <summary>
    /// Reads a little-endian int and advances offset by 4, throwing if fewer than 4 bytes remain.
    /// </summary>
    private static int ReadInt32(ReadOnlySpan<byte> source, ref int offset)
    {
        if (offset > source.Length - 4)
        {
            throw new InvalidDataException("Canvas frame difference integer is truncated.");
        }
        int value = BinaryPrimitives.ReadInt32LittleEndian(source[offset..]);
        offset += 4;
        return value;
    }

    private sealed record Operation(bool IsCopy, int BasisOffset, byte[] Data);
}

public static class WebChartProtocol
{
    public const int DataVersion = 1, MaximumSeries = 64, MaximumValuesPerSeries = 10000;
    public const int MaximumTotalValues = 100000, MaximumLabels = 10000;
    public const int MaximumEncodedSnapshotBytes = 8 * 1024 * 1024, SnapshotChunkBytes = 48 * 1024;
    /// <summary>
    /// Property names are written in camel case.
    /// </summary>
    internal static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
