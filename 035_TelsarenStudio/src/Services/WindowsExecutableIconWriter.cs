using System.Buffers.Binary;
using Telsaren.Studio.Models;
using SkiaSharp;

namespace Telsaren.Studio.Services;

/// <summary>
/// Replaces the host executable's reserved application-icon group resource with a
/// project's generated icons. Any existing Authenticode signature is removed so the
/// modified executable cannot retain a stale signature.
/// </summary>
internal static class WindowsExecutableIconWriter
{
    private const ushort IconResourceType = 3;    // RT_ICON
    private const ushort GroupIconResourceType = 14; // RT_GROUP_ICON
    private const ushort ApplicationIconResourceId = 32512; // IDI_APPLICATION
    /// <summary>
    /// The group's icon sizes, once sorted, must match this list exactly, so a missing, extra or
    /// repeated size rejects the executable.
    /// </summary>
    private static readonly int[] s_expectedIconSizes = [16, 24, 32, 48, 64, 128, 256];

    /// <summary>
    /// Wraps a single PNG in an icon set with no second value, then takes the same path as the
    /// overload below.
    /// </summary>
    internal static void EmbedProjectIcon(string executablePath, byte[] pngData)
        => EmbedProjectIcon(executablePath, new ApplicationIconSet(pngData, null));

    internal static void EmbedProjectIcon(string executablePath, ApplicationIconSet icons)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // An empty set returns before the file is opened, so the executable is left untouched.
        if (icons.IsEmpty)
        {
            return;
        }

        // The file is opened for exclusive read-write access, so no other handle can share it
        // while resources are patched in place.
        using var stream = new FileStream(
            executablePath,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None);
        var image = new WindowsPortableExecutableImage(stream);
        var groupResource = image.FindResource(
            GroupIconResourceType,
            ApplicationIconResourceId);
        var group = image.ReadResource(groupResource);
        var selections = ParseGroupIcon(group);
        if (!selections.Select(entry => entry.Size).Order().ToArray()
            .SequenceEqual(s_expectedIconSizes))
        {
            throw new InvalidDataException(
                "The Windows desktop host does not contain the expected reserved app-icon sizes.");
        }

        // Every frame is built and checked against its slot before anything is written, so a slot
        // that is too small throws while the file is still unmodified.
        var pendingWrites = new List<PendingIconWrite>(selections.Count);
        foreach (var selection in selections)
        {
            var iconResource = image.FindResource(
                IconResourceType,
                selection.ResourceId,
                groupResource.Language);
            // Each decoded bitmap is disposed at the end of its iteration.
            using var decodedSource = SKBitmap.Decode(ApplicationIconResolver.ResolvePng(
                icons,
                selection.Size));
            var frame = CreateDibIconFrame(decodedSource, selection.Size);
            // New data must fit in the existing icon resource, because each resource is
            // overwritten where it already sits and is never enlarged.
            if (frame.Length > iconResource.Size)
            {
                throw new InvalidDataException(
                    $"The reserved {selection.Size}x{selection.Size} Windows icon resource is too small " +
                    $"({iconResource.Size} bytes available; {frame.Length} bytes required).");
            }

            pendingWrites.Add(new PendingIconWrite(selection, iconResource, frame));
        }

        foreach (var pendingWrite in pendingWrites)
        {
            image.WriteResource(pendingWrite.Resource, pendingWrite.Data);
            // Bytes 8 to 11 of each 14-byte group entry hold the icon's byte count, so the
            // in-memory group copy is updated with the new frame length instead of the old slot
            // size.
            BinaryPrimitives.WriteUInt32LittleEndian(
                group.AsSpan(pendingWrite.Entry.GroupDataOffset + 8, 4),
                checked((uint)pendingWrite.Data.Length));
        }
        // The group is written only after every icon, and the signature is removed after all
        // resource writes.
        image.WriteResource(groupResource, group);
        image.RemoveAuthenticodeSignature();
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Opens the file read-only and walks the same group and icon resources, returning each frame's
    /// raw bytes without checking sizes.
    /// </summary>
    internal static WindowsExecutableIconInspection Inspect(string executablePath)
    {
        using var stream = new FileStream(
            executablePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        var image = new WindowsPortableExecutableImage(stream);
        var groupResource = image.FindResource(
            GroupIconResourceType,
            ApplicationIconResourceId);
        var frames = ParseGroupIcon(image.ReadResource(groupResource))
            .Select(entry =>
            {
                var iconResource = image.FindResource(
                    IconResourceType,
                    entry.ResourceId,
                    groupResource.Language);
                return new WindowsExecutableIconFrame(
                    entry.Size,
                    entry.ResourceId,
                    image.ReadResource(iconResource));
            })
            .ToArray();
        return new WindowsExecutableIconInspection(frames, image.HasAuthenticodeSignature);
    }

    private static IReadOnlyList<GroupIconEntry> ParseGroupIcon(byte[] data)
    {
        // The 6-byte group header must hold a reserved value of 0 and a type of 1.
        if (data.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0, 2)) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2, 2)) != 1)
        {
            throw new InvalidDataException("The reserved Windows app-icon group is invalid.");
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4, 2));
        // For example, a count of 7 needs 6 + 7 × 14 = 104 bytes.
        var requiredLength = 6 + count * 14;
        if (count == 0 || data.Length < requiredLength)
        {
            throw new InvalidDataException("The reserved Windows app-icon group is incomplete.");
        }

        var entries = new List<GroupIconEntry>(count);
        for (var index = 0; index < count; index++)
        {
            var offset = 6 + index * 14;
            // A width or height byte of 0 stands for 256.
            var width = data[offset] == 0 ? 256 : data[offset];
            var height = data[offset + 1] == 0 ? 256 : data[offset + 1];
            if (width != height)
            {
                throw new InvalidDataException("The reserved Windows app-icon resources must be square.");
            }

            // The entry's byte offset is kept so that EmbedProjectIcon can patch its byte count
            // later, and the resource ID is read from bytes 12 to 13.
            entries.Add(new GroupIconEntry(
                width,
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 12, 2)),
                offset));
        }

        return entries;
    }

    private static byte[] CreateDibIconFrame(SKBitmap source, int size)
    {
        // The frame is 32-bit BGRA pixels followed by a 1-bit mask whose rows are padded to 4
        // bytes. For size 16 that is 1024 + 4 × 16 = 1088 bytes, plus the 40-byte header, giving
        // 1128.
        var xorSize = checked(size * size * 4);
        var andMaskRowSize = (size + 31) / 32 * 4;
        var frame = new byte[checked(40 + xorSize + andMaskRowSize * size)];
        var header = frame.AsSpan(0, 40);
        // The 40-byte header has its height doubled to cover both the pixel data and the mask.
        // Compression stays 0 and the other unset fields stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(header[..4], 40);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..8], size);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..12], size * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header[12..14], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[14..16], 32);
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..24], checked((uint)xorSize));

        var xorOffset = 40;
        var andMaskOffset = xorOffset + xorSize;
        for (var targetRow = 0; targetRow < size; targetRow++)
        {
            // Rows are stored bottom-up, so target row 0 takes the source's last row.
            var sourceRow = size - targetRow - 1;
            var rowOffset = andMaskOffset + targetRow * andMaskRowSize;
            for (var column = 0; column < size; column++)
            {
                var pixel = source.GetPixel(column, sourceRow);
                frame[xorOffset++] = pixel.Blue;
                frame[xorOffset++] = pixel.Green;
                frame[xorOffset++] = pixel.Red;
                frame[xorOffset++] = pixel.Alpha;
                // A fully transparent pixel sets its mask bit, most significant bit first. For
                // example, column 10 sets bit 0x20 of byte 1 in that row.
                if (pixel.Alpha == 0)
                {
                    frame[rowOffset + column / 8] |= (byte)(1 << (7 - column % 8));
                }
            }
        }
        return frame;
    }

    /// <summary>
    /// GroupDataOffset is the entry's start within the group resource bytes.
    /// </summary>
    private sealed record GroupIconEntry(int Size, ushort ResourceId, int GroupDataOffset);

    private sealed record PendingIconWrite(
        GroupIconEntry Entry,
        WindowsResourceLocation Resource,
        byte[] Data);
}

/// <summary>
/// HasAuthenticodeSignature reports whether the image still carries a signature after any earlier
/// embed.
/// </summary>
internal sealed record WindowsExecutableIconInspection(
    IReadOnlyList<WindowsExecutableIconFrame> Frames,
    bool HasAuthenticodeSignature);

internal sealed record WindowsExecutableIconFrame(int Size, ushort ResourceId, byte[] Data);
