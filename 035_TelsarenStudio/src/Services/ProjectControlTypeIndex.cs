using System.Text.RegularExpressions;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Project-local lookup table for custom control types. Base-class names are
/// resolved from the declaring type's namespace outward.
/// </summary>
internal sealed class ProjectControlTypeIndex
{
    private static readonly Regex InheritsRegex = new(@"\bInherits\s+(\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Type name → .telsaren source, for types declared by exactly one
    /// code-and-layout or container source.
    /// </summary>
    public Dictionary<string, SourceFile> Sources { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Project .telsaren source → type name.</summary>
    public IReadOnlyDictionary<SourceFile, string> SourceKeys { get; }

    /// <summary>Type name → base type, as declared in the .telsaren code.</summary>
    public Dictionary<string, string> Inheritance { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public ProjectControlTypeIndex(
        IEnumerable<SourceFile> sources,
        IReadOnlyDictionary<SourceFile, string> sourceKeys = null,
        Func<SourceFile, string> getSuperclass = null)
    {
        // Sources are de-duplicated before key mapping, so a file passed twice yields one entry
        // instead of a duplicate key.
        SourceKeys = sourceKeys ?? TelsarenSolution.BuildSourceKeyMap(sources.Distinct().ToArray());

        // Only class and container sources can back a control element; other kinds never
        // enter the index.
        foreach (var byType in SourceKeys
                     .Where(pair => pair.Key.Kind is SourceKind.Class or SourceKind.Container)
                     .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase))
        {
            // Ambiguous type names are not indexed.
            if (byType.Count() == 1)
                Sources.Add(byType.Key, byType.Single().Key);
        }

        // The default parser takes the first "Inherits" token in the code, case-insensitively, so
        // a match inside a comment or string is also taken.
        getSuperclass ??= static source =>
        {
            var match = InheritsRegex.Match(source.Code);
            return match.Success ? match.Groups[1].Value : null;
        };

        // Inheritance is keyed only by uniquely declared types, so an ambiguous name never gets a
        // base entry.
        foreach (var (typeName, source) in Sources)
        {
            var baseType = getSuperclass(source);
            if (!string.IsNullOrEmpty(baseType))
                Inheritance[typeName] = ResolveInScope(baseType, typeName);
        }
    }

    /// <summary>Build an index over shared code and the project's own sources.</summary>
    public static ProjectControlTypeIndex ForProject(
        TelsarenProject project,
        IEnumerable<SourceFile> sharedCode,
        Func<SourceFile, string> getSuperclass = null)
    {
        var sourceKeys = TelsarenSolution.BuildSourceKeyMap(sharedCode.ToArray());
        if (project is not null)
        {
            // Project sources overwrite shared-code entries for the same file, so the project's
            // own key wins.
            foreach (var pair in TelsarenSolution.BuildSourceKeyMap(project.Sources))
                sourceKeys[pair.Key] = pair.Value;
        }
        return new ProjectControlTypeIndex(sourceKeys.Keys, sourceKeys, getSuperclass);
    }

    /// <summary>
    /// Resolve a base type name against the enclosing namespaces of the
    /// declaring type, innermost first; the name stays as written when none matches.
    /// </summary>
    public string ResolveInScope(string name, string declaringType)
    {
        // For "A.B.Widget" inheriting "Base", this tries "A.B.Base" then "A.Base"; an unqualified
        // declaring type tries nothing and returns the name unchanged.
        for (var scope = declaringType; ;)
        {
            var separator = scope.LastIndexOf('.');
            if (separator < 0) break;
            scope = scope.Substring(0, separator);
            var qualified = $"{scope}.{name}";
            if (Sources.ContainsKey(qualified)) return qualified;
        }
        return name;
    }

    /// <summary>
    /// Turn DSL text into a type name unique in this project. An unqualified
    /// legacy alias is never guessed: zero or multiple matches remain unresolved.
    /// </summary>
    public string ResolveLayoutType(string name)
    {
        // Built-in names and exact indexed names are returned as written, before any alias search.
        if (DesignerControlViewModel.CanonicaliseBuiltInControlType(name) is not null
            || Sources.ContainsKey(name))
            return name;
        // A qualified name that is not indexed is unresolved; only bare names fall back to legacy
        // matching.
        if (name.Contains('.')) return null;

        // Two candidates are enough to prove ambiguity, so the search stops there.
        var candidates = LegacyCandidates(name).Take(2).ToArray();
        return candidates.Length == 1 ? candidates[0] : null;
    }

    /// <summary>All custom types with an exact unqualified segment and a
    /// resolvable control base. Empty or multiple results remain unresolved.</summary>
    public IEnumerable<string> LegacyCandidates(string name) =>
        Sources.Where(pair =>
                pair.Key[(pair.Key.LastIndexOf('.') + 1)..]
                    .Equals(name, StringComparison.OrdinalIgnoreCase)
                && ResolveBase(pair.Key) is not null)
            .Select(pair => pair.Key);

    /// <summary>Find the editor source behind a DSL control element.</summary>
    public SourceFile Find(string name)
    {
        if (DesignerControlViewModel.CanonicaliseBuiltInControlType(name) is not null)
            return null;

        var resolved = ResolveLayoutType(name);
        return resolved is null ? null : Sources.GetValueOrDefault(resolved);
    }

    /// <summary>The built-in family a custom control ultimately derives from,
    /// or null when the chain never reaches one.</summary>
    public string ResolveBase(string type, bool includeRootControl = false)
    {
        // The seen set stops the walk on an inheritance cycle such as A → B → A instead of looping
        // forever.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (seen.Add(type))
        {
            // "Control" counts as a root only when asked for, since it is checked before the
            // built-in lookup.
            if (includeRootControl
                && type.Equals("Control", StringComparison.OrdinalIgnoreCase))
                return "Control";

            var builtIn = DesignerControlViewModel.CanonicaliseBuiltInControlType(type);
            if (builtIn != null) return builtIn;
            // A type with no recorded base ends the chain without reaching a built-in family, so
            // the result is null.
            if (!Inheritance.TryGetValue(type, out type)) return null;
        }
        return null; // inheritance cycle
    }

    /// <summary>
    /// Follow inheritance upward to the first source whose layout is a
    /// <c>Container</c>, or null when the chain has none.
    /// </summary>
    public SourceFile FindContainerLayoutSource(string name)
    {
        if (DesignerControlViewModel.CanonicaliseBuiltInControlType(name) is not null)
            return null;
        // An unresolved name is still tried as a literal key.
        var typeName = ResolveLayoutType(name) ?? name;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (seen.Add(typeName) && Sources.TryGetValue(typeName, out var source))
        {
            // A layout counts as a container when its first non-blank text opens a Container
            // element, in any letter case.
            if (!string.IsNullOrWhiteSpace(source.Layout)
                && source.Layout.TrimStart().StartsWith("<Container", StringComparison.OrdinalIgnoreCase))
                return source;

            if (!Inheritance.TryGetValue(typeName, out typeName)) break;
        }
        return null;
    }

    /// <summary>Canonicalise control types in one parsed layout.</summary>
    public void ResolveLayoutControls(LayoutSerializer.LayoutData layout)
    {
        foreach (var control in layout.Controls)
        {
            var canonical = ResolveLayoutType(control.ControlType);
            // Unresolved types keep their original text instead of being cleared.
            if (canonical is not null) control.ControlType = canonical;
        }
    }
}
