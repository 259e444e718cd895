using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// A plugin in the library whose namespace the project does not reference: its namespace, its
/// name, and the release the project's lock names when that exact package is missing (else null).
/// </summary>
public sealed record PluginTypeHintPackage(string Namespace, string Name, string? ReleaseVersion);

/// <summary>
/// Adds to each unknown-type diagnostic (TYP002) a hint naming the library plugins that may
/// declare the type: the plugin whose namespace qualifies the type's name, or else every plugin
/// the project does not reference.
/// </summary>
public static class PluginTypeDiagnosticHints
{
    private const string UnknownTypeCode = "TYP002";

    public static IEnumerable<CompilationError> Enrich(
        IEnumerable<CompilationError> diagnostics,
        IReadOnlyList<PluginTypeHintPackage> hints)
    {
        foreach (var diagnostic in diagnostics)
        {
            if (diagnostic.Code != UnknownTypeCode || hints.Count == 0)
            {
                yield return diagnostic;
                continue;
            }

            var candidates = MatchingHints(diagnostic.Message, hints);
            yield return diagnostic with { Message = diagnostic.Message + " " + Describe(candidates) };
        }
    }

    /// <summary>The hints whose namespace qualifies the quoted type name, or all of them.</summary>
    private static IReadOnlyList<PluginTypeHintPackage> MatchingHints(
        string message,
        IReadOnlyList<PluginTypeHintPackage> hints)
    {
        var start = message.IndexOf('\'');
        var end = start < 0 ? -1 : message.IndexOf('\'', start + 1);
        if (end > start)
        {
            var typeName = message[(start + 1)..end];
            var qualified = hints
                .Where(hint => typeName.StartsWith(hint.Namespace + ".", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (qualified.Count > 0)
                return qualified;
        }
        return hints;
    }

    private static string Describe(IReadOnlyList<PluginTypeHintPackage> hints)
    {
        var names = hints.Select(hint => hint.ReleaseVersion is null
            ? $"{hint.Namespace} ({hint.Name})"
            : $"{hint.Namespace} ({hint.Name} {hint.ReleaseVersion}, missing from your Library)");
        return (hints.Count == 1 ? "A plugin in your Library declares namespace " : "Plugins in your Library declare namespaces ")
            + string.Join(", ", names) + "; add the plugin to the project to use its types.";
    }
}
