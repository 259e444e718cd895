/*
 * Defines the records and scope types used when scanning local declarations, and builds type-name
 * completions. GetTypeCompletionItems collects built-in type names plus user classes from the last
 * type check, drops hidden types and, outside module contexts, types the preceding New or Inherits
 * keyword rules out. It can offer each type under its full name and under a short name reachable
 * through an import. Labels are deduplicated case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    internal readonly record struct ScannedLocal(
        string Name,
        string TypeName,
        string? Initializer,
        bool IsArray,
        bool IsConst,
        int DeclarationOffset)
    {
        /// <summary>
        /// This five-value overload leaves out DeclarationOffset, so deconstructing into five
        /// variables ignores where the local was declared.
        /// </summary>
        public void Deconstruct(out string name, out string typeName, out string? initializer, out bool isArray, out bool isConst)
        {
            name = Name;
            typeName = TypeName;
            initializer = Initializer;
            isArray = IsArray;
            isConst = IsConst;
        }
    }

    private enum ImportedMemberLookup
    {
        NotFound,
        Resolved,
        Ambiguous
    }

    private enum ImportedNameLookup
    {
        NotFound,
        Resolved,
        Ambiguous
    }

    private enum LocalBlock
    {
        Body,
        If,
        Select,
        Try,
        For,
        While,
        Do,
        Lock
    }

    /// <summary>
    /// Locals are keyed case-insensitively, so a later name differing only in case replaces the
    /// earlier entry rather than sitting beside it; a catch variable is held apart from them.
    /// </summary>
    private sealed class LocalScope
    {
        public LocalScope(LocalBlock block)
        {
            Block = block;
            Locals = new Dictionary<string, ScannedLocal>(StringComparer.OrdinalIgnoreCase);
        }

        public LocalBlock Block { get; }

        public Dictionary<string, ScannedLocal> Locals { get; }

        public ScannedLocal? CatchVariable { get; set; }
    }

    private IEnumerable<CompletionItem> GetTypeCompletionItems(CompletionContext context, bool includeModules)
    {
        var scope = GetBodyScope(context, context.CursorOffset);
        string[] words = context.LineTextUpToCursor.Split(
            (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        // When the last word is the prefix being typed, the word before it is taken instead: for
        // "Dim x As New Li" with prefix "Li" this gives "New", and for "Dim x As New " with an
        // empty prefix the last word "New" is used directly.
        string previousWord = words.Length == 0
            ? ""
            : string.IsNullOrEmpty(context.Prefix)
              || !words[^1].Equals(context.Prefix, StringComparison.OrdinalIgnoreCase)
                ? words[^1]
                : words.ElementAtOrDefault(words.Length - 2) ?? "";

        IEnumerable<string> typeNames = _builtInApiCatalog.GetRegisteredTypeNames();
        if (_typeCheckResult is not null)
        {
            // With modules included, user types are kept unless they appear in the nested
            // short-name set; otherwise a per-name availability check for type positions decides.
            typeNames = typeNames.Concat(_typeCheckResult.ClassRegistry.Keys
                .Where(name => includeModules
                    ? !_nestedShortNames.Contains(name)
                    : IsUserTypeNameAvailableInTypePositions(name)));
        }

        // Shared by full and short labels, so a short name equal to another type's full name is
        // offered only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string canonicalName in typeNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (HiddenBuiltInTypes.Contains(canonicalName)
                || (!includeModules && !IsTypeAvailableInTypePosition(canonicalName, previousWord)))
            {
                continue;
            }

            int separator = canonicalName.LastIndexOf('.');
            if (MatchesPrefix(canonicalName, context.Prefix))
            {
                // A full name is offered when it is dotted, when there are no imports, or when
                // resolving it in the current scope returns this same type, so a name shadowed by
                // an imported type is left out.
                bool resolvesToThisName = separator >= 0
                    || (scope?.Imports.Count ?? 0) <= 0
                    || string.Equals(
                        ResolveTypeName(canonicalName, context.ContainingTypeName, scope)?.Name,
                        canonicalName,
                        StringComparison.OrdinalIgnoreCase);
                if (resolvesToThisName && seen.Add(canonicalName))
                {
                    yield return CreateTypeCompletion(canonicalName, canonicalName);
                }
            }

            // Example: "A.B.Widget" with the import "A.B" (or "A.B.Widget") also yields "Widget",
            // but only when "Widget" resolves back to "A.B.Widget".
            if (separator >= 0
                && (scope?.Imports.Count ?? 0) > 0)
            {
                string shortName = canonicalName[(separator + 1)..];
                if (MatchesPrefix(shortName, context.Prefix)
                    && scope!.Imports.Any(import =>
                        import.Equals(canonicalName, StringComparison.OrdinalIgnoreCase)
                        || import.Equals(canonicalName[..separator], StringComparison.OrdinalIgnoreCase))
                    && string.Equals(
                        ResolveTypeName(shortName, context.ContainingTypeName, scope)?.Name,
                        canonicalName,
                        StringComparison.OrdinalIgnoreCase)
                    && seen.Add(shortName))
                {
                    yield return CreateTypeCompletion(shortName, canonicalName);
                }
            }
        }

        // After New only constructible types pass, after Inherits only inheritable ones; any other
        // preceding word lets every type through.
        bool IsTypeAvailableInTypePosition(string name, string word)
        {
            if (word.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                return _builtInApiCatalog.CanConstructType(name);
            }

            return !word.Equals("Inherits", StringComparison.OrdinalIgnoreCase)
                   || _builtInApiCatalog.CanInheritType(name);
        }

        // Detail carries the full name only when the label is a shortened form.
        CompletionItem CreateTypeCompletion(string name, string canonicalName)
        {
            return new CompletionItem
            {
                Label = name,
                InsertText = name,
                Kind = CompletionItemKind.Type,
                Detail = name == canonicalName ? null : canonicalName,
                Deprecation = GetTypeDeprecation(canonicalName)
            };
        }
    }
}

