/*
 * Declares compiler-facing metadata for two built-in types by adding property entries to a
 * BuiltInTypeRegistry. EndOfLine gets eight static, read-only String properties, several of them
 * aliases for the same ending. ZipWriterOptions gets a single Boolean property.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Only names, types, flags and descriptions are registered here; no string values are assigned
    /// in this method.
    /// </summary>
    private static void RegisterEndOfLineMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("EndOfLine", "Windows", TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "Windows line ending (CRLF, \\r\\n).");
        // The alias pairs (CRLF/Windows, Unix/Linux) are separate entries, so each name resolves
        // on its own.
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
        r.RegisterProperty("EndOfLine", "Unix",  TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "Unix line ending (LF, \\n). Alias for Linux.");
        r.RegisterProperty("EndOfLine", "Native", TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "The line ending for the current operating system.");
    }

    private static void RegisterZipWriterOptionsMembers(BuiltInTypeRegistry r)
    {
        // isStatic and isReadOnly are left out here, so the registry's default values for those
        // parameters apply.
        r.RegisterProperty("ZipWriterOptions", "Overwrite", TypeSymbol.Boolean,
            description: "When True, replaces an existing destination archive.");
    }
}
