/*
 * Builds and checks a binary envelope that packs a compiled Telsaren function tree with a manifest
 * of pages and their client controls. Create validates the pages, serializes the function through
 * BytecodeSerializer, then writes a header, the GUID-sorted manifest, the payload length, its
 * SHA-256 and the payload itself. Verify reads the same fields in the same order and rejects
 * out-of-range counts, lengths or flags, bad identifiers, duplicate IDs, trailing bytes and hash
 * mismatches before it deserializes the payload and walks every reachable function. Both methods
 * share the magic, version, flag bit, the fixed value 8 and the catalogue fingerprint, so a layout
 * change in one must be mirrored in the other.
 */
using Telsaren.VM;
using Telsaren.VM.Serialisation;
using System.Security.Cryptography;
using System.Text;

namespace Telsaren.WebCanvas.Client;

public static class WebCanvasClientImage
{
    /// <summary>
    /// The u8 literal gives the UTF-8 bytes of the magic, and each call returns a span over static
    /// data. Verify compares the first Magic.Length bytes of an image against it.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "OWCI"u8;
    /// <summary>
    /// Verify rejects every version byte except this one.
    /// </summary>
    private const byte FormatVersion = 4;
    /// <summary>
    /// This is the only flag bit Verify accepts; any other set bit rejects the image.
    /// </summary>
    private const byte DebugFlag = 0b001;
    /// <summary>
    /// One length serves both the payload hash and the catalogue fingerprint that Verify reads
    /// back.
    /// </summary>
    private const int Sha256Length = 32;

    /// <summary>
    /// Serializes the client bytecode and exact Web Canvas page/Canvas identities.
    /// </summary>
    public static byte[] Create(TelsarenFunction function,
        IReadOnlyList<WebCanvasClientPageEntry> pages, bool includeDebugInfo)
    {
        ArgumentNullException.ThrowIfNull(function);
        ArgumentNullException.ThrowIfNull(pages);
        // The 1 through 128 range matches Verify's page-count check and keeps the checked ushort
        // casts below from overflowing.
        if (pages.Count < 1 || pages.Count > 128)
        {
            throw new ArgumentException(
                "A Web Canvas image must contain " +
                $"1 through 128 pages.", nameof(pages));
        }
        // Sorting by SourceId fixes the page order in the image regardless of the caller's list
        // order.
        var orderedPages = pages.OrderBy(page => page.SourceId).ToArray();
        if (orderedPages.Any(page => page.SourceId == Guid.Empty) ||
            orderedPages.Select(page => page.SourceId).Distinct().Count() !=
                orderedPages.Length)
        {
            throw new ArgumentException(
                "Web Canvas page source IDs must be non-empty and unique.",
                nameof(pages));
        }
        foreach (var page in orderedPages)
        {
            // Create and Verify share ValidateIdentifier, so any name written here passes Verify's
            // identifier check.
            ValidateIdentifier(
                page.EntryPoint, "page entry point");
            if (page.Canvases.Count < 1 || page.Canvases.Count > 128)
            {
                throw new ArgumentException(
                    "Each Web Canvas page must contain " +
                    "1 through 128 canvases.", nameof(pages));
            }
            if (page.Canvases.Any(canvas => canvas.Id == Guid.Empty) ||
                page.Canvases.Select(canvas => canvas.Id).Distinct().Count() !=
                    page.Canvases.Count)
            {
                throw new ArgumentException(
                    "Canvas IDs must be non-empty and unique " +
                    "within a page.", nameof(pages));
            }
            foreach (var canvas in page.Canvases)
            {
                ValidateIdentifier(
                    canvas.Name, "client control name");
                // Only these two types exist, and each is stored as a single marker byte.
                if (canvas.Type is not ("Canvas" or "ListBox"))
                {
                    throw new ArgumentException(
                        "Unknown client control type.",
                        nameof(pages));
                }
            }
        }
        byte[] bytecode;
        using (var bytecodeStream = new MemoryStream())
        using (var writer = new BinaryWriter(bytecodeStream, Encoding.UTF8, leaveOpen: true))
        {
            // The payload goes into its own buffer first so that its length and hash are known
            // before the envelope is written.
            BytecodeSerializer.Serialize(writer, function, "Web Canvas Client", 1, 0, 0,
                includeDebugInfo, "dev.telsaren.web-canvas-client", []);
            bytecode = bytecodeStream.ToArray();
        }
        // This cap covers the bytecode alone; the check after the envelope is built also counts
        // the manifest overhead.
        if (bytecode.Length > 4 * 1024 * 1024)
            throw new InvalidOperationException("The client bytecode image exceeds the 4 MiB limit.");
        using var result = new MemoryStream();
        using var output = new BinaryWriter(result, Encoding.UTF8, leaveOpen: true);
        // With a 32-byte fingerprint, as Verify requires, the header is 4+1+1+4+32+2 = 44 bytes.
        // For example, one page with entry "Main" and one canvas "Box" adds 16+2+4+2 = 24 and
        // 16+2+3+1 = 22 bytes, and the trailer adds 4+32, giving 126 bytes plus the bytecode.
        output.Write(Magic);
        output.Write(FormatVersion);
        output.Write(unchecked((byte)(includeDebugInfo ? DebugFlag : 0)));
        // BinaryWriter writes this Int32 as four little-endian bytes, and Verify requires exactly
        // 8 here.
        output.Write(8);
        output.Write(WebCanvasClientCatalog.Fingerprint.Span);
        output.Write(checked((ushort)orderedPages.Length));
        foreach (var page in orderedPages)
        {
            // Guid.ToByteArray yields 16 bytes, which Verify turns back into the same value with
            // new Guid(byte[]).
            output.Write(page.SourceId.ToByteArray());
            var entryBytes = Encoding.UTF8.GetBytes(page.EntryPoint);
            // The prefix counts UTF-8 bytes, not characters, so a two-byte letter such as "é" adds
            // 2.
            output.Write(checked((ushort)entryBytes.Length));
            output.Write(entryBytes);
            output.Write(checked((ushort)page.Canvases.Count));
            // Canvases are written in Id order within each page, and Verify keeps whatever order
            // it reads.
            foreach (var canvas in page.Canvases.OrderBy(canvas => canvas.Id))
            {
                output.Write(canvas.Id.ToByteArray());
                var canvasNameBytes = Encoding.UTF8.GetBytes(canvas.Name);
                output.Write(checked((ushort)canvasNameBytes.Length));
                output.Write(canvasNameBytes);
                // The marker is 1 for ListBox and 0 for Canvas, matching Verify's mapping.
                output.Write(unchecked((byte)(canvas.Type == "ListBox" ? 1 : 0)));
            }
        }
        output.Write(bytecode.Length);
        // The hash comes before the payload, so a reader has both in hand before hashing.
        output.Write(SHA256.HashData(bytecode));
        output.Write(bytecode);
        // The limit equals Verify's first size check, so every image returned here passes that
        // check.
        if (result.Length > 4 * 1024 * 1024)
            throw new InvalidOperationException("The client image envelope exceeds the 4 MiB limit.");
        return result.ToArray();
    }

    public static VerifiedWebCanvasClientImage Verify(ReadOnlySpan<byte> image, bool allowDebugInfo)
    {
        // An empty image or one over 4 MiB fails before any parsing starts.
        if (image.Length <= 0 || image.Length > 4 * 1024 * 1024)
            throw new InvalidDataException("The client image size is invalid.");
        // MemoryStream needs an array, so the span is copied once and every read works on that
        // copy.
        using var source = new MemoryStream(image.ToArray(), writable: false);
        using var reader = new BinaryReader(source, Encoding.UTF8, leaveOpen: false);
        // ReadBytes returns fewer bytes on a short image, which then fails SequenceEqual rather
        // than throwing.
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Invalid Web Canvas client image magic.");
        if (reader.ReadByte() != FormatVersion)
            throw new InvalidDataException("Unsupported Web Canvas client image version.");
        var flags = reader.ReadByte();
        // For example, flags 0b011 masked with ~0b001 leave 0b010, so the image is rejected.
        if ((flags & ~DebugFlag) != 0)
            throw new InvalidDataException("Unknown Web Canvas client image flags.");
        var hasDebugInfo = (flags & DebugFlag) != 0;
        if (hasDebugInfo && !allowDebugInfo)
            throw new InvalidDataException("Debug client metadata is not permitted in this artefact.");
        if (reader.ReadInt32() != 8)
            throw new InvalidDataException("The Web Canvas client catalogue version does not match.");
        // An image that ends early yields a short array, which the explicit length test catches.
        var expectedFingerprint = reader.ReadBytes(Sha256Length);
        if (expectedFingerprint.Length != Sha256Length ||
            !CryptographicOperations.FixedTimeEquals(
                expectedFingerprint, WebCanvasClientCatalog.Fingerprint.Span))
        {
            throw new InvalidDataException("The Web Canvas client catalogue fingerprint does not match.");
        }
        // ReadUInt16 throws EndOfStreamException if the image ends here, and likewise for the
        // other fixed-size reads.
        var pageCount = reader.ReadUInt16();
        if (pageCount is < 1 or > 128)
            throw new InvalidDataException("The Web Canvas page count is invalid.");
        var pages = new List<WebCanvasClientPageEntry>(pageCount);
        // HashSet.Add returns false for a repeated GUID, which is how duplicates are found. Page
        // order itself is not checked.
        var sourceIds = new HashSet<Guid>();
        for (var p = 0; p < pageCount; p++)
        {
            var sourceBytes = reader.ReadBytes(16);
            if (sourceBytes.Length != 16) throw new EndOfStreamException();
            var sourceId = new Guid(sourceBytes);
            if (sourceId == Guid.Empty || !sourceIds.Add(sourceId))
                throw new InvalidDataException("The Web Canvas page manifest contains an empty or duplicate source ID.");
            var entryLength = reader.ReadUInt16();
            // 128 matches the UTF-8 byte limit in ValidateIdentifier.
            if (entryLength is 0 or > 128)
                throw new InvalidDataException("A Web Canvas entry point is invalid.");
            var entryBytes = reader.ReadBytes(entryLength);
            if (entryBytes.Length != entryLength) throw new EndOfStreamException();
            // throwOnInvalidBytes makes malformed UTF-8 throw instead of decoding to replacement
            // characters.
            var entryPoint = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                throwOnInvalidBytes: true).GetString(entryBytes);
            // Identifier failures here surface as ArgumentException, not InvalidDataException.
            ValidateIdentifier(entryPoint, "page entry point");
            var canvasCount = reader.ReadUInt16();
            if (canvasCount is < 1 or > 128)
                throw new InvalidDataException("The Web Canvas control count is invalid.");
            var canvases = new List<WebCanvasClientControlEntry>(canvasCount);
            // The set is rebuilt for each page, so one Canvas ID may appear on different pages.
            var canvasIds = new HashSet<Guid>();
            for (var v = 0; v < canvasCount; v++)
            {
                var idBytes = reader.ReadBytes(16);
                if (idBytes.Length != 16) throw new EndOfStreamException();
                var id = new Guid(idBytes);
                if (id == Guid.Empty || !canvasIds.Add(id))
                    throw new InvalidDataException("A Web Canvas page contains an empty or duplicate Canvas ID.");
                var nameLength = reader.ReadUInt16();
                if (nameLength is 0 or > 128)
                    throw new InvalidDataException("A Web Canvas control name is invalid.");
                var nameBytes = reader.ReadBytes(nameLength);
                if (nameBytes.Length != nameLength) throw new EndOfStreamException();
                var name = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                    throwOnInvalidBytes: true).GetString(nameBytes);
                ValidateIdentifier(name, "Canvas name");
                var marker = reader.ReadByte();
                // Only markers 0 and 1 exist; any larger value is rejected.
                if (marker > 1)
                    throw new InvalidDataException("Unknown client control type.");
                canvases.Add(new WebCanvasClientControlEntry(id, name, marker == 1
                    ? "ListBox" : "Canvas"));
            }
            pages.Add(new WebCanvasClientPageEntry(sourceId, entryPoint, canvases));
        }
        var payloadLength = reader.ReadInt32();
        // This bound stops the following ReadBytes from allocating for an absurd length.
        if (payloadLength <= 0 || payloadLength > 4 * 1024 * 1024)
            throw new InvalidDataException("The Web Canvas client payload size is invalid.");
        var hash = reader.ReadBytes(Sha256Length);
        // If the image ends early, ReadBytes returns what remains, and the length comparison below
        // reports it.
        var bytecode = reader.ReadBytes(payloadLength);
        if (hash.Length != Sha256Length || bytecode.Length != payloadLength)
            throw new EndOfStreamException();
        // Any bytes after the payload mean the manifest or length fields disagree with the image
        // size.
        if (source.Position != source.Length)
            throw new InvalidDataException("The Web Canvas client image contains trailing data.");
        // The hash is checked before deserialization, so the deserializer sees only payloads that
        // match the stored digest.
        if (!CryptographicOperations.FixedTimeEquals(hash, SHA256.HashData(bytecode)))
            throw new InvalidDataException("The Web Canvas client payload hash does not match.");
        // The low bit of payload byte 5 must agree with the envelope's debug flag, and a payload
        // shorter than 6 bytes fails outright.
        if (bytecode.Length < 6 || ((bytecode[5] & 1) != 0) != hasDebugInfo)
            throw new InvalidDataException("The client image debug flags do not match its bytecode payload.");
        TelsarenFunction rootFunction;
        using (var bytecodeStream = new MemoryStream(bytecode, writable: false))
        using (var bytecodeReader = new BinaryReader(bytecodeStream, Encoding.UTF8))
        {
            rootFunction = BytecodeSerializer.Deserialize(bytecodeReader).Function;
            // Deserialize may stop early, so leftover payload bytes are rejected here.
            if (bytecodeStream.Position != bytecodeStream.Length)
                throw new InvalidDataException("The bytecode payload contains trailing data.");
        }

        VerifyFunctionTree(rootFunction);
        // The result carries the lowercase hex SHA-256 of the whole image and its length, not just
        // the payload's.
        return new VerifiedWebCanvasClientImage(rootFunction, pages, hasDebugInfo,
            Convert.ToHexStringLower(SHA256.HashData(image)), image.Length);
    }

    /// <summary>
    /// Walks the function tree depth-first with an explicit stack, following TelsarenFunction
    /// constants, and checks arity, upvalue count, constants and a running instruction total.
    /// </summary>
    private static void VerifyFunctionTree(TelsarenFunction root)
    {
        var pending = new Stack<TelsarenFunction>();
        // Reference equality makes shared or cyclic function constants count and expand only once,
        // which also ends the loop on cycles.
        var visited = new HashSet<TelsarenFunction>(ReferenceEqualityComparer.Instance);
        pending.Push(root);
        long instructionTotal = 0;
        while (pending.Count > 0)
        {
            var function = pending.Pop();
            if (!visited.Add(function)) continue;
            if (function.Arity is < 0 or > 255 || function.UpvalueCount is < 0 or > 255)
                throw new InvalidDataException("The client bytecode contains invalid function metadata.");
            // The total is a long and covers all distinct functions, so many small functions
            // cannot get past the 4 Mi-entry limit either.
            instructionTotal += function.Chunk.Code.Count;
            if (instructionTotal > 4 * 1024 * 1024)
                throw new InvalidDataException("The client bytecode instruction data exceeds its limit.");
            foreach (var constant in function.Chunk.Constants)
            {
                // NaN and both infinities fail double.IsFinite.
                if (constant is double n && !double.IsFinite(n))
                    throw new InvalidDataException("The client bytecode contains a non-finite numeric constant.");
                // Strings are limited by their UTF-8 byte count, not their character count.
                if (constant is string s && Encoding.UTF8.GetByteCount(s) > ushort.MaxValue)
                    throw new InvalidDataException("The client bytecode contains an oversized String constant.");
                if (constant is TelsarenFunction child) pending.Push(child);
            }
        }
    }

    /// <summary>
    /// Requires a non-blank value of at most 128 UTF-8 bytes that starts with a letter or
    /// underscore and continues with letters, digits or underscores.
    /// </summary>
    private static void ValidateIdentifier(string value, string description)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"A {description} is required.", nameof(value));
        var byteCount = Encoding.UTF8.GetByteCount(value);
        if (byteCount is 0 or > 128)
            throw new ArgumentException($"The {description} is too long.", nameof(value));
        // For example, "_a1" passes and "1a" fails. Checks run per UTF-16 char, so characters made
        // of surrogate pairs fail, because char.IsLetter is false for a surrogate.
        if (!IsIdentifierStart(value[0]) ||
            value.Skip(1).Any(character => !IsIdentifierPart(character)))
        {
            throw new ArgumentException(
                $"The {description} must be an Telsaren identifier.",
                nameof(value));
        }
    }

    private static bool IsIdentifierStart(char character)
        => character == '_' || char.IsLetter(character);

    private static bool IsIdentifierPart(char character)
        => character == '_' || char.IsLetterOrDigit(character);
}
