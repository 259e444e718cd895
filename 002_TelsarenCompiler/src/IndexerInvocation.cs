namespace Telsaren.Compiler;

using System.Linq;

/// <summary>
/// Encodes and decodes the names of native indexer calls whose arguments
/// may be passed by reference.
/// </summary>
public static class IndexerInvocation
{
    /// <summary>Prefix of an encoded native indexer name.</summary>
    public const string Prefix = "$index:";

    /// <summary>
    /// Format is "$index:" + g or s + ":" + one 0/1 per argument + ":" + name, e.g. setter,
    /// [false,true], "Operator_Subscript/x" gives "$index:s:01:Operator_Subscript/x".
    /// </summary>
    public static string Encode(bool setter, string runtimeName, IReadOnlyList<bool> references) =>
        Prefix + (setter ? "s:" : "g:") +
        string.Concat(references.Select(reference => reference ? '1' : '0')) +
        ":" + runtimeName;

    /// <summary>Decodes an encoded native indexer name and validates its reference mask.</summary>
    public static bool TryDecode(string name, int argumentCount,
        out bool setter, out string runtimeName, out string references)
    {
        setter = false;
        runtimeName = references = "";
        if (!name.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var span = Prefix.Length;
        // Needs at least one character after the "g:" or "s:" marker.
        if (name.Length <= span + 2 ||
            name[span] is not ('g' or 's') ||
            name[span + 1] != ':')
        {
            return false;
        }

        // The first colon after the mask ends it, so the runtime name itself may contain colons.
        var separator = name.IndexOf(':', span + 2);
        if (separator < 0) return false;
        setter = name[span] == 's';
        references = name.Substring(span + 2, separator - (span + 2));
        runtimeName = name[(separator + 1)..];
        // Valid only if a getter has at least 1 argument and a setter at least 2, the mask has one
        // flag per argument, at least one is by reference, and the name is a subscript operator.
        return argumentCount >= (setter ? 2 : 1) && references.Length == argumentCount &&
               references.Contains('1') && references.All(flag => flag is '0' or '1') &&
               runtimeName.StartsWith("Operator_Subscript/", StringComparison.OrdinalIgnoreCase);
    }
}
