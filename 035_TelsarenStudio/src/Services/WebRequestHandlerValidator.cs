/*
 * Checks a Web project's HTTP request handler setting against the classes declared in the
 * application sources, and lists the classes that could fill that role. Both paths parse the
 * sources with the compiler's lexer and parser into one case-insensitive map from class name to
 * declaration, skipping files that fail to parse. A class is then judged by walking its superclass
 * chain through that map, by its abstract flag and by its constructors. Validate returns an empty
 * list for non-Web projects and otherwise reports each problem as a CompilationError of the single
 * DiagnosticKind.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public static class WebRequestHandlerValidator
{
    public const string DiagnosticKind = "Web Request Handler";

    public static IReadOnlyList<string> CollectCandidateClassNames(
        IReadOnlyList<SourceFile> applicationSources)
    {
        // The map is built once so the inheritance walk can resolve superclass names declared in
        // other files.
        var declarations = ParseClassDeclarations(applicationSources);
        return declarations.Values
            .Where(candidate =>
                !candidate.Declaration.IsAbstract &&
                InheritsWebRequestHandler(candidate, declarations) &&
                HasAccessibleZeroArgumentConstructor(candidate.Declaration))
            .Select(candidate => candidate.Declaration.Name.Lexeme)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static bool SourceDeclaresClass(SourceFile source, string className)
    {
        if (string.IsNullOrWhiteSpace(className)) return false;
        // Only this one file is parsed; if it has parse errors the result is false even when it
        // does declare the class.
        return ParseClassDeclarations([source]).ContainsKey(className);
    }

    public static IReadOnlyList<CompilationError> Validate(
        TelsarenProject project,
        IReadOnlyList<SourceFile> applicationSources)
    {
        var errors = new List<CompilationError>();
        if (project.Type != ProjectType.Web) return errors;

        // A null or whitespace setting becomes empty and is treated as no handler configured.
        var configured = project.BuildSettings.WebRequestHandler?.Trim() ?? "";
        var hasDefaultWebPage =
            !string.IsNullOrWhiteSpace(project.BuildSettings.DefaultWebPage);
        // With no handler configured, a default WebPage is enough; this branch reports an error
        // only when both are missing.
        if (configured.Length == 0)
        {
            if (!hasDefaultWebPage)
            {
                errors.Add(new CompilationError(
                    DiagnosticKind,
                    "A Web project requires a default WebPage or an HTTP request handler (Project Settings → Web).",
                    "App", 1, 1));
            }
            return errors;
        }

        var declarations = ParseClassDeclarations(applicationSources);
        // The lookup ignores case, and a class in a file with parse errors counts as absent; with
        // no class to point at, the error is placed at "App" 1:1.
        if (!declarations.TryGetValue(configured, out var handler))
        {
            errors.Add(new CompilationError(
                DiagnosticKind,
                $"The configured HTTP request handler class '{configured}' does not exist in this project.",
                "App", 1, 1));
            return errors;
        }

        // The checks from here on are independent, so one class can collect up to three errors,
        // each at its name token.
        if (!InheritsWebRequestHandler(handler, declarations))
        {
            errors.Add(new CompilationError(
                DiagnosticKind,
                $"The configured HTTP request handler class '{configured}' must inherit WebRequestHandler.",
                handler.SourceName, handler.Declaration.Name.Location.Line,
                handler.Declaration.Name.Location.Column));
        }

        if (handler.Declaration.IsAbstract)
        {
            errors.Add(new CompilationError(
                DiagnosticKind,
                $"The configured HTTP request handler class '{configured}' must be concrete.",
                handler.SourceName, handler.Declaration.Name.Location.Line,
                handler.Declaration.Name.Location.Column));
        }

        if (!HasAccessibleZeroArgumentConstructor(handler.Declaration))
        {
            errors.Add(new CompilationError(
                DiagnosticKind,
                $"The configured HTTP request handler class '{configured}' must have an accessible zero-argument constructor.",
                handler.SourceName, handler.Declaration.Name.Location.Line,
                handler.Declaration.Name.Location.Column));
        }

        return errors;
    }

    private static bool InheritsWebRequestHandler(
        ParsedClass handler,
        IReadOnlyDictionary<string, ParsedClass> declarations)
    {
        // Tracks classes already stepped through so a cycle ends the walk: with A extends B and B
        // extends A, revisiting A fails Add and the result is false.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = handler;
        while (current.Declaration.SuperClass is { } superClass &&
               visited.Add(current.Declaration.Name.Lexeme))
        {
            // Only the name is compared, so a superclass named WebRequestHandler suffices without
            // being declared in the sources.
            if (superClass.Lexeme.Equals("WebRequestHandler", StringComparison.OrdinalIgnoreCase))
                return true;
            // The walk stops at the first superclass not declared in the sources.
            if (!declarations.TryGetValue(superClass.Lexeme, out current))
                return false;
        }
        return false;
    }

    private static bool HasAccessibleZeroArgumentConstructor(ClassDeclaration declaration)
    {
        var constructors = declaration.Members.OfType<ConstructorDeclaration>().ToArray();
        // A class with no declared constructor counts as having an accessible zero-argument one.
        if (constructors.Length == 0) return true;
        // A public constructor qualifies when every parameter has a default, e.g. (port = 80); an
        // empty parameter list also passes because All is true on an empty sequence.
        return constructors.Any(constructor =>
            constructor.Access == AccessModifier.Public &&
            constructor.Parameters.All(parameter => parameter.DefaultValue is not null));
    }

    private static IReadOnlyDictionary<string, ParsedClass> ParseClassDeclarations(
        IReadOnlyList<SourceFile> sources)
    {
        var declarations = new Dictionary<string, ParsedClass>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            ParsedSource parsed;
            try
            {
                var lexer = new Lexer(source.Code, source.Name);
                var parser = new Parser(lexer.Tokenize());
                parsed = new ParsedSource(parser.Parse(), parser.HasErrors);
            }
            catch
            {
                // A lexer or parser exception skips the file silently, just like reported parse
                // errors below.
                continue;
            }
            if (parsed.HasErrors) continue;
            foreach (var declaration in parsed.Statements.OfType<ClassDeclaration>())
                declarations[declaration.Name.Lexeme] = new ParsedClass(source.Name, declaration);
        }
        return declarations;
    }

    private sealed record ParsedSource(List<Statement> Statements, bool HasErrors);
    private sealed record ParsedClass(string SourceName, ClassDeclaration Declaration);
}
