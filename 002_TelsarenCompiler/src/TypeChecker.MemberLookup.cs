/*
 * Resolves members on types during type checking and records what it finds for later stages.
 * Property and method lookups walk a type's Parent chain, trying each level's full name and then
 * the segment after its last dot. When the chain yields nothing, they fall back to the constraint
 * types of active generic type parameters, and every hit is specialized to the receiver through
 * GenericTypeSpecializer. Implicit lookups for bare names inside a class or module then filter by
 * accessibility and by the shared or instance context, optionally reporting TYP000 errors. The
 * remaining helpers fill expression-keyed side tables: property access info, runtime checks for
 * erased generic results, and field slots for self receivers, which are computed lazily and
 * inherit parent slots before appending the class's own auto-properties.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// The first level of the Parent chain that declares the property wins, so a derived
    /// declaration hides a base one. Constraint types are consulted only when no level in the chain
    /// matches, and the first constraint that yields a property is returned.
    /// </summary>
    private PropertyLookupResult? LookupPropertyDescriptor(TypeSymbol objectType, string propertyName)
    {
        for (var current = objectType; current != null; current = current.Parent)
        {
            if (_classPropertyDescriptors.TryGetValue(current.Name, out var props) &&
                props.TryGetValue(propertyName, out var p))
            {
                // The descriptor is specialized against the chain level where it was found, not
                // against the original objectType.
                return new PropertyLookupResult(current.Name, SpecializeClassMemberDescriptor(current, p));
            }

            // Also try with just the last segment for namespace-qualified type names
            var lastDot = current.Name.LastIndexOf('.');
            // Example: at level "Shapes.Circle" the table is also tried under "Circle", before
            // moving on to the parent.
            if (lastDot >= 0)
            {
                var shortName = current.Name.Substring(lastDot + 1);
                if (_classPropertyDescriptors.TryGetValue(shortName, out var sProps) &&
                    sProps.TryGetValue(propertyName, out var sp))
                {
                    // The reported declaring name is the short key it was registered under, while
                    // specialization still uses the full type.
                    return new PropertyLookupResult(shortName, SpecializeClassMemberDescriptor(current, sp));
                }
            }
        }

        foreach (var constraintType in GetActiveGenericTypeParameterConstraintTypes(objectType))
        {
            // Recursing through LookupPropertyDescriptor repeats the chain walk for the constraint
            // type and for its own constraints.
            if (LookupPropertyDescriptor(constraintType, propertyName) is { } constraintProperty)
                return constraintProperty;
        }

        return null;
    }

    /// <summary>
    /// Same walk as LookupPropertyDescriptor, but a property only counts when its IsShared flag
    /// equals isTypeAccess: access through a type name needs a shared property, and access through
    /// an instance needs a non-shared one. A level whose property has the wrong kind does not stop
    /// the search; the short name and then the parent are still tried.
    /// </summary>
    private PropertyLookupResult? LookupPropertyDescriptorForReceiver(TypeSymbol objectType, string propertyName, bool isTypeAccess)
    {
        for (var current = objectType; current != null; current = current.Parent)
        {
            if (_classPropertyDescriptors.TryGetValue(current.Name, out var props) &&
                props.TryGetValue(propertyName, out var p) &&
                p.IsShared == isTypeAccess)
            {
                return new PropertyLookupResult(current.Name, SpecializeClassMemberDescriptor(current, p));
            }

            var lastDot = current.Name.LastIndexOf('.');
            if (lastDot >= 0)
            {
                var shortName = current.Name.Substring(lastDot + 1);
                if (_classPropertyDescriptors.TryGetValue(shortName, out var sProps) &&
                    sProps.TryGetValue(propertyName, out var sp) &&
                    sp.IsShared == isTypeAccess)
                {
                    return new PropertyLookupResult(shortName, SpecializeClassMemberDescriptor(current, sp));
                }
            }
        }

        foreach (var constraintType in GetActiveGenericTypeParameterConstraintTypes(objectType))
        {
            if (LookupPropertyDescriptorForReceiver(constraintType, propertyName, isTypeAccess) is { } constraintProperty)
                return constraintProperty;
        }

        return null;
    }

    /// <summary>
    /// Unlike property lookup, overloads are not merged across the chain: the first level with any
    /// overload of this name supplies all of them, and base-class overloads of the same name are
    /// not added.
    /// </summary>
    private MethodLookupResult? LookupMethodOverloads(TypeSymbol objectType, string methodName)
    {
        for (var current = objectType; current != null; current = current.Parent)
        {
            if (LookupDeclaredMethodOverloads(current, methodName) is { } declaredOverloads)
                return declaredOverloads;
        }

        // Overloads from all constraint types are pooled, and the pool is deduplicated so a method
        // reachable through several constraints appears once. It is reported under objectType's
        // own name.
        var constraintOverloads = new List<MemberDescriptor>();
        foreach (var constraintType in GetActiveGenericTypeParameterConstraintTypes(objectType))
        {
            if (LookupMethodOverloads(constraintType, methodName) is { } constraintMethod)
                constraintOverloads.AddRange(constraintMethod.Overloads);
        }

        return constraintOverloads.Count == 0
            ? null
            : new MethodLookupResult(objectType.Name, DeduplicateCallableSignatures(constraintOverloads));
    }

    /// <summary>
    /// Looks at exactly one type, trying the full name before the short name, and specializes each
    /// overload for that type.
    /// </summary>
    private MethodLookupResult? LookupDeclaredMethodOverloads(TypeSymbol type, string methodName)
    {
        if (_classMethodSignatures.TryGetValue(type.Name, out var methods) &&
            methods.TryGetValue(methodName, out var overloads))
        {
            return new MethodLookupResult(
                type.Name,
                overloads
                    .Select(overload => SpecializeClassMemberDescriptor(type, overload))
                    .ToList());
        }

        var lastDot = type.Name.LastIndexOf('.');
        if (lastDot >= 0 &&
            _classMethodSignatures.TryGetValue(type.Name[(lastDot + 1)..], out var shortMethods) &&
            shortMethods.TryGetValue(methodName, out var shortOverloads))
        {
            return new MethodLookupResult(
                type.Name[(lastDot + 1)..],
                shortOverloads
                    .Select(overload => SpecializeClassMemberDescriptor(type, overload))
                    .ToList());
        }

        return null;
    }

    /// <summary>
    /// The shared/instance filter is applied per level. If every overload at a level is of the
    /// wrong kind, the walk continues. Example: an instance Foo on a derived type and a shared Foo
    /// on its base; a call through the type name skips the derived level and returns the base's
    /// shared overloads.
    /// </summary>
    private MethodLookupResult? LookupMethodOverloadsForReceiver(TypeSymbol objectType, string methodName, bool isTypeAccess)
    {
        for (var current = objectType; current != null; current = current.Parent)
        {
            if (_classMethodSignatures.TryGetValue(current.Name, out var methods) &&
                methods.TryGetValue(methodName, out var overloads))
            {
                var filteredOverloads = overloads
                    .Where(o => o.IsShared == isTypeAccess)
                    .ToList();
                if (filteredOverloads.Count > 0)
                    return new MethodLookupResult(
                        current.Name,
                        filteredOverloads
                            .Select(overload => SpecializeClassMemberDescriptor(current, overload))
                            .ToList());
            }

            var lastDot = current.Name.LastIndexOf('.');
            if (lastDot >= 0)
            {
                var shortName = current.Name.Substring(lastDot + 1);
                if (_classMethodSignatures.TryGetValue(shortName, out var shortMethods) &&
                    shortMethods.TryGetValue(methodName, out var shortOverloads))
                {
                    var filteredOverloads = shortOverloads
                        .Where(o => o.IsShared == isTypeAccess)
                        .ToList();
                    if (filteredOverloads.Count > 0)
                        return new MethodLookupResult(
                            shortName,
                            filteredOverloads
                                .Select(overload => SpecializeClassMemberDescriptor(current, overload))
                                .ToList());
                }
            }
        }

        var constraintOverloads = new List<MemberDescriptor>();
        foreach (var constraintType in GetActiveGenericTypeParameterConstraintTypes(objectType))
        {
            if (LookupMethodOverloadsForReceiver(constraintType, methodName, isTypeAccess) is { } constraintMethod)
                constraintOverloads.AddRange(constraintMethod.Overloads);
        }

        return constraintOverloads.Count == 0
            ? null
            : new MethodLookupResult(objectType.Name, DeduplicateCallableSignatures(constraintOverloads));
    }

    /// <summary>
    /// Keeps the first overload for each key built by BuildExactMethodName, compared
    /// case-insensitively, so earlier constraint types take priority over later ones.
    /// </summary>
    private static IReadOnlyList<MemberDescriptor> DeduplicateCallableSignatures(IEnumerable<MemberDescriptor> overloads)
    {
        var unique = new List<MemberDescriptor>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var overload in overloads)
        {
            if (seen.Add(BuildExactMethodName(overload, false)))
                unique.Add(overload);
        }

        return unique;
    }

    /// <summary>
    /// Passes the generic definitions table and the IsActiveGenericTypeParameter predicate so that
    /// specialization can tell which parameters are currently active.
    /// </summary>
    private MemberDescriptor SpecializeClassMemberDescriptor(TypeSymbol receiverType, MemberDescriptor descriptor)
    {
        return GenericTypeSpecializer.SpecializeMember(
            receiverType,
            descriptor,
            _genericTypeDefinitions,
            IsActiveGenericTypeParameter);
    }
    /// <summary>
    /// Builds the parameter-to-type map for receiverType, passing the optional excluded parameter
    /// names through unchanged.
    /// </summary>
    private Dictionary<string, TypeSymbol> CreateClassTypeSubstitutions(
        TypeSymbol receiverType,
        IReadOnlySet<string>? excludedParameterNames = null)
    {
        return GenericTypeSpecializer.CreateSubstitutions(
            receiverType,
            _genericTypeDefinitions,
            excludedParameterNames,
            IsActiveGenericTypeParameter);
    }

    /// <summary>
    /// Accessibility is judged against the declaring name stored in the lookup, which may be the
    /// short name.
    /// </summary>
    private List<MemberDescriptor> GetAccessibleOverloads(MethodLookupResult methodLookup)
    {
        return methodLookup.Overloads
            .Where(o => CanAccessMember(methodLookup.DeclaringTypeName, o.Access))
            .ToList();
    }

    /// <summary>
    /// Only instance methods from the built-in catalog are considered, and the first chain level
    /// with any of them wins. Names are used as they stand, with no short-name fallback.
    /// </summary>
    private MethodLookupResult? LookupImplicitBuiltInMethod(TypeSymbol type, string name)
    {
        for (var current = type; current != null; current = current.Parent)
        {
            var builtInOverloads = _builtInApiCatalog.GetMemberOverloads(current.Name, name)
                .Where(member => member.Kind == MemberDescriptorKind.Method && !member.IsShared)
                .ToArray();

            if (builtInOverloads.Length > 0)
                return new MethodLookupResult(current.Name, builtInOverloads);
        }

        return null;
    }

    /// <summary>
    /// Resolves a bare method name inside a class. User-declared methods anywhere in the chain or
    /// its constraints take precedence, and built-ins are tried only when none exist. Returns null
    /// when nothing applies, and reports a TYP000 error only if reportErrors is set.
    /// </summary>
    private MethodLookupResult? LookupImplicitCurrentClassMethodOverloads(string methodName, SourceLocation location, bool reportErrors)
    {
        var currentType = _environment.CurrentClass;
        if (currentType == null || currentType == TypeSymbol.Unknown)
            return null;

        var methodLookup = LookupMethodOverloads(currentType, methodName) ??
                           LookupImplicitBuiltInMethod(currentType, methodName);
        if (methodLookup == null)
            return null;

        // MethodLookupResult is a nullable value type here, so its fields are read through .Value.
        var accessibleOverloads = GetAccessibleOverloads(methodLookup.Value);
        if (accessibleOverloads.Count == 0)
        {
            if (reportErrors)
            {
                // The message cites the access level of the first overload only, even when
                // overloads differ in access.
                Error(
                    FormatInaccessibleMemberMessage(methodName, methodLookup.Value.Overloads[0].Access, methodLookup.Value.DeclaringTypeName),
                    location,
                    "TYP000");
            }

            return null;
        }

        // A shared method has no self, so only shared overloads are eligible. If accessible
        // overloads exist but none is shared, the error explains how to fix the call.
        if (_environment.CurrentMethodIsShared)
        {
            var sharedOverloads = accessibleOverloads
                .Where(o => o.IsShared)
                .ToList();
            if (sharedOverloads.Count > 0)
                return new MethodLookupResult(methodLookup.Value.DeclaringTypeName, sharedOverloads);

            if (reportErrors && accessibleOverloads.Any(o => !o.IsShared))
            {
                var containingMethod = _environment.CurrentMethodName != null
                    ? $"shared method '{_environment.CurrentMethodName}'"
                    : "a shared method";
                Error(
                    $"Cannot call instance method '{methodName}' from {containingMethod}. " +
                    $"Use an instance of '{currentType.Name}' or make '{methodName}' Shared.",
                    location,
                    "TYP000");
            }

            return null;
        }

        // In an instance method, instance overloads are preferred, and shared ones are returned
        // only when no accessible instance overload exists. The two kinds therefore never reach
        // overload resolution together.
        var instanceOverloads = accessibleOverloads
            .Where(o => !o.IsShared)
            .ToList();
        if (instanceOverloads.Count > 0)
            return new MethodLookupResult(methodLookup.Value.DeclaringTypeName, instanceOverloads);

        var sharedFallback = accessibleOverloads
            .Where(o => o.IsShared)
            .ToList();

        return sharedFallback.Count > 0
            ? new MethodLookupResult(methodLookup.Value.DeclaringTypeName, sharedFallback)
            : null;
    }

    /// <summary>
    /// Fallback for a bare method name that resolves to a module member.
    /// </summary>
    private MethodLookupResult? LookupImplicitCurrentModuleMethodOverloads(
        string methodName,
        SourceLocation location,
        bool reportErrors,
        bool allowNestedClass = false)
    {
        // Gives up early when one of these holds: the code is inside a class that is not allowed
        // to defer (or the class itself has a method or property of this name); a non-type binding
        // in scope shadows the name; or a global method of that name exists.
        if ((_environment.CurrentClass != null && (!allowNestedClass || LookupMethodOverloads(_environment.CurrentClass, methodName) != null || LookupPropertyDescriptor(_environment.CurrentClass, methodName) != null)) ||
            (_environment.Lookup(methodName) != null && !_environment.IsTypeNameBinding(methodName)) ||
            _globalMethodSignatures.ContainsKey(methodName))
            return null;

        // Modules are searched in _moduleContext order, and names that are not registered modules
        // are skipped.
        foreach (var candidateTypeName in _moduleContext)
        {
            if (!_moduleNames.Contains(candidateTypeName) || !_classRegistry.TryGetValue(candidateTypeName, out var candidateType))
                continue;

            var methodLookup = LookupMethodOverloads(candidateType, methodName);
            if (methodLookup == null)
                continue;

            var accessibleOverloads = GetAccessibleOverloads(methodLookup.Value);
            if (accessibleOverloads.Count > 0)
                return new MethodLookupResult(methodLookup.Value.DeclaringTypeName, accessibleOverloads);

            // The first module that declares the method ends the search even when none of its
            // overloads is accessible. Later modules are not tried.
            if (reportErrors)
            {
                Error(
                    FormatInaccessibleMemberMessage(methodName, methodLookup.Value.Overloads[0].Access, methodLookup.Value.DeclaringTypeName),
                    location,
                    "TYP000");
            }

            return null;
        }

        return null;
    }

    /// <summary>
    /// Resolves a bare property name to a member of the enclosing module. This applies only outside
    /// any class and inside a method, and only when the current module is registered.
    /// </summary>
    private PropertyLookupResult? LookupImplicitCurrentModuleMember(string name)
    {
        if (_environment.CurrentClass != null)
            return null;

        if (_environment.CurrentMethodName == null)
            return null;

        var currentModuleName = CurrentModuleQualifiedName;
        if (currentModuleName == null ||
            !_moduleNames.Contains(currentModuleName) ||
            !_classRegistry.TryGetValue(currentModuleName, out var moduleType))
        {
            return null;
        }

        return LookupPropertyDescriptor(moduleType, name);
    }

    /// <summary>
    /// Overwrites any earlier entry for the same expression, storing what later stages need: the
    /// declaring type, the member name, the readonly flag and the type.
    /// </summary>
    private void RecordResolvedModuleMember(Expression expression, PropertyLookupResult member)
    {
        _resolvedModuleMembers[expression] = new ResolvedModuleMemberInfo(
            member.DeclaringTypeName,
            member.Descriptor.Name,
            member.Descriptor.IsReadonly,
            ResolvePropertyType(member.Descriptor));
    }

    private static TypeSymbol ResolvePropertyType(MemberDescriptor descriptor)
    {
        var type = descriptor.Type;

        return type;
    }

    /// <summary>
    /// Access info is always recorded. A direct field-slot target is recorded only when the
    /// receiver is self.
    /// </summary>
    private void TryRecordResolvedPropertyGet(GetExpression expr, TypeSymbol objectType, PropertyLookupResult property)
    {
        _resolvedProperties[expr] = PropertyAccess(property);
        if (TryCreateFieldSlotAccessInfo(expr.Object, objectType, property.DeclaringTypeName, expr.Name.Lexeme, out var getAccessInfo))
            _resolvedGets[expr] = getAccessInfo;
        RecordErasedGenericReadCheck(expr, property.DeclaringTypeName, property.Descriptor);
    }

    /// <summary>
    /// When a member's declared return type mentions a type parameter of its generic class, the
    /// value may not carry its specialized type, so the expected type name is recorded for a
    /// runtime check. Example: a generic class Box with parameter T whose member is declared as
    /// returning "T", read on a Box specialized to String, records "String". Unknown, Object and
    /// Void results need no check. The same goes for results typed by a type parameter other than
    /// the active runtime method parameter of that name, and for non-generic declaring types.
    /// </summary>
    private void RecordErasedGenericReadCheck(
        Expression expression,
        string declaringTypeName,
        MemberDescriptor specializedMember)
    {
        var returnType = specializedMember.Type;
        if (string.IsNullOrWhiteSpace(declaringTypeName) ||
            returnType == TypeSymbol.Unknown ||
            returnType == TypeSymbol.Object ||
            returnType == TypeSymbol.Void ||
            (returnType.IsTypeParameter &&
                (!_runtimeGenericMethodParameters.TryGetValue(returnType.Name, out var activeMethodParameter) || returnType != activeMethodParameter)) ||
            !_genericTypeDefinitions.TryGetValue(declaringTypeName, out var declaringDefinition) ||
            string.IsNullOrWhiteSpace(specializedMember.DeclaredReturnTypeName))
        {
            return;
        }

        // A class parameter name that is also one of the method's own type parameters refers to
        // the method's parameter in the return type, so it does not count.
        var methodTypeParameters = specializedMember.TypeParameters
            .Select(parameter => parameter.Name.Lexeme)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var resultMayUseErasedType = declaringDefinition.Parameters.Any(parameter =>
            !methodTypeParameters.Contains(parameter.Name) &&
            TypeNameContainsIdentifier(specializedMember.DeclaredReturnTypeName, parameter.Name));
        if (!resultMayUseErasedType)
            return;

        _runtimeTypeChecks[expression] = returnType.Name;
    }

    /// <summary>
    /// Matches whole identifiers only, ignoring case. Example: "List&lt;T&gt;" contains "T" because
    /// the run "T" matches, but "Tree" does not, because its single run is "Tree".
    /// </summary>
    private static bool TypeNameContainsIdentifier(string typeName, string identifier)
    {
        for (var index = 0; index < typeName.Length;)
        {
            if (!IsTypeNameIdentifierCharacter(typeName[index]))
            {
                // Separators such as '<', ',', '.' or spaces are skipped one character at a time.
                index++;
                continue;
            }

            var start = index;
            while (index < typeName.Length && IsTypeNameIdentifierCharacter(typeName[index]))
                index++;
            if (string.Equals(typeName[start..index], identifier, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool IsTypeNameIdentifierCharacter(char value) =>
        char.IsLetterOrDigit(value) || value == '_';

    /// <summary>
    /// Runtime accessor names are derived from the property name, and the setter also carries the
    /// declared type lexeme. Example: property Age of type Integer gives "$get_Age/" and
    /// "$set_Age/Integer".
    /// </summary>
    private void RecordPropertyDeclaration(PropertyDeclaration declaration, string owner, MemberDescriptor descriptor)
    {
        var resolved = new ResolvedPropertyDeclaration(
            owner,
            "$get_" + descriptor.Name + "/",
            "$set_" + descriptor.Name + "/" + declaration.TypeName.Lexeme,
            descriptor);
        _resolvedPropertyDeclarations.TryAdd(declaration, resolved);
        // The key is upper-cased so that PropertyAccess can find it regardless of casing. TryAdd
        // keeps the first record when a key repeats.
        _propertyDeclarations.TryAdd((owner.ToUpperInvariant(), descriptor.Name.ToUpperInvariant()), resolved);
    }

    /// <summary>
    /// Builds the access info recorded for both reads and writes. When no declaration was recorded
    /// under the declaring name and property name, both runtime accessor names are left as empty
    /// strings.
    /// </summary>
    private ResolvedPropertyAccessInfo PropertyAccess(PropertyLookupResult property)
    {
        var descriptor = property.Descriptor;
        _propertyDeclarations.TryGetValue(
            (property.DeclaringTypeName.ToUpperInvariant(), descriptor.Name.ToUpperInvariant()),
            out var declaration);
        return new ResolvedPropertyAccessInfo(
            property.DeclaringTypeName,
            descriptor.Name,
            descriptor.IsShared,
            false,
            descriptor.IsComputed)
        {
            GetterRuntimeName = declaration?.GetterRuntimeName ?? "",
            SetterRuntimeName = declaration?.SetterRuntimeName ?? "",
            ConstantValue = descriptor.ConstantValue
        };
    }

    private void RecordPropertyBinding(
        Expression expression,
        PropertyLookupResult property)
    {
        _resolvedPropertyBindings[expression] = PropertyAccess(property);
    }

    /// <summary>
    /// A write records the same binding info as a read, plus a field-slot target when the receiver
    /// is self.
    /// </summary>
    private void TryRecordResolvedPropertySet(SetExpression expr, TypeSymbol objectType, PropertyLookupResult property)
    {
        RecordPropertyBinding(expr, property);
        if (TryCreateFieldSlotAccessInfo(expr.Object, objectType, property.DeclaringTypeName, expr.Name.Lexeme, out var setAccessInfo))
            _resolvedSets[expr] = setAccessInfo;
    }
    /// <summary>
    /// Only members that TryCreateKnownMemberAccessInfo recognizes get a direct target; all other
    /// built-in reads leave _resolvedGets untouched.
    /// </summary>
    private void TryRecordResolvedBuiltInGet(
        GetExpression expr,
        TypeSymbol objectType,
        MemberDescriptor descriptor)
    {
        if (TryCreateKnownMemberAccessInfo(objectType, expr.Name.Lexeme, descriptor, out var accessInfo))
            _resolvedGets[expr] = accessInfo;
    }

    /// <summary>
    /// Succeeds only for a self receiver (parentheses are unwrapped, so "(self).X" qualifies)
    /// inside a known class. Both the receiver type and the declaring type must match the current
    /// class by full or short name. A property declared on a base class therefore gets no slot
    /// through this path. On failure, info stays default.
    /// </summary>
    private bool TryCreateFieldSlotAccessInfo(
        Expression receiver,
        TypeSymbol receiverType,
        string declaringTypeName,
        string propertyName,
        out ResolvedMemberAccessInfo info)
    {
        info = new ResolvedMemberAccessInfo();
        while (receiver is GroupingExpression grouping)
            receiver = grouping.Inner;

        if (receiver is not SelfExpression)
            return false;

        var currentClass = _environment.CurrentClass;
        if (currentClass == null || currentClass == TypeSymbol.Unknown)
            return false;
        if (!TypeNamesMatch(receiverType.Name, currentClass.Name) ||
            !TypeNamesMatch(declaringTypeName, currentClass.Name))
        {
            return false;
        }

        if (!TryGetFieldSlot(currentClass.Name, propertyName, out var fieldSlot))
            return false;

        info = new ResolvedMemberAccessInfo
        {
            TargetKind = ResolvedMemberAccessTargetKind.FieldSlot,
            FieldSlot = fieldSlot
        };
        return true;
    }

    /// <summary>
    /// Maps Count on arrays and dictionaries, and Length on strings, to the Count target. Names are
    /// compared ignoring case, and only property descriptors qualify.
    /// </summary>
    private static bool TryCreateKnownMemberAccessInfo(
        TypeSymbol receiverType,
        string memberName,
        MemberDescriptor descriptor,
        out ResolvedMemberAccessInfo info)
    {
        info = new ResolvedMemberAccessInfo();
        if (descriptor.Kind != MemberDescriptorKind.Property)
            return false;

        if ((receiverType.IsArray || receiverType.IsDictionary) &&
            string.Equals(memberName, "Count", StringComparison.OrdinalIgnoreCase))
        {
            info = new ResolvedMemberAccessInfo { TargetKind = ResolvedMemberAccessTargetKind.Count };
            return true;
        }

        if (receiverType == TypeSymbol.String &&
            string.Equals(memberName, "Length", StringComparison.OrdinalIgnoreCase))
        {
            info = new ResolvedMemberAccessInfo { TargetKind = ResolvedMemberAccessTargetKind.Count };
            return true;
        }

        return false;
    }

    /// <summary>
    /// fieldSlot stays -1 on failure. Only auto-properties receive slots, so computed properties
    /// always fail here.
    /// </summary>
    private bool TryGetFieldSlot(string className, string propertyName, out int fieldSlot)
    {
        fieldSlot = -1;
        var layoutKey = GetFieldLayoutKey(className);
        if (layoutKey == null || !EnsureFieldSlotsComputed(layoutKey))
            return false;

        return _classFieldSlots.TryGetValue(layoutKey, out var slots) &&
               slots.TryGetValue(propertyName, out fieldSlot);
    }

    /// <summary>
    /// Slots are computed once per layout key and memoized. The parent's slots are copied first so
    /// that inherited fields keep their indexes, and then the class's own auto-properties are
    /// appended in the stored order. Example: parent A=0, B=1 and own order [C, A, D] give C=2, A
    /// still 0, D=3. If the parent's layout cannot be computed, nothing is cached and false is
    /// returned.
    /// </summary>
    private bool EnsureFieldSlotsComputed(string className)
    {
        if (_classFieldSlots.ContainsKey(className))
            return true;
        var typeSymbol = ResolveTypeName(className);
        if (typeSymbol == TypeSymbol.Unknown)
            return false;

        var slots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Object and Unknown parents are treated as having no fields.
        if (typeSymbol.Parent != null && typeSymbol.Parent != TypeSymbol.Object && typeSymbol.Parent != TypeSymbol.Unknown)
        {
            var parentLayoutKey = GetFieldLayoutKey(typeSymbol.Parent.Name);
            if (parentLayoutKey == null || !EnsureFieldSlotsComputed(parentLayoutKey) || !_classFieldSlots.TryGetValue(parentLayoutKey, out var parentSlots))
                return false;
            foreach (var (propertyName, parentSlot) in parentSlots)
                slots[propertyName] = parentSlot;
        }

        if (_classAutoPropertyOrder.TryGetValue(className, out var ownAutoProperties))
        {
            foreach (var propertyName in ownAutoProperties)
            {
                if (!slots.ContainsKey(propertyName))
                    slots[propertyName] = slots.Count;
            }
        }

        _classFieldSlots[className] = slots;
        return true;
    }

    /// <summary>
    /// Order of preference: auto-property table by full name, then by short name, then class
    /// registry by full name, then by short name. A registered class with no auto-properties still
    /// gets a key, and its layout then holds only inherited slots.
    /// </summary>
    private string? GetFieldLayoutKey(string className)
    {
        if (_classAutoPropertyOrder.ContainsKey(className))
            return className;

        var lastDot = className.LastIndexOf('.');
        if (lastDot >= 0)
        {
            var shortName = className[(lastDot + 1)..];
            if (_classAutoPropertyOrder.ContainsKey(shortName))
                return shortName;
        }

        if (_classRegistry.ContainsKey(className))
            return className;

        if (lastDot >= 0)
        {
            var shortName = className[(lastDot + 1)..];
            if (_classRegistry.ContainsKey(shortName))
                return shortName;
        }

        return null;
    }

    /// <summary>
    /// Ignores case. Names match when they are equal in full or after the last dot, so "App.User"
    /// matches "User" and also "Lib.User".
    /// </summary>
    private static bool TypeNamesMatch(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(GetShortTypeName(left), GetShortTypeName(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string GetShortTypeName(string typeName)
    {
        var lastDot = typeName.LastIndexOf('.');
        return lastDot >= 0 ? typeName[(lastDot + 1)..] : typeName;
    }

    /// <summary>
    /// Yields the one return type shared by all overloads. It is Unknown when the list is empty or
    /// when any overload differs, e.g. [Integer, Integer] gives Integer while [Integer, String]
    /// gives Unknown.
    /// </summary>
    private static TypeSymbol CombineReturnTypes(IReadOnlyList<MemberDescriptor> overloads)
    {
        if (overloads.Count == 0)
            return TypeSymbol.Unknown;

        var combined = overloads[0].Type;
        for (var i = 1; i < overloads.Count; i++)
        {
            if (overloads[i].Type != combined)
                return TypeSymbol.Unknown;
        }

        return combined;
    }

    /// <summary>
    /// Unknown and Object are accepted so that unresolved values do not cause errors. Otherwise the
    /// type must be the Iterator type by name, or list Iterator among its built-in or user-declared
    /// interfaces.
    /// </summary>
    private bool IsIterator(TypeSymbol type)
    {
        if (type == TypeSymbol.Unknown || type == TypeSymbol.Object) return true;
        if (type.Name.Equals(TypeSymbol.Iterator.Name, StringComparison.OrdinalIgnoreCase)) return true;
        var interfaces = _builtInApiCatalog.GetInterfaces(type.Name);
        if (interfaces.Contains("Iterator")) return true;
        if (_classInterfaces.TryGetValue(type.Name, out var userInterfaces))
            return userInterfaces.Contains("Iterator");
        return false;
    }

    /// <summary>
    /// Mirrors IsIterator for the Iterable type and interface.
    /// </summary>
    private bool IsIterable(TypeSymbol type)
    {
        if (type == TypeSymbol.Unknown || type == TypeSymbol.Object) return true;
        if (type.Name.Equals(TypeSymbol.Iterable.Name, StringComparison.OrdinalIgnoreCase)) return true;
        var interfaces = _builtInApiCatalog.GetInterfaces(type.Name);
        if (interfaces.Contains("Iterable")) return true;
        if (_classInterfaces.TryGetValue(type.Name, out var userInterfaces))
            return userInterfaces.Contains("Iterable");
        return false;
    }
}
