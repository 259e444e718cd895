/*
 * Registers the properties of three archive-related built-in types with a type registry: two
 * option types for creating or writing 7-Zip archives, and an entry type that describes one item
 * inside an archive. Each property is added with one registry call that passes the owning type's
 * name, the property name, its type symbol, two flags, a description and a trailing null.
 */
using System.Collections.Generic;
using Telsaren;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{

    /// <summary>
    /// The create options repeat the writer options' three settings and add IncludeBaseFolder.
    /// Every option property passes false for both flags.
    /// </summary>
    private static void RegisterSevenZipCreateOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipCreateOptions", "IncludeBaseFolder", TypeSymbol.Boolean, false, false, "When True, includes the source folder itself as the top-level archive folder.", null);
        r.RegisterProperty("SevenZipCreateOptions", "Overwrite", TypeSymbol.Boolean, false, false, "When True, replaces an existing destination archive.", null);
        r.RegisterProperty("SevenZipCreateOptions", "CompressionMethod", TypeSymbol.SevenZipCompressionMethod, false, false, "The compression method used for archive entries.", null);
        r.RegisterProperty("SevenZipCreateOptions", "CompressHeader", TypeSymbol.Boolean, false, false, "When True, compresses the archive header.", null);
    }

    /// <summary>
    /// Overwrite, CompressionMethod and CompressHeader use the same types and descriptions here as
    /// in the create options.
    /// </summary>
    private static void RegisterSevenZipWriterOptionsMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipWriterOptions", "Overwrite", TypeSymbol.Boolean, false, false, "When True, replaces an existing destination archive.", null);
        r.RegisterProperty("SevenZipWriterOptions", "CompressionMethod", TypeSymbol.SevenZipCompressionMethod, false, false, "The compression method used for archive entries.", null);
        r.RegisterProperty("SevenZipWriterOptions", "CompressHeader", TypeSymbol.Boolean, false, false, "When True, compresses the archive header.", null);
    }

    /// <summary>
    /// Every entry property passes true for the first flag, where the option properties pass false;
    /// the second flag stays false throughout.
    /// </summary>
    private static void RegisterSevenZipEntryMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SevenZipEntry", "Path", TypeSymbol.String, true, false, "The entry path inside the archive, using forward slashes.", null);
        r.RegisterProperty("SevenZipEntry", "Name", TypeSymbol.String, true, false, "The final file or folder name for the entry.", null);
        r.RegisterProperty("SevenZipEntry", "IsFolder", TypeSymbol.Boolean, true, false, "True if the entry represents a folder.", null);
        // Unlike UncompressedSize, this size's description says it holds only when the archive
        // reports it.
        r.RegisterProperty("SevenZipEntry", "CompressedSize", TypeSymbol.Integer, true, false, "The compressed size of the entry in bytes when reported by the archive.", null);
        r.RegisterProperty("SevenZipEntry", "UncompressedSize", TypeSymbol.Integer, true, false, "The uncompressed size of the entry in bytes.", null);
        r.RegisterProperty("SevenZipEntry", "ModifiedAt", TypeSymbol.DateTime, true, false, "The last modification date and time stored for the entry, or DateTime.Empty.", null);
        r.RegisterProperty("SevenZipEntry", "IsEncrypted", TypeSymbol.Boolean, true, false, "True if the entry is encrypted.", null);
        r.RegisterProperty("SevenZipEntry", "IsSolid", TypeSymbol.Boolean, true, false, "True if the entry belongs to a solid compression block.", null);
    }
}
