/*
 * Fills a BuiltInTypeRegistry with the member signatures the compiler knows for the zip and 7z
 * library types. Each helper takes the registry it fills, keeps no state of its own, and only
 * calls RegisterProperty or RegisterMethod with a type name string, a member name, parameters
 * built with Param, a TypeSymbol result and documentation text. Overloads are made by registering
 * the same member name again with a longer parameter list. The compression types get static
 * read-only properties of their own type, SevenZip gets static operations, SevenZipWriter gets a
 * constructor and instance methods, and each options type gets plain properties.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers built-in type metadata for the compiler's BuiltInTypeRegistry.
/// </summary>
public static partial class StdLibMetadata
{
    // ─── ZipCompression ──────────────────────────────────────────────────

    private static void RegisterZipCompressionMembers(BuiltInTypeRegistry r)
    {
        // Each ZipCompression value is a static, read-only property whose type is ZipCompression
        // itself, which makes the four values behave as named constants of that type.
        r.RegisterProperty("ZipCompression", "Fastest", TypeSymbol.ZipCompression, isStatic: true, isReadOnly: true,
            documentation: "Faster compression that may produce larger archives.");
        r.RegisterProperty("ZipCompression", "Optimal", TypeSymbol.ZipCompression, isStatic: true, isReadOnly: true,
            documentation: "Balanced compression and speed. This is the default.");
        r.RegisterProperty("ZipCompression", "SmallestSize", TypeSymbol.ZipCompression, isStatic: true, isReadOnly: true,
            documentation: "Compression that prioritises smaller archives.");
        r.RegisterProperty("ZipCompression", "NoCompression", TypeSymbol.ZipCompression, isStatic: true, isReadOnly: true,
            documentation: "Stores files in the archive without compression.");
    }

    // ─── SevenZip ────────────────────────────────────────────────────────

    private static void RegisterSevenZipMembers(BuiltInTypeRegistry r)
    {
        // Create, Extract, Entries and IsValid each come as a pair that differs only by a trailing
        // options parameter. The string after isStatic: true is passed positionally, so it binds
        // to whichever RegisterMethod parameter follows isStatic.
        r.RegisterMethod("SevenZip", "Create",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem),
            Param("destinationFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Void, isStatic: true,
            "Creates a 7z archive from the contents of a source folder.");

        r.RegisterMethod("SevenZip", "Create",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem),
            Param("destinationFile", TypeSymbol.FileSystemItem),
            Param("options", TypeSymbol.SevenZipCreateOptions)
        ], TypeSymbol.Void, isStatic: true,
            "Creates a 7z archive from the contents of a source folder using the specified options.");

        // Extract takes the archive file first and the destination folder second, which is the
        // reverse of Create's order, where the folder comes first.
        r.RegisterMethod("SevenZip", "Extract",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem),
            Param("destinationFolder", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Void, isStatic: true,
            "Safely extracts a 7z archive to a destination folder.");

        // This overload takes SevenZipExtractOptions, a different type from the
        // SevenZipReadOptions taken by Entries and IsValid.
        r.RegisterMethod("SevenZip", "Extract",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem),
            Param("destinationFolder", TypeSymbol.FileSystemItem),
            Param("options", TypeSymbol.SevenZipExtractOptions)
        ], TypeSymbol.Void, isStatic: true,
            "Safely extracts a 7z archive to a destination folder using the specified options.");

        // The result type is built with TypeSymbol.ArrayOf, so a call yields an array of
        // SevenZipEntry values and not a single entry.
        r.RegisterMethod("SevenZip", "Entries",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.ArrayOf(TypeSymbol.SevenZipEntry), isStatic: true,
            "Returns read-only metadata for each entry in a 7z archive without extracting it.");

        r.RegisterMethod("SevenZip", "Entries",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem),
            Param("options", TypeSymbol.SevenZipReadOptions)
        ], TypeSymbol.ArrayOf(TypeSymbol.SevenZipEntry), isStatic: true,
            "Returns read-only metadata for each entry in a 7z archive using the specified options.");

        // IsValid returns Boolean, unlike the other SevenZip operations, which return Void or an
        // array.
        r.RegisterMethod("SevenZip", "IsValid",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Boolean, isStatic: true,
            "Returns True if the file can be opened as a 7z archive.");

        r.RegisterMethod("SevenZip", "IsValid",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem),
            Param("options", TypeSymbol.SevenZipReadOptions)
        ], TypeSymbol.Boolean, isStatic: true,
            "Returns True if the file can be opened as a 7z archive using the specified options.");
    }
    /// <summary>
    /// None of the writer members pass isStatic, unlike the SevenZip operations above, and their
    /// documentation is passed by name instead of by position.
    /// </summary>
    private static void RegisterSevenZipWriterMembers(BuiltInTypeRegistry r)
    {
        // The constructor is registered as a method named Constructor whose return type is
        // SevenZipWriter. Its two overloads differ only by a SevenZipWriterOptions argument.
        r.RegisterMethod("SevenZipWriter", "Constructor",
        [
            Param("destinationFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.SevenZipWriter,
            documentation: "Creates a writer that builds a 7z archive entry by entry.");

        r.RegisterMethod("SevenZipWriter", "Constructor",
        [
            Param("destinationFile", TypeSymbol.FileSystemItem),
            Param("options", TypeSymbol.SevenZipWriterOptions)
        ], TypeSymbol.SevenZipWriter,
            documentation: "Creates a writer that builds a 7z archive entry by entry using the specified options.");

        r.RegisterMethod("SevenZipWriter", "AddFile",
        [
            Param("sourceFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Void,
            documentation: "Adds a file to the archive using the file name as the archive path.");

        // archivePath is a String rather than a FileSystemItem, because it names a location inside
        // the archive and not a file on disk.
        r.RegisterMethod("SevenZipWriter", "AddFile",
        [
            Param("sourceFile", TypeSymbol.FileSystemItem),
            Param("archivePath", TypeSymbol.String)
        ], TypeSymbol.Void,
            documentation: "Adds a file to the archive at the specified archive path.");

        // AddBytes takes the archive path first and the payload second, which is the reverse of
        // AddFile's order. The payload is a MemoryBlock.
        r.RegisterMethod("SevenZipWriter", "AddBytes",
        [
            Param("archivePath", TypeSymbol.String),
            Param("bytes", TypeSymbol.MemoryBlock)
        ], TypeSymbol.Void,
            documentation: "Adds generated bytes to the archive at the specified archive path.");

        r.RegisterMethod("SevenZipWriter", "AddText",
        [
            Param("archivePath", TypeSymbol.String),
            Param("text", TypeSymbol.String)
        ], TypeSymbol.Void,
            documentation: "Adds UTF-8 text to the archive at the specified archive path.");

        // The only difference from the two-parameter AddText overload is the trailing TextEncoding
        // parameter.
        r.RegisterMethod("SevenZipWriter", "AddText",
        [
            Param("archivePath", TypeSymbol.String),
            Param("text", TypeSymbol.String),
            Param("encoding", TypeSymbol.TextEncoding)
        ], TypeSymbol.Void,
            documentation: "Adds text to the archive at the specified archive path using the specified encoding.");

        // The three AddFolderContents overloads each add one parameter to the one before: the
        // source folder, then an archive folder path, then SevenZipFolderOptions.
        r.RegisterMethod("SevenZipWriter", "AddFolderContents",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Void,
            documentation: "Adds all files in a folder to the archive root in deterministic path order.");

        r.RegisterMethod("SevenZipWriter", "AddFolderContents",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem),
            Param("archiveFolderPath", TypeSymbol.String)
        ], TypeSymbol.Void,
            documentation: "Adds all files in a folder under the specified archive folder path.");

        r.RegisterMethod("SevenZipWriter", "AddFolderContents",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem),
            Param("archiveFolderPath", TypeSymbol.String),
            Param("options", TypeSymbol.SevenZipFolderOptions)
        ], TypeSymbol.Void,
            documentation: "Adds all files in a folder under the specified archive folder path using the specified options.");

        // ContainsEntry takes only an archive path and returns Boolean, so a path can be tested
        // before anything is added there.
        r.RegisterMethod("SevenZipWriter", "ContainsEntry",
        [
            Param("archivePath", TypeSymbol.String)
        ], TypeSymbol.Boolean,
            documentation: "Returns True if the writer has already added an entry at the specified archive path.");

        // Close has an empty parameter list, written as the collection expression [].
        r.RegisterMethod("SevenZipWriter", "Close", [], TypeSymbol.Void,
            documentation: "Finishes the archive and releases the destination file handle. Safe to call more than once.");
    }
    /// <summary>
    /// The options properties pass neither isStatic nor isReadOnly, unlike the compression values,
    /// which pass both as true.
    /// </summary>
    private static void RegisterSevenZipFolderOptionsMembers(BuiltInTypeRegistry r)
    {
        // ExcludedPaths is typed as an array of String holding archive paths, not FileSystemItem
        // values.
        r.RegisterProperty("SevenZipFolderOptions", "ExcludedPaths", TypeSymbol.ArrayOf(TypeSymbol.String),
            documentation: "Archive paths to skip when adding folder contents. Nothing means no exclusions.");
    }
    private static void RegisterSevenZipExtractOptionsMembers(BuiltInTypeRegistry r)
    {
        // The extract options hold two Boolean flags and a String Password, three properties in
        // all.
        r.RegisterProperty("SevenZipExtractOptions", "Overwrite", TypeSymbol.Boolean,
            documentation: "When True, replaces existing files in the destination folder.");
        r.RegisterProperty("SevenZipExtractOptions", "CreateDestinationFolder", TypeSymbol.Boolean,
            documentation: "When True, creates the destination folder if it does not already exist.");
        r.RegisterProperty("SevenZipExtractOptions", "Password", TypeSymbol.String,
            documentation: "The password used when extracting encrypted 7z archives. Empty means no password.");
    }
    private static void RegisterSevenZipReadOptionsMembers(BuiltInTypeRegistry r)
    {
        // Password is the only property SevenZipReadOptions gets, and it is the options type used
        // by both Entries and IsValid.
        r.RegisterProperty("SevenZipReadOptions", "Password", TypeSymbol.String,
            documentation: "The password used when reading encrypted 7z archives. Empty means no password.");
    }

    private static void RegisterSevenZipCompressionMethodMembers(BuiltInTypeRegistry r)
    {
        // The two SevenZipCompressionMethod values follow the same static, read-only pattern as
        // ZipCompression, typed as SevenZipCompressionMethod itself.
        r.RegisterProperty("SevenZipCompressionMethod", "LZMA", TypeSymbol.SevenZipCompressionMethod, isStatic: true, isReadOnly: true,
            documentation: "Uses LZMA compression.");
        r.RegisterProperty("SevenZipCompressionMethod", "LZMA2", TypeSymbol.SevenZipCompressionMethod, isStatic: true, isReadOnly: true,
            documentation: "Uses LZMA2 compression. This is the default.");
    }
}
