/*
 * Type-checks call expressions and type-name casts. VisitCall tracks calls made inside a class and
 * checks the callee while it is marked in _callCalleeContext. It rejects calls on plain values,
 * rewrites calls on type names into cached NewExpression nodes, and resolves overloads. It then
 * checks each argument with its parameter's type as the dot-shorthand context and applies explicit
 * or inferred generic specialization before picking a return type. Without a static resolution it
 * tries a runtime super-constructor call and then the fallback inference in ResolveCallReturnType,
 * which also routes one-argument type-name calls to TryResolveCastReturnType. Results are stored
 * in side tables keyed by the expression, such as _resolvedCalls, _resolvedCasts and
 * _userDefinedConversions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using Telsaren.Runtime;

namespace Telsaren.Compiler
{
    public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
    {
/// <summary>
/// Returns the call's result type, or TypeSymbol.Unknown when it cannot be determined; problems are
/// reported through Error rather than thrown. Arguments are checked before generic inference and
/// argument-type checking because both consume argTypes.
/// </summary>
public TypeSymbol VisitCall(CallExpression expr)
{
    // Calls through Me/Self or through a bare name are tracked against the current class name;
    // calls on any other receiver, or outside a class, are not tracked.
    var callCurrentClass = _environment.CurrentClass;
    if (callCurrentClass != null && callCurrentClass != TypeSymbol.Unknown &&
        expr.Callee is GetExpression callGet &&
        (callGet.Object is MeExpression || callGet.Object is SelfExpression))
        TrackMethodCall(callCurrentClass.Name, callGet.Name.Lexeme);
    else if (callCurrentClass != null && callCurrentClass != TypeSymbol.Unknown &&
             expr.Callee is VariableExpression callVarExpr)
        TrackMethodCall(callCurrentClass.Name, callVarExpr.Name.Lexeme);

    // The callee is in _callCalleeContext only while its own check runs and is removed immediately
    // afterwards, so checks of other expressions never see it as a callee.
    _callCalleeContext.Add(expr.Callee);
    TypeSymbol calleeType = CheckExpression(expr.Callee);

    _callCalleeContext.Remove(expr.Callee);
    // Explicit type arguments are recorded only when every one resolves; if two are given and one
    // is unknown, nothing is stored for this call.
    if (expr.TypeArguments is { Count: > 0 })
    {
        var typeArgumentSymbols = expr.TypeArguments
            .Select(token => ResolveTypeName(token.Lexeme))
            .ToArray();

        if (typeArgumentSymbols.All(type => type != TypeSymbol.Unknown))
            _resolvedExplicitCallTypeArguments[expr] = typeArgumentSymbols;
    }

    // Even when the call is reported as a renamed duration call, each argument is still checked so
    // its own errors are reported, and that method's return type is used directly.
    if (TryReportRenamedDurationCall(expr, out var renamedDurationReturnType))
    {
        foreach (Expression argument in expr.Arguments)
            CheckValueExpression(argument);

        return renamedDurationReturnType;
    }

    // Calling a plain value (an array, a dictionary, or a non-callable local) is an error.
    if (UnwrapGrouping(expr.Callee) is VariableExpression calleeVar &&
        calleeType != TypeSymbol.Unknown &&
        calleeType != TypeSymbol.Void &&
        IsBareValueCallTarget(calleeVar.Name.Lexeme))
    {
        // Returning the element or value type lets checking continue past the error with a useful
        // type; for an array of Integer the call yields Integer.
        if (calleeType.IsArray || calleeType.IsDictionary)
        {
            var name = calleeVar.Name.Lexeme;
            Error($"Cannot call '{name}' — did you mean '{name}[...]'?", expr);
            return calleeType.ArrayElementType ?? calleeType.DictionaryValueType! ?? TypeSymbol.Unknown;
        }

        // Only a bound name that is not a type-name binding, not Object-typed and not a type
        // parameter is rejected here; Object and type-parameter values are let through, and type
        // names fall through to the construction path below.
        if (_environment.Lookup(calleeVar.Name.Lexeme) is not null &&
            !_environment.IsTypeNameBinding(calleeVar.Name.Lexeme) &&
            calleeType != TypeSymbol.Object &&
            !calleeType.IsTypeParameter)
        {
            Error($"Cannot call '{calleeVar.Name.Lexeme}' because its type '{calleeType.Name}' is not callable.", calleeVar.Name);
            foreach (var argument in expr.Arguments)
                CheckValueExpression(argument);
            return TypeSymbol.Unknown;
        }
    }

    // A null resolution means no overload set was found statically; every branch below splits on
    // this.
    CallResolution? resolution = ResolveOverloadsForCall(expr);
    Expression resolvedCallee = UnwrapGrouping(expr.Callee);
    // A member holding an array or dictionary is indexed, not called, as a bare one is above.
    if (!resolution.HasValue && resolvedCallee is GetExpression calleeGet && (calleeType.IsArray || calleeType.IsDictionary))
    {
        Error($"Cannot call '{calleeGet.Name.Lexeme}' — did you mean '{calleeGet.Name.Lexeme}[...]'?", expr);
        return calleeType.ArrayElementType ?? calleeType.DictionaryValueType ?? TypeSymbol.Unknown;
    }
    // A one-argument call on a type name is left for the cast handling in ResolveCallReturnType;
    // with zero or two or more arguments the call is treated as a construction of that type.
    if (!resolution.HasValue &&
        expr.Arguments.Count != 1 &&
        ((_resolvedTypeNames.ContainsKey(resolvedCallee) || calleeType.IsTypeParameter)) &&
        TryResolveTypeAccessExpression(resolvedCallee, out TypeSymbol typeNameSymbol))
    {
        if (resolvedCallee is VariableExpression typeVariable)
        {
            Token nameToken = typeVariable.Name;
            // The synthesized NewExpression is cached per call, so checking the same call again
            // reuses the same node instead of building a new one.
            if (!_resolvedClassConstructions.TryGetValue(expr, out NewExpression constructExpr))
            {
                constructExpr = new NewExpression(nameToken, typeNameSymbol.Name, expr.Arguments, expr.Location, expr.TypeArguments)
                {
                    Span = expr.Span,
                };
                _resolvedClassConstructions[expr] = constructExpr;
            }

            return CheckExpression(constructExpr);
        }
        else if (resolvedCallee is GetExpression typeGetter)
        {
            Token nameToken = typeGetter.Name;
            if (!_resolvedClassConstructions.TryGetValue(expr, out NewExpression constructExpr))
            {
                constructExpr = new NewExpression(nameToken, typeNameSymbol.Name, expr.Arguments, expr.Location, expr.TypeArguments)
                {
                    Span = expr.Span,
                };
                _resolvedClassConstructions[expr] = constructExpr;
            }

            return CheckExpression(constructExpr);
        }
    }

    // For built-in global functions the first overload's name is recorded against the call; only
    // the first overload is consulted.
    if (resolution.HasValue &&
        resolution.Value.Source == CallResolutionSource.BuiltInGlobalFunction &&
        resolution.Value.Overloads.Count > 0)
    {
        _resolvedRuntimeNativeGlobals[expr] = resolution.Value.Overloads[0].Name;
    }

    // Stays null when nothing was resolved, in which case every argument keeps the enclosing
    // expected dot-shorthand type.
    IReadOnlyList<ParameterDescriptor>? contextualArgumentParameters = null;
    if (resolution is { } resolutionValue)
    {
        contextualArgumentParameters = FindContextualArgumentParameters(
            resolutionValue.Overloads,
            resolutionValue.SkipFirstParam,
            expr.Arguments.Count);
    }

    var argTypes = new List<TypeSymbol>();
    for (var argumentIndex = 0; argumentIndex < expr.Arguments.Count; argumentIndex++)
    {
        // The outer expected type is saved and restored after each argument, so a parameter type
        // applied to one argument never leaks into later arguments or the enclosing expression;
        // arguments past the parameter list, or with an Unknown parameter type, keep the saved
        // value.
        TypeSymbol expectedDotShorthandType = _environment.ExpectedDotShorthandType;
        if (contextualArgumentParameters is not null &&
            argumentIndex < contextualArgumentParameters.Count &&
            contextualArgumentParameters[argumentIndex] is { } contextualParameter &&
            contextualParameter.Type != TypeSymbol.Unknown)
        {
            _environment.ExpectedDotShorthandType = contextualParameter.Type;
        }

        // TypeOf's first argument is checked with CheckExpression rather than
        // CheckValueExpression; every other argument is checked as a value.
        argTypes.Add(
            IsTypeOfClassLiteralArgument(expr, argumentIndex)
                ? CheckExpression(expr.Arguments[argumentIndex])
                : CheckValueExpression(expr.Arguments[argumentIndex]));
        _environment.ExpectedDotShorthandType = expectedDotShorthandType;
    }

    if (resolution.HasValue)
    {
        IReadOnlyList<MemberDescriptor> overloadsToCheck = resolution.Value.Overloads;
        string? resolvedMethodName = expr.Callee switch
        {
            GetExpression get => get.Name.Lexeme,
            VariableExpression variable => variable.Name.Lexeme,
            SuperExpression super => super.Method.Lexeme,
            _ => null,
        };
        // For an implicit self call whose name is also a built-in global with no overloads,
        // argument checking gets a null location instead of the call's location.
        SourceLocation? argumentDiagnosticLocation = resolution.Value.IsImplicitSelfCall &&
                                             resolvedMethodName is not null &&
                                             _builtInApiCatalog.ContainsGlobalFunction(resolvedMethodName) &&
                                             _builtInApiCatalog.GetGlobalFunctionOverloads(resolvedMethodName).Count == 0
            ? null
            : expr.Location;

        CallResolution resolvedCallResolution = resolution.Value;
        // Explicit type arguments take precedence; inference runs only when no explicit
        // specialization was produced. An explicit-argument failure ends the check with Unknown
        // before argument types are checked.
        GenericCallSpecialization? explicitSpecialization = TrySpecializeExplicitGenericCall(
            expr,
            resolvedCallResolution,
            out bool hasExplicitGenericArgumentFailure);
        GenericCallSpecialization? specialization = explicitSpecialization ?? TryInferGenericCall(expr, resolvedCallResolution, argTypes);
        if (hasExplicitGenericArgumentFailure)
            return TypeSymbol.Unknown;
        // With a specialization, arguments are checked against the substituted overloads;
        // otherwise against the resolved ones.
        overloadsToCheck = specialization?.Overloads ?? resolution.Value.Overloads;

        TypeSymbol? builtInReceiverType = TryGetBuiltInReceiverType(expr, resolution.Value);
        CheckArgumentTypes(
            argTypes,
            expr.Arguments,
            overloadsToCheck,
            resolution.Value.SkipFirstParam,
            resolvedMethodName,
            argumentDiagnosticLocation,
            builtInReceiverType,
            builtInReceiverType?.Name ?? resolution.Value.DeclaringTypeName,
            DurationMigrationMemberKind.Method);
        WarnIfResolvedCallDeprecated(expr, resolution.Value, argTypes, overloadsToCheck, builtInReceiverType, resolvedMethodName);

        // If calling a method directly but it has an Assigns parameter, error
        if (!expr.IsAssignsCall)
        {
            // An overload whose last parameter is Assigns and whose parameter count, after
            // skipping a receiver parameter, equals the argument count means the value was passed
            // as an ordinary argument. For parameters (index, Assigns value), two arguments report
            // the error and one does not. At most one error is reported, for the first matching
            // overload.
            foreach (var overload in resolution.Value.Overloads)
            {
                IReadOnlyList<ParameterDescriptor> parameters = resolution.Value.SkipFirstParam && overload.Parameters.Count > 0
                    ? overload.Parameters.Skip(1).ToList()
                    : overload.Parameters;

                if (parameters.Count > 0 && parameters[^1].IsAssigns && argTypes.Count == parameters.Count)
                {
                    Error($"Cannot call '{resolvedMethodName}' directly — the last parameter uses Assigns. " +
                          $"Use assignment syntax instead: obj.{resolvedMethodName}(...) = value", expr);
                    break;
                }
            }
        }

        TryRecordResolvedCallInfo(expr, resolution.Value, argTypes, overloadsToCheck, specialization, builtInReceiverType, resolvedMethodName);

        // The return type is chosen in order: a runtime super-constructor type, a specialized
        // return type, an exact return type, then combined overload types or
        // ResolveCallReturnType.
        if (resolution.Value.Source == CallResolutionSource.BuiltInSuperMethod &&
            TryRecordRuntimeSuperConstructor(expr, out TypeSymbol runtimeConstructorType))
        {
            return runtimeConstructorType;
        }

        if (specialization is { } specializedCall &&
            TryResolveSpecializedCallReturnType(
                specializedCall,
                resolution.Value.SkipFirstParam,
                argTypes,
                expr.Arguments,
                out TypeSymbol specializedReturnType))
        {
            return specializedReturnType;
        }

        if (TryResolveExactCallReturnType(expr, resolution.Value, argTypes, out TypeSymbol exactReturnType))
        {
            return exactReturnType;
        }

        // Untyped global methods and built-in globals combine the return types of all their
        // overloads; other sources fall back to ResolveCallReturnType.
        return resolution.Value.Source is CallResolutionSource.UntypedGlobalMethod
                             or CallResolutionSource.BuiltInGlobalFunction
            ? CombineReturnTypes(resolution.Value.Overloads)
            : ResolveCallReturnType(expr);
    }

    // No static resolution — check runtime super-constructor calls before
    // falling back to heuristic return-type inference.
    if (!resolution.HasValue &&
        TryRecordRuntimeSuperConstructor(expr, out TypeSymbol fallbackConstructorType))
    {
        return fallbackConstructorType;
    }

    return
        resolution is { Source: CallResolutionSource.UntypedGlobalMethod or CallResolutionSource.BuiltInGlobalFunction }
            ? CombineReturnTypes(resolution.Value.Overloads)
            : ResolveCallReturnType(expr);
}
/// <summary>
/// On success records a SuperMethod ResolvedCallInfo named "Constructor" with runtime constructor
/// dispatch against the nearest built-in ancestor, and makes the superclass itself the call's type.
/// </summary>
private bool TryRecordRuntimeSuperConstructor(CallExpression expr, out TypeSymbol constructorType)
{
    constructorType = TypeSymbol.Unknown;
    if (ResolveRuntimeSuperConstructor(expr) is not { } runtimeConstructor)
        return false;

    _resolvedCalls[expr] = new ResolvedCallInfo
    {
        TargetKind = ResolvedCallTargetKind.SuperMethod,
        DeclaringTypeName = runtimeConstructor.BuiltInReceiverType.Name,
        CallableName = "Constructor",
        ExactMethodName = "Constructor",
        UsesRuntimeConstructorDispatch = true,
    };
    constructorType = runtimeConstructor.SuperclassType;
    return true;
}

/// <summary>
/// Matches Super.Constructor (case-insensitive) inside a class with a superclass. The nearest
/// built-in ancestor must be known to the catalog, or the superclass must derive from Exception,
/// and it must not be a plugin type; otherwise null is returned.
/// </summary>
private (TypeSymbol SuperclassType, TypeSymbol BuiltInReceiverType)? ResolveRuntimeSuperConstructor(CallExpression expr)
{
    if (expr.Callee is SuperExpression super &&
        super.Method.Lexeme.Equals("Constructor", StringComparison.OrdinalIgnoreCase) &&
        _environment.CurrentSuperclass is { } superclass)
    {
        TypeSymbol? builtInReceiverType = NearestBuiltInType(superclass);
        // A missing plugin surface makes the comparison with true fail, so the type counts as not
        // being a plugin type.
        if (builtInReceiverType is not null &&
            (_builtInApiCatalog.HasType(builtInReceiverType.Name) || superclass.IsSubtypeOf(TypeSymbol.Exception)) &&
            _builtInApiCatalog.PluginSurface?.IsPluginType(builtInReceiverType.Name) != true)
        {
            return (superclass, builtInReceiverType);
        }
    }

    return default;
}

/// <summary>
/// True for any name bound in the environment. Outside a class it also accepts an accessible
/// implicit module member, and inside a class an accessible member found by
/// LookupPropertyDescriptor on the current class.
/// </summary>
private bool IsBareValueCallTarget(string name)
{
    if (_environment.Lookup(name) is not null)
        return true;

    TypeSymbol? currentClass = _environment.CurrentClass;
    if (currentClass is null || currentClass == TypeSymbol.Unknown)
    {
        var fromModule = LookupImplicitCurrentModuleMember(name);
        return fromModule is not null && CanAccessMember(fromModule.Value.DeclaringTypeName, fromModule.Value.Descriptor.Access);
    }

    var propertyMatch = LookupPropertyDescriptor(currentClass, name);
    return propertyMatch is not null && CanAccessMember(propertyMatch.Value.DeclaringTypeName, propertyMatch.Value.Descriptor.Access);
}

/// <summary>
/// Only argument index 0 of a callee named TypeOf, in any letter case, qualifies.
/// </summary>
private static bool IsTypeOfClassLiteralArgument(CallExpression expr, int argumentIndex) =>
    argumentIndex == 0 && expr.Callee is VariableExpression variable &&
    string.Equals(variable.Name.Lexeme, "TypeOf", StringComparison.OrdinalIgnoreCase);

/// <summary>
/// Fallback return-type inference for obj.name(...) and bare name(...) calls; any other callee
/// shape yields Unknown.
/// </summary>
private TypeSymbol ResolveCallReturnType(CallExpression expr)
{
    // Non-static method call OR built-in member function: callee is a GetExpression like "obj.method"
    if (expr.Callee is GetExpression getExpr)
    {
        // VisitGet has checked the receiver already; checking it again would repeat its errors.
        TypeSymbol objType = _expressionTypes.TryGetValue(getExpr.Object, out var receiverType) ? receiverType : CheckExpression(getExpr.Object);
        if (objType != TypeSymbol.Unknown)
        {
            // A bare type-name receiver filters both user-declared and built-in members to those
            // usable without an instance.
            bool bareTypeReceiver = IsBareTypeNameAccess(getExpr.Object);

            if (bareTypeReceiver &&
                IsAppSingletonTypeAccess(getExpr.Object, objType) &&
                TryResolveAppSingletonCall(objType, getExpr.Name.Lexeme, getExpr.Name.Location, out CallResolution? appResolution))
            {
                return appResolution is { } appCall
                    ? CombineReturnTypes(appCall.Overloads)
                    : TypeSymbol.Unknown;
            }

            // User-declared methods come first; if none survive the receiver filter and access
            // checks, built-in members of the receiver are tried.
            if (LookupMethodOverloads(objType, getExpr.Name.Lexeme) is { } methodLookup)
            {
                List<MemberDescriptor> filteredOverloads = FilterMembersForReceiver(
                    methodLookup.Overloads,
                    bareTypeReceiver,
                    methodLookup.DeclaringTypeName);
                List<MemberDescriptor> accessibleOverloads = GetAccessibleOverloads(new MethodLookupResult(methodLookup.DeclaringTypeName, filteredOverloads));
                if (accessibleOverloads.Count > 0)
                    return CombineReturnTypes(accessibleOverloads);
            }

            List<MemberDescriptor> builtInMatches = CollectBuiltInMembersForReceiver(objType, getExpr.Name.Lexeme, bareTypeReceiver)
                .Where(m => m.Kind == MemberDescriptorKind.Method)
                .ToList();
            if (builtInMatches.Count > 0)
            {
                TypeSymbol rawReturnType = CombineReturnTypes(builtInMatches);
                // The container substitution takes precedence; if it yields null and an untyped
                // container's method returns Object, Unknown is returned instead of Object.
                TypeSymbol? substitutedReturnType = SubstituteContainerType(objType, rawReturnType, getExpr.Name.Lexeme);
                if (substitutedReturnType is not null)
                    return substitutedReturnType;

                if (IsUntypedContainer(objType) && rawReturnType == TypeSymbol.Object)
                    return TypeSymbol.Unknown;

                return rawReturnType;
            }
        }

        // Qualified type name called with a single argument is a cast.
        if (TryResolveTypeAccessExpression(expr.Callee, out TypeSymbol? getterTypeName) &&
            TryResolveCastReturnType(expr, getterTypeName.Name, getExpr.Name.Location, getExpr.Name.Lexeme.Length, out TypeSymbol castType))
        {
            return castType;
        }

        return TypeSymbol.Unknown;
    }

    // Simple function call: callee is a VariableExpression like "func"
    if (expr.Callee is VariableExpression variableExpr)
    {
        string funcName = variableExpr.Name.Lexeme;
        // A bare name is tried in order: shadowing binding in the current callable, global
        // methods, implicit current-class method, implicit current-module method, cast, built-in
        // global, imported module method. The first match wins.
        if (_environment.IsNearestBindingInsideCurrentCallable(funcName))
        {
            // Shadowed by a local, closure, lambda, method parameter, or loop local.
            return TypeSymbol.Unknown;
        }

        if (_globalMethods.TryGetValue(funcName, out TypeSymbol? calleeType))
        {
            return calleeType;
        }

        TypeSymbol? currentClass = _environment.CurrentClass;
        bool foundRegularMethod = false;
        if (currentClass is not null && currentClass != TypeSymbol.Unknown)
        {
            // Recorded even when the implicit lookup returns nothing, so an existing method on the
            // class suppresses the undefined-function error below.
            foundRegularMethod = LookupMethodOverloads(currentClass, funcName) is not null;
            if (LookupImplicitCurrentClassMethodOverloads(funcName, expr.Location, false) is { } implicitMethodLookup &&
                implicitMethodLookup.Overloads.Count > 0)
            {
                return CombineReturnTypes(implicitMethodLookup.Overloads);
            }
        }

        if (LookupImplicitCurrentModuleMethodOverloads(funcName, expr.Location, reportErrors: true) is { } implicitModuleMethodLookup)
        {
            return CombineReturnTypes(implicitModuleMethodLookup.Overloads);
        }

        if (TryResolveCastReturnType(expr, funcName, variableExpr.Name.Location, variableExpr.Name.Lexeme.Length, out TypeSymbol bareCastType))
        {
            return bareCastType;
        }

        IReadOnlyList<MemberDescriptor> builtInGlobalOverloads = _builtInApiCatalog.GetGlobalFunctionOverloads(funcName);
        if (builtInGlobalOverloads.Count > 0)
            return CombineReturnTypes(builtInGlobalOverloads);

        if (TryResolveImportedModuleMethod(funcName, out MethodLookupResult importedMethodLookup))
            return CombineReturnTypes(importedMethodLookup.Overloads);

        // The error is reported only when the name is no known built-in global, has no binding, is
        // not an imported module method and is no method of the current class.
        if (!_builtInApiCatalog.ContainsGlobalFunction(funcName) &&
            _environment.Lookup(funcName) is null &&
            !IsImportedModuleMethod(funcName) &&
            !foundRegularMethod)
        {
            Error($"Undefined function '{funcName}'.", expr);
        }
        return TypeSymbol.Unknown;
    }

    return TypeSymbol.Unknown;
}

/// <summary>
/// Returns false only when there is not exactly one argument or the type name does not resolve;
/// otherwise it returns true even after reporting errors, so the caller still treats the call as a
/// cast with castTargetType as its type.
/// </summary>
private bool TryResolveCastReturnType(
    CallExpression expr,
    string typeName,
    SourceLocation typeNameLocation,
    int typeNameLength,
    out TypeSymbol castTargetType)
{
    castTargetType = TypeSymbol.Unknown;
    if (expr.Arguments.Count != 1 || !TryResolveCastTargetType(typeName, out castTargetType))
        return false;

    WarnIfTypeDeprecated(castTargetType, typeNameLocation, typeName, typeNameLength);

    // Fixed-width integral targets accept only numeric, Decimal, Object or Unknown sources;
    // casting a String reports an error, but the cast is still recorded.
    if (IntegralTypes.IsFixedWidth(castTargetType.Name))
    {
        TypeSymbol sourceType = CheckValueExpression(expr.Arguments[0]);
        if (!IsNumeric(sourceType) && sourceType != TypeSymbol.Decimal &&
            sourceType != TypeSymbol.Object && sourceType != TypeSymbol.Unknown)
        {
            Error($"Cannot cast '{sourceType.Name}' to '{castTargetType.Name}'. " +
                  "Numeric casts require a numeric value; use Parse for text.", expr);
        }

        _resolvedCasts[expr] = castTargetType.Name;
        return true;
    }

    Expression argument = expr.Arguments[0];
    TypeSymbol argumentType = CheckValueExpression(argument);

    // A value that is already exactly the target type makes a cast pointless.
    // Widening casts to a different numeric type (e.g. Byte -> Integer) remain
    // ordinary explicit conversions and are left unwarned.
    if (argumentType != TypeSymbol.Unknown && argumentType == castTargetType)
    {
        Warning(
            $"Unnecessary cast — expression is already of type '{castTargetType.Name}'.",
            expr.Location,
            WarningCategory.UnnecessaryCast);
    }

    // When the argument is not directly assignable, a user-defined conversion is tried; a match is
    // stored in _userDefinedConversions and no plain cast is recorded for the call.
    if (argumentType != TypeSymbol.Unknown &&
        !IsDirectlyAssignable(argument, argumentType, castTargetType, true))
    {
        int errorCountBeforeConversionProbe = _errors.Count;

        if (TryFindUserDefinedConversion(
            argument,
            argumentType,
            castTargetType,
            out ResolvedConversionInfo conversion,
            reportAmbiguous: true,
            isExplicitCast: true))
        {
            _userDefinedConversions[expr] = conversion;
            return true;
        }

        // A matching-but-inaccessible operator reports a more specific diagnostic.
        // Avoid reporting both that access error and the generic invalid-conversion error.
        if (_errors.Count > errorCountBeforeConversionProbe)
            return true;
    }

    // Reached when the argument is Unknown, is directly assignable, or when no conversion was
    // found and the probe reported nothing; the cast is recorded in every such case.
    ValidateEnumCast(argument, argumentType, castTargetType);
    _resolvedCasts[expr] = castTargetType.Name;
    return true;
}

/// <summary>
/// Skips non-enum targets, Unknown sources and same-type casts. Other sources must be type
/// parameters or assignable to Integer. For an enum declaring values 0, 1 and 2, a constant cast of
/// 5 is an error while 1 passes.
/// </summary>
private void ValidateEnumCast(
    Expression argument,
    TypeSymbol argumentType,
    TypeSymbol targetType)
{
    if (!IsEnumType(targetType) ||
        argumentType == TypeSymbol.Unknown ||
        argumentType == targetType)
    {
        return;
    }

    if (!argumentType.IsTypeParameter &&
        !IsAssignable(TypeSymbol.Integer, argumentType))
    {
        Error(
            $"Cannot cast '{argumentType.Name}' to enum '{targetType.Name}'. " +
            "Enumeration casts require an Integer value.",
            argument);
        return;
    }

    // Membership is checked only for sources typed exactly Integer whose constant value evaluates
    // to a long; non-constant values pass unchecked.
    if (argumentType == TypeSymbol.Integer &&
        EvaluateNumericConstant(argument, out object? constantValue, out _) ==
        ConstantEvaluationStatus.Success &&
        constantValue is long number)
    {
        // An enum with no entry in _enumValues accepts any constant.
        if (!_enumValues.TryGetValue(targetType.Name, out Dictionary<string, long>? declaredValues) ||
            declaredValues.Values.Contains(number))
        {
            return;
        }

        Error(
            $"Integer value '{number}' is not a member of enum '{targetType.Name}'.",
            argument);
    }
}

/// <summary>
/// Resolution to Unknown means the name is not a type, so it cannot be a cast target.
/// </summary>
private bool TryResolveCastTargetType(string typeName, out TypeSymbol castTargetType)
{
    castTargetType = ResolveTypeName(typeName);
    return castTargetType != TypeSymbol.Unknown;
}
    }
}
