/*
 * Builds type-name completion items from the built-in catalog's type names, plus user classes from
 * the type-check result that pass an availability filter when that result exists. Candidates are
 * dropped if they are hidden built-ins, if they fail the rule set by the word before the prefix,
 * or if they do not match the prefix. A dotted name can produce two items: the full name, and its
 * short name when an import covers the type or its namespace. One case-insensitive set is shared
 * by both forms, so no label is returned twice.
 */
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    private IEnumerable<CompletionItem> GetAllTypeNameCompletions(CompletionContext context, bool includeModules)
    {
        var scope = GetBodyScope(context, context.CursorOffset);

        var tokensBeforePrefix = context.LineTextUpToCursor.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // When the last token is the prefix being typed, the word before it is used instead, so "x
        // = New Li" with prefix "Li" gives "New"; with an empty prefix, the last token itself is
        // used.
        var previousWord = tokensBeforePrefix.Length > 0
            ? (string.IsNullOrEmpty(context.Prefix) || !tokensBeforePrefix[^1].Equals(context.Prefix, StringComparison.OrdinalIgnoreCase)
                ? tokensBeforePrefix[^1]
                : tokensBeforePrefix.ElementAtOrDefault(tokensBeforePrefix.Length - 2) ?? "")
            : "";

        bool IsInheritableOrConstructibleType(string name)
        {
            // When modules are included, the New and Inherits checks below are skipped.
            if (includeModules)
                return true;
            if (string.Equals(previousWord, "New", StringComparison.OrdinalIgnoreCase))
            {
                return _builtInApiCatalog.CanConstructType(name);
            }
            if (string.Equals(previousWord, "Inherits", StringComparison.OrdinalIgnoreCase))
            {
                return _builtInApiCatalog.CanInheritType(name);
            }

            return true;
        }

        var typeNames = _builtInApiCatalog.GetRegisteredTypeNames();
        if (_typeCheckResult != null)
            typeNames = typeNames.Concat(_typeCheckResult.ClassRegistry.Keys.Where(IsUserTypeNameAvailableInTypePositions));

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var canonicalName in typeNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (HiddenBuiltInTypes.Contains(canonicalName))
                continue;

            if (!IsInheritableOrConstructibleType(canonicalName))
                continue;

            var separator = canonicalName.LastIndexOf('.');
            // The full name is offered if it is dotted, if the scope has no imports, or if the
            // import check accepts it.
            if (MatchesPrefix(canonicalName, context.Prefix)
                && (separator >= 0
                    || scope is not { Imports.Count: > 0 }
                    || IsCanonicalTypeNameImported(canonicalName, canonicalName, context, scope))
                && seen.Add(canonicalName))
            {
                yield return new CompletionItem
                {
                    Label = canonicalName,
                    InsertText = canonicalName,
                    Kind = CompletionItemKind.Type,
                    Detail = null,
                    Deprecation = GetTypeDeprecation(canonicalName)
                };
            }

            // A name with no dot, or a scope with no imports, has no short form to offer.
            if (separator < 0
                || scope is not { Imports.Count: > 0 })
                continue;

            var shortName = canonicalName[(separator + 1)..];
            // The short form needs an import equal to the full name or to the part before its last
            // dot, so "A.B.C" qualifies under import "A.B".
            if (!MatchesPrefix(shortName, context.Prefix)
                || !scope.Imports.Any(import =>
                    import.Equals(canonicalName, StringComparison.OrdinalIgnoreCase)
                    || import.Equals(canonicalName[..separator], StringComparison.OrdinalIgnoreCase))
                || !IsCanonicalTypeNameImported(shortName, canonicalName, context, scope)
                || !seen.Add(shortName))
                continue;

            yield return new CompletionItem
            {
                Label = shortName,
                InsertText = shortName,
                Kind = CompletionItemKind.Type,
                Detail = canonicalName,
                Deprecation = GetTypeDeprecation(canonicalName)
            };
        }
    }
}
