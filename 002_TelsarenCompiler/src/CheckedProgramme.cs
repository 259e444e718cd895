using System.Collections.ObjectModel;

namespace Telsaren.Compiler;

public sealed class CheckedProgramme
{
    private readonly List<Statement> _statements;
    private readonly TypeCheckResult _facts;
    private readonly IReadOnlyDictionary<AstNode, CheckedNodeIdentity> _identities;
    private readonly IReadOnlyDictionary<Parameter, string> _parameterIds;

    public CompilationOptions Options { get; }
    public IReadOnlyList<CheckedSource> Sources { get; }
    public IReadOnlyDictionary<string, string> OriginalSources { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<CheckedSourceSegment>> SourceSegments { get; }
    public IReadOnlyList<CheckedPragma> Pragmas { get; }
    public bool HasErrors => _facts.HasErrors;

    private CheckedProgramme(List<Statement> statements, TypeCheckResult facts, CompilationOptions options,
        IReadOnlyList<CheckedSource> sources, IReadOnlyDictionary<string, string> originalSources,
        IReadOnlyDictionary<string, IReadOnlyList<CheckedSourceSegment>> segments, IEnumerable<CheckedPragma> pragmas)
    {
        // Reuses the facts' catalog when it already is a BuiltInApiCatalog; otherwise a
        // BuiltInApiCatalog is built from it.
        var copier = new AnalysisSnapshotCopier { CatalogSnapshot = facts.BuiltInApiCatalog as BuiltInApiCatalog ?? new BuiltInApiCatalog(facts.BuiltInApiCatalog) };
        _statements = statements.Select(copier.Node).ToList();
        _facts = copier.Copy(facts);
        Options = options; Sources = Array.AsReadOnly(sources.ToArray());
        OriginalSources = new ReadOnlyDictionary<string, string>(originalSources.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
        // A null segment map becomes empty, and each segment list is turned into a read-only
        // array.
        SourceSegments = new ReadOnlyDictionary<string, IReadOnlyList<CheckedSourceSegment>>((segments ?? new Dictionary<string, IReadOnlyList<CheckedSourceSegment>>()).ToDictionary(p => p.Key, p => (IReadOnlyList<CheckedSourceSegment>)Array.AsReadOnly(p.Value.ToArray()), StringComparer.OrdinalIgnoreCase));
        Pragmas = Array.AsReadOnly((pragmas ?? Array.Empty<CheckedPragma>()).ToArray());
        var sourceIds = Sources.ToDictionary(s => s.File, s => s.Id, StringComparer.OrdinalIgnoreCase);
        // Ids follow the order of the copier's nodes, so the third node gets "n2"; a node whose
        // file is not among the captured sources gets the source id "synthetic".
        _identities = new ReadOnlyDictionary<AstNode, CheckedNodeIdentity>(copier.Nodes.Values.Select((node, index) => (node, new CheckedNodeIdentity($"n{index}", sourceIds.GetValueOrDefault(node.Location.File, "synthetic"), node.GetType().Name, node.Span))).ToDictionary(p => p.node, p => p.Item2));
        // Parameters are numbered the same way, for example "p0" and "p1".
        _parameterIds = new ReadOnlyDictionary<Parameter, string>(copier.Parameters.Values.Select((parameter, index) => (parameter, $"p{index}")).ToDictionary(p => p.parameter, p => p.Item2));
    }

    public static CheckedProgramme Capture(List<Statement> statements, TypeCheckResult facts, CompilationOptions options,
        IReadOnlyDictionary<string, string> compiledSources, IReadOnlyDictionary<string, string>? originalSources = null,
        IReadOnlyDictionary<string, IReadOnlyList<CheckedSourceSegment>>? sourceSegments = null,
        IEnumerable<CheckedPragma>? pragmas = null)
    {
        // Files are sorted by name ignoring case before numbering, so "Beta" and "alpha" become
        // alpha as s0 and Beta as s1. A file with no original text uses its compiled text instead.
        var sources = compiledSources.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select((p, index) => new CheckedSource($"s{index}", p.Key, p.Value, originalSources?.GetValueOrDefault(p.Key) ?? p.Value)).ToArray();
        // Without originals, the compiled texts serve as the original sources.
        return new CheckedProgramme(statements, facts, options, sources, originalSources ?? compiledSources, sourceSegments, pragmas);
    }

    public CheckedEmissionInput CreateEmissionInput()
    {
        var copier = new AnalysisSnapshotCopier();
        var statements = _statements.Select(copier.Node).ToList();
        var facts = copier.Copy(_facts);
        // The emitter consumes identities attached to the copied AST.
        var identities = new ReadOnlyDictionary<AstNode, CheckedNodeIdentity>(copier.Nodes.ToDictionary(p => p.Value, p => _identities[p.Key]));
        var parameterIds = new ReadOnlyDictionary<Parameter, string>(copier.Parameters.ToDictionary(p => p.Value, p => _parameterIds[p.Key]));
        return new CheckedEmissionInput(statements, facts, identities, parameterIds);
    }
}



/// <summary>Semantic input given to backend emitters; the captured source ASTs stay hidden.</summary>
public sealed record CheckedEmissionInput(List<Statement> Statements, TypeCheckResult Facts,
    IReadOnlyDictionary<AstNode, CheckedNodeIdentity> NodeIdentities,
    IReadOnlyDictionary<Parameter, string> ParameterIds);
