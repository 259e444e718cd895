/*
 * Freezes everything the type checker recorded about a program into one TypeCheckResult that later
 * stages read. BuildResult reads state that other parts of the TypeChecker fill in while visiting
 * expressions and statements, so it only reflects what was recorded before it is called.
 * Name-keyed tables become new dictionaries and sets that compare names with OrdinalIgnoreCase at
 * every level. Maps keyed by syntax nodes are copied into new dictionaries, and overload
 * collections into lists, so the result does not change if the checker's own collections change
 * later. Two tables are derived rather than copied: the access modifier of each constant, and the
 * readonly property names of each class.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Telsaren.Compiler;


public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{

    /// <summary>
    /// Each output table is a new container, but the values in it (TypeSymbol, descriptor and info
    /// objects) are the same instances the checker holds. The errors, warnings, HasErrors and
    /// HasWarnings are taken from the lists at the moment of the call.
    /// </summary>
    private TypeCheckResult BuildResult()
    {
        // The comparer is passed again for each inner dictionary because a copy built with this
        // constructor uses only the comparer it is given, not the source's. Without it, a lookup
        // such as "Count" against a stored "count" would fail at the property level even though
        // the class name matched.
        var classProperties = new Dictionary<string, IReadOnlyDictionary<string, TypeSymbol>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (className, properties) in _classProperties)
            classProperties[className] = new Dictionary<string, TypeSymbol>(properties, StringComparer.OrdinalIgnoreCase);

        // Same two-level copy as above, but it keeps the full member descriptors (access, readonly
        // flag and so on) instead of only the member's type.
        var classPropertyDescriptors = new Dictionary<string, IReadOnlyDictionary<string, MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (className, properties) in _classPropertyDescriptors)
            classPropertyDescriptors[className] = new Dictionary<string, MemberDescriptor>(properties, StringComparer.OrdinalIgnoreCase);

        // Maps each class to its method names and their TypeSymbols, with both levels
        // case-insensitive.
        var classMethods = new Dictionary<string, IReadOnlyDictionary<string, TypeSymbol>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (className, methods) in _classMethods)
            classMethods[className] = new Dictionary<string, TypeSymbol>(methods, StringComparer.OrdinalIgnoreCase);

        // The innermost value is a list of overloads per method name. So the outer and middle maps
        // are rebuilt by hand, and each overload collection is copied with ToList.
        var classMethodSignatures = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (className, methods) in _classMethodSignatures)
        {
            // This is a new case-insensitive method map for each class, filled below and stored
            // only after all its methods are added.
            var methodDict = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (methodName, overloads) in methods)
                methodDict[methodName] = overloads.ToList();
            classMethodSignatures[className] = methodDict;
        }

        // Event descriptors per class, copied with the same case-insensitive outer and inner keys
        // as the property descriptors.
        var classEvents = new Dictionary<string, IReadOnlyDictionary<string, MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (className, events) in _classEvents)
            classEvents[className] = new Dictionary<string, MemberDescriptor>(events, StringComparer.OrdinalIgnoreCase);

        // A flat map from a name to its overloads. ToList takes a snapshot, so overloads the
        // checker adds later do not show up here.
        var extensionMethods = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (methodName, overloads) in _extensionMethods)
            extensionMethods[methodName] = overloads.ToList();

        // Built the same way as the extension methods: one list of overload descriptors per global
        // method name.
        var globalMethodSignatures = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (methodName, overloads) in _globalMethodSignatures)
            globalMethodSignatures[methodName] = overloads.ToList();

        // Constant values are kept as strings per class and per constant name. They are copied as
        // they are, without being parsed.
        var constantValues = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (className, values) in _constantValues)
            constantValues[className] = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);

        // Derived table: for each class, the access modifier of each constant, read from the
        // property descriptors of the same name.
        var constantAccessModifiers = new Dictionary<string, IReadOnlyDictionary<string, AccessModifier>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (className, constants) in _constantNames)
        {
            // A class with constants but no property descriptor entry is skipped completely. It
            // gets no entry here, not even an empty one.
            if (!_classPropertyDescriptors.TryGetValue(className, out var descriptors))
                continue;

            // The Where filter runs before the indexer, so descriptors[name] cannot throw for a
            // missing key. ToDictionary throws if two constant names differ only by case. Example:
            // constants {A, B} with descriptors only for A gives {A: descriptors[A].Access}.
            var modifiers = constants
                .Where(descriptors.ContainsKey)
                .ToDictionary(
                    name => name,
                    name => descriptors[name].Access,
                    StringComparer.OrdinalIgnoreCase);
            // Empty maps are left out, so a class with no matching constants is absent rather than
            // mapped to an empty dictionary.
            if (modifiers.Count > 0)
                constantAccessModifiers[className] = modifiers;
        }

        // Derived table: for each class, the names of properties that cannot be assigned, as a
        // case-insensitive set.
        var readonlyPropertyNames = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (className, descriptors) in _classPropertyDescriptors)
        {
            // This is null when the class has no constants, which the null check in the filter
            // below relies on.
            var constants = _constantNames.GetValueOrDefault(className);
            // A property counts as readonly if its descriptor says so or if it is listed as a
            // constant. Example: descriptors {X (readonly), Y, Z} with constants {Z} gives {X, Z}.
            // Names with no descriptor are never included, even if they are constants.
            var readonlyNames = descriptors
                .Where(kvp => kvp.Value.IsReadonly
                    || (constants is not null && constants.Contains(kvp.Key)))
                .Select(kvp => kvp.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // As with the access modifiers, a class is only added when at least one name
            // qualifies.
            if (readonlyNames.Count > 0)
                readonlyPropertyNames[className] = readonlyNames;
        }

        // Maps keyed by syntax nodes are copied entry by entry. The new dictionaries use the key
        // type's default equality comparer, and each later mutation of the checker's maps stays
        // out of the result.
        var resolvedCalls = new Dictionary<CallExpression, ResolvedCallInfo>();
        foreach (var (key, value) in _resolvedCalls)
            resolvedCalls[key] = value;

        var resolvedOverloads = new Dictionary<CallExpression, ResolvedOverloadInfo>();
        foreach (var (key, value) in _resolvedOverloads)
            resolvedOverloads[key] = value;

        var resolvedCallDisplayNames = new Dictionary<CallExpression, string>();
        foreach (var (key, value) in _resolvedCallDisplayNames)
            resolvedCallDisplayNames[key] = value;

        var resolvedConstructors = new Dictionary<NewExpression, ResolvedCallInfo>();
        foreach (var (key, value) in _resolvedConstructors)
            resolvedConstructors[key] = value;

        var resolvedCasts = new Dictionary<CallExpression, string>();
        foreach (var (key, value) in _resolvedCasts)
            resolvedCasts[key] = value;

        var resolvedTypeNames = new Dictionary<Expression, string>();
        foreach (var (key, value) in _resolvedTypeNames)
            resolvedTypeNames[key] = value;

        // The copy constructor is enough here because the keys are (Offset, Length) value tuples,
        // which compare by their two numbers. No string comparer is involved.
        var resolvedDeclaredTypeNames = new Dictionary<(int Offset, int Length), string>(_resolvedDeclaredTypeNames);

        var resolvedModuleMembers = new Dictionary<Expression, ResolvedModuleMemberInfo>();
        foreach (var (key, value) in _resolvedModuleMembers)
            resolvedModuleMembers[key] = value;

        // The value type changes from the checker's collection to IReadOnlyList, so each interface
        // list is copied on its own.
        var resolvedImplementedInterfaces = new Dictionary<ClassDeclaration, IReadOnlyList<string>>();
        // ToList keeps the interface names in the order the checker stored them.
        foreach (var (key, value) in _resolvedImplementedInterfaces)
            resolvedImplementedInterfaces[key] = value.ToList();

        // Expression-keyed maps from here on pair nodes with the type name, long value or
        // conversion info the checker decided for them. Each one is copied the same way.
        var implicitCasts = new Dictionary<Expression, string>();
        foreach (var (key, value) in _implicitCasts)
            implicitCasts[key] = value;

        var forLoopVariableTypes = new Dictionary<ForStatement, TypeSymbol>();
        foreach (var (key, value) in _forLoopVariableTypes)
            forLoopVariableTypes[key] = value;

        // Currency literal values are carried as long integers attached to their literal
        // expressions. No scaling or rounding happens here.
        var currencyLiterals = new Dictionary<Expression, long>();
        foreach (var (key, value) in _currencyLiteralValues)
            currencyLiterals[key] = value;

        // Duration constants are likewise stored as long values per expression and copied
        // unchanged.
        var durationConstants = new Dictionary<Expression, long>();
        foreach (var (key, value) in _durationConstantValues)
            durationConstants[key] = value;

        var runtimeTypeChecks = new Dictionary<Expression, string>();
        foreach (var (key, value) in _runtimeTypeChecks)
            runtimeTypeChecks[key] = value;

        var userDefinedConversions = new Dictionary<Expression, ResolvedConversionInfo>();
        foreach (var (key, value) in _userDefinedConversions)
            userDefinedConversions[key] = value;

        var resolvedGets = new Dictionary<GetExpression, ResolvedMemberAccessInfo>();
        foreach (var (key, value) in _resolvedGets)
            resolvedGets[key] = value;

        var resolvedEnumMemberGets = new Dictionary<GetExpression, string>();
        foreach (var (key, value) in _resolvedEnumMemberGets)
            resolvedEnumMemberGets[key] = value;

        var resolvedSets = new Dictionary<SetExpression, ResolvedMemberAccessInfo>();
        foreach (var (key, value) in _resolvedSets)
            resolvedSets[key] = value;

        var resolvedRaiseEvents = new Dictionary<RaiseEventStatement, ResolvedEventInfo>();
        foreach (var (key, value) in _resolvedRaiseEvents)
            resolvedRaiseEvents[key] = value;

        var resolvedAddHandlers = new Dictionary<AddHandlerStatement, ResolvedEventInfo>();
        foreach (var (key, value) in _resolvedAddHandlers)
            resolvedAddHandlers[key] = value;

        var resolvedRemoveHandlers = new Dictionary<RemoveHandlerStatement, ResolvedEventInfo>();
        foreach (var (key, value) in _resolvedRemoveHandlers)
            resolvedRemoveHandlers[key] = value;

        var resolvedEventHandlers = new Dictionary<EventHandlerDeclaration, ResolvedEventInfo>();
        foreach (var (key, value) in _resolvedEventHandlers)
            resolvedEventHandlers[key] = value;

        // Each generic definition is rebuilt into descriptor types. Every parameter's constraints
        // are copied into their own list, so the result does not share the checker's constraint
        // collections.
        var genericTypeDefinitions = _genericTypeDefinitions.ToDictionary(
            pair => pair.Key,
            pair => new GenericTypeDefinitionDescriptor(
                pair.Value.Name,
                pair.Value.Parameters.Select(parameter => new GenericTypeParameterDescriptor(
                    parameter.Name,
                    parameter.Constraints.ToList())).ToList()),
            StringComparer.OrdinalIgnoreCase);

        // The result is assembled from the prepared tables and from direct copies of the rest.
        // BuiltInApiCatalog is the same instance, not a copy. ImplicitNativeProperties compares by
        // reference. EnumNames comes from the keys of the enum value table. EventHandlerSources
        // flattens the nested handler maps into one list in dictionary enumeration order.
        return new TypeCheckResult
        {
            BuiltInApiCatalog = _rootBuiltInApiCatalog,
            ExpressionTypes = new Dictionary<Expression, TypeSymbol>(_expressionTypes),
            DeclaredValueTypes = new Dictionary<AstNode, TypeSymbol>(_declaredValueTypes),
            ParameterTypes = new Dictionary<Parameter, TypeSymbol>(_parameterTypes),
            ResolvedVariables = new Dictionary<Expression, ResolvedValueDeclaration>(_resolvedVariables),
            ValueDeclarations = _environment.ValueDeclarations.ToArray(),
            ResolvedTypeTokens = new Dictionary<Token, TypeSymbol>(_resolvedTypeTokens),
            ResolvedAddressDeclarations = new Dictionary<AddressOfExpression, Statement>(_resolvedAddressDeclarations),
            CatchDeclarations = new Dictionary<TryCatchStatement, IReadOnlyList<ResolvedCatchDeclaration>>(_catchDeclarations),
            ClassRegistry = new Dictionary<string, TypeSymbol>(_classRegistry, StringComparer.OrdinalIgnoreCase),
            ImplementedInterfaces = _classInterfaces.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlySet<string>)new HashSet<string>(pair.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase),
            ClassProperties = classProperties,
            ClassPropertyDescriptors = classPropertyDescriptors,
            ClassMethods = classMethods,
            ClassMethodSignatures = classMethodSignatures,
            ClassEvents = classEvents,
            TypeDeprecations = new Dictionary<string, DeprecationInfo>(_typeDeprecations, StringComparer.OrdinalIgnoreCase),
            GenericTypeDefinitions = genericTypeDefinitions,
            ExtensionMethods = extensionMethods,
            GlobalMethods = new Dictionary<string, TypeSymbol>(_globalMethods, StringComparer.OrdinalIgnoreCase),
            GlobalMethodSignatures = globalMethodSignatures,
            EnumNames = new HashSet<string>(_enumValues.Keys, StringComparer.OrdinalIgnoreCase),
            InterfaceNames = new HashSet<string>(_interfaceNames, StringComparer.OrdinalIgnoreCase),
            ModuleNames = new HashSet<string>(_moduleNames, StringComparer.OrdinalIgnoreCase),
            SharedPropertyNames = _sharedPropertyNames.ToDictionary(
                kvp => kvp.Key,
                kvp => (IReadOnlySet<string>)new HashSet<string>(kvp.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase),
            ConstantNames = _constantNames.ToDictionary(
                kvp => kvp.Key,
                kvp => (IReadOnlySet<string>)new HashSet<string>(kvp.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase),
            ReadonlyPropertyNames = readonlyPropertyNames,
            ConstantValues = constantValues,
            ConstantAccessModifiers = constantAccessModifiers,
            GlobalConstantTypes = new Dictionary<string, TypeSymbol>(_globalConstantTypes, StringComparer.OrdinalIgnoreCase),
            GlobalConstantValues = new Dictionary<string, string>(_globalConstantValues, StringComparer.OrdinalIgnoreCase),
            Errors = _errors.ToList(),
            HasErrors = _errors.Count > 0,
            Warnings = _warnings.ToList(),
            HasWarnings = _warnings.Count > 0,
            ResolvedCalls = resolvedCalls,
            ResolvedExplicitCallTypeArguments = new Dictionary<CallExpression, IReadOnlyList<TypeSymbol>>(_resolvedExplicitCallTypeArguments),
            ResolvedOverloads = resolvedOverloads,
            ResolvedRuntimeNativeGlobals = new Dictionary<CallExpression, string>(_resolvedRuntimeNativeGlobals),
            ResolvedRuntimeGlobalCalls = new Dictionary<CallExpression, ResolvedRuntimeGlobalCallInfo>(_resolvedRuntimeGlobalCalls),
            ResolvedGlobalAddresses = new Dictionary<AddressOfExpression, string>(_resolvedGlobalAddresses),
            ResolvedMemberAddresses = new Dictionary<AddressOfExpression, string>(_resolvedMemberAddresses),
            ResolvedNativeGlobalAddresses = new Dictionary<AddressOfExpression, string>(_resolvedNativeGlobalAddresses),
            ResolvedRuntimeMemberCalls = new Dictionary<CallExpression, ResolvedRuntimeMemberCallInfo>(_resolvedRuntimeMemberCalls),
            ResolvedCallDisplayNames = resolvedCallDisplayNames,
            ResolvedConstructors = resolvedConstructors,
            ResolvedConstructorOverloads = new Dictionary<NewExpression, ResolvedOverloadInfo>(_resolvedConstructorOverloads),
            ResolvedClassConstructions = new Dictionary<CallExpression, NewExpression>(_resolvedClassConstructions),
            ResolvedCasts = resolvedCasts,
            ResolvedTypeNames = resolvedTypeNames,
            ResolvedDeclaredTypeNames = resolvedDeclaredTypeNames,
            ResolvedModuleMembers = resolvedModuleMembers,
            ImplicitNativeProperties = new HashSet<Expression>(_implicitNativeProperties, ReferenceEqualityComparer.Instance),
            ResolvedImplementedInterfaces = resolvedImplementedInterfaces,
            ResolvedSuperclassNames = new Dictionary<ClassDeclaration, string>(_resolvedSuperclassNames),
            ImplicitCasts = implicitCasts,
            ForLoopVariableTypes = forLoopVariableTypes,
            CurrencyLiterals = currencyLiterals,
            DurationConstants = durationConstants,
            RuntimeTypeChecks = runtimeTypeChecks,
            UserDefinedConversions = userDefinedConversions,
            ContextualArrayTypes = new Dictionary<ArrayLiteralExpression, TypeSymbol>(_contextualArrayTypes),
            ContextualDictionaryTypes = new Dictionary<DictionaryLiteralExpression, TypeSymbol>(_contextualDictionaryTypes),
            ResolvedIndexers = new Dictionary<Expression, ResolvedIndexerInfo>(_resolvedIndexers),
            ResolvedCompoundAssignments = new Dictionary<CompoundAssignmentExpression, ResolvedCompoundAssignment>(_resolvedCompoundAssignments),
            EnumValues = _enumValues.ToDictionary(
                entry => entry.Key,
                entry => (IReadOnlyDictionary<string, long>)new Dictionary<string, long>(entry.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase),
            ResolvedTypeDeclarations = new Dictionary<Statement, string>(_resolvedTypeDeclarations),
            ResolvedSharedDataDeclarations = new Dictionary<Statement, ResolvedSharedDataDeclaration>(_resolvedSharedDataDeclarations),
            ResolvedCallableDeclarations = new Dictionary<Statement, ResolvedCallableDeclaration>(_resolvedCallableDeclarations),
            ResolvedPropertyDeclarations = new Dictionary<PropertyDeclaration, ResolvedPropertyDeclaration>(_resolvedPropertyDeclarations),
            ResolvedPropertyBindings = new Dictionary<Expression, ResolvedPropertyAccessInfo>(_resolvedPropertyBindings),
            ResolvedProperties = new Dictionary<GetExpression, ResolvedPropertyAccessInfo>(_resolvedProperties),
            ResolvedEnumMemberValues = new Dictionary<GetExpression, long>(_resolvedEnumMemberValues),
            ResolvedEnumShorthandValues = new Dictionary<DotShorthandExpression, long>(_resolvedEnumShorthandValues),
            ResolvedGets = resolvedGets,
            ResolvedEnumMemberGets = resolvedEnumMemberGets,
            ResolvedSets = resolvedSets,
            ResolvedRaiseEvents = resolvedRaiseEvents,
            ResolvedAddHandlers = resolvedAddHandlers,
            ResolvedRemoveHandlers = resolvedRemoveHandlers,
            ResolvedEventHandlers = resolvedEventHandlers,
            ResolvedSuperEventHandlers = new Dictionary<CallExpression, ResolvedEventInfo>(_resolvedSuperEventHandlers),
            EventHandlerSources = _eventHandlerSources.Values.SelectMany(methods => methods.Values).ToList(),
            RootImports = _rootImports.ToList(),
            ImportScopes = _scopeRegions.ToList()
        };
    }
}
