/*
 * Collects the names of types that depend, directly or through other types, on a given owner
 * source, together with the owner's own name. The web entry point draws its (owner, dependency)
 * edges from ContainerControl entries in web container layouts. The desktop entry point draws them
 * from designer Inherits clauses and from container layout controls. Both pass their edges lazily
 * to one breadth-first walk over the reversed edges.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Services;

internal static class DesignerContainerDependencies
{
    public static HashSet<string> FindWebRecursiveTypes(SourceFile owner, IReadOnlyList<SourceFile> sources)
    {
        // The owner is appended so it always gets a key, and Distinct keeps it from appearing
        // twice when it is already among the sources.
        var names = TelsarenSolution.BuildSourceKeyMap(sources.Append(owner).Distinct().ToArray());
        return FindRecursiveTypes(names[owner], Edges());

        IEnumerable<(string Owner, string Dependency)> Edges()
        {
            foreach (var (source, name) in names)
            {
                // The owner's own layout adds no edges, and only web containers are read.
                if (ReferenceEquals(source, owner) || source.Kind != SourceKind.WebContainer)
                    continue;
                // A missing layout or one that fails to deserialize is skipped without error.
                if (source.Layout is null ||
                    !WebLayoutSerializer.TryDeserialize(source.Layout, out var document, out _) ||
                    document is null)
                    continue;
                // The dependency is the raw InstanceClass string, unresolved; matching against
                // keys later ignores case.
                foreach (var control in document.ControlsPreOrder())
                    if (control.Type == "ContainerControl" && control.InstanceClass is { } dependency)
                        yield return (name, dependency);
            }
        }
    }

    public static HashSet<string> FindDesktopRecursiveTypes(SourceFile owner, ProjectControlTypeIndex types)
    {
        // The index's key for the owner is preferred, and a one-source key map is the fallback
        // when the owner is not indexed.
        var ownerName = types.SourceKeys.TryGetValue(owner, out var ownerKey)
            ? ownerKey
            : TelsarenSolution.BuildSourceKeyMap([owner])[owner];
        return FindRecursiveTypes(ownerName, Edges());

        IEnumerable<(string Owner, string Dependency)> Edges()
        {
            var parser = new SourceMemberParser();
            foreach (var (type, source) in types.Sources)
            {
                if (ReferenceEquals(source, owner))
                    continue;
                // The text check is a cheap filter before the designer class is extracted and
                // parsed.
                if (source.Code.Contains("Inherits", StringComparison.OrdinalIgnoreCase) &&
                    TelsarenSolution.TryGetDesignerClassSource(source.Code, source.Name, out var designerSource, out _) &&
                    parser.Parse(designerSource)?.InheritsClause is { Length: > 0 } inherits)
                {
                    // Anything from the first parenthesis on is dropped before resolving, so
                    // `Base(x)` resolves as `Base` in this type's scope.
                    var parenthesis = inherits.IndexOf('(');
                    yield return (type, types.ResolveInScope(
                        parenthesis < 0 ? inherits : inherits[..parenthesis],
                        type));
                }
                // A type can yield both an inheritance edge and layout edges.
                if (source.Kind != SourceKind.Container || string.IsNullOrWhiteSpace(source.Layout))
                    continue;
                LayoutSerializer.LayoutData layout;
                // Only XML, format and argument failures skip the layout; other exceptions
                // propagate.
                try { layout = LayoutSerializer.Deserialize(source.Layout); }
                catch (Exception exception) when (exception is System.Xml.XmlException or
                    FormatException or ArgumentException) { continue; }
                foreach (var control in layout.Controls)
                    if (types.ResolveLayoutType(control.ControlType) is { } dependency &&
                        types.Sources.ContainsKey(dependency))
                        yield return (type, dependency);
            }
        }
    }

    private static HashSet<string> FindRecursiveTypes(
        string owner,
        IEnumerable<(string Owner, string Dependency)> dependencies)
    {
        // Keys are dependencies and values are the types using them; a key with no edges yields an
        // empty sequence.
        var edgesByDependency = dependencies.ToLookup(edge => edge.Dependency, edge => edge.Owner,
            StringComparer.OrdinalIgnoreCase);
        // When Add returns false the type was already seen, so cycles end. With edges A→owner and
        // B→A, the walk adds A, then B, and returns {owner, A, B}.
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { owner };
        var pending = new Queue<string>();
        pending.Enqueue(owner);
        while (pending.TryDequeue(out var dependency))
            foreach (var dependent in edgesByDependency[dependency])
                if (owned.Add(dependent))
                    pending.Enqueue(dependent);
        return owned;
    }
}
