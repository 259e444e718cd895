using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

/// <summary>
/// Checks a workspace rename the way <see cref="SemanticReferenceIndex.PreservesBindings"/> checks
/// one file set, but across regenerated sources: every binding and declaration is first mapped
/// back to its authored source, then the planned edits shift the "before" offsets, and the two
/// sides must then hold the same bindings and the same declarations.
/// </summary>
internal static class SemanticWorkspaceBindingComparer
{
    public static bool PreservesBindings(
        RenameAnalysisContext beforeContext, SemanticReferenceIndex before,
        RenameAnalysisContext afterContext, SemanticReferenceIndex after,
        IReadOnlyList<DiagnosticSourceEdit> edits)
    {
        var offsets = new SourceEditOffsetMap(edits);
        var beforeDeclarations = StableDeclarations(beforeContext, before, identity => identity.Offset < 0
            ? identity
            : identity with { Offset = offsets.Map(identity.File, identity.Offset) });
        var afterDeclarations = StableDeclarations(afterContext, after, identity => identity);

        var beforeBindings = AuthoredBindings(beforeContext, before, beforeDeclarations, (file, offset) => offsets.Map(file, offset));
        var afterBindings = AuthoredBindings(afterContext, after, afterDeclarations, (_, offset) => offset);
        return beforeBindings.SetEquals(afterBindings)
               && beforeDeclarations.Values.ToHashSet().SetEquals(afterDeclarations.Values);
    }

    private static Dictionary<SourceSymbolIdentity, SourceSymbolIdentity> StableDeclarations(
        RenameAnalysisContext context, SemanticReferenceIndex index, Func<SourceSymbolIdentity, SourceSymbolIdentity> shift)
    {
        var declarations = new Dictionary<SourceSymbolIdentity, SourceSymbolIdentity>();
        foreach (var symbol in index.Symbols)
        {
            if (SemanticRenamePlanner.ToStableIdentity(context, symbol) is { } stable)
                declarations[symbol.Identity] = shift(stable);
        }
        return declarations;
    }

    /// <summary>Only occurrences that map into authored sources are compared; generated code is regenerated.</summary>
    private static HashSet<(string File, int Offset, SourceSymbolIdentity? Declaration, string? Contract)> AuthoredBindings(
        RenameAnalysisContext context, SemanticReferenceIndex index,
        IReadOnlyDictionary<SourceSymbolIdentity, SourceSymbolIdentity> declarations, Func<string, int, int> shift)
    {
        var bindings = new HashSet<(string, int, SourceSymbolIdentity?, string?)>();
        foreach (var binding in index.Bindings)
        {
            var span = context.Map(binding.Span);
            if (!span.HasOffsets || !context.AuthoredSources.ContainsKey(span.File))
                continue;
            var declaration = binding.Declaration is not null && declarations.TryGetValue(binding.Declaration, out var stable)
                ? stable
                : binding.Declaration;
            bindings.Add((span.File, shift(span.File, span.StartOffset), declaration, binding.Contract));
        }
        return bindings;
    }
}
