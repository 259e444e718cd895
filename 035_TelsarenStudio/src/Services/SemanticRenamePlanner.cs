/*
 * Holds the inputs and the result of a semantic rename, and replays a compilation with rename
 * edits applied. SemanticRenamePlan carries the old and new names, the declarations and the source
 * edits. SemanticRenamePlanResult wraps either a plan or an error text. RenameAnalysisContext
 * snapshots a CompilationSources and its options. Its Analyze method reruns
 * MultiFileCompiler.Analyze with edits applied to both the compiled and the original texts, Map
 * turns compiler spans back into authored identities, and GeneratedOrigin gives generated files a
 * stable origin key.
 */
using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal sealed record SemanticRenamePlan(
    string OriginalName,
    string ProposedName,
    SourceSymbolIdentity Declaration,
    ImmutableArray<DiagnosticSourceEdit> Edits)
{
    internal ImmutableArray<SourceSymbolIdentity> Declarations { get; init; } = ImmutableArray<SourceSymbolIdentity>.Empty;
    internal ImmutableArray<string> GeneratedReferences { get; init; } = ImmutableArray<string>.Empty;
    internal string QualifiedName { get; init; } = "";
    internal string ContainingTypeName { get; init; }
    /// <summary>
    /// The result is the edit count minus the declarations that have a non-negative offset, clamped
    /// at zero; for example, 5 edits with declarations at offsets 12 and -1 give 5 - 1 = 4.
    /// </summary>
    internal int ReferenceCount => Math.Max(0, Edits.Length - Declarations.Count(d => d.Offset >= 0));
}

internal sealed record SemanticRenamePlanResult(SemanticRenamePlan? Plan, string Error)
{
    /// <summary>
    /// Success looks only at Plan, so a result built with a plan counts as successful whatever its
    /// Error text holds.
    /// </summary>
    internal bool Success => Plan is not null;
    internal static SemanticRenamePlanResult Reject(string reason) => new(null, reason);
}

internal sealed class RenameAnalysisContext
{
    /// <summary>
    /// This is a mutable list copy of Segments, kept for CompilationSourceMapper in Map.
    /// </summary>
    private readonly Dictionary<string, List<NestedSourceSegment>> _mappingSegments;
    private readonly ImmutableDictionary<string, string> _generatedRoots;
    /// <summary>
    /// Owner lookups use exact ordinal matching, while the root lookups below ignore case like the
    /// other per-file dictionaries.
    /// </summary>
    private readonly ImmutableDictionary<string, string> _generatedOwners;

    internal ImmutableArray<(string File, string Text)> Sources { get; }
    internal ImmutableDictionary<string, string> OriginalSources { get; }
    internal ImmutableDictionary<string, ImmutableArray<NestedSourceSegment>> Segments { get; }
    internal ImmutableArray<EventHandlerSourceInfo> Handlers { get; }
    internal ImmutableArray<CompilationError> PreflightErrors { get; }
    internal IBuiltInApiCatalog Catalog { get; }
    internal CompilationOptions Options { get; }
    internal ImmutableDictionary<string, string> SourceIdentities { get; }
    internal ImmutableDictionary<string, string> AuthoredSources { get; }
    internal string ProjectId { get; }

    internal RenameAnalysisContext(
        CompilationSources compilation,
        CompilationOptions options,
        string projectId = "",
        IReadOnlyDictionary<string, string>? generatedRoots = null,
        IReadOnlyDictionary<string, string>? generatedOwners = null)
    {
        ProjectId = projectId;
        _generatedOwners = (generatedOwners ?? new Dictionary<string, string>()).ToImmutableDictionary(StringComparer.Ordinal);
        _generatedRoots = (generatedRoots ?? new Dictionary<string, string>()).ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);
        Sources = compilation.Sources.ToImmutableArray();
        OriginalSources = compilation.RawSourceByFile.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);
        // A file with a source-map entry is identified as "telsaren-source:" plus its SourceId. Any
        // other file keeps its own path as its identity.
        SourceIdentities = compilation.RawSourceByFile.Keys.ToImmutableDictionary(
            key => key,
            key => compilation.SourceMap.TryGetValue(key, out var source) ? "telsaren-source:" + source.SourceId : key,
            StringComparer.OrdinalIgnoreCase);
        // Original text is re-keyed from file path to identity here; two files that map to the
        // same identity make ToImmutableDictionary throw on the duplicate key.
        AuthoredSources = OriginalSources.ToImmutableDictionary(p => SourceIdentities[p.Key], p => p.Value, StringComparer.OrdinalIgnoreCase);
        Segments = compilation.NestedSegments.ToImmutableDictionary(
            p => p.Key,
            p => p.Value.ToImmutableArray(),
            StringComparer.OrdinalIgnoreCase);
        _mappingSegments = Segments.ToDictionary(
            p => p.Key,
            p => p.Value.ToList(),
            StringComparer.OrdinalIgnoreCase);
        // A null EventHandlerSources is treated as having no handlers.
        Handlers = (compilation.EventHandlerSources ?? Array.Empty<EventHandlerSourceInfo>()).ToImmutableArray();
        PreflightErrors = compilation.WebLayoutDiagnostics.ToImmutableArray();
        Catalog = compilation.BuiltInApiCatalog;
        Options = options;
    }

    /// <summary>
    /// Compiled texts take compiledEdits matched by file path. Original texts take originalEdits,
    /// which are addressed by identity and re-addressed to the raw file key before they are
    /// applied. Segments are copied into fresh lists on every call, and any edit that fails to
    /// apply throws out of this method.
    /// </summary>
    internal MultiFileCompiler.AnalysisResult Analyze(
        IReadOnlyList<DiagnosticSourceEdit>? compiledEdits,
        IReadOnlyList<DiagnosticSourceEdit>? originalEdits,
        CancellationToken cancellation)
    {
        return MultiFileCompiler.Analyze(
            Sources
                .Select(s => (s.File, ApplyAuthoredEdits(s.File, s.Text, compiledEdits)))
                .ToList(),
            cancellation,
            OriginalSources.ToDictionary(p => p.Key, p => ApplyAuthoredEdits(
                p.Key,
                p.Value,
                originalEdits?.Where(e => e.File.Equals(SourceIdentities[p.Key], StringComparison.OrdinalIgnoreCase))
                    .Select(e => new DiagnosticSourceEdit(p.Key, e.StartOffset, e.Length, e.ReplacementText, e.ExpectedText))
                    .ToArray()),
                StringComparer.OrdinalIgnoreCase),
            Segments.ToDictionary(
                p => p.Key,
                p => p.Value.ToList(),
                StringComparer.OrdinalIgnoreCase),
            Catalog,
            Options,
            eventHandlerSources: Handlers,
            webLayoutDiagnostics: PreflightErrors);
    }

    /// <summary>
    /// For example, a span in a file whose source-map SourceId is "x" comes back remapped into
    /// original text and labelled "telsaren-source:x". Line, column and offsets are carried over
    /// unchanged.
    /// </summary>
    internal SourceSpan Map(SourceSpan span)
    {
        if (_generatedRoots.ContainsKey(span.File))
        {
            // GeneratedOrigin parses this label back to find the root's owner.
            var label = $"<generated: designer module for {span.File}>";
            return new(new SourceLocation(label, span.Start.Line, span.Start.Column),
                new SourceLocation(label, span.End.Line, span.End.Column), span.StartOffset, span.EndOffset);
        }
        var mapped = CompilationSourceMapper.RemapSpanToOriginalSource(span, _mappingSegments, OriginalSources);
        // A mapped file with no known identity keeps its mapped path.
        if (!SourceIdentities.TryGetValue(mapped.File, out var identity)) return mapped;
        return new(new SourceLocation(identity, mapped.Start.Line, mapped.Start.Column),
            new SourceLocation(identity, mapped.End.Line, mapped.End.Column), mapped.StartOffset, mapped.EndOffset);
    }

    /// <summary>
    /// The checks run in order and the first match wins. A file that matches none of them falls
    /// back to "generated:" plus the project id plus the file name.
    /// </summary>
    internal string GeneratedOrigin(string file)
    {
        if (_generatedOwners.TryGetValue(file, out var owner)) return "generated-desktop:" + owner;
        string rootOwner;
        // The label's prefix and trailing '>' are sliced off to recover the root file name, which
        // is then looked up in the roots dictionary ignoring case.
        if (file.StartsWith("<generated: designer module for ", StringComparison.Ordinal) &&
            file.EndsWith('>') &&
            _generatedRoots.TryGetValue(file["<generated: designer module for ".Length..^1], out rootOwner))
            return "generated-desktop:" + rootOwner;
        if (file == "<generated: App menu bar>") return "generated-settings:" + ProjectId + ":menu-bar";
        if (file == "<generated: App default window>") return "generated-settings:" + ProjectId + ":default-window";
        // A designer-layout file resolves only when its owner also has a source identity;
        // otherwise the later checks are tried.
        if (TelsarenSolution.TryGetGeneratedDesignerLayoutOwner(file, out var desktopOwner) &&
            SourceIdentities.TryGetValue(desktopOwner, out var desktopIdentity)) return "generated-desktop:" + desktopIdentity;
        // Web and mobile layout labels yield the owner file between the prefix and '>', and the
        // result uses that file's identity, not its path.
        if (file.StartsWith("<generated: web layout for ", StringComparison.Ordinal) &&
            file.EndsWith('>') &&
            SourceIdentities.TryGetValue(file["<generated: web layout for ".Length..^1], out owner)) return "generated-web:" + owner;
        if (file.StartsWith("<generated: mobile layout for ", StringComparison.Ordinal) &&
            file.EndsWith('>') &&
            SourceIdentities.TryGetValue(file["<generated: mobile layout for ".Length..^1], out owner)) return "generated-mobile:" + owner;
        if (file == "<generated: mobile navigation>") return "generated-settings:" + ProjectId + ":mobile-navigation";
        return "generated:" + ProjectId + ":" + file;
    }
    internal static string ApplyAuthoredEdits(string file, string text, IReadOnlyList<DiagnosticSourceEdit>? edits)
    {
        // Edits are matched to the file ignoring case. A null or empty match returns the text
        // untouched without calling the applier.
        var relevant = edits?.Where(e => e.File.Equals(file, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (relevant is null || relevant.Length == 0) return text;
        // The edits keep the text they expect to replace, the stale-edit guard the applier
        // requires.
        var result = SourceTextEditApplier.Apply(file, text, relevant);
        // A rejected edit set surfaces as an InvalidOperationException carrying the applier's
        // error text.
        if (!result.Success) throw new InvalidOperationException(result.Error);
        return result.Text;
    }
}
