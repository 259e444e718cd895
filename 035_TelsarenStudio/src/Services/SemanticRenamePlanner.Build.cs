/*
 * Plans an identifier rename across several analysis contexts. It finds the contexts that author
 * the requested file and resolves the token at the offset, or a named designer control or type, to
 * one stable declaration identity. It then asks each context's reference index for edits and maps
 * them back to authored files. Each edit is checked against freshly lexed tokens and merged by
 * location, so all contexts must agree, and scoped symbols are recompiled to confirm their
 * bindings survive. References that land in generated designer code are recorded by origin instead
 * of edited, and ToStableIdentity supplies the context-independent key that lets selections and
 * declarations from different contexts be compared.
 */
using Telsaren.Compiler;
using System.Collections.Immutable;

namespace Telsaren.Studio.Services;

internal static class SemanticRenamePlanner
{
    /// <summary>
    /// Returns a rejected result with a message at the first failed check, otherwise a plan and an
    /// empty message. When designerTypeName is set it wins over designerName, and either one
    /// replaces offset-based selection. A null proposedName yields a plan whose new name is the
    /// original spelling.
    /// </summary>
    internal static SemanticRenamePlanResult Build(IReadOnlyList<RenameAnalysisContext> contexts, string sourceFile, int offset,
        string proposedName, CancellationToken cancellation = default, string? designerName = null, string? designerTypeName = null)
    {
        // Only contexts that author sourceFile take part, so every edit in the plan comes from
        // these contexts.
        RenameAnalysisContext[] affected = contexts.Where(c => c.AuthoredSources.ContainsKey(sourceFile)).ToArray();
        if (affected.Length == 0) return SemanticRenamePlanResult.Reject("The source is outside the captured project contexts.");
        if (CompilationSourceMapper.IsGeneratedSourceFile(sourceFile))
            return SemanticRenamePlanResult.Reject("The generated declaration has no independently editable source.");
        // Each project and target pair is checked for build-configuration coverage on its own.
        var families = affected
            .GroupBy(c => (c.ProjectId, c.Options.Target))
            .ToArray();
        // For example, a family holding only Debug and Release contexts is rejected when any
        // source line starts with #If, because none of its contexts has IsTestBuild set; the line
        // test ignores leading whitespace and case.
        foreach (IGrouping<(string, CompilationTargetKind), RenameAnalysisContext> family in families)
        {
            // Conditional directives are project-policy dependent. A project
            // whose sources use them must therefore be planned across its
            // Debug, Release and Test contexts.
            if (family.Any(c => c.Sources.Any(s => s.Text.Split('\n').Any(l => l.TrimStart().StartsWith("#If", StringComparison.OrdinalIgnoreCase))))
                && !(family.Any(c => !c.Options.IsDebugBuild && !c.Options.IsTestBuild)
                    && family.Any(c => c.Options.IsDebugBuild && !c.Options.IsTestBuild)
                    && family.Any(c => c.Options.IsTestBuild)))
                return SemanticRenamePlanResult.Reject("A conditionally compiled rename requires Debug, Release and Test contexts.");
        }
        // Each entry keeps the context, its reference index and the symbols the request resolved
        // to there, so the second pass reuses the index instead of analysing again.
        var analyzed = new List<(RenameAnalysisContext Context, SemanticReferenceIndex Index, RenameSymbol[] Selected)>();
        foreach (RenameAnalysisContext context in affected)
        {
            cancellation.ThrowIfCancellationRequested();
            // Null edit arguments analyse the sources as they stand; the same method is called
            // again below with edits to test the renamed text.
            var result = context.Analyze(null, null, cancellation);
            // A compile error in any affected context aborts the plan, because the reference index
            // is built only from an error-free programme.
            if (result.Errors.Count > 0 || result.Programme == null) return SemanticRenamePlanResult.Reject("Resolve compilation errors in the affected project before renaming a symbol: " + result.Errors.FirstOrDefault()?.Message);
            var index = SemanticReferenceIndex.Create(result.Programme, cancellation);
            var symbols = index.Symbols.ToDictionary(s => s.Identity);
            // Designer paths match a case-insensitive name and need a designer identity whose File
            // equals sourceFile. The offset path picks bindings whose mapped span contains offset
            // on a half-open range: a span mapped to 40..45 matches offsets 40 to 44 but not 45.
            // Each binding's declaration is then looked up as a symbol, and OfType drops
            // declarations with no symbol.
            var selected = designerTypeName != null
                ? index.Symbols.Where(s => s.Identity.Kind == "Type" && s.Name.Lexeme.Equals(designerTypeName, StringComparison.OrdinalIgnoreCase)
                    && ToStableIdentity(context, s) is { Kind: "DesignerType" } control && control.File == sourceFile).ToArray()
                : designerName != null
                ? index.Symbols.Where(s => s.Identity.Kind == "Property" && s.Name.Lexeme.Equals(designerName, StringComparison.OrdinalIgnoreCase)
                    && ToStableIdentity(context, s) is { Kind: "DesignerControl" } control && control.File == sourceFile).ToArray()
                : index.Bindings.Where(b => b.Declaration != null)
                    .Select(b => (Binding: b, Span: context.Map(b.Span)))
                    .Where(b => b.Span.HasOffsets && b.Span.File.Equals(sourceFile, StringComparison.OrdinalIgnoreCase) && b.Span.StartOffset <= offset && offset < b.Span.EndOffset)
                    .Select(b => symbols.GetValueOrDefault(b.Binding.Declaration!)).OfType<RenameSymbol>()
                    .Distinct().ToArray();
            analyzed.Add((context, index, selected));
        }
        // Reducing selections to stable identities lets the same declaration seen by several
        // configurations collapse to one entry; two identities mean the contexts disagree, and
        // none or a lone null means nothing editable was hit.
        SourceSymbolIdentity?[] selectedIdentities = analyzed.SelectMany(a => a.Selected.Select(s => ToStableIdentity(a.Context, s))).Distinct().ToArray();
        if (selectedIdentities.Length != 1 || selectedIdentities[0] == null) return SemanticRenamePlanResult.Reject(selectedIdentities.Length > 1
            ? "The selected token resolves to different declarations in its project contexts."
            : "This token does not resolve to a supported editable source declaration or designer control.");
        // This spelling is needed below to tell designer symbols apart, since they share one
        // identity per owner.
        string selectedName = analyzed.SelectMany(a => a.Selected).First().Name.Lexeme;
        // Keyed by authored file and start offset so edits that several contexts produce for the
        // same identifier merge into one.
        var editsByLocation = new Dictionary<(string, int), DiagnosticSourceEdit>();
        SourceSymbolIdentity? selectedIdentity = null;
        var declarations = new HashSet<SourceSymbolIdentity>();
        var generatedReferences = new HashSet<string>(StringComparer.Ordinal);
        string qualifiedName = "";
        string? containingTypeName = null, originalSelectedName = null;
        foreach ((RenameAnalysisContext context, SemanticReferenceIndex index, _) in analyzed)
        {
            cancellation.ThrowIfCancellationRequested();
            // For designer identities the name filter is required, because every Property or every
            // Type from the same generated owner maps to one identity.
            RenameSymbol[] selected = index.Symbols.Where(s => ToStableIdentity(context, s) == selectedIdentities[0]
                && (selectedIdentities[0]!.Kind is not ("DesignerControl" or "DesignerType") || s.Name.Lexeme.Equals(selectedName, StringComparison.OrdinalIgnoreCase))).ToArray();
            // A context where the declaration is absent adds no edits and is not an error.
            if (selected.Length == 0) continue;
            if (selected.Length != 1) return SemanticRenamePlanResult.Reject("The declaration is ambiguous in an affected compilation context.");
            RenameSymbol symbol = selected[0];
            selectedIdentity = selectedIdentities[0];
            // originalSelectedName comes from the first context that finds the symbol, while
            // qualifiedName and containingTypeName end up from the last such context.
            originalSelectedName ??= symbol.Name.Lexeme;
            qualifiedName = symbol.QualifiedName;
            containingTypeName = symbol.ContainingTypeName;
            string replacement = proposedName ?? originalSelectedName;
            // Every family member that maps to a stable identity is reported as a declaration,
            // alongside declarations found among the edits below.
            foreach (RenameSymbol alias in index.Symbols.Where(s => symbol.Family.Contains(s.Identity)))
            {
                SourceSymbolIdentity? stable = ToStableIdentity(context, alias);
                if (stable != null) declarations.Add(stable);
            }
            ImmutableArray<DiagnosticSourceEdit> edits;
            // Argument and invalid-operation failures from edit creation become rejections
            // carrying their message; any other exception propagates.
            try { edits = index.CreateEdits(symbol, replacement, cancellation); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return SemanticRenamePlanResult.Reject(ex.Message); }
            var localEdits = new List<DiagnosticSourceEdit>();
            // Edits arrive in compilation coordinates, and these lookups turn an edit's file and
            // start offset back into the binding span to map and the symbol declared there.
            // DistinctBy keeps the first binding per position so ToDictionary does not throw on
            // duplicates.
            var bindingByOffset = index.Bindings.DistinctBy(b => (b.Span.File, b.Span.StartOffset)).ToDictionary(b => (b.Span.File, b.Span.StartOffset), b => b.Span);
            var symbolByOffset = index.Symbols.ToDictionary(s => (s.Name.Location.File, s.Name.StartOffset));
            // Each authored file is lexed at most once per context, on the first edit that lands
            // in it.
            Dictionary<string, Dictionary<(int Start, int Length), Token>>? tokenCache = null;
            foreach (DiagnosticSourceEdit edit in edits)
            {
                cancellation.ThrowIfCancellationRequested();
                SourceSpan mapped = context.Map(bindingByOffset[(edit.File, edit.StartOffset)]);
                if (CompilationSourceMapper.IsGeneratedSourceFile(mapped.File))
                {
                    string generatedOrigin = context.GeneratedOrigin(mapped.File);
                    // Only the generated owners with a supported visual-edit
                    // path are safe. Other generated code must remain explicit
                    // read-only compiler output, not an editable proxy file.
                    if (!(generatedOrigin.StartsWith("generated-desktop:telsaren-source:", StringComparison.Ordinal)
                        || generatedOrigin.StartsWith("generated-web:telsaren-source:", StringComparison.Ordinal)
                        || generatedOrigin.StartsWith("generated-mobile:telsaren-source:", StringComparison.Ordinal)
                        || generatedOrigin.StartsWith("generated-settings:", StringComparison.Ordinal)))
                        return SemanticRenamePlanResult.Reject("A required generated reference has no supported authored designer owner.");
                    // The reference is recorded by origin and left unedited; the plan reports
                    // these origins apart from its edits.
                    generatedReferences.Add(generatedOrigin);
                    continue;
                }
                // The bounds check keeps the mapped span inside the authored text before it is
                // compared with lexed tokens.
                if (!mapped.HasOffsets || !context.AuthoredSources.TryGetValue(mapped.File, out string? source) || CompilationSourceMapper.IsGeneratedSourceFile(mapped.File)
                    || mapped.EndOffset > source.Length)
                    return SemanticRenamePlanResult.Reject("A required reference is generated or cannot be mapped to editable source.");
                if (!(tokenCache ??= new(StringComparer.OrdinalIgnoreCase)).TryGetValue(mapped.File, out Dictionary<(int Start, int Length), Token>? tokens))
                {
                    tokens = new Lexer(source, mapped.File, context.Options).Tokenize().Where(t => t.Type != TokenType.Eof && t.Span.HasOffsets)
                        .ToDictionary(t => (t.StartOffset, t.Length));
                    tokenCache.Add(mapped.File, tokens);
                }
                // An edit is accepted only when one lexed token starts and ends exactly on the
                // mapped span and its text equals what the edit expects to replace, so a span
                // covering part of a token or several tokens fails.
                if (!tokens.TryGetValue((mapped.StartOffset, mapped.Length), out Token spelled) || spelled.Lexeme != edit.ExpectedText)
                    return SemanticRenamePlanResult.Reject("A required reference does not round-trip to its exact authored identifier.");
                // When the edited position is itself a declaration's name, its authored location
                // is recorded as a declaration.
                if (symbolByOffset.TryGetValue((edit.File, edit.StartOffset), out RenameSymbol? renamedDeclaration))
                    declarations.Add(new SourceSymbolIdentity(mapped.File, mapped.StartOffset, renamedDeclaration.Identity.Kind));
                var mappedEdit = new DiagnosticSourceEdit(mapped.File, mapped.StartOffset, mapped.Length, edit.ReplacementText, spelled.Lexeme);
                // Two contexts writing the same location must produce equal edits, otherwise the
                // renamed text would differ between configurations.
                if (editsByLocation.TryGetValue((mapped.File, mapped.StartOffset), out DiagnosticSourceEdit? previous) && previous != mappedEdit)
                    return SemanticRenamePlanResult.Reject("The required project contexts disagree about a source edit.");
                editsByLocation[(mapped.File, mapped.StartOffset)] = mappedEdit;
                localEdits.Add(mappedEdit);
            }
            // Only symbols with a positive ScopeId are recompiled: the context analyses again with
            // both the raw and the mapped edits, and PreservesBindings must accept the new index
            // against the edits.
            if (edits.Length > 0 && symbol.ScopeId > 0)
            {
                var analysis = context.Analyze(edits, localEdits, cancellation);
                if (analysis.Errors.Count > 0 || analysis.Programme == null) return SemanticRenamePlanResult.Reject("The proposed name conflicts with the affected project's declarations or references.");
                if (!index.PreservesBindings(SemanticReferenceIndex.Create(analysis.Programme, cancellation), edits))
                    return SemanticRenamePlanResult.Reject("The proposed name would capture a reference or change an existing binding.");
            }
        }
        // Edits are ordered by ordinal file name and then start offset, so their order does not
        // depend on which context produced them.
        SemanticRenamePlan plan = new(originalSelectedName!, proposedName ?? originalSelectedName!, selectedIdentity,
            [.. editsByLocation.Values.OrderBy(e => e.File, StringComparer.Ordinal).ThenBy(e => e.StartOffset)])
        {
            Declarations = [.. declarations], GeneratedReferences = [.. generatedReferences],
            QualifiedName = qualifiedName, ContainingTypeName = containingTypeName
        };
        return new SemanticRenamePlanResult(plan, "");
    }

    /// <summary>
    /// Returns a context-independent key for a symbol. An authored declaration becomes its mapped
    /// file, start offset and kind, a designer property or type in a generated file becomes an
    /// owner-based identity, and anything else yields null, which Build treats as not renamable.
    /// </summary>
    internal static SourceSymbolIdentity? ToStableIdentity(RenameAnalysisContext context, RenameSymbol symbol)
    {
        SourceSpan mapped = context.Map(symbol.Name.Span);
        string origin = context.GeneratedOrigin(mapped.File);
        // The owner is the tail of the generated origin from "telsaren-source:" onward. Every
        // generated symbol with the same owner therefore gets the same identity, with offset -1,
        // across all contexts.
        int owner = origin.IndexOf("telsaren-source:", StringComparison.Ordinal);
        if (CompilationSourceMapper.IsGeneratedSourceFile(mapped.File))
        {
            // Generated symbols without a telsaren-source owner, or of any kind other than
            // Property or Type, get no identity.
            if (owner < 0 || symbol.Identity.Kind is not ("Property" or "Type")) return null;
            return new SourceSymbolIdentity(
                origin[owner..],
                -1,
                symbol.Identity.Kind == "Property"
                    ? "DesignerControl"
                    : "DesignerType");
        }
        // Authored symbols need a mapped offset in a file this context authors.
        if (!mapped.HasOffsets || !context.AuthoredSources.ContainsKey(mapped.File)) return null;
        return new SourceSymbolIdentity(mapped.File, mapped.StartOffset, symbol.Identity.Kind);
    }
}
