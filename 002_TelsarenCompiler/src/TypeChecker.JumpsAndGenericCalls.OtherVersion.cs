using Telsaren.Runtime;
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public partial class TypeChecker
{
    public TypeSymbol VisitTryCatch(TryCatchStatement stmt)
    {
        // tryFlow starts as the try body's flow, and each catch and finally flow is OR-ed into it,
        // so the result is the union of every way the statement can leave.
        var tryFlow = CheckScopedStatementList(stmt.TryBody);
        var catchDeclarations = new List<ResolvedCatchDeclaration>();
        for (int i = 0; i < stmt.CatchClauses.Count; i++)
        {
            var (variable, type, body) = stmt.CatchClauses[i];
            var catchType = ResolveDeclaredType(type);
            // The declaration records the statement and the clause index, so the catch variable's
            // value declaration can be traced back to this exact clause.
            var declaration = new ResolvedCatchDeclaration(stmt, i, catchType);
            catchDeclarations.Add(declaration);
            // The variable definition and the catch flag are handed to CheckScopedStatementList as
            // a setup callback rather than applied here, so they are not set on the environment
            // that is current at this point.
            tryFlow |= CheckScopedStatementList(body, () =>
            {
                WarnIfShadowingMember(variable, "Variable");
                _environment.DefineWithLocation(variable.Lexeme, catchType, variable.Location, variable.Lexeme.Length);
                _environment.RecordValueDeclaration(variable.Lexeme, new ResolvedValueDeclaration(declaration));
                // VisitAwait reads this flag to report Await inside a Catch body.
                _environment.IsInCatchBlock = true;
            });
        }

        // Keyed by the statement object; visiting the same statement again replaces the earlier
        // list.
        _catchDeclarations[stmt] = catchDeclarations.AsReadOnly();

        if (stmt.FinallyBody != null)
            tryFlow |= CheckScopedStatementList(stmt.FinallyBody, () => _environment.IsInFinallyBlock = true);

        // FallThrough is always added, so a try statement is never treated as always exiting. For
        // example, a try that returns (FunctionExit) with a catch that throws still yields
        // FunctionExit | FallThrough.
        _statementFlow = tryFlow | StatementFlow.FallThrough;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitThrow(ThrowStatement stmt)
    {
        CheckValueExpression(stmt.Value);
        // A throw ends the function for flow purposes, the same as Return.
        _statementFlow = StatementFlow.FunctionExit;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitReturn(ReturnStatement stmt)
    {
        if (stmt.Value != null)
        {
            // Set for any Return with a value, even one that is later reported as an error.
            _currentMethodHasValueReturn = true;
            var expected = _environment.ExpectedReturnType;
            // The expected return type becomes the dot-shorthand target while the value is
            // checked, and the previous target is restored straight after, so nested expressions
            // outside this Return are unaffected.
            var previousShorthand = _environment.ExpectedDotShorthandType;
            if (expected != null && !ReferenceEquals(expected, TypeSymbol.Unknown))
                _environment.ExpectedDotShorthandType = expected;
            var valType = CheckValueExpression(stmt.Value);
            _environment.ExpectedDotShorthandType = previousShorthand;

            // In a Sub, any value is an error unless its type is already Unknown, in which case no
            // further message is added here.
            if (expected != null && ReferenceEquals(expected, TypeSymbol.Void))
            {
                if (!ReferenceEquals(valType, TypeSymbol.Unknown))
                {
                    // The message uses the most specific form available: Class.Method(), then
                    // Method(), then a generic wording.
                    var cls = _environment.CurrentClass?.Name;
                    var method = _environment.CurrentMethodName;
                    if (cls != null && method != null)
                        Error($"'{cls}.{method}()' is a Sub and does not return a value.", stmt, "TYP000");
                    else if (method != null)
                        Error($"'{method}()' is a Sub and does not return a value.", stmt, "TYP000");
                    else
                        Error("Cannot return a value from a Sub.", stmt, "TYP000");
                }
            }
            else if (expected != null && !ReferenceEquals(expected, TypeSymbol.Unknown)
                && !ReferenceEquals(expected, TypeSymbol.Void))
            {
                // A successful check may also record an implicit cast on stmt.Value, so this call
                // must run even when no error follows.
                if (!IsAssignableAndRecordImplicitCast(stmt.Value, valType, expected))
                {
                    TypeMismatchError($"Cannot return '{valType}' from function expecting '{expected}'.", valType, expected, stmt.Location, stmt.Value);
                }
            }
        }
        // FunctionExit is set whether or not a value was returned.
        _statementFlow = StatementFlow.FunctionExit;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitExit(ExitStatement stmt)
    {
        _statementFlow = StatementFlow.LoopExit;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitContinue(ContinueStatement stmt)
    {
        _statementFlow = StatementFlow.LoopContinue;
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Unlike Exit and Continue, Break returns without assigning _statementFlow, so that field
    /// keeps its previous value.
    /// </summary>
    public TypeSymbol VisitBreak(BreakStatement stmt) => TypeSymbol.Void;

    public TypeSymbol VisitPragma(PragmaStatement stmt)
    {
        if (string.Equals(stmt.PragmaType, "Unused", StringComparison.OrdinalIgnoreCase))
        {
            if (stmt.Targets.Count > 0)
            {
                foreach (var target in stmt.Targets)
                    _environment.MarkRead(target.Lexeme);
            }
            else if (!string.IsNullOrEmpty(stmt.Message))
            {
                _environment.MarkRead(stmt.Message);
            }
        }

        return TypeSymbol.Void;
    }

    public TypeSymbol VisitAwait(AwaitExpression expr)
    {
        // The checks are independent, so an Await can collect several errors at once, for example
        // one outside an Async method and inside a Lock.
        if (!_environment.IsInAsyncMethod)
            Error("'Await' can only be used inside an Async method.", expr, "TYP000");

        if (_environment.IsInLockBlock)
            Error("'Await' cannot be used inside a Lock block.", expr, "TYP000");
        if (_environment.IsInCatchBlock)
            Error("'Await' cannot be used inside a Catch block.", expr, "TYP000");
        if (_environment.IsInFinallyBlock)
            Error("'Await' cannot be used inside a Finally block.", expr, "TYP000");

        _environment.RecordAwaitExpression();

        // The operand is still checked after any context error, so its own diagnostics are
        // reported too.
        var operandType = CheckExpression(expr.Operand);
        // If the operand is a Task(OfX), the result is X
        if (operandType.IsTask && operandType.TaskResultType != null)
            return operandType.TaskResultType;

        // A non-task operand, or a task with no result type, gives Unknown.
        return TypeSymbol.Unknown;
    }

    public TypeSymbol VisitLock(LockStatement stmt)
    {
        // The locked expression is checked in the enclosing scope, before the lock scope and flag
        // exist.
        CheckExpression(stmt.Expression);
        var previousEnv = _environment;
        _environment = _environment.BeginScope();
        _environment.IsInLockBlock = true;
        _statementFlow = CheckStatementList(stmt.Body, stmt.Span);
        // Restoring the saved environment drops both the lock scope and its IsInLockBlock flag.
        _environment = previousEnv;
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Returns, for each argument position, the parameter that every arity-compatible overload
    /// agrees on by type, or null at positions where they differ or one has no parameter. For
    /// example, overloads (Integer, String) and (Integer, Boolean) with argCount 2 give [Integer
    /// parameter, null]. It returns null when no overload fits argCount.
    /// </summary>
    private static List<ParameterDescriptor>? FindContextualArgumentParameters(
        IReadOnlyList<MemberDescriptor> overloads,
        bool skipFirstParam,
        int argCount)
    {
        var candidates = new List<List<ParameterDescriptor>>();
        foreach (var overload in overloads)
        {
            var allParams = overload.Parameters;
            // When skipFirstParam is set, the first declared parameter is excluded from matching
            // against arguments.
            var effectiveParams = skipFirstParam && allParams.Count > 0
                ? allParams.Skip(1).ToList()
                : (IReadOnlyList<ParameterDescriptor>)allParams;

            // Optional and ParamArray parameters are not required, and a ParamArray removes the
            // upper bound. For example, (a, Optional b, ParamArray c) gives min 1 and max
            // int.MaxValue.
            var minArgs = effectiveParams.Count(p => !p.IsOptional && !p.IsParamArray);
            var maxArgs = effectiveParams.Any(p => p.IsParamArray) ? int.MaxValue : effectiveParams.Count;

            if (argCount < minArgs || argCount > maxArgs)
                continue;

            candidates.Add(effectiveParams as List<ParameterDescriptor> ?? effectiveParams.ToList());
        }

        if (candidates.Count == 0)
            return null;

        var shared = new List<ParameterDescriptor?>(argCount);
        for (int i = 0; i < argCount; i++)
        {
            ParameterDescriptor? sharedParam = null;
            bool mismatch = false;

            foreach (var parameters in candidates)
            {
                // Positions past the declared list fall to the ParamArray parameter if there is
                // one; otherwise param is null and the position becomes a mismatch.
                var param = i < parameters.Count
                    ? parameters[i]
                    : parameters.LastOrDefault(parameter => parameter.IsParamArray);

                if (param == null)
                {
                    mismatch = true;
                    break;
                }

                // Parameter types are compared with Equals; the first disagreement nulls this
                // position for all candidates.
                if (sharedParam != null && !sharedParam.Type.Equals(param.Type))
                {
                    mismatch = true;
                    break;
                }

                sharedParam = param;
            }

            // The result always has exactly argCount entries. A shared entry is the descriptor
            // from the last candidate checked.
            shared.Add(mismatch ? null : sharedParam);
        }

        return shared;
    }

    /// <summary>
    /// Returns null with failed false when no type arguments were written, so the caller can fall
    /// back to inference. Returns null with failed true after reporting an error.
    /// </summary>
    private GenericCallSpecialization? TrySpecializeExplicitGenericCall(CallExpression expr, CallResolution resolution, out bool failed)
    {
        failed = false;
        if (expr.TypeArguments == null)
            return null;

        // Non-generic overloads cannot accept type arguments; if any are supplied for a
        // name that has no generic overloads, that is a direct error.
        var genericOverloads = resolution.Overloads.Where(o => o.TypeParameters.Count > 0).ToList();
        var calleeName = GetCallableDisplayName(expr);
        if (genericOverloads.Count == 0)
        {
            Error($"Method '{calleeName}' does not accept type arguments.", expr, "TYP000");
            failed = true;
            return null;
        }

        var typeArgs = new List<TypeSymbol>(expr.TypeArguments.Count);
        foreach (var typeArg in expr.TypeArguments)
        {
            var resolved = ResolveDeclaredType(typeArg);
            // An unresolved type argument marks failure but the loop continues, so every argument
            // is resolved and the arity check below can still report.
            if (resolved == TypeSymbol.Unknown) failed = true;
            typeArgs.Add(resolved);
        }

        // Only overloads whose type-parameter count matches exactly are kept. For example, with
        // Foo(Of T) and Foo(Of K, V), one type argument selects only Foo(Of T).
        var candidates = genericOverloads.Where(o => o.TypeParameters.Count == typeArgs.Count).ToList();
        if (candidates.Count == 0)
        {
            Error($"No overload of '{calleeName}' accepts {typeArgs.Count} type argument(s).", expr, "TYP000");
            failed = true;
            return null;
        }

        // Failures from unresolved type arguments return here without constraint checks, so no
        // further messages are added.
        if (failed)
            return null;

        var specialized = new List<MemberDescriptor>(candidates.Count);
        Dictionary<string, TypeSymbol>? firstSubs = null;
        foreach (var candidate in candidates)
        {
            // Type parameter names are matched case-insensitively throughout substitution.
            var substitutions = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < candidate.TypeParameters.Count; i++)
                substitutions[candidate.TypeParameters[i].Name.Lexeme] = typeArgs[i];

            // Every candidate is validated before giving up, so constraint errors from all of them
            // are reported. A single failure discards the whole specialization.
            if (!ValidateGenericMethodTypeArguments(candidate, substitutions, expr.Location))
                failed = true;

            firstSubs ??= new Dictionary<string, TypeSymbol>(substitutions, StringComparer.OrdinalIgnoreCase);
            specialized.Add(SubstituteGenericMethodDescriptor(candidate, substitutions));
        }

        return failed
            ? null
            : new GenericCallSpecialization(specialized, firstSubs ?? new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Used only when no type arguments were written. Overloads whose arguments cannot be inferred
    /// are dropped without a message, and null is returned if none remain.
    /// </summary>
    private GenericCallSpecialization? TryInferGenericCall(CallExpression expr, CallResolution resolution, IReadOnlyList<TypeSymbol> argTypes)
    {
        if (expr.TypeArguments != null)
            return null;

        var genericOverloads = resolution.Overloads.Where(o => o.TypeParameters.Count > 0).ToList();
        if (genericOverloads.Count == 0)
            return null;

        var specialized = new List<MemberDescriptor>();
        Dictionary<string, TypeSymbol>? firstSubs = null;

        foreach (var overload in genericOverloads)
        {
            var substitutions = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);
            if (!TryInferGenericMethodTypeArguments(overload, resolution.SkipFirstParam, argTypes, substitutions))
                continue;

            // Check all type params were inferred; use Unknown for any that could not (only when
            // at least one provided arg is Unknown).
            var missing = overload.TypeParameters.Where(tp => !substitutions.ContainsKey(tp.Name.Lexeme)).ToList();
            // Uninferred type parameters are tolerated only when some argument type is Unknown;
            // they are then set to Unknown, which constraint validation skips.
            if (missing.Count > 0)
            {
                if (!argTypes.Any(type => ReferenceEquals(type, TypeSymbol.Unknown)))
                    continue;
                foreach (var tp in missing)
                    substitutions[tp.Name.Lexeme] = TypeSymbol.Unknown;
            }

            // A constraint failure still reports its error through
            // ValidateGenericMethodTypeArguments, even though the overload is then skipped.
            if (!ValidateGenericMethodTypeArguments(overload, substitutions, expr.Location))
                continue;

            // Only the first surviving overload's map is copied into the result.
            firstSubs ??= new Dictionary<string, TypeSymbol>(substitutions, StringComparer.OrdinalIgnoreCase);
            specialized.Add(SubstituteGenericMethodDescriptor(overload, substitutions));
        }

        return specialized.Count > 0
            ? new GenericCallSpecialization(specialized, firstSubs ?? new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>
    /// Maps each argument to its parameter and infers from its type, skipping Unknown arguments. It
    /// succeeds only if something was inferred or some argument was Unknown. For example, Foo(Of
    /// T)(x As Integer) called with an Integer infers nothing and returns false.
    /// </summary>
    private bool TryInferGenericMethodTypeArguments(
        MemberDescriptor overload,
        bool skipFirstParam,
        IReadOnlyList<TypeSymbol> argTypes,
        Dictionary<string, TypeSymbol> substitutions)
    {
        var parameters = GetEffectiveParameters(overload, skipFirstParam);
        var minParams = parameters.Count(p => !p.IsOptional && !p.IsParamArray);
        var maxParams = parameters.Any(p => p.IsParamArray) ? int.MaxValue : parameters.Count;
        // Uses the same arity rule as FindContextualArgumentParameters, so an argument count
        // outside the range rejects the overload before any inference.
        if (argTypes.Count < minParams || argTypes.Count > maxParams)
            return false;

        var typeParameterNames = overload.TypeParameters.Select(tp => tp.Name.Lexeme)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < argTypes.Count; i++)
        {
            ParameterDescriptor parameter;
            if (i < parameters.Count)
            {
                parameter = parameters[i];
            }
            else if (parameters.Count > 0 && parameters[^1].IsParamArray)
            {
                parameter = parameters[^1];
            }
            else
            {
                return false;
            }

            if (ReferenceEquals(argTypes[i], TypeSymbol.Unknown))
                continue;

            if (!TryInferGenericTypeArgument(parameter, argTypes[i], typeParameterNames, substitutions))
                return false;
        }

        return substitutions.Count > 0 || argTypes.Any(type => ReferenceEquals(type, TypeSymbol.Unknown));
    }

    private bool TryInferGenericTypeArgument(
        ParameterDescriptor parameter,
        TypeSymbol argType,
        IReadOnlySet<string> typeParameterNames,
        Dictionary<string, TypeSymbol> substitutions)
    {
        // A parameter with no declared type name offers nothing to infer and is accepted.
        if (string.IsNullOrWhiteSpace(parameter.DeclaredTypeName))
            return true;

        // A non-ParamArray array parameter requires an array argument and infers from its element
        // type. ParamArray arguments are matched one by one, each against the declared name.
        if (parameter.IsArray && !parameter.IsParamArray)
        {
            if (!argType.IsArray || argType.ArrayElementType == null)
                return false;

            return TryInferGenericTypeArgument(parameter.DeclaredTypeName, argType.ArrayElementType, typeParameterNames, substitutions);
        }

        return TryInferGenericTypeArgument(parameter.DeclaredTypeName, argType, typeParameterNames, substitutions);
    }

    private bool TryInferGenericTypeArgument(
        string declaredTypeName,
        TypeSymbol argType,
        IReadOnlySet<string> typeParameterNames,
        Dictionary<string, TypeSymbol> substitutions)
    {
        // The declared name is trimmed first, so parts split out of an (Of ...) list match even
        // with surrounding spaces.
        declaredTypeName = declaredTypeName.Trim();

        if (typeParameterNames.Contains(declaredTypeName))
            return TryRecordGenericSubstitution(declaredTypeName, argType, substitutions);

        var genericStart = declaredTypeName.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        // Names that are neither a type parameter nor a Name(Of ...) form, such as String, are
        // accepted without comparing them to the argument.
        if (genericStart < 0 || !declaredTypeName.EndsWith(')'))
            return true;

        var genericName = declaredTypeName[..genericStart];
        // The 4 skips the text "(Of ". For example, "Dictionary(Of String, T)" gives genericName
        // "Dictionary" and inner "String, T", which splits into key and value parts.
        var inner = declaredTypeName[(genericStart + 4)..^1];
        var parts = SplitTopLevelTypeArguments(inner);

        if (string.Equals(genericName, "Array", StringComparison.OrdinalIgnoreCase) && parts.Count == 1)
        {
            if (!argType.IsArray || argType.ArrayElementType == null)
                return false;

            return TryInferGenericTypeArgument(parts[0], argType.ArrayElementType, typeParameterNames, substitutions);
        }

        if (string.Equals(genericName, "Dictionary", StringComparison.OrdinalIgnoreCase) && parts.Count == 2)
        {
            if (!argType.IsDictionary || argType.DictionaryKeyType == null || argType.DictionaryValueType == null)
                return false;

            return TryInferGenericTypeArgument(parts[0], argType.DictionaryKeyType, typeParameterNames, substitutions)
                && TryInferGenericTypeArgument(parts[1], argType.DictionaryValueType, typeParameterNames, substitutions);
        }

        // Other generic shapes, or Array and Dictionary with an unexpected argument count, are
        // accepted without inference.
        return true;
    }

    private static bool TryRecordGenericSubstitution(
        string typeParameterName,
        TypeSymbol argType,
        Dictionary<string, TypeSymbol> substitutions)
    {
        // A type parameter seen twice must get an equal type both times. For example, T inferred
        // as Integer from one argument and String from another fails the overload.
        if (substitutions.TryGetValue(typeParameterName, out var existing))
            return existing.Equals(argType);

        substitutions[typeParameterName] = argType;
        return true;
    }

    /// <summary>
    /// Provides the name used in messages; callees of any other shape show as &lt;call&gt;.
    /// </summary>
    private static string GetCallableDisplayName(CallExpression expr)
        => expr.Callee switch
        {
            GetExpression ge => ge.Name.Lexeme,
            VariableExpression ve => ve.Name.Lexeme,
            SuperExpression se => se.Method.Lexeme,
            _ => "<call>",
        };

    /// <summary>
    /// Diagnostics point at the method-name token. Other callee shapes fall back to the call's
    /// location with length 0.
    /// </summary>
    private static (SourceLocation Location, int Length) GetCallTargetLocation(CallExpression expr)
        => expr.Callee switch
        {
            GetExpression ge => (ge.Name.Location, ge.Name.Lexeme.Length),
            VariableExpression ve => (ve.Name.Location, ve.Name.Lexeme.Length),
            SuperExpression se => (se.Method.Location, se.Method.Lexeme.Length),
            _ => (expr.Location, 0),
        };

    private void WarnIfResolvedCallDeprecated(
        CallExpression expr,
        CallResolution resolution,
        IReadOnlyList<TypeSymbol> argTypes,
        IReadOnlyList<MemberDescriptor> overloads,
        TypeSymbol receiverType,
        string callableName)
    {
        // A warning is issued only when an exact compatible overload is found; otherwise nothing
        // is reported.
        if (!TryFindExactCompatibleOverload(overloads, resolution.SkipFirstParam, argTypes, out var descriptor, receiverType, callableName, expr.Arguments))
            return;
        var (location, length) = GetCallTargetLocation(expr);
        // The owner type name is omitted when the call resolved from a static or instance
        // descriptor.
        var ownerTypeName = resolution.Source is CallResolutionSource.DescriptorStatic or CallResolutionSource.DescriptorInstance ? null : resolution.DeclaringTypeName;
        WarnIfMemberDeprecated(descriptor, location, ownerTypeName, length);
    }

    private bool ValidateGenericMethodTypeArguments(
        MemberDescriptor overload,
        IReadOnlyDictionary<string, TypeSymbol> substitutions,
        SourceLocation location)
    {
        bool success = true;
        foreach (var tp in overload.TypeParameters)
        {
            // A type parameter is skipped when it has no substitution, is Unknown, or has no
            // constraints.
            if (!substitutions.TryGetValue(tp.Name.Lexeme, out var typeArg) ||
                ReferenceEquals(typeArg, TypeSymbol.Unknown) ||
                tp.Constraints == null)
                continue;

            foreach (var constraint in tp.Constraints)
            {
                // Every failing constraint is reported separately, not just the first.
                if (!SatisfiesConstraint(typeArg, constraint.Lexeme))
                {
                    Error($"Type '{typeArg.Name}' does not satisfy constraint '{constraint.Lexeme}' on type parameter '{tp.Name.Lexeme}'.", location, "TYP000");
                    success = false;
                }
            }
        }

        return success;
    }

    /// <summary>
    /// Builds a new descriptor that copies every listed property, with parameter and return types
    /// substituted. Declared type names are kept as written, so later inference still sees the type
    /// parameters.
    /// </summary>
    private MemberDescriptor SubstituteGenericMethodDescriptor(
        MemberDescriptor descriptor,
        IReadOnlyDictionary<string, TypeSymbol> substitutions)
    {
        var parameters = descriptor.Parameters
            .Select(parameter => new ParameterDescriptor
            {
                Name = parameter.Name,
                Type = SubstituteGenericType(parameter.DeclaredTypeName, parameter.Type, substitutions, parameter.IsArray),
                DeclaredTypeName = parameter.DeclaredTypeName,
                IsOptional = parameter.IsOptional,
                DefaultValue = parameter.DefaultValue,
                IsByRef = parameter.IsByRef,
                IsParamArray = parameter.IsParamArray,
                IsArray = parameter.IsArray,
                IsAssigns = parameter.IsAssigns,
                IsExtends = parameter.IsExtends,
            })
            .ToList();

        return new MemberDescriptor
        {
            Name = descriptor.Name,
            Kind = descriptor.Kind,
            OverrideRuntimeName = descriptor.OverrideRuntimeName,
            OverrideDeclaringTypeName = descriptor.OverrideDeclaringTypeName,
            Type = SubstituteGenericType(descriptor.DeclaredReturnTypeName, descriptor.Type, substitutions, descriptor.IsArrayReturn),
            DeclaredReturnTypeName = descriptor.DeclaredReturnTypeName,
            Parameters = parameters,
            TypeParameters = descriptor.TypeParameters.ToList(),
            TypeParameterConstraints = descriptor.TypeParameterConstraints,
            Access = descriptor.Access,
            IsShared = descriptor.IsShared,
            IsAbstract = descriptor.IsAbstract,
            IsComputed = descriptor.IsComputed,
            IsGetterEmpty = descriptor.IsGetterEmpty,
            IsSetterEmpty = descriptor.IsSetterEmpty,
            IsReadonly = descriptor.IsReadonly,
            ConstantValue = descriptor.ConstantValue,
            AdditionalSetterInputType = descriptor.AdditionalSetterInputType,
            IsArrayReturn = descriptor.IsArrayReturn,
            IsAsync = descriptor.IsAsync,
            AllowsAsyncOverride = descriptor.AllowsAsyncOverride,
            Description = descriptor.Description,
            Deprecation = descriptor.Deprecation,
        };
    }

    private TypeSymbol SubstituteGenericType(
        string declaredTypeName,
        TypeSymbol erasedType,
        IReadOnlyDictionary<string, TypeSymbol> substitutions,
        bool isArraySyntax = false)
    {
        // With no declared name, the erased type is returned as it is.
        if (string.IsNullOrWhiteSpace(declaredTypeName))
            return erasedType;

        var substituted = SubstituteGenericTypeName(declaredTypeName, substitutions);
        // When the textual substitution yields null, the erased type is specialized structurally
        // instead.
        if (substituted == null)
            return GenericTypeSpecializer.SubstituteType(erasedType, substitutions);

        // With array syntax the substituted type is wrapped in an array. For example, declared T
        // with T mapped to Integer gives an array of Integer.
        return isArraySyntax ? TypeSymbol.ArrayOf(substituted) : substituted;
    }
}
