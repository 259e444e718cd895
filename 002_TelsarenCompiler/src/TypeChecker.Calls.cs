/*
 * Decides what a call or New expression refers to, records the outcome, and folds numeric constant
 * arithmetic. Candidate overloads are gathered first, and the receiver's type must already be in
 * _expressionTypes. Argument checking then reports a call that no candidate accepts. A single
 * best-fitting overload is picked by one cost-based search, which recording, return typing and
 * constructor resolution all reuse so that they agree. Recording writes the checker's shared
 * resolution tables and the implicit casts of the selected overload's arguments. Shorthand
 * checking temporarily sets the environment's expected dot-shorthand type and always restores the
 * previous one.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Call resolution: which overloads a call can mean, whether its arguments fit one of them, and
/// what is recorded for the emitters once one is chosen.
/// </summary>
public partial class TypeChecker
{
    /// <summary>
    /// The candidate overloads of a call, found in order: a member of the receiver (declared,
    /// extension, then built-in), a Super member, or for a bare name a global, the current class,
    /// the current module, an imported module, then a built-in global function. Null when none.
    /// </summary>
    private CallResolution? ResolveOverloadsForCall(CallExpression expr)
    {
        // Grouping wrappers around the callee are removed first, so a grouped callee resolves the
        // same way as the bare one.
        switch (UnwrapGrouping(expr.Callee))
        {
            case GetExpression get:
            {
                // Without a known receiver type there is nothing to look members up on, so the
                // call gets no overloads.
                if (!_expressionTypes.TryGetValue(get.Object, out var receiverType) || ReferenceEquals(receiverType, TypeSymbol.Unknown))
                    return null;
                // True when the object is a bare type name. It affects which members the filter
                // keeps, and it rules out extension methods below.
                var isTypeAccess = IsBareTypeNameAccess(get.Object);
                var name = get.Name.Lexeme;
                if (LookupMethodOverloads(receiverType, name) is { } methods)
                {
                    // Overloads are filtered by receiver kind and then by accessibility. If none
                    // survive, the search goes on to extensions and built-ins instead of failing,
                    // so an inaccessible declared method does not hide them.
                    var filtered = FilterMembersForReceiver(methods.Overloads, isTypeAccess, methods.DeclaringTypeName);
                    var accessible = GetAccessibleOverloads(new MethodLookupResult(methods.DeclaringTypeName, filtered));
                    if (accessible.Count > 0)
                        return new CallResolution(accessible, false, false, CallResolutionSource.UserDefinedMethod, methods.DeclaringTypeName);
                }
                if (!isTypeAccess && _extensionMethods.TryGetValue(name, out var extensions))
                {
                    // An extension applies when its first parameter accepts the receiver.
                    // SkipFirstParam is true in the result because the receiver fills that
                    // parameter. The owner is taken from the first applicable extension only.
                    var applicable = extensions.Where(e => e.Parameters.Count > 0 && IsAssignable(receiverType, e.Parameters[0].Type)).ToList();
                    if (applicable.Count > 0)
                        return new CallResolution(applicable, true, false, CallResolutionSource.UserDefinedMethod, _extensionMethodOwners.GetValueOrDefault(applicable[0]));
                }
                // Only built-in members of kind Method count; a built-in property with the same
                // name is ignored.
                var builtIn = CollectBuiltInMembersForReceiver(receiverType, name, isTypeAccess).Where(m => m.Kind == MemberDescriptorKind.Method).ToList();
                return builtIn.Count > 0
                    ? new CallResolution(builtIn, false, false, CallResolutionSource.BuiltInMethod, receiverType.Name)
                    : null;
            }
            case SuperExpression super:
            {
                // A Super call where the environment has no current superclass gets no overloads.
                if (_environment.CurrentSuperclass is not { } superclass)
                    return null;
                // Declared overloads of the superclass take precedence; built-in members are
                // consulted only when none are found.
                if (LookupMethodOverloads(superclass, super.Method.Lexeme) is { } methods && methods.Overloads.Count > 0)
                    return new CallResolution(methods.Overloads, false, false, CallResolutionSource.UserDefinedMethod, methods.DeclaringTypeName);
                var builtIn = CollectBuiltInMembersForReceiver(superclass, super.Method.Lexeme, false).Where(m => m.Kind == MemberDescriptorKind.Method).ToList();
                return builtIn.Count > 0
                    ? new CallResolution(builtIn, false, false, CallResolutionSource.BuiltInSuperMethod, NearestBuiltInType(superclass)?.Name ?? superclass.Name)
                    : null;
            }
            case VariableExpression variable:
            {
                var name = variable.Name.Lexeme;
                // A name bound in the current callable shadows every method with the same name, so
                // no overloads are returned.
                if (_environment.IsNearestBindingInsideCurrentCallable(name))
                    return null;
                // A global Function declared without a return type is untyped; its calls take the
                // combined return type of its overloads.
                if (_globalMethodSignatures.TryGetValue(name, out var globals) && globals.Count > 0)
                    return new CallResolution(globals, false, false,
                        globals.All(g => ReferenceEquals(g.Type, TypeSymbol.Unknown)) ? CallResolutionSource.UntypedGlobalMethod : CallResolutionSource.UserDefinedMethod, null);
                // A name known to _globalMethods but with no signatures ends the search here,
                // instead of falling through to class, module or built-in methods.
                if (_globalMethods.ContainsKey(name))
                    return null;
                var currentClass = _environment.CurrentClass;
                // Class methods are found implicitly only inside a known class. This is the only
                // path that sets the third CallResolution flag to true.
                if (currentClass != null && !ReferenceEquals(currentClass, TypeSymbol.Unknown)
                    && LookupImplicitCurrentClassMethodOverloads(name, expr.Location, false) is { Overloads.Count: > 0 } classMethods)
                    return new CallResolution(classMethods.Overloads, false, true, CallResolutionSource.UserDefinedMethod, classMethods.DeclaringTypeName);
                // The lookups pass error reporting off, so probing a name that is not a module
                // method emits no diagnostics.
                if (LookupImplicitCurrentModuleMethodOverloads(name, expr.Location, reportErrors: false) is { Overloads.Count: > 0 } moduleMethods)
                    return new CallResolution(moduleMethods.Overloads, false, false, CallResolutionSource.UserDefinedMethod, moduleMethods.DeclaringTypeName);
                if (TryResolveImportedModuleMethod(name, out var imported) && imported.Overloads.Count > 0)
                    return new CallResolution(imported.Overloads, false, false, CallResolutionSource.UserDefinedMethod, imported.DeclaringTypeName);
                // Built-in global functions are the last fallback, after every source-declared
                // kind.
                var builtInGlobals = _builtInApiCatalog.GetGlobalFunctionOverloads(name);
                return builtInGlobals.Count > 0
                    ? new CallResolution(builtInGlobals, false, false, CallResolutionSource.BuiltInGlobalFunction, null)
                    : null;
            }
            // Any other callee shape has no overload set.
            default:
                return null;
        }
    }

    /// <summary>The receiver type of a call to a built-in member, used to substitute its container types.</summary>
    private TypeSymbol? TryGetBuiltInReceiverType(CallExpression expr, CallResolution resolution)
        => resolution.Source is CallResolutionSource.BuiltInMethod && UnwrapGrouping(expr.Callee) is GetExpression get
           && _expressionTypes.TryGetValue(get.Object, out var receiverType)
            ? receiverType
            : null;

    /// <summary>
    /// Reports a call whose arguments fit none of the overloads: a wrong count against the
    /// accepted range, or with one candidate the first argument of the wrong type.
    /// </summary>
    private void CheckArgumentTypes(
        IReadOnlyList<TypeSymbol> argTypes,
        IReadOnlyList<Expression> arguments,
        IReadOnlyList<MemberDescriptor> overloads,
        bool skipFirstParam,
        string? callableName,
        SourceLocation? location,
        TypeSymbol? receiverType = null,
        string? declaringTypeName = null,
        DurationMigrationMemberKind memberKind = DurationMigrationMemberKind.Method)
    {
        // There is nothing to report without candidates, or without a location to attach the error
        // to.
        if (overloads.Count == 0 || location is not { } callLocation)
            return;
        var name = callableName ?? overloads[0].Name;
        // Overloads are first narrowed by argument count alone; types are compared only among
        // those that pass.
        var byCount = overloads.Where(o => AcceptsArgumentCount(GetEffectiveParameters(o, skipFirstParam), argTypes.Count)).ToList();
        if (byCount.Count == 0)
        {
            // The range spans all overloads: min is the smallest required count and max the
            // largest parameter count, or int.MaxValue if any overload has a ParamArray. For F(x)
            // and F(x, Optional y), a three-argument call reports a range of 1 to 2.
            var min = overloads.Min(o => GetEffectiveParameters(o, skipFirstParam).Count(p => !p.IsOptional && !p.IsParamArray));
            var max = overloads.Max(o => GetEffectiveParameters(o, skipFirstParam) is var ps && ps.Any(p => p.IsParamArray) ? int.MaxValue : ps.Count);
            Error($"'{name}' expects {FormatParameterRange(min, max)}, but {FormatArgumentCount(argTypes.Count)} {(argTypes.Count == 1 ? "was" : "were")} given.", callLocation);
            return;
        }
        // If any count-matching overload fits, the call is accepted, even if the best choice later
        // ties.
        if (byCount.Any(o => ArgumentsFit(GetEffectiveParameters(o, skipFirstParam), argTypes, arguments, receiverType, name)))
            return;
        // With several count-matching candidates there is no single parameter list to blame, so
        // the message lists the argument types instead.
        if (byCount.Count > 1)
        {
            Error($"No overload of '{name}' accepts ({string.Join(", ", argTypes)}).", callLocation);
            return;
        }
        var parameters = GetEffectiveParameters(byCount[0], skipFirstParam);
        // With exactly one candidate, only the first mismatching argument is reported. Unknown
        // arguments are skipped so that an earlier error does not cascade.
        for (var i = 0; i < argTypes.Count; i++)
        {
            var parameterType = ParameterTypeAt(parameters, i, receiverType, name);
            if (parameterType is null || ReferenceEquals(argTypes[i], TypeSymbol.Unknown) || IsAssignableArgument(argTypes[i], parameterType, i, arguments))
                continue;
            TypeMismatchError($"Argument {i + 1} of '{name}' must be '{parameterType}', but it is '{argTypes[i]}'.", argTypes[i], parameterType,
                i < arguments.Count ? arguments[i].Location : callLocation, i < arguments.Count ? arguments[i] : null);
            return;
        }
    }

    /// <summary>
    /// The one overload the arguments fit best: every argument assignable, fewest conversions.
    /// False when none fits or two fit equally well.
    /// </summary>
    private bool TryFindExactCompatibleOverload(
        IReadOnlyList<MemberDescriptor> overloads,
        bool skipFirstParam,
        IReadOnlyList<TypeSymbol> argTypes,
        out MemberDescriptor? match,
        TypeSymbol? receiverType = null,
        string? callableName = null,
        IReadOnlyList<Expression>? arguments = null)
    {
        match = null;
        // The cost starts at int.MaxValue, so the first fitting overload always becomes the
        // current best.
        var bestCost = int.MaxValue;
        var tied = false;
        foreach (var overload in overloads)
        {
            var parameters = GetEffectiveParameters(overload, skipFirstParam);
            if (!AcceptsArgumentCount(parameters, argTypes.Count) || !ArgumentsFit(parameters, argTypes, arguments, receiverType, callableName))
                continue;
            // An overload that takes the arguments as written beats one that expands a ParamArray
            // or fills optional parameters.
            var cost = argTypes.Count == parameters.Count && !(parameters.Count > 0 && parameters[^1].IsParamArray) ? 0 : 1;
            for (var i = 0; i < argTypes.Count; i++)
                if (ParameterTypeAt(parameters, i, receiverType, callableName) is { } parameterType)
                    cost += GetImplicitConversionCost(argTypes[i], parameterType);
            // A strictly cheaper overload replaces the match and clears the tie. An equal cost
            // only sets the tie flag. With costs 2, 2, 1 the third overload wins untied; with
            // costs 0 and 0 the match is dropped.
            if (cost < bestCost)
            {
                (match, bestCost, tied) = (overload, cost, false);
            }
            else if (cost == bestCost)
            {
                tied = true;
            }
        }
        if (tied)
            match = null;
        return match != null;
    }

    private static bool AcceptsArgumentCount(IReadOnlyList<ParameterDescriptor> parameters, int count)
    {
        // Example: (a, Optional b) accepts 1 or 2 arguments, while (a, ParamArray rest) accepts 1
        // or more, because a ParamArray removes the upper bound.
        var required = parameters.Count(p => !p.IsOptional && !p.IsParamArray);
        return count >= required && (count <= parameters.Count || parameters.Any(p => p.IsParamArray));
    }

    private bool ArgumentsFit(IReadOnlyList<ParameterDescriptor> parameters, IReadOnlyList<TypeSymbol> argTypes,
        IReadOnlyList<Expression>? arguments, TypeSymbol? receiverType, string? callableName)
    {
        // An argument past the last parameter with no ParamArray disqualifies the overload. An
        // argument of Unknown type fits any parameter, so one unresolved argument does not rule
        // out every candidate.
        for (var i = 0; i < argTypes.Count; i++)
        {
            var parameterType = ParameterTypeAt(parameters, i, receiverType, callableName);
            if (parameterType is null)
                return false;
            if (!ReferenceEquals(argTypes[i], TypeSymbol.Unknown) && !IsAssignableArgument(argTypes[i], parameterType, i, arguments))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The type the i-th argument must have, as declared; a ParamArray takes every argument from
    /// its position on. A built-in container's Object parameters stay Object.
    /// </summary>
    private static TypeSymbol? ParameterTypeAt(IReadOnlyList<ParameterDescriptor> parameters, int index, TypeSymbol? receiverType, string? callableName)
    {
        // Only the last parameter absorbs extra arguments; a ParamArray in any other position is
        // treated as an ordinary parameter. For (x, ParamArray rest), index 0 maps to x and
        // indexes 1, 2, 3 all map to rest.
        if (index < parameters.Count && !(parameters[index].IsParamArray && index == parameters.Count - 1))
            return EffectiveArgumentParameterType(parameters[index]);
        return parameters.Count > 0 && parameters[^1].IsParamArray
            ? EffectiveArgumentParameterType(parameters[^1])
            : null;
    }

    private void RecordArgumentImplicitCasts(
        IReadOnlyList<TypeSymbol> argTypes,
        IReadOnlyList<Expression> arguments,
        MemberDescriptor descriptor,
        bool skipFirstParam,
        TypeSymbol? receiverType,
        string? callableName)
    {
        // Must run after an overload is selected, so the casts match the parameter types of that
        // overload.
        var parameters = GetEffectiveParameters(descriptor, skipFirstParam);
        // Stops at the shorter of argTypes and arguments, so a type without an expression never
        // gets a cast recorded.
        for (var i = 0; i < argTypes.Count && i < arguments.Count; i++)
            if (ParameterTypeAt(parameters, i, receiverType, callableName) is { } parameterType)
                RecordImplicitCastIfNeeded(arguments[i], argTypes[i], parameterType);
    }

    /// <summary>Records the chosen overload of a call, its runtime name, and the implicit casts of its arguments.</summary>
    private void TryRecordResolvedCallInfo(
        CallExpression expr,
        CallResolution resolution,
        IReadOnlyList<TypeSymbol> argTypes,
        IReadOnlyList<MemberDescriptor> overloads,
        GenericCallSpecialization? specialization,
        TypeSymbol? builtInReceiverType,
        string? callableName)
    {
        // A tied or unfitting call leaves every resolution table and cast record untouched.
        if (!TryFindExactCompatibleOverload(overloads, resolution.SkipFirstParam, argTypes, out var selected, builtInReceiverType, callableName, expr.Arguments))
            return;
        var isBuiltIn = resolution.Source is CallResolutionSource.BuiltInMethod or CallResolutionSource.BuiltInGlobalFunction or CallResolutionSource.BuiltInSuperMethod;
        // A bare-name call with no declaring type is a global function; a bare-name class or
        // module method has a declaring type, so it becomes Method.
        var targetKind = UnwrapGrouping(expr.Callee) switch
        {
            SuperExpression => ResolvedCallTargetKind.SuperMethod,
            VariableExpression when resolution.DeclaringTypeName is null => ResolvedCallTargetKind.GlobalFunction,
            _ => ResolvedCallTargetKind.Method
        };
        // OverrideRuntimeName takes precedence over a built name. The second argument is true only
        // for a built-in call whose first parameter is skipped.
        var exactName = selected!.OverrideRuntimeName ?? BuildExactMethodName(selected, resolution.SkipFirstParam && isBuiltIn);
        RecordArgumentImplicitCasts(argTypes, expr.Arguments, selected, resolution.SkipFirstParam, builtInReceiverType, callableName);
        // A source call is named by its exact overload; a built-in one by its runtime implementation.
        // Its arguments are lowered (a ParamArray packed) only for a non-generic target without
        // ByRef parameters.
        var parameters = GetEffectiveParameters(selected, resolution.SkipFirstParam);
        // Without a trailing ParamArray this is always false.
        var canLowerArguments = parameters.Count > 0 && parameters[^1].IsParamArray && !parameters.Any(p => p.IsByRef)
            && selected.TypeParameters.Count == 0 && specialization == null;
        _resolvedCalls[expr] = new ResolvedCallInfo
        {
            TargetKind = targetKind,
            // A plug-in's members are registered under their exact dispatch name (PluginCallIdentity).
            ExactMethodName = isBuiltIn && _builtInApiCatalog.PluginSurface?.IsPluginType(resolution.DeclaringTypeName ?? "") != true ? "" : exactName,
            CallableName = callableName ?? selected.Name,
            RuntimeCallableName = isBuiltIn ? selected.Name : "",
            DeclaringTypeName = resolution.DeclaringTypeName,
            CanLowerArguments = canLowerArguments,
            GenericTypeArguments = specialization?.Substitutions.Values.ToList() ?? (IReadOnlyList<TypeSymbol>)Array.Empty<TypeSymbol>(),
            GenericTypeArgumentTypeNames = specialization?.Substitutions.Values.Select(t => t.ToString()).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>()
        };
        _resolvedOverloads[expr] = new ResolvedOverloadInfo
        {
            SelectedOverload = selected,
            Overloads = overloads,
            DeclaringTypeName = resolution.DeclaringTypeName!,
            CallableName = callableName ?? selected.Name,
            RuntimeName = exactName,
            IsBuiltIn = isBuiltIn,
            IsExtensionMethod = resolution.SkipFirstParam,
            ExtensionDeclaringTypeName = resolution.SkipFirstParam ? resolution.DeclaringTypeName : null,
            TargetKind = targetKind
        };
        _resolvedCallDisplayNames[expr] = callableName ?? selected.Name;
    }

    /// <summary>The return type of the overload the arguments select, as a caller sees it.</summary>
    private bool TryResolveExactCallReturnType(CallExpression expr, CallResolution resolution, IReadOnlyList<TypeSymbol> argTypes, out TypeSymbol returnType)
    {
        returnType = TypeSymbol.Unknown;
        // The receiver type is supplied only for built-in method calls, so container substitution
        // of the return type happens only there.
        var receiverType = TryGetBuiltInReceiverType(expr, resolution);
        if (!TryFindExactCompatibleOverload(resolution.Overloads, resolution.SkipFirstParam, argTypes, out var selected, receiverType, null, expr.Arguments))
            return false;
        returnType = CallerVisibleReturnType(selected!, receiverType);
        return true;
    }

    private bool TryResolveSpecializedCallReturnType(
        GenericCallSpecialization specialization,
        bool skipFirstParam,
        IReadOnlyList<TypeSymbol> argTypes,
        IReadOnlyList<Expression> arguments,
        out TypeSymbol returnType)
    {
        returnType = TypeSymbol.Unknown;
        if (!TryFindExactCompatibleOverload(specialization.Overloads, skipFirstParam, argTypes, out var selected, null, null, arguments))
            return false;
        returnType = CallerVisibleReturnType(selected!, null);
        return true;
    }

    private static TypeSymbol CallerVisibleReturnType(MemberDescriptor overload, TypeSymbol? receiverType)
    {
        // When SubstituteContainerType returns null, the declared type stands. An async overload's
        // type is then mapped through GetCallerVisibleAsyncReturnType, after any substitution.
        var type = receiverType != null ? SubstituteContainerType(receiverType, overload.Type, overload.Name) ?? overload.Type : overload.Type;
        return overload.IsAsync ? GetCallerVisibleAsyncReturnType(type) : type;
    }

    /// <summary>Records the constructor a New expression selects, under the type that declares it.</summary>
    private void TryRecordResolvedConstructorInfo(
        NewExpression expr,
        IReadOnlyList<MemberDescriptor> overloads,
        IReadOnlyList<TypeSymbol> argTypes,
        string className,
        TypeSymbol classType,
        string? declaringTypeName)
    {
        // Constructors never skip a first parameter, and they use the class name plus "
        // constructor" as the callable name in the parameter lookups.
        if (!TryFindExactCompatibleOverload(overloads, false, argTypes, out var selected, classType, className + " constructor", expr.Arguments))
            return;
        RecordArgumentImplicitCasts(argTypes, expr.Arguments, selected!, false, classType, className + " constructor");
        var exactName = BuildExactMethodName(selected!);
        _resolvedConstructors[expr] = new ResolvedCallInfo
        {
            TargetKind = ResolvedCallTargetKind.Constructor,
            ExactMethodName = exactName,
            CallableName = "Constructor",
            DeclaringTypeName = declaringTypeName ?? className,
            CanLowerArguments = selected!.Parameters.Count > 0 && selected.Parameters[^1].IsParamArray && !selected.Parameters.Any(p => p.IsByRef)
        };
        _resolvedConstructorOverloads[expr] = new ResolvedOverloadInfo
        {
            SelectedOverload = selected!,
            Overloads = overloads,
            DeclaringTypeName = declaringTypeName ?? className,
            CallableName = "Constructor",
            RuntimeName = exactName,
            // A class compiled from source declares its own constructors; any other comes from the catalogue.
            IsBuiltIn = !_classMethodSignatures.ContainsKey(declaringTypeName ?? className),
            TargetKind = ResolvedCallTargetKind.Constructor
        };
    }

    /// <summary>Checks an expression with a dot-shorthand context, so ".Red" next to a Colour resolves against Colour.</summary>
    private TypeSymbol CheckContextualShorthandExpression(Expression expression, TypeSymbol contextType)
    {
        var saved = _environment.ExpectedDotShorthandType;
        // An Unknown context leaves any outer shorthand type in force rather than clearing it.
        if (!ReferenceEquals(contextType, TypeSymbol.Unknown))
            _environment.ExpectedDotShorthandType = contextType;
        try
        {
            return CheckValueExpression(expression);
        }
        finally
        {
            // Restored in finally so that nested contexts unwind correctly even when checking
            // throws.
            _environment.ExpectedDotShorthandType = saved;
        }
    }

    /// <summary>Folds + - * / of two numeric constants; integer arithmetic is checked for overflow.</summary>
    private ConstantEvaluationStatus EvaluateNumericBinary(BinaryExpression binary, out object value, out string error)
    {
        // On any failure the out value stays 0L, a long.
        value = 0L;
        var leftStatus = EvaluateNumericConstant(binary.Left, out var left, out error);
        // Each operand must fold successfully; the first failing status is returned unchanged,
        // along with its error text.
        if (leftStatus != ConstantEvaluationStatus.Success)
            return leftStatus;
        var rightStatus = EvaluateNumericConstant(binary.Right, out var right, out error);
        if (rightStatus != ConstantEvaluationStatus.Success)
            return rightStatus;
        try
        {
            // Two longs use checked integer arithmetic, except for division, which always goes
            // through doubles. So 7 / 2 folds to 3.5, not 3.
            if (left is long l && right is long r && binary.Operator.Type is not TokenType.Slash)
            {
                switch (binary.Operator.Type)
                {
                    case TokenType.Plus: value = checked(l + r); return ConstantEvaluationStatus.Success;
                    case TokenType.Minus: value = checked(l - r); return ConstantEvaluationStatus.Success;
                    case TokenType.Star: value = checked(l * r); return ConstantEvaluationStatus.Success;
                    // Any other operator between two longs is not a constant here.
                    default: return ConstantEvaluationStatus.NotConstant;
                }
            }
            // Mixed operands are folded as doubles. Double arithmetic raises no overflow exception
            // and gives infinity instead, for example 1e308 * 10.
            double a = ToDouble(left), b = ToDouble(right);
            switch (binary.Operator.Type)
            {
                case TokenType.Plus: value = a + b; return ConstantEvaluationStatus.Success;
                case TokenType.Minus: value = a - b; return ConstantEvaluationStatus.Success;
                case TokenType.Star: value = a * b; return ConstantEvaluationStatus.Success;
                case TokenType.Slash:
                    // Only division is guarded; the comparison is also true for -0.0.
                    if (b == 0)
                    {
                        error = "Division by zero.";
                        return ConstantEvaluationStatus.Invalid;
                    }
                    value = a / b;
                    return ConstantEvaluationStatus.Success;
                default:
                    return ConstantEvaluationStatus.NotConstant;
            }
        }
        catch (OverflowException overflow)
        {
            // Only the checked long operations throw here, for example long.MaxValue + 1. The
            // exception's message becomes the error, with status Invalid.
            error = overflow.Message;
            return ConstantEvaluationStatus.Invalid;
        }
    }
}
