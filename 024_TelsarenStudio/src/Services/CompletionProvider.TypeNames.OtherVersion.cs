/*
 * Turns type names written in source text into TypeSymbol values for completion, and answers
 * follow-up questions built on that lookup: which handler's event source a method belongs to,
 * which names are enum-like and what their members are, whether an identifier is a value, and
 * which constructor signatures to offer. ResolveTypeName is the hub. The other resolvers call it,
 * and it calls back into them, so nested, aliased, parameterized and catalog-derived names resolve
 * recursively. All lookups read the shared _typeCheckResult, which may be null and then disables
 * user-type lookups, and _builtInApiCatalog. A failed lookup is reported as TypeSymbol.Unknown,
 * while some helpers return null to mean "not this form, keep trying".
 */
using Avalonia.Input;
using Telsaren.Compiler;
using Avalonia;

namespace Telsaren.Studio.Services;

/// <summary>
/// Context-aware code completion provider.
/// </summary>
public partial class CompletionProvider
{
    /// <summary>
    /// Tries the recorded handler source for the containing type and current method first, matching
    /// names case-insensitively, and returns it only if its type name resolves. Otherwise it falls
    /// back to the "component_Event" naming convention: the text before the last underscore must be
    /// a property of the containing class whose type is a Control subtype. For example,
    /// "okButton_Click" looks up property "okButton".
    /// </summary>
    private TypeSymbol? ResolveEventSourceType(CompletionContext context)
    {
        if (string.IsNullOrWhiteSpace(context.CurrentMethodName) || _typeCheckResult == null)
            return null;

        var exactSource = _typeCheckResult.EventHandlerSources.FirstOrDefault(source =>
            source.OwnerTypeName.Equals(context.ContainingTypeName, StringComparison.OrdinalIgnoreCase) &&
            source.MethodName.Equals(context.CurrentMethodName, StringComparison.OrdinalIgnoreCase));
        if (exactSource != null)
        {
            var resolved = ResolveTypeName(exactSource.EventSourceTypeName);
            if (resolved != null && resolved != TypeSymbol.Unknown)
                return resolved;
        }

        var lastUnderscore = context.CurrentMethodName.LastIndexOf('_');
        // Rejects names with no underscore, a leading underscore ("_Click", index 0) or a trailing
        // underscore ("Button_"), since each would leave an empty component or event part.
        if (lastUnderscore <= 0 || lastUnderscore >= context.CurrentMethodName.Length - 1)
            return null;

        // Everything before the last underscore is kept, so "my_button_Click" yields the component
        // name "my_button".
        var componentName = context.CurrentMethodName[..lastUnderscore];
        if (!_typeCheckResult.ClassProperties.TryGetValue(context.ContainingTypeName, out var classProperties))
            return null;

        if (!classProperties.TryGetValue(componentName, out var componentType) || !componentType.IsSubtypeOf(TypeSymbol.Control))
            return null;

        return componentType;
    }

    /// <summary>
    /// The lookup order sets precedence. Parameterized "(Of ...)" forms come first, then types
    /// nested in the current class context, then module-qualified and imported names, then built-in
    /// and catalog types, then user classes, and dotted alias forms last because that step recurses
    /// on the receiver part. Unknown means nothing matched.
    /// </summary>
    private TypeSymbol? ResolveTypeName(string name, string? containingTypeName = null, TypeNameScope? scope = null)
    {
        var parameterized = TryResolveParameterizedTypeName(name, containingTypeName, scope);
        if (parameterized != null)
            return parameterized;

        if (TryResolveNestedTypeNameInContext(name, containingTypeName, scope, out var nestedType))
            return nestedType;

        if (scope is not null)
        {
            foreach (var moduleContext in scope.ModuleContexts)
            {
                // Each module context is tried as a prefix in scope order, e.g. "Geometry" + "." +
                // "Point", and the first registered hit wins.
                if (_typeCheckResult?.ClassRegistry.TryGetValue(moduleContext + "." + name, out var moduleMemberType) == true)
                    return moduleMemberType;
            }

            var importedLookup = ResolveImportedTypeName(name, scope, out var importedType);
            if (importedLookup == ImportedNameLookup.Resolved)
                return importedType;
            // An ambiguous import stops the search with Unknown, so a later global or built-in
            // lookup cannot silently choose one of the clashing types.
            if (importedLookup == ImportedNameLookup.Ambiguous)
                return TypeSymbol.Unknown;
        }

        var builtInType = TypeSymbol.FromBuiltInName(name);
        // FromBuiltInName may recognise a name that the catalog lacks; such a type is accepted
        // here only if the catalog contains it.
        if (builtInType != null && _builtInApiCatalog.ContainsType(builtInType.Name))
            return builtInType;

        if (_builtInApiCatalog.HasType(name))
            return ResolveCatalogType(name);

        if (_typeCheckResult?.ClassRegistry.TryGetValue(name, out var userType) == true)
            return userType;

        // Tried last because it re-enters ResolveTypeName for the receiver part and is only needed
        // for dotted names that nothing above matched.
        if (TryResolveQualifiedTypeNameFromAlias(name, out var aliasedUserType, scope))
            return aliasedUserType;

        return TypeSymbol.Unknown;
    }

    /// <summary>
    /// Handles only undotted names. With a scope, it tries "ClassContext.Name" for each class
    /// context in order, then inherited nested types of the first context, and returns without any
    /// further fallback. Without a scope, it tries the containing type as written, then its
    /// canonical name, then its ancestors, and finally a registry-wide search by short name.
    /// </summary>
    private bool TryResolveNestedTypeNameInContext(
        string name,
        string? containingTypeName,
        TypeNameScope? scope,
        out TypeSymbol type)
    {
        type = TypeSymbol.Unknown;
        // With no scope and no containing type there is no context to nest under, so the name is
        // left to the other strategies.
        if (_typeCheckResult == null || name.Contains('.') || (scope == null && string.IsNullOrWhiteSpace(containingTypeName)))
            return false;

        if (scope != null)
        {
            foreach (var classContext in scope.ClassContexts)
            {
                if (_typeCheckResult.ClassRegistry.TryGetValue($"{classContext}.{name}", out var nestedType))
                {
                    type = nestedType;
                    return true;
                }
            }

            // Inherited nested types are searched only from the innermost (first) class context;
            // an empty context list yields false.
            return scope.ClassContexts.Count > 0 &&
                TryResolveInheritedNestedType(scope.ClassContexts[0], name, out type);
        }

        if (!string.IsNullOrWhiteSpace(containingTypeName))
        {
            var qualifiedName = $"{containingTypeName}.{name}";
            if (_typeCheckResult.ClassRegistry.TryGetValue(qualifiedName, out var directNestedType))
            {
                type = directNestedType;
                return true;
            }

            // Resolves the containing type without a scope so that a short or differently cased
            // name maps to the registry's canonical name before the retry.
            var containingType = ResolveTypeName(containingTypeName);
            if (containingType != null && containingType != TypeSymbol.Unknown)
            {
                var canonicalQualifiedName = $"{containingType.Name}.{name}";
                if (_typeCheckResult.ClassRegistry.TryGetValue(canonicalQualifiedName, out var canonicalNestedType))
                {
                    type = canonicalNestedType;
                    return true;
                }

                if (TryResolveInheritedNestedType(containingType.Name, name, out type))
                    return true;
            }
        }

        // Collects every registered class whose short name equals containingTypeName and which has
        // a nested type called name. The first DistinctBy collapses registry keys that point to
        // the same type. Example: if "A.Outer.Node" and "B.Outer.Node" both exist, two candidates
        // remain and the lookup fails as ambiguous rather than picking one.
        var candidates = _typeCheckResult.ClassRegistry.Values
            .DistinctBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Where(candidate => string.Equals(GetShortTypeName(candidate.Name), containingTypeName, StringComparison.OrdinalIgnoreCase))
            .Select(candidateContainingType => _typeCheckResult.ClassRegistry.TryGetValue(
                $"{candidateContainingType.Name}.{name}",
                out var candidateNestedType)
                ? candidateNestedType
                : null)
            .Where(candidate => candidate != null)
            .Select(candidate => candidate!)
            .DistinctBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (candidates.Count != 1)
            return false;
        type = candidates[0];
        return true;
    }

    /// <summary>
    /// Walks the parent chain of the class and returns the nearest ancestor's nested type
    /// "Parent.Name". The walk stops at Object or when a parent name repeats, which ends cyclic
    /// chains. Callers have already checked that _typeCheckResult is non-null.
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
            if (parent == TypeSymbol.Object || !visited.Add(parent.Name))
                break;

            if (_typeCheckResult.ClassRegistry.TryGetValue($"{parent.Name}.{name}", out var nestedType))
            {
                type = nestedType;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// "Outer.Inner.Node" gives "Node"; a name without a dot is returned unchanged.
    /// </summary>
    private static string GetShortTypeName(string typeName)
    {
        var dotIndex = typeName.LastIndexOf('.');
        return dotIndex < 0 ? typeName : typeName[(dotIndex + 1)..];
    }

    /// <summary>
    /// Builds a fresh TypeSymbol for a catalog type, with its parent taken from the catalog base
    /// name. A blank base, or a base equal to the type itself, falls back to Object, which avoids
    /// endless self-recursion. A base that does not resolve also becomes Object.
    /// </summary>
    private TypeSymbol ResolveCatalogType(string name)
    {
        var baseName = _builtInApiCatalog.GetTypeBaseName(name);
        if (string.IsNullOrWhiteSpace(baseName) || string.Equals(baseName, name, StringComparison.OrdinalIgnoreCase))
            return new TypeSymbol(name, TypeSymbol.Object);

        var resolvedBase = ResolveTypeName(baseName);
        return new TypeSymbol(name, resolvedBase == null || resolvedBase == TypeSymbol.Unknown ? TypeSymbol.Object : resolvedBase);
    }

    /// <summary>
    /// Splits at the last dot, e.g. "Shapes.Alias.Node" gives receiver "Shapes.Alias" and member
    /// "Node". It resolves the receiver recursively with the same scope and then looks up
    /// "CanonicalReceiver.Node" in the registry. Names with a leading or trailing dot, or no dot at
    /// all, are rejected.
    /// </summary>
    private bool TryResolveQualifiedTypeNameFromAlias(string name, out TypeSymbol type, TypeNameScope? scope = null)
    {
        type = TypeSymbol.Unknown;
        if (_typeCheckResult == null)
            return false;

        var memberStart = name.LastIndexOf('.');
        if (memberStart <= 0 || memberStart >= name.Length - 1)
            return false;

        var receiverExpression = name[..memberStart];
        var memberName = name[(memberStart + 1)..];
        var receiverType = ResolveTypeName(receiverExpression, null, scope);
        if (receiverType == null || receiverType == TypeSymbol.Unknown)
            return false;

        var qualifiedName = $"{receiverType.Name}.{memberName}";
        if (!_typeCheckResult.ClassRegistry.TryGetValue(qualifiedName, out var aliasedType))
            return false;

        type = aliasedType;
        return true;
    }

    /// <summary>
    /// Parses "Name(Of A, B)" forms. For "Dictionary(Of String, List(Of Integer))", the first "(Of
    /// " fixes the outer definition "Dictionary", the +4 skips "(Of ", ^1 drops the closing
    /// parenthesis, and the top-level split gives two arguments. Built-in generics keep unresolved
    /// arguments as Unknown inside the constructed type. User generics need a registered definition
    /// with matching arity.
    /// </summary>
    private TypeSymbol? TryResolveParameterizedTypeName(
        string name,
        string? containingTypeName = null,
        TypeNameScope? scope = null)
    {
        var text = name.Trim();
        var argumentListStart = text.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        // Null rather than Unknown tells ResolveTypeName that this is not a parameterized form and
        // that the other strategies should run.
        if (argumentListStart < 0 || !text.EndsWith(')'))
            return null;

        var definitionName = text[..argumentListStart];
        var argumentText = text[(argumentListStart + 4)..^1];
        var argumentNames = SplitTopLevelTypeArguments(argumentText);
        // The built-in forms match only with the expected argument count; for example, "Array"
        // with two arguments falls through to the user-generic path below.
        if (string.Equals(definitionName, "Array", StringComparison.OrdinalIgnoreCase) && argumentNames.Count == 1)
        {
            return TypeSymbol.ArrayOf(
                ResolveTypeName(argumentNames[0], containingTypeName, scope) ?? TypeSymbol.Unknown);
        }

        if (string.Equals(definitionName, "Dictionary", StringComparison.OrdinalIgnoreCase) && argumentNames.Count == 2)
        {
            var keyType = ResolveTypeName(argumentNames[0], containingTypeName, scope) ?? TypeSymbol.Unknown;
            var valueType = ResolveTypeName(argumentNames[1], containingTypeName, scope) ?? TypeSymbol.Unknown;
            return TypeSymbol.DictionaryOf(keyType, valueType);
        }

        if (string.Equals(definitionName, "HashSet", StringComparison.OrdinalIgnoreCase) && argumentNames.Count == 1)
        {
            return TypeSymbol.HashSetOf(
                ResolveTypeName(argumentNames[0], containingTypeName, scope) ?? TypeSymbol.Unknown);
        }

        if (string.Equals(definitionName, "Task", StringComparison.OrdinalIgnoreCase) && argumentNames.Count == 1)
        {
            return TypeSymbol.TaskOf(
                ResolveTypeName(argumentNames[0], containingTypeName, scope) ?? TypeSymbol.Unknown);
        }

        if (string.Equals(definitionName, "KeyValuePair", StringComparison.OrdinalIgnoreCase) && argumentNames.Count == 2)
        {
            var keyType = ResolveTypeName(argumentNames[0], containingTypeName, scope) ?? TypeSymbol.Unknown;
            var valueType = ResolveTypeName(argumentNames[1], containingTypeName, scope) ?? TypeSymbol.Unknown;
            return TypeSymbol.KeyValuePairOf(keyType, valueType);
        }

        var definitionType = ResolveTypeName(definitionName, containingTypeName, scope);
        // An unresolvable definition, or no type-check results, returns null so that
        // ResolveTypeName keeps trying its other strategies.
        if (definitionType == null || definitionType == TypeSymbol.Unknown || _typeCheckResult == null)
            return null;
        if (!_typeCheckResult.GenericTypeDefinitions.TryGetValue(
                definitionType.Name, out var definition) ||
            definition.Parameters.Count != argumentNames.Count)
        {
            return null;
        }

        var arguments = argumentNames
            .Select(argument => ResolveTypeName(argument, containingTypeName, scope) ?? TypeSymbol.Unknown)
            .ToList();
        // Unlike the null returns above, Unknown is non-null, so ResolveTypeName returns it
        // directly and stops searching.
        if (arguments.Any(argument => argument == TypeSymbol.Unknown))
            return TypeSymbol.Unknown;
        // Maps each type parameter name to its argument, case-insensitively. For Box(Of T) with
        // argument Integer this gives {T: Integer}, and a parent "Base(Of T)" is specialized to
        // use Integer.
        var substitutions = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < definition.Parameters.Count; index++)
            substitutions[definition.Parameters[index].Name] = arguments[index];
        var specializedParent = definitionType.Parent == null
            ? null
            : GenericTypeSpecializer.SubstituteType(definitionType.Parent, substitutions);
        return TypeSymbol.Construct(definitionType, arguments, specializedParent);
    }

    /// <summary>
    /// canonicalTypeName is always assigned: to the resolved canonical name when resolution
    /// succeeds, otherwise to the trimmed input. The enum check therefore still runs on names that
    /// do not resolve as types.
    /// </summary>
    private bool TryResolveEnumLiteralTypeName(string typeName, string? containingTypeName, out string canonicalTypeName)
    {
        canonicalTypeName = "";
        var qualifiedTypeName = typeName.Trim();
        if (string.IsNullOrWhiteSpace(qualifiedTypeName))
            return false;

        var resolved = ResolveTypeName(qualifiedTypeName, containingTypeName);
        if (resolved != null && resolved != TypeSymbol.Unknown)
        {
            canonicalTypeName = resolved.Name;
            return IsEnumLikeTypeName(canonicalTypeName);
        }

        canonicalTypeName = qualifiedTypeName;
        return IsEnumLikeTypeName(canonicalTypeName);
    }

    /// <summary>
    /// Three sources count as enum-like: user enums, catalog types that have registered enum
    /// members, and catalog types exposing shared properties of their own type.
    /// </summary>
    private bool IsEnumLikeTypeName(string typeName)
    {
        if (_typeCheckResult?.EnumNames.Contains(typeName) == true)
            return true;

        if (_builtInApiCatalog.ContainsType(typeName) &&
            BuiltInEnumRegistry.TryGetMembers(typeName, out _))
        {
            return true;
        }

        return GetBuiltInEnumLikeMembers(typeName).Count > 0;
    }

    /// <summary>
    /// Sources are tried in this precedence. A catalog type found in the enum registry decides the
    /// result alone, even if it has no members. User enums list the keys of their class properties.
    /// The shared-property pattern is the last resort.
    /// </summary>
    private bool TryGetEnumMemberNames(string typeName, out IReadOnlyList<string> memberNames)
    {
        if (_builtInApiCatalog.ContainsType(typeName) &&
            BuiltInEnumRegistry.TryGetMembers(typeName, out var catalogMembers))
        {
            memberNames = catalogMembers
                .Select(m => m.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return memberNames.Count > 0;
        }

        if (_typeCheckResult?.EnumNames.Contains(typeName) == true &&
            _typeCheckResult.ClassProperties.TryGetValue(typeName, out var properties))
        {
            memberNames = properties.Keys.ToList();
            return memberNames.Count > 0;
        }

        memberNames = GetBuiltInEnumLikeMembers(typeName);
        return memberNames.Count > 0;
    }

    /// <summary>
    /// For a catalog type "Color" with a shared property "Red" of type "Color", this yields "Red";
    /// instance properties and properties of other types are ignored.
    /// </summary>
    private IReadOnlyList<string> GetBuiltInEnumLikeMembers(string typeName)
    {
        return _builtInApiCatalog
            .GetMembers(typeName)
            .Where(member =>
                member.Kind == MemberDescriptorKind.Property &&
                member.IsShared &&
                string.Equals(member.Type.Name, typeName, StringComparison.OrdinalIgnoreCase))
            .Select(member => member.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The text is trimmed and resolved with no containing type, so only names visible from the
    /// given scope or globally count.
    /// </summary>
    internal bool IsTypeName(string text, TypeNameScope? scope = null)
    {
        var trimmed = text.Trim();

        var resolved = ResolveTypeName(trimmed, null, scope);
        return resolved != null && resolved != TypeSymbol.Unknown;
    }

    /// <summary>
    /// Checks in order: the text must be a plain identifier, so dotted text is never a value. Then
    /// it checks method parameters, locals declared before the cursor, and user class properties
    /// along the inheritance chain. After that it checks non-shared catalog properties along the
    /// chain, and finally imported module members. All comparisons ignore case.
    /// </summary>
    private bool IsValueIdentifier(string text, CompletionContext context)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Any(ch => !IsIdentifierChar(ch)))
            return false;

        // Local method parameters
        if (context.MethodParameters.Any(p =>
            string.Equals(p.name, trimmed, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Local variables from the statement scanner
        var locals = ScanLocalVariables(context.MethodBodyText, context.CursorOffset);
        if (locals.Any(l => string.Equals(l.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Walk the class chain for instance properties
        if (string.IsNullOrEmpty(context.ContainingTypeName) || _typeCheckResult == null)
            return false;

        var classType = ResolveTypeName(context.ContainingTypeName);
        while (classType != null && classType != TypeSymbol.Unknown)
        {
            if (_typeCheckResult.ClassProperties.TryGetValue(classType.Name, out var props) &&
                props.ContainsKey(trimmed))
            {
                return true;
            }
            classType = classType.Parent;
        }
        // Restarts from the containing type for a second walk over the catalog. Only non-shared
        // properties count, because shared ones are reached through the type rather than as bare
        // instance names.
        classType = ResolveTypeName(context.ContainingTypeName);
        while (classType != null && classType != TypeSymbol.Unknown)
        {
            if (_builtInApiCatalog.GetMemberOverloads(classType.Name, trimmed)
                .Any(member => member.Kind == MemberDescriptorKind.Property && !member.IsShared))
            {
                return true;
            }

            classType = classType.Parent;
        }

        // A name that resolves to a type is not a value; otherwise only an
        // imported module member counts as a value binding.
        var bodyScope = GetBodyScope(context, context.CursorOffset);
        // This resolves in the body scope at the cursor, so a name that is also an imported type
        // is treated as a type and not as a value.
        var importedType = ResolveTypeName(trimmed, context.ContainingTypeName, bodyScope);
        if (importedType != null && importedType != TypeSymbol.Unknown)
            return false;
        return ResolveImportedModuleMember(
                trimmed,
                bodyScope,
                context,
                out _) == ImportedMemberLookup.Resolved;
    }

    /// <summary>
    /// Membership is tested by the type's Name only, against module names recorded by the type
    /// checker.
    /// </summary>
    private bool IsModuleType(TypeSymbol type)
    {
        return _typeCheckResult?.ModuleNames.Contains(type.Name) == true;
    }

    /// <summary>
    /// The text is trimmed and compared case-insensitively, and IsAssignableTo lets subclasses of
    /// Application qualify as well.
    /// </summary>
    private static bool IsAppSingletonTypeAccess(string exprText, TypeSymbol receiverType)
    {
        // `App` is the Application singleton at runtime, so
        // `App.CodeHandles...` must surface handles as if on `Application`.
        return string.Equals(exprText.Trim(), "App", StringComparison.OrdinalIgnoreCase)
            && receiverType.IsAssignableTo(TypeSymbol.Application);
    }

    /// <summary>
    /// Resolves constructor signatures for a class: user-defined constructors first,
    /// then built-in catalog constructors, then a synthetic empty constructor.
    /// </summary>
    internal List<MemberDescriptor> FindConstructorSignatures(string typeName, out string canonicalTypeName,
        CompletionProvider.CompletionContext? context = null)
    {
        canonicalTypeName = typeName;
        var results = new List<MemberDescriptor>();

        // The body scope is used only when a context is given. If resolution fails,
        // canonicalTypeName keeps the text as written and is still used for every lookup below.
        var resolvedType = ResolveTypeName(
            typeName,
            scope: context == null ? null : GetBodyScope(context, context.CursorOffset));
        if (resolvedType is not null && resolvedType != TypeSymbol.Unknown)
            canonicalTypeName = resolvedType.Name;

        // 1. User-defined type constructors (overloads sharing name "Constructor" come back together).
        if (_typeCheckResult?.ClassMethodSignatures.TryGetValue(canonicalTypeName, out var methodSignatures) == true &&
            methodSignatures.TryGetValue("Constructor", out var constructors))
        {
            // Without a context, no accessibility filtering happens and every declared constructor
            // is offered.
            var accessibleConstructors = context == null
                ? constructors
                : FilterAccessibleOverloads(canonicalTypeName, constructors, context);
            // Constructors exist but none is accessible: offer none rather than a synthetic default.
            if (context != null && accessibleConstructors.Count == 0)
                return results;
            // Each constructor is passed with the resolved, possibly constructed, type to
            // SpecializeUserDefinedMember. Unresolved types keep the declared signatures.
            var specializedConstructors = resolvedType is not null && resolvedType != TypeSymbol.Unknown
                ? accessibleConstructors
                    .Select(constructor => SpecializeUserDefinedMember(resolvedType, constructor))
                    .ToList()
                : accessibleConstructors.ToList();
            results.AddRange(AttachMemberDescriptions(canonicalTypeName, specializedConstructors));
        }

        // 2. Built-in constructors when the type defines none of its own.
        if (results.Count == 0)
        {
            // The catalog is consulted only when no user constructors were added, so user
            // definitions shadow catalog ones of the same type name.
            var builtInResults = _builtInApiCatalog.GetMemberOverloads(canonicalTypeName, "Constructor");
            results.AddRange(builtInResults);
        }

        // Fall back to a synthetic empty constructor for user-constructible classes that
        // define no explicit one.
        if (results.Count == 0 && IsUserConstructibleClass(canonicalTypeName))
        {
            results.Add(new MemberDescriptor
            {
                Name = "Constructor",
                Kind = MemberDescriptorKind.Constructor,
                Type = TypeSymbol.Void,
                Parameters = Array.Empty<ParameterDescriptor>(),
                Description = GetDescription(canonicalTypeName, "Constructor"),
            });
        }

        return results;
    }

    /// <summary>
    /// Lazily yields each member. A member that already has a description, or for which no
    /// description is found, is returned as is; otherwise a copy carrying the found description is
    /// returned. Lookups run only when the caller enumerates.
    /// </summary>
    private IEnumerable<MemberDescriptor> AttachMemberDescriptions(
        string typeName,
        IEnumerable<MemberDescriptor> members)
    {
        foreach (var member in members)
        {
            var description = GetDescription(typeName, member.Name, member);
            if (string.IsNullOrWhiteSpace(description) || !string.IsNullOrWhiteSpace(member.Description))
            {
                yield return member;
            }
            else
            {
                yield return CloneWithDescription(member, description);
            }
        }
    }

    /// <summary>
    /// Builds a new descriptor with the listed properties copied and Description replaced, leaving
    /// the original instance unchanged.
    /// </summary>
    private static MemberDescriptor CloneWithDescription(MemberDescriptor member, string? description)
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
            Deprecation = member.Deprecation,
        };
    }

    /// <summary>
    /// A null from SubstituteGenericMemberType means there is nothing to substitute, and the
    /// original descriptor is returned. Otherwise a new descriptor is built with Type replaced and
    /// the listed properties copied.
    /// </summary>
    internal static MemberDescriptor SubstituteMemberType(TypeSymbol receiverType, MemberDescriptor member)
    {
        var substitutedType = TypeSymbol.SubstituteGenericMemberType(receiverType, member.Type, member.Name);
        if (substitutedType is null)
            return member;
        return new MemberDescriptor
        {
            Name = member.Name,
            Kind = member.Kind,
            Type = substitutedType,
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
            Deprecation = member.Deprecation,
        };
    }

    /// <summary>
    /// Without type-check results there are no generic definitions to specialize against, so the
    /// member is returned unchanged.
    /// </summary>
    internal MemberDescriptor SpecializeUserDefinedMember(TypeSymbol receiverType, MemberDescriptor member)
    {
        return _typeCheckResult is null
            ? member
            : GenericTypeSpecializer.SpecializeMember(
                receiverType,
                member,
                _typeCheckResult.GenericTypeDefinitions);
    }

    /// <summary>
    /// Builds the parameter-to-argument map from the receiver; an empty map, e.g. for a non-generic
    /// receiver, returns memberType untouched.
    /// </summary>
    internal TypeSymbol SubstituteUserDefinedMemberType(TypeSymbol receiverType, TypeSymbol memberType)
    {
        if (_typeCheckResult is null)
            return memberType;
        var substitutions = GenericTypeSpecializer.CreateSubstitutions(
            receiverType,
            _typeCheckResult.GenericTypeDefinitions);
        return substitutions.Count == 0
            ? memberType
            : GenericTypeSpecializer.SubstituteType(memberType, substitutions);
    }

    /// <summary>
    /// Only registered user classes qualify. Built-in names, enums, interfaces and modules are
    /// excluded, so none of them receives the synthetic empty constructor.
    /// </summary>
    private bool IsUserConstructibleClass(string typeName)
    {
        return _typeCheckResult?.ClassRegistry.ContainsKey(typeName) == true &&
               TypeSymbol.FromBuiltInName(typeName) == null &&
               _typeCheckResult.EnumNames.Contains(typeName) == false &&
               _typeCheckResult.InterfaceNames.Contains(typeName) == false &&
               _typeCheckResult.ModuleNames.Contains(typeName) == false;
    }
}
