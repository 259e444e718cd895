/*
 * Works out the static type of the expression text in front of a completion dot.
 * ResolveExpressionType tries literals, Me/Self/Super, parameters, locals, containing-class
 * properties, type names, imported module members, New expressions, calls, indexing and member
 * access, in that order. It calls itself on receivers and on local initializers. Bare names can
 * resolve through imported modules: each import in the body scope maps to a module owner, the
 * member or method is looked up in the type-check result, and the distinct owners decide whether
 * the result is Resolved, Ambiguous or NotFound. All lookups read _typeCheckResult and
 * _builtInApiCatalog, and _resolvingLocals is held only while a local's initializer is being
 * inferred.
 */
using Telsaren.Compiler;

namespace Telsaren.Studio.Services
{
    public partial class CompletionProvider
    {
        /// <summary>
        /// Finds which imported module supplies a bare shared member named memberName, for the body
        /// scope given. resolution is set only when the result is Resolved.
        /// </summary>
        private ImportedMemberLookup ResolveImportedModuleMember(
            string memberName,
            TypeNameScope? scope,
            CompletionContext context,
            out ImportedModuleMember? resolution)
        {
            resolution = null;
            // A dotted name is already qualified, so it is never treated as a bare module member.
            // Without a type-check result, a scope or any imports, there is nothing to search.
            if (_typeCheckResult == null ||
                scope == null ||
                scope.Imports.Count == 0 ||
                memberName.Contains('.'))
            {
                return ImportedMemberLookup.NotFound;
            }

            var candidates = new List<ImportedModuleMember>();
            foreach (var importedName in scope.Imports)
            {
                var declaringTypeName = ResolveImportedModuleOwner(importedName);
                // An import counts only if it maps to a module whose descriptor table has the
                // member, that member is shared, and it is accessible from the completion context.
                // Every other import is skipped silently.
                if (declaringTypeName == null ||
                    !_typeCheckResult.ClassPropertyDescriptors.TryGetValue(
                        declaringTypeName,
                        out var members) ||
                    !members.TryGetValue(memberName, out var descriptor) ||
                    !descriptor.IsShared ||
                    !IsMemberAccessibleForCompletion(
                        declaringTypeName,
                        descriptor.Access,
                        context))
                {
                    continue;
                }

                candidates.Add(new ImportedModuleMember(declaringTypeName, descriptor));
            }

            if (candidates.Count == 0)
            {
                return ImportedMemberLookup.NotFound;
            }

            // Two imports that map to the same owner, differing at most in letter case, count
            // once. For example, imports "Util" and "util" both resolving to module "Util" give
            // one candidate and a Resolved result rather than Ambiguous.
            var distinct = candidates
                .DistinctBy(candidate => candidate.DeclaringTypeName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (distinct.Count == 1)
            {
                resolution = distinct[0];
                return ImportedMemberLookup.Resolved;
            }

            // Two or more different modules expose the name, so no single owner is chosen and
            // resolution stays null.
            return ImportedMemberLookup.Ambiguous;
        }

        /// <summary>
        /// Method counterpart of ResolveImportedModuleMember. It reads ClassMethodSignatures, keeps
        /// only the accessible overloads per module, and reports Resolved, Ambiguous or NotFound by
        /// the number of distinct owning modules.
        /// </summary>
        private ImportedMemberLookup ResolveImportedModuleMethod(
            string methodName,
            TypeNameScope? scope,
            CompletionContext context,
            out ImportedModuleMethod? resolution)
        {
            resolution = null;
            if (_typeCheckResult == null ||
                scope == null ||
                scope.Imports.Count == 0 ||
                methodName.Contains('.'))
            {
                return ImportedMemberLookup.NotFound;
            }

            var candidates = new List<ImportedModuleMethod>();
            foreach (var importedName in scope.Imports)
            {
                var declaringTypeName = ResolveImportedModuleOwner(importedName);
                if (declaringTypeName == null ||
                    !_typeCheckResult.ClassMethodSignatures.TryGetValue(
                        declaringTypeName,
                        out var methods) ||
                    !methods.TryGetValue(methodName, out var overloads))
                {
                    continue;
                }

                // A module whose overloads are all inaccessible from here adds no candidate, so it
                // cannot make the name ambiguous.
                var accessible = FilterAccessibleOverloads(declaringTypeName, overloads, context);
                if (accessible.Count > 0)
                {
                    candidates.Add(new ImportedModuleMethod(declaringTypeName, accessible));
                }
            }

            if (candidates.Count == 0)
            {
                return ImportedMemberLookup.NotFound;
            }

            var distinct = candidates
                .DistinctBy(candidate => candidate.DeclaringTypeName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (distinct.Count == 1)
            {
                resolution = distinct[0];
                return ImportedMemberLookup.Resolved;
            }

            return ImportedMemberLookup.Ambiguous;
        }

        // Resolve an imported name to a semantically supported bare-module owner.
        // ClassRegistry only records cross-file project classes; same-file global
        // modules are tracked by ModuleNames alone. An Ambiguous registry entry
        // stores the TypeSymbol.Unknown sentinel, so that sentinel and any
        // non-module owner are rejected as ordinary imported names.
        private string? ResolveImportedModuleOwner(string importedName)
        {
            if (_typeCheckResult == null || string.IsNullOrWhiteSpace(importedName))
            {
                return null;
            }

            // A registry entry is reported under the owner's own Name, not the imported spelling,
            // so differently cased imports of one class collapse in the DistinctBy steps above.
            if (_typeCheckResult.ClassRegistry.TryGetValue(importedName, out var owner) &&
                !ReferenceEquals(owner, TypeSymbol.Unknown))
            {
                return _typeCheckResult.ModuleNames.Contains(owner.Name) ? owner.Name : null;
            }

            // Names missing from the registry, or mapped to the Unknown sentinel, are accepted
            // only if they are module names themselves.
            return _typeCheckResult.ModuleNames.Contains(importedName)
                ? importedName
                : null;
        }

        /// <summary>
        /// Entry point for callers outside this file. It takes the import scope at the cursor
        /// offset and flattens the three-way lookup into a bool plus an ambiguity flag.
        /// </summary>
        internal bool TryGetImportedModuleMember(
            string memberName,
            CompletionContext context,
            out string declaringTypeName,
            out MemberDescriptor? descriptor,
            out bool ambiguous)
        {
            // The outs are reset first, so any false return leaves an empty name and a null
            // descriptor. Callers must read ambiguous to tell "several modules" apart from "none".
            declaringTypeName = "";
            descriptor = null;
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

        internal bool TryGetImportedModuleMethod(
            string methodName,
            CompletionContext context,
            out string declaringTypeName,
            out IReadOnlyList<MemberDescriptor> overloads,
            out bool ambiguous)
        {
            declaringTypeName = "";
            // On failure overloads is an empty array, never null, so callers can enumerate it
            // without a check.
            overloads = Array.Empty<MemberDescriptor>();
            ambiguous = false;

            var scope = GetBodyScope(context, context.CursorOffset);
            switch (ResolveImportedModuleMethod(methodName, scope, context, out var resolution))
            {
                case ImportedMemberLookup.Resolved:
                    declaringTypeName = resolution!.DeclaringTypeName;
                    overloads = resolution.Signatures;
                    return true;
                case ImportedMemberLookup.Ambiguous:
                    ambiguous = true;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True only when exprText is a single parameter or local name whose declared type name,
        /// looked up among the imports visible where the variable was declared, matches more than
        /// one imported type.
        /// </summary>
        internal bool IsReceiverTypeAmbiguous(string exprText, CompletionContext context)
        {
            var name = exprText.Trim();
            if (name.Length == 0 || name.Contains('.'))
            {
                return false;
            }

            string? declaredTypeName = null;
            // Parameters are checked before locals, so a parameter shadows a local of the same
            // name here. The first case-insensitive match wins.
            foreach (var (paramName, typeName, _) in context.MethodParameters)
            {
                if (string.Equals(name, paramName, StringComparison.OrdinalIgnoreCase))
                {
                    declaredTypeName = typeName;
                    break;
                }
            }

            if (declaredTypeName == null)
            {
                foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
                {
                    if (string.Equals(name, local.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        declaredTypeName = local.TypeName;
                        break;
                    }
                }
            }

            // Locals with no declared type, such as those typed by their initializer, and dotted
            // type names never count as ambiguous.
            if (string.IsNullOrWhiteSpace(declaredTypeName) ||
                declaredTypeName.Contains('.'))
            {
                return false;
            }

            var scope = FindLocalDeclarationScope(name, context);
            return scope != null &&
                   ResolveImportedTypeName(declaredTypeName, scope, out _) ==
                       ImportedNameLookup.Ambiguous;
        }

        /// <summary>
        /// Returns the import scope in force where localName is declared. This can differ from the
        /// cursor's scope when the declaration sits in another scope of the body.
        /// </summary>
        private TypeNameScope? FindLocalDeclarationScope(string localName, CompletionContext context)
        {
            var cursorScope = GetBodyScope(context, context.CursorOffset);
            // Without a cursor scope the result is null, even if the local's declaration offset
            // would have a scope.
            if (cursorScope == null)
            {
                return null;
            }

            foreach (var local in ScanLocalVariables(context.MethodBodyText, context.CursorOffset))
            {
                if (string.Equals(local.Name, localName, StringComparison.OrdinalIgnoreCase))
                {
                    var declarationScope = GetBodyScope(context, local.DeclarationOffset);
                    if (declarationScope != null)
                    {
                        return declarationScope;
                    }
                }
            }

            // Parameters, unmatched names and declarations without a scope of their own fall back
            // to the cursor scope.
            return cursorScope;
        }

        // exprText is the source text the user typed before the cursor's "."
        // (e.g. "obj", "self.Foo", "obj.LoadObject(8).Baz", "New ExplorerView").
        // Resolves to the TypeSymbol of that expression, or null if unknown.
        internal TypeSymbol? ResolveExpressionType(
            string exprText,
            CompletionContext context,
            TypeNameScope? scope = null)
        {
            var expr = exprText.Trim();
            if (string.IsNullOrEmpty(expr))
                return null;

            // Strip enclosing parens.
            while (expr.Length > 1 && expr[0] == '(' && expr[^1] == ')' &&
                   FindMatchingOpenParen(expr, expr.Length - 1) == 0)
            {
                // The check that the closing paren matches index 0 keeps "(a).F(b)" intact,
                // because its last ')' pairs with "(b". "((obj))" unwraps to "obj" over two
                // passes, while "()" stops the loop and is kept as it is.
                var inner = expr[1..^1].Trim();
                if (inner.Length == 0)
                    break;
                expr = inner;
            }

            // Recursive calls for local initializers pass the scope at the declaration. Only
            // top-level calls default to the cursor scope.
            scope ??= GetBodyScope(context, context.CursorOffset);
            var seedLine = AuthoredLineForBodyOffset(context, 0);
            // Parameter type names are resolved in the seed scope, taken from the authored line
            // for body offset 0, or from context.SourceLine when no such line exists. Locals use
            // the scope at their declaration instead.
            var seedScope = GetSeedScope(context, seedLine ?? context.SourceLine, seedLine);

            // A leading-dot shorthand member is typed from the type expected by the surrounding
            // line text. An unresolved shorthand returns Unknown at once, so later rules never see
            // it.
            if (TryExtractSimpleDotShorthandMember(expr, out var shorthandMember))
            {
                var expectedType = ResolveLeadingDotExpectedType(
                    context,
                    GetLineTextThroughExpression(context.LineTextUpToCursor, expr));
                return TryResolveContextualDotShorthandMember(
                    expectedType,
                    shorthandMember,
                    context,
                    out var contextualMember)
                    ? contextualMember.ResultType
                    : TypeSymbol.Unknown;
            }

            // "Me" is the event source where there is one, else the containing type.
            if (string.Equals(expr, "Me", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveEventSourceType(context) ??
                    ResolveContainingType(context);
            }

            // Unlike Me, Self ignores any event source and always means the containing type, or
            // Object when that can't be resolved.
            if (string.Equals(expr, "Self", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveContainingType(context);
            }

            if (string.Equals(expr, "Super", StringComparison.OrdinalIgnoreCase))
            {
                // With no superclass named, Super is Object. Otherwise the class registry takes
                // priority over general type-name resolution.
                if (context.SuperclassName == null)
                    return TypeSymbol.Object;
                return _typeCheckResult?.ClassRegistry.TryGetValue(context.SuperclassName, out var superclass) == true
                    ? superclass
                    : ResolveTypeName(context.SuperclassName);
            }

            // String literal: $"..." or %"..." or "...".
            if (expr.StartsWith('"') ||
                expr.StartsWith("$\"", StringComparison.Ordinal) ||
                expr.StartsWith("%\"", StringComparison.Ordinal))
            {
                // A string prefix without a closing quote, such as an unfinished literal, is not
                // typed as String and falls through to the later rules.
                if (expr.EndsWith('"'))
                    return TypeSymbol.String;
            }

            // Numeric literal.
            if (long.TryParse(expr, out _))
                return TypeSymbol.Integer;
            // A dot is required, so "3" stays Integer and exponent-only forms like "1e5" are not
            // typed Double here. The invariant culture makes "1.5" parse whatever the user's
            // locale is.
            if (expr.Contains('.') && double.TryParse(expr, System.Globalization.CultureInfo.InvariantCulture, out _))
                return TypeSymbol.Double;

            // Boolean literal.
            if (string.Equals(expr, "True", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(expr, "False", StringComparison.OrdinalIgnoreCase))
                return TypeSymbol.Boolean;

            // Method parameter.
            foreach (var (paramName, paramType, isArray) in context.MethodParameters)
            {
                if (string.Equals(expr, paramName, StringComparison.OrdinalIgnoreCase))
                {
                    // An array parameter becomes ArrayOf its element type, or the untyped Array
                    // when that element type can't be resolved.
                    return isArray
                        ? ResolveArrayType(paramType, context.ContainingTypeName, seedScope)
                        : ResolveTypeName(paramType, context.ContainingTypeName, seedScope);
                }
            }

            // Local variable in the current method body, by its declared type
            // or else from its initializer.
            var localVars = ScanLocalVariables(context.MethodBodyText, context.CursorOffset);
            // Only locals declared before the cursor offset are scanned. The first
            // case-insensitive name match that yields a type wins, and a match that yields nothing
            // lets the loop continue.
            foreach (var local in localVars)
            {
                var (name, typeName, initializer, isArray, _) = local;
                if (string.Equals(expr, name, StringComparison.OrdinalIgnoreCase))
                {
                    // Declared types are resolved in the scope at the local's declaration, not at
                    // the cursor, so imports in force there apply.
                    var localScope = GetBodyScope(context, local.DeclarationOffset);
                    if (isArray)
                    {
                        return typeName != null
                            ? ResolveArrayType(typeName, context.ContainingTypeName, localScope)
                            : TypeSymbol.Array;
                    }
                    if (typeName != null)
                    {
                        return ResolveTypeName(typeName, context.ContainingTypeName, localScope);
                    }
                    // _resolvingLocals breaks cycles in inferred locals. With "Dim a = b" and "Dim
                    // b = a", resolving a recurses into b's initializer "a", whose Add then fails,
                    // so that branch stops instead of recursing forever.
                    if (initializer != null && _resolvingLocals.Add(name))
                    {
                        try
                        {
                            var inferred = ResolveExpressionType(initializer, context, localScope);
                            // An Unknown inference does not return, so a containing-class property
                            // or a type with the same name can still match further down.
                            if (inferred != null && !ReferenceEquals(inferred, TypeSymbol.Unknown))
                            {
                                return inferred;
                            }
                        }
                        finally
                        {
                            // The name is released even when inference throws, so later
                            // resolutions of the same local can try again.
                            _resolvingLocals.Remove(name);
                        }
                    }
                }
            }

            // Property of containing class.
            if (!string.IsNullOrEmpty(context.ContainingTypeName) && _typeCheckResult != null)
            {
                var containing = ResolveTypeName(context.ContainingTypeName);
                if (containing != null)
                {
                    // The Parent chain is walked from the containing type upward, so a property
                    // declared nearer the current class takes priority over one of the same name
                    // on a base class.
                    for (var t = containing; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
                    {
                        if (_typeCheckResult.ClassProperties.TryGetValue(t.Name, out var props) &&
                            props.TryGetValue(expr, out var propType))
                        {
                            return propType;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(context.ContainingTypeName))
            {
                var containing = ResolveTypeName(context.ContainingTypeName);
                if (containing != null)
                {
                    for (var t = containing; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
                    {
                        // Only instance built-in properties count here, since a bare name inside a
                        // method reads the current object. Generic substitution uses the
                        // containing type, not the ancestor that declares the member.
                        var member = _builtInApiCatalog.GetMemberOverloads(t.Name, expr)
                            .FirstOrDefault(member => member.Kind == MemberDescriptorKind.Property && !member.IsShared);
                        if (member != null)
                        {
                            return TypeSymbol.SubstituteGenericMemberType(containing, member.Type, expr) ?? member.Type;
                        }
                    }
                }
            }

            // A name that resolves as a type, such as a class used as a static receiver, is
            // returned as that type.
            var directType = ResolveTypeName(expr, context.ContainingTypeName, scope);
            if (directType != null && !ReferenceEquals(directType, TypeSymbol.Unknown))
            {
                return directType;
            }

            // An ambiguous imported member ends resolution with Unknown at once. NotFound falls
            // through to the New, call, index and member-access forms.
            switch (ResolveImportedModuleMember(expr, scope, context, out var importedMember))
            {
                case ImportedMemberLookup.Resolved:
                    return importedMember!.Descriptor.Type;
                case ImportedMemberLookup.Ambiguous:
                    return TypeSymbol.Unknown;
            }

            // "New X" / "New X(args)".
            if (expr.StartsWith("New ", StringComparison.OrdinalIgnoreCase))
            {
                var typeName = expr[4..].TrimStart();
                // For "New Foo(1, 2)" the constructor arguments are cut off, leaving "Foo". "New
                // List(Of Integer)" keeps its parens because they open with "Of ", and "New
                // List(Of Integer)(5)" trims only the trailing "(5)".
                if (typeName.EndsWith(')'))
                {
                    var ctorOpen = FindMatchingOpenParen(typeName, typeName.Length - 1);
                    var specialization = ctorOpen >= 0 &&
                        typeName[(ctorOpen + 1)..].StartsWith("Of ", StringComparison.OrdinalIgnoreCase);
                    if (ctorOpen >= 0 && !specialization)
                        typeName = typeName[..ctorOpen].TrimEnd();
                }
                return ResolveTypeName(typeName, context.ContainingTypeName, scope);
            }

            if (expr.Length > 2 && expr[^1] == ')')
            {
                // openParen > 0 guarantees a non-empty callee before the parens. The whole text
                // inside the matching parens is kept as the argument text.
                var openParen = FindMatchingOpenParen(expr, expr.Length - 1);
                if (openParen > 0)
                {
                    var callee = expr[..openParen].TrimEnd();
                    var inner = expr[(openParen + 1)..^1];

                    // A dotted callee is a member call. The receiver, which may itself be a call
                    // or chain, is resolved recursively.
                    var lastDot = callee.LastIndexOf('.');
                    if (lastDot > 0)
                    {
                        var receiverText = callee[..lastDot];
                        var methodName = callee[(lastDot + 1)..];
                        TypeSymbol? memberType = null;
                        var receiverType = ResolveExpressionType(receiverText, context, scope);
                        if (receiverType != null && !ReferenceEquals(receiverType, TypeSymbol.Unknown))
                        {
                            // Receiver text that names a type is treated as a static receiver,
                            // unless it is also a parameter or local name. In that case it is a
                            // value and instance members apply.
                            var staticReceiver = IsTypeName(receiverText, scope) && !IsValueIdentifier(receiverText, context);
                            var resolvedMemberType = ResolveMemberType(receiverType, methodName, staticReceiver);
                            if (resolvedMemberType != null && !ReferenceEquals(resolvedMemberType, TypeSymbol.Unknown))
                            {
                                memberType = resolvedMemberType;
                            }
                            // The member type is returned here only when the receiver really has a
                            // callable member of that name. Otherwise the qualified enum form gets
                            // a chance first.
                            if (memberType != null && HasCallableMember(receiverType, methodName, staticReceiver))
                            {
                                return memberType;
                            }
                        }

                        var enumCastType = TryResolveQualifiedEnumCastType(
                            callee,
                            inner,
                            context.ContainingTypeName,
                            scope);
                        if (enumCastType != null)
                        {
                            return enumCastType;
                        }
                        // With no callable member and no enum cast, the member's type is still
                        // used, for example a property whose value is then called or indexed.
                        if (memberType != null)
                        {
                            return memberType;
                        }
                    }
                    else
                    {
                        // Calling a bare parameter or local is not typed here. Returning Unknown
                        // stops a global, implicit or imported method of the same name from being
                        // reported instead.
                        if (context.MethodParameters.Any(parameter =>
                                string.Equals(parameter.Name, callee, StringComparison.OrdinalIgnoreCase)) ||
                            localVars.Any(local => string.Equals(local.Name, callee, StringComparison.OrdinalIgnoreCase)))
                        {
                            return TypeSymbol.Unknown;
                        }

                        if (_typeCheckResult?.GlobalMethods.TryGetValue(callee, out var globalReturn) ?? false)
                        {
                            return globalReturn;
                        }

                        // Bare calls to methods of the current class or its ancestors resolve
                        // after user global methods but before built-in global functions.
                        if (!string.IsNullOrEmpty(context.ContainingTypeName))
                        {
                            var containing = ResolveTypeName(context.ContainingTypeName);
                            if (containing != null && !ReferenceEquals(containing, TypeSymbol.Unknown))
                            {
                                var implicitCallableType = ResolveImplicitCallableType(containing, callee, context);
                                if (implicitCallableType != null &&
                                    !ReferenceEquals(implicitCallableType, TypeSymbol.Unknown))
                                {
                                    return implicitCallableType;
                                }
                            }
                        }

                        var builtInGlobalFunction = _builtInApiCatalog.GetGlobalFunction(callee);
                        if (builtInGlobalFunction != null)
                        {
                            return builtInGlobalFunction.Type;
                        }

                        // An imported module method has a type only when all its accessible
                        // overloads agree on one return type, and an ambiguous import gives
                        // Unknown.
                        switch (ResolveImportedModuleMethod(callee, scope, context, out var importedMethod))
                        {
                            case ImportedMemberLookup.Resolved:
                                return CombineReturnTypes(importedMethod!.Signatures);
                            case ImportedMemberLookup.Ambiguous:
                                return TypeSymbol.Unknown;
                        }

                        // A bare callee that resolves to a type name is typed as that type, which
                        // covers conversion-style calls like "Integer(x)".
                        var castType = ResolveTypeName(callee, context.ContainingTypeName, scope);
                        if (castType != null && !ReferenceEquals(castType, TypeSymbol.Unknown))
                        {
                            return castType;
                        }
                    }
                }
            }

            if (expr.Length > 2 && expr[^1] == ']')
            {
                // "arr[0]" becomes the element type of arr's type. openBracket > 0 ensures there
                // is receiver text before the bracket, and types without an index type fall
                // through to the dotted-member rule.
                var openBracket = FindMatchingOpenBracket(expr, expr.Length - 1);
                if (openBracket > 0)
                {
                    var receiverText = expr[..openBracket];
                    var receiverType = ResolveExpressionType(receiverText, context, scope);
                    if (receiverType != null && !ReferenceEquals(receiverType, TypeSymbol.Unknown))
                    {
                        var elementType = ResolveIndexElementType(receiverType);
                        if (elementType != null)
                        {
                            return elementType;
                        }
                    }
                }
            }

            // The last dot splits the text, so "a.b.c" resolves "a.b" recursively and then looks
            // up c. An Unknown receiver still goes to ResolveMemberType, which returns Unknown for
            // it.
            var lastDotIndex = expr.LastIndexOf('.');
            if (lastDotIndex > 0)
            {
                var receiverText = expr[..lastDotIndex];
                var memberName = expr[(lastDotIndex + 1)..];
                var receiverType = ResolveExpressionType(receiverText, context, scope);
                if (receiverType != null)
                {
                    var staticReceiver = IsTypeName(receiverText, scope) && !IsValueIdentifier(receiverText, context);
                    return ResolveMemberType(receiverType, memberName, staticReceiver);
                }
            }

            // Nothing matched. Null is returned only for empty input or when a helper itself
            // yields null, so Unknown marks "tried and failed".
            return TypeSymbol.Unknown;
        }

        /// <summary>
        /// Overload return types must be the same TypeSymbol instance. Two overloads returning
        /// Integer and String give Unknown, and an empty list gives Unknown as well.
        /// </summary>
        private static TypeSymbol? CombineReturnTypes(IReadOnlyList<MemberDescriptor> overloads)
        {
            if (overloads.Count == 0) return TypeSymbol.Unknown;
            var first = overloads[0].Type;
            for (var i = 1; i < overloads.Count; i++)
            {
                if (!ReferenceEquals(overloads[i].Type, first)) return TypeSymbol.Unknown;
            }
            return first;
        }

        // The element type produced by `a[i]`. Arrays and dictionaries carry it
        // in the type itself; MemoryBlock (and subclasses) index to Integer
        // bytes. Null means indexing isn't declared for that type.
        private TypeSymbol? ResolveIndexElementType(TypeSymbol receiverType)
        {
            // Array element types are checked before dictionary value types, and MemoryBlock is
            // checked last.
            if (receiverType.ArrayElementType != null) return receiverType.ArrayElementType;
            if (receiverType.DictionaryValueType != null) return receiverType.DictionaryValueType;
            if (receiverType.Equals(TypeSymbol.MemoryBlock) ||
                receiverType.IsSubtypeOf(TypeSymbol.MemoryBlock)) return TypeSymbol.Integer;
            return null;
        }

        // Array of the named element type; the untyped Array when the element
        // type can't be resolved.
        private TypeSymbol? ResolveArrayType(string? elementTypeName,
            string? containingTypeName = null, TypeNameScope? scope = null)
        {
            var elem = ResolveTypeName(elementTypeName, containingTypeName, scope);
            if (elem == null || ReferenceEquals(elem, TypeSymbol.Unknown))
                return TypeSymbol.Array;
            return TypeSymbol.ArrayOf(elem);
        }

        // Resolves the type of `member` on a value whose type is `receiverType`.
        // Checks user-defined properties first, then user-defined methods,
        // built-in members and extension methods.
        internal TypeSymbol? ResolveMemberType(TypeSymbol receiverType, string memberName,
            bool preferShared = false)
        {
            // 1. Property accessor (user-defined).
            for (var t = receiverType; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
            {
                // The categories take priority over depth: a user property on a base class beats a
                // user method of the same name on the receiver's own class. Within one category
                // the nearest type in the Parent chain wins.
                if (_typeCheckResult?.ClassProperties.TryGetValue(t.Name, out var props) == true &&
                    props.TryGetValue(memberName, out var propType))
                {
                    // Substitution uses the declaring ancestor t, so generic parameters are mapped
                    // from the class that declares the property.
                    return SubstituteUserDefinedMemberType(t, propType);
                }
            }

            // 2. Method return type (user-defined).
            for (var t = receiverType; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
            {
                if (_typeCheckResult?.ClassMethods.TryGetValue(t.Name, out var methods) == true &&
                    methods.TryGetValue(memberName, out var methodReturn))
                {
                    return SubstituteUserDefinedMemberType(t, methodReturn);
                }
            }

            // 3. Built-in property or method return type.
            for (var t = receiverType; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
            {
                if (_builtInApiCatalog.GetMember(t.Name, memberName, preferShared) is { } member)
                {
                    // Built-in generic members are substituted against the actual receiver type,
                    // not against the ancestor that declares them. preferShared picks shared
                    // members for static receivers.
                    return TypeSymbol.SubstituteGenericMemberType(receiverType, member.Type, memberName) ?? member.Type;
                }
            }

            // 4. Extension methods.
            for (var t = receiverType; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
            {
                if (_typeCheckResult?.ExtensionMethods.TryGetValue(t.Name, out var exts) == true)
                {
                    // Within one type the first extension whose name matches, compared
                    // case-insensitively, is used. Its declared type is returned without generic
                    // substitution.
                    var ext = exts.FirstOrDefault(e =>
                        string.Equals(e.Name, memberName, StringComparison.OrdinalIgnoreCase));
                    if (ext != null)
                    {
                        return ext.Type;
                    }
                }
            }

            return TypeSymbol.Unknown;
        }

        /// <summary>
        /// Types a bare method call made inside the class. A user method counts only if
        /// FilterBareCallOverloads, given whether the current method is shared, keeps at least one
        /// overload and ClassMethods records a return type. Otherwise built-in methods are
        /// searched. Null, not Unknown, means nothing was found.
        /// </summary>
        private TypeSymbol? ResolveImplicitCallableType(
            TypeSymbol selfType,
            string methodName,
            CompletionContext context)
        {
            for (var t = selfType; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
            {
                var bareCallable = FilterBareCallOverloads(
                    GetSignatures(t.Name, methodName),
                    context.IsCurrentMethodShared);
                if (bareCallable.Count > 0 &&
                    _typeCheckResult?.ClassMethods.TryGetValue(t.Name, out var locals) == true)
                {
                    if (locals.TryGetValue(methodName, out var localReturn))
                    {
                        return SubstituteUserDefinedMemberType(t, localReturn);
                    }
                }
            }

            for (var t = selfType; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
            {
                var member = _builtInApiCatalog.GetMemberOverloads(t.Name, methodName)
                    .FirstOrDefault(member => member.Kind == MemberDescriptorKind.Method);
                if (member != null)
                {
                    // As in ResolveMemberType, generics are substituted against selfType rather
                    // than the built-in ancestor that declares the method.
                    return TypeSymbol.SubstituteGenericMemberType(selfType, member.Type, methodName) ?? member.Type;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports whether memberName can be called on receiverType or its ancestors. When
        /// preferShared is set, user-defined signatures count only if one of them is shared.
        /// </summary>
        private bool HasCallableMember(
            TypeSymbol receiverType,
            string memberName,
            bool preferShared = false)
        {
            for (var t = receiverType; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
            {
                var signatures = GetSignatures(t.Name, memberName);
                if (preferShared ? signatures.Any(signature => signature.IsShared) : signatures.Count > 0)
                {
                    return true;
                }
            }

            // The built-in check ignores preferShared. Any built-in method kind of that name
            // counts, shared or not.
            for (var t = receiverType; t != null && !ReferenceEquals(t, TypeSymbol.Unknown); t = t.Parent)
            {
                if (_builtInApiCatalog.GetMemberOverloads(t.Name, memberName)
                    .Any(member => member.Kind == MemberDescriptorKind.Method))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Types "Qualified.EnumName(x)" as a conversion to that enum. It applies only when the
        /// dotted callee resolves to a known enum and exactly one top-level argument is present, so
        /// "Ns.Color(1, 2)" returns null.
        /// </summary>
        private TypeSymbol? TryResolveQualifiedEnumCastType(
            string callee,
            string argumentText,
            string? containingTypeName,
            TypeNameScope? scope)
        {
            if (!callee.Contains('.'))
            {
                return null;
            }

            var resolved = ResolveTypeName(callee, containingTypeName, scope);
            if (resolved == null || ReferenceEquals(resolved, TypeSymbol.Unknown))
            {
                return null;
            }

            return _typeCheckResult?.EnumNames.Contains(resolved.Name) == true &&
                   TryCountTopLevelArguments(argumentText) == 1
                ? resolved
                : null;
        }

        /// <summary>
        /// Never returns null. A missing or unresolvable containing type name gives Object, so Me
        /// and Self always produce a type.
        /// </summary>
        private TypeSymbol ResolveContainingType(CompletionContext context)
        {
            if (!string.IsNullOrWhiteSpace(context.ContainingTypeName))
            {
                var containing = ResolveTypeName(context.ContainingTypeName);
                if (containing != null && !ReferenceEquals(containing, TypeSymbol.Unknown))
                {
                    return containing;
                }
            }

            return TypeSymbol.Object;
        }
    }
}
