/*
 * Type-checks conditional, unary, grouping, variable-read, assignment and compound-assignment
 * expressions, returning a TypeSymbol for each and writing what each name resolved to into shared
 * side tables keyed by expression node, such as _resolvedVariables, _resolvedModuleMembers and
 * _implicitNativeProperties. Reads and plain assignments resolve a name through a fixed order:
 * lexical binding, current-module member, current-class member, implicit native property, module
 * methods, type names, namespaces, imported module members, then global functions. Compound
 * assignments are rewritten into a plain assignment, set, index set or assigns call whose value is
 * a binary expression over a fresh read of the target. That rewrite is then checked through these
 * same visitors. After an error is reported, or when nothing resolves, the visitors return
 * TypeSymbol.Unknown.
 */
using System;
using System.Collections.Generic;

namespace Telsaren.Compiler;

public partial class TypeChecker
{
    public TypeSymbol VisitConditional(ConditionalExpression expr)
    {
        // The always-true/false check runs on the raw condition before its value check; the
        // condition's own type is not used further here.
        CheckConditionAlwaysTrueOrFalse(expr.Condition);
        CheckValueExpression(expr.Condition);
        var thenType = CheckValueExpression(expr.ThenBranch);
        var elseType = CheckValueExpression(expr.ElseBranch);
        // Each integral literal arm is retyped against the other arm. The order matters: the then
        // arm sees the raw else type, while the else arm sees the already adjusted then type.
        thenType = ContextualiseIntegralLiteral(expr.ThenBranch, thenType, elseType);
        elseType = ContextualiseIntegralLiteral(expr.ElseBranch, elseType, thenType);
        // A legacy Duration arm joined with a numeric arm is reported and treated
        // as its legacy numeric type.
        if (thenType == TypeSymbol.Duration && IsNumeric(elseType)
            && TryFindDurationOutputMigration(expr.ThenBranch, out var legacyThen))
        {
            // Both branches are exclusive in practice, because only one arm can be Duration while
            // the other is numeric. The migrated arm then joins as its legacy numeric type.
            ReportChangedDurationOutput(expr.ThenBranch, legacyThen);
            thenType = legacyThen.LegacyNumericType;
        }
        else if (elseType == TypeSymbol.Duration && IsNumeric(thenType)
            && TryFindDurationOutputMigration(expr.ElseBranch, out var legacyElse))
        {
            ReportChangedDurationOutput(expr.ElseBranch, legacyElse);
            elseType = legacyElse.LegacyNumericType;
        }

        // No error is reported here when the arms have no common type. The result is Unknown and
        // no implicit casts are recorded.
        var result = FindCommonType([thenType, elseType]);
        if (result == null) return TypeSymbol.Unknown;

        // The join type is the expression's type: record an implicit conversion on
        // any arm that needs one to reach it.
        RecordImplicitCastIfNeeded(expr.ThenBranch, thenType, result);
        RecordImplicitCastIfNeeded(expr.ElseBranch, elseType, result);
        return result;
    }

    public TypeSymbol VisitUnary(UnaryExpression expr)
    {
        var operandType = CheckValueExpression(expr.Operand);
        switch (expr.Operator.Type)
        {
            case TokenType.Minus:
                // UInteger32 is rejected before the numeric fallback below, which would otherwise
                // accept it and return UInteger32.
                if (operandType == TypeSymbol.UInteger32)
                {
                    Error("Cannot negate UInteger32. Convert to Integer for a negative value, or subtract from unsigned zero to wrap.", expr);
                    return TypeSymbol.Unknown;
                }
                // Currency, Decimal, Duration, Vector2 and Matrix are returned explicitly because
                // IsNumeric alone is not relied on to accept them. Negation never widens, so
                // negating an Integer stays Integer.
                if (operandType == TypeSymbol.Currency) return TypeSymbol.Currency;
                if (operandType == TypeSymbol.Decimal) return TypeSymbol.Decimal;
                if (operandType == TypeSymbol.Duration) return TypeSymbol.Duration;
                if (operandType == TypeSymbol.Vector2) return TypeSymbol.Vector2;
                if (operandType == TypeSymbol.Matrix) return TypeSymbol.Matrix;
                return IsNumeric(operandType) ? operandType : TypeSymbol.Unknown;
            case TokenType.Not:
                // Not yields Boolean whatever the operand type; only CheckValueExpression above
                // inspects the operand.
                return TypeSymbol.Boolean;
            default:
                return TypeSymbol.Unknown;
        }
    }

    /// <summary>
    /// Goes through CheckExpression rather than CheckValueExpression, so a parenthesised expression
    /// has exactly its inner expression's type.
    /// </summary>
    public TypeSymbol VisitGrouping(GroupingExpression expr) => CheckExpression(expr.Inner);

    public TypeSymbol VisitVariable(VariableExpression expr)
    {
        var name = expr.Name.Lexeme;
        // A failed lexical module-variable access check ends the lookup with Unknown; the error is
        // left to the validator.
        if (!ValidateLexicalModuleVariableAccess(expr.Name))
        {
            return TypeSymbol.Unknown;
        }

        var binding = _environment.Lookup(name);
        // A binding that names a type is skipped here so the name falls through to member and
        // type-name resolution below.
        if (binding is not null && !_environment.IsTypeNameBinding(name))
        {
            // The lexical binding wins when it is declared inside the current callable or when no
            // implicit current-module member has the same name. Otherwise a module member shadows
            // a binding from an enclosing scope, and the fallback branch below handles it.
            if (_environment.IsNearestBindingInsideCurrentCallable(name)
                || LookupImplicitCurrentModuleMember(name) is not { } fallback)
            {
                _environment.MarkRead(name);
                if (_environment.LookupValueDeclaration(name) is { } resolved)
                    _resolvedVariables[expr] = resolved;
                // Names bound as member constants are counted as constant reads and also linked to
                // their property descriptor, when one is found on the container type.
                if (_environment.TryGetMemberConstantContainer(name, out var memberConstantContainer))
                {
                    TrackConstantRead(memberConstantContainer, name);
                    if (LookupPropertyDescriptor(ResolveTypeName(memberConstantContainer, null), name) is { } constantDescriptor)
                        RecordPropertyBinding(expr, constantDescriptor);
                }
                // A top-level function name is only allowed bare as the head of a call; anywhere
                // else it is reported as a function used as a value.
                if (!_callCalleeContext.Contains(expr)
                    && _environment.GetCallableBindingKind(name) == CallableBindingKind.TopLevelFunction)
                {
                    ReportMethodNameUsedAsValue(expr, name, "function");
                }
                return binding;
            }

            WarnIfMemberDeprecated(fallback.Descriptor, expr.Name.Location, fallback.DeclaringTypeName, expr.Name.Lexeme.Length);
            TrackConstantRead(fallback.DeclaringTypeName, name);
            RecordResolvedModuleMember(expr, fallback);
            return ResolvePropertyType(fallback.Descriptor);
        }

        // With no lexical binding, members of the enclosing class are tried next, and only when a
        // class is in scope.
        var currentClass = _environment.CurrentClass;
        string? memberDiagnostic = null;
        if (currentClass is not null && currentClass != TypeSymbol.Unknown)
        {
            if (LookupPropertyDescriptor(currentClass, name) is { } propertyDescriptor)
            {
                // An inaccessible property does not end the lookup. Its message is kept while
                // methods are still tried, so an accessible overload of the same name still
                // resolves.
                if (CanAccessMember(propertyDescriptor.DeclaringTypeName, propertyDescriptor.Descriptor.Access))
                {
                    WarnIfMemberDeprecated(propertyDescriptor.Descriptor, expr.Name.Location, propertyDescriptor.DeclaringTypeName, expr.Name.Lexeme.Length);
                    TrackConstantRead(propertyDescriptor.DeclaringTypeName, name);
                    TrackFieldRead(propertyDescriptor.DeclaringTypeName, name);
                    RecordPropertyBinding(expr, propertyDescriptor);
                    RecordErasedGenericReadCheck(expr, propertyDescriptor.DeclaringTypeName, propertyDescriptor.Descriptor);
                    return ResolvePropertyType(propertyDescriptor.Descriptor);
                }
                memberDiagnostic = FormatInaccessibleMemberMessage(name, propertyDescriptor.Descriptor.Access, propertyDescriptor.DeclaringTypeName);
            }

            // Built-in methods on the class are consulted only when the class declares no
            // overloads of that name.
            var methodLookup = LookupMethodOverloads(currentClass, name) ?? LookupImplicitBuiltInMethod(currentClass, name);
            if (methodLookup is { } methodDescriptors)
            {
                var accessibleOverloads = GetAccessibleOverloads(methodDescriptors);
                if (accessibleOverloads.Count > 0)
                {
                    if (!_callCalleeContext.Contains(expr))
                        ReportMethodNameUsedAsValue(expr, name, "method");
                    // The combined return type of all accessible overloads stands in as the name's
                    // type. This also serves call heads that reach here through
                    // _callCalleeContext.
                    return CombineReturnTypes(accessibleOverloads);
                }
                // ??= keeps an earlier property message over a method one. The access level shown
                // is taken from the first overload only.
                memberDiagnostic ??= FormatInaccessibleMemberMessage(name, methodDescriptors.Overloads[0].Access, methodDescriptors.DeclaringTypeName);
            }

            // A native property is used only when no inaccessible member was found. The read is
            // re-checked as the get expression Self.name, so VisitGet does the typing.
            if (memberDiagnostic is null && IsImplicitNativeProperty(currentClass, name))
            {
                RecordImplicitNativeProperty(expr, expr.Name);
                return VisitGet(new GetExpression(CreateImplicitSelf(expr.Location), expr.Name, expr.Location));
            }
        }
        else if (LookupImplicitCurrentModuleMember(name) is { } moduleMember)
        {
            if (CanAccessMember(moduleMember.DeclaringTypeName, moduleMember.Descriptor.Access))
            {
                WarnIfMemberDeprecated(moduleMember.Descriptor, expr.Name.Location, moduleMember.DeclaringTypeName, expr.Name.Lexeme.Length);
                TrackConstantRead(moduleMember.DeclaringTypeName, name);
                RecordResolvedModuleMember(expr, moduleMember);
                return ResolvePropertyType(moduleMember.Descriptor);
            }
            memberDiagnostic = FormatInaccessibleMemberMessage(name, moduleMember.Descriptor.Access, moduleMember.DeclaringTypeName);
        }

        // A stored inaccessibility message stops the search before module methods, type names and
        // imports can resolve the name.
        if (memberDiagnostic is not null)
        {
            Error(memberDiagnostic, expr.Name);
            return TypeSymbol.Unknown;
        }

        if (LookupImplicitCurrentModuleMethodOverloads(name, expr.Name.Location, true, true) is { } currentModuleMethods)
        {
            if (!_callCalleeContext.Contains(expr)) ReportMethodNameUsedAsValue(expr, name, "method");
            return CombineReturnTypes(currentModuleMethods.Overloads);
        }

        var type = ResolveTypeName(name, expr.Name.Location);
        if (type != TypeSymbol.Unknown)
        {
            // Active generic type parameters get no entry in _resolvedTypeNames; they are still
            // returned as types.
            if (!IsActiveGenericTypeParameter(name))
                _resolvedTypeNames[expr] = type.Name;
            WarnIfTypeDeprecated(type, expr.Name.Location, name, expr.Name.Lexeme.Length);
            return type;
        }

        if (IsNamespaceName(name))
        {
            // A namespace name yields a new symbol carrying the namespace's name, so a following
            // member access has a receiver to resolve against.
            return new TypeSymbol(name, TypeSymbol.Object);
        }

        if (TryResolveImportedModuleMember(name, out var resolvedImport, out var ambiguous, expr.Name.Location))
        {
            WarnIfMemberDeprecated(resolvedImport.Descriptor, expr.Name.Location, resolvedImport.DeclaringTypeName, expr.Name.Lexeme.Length);
            TrackConstantRead(resolvedImport.DeclaringTypeName, name);
            RecordResolvedModuleMember(expr, resolvedImport);
            return ResolvePropertyType(resolvedImport.Descriptor);
        }
        // An ambiguous import returns Unknown with no undefined-identifier error added here.
        if (ambiguous)
        {
            return TypeSymbol.Unknown;
        }

        // Global, built-in and imported module functions have no value type. The bare name is
        // reported unless it is a call head, and the result is Unknown in both cases.
        if (_globalMethods.ContainsKey(name) || _builtInApiCatalog.ContainsGlobalFunction(name)
            || IsImportedModuleMethod(name))
        {
            if (!_callCalleeContext.Contains(expr)) ReportMethodNameUsedAsValue(expr, name, "function");
            return TypeSymbol.Unknown;
        }

        if (name == "_")
        {
            Error("'_' is not a value; it is only valid on the left of '_ = expression' to discard a result.", expr.Name);
            return TypeSymbol.Unknown;
        }

        // A call head that resolves to nothing is not diagnosed here. An AddressOf
        // target is not exempt: its name must resolve, so an unknown name there
        // falls through to the undefined diagnostic below.
        if (_callCalleeContext.Contains(expr) && !_addressOfTargetContext.Contains(expr))
            return TypeSymbol.Unknown;

        // An identifier reached here more than once is reported only once.
        if (!_reportedUndefinedIdentifiers.Add(expr)) return TypeSymbol.Unknown;

        // Reached only when every resolution step above has failed and this node has not already
        // been reported.
        Error($"Undefined identifier '{name}'.", expr.Name);
        return TypeSymbol.Unknown;
    }

    /// <summary>
    /// Reports a callable's name used where a value is expected, once per expression
    /// node.
    /// </summary>
    private void ReportMethodNameUsedAsValue(Expression expr, string name, string kind)
    {
        // HashSet.Add returns false for a node already present, which suppresses a second report
        // for the same expression.
        if (!_reportedMethodAsValue.Add(expr)) return;
        Error($"'{name}' is a {kind} and cannot be used as a value. " +
              $"Did you mean '{name}()' or 'AddressOf {name}'?", expr);
    }

    public TypeSymbol VisitAssignment(AssignmentExpression expr)
    {
        // A discard target binds nothing. Only the value is checked, and its type becomes the
        // expression's type.
        if (expr.Name.Lexeme == "_")
        {
            return CheckValueExpression(expr.Value);
        }

        var valueVariable = expr.Value as VariableExpression;
        // The three local predicates compare names case-insensitively. They detect x = x, Me.x
        // assigned to x, and Self.x assigned to x for the self-assignment warnings further down.
        bool AssignsSameVariable() => valueVariable != null &&
               string.Equals(expr.Name.Lexeme, valueVariable.Name.Lexeme, StringComparison.OrdinalIgnoreCase);

        var valueGet = expr.Value as GetExpression;
        bool AssignsSameInstanceProperty() => valueGet != null &&
               valueGet.Object is MeExpression &&
               string.Equals(expr.Name.Lexeme, valueGet.Name.Lexeme, StringComparison.OrdinalIgnoreCase);

        var valueGetSelf = expr.Value as GetExpression;
        bool AssignsSameInstancePropertyViaSelf() => valueGetSelf != null &&
               valueGetSelf.Object is SelfExpression &&
               string.Equals(expr.Name.Lexeme, valueGetSelf.Name.Lexeme, StringComparison.OrdinalIgnoreCase);

        if (!ValidateLexicalModuleVariableAccess(expr.Name))
        {
            return TypeSymbol.Unknown;
        }

        var result = _environment.Lookup(expr.Name.Lexeme);
        (string DeclaringTypeName, MemberDescriptor Descriptor)? moduleMemberPropertyBinding = null;
        // This mirrors VisitVariable: a lexical binding from outside the current callable yields
        // to an implicit current-module member of the same name.
        if (result is not null && !_environment.IsNearestBindingInsideCurrentCallable(expr.Name.Lexeme)
            && LookupImplicitCurrentModuleMember(expr.Name.Lexeme) is { } currentModuleProperty)
        {
            moduleMemberPropertyBinding = currentModuleProperty;
        }
        // A type-name binding is set aside rather than used as the target type. It is restored at
        // the end only if nothing else resolves the name.
        var typeNameResult = result is not null
            && _environment.IsTypeNameBinding(expr.Name.Lexeme) ? result : null;
        // Only a plain lexical variable gets a _resolvedVariables entry; module members and type
        // names are recorded elsewhere.
        if (result is not null && moduleMemberPropertyBinding is null && typeNameResult is null
            && _environment.LookupValueDeclaration(expr.Name.Lexeme) is { } lexicalVariable)
        {
            _resolvedVariables[expr] = lexicalVariable;
        }
        if (typeNameResult is not null)
        {
            result = null;
        }
        else if (moduleMemberPropertyBinding is not null)
        {
            result = ResolvePropertyType(moduleMemberPropertyBinding.Value.Descriptor);
        }
        string? assignmentDiagnostic = null;
        bool hasMemberDiagnostic = false;
        bool isCurrentClassProperty = false;

        // With no usable lexical binding, the target is tried as a current-class property, then as
        // a native property, then as a current-module member when no class is in scope.
        if (result is null)
        {
            var currentClass = _environment.CurrentClass;
            if (currentClass is not null && currentClass != TypeSymbol.Unknown)
            {
                var propertyDescriptor = LookupPropertyDescriptor(currentClass, expr.Name.Lexeme);
                if (propertyDescriptor is not null)
                {
                    // This is set even when the property is inaccessible, so self-assignment
                    // reporting still treats the name as a property.
                    isCurrentClassProperty = true;
                    if (CanAccessMember(propertyDescriptor.Value.DeclaringTypeName, propertyDescriptor.Value.Descriptor.Access))
                    {
                        WarnIfMemberDeprecated(propertyDescriptor.Value.Descriptor, expr.Name.Location, propertyDescriptor.Value.DeclaringTypeName, expr.Name.Lexeme.Length);
                        result = ResolvePropertyType(propertyDescriptor.Value.Descriptor);
                        RecordPropertyBinding(expr, propertyDescriptor.Value);
                    }
                    else assignmentDiagnostic = FormatInaccessibleMemberMessage(expr.Name.Lexeme, propertyDescriptor.Value.Descriptor.Access, propertyDescriptor.Value.DeclaringTypeName);
                }
                else if (IsImplicitNativeProperty(currentClass, expr.Name.Lexeme))
                {
                    RecordImplicitNativeProperty(expr, expr.Name);
                    // A native property assignment is re-checked as Self.name = value through
                    // VisitSet; the rest of this method is skipped.
                    return VisitSet(new SetExpression(CreateImplicitSelf(expr.Location), expr.Name, expr.Value, expr.Location));
                }
            }
            else if (LookupImplicitCurrentModuleMember(expr.Name.Lexeme) is { } moduleProperty)
            {
                if (CanAccessMember(moduleProperty.DeclaringTypeName, moduleProperty.Descriptor.Access))
                {
                    WarnIfMemberDeprecated(
                        moduleProperty.Descriptor,
                        expr.Name.Location,
                        moduleProperty.DeclaringTypeName,
                        expr.Name.Lexeme.Length);
                    result = ResolvePropertyType(moduleProperty.Descriptor);
                    moduleMemberPropertyBinding = moduleProperty;
                }
                else assignmentDiagnostic = FormatInaccessibleMemberMessage(
                    expr.Name.Lexeme,
                    moduleProperty.Descriptor.Access,
                    moduleProperty.DeclaringTypeName);
            }
        }

        bool importedAmbiguous = false;
        // Imports are tried only when nothing resolved and no inaccessibility message is pending.
        // importedAmbiguous is set here even when resolution fails.
        if (result is null && assignmentDiagnostic is null && TryResolveImportedModuleMember(expr.Name.Lexeme, out var importedMember, out importedAmbiguous, expr.Name.Location))
        {
            WarnIfMemberDeprecated(importedMember.Descriptor, expr.Name.Location, importedMember.DeclaringTypeName, expr.Name.Lexeme.Length);
            result = ResolvePropertyType(importedMember.Descriptor);
            moduleMemberPropertyBinding = importedMember;
        }

        if (moduleMemberPropertyBinding is not null)
        {
            RecordResolvedModuleMember(expr, moduleMemberPropertyBinding.Value);
        }

        bool isDiagnostic = assignmentDiagnostic is not null;
        if (!isDiagnostic && result is null)
        {
            // The set-aside type-name binding becomes the target type only as a last resort. It
            // suppresses the undefined error, and the value is then checked against that symbol.
            result = typeNameResult;
        }
        if (isDiagnostic && result is null)
        {
            // The inaccessibility message is reported only when no later step found a type. For
            // example, an inaccessible class property followed by no import match leaves result
            // null and reports the stored message.
            Error(assignmentDiagnostic!, expr.Name);
        }
        else if (result is null && !importedAmbiguous)
        {
            // An ambiguous import is not reported as undefined here.
            Error($"Undefined identifier '{expr.Name.Lexeme}'.", expr.Name);
        }

        // For x = x, a current-class property gets the property-specific report, while any other
        // name gets the generic variable warning.
        if (AssignsSameVariable())
        {
            if (isCurrentClassProperty)
                ReportPropertySelfAssignment(expr.Name.Lexeme, expr.Location);
            else
                Warning("Variable is assigned to itself.", expr.Location, WarningCategory.SelfAssignment);
        }
        else if (isCurrentClassProperty
                 && (AssignsSameInstancePropertyViaSelf()
                     || AssignsSameInstanceProperty() && _environment.CurrentCallableIsInheritedEventBlock))
        {
            ReportPropertySelfAssignment(expr.Name.Lexeme, expr.Location);
        }

        // The target type is exposed as the expected dot-shorthand type while the value is
        // checked. The previous value is restored afterwards so it does not leak into enclosing or
        // later expressions.
        var previousExpectedShorthand = _environment.ExpectedDotShorthandType;
        if (result is not null && result != TypeSymbol.Unknown) _environment.ExpectedDotShorthandType = result;
        var valueType = CheckValueExpression(expr.Value);
        _environment.ExpectedDotShorthandType = previousExpectedShorthand;

        // Readonly module members are rejected only after the value is checked, so errors inside
        // the value are still reported.
        if (moduleMemberPropertyBinding?.Descriptor.IsReadonly == true)
        {
            Error($"Cannot assign to constant '{expr.Name.Lexeme}'.", expr.Name);
            return valueType;
        }

        if (result is not null && result != TypeSymbol.Unknown)
        {
            // The conversion check also records any implicit cast the value needs. A mismatch is
            // reported, but the value's type is still returned.
            if (!IsAssignableAndRecordImplicitCast(expr.Value, valueType, result))
            {
                TypeMismatchError($"Cannot assign '{valueType}' to variable of type '{result}'.", valueType, result, expr.Location, expr.Value);
            }
        }

        // Integer division assigned to a Double variable truncates before the
        // conversion. Warn as a likely bug, not an error.
        if (result == TypeSymbol.Double
            && expr.Value is BinaryExpression { Operator.Type: TokenType.Backslash } integerDivision)
        {
            Warning("Integer division '\\' assigned to a Double variable — did you mean '/'?", integerDivision.Operator.Location, WarningCategory.IntegerDivisionTruncation);
        }

        // The assignment expression's type is the value's type, not the target's.
        return valueType;
    }

    public TypeSymbol VisitCompoundAssignment(CompoundAssignmentExpression expr)
    {
        // A discard cannot be read, so a compound assignment to _ is an error. The value is still
        // checked for its own diagnostics.
        if (expr.Target is VariableExpression { Name.Lexeme: "_" })
        {
            Error("'_' discards a value; it cannot be used in a compound assignment.", expr.Operator);
            CheckValueExpression(expr.Value);
            return TypeSymbol.Unknown;
        }

        // Only +=, -=, *=, /= and \= map to a binary operator; anything else yields null and is
        // reported here.
        var binaryOp = CompoundAssignmentOperatorToBinaryOperator(expr.Operator);
        if (binaryOp is null)
        {
            Error("Unknown compound assignment operator '" + expr.Operator.Lexeme + "'.", expr.Operator);
            CheckValueExpression(expr.Value);
            return TypeSymbol.Unknown;
        }

        // The read is a new node, so the read and the write of the target are distinct keys in the
        // side tables.
        var targetRead = CreateCompoundAssignmentRead(expr.Target);
        var binaryExpr = new BinaryExpression(targetRead, binaryOp.Value, expr.Value, expr.Location);
        // Each target shape picks its write form. For a call on a member, obj.Item(i) += 1 becomes
        // the assigns call obj.Item(i, obj.Item(i) + 1), with the new value as the last argument.
        // Any other shape maps to null.
        Expression replacement = expr.Target switch
        {
            VariableExpression variable => new AssignmentExpression(variable.Name, binaryExpr, expr.Location),
            GetExpression get => new SetExpression(get.Object, get.Name, binaryExpr, expr.Location),
            IndexExpression index => new IndexSetExpression(index.Object, index.Indices, binaryExpr, index.Bracket, expr.Location),
            CallExpression { Callee: GetExpression } call => CreateCompoundAssignsCall(call, binaryExpr, expr),
            _ => null!
        };

        if (replacement is null) return ReportInvalidCompoundAssignmentTarget(expr);

        // Checking the replacement types both the read and the write through the ordinary
        // visitors.
        var result = CheckExpression(replacement);
        // What VisitAssignment recorded on the synthetic assignment is copied onto the original
        // target node, so later stages that look up the original variable find the same module
        // member or native-property mark.
        if (expr.Target is VariableExpression targetVariable)
        {
            if (_resolvedModuleMembers.TryGetValue(replacement, out var resolvedMember))
                _resolvedModuleMembers[targetVariable] = resolvedMember;
            if (_implicitNativeProperties.Contains(replacement))
                _implicitNativeProperties.Add(targetVariable);
        }
        if (replacement is CallExpression assignsCall)
        {
            // The cast holds because the target read was built from the call target in
            // CreateCompoundAssignmentRead.
            expr.AssignsGetterCall = (CallExpression)targetRead;
            expr.AssignsSetterCall = assignsCall;
        }
        // This ties the original expression to its read, binary value and write for later stages.
        _resolvedCompoundAssignments[expr] = new ResolvedCompoundAssignment(targetRead, binaryExpr, replacement);
        return result;
    }

    private bool IsImplicitNativeProperty(TypeSymbol currentClass, string name)
    {
        // A name counts as a native property only when the class declares neither a property nor a
        // method of that name, and a non-static built-in lookup returns a property.
        return LookupPropertyDescriptor(currentClass, name) is null
            && LookupMethodOverloads(currentClass, name) is null
            && LookupBuiltInMember(currentClass, name, onlyStatic: false, MemberDescriptorKind.Property) is { Kind: MemberDescriptorKind.Property };
    }

    private void RecordImplicitNativeProperty(Expression expr, Token name)
    {
        // A shared method is reported as an error, but the node is still marked as a native
        // property access.
        if (_environment.CurrentMethodIsShared)
            Error($"Cannot access instance property '{name.Lexeme}' from a shared method.", name);
        _implicitNativeProperties.Add(expr);
    }

    private static SelfExpression CreateImplicitSelf(SourceLocation location)
        => new(new Token(TokenType.Self, "Self", null, location), location);

    private TypeSymbol ReportInvalidCompoundAssignmentTarget(CompoundAssignmentExpression expr)
    {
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
            CallExpression call => new CallExpression(call.Callee, call.Paren, new List<Expression>(call.Arguments), call.Location, call.TypeArguments),
            _ => target
        };

    private static CallExpression CreateCompoundAssignsCall(CallExpression target, Expression value, CompoundAssignmentExpression expr)
    {
        // The target's arguments are kept in order and the computed value is appended last, for
        // example (i) becoming (i, value).
        var arguments = new List<Expression>(target.Arguments) { value };
        return new CallExpression(target.Callee, target.Paren, arguments, expr.Location, target.TypeArguments)
        {
            IsAssignsCall = true
        };
    }

    private static Token? CompoundAssignmentOperatorToBinaryOperator(Token op)
    {
        // Each compound operator maps to its plain binary operator, such as StarEqual to Star.
        var binaryType = op.Type switch
        {
            TokenType.PlusEqual => TokenType.Plus,
            TokenType.MinusEqual => TokenType.Minus,
            TokenType.StarEqual => TokenType.Star,
            TokenType.SlashEqual => TokenType.Slash,
            TokenType.BackslashEqual => TokenType.Backslash,
            _ => (TokenType?)null,
        };
        if (binaryType is null) return null;

        // A plain lexeme is built for the new token so diagnostics on the binary expression show
        // "+" rather than "+=".
        var lexeme = binaryType.Value switch
        {
            TokenType.Plus => "+",
            TokenType.Minus => "-",
            TokenType.Star => "*",
            TokenType.Slash => "/",
            TokenType.Backslash => "\\",
            _ => op.Lexeme,
        };
        // The new token keeps the compound operator's location, so errors from the binary check
        // point at the original operator.
        return new Token(binaryType.Value, lexeme, null, op.Location);
    }
}
