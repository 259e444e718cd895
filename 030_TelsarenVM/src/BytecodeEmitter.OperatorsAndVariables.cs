/*
 * Turns expressions and name accesses into bytecode while visiting the syntax tree. Every
 * expression goes through EmitExpression, which may wrap a call in profiling opcodes and may emit
 * a user-defined conversion. Otherwise it either swaps in a constant the type checker already
 * computed or dispatches to a Visit method, and then appends any runtime type assertion and
 * implicit cast. Binary and logical operators push the left operand before the right, and use
 * forward jumps patched later for short-circuiting. Name reads and writes are resolved in a fixed
 * order: locals, upvalues, class members, globals and type names. Along the way the code consults
 * the type-check result, which may be null, and relies on _currentClass and _functionType
 * describing the function being compiled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Compiler.Emit;
using OpCode = Telsaren.Compiler.OpCode;

namespace Telsaren.VM;

public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// Emits an Import opcode followed by a 16-bit constant-pool index of the import's full path.
    /// </summary>
    private void EmitRootImport(ImportStatement stmt)
    {
        EmitOpCode(OpCode.Import, stmt.Location);
        EmitUInt16(MakeConstant(stmt.FullPath, stmt.Location), stmt.Location);
    }

    /// <summary>
    /// Profile mode brackets each call expression between a ProfileCallStart
    /// and a ProfileCallEnd instruction.
    ///
    /// We only wrap actual CallExpression nodes - GetExpressions, plain
    /// references, and literals stay untouched.
    /// </summary>
    private void EmitExpression(Expression expr)
    {
        // The start marker is written before any conversion code, so the profile bracket also
        // encloses a user-defined conversion wrapped around the call.
        bool wrap = _instrumentation == CompilationInstrumentation.Profile && expr is CallExpression;
        if (wrap)
            EmitProfileCallStart((CallExpression)expr);

        // A successful conversion emits its source operand itself, so the plain path is skipped;
        // otherwise the operand would be emitted twice.
        if (!TryEmitUserDefinedConversion(expr))
            EmitExpressionWithoutUserDefinedConversion(expr);

        if (wrap)
            CurrentChunk.WriteOpCode(OpCode.ProfileCallEnd, expr.Location);
    }

    private void EmitExpressionWithoutUserDefinedConversion(Expression expr)
    {
        // GetExpression nodes are looked up in ResolvedProperties and all other nodes in
        // ResolvedPropertyBindings. A null result covers a missing type-check result, a missing
        // entry and a property with no constant value alike.
        object? resolvedPropertyConstant =
            expr is GetExpression get
                ? _typeCheckResult?.ResolvedProperties.GetValueOrDefault(get)?.ConstantValue
                : _typeCheckResult?.ResolvedPropertyBindings.GetValueOrDefault(expr)?.ConstantValue;
        if (resolvedPropertyConstant != null)
        {
            EmitConstantValue(resolvedPropertyConstant, expr.Location);
        }
        else if (_typeCheckResult?.DurationConstants.TryGetValue(expr, out long durationLocalTicks) == true)
        {
            // A duration the type checker already computed is emitted as one DurationConstant
            // holding its tick count, and the subexpression is not visited.
            EmitConstant(new DurationConstant(durationLocalTicks), expr.Location);
        }
        else
        {
            // A callback registered in _compoundReads for this node replaces the normal visit and
            // emits its own read code.
            if (_compoundReads.TryGetValue(expr, out var compoundRead))
                compoundRead();
            else
                expr.Accept(this);
        }

        // These run after every branch above, so constants and visited expressions both get the
        // assertion first and the cast second.
        EmitRuntimeTypeCheckIfNeeded(expr);
        EmitImplicitCastIfNeeded(expr);
    }

    private void EmitRuntimeTypeCheckIfNeeded(Expression expr)
    {
        // The `!= true` comparison also returns when the type-check result is null, and an empty
        // type name emits nothing.
        if (_typeCheckResult?.RuntimeTypeChecks.TryGetValue(expr, out string? typeName) != true)
            return;
        if (string.IsNullOrEmpty(typeName))
            return;

        bool mayMatchTypeParameter = _typeCheckResult.ExpressionTypes.GetValueOrDefault(expr) == TypeSymbol.Unknown
            && typeName is "Integer" or "Double" or "Decimal";
        EmitOpCode(mayMatchTypeParameter
            ? OpCode.AssertType
            : OpCode.AssertType,
            expr.Location);
        // The asserted type name follows the opcode as a constant-pool index.
        EmitUInt16(MakeConstant(typeName, expr.Location), expr.Location);
    }

    private bool TryEmitUserDefinedConversion(Expression expr)
    {
        // Returns false with nothing emitted when no conversion is recorded, so EmitExpression
        // falls back to the plain path.
        if (_typeCheckResult?.UserDefinedConversions.TryGetValue(expr, out ResolvedConversionInfo? conversion) != true
            || conversion == null)
        {
            return false;
        }

        Expression source = expr;
        // An explicit cast must be a call with exactly one argument, and that argument is the
        // value to convert. Any other shape returns false before anything is emitted. For an
        // implicit conversion the expression itself is the source.
        if (conversion.IsExplicitCast)
        {
            if (expr is not CallExpression call
                || call.Arguments is not { Count: 1 })
            {
                return false;
            }

            source = call.Arguments[0];
        }

        // The emitted sequence is GetGlobal of the declaring type, the source value, then Invoke
        // of the exact method name with one argument, which amounts to
        // DeclaringType.Method(source).
        EmitOpCode(OpCode.GetGlobal, expr.Location);
        EmitUInt16(MakeConstant(conversion.DeclaringTypeName, expr.Location), expr.Location);
        // The non-converting path is required because in the implicit case source is expr itself;
        // EmitExpression would find the same conversion again and recurse without end. The source
        // still gets its runtime type check and implicit cast.
        EmitExpressionWithoutUserDefinedConversion(source);
        EmitOpCode(OpCode.Invoke, expr.Location);
        EmitUInt16(MakeConstant(conversion.ExactMethodName, expr.Location), expr.Location);
        EmitArgCount(1, expr.Location);
        return true;
    }

    private void EmitImplicitCastIfNeeded(Expression expr)
    {
        // Returns when no cast is recorded or the type-check result is null; an empty target name
        // also emits nothing.
        if (_typeCheckResult?.ImplicitCasts.TryGetValue(expr, out string? targetType) != true)
            return;

        if (string.IsNullOrEmpty(targetType))
            return;

        // A cast to Integer is emitted as the widening opcode too, as the compiled runtime widens
        // it; a cast to a fixed width (a literal that fits it) converts, as widening would leave
        // the value an Integer. Both opcodes take the target type name as their operand.
        if (targetType == "Integer")
            EmitOpCode(OpCode.WidenIntegral, expr.Location);
        else
            EmitOpCode(IntegralTypes.IsFixedWidth(targetType) ? OpCode.Cast : OpCode.WidenIntegral, expr.Location);
        EmitUInt16(MakeConstant(targetType, expr.Location), expr.Location);
    }

    public VoidReturn VisitLiteral(LiteralExpression expr)
    {
        // Typed currency literals keep their scaled-integer ticks; other
        // decimal literals become a plain DecimalConstant.
        if (_typeCheckResult?.CurrencyLiterals.TryGetValue(expr, out long currencyTicks) == true)
        {
            EmitConstant(new CurrencyConstant(currencyTicks), expr.Location);
            return VoidReturn.Instance;
        }

        // Decimal values are wrapped in DecimalConstant, and any other literal value goes to
        // EmitConstant unchanged.
        object? constant = expr.Value is decimal d ? new DecimalConstant(d) : expr.Value;
        EmitConstant(constant, expr.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitBoolean(BooleanExpression expr)
    {
        // Booleans use the dedicated True and False opcodes, so they take no constant-pool slot.
        EmitOpCode(expr.Value ? OpCode.True : OpCode.False, expr.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitNothing(NothingExpression expr)
    {
        // Nothing also has its own opcode and needs no constant operand.
        EmitOpCode(OpCode.Nothing, expr.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitBinary(BinaryExpression expr)
    {
        // `A IsA B` lowers to a single CheckIsA instruction. We don't push B
        // as an expression because the right side is a type name, not a
        // value - pushing it would leave a stray constant on the stack.
        if (expr.Operator.Type == TokenType.IsA)
        {
            EmitExpression(expr.Left);
            if (expr.Right is not VariableExpression targetVar)
            {
                Error("Right-hand side of 'IsA' must be a type name.", expr.Right);
                return VoidReturn.Instance;
            }
            EmitOpCode(OpCode.IsA, expr.Location);
            // The operand is the constant index of the name GetRuntimeTypeName returns for the
            // type reference.
            EmitUInt16(MakeConstant(GetRuntimeTypeName(targetVar), expr.Location), expr.Location);
            return VoidReturn.Instance;
        }

        // When the whole expression folds at compile time, only the folded result is emitted, and
        // neither operand nor the operator is.
        if (TryFoldConstant(expr))
            return VoidReturn.Instance;

        // Left is emitted before right, so the right operand ends up on top of the stack when the
        // operator opcode runs.
        EmitExpression(expr.Left);
        EmitExpression(expr.Right);

        switch (expr.Operator.Type)
        {
            case TokenType.Plus:
                EmitOpCode(OpCode.Add, expr.Location);
                break;
            case TokenType.Minus:
                EmitOpCode(OpCode.Subtract, expr.Location);
                break;
            case TokenType.Star:
                EmitOpCode(OpCode.Multiply, expr.Location);
                break;
            case TokenType.Slash:
                EmitOpCode(OpCode.Divide, expr.Location);
                break;
            case TokenType.Mod:
                EmitOpCode(OpCode.Modulo, expr.Location);
                break;
            case TokenType.Backslash:
                EmitOpCode(OpCode.IntDivide, expr.Location);
                break;
            case TokenType.Caret:
                EmitOpCode(OpCode.Power, expr.Location);
                break;
            case TokenType.Equal:
                EmitOpCode(OpCode.Equal, expr.Location);
                break;
            case TokenType.NotEqual:
                EmitOpCode(OpCode.NotEqual, expr.Location);
                break;
            case TokenType.Greater:
                EmitOpCode(OpCode.Greater, expr.Location);
                break;
            case TokenType.GreaterEqual:
                EmitOpCode(OpCode.GreaterEqual, expr.Location);
                break;
            case TokenType.Less:
                EmitOpCode(OpCode.Less, expr.Location);
                break;
            case TokenType.LessEqual:
                EmitOpCode(OpCode.LessEqual, expr.Location);
                break;
            default:
                // An unrecognized operator token reports a compile error at that token and emits
                // no operator opcode.
                Error($"Unknown binary operator '{expr.Operator.Lexeme}'.", expr.Operator);
                break;
        }

        return VoidReturn.Instance;
    }

    public VoidReturn VisitLogical(LogicalExpression expr)
    {
        // A fully foldable expression is emitted as its folded result alone.
        if (TryFoldConstant(expr))
            return VoidReturn.Instance;

        // When only the left side is a compile-time constant, And/Or may be decided now. For
        // example, `True And x` emits just x, while `False And x` breaks out of the switch and
        // uses the general code below. Or works the other way round.
        if (TryEvaluateConstant(expr.Left, out object? leftConstant))
        {
            bool leftTruthy = IsCompileTimeTruthy(leftConstant);
            switch (expr.Operator.Type)
            {
                case TokenType.And:
                    if (!leftTruthy) break;
                    EmitExpression(expr.Right);
                    return VoidReturn.Instance;
                case TokenType.Or:
                    if (leftTruthy) break;
                    EmitExpression(expr.Right);
                    return VoidReturn.Instance;
                case TokenType.Xor:
                    // The two Nots turn the right operand into a strict boolean, and a third Not
                    // inverts it when the left side is truthy. So `True Xor x` yields Not x and
                    // `False Xor x` yields the boolean value of x.
                    EmitExpression(expr.Right);
                    EmitOpCode(OpCode.Not, expr.Location);
                    EmitOpCode(OpCode.Not, expr.Location);
                    if (leftTruthy)
                        EmitOpCode(OpCode.Not, expr.Location);
                    return VoidReturn.Instance;
            }
        }

        // This is the mirror case for Xor with a constant right side. And/Or are not shortcut on a
        // constant right side here, because the left side must still be evaluated first.
        if (expr.Operator.Type == TokenType.Xor
            && TryEvaluateConstant(expr.Right, out object? rightConstant))
        {
            EmitExpression(expr.Left);
            EmitOpCode(OpCode.Not, expr.Location);
            EmitOpCode(OpCode.Not, expr.Location);
            if (IsCompileTimeTruthy(rightConstant))
                EmitOpCode(OpCode.Not, expr.Location);
            return VoidReturn.Instance;
        }

        switch (expr.Operator.Type)
        {
            case TokenType.And:
            {
                EmitExpression(expr.Left);
                // EmitJump returns the position of the jump operand, and PatchJump fills it in to
                // land just past the right operand. When the left value is false, control skips
                // the right operand.
                int jumpLoc = EmitJump(OpCode.JumpIfFalse, expr.Location);
                EmitExpression(expr.Right);
                PatchJump(jumpLoc);
                break;
            }
            case TokenType.Or:
            {
                EmitExpression(expr.Left);
                // Same pattern as And, but the jump skips the right operand when the left value is
                // true.
                int jumpLoc = EmitJump(OpCode.JumpIfTrue, expr.Location);
                EmitExpression(expr.Right);
                PatchJump(jumpLoc);
                break;
            }
            case TokenType.Xor:
            {
                // Each operand is turned into a strict boolean by a double Not before comparing,
                // so NotEqual gives exclusive-or. Without this, two truthy values such as 1 and 2
                // would compare unequal and wrongly yield true.
                EmitExpression(expr.Left);
                EmitOpCode(OpCode.Not, expr.Location);
                EmitOpCode(OpCode.Not, expr.Location);
                EmitExpression(expr.Right);
                EmitOpCode(OpCode.Not, expr.Location);
                EmitOpCode(OpCode.Not, expr.Location);
                EmitOpCode(OpCode.NotEqual, expr.Location); // 2 bools! treat as XOR
                break;
            }
            default:
                Error($"Unknown logical operator '{expr.Operator.Lexeme}'.", expr.Operator);
                break;
        }

        return VoidReturn.Instance;
    }

    public VoidReturn VisitConditional(ConditionalExpression expr)
    {
        EmitExpression(expr.Condition);
        // elseJump is patched to land at the start of the else branch and endJump to land after
        // it. The unconditional Jump stops the then branch from running on into the else branch.
        int elseJump = EmitJump(OpCode.And, expr.Location);
        EmitExpression(expr.ThenBranch);
        int endJump = EmitJump(OpCode.Jump, expr.Location);
        PatchJump(elseJump);
        EmitExpression(expr.ElseBranch);
        PatchJump(endJump);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitUnary(UnaryExpression expr)
    {
        // Unary minus on a typed currency literal folds into the negative ticks
        // constant. Other operands route through the runtime Negate op below.
        if (_typeCheckResult?.CurrencyLiterals.TryGetValue(expr, out long currencyTicks) == true)
        {
            EmitConstant(new CurrencyConstant(currencyTicks), expr.Location);
            return VoidReturn.Instance;
        }

        // A foldable unary expression emits only its folded constant.
        if (TryFoldConstant(expr))
            return VoidReturn.Instance;

        // The operand is emitted before the operator is checked, and Negate or Not then applies to
        // the operand's value.
        EmitExpression(expr.Operand);
        switch (expr.Operator.Type)
        {
            case TokenType.Minus:
                EmitOpCode(OpCode.Negate, expr.Location);
                break;
            case TokenType.Not:
                EmitOpCode(OpCode.Not, expr.Location);
                break;
            default:
                Error($"Unknown unary operator '{expr.Operator.Lexeme}'.", expr.Operator);
                break;
        }

        return VoidReturn.Instance;
    }

    public VoidReturn VisitGrouping(GroupingExpression expr)
    {
        // A grouping the type checker recorded as a currency literal is emitted directly as its
        // ticks constant. Otherwise the parentheses add no code of their own.
        if (_typeCheckResult?.CurrencyLiterals.TryGetValue(expr, out long currencyTicks) == true)
        {
            EmitConstant(new CurrencyConstant(currencyTicks), expr.Location);
            return VoidReturn.Instance;
        }

        EmitExpression(expr.Inner);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitVariable(VariableExpression expr)
    {
        // Order matters here. Module members resolved by the checker win first, then names
        // resolved to types. After that come implicit native properties and non-shared resolved
        // property bindings, both read from self. Only after all of these does the name go through
        // EmitNamedVariable's scope search.
        if (TryEmitResolvedModuleMemberGet(expr, expr.Location))
            return VoidReturn.Instance;

        if (_typeCheckResult?.ResolvedTypeNames.TryGetValue(expr, out string? namedTypeName) == true)
        {
            EmitOpCode(OpCode.GetGlobal, expr.Location);
            EmitUInt16(MakeConstant(namedTypeName, expr.Location), expr.Location);
        }
        else if (_typeCheckResult?.ImplicitNativeProperties.Contains(expr) == true)
        {
            EmitSelfValue(expr.Location);
            EmitOpCode(OpCode.GetProperty, expr.Location);
            EmitUInt16(MakeConstant(expr.Name.Lexeme, expr.Location), expr.Location);
        }
        else if (_typeCheckResult?.ResolvedPropertyBindings.TryGetValue(expr, out var resolvedProperty) == true
                 && !resolvedProperty.IsShared)
        {
            // Shared property bindings are excluded by the condition above and fall through to
            // EmitNamedVariable.
            EmitSelfValue(expr.Location);
            EmitOpCode(OpCode.GetProperty, expr.Location);
            EmitUInt16(MakeConstant(resolvedProperty.Name, expr.Location), expr.Location);
        }
        else
        {
            EmitNamedVariable(expr.Name.Lexeme, expr.Location);
        }

        return VoidReturn.Instance;
    }

    private bool TryEmitResolvedModuleMemberGet(Expression expr, SourceLocation location)
    {
        if (_typeCheckResult == null || !_typeCheckResult.ResolvedModuleMembers.TryGetValue(expr, out var resolved))
            return false;

        // Reads the module object from globals, then reads the member as a property of that
        // object.
        EmitOpCode(OpCode.GetGlobal, location);
        EmitUInt16(MakeConstant(resolved.DeclaringModuleName, location), location);
        EmitOpCode(OpCode.GetProperty, location);
        EmitUInt16(MakeConstant(resolved.MemberName, location), location);
        return true;
    }

    private bool IsImplicitProperty(string name)
    {
        if (_currentClass == null)
            return false;

        // Requires an instance context: the current function is a method, constructor or
        // computed-property getter, or a lexical instance context exists.
        if (_functionType is not (FunctionType.Method or FunctionType.Constructor or FunctionType.ComputedPropertyGetter)
            && !HasLexicalInstanceContext)
            return false;

        // A local or captured variable with the same name shadows the class property.
        if (ResolveLocal(name) >= 0)
            return false;

        if (ResolveUpvalue(name) >= 0)
            return false;

        return IsInstancePropertyOnCurrentClassOrAncestor(name);
    }

    private bool IsInstancePropertyOnCurrentClassOrAncestor(string name)
    {
        if (_currentClass == null)
            return false;

        // Fields and computed properties declared on the class being emitted are checked directly,
        // while ancestors come from the checker's ClassPropertyDescriptors.
        if (_currentClass.DeclaredFields.Contains(name)
            || _currentClass.ComputedProperties.Contains(name))
            return true;

        if (_typeCheckResult == null || !TryGetTypeSymbol(_currentClass.Name, out var classType))
            return false;

        // The walk starts at the parent because the current class was already checked through its
        // own sets. A shared ancestor property does not count, and the walk continues past it to
        // further ancestors.
        classType = classType.Parent;
        while (classType != null)
        {
            if (_typeCheckResult.ClassPropertyDescriptors.TryGetValue(classType.Name, out var descriptors)
                && descriptors.TryGetValue(name, out var descriptor)
                && !descriptor.IsShared)
                return true;

            classType = classType.Parent;
        }

        return false;
    }

    /// <summary>
    /// True when <paramref name="name"/> is a shared member of the innermost
    /// lexical class scope.
    /// </summary>
    private bool IsImplicitSharedMember(string name)
    {
        if (_currentClass == null)
            return false;

        // Unlike the instance check, shared methods also qualify, since shared members need no
        // instance.
        if (_functionType is not (FunctionType.Method or FunctionType.Constructor or FunctionType.ComputedPropertyGetter or FunctionType.SharedMethod)
            && !HasLexicalClassContext)
            return false;

        if (ResolveLocal(name) >= 0)
            return false;

        if (ResolveUpvalue(name) >= 0)
            return false;

        return IsSharedMemberOnCurrentClassOrAncestor(name);
    }

    private bool IsImplicitMethodCall(CallExpression call, string name)
    {
        if (_currentClass == null)
            return false;

        if (_functionType is not (FunctionType.Method or FunctionType.Constructor or FunctionType.ComputedPropertyGetter)
            && !HasLexicalInstanceContext)
            return false;

        if (ResolveLocal(name) >= 0)
            return false;

        // Upvalues shadow the method name only when a lexical instance context exists.
        if (HasLexicalInstanceContext)
        {
            if (ResolveUpvalue(name) >= 0)
                return false;
        }

        // Checker decisions take precedence: a resolved overload or runtime member call counts
        // only when it targets a non-shared method. Only when neither is recorded does the current
        // class's DeclaredMethodNames set decide, and that set does not include ancestors.
        if (_typeCheckResult?.ResolvedOverloads.TryGetValue(call, out var resolvedOverloadInfo) == true)
            return resolvedOverloadInfo.TargetKind == ResolvedCallTargetKind.Method
                && !resolvedOverloadInfo.SelectedOverload.IsShared;

        if (_typeCheckResult?.ResolvedRuntimeMemberCalls.TryGetValue(call, out var resolvedRuntimeMember) == true)
            return resolvedRuntimeMember.TargetKind == ResolvedCallTargetKind.Method
                && !resolvedRuntimeMember.IsShared;

        return _currentClass.DeclaredMethodNames.Contains(name);
    }

    /// <summary>
    /// True when <paramref name="name"/> is a shared method of the innermost
    /// lexical class scope.
    /// </summary>
    private bool IsImplicitSharedMethodCall(string name)
    {
        if (_currentClass == null)
            return false;

        if (_functionType is not (FunctionType.Method or FunctionType.Constructor or FunctionType.ComputedPropertyGetter or FunctionType.SharedMethod)
            && !HasLexicalClassContext)
            return false;

        if (ResolveLocal(name) >= 0)
            return false;

        return IsSharedMethodOnCurrentClassOrAncestor(name);
    }

    private void RecordMethodArityRange(string name, List<Parameter> parameters, bool isShared)
    {
        if (_currentClass == null)
            return;

        // Required parameters count toward both min and max, optional ones only toward max, and a
        // param array sets the flag instead. For example, (a, Optional b, ParamArray c) gives (1,
        // 2, true).
        int min = 0, max = 0;
        bool isParamArray = false;
        foreach (var p in parameters)
        {
            if (p.IsParamArray)
                isParamArray = true;
            else if (p.IsOptional)
                max++;
            else
            {
                min++;
                max++;
            }
        }

        // Shared and instance overloads are kept in separate tables. Each name maps to a list with
        // one range appended per recorded overload.
        var ranges = isShared
            ? _currentClass.SharedMethodArityRanges
            : _currentClass.DeclaredMethodArityRanges;

        if (!ranges.TryGetValue(name, out var list))
        {
            list = new List<(int, int, bool)>();
            ranges[name] = list;
        }
        list.Add((min, max, isParamArray));
    }

    private void EmitNamedVariable(string name, SourceLocation loc)
    {
        // Resolution order is local, upvalue, debugger global, runtime generic type parameter,
        // instance property on self, shared member through the class global, known global value,
        // type name, and finally plain global.
        int arg = ResolveLocal(name);
        if (arg >= 0)
        {
            EmitGetLocal(arg, loc);
            // A by-reference local holds a reference in its slot, so Deref follows the read to
            // produce the referenced value.
            if (_byRefLocals.Contains(name))
                EmitOpCode(OpCode.Deref, loc);
        }
        else if ((arg = ResolveUpvalue(name)) >= 0)
        {
            EmitOpCode(OpCode.GetUpvalue, loc);
            EmitSlot(arg, loc);
        }
        else if (_debuggerExpressionGlobalNames.Contains(name))
        {
            // Debugger-expression globals are read before any class-member lookup, so a member
            // with the same name does not shadow them.
            EmitOpCode(OpCode.GetGlobal, loc);
            EmitUInt16(MakeConstant(name, loc), loc);
        }
        else if (IsRuntimeGenericTypeParameter(name))
        {
            EmitRuntimeGenericTypeParameter(name, loc);
        }
        else if (_currentClass != null
                 && (_functionType is FunctionType.Method or FunctionType.Constructor or FunctionType.ComputedPropertyGetter
                     || HasLexicalInstanceContext)
                 && IsInstancePropertyOnCurrentClassOrAncestor(name))
        {
            // Bare reference to an instance field or computed (property-like)
            // Gets an implicit GetPropertyExpression on `self`.
            EmitSelfValue(loc); // Self
            EmitOpCode(OpCode.GetProperty, loc);
            EmitUInt16(MakeConstant(name, loc), loc); // Name
        }
        else if (_currentClass != null
                 && (_functionType is FunctionType.Method or FunctionType.Constructor or FunctionType.ComputedPropertyGetter or FunctionType.SharedMethod
                     || HasLexicalClassContext)
                 && IsSharedMemberOnCurrentClassOrAncestor(name))
        {
            // A shared member is read as a property of the class object fetched by name from
            // globals. The current class's name is used even when the member is declared on an
            // ancestor.
            EmitOpCode(OpCode.GetGlobal, loc);
            EmitUInt16(MakeConstant(_currentClass.Name, loc), loc);
            EmitOpCode(OpCode.GetProperty, loc);
            EmitUInt16(MakeConstant(name, loc), loc);
        }
        else if (_globalValueNames.Contains(name))
        {
            EmitOpCode(OpCode.GetGlobal, loc);
            EmitUInt16(MakeConstant(name, loc), loc);
        }
        else if (TryGetTypeSymbol(name, out var type))
        {
            // A bare reference to a type name reads the type under the
            // name stored on its TypeSymbol.
            EmitOpCode(OpCode.GetGlobal, loc);
            // type.Name is used rather than name, so a name that CanonicalizeTypeName rewrites is
            // emitted in its canonical form.
            EmitUInt16(MakeConstant(type.Name, loc), loc);
        }
        else
        {
            // Fall through to global scope.
            EmitOpCode(OpCode.GetGlobal, loc);
            // A name matched by none of the cases above still compiles to a global read; no
            // compile error is raised here.
            EmitUInt16(MakeConstant(name, loc), loc);
        }
    }

    /// <summary>
    /// True when <paramref name="name"/> resolves to a shared variable/
    /// property on the current class or any ancestor. Lexical fields /
    /// computed properties declared directly on the current emitter's
    /// <see cref="ClassContext"/> are consulted first; ancestors are looked
    /// up in <see cref="TypeCheckResult.SharedPropertyNames"/>, which the
    /// analyzer keys by class name.
    /// </summary>
    private bool IsSharedMemberOnCurrentClassOrAncestor(string name)
    {
        if (_currentClass == null)
            return false;

        if (_currentClass.SharedFields.Contains(name)
            || _currentClass.SharedComputedProperties.Contains(name))
            return true;

        if (_typeCheckResult == null)
            return false;

        if (!TryGetTypeSymbol(_currentClass.Name, out var classType))
            return false;

        // The walk starts at the parent because the current class's own shared fields and computed
        // properties were checked above.
        classType = classType.Parent;
        while (classType != null)
        {
            if (_typeCheckResult.SharedPropertyNames.TryGetValue(classType.Name, out var members)
                && members.Contains(name))
            {
                return true;
            }
            classType = classType.Parent;
        }

        return false;
    }

    private bool IsSharedMethodOnCurrentClassOrAncestor(string name)
    {
        if (_currentClass == null)
            return false;

        if (_currentClass.SharedMethodNames.Contains(name))
            return true;

        if (_typeCheckResult == null)
            return false;

        if (!TryGetTypeSymbol(_currentClass.Name, out var classType))
            return false;

        // Unlike the property check, this loop starts at the current class itself, so its entry in
        // ClassMethodSignatures is also consulted. A name counts when any of its overloads is
        // shared.
        while (classType != null)
        {
            if (_typeCheckResult.ClassMethodSignatures.TryGetValue(classType.Name, out var methods)
                && methods.TryGetValue(name, out var overloads)
                && overloads.Any(m => m.IsShared))
            {
                return true;
            }
            classType = classType.Parent;
        }

        return false;
    }

    private static bool ArityMatches(IReadOnlyList<(int min, int max, bool isParamArray)> ranges, int argCount)
    {
        // Returns true on the first range that accepts argCount, and a param-array range has no
        // upper limit. For example, with ranges (1,2,false) and (0,0,true) and argCount 5, the
        // first fails since 5 > 2 and the second accepts since 5 >= 0. An empty list gives false.
        foreach (var (min, max, isParamArray) in ranges)
        {
            if (isParamArray)
            {
                if (argCount >= min)
                    return true;
            }
            else if (argCount >= min && argCount <= max)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when <paramref name="typeName"/> resolves to a type-system entry
    /// (a declared or built-in type). Used at variable-read emission time to
    /// decide whether a bare identifier is a type reference, in which case
    /// reads lower to <c>ReadGlobal &lt;type-name&gt;</c>.
    /// </summary>
    private bool TryGetTypeSymbol(string typeName, out TypeSymbol type)
    {
        // The lookup uses the canonical name and prefers the checker's ClassRegistry. A name found
        // only in _knownTypes gets a new TypeSymbol whose parent is TypeSymbol.Object.
        string canonicalName = CanonicalizeTypeName(typeName);
        if (_typeCheckResult != null
            && _typeCheckResult.ClassRegistry.TryGetValue(canonicalName, out TypeSymbol? registered)
            && registered != null)
        {
            type = registered;
            return true;
        }
        if (_knownTypes.Contains(canonicalName))
        {
            type = new TypeSymbol(canonicalName, TypeSymbol.Object, false);
            return true;
        }
        // On failure the out value is set to TypeSymbol.Unknown rather than null.
        type = TypeSymbol.Unknown;
        return false;
    }

    private void EmitSetNamedVariable(string name, SourceLocation loc)
    {
        // Only locals, upvalues and globals are considered for writes, and class members are not.
        // Each assignment to a constant reports an error and emits nothing.
        int arg = ResolveLocal(name);
        if (arg >= 0)
        {
            if (_locals[arg].IsConst)
            {
                Error($"Cannot assign to constant '{name}'.", loc);
                return;
            }

            if (_byRefLocals.Contains(name))
            {
                // For a by-ref local, the reference stored in the slot is pushed and SetRef writes
                // through it, instead of overwriting the slot itself.
                EmitGetLocal(arg, loc);
                EmitOpCode(OpCode.SetRef, loc);
            }
            else
            {
                EmitOpCode(OpCode.SetLocal, loc);
                EmitSlot(arg, loc);
            }
        }
        else if ((arg = ResolveUpvalue(name)) >= 0)
        {
            if (_upvalues[arg].IsConst)
            {
                Error($"Cannot assign to constant '{name}'.", loc);
                return;
            }
            EmitOpCode(OpCode.SetUpvalue, loc);
            EmitSlot(arg, loc);
        }
        else
        {
            // Global constants cannot be reassigned. Any other name becomes SetGlobal with the
            // name as its constant operand.
            if (_globalConstants.Contains(name))
            {
                Error($"Cannot assign to constant '{name}'.", loc);
                return;
            }
            EmitOpCode(OpCode.SetGlobal, loc);
            EmitUInt16(MakeConstant(name, loc), loc);
        }
    }
}
