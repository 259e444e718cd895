/*
 * Resolves class and module members for the type checker and records how code generation should
 * reach them. Property and method lookups walk a type's Parent chain, trying the full type name
 * and then the part after its last dot, and fall back to the constraint types of active generic
 * type parameters. Every found descriptor is specialized against the actual receiver's type
 * arguments. Implicit lookups for unqualified names inside classes and modules filter by
 * accessibility and by shared or instance context, reporting TYP000 errors only when asked.
 * Resolved accesses, field slots laid out with the parent's slots first, and runtime checks for
 * erased generic returns are stored in side tables keyed by expression.
 */
using System.Collections.Immutable;
using Telsaren.Language;
using Telsaren.Language.Ast;
using static Telsaren.Language.Token;

namespace Telsaren.Compiler;

/// <summary>
/// Semantic analysis (type checking) for the Telsaren language.
/// </summary>
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Walks from objectType up through Parent, and the first level that declares the property
    /// wins, so a derived declaration hides an ancestor's. At each level the exact name is tried
    /// before the short name, and DeclaringTypeName is whichever key matched. For example, receiver
    /// "App.Shape" with an entry only under "Shape" yields DeclaringTypeName "Shape", while the
    /// descriptor is still specialized against the full receiver. Returns null when neither the
    /// chain nor any constraint declares it.
    /// </summary>
    private Nullable<PropertyLookupResult> LookupPropertyDescriptor(TypeSymbol objectType, string propertyName)
    {
        for (var receiver = objectType; receiver != null; receiver = receiver.Parent)
        {
            if (_classPropertyDescriptors.TryGetValue(receiver.Name, out var properties)
                && properties.TryGetValue(propertyName, out var directProperty))
            {
                return new PropertyLookupResult(
                    receiver.Name,
                    SpecializeClassMemberDescriptor(receiver, directProperty));
            }

            // A name with no dot has no short form, so the walk moves on to the parent.
            var dotIndex = receiver.Name.LastIndexOf('.');
            if (dotIndex < 0)
            {
                continue;
            }

            var simpleReceiverName = receiver.Name[(dotIndex + 1)..];
            if (!_classPropertyDescriptors.TryGetValue(simpleReceiverName, out var qualifiedProperties)
                || !qualifiedProperties.TryGetValue(propertyName, out var descriptor))
            {
                continue;
            }

            return new PropertyLookupResult(
                simpleReceiverName,
                SpecializeClassMemberDescriptor(receiver, descriptor));
        }

        // Constraint types are consulted only after the whole chain fails, and the first
        // constraint with a match wins. Method lookup instead merges overloads from every
        // constraint.
        foreach (var constraint in GetActiveGenericTypeParameterConstraintTypes(objectType))
        {
            var constraintResult = LookupPropertyDescriptor(constraint, propertyName);
            if (constraintResult is not null)
            {
                return constraintResult;
            }
        }

        return null;
    }

    /// <summary>
    /// Same walk as LookupPropertyDescriptor, but a property whose IsShared differs from isShared
    /// is treated as absent. The search then continues to the short name and the parent rather than
    /// stopping at the mismatch.
    /// </summary>
    private Nullable<PropertyLookupResult> LookupPropertyDescriptorForReceiver(
        TypeSymbol objectType,
        string propertyName,
        bool isShared)
    {
        for (var receiver = objectType; receiver != null; receiver = receiver.Parent)
        {
            if (_classPropertyDescriptors.TryGetValue(receiver.Name, out var properties)
                && properties.TryGetValue(propertyName, out var directProperty)
                && directProperty.IsShared == isShared)
            {
                return new PropertyLookupResult(
                    receiver.Name,
                    SpecializeClassMemberDescriptor(receiver, directProperty));
            }

            var dotIndex = receiver.Name.LastIndexOf('.');
            if (dotIndex < 0)
            {
                continue;
            }

            var simpleReceiverName = receiver.Name[(dotIndex + 1)..];
            if (!_classPropertyDescriptors.TryGetValue(simpleReceiverName, out var qualifiedProperties)
                || !qualifiedProperties.TryGetValue(propertyName, out var descriptor)
                || descriptor.IsShared != isShared)
            {
                continue;
            }

            return new PropertyLookupResult(
                simpleReceiverName,
                SpecializeClassMemberDescriptor(receiver, descriptor));
        }

        foreach (var constraint in GetActiveGenericTypeParameterConstraintTypes(objectType))
        {
            var constraintResult = LookupPropertyDescriptorForReceiver(constraint, propertyName, isShared);
            if (constraintResult is not null)
            {
                return constraintResult;
            }
        }

        return null;
    }

    /// <summary>
    /// The first type in the chain that declares any overload of methodName supplies all of them,
    /// and ancestors' overloads of the same name are not merged in. Only when the chain has none
    /// are overloads gathered from every constraint type, deduplicated, and reported under
    /// objectType's own name.
    /// </summary>
    private Nullable<MethodLookupResult> LookupMethodOverloads(TypeSymbol objectType, string methodName)
    {
        for (var receiver = objectType; receiver != null; receiver = receiver.Parent)
        {
            var methodLookup = LookupDeclaredMethodOverloads(receiver, methodName);
            if (methodLookup is not null)
            {
                return methodLookup.Value;
            }
        }

        var constraintOverloads = new List<MemberDescriptor>();
        foreach (var constraint in GetActiveGenericTypeParameterConstraintTypes(objectType))
        {
            var constraintMethods = LookupMethodOverloads(constraint, methodName);
            if (constraintMethods is not null)
            {
                constraintOverloads.AddRange(constraintMethods.Value.Overloads);
            }
        }

        return constraintOverloads.Count == 0
            ? null
            : new MethodLookupResult(objectType.Name, DeduplicateCallableSignatures(constraintOverloads));
    }

    /// <summary>
    /// Exact type name first, then the part after the last dot. In both cases each overload is
    /// specialized against the given type, not against the key that matched.
    /// </summary>
    private Nullable<MethodLookupResult> LookupDeclaredMethodOverloads(TypeSymbol type, string methodName)
    {
        if (_classMethodSignatures.TryGetValue(type.Name, out var directMethods)
            && directMethods.TryGetValue(methodName, out var directOverloads))
        {
            return new MethodLookupResult(
                type.Name,
                directOverloads
                    .Select(overload => SpecializeClassMemberDescriptor(type, overload))
                    .ToList());
        }

        var dotIndex = type.Name.LastIndexOf('.');
        var simpleReceiverName = dotIndex >= 0 ? type.Name[(dotIndex + 1)..] : null;
        if (simpleReceiverName is not null
            && _classMethodSignatures.TryGetValue(simpleReceiverName, out var qualifiedMethods)
            && qualifiedMethods.TryGetValue(methodName, out var overloads))
        {
            return new MethodLookupResult(
                simpleReceiverName,
                overloads
                    .Select(overload => SpecializeClassMemberDescriptor(type, overload))
                    .ToList());
        }

        return null;
    }

    /// <summary>
    /// Filters overloads by IsShared at each level. A level whose overloads are all of the other
    /// kind does not stop the search: the short name at the same level is tried next, then the
    /// parent. Constraint results are merged and deduplicated as in LookupMethodOverloads.
    /// </summary>
    private Nullable<MethodLookupResult> LookupMethodOverloadsForReceiver(
        TypeSymbol objectType,
        string methodName,
        bool isShared)
    {
        for (var receiver = objectType; receiver != null; receiver = receiver.Parent)
        {
            if (_classMethodSignatures.TryGetValue(receiver.Name, out var receiverMethods)
                && receiverMethods.TryGetValue(methodName, out var directOverloads))
            {
                var directMatches = directOverloads
                    .Where(o => o.IsShared == isShared)
                    .ToList();
                if (directMatches.Count > 0)
                {
                    return new MethodLookupResult(
                        receiver.Name,
                        directMatches
                            .Select(overload => SpecializeClassMemberDescriptor(receiver, overload))
                            .ToList());
                }
            }

            var dotIndex = receiver.Name.LastIndexOf('.');
            if (dotIndex < 0)
            {
                continue;
            }

            var simpleReceiverName = receiver.Name[(dotIndex + 1)..];
            if (!_classMethodSignatures.TryGetValue(simpleReceiverName, out var qualifiedMethods)
                || !qualifiedMethods.TryGetValue(methodName, out var overloads))
            {
                continue;
            }

            var matches = overloads
                .Where(o => o.IsShared == isShared)
                .ToList();
            if (matches.Count > 0)
            {
                return new MethodLookupResult(
                    simpleReceiverName,
                    matches
                        .Select(overload => SpecializeClassMemberDescriptor(receiver, overload))
                        .ToList());
            }
        }

        var constraintOverloads = new List<MemberDescriptor>();
        foreach (var constraint in GetActiveGenericTypeParameterConstraintTypes(objectType))
        {
            var constraintMethods = LookupMethodOverloadsForReceiver(constraint, methodName, isShared);
            if (constraintMethods is not null)
            {
                constraintOverloads.AddRange(constraintMethods.Value.Overloads);
            }
        }

        return constraintOverloads.Count == 0
            ? null
            : new MethodLookupResult(objectType.Name, DeduplicateCallableSignatures(constraintOverloads));
    }

    /// <summary>
    /// Keeps the first overload for each signature string from BuildExactMethodName, compared
    /// case-insensitively, and preserves input order. Two constraints declaring the same method
    /// therefore contribute one overload.
    /// </summary>
    private static IReadOnlyList<MemberDescriptor> DeduplicateCallableSignatures(IEnumerable<MemberDescriptor> overloads)
    {
        var uniqueOverloads = new List<MemberDescriptor>();
        var seenSignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var overload in overloads)
        {
            if (seenSignatures.Add(BuildExactMethodName(overload, false)))
            {
                uniqueOverloads.Add(overload);
            }
        }

        return uniqueOverloads;
    }

    /// <summary>
    /// Substitutes the receiver's type arguments into the member's types, using the known generic
    /// definitions and the active type parameter test.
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
    /// Builds the type-argument substitution map for receiverType, passing excludedParameterNames
    /// through to the specializer.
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
    /// Access is checked against the lookup's DeclaringTypeName, which may be the short name when
    /// the qualified lookup matched.
    /// </summary>
    private List<MemberDescriptor> GetAccessibleOverloads(MethodLookupResult methodLookup)
    {
        return methodLookup.Overloads
            .Where(overload => CanAccessMember(methodLookup.DeclaringTypeName, overload.Access))
            .ToList();
    }

    /// <summary>
    /// Walks the Parent chain through the built-in catalog. A level with no overloads, or only
    /// shared or non-method members, is skipped, and the first level with instance methods supplies
    /// them.
    /// </summary>
    private Nullable<MethodLookupResult> LookupImplicitBuiltInMethod(TypeSymbol type, string name)
    {
        for (var receiver = type; receiver != null; receiver = receiver.Parent)
        {
            var overloads = _builtInApiCatalog.GetMemberOverloads(receiver.Name, name)
                .ToArray();
            if (overloads.Length == 0)
            {
                continue;
            }

            var instanceOverloads = overloads
                .Where(member => member.Kind == MemberDescriptorKind.Method && !member.IsShared)
                .ToArray();
            if (instanceOverloads.Length > 0)
            {
                return new MethodLookupResult(receiver.Name, instanceOverloads);
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves an unqualified call inside a class body. User-declared overloads are tried first,
    /// then built-in instance methods. If no overload is accessible, the error names the first
    /// overload's access level. In a shared method only shared overloads qualify, and reaching an
    /// instance overload is an error. In an instance method, instance overloads are preferred.
    /// </summary>
    private MethodLookupResult? LookupImplicitCurrentClassMethodOverloads(
        string methodName,
        SourceLocation location,
        bool reportErrors)
    {
        var currentClass = _environment.CurrentClass;
        // Outside a class, or when the current class failed to resolve, there is nothing implicit
        // to bind.
        if (currentClass is null || currentClass == TypeSymbol.Unknown)
        {
            return null;
        }

        var methodLookup = LookupMethodOverloads(currentClass, methodName) ??
            LookupImplicitBuiltInMethod(currentClass, methodName);
        if (methodLookup is null)
        {
            return null;
        }

        var accessibleOverloads = GetAccessibleOverloads(methodLookup.Value);
        if (accessibleOverloads.Count == 0)
        {
            if (reportErrors)
            {
                Error(
                    FormatInaccessibleMemberMessage(
                        methodName,
                        methodLookup.Value.Overloads[0].Access,
                        methodLookup.Value.DeclaringTypeName),
                    location,
                    "TYP000");
            }

            return null;
        }

        // A shared method has no receiver, so instance overloads cannot be called here even though
        // they are accessible.
        if (_environment.CurrentMethodIsShared)
        {
            var sharedOverloads = accessibleOverloads.Where(o => o.IsShared).ToList();
            if (sharedOverloads.Count > 0)
            {
                return new MethodLookupResult(methodLookup.Value.DeclaringTypeName, sharedOverloads);
            }

            // The error fires only when instance overloads exist. A name with no accessible
            // overload at all returns null silently here, leaving other lookups to report it.
            if (reportErrors
                && accessibleOverloads.Any(o => !o.IsShared))
            {
                var currentMethodDescription = _environment.CurrentMethodName is null
                    ? "a shared method"
                    : $"shared method '{_environment.CurrentMethodName}'";
                Error(
                    $"Cannot call instance method '{methodName}' from {currentMethodDescription}. " +
                    $"Use an instance of '{currentClass.Name}' or make '{methodName}' Shared.",
                    location,
                    "TYP000");
            }

            return null;
        }

        var instanceOverloads = accessibleOverloads.Where(o => !o.IsShared).ToList();
        if (instanceOverloads.Count > 0)
        {
            return new MethodLookupResult(methodLookup.Value.DeclaringTypeName, instanceOverloads);
        }

        // In an instance context, shared overloads are used only when no accessible instance
        // overload exists.
        var zeroArgumentSharedOverloads = accessibleOverloads
            .Where(o => o.IsShared)
            .ToList();
        return zeroArgumentSharedOverloads.Count > 0
            ? new MethodLookupResult(methodLookup.Value.DeclaringTypeName, zeroArgumentSharedOverloads)
            : null;
    }

    /// <summary>
    /// Resolves an unqualified call to a module routine. Inside a class it applies only with
    /// allowNestedClass, and then only when the class itself declares no method or property of that
    /// name. Local and global variables and global methods take precedence. Otherwise modules in
    /// _moduleContext are tried in order.
    /// </summary>
    private MethodLookupResult? LookupImplicitCurrentModuleMethodOverloads(
        string methodName,
        SourceLocation location,
        bool reportErrors,
        bool allowNestedClass = false)
    {
        var currentClass = _environment.CurrentClass;
        if (currentClass is not null
            && (!allowNestedClass || LookupMethodOverloads(currentClass, methodName).HasValue ||
                LookupPropertyDescriptor(currentClass, methodName).HasValue))
        {
            return null;
        }

        // Symbol kind wins in module routines: if this name resolves to a local
        // variable or global variable, let normal identifier/assignment checking
        // handle it instead of treating it as a module method call.
        if (_environment.Lookup(methodName) is not null && !_environment.IsTypeNameBinding(methodName))
        {
            return null;
        }

        // A global method with this name wins over module methods, so the global resolution path
        // handles it.
        if (_globalMethodSignatures.ContainsKey(methodName))
        {
            return null;
        }

        // The first module that declares the name decides the result. If none of its overloads is
        // accessible, an error may be reported and null returned without trying later modules.
        // Entries in _moduleContext that are not registered modules are skipped.
        foreach (var moduleName in _moduleContext)
        {
            if (!_moduleNames.Contains(moduleName) || !_classRegistry.TryGetValue(moduleName, out var moduleType))
            {
                continue;
            }

            var methodLookup = LookupMethodOverloads(moduleType, methodName);
            if (methodLookup is null)
            {
                continue;
            }

            var accessibleOverloads = GetAccessibleOverloads(methodLookup.Value);
            if (accessibleOverloads.Count > 0)
            {
                return new MethodLookupResult(methodLookup.Value.DeclaringTypeName, accessibleOverloads);
            }

            if (reportErrors)
            {
                Error(
                    FormatInaccessibleMemberMessage(
                        methodName,
                        methodLookup.Value.Overloads[0].Access,
                        methodLookup.Value.DeclaringTypeName),
                    location,
                    "TYP000");
            }

            return null;
        }

        return null;
    }

    /// <summary>
    /// Applies only to code inside a routine outside any class, and resolves the name as a property
    /// of the current module through the usual Parent and constraint lookup.
    /// </summary>
    private PropertyLookupResult? LookupImplicitCurrentModuleMember(string name)
    {
        if (_environment.CurrentClass is not null ||
            _environment.CurrentMethodName is null)
        {
            return null;
        }

        var moduleName = CurrentModuleQualifiedName;
        return moduleName is not null &&
               _moduleNames.Contains(moduleName) &&
               _classRegistry.TryGetValue(moduleName, out var moduleType)
            ? LookupPropertyDescriptor(moduleType, name)
            : null;
    }

    /// <summary>
    /// Stores what the emitter needs for a bare module member reference: declaring type, member
    /// name, whether it is read-only, and its type.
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
        return descriptor.Type;
    }

    /// <summary>
    /// The property access info is always recorded. A direct field slot is recorded only for
    /// accesses through self to the current class's own fields, and an erased generic read check is
    /// added when one applies.
    /// </summary>
    private void TryRecordResolvedPropertyGet(
        GetExpression expr,
        TypeSymbol objectType,
        PropertyLookupResult property)
    {
        // Record property access information for code generation
        var propertyDescriptor = property.Descriptor;
        _resolvedProperties[expr] = PropertyAccess(property);
        if (TryCreateFieldSlotAccessInfo(
                expr.Object,
                objectType,
                property.DeclaringTypeName,
                expr.Name.Lexeme,
                out var accessInfo))
        {
            _resolvedGets[expr] = accessInfo;
        }
        RecordErasedGenericReadCheck(expr, property.DeclaringTypeName, propertyDescriptor);
    }

    /// <summary>
    /// Records in _runtimeTypeChecks the type name an erased read must be narrowed to. The early
    /// return covers these cases: no declaring type name; a member type of Unknown, Object or Void;
    /// a type parameter that is not the same-named runtime method type parameter; a declaring type
    /// that is not generic; or no declared return type name.
    /// </summary>
    private void RecordErasedGenericReadCheck(
        Expression expression,
        string declaringTypeName,
        MemberDescriptor specializedMember)
    {
        // The shared emitter only knows erased CLR shapes. Record dynamic checks
        // here, where exact receiver arguments already identify the declaration.
        if (string.IsNullOrWhiteSpace(declaringTypeName)
            || specializedMember.Type == TypeSymbol.Unknown
            || specializedMember.Type == TypeSymbol.Object
            || specializedMember.Type == TypeSymbol.Void
            || ((specializedMember.Type.IsTypeParameter
                 && (!_runtimeGenericMethodParameters.TryGetValue(specializedMember.Type.Name, out var methodTypeParameter)
                     || specializedMember.Type != methodTypeParameter)))
            || !_genericTypeDefinitions.TryGetValue(declaringTypeName, out var definition)
            || string.IsNullOrWhiteSpace(specializedMember.DeclaredReturnTypeName))
        {
            return;
        }

        // A return type equal to a method type parameter already recovered from
        // callable metadata. A class type parameter that persists in the raw
        // return type was erased by shared abstraction, so the call site must
        // narrow the erased value before downstream typing observes it. Shadowed
        // class parameters were excluded during substitution and remain erased.
        var methodTypeParameters = specializedMember.TypeParameters
            .Select(parameter => parameter.Name.Lexeme)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A check is needed when the raw declared return type names a class type parameter that no
        // method type parameter of the same name shadows. For example, a generic class with
        // parameter T whose member is declared as T, read through a receiver binding T to String,
        // records "String" for the expression.
        var requiresCheck = definition.Parameters.Any(parameter =>
            !methodTypeParameters.Contains(parameter.Name)
            && TypeNameContainsIdentifier(specializedMember.DeclaredReturnTypeName, parameter.Name));

        if (requiresCheck)
        {
            _runtimeTypeChecks[expression] = specializedMember.Type.Name;
        }
    }

    /// <summary>
    /// Scans typeName as runs of letters, digits and underscores and compares each whole run to
    /// identifier, ignoring case. For example, "List&lt;TKey&gt;" does not contain "T" because its
    /// runs are "List" and "TKey", while "Map&lt;String,T&gt;" does.
    /// </summary>
    private static bool TypeNameContainsIdentifier(string typeName, string identifier)
    {
        for (var position = 0; position < typeName.Length;)
        {
            if (!IsTypeNameIdentifierCharacter(typeName[position]))
            {
                position++;
                continue;
            }

            var start = position;
            while (position < typeName.Length && IsTypeNameIdentifierCharacter(typeName[position]))
            {
                position++;
            }

            if (string.Equals(
                    typeName[start..position],
                    identifier,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsTypeNameIdentifierCharacter(char value)
        => char.IsLetterOrDigit(value) || value == '_';

    /// <summary>
    /// Getter runtime names are "$get_" + name + "/", and setter names also append the declared
    /// type's lexeme after the slash. TryAdd keeps the first registration for a declaration. The
    /// second table uses upper-cased owner and property names so PropertyAccess can find it
    /// regardless of case.
    /// </summary>
    private void RecordPropertyDeclaration(
        PropertyDeclaration declaration,
        string owner,
        MemberDescriptor descriptor)
    {
        var resolved = new ResolvedPropertyDeclaration(
            owner,
            "$get_" + descriptor.Name + "/",
            "$set_" + descriptor.Name + "/" + declaration.TypeName.Lexeme,
            descriptor);
        _resolvedPropertyDeclarations.TryAdd(declaration, resolved);
        _propertyDeclarations.TryAdd((owner.ToUpperInvariant(), descriptor.Name.ToUpperInvariant()), resolved);
    }

    /// <summary>
    /// When no declaration was registered under the declaring type and property name, the getter
    /// and setter runtime names fall back to empty strings. Properties are always recorded with
    /// methodLikeAccessMode false here.
    /// </summary>
    private ResolvedPropertyAccessInfo PropertyAccess(PropertyLookupResult property)
    {
        var descriptor = property.Descriptor;
        _propertyDeclarations.TryGetValue(
            (property.DeclaringTypeName.ToUpperInvariant(), descriptor.Name.ToUpperInvariant()),
            out var resolvedDeclaration);
        return new ResolvedPropertyAccessInfo(
            property.DeclaringTypeName,
            descriptor.Name,
            descriptor.IsShared,
            methodLikeAccessMode: false,
            isComputed: descriptor.IsComputed)
        {
            GetterRuntimeName = resolvedDeclaration?.GetterRuntimeName ?? string.Empty,
            SetterRuntimeName = resolvedDeclaration?.SetterRuntimeName ?? string.Empty,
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
    /// Mirrors TryRecordResolvedPropertyGet for assignments: binding info always, and a field slot
    /// only for the current class's own fields through self. No erased generic check is recorded on
    /// the write side.
    /// </summary>
    private void TryRecordResolvedPropertySet(
        SetExpression expr,
        TypeSymbol objectType,
        PropertyLookupResult property)
    {
        RecordPropertyBinding(expr, property);
        if (TryCreateFieldSlotAccessInfo(
                expr.Object,
                objectType,
                property.DeclaringTypeName,
                expr.Name.Lexeme,
                out var accessInfo))
        {
            _resolvedSets[expr] = accessInfo;
        }
    }

    private void TryRecordResolvedBuiltInGet(
        GetExpression expr,
        TypeSymbol objectType,
        MemberDescriptor descriptor)
    {
        // Record simple member access information for built-ins like Count so the backend
        // does not need to reconstruct runtime member names from AST shape.
        if (TryCreateKnownMemberAccessInfo(objectType, expr.Name.Lexeme, descriptor, out var accessInfo))
        {
            _resolvedGets[expr] = accessInfo;
        }
    }

    /// <summary>
    /// Succeeds only when the receiver, after stripping any grouping parentheses, is self inside a
    /// resolved current class. The receiver type and declaring type must both match that class by
    /// full or short name, and the class layout must give the property a slot. On every failure
    /// info is left as a default instance and false is returned.
    /// </summary>
    private bool TryCreateFieldSlotAccessInfo(
        Expression receiver,
        TypeSymbol receiverType,
        string declaringTypeName,
        string propertyName,
        out ResolvedMemberAccessInfo info)
    {
        info = new ResolvedMemberAccessInfo();

        // Unwrap redundant grouping parentheses: (self) is self.
        while (receiver is GroupingExpression grouping)
        {
            receiver = grouping.Inner;
        }

        if (receiver is not SelfExpression)
        {
            return false;
        }

        var currentClass = _environment.CurrentClass;
        if (currentClass is null || currentClass == TypeSymbol.Unknown)
        {
            return false;
        }

        if (!TypeNamesMatch(receiverType.Name, currentClass.Name) ||
            !TypeNamesMatch(declaringTypeName, currentClass.Name))
        {
            return false;
        }

        if (!TryGetFieldSlot(currentClass.Name, propertyName, out var slot))
        {
            return false;
        }

        info = new ResolvedMemberAccessInfo
        {
            TargetKind = ResolvedMemberAccessTargetKind.FieldSlot,
            FieldSlot = slot
        };
        return true;
    }

    /// <summary>
    /// Only property descriptors qualify. Count on arrays and dictionaries, and Length on strings,
    /// both map to the Count target kind, compared case-insensitively.
    /// </summary>
    private static bool TryCreateKnownMemberAccessInfo(
        TypeSymbol receiverType,
        string memberName,
        MemberDescriptor descriptor,
        out ResolvedMemberAccessInfo info)
    {
        info = new ResolvedMemberAccessInfo();

        if (descriptor.Kind != MemberDescriptorKind.Property)
        {
            return false;
        }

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
    /// fieldSlot stays -1 when the class has no layout key or its slots cannot be computed.
    /// </summary>
    private bool TryGetFieldSlot(string className, string propertyName, out int fieldSlot)
    {
        fieldSlot = -1;

        var layoutKey = GetFieldLayoutKey(className);
        if (layoutKey is null || !EnsureFieldSlotsComputed(layoutKey))
        {
            return false;
        }

        return _classFieldSlots.TryGetValue(layoutKey, out var slots)
               && slots.TryGetValue(propertyName, out fieldSlot);
    }

    /// <summary>
    /// Builds and caches the slot map for a layout key. The parent's slots are copied first,
    /// computed recursively, and own auto-properties are then appended in declared order, each
    /// numbered by the current count and skipping inherited names. For example, a parent with X and
    /// Y gets 0 and 1, and a child ordering Y and Z keeps Y at 1 and gives Z 2. A parent failure
    /// returns false without caching.
    /// </summary>
    private bool EnsureFieldSlotsComputed(string className)
    {
        if (_classFieldSlots.ContainsKey(className))
        {
            return true;
        }

        var classType = ResolveTypeName(className, null);
        if (classType == TypeSymbol.Unknown)
        {
            return false;
        }

        var slots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Object and Unknown parents contribute no slots, so numbering of the class's own
        // properties starts at 0.
        if (classType.Parent is not null &&
            classType.Parent != TypeSymbol.Object &&
            classType.Parent != TypeSymbol.Unknown)
        {
            var parentKey = GetFieldLayoutKey(classType.Parent.Name);
            if (parentKey is null || !EnsureFieldSlotsComputed(parentKey) || !_classFieldSlots.TryGetValue(parentKey, out var parentSlots))
            {
                return false;
            }
            foreach (var (name, slot) in parentSlots)
            {
                slots[name] = slot;
            }
        }

        if (_classAutoPropertyOrder.TryGetValue(className, out var orderedNames))
        {
            foreach (var name in orderedNames)
            {
                if (!slots.ContainsKey(name))
                {
                    slots[name] = slots.Count;
                }
            }
        }

        _classFieldSlots[className] = slots;
        return true;
    }

    /// <summary>
    /// Picks the key under which field layout is stored, in this order: auto-property order by
    /// exact name, then by short name, then the class registry by exact name, then by short name.
    /// Returns null when none match, which makes field-slot access fail.
    /// </summary>
    private string? GetFieldLayoutKey(string className)
    {
        // Class field layout is compile-time metadata emitted by this compiler.
        // Never fall back to a runtime type registry lookup during code generation.
        if (_classAutoPropertyOrder.ContainsKey(className))
        {
            return className;
        }

        var dotIndex = className.LastIndexOf('.');
        if (dotIndex >= 0)
        {
            var shortName = className[(dotIndex + 1)..];
            if (_classAutoPropertyOrder.ContainsKey(shortName))
            {
                return shortName;
            }
        }

        if (_classRegistry.ContainsKey(className))
        {
            return className;
        }

        if (dotIndex >= 0)
        {
            var shortName = className[(dotIndex + 1)..];
            if (_classRegistry.ContainsKey(shortName))
            {
                return shortName;
            }
        }

        return null;
    }

    /// <summary>
    /// True when the names are equal ignoring case, or when their parts after the last dot are. For
    /// example, "A.Shape" and "B.Shape" count as a match.
    /// </summary>
    private static bool TypeNamesMatch(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(GetShortTypeName(left), GetShortTypeName(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string GetShortTypeName(string typeName)
    {
        var dotIndex = typeName.LastIndexOf('.');
        return dotIndex >= 0 ? typeName[(dotIndex + 1)..] : typeName;
    }

    /// <summary>
    /// Returns the shared type when every overload has the same type. Mixed types or an empty list
    /// yield Unknown.
    /// </summary>
    private static TypeSymbol CombineReturnTypes(IReadOnlyList<MemberDescriptor> overloads)
    {
        if (overloads.Count == 0)
        {
            return TypeSymbol.Unknown;
        }

        var first = overloads[0].Type;
        for (var i = 1; i < overloads.Count; i++)
        {
            if (overloads[i].Type != first)
            {
                return TypeSymbol.Unknown;
            }
        }

        return first;
    }

    /// <summary>
    /// Unknown and Object are accepted so unresolved values do not cause extra errors. Otherwise
    /// the type qualifies by the Iterator name itself, a built-in interface list, or a user class's
    /// declared interfaces, where the user lookup uses the exact type name only.
    /// </summary>
    private bool IsIterator(TypeSymbol type)
    {
        if (type == TypeSymbol.Unknown || type == TypeSymbol.Object)
        {
            return true;
        }

        if (type.Name.Equals(TypeSymbol.Iterator.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var builtInInterfaces = _builtInApiCatalog.GetInterfaces(type.Name);
        if (builtInInterfaces.Contains("Iterator"))
        {
            return true;
        }

        if (_classInterfaces.TryGetValue(type.Name, out var interfaces))
        {
            return interfaces.Contains("Iterator");
        }

        return false;
    }

    /// <summary>
    /// Same test as IsIterator, applied to the Iterable interface.
    /// </summary>
    private bool IsIterable(TypeSymbol type)
    {
        if (type == TypeSymbol.Unknown || type == TypeSymbol.Object)
        {
            return true;
        }

        if (type.Name.Equals(TypeSymbol.Iterable.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var builtInInterfaces = _builtInApiCatalog.GetInterfaces(type.Name);
        if (builtInInterfaces.Contains("Iterable"))
        {
            return true;
        }

        if (_classInterfaces.TryGetValue(type.Name, out var interfaces))
        {
            return interfaces.Contains("Iterable");
        }

        return false;
    }
}
