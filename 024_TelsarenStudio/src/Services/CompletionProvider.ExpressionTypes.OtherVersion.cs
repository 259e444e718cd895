/*
 * Works out the static type of the receiver text before a dot so completion can list that type's
 * members, and looks up shared members and methods exposed by modules the current scope imports.
 * ResolveExpressionType is the main entry. It tries a fixed order of rules: wrapping parentheses,
 * dot shorthand, keywords, literals, parameters, locals, members of the containing type, type or
 * module names, imported module members, `New`, calls, indexing, and finally member chains.
 * Compound forms recurse on the text left of the last dot, bracket or parenthesis. The imported
 * lookups map each import to a module name and report Resolved only when a single module supplies
 * the name. `_resolvingLocals` is shared across recursive calls and stops a local's initializer
 * from being inferred through itself.
 */
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>
    /// Searches every import in the scope for a member named memberName. A module counts as a match
    /// only if the member is shared and accessible from the completion context. The result is
    /// NotFound, Resolved with the single owning module's descriptor, or Ambiguous when two or more
    /// different modules supply it.
    /// </summary>
    private ImportedMemberLookup ResolveImportedModuleMember(
        string memberName,
        TypeNameScope? scope,
        CompletionContext context,
        out ImportedModuleMember? resolution)
    {
        resolution = null;
        // Without type-check data, a scope or any imports there is nothing to search. A dotted
        // name is a qualified reference rather than a bare imported member, so it is rejected here
        // too.
        if (_typeCheckResult == null || scope == null || scope.Imports.Count == 0 || memberName.Contains('.'))
            return ImportedMemberLookup.NotFound;

        // The list is only allocated on the first match, so the usual case of no match allocates
        // nothing.
        List<ImportedModuleMember>? matches = null;
        foreach (var imported in scope.Imports)
        {
            var declaringTypeName = ResolveImportedModuleOwner(imported);
            // Each failed condition skips this import. Possible failures are: the import does not
            // map to a module, the module has no member of that name, the member is not shared, or
            // the member is not accessible here.
            if (declaringTypeName == null
                || !_typeCheckResult.ClassPropertyDescriptors.TryGetValue(declaringTypeName, out var members)
                || !members.TryGetValue(memberName, out var descriptor)
                || !descriptor.IsShared
                || !IsMemberAccessibleForCompletion(declaringTypeName, descriptor.Access, context))
            {
                continue;
            }

            matches ??= new List<ImportedModuleMember>();
            matches.Add(new ImportedModuleMember(declaringTypeName, descriptor));
        }

        if (matches == null || matches.Count == 0)
            return ImportedMemberLookup.NotFound;

        // Two imports that resolve to the same module name collapse into one candidate, compared
        // case-insensitively, with the first kept. For example, modules A and B both exposing
        // shared X give two distinct entries and so Ambiguous, while two imports both resolving to
        // module A give one entry and so Resolved.
        var distinct = matches.DistinctBy(candidate => candidate.DeclaringTypeName, StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 1)
        {
            resolution = distinct[0];
            return ImportedMemberLookup.Resolved;
        }

        return ImportedMemberLookup.Ambiguous;
    }

    /// <summary>
    /// Method counterpart of ResolveImportedModuleMember. Instead of one descriptor it keeps the
    /// list of overloads that pass FilterAccessibleOverloads for each module, and it applies no
    /// IsShared check of its own.
    /// </summary>
    private ImportedMemberLookup ResolveImportedModuleMethod(
        string methodName,
        TypeNameScope? scope,
        CompletionContext context,
        out ImportedModuleMethod? resolution)
    {
        resolution = null;
        if (_typeCheckResult == null || scope == null || scope.Imports.Count == 0 || methodName.Contains('.'))
            return ImportedMemberLookup.NotFound;

        List<ImportedModuleMethod>? matches = null;
        foreach (var imported in scope.Imports)
        {
            var declaringTypeName = ResolveImportedModuleOwner(imported);
            if (declaringTypeName == null
                || !_typeCheckResult.ClassMethodSignatures.TryGetValue(declaringTypeName, out var methods)
                || !methods.TryGetValue(methodName, out var descriptors))
            {
                continue;
            }

            // A module whose overloads are all filtered out is treated as lacking the method, so
            // it cannot make the result Ambiguous.
            var accessibleDescriptors = FilterAccessibleOverloads(declaringTypeName, descriptors, context);
            if (accessibleDescriptors.Count == 0)
                continue;

            matches ??= new List<ImportedModuleMethod>();
            matches.Add(new ImportedModuleMethod(declaringTypeName, accessibleDescriptors));
        }

        if (matches == null || matches.Count == 0)
            return ImportedMemberLookup.NotFound;

        var distinct = matches.DistinctBy(candidate => candidate.DeclaringTypeName, StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 1)
        {
            resolution = distinct[0];
            return ImportedMemberLookup.Resolved;
        }

        return ImportedMemberLookup.Ambiguous;
    }

    /// <summary>
    /// Maps an import name to the module it denotes, or null. A name found in the class registry is
    /// reported by the registered type's own Name, and only if that name is a module. Only names
    /// absent from the registry, or registered as Unknown, are checked directly against
    /// ModuleNames.
    /// </summary>
    private string? ResolveImportedModuleOwner(string importedName)
    {
        if (_typeCheckResult == null || string.IsNullOrWhiteSpace(importedName))
            return null;

        if (_typeCheckResult.ClassRegistry.TryGetValue(importedName, out var type)
            && !ReferenceEquals(type, TypeSymbol.Unknown))
        {
            // A registered non-module type returns null here and does not fall through to the
            // raw-name check.
            return _typeCheckResult.ModuleNames.Contains(type.Name) ? type.Name : null;
        }

        return _typeCheckResult.ModuleNames.Contains(importedName) ? importedName : null;
    }

    /// <summary>
    /// Wrapper used by callers outside this class. It resolves at the body scope of the cursor. On
    /// failure the out values stay at "" and null, and `ambiguous` tells a name collision apart
    /// from a plain absence.
    /// </summary>
    internal bool TryGetImportedModuleMember(
        string memberName,
        CompletionContext context,
        out string declaringTypeName,
        out MemberDescriptor descriptor,
        out bool ambiguous)
    {
        declaringTypeName = "";
        // Meaningful only when the method returns true.
        descriptor = null!;
        ambiguous = false;

        var scope = GetBodyScope(context, context.CursorOffset);
        switch (ResolveImportedModuleMember(memberName, scope, context, out var resolution))
        {
            case ImportedMemberLookup.Resolved:
                declaringTypeName = resolution!.DeclaringTypeName;
                descriptor = resolution.Descriptor;
                return true;
            case ImportedMemberLookup.Ambiguous:
                ambiguous = true;
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Method counterpart of TryGetImportedModuleMember. On failure the overloads list is empty
    /// rather than null.
    /// </summary>
    internal bool TryGetImportedModuleMethod(
        string methodName,
        CompletionContext context,
        out string declaringTypeName,
        out IReadOnlyList<MemberDescriptor> overloads,
        out bool ambiguous)
    {
        declaringTypeName = "";
        overloads = Array.Empty<MemberDescriptor>();
        ambiguous = false;

        var scope = GetBodyScope(context, context.CursorOffset);
        switch (ResolveImportedModuleMethod(methodName, scope, context, out var resolution))
        {
            case ImportedMemberLookup.Resolved:
                declaringTypeName = resolution!.DeclaringTypeName;
                overloads = resolution.Overloads;
                return true;
            case ImportedMemberLookup.Ambiguous:
                ambiguous = true;
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// True if the bare receiver token <paramref name="exprText"/> names a local whose
    /// declared type collides across two or more imports.
    /// </summary>
    internal bool IsReceiverTypeAmbiguous(string exprText, CompletionContext context)
    {
        var expr = exprText.Trim();
        // Only a bare identifier can name a local or parameter, so empty or dotted text is never
        // ambiguous.
        if (expr.Length == 0 || expr.Contains('.'))
            return false;

        string? declaredType = null;
        // Parameters are checked before locals, the same precedence ResolveExpressionType uses, so
        // a parameter shadows a local of the same name.
        foreach (var (paramName, declType, _) in context.MethodParameters)
        {
            if (string.Equals(expr, paramName, StringComparison.OrdinalIgnoreCase))
            {
                declaredType = declType;
                break;
            }
        }

        if (declaredType == null)
        {
            // Falls back to locals declared before the cursor, taking the first name match in scan
            // order.
            foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
            {
                if (string.Equals(expr, local.Name, StringComparison.OrdinalIgnoreCase))
                {
                    declaredType = local.TypeName;
                    break;
                }
            }
        }

        // A qualified declared type names its container explicitly, so it cannot collide across
        // imports.
        if (string.IsNullOrWhiteSpace(declaredType) || declaredType.Contains('.'))
            return false;

        // The type name is judged in the scope where the local was declared, not at the cursor.
        // For a parameter no local matches, and the cursor scope is used instead.
        var declScope = FindLocalDeclarationScope(expr, context);
        if (declScope == null) return false;

        return ResolveImportedTypeName(declaredType, declScope, out _) == ImportedNameLookup.Ambiguous;
    }

    /// <summary>
    /// Returns the declaration scope of the nearest variable declaration for
    /// <paramref name="localName"/> that appears textually before the cursor, falling
    /// back to the cursor's own scope if no matching declaration is found. Mirrors
    /// the lookup order in ResolveExpressionType so ambiguity checks agree with the
    /// real binding used when building completions.
    /// </summary>
    private TypeNameScope? FindLocalDeclarationScope(string localName, CompletionContext context)
    {
        // With no scope at the cursor this returns null even if a declaration exists, and
        // IsReceiverTypeAmbiguous then reports false.
        var cursorScope = GetBodyScope(context, context.CursorOffset);
        if (cursorScope == null) return null;

        var locals = ScanLocalVariables(context.MethodBodyText, context.CursorOffset);
        // The first scanned local with a matching name and a resolvable declaration scope wins.
        // Matches whose offset has no scope are skipped.
        foreach (var local in locals)
        {
            if (!string.Equals(local.Name, localName, StringComparison.OrdinalIgnoreCase))
                continue;
            var declScope = GetBodyScope(context, local.DeclarationOffset);
            if (declScope != null) return declScope;
        }

        return cursorScope;
    }

    /// <summary>
    /// Resolve the type of an expression for dot-completion. Handles first-segment
    /// resolution (local variable or method parameter) and traverses the full member
    /// chain — e.g. `self.Account.User` resolves through each segment so the trigger
    /// presents User's members.
    /// </summary>
    internal TypeSymbol? ResolveExpressionType(string exprText, CompletionContext context, TypeNameScope? scope = null)
    {
        var expr = exprText.Trim();
        if (string.IsNullOrEmpty(expr))
            return null;

        // Support receivers wrapped in one or more redundant pairs of
        // outermost parentheses, so a parenthesised compound assignment
        // target such as `(local_x) Op= rhs` still resolves. The match is
        // anchored so only text that starts with `(` AND whose inner
        // closer is the final character is unwrapped — this preserves
        // callee-style expressions whose leading paren is unrelated to
        // the trailing close (e.g. `(getter)(args)` stays intact).
        while (expr.Length > 1
            && expr[0] == '('
            && expr[^1] == ')'
            && FindMatchingOpenParen(expr, expr.Length - 1) == 0)
        {
            // Each pass strips one outer pair, so `((x))` becomes `(x)` and then `x`. Empty
            // parentheses `()` stop the unwrapping and are left for the later rules.
            var inner = expr[1..^1].Trim();
            if (inner.Length == 0)
                break;
            expr = inner;
        }

        // Use the scope the caller already resolved when available, otherwise
        // the scope at the cursor.
        scope ??= GetBodyScope(context, context.CursorOffset);

        // Parameter types are bound in the scope at the start of the method body, not at the
        // cursor. When there is no authored line for offset 0, the context's source line is used
        // instead.
        var bindingLine = AuthoredLineForBodyOffset(context, 0);
        var seedScope = GetSeedScope(context, bindingLine ?? context.SourceLine, bindingLine);

        // A shorthand member is resolved against the type the surrounding line expects at that
        // point. If that fails the result is Unknown, and no other rule is tried.
        if (TryExtractSimpleDotShorthandMember(expr, out var shorthandMemberName))
        {
            var expectedType = ResolveLeadingDotExpectedType(context, GetLineTextThroughExpression(context.LineTextUpToCursor, expr));
            return TryResolveContextualDotShorthandMember(expectedType, shorthandMemberName, context, out var shorthandMember)
                ? shorthandMember!.ResultType
                : TypeSymbol.Unknown;
        }

        // Current type
        if (string.Equals(expr, "Me", StringComparison.OrdinalIgnoreCase))
            return ResolveEventSourceType(context) ?? ResolveContainingType(context);

        // Self - current type
        if (string.Equals(expr, "Self", StringComparison.OrdinalIgnoreCase))
            return ResolveContainingType(context);

        // Super - parent type
        if (string.Equals(expr, "Super", StringComparison.OrdinalIgnoreCase))
        {
            // Super without a declared superclass falls back to Object. The class registry is
            // consulted before general type-name resolution.
            if (context.SuperclassName != null)
            {
                if (_typeCheckResult?.ClassRegistry.TryGetValue(context.SuperclassName, out var superType) == true)
                    return superType;
                return ResolveTypeName(context.SuperclassName);
            }
            return TypeSymbol.Object;
        }

        // String literal
        if (expr.StartsWith('"') || expr.StartsWith("$\"", StringComparison.Ordinal) || expr.StartsWith("%\"", StringComparison.Ordinal))
        {
            // An unterminated literal such as `"abc` is not treated as a String and falls through
            // to the later rules.
            if (expr.EndsWith('"')) return TypeSymbol.String;
        }

        // Numeric literal
        if (long.TryParse(expr, out _)) return TypeSymbol.Integer;
        // Whole numbers were already caught as Integer, so only text with a dot is tried as
        // Double. The invariant culture makes `1.5` parse regardless of the user's locale.
        if (expr.Contains('.') && double.TryParse(expr, System.Globalization.CultureInfo.InvariantCulture, out _)) return TypeSymbol.Double;

        // Boolean literal
        if (string.Equals(expr, "True", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(expr, "False", StringComparison.OrdinalIgnoreCase))
            return TypeSymbol.Boolean;

        // Check method parameters first. Case-insensitive because Telsaren identifiers
        // are case-insensitive; users can write `IndexName` after writing `indexName`.
        foreach (var (name, declType, isArray) in context.MethodParameters)
        {
            // An array parameter resolves to an array of its declared element type. Either way,
            // binding uses the method-start scope.
            if (string.Equals(expr, name, StringComparison.OrdinalIgnoreCase))
                return isArray
                    ? ResolveArrayType(declType, context.ContainingTypeName, seedScope)
                    : ResolveTypeName(declType, context.ContainingTypeName, seedScope);
        }

        // Check local variables declared before cursor (scan body text).
        var locals = ScanLocalVariables(context.MethodBodyText, context.CursorOffset);
        // Locals are matched by name in scan order. A declared type is bound in the scope of the
        // declaration, not the cursor.
        foreach (var local in locals)
        {
            var (name, declType, inferenceSource, isArray, _) = local;
            if (string.Equals(expr, name, StringComparison.OrdinalIgnoreCase))
            {
                var declScope = GetBodyScope(context, local.DeclarationOffset);

                // An array local without an element type still gets the untyped Array, so array
                // members can be offered.
                if (isArray)
                {
                    return declType != null
                        ? ResolveArrayType(declType, context.ContainingTypeName, declScope)
                        : TypeSymbol.Array;
                }

                if (declType != null)
                    return ResolveTypeName(declType, context.ContainingTypeName, declScope);

                // No As-clause type: infer from the initializer expression (e.g.
                // `Var name = s.Name`, `Var Until = Parent.End`). A chained
                // initializer like `Var IDMin = array.Sort()[0]` is helped
                // additionally by the indexing branch extracting the element
                // type from the inferred array/dictionary result.
                if (inferenceSource != null && _resolvingLocals.Add(name))
                {
                    // `_resolvingLocals` holds names whose initializers are being inferred. A
                    // self-referential initializer such as `Var n = n.Next` re-enters with the
                    // same name, skips inference, and cannot recurse forever. The finally block
                    // releases the name even if inference throws.
                    try
                    {
                        // The initializer is resolved in the local's declaration scope. An Unknown
                        // result lets the loop go on to later same-named locals and then to the
                        // rules below.
                        var inferredType = ResolveExpressionType(inferenceSource, context, declScope);
                        if (inferredType != null && !ReferenceEquals(inferredType, TypeSymbol.Unknown))
                            return inferredType;
                    }
                    finally
                    {
                        _resolvingLocals.Remove(name);
                    }
                }
            }
        }

        // A bare name may be a property of the containing type or one of its ancestors. The
        // nearest declaring type wins, and the walk stops at a null or Unknown parent.
        if (!string.IsNullOrEmpty(context.ContainingTypeName) && _typeCheckResult is not null)
        {
            for (var current = ResolveTypeName(context.ContainingTypeName); current is not null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
            {
                if (_typeCheckResult.ClassProperties.TryGetValue(current.Name, out var props)
                    && props.TryGetValue(expr, out var propType))
                {
                    return propType;
                }
            }
        }

        // Next come built-in instance properties along the same hierarchy. Generic parameters are
        // substituted against the containing type itself, not against the ancestor where the
        // property was found.
        if (!string.IsNullOrEmpty(context.ContainingTypeName))
        {
            var currentType = ResolveTypeName(context.ContainingTypeName);
            if (currentType is not null)
            {
                for (var current = currentType; current is not null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
                {
                    var signature = _builtInApiCatalog
                        .GetMemberOverloads(current.Name, expr)
                        .FirstOrDefault(member => member.Kind == MemberDescriptorKind.Property && !member.IsShared);
                    if (signature != null)
                        return TypeSymbol.SubstituteGenericMemberType(currentType, signature.Type, expr) ?? signature.Type;
                }
            }
        }

        // A bare name that resolves as a type or module yields that symbol, which makes shared
        // members of `Foo.` available.
        var resolvedTypeOrModule = ResolveTypeName(expr, context.ContainingTypeName, scope);
        if (resolvedTypeOrModule != null && !ReferenceEquals(resolvedTypeOrModule, TypeSymbol.Unknown))
            return resolvedTypeOrModule;

        // An imported shared member supplies its declared type. An ambiguous name returns Unknown
        // at once so that no later rule quietly picks one of the colliding members. NotFound falls
        // through.
        switch (ResolveImportedModuleMember(expr, scope, context, out var importedProperty))
        {
            case ImportedMemberLookup.Resolved:
                return importedProperty!.Descriptor.Type;
            case ImportedMemberLookup.Ambiguous:
                return TypeSymbol.Unknown;
        }

        // Explicit `New TypeName(...)` expression — resolve to the instantiated type.
        if (expr.StartsWith("New ", StringComparison.OrdinalIgnoreCase))
        {
            // For example, `New Image(w, h)` becomes `Image`, and `New List(Of String)(x)` drops
            // only `(x)` and keeps `List(Of String)`.
            var newTypeName = expr["New ".Length..].TrimStart();
            if (newTypeName.EndsWith(')'))
            {
                // Strip a trailing constructor argument list so `New Image(args)`
                // resolves to `Image`, not the non-existent `Image(args)` type.
                // A type-args group such as `(Of string)` is kept: only strip
                // when the trailing parenthesised group does not begin with `Of `.
                var openIdx = FindMatchingOpenParen(newTypeName, newTypeName.Length - 1);
                // When no matching open parenthesis is found, the index is negative and the text
                // is left as it is.
                var precededByOf = openIdx >= 0
                    && newTypeName.AsSpan(openIdx + 1).StartsWith("Of ", StringComparison.OrdinalIgnoreCase);
                if (openIdx >= 0 && !precededByOf)
                    newTypeName = newTypeName[..openIdx].TrimEnd();
            }

            return ResolveTypeName(newTypeName, context.ContainingTypeName, scope);
        }

        // Parenthesized call: `Foo(...)` or `obj.Foo(...)` — resolve through the
        // callee prefix so `Bar(args).` fires on Bar's return type rather than
        // falling back to "No receiver type resolved for expression".
        if (expr.Length > 2 && expr[^1] == ')')
        {
            // An index of 0 would mean the whole expression is parenthesised, which the unwrapping
            // above already handled, so a callee must come before the parenthesis.
            var openIdx = FindMatchingOpenParen(expr, expr.Length - 1);
            if (openIdx > 0)
            {
                var callee = expr[..openIdx].TrimEnd();
                var argumentText = expr[(openIdx + 1)..^1];
                var calleeLastDot = callee.LastIndexOf('.');
                // A dotted callee resolves its receiver recursively. `box` prefers shared members
                // when the receiver text is a type name and not also a value in scope.
                if (calleeLastDot > 0)
                {
                    var calleeReceiver = callee[..calleeLastDot];
                    var calleeMember = callee[(calleeLastDot + 1)..];
                    TypeSymbol? enumCastType = null;
                    var receiverType = ResolveExpressionType(calleeReceiver, context, scope);
                    if (receiverType != null && !ReferenceEquals(receiverType, TypeSymbol.Unknown))
                    {
                        var box = IsTypeName(calleeReceiver, scope) && !IsValueIdentifier(calleeReceiver, context);
                        var memberType = ResolveMemberType(receiverType, calleeMember, box);
                        if (memberType != null && !ReferenceEquals(memberType, TypeSymbol.Unknown))
                            enumCastType = memberType;
                        // The member's type is returned straight away only when the member is
                        // callable. Otherwise a qualified enum cast such as `Outer.Mode(1)` gets a
                        // chance first, and the non-callable member's type is used as a last
                        // resort.
                        if (enumCastType != null && HasCallableMember(receiverType, calleeMember, box))
                            return enumCastType;
                    }

                    var qualifiedEnumCastType = TryResolveQualifiedEnumCastType(callee, argumentText, context.ContainingTypeName, scope);
                    if (qualifiedEnumCastType != null)
                        return qualifiedEnumCastType;

                    if (enumCastType != null)
                        return enumCastType;
                }
                else
                {
                    // Calling a bare parameter or local is not resolved: it yields Unknown, which
                    // also stops the index and chain rules from applying.
                    var isCallableLocal = context.MethodParameters.Any(parameter =>
                        string.Equals(parameter.Name, callee, StringComparison.OrdinalIgnoreCase))
                        || locals.Any(local => string.Equals(local.Name, callee, StringComparison.OrdinalIgnoreCase));
                    if (isCallableLocal)
                        return TypeSymbol.Unknown;

                    // Bare calls are tried in order as user global methods, methods of the
                    // containing type, built-in global functions, imported module methods, and
                    // finally a constructor-style type name. The first hit wins.
                    if (_typeCheckResult?.GlobalMethods.TryGetValue(callee, out var globalMethodReturn) == true)
                        return globalMethodReturn;

                    if (!string.IsNullOrEmpty(context.ContainingTypeName))
                    {
                        var containingType = ResolveTypeName(context.ContainingTypeName);
                        if (containingType != null && !ReferenceEquals(containingType, TypeSymbol.Unknown))
                        {
                            var implicitCallableType = ResolveImplicitCallableType(containingType, callee, context);
                            if (implicitCallableType != null && !ReferenceEquals(implicitCallableType, TypeSymbol.Unknown))
                                return implicitCallableType;
                        }
                    }

                    var globalFunctionSignature = _builtInApiCatalog.GetGlobalFunction(callee);
                    if (globalFunctionSignature != null)
                        return globalFunctionSignature.Type;

                    switch (ResolveImportedModuleMethod(callee, scope, context, out var importedMethod))
                    {
                        case ImportedMemberLookup.Resolved:
                            // Overloads with differing return types give Unknown rather than a
                            // guess.
                            return CombineReturnTypes(importedMethod!.Overloads);
                        case ImportedMemberLookup.Ambiguous:
                            return TypeSymbol.Unknown;
                    }

                    // A bare call on a type name (e.g. `Date(2026, 7, 24)`) is a
                    // constructor like its `New`-prefixed form.
                    var ctorType = ResolveTypeName(callee, context.ContainingTypeName, scope);
                    if (ctorType != null && !ReferenceEquals(ctorType, TypeSymbol.Unknown))
                        return ctorType;
                }
            }
        }

        // Index access: `arr[i]` / `map.Keys[0]` — resolve to the element/value type.
        if (expr.Length > 2 && expr[^1] == ']')
        {
            // The receiver is everything before the bracket that matches the final `]`. For
            // example, `items[i]`, where items is an array of Integer, yields Integer.
            var openIdx = FindMatchingOpenBracket(expr, expr.Length - 1);
            if (openIdx > 0)
            {
                var receiverText = expr[..openIdx];
                var receiverType = ResolveExpressionType(receiverText, context, scope);
                if (receiverType != null && !ReferenceEquals(receiverType, TypeSymbol.Unknown))
                {
                    // A receiver that cannot be indexed gives null here, and control falls through
                    // to the member-chain rule.
                    var elementType = ResolveIndexElementType(receiverType);
                    if (elementType != null) return elementType;
                }
            }
        }

        // Chained member access: resolve the leading segments first, then walk the
        // trailing accessor. e.g. `self.Account.User` walks
        // Self → Account → User, returning User, which makes the trigger show
        // members of the resolved type. Splitting at the rightmost dot lets deep
        // chains like `a.b.c` resolve through successive member types (a→b→c).
        var lastDot = expr.LastIndexOf('.');
        // A positive index excludes leading-dot text. The receiver is everything before the
        // rightmost dot, so `a.b.c` resolves `a.b` recursively and then looks up `c`.
        if (lastDot > 0)
        {
            var receiverExpr = expr[..lastDot];
            var memberName = expr[(lastDot + 1)..];

            var receiverType = ResolveExpressionType(receiverExpr, context, scope);
            // An Unknown receiver still reaches ResolveMemberType, whose loops stop at Unknown, so
            // the chain yields Unknown.
            if (receiverType != null)
            {
                var box = IsTypeName(receiverExpr, scope) && !IsValueIdentifier(receiverExpr, context);
                return ResolveMemberType(receiverType, memberName, box);
            }
        }

        return TypeSymbol.Unknown;
    }

    /// <summary>
    /// Gives the single return type shared by every overload, compared by reference, or Unknown.
    /// For example, two overloads both returning String give String, while String and Integer give
    /// Unknown, and so does an empty list.
    /// </summary>
    private static TypeSymbol? CombineReturnTypes(IReadOnlyList<MemberDescriptor> overloads)
    {
        if (overloads.Count == 0)
            return TypeSymbol.Unknown;

        var first = overloads[0].Type;
        for (var i = 1; i < overloads.Count; i++)
        {
            if (!ReferenceEquals(overloads[i].Type, first))
                return TypeSymbol.Unknown;
        }

        return first;
    }

    /// <summary>
    /// Arrays are checked before dictionaries, which are checked before MemoryBlock. Indexing a
    /// MemoryBlock or any subtype yields Integer. Null means the type is not indexable.
    /// </summary>
    private TypeSymbol? ResolveIndexElementType(TypeSymbol receiverType)
    {
        if (receiverType.ArrayElementType != null)
            return receiverType.ArrayElementType;

        if (receiverType.DictionaryValueType != null)
            return receiverType.DictionaryValueType;

        if (receiverType.Equals(TypeSymbol.MemoryBlock) || receiverType.IsSubtypeOf(TypeSymbol.MemoryBlock))
            return TypeSymbol.Integer;

        return null;
    }

    /// <summary>
    /// An element type name that cannot be resolved yields the untyped Array rather than Unknown,
    /// so completion still offers array members.
    /// </summary>
    private TypeSymbol ResolveArrayType(string elementTypeName, string? containingTypeName = null, TypeNameScope? scope = null)
    {
        var elementType = ResolveTypeName(elementTypeName, containingTypeName, scope);
        if (elementType == null || ReferenceEquals(elementType, TypeSymbol.Unknown))
            return TypeSymbol.Array;
        return TypeSymbol.ArrayOf(elementType);
    }

    /// <summary>
    /// Finds a member's type by searching the whole hierarchy four times in a fixed order: user
    /// properties, user methods, built-in catalog members, then extension methods. A user property
    /// on an ancestor therefore beats a built-in member on the receiver itself. `preferShared` only
    /// affects the catalog lookup.
    /// </summary>
    internal TypeSymbol? ResolveMemberType(TypeSymbol receiverType, string memberName, bool preferShared = false)
    {
        for (var current = receiverType; current != null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
        {
            if (_typeCheckResult?.ClassProperties.TryGetValue(current.Name, out var props) == true
                && props.TryGetValue(memberName, out var propType))
            {
                // A user member declared on an ancestor has its type substituted relative to that
                // ancestor.
                return SubstituteUserDefinedMemberType(current, propType);
            }
        }

        for (var current = receiverType; current != null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
        {
            if (_typeCheckResult?.ClassMethods.TryGetValue(current.Name, out var methods) == true
                && methods.TryGetValue(memberName, out var methodType))
            {
                return SubstituteUserDefinedMemberType(current, methodType);
            }
        }

        for (var current = receiverType; current != null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
        {
            var signature = _builtInApiCatalog.GetMember(current.Name, memberName, preferShared);
            if (signature != null)
                return TypeSymbol.SubstituteGenericMemberType(receiverType, signature.Type, memberName) ?? signature.Type;
        }

        for (var current = receiverType; current != null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
        {
            if (_typeCheckResult?.ExtensionMethods.TryGetValue(current.Name, out var extensions) == true)
            {
                // Extension methods match by name case-insensitively, and the first match supplies
                // the type.
                var ext = extensions.FirstOrDefault(e => string.Equals(e.Name, memberName, StringComparison.OrdinalIgnoreCase));
                if (ext != null) return ext.Type;
            }
        }

        return TypeSymbol.Unknown;
    }

    /// <summary>
    /// Resolves a bare call written inside a type. A type in the hierarchy counts only if
    /// FilterBareCallOverloads leaves an overload usable from a method with the current method's
    /// shared-ness. Its user method type is then taken. Built-in methods are searched afterwards
    /// without that filter. Null means no match, and the caller moves on.
    /// </summary>
    private TypeSymbol? ResolveImplicitCallableType(TypeSymbol selfType, string methodName, CompletionContext context)
    {
        for (var current = selfType; current != null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
        {
            if (FilterBareCallOverloads(GetSignatures(current.Name, methodName), context.IsCurrentMethodShared).Count == 0)
                continue;

            if (_typeCheckResult?.ClassMethods.TryGetValue(current.Name, out var methods) == true
                && methods.TryGetValue(methodName, out var methodType))
            {
                return SubstituteUserDefinedMemberType(current, methodType);
            }
        }

        for (var current = selfType; current != null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
        {
            var builtInMethod = _builtInApiCatalog
                .GetMemberOverloads(current.Name, methodName)
                .FirstOrDefault(member => member.Kind == MemberDescriptorKind.Method);
            if (builtInMethod != null)
                return TypeSymbol.SubstituteGenericMemberType(selfType, builtInMethod.Type, methodName) ?? builtInMethod.Type;
        }

        return null;
    }

    private bool HasCallableMember(TypeSymbol receiverType, string memberName, bool preferShared = false)
    {
        for (var current = receiverType; current != null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
        {
            var signatures = GetSignatures(current.Name, memberName);
            // When shared members are preferred, as for a type-name receiver, only shared user
            // signatures count. Otherwise any signature does.
            var hasCallable = preferShared
                ? signatures.Any(signature => signature.IsShared)
                : signatures.Count > 0;
            if (hasCallable)
                return true;
        }

        for (var current = receiverType; current != null && !ReferenceEquals(current, TypeSymbol.Unknown); current = current.Parent)
        {
            // Built-in methods count whatever `preferShared` is.
            if (_builtInApiCatalog.GetMemberOverloads(current.Name, memberName).Any(member => member.Kind == MemberDescriptorKind.Method))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Treats `Qualified.Enum(arg)` as a cast to that enum. It requires a dotted callee that
    /// resolves to a registered enum name and exactly one top-level argument as counted by
    /// TryCountTopLevelArguments. For example, `Outer.Mode(1)` yields Mode, while `Outer.Mode(1,
    /// 2)` yields null.
    /// </summary>
    private TypeSymbol? TryResolveQualifiedEnumCastType(string callee, string argumentText, string? containingTypeName, TypeNameScope? scope)
    {
        if (!callee.Contains('.'))
            return null;

        var explicitType = ResolveTypeName(callee, containingTypeName, scope);
        if (explicitType == null || ReferenceEquals(explicitType, TypeSymbol.Unknown))
            return null;

        if (_typeCheckResult?.EnumNames.Contains(explicitType.Name) != true)
            return null;

        var argumentCount = TryCountTopLevelArguments(argumentText);
        if (argumentCount != 1)
            return null;

        return explicitType;
    }

    /// <summary>
    /// Falls back to Object when there is no containing type or it does not resolve, so `Self`, and
    /// `Me` without an event source, always gets a usable type.
    /// </summary>
    private TypeSymbol ResolveContainingType(CompletionContext context)
    {
        if (!string.IsNullOrWhiteSpace(context.ContainingTypeName))
        {
            var currentType = ResolveTypeName(context.ContainingTypeName);
            if (currentType != null && !ReferenceEquals(currentType, TypeSymbol.Unknown))
                return currentType;
        }

        return TypeSymbol.Object;
    }
}
