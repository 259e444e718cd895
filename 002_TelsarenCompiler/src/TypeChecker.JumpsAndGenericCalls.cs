// Telsaren/Compiler/TypeChecker.cs — Type checking for Telsaren
// Validates types, tracks variable types, dispatches via VisitX methods.

using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Compiler;

/// <summary>
/// Type checker for Telsaren.
/// Validates types, tracks variable types, dispatches via VisitX methods.
/// </summary>
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    public TypeSymbol VisitTryCatch(TryCatchStatement stmt)
    {
        // The try body's flow seeds the combined flow. Each catch and finally body then ORs its
        // own flow into it.
        StatementFlow flow = CheckScopedStatementList(stmt.TryBody);
        List<ResolvedCatchDeclaration> catchDeclarations = [];
        for (int catchIndex = 0; catchIndex < stmt.CatchClauses.Count; catchIndex++)
        {
            (Token exceptionVariable, Token typeName, List<Statement> body) = stmt.CatchClauses[catchIndex];
            // Errors are not reported when the catch type is resolved here. Whatever type comes
            // back is what the exception variable gets.
            TypeSymbol catchType = ResolveDeclaredType(typeName, reportErrors: false);
            // The declaration is keyed by the statement and the clause index, so each catch clause
            // of the same statement gets its own declaration. The exception variable's value
            // declaration points at it.
            ResolvedCatchDeclaration declaration = new(stmt, catchIndex, catchType);
            catchDeclarations.Add(declaration);
            // The callback sets up the clause's new scope before the body is checked. The
            // exception variable and the catch flag therefore exist only inside this clause's
            // body.
            flow |= CheckScopedStatementList(body, () =>
            {
                // Member shadowing is checked before the exception variable is defined in the
                // clause scope.
                WarnIfShadowingMember(exceptionVariable, "Variable");
                _environment.DefineWithLocation(
                    exceptionVariable.Lexeme, catchType, exceptionVariable.Location, exceptionVariable.Lexeme.Length);
                _environment.RecordValueDeclaration(
                    exceptionVariable.Lexeme, new ResolvedValueDeclaration(declaration));
                // VisitAwait reads this flag and reports any Await inside the catch body.
                _environment.IsInCatchBlock = true;
            });
        }

        // The per-clause declarations are stored read-only under the statement. A second visit of
        // the same statement replaces the earlier list.
        _catchDeclarations[stmt] = catchDeclarations.AsReadOnly();

        if (stmt.FinallyBody != null)
        {
            // The finally scope raises IsInFinallyBlock, which VisitAwait rejects. The finally
            // body's flow joins the flows of the try and catch bodies.
            flow |= CheckScopedStatementList(stmt.FinallyBody, () => _environment.IsInFinallyBlock = true);
        }
        // FallThrough is always added. The whole statement is therefore never treated as leaving
        // on every path, even when every body throws or returns.
        _statementFlow = flow | StatementFlow.FallThrough;
        return TypeSymbol.Void;
    }

    /// <summary>
    /// Throw only checks its operand as a value. It then marks the path as leaving the function,
    /// the same flow VisitReturn sets.
    /// </summary>
    public TypeSymbol VisitThrow(ThrowStatement stmt)
    {
        CheckValueExpression(stmt.Value);
        _statementFlow = StatementFlow.FunctionExit;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitReturn(ReturnStatement stmt)
    {
        if (stmt.Value != null)
        {
            // This is set for any Return that carries a value, even when that return is then
            // rejected below.
            _currentMethodHasValueReturn = true;
            TypeSymbol? expected = _environment.ExpectedReturnType;
            // The expected return type becomes the dot-shorthand context while the value is
            // checked. The previous context is saved so it can be put back afterwards.
            TypeSymbol previousShorthand = _environment.ExpectedDotShorthandType;
            if (expected != null && expected != TypeSymbol.Unknown)
                _environment.ExpectedDotShorthandType = expected;
            TypeSymbol actual = CheckValueExpression(stmt.Value);
            // The saved context is restored right after the value is checked, so the return type
            // does not leak into later expressions.
            _environment.ExpectedDotShorthandType = previousShorthand;

            // A value returned from a Sub is an error only when its type is known. An Unknown
            // value type produces no error here.
            if (expected != null && expected == TypeSymbol.Void
                && actual != TypeSymbol.Unknown)
            {
                // The message names Class.Method() when both names are known, only Method() when
                // there is no class, and otherwise falls back to a generic wording.
                string? currentClass = _environment.CurrentClass?.Name;
                string? methodName = _environment.CurrentMethodName;
                if (currentClass != null && methodName != null)
                    Error($"'{currentClass}.{methodName}()' is a Sub and does not return a value.", stmt);
                else if (methodName != null)
                    Error($"'{methodName}()' is a Sub and does not return a value.", stmt);
                else
                    Error($"Cannot return a value from a Sub.", stmt);
            }
            else if (expected != null && expected != TypeSymbol.Unknown && expected != TypeSymbol.Void)
            {
                // For a non-void, known return type, a value that cannot be assigned to it gives a
                // type-mismatch error located at the statement and carrying both types.
                if (!IsAssignableAndRecordImplicitCast(stmt.Value, actual, expected))
                {
                    TypeMismatchError(
                        $"Cannot return '{actual}' from function expecting '{expected}'.",
                        actual,
                        expected,
                        stmt.Location,
                        stmt.Value);
                }
            }
        }
        // A bare Return also ends the function's path. Its missing value is not checked against
        // the expected type here.
        _statementFlow = StatementFlow.FunctionExit;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitExit(ExitStatement stmt)
    {
        // Exit marks the path as leaving the enclosing loop.
        _statementFlow = StatementFlow.LoopExit;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitContinue(ContinueStatement stmt)
    {
        // Continue marks the path as jumping back to the loop head.
        _statementFlow = StatementFlow.LoopContinue;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitBreak(BreakStatement stmt)
    {
        // Unlike Exit and Continue, Break assigns no statement flow here and only returns Void.
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitPragma(PragmaStatement stmt)
    {
        if (string.Equals(stmt.PragmaType, "Unused",
                System.StringComparison.OrdinalIgnoreCase))
        {
            if (stmt.Targets.Count > 0)
            {
                foreach (Token target in stmt.Targets)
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
        // The four context checks are independent, so one Await can report several of these errors
        // at once.
        if (!_environment.IsInAsyncMethod)
            Error("'Await' can only be used inside an Async method.", expr);
        if (_environment.IsInLockBlock)
            Error("'Await' cannot be used inside a Lock block.", expr);
        if (_environment.IsInCatchBlock)
            Error("'Await' cannot be used inside a Catch block.", expr);
        if (_environment.IsInFinallyBlock)
            Error("'Await' cannot be used inside a Finally block.", expr);
        // The await is recorded before the operand is checked, even when one of the errors above
        // was reported.
        _environment.RecordAwaitExpression();
        TypeSymbol operandType = CheckExpression(expr.Operand);
        // A task with a known result type yields that type; for example, a task whose
        // TaskResultType is Integer gives Integer. Any other operand yields Unknown.
        if (operandType.IsTask && operandType.TaskResultType != null)
            return operandType.TaskResultType;
        return TypeSymbol.Unknown;
    }

    public TypeSymbol VisitLock(LockStatement stmt)
    {
        // The locked expression is checked in the outer scope, before the lock flag is set.
        CheckExpression(stmt.Expression);
        TypeEnvironment saved = _environment;
        // The flag is set on a fresh scope. Putting back the saved environment therefore leaves
        // the outer scope without IsInLockBlock.
        _environment = _environment.BeginScope();
        _environment.IsInLockBlock = true;
        // The statement's flow is simply the body's flow, since nothing is added for the lock
        // itself.
        _statementFlow = CheckStatementList(stmt.Body, stmt.Span);
        _environment = saved;
        return TypeSymbol.Void;
    }
    
    /// <summary>
    /// Build a per-position parameter list from the overloads that accept
    /// argCount arguments. Positions where those overloads disagree hold null.
    /// Returns null when no overload accepts argCount arguments.
    /// </summary>
    private static List<ParameterDescriptor>? FindContextualArgumentParameters(
        IReadOnlyList<MemberDescriptor> overloads, bool skipFirstParam, int argCount)
    {
        // Each entry is the parameter list of one overload that can take argCount arguments.
        List<List<ParameterDescriptor>> matchingParameterLists = [];
        foreach (MemberDescriptor overload in overloads)
        {
            IReadOnlyList<ParameterDescriptor> parameters = overload.Parameters;
            // With skipFirstParam, the first declared parameter is not matched against arguments.
            // An empty list is left as is.
            IReadOnlyList<ParameterDescriptor> effectiveParameters =
                skipFirstParam && parameters.Count > 0
                    ? parameters.Skip(1).ToList()
                    : parameters;
            // Optional and ParamArray parameters are not counted as required. For example, (a,
            // Optional b) gives a required count of 1 and a maximum of 2, so argCount 3 is
            // rejected.
            int requiredCount = effectiveParameters.Count(
                parameter => !parameter.IsOptional && !parameter.IsParamArray);
            // A ParamArray parameter removes the upper limit on argument count.
            int maximumCount = effectiveParameters.Any(
                parameter => parameter.IsParamArray) ? int.MaxValue : effectiveParameters.Count;
            if (argCount < requiredCount || argCount > maximumCount) continue;
            // A list that already is a List is reused without copying. Other read-only lists are
            // copied.
            matchingParameterLists.Add(effectiveParameters as List<ParameterDescriptor>
                ?? effectiveParameters.ToList());
        }

        if (matchingParameterLists.Count == 0) return null;
        
        // Build contextual parameter types by matching positions
        List<ParameterDescriptor> contextParams = new(argCount);
        // Each position is resolved across every matching overload. For example, f(Integer) and
        // f(String) called with one argument leave position 0 as null, because the types differ.
        for (int i = 0; i < argCount; i++)
        {
            ParameterDescriptor? representative = null;
            bool ambiguous = false;
            foreach (List<ParameterDescriptor> parameters in matchingParameterLists)
            {
                // Positions past an overload's declared parameters fall to its ParamArray
                // parameter. With no ParamArray the position is left ambiguous.
                ParameterDescriptor? parameter = i < parameters.Count
                    ? parameters[i]
                    : parameters.LastOrDefault(candidate => candidate.IsParamArray);
                if (parameter == null)
                {
                    ambiguous = true;
                    break;
                }
                // Types are compared with Equals. The first differing overload makes the position
                // ambiguous, and the comparison stops there.
                if (representative != null && !representative.Type.Equals(parameter.Type))
                {
                    ambiguous = true;
                    break;
                }
                representative = parameter;
            }
            // An ambiguous position is stored as null so that list indexes still line up with
            // argument positions.
            contextParams.Add(ambiguous ? null! : representative!);
        }

        return contextParams;
    }

    private GenericCallSpecialization? TrySpecializeExplicitGenericCall(
        CallExpression expr, CallResolution resolution, out bool failed)
    {
        // A call without type arguments returns null with failed left false, so the caller can
        // tell "not explicit" apart from "explicit but rejected".
        failed = false;
        if (expr.TypeArguments == null) return null;
        List<MemberDescriptor> genericOverloads = resolution.Overloads
            .Where(overload => overload.TypeParameters.Count > 0).ToList();
        string callableName = GetCallableDisplayName(expr);
        if (genericOverloads.Count == 0)
        {
            // Type arguments given to a method that has no generic overload are an error.
            Error($"Method '{callableName}' does not accept type arguments.", expr);
            failed = true;
            return null;
        }
        List<TypeSymbol> typeArgs = new(expr.TypeArguments.Count);
        foreach (Token typeArgToken in expr.TypeArguments)
        {
            // Type arguments are resolved without diagnostics here. An Unknown result sets failed,
            // but the loop and the arity check below still run.
            TypeSymbol typeArg = ResolveDeclaredType(typeArgToken, reportErrors: false);
            if (typeArg == TypeSymbol.Unknown) failed = true;
            typeArgs.Add(typeArg);
        }
        // Only overloads whose type-parameter count equals the number of type arguments are kept.
        // For example, (Integer) keeps Foo(Of T) and drops Foo(Of T, U).
        List<MemberDescriptor> matchingArity = genericOverloads.Where(
            overload => overload.TypeParameters.Count == typeArgs.Count).ToList();
        if (matchingArity.Count == 0)
        {
            Error($"No overload of '{callableName}' accepts {typeArgs.Count} type argument(s).", expr);
            failed = true;
            return null;
        }
        // An unresolved type argument stops the call here, with no further error from this method.
        if (failed) return null;
        List<MemberDescriptor> specialized = new(matchingArity.Count);
        Dictionary<string, TypeSymbol>? canonical = null;
        foreach (MemberDescriptor overload in matchingArity)
        {
            // Type arguments are bound to type-parameter names by position, and names are compared
            // without regard to case.
            Dictionary<string, TypeSymbol> substitutions = new(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < overload.TypeParameters.Count; i++)
                substitutions[overload.TypeParameters[i].Name.Lexeme] = typeArgs[i];
            // Every overload's constraints are validated with diagnostics. One failure marks the
            // whole call as failed, but the rest are still checked.
            if (!ValidateGenericMethodTypeArguments(overload, substitutions, expr.Location))
                failed = true;
            // The substitutions of the first matching overload become the call's canonical
            // type-argument map.
            canonical ??= new Dictionary<string, TypeSymbol>(substitutions, System.StringComparer.OrdinalIgnoreCase);
            specialized.Add(SubstituteGenericMethodDescriptor(overload, substitutions));
        }
        return failed
            ? null
            : new GenericCallSpecialization(specialized, canonical
                ?? new Dictionary<string, TypeSymbol>(System.StringComparer.OrdinalIgnoreCase));
    }

    private GenericCallSpecialization? TryInferGenericCall(
        CallExpression expr, CallResolution resolution, IReadOnlyList<TypeSymbol> argTypes)
    {
        // Inference runs only for calls without explicit type arguments; those go through
        // TrySpecializeExplicitGenericCall instead.
        if (expr.TypeArguments != null) return null;
        List<MemberDescriptor> genericOverloads = resolution.Overloads
            .Where(overload => overload.TypeParameters.Count > 0).ToList();
        if (genericOverloads.Count == 0) return null;
        List<MemberDescriptor> specialized = [];
        Dictionary<string, TypeSymbol>? canonical = null;
        foreach (MemberDescriptor overload in genericOverloads)
        {
            Dictionary<string, TypeSymbol> substitutions = new(System.StringComparer.OrdinalIgnoreCase);
            // Overloads where inference fails are dropped silently, and the remaining overloads
            // are still tried.
            if (!TryInferGenericMethodTypeArguments(overload, resolution.SkipFirstParam,
                    argTypes, substitutions)) continue;
            List<GenericTypeParameter> unresolved = overload.TypeParameters
                .Where(typeParameter => !substitutions.ContainsKey(typeParameter.Name.Lexeme)).ToList();
            // Type parameters left unbound drop the overload unless some argument's type is
            // Unknown. In that case they are bound to Unknown so the overload stays a candidate.
            if (unresolved.Count > 0)
            {
                if (!argTypes.Any(type => type == TypeSymbol.Unknown)) continue;
                foreach (GenericTypeParameter typeParameter in unresolved)
                    substitutions[typeParameter.Name.Lexeme] = TypeSymbol.Unknown;
            }
            // Constraints are checked without diagnostics, since this only drops the overload from
            // the candidates.
            if (overload.TypeParameters.Any(typeParameter => typeParameter.Constraints != null
                    && substitutions.TryGetValue(typeParameter.Name.Lexeme, out TypeSymbol? typeArgument)
                    && typeArgument != TypeSymbol.Unknown
                    && typeParameter.Constraints.Any(
                        constraintToken => !SatisfiesConstraint(typeArgument, constraintToken.Lexeme)))) continue;
            // The first surviving overload's substitutions become the canonical map. Its
            // specialized descriptor is added alongside the others.
            canonical ??= new Dictionary<string, TypeSymbol>(substitutions, System.StringComparer.OrdinalIgnoreCase);
            specialized.Add(SubstituteGenericMethodDescriptor(overload, substitutions));
        }
        // Null means no generic overload could be inferred for these argument types.
        return specialized.Count == 0
            ? null
            : new GenericCallSpecialization(specialized, canonical
                ?? new Dictionary<string, TypeSymbol>(System.StringComparer.OrdinalIgnoreCase));
    }

    private bool TryInferGenericMethodTypeArguments(
        MemberDescriptor overload,
        bool skipFirstParam,
        IReadOnlyList<TypeSymbol> argTypes,
        Dictionary<string, TypeSymbol> substitutions)
    {
        // Parameters come from GetEffectiveParameters, which takes skipFirstParam. The count
        // limits then follow the same rules as in FindContextualArgumentParameters.
        IReadOnlyList<ParameterDescriptor> parameters =
            GetEffectiveParameters(overload, skipFirstParam);
        int requiredCount = parameters.Count(
            parameter => !parameter.IsOptional && !parameter.IsParamArray);
        int maximumCount = parameters.Any(
            parameter => parameter.IsParamArray) ? int.MaxValue : parameters.Count;
        if (argTypes.Count < requiredCount || argTypes.Count > maximumCount)
            return false;
        // Only these names, compared without regard to case, are treated as type parameters while
        // declared type names are walked.
        HashSet<string> typeParameterNames = overload.TypeParameters
            .Select(typeParameter => typeParameter.Name.Lexeme)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        for (int argIndex = 0; argIndex < argTypes.Count; argIndex++)
        {
            ParameterDescriptor? parameter;
            // Arguments beyond the declared parameters all bind to a trailing ParamArray
            // parameter. Without one, inference fails.
            if (argIndex < parameters.Count)
            {
                parameter = parameters[argIndex];
            }
            else if (parameters.Count > 0 && parameters[^1].IsParamArray)
            {
                parameter = parameters[^1];
            }
            else
            {
                return false;
            }
            if (argTypes[argIndex] == TypeSymbol.Unknown)
            {
                // An argument of unknown type carries no inference information.
                continue;
            }
            // One conflicting or mismatched argument fails inference for the whole overload.
            if (!TryInferGenericTypeArgument(
                    parameter, argTypes[argIndex], typeParameterNames, substitutions))
                return false;
        }

        // Inference succeeds only when something was bound or some argument is Unknown. For
        // example, Foo(Of T)(x As Integer) called with an Integer binds nothing and returns false.
        return substitutions.Count > 0 || argTypes.Any(type => type == TypeSymbol.Unknown);
    }

    private bool TryInferGenericTypeArgument(
        ParameterDescriptor parameter,
        TypeSymbol argType,
        IReadOnlySet<string> typeParameterNames,
        Dictionary<string, TypeSymbol> substitutions)
    {
        // A parameter with no declared type name gives no information and causes no conflict.
        if (string.IsNullOrWhiteSpace(parameter.DeclaredTypeName))
            return true;

        // A plain array parameter needs an array argument, and inference then works on the element
        // type. A ParamArray parameter skips this branch, so each argument is matched against the
        // declared name directly.
        if (parameter.IsArray && !parameter.IsParamArray)
        {
            if (!argType.IsArray || argType.ArrayElementType == null)
                return false;
            return TryInferGenericTypeArgument(
                parameter.DeclaredTypeName,
                argType.ArrayElementType,
                typeParameterNames,
                substitutions);
        }

        return TryInferGenericTypeArgument(
            parameter.DeclaredTypeName, argType, typeParameterNames, substitutions);
    }

    private bool TryInferGenericTypeArgument(
        string declaredTypeName,
        TypeSymbol argType,
        IReadOnlySet<string> typeParameterNames,
        Dictionary<string, TypeSymbol> substitutions)
    {
        // The name is trimmed before lookup, so surrounding spaces do not stop a match against a
        // type-parameter name.
        declaredTypeName = declaredTypeName.Trim();
        if (typeParameterNames.Contains(declaredTypeName))
            return TryRecordGenericSubstitution(declaredTypeName, argType, substitutions);

        // Constructed names are recognised by the first "(Of " together with a closing ")". Any
        // other name gives no information and returns true.
        const string Marker = "(Of ";
        int markerIndex = declaredTypeName.IndexOf(
            Marker, System.StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0 || !declaredTypeName.EndsWith(')'))
            return true;

        // For example, "Dictionary(Of K, V)" gives constructor "Dictionary" and arguments "K, V",
        // which SplitTypeNames turns into the component names.
        string constructorName = declaredTypeName[..markerIndex];
        string arguments = declaredTypeName[(markerIndex + Marker.Length)..^1];
        IReadOnlyList<string> componentTypeNames = CallableSignature.SplitTypeNames(arguments);
        // Array(Of X) needs an array argument, and X is then inferred from the element type.
        if (string.Equals(constructorName, "Array", System.StringComparison.OrdinalIgnoreCase)
            && componentTypeNames.Count == 1)
        {
            if (!argType.IsArray || argType.ArrayElementType == null)
                return false;
            return TryInferGenericTypeArgument(
                componentTypeNames[0], argType.ArrayElementType, typeParameterNames, substitutions);
        }

        // Dictionary(Of K, V) needs a dictionary argument with known key and value types. K and V
        // are inferred from those, and both must succeed.
        if (string.Equals(constructorName, "Dictionary", System.StringComparison.OrdinalIgnoreCase)
            && componentTypeNames.Count == 2)
        {
            if (!argType.IsDictionary || argType.DictionaryKeyType == null || argType.DictionaryValueType == null)
                return false;
            return TryInferGenericTypeArgument(
                       componentTypeNames[0], argType.DictionaryKeyType, typeParameterNames, substitutions)
                   && TryInferGenericTypeArgument(
                       componentTypeNames[1], argType.DictionaryValueType, typeParameterNames, substitutions);
        }

        // Other constructed types are not looked into, so they neither bind nor reject anything.
        return true;
    }

    private static bool TryRecordGenericSubstitution(
        string typeParameterName,
        TypeSymbol argType,
        Dictionary<string, TypeSymbol> substitutions)
    {
        // The first binding wins, and a later binding must equal it. For example, T bound to
        // Integer and then to String returns false.
        if (substitutions.TryGetValue(typeParameterName, out TypeSymbol? existing))
            return existing.Equals(argType);

        substitutions[typeParameterName] = argType;
        return true;
    }

    private static string GetCallableDisplayName(CallExpression expr)
    {
        // Only named callees give a name. Anything else is shown as "<call>".
        return expr.Callee switch
        {
            GetExpression get => get.Name.Lexeme,
            VariableExpression variable => variable.Name.Lexeme,
            SuperExpression super => super.Method.Lexeme,
            _ => "<call>",
        };
    }

    private static (SourceLocation Location, int Length) GetCallTargetLocation(CallExpression expr)
    {
        // The location and length cover just the callee's name token. Other callees fall back to
        // the call's location with length zero.
        return expr.Callee switch
        {
            GetExpression get => (get.Name.Location, get.Name.Lexeme.Length),
            VariableExpression variable => (variable.Name.Location, variable.Name.Lexeme.Length),
            SuperExpression super => (super.Method.Location, super.Method.Lexeme.Length),
            _ => (expr.Location, 0),
        };
    }

    private void WarnIfResolvedCallDeprecated(
        CallExpression expr,
        CallResolution resolution,
        IReadOnlyList<TypeSymbol> argTypes,
        IReadOnlyList<MemberDescriptor> overloads,
        TypeSymbol? receiverType,
        string callableName)
    {
        // A deprecation warning is given only when an exactly compatible overload is found.
        // Otherwise nothing is reported.
        if (!TryFindExactCompatibleOverload(
                overloads,
                resolution.SkipFirstParam,
                argTypes,
                out MemberDescriptor? exactMatch,
                receiverType,
                callableName,
                expr.Arguments))
        {
            return;
        }

        (SourceLocation location, int nameLength) = GetCallTargetLocation(expr);
        // Calls resolved from the Builtin or Runtime sources pass no declaring type name to the
        // warning.
        string? declaringTypeName = resolution.Source is CallResolutionSource.Builtin or CallResolutionSource.Runtime
            ? null
            : resolution.DeclaringTypeName;
        WarnIfMemberDeprecated(exactMatch!, location, declaringTypeName, nameLength);
    }

    private bool ValidateGenericMethodTypeArguments(
        MemberDescriptor overload,
        IReadOnlyDictionary<string, TypeSymbol> substitutions,
        SourceLocation location)
    {
        bool isValid = true;
        foreach (GenericTypeParameter typeParameter in overload.TypeParameters)
        {
            // Type parameters that have no binding, are bound to Unknown, or have no constraints
            // are skipped.
            if (!substitutions.TryGetValue(typeParameter.Name.Lexeme, out TypeSymbol? typeArgument))
                continue;
            if (typeArgument == TypeSymbol.Unknown) continue;
            if (typeParameter.Constraints == null) continue;
            foreach (Token constraintToken in typeParameter.Constraints)
            {
                if (SatisfiesConstraint(typeArgument, constraintToken.Lexeme))
                    continue;
                // Each failing constraint is reported separately at the call location, rather than
                // stopping at the first one.
                Error(
                    $"Type '{typeArgument.Name}' does not satisfy constraint " +
                    $"'{constraintToken.Lexeme}' on type parameter '{typeParameter.Name.Lexeme}'.",
                    location);
                isValid = false;
            }
        }
        return isValid;
    }

    private MemberDescriptor SubstituteGenericMethodDescriptor(
        MemberDescriptor descriptor,
        IReadOnlyDictionary<string, TypeSymbol> substitutions)
    {
        // Each parameter is rebuilt with its type substituted. Its declared type name and all its
        // flags are copied unchanged.
        List<ParameterDescriptor> parameters = descriptor.Parameters.Select(parameter => new ParameterDescriptor
        {
            Name = parameter.Name,
            Type = SubstituteGenericType(
                parameter.DeclaredTypeName, parameter.Type, substitutions, parameter.IsArray),
            DeclaredTypeName = parameter.DeclaredTypeName,
            IsOptional = parameter.IsOptional,
            DefaultValue = parameter.DefaultValue,
            IsByRef = parameter.IsByRef,
            IsParamArray = parameter.IsParamArray,
            IsArray = parameter.IsArray,
            IsAssigns = parameter.IsAssigns,
            IsExtends = parameter.IsExtends,
        }).ToList();
        // Only Type is substituted on the copy. TypeParameters is copied into a new list, so the
        // specialized descriptor still lists its type parameters.
        return new MemberDescriptor
        {
            Name = descriptor.Name,
            Kind = descriptor.Kind,
            OverrideRuntimeName = descriptor.OverrideRuntimeName,
            OverrideDeclaringTypeName = descriptor.OverrideDeclaringTypeName,
            Type = SubstituteGenericType(
                descriptor.DeclaredReturnTypeName, descriptor.Type, substitutions, descriptor.IsArrayReturn),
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
        string? declaredTypeName,
        TypeSymbol erasedType,
        IReadOnlyDictionary<string, TypeSymbol> substitutions,
        bool isArraySyntax = false)
    {
        // Without a declared type name, the erased type is returned unchanged.
        if (string.IsNullOrWhiteSpace(declaredTypeName))
            return erasedType;
        // A null result here leaves the work to GenericTypeSpecializer on the erased type.
        TypeSymbol? replacement = SubstituteGenericTypeName(declaredTypeName, substitutions);
        if (replacement == null)
            return GenericTypeSpecializer.SubstituteType(erasedType, substitutions);
        // Array syntax wraps the replacement. For example, a parameter declared T with IsArray and
        // T bound to Integer becomes an array of Integer.
        return isArraySyntax ? TypeSymbol.ArrayOf(replacement) : replacement;
    }
}
