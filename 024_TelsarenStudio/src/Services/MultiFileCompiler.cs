using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Testing;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// The Studio's compile entry for a whole project. Analyze runs conditional compilation over every
/// source file, lexes and parses each one, then type-checks all their statements as one programme;
/// EmitBytecode turns an analysis without errors into VM bytecode. Compile does both. Diagnostics
/// keep the positions of the compiled sources; callers map them to the authored files.
/// </summary>
public static class MultiFileCompiler
{
    /// <summary>One Pragma statement found while parsing, with the place it was written.</summary>
    public sealed record PragmaInfo(string PragmaType, string Message, string File, int Line, int Column);

    /// <summary>
    /// What one checked pass found. Programme is set only when type checking succeeded; it is the
    /// immutable snapshot that emitters read.
    /// </summary>
    public sealed class AnalysisResult
    {
        public IReadOnlyList<CompilationError> Errors { get; init; } = [];
        public IReadOnlyList<CompilationError> Warnings { get; init; } = [];
        public IReadOnlyList<PragmaInfo> Pragmas { get; init; } = [];
        public TypeCheckResult? TypeCheckResult { get; init; }
        public CheckedProgramme? Programme { get; init; }
        public TestManifest? TestManifest { get; init; }
        internal IBuiltInApiCatalog BuiltInApiCatalog { get; init; } = null!;
        internal IReadOnlyDictionary<string, List<NestedSourceSegment>>? NestedSegments { get; init; }
    }

    /// <summary>Function is null whenever Errors is not empty.</summary>
    public sealed record CompileResult(
        TelsarenFunction? Function,
        List<CompilationError> Errors,
        TypeCheckResult? TypeCheckResult,
        List<PragmaInfo>? Pragmas,
        List<CompilationError>? Warnings = null,
        TestManifest? TestManifest = null)
    {
        public CheckedProgramme? Programme { get; init; }
    }

    public static CompileResult Compile(
        IReadOnlyList<(string FileName, string Source)> sources,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? rawSources = null,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null,
        CompilationInstrumentation instrumentation = CompilationInstrumentation.None,
        IBuiltInApiCatalog? builtInApiCatalog = null,
        CompilationOptions? options = null,
        TestDiscoveryContext? testDiscoveryContext = null,
        IReadOnlyList<EventHandlerSourceInfo>? eventHandlerSources = null,
        IReadOnlyList<CompilationError>? webLayoutDiagnostics = null,
        IReadOnlyList<CompilationError>? preflightDiagnostics = null)
    {
        var analysis = Analyze(sources, cancellationToken, rawSources, nestedSegments, builtInApiCatalog, options,
            testDiscoveryContext, eventHandlerSources, webLayoutDiagnostics, preflightDiagnostics);
        return EmitBytecode(analysis, cancellationToken, instrumentation);
    }

    public static AnalysisResult Analyze(
        IReadOnlyList<(string FileName, string Source)> sources,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? rawSources = null,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null,
        IBuiltInApiCatalog? builtInApiCatalog = null,
        CompilationOptions? options = null,
        TestDiscoveryContext? testDiscoveryContext = null,
        IReadOnlyList<EventHandlerSourceInfo>? eventHandlerSources = null,
        IReadOnlyList<CompilationError>? webLayoutDiagnostics = null,
        IReadOnlyList<CompilationError>? preflightDiagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        options ??= CompilationOptions.DebugBuild;
        var catalog = builtInApiCatalog ?? Telsaren.StdLib.StdLibMetadata.ApplicationCatalog;
        // Diagnostics found before this pass (layout checks, preflight) lead their lists; their
        // errors block emission like the compiler's own.
        var earlier = (preflightDiagnostics ?? []).Concat(webLayoutDiagnostics ?? []).ToList();
        var errors = earlier.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
        var warnings = earlier.Where(d => d.Severity != DiagnosticSeverity.Error).ToList();
        var pragmas = new List<PragmaStatement>();
        var statements = new List<Statement>();

        cancellationToken.ThrowIfCancellationRequested();
        // Conditional constants are project-wide, so every file is preprocessed together.
        var preprocessed = ConditionalCompilation.ProcessFiles(sources, options, catalog);
        bool syntaxFailed = false;
        for (int i = 0; i < sources.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = sources[i].FileName;
            errors.AddRange(preprocessed[i].Errors.Select(e => ToError("Syntax Error", e, DiagnosticSeverity.Error)));
            var lexer = new Lexer(preprocessed[i].Source, file, options, sourceIsPreprocessed: true, builtInApiCatalog: catalog);
            var tokens = lexer.Tokenize();
            if (lexer.HasErrors || preprocessed[i].Errors.Count > 0)
            {
                errors.AddRange(lexer.Errors.Select(e => ToError("Syntax Error", e, DiagnosticSeverity.Error)));
                syntaxFailed = true;
                continue;
            }

            var parser = new Parser(tokens);
            var parsed = parser.Parse();
            pragmas.AddRange(parser.Pragmas);
            if (parser.HasErrors)
            {
                errors.AddRange(parser.Errors.Select(e => ToError("Parse Error", e, DiagnosticSeverity.Error)));
                syntaxFailed = true;
                continue;
            }
            statements.AddRange(parsed);
        }

        var pragmaInfos = pragmas
            .Select(p => new PragmaInfo(p.PragmaType, p.Message, p.Location.File, p.Location.Line, p.Location.Column))
            .ToList();
        // A file that does not parse leaves the programme incomplete, so type checking waits for it.
        if (syntaxFailed)
            return new AnalysisResult { Errors = errors, Warnings = warnings, Pragmas = pragmaInfos, BuiltInApiCatalog = catalog, NestedSegments = nestedSegments };

        cancellationToken.ThrowIfCancellationRequested();
        var compiledSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (fileName, source) in sources)
            compiledSources[fileName] = source;
        var typeCheckResult = new TypeChecker(catalog, compiledSources, eventHandlerSources).Check(statements);
        errors.AddRange(typeCheckResult.Errors.Select(e => ToError("Type Error", e, DiagnosticSeverity.Error)));
        warnings.AddRange(typeCheckResult.Warnings.Select(w => ToError("Warning", w, DiagnosticSeverity.Warning) with
        {
            Length = w.Length,
            Category = w.Category
        }));

        TestManifest? manifest = null;
        if (testDiscoveryContext is not null && !typeCheckResult.HasErrors)
        {
            var discovery = TestDiscoverer.Discover(statements, typeCheckResult, testDiscoveryContext);
            manifest = discovery.Manifest;
            errors.AddRange(discovery.Diagnostics.Select(d =>
                new CompilationError("Test Error", d.Message, d.Location.File, d.Location.Line, d.Location.Column)
                {
                    Code = d.Code,
                    Length = d.Length,
                    Severity = DiagnosticSeverity.Error
                }));
        }

        CheckedProgramme? programme = null;
        if (!typeCheckResult.HasErrors)
        {
            var segments = nestedSegments?.ToDictionary(
                p => p.Key,
                p => (IReadOnlyList<CheckedSourceSegment>)p.Value
                    .Select(s => new CheckedSourceSegment(s.ChildFile, s.StartLine, s.LineCount, s.InsertedLineCount))
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
            programme = CheckedProgramme.Capture(statements, typeCheckResult, options, compiledSources, rawSources, segments,
                pragmas.Select(p => new CheckedPragma(p.PragmaType, p.Message, p.Targets.Select(t => t.Lexeme).ToList(), p.Location)));
        }

        return new AnalysisResult
        {
            Errors = errors,
            Warnings = warnings,
            Pragmas = pragmaInfos,
            TypeCheckResult = typeCheckResult,
            Programme = programme,
            TestManifest = manifest,
            BuiltInApiCatalog = catalog,
            NestedSegments = nestedSegments
        };
    }

    /// <summary>
    /// Emits bytecode from a fresh copy of the analysed programme, so one analysis can be emitted
    /// more than once. An analysis with errors gives no function.
    /// </summary>
    public static CompileResult EmitBytecode(
        AnalysisResult analysis,
        CancellationToken cancellationToken,
        CompilationInstrumentation instrumentation = CompilationInstrumentation.None)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        var errors = analysis.Errors.ToList();
        TelsarenFunction? function = null;
        if (analysis.Programme is not null && errors.Count == 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var input = analysis.Programme.CreateEmissionInput();
            var emitter = new BytecodeEmitter(input.Facts, instrumentation, analysis.BuiltInApiCatalog);
            function = emitter.Compile(input.Statements);
            if (emitter.HasErrors)
            {
                errors.AddRange(emitter.Errors.Select(e => ToError("Compile Error", e, DiagnosticSeverity.Error)));
                function = null;
            }
            else
            {
                // Runtime locations then name the authored file rather than the merged source.
                CompilationSourceMapper.RemapFunctionSourceMaps(function, analysis.NestedSegments);
            }
        }

        return new CompileResult(function, errors, analysis.TypeCheckResult, analysis.Pragmas.ToList(),
            analysis.Warnings.ToList(), analysis.TestManifest)
        {
            Programme = analysis.Programme
        };
    }

    private static CompilationError ToError(string phase, IStructuredDiagnostic diagnostic, DiagnosticSeverity severity)
    {
        var start = diagnostic.Span.Start;
        return new CompilationError(phase, diagnostic.Message, start.File, start.Line, start.Column)
        {
            Code = diagnostic.Code,
            Span = diagnostic.Span,
            Fixes = diagnostic.Fixes,
            RelatedSpans = diagnostic.RelatedSpans,
            Severity = severity
        };
    }
}
