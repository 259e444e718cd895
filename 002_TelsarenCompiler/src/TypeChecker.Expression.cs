/*
 * Type-checks call expressions and infers their result types. VisitCall checks the callee, then
 * handles in turn renamed duration calls, calls on values that cannot be called, type names used
 * as constructors, overload resolution and argument checking, and finally picks a return type.
 * When overload resolution yields nothing usable, ResolveCallReturnType tries receiver methods,
 * casts, global, class, module, built-in and imported functions in that order. Single-argument
 * calls on a type name go through TryResolveCastReturnType, which checks numeric, user-defined and
 * enum conversions. Results are stored in dictionaries keyed by the call expression, such as
 * _resolvedCalls, _resolvedCasts and _resolvedClassConstructions.
 */
namespace Telsaren.Compiler;
public partial class TypeChecker
{
    /// <summary>
    /// Returns the call's result type and records how the call resolved. The early returns are
    /// ordered: a reported renamed duration call, a non-callable value, a type-name construction,
    /// an invalid explicit type argument, a super constructor, then specialized, exact or combined
    /// return types.
    /// </summary>
    public TypeSymbol VisitCall(CallExpression expr)
    {
        // Inside any method body, track "obj.Method()" as a local call so
        // the statement analyzer does not demand methodCalls{} when the
        // method body legitimately invokes its own methods.
        if (_environment.CurrentClass is { } currentCallClass &&
            !ReferenceEquals(currentCallClass, TypeSymbol.Unknown))
        {
            // Only calls through a Me or Self receiver, or through a bare name, are tracked. Calls
            // on any other receiver object are not recorded here.
            if (expr.Callee is GetExpression gex &&
                (gex.Object is MeExpression || gex.Object is SelfExpression))
                TrackMethodCall(currentCallClass.Name, gex.Name.Lexeme);
            else if (expr.Callee is VariableExpression vex)
                TrackMethodCall(currentCallClass.Name, vex.Name.Lexeme);
        }

        // Mark the callee as being in call context so we don't report errors
        // for methods (which will be resolved via overload resolution)
        _callCalleeContext.Add(expr.Callee);
        // The callee is in _callCalleeContext only while it is being checked. Removing it right
        // away keeps that context from reaching the arguments, which are checked later.
        var calleeType = CheckExpression(expr.Callee);
        _callCalleeContext.Remove(expr.Callee);

        if (expr.TypeArguments is { Count: > 0 })
        {
            // Explicit type arguments are stored only when every one of them resolves. If a single
            // name resolves to Unknown, nothing is recorded for this call.
            var explicitArguments = expr.TypeArguments
                .Select(token => ResolveTypeName(token.Lexeme))
                .ToArray();
            if (explicitArguments.All(type => type != TypeSymbol.Unknown))
                _resolvedExplicitCallTypeArguments[expr] = explicitArguments;
        }

        if (TryReportRenamedDurationCall(expr, out var renamedDurationReturnType))
        {
            // When the renamed-duration diagnostic fires, the arguments are still checked so their
            // own errors are reported, but overload resolution is skipped entirely.
            foreach (var argument in expr.Arguments)
                CheckValueExpression(argument);

            return renamedDurationReturnType;
        }

        // Later shape tests look through grouping wrappers, so a wrapped name is treated like the
        // bare name.
        var calleeExpression = UnwrapGrouping(expr.Callee);

        // A bare value callable is accepted structurally as Function with a
        // return type of Void. Report the failure precisely instead of
        // surfacing a cascade of argument/return diagnostics.
        if (calleeExpression is VariableExpression calleeVariable &&
            calleeType != TypeSymbol.Unknown &&
            calleeType != TypeSymbol.Void &&
            IsBareValueCallTarget(calleeVariable.Name.Lexeme))
        {
            // Calling an array or dictionary variable is reported as an error. The result is still
            // the element type or the value type, so the surrounding expression keeps a usable
            // type. Unknown is used only if both are missing.
            if (calleeType.IsArray || calleeType.IsDictionary)
            {
                var name = calleeVariable.Name.Lexeme;
                Error(
                    $"Cannot call '{name}' — did you mean '{name}[...]'?",
                    expr,
                    "TYP000");
                return calleeType.ArrayElementType ??
                       calleeType.DictionaryValueType ??
                       TypeSymbol.Unknown;
            }

            // The call is rejected only for a real binding that is not a type name and whose type
            // is neither Object nor a type parameter. Those two types are passed on to overload
            // resolution.
            if (_environment.Lookup(calleeVariable.Name.Lexeme) is not null &&
                !_environment.IsTypeNameBinding(calleeVariable.Name.Lexeme) &&
                calleeType != TypeSymbol.Object &&
                !calleeType.IsTypeParameter)
            {
                Error(
                    $"Cannot call '{calleeVariable.Name.Lexeme}' because its type '{calleeType.Name}' is not callable.",
                    calleeVariable.Name,
                    "TYP000");
                foreach (var argument in expr.Arguments)
                    CheckValueExpression(argument);
                return TypeSymbol.Unknown;
            }
        }

        var callResolution = ResolveOverloadsForCall(expr);

        var unwrappedClassCalleeType = calleeExpression;
        // A callee that names a type, called with no resolved overload, becomes a construction.
        // Exactly one argument is excluded because that shape is resolved as a cast in
        // ResolveCallReturnType.
        if (!callResolution.HasValue &&
            expr.Arguments.Count != 1 &&
            (_resolvedTypeNames.ContainsKey(unwrappedClassCalleeType) || calleeType.IsTypeParameter) &&
            TryResolveTypeAccessExpression(unwrappedClassCalleeType, out var constructedType))
        {
            Token? calleeNameToken = unwrappedClassCalleeType switch
            {
                VariableExpression variable => variable.Name,
                GetExpression get => get.Name,
                _ => null
            };
            if (calleeNameToken is { } nameToken)
            {
                // The synthesized NewExpression is cached per call, so checking the same call
                // again reuses the same node instead of building a new one.
                if (!_resolvedClassConstructions.TryGetValue(expr, out var constructionExpression))
                {
                    constructionExpression = new NewExpression(nameToken, constructedType.Name, expr.Arguments, expr.Location, expr.TypeArguments)
                    {
                        Span = expr.Span,
                    };
                    _resolvedClassConstructions[expr] = constructionExpression;
                }
                return CheckExpression(constructionExpression);
            }
        }

        if (callResolution.HasValue &&
            callResolution.Value.Source == CallResolutionSource.BuiltInGlobalFunction &&
            callResolution.Value.Overloads.Count > 0)
        {
            // Only the first overload's name is stored, even when the built-in global has several
            // overloads.
            _resolvedRuntimeNativeGlobals[expr] = callResolution.Value.Overloads[0].Name;
        }

        // For method-group overloading (has IL-declared overloads), try to
        // find a named member descriptor whose parameter count matches the
        // actual argument count. This preserves named parameter availability
        // so the emitter can map named arguments correctly.
        IReadOnlyList<ParameterDescriptor>? exactMethodParameters = null;
        if (callResolution is { } resolution)
        {
            // The parameter list chosen by argument count supplies each argument's expected type
            // below. It stays null when there is no resolution or no matching list.
            exactMethodParameters = FindContextualArgumentParameters(resolution.Overloads, resolution.SkipFirstParam, expr.Arguments.Count);
        }

        // Check argument types and infer generic type arguments from parameters.
        var argumentTypes = new List<TypeSymbol>();
        for (var i = 0; i < expr.Arguments.Count; i++)
        {
            // The expected dot-shorthand type is saved and then restored after each argument. This
            // way one argument's expectation never leaks into the next argument or into the
            // enclosing expression.
            var previousDotShorthandExpectation = _environment.ExpectedDotShorthandType;
            if (exactMethodParameters is not null &&
                i < exactMethodParameters.Count &&
                exactMethodParameters[i] is { Type: var expectedParameterType } &&
                expectedParameterType != TypeSymbol.Unknown)
            {
                _environment.ExpectedDotShorthandType = expectedParameterType;
            }

            // The first argument of TypeOf is checked with CheckExpression instead of
            // CheckValueExpression, so a class name is accepted there.
            argumentTypes.Add(IsTypeOfClassLiteralArgument(expr, i)
                ? CheckExpression(expr.Arguments[i])
                : CheckValueExpression(expr.Arguments[i]));
            _environment.ExpectedDotShorthandType = previousDotShorthandExpectation;
        }

        if (callResolution is { } resolvedCall)
        {
            // This name is used in diagnostics and in recorded call info. It is null for callee
            // shapes other than a variable, a member get or a super method.
            var resolvedFunctionName = expr.Callee switch
            {
                VariableExpression variable => variable.Name.Lexeme,
                GetExpression get => get.Name.Lexeme,
                SuperExpression super => super.Method.Lexeme,
                _ => null
            };

            // The warning location is null for an implicit self call whose name is also a built-in
            // global function with zero overloads. In every other case the call's own location is
            // used.
            var warningLocation = resolvedCall.IsImplicitSelfCall &&
                                  resolvedFunctionName is not null &&
                                  _builtInApiCatalog.ContainsGlobalFunction(resolvedFunctionName) &&
                                  _builtInApiCatalog.GetGlobalFunctionOverloads(resolvedFunctionName).Count == 0
                ? (SourceLocation?)null
                : expr.Location;

            var specializedOverloads = TrySpecializeExplicitGenericCall(expr, resolvedCall, out var hasInvalidExplicitTypeArguments);
            // Inference runs only when explicit specialization returned null. Invalid explicit
            // type arguments end the check with Unknown, and argument validation is not run.
            specializedOverloads ??= TryInferGenericCall(expr, resolvedCall, argumentTypes);
            if (hasInvalidExplicitTypeArguments)
            {
                return TypeSymbol.Unknown;
            }

            // Arguments are validated against the specialized overloads when there are any, and
            // otherwise against the resolved set.
            var overloadsForValidation = specializedOverloads?.Overloads ?? resolvedCall.Overloads;
            var receiverType = TryGetBuiltInReceiverType(expr, resolvedCall);

            CheckArgumentTypes(
                argumentTypes,
                expr.Arguments,
                overloadsForValidation,
                resolvedCall.SkipFirstParam,
                resolvedFunctionName,
                warningLocation,
                receiverType,
                receiverType?.Name ?? resolvedCall.DeclaringTypeName,
                DurationMigrationMemberKind.Method);
            WarnIfResolvedCallDeprecated(expr, resolvedCall, argumentTypes, overloadsForValidation, receiverType, resolvedFunctionName);

            if (!expr.IsAssignsCall)
            {
                // A plain call to a method whose last parameter is Assigns is an error only when
                // it passes every parameter. For example, parameters (index, value As Assigns)
                // with two arguments trigger the error. The break reports it once, even if several
                // overloads match.
                foreach (var member in resolvedCall.Overloads)
                {
                    var parameters = resolvedCall.SkipFirstParam && member.Parameters.Count > 0
                        ? member.Parameters.Skip(1).ToList()
                        : member.Parameters;
                    if (parameters.Count > 0 && parameters[^1].IsAssigns && argumentTypes.Count == parameters.Count)
                    {
                        Error(
                            $"Cannot call '{resolvedFunctionName}' directly — the last parameter uses Assigns. " +
                            $"Use assignment syntax instead: obj.{resolvedFunctionName}(...) = value",
                            expr, "TYP000");
                        break;
                    }
                }
            }

            TryRecordResolvedCallInfo(expr, resolvedCall, argumentTypes, overloadsForValidation, specializedOverloads, receiverType, resolvedFunctionName);

            // A built-in super method that turns out to be a runtime super constructor returns the
            // parent class type.
            if (resolvedCall.Source == CallResolutionSource.BuiltInSuperMethod &&
                TryRecordRuntimeSuperConstructor(expr, out var superConstructorReturnType))
            {
                return superConstructorReturnType;
            }

            if (specializedOverloads is { } resolvedSpecializedOverloads &&
                TryResolveSpecializedCallReturnType(
                    resolvedSpecializedOverloads,
                    resolvedCall.SkipFirstParam,
                    argumentTypes,
                    expr.Arguments,
                    out var specializedReturnType))
            {
                return specializedReturnType;
            }

            if (TryResolveExactCallReturnType(expr, resolvedCall, argumentTypes, out var exactReturnType))
            {
                return exactReturnType;
            }
        }

        // A super constructor call with no overload resolution at all is still recorded, so the
        // constructor dispatch information is not lost.
        if (callResolution is null && TryRecordRuntimeSuperConstructor(expr, out var directSuperConstructorReturnType))
            return directSuperConstructorReturnType;

        // Definition-lookup and built-in method resolutions combine their overloads' return types.
        // Every other case goes through the fallback chain in ResolveCallReturnType.
        return callResolution is { Source: CallResolutionSource.DefinitionLookupMethod or CallResolutionSource.BuiltInMethod }
            ? CombineReturnTypes(callResolution.Value.Overloads)
            : ResolveCallReturnType(expr);
    }

    private bool TryRecordRuntimeSuperConstructor(CallExpression expr, out TypeSymbol constructorType)
    {
        constructorType = TypeSymbol.Unknown;
        if (ResolveRuntimeSuperConstructor(expr) is not var (parentType, builtInBaseType))
            return false;

        // The call is recorded as a dispatch to the constructor of the nearest built-in base type,
        // not the immediate parent. The parent type is still what the call returns.
        _resolvedCalls[expr] = new ResolvedCallInfo
        {
            TargetKind = ResolvedCallTargetKind.SuperMethod,
            DeclaringTypeName = builtInBaseType.Name,
            CallableName = "Constructor",
            ExactMethodName = "Constructor",
            UsesRuntimeConstructorDispatch = true
        };
        constructorType = parentType;
        return true;
    }

    private (TypeSymbol ParentType, TypeSymbol BuiltInBaseType)? ResolveRuntimeSuperConstructor(CallExpression expr)
    {
        // The method name matches "Constructor" without regard to case. A missing PluginSurface
        // counts as "not a plugin type", so the check still passes.
        if (expr.Callee is SuperExpression { Method.Lexeme: var calledMethodName } &&
            calledMethodName.Equals("Constructor", StringComparison.OrdinalIgnoreCase) &&
            _environment.CurrentSuperclass is { } parentType &&
            NearestBuiltInType(parentType) is { } builtInBaseType &&
            (_builtInApiCatalog.HasType(builtInBaseType.Name) || parentType.IsSubtypeOf(TypeSymbol.Exception)) &&
            _builtInApiCatalog.PluginSurface?.IsPluginType(builtInBaseType.Name) != true)
        {
            return (parentType, builtInBaseType);
        }

        return null;
    }

    private bool IsBareValueCallTarget(string name)
    {
        // A visible local or environment binding is enough. Otherwise, outside a class only
        // accessible module members count, and inside a class only accessible properties count.
        if (_environment.Lookup(name) is not null)
            return true;

        if (_environment.CurrentClass is not { } currentClass || currentClass == TypeSymbol.Unknown)
        {
            var global = LookupImplicitCurrentModuleMember(name);
            return global is not null && CanAccessMember(global.Value.DeclaringTypeName, global.Value.Descriptor.Access);
        }

        var lookup = LookupPropertyDescriptor(currentClass, name);
        return lookup is not null && CanAccessMember(lookup.Value.DeclaringTypeName, lookup.Value.Descriptor.Access);
    }

    /// <summary>
    /// Only argument index 0 of a bare TypeOf callee qualifies, matched without regard to case.
    /// </summary>
    private static bool IsTypeOfClassLiteralArgument(CallExpression expr, int argumentIndex) =>
        argumentIndex == 0 &&
        expr.Callee is VariableExpression variable &&
        string.Equals(variable.Name.Lexeme, "TypeOf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is the fallback return-type resolution for calls that VisitCall did not settle. It
    /// reports "Undefined function" only when every lookup fails.
    /// </summary>
    private TypeSymbol ResolveCallReturnType(CallExpression expr)
    {
        if (expr.Callee is GetExpression callGet)
        {
            var objType = CheckExpression(callGet.Object);
            if (objType != TypeSymbol.Unknown)
            {
                // The receiver is a bare type name, such as Type.Method(). This affects which
                // members FilterMembersForReceiver keeps.
                var receiverIsType = IsBareTypeNameAccess(callGet.Object);
                if (receiverIsType && IsAppSingletonTypeAccess(callGet.Object, objType) &&
                    TryResolveAppSingletonCall(objType, callGet.Name.Lexeme, callGet.Name.Location, out var singletonResolution))
                {
                    return singletonResolution.HasValue
                        ? CombineReturnTypes(singletonResolution.Value.Overloads)
                        : TypeSymbol.Unknown;
                }

                // Always prefer the called method's declared signature.
                // A method access and a call of the descriptor's declared Function
                // type are distinct operations, so expected concrete types must not
                // influence overload selection here.
                if (LookupMethodOverloads(objType, callGet.Name.Lexeme) is { } methodLookup)
                {
                    // Overloads are first filtered for the instance or type receiver, then for
                    // accessibility. An empty result falls through to built-in members.
                    var accessibleOverloads = FilterMembersForReceiver(methodLookup.Overloads, receiverIsType, methodLookup.DeclaringTypeName);
                    var typedOverloads = GetAccessibleOverloads(new MethodLookupResult(methodLookup.DeclaringTypeName, accessibleOverloads));
                    if (typedOverloads.Count > 0)
                        return CombineReturnTypes(typedOverloads);
                }

                var builtInMethods = CollectBuiltInMembersForReceiver(objType, callGet.Name.Lexeme, receiverIsType)
                    .Where(m => m.Kind == MemberDescriptorKind.Method)
                    .ToList();
                if (builtInMethods.Count > 0)
                {
                    var combined = CombineReturnTypes(builtInMethods);
                    // SubstituteContainerType can swap the generic placeholder for the container's
                    // element type. When it returns null, the untyped-container check below
                    // decides the result.
                    var substituted = SubstituteContainerType(objType, combined, callGet.Name.Lexeme);
                    if (substituted is not null)
                        return substituted;
                    // Empty typed container (Array()/Dictionary()) probes
                    // an element-position method like HasValue/Contains; we
                    // can't know the element type, so defer instead of
                    // surfacing the bare generic placeholder Object.
                    if (IsUntypedContainer(objType) && combined == TypeSymbol.Object)
                        return TypeSymbol.Unknown;
                    return combined;
                }
            }
        }

        // A member access that names a type, called with one argument, is treated as a cast to
        // that type.
        if (expr.Callee is GetExpression castGet &&
            TryResolveTypeAccessExpression(expr.Callee, out var castReceiverType) &&
            TryResolveCastReturnType(expr, castReceiverType.Name, castGet.Name.Location, castGet.Name.Lexeme.Length, out var receiverCastReturnType))
        {
            return receiverCastReturnType;
        }

        if (expr.Callee is not VariableExpression { Name: { } name })
            return TypeSymbol.Unknown;

        // A name bound inside the current callable shadows outer functions. Unknown is returned
        // without an error.
        if (_environment.IsNearestBindingInsideCurrentCallable(name.Lexeme))
            return TypeSymbol.Unknown;

        if (_globalMethods.TryGetValue(name.Lexeme, out var globalMethodReturnType))
            return globalMethodReturnType;

        // hasOuterMethod records that the enclosing class declares the name, even when the
        // implicit lookup finds no usable overloads. It only suppresses the undefined-function
        // error.
        var hasOuterMethod = false;
        if (_environment.CurrentClass is { } classContext &&
            !ReferenceEquals(classContext, TypeSymbol.Unknown))
        {
            hasOuterMethod = LookupMethodOverloads(classContext, name.Lexeme) is not null;
            if (LookupImplicitCurrentClassMethodOverloads(name.Lexeme, expr.Location, false) is { Overloads.Count: > 0 } implicitMethodLookup)
                return CombineReturnTypes(implicitMethodLookup.Overloads);
        }

        if (LookupImplicitCurrentModuleMethodOverloads(name.Lexeme, expr.Location, false, true) is { } globalMethodLookup)
            return CombineReturnTypes(globalMethodLookup.Overloads);

        // A bare type name called with one argument, such as Integer(x), resolves as a cast before
        // built-in global functions are considered.
        if (TryResolveCastReturnType(expr, name.Lexeme, name.Location, name.Lexeme.Length, out var castReturnType))
        {
            return castReturnType;
        }

        var builtInOverloads = _builtInApiCatalog.GetGlobalFunctionOverloads(name.Lexeme);
        if (builtInOverloads.Count > 0)
            return CombineReturnTypes(builtInOverloads);

        if (TryResolveImportedModuleMethod(name.Lexeme, out var importedMethodLookup))
            return CombineReturnTypes(importedMethodLookup.Overloads);

        // The error is reported only when the name is not a built-in global, has no binding, is
        // not an imported module method, and is not an outer class method.
        if (!_builtInApiCatalog.ContainsGlobalFunction(name.Lexeme) && _environment.Lookup(name.Lexeme) is null
                && !IsImportedModuleMethod(name.Lexeme) && !hasOuterMethod)
        {
            Error($"Undefined function '{name.Lexeme}'.", expr, "TYP000");
        }

        // Non-function symbols (enums, namespaces) are caught by resolver — suppress here.
        return TypeSymbol.Unknown;
    }

    private bool TryResolveCastReturnType(
        CallExpression expr,
        string typeName,
        SourceLocation typeNameLocation,
        int typeNameLength,
        out TypeSymbol castTargetType)
    {
        castTargetType = TypeSymbol.Unknown;
        // Only single-argument calls whose name resolves to a known type are treated as casts. In
        // every other case this returns false with Unknown.
        if (expr.Arguments.Count != 1 ||
            !TryResolveCastTargetType(typeName, out castTargetType))
        {
            return false;
        }

        WarnIfTypeDeprecated(castTargetType, typeNameLocation, typeName, typeNameLength);

        // Fixed-width integral targets accept numeric, Decimal, Object or Unknown sources. Text is
        // rejected. The cast is recorded even after an error.
        if (IntegralTypes.IsFixedWidth(castTargetType.Name))
        {
            var sourceType = CheckValueExpression(expr.Arguments[0]);
            if (sourceType != TypeSymbol.Unknown && !IsNumeric(sourceType) &&
                sourceType != TypeSymbol.Decimal && sourceType != TypeSymbol.Object)
            {
                Error(
                    $"Cannot cast '{sourceType.Name}' to '{castTargetType.Name}'. " +
                    "Numeric casts require a numeric value; use Parse for text.",
                    expr,
                    "TYP000");
            }

            _resolvedCasts[expr] = castTargetType.Name;
            return true;
        }

        var argumentExpression = expr.Arguments[0];
        var sourceTypeForCast = CheckValueExpression(argumentExpression);
        // A cast to the exact type the expression already has only gives a warning.
        if (sourceTypeForCast != TypeSymbol.Unknown && sourceTypeForCast == castTargetType)
        {
            Warning(
                "Unnecessary cast — expression is already of type '" +
                castTargetType.Name + "'.",
                expr.Location,
                WarningCategory.UnnecessaryCast);
        }

        if (sourceTypeForCast != TypeSymbol.Unknown &&
            !IsDirectlyAssignable(argumentExpression, sourceTypeForCast, castTargetType, allowFaithfulExplicitConversions: true))
        {
            // The error count is saved before the conversion lookup. If the lookup added errors,
            // the method returns true without recording a cast, so those errors are not piled on.
            var failuresBeforeFallback = _errors.Count;
            if (TryFindUserDefinedConversion(
                    argumentExpression,
                    sourceTypeForCast,
                    castTargetType,
                    out var conversion,
                    allowFaithfulConversions: true,
                    allowExplicit: true,
                    allowImplicit: true))
            {
                _userDefinedConversions[expr] = conversion;
                return true;
            }

            if (_errors.Count > failuresBeforeFallback)
                return true;
        }

        // Enum checks run both for directly assignable sources and for sources with no conversion
        // that reported no error.
        ValidateEnumCast(argumentExpression, sourceTypeForCast, castTargetType);

        _resolvedCasts[expr] = castTargetType.Name;
        return true;
    }

    /// <summary>
    /// Only casts to an enum are checked, and only from a different, known type. A source that is
    /// not Integer-compatible is rejected, unless it is a type parameter.
    /// </summary>
    private void ValidateEnumCast(Expression argument, TypeSymbol argumentType, TypeSymbol targetType)
    {
        if (!IsEnumType(targetType) || argumentType == TypeSymbol.Unknown || argumentType == targetType)
            return;

        if (!argumentType.IsTypeParameter && !IsAssignable(TypeSymbol.Integer, argumentType))
        {
            Error(
                $"Cannot cast '{argumentType.Name}' to enum '{targetType.Name}'. " +
                "Enumeration casts require an Integer value.",
                argument,
                "TYP000");
            return;
        }

        // A constant Integer is folded and looked up among the enum's values. For example, casting
        // the constant 5 to an enum whose values are 0, 1 and 2 is an error.
        if (argumentType == TypeSymbol.Integer &&
            EvaluateNumericConstant(argument, out var foldedValue, out _) == ConstantEvaluationStatus.Success &&
            foldedValue is long integerValue &&
            _enumValues.TryGetValue(targetType.Name, out var values) &&
            !values.Values.Contains(integerValue))
        {
            Error(
                $"Integer value '{integerValue}' is not a member of enum '{targetType.Name}'.",
                argument,
                "TYP000");
        }
    }

    private bool TryResolveCastTargetType(string typeName, out TypeSymbol castTargetType)
    {
        // Any name that resolves to a type other than Unknown is accepted as a cast target.
        castTargetType = ResolveTypeName(typeName);
        return castTargetType != TypeSymbol.Unknown;
    }
}
