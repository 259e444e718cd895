/*
 * Type-checks object construction, indexing and indexed assignment, array and dictionary literals,
 * inline functions, expression statements, blocks, and variable and constant declarations. Each
 * visitor checks its subexpressions through CheckValueExpression and reports problems through
 * Error and Warning instead of throwing. Before an argument, element value or initializer is
 * checked, _environment.ExpectedDotShorthandType is saved, set to the type the slot expects, and
 * restored afterward, so the hint never reaches sibling or enclosing expressions. Results that
 * later phases need go into side tables keyed by syntax node: _resolvedTypeNames,
 * _resolvedConstructors, _resolvedIndexers and _declaredValueTypes. Inline functions and blocks
 * replace _environment with a child scope and put the saved one back when they finish.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Telsaren.Compiler;

/// <summary>
/// Walks the AST and performs type checking, name resolution, and access
/// qualifier enforcement. Reports errors without throwing (collects them).
/// </summary>
public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    public TypeSymbol VisitNew(NewExpression expr)
    {
        ParameterDescriptor arg;
        string fullClassName = expr.FullClassName;

        // Try resolving the type name directly; unknown types fail through
        // the normal unknown-type diagnostics.
        TypeSymbol resolvedClassType = ResolveTypeName(fullClassName, expr.ClassName.Location);
        // When resolution fails, className keeps the raw written name, so the catalog checks and
        // messages below still have a name to report.
        string className = resolvedClassType != TypeSymbol.Unknown ? resolvedClassType.Name : fullClassName;
        TypeSymbol constructedClassType = resolvedClassType;

        // When Of clauses are present, build the fully constructed type from the
        // base class name + type arguments (e.g. "Box(Of String)").
        if (expr.TypeArguments is { Count: > 0 })
        {
            // The constructed name is built from the lexemes of the type arguments. For example,
            // New Box(Of Integer, String) resolves "Box(Of Integer, String)". With no Of clause,
            // constructedClassType stays equal to resolvedClassType.
            string constructedName = fullClassName + "(Of " + string.Join(", ", expr.TypeArguments.Select(t => t.Lexeme)) + ")";
            constructedClassType = ResolveTypeName(constructedName, expr.Location);
        }

        // This runs before the Unknown check, so an unresolved name is still tested against the
        // catalog under its written form.
        if (!_builtInApiCatalog.CanConstructType(className))
            Error($"Type '{className}' cannot be constructed directly; it is supplied by the host.", expr);

        if (resolvedClassType == TypeSymbol.Unknown)
        {
            ReportUnknownType(fullClassName, expr.ClassName.Location);
        }
        else
        {
            // URL and Duration can be declared and passed as parameters, but
            // cannot be constructed with New; their factory methods are the
            // only way to create them.
            if (resolvedClassType == TypeSymbol.URL)
                Error("URL cannot be constructed with New. Use URL.Parse() or URL.TryParse().", expr);
            if (resolvedClassType == TypeSymbol.Duration)
            {
                Error("Duration cannot be constructed with New. Use Duration.FromTicks(), a Duration.From... unit factory, or a numeric unit method such as Seconds().", expr);
            }

            // The resolved name is recorded for this node only when the written name is not a
            // generic type parameter that is active in the current scope.
            if (!IsActiveGenericTypeParameter(fullClassName))
                _resolvedTypeNames[expr] = resolvedClassType.Name;

            WarnIfTypeDeprecated(resolvedClassType, expr.ClassName.Location, expr.ClassName.Lexeme, expr.ClassName.Lexeme.Length);
        }

        // Set expected signature from constructor overloads. For classes, the exact
        // same-class non-Shared Constructor lookup decides the chosen descriptor
        // through the standard signature checker. Runtime lookup is retained only
        // for built-in/host types that declare no compiled constructor source.
        List<ParameterDescriptor>? expectedArgumentParameters = null;
        // These stay null when no constructor source is found. In that case argument types are
        // checked without an expected signature, and the built-in fallback further down decides
        // whether a runtime constructor is recorded.
        IReadOnlyList<MemberDescriptor>? expectedConstructorOverloads = null;
        // constructorOwner starts as the class itself and is replaced by the declaring type that
        // the lookup reports. The owner is then passed to TryRecordResolvedConstructorInfo.
        string constructorOwner = className;
        // Classes that have compiled method signatures get their constructors from their own
        // declared Constructor overloads. Every other type falls to the built-in API catalog.
        if (_classMethodSignatures.ContainsKey(className))
        {
            if (LookupMethodOverloads(constructedClassType, "Constructor") is { } constructorLookup)
            {
                // Private constructors are excluded from the candidates. If every overload is
                // private, the inaccessible-member error quotes the access of the first overload,
                // and no expected signature is set.
                var callable = constructorLookup.Overloads
                    .Where(c => c.Access != CompiledAccess.Private)
                    .ToList();
                if (callable.Count == 0)
                {
                    Error(FormatInaccessibleMemberMessage(
                        "Constructor", constructorLookup.Overloads[0].Access,
                        constructorLookup.DeclaringTypeName), expr);
                }
                else
                {
                    // Argument hints, argument checking and overload selection all use the
                    // effective descriptors, not the raw overloads.
                    var effectiveConstructors = callable.Select(c => EffectiveMemberDescriptor(c)).ToList();
                    expectedConstructorOverloads = effectiveConstructors;
                    constructorOwner = constructorLookup.DeclaringTypeName;
                    // Only the parameter list that matches the argument count is used here, and
                    // only to give each argument an expected type hint. The real overload checking
                    // happens after all arguments are typed.
                    expectedArgumentParameters = FindContextualArgumentParameters(
                        effectiveConstructors, isInitializer: false,
                        argCount: expr.Arguments.Count);
                }
            }
        }
        else
        {
            // This path covers host and built-in types. Their constructors come from the runtime
            // catalog.
            var runtimeConstructors = _builtInApiCatalog.GetMemberOverloads(className, "Constructor");
            if (runtimeConstructors.Count > 0)
            {
                expectedConstructorOverloads = runtimeConstructors;
                expectedArgumentParameters = FindContextualArgumentParameters(
                    expectedConstructorOverloads, isInitializer: false,
                    argCount: expr.Arguments.Count);
            }
            else if (_builtInApiCatalog.PluginSurface?.IsPluginType(className) == true)
            {
                // Only plugin types get this error. A non-plugin type with no catalog constructors
                // is not reported here.
                Error($"Type '{className}' cannot be constructed; it declares no accessible constructor.",
                    expr.ClassName);
            }
        }

        var argTypes = new List<TypeSymbol>();
        for (int i = 0; i < expr.Arguments.Count; i++)
        {
            // The hint is saved and restored for each argument, so the expected type of argument i
            // never stays set while argument i+1 is checked.
            var savedArgExpected = _environment.ExpectedDotShorthandType;
            if (expectedArgumentParameters is not null
                && i < expectedArgumentParameters.Count)
            {
                arg = expectedArgumentParameters[i];
                // The parameter list may hold null entries. A null entry leaves the outer hint in
                // place for that argument.
                if (arg is not null)
                {
                    var expectedArgumentType = EffectiveArgumentParameterType(
                        arg, constructedClassType,
                        $"{className} constructor");
                    // An expected type that cannot be worked out, for example a generic parameter
                    // type that cannot be substituted, also leaves the outer hint unchanged.
                    if (expectedArgumentType != TypeSymbol.Unknown)
                        _environment.ExpectedDotShorthandType = expectedArgumentType;
                }
            }
            // Arguments are checked left to right, so each index in argTypes matches the same
            // index in expr.Arguments. The checks below depend on that.
            argTypes.Add(CheckValueExpression(expr.Arguments[i]));
            _environment.ExpectedDotShorthandType = savedArgExpected;
        }

        if (expectedConstructorOverloads is not null)
        {
            // CheckArgumentTypes reports mismatches against the whole overload set. Exact
            // selection is done separately, and only to find the constructor whose deprecation
            // should be warned about.
            CheckArgumentTypes(argTypes, expr.Arguments, expectedConstructorOverloads, isInitializer: false,
                $"{className} constructor", expr.Location, constructedClassType, className,
                DurationMigrationMemberKind.Constructor);
            if (TryFindExactCompatibleOverload(
                expectedConstructorOverloads, isInitializer: false, argTypes,
                out var selectedConstructor, constructedClassType,
                $"{className} constructor", expr.Arguments))
            {
                WarnIfMemberDeprecated(
                    selectedConstructor,
                    expr.ClassName.Location,
                    className,
                    expr.ClassName.Lexeme.Length);
            }
            // This call runs whether or not an exact overload was found.
            // TryRecordResolvedConstructorInfo decides for itself whether to record anything.
            TryRecordResolvedConstructorInfo(
                expr, expectedConstructorOverloads, argTypes, className,
                constructedClassType, constructorOwner);
        }
        else
        {
            // With no known constructor overloads, construction goes through the nearest ancestor
            // that the catalog knows. For example, a class that derives from a catalog exception
            // type and declares no Constructor records runtime dispatch to that ancestor's
            // constructor. Object and plugin types are never recorded this way.
            var builtInType = NearestBuiltInType(constructedClassType);
            if (builtInType is not null
                && builtInType != TypeSymbol.Object
                && (_builtInApiCatalog.HasType(builtInType.Name)
                    || constructedClassType.IsSubtypeOf(TypeSymbol.Exception))
                && _builtInApiCatalog.PluginSurface?.IsPluginType(builtInType.Name) != true)
            {
                _resolvedConstructors[expr] = new ResolvedCallInfo
                {
                    TargetKind = ResolvedCallTargetKind.Constructor,
                    DeclaringTypeName = builtInType.Name,
                    CallableName = "Constructor",
                    ExactMethodName = "Constructor",
                    UsesRuntimeConstructorDispatch = true
                };
            }
        }

        // The result prefers the constructed generic type, then the plainly resolved type. The
        // last fallback resolves className again without a source location.
        return constructedClassType != TypeSymbol.Unknown ? constructedClassType : (resolvedClassType != TypeSymbol.Unknown ? resolvedClassType : ResolveTypeName(className));
    }

    private TypeSymbol? NearestBuiltInType(TypeSymbol type)
    {
        // The walk starts at the type itself and follows Parent upward. It returns the first type
        // the catalog has, or null once the chain ends.
        for (var current = type; current is not null; current = current.Parent)
            if (_builtInApiCatalog.HasType(current.Name)) return current;
        return null;
    }

    public TypeSymbol VisitInterpolatedString(InterpolatedStringExpression expr)
    {
        foreach (var part in expr.Parts)
        {
            // Each part is checked only for its diagnostics. The result is String whatever the
            // parts evaluate to.
            CheckValueExpression(part);
        }
        return TypeSymbol.String;
    }

    public TypeSymbol VisitArrayLiteral(ArrayLiteralExpression expr)
    {
        // An empty literal gives the untyped Array, because there are no elements to infer an
        // element type from.
        if (expr.Elements.Count == 0)
            return TypeSymbol.Array;

        var elementTypes = new List<TypeSymbol>(expr.Elements.Count);
        foreach (var elem in expr.Elements)
            elementTypes.Add(CheckValueExpression(elem));

        // FindCommonType returns null when the elements share no common type. In that case no
        // casts are recorded and the result is the untyped Array.
        var common = FindCommonType(elementTypes);

        if (common is not null)
        {
            // Record widening casts for fixed-width integral elements
            for (int i = 0; i < elementTypes.Count; i++)
            {
                // Implicit casts are considered only for elements of fixed-width integral types.
                // RecordImplicitCastIfNeeded decides, for each such element, whether a widening to
                // the common type is needed.
                if (IntegralTypes.IsFixedWidth(elementTypes[i].Name))
                {
                    RecordImplicitCastIfNeeded(expr.Elements[i], elementTypes[i], common);
                }
            }
            return TypeSymbol.ArrayOf(common);
        }

        return TypeSymbol.Array;
    }

    /// <summary>
    /// Keys and values are unified independently. A typed dictionary results only when both have a
    /// common type.
    /// </summary>
    public TypeSymbol VisitDictionaryLiteral(DictionaryLiteralExpression expr)
    {
        if (expr.Entries.Count == 0)
            return TypeSymbol.Dictionary;

        var keyTypes = new List<TypeSymbol>(expr.Entries.Count);
        var valueTypes = new List<TypeSymbol>(expr.Entries.Count);
        // Keys and values are collected in entry order, so index i in both lists refers to
        // expr.Entries[i].
        foreach (var (key, value) in expr.Entries)
        {
            keyTypes.Add(CheckValueExpression(key));
            valueTypes.Add(CheckValueExpression(value));
        }

        var keyCommon = FindCommonType(keyTypes);
        var valueCommon = FindCommonType(valueTypes);

        if (keyCommon is not null && valueCommon is not null)
        {
            // Record widening casts for fixed-width integral keys and values
            for (int i = 0; i < expr.Entries.Count; i++)
            {
                // This applies the same rule as for array elements: only fixed-width integral keys
                // and values are considered for recorded widening casts.
                if (IntegralTypes.IsFixedWidth(keyTypes[i].Name))
                    RecordImplicitCastIfNeeded(expr.Entries[i].Key, keyTypes[i], keyCommon);
                if (IntegralTypes.IsFixedWidth(valueTypes[i].Name))
                    RecordImplicitCastIfNeeded(expr.Entries[i].Value, valueTypes[i], valueCommon);
            }
            return TypeSymbol.DictionaryOf(keyCommon, valueCommon);
        }

        return TypeSymbol.Dictionary;
    }
    public TypeSymbol VisitIndex(IndexExpression expr)
    {
        // The receiver and every index are checked before any error is raised, so problems inside
        // the index expressions are still reported.
        var objType = CheckValueExpression(expr.Object);

        var indexTypes = expr.Indices.Select(CheckValueExpression).ToList();

        // Built-in containers take exactly one index. Any other count is an error and gives
        // Unknown.
        if (IsBuiltInIndexableType(objType))
        {
            if (expr.Indices.Count != 1)
            {
                Error(
                    "Built-in arrays, dictionaries, and MemoryBlock support exactly one index. Use chained indexes or a user-defined class indexer for multiple index arguments.",
                    expr);
                return TypeSymbol.Unknown;
            }

            // The element type is chosen in this order: array element, then dictionary value, then
            // Integer for MemoryBlock. A container whose element type is not known gives Unknown.
            if (objType.ArrayElementType != null)
                return objType.ArrayElementType;
            if (objType.DictionaryValueType != null)
                return objType.DictionaryValueType;
            if (objType == TypeSymbol.MemoryBlock)
                return TypeSymbol.Integer;
            return TypeSymbol.Unknown;
        }

        // Every other receiver goes through the user-defined Operator_Subscript getter. On
        // success, the getter's return type becomes the type of the expression.
        if (TryResolveUserIndexer(objType, indexTypes, expr.Indices,
            isSetter: false, expr.Location, out var indexer))
        {
            _resolvedIndexers[expr] = indexer!;
            return indexer!.Descriptor.Type;
        }

        // When resolution fails, TryResolveUserIndexer has already reported the reason, except for
        // Unknown and Object receivers.
        return TypeSymbol.Unknown;
    }

    public TypeSymbol VisitIndexSet(IndexSetExpression expr)
    {
        var objType = CheckValueExpression(expr.Object);
        var indexTypes = expr.Indices.Select(CheckValueExpression).ToList();

        // The element type is worked out before the value is checked, so the right-hand side can
        // use it as its dot-shorthand hint. For example, assigning into a String array gives the
        // hint String.
        TypeSymbol? builtInElementType = objType == TypeSymbol.MemoryBlock
            ? TypeSymbol.Integer
            : objType.ArrayElementType ?? objType.DictionaryValueType;

        var savedExpected = _environment.ExpectedDotShorthandType;
        if (builtInElementType is not null && builtInElementType != TypeSymbol.Unknown)
            _environment.ExpectedDotShorthandType = builtInElementType;

        var valueType = CheckValueExpression(expr.Value);
        _environment.ExpectedDotShorthandType = savedExpected;

        if (IsBuiltInIndexableType(objType))
        {
            if (expr.Indices.Count != 1)
            {
                Error(
                    "Built-in arrays, dictionaries, and MemoryBlock support exactly one index. Use chained indexes or a user-defined class indexer for multiple index arguments.",
                    expr);
                // Indexed assignment has the type of the assigned value, even when the index count
                // is wrong.
                return valueType;
            }

            // The value is checked against the element type only when that type is known.
            // Otherwise any value is accepted here.
            if (builtInElementType != null && builtInElementType != TypeSymbol.Unknown)
            {
                if (!IsAssignableAndRecordImplicitCast(expr.Value, valueType, builtInElementType))
                {
                    // containerType only names the container in the message. MemoryBlock is tested
                    // first, then array, and anything else is called a dictionary.
                    var containerType = objType == TypeSymbol.MemoryBlock
                        ? "MemoryBlock"
                        : objType.IsArray ? "array" : "dictionary";
                    TypeMismatchError(
                        $"Cannot assign '{valueType}' to {containerType} element of type '{builtInElementType}'.",
                        valueType, builtInElementType, expr.Location, expr.Value);
                }
            }

            return valueType;
        }

        // For a setter, the assigned value is added as the final argument, to match a setter whose
        // last parameter is Assigns. For example, obj(i, j) = v resolves with the arguments [i, j,
        // v].
        var setterArgTypes = indexTypes.Append(valueType).ToList();
        var setterArgExprs = expr.Indices.Append(expr.Value).ToList();
        if (TryResolveUserIndexer(objType, setterArgTypes, setterArgExprs,
            isSetter: true, expr.Location, out var indexer))
        {
            _resolvedIndexers[expr] = indexer!;
            return valueType;
        }

        // On failure the value type is still returned. TryResolveUserIndexer has already reported
        // any error.
        return valueType;
    }

    private static bool IsBuiltInIndexableType(TypeSymbol type)
        => type.IsArray || type.IsDictionary || type == TypeSymbol.MemoryBlock;

    private bool TryResolveUserIndexer(TypeSymbol objectType,
        IReadOnlyList<TypeSymbol> argTypes, IReadOnlyList<Expression> argExpressions,
        bool isSetter, SourceLocation location, out ResolvedIndexerInfo? info)
    {
        // An Unknown receiver reports nothing and resolves nothing.
        info = null;
        if (objectType == TypeSymbol.Unknown)
            return false;

        if (LookupMethodOverloadsForReceiver(objectType, "Operator_Subscript",
            caseInsensitive: false) is not { } lookup)
        {
            // An Object receiver with no subscript operator is not reported. Every other receiver
            // gets an indexing or indexed-assignment error.
            if (objectType != TypeSymbol.Object)
            {
                Error(isSetter
                    ? $"Type '{objectType}' does not support indexed assignment."
                    : $"Type '{objectType}' does not support indexing.", location);
            }
            return false;
        }

        // Only accessible overloads are considered, and those are then filtered down to getters or
        // setters.
        var callable = GetAccessibleOverloads(lookup);
        var candidates = callable.Where(o => IsUserIndexerCandidate(o, isSetter)).ToList();
        if (candidates.Count == 0)
        {
            Error(isSetter
                ? $"Type '{objectType}' has no writable Operator_Subscript indexer."
                : $"Type '{objectType}' has no readable Operator_Subscript indexer.", location);
            return false;
        }

        // CheckArgumentTypes reports mismatches against all candidates. After that, the method
        // succeeds only if an exact compatible overload can be chosen.
        CheckArgumentTypes([.. argTypes], [.. argExpressions], candidates,
            isInitializer: false, "Operator_Subscript", location);
        if (!TryFindExactCompatibleOverload(candidates, isInitializer: false,
            argTypes, out var descriptor, callableName: "Operator_Subscript",
            argExpressions: argExpressions))
            return false;

        // Implicit casts are recorded against the chosen descriptor, so each argument is converted
        // to that overload's parameter types. The deprecation warning uses a span length of 0.
        RecordArgumentImplicitCasts(argTypes, argExpressions, descriptor, false,
            objectType, "Operator_Subscript");
        WarnIfMemberDeprecated(descriptor, location, lookup.DeclaringTypeName, 0);
        info = new ResolvedIndexerInfo(
            lookup.DeclaringTypeName, BuildExactMethodName(descriptor, false), descriptor);
        return true;
    }

    private static bool IsUserIndexerCandidate(MemberDescriptor descriptor, bool isSetter)
    {
        // Shared and generic overloads never count as indexers.
        if (descriptor.IsShared || descriptor.TypeParameters.Count > 0)
            return false;

        // A setter returns Void, ends with an Assigns parameter, and has at least one index before
        // it, as in (i As Integer, Assigns v As String). A getter returns a value, has no Assigns
        // parameter, and takes at least one index.
        bool hasAssigns = descriptor.Parameters.Count > 0
            && descriptor.Parameters[^1].IsAssigns;

        return isSetter
            ? descriptor.Type == TypeSymbol.Void && hasAssigns
                && descriptor.Parameters.Count >= 2
            : descriptor.Type != TypeSymbol.Void
                && !descriptor.Parameters.Any(p => p.IsAssigns)
                && descriptor.Parameters.Count >= 1;
    }
    public TypeSymbol VisitInlineFunction(InlineFunctionExpression expr)
    {
        // The function body gets a child scope, which is discarded afterward. Clearing the
        // inherited event handler means the body does not see the enclosing one.
        var savedEnv = _environment;
        _environment = _environment.BeginScope();
        _environment.CurrentInheritedEventHandler = null;

        foreach (var param in expr.Parameters)
        {
            // Each parameter is checked for member shadowing, defined in the scope, recorded as a
            // declaration, and stored in _parameterTypes for later phases.
            WarnIfShadowingMember(param.Name, "Parameter");
            var paramType = ResolveParameterStorageType(param);
            _environment.DefineParameter(param.Name.Lexeme, paramType, param.Name.Location, param.Name.Lexeme.Length);
            _environment.RecordValueDeclaration(param.Name.Lexeme, new ResolvedValueDeclaration(param));
            _parameterTypes[param] = paramType;
            // ParamArray and array parameters are also marked as arrays by name in the new scope.
            if (param.IsParamArray || param.IsArray)
                _environment.DefineAsArray(param.Name.Lexeme);
        }

        // The type of the body is discarded. The inline function itself is typed Unknown.
        CheckExpression(expr.Body);

        _environment = savedEnv;
        return TypeSymbol.Unknown; // function type
    }

    public TypeSymbol VisitExpressionStatement(ExpressionStatement stmt)
    {
        // The expression is checked first, so a call records its resolved overload before the
        // async test below reads _resolvedOverloads.
        CheckExpression(stmt.Expression);
        // Only calls, assignments, and New are useful as statements.
        if (!IsValidStatementExpression(stmt.Expression))
        {
            Error("Expression result is unused. Only calls, assignments, and `New` are valid as statements.", stmt);
        }

        // Warn about fire-and-forget async calls.
        if (stmt.Expression is CallExpression syncCall && _resolvedOverloads.TryGetValue(
            syncCall, out var syncOverload) && syncOverload.SelectedOverload.IsAsync)
        {
            // Extract method name for more helpful diagnostic
            string methodName = syncCall.Callee switch
            {
                GetExpression g => g.Name.Lexeme,
                VariableExpression v => v.Name.Lexeme,
                _ => "MethodName"
            };
            // The suggested discard uses the callee's name. If the callee is neither a member
            // access nor a plain name, the placeholder MethodName is used instead.
            Warning($"Result of async call is not awaited. Exceptions will be silently lost. Use '_ = {methodName}()' to suppress this warning.", syncCall.Location, WarningCategory.AsyncCallNotAwaited, methodName.Length);
        }
        return TypeSymbol.Void;
    }

    // ===================================================================
    // Statements
    // ===================================================================

    /// <summary>
    /// Returns true if the expression is valid at statement level.
    /// Valid statement-level expressions are: CallExpression, NewExpression,
    /// AssignmentExpression, CompoundAssignmentExpression, SetExpression,
    /// IndexSetExpression, and AwaitExpression. Operators, literals, and
    /// pure getters are not valid as statements.
    /// </summary>
    private static bool IsValidStatementExpression(Expression expr)
    {
        // Only these node kinds pass. Any other expression used as a statement gets the
        // unused-result error.
        return expr is CallExpression or
               NewExpression or
               AssignmentExpression or
               CompoundAssignmentExpression or
               SetExpression or
               IndexSetExpression or
               AwaitExpression;
    }
    public TypeSymbol VisitBlock(BlockStatement stmt)
    {
        var savedEnv = _environment;
        _environment = _environment.BeginScope();
        // The flow result of the block's statements is stored in _statementFlow. Unused-variable
        // warnings are emitted while the block's scope is still current, and only then is the
        // scope dropped.
        _statementFlow = CheckStatementList(stmt.Statements, stmt.Span);
        EmitUnusedVariableWarnings();
        _environment = savedEnv;
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitVarDeclaration(VarDeclaration stmt)
    {
        TypeSymbol? initType = null;
        TypeSymbol varType;

        if (stmt.Initializer is not null)
        {
            var saved = _environment.ExpectedDotShorthandType;
            if (stmt.TypeName.HasValue)
            {
                // An initializer of the form New Array(Of T) supplies its own declared type. Every
                // other initializer uses the written type name, with the array flag.
                var declaredValueType = stmt.Initializer is NewExpression n
                    && n.TypeArguments is { Count: > 0 }
                    && string.Equals(n.FullClassName, "Array", StringComparison.OrdinalIgnoreCase)
                        ? ResolveNewExpressionDeclaredType(n)
                        : ResolveDeclaredType(stmt.TypeName.Value, stmt.IsArray);
                // For an array declaration, the element type becomes the hint. For example, a
                // String array initializer gives its elements the hint String.
                var elemDeclaredType = declaredValueType.ArrayElementType ?? declaredValueType;
                if (elemDeclaredType != TypeSymbol.Unknown)
                    _environment.ExpectedDotShorthandType = elemDeclaredType;
            }
            initType = CheckValueExpression(stmt.Initializer);
            _environment.ExpectedDotShorthandType = saved;
        }

        if (stmt.TypeName.HasValue)
        {
            // New Array(Of Type) initializer is the canonical form of the
            // deprecated explicit String[] variable[1] = {...} syntax. The
            // NewExpression already carries the element type, so we use it
            // directly without resolving TypeName as a class.
            if (stmt.Initializer is NewExpression { ClassName: { } className } newExpr
                && string.Equals(stmt.TypeName.Value.Lexeme, className.Lexeme, StringComparison.OrdinalIgnoreCase)
                && (!string.Equals(newExpr.FullClassName, className.Lexeme, StringComparison.OrdinalIgnoreCase)
                    || newExpr.TypeArguments is { Count: > 0 }))
            {
                varType = initType is not null && initType != TypeSymbol.Unknown
                    ? initType
                    : ResolveTypeName(newExpr.FullClassName);
            }
            else
            {
                varType = ResolveDeclaredType(stmt.TypeName.Value, stmt.IsArray);
            }

            if (initType is not null && varType != TypeSymbol.Unknown)
            {
                // Nothing assigned to a value type gets its own error. Every other pairing goes
                // through the assignability check, which also records any implicit cast.
                if (initType == TypeSymbol.Nothing && varType.IsValueType)
                {
                    Error($"Cannot assign Nothing to value type '{varType.Name}'.", stmt);
                }
                else if (!IsAssignableAndRecordImplicitCast(stmt.Initializer, initType, varType))
                {
                    // A Duration assigned to a numeric variable gets a dedicated migration
                    // diagnostic when migration information is found. Otherwise it gets the
                    // generic mismatch error.
                    if (initType == TypeSymbol.Duration
                        && IsNumeric(varType)
                        && TryFindDurationOutputMigration(stmt.Initializer,
                            out var durationMigration))
                    {
                        ReportChangedDurationOutput(stmt.Initializer, durationMigration,
                            stmt.TypeName.Value);
                    }
                    else
                    {
                        TypeMismatchError(
                            $"Cannot assign '{initType}' to variable of type '{varType}'.",
                            initType, varType, stmt.Location, stmt.Initializer);
                    }
                }
            }
        }
        else if (initType is not null && initType != TypeSymbol.Unknown && initType != TypeSymbol.Nothing)
        {
            // Without a written type, the variable takes the inferred type of its initializer. A
            // missing, Unknown or Nothing initializer leaves it Unknown.
            varType = initType;
        }
        else
        {
            varType = TypeSymbol.Unknown;
        }

        // At most one shadowing warning is issued. Variable or parameter shadowing takes priority,
        // then member constants, and member shadowing is checked last.
        var enclosingKind = _environment.GetEnclosingShadowedSymbolKind(stmt.Name.Lexeme);
        if (enclosingKind == EnclosingShadowedSymbolKind.VariableOrParameter)
            Warning($"Variable '{stmt.Name.Lexeme}' shadows a variable in an enclosing scope.", stmt.Name.Location, WarningCategory.ShadowedVariable, stmt.Name.Lexeme.Length);
        else if (enclosingKind == EnclosingShadowedSymbolKind.MemberConstant)
            Warning($"Variable '{stmt.Name.Lexeme}' has the same name as a constant in an enclosing class or module.", stmt.Name.Location, WarningCategory.ShadowedVariable, stmt.Name.Lexeme.Length);
        // Member-shared shadowing — only inside member bodies (not at file top-level).
        else if (_environment.CurrentMethodName is not null || _environment.ExpectedReturnType is not null)
            WarnIfShadowingMember(stmt.Name, "Variable");

        // A Double variable initialized directly from a backslash division gets a warning, because
        // backslash division truncates.
        if (varType == TypeSymbol.Double && stmt.Initializer is BinaryExpression { Operator.Type: TokenType.Backslash })
            Warning("Integer division '\\' assigned to a Double variable — did you mean '/'?", ((BinaryExpression)stmt.Initializer).Operator.Location, WarningCategory.IntegerDivisionTruncation);

        // The name is defined only after its initializer has been checked. So if the initializer
        // uses the same name, it refers to a binding in an enclosing scope.
        _environment.DefineWithLocation(stmt.Name.Lexeme, varType, stmt.Name.Location, stmt.Name.Lexeme.Length);
        _environment.RecordValueDeclaration(stmt.Name.Lexeme, new ResolvedValueDeclaration(stmt));
        _declaredValueTypes[stmt] = varType;
        if (stmt.IsArray) _environment.DefineAsArray(stmt.Name.Lexeme);
        return TypeSymbol.Void;
    }

    public TypeSymbol VisitConstDeclaration(ConstDeclaration stmt)
    {
        // A duplicate constant is reported with a pointer to its first declaration. Checking then
        // continues so that the initializer is still typed.
        if (!_environment.TryDeclareConstant(
            stmt.Name.Lexeme, stmt.Name.Span, out var firstDeclaration))
        {
            Error(
                $"Constant '{stmt.Name.Lexeme}' is already declared in this scope.",
                stmt.Name,
                relatedSpans: [new DiagnosticRelatedSpan(
                    firstDeclaration, "The first declaration is here."
                )]);
        }
        var saved = _environment.ExpectedDotShorthandType;
        TypeSymbol? declaredType = null;
        if (stmt.TypeName.HasValue)
        {
            declaredType = ResolveDeclaredType(stmt.TypeName.Value, isArray: false);
            if (declaredType != TypeSymbol.Unknown)
                _environment.ExpectedDotShorthandType = declaredType;
        }
        var initType = CheckValueExpression(stmt.Initializer);
        _environment.ExpectedDotShorthandType = saved;

        TypeSymbol constType;
        if (stmt.TypeName.HasValue)
        {
            // declaredType is always set on this branch, because it was resolved above whenever a
            // type name is present.
            constType = declaredType;
            if (constType != TypeSymbol.Unknown)
            {
                if (!IsAssignableAndRecordImplicitCast(stmt.Initializer, initType, constType))
                {
                    TypeMismatchError(
                        $"Cannot assign '{initType}' to constant of type '{constType}'.",
                        initType, constType,
                        stmt.Location, stmt.Initializer);
                }
            }
        }
        else
        {
            // An untyped constant takes its initializer's type, or Unknown when that type is
            // Unknown.
            constType = initType is not null && initType != TypeSymbol.Unknown
                ? initType
                : TypeSymbol.Unknown;
        }

        _declaredValueTypes[stmt] = constType;

        // Constants inside a class or module body are recorded as member
        // constants; elsewhere they are defined like variables.
        var memberContainer = CurrentMemberConstantContainer;
        // Inside a class or module body the constant is registered on its container. Elsewhere it
        // is defined and recorded like a local variable.
        if (memberContainer is not null)
            _environment.DefineMemberConstant(stmt.Name.Lexeme, constType, memberContainer);
        else
        {
            _environment.DefineWithLocation(
                stmt.Name.Lexeme, constType, stmt.Name.Location,
                stmt.Name.Lexeme.Length);
            _environment.RecordValueDeclaration(
                stmt.Name.Lexeme, new ResolvedValueDeclaration(stmt));
        }

        return TypeSymbol.Void;
    }
}
