using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Telsaren.Studio.Services;

/// <summary>
/// Assigns app-specific LC_UUID markers to macOS executables after GoBuild has copied a
/// shared freshly-built runtime into a Studio app bundle.
///
/// This class replaces every LC_UUID present in the final main executable.  The marker is
/// a deterministic RFC 4122 name-based v5 UUID derived in a dedicated derivation domain from:
///
///   * the bundle identifier,
///   * the SHA-256 digest of the main executable before this UUID-only overwrite,
///   * the SHA-256 digest of the installed `app.objoc`, when one exists, and
///   * the Mach-O slice's CPU type and CPU subtype.
///
/// Deterministic per-slice UUIDs keep repeated builds of the same app identical.  The UUID is
/// stored in a public Mach-O load command and is not secret.
/// Callers must sign the final bundle after this pass.
/// </summary>
internal static class MacExecutableUuidPersonalizer
{
    private const string DerivationDomain = "Telsaren.MachOUuid/v1";

    private const uint MachMagic64 = 0xfeedfacf;      // 64-bit Mach-O, native byte order
    private const uint MachMagic32 = 0xfeedface;      // 32-bit Mach-O, native byte order
    private const uint MachCigam64 = 0xcffaedfe;      // 0xfeedfacf, opposite byte order
    private const uint MachCigam32 = 0xcefaedfe;      // 0xfeedface, opposite byte order
    private const uint FatMagic = 0xcafebabe;         // 32-bit fat header, always big-endian
    private const uint FatMagic64 = 0xcafebabf;       // 64-bit fat header, always big-endian

    private const uint UuidLoadCommand = 0x1b;        // LC_UUID, mach-o/loader.h
    private const int UuidSize = 16;
    private const int UuidCommandSize = 24;
    private const int MinimumLoadCommandSize = 8;     // cmd + cmdsize
    private const int MachHeader64Size = 32;
    private const int MachHeader32Size = 28;
    private const int FatHeaderSize = 8;
    private const int FatArchSize = 20;
    private const int FatArch64Size = 32;

    /// <summary>
    /// Personalises the main macOS executable referenced by Info.plist and returns one UUID per
    /// Mach-O architecture slice (one slice for a thin executable, one per slice for a fat one).
    /// </summary>
    /// <param name="bundlePath">The `.app` bundle directory; must already contain Info.plist.</param>
    /// <param name="bundleIdentifier">The bundle's CFBundleIdentifier.</param>
    /// <param name="progress">Optional progress diagnostics reporter.</param>
    internal static IReadOnlyList<string> PersonaliseBundleExecutable(
        string bundlePath,
        string bundleIdentifier,
        IProgress<string>? progress = null)
    {
        var executablePath = MacCodeSigningService.ResolveMainExecutablePath(bundlePath)
            ?? throw new InvalidOperationException(
                $"Could not resolve the main executable of the macOS app bundle `{bundlePath}` from its Info.plist.");

        progress?.Report("Assigning a unique macOS executable UUID...");

        // The file stays open for both reading and writing, so every slice is parsed, hashed and
        // overwritten through one handle. Other readers are still allowed.
        using var stream = File.Open(executablePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        var slices = ParseSlices(stream, executablePath);
        // The digest is taken after parsing but before any write, so it covers the UUID bytes
        // currently in the file. Running this pass again on its own output therefore yields
        // different UUIDs, because the digest then includes the UUIDs written the first time.
        var executableHash = ComputeHash(stream);
        var bytecodeHash = TryComputeBytecodeHash(bundlePath);

        var assigned = new List<string>(slices.Count);
        foreach (var slice in slices)
        {
            var uuid = DeriveSliceUuid(
                bundleIdentifier, executableHash, bytecodeHash, slice.CpuType, slice.CpuSubType);
            // UuidOffset is an absolute file offset, so for a fat binary it already includes the
            // slice's start. Only the 16 UUID bytes are replaced and the file length never
            // changes.
            stream.Position = slice.UuidOffset;
            stream.Write(uuid, 0, UuidSize);
            assigned.Add(FormatUuid(uuid));
        }

        stream.Flush();
        return assigned;
    }

    /// <summary>
    /// Reads every LC_UUID from an executable, in architecture order.
    /// </summary>
    internal static IReadOnlyList<string> ReadExecutableUuids(string executablePath)
    {
        using var stream = File.OpenRead(executablePath);
        var slices = ParseSlices(stream, executablePath);
        var buffer = new byte[UuidSize];
        var uuids = new List<string>(slices.Count);
        foreach (var slice in slices)
        {
            stream.Position = slice.UuidOffset;
            stream.ReadExactly(buffer);
            uuids.Add(FormatUuid(buffer));
        }
        return uuids;
    }

    internal static string FormatUuid(ReadOnlySpan<byte> uuid)
    {
        // Convert.ToHexString gives 32 uppercase hex digits for 16 bytes. They are grouped
        // 8-4-4-4-12, so the input must be exactly 16 bytes.
        var hex = Convert.ToHexString(uuid);
        return $"{hex[0..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..32]}";
    }

    /// <summary>
    /// Derives a deterministic RFC 4122 name-based (version 5) UUID for one Mach-O slice from the
    /// application identity and the executable's content. Identical inputs always yield the
    /// same UUID, so repeated builds of the same app remain bit-identical.
    /// </summary>
    private static byte[] DeriveSliceUuid(
        string bundleIdentifier,
        byte[] executableHash,
        byte[]? bytecodeHash,
        int cpuType,
        int cpuSubType) =>
        DeriveSliceUuid(DerivationDomain, bundleIdentifier, executableHash, bytecodeHash, cpuType, cpuSubType);

    internal static byte[] DeriveSliceUuid(
        string derivationDomain,
        string bundleIdentifier,
        byte[] executableHash,
        byte[]? bytecodeHash,
        int cpuType,
        int cpuSubType)
    {
        using var material = new MemoryStream();
        // Each string field carries a 4-byte big-endian length prefix, so different splits such as
        // "ab"+"c" and "a"+"bc" cannot produce the same material.
        WriteField(material, derivationDomain);
        WriteField(material, bundleIdentifier);
        WriteField(material, "executable-sha256");
        // The digests are written without a prefix because they are always 32 bytes long.
        material.Write(executableHash);
        WriteField(material, "app.objoc-sha256");
        if (bytecodeHash is null)
            WriteField(material, "absent");
        else
            material.Write(bytecodeHash);
        // CPU type and subtype are appended big-endian after the digests, so each slice of a fat
        // binary gets its own UUID from otherwise identical material.
        Span<byte> architecture = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(architecture[..4], cpuType);
        BinaryPrimitives.WriteInt32BigEndian(architecture[4..], cpuSubType);
        material.Write(architecture);

        var uuid = SHA256.HashData(material.ToArray())[..UuidSize];
        // SHA-256 gives 32 bytes and only the first 16 become the UUID. The high nibble of byte 6
        // is forced to 5, so 0x3A becomes 0x5A.
        uuid[6] = (byte)((uuid[6] & 0x0f) | 0x50); // version 5, as required for name-based UUIDs
        // The top two bits of byte 8 are forced to binary 10, so 0xF1 becomes 0xB1. Together with
        // byte 6 this leaves 122 bits from the hash.
        uuid[8] = (byte)((uuid[8] & 0x3f) | 0x80); // RFC 4122 variant
        return uuid;
    }

    private static void WriteField(MemoryStream stream, string value)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)Encoding.UTF8.GetByteCount(value));
        stream.Write(length);
        stream.Write(Encoding.UTF8.GetBytes(value));
    }

    private static byte[] ComputeHash(FileStream stream)
    {
        // The caller has moved the position during parsing, so the stream is rewound to hash the
        // whole file from byte 0.
        stream.Position = 0;
        return SHA256.HashData(stream);
    }

    /// <summary>
    /// The digest of the installed `app.objoc` belongs in the UUID derivation material;
    /// its absence remains an explicit distinct state.
    /// </summary>
    private static byte[]? TryComputeBytecodeHash(string bundlePath)
    {
        // The bytecode is looked up at a fixed path under Contents/Resources. A missing file
        // returns null and is recorded as "absent", not treated as an error.
        var path = Path.Combine(bundlePath, "Contents", "Resources", "app.objoc");
        if (!File.Exists(path))
            return null;
        using var bytecode = File.OpenRead(path);
        return SHA256.HashData(bytecode);
    }

    internal sealed record MachOSlice(long Offset, long Length, int CpuType, int CpuSubType, long UuidOffset);

    /// <summary>
    /// Parses one Mach-O binary, or every slice of a fat binary, and locates the file offset of the
    /// 16 UUID bytes inside each LC_UUID load command.
    /// </summary>
    internal static List<MachOSlice> ParseSlices(FileStream stream, string path)
    {
        if (stream.Length < 4)
            throw Failure(path, "the file is too small to be a Mach-O binary.");

        Span<byte> magicBuffer = stackalloc byte[4];
        stream.Position = 0;
        stream.ReadExactly(magicBuffer);
        // The magic is read big-endian here so the fat magics, which are always stored big-endian,
        // match directly. Any other value is left for ParseThinSlice to check.
        var magic = BinaryPrimitives.ReadUInt32BigEndian(magicBuffer);

        if (magic == FatMagic || magic == FatMagic64)
            return ParseFatSlices(stream, path, isFat64: magic == FatMagic64);

        return [ParseThinSlice(stream, path, offset: 0, length: stream.Length)];
    }

    private static List<MachOSlice> ParseFatSlices(FileStream stream, string path, bool isFat64)
    {
        var archSize = isFat64 ? FatArch64Size : FatArchSize;
        // nfatArch sits right after the 4-byte magic. It is checked against the file length before
        // any arch entry is read.
        var nfatArch = ReadUInt32At(stream, 4, bigEndian: true);
        if (nfatArch == 0)
            throw Failure(path, "the fat binary declares no architectures.");
        if (FatHeaderSize + (long)nfatArch * archSize > stream.Length)
            throw Failure(path, "the fat binary header claims more architectures than the file contains.");

        var slices = new List<MachOSlice>();
        for (var i = 0u; i < nfatArch; i++)
        {
            // For fat arch entry i, this is 8 + i × 20 in a 32-bit fat header or 8 + i × 32 in a
            // 64-bit one.
            var archOffset = FatHeaderSize + i * archSize;
            // struct fat_arch{,_64}: cputype, cpusubtype, offset, size, align
            _ = ReadUInt32At(stream, archOffset, bigEndian: true);
            _ = ReadUInt32At(stream, archOffset + 4, bigEndian: true);

            long sliceOffset;
            long sliceSize;
            if (isFat64)
            {
                sliceOffset = (long)ReadUInt64At(stream, archOffset + 8, bigEndian: true);
                sliceSize   = (long)ReadUInt64At(stream, archOffset + 16, bigEndian: true);
            }
            else
            {
                sliceOffset = ReadUInt32At(stream, archOffset + 8, bigEndian: true);
                sliceSize   = ReadUInt32At(stream, archOffset + 12, bigEndian: true);
            }

            // Comparing the offset against Length minus size avoids overflowing offset plus size
            // for large 64-bit values.
            if (sliceSize <= 0 || sliceOffset < 0 || sliceOffset > stream.Length - sliceSize)
                throw Failure(path, $"the fat binary's architecture {i} extends beyond the file.");

            slices.Add(ParseThinSlice(stream, path, sliceOffset, sliceSize));
        }

        return slices;
    }

    private static MachOSlice ParseThinSlice(FileStream stream, string path, long offset, long length)
    {
        if (length < 4)
            throw Failure(path, $"the architecture at offset {offset} is too small to contain a Mach-O header.");

        // A little-endian read matches MachMagic64 and MachMagic32 for the usual little-endian
        // file. A file stored big-endian reads back as a Cigam value, and swap then makes later
        // fields read big-endian.
        var magic = ReadUInt32At(stream, offset, bigEndian: false);
        var is64Bit = magic switch
        {
            MachMagic64 => true,
            MachCigam64 => true,
            MachMagic32 => false,
            MachCigam32 => false,
            _ => throw Failure(path, $"the file is not a Mach-O binary (unrecognised magic 0x{magic:X8})."),
        };
        var swap = magic == MachCigam64 || magic == MachCigam32;
        var headerSize = is64Bit ? MachHeader64Size : MachHeader32Size;
        if (length < headerSize)
            throw Failure(path, $"the architecture at offset {offset} is too small to contain a Mach-O header.");

        // struct mach_header{,_64}: magic, cputype, cpusubtype, filetype, ncmds, sizeofcmds, flags[, reserved]
        var cpuType = (int)ReadUInt32At(stream, offset + 4, swap);
        var cpuSubType = (int)ReadUInt32At(stream, offset + 8, swap);
        var ncmds = ReadUInt32At(stream, offset + 16, swap);
        var sizeOfCmds = ReadUInt32At(stream, offset + 20, swap);

        if (ncmds == 0 || sizeOfCmds == 0)
            throw Failure(path, "the Mach-O binary declares no load commands.");
        if (headerSize + (long)sizeOfCmds > length)
            throw Failure(path, "the Mach-O load commands extend beyond the binary.");
        // Every load command is at least 8 bytes, so a declared size smaller than ncmds times 8
        // cannot hold the listed commands.
        if (sizeOfCmds < ncmds * MinimumLoadCommandSize)
            throw Failure(path, "the Mach-O load command list is inconsistent with its declared size.");

        // Converting to int is bounded because line 266 has already required sizeOfCmds to fit
        // inside the slice.
        var commands = new byte[(int)sizeOfCmds];
        stream.Position = offset + headerSize;
        stream.ReadExactly(commands);

        long? uuidOffset = null;
        var uuidCount = 0;
        var cursor = 0;
        for (var i = 0u; i < ncmds; i++)
        {
            if (cursor + MinimumLoadCommandSize > commands.Length)
                throw Failure(path, $"the Mach-O load command list is truncated.");

            // struct load_command: cmd, cmdsize
            var cmd = ReadUInt32(commands.AsSpan(), cursor, swap);
            var cmdSize = ReadUInt32(commands.AsSpan(), cursor + 4, swap);
            // A size below 8 would stall or move the cursor backwards. Checking against the buffer
            // length keeps each command inside sizeofcmds.
            if (cmdSize < MinimumLoadCommandSize || cursor + cmdSize > commands.Length)
                throw Failure(path, $"the Mach-O load command at offset {cursor} has an invalid size.");

            if (cmd == UuidLoadCommand)
            {
                if (cmdSize < UuidCommandSize)
                    throw Failure(path, "the LC_UUID load command is too small to contain a UUID.");
                uuidCount++;
                // struct uuid_command: cmd, cmdsize, then uint8_t[16] uuid
                uuidOffset = offset + headerSize + cursor + MinimumLoadCommandSize;
            }

            cursor += (int)cmdSize;
        }

        // The commands must cover sizeofcmds exactly. Trailing bytes after the last command are
        // rejected.
        if (cursor != commands.Length)
            throw Failure(path, "the Mach-O load commands do not fill the declared command size.");
        if (uuidCount == 0)
            throw Failure(path,
                "the Mach-O binary has no LC_UUID load command, so Studio cannot assign an app-specific executable UUID.");
        // Exactly one LC_UUID is required per slice, so each slice maps to one written UUID.
        if (uuidCount > 1)
            throw Failure(path, $"the Mach-O binary has {uuidCount} LC_UUID load commands; expected exactly one.");

        return new MachOSlice(offset, length, cpuType, cpuSubType, uuidOffset!.Value);
    }

    private static uint ReadUInt32At(FileStream stream, long offset, bool bigEndian)
    {
        Span<byte> buffer = stackalloc byte[4];
        stream.Position = offset;
        stream.ReadExactly(buffer);
        return bigEndian
            ? BinaryPrimitives.ReadUInt32BigEndian(buffer)
            : BinaryPrimitives.ReadUInt32LittleEndian(buffer);
    }

    private static ulong ReadUInt64At(FileStream stream, long offset, bool bigEndian)
    {
        Span<byte> buffer = stackalloc byte[8];
        stream.Position = offset;
        stream.ReadExactly(buffer);
        return bigEndian
            ? BinaryPrimitives.ReadUInt64BigEndian(buffer)
            : BinaryPrimitives.ReadUInt64LittleEndian(buffer);
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> buffer, int offset, bool bigEndian) =>
        bigEndian
            ? BinaryPrimitives.ReadUInt32BigEndian(buffer.Slice(offset, 4))
            : BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset, 4));

    private static InvalidOperationException Failure(string path, string reason) =>
        new($"Cannot assign a unique macOS executable UUID to `{path}`: {reason}");
}
