/*
 * Compiles call expressions into stack bytecode. VisitCall first tries type-checker results
 * (casts, class constructions, module methods, bare built-in instance methods), then dispatches on
 * the callee's shape: member access, Super, an implicit method on Me or on the current class, or a
 * plain callable value. Nearly every branch pushes a receiver or callee, then the arguments, then
 * any runtime generic type arguments, and ends with one call opcode whose operands are a
 * constant-pool name and counts. ByRef parameters get temps before the receiver and write-backs
 * after the call. Lookups into _typeCheckResult are keyed by the CallExpression node and are
 * skipped when it is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Telsaren;
using Telsaren.Compiler;

namespace Telsaren.VM;

public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// The checks run in a fixed order and the first match wins, so moving one earlier changes
    /// which bytecode a call gets; for example, a call the type checker resolved as a class
    /// construction must be caught before the member-access and bare-name paths see it.
    /// </summary>
    public VoidReturn VisitCall(CallExpression expr)
    {
        // This cast check is guarded by a type-check result, while the same check further down
        // also runs without one.
        if (_typeCheckResult is not null &&
            TryGetCastTargetName(expr, out var directCastTargetName))
        {
            // A cast uses only the first argument. The target type name goes into the constant
            // pool, and its index becomes the 16-bit operand of Cast.
            EmitExpression(expr.Arguments[0]);
            EmitOpCode(OpCode.Cast, expr.Location);
            EmitUInt16(MakeConstant(directCastTargetName, expr.Location), expr.Location);
            return VoidReturn.Instance;
        }

        // The type checker recorded this call as constructing a class, so it is compiled exactly
        // like a New expression.
        if (_typeCheckResult?.ResolvedClassConstructions.TryGetValue(expr, out var resolvedNewExpression) == true)
            return VisitNew(resolvedNewExpression);

        // The helper emits the whole call itself when it returns true, so nothing more is needed
        // here.
        if (TryEmitResolvedModuleMethodCall(expr))
            return VoidReturn.Instance;

        // A bare name that the type checker resolved to a non-shared built-in method is invoked on
        // the current instance. The name operand is the raw lexeme, not a specialized name.
        if (expr.Callee is VariableExpression bareVariable &&
            _typeCheckResult?.ResolvedOverloads.TryGetValue(expr, out var resolvedBuiltInOverload) == true &&
            resolvedBuiltInOverload is not null &&
            resolvedBuiltInOverload.IsBuiltIn &&
            resolvedBuiltInOverload.TargetKind == ResolvedCallTargetKind.Method &&
            resolvedBuiltInOverload.SelectedOverload is { IsShared: false })
        {
            // Self is pushed before the arguments so it sits beneath them as the receiver of
            // Invoke.
            EmitOpCode(OpCode.Self, expr.Location);
            // The count operand comes from what EmitCallArguments reports, not from
            // expr.Arguments.Count.
            int constructibleArgumentCount = EmitCallArguments(expr.Arguments);
            EmitOpCode(OpCode.Invoke, expr.Location);
            EmitUInt16(MakeConstant(bareVariable.Name.Lexeme, expr.Location), expr.Location);
            EmitArgCount(constructibleArgumentCount, expr.Location);
            return VoidReturn.Instance;
        }

        // Member call of the form receiver.Name(args); it resolves to Invoke, InvokeExact or
        // InvokeGeneric.
        if (expr.Callee is GetExpression getExpr)
        {
            // The generic type-argument sources are only collected here; they are pushed after the
            // arguments, just before the opcode.
            bool requiresRuntimeGenericTypeArguments = HasRuntimeGenericTypeArguments(expr, out var runtimeGenericTypeArgumentSources);

            // Check if any parameters are byref (used later for emission decisions)
            bool hasByRefParameters = TryGetByRefCallableParameters(expr, out var byRefParameterFlags);
            // The type checker may attach an element type for an array Resize. That makes the VM
            // call receive one extra trailing operand.
            bool hasSynthesizedArrayResizeDefault = TryGetSynthesizedArrayResizeDefault(expr, out var synthesizedArrayResizeDefault);
            IReadOnlyList<Parameter> loweredParameters = Array.Empty<Parameter>();
            // Lowered call info is only tried when no parameter is ByRef, so the ByRef path never
            // uses InvokeExact.
            bool useLoweredCallInfo = !hasByRefParameters &&
                TryGetLowerableCallInfo(expr, out var loweredCallInfo, out loweredParameters);
            // A type-checker ExactMethodName replaces the written member name, so the name in the
            // constant pool can differ from the source text.
            string runtimeMethodName = GetSpecializedMethodName(expr, getExpr.Name.Lexeme);

            if (hasByRefParameters)
            {
                // Temps are prepared before the receiver is pushed. The same temps feed the
                // argument emission and the write-backs after the call.
                var byRefTemps = EmitByRefArgumentTemps(expr.Arguments, byRefParameterFlags);
                EmitCallReceiver(getExpr);
                int byRefArgumentCount = EmitCallArguments(expr.Arguments, byRefTemps);
                // InvokeGeneric carries three operands: the name constant, the ordinary argument
                // count, and the number of runtime generic type arguments pushed after the
                // arguments.
                if (requiresRuntimeGenericTypeArguments)
                {
                    int runtimeGenericTypeArgumentCount =
                        EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                    EmitOpCode(OpCode.InvokeGeneric, expr.Location);
                    EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                    EmitArgCount(byRefArgumentCount, expr.Location);
                    EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                }
                else
                {
                    EmitOpCode(OpCode.Invoke, expr.Location);
                    EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                    EmitArgCount(byRefArgumentCount, expr.Location);
                }
                // Write-backs get the source argument count, which may differ from the count given
                // to the opcode.
                EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
            }
            else
            {
                EmitCallReceiver(getExpr);
                // Whichever emitter runs decides the operand count, so a lowered call can pass a
                // different count than the number of written arguments.
                int argCountForVM = useLoweredCallInfo
                    ? EmitLoweredArguments(expr.Arguments, loweredParameters, expr.Location)
                    : EmitCallArguments(expr.Arguments);
                string vmMethodName = runtimeMethodName;
                // The extra default is pushed after the ordinary arguments, and the count is
                // raised by one to match. Example: arr.Resize(10) pushes 10 and then the default,
                // and the opcode sees 2 arguments.
                if (hasSynthesizedArrayResizeDefault)
                {
                    // For a type parameter, the element type is only known at run time, so its
                    // runtime type value is pushed and the call goes to $ResizeDefault.
                    if (synthesizedArrayResizeDefault!.IsTypeParameter)
                    {
                        EmitRuntimeGenericTypeParameter(synthesizedArrayResizeDefault.Name, expr.Location);
                        vmMethodName = "$ResizeDefault";
                    }
                    else if (synthesizedArrayResizeDefault.IsArray ||
                             _enumValues.ContainsKey(synthesizedArrayResizeDefault.Name))
                    {
                        EmitOpCode(OpCode.GetGlobal, expr.Location);
                        EmitUInt16(MakeConstant(synthesizedArrayResizeDefault.Name, expr.Location), expr.Location);
                        vmMethodName = "$ResizeDefault";
                    }
                    else
                    {
                        // Any other element type gets a concrete default pushed inline, and the
                        // call goes to plain Resize. This replaces any specialized name found
                        // earlier.
                        EmitDefaultValueForType(synthesizedArrayResizeDefault, expr.Location);
                        vmMethodName = "Resize";
                    }
                    argCountForVM++;
                }
                // The generic path emits InvokeGeneric even when lowered arguments were used; the
                // Exact form appears only on the non-generic path.
                if (requiresRuntimeGenericTypeArguments)
                {
                    int runtimeGenericTypeArgumentCount =
                        EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                    EmitOpCode(OpCode.InvokeGeneric, expr.Location);
                    EmitUInt16(MakeConstant(vmMethodName, expr.Location), expr.Location);
                    EmitArgCount(argCountForVM, expr.Location);
                    EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                }
                else
                {
                    // InvokeExact is chosen only when the arguments went through lowered emission.
                    EmitOpCode(useLoweredCallInfo ? OpCode.InvokeExact : OpCode.Invoke, expr.Location);
                    EmitUInt16(MakeConstant(vmMethodName, expr.Location), expr.Location);
                    EmitArgCount(argCountForVM, expr.Location);
                }
            }
        }
        else if (expr.Callee is SuperExpression superExpr)
        {
            // After either Super error nothing is emitted, and control reaches the final return.
            if (_currentClass == null)
            {
                Error("Cannot use 'Super' outside of a class.", superExpr);
            }
            else if (!_currentClass.HasSuperclass)
            {
                Error("Cannot use 'Super' in a class with no superclass.", superExpr);
            }
            else
            {
                // Super calls follow the same ByRef, lowered and generic choices as member calls,
                // but emit the Super opcode family.
                bool requiresRuntimeGenericTypeArguments = HasRuntimeGenericTypeArguments(expr, out var runtimeGenericTypeArgumentSources);
                bool hasByRefParameters = TryGetByRefCallableParameters(expr, out var byRefParameterFlags);
                IReadOnlyList<Parameter> loweredParameters = Array.Empty<Parameter>();
                bool useLoweredCallInfo = !hasByRefParameters &&
                    TryGetLowerableCallInfo(expr, out var loweredCallInfo, out loweredParameters);
                string runtimeMethodName = GetSpecializedMethodName(expr, superExpr.Method.Lexeme);

                if (hasByRefParameters)
                {
                    var byRefTemps = EmitByRefArgumentTemps(expr.Arguments, byRefParameterFlags);
                    // Order for a Super call: self, then the arguments, then the value named super
                    // on top, then the opcode with the method name.
                    EmitSelfValue(superExpr.Location);
                    int byRefArgumentCount = EmitCallArguments(expr.Arguments, byRefTemps);
                    // The super value is pushed after the arguments, so it sits above them on the
                    // stack, unlike a member call's receiver, which sits below them.
                    EmitNamedVariable("super", superExpr.Location);
                    if (requiresRuntimeGenericTypeArguments)
                    {
                        int runtimeGenericTypeArgumentCount =
                            EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                        EmitOpCode(OpCode.SuperInvokeGeneric, expr.Location);
                        EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                        EmitArgCount(byRefArgumentCount, expr.Location);
                        EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                    }
                    else
                    {
                        EmitOpCode(OpCode.SuperInvoke, expr.Location);
                        EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                        EmitArgCount(byRefArgumentCount, expr.Location);
                    }
                    EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
                }
                else
                {
                    // Same stack order as the ByRef branch: self first, super last.
                    EmitSelfValue(superExpr.Location);
                    int argCountForVM = useLoweredCallInfo
                        ? EmitLoweredArguments(expr.Arguments, loweredParameters, expr.Location)
                        : EmitCallArguments(expr.Arguments);
                    EmitNamedVariable("super", superExpr.Location);
                    if (requiresRuntimeGenericTypeArguments)
                    {
                        int runtimeGenericTypeArgumentCount =
                            EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                        EmitOpCode(OpCode.SuperInvokeGeneric, expr.Location);
                        EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                        EmitArgCount(argCountForVM, expr.Location);
                        EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                    }
                    else
                    {
                        // SuperInvokeExact is only used when lowered arguments were emitted.
                        EmitOpCode(useLoweredCallInfo ? OpCode.SuperInvokeExact : OpCode.SuperInvoke, expr.Location);
                        EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                        EmitArgCount(argCountForVM, expr.Location);
                    }
                }
            }
        }
        else
        {
            // Implicit self call compiling
            if (expr.Callee is VariableExpression bareVarExpr &&
                IsImplicitMethodCall(expr, bareVarExpr.Name.Lexeme))
            {
                // argCount_ is the written argument count; the non-ByRef path below uses it
                // directly as the operand.
                string name = bareVarExpr.Name.Lexeme;
                int argCount_ = expr.Arguments.Count;

                // Verify that an op overload exists with this arg count before compiling the call on Me
                bool hasMatchingOverload = _typeCheckResult?.ResolvedOverloads.TryGetValue(expr, out var resolvedImplicitOverload) == true &&
                    resolvedImplicitOverload is not null &&
                    resolvedImplicitOverload.TargetKind == ResolvedCallTargetKind.Method &&
                    resolvedImplicitOverload.SelectedOverload is { IsShared: false } ||
                    _typeCheckResult?.ResolvedRuntimeMemberCalls.TryGetValue(expr, out var resolvedRuntimeMemberCall) == true &&
                    resolvedRuntimeMemberCall is not null &&
                    resolvedRuntimeMemberCall.TargetKind == ResolvedCallTargetKind.Method &&
                    !resolvedRuntimeMemberCall.IsShared;
                // The two resolved-target tests are joined by ||, and && binds tighter, so either
                // a non-shared method overload or a non-shared runtime member call counts as a
                // match. Without one, the argument count is checked against the arity ranges the
                // class declares for this name.
                if (!hasMatchingOverload &&
                    _currentClass.DeclaredMethodArityRanges.TryGetValue(name, out var methodArityRanges))
                {
                    // A range accepts the count when it lies between required and max, or, with a
                    // params parameter, when it is at least required. Example: 4 arguments fail
                    // (1,3,false) but pass (2,_,true).
                    foreach (var (requiredCount, maxCount, hasParamsValue) in methodArityRanges)
                    {
                        if (hasParamsValue
                            ? argCount_ >= requiredCount
                            : argCount_ >= requiredCount && argCount_ <= maxCount)
                        {
                            hasMatchingOverload = true;
                            break;
                        }
                    }
                }

                // A match compiles the bare call as Me.Name(args) through Invoke or InvokeGeneric,
                // never the Exact form.
                if (hasMatchingOverload)
                {
                    // Resolve type arguments if any
                    bool requiresRuntimeGenericTypeArguments = HasRuntimeGenericTypeArguments(expr, out var runtimeGenericTypeArgumentSources);

                    // Check if overload has byref parameters
                    bool hasByRefParameters = TryGetByRefCallableParameters(expr, out var byRefParameterFlags);
                    string runtimeMethodName = GetSpecializedMethodName(expr, name);

                    // ByRef handling mirrors the member-call path, with self standing in as the
                    // receiver.
                    if (hasByRefParameters)
                    {
                        var byRefTemps = EmitByRefArgumentTemps(expr.Arguments, byRefParameterFlags);
                        EmitSelfValue(expr.Location);
                        int byRefArgumentCount = EmitCallArguments(expr.Arguments, byRefTemps);
                        if (requiresRuntimeGenericTypeArguments)
                        {
                            int runtimeGenericTypeArgumentCount =
                                EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                            EmitOpCode(OpCode.InvokeGeneric, expr.Location);
                            EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                            EmitArgCount(byRefArgumentCount, expr.Location);
                            EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                        }
                        else
                        {
                            EmitOpCode(OpCode.Invoke, expr.Location);
                            EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                            EmitArgCount(byRefArgumentCount, expr.Location);
                        }
                        EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
                    }
                    else
                    {
                        // Compile as Me.MethodName(args...)
                        EmitSelfValue(expr.Location);
                        // Arguments are emitted one by one here, so the operand is simply the
                        // written count argCount_.
                        foreach (var arg in expr.Arguments)
                            EmitExpression(arg);
                        if (requiresRuntimeGenericTypeArguments)
                        {
                            int runtimeGenericTypeArgumentCount =
                                EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                            EmitOpCode(OpCode.InvokeGeneric, expr.Location);
                            EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                            EmitArgCount(argCount_, expr.Location);
                            EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                        }
                        else
                        {
                            EmitOpCode(OpCode.Invoke, expr.Location);
                            EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                            EmitArgCount(argCount_, expr.Location);
                        }
                    }
                    // Returning here keeps the shared-method and plain-call paths from emitting a
                    // second call.
                    return VoidReturn.Instance;
                }
                else if (!_functionSignatures.ContainsKey(name) && !_builtInApiCatalog.ContainsGlobalFunction(name))
                {
                    // This error is raised only when the name is neither a user global function
                    // nor a built-in global. Otherwise the call falls through to the shared-method
                    // and plain-call paths.
                    Error($"No overload of '{name}' on class '{_currentClass.Name}' accepts {argCount_} argument(s). " +
                          $"Did you mean Me.{name}()?", expr);
                    return VoidReturn.Instance;
                }
            }

            // Implicit shared class call compiling (e.g. IntPair() inside a constructor)
            if (expr.Callee is VariableExpression sharedVarExpr &&
                IsImplicitSharedMethodCall(sharedVarExpr.Name.Lexeme))
            {
                // Shared counterpart of the implicit-Me path; the receiver is the current class
                // looked up as a global by name.
                string name = sharedVarExpr.Name.Lexeme;
                int argCount_ = expr.Arguments.Count;

                // Verify that a shared op overload exists with this arg count before compiling the call on the type
                bool hasMatchingOverload = !_currentClass.SharedMethodArityRanges.TryGetValue(name, out var sharedMethodArityRanges) ||
                           ArityMatches(sharedMethodArityRanges, argCount_);

                // A match is assumed when the class records no shared arity ranges for this name;
                // only recorded ranges are checked through ArityMatches.
                if (hasMatchingOverload)
                {
                    // Resolve type arguments if any
                    bool requiresRuntimeGenericTypeArguments = HasRuntimeGenericTypeArguments(expr, out var runtimeGenericTypeArgumentSources);

                    // Check if overload has byref parameters
                    bool hasByRefParameters = TryGetByRefCallableParameters(expr, out var byRefParameterFlags);
                    string runtimeMethodName = GetSpecializedMethodName(expr, name);

                    if (hasByRefParameters)
                    {
                        var byRefTemps = EmitByRefArgumentTemps(expr.Arguments, byRefParameterFlags);
                        // The class itself, fetched by its name, takes the receiver slot that an
                        // instance would fill in an instance call.
                        EmitOpCode(OpCode.GetGlobal, expr.Location);
                        EmitUInt16(MakeConstant(_currentClass.Name, expr.Location), expr.Location);

                        int byRefArgumentCount = EmitCallArguments(expr.Arguments, byRefTemps);
                        if (requiresRuntimeGenericTypeArguments)
                        {
                            int runtimeGenericTypeArgumentCount =
                                EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                            EmitOpCode(OpCode.InvokeGeneric, expr.Location);
                            EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                            EmitArgCount(byRefArgumentCount, expr.Location);
                            EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                        }
                        else
                        {
                            EmitOpCode(OpCode.Invoke, expr.Location);
                            EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                            EmitArgCount(byRefArgumentCount, expr.Location);
                        }
                        EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
                    }
                    else
                    {
                        // Compile as LOADTYPE ClassName, followed by arguments, then INVOKE_METHOD <Name> <argCount>
                        EmitOpCode(OpCode.GetGlobal, expr.Location);
                        // The constant holds the current class name, so the call is dispatched on
                        // the type.
                        EmitUInt16(MakeConstant(_currentClass.Name, expr.Location), expr.Location);

                        // Arguments are pushed directly, and argCount_ is the count operand.
                        foreach (var arg in expr.Arguments)
                            EmitExpression(arg);
                        if (requiresRuntimeGenericTypeArguments)
                        {
                            int runtimeGenericTypeArgumentCount =
                                EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                            EmitOpCode(OpCode.InvokeGeneric, expr.Location);
                            EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                            EmitArgCount(argCount_, expr.Location);
                            EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                        }
                        else
                        {
                            EmitOpCode(OpCode.Invoke, expr.Location);
                            EmitUInt16(MakeConstant(runtimeMethodName, expr.Location), expr.Location);
                            EmitArgCount(argCount_, expr.Location);
                        }
                    }
                    // Returning prevents a second emission by the plain-call path.
                    return VoidReturn.Instance;
                }
                // Only raise this error when the name is recognisable as a function —
                // i.e. it's a user-defined global function OR a known built-in.
                // When neither is true, the call may be a variable holding a callable class
                // and falls through to the plain call below.
                else if (!_functionSignatures.ContainsKey(name) && !_builtInApiCatalog.ContainsGlobalFunction(name))
                {
                    // Same rule as the instance case: names that are not known functions fall
                    // through to the plain call.
                    Error($"No overload of shared method '{name}' on class '{_currentClass.Name}' accepts {argCount_} argument(s). " +
                          $"Did you mean {_currentClass.Name}.{name}()?", expr);
                    return VoidReturn.Instance;
                }
            }

            // Callee is a function value (variable holding a function, etc.)
            var calleeVar = expr.Callee as VariableExpression;

            // Check if this is a call to TypeOf(T) where T is a type parameter
            bool isRuntimeGenericTypeOfCall =
                calleeVar is not null &&
                expr.Arguments.Count == 1 &&
                string.Equals(calleeVar.Name.Lexeme, "TypeOf", StringComparison.OrdinalIgnoreCase) &&
                expr.Arguments[0] is VariableExpression typeOfArgumentVariable &&
                IsRuntimeGenericTypeParameter(typeOfArgumentVariable.Name.Lexeme);

            // For TypeOf(T) with a type parameter, the runtime type value for T is pushed as the
            // single argument instead of evaluating T as a variable.
            if (isRuntimeGenericTypeOfCall)
            {
                EmitExpression(expr.Callee);
                EmitRuntimeGenericTypeParameter(((VariableExpression)expr.Arguments[0]).Name.Lexeme,
                    ((VariableExpression)expr.Arguments[0]).Location);
                // Call carries only an argument count, because the callee value is already on the
                // stack below the argument.
                EmitOpCode(OpCode.Call, expr.Location);
                EmitArgCount(1, expr.Location);
            }
            else if (TryGetCastTargetName(expr, out var castTargetName))
            {
                // This cast check runs even when no type-check result exists.
                EmitExpression(expr.Arguments[0]);
                EmitOpCode(OpCode.Cast, expr.Location);
                EmitUInt16(MakeConstant(castTargetName, expr.Location), expr.Location);
            }
            else if (TryEmitResolvedGlobalFunctionCall(expr))
            {
                // Already emitted as a resolved global function call.
            }
            else
            {
                // ByRef flags come from the type checker first. If it gives none and the callee
                // names a user global function, the flags are taken from that function's declared
                // parameters, one per parameter.
                bool hasByRefParameters = TryGetByRefCallableParameters(expr, out var byRefParameterFlags);
                if (!hasByRefParameters && expr.Callee is VariableExpression directCallVariable &&
                    _functionSignatures.TryGetValue(directCallVariable.Name.Lexeme, out var directCallParameters))
                {
                    byRefParameterFlags = directCallParameters.Select(parameter => parameter.IsByRef).ToArray();
                    // Calls to declared functions with no ByRef parameter keep hasByRefParameters
                    // false, so they can still use lowered arguments.
                    hasByRefParameters = byRefParameterFlags.Any(isByRef => isByRef);
                }

                // As in the other paths, lowering is tried only without ByRef parameters.
                IReadOnlyList<Parameter> loweredParameters = Array.Empty<Parameter>();
                bool useLoweredCallInfo = !hasByRefParameters &&
                    TryGetLowerableCallInfo(expr, out var loweredCallInfo, out loweredParameters);

                if (hasByRefParameters)
                {
                    // Generic sources are gathered per branch; they are pushed only after the
                    // arguments.
                    bool requiresRuntimeGenericTypeArguments = HasRuntimeGenericTypeArguments(expr, out var runtimeGenericTypeArgumentSources);
                    var byRefTemps = EmitByRefArgumentTemps(expr.Arguments, byRefParameterFlags);
                    // The callee value is pushed after the ByRef temps and before the arguments.
                    EmitExpression(expr.Callee);
                    int byRefArgumentCount = EmitCallArguments(expr.Arguments, byRefTemps);
                    if (requiresRuntimeGenericTypeArguments)
                    {
                        int runtimeGenericTypeArgumentCount =
                            EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                        // CallGeneric has no name operand: the callee on the stack is the target,
                        // followed by the argument and type-argument counts.
                        EmitOpCode(OpCode.CallGeneric, expr.Location);
                        EmitArgCount(byRefArgumentCount, expr.Location);
                        EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                    }
                    else
                    {
                        EmitOpCode(OpCode.Call, expr.Location);
                        EmitArgCount(byRefArgumentCount, expr.Location);
                    }
                    // Write-backs use the written argument count, regardless of the count emitted
                    // for the call.
                    EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
                }
                else
                {
                    bool requiresRuntimeGenericTypeArguments = HasRuntimeGenericTypeArguments(expr, out var runtimeGenericTypeArgumentSources);
                    // The callee is evaluated before its arguments, so it sits beneath them on the
                    // stack.
                    EmitExpression(expr.Callee);
                    int argCount = useLoweredCallInfo
                        ? EmitLoweredArguments(expr.Arguments, loweredParameters, expr.Location)
                        : EmitCallArguments(expr.Arguments);
                    if (requiresRuntimeGenericTypeArguments)
                    {
                        int runtimeGenericTypeArgumentCount =
                            EmitRuntimeGenericTypeArguments(runtimeGenericTypeArgumentSources, expr.Location);
                        EmitOpCode(OpCode.CallGeneric, expr.Location);
                        EmitArgCount(argCount, expr.Location);
                        EmitArgCount(runtimeGenericTypeArgumentCount, expr.Location);
                    }
                    else
                    {
                        // CallExact is emitted only when lowered arguments were used and no
                        // generic type arguments are needed.
                        EmitOpCode(useLoweredCallInfo ? OpCode.CallExact : OpCode.Call, expr.Location);
                        EmitArgCount(argCount, expr.Location);
                    }
                }
            }
        }

        // Reached by every branch that did not return early, including the Super error cases,
        // which emit nothing.
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Pushes the receiver for a member call. When the object expression names a type, the global
    /// of that type name is loaded instead of evaluating the expression, so shared members are
    /// called on the type.
    /// </summary>
    private void EmitCallReceiver(GetExpression getExpr)
    {
        if (TryResolveTypeAccessExpression(getExpr.Object, out var receiverTypeName))
        {
            EmitOpCode(OpCode.GetGlobal, getExpr.Object.Location);
            EmitUInt16(MakeConstant(receiverTypeName, getExpr.Object.Location), getExpr.Object.Location);
        }
        else
        {
            EmitExpression(getExpr.Object);
        }
    }

    /// <summary>
    /// Returns the type checker's ExactMethodName for this call when one is recorded and non-empty,
    /// otherwise the given name. A null result, a missing entry, or an empty name all give the
    /// fallback.
    /// </summary>
    private string GetSpecializedMethodName(CallExpression expr, string fallbackName)
    {
        if (_typeCheckResult?.ResolvedCalls.TryGetValue(expr, out var resolvedCall) == true &&
            !string.IsNullOrEmpty(resolvedCall.ExactMethodName))
        {
            return resolvedCall.ExactMethodName;
        }

        return fallbackName;
    }

    /// <summary>
    /// Returns true only when the type checker recorded a Resize default element type for this
    /// call. In every false case, elementType is left null.
    /// </summary>
    private bool TryGetSynthesizedArrayResizeDefault(CallExpression expr, out TypeSymbol? elementType)
    {
        elementType = null;
        // A missing type-check result makes the lookup yield null, which is not true, so it takes
        // the same false return as a missing entry.
        if (_typeCheckResult?.ResolvedCalls.TryGetValue(expr, out var resolvedCall) != true ||
            resolvedCall == null)
        {
            return false;
        }

        elementType = resolvedCall.SynthesizedArrayResizeDefaultType;
        // A recorded call with no synthesized type still returns false, so callers can rely on a
        // non-null elementType whenever this is true.
        return elementType != null;
    }
}
