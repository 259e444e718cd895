/*
 * Lowers member access, Me/Self/Super, object construction and indexing into stack-machine
 * instructions for the bytecode emitter. Most paths first consult the type checker's recorded
 * resolutions and fall back to the emitter's own symbol, namespace and built-in lookups.
 * Construction runs through an ordered series of name-specific shortcuts (DateTime, Currency,
 * Array, Dictionary) before the runtime-generic, lowered-exact and general constructor paths.
 * Index reads and writes push receiver, indices and value for one index opcode, unless a resolved
 * indexer has by-ref parameters, in which case reference-making and writeback helpers take over.
 * Every emitter relies on the following opcode consuming operands in exactly the order they were
 * pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.VM;

public partial class BytecodeEmitter
{
    /// <summary>
    /// Replaces a member read on an enum type with that member's numeric value as a constant.
    /// Returning false tells the caller to emit an ordinary property get instead.
    /// </summary>
    private bool TryEmitEnumMemberGet(GetExpression expr)
    {
        // The checker's enum resolution is tried first. If it names a type but the member lookup
        // fails, control still falls through to the syntactic resolution below rather than giving
        // up.
        if (_typeCheckResult?.ResolvedEnumMemberGets.TryGetValue(expr, out var enumTypeName) == true &&
            TryLookupEnumMemberValue(enumTypeName, expr.Name.Lexeme, out long resolvedValue))
        {
            EmitConstant(resolvedValue, expr.Location);
            return true;
        }

        // Fallback for reads the checker did not record: the receiver must itself resolve to a
        // type name for this to be an enum member.
        if (!TryResolveTypeAccessExpression(expr.Object, out var typeName))
            return false;

        if (!TryLookupEnumMemberValue(typeName, expr.Name.Lexeme, out long memberValue))
            return false;

        EmitConstant(memberValue, expr.Location);
        return true;
    }

    /// <summary>
    /// Decides whether an expression denotes a type or namespace rather than a runtime value,
    /// recursing along dotted chains. On failure typeName is left as the empty string and the
    /// result is false.
    /// </summary>
    private bool TryResolveTypeAccessExpression(Expression expr, out string typeName)
    {
        typeName = "";
        // A get the checker already resolved as a property access is a value, so it can never be a
        // type prefix.
        if (expr is GetExpression propertyAccess && _typeCheckResult?.ResolvedProperties.ContainsKey(propertyAccess) == true)
            return false;

        if (expr is VariableExpression variable)
        {
            string name = variable.Name.Lexeme;
            // Any value binding shadows a type of the same name. This covers locals,
            // debugger-expression globals, global values and members implicitly reachable in the
            // current class.
            if (ResolveLocal(name) >= 0 ||
                _debuggerExpressionGlobalNames.Contains(name) ||
                _globalValueNames.Contains(name) ||
                IsImplicitCurrentClassMemberName(name))
                return false;

            // Lookup precedence is the checker's resolution, then user types, then namespaces,
            // then built-in types. The first match wins.
            if (_typeCheckResult?.ResolvedTypeNames.TryGetValue(variable, out var resolvedName) == true)
            {
                typeName = resolvedName;
                return true;
            }

            if (TryGetTypeSymbol(name, out var userType))
            {
                typeName = userType.Name;
                return true;
            }

            if (IsNamespaceName(name))
            {
                typeName = name;
                return true;
            }

            if (TypeSymbol.FromBuiltInName(name) is { } builtIn)
            {
                typeName = builtIn.Name;
                return true;
            }

            return false;
        }

        // For a chain like A.B, A is resolved first. If A yields "Sys" and the member is "Text",
        // the candidate is "Sys.Text", which is canonicalized for the type lookups.
        if (expr is GetExpression get && TryResolveTypeAccessExpression(get.Object, out var parentName))
        {
            if (_typeCheckResult?.ResolvedTypeNames.TryGetValue(get, out var resolvedName) == true)
            {
                typeName = resolvedName;
                return true;
            }

            string qualifiedName = string.Concat(parentName, ".", get.Name.Lexeme);
            string canonicalName = CanonicalizeTypeName(qualifiedName);
            if (TryGetTypeSymbol(canonicalName, out var userType))
            {
                typeName = userType.Name;
                return true;
            }

            // The namespace test uses the qualified name as written, not the canonicalized form
            // used for type symbols.
            if (IsNamespaceName(qualifiedName))
            {
                typeName = qualifiedName;
                return true;
            }

            if (TypeSymbol.FromBuiltInName(canonicalName) is { } builtIn)
            {
                typeName = builtIn.Name;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reports whether an unqualified name refers to a member of the class being compiled, which
    /// makes it a value rather than a type.
    /// </summary>
    private bool IsImplicitCurrentClassMemberName(string name)
    {
        if (_currentClass == null)
            return false;

        // Instance members count only inside instance-bound code or a lexical instance context,
        // and only the current class's own declared members are checked here.
        bool inInstanceFunction = _functionType is FunctionType.Method or FunctionType.Constructor or FunctionType.ComputedPropertyGetter;
        if ((inInstanceFunction || HasLexicalInstanceContext) &&
            (_currentClass.DeclaredFields.Contains(name) ||
             _currentClass.ComputedProperties.Contains(name) ||
             _currentClass.DeclaredMethodNames.Contains(name)))
            return true;

        // Shared members are visible from any class function, shared methods included, and are
        // searched on ancestors as well.
        bool inClassFunction = _functionType is FunctionType.Method or FunctionType.Constructor or FunctionType.ComputedPropertyGetter or FunctionType.SharedMethod;
        if (inClassFunction || HasLexicalClassContext)
            return IsSharedMemberOnCurrentClassOrAncestor(name) || IsSharedMethodOnCurrentClassOrAncestor(name);

        return false;
    }

    /// <summary>
    /// Emits a property assignment. The object and the value are left on the stack for SetProperty,
    /// which takes the property name as a constant-table index.
    /// </summary>
    public VoidReturn VisitSet(SetExpression expr)
    {
        // The static existence check is limited to Me in a class without a superclass, because
        // inherited members are not in the declared lists. It is also skipped when Me is typed as
        // an event source, since Me is then another class.
        if (expr.Object is MeExpression &&
            _currentClass != null &&
            !_currentClass.HasSuperclass &&
            !MeIsEventSource(expr.Object))
        {
            bool hasField = _currentClass.DeclaredFields.Contains(expr.Name.Lexeme);
            bool hasProperty = _currentClass.ComputedProperties.Contains(expr.Name.Lexeme) ||
                               _currentClass.SharedComputedProperties.Contains(expr.Name.Lexeme);

            if (!hasField && !hasProperty)
            {
                // On error nothing is emitted, so the assignment produces no bytecode.
                Error($"Class '{_currentClass.Name}' has no property '{expr.Name.Lexeme}'.", expr.Name);
                return VoidReturn.Instance;
            }
        }

        // Specialized setters get the first chance; the generic SetProperty sequence below is only
        // the fallback.
        if (TryEmitSpecializedSet(expr))
            return VoidReturn.Instance;

        EmitExpression(expr.Object);
        EmitExpression(expr.Value);
        EmitOpCode(OpCode.SetProperty, expr.Location);
        EmitUInt16(MakeConstant(expr.Name.Lexeme, expr.Location), expr.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Whether the checker typed this Me as another class than the one being compiled: inside a
    /// handler joined with AddHandler, Me is the event's source.
    /// </summary>
    private bool MeIsEventSource(Expression me) =>
        _typeCheckResult?.ExpressionTypes.TryGetValue(me, out var meType) == true
        && _currentClass != null
        && !string.Equals(meType.Name, _currentClass.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rejects Me outside a class, inside a module (represented as a class whose name equals the
    /// module's qualified name), and in shared methods. Otherwise it loads the variable named "me".
    /// </summary>
    public VoidReturn VisitMe(MeExpression expr)
    {
        if (_currentClass == null)
        {
            Error("Cannot use 'Me' outside of a class.", expr);
            return VoidReturn.Instance;
        }
        if (_currentModule != null && _currentClass?.Name == _currentModule.QualifiedName)
        {
            Error("Cannot use 'Me' inside a module.", expr);
            return VoidReturn.Instance;
        }
        if (_functionType == FunctionType.SharedMethod)
        {
            Error("Cannot use 'Me' in a shared method.", expr);
            return VoidReturn.Instance;
        }

        EmitNamedVariable("me", expr.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Applies the same three checks as Me but loads the value through EmitSelfValue rather than
    /// the "me" variable.
    /// </summary>
    public VoidReturn VisitSelf(SelfExpression expr)
    {
        if (_currentClass == null)
        {
            Error("Cannot use 'Self' outside of a class.", expr);
            return VoidReturn.Instance;
        }
        if (_currentModule != null && _currentClass?.Name == _currentModule.QualifiedName)
        {
            Error("Cannot use 'Self' inside a module.", expr);
            return VoidReturn.Instance;
        }
        if (_functionType == FunctionType.SharedMethod)
        {
            Error("Cannot use 'Self' in a shared method.", expr);
            return VoidReturn.Instance;
        }

        EmitSelfValue(expr.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Requires an enclosing class that has a superclass.
    /// </summary>
    public VoidReturn VisitSuper(SuperExpression expr)
    {
        if (_currentClass == null)
        {
            Error("Cannot use 'Super' outside of a class.", expr);
            return VoidReturn.Instance;
        }
        if (!_currentClass.HasSuperclass)
        {
            Error("Cannot use 'Super' in a class with no superclass.", expr);
            return VoidReturn.Instance;
        }

        // Stack order matters: the self value goes below the "super" variable, and GetSuper then
        // looks up the named method with both on hand.
        EmitSelfValue(expr.Location);
        EmitNamedVariable("super", expr.Location);
        EmitOpCode(OpCode.GetSuper, expr.Location);
        EmitUInt16(MakeConstant(expr.Method.Lexeme, expr.Location), expr.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Emits object construction. The name-specific shortcuts run first and match
    /// case-insensitively, so a user type named like one of them never reaches the general path.
    /// </summary>
    public VoidReturn VisitNew(NewExpression expr)
    {
        if (TryEmitDateTimeConstructor(expr))
            return VoidReturn.Instance;

        if (TryEmitCurrencyConstructor(expr))
            return VoidReturn.Instance;

        if (TryEmitArrayConstructor(expr))
            return VoidReturn.Instance;

        if (TryEmitDictionaryConstructor(expr))
            return VoidReturn.Instance;

        // For a runtime generic type parameter the concrete type is only known when the code runs.
        // Its value is pushed and called like a function with the arguments.
        if (IsRuntimeGenericTypeParameter(expr.FullClassName))
        {
            EmitRuntimeGenericTypeParameter(expr.FullClassName, expr.Location);
            EmitCallArguments(expr.Arguments);
            EmitOpCode(OpCode.Call, expr.Location);
            EmitArgCount(expr.Arguments.Count, expr.Location);
            return VoidReturn.Instance;
        }

        // The lowered path passes EmitLoweredArguments' prepared count to NewExact. That count may
        // differ from the number of source arguments.
        if (TryGetLowerableConstructorInfo(expr, out var lowerable, out var types))
        {
            string? typeName = null;
            // The checker's resolved type name is preferred; the name as written is the fallback.
            typeName = _typeCheckResult?.ResolvedTypeNames.GetValueOrDefault(expr);
            typeName ??= expr.FullClassName;
            EmitOpCode(OpCode.GetGlobal, expr.Location);
            EmitUInt16(MakeConstant(typeName, expr.Location), expr.Location);
            int preparedCount = EmitLoweredArguments(expr.Arguments, types, expr.Location);
            EmitOpCode(OpCode.NewExact, expr.Location);
            EmitUInt16(MakeConstant(lowerable.ExactMethodName, expr.Location), expr.Location);
            EmitArgCount(preparedCount, expr.Location);
            return VoidReturn.Instance;
        }

        var resolved = _typeCheckResult?.ResolvedConstructorOverloads.GetValueOrDefault(expr);
        // One flag per parameter of the overload the checker selected. It stays null when no
        // overload was resolved, which disables the by-ref handling below.
        bool[]? byRef = resolved?.SelectedOverload.Parameters.Select(parameter => parameter.IsByRef).ToArray();
        bool hasByRef = byRef?.Any(isByRef => isByRef) == true;
        // By-ref temps are emitted before the type value is pushed, and the same map is used for
        // the call arguments and the writebacks.
        Dictionary<int, ByRefStackTemp>? byRefTemps = hasByRef ? EmitByRefArgumentTemps(expr.Arguments, byRef!) : null;

        // Name precedence is the checker's resolution, then a user type symbol's canonical name,
        // then the name as written.
        string? constructorTypeName = _typeCheckResult?.ResolvedTypeNames.GetValueOrDefault(expr)
            ?? (TryGetTypeSymbol(expr.FullClassName, out var constructorType) ? constructorType.Name : expr.FullClassName);

        EmitOpCode(OpCode.GetGlobal, expr.Location);
        EmitUInt16(MakeConstant(constructorTypeName, expr.Location), expr.Location);

        if (byRefTemps != null)
            EmitCallArguments(expr.Arguments, byRefTemps);
        else
            EmitCallArguments(expr.Arguments);

        // Exact dispatch names the selected overload by its runtime name. It is used for
        // plugin-declared types, and for non-built-in constructors that have by-ref parameters or
        // any overload with an enum-typed parameter. Because && binds tighter than ||, the
        // built-in test applies only to the second group.
        bool useExactConstructorDispatch = resolved is not null &&
            (_builtInApiCatalog.PluginSurface?.IsPluginType(resolved.DeclaringTypeName ?? "") == true ||
             !resolved.IsBuiltIn &&
             (hasByRef ||
              resolved.Overloads.Any(overload => overload.Parameters.Any(parameter => _typeCheckResult!.EnumValues.ContainsKey(parameter.Type.Name)))));

        if (useExactConstructorDispatch)
        {
            EmitOpCode(OpCode.NewExact, expr.Location);
            // RuntimeName is assumed non-null whenever exact dispatch is chosen.
            EmitUInt16(MakeConstant(resolved!.RuntimeName!, expr.Location), expr.Location);
            EmitArgCount(expr.Arguments.Count, expr.Location);
            if (byRefTemps != null)
                EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
            return VoidReturn.Instance;
        }

        // Otherwise the type value is simply called with the arguments.
        EmitOpCode(OpCode.Call, expr.Location);
        EmitArgCount(expr.Arguments.Count, expr.Location);
        if (byRefTemps != null)
            EmitByRefWritebacksAndCollapse(expr.Arguments.Count, byRefTemps, expr.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Handles three shapes of Array construction. Any other shape returns false and continues down
    /// VisitNew's remaining paths.
    /// </summary>
    private bool TryEmitArrayConstructor(NewExpression expr)
    {
        if (!string.Equals(expr.FullClassName, "Array", StringComparison.OrdinalIgnoreCase))
            return false;

        // No arguments produces an empty array literal with zero element slots.
        if (expr.Arguments.Count == 0)
        {
            EmitOpCode(OpCode.Array, expr.Location);
            EmitSlot(0, expr.Location);
            return true;
        }

        // One argument plus exactly one type argument: the argument is pushed, followed by either
        // a compile-time default for ArrayFill or a runtime type value for ArrayDefault.
        if (expr.Arguments.Count == 1 && expr.TypeArguments is { Count: 1 } typeArguments)
        {
            Token elementType = typeArguments[0];
            EmitExpression(expr.Arguments[0]);
            if (TryEmitArrayElementStaticDefault(elementType, expr.Location))
            {
                EmitOpCode(OpCode.ArrayFill, expr.Location);
            }
            else
            {
                EmitArrayElementRuntimeType(elementType, expr.Location);
                EmitOpCode(OpCode.ArrayDefault, expr.Location);
            }

            return true;
        }

        // Two arguments feed ArrayFill directly, the same operand order as the one-argument
        // static-default case: first argument, then the fill value.
        if (expr.Arguments.Count == 2)
        {
            EmitExpression(expr.Arguments[0]);
            EmitExpression(expr.Arguments[1]);
            EmitOpCode(OpCode.ArrayFill, expr.Location);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pushes a compile-time default element value. It returns false only when the default must
    /// come from a runtime type: a generic parameter or a nested Array element type.
    /// </summary>
    private bool TryEmitArrayElementStaticDefault(Token elementType, SourceLocation loc)
    {
        if (IsRuntimeGenericTypeParameter(elementType.Lexeme))
            return false;

        string runtimeTypeName = RuntimeTypeNameForGenericArgument(elementType);
        string canonicalTypeName = CanonicalizeTypeName(runtimeTypeName);
        if (string.Equals(canonicalTypeName, "Array", StringComparison.OrdinalIgnoreCase))
            return false;

        // An enum's default is the value of its first stored member. An enum with no members falls
        // through to the symbol lookup.
        if (_enumValues.TryGetValue(canonicalTypeName, out var enumMembers) && enumMembers.Count > 0)
        {
            EmitConstant(enumMembers.First().Value, loc);
            return true;
        }

        // An element type that is neither a user type nor a built-in gets Nothing, and the method
        // still returns true.
        var symbol = TryGetTypeSymbol(canonicalTypeName, out var userType) ? userType : TypeSymbol.FromBuiltInName(canonicalTypeName);
        if (symbol != null)
            EmitDefaultValueForType(symbol, loc);
        else
            EmitOpCode(OpCode.Nothing, loc);

        return true;
    }

    /// <summary>
    /// Pushes the element type as a runtime value for ArrayDefault. It uses the generic parameter's
    /// runtime value, or else the global named by the resolved type's canonical name.
    /// </summary>
    private void EmitArrayElementRuntimeType(Token elementType, SourceLocation loc)
    {
        if (IsRuntimeGenericTypeParameter(elementType.Lexeme))
        {
            EmitRuntimeGenericTypeParameter(elementType.Lexeme, loc);
            return;
        }

        string runtimeTypeName = RuntimeTypeNameForGenericArgument(elementType);
        string canonicalTypeName = CanonicalizeTypeName(runtimeTypeName);
        if (TryGetTypeSymbol(canonicalTypeName, out var userType))
            canonicalTypeName = userType.Name;
        else if (TypeSymbol.FromBuiltInName(canonicalTypeName) is { } builtIn)
            canonicalTypeName = builtIn.Name;

        EmitOpCode(OpCode.GetGlobal, loc);
        EmitUInt16(MakeConstant(canonicalTypeName, loc), loc);
    }

    /// <summary>
    /// Zero arguments produces an empty dictionary literal. One argument invokes the global
    /// Dictionary's "Constructor" member. Other counts return false and continue down VisitNew's
    /// remaining paths.
    /// </summary>
    private bool TryEmitDictionaryConstructor(NewExpression expr)
    {
        if (!string.Equals(expr.FullClassName, "Dictionary", StringComparison.OrdinalIgnoreCase))
            return false;

        if (expr.Arguments.Count == 0)
        {
            EmitOpCode(OpCode.Dictionary, expr.Location);
            EmitSlot(0, expr.Location);
            return true;
        }

        if (expr.Arguments.Count == 1)
        {
            EmitOpCode(OpCode.GetGlobal, expr.Location);
            EmitUInt16(MakeConstant("Dictionary", expr.Location), expr.Location);
            EmitCallArguments(expr.Arguments);
            EmitOpCode(OpCode.Invoke, expr.Location);
            EmitUInt16(MakeConstant("Constructor", expr.Location), expr.Location);
            EmitArgCount(expr.Arguments.Count, expr.Location);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any DateTime construction, whatever the argument count, becomes a FromComponents call on the
    /// global DateTime. Once the name matches, this always returns true.
    /// </summary>
    private bool TryEmitDateTimeConstructor(NewExpression expr)
    {
        if (!string.Equals(expr.FullClassName, "DateTime", StringComparison.OrdinalIgnoreCase))
            return false;

        EmitOpCode(OpCode.GetGlobal, expr.Location);
        EmitUInt16(MakeConstant("DateTime", expr.Location), expr.Location);
        EmitCallArguments(expr.Arguments);
        EmitOpCode(OpCode.Invoke, expr.Location);
        EmitUInt16(MakeConstant("FromComponents", expr.Location), expr.Location);
        EmitArgCount(expr.Arguments.Count, expr.Location);
        return true;
    }

    /// <summary>
    /// Any Currency construction becomes a "Constructor" invocation on the global Currency,
    /// regardless of argument count.
    /// </summary>
    private bool TryEmitCurrencyConstructor(NewExpression expr)
    {
        if (!string.Equals(expr.FullClassName, "Currency", StringComparison.OrdinalIgnoreCase))
            return false;

        EmitOpCode(OpCode.GetGlobal, expr.Location);
        EmitUInt16(MakeConstant("Currency", expr.Location), expr.Location);
        EmitCallArguments(expr.Arguments);
        EmitOpCode(OpCode.Invoke, expr.Location);
        EmitUInt16(MakeConstant("Constructor", expr.Location), expr.Location);
        EmitArgCount(expr.Arguments.Count, expr.Location);
        return true;
    }

    /// <summary>
    /// Emits an index read. Only the descriptor parameters matching the supplied indices are
    /// examined, so extra parameters never trigger the by-ref path.
    /// </summary>
    public VoidReturn VisitIndex(IndexExpression expr)
    {
        if (_typeCheckResult?.ResolvedIndexers.GetValueOrDefault(expr) is { } indexerInfo &&
            indexerInfo.Descriptor.Parameters.Take(expr.Indices.Count).Any(parameter => parameter.IsByRef))
        {
            EmitCheckedByRefIndexer(expr.Object, expr.Indices, indexerInfo, false, expr.Location);
            return VoidReturn.Instance;
        }

        // Plain path: receiver, then each index in source order, then one index opcode.
        EmitExpression(expr.Object);
        foreach (Expression index in expr.Indices)
            EmitExpression(index);
        EmitIndexGetFromPreparedTarget(expr);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// A single index picks an opcode from the receiver hint and carries no count operand. Multiple
    /// indices use IndexGet with an explicit count.
    /// </summary>
    private void EmitIndexGetFromPreparedTarget(IndexExpression expr)
    {
        if (expr.Indices.Count == 1)
        {
            switch (TryGetIndexReceiverHint(expr.Object))
            {
                case ContainerEmissionHint.Array:
                    EmitOpCode(OpCode.IndexGetArray, expr.Location);
                    break;
                case ContainerEmissionHint.Dictionary:
                    EmitOpCode(OpCode.IndexGetDictionary, expr.Location);
                    break;
                default:
                    EmitOpCode(OpCode.IndexGetN, expr.Location);
                    break;
            }
        }
        else
        {
            EmitOpCode(OpCode.IndexGet, expr.Location);
            EmitArgCount(expr.Indices.Count, expr.Location);
        }
    }

    /// <summary>
    /// Emits an index write. The value is treated as the parameter right after the indices, so the
    /// check takes indices count + 1 descriptor parameters.
    /// </summary>
    public VoidReturn VisitIndexSet(IndexSetExpression expr)
    {
        if (_typeCheckResult?.ResolvedIndexers.GetValueOrDefault(expr) is { } indexerInfo &&
            indexerInfo.Descriptor.Parameters.Take(expr.Indices.Count + 1).Any(parameter => parameter.IsByRef))
        {
            // Appends the value after the indices so argument positions line up with the setter's
            // parameters. For indices i, j and value v the list is [i, j, v].
            Expression[] inserted = new Expression[1 + expr.Indices.Count];
            int offset = 0;
            foreach (Expression target in expr.Indices)
            {
                inserted[offset] = target;
                ++offset;
            }
            inserted[offset] = expr.Value;
            EmitCheckedByRefIndexer(expr.Object, inserted, indexerInfo, true, expr.Location);
            return VoidReturn.Instance;
        }

        // Plain path pushes receiver, indices, then value for the index-set opcode.
        EmitExpression(expr.Object);
        foreach (Expression index in expr.Indices)
            EmitExpression(index);
        EmitExpression(expr.Value);
        EmitIndexSetFromPreparedTarget(expr);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Pushes a variable's current value for wrapping by MakeRef. A resolved module member is read
    /// through its module access; otherwise the named variable is loaded.
    /// </summary>
    private void EmitReferenceSnapshot(VariableExpression variable)
    {
        if (!TryEmitResolvedModuleMemberGet(variable, variable.Location))
            EmitNamedVariable(variable.Name.Lexeme, variable.Location);
    }

    /// <summary>
    /// Pushes the receiver and arguments, then calls the indexer with writeback. Only plain
    /// variables in by-ref positions become references; other expressions, and positions beyond the
    /// descriptor's parameters, are passed by value.
    /// </summary>
    private void EmitCheckedByRefIndexer(Expression receiver, IReadOnlyList<Expression> arguments, ResolvedIndexerInfo info, bool setter, SourceLocation location)
    {
        EmitExpression(receiver);
        for (int i = 0; i < arguments.Count; ++i)
        {
            if (i < info.Descriptor.Parameters.Count && info.Descriptor.Parameters[i].IsByRef && arguments[i] is VariableExpression variable)
            {
                EmitReferenceSnapshot(variable);
                EmitOpCode(OpCode.MakeRef, variable.Location);
            }
            else
            {
                EmitExpression(arguments[i]);
            }
        }

        EmitIndexerCallWithWriteback(arguments, info, setter, location);
    }

    /// <summary>
    /// Works on a receiver and arguments already on the stack, instead of emitting them from
    /// expressions.
    /// </summary>
    private void EmitCheckedByRefIndexerFromPrepared(
        IReadOnlyList<Expression> arguments,
        ResolvedIndexerInfo info,
        bool setter,
        SourceLocation location)
    {
        bool[] references = info.Descriptor.Parameters.Select(parameter => parameter.IsByRef).ToArray();
        EmitBoxedPreparedVector(arguments, references, location, () =>
        {
            EmitOpCode(OpCode.Invoke, location);
            // The invoke constant encodes the setter flag, the runtime name and one reference flag
            // per argument. Positions past the descriptor's parameters are encoded as false.
            EmitUInt16(MakeConstant(
                IndexerInvocation.Encode(setter, info.RuntimeName, Enumerable.Range(0, arguments.Count).Select(index => index < references.Length && references[index]).ToArray()),
                location),
                location);
            EmitArgCount(arguments.Count, location);
        });
    }

    /// <summary>
    /// Copies the receiver and each of the n arguments so the n + 1 originals stay underneath,
    /// marking by-ref copies with MakeRef. It then runs the invoke with writeback and finally
    /// collapses the n + 1 originals beneath the result.
    /// </summary>
    private void EmitBoxedPreparedVector(
        IReadOnlyList<Expression> arguments,
        IReadOnlyList<bool> references,
        SourceLocation location,
        Action invoke)
    {
        EmitOpCode(OpCode.DupAt, location);
        EmitUInt16((ushort)arguments.Count, location);
        for (int i = 0; i < arguments.Count; ++i)
        {
            EmitOpCode(OpCode.DupAt, location);
            EmitUInt16((ushort)arguments.Count, location);
            if (i < references.Count && references[i])
                EmitOpCode(OpCode.MakeRef, arguments[i].Location);
        }

        EmitVectorCallWithWriteback(arguments, references, location, invoke);
        EmitCollapseInputs(arguments.Count + 1, location);
    }

    /// <summary>
    /// CollapseBelowTop accepts at most MaxArguments per instruction, so larger counts are split.
    /// For 2 × MaxArguments + 1 it emits three instructions: MaxArguments, MaxArguments and 1. A
    /// count of zero emits nothing.
    /// </summary>
    private void EmitCollapseInputs(int remaining, SourceLocation location)
    {
        while (remaining > 0)
        {
            int chunk = Math.Min(remaining, MaxArguments);
            EmitOpCode(OpCode.CollapseBelowTop, location);
            EmitArgCount(chunk, location);
            remaining -= chunk;
        }
    }
}
