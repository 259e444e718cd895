/*
 * Declares, for the compiler's built-in type registry, the signatures of the language's zip
 * operations. These are shared methods on Zip for whole-archive work, instance members on
 * ZipWriter for building an archive entry by entry, and properties on the option types and on
 * ZipEntry. Each helper only receives a BuiltInTypeRegistry and issues RegisterMethod or
 * RegisterProperty calls with names, parameter types, return type and description; none of them
 * does any zip work itself. Overloads are repeated registrations of the same type and member name
 * with a longer parameter list. The option and entry type symbols used in the method signatures
 * are the ones whose properties are registered further down.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Catalog metadata for built-in STDLIB operations.
/// </summary>
public static partial class StdLibMetadata
{

    // ---------------------------------------------------------------
    // Zip members
    // ---------------------------------------------------------------

    private static void RegisterZipMembers(BuiltInTypeRegistry r)
    {
        // The two-argument form of Create. isSharedOnly is true here and for every Zip member in
        // this method, so these are called on Zip itself rather than on an instance.
        r.RegisterMethod("Zip", "Create",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem),
            Param("destinationFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Void, isSharedOnly: true,
            description: "Creates a zip archive from the contents of a source folder.");

        // Same name and first two parameters as the previous registration, plus a ZipCreateOptions
        // argument whose properties are registered in RegisterZipCreateOptionsMembers. Changing
        // those properties changes what callers of this overload can set.
        r.RegisterMethod("Zip", "Create",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem),
            Param("destinationFile", TypeSymbol.FileSystemItem),
            Param("options", TypeSymbol.ZipCreateOptions)
        ], TypeSymbol.Void, isSharedOnly: true,
            description: "Creates a zip archive from the contents of a source folder using the specified options.");

        // Extract mirrors Create, with a two-argument form and an options form. Both the archive
        // and the destination are typed FileSystemItem, so the signature alone does not tell a
        // file from a folder.
        r.RegisterMethod("Zip", "Extract",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem),
            Param("destinationFolder", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Void, isSharedOnly: true,
            description: "Safely extracts a zip archive to a destination folder.");

        // Takes ZipExtractOptions, whose Overwrite and CreateDestinationFolder properties are
        // registered in RegisterZipExtractOptionsMembers.
        r.RegisterMethod("Zip", "Extract",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem),
            Param("destinationFolder", TypeSymbol.FileSystemItem),
            Param("options", TypeSymbol.ZipExtractOptions)
        ], TypeSymbol.Void, isSharedOnly: true,
            description: "Safely extracts a zip archive to a destination folder using the specified options.");

        // The return type is built with TypeSymbol.ArrayOf over ZipEntry, so each element exposes
        // the members registered in RegisterZipEntryMembers.
        r.RegisterMethod("Zip", "Entries",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.ArrayOf(TypeSymbol.ZipEntry), isSharedOnly: true,
            description: "Returns read-only metadata for each entry in a zip archive without extracting it.");

        // The only Zip member returning Boolean; the others return Void or an array.
        r.RegisterMethod("Zip", "IsValid",
        [
            Param("archiveFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Boolean, isSharedOnly: true,
            description: "Returns True if the file can be opened as a zip archive.");
    }


    // ---------------------------------------------------------------
    // ZipCreateOptions
    // ---------------------------------------------------------------

    private static void RegisterZipCreateOptionsMembers(BuiltInTypeRegistry r)
    {
        // RegisterProperty takes the owning type name, property name, property type, two flags and
        // a description. All three ZipCreateOptions properties pass false for both flags.
        r.RegisterProperty(
            "ZipCreateOptions",
            "IncludeBaseFolder",
            TypeSymbol.Boolean,
            false,
            false,
            "When True, includes the source folder itself as the top-level archive folder.");

        r.RegisterProperty(
            "ZipCreateOptions",
            "Overwrite",
            TypeSymbol.Boolean,
            false,
            false,
            "When True, replaces an existing destination archive.");

        // Typed with ZipCompression, the same type used by the Compression properties of
        // ZipEntryOptions and ZipFolderOptions, so one set of compression values serves
        // whole-archive creation and per-entry writes.
        r.RegisterProperty(
            "ZipCreateOptions",
            "Compression",
            TypeSymbol.ZipCompression,
            false,
            false,
            "The compression level used for new archive entries.");
    }
    // ---------------------------------------------------------------
    // ZipWriter members
    // ---------------------------------------------------------------

    private static void RegisterZipWriterMembers(BuiltInTypeRegistry r)
    {
        // The constructor is registered as a method named Constructor whose return type is
        // ZipWriter itself. isSharedOnly is false here and for every ZipWriter member in this
        // method.
        r.RegisterMethod("ZipWriter", "Constructor",
        [
            Param("destinationFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.ZipWriter, isSharedOnly: false,
            description: "Creates a writer that builds a zip archive entry by entry.");

        // Overload adding a ZipWriterOptions argument; no properties for that type are registered
        // in this file.
        r.RegisterMethod("ZipWriter", "Constructor",
        [
            Param("destinationFile", TypeSymbol.FileSystemItem),
            Param("options", TypeSymbol.ZipWriterOptions)
        ], TypeSymbol.ZipWriter, isSharedOnly: false,
            description: "Creates a writer that builds a zip archive entry by entry using the specified options.");

        // AddFile is registered in three forms of growing length. This one has no archive path
        // argument, so the entry path is taken from the file name.
        r.RegisterMethod("ZipWriter", "AddFile",
        [
            Param("sourceFile", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds a file to the archive using the file name as the archive path.");

        r.RegisterMethod("ZipWriter", "AddFile",
        [
            Param("sourceFile", TypeSymbol.FileSystemItem),
            Param("archivePath", TypeSymbol.String)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds a file to the archive at the specified archive path.");

        // The longest AddFile form. ZipEntryOptions can only be passed together with an explicit
        // archive path.
        r.RegisterMethod("ZipWriter", "AddFile",
        [
            Param("sourceFile", TypeSymbol.FileSystemItem),
            Param("archivePath", TypeSymbol.String),
            Param("options", TypeSymbol.ZipEntryOptions)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds a file to the archive at the specified archive path using the specified options.");

        // AddBytes puts archivePath first and the content second, unlike AddFile, where the source
        // comes first.
        r.RegisterMethod("ZipWriter", "AddBytes",
        [
            Param("archivePath", TypeSymbol.String),
            Param("bytes", TypeSymbol.MemoryBlock)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds generated bytes to the archive at the specified archive path.");

        r.RegisterMethod("ZipWriter", "AddBytes",
        [
            Param("archivePath", TypeSymbol.String),
            Param("bytes", TypeSymbol.MemoryBlock),
            Param("options", TypeSymbol.ZipEntryOptions)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds generated bytes to the archive at the specified archive path using the specified options.");

        // The shortest AddText form has no encoding parameter. The longer forms add a TextEncoding
        // and then ZipEntryOptions, so per-entry options require an explicit encoding.
        r.RegisterMethod("ZipWriter", "AddText",
        [
            Param("archivePath", TypeSymbol.String),
            Param("text", TypeSymbol.String)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds UTF-8 text to the archive at the specified archive path.");

        r.RegisterMethod("ZipWriter", "AddText",
        [
            Param("archivePath", TypeSymbol.String),
            Param("text", TypeSymbol.String),
            Param("encoding", TypeSymbol.TextEncoding)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds text to the archive at the specified archive path using the specified encoding.");

        // Four parameters, the longest signature in this file. Its order is archivePath, text,
        // encoding, options.
        r.RegisterMethod("ZipWriter", "AddText",
        [
            Param("archivePath", TypeSymbol.String),
            Param("text", TypeSymbol.String),
            Param("encoding", TypeSymbol.TextEncoding),
            Param("options", TypeSymbol.ZipEntryOptions)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds text to the archive at the specified archive path using the specified encoding and options.");

        // AddFolderContents grows the same way as AddFile: folder only, then an archive folder
        // path, then ZipFolderOptions.
        r.RegisterMethod("ZipWriter", "AddFolderContents",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds all files in a folder to the archive root in deterministic path order.");

        r.RegisterMethod("ZipWriter", "AddFolderContents",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem),
            Param("archiveFolderPath", TypeSymbol.String)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds all files in a folder under the specified archive folder path.");

        // ZipFolderOptions carries both compression and exclusions, which are registered in
        // RegisterZipFolderOptionsMembers.
        r.RegisterMethod("ZipWriter", "AddFolderContents",
        [
            Param("sourceFolder", TypeSymbol.FileSystemItem),
            Param("archiveFolderPath", TypeSymbol.String),
            Param("options", TypeSymbol.ZipFolderOptions)
        ], TypeSymbol.Void, isSharedOnly: false,
            description: "Adds all files in a folder under the specified archive folder path using the specified options.");

        // Reports only entries added through this writer, which lets a script test a path before
        // adding to it.
        r.RegisterMethod("ZipWriter", "ContainsEntry",
        [
            Param("archivePath", TypeSymbol.String)
        ], TypeSymbol.Boolean, isSharedOnly: false,
            description: "Returns True if the writer has already added an entry at the specified archive path.");

        // Registered with an empty parameter list and Void return.
        r.RegisterMethod("ZipWriter", "Close",
            [],
            TypeSymbol.Void, isSharedOnly: false,
            description: "Finishes the archive and releases the destination file handle. Safe to call more than once.");
    }

    // ---------------------------------------------------------------
    // ZipEntryOptions
    // ---------------------------------------------------------------

    private static void RegisterZipEntryOptionsMembers(BuiltInTypeRegistry r)
    {
        // ZipEntryOptions registers only this one property, which covers the single entry written
        // by an AddFile, AddBytes or AddText overload.
        r.RegisterProperty("ZipEntryOptions", "Compression",
            TypeSymbol.ZipCompression, false, false,
            "The compression level used for this archive entry.");
    }

    // ---------------------------------------------------------------
    // ZipFolderOptions
    // ---------------------------------------------------------------

    private static void RegisterZipFolderOptionsMembers(BuiltInTypeRegistry r)
    {
        // Same ZipCompression type as ZipEntryOptions.Compression, but it applies to every entry
        // imported from the folder.
        r.RegisterProperty("ZipFolderOptions", "Compression",
            TypeSymbol.ZipCompression, false, false,
            "The compression level used for imported folder entries.");
        // Typed as an array of String through ArrayOf. Its entries are matched as archive paths
        // rather than source file paths.
        r.RegisterProperty("ZipFolderOptions", "ExcludedPaths",
            TypeSymbol.ArrayOf(TypeSymbol.String), false, false,
            "Archive paths to skip when adding folder contents. Nothing means no exclusions.");
    }

    // ---------------------------------------------------------------
    // ZipExtractOptions
    // ---------------------------------------------------------------

    private static void RegisterZipExtractOptionsMembers(BuiltInTypeRegistry r)
    {
        // Both ZipExtractOptions properties are Boolean with both flags false, like the
        // ZipCreateOptions properties.
        r.RegisterProperty(
            "ZipExtractOptions",
            "Overwrite",
            TypeSymbol.Boolean,
            false,
            false,
            "When True, replaces existing files in the destination folder.");

        // Controls whether a missing destination folder is created during extraction.
        r.RegisterProperty(
            "ZipExtractOptions",
            "CreateDestinationFolder",
            TypeSymbol.Boolean,
            false,
            false,
            "When True, creates the destination folder if it does not already exist.");
    }

    // ---------------------------------------------------------------
    // ZipEntry
    // ---------------------------------------------------------------

    private static void RegisterZipEntryMembers(BuiltInTypeRegistry r)
    {
        // Every ZipEntry property passes true as the first flag, and they are the only properties
        // in this file that do.
        r.RegisterProperty(
            "ZipEntry",
            "Path",
            TypeSymbol.String,
            true,
            false,
            "The entry path inside the archive, using forward slashes.");

        r.RegisterProperty(
            "ZipEntry",
            "Name",
            TypeSymbol.String,
            true,
            false,
            "The final file or folder name for the entry.");

        // Lets callers tell folder entries from file entries in the array returned by Zip.Entries.
        r.RegisterProperty(
            "ZipEntry",
            "IsFolder",
            TypeSymbol.Boolean,
            true,
            false,
            "True if the entry represents a folder.");

        // Sizes are exposed as Integer. CompressedSize and UncompressedSize can differ for the
        // same entry depending on the compression used.
        r.RegisterProperty(
            "ZipEntry",
            "CompressedSize",
            TypeSymbol.Integer,
            true,
            false,
            "The compressed size of the entry in bytes.");

        r.RegisterProperty(
            "ZipEntry",
            "UncompressedSize",
            TypeSymbol.Integer,
            true,
            false,
            "The uncompressed size of the entry in bytes.");

        // The only DateTime-typed member in this file.
        r.RegisterProperty(
            "ZipEntry",
            "ModifiedAt",
            TypeSymbol.DateTime,
            true,
            false,
            "The last modification date and time stored for the entry.");
    }
}
