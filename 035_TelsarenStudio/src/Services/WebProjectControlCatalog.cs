/*
 * Builds the list of project classes that a web page layout may instantiate as controls, then
 * checks a layout's control references against that list. Collect parses top-level class and
 * web-container sources, finds each class's built-in control type by walking its inherits chain,
 * and keeps only public, non-abstract, non-generic classes with a usable parameterless
 * constructor. Validate expects Collect's output as its list, and rejects or re-spells the class
 * each layout control names.
 */
using System.Text.RegularExpressions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib;

namespace Telsaren.Studio.Services;

public static class WebProjectControlCatalog
{
    public static IReadOnlyList<WebProjectControlDefinition> Collect(IEnumerable<SourceFile> sources)
    {
        var parser = new SourceMemberParser();
        var all = sources.ToArray();
        var names = TelsarenSolution.BuildSourceKeyMap(all);
        var classes = all
            .Where(source => source.Kind == SourceKind.Class
                && string.IsNullOrEmpty(source.ParentModule)
                && string.IsNullOrEmpty(source.ParentModuleId))
            .Select(source => (Source: source, Parsed: parser.Parse(source.Code)))
            .Where(item => item.Parsed is { TypeKeyword: "Class", TypeParameters.Length: 0 }
                && !StdLibMetadata.WebCatalog.ContainsType(item.Parsed.TypeName))
            .GroupBy(item => names[item.Source], StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);

        // Walks inherits clauses through the catalog. For example, A inherits B and B inherits a
        // type CanonicalType maps to "Button", so A resolves to "Button". Returns null when the
        // chain leaves the catalog, reaches a class without Inherits, or revisits a name; the seen
        // set ends inheritance cycles.
        string? Resolve(string name)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (seen.Add(name) && classes.TryGetValue(name, out var item) && item.Parsed.InheritsClause is { } inherits)
            {
                var builtIn = WebControlContracts.CanonicalType(inherits);
                // A ContainerControl result is not accepted here; the walk continues, and
                // containers come only from WebContainer sources below.
                if (builtIn is not null && builtIn != "ContainerControl")
                    return builtIn;
                // A relative base name is first tried under the deriving class's namespace, so
                // "Base" in namespace "Ui" becomes "Ui.Base" when that key exists, and otherwise
                // stays "Base".
                var qualified = item.Source.Namespace.Length == 0 ? inherits : item.Source.Namespace + "." + inherits;
                name = classes.ContainsKey(qualified) ? qualified : inherits;
            }
            return null;
        }

        WebProjectControlDefinition Definition(KeyValuePair<string, (SourceFile Source, ParsedSourceFile Parsed)> item)
            => new(item.Key, Resolve(item.Key));

        static bool HasDefaultConstructor(ParsedSourceFile parsed)
        {
            var constructors = parsed.Members.OfType<MethodMemberInfo>()
                .Where(member => member.Kind == MemberKind.Constructor).ToArray();
            // With no declared constructor the class has an implicit default one. Otherwise a
            // parameterless constructor must lack the whole words Private and Protected, so
            // "Protected Friend" fails while "Friend" passes.
            return constructors.Length == 0 || constructors.Any(
                constructor => constructor.Parameters.Count == 0
                    && !Regex.IsMatch(constructor.AccessModifier, @"\b(Private|Protected)\b", RegexOptions.IgnoreCase));
        }

        var controls = classes.Where(item => !SourceMemberParser.IsTypeAbstract(item.Value.Parsed.TypeDeclarationLine)
            && SourceMemberParser.ExtractTypeScope(item.Value.Parsed.TypeDeclarationLine)
                .Equals("Public", StringComparison.OrdinalIgnoreCase)
            && HasDefaultConstructor(item.Value.Parsed))
            .Select(Definition).Where(item => item.BaseControlType is not null).ToArray();
        // Containers must inherit ContainerControl directly and, unlike classes, are not filtered
        // for duplicate keys.
        var containers = all
            .Where(source => source.Kind == SourceKind.WebContainer
                && string.IsNullOrEmpty(source.ParentModule)
                && string.IsNullOrEmpty(source.ParentModuleId))
            .Select(source => (Source: source, Parsed: parser.Parse(source.Code)))
            .Where(item => item.Parsed is { TypeKeyword: "Class", TypeParameters.Length: 0 }
                && string.Equals(item.Parsed.InheritsClause, "ContainerControl", StringComparison.OrdinalIgnoreCase)
                && !SourceMemberParser.IsTypeAbstract(item.Parsed.TypeDeclarationLine)
                && SourceMemberParser.ExtractTypeScope(item.Parsed.TypeDeclarationLine)
                    .Equals("Public", StringComparison.OrdinalIgnoreCase)
                && HasDefaultConstructor(item.Parsed))
            .Select(item => new WebProjectControlDefinition(names[item.Source], "ContainerControl"));
        return controls.Concat(containers).OrderBy(item => item.ClassName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static void Validate(WebPageLayoutDocument document, IReadOnlyList<WebProjectControlDefinition> availableClasses)
    {
        foreach (var control in document.ControlsPreOrder().Where(control => control.InstanceClass is not null))
        {
            var matching = availableClasses.FirstOrDefault(item => item.ClassName.Equals(control.InstanceClass, StringComparison.OrdinalIgnoreCase));
            // The class name matches ignoring case, but the resolved base type must equal the
            // control's Type.
            if (matching is null || matching.BaseControlType != control.Type)
                throw new WebLayoutFormatException(
                    $"Control '{control.Name}' references unavailable or incompatible project control class '{control.InstanceClass}'. " +
                    $"Use a concrete, non-generic top-level {control.Type} subclass with a public parameterless constructor.");
            // Rewrites the reference to the catalog's spelling of the class name.
            control.InstanceClass = matching.ClassName;
        }
    }
}
