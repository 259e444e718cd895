namespace Telsaren.Compiler.CSharp;

/// <summary>
/// Output of code generation, with source points and a per-line map linking generated text back to
/// the original source. Library requirements default to empty; the method catalog may be null.
/// </summary>
public sealed record GeneratedSource(
    string Text,
    System.Collections.Immutable.ImmutableArray<BoundSourcePoint> SourcePoints,
    System.Collections.Immutable.ImmutableArray<GeneratedLineSource> LineMap)
{
    /// <summary>
    /// Exact AOT library members this generated source requires.
    /// </summary>
    public CompiledLibraryRequirements LibraryRequirements { get; init; } = CompiledLibraryRequirements.Empty;

    /// <summary>
    /// Catalog of compiler-known method targets.
    /// </summary>
    public string? MethodCatalogJson { get; init; }
}
