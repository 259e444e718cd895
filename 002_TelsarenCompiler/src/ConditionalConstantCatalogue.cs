/*
 * Builds, from raw source text, a catalogue of constant declarations and a per-line map of lexical
 * scopes, then uses them to evaluate conditional-compilation conditions. Discover walks every file
 * line by line with a stack of scope frames. It skips directive lines and multiline-string
 * contents. Inside @If bodies it only records the names of constants declared there. For each line
 * it stores a ScopeContext snapshot, and for each constant it parses it stores a Definition;
 * plugin string constants are appended already evaluated. EvaluateCondition answers
 * compiler-defined symbols from CompilationOptions and resolves every other name in turn through
 * method locals, containers and their base types, namespaces and top-level constants. Definitions
 * are evaluated lazily and cache their result on themselves, so the outcome is shared by every
 * later call.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Lightweight source catalogue for expression-only conditional compilation.
/// </summary>
/// <remarks>
/// The directive implementation must evaluate ordinary compile-time Telsaren constants before
/// the various topology and type-collection passes run: directives deliberately hide source
/// that cannot be interpreted in the current build. This catalogue therefore tokenises and
/// parses only declarations and lexical-scope markers, with no diagnostics and no type
/// registration. Malformed, conditional, runtime-only, multiline-string or non-constant
/// definitions are treated as unavailable and reported when a directive actually needs them.
/// </remarks>
internal sealed class ConditionalConstantCatalogue {
    /// <summary>
    /// One entry per input source, in input order, so the sourceIndex given to EvaluateCondition
    /// indexes this list directly.
    /// </summary>
    private readonly List<SourceInfo> _sources;
    /// <summary>
    /// Source constants in file and line order, followed by plugin constants. Each Definition is
    /// mutable and caches its evaluation result, so that result is shared by all later
    /// EvaluateCondition calls.
    /// </summary>
    private readonly List<Definition> _definitions;
    private readonly HashSet<string> _conditionalDefinitionNames;
    /// <summary>
    /// Maps a class's full name to the name written after Inherits, exactly as written. That name
    /// may be unqualified and is resolved to a known container name only when the base types are
    /// enumerated.
    /// </summary>
    private readonly Dictionary<string, string> _baseTypes;

    /// <summary>
    /// Private so that instances come only from Discover, which fills all four collections.
    /// </summary>
    private ConditionalConstantCatalogue(
        List<SourceInfo> sources,
        List<Definition> definitions,
        HashSet<string> conditionalDefinitionNames,
        Dictionary<string, string> baseTypes) {
        _sources = sources;
        _definitions = definitions;
        _conditionalDefinitionNames = conditionalDefinitionNames;
        _baseTypes = baseTypes;
    }

    /// <summary>
    /// Must run before any evaluation. The position of each source in the list becomes its
    /// sourceIndex, and the catalogue reads no source text after this call returns.
    /// </summary>
    public static ConditionalConstantCatalogue Discover(
        IReadOnlyList<(string FileName, string Source)> sources,
        IBuiltInApiCatalog? builtInApiCatalog = null) {
        List<SourceInfo> infos = new(sources.Count);
        List<Definition> definitions = new();
        // Case-insensitive throughout, matching how every name comparison in this catalogue treats
        // Telsaren identifiers.
        HashSet<string> conditionalDefinitionNames = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> baseTypes = new(StringComparer.OrdinalIgnoreCase);
        // Shared by all files, so every method and block id is unique across the whole
        // compilation. ResolveLocal still filters by SourceIndex as well.
        int scopeId = 1;

        for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++) {
            (string fileName, string source) = sources[sourceIndex];
            // Splits on '\n' only. The '\r' of CRLF endings is trimmed from each line below, so
            // both line-ending styles give the same lines.
            string[] lines = source.Split('\n');
            // Sized one larger than the line count so that the index equals the 1-based line
            // number. Index 0 is never written, and GetContext never reads it.
            ScopeContext[] contexts = new ScopeContext[lines.Length + 1];
            List<ScopeFrame> scopes = new();
            // Counts @If lines not yet closed by @EndIf. An unmatched @EndIf is ignored, so the
            // count never goes below zero.
            int conditionalDepth = 0;
            bool inMultilineString = false;

            for (int i = 0; i < lines.Length; i++) {
                int lineNumber = i + 1;
                string line = lines[i].TrimEnd('\r');
                // Taken before this line's own transitions, so a line's context reflects the
                // scopes open at its start. A "Sub" line therefore gets the enclosing container,
                // while the next line gets the method. Directive lines and lines inside multiline
                // strings receive snapshots too.
                contexts[lineNumber] = Snapshot(scopes);

                string trimmed = line.TrimStart();
                if (inMultilineString) {
                    // The string ends only on a line whose text, after leading whitespace, is
                    // exactly three quotes. That closing line is itself skipped and causes no
                    // scope change.
                    inMultilineString = !IsMultilineStringClosingLine(trimmed);
                    continue;
                }

                // Inspect preprocessor lifecycle using only trimmed raw text. Text inside an
                // If/EndIf body must not be tokenised at this earlier discovery stage because it
                // may be syntactically invalid in the disabled build.
                if (TryGetDirectiveName(trimmed, out string directiveName)) {
                    // Any other directive name leaves the depth unchanged. Every directive line,
                    // including one that is just "@", is skipped afterwards.
                    if (directiveName.Equals("If", StringComparison.OrdinalIgnoreCase)) {
                        conditionalDepth++;
                    } else if (directiveName.Equals("EndIf", StringComparison.OrdinalIgnoreCase)
                               && conditionalDepth > 0) {
                        conditionalDepth--;
                    }
                    continue;
                }

                // Checked before tokenising, so any declaration written on the opener's own line
                // is neither parsed nor allowed to change the scope stack.
                if (ContainsMultilineStringOpener(line)) {
                    // Do not tokenise raw string contents as ordinary Telsaren source, and do not
                    // let the parser discover declarations inside such a string.
                    inMultilineString = true;
                    continue;
                }

                // A conditional constant does not itself become a compile-time branch and has
                // no inactive-define diagnostics. Record declarations for actual directive use,
                // and do not let their text influence the preprocessor stack.
                List<Token> lineTokens = TokenizeLine(line, fileName);
                // Blank lines, and lines that yield only newline, end or error tokens, change
                // nothing.
                if (lineTokens.Count == 0) {
                    continue;
                }
                // No scope transitions are applied inside an @If body, so a Sub or Class opened
                // there pushes no frame. Only the names of its constants are recorded.
                if (conditionalDepth > 0) {
                    if (TryParseConstant(line, fileName, out ConstDeclaration? conditionalConstant)) {
                        conditionalDefinitionNames.Add(conditionalConstant!.Name.Lexeme);
                        // Nothing has changed the stack since the line's own snapshot, so this
                        // equals contexts[lineNumber]. The qualified name uses the container if
                        // there is one and otherwise the namespace, and it is added alongside the
                        // bare name.
                        ScopeContext conditionalContext = Snapshot(scopes);
                        if (conditionalContext.ContainerName is not null) {
                            conditionalDefinitionNames.Add(
                                $"{conditionalContext.ContainerName}.{conditionalConstant.Name.Lexeme}");
                        } else if (conditionalContext.NamespaceName is not null) {
                            conditionalDefinitionNames.Add(
                                $"{conditionalContext.NamespaceName}.{conditionalConstant.Name.Lexeme}");
                        }
                    }
                    continue;
                }

                // Closing and branch transitions run before the snapshot, so a declaration's
                // context excludes any scope that this line ends. Opening transitions run after
                // it, so the context also excludes any scope that this line begins.
                ApplyClosingOrBranchTransition(lineTokens, scopes, ref scopeId);
                ScopeContext declarationContext = Snapshot(scopes);
                // TryParseConstant tokenises the line again on its own and runs the full parser on
                // it.
                if (TryParseConstant(line, fileName, out ConstDeclaration? constant)) {
                    string scopeName = declarationContext.ContainerName ?? declarationContext.NamespaceName;
                    int? methodId = declarationContext.MethodId;
                    // Method-local constants keep their bare name; all others are prefixed with
                    // the innermost container, or else the namespace. Example: Const Max in class
                    // Config inside Namespace App has container "App.Config" and qualified name
                    // "App.Config.Max". The same declaration inside a Sub is stored as "Max".
                    string qualifiedName = scopeName is not null && !methodId.HasValue
                        ? $"{scopeName}.{constant.Name.Lexeme}"
                        : constant.Name.Lexeme;
                    definitions.Add(new Definition {
                        Name = constant.Name.Lexeme,
                        QualifiedName = qualifiedName,
                        DeclaredType = constant.TypeName?.Lexeme ?? "Object",
                        Initializer = constant.Initializer,
                        Access = constant.Access,
                        SourceIndex = sourceIndex,
                        Line = lineNumber,
                        Context = declarationContext
                    });
                }

                // Runs for every line that reaches this point, constant lines included, because a
                // line may both declare and open a scope.
                int declarationStart = SkipDeclarationModifiers(lineTokens);
                // An Event line opens a method scope only when HasMatchingEndEvent finds its End
                // Event. That search scans forward from this line, so its cost grows with the rest
                // of the file.
                bool eventHasBody = declarationStart < lineTokens.Count
                    && lineTokens[declarationStart].Type == TokenType.Event
                    && HasMatchingEndEvent(lines, i, fileName);
                ApplyOpeningTransition(lineTokens, scopes, baseTypes, eventHasBody, ref scopeId);
            }

            // Frames still open at the end of a file are discarded; each file starts with an empty
            // stack.
            infos.Add(new SourceInfo { FileName = fileName, ContextsByLine = contexts });
        }

        // Include compiler-provided string constants after source-declared definitions. This
        // then uses the same type-aware unique lookup and intrinsic validation as ordinary
        // Telsaren constants rather than introducing a second special-case symbol table.
        PluginCatalogSurface? pluginSurface = builtInApiCatalog?.PluginSurface;
        // Runs only when a catalog with a plugin surface is supplied, and takes only members whose
        // ConstantValue is a string. These entries start as Succeeded, so their NothingExpression
        // initializer is never evaluated. SourceIndex -1 and a null MethodId keep ResolveLocal
        // from matching them, and Public access passes CanAccess from anywhere.
        if (pluginSurface is not null) {
            foreach (string typeName in builtInApiCatalog!.GetRegisteredTypeNames().Where(pluginSurface.IsPluginType)) {
                foreach (MemberDescriptor member in builtInApiCatalog.GetMembers(typeName)) {
                    if (member.ConstantValue is not string constantValue) {
                        continue;
                    }
                    definitions.Add(new Definition {
                        Name = member.Name,
                        QualifiedName = $"{typeName}.{member.Name}",
                        DeclaredType = member.Type.Name,
                        Initializer = new NothingExpression(SourceLocation.None),
                        Access = AccessModifier.Public,
                        SourceIndex = -1,
                        Line = 0,
                        Context = new ScopeContext(typeName, null, null, Array.Empty<int>()),
                        State = EvaluationState.Succeeded,
                        Value = constantValue
                    });
                }
            }
        }

        return new ConditionalConstantCatalogue(infos, definitions, conditionalDefinitionNames, baseTypes);
    }


    /// <summary>
    /// Evaluates an expression-only conditional-compilation condition.
    /// </summary>
    /// <remarks>
    /// The build symbols and the target-kind symbols are compiler-defined facts taken from
    /// <see cref="CompilationOptions"/>. A target operating-system symbol is resolved from the
    /// compilation's selected destination operating system, never from the machine running the
    /// compiler; if the compilation has no target operating system, the directive is rejected.
    /// Any other name is resolved as a visible compile-time constant.
    /// </remarks>
    public ConditionalConstantEvaluation EvaluateCondition(
        int sourceIndex,
        int line,
        Expression expression,
        CompilationOptions options) {
        // The context is that of the directive's own line. A line outside the file gives the empty
        // context, while an out-of-range sourceIndex makes the List indexer throw.
        ScopeContext context = _sources[sourceIndex].GetContext(line);
        // The evaluator calls this lambda for each name in the expression. Compiler-defined names
        // are checked first and case-insensitively, so a source constant named DebugBuild or
        // TargetWeb never shadows them in a directive.
        return ConditionalConstantExpression.Evaluate(expression, name => {
            if (name.Equals(
                    "DebugBuild",
                    StringComparison.OrdinalIgnoreCase)) {
                return ConditionalConstantEvaluation.Succeeded(options.IsDebugBuild);
            }
            if (name.Equals(
                    "TestBuild",
                    StringComparison.OrdinalIgnoreCase)) {
                return ConditionalConstantEvaluation.Succeeded(options.IsTestBuild);
            }
            if (name.Equals("TargetDesktop", StringComparison.OrdinalIgnoreCase)) {
                return ConditionalConstantEvaluation.Succeeded(options.Target == CompilationTargetKind.Desktop);
            }
            if (name.Equals("TargetWeb", StringComparison.OrdinalIgnoreCase)) {
                return ConditionalConstantEvaluation.Succeeded(options.Target == CompilationTargetKind.Web);
            }
            if (name.Equals("TargetCommandLine", StringComparison.OrdinalIgnoreCase)) {
                return ConditionalConstantEvaluation.Succeeded(options.Target == CompilationTargetKind.CommandLine);
            }
            if (name.Equals("TargetWorker", StringComparison.OrdinalIgnoreCase)) {
                return ConditionalConstantEvaluation.Succeeded(options.Target == CompilationTargetKind.Worker);
            }
            if (name.Equals("TargetMobile", StringComparison.OrdinalIgnoreCase)) {
                return ConditionalConstantEvaluation.Succeeded(options.Target == CompilationTargetKind.Mobile);
            }

            // Example: TargetMacOS with a Linux target gives Succeeded(false); the same symbol
            // with TargetOS Unspecified gives the failure below rather than false.
            if (TryResolveOperatingSystemSymbol(name, out CompilationTargetOS requestedOs)) {
                if (options.TargetOS == CompilationTargetOS.Unspecified) {
                    return ConditionalConstantEvaluation.Failed(
                        $"'{name}' cannot be evaluated because this compilation has no target operating system. "
                        + "Operating-system target symbols are resolved from the operation's selected Windows, "
                        + "macOS, or Linux destination, never from the machine running the compiler. Use " +
                        $"System.Is{(requestedOs == CompilationTargetOS.MacOS ? "MacOS" : requestedOs.ToString())} " +
                        "for a runtime decision about the machine the app is running on.");
                }

                return ConditionalConstantEvaluation.Succeeded(options.TargetOS == requestedOs);
            }

            // An empty path starts cycle tracking at the directive itself.
            return ResolveAndEvaluate(sourceIndex, line, context, name, Array.Empty<string>());
        });
    }

    /// <summary>
    /// Joins lookup and evaluation. A lookup failure is returned unchanged, and a resolved
    /// definition is evaluated with the path of qualified names reached so far.
    /// </summary>
    private ConditionalConstantEvaluation ResolveAndEvaluate(
        int sourceIndex,
        int line,
        ScopeContext context,
        string reference,
        IReadOnlyList<string> evaluationPath) {
        (bool success, Definition? definition, ConditionalConstantEvaluation? failure) =
            ResolveDefinition(sourceIndex, line, context, reference);
        if (!success) {
            return failure!.Value;
        }
        return EvaluateDefinition(definition!, evaluationPath);
    }

    /// <summary>
    /// A memoised state machine: NotEvaluated moves to Evaluating, then to Succeeded or Failed.
    /// Later calls return the cached value or the cached error without evaluating again.
    /// </summary>
    private ConditionalConstantEvaluation EvaluateDefinition(
        Definition definition,
        IReadOnlyList<string> evaluationPath) {
        if (definition.State == EvaluationState.Succeeded) {
            return ConditionalConstantEvaluation.Succeeded(definition.Value!);
        }
        if (definition.State == EvaluationState.Failed) {
            return ConditionalConstantEvaluation.Failed(definition.Error!);
        }
        // A definition that is still Evaluating is already on the current recursion path. Example:
        // for A = B + 1 and B = A, evaluating A passes path [A] to B, and B's reference to A lands
        // here with "A -> B -> A". This failure is returned without being stored on the
        // definition.
        if (definition.State == EvaluationState.Evaluating) {
            string[] cycle = evaluationPath
                .Concat(new[] { definition.QualifiedName })
                .ToArray();
            return ConditionalConstantEvaluation.Failed(
                $"Circular conditional-compilation constant reference: {string.Join(" -> ", cycle)}.");
        }

        definition.State = EvaluationState.Evaluating;
        // Built once and shared by every reference in this initializer.
        string[] nextPath = evaluationPath.Concat(new[] { definition.QualifiedName }).ToArray();
        ConditionalConstantEvaluation result = ConditionalConstantExpression.Evaluate(
            definition.Initializer,
            referenceName => {
                // Compiler-defined symbols are refused here even though EvaluateCondition answers
                // them directly in a directive.
                if (ConditionalCompilationSymbols.IsCompilerDefined(referenceName)) {
                    return ConditionalConstantEvaluation.Failed(
                        $"'{referenceName}' exists only in conditional-compilation directives and cannot initialise an Telsaren constant.");
                }
                return ResolveAndEvaluate(
                    definition.SourceIndex,
                    definition.Line,
                    definition.Context,
                    referenceName,
                    nextPath);
            });

        // The inner error is wrapped with this constant's name. A chain therefore nests, for
        // example "Constant 'A' …: Constant 'B' …: Unknown …".
        if (!result.Success) {
            definition.State = EvaluationState.Failed;
            definition.Error = $"Constant '{definition.QualifiedName}' cannot be used for conditional compilation: {result.Error}";
            return ConditionalConstantEvaluation.Failed(definition.Error);
        }
        // On success the coerced value, not the raw result, is the one cached and returned.
        if (!ConditionalConstantExpression.IsValueCompatibleWithDeclaredType(
            result.Value!,
            definition.DeclaredType,
            out object coercedValue,
            definition.Initializer)) {
            definition.State = EvaluationState.Failed;
            definition.Error =
                $"Constant '{definition.QualifiedName}' cannot be used for conditional compilation " +
                $"because its declared type '{definition.DeclaredType}' is not a compatible " +
                $"compile-time scalar type for {ConditionalConstantExpression.GetValueTypeName(result.Value!)}.";
            return ConditionalConstantEvaluation.Failed(definition.Error);
        }

        definition.State = EvaluationState.Succeeded;
        definition.Value = coercedValue;
        return ConditionalConstantEvaluation.Succeeded(coercedValue);
    }

    /// <summary>
    /// Recognises only the three operating-system target names, case-insensitively. Any other name
    /// returns false with Unspecified.
    /// </summary>
    private static bool TryResolveOperatingSystemSymbol(string name, out CompilationTargetOS targetOS) {
        if (name.Equals("TargetWindows", StringComparison.OrdinalIgnoreCase)) {
            targetOS = CompilationTargetOS.Windows;
            return true;
        }
        if (name.Equals("TargetMacOS", StringComparison.OrdinalIgnoreCase)) {
            targetOS = CompilationTargetOS.MacOS;
            return true;
        }
        if (name.Equals("TargetLinux", StringComparison.OrdinalIgnoreCase)) {
            targetOS = CompilationTargetOS.Linux;
            return true;
        }

        targetOS = CompilationTargetOS.Unspecified;
        return false;
    }

    /// <summary>
    /// Returns either success with exactly one definition or a ready-made failure. Undotted names
    /// try method locals first and then non-local scopes. Dotted names never consider locals.
    /// </summary>
    private (bool Success, Definition? Definition, ConditionalConstantEvaluation? Failure) ResolveDefinition(
        int sourceIndex,
        int line,
        ScopeContext context,
        string reference) {
        List<Definition> candidates;
        if (reference.Contains('.')) {
            // A dotted name is resolved against the enclosing scopes first, then as an exact
            // qualified name, and finally by its qualified suffix.
            candidates = ResolveQualifiedNonLocal(context, reference);
        } else {
            Definition? methodLocal = ResolveLocal(sourceIndex, line, context, reference);
            if (methodLocal is not null) {
                return (true, methodLocal, null);
            }
            candidates = ResolveVisibleNonLocal(context, reference);
        }

        // When nothing matches, the messages are tried in order: declared in a conditional block,
        // runtime property, unknown symbol, unknown constant. The conditional check also accepts a
        // recorded name ending in "." plus the reference, so "Max" matches "Config.Max".
        if (candidates.Count == 0) {
            if (_conditionalDefinitionNames.Contains(reference)
                || _conditionalDefinitionNames.Any(name => name.EndsWith("." + reference, StringComparison.OrdinalIgnoreCase))) {
                return Failure(
                    $"Constant '{reference}' is declared inside a conditional-compilation block. "
                    + "Constants used by directives must be declared outside conditional blocks.");
            }
            if (reference.Equals("System.IsDebuggerAttached", StringComparison.OrdinalIgnoreCase)) {
                return Failure(
                    "Runtime properties and member access are not permitted in conditional-compilation expressions. "
                    + "Use 'DebugBuild' or 'TestBuild', or use an ordinary 'If' statement for runtime checks.");
            }
            if (reference.Equals("System.IsWindows", StringComparison.OrdinalIgnoreCase)
                || reference.Equals("System.IsMacOS", StringComparison.OrdinalIgnoreCase)
                || reference.Equals("System.IsLinux", StringComparison.OrdinalIgnoreCase)) {
                return Failure(
                    "Runtime properties and member access are not permitted in conditional-compilation expressions. "
                    + "Use 'TargetWindows', 'TargetMacOS', or 'TargetLinux' to select source for the operating system being built for, "
                    + "or an ordinary 'If' statement with the runtime property for a decision about the machine the app is running on.");
            }
            if (!reference.Contains('.')) {
                return Failure(
                    $"Unknown conditional-compilation symbol '{reference}'. Available symbols " +
                    $"include {string.Join(", ", ConditionalCompilationSymbols.CompilerDefined.Select(symbol => $"'{symbol}'"))}, " +
                    $"and visible compile-time-evaluable constants.");
            }
            return Failure(
                $"Unknown conditional-compilation constant '{reference}'. Only compile-time-evaluable constants may be used in directives.");
        }

        // Access is filtered after the candidates are chosen. If the innermost scope's match is
        // inaccessible, the lookup reports that instead of falling back to outer scopes.
        List<Definition> accessible = candidates.Where(candidate => CanAccess(candidate, context)).ToList();
        if (accessible.Count == 0) {
            return Failure($"Conditional-compilation constant '{reference}' is not accessible from this scope.");
        }
        // Several accessible candidates, for example the same top-level constant declared in two
        // files, make the reference ambiguous. Names are de-duplicated in the message, so two
        // definitions sharing one qualified name appear only once.
        if (accessible.Count > 1) {
            return Failure(
                $"Conditional-compilation constant reference '{reference}' is ambiguous. " +
                $"Qualify it as one of: {string.Join(", ", accessible.Select(c => c.QualifiedName).Distinct(StringComparer.OrdinalIgnoreCase))}.");
        }
        return (true, accessible[0], null);
    }

    /// <summary>
    /// Applies only when the use site is inside a method. It matches constants in the same source
    /// and method, on an earlier line, whose block path is a prefix of the use site's path. The
    /// deepest block wins, then the latest line. Example: at path [7,9], a declaration at [7] beats
    /// one at [].
    /// </summary>
    private Definition? ResolveLocal(int sourceIndex, int line, ScopeContext context, string name) {
        if (context.MethodId is null) {
            return null;
        }
        return _definitions
            .Where(definition => definition.SourceIndex == sourceIndex
                && definition.Context.MethodId == context.MethodId
                && definition.Line < line
                && definition.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && IsScopePrefix(definition.Context.BlockPath, context.BlockPath))
            .OrderByDescending(definition => definition.Context.BlockPath.Count)
            .ThenByDescending(definition => definition.Line)
            .FirstOrDefault();
    }

    /// <summary>
    /// Example: from container "App.Outer.Inner", the name X tries App.Outer.Inner.X, then X in
    /// Inner's base types, then App.Outer.X and its bases, then App.X. Container names already
    /// include their namespaces, so the namespace branch runs only outside any container. The first
    /// non-empty result is returned, even if it holds several matches.
    /// </summary>
    private List<Definition> ResolveVisibleNonLocal(ScopeContext context, string name) {
        // Enclosing containers (with their base types), or otherwise enclosing namespaces,
        // are searched from the innermost outwards before top-level constants.
        if (context.ContainerName is not null) {
            string? container = context.ContainerName;
            while (!string.IsNullOrEmpty(container)) {
                List<Definition> candidate = FindNonLocalDefinitions($"{container}.{name}");
                if (candidate.Count > 0) {
                    return candidate;
                }
                foreach (string baseType in EnumerateBaseTypes(container)) {
                    candidate = FindNonLocalDefinitions($"{baseType}.{name}");
                    if (candidate.Count > 0) {
                        return candidate;
                    }
                }
                // Drops the last segment, "A.B" becoming "A"; a name without a dot becomes empty
                // and ends the loop.
                int dot = container.LastIndexOf('.');
                container = dot < 0 ? "" : container[..dot];
            }
        } else if (context.NamespaceName is not null) {
            string? nameSpace = context.NamespaceName;
            while (!string.IsNullOrEmpty(nameSpace)) {
                List<Definition> candidate = FindNonLocalDefinitions($"{nameSpace}.{name}");
                if (candidate.Count > 0) {
                    return candidate;
                }
                int dot = nameSpace.LastIndexOf('.');
                nameSpace = dot < 0 ? "" : nameSpace[..dot];
            }
        }

        // Fall back to constants declared outside any namespace, container or method.
        return _definitions
            .Where(definition => !definition.Context.MethodId.HasValue
                && definition.Context.ContainerName is null
                && definition.Context.NamespaceName is null
                && definition.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Example: "Config.Max" used in context "App.Main" tries "App.Main.Config.Max", then
    /// "App.Config.Max", then exactly "Config.Max", then every non-local definition whose qualified
    /// name ends in ".Config.Max". Base types are not searched for dotted names, and the suffix
    /// step may return several matches.
    /// </summary>
    private List<Definition> ResolveQualifiedNonLocal(ScopeContext context, string reference) {
        foreach (string prefix in EnumerateContextPrefixes(context)) {
            List<Definition> candidate = FindNonLocalDefinitions($"{prefix}.{reference}");
            if (candidate.Count > 0) {
                return candidate;
            }
        }

        List<Definition> exact = FindNonLocalDefinitions(reference);
        if (exact.Count > 0) {
            return exact;
        }

        return _definitions
            .Where(definition => !definition.Context.MethodId.HasValue
                && definition.QualifiedName.EndsWith("." + reference, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Case-insensitive exact match on non-local definitions only; returns several entries when the
    /// same qualified name is declared more than once.
    /// </summary>
    private List<Definition> FindNonLocalDefinitions(string qualifiedName) => _definitions.Where(definition =>
        !definition.Context.MethodId.HasValue
        && definition.QualifiedName.Equals(qualifiedName, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Yields, for example, "A.B.C", then "A.B", then "A", and nothing at all when the context has
    /// neither a container nor a namespace.
    /// </summary>
    private static IEnumerable<string> EnumerateContextPrefixes(ScopeContext context) {
        string? prefix = context.ContainerName ?? context.NamespaceName;
        while (!string.IsNullOrEmpty(prefix)) {
            yield return prefix!;
            int separator = prefix!.LastIndexOf('.');
            prefix = separator < 0 ? "" : prefix[..separator];
        }
    }

    /// <summary>
    /// A constant outside any container, or one that is Public, is always visible. Otherwise the
    /// use site must be in a container. Private requires the same container. Any other access level
    /// also allows a nested container, found by name prefix, or a subclass. A namespace-level
    /// constant has a null ContainerName and so is visible from anywhere.
    /// </summary>
    private bool CanAccess(Definition definition, ScopeContext useContext) {
        if (definition.Context.ContainerName is null || definition.Access == AccessModifier.Public) {
            // Constants outside any container, and public ones, are visible everywhere.
            return true;
        }
        if (useContext.ContainerName is null) {
            return false;
        }
        if (definition.Access == AccessModifier.Private) {
            return useContext.ContainerName.Equals(definition.Context.ContainerName, StringComparison.OrdinalIgnoreCase);
        }
        return useContext.ContainerName.Equals(definition.Context.ContainerName, StringComparison.OrdinalIgnoreCase)
            || useContext.ContainerName.StartsWith(definition.Context.ContainerName + ".", StringComparison.OrdinalIgnoreCase)
            || IsSubclassOf(useContext.ContainerName, definition.Context.ContainerName);
    }

    /// <summary>
    /// Walks the resolved base chain of candidate. A base matches either by exact name or when
    /// target ends in "." plus the base, which covers a base name that ResolveContainerName left
    /// unqualified.
    /// </summary>
    private bool IsSubclassOf(string candidate, string target) {
        foreach (string baseType in EnumerateBaseTypes(candidate)) {
            if (baseType.Equals(target, StringComparison.OrdinalIgnoreCase)
                || target.EndsWith("." + baseType, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lazily yields the resolved bases of candidate, starting with its direct base, but never
    /// candidate itself. Each name is recorded before it is looked up, so the loop stops on the
    /// first repeated name and cyclic Inherits chains end.
    /// </summary>
    private IEnumerable<string> EnumerateBaseTypes(string candidate) {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        string current = candidate;
        while (seen.Add(current) && _baseTypes.TryGetValue(current, out string? baseType)) {
            current = ResolveContainerName(current, baseType);
            yield return current;
        }
    }

    /// <summary>
    /// Resolves a name written after Inherits. It prefers a sibling in the current container's
    /// parent, then an exact known name, then a unique suffix match, and otherwise keeps the name
    /// as written. Example: "Base" in "App.Dialogs.Settings" tries "App.Dialogs.Base" first. The
    /// known list is de-duplicated case-insensitively, so SingleOrDefault finds at most one match.
    /// </summary>
    private string ResolveContainerName(string currentContainer, string declaredName) {
        // Known names are the classes that declare Inherits plus every container holding a
        // constant. The list is rebuilt on each call.
        List<string> known = _baseTypes.Keys.Concat(_definitions.Select(definition => definition.Context.ContainerName).Where(name => name is not null).Select(name => name!))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        int dot = currentContainer.LastIndexOf('.');
        if (dot >= 0) {
            string siblingName = currentContainer[..dot] + "." + declaredName;
            string? sibling = known.SingleOrDefault(name => name.Equals(siblingName, StringComparison.OrdinalIgnoreCase));
            if (sibling is not null) return sibling;
        }
        string? exact = known.SingleOrDefault(name => name.Equals(declaredName, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        List<string> suffixMatches = known.Where(name => name.EndsWith("." + declaredName, StringComparison.OrdinalIgnoreCase)).ToList();
        return suffixMatches.Count == 1 ? suffixMatches[0] : declaredName;
    }

    private static (bool Success, Definition? Definition, ConditionalConstantEvaluation? Failure) Failure(string message) =>
        (false, null, ConditionalConstantEvaluation.Failed(message));

    /// <summary>
    /// True when candidate is a leading part of current: [3,5] against [3,5,8] is true, [3,6] is
    /// false, and [] is always true.
    /// </summary>
    private static bool IsScopePrefix(IReadOnlyList<int> candidate, IReadOnlyList<int> current) {
        if (candidate.Count > current.Count) {
            return false;
        }
        for (int i = 0; i < candidate.Count; i++) {
            if (candidate[i] != current[i]) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The innermost frame of each kind supplies the container, namespace and method. The block
    /// path is the ids of Block frames from the first Method frame onward. Outside a method it
    /// stays empty, so blocks never distinguish non-local constants.
    /// </summary>
    private static ScopeContext Snapshot(IReadOnlyList<ScopeFrame> scopes) {
        string? containerName = scopes.LastOrDefault(scope => scope.Kind == ScopeKind.Container)?.FullName;
        string? namespaceName = scopes.LastOrDefault(scope => scope.Kind == ScopeKind.Namespace)?.FullName;
        int? methodId = scopes.LastOrDefault(scope => scope.Kind == ScopeKind.Method)?.Id;
        int[] blockPath = methodId is null
            ? Array.Empty<int>()
            : scopes.SkipWhile(scope => scope.Kind != ScopeKind.Method)
                .Where(scope => scope.Kind == ScopeKind.Block)
                .Select(scope => scope.Id)
                .ToArray();
        return new ScopeContext(containerName, namespaceName, methodId, blockPath);
    }

    /// <summary>
    /// Lexes a single line with release-build options and the given flag. Newline, end and error
    /// tokens are dropped, so a line with a lexing error still yields its other tokens.
    /// </summary>
    private static List<Token> TokenizeLine(string line, string file) {
        // A constant declaration may be written without a trailing blank line. One extra NewLine
        // terminates such a final line, while existing code paths that include it simply see an
        // empty line afterwards.
        Lexer lexer = new(line + "\n", file, CompilationOptions.ReleaseBuild, true, null);
        return lexer.Tokenize()
            .Where(token => token.Type is not (TokenType.Newline or TokenType.Eof or TokenType.Error))
            .ToList();
    }

    /// <summary>
    /// Cheap test first: after the modifiers, the next token must be Const. Only then is the line
    /// fully lexed and parsed, and any lexer or parser error rejects it, so malformed constants
    /// stay out of the catalogue.
    /// </summary>
    private static bool TryParseConstant(string line, string file, out ConstDeclaration? constant) {
        constant = null;
        List<Token> tokens = TokenizeLine(line, file);
        int declarationStart = SkipDeclarationModifiers(tokens);
        if (declarationStart >= tokens.Count || tokens[declarationStart].Type != TokenType.Const) {
            return false;
        }

        Lexer lexer = new(line + "\n", file, CompilationOptions.ReleaseBuild, true, null);
        Parser parser = new(lexer.Tokenize());
        List<Statement> statements = parser.Parse();
        if (lexer.HasErrors || parser.HasErrors) {
            return false;
        }

        constant = statements.OfType<ConstDeclaration>().SingleOrDefault();
        return constant is not null;
    }

    /// <summary>
    /// Returns the index of the first token that is not one of these modifiers, or Count when every
    /// token is a modifier or the list is empty.
    /// </summary>
    private static int SkipDeclarationModifiers(IReadOnlyList<Token> tokens) {
        int i = 0;
        while (i < tokens.Count && tokens[i].Type is TokenType.Abstract or TokenType.Async or TokenType.Override
            or TokenType.Private or TokenType.Protected or TokenType.Public or TokenType.Readonly or TokenType.Shared or TokenType.Static) {
            i++;
        }
        return i;
    }

    /// <summary>
    /// Callers pass only non-empty token lists, so tokens[0] is always present. Type ends pop
    /// through their frame and discard any unclosed frames above it. Block closers use
    /// PopTaggedBlock, which stops at structural frames. Branch keywords replace the previous
    /// branch with a new sibling block, so constants in separate branches get different block ids.
    /// </summary>
    private static void ApplyClosingOrBranchTransition(
        IReadOnlyList<Token> tokens,
        List<ScopeFrame> scopes,
        ref int nextScopeId) {
        if (StartsWith(tokens, TokenType.End, TokenType.Class)
            || StartsWith(tokens, TokenType.End, TokenType.Module)) {
            PopThrough(scopes, ScopeKind.Container);
        } else if (StartsWith(tokens, TokenType.End, TokenType.Interface)
            || StartsWith(tokens, TokenType.End, TokenType.Enum)) {
            PopThrough(scopes, ScopeKind.TypeBody);
        } else if (tokens.Count >= 2 && tokens[0].Type == TokenType.End
            && tokens[1].Type == TokenType.Identifier
            && tokens[1].Lexeme.Equals("Namespace", StringComparison.OrdinalIgnoreCase)) {
            PopThrough(scopes, ScopeKind.Namespace);
        } else if (tokens.Count >= 2 && tokens[0].Type == TokenType.End
            && tokens[1].Type is TokenType.Constructor or TokenType.Destructor or TokenType.Event
                or TokenType.Function or TokenType.Get or TokenType.Set or TokenType.Sub) {
            PopThrough(scopes, ScopeKind.Method);
        } else if (StartsWith(tokens, TokenType.End, TokenType.If)) {
            PopTaggedBlock(scopes, "IfBranch");
        } else if (tokens[0].Type is TokenType.ElseIf or TokenType.Else) {
            PopTaggedBlock(scopes, "IfBranch");
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "IfBranch"));
        } else if (StartsWith(tokens, TokenType.End, TokenType.Select)) {
            PopTaggedBlock(scopes, "SelectBranch");
            PopTaggedBlock(scopes, "Select");
        } else if (tokens[0].Type == TokenType.Case) {
            if (scopes.LastOrDefault()?.Tag != "Select") {
                PopTaggedBlock(scopes, "SelectBranch");
            }
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "SelectBranch"));
        } else if (StartsWith(tokens, TokenType.End, TokenType.Try)) {
            PopTaggedBlock(scopes, "TryBranch");
            PopTaggedBlock(scopes, "Try");
        } else if (tokens[0].Type is TokenType.Catch or TokenType.Finally) {
            PopTaggedBlock(scopes, "TryBranch");
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "TryBranch"));
        } else if (tokens[0].Type == TokenType.Next) {
            PopTaggedBlock(scopes, "For");
        } else if (tokens[0].Type == TokenType.Wend) {
            PopTaggedBlock(scopes, "While");
        } else if (tokens[0].Type == TokenType.Loop) {
            PopTaggedBlock(scopes, "Do");
        } else if (StartsWith(tokens, TokenType.End, TokenType.Lock)) {
            PopTaggedBlock(scopes, "Lock");
        }
    }

    /// <summary>
    /// Runs after the declaration snapshot, so any scope opened here starts applying from the next
    /// line.
    /// </summary>
    private static void ApplyOpeningTransition(
        IReadOnlyList<Token> tokens,
        List<ScopeFrame> scopes,
        Dictionary<string, string> baseTypes,
        bool eventHasBody,
        ref int nextScopeId) {
        int declarationStart = SkipDeclarationModifiers(tokens);
        if (declarationStart >= tokens.Count) {
            return;
        }

        if (tokens[declarationStart].Type == TokenType.Identifier
            && tokens[declarationStart].Lexeme.Equals("Namespace", StringComparison.OrdinalIgnoreCase)
            && declarationStart + 1 < tokens.Count) {
            // Every identifier after the keyword is joined with dots, which skips the dot tokens.
            // Example: "Namespace Tools.Text" inside App becomes "App.Tools.Text". Nesting follows
            // namespaces only.
            List<string> nameParts = new();
            for (int i = declarationStart + 1; i < tokens.Count; i++) {
                if (tokens[i].Type == TokenType.Identifier) {
                    nameParts.Add(tokens[i].Lexeme);
                }
            }
            string declaredName = string.Join(".", nameParts);
            string parent = GetNamespacePath(scopes);
            string fullName = string.IsNullOrEmpty(parent) ? declaredName : $"{parent}.{declaredName}";
            scopes.Add(new ScopeFrame(ScopeKind.Namespace, nextScopeId++, "Namespace", fullName));
            return;
        }

        // Needs a name after Class or Module. The full name nests under whichever container or
        // namespace frame is innermost, and the tag records the keyword.
        if (tokens[declarationStart].Type is TokenType.Class or TokenType.Module
            && declarationStart + 1 < tokens.Count
            && tokens[declarationStart + 1].Type == TokenType.Identifier) {
            string parent = GetContainerOrNamespacePath(scopes);
            string declaredName = tokens[declarationStart + 1].Lexeme;
            string fullName = string.IsNullOrEmpty(parent) ? declaredName : $"{parent}.{declaredName}";
            scopes.Add(new ScopeFrame(ScopeKind.Container, nextScopeId++, tokens[declarationStart].Type.ToString(), fullName));
            if (tokens[declarationStart].Type == TokenType.Class) {
                // Inherits is searched for from the start of the line, and only Class lines record
                // a base type.
                int inheritsIndex = IndexOf(tokens, TokenType.Inherits);
                if (inheritsIndex >= 0 && inheritsIndex + 1 < tokens.Count) {
                    baseTypes[fullName] = ReadQualifiedName(tokens, inheritsIndex + 1);
                }
            }
            return;
        }

        // Interface and Enum bodies get an unnamed frame. They add no name to the qualified names
        // of constants inside them.
        if (tokens[declarationStart].Type is TokenType.Interface or TokenType.Enum) {
            scopes.Add(new ScopeFrame(ScopeKind.TypeBody, nextScopeId++, tokens[declarationStart].Type.ToString()));
            return;
        }

        // Events count as methods only when eventHasBody is true. Modifiers are skipped for these
        // openers but not for the block keywords below.
        if (tokens[declarationStart].Type is TokenType.Constructor or TokenType.Destructor or TokenType.Function
            or TokenType.Get or TokenType.Set or TokenType.Sub || tokens[declarationStart].Type == TokenType.Event && eventHasBody) {
            if (scopes.LastOrDefault()?.Kind == ScopeKind.TypeBody) {
                // Interface member signatures have no 'End' line, so they open no method scope.
                return;
            }
            scopes.Add(new ScopeFrame(ScopeKind.Method, nextScopeId++, tokens[declarationStart].Type.ToString()));
            return;
        }

        // Requires Then as the last token, so a single-line "If … Then statement" opens no block.
        if (tokens[0].Type == TokenType.If && tokens[^1].Type == TokenType.Then) {
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "IfBranch"));
        } else if (tokens[0].Type == TokenType.For) {
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "For"));
        } else if (tokens[0].Type == TokenType.While) {
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "While"));
        } else if (tokens[0].Type == TokenType.Do) {
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "Do"));
        } else if (StartsWith(tokens, TokenType.Select, TokenType.Case)) {
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "Select"));
        } else if (tokens[0].Type == TokenType.Try) {
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "Try"));
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "TryBranch"));
        } else if (tokens[0].Type == TokenType.Lock) {
            scopes.Add(new ScopeFrame(ScopeKind.Block, nextScopeId++, "Lock"));
        }
    }


    /// <summary>
    /// Returns true at the first End Event found at depth zero. Each later Event line raises the
    /// depth, and each End Event above depth zero lowers it. An End Class, Module, Interface or
    /// Enum, or the end of the file, returns false. Example: "Event A", "Event B", "End Event",
    /// "End Class" leaves A without a body.
    /// </summary>
    private static bool HasMatchingEndEvent(
        IReadOnlyList<string> lines,
        int eventLineIndex,
        string file) {
        // A nested event's own 'End Event' must not be mistaken for the end of the enclosing
        // empty event declaration. This heuristic catalogue is deliberately conservative: any
        // movement across a type boundary before an 'End Event' means the first event has no
        // body in this lexical sense, while malformed bodies are handled by the normal parser.
        int nestedEventDepth = 0;
        for (int i = eventLineIndex + 1; i < lines.Count; i++) {
            List<Token> tokens = TokenizeLine(lines[i].TrimEnd('\r'), file);
            if (tokens.Count == 0) {
                continue;
            }
            int declarationStart = SkipDeclarationModifiers(tokens);
            if (declarationStart < tokens.Count && tokens[declarationStart].Type == TokenType.Event) {
                nestedEventDepth++;
            } else if (StartsWith(tokens, TokenType.End, TokenType.Event)) {
                if (nestedEventDepth == 0) {
                    return true;
                }
                nestedEventDepth--;
            } else if (StartsWith(tokens, TokenType.End, TokenType.Class)
                || StartsWith(tokens, TokenType.End, TokenType.Module)
                || StartsWith(tokens, TokenType.End, TokenType.Interface)
                || StartsWith(tokens, TokenType.End, TokenType.Enum)) {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes frames from the top up to and including the nearest frame of the given kind. If
    /// there is no such frame, the stack ends up empty.
    /// </summary>
    private static void PopThrough(List<ScopeFrame> scopes, ScopeKind kind) {
        for (int i = scopes.Count - 1; i >= 0; i--) {
            ScopeFrame scope = scopes[i];
            scopes.RemoveAt(i);
            if (scope.Kind == kind) {
                return;
            }
        }
    }

    /// <summary>
    /// Removes frames from the top up to and including the nearest Block with this tag. It stops
    /// without removing anything at a namespace, container, type-body or method frame. Example:
    /// stack [Container, Method, For, IfBranch] with "Next" removes IfBranch and then For.
    /// </summary>
    private static void PopTaggedBlock(List<ScopeFrame> scopes, string tag) {
        for (int i = scopes.Count - 1; i >= 0; i--) {
            ScopeFrame scope = scopes[i];
            if (scope.Kind is ScopeKind.Namespace or ScopeKind.Container or ScopeKind.TypeBody or ScopeKind.Method) {
                return;
            }
            scopes.RemoveAt(i);
            if (scope.Kind == ScopeKind.Block && scope.Tag.Equals(tag, StringComparison.Ordinal)) {
                return;
            }
        }
    }

    /// <summary>
    /// The empty string stands for "no enclosing namespace" and is tested with IsNullOrEmpty by the
    /// callers.
    /// </summary>
    private static string GetNamespacePath(IReadOnlyList<ScopeFrame> scopes) =>
        scopes.LastOrDefault(scope => scope.Kind == ScopeKind.Namespace)?.FullName ?? "";

    /// <summary>
    /// Whichever of a container or namespace frame is innermost gives the parent path for a new
    /// container.
    /// </summary>
    private static string GetContainerOrNamespacePath(IReadOnlyList<ScopeFrame> scopes) =>
        scopes.LastOrDefault(scope => scope.Kind is ScopeKind.Container or ScopeKind.Namespace)?.FullName ?? "";

    /// <summary>
    /// Matches only the first two tokens, so "End If" counts but "Public End If" does not.
    /// </summary>
    private static bool StartsWith(IReadOnlyList<Token> tokens, TokenType first, TokenType second) =>
        tokens.Count >= 2 && tokens[0].Type == first && tokens[1].Type == second;

    private static int IndexOf(IReadOnlyList<Token> tokens, TokenType type) {
        for (int i = 0; i < tokens.Count; i++) {
            if (tokens[i].Type == type) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Collects identifiers while the tokens are identifiers or dots and stops at the first other
    /// token. Example: App . Base gives "App.Base".
    /// </summary>
    private static string ReadQualifiedName(IReadOnlyList<Token> tokens, int start) {
        List<string> parts = new();
        int i = start;
        while (i < tokens.Count) {
            if (tokens[i].Type == TokenType.Identifier) {
                parts.Add(tokens[i].Lexeme);
            } else if (tokens[i].Type != TokenType.Dot) {
                break;
            }
            i++;
        }
        return string.Join(".", parts);
    }

    private static bool TryGetDirectiveName(string trimmedLine, out string name) {
        name = "";
        if (trimmedLine.Length == 0 || trimmedLine[0] != '@') {
            return false;
        }
        int end = 1;
        while (end < trimmedLine.Length && char.IsLetter(trimmedLine[end])) {
            end++;
        }
        name = trimmedLine.Substring(1, end - 1);
        return true;
    }

    /// <summary>
    /// Leading whitespace is already removed by the caller, but trailing spaces are not, so a line
    /// of three quotes followed by spaces does not close the string.
    /// </summary>
    private static bool IsMultilineStringClosingLine(string trimmedLine) =>
        trimmedLine.Equals("\"\"\"", StringComparison.Ordinal);

    /// <summary>
    /// Reports an opener only when three quotes start at a string-start position and are the last
    /// three characters of the line. Example: a line ending in = """ or = $""" qualifies. A
    /// '%'-prefixed string never does, and neither do triple quotes followed by more text.
    /// </summary>
    private static bool ContainsMultilineStringOpener(string line) {
        bool inString = false;
        bool inInterpolation = false;
        bool escaped = false;
        for (int i = 0; i < line.Length; i++) {
            char ch = line[i];
            if (!inString && ch == '#') {
                // Nothing after an unquoted '#' is examined.
                return false;
            }

            if (inString) {
                if (inInterpolation) {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') {
                        i++; // Two adjacent quotes are escaped in interpolated strings.
                    } else if (ch == '"') {
                        inString = false;
                        inInterpolation = false;
                    }
                } else if (escaped) {
                    escaped = false;
                } else if (ch == '\\') {
                    escaped = true;
                } else if (ch == '"') {
                    inString = false;
                }
                continue;
            }

            // A '$' or '%' directly before a quote starts a prefixed string. The prefix length
            // then points at the quote, not at the prefix character.
            bool interpolated = ch is '$' or '%' && i + 1 < line.Length && line[i + 1] == '"';
            bool stringStart = ch == '"' || interpolated;
            if (!stringStart) {
                continue;
            }

            int prefixLength = interpolated ? i + 1 : i;
            bool rawInterpolation = ch == '%';
            if (!rawInterpolation
                && prefixLength + 3 == line.Length
                && line.AsSpan(prefixLength, 3).SequenceEqual("\"\"\"".AsSpan())) {
                return true;
            }

            // Skip the rest of this single-line string so that its text is not mistaken
            // for source.
            inString = true;
            // In '%' strings two adjacent quotes stand for one quote and backslashes are ordinary
            // characters. Other strings use backslash escapes and end at the next unescaped quote.
            inInterpolation = rawInterpolation;
            // Jumps to the opening quote, so the loop's increment moves to the first character
            // inside the string.
            i = prefixLength;
        }

        return false;
    }

    /// <summary>
    /// TypeBody marks interface and enum bodies, which carry no name and close on their own End
    /// lines.
    /// </summary>
    private enum ScopeKind { Namespace, Container, TypeBody, Method, Block }
    /// <summary>
    /// NotEvaluated is the default value, so source definitions start there without setting State.
    /// </summary>
    private enum EvaluationState { NotEvaluated, Evaluating, Succeeded, Failed }

    /// <summary>
    /// Id comes from the shared counter. Tag identifies block kinds for the closing keywords, and
    /// FullName is set only for namespaces and containers.
    /// </summary>
    private sealed record ScopeFrame(ScopeKind Kind, int Id, string Tag, string? FullName = null);
    /// <summary>
    /// BlockPath holds the ids of the blocks open inside the current method, outermost first, and
    /// is empty outside methods.
    /// </summary>
    private sealed record ScopeContext(
        string? ContainerName,
        string? NamespaceName,
        int? MethodId,
        IReadOnlyList<int> BlockPath) {
        // Top-level source before its first scope marker has the empty context.
        public static ScopeContext Empty { get; } = new(null, null, null, Array.Empty<int>());
    }

    /// <summary>
    /// One per source, keeping the scope context that was in force at the start of each line.
    /// </summary>
    private sealed class SourceInfo {
        public required string FileName { get; init; }
        public required ScopeContext[] ContextsByLine { get; init; }

        /// <summary>
        /// Out-of-range lines, including 0, fall back to the empty context rather than throwing.
        /// </summary>
        public ScopeContext GetContext(int line) =>
            line > 0 && line < ContextsByLine.Length ? ContextsByLine[line] : ScopeContext.Empty;
    }

    /// <summary>
    /// Name is the bare identifier and QualifiedName the scope-prefixed form. Line is 1-based, and
    /// SourceIndex is -1 for plugin constants. State, Value and Error are the evaluation cache
    /// written by EvaluateDefinition.
    /// </summary>
    private sealed class Definition {
        public required string Name { get; init; }
        public required string QualifiedName { get; init; }
        public required string DeclaredType { get; init; }
        public required Expression Initializer { get; init; }
        public required AccessModifier Access { get; init; }
        public required int SourceIndex { get; init; }
        public required int Line { get; init; }
        public required ScopeContext Context { get; init; }
        public EvaluationState State { get; set; }
        public object? Value { get; set; }
        public string? Error { get; set; }
    }
}
