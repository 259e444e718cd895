/*
 * Type-checks event handlers, AddressOf targets, dot-shorthand members and the block statements
 * If, While, Do, For, For Each and Select Case. Event handler declarations are compared with the
 * inherited event descriptor. AddressOf targets resolve to a method descriptor, and the visitor
 * records how each target binds: global, current module, imported module, built-in global or
 * member. Several methods snapshot `_errors.Count` before a nested check so they add no second
 * message once a nested check has reported one. The statement visitors open and restore
 * `_environment` scopes and leave the statement's control-flow result in `_statementFlow`, which
 * they build from the flows `CheckScopedStatementList` returns for each body.
 */
using System.Collections.Immutable;
using System.Reflection;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    #region Events API

    /// <summary>
    /// Checks three things in order: the parameter count, then each shared parameter position for
    /// ByRef, modifiers and type, and finally the return type. A count mismatch does not stop the
    /// per-position checks, so one handler can get several errors. `eventKind` is used only in
    /// message text.
    /// </summary>
    private void ValidateEventHandlerBlockSignature(
        EventHandlerDeclaration stmt,
        EventLookupResult inheritedEvent,
        TypeSymbol actualReturnType,
        string eventKind)
    {
        var eventDescriptor = inheritedEvent.Descriptor;
        var expectedParameters = eventDescriptor.Parameters;

        if (stmt.Parameters.Count != expectedParameters.Count)
        {
            Error($"Event handler '{stmt.Name.Lexeme}' must match {eventKind} '{inheritedEvent.DeclaringTypeName}.{eventDescriptor.Name}' with {FormatArgumentCount(expectedParameters.Count)}, but it declares {FormatArgumentCount(stmt.Parameters.Count)}.", stmt.Name.Location, "TYP000");
        }

        // Only the shorter list's length is compared. For example, a handler with 3 parameters
        // against an event with 2 compares positions 0 and 1, and the count error covers the extra
        // parameter.
        int comparableCount = Math.Min(stmt.Parameters.Count, expectedParameters.Count);
        for (int i = 0; i < comparableCount; i++)
        {
            var parameter = stmt.Parameters[i];
            var expectedParameter = expectedParameters[i];
            var actualParameterType = ResolveParameterSignatureType(parameter);

            if (parameter.IsByRef != expectedParameter.IsByRef)
            {
                Error($"Parameter '{parameter.Name.Lexeme}' in event handler '{stmt.Name.Lexeme}' must {(expectedParameter.IsByRef ? "be ByRef." : "not be ByRef.")}", parameter.Name, "TYP000");
            }

            if (parameter.IsArray != expectedParameter.IsArray ||
                parameter.IsParamArray != expectedParameter.IsParamArray ||
                parameter.IsOptional != expectedParameter.IsOptional)
            {
                Error($"Parameter '{parameter.Name.Lexeme}' in event handler '{stmt.Name.Lexeme}' must match the {eventKind} parameter modifiers.", parameter.Name, "TYP000");
            }

            // If either side resolves to Unknown, no mismatch is reported, so an unresolved type
            // does not add a second error on the same parameter.
            var expectedParameterType = EffectiveArgumentParameterType(expectedParameter);
            if (!ReferenceEquals(actualParameterType, TypeSymbol.Unknown) &&
                !ReferenceEquals(expectedParameterType, TypeSymbol.Unknown) &&
                !actualParameterType.Equals(expectedParameterType))
            {
                TypeMismatchError($"Parameter '{parameter.Name.Lexeme}' in event handler '{stmt.Name.Lexeme}' must be '{expectedParameterType}'.", actualParameterType, expectedParameterType, parameter.Name.Location);
            }
        }

        var expectedReturnType = eventDescriptor.Type;
        // For a Void event, any declared return clause is an error and the method returns early;
        // `actualReturnType` is not examined in this case.
        if (ReferenceEquals(expectedReturnType, TypeSymbol.Void))
        {
            if (stmt.ReturnType.HasValue)
            {
                Error($"Event handler '{stmt.Name.Lexeme}' cannot declare a return value because {eventKind} '{inheritedEvent.DeclaringTypeName}.{eventDescriptor.Name}' does not return a value.", stmt.ReturnType.Value, "TYP000");
            }
            return;
        }

        if (!ReferenceEquals(actualReturnType, TypeSymbol.Unknown) &&
            !actualReturnType.Equals(expectedReturnType))
        {
            // The error points at the return type clause when there is one, and at the handler
            // name otherwise.
            var returnLocation = stmt.ReturnType?.Location ?? stmt.Name.Location;
            TypeMismatchError($"Event handler '{stmt.Name.Lexeme}' must return '{expectedReturnType}'.", actualReturnType, expectedReturnType, returnLocation);
        }
    }

    /// <summary>
    /// Only exactly 1 takes the singular: 1 gives "1 argument", while 0 or 2 give "0 arguments" and
    /// "2 arguments".
    /// </summary>
    private static string FormatArgumentCount(int count)
        => count == 1 ? "1 argument" : $"{count} arguments";

    /// <summary>
    /// `int.MaxValue` as the maximum means there is no upper bound, and it is tested first. For
    /// example, (1, MaxValue) gives "at least 1 argument", (2, 2) gives "2 arguments" and (1, 3)
    /// gives "1 to 3 arguments".
    /// </summary>
    private static string FormatParameterRange(int min, int max)
    {
        if (max == int.MaxValue)
            return "at least " + FormatArgumentCount(min);

        return min == max
            ? FormatArgumentCount(min)
            : $"{min} to {max} arguments";
    }

    /// <summary>
    /// Accepts only an AddressOf whose target is a bare name or a member access; any other shape
    /// returns false. `location` starts as the whole expression and is narrowed to the name token.
    /// For a bare name inside a class, that class and its parents are searched before the global
    /// lookup. For a member access, the receiver is type-checked here, so this call can itself
    /// report errors.
    /// </summary>
    private bool TryResolveAddressOfHandlerDescriptor(Expression handler, out MemberDescriptor handlerDescriptor, out SourceLocation location)
    {
        handlerDescriptor = null;
        location = handler.Location;

        if (handler is not AddressOfExpression addressOf)
            return false;

        switch (addressOf.Method)
        {
            case VariableExpression variable:
                location = variable.Name.Location;
                if (_environment.CurrentClass != null && TryLookupMethodDescriptor(_environment.CurrentClass, variable.Name.Lexeme, out handlerDescriptor))
                {
                    return true;
                }
                return TryLookupGlobalMethodDescriptor(variable.Name.Lexeme, out handlerDescriptor, variable.Name.Location);

            case GetExpression member:
                location = member.Name.Location;
                // The receiver is checked each time this method runs, and `VisitAddressOf` reaches
                // it more than once. Whether the receiver is a bare type name decides whether
                // shared or instance methods are matched.
                var objectType = CheckExpression(member.Object);
                var usesBareTypeNameAccess = IsBareTypeNameAccess(member.Object);
                return TryLookupMethodDescriptor(objectType, member.Name.Lexeme, out handlerDescriptor, usesBareTypeNameAccess);

            default:
                return false;
        }
    }

    /// <summary>
    /// Global resolution order: declared global signatures first, then implicit current-module
    /// methods, then built-in global functions, then imported module methods. Each source yields
    /// only its first overload. Whether `location` was supplied is passed on to the module lookup.
    /// </summary>
    private bool TryLookupGlobalMethodDescriptor(string methodName, out MemberDescriptor descriptor, SourceLocation? location = null)
    {
        descriptor = null;
        // A name whose overload list is empty is treated the same as a name that is absent.
        if (!_globalMethodSignatures.TryGetValue(methodName, out var overloads) || overloads.Count == 0)
        {
            var implicitCurrentModuleMethods = LookupImplicitCurrentModuleMethodOverloads(
                methodName,
                location.GetValueOrDefault(),
                location.HasValue,
                false);
            if (implicitCurrentModuleMethods is { Overloads.Count: > 0 })
            {
                descriptor = implicitCurrentModuleMethods.Value.Overloads[0];
                return true;
            }

            var builtInFunction = _builtInApiCatalog.GetGlobalFunction(methodName);
            if (builtInFunction != null)
            {
                descriptor = builtInFunction;
                return true;
            }
            if (TryResolveImportedModuleMethod(methodName, out var importedMethodLookup, location)
                && importedMethodLookup.Overloads.Count > 0)
            {
                descriptor = importedMethodLookup.Overloads[0];
                return true;
            }

            return false;
        }

        descriptor = overloads[0];
        return true;
    }

    /// <summary>
    /// Walks from `type` up its `Parent` chain, and the nearest level with a match wins, so a
    /// derived method hides a base method of the same name. At each level, source-declared
    /// overloads come first, filtered by receiver kind when `isTypeAccess` is set. Built-in catalog
    /// methods are consulted only when `isTypeAccess` has a value, and then only those whose
    /// `IsShared` equals it (true gives shared methods only). With null, nothing is filtered and
    /// built-ins are skipped.
    /// </summary>
    private bool TryLookupMethodDescriptor(TypeSymbol type, string methodName, out MemberDescriptor descriptor, bool? isTypeAccess = null)
    {
        descriptor = null;
        for (var current = type; current != null; current = current.Parent)
        {
            if (_classMethodSignatures.TryGetValue(current.Name, out var members) &&
                members.TryGetValue(methodName, out var overloads) &&
                overloads.Count > 0)
            {
                var candidates = isTypeAccess.HasValue
                    ? FilterMembersForReceiver(overloads, isTypeAccess.Value, current.Name)
                    : overloads;

                if (candidates.Count > 0)
                {
                    descriptor = candidates[0];
                    return true;
                }
            }

            if (isTypeAccess.HasValue)
            {
                var nativeCandidates = _builtInApiCatalog.GetMemberOverloads(current.Name, methodName)
                    .Where(member => member.Kind == MemberDescriptorKind.Method && member.IsShared == isTypeAccess.Value)
                    .ToList();

                if (nativeCandidates.Count > 0)
                {
                    descriptor = nativeCandidates[0];
                    return true;
                }
            }
        }

        return false;
    }

    #endregion

    #region AddressOf API

    /// <summary>
    /// If resolution fails but already reported something, for example while checking the receiver,
    /// no generic "must be a Sub or Function" error is added, so one failure yields one message.
    /// </summary>
    private void ValidateAddressOfTarget(AddressOfExpression expr)
    {
        var errorCountBefore = _errors.Count;
        if (TryResolveAddressOfHandlerDescriptor(expr, out _, out _))
            return;

        if (_errors.Count > errorCountBefore)
            return;

        var (targetName, targetLocation) = FormatAddressOfTarget(expr.Method);
        Error($"AddressOf target '{targetName}' must be a Sub or Function.", targetLocation, "TYP000");
    }

    /// <summary>
    /// Builds the name used in the error. For example, `AddressOf Me.Handler` gives "Me.Handler",
    /// reported at the `Handler` token; any other target shape gives "expression".
    /// </summary>
    private static (string name, SourceLocation location) FormatAddressOfTarget(Expression method) => method switch
    {
        VariableExpression variable => (variable.Name.Lexeme, variable.Name.Location),
        GetExpression member => (FormatAddressOfTargetName(member.Object) + "." + member.Name.Lexeme, member.Name.Location),
        _ => ("expression", method.Location)
    };

    /// <summary>
    /// Recurses through member access, so `a.b.c` gives "a.b.c". An unsupported receiver becomes
    /// "expression", so a call result `f().x` gives "expression.x".
    /// </summary>
    private static string FormatAddressOfTargetName(Expression method) => method switch
    {
        VariableExpression variable => variable.Name.Lexeme,
        GetExpression member => FormatAddressOfTargetName(member.Object) + "." + member.Name.Lexeme,
        MeExpression => "Me",
        SelfExpression => "Self",
        SuperExpression => "Super",
        _ => "expression"
    };

    /// <summary>
    /// The target is checked while it sits in both the callee and AddressOf-target context sets. It
    /// is removed right afterwards so later expressions are not treated as AddressOf targets. The
    /// result type is Object in every case; a binding is recorded only when the target check raised
    /// no errors.
    /// </summary>
    public TypeSymbol VisitAddressOf(AddressOfExpression expr)
    {
        TrackAddressOfMethodReference(expr.Method);
        var errorCountBefore = _errors.Count;
        _callCalleeContext.Add(expr.Method);
        _addressOfTargetContext.Add(expr.Method);
        CheckExpression(expr.Method);
        _callCalleeContext.Remove(expr.Method);
        _addressOfTargetContext.Remove(expr.Method);

        // When checking the target reported errors, validation and binding are skipped entirely.
        if (_errors.Count == errorCountBefore)
        {
            ValidateAddressOfTarget(expr);
            if (TryResolveAddressOfHandlerDescriptor(expr, out var descriptor, out var location))
            {
                // Links the expression to its source declaration only when the descriptor came
                // from source code.
                if (_sourceCallableDeclarations.GetValueOrDefault(descriptor) is { } addressDeclaration)
                    _resolvedAddressDeclarations[expr] = addressDeclaration;

                // Bindings are tried in the same priority as `TryLookupGlobalMethodDescriptor`,
                // and only outside a class. The `Contains` test confirms that the resolved
                // descriptor really is a declared global before the plain name is recorded.
                if (expr.Method is VariableExpression globalTarget && _environment.CurrentClass == null &&
                    _globalMethodSignatures.TryGetValue(globalTarget.Name.Lexeme, out var globalOverloads) &&
                    globalOverloads.Contains(descriptor))
                {
                    _resolvedGlobalAddresses[expr] = descriptor.Name;
                    return TypeSymbol.Object;
                }

                if (expr.Method is VariableExpression currentModuleTarget &&
                    _environment.CurrentClass == null &&
                    LookupImplicitCurrentModuleMethodOverloads(currentModuleTarget.Name.Lexeme, currentModuleTarget.Location, reportErrors: false) is { } implicitCurrentModuleMethods)
                {
                    // The module case records a qualified name; for example, module `Utils` with
                    // method `Run` is recorded as "Utils.Run".
                    _resolvedGlobalAddresses[expr] = $"{implicitCurrentModuleMethods.DeclaringTypeName}.{descriptor.Name}";
                    return TypeSymbol.Object;
                }

                if (expr.Method is VariableExpression importedModuleTarget &&
                    _environment.CurrentClass == null &&
                    TryResolveImportedModuleMethod(importedModuleTarget.Name.Lexeme, out var importedMethodLookup, importedModuleTarget.Location))
                {
                    _resolvedGlobalAddresses[expr] = $"{importedMethodLookup.DeclaringTypeName}.{descriptor.Name}";
                    return TypeSymbol.Object;
                }

                if (expr.Method is VariableExpression builtInGlobalTarget &&
                    _environment.CurrentClass == null &&
                    _builtInApiCatalog.GetGlobalFunction(builtInGlobalTarget.Name.Lexeme) is { } builtInGlobal)
                {
                    // Built-in globals go to a separate map from source globals, keyed by the
                    // catalog's function name.
                    _resolvedNativeGlobalAddresses[expr] = builtInGlobal.Name;
                    return TypeSymbol.Object;
                }

                // Inside a class, and for any member-access target, only the method name is
                // recorded; the receiver stays in the expression itself.
                if (expr.Method is GetExpression || _environment.CurrentClass != null)
                    _resolvedMemberAddresses[expr] = descriptor.Name;
            }
        }

        return TypeSymbol.Object;
    }

    #endregion

    #region DotShorthand API

    /// <summary>
    /// The expected type must come from context, such as the Select Case test type. Enums are tried
    /// first: a matching member records the enum name and value and yields the enum type. An enum
    /// without that member is an error, and shared properties are not tried for it.
    /// </summary>
    public TypeSymbol VisitDotShorthand(DotShorthandExpression expr)
    {
        var expectedType = _environment.ExpectedDotShorthandType;

        if (!CanResolveDotShorthandForExpectedType(expectedType))
        {
            Error("Dot-shorthand syntax requires a known type from context.", expr, "TYP000");
            return TypeSymbol.Unknown;
        }

        var resolvedType = expectedType!;

        if (_enumValues.TryGetValue(resolvedType.Name, out var members))
        {
            if (members.ContainsKey(expr.MemberName.Lexeme))
            {
                expr.ResolvedEnumTypeName = resolvedType.Name;
                _resolvedEnumShorthandValues[expr] = members[expr.MemberName.Lexeme];
                return resolvedType;
            }
            Error($"'{expr.MemberName.Lexeme}' is not a member of enum '{resolvedType.Name}'.", expr.MemberName, "TYP000");
            return TypeSymbol.Unknown;
        }

        if (TryResolveDotShorthandSharedProperty(expr, resolvedType, out var propertyType))
            return propertyType;

        Error($"'.{expr.MemberName.Lexeme}' is not a compatible shared property of expected type '{resolvedType.Name}'.", expr.MemberName, "TYP000");
        return TypeSymbol.Unknown;
    }

    /// <summary>
    /// Rejects a missing expected type, the Unknown, Object, Void and Nothing types, and type
    /// parameters.
    /// </summary>
    private static bool CanResolveDotShorthandForExpectedType(TypeSymbol? type)
        => type != null
            && !ReferenceEquals(type, TypeSymbol.Unknown)
            && !ReferenceEquals(type, TypeSymbol.Object)
            && !ReferenceEquals(type, TypeSymbol.Void)
            && !ReferenceEquals(type, TypeSymbol.Nothing)
            && !type.IsTypeParameter;

    /// <summary>
    /// Returns true whenever a property was found, even if it then fails a check, so the caller's
    /// generic error appears only when no property exists. A source-declared shared property is
    /// tried before a built-in one. On any error `propertyType` stays or becomes Unknown.
    /// </summary>
    private bool TryResolveDotShorthandSharedProperty(
        DotShorthandExpression expr,
        TypeSymbol expectedType,
        out TypeSymbol propertyType)
    {
        propertyType = TypeSymbol.Unknown;

        if (LookupPropertyDescriptorForReceiver(expectedType, expr.MemberName.Lexeme, isTypeAccess: true) is { } propertyLookup)
        {
            if (!CanAccessMember(propertyLookup.DeclaringTypeName, propertyLookup.Descriptor.Access))
            {
                Error(FormatInaccessibleMemberMessage(expr.MemberName.Lexeme, propertyLookup.Descriptor.Access, propertyLookup.DeclaringTypeName), expr.MemberName, "TYP000");
                // Returns true with `propertyType` still Unknown, so the caller reports nothing
                // further.
                return true;
            }

            propertyType = ResolvePropertyType(propertyLookup.Descriptor);
            // The property must fit the expected type; for example, `.Default` on a type `Color`
            // is rejected if that shared property returns Integer.
            if (!ReferenceEquals(propertyType, TypeSymbol.Unknown) && !IsAssignable(propertyType, expectedType))
            {
                Error($"Shared property '{expectedType.Name}.{expr.MemberName.Lexeme}' returns '{propertyType}', which is not assignable to expected type '{expectedType}'.", expr.MemberName, "TYP000");
                propertyType = TypeSymbol.Unknown;
                return true;
            }

            if (propertyLookup.Descriptor.IsComputed && propertyLookup.Descriptor.IsGetterEmpty)
            {
                Warning(
                    $"Computed property '{expr.MemberName.Lexeme}' has an empty getter, so reading it returns only the default value.",
                    expr.MemberName.Location,
                    WarningCategory.EmptyComputedPropertyAccessor,
                    expr.MemberName.Lexeme.Length);
            }
            // Only a property that passed the access and type checks gets the deprecation and
            // constant-read tracking and a binding.
            WarnIfMemberDeprecated(propertyLookup.Descriptor, expr.MemberName.Location, propertyLookup.DeclaringTypeName, expr.MemberName.Lexeme.Length);
            TrackConstantRead(propertyLookup.DeclaringTypeName, expr.MemberName.Lexeme);

            expr.ResolvedSharedPropertyTypeName = propertyLookup.DeclaringTypeName;
            _resolvedPropertyBindings[expr] = PropertyAccess(propertyLookup);
            return true;
        }

        if (LookupBuiltInMember(expectedType, expr.MemberName.Lexeme, isTypeAccess: true, kind: MemberDescriptorKind.Property) is not { Kind: MemberDescriptorKind.Property } nativeProperty)
            return false;

        // `SubstituteContainerType` may return null, and then the catalog's declared type is used
        // unchanged.
        propertyType = SubstituteContainerType(expectedType, nativeProperty.Type, expr.MemberName.Lexeme) ?? nativeProperty.Type;
        if (!ReferenceEquals(propertyType, TypeSymbol.Unknown) && !IsAssignable(propertyType, expectedType))
        {
            Error($"Shared property '{expectedType.Name}.{expr.MemberName.Lexeme}' returns '{propertyType}', which is not assignable to expected type '{expectedType}'.", expr.MemberName, "TYP000");
            propertyType = TypeSymbol.Unknown;
            return true;
        }

        WarnIfMemberDeprecated(nativeProperty, expr.MemberName.Location, expectedType.Name, expr.MemberName.Lexeme.Length);
        expr.ResolvedSharedPropertyTypeName = expectedType.Name;
        // A built-in binding is marked shared and built-in, and it carries the catalog's constant
        // value.
        _resolvedPropertyBindings[expr] = new ResolvedPropertyAccessInfo(
            expectedType.Name,
            nativeProperty.Name,
            IsShared: true,
            IsBuiltIn: true,
            IsComputed: nativeProperty.IsComputed) {
            ConstantValue = nativeProperty.ConstantValue
        };
        return true;
    }

    #endregion

    #region Statements API

    /// <summary>
    /// Each branch body goes through `CheckScopedStatementList`, and the flows of all branches are
    /// OR-ed together. Every condition is first checked for being constantly true or false and then
    /// type-checked.
    /// </summary>
    public TypeSymbol VisitIf(IfStatement stmt)
    {
        CheckConditionAlwaysTrueOrFalse(stmt.Condition);
        CheckExpression(stmt.Condition);
        // Only the Then body is checked for being empty; ElseIf and Else bodies are not.
        CheckEmptyBlock(stmt.ThenBranch, stmt.Location, "If");
        var flow = CheckScopedStatementList(stmt.ThenBranch);

        foreach (var (condition, elseIfBody) in stmt.ElseIfBranches)
        {
            CheckConditionAlwaysTrueOrFalse(condition);
            CheckExpression(condition);
            flow |= CheckScopedStatementList(elseIfBody);
        }

        if (stmt.ElseBranch != null)
        {
            flow |= CheckScopedStatementList(stmt.ElseBranch);
        }

        // Control is always treated as able to flow past the If, in addition
        // to whatever escapes come from its branches.
        _statementFlow = flow | StatementFlow.FallThrough;
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Only the FunctionExit bit of the body's flow is kept; every other bit from the body is
    /// masked off.
    /// </summary>
    public TypeSymbol VisitWhile(WhileStatement stmt)
    {
        CheckConditionAlwaysTrueOrFalse(stmt.Condition);
        CheckExpression(stmt.Condition);
        CheckEmptyBlock(stmt.Body, stmt.Location, "While");
        var bodyFlow = CheckScopedStatementList(stmt.Body);
        // A While condition can be false on entry, so the loop may run zero
        // times and control can always fall past it.
        _statementFlow = StatementFlow.FallThrough | (bodyFlow & StatementFlow.FunctionExit);
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitDoLoop(DoLoopStatement stmt)
    {
        // A Do loop without a condition skips both condition checks.
        if (stmt.Condition != null)
        {
            CheckConditionAlwaysTrueOrFalse(stmt.Condition);
            CheckExpression(stmt.Condition);
        }
        CheckEmptyBlock(stmt.Body, stmt.Location, "Do");
        var bodyFlow = CheckScopedStatementList(stmt.Body);

        // `Do ... Loop Until` and `Do ... Loop While` always evaluate the body
        // at least once, so a Sub-level `Exit Sub` inside the body guarantees
        // the body-level path leaves the function. `Do While ... Loop` and
        // `Do Until ... Loop` may run zero times, so control can fall past.
        var bodyRunsOnce = stmt.Kind != DoLoopKind.PreWhile && stmt.Kind != DoLoopKind.PreUntil;
        // For example, in `Do ... Loop Until x`, a body whose flow is exactly FunctionExit makes
        // the loop FunctionExit. A body flow of FunctionExit plus FallThrough gives FallThrough
        // plus FunctionExit, because the comparison is an exact equality.
        _statementFlow = bodyRunsOnce && bodyFlow == StatementFlow.FunctionExit
            ? StatementFlow.FunctionExit
            : StatementFlow.FallThrough | (bodyFlow & StatementFlow.FunctionExit);

        return TypeSymbol.Void;
    }

    /// <summary>
    /// A new scope is opened first and restored at the end, so the loop variable never leaks past
    /// the loop. The start, end and step are checked before the variable is defined, so a name in
    /// them resolves to any outer binding.
    /// </summary>
    public TypeSymbol VisitFor(ForStatement stmt)
    {
        var outerEnv = _environment;
        _environment = _environment.BeginScope();

        var startType = CheckExpression(stmt.Start);
        var endType = CheckExpression(stmt.End);
        var stepType = stmt.Step != null ? CheckExpression(stmt.Step) : null;

        // The variable's type is the declared type if there is one, otherwise the start value's
        // type, otherwise Integer. For example, `For i = 1.5 To 10` takes the type of 1.5, and an
        // Unknown start gives Integer.
        var varType = stmt.TypeName.HasValue
            ? ResolveDeclaredType(stmt.TypeName.Value)
            : !ReferenceEquals(startType, TypeSymbol.Unknown)
                ? startType
                : TypeSymbol.Integer;

        // The type is recorded even when it then fails the numeric check.
        _forLoopVariableTypes[stmt] = varType;

        if (!ReferenceEquals(varType, TypeSymbol.Unknown) && !IsNumeric(varType))
        {
            // A non-numeric variable gives this one error, and the start, end and step inputs are
            // then not checked.
            Error($"For loop variable '{stmt.Variable.Lexeme}' must be numeric, not '{varType}'.",
                stmt.TypeName ?? stmt.Variable, "TYP000");
        }
        else
        {
            CheckForLoopInput(stmt.Start, startType, varType, "start value");
            CheckForLoopInput(stmt.End, endType, varType, "end value");
            if (stmt.Step != null && stepType != null)
                CheckForLoopInput(stmt.Step, stepType, varType, "Step value");
        }

        WarnIfShadowingMember(stmt.Variable, "Variable");
        _environment.DefineWithLocation(stmt.Variable.Lexeme, varType, stmt.Variable.Location, stmt.Variable.Lexeme.Length);
        _environment.RecordValueDeclaration(stmt.Variable.Lexeme, new ResolvedValueDeclaration(stmt));
        _declaredValueTypes[stmt] = varType;
        CheckEmptyBlock(stmt.Body, stmt.Location, "For");
        var bodyFlow = CheckScopedStatementList(stmt.Body);

        // The For range can be empty, so control can always fall past the
        // loop regardless of what escapes come from the body.
        _statementFlow = StatementFlow.FallThrough | (bodyFlow & StatementFlow.FunctionExit);

        _environment = outerEnv;
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Nothing is checked when the loop variable's type is Unknown. A successful assignability
    /// check also records any implicit cast on the expression.
    /// </summary>
    private void CheckForLoopInput(Expression expression, TypeSymbol sourceType, TypeSymbol variableType, string role)
    {
        if (ReferenceEquals(variableType, TypeSymbol.Unknown))
            return;

        if (IsAssignableAndRecordImplicitCast(expression, sourceType, variableType))
            return;

        TypeMismatchError(
            $"For loop {role} of type '{sourceType}' cannot be assigned to loop variable of type '{variableType}'.",
            sourceType,
            variableType,
            expression.Location,
            expression);
    }

    /// <summary>
    /// Array variables skip both the Iterable and the Iterator checks. For other collections, the
    /// element type comes from the iterator's `Current` property when there is one. The variable is
    /// then declared in a new scope that is restored after the body.
    /// </summary>
    public TypeSymbol VisitForEach(ForEachStatement stmt)
    {
        var collectionType = CheckExpression(stmt.Collection);

        // This holds only when the collection is a bare variable name known to be an array; an
        // array reached through any other expression still goes through `IsIterable`.
        var isSwitchableArray = stmt.Collection is VariableExpression arrayName
            && _environment.IsArrayVariable(arrayName.Name.Lexeme);

        // Enforce the Iterable contract unless the collection is an array
        // variable.
        if (!isSwitchableArray && !IsIterable(collectionType))
        {
            Error(
                $"Type '{collectionType.Name}' is not iterable. Add 'Implements Iterable' to the class declaration.",
                stmt,
                "TYP000");
        }

        // Also enforce the Iterator contract for the type returned by
        // `GetIterator()`.
        if (!isSwitchableArray && !ReferenceEquals(collectionType, TypeSymbol.Unknown))
        {
            var iteratorType = LookupMethodType(collectionType, "GetIterator");
            if (iteratorType != null)
            {
                if (!IsIterator(iteratorType))
                {
                    Error(
                        $"Type '{iteratorType.Name}' returned by GetIterator() does not implement Iterator. Add 'Implements Iterator' to the class declaration.",
                        stmt,
                        "TYP000");
                }
            }
        }

        TypeSymbol? iteratorElementType = null;
        // `Current` is not looked up for array-typed or dictionary types, so those fall through to
        // their own element types in `GetForEachElementType`.
        if (!isSwitchableArray && !ReferenceEquals(collectionType, TypeSymbol.Unknown) &&
            collectionType.ArrayElementType == null &&
            !collectionType.IsDictionary)
        {
            var iteratorType = LookupMethodType(collectionType, "GetIterator");
            if (iteratorType != null)
            {
                iteratorElementType = LookupPropertyType(iteratorType, "Current");
            }
        }

        var outerEnv = _environment;
        _environment = _environment.BeginScope();

        TypeSymbol varType;
        if (stmt.TypeName.HasValue)
        {
            varType = ResolveDeclaredType(stmt.TypeName.Value);
            // A declared type is checked only when neither it nor the collection type is Unknown.
            if (!ReferenceEquals(collectionType, TypeSymbol.Unknown) && !ReferenceEquals(varType, TypeSymbol.Unknown))
            {
                var elementType = GetForEachElementType(collectionType, iteratorElementType);
                if (!IsAssignable(elementType, varType))
                {
                    Error($"For Each variable type '{varType}' does not match collection element type '{elementType}'.",
                        stmt, "TYP000");
                }
                else if (varType.Equals(TypeSymbol.KeyValuePair)
                    && elementType.KeyValuePairKeyType != null
                    && elementType.KeyValuePairValueType != null)
                {
                    varType = elementType;
                }
            }
        }
        else
        {
            varType = GetForEachElementType(collectionType, iteratorElementType);
        }

        WarnIfShadowingMember(stmt.Variable, "Variable");
        _environment.DefineWithLocation(stmt.Variable.Lexeme, varType, stmt.Variable.Location, stmt.Variable.Lexeme.Length);
        _environment.RecordValueDeclaration(stmt.Variable.Lexeme, new ResolvedValueDeclaration(stmt));
        _declaredValueTypes[stmt] = varType;
        CheckEmptyBlock(stmt.Body, stmt.Location, "For Each");
        var bodyFlow = CheckScopedStatementList(stmt.Body);

        // The collection can be empty, so control can always fall past the
        // loop regardless of what escapes come from the body.
        _statementFlow = StatementFlow.FallThrough | (bodyFlow & StatementFlow.FunctionExit);

        _environment = outerEnv;
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Tried in priority order: the iterator's `Current` type, the single type argument of an
    /// Iterable, the array element type, the hash-set element type, then the dictionary pair. An
    /// unparameterized array or hash set, or Unknown, gives Unknown. Any other type is returned as
    /// its own element type.
    /// </summary>
    private static TypeSymbol GetForEachElementType(TypeSymbol collectionType, TypeSymbol? iteratorElementType)
    {
        if (iteratorElementType != null)
            return iteratorElementType;

        if (collectionType.Name.Equals(TypeSymbol.Iterable.Name, StringComparison.OrdinalIgnoreCase)
            && collectionType.TypeArguments is { Count: 1 } iterableTypeArguments)
        {
            return iterableTypeArguments[0];
        }

        if (collectionType.ArrayElementType != null)
            return collectionType.ArrayElementType;

        if (collectionType.HashSetElementType != null)
            return collectionType.HashSetElementType;

        if (GetDictionaryForEachElementType(collectionType) is { } dictionaryElementType)
            return dictionaryElementType;

        if (collectionType.IsArray && !collectionType.IsParameterized ||
            collectionType.IsHashSet && !collectionType.IsParameterized ||
            ReferenceEquals(collectionType, TypeSymbol.Unknown))
            return TypeSymbol.Unknown;

        return collectionType;
    }

    /// <summary>
    /// A dictionary with both key and value types gives a parameterized KeyValuePair; otherwise it
    /// gives the bare KeyValuePair.
    /// </summary>
    private static TypeSymbol? GetDictionaryForEachElementType(TypeSymbol collectionType)
    {
        if (!collectionType.IsDictionary)
            return null;

        return collectionType.DictionaryKeyType != null && collectionType.DictionaryValueType != null
            ? TypeSymbol.KeyValuePairOf(collectionType.DictionaryKeyType, collectionType.DictionaryValueType)
            : TypeSymbol.KeyValuePair;
    }

    /// <summary>
    /// When the test expression is TypeInfo, cases may name types instead of values. Each case
    /// expression is checked with the test type as the dot-shorthand context, so an enum test lets
    /// `Case .Red` resolve; the previous context is restored after every expression.
    /// </summary>
    public TypeSymbol VisitSelectCase(SelectCaseStatement stmt)
    {
        var testType = CheckValueExpression(stmt.TestExpression);
        var isDynamicTypeSelect = ReferenceEquals(testType, TypeSymbol.TypeInfo);
        // The flow starts as FallThrough because no case might match, and it keeps that bit after
        // every branch flow is OR-ed in.
        var branchFlow = StatementFlow.FallThrough;

        foreach (var (caseExpressions, body, caseLocation) in stmt.Cases)
        {
            CheckEmptyBlock(body, caseLocation, "Case", "Case".Length);
            foreach (var caseExpr in caseExpressions)
            {
                var previousExpectedDotShorthandType = _environment.ExpectedDotShorthandType;
                _environment.ExpectedDotShorthandType = testType;
                if (caseExpr is CaseIsExpression caseIs)
                {
                    // Only a bare identifier operand is resolved as a type here; other operand
                    // shapes of `Is A` are left unchecked.
                    if (caseIs.Operator.Type == TokenType.IsA)
                    {
                        // `Is A` in Select Case is a type-pattern test, not a value
                        // expression — the bare identifier names a type symbol.
                        if (caseIs.Operand is VariableExpression typeVar)
                        {
                            var typeRef = ResolveDeclaredType(typeVar.Name);
                            if (!ReferenceEquals(typeRef, TypeSymbol.Unknown))
                                _resolvedTypeNames[typeVar] = typeRef.Name;
                        }
                    }
                    else
                    {
                        var caseType = CheckValueExpression(caseIs.Operand);
                        ValidateComparisonOperator(caseIs.Operator, testType, caseType);
                    }
                }
                else if (caseExpr is CaseRangeExpression range)
                {
                    var lowType = CheckValueExpression(range.LowerBound);
                    // A range such as `Case 1 To 5` is validated as the test value compared `>=` 1
                    // and `<=` 5.
                    ValidateComparisonOperator(TokenType.GreaterEqual, ">=", range.LowerBound.Location, testType, lowType);
                    var highType = CheckValueExpression(range.UpperBound);
                    ValidateComparisonOperator(TokenType.LessEqual, "<=", range.UpperBound.Location, testType, highType);
                }
                else if (isDynamicTypeSelect && TryResolveTypeAccessExpression(caseExpr, out _))
                {
                    // `Case model.Unit` (or `Case SpecificType`) names a class
                    // to test against the dynamic object's runtime kind, so the
                    // operand is checked as a type access rather than a value.
                    CheckExpression(caseExpr);
                }
                else
                {
                    // A plain case value is validated as an equality comparison with the test
                    // value.
                    var caseValueType = CheckValueExpression(caseExpr);
                    ValidateComparisonOperator(TokenType.Equal, "=", caseExpr.Location, testType, caseValueType);
                }
                _environment.ExpectedDotShorthandType = previousExpectedDotShorthandType;
            }
            branchFlow |= CheckScopedStatementList(body);
        }

        if (stmt.ElseBranch != null)
        {
            // When the Else has no location of its own, the emptiness warning points at the Select
            // statement.
            CheckEmptyBlock(stmt.ElseBranch, stmt.ElseLocation ?? stmt.Location, "Else", "Else".Length);
            branchFlow |= CheckScopedStatementList(stmt.ElseBranch);
        }

        _statementFlow = branchFlow;

        return TypeSymbol.Void;
    }

    #endregion
}
