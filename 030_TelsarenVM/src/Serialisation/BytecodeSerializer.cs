/*
 * Writes a compiled TelsarenFunction tree to a binary stream and reads it back. Serialize writes a
 * header (magic bytes, format version, a flags byte whose bit 0 marks debug info, app name,
 * version numbers, bundle identifier and locale list) and then the root function. WriteFunction
 * recurses into function constants, so nested functions are stored inline in the constant pool.
 * Deserialize reads the same fields in the same order and passes the file's format version down
 * through ReadFunction, which skips or rejects data that version predates. Writer and reader must
 * change together, because any reordering misaligns every later read.
 */
using System.IO;
using Telsaren.Compiler;
using Telsaren.Compiler.Emit;

namespace Telsaren.VM.Serialisation;

public static class BytecodeSerializer
{
    /// <summary>
    /// These four bytes start every file, and Deserialize compares them byte by byte.
    /// </summary>
    private static readonly byte[] Magic = "OBJC"u8.ToArray();
    /// <summary>
    /// Serialize always writes this version, so new files carry every version-gated field, and
    /// Deserialize accepts nothing above it.
    /// </summary>
    private const byte FormatVersion = 14;
    // Oldest format Deserialize can still read; files below this are rejected outright.
    private const byte MinimumSupportedFormatVersion = 4;

    /// <summary>
    /// Each constant is stored as a one-byte tag before its payload. These numbers are part of the
    /// file format, so reassigning one makes existing files read as the wrong type.
    /// </summary>
    private const byte TagLong = 0;
    private const byte TagDouble = 1;
    private const byte TagString = 2;
    private const byte TagDateTime = 3;
    private const byte TagFunction = 4;
    private const byte TagColour = 5;
    private const byte TagCurrency = 6;
    private const byte TagDuration = 7;
    private const byte TagDecimal = 8;
    private const byte TagInteger32 = 9;
    private const byte TagUInteger32 = 10;

    /// <summary>
    /// Reads the 64-bit payload of an Integer32 or UInteger32 constant and throws
    /// InvalidDataException when IntegralTypes.Fits rejects it for the named type, so an
    /// out-of-range value stops the load instead of entering the constant pool.
    /// </summary>
    private static Integer32Constant ReadInteger32(BinaryReader reader, bool unsigned)
    {
        var value = reader.ReadInt64();
        if (!IntegralTypes.Fits(value, unsigned ? "UInteger32" : "Integer32"))
            throw new InvalidDataException("Fixed-width integer constant is out of range.");

        return new Integer32Constant(value, unsigned);
    }

    /// <summary>
    /// Reads a list length and rejects a negative value. On a seekable stream it also rejects a
    /// count larger than the bytes left, since every element uses at least one byte: with 10 bytes
    /// remaining, a count of 11 throws before any array is allocated. On a non-seekable stream only
    /// the sign is checked.
    /// </summary>
    private static int ReadCount(BinaryReader reader, string description)
    {
        var count = reader.ReadInt32();
        if (count < 0)
            throw new InvalidDataException($"Invalid .objoc file: negative {description} length.");
        var stream = reader.BaseStream;
        if (stream.CanSeek && count > stream.Length - stream.Position)
            throw new InvalidDataException($"Invalid .objoc file: {description} length exceeds the remaining data.");
        return count;
    }

    /// <summary>
    /// Passing includeDebugInfo false leaves flag bit 0 clear and writes no source map, file table
    /// or local symbols for any function in the tree.
    /// </summary>
    public static void Serialize(BinaryWriter writer, TelsarenFunction function, string appName, int major, int minor, int patch, bool includeDebugInfo, string bundleIdentifier = "", System.Collections.Generic.IReadOnlyList<string>? supportedLocales = null)
    {
        writer.Write(Magic);
        writer.Write(FormatVersion);
        byte flags = 0;
        if (includeDebugInfo) flags |= 0x1;
        writer.Write(flags);
        writer.Write(appName);
        writer.Write(major);
        writer.Write(minor);
        writer.Write(patch);
        // A null bundle identifier is stored as an empty string, so it reads back as empty rather
        // than null.
        writer.Write(bundleIdentifier ?? "");
        WriteStringList(writer, supportedLocales);
        WriteFunction(writer, function, includeDebugInfo);
    }

    /// <summary>
    /// Fields added in later versions get defaults when the file is older. For example, a version 5
    /// file yields its bundle identifier but an empty locale array.
    /// </summary>
    public static (TelsarenFunction Function, string AppName, int Major, int Minor, int Patch, string BundleIdentifier, string[] SupportedLocales) Deserialize(BinaryReader reader)
    {
        var magic = reader.ReadBytes(4);
        // ReadBytes returns fewer than four bytes at end of stream, so the length is checked
        // before indexing.
        if (magic.Length < 4 || magic[0] != Magic[0] || magic[1] != Magic[1] || magic[2] != Magic[2] || magic[3] != Magic[3])
            throw new InvalidDataException("Invalid .objoc file: bad magic number.");
        var version = reader.ReadByte();
        if (version is < MinimumSupportedFormatVersion or > FormatVersion)
            throw new InvalidDataException($"Unsupported .objoc format version: {version}.");
        var flags = reader.ReadByte();
        // Only bit 0 is used, and it also decides whether every nested function carries debug
        // data.
        var includeDebugInfo = (flags & 0x1) != 0;
        var appName = reader.ReadString();
        var major = reader.ReadInt32();
        var minor = reader.ReadInt32();
        var patch = reader.ReadInt32();
        var bundleIdentifier = version >= 5 ? reader.ReadString() : "";
        var supportedLocales = version >= 6 ? ReadStringList(reader) : System.Array.Empty<string>();
        var function = ReadFunction(reader, includeDebugInfo, version);
        return (function, appName, major, minor, patch, bundleIdentifier, supportedLocales);
    }

    /// <summary>
    /// A null list is written as count 0 and a null element as an empty string, so both read back
    /// as empty.
    /// </summary>
    private static void WriteStringList(BinaryWriter writer, System.Collections.Generic.IReadOnlyList<string>? values)
    {
        if (values == null)
        {
            writer.Write(0);
            return;
        }

        writer.Write(values.Count);
        foreach (var value in values)
            writer.Write(value ?? "");
    }

    private static string[] ReadStringList(BinaryReader reader)
    {
        var count = ReadCount(reader, "string list");
        var values = new string[count];
        for (int i = 0; i < count; i++)
            values[i] = reader.ReadString();
        return values;
    }

    /// <summary>
    /// Field order here must match ReadFunction exactly, and nested function constants inherit the
    /// same includeDebugInfo setting.
    /// </summary>
    private static void WriteFunction(BinaryWriter writer, TelsarenFunction function, bool includeDebugInfo)
    {
        writer.Write(function.Name);
        // ReadFunction applies the same fallback to Name, so the stored display name is empty only
        // when Name is.
        writer.Write(string.IsNullOrEmpty(function.DisplayName) ? function.Name : function.DisplayName);
        writer.Write(function.Arity);
        writer.Write(function.MinArity);
        writer.Write(function.HasParamArray ? (byte)1 : (byte)0);
        writer.Write(function.IsAsync ? (byte)1 : (byte)0);
        writer.Write(function.UpvalueCount);
        var hasParameters = function.ParameterNames != null;
        // A presence byte tells a null parameter array from an empty one. Type names and flags are
        // indexed alongside ParameterNames, so they must be at least as long.
        writer.Write(hasParameters ? (byte)1 : (byte)0);
        if (hasParameters)
        {
            writer.Write(function.ParameterNames!.Length);
            for (int i = 0; i < function.ParameterNames.Length; i++)
            {
                writer.Write(function.ParameterNames[i]);
                writer.Write(function.ParameterTypeNames![i]);
                writer.Write(function.ParameterFlags![i]);
            }
        }
        writer.Write(function.ReturnTypeName ?? "");
        var hasGenericTypeParameters = function.GenericTypeParameterNames != null;
        writer.Write(hasGenericTypeParameters ? (byte)1 : (byte)0);
        if (hasGenericTypeParameters)
        {
            writer.Write(function.GenericTypeParameterNames!.Length);
            foreach (var name in function.GenericTypeParameterNames)
                writer.Write(name);
        }

        var chunk = function.Chunk;
        writer.Write(chunk.Code.Count);
        for (int i = 0; i < chunk.Code.Count; i++)
            writer.Write(chunk.Code[i]);

        writer.Write(chunk.Constants.Count);
        // The switch order decides which case an object matches first. A constant type with no
        // case throws rather than writing an unreadable entry.
        foreach (var constant in chunk.Constants)
        {
            switch (constant)
            {
                case long l: writer.Write(TagLong); writer.Write(l); break;
                case double d: writer.Write(TagDouble); writer.Write(d); break;
                case string s: writer.Write(TagString); writer.Write(s); break;
                // Only Ticks are stored, so the DateTimeKind read back is Unspecified.
                case System.DateTime dt: writer.Write(TagDateTime); writer.Write(dt.Ticks); break;
                case ColourConstant colour: writer.Write(TagColour); writer.Write(colour.Argb); break;
                case CurrencyConstant currency: writer.Write(TagCurrency); writer.Write(currency.Raw); break;
                case DurationConstant duration: writer.Write(TagDuration); writer.Write(duration.Ticks); break;
                case Integer32Constant integer32:
                    writer.Write(integer32.IsUnsigned ? TagUInteger32 : TagInteger32);
                    writer.Write(integer32.Value);
                    break;
                case DecimalConstant decimalValue:
                    writer.Write(TagDecimal);
                    foreach (var bit in decimal.GetBits(decimalValue.Value))
                        writer.Write(bit);
                    break;
                case TelsarenFunction f: writer.Write(TagFunction); WriteFunction(writer, f, includeDebugInfo); break;
                default: throw new System.InvalidOperationException($"Unsupported constant pool type: {constant.GetType().Name}");
            }
        }

        if (!includeDebugInfo)
            return;

        // Builds a file table so each location stores a two-byte index instead of repeating the
        // path. Locations in files a, b, a give the table [a, b] and the indices 0, 1, 0, assigned
        // in first-seen order with ordinal comparison.
        var files = new System.Collections.Generic.List<string>();
        var fileIndex = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (var location in chunk.SourceMap)
        {
            if (fileIndex.ContainsKey(location.File)) continue;
            fileIndex[location.File] = files.Count;
            files.Add(location.File);
        }

        writer.Write(files.Count);
        foreach (var file in files)
            writer.Write(file);

        writer.Write(chunk.SourceMap.Count);
        foreach (var location in chunk.SourceMap)
        {
            writer.Write((ushort)fileIndex[location.File]);
            writer.Write(location.Line);
            writer.Write(location.Column);
        }

        writer.Write(chunk.LocalSymbols.Count);
        foreach (var symbol in chunk.LocalSymbols)
        {
            writer.Write(symbol.Name);
            writer.Write(symbol.Slot);
            writer.Write(symbol.ScopeStart);
            writer.Write(symbol.ScopeEnd);
        }
    }

    /// <summary>
    /// Reads one function in WriteFunction's order, using formatVersion to skip absent fields and
    /// reject tags the version predates. Nested function constants recurse with the same version
    /// and debug flag.
    /// </summary>
    private static TelsarenFunction ReadFunction(BinaryReader reader, bool hasDebugInfo, byte formatVersion)
    {
        var name = reader.ReadString();
        // Files before version 7 have no display name field, so the name stands in.
        var displayName = formatVersion >= 7 ? reader.ReadString() : name;
        var arity = reader.ReadInt32();
        var minArity = reader.ReadInt32();
        var hasParamArray = reader.ReadByte() != 0;
        var isAsync = reader.ReadByte() != 0;
        var upvalueCount = reader.ReadInt32();
        var hasParameters = reader.ReadByte() != 0;
        string[]? parameterNames = null;
        string[]? parameterTypeNames = null;
        byte[]? parameterFlags = null;
        if (hasParameters)
        {
            var count = ReadCount(reader, "parameter list");
            parameterNames = new string[count];
            parameterTypeNames = new string[count];
            parameterFlags = new byte[count];
            for (int i = 0; i < count; i++)
            {
                parameterNames[i] = reader.ReadString();
                parameterTypeNames[i] = reader.ReadString();
                parameterFlags[i] = reader.ReadByte();
            }
        }
        var returnTypeName = reader.ReadString();
        string[]? genericTypeParameterNames = null;
        var hasGenericTypeParameters = reader.ReadByte() != 0;
        if (hasGenericTypeParameters)
        {
            var count = ReadCount(reader, "generic type parameter list");
            genericTypeParameterNames = new string[count];
            for (int i = 0; i < count; i++)
                genericTypeParameterNames[i] = reader.ReadString();
        }
        var function = new TelsarenFunction(name, arity)
        {
            MinArity = minArity,
            HasParamArray = hasParamArray,
            IsAsync = isAsync,
            UpvalueCount = upvalueCount,
            ParameterNames = parameterNames,
            ParameterTypeNames = parameterTypeNames,
            ParameterFlags = parameterFlags,
            ReturnTypeName = string.IsNullOrEmpty(returnTypeName) ? null : returnTypeName,
            GenericTypeParameterNames = genericTypeParameterNames,
            DisplayName = string.IsNullOrEmpty(displayName) ? name : displayName
        };
        var chunk = function.Chunk;

        var codeCount = reader.ReadInt32();
        // With debug info, each byte gets a placeholder location that the source map loop below
        // overwrites by index. Without debug info, no locations are recorded.
        var fallbackLocation = SourceLocation.None;
        for (int i = 0; i < codeCount; i++)
        {
            var value = reader.ReadByte();
            if (hasDebugInfo)
                chunk.WriteByte(value, fallbackLocation);
            else
                chunk.WriteByteWithoutSourceLocation(value);
        }

        var constantCount = reader.ReadInt32();
        for (int i = 0; i < constantCount; i++)
        {
            var tag = reader.ReadByte();
            // Version guards send later tags to the unknown-tag error in older files: tag 7 in a
            // version 9 file throws "Unknown constant tag: 7".
            object value = tag switch
            {
                TagLong => reader.ReadInt64(),
                TagDouble => reader.ReadDouble(),
                TagString => reader.ReadString(),
                TagDateTime => new System.DateTime(reader.ReadInt64()),
                TagColour => new ColourConstant(reader.ReadInt64()),
                TagCurrency => new CurrencyConstant(reader.ReadInt64()),
                TagInteger32 when formatVersion >= 13 => ReadInteger32(reader, unsigned: false),
                TagUInteger32 when formatVersion >= 13 => ReadInteger32(reader, unsigned: true),
                TagDuration when formatVersion >= 10 => new DurationConstant(reader.ReadInt64()),
                TagDecimal when formatVersion >= 11 => new DecimalConstant(new decimal(stackalloc int[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() })),
                TagFunction => ReadFunction(reader, hasDebugInfo, formatVersion),
                _ => throw new InvalidDataException($"Unknown constant tag: {tag}")
            };
            chunk.AddConstant(value);
        }

        if (!hasDebugInfo)
            return function;

        var fileCount = ReadCount(reader, "source file list");
        var files = new string[fileCount];
        for (int i = 0; i < fileCount; i++)
            files[i] = reader.ReadString();

        var locationCount = ReadCount(reader, "source map");
        for (int i = 0; i < locationCount; i++)
        {
            var file = reader.ReadUInt16();
            var line = reader.ReadInt32();
            var column = reader.ReadInt32();
            // The index is checked only after all three fields are consumed, against the file
            // table read just above.
            if (file >= files.Length)
                throw new InvalidDataException($"Invalid .objoc file: source file index {file} is out of range.");
            // Only entries matching an existing source map index replace a placeholder. Extra
            // entries are still read so the local symbol data that follows stays aligned.
            if (i < chunk.SourceMap.Count)
                chunk.SourceMap[i] = new SourceLocation(files[file], line, column);
        }

        var localCount = reader.ReadInt32();
        for (int i = 0; i < localCount; i++)
        {
            // Constructor arguments are evaluated left to right before the initializer runs, so
            // the first three values are consumed in write order and ScopeEnd takes the fourth.
            chunk.LocalSymbols.Add(new LocalSymbolInfo(reader.ReadString(), reader.ReadInt32(), reader.ReadInt32())
            {
                ScopeEnd = reader.ReadInt32()
            });
        }

        return function;
    }
}
