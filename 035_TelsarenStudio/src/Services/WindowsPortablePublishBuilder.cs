/*
 * Reads and patches a Windows PE executable through an open FileStream, and packages publish
 * output as an unpackaged folder or a portable ZIP. The image constructor walks the DOS header, PE
 * header, optional header, data directories and section table. It keeps file offsets for the
 * resource root, the security directory entry and the checksum, and later members reuse them.
 * Every member shares one stream and reader and sets Position before each read or write. Resource
 * lookup descends the type, name and language directories to a data entry, and writes stay within
 * the payload's existing capacity. The builder assembles output in a temporary location and moves
 * it into place only after that step succeeds.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Telsaren.Studio.Services;

/// <summary>
/// Members rely on the offsets and section list captured by the constructor, so the image must be
/// constructed over the stream before any lookup, read or write.
/// </summary>
internal sealed class WindowsPortableExecutableImage
{
    private const ushort DosSignature = 0x5A4D;
    private const uint PeSignature = 0x00004550;
    private const ushort Pe32Magic = 0x10B;
    private const ushort Pe32PlusMagic = 0x20B;
    private const ushort VersionInfoType = 16;

    private readonly FileStream _stream;
    private readonly BinaryReader _reader;
    private readonly IReadOnlyList<Section> _sections;
    private readonly int _resourceRootFileOffset;
    private readonly int _resourceDirectorySize;
    private readonly int _securityDirectoryEntryOffset;
    private readonly int _checksumOffset;

    internal WindowsPortableExecutableImage(FileStream stream)
    {
        _stream = stream;
        // leaveOpen keeps the caller's stream alive when the reader is disposed. The encoding does
        // not matter, because only integers are read.
        _reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        // The 64-byte check covers the DOS header, including the 4-byte PE header offset stored at
        // byte 60.
        ValidateRange(0, 64);

        stream.Position = 0;
        if (_reader.ReadUInt16() != DosSignature)
            throw new InvalidDataException("The Windows desktop host is not a valid PE executable.");
        stream.Position = 60;
        var peOffset = _reader.ReadInt32();
        // 24 bytes is the 4-byte PE signature plus the 20-byte COFF file header that follows it.
        ValidateRange(peOffset, 24);
        stream.Position = peOffset;
        if (_reader.ReadUInt32() != PeSignature)
            throw new InvalidDataException("The Windows desktop host has an invalid PE signature.");

        // The section count sits 6 bytes after the PE header start (signature plus machine field).
        // The optional header size sits at +20.
        stream.Position = peOffset + 6;
        var sectionCount = _reader.ReadUInt16();
        stream.Position = peOffset + 20;
        var optionalHeaderSize = _reader.ReadUInt16();
        var optionalHeaderOffset = peOffset + 24;
        ValidateRange(optionalHeaderOffset, optionalHeaderSize);
        stream.Position = optionalHeaderOffset;
        var magic = _reader.ReadUInt16();
        // Data directories start later in PE32+ because its image base and stack and heap size
        // fields are 64-bit.
        var dataDirectoryOffset = magic switch
        {
            Pe32Magic => optionalHeaderOffset + 96,
            Pe32PlusMagic => optionalHeaderOffset + 112,
            _ => throw new InvalidDataException("The Windows desktop host has an unsupported PE format."),
        };
        // The CheckSum field is at offset 64 in both PE32 and PE32+.
        _checksumOffset = optionalHeaderOffset + 64;
        // Each data directory entry is 8 bytes (RVA, size), so +16 is the resource entry and +32
        // is the security entry.
        stream.Position = dataDirectoryOffset + 16;
        var resourceRva = _reader.ReadUInt32();
        _resourceDirectorySize = checked((int)_reader.ReadUInt32());
        _securityDirectoryEntryOffset = dataDirectoryOffset + 32;
        // The resource entry sits before the security entry, so this bound also covers the
        // resource fields read above.
        if (_securityDirectoryEntryOffset + 8 > optionalHeaderOffset + optionalHeaderSize)
            throw new InvalidDataException("The Windows host optional header is truncated.");

        var sectionOffset = optionalHeaderOffset + optionalHeaderSize;
        // Section headers are 40 bytes each. VirtualAddress is at +12, followed by SizeOfRawData
        // and PointerToRawData.
        ValidateRange(sectionOffset, sectionCount * 40);
        var sections = new List<Section>(sectionCount);
        for (var index = 0; index < sectionCount; index++)
        {
            var entry = sectionOffset + index * 40;
            stream.Position = entry + 12;
            var virtualAddress = _reader.ReadUInt32();
            var rawSize = _reader.ReadUInt32();
            var rawOffset = _reader.ReadUInt32();
            sections.Add(new(virtualAddress, rawOffset, rawSize));
        }
        _sections = sections;
        // The whole resource directory must fit inside one section's raw data. An image whose
        // resource RVA maps to no section makes construction throw.
        _resourceRootFileOffset = MapRvaToFileOffset(resourceRva, _resourceDirectorySize);
    }

    internal bool HasAuthenticodeSignature
    {
        get
        {
            _stream.Position = _securityDirectoryEntryOffset;
            // Both the certificate table's file offset and its size must be nonzero for the image
            // to count as signed.
            return _reader.ReadUInt32() != 0 && _reader.ReadUInt32() != 0;
        }
    }

    /// <summary>
    /// Order of preference is the requested language, then language 0, then the first entry. When
    /// preferredLanguage is null, the first test never matches, so lookup falls through to language
    /// 0.
    /// </summary>
    internal WindowsResourceLocation FindResource(ushort type, ushort name, ushort? preferredLanguage = null)
    {
        var resources = FindResources(type, name);
        return resources.FirstOrDefault(resource => resource.Language == preferredLanguage)
            ?? resources.FirstOrDefault(resource => resource.Language == 0)
            ?? resources[0];
    }

    internal IReadOnlyList<WindowsResourceLocation> FindResources(ushort type, ushort name)
    {
        // Directory offsets are relative to the resource root, whose own offset is 0.
        var typeDirectoryOffset = GetChildDirectoryOffset(FindIdEntry(0, type), "type");
        // A version resource type must contain exactly one name entry, otherwise the lookup is
        // rejected.
        if (type == VersionInfoType && ReadDirectoryEntries(typeDirectoryOffset).Count != 1)
            throw new InvalidDataException("The Windows host has unexpected version-information resources.");
        var nameDirectoryOffset = GetChildDirectoryOffset(FindIdEntry(typeDirectoryOffset, name), "name");
        var languageEntries = ReadDirectoryEntries(nameDirectoryOffset);
        if (languageEntries.Count == 0)
            throw new InvalidDataException($"Windows resource {type}/{name} has no language entry.");
        // Each language entry must point to a 16-byte leaf data entry holding the payload RVA and
        // size. ToArray runs all stream reads and checks now, instead of lazily after the position
        // may have moved.
        return languageEntries.Select(entry =>
        {
            if (entry.IsDirectory || entry.IsNamed)
                throw new InvalidDataException($"Windows resource {type}/{name} has an invalid language/data entry.");
            ValidateResourceDirectoryRange(entry.ChildOffset, 16);
            var dataEntryOffset = checked(_resourceRootFileOffset + entry.ChildOffset);
            _stream.Position = dataEntryOffset;
            var dataRva = _reader.ReadUInt32();
            var dataSize = checked((int)_reader.ReadUInt32());
            var dataOffset = MapRvaToFileOffset(dataRva, dataSize);
            // The payload must lie within the resource directory's file range. Long arithmetic
            // keeps the end offset from overflowing int.
            if (dataOffset < _resourceRootFileOffset
                || dataOffset + checked((long)dataSize) > _resourceRootFileOffset + checked((long)_resourceDirectorySize))
            {
                throw new InvalidDataException("The Windows resource payload is outside the resource directory.");
            }
            // DataEntryOffset is kept so WriteResource can patch the size field later.
            return new WindowsResourceLocation(dataOffset, dataSize, dataEntryOffset, entry.Id);
        }).ToArray();
    }

    internal byte[] ReadResource(WindowsResourceLocation resource)
    {
        ValidateRange(resource.FileOffset, resource.Size);
        var data = new byte[resource.Size];
        _stream.Position = resource.FileOffset;
        _stream.ReadExactly(data);
        return data;
    }

    /// <summary>
    /// Example with Size 1000 and 600 new bytes: it writes 600 bytes plus 400 zeros. The data entry
    /// then records 600, or 1000 if preserveCapacity is set. Recording 600 shrinks the capacity a
    /// later FindResources reports, while the passed location still carries 1000.
    /// </summary>
    internal void WriteResource(WindowsResourceLocation resource, byte[] data, bool preserveCapacity = false)
    {
        if (!_stream.CanWrite)
            throw new InvalidOperationException("The PE resource stream is read-only.");
        // Capacity is the payload's current size, because the payload is overwritten in place and
        // never relocated.
        if (data.Length > resource.Size)
            throw new InvalidDataException("The replacement Windows resource exceeds its reserved capacity.");
        ValidateRange(resource.FileOffset, resource.Size);
        _stream.Position = resource.FileOffset;
        _stream.Write(data);
        if (data.Length < resource.Size)
            _stream.Write(new byte[resource.Size - data.Length]);
        // The data entry stores the payload RVA at +0 and its size at +4.
        _stream.Position = resource.DataEntryOffset + 4;
        Span<byte> size = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(size, checked((uint)(preserveCapacity ? resource.Size : data.Length)));
        _stream.Write(size);
    }

    /// <summary>
    /// Zeroes the security directory entry and the checksum rather than recomputing it. Afterwards
    /// HasAuthenticodeSignature reads false.
    /// </summary>
    internal void RemoveAuthenticodeSignature()
    {
        if (!_stream.CanWrite)
            throw new InvalidOperationException("The PE resource stream is read-only.");

        _stream.Position = _securityDirectoryEntryOffset;
        Span<byte> entry = stackalloc byte[8];
        _stream.ReadExactly(entry);
        var certificateOffset = BinaryPrimitives.ReadUInt32LittleEndian(entry[..4]);
        var certificateSize = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);

        _stream.Position = _securityDirectoryEntryOffset;
        _stream.Write(new byte[8]);
        _stream.Position = _checksumOffset;
        _stream.Write(new byte[4]);

        // Remove the old certificate bytes only when they form an aligned block
        // at the very end of the file, so other trailing content is preserved.
        var certificateEnd = certificateOffset + (long)certificateSize;
        // Example: a certificate at 0x1F000 of size 0x800 in a 0x1F800-byte file is cut off,
        // leaving a 0x1F000-byte file. Any other layout leaves the bytes in place.
        if (certificateOffset > 0
            && certificateSize > 0
            && certificateOffset % 8 == 0
            && certificateEnd == _stream.Length)
        {
            _stream.SetLength(certificateOffset);
        }
    }

    /// <summary>
    /// Entries with string names are skipped, so only numeric ids match.
    /// </summary>
    private ResourceDirectoryEntry FindIdEntry(int directoryOffset, ushort id)
        => ReadDirectoryEntries(directoryOffset).FirstOrDefault(entry => !entry.IsNamed && entry.Id == id)
            ?? throw new InvalidDataException($"Windows resource directory entry {id} was not found.");

    /// <summary>
    /// A directory has a 16-byte header whose last two ushorts count named and id entries. The
    /// entries follow as 8-byte pairs.
    /// </summary>
    private IReadOnlyList<ResourceDirectoryEntry> ReadDirectoryEntries(int directoryOffset)
    {
        var fileOffset = checked(_resourceRootFileOffset + directoryOffset);
        ValidateResourceDirectoryRange(directoryOffset, 16);
        _stream.Position = fileOffset + 12;
        var named = _reader.ReadUInt16();
        var id = _reader.ReadUInt16();
        var count = named + id;
        ValidateResourceDirectoryRange(directoryOffset + 16, count * 8);
        var entries = new List<ResourceDirectoryEntry>(count);
        for (var index = 0; index < count; index++)
        {
            _stream.Position = fileOffset + 16 + index * 8;
            var rawName = _reader.ReadUInt32();
            var rawOffset = _reader.ReadUInt32();
            // The name's high bit marks a string name. The offset's high bit marks a subdirectory,
            // and its low 31 bits are relative to the resource root.
            entries.Add(new(
                checked((ushort)(rawName & 0xFFFF)),
                (rawName & 0x8000_0000) != 0,
                checked((int)(rawOffset & 0x7FFF_FFFF)),
                (rawOffset & 0x8000_0000) != 0));
        }
        return entries;
    }

    private static int GetChildDirectoryOffset(ResourceDirectoryEntry entry, string level)
    {
        if (!entry.IsDirectory)
            throw new InvalidDataException("Windows resource " + level + " entry is not a directory.");
        return entry.ChildOffset;
    }

    /// <summary>
    /// Uses the first section whose raw data holds the whole range. Example: VA 0x3000, raw offset
    /// 0x1400, raw size 0x2000, and RVA 0x3100 with size 0x200 gives file offset 0x1500.
    /// </summary>
    private int MapRvaToFileOffset(uint rva, int size)
    {
        foreach (var section in _sections)
        {
            if (rva >= section.VirtualAddress
                && rva - section.VirtualAddress + (long)size <= section.RawSize)
            {
                var offset = checked((int)(section.RawOffset + (long)(rva - section.VirtualAddress)));
                ValidateRange(offset, size);
                return offset;
            }
        }
        throw new InvalidDataException($"PE resource RVA 0x{rva:X8} does not map to a section.");
    }

    private void ValidateResourceDirectoryRange(int offset, int length)
    {
        // Writing the test as offset > total - length avoids the overflow that offset + length
        // could hit.
        if (offset < 0 || length < 0 || offset > _resourceDirectorySize - length)
            throw new InvalidDataException("The Windows resource directory is truncated.");
    }

    private void ValidateRange(int offset, int length)
    {
        if (offset < 0 || length < 0 || offset > _stream.Length - length)
            throw new InvalidDataException("The Windows executable contains an invalid resource range.");
    }

    private sealed record Section(uint VirtualAddress, uint RawOffset, uint RawSize);
    private sealed record ResourceDirectoryEntry(ushort Id, bool IsNamed, int ChildOffset, bool IsDirectory);
}

/// <summary>
/// Language is the id of the language directory entry the payload was found under.
/// </summary>
internal sealed record WindowsResourceLocation(int FileOffset, int Size, int DataEntryOffset, ushort Language);

internal static class WindowsPortablePublishBuilder
{
    /// <summary>
    /// Copies staging into a uniquely named hidden sibling inside the publish directory, removes
    /// any previous output, then renames. Because source and target share a volume, Directory.Move
    /// can rename rather than copy.
    /// </summary>
    internal static PublishArtifact CreateUnpackagedFolder(PublishTargetContext context, IProgress<string>? progress = null)
    {
        progress?.Report("Creating unpackaged Windows application...");
        var name = ResolveDirectoryName(context);
        var final = Path.Combine(context.PublishDirectory, name);
        var staging = Path.Combine(context.PublishDirectory, $".telsaren-unpackaged-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(context.PublishDirectory);
            PublishOutputAssembler.CopyDirectoryContents(context.StagingDirectory, staging);
            PublishOutputAssembler.DeleteDirectory(final);
            Directory.Move(staging, final);
        }
        finally { PublishOutputAssembler.DeleteDirectory(staging); }
        return new("unpackaged-folder", final, context.Request.Rid, name);
    }

    /// <summary>
    /// The folder is named folderName inside a fresh temp root, so includeBaseDirectory gives the
    /// ZIP a single top-level folder with that name.
    /// </summary>
    internal static PublishArtifact CreatePortableZip(PublishTargetContext context, IProgress<string>? progress = null)
    {
        progress?.Report("Creating portable Windows ZIP...");
        var folderName = ResolveDirectoryName(context);
        var fileName = folderName + "-portable.zip";
        var final = Path.Combine(context.PublishDirectory, fileName);
        // The temporary ZIP is created in the publish directory so the final File.Move stays on
        // the same volume and replaces any existing archive.
        var temp = Path.Combine(context.PublishDirectory, $".telsaren-portable-{Guid.NewGuid():N}.tmp");
        var tempRoot = Path.Combine(Path.GetTempPath(), $"telsaren_windows_portable_{Guid.NewGuid():N}");
        var folder = Path.Combine(tempRoot, folderName);
        try
        {
            Directory.CreateDirectory(context.PublishDirectory);
            Directory.CreateDirectory(folder);
            // Copy rather than move so the staging output stays intact if ZIP
            // creation fails. Move the completed archive only after success.
            PublishOutputAssembler.CopyDirectoryContents(context.StagingDirectory, folder);
            ZipFile.CreateFromDirectory(folder, temp, CompressionLevel.Optimal, includeBaseDirectory: true);
            File.Move(temp, final, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, and File.Delete ignores a
            // missing file. Any exception is swallowed so cleanup cannot hide the original error.
            try { File.Delete(temp); } catch { }
            PublishOutputAssembler.DeleteDirectory(tempRoot);
        }
        return new("portable-zip", final, context.Request.Rid, fileName);
    }

    /// <summary>
    /// Example: assembly "Demo" with RID "win-x64" gives "Demo-win-x64", and the ZIP becomes
    /// "Demo-win-x64-portable.zip".
    /// </summary>
    private static string ResolveDirectoryName(PublishTargetContext context)
        => context.AssemblyName + "-" + context.Request.Rid;
}
