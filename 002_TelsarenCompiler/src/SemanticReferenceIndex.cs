/*
 * Builds a rename index for one checked programme, then uses it to validate a rename and to
 * produce text edits. Create walks the checker's facts in a fixed order: it declares local, type,
 * member and storage symbols under string contract keys, merges override and interface families,
 * spreads blockers across each family, and then binds every resolved reference to a declaration or
 * to an unresolved contract. PrepareRename maps a cursor offset to a symbol, and CreateEdits turns
 * that symbol and a new name into sorted span replacements. After the edits are applied and a new
 * index is built, PreservesBindings checks the new index against this one with offsets shifted
 * through the same edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Telsaren.Compiler;

/// <summary>
/// Semantic occurrence facts for one generation.
/// It deliberately exposes no lexical fallback: an identifier is renameable only when
/// the owning checker resolved it to source syntax.
/// </summary>
public sealed class SemanticReferenceIndex
{
    /// <summary>
    /// Maps each file to its compiled text using ordinal file keys. CreateEdits reads it to re-lex
    /// files for the same-name scan, to check every reference span against the real text, and to
    /// fill each edit's original text.
    /// </summary>
    private readonly ImmutableDictionary<string, string> _sources;

    /// <summary>
    /// The handler rows are immutable constructor facts. They are not storage facts from the
    /// containing IR, so they must survive after all backend state has been erased.
    /// </summary>
    private readonly ImmutableArray<EventHandlerSourceInfo> _handlerSources;

    /// <summary>
    /// Holds one symbol per identity; when identities repeat, the first symbol in construction
    /// order is kept.
    /// </summary>
    public ImmutableArray<RenameSymbol> Symbols { get; }
    /// <summary>
    /// Holds only bindings whose span has offsets, with exact duplicates collapsed. A binding may
    /// have a null Declaration, which marks a token that is resolved to a contract but cannot be
    /// renamed.
    /// </summary>
    public ImmutableArray<SemanticIdentifierBinding> Bindings { get; }

    private SemanticReferenceIndex(
        IEnumerable<RenameSymbol> symbols,
        IEnumerable<SemanticIdentifierBinding> bindings,
        IEnumerable<CheckedSource> sources,
        IEnumerable<EventHandlerSourceInfo> handlerSources)
    {
        _handlerSources = handlerSources.ToImmutableArray();
        _sources = sources.ToImmutableDictionary(s => s.File, s => s.CompiledText, StringComparer.Ordinal);
        // Deduplicating by Identity lets CreateEdits later build an identity-keyed dictionary with
        // ToDictionary without a duplicate-key exception.
        Symbols = symbols.DistinctBy(s => s.Identity).ToImmutableArray();
        // Distinct uses record equality, so two bindings at one span survive as separate entries
        // when their declaration or contract differs.
        Bindings = bindings
            .Where(b => b.Span.HasOffsets)
            .Distinct()
            .ToImmutableArray();
    }

    /// <summary>
    /// Returns the declaration bound at <paramref name="offset"/> in <paramref name="file"/>,
    /// or null when no binding with a declaration covers that offset.
    /// </summary>
    public RenameSymbol PrepareRename(string file, int offset)
    {
        // Spans are half-open, so a binding at offsets 10..15 matches offsets 10 through 14 but
        // not 15. When spans overlap, the first binding in list order wins, and declaration
        // self-bindings come first in that list.
        var reference = Bindings.FirstOrDefault(b =>
            b.Declaration != null && b.Span.File == file &&
            offset >= b.Span.StartOffset && offset < b.Span.EndOffset);
        // This also yields null for a binding whose identity has no symbol, such as the fallback
        // Storage identity Create makes for a variable declared outside the symbol table.
        return reference == null
            ? null
            : Symbols.FirstOrDefault(s => s.Identity == reference.Declaration);
    }

    /// <summary>
    /// Returns exact, non-overlapping replacements for the declaration and its proven bindings.
    /// Invalid source, possible semantics, conflicts, and disallowed targets fail before output.
    /// </summary>
    public ImmutableArray<DiagnosticSourceEdit> CreateEdits(
        RenameSymbol symbol,
        string name,
        System.Threading.CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // The check uses reference equality, so the symbol must be the exact instance held by this
        // index (for example, the one PrepareRename returned). An equal record copied from another
        // index is rejected.
        if (!Symbols.Any(candidate => ReferenceEquals(candidate, symbol)))
            throw new ArgumentException("The declaration belongs to a different analysis snapshot.", nameof(symbol));
        // A blocker set on any member of the symbol's family in Create reaches here, and its text
        // becomes the exception message.
        if (symbol.Blocker != null) throw new InvalidOperationException(symbol.Blocker);
        // Create marks any callable whose name starts with this prefix (case-insensitive) as
        // fixed, so a callable may not be renamed into that form.
        if (symbol.Identity.Kind == "Callable" && name.StartsWith("Operator_", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A rename cannot introduce a fixed operator naming convention.", nameof(name));

        var nameLexer = new Lexer(name, "<rename>");
        // A valid name lexes to exactly two tokens: the name itself and the end-of-file token.
        var nameTokens = nameLexer.Tokenize();
        // Enum members may be spelled with keywords, because Create declares them with
        // allowKeyword. For them the name is checked by parsing a one-member enum instead of by
        // token type.
        var enumParse = symbol.Identity.Kind == "EnumMember"
            ? new Parser(new Lexer("Enum __Rename\n" + name + "\nEnd Enum", "<rename>").Tokenize())
            : null;
        enumParse?.Parse();
        // The name is rejected on a lexer error, on any extra token, on a non-enum name that is
        // not an Identifier token (keywords fail here), on a lexeme that differs from the input or
        // has a different length (surrounding whitespace fails here), or on an enum parse error.
        if (nameLexer.HasErrors || nameTokens.Count != 2 ||
            (symbol.Identity.Kind != "EnumMember" && nameTokens[0].Type != TokenType.Identifier) ||
            nameTokens[0].Lexeme != name || nameTokens[0].Length != name.Length ||
            enumParse?.HasErrors == true)
            throw new ArgumentException("Enter one legal Telsaren identifier, without whitespace or a keyword.", nameof(name));

        // The comparison is ordinal, so an identical spelling returns no edits while a change of
        // case only, such as count to Count, still produces edits.
        if (symbol.Name.Lexeme == name)
            return ImmutableArray<DiagnosticSourceEdit>.Empty;
        // A positive ScopeId comes only from callable-local declarations. Any other symbol in that
        // scope with the same name, compared case-insensitively, is a conflict.
        if (symbol.ScopeId > 0 && Symbols.Any(s =>
                s.Identity != symbol.Identity && s.ScopeId == symbol.ScopeId &&
                s.Name.Lexeme.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("That name is already declared in this lexical scope.", nameof(name));

        // Lexical shadowing and overload target sets are not fully preserved by this ordinal rename map.
        if (symbol.ScopeId <= 0)
        {
            var reserved = new HashSet<(string File, int Offset, int Length)>(
                Bindings.Select(b => (b.Span.File, b.Span.StartOffset, b.Span.Length)));
            foreach (var (file, source) in _sources)
            {
                cancellation.ThrowIfCancellationRequested();
                foreach (var token in new Lexer(source, file, null, true).Tokenize())
                {
                    // Strings and interpolated strings are ignored, so text that merely contains
                    // the name cannot block the rename.
                    if (token.Lexeme.Equals(symbol.Name.Lexeme, StringComparison.OrdinalIgnoreCase) &&
                        token.Type is not (TokenType.StringLiteral or TokenType.InterpolatedStringFull or TokenType.Eof) &&
                        !reserved.Contains((file, token.StartOffset, token.Length)))
                        throw new InvalidOperationException("A same-named identifier has no authoritative binding. This rename cannot yet be completed safely.");
                }
            }
        }

        // The whole family gets the new name. Adding the symbol's own identity is harmless because
        // Family is an immutable set that already contains it after Create.
        var replacements = symbol.Family.Add(symbol.Identity).ToDictionary(a => a, _ => name);
        // Renaming a property also renames its name-based handlers. For example, renaming OkButton
        // to SubmitButton turns handler OkButton_Click into SubmitButton_Click. A handler
        // qualifies only if its owner type, event source name, source value type and
        // Property_Event method spelling all match.
        if (symbol.Identity.Kind == "Property")
        {
            foreach (var handler in _handlerSources.Where(h =>
                h.OwnerTypeName.Equals(symbol.ContainingTypeName, StringComparison.OrdinalIgnoreCase) &&
                h.EventSourceName.Equals(symbol.Name.Lexeme, StringComparison.OrdinalIgnoreCase) &&
                h.EventSourceTypeName.Equals(symbol.ValueTypeName, StringComparison.OrdinalIgnoreCase) &&
                h.MethodName.Equals(symbol.Name.Lexeme + "_" + h.EventName, StringComparison.OrdinalIgnoreCase)))
            {
                // The containing type name is compared ordinally and the method name
                // case-insensitively. Zero matches or several matches abort the rename rather than
                // guessing which one to rename.
                var declarations = Symbols.Where(s =>
                    s.ContainingTypeName == symbol.ContainingTypeName &&
                    s.Name.Lexeme.Equals(handler.MethodName, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (declarations.Length != 1)
                    throw new InvalidOperationException("A dependent event handler does not have one unambiguous source declaration.");
                // The new handler name is the new property name plus the old method name's suffix
                // after the old property length. For example, OkButton_Click sliced from index 8
                // gives _Click.
                replacements[declarations[0].Identity] =
                    name + declarations[0].Name.Lexeme[symbol.Name.Lexeme.Length..];
            }
        }

        // This selection includes each declaration's own self-binding, so declaration sites are
        // edited along with their uses.
        var references = Bindings.Where(b =>
            b.Declaration != null && replacements.ContainsKey(b.Declaration)).ToArray();

        // Holds each identity's current spelling, which is compared against the source text under
        // every reference span.
        var names = Symbols.ToDictionary(s => s.Identity, s => s.Name.Lexeme);
        foreach (var binding in references)
        {
            cancellation.ThrowIfCancellationRequested();
            // A reference whose file is unknown, whose span runs past the end of the text, or
            // whose text differs from its declaration's spelling (case-insensitive) aborts the
            // whole rename, so no edits are returned.
            if (!_sources.TryGetValue(binding.Span.File, out var source) ||
                binding.Span.EndOffset > source.Length ||
                !source.AsSpan(binding.Span.StartOffset, binding.Span.Length)
                    .Equals(names[binding.Declaration].AsSpan(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A reference cannot be mapped to its exact source identifier.");
        }
        // Bindings that share a span collapse to one edit, and the first one wins. Each edit
        // carries the replacement and the original text read from source, and the result is sorted
        // by ordinal file name and then by start offset.
        return references
            .DistinctBy(b => (b.Span.File, b.Span.StartOffset, b.Span.Length))
            .Select(b => new DiagnosticSourceEdit(
                b.Span.File,
                b.Span.StartOffset,
                b.Span.Length,
                replacements[b.Declaration],
                _sources[b.Span.File].Substring(b.Span.StartOffset, b.Span.Length),
                null))
            .OrderBy(e => e.File, StringComparer.Ordinal)
            .ThenBy(e => e.StartOffset)
            .ToImmutableArray();
    }

    /// <summary>
    /// Proves that the replacement table preserves source offsets, bindings, declarations, and
    /// unrelated source. This catches an invalid longer name before clients apply it.
    /// </summary>
    public bool PreservesBindings(SemanticReferenceIndex after, IReadOnlyList<DiagnosticSourceEdit> edits)
    {
        // Translates offsets in the pre-edit text to positions in the edited text, for each file.
        var offsets = new SourceEditOffsetMap(edits);

        // Shifts only the offset; file and kind are kept, and a null declaration stays null.
        SourceSymbolIdentity Map(SourceSymbolIdentity identity) => identity == null
            ? null
            : identity with { Offset = offsets.Map(identity.File, identity.Offset) };

        // Span length is left out of the comparison tuple, so a new name of a different length
        // still compares equal at its shifted start offset.
        var before = Bindings.Select(b => (b.Span.File, Offset: offsets.Map(b.Span.File, b.Span.StartOffset), Declaration: Map(b.Declaration), b.Contract)).ToHashSet();
        var afterSet = after.Bindings.Select(b => (b.Span.File, b.Span.StartOffset, b.Declaration, b.Contract)).ToHashSet();
        // Both sets must match exactly. An added, lost or retargeted binding, or any change in the
        // set of declared identities, returns false.
        return before.SetEquals(afterSet) &&
               Symbols.Select(s => Map(s.Identity)).ToHashSet().SetEquals(after.Symbols.Select(s => s.Identity));
    }

    /// <summary>
    /// Builds the immutable occurrence index from a checked composite generation.
    /// Symbols carry the authoritative source identifier. Bindings retain identity rather
    /// than text, preventing a later textual match from including an unproven occurrence.
    /// </summary>
    /// <remarks>
    /// Synchronous, side-effect-free construction. Callers must source facts and AST nodes from
    /// a stable checked composition and may cancel by throwing before committing their snapshot.
    /// </remarks>
    public static SemanticReferenceIndex Create(
        CheckedProgramme programme,
        System.Threading.CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // The checker's own identity table is the compiler's AST-to-fact join. Rename code must not
        // fall back to parent-child inference where a syntactic invariant is violated.
        var input = programme.CreateEmissionInput();
        var facts = input.Facts;
        var symbols = new List<RenameSymbol>();
        // Maps a file and start offset to an index into symbols. Kind is not part of the key, so
        // the first declaration at a location owns it and later kinds reuse that symbol.
        var symbolLocations = new Dictionary<(string, int), int>();
        var bindings = new List<SemanticIdentifierBinding>();

        // Each symbol declared here also gets a lexical binding on its own name token, which is
        // what makes the declaration site editable. Tokens without offsets, and non-identifier
        // tokens unless allowed, are skipped.
        void Declare(Token token, string kind, int scopeId, bool allowKeyword = false)
        {
            if (!token.Span.HasOffsets || (!allowKeyword && token.Type != TokenType.Identifier)) return;
            var identity = CreateIdentity(token, kind);
            if (symbolLocations.ContainsKey((identity.File, identity.Offset))) return;
            symbolLocations.Add((identity.File, identity.Offset), symbols.Count);
            symbols.Add(new RenameSymbol(identity, token, scopeId));
            bindings.Add(new SemanticIdentifierBinding(token.Span, identity, "lexical"));
        }

        // Only callable locals and Var/Const declarations are declared. Non-local Var/Const
        // declarations get scope 0, which sends them through the full-source scan in CreateEdits.
        foreach (var binding in facts.ValueDeclarations)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!binding.IsCallableLocal &&
                (binding.Declaration is not VarDeclaration and not ConstDeclaration)) continue;
            if (binding.Parameter is { } parameter)
                Declare(parameter.Name, "Parameter", binding.ScopeId);
            else if (binding.Catch is { } catchBinding)
                Declare(catchBinding.Owner.CatchClauses[catchBinding.Index].Item1, "Catch", binding.ScopeId);
            else if (StatementName(binding.Declaration) is { } token)
                Declare(token, binding.Declaration.GetType().Name, binding.IsCallableLocal ? binding.ScopeId : 0);
        }

        // Maps case-insensitive keys to identities. The key forms are type:T, enum:T:M, event:T:E,
        // call:T:RuntimeName, property:T:P and storage:T:N.
        var contracts = new Dictionary<string, SourceSymbolIdentity>(StringComparer.OrdinalIgnoreCase);

        // Reuses any symbol already at the token's location, such as a module-level Var declared
        // above, so every contract key points at that one identity. A later call with the same key
        // overwrites the earlier mapping.
        void DeclareContract(Token token, string kind, params string[] keys)
        {
            if (!token.Span.HasOffsets) return;
            var identity = CreateIdentity(token, kind);
            if (!symbolLocations.ContainsKey((identity.File, identity.Offset)))
                Declare(token, kind, 0, kind == "EnumMember");
            // The lookup fails only when Declare refused the token, for example a keyword that is
            // not an enum member; no contract key is recorded then.
            if (!symbolLocations.TryGetValue((identity.File, identity.Offset), out var symbolIndex)) return;
            identity = symbols[symbolIndex].Identity;
            foreach (var key in keys) contracts[key] = identity;
            if (kind == "Type")
            {
                var index = symbolLocations[(identity.File, identity.Offset)];
                // Strips the prefix from the first key, so type:Shapes.Circle gives the qualified
                // name Shapes.Circle.
                symbols[index] = symbols[index] with { QualifiedName = keys[0]["type:".Length..] };
            }
        }

        // An unknown key still records a binding, with a null declaration and the key upper-cased,
        // such as CALL:T:M. Such a binding is never edited, but it counts as accounted for in the
        // CreateEdits same-name scan and it takes part in PreservesBindings.
        void BindContract(Token token, string contract)
        {
            if (contracts.TryGetValue(contract, out var identity))
                bindings.Add(new SemanticIdentifierBinding(token.Span, identity, "source"));
            else
                bindings.Add(new SemanticIdentifierBinding(token.Span, null, contract.ToUpperInvariant()));
        }

        void BindExpressionContract(Expression expression, string contract)
        {
            // Only variable, assignment, get, set and super expressions carry a bindable token;
            // other expressions are ignored.
            if (IdentifierToken(expression) is { } token) BindContract(token, contract);
        }

        foreach (var declarations in facts.ResolvedTypeDeclarations)
        {
            var declaration = declarations.Key;
            var type = declarations.Value;
            var name = declaration switch
            {
                ClassDeclaration value => value.Name,
                InterfaceDeclaration value => value.Name,
                ModuleDeclaration value => value.Name,
                EnumDeclaration value => value.Name,
                _ => (Token?)null
            };
            // Class, interface, module and enum names are declared as Type symbols under type:T.
            if (name.HasValue) DeclareContract(name.Value, "Type", "type:" + type);
            if (declaration is EnumDeclaration enumeration)
                foreach (var member in enumeration.Members)
                    DeclareContract(member.Item1, "EnumMember", "enum:" + type + ":" + member.Item1.Lexeme);

            var members = declaration switch
            {
                ClassDeclaration value => value.Members,
                InterfaceDeclaration value => value.Methods,
                ModuleDeclaration value => value.Members,
                _ => new List<Statement>()
            };
            // Interfaces contribute their Methods list, and a declaration of any other kind
            // contributes nothing.
            foreach (var member in members.OfType<EventDeclaration>())
            {
                DeclareContract(member.Name, "Event", "event:" + type + ":" + member.Name.Lexeme);
                var memberIndex = symbolLocations[(member.Name.Location.File, member.Name.StartOffset)];
                // Stores the owning type so that interface families below can look up what the
                // event implements.
                symbols[memberIndex] = symbols[memberIndex] with { ContainingTypeName = type };
            }
        }

        // Upper-cases both parts so membership checks ignore case, matching the upper-cased lookup
        // below.
        var handlerSource = facts.EventHandlerSources.Select(h => (
            Owner: h.OwnerTypeName.ToUpperInvariant(),
            Method: h.MethodName.ToUpperInvariant())).ToHashSet();
        foreach (var declaration in facts.ResolvedCallableDeclarations)
        {
            var (statement, resolved) = (declaration.Key, declaration.Value);
            var name = StatementName(statement);
            if (name == null) continue;
            // The key uses the runtime name, while the source lexeme is kept as the symbol's
            // spelling.
            DeclareContract(name.Value, "Callable", "call:" + resolved.DeclaringTypeName + ":" + resolved.RuntimeName);
            var index = symbolLocations[(name.Value.Location.File, name.Value.StartOffset)];
            symbols[index] = symbols[index] with { ContainingTypeName = resolved.DeclaringTypeName };
            // Operator and root-form event handler names remain source declarations, never renameable.
            var fixedContract = name.Value.Lexeme.StartsWith("Operator_", StringComparison.OrdinalIgnoreCase) ||
                handlerSource.Contains((resolved.DeclaringTypeName?.ToUpperInvariant() ?? "", name.Value.Lexeme.ToUpperInvariant()));
            if (fixedContract)
            {
                var fixedIndex = symbolLocations[(name.Value.Location.File, name.Value.StartOffset)];
                symbols[fixedIndex] = symbols[fixedIndex] with { Blocker = "This callable follows a fixed operator or framework event contract." };
            }
        }
        foreach (var declaration in facts.ResolvedPropertyDeclarations)
        {
            var (property, resolved) = (declaration.Key, declaration.Value);
            DeclareContract(property.Name, "Property", "property:" + resolved.DeclaringTypeName + ":" + property.Name.Lexeme);
            var index = symbolLocations[(property.Name.Location.File, property.Name.StartOffset)];
            // The value type is recorded for the handler matching in CreateEdits.
            symbols[index] = symbols[index] with { ContainingTypeName = resolved.DeclaringTypeName, ValueTypeName = resolved.Descriptor.Type.Name };
        }
        foreach (var declaration in facts.ResolvedSharedDataDeclarations)
        {
            var (statement, data) = (declaration.Key, declaration.Value);
            var name = StatementName(statement);
            // Shared data is registered under both storage: and property: keys, so module-member
            // references and property references reach the same declaration.
            if (name.HasValue) DeclareContract(name.Value, "Storage",
                "storage:" + data.DeclaringTypeName + ":" + name.Value.Lexeme,
                "property:" + data.DeclaringTypeName + ":" + name.Value.Lexeme);
        }

        // Callables, properties and events form inheritance/interface families. Another occurrence may
        // not guess which contract an unbound family member serves, so the family is all-or-nothing.
        var families = symbols.ToDictionary(s => s.Identity, s => new HashSet<SourceSymbolIdentity> { s.Identity });

        // All members of a family share one HashSet instance, which is why the reference check
        // detects families already merged. The smaller set is folded into the larger and each
        // moved member is repointed; for example, merging {A,B} with {C} adds C to {A,B} and
        // points C at it.
        void Merge(SourceSymbolIdentity left, SourceSymbolIdentity right)
        {
            if (ReferenceEquals(families[left], families[right])) return;
            var small = families[left];
            var large = families[right];
            if (small.Count > large.Count)
            {
                var swap = small;
                small = large;
                large = swap;
            }

            large.UnionWith(small);
            foreach (var identity in small) families[identity] = large;
        }

        foreach (var declaration in facts.ResolvedCallableDeclarations)
        {
            var (statement, resolved) = (declaration.Key, declaration.Value);
            var name = StatementName(statement);
            if (name == null || resolved.DeclaringTypeName == null ||
                !contracts.TryGetValue("call:" + resolved.DeclaringTypeName + ":" + resolved.RuntimeName, out var derived)) continue;
            // The candidate contracts are every interface the declaring type implements plus the
            // type named as the override's base type.
            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (facts.ImplementedInterfaces.TryGetValue(resolved.DeclaringTypeName, out var implemented))
                sources.UnionWith(implemented);
            var baseType = resolved.Descriptor.OverrideDeclaringTypeName;
            if (baseType != null) sources.Add(baseType);
            foreach (var sourceType in sources)
            {
                // A source declaration with the same runtime name joins the family. Otherwise, a
                // built-in method with the same source name on that type blocks the callable,
                // because that contract cannot be renamed.
                if (contracts.TryGetValue("call:" + sourceType + ":" + resolved.RuntimeName, out var sourceContract))
                    Merge(derived, sourceContract);
                else if (facts.BuiltInApiCatalog.GetMemberOverloads(sourceType, name.Value.Lexeme).Any(
                             m => m.Kind == MemberDescriptorKind.Method))
                {
                    var index = symbolLocations[(derived.File, derived.Offset)];
                    symbols[index] = symbols[index] with { Blocker = "This callable implements an immutable framework or plugin contract." };
                }
            }
        }
        // The snapshot is required because assigning into symbols while enumerating the list would
        // throw. Only interfaces are consulted here; no base type is.
        foreach (var symbol in symbols.Where(s => s.Identity.Kind is "Property" or "Event").ToArray())
        {
            var containing = symbol.ContainingTypeName;
            if (containing == null || !facts.ImplementedInterfaces.TryGetValue(containing, out var interfaces)) continue;
            var prefix = symbol.Identity.Kind == "Property" ? "property" : "event";
            foreach (var interfaceType in interfaces)
            {
                if (contracts.TryGetValue(prefix + ":" + interfaceType + ":" + symbol.Name.Lexeme, out var contract))
                    Merge(symbol.Identity, contract);
                else if (facts.BuiltInApiCatalog.GetMember(interfaceType, symbol.Name.Lexeme) is { Kind: MemberDescriptorKind.Property
                         or MemberDescriptorKind.Event })
                {
                    var index = symbolLocations[(symbol.Identity.File, symbol.Identity.Offset)];
                    symbols[index] = symbols[index] with { Blocker = "This member implements an immutable framework or plugin contract." };
                }
            }
        }
        // Distinct compares HashSet instances by reference, so each family is visited once. The
        // first blocker found in a member spreads to every member, which means a single blocked
        // member stops a rename of any member of its family.
        foreach (var family in families.Values.Distinct())
        {
            var blocker = family.Select(id => symbols[symbolLocations[(id.File, id.Offset)]].Blocker).FirstOrDefault(b => b != null);
            var shared = family.ToImmutableHashSet();
            foreach (var id in family)
            {
                var index = symbolLocations[(id.File, id.Offset)];
                symbols[index] = symbols[index] with { Family = shared, Blocker = blocker };
            }
        }
        // Maps file and offset to identity for the reference passes below. The keys are unique
        // because symbolLocations enforced unique locations.
        var symbolByIdentity = symbols.ToDictionary(s => (s.Identity.File, s.Identity.Offset), s => s.Identity);

        foreach (var resolved in facts.ResolvedVariables)
        {
            var (expression, declaration) = (resolved.Key, resolved.Value);
            cancellation.ThrowIfCancellationRequested();
            // The declaring name comes from the parameter, the catch clause, or the declaring
            // statement, in that order.
            var name = declaration.Parameter?.Name
                ?? (declaration.Catch is { } catchBinding
                    ? catchBinding.Owner.CatchClauses[catchBinding.Index].Item1
                    : StatementName(declaration.Declaration));
            if (IdentifierToken(expression) is not { } token || name == null) continue;
            // A declaration with no symbol gets a fresh Storage identity. That identity is not in
            // Symbols, so the reference is recorded but never renamed.
            var identity = symbolByIdentity.GetValueOrDefault((name.Value.Location.File, name.Value.StartOffset)) ??
                           CreateIdentity(name.Value, "Storage");
            bindings.Add(new SemanticIdentifierBinding(token.Span, identity, "lexical"));
        }

        foreach (var resolved in facts.ResolvedPropertyBindings)
        {
            var expression = resolved.Key; var property = resolved.Value;
            BindExpressionContract(expression, "property:" + property.DeclaringTypeName + ":" + property.Name);
        }
        foreach (var resolved in facts.ResolvedProperties)
        {
            var expression = resolved.Key; var property = resolved.Value;
            BindExpressionContract(expression, "property:" + property.DeclaringTypeName + ":" + property.Name);
        }
        foreach (var resolved in facts.ResolvedModuleMembers)
        {
            var expression = resolved.Key; var member = resolved.Value;
            BindExpressionContract(expression, "storage:" + member.DeclaringModuleName + ":" + member.MemberName);
        }
        foreach (var resolved in facts.ResolvedTypeNames)
        {
            var expression = resolved.Key; var type = resolved.Value;
            BindExpressionContract(expression, "type:" + type);
        }
        // Extension calls are keyed by their extension type. Calls that resolve to super event
        // handlers are bound as events below instead.
        foreach (var resolved in facts.ResolvedOverloads)
        {
            var call = resolved.Key; var overload = resolved.Value;
            if (!facts.ResolvedSuperEventHandlers.ContainsKey(call))
                BindExpressionContract(call.Callee, "call:" + (overload.ExtensionDeclaringTypeName ?? overload.DeclaringTypeName) + ":" + overload.RuntimeName);
        }
        foreach (var resolved in facts.ResolvedSuperEventHandlers)
        {
            var call = resolved.Key; var ev = resolved.Value;
            BindExpressionContract(call.Callee, "event:" + ev.DeclaringTypeName + ":" + ev.Descriptor.Name);
        }
        foreach (var resolved in facts.ResolvedRuntimeNativeGlobals)
        {
            var call = resolved.Key; var name = resolved.Value;
            // No declaration registers native: keys, so these calls always bind with a null
            // declaration, which only reserves their tokens.
            BindExpressionContract(call.Callee, "native:" + name);
        }
        foreach (var resolved in facts.ResolvedMemberAddresses)
        {
            var address = resolved.Key; var target = resolved.Value;
            // address: keys are never declared either, so this binding has a null declaration. It
            // is skipped when the address resolves to a source declaration, which the next loop
            // handles.
            if (!facts.ResolvedAddressDeclarations.ContainsKey(address)) BindExpressionContract(address.Method, "address:" + target);
        }
        foreach (var resolved in facts.ResolvedGlobalAddresses)
        {
            var address = resolved.Key; var target = resolved.Value;
            if (!facts.ResolvedAddressDeclarations.ContainsKey(address)) BindExpressionContract(address.Method, "address:" + target);
        }
        foreach (var resolved in facts.ResolvedAddressDeclarations)
        {
            var address = resolved.Key; var declaration = resolved.Value;
            var name = StatementName(declaration);
            // Binds straight to the symbol at the declaration's name location. Nothing is bound
            // when there is no such symbol.
            if (name != null && IdentifierToken(address.Method) is { } token &&
                symbolByIdentity.TryGetValue((name.Value.Location.File, name.Value.StartOffset), out var identity))
                bindings.Add(new SemanticIdentifierBinding(token.Span, identity, "source"));
        }
        foreach (var resolved in facts.ResolvedEnumMemberGets)
        {
            var get = resolved.Key; var type = resolved.Value;
            BindContract(get.Name, "enum:" + type + ":" + get.Name.Lexeme);
        }
        // Dot-shorthand members are bound only once the checker has recorded their enum type.
        foreach (var expression in input.NodeIdentities.Keys.OfType<DotShorthandExpression>())
            if (expression.ResolvedEnumTypeName is { } enumType)
            {
                BindContract(expression.MemberName, "enum:" + enumType + ":" + expression.MemberName.Lexeme);
            }

        foreach (var resolved in facts.ResolvedRaiseEvents)
        {
            var statement = resolved.Key; var ev = resolved.Value;
            BindContract(statement.Name, "event:" + ev.DeclaringTypeName + ":" + ev.Descriptor.Name);
        }
        foreach (var resolved in facts.ResolvedAddHandlers)
        {
            var statement = resolved.Key; var ev = resolved.Value;
            BindContract(statement.EventName, "event:" + ev.DeclaringTypeName + ":" + ev.Descriptor.Name);
        }
        foreach (var resolved in facts.ResolvedRemoveHandlers)
        {
            var statement = resolved.Key; var ev = resolved.Value;
            BindContract(statement.EventName, "event:" + ev.DeclaringTypeName + ":" + ev.Descriptor.Name);
        }
        foreach (var resolved in facts.ResolvedEventHandlers)
        {
            var handler = resolved.Key; var ev = resolved.Value;
            BindContract(handler.Name, "event:" + ev.DeclaringTypeName + ":" + ev.Descriptor.Name);
        }

        // Type tokens may hold dotted qualifiers and Of arguments; the helper splits them into
        // separate bindings.
        foreach (var resolved in facts.ResolvedTypeTokens)
        {
            var token = resolved.Key; var type = resolved.Value;
            AddTypeTokenBindings(token, type, BindContract);
        }

        // `New T` resolves through the same type facts; its AST stores a diagnostic-only token list
        // without source spans, so the class token is rejoined through counted lexical source tokens.
        var texts = programme.Sources.ToDictionary(s => s.File, s => s.CompiledText);
        var lexed = programme.Sources.ToDictionary(s => s.File, s => new Lexer(s.CompiledText, s.File, null, true).Tokenize());
        // Maps each file's token start offsets to token indexes, so a New expression's class token
        // can be found in the lexed stream.
        var tokenIndexes = lexed.ToDictionary(
            p => p.Key,
            p => p.Value.Select((token, i) => (token, i)).ToDictionary(t => t.token.StartOffset, t => t.i));
        foreach (var creation in input.NodeIdentities.Keys.OfType<NewExpression>())
        {
            cancellation.ThrowIfCancellationRequested();
            if (!facts.ExpressionTypes.TryGetValue(creation, out var type) ||
                !lexed.TryGetValue(creation.ClassName.Location.File, out var tokens)) continue;
            // A dotted name of n parts covers 2n-1 tokens; for example, A.B.C has three names and
            // two dots, giving 5 tokens.
            var count = creation.FullClassName.Split('.').Length * 2 - 1;
            // The New expression is skipped when the class token does not start a lexed token or
            // when the file has too few tokens after it.
            if (!tokenIndexes[creation.ClassName.Location.File].TryGetValue(creation.ClassName.StartOffset, out var start) ||
                start + count > tokens.Count) continue;
            var end = tokens[start + count - 1].EndOffset;
            // Cuts the whole dotted name out of the source text and wraps it in one synthetic
            // identifier token at the class location, so the helper can split it into parts.
            var fullName = texts[creation.ClassName.Location.File][creation.ClassName.StartOffset..end];
            AddTypeTokenBindings(new Token(TokenType.Identifier, fullName, null,
                SourceSpan.FromText(creation.ClassName.Location, creation.ClassName.StartOffset, fullName)), type, BindContract);
        }

        // Import paths are namespace/type source tokens. Bind every dotted prefix conservatively.
        foreach (var import in input.NodeIdentities.Keys.OfType<ImportStatement>())
            for (var i = 0; i < import.ModulePath.Count; i++)
                BindContract(import.ModulePath[i], "type:" + string.Join('.', import.ModulePath.Take(i + 1).Select(t => t.Lexeme)));
        // The constructor drops offset-less and duplicate bindings and keeps the handler rows from
        // the facts.
        return new SemanticReferenceIndex(symbols, bindings, programme.Sources, facts.EventHandlerSources);
    }

    /// <summary>
    /// Re-lexes the token's text and walks the type symbol alongside it. Each qualifier part is
    /// bound to its matching type prefix, and each Of argument is handled by recursion.
    /// </summary>
    private static void AddTypeTokenBindings(Token token, TypeSymbol type, Action<Token, string> bind)
    {
        // Facts retain the source path as a dotted name. Rehome each existing token, so callers
        // still see separate generic arguments and qualifiers.
        var parts = new Lexer(token.Lexeme, token.Location.File, null, true).Tokenize();
        var cursor = 0;

        void Visit(TypeSymbol selected)
        {
            var qualifier = new List<Token>();
            // When all parts are consumed or only the end token is left, nothing is bound for this
            // type or its arguments.
            if (cursor >= parts.Count || parts[cursor].Type == TokenType.Eof) return;
            qualifier.Add(parts[cursor++]);
            // A dot is consumed only when a token follows it, and that token joins the qualifier.
            while (cursor + 1 < parts.Count && parts[cursor].Type == TokenType.Dot) { cursor++; qualifier.Add(parts[cursor++]); }

            var names = selected.Name.Split('.');
            for (var i = 0; i < qualifier.Count; i++)
            {
                var source = qualifier[i];
                // Qualifiers line up with the type name from the right. For source Inner and type
                // Outer.Inner, the index is 2-1+0=1, giving type:Outer.Inner. For source
                // Outer.Inner, Outer maps to type:Outer and Inner to type:Outer.Inner.
                var typeIndex = names.Length - qualifier.Count + i;
                if (typeIndex < 0 || !source.Lexeme.Equals(names[typeIndex], StringComparison.OrdinalIgnoreCase)) continue;
                // Lines are counted relative to the outer token. The column is shifted only for
                // parts on the token's first line.
                var location = new SourceLocation(token.Location.File, token.Location.Line + source.Location.Line - 1,
                    source.Location.Column + (source.Location.Line == 1 ? token.Location.Column - 1 : 0));
                var span = SourceSpan.FromText(location, token.StartOffset + source.StartOffset, source.Lexeme);
                // Type parameters bind under type-parameter: keys, which no declaration registers,
                // so they always get a null declaration.
                bind(new Token(source.Type, source.Lexeme, null, span), selected.IsTypeParameter
                    ? "type-parameter:" + selected.Name
                    : "type:" + string.Join(".", names.Take(typeIndex + 1)));
            }

            // Type arguments are parsed only when the token after next is Of. The cursor then
            // skips that token and the Of.
            if (selected.TypeArguments is not { Count: > 0 } || cursor + 1 >= parts.Count || parts[cursor + 1].Type != TokenType.Of) return;
            cursor += 2;
            foreach (var argument in selected.TypeArguments)
            {
                Visit(argument);
                // Commas between arguments are skipped, and the final skip steps over the closing
                // token.
                if (cursor < parts.Count && parts[cursor].Type == TokenType.Comma) cursor++;
            }
            if (cursor < parts.Count) cursor++;
        }
        Visit(type);
    }

    /// <summary>
    /// An identity is the file, start offset and kind, so it is computed from the token's position
    /// and not its text.
    /// </summary>
    internal static SourceSymbolIdentity CreateIdentity(Token token, string kind) =>
        new(token.Location.File, token.StartOffset, kind);

    /// <summary>
    /// Returns the name token for the statement kinds that have one, and null for any other node.
    /// </summary>
    internal static Token? StatementName(AstNode node) => node switch
    {
        VarDeclaration value => value.Name,
        ConstDeclaration value => value.Name,
        ForStatement value => value.Variable,
        ForEachStatement value => value.Variable,
        SubDeclaration value => value.Name,
        FunctionDeclaration value => value.Name,
        _ => null
    };

    /// <summary>
    /// Returns the single identifier token that a reference expression can rename, and null for
    /// other expressions.
    /// </summary>
    internal static Token? IdentifierToken(Expression node) => node switch
    {
        VariableExpression value => value.Name,
        AssignmentExpression value => value.Name,
        GetExpression value => value.Name,
        SetExpression value => value.Name,
        SuperExpression value => value.Method,
        _ => null
    };
}

/// <summary>Source-syntax occurrence binding for exact rename proof.</summary>
public sealed record SemanticIdentifierBinding(
    SourceSpan Span,
    SourceSymbolIdentity Declaration,
    string Contract = null);
