using System.Collections.Generic;
using Telsaren;
using Telsaren.AST;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// These four values are registered as properties whose type is ZipCompression itself, so
    /// scripts reach them as members of the type, like enumeration values. The default they
    /// document ("Optimal") is only descriptive text; nothing here selects it.
    /// </summary>
    private static void RegisterZipCompressionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ZipCompression", "Fastest", TypeSymbol.ZipCompression, true, true, "Faster compression that may produce larger archives.", null);
        r.RegisterProperty("ZipCompression", "Optimal", TypeSymbol.ZipCompression, true, true, "Balanced compression and speed. This is the default.", null);
        r.RegisterProperty("ZipCompression", "SmallestSize", TypeSymbol.ZipCompression, true, true, "Compression that prioritises smaller archives.", null);
        r.RegisterProperty("ZipCompression", "NoCompression", TypeSymbol.ZipCompression, true, true, "Stores files in the archive without compression.", null);
    }

    /// <summary>
    /// Each operation is registered twice under the same name. The second form has the same leading
    /// parameters plus a trailing options parameter, so the compiler tells the overloads apart by
    /// argument count. Keep the parameter order identical when adding another overload.
    /// </summary>
    private static void RegisterSevenZipMembers(BuiltInTypeRegistry r)
    {
        // The third flag passed to RegisterMethod is true for every SevenZip method and false for
        // every SevenZipWriter method. Keep new members consistent with the other members of their
        // type.
        r.RegisterMethod("SevenZip", "Create", new List<ParameterDescriptor> { Param("sourceFolder", TypeSymbol.FileSystemItem), Param("destinationFile", TypeSymbol.FileSystemItem) }, TypeSymbol.Void, true, "Creates a 7z archive from the contents of a source folder.");
        r.RegisterMethod("SevenZip", "Create", new List<ParameterDescriptor> { Param("sourceFolder", TypeSymbol.FileSystemItem), Param("destinationFile", TypeSymbol.FileSystemItem), Param("options", TypeSymbol.SevenZipCreateOptions) }, TypeSymbol.Void, true, "Creates a 7z archive from the contents of a source folder using the specified options.");
        r.RegisterMethod("SevenZip", "Extract", new List<ParameterDescriptor> { Param("archiveFile", TypeSymbol.FileSystemItem), Param("destinationFolder", TypeSymbol.FileSystemItem) }, TypeSymbol.Void, true, "Safely extracts a 7z archive to a destination folder.");
        r.RegisterMethod("SevenZip", "Extract", new List<ParameterDescriptor> { Param("archiveFile", TypeSymbol.FileSystemItem), Param("destinationFolder", TypeSymbol.FileSystemItem), Param("options", TypeSymbol.SevenZipExtractOptions) }, TypeSymbol.Void, true, "Safely extracts a 7z archive to a destination folder using the specified options.");
        // The return type is built with ArrayOf around SevenZipEntry, so the SevenZipEntry members
        // registered below are what callers can read from each element.
        r.RegisterMethod("SevenZip", "Entries", new List<ParameterDescriptor> { Param("archiveFile", TypeSymbol.FileSystemItem) }, TypeSymbol.ArrayOf(TypeSymbol.SevenZipEntry), true, "Returns read-only metadata for each entry in a 7z archive without extracting it.");
        r.RegisterMethod("SevenZip", "Entries", new List<ParameterDescriptor> { Param("archiveFile", TypeSymbol.FileSystemItem), Param("options", TypeSymbol.SevenZipReadOptions) }, TypeSymbol.ArrayOf(TypeSymbol.SevenZipEntry), true, "Returns read-only metadata for each entry in a 7z archive using the specified options.");
        r.RegisterMethod("SevenZip", "IsValid", new List<ParameterDescriptor> { Param("archiveFile", TypeSymbol.FileSystemItem) }, TypeSymbol.Boolean, true, "Returns True if the file can be opened as a 7z archive.");
        r.RegisterMethod("SevenZip", "IsValid", new List<ParameterDescriptor> { Param("archiveFile", TypeSymbol.FileSystemItem), Param("options", TypeSymbol.SevenZipReadOptions) }, TypeSymbol.Boolean, true, "Returns True if the file can be opened as a 7z archive using the specified options.");
    }

    /// <summary>
    /// All option properties use the flag pair false, false, unlike the entry and enumeration
    /// members. Copy that pair when adding another option.
    /// </summary>
    private static void RegisterSevenZipCreateOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipCreateOptions", "IncludeBaseFolder", TypeSymbol.Boolean, false, false, "When True, includes the source folder itself as the top-level archive folder.", null);
        r.RegisterProperty("SevenZipCreateOptions", "Overwrite", TypeSymbol.Boolean, false, false, "When True, replaces an existing destination archive.", null);
        r.RegisterProperty("SevenZipCreateOptions", "CompressionMethod", TypeSymbol.SevenZipCompressionMethod, false, false, "The compression method used for archive entries.", null);
        r.RegisterProperty("SevenZipCreateOptions", "CompressHeader", TypeSymbol.Boolean, false, false, "When True, compresses the archive header.", null);
    }

    /// <summary>
    /// Constructors are registered as a method named "Constructor" whose return type is the writer
    /// type itself, alongside ordinary methods.
    /// </summary>
    private static void RegisterSevenZipWriterMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("SevenZipWriter", "Constructor", new List<ParameterDescriptor> { Param("destinationFile", TypeSymbol.FileSystemItem) }, TypeSymbol.SevenZipWriter, false, "Creates a writer that builds a 7z archive entry by entry.");
        r.RegisterMethod("SevenZipWriter", "Constructor", new List<ParameterDescriptor> { Param("destinationFile", TypeSymbol.FileSystemItem), Param("options", TypeSymbol.SevenZipWriterOptions) }, TypeSymbol.SevenZipWriter, false, "Creates a writer that builds a 7z archive entry by entry using the specified options.");
        r.RegisterMethod("SevenZipWriter", "AddFile", new List<ParameterDescriptor> { Param("sourceFile", TypeSymbol.FileSystemItem) }, TypeSymbol.Void, false, "Adds a file to the archive using the file name as the archive path.");
        r.RegisterMethod("SevenZipWriter", "AddFile", new List<ParameterDescriptor> { Param("sourceFile", TypeSymbol.FileSystemItem), Param("archivePath", TypeSymbol.String) }, TypeSymbol.Void, false, "Adds a file to the archive at the specified archive path.");
        r.RegisterMethod("SevenZipWriter", "AddBytes", new List<ParameterDescriptor> { Param("archivePath", TypeSymbol.String), Param("bytes", TypeSymbol.MemoryBlock) }, TypeSymbol.Void, false, "Adds generated bytes to the archive at the specified archive path.");
        // This overload documents UTF-8 as the encoding. The next overload takes an explicit
        // TextEncoding parameter instead.
        r.RegisterMethod("SevenZipWriter", "AddText", new List<ParameterDescriptor> { Param("archivePath", TypeSymbol.String), Param("text", TypeSymbol.String) }, TypeSymbol.Void, false, "Adds UTF-8 text to the archive at the specified archive path.");
        r.RegisterMethod("SevenZipWriter", "AddText", new List<ParameterDescriptor> { Param("archivePath", TypeSymbol.String), Param("text", TypeSymbol.String), Param("encoding", TypeSymbol.TextEncoding) }, TypeSymbol.Void, false, "Adds text to the archive at the specified archive path using the specified encoding.");
        // The three AddFolderContents overloads grow by one trailing parameter each: folder, then
        // archive folder path, then SevenZipFolderOptions.
        r.RegisterMethod("SevenZipWriter", "AddFolderContents", new List<ParameterDescriptor> { Param("sourceFolder", TypeSymbol.FileSystemItem) }, TypeSymbol.Void, false, "Adds all files in a folder to the archive root in deterministic path order.");
        r.RegisterMethod("SevenZipWriter", "AddFolderContents", new List<ParameterDescriptor> { Param("sourceFolder", TypeSymbol.FileSystemItem), Param("archiveFolderPath", TypeSymbol.String) }, TypeSymbol.Void, false, "Adds all files in a folder under the specified archive folder path.");
        r.RegisterMethod("SevenZipWriter", "AddFolderContents", new List<ParameterDescriptor> { Param("sourceFolder", TypeSymbol.FileSystemItem), Param("archiveFolderPath", TypeSymbol.String), Param("options", TypeSymbol.SevenZipFolderOptions) }, TypeSymbol.Void, false, "Adds all files in a folder under the specified archive folder path using the specified options.");
        r.RegisterMethod("SevenZipWriter", "ContainsEntry", new List<ParameterDescriptor> { Param("archivePath", TypeSymbol.String) }, TypeSymbol.Boolean, false, "Returns True if the writer has already added an entry at the specified archive path.");
        // The text promises that Close can be called more than once. Keep it in step with how the
        // writer actually behaves.
        r.RegisterMethod("SevenZipWriter", "Close", new List<ParameterDescriptor>(), TypeSymbol.Void, false, "Finishes the archive and releases the destination file handle. Safe to call more than once.");
    }

    /// <summary>
    /// These three properties repeat Overwrite, CompressionMethod and CompressHeader from
    /// SevenZipCreateOptions with the same types and wording. Writer options have no
    /// IncludeBaseFolder.
    /// </summary>
    private static void RegisterSevenZipWriterOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipWriterOptions", "Overwrite", TypeSymbol.Boolean, false, false, "When True, replaces an existing destination archive.", null);
        r.RegisterProperty("SevenZipWriterOptions", "CompressionMethod", TypeSymbol.SevenZipCompressionMethod, false, false, "The compression method used for archive entries.", null);
        r.RegisterProperty("SevenZipWriterOptions", "CompressHeader", TypeSymbol.Boolean, false, false, "When True, compresses the archive header.", null);
    }

    private static void RegisterSevenZipFolderOptionsMembers(BuiltInTypeRegistry r)
    {
        // The documented rule is that Nothing means no exclusions, so the property type is an
        // array of strings rather than a single path.
        r.RegisterProperty("SevenZipFolderOptions", "ExcludedPaths", TypeSymbol.ArrayOf(TypeSymbol.String), false, false, "Archive paths to skip when adding folder contents. Nothing means no exclusions.", null);
    }

    private static void RegisterSevenZipExtractOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipExtractOptions", "Overwrite", TypeSymbol.Boolean, false, false, "When True, replaces existing files in the destination folder.", null);
        r.RegisterProperty("SevenZipExtractOptions", "CreateDestinationFolder", TypeSymbol.Boolean, false, false, "When True, creates the destination folder if it does not already exist.", null);
        // The documented rule is that an empty string means no password. SevenZipReadOptions
        // repeats this for reading.
        r.RegisterProperty("SevenZipExtractOptions", "Password", TypeSymbol.String, false, false, "The password used when extracting encrypted 7z archives. Empty means no password.", null);
    }

    private static void RegisterSevenZipReadOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipReadOptions", "Password", TypeSymbol.String, false, false, "The password used when reading encrypted 7z archives. Empty means no password.", null);
    }

    /// <summary>
    /// Entry properties use the flag pair true, false, which differs from the option types. Their
    /// descriptions call the entries read-only metadata.
    /// </summary>
    private static void RegisterSevenZipEntryMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipEntry", "Path", TypeSymbol.String, true, false, "The entry path inside the archive, using forward slashes.", null);
        r.RegisterProperty("SevenZipEntry", "Name", TypeSymbol.String, true, false, "The final file or folder name for the entry.", null);
        r.RegisterProperty("SevenZipEntry", "IsFolder", TypeSymbol.Boolean, true, false, "True if the entry represents a folder.", null);
        // The text says the size is given only "when reported by the archive", so it is worded as
        // not always available. UncompressedSize carries no such qualifier.
        r.RegisterProperty("SevenZipEntry", "CompressedSize", TypeSymbol.Integer, true, false, "The compressed size of the entry in bytes when reported by the archive.", null);
        r.RegisterProperty("SevenZipEntry", "UncompressedSize", TypeSymbol.Integer, true, false, "The uncompressed size of the entry in bytes.", null);
        // DateTime.Empty is the documented value when no modification time is stored.
        r.RegisterProperty("SevenZipEntry", "ModifiedAt", TypeSymbol.DateTime, true, false, "The last modification date and time stored for the entry, or DateTime.Empty.", null);
        r.RegisterProperty("SevenZipEntry", "IsEncrypted", TypeSymbol.Boolean, true, false, "True if the entry is encrypted.", null);
        r.RegisterProperty("SevenZipEntry", "IsSolid", TypeSymbol.Boolean, true, false, "True if the entry belongs to a solid compression block.", null);
    }

    /// <summary>
    /// LZMA2 is documented as the default. Like the ZipCompression values, both members are typed
    /// as their own enumeration.
    /// </summary>
    private static void RegisterSevenZipCompressionMethodMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipCompressionMethod", "LZMA", TypeSymbol.SevenZipCompressionMethod, true, true, "Uses LZMA compression.", null);
        r.RegisterProperty("SevenZipCompressionMethod", "LZMA2", TypeSymbol.SevenZipCompressionMethod, true, true, "Uses LZMA2 compression. This is the default.", null);
    }
}
