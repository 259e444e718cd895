/*
 * Checks a project's mobile configuration and sources and returns every problem found as a
 * compilation error, without throwing. Navigation reference diagnostics are gathered for any
 * project with navigation metadata, and the remaining checks run only for Mobile projects.
 * Application-scope sources from the solution's shared code and the project are parsed once into
 * two maps: classes by name and declarations by source. These maps feed the App class, page class
 * and root page checks. Root pages come from the navigation tree when it validates cleanly, or
 * from DefaultMobilePage when there is no navigation metadata.
 */
namespace Telsaren.Studio.Services;

using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

public static class MobileProjectValidator
{
    public static IReadOnlyList<CompilationError> Validate(TelsarenSolution solution, TelsarenProject project)
    {
        var errors = new List<CompilationError>();

        // Navigation diagnostics are collected before the project type check, so non-Mobile
        // projects still get them.
        var navigation = project.Metadata.MobileNavigation;
        if (navigation is not null)
        {
            foreach (var diagnostic in navigation.ValidateReferences(project, solution.SharedImageAssets))
            {
                Add(diagnostic.Code, diagnostic.Message);
            }
        }

        if (project.Type != ProjectType.Mobile)
        {
            return errors;
        }
        if (project.BuildSettings.WorkerProjectIds.Count > 0)
        {
            Add("mob.reference.unsupported", "Mobile projects cannot reference Worker projects. Use portable shared code instead.");
        }

        // Concat is lazy and is enumerated twice below. Shared code comes first, so for duplicate
        // class names the shared declaration is the one kept in the class map.
        var availableSources = solution.SharedCode.Concat(project.Sources);
        foreach (var source in availableSources)
        {
            if (source.BuildScope != SourceBuildScope.Application)
            {
                continue;
            }
            var supported = source.Kind is SourceKind.Class or SourceKind.WebPage
                or SourceKind.WebContainer or SourceKind.MobilePage;
            // Because && binds tighter than ||, this reports any unsupported kind, and also a
            // MobilePage that lives in shared code instead of the project.
            if (!supported || source.Kind == SourceKind.MobilePage && solution.SharedCode.Contains(source))
            {
                Add("mob.source.unsupported", $"Source '{source.Name}' of kind {source.Kind} is not supported here. Mobile pages must belong to the Mobile project.", source.Name);
            }
        }

        var applicationSources = availableSources
            .Where(source => source.BuildScope == SourceBuildScope.Application)
            .ToArray();
        // Names are compared ignoring case, and TryAdd keeps the first declaration of a name, so a
        // later "app" does not replace "App".
        var classes = new Dictionary<string, ClassDeclaration>(StringComparer.OrdinalIgnoreCase);
        var declarationsBySource = new Dictionary<SourceFile, List<ClassDeclaration>>();
        foreach (var source in applicationSources)
        {
            var lexer = new Lexer(source.Code, source.Name);
            var parser = new Parser(lexer.Tokenize());
            // Only top-level class declarations are kept; other parsed items are ignored.
            var declarations = parser.Parse().OfType<ClassDeclaration>().ToList();
            declarationsBySource[source] = declarations;
            foreach (var declaration in declarations)
            {
                classes.TryAdd(declaration.Name.Lexeme, declaration);
            }
        }

        // App must exist and its base chain must reach MobileApplication, either directly or
        // through other parsed classes.
        if (!classes.TryGetValue("App", out var app) || !Inherits(app, "MobileApplication", classes))
        {
            Add("mob.application.invalid", "A Mobile project requires an App class inheriting MobileApplication.");
        }

        foreach (var page in project.Sources.Where(source => source.Kind == SourceKind.MobilePage && source.BuildScope == SourceBuildScope.Application))
        {
            // A page must parse to exactly one class whose name matches the source name ignoring
            // case. For example, source "Home" declaring "home : MobilePage" passes, but two
            // classes or a name mismatch fail.
            if (!declarationsBySource.TryGetValue(page, out var declarations)
                || declarations.Count != 1
                || !declarations[0].Name.Lexeme.Equals(page.Name, StringComparison.OrdinalIgnoreCase)
                || !Inherits(declarations[0], "MobilePage", classes))
            {
                Add("mob.page.invalid", $"MobilePage source '{page.Name}' must declare its named class inheriting MobilePage.", page.Name);
            }
        }

        if (navigation is null)
        {
            var legacyRoot = project.BuildSettings.DefaultMobilePage;
            var roots = project.Sources.Where(source =>
                source.Kind == SourceKind.MobilePage
                && source.BuildScope == SourceBuildScope.Application
                && source.Name.Equals(legacyRoot, StringComparison.OrdinalIgnoreCase)).ToArray();
            // There must be exactly one match. Pages named "Main" and "MAIN" give two matches and
            // fail, and so does a blank setting.
            if (string.IsNullOrWhiteSpace(legacyRoot) || roots.Length != 1)
            {
                Add("mob.navigation.invalid-reference", "DefaultMobilePage must name one application MobilePage in this project.");
            }
            else
            {
                ValidateRootSource(roots[0], declarationsBySource, errors);
            }
        }
        else if (navigation.Validate().Count == 0)
        {
            // Root checks run only when navigation validation reports no issues. Distinct makes a
            // page referenced by several nodes checked once.
            foreach (var guid in EnumerateNodes(navigation.Root)
                .Where(node => node.SourceId is not null)
                .Select(node => node.SourceId!.Value)
                .Distinct())
            {
                // Source ids that do not parse as a Guid never match, and a Guid with no matching
                // source is skipped here.
                var source = project.Sources.FirstOrDefault(candidate =>
                    Guid.TryParse(candidate.Id, out var id) && id == guid);
                if (source is not null)
                {
                    ValidateRootSource(source, declarationsBySource, errors);
                }
            }
        }

        return errors;

        void Add(string code, string message, string source = "App") => errors.Add(new(
            "Mobile Project", message, source, 1, 1)
        { Code = code });
    }

    private static void ValidateRootSource(
        SourceFile source,
        Dictionary<SourceFile, List<ClassDeclaration>> declarationsBySource,
        List<CompilationError> errors)
    {
        // Returns without adding an error when the source did not parse to exactly one class.
        if (!declarationsBySource.TryGetValue(source, out var declarations) || declarations.Count != 1)
        {
            return;
        }
        var declaration = declarations[0];
        var constructors = declaration.Members.OfType<ConstructorDeclaration>().ToArray();
        var hasUsableConstructor = constructors.Any(constructor =>
            constructor.Access == AccessModifier.Public
            && constructor.Parameters.All(parameter => parameter.IsOptional || parameter.IsParamArray));
        // A class with no declared constructors counts as constructible. Otherwise it needs a
        // public constructor whose parameters are all optional or params, so "(int x = 0)"
        // qualifies and a private parameterless one does not.
        if (declaration.IsAbstract || constructors.Length > 0 && !hasUsableConstructor)
        {
            errors.Add(new(
                "Mobile Project",
                $"Root page '{source.Name}' must be concrete and constructible without arguments.",
                source.Name,
                1,
                1)
            { Code = "mob.navigation.invalid-reference" });
        }
    }

    /// <summary>
    /// Yields nodes depth-first in pre-order, starting with the node passed in, through nested
    /// iterators.
    /// </summary>
    internal static IEnumerable<MobileNavigationNode> EnumerateNodes(MobileNavigationNode node)
    {
        yield return node;
        foreach (var child in node.Children)
        {
            foreach (var descendant in EnumerateNodes(child))
            {
                yield return descendant;
            }
        }
    }

    private static bool Inherits(
        ClassDeclaration declaration,
        string required,
        IReadOnlyDictionary<string, ClassDeclaration> classes)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks the superclass names upward. The seen set ends the loop on a cycle such as A : B,
        // B : A, and the walk stops with false when a base name is not a parsed class and does not
        // equal the required name.
        while (declaration.SuperClass is { } superClass && seen.Add(declaration.Name.Lexeme))
        {
            if (superClass.Lexeme.Equals(required, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!classes.TryGetValue(superClass.Lexeme, out declaration))
            {
                break;
            }
        }
        return false;
    }
}
