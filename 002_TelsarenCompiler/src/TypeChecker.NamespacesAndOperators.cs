/*
 * Builds the type checker's registries from namespace, module and interface declarations, and
 * works out result types for literals and binary operators. Registration runs as a name pass
 * (RegisterNamespace, RegisterModuleName, RegisterInterfaceName) followed by a members pass
 * (RegisterNamespaceMembers, RegisterModuleMembers). The name pass creates type symbols in
 * _classRegistry and records each declaration's qualified name. The members pass reads those
 * entries back, for interface names and for the bare-name alias check. Both passes push a module
 * context around their children and pop it afterwards, and namespaces also push an import scope.
 * Binary checking types both operands, adjusts them for integral literals and duration migration,
 * looks the operator up in a built-in table, then tries user operator overloads before reporting
 * TYP000.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Telsaren.Runtime;

namespace Telsaren.Compiler
{
    public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
    {
        // --- Registry pass helpers ---

        private void RegisterUnambiguousClassNestedEnumAliases()
        {
            // Each short name maps to the qualified names of the nested enums that share it. An
            // alias is made only when exactly one enum has that short name. For example, if both
            // Shape.Color and Brush.Color exist, the set has two entries and no bare "Color" is
            // added here.
            foreach (var (shortName, nestedNames) in _classNestedEnumNamesByShortName)
            {
                // A short name that already has a registry entry is left alone, so an alias never
                // replaces an existing type.
                if (nestedNames.Count != 1 || _classRegistry.ContainsKey(shortName))
                    continue;

                var qualifiedName = nestedNames.Single();
                // All four tables must hold the qualified name. If any one lacks it, the alias is
                // skipped completely instead of being half-registered.
                if (!_classRegistry.TryGetValue(qualifiedName, out var enumType) ||
                    !_classProperties.TryGetValue(qualifiedName, out var properties) ||
                    !_classPropertyDescriptors.TryGetValue(qualifiedName, out var descriptors) ||
                    !_enumValues.TryGetValue(qualifiedName, out var values))
                {
                    continue;
                }

                // The short name is given the same type symbol and the same table values as the
                // qualified name, so lookups through either spelling see the same data.
                _classRegistry[shortName] = enumType;
                _classProperties[shortName] = properties;
                _classPropertyDescriptors[shortName] = descriptors;
                _enumValues[shortName] = values;
                // TryAdd keeps any deprecation already stored under the short name instead of
                // overwriting it.
                if (_typeDeprecations.TryGetValue(qualifiedName, out var deprecation))
                    _typeDeprecations.TryAdd(shortName, deprecation);
            }
        }

        /// <summary>
        /// Name pass for an interface. invariant is the bare declared name, and ifaceName is that
        /// name qualified by the containing module or namespace when one is given.
        /// </summary>
        private void RegisterInterfaceName(InterfaceDeclaration ifaceDecl, string? containingModuleName = null)
        {
            var invariant = ifaceDecl.Name.Lexeme;
            var ifaceName = QualifyTypeName(ifaceDecl.Name.Lexeme, containingModuleName);
            // Both declaration maps are filled before the duplicate check. Later passes can
            // therefore still look up the qualified name of an interface whose registration was
            // rejected.
            _interfaceTypeNames[ifaceDecl] = ifaceName;
            _resolvedTypeDeclarations[ifaceDecl] = ifaceName;
            // When TryRegisterDeclaredTypeName returns false, the method stops. No type symbol,
            // deprecation, interface-name entry or generic definition is recorded.
            if (!TryRegisterDeclaredTypeName(ifaceName, ifaceDecl.Name))
                return;
            // Interfaces get a TypeSymbol whose base is Object, the same form modules use.
            var ifaceType = new TypeSymbol(ifaceName, TypeSymbol.Object);
            _classRegistry[ifaceName] = ifaceType;
            RegisterTypeDeprecation(ifaceName, invariant, ifaceDecl.Deprecation);
            _interfaceNames.Add(ifaceName);
            // The bare name is also marked as an interface only if the registry's bare-name entry
            // is this same symbol object. A bare name owned by a different type is never marked.
            if (_classRegistry.TryGetValue(invariant, out var existingIface) && ReferenceEquals(existingIface, ifaceType))
                _interfaceNames.Add(invariant);
            RegisterGenericTypeDefinition(ifaceName, invariant, ifaceDecl.TypeParameters);
        }

        /// <summary>
        /// Name pass for a namespace. It registers type names for classes, enums, interfaces,
        /// modules and nested namespaces, and it skips every other member kind.
        /// </summary>
        private void RegisterNamespace(NamespaceDeclaration namespaceDecl, string? parentNamespace = null)
        {
            // The namespace's full path is qualified against the enclosing namespace, so nested
            // namespaces build on their parent's name.
            var namespaceName = QualifyNamespaceName(namespaceDecl.FullPath, parentNamespace);
            AddNamespaceName(namespaceName);
            // Context and imports are pushed before the members are visited, so nested
            // declarations are qualified and resolved within this namespace. They are popped in
            // reverse order at the end.
            PushModuleContext(namespaceName);
            PushImportScope(CollectImports(namespaceDecl.Members));
            foreach (var member in namespaceDecl.Members)
            {
                switch (member)
                {
                    case ClassDeclaration classDecl:
                        RegisterClassName(classDecl, namespaceName);
                        break;
                    case EnumDeclaration enumDecl:
                        RegisterEnum(enumDecl, namespaceName);
                        break;
                    case InterfaceDeclaration ifaceDecl:
                        RegisterInterfaceName(ifaceDecl, namespaceName);
                        break;
                    case ModuleDeclaration moduleDecl:
                        RegisterModuleName(moduleDecl, namespaceName);
                        break;
                    case NamespaceDeclaration nestedNamespace:
                        RegisterNamespace(nestedNamespace, namespaceName);
                        break;
                }
            }
            PopImportScope();
            PopModuleContext();
        }

        /// <summary>
        /// Members pass for a namespace. It uses the same qualification and the same context and
        /// import pushes as RegisterNamespace, so member types resolve in the same scope. Enums are
        /// not revisited here.
        /// </summary>
        private void RegisterNamespaceMembers(NamespaceDeclaration namespaceDecl, string? parentNamespace = null)
        {
            var namespaceName = QualifyNamespaceName(namespaceDecl.FullPath, parentNamespace);
            PushModuleContext(namespaceName);
            PushImportScope(CollectImports(namespaceDecl.Members));
            foreach (var member in namespaceDecl.Members)
            {
                switch (member)
                {
                    case ClassDeclaration classDecl:
                        RegisterClassMembers(classDecl, namespaceName);
                        break;
                    case InterfaceDeclaration ifaceDecl:
                        // The qualified interface name recorded by the name pass is used when
                        // present. Otherwise it is rebuilt, for example namespace "Geo" and
                        // interface "IShape" give "Geo.IShape".
                        var qifaceName = _interfaceTypeNames.TryGetValue(ifaceDecl, out var qifaceTn) ? qifaceTn : namespaceName + "." + ifaceDecl.Name.Lexeme;
                        RegisterInterfaceMembers(qifaceName, ifaceDecl, namespaceName);
                        break;
                    case ModuleDeclaration moduleDecl:
                        RegisterModuleMembers(moduleDecl, namespaceName);
                        break;
                    case NamespaceDeclaration nestedNamespace:
                        RegisterNamespaceMembers(nestedNamespace, namespaceName);
                        break;
                }
            }
            PopImportScope();
            PopModuleContext();
        }

        /// <summary>
        /// Name pass for a module. It creates the module's type symbol and then registers the names
        /// of its nested classes, enums, interfaces and modules.
        /// </summary>
        private void RegisterModuleName(ModuleDeclaration moduleDecl, string? parentQualifiedName = null)
        {
            var invariant = moduleDecl.Name.Lexeme;
            // Qualification is plain joining with ".". For example, parent "App.Util" and module
            // "Math" give "App.Util.Math", and a module with no parent keeps "Math".
            var qualifiedName = parentQualifiedName != null ? parentQualifiedName + "." + invariant : invariant;
            // Both declaration maps are filled before the duplicate check, as for interfaces.
            _moduleTypeNames[moduleDecl] = qualifiedName;
            _resolvedTypeDeclarations[moduleDecl] = qualifiedName;
            // A rejected module name also skips registration of everything nested inside it.
            if (!TryRegisterDeclaredTypeName(qualifiedName, moduleDecl.Name))
                return;
            var moduleType = new TypeSymbol(qualifiedName, TypeSymbol.Object);
            _classRegistry[qualifiedName] = moduleType;
            _moduleNames.Add(qualifiedName);
            RegisterTypeDeprecation(qualifiedName, invariant, moduleDecl.Deprecation);
            // The bare name joins _moduleNames only when the registry's bare-name entry is this
            // module's own symbol.
            if (_classRegistry.TryGetValue(invariant, out var existingMod) && ReferenceEquals(existingMod, moduleType))
                _moduleNames.Add(invariant);
            // Only a module context is pushed here, not an import scope, so nested declarations
            // are qualified under the module's name. Nested namespaces are not handled inside
            // modules.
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
                    case ModuleDeclaration nestedMod:
                        RegisterModuleName(nestedMod, qualifiedName);
                        break;
                }
            }
            PopModuleContext();
        }

        /// <summary>
        /// Members are registered under both the qualified and the bare module name, so calls
        /// through either spelling resolve, unless the bare name belongs to another type. When the
        /// two names match, ignoring case, only one registration is made.
        /// </summary>
        private void RegisterModuleMembers(ModuleDeclaration moduleDecl, string? parentQualifiedName = null)
        {
            var invariant = moduleDecl.Name.Lexeme;
            var qualifiedName = parentQualifiedName != null ? parentQualifiedName + "." + invariant : invariant;
            PushModuleContext(qualifiedName);
            // For example, module "Math" in namespace "App" has qualified name "App.Math" and bare
            // name "Math". The alias is made if "Math" is unregistered or already maps to this
            // module's symbol. It is not made if "Math" belongs to some other type. A top-level
            // module has equal names, so it gets one registration only.
            var aliasBareName = !string.Equals(qualifiedName, invariant, StringComparison.OrdinalIgnoreCase)
                && (!_classRegistry.TryGetValue(invariant, out var bareOwner)
                    || (_classRegistry.TryGetValue(qualifiedName, out var moduleOwner) && ReferenceEquals(bareOwner, moduleOwner)));
            // Methods are registered under the qualified name first and then, when aliasing
            // applies, under the bare name as well.
            RegisterMethodsForType(qualifiedName, moduleDecl.Members);
            if (aliasBareName)
                RegisterMethodsForType(invariant, moduleDecl.Members);
            // Existing tables for the qualified name are reused, so members from an earlier
            // registration of the same module are merged rather than replaced. New tables compare
            // names case-insensitively.
            var props = _classProperties.TryGetValue(qualifiedName, out var existingProps) ? existingProps : new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
            var propDescriptors = _classPropertyDescriptors.TryGetValue(qualifiedName, out var existingPropDescriptors) ? existingPropDescriptors : new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
            var sharedNames = _sharedPropertyNames.TryGetValue(qualifiedName, out var existingShared) ? existingShared : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var constNames = _constantNames.TryGetValue(qualifiedName, out var existingConsts) ? existingConsts : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var constVals = _constantValues.TryGetValue(qualifiedName, out var existingVals) ? existingVals : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var member in moduleDecl.Members)
            {
                if (member is PropertyDeclaration prop)
                {
                    // Module properties are always registered as shared. The descriptor records
                    // whether each accessor body is empty.
                    var resolvedType = ResolveDeclaredType(prop.TypeName, prop.IsArray);
                    props[prop.Name.Lexeme] = resolvedType;
                    propDescriptors[prop.Name.Lexeme] = BuildPropertyDescriptor(prop.Name.Lexeme, resolvedType, prop.Access, isShared: true, isReadonly: prop.IsReadonly, isComputed: prop.IsComputed, isGetterEmpty: IsAccessorBodyEmpty(prop.GetBody), isSetterEmpty: IsAccessorBodyEmpty(prop.SetBody), prop.Deprecation, prop.TypeName.Lexeme);
                    // The descriptor just stored in the table is passed on, so the recorded
                    // declaration and the lookup table hold the same descriptor.
                    RecordPropertyDeclaration(prop, qualifiedName, propDescriptors[prop.Name.Lexeme]);
                    sharedNames.Add(prop.Name.Lexeme);
                }
                else if (member is ConstDeclaration constDecl)
                {
                    // A constant uses its declared type if it has one. Otherwise its type is
                    // inferred from the initializer expression.
                    var constType = constDecl.TypeName.HasValue
                        ? ResolveDeclaredType(constDecl.TypeName.Value, false)
                        : InferConstantType(constDecl.Initializer);
                    props[constDecl.Name.Lexeme] = constType;
                    propDescriptors[constDecl.Name.Lexeme] = BuildPropertyDescriptor(constDecl.Name.Lexeme, constType, constDecl.Access, isShared: true, isReadonly: true, isComputed: false, isGetterEmpty: false, isSetterEmpty: false, constDecl.Deprecation);
                    // Shared-data resolution is keyed by the declaration node and always names the
                    // qualified module, never the bare alias.
                    _resolvedSharedDataDeclarations[constDecl] = new ResolvedSharedDataDeclaration(qualifiedName, propDescriptors[constDecl.Name.Lexeme]);
                    sharedNames.Add(constDecl.Name.Lexeme);
                    constNames.Add(constDecl.Name.Lexeme);
                    // The constant's formatted initializer is stored by name alongside its type,
                    // so both lookups work.
                    constVals[constDecl.Name.Lexeme] = FormatConstantInitializer(constDecl.Initializer);
                }
                else if (member is VarDeclaration varDecl)
                {
                    // Register module variable as a shared property
                    var varType = TypeSymbol.Unknown;
                    // Without a declared type, the variable stays Unknown, because its initializer
                    // is not used for inference here.
                    if (varDecl.TypeName.HasValue)
                    {
                        // With a declared type and a `new` initializer, the type comes from the
                        // new expression rather than from the declared name alone.
                        if (varDecl.Initializer is NewExpression newExpr)
                            varType = ResolveNewExpressionDeclaredType(newExpr);
                        else
                            varType = ResolveDeclaredType(varDecl.TypeName.Value, varDecl.IsArray);
                    }
                    props[varDecl.Name.Lexeme] = varType;
                    // Module variables are shared and writable. Unlike properties, they have no
                    // accessor bodies to inspect.
                    propDescriptors[varDecl.Name.Lexeme] = BuildPropertyDescriptor(varDecl.Name.Lexeme, varType, varDecl.Access, isShared: true, isReadonly: false, isComputed: false, isGetterEmpty: false, isSetterEmpty: false, varDecl.Deprecation);
                    _resolvedSharedDataDeclarations[varDecl] = new ResolvedSharedDataDeclaration(qualifiedName, propDescriptors[varDecl.Name.Lexeme]);
                    sharedNames.Add(varDecl.Name.Lexeme);
                }
            }
            // Each table is written back only if it has entries, so a module without data members
            // adds no empty entries. When aliasing applies, the bare name receives the same table
            // object.
            if (props.Count > 0)
            {
                _classProperties[qualifiedName] = props;
                if (aliasBareName)
                    _classProperties[invariant] = props;
            }
            if (propDescriptors.Count > 0)
            {
                _classPropertyDescriptors[qualifiedName] = propDescriptors;
                if (aliasBareName)
                    _classPropertyDescriptors[invariant] = propDescriptors;
            }
            if (sharedNames.Count > 0)
            {
                _sharedPropertyNames[qualifiedName] = sharedNames;
                if (aliasBareName)
                    _sharedPropertyNames[invariant] = sharedNames;
            }
            if (constNames.Count > 0)
            {
                _constantNames[qualifiedName] = constNames;
                if (aliasBareName)
                    _constantNames[invariant] = constNames;
            }
            if (constVals.Count > 0)
            {
                _constantValues[qualifiedName] = constVals;
                if (aliasBareName)
                    _constantValues[invariant] = constVals;
            }
            // Nested types are registered after the module's own data, while the module context is
            // still pushed.
            foreach (var member in moduleDecl.Members)
            {
                if (member is ClassDeclaration classDecl)
                    RegisterClassMembers(classDecl, qualifiedName);
                else if (member is InterfaceDeclaration ifaceDecl)
                {
                    var qifaceName = _interfaceTypeNames.TryGetValue(ifaceDecl, out var qifaceTn) ? qifaceTn : qualifiedName + "." + ifaceDecl.Name.Lexeme;
                    RegisterInterfaceMembers(qifaceName, ifaceDecl, qualifiedName);
                }
                else if (member is ModuleDeclaration nestedMod)
                    RegisterModuleMembers(nestedMod, qualifiedName);
            }
            // This pop matches the push at the start of the method and must stay after the nested
            // registrations.
            PopModuleContext();
        }

        // --- Literals ---

        public TypeSymbol VisitLiteral(LiteralExpression expr) => expr.Value switch
        {
            long => TypeSymbol.Integer,
            double => TypeSymbol.Double,
            decimal => TypeSymbol.Decimal,
            string => TypeSymbol.String,
            _ => TypeSymbol.Unknown
        };

        public TypeSymbol VisitBoolean(BooleanExpression expr) => TypeSymbol.Boolean;

        // ====================`Nothing` constant ====================

        public TypeSymbol VisitNothing(NothingExpression expr) => TypeSymbol.Nothing;

        // --- Binary Expressions ---

        public TypeSymbol VisitBinary(BinaryExpression expr)
        {
            // For `IsA`, the left side is checked as a type expression when it names an active
            // generic type parameter, and as a value otherwise. A right side that is a plain name
            // is resolved as a type, and the resolved name is recorded only when resolution
            // succeeds. The result is always Boolean.
            if (expr.Operator.Type == TokenType.IsA)
            {
                if (IsActiveGenericTypeParameterExpression(expr.Left))
                    CheckExpression(expr.Left);
                else
                    CheckValueExpression(expr.Left);
                if (expr.Right is VariableExpression typeRef)
                {
                    var resolvedRightType = ResolveDeclaredType(typeRef.Name, false);
                    if (!ReferenceEquals(resolvedRightType, TypeSymbol.Unknown))
                        _resolvedTypeNames[typeRef] = resolvedRightType.Name;
                }
                return TypeSymbol.Boolean;
            }

            // The six comparison operators check a dot-shorthand operand using the other operand's
            // type as context.
            bool contextualNothingComparison = expr.Operator.Type is TokenType.Equal or TokenType.NotEqual
                or TokenType.Less or TokenType.Greater or TokenType.LessEqual or TokenType.GreaterEqual;
            TypeSymbol leftType;
            TypeSymbol rightType;
            // When only the left operand is a dot shorthand, the right operand is typed first so
            // that it can supply the context. In every other case the left operand is typed first.
            if (contextualNothingComparison && expr.Left is DotShorthandExpression && expr.Right is not DotShorthandExpression)
            {
                rightType = CheckValueExpression(expr.Right);
                leftType = CheckContextualShorthandExpression(expr.Left, rightType);
            }
            else
            {
                leftType = CheckValueExpression(expr.Left);
                rightType = contextualNothingComparison
                    ? CheckContextualShorthandExpression(expr.Right, leftType)
                    : CheckValueExpression(expr.Right);
            }

            // Integral literals are adjusted to the other side's type. The right side is adjusted
            // after the left, so it sees the left side's already-adjusted type.
            leftType = ContextualiseIntegralLiteral(expr.Left, leftType, rightType);
            rightType = ContextualiseIntegralLiteral(expr.Right, rightType, leftType);
            // Duration migration can retype either operand before the operator table is consulted.
            RewriteDurationMigrationBinaryTypes(expr, ref leftType, ref rightType);

            // An Unknown operand ends the check with no diagnostic, which stops one earlier error
            // from causing more.
            if (ReferenceEquals(leftType, TypeSymbol.Unknown) || ReferenceEquals(rightType, TypeSymbol.Unknown))
                return TypeSymbol.Unknown;

            switch (expr.Operator.Type)
            {
                // Comparisons always yield Boolean, even when validation reports an error, so any
                // enclosing expression still gets a type.
                case TokenType.Equal:
                case TokenType.NotEqual:
                case TokenType.Less:
                case TokenType.Greater:
                case TokenType.LessEqual:
                case TokenType.GreaterEqual:
                    ValidateComparisonOperator(expr.Operator, leftType, rightType);
                    return TypeSymbol.Boolean;
                case TokenType.Plus:
                    // If either side is String, `+` is concatenation and yields String. Each side
                    // that is not a String is passed to ReportBareTypeNameValueError. For example,
                    // String + Integer types as String.
                    if (ReferenceEquals(leftType, TypeSymbol.String) || ReferenceEquals(rightType, TypeSymbol.String))
                    {
                        if (!ReferenceEquals(leftType, TypeSymbol.String))
                            ReportBareTypeNameValueError(expr.Left, TypeSymbol.String);
                        if (!ReferenceEquals(rightType, TypeSymbol.String))
                            ReportBareTypeNameValueError(expr.Right, TypeSymbol.String);
                        return TypeSymbol.String;
                    }
                    // The order of checks matters. Same-kind pairs of Currency, decimal, Duration,
                    // Vector2 and Matrix are matched before the general numeric widening.
                    if (ReferenceEquals(leftType, TypeSymbol.Currency)
                        && ReferenceEquals(rightType, TypeSymbol.Currency))
                        return TypeSymbol.Currency;
                    if (IsDecimalPair(leftType, rightType))
                        return TypeSymbol.Decimal;
                    if (ReferenceEquals(leftType, TypeSymbol.Duration)
                        && ReferenceEquals(rightType, TypeSymbol.Duration))
                        return TypeSymbol.Duration;
                    if (ReferenceEquals(leftType, TypeSymbol.Vector2)
                        && ReferenceEquals(rightType, TypeSymbol.Vector2))
                        return TypeSymbol.Vector2;
                    if (ReferenceEquals(leftType, TypeSymbol.Matrix)
                        && ReferenceEquals(rightType, TypeSymbol.Matrix))
                        return TypeSymbol.Matrix;
                    if (IsNumeric(leftType) && IsNumeric(rightType))
                        return WidenNumeric(leftType, rightType);
                    // Any pair without a built-in rule goes to the user-overload lookup, which
                    // reports TYP000 if it also fails.
                    return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
                case TokenType.Minus:
                    // `-` follows the same rules as `+` except that there is no string case.
                    if (ReferenceEquals(leftType, TypeSymbol.Currency)
                        && ReferenceEquals(rightType, TypeSymbol.Currency))
                        return TypeSymbol.Currency;
                    if (IsDecimalPair(leftType, rightType))
                        return TypeSymbol.Decimal;
                    if (ReferenceEquals(leftType, TypeSymbol.Duration)
                        && ReferenceEquals(rightType, TypeSymbol.Duration))
                        return TypeSymbol.Duration;
                    if (ReferenceEquals(leftType, TypeSymbol.Vector2)
                        && ReferenceEquals(rightType, TypeSymbol.Vector2))
                        return TypeSymbol.Vector2;
                    if (ReferenceEquals(leftType, TypeSymbol.Matrix)
                        && ReferenceEquals(rightType, TypeSymbol.Matrix))
                        return TypeSymbol.Matrix;
                    if (IsNumeric(leftType) && IsNumeric(rightType))
                        return WidenNumeric(leftType, rightType);
                    return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
                // Scaling rules are not symmetric. Currency and Vector2 only accept a numeric on
                // one side in some forms, Duration accepts a numeric on either side, and Matrix *
                // Vector2 gives Vector2. A Vector2 * Matrix pair has no rule of its own and falls
                // through to the later checks.
                case TokenType.Star:
                    if (IsDecimalPair(leftType, rightType))
                        return TypeSymbol.Decimal;
                    if (ReferenceEquals(leftType, TypeSymbol.Currency) && IsNumeric(rightType))
                        return TypeSymbol.Currency;
                    if (ReferenceEquals(leftType, TypeSymbol.Duration) && IsNumeric(rightType))
                        return TypeSymbol.Duration;
                    if (IsNumeric(leftType) && ReferenceEquals(rightType, TypeSymbol.Duration))
                        return TypeSymbol.Duration;
                    if (ReferenceEquals(leftType, TypeSymbol.Matrix)
                        && ReferenceEquals(rightType, TypeSymbol.Matrix))
                        return TypeSymbol.Matrix;
                    if (ReferenceEquals(leftType, TypeSymbol.Matrix)
                        && ReferenceEquals(rightType, TypeSymbol.Vector2))
                        return TypeSymbol.Vector2;
                    if (ReferenceEquals(leftType, TypeSymbol.Matrix) && IsNumeric(rightType))
                        return TypeSymbol.Matrix;
                    if (IsNumeric(leftType) && ReferenceEquals(rightType, TypeSymbol.Matrix))
                        return TypeSymbol.Matrix;
                    if (ReferenceEquals(leftType, TypeSymbol.Vector2) && IsNumeric(rightType))
                        return TypeSymbol.Vector2;
                    if (IsNumeric(leftType) && ReferenceEquals(rightType, TypeSymbol.Vector2))
                        return TypeSymbol.Vector2;
                    if (IsNumeric(leftType) && IsNumeric(rightType))
                        return WidenNumeric(leftType, rightType);
                    return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
                // Modulo allows only decimal pairs and numeric pairs, and numeric pairs are
                // widened like `+`.
                case TokenType.Mod:
                    if (IsDecimalPair(leftType, rightType))
                        return TypeSymbol.Decimal;
                    if (IsNumeric(leftType) && IsNumeric(rightType))
                        return WidenNumeric(leftType, rightType);
                    return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
                // Numeric / numeric always yields Double, even for two integers, so 7 / 2 is typed
                // Double. Currency / Currency and Duration / Duration give a Double ratio, while
                // dividing either one by a numeric keeps its own type.
                case TokenType.Slash:
                    if (IsDecimalPair(leftType, rightType))
                        return TypeSymbol.Decimal;
                    if (ReferenceEquals(leftType, TypeSymbol.Currency)
                        && ReferenceEquals(rightType, TypeSymbol.Currency))
                        return TypeSymbol.Double;
                    if (ReferenceEquals(leftType, TypeSymbol.Currency) && IsNumeric(rightType))
                        return TypeSymbol.Currency;
                    if (ReferenceEquals(leftType, TypeSymbol.Duration)
                        && ReferenceEquals(rightType, TypeSymbol.Duration))
                        return TypeSymbol.Double;
                    if (ReferenceEquals(leftType, TypeSymbol.Duration) && IsNumeric(rightType))
                        return TypeSymbol.Duration;
                    if (ReferenceEquals(leftType, TypeSymbol.Vector2) && IsNumeric(rightType))
                        return TypeSymbol.Vector2;
                    if (ReferenceEquals(leftType, TypeSymbol.Matrix) && IsNumeric(rightType))
                        return TypeSymbol.Matrix;
                    if (IsNumeric(leftType) && IsNumeric(rightType))
                        return TypeSymbol.Double;
                    return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
                // `^` on any two numerics is typed Double.
                case TokenType.Caret:
                    if (IsNumeric(leftType) && IsNumeric(rightType))
                        return TypeSymbol.Double;
                    return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
                // `\` is integer division. Its result type comes from IntegralTypes.Promote with
                // integerDivision set, mapped back to a built-in type.
                case TokenType.Backslash:
                    if (IsNumeric(leftType) && IsNumeric(rightType))
                        return TypeSymbol.FromBuiltInName(IntegralTypes.Promote(leftType.Name, rightType.Name, integerDivision: true));
                    return ResolveInvalidOrOverloadedBinary(expr, leftType, rightType);
            }

            // Any operator type not listed in the switch returns Unknown without a diagnostic.
            return TypeSymbol.Unknown;
        }

        /// <summary>
        /// Adjusts operand types for duration migration before the operator table is used. A
        /// migration is looked up only for an operand already typed Duration.
        /// </summary>
        private void RewriteDurationMigrationBinaryTypes(BinaryExpression expression, ref TypeSymbol leftType, ref TypeSymbol rightType)
        {
            var leftDurationMigration = ReferenceEquals(leftType, TypeSymbol.Duration)
                && TryFindDurationOutputMigration(expression.Left, out var leftMigration)
                ? leftMigration
                : null;
            var rightDurationMigration = ReferenceEquals(rightType, TypeSymbol.Duration)
                && TryFindDurationOutputMigration(expression.Right, out var rightMigration)
                ? rightMigration
                : null;
            // A non-null write context means a duration property write is in progress. Only `*`
            // and `+` are given special handling under it.
            var context = _durationPropertyWriteContext;

            if (context != null && expression.Operator.Type is TokenType.Star or TokenType.Plus)
            {
                // The left operand is the migrated output of the same property (same StableKey),
                // and the right operand is numeric. The numeric operand is reported as a migrated
                // input and, if that report succeeds, is treated as a Duration. The method then
                // returns without the legacy projection.
                if (leftDurationMigration?.StableKey == context.StableKey && IsNumeric(rightType))
                {
                    // `with` makes a copy with ZeroMeansInfinite cleared, so the shared context
                    // itself is not changed.
                    var rewritten = context.ZeroMeansInfinite ? context with { ZeroMeansInfinite = false } : context;
                    if (TryReportDurationInputMigration(expression.Right, rightType, rewritten))
                        rightType = TypeSymbol.Duration;
                    return;
                }

                // The mirrored case, with the numeric operand on the left, applies only to `+`.
                if (rightDurationMigration?.StableKey == context.StableKey
                    && IsNumeric(leftType)
                    && expression.Operator.Type == TokenType.Plus)
                {
                    var rewritten = context.ZeroMeansInfinite ? context with { ZeroMeansInfinite = false } : context;
                    if (TryReportDurationInputMigration(expression.Left, leftType, rewritten))
                        leftType = TypeSymbol.Duration;
                    return;
                }
            }

            // In all other cases, a Duration operand with a known migration is reported and
            // retyped to its legacy numeric type. For example, Duration + Integer is then checked
            // as a numeric addition.
            if (!ShouldProjectLegacyDurationOutput(expression.Operator.Type, leftType, rightType))
                return;

            if (leftDurationMigration != null)
            {
                ReportChangedDurationOutput(expression.Left, leftDurationMigration);
                leftType = leftDurationMigration.LegacyNumericType;
            }
            if (rightDurationMigration != null)
            {
                ReportChangedDurationOutput(expression.Right, rightDurationMigration);
                rightType = rightDurationMigration.LegacyNumericType;
            }
        }

        /// <summary>
        /// Returns true only when exactly one side is Duration and the other side is numeric or
        /// String. `/` and `%` with a numeric side are excluded, because the operator table already
        /// types Duration / numeric.
        /// </summary>
        private static bool ShouldProjectLegacyDurationOutput(TokenType operatorType, TypeSymbol leftType, TypeSymbol rightType)
        {
            if (!ReferenceEquals(leftType, TypeSymbol.Duration) && !ReferenceEquals(rightType, TypeSymbol.Duration))
                return false;
            if (ReferenceEquals(leftType, TypeSymbol.Duration) && ReferenceEquals(rightType, TypeSymbol.Duration))
                return false;
            if (operatorType is TokenType.Slash or TokenType.Mod && (IsNumeric(leftType) || IsNumeric(rightType)))
                return false;
            return (IsNumeric(leftType) || IsNumeric(rightType) || ReferenceEquals(leftType, TypeSymbol.String))
                   || ReferenceEquals(rightType, TypeSymbol.String);
        }

        /// <summary>
        /// Tries a user operator overload first. A dynamic operand yields Unknown quietly.
        /// Otherwise TYP000 is reported at the operator token and the result is Unknown.
        /// </summary>
        private TypeSymbol ResolveInvalidOrOverloadedBinary(BinaryExpression expr, TypeSymbol leftType, TypeSymbol rightType)
        {
            if (TryResolveBinaryOperatorOverload(expr.Operator.Type, leftType, rightType, out var overloadReturnType))
                return overloadReturnType;

            if (IsDynamicBinaryOperand(leftType) || IsDynamicBinaryOperand(rightType))
                return TypeSymbol.Unknown;

            Error($"Operator '{expr.Operator.Lexeme}' cannot be applied to operands of type '{leftType}' and '{rightType}'.", expr.Operator, "TYP000");
            return TypeSymbol.Unknown;
        }

        /// <summary>
        /// Unpacks the token so the core check can also be called with a bare operator type, lexeme
        /// and location.
        /// </summary>
        private void ValidateComparisonOperator(Token op, TypeSymbol leftType, TypeSymbol rightType)
        {
            ValidateComparisonOperator(op.Type, op.Lexeme, op.Location, leftType, rightType);
        }

        /// <summary>
        /// The order of checks matters. Unknown operands are skipped, a found overload replaces the
        /// built-in rules, and dynamic operands are accepted before the built-in tables are tried.
        /// </summary>
        private void ValidateComparisonOperator(TokenType opType, string opLexeme, SourceLocation location, TypeSymbol leftType, TypeSymbol rightType)
        {
            if (ReferenceEquals(leftType, TypeSymbol.Unknown) || ReferenceEquals(rightType, TypeSymbol.Unknown))
                return;

            if (TryResolveBinaryOperatorOverload(opType, leftType, rightType, out var overloadReturnType))
            {
                // An overload is accepted if it returns Boolean or Unknown. Any other return type
                // is an error, and the built-in rules are still not applied.
                if (!ReferenceEquals(overloadReturnType, TypeSymbol.Unknown) && !ReferenceEquals(overloadReturnType, TypeSymbol.Boolean))
                {
                    Error($"Operator '{opLexeme}' overload must return 'Boolean', but returns '{overloadReturnType}'.", location, "TYP000");
                }
                return;
            }

            if (IsDynamicComparisonOperand(leftType) || IsDynamicComparisonOperand(rightType))
                return;

            // `=` and `<>` use the equality rules, and the four ordering operators use the
            // ordering rules.
            bool ok = opType switch
            {
                TokenType.Equal or TokenType.NotEqual => CanUseBuiltInEquality(leftType, rightType),
                _ => CanUseBuiltInOrdering(leftType, rightType)
            };

            if (!ok)
            {
                Error($"Operator '{opLexeme}' cannot be applied to operands of type '{leftType}' and '{rightType}'.", location, "TYP000");
            }
        }

        /// <summary>
        /// Equality is allowed for equal types, Nothing against most types, decimal or numeric
        /// pairs, and enum against integer. Any other pair must be two non-value types where one is
        /// assignable to the other.
        /// </summary>
        private bool CanUseBuiltInEquality(TypeSymbol leftType, TypeSymbol rightType)
        {
            if (leftType.Equals(rightType))
                return true;
            // Nothing cannot be compared with Currency, Decimal or Duration, so Currency = Nothing
            // is rejected. Nothing compared with other types, such as Integer or String, is
            // allowed.
            if (ReferenceEquals(leftType, TypeSymbol.Nothing) || ReferenceEquals(rightType, TypeSymbol.Nothing))
            {
                var nonNothing = ReferenceEquals(leftType, TypeSymbol.Nothing) ? rightType : leftType;
                return !ReferenceEquals(nonNothing, TypeSymbol.Currency)
                    && !ReferenceEquals(nonNothing, TypeSymbol.Decimal)
                    && !ReferenceEquals(nonNothing, TypeSymbol.Duration);
            }
            if (IsDecimalPair(leftType, rightType))
                return true;
            if (IsNumeric(leftType) && IsNumeric(rightType))
                return true;
            if (IsEnumIntegerComparison(leftType, rightType))
                return true;
            return !leftType.IsValueType && !rightType.IsValueType && (IsAssignable(leftType, rightType) || IsAssignable(rightType, leftType));
        }

        /// <summary>
        /// Ordering is allowed for numeric pairs, DateTime, Currency, Duration, decimal pairs, two
        /// values of the same enum, and an enum against an integer. No rule here covers reference
        /// types.
        /// </summary>
        private bool CanUseBuiltInOrdering(TypeSymbol leftType, TypeSymbol rightType)
        {
            if (IsNumeric(leftType) && IsNumeric(rightType))
                return true;
            if (ReferenceEquals(leftType, TypeSymbol.DateTime) && ReferenceEquals(rightType, TypeSymbol.DateTime))
                return true;
            if (ReferenceEquals(leftType, TypeSymbol.Currency) && ReferenceEquals(rightType, TypeSymbol.Currency))
                return true;
            if (IsDecimalPair(leftType, rightType))
                return true;
            if (ReferenceEquals(leftType, TypeSymbol.Duration) && ReferenceEquals(rightType, TypeSymbol.Duration))
                return true;
            if (IsSameEnumType(leftType, rightType))
                return true;
            return IsEnumIntegerComparison(leftType, rightType);
        }

        /// <summary>
        /// returnType is set to Unknown first, so callers get a defined value whenever the lookup
        /// returns false.
        /// </summary>
        private bool TryResolveBinaryOperatorOverload(TokenType operatorType, TypeSymbol leftType, TypeSymbol rightType, out TypeSymbol returnType)
        {
            returnType = TypeSymbol.Unknown;
            var methodName = GetBinaryOperatorMethodName(operatorType);
            // An operator with no overload method name cannot be overloaded.
            if (methodName == null)
                return false;

            // The left operand's type is searched first. The arguments are always passed in the
            // order left, right.
            if (TryResolveBinaryOperatorOverloadOnType(leftType, methodName, leftType, rightType, out returnType))
                return true;

            // The right operand's type is searched only when its name differs from the left's, so
            // the same type is never searched twice.
            if (!TypeNamesMatch(leftType.Name, rightType.Name) && TryResolveBinaryOperatorOverloadOnType(rightType, methodName, leftType, rightType, out returnType))
                return true;

            return false;
        }
    }
}
