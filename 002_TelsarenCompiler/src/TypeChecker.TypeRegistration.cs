/*
 * Registers user-declared classes, interfaces and enums in the type checker's lookup tables,
 * working in stages. RegisterClassName reserves each class's qualified name, stores a placeholder
 * symbol and queues the class together with the imports active at that point.
 * RegisterClassHierarchies reads that queue and resolves superclass and interface names under the
 * saved imports. MaterializeClassHierarchies then swaps each placeholder for a symbol whose parent
 * chain is built recursively, using a visiting set to break inheritance cycles.
 * RegisterClassMembers and RegisterInterfaceMembers fill the property, constant, method and event
 * tables, and enum members are given sequential integer values.
 */
using Telsaren.Runtime;
using System.Collections.Immutable;
using System.Globalization;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    /// <summary>
    /// Reports TYP001 when a sub or function has the same name, compared case-insensitively, as a
    /// property or a constant. Var declarations also count when includeVarDeclarations is true. The
    /// members sequence is enumerated twice, so it must yield the same items both times.
    /// </summary>
    private void ValidateNoPropertyMethodNameConflicts(string typeKind, string typeName, IEnumerable<Statement> members, bool includeVarDeclarations = false)
    {
        var properties = new Dictionary<string, Token>(StringComparer.OrdinalIgnoreCase);
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var member in members)
        {
            switch (member)
            {
                case PropertyDeclaration property:
                    // TryAdd keeps the first declaration of a name, so the related span in the
                    // diagnostic points at the earliest conflicting property.
                    properties.TryAdd(property.Name.Lexeme, property.Name);
                    break;
                case ConstDeclaration constant:
                    properties.TryAdd(constant.Name.Lexeme, constant.Name);
                    break;
                case VarDeclaration property when includeVarDeclarations:
                    properties.TryAdd(property.Name.Lexeme, property.Name);
                    break;
            }
        }

        foreach (var member in members)
        {
            var methodName = member switch
            {
                SubDeclaration sub => (Token?)sub.Name,
                FunctionDeclaration function => function.Name,
                _ => null
            };

            // The reported set keeps overloads from producing repeated errors. For example, a
            // property Count with two functions named Count gives one TYP001, attached to the
            // first function.
            if (methodName.HasValue && properties.TryGetValue(methodName.Value.Lexeme, out var previousProperty) && reported.Add(methodName.Value.Lexeme))
            {
                Error(
                    $"{typeKind} '{typeName}' defines both a property and a method named '{methodName.Value.Lexeme}'. Rename one of them.",
                    methodName.Value,
                    "TYP001",
                    null,
                    [new DiagnosticRelatedSpan(previousProperty.Span, "The conflicting property is declared here.")]);
            }
        }
    }

    /// <summary>
    /// Returns false after reporting TYP000 if the name collides with a type in the built-in
    /// catalog or was already added to _declaredTypeNames. The built-in check is skipped when the
    /// catalog is a BuiltInTypeRegistry.
    /// </summary>
    private bool TryRegisterDeclaredTypeName(string name, Token nameToken)
    {
        if (_builtInApiCatalog is not BuiltInTypeRegistry && _builtInApiCatalog.ContainsType(name))
        {
            Error($"Type '{name}' conflicts with a built-in type of the same name. Rename the declared type.", nameToken, "TYP000");
            return false;
        }

        if (_declaredTypeNames.Add(name))
        {
            return true;
        }

        Error($"Type '{name}' is already declared.", nameToken, "TYP000");
        return false;
    }

    private void RegisterClassName(ClassDeclaration classDecl, string? containingModuleName = null)
    {
        var shortName = classDecl.Name.Lexeme;
        var typeName = QualifyTypeName(shortName, containingModuleName);
        // Both maps are written before the duplicate check, so a rejected duplicate class still
        // has a name mapping that later passes can look up.
        _classTypeNames[classDecl] = typeName;
        _resolvedTypeDeclarations[classDecl] = typeName;
        if (!TryRegisterDeclaredTypeName(typeName, classDecl.Name))
        {
            return;
        }

        RegisterGenericTypeDefinition(typeName, shortName, classDecl.TypeParameters);
        RegisterTypeDeprecation(typeName, shortName, classDecl.Deprecation);
        // Placeholder with Object as parent. MaterializeClassTypeSymbol replaces it once the
        // superclass chain has been resolved.
        _classRegistry[typeName] = new TypeSymbol(typeName, TypeSymbol.Object);
        // ToList takes a snapshot of the imports active now, so the deferred hierarchy pass
        // resolves names against the imports in effect where the class was declared.
        _pendingClassHierarchies.Add((classDecl, typeName, containingModuleName, EnumerateActiveImports().ToList()));
    }

    private void RegisterClassHierarchies()
    {
        foreach (var (classDecl, typeName, containingModuleName, importScope) in _pendingClassHierarchies)
        {
            var className = classDecl.Name.Lexeme;
            // The class's own type parameters are put in scope so that a superclass such as
            // Base(Of T) can resolve T. The finally block restores the previous set.
            var ownerTypeParameters = RegisterGenericTypeParameters(classDecl.TypeParameters);

            PushImportScope(importScope);
            try
            {
                TypeSymbol? resolvedParent = null;
                if (classDecl.SuperClass != null)
                {
                    if (containingModuleName != null)
                    {
                        // Resolving inside the module context lets unqualified superclass names
                        // find sibling types declared in the same module.
                        PushModuleContext(containingModuleName);
                    }
                    resolvedParent = ResolveType(classDecl.SuperClass.Value);
                    if (containingModuleName != null)
                    {
                        PopModuleContext();
                    }
                    // If the superclass cannot be resolved, Object is used instead, so
                    // materialization still has a parent to build on.
                    if (resolvedParent == TypeSymbol.Unknown)
                    {
                        resolvedParent = TypeSymbol.Object;
                    }
                }
                // A null value is stored when there is no superclass. Later passes use ContainsKey
                // on this dictionary to tell whether a name belongs to a class queued here.
                _resolvedParentSymbolsByTypeName[typeName] = resolvedParent;
                if (resolvedParent != null)
                {
                    _resolvedSuperclassNames[classDecl] = resolvedParent.Name;
                }

                // Resolve interfaces
                if (classDecl.Interfaces != null)
                {
                    var ifaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var ifaceSymbols = new List<TypeSymbol>(classDecl.Interfaces.Count);
                    var implementedInterfaceNames = new List<string>(classDecl.Interfaces.Count);
                    if (containingModuleName != null)
                    {
                        PushModuleContext(containingModuleName);
                    }
                    foreach (var ifaceToken in classDecl.Interfaces)
                    {
                        var resolved = ResolveType(ifaceToken);
                        // If an interface is unresolved, the written lexeme is kept so the class
                        // still records the interface it claims to implement.
                        var canonicalName = resolved != TypeSymbol.Unknown ? resolved.Name : ifaceToken.Lexeme;
                        ifaces.Add(canonicalName);
                        ifaceSymbols.Add(resolved);
                        implementedInterfaceNames.Add(canonicalName);
                    }
                    if (containingModuleName != null)
                    {
                        PopModuleContext();
                    }
                    _classInterfaces[typeName] = ifaces;
                    _classInterfaceTypes[typeName] = ifaceSymbols;
                    _resolvedImplementedInterfaces[classDecl] = implementedInterfaceNames;
                    // The interfaces are also indexed under the short name, but only when that
                    // name differs from the qualified one and is not already claimed by another
                    // declared type or by another class's interface entry. The first class to
                    // claim it wins.
                    if (!string.Equals(typeName, className, StringComparison.OrdinalIgnoreCase) && !_classInterfaces.ContainsKey(className) && !_declaredTypeNames.Contains(className))
                    {
                        _classInterfaces[className] = ifaces;
                        _classInterfaceTypes[className] = ifaceSymbols;
                    }
                }
            }
            finally
            {
                PopImportScope();
                RestoreGenericTypeParameters(ownerTypeParameters);
            }
        }
    }

    /// <summary>
    /// Must run after RegisterClassHierarchies, because it reads _resolvedParentSymbolsByTypeName.
    /// Enums nested in a class are registered after the class symbol exists, so RegisterEnum finds
    /// the class in _classRegistry and treats the enum as nested.
    /// </summary>
    private void MaterializeClassHierarchies()
    {
        foreach (var (classDecl, typeName, _, _) in _pendingClassHierarchies)
        {
            MaterializeClassTypeSymbol(typeName, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            foreach (var member in classDecl.Members)
            {
                if (member is EnumDeclaration enumDecl)
                {
                    RegisterEnum(enumDecl, typeName);
                }
            }
        }
    }

    /// <summary>
    /// Memoized through _materializedClassTypeNames. In a cycle where A inherits B and B inherits
    /// A, materializing A puts A in visiting and recurses into B; B's parent A is already being
    /// visited, so B gets Object and A then gets B as its parent.
    /// </summary>
    private TypeSymbol MaterializeClassTypeSymbol(string className, HashSet<string> visiting)
    {
        if (_materializedClassTypeNames.Contains(className))
        {
            return _classRegistry[className];
        }

        if (!visiting.Add(className))
        {
            return TypeSymbol.Object;
        }

        var parentType = TypeSymbol.Object;
        if (_resolvedParentSymbolsByTypeName.TryGetValue(className, out var resolvedParent) && resolvedParent is not null)
        {
            parentType = MaterializeAncestorTypeSymbol(resolvedParent, visiting);
        }

        // Overwrites the placeholder entry with a new symbol carrying the materialized parent. The
        // name is then marked done and dropped from visiting.
        var materialized = new TypeSymbol(className, parentType);
        _classRegistry[className] = materialized;
        _materializedClassTypeNames.Add(className);
        visiting.Remove(className);
        return materialized;
    }

    /// <summary>
    /// A parent that is not a class queued here, such as a built-in type, only has its type
    /// arguments materialized. A generic user class has its arguments materialized and is
    /// constructed from the materialized definition.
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
            // Object here means the parent definition hit a cycle. Object is returned instead of
            // building a generic form of Object.
            if (materializedParent == TypeSymbol.Object)
            {
                return TypeSymbol.Object;
            }

            var parentTypeArguments = resolvedParent.TypeArguments
                .Select(argument => MaterializeReferencedTypeSymbol(argument, visiting))
                .ToList();
            return ConstructUserDefinedType(materializedParent, parentTypeArguments);
        }

        return materializedParent;
    }

    /// <summary>
    /// Type parameters such as T are returned unchanged. A class that is still being visited is
    /// taken from the registry instead of being recursed into. For example, with Node Inherits
    /// Base(Of Node), the argument Node resolves to Node's current registry entry rather than
    /// collapsing to Object.
    /// </summary>
    private TypeSymbol MaterializeReferencedTypeSymbol(TypeSymbol type, HashSet<string> visiting)
    {
        if (type.IsTypeParameter)
        {
            return type;
        }

        if (_resolvedParentSymbolsByTypeName.ContainsKey(type.Name))
        {
            var materialized = visiting.Contains(type.Name)
                ? _classRegistry[type.Name]
                : MaterializeClassTypeSymbol(type.Name, visiting);
            if (type.TypeArguments is not { Count: > 0 })
            {
                return materialized;
            }

            var typeArguments = type.TypeArguments
                .Select(argument => MaterializeReferencedTypeSymbol(argument, visiting))
                .ToList();
            return ConstructUserDefinedType(materialized, typeArguments);
        }

        return MaterializeReferencedTypeArguments(type, visiting);
    }

    /// <summary>
    /// Non-generic types are returned as they are. Generic ones are rebuilt with their arguments
    /// and their parent materialized.
    /// </summary>
    private TypeSymbol MaterializeReferencedTypeArguments(TypeSymbol type, HashSet<string> visiting)
    {
        if (type.TypeArguments is not { Count: > 0 })
        {
            return type;
        }

        var typeArguments = type.TypeArguments
            .Select(argument => MaterializeReferencedTypeSymbol(argument, visiting))
            .ToList();
        var parent = type.Parent == null ? null : MaterializeReferencedTypeSymbol(type.Parent, visiting);
        return TypeSymbol.Construct(type, typeArguments, parent);
    }

    /// <summary>
    /// Does nothing for non-generic declarations. The descriptor is stored under the qualified
    /// name, and also under the short name when that differs and is not taken yet, so the first
    /// declaration keeps the short alias.
    /// </summary>
    private void RegisterGenericTypeDefinition(
        string typeName,
        string shortName,
        IReadOnlyList<GenericTypeParameter>? typeParameters)
    {
        if (typeParameters == null)
        {
            return;
        }

        var parameters = typeParameters
            .Select(parameter => new GenericTypeParameterDescriptor(
                parameter.Name.Lexeme,
                parameter.Constraints?.Select(constraint => constraint.Lexeme).ToList() ?? []))
            .ToList();

        var descriptor = new GenericTypeDefinitionDescriptor(typeName, parameters);
        _genericTypeDefinitions[typeName] = descriptor;
        if (!string.Equals(typeName, shortName, StringComparison.OrdinalIgnoreCase) &&
            !_genericTypeDefinitions.ContainsKey(shortName))
        {
            _genericTypeDefinitions[shortName] = descriptor;
        }
    }

    /// <summary>
    /// Looks up the qualified name stored by RegisterClassName and recomputes it only if it is
    /// missing. Module context, class context and type parameters are pushed so that member types
    /// resolve as they would inside the class body. They are popped in reverse order at the end.
    /// </summary>
    private void RegisterClassMembers(ClassDeclaration classDecl, string? containingModuleName = null)
    {
        var shortName = classDecl.Name.Lexeme;
        var typeName = _classTypeNames.TryGetValue(classDecl, out var qualifiedName) ? qualifiedName : QualifyTypeName(shortName, containingModuleName);
        if (containingModuleName != null)
        {
            PushModuleContext(containingModuleName);
        }

        PushClassTypeContext(typeName);
        var ownerTypeParameters = RegisterGenericTypeParameters(classDecl.TypeParameters);
        var properties = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var propertyDescriptors = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        var sharedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var constantNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var constantValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Holds non-shared, non-computed properties in declaration order.
        var autoProperties = new List<string>();

        foreach (var member in classDecl.Members)
        {
            if (member is PropertyDeclaration prop)
            {
                // If a later member has the same name, it replaces the earlier entry in both
                // dictionaries.
                var symbol = ResolveDeclaredType(prop.TypeName, prop.IsArray);
                properties[prop.Name.Lexeme] = symbol;
                propertyDescriptors[prop.Name.Lexeme] = BuildPropertyDescriptor(
                    prop.Name.Lexeme,
                    symbol,
                    prop.Access,
                    prop.IsShared,
                    prop.IsReadonly,
                    prop.IsComputed,
                    IsAccessorBodyEmpty(prop.GetBody),
                    IsAccessorBodyEmpty(prop.SetBody),
                    prop.Deprecation,
                    prop.TypeName.Lexeme);
                RecordPropertyDeclaration(prop, typeName, propertyDescriptors[prop.Name.Lexeme]);
                if (prop.IsShared)
                {
                    sharedNames.Add(prop.Name.Lexeme);
                }

                if (!prop.IsShared && !prop.IsComputed)
                {
                    autoProperties.Add(prop.Name.Lexeme);
                }
            }
            else if (member is ConstDeclaration constant)
            {
                // An untyped constant gets its type from its initializer, and only simple literals
                // produce a known type.
                var symbol = constant.TypeName.HasValue
                    ? ResolveDeclaredType(constant.TypeName.Value, isArraySyntax: false)
                    : InferConstantType(constant.Initializer);
                properties[constant.Name.Lexeme] = symbol;
                propertyDescriptors[constant.Name.Lexeme] = BuildPropertyDescriptor(
                    constant.Name.Lexeme,
                    symbol,
                    constant.Access,
                    isShared: true,
                    isReadonly: true,
                    isComputed: false,
                    isGetterEmpty: false,
                    isSetterEmpty: false,
                    deprecation: constant.Deprecation);
                // Constants are always recorded as shared and readonly, whatever their declared
                // modifiers.
                _resolvedSharedDataDeclarations[constant] = new ResolvedSharedDataDeclaration(
                    typeName,
                    propertyDescriptors[constant.Name.Lexeme]);
                sharedNames.Add(constant.Name.Lexeme);
                constantNames.Add(constant.Name.Lexeme);
                // Keeps a source-like text of the initializer, not an evaluated value.
                constantValues[constant.Name.Lexeme] = FormatConstantInitializer(constant.Initializer);
            }
        }

        _classProperties[typeName] = properties;
        _classPropertyDescriptors[typeName] = propertyDescriptors;
        _classAutoPropertyOrder[typeName] = autoProperties;
        // Empty sets are not stored, so a missing key means the type has none.
        if (sharedNames.Count > 0)
        {
            _sharedPropertyNames[typeName] = sharedNames;
        }

        if (constantNames.Count > 0)
        {
            _constantNames[typeName] = constantNames;
        }

        if (constantValues.Count > 0)
        {
            _constantValues[typeName] = constantValues;
        }

        RegisterMethodsForType(typeName, classDecl.Members);
        RegisterEventsForType(typeName, classDecl.Members);
        RegisterEventHandlersForType(typeName, classDecl.Members);

        // Mirrors every table under the short name only when the registry maps the short name to
        // the same symbol object as the qualified name. Event handlers are not registered again;
        // the short name shares the handler entry of the qualified name.
        if (!string.Equals(typeName, shortName, StringComparison.OrdinalIgnoreCase) &&
            _classRegistry.TryGetValue(shortName, out var shortSymbol) &&
            _classRegistry.TryGetValue(typeName, out var typeSymbol) &&
            ReferenceEquals(shortSymbol, typeSymbol))
        {
            _classProperties[shortName] = properties;
            _classPropertyDescriptors[shortName] = propertyDescriptors;
            _classAutoPropertyOrder[shortName] = autoProperties;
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
            _classEventHandlers[shortName] = _classEventHandlers[typeName];
        }

        RestoreGenericTypeParameters(ownerTypeParameters);
        PopClassTypeContext();
        if (containingModuleName != null)
        {
            PopModuleContext();
        }
    }

    /// <summary>
    /// Interface properties are forced to public, non-shared and non-computed, and are read from
    /// the same member list as the methods. Unlike the class path, no class type context is pushed.
    /// </summary>
    private void RegisterInterfaceMembers(string typeName, InterfaceDeclaration ifaceDecl, string? containingModuleName = null)
    {
        var shortName = ifaceDecl.Name.Lexeme;
        if (containingModuleName != null)
        {
            PushModuleContext(containingModuleName);
        }
        var ownerTypeParameters = RegisterGenericTypeParameters(ifaceDecl.TypeParameters);
        RegisterMethodsForType(typeName, ifaceDecl.Methods);
        RegisterEventsForType(typeName, ifaceDecl.Methods);

        var properties = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var propertyDescriptors = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in ifaceDecl.Methods)
        {
            if (member is not PropertyDeclaration prop)
            {
                continue;
            }

            var symbol = ResolveDeclaredType(prop.TypeName, prop.IsArray);
            properties[prop.Name.Lexeme] = symbol;
            propertyDescriptors[prop.Name.Lexeme] = BuildPropertyDescriptor(
                prop.Name.Lexeme,
                symbol,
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

        // The short-name aliases are written under the same condition as for classes: both names
        // must map to the same registry symbol.
        if (!string.Equals(typeName, shortName, StringComparison.OrdinalIgnoreCase) &&
            _classRegistry.TryGetValue(shortName, out var shortSymbol) &&
            _classRegistry.TryGetValue(typeName, out var typeSymbol) &&
            ReferenceEquals(shortSymbol, typeSymbol))
        {
            RegisterMethodsForType(shortName, ifaceDecl.Methods);
            RegisterEventsForType(shortName, ifaceDecl.Methods);
            _classProperties[shortName] = properties;
            _classPropertyDescriptors[shortName] = propertyDescriptors;
        }

        RestoreGenericTypeParameters(ownerTypeParameters);
        if (containingModuleName != null)
        {
            PopModuleContext();
        }
    }

    /// <summary>
    /// Example: the initializer -5 is a unary expression over a long literal, so it infers Integer.
    /// Nothing, calls and other expressions infer Unknown.
    /// </summary>
    private static TypeSymbol InferConstantType(Expression initializer)
    {
        return initializer switch
        {
            LiteralExpression literal => literal.Value switch
            {
                long => TypeSymbol.Integer,
                double => TypeSymbol.Double,
                string => TypeSymbol.String,
                _ => TypeSymbol.Unknown
            },
            BooleanExpression => TypeSymbol.Boolean,
            UnaryExpression { Operand: LiteralExpression { Value: long or double } literal } => literal.Value switch
            {
                long => TypeSymbol.Integer,
                double => TypeSymbol.Double,
                _ => TypeSymbol.Unknown
            },
            _ => TypeSymbol.Unknown
        };
    }

    /// <summary>
    /// Rebuilds source-like text recursively. For example, a binary a + 1 gives "a + 1", a call
    /// f(x, 2) gives "f(x, 2)", and any kind not matched here gives "&lt;expression&gt;". The
    /// tripled braces in the dictionary case produce literal { and } around the entries.
    /// </summary>
    private static string FormatConstantInitializer(Expression initializer)
    {
        return initializer switch
        {
            LiteralExpression literal => FormatLiteralValue(literal.Value),
            BooleanExpression boolean => boolean.Value ? "True" : "False",
            NothingExpression => "Nothing",
            VariableExpression variable => variable.Name.Lexeme,
            DotShorthandExpression shorthand => "." + shorthand.MemberName.Lexeme,
            GetExpression get => $"{FormatConstantInitializer(get.Object)}.{get.Name.Lexeme}",
            GroupingExpression grouping => $"({FormatConstantInitializer(grouping.Inner)})",
            UnaryExpression unary => FormatUnaryConstantInitializer(unary),
            BinaryExpression binary => $"{FormatConstantInitializer(binary.Left)} {binary.Operator.Lexeme} {FormatConstantInitializer(binary.Right)}",
            CallExpression call => $"{FormatConstantInitializer(call.Callee)}({string.Join(", ", call.Arguments.Select(FormatConstantInitializer))})",
            NewExpression create => $"New {create.FullClassName}({string.Join(", ", create.Arguments.Select(FormatConstantInitializer))})",
            ArrayLiteralExpression array => $"[{string.Join(", ", array.Elements.Select(FormatConstantInitializer))}]",
            DictionaryLiteralExpression dictionary => $"{{{string.Join(", ", dictionary.Entries.Select(entry => $"{FormatConstantInitializer(entry.Key)}: {FormatConstantInitializer(entry.Value)}"))}}}",
            IndexExpression index => $"{FormatConstantInitializer(index.Object)}[{string.Join(", ", index.Indices.Select(FormatConstantInitializer))}]",
            _ => "<expression>"
        };
    }

    /// <summary>
    /// Not is a word operator and needs a space ("Not x"). Symbol operators are attached directly
    /// ("-5").
    /// </summary>
    private static string FormatUnaryConstantInitializer(UnaryExpression unary)
    {
        var operand = FormatConstantInitializer(unary.Operand);
        return string.Equals(unary.Operator.Lexeme, "Not", StringComparison.OrdinalIgnoreCase)
            ? "Not " + operand
            : unary.Operator.Lexeme + operand;
    }

    /// <summary>
    /// Invariant culture keeps the output stable across locales, so 1.5 prints as "1.5" and not
    /// "1,5".
    /// </summary>
    private static string FormatLiteralValue(object? value)
    {
        return value switch
        {
            string text => "\"" + EscapeStringLiteral(text) + "\"",
            double number => number.ToString(CultureInfo.InvariantCulture),
            float number => number.ToString(CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };
    }

    /// <summary>
    /// The backslash is escaped first so that backslashes added by the later replacements are not
    /// doubled. For example, a"b becomes a\"b.
    /// </summary>
    private static string EscapeStringLiteral(string text)
        => text
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal);

    private void RegisterEnum(EnumDeclaration enumDecl, string? containingTypeName = null)
    {
        var shortName = enumDecl.Name.Lexeme;
        // containingTypeName is the class's qualified name when the enum is nested in a class.
        var enumTypeName = QualifyTypeName(shortName, containingTypeName);
        _resolvedTypeDeclarations[enumDecl] = enumTypeName;
        if (!TryRegisterDeclaredTypeName(enumTypeName, enumDecl.Name))
        {
            return;
        }

        var enumType = new TypeSymbol(enumTypeName, TypeSymbol.Object);
        _classRegistry[enumTypeName] = enumType;

        // An enum counts as nested only when its container is a registered type that is not a
        // module or namespace. Those enums are also indexed under their short name, as a set of
        // qualified names.
        var isNestedInClass = containingTypeName != null &&
            _classRegistry.ContainsKey(containingTypeName) &&
            !_moduleNames.Contains(containingTypeName) &&
            !IsNamespaceName(containingTypeName);
        if (isNestedInClass)
        {
            if (!_classNestedEnumNamesByShortName.TryGetValue(shortName, out var nestedEnumNames))
            {
                nestedEnumNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _classNestedEnumNamesByShortName[shortName] = nestedEnumNames;
            }

            nestedEnumNames.Add(enumTypeName);
        }

        // Deprecation is keyed by the short name unless the enum is nested, in which case the
        // qualified name is used for both.
        RegisterTypeDeprecation(enumTypeName, isNestedInClass ? enumTypeName : shortName, enumDecl.Deprecation);

        var enumMembers = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var enumPropertyDescriptors = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        var enumValues = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // An integer literal, or a minus applied to one, resets the counter; any other initializer
        // is ignored. For example, A, B = 10, C, D = -2, E gives 0, 10, 11, -2, -1.
        long nextValue = 0;
        foreach (var (memberName, valueExpr) in enumDecl.Members)
        {
            if (valueExpr is LiteralExpression { Value: long intVal })
                nextValue = intVal;
            else if (valueExpr is UnaryExpression { Operator.Type: TokenType.Minus, Operand: LiteralExpression { Value: long negVal } })
                nextValue = -negVal;

            enumMembers[memberName.Lexeme] = enumType;
            enumPropertyDescriptors[memberName.Lexeme] = BuildPropertyDescriptor(
                memberName.Lexeme,
                enumType,
                AccessModifier.Public,
                isShared: true,
                isReadonly: true,
                isComputed: false,
                isGetterEmpty: false,
                isSetterEmpty: false,
                deprecation: null);
            enumValues[memberName.Lexeme] = nextValue;
            nextValue++;
        }

        _classProperties[enumTypeName] = enumMembers;
        _classPropertyDescriptors[enumTypeName] = enumPropertyDescriptors;
        _enumValues[enumTypeName] = enumValues; // Store enum member → value mapping
    }
}
