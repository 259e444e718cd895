/*
 * Validates and registers class and interface declarations for the type checker. It reports
 * duplicate property names and clashes between property and method names, and it builds the
 * per-type tables of properties, constants, methods and generic definitions. Classes are
 * registered in three phases that share the `_pendingClassHierarchies` queue. `RegisterClassName`
 * stores a placeholder symbol whose parent is Object and captures the active imports.
 * `RegisterClassHierarchies` resolves superclasses and interfaces once every name is known.
 * `MaterializeClassHierarchies` then rebuilds each symbol with its real ancestor chain and guards
 * against inheritance cycles. Tables are also mirrored under a type's short name when that name
 * maps to the same registry symbol.
 */
using System.Linq;
namespace Telsaren.Compiler;

public partial class TypeChecker
{
    /// <summary>
    /// Reports TYP000 for each repeat of a property name within one type, comparing names
    /// case-insensitively. The stored location is never overwritten, so three declarations of the
    /// same name produce two errors, and both point back to the first declaration.
    /// </summary>
    private void ValidateUniquePropertyNames(
        string typeKind,
        string typeName,
        IEnumerable<Statement> members,
        bool includeVarDeclarations = false)
    {
        // Maps each name to the location where it was first seen. The comparer is
        // case-insensitive, so "Count" and "count" collide.
        var properties = new Dictionary<string, SourceLocation>(StringComparer.OrdinalIgnoreCase);

        foreach (var member in members)
        {
            switch (member)
            {
                case PropertyDeclaration property:
                    Record(property.Name.Lexeme, property.Name.Location);
                    break;
                // Without the flag this case does not match, and a VarDeclaration falls through
                // the switch without being recorded.
                case VarDeclaration variable when includeVarDeclarations:
                    Record(variable.Name.Lexeme, variable.Name.Location);
                    break;
            }
        }

        void Record(string? propertyName, SourceLocation location)
        {
            // Names with a null or empty lexeme are never stored, so they cannot collide with
            // anything or be reported.
            if (string.IsNullOrEmpty(propertyName))
            {
                return;
            }

            if (properties.TryGetValue(propertyName, out var firstLocation))
            {
                ErrorAtLocation(
                    $"{typeKind} '{typeName}' declares property '{propertyName}' more than once.",
                    location,
                    "TYP000",
                    relatedSpans:
                    [
                        new DiagnosticRelatedSpan(firstLocation, "The first declaration is here.")
                    ]);
                // Returning here keeps the first location in the dictionary as the reference point
                // for any later repeats.
                return;
            }

            properties[propertyName] = location;
        }
    }

    /// <summary>
    /// Works in two passes over the members. The first pass gathers property-like names
    /// (properties, constants, and vars when the flag is set), and TryAdd keeps the first token for
    /// each name. The second pass checks each Sub or Function name against those names. The
    /// `reported` set limits the output to one TYP001 per name, even when several methods share
    /// that name.
    /// </summary>
    private void ValidateNoPropertyMethodNameConflicts(
        string typeKind,
        string typeName,
        IEnumerable<Statement> members,
        bool includeVarDeclarations = false)
    {
        var properties = new Dictionary<string, Token>(StringComparer.OrdinalIgnoreCase);
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // First pass: collect property names (including constants)
        foreach (var member in members)
        {
            switch (member)
            {
                case PropertyDeclaration property:
                    properties.TryAdd(property.Name.Lexeme, property.Name);
                    break;
                case ConstDeclaration constDecl:
                    properties.TryAdd(constDecl.Name.Lexeme, constDecl.Name);
                    break;
                case VarDeclaration variable when includeVarDeclarations:
                    properties.TryAdd(variable.Name.Lexeme, variable.Name);
                    break;
            }
        }

        // Second pass: check methods against properties
        foreach (var member in members)
        {
            // Only Sub and Function declarations produce a token; the nullable cast lets every
            // other member map to null.
            var methodToken = member switch
            {
                SubDeclaration s => (Token?)s.Name,
                FunctionDeclaration f => (Token?)f.Name,
                _ => null,
            };

            // Checks run in order: not a method, no matching property, already reported. Because
            // `reported.Add` runs last, a name is marked only once a conflict has actually been
            // found.
            if (methodToken is not Token method ||
                !properties.TryGetValue(method.Lexeme, out var conflictingProperty) ||
                !reported.Add(method.Lexeme))
            {
                continue;
            }

            Error(
                $"{typeKind} '{typeName}' defines both a property and a method named '{method.Lexeme}'. Rename one of them.",
                method,
                "TYP001",
                relatedSpans:
                [
                    new DiagnosticRelatedSpan(conflictingProperty.Span, "The conflicting property is declared here.")
                ]);
        }
    }

    /// <summary>
    /// Returns false after reporting an error. Callers such as `RegisterClassName` stop registering
    /// the type when that happens. A true result means the name is now claimed in
    /// `_declaredTypeNames`.
    /// </summary>
    private bool TryRegisterDeclaredTypeName(string name, Token nameToken)
    {
        // The built-in clash check runs only when the catalog is not a BuiltInTypeRegistry. For
        // any other catalog, every type name it contains is reserved.
        if (_builtInApiCatalog is not BuiltInTypeRegistry &&
            _builtInApiCatalog.ContainsType(name))
        {
            Error(
                $"Type '{name}' conflicts with a built-in type of the same name. Rename the declared type.",
                nameToken);
            return false;
        }

        // The set compares names case-insensitively, so "Shape" after "shape" counts as already
        // declared.
        if (!_declaredTypeNames.Add(name))
        {
            Error($"Type '{name}' is already declared.", nameToken);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Both name maps are filled before the duplicate check, so a declaration rejected as a
    /// duplicate still resolves to its qualified name. Only an accepted name gets a generic
    /// definition, a deprecation entry, a placeholder symbol and a place in the hierarchy queue.
    /// </summary>
    private void RegisterClassName(ClassDeclaration classDecl, string? containingModuleName = null)
    {
        string shortName = classDecl.Name.Lexeme;
        string qualifiedName = QualifyTypeName(shortName, containingModuleName);
        _classTypeNames[classDecl] = qualifiedName;
        _resolvedTypeDeclarations[classDecl] = qualifiedName;
        if (!TryRegisterDeclaredTypeName(qualifiedName, classDecl.Name))
        {
            return;
        }

        RegisterGenericTypeDefinition(qualifiedName, shortName, classDecl.TypeParameters);
        RegisterTypeDeprecation(qualifiedName, shortName, classDecl.Deprecation);

        // Register a minimal type now (no parent yet)
        _classRegistry[qualifiedName] = new TypeSymbol(qualifiedName, TypeSymbol.Object);

        // Record for deferred parent resolution
        _pendingClassHierarchies.Add(
            (classDecl, qualifiedName, containingModuleName, EnumerateActiveImports().ToList()));
    }

    /// <summary>
    /// For each queued class, this restores the generic parameters and imports captured at
    /// registration, then resolves the superclass and interfaces. A superclass that cannot be
    /// resolved falls back to Object, so materialization always has a usable parent. An interface
    /// that cannot be resolved keeps its written lexeme as its name.
    /// </summary>
    private void RegisterClassHierarchies()
    {
        foreach (var (classDecl, qualifiedName, containingModuleName, imports) in _pendingClassHierarchies)
        {
            string shortName = classDecl.Name.Lexeme;
            var genericScopeSymbols = RegisterGenericTypeParameters(classDecl.TypeParameters);
            // Reapplies the import list captured by `RegisterClassName`, so names resolve as they
            // would at the declaration. The finally block pops it and restores the generic
            // parameters even if resolution throws.
            PushImportScope(imports);
            try
            {
                TypeSymbol? superSymbol = null;
                if (classDecl.SuperClass.HasValue)
                {
                    // Module context is pushed only around `ResolveType` and popped straight
                    // afterwards, so the superclass name is looked up relative to the containing
                    // module.
                    if (containingModuleName is not null)
                    {
                        PushModuleContext(containingModuleName);
                    }

                    superSymbol = ResolveType(classDecl.SuperClass.Value);
                    if (containingModuleName is not null)
                    {
                        PopModuleContext();
                    }

                    if (superSymbol == TypeSymbol.Unknown)
                    {
                        superSymbol = TypeSymbol.Object;
                    }
                }

                // Stored even when null, meaning no superclass. The `Materialize*` methods treat
                // the presence of a key in this dictionary as the test for a user-declared class.
                _resolvedParentSymbolsByTypeName[qualifiedName] = superSymbol;
                if (superSymbol is not null)
                {
                    _resolvedSuperclassNames[classDecl] = superSymbol.Name;
                }

                if (classDecl.Interfaces is not null)
                {
                    // The set removes duplicate interface names case-insensitively, while the two
                    // lists keep declaration order and any repeats.
                    var interfaceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var resolvedInterfaceTypes = new List<TypeSymbol>(classDecl.Interfaces.Count);
                    var resolvedInterfaceNames = new List<string>(classDecl.Interfaces.Count);
                    if (containingModuleName is not null)
                    {
                        PushModuleContext(containingModuleName);
                    }

                    foreach (var intToken in classDecl.Interfaces)
                    {
                        var resolvedInterface = ResolveType(intToken);
                        string interfaceName = resolvedInterface != TypeSymbol.Unknown
                            ? resolvedInterface.Name
                            : intToken.Lexeme;
                        interfaceNames.Add(interfaceName);
                        resolvedInterfaceTypes.Add(resolvedInterface);
                        resolvedInterfaceNames.Add(interfaceName);
                    }

                    if (containingModuleName is not null)
                    {
                        PopModuleContext();
                    }

                    _classInterfaces[qualifiedName] = interfaceNames;
                    _classInterfaceTypes[qualifiedName] = resolvedInterfaceTypes;
                    _resolvedImplementedInterfaces[classDecl] = resolvedInterfaceNames;

                    // The short-name mirror is written only when the short name differs from the
                    // qualified name, has no interface entry yet, and is not itself a declared
                    // type. The first class to reach it claims the short name, and a top-level
                    // type of that name is never shadowed.
                    if (!string.Equals(qualifiedName, shortName, StringComparison.OrdinalIgnoreCase) &&
                        !_classInterfaces.ContainsKey(shortName) &&
                        !_declaredTypeNames.Contains(shortName))
                    {
                        _classInterfaces[shortName] = interfaceNames;
                        _classInterfaceTypes[shortName] = resolvedInterfaceTypes;
                    }
                }
            }
            finally
            {
                PopImportScope();
                RestoreGenericTypeParameters(genericScopeSymbols);
            }
        }
    }

    /// <summary>
    /// Materializes each queued class in queue order with a fresh visiting set; classes already
    /// built as ancestors come back from the cache. Nested enums are registered only after their
    /// class symbol is final, with the class name as their container.
    /// </summary>
    private void MaterializeClassHierarchies()
    {
        foreach (var (classDecl, qualifiedName, _, _) in _pendingClassHierarchies)
        {
            MaterializeClassTypeSymbol(qualifiedName, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            foreach (var member in classDecl.Members)
            {
                if (member is EnumDeclaration enumDecl)
                {
                    RegisterEnum(enumDecl, qualifiedName);
                }
            }
        }
    }

    /// <summary>
    /// Builds the symbol for a class from its materialized parent and caches the result. The
    /// visiting set breaks inheritance cycles. For example, if A inherits B and B inherits A,
    /// materializing A visits B, and B's lookup of A fails `visiting.Add`. That lookup returns
    /// Object, so B's parent becomes Object and A's parent becomes B.
    /// </summary>
    private TypeSymbol MaterializeClassTypeSymbol(string className, HashSet<string> visiting)
    {
        if (_materializedClassTypeNames.Contains(className))
        {
            // Already built, so the finished symbol is returned and the ancestor chain is not
            // rebuilt.
            return _classRegistry[className];
        }

        if (!visiting.Add(className))
        {
            return TypeSymbol.Object;
        }

        TypeSymbol resolvedSuper = TypeSymbol.Object;
        if (_resolvedParentSymbolsByTypeName.TryGetValue(className, out var parentType) && parentType is not null)
        {
            resolvedSuper = MaterializeAncestorTypeSymbol(parentType, visiting);
        }

        var materializedClass = new TypeSymbol(className, resolvedSuper);
        // Replaces the placeholder created by `RegisterClassName` with the symbol that carries the
        // resolved parent.
        _classRegistry[className] = materializedClass;
        _materializedClassTypeNames.Add(className);
        // After the class is marked materialized, the visiting set is left holding only the chain
        // currently being built.
        visiting.Remove(className);
        return materializedClass;
    }

    /// <summary>
    /// A parent that is not a user class is kept, but its type arguments are materialized. A
    /// user-class parent is materialized first, and if it is generic it is constructed with
    /// materialized arguments.
    /// </summary>
    private TypeSymbol MaterializeAncestorTypeSymbol(TypeSymbol resolvedParent, HashSet<string> visiting)
    {
        if (!_resolvedParentSymbolsByTypeName.ContainsKey(resolvedParent.Name))
        {
            return MaterializeReferencedTypeArguments(resolvedParent, visiting);
        }

        var materializedParent = MaterializeClassTypeSymbol(resolvedParent.Name, visiting);
        if (resolvedParent.TypeArguments is { Count: > 0 })
        {
            // Object here means the cycle guard stopped recursion, so type arguments are not
            // applied to it.
            if (materializedParent == TypeSymbol.Object)
            {
                return TypeSymbol.Object;
            }

            var parentArguments = resolvedParent.TypeArguments
                .Select(argument => MaterializeReferencedTypeSymbol(argument, visiting))
                .ToList();
            return ConstructUserDefinedType(materializedParent, parentArguments);
        }

        return materializedParent;
    }

    /// <summary>
    /// Materializes a type used as a type argument or a parent. Type parameters pass through
    /// unchanged, and user classes are materialized with any arguments applied.
    /// </summary>
    private TypeSymbol MaterializeReferencedTypeSymbol(TypeSymbol type, HashSet<string> visiting)
    {
        if (type.IsTypeParameter)
        {
            return type;
        }

        if (_resolvedParentSymbolsByTypeName.ContainsKey(type.Name))
        {
            // A class already on the visiting chain is not re-entered. Its current registry entry,
            // still the placeholder, is used instead, so a class named in its own parent's type
            // arguments does not recurse forever.
            var materializedBase = visiting.Contains(type.Name)
                ? _classRegistry[type.Name]
                : MaterializeClassTypeSymbol(type.Name, visiting);

            if (type.TypeArguments is not { Count: > 0 })
            {
                return materializedBase;
            }

            var resolvedArguments = type.TypeArguments
                .Select(argument => MaterializeReferencedTypeSymbol(argument, visiting))
                .ToList();
            return ConstructUserDefinedType(materializedBase, resolvedArguments);
        }

        return MaterializeReferencedTypeArguments(type, visiting);
    }

    /// <summary>
    /// Handles types that are not user classes. A type with no arguments is returned as is.
    /// Otherwise a new type is constructed from materialized arguments and a materialized Parent.
    /// </summary>
    private TypeSymbol MaterializeReferencedTypeArguments(TypeSymbol type, HashSet<string> visiting)
    {
        if (type.TypeArguments is not { Count: > 0 })
        {
            return type;
        }

        var resolvedArguments = type.TypeArguments
            .Select(argument => MaterializeReferencedTypeSymbol(argument, visiting))
            .ToList();
        var materializedParent = type.Parent is null
            ? null
            : MaterializeReferencedTypeSymbol(type.Parent, visiting);
        return TypeSymbol.Construct(type, resolvedArguments, materializedParent);
    }

    /// <summary>
    /// A null parameter list means the type is not generic and nothing is recorded. Each parameter
    /// becomes a descriptor with its name and its constraint lexemes, or an empty list when it has
    /// no constraints. The definition goes under the qualified name and also under the short name,
    /// but only if the short name is not already taken.
    /// </summary>
    private void RegisterGenericTypeDefinition(
        string typeName,
        string shortName,
        IReadOnlyList<GenericTypeParameter>? typeParameters)
    {
        if (typeParameters is null)
        {
            return;
        }

        var parameterDescriptors = typeParameters
            .Select(parameter => new GenericTypeParameterDescriptor(
                parameter.Name.Lexeme,
                parameter.Constraints?.Select(constraint => constraint.Lexeme).ToList()
                ?? []))
            .ToList();

        var definition = new GenericTypeDefinitionDescriptor(typeName, parameterDescriptors);
        _genericTypeDefinitions[typeName] = definition;

        if (!string.Equals(typeName, shortName, StringComparison.OrdinalIgnoreCase) &&
            !_genericTypeDefinitions.ContainsKey(shortName))
        {
            _genericTypeDefinitions[shortName] = definition;
        }
    }

    /// <summary>
    /// Prefers the name assigned by `RegisterClassName` and falls back to qualifying the short
    /// name. Module, class and generic contexts are pushed here and undone in reverse order at the
    /// end. Member lookups during registration therefore see the class's own type parameters and
    /// module.
    /// </summary>
    private void RegisterClassMembers(ClassDeclaration classDecl, string? containingModuleName = null)
    {
        string shortName = classDecl.Name.Lexeme;
        string qualifiedName = _classTypeNames.TryGetValue(classDecl, out var registeredName)
            ? registeredName
            : QualifyTypeName(shortName, containingModuleName);
        if (containingModuleName is not null)
        {
            PushModuleContext(containingModuleName);
        }

        PushClassTypeContext(qualifiedName);
        var genericScopeSymbols = RegisterGenericTypeParameters(classDecl.TypeParameters);

        var properties = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var propertyDescriptors = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        var sharedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var constantNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var constantValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Lists instance, non-computed properties in declaration order; shared and computed
        // properties are left out.
        var autoOrder = new List<string>();
        foreach (var member in classDecl.Members)
        {
            if (member is PropertyDeclaration prop)
            {
                var propType = ResolveDeclaredType(prop.TypeName, prop.IsArray);
                // A later property with the same name, compared case-insensitively, overwrites an
                // earlier one in these tables.
                properties[prop.Name.Lexeme] = propType;
                propertyDescriptors[prop.Name.Lexeme] = BuildPropertyDescriptor(
                    prop.Name.Lexeme,
                    propType,
                    prop.Access,
                    prop.IsShared,
                    prop.IsReadonly,
                    prop.IsComputed,
                    IsAccessorBodyEmpty(prop.GetBody),
                    IsAccessorBodyEmpty(prop.SetBody),
                    prop.Deprecation,
                    prop.TypeName.Lexeme);
                RecordPropertyDeclaration(prop, qualifiedName, propertyDescriptors[prop.Name.Lexeme]);
                if (prop.IsShared)
                {
                    sharedNames.Add(prop.Name.Lexeme);
                }
                if (!prop.IsShared && !prop.IsComputed)
                {
                    autoOrder.Add(prop.Name.Lexeme);
                }
            }
            else if (member is ConstDeclaration constDecl)
            {
                // A declared type wins. Otherwise `InferConstantType` guesses the type from the
                // shape of the initializer, and Unknown is the result for anything that is not
                // literal.
                var constType = constDecl.TypeName.HasValue
                    ? ResolveDeclaredType(constDecl.TypeName.Value)
                    : InferConstantType(constDecl.Initializer);
                properties[constDecl.Name.Lexeme] = constType;
                // Constants are always registered as shared, readonly and non-computed, with
                // neither accessor treated as empty.
                propertyDescriptors[constDecl.Name.Lexeme] = BuildPropertyDescriptor(
                    constDecl.Name.Lexeme,
                    constType,
                    constDecl.Access,
                    isShared: true,
                    isReadonly: true,
                    isComputed: false,
                    getterEmpty: false,
                    setterEmpty: false,
                    deprecation: constDecl.Deprecation);
                _resolvedSharedDataDeclarations[constDecl] = new ResolvedSharedDataDeclaration(
                    qualifiedName,
                    propertyDescriptors[constDecl.Name.Lexeme]);
                sharedNames.Add(constDecl.Name.Lexeme);
                constantNames.Add(constDecl.Name.Lexeme);
                // Keeps the initializer rendered back to source-like text, for example "8 * 1024".
                constantValues[constDecl.Name.Lexeme] = FormatConstantInitializer(constDecl.Initializer);
            }
        }
        _classProperties[qualifiedName] = properties;
        _classPropertyDescriptors[qualifiedName] = propertyDescriptors;
        _classAutoPropertyOrder[qualifiedName] = autoOrder;
        // The shared, constant and value tables are written only when they are non-empty, so a
        // missing key means the type has no such members.
        if (sharedNames.Count > 0)
        {
            _sharedPropertyNames[qualifiedName] = sharedNames;
        }
        if (constantNames.Count > 0)
        {
            _constantNames[qualifiedName] = constantNames;
        }
        if (constantValues.Count > 0)
        {
            _constantValues[qualifiedName] = constantValues;
        }

        // Populate methods/events/handlers into class metadata (single source of truth)
        RegisterMethodsForType(qualifiedName, classDecl.Members);
        RegisterEventsForType(qualifiedName, classDecl.Members);
        RegisterEventHandlersForType(qualifiedName, classDecl.Members);

        // Mirror to short name if different (file backward compatibility)
        if (!string.Equals(qualifiedName, shortName, StringComparison.OrdinalIgnoreCase) &&
            _classRegistry.TryGetValue(shortName, out var shortType) &&
            _classRegistry.TryGetValue(qualifiedName, out var qualType) &&
            shortType == qualType)
        {
            _classProperties[shortName] = properties;
            _classPropertyDescriptors[shortName] = propertyDescriptors;
            _classAutoPropertyOrder[shortName] = autoOrder;
            if (sharedNames.Count > 0)
            {
                _sharedPropertyNames[shortName] = sharedNames;
            }
            if (constantNames.Count > 0)
            {
                _constantNames[shortName] = constantNames;
            }
            if (constantValues.Count > 0)
            {
                _constantValues[shortName] = constantValues;
            }
            RegisterMethodsForType(shortName, classDecl.Members);
            RegisterEventsForType(shortName, classDecl.Members);
            // The short name gets the very handler dictionary stored under the qualified name, not
            // a separate copy.
            _classEventHandlers[shortName] = _classEventHandlers[qualifiedName];
        }

        RestoreGenericTypeParameters(genericScopeSymbols);
        PopClassTypeContext();
        if (containingModuleName is not null)
        {
            PopModuleContext();
        }
    }

    /// <summary>
    /// The caller supplies the type name. Methods and events are registered from
    /// `ifaceDecl.Methods`, and the property entries in that list are collected separately.
    /// Interface properties are forced public, non-shared and non-computed, with neither accessor
    /// treated as empty.
    /// </summary>
    private void RegisterInterfaceMembers(
        string typeName,
        InterfaceDeclaration ifaceDecl,
        string? containingModuleName = null)
    {
        string shortName = ifaceDecl.Name.Lexeme;
        if (containingModuleName is not null)
        {
            PushModuleContext(containingModuleName);
        }

        var genericScopeSymbols = RegisterGenericTypeParameters(ifaceDecl.TypeParameters);
        RegisterMethodsForType(typeName, ifaceDecl.Methods);
        RegisterEventsForType(typeName, ifaceDecl.Methods);

        var properties = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var propertyDescriptors = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in ifaceDecl.Methods)
        {
            // `ifaceDecl.Methods` also holds property declarations; only those are turned into
            // property entries in this loop.
            if (member is not PropertyDeclaration prop)
            {
                continue;
            }

            var propType = ResolveDeclaredType(prop.TypeName, prop.IsArray);
            properties[prop.Name.Lexeme] = propType;
            propertyDescriptors[prop.Name.Lexeme] = BuildPropertyDescriptor(
                prop.Name.Lexeme,
                propType,
                AccessModifier.Public,
                false,
                prop.IsReadonly,
                false,
                false,
                false,
                prop.Deprecation,
                prop.TypeName.Lexeme);
            RecordPropertyDeclaration(prop, typeName, propertyDescriptors[prop.Name.Lexeme]);
        }
        _classProperties[typeName] = properties;
        _classPropertyDescriptors[typeName] = propertyDescriptors;

        // Mirror to short name if different (file backward compatibility)
        if (!string.Equals(typeName, shortName, StringComparison.OrdinalIgnoreCase) &&
            _classRegistry.TryGetValue(shortName, out var shortType) &&
            _classRegistry.TryGetValue(typeName, out var qualType) &&
            shortType == qualType)
        {
            RegisterMethodsForType(shortName, ifaceDecl.Methods);
            RegisterEventsForType(shortName, ifaceDecl.Methods);
            _classProperties[shortName] = properties;
            _classPropertyDescriptors[shortName] = propertyDescriptors;
        }

        RestoreGenericTypeParameters(genericScopeSymbols);
        if (containingModuleName is not null)
        {
            PopModuleContext();
        }
    }

    /// <summary>
    /// Types only literal-shaped initializers. A long becomes Integer, a double becomes Double, a
    /// string becomes String, and a Boolean expression becomes Boolean. A unary expression over a
    /// numeric literal, such as -5, takes the literal's type without examining the operator.
    /// Everything else becomes Unknown.
    /// </summary>
    private static TypeSymbol InferConstantType(Expression initializer) => initializer switch
    {
        LiteralExpression lit => lit.Value switch
        {
            long => TypeSymbol.Integer,
            double => TypeSymbol.Double,
            string => TypeSymbol.String,
            _ => TypeSymbol.Unknown
        },
        BooleanExpression => TypeSymbol.Boolean,
        UnaryExpression { Operand: LiteralExpression lit } => lit.Value switch
        {
            long => TypeSymbol.Integer,
            double => TypeSymbol.Double,
            _ => TypeSymbol.Unknown
        },
        _ => TypeSymbol.Unknown
    };

    /// <summary>
    /// Rebuilds source-like text recursively. Binary operators are padded with spaces, grouping
    /// keeps its parentheses, and calls, indexers and literals are joined with ", ". For example,
    /// Binary(8, "*", 1024) renders as "8 * 1024". Node kinds that are not listed become
    /// "&lt;expression&gt;".
    /// </summary>
    private static string FormatConstantInitializer(Expression initializer) => initializer switch
    {
        LiteralExpression lit => FormatLiteralValue(lit.Value),
        BooleanExpression b => b.Value ? "True" : "False",
        NothingExpression => "Nothing",
        VariableExpression v => v.Name.Lexeme,
        DotShorthandExpression d => "." + d.MemberName.Lexeme,
        GetExpression get => FormatConstantInitializer(get.Object) + "." + get.Name.Lexeme,
        GroupingExpression grouping => "(" + FormatConstantInitializer(grouping.Inner) + ")",
        UnaryExpression unary => FormatUnaryConstantInitializer(unary),
        BinaryExpression bin =>
            $"{FormatConstantInitializer(bin.Left)} {bin.Operator.Lexeme} {FormatConstantInitializer(bin.Right)}",
        CallExpression call =>
            FormatConstantInitializer(call.Callee) + "(" +
            string.Join(", ", call.Arguments.Select(FormatConstantInitializer)) + ")",
        NewExpression newExpr =>
            $"New {newExpr.FullClassName}({string.Join(", ", newExpr.Arguments.Select(FormatConstantInitializer))})",
        ArrayLiteralExpression array =>
            "[" + string.Join(", ", array.Elements.Select(FormatConstantInitializer)) + "]",
        DictionaryLiteralExpression dictionary =>
            "{" + string.Join(
                ", ",
                dictionary.Entries.Select(entry =>
                    FormatConstantInitializer(entry.Item1) + ": " + FormatConstantInitializer(entry.Item2))) + "}",
        IndexExpression index =>
            FormatConstantInitializer(index.Object) + "[" +
            string.Join(", ", index.Indices.Select(FormatConstantInitializer)) + "]",
        _ => "<expression>"
    };

    /// <summary>
    /// "Not" is matched case-insensitively and followed by a space, so the result reads "Not Done".
    /// Any other operator is attached directly, so a minus gives "-5".
    /// </summary>
    private static string FormatUnaryConstantInitializer(UnaryExpression unary)
    {
        var operand = FormatConstantInitializer(unary.Operand);
        return string.Equals(unary.Operator.Lexeme, "Not", StringComparison.OrdinalIgnoreCase)
            ? "Not " + operand
            : unary.Operator.Lexeme + operand;
    }

    /// <summary>
    /// Numbers use the invariant culture, so 1.5 renders as "1.5" whatever the machine's locale.
    /// Integers go through the IFormattable branch, and strings are quoted and escaped.
    /// </summary>
    private static string FormatLiteralValue(object value) => value switch
    {
        string s => "\"" + EscapeStringLiteral(s) + "\"",
        double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>
    /// Backslashes are replaced first so the backslashes added by the later replacements are not
    /// doubled again. For example, a"b becomes a\"b and a tab becomes \t.
    /// </summary>
    private static string EscapeStringLiteral(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal);
}
