/*
 * Lowers plain and compound assignments into stack bytecode for the VM. A plain assignment picks
 * one storage route: discard, a module member reached through a global, an implicit property on
 * self, a shared class member reached through the class global, or a named variable. For the
 * property routes, the receiver is emitted before the value so that the store opcode finds both. A
 * compound assignment first pushes the target's base values (receiver, indexer keys or call
 * arguments) once. EmitCompoundOperation then produces the new value, either directly as read,
 * right side and arithmetic opcode, or by emitting the type checker's resolved operation while a
 * read callback is registered in _compoundReads. EmitPreparedCompoundRead copies the base values
 * with DupAt before the read, so the final store still finds the originals beneath the new value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Telsaren.Compiler;
using Telsaren.WorkerProtocol;

namespace Telsaren.VM;

public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// Chooses the storage route in a fixed order: discard, resolved module member, implicit self
    /// property, implicit shared member, and only then a local or named variable.
    /// </summary>
    public VoidReturn VisitAssignment(AssignmentExpression expr)
    {
        string name = expr.Name.Lexeme;
        // Assigning to "_" evaluates the right side for its effects and emits no store
        // instruction.
        if (name == "_")
        {
            EmitExpression(expr.Value);
            return VoidReturn.Instance;
        }
        // The "== true" comparison treats a missing type check result or a failed lookup as no
        // match, so the code falls through to the next route.
        if (_typeCheckResult?.ResolvedModuleMembers.TryGetValue(expr, out var moduleMember) == true)
        {
            if (moduleMember.IsReadonly)
            {
                Error($"Cannot assign to constant '{name}'.", expr.Location);
                return VoidReturn.Instance;
            }
            // The stack order must be receiver then value, because SetProperty takes the property
            // name from its operand and the object and value from the stack.
            EmitOpCode(OpCode.GetGlobal, expr.Location);
            EmitUInt16(MakeConstant(moduleMember.DeclaringModuleName, expr.Location), expr.Location);
            EmitExpression(expr.Value);
            EmitOpCode(OpCode.SetProperty, expr.Location);
            EmitUInt16(MakeConstant(moduleMember.MemberName, expr.Location), expr.Location);
        }
        else if (_typeCheckResult?.ImplicitNativeProperties.Contains(expr) == true || IsImplicitProperty(name))
        {
            // Same shape as the module route, with the current self value as the receiver instead
            // of a module global.
            EmitSelfValue(expr.Location);
            EmitExpression(expr.Value);
            EmitOpCode(OpCode.SetProperty, expr.Location);
            EmitUInt16(MakeConstant(name, expr.Location), expr.Location);
        }
        else if (IsImplicitSharedMember(name))
        {
            // Shared members live on the global named after the class currently being compiled, so
            // _currentClass must be set whenever this route is reachable.
            EmitOpCode(OpCode.GetGlobal, expr.Location);
            EmitUInt16(MakeConstant(_currentClass.Name, expr.Location), expr.Location);
            EmitExpression(expr.Value);
            EmitOpCode(OpCode.SetProperty, expr.Location);
            EmitUInt16(MakeConstant(name, expr.Location), expr.Location);
        }
        else
        {
            // A negative slot means the name is not a local in scope; only an existing slot has
            // its index hint refreshed from the new value's expression.
            int existingSlot = ResolveLocal(name);
            if (existingSlot >= 0)
            {
                _localIndexHints[existingSlot] = InferIndexHintFromExpression(expr.Value);
            }

            EmitExpression(expr.Value);

            EmitSetNamedVariable(name, expr.Location);
        }
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Each target kind prepares its own base values before the shared compound logic runs.
    /// </summary>
    public VoidReturn VisitCompoundAssignment(CompoundAssignmentExpression expr)
    {
        switch (expr.Target)
        {
            case VariableExpression target:    EmitVariableCompoundAssignment(target, expr);    break;
            case GetExpression  target:        EmitPropertyCompoundAssignment(target, expr);    break;
            case IndexExpression target:       EmitIndexCompoundAssignment(target, expr);       break;
            // A call only qualifies when its callee is a property access, since the getter and
            // setter are invoked by that property's name.
            case CallExpression { Callee: GetExpression callee } target:
                EmitAssignsCallCompoundAssignment(target, callee, expr);
                break;
            // The error is reported, but the right side is still emitted.
            default:
                Error("Invalid compound assignment target.", expr.Target);
                EmitExpression(expr.Value);
                break;
        }
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Returns 0, 1 or 2: one for each of the operation and the read placeholder that has a
    /// user-defined conversion. It is 0 when the expression was not resolved.
    /// </summary>
    private int CompoundReadDepth(CompoundAssignmentExpression expression)
    {
        if (_typeCheckResult?.ResolvedCompoundAssignments.GetValueOrDefault(expression) is not { } resolved)
            return 0;
        return (_typeCheckResult.UserDefinedConversions.ContainsKey(resolved.Operation) ? 1 : 0) +
            (_typeCheckResult.UserDefinedConversions.ContainsKey(resolved.Read) ? 1 : 0);
    }

    /// <summary>
    /// The read callback must emit code that leaves the current target value on the stack, above
    /// the base values that the caller has already prepared.
    /// </summary>
    private void EmitCompoundOperation(CompoundAssignmentExpression expression, Action read)
    {
        if (_typeCheckResult?.ResolvedCompoundAssignments.GetValueOrDefault(expression) is null)
        {
            // Unresolved fallback: for "x += 2", this emits a read of x, then the constant 2, then
            // Add.
            read();
            EmitExpression(expression.Value);
            EmitCompoundAssignmentOperator(expression.Operator, expression.Location);
            return;
        }

        // Type checking resolved the implicit conversions that will run.  Only
        // the private read placeholder receives the already-prepared storage
        // snapshot, so deeper reads cannot accidentally consume it.
        var resolved = _typeCheckResult.ResolvedCompoundAssignments[expression];
        _compoundReads.Add(resolved.Read, read);
        // The finally block removes the placeholder entry even if emission throws, so no later
        // compound assignment can find a stale read for it.
        try { EmitExpression(resolved.Operation); }
        finally { _compoundReads.Remove(resolved.Read); }
    }

    private void EmitPreparedCompoundRead(int count, CompoundAssignmentExpression expression, Action read)
    {
        // The snapshot slot is one below the top prepared value, shifted by one per resolved
        // conversion between the read placeholder and this read. Example: an indexer with two keys
        // gives count 3 and, with one conversion, slot 3. Each DupAt re-pushes that same slot,
        // so the copies keep their order.
        int snapshotSlot = count - 1 + CompoundReadDepth(expression);
        // Preserve the prepared base values across reads because a getter or
        // binary operator may modify them. The final write receives the base
        // unchanged.
        for (int i = 0; i < count; i++)
        {
            EmitOpCode(OpCode.DupAt, expression.Location);
            EmitUInt16((ushort)snapshotSlot, expression.Location);
        }
        // The read consumes only the duplicated copies; the original base values stay below for
        // the store that follows.
        read();
    }

    /// <summary>
    /// Handles a bare name that may actually denote a module member, an implicit self property or a
    /// shared member, each of which needs a receiver and property opcodes instead of a variable
    /// store.
    /// </summary>
    private void EmitVariableCompoundAssignment(
        VariableExpression target,
        CompoundAssignmentExpression expression)
    {
        string name = target.Name.Lexeme;
        var resolvedMember = _typeCheckResult?.ResolvedModuleMembers.GetValueOrDefault(target);
        bool implicitSelf = _typeCheckResult?.ImplicitNativeProperties.Contains(target) == true ||
            IsImplicitProperty(name);
        bool nativeReceiver = resolvedMember is not null || implicitSelf || IsImplicitSharedMember(name);

        // A readonly member reports an error and returns before anything is emitted for this
        // expression.
        if (resolvedMember?.IsReadonly == true)
        {
            Error($"Cannot assign to constant '{name}'.", expression.Location);
            return;
        }

        if (nativeReceiver)
        {
            // When both a resolved member and a shared member apply, the resolved member's module
            // name is used as the global.
            if (resolvedMember is not null || IsImplicitSharedMember(name))
            {
                EmitOpCode(OpCode.GetGlobal, expression.Location);
                EmitUInt16(MakeConstant(resolvedMember?.DeclaringModuleName ?? _currentClass.Name,
                    expression.Location), expression.Location);
            }
            else
                EmitSelfValue(expression.Location);
            // The resolved member name can differ from the lexeme written in source, so both the
            // read and the write use propertyName.
            string propertyName = resolvedMember?.MemberName ?? name;
            EmitCompoundOperation(expression, () =>
                EmitPreparedCompoundRead(1, expression, () =>
                {
                    EmitOpCode(OpCode.GetProperty, expression.Location);
                    EmitUInt16(MakeConstant(propertyName, expression.Location), expression.Location);
                }));
            EmitOpCode(OpCode.SetProperty, expression.Location);
            EmitUInt16(MakeConstant(propertyName, expression.Location), expression.Location);
            return;
        }

        // Plain variables need no prepared base; the read is a direct named load, and the result
        // is stored back by name.
        EmitCompoundOperation(expression, () => EmitNamedVariable(name, expression.Location));
        EmitSetNamedVariable(name, expression.Location);
    }

    private void EmitPropertyCompoundAssignment(GetExpression target,
        CompoundAssignmentExpression expression)
    {
        // The object expression is evaluated once; its value is then duplicated for the
        // GetProperty and reused for the SetProperty.
        EmitExpression(target.Object);
        EmitCompoundOperation(expression, () => EmitPreparedCompoundRead(1, expression, () =>
        {
            EmitOpCode(OpCode.GetProperty, expression.Location);
            EmitUInt16(MakeConstant(target.Name.Lexeme, expression.Location), expression.Location);
        }));
        EmitOpCode(OpCode.SetProperty, expression.Location);
        EmitUInt16(MakeConstant(target.Name.Lexeme, expression.Location), expression.Location);
    }

    /// <summary>
    /// Looks up separate getter and setter indexers through the resolved Read and Write nodes, so
    /// each side can have its own by-reference parameters.
    /// </summary>
    private void EmitIndexCompoundAssignment(IndexExpression target,
        CompoundAssignmentExpression expression)
    {
        var resolved = _typeCheckResult?.ResolvedCompoundAssignments.GetValueOrDefault(expression);
        // Both lookups stay null when the compound assignment was not resolved, which makes the
        // by-reference paths below unreachable.
        var getter = resolved is null ? null : _typeCheckResult!.ResolvedIndexers.GetValueOrDefault(resolved.Read);
        var setter = resolved is null ? null : _typeCheckResult!.ResolvedIndexers.GetValueOrDefault(resolved.Write);
        EmitExpression(target.Object);
        for (int i = 0; i < target.Indices.Count; i++)
        {
            // Preserve by-reference indexer arguments as snapshots.
            if (getter is not null &&
                i < getter.Descriptor.Parameters.Count &&
                getter.Descriptor.Parameters[i].IsByRef &&
                target.Indices[i] is VariableExpression variable)
                EmitReferenceSnapshot(variable);
            else
                EmitExpression(target.Indices[i]);
        }
        // The prepared count is the object plus every key; for "a[i, j] += 1", that is 3.
        EmitCompoundOperation(expression, () =>
        {
            EmitPreparedCompoundRead(
                target.Indices.Count + 1,
                expression, () => EmitIndexGetFromPreparedTarget(target));
        });
        // Take(count + 1) checks the key parameters plus the one that follows them, the slot for
        // the new element value.
        if (setter?.Descriptor.Parameters.Take(target.Indices.Count + 1).Any(parameter => parameter.IsByRef) == true)
        {
            var arguments = new List<Expression>(target.Indices);
            // By-reference setters expose the new element value as a trailing
            // prepared argument after the ordinary indexer keys.
            arguments.Add(resolved!.Operation);
            // The null-forgiving use of resolved is sound here, because setter can only be
            // non-null when resolved was found.
            EmitCheckedByRefIndexerFromPrepared(arguments, setter, true, expression.Location);
        }
        else
            EmitIndexSetFromPreparedTarget(target);
    }

    /// <summary>Invokes the call's method by name on the receiver and arguments already on the stack.</summary>
    private void EmitCheckedCallReceiver(CallExpression call, int argumentCount)
    {
        EmitOpCode(OpCode.Invoke, call.Location);
        EmitUInt16(MakeConstant(call.Callee is GetExpression get ? get.Name.Lexeme : "", call.Location), call.Location);
        EmitArgCount(argumentCount, call.Location);
    }

    /// <summary>
    /// The getter and setter can be distinct call nodes; each falls back to the target call when
    /// the expression does not supply one.
    /// </summary>
    private void EmitAssignsCallCompoundAssignment(CallExpression target,
        GetExpression callee, CompoundAssignmentExpression expression)
    {
        var getter = expression.AssignsGetterCall ?? target;
        var setter = expression.AssignsSetterCall ?? target;
        TryGetByRefCallableParameters(getter, out var getterReferences);
        // The flag lists mark which parameters are by-reference, and they decide between snapshots
        // and ordinary argument evaluation.
        TryGetByRefCallableParameters(setter, out var setterReferences);
        bool hasByRefArgument = getterReferences.Any(value => value) ||
            setterReferences.Any(value => value);
        // A compound assignment reads and writes the same native property;
        // lower unique native/default-argument declarations once and reuse
        // the continuation for both ordinary argument duties.
        IReadOnlyList<Parameter> lowerNativeFunctionParameters = Array.Empty<Parameter>();
        // Lowering is reused only when no by-reference argument exists. It can change how many
        // values are pushed, so argumentCount is taken from its result.
        bool reuseNativeFunctionLowering = !hasByRefArgument &&
            TryGetLowerableCallInfo(getter, out _, out lowerNativeFunctionParameters);

        // Evaluate the receiver and the getter arguments once, before the getter and setter calls.
        EmitCallReceiver(callee);
        int argumentCount = getter.Arguments.Count;
        if (reuseNativeFunctionLowering)
            argumentCount = EmitLoweredArguments(getter.Arguments, lowerNativeFunctionParameters, expression.Location);
        else
            for (int i = 0; i < getter.Arguments.Count; i++)
                if (i < getterReferences.Count && getterReferences[i] && getter.Arguments[i] is VariableExpression variable)
                    EmitReferenceSnapshot(variable);
                else
                    EmitExpression(getter.Arguments[i]);

        // The read duplicates the receiver and all getter arguments. The setter is then invoked
        // with argumentCount + 1 values, the arguments plus the computed new value.
        EmitCompoundOperation(expression, () =>
            EmitPreparedCompoundRead(argumentCount + 1, expression, () =>
            {
                // The getter is invoked by name on the receiver already prepared on the stack with
                // those arguments.
                EmitOpCode(OpCode.Invoke, expression.Location);
                EmitUInt16(MakeConstant(callee.Name.Lexeme, expression.Location), expression.Location);
                // The argument count is written as a single byte operand here, while
                // EmitCheckedCallReceiver writes it through EmitArgCount.
                EmitByte((byte)argumentCount, expression.Location);
            }));
        // By-reference setter arguments are passed through a boxed prepared vector.
        if (setterReferences.Take(setter.Arguments.Count).Any(value => value))
            EmitBoxedPreparedVector(
                setter.Arguments, setterReferences, expression.Location,
                () => EmitCheckedCallReceiver(setter, argumentCount + 1));
        else
            EmitCheckedCallReceiver(setter, argumentCount + 1);
    }

    /// <summary>
    /// Maps each compound token to the binary opcode that combines the current value with the right
    /// side; for example, BackslashEqual maps to IntDivide.
    /// </summary>
    private void EmitCompoundAssignmentOperator(Token op, SourceLocation loc)
    {
        switch (op.Type)
        {
            case TokenType.PlusEqual: EmitOpCode(OpCode.Add, loc); break;
            case TokenType.MinusEqual: EmitOpCode(OpCode.Subtract, loc); break;
            case TokenType.StarEqual: EmitOpCode(OpCode.Multiply, loc); break;
            case TokenType.SlashEqual: EmitOpCode(OpCode.Divide, loc); break;
            case TokenType.BackslashEqual: EmitOpCode(OpCode.IntDivide, loc); break;
            // Unknown operators report an error and emit no opcode.
            default: Error($"Unknown compound assignment operator '{op.Lexeme}'.", loc); break;
        }
    }
}
