using Telsaren.Compiler;
using Telsaren.Studio.Models;

#nullable enable

namespace Telsaren.Studio.Services;

/// <summary>
/// Raw (unqualified) type names offered in a class's superclass picker (PRD §16.6):
/// catalog-registered classes (including catalog-provided ones such as Timer)
/// and classes declared in the project's compilation sources. Classes inside a
/// namespace appear with their QUALIFIED name in the picker, so the class being
/// created is excluded by that qualified name.
/// </summary>
internal static class SuperclassPickerOptions
{
    /// <summary>
    /// Returns the picker's names, deduplicated case-insensitively and sorted by name; the class
    /// declared in sourceFile is left out.
    /// </summary>
    public static List<string> Collect(TelsarenSolution solution, TelsarenProject project, SourceFile sourceFile)
    {
        var target = sourceFile.BuildScope == SourceBuildScope.Test
            ? CompilationTarget.Test
            : CompilationTarget.Application;
        var sources = solution.GetCompilationSourcesWithMap(project, target);
        // Non-mobile test builds get their own catalog; every other case uses the catalog that
        // came with the compilation sources.
        var catalog = target == CompilationTarget.Test &&
                      project.Type != ProjectType.Mobile
            ? TestCompilationService.CreateCatalog(solution, project)
            : sources.BuiltInApiCatalog;
        var names = new HashSet<string>(
            catalog.GetRegisteredTypeNames().Where(catalog.CanInheritType),
            StringComparer.OrdinalIgnoreCase);
        names.Remove(TypeSymbol.URL.Name);
        // Value enums (§3.16) are also registered type names, but a class can't
        // inherit from them — leave the built-in enums (and the package-archive
        // enums CanInheritType admits) out of the picker.
        names.ExceptWith(BuiltInEnumRegistry.All.Select(definition => definition.Type.Name));
        names.ExceptWith(solution.PluginState.GetProjectArchives(solution, project)
            .SelectMany(archive => archive.Api.Enums)
            .Select(definition => definition.Name));

        // Options carry the project's TargetKind and the local target OS, so
        // conditional compilation sees the symbols of the project's target.
        var options = (target == CompilationTarget.Test &&
                       project.Type != ProjectType.Mobile
            ? CompilationOptions.TestBuild
            : CompilationOptions.DebugBuild) with
        {
            Target = project.Type.ToCompilationTargetKind(),
            TargetOS = BuildTargetInfo.GetLocalTargetOS()
        };
        foreach (var processed in ConditionalCompilation.ProcessFiles(sources.Sources, options, catalog))
        {
            // The lexer gets the same options as preprocessing, so it sees the symbols of the
            // project's target.
            var tokens = new Lexer(processed.Source, "Superclass picker", options).Tokenize();
            var program = new Parser(tokens).Parse();
            // Top-level declarations start with an empty scope, so their names stay unqualified.
            Collect(program, "");
        }

        // The source map is matched case-insensitively on the file id; with no match, nothing is
        // removed for the class being created.
        var sourceKey = sources.SourceMap.Values
            .FirstOrDefault(source => source.SourceId.Equals(sourceFile.Id, StringComparison.OrdinalIgnoreCase))
            ?.SourceKey;
        if (sourceKey is not null)
        {
            // The class being created may not inherit itself.
            names.Remove(sourceKey);
            // Also drop the declared class name qualified by the scope of the
            // source's key.
            var classScope = new SourceMemberParser().Parse(sourceFile.Code);
            // Only a class declaration adds a qualified name; other kinds of declaration don't.
            if (classScope is not null && classScope.TypeKeyword == "Class")
            {
                var separator = sourceKey.LastIndexOf('.');
                // Strip the last segment of the source key to get its scope; a key with no dot
                // gives an empty scope, so the bare type name is removed.
                names.Remove(Qualify(
                    separator < 0 ? "" : sourceKey[..separator],
                    classScope.TypeName));
            }
        }

        // The set ignores case, so "Foo" and "foo" appear only once, in whichever casing was added
        // first.
        return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();

        void Collect(IEnumerable<Statement> statements, string scope)
        {
            foreach (var statement in statements)
            {
                switch (statement)
                {
                    case ClassDeclaration classDeclaration:
                        // Modules and namespaces nest, so "A.B" plus "C" yields "A.B.C".
                        names.Add(Qualify(scope, classDeclaration.Name.Lexeme));
                        break;
                    case ModuleDeclaration module:
                        Collect(module.Members, Qualify(scope, module.Name.Lexeme));
                        break;
                    // A class inside a namespace is part of the type space under
                    // its namespace's path (§15.3): picking an inheritance-list
                    // entry offers — and the compiler resolves — the qualified
                    // path, never the bare name at the namespace root.
                    case NamespaceDeclaration ns:
                        Collect(ns.Members, Qualify(scope, ns.FullPath));
                        break;
                }
            }
        }

        static string Qualify(string scope, string name) =>
            scope.Length == 0 ? name : scope + "." + name;
    }
}
