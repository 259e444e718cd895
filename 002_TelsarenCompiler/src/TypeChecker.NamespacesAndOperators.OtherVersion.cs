/*
 * Registers declared types and their members in two passes, then gives literal, binary and logical
 * expressions their types. The name pass (RegisterNamespace, RegisterModuleName,
 * RegisterInterfaceName) creates TypeSymbols in _classRegistry and caches qualified names per
 * declaration. The member pass (RegisterNamespaceMembers, RegisterModuleMembers) later reads that
 * cache and fills the shared property, descriptor, constant and method tables. Both passes push a
 * module context, and namespaces also push an import scope, before visiting members, and pop them
 * in reverse order afterwards. Binary checking settles operand types, applies literal and duration
 * adjustments, tries the built-in operator rules, then falls back to an operator overload method
 * before reporting TYP000.
 */
using System;
using System.Collections.Generic;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    // When an unqualified short name resolves unambiguously to one nested enum declaration,
    // give that concrete enum an internal short-name alias once all declarations have been
    // registered. Short names already taken by another type are left untouched.
    private void RegisterUnambiguousClassNestedEnumAliases()
    {
        foreach (var (shortName, qualifiedNames) in _classNestedEnumNamesByShortName)
        {
            // A short name is ambiguous when two or more nested enums share it. In that case, or
            // when some other type already owns the short name, no alias is made.
            if (qualifiedNames.Count != 1 || _classRegistry.ContainsKey(shortName))
                continue;

            // Single cannot throw here because the Count check above guarantees exactly one entry.
            var qualifiedName = System.Linq.Enumerable.Single(qualifiedNames);
            // All four tables must hold the qualified enum. If any is missing, the alias is
            // skipped so the short name never points at a partial set of enum data.
            if (!_classRegistry.TryGetValue(qualifiedName, out var enumType) ||
                !_classProperties.TryGetValue(qualifiedName, out var enumProperties) ||
                !_classPropertyDescriptors.TryGetValue(qualifiedName, out var enumDescriptors) ||
                !_enumValues.TryGetValue(qualifiedName, out var enumValues))
            {
                continue;
            }

            // The short-name entries store the same dictionary and collection references as the
            // qualified entries, so later changes through either key are seen through both.
            _classRegistry[shortName] = enumType;
            _classProperties[shortName] = enumProperties;
            _classPropertyDescriptors[shortName] = enumDescriptors;
            _enumValues[shortName] = enumValues;
            // TryAdd keeps any deprecation already recorded under the short name instead of
            // overwriting it.
            if (_typeDeprecations.TryGetValue(qualifiedName, out var deprecation))
                _typeDeprecations.TryAdd(shortName, deprecation);
        }
    }

    private void RegisterInterfaceName(InterfaceDeclaration ifaceDecl, string? containingModuleName = null)
    {
        var localName = ifaceDecl.Name.Lexeme;
        var qualifiedName = QualifyTypeName(localName, containingModuleName);
        // The qualified name is cached before the duplicate check. RegisterNamespaceMembers and
        // RegisterModuleMembers read this cache even for a declaration whose registration fails
        // below.
        _interfaceTypeNames[ifaceDecl] = qualifiedName;
        _resolvedTypeDeclarations[ifaceDecl] = qualifiedName;
        // When the name is rejected, no TypeSymbol is created and the interface is not listed in
        // _interfaceNames.
        if (!TryRegisterDeclaredTypeName(qualifiedName, ifaceDecl.Name)) return;

        // Interfaces are modelled as TypeSymbols whose base is Object, the same shape modules use.
        var interfaceType = new TypeSymbol(qualifiedName, TypeSymbol.Object);
        _classRegistry[qualifiedName] = interfaceType;
        RegisterTypeDeprecation(qualifiedName, localName, ifaceDecl.Deprecation);

        _interfaceNames.Add(qualifiedName);
        // The short name is marked as an interface only when its registry entry is this exact
        // symbol. A different type that owns the same short name is never tagged as an interface.
        if (_classRegistry.TryGetValue(localName, out var shortNameLookup) && ReferenceEquals(shortNameLookup, interfaceType))
            _interfaceNames.Add(localName);

        RegisterGenericTypeDefinition(qualifiedName, localName, ifaceDecl.TypeParameters);
    }

    private void RegisterNamespace(NamespaceDeclaration namespaceDecl, string? parentNamespace = null)
    {
        // Nested namespaces pass their own qualified name as the parent, so the full path builds
        // up through the recursion.
        var qualifiedNamespace = QualifyNamespaceName(namespaceDecl.FullPath, parentNamespace);
        AddNamespaceName(qualifiedNamespace);
        // The context and import scope pushed here are popped in reverse order at the end. Every
        // nested registration therefore sees this namespace and its imports, and the enclosing
        // scope is restored afterwards.
        PushModuleContext(qualifiedNamespace);
        PushImportScope(CollectImports(namespaceDecl.Members));

        // Enums are registered in this pass, in full, through RegisterEnum. Member kinds outside
        // these five cases are ignored here.
        foreach (var member in namespaceDecl.Members)
        {
            switch (member)
            {
                case ClassDeclaration classDecl:
                    RegisterClassName(classDecl, qualifiedNamespace);
                    break;
                case EnumDeclaration enumDecl:
                    RegisterEnum(enumDecl, qualifiedNamespace);
                    break;
                case InterfaceDeclaration ifaceDecl:
                    RegisterInterfaceName(ifaceDecl, qualifiedNamespace);
                    break;
                case ModuleDeclaration moduleDecl:
                    RegisterModuleName(moduleDecl, qualifiedNamespace);
                    break;
                case NamespaceDeclaration nestedNamespace:
                    RegisterNamespace(nestedNamespace, qualifiedNamespace);
                    break;
            }
        }

        PopImportScope();
        PopModuleContext();
    }

    /// <summary>
    /// Member pass for a namespace. It depends on RegisterNamespace having already run over the
    /// same declarations, because it reads the interface names that pass cached.
    /// </summary>
    private void RegisterNamespaceMembers(NamespaceDeclaration namespaceDecl, string? parentNamespace = null)
    {
        var qualifiedNamespace = QualifyNamespaceName(namespaceDecl.FullPath, parentNamespace);
        PushModuleContext(qualifiedNamespace);
        PushImportScope(CollectImports(namespaceDecl.Members));

        foreach (var member in namespaceDecl.Members)
        {
            switch (member)
            {
                case ClassDeclaration classDecl:
                    RegisterClassMembers(classDecl, qualifiedNamespace);
                    break;
                case InterfaceDeclaration ifaceDecl:
                    // When no cached name exists, the fallback joins the namespace and the
                    // interface name with a dot. Example: "App" and "IShape" give "App.IShape".
                    var qName = _interfaceTypeNames.TryGetValue(ifaceDecl, out var cached)
                        ? cached : qualifiedNamespace + "." + ifaceDecl.Name.Lexeme;
                    RegisterInterfaceMembers(qName, ifaceDecl, qualifiedNamespace);
                    break;
                case ModuleDeclaration moduleDecl:
                    RegisterModuleMembers(moduleDecl, qualifiedNamespace);
                    break;
                case NamespaceDeclaration nestedNamespace:
                    RegisterNamespaceMembers(nestedNamespace, qualifiedNamespace);
                    break;
            }
        }

        PopImportScope();
        PopModuleContext();
    }

    /// <summary>
    /// Module names are joined directly with a dot, not through QualifyNamespaceName. Example:
    /// parent "App.Core" and module "Utils" give "App.Core.Utils", and with no parent the result is
    /// just "Utils".
    /// </summary>
    private void RegisterModuleName(ModuleDeclaration moduleDecl, string? parentQualifiedName = null)
    {
        var localName = moduleDecl.Name.Lexeme;
        var qualifiedName = parentQualifiedName is not null ? parentQualifiedName + "." + localName : localName;
        _moduleTypeNames[moduleDecl] = qualifiedName;
        _resolvedTypeDeclarations[moduleDecl] = qualifiedName;
        if (!TryRegisterDeclaredTypeName(qualifiedName, moduleDecl.Name)) return;

        var moduleType = new TypeSymbol(qualifiedName, TypeSymbol.Object);
        _classRegistry[qualifiedName] = moduleType;
        _moduleNames.Add(qualifiedName);
        RegisterTypeDeprecation(qualifiedName, localName, moduleDecl.Deprecation);
        // As with interfaces, the short name counts as a module only when its registry entry is
        // this same symbol.
        if (_classRegistry.TryGetValue(localName, out var existingByShortName) && ReferenceEquals(existingByShortName, moduleType))
            _moduleNames.Add(localName);

        // Only the module context is pushed; modules add no import scope. The switch has no
        // namespace case, so namespaces inside a module are not registered.
        PushModuleContext(qualifiedName);
        foreach (var member in moduleDecl.Members)
        {
            switch (member)
            {
                case ClassDeclaration classDecl:
                    RegisterClassName(classDecl, qualifiedName);
                    break;
                case EnumDeclaration enumDecl:
                    RegisterEnum(enumDecl, qualifiedName);
                    break;
                case InterfaceDeclaration ifaceDecl:
                    RegisterInterfaceName(ifaceDecl, qualifiedName);
                    break;
                case ModuleDeclaration nestedModule:
                    RegisterModuleName(nestedModule, qualifiedName);
                    break;
            }
        }
        PopModuleContext();
    }

    /// <summary>
    /// Member pass for a module. It records methods, then shared data (properties, constants,
    /// variables), then recurses into nested types with the module's qualified name as parent.
    /// </summary>
    private void RegisterModuleMembers(ModuleDeclaration moduleDecl, string? parentQualifiedName = null)
    {
        var localName = moduleDecl.Name.Lexeme;
        var qualifiedName = parentQualifiedName is not null ? parentQualifiedName + "." + localName : localName;
        PushModuleContext(qualifiedName);

        // Methods are registered under both the qualified and the short name. The second call is
        // skipped for a top-level module, whose two names match ignoring case.
        RegisterMethodsForType(qualifiedName, moduleDecl.Members);
        if (!string.Equals(qualifiedName, localName, StringComparison.OrdinalIgnoreCase))
            RegisterMethodsForType(localName, moduleDecl.Members);

        // Tables already stored under the qualified name are reused and extended, so repeated
        // registration merges entries instead of replacing them. Otherwise new case-insensitive
        // tables are created.
        var properties = _classProperties.TryGetValue(qualifiedName, out var existingProps)
            ? existingProps
            : new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
        var descriptors = _classPropertyDescriptors.TryGetValue(qualifiedName, out var existingDescs)
            ? existingDescs
            : new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
        var sharedNames = _sharedPropertyNames.TryGetValue(qualifiedName, out var existingShared)
            ? existingShared
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var constantNames = _constantNames.TryGetValue(qualifiedName, out var existingConstants)
            ? existingConstants
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var constantValues = _constantValues.TryGetValue(qualifiedName, out var existingValues)
            ? existingValues
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var member in moduleDecl.Members)
        {
            if (member is PropertyDeclaration prop)
            {
                // Every module data member is recorded as static. A property's getter or setter
                // counts as present only when its accessor body is not empty.
                var propType = ResolveDeclaredType(prop.TypeName, prop.IsArray);
                properties[prop.Name.Lexeme] = propType;
                descriptors[prop.Name.Lexeme] = BuildPropertyDescriptor(
                    prop.Name.Lexeme, propType, prop.Access, isStatic: true, isReadonly: prop.IsReadonly,
                    isComputed: prop.IsComputed, hasGetter: !IsAccessorBodyEmpty(prop.GetBody),
                    hasSetter: !IsAccessorBodyEmpty(prop.SetBody), deprecation: prop.Deprecation,
                    accessorTypeName: prop.TypeName.Lexeme);
                RecordPropertyDeclaration(prop, qualifiedName, descriptors[prop.Name.Lexeme]);
                sharedNames.Add(prop.Name.Lexeme);
            }
            else if (member is ConstDeclaration constDecl)
            {
                // A constant's type comes from its explicit annotation if one exists, otherwise it
                // is inferred from the initializer expression.
                var constType = constDecl.TypeName.HasValue
                    ? ResolveDeclaredType(constDecl.TypeName.Value, isArray: false)
                    : InferConstantType(constDecl.Initializer);
                properties[constDecl.Name.Lexeme] = constType;
                descriptors[constDecl.Name.Lexeme] = BuildPropertyDescriptor(
                    constDecl.Name.Lexeme, constType, constDecl.Access, isStatic: true, isReadonly: true,
                    isComputed: false, hasGetter: false, hasSetter: false, deprecation: constDecl.Deprecation);
                _resolvedSharedDataDeclarations[constDecl] = new ResolvedSharedDataDeclaration(
                    qualifiedName, descriptors[constDecl.Name.Lexeme]);
                sharedNames.Add(constDecl.Name.Lexeme);
                constantNames.Add(constDecl.Name.Lexeme);
                // Constants also keep their initializer as formatted text, alongside the name set
                // that marks them read-only.
                constantValues[constDecl.Name.Lexeme] = FormatConstantInitializer(constDecl.Initializer);
            }
            else if (member is VarDeclaration varDecl)
            {
                // A variable without a type annotation stays Unknown. No type is inferred from its
                // initializer.
                var varType = TypeSymbol.Unknown;
                if (varDecl.TypeName.HasValue)
                {
                    // With an annotation and a `new` initializer, the type is resolved from the
                    // new expression rather than from the annotation itself.
                    varType = varDecl.Initializer is NewExpression varInit
                        ? ResolveNewExpressionDeclaredType(varInit)
                        : ResolveDeclaredType(varDecl.TypeName.Value, varDecl.IsArray);
                }
                properties[varDecl.Name.Lexeme] = varType;
                descriptors[varDecl.Name.Lexeme] = BuildPropertyDescriptor(
                    varDecl.Name.Lexeme, varType, varDecl.Access, isStatic: true, isReadonly: false,
                    isComputed: false, hasGetter: false, hasSetter: false, deprecation: varDecl.Deprecation);
                _resolvedSharedDataDeclarations[varDecl] = new ResolvedSharedDataDeclaration(
                    qualifiedName, descriptors[varDecl.Name.Lexeme]);
                sharedNames.Add(varDecl.Name.Lexeme);
            }
        }

        // Each table is published only when it is non-empty, so a module with no data members gets
        // no entries. Each published table is also stored under the short name, unless that name
        // equals the qualified one.
        if (properties.Count > 0)
        {
            _classProperties[qualifiedName] = properties;
            if (!string.Equals(qualifiedName, localName, StringComparison.OrdinalIgnoreCase))
                _classProperties[localName] = properties;
        }
        if (descriptors.Count > 0)
        {
            _classPropertyDescriptors[qualifiedName] = descriptors;
            if (!string.Equals(qualifiedName, localName, StringComparison.OrdinalIgnoreCase))
                _classPropertyDescriptors[localName] = descriptors;
        }
        if (sharedNames.Count > 0)
        {
            _sharedPropertyNames[qualifiedName] = sharedNames;
            if (!string.Equals(qualifiedName, localName, StringComparison.OrdinalIgnoreCase))
                _sharedPropertyNames[localName] = sharedNames;
        }
        if (constantNames.Count > 0)
        {
            _constantNames[qualifiedName] = constantNames;
            if (!string.Equals(qualifiedName, localName, StringComparison.OrdinalIgnoreCase))
                _constantNames[localName] = constantNames;
        }
        if (constantValues.Count > 0)
        {
            _constantValues[qualifiedName] = constantValues;
            if (!string.Equals(qualifiedName, localName, StringComparison.OrdinalIgnoreCase))
                _constantValues[localName] = constantValues;
        }

        // Nested classes, interfaces and modules are processed after this module's own data tables
        // are published.
        foreach (var member in moduleDecl.Members)
        {
            switch (member)
            {
                case ClassDeclaration classDecl:
                    RegisterClassMembers(classDecl, qualifiedName);
                    break;
                case InterfaceDeclaration ifaceDecl:
                    var qName = _interfaceTypeNames.TryGetValue(ifaceDecl, out var cached)
                        ? cached : qualifiedName + "." + ifaceDecl.Name.Lexeme;
                    RegisterInterfaceMembers(qName, ifaceDecl, qualifiedName);
                    break;
                case ModuleDeclaration nestedModule:
                    RegisterModuleMembers(nestedModule, qualifiedName);
                    break;
            }
        }

        PopModuleContext();
    }

    /// <summary>
    /// The CLR type of the literal value decides the result: long maps to Integer, double to
    /// Double, decimal to Decimal, string to String. Any other value, including null, yields
    /// Unknown.
    /// </summary>
    public TypeSymbol VisitLiteral(LiteralExpression expr)
    {
        return expr.Value switch
        {
            long => TypeSymbol.Integer,
            double => TypeSymbol.Double,
            decimal => TypeSymbol.Decimal,
            string => TypeSymbol.String,
            _ => TypeSymbol.Unknown
        };
    }

    public TypeSymbol VisitBoolean(BooleanExpression expr)
    {
        return TypeSymbol.Boolean;
    }

    public TypeSymbol VisitNothing(NothingExpression expr)
    {
        return TypeSymbol.Nothing;
    }

    // Binary expression
    public TypeSymbol VisitBinary(BinaryExpression expr)
    {
        // An IsA type test. A generic type parameter on the left is checked as a plain expression
        // rather than as a value.
        if (expr.Operator.Type == TokenType.IsA)
        {
            if (IsActiveGenericTypeParameterExpression(expr.Left))
                CheckExpression(expr.Left);
            else
                CheckValueExpression(expr.Left);
            // A right side that is a simple name is resolved as a type and recorded for later
            // phases. The test's result is Boolean even when the name does not resolve.
            if (expr.Right is VariableExpression typeRef)
            {
                var typeName = ResolveDeclaredType(typeRef.Name, isArray: false);
                if (typeName != TypeSymbol.Unknown)
                    _resolvedTypeNames[typeRef] = typeName.Name;
            }
            return TypeSymbol.Boolean;
        }

        // For comparisons, a dot-shorthand operand is checked with the other operand's type as
        // context. Example: in `.Red == colour`, `colour` is checked first and its type resolves
        // `.Red`.
        var isComparison = expr.Operator.Type is TokenType.Equal or TokenType.NotEqual or
                           TokenType.Less or TokenType.Greater or
                           TokenType.LessEqual or TokenType.GreaterEqual;
        TypeSymbol leftType;
        TypeSymbol rightType;
        if (isComparison && expr.Left is DotShorthandExpression && expr.Right is not DotShorthandExpression)
        {
            rightType = CheckValueExpression(expr.Right);
            leftType = CheckDotShorthand(expr.Left, rightType);
        }
        else
        {
            leftType = CheckValueExpression(expr.Left);
            // If both operands are shorthand, the right one is resolved against the left one's
            // type. Non-comparison operators check both sides as plain values.
            rightType = isComparison
                ? CheckDotShorthand(expr.Right, leftType)
                : CheckValueExpression(expr.Right);
        }

        // The left literal is adjusted against the original right type, then the right literal
        // against the already adjusted left type.
        leftType = ContextualiseIntegralLiteral(expr.Left, leftType, rightType);
        rightType = ContextualiseIntegralLiteral(expr.Right, rightType, leftType);
        RewriteDurationMigrationBinaryTypes(expr, ref leftType, ref rightType);

        // An Unknown operand ends checking here with no diagnostic for this operator.
        if (leftType == TypeSymbol.Unknown || rightType == TypeSymbol.Unknown)
            return TypeSymbol.Unknown;

        switch (expr.Operator.Type)
        {
            case TokenType.Equal:
            case TokenType.NotEqual:
            case TokenType.Less:
            case TokenType.Greater:
            case TokenType.LessEqual:
            case TokenType.GreaterEqual:
            {
                ValidateComparisonOperator(expr.Operator, leftType, rightType);
                return TypeSymbol.Boolean;
            }

            // Within each operator case the checks run in order and the first match wins. Specific
            // type pairs therefore take priority over general numeric widening.
            case TokenType.Plus:
            {
                // If either side is a String, `+` means concatenation and yields String. Example:
                // `"n=" + 1` is String. The non-string side is passed to
                // ReportBareTypeNameValueError.
                if (leftType == TypeSymbol.String || rightType == TypeSymbol.String)
                {
                    if (leftType != TypeSymbol.String) ReportBareTypeNameValueError(expr.Left, TypeSymbol.String);
                    if (rightType != TypeSymbol.String) ReportBareTypeNameValueError(expr.Right, TypeSymbol.String);
                    return TypeSymbol.String;
                }
                if (leftType == TypeSymbol.Currency && rightType == TypeSymbol.Currency) return TypeSymbol.Currency;
                if (IsDecimalPair(leftType, rightType)) return TypeSymbol.Decimal;
                if (leftType == TypeSymbol.Duration && rightType == TypeSymbol.Duration) return TypeSymbol.Duration;
                if (leftType == TypeSymbol.Vector2 && rightType == TypeSymbol.Vector2) return TypeSymbol.Vector2;
                if (leftType == TypeSymbol.Matrix && rightType == TypeSymbol.Matrix) return TypeSymbol.Matrix;
                if (IsNumeric(leftType) && IsNumeric(rightType)) return WidenNumeric(leftType, rightType);
                return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
            }

            case TokenType.Minus:
            {
                if (leftType == TypeSymbol.Currency && rightType == TypeSymbol.Currency) return TypeSymbol.Currency;
                if (IsDecimalPair(leftType, rightType)) return TypeSymbol.Decimal;
                if (leftType == TypeSymbol.Duration && rightType == TypeSymbol.Duration) return TypeSymbol.Duration;
                if (leftType == TypeSymbol.Vector2 && rightType == TypeSymbol.Vector2) return TypeSymbol.Vector2;
                if (leftType == TypeSymbol.Matrix && rightType == TypeSymbol.Matrix) return TypeSymbol.Matrix;
                if (IsNumeric(leftType) && IsNumeric(rightType)) return WidenNumeric(leftType, rightType);
                return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
            }

            // Matrix times Vector2 yields Vector2. Vector2 times Matrix is not listed, so it falls
            // through to overload resolution.
            case TokenType.Star:
            {
                if (IsDecimalPair(leftType, rightType)) return TypeSymbol.Decimal;
                if (leftType == TypeSymbol.Currency && IsNumeric(rightType)) return TypeSymbol.Currency;
                if (leftType == TypeSymbol.Duration && IsNumeric(rightType)) return TypeSymbol.Duration;
                if (IsNumeric(leftType) && rightType == TypeSymbol.Duration) return TypeSymbol.Duration;
                if (leftType == TypeSymbol.Matrix && rightType == TypeSymbol.Matrix) return TypeSymbol.Matrix;
                if (leftType == TypeSymbol.Matrix && rightType == TypeSymbol.Vector2) return TypeSymbol.Vector2;
                if (leftType == TypeSymbol.Matrix && IsNumeric(rightType)) return TypeSymbol.Matrix;
                if (IsNumeric(leftType) && rightType == TypeSymbol.Matrix) return TypeSymbol.Matrix;
                if (leftType == TypeSymbol.Vector2 && IsNumeric(rightType)) return TypeSymbol.Vector2;
                if (IsNumeric(leftType) && rightType == TypeSymbol.Vector2) return TypeSymbol.Vector2;
                if (IsNumeric(leftType) && IsNumeric(rightType)) return WidenNumeric(leftType, rightType);
                return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
            }

            case TokenType.Mod:
            {
                if (IsDecimalPair(leftType, rightType)) return TypeSymbol.Decimal;
                if (IsNumeric(leftType) && IsNumeric(rightType)) return WidenNumeric(leftType, rightType);
                return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
            }

            // Dividing two numbers always yields Double, even for two Integers: `7 / 2` is Double.
            // Currency/Currency and Duration/Duration are ratios and also yield Double.
            case TokenType.Slash:
            {
                if (IsDecimalPair(leftType, rightType)) return TypeSymbol.Decimal;
                if (leftType == TypeSymbol.Currency && rightType == TypeSymbol.Currency) return TypeSymbol.Double;
                if (leftType == TypeSymbol.Currency && IsNumeric(rightType)) return TypeSymbol.Currency;
                if (leftType == TypeSymbol.Duration && rightType == TypeSymbol.Duration) return TypeSymbol.Double;
                if (leftType == TypeSymbol.Duration && IsNumeric(rightType)) return TypeSymbol.Duration;
                if (leftType == TypeSymbol.Vector2 && IsNumeric(rightType)) return TypeSymbol.Vector2;
                if (leftType == TypeSymbol.Matrix && IsNumeric(rightType)) return TypeSymbol.Matrix;
                if (IsNumeric(leftType) && IsNumeric(rightType)) return TypeSymbol.Double;
                return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
            }

            // Exponentiation of any two numeric operands yields Double.
            case TokenType.Caret:
            {
                if (IsNumeric(leftType) && IsNumeric(rightType)) return TypeSymbol.Double;
                return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
            }

            case TokenType.Backslash:
            {
                // Integer division promotes the two operand type names through
                // IntegralTypes.Promote, passing true as the third argument, and maps the
                // resulting name back to a TypeSymbol.
                if (IsNumeric(leftType) && IsNumeric(rightType))
                    return TypeSymbol.FromBuiltInName(IntegralTypes.Promote(leftType.Name, rightType.Name, true));
                return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
            }

            // Operators not handled above give Unknown without a diagnostic.
            default:
                return TypeSymbol.Unknown;
        }
    }

    /// <summary>
    /// Adjusts operand types when a Duration operand comes from a migrated output. Inside a
    /// duration property write, a numeric operand may be reinterpreted as a Duration input.
    /// Otherwise a lone Duration operand may be projected back to its legacy numeric type.
    /// </summary>
    private void RewriteDurationMigrationBinaryTypes(
        BinaryExpression expression, ref TypeSymbol leftType, ref TypeSymbol rightType)
    {
        // A migration record is looked up only for operands that are currently typed Duration. For
        // any other operand it stays null.
        var leftMigration = leftType == TypeSymbol.Duration
            && TryFindDurationOutputMigration(expression.Left, out var discoveredLeft)
            ? discoveredLeft
            : null;
        var rightMigration = rightType == TypeSymbol.Duration
            && TryFindDurationOutputMigration(expression.Right, out var discoveredRight)
            ? discoveredRight
            : null;

        if (_durationPropertyWriteContext is not null &&
            expression.Operator.Type is TokenType.Plus or TokenType.Minus)
        {
            // Multiplicative and division programs commonly encode an “unlimited”
            // duration as zero when the output is a migrated Single. Those paths need to
            // preserve the user's fallback. Additive adjustment programs have no such zero
            // idiom, so their property write side is Duration-native.
            if (leftMigration?.StableKey == _durationPropertyWriteContext.StableKey && IsNumeric(rightType))
            {
                var propertyWrite = _durationPropertyWriteContext.ZeroMeansInfinite
                    ? _durationPropertyWriteContext with { ZeroMeansInfinite = false }
                    : _durationPropertyWriteContext;
                if (TryReportDurationInputMigration(expression.Right, rightType, propertyWrite))
                    rightType = TypeSymbol.Duration;
                // Returning here skips the legacy projection below, even when the input migration
                // was not reported.
                return;
            }

            // The mirrored case, with the number on the left, applies only to `+`.
            if (rightMigration?.StableKey == _durationPropertyWriteContext.StableKey &&
                IsNumeric(leftType) && expression.Operator.Type == TokenType.Plus)
            {
                var propertyWrite = _durationPropertyWriteContext.ZeroMeansInfinite
                    ? _durationPropertyWriteContext with { ZeroMeansInfinite = false }
                    : _durationPropertyWriteContext;
                if (TryReportDurationInputMigration(expression.Left, leftType, propertyWrite))
                    leftType = TypeSymbol.Duration;
                return;
            }
        }

        // In every other case the projection applies only to the operand pairings accepted by
        // ShouldProjectLegacyDurationOutput.
        if (!ShouldProjectLegacyDurationOutput(expression.Operator.Type, leftType, rightType))
            return;

        // Each migrated operand is reported and retyped to its legacy numeric type, so the
        // operator rules then see numbers instead of Duration.
        if (leftMigration is not null)
        {
            ReportChangedDurationOutput(expression.Left, leftMigration);
            leftType = leftMigration.LegacyNumericType;
        }
        if (rightMigration is not null)
        {
            ReportChangedDurationOutput(expression.Right, rightMigration);
            rightType = rightMigration.LegacyNumericType;
        }
    }

    private static bool ShouldProjectLegacyDurationOutput(
        TokenType operatorType, TypeSymbol leftType, TypeSymbol rightType)
    {
        // Only a single Duration operand is projected. Scaling a Duration by a number keeps
        // its Duration contract; any other pairing with a numeric or String operand reads
        // the legacy numeric contract. Native Duration/Duration arithmetic never enters
        // this projection path.
        if (leftType != TypeSymbol.Duration && rightType != TypeSymbol.Duration) return false;
        if (leftType == TypeSymbol.Duration && rightType == TypeSymbol.Duration) return false;
        if (operatorType is TokenType.Star or TokenType.Slash &&
            (IsNumeric(leftType) || IsNumeric(rightType)))
        {
            return false;
        }
        // Traces: Duration + Integer projects. Duration * Integer does not, because scaling is
        // excluded above. Duration + String projects. Duration with any other operand that is
        // neither numeric nor String does not project.
        return (IsNumeric(leftType) || IsNumeric(rightType) || leftType == TypeSymbol.String) ||
            rightType == TypeSymbol.String;
    }

    /// <summary>
    /// Fallback for operand pairs the built-in rules reject. An operator overload is tried first,
    /// then Object operands are allowed without error, and only then is TYP000 reported.
    /// </summary>
    private TypeSymbol ResolveInvalidOrOverloadedBinary(
        BinaryExpression expr, TypeSymbol leftType, TypeSymbol rightType)
    {
        if (TryResolveBinaryOperatorOverload(
            expr.Operator.Type, leftType, rightType, out var overloadReturnType))
        {
            return overloadReturnType;
        }

        // Object operands are resolved dynamically, so no error is reported for them.
        if (IsDynamicBinaryOperand(leftType) || IsDynamicBinaryOperand(rightType))
            return TypeSymbol.Unknown;

        Error(
            $"Operator '{expr.Operator.Lexeme}' cannot be applied to operands of type '{leftType}' and '{rightType}'.",
            expr.Operator,
            "TYP000");
        return TypeSymbol.Unknown;
    }

    private void ValidateComparisonOperator(Token op, TypeSymbol leftType, TypeSymbol rightType)
    {
        ValidateComparisonOperator(op.Type, op.Lexeme, op.Location, leftType, rightType);
    }

    /// <summary>
    /// Unknown operands are skipped to avoid a second report. An overload, when found, takes
    /// priority over the built-in rules.
    /// </summary>
    private void ValidateComparisonOperator(
        TokenType opType,
        string opLexeme,
        SourceLocation location,
        TypeSymbol leftType,
        TypeSymbol rightType)
    {
        if (leftType == TypeSymbol.Unknown || rightType == TypeSymbol.Unknown)
            return;

        if (TryResolveBinaryOperatorOverload(opType, leftType, rightType, out var comparisonReturnType))
        {
            // An overloaded comparison must return Boolean. An Unknown return type is tolerated
            // and produces no error.
            if (comparisonReturnType != TypeSymbol.Unknown && comparisonReturnType != TypeSymbol.Boolean)
            {
                Error(
                    $"Operator '{opLexeme}' overload must return 'Boolean', but returns '{comparisonReturnType}'.",
                    location,
                    "TYP000");
            }
            return;
        }

        // Object and interface operands are accepted without checking.
        if (IsDynamicComparisonOperand(leftType) || IsDynamicComparisonOperand(rightType))
            return;

        // `==` and `!=` use the equality rules; the other four comparisons use the ordering rules.
        var isValid = opType is TokenType.Equal or TokenType.NotEqual
            ? CanUseBuiltInEquality(leftType, rightType)
            : CanUseBuiltInOrdering(leftType, rightType);

        if (!isValid)
        {
            Error(
                $"Operator '{opLexeme}' cannot be applied to operands of type '{leftType}' and '{rightType}'.",
                location,
                "TYP000");
        }
    }

    private bool CanUseBuiltInEquality(TypeSymbol leftType, TypeSymbol rightType)
    {
        if (leftType.Equals(rightType))
            return true;

        // Nothing may be compared with any type except Currency, Decimal and Duration.
        if (leftType == TypeSymbol.Nothing || rightType == TypeSymbol.Nothing)
        {
            var nonNull = leftType == TypeSymbol.Nothing ? rightType : leftType;
            return nonNull != TypeSymbol.Currency &&
                   nonNull != TypeSymbol.Decimal &&
                   nonNull != TypeSymbol.Duration;
        }

        if (IsDecimalPair(leftType, rightType))
            return true;

        if (IsNumeric(leftType) && IsNumeric(rightType))
            return true;

        // Enum vs primitive Integer
        if (IsEnumIntegerComparison(leftType, rightType))
            return true;

        // Otherwise both operands must be non-value types, with one assignable to the other in
        // either direction.
        return !leftType.IsValueType && !rightType.IsValueType &&
               (IsAssignable(leftType, rightType) || IsAssignable(rightType, leftType));
    }

    /// <summary>
    /// Ordering is allowed only between numeric types, between two DateTimes, Currencies or
    /// Durations, for decimal pairs, within one enum type, and between an enum and Integer.
    /// </summary>
    private bool CanUseBuiltInOrdering(TypeSymbol leftType, TypeSymbol rightType)
    {
        if (IsNumeric(leftType) && IsNumeric(rightType))
            return true;

        if (leftType == TypeSymbol.DateTime && rightType == TypeSymbol.DateTime)
            return true;

        if (leftType == TypeSymbol.Currency && rightType == TypeSymbol.Currency)
            return true;

        if (IsDecimalPair(leftType, rightType))
            return true;

        if (leftType == TypeSymbol.Duration && rightType == TypeSymbol.Duration)
            return true;

        if (IsSameEnumType(leftType, rightType))
            return true;

        return IsEnumIntegerComparison(leftType, rightType);
    }

    private bool TryResolveBinaryOperatorOverload(
        TokenType operatorType,
        TypeSymbol leftType,
        TypeSymbol rightType,
        out TypeSymbol returnType)
    {
        returnType = TypeSymbol.Unknown;

        // `^` and `\` have no method name, so they never find an overload and go straight to the
        // Object check and error.
        var operatorName = GetBinaryOperatorMethodName(operatorType);
        if (operatorName is null)
            return false;

        // The left operand's type is searched first. The right operand's type is searched only
        // when the type names differ, so the same type is not searched twice.
        if (TryResolveBinaryOperatorOverloadOnType(
            leftType, operatorName, leftType, rightType, out returnType))
        {
            return true;
        }

        if (!TypeNamesMatch(leftType.Name, rightType.Name) &&
            TryResolveBinaryOperatorOverloadOnType(
                rightType, operatorName, leftType, rightType, out returnType))
        {
            return true;
        }

        return false;
    }

    private bool TryResolveBinaryOperatorOverloadOnType(
        TypeSymbol receiverType,
        string operatorName,
        TypeSymbol leftType,
        TypeSymbol rightType,
        out TypeSymbol returnType)
    {
        returnType = TypeSymbol.Unknown;
        // Overloads are looked up by method name on the receiver, built-ins included, then
        // filtered to accessible ones.
        if (LookupMethodOverloadsForReceiver(receiverType, operatorName, includeBuiltIns: true) is not { } lookup)
            return false;

        var accessible = GetAccessibleOverloads(lookup);
        if (accessible.Count == 0)
            return false;

        // Only an exact-compatible instance overload taking (left, right) is accepted. The
        // overload's declared type becomes the result of the expression.
        if (!TryFindExactCompatibleOverload(accessible, isStatic: false, [leftType, rightType],
            out var selected))
        {
            return false;
        }

        returnType = selected.Type;
        return true;
    }

    private static bool IsDynamicBinaryOperand(TypeSymbol type)
    {
        return type == TypeSymbol.Object;
    }

    private bool IsDynamicComparisonOperand(TypeSymbol type)
    {
        return type == TypeSymbol.Object || IsKnownInterfaceType(type.Name);
    }

    private bool IsSameEnumType(TypeSymbol leftType, TypeSymbol rightType)
    {
        // Same type, and that type is registered in the enum values table.
        return leftType.Equals(rightType) && _enumValues.ContainsKey(leftType.Name);
    }

    private bool IsEnumIntegerComparison(TypeSymbol leftType, TypeSymbol rightType)
    {
        return (IsEnumType(leftType) && rightType == TypeSymbol.Integer) ||
               (leftType == TypeSymbol.Integer && IsEnumType(rightType));
    }

    private bool IsEnumType(TypeSymbol type)
    {
        return _enumValues.ContainsKey(type.Name);
    }

    /// <summary>
    /// Maps an operator token to the method name a type declares to overload it. Example: `+` looks
    /// up "Operator_Add". Any other token returns null.
    /// </summary>
    private static string? GetBinaryOperatorMethodName(TokenType operatorType)
    {
        return operatorType switch
        {
            TokenType.Plus => "Operator_Add",
            TokenType.Minus => "Operator_Subtract",
            TokenType.Star => "Operator_Multiply",
            TokenType.Slash => "Operator_Divide",
            TokenType.Mod => "Operator_Modulo",
            TokenType.Equal => "Operator_Equal",
            TokenType.NotEqual => "Operator_NotEqual",
            TokenType.Less => "Operator_LessThan",
            TokenType.Greater => "Operator_GreaterThan",
            TokenType.LessEqual => "Operator_LessThanOrEqual",
            TokenType.GreaterEqual => "Operator_GreaterThanOrEqual",
            _ => null
        };
    }

    // Logical expression
    public TypeSymbol VisitLogical(LogicalExpression expr)
    {
        // Both operands are checked as values, but their types are not verified to be Boolean
        // here. The result is always Boolean.
        CheckValueExpression(expr.Left);
        CheckValueExpression(expr.Right);

        return TypeSymbol.Boolean;
    }
}
