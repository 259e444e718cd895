/*
 * Resolves written type names to TypeSymbol values and decides whether an expression names a type
 * or namespace rather than a value. A name goes through a fixed chain: parameterized forms,
 * keyword types, enclosing class scopes, inherited nested types, module scopes, active imports,
 * the built-in API catalog, the class registry and then alias-qualified names. Failure yields
 * TypeSymbol.Unknown. Scope state lives in stacks for modules, class type contexts and import
 * scopes, which callers push and pop in matched pairs; RecordScopeRegion snapshots them.
 * Successful lookups are recorded in _resolvedTypeTokens, _resolvedTypeNames and
 * _resolvedProperties, and the App helpers let reads and writes through the type name App reach
 * the singleton's instance members.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Walks the AST to infer types and enforce constraint checking.
/// </summary>
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Checks an expression whose value is consumed. Both a Sub call (Void) and a bare type name
    /// are reported with TYP000 and collapsed to Unknown, so callers keep going without a second
    /// error. An expression already typed Unknown is not examined again for a bare type name.
    /// </summary>
    private TypeSymbol CheckValueExpression(Expression expr)
    {
        var type = CheckExpression(expr);
        if (ReferenceEquals(type, TypeSymbol.Void))
        {
            Error("Cannot use the return value of a Sub.", expr, "TYP000");
            return TypeSymbol.Unknown;
        }

        if (!ReferenceEquals(type, TypeSymbol.Unknown) && TryResolveTypeAccessExpression(expr, out var typeAccess))
        {
            // A plain variable is reported by the name as written; a dotted access is reported by
            // the resolved type name.
            var name = expr is VariableExpression variable ? variable.Name.Lexeme : typeAccess.Name;
            Error(BuildBareTypeNameValueMessage(name, TypeSymbol.Unknown), expr, "TYP000");
            return TypeSymbol.Unknown;
        }

        return type;
    }

    /// <summary>
    /// True only for a bare variable whose name is a generic type parameter currently in scope;
    /// grouped or dotted expressions give false.
    /// </summary>
    private bool IsActiveGenericTypeParameterExpression(Expression expr)
    {
        return expr is VariableExpression variable
            && IsActiveGenericTypeParameter(variable.Name.Lexeme);
    }

    /// <summary>
    /// Type-checks a statement. Thin pass-through to the visitor.
    /// </summary>
    private void CheckStatement(Statement stmt) => stmt.Accept(this);

    /// <summary>
    /// Peek returns the most recently pushed module, which is the innermost one; the value is null
    /// when no module is open.
    /// </summary>
    private string? CurrentModuleQualifiedName => _moduleContext.Count > 0 ? _moduleContext.Peek() : null;

    /// <summary>
    /// The current class name when type-checking a class member, or the module name when
    /// type-checking module-level items; null inside a method or outside any container.
    /// </summary>
    private string? CurrentMemberConstantContainer
    {
        get
        {
            // Being inside a method, signalled by either an expected return type or a method name,
            // takes precedence over class and module context.
            if (_environment.ExpectedReturnType != null || _environment.CurrentMethodName != null)
                return null;
            // An Unknown current class counts as no class, so the lookup falls through to the
            // module name.
            if (_environment.CurrentClass is { } current && !ReferenceEquals(current, TypeSymbol.Unknown))
                return current.Name;
            return CurrentModuleQualifiedName;
        }
    }

    /// <summary>
    /// When inside a module body, qualifies <paramref name="name"/> so it lands under the
    /// module's namespace. Returns the unqualified name otherwise.
    /// </summary>
    private string QualifyTypeName(string name, string? containingModuleName)
    {
        // Example: name "Token" with module "Lexer" gives "Lexer.Token"; a null module leaves
        // "Token" unchanged.
        return containingModuleName == null ? name : $"{containingModuleName}.{name}";
    }

    /// <summary>
    /// Example: "IO" under parent "System" gives "System.IO"; a null parent returns the name
    /// unchanged.
    /// </summary>
    private static string QualifyNamespaceName(string namespaceName, string? parentNamespace)
        => parentNamespace == null ? namespaceName : $"{parentNamespace}.{namespaceName}";

    /// <summary>
    /// Records every dotted prefix so that partial paths are also known as namespaces. Example:
    /// "A.B.C" adds "A", "A.B" and "A.B.C". Blank input adds nothing, and RemoveEmptyEntries drops
    /// empty segments, so "A..B" adds "A" and "A.B".
    /// </summary>
    private void AddNamespaceName(string namespaceName)
    {
        if (string.IsNullOrWhiteSpace(namespaceName)) return;

        var segments = namespaceName.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var current = "";
        foreach (var segment in segments)
        {
            current = current.Length == 0 ? segment : $"{current}.{segment}";
            _namespaceNames.Add(current);
        }
    }

    /// <summary>
    /// A null plugin surface makes the conditional call yield null, which the == true comparison
    /// turns into false.
    /// </summary>
    private bool IsNamespaceName(string name)
        => _namespaceNames.Contains(name)
            || _builtInApiCatalog.PluginSurface?.ContainsNamespace(name) == true;

    /// <summary>
    /// Collects the import targets declared in a statement list (a module header or a block).
    /// </summary>
    private static HashSet<string> CollectImports(IEnumerable<Statement> statements)
    {
        // The set ignores letter case, so imports that differ only in case collapse into one
        // entry.
        var imports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stmt in statements)
        {
            if (stmt is ImportStatement imp) imports.Add(imp.FullPath);
        }
        return imports;
    }

    /// <summary>Pushes a freshly-collected import set as the new current scope.</summary>
    private void PushImportScope(IEnumerable<string> imports)
    {
        // A new set is built from the sequence, so the pushed scope does not share storage with
        // the caller's collection.
        _importScopes.Push(new HashSet<string>(imports, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Must pair with PushImportScope; popping an empty stack throws InvalidOperationException.
    /// </summary>
    private void PopImportScope() => _importScopes.Pop();

    /// <summary>Searches the active import scopes innermost-first, falling back to root.</summary>
    private IEnumerable<string> EnumerateActiveImports()
    {
        // Enumerating a Stack yields the most recent push first, so inner scopes come before outer
        // ones, and root imports come last. The seen set drops case-insensitive repeats, keeping
        // the first position. The iterator is lazy, so the stacks are read during enumeration, not
        // at the call.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var scope in _importScopes)
        {
            foreach (var imp in scope)
            {
                if (seen.Add(imp)) yield return imp;
            }
        }
        foreach (var imp in _rootImports)
        {
            if (seen.Add(imp)) yield return imp;
        }
    }

    /// <summary>Records an active import scope region anchored at the given source span; without a list, the imports in force.</summary>
    private ImportScopeRegion RecordScopeRegion(SourceSpan span, IReadOnlyList<string>? imports = null)
    {
        // Id equals the list count before the add, so ids are dense indices into _scopeRegions.
        // The context arrays are copied in stack order, innermost first. Without an explicit list,
        // the active imports are sorted case-insensitively so the stored order does not depend on
        // scope nesting.
        var region = new ImportScopeRegion(
            Id: _scopeRegions.Count,
            ParentId: _currentScopeRegionId,
            SourceFile: span.Start.File,
            Span: span,
            ClassContexts: [.. _classTypeContext],
            ModuleContexts: [.. _moduleContext],
            Imports: imports ?? EnumerateActiveImports().OrderBy(import => import, StringComparer.OrdinalIgnoreCase).ToList());
        _scopeRegions.Add(region);
        return region;
    }

    /// <summary>
    /// Prefers the span recorded for this statement list in _blockRegions, then the hint. A span
    /// whose start line is 0 or less is treated as absent: the method returns false even though
    /// span has been set.
    /// </summary>
    private bool TryGetStatementListSpan(
        List<Statement> statements,
        SourceSpan? hint,
        out SourceSpan span)
    {
        // When the list has a recorded region, the hint is ignored even if that region's span is
        // unusable.
        if (_blockRegions != null && _blockRegions.TryGetValue(statements, out span))
        {
            return span.Start.Line > 0;
        }
        if (hint.HasValue)
        {
            span = hint.Value;
            return span.Start.Line > 0;
        }
        span = SourceSpan.None;
        return false;
    }

    /// <summary>
    /// The module and class context stacks are read by RecordScopeRegion and by scoped type lookup,
    /// so each push must be matched by a pop when the body has been checked.
    /// </summary>
    private void PushModuleContext(string moduleName) => _moduleContext.Push(moduleName);
    private void PopModuleContext() => _moduleContext.Pop();

    private void PushClassTypeContext(string className) => _classTypeContext.Push(className);
    private void PopClassTypeContext() => _classTypeContext.Pop();

    /// <summary>
    /// Resolves a short type name reference (e.g. <c>Identifier</c> written inside the body of
    /// <c>parser</c>) by walking the enclosing class/module scopes from innermost to outermost.
    /// </summary>
    private bool TryResolveScopedTypeName(string name, out TypeSymbol type)
    {
        // Stack order makes the innermost class win. Example: with "Outer" pushed and then
        // "Outer.Inner", name "Node" tries "Outer.Inner.Node" before "Outer.Node".
        foreach (var className in _classTypeContext)
        {
            var candidate = $"{className}.{name}";
            if (_classRegistry.TryGetValue(candidate, out var resolved))
            {
                type = resolved;
                return true;
            }
        }

        // Inherited nested types are searched after every enclosing class but before any enclosing
        // module, so a module-level type of the same short name is shadowed.
        if (TryResolveInheritedNestedTypeName(name, out type))
            return true;

        foreach (var moduleName in _moduleContext)
        {
            var candidate = $"{moduleName}.{name}";
            if (_classRegistry.TryGetValue(candidate, out var resolved))
            {
                type = resolved;
                return true;
            }
        }

        type = TypeSymbol.Unknown;
        return false;
    }

    /// <summary>
    /// Resolves a short type name through the inheritance chain of the enclosing
    /// <see cref="_classTypeContext"/>, walking each ancestor's prefix in turn.
    /// </summary>
    private bool TryResolveInheritedNestedTypeName(string name, out TypeSymbol type)
    {
        type = TypeSymbol.Unknown;
        if (_classTypeContext.Count == 0) return false;

        // Only the ancestors of the innermost class are walked, not those of outer enclosing
        // classes.
        var currentClassName = _classTypeContext.Peek();
        if (!_classRegistry.TryGetValue(currentClassName, out var currentClass)
            || ReferenceEquals(currentClass, TypeSymbol.Unknown))
        {
            return false;
        }

        // The visited set stops the walk if the Parent chain repeats a name; the walk also stops
        // at Object, so types nested under Object are never found this way.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var ancestor = currentClass.Parent; ancestor != null; ancestor = ancestor.Parent)
        {
            if (ReferenceEquals(ancestor, TypeSymbol.Object) || !visited.Add(ancestor.Name))
            {
                break;
            }

            var candidate = $"{ancestor.Name}.{name}";
            if (_classRegistry.TryGetValue(candidate, out var resolved))
            {
                type = resolved;
                return true;
            }
        }

        type = TypeSymbol.Unknown;
        return false;
    }

    /// <summary>
    /// Each active import is tested in two forms: the import itself when its last segment equals
    /// the name, and the name nested under the import. Registry entries beat catalog entries within
    /// each form. Matches are deduplicated case-insensitively by name, and only exactly one
    /// distinct match succeeds.
    /// </summary>
    private bool TryResolveImportedTypeName(string name, out TypeSymbol type, SourceLocation? location = null)
    {
        List<TypeSymbol>? matches = null;

        foreach (var import in EnumerateActiveImports())
        {
            var shortName = GetShortTypeName(import);
            if (string.Equals(shortName, name, StringComparison.OrdinalIgnoreCase))
            {
                if (_classRegistry.TryGetValue(import, out var importedType))
                {
                    matches ??= [];
                    matches.Add(importedType);
                }
                else if (_builtInApiCatalog.HasType(import))
                {
                    matches ??= [];
                    matches.Add(ResolveCatalogType(import));
                }
            }

            // Example: import "Collections" and name "Map" looks up "Collections.Map".
            var qualifiedName = $"{import}.{name}";
            if (_classRegistry.TryGetValue(qualifiedName, out var nestedType))
            {
                matches ??= [];
                matches.Add(nestedType);
            }
            else if (_builtInApiCatalog.HasType(qualifiedName))
            {
                matches ??= [];
                matches.Add(ResolveCatalogType(qualifiedName));
            }
        }

        if (matches is { Count: > 0 })
        {
            // The same type reached through both forms, or through two imports, counts once here,
            // so it is not reported as ambiguous.
            var distinctMatches = matches
                .DistinctBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (distinctMatches.Count == 1)
            {
                type = distinctMatches[0];
                return true;
            }

            // Ambiguity is reported only when a location is given. The method still returns false,
            // so a caller's later lookups run and may still resolve the name after the error.
            if (location != null)
            {
                var candidates = string.Join(
                    ", ",
                    distinctMatches.Select(candidate => candidate.Name)
                        .OrderBy(candidate => candidate, StringComparer.OrdinalIgnoreCase)
                        .Select(candidate => $"'{candidate}'"));
                Error(
                    $"Type name '{name}' is ambiguous across imports. Use a fully qualified name: {candidates}.",
                    location.Value,
                    "TYP000");
            }
        }

        type = TypeSymbol.Unknown;
        return false;
    }

    /// <summary>
    /// Resolves a type name from the parser's TokenType.
    /// Checks built-in types first, then falls back to identifier lookup.
    /// </summary>
    private TypeSymbol ResolveType(Token typeNameToken)
    {
        // Only successful results for tokens that carry source offsets are cached; Unknown results
        // and tokens without offsets are not recorded.
        var resolved = ResolveTypeCore(typeNameToken);
        if (!ReferenceEquals(resolved, TypeSymbol.Unknown) && typeNameToken.Span.HasOffsets)
            _resolvedTypeTokens[typeNameToken] = resolved;
        return resolved;
    }

    private TypeSymbol ResolveTypeCore(Token typeNameToken)
    {
        // Generic instantiation types: "Map of String Integer", "Foo Integer", "Bar of Option"
        var composite = TryResolveParameterizedType(typeNameToken.Lexeme, typeNameToken.Location);
        if (composite != null)
            return composite;

        // A keyword type takes precedence over any user type spelled the same way.
        var builtIn = TypeSymbol.FromTokenType(typeNameToken.Type);
        if (builtIn != null)
            return builtIn;

        // Check inner types of enclosing class hierarchies (innermost first).
        if (TryResolveScopedTypeName(typeNameToken.Lexeme, out var scoped))
            return scoped;

        // Check imported types (by short name or qualified name).
        if (TryResolveImportedTypeName(typeNameToken.Lexeme, out var imported, typeNameToken.Location))
            return imported;

        // Check built-in .NET framework types.
        var profileBuiltIn = TypeSymbol.FromBuiltInName(typeNameToken.Lexeme);
        // A predefined built-in symbol is used only when the catalog also lists the name;
        // ResolveProfileBuiltInType may rebuild it so its base matches the catalog.
        if (profileBuiltIn is not null && _builtInApiCatalog.ContainsType(typeNameToken.Lexeme))
            return ResolveProfileBuiltInType(profileBuiltIn);

        if (_builtInApiCatalog.HasType(typeNameToken.Lexeme))
            return ResolveCatalogType(typeNameToken.Lexeme);

        // The exact registry lookup runs after scoped, import and catalog lookups, so a top-level
        // type loses to any of those matches with the same short name.
        if (_classRegistry.TryGetValue(typeNameToken.Lexeme, out var userType))
            return userType;

        if (TryResolveQualifiedTypeNameFromAlias(typeNameToken.Lexeme, out userType))
            return userType;

        // The nested-enum ambiguity diagnostic runs only after every lookup has failed.
        TryReportAmbiguousClassNestedEnumType(typeNameToken.Lexeme, typeNameToken.Location);
        return TypeSymbol.Unknown;
    }

    /// <summary>
    /// Same chain as ResolveTypeCore without the keyword-token step, for names held as strings. A
    /// null location suppresses the ambiguity diagnostics further down.
    /// </summary>
    private TypeSymbol ResolveTypeName(string name, SourceLocation? location = null)
    {
        // Generic instantiation types: "Map of String Integer", "Foo Integer", "Bar of Option"
        var composite = TryResolveParameterizedType(name, location);
        if (composite != null)
            return composite;

        // Check inner types of enclosing class hierarchies (innermost first).
        if (TryResolveScopedTypeName(name, out var scoped))
            return scoped;

        // Check imported types (by short name or qualified name).
        if (TryResolveImportedTypeName(name, out var imported, location))
            return imported;

        // Check built-in .NET framework types.
        var profileBuiltIn = TypeSymbol.FromBuiltInName(name);
        if (profileBuiltIn is not null && _builtInApiCatalog.ContainsType(name))
            return ResolveProfileBuiltInType(profileBuiltIn);

        if (_builtInApiCatalog.HasType(name))
            return ResolveCatalogType(name);

        if (_classRegistry.TryGetValue(name, out var userType))
            return userType;

        if (TryResolveQualifiedTypeNameFromAlias(name, out userType))
            return userType;

        TryReportAmbiguousClassNestedEnumType(name, location);
        return TypeSymbol.Unknown;
    }

    private bool IsAmbiguousClassNestedEnumType(string name)
    {
        // True when more than one fully qualified nested enum shares the short name; nothing is
        // reported here.
        return _classNestedEnumNamesByShortName.TryGetValue(name, out var fullNames)
            && fullNames.Count > 1;
    }

    private void TryReportAmbiguousClassNestedEnumType(string name, SourceLocation? location)
    {
        // The name and location pair goes into the reported set only after the other checks pass;
        // a repeat makes Add return false, so each name at each location is reported at most once,
        // regardless of letter case.
        if (location is not { } diagnosticLocation
            || !_classNestedEnumNamesByShortName.TryGetValue(name, out var fullNames)
            || fullNames.Count <= 1
            || !_reportedAmbiguousNestedEnumTypes.Add((name.ToUpperInvariant(), diagnosticLocation)))
        {
            return;
        }

        var candidates = string.Join(
            ", ",
            fullNames.OrderBy(candidate => candidate, StringComparer.OrdinalIgnoreCase)
                .Select(candidate => $"'{candidate}'"));
        Error(
            $"Type name '{name}' is ambiguous between nested enumerations. " +
            $"Use a fully qualified name: {candidates}.",
            diagnosticLocation,
            "TYP000");
    }

    /// <summary>
    /// Keeps the predefined symbol when the catalog gives no base, or the same base as its Parent.
    /// Otherwise a fresh symbol is built from the catalog. Example: Parent Object while the catalog
    /// names base "Base" returns a new symbol whose parent is resolved from "Base".
    /// </summary>
    private TypeSymbol ResolveProfileBuiltInType(TypeSymbol type)
    {
        var baseName = _builtInApiCatalog.GetTypeBaseName(type.Name);
        return baseName is null || baseName.Equals(type.Parent?.Name, StringComparison.OrdinalIgnoreCase)
            ? type
            : ResolveCatalogType(type.Name);
    }

    /// <summary>
    /// Builds a new symbol on every call, so two resolutions of the same catalog name are distinct
    /// instances. A missing base, or a base equal to the name itself, becomes Object, so a type
    /// that names itself does not recurse. Any other base is resolved without a location and falls
    /// back to Object when unknown.
    /// </summary>
    private TypeSymbol ResolveCatalogType(string name)
    {
        var baseName = _builtInApiCatalog.GetTypeBaseName(name);
        if (string.IsNullOrWhiteSpace(baseName) || string.Equals(baseName, name, StringComparison.OrdinalIgnoreCase))
        {
            return new(name, TypeSymbol.Object, false);
        }

        var baseType = ResolveTypeName(baseName);
        if (ReferenceEquals(baseType, TypeSymbol.Unknown))
            baseType = TypeSymbol.Object;
        return new(name, baseType, false);
    }

    /// <summary>
    /// Splits at the last dot, resolves the prefix as a type and then looks up that type's
    /// canonical name plus the last segment in the registry. Example: "M.Inner", where "M" resolves
    /// through an import to "Pkg.M", looks up "Pkg.M.Inner". A leading or trailing dot returns
    /// false.
    /// </summary>
    private bool TryResolveQualifiedTypeNameFromAlias(string name, out TypeSymbol type)
    {
        type = TypeSymbol.Unknown;
        var separator = name.LastIndexOf('.');
        if (separator <= 0 || separator >= name.Length - 1) return false;

        var aliasedTypeName = name[..separator];
        var memberName = name[(separator + 1)..];
        // The prefix is strictly shorter than the name, so the recursion through ResolveTypeName
        // ends.
        var aliasedType = ResolveTypeName(aliasedTypeName);
        if (ReferenceEquals(aliasedType, TypeSymbol.Unknown)) return false;

        var qualifiedName = $"{aliasedType.Name}.{memberName}";
        if (!_classRegistry.TryGetValue(qualifiedName, out var resolved)) return false;

        type = resolved;
        return true;
    }

    private bool IsBareTypeNameAccess(Expression expr)
    {
        // Side effects of the resolution still happen, such as entries written to
        // _resolvedTypeNames.
        return TryResolveTypeAccessExpression(expr, out _);
    }

    private bool IsSameNamedEnumTypeAccess(Expression expr, TypeSymbol enumType)
    {
        // Parentheses are unwrapped; after that only a bare variable can qualify, and its name is
        // compared with the enum's name through TypeNamesMatch.
        if (expr is GroupingExpression grouped)
        {
            return IsSameNamedEnumTypeAccess(grouped.Inner, enumType);
        }

        if (expr is not VariableExpression variable)
        {
            return false;
        }

        var resolved = ResolveTypeName(variable.Name.Lexeme, variable.Name.Location);
        return !ReferenceEquals(resolved, TypeSymbol.Unknown)
            && TypeNamesMatch(resolved.Name, enumType.Name);
    }

    /// <summary>
    /// Values shadow types: a tracked variable or parameter, or a property or method of the current
    /// class, makes a bare name a value. A dotted access counts only when its receiver is itself a
    /// type or namespace. The joined name then resolves as a type, or else counts as a namespace.
    /// </summary>
    private bool TryResolveTypeAccessExpression(Expression expr, out TypeSymbol type)
    {
        if (expr is GroupingExpression grouped)
        {
            return TryResolveTypeAccessExpression(grouped.Inner, out type);
        }

        // A GetExpression already bound to a property is a value access, so it is never
        // reinterpreted as a type path.
        if (expr is GetExpression getter && _resolvedProperties.ContainsKey(getter))
        {
            type = TypeSymbol.Unknown;
            return false;
        }

        if (expr is not VariableExpression variable)
        {
            if (expr is GetExpression namespaceGetter
                && TryResolveTypeAccessExpression(namespaceGetter.Object, out var namespaceReceiver))
            {
                // Example: receiver "System" and member "IO" form "System.IO".
                var namespaceName = namespaceReceiver.Name + "." + namespaceGetter.Name.Lexeme;
                type = ResolveTypeName(namespaceName, namespaceGetter.Name.Location);
                if (!ReferenceEquals(type, TypeSymbol.Unknown))
                {
                    _resolvedTypeNames[namespaceGetter] = type.Name;
                    return true;
                }

                if (IsNamespaceName(namespaceName))
                {
                    // The namespace is represented by an ad hoc symbol parented to Object so
                    // dotted resolution can continue; it is not entered in the class registry.
                    type = new TypeSymbol(namespaceName, TypeSymbol.Object, false);
                    return true;
                }
            }

            type = TypeSymbol.Unknown;
            return false;
        }

        var name = variable.Name.Lexeme;
        // Locals and parameters shadow any type with the same name.
        if (_environment.IsTrackedVariableOrParameter(name))
        {
            type = TypeSymbol.Unknown;
            return false;
        }

        var currentClass = _environment.CurrentClass;
        if (currentClass != null && !ReferenceEquals(currentClass, TypeSymbol.Unknown))
        {
            // Properties, including implicit native ones, and methods of the current class also
            // shadow types.
            if (LookupPropertyDescriptor(currentClass, name) is not null
                || IsImplicitNativeProperty(currentClass, name))
            {
                type = TypeSymbol.Unknown;
                return false;
            }

            if (LookupMethodOverloads(currentClass, name) is not null)
            {
                type = TypeSymbol.Unknown;
                return false;
            }
        }

        type = ResolveTypeName(name, variable.Name.Location);
        // An active generic type parameter still counts as a type access, but it is not recorded
        // in _resolvedTypeNames.
        if (!ReferenceEquals(type, TypeSymbol.Unknown) && !IsActiveGenericTypeParameter(name))
        {
            _resolvedTypeNames[variable] = type.Name;
        }

        if (ReferenceEquals(type, TypeSymbol.Unknown) && IsNamespaceName(name))
        {
            type = new TypeSymbol(name, TypeSymbol.Object, false);
        }

        return !ReferenceEquals(type, TypeSymbol.Unknown);
    }

    private bool MemberMatchesReceiver(MemberDescriptor member, bool isTypeAccess, string declaringTypeName)
    {
        // Members of a module are reached only through the module name, so they match type access
        // whatever IsShared says. Elsewhere IsShared must equal the access form: an instance
        // property read through an instance gives false == false, which matches.
        if (IsModuleTypeName(declaringTypeName))
            return isTypeAccess;
        return member.IsShared == isTypeAccess;
    }

    /// <summary>
    /// Looks for an instance member with the name in the order property, method, event and then
    /// built-in members. When one exists, it reports access through the type and returns true;
    /// otherwise it returns false and reports nothing.
    /// </summary>
    private bool TryReportInstanceMemberAccessThroughType(
        TypeSymbol receiverType,
        string memberName,
        SourceLocation location)
    {
        MemberDescriptorKind? actualKind = null;

        var property = LookupPropertyDescriptor(receiverType, memberName);
        if (property is not null && MemberMatchesReceiver(property.Value.Descriptor, isTypeAccess: false, property.Value.DeclaringTypeName))
        {
            actualKind = MemberDescriptorKind.Property;
        }

        if (actualKind is null)
        {
            var method = LookupMethodOverloads(receiverType, memberName);
            if (method is not null && FilterMembersForReceiver(method.Value.Overloads, isTypeAccess: false, method.Value.DeclaringTypeName).Count > 0)
            {
                actualKind = MemberDescriptorKind.Method;
            }
        }

        if (actualKind is null)
        {
            var evt = LookupEvent(receiverType, memberName);
            if (evt is not null && !evt.Value.Descriptor.IsShared)
                actualKind = MemberDescriptorKind.Event;
        }

        // The cast to a nullable kind makes FirstOrDefault return null rather than the enum's
        // default value when no built-in member matches.
        actualKind ??= CollectBuiltInMembersForReceiver(receiverType, memberName, isTypeAccess: false)
            .Select(member => (MemberDescriptorKind?)member.Kind)
            .FirstOrDefault();

        if (actualKind is null)
            return false;

        // Any kind other than the three named ones is described simply as a member.
        var memberKind = actualKind.Value switch
        {
            MemberDescriptorKind.Method => "method",
            MemberDescriptorKind.Property => "property",
            MemberDescriptorKind.Event => "event",
            _ => "member"
        };

        Error(
            $"Cannot access instance {memberKind} '{memberName}' through type '{receiverType.Name}'. " +
            $"Use an instance of '{receiverType.Name}' instead.",
            location,
            "TYP000");
        return true;
    }

    private bool IsAppSingletonTypeAccess(Expression receiver, TypeSymbol receiverType)
    {
        // Every condition must hold: the receiver is written as a type, that type matches
        // receiverType, its name matches App, and it is assignable to Application. The first call
        // may record the receiver in _resolvedTypeNames.
        return TryResolveTypeAccessExpression(receiver, out var receiverTypeSymbol)
            && TypeNamesMatch(receiverTypeSymbol.Name, receiverType.Name)
            && TypeNamesMatch(receiverTypeSymbol.Name, "App")
            && receiverTypeSymbol.IsAssignableTo(TypeSymbol.Application);
    }

    private bool HasSharedAppMember(TypeSymbol appType, string memberName)
    {
        // Checks for shared members by looking them up as type access; a hit means the name exists
        // in both forms.
        return LookupPropertyDescriptorForReceiver(appType, memberName, isTypeAccess: true) is not null
            || LookupMethodOverloadsForReceiver(appType, memberName, isTypeAccess: true) is not null
            || LookupBuiltInMember(appType, memberName, true, null) is not null;
    }

    private void ReportAmbiguousAppMember(string memberName, SourceLocation location)
    {
        Error(
            $"'App.{memberName}' is ambiguous because '{memberName}' exists as both an instance member " +
            "and a shared member. Rename one of the members.",
            location,
            "TYP000");
    }

    /// <summary>
    /// Treats App.X as a read of an instance member on the singleton. It returns false only when no
    /// instance member named X exists. A true result means the access was handled, even when an
    /// error left resultType Unknown. Properties take precedence, then built-in members, then
    /// methods.
    /// </summary>
    private bool TryResolveAppSingletonGet(TypeSymbol appType, GetExpression expr, out TypeSymbol? resultType)
    {
        resultType = TypeSymbol.Unknown;
        var memberName = expr.Name.Lexeme;

        var property = LookupPropertyDescriptorForReceiver(appType, memberName, isTypeAccess: false);
        var method = LookupMethodOverloadsForReceiver(appType, memberName, isTypeAccess: false);

        // The expected kind depends on whether the access is a call callee: Method when called,
        // otherwise Property.
        var builtInMember = LookupBuiltInMember(
                appType,
                memberName,
                false,
                _callCalleeContext.Contains(expr) ? MemberDescriptorKind.Method : MemberDescriptorKind.Property);

        var hasMember = property is not null || method is not null || builtInMember is not null;
        if (!hasMember)
            return false;

        // A name that also exists as a shared member is reported as ambiguous, and checking stops
        // with an Unknown result.
        if (HasSharedAppMember(appType, memberName))
        {
            ReportAmbiguousAppMember(memberName, expr.Location);
            return true;
        }

        if (property is not null)
        {
            if (!CanAccessMember(property.Value.DeclaringTypeName, property.Value.Descriptor.Access))
            {
                Error(FormatInaccessibleMemberMessage(
                    memberName,
                    property.Value.Descriptor.Access,
                    property.Value.DeclaringTypeName), expr.Name, "TYP000");
                return true;
            }

            if (property.Value.Descriptor.IsComputed && property.Value.Descriptor.IsGetterEmpty)
            {
                Warning(
                    $"Computed property '{memberName}' has an empty getter, so reading it returns only the default value.",
                    expr.Name.Location,
                    WarningCategory.EmptyComputedPropertyAccessor,
                    expr.Name.Lexeme.Length);
            }

            WarnIfMemberDeprecated(
                property.Value.Descriptor,
                expr.Name.Location,
                property.Value.DeclaringTypeName,
                expr.Name.Lexeme.Length);
            TrackConstantRead(property.Value.DeclaringTypeName, memberName);
            resultType = ResolvePropertyType(property.Value.Descriptor);
            // Recording the binding also makes TryResolveTypeAccessExpression treat this
            // GetExpression as a value from now on.
            _resolvedProperties[expr] = PropertyAccess(property.Value);
            return true;
        }

        if (builtInMember is not null)
        {
            // A built-in method used without a call is reported, but its type is still returned so
            // checking continues.
            if (builtInMember.Kind == MemberDescriptorKind.Method
                && !_callCalleeContext.Contains(expr))
            {
                Error($"'{memberName}' is a method, not a property. Did you mean '{memberName}()'?", expr.Name, "TYP000");
            }
            if (builtInMember.Kind == MemberDescriptorKind.Property)
            {
                WarnIfMemberDeprecated(builtInMember, expr.Name.Location, appType.Name, expr.Name.Lexeme.Length);
            }
            // A null result from SubstituteContainerType means there is nothing to substitute, and
            // the member's declared type is used.
            resultType = SubstituteContainerType(appType, builtInMember.Type, memberName) ?? builtInMember.Type;
            return true;
        }

        if (method is not null)
        {
            // When every overload is inaccessible, the error cites the access level of the first
            // declared overload.
            var overloads = GetAccessibleOverloads(method.Value);
            if (overloads.Count == 0)
            {
                Error(FormatInaccessibleMemberMessage(
                    memberName,
                    method.Value.Overloads[0].Access,
                    method.Value.DeclaringTypeName), expr.Name, "TYP000");
                return true;
            }

            if (!_callCalleeContext.Contains(expr))
            {
                Error($"'{memberName}' is a method, not a property. Did you mean '{memberName}()'?", expr.Name, "TYP000");
            }
            // With several accessible overloads, their return types are merged by
            // CombineReturnTypes.
            resultType = CombineReturnTypes(overloads);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handles App.X = value as an assignment to an instance property of the singleton. checkValue
    /// checks the right-hand side against an expected type and returns its type. It returns false
    /// when there is no instance property of that name; a method of that name does not count.
    /// </summary>
    private bool TryResolveAppSingletonSet(TypeSymbol appType, SetExpression expr, Func<TypeSymbol, TypeSymbol> checkValue, bool isSelfAssignment)
    {
        var memberName = expr.Name.Lexeme;

        var property = LookupPropertyDescriptorForReceiver(appType, memberName, isTypeAccess: false);
        var builtInMember = LookupBuiltInMember(
            appType,
            memberName,
            false,
            MemberDescriptorKind.Property);

        // The built-in lookup can return a non-property member, so only the Property kind counts
        // here.
        var hasProperty = property is not null || builtInMember?.Kind == MemberDescriptorKind.Property;
        if (!hasProperty)
            return false;

        if (HasSharedAppMember(appType, memberName))
        {
            ReportAmbiguousAppMember(memberName, expr.Location);
            return true;
        }

        if (property is not null)
        {
            var expectedType = ResolvePropertyType(property.Value.Descriptor);
            // The value is checked before any access or read-only error, so its own diagnostics
            // still appear when the assignment is rejected.
            var valueType = checkValue(expectedType);

            if (isSelfAssignment)
            {
                if (property.Value.Descriptor.IsComputed)
                {
                    Warning(
                        "Computed property is assigned its current value; this calls the getter and setter.",
                        expr.Location,
                        WarningCategory.ComputedPropertySelfAssignment);
                }
                else
                {
                    Warning("Property is assigned to itself.", expr.Location, WarningCategory.SelfAssignment);
                }
            }

            if (!CanAccessMember(property.Value.DeclaringTypeName, property.Value.Descriptor.Access))
            {
                Error(FormatInaccessibleMemberMessage(
                    memberName,
                    property.Value.Descriptor.Access,
                    property.Value.DeclaringTypeName), expr.Name, "TYP000");
                return true;
            }

            WarnIfMemberDeprecated(
                property.Value.Descriptor,
                expr.Name.Location,
                property.Value.DeclaringTypeName,
                expr.Name.Lexeme.Length);

            // A read-only property is rejected after its value has been checked and warned about.
            if (property.Value.Descriptor.IsReadonly)
            {
                Error($"Cannot assign to read-only property '{memberName}'.", expr, "TYP000");
                return true;
            }

            if (property.Value.Descriptor.IsComputed && property.Value.Descriptor.IsSetterEmpty)
            {
                Warning(
                    $"Computed property '{memberName}' has an empty setter, so assigning to it has no effect.",
                    expr.Name.Location,
                    WarningCategory.EmptyComputedPropertyAccessor,
                    expr.Name.Lexeme.Length);
            }

            WarnIfMemberDeprecated(
                property.Value.Descriptor,
                expr.Name.Location,
                property.Value.DeclaringTypeName,
                expr.Name.Lexeme.Length);

            // An Unknown expected type skips the assignability check so no second error follows.
            // The call also records any implicit cast needed on the value.
            if (!ReferenceEquals(expectedType, TypeSymbol.Unknown)
                && !IsAssignableAndRecordImplicitCast(expr.Value, valueType, expectedType))
            {
                TypeMismatchError(
                    $"Cannot assign '{valueType}' to property '{memberName}' of type '{expectedType}'.",
                    valueType,
                    expectedType,
                    expr.Location,
                    expr.Value);
            }

            // Only this path records a property binding; the built-in property path below records
            // none.
            RecordPropertyBinding(expr, property.Value);
            return true;
        }

        if (builtInMember is not null && builtInMember.Kind == MemberDescriptorKind.Property)
        {
            if (isSelfAssignment)
            {
                Warning("Property is assigned to itself.", expr.Location, WarningCategory.SelfAssignment);
            }
            WarnIfMemberDeprecated(builtInMember, expr.Name.Location, appType.Name, expr.Name.Lexeme.Length);
            // For a read-only built-in property, the value is checked against the declared member
            // type without container substitution, and then the error is reported.
            if (builtInMember.IsReadonly)
            {
                _ = checkValue(builtInMember.Type);
                Error($"Cannot assign to read-only property '{memberName}'.", expr, "TYP000");
                return true;
            }

            // Writable built-in properties take their expected type after container substitution,
            // as built-in reads do.
            var expectedType = SubstituteContainerType(appType, builtInMember.Type, memberName) ?? builtInMember.Type;
            var valueType = checkValue(expectedType);
            if (!ReferenceEquals(expectedType, TypeSymbol.Unknown)
                && !IsAssignableAndRecordImplicitCast(expr.Value, valueType, expectedType))
            {
                TypeMismatchError(
                    $"Cannot assign '{valueType}' to property '{memberName}' of type '{expectedType}'.",
                    valueType,
                    expectedType,
                    expr.Location,
                    expr.Value);
            }
            return true;
        }

        return false;
    }
}
