/*
 * Turns call expressions, by-ref arguments, generic type arguments, member reads and writes, and
 * literal expressions into stack bytecode. Calls that the type checker resolved to a module method
 * or a global function push their callee global, then the arguments, then any runtime generic type
 * arguments, and then an invoke or call opcode carrying the counts. By-ref arguments are turned
 * into references before the callee is pushed. They are passed by duplicating those references,
 * and after the call the dereferenced values are written back to the original variables or
 * properties and the references are collapsed away beneath the result. Every decision reads the
 * shared `_typeCheckResult` tables and the parameter maps keyed by callable name.
 */
using Telsaren.Compiler;

namespace Telsaren.VM;

public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// Emits a call to a module method whose declaring module comes from either the resolved
    /// overload or the resolved runtime member call; it returns false before emitting anything when
    /// neither names a known module, so the caller can fall back to a general call.
    /// </summary>
    private bool TryEmitResolvedModuleMethodCall(CallExpression expr)
    {
        if (expr.Callee is not VariableExpression callee || _typeCheckResult == null)
        {
            return false;
        }

        var resolved = _typeCheckResult.ResolvedOverloads.GetValueOrDefault(expr);
        var runtimeCall = _typeCheckResult.ResolvedRuntimeMemberCalls.GetValueOrDefault(expr);
        // The overload resolution is preferred; the runtime member call is consulted only when the
        // overload is missing or does not target a method.
        var declaringModuleName = resolved?.TargetKind == ResolvedCallTargetKind.Method
            ? resolved.DeclaringTypeName
            : runtimeCall?.TargetKind == ResolvedCallTargetKind.Method
                ? runtimeCall.DeclaringType
                : null;
        if (declaringModuleName == null || !_typeCheckResult.ModuleNames.Contains(declaringModuleName))
        {
            return false;
        }

        var hasRuntimeGenericTypeArguments = HasRuntimeGenericTypeArguments(expr, out var runtimeGenericTypeNames);
        var hasByRefParameters = TryGetByRefCallableParameters(expr, out var moduleByRefFlags);
        IReadOnlyList<Parameter> loweredParameters = Array.Empty<Parameter>();
        // Lowering, meaning filling defaults and packing ParamArray arguments, is skipped whenever
        // any parameter is by-ref, because by-ref calls pass arguments through the
        // duplicated-reference path instead.
        var canLowerArguments = !hasByRefParameters && TryGetLowerableCallInfo(expr, out _, out loweredParameters);
        // The references must be pushed before the module global so that they sit below the
        // callee, its arguments and later the result, where CollapseBelowTop can remove them.
        var byRefTemps = hasByRefParameters ? EmitByRefArgumentTemps(expr.Arguments, moduleByRefFlags) : null;

        EmitOpCode(OpCode.GetGlobal, expr.Location);
        EmitUInt16(MakeConstant(declaringModuleName, expr.Location), expr.Location);
        // Exactly one argument strategy runs, and the by-ref strategy takes priority. Each
        // strategy returns how many values it pushed, and that count becomes the invoke operand.
        var argumentCount = byRefTemps != null
            ? EmitCallArguments(expr.Arguments, byRefTemps)
            : canLowerArguments
                ? EmitLoweredArguments(expr.Arguments, loweredParameters, expr.Location)
                : EmitCallArguments(expr.Arguments);
        var methodName = GetSpecializedMethodName(expr, callee.Name.Lexeme);

        // Generic type argument values are pushed after the ordinary arguments, and InvokeGeneric
        // carries both counts, the argument count first.
        if (hasRuntimeGenericTypeArguments)
        {
            var genericArgumentCount = EmitRuntimeGenericTypeArguments(runtimeGenericTypeNames, expr.Location);
            EmitOpCode(OpCode.InvokeGeneric, expr.Location);
            EmitUInt16(MakeConstant(methodName, expr.Location), expr.Location);
            EmitArgCount(argumentCount, expr.Location);
            EmitArgCount(genericArgumentCount, expr.Location);
        }
        else
        {
            // InvokeExact is used only when the arguments were lowered to match the parameter
            // list.
            EmitOpCode(canLowerArguments ? OpCode.InvokeExact : OpCode.Invoke, expr.Location);
            EmitUInt16(MakeConstant(methodName, expr.Location), expr.Location);
            EmitArgCount(argumentCount, expr.Location);
        }

        // After the call the stack holds the references with the result on top; the writebacks
        // copy values out and then drop the references.
        if (byRefTemps != null)
        {
            EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
        }

        return true;
    }

    /// <summary>
    /// Emits a call to a global function that the type checker resolved to a non-blank runtime
    /// callable name. It follows the same order as the module method path: by-ref references,
    /// callee global, arguments, generic type arguments, call opcode, writebacks.
    /// </summary>
    private bool TryEmitResolvedGlobalFunctionCall(CallExpression expr)
    {
        if (expr.Callee is not VariableExpression callee)
        {
            return false;
        }

        if (_typeCheckResult == null || !_typeCheckResult.ResolvedCalls.TryGetValue(expr, out var resolved))
        {
            return false;
        }

        if (resolved.TargetKind != ResolvedCallTargetKind.GlobalFunction ||
            string.IsNullOrWhiteSpace(resolved.RuntimeCallableName))
        {
            return false;
        }

        var hasRuntimeGenericTypeArguments = HasRuntimeGenericTypeArguments(expr, out var runtimeGenericTypeNames);
        var hasByRefParameters = TryGetByRefCallableParameters(expr, out var globalByRefFlags);
        IReadOnlyList<Parameter> loweredParameters = Array.Empty<Parameter>();
        var canLowerArguments = !hasByRefParameters && TryGetLowerableCallInfo(expr, out _, out loweredParameters);
        var byRefTemps = hasByRefParameters ? EmitByRefArgumentTemps(expr.Arguments, globalByRefFlags) : null;

        EmitOpCode(OpCode.GetGlobal, expr.Location);
        EmitUInt16(MakeConstant(resolved.RuntimeCallableName, expr.Location), expr.Location);
        var argumentCount = byRefTemps != null
            ? EmitCallArguments(expr.Arguments, byRefTemps)
            : canLowerArguments
                ? EmitLoweredArguments(expr.Arguments, loweredParameters, expr.Location)
                : EmitCallArguments(expr.Arguments);

        // CallGeneric takes the argument count and then the generic argument count, mirroring
        // InvokeGeneric but without a method name operand.
        if (hasRuntimeGenericTypeArguments)
        {
            var genericArgumentCount = EmitRuntimeGenericTypeArguments(runtimeGenericTypeNames, expr.Location);
            EmitOpCode(OpCode.CallGeneric, expr.Location);
            EmitArgCount(argumentCount, expr.Location);
            EmitArgCount(genericArgumentCount, expr.Location);
        }
        else
        {
            EmitOpCode(canLowerArguments ? OpCode.Call : OpCode.Call, expr.Location);
            EmitArgCount(argumentCount, expr.Location);
        }

        if (byRefTemps != null)
        {
            EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
        }

        return true;
    }

    /// <summary>
    /// Plain path: each argument is evaluated left to right and leaves one value, so the count
    /// returned equals the number of arguments.
    /// </summary>
    private int EmitCallArguments(IReadOnlyList<Expression> arguments)
    {
        foreach (var argument in arguments)
        {
            EmitExpression(argument);
        }

        return arguments.Count;
    }

    /// <summary>
    /// Passes by-ref arguments by duplicating their already-pushed references instead of evaluating
    /// the variable again; other arguments are evaluated normally.
    /// </summary>
    private int EmitCallArguments(IReadOnlyList<Expression> arguments, IReadOnlyDictionary<int, ByRefStackTemp> byRefTemps)
    {
        // DupAt measures distance from the top of the stack, where 0 is the top. baseDistance
        // starts at 1 to step over the callee and then grows by one for each argument already
        // pushed.
        var baseDistance = 1;

        for (var i = 0; i < arguments.Count; i++)
        {
            if (byRefTemps.TryGetValue(i, out var temp))
            {
                // Example with two references r0 and r1 below the callee: at argument 0 with
                // temp.Index 0 the distance is 1 + 2 - 1 - 0 = 2, which reaches r0 beneath r1 and
                // the callee. At argument 1 with Index 1 the distance is 2 + 2 - 1 - 1 = 2, which
                // now reaches r1 beneath the callee and the first argument.
                var distance = baseDistance + byRefTemps.Count - 1 - temp.Index;
                EmitOpCode(OpCode.DupAt, arguments[i].Location);
                EmitUInt16((ushort)distance, arguments[i].Location);
            }
            else
            {
                EmitExpression(arguments[i]);
            }

            baseDistance += 1;
        }

        return arguments.Count;
    }

    /// <summary>
    /// Checks whether the callee of a call expression supports ByRef parameters
    /// and, if so, provides the per-argument by-ref flags.
    /// </summary>
    private bool TryGetByRefCallableParameters(CallExpression expr, out IReadOnlyList<bool> byRefParameters)
    {
        byRefParameters = [];

        // An overload resolved for this call takes precedence over the static call tables. For an
        // extension method, the first declared parameter is the receiver rather than a call
        // argument, so it is skipped to keep the flags aligned with argument positions.
        if (_typeCheckResult?.ResolvedOverloads.TryGetValue(expr, out var resolved) == true)
        {
            var selected = resolved.SelectedOverload.Parameters;
            var parameterOffset = resolved.IsExtensionMethod && selected.Count > 0 ? 1 : 0;
            byRefParameters = selected.Skip(parameterOffset).Select(parameter => parameter.IsByRef).ToArray();
            return byRefParameters.Any(isByRef => isByRef);
        }

        // This point is reached only when there is no resolved overload. Global functions are
        // looked up by runtime name, falling back to the callable name; methods and super methods
        // are looked up by declaring type and exact method name.
        if (_typeCheckResult?.ResolvedCalls.TryGetValue(expr, out var staticResolved) != true || staticResolved is null)
        {
            return false;
        }

        IReadOnlyList<Parameter> parameters;

        switch (staticResolved.TargetKind)
        {
            case ResolvedCallTargetKind.GlobalFunction:
                if (!_globalCallableParameters.TryGetValue(
                        string.IsNullOrEmpty(staticResolved.RuntimeCallableName) ? staticResolved.CallableName : staticResolved.RuntimeCallableName,
                        out parameters!))
                    return false;
                break;

            case ResolvedCallTargetKind.SuperMethod:
            case ResolvedCallTargetKind.Method:
                if (staticResolved.DeclaringTypeName == null || string.IsNullOrEmpty(staticResolved.ExactMethodName))
                    return false;
                if (!_memberCallableParameters.TryGetValue(
                        MakeCallableKey(staticResolved.DeclaringTypeName, staticResolved.ExactMethodName),
                        out parameters!))
                    return false;
                break;

            default:
                return false;
        }

        // The returned flags are indexed by argument position. The method returns true only if at
        // least one parameter is by-ref, and an empty list gives false.
        byRefParameters = parameters.Select(parameter => parameter.IsByRef).ToArray();
        return byRefParameters.Any(isByRef => isByRef);
    }

    /// <summary>
    /// Pushes one reference for each by-ref argument, in argument order, and maps the argument
    /// index to a temp whose Index is that reference's position in the pushed sequence.
    /// </summary>
    private Dictionary<int, ByRefStackTemp> EmitByRefArgumentTemps(IReadOnlyList<Expression> arguments, IReadOnlyList<bool> byRefParameters)
    {
        var temps = new Dictionary<int, ByRefStackTemp>();

        for (var index = 0; index < arguments.Count; index++)
        {
            // Arguments beyond the known parameter flags, or arguments to value parameters, get no
            // reference and are later evaluated normally.
            if (index >= byRefParameters.Count || !byRefParameters[index])
            {
                continue;
            }

            var argument = arguments[index];
            if (argument is not VariableExpression variable)
            {
                // After an error nothing is pushed and no temp is recorded, so temps.Count still
                // matches the number of references actually on the stack.
                Error("ByRef argument must be a variable.", argument);
                continue;
            }

            ResolvedModuleMemberInfo? moduleMember = null;
            if (_typeCheckResult?.ResolvedModuleMembers.TryGetValue(variable, out var resolvedModuleMember) == true)
            {
                moduleMember = resolvedModuleMember;
            }

            // Module members that the type checker marks readonly cannot receive a reference; they
            // are reported and skipped like a non-variable argument.
            if (moduleMember?.IsReadonly == true)
            {
                Error($"Cannot pass constant '{variable.Name.Lexeme}' ByRef.", argument.Location);
                continue;
            }

            // The current value is loaded, through the module member if one resolves and by name
            // otherwise, and then wrapped by MakeRef.
            if (!TryEmitResolvedModuleMemberGet(variable, argument.Location))
            {
                EmitNamedVariable(variable.Name.Lexeme, argument.Location);
            }

            EmitOpCode(OpCode.MakeRef, argument.Location);
            temps[index] = new ByRefStackTemp(temps.Count, variable.Name.Lexeme, moduleMember);
        }

        return temps;
    }

    /// <summary>
    /// Runs after the call, with the references below the result. Each reference is dereferenced
    /// and stored back into its source, and then CollapseBelowTop removes the references, leaving
    /// the result on top.
    /// </summary>
    private void EmitByRefWritebacksAndCollapse(int argumentCount, IReadOnlyDictionary<int, ByRefStackTemp> byRefTemps, SourceLocation loc)
    {
        for (var argumentIndex = 0; argumentIndex < argumentCount; argumentIndex++)
        {
            if (!byRefTemps.TryGetValue(argumentIndex, out var temp))
            {
                continue;
            }

            // With the result on top, the reference at Index i is byRefTemps.Count - i slots down.
            // For example, with two references, Index 1 is at distance 1 and Index 0 is at
            // distance 2.
            var distance = 1 + byRefTemps.Count - 1 - temp.Index;
            if (TryEmitByRefPropertyReceiver(temp.OriginalName, temp.ModuleMember, loc, out var propertyName))
            {
                // The receiver pushed just before this adds one stack slot, so the distance to the
                // reference grows by one.
                EmitOpCode(OpCode.DupAt, loc);
                EmitUInt16((ushort)(distance + 1), loc);
                EmitOpCode(OpCode.Deref, loc);
                // SetProperty takes the receiver and the dereferenced value, and the Pop discards
                // what the assignment leaves, so each writeback is stack-neutral.
                EmitOpCode(OpCode.SetProperty, loc);
                EmitUInt16(MakeConstant(propertyName, loc), loc);
                EmitOpCode(OpCode.Pop, loc);
            }
            else
            {
                EmitOpCode(OpCode.DupAt, loc);
                EmitUInt16((ushort)distance, loc);
                EmitOpCode(OpCode.Deref, loc);
                EmitSetNamedVariable(temp.OriginalName, loc);
                EmitOpCode(OpCode.Pop, loc);
            }
        }

        EmitOpCode(OpCode.CollapseBelowTop, loc);
        EmitArgCount(byRefTemps.Count, loc);
    }

    /// <summary>
    /// Decides whether a by-ref source is a property rather than a plain variable and, if so,
    /// pushes its receiver. The receiver is the declaring module global for module members, the
    /// current class global for implicit shared members, and self for implicit instance properties.
    /// </summary>
    private bool TryEmitByRefPropertyReceiver(
        string name,
        ResolvedModuleMemberInfo? moduleMember,
        SourceLocation loc,
        out string propertyName)
    {
        // The property name is the resolved module member name when there is one, and otherwise
        // the name as written.
        propertyName = moduleMember?.MemberName ?? name;

        if (moduleMember != null || IsImplicitSharedMember(name))
        {
            EmitOpCode(OpCode.GetGlobal, loc);
            EmitUInt16(MakeConstant(moduleMember?.DeclaringModuleName ?? _currentClass!.Name, loc), loc);
            return true;
        }

        // A false return means nothing was pushed and the caller stores the value by variable
        // name.
        if (!IsImplicitProperty(name))
        {
            return false;
        }

        EmitSelfValue(loc);
        return true;
    }

    /// <summary>
    /// Variant of the by-ref setup that keeps each reference in a hidden local rather than
    /// addressing it by stack distance. The writebacks then read the local's slot, so later stack
    /// growth does not change how the reference is found.
    /// </summary>
    private Dictionary<int, ByRefLocalTemp> EmitByRefArgumentLocals(IReadOnlyList<Expression> arguments, IReadOnlyList<Parameter> parameters)
    {
        var temps = new Dictionary<int, ByRefLocalTemp>();

        for (var index = 0; index < arguments.Count; index++)
        {
            if (index >= parameters.Count || !parameters[index].IsByRef)
            {
                continue;
            }

            var argument = arguments[index];
            if (argument is not VariableExpression variable)
            {
                Error("ByRef argument must be a variable.", argument);
                continue;
            }

            ResolvedModuleMemberInfo? moduleMember = null;
            if (_typeCheckResult?.ResolvedModuleMembers.TryGetValue(variable, out var resolvedModuleMember) == true)
            {
                moduleMember = resolvedModuleMember;
            }

            if (moduleMember?.IsReadonly == true)
            {
                Error($"Cannot pass constant '{variable.Name.Lexeme}' ByRef.", argument.Location);
                continue;
            }

            if (!TryEmitResolvedModuleMemberGet(variable, argument.Location))
            {
                EmitNamedVariable(variable.Name.Lexeme, argument.Location);
            }

            EmitOpCode(OpCode.MakeRef, argument.Location);
            // The argument index in the hidden name keeps two by-ref arguments that use the same
            // variable distinct.
            var hiddenName = $"$byref_{index}_{variable.Name.Lexeme}";
            // The local is declared right after MakeRef, and its resolved slot is recorded for
            // EmitByRefLocalWritebacks.
            DeclareLocal(hiddenName, argument.Location, isConst: false);
            temps[index] = new ByRefLocalTemp(ResolveLocal(hiddenName), variable.Name.Lexeme, moduleMember);
        }

        return temps;
    }

    /// <summary>
    /// Writes each hidden local's dereferenced value back to its original variable or property, in
    /// argument order. Each writeback ends with a Pop, so nothing is left on the stack and no
    /// collapse step is needed.
    /// </summary>
    private void EmitByRefLocalWritebacks(int argumentCount, IReadOnlyDictionary<int, ByRefLocalTemp> byRefLocals, SourceLocation loc)
    {
        for (var argumentIndex = 0; argumentIndex < argumentCount; argumentIndex++)
        {
            if (!byRefLocals.TryGetValue(argumentIndex, out var temp))
            {
                continue;
            }

            if (TryEmitByRefPropertyReceiver(temp.OriginalName, temp.ModuleMember, loc, out var propertyName))
            {
                EmitGetLocal(temp.Slot, loc);
                EmitOpCode(OpCode.Deref, loc);
                EmitOpCode(OpCode.SetProperty, loc);
                EmitUInt16(MakeConstant(propertyName, loc), loc);
            }
            else
            {
                EmitGetLocal(temp.Slot, loc);
                EmitOpCode(OpCode.Deref, loc);
                EmitSetNamedVariable(temp.OriginalName, loc);
            }

            EmitOpCode(OpCode.Pop, loc);
        }
    }

    /// <summary>
    /// Decides whether a call needs generic type values pushed at run time. The built-in
    /// Task.FromResult is always excluded; names recorded by the type checker come next; otherwise
    /// the explicit type arguments written in the call are used.
    /// </summary>
    private bool HasRuntimeGenericTypeArguments(CallExpression expr, out IReadOnlyList<string> typeNames)
    {
        if (_typeCheckResult?.ResolvedOverloads.TryGetValue(expr, out var resolved) == true &&
            resolved.IsBuiltIn &&
            resolved.DeclaringTypeName == "Task" &&
            resolved.CallableName == "FromResult")
        {
            typeNames = Array.Empty<string>();
            return false;
        }

        if (_typeCheckResult?.ResolvedCalls.TryGetValue(expr, out var resolvedCall) == true &&
            resolvedCall.GenericTypeArgumentTypeNames.Count > 0)
        {
            typeNames = resolvedCall.GenericTypeArgumentTypeNames;
            return true;
        }

        if (expr.TypeArguments is { Count: > 0 } typeArguments)
        {
            typeNames = typeArguments.Select(RuntimeTypeNameForGenericArgument).ToList();
            return true;
        }

        typeNames = [];
        return false;
    }

    /// <summary>
    /// Keeps only the part of the lexeme before "(Of " (case-insensitive): "List(Of Integer)"
    /// yields "List", and a lexeme without it is returned unchanged.
    /// </summary>
    private static string RuntimeTypeNameForGenericArgument(Token typeArgument)
    {
        var lexeme = typeArgument.Lexeme;
        var dependentTypeIndex = lexeme.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        return dependentTypeIndex >= 0 ? lexeme[..dependentTypeIndex] : lexeme;
    }

    /// <summary>
    /// Type parameters of an enclosing generic callable are read with GetGenericType; every other
    /// name is pushed as a global. Each name pushes one value, so the return value equals the
    /// number of names.
    /// </summary>
    private int EmitRuntimeGenericTypeArguments(IReadOnlyList<string> typeNames, SourceLocation loc)
    {
        foreach (var typeName in typeNames)
        {
            if (IsRuntimeGenericTypeParameter(typeName))
            {
                EmitRuntimeGenericTypeParameter(typeName, loc);
                continue;
            }

            EmitOpCode(OpCode.GetGlobal, loc);
            EmitUInt16(MakeConstant(typeName, loc), loc);
        }

        return typeNames.Count;
    }

    private bool IsRuntimeGenericTypeParameter(string name) => _runtimeGenericTypeParameters.Contains(name);

    private void EmitRuntimeGenericTypeParameter(string name, SourceLocation loc)
    {
        EmitOpCode(OpCode.GetGenericType, loc);
        EmitUInt16(MakeConstant(name, loc), loc);
    }

    /// <summary>
    /// Records the generic parameter names of the callable being compiled, both in the set that
    /// IsRuntimeGenericTypeParameter consults and on the current function. A null or empty list
    /// changes nothing.
    /// </summary>
    private void SetRuntimeGenericTypeParameters(List<GenericTypeParameter>? typeParameters)
    {
        if (typeParameters is not { Count: > 0 })
        {
            return;
        }

        // UnionWith adds to names already collected and does not replace them.
        _runtimeGenericTypeParameters.UnionWith(typeParameters.Select(tp => tp.Name.Lexeme));
        _function.GenericTypeParameterNames = typeParameters.Select(tp => tp.Name.Lexeme).ToArray();
    }

    /// <summary>
    /// Succeeds only when the type checker marked the call as lowerable and a parameter list is
    /// registered for its target. On failure, resolved is a fresh default object and parameters is
    /// empty.
    /// </summary>
    private bool TryGetLowerableCallInfo(
        CallExpression expr,
        out ResolvedCallInfo resolved,
        out IReadOnlyList<Parameter> parameters)
    {
        resolved = new ResolvedCallInfo();
        parameters = [];
        if (_typeCheckResult?.ResolvedCalls.TryGetValue(expr, out var call) != true || call is null || !call.CanLowerArguments)
        {
            return false;
        }

        resolved = call;
        switch (resolved.TargetKind)
        {
            case ResolvedCallTargetKind.GlobalFunction:
                if (_globalCallableParameters.TryGetValue(string.IsNullOrEmpty(resolved.RuntimeCallableName) ? resolved.CallableName : resolved.RuntimeCallableName, out var globalParams) && globalParams != null)
                {
                    parameters = globalParams;
                    return true;
                }
                break;
            case ResolvedCallTargetKind.SuperMethod:
            case ResolvedCallTargetKind.Method:
                if (resolved.DeclaringTypeName != null && !string.IsNullOrEmpty(resolved.ExactMethodName) &&
                    _memberCallableParameters.TryGetValue(MakeCallableKey(resolved.DeclaringTypeName, resolved.ExactMethodName), out var methodParams) && methodParams != null)
                {
                    parameters = methodParams;
                    return true;
                }
                break;
        }

        return false;
    }

    /// <summary>
    /// Constructor counterpart of TryGetLowerableCallInfo. It requires a declaring type and an
    /// exact method name, and looks up the parameters in the constructor table.
    /// </summary>
    private bool TryGetLowerableConstructorInfo(
        NewExpression expr,
        out ResolvedCallInfo resolved,
        out IReadOnlyList<Parameter> parameters)
    {
        resolved = new ResolvedCallInfo();
        parameters = [];
        if (_typeCheckResult?.ResolvedConstructors.TryGetValue(expr, out var call) != true || call is null || !call.CanLowerArguments)
        {
            return false;
        }

        resolved = call;
        if (resolved.DeclaringTypeName == null || string.IsNullOrEmpty(resolved.ExactMethodName))
        {
            return false;
        }

        if (_constructorCallableParameters.TryGetValue(MakeCallableKey(resolved.DeclaringTypeName, resolved.ExactMethodName), out var constructorParams) && constructorParams != null)
        {
            parameters = constructorParams;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pushes one value per fixed parameter, taking the argument, else its default expression, else
    /// Nothing. The remaining arguments are then packed into an array when there is a ParamArray
    /// parameter.
    /// </summary>
    private int EmitLoweredArguments(
        IReadOnlyList<Expression> originalArguments,
        IReadOnlyList<Parameter> parameters,
        SourceLocation loc)
    {
        var paramArrayIndex = FindParamArrayIndex(parameters);
        // Example: for parameters (a, b = 5, ParamArray rest) and arguments (x, y, z), fixedCount
        // is 2. The code emits x and y, then z packed as an array of 1, and returns 3. With only
        // (x), it emits x, then 5, then an empty array.
        var fixedCount = paramArrayIndex >= 0 ? paramArrayIndex : parameters.Count;

        for (var i = 0; i < fixedCount; i++)
        {
            if (i < originalArguments.Count)
            {
                EmitExpression(originalArguments[i]);
            }
            else if (parameters[i].DefaultValue != null)
            {
                EmitExpression(parameters[i].DefaultValue!);
            }
            else
            {
                EmitOpCode(OpCode.Nothing, loc);
            }
        }

        if (paramArrayIndex >= 0)
        {
            for (var i = paramArrayIndex; i < originalArguments.Count; i++)
            {
                EmitExpression(originalArguments[i]);
            }

            EmitOpCode(OpCode.Array, loc);
            // Math.Max keeps the element count at zero when fewer arguments than fixed parameters
            // were given.
            EmitSlot(Math.Max(0, originalArguments.Count - paramArrayIndex), loc);
            return fixedCount + 1;
        }

        return fixedCount;
    }

    /// <summary>
    /// Returns the position of the first ParamArray parameter, or -1 if there is none.
    /// </summary>
    private static int FindParamArrayIndex(IReadOnlyList<Parameter> parameters)
    {
        for (var i = 0; i < parameters.Count; i++)
        {
            if (parameters[i].IsParamArray)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The target kind is checked before the object is emitted, so returning false leaves nothing
    /// on the stack and the caller emits the object itself.
    /// </summary>
    private bool TryEmitSpecializedGet(GetExpression expr)
    {
        // Only field-slot reads and count reads are specialized; any other resolution falls
        // through to the generic property access in VisitGet.
        if (_typeCheckResult?.ResolvedGets.TryGetValue(expr, out var resolved) != true || resolved is null ||
            resolved.TargetKind is not (ResolvedMemberAccessTargetKind.FieldSlot or ResolvedMemberAccessTargetKind.Count))
        {
            return false;
        }

        EmitExpression(expr.Object);

        switch (resolved.TargetKind)
        {
            case ResolvedMemberAccessTargetKind.FieldSlot:
                // GetFieldSlot reads the field by the slot index that the type checker computed,
                // rather than looking it up by name.
                EmitOpCode(OpCode.GetFieldSlot, expr.Location);
                EmitSlot(resolved.FieldSlot, expr.Location);
                return true;
            case ResolvedMemberAccessTargetKind.Count:
                EmitOpCode(OpCode.Count, expr.Location);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only assignments resolved to a field slot are specialized; otherwise nothing is emitted and
    /// false is returned. The object is pushed first, then the value, then SetFieldSlot with the
    /// slot index.
    /// </summary>
    private bool TryEmitSpecializedSet(SetExpression expr)
    {
        if (_typeCheckResult?.ResolvedSets.TryGetValue(expr, out var resolved) != true || resolved is null)
        {
            return false;
        }

        if (resolved.TargetKind != ResolvedMemberAccessTargetKind.FieldSlot)
        {
            return false;
        }

        EmitExpression(expr.Object);
        EmitExpression(expr.Value);
        EmitOpCode(OpCode.SetFieldSlot, expr.Location);
        EmitSlot(resolved.FieldSlot, expr.Location);
        return true;
    }

    /// <summary>
    /// Starts from an empty string constant and applies Add after each part, so n parts produce n
    /// Add operations. With no parts, only the constant is pushed.
    /// </summary>
    public VoidReturn VisitInterpolatedString(InterpolatedStringExpression expr)
    {
        EmitConstant("", expr.Location);

        foreach (var part in expr.Parts)
        {
            EmitExpression(part);
            EmitOpCode(OpCode.Add, expr.Location);
        }

        return VoidReturn.Instance;
    }

    /// <summary>
    /// Elements are pushed in order, and the Array operand gives the element count to gather from
    /// the stack.
    /// </summary>
    public VoidReturn VisitArrayLiteral(ArrayLiteralExpression expr)
    {
        foreach (var element in expr.Elements)
        {
            EmitExpression(element);
        }

        EmitOpCode(OpCode.Array, expr.Location);
        EmitSlot(expr.Elements.Count, expr.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Each entry pushes its key and then its value, so the stack holds 2 × Entries.Count values.
    /// The Dictionary operand is the entry count, not the value count.
    /// </summary>
    public VoidReturn VisitDictionaryLiteral(DictionaryLiteralExpression expr)
    {
        foreach (var (keyExpr, valueExpr) in expr.Entries)
        {
            EmitExpression(keyExpr);
            EmitExpression(valueExpr);
        }

        EmitOpCode(OpCode.Dictionary, expr.Location);
        EmitSlot(expr.Entries.Count, expr.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Tries the access forms in a fixed order: a resolved type name, the Me property check, an
    /// enum member, a specialized field or count read, and finally a property read by name on
    /// either a type global or the evaluated object.
    /// </summary>
    public VoidReturn VisitGet(GetExpression expr)
    {
        if (_typeCheckResult?.ResolvedTypeNames.TryGetValue(expr, out var resolvedTypeName) == true)
        {
            EmitOpCode(OpCode.GetGlobal, expr.Location);
            EmitUInt16(MakeConstant(resolvedTypeName, expr.Location), expr.Location);
            return VoidReturn.Instance;
        }

        // In a class without a superclass, a Me access is checked against declared fields and
        // computed properties. An unknown name reports an error and emits nothing; the check is
        // skipped when Me is an event source.
        if (expr.Object is MeExpression && _currentClass != null && !_currentClass.HasSuperclass && !MeIsEventSource(expr.Object))
        {
            var isProperty = _currentClass.DeclaredFields.Contains(expr.Name.Lexeme);
            var isComputedProperty = _currentClass.ComputedProperties.Contains(expr.Name.Lexeme);
            if (!isProperty && !isComputedProperty)
            {
                Error($"Class '{_currentClass.Name}' has no property '{expr.Name.Lexeme}'.", expr.Name);
                return VoidReturn.Instance;
            }
        }

        if (TryEmitEnumMemberGet(expr))
        {
            return VoidReturn.Instance;
        }

        if (TryEmitSpecializedGet(expr))
        {
            return VoidReturn.Instance;
        }

        // If the object expression names a type, its global is pushed as the receiver instead of
        // evaluating the expression.
        if (TryResolveTypeAccessExpression(expr.Object, out var typeName))
        {
            EmitOpCode(OpCode.GetGlobal, expr.Object.Location);
            EmitUInt16(MakeConstant(typeName, expr.Object.Location), expr.Object.Location);
        }
        else
        {
            EmitExpression(expr.Object);
        }

        EmitOpCode(OpCode.GetProperty, expr.Location);
        EmitUInt16(MakeConstant(expr.Name.Lexeme, expr.Location), expr.Location);
        return VoidReturn.Instance;
    }
}
