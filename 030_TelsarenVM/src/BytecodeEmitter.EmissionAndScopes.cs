/*
 * Supports the emitter's AST visitor with low-level bytecode writing, compile-time constant
 * folding and local and upvalue bookkeeping. Visitor code calls the Emit helpers, which all write
 * into the chunk of the function being compiled. Jumps are written with a placeholder operand and
 * patched once their target is known. Locals live in the `_locals` array tagged with a scope
 * depth, and `EndScope` pops them from the top while closing their debug-symbol ranges. Upvalue
 * lookup walks the `_enclosing` emitters, and errors are collected in `_errors` rather than
 * thrown, so emission carries on with a 0 operand after a failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.Compiler.Emit;

namespace Telsaren.VM;

/// <summary>
/// Bytecode emitter (compiler backend) that converts an Telsaren AST into bytecode chunks.
/// This implements the visitor pattern to walk the AST and emit corresponding bytecode instructions.
/// </summary>
public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn> {
    /// <summary>
    /// Registers the parameter lists of a class's constructors, functions, subs and events under
    /// both the qualified and the short class name; any other member kind is skipped.
    /// </summary>
    private void CollectClassCallableDeclarations(ClassDeclaration classDecl, string qualifiedClassName,
        string shortClassName)
    {
        foreach (var member in classDecl.Members)
        {
            switch (member)
            {
                case ConstructorDeclaration constructor:
                    RegisterConstructorCallableParameters(qualifiedClassName, shortClassName, constructor.Parameters);
                    break;
                case FunctionDeclaration function:
                    RegisterMethodCallableParameters(qualifiedClassName, shortClassName, function.Name.Lexeme,
                        function.Parameters);
                    break;
                case SubDeclaration sub:
                    RegisterMethodCallableParameters(qualifiedClassName, shortClassName, sub.Name.Lexeme,
                        sub.Parameters);
                    break;
                // Event entries are keyed by name alone, with no type signature, so a second event
                // of the same name replaces the first.
                case EventDeclaration eventDeclaration:
                    RegisterEventCallableParameters(qualifiedClassName, shortClassName, eventDeclaration.Name.Lexeme,
                        eventDeclaration.Parameters);
                    break;
            }
        }
    }

    /// <summary>
    /// Stores the list twice: under the bare name, where the last overload registered wins, and
    /// under the name plus "/" plus the type signature, which keeps each overload distinct.
    /// </summary>
    private void RegisterGlobalCallableParameters(string name, IReadOnlyList<Parameter> parameters)
    {
        _globalCallableParameters[name] = parameters;
        _globalCallableParameters[name + "/" + BuildTypeSignature(parameters)] = parameters;
    }

    private void RegisterMethodCallableParameters(string qualifiedTypeName, string shortTypeName, string methodName,
        IReadOnlyList<Parameter> parameters)
    {
        // The exact name has the form "method/signature", so overloads of one method get separate
        // keys.
        var exactCallableName = methodName + "/" + BuildTypeSignature(parameters);
        _memberCallableParameters[MakeCallableKey(qualifiedTypeName, exactCallableName)] = parameters;
        // A second entry under the short type name is added only when it differs from the
        // qualified name ignoring case, so a lookup by either spelling finds the same list.
        if (!string.Equals(qualifiedTypeName, shortTypeName, StringComparison.OrdinalIgnoreCase))
            _memberCallableParameters[MakeCallableKey(shortTypeName, exactCallableName)] = parameters;
    }

    private void RegisterConstructorCallableParameters(string qualifiedTypeName, string shortTypeName,
        IReadOnlyList<Parameter> parameters)
    {
        // Constructors use the fixed prefix "Constructor/" in place of a method name and sit in
        // their own dictionary, so they never collide with a method named Constructor.
        var exactCallableName = "Constructor/" + BuildTypeSignature(parameters);
        _constructorCallableParameters[MakeCallableKey(qualifiedTypeName, exactCallableName)] = parameters;
        if (!string.Equals(qualifiedTypeName, shortTypeName, StringComparison.OrdinalIgnoreCase))
            _constructorCallableParameters[MakeCallableKey(shortTypeName, exactCallableName)] = parameters;
    }

    private void RegisterEventCallableParameters(string qualifiedTypeName, string shortTypeName, string eventName,
        IReadOnlyList<Parameter> parameters)
    {
        _eventCallableParameters[MakeCallableKey(qualifiedTypeName, eventName)] = parameters;
        if (!string.Equals(qualifiedTypeName, shortTypeName, StringComparison.OrdinalIgnoreCase))
            _eventCallableParameters[MakeCallableKey(shortTypeName, eventName)] = parameters;
    }

    private static string MakeCallableKey(string declaringTypeName, string exactCallableName)
    {
        // The U+001F control character is the separator because '.' already occurs in qualified
        // type names and '/' in exact callable names.
        return declaringTypeName + "\u001F" + exactCallableName;
    }

    /// <summary>
    /// Every emit helper writes through this property, so pointing `_function` at another function
    /// redirects all output.
    /// </summary>
    private Chunk CurrentChunk => _function.Chunk;

    /// <summary>
    /// Central opcode writer. The profile-mode exit marker is added only to returns written through
    /// here; the helpers below that call `WriteOpCode` directly skip this check.
    /// </summary>
    private void EmitOpCode(OpCode op, SourceLocation loc)
    {
        // In profile mode every return is preceded by the method-exit opcode, the counterpart of
        // the method-enter opcode each body starts with.
        if (_instrumentation == CompilationInstrumentation.Profile &&
            op is OpCode.Return or OpCode.AsyncReturn)
        {
            CurrentChunk.WriteOpCode(OpCode.ProfileMethodExit, loc);
        }

        CurrentChunk.WriteOpCode(op, loc);
    }

    private void EmitProfileMethodEnter(SourceLocation loc)
    {
        // Writes nothing outside profile mode, so bodies compiled without instrumentation keep
        // their normal layout.
        if (_instrumentation == CompilationInstrumentation.Profile)
            CurrentChunk.WriteOpCode(OpCode.ProfileMethodEnter, loc);
    }

    /// <summary>
    /// Unlike `EmitProfileMethodEnter`, this does not check the instrumentation mode itself; its
    /// operand is the 16-bit constant index of the call's display name.
    /// </summary>
    private void EmitProfileCallStart(CallExpression call)
    {
        CurrentChunk.WriteOpCode(OpCode.ProfileCallStart, call.Location);
        EmitUInt16(MakeConstant(GetProfileCallDisplayName(call), call.Location), call.Location);
    }

    /// <summary>
    /// Picks a display name in priority order. First comes the checker's recorded display name.
    /// Next comes a name from the resolved call: `CallableName`, then `RuntimeCallableName`, then
    /// `ExactMethodName` cut at its first '/', prefixed with the declaring type when one is known.
    /// Last comes a name from the call syntax. For example, `ExactMethodName` "Add/x" with
    /// declaring type "List" gives "List.Add".
    /// </summary>
    private string GetProfileCallDisplayName(CallExpression call)
    {
        if (_typeCheckResult?.ResolvedCallDisplayNames.TryGetValue(call, out var display) == true)
            return display;
        if (_typeCheckResult?.ResolvedCalls.TryGetValue(call, out var resolvedCall) == true)
        {
            var name = !string.IsNullOrWhiteSpace(resolvedCall.CallableName) ? resolvedCall.CallableName :
                !string.IsNullOrWhiteSpace(resolvedCall.RuntimeCallableName) ? resolvedCall.RuntimeCallableName :
                resolvedCall.ExactMethodName.Split('/')[0];
            return string.IsNullOrWhiteSpace(resolvedCall.DeclaringTypeName) ? name : resolvedCall.DeclaringTypeName + "." + name;
        }
        // Without checker data, the name comes from the member, super method or variable being
        // called, and any other callee form is shown as "Call".
        return call.Callee switch
        {
            GetExpression get => get.Name.Lexeme,
            SuperExpression super => super.Method.Lexeme,
            VariableExpression variable => variable.Name.Lexeme,
            _ => "Call"
        };
    }

    /// <summary>
    /// Maps the six comparison tokens to their opcodes. Any other token records an error and writes
    /// no instruction at all.
    /// </summary>
    private void EmitComparisonOpCode(Token op, SourceLocation loc)
    {
        switch (op.Type)
        {
            case TokenType.Equal:
                EmitOpCode(OpCode.Equal, loc);
                break;
            case TokenType.NotEqual:
                EmitOpCode(OpCode.NotEqual, loc);
                break;
            case TokenType.LessEqual:
                EmitOpCode(OpCode.LessEqual, loc);
                break;
            case TokenType.GreaterEqual:
                EmitOpCode(OpCode.GreaterEqual, loc);
                break;
            case TokenType.Less:
                EmitOpCode(OpCode.Less, loc);
                break;
            case TokenType.Greater:
                EmitOpCode(OpCode.Greater, loc);
                break;
            default:
                Error($"Unsupported comparison operator '{op.Lexeme}' in Case Is.", loc);
                break;
        }
    }

    private void EmitByte(byte b, SourceLocation loc)
    {
        CurrentChunk.WriteByte(b, loc);
    }

    private void EmitUInt16(ushort value, SourceLocation loc)
    {
        CurrentChunk.WriteUInt16(value, loc);
    }

    /// <summary>
    /// Slots 0 to 3 have dedicated opcodes with no operand. Higher slots use `GetLocal` followed by
    /// a 16-bit slot operand; slot 7, for example, becomes `GetLocal` plus the two operand bytes
    /// for 7.
    /// </summary>
    private void EmitGetLocal(int slot, SourceLocation loc)
    {
        switch (slot)
        {
            case 0:
                EmitOpCode(OpCode.GetLocal0, loc);
                break;
            case 1:
                EmitOpCode(OpCode.GetLocal1, loc);
                break;
            case 2:
                EmitOpCode(OpCode.GetLocal2, loc);
                break;
            case 3:
                EmitOpCode(OpCode.GetLocal3, loc);
                break;
            default:
                EmitOpCode(OpCode.GetLocal, loc);
                EmitSlot(slot, loc);
                break;
        }
    }

    private void EmitSlot(int slot, SourceLocation loc)
    {
        // An out-of-range slot still writes a 0 operand, so the instruction keeps its full width
        // and offsets already taken for jump patching stay valid.
        if (slot < 0 || slot > UInt16.MaxValue)
        {
            Error($"Internal error: invalid slot index {slot}.", loc);
            EmitUInt16(0, loc);
            return;
        }

        EmitUInt16((ushort)slot, loc);
    }

    private void EmitArgCount(int count, SourceLocation loc)
    {
        // The count is a single byte. An excess count records an error but still writes 0, which
        // keeps the instruction length fixed.
        if (count > MaxArguments)
        {
            Error($"Too many arguments ({count}). Maximum is {MaxArguments}.", loc);
            EmitByte(0, loc);
            return;
        }

        EmitByte((byte)count, loc);
    }

    /// <summary>
    /// Returns the constant's 16-bit pool index. When `AddConstant` throws
    /// `InvalidOperationException`, the error is recorded and index 0 is returned so the caller can
    /// still write a full operand.
    /// </summary>
    private ushort MakeConstant(object value, SourceLocation loc)
    {
        try
        {
            return CurrentChunk.AddConstant(value);
        }
        catch (InvalidOperationException)
        {
            Error("Too many constants in one chunk.", loc);
            return 0;
        }
    }

    private void EmitConstant(object value, SourceLocation loc)
    {
        EmitOpCode(OpCode.Const, loc);
        EmitUInt16(MakeConstant(value, loc), loc);
    }

    private void EmitConstantValue(object value, SourceLocation loc)
    {
        // Nothing and Boolean values get operand-free opcodes and never take a pool entry; every
        // other value, including numbers and strings, goes through `Const`.
        switch (value)
        {
            case null:
                EmitOpCode(OpCode.Nothing, loc);
                return;
            case bool b:
                EmitOpCode(b ? OpCode.True : OpCode.False, loc);
                return;
            default:
                EmitConstant(value, loc);
                return;
        }
    }

    private static bool IsCompileTimeTruthy(object value)
    {
        // Nothing, False, any zero number or duration, and the empty string are falsy; every other
        // value, such as "0" or an unrecognised object, is truthy. For example, 0.0 gives false
        // and "0" gives true.
        return value switch
        {
            null => false,
            bool b => b,
            long i64 => i64 != 0,
            Integer32Constant i32 => i32.Value != 0,
            double d => d != 0,
            DecimalConstant dec => dec.Value != 0,
            string s => s.Length > 0,
            DurationConstant d2 => d2.Ticks != 0,
            _ => true
        };
    }

    private static bool AreCompileTimeEqual(object left, object right)
    {
        // Nothing is equal only to Nothing.
        if (left is null || right is null)
            return left is null && right is null;

        // `Integer32Constant` is unwrapped to its `Value`, so it compares like a plain integer
        // below.
        if (left is Integer32Constant l) left = l.Value;
        if (right is Integer32Constant r) right = r.Value;

        // Mixed integer and double pairs compare as doubles, so 3 and 3.0 are equal.
        if ((left is long or double) && (right is long or double))
        {
            double ld = left is long ll ? ll : (double)left;
            double rd = right is long rl ? rl : (double)right;
            return ld == rd;
        }

        // Strings compare ordinally ignoring case, so "abc" equals "ABC".
        if (left is string ls && right is string rs)
            return string.Equals(ls, rs, StringComparison.OrdinalIgnoreCase);

        if (left is bool lb && right is bool rb)
            return lb == rb;

        if (left is DurationConstant ldur && right is DurationConstant rdur)
            return ldur.Ticks == rdur.Ticks;

        // Decimal and integer pairs compare as decimals through the widening below. Pairs of
        // different kinds that reach this point, such as a string and a number, are unequal.
        if (TryGetDecimalConstant(left, out var ldec) && TryGetDecimalConstant(right, out var rdec))
            return ldec == rdec;

        return false;
    }

    /// <summary>
    /// Widens a long to decimal so that a `DecimalConstant` can equal a plain integer. Doubles are
    /// not accepted here, so a decimal against a double reaches the final false.
    /// </summary>
    private static bool TryGetDecimalConstant(object value, out decimal result)
    {
        switch (value)
        {
            case DecimalConstant dec:
                result = dec.Value;
                return true;
            case long i64:
                result = i64;
                return true;
            default:
                result = default;
                return false;
        }
    }

    /// <summary>
    /// This overload always applies the checker's implicit cast to the outermost expression.
    /// </summary>
    private bool TryEvaluateConstant(Expression expr, out object value) =>
        TryEvaluateConstant(expr, out value, applyCast: true);

    private bool TryEvaluateConstant(Expression expr, out object value, bool applyCast)
    {
        // When the checker recorded an implicit cast for this expression, it is evaluated once
        // without the cast. An integer result is then rebuilt in the representation named by the
        // recorded type name; other results fall through to ordinary evaluation below.
        if (applyCast && _typeCheckResult?.ImplicitCasts.TryGetValue(expr, out var sourceTypeName) == true &&
            TryEvaluateConstant(expr, out value, applyCast: false))
        {
            if ((value is Integer32Constant i32 ? i32.Value : value) is long numericValue)
            {
                // For example, literal 5 with "Double" recorded folds to 5.0, and with "Decimal"
                // to `DecimalConstant(5)`; an unknown name keeps the value unchanged.
                value = sourceTypeName switch
                {
                    "Integer32" => new Integer32Constant(numericValue, false),
                    "UInteger32" => new Integer32Constant(numericValue, true),
                    "Integer" => numericValue,
                    "Double" => (double)numericValue,
                    "Decimal" => new DecimalConstant(numericValue),
                    _ => value
                };
                return true;
            }
        }

        // A duration value computed by the checker takes precedence over the expression's syntax.
        if (_typeCheckResult?.DurationConstants.TryGetValue(expr, out var duration) == true)
        {
            value = new DurationConstant(duration);
            return true;
        }

        switch (expr)
        {
            case LiteralExpression lit:
                // Decimal literals are wrapped in `DecimalConstant`; every other literal value is
                // used as it is.
                value = lit.Value is decimal litDec ? new DecimalConstant(litDec) : lit.Value;
                return true;
            case BooleanExpression b:
                value = b.Value;
                return true;
            case NothingExpression:
                value = null;
                return true;
            case GroupingExpression grouping:
                // Parentheses are transparent, so (2 + 3) folds exactly like 2 + 3.
                return TryEvaluateConstant(grouping.Inner, out value);
            case UnaryExpression un:
            {
                if (!TryEvaluateConstant(un.Operand, out var operand))
                {
                    value = null;
                    return false;
                }

                switch (un.Operator.Type)
                {
                    case TokenType.Minus:
                        // A signed `Integer32Constant` is negated and passed back through
                        // `IntegralTypes.FromBits` with the signed flag. An unsigned one reaches
                        // the default case below and is not folded.
                        if (operand is Integer32Constant integer &&
                            !integer.IsUnsigned)
                        {
                            value = new Integer32Constant(
                                IntegralTypes.FromBits(-integer.Value, false), false);
                            return true;
                        }

                        switch (operand)
                        {
                            case long i64:
                                value = -i64;
                                return true;
                            case double d:
                                value = -d;
                                return true;
                            case DecimalConstant dec:
                                // A negation that throws leaves the expression unfolded, so it is
                                // computed at run time instead.
                                try
                                {
                                    value = new DecimalConstant(-dec.Value);
                                    return true;
                                }
                                catch (OverflowException)
                                {
                                    value = null;
                                    return false;
                                }
                            case DurationConstant dur:
                                try
                                {
                                    value = new DurationConstant(DurationMath.Negate(dur.Ticks));
                                    return true;
                                }
                                catch (Exception ex) when (ex is ArithmeticException or InvalidOperationException)
                                {
                                    value = null;
                                    return false;
                                }
                            default:
                                value = null;
                                return false;
                        }
                    case TokenType.Not:
                        // Not folds for any constant operand through the truthiness rules, so Not
                        // "" gives True.
                        value = !IsCompileTimeTruthy(operand);
                        return true;
                    default:
                        value = null;
                        return false;
                }
            }
            case BinaryExpression bin:
            {
                // Division is never folded; the whole expression is always left to run time.
                if (bin.Operator.Type == TokenType.Slash)
                {
                    value = null;
                    return false;
                }
                // Both operands must fold, with their own implicit casts applied, before the
                // operator is tried.
                if (!TryEvaluateConstant(bin.Left, out var left) ||
                    !TryEvaluateConstant(bin.Right, out var right))
                {
                    value = null;
                    return false;
                }

                return TryEvaluateBinaryConstant(left, right, bin.Operator.Type, out value);
            }
            case LogicalExpression log:
            {
                if (!TryEvaluateConstant(log.Left, out var left))
                {
                    value = null;
                    return false;
                }

                switch (log.Operator.Type)
                {
                    // And and Or short-circuit on the left value and return that value itself
                    // rather than a Boolean. As a result, 0 And x folds to 0 and 1 Or x folds to 1
                    // even when x is not constant.
                    case TokenType.And:
                        if (!IsCompileTimeTruthy(left))
                        {
                            value = left;
                            return true;
                        }

                        return TryEvaluateConstant(log.Right, out value);
                    case TokenType.Or:
                        if (IsCompileTimeTruthy(left))
                        {
                            value = left;
                            return true;
                        }

                        return TryEvaluateConstant(log.Right, out value);
                    case TokenType.Xor:
                        // Xor needs both sides constant and always yields a Boolean.
                        if (!TryEvaluateConstant(log.Right, out var xorRight))
                        {
                            value = null;
                            return false;
                        }

                        value = IsCompileTimeTruthy(left) != IsCompileTimeTruthy(xorRight);
                        return true;
                    default:
                        value = null;
                        return false;
                }
            }
            default:
                value = null;
                return false;
        }
    }

    /// <summary>
    /// Folds 64-bit integer, double and string operands the way the interpreter computes them
    /// (integers wrap, strings compare ignoring case); any other pair is left for run time.
    /// </summary>
    private static bool TryEvaluateBinaryConstant(object left, object right, TokenType op, out object value)
    {
        // Each arm needs both operands of the same runtime type. So 2 * 3 folds to 6,
        // long.MaxValue + 1 wraps to long.MinValue, and 2 + 1.5 or two `Integer32Constant` values
        // are not folded.
        value = (left, right, op) switch
        {
            (long a, long b, TokenType.Plus) => unchecked(a + b),
            (long a, long b, TokenType.Minus) => unchecked(a - b),
            (long a, long b, TokenType.Star) => unchecked(a * b),
            (long a, long b, TokenType.Equal) => a == b,
            (long a, long b, TokenType.NotEqual) => a != b,
            (long a, long b, TokenType.Less) => a < b,
            (long a, long b, TokenType.Greater) => a > b,
            (long a, long b, TokenType.LessEqual) => a <= b,
            (long a, long b, TokenType.GreaterEqual) => a >= b,
            (double a, double b, TokenType.Plus) => a + b,
            (double a, double b, TokenType.Minus) => a - b,
            (double a, double b, TokenType.Star) => a * b,
            (string a, string b, TokenType.Plus) => a + b,
            (string a, string b, TokenType.Equal) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase),
            (string a, string b, TokenType.NotEqual) => !string.Equals(a, b, StringComparison.OrdinalIgnoreCase),
            _ => null,
        };
        // Every matching arm produces a non-null value, including False, so null serves only as
        // the "not foldable" result.
        return value is not null;
    }

    /// <summary>
    /// On success the whole expression is replaced by one constant-loading instruction. On false
    /// nothing has been written, and the caller emits the expression normally.
    /// </summary>
    private bool TryFoldConstant(Expression expr)
    {
        if (!TryEvaluateConstant(expr, out var value))
            return false;

        EmitConstantValue(value, expr.Location);
        return true;
    }

    private int EmitJump(OpCode op, SourceLocation loc)
    {
        EmitOpCode(op, loc);
        // The 0xFFFF placeholder is overwritten by `PatchJump`. The returned offset points at this
        // two-byte operand, which is why it is Count minus 2.
        EmitUInt16(0xFFFF, loc);
        return CurrentChunk.Count - 2;
    }

    private void PatchJump(int offset)
    {
        // The distance runs from the end of the operand to the current end of the chunk, so the
        // jump lands on the next instruction to be emitted. For example, a placeholder at 10 with
        // Count 30 gives 30 - 10 - 2 = 18.
        int jump = CurrentChunk.Count - offset - 2;
        if (jump > 0xFFFF)
        {
            // The error carries no source location, and the placeholder operand is left in place.
            Error("Too much code to jump over.", SourceLocation.None);
            return;
        }

        CurrentChunk.PatchUInt16(offset, (ushort)jump);
    }

    private void EmitLoop(int loopStart, SourceLocation loc)
    {
        EmitOpCode(OpCode.Loop, loc);
        // The operand is not yet written, so +2 measures back from its end. For example, loopStart
        // 5 with Count 20 after the opcode gives 17, and the operand ends at 22, so 22 - 17 = 5.
        int offset = CurrentChunk.Count - loopStart + 2;
        if (offset > 0xFFFF)
        {
            Error("Loop body too large.", loc);
            return;
        }

        EmitUInt16((ushort)offset, loc);
    }

    private void Error(string message, SourceLocation location)
    {
        // Errors accumulate instead of throwing, so one emission pass can report several problems.
        _errors.Add(new EmitterError(message, location));
    }
    private void Error(string message, SourceSpan span)
    {
        // Span-based errors carry the fixed code "EMT000"; the node and token overloads below
        // forward their `Span` here.
        _errors.Add(new EmitterError(message, span, "EMT000", null, null));
    }

    private void Error(string message, AstNode node)
    {
        Error(message, node.Span);
    }

    private void Error(string message, Token token)
    {
        Error(message, token.Span);
    }

    private void BeginScope()
    {
        // Locals declared after this call record the new depth, and `EndScope` uses that depth to
        // find them.
        _scopeDepth++;
    }

    private void EndScope(SourceLocation loc)
    {
        _scopeDepth--;
        // Removes, from the top of `_locals`, every local deeper than the scope being returned to,
        // writing one instruction per local. Captured locals get `CloseUpvalue` and the rest get
        // `Pop`.
        while (_localCount > 0 && _locals[_localCount - 1].Depth > _scopeDepth)
        {
            int slot = _localCount - 1;
            var localName = _locals[slot].Name;
            // Record the end of this local's lifetime for debug symbols.
            if (localName.Length > 0 && localName[0] != '$')
            {
                var locSyms = _function.Chunk.LocalSymbols;
                // Walk backwards to find the matching open entry (ScopeEnd == -1)
                for (int si = locSyms.Count - 1; si >= 0; si--)
                {
                    // Slots are reused by later locals, and earlier entries for the same slot are
                    // already closed, so the newest open entry is the one for this local.
                    if (locSyms[si].Slot == slot && locSyms[si].ScopeEnd == -1)
                    {
                        var sym = locSyms[si];
                        // The end is taken before the pop instruction below is written, so the
                        // recorded range stops at the pop.
                        sym.ScopeEnd = _function.Chunk.Count;
                        locSyms[si] = sym;
                        break;
                    }
                }
            }
            
            if (_locals[_localCount - 1].IsCaptured)
                EmitOpCode(OpCode.CloseUpvalue, loc);
            else
                EmitOpCode(OpCode.Pop, loc);
            _localCount--;
        }
    }

    private void EndSyntheticLocal(int slot, SourceLocation loc)
    {
        // Only the topmost local can be ended, because its slot must equal the local count minus
        // 1. Otherwise an error is recorded and nothing is emitted. Scope depth and debug symbols
        // are left untouched.
        if (_localCount != slot + 1)
        {
            Error("Internal compiler error: synthetic local stack bookkeeping is unbalanced.", loc);
            return;
        }

        if (_locals[slot].IsCaptured)
            EmitOpCode(OpCode.CloseUpvalue, loc);
        else
            EmitOpCode(OpCode.Pop, loc);
        _localCount--;
    }

    private void EmitPopLocalsToDepth(int targetDepth, SourceLocation loc)
    {
        // Emits the same `Pop` and `CloseUpvalue` instructions as `EndScope` for locals deeper
        // than `targetDepth`. It does not decrement `_localCount`, so those locals stay declared
        // for the code that follows in their scopes.
        for (int i = _localCount - 1; i >= 0; i--)
        {
            if (_locals[i].Depth <= targetDepth)
                break;

            if (_locals[i].IsCaptured)
                EmitOpCode(OpCode.CloseUpvalue, loc);
            else
                EmitOpCode(OpCode.Pop, loc);
        }
    }

    private void DeclareLocal(string name, SourceLocation loc, bool isConst = false)
    {
        // At capacity the local is not added at all, so later lookups of this name do not find it
        // among the locals.
        if (_localCount >= MaxLocals)
        {
            Error("Too many local variables in function.", loc);
            return;
        }

        // Only locals of the current depth are checked, so shadowing an outer name is allowed,
        // while "X" and "x" in one scope clash because the comparison ignores case.
        for (int i = _localCount - 1; i >= 0; i--)
        {
            if (_locals[i].Depth < _scopeDepth)
                break;
            if (string.Equals(_locals[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                Error($"Variable '{name}' already declared in this scope.", loc);
                return;
            }
        }

        // The slot is the array index. Its index hint is reset because a slot freed by `EndScope`
        // may be reused here.
        int slot = _localCount;
        _locals[_localCount++] = new Local(name, _scopeDepth, isConst);
        _localIndexHints[slot] = ContainerEmissionHint.Unknown;

        if (name.Length > 0 && name[0] != '$')
        {
            // The debug-symbol range opens at the current chunk position and is closed by
            // `EndScope`.
            _function.Chunk.LocalSymbols.Add(
                new LocalSymbolInfo(name, slot, _function.Chunk.Count));
        }
    }

    // ===================================================================
    // Name resolution
    // ===================================================================

    private int ResolveLocal(string name)
    {
        // Searches newest first, so the innermost shadowing local wins. It returns the slot index,
        // or -1 when no local matches, ignoring case.
        for (int i = _localCount - 1; i >= 0; i--)
        {
            if (string.Equals(_locals[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    private int ResolveUpvalue(string name)
    {
        if (_enclosing == null) return -1;

        // An enclosing local found here is marked captured, which makes its scope end emit
        // `CloseUpvalue`, and becomes a local-kind upvalue of this function.
        int localIndex = _enclosing.ResolveLocal(name);
        if (localIndex >= 0)
        {
            _enclosing._locals[localIndex].IsCaptured = true;
            return AddUpvalue(localIndex, isLocal: true, isConst: _enclosing._locals[localIndex].IsConst);
        }

        // Otherwise the lookup recurses outward, and each intermediate function adds an upvalue
        // that refers to its parent's upvalue index. The const flag is carried along the chain.
        int upvalueIndex = _enclosing.ResolveUpvalue(name);
        if (upvalueIndex >= 0)
        {
            return AddUpvalue(upvalueIndex, isLocal: false, isConst: _enclosing._upvalues[upvalueIndex].IsConst);
        }

        return -1;
    }

    private ContainerEmissionHint InferIndexHintFromExpression(Expression expr) =>
        ContainerHintRules.Expression(expr, GetVariableIndexHint);

    private ContainerEmissionHint InferIndexHintFromDeclaration(VarDeclaration stmt) =>
        ContainerHintRules.Declaration(stmt, GetVariableIndexHint);

    private ContainerEmissionHint TryGetIndexReceiverHint(Expression expr) =>
        ContainerHintRules.Expression(expr, GetVariableIndexHint);

    /// <summary>
    /// Looks the variable up in order: a local slot's hint, falling back to the checked type when
    /// that hint is Unknown; then a module member's type; then a shared member keyed "Class.Name";
    /// then a global keyed by the bare name; else Unknown.
    /// </summary>
    private ContainerEmissionHint GetVariableIndexHint(VariableExpression variable)
    {
        int slot = ResolveLocal(variable.Name.Lexeme);
        // A parameter has no declaration hint; the type the checker gave the variable stands in.
        if (slot >= 0)
            return _localIndexHints[slot] == ContainerEmissionHint.Unknown &&
                _typeCheckResult?.ExpressionTypes.TryGetValue(variable, out var localType) == true
                ? InferIndexHintFromType(localType)
                : _localIndexHints[slot];
        if (_typeCheckResult?.ResolvedModuleMembers.TryGetValue(variable, out var moduleMember) == true)
            return InferIndexHintFromType(moduleMember.Type);

        // Class fields are shared-field storage rather than closure locals.
        if (_currentClass != null && IsSharedMemberOnCurrentClassOrAncestor(variable.Name.Lexeme))
        {
            var key = $"{_currentClass.Name}.{variable.Name.Lexeme}";
            if (_globalIndexHints.TryGetValue(key, out var hint))
                return hint;
        }

        return _globalIndexHints.GetValueOrDefault(variable.Name.Lexeme, ContainerEmissionHint.Unknown);
    }

    private static ContainerEmissionHint InferIndexHintFromType(TypeSymbol type) => ContainerHintRules.Type(type);

    private int AddUpvalue(int index, bool isLocal, bool isConst = false)
    {
        // The function's `UpvalueCount` is the number of entries of `_upvalues` in use.
        int upvalueCount = _function.UpvalueCount;

        // A variable captured twice reuses its existing entry, matched on index and kind; the
        // const flag is not part of the match.
        for (int i = 0; i < upvalueCount; i++)
        {
            if (_upvalues[i].Index == index && _upvalues[i].IsLocal == isLocal)
                return i;
        }

        if (upvalueCount >= MaxUpvalues)
        {
            // On overflow, index 0 is returned after the error so that emission can continue.
            Error("Too many closure variables in function.", SourceLocation.None);
            return 0;
        }

        _upvalues[upvalueCount] = new UpvalueInfo
        {
            Index = index,
            IsLocal = isLocal,
            IsConst = isConst
        };
        // Returns the count before the increment, which is the new entry's index.
        return _function.UpvalueCount++;
    }

    // ===================================================================
    // Statement dispatch (delegates to IStatementVisitor)
    // ===================================================================

    private void EmitStatement(Statement stmt)
    {
        // Double dispatch through the statement's `Accept` reaches this class's matching visit
        // method.
        stmt.Accept(this);
    }
}
