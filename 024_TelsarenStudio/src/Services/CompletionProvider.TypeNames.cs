/*
 * Turns type names typed in the editor into TypeSymbols for completion, and answers related
 * questions such as enum members, whether an identifier is a value, and which constructors a type
 * offers. ResolveTypeName is the central lookup, and most helpers here call back into it,
 * sometimes recursively, for prefixes, base names and type arguments. It tries, in order, generic
 * "(Of ...)" forms, nested names in the current class context, module contexts and imports,
 * built-in catalog types, the user class registry and finally alias-qualified names. User-defined
 * lookups read _typeCheckResult and are skipped or fail when it is null. Failure is reported as
 * TypeSymbol.Unknown rather than null.
 */
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>
    /// Finds the type whose event the current method handles. Handler sources recorded by the type
    /// checker are matched first, case-insensitively, on containing type and method name. If none
    /// matches, the naming convention is used instead: for "OkButton_Click" the text before the
    /// last underscore, "OkButton", is looked up among the class's properties.
    /// </summary>
    private TypeSymbol? ResolveEventSourceType(CompletionContext context)
    {
        if (string.IsNullOrWhiteSpace(context.CurrentMethodName) || _typeCheckResult == null)
            return null;

        var source = _typeCheckResult.EventHandlerSources.FirstOrDefault(source =>
            source.OwnerTypeName.Equals(context.ContainingTypeName, StringComparison.OrdinalIgnoreCase) &&
            source.MethodName.Equals(context.CurrentMethodName, StringComparison.OrdinalIgnoreCase));
        // A recorded source whose type resolves to Unknown does not end the search; control falls
        // through to the naming convention.
        if (source != null)
        {
            var eventSourceType = ResolveTypeName(source.EventSourceTypeName);
            if (eventSourceType != null && eventSourceType != TypeSymbol.Unknown)
                return eventSourceType;
        }

        var underscoreIndex = context.CurrentMethodName.LastIndexOf('_');
        // Rejects names such as "_Click" or "OkButton_", where the underscore leaves an empty
        // control name or an empty event name.
        if (underscoreIndex <= 0 || underscoreIndex >= context.CurrentMethodName.Length - 1)
            return null;

        var controlName = context.CurrentMethodName[..underscoreIndex];
        // The property must exist on the containing class and be a Control subtype; any other
        // property type yields null.
        if (!_typeCheckResult.ClassProperties.TryGetValue(context.ContainingTypeName, out var classProps) ||
            !classProps.TryGetValue(controlName, out var controlType) ||
            !controlType.IsSubtypeOf(TypeSymbol.Control))
        {
            return null;
        }

        return controlType;
    }

    /// <summary>
    /// Order matters: an earlier route wins even if a later one would also match. The result is
    /// never a null failure; an unresolved name returns TypeSymbol.Unknown.
    /// </summary>
    private TypeSymbol ResolveTypeName(
        string name,
        string? containingTypeName = null,
        TypeNameScope? scope = null)
    {
        var parameterized = TryResolveParameterizedTypeName(name, containingTypeName, scope);
        if (parameterized != null)
            return parameterized;

        if (TryResolveNestedTypeNameInContext(name, containingTypeName, scope, out var contextualNested))
            return contextualNested;

        if (scope != null)
        {
            // Each module context is tried as a prefix in turn, so "Shapes" plus "Point" looks up
            // "Shapes.Point"; the first registry hit wins.
            foreach (var moduleContext in scope.ModuleContexts)
            {
                if (_typeCheckResult?.ClassRegistry.TryGetValue($"{moduleContext}.{name}", out var nested) == true)
                    return nested;
            }

            switch (ResolveImportedTypeName(name, scope, out var imported))
            {
                case ImportedNameLookup.Resolved:
                    return imported;
                // An ambiguous import stops resolution at once, so a name imported from two places
                // is not quietly bound to a catalog or registry type further down.
                case ImportedNameLookup.Ambiguous:
                    return TypeSymbol.Unknown;
            }
        }

        var builtIn = TypeSymbol.FromBuiltInName(name);
        // A built-in name counts only if the catalog also lists that type.
        if (builtIn != null && _builtInApiCatalog.ContainsType(builtIn.Name))
            return builtIn;

        // Catalog-only types get a fresh symbol whose parent chain comes from the catalog's base
        // names.
        if (_builtInApiCatalog.HasType(name))
            return ResolveCatalogType(name);

        if (_typeCheckResult?.ClassRegistry.TryGetValue(name, out var classType) == true)
            return classType;

        // Last resort, for dotted names whose prefix is an alias or module rather than a canonical
        // class name.
        if (TryResolveQualifiedTypeNameFromAlias(name, out classType, scope))
            return classType;

        return TypeSymbol.Unknown;
    }

    private bool TryResolveNestedTypeNameInContext(
        string name,
        string? containingTypeName,
        TypeNameScope? scope,
        out TypeSymbol type)
    {
        type = TypeSymbol.Unknown;
        // Only unqualified names are handled here. Without a scope, a containing type name is
        // needed as the anchor.
        if (_typeCheckResult == null || name.Contains('.') ||
            (scope == null && string.IsNullOrWhiteSpace(containingTypeName)))
            return false;

        // When a scope exists, this branch always returns, so the containing-name and short-name
        // routes below never run.
        if (scope != null)
        {
            foreach (var classContext in scope.ClassContexts)
            {
                if (_typeCheckResult.ClassRegistry.TryGetValue($"{classContext}.{name}", out var nested))
                {
                    type = nested;
                    return true;
                }
            }

            // Only the first class context has its base chain searched for an inherited nested
            // type.
            return scope.ClassContexts.Count > 0 &&
                   TryResolveInheritedNestedType(scope.ClassContexts[0], name, out type);
        }

        if (!string.IsNullOrWhiteSpace(containingTypeName))
        {
            var qualifiedByContainingName = $"{containingTypeName}.{name}";
            if (_typeCheckResult.ClassRegistry.TryGetValue(qualifiedByContainingName, out var qualifiedType))
            {
                type = qualifiedType;
                return true;
            }

            // The containing name as written may be short or aliased; resolving it gives the
            // canonical name that registry keys use.
            var containingType = ResolveTypeName(containingTypeName);
            if (containingType != null && containingType != TypeSymbol.Unknown)
            {
                var canonicalQualifiedName = $"{containingType.Name}.{name}";
                if (_typeCheckResult.ClassRegistry.TryGetValue(canonicalQualifiedName, out qualifiedType))
                {
                    type = qualifiedType;
                    return true;
                }

                if (TryResolveInheritedNestedType(containingType.Name, name, out type))
                    return true;
            }
        }

        // Final fallback: registry classes whose short name equals containingTypeName are
        // collected, and each is checked for the nested name. The first DistinctBy drops repeated
        // registry entries for the same class. A match is accepted only when exactly one distinct
        // nested type results. For example, "Panel" inside "Form1" fails if both "A.Form1.Panel"
        // and "B.Form1.Panel" exist.
        var matchingContexts = _typeCheckResult.ClassRegistry.Values
            .DistinctBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Where(candidate => string.Equals(
                GetShortTypeName(candidate.Name),
                containingTypeName,
                StringComparison.OrdinalIgnoreCase))
            .Select(candidateContainingType =>
            {
                var candidateName = $"{candidateContainingType.Name}.{name}";
                return _typeCheckResult.ClassRegistry.TryGetValue(candidateName, out var candidateType)
                    ? candidateType
                    : null;
            })
            .Where(candidateType => candidateType != null)
            .Cast<TypeSymbol>()
            .DistinctBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (matchingContexts.Count != 1)
            return false;

        type = matchingContexts[0];
        return true;
    }

    /// <summary>
    /// Walks the base chain of a class and returns the first "Base.name" found in the registry.
    /// Callers check that _typeCheckResult is not null first.
    /// </summary>
    private bool TryResolveInheritedNestedType(
        string canonicalClassName,
        string name,
        out TypeSymbol type)
    {
        type = TypeSymbol.Unknown;
        if (!_typeCheckResult!.ClassRegistry.TryGetValue(canonicalClassName, out var classType) ||
            classType == TypeSymbol.Unknown)
        {
            return false;
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var parent = classType.Parent; parent != null; parent = parent.Parent)
        {
            // The walk stops at Object and on a repeated base name, so a cyclic parent chain
            // cannot loop forever.
            if (parent == TypeSymbol.Object || !visited.Add(parent.Name))
                break;

            if (_typeCheckResult.ClassRegistry.TryGetValue($"{parent.Name}.{name}", out var inherited))
            {
                type = inherited;
                return true;
            }
        }

        return false;
    }

    private static string GetShortTypeName(string typeName)
    {
        // "A.B.C" gives "C"; a name without a dot is returned unchanged.
        var separator = typeName.LastIndexOf('.');
        return separator < 0 ? typeName : typeName[(separator + 1)..];
    }

    /// <summary>
    /// Builds a symbol for a catalog type and sets its parent from the catalog's base name.
    /// </summary>
    private TypeSymbol ResolveCatalogType(string name)
    {
        var baseName = _builtInApiCatalog.GetTypeBaseName(name);
        // A base name equal to the type's own name would recurse without end, so it is treated
        // like a missing base and the parent becomes Object.
        if (string.IsNullOrWhiteSpace(baseName) ||
            string.Equals(baseName, name, StringComparison.OrdinalIgnoreCase))
        {
            return new TypeSymbol(name, TypeSymbol.Object);
        }

        var parent = ResolveTypeName(baseName);
        // A base name that cannot be resolved also falls back to Object as parent.
        return new TypeSymbol(name, parent == null || parent == TypeSymbol.Unknown ? TypeSymbol.Object : parent);
    }

    private bool TryResolveQualifiedTypeNameFromAlias(
        string name,
        out TypeSymbol type,
        TypeNameScope? scope = null)
    {
        type = TypeSymbol.Unknown;
        if (_typeCheckResult == null)
            return false;

        // Splits at the last dot, so "Alias.Inner" gives prefix "Alias" and nested name "Inner". A
        // dot at the start or end rejects the name.
        var dotIndex = name.LastIndexOf('.');
        if (dotIndex <= 0 || dotIndex >= name.Length - 1)
            return false;

        var aliasOrModule = name[..dotIndex];
        var nestedName = name[(dotIndex + 1)..];
        // The prefix is resolved through the full lookup, so it may itself be an alias, a module
        // or a dotted name. Its canonical name then forms the registry key.
        var resolvedPrefix = ResolveTypeName(aliasOrModule, scope: scope);
        if (resolvedPrefix == null || resolvedPrefix == TypeSymbol.Unknown)
            return false;

        var qualifiedName = $"{resolvedPrefix.Name}.{nestedName}";
        if (!_typeCheckResult.ClassRegistry.TryGetValue(qualifiedName, out var qualifiedType))
            return false;

        type = qualifiedType;
        return true;
    }

    /// <summary>
    /// Returns null when the text is not a generic form, or has no matching user definition, so
    /// ResolveTypeName moves on. Returns Unknown when the form matches a user definition but an
    /// argument does not resolve.
    /// </summary>
    private TypeSymbol? TryResolveParameterizedTypeName(
        string name,
        string? containingTypeName = null,
        TypeNameScope? scope = null)
    {
        var trimmed = name.Trim();
        // The first "(Of " is taken, so for "Dictionary(Of String, List(Of Integer))" the base is
        // "Dictionary" and everything up to the final ")" is argument text.
        var openIndex = trimmed.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        if (openIndex < 0 || !trimmed.EndsWith(')'))
            return null;

        var baseName = trimmed[..openIndex];
        // 4 is the length of "(Of ", so the argument text starts just after the space.
        var argumentStart = openIndex + 4;
        var arguments = SplitTopLevelTypeArguments(
            trimmed[argumentStart..^1]);

        // The listed built-in generics are matched by name and argument count. An unresolved
        // argument becomes Unknown inside the constructed type and does not fail the whole name.
        if (string.Equals(baseName, "Array", StringComparison.OrdinalIgnoreCase) &&
            arguments.Count == 1)
        {
            return TypeSymbol.ArrayOf(
                ResolveTypeName(arguments[0], containingTypeName, scope) ?? TypeSymbol.Unknown);
        }

        if (string.Equals(baseName, "Dictionary", StringComparison.OrdinalIgnoreCase) &&
            arguments.Count == 2)
        {
            var keyType = ResolveTypeName(arguments[0], containingTypeName, scope) ??
                          TypeSymbol.Unknown;
            var valueType = ResolveTypeName(arguments[1], containingTypeName, scope) ??
                            TypeSymbol.Unknown;
            return TypeSymbol.DictionaryOf(keyType, valueType);
        }

        if (string.Equals(baseName, "HashSet", StringComparison.OrdinalIgnoreCase) &&
            arguments.Count == 1)
        {
            return TypeSymbol.HashSetOf(
                ResolveTypeName(arguments[0], containingTypeName, scope) ?? TypeSymbol.Unknown);
        }

        if (string.Equals(baseName, "Task", StringComparison.OrdinalIgnoreCase) &&
            arguments.Count == 1)
        {
            return TypeSymbol.TaskOf(
                ResolveTypeName(arguments[0], containingTypeName, scope) ?? TypeSymbol.Unknown);
        }

        if (string.Equals(baseName, "KeyValuePair", StringComparison.OrdinalIgnoreCase) &&
            arguments.Count == 2)
        {
            var keyType = ResolveTypeName(arguments[0], containingTypeName, scope) ??
                          TypeSymbol.Unknown;
            var valueType = ResolveTypeName(arguments[1], containingTypeName, scope) ??
                            TypeSymbol.Unknown;
            return TypeSymbol.KeyValuePairOf(keyType, valueType);
        }

        // Any other base must be a user generic definition with the same parameter count.
        var definitionType = ResolveTypeName(baseName, containingTypeName, scope);
        if (definitionType == null || definitionType == TypeSymbol.Unknown ||
            _typeCheckResult == null ||
            !_typeCheckResult.GenericTypeDefinitions.TryGetValue(
                definitionType.Name,
                out var definition) ||
            definition.Parameters.Count != arguments.Count)
        {
            return null;
        }

        var typeArguments = arguments
            .Select(argument => ResolveTypeName(argument, containingTypeName, scope) ??
                                TypeSymbol.Unknown)
            .ToList();
        // Unknown, not null, is returned here, so ResolveTypeName returns it and tries no other
        // route.
        if (typeArguments.Any(argument => argument == TypeSymbol.Unknown))
            return TypeSymbol.Unknown;

        // Parameters map to arguments by position. For a definition Pair(Of T, U), "Pair(Of
        // Integer, String)" gives T to Integer and U to String.
        var substitutions = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < definition.Parameters.Count; i++)
            substitutions[definition.Parameters[i].Name] = typeArguments[i];

        // The parent is substituted too, so a base such as Base(Of T) becomes Base(Of Integer).
        var parent = definitionType.Parent == null
            ? null
            : GenericTypeSpecializer.SubstituteType(definitionType.Parent, substitutions);
        return TypeSymbol.Construct(definitionType, typeArguments, parent);
    }

    /// <summary>
    /// canonicalTypeName is set even when false is returned: to the resolved name if the type
    /// resolves, otherwise to the trimmed text.
    /// </summary>
    private bool TryResolveEnumLiteralTypeName(string typeName, string? containingTypeName, out string canonicalTypeName)
    {
        canonicalTypeName = "";
        var trimmed = typeName.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return false;

        var resolvedType = ResolveTypeName(trimmed, containingTypeName);
        if (resolvedType != null && resolvedType != TypeSymbol.Unknown)
        {
            canonicalTypeName = resolvedType.Name;
            return IsEnumLikeTypeName(canonicalTypeName);
        }

        canonicalTypeName = trimmed;
        return IsEnumLikeTypeName(canonicalTypeName);
    }

    /// <summary>
    /// Three sources count: user enums, catalog types listed in BuiltInEnumRegistry, and catalog
    /// types that expose shared fields of their own type.
    /// </summary>
    private bool IsEnumLikeTypeName(string typeName)
    {
        if (_typeCheckResult?.EnumNames.Contains(typeName) == true)
            return true;

        if (_builtInApiCatalog.ContainsType(typeName) && BuiltInEnumRegistry.TryGetMembers(typeName, out _))
            return true;

        return GetBuiltInEnumLikeMembers(typeName).Count > 0;
    }

    /// <summary>
    /// The sources are checked in a different order from IsEnumLikeTypeName: registry members come
    /// first, then user enums, then enum-like catalog fields. A source that matches but lists no
    /// members returns false and does not fall through to the next.
    /// </summary>
    private bool TryGetEnumMemberNames(string typeName, out IReadOnlyList<string> memberNames)
    {
        if (_builtInApiCatalog.ContainsType(typeName) &&
            BuiltInEnumRegistry.TryGetMembers(typeName, out var builtInMembers))
        {
            memberNames = builtInMembers
                .Select(m => m.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return memberNames.Count > 0;
        }

        if (_typeCheckResult?.EnumNames.Contains(typeName) == true &&
            _typeCheckResult.ClassProperties.TryGetValue(typeName, out var classProperties))
        {
            // User enum members are read from the enum's entries in ClassProperties.
            memberNames = classProperties.Keys.ToList();
            return memberNames.Count > 0;
        }

        memberNames = GetBuiltInEnumLikeMembers(typeName);
        return memberNames.Count > 0;
    }

    /// <summary>
    /// A shared field counts as a member only when its type is the enum-like type itself; a shared
    /// field "Red" of type Color on Color qualifies.
    /// </summary>
    private IReadOnlyList<string> GetBuiltInEnumLikeMembers(string typeName)
    {
        return _builtInApiCatalog.GetMembers(typeName)
            .Where(member => member.Kind == MemberDescriptorKind.Field &&
                             member.IsShared &&
                             string.Equals(member.Type.Name, typeName, StringComparison.OrdinalIgnoreCase))
            .Select(member => member.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal bool IsTypeName(string text, TypeNameScope? scope = null)
    {
        var trimmed = text.Trim();
        var resolved = ResolveTypeName(trimmed, scope: scope);
        return resolved != null && resolved != TypeSymbol.Unknown;
    }

    /// <summary>
    /// Decides whether a bare identifier names a value. It checks parameters, then locals found by
    /// ScanLocalVariables, then user properties up the class chain, then catalog instance fields up
    /// the chain, and finally imported module members.
    /// </summary>
    private bool IsValueIdentifier(string text, CompletionContext context)
    {
        var trimmed = text.Trim();
        // Dotted or other non-identifier text is never a value here.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Any(ch => !IsIdentifierChar(ch)))
            return false;

        if (context.MethodParameters.Any(parameter =>
                string.Equals(parameter.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (ScanLocalVariables(context.MethodBodyText, context.CursorOffset)
            .Any(local => string.Equals(local.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (string.IsNullOrEmpty(context.ContainingTypeName) || _typeCheckResult == null)
            return false;

        var current = ResolveTypeName(context.ContainingTypeName);
        // The walk ends when the parent is null or Unknown.
        while (current != null && current != TypeSymbol.Unknown)
        {
            if (_typeCheckResult.ClassProperties.TryGetValue(current.Name, out var classProperties) &&
                classProperties.ContainsKey(trimmed))
            {
                return true;
            }

            current = current.Parent;
        }

        current = ResolveTypeName(context.ContainingTypeName);
        while (current != null && current != TypeSymbol.Unknown)
        {
            if (_builtInApiCatalog.GetMemberOverloads(current.Name, trimmed)
                .Any(member => member.Kind == MemberDescriptorKind.Field && !member.IsShared))
                return true;

            current = current.Parent;
        }

        // Type names are checked only after members, so a property that shares a type's name still
        // counts as a value. Otherwise a name that resolves as a type is not a value.
        var bodyScope = GetBodyScope(context, context.CursorOffset);
        var resolvedType = ResolveTypeName(trimmed, context.ContainingTypeName, bodyScope);
        if (resolvedType != null && resolvedType != TypeSymbol.Unknown)
            return false;

        return ResolveImportedModuleMember(trimmed, bodyScope, context, out _) ==
               ImportedMemberLookup.Resolved;
    }

    private bool IsModuleType(TypeSymbol type)
    {
        return _typeCheckResult?.ModuleNames.Contains(type.Name) == true;
    }

    /// <summary>
    /// Matches the trimmed text "App" case-insensitively, and only when the receiver can be
    /// assigned to Application.
    /// </summary>
    private static bool IsAppSingletonTypeAccess(string exprText, TypeSymbol receiverType)
    {
        return string.Equals(exprText.Trim(), "App", StringComparison.OrdinalIgnoreCase) &&
               receiverType.IsAssignableTo(TypeSymbol.Application);
    }

    /// <summary>
    /// Gathers constructor overloads with three fallbacks. User "Constructor" signatures come
    /// first; with a context they are filtered by accessibility, then specialized to the resolved
    /// receiver and given descriptions. Catalog constructors are used only if none were found. Last
    /// comes a synthesized parameterless constructor for plain user classes.
    /// </summary>
    internal List<MemberDescriptor> FindConstructorSignatures(
        string typeName,
        out string canonicalTypeName,
        CompletionContext? context = null)
    {
        canonicalTypeName = typeName;
        var signatures = new List<MemberDescriptor>();
        var resolvedType = ResolveTypeName(
            typeName,
            scope: context != null ? GetBodyScope(context, context.CursorOffset) : null);
        if (resolvedType != null && resolvedType != TypeSymbol.Unknown)
            canonicalTypeName = resolvedType.Name;

        if (_typeCheckResult?.ClassMethodSignatures.TryGetValue(canonicalTypeName, out var methodSignatures) == true &&
            methodSignatures.TryGetValue("Constructor", out var constructorOverloads))
        {
            var accessibleConstructors = context == null
                ? constructorOverloads
                : FilterAccessibleOverloads(canonicalTypeName, constructorOverloads, context);
            // When a context is given and every user constructor is inaccessible, an empty list
            // returns at once; the catalog and synthesized fallbacks are skipped, so no call is
            // offered.
            if (context != null && accessibleConstructors.Count == 0)
                return signatures;

            // Specialization needs the resolved receiver so generic parameters become its type
            // arguments; an unresolved type keeps the overloads as declared.
            var specializedConstructors = resolvedType != null && resolvedType != TypeSymbol.Unknown
                ? accessibleConstructors
                    .Select(constructor => SpecializeUserDefinedMember(resolvedType, constructor))
                    .ToList()
                : accessibleConstructors.ToList();
            signatures.AddRange(AttachMemberDescriptions(canonicalTypeName, specializedConstructors));
        }

        if (signatures.Count == 0)
        {
            var catalogConstructors = _builtInApiCatalog.GetMemberOverloads(canonicalTypeName, "Constructor");
            signatures.AddRange(catalogConstructors);
        }

        if (signatures.Count == 0 && IsUserConstructibleClass(canonicalTypeName))
        {
            signatures.Add(new MemberDescriptor
            {
                Name = "Constructor",
                Kind = MemberDescriptorKind.Method,
                Type = TypeSymbol.Void,
                Parameters = Array.Empty<ParameterDescriptor>(),
                Description = GetDescription(canonicalTypeName, "Constructor")
            });
        }

        return signatures;
    }

    /// <summary>
    /// Runs lazily. A looked-up description fills only members whose own description is empty;
    /// existing descriptions are kept.
    /// </summary>
    private IEnumerable<MemberDescriptor> AttachMemberDescriptions(
        string typeName,
        IEnumerable<MemberDescriptor> members)
    {
        foreach (var member in members)
        {
            var description = GetDescription(typeName, member.Name, member);
            yield return string.IsNullOrWhiteSpace(description) || !string.IsNullOrWhiteSpace(member.Description)
                ? member
                : CloneWithDescription(member, description);
        }
    }

    /// <summary>
    /// Returns a new descriptor with every property listed below copied from member, except
    /// Description.
    /// </summary>
    private static MemberDescriptor CloneWithDescription(MemberDescriptor member, string description)
    {
        return new MemberDescriptor
        {
            Name = member.Name,
            Kind = member.Kind,
            Type = member.Type,
            DeclaredReturnTypeName = member.DeclaredReturnTypeName,
            Parameters = member.Parameters,
            TypeParameters = member.TypeParameters,
            TypeParameterConstraints = member.TypeParameterConstraints,
            Access = member.Access,
            IsShared = member.IsShared,
            IsAbstract = member.IsAbstract,
            IsComputed = member.IsComputed,
            IsGetterEmpty = member.IsGetterEmpty,
            IsSetterEmpty = member.IsSetterEmpty,
            IsReadonly = member.IsReadonly,
            ConstantValue = member.ConstantValue,
            AdditionalSetterInputType = member.AdditionalSetterInputType,
            IsArrayReturn = member.IsArrayReturn,
            IsAsync = member.IsAsync,
            Description = description,
            Deprecation = member.Deprecation
        };
    }

    /// <summary>
    /// Returns the original member unchanged when no generic substitution applies to its type.
    /// </summary>
    internal static MemberDescriptor? SubstituteMemberType(
        TypeSymbol receiverType,
        MemberDescriptor member)
    {
        var memberType = TypeSymbol.SubstituteGenericMemberType(
            receiverType,
            member.Type,
            member.Name);
        if (memberType == null)
            return member;

        return new MemberDescriptor
        {
            Name = member.Name,
            Kind = member.Kind,
            Type = memberType,
            DeclaredReturnTypeName = member.DeclaredReturnTypeName,
            Parameters = member.Parameters,
            TypeParameters = member.TypeParameters,
            Access = member.Access,
            IsShared = member.IsShared,
            IsAbstract = member.IsAbstract,
            IsComputed = member.IsComputed,
            IsGetterEmpty = member.IsGetterEmpty,
            IsSetterEmpty = member.IsSetterEmpty,
            IsReadonly = member.IsReadonly,
            ConstantValue = member.ConstantValue,
            IsArrayReturn = member.IsArrayReturn,
            Description = member.Description,
            Deprecation = member.Deprecation
        };
    }

    internal MemberDescriptor SpecializeUserDefinedMember(
        TypeSymbol receiverType,
        MemberDescriptor member)
    {
        // Without a type check result there are no generic definitions, so the member is returned
        // unchanged.
        return _typeCheckResult == null
            ? member
            : GenericTypeSpecializer.SpecializeMember(
                receiverType,
                member,
                _typeCheckResult.GenericTypeDefinitions);
    }

    internal TypeSymbol SubstituteUserDefinedMemberType(
        TypeSymbol receiverType,
        TypeSymbol memberType)
    {
        if (_typeCheckResult == null)
            return memberType;

        // The substitution map comes from the receiver's type arguments; an empty map leaves
        // memberType unchanged.
        var substitutions = GenericTypeSpecializer.CreateSubstitutions(
            receiverType,
            _typeCheckResult.GenericTypeDefinitions);
        return substitutions.Count == 0
            ? memberType
            : GenericTypeSpecializer.SubstituteType(memberType, substitutions);
    }

    /// <summary>
    /// Only registry classes that are not built-in names, enums, interfaces or modules get the
    /// synthesized parameterless constructor.
    /// </summary>
    private bool IsUserConstructibleClass(string typeName)
    {
        return _typeCheckResult?.ClassRegistry.ContainsKey(typeName) == true &&
               TypeSymbol.FromBuiltInName(typeName) == null &&
               !_typeCheckResult.EnumNames.Contains(typeName) &&
               !_typeCheckResult.InterfaceNames.Contains(typeName) &&
               !_typeCheckResult.ModuleNames.Contains(typeName);
    }
}
