/*
 * Freezes the type checker's accumulated state into a single TypeCheckResult for later compiler
 * stages. Most tables are copied entry by entry into new dictionaries, sets or lists, so later
 * changes to the checker's own collections do not show in the result's collections. Tables keyed
 * by class, member, module or constant name are rebuilt with case-insensitive ordinal comparers at
 * both the outer and the inner level. Tables keyed by syntax nodes or tokens keep the default
 * comparer of their key type. Two tables are derived rather than copied: constant access modifiers
 * and readonly property names, both built from the property descriptors and the constant name
 * sets.
 */
namespace Telsaren.Compiler;

public partial class TypeChecker
{
    /// <summary>
    /// Every nested collection is rebuilt rather than wrapped. As a result the returned maps, sets
    /// and lists are separate objects from the checker's own collections, while the objects stored
    /// in them are carried over as they are.
    /// </summary>
    private TypeCheckResult BuildResult()
    {
        // The outer and the inner dictionaries are both built with OrdinalIgnoreCase, so a lookup
        // of "Point" then "X" finds an entry stored as "POINT" then "x". If a source dictionary
        // held two keys differing only in case, the copy constructor would throw
        // ArgumentException.
        var classProperties = new Dictionary<string, IReadOnlyDictionary<string, TypeSymbol>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, properties) in _classProperties)
        {
            classProperties[name] = new Dictionary<string, TypeSymbol>(properties, StringComparer.OrdinalIgnoreCase);
        }

        // Same per-class copy as the property types above, but it keeps full member descriptors.
        // The two derived tables further down read their descriptors from the checker's own
        // _classPropertyDescriptors, not from this copy.
        var classPropertyDescriptors = new Dictionary<string, IReadOnlyDictionary<string, MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, descriptors) in _classPropertyDescriptors)
        {
            classPropertyDescriptors[name] = new Dictionary<string, MemberDescriptor>(descriptors, StringComparer.OrdinalIgnoreCase);
        }

        var classMethods = new Dictionary<string, IReadOnlyDictionary<string, TypeSymbol>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, methods) in _classMethods)
        {
            classMethods[name] = new Dictionary<string, TypeSymbol>(methods, StringComparer.OrdinalIgnoreCase);
        }

        // Here the nesting has three levels: class name, then method name, then a list of overload
        // descriptors. Each level gets its own new container.
        var classMethodSignatures = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<MemberDescriptor>>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, signatures) in _classMethodSignatures)
        {
            var bySignature = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (methodName, descriptors) in signatures)
            {
                // ToList gives the result its own overload list, so an overload appended to the
                // checker's list afterwards does not appear here.
                bySignature[methodName] = descriptors.ToList();
            }
            classMethodSignatures[name] = bySignature;
        }

        var classEvents = new Dictionary<string, IReadOnlyDictionary<string, MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, events) in _classEvents)
        {
            classEvents[name] = new Dictionary<string, MemberDescriptor>(events, StringComparer.OrdinalIgnoreCase);
        }

        // Extension methods and global method signatures are both single-level name-to-list maps,
        // copied the same way as the overload lists above.
        var extensionMethods = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, descriptors) in _extensionMethods)
        {
            extensionMethods[name] = descriptors.ToList();
        }

        var globalMethodSignatures = new Dictionary<string, IReadOnlyList<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, descriptors) in _globalMethodSignatures)
        {
            globalMethodSignatures[name] = descriptors.ToList();
        }

        // Constant values are held as strings per owner. Only the dictionaries are rebuilt here;
        // the strings themselves are not parsed or changed.
        var constantValues = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, constants) in _constantValues)
        {
            constantValues[name] = new Dictionary<string, string>(constants, StringComparer.OrdinalIgnoreCase);
        }

        // Builds owner to constant to access modifier, using the property descriptor of the same
        // name. For example, if owner Shape has constants {Sides, Pi} but only Sides has a
        // descriptor marked Public, the entry is Shape → {Sides: Public}.
        var constantAccessModifiers = new Dictionary<string, IReadOnlyDictionary<string, AccessModifier>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (ownerName, constantNamesForOwner) in _constantNames)
        {
            // An owner that has constant names but no property descriptor table at all contributes
            // nothing and is skipped.
            if (!_classPropertyDescriptors.TryGetValue(ownerName, out var descriptors))
            {
                continue;
            }

            // Constant names with no matching descriptor are dropped, because the access modifier
            // can only be read from a descriptor.
            var accessModifiers = constantNamesForOwner
                .Where(descriptors.ContainsKey)
                .ToDictionary(name => name, name => descriptors[name].Access, StringComparer.OrdinalIgnoreCase);

            // Owners whose constants all lacked descriptors get no entry, rather than an empty
            // map. Consumers should treat a missing owner as having no modifiers recorded.
            if (accessModifiers.Count > 0)
            {
                constantAccessModifiers[ownerName] = accessModifiers;
            }
        }

        // Collects, per class, the descriptors flagged IsReadonly that are not also constants.
        // Constants are reported through ConstantNames instead, so the two sets do not overlap.
        var readonlyPropertyNames = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, descriptors) in _classPropertyDescriptors)
        {
            // GetValueOrDefault yields null for a class with no constants. The null check in the
            // filter then lets every readonly descriptor through.
            var constants = _constantNames.GetValueOrDefault(name);
            // For example, with descriptors {Id: readonly, Max: readonly, Name: writable} and
            // constants {Max}, the resulting set is {Id}.
            var readonlyNames = descriptors
                .Where(kvp => kvp.Value.IsReadonly && (constants is null || !constants.Contains(kvp.Key)))
                .Select(kvp => kvp.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // As with the access modifiers, a class with no qualifying names is left out rather
            // than given an empty set.
            if (readonlyNames.Count > 0)
            {
                readonlyPropertyNames[name] = readonlyNames;
            }
        }

        // From here on, many tables are keyed by syntax nodes. A plain copy keeps the default
        // equality of the node type, and each loop produces the same entries a copy constructor
        // would.
        var resolvedCalls = new Dictionary<CallExpression, ResolvedCallInfo>();
        foreach (var (call, info) in _resolvedCalls)
        {
            resolvedCalls[call] = info;
        }

        var resolvedOverloads = new Dictionary<CallExpression, ResolvedOverloadInfo>();
        foreach (var (call, info) in _resolvedOverloads)
        {
            resolvedOverloads[call] = info;
        }

        var resolvedCallDisplayNames = new Dictionary<CallExpression, string>();
        foreach (var (call, name) in _resolvedCallDisplayNames)
        {
            resolvedCallDisplayNames[call] = name;
        }

        var resolvedConstructors = new Dictionary<NewExpression, ResolvedCallInfo>();
        foreach (var (expression, info) in _resolvedConstructors)
        {
            resolvedConstructors[expression] = info;
        }

        var resolvedCasts = new Dictionary<CallExpression, string>();
        foreach (var (call, name) in _resolvedCasts)
        {
            resolvedCasts[call] = name;
        }

        var resolvedTypeNames = new Dictionary<Expression, string>();
        foreach (var (expression, name) in _resolvedTypeNames)
        {
            resolvedTypeNames[expression] = name;
        }

        // The tuple keys are copied unchanged through the copy constructor; nothing in this method
        // reads or interprets them.
        var resolvedDeclaredTypeNames = new Dictionary<(int, int), string>(_resolvedDeclaredTypeNames);

        var resolvedModuleMembers = new Dictionary<Expression, ResolvedModuleMemberInfo>();
        foreach (var (expression, info) in _resolvedModuleMembers)
        {
            resolvedModuleMembers[expression] = info;
        }

        // Interface names per class declaration are copied into a new list, so the declaration
        // order recorded by the checker is kept.
        var resolvedImplementedInterfaces = new Dictionary<ClassDeclaration, IReadOnlyList<string>>();
        foreach (var (declaration, interfaceNames) in _resolvedImplementedInterfaces)
        {
            resolvedImplementedInterfaces[declaration] = interfaceNames.ToList();
        }

        var implicitCasts = new Dictionary<Expression, string>();
        foreach (var (expression, typeName) in _implicitCasts)
        {
            implicitCasts[expression] = typeName;
        }
        var forLoopVariableTypes = new Dictionary<ForStatement, TypeSymbol>();
        foreach (var (statement, type) in _forLoopVariableTypes)
        {
            forLoopVariableTypes[statement] = type;
        }

        // Currency literals and duration constants are stored as long integers already computed by
        // the checker. This copy does not rescale or round them.
        var currencyLiterals = new Dictionary<Expression, long>();
        foreach (var (expression, microamount) in _currencyLiteralValues)
        {
            currencyLiterals[expression] = microamount;
        }
        var durationConstants = new Dictionary<Expression, long>();
        foreach (var (expression, microseconds) in _durationConstantValues)
        {
            durationConstants[expression] = microseconds;
        }

        // The string stored for each runtime type check is copied as is; it is not parsed or
        // validated here.
        var runtimeTypeChecks = new Dictionary<Expression, string>();
        foreach (var (expression, format) in _runtimeTypeChecks)
        {
            runtimeTypeChecks[expression] = format;
        }

        var userDefinedConversions = new Dictionary<Expression, ResolvedConversionInfo>();
        foreach (var (expression, info) in _userDefinedConversions)
        {
            userDefinedConversions[expression] = info;
        }

        // Member gets, enum member gets and sets are kept in separate tables, so a single
        // GetExpression can appear in ResolvedGets, ResolvedEnumMemberGets or both, depending on
        // what the checker recorded.
        var resolvedGets = new Dictionary<GetExpression, ResolvedMemberAccessInfo>();
        foreach (var (get, info) in _resolvedGets)
        {
            resolvedGets[get] = info;
        }
        var resolvedEnumMemberGets = new Dictionary<GetExpression, string>();
        foreach (var (get, enumName) in _resolvedEnumMemberGets)
        {
            resolvedEnumMemberGets[get] = enumName;
        }

        var resolvedSets = new Dictionary<SetExpression, ResolvedMemberAccessInfo>();
        foreach (var (set, info) in _resolvedSets)
        {
            resolvedSets[set] = info;
        }

        // The four event tables follow, covering raise, add handler, remove handler and handler
        // declarations. All of them map a statement or declaration node to the same
        // ResolvedEventInfo shape.
        var resolvedRaiseEvents = new Dictionary<RaiseEventStatement, ResolvedEventInfo>();
        foreach (var (statement, info) in _resolvedRaiseEvents)
        {
            resolvedRaiseEvents[statement] = info;
        }

        var resolvedAddHandlers = new Dictionary<AddHandlerStatement, ResolvedEventInfo>();
        foreach (var (statement, info) in _resolvedAddHandlers)
        {
            resolvedAddHandlers[statement] = info;
        }

        var resolvedRemoveHandlers = new Dictionary<RemoveHandlerStatement, ResolvedEventInfo>();
        foreach (var (statement, info) in _resolvedRemoveHandlers)
        {
            resolvedRemoveHandlers[statement] = info;
        }

        var resolvedEventHandlers = new Dictionary<EventHandlerDeclaration, ResolvedEventInfo>();
        foreach (var (declaration, info) in _resolvedEventHandlers)
        {
            resolvedEventHandlers[declaration] = info;
        }

        // Each generic definition is rebuilt as a descriptor record whose parameter list and
        // per-parameter constraint lists are fresh lists. The outer key stays the definition name,
        // compared case-insensitively.
        var genericTypeDefinitions = _genericTypeDefinitions.ToDictionary(
            pair => pair.Key,
            pair => new GenericTypeDefinitionDescriptor(
                pair.Value.Name,
                pair.Value.Parameters.Select(parameter => new GenericTypeParameterDescriptor(
                    parameter.Name,
                    parameter.Constraints.ToList())).ToList()),
            StringComparer.OrdinalIgnoreCase);

        // The error and warning flags are computed from the counts at the moment this method runs.
        // Any diagnostic added to the checker afterwards changes neither the flags nor the copied
        // lists.
        var result = new TypeCheckResult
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
            ImplicitNativeProperties = new HashSet<Expression>(_implicitNativeProperties, System.Collections.Generic.ReferenceEqualityComparer.Instance),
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

        // Everything reachable through the result's own containers was created in this method,
        // apart from the catalog reference and the element objects themselves. Those, including
        // the EventHandlerSources list, which flattens the handler map per class and method into
        // one list in dictionary enumeration order, are passed through. ImplicitNativeProperties
        // is the one table that explicitly compares its expressions by reference identity.
        return result;
    }
}
