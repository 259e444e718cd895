/*
 * Resolves bare identifiers, assignments, compound assignments, unary, logical and conditional
 * expressions, and operator-method overloads to their types during type checking. VisitVariable
 * and VisitAssignment walk the same ordered chain of places a name can come from: locals, members
 * of the current class, members of the current module, type names, imported module members, and
 * then global functions. VisitCompoundAssignment rewrites `target op= value` into an ordinary
 * assignment, set, index-set or assigns-call and checks that instead. It then copies the
 * resolution results back onto the original target. State is shared through side tables keyed by
 * expression node, such as _resolvedVariables, _resolvedModuleMembers and
 * _implicitNativeProperties, and through sets that stop the same node from reporting the same
 * error twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Compiler;

public partial class TypeChecker
{
    /// <summary>
    /// Finds the operator method named operatorName on the receiver type using instance access and
    /// keeps only the accessible overloads. It then asks for an exact compatible match against the
    /// two operand types. On success the chosen overload's Type becomes the result type; every
    /// failing step returns false.
    /// </summary>
    private bool TryResolveBinaryOperatorOverloadOnType(TypeSymbol receiverType, string operatorName,
        TypeSymbol leftType, TypeSymbol rightType, out TypeSymbol returnType)
    {
        // Set before any early return, so each false result leaves returnType as Unknown.
        returnType = TypeSymbol.Unknown;
        var lookup = LookupMethodOverloadsForReceiver(receiverType, operatorName, isTypeAccess: false);
        if (lookup is null)
        {
            return false;
        }

        var overloads = GetAccessibleOverloads(lookup.Value);
        if (overloads.Count == 0)
        {
            return false;
        }

        // The argument list holds both operand types. For example, Vector2 + Vector2 needs an
        // overload that accepts (Vector2, Vector2).
        if (!TryFindExactCompatibleOverload(
                overloads,
                false,
                [leftType, rightType],
                out var overload))
        {
            return false;
        }

        returnType = overload.Type;
        return true;
    }

    /// <summary>
    /// Only the Object symbol itself counts, compared by reference; a type that merely derives from
    /// Object does not.
    /// </summary>
    private static bool IsDynamicBinaryOperand(TypeSymbol type)
        => ReferenceEquals(type, TypeSymbol.Object);

    /// <summary>
    /// A wider test than IsDynamicBinaryOperand: comparisons also treat any known interface type,
    /// matched by name, as a dynamic operand.
    /// </summary>
    private bool IsDynamicComparisonOperand(TypeSymbol type)
        => ReferenceEquals(type, TypeSymbol.Object) || IsKnownInterfaceType(type.Name);

    /// <summary>
    /// Both conditions are needed: two equal types that are not declared enums give false, and so
    /// do two different enums.
    /// </summary>
    private bool IsSameEnumType(TypeSymbol leftType, TypeSymbol rightType)
        => leftType.Equals(rightType) && _enumValues.ContainsKey(leftType.Name);

    /// <summary>
    /// Accepts the enum on either side, but the other side must be exactly the Integer symbol. For
    /// example, an enum against Integer is true, while Integer against Integer is false.
    /// </summary>
    private bool IsEnumIntegerComparison(TypeSymbol leftType, TypeSymbol rightType)
        => (IsEnumType(leftType) && ReferenceEquals(rightType, TypeSymbol.Integer))
            || (ReferenceEquals(leftType, TypeSymbol.Integer) && IsEnumType(rightType));

    private bool IsEnumType(TypeSymbol type) => _enumValues.ContainsKey(type.Name);

    /// <summary>
    /// Tokens without an operator method, such as Backslash or the logical operators, map to null,
    /// so the caller gets no method name to look up.
    /// </summary>
    private static string? GetBinaryOperatorMethodName(TokenType operatorType)
        => operatorType switch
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

    /// <summary>
    /// Both operands are checked for their own diagnostics, but their types are never compared; the
    /// result is Boolean whatever they are.
    /// </summary>
    public TypeSymbol VisitLogical(LogicalExpression expr)
    {
        CheckValueExpression(expr.Left);
        CheckValueExpression(expr.Right);
        return TypeSymbol.Boolean;
    }

    public TypeSymbol VisitConditional(ConditionalExpression expr)
    {
        // The condition is checked for a constant value first and then as a value; its type is
        // discarded because only the branches decide the result type.
        CheckConditionAlwaysTrueOrFalse(expr.Condition);
        _ = CheckValueExpression(expr.Condition);
        var thenType = CheckValueExpression(expr.ThenBranch);
        var elseType = CheckValueExpression(expr.ElseBranch);

        // The then branch is adjusted against the original else type, and the else branch against
        // the already-adjusted then type. This lets a bare integer literal take on the other
        // branch's type before the common type is sought.
        thenType = ContextualiseIntegralLiteral(expr.ThenBranch, thenType, elseType);
        elseType = ContextualiseIntegralLiteral(expr.ElseBranch, elseType, thenType);

        // When one branch is Duration and the other numeric, and the Duration branch matches a
        // known output migration, the change is reported and that branch falls back to its legacy
        // numeric type so the branches can unify. Only one branch is handled, with the then branch
        // taking precedence.
        if (ReferenceEquals(thenType, TypeSymbol.Duration) && IsNumeric(elseType)
            && TryFindDurationOutputMigration(expr.ThenBranch, out var thenOutput))
        {
            ReportChangedDurationOutput(expr.ThenBranch, thenOutput);
            thenType = thenOutput.LegacyNumericType;
        }
        else if (ReferenceEquals(elseType, TypeSymbol.Duration) && IsNumeric(thenType)
            && TryFindDurationOutputMigration(expr.ElseBranch, out var elseOutput))
        {
            ReportChangedDurationOutput(expr.ElseBranch, elseOutput);
            elseType = elseOutput.LegacyNumericType;
        }

        // If the branches share no common type, the result is Unknown; no implicit casts are
        // recorded and no error is raised here.
        var common = FindCommonType([thenType, elseType]);
        if (common is null)
        {
            return TypeSymbol.Unknown;
        }

        // Each branch records its own implicit cast to the common type when it needs one.
        RecordImplicitCastIfNeeded(expr.ThenBranch, thenType, common);
        RecordImplicitCastIfNeeded(expr.ElseBranch, elseType, common);
        return common;
    }

    public TypeSymbol VisitUnary(UnaryExpression expr)
    {
        var operand = CheckValueExpression(expr.Operand);

        // Checked before the switch below, because UInteger32 would otherwise pass the IsNumeric
        // case and negate without complaint.
        if (expr.Operator.Type == TokenType.Minus && ReferenceEquals(operand, TypeSymbol.UInteger32))
        {
            Error(
                "Cannot negate UInteger32. Convert to Integer for a negative value, or subtract from unsigned zero to wrap.",
                expr);
            return TypeSymbol.Unknown;
        }

        // The named types come before the general IsNumeric case, so they keep their own symbol.
        // Not yields Boolean without checking its operand, and any other pair yields Unknown with
        // no error.
        return expr.Operator.Type switch
        {
            TokenType.Minus when ReferenceEquals(operand, TypeSymbol.Currency) => TypeSymbol.Currency,
            TokenType.Minus when ReferenceEquals(operand, TypeSymbol.Decimal) => TypeSymbol.Decimal,
            TokenType.Minus when ReferenceEquals(operand, TypeSymbol.Duration) => TypeSymbol.Duration,
            TokenType.Minus when ReferenceEquals(operand, TypeSymbol.Vector2) => TypeSymbol.Vector2,
            TokenType.Minus when ReferenceEquals(operand, TypeSymbol.Matrix) => TypeSymbol.Matrix,
            TokenType.Minus when IsNumeric(operand) => operand,
            TokenType.Not => TypeSymbol.Boolean,
            _ => TypeSymbol.Unknown
        };
    }

    public TypeSymbol VisitGrouping(GroupingExpression expr)
        => CheckExpression(expr.Inner);

    public TypeSymbol VisitVariable(VariableExpression expr)
    {
        var name = expr.Name.Lexeme;
        // If the lexical module-variable check fails, the name is not resolved further.
        if (!ValidateLexicalModuleVariableAccess(expr.Name))
        {
            return TypeSymbol.Unknown;
        }

        var localType = _environment.Lookup(name);
        // A local bound to a type name is skipped here and falls through to the member and
        // type-name lookups below.
        if (localType is not null && !_environment.IsTypeNameBinding(name))
        {
            // When the nearest binding lies outside the current callable, a current-module member
            // with the same name wins over that outer local.
            if (!_environment.IsNearestBindingInsideCurrentCallable(name) &&
                LookupImplicitCurrentModuleMember(name) is { } preferredModuleMember)
            {
                WarnIfMemberDeprecated(preferredModuleMember.Descriptor, expr.Name.Location,
                    preferredModuleMember.DeclaringTypeName, expr.Name.Lexeme.Length);
                TrackConstantRead(preferredModuleMember.DeclaringTypeName, name);
                RecordResolvedModuleMember(expr, preferredModuleMember);
                return ResolvePropertyType(preferredModuleMember.Descriptor);
            }

            // Local shadows member; mark as read and record its declaration.
            _environment.MarkRead(name);
            // The declaration is recorded against this node for later phases; a local without a
            // value declaration simply records nothing.
            var localDecl = _environment.LookupValueDeclaration(name);
            if (localDecl is not null)
            {
                _resolvedVariables[expr] = localDecl;
            }

            // A local that stands for a member constant also counts as a constant read on its
            // container. It gets a property binding when the container type has that property.
            if (_environment.TryGetMemberConstantContainer(name, out var constContainer))
            {
                TrackConstantRead(constContainer, name);
                if (LookupPropertyDescriptor(ResolveTypeName(constContainer), name) is { } constProp)
                    RecordPropertyBinding(expr, constProp);
            }

            // A top-level function name read outside callee position is reported as used as a
            // value, but the local's type is still returned.
            if (!_callCalleeContext.Contains(expr)
                && _environment.GetCallableBindingKind(name) == CallableBindingKind.TopLevelFunction)
            {
                ReportMethodNameUsedAsValue(expr, name, "function");
            }

            return localType;
        }

        var currentClass = _environment.CurrentClass;
        string? inaccessibleMemberMessage = null;
        if (currentClass is not null && !ReferenceEquals(currentClass, TypeSymbol.Unknown))
        {
            // Current-class lookup: properties come first, then methods, then native properties
            // the class inherits implicitly.
            if (LookupPropertyDescriptor(currentClass, name) is { } propertyLookup)
            {
                // An accessible property records deprecation, constant and field reads, its
                // binding and an erased-generic read check before its type is returned.
                if (CanAccessMember(propertyLookup.DeclaringTypeName, propertyLookup.Descriptor.Access))
                {
                    WarnIfMemberDeprecated(propertyLookup.Descriptor, expr.Name.Location,
                        propertyLookup.DeclaringTypeName, expr.Name.Lexeme.Length);
                    TrackConstantRead(propertyLookup.DeclaringTypeName, name);
                    TrackFieldRead(propertyLookup.DeclaringTypeName, name);
                    RecordPropertyBinding(expr, propertyLookup);
                    RecordErasedGenericReadCheck(expr, propertyLookup.DeclaringTypeName, propertyLookup.Descriptor);
                    return ResolvePropertyType(propertyLookup.Descriptor);
                }

                // An inaccessible property only stores its message; method lookup still runs, and
                // an accessible method of the same name can still succeed.
                inaccessibleMemberMessage = FormatInaccessibleMemberMessage(
                    name,
                    propertyLookup.Descriptor.Access,
                    propertyLookup.DeclaringTypeName);
            }

            // Declared overloads are preferred; implicit built-in methods are consulted only when
            // the class declares none.
            var methodLookup = LookupMethodOverloads(currentClass, name)
                               ?? LookupImplicitBuiltInMethod(currentClass, name);
            if (methodLookup is not null)
            {
                var accessibleOverloads = GetAccessibleOverloads(methodLookup.Value);
                if (accessibleOverloads.Count > 0)
                {
                    if (!_callCalleeContext.Contains(expr))
                    {
                        ReportMethodNameUsedAsValue(expr, name, "method");
                    }

                    // A method name yields the combined return types of its accessible overloads,
                    // both as a callee and as a reported misuse.
                    return CombineReturnTypes(accessibleOverloads);
                }

                // ??= keeps the property's message if both lookups found inaccessible members. The
                // access shown for the method is that of its first overload.
                inaccessibleMemberMessage ??= FormatInaccessibleMemberMessage(
                    name,
                    methodLookup.Value.Overloads[0].Access,
                    methodLookup.Value.DeclaringTypeName);
            }

            // An implicit native property is used only when no inaccessible member blocked the
            // name; it is type-checked as an explicit Self.name read.
            if (inaccessibleMemberMessage is null && IsImplicitNativeProperty(currentClass, name))
            {
                RecordImplicitNativeProperty(expr, expr.Name);
                return VisitGet(new GetExpression(CreateImplicitSelf(expr.Location), expr.Name, expr.Location));
            }
        }
        else if (LookupImplicitCurrentModuleMember(name) is { } moduleMember)
        {
            // Reached only outside a class, where an implicit current-module member is looked up,
            // checked for access and recorded like an imported member.
            if (CanAccessMember(moduleMember.DeclaringTypeName, moduleMember.Descriptor.Access))
            {
                WarnIfMemberDeprecated(moduleMember.Descriptor, expr.Name.Location,
                    moduleMember.DeclaringTypeName, expr.Name.Lexeme.Length);
                TrackConstantRead(moduleMember.DeclaringTypeName, name);
                RecordResolvedModuleMember(expr, moduleMember);
                return ResolvePropertyType(moduleMember.Descriptor);
            }

            inaccessibleMemberMessage = FormatInaccessibleMemberMessage(
                name,
                moduleMember.Descriptor.Access,
                moduleMember.DeclaringTypeName);
        }

        // An inaccessible member stops the search, so a type or global of the same name is never
        // tried.
        if (inaccessibleMemberMessage is not null)
        {
            Error(inaccessibleMemberMessage, expr.Name);
            return TypeSymbol.Unknown;
        }

        // Errors are suppressed in this lookup because the name may still resolve as a type, a
        // namespace or an import further down.
        if (LookupImplicitCurrentModuleMethodOverloads(
                name,
                expr.Name.Location,
                reportErrors: false) is { } moduleMethodLookup)
        {
            if (!_callCalleeContext.Contains(expr))
            {
                ReportMethodNameUsedAsValue(expr, name, "method");
            }

            return CombineReturnTypes(moduleMethodLookup.Overloads);
        }

        var type = ResolveTypeName(name, expr.Name.Location);
        if (!ReferenceEquals(type, TypeSymbol.Unknown))
        {
            // Active generic type parameters are left out of _resolvedTypeNames, while other type
            // names are recorded for this node.
            if (!IsActiveGenericTypeParameter(name))
            {
                _resolvedTypeNames[expr] = type.Name;
            }

            WarnIfTypeDeprecated(type, expr.Name.Location, name, expr.Name.Lexeme.Length);
            return type;
        }

        // A namespace name is not undefined; it yields a new TypeSymbol carrying that name rather
        // than Unknown.
        if (IsNamespaceName(name))
        {
            return new TypeSymbol(name, TypeSymbol.Object);
        }

        if (TryResolveImportedModuleMember(
                name,
                out var importedMember,
                out var ambiguous,
                expr.Name.Location))
        {
            WarnIfMemberDeprecated(importedMember.Descriptor, expr.Name.Location,
                importedMember.DeclaringTypeName, expr.Name.Lexeme.Length);
            TrackConstantRead(importedMember.DeclaringTypeName, name);
            RecordResolvedModuleMember(expr, importedMember);
            return ResolvePropertyType(importedMember.Descriptor);
        }

        // No undefined-identifier error is added for an ambiguous imported name.
        if (ambiguous)
        {
            return TypeSymbol.Unknown;
        }

        // Global functions, built-in global functions and imported module methods are values only
        // as callees; the result is Unknown either way.
        if (_globalMethods.ContainsKey(name) || _builtInApiCatalog.ContainsGlobalFunction(name)
            || IsImportedModuleMethod(name))
        {
            if (!_callCalleeContext.Contains(expr))
            {
                ReportMethodNameUsedAsValue(expr, name, "function");
            }
            return TypeSymbol.Unknown;
        }

        if (name == "_")
        {
            Error("'_' is not a value; it is only valid on the left of '_ = expression' to discard a result.", expr.Name);
            return TypeSymbol.Unknown;
        }

        // An unresolved callee returns Unknown silently here unless it is also an AddressOf
        // target, which still gets the undefined error.
        if (_callCalleeContext.Contains(expr) && !_addressOfTargetContext.Contains(expr))
        {
            return TypeSymbol.Unknown;
        }

        // Add returns false for a node already reported, so a node checked more than once produces
        // a single undefined error.
        if (!_reportedUndefinedIdentifiers.Add(expr))
        {
            return TypeSymbol.Unknown;
        }

        Error($"Undefined identifier '{name}'.", expr.Name);
        return TypeSymbol.Unknown;
    }

    private void ReportMethodNameUsedAsValue(Expression expr, string name, string kind)
    {
        // Deduplicated per expression node, so re-checking the same node never repeats this error.
        if (!_reportedMethodAsValue.Add(expr))
        {
            return;
        }

        Error(
            $"'{name}' is a {kind} and cannot be used as a value. " +
            $"Did you mean '{name}()' or 'AddressOf {name}'?",
            expr);
    }

    public TypeSymbol VisitAssignment(AssignmentExpression expr)
    {
        if (expr.Name.Lexeme == "_")
        {
            // Discarding a value: '_ = expression' evaluates and discards it.
            return CheckValueExpression(expr.Value);
        }

        // Three self-assignment shapes are detected before resolution, all compared
        // case-insensitively: `x = x`, `x = Me.x` and `x = Self.x`.
        var isSelfAssignment = expr.Value is VariableExpression valueVar &&
                               string.Equals(expr.Name.Lexeme, valueVar.Name.Lexeme, StringComparison.OrdinalIgnoreCase);
        var isMeFieldSelfAssignment = expr.Value is GetExpression meGet &&
                                      meGet.Object is MeExpression &&
                                      string.Equals(expr.Name.Lexeme, meGet.Name.Lexeme, StringComparison.OrdinalIgnoreCase);
        var isSelfFieldSelfAssignment = expr.Value is GetExpression selfGet &&
                                        selfGet.Object is SelfExpression &&
                                        string.Equals(expr.Name.Lexeme, selfGet.Name.Lexeme, StringComparison.OrdinalIgnoreCase);

        if (!ValidateLexicalModuleVariableAccess(expr.Name))
        {
            return TypeSymbol.Unknown;
        }

        var variableType = _environment.Lookup(expr.Name.Lexeme);
        // As in VisitVariable, a local bound outside the current callable gives way to a
        // current-module member of the same name.
        PropertyLookupResult? propertyLookup = variableType is not null &&
                                               !_environment.IsNearestBindingInsideCurrentCallable(expr.Name.Lexeme)
            ? LookupImplicitCurrentModuleMember(expr.Name.Lexeme)
            : null;
        // A type-name binding is held back as a last-resort target type, used only if no member
        // lookup finds anything.
        var constantTypeFromLocal = variableType is not null && _environment.IsTypeNameBinding(expr.Name.Lexeme)
            ? variableType
            : null;
        ResolvedValueDeclaration? resolvedDeclaration = null;
        // A declaration is recorded only for a plain local, not for a preferred module member or a
        // type-name binding.
        if (variableType is not null && propertyLookup is null && constantTypeFromLocal is null)
        {
            resolvedDeclaration = _environment.LookupValueDeclaration(expr.Name.Lexeme);
            if (resolvedDeclaration is not null)
            {
                _resolvedVariables[expr] = resolvedDeclaration;
            }
        }

        if (constantTypeFromLocal is not null)
        {
            // Clearing the type sends a type-name binding through the class and module member
            // lookups first.
            variableType = null;
        }
        else if (propertyLookup is not null)
        {
            variableType = ResolvePropertyType(propertyLookup.Value.Descriptor);
        }
        string? inaccessibleMemberMessage = null;

        // Set for any current-class property found, even an inaccessible one. It selects the
        // property form of the self-assignment diagnostic below.
        bool isModuleMemberAssignment = false;
        if (variableType is null)
        {
            var currentClass = _environment.CurrentClass;
            if (currentClass is not null && !ReferenceEquals(currentClass, TypeSymbol.Unknown))
            {
                if (LookupPropertyDescriptor(currentClass, expr.Name.Lexeme) is { } potentialProperty)
                {
                    isModuleMemberAssignment = true;
                    if (CanAccessMember(potentialProperty.DeclaringTypeName, potentialProperty.Descriptor.Access))
                    {
                        WarnIfMemberDeprecated(potentialProperty.Descriptor, expr.Name.Location,
                            potentialProperty.DeclaringTypeName, expr.Name.Lexeme.Length);
                        variableType = ResolvePropertyType(potentialProperty.Descriptor);
                        RecordPropertyBinding(expr, potentialProperty);
                    }
                    else
                    {
                        inaccessibleMemberMessage = FormatInaccessibleMemberMessage(
                            expr.Name.Lexeme,
                            potentialProperty.Descriptor.Access,
                            potentialProperty.DeclaringTypeName);
                    }
                }
                else if (IsImplicitNativeProperty(currentClass, expr.Name.Lexeme))
                {
                    RecordImplicitNativeProperty(expr, expr.Name);
                    // An implicit native property target becomes an explicit Self.name set, and
                    // its result is returned directly, skipping all later checks.
                    return VisitSet(new SetExpression(CreateImplicitSelf(expr.Location), expr.Name, expr.Value, expr.Location));
                }
            }
            else if (LookupImplicitCurrentModuleMember(expr.Name.Lexeme) is { } moduleMember)
            {
                if (CanAccessMember(moduleMember.DeclaringTypeName, moduleMember.Descriptor.Access))
                {
                    WarnIfMemberDeprecated(moduleMember.Descriptor, expr.Name.Location,
                        moduleMember.DeclaringTypeName, expr.Name.Lexeme.Length);
                    variableType = ResolvePropertyType(moduleMember.Descriptor);
                    propertyLookup = moduleMember;
                }
                else
                {
                    inaccessibleMemberMessage = FormatInaccessibleMemberMessage(
                        expr.Name.Lexeme,
                        moduleMember.Descriptor.Access,
                        moduleMember.DeclaringTypeName);
                }
            }
        }

        var importedModuleMemberAmbiguous = false;
        // Imported module members are tried only when nothing matched and no inaccessible member
        // was found.
        if (variableType is null && inaccessibleMemberMessage is null &&
            TryResolveImportedModuleMember(
                expr.Name.Lexeme,
                out var importedMember,
                out importedModuleMemberAmbiguous,
                expr.Name.Location))
        {
            WarnIfMemberDeprecated(importedMember.Descriptor, expr.Name.Location,
                importedMember.DeclaringTypeName, expr.Name.Lexeme.Length);
            variableType = ResolvePropertyType(importedMember.Descriptor);
            propertyLookup = importedMember;
        }

        // Covers all three module-member routes: the outer-local preference, the current module
        // and imports.
        if (propertyLookup is not null)
        {
            RecordResolvedModuleMember(expr, propertyLookup.Value);
        }

        // The held-back type-name binding is used only when every member lookup failed without
        // hitting an access error.
        if (variableType is null && inaccessibleMemberMessage is null)
        {
            variableType = constantTypeFromLocal;
        }

        // An access error takes priority over undefined; an ambiguous import gets no further error
        // here.
        if (variableType is null)
        {
            if (inaccessibleMemberMessage is not null)
            {
                Error(inaccessibleMemberMessage, expr.Name);
            }
            else if (!importedModuleMemberAmbiguous)
            {
                Error($"Undefined identifier '{expr.Name.Lexeme}'.", expr.Name);
            }
        }

        if (isSelfAssignment)
        {
            if (isModuleMemberAssignment)
                ReportPropertySelfAssignment(expr.Name.Lexeme, expr.Location);
            else
                Warning("Variable is assigned to itself.", expr.Location, WarningCategory.SelfAssignment);
        }
        else if (isModuleMemberAssignment && (isSelfFieldSelfAssignment || (isMeFieldSelfAssignment && _environment.CurrentCallableIsInheritedEventBlock)))
        {
            // Self.x is flagged for any class property target, but Me.x only inside an inherited
            // event block.
            ReportPropertySelfAssignment(expr.Name.Lexeme, expr.Location);
        }

        // The target type becomes the expected type for dot shorthand while the value is checked.
        // The outer value is restored afterwards so it does not leak into enclosing expressions.
        var outerDotShorthandType = _environment.ExpectedDotShorthandType;
        if (variableType is not null && !ReferenceEquals(variableType, TypeSymbol.Unknown))
            _environment.ExpectedDotShorthandType = variableType;
        var valueType = CheckValueExpression(expr.Value);
        _environment.ExpectedDotShorthandType = outerDotShorthandType;

        // Checked after the value so that the value's own diagnostics are still reported; this
        // test only sees module-member lookups.
        if (propertyLookup is { Descriptor.IsReadonly: true })
        {
            Error($"Cannot assign to constant '{expr.Name.Lexeme}'.", expr.Name);
            return valueType;
        }

        // Unknown or unresolved targets skip this test, which avoids a second error on top of the
        // one already reported.
        if (variableType is not null && !ReferenceEquals(variableType, TypeSymbol.Unknown) &&
            !IsAssignableAndRecordImplicitCast(expr.Value, valueType, variableType))
        {
            TypeMismatchError(
                $"Cannot assign '{valueType}' to variable of type '{variableType}'.",
                valueType, variableType, expr.Location, expr.Value);
        }

        // Warns when the value is written as `a \ b`, because Backslash truncates before the
        // result is stored in the Double.
        if (ReferenceEquals(variableType, TypeSymbol.Double) &&
            expr.Value is BinaryExpression { Operator.Type: TokenType.Backslash })
        {
            Warning(
                "Integer division '\\' assigned to a Double variable — did you mean '/'?",
                ((BinaryExpression)expr.Value).Operator.Location,
                WarningCategory.IntegerDivisionTruncation);
        }

        // The assignment expression takes the value's type, not the target's.
        return valueType;
    }

    public TypeSymbol VisitCompoundAssignment(CompoundAssignmentExpression expr)
    {
        if (expr.Target is VariableExpression compoundTargetVar && compoundTargetVar.Name.Lexeme == "_")
        {
            Error("'_' discards a value; it cannot be used in a compound assignment.", expr.Operator);
            CheckValueExpression(expr.Value);
            return TypeSymbol.Unknown;
        }

        // Operators other than the five compound forms map to null and are reported here.
        var binaryOperator = CompoundAssignmentOperatorToBinaryOperator(expr.Operator);
        if (binaryOperator is null)
        {
            Error($"Unknown compound assignment operator '{expr.Operator.Lexeme}'.", expr.Operator);
            CheckValueExpression(expr.Value);
            return TypeSymbol.Unknown;
        }

        // A fresh outer node reads the target so the read and the write stay distinct keys in the
        // side tables; the object and index subexpressions are shared. For example, `a.b += 1`
        // becomes Set(a, b, Get(a, b) + 1).
        var entireTargetRead = CreateCompoundAssignmentRead(expr.Target);
        var binary = new BinaryExpression(entireTargetRead, binaryOperator.Value, expr.Value, expr.Location);
        // A call target must have a member-access callee, and it becomes an assigns-call carrying
        // the new value. Any other target shape yields null.
        Expression? equivalentAssignment = expr.Target switch
        {
            VariableExpression variable => new AssignmentExpression(variable.Name, binary, expr.Location),
            GetExpression get => new SetExpression(get.Object, get.Name, binary, expr.Location),
            IndexExpression index => new IndexSetExpression(index.Object, index.Indices, binary, index.Bracket, expr.Location),
            CallExpression { Callee: GetExpression } callExpr => CreateCompoundAssignsCall(callExpr, binary, expr),
            _ => null
        };

        if (equivalentAssignment is null)
        {
            return ReportInvalidCompoundAssignmentTarget(expr);
        }

        // Checking the rewritten assignment applies every resolution, access and type rule from
        // VisitAssignment, VisitSet or VisitIndexSet.
        var resultType = CheckExpression(equivalentAssignment);

        // Resolution recorded on the synthetic assignment is copied onto the original variable
        // target, which is the node later phases look up.
        if (expr.Target is VariableExpression &&
            _resolvedModuleMembers.TryGetValue(equivalentAssignment, out var resolved))
        {
            _resolvedModuleMembers[expr.Target] = resolved;
        }

        if (_implicitNativeProperties.Contains(equivalentAssignment)
            && expr.Target is VariableExpression)
        {
            _implicitNativeProperties.Add(expr.Target);
        }

        // The cast holds because CreateCompoundAssignmentRead returns a CallExpression for a call
        // target.
        if (equivalentAssignment is CallExpression callExpression)
        {
            expr.AssignsGetterCall = (CallExpression)entireTargetRead;
            expr.AssignsSetterCall = callExpression;
        }

        _resolvedCompoundAssignments[expr] = new ResolvedCompoundAssignment(entireTargetRead, binary, equivalentAssignment);
        return resultType;
    }

    private bool IsImplicitNativeProperty(TypeSymbol currentClass, string name)
        => LookupPropertyDescriptor(currentClass, name) is null
            && LookupMethodOverloads(currentClass, name) is null
            && LookupBuiltInMember(
                   currentClass,
                   name,
                   isTypeAccess: false,
                   kind: MemberDescriptorKind.Property) is { Kind: MemberDescriptorKind.Property };

    private void RecordImplicitNativeProperty(Expression expr, Token name)
    {
        // In a shared method the error is reported, but the node is still recorded as an implicit
        // native property.
        if (_environment.CurrentMethodIsShared)
        {
            Error(
                $"Cannot access instance property '{name.Lexeme}' from a shared method.",
                name);
        }

        _implicitNativeProperties.Add(expr);
    }

    private static SelfExpression CreateImplicitSelf(SourceLocation location)
        => new(
            new Token(TokenType.Self, "Self", null, location),
            location);

    private TypeSymbol ReportInvalidCompoundAssignmentTarget(CompoundAssignmentExpression expr)
    {
        // The value is still checked so that its own errors are reported alongside the invalid
        // target.
        Error("Invalid compound assignment target.", expr.Target);
        CheckValueExpression(expr.Value);
        return TypeSymbol.Unknown;
    }

    private static Expression CreateCompoundAssignmentRead(Expression target)
        => target switch
        {
            VariableExpression variable => new VariableExpression(variable.Name, variable.Location),
            GetExpression get => new GetExpression(get.Object, get.Name, get.Location),
            IndexExpression index => new IndexExpression(index.Object, index.Indices, index.Bracket, index.Location),
            CallExpression call => new CallExpression(
                call.Callee,
                call.Paren,
                new List<Expression>(call.Arguments),
                call.Location,
                call.TypeArguments),
            _ => target
        };

    private static CallExpression CreateCompoundAssignsCall(CallExpression target, Expression value, CompoundAssignmentExpression expr)
        => new(
            target.Callee,
            target.Paren,
            new List<Expression>(target.Arguments) { value },
            expr.Location,
            target.TypeArguments)
        {
            IsAssignsCall = true
        };

    private static Token? CompoundAssignmentOperatorToBinaryOperator(Token op)
    {
        // Only the five compound forms map to a binary operator; anything else returns null.
        var tokenType = op.Type switch
        {
            TokenType.PlusEqual => (TokenType?)TokenType.Plus,
            TokenType.MinusEqual => TokenType.Minus,
            TokenType.StarEqual => TokenType.Star,
            TokenType.SlashEqual => TokenType.Slash,
            TokenType.BackslashEqual => TokenType.Backslash,
            _ => null
        };

        if (tokenType is null)
        {
            return null;
        }

        // The fallback arm cannot be reached, since tokenType is always one of the five mapped
        // operators at this point.
        var lexeme = tokenType switch
        {
            TokenType.Plus => "+",
            TokenType.Minus => "-",
            TokenType.Star => "*",
            TokenType.Slash => "/",
            TokenType.Backslash => "\\",
            _ => op.Lexeme
        };

        // The new token keeps the compound operator's location, so errors from the rewritten
        // binary point at the original operator.
        return new Token(tokenType.Value, lexeme, null, op.Location);
    }
}
