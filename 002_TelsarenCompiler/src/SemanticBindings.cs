/*
 * Defines immutable rename-symbol data; record identities compare by file, offset and kind, so
 * they can serve as keys in the Family set.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public sealed record SourceSymbolIdentity(string File, int Offset, string Kind);

public sealed record RenameSymbol(SourceSymbolIdentity Identity, Token Name, int ScopeId)
{
    public string? Blocker { get; init; }
    /// <summary>
    /// Starts as an empty set rather than null when no initializer sets it.
    /// </summary>
    public ImmutableHashSet<SourceSymbolIdentity> Family { get; init; } =
        ImmutableHashSet<SourceSymbolIdentity>.Empty;
    public string QualifiedName { get; init; } = "";
    public string? ContainingTypeName { get; init; }
    public string ValueTypeName { get; init; } = "";
}
