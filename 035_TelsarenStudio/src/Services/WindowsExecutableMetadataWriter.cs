/*
 * Builds a Windows VS_VERSION_INFO resource from build settings and project metadata, then
 * overwrites the reserved 32 KiB version resource of an existing executable with it and strips the
 * Authenticode signature. EmbedProjectMetadata builds the replacement first, opens the file
 * exclusively, requires exactly one matching resource, checks its current bytes against the
 * expected template, and writes. CreateVersionResource validates each string and nests blocks
 * through Block, which writes the header, key, padding, value and children. Parse and overflow
 * failures are rewrapped as one InvalidDataException carrying repair guidance.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>Replaces the bytes of the reserved native version-information block and removes certificate data.</summary>
internal static class WindowsExecutableMetadataWriter
{
    /// <summary>
    /// Required size of the existing resource, and the upper bound for every generated block.
    /// </summary>
    internal const int ResourceCapacity = 32768;
    /// <summary>
    /// UTF-16 little-endian without a byte order mark, set to throw on invalid code units so lone
    /// surrogates are rejected during validation.
    /// </summary>
    private static readonly Encoding s_unicode = new UnicodeEncoding(false, false, true);

    internal static void EmbedProjectMetadata(string executablePath, BuildSettings settings, ProjectMetadata metadata)
    {
        // Built before the file is opened, so metadata errors leave the executable unchanged.
        var replacement = CreateVersionResource(settings, metadata, Path.GetFileName(executablePath));
        using var stream = new FileStream(executablePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        try
        {
            var image = new WindowsPortableExecutableImage(stream);
            // Resource type 16 is RT_VERSION; name ID 1.
            var locations = image.FindResources(16, 1);
            if (locations.Count != 1 || locations[0].Language != 0 || locations[0].Size != ResourceCapacity)
                throw new InvalidDataException("The reserved version-information layout is incompatible.");
            var location = locations[0];
            ValidateTemplate(image.ReadResource(location));
            image.WriteResource(location, replacement, true);
            // The image bytes have just changed, so any existing signature would no longer match
            // them.
            image.RemoveAuthenticodeSignature();
            stream.Flush(true);
        }
        catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException or OverflowException)
        {
            throw new InvalidDataException("The Windows desktop host has missing or damaged reserved version information. Repair the Studio installation, or rebuild the host from current sources. " + exception.Message, exception);
        }
    }

    internal static byte[] CreateVersionResource(BuildSettings settings, ProjectMetadata metadata, string executableName)
    {
        // Each component must fit 16 bits because pairs are packed into one 32-bit field below.
        if (new[] { settings.MajorVersion, settings.MinorVersion, settings.PatchVersion }.Any(component => component is < 0 or > 65535))
            throw new InvalidDataException("Windows application version components must be between 0 and 65535 (Major, Minor and Patch in Build & Launch).");
        var version = string.Create(CultureInfo.InvariantCulture, $"{settings.MajorVersion}.{settings.MinorVersion}.{settings.PatchVersion}.0");
        var name = ProjectIdentityMetadata.ResolveDisplayName(settings, metadata, "TelsarenApp");
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["FileDescription"] = name,
            ["ProductName"] = name,
            ["CompanyName"] = ProjectIdentityMetadata.ResolvePublisherName(metadata) ?? "",
            ["LegalCopyright"] = ProjectIdentityMetadata.ResolveCopyright(metadata) ?? "",
            ["FileVersion"] = version,
            ["ProductVersion"] = version,
            ["InternalName"] = Path.GetFileNameWithoutExtension(executableName),
            ["OriginalFilename"] = executableName,
        };
        foreach (var (key, value) in values)
        {
            if (value.Contains('\0')) throw new InvalidDataException($"Windows application metadata {key} cannot contain a NUL character.");
            // 16384 UTF-16 characters already fill the 32768-byte capacity, so longer values are
            // rejected before encoding.
            if (value.Length > 16384) throw CapacityError();
            try { s_unicode.GetByteCount(value); }
            catch (EncoderFallbackException exception) { throw new InvalidDataException($"Windows application metadata {key} contains invalid Unicode.", exception); }
        }
        var fixedInfo = new byte[52];
        // For 1.2.3 this gives major = 0x00010002 and patch = 0x00030000.
        var major = (uint)((settings.MajorVersion << 16) | settings.MinorVersion);
        var patch = (uint)(settings.PatchVersion << 16);
        // VS_FIXEDFILEINFO fields: signature, struct version, file and product versions, flags
        // mask 0x3F, flags 0, OS 4 (32-bit Windows), type 1 (application), zero subtype and date;
        // 13 values fill the 52 bytes.
        uint[] signature = [0xFEEF04BD, 0x00010000, major, patch, major, patch, 0x3F, 0, 4, 1, 0, 0, 0];
        for (var index = 0; index < signature.Length; index++) BinaryPrimitives.WriteUInt32LittleEndian(fixedInfo.AsSpan(index * 4, 4), signature[index]);

        // Values are NUL-terminated text, so Block records their length in UTF-16 characters.
        var strings = values.Select(pair => Block(pair.Key, s_unicode.GetBytes(pair.Value + "\0"), null, true)).ToArray();
        // Language 0 with code page 0x04B0 (1200, UTF-16); the Translation bytes below encode the
        // same pair little-endian.
        var stringTable = Block("000004b0", null, strings, true);
        var stringFileInfo = Block("StringFileInfo", null, [stringTable], true);
        var varFileInfo = Block("VarFileInfo", null, [Block("Translation", [0, 0, 0xb0, 4], null, false)], true);
        return Block("VS_VERSION_INFO", fixedInfo, [stringFileInfo, varFileInfo]);
    }

    /// <summary>
    /// Layout is wLength, wValueLength, wType, NUL-terminated key, padding to 4 bytes, value, then
    /// each child padded to 4 bytes.
    /// </summary>
    private static byte[] Block(string key, byte[]? value = null, byte[][]? children = null, bool text = false)
    {
        value ??= [];
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, s_unicode, true);
        // Total length is written as 0 and patched once the block is complete.
        writer.Write((ushort)0); writer.Write(checked((ushort)(text ? value.Length / 2 : value.Length))); writer.Write((ushort)(text ? 1 : 0));
        writer.Write(s_unicode.GetBytes(key + "\0")); Align();
        writer.Write(value);
        foreach (var child in children ?? []) { Align(); writer.Write(child); }
        // Checked at every nesting level, so oversize data raises the capacity error before the
        // ushort cast can overflow.
        if (stream.Length > ResourceCapacity) throw CapacityError();
        stream.Position = 0; writer.Write(checked((ushort)stream.Length));
        return stream.ToArray();
        void Align() { while (stream.Position % 4 != 0) writer.Write((byte)0); }
    }

    private static InvalidDataException CapacityError() => new("Windows application identity metadata exceeds the 32 KiB native version-information capacity. Shorten Display Name, Publisher Name or Copyright in Project Settings > General.");

    /// <summary>
    /// The header checks match the Block layout: a 32-byte key at offset 6 ends at 38 and pads to
    /// 40, where the signature begins; 40 plus 52 fixed bytes gives the minimum of 92.
    /// </summary>
    private static void ValidateTemplate(byte[] data)
    {
        if (data.Length != ResourceCapacity ||
            BinaryPrimitives.ReadUInt16LittleEndian(data) < 92 ||
            BinaryPrimitives.ReadUInt16LittleEndian(data) > ResourceCapacity ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)) != 52 ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)) != 0 ||
            !data.AsSpan(6, 32).SequenceEqual(s_unicode.GetBytes("VS_VERSION_INFO\0")) ||
            BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(40)) != 0xFEEF04BD)
            throw new InvalidDataException("The native VS_VERSION_INFO resource is invalid.");
        ValidateBlock(0, data.Length, 0);

        // Walks the block tree recursively and returns each block's end; depth is capped at 4 and
        // children must stay within their parent.
        int ValidateBlock(int start, int limit, int depth)
        {
            if (depth > 4 || start > limit - 6) throw InvalidBlock();
            var end = start + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(start));
            if (end <= start + 6 || end > limit) throw InvalidBlock();
            var kind = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(start + 4));
            if (kind > 1) throw InvalidBlock();
            // Text value lengths count characters, so they are doubled to bytes.
            var valueLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(start + 2)) * (kind == 1 ? 2 : 1);
            var offset = start + 6;
            while (offset <= end - 2 && BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset)) != 0) offset += 2;
            if (offset > end - 2) throw InvalidBlock();
            // Skips the key's 2-byte terminator and rounds up to 4: an offset of 38 becomes 43 &
            // ~3 = 40.
            offset = offset + 5 & ~3; if (offset + valueLength > end) throw InvalidBlock();
            offset = offset + valueLength + 3 & ~3;
            while (offset < end) offset = ValidateBlock(offset, end, depth + 1) + 3 & ~3;
            return end;
        }

        InvalidDataException InvalidBlock() => new("The native version-information blocks are truncated or malformed.");
    }
}
