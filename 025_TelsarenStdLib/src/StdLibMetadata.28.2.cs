using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// The description strings only document the constants for the compiler; the actual values are
    /// supplied wherever EndOfLine is implemented, so a wording change here alters nothing at run
    /// time.
    /// </summary>
    private static void RegisterEndOfLineMembers(BuiltInTypeRegistry r)
    {
        // Each constant is registered as static and read-only, so scripts read it as
        // EndOfLine.Windows and cannot assign to it.
        r.RegisterProperty("EndOfLine", "Windows", TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "Windows line ending (CRLF, \\r\\n).");
        // CRLF is registered as a separate property rather than as an alias record, so its
        // description has to be kept in step with Windows by hand.
        r.RegisterProperty("EndOfLine", "CRLF",  TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "Carriage return plus line feed (\\r\\n). Alias for Windows.");
        r.RegisterProperty("EndOfLine", "macOS", TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "macOS line ending (LF, \\n).");
        r.RegisterProperty("EndOfLine", "Linux", TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "Linux line ending (LF, \\n).");
        r.RegisterProperty("EndOfLine", "LF",    TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "Line feed (\\n).");
        r.RegisterProperty("EndOfLine", "CR",    TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "Carriage return (\\r).");
        // Unix and Linux are likewise two independent registrations with the same documented
        // value.
        r.RegisterProperty("EndOfLine", "Unix",  TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "Unix line ending (LF, \\n). Alias for Linux.");
        // Native is the only constant whose documented value depends on the host system.
        r.RegisterProperty("EndOfLine", "Native", TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "The line ending for the current operating system.");
    }

    /// <summary>
    /// Every Zip member is registered with isStatic: true, so scripts call these helpers on the
    /// type name and never create a Zip instance.
    /// </summary>
    private static void RegisterZipMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Zip", "Create",
            [Param("sourceFolder", TypeSymbol.FileSystemItem), Param("destinationFile", TypeSymbol.FileSystemItem)],
            TypeSymbol.Void, isStatic: true,
            description: "Creates a zip archive from the contents of a source folder.");

        // Overloads are told apart only by parameter count and types. This variant adds a trailing
        // ZipCreateOptions parameter, so both Create registrations must keep the same leading
        // parameter order.
        r.RegisterMethod("Zip", "Create",
            [Param("sourceFolder", TypeSymbol.FileSystemItem), Param("destinationFile", TypeSymbol.FileSystemItem), Param("options", TypeSymbol.ZipCreateOptions)],
            TypeSymbol.Void, isStatic: true,
            description: "Creates a zip archive from the contents of a source folder using the specified options.");

        r.RegisterMethod("Zip", "Extract",
            [Param("archiveFile", TypeSymbol.FileSystemItem), Param("destinationFolder", TypeSymbol.FileSystemItem)],
            TypeSymbol.Void, isStatic: true,
            description: "Safely extracts a zip archive to a destination folder.");

        r.RegisterMethod("Zip", "Extract",
            [Param("archiveFile", TypeSymbol.FileSystemItem), Param("destinationFolder", TypeSymbol.FileSystemItem), Param("options", TypeSymbol.ZipExtractOptions)],
            TypeSymbol.Void, isStatic: true,
            description: "Safely extracts a zip archive to a destination folder using the specified options.");

        // The return type is built with TypeSymbol.ArrayOf, so scripts receive an array of the
        // ZipEntry type registered below. An empty archive would therefore yield an empty array
        // rather than a different type.
        r.RegisterMethod("Zip", "Entries",
            [Param("archiveFile", TypeSymbol.FileSystemItem)],
            TypeSymbol.ArrayOf(TypeSymbol.ZipEntry), isStatic: true,
            description: "Returns read-only metadata for each entry in a zip archive without extracting it.");

        // This is the only Zip helper that returns a value other than an array; it reports
        // openability as a Boolean.
        r.RegisterMethod("Zip", "IsValid",
            [Param("archiveFile", TypeSymbol.FileSystemItem)],
            TypeSymbol.Boolean, isStatic: true,
            description: "Returns True if the file can be opened as a zip archive.");
    }

    /// <summary>
    /// These option properties are registered without isStatic or isReadOnly, so they are writable
    /// per-instance settings. That differs from EndOfLine and ZipEntry.
    /// </summary>
    private static void RegisterZipCreateOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ZipCreateOptions", "IncludeBaseFolder", TypeSymbol.Boolean,
            description: "When True, includes the source folder itself as the top-level archive folder.");
        r.RegisterProperty("ZipCreateOptions", "Overwrite", TypeSymbol.Boolean,
            description: "When True, replaces an existing destination archive.");
        r.RegisterProperty("ZipCreateOptions", "Compression", TypeSymbol.ZipCompression,
            description: "The compression level used for new archive entries.");
    }

    /// <summary>
    /// ZipWriter members are instance members, apart from the two constructors, which return a new
    /// ZipWriter.
    /// </summary>
    private static void RegisterZipWriterMembers(BuiltInTypeRegistry r)
    {
        // The method name "Constructor" is what marks these two registrations as constructors.
        r.RegisterMethod("ZipWriter", "Constructor",
            [Param("destinationFile", TypeSymbol.FileSystemItem)],
            TypeSymbol.ZipWriter,
            description: "Creates a writer that builds a zip archive entry by entry.");

        r.RegisterMethod("ZipWriter", "Constructor",
            [Param("destinationFile", TypeSymbol.FileSystemItem), Param("options", TypeSymbol.ZipWriterOptions)],
            TypeSymbol.ZipWriter,
            description: "Creates a writer that builds a zip archive entry by entry using the specified options.");

        // The three AddFile overloads have 1, 2 and 3 parameters. Each one extends the previous
        // one by appending a parameter, so positional calls stay consistent across overloads.
        r.RegisterMethod("ZipWriter", "AddFile",
            [Param("sourceFile", TypeSymbol.FileSystemItem)],
            TypeSymbol.Void,
            description: "Adds a file to the archive using the file name as the archive path.");

        r.RegisterMethod("ZipWriter", "AddFile",
            [Param("sourceFile", TypeSymbol.FileSystemItem), Param("archivePath", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Adds a file to the archive at the specified archive path.");

        r.RegisterMethod("ZipWriter", "AddFile",
            [Param("sourceFile", TypeSymbol.FileSystemItem), Param("archivePath", TypeSymbol.String), Param("options", TypeSymbol.ZipEntryOptions)],
            TypeSymbol.Void,
            description: "Adds a file to the archive at the specified archive path using the specified options.");

        r.RegisterMethod("ZipWriter", "AddBytes",
            [Param("archivePath", TypeSymbol.String), Param("bytes", TypeSymbol.MemoryBlock)],
            TypeSymbol.Void,
            description: "Adds generated bytes to the archive at the specified archive path.");

        r.RegisterMethod("ZipWriter", "AddBytes",
            [Param("archivePath", TypeSymbol.String), Param("bytes", TypeSymbol.MemoryBlock), Param("options", TypeSymbol.ZipEntryOptions)],
            TypeSymbol.Void,
            description: "Adds generated bytes to the archive at the specified archive path using the specified options.");

        // The two-argument AddText has no encoding parameter; its description fixes UTF-8 as the
        // implied encoding.
        r.RegisterMethod("ZipWriter", "AddText",
            [Param("archivePath", TypeSymbol.String), Param("text", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Adds UTF-8 text to the archive at the specified archive path.");

        r.RegisterMethod("ZipWriter", "AddText",
            [Param("archivePath", TypeSymbol.String), Param("text", TypeSymbol.String), Param("encoding", TypeSymbol.TextEncoding)],
            TypeSymbol.Void,
            description: "Adds text to the archive at the specified archive path using the specified encoding.");

        // The options parameter always comes last, after encoding. That matches AddFile and
        // AddBytes, where options also trails the other parameters.
        r.RegisterMethod("ZipWriter", "AddText",
            [Param("archivePath", TypeSymbol.String), Param("text", TypeSymbol.String), Param("encoding", TypeSymbol.TextEncoding), Param("options", TypeSymbol.ZipEntryOptions)],
            TypeSymbol.Void,
            description: "Adds text to the archive at the specified archive path using the specified encoding and options.");

        // The description promises deterministic path order, which the implementation must uphold
        // for repeatable archives.
        r.RegisterMethod("ZipWriter", "AddFolderContents",
            [Param("sourceFolder", TypeSymbol.FileSystemItem)],
            TypeSymbol.Void,
            description: "Adds all files in a folder to the archive root in deterministic path order.");

        r.RegisterMethod("ZipWriter", "AddFolderContents",
            [Param("sourceFolder", TypeSymbol.FileSystemItem), Param("archiveFolderPath", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Adds all files in a folder under the specified archive folder path.");

        r.RegisterMethod("ZipWriter", "AddFolderContents",
            [Param("sourceFolder", TypeSymbol.FileSystemItem), Param("archiveFolderPath", TypeSymbol.String), Param("options", TypeSymbol.ZipFolderOptions)],
            TypeSymbol.Void,
            description: "Adds all files in a folder under the specified archive folder path using the specified options.");

        // This checks only entries added through this writer, per its description.
        r.RegisterMethod("ZipWriter", "ContainsEntry",
            [Param("archivePath", TypeSymbol.String)],
            TypeSymbol.Boolean,
            description: "Returns True if the writer has already added an entry at the specified archive path.");

        // Close is an empty-parameter instance method. Its description documents that repeated
        // calls are allowed.
        r.RegisterMethod("ZipWriter", "Close",
            [],
            TypeSymbol.Void,
            description: "Finishes the archive and releases the destination file handle. Safe to call more than once.");
    }

    /// <summary>
    /// ZipWriterOptions carries only Overwrite. Unlike ZipCreateOptions it has no Compression
    /// property, because compression is chosen per entry through ZipEntryOptions or
    /// ZipFolderOptions.
    /// </summary>
    private static void RegisterZipWriterOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ZipWriterOptions", "Overwrite", TypeSymbol.Boolean,
            description: "When True, replaces an existing destination archive.");
    }

    private static void RegisterZipEntryOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ZipEntryOptions", "Compression", TypeSymbol.ZipCompression,
            description: "The compression level used for this archive entry.");
    }

    private static void RegisterZipFolderOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ZipFolderOptions", "Compression", TypeSymbol.ZipCompression,
            description: "The compression level used for imported folder entries.");
        // The array-of-string type allows Nothing, and the description defines Nothing as meaning
        // no exclusions.
        r.RegisterProperty("ZipFolderOptions", "ExcludedPaths", TypeSymbol.ArrayOf(TypeSymbol.String),
            description: "Archive paths to skip when adding folder contents. Nothing means no exclusions.");
    }

    private static void RegisterZipExtractOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ZipExtractOptions", "Overwrite", TypeSymbol.Boolean,
            description: "When True, replaces existing files in the destination folder.");
        r.RegisterProperty("ZipExtractOptions", "CreateDestinationFolder", TypeSymbol.Boolean,
            description: "When True, creates the destination folder if it does not already exist.");
    }

    /// <summary>
    /// Every ZipEntry property is read-only, so entries returned by Zip.Entries describe the
    /// archive and cannot be edited from a script.
    /// </summary>
    private static void RegisterZipEntryMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ZipEntry", "Path", TypeSymbol.String,
            isReadOnly: true,
            description: "The entry path inside the archive, using forward slashes.");
        r.RegisterProperty("ZipEntry", "Name", TypeSymbol.String,
            isReadOnly: true,
            description: "The final file or folder name for the entry.");
        r.RegisterProperty("ZipEntry", "IsFolder", TypeSymbol.Boolean,
            isReadOnly: true,
            description: "True if the entry represents a folder.");
        // The sizes are registered as the scripting Integer type and measured in bytes.
        r.RegisterProperty("ZipEntry", "CompressedSize", TypeSymbol.Integer,
            isReadOnly: true,
            description: "The compressed size of the entry in bytes.");
        r.RegisterProperty("ZipEntry", "UncompressedSize", TypeSymbol.Integer,
            isReadOnly: true,
            description: "The uncompressed size of the entry in bytes.");
        r.RegisterProperty("ZipEntry", "ModifiedAt", TypeSymbol.DateTime,
            isReadOnly: true,
            description: "The last modification date and time stored for the entry.");
    }
}
