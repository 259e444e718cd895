/*
 * Type-checks object construction, interpolated strings, array and dictionary literals, index
 * reads and writes, inline functions, expression statements, blocks, and variable and constant
 * declarations. Each visitor checks its child expressions through CheckValueExpression, reports
 * errors and warnings, and returns the node's type. Results are stored in dictionaries keyed by
 * the syntax node: _resolvedConstructors, _resolvedIndexers, _resolvedTypeNames and
 * _declaredValueTypes. The visitors share one pattern for _environment.ExpectedDotShorthandType:
 * save it, set it to the target type while one child is checked, then restore it, so dot-shorthand
 * resolves against the slot it fills. Blocks and inline functions swap _environment for a child
 * scope and put the previous one back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Compiler
{
    public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
    {
        /// <summary>
        /// Resolves the written class name and any type arguments, and rejects types that are
        /// host-supplied, unknown, URL or Duration. It then gathers constructor overloads, from the
        /// user class's signatures or from the built-in catalog, and checks each argument against
        /// the contextual parameter type. It selects an overload and records how the constructor
        /// call resolves. The result prefers the constructed generic type, then the open type, and
        /// finally a re-resolution of the normalized name.
        /// </summary>
        public TypeSymbol VisitNew(NewExpression expr)
        {
            var fullClassName = expr.FullClassName;
            // When resolution fails, normalizedClassName falls back to the raw written text, so
            // the catalog lookups below use the source spelling rather than a canonical name.
            var resolvedClassType = ResolveTypeName(fullClassName, expr.ClassName.Location);
            var normalizedClassName = resolvedClassType != TypeSymbol.Unknown 
                ? resolvedClassType.Name 
                : fullClassName;
            var constructedClassType = resolvedClassType;
            if (expr.TypeArguments?.Count > 0)
            {
                // Type arguments are joined by their lexemes only, e.g. class "Box" with arguments
                // A and B resolves "Box(Of A, B)". Without type arguments the constructed type
                // stays the same as the open type.
                var constructedTypeName = fullClassName + "(Of " + string.Join(", ", expr.TypeArguments.Select(argument => argument.Lexeme)) + ")";
                constructedClassType = ResolveTypeName(constructedTypeName, expr.Location);
            }
            if (!_builtInApiCatalog.CanConstructType(normalizedClassName))
                Error($"Type '{normalizedClassName}' cannot be constructed directly; it is supplied by the host.", expr);

            if (resolvedClassType == TypeSymbol.Unknown)
                ReportUnknownType(fullClassName, expr.ClassName.Location);

            if (resolvedClassType == TypeSymbol.URL)
                Error("URL cannot be constructed with New. Use URL.Parse() or URL.TryParse().", expr);

            if (resolvedClassType == TypeSymbol.Duration)
            {
                Error(
                    "Duration cannot be constructed with New. Use Duration.FromTicks(), a Duration.From... unit factory, "
                    + "or a numeric unit method such as Seconds().",
                    expr);
            }
            
            // The name is recorded only when resolution succeeded and the written name is not an
            // active generic type parameter.
            if (resolvedClassType != TypeSymbol.Unknown && !IsActiveGenericTypeParameter(fullClassName))
                _resolvedTypeNames[expr] = resolvedClassType.Name;

            if (resolvedClassType != TypeSymbol.Unknown)
            {
                WarnIfTypeDeprecated(resolvedClassType, expr.ClassName.Location, expr.ClassName.Lexeme, expr.ClassName.Lexeme.Length);
            }

            List<ParameterDescriptor> constructorParameters = null;
            IReadOnlyList<MemberDescriptor> constructorOverloads = null;
            string constructorEmitCallableTypeName = normalizedClassName;
            // A user-declared class is identified by having entries in _classMethodSignatures.
            // Every other name goes to the built-in catalog branch.
            if (_classMethodSignatures.ContainsKey(normalizedClassName))
            {
                if (LookupMethodOverloads(constructedClassType, "Constructor") is { } constructorLookup)
                {
                    IReadOnlyList<MemberDescriptor> constructorDescriptors = constructorLookup.Overloads;
                    // Only constructors accessible from the current context are kept. If none
                    // remain, the first declared overload's access level is used in the error
                    // message.
                    var accessibleConstructors = constructorDescriptors
                        .Where(descriptor => CanAccessMember(constructorLookup.DeclaringTypeName, descriptor.Access)).ToList();
                    // When no overload is accessible, constructorOverloads stays null. Argument
                    // checking against overloads is then skipped, and the fallback branch near the
                    // end runs instead.
                    if (accessibleConstructors.Count == 0)
                    {
                        Error(
                            FormatInaccessibleMemberMessage("Constructor", constructorDescriptors[0].Access, constructorLookup.DeclaringTypeName),
                            expr);
                    }
                    else
                    {
                        // Every accessible overload passes through StripParamArrayOverload before
                        // it is used for matching and recording.
                        var strippedConstructors = accessibleConstructors
                            .Select(StripParamArrayOverload)
                            .ToList();
                        constructorOverloads = strippedConstructors;
                        // The emitted callable type comes from the lookup's declaring type, not
                        // from the name written in the New expression.
                        constructorEmitCallableTypeName = constructorLookup.DeclaringTypeName;
                        // Yields one parameter per argument position, or null entries. It is used
                        // below only to give each argument its contextual type.
                        constructorParameters = FindContextualArgumentParameters(strippedConstructors, false, expr.Arguments.Count);
                    }
                }
            }
            else
            {
                // For built-in types with no catalog constructors, only plugin types get an error.
                // Other types fall through with constructorOverloads still null.
                var publicCtors = _builtInApiCatalog.GetMemberOverloads(normalizedClassName, "Constructor");
                if (publicCtors.Count > 0)
                {
                    constructorOverloads = publicCtors;
                    constructorParameters = FindContextualArgumentParameters(publicCtors, false, expr.Arguments.Count);
                }
                else if (_builtInApiCatalog.PluginSurface?.IsPluginType(normalizedClassName) == true)
                {
                    Error($"Type '{normalizedClassName}' cannot be constructed; it declares no accessible constructor.", expr.ClassName);
                }
            }

            var argTypes = new List<TypeSymbol>();
            for (int i = 0; i < expr.Arguments.Count; i++)
            {
                // Saving and restoring around every argument stops one argument's context from
                // leaking into the next. If there are three arguments but two contextual
                // parameters, the third is checked with whatever expected type the caller had set.
                var savedExpected = _environment.ExpectedDotShorthandType;
                if (constructorParameters != null && i < constructorParameters.Count && constructorParameters[i] != null)
                {
                    var contextualType = EffectiveArgumentParameterType(
                        constructorParameters[i], constructedClassType, normalizedClassName + " constructor");
                    if (contextualType != TypeSymbol.Unknown)
                        _environment.ExpectedDotShorthandType = contextualType;
                }
                // Arguments are checked even when no overloads were found, so errors inside them
                // are still reported.
                argTypes.Add(CheckValueExpression(expr.Arguments[i]));
                _environment.ExpectedDotShorthandType = savedExpected;
            }

            if (constructorOverloads != null)
            {
                // CheckArgumentTypes reports mismatches across all overloads. The exact-match
                // search below serves only the deprecation warning.
                // TryRecordResolvedConstructorInfo runs whether or not an exact match was found.
                CheckArgumentTypes(argTypes, expr.Arguments, constructorOverloads, false,
                    normalizedClassName + " constructor", expr.Location, constructedClassType, normalizedClassName, DurationMigrationMemberKind.Constructor);

                if (TryFindExactCompatibleOverload(
                    constructorOverloads,
                    false,
                    argTypes,
                    out var constructorDescriptor,
                    constructedClassType,
                    normalizedClassName + " constructor",
                    expr.Arguments))
                {
                    WarnIfMemberDeprecated(constructorDescriptor, expr.ClassName.Location, normalizedClassName, expr.ClassName.Lexeme.Length);
                }
                TryRecordResolvedConstructorInfo(
                    expr,
                    constructorOverloads,
                    argTypes,
                    normalizedClassName,
                    constructedClassType,
                    constructorEmitCallableTypeName);
            }
            else
            {
                // Fallback with no overload list: walk up the parents to the nearest catalog type.
                // Runtime-dispatched construction is recorded only if that ancestor is not Object,
                // is in the catalog (or the type derives from Exception), and is not a plugin
                // type. A type whose nearest catalog ancestor is Object records nothing.
                var builtInType = NearestBuiltInType(constructedClassType);
                if (builtInType != null
                    && builtInType != TypeSymbol.Object
                    && (_builtInApiCatalog.HasType(builtInType.Name) || constructedClassType.IsSubtypeOf(TypeSymbol.Exception))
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

            return constructedClassType != TypeSymbol.Unknown ? constructedClassType
                : resolvedClassType != TypeSymbol.Unknown ? resolvedClassType
                : ResolveTypeName(normalizedClassName);
        }

        /// <summary>
        /// Starts with the type itself and follows Parent links until the catalog knows a name.
        /// Returns null when no ancestor matches or when the type is null.
        /// </summary>
        private TypeSymbol NearestBuiltInType(TypeSymbol type)
        {
            for (var current = type; current != null; current = current.Parent)
            {
                if (_builtInApiCatalog.HasType(current.Name))
                    return current;
            }
            return null;
        }

        /// <summary>
        /// Each part is checked as a value so that its errors surface. The result is String
        /// whatever type the parts have.
        /// </summary>
        public TypeSymbol VisitInterpolatedString(InterpolatedStringExpression expr)
        {
            foreach (var part in expr.Parts)
            {
                CheckValueExpression(part);
            }
            return TypeSymbol.String;
        }

        public TypeSymbol VisitArrayLiteral(ArrayLiteralExpression expr)
        {
            // An empty literal has no element type to infer, so it gets the untyped Array.
            if (expr.Elements.Count == 0) return TypeSymbol.Array;
            
            var elementTypes = new List<TypeSymbol>(expr.Elements.Count);
            foreach (var e in expr.Elements)
                elementTypes.Add(CheckValueExpression(e));
                
            // When no common type exists, the literal becomes an untyped Array and no casts are
            // recorded. Otherwise only fixed-width integral elements get an implicit cast recorded
            // toward the common type; other elements get none here.
            var commonType = FindCommonType(elementTypes);
            if (commonType != null)
            {
                for (int i = 0; i < elementTypes.Count; i++)
                    if (IntegralTypes.IsFixedWidth(elementTypes[i].Name))
                        RecordImplicitCastIfNeeded(expr.Elements[i], elementTypes[i], commonType);
            }
            return commonType != null ? TypeSymbol.ArrayOf(commonType) : TypeSymbol.Array;
        }

        public TypeSymbol VisitDictionaryLiteral(DictionaryLiteralExpression expr)
        {
            // An empty literal gives the untyped Dictionary, with no key or value type.
            if (expr.Entries.Count == 0) return TypeSymbol.Dictionary;

            var keyTypes = new List<TypeSymbol>(expr.Entries.Count);
            var valueTypes = new List<TypeSymbol>(expr.Entries.Count);

            // Within each entry the key is checked before the value, and entries are checked in
            // source order.
            foreach (var (key, value) in expr.Entries)
            {
                keyTypes.Add(CheckValueExpression(key));
                valueTypes.Add(CheckValueExpression(value));
            }

            var keyType = FindCommonType(keyTypes);
            var valueType = FindCommonType(valueTypes);

            // Both common types are required. If either is missing, the result is the untyped
            // Dictionary and no implicit casts are recorded for any entry.
            if (keyType != null && valueType != null)
            {
                for (int i = 0; i < expr.Entries.Count; i++)
                {
                    if (IntegralTypes.IsFixedWidth(keyTypes[i].Name))
                        RecordImplicitCastIfNeeded(expr.Entries[i].Key, keyTypes[i], keyType);
                    if (IntegralTypes.IsFixedWidth(valueTypes[i].Name))
                        RecordImplicitCastIfNeeded(expr.Entries[i].Value, valueTypes[i], valueType);
                }
                return TypeSymbol.DictionaryOf(keyType, valueType);
            }

            return TypeSymbol.Dictionary;
        }

        /// <summary>
        /// The object and every index are checked first, so index expressions get diagnostics even
        /// on error paths. Built-in indexables allow exactly one index. The result is the array
        /// element type, then the dictionary value type, then Integer for MemoryBlock, or Unknown
        /// for an untyped array or dictionary. The index type is not compared with a dictionary key
        /// type here.
        /// </summary>
        public TypeSymbol VisitIndex(IndexExpression expr)
        {
            TypeSymbol objType = CheckValueExpression(expr.Object);
            var indexTypes = expr.Indices.Select(CheckValueExpression).ToList();
            if (IsBuiltInIndexableType(objType))
            {
                if (expr.Indices.Count != 1)
                {
                    Error(
                        "Built-in arrays, dictionaries, and MemoryBlock support exactly one index. Use chained indexes or a user-defined class indexer for multiple index arguments.",
                        expr);
                    return TypeSymbol.Unknown;
                }
                if (objType.ArrayElementType != null)
                    return objType.ArrayElementType;
                if (objType.DictionaryValueType != null)
                    return objType.DictionaryValueType;
                if (objType == TypeSymbol.MemoryBlock)
                    return TypeSymbol.Integer;
                return TypeSymbol.Unknown;
            }
            // Any other receiver goes through the user Operator_Subscript lookup. On success the
            // resolution is stored for the node and the indexer's declared return type is
            // returned.
            if (TryResolveUserIndexer(objType, indexTypes, expr.Indices, false, expr.Location, out var info))
            {
                _resolvedIndexers[expr] = info;
                return info.Descriptor.Type;
            }
            return TypeSymbol.Unknown;
        }

        public TypeSymbol VisitIndexSet(IndexSetExpression expr)
        {
            var objType = CheckValueExpression(expr.Object);
            var indexTypes = expr.Indices.Select(CheckValueExpression).ToList();
            // The expected value type is Integer for MemoryBlock, otherwise the array element or
            // dictionary value type, and null for other receivers. It is computed before the
            // built-in check so the assigned value always gets its context.
            var expectedValueType = objType == TypeSymbol.MemoryBlock
                ? TypeSymbol.Integer
                : objType.ArrayElementType ?? objType.DictionaryValueType;
            var savedExpected = _environment.ExpectedDotShorthandType;
            if (expectedValueType != null && expectedValueType != TypeSymbol.Unknown)
                _environment.ExpectedDotShorthandType = expectedValueType;

            var valueType = CheckValueExpression(expr.Value);
            _environment.ExpectedDotShorthandType = savedExpected;

            if (IsBuiltInIndexableType(objType))
            {
                if (expr.Indices.Count != 1)
                {
                    Error(
                        "Built-in arrays, dictionaries, and MemoryBlock support exactly one index. Use chained indexes or a user-defined class indexer for multiple index arguments.",
                        expr);
                    // The value type is returned even on error, so the enclosing assignment still
                    // has a type.
                    return valueType;
                }
                // A null or Unknown expected type, as for an untyped array, accepts any value
                // without a check.
                if (expectedValueType != null
                    && expectedValueType != TypeSymbol.Unknown
                    && !IsAssignableAndRecordImplicitCast(expr.Value, valueType, expectedValueType))
                {
                    var objectName = objType == TypeSymbol.MemoryBlock
                        ? "MemoryBlock"
                        : objType.IsArray ? "array" : "dictionary";
                    TypeMismatchError(
                        $"Cannot assign '{valueType}' to {objectName} element of type '{expectedValueType}'.",
                        valueType, expectedValueType, expr.Location, expr.Value);
                }
                return valueType;
            }
            // The assigned value becomes the last setter argument. For example, obj(1, 2) = v is
            // matched as (1, 2, v) against indexers whose final parameter is Assigns.
            var setterArgs = indexTypes.Append(valueType).ToList();
            var setterArgExprs = expr.Indices.Append(expr.Value).ToList();
            if (TryResolveUserIndexer(objType, setterArgs, setterArgExprs, true, expr.Location, out var setterInfo))
            {
                _resolvedIndexers[expr] = setterInfo;
                return valueType;
            }
            // The value type is returned whether or not an indexer resolved; failures were already
            // reported inside TryResolveUserIndexer.
            return valueType;
        }

        private static bool IsBuiltInIndexableType(TypeSymbol type) =>
            type.IsArray || type.IsDictionary || type == TypeSymbol.MemoryBlock;

        /// <summary>
        /// Returns false with no diagnostic for an Unknown receiver. It also stays silent when an
        /// Object receiver has no subscript operator. Otherwise it keeps accessible overloads of
        /// the right getter or setter shape, reports argument mismatches, and picks an exact
        /// overload. It then records implicit argument casts, warns on deprecation, and returns the
        /// declaring type, exact method name and descriptor.
        /// </summary>
        private bool TryResolveUserIndexer(
            TypeSymbol objectType, IReadOnlyList<TypeSymbol> argTypes,
            IReadOnlyList<Expression> argExpressions, bool isSetter,
            SourceLocation location, out ResolvedIndexerInfo info)
        {
            info = null;
            if (objectType == TypeSymbol.Unknown) return false;

            var lookup = LookupMethodOverloadsForReceiver(objectType, "Operator_Subscript", isTypeAccess: false);
            if (lookup is null)
            {
                if (objectType != TypeSymbol.Object)
                {
                    Error(isSetter
                        ? $"Type '{objectType}' does not support indexed assignment."
                        : $"Type '{objectType}' does not support indexing.", location);
                }
                return false;
            }

            var accessible = GetAccessibleOverloads(lookup.Value);
            var candidates = accessible.Where(o => IsUserIndexerCandidate(o, isSetter)).ToList();
            if (candidates.Count == 0)
            {
                Error(isSetter
                    ? $"Type '{objectType}' has no writable Operator_Subscript indexer."
                    : $"Type '{objectType}' has no readable Operator_Subscript indexer.", location);
                return false;
            }
            CheckArgumentTypes(argTypes.ToList(), argExpressions.ToList(), candidates, false, "Operator_Subscript", location);
            // No constructed type is passed here, unlike the constructor path, which passes
            // constructedClassType.
            if (!TryFindExactCompatibleOverload(candidates, false, argTypes, out var descriptor, null, "Operator_Subscript", argExpressions))
                return false;
            RecordArgumentImplicitCasts(argTypes, argExpressions, descriptor, false, objectType, "Operator_Subscript");
            WarnIfMemberDeprecated(descriptor, location, lookup.Value.DeclaringTypeName);
            info = new ResolvedIndexerInfo(lookup.Value.DeclaringTypeName, BuildExactMethodName(descriptor, false), descriptor);
            return true;
        }

        /// <summary>
        /// Shared and generic members never qualify. A setter must return Void, end with an Assigns
        /// parameter and take at least two parameters: one index plus the value. A getter must
        /// return a value, have no Assigns parameter and take at least one index. So Sub(i, Assigns
        /// v) is a setter, Function(i) is a getter, and Sub(Assigns v) alone matches neither.
        /// </summary>
        private static bool IsUserIndexerCandidate(MemberDescriptor descriptor, bool isSetter)
        {
            if (descriptor.IsShared || descriptor.TypeParameters.Count > 0) return false;
            var hasAssigns = descriptor.Parameters.Count > 0 && descriptor.Parameters[^1].IsAssigns;
            if (isSetter)
                return descriptor.Type == TypeSymbol.Void && hasAssigns && descriptor.Parameters.Count >= 2;

            return descriptor.Type != TypeSymbol.Void
                   && !descriptor.Parameters.Any(p => p.IsAssigns)
                   && descriptor.Parameters.Count >= 1;
        }

        /// <summary>
        /// Parameters are defined in a fresh child scope with the inherited event handler cleared,
        /// and the body is checked there. The previous environment is then restored. The result is
        /// always Unknown; the body's type is not returned.
        /// </summary>
        public TypeSymbol VisitInlineFunction(InlineFunctionExpression expr)
        {
            var previousEnv = _environment;
            _environment = _environment.BeginScope();
            _environment.CurrentInheritedEventHandler = null;

            foreach (var param in expr.Parameters)
            {
                WarnIfShadowingMember(param.Name, "Parameter");
                var paramType = ResolveParameterStorageType(param);
                _environment.DefineParameter(param.Name.Lexeme, paramType, param.Name.Location, param.Name.Lexeme.Length);
                _environment.RecordValueDeclaration(param.Name.Lexeme, new ResolvedValueDeclaration(param));
                _parameterTypes[param] = paramType;
                // Both ParamArray and explicitly declared array parameters are marked as arrays in
                // the scope.
                if (param.IsParamArray || param.IsArray) _environment.DefineAsArray(param.Name.Lexeme);
            }
            
            CheckExpression(expr.Body);

            _environment = previousEnv;
            return TypeSymbol.Unknown;
        }

        /// <summary>
        /// The expression is checked first, then it must be one of the statement-valid forms. A
        /// call that resolved to an async overload and stands alone draws a warning. An awaited
        /// call is an AwaitExpression, not a CallExpression, so it never reaches the warning.
        /// </summary>
        public TypeSymbol VisitExpressionStatement(ExpressionStatement stmt)
        {
            CheckExpression(stmt.Expression);
            if (!IsValidStatementExpression(stmt.Expression))
            {
                Error("Expression result is unused. Only calls, assignments, and `New` are valid as statements.", stmt);
            }

            if (stmt.Expression is CallExpression call
                && _resolvedOverloads.TryGetValue(call, out var resolved)
                && resolved.SelectedOverload.IsAsync)
            {
                // For callees that are neither member accesses nor plain names, the literal
                // "MethodName" appears in the message. Its length sets the warning span.
                var methodName = call.Callee switch
                {
                    GetExpression get => get.Name.Lexeme,
                    VariableExpression v => v.Name.Lexeme,
                    _ => "MethodName"
                };
                Warning(
                    $"Result of async call is not awaited. Exceptions will be silently lost. Use '_ = {methodName}()' to suppress this warning.",
                    call.Location,
                    WarningCategory.AsyncCallNotAwaited,
                    methodName.Length);
            }
            return TypeSymbol.Void;
        }

        private static bool IsValidStatementExpression(Expression expr) =>
            expr is CallExpression or NewExpression or AssignmentExpression or CompoundAssignmentExpression
                or SetExpression or IndexSetExpression or AwaitExpression;

        /// <summary>
        /// _statementFlow is overwritten with this block's flow result. Unused-variable warnings
        /// are emitted while the block's scope is still the current _environment, before the outer
        /// one is restored.
        /// </summary>
        public TypeSymbol VisitBlock(BlockStatement stmt)
        {
            var previousEnv = _environment;
            _environment = _environment.BeginScope();

            _statementFlow = CheckStatementList(stmt.Statements, stmt.Span);

            // Emit warnings for variables that were declared but never read
            EmitUnusedVariableWarnings();

            _environment = previousEnv;
            return TypeSymbol.Void;
        }

        public TypeSymbol VisitVarDeclaration(VarDeclaration stmt)
        {
            TypeSymbol initializerType = null;

            if (stmt.Initializer != null)
            {
                var savedExpected = _environment.ExpectedDotShorthandType;
                if (stmt.TypeName.HasValue)
                {
                    // Special case for a New Array(Of T) initializer: the declared type is taken
                    // from the New expression itself. The contextual type for the initializer is
                    // the array element type if there is one, otherwise the declared type.
                    var declaredType = stmt.Initializer is NewExpression { TypeArguments.Count: > 0 } constructedArray
                        && string.Equals(constructedArray.FullClassName, "Array", StringComparison.OrdinalIgnoreCase)
                        ? ResolveNewExpressionDeclaredType(constructedArray)
                        : ResolveDeclaredType(stmt.TypeName.Value, stmt.IsArray);
                    var elementType = declaredType.ArrayElementType ?? declaredType;
                    if (elementType != TypeSymbol.Unknown)
                        _environment.ExpectedDotShorthandType = elementType;
                }
                initializerType = CheckValueExpression(stmt.Initializer);
                _environment.ExpectedDotShorthandType = savedExpected;
            }

            TypeSymbol type;
            if (stmt.TypeName.HasValue)
            {
                // When the declared name matches the New class lexeme but New adds type arguments
                // or a longer full name, the variable takes the constructed type. For example, Dim
                // b As Box = New Box(Of Integer)() gets Box(Of Integer) rather than the open Box.
                // If the initializer's type is Unknown, the full class name is re-resolved
                // instead.
                if (stmt.Initializer is NewExpression newExpr
                    && string.Equals(stmt.TypeName.Value.Lexeme, newExpr.ClassName.Lexeme, StringComparison.OrdinalIgnoreCase)
                    && (!string.Equals(newExpr.FullClassName, newExpr.ClassName.Lexeme, StringComparison.OrdinalIgnoreCase)
                        || newExpr.TypeArguments?.Count > 0))
                {
                    type = (initializerType == null || initializerType == TypeSymbol.Unknown) ? ResolveTypeName(newExpr.FullClassName) : initializerType;
                }
                else
                {
                    type = ResolveDeclaredType(stmt.TypeName.Value, stmt.IsArray);
                }
                // Compatibility is checked only when there is an initializer and the declared type
                // resolved.
                if (initializerType != null && type != TypeSymbol.Unknown)
                {
                    if (initializerType == TypeSymbol.Nothing && type.IsValueType)
                    {
                        Error($"Cannot assign Nothing to value type '{type.Name}'.", stmt);
                    }
                    else if (!IsAssignableAndRecordImplicitCast(stmt.Initializer, initializerType, type))
                    {
                        // A Duration assigned to a numeric variable reports a migration diagnostic
                        // when one is found. Otherwise it falls through to the general type
                        // mismatch.
                        if (initializerType == TypeSymbol.Duration
                            && IsNumeric(type)
                            && TryFindDurationOutputMigration(stmt.Initializer, out var durationMigration))
                        {
                            ReportChangedDurationOutput(stmt.Initializer, durationMigration, stmt.TypeName);
                        }
                        else
                        {
                            TypeMismatchError(
                                $"Cannot assign '{initializerType}' to variable of type '{type}'.",
                                initializerType, type, stmt.Location, stmt.Initializer);
                        }
                    }
                }
            }
            else if (initializerType != null && initializerType != TypeSymbol.Unknown && initializerType != TypeSymbol.Nothing)
            {
                // Inference uses the initializer's type. A missing initializer, Unknown or Nothing
                // leaves the variable Unknown, e.g. Dim x = Nothing.
                type = initializerType;
            }
            else
            {
                type = TypeSymbol.Unknown;
            }

            // Warn if this local shadows a variable declared in an enclosing scope
            var shadowedKind = _environment.GetEnclosingShadowedSymbolKind(stmt.Name.Lexeme);
            // The branches are ordered: enclosing variable or parameter first, then member
            // constant. Member shadowing is checked only inside a method or where a return type is
            // expected.
            if (shadowedKind == EnclosingShadowedSymbolKind.VariableOrParameter)
            {
                Warning($"Variable '{stmt.Name.Lexeme}' shadows a variable in an enclosing scope.",
                    stmt.Name.Location, WarningCategory.ShadowedVariable, stmt.Name.Lexeme.Length);
            }
            else if (shadowedKind == EnclosingShadowedSymbolKind.MemberConstant)
            {
                Warning($"Variable '{stmt.Name.Lexeme}' has the same name as a constant in an enclosing class or module.",
                    stmt.Name.Location, WarningCategory.ShadowedVariable, stmt.Name.Lexeme.Length);
            }
            else if (_environment.CurrentMethodName != null || _environment.ExpectedReturnType != null)
            {
                WarnIfShadowingMember(stmt.Name, "Variable");
            }

            // Warn when a backslash (integer) division is assigned to a Double variable.
            if (type == TypeSymbol.Double
                && stmt.Initializer is BinaryExpression bArith
                && bArith.Operator.Type == TokenType.Backslash)
            {
                // Only fires when the initializer's top-level node is a backslash division; a
                // nested one does not trigger it.
                Warning(
                    "Integer division '\\' assigned to a Double variable — did you mean '/'?",
                    bArith.Operator.Location,
                    WarningCategory.IntegerDivisionTruncation);
            }

            // The variable is defined after its initializer was checked, so a same-named reference
            // inside the initializer resolves to an outer binding or fails.
            _environment.DefineWithLocation(stmt.Name.Lexeme, type, stmt.Name.Location, stmt.Name.Lexeme.Length);
            _environment.RecordValueDeclaration(stmt.Name.Lexeme, new ResolvedValueDeclaration(stmt));
            // The final type is recorded even when it is Unknown.
            _declaredValueTypes[stmt] = type;
            if (stmt.IsArray) _environment.DefineAsArray(stmt.Name.Lexeme);
            
            return TypeSymbol.Void;
        }

        /// <summary>
        /// A duplicate constant in the same scope is reported, pointing to the first declaration,
        /// but checking continues. The initializer gets the declared type as its dot-shorthand
        /// context. The constant is then defined as a member constant when a container exists, or
        /// as a local otherwise. Unlike variables, an initializer is required here; it is not
        /// null-checked.
        /// </summary>
        public TypeSymbol VisitConstDeclaration(ConstDeclaration stmt)
        {
            if (!_environment.TryDeclareConstant(
                    stmt.Name.Lexeme,
                    stmt.Name.Span,
                    out var previousDeclaration))
            {
                Error(
                    $"Constant '{stmt.Name.Lexeme}' is already declared in this scope.",
                    stmt.Name,
                    relatedSpans: new[]
                    {
                        new DiagnosticRelatedSpan(previousDeclaration, "The first declaration is here.")
                    });
            }

            var savedExpected = _environment.ExpectedDotShorthandType;
            TypeSymbol contextType = null;

            if (stmt.TypeName.HasValue)
            {
                contextType = ResolveDeclaredType(stmt.TypeName.Value, false);
                if (contextType != TypeSymbol.Unknown)
                    _environment.ExpectedDotShorthandType = contextType;
            }

            var initializerType = CheckValueExpression(stmt.Initializer);
            _environment.ExpectedDotShorthandType = savedExpected;

            TypeSymbol declaredType;
            if (stmt.TypeName.HasValue)
            {
                declaredType = contextType;
                if (declaredType != TypeSymbol.Unknown)
                {
                    // An Unknown declared type skips the compatibility check entirely.
                    if (!IsAssignableAndRecordImplicitCast(stmt.Initializer, initializerType, declaredType))
                    {
                        TypeMismatchError(
                            $"Cannot assign '{initializerType}' to constant of type '{declaredType}'.",
                            initializerType, declaredType, stmt.Location, stmt.Initializer);
                    }
                }
            }
            else if (initializerType != TypeSymbol.Unknown)
            {
                // Without a type name the constant takes its initializer's type. Unlike variables,
                // a Nothing initializer is not excluded here.
                declaredType = initializerType;
            }
            else
            {
                declaredType = TypeSymbol.Unknown;
            }

            _declaredValueTypes[stmt] = declaredType;
            var memberConstantContainer = CurrentMemberConstantContainer;
            // Member constants are bound to their container and get no value-declaration record.
            // Local constants are defined with a location and recorded like variables.
            if (memberConstantContainer != null)
                _environment.DefineMemberConstant(stmt.Name.Lexeme, declaredType, memberConstantContainer);
            else
            {
                _environment.DefineWithLocation(
                    stmt.Name.Lexeme,
                    declaredType,
                    stmt.Name.Location,
                    stmt.Name.Lexeme.Length);
                _environment.RecordValueDeclaration(stmt.Name.Lexeme, new ResolvedValueDeclaration(stmt));
            }
            return TypeSymbol.Void;
        }
    }
}
