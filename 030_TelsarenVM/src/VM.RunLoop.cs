/*
 * Interprets compiled bytecode in a fetch-and-dispatch loop. Run caches the current call frame's
 * chunk, code and constants in locals, reads one opcode byte per step and dispatches through a
 * single switch whose cases work on the shared value stack (_stack, _sp), the frame array
 * (_frames, _fp), the globals and the exception-handler table. Any case that may push or pop a
 * frame or call out to script or native code reloads those cached locals from CurrentFrame
 * afterwards, because they would otherwise still describe the old frame. Heap values are counted
 * by pairing RetainValue and ReleaseValue as values move between stack, locals, fields and
 * collections. Errors thrown as RuntimeError reach the catch at the bottom, which jumps to the
 * innermost script handler above exitAtFp, faults a failing fibre's Task, or reports the error and
 * returns.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.VM.Debugging;

namespace Telsaren.VM
{
    /// <summary>
    /// Stack-based virtual machine for the Telsaren programming language.
    /// Executes compiled bytecode with support for OOP, closures, exceptions, and more.
    /// </summary>
    public partial class VM : IDebugInspection, IDebugExecution
    {
        /// <summary>
        /// Executes from the current frame until control must go back to the caller. exitAtFp is
        /// the frame depth at which a Return ends this Run: with the default 0 the program runs to
        /// completion, while a re-entrant caller that sees _fp = 3 can pass 3, so the Return that
        /// brings _fp back to 3 returns Ok with the result left pushed. returnOnParentFibre makes
        /// an Await return once suspension switches to that fibre. pendingError is thrown at the
        /// top of the first pass, so it is handled exactly like an error raised by an instruction.
        /// </summary>
        private InterpretResult Run(int exitAtFp = 0, TelsarenFibre? returnOnParentFibre = null, RuntimeError? pendingError = null)
        {
            IsRunning = true;
            // frame is a ref into _frames, so writes to frame.IP land in the stored frame
            // directly; chunk, code and constants are copies and must be refreshed whenever the
            // current frame changes, or the loop would keep decoding the previous function's
            // bytes.
            ref var frame = ref CurrentFrame;
            var chunk = frame.Chunk;
            var code = frame.Code;
            var constants = frame.Constants;
            // Captured once, then refreshed only after attention handling or a per-instruction
            // debugger callback, so a debugger attached in the middle of a run is noticed on those
            // paths.
            var hasDebugger = Debugger != null;

            // Each pass of this loop enters the try block again; the catch blocks use continue to
            // resume interpretation after an error has been routed to a handler or a parent fibre.
            while (true)
            {
                try
                {
                    // Set by the InvalidCastException catch below or by the caller. Clearing it
                    // before the throw means it is raised only once, and throwing it inside the
                    // try sends it through the same RuntimeError catch as every other runtime
                    // error.
                    if (pendingError != null)
                    {
                        var e = pendingError;
                        pendingError = null;
                        throw e;
                    }

                    while (true)
                    {
                        // A negative budget means no limit. Any value of 0 or more counts down
                        // once per instruction and throws when it reaches 0 before decrementing:
                        // with a budget of 2, two instructions run and the third check throws.
                        if (_instructionBudgetRemaining >= 0)
                        {
                            if (_instructionBudgetRemaining == 0)
                            {
                                ThrowRuntimeError(chunk, frame.IP,
                                    "Execution exceeded its instruction budget.", ErrorCategory.InvalidArgument);
                            }
                            _instructionBudgetRemaining--;
                            // InstructionsExecuted is only counted while a budget is active; with
                            // a negative budget this block is skipped entirely.
                            InstructionsExecuted++;
                        }

                        // _attention is a set of request bits checked once per instruction, so
                        // requests such as a stop are noticed between instructions without extra
                        // work when no bit is set.
                        if (_attention != 0)
                        {
                            bool handleAttention = true;
                            // A stop returns Ok immediately unless _ignoreStopRequestedDepth is
                            // above zero. While stops are being ignored the stop stays pending,
                            // and HandleAttention still runs when any bit other than 2, the bit
                            // the debugger's Stop action signals alongside _stopRequested, is set.
                            if (_stopRequested)
                            {
                                if (_ignoreStopRequestedDepth == 0)
                                {
                                    IsRunning = false;
                                    return InterpretResult.Ok;
                                }

                                handleAttention = (_attention & ~2) != 0;
                            }

                            if (handleAttention)
                            {
                                // HandleAttention may switch frames or attach or detach the
                                // debugger, so every cached local, including hasDebugger, is
                                // reloaded right after it.
                                HandleAttention();
                                frame = ref CurrentFrame;
                                chunk = frame.Chunk;
                                code = frame.Code;
                                constants = frame.Constants;
                                hasDebugger = Debugger != null;
                            }
                        }

                        // With a debugger attached the frame is reloaded before every instruction,
                        // so both the callback and the dispatch below always see the frame that is
                        // actually current.
                        if (hasDebugger)
                        {
                        frame = ref CurrentFrame;
                        chunk = frame.Chunk;
                        code = frame.Code;
                        constants = frame.Constants;

                        // Instructions beyond the end of the source map get no per-instruction
                        // callback; they simply run.
                        if (frame.IP < chunk.SourceMap.Count)
                        {
                            var loc = chunk.SourceMap[frame.IP];
                            // The pause depth rises for the length of the callback and is lowered
                            // in finally, so it stays balanced even if the debugger throws.
                            // The paused frame's call stack line and locals are those of the
                            // instruction about to run, as for a Breakpoint opcode.
                            var prevFrameIdx = _debugLocalsFrameIndex;
                            var prevIp = _debugLocalsIp;
                            // The previous values are saved first and restored in the finally
                            // below, so any values set by an enclosing pause are back in place
                            // once this callback ends.
                            _debugLocalsFrameIndex = _fp - 1;
                            _debugLocalsIp = frame.IP;
                            _debuggerPauseDepth++;
                            DebugAction action;
                            try { action = Debugger!.OnInstruction(this, frame.IP, loc); }
                            finally { _debuggerPauseDepth--; _debugLocalsFrameIndex = prevFrameIdx; _debugLocalsIp = prevIp; }
                            // Stop sets _stopRequested and attention bit 2 as well as returning,
                            // so outer Run invocations further up the call chain also return at
                            // their next instruction unless stops are being ignored there.
                            if (action == DebugAction.Stop) { _stopRequested = true; SignalAttention(2); IsRunning = false; return InterpretResult.Ok; }
                            // The debugger may have altered frames or detached during the
                            // callback, so the cached locals and hasDebugger are refreshed before
                            // dispatch.
                            frame = ref CurrentFrame;
                            chunk = frame.Chunk;
                            code = frame.Code;
                            constants = frame.Constants;
                            hasDebugger = Debugger != null;
                        }
                        }

                        // The opcode byte is consumed here, so each case starts with frame.IP at
                        // its first operand; error locations computed as frame.IP minus the
                        // operand bytes read, minus one, therefore point back at the opcode
                        // itself.
                        var op = (OpCode)code[frame.IP++];
                        // During a read-only debugger evaluation, opcodes that
                        // IsUnsafeReadOnlyDebuggerOpcode classes as unsafe are refused before they
                        // execute, so evaluating an expression cannot change program state through
                        // them.
                        if (_debuggerReadOnlyEvaluation && IsUnsafeReadOnlyDebuggerOpcode(op))
                        {
                            throw new DebuggerUnsafeExpressionException(
                                "This expression may execute code or change program state.");
                        }

                        switch (op)
                        {
                            // Operands are big-endian u16 values: bytes 0x01 0x2C give index 300.
                            // long and double constants are written as Value directly without
                            // Push; every other constant kind is converted by ConstantToValue and
                            // pushed normally.
                            case OpCode.Const:
                            {
                                ushort idx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var constant = constants[idx];
                                if (constant is long l)
                                    _stack[_sp++] = Value.Int(l);
                                else if (constant is double d)
                                    _stack[_sp++] = Value.Dbl(d);
                                else
                                    Push(ConstantToValue(constant));
                                break;
                            }
                            case OpCode.Nothing:
                                Push(Value.NothingValue);
                                break;
                            case OpCode.True:
                                Push(Value.True);
                                break;
                            case OpCode.False:
                                Push(Value.False);
                                break;
                            // A heap value is released as it leaves the stack, and the vacated
                            // slot is cleared to default so nothing above _sp keeps a stale
                            // reference.
                            case OpCode.Pop:
                            {
                                var popped = _stack[--_sp];
                                if (!popped.IsValueType)
                                    ReleaseValue(popped);
                                _stack[_sp] = default;
                                break;
                            }
                            case OpCode.Dup:
                                Push(Peek());
                                break;
                            // Copies the top n values in their order: [a b c] with n = 2 becomes
                            // [a b c b c]. n = 0 and n larger than the whole stack are rejected;
                            // errors use frame.IP - 2, the opcode, since one operand byte was
                            // read.
                            case OpCode.DupRange:
                            {
                                byte n = code[frame.IP++];
                                if (n == 0)
                                    ThrowRuntimeError(chunk, frame.IP - 2,
                                        "Cannot duplicate an empty stack range.", ErrorCategory.InvalidArgument);
                                if (_sp < n)
                                    ThrowRuntimeError(chunk, frame.IP - 2,
                                        "Stack underflow while duplicating a stack range.", ErrorCategory.InvalidArgument);

                                int start = _sp - n;
                                for (int i = 0; i < n; i++)
                                    Push(_stack[start + i]);
                                break;
                            }
                            // Copies the value slot positions below the top: slot 0 duplicates the
                            // top itself, slot 1 the value beneath it. The slot must stay above
                            // frame.BP, so a frame cannot copy values belonging to its caller.
                            case OpCode.DupAt:
                            {
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                if (slot >= _sp - frame.BP)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 3,
                                        "Stack underflow while duplicating a stack-relative value.",
                                        ErrorCategory.InvalidArgument);
                                }

                                Push(_stack[_sp - 1 - slot]);
                                break;
                            }
                            // Removes the number of values given by the operand (named retained)
                            // from just below the top while keeping the top: [x a b t] with 2
                            // becomes [x t]. The removed values are released, the top is moved
                            // down into the first removed slot, the freed slots are cleared, and 0
                            // leaves the stack unchanged. The count may not exceed the values
                            // above frame.BP excluding the top.
                            case OpCode.CollapseBelowTop:
                            {
                                byte retained = code[frame.IP++];
                                int collapsible = _sp - frame.BP - 1;
                                if (retained > collapsible)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 2,
                                        "Stack underflow while collapsing values below the stack top.",
                                        ErrorCategory.InvalidArgument);
                                }

                                if (retained == 0)
                                    break;

                                int oldTop = _sp - 1;
                                int start = oldTop - retained;
                                for (int i = start; i < oldTop; i++)
                                    ReleaseValue(_stack[i]);
                                _stack[start] = _stack[oldTop];
                                for (int i = start + 1; i <= oldTop; i++)
                                    _stack[i] = default;
                                _sp -= retained;
                                break;
                            }
                            // Locals live in the stack at frame.BP + slot. The value is copied
                            // with a raw store and, for a non-permanent TelsarenObject, its
                            // _refCount is incremented inline rather than through RetainValue;
                            // permanent objects are never counted.
                            case OpCode.GetLocal:
                            {
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var val = _stack[frame.BP + slot];
                                _stack[_sp++] = val;
                                if (!val.IsValueType)
                                {
                                    if (val.UnsafeReference is TelsarenObject obj && !obj.IsPermanent)
                                        obj._refCount++;
                                }
                                break;
                            }
                            // Same as GetLocal with the slot fixed by the opcode, so no operand
                            // bytes are read; GetLocal1 to GetLocal3 follow the same pattern.
                            case OpCode.GetLocal0:
                            {
                                var val = _stack[frame.BP + 0];
                                _stack[_sp++] = val;
                                if (!val.IsValueType)
                                {
                                    if (val.UnsafeReference is TelsarenObject obj && !obj.IsPermanent)
                                        obj._refCount++;
                                }
                                break;
                            }
                            case OpCode.GetLocal1:
                            {
                                var val = _stack[frame.BP + 1];
                                _stack[_sp++] = val;
                                if (!val.IsValueType)
                                {
                                    if (val.UnsafeReference is TelsarenObject obj && !obj.IsPermanent)
                                        obj._refCount++;
                                }
                                break;
                            }
                            case OpCode.GetLocal2:
                            {
                                var val = _stack[frame.BP + 2];
                                _stack[_sp++] = val;
                                if (!val.IsValueType)
                                {
                                    if (val.UnsafeReference is TelsarenObject obj && !obj.IsPermanent)
                                        obj._refCount++;
                                }
                                break;
                            }
                            case OpCode.GetLocal3:
                            {
                                var val = _stack[frame.BP + 3];
                                _stack[_sp++] = val;
                                if (!val.IsValueType)
                                {
                                    if (val.UnsafeReference is TelsarenObject obj && !obj.IsPermanent)
                                        obj._refCount++;
                                }
                                break;
                            }
                            // Assignment uses Peek, not Pop, so the value stays on the stack as
                            // the expression's result. When both the old and the new value are
                            // value types no counting is needed; otherwise the old local is
                            // released and the new value retained, since the local slot and the
                            // stack top now each hold a reference.
                            case OpCode.SetLocal:
                            {
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                int stackSlot = frame.BP + slot;
                                var newVal = Peek(0);
                                if (newVal.IsValueType && _stack[stackSlot].IsValueType)
                                {
                                    _stack[stackSlot] = newVal;
                                }
                                else
                                {
                                    ReleaseValue(_stack[stackSlot]);
                                    _stack[stackSlot] = newVal;
                                    RetainValue(newVal);
                                }
                                break;
                            }
                            // Fast path: the chunk's GlobalSlotMap turns the name constant index
                            // into a slot in _globalSlots, used only when the slot is in range and
                            // marked active. The unsigned compare also rejects negative slots,
                            // since -1 cast to uint is larger than any array length. Any other
                            // case resolves the name through GetGlobalSlow.
                            case OpCode.GetGlobal:
                            {
                                ushort idx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                int[]? slotMap = chunk.GlobalSlotMap;
                                if (slotMap != null)
                                {
                                    int slot = slotMap[idx];
                                    if ((uint)slot < (uint)_globalSlotActive.Length && _globalSlotActive[slot])
                                    {
                                        Push(_globalSlots[slot]);
                                        break;
                                    }
                                }

                                Push(GetGlobalSlow(chunk, constants, idx, frame.IP));
                                break;
                            }
                            // Assigns to an existing global and leaves the value on the stack. A
                            // name not in _globals is tried against each imported module alias in
                            // turn: first as the key 'alias.name' in _globals, then as a shared
                            // field of a class bound to the alias. The first match wins; with no
                            // match the variable is reported as undefined. SetGlobal never creates
                            // a global; DefineGlobal does.
                            case OpCode.SetGlobal:
                            {
                                ushort idx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var name = (string)constants[idx];
                                var value = Peek();
                                if (_globals.TryGetValue(name, out var oldValue))
                                {
                                    ReleaseValue(oldValue);
                                    _globals[name] = value;
                                    RetainValue(value);
                                    // GetGlobal's fast path reads _globalSlots, so a global that
                                    // has a slot gets its slot copy updated together with the
                                    // dictionary entry.
                                    if (_globalSlotIndex.TryGetValue(name, out int slot))
                                        _globalSlots[slot] = value;
                                }
                                else
                                {
                                    bool handled = false;
                                    foreach (var importAlias in _importedModules)
                                    {
                                        // With alias 'Maths' and name 'Pi' the key tried here is
                                        // 'Maths.Pi'.
                                        var exactModuleMemberName = importAlias + "." + name;
                                        if (_globals.TryGetValue(exactModuleMemberName, out var exactModuleOldValue))
                                        {
                                            ReleaseValue(exactModuleOldValue);
                                            _globals[exactModuleMemberName] = value;
                                            RetainValue(value);
                                            if (_globalSlotIndex.TryGetValue(exactModuleMemberName, out int exactModuleSlot))
                                                _globalSlots[exactModuleSlot] = value;
                                            handled = true;
                                            break;
                                        }

                                        if (!_globals.TryGetValue(importAlias, out var owner) || !owner.IsClass)
                                            continue;

                                        var cls = owner.AsClass;
                                        if (!cls.SharedFields.ContainsKey(name))
                                            continue;
                                        // A read-only shared property is rejected before
                                        // SetSharedFieldValue, so the field keeps its old value.
                                        if (cls.ReadonlyPropertyNames?.Contains(name) == true)
                                            ThrowRuntimeError(chunk, frame.IP - 3, "Cannot assign to read-only property '" + name + "'.");
                                        SetSharedFieldValue(cls, name, value);
                                        handled = true;
                                        break;
                                    }

                                    if (!handled)
                                    ThrowRuntimeError(chunk, frame.IP - 3, $"Undefined variable '{name}'.", ErrorCategory.NothingReference);
                                }
                                break;
                            }
                            // The value is retained before it is popped, so the reference it
                            // carried on the stack is not lost when the slot is released; the
                            // popped value then goes into _globals and, through SetGlobalSlot,
                            // into the fast slot table.
                            case OpCode.DefineGlobal:
                            {
                                ushort idx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var name = (string)constants[idx];
                                var value = Peek();
                                RetainValue(value);
                                value = Pop();
                                _globals[name] = value;
                                SetGlobalSlot(name, value);
                                break;
                            }
                            // An open upvalue still refers to a live slot, in upvalue.Storage when
                            // that is set and otherwise in the VM stack, at upvalue.Location; a
                            // closed one holds its own copy in Closed.
                            case OpCode.GetUpvalue:
                            {
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var upvalue = frame.Closure.Upvalues[slot];
                                Push(upvalue.IsClosed
                                    ? upvalue.Closed
                                    : (upvalue.Storage ?? _stack)[upvalue.Location]);
                                break;
                            }
                            // Writes through the same open/closed split as GetUpvalue, releasing
                            // the replaced value and retaining the new one; the value also stays
                            // on the stack as the result of the assignment.
                            case OpCode.SetUpvalue:
                            {
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var upvalue = frame.Closure.Upvalues[slot];
                                var value = Peek();
                                if (upvalue.IsClosed)
                                {
                                    ReleaseValue(upvalue.Closed);
                                    upvalue.Close(value);
                                    RetainValue(value);
                                }
                                else
                                {
                                    ReleaseValue((upvalue.Storage ?? _stack)[upvalue.Location]);
                                    (upvalue.Storage ?? _stack)[upvalue.Location] = value;
                                    RetainValue(value);
                                }
                                break;
                            }
                            // Upvalues referring to the top slot are closed through CloseUpvalues
                            // before the slot is popped, so closures that captured that variable
                            // keep its value.
                            case OpCode.CloseUpvalue:
                                CloseUpvalues(_sp - 1);
                                Pop();
                                break;

                            // --- Arithmetic: int and double fast paths inlined ---
                            case OpCode.Add:
                            {
                                // b is the left operand and a the right one: for 7 - 2 the stack
                                // is [7 2], so b = 7 and a = 2. Fast paths write the result into
                                // b's slot in place, clear a's slot and drop _sp by one instead of
                                // Pop and Push. They are tried in order: both Int, both integral
                                // of any width (through IntegralValues), both Double, then any mix
                                // of numbers, which gives a Double.
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsInt && a.IsInt)
                                {
                                    b = Value.Int(b.AsInt + a.AsInt);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = IntegralValues.Binary(TokenType.Plus, b, a);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsDouble && a.IsDouble)
                                {
                                    b = Value.Dbl(b.AsDouble + a.AsDouble);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    b = Value.Dbl(b.AsNumber + a.AsNumber);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    // Slow path: the operands are popped so they can be inspected
                                    // or handed to an operator method. If either side is a String,
                                    // both are stringified and concatenated, so 'n=' + 5 gives
                                    // 'n=5'.
                                    var right = Pop();
                                    var left = Pop();
                                    if (left.IsString || right.IsString)
                                    {
                                        var combined = StringifyValue(left, chunk, frame.IP - 1)
                                            + StringifyValue(right, chunk, frame.IP - 1);
                                        // The cached frame locals are reloaded after
                                        // StringifyValue, as after any call that may run script
                                        // code.
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        Push(Value.Str(combined));
                                    }
                                    else if (left.IsNumber && right.IsNumber)
                                    {
                                        Push(Value.Dbl(left.AsNumber + right.AsNumber));
                                    }
                                    else if (TryBinaryOperator("Operator_Add", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers or strings for '+'.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            // Same structure as Add without string concatenation; non-number
                            // operands are handed to Operator_Subtract or rejected as a type
                            // mismatch.
                            case OpCode.Subtract:
                            {
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsInt && a.IsInt)
                                {
                                    b = Value.Int(b.AsInt - a.AsInt);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = IntegralValues.Binary(TokenType.Minus, b, a);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsDouble && a.IsDouble)
                                {
                                    b = Value.Dbl(b.AsDouble - a.AsDouble);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    b = Value.Dbl(b.AsNumber - a.AsNumber);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (left.IsNumber && right.IsNumber)
                                        Push(Value.Dbl(left.AsNumber - right.AsNumber));
                                    else if (TryBinaryOperator("Operator_Subtract", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '-'.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            // Same structure as Add without string concatenation; non-number
                            // operands are handed to Operator_Multiply or rejected.
                            case OpCode.Multiply:
                            {
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsInt && a.IsInt)
                                {
                                    b = Value.Int(b.AsInt * a.AsInt);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = IntegralValues.Binary(TokenType.Star, b, a);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsDouble && a.IsDouble)
                                {
                                    b = Value.Dbl(b.AsDouble * a.AsDouble);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    b = Value.Dbl(b.AsNumber * a.AsNumber);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (left.IsNumber && right.IsNumber)
                                        Push(Value.Dbl(left.AsNumber * right.AsNumber));
                                    else if (TryBinaryOperator("Operator_Multiply", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '*'.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            // There is no integer fast path: '/' always yields a Double, so 7 / 2
                            // gives 3.5. A zero divisor, including 0.0, throws DivisionByZero
                            // instead of producing infinity or NaN.
                            case OpCode.Divide:
                            {
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsDouble && a.IsDouble)
                                {
                                    double d = a.AsDouble;
                                    if (d == 0) ThrowRuntimeError(chunk, frame.IP - 1, "Division by zero.", ErrorCategory.DivisionByZero);
                                    b = Value.Dbl(b.AsDouble / d);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    double d2 = a.AsNumber;
                                    if (d2 == 0) ThrowRuntimeError(chunk, frame.IP - 1, "Division by zero.", ErrorCategory.DivisionByZero);
                                    b = Value.Dbl(b.AsNumber / d2);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (left.IsNumber && right.IsNumber)
                                    {
                                        double d = right.AsNumber;
                                        if (d == 0) ThrowRuntimeError(chunk, frame.IP - 1, "Division by zero.", ErrorCategory.DivisionByZero);
                                        Push(Value.Dbl(left.AsNumber / d));
                                    }
                                    else if (TryBinaryOperator("Operator_Divide", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '/'.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            // Integer division. Both operands must be numbers, and the divisor is
                            // truncated to long before the zero test, so 7 \ 0.5 fails as division
                            // by zero because 0.5 truncates to 0. Two integrals go through
                            // IntegralValues; otherwise both sides are truncated first, so 7.9 \ 2
                            // gives 3.
                            case OpCode.IntDivide:
                            {
                                var right = Pop();
                                var left = Pop();
                                if (!left.IsNumber || !right.IsNumber)
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '\\'.", ErrorCategory.TypeMismatch);
                                long divisor = (long)right.AsNumber;
                                if (divisor == 0) ThrowRuntimeError(chunk, frame.IP - 1, "Division by zero.", ErrorCategory.DivisionByZero);
                                Push(left.IsIntegral && right.IsIntegral
                                    ? IntegralValues.Binary(TokenType.Backslash, left, right)
                                    : Value.Int((long)left.AsNumber / divisor));
                                break;
                            }
                            // Integral operands use IntegralValues after an integer zero test. Any
                            // other pair of numbers uses the C# double remainder, which keeps the
                            // sign of the left operand: -7.0 Mod 3 gives -1.0. Non-numbers go to
                            // Operator_Modulo.
                            case OpCode.Modulo:
                            {
                                var right = Pop();
                                var left = Pop();
                                if (left.IsIntegral && right.IsIntegral)
                                {
                                    long rightInt = right.AsIntegral;
                                    if (rightInt == 0) ThrowRuntimeError(chunk, frame.IP - 1, "Division by zero.", ErrorCategory.DivisionByZero);
                                    Push(IntegralValues.Binary(TokenType.Mod, left, right));
                                }
                                else if (left.IsNumber && right.IsNumber)
                                {
                                    double rightNum = right.AsNumber;
                                    if (rightNum == 0) ThrowRuntimeError(chunk, frame.IP - 1, "Division by zero.", ErrorCategory.DivisionByZero);
                                    Push(Value.Dbl(left.AsNumber % rightNum));
                                }
                                else if (TryBinaryOperator("Operator_Modulo", left, right, chunk, frame.IP - 1))
                                {
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                else
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for 'Mod'.", ErrorCategory.TypeMismatch);
                                break;
                            }
                            // Always produces a Double. An exponent of exactly 0.5 is computed
                            // with Math.Sqrt instead of Math.Pow, so 2 ^ 0.5 gives 1.414... from
                            // Sqrt.
                            case OpCode.Power:
                            {
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsDouble && a.IsDouble)
                                {
                                    double exp = a.AsDouble;
                                    double bv = b.AsDouble;
                                    b = Value.Dbl(exp == 0.5 ? Math.Sqrt(bv) : Math.Pow(bv, exp));
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    double exp = a.AsNumber;
                                    double bv = b.AsNumber;
                                    double result = exp == 0.5 ? Math.Sqrt(bv) : Math.Pow(bv, exp);
                                    b = Value.Dbl(result);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    // Slow path: non-number operands throw a type mismatch; unlike
                                    // the other arithmetic opcodes, there is no operator-method
                                    // lookup for '^'.
                                    var exp = Pop();
                                    var bv = Pop();
                                    if (!bv.IsNumber || !exp.IsNumber)
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '^'.", ErrorCategory.TypeMismatch);
                                    Push(Value.Dbl(Math.Pow(bv.AsNumber, exp.AsNumber)));
                                }
                                break;
                            }
                            // Integer32 values stay Integer32 and Int values stay Int, Doubles
                            // stay Double; any value that is none of these is offered to
                            // Operator_Negate and otherwise rejected.
                            case OpCode.Negate:
                            {
                                var val = Pop();
                                if (val.IsInt32)
                                    Push(Value.Int32(-val.AsInt32));
                                else if (val.IsInt)
                                    Push(Value.Int(-val.AsInt));
                                else if (val.IsDouble)
                                    Push(Value.Dbl(-val.AsDouble));
                                else if (TryUnaryOperator("Operator_Negate", val, chunk, frame.IP - 1))
                                {
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                else
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Operand must be a number for unary '-'.", ErrorCategory.TypeMismatch);
                                break;
                            }

                            // --- Equality/Comparison: fast paths inlined ---
                            case OpCode.Equal:
                            {
                                // Two integrals compare by value regardless of width. If either
                                // side is Nothing, the result is true only when both are, and both
                                // operands are released. Everything else tries a user
                                // Operator_Equal and otherwise uses Value.Equals, so 1 = 1.0 is
                                // decided by Equals because 1.0 is not integral.
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = Value.Bool(b.AsIntegral == a.AsIntegral);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNothing || a.IsNothing)
                                {
                                    bool eq = b.IsNothing == a.IsNothing;
                                    ReleaseValue(b); ReleaseValue(a);
                                    b = Value.Bool(eq);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (TryBinaryOperator("Operator_Equal", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        Push(Value.Bool(left.Equals(right)));
                                }
                                break;
                            }
                            case OpCode.NotEqual:
                            {
                                // No Nothing fast path here; non-integral pairs try
                                // Operator_NotEqual and otherwise push the negation of
                                // Value.Equals.
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = Value.Bool(b.AsIntegral != a.AsIntegral);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (TryBinaryOperator("Operator_NotEqual", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        Push(Value.Bool(!left.Equals(right)));
                                }
                                break;
                            }
                            case OpCode.Less:
                            {
                                // Integrals, Doubles and mixed numbers compare in place. The slow
                                // path also orders two DateTime values, then tries
                                // Operator_LessThan, and anything left is a type mismatch.
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = Value.Bool(b.AsIntegral < a.AsIntegral);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsDouble && a.IsDouble)
                                {
                                    b = Value.Bool(b.AsDouble < a.AsDouble);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    b = Value.Bool(b.AsNumber < a.AsNumber);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (left.IsDateTime && right.IsDateTime)
                                        Push(Value.Bool(left.AsDateTime < right.AsDateTime));
                                    else if (left.IsNumber && right.IsNumber)
                                        Push(Value.Bool(left.AsNumber < right.AsNumber));
                                    else if (TryBinaryOperator("Operator_LessThan", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '<'.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            case OpCode.Greater:
                            {
                                // Same as Less with '>', ordering DateTime values and falling back
                                // to Operator_GreaterThan.
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = Value.Bool(b.AsIntegral > a.AsIntegral);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsDouble && a.IsDouble)
                                {
                                    b = Value.Bool(b.AsDouble > a.AsDouble);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    b = Value.Bool(b.AsNumber > a.AsNumber);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (left.IsDateTime && right.IsDateTime)
                                        Push(Value.Bool(left.AsDateTime > right.AsDateTime));
                                    else if (left.IsNumber && right.IsNumber)
                                        Push(Value.Bool(left.AsNumber > right.AsNumber));
                                    else if (TryBinaryOperator("Operator_GreaterThan", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '>'.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            case OpCode.LessEqual:
                            {
                                // Same as Less with '<=', falling back to
                                // Operator_LessThanOrEqual.
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = Value.Bool(b.AsIntegral <= a.AsIntegral);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsDouble && a.IsDouble)
                                {
                                    b = Value.Bool(b.AsDouble <= a.AsDouble);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    b = Value.Bool(b.AsNumber <= a.AsNumber);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (left.IsDateTime && right.IsDateTime)
                                        Push(Value.Bool(left.AsDateTime <= right.AsDateTime));
                                    else if (left.IsNumber && right.IsNumber)
                                        Push(Value.Bool(left.AsNumber <= right.AsNumber));
                                    else if (TryBinaryOperator("Operator_LessThanOrEqual", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '<='.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            case OpCode.GreaterEqual:
                            {
                                // Same as Less with '>=', falling back to
                                // Operator_GreaterThanOrEqual.
                                ref Value a = ref _stack[_sp - 1];
                                ref Value b = ref _stack[_sp - 2];
                                if (b.IsIntegral && a.IsIntegral)
                                {
                                    b = Value.Bool(b.AsIntegral >= a.AsIntegral);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsDouble && a.IsDouble)
                                {
                                    b = Value.Bool(b.AsDouble >= a.AsDouble);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (b.IsNumber && a.IsNumber)
                                {
                                    b = Value.Bool(b.AsNumber >= a.AsNumber);
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    var right = Pop();
                                    var left = Pop();
                                    if (left.IsDateTime && right.IsDateTime)
                                        Push(Value.Bool(left.AsDateTime >= right.AsDateTime));
                                    else if (left.IsNumber && right.IsNumber)
                                        Push(Value.Bool(left.AsNumber >= right.AsNumber));
                                    else if (TryBinaryOperator("Operator_GreaterThanOrEqual", left, right, chunk, frame.IP - 1))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Operands must be numbers for '>='.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            // A Boolean is flipped in place; any other value is popped and
                            // replaced by a Bool telling whether it is falsy.
                            case OpCode.Not:
                            {
                                ref Value val = ref _stack[_sp - 1];
                                if (val.Type == TelsarenType.Boolean)
                                    val = val.AsBool ? Value.False : Value.True;
                                else
                                {
                                    var v = Pop();
                                    Push(Value.Bool(v.IsFalsy));
                                }
                                break;
                            }

                            // --- Control flow: peek-based (no Pop+Push) ---
                            case OpCode.JumpIfFalse:
                            {
                                // Jump offsets count from the byte after the two operand bytes.
                                // The condition stays on the stack when the jump is taken and is
                                // popped only when execution falls through, so code at the target
                                // still finds it there.
                                ushort offset = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                if (Peek().IsFalsy)
                                    frame.IP += offset;
                                else
                                    Pop();
                                break;
                            }
                            case OpCode.JumpIfTrue:
                            {
                                ushort offset = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                if (Peek().IsTruthy)
                                    frame.IP += offset;
                                else
                                    Pop();
                                break;
                            }
                            // Forward jump: with IP at the first operand byte, adding 2 + offset
                            // lands offset bytes after the end of this instruction, so offset 0
                            // simply continues with the next instruction.
                            case OpCode.Jump:
                            {
                                ushort offset = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2 + offset;
                                break;
                            }
                            // Unlike JumpIfFalse, And always consumes the condition, releasing it
                            // if it is a heap value and clearing its slot, then jumps by offset
                            // when it is falsy.
                            case OpCode.And:
                            {
                                ushort offset = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var condition = _stack[--_sp];
                                if (!condition.IsValueType)
                                    ReleaseValue(condition);
                                _stack[_sp] = default;
                                if (condition.IsFalsy)
                                    frame.IP += offset;
                                break;
                            }
                            // Mirror of And: the condition is always consumed, and the jump is
                            // taken when it is truthy.
                            case OpCode.Or:
                            {
                                ushort offset = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var condition = _stack[--_sp];
                                if (!condition.IsValueType)
                                    ReleaseValue(condition);
                                _stack[_sp] = default;
                                if (condition.IsTruthy)
                                    frame.IP += offset;
                                break;
                            }
                            // Backward jump: the offset is subtracted from the position after the
                            // operands, so a Loop at 20 with offset 13 resumes at 20 + 3 - 13 =
                            // 10.
                            case OpCode.Loop:
                            {
                                ushort offset = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP -= offset;
                                break;
                            }
                            // Loop test for counting up over Int locals: the counter is in slotA
                            // and the limit in slotB, and the loop exits by jumping forward offset
                            // bytes once counter > limit, so a 1 to 3 loop runs for 1, 2 and 3.
                            // The three operands take 6 bytes.
                            case OpCode.ForIntCheckUp:
                            {
                                ushort slotA = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                ushort slotB = (ushort)((code[frame.IP + 2] << 8) | code[frame.IP + 3]);
                                ushort offset = (ushort)((code[frame.IP + 4] << 8) | code[frame.IP + 5]);
                                frame.IP += 6;
                                long va = _stack[frame.BP + slotA].AsInt;
                                long vb = _stack[frame.BP + slotB].AsInt;
                                if (va > vb)
                                    frame.IP += offset;
                                break;
                            }
                            // Adds 1 to the counter local in place and jumps back popBack bytes,
                            // measured from the end of this 5-byte instruction.
                            case OpCode.ForIntIncrementUp:
                            {
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                ushort popBack = (ushort)((code[frame.IP + 2] << 8) | code[frame.IP + 3]);
                                frame.IP += 4;
                                _stack[frame.BP + slot] = Value.Int(_stack[frame.BP + slot].AsInt + 1);
                                frame.IP -= popBack;
                                break;
                            }
                            // Exits once counter < limit, so a 3 down to 1 loop runs for 3, 2 and
                            // 1.
                            case OpCode.ForIntCheckDown:
                            {
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                ushort limitSlot = (ushort)((code[frame.IP + 2] << 8) | code[frame.IP + 3]);
                                ushort offset = (ushort)((code[frame.IP + 4] << 8) | code[frame.IP + 5]);
                                frame.IP += 6;
                                if (_stack[frame.BP + slot].AsInt < _stack[frame.BP + limitSlot].AsInt)
                                    frame.IP += offset;
                                break;
                            }
                            case OpCode.ForIntDecrementDown:
                            {
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                ushort popBack = (ushort)((code[frame.IP + 2] << 8) | code[frame.IP + 3]);
                                frame.IP += 4;
                                _stack[frame.BP + slot] = Value.Int(_stack[frame.BP + slot].AsInt - 1);
                                frame.IP -= popBack;
                                break;
                            }
                            // Same test as the Int loops over the current value, which is read as
                            // a long. When the loop continues, the value is stored into the target
                            // slot at the target's existing width: UInt32 if the target already
                            // holds a UInt32, otherwise Int32. The four operands take 8 bytes.
                            case OpCode.ForFixedCheckUp:
                            case OpCode.ForFixedCheckDown:
                            {
                                int targetSlot = frame.BP + (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                ushort currentSlot = (ushort)((code[frame.IP + 2] << 8) | code[frame.IP + 3]);
                                ushort limitSlot = (ushort)((code[frame.IP + 4] << 8) | code[frame.IP + 5]);
                                ushort exitOffset = (ushort)((code[frame.IP + 6] << 8) | code[frame.IP + 7]);
                                frame.IP += 8;
                                long currentValue = _stack[frame.BP + currentSlot].AsInt;
                                long limitValue = _stack[frame.BP + limitSlot].AsInt;
                                if (op == OpCode.ForFixedCheckUp ? currentValue > limitValue : currentValue < limitValue)
                                {
                                    frame.IP += exitOffset;
                                }
                                else
                                {
                                    _stack[targetSlot] = _stack[targetSlot].IsUInt32
                                        ? Value.UInt32((uint)currentValue)
                                        : Value.Int32((int)currentValue);
                                }
                                break;
                            }
                            // Reads the counter from sourceSlot as integral, adds +1 for Up or -1
                            // for Down, stores it as Int into targetSlot and jumps back backOffset
                            // bytes from the end of the instruction.
                            case OpCode.ForFixedAdvanceUp:
                            case OpCode.ForFixedAdvanceDown:
                            {
                                ushort sourceSlot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                ushort targetSlot = (ushort)((code[frame.IP + 2] << 8) | code[frame.IP + 3]);
                                ushort backOffset = (ushort)((code[frame.IP + 4] << 8) | code[frame.IP + 5]);
                                frame.IP += 6;
                                _stack[frame.BP + targetSlot] = Value.Int(
                                    _stack[frame.BP + sourceSlot].AsIntegral + (op == OpCode.ForFixedAdvanceUp ? 1 : -1));
                                frame.IP -= backOffset;
                                break;
                            }

                            // --- Calls ---
                            case OpCode.Call:
                            {
                                // The stack holds [callee arg0 .. argN-1], so the callee sits
                                // argCount below the top. A closure whose arity equals argCount,
                                // with no param array, not async, and with room under MaxCallDepth
                                // gets its frame pushed here with BP at the callee slot; slot 0 of
                                // the new frame is therefore the callee and the arguments start at
                                // slot 1. Every other case goes through CallValue.
                                byte argCount = code[frame.IP++];
                                var callee = _stack[_sp - 1 - argCount];
                                if (callee.IsClosure)
                                {
                                    var closure = callee.AsClosure;
                                    var function = closure.Function;
                                    if (argCount == function.Arity && !function.HasParamArray && !function.IsAsync && _fp < MaxCallDepth)
                                    {
                                        _frames[_fp++] = new CallFrame(closure, _sp - function.Arity - 1, argCount, null, false, default);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                }
                                // CallValue receives frame.IP - 2, the Call opcode, as its error
                                // location, and may push a frame, so the locals are reloaded after
                                // it.
                                CallValue(callee, argCount, chunk, frame.IP - 2, null);
                                frame = ref CurrentFrame;
                                chunk = frame.Chunk;
                                code = frame.Code;
                                constants = frame.Constants;
                                break;
                            }
                            case OpCode.CallGeneric:
                            {
                                byte argCount = code[frame.IP++];
                                byte typeArgumentCount = code[frame.IP++];
                                // Type arguments are read before the callee offset is computed, so
                                // the callee is located on the stack as it stands afterwards; they
                                // are then carried in the new frame as its GenericTypeArguments.
                                var genericTypeArguments = ReadGenericTypeArgumentsFromStack(typeArgumentCount, chunk, frame.IP - 3);
                                var callee = _stack[_sp - 1 - argCount];
                                if (callee.IsClosure)
                                {
                                    var closure = callee.AsClosure;
                                    var function = closure.Function;
                                    if (argCount == function.Arity && !function.HasParamArray && !function.IsAsync && _fp < MaxCallDepth)
                                    {
                                        _frames[_fp++] = new CallFrame(closure, _sp - function.Arity - 1, argCount, genericTypeArguments, false, default);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                }
                                CallValue(callee, argCount, chunk, frame.IP - 3, genericTypeArguments);
                                frame = ref CurrentFrame;
                                chunk = frame.Chunk;
                                code = frame.Code;
                                constants = frame.Constants;
                                break;
                            }
                            case OpCode.CallExact:
                            {
                                // Unlike Call, no arity or param-array check is made: any
                                // non-async closure within the depth limit gets a frame with BP
                                // derived from argCount; everything else goes through
                                // CallValueExact.
                                byte argCount = code[frame.IP++];
                                var callee = _stack[_sp - 1 - argCount];
                                if (callee.IsClosure)
                                {
                                    var closure = callee.AsClosure;
                                    if (!closure.Function.IsAsync && _fp < MaxCallDepth)
                                    {
                                        _frames[_fp++] = new CallFrame(closure, _sp - argCount - 1, argCount, null, false, default);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                }
                                CallValueExact(callee, argCount, chunk, frame.IP - 2);
                                frame = ref CurrentFrame;
                                chunk = frame.Chunk;
                                code = frame.Code;
                                constants = frame.Constants;
                                break;
                            }
                            case OpCode.NewExact:
                            {
                                // Instantiates a class through one constructor chosen by its
                                // mangled name constant rather than by overload resolution; the
                                // error message shows the name unmangled. The operands are a u16
                                // name and an argument count, so errors point at frame.IP - 4, the
                                // opcode.
                                ushort ctorIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                byte argCount = code[frame.IP++];
                                var classValue = _stack[_sp - 1 - argCount];
                                if (!classValue.IsClass)
                                    ThrowRuntimeError(chunk, frame.IP - 4, "Can only instantiate classes.");
                                var cls = PrepareClassForConstruction(classValue, argCount, chunk, frame.IP - 4);
                                var ctorName = (string)constants[ctorIdx];
                                if (!FindAndCallExactConstructor(cls, ctorName, argCount, chunk, frame.IP - 4))
                                    ThrowRuntimeError(chunk, frame.IP - 4, $"Undefined constructor '{TelsarenClass.UnmangleMethodName(ctorName)}' on class '{cls.Name}'.");
                                frame = ref CurrentFrame;
                                chunk = frame.Chunk;
                                code = frame.Code;
                                constants = frame.Constants;
                                break;
                            }
                            case OpCode.Return:
                            {
                                // The result is popped with a raw read and its slot cleared. A
                                // frame with a return override releases the popped value and
                                // returns its stored override instead.
                                var result = _stack[--_sp];
                                _stack[_sp] = default;
                                int bp = frame.BP;
                                if (frame.HasReturnOverride)
                                {
                                    ReleaseValue(result);
                                    result = frame.ReturnOverrideValue;
                                }

                                // Fast path for a value-type result when no upvalues are open and
                                // the caller frame still belongs to this Run: pop the frame, drop
                                // handlers registered by it, release its stack from BP, the callee
                                // slot, upward, then store the result where the callee was.
                                if (result.IsValueType && _openUpvalues == null && _fp - 1 > exitAtFp)
                                {
                                    _fp--;
                                    DiscardExceptionHandlersAboveFramePointer(_fp);
                                    ReleaseStackRange(bp);
                                    _stack[_sp++] = result;
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                else if (!result.IsValueType && _openUpvalues == null && _fp - 1 > exitAtFp && ReturnHeapObjectFast(result, bp))
                                {
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                else
                                {
                                    // General path: open upvalues that refer to this frame's slots
                                    // are closed first, so closures keep those locals after the
                                    // stack range is released.
                                    if (_openUpvalues != null)
                                        CloseUpvalues(bp);
                                    _fp--;
                                    DiscardExceptionHandlersAboveFramePointer(_fp);
                                    // Reaching exitAtFp ends this Run with the result left on the
                                    // stack for the caller. Only the outermost run, with exitAtFp
                                    // 0, clears IsRunning, because an enclosing Run is still
                                    // executing.
                                    if (_fp <= exitAtFp)
                                    {
                                        ReleaseStackRange(bp);
                                        if (exitAtFp == 0)
                                            IsRunning = false;
                                        Push(result);
                                        ReleaseValue(result);
                                        return InterpretResult.Ok;
                                    }
                                    // A return into a caller inside this Run replaces the callee
                                    // and its arguments with the result and continues in the
                                    // caller's frame.
                                    ReleaseStackRange(bp);
                                    Push(result);
                                    ReleaseValue(result);
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                break;
                            }
                            case OpCode.Closure:
                            {
                                ushort functionIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                // The function constant is marked permanent, so GetLocal's inline
                                // counting and similar paths skip it; each execution then builds a
                                // fresh closure around it.
                                var function = (TelsarenFunction)constants[functionIdx];
                                if (!function.IsPermanent)
                                    _arc.MarkPermanent(function);
                                var closure = new TelsarenClosure(function);
                                // The closure records the generic type bindings visible in the
                                // enclosing frame and retains each of its type edges.
                                closure.SetLexicalGenericTypes(CaptureLexicalGenericTypes(frame, function));
                                foreach (var edge in closure.GenericTypeEdges)
                                    RetainValue(edge);
                                // If tracking fails, the edge references just taken are released
                                // and the closure's owned edges cleared before rethrowing, so
                                // nothing remains retained on behalf of a closure that is never
                                // pushed.
                                try
                                {
                                    _arc.Track(closure);
                                }
                                catch
                                {
                                    foreach (var edge in closure.GenericTypeEdges)
                                        ReleaseValue(edge);
                                    ((IArcOwnedEdges)closure).ClearOwnedEdges();
                                    throw;
                                }
                                // Each upvalue is described by 3 bytes after the function index: a
                                // flag (1 captures a local of this frame at BP + index, anything
                                // else reuses the enclosing closure's upvalue at index) and a u16
                                // index. A function with 2 upvalues is followed by 6 such bytes.
                                for (int i = 0; i < function.UpvalueCount; i++)
                                {
                                    bool isLocal = code[frame.IP++] == 1;
                                    ushort index = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                    frame.IP += 2;
                                    if (isLocal)
                                        closure.Upvalues[i] = CaptureUpvalue(frame.BP + index);
                                    else
                                        closure.Upvalues[i] = frame.Closure.Upvalues[index];
                                }
                                Push(Value.Closure(closure));
                                break;
                            }

                            // --- Collections ---
                            case OpCode.Array:
                            {
                                // Builds an array from the top count values, deepest first: [1 2
                                // 3] with count 3 gives the array 1, 2, 3. Slots are cleared
                                // without a release because their references move into the array.
                                ushort count = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var array = new TelsarenArray(count);
                                _arc.Track(array);
                                for (int i = count; i > 0; i--)
                                {
                                    array.Add(_stack[_sp - i]);
                                    _stack[_sp - i] = default;
                                }
                                _sp -= count;
                                Push(Value.Array(array));
                                break;
                            }
                            case OpCode.ArrayFill:
                            {
                                // Stack [count fill]. The count is validated first. The array
                                // holds count references to the same fill value, so each element
                                // is retained; afterwards both inputs are released and the array
                                // pushed, so count 0 gives an empty array.
                                var countValue = _stack[_sp - 2];
                                var fillValue = _stack[_sp - 1];
                                int count = ValidateArrayConstructorCount(countValue, chunk, frame.IP - 1);
                                var array = new TelsarenArray(count);
                                _arc.Track(array);
                                for (int i = 0; i < count; i++)
                                {
                                    array.Add(fillValue);
                                    RetainValue(fillValue);
                                }
                                ReleaseStackRange(_sp - 2);
                                Push(Value.Array(array));
                                break;
                            }
                            case OpCode.ArrayDefault:
                            {
                                // Stack [count elementType]. The element type must be a class;
                                // each element is a fresh value from
                                // CreateDefaultValueForRuntimeType, retained once as the array
                                // takes it.
                                var countValue = _stack[_sp - 2];
                                var elementType = _stack[_sp - 1];
                                int count = ValidateArrayConstructorCount(countValue, chunk, frame.IP - 1);
                                if (!elementType.IsClass)
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Array constructor could not resolve its generic element type.", ErrorCategory.TypeMismatch);
                                var array = new TelsarenArray(count);
                                _arc.Track(array);
                                for (int i = 0; i < count; i++)
                                {
                                    var element = CreateDefaultValueForRuntimeType(elementType.AsClass);
                                    array.Add(element);
                                    RetainValue(element);
                                }
                                ReleaseStackRange(_sp - 2);
                                Push(Value.Array(array));
                                break;
                            }
                            case OpCode.Dictionary:
                            {
                                // The stack holds count key/value pairs, key below value, deepest
                                // pair first. A repeated key overwrites: the earlier value is
                                // released and the later one wins, so pairs (1, a) then (1, b) map
                                // 1 to b. If an insertion throws, the partly built dictionary is
                                // queued for destruction before the exception continues.
                                ushort count = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var dict = new TelsarenDictionary(count, HashableValueComparer.ForDictionary(false));
                                _arc.Track(dict);
                                try
                                {
                                    for (int i = count; i > 0; i--)
                                    {
                                        var key = _stack[_sp - 2 * i];
                                        var value = _stack[_sp - 2 * i + 1];
                                        ref Value slot = ref dict.GetValueRefOrAddDefault(key, out bool exists);
                                        if (exists)
                                            ReleaseValue(slot);
                                        slot = value;
                                        _stack[_sp - 2 * i] = default;
                                        _stack[_sp - 2 * i + 1] = default;
                                    }
                                }
                                catch
                                {
                                    _arc.EnqueueForDestruction(dict);
                                    throw;
                                }
                                _sp -= 2 * count;
                                Push(Value.Dict(dict));
                                break;
                            }
                            case OpCode.Count:
                            {
                                // Arrays and dictionaries report their element counts and strings
                                // their Length in UTF-16 code units; any other value, Nothing
                                // included, is an error.
                                var collection = Pop();
                                if (collection.IsArray)
                                    Push(Value.Int(collection.AsArray.Count));
                                else if (collection.IsDictionary)
                                    Push(Value.Int(collection.AsDictionary.Count));
                                else if (collection.IsString)
                                    Push(Value.Int(collection.AsString.Length));
                                else
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Only arrays, dictionaries, and strings have a count.", ErrorCategory.IndexOutOfRange);
                                break;
                            }
                            case OpCode.IndexGetN:
                            {
                                // Generic index read on [collection index]. Arrays need an Int
                                // index and dictionaries accept any key; the found item is
                                // retained, both operands released, and the item takes the
                                // collection's slot. Objects may supply a native index getter or a
                                // one-argument user getter; Nothing and other values throw.
                                var index = _stack[_sp - 1];
                                var collection = _stack[_sp - 2];

                                if (collection.IsArray)
                                {
                                    if (!index.IsInt)
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Array index must be an Integer.", ErrorCategory.TypeMismatch);
                                    var arr = collection.AsArray;
                                    // The bounds check takes the Int index itself, so values beyond
                                    // int range fail it rather than wrap.
                                    int i = (int)index.AsInt;
                                    if (!arr.TryGetValue(index.AsInt, out Value item))
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 1, $"Array index {index.AsInt} out of bounds (0..{arr.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                    }
                                    if (!item.IsValueType) RetainValue(item);

                                    ReleaseValue(collection);
                                    ReleaseValue(index);
                                    _stack[_sp - 2] = item;
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else if (collection.IsDictionary)
                                {
                                    var dict = collection.AsDictionary;
                                    if (!dict.TryGetValue(index, out Value item))
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 1, $"Key '{index}' not found in dictionary.", ErrorCategory.KeyNotFound);
                                    }
                                    if (!item.IsValueType) RetainValue(item);

                                    ReleaseValue(collection);
                                    ReleaseValue(index);
                                    _stack[_sp - 2] = item;
                                    _stack[_sp - 1] = default;
                                    _sp--;
                                }
                                else
                                {
                                    // A read-only debugger evaluation refuses object indexing
                                    // before either lookup, because both a native getter and a
                                    // user getter may execute code.
                                    if (collection.IsObject && _debuggerReadOnlyEvaluation)
                                    {
                                        throw new DebuggerUnsafeExpressionException(
                                            "Indexing this object may execute user code.");
                                    }

                                    if (collection.IsObject && TryGetNativeIndexGetter(collection.AsObject.Class, out NativeFn? indexer))
                                    {
                                        // The native getter receives the collection and the index
                                        // as a 2-element span over the VM stack itself, collection
                                        // first.
                                        var indexArgs = new ReadOnlySpan<Value>(_stack, _sp - 2, 2);
                                        var indexed = CallNativeFunction(indexer!, indexArgs, chunk, frame.IP - 1);
                                        if (!indexed.IsValueType)
                                            RetainValue(indexed);
                                        ReleaseValue(collection);
                                        ReleaseValue(index);
                                        _stack[_sp - 2] = indexed;
                                        _stack[_sp - 1] = default;
                                        _sp--;
                                    }
                                    else if (collection.IsObject && TryGetUserIndexMethod(collection.AsObject.Class, 1, false, out var getter))
                                    {
                                        // The user getter is called with the index as its single
                                        // argument and the collection beneath it in the callee
                                        // slot.
                                        CallClosure(getter!, 1, chunk, frame.IP - 1);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else if (collection.IsNothing)
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Cannot index Nothing.", ErrorCategory.NothingReference);
                                    }
                                    else
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Only arrays, dictionaries, and indexable objects support indexing.", ErrorCategory.TypeMismatch);
                                    }
                                }
                                break;
                            }
                            case OpCode.IndexGetArray:
                            {
                                // Array-only form of IndexGetN with the same checks and counting,
                                // and no dispatch on the collection kind.
                                var index = _stack[_sp - 1];
                                var collection = _stack[_sp - 2];
                                if (!collection.IsArray)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Only arrays support indexing.", ErrorCategory.TypeMismatch);
                                }
                                if (!index.IsInt)
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Array index must be an Integer.", ErrorCategory.TypeMismatch);
                                var arr = collection.AsArray;
                                int i = (int)index.AsInt;
                                if (!arr.TryGetValue(index.AsInt, out Value item))
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, $"Array index {index.AsInt} out of bounds (0..{arr.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                }
                                if (!item.IsValueType) RetainValue(item);

                                ReleaseValue(collection);
                                ReleaseValue(index);
                                _stack[_sp - 2] = item;
                                _stack[_sp - 1] = default;
                                _sp--;
                                break;
                            }
                            case OpCode.IndexGetDictionary:
                            {
                                // Dictionary-only form of IndexGetN: a missing key throws
                                // KeyNotFound rather than yielding a default.
                                var index = _stack[_sp - 1];
                                var collection = _stack[_sp - 2];
                                if (!collection.IsDictionary)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Only dictionaries support indexing.", ErrorCategory.TypeMismatch);
                                }
                                var dict = collection.AsDictionary;
                                if (!dict.TryGetValue(index, out Value item))
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, $"Key '{index}' not found in dictionary.", ErrorCategory.KeyNotFound);
                                }
                                if (!item.IsValueType) RetainValue(item);

                                ReleaseValue(collection);
                                ReleaseValue(index);
                                _stack[_sp - 2] = item;
                                _stack[_sp - 1] = default;
                                _sp--;
                                break;
                            }
                            case OpCode.IndexSetN:
                            {
                                // Stack [collection index value]; afterwards only the value
                                // remains, as the expression result. Arrays must already contain
                                // the index, so an assignment never grows them; dictionaries add
                                // the key or overwrite its value.
                                var value = _stack[_sp - 1];
                                var index = _stack[_sp - 2];
                                var collection = _stack[_sp - 3];

                                if (collection.IsArray)
                                {
                                    if (!index.IsInt)
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Array index must be an Integer.", ErrorCategory.TypeMismatch);
                                    var arr = collection.AsArray;
                                    int i = (int)index.AsInt;
                                    if (!arr.TryGetValue(index.AsInt, out Value oldValue))
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 1, $"Array index {index.AsInt} out of bounds (0..{arr.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                    }
                                    ReleaseValue(oldValue);
                                    arr[i] = value;
                                    RetainValue(value);
                                }
                                else if (collection.IsDictionary)
                                {
                                    var dict = collection.AsDictionary;
                                    ref Value slot = ref dict.GetValueRefOrAddDefault(index, out bool exists);
                                    if (exists)
                                        ReleaseValue(slot);
                                    slot = value;
                                    RetainValue(value);
                                }
                                else if (collection.IsObject && TryGetNativeIndexSetter(collection.AsObject.Class, out NativeFn? indexer))
                                {
                                    // The native setter sees collection, index and value as a
                                    // 3-element span; its return value is released and discarded.
                                    var indexArgs = new ReadOnlySpan<Value>(_stack, _sp - 3, 3);
                                    var result = CallNativeFunction(indexer!, indexArgs, chunk, frame.IP - 1);
                                    ReleaseValue(result);
                                }
                                else if (collection.IsObject && TryGetUserIndexMethod(collection.AsObject.Class, 2, true, out var setter))
                                {
                                    // The user setter takes index and value as 2 arguments; a
                                    // retained copy of the value is passed along to CallClosure,
                                    // and the case breaks before the common tail because the
                                    // called frame now owns the stack above the collection.
                                    var argument = value;
                                    RetainValue(argument);
                                    CallClosure(setter!, 2, chunk, frame.IP - 1, false, null, true, argument);
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                    break;
                                }
                                else if (collection.IsNothing)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Cannot assign an index on Nothing.", ErrorCategory.NothingReference);
                                }
                                else
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Only arrays, dictionaries, and indexable objects support index assignment.", ErrorCategory.TypeMismatch);
                                }

                                // Common tail: release the collection and index, then move the
                                // value down into the collection's slot. The value's stack
                                // reference is moved rather than copied, so it needs no extra
                                // retain.
                                ReleaseValue(collection);
                                ReleaseValue(index);
                                _stack[_sp - 3] = value;
                                _stack[_sp - 2] = default!;
                                _stack[_sp - 1] = default!;
                                _sp -= 2;
                                break;
                            }
                            case OpCode.IndexGet:
                            {
                                // Multi-index read on [collection i0 .. iN-1]. Only a user getter
                                // taking exactly operandCount indices is supported, and zero
                                // indices is rejected.
                                byte operandCount = code[frame.IP++];
                                if (operandCount == 0)
                                    ThrowRuntimeError(chunk, frame.IP - 2,
                                        "Index expression requires at least one index.",
                                        ErrorCategory.InvalidArgument);

                                // Stack is [collection][index0]...[indexN-1].
                                var collection = _stack[_sp - operandCount - 1];
                                if (collection.IsObject &&
                                    TryGetUserIndexMethod(collection.AsObject.Class, operandCount,
                                        false, out var getter))
                                {
                                    CallClosure(getter!, operandCount, chunk, frame.IP - 2);
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                else
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 2,
                                        "Only user-defined indexable objects support multiple index arguments.",
                                        ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            case OpCode.IndexSet:
                            {
                                // Multi-index write on [collection i0 .. iN-1 value]. The setter
                                // is looked up with operandCount + 1 arguments, so a[1, 2] = v
                                // needs a 3-argument setter, and a retained copy of the value is
                                // passed to CallClosure as for IndexSetN.
                                byte operandCount = code[frame.IP++];
                                if (operandCount == 0)
                                    ThrowRuntimeError(chunk, frame.IP - 2,
                                        "Index assignment requires at least one index.",
                                        ErrorCategory.InvalidArgument);

                                int argumentCount = operandCount + 1;
                                var value = _stack[_sp - 1];
                                var collection = _stack[_sp - argumentCount - 1];
                                if (collection.IsObject &&
                                    TryGetUserIndexMethod(collection.AsObject.Class, argumentCount,
                                        true, out var setter))
                                {
                                    RetainValue(value);
                                    CallClosure(setter!, argumentCount, chunk, frame.IP - 2,
                                        false, null, true, value);
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                else
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 2,
                                        "Only user-defined indexable objects support multiple index assignment.",
                                        ErrorCategory.TypeMismatch);
                                }
                                break;
                            }
                            case OpCode.IndexSetArray:
                            {
                                // Array-only form of IndexSetN: the index must already exist, and
                                // the value ends up as the result in the collection's slot.
                                var value = _stack[_sp - 1];
                                var index = _stack[_sp - 2];
                                var collection = _stack[_sp - 3];
                                if (!collection.IsArray)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Only arrays support index assignment.", ErrorCategory.TypeMismatch);
                                }
                                if (!index.IsInt)
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Array index must be an Integer.", ErrorCategory.TypeMismatch);
                                var arr = collection.AsArray;
                                int i = (int)index.AsInt;
                                if (!arr.TryGetValue(index.AsInt, out Value oldValue))
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, $"Array index {index.AsInt} out of bounds (0..{arr.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                }
                                ReleaseValue(oldValue);
                                arr[i] = value;
                                RetainValue(value);

                                ReleaseValue(collection);
                                ReleaseValue(index);
                                _stack[_sp - 3] = value;
                                _stack[_sp - 2] = default!;
                                _stack[_sp - 1] = default!;
                                _sp -= 2;
                                break;
                            }
                            case OpCode.IndexSetDictionary:
                            {
                                // Dictionary-only form of IndexSetN: the key is added if absent,
                                // otherwise the old value is released before the store.
                                var value = _stack[_sp - 1];
                                var index = _stack[_sp - 2];
                                var collection = _stack[_sp - 3];
                                if (!collection.IsDictionary)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Only dictionaries support index assignment.", ErrorCategory.TypeMismatch);
                                }
                                var dict = collection.AsDictionary;
                                ref Value slot = ref dict.GetValueRefOrAddDefault(index, out bool exists);
                                if (exists)
                                    ReleaseValue(slot);
                                slot = value;
                                RetainValue(value);

                                ReleaseValue(collection);
                                ReleaseValue(index);
                                _stack[_sp - 3] = value;
                                _stack[_sp - 2] = default!;
                                _stack[_sp - 1] = default!;
                                _sp -= 2;
                                break;
                            }

                            // --- Class/Object ---
                            case OpCode.Class:
                            {
                                // Creates an empty class from a name constant and a flags byte:
                                // 0x01 abstract, 0x02 enum, 0x04 interface, 0x08 module, so flags
                                // 0x05 make an abstract interface. The class stays on the stack
                                // for the declaration opcodes that follow.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                byte classFlags = code[frame.IP++];
                                bool isAbstractClass = (classFlags & 0x01) != 0;
                                bool isEnum = (classFlags & 0x02) != 0;
                                bool isInterface = (classFlags & 0x04) != 0;
                                bool isModule = (classFlags & 0x08) != 0;
                                var className = (string)constants[nameIdx];
                                var cls = new TelsarenClass(className, null)
                                {
                                    IsAbstract = isAbstractClass,
                                    IsEnum = isEnum,
                                    IsInterface = isInterface,
                                    IsModule = isModule
                                };
                                _arc.Track(cls);
                                Push(Value.Class(cls));
                                break;
                            }
                            case OpCode.Inherit:
                            {
                                // Stack [superclass subclass]. A superclass that is the class
                                // itself, or one that would close a cycle, is refused before
                                // InheritFrom copies anything.
                                var superVal = Peek(1);
                                if (!superVal.IsClass)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Superclass must be a class.");
                                }
                                var sub = Peek(0);
                                if (!sub.IsClass)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Subclass must be a class.");
                                }
                                if (sub.AsClass.WouldCreateInheritanceCycle(superVal.AsClass))
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Class '" + sub.AsClass.Name + "' cannot inherit from itself or create an inheritance cycle.");
                                }
                                sub.AsClass.InheritFrom(superVal.AsClass);
                                Pop(); // pop subclass (leave superclass on stack for later ops)
                                break;
                            }
                            case OpCode.Method:
                            {
                                // Stack [class closure]. The closure is retained for the method
                                // table and stored under its name, replacing any earlier entry,
                                // and the name is removed from AbstractMethods, so a concrete
                                // method satisfies an abstract one of the same name.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var methodName = (string)constants[nameIdx];
                                var method = Peek(0);
                                var klass = Peek(1);
                                RetainValue(method);
                                klass.AsClass.Methods[methodName] = method.AsClosure;
                                klass.AsClass.AbstractMethods.Remove(methodName);
                                Pop(); // pop method closure, klass stays
                                break;
                            }
                            case OpCode.AbstractMethod:
                            {
                                // Only records the name as abstract; the class is left on the
                                // stack and no closure is involved.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var methodName = (string)constants[nameIdx];
                                var klass = Peek(0).AsClass;
                                klass.AbstractMethods.Add(methodName);
                                break;
                            }
                            case OpCode.SharedMethod:
                            {
                                // Like Method for shared methods; AbstractMethods is left
                                // untouched.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var methodName = (string)constants[nameIdx];
                                var method = Peek(0);
                                var klass = Peek(1);
                                RetainValue(method);
                                klass.AsClass.SharedMethods[methodName] = method.AsClosure;
                                Pop(); // pop closure, class stays
                                break;
                            }
                            case OpCode.DeclareSharedField:
                            {
                                // Stack [class value]; the value is retained, popped, and stored
                                // as the shared field's value, with the class left on the stack.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var fieldName = (string)constants[nameIdx];
                                var value = Peek(0);
                                RetainValue(value);
                                var sharedClassVal = Peek(1);
                                sharedClassVal.AsClass.SharedFields[fieldName] = Pop(); // pop value, leave class
                                break;
                            }
                            case OpCode.Implement:
                            {
                                // Pops the interface and adds each of its abstract methods that
                                // the class does not yet define to the class's AbstractMethods.
                                // Methods defined later by the Method opcode remove their entries
                                // again.
                                var iface = Pop().AsClass;
                                var cls = Peek(0).AsClass;
                                if (!iface.IsInterface)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, $"'{iface.Name}' is not an interface.");
                                }
                                foreach (var methodName in iface.AbstractMethods)
                                {
                                    if (!cls.Methods.ContainsKey(methodName))
                                        cls.AbstractMethods.Add(methodName);
                                }
                                cls.Interfaces.Add(iface);
                                break;
                            }
                            case OpCode.DeclareField:
                            {
                                // Stack [class default]; records the field with its retained
                                // default. A field also satisfies abstract property accessors:
                                // '$get_Name/' and every '$set_Name/...' entry are removed from
                                // AbstractMethods, the setters matched case-insensitively.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var fieldName = (string)constants[nameIdx];
                                var defaultValue = Peek(0);
                                RetainValue(defaultValue);
                                var classVal = Peek(1);
                                classVal.AsClass.AddDeclaredField(fieldName, Pop());
                                classVal.AsClass.AbstractMethods.Remove($"$get_{fieldName}/");
                                classVal.AsClass.AbstractMethods.RemoveWhere(name => name.StartsWith($"$set_{fieldName}/", StringComparison.OrdinalIgnoreCase));
                                break;
                            }
                            case OpCode.FieldTypeMeta:
                            {
                                // Records a declared type name per field in a case-insensitive map
                                // created on first use; the class stays on the stack.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                ushort typeIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var fieldName = (string)constants[nameIdx];
                                var typeName = (string)constants[typeIdx];
                                var classVal = Peek(0);
                                classVal.AsClass.FieldTypeNames ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                classVal.AsClass.FieldTypeNames[fieldName] = typeName;
                                break;
                            }
                            case OpCode.PropertyMeta:
                            {
                                // Flags byte: 0x01 marks the property read-only and 0x02 hides it
                                // from the debugger; every property is added to
                                // DeclaredPropertyNames. All three sets are case-insensitive and
                                // created on demand.
                                ushort propertyIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                byte propertyFlags = code[frame.IP++];
                                var propertyName = (string)constants[propertyIdx];
                                var classVal = Peek(0);
                                classVal.AsClass.DeclaredPropertyNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                classVal.AsClass.DeclaredPropertyNames.Add(propertyName);
                                if ((propertyFlags & 0x02) != 0)
                                {
                                    classVal.AsClass.DebuggerHiddenFieldNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    classVal.AsClass.DebuggerHiddenFieldNames.Add(propertyName);
                                }
                                if ((propertyFlags & 0x01) != 0)
                                {
                                    classVal.AsClass.ReadonlyPropertyNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    classVal.AsClass.ReadonlyPropertyNames.Add(propertyName);
                                }
                                break;
                            }
                            case OpCode.GetFieldSlot:
                            {
                                // Reads field number slot of the object on top and replaces the
                                // object with that value: the value is retained as it enters the
                                // stack and the object released as it leaves. Slots at or past
                                // FieldCount throw.
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var objVal = Peek(0);
                                if (!objVal.IsObject)
                                {
                                    ThrowPropertyGetRequiresInstance(chunk, frame.IP - 3, Peek(0));
                                }

                                var obj = Peek(0).AsObject;
                                if ((uint)slot >= (uint)obj.FieldCount)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 3, "Invalid field-slot access.");
                                }

                                var value = obj.GetFieldByIndex(slot);
                                RetainValue(value);
                                ReleaseValue(_stack[_sp - 1]);
                                _stack[_sp - 1] = value;
                                break;
                            }
                            case OpCode.SetFieldSlot:
                            {
                                // Stack [object value]. The value is retained for the field, the
                                // old field value released, and the value replaces the object as
                                // the expression result.
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var objVal = Peek(1);
                                if (!objVal.IsObject)
                                {
                                    ThrowPropertySetRequiresInstance(chunk, frame.IP - 3, Peek(1));
                                }

                                var obj = Peek(1).AsObject;
                                if ((uint)slot >= (uint)obj.FieldCount)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 3, "Invalid field-slot access.");
                                }

                                var value = _stack[_sp - 1];
                                var oldValue = obj.GetFieldByIndex(slot);
                                RetainValue(value);
                                ReleaseValue(oldValue);
                                obj.SetFieldByIndex(slot, value);

                                ReleaseValue(_stack[_sp - 2]);
                                _stack[_sp - 2] = value;
                                _stack[_sp - 1] = default!;
                                _sp--;
                                break;
                            }
                            case OpCode.GetProperty:
                            {
                                // The property caches are keyed by the offset of the operand, not
                                // of the opcode; GetLocal0GetProperty keys its cache the same way.
                                int propertyIp = frame.IP;
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var name = (string)constants[nameIdx];
                                // A class receiver resolves, in order: app-singleton redirection,
                                // enum member, shared field, shared getter, a single shared method
                                // reference, a native getter up the superclass chain, a single
                                // native method reference up the chain, and otherwise an error
                                // worded by what was found.
                                if (Peek(0).IsClass)
                                {
                                    var cls = Peek(0).AsClass;
                                    // For an app singleton with an instance member of that name,
                                    // the class on the stack is swapped for the app instance and
                                    // lookup continues below as for an object receiver.
                                    if (IsAppSingletonClass(cls) && HasAppInstanceGetMember(cls, name))
                                    {
                                        ReplaceStackReceiverWithAppInstance(0, chunk, frame.IP - 3);
                                    }
                                    else
                                    {
                                        if (cls.IsEnum && cls.DeclaredFields.TryGetValue(name, out var enumMember))
                                        {
                                            Pop();
                                            Push(enumMember);
                                            break;
                                        }
                                        if (cls.SharedFields.ContainsKey(name))
                                        {
                                            Pop();
                                            Push(cls.SharedFields[name]);
                                            break;
                                        }
                                        if (cls.TryGetSharedMethod("$get_" + name + "/", out var sharedGetter))
                                        {
                                            CallClosure(sharedGetter!, 0, chunk, frame.IP - 3);
                                            frame = ref CurrentFrame;
                                            chunk = frame.Chunk;
                                            code = frame.Code;
                                            constants = frame.Constants;
                                            break;
                                        }
                                        // Shared method names are stored mangled as 'Name/...', so
                                        // a prefix match on 'Name/' finds every overload. Exactly
                                        // one match pushes the closure as a value; two or more
                                        // cannot be referenced without arguments to choose between
                                        // them.
                                        var shared = name + "/";
                                        var sharedMethodMatches = 0;
                                        TelsarenClosure? sharedMethod = null;
                                        foreach (var (methodName, method) in cls.SharedMethods)
                                        {
                                            if (methodName.StartsWith(shared, StringComparison.OrdinalIgnoreCase))
                                            {
                                                sharedMethod = method;
                                                sharedMethodMatches++;
                                            }
                                        }
                                        if (sharedMethodMatches == 1)
                                        {
                                            Pop();
                                            Push(Value.Closure(sharedMethod!));
                                            break;
                                        }
                                        if (sharedMethodMatches > 1)
                                        {
                                            ThrowRuntimeError(chunk, frame.IP - 3, "Cannot get reference to overloaded shared method '" + name + "'.");
                                        }
                                        var curClass = cls;
                                        while (curClass != null)
                                        {
                                            // Native getters are keyed '$get_Name' and searched
                                            // from the class up through its superclasses, so the
                                            // nearest wins. goto nextInstruction leaves the switch
                                            // and both nested loops in one step.
                                            if (curClass.NativeMethods != null && curClass.NativeMethods.TryGetValue("$get_" + name, out var nativeGetter))
                                            {
                                                RejectNativePropertyGetterDuringReadOnlyDebuggerEvaluation();
                                                var getterResult = CallNativeFunction(nativeGetter, ReadOnlySpan<Value>.Empty, chunk, frame.IP - 3);
                                                Pop();
                                                Push(getterResult);
                                                goto nextInstruction;
                                            }
                                            curClass = curClass.Superclass;
                                        }
                                        var nativePrefix = name + "/";
                                        var curNative = cls;
                                        while (curNative != null)
                                        {
                                            if (curNative.NativeMethods != null)
                                            {
                                                NativeFunction? nativeMethod = null;
                                                int nativeMatches = 0;
                                                foreach (var (methodName, method) in curNative.NativeMethods)
                                                {
                                                    if (methodName.StartsWith(nativePrefix, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        nativeMethod = method;
                                                        nativeMatches++;
                                                    }
                                                }
                                                if (nativeMatches == 1)
                                                {
                                                    Pop();
                                                    Push(Value.Native(nativeMethod!));
                                                    goto nextInstruction;
                                                }
                                            }
                                            curNative = curNative.Superclass;
                                        }
                                        // This search only shapes the error text: a native or
                                        // shared method under this name on the class itself turns
                                        // the error into a hint to call it with parentheses.
                                        bool namedOverloadFound = false;
                                        var overloadPrefix = name + "/";
                                        if (cls.NativeMethods != null)
                                        {
                                            foreach (var key in cls.NativeMethods.Keys)
                                            {
                                                if (key.StartsWith(overloadPrefix, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    namedOverloadFound = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (!namedOverloadFound)
                                        {
                                            foreach (var key in cls.SharedMethods.Keys)
                                            {
                                                if (key.StartsWith(overloadPrefix, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    namedOverloadFound = true;
                                                    break;
                                                }
                                            }
                                        }
                                        ThrowRuntimeError(chunk, frame.IP - 3,
                                            cls.IsEnum ? $"Enum '{cls.Name}' has no member '{name}'." :
                                            namedOverloadFound ? $"'{name}' is a method on '{cls.Name}', not a property. Use '{cls.Name}.{name}()' instead." :
                                            cls.IsModule ? $"Module '{cls.Name}' has no member '{name}'." :
                                            $"Class '{cls.Name}' has no shared member '{name}'.");
                                    }
                                }
                                // Non-object receivers: Nothing throws at once; other values look
                                // up a native getter keyed 'TypeName.Name', for example
                                // 'String.Length' on a String, called with the receiver as a
                                // one-element span.
                                if (!Peek(0).IsObject)
                                {
                                    var receiver = Peek(0);
                                    if (receiver.IsNothing)
                                        ThrowPropertyGetRequiresInstance(chunk, frame.IP - 3, receiver, name);
                                    var receiverTypeName = GetValueTypeName(receiver);
                                    if (receiverTypeName != null &&
                                        _nativePropertyGetters.TryGetValue($"{receiverTypeName}.{name}", out var nativePropertyGetter))
                                    {
                                        RejectNativePropertyGetterDuringReadOnlyDebuggerEvaluation();
                                        ReadOnlySpan<Value> propertyArgs = new(_stack, _sp - 1, 1);
                                        var propertyValue = CallNativeFunction(nativePropertyGetter!, propertyArgs, chunk, frame.IP - 3);
                                        Pop();
                                        Push(propertyValue);
                                    }
                                    else
                                    {
                                        if (receiverTypeName != null)
                                        {
                                            var suggestedMethod = FindNativeMethodName(receiverTypeName, name);
                                            if (suggestedMethod != null)
                                                ThrowRuntimeError(chunk, frame.IP - 3, $"'{receiverTypeName}' has no property '{name}'. Did you mean '{suggestedMethod}()'?");
                                        }
                                        ThrowPropertyGetRequiresInstance(chunk, frame.IP - 3, receiver, name);
                                    }
                                }
                                else
                                {
                                    var obj = Peek(0).AsObject;

                                    // Inline cache hit: the same class and a cached field kind let
                                    // the field be read by slot without a name lookup.
                                    ref var cache = ref chunk.PropertyInlineCaches[propertyIp];
                                    if (cache.ReceiverClass == obj.Class && cache.Kind == PropertyCacheKind.Field)
                                    {
                                        var fieldValue = obj.GetFieldByIndex(cache.FieldSlot);
                                        RetainValue(fieldValue);
                                        ReleaseValue(_stack[_sp - 1]);
                                        _stack[_sp - 1] = fieldValue;
                                    }
                                    else if (obj.Class.FieldSlots.TryGetValue(name, out int getSlot))
                                    {
                                        var fieldValue = obj.GetFieldByIndex(getSlot);
                                        Pop();
                                        Push(fieldValue);
                                        UpdatePropertyInlineCache(chunk, propertyIp, obj.Class, getSlot);
                                    }
                                    else if (obj.Class.TryGetMethod("$get_" + name + "/", out var getter))
                                    {
                                        CallClosure(getter!, 0, chunk, frame.IP - 3);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                    {
                                        bool nativePropertyHandled = false;
                                        var nativePropertyCls = obj.Class;
                                        while (nativePropertyCls != null)
                                        {
                                            if (_nativePropertyGetters.TryGetValue($"{nativePropertyCls.Name}.{name}", out var nativePropertyGetter))
                                            {
                                                RejectNativePropertyGetterDuringReadOnlyDebuggerEvaluation();
                                                ReadOnlySpan<Value> propertyArgs = new(_stack, _sp - 1, 1);
                                                var propertyValue = CallNativeFunction(nativePropertyGetter!, propertyArgs, chunk, frame.IP - 3);
                                                Pop();
                                                Push(propertyValue);
                                                nativePropertyHandled = true;
                                                break;
                                            }
                                            nativePropertyCls = nativePropertyCls.Superclass;
                                        }
                                        if (!nativePropertyHandled)
                                        {
                                            // Last resort: a method whose base name matches
                                            // becomes a bound method tied to the receiver; an
                                            // overloaded name cannot be bound and throws instead.
                                            if (obj.Class.TryGetMethodByBaseName(name, out var boundCandidate, out var methodAmbiguous))
                                            {
                                                var boundValue = Value.BoundMethod(CreateBoundMethod(_stack[_sp - 1], boundCandidate!));
                                                RetainValue(boundValue);
                                                ReleaseValue(_stack[_sp - 1]);
                                                _stack[_sp - 1] = boundValue;
                                            }
                                            else if (methodAmbiguous)
                                            {
                                                ThrowRuntimeError(chunk, frame.IP - 3, "Cannot get reference to overloaded method '" + name + "'.");
                                            }
                                            else
                                            {
                                                var suggestedMethod = FindNativeMethodName(obj.Class.Name, name);
                                                if (suggestedMethod != null)
                                                    ThrowRuntimeError(chunk, frame.IP - 3, $"Undefined property '{name}'. Did you mean '{suggestedMethod}()'?");
                                                ThrowRuntimeError(chunk, frame.IP - 3, MissingInstancePropertyMessage(obj, name));
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                            case OpCode.SetProperty:
                            {
                                // Stack [receiver value]; afterwards the value remains as the
                                // result. Class receivers try a shared setter, a native '$set_'
                                // setter up the chain, and then assign a shared field, creating it
                                // if absent but refusing a read-only one. Object receivers try the
                                // inline cache, a one-argument user setter, native setters for the
                                // class and then its superclasses, and finally a declared field.
                                int propertyIp = frame.IP;
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var name = (string)constants[nameIdx];
                                if (Peek(1).IsClass)
                                {
                                    var cls = Peek(1).AsClass;
                                    if (IsAppSingletonClass(cls) && HasAppInstanceSetMember(cls, name))
                                    {
                                        ReplaceStackReceiverWithAppInstance(1, chunk, frame.IP - 3);
                                    }
                                    else
                                    {
                                        if (cls.TryGetSharedMethodByArityRange("$set_" + name, 1, out var sharedSetter))
                                        {
                                            // The Pop and Push leave the stack as it was; the
                                            // setter then receives the value as its single
                                            // argument with the class in the callee slot.
                                            var setterArg = Pop();
                                            Push(setterArg);
                                            CallClosure(sharedSetter!, 1, chunk, frame.IP - 3);
                                            frame = ref CurrentFrame;
                                            chunk = frame.Chunk;
                                            code = frame.Code;
                                            constants = frame.Constants;
                                            break;
                                        }
                                        var nativeSetterCls = cls;
                                        while (nativeSetterCls != null)
                                        {
                                            if (nativeSetterCls.NativeMethods != null &&
                                                nativeSetterCls.NativeMethods.TryGetValue("$set_" + name, out var nativeSharedSetter))
                                            {
                                                // The native shared setter receives only the value;
                                                // its result replaces both class and value.
                                                ReadOnlySpan<Value> setterArgs = new(_stack, _sp - 1, 1);
                                                var setterValue = CallNativeFunction(nativeSharedSetter, setterArgs, chunk, frame.IP - 3);
                                                Pop();
                                                Pop();
                                                Push(setterValue);
                                                goto nextInstruction;
                                            }
                                            nativeSetterCls = nativeSetterCls.Superclass;
                                        }
                                        if (cls.SharedFields.ContainsKey(name) &&
                                            cls.ReadonlyPropertyNames?.Contains(name) == true)
                                        {
                                            ThrowRuntimeError(chunk, frame.IP - 3,
                                                "Cannot assign to read-only property '" + name + "'.");
                                        }
                                        var sharedVal = Peek(0);
                                        RetainValue(sharedVal);
                                        if (cls.SharedFields.TryGetValue(name, out var oldSharedValue))
                                            ReleaseValue(oldSharedValue);
                                        cls.SharedFields[name] = sharedVal;
                                        ReleaseValue(_stack[_sp - 2]);
                                        _stack[_sp - 2] = sharedVal;
                                        _stack[_sp - 1] = default!;
                                        _sp--;
                                        break;
                                    }
                                }
                                if (!Peek(1).IsObject)
                                {
                                    ThrowPropertySetRequiresInstance(chunk, frame.IP - 3, Peek(1), name);
                                }
                                else
                                {
                                    var obj = Peek(1).AsObject;

                                    ref var cache = ref chunk.PropertyInlineCaches[propertyIp];
                                    // Cache hit: the value is retained for the field and the old
                                    // field value released before the store by slot.
                                    if (cache.ReceiverClass == obj.Class && cache.Kind == PropertyCacheKind.Field)
                                    {
                                        var value = _stack[_sp - 1];
                                        var oldValue = obj.GetFieldByIndex(cache.FieldSlot);
                                        RetainValue(value);
                                        ReleaseValue(oldValue);
                                        obj.SetFieldByIndex(cache.FieldSlot, value);
                                        ReleaseValue(_stack[_sp - 2]);
                                        _stack[_sp - 2] = value;
                                        _stack[_sp - 1] = default!;
                                        _sp--;
                                    }
                                    else if (obj.Class.TryGetMethodByArityRange("$set_" + name, 1, out var setter))
                                    {
                                        var setterArg = Pop();
                                        Push(setterArg);
                                        CallClosure(setter!, 1, chunk, frame.IP - 3);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                    {
                                        var className = obj.Class.Name;
                                        if (_nativePropertySetters.TryGetValue($"{className}.{name}", out var nativeSetter))
                                        {
                                            // The native setter receives receiver and value as a
                                            // 2-element span; its result replaces both.
                                            ReadOnlySpan<Value> setterArgs = new(_stack, _sp - 2, 2);
                                            var setterValue = CallNativeFunction(nativeSetter, setterArgs, chunk, frame.IP - 3);
                                            Pop();
                                            Pop();
                                            Push(setterValue);
                                        }
                                        else
                                        {
                                            var curClass = obj.Class.Superclass;
                                            while (curClass != null)
                                            {
                                                if (_nativePropertySetters.TryGetValue($"{curClass.Name}.{name}", out var inheritedSetter))
                                                {
                                                    ReadOnlySpan<Value> setterArgs = new(_stack, _sp - 2, 2);
                                                    var setterValue = CallNativeFunction(inheritedSetter, setterArgs, chunk, frame.IP - 3);
                                                    Pop();
                                                    Pop();
                                                    Push(setterValue);
                                                    break;
                                                }
                                                curClass = curClass.Superclass;
                                            }
                                            // curClass is null only when the superclass walk found
                                            // no native setter; a hit breaks out of the loop with
                                            // curClass still set.
                                            if (curClass == null)
                                            {
                                                // Only declared fields may be assigned, and
                                                // read-only properties are refused; a declared field
                                                // without a slot is written through the name-based
                                                // SetField.
                                                if (!obj.Class.HasDeclaredField(name))
                                                {
                                                    ThrowRuntimeError(chunk, frame.IP - 3, MissingInstancePropertyMessage(obj, name));
                                                }
                                                if (obj.Class.ReadonlyPropertyNames?.Contains(name) == true)
                                                {
                                                    ThrowRuntimeError(chunk, frame.IP - 3,
                                                        "Cannot assign to read-only property '" + name + "'.");
                                                }
                                                var val = Peek(0);
                                                if (obj.Class.FieldSlots.TryGetValue(name, out int setSlot))
                                                {
                                                    var oldValue = obj.GetFieldByIndex(setSlot);
                                                    RetainValue(val);
                                                    ReleaseValue(oldValue);
                                                    obj.SetFieldByIndex(setSlot, val);
                                                    // A slot write records the class and slot in the
                                                    // cache, so the next assignment at this instruction
                                                    // on the same class takes the fast path.
                                                    UpdatePropertyInlineCache(chunk, propertyIp, obj.Class, setSlot);
                                                }
                                                else
                                                {
                                                    RetainValue(val);
                                                    if (obj.TryGetField(name, out var oldValue))
                                                        ReleaseValue(oldValue);
                                                    obj.SetField(name, val);
                                                }
                                                ReleaseValue(_stack[_sp - 2]);
                                                _stack[_sp - 2] = val;
                                                _stack[_sp - 1] = default!;
                                                _sp--;
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                            case OpCode.Invoke:
                            case OpCode.InvokeGeneric:
                            case OpCode.InvokeExact:
                            {
                                // Method call by name. The operands are a u16 name constant and an
                                // argument count, plus a type argument count for InvokeGeneric;
                                // InvokeExact sets noReturn.
                                int invokeInstructionIp = frame.IP;
                                bool isGeneric = op == OpCode.InvokeGeneric;
                                // IP is advanced past all operands up front. invokeIp points at
                                // the opcode (frame.IP - 4, or - 5 for the generic form) for error
                                // locations, while invokeInstructionIp, the first operand offset,
                                // keys the inline caches.
                                frame.IP += isGeneric ? 4 : 3;
                                byte argCount = code[invokeInstructionIp + 2];
                                TelsarenClass[]? genericTypeArguments = isGeneric
                                    ? ReadGenericTypeArgumentsFromStack(code[invokeInstructionIp + 3], chunk, frame.IP - 5)
                                    : null;
                                bool noReturn = op == OpCode.InvokeExact;
                                int invokeIp = isGeneric ? frame.IP - 5 : frame.IP - 4;
                                var receiverCandidate = Peek(argCount);
                                if (receiverCandidate.IsObject)
                                {
                                    // Monomorphic cache for object receivers: same class, not a
                                    // shared entry, and arguments matching what was cached. When
                                    // inlining is allowed (non-async for InvokeExact, otherwise
                                    // the cache's CanInline flag) and the arity is exact, the
                                    // frame is filled in here from the closure's cached chunk,
                                    // code and constants, skipping CallClosure.
                                    ref var cache = ref chunk.InlineCaches[invokeInstructionIp];
                                    if (cache.ReceiverClass == ((TelsarenInstance)receiverCandidate.UnsafeReference!).Class &&
                                        cache.Method != null &&
                                        !cache.IsSharedReceiver &&
                                        MatchesCachedArguments(in cache, argCount))
                                    {
                                        var cached = (TelsarenClosure)cache.Method;
                                        bool canInlineInvoke = noReturn ? !cached.Function.IsAsync : cache.CanInline;
                                        if (canInlineInvoke && argCount == cached.Function.Arity && _fp < MaxCallDepth)
                                        {
                                            // The frame slot is reused in place, so every field is
                                            // assigned, HasReturnOverride and ReturnOverrideValue
                                            // included; otherwise values from the slot's previous
                                            // occupant would carry over into this call.
                                            ref var callee = ref _frames[_fp++];
                                            callee.Closure = cached;
                                            callee.IP = 0;
                                            callee.BP = _sp - cache.Arity - 1;
                                            callee.ArgCount = argCount;
                                            callee.GenericTypeArguments = genericTypeArguments;
                                            callee.HasReturnOverride = false;
                                            callee.ReturnOverrideValue = default;
                                            callee.Chunk = chunk = cached.CachedChunk!;
                                            callee.Code = code = cached.CachedCode!;
                                            callee.Constants = constants = cached.CachedConstants!;
                                            frame = ref callee;
                                            break;
                                        }
                                        else { CallClosure(cached, argCount, chunk, invokeIp, noReturn, genericTypeArguments); frame = ref CurrentFrame; chunk = frame.Chunk; code = frame.Code; constants = frame.Constants; break; }
                                    }
                                }
                                // Native cache: hit when the cached function is not the Object
                                // fallback and either the object's class or, for non-objects, the
                                // value type matches. Receiver and arguments are passed as one
                                // span, receiver first, and all are released before the result is
                                // pushed.
                                ref var nativeCache = ref chunk.NativeInvokeInlineCaches[invokeInstructionIp];
                                if (nativeCache.Method is NativeFn cachedNative &&
                                    !nativeCache.IsObjectFallback &&
                                    (receiverCandidate.IsObject
                                        ? nativeCache.ReceiverClass == receiverCandidate.AsObject.Class
                                        : nativeCache.ReceiverClass == null && nativeCache.ReceiverType == (int)receiverCandidate.Type))
                                {
                                    var cachedNativeArgs = new ReadOnlySpan<Value>(_stack, _sp - argCount - 1, argCount + 1);
                                    var cachedNativeResult = CallNativeFunction(cachedNative, cachedNativeArgs, chunk, invokeIp);
                                    ReleaseStackRange(_sp - argCount - 1);
                                    Push(cachedNativeResult);
                                    break;
                                }
                                ushort nameConst = (ushort)((code[invokeInstructionIp] << 8)
                                    | code[invokeInstructionIp + 1]);
                                string invokeMethodName = (string)constants[nameConst];
                                // Names starting '$index:' encode a checked indexer operation;
                                // IndexerInvocation.TryDecode splits them and InvokeCheckedIndexer
                                // performs it. The cached frame locals are reloaded only when it
                                // returns true.
                                if (invokeMethodName.StartsWith("$index:", StringComparison.Ordinal))
                                {
                                    if (!IndexerInvocation.TryDecode(invokeMethodName, argCount,
                                            out bool bracketForm, out string operationType,
                                            out string operationSuffix))
                                    {
                                        ThrowRuntimeError(chunk, invokeIp,
                                            "Invalid checked indexer invocation.", ErrorCategory.InvalidArgument);
                                    }

                                    if (InvokeCheckedIndexer(bracketForm, operationType, operationSuffix,
                                        argCount, chunk, invokeIp))
                                    {
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    break;
                                }

                                // For exact names the base name is the unmangled form, used by the
                                // looser lookups; a plain name serves as its own base name.
                                bool exactMethodLookup = IsExactMethodName(invokeMethodName);
                                string invokeMethodBaseName = exactMethodLookup
                                    ? TelsarenClass.UnmangleMethodName(invokeMethodName)
                                    : invokeMethodName;
                                if (receiverCandidate.IsClass)
                                {
                                    var cls = receiverCandidate.AsClass;
                                    if (IsAppSingletonClass(cls) &&
                                        HasAppInstanceInvokeMember(cls, invokeMethodName, invokeMethodBaseName, argCount, exactMethodLookup))
                                    {
                                        ReplaceStackReceiverWithAppInstance(argCount, chunk, invokeIp);
                                        // The receiver is read again after the swap, so the object
                                        // path below handles the app instance.
                                        receiverCandidate = Peek(argCount);
                                    }
                                }
                                if (receiverCandidate.IsClass)
                                {
                                    var cls = receiverCandidate.AsClass;
                                    // Integer.Parse(text) is handled inline: TryParseIntegerFast
                                    // first, then long.TryParse with the current culture; when
                                    // neither succeeds, an InvalidArgument error names the text.
                                    if (argCount == 1 && string.Equals(cls.Name, "Integer", StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(invokeMethodBaseName, "Parse", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Fast path for Integer.Parse(text).
                                        var parseArg = _stack[_sp - 1];
                                        if (!parseArg.IsString)
                                            ThrowRuntimeError(chunk, frame.IP - 4, "Integer.Parse expects a String argument.", ErrorCategory.TypeMismatch);

                                        if (!TryParseIntegerFast(parseArg.AsString, out long parsedInteger) &&
                                            !long.TryParse(parseArg.AsString, out parsedInteger))
                                        {
                                            ThrowRuntimeError(chunk, frame.IP - 4,
                                                "Cannot parse '" + parseArg.AsString + "' as an Integer.",
                                                ErrorCategory.InvalidArgument);
                                        }

                                        ReleaseStackRange(_sp - argCount - 1);
                                        Push(Value.Int(parsedInteger));
                                        break;
                                    }

                                    // Shared-receiver cache: same class and a shared entry. After
                                    // it, the native shared cache is tried, whose functions are
                                    // called with the arguments only, without the class.
                                    ref var sharedCache = ref chunk.InlineCaches[invokeInstructionIp];
                                    if (sharedCache.ReceiverClass == cls &&
                                        sharedCache.Method != null &&
                                        sharedCache.IsSharedReceiver &&
                                        MatchesCachedArguments(in sharedCache, argCount)) { CallClosure((TelsarenClosure)sharedCache.Method, argCount, chunk, invokeIp, noReturn, genericTypeArguments); frame = ref CurrentFrame; chunk = frame.Chunk; code = frame.Code; constants = frame.Constants; break; }

                                    ref var nativeSharedCache = ref chunk.NativeSharedInvokeInlineCaches[invokeInstructionIp];
                                    if (nativeSharedCache.ReceiverClass == cls &&
                                        nativeSharedCache.Method is NativeFunction cachedNativeShared)
                                    {
                                        var cachedSharedArgs = new ReadOnlySpan<Value>(_stack, _sp - argCount, argCount);
                                        var cachedSharedResult = CallNativeFunction(cachedNativeShared, cachedSharedArgs, chunk, invokeIp);
                                        ReleaseStackRange(_sp - argCount - 1);
                                        Push(cachedSharedResult);
                                        break;
                                    }
                                    // Resolution order for shared methods: exact mangled name,
                                    // then for plain names the name plus the argument type
                                    // signature, then the best match by argument types, then by
                                    // arity range, each caching its hit. Last come native shared
                                    // methods by exact name, 'name/argCount', or base name with
                                    // argCount.
                                    if (exactMethodLookup && cls.TryGetSharedMethod(invokeMethodName, out var classInvokeMethod))
                                    {
                                        UpdateInlineCache(chunk, invokeInstructionIp, cls, classInvokeMethod,
                                            isSharedReceiver: true, exactBinding: true);
                                        CallClosure(classInvokeMethod!, argCount, chunk, invokeIp, noReturn, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                    if (!exactMethodLookup)
                                    {
                                        var typeSigName = BuildArgTypeSignature(argCount);
                                        if (cls.TryGetSharedMethod(invokeMethodName + "/" + typeSigName, out var nativeMethodWithType))
                                        {
                                            UpdateInlineCache(chunk, invokeInstructionIp, cls, nativeMethodWithType,
                                                isSharedReceiver: true, exactBinding: false);
                                            CallClosure(nativeMethodWithType!, argCount, chunk, invokeIp, noReturn, genericTypeArguments);
                                            frame = ref CurrentFrame;
                                            chunk = frame.Chunk;
                                            code = frame.Code;
                                            constants = frame.Constants;
                                            break;
                                        }
                                    }
                                    if (cls.TryGetSharedMethodByNameAndArgTypes(invokeMethodBaseName, GetArgTypeNameFunc(argCount), argCount, out var typedCls))
                                    {
                                        UpdateInlineCache(chunk, invokeInstructionIp, cls, typedCls,
                                            isSharedReceiver: true, exactBinding: false);
                                        CallClosure(typedCls!, argCount, chunk, invokeIp, noReturn, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                    if (cls.TryGetSharedMethodByArityRange(invokeMethodBaseName, argCount, out var clsArity))
                                    {
                                        UpdateInlineCache(chunk, invokeInstructionIp, cls, clsArity,
                                            isSharedReceiver: true, exactBinding: false);
                                        CallClosure(clsArity!, argCount, chunk, invokeIp, noReturn, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                    if (cls.NativeMethods != null)
                                    {
                                        NativeFunction? nativeSharedMethod = null;
                                        if (exactMethodLookup && cls.NativeMethods.TryGetValue(invokeMethodName, out var exactSharedNative))
                                        {
                                            nativeSharedMethod = exactSharedNative;
                                        }
                                        else if (exactMethodLookup && cls.NativeMethods.TryGetValue($"{invokeMethodName}/{argCount}", out var exactSharedNativeArity))
                                        {
                                            nativeSharedMethod = exactSharedNativeArity;
                                        }
                                        else if (cls.NativeMethods.TryGetValue($"{invokeMethodBaseName}/{argCount}", out var nativeSharedMethodArity))
                                        {
                                            nativeSharedMethod = nativeSharedMethodArity;
                                        }

                                        if (nativeSharedMethod != null)
                                        {
                                            UpdateNativeSharedInvokeInlineCache(chunk, invokeInstructionIp,
                                                cls, nativeSharedMethod);
                                            ReadOnlySpan<Value> nativeSharedArgs = new(_stack, _sp - argCount, argCount);
                                            var nativeSharedResult = CallNativeFunction(nativeSharedMethod, nativeSharedArgs, chunk, invokeIp);
                                            ReleaseStackRange(_sp - argCount - 1);
                                            Push(nativeSharedResult);
                                            break;
                                        }
                                    }
                                    ThrowRuntimeError(chunk, frame.IP - 4, $"Class '{cls.Name}' has no shared method '{invokeMethodBaseName}'.");
                                }
                                if (receiverCandidate.IsObject)
                                {
                                    // Instance methods follow the same order as shared ones;
                                    // native instance methods are searched further down, after the
                                    // cache checks.
                                    var obj = receiverCandidate.AsObject;
                                    if (exactMethodLookup && obj.Class.TryGetMethod(invokeMethodName, out var exactMethod))
                                    {
                                        UpdateInlineCache(chunk, invokeInstructionIp, obj.Class, exactMethod,
                                            isSharedReceiver: false, exactBinding: true);
                                        CallClosure(exactMethod!, argCount, chunk, invokeIp, noReturn, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                    if (!exactMethodLookup)
                                    {
                                        var typeSigName = BuildArgTypeSignature(argCount);
                                        if (obj.Class.TryGetMethod(invokeMethodName + "/" + typeSigName, out var nativeMethodWithType))
                                        {
                                            UpdateInlineCache(chunk, invokeInstructionIp, obj.Class, nativeMethodWithType,
                                                isSharedReceiver: false, exactBinding: false);
                                            CallClosure(nativeMethodWithType!, argCount, chunk, invokeIp, noReturn, genericTypeArguments);
                                            frame = ref CurrentFrame;
                                            chunk = frame.Chunk;
                                            code = frame.Code;
                                            constants = frame.Constants;
                                            break;
                                        }
                                    }
                                    if (obj.Class.TryGetMethodByNameAndArgTypes(invokeMethodBaseName, GetArgTypeNameFunc(argCount), argCount, out var typedMethod))
                                    {
                                        UpdateInlineCache(chunk, invokeInstructionIp, obj.Class, typedMethod,
                                            isSharedReceiver: false, exactBinding: false);
                                        CallClosure(typedMethod!, argCount, chunk, invokeIp, noReturn, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                    if (obj.Class.TryGetMethodByArityRange(invokeMethodBaseName, argCount, out var method))
                                    {
                                        UpdateInlineCache(chunk, invokeInstructionIp, obj.Class, method,
                                            isSharedReceiver: false, exactBinding: false);
                                        CallClosure(method!, argCount, chunk, invokeIp, noReturn, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                }
                                // Built-ins handled inline: Dictionary.HasKey(key) and
                                // String.Split(separator), matched case-insensitively and only
                                // with exactly one argument.
                                if (argCount == 1 && receiverCandidate.IsDictionary &&
                                    string.Equals(invokeMethodBaseName, "HasKey", StringComparison.OrdinalIgnoreCase))
                                {
                                    var result = Value.Bool(receiverCandidate.AsDictionary.ContainsKey(_stack[_sp - 1]));
                                    ReleaseStackRange(_sp - argCount - 1);
                                    Push(result);
                                    break;
                                }
                                if (argCount == 1 && receiverCandidate.IsString &&
                                    string.Equals(invokeMethodBaseName, "Split", StringComparison.OrdinalIgnoreCase))
                                {
                                    var separator = _stack[_sp - 1];
                                    if (!separator.IsString)
                                        ThrowRuntimeError(chunk, frame.IP - 4, "String.Split expects a String separator.", ErrorCategory.TypeMismatch);
                                    Value token = CreateSplitArray(receiverCandidate.AsString, separator.AsString);
                                    ReleaseStackRange(_sp - argCount - 1);
                                    Push(token);
                                    break;
                                }
                                // Second check of the native cache, now honouring the Object
                                // fallback flag, which matches any object receiver regardless of
                                // its class.
                                ref var cachedNativeInvoke = ref chunk.NativeInvokeInlineCaches[invokeInstructionIp];
                                if (cachedNativeInvoke.Method != null)
                                {
                                    bool cachedReceiverMatches = cachedNativeInvoke.IsObjectFallback
                                        ? receiverCandidate.Type == TelsarenType.Object
                                        : receiverCandidate.Type == TelsarenType.Object
                                            ? cachedNativeInvoke.ReceiverClass == receiverCandidate.AsObject.Class
                                            : cachedNativeInvoke.ReceiverClass == null &&
                                              cachedNativeInvoke.ReceiverType == (int)receiverCandidate.Type;
                                    if (cachedReceiverMatches)
                                    {
                                        var cachedNativeFn = (NativeFn)cachedNativeInvoke.Method;
                                        var cachedNativeArgs = new ReadOnlySpan<Value>(_stack, _sp - argCount - 1, argCount + 1);
                                        var cachedNativeResult = CallNativeFunction(cachedNativeFn, cachedNativeArgs, chunk, invokeIp);
                                        ReleaseStackRange(_sp - argCount - 1);
                                        Push(cachedNativeResult);
                                        break;
                                    }
                                }

                                // Native instance methods are keyed 'Class.method' and searched
                                // from the receiver's class upward: exact name, then
                                // 'base/argCount', then 'base/-1' for variadic natives. Variadic
                                // hits are not written to the cache.
                                if (receiverCandidate.Type == TelsarenType.Object)
                                {
                                    var cls = receiverCandidate.AsObject.Class;
                                    bool nativeResolved = false;
                                    while (cls != null)
                                    {
                                        if (exactMethodLookup && _nativeMethods.TryGetValue(cls.Name + "." + invokeMethodName, out var nativeMethod))
                                        {
                                            UpdateNativeInvokeInlineCache(chunk, invokeInstructionIp,
                                                receiverCandidate.Type, nativeMethod, false,
                                                receiverCandidate.AsObject.Class);
                                            ReadOnlySpan<Value> nativeArgs = new(_stack, _sp - argCount - 1, argCount + 1);
                                            var nativeResult = CallNativeFunction(nativeMethod, nativeArgs, chunk, invokeIp);
                                            ReleaseStackRange(_sp - argCount - 1);
                                            Push(nativeResult);
                                            nativeResolved = true;
                                            break;
                                        }
                                        if (_nativeMethods.TryGetValue(cls.Name + "." + invokeMethodBaseName + "/" + argCount, out var nativeMethodArgCount))
                                        {
                                            UpdateNativeInvokeInlineCache(chunk, invokeInstructionIp,
                                                receiverCandidate.Type, nativeMethodArgCount, false,
                                                receiverCandidate.AsObject.Class);
                                            ReadOnlySpan<Value> nativeArgs = new(_stack, _sp - argCount - 1, argCount + 1);
                                            var nativeResult = CallNativeFunction(nativeMethodArgCount, nativeArgs, chunk, invokeIp);
                                            ReleaseStackRange(_sp - argCount - 1);
                                            Push(nativeResult);
                                            nativeResolved = true;
                                            break;
                                        }
                                        if (_nativeMethods.TryGetValue(cls.Name + "." + invokeMethodBaseName + "/-1", out var nativeMethodVariadic))
                                        {
                                            ReadOnlySpan<Value> nativeArgs = new(_stack, _sp - argCount - 1, argCount + 1);
                                            var nativeResult = CallNativeFunction(nativeMethodVariadic, nativeArgs, chunk, invokeIp);
                                            ReleaseStackRange(_sp - argCount - 1);
                                            Push(nativeResult);
                                            nativeResolved = true;
                                            break;
                                        }
                                        cls = cls.Superclass;
                                    }
                                    if (nativeResolved) break;
                                }
                                else
                                {
                                    // Non-object receivers use their type name, so a String
                                    // receiver with no arguments looks for 'String.Trim/0' when
                                    // the method is Trim.
                                    var receiverTypeName = GetValueTypeName(receiverCandidate);
                                    if (receiverTypeName != null)
                                    {
                                        NativeFn? nativeMethod = null;
                                        if (exactMethodLookup &&
                                            _nativeMethods.TryGetValue(receiverTypeName + "." + invokeMethodName, out var exactNative))
                                        {
                                            nativeMethod = exactNative;
                                        }
                                        else if (exactMethodLookup &&
                                            _nativeMethods.TryGetValue(receiverTypeName + "." + invokeMethodName + "/" + argCount, out var exactNativeArgs))
                                        {
                                            nativeMethod = exactNativeArgs;
                                        }
                                        else if (_nativeMethods.TryGetValue(receiverTypeName + "." + invokeMethodBaseName + "/" + argCount, out var receiverNativeArgs))
                                        {
                                            nativeMethod = receiverNativeArgs;
                                        }

                                        if (nativeMethod != null)
                                        {
                                            UpdateNativeInvokeInlineCache(chunk, invokeInstructionIp,
                                                receiverCandidate.Type, nativeMethod, false, null);
                                            ReadOnlySpan<Value> nativeArgs = new(_stack, _sp - argCount - 1, argCount + 1);
                                            var nativeResult = CallNativeFunction(nativeMethod, nativeArgs, chunk, invokeIp);
                                            ReleaseStackRange(_sp - argCount - 1);
                                            Push(nativeResult);
                                            break;
                                        }
                                    }
                                }
                                // Any receiver other than Nothing may use an
                                // 'Object.base/argCount' native as a last native option.
                                if (!receiverCandidate.IsNothing &&
                                    _nativeMethods.TryGetValue("Object." + invokeMethodBaseName + "/" + argCount, out var objectFallback))
                                {
                                    // The Object fallback is cached with its flag set, so later
                                    // calls on objects of any class reuse it; for another value it
                                    // is cached under that value's type.
                                    UpdateNativeInvokeInlineCache(chunk, invokeInstructionIp,
                                        receiverCandidate.Type, objectFallback, receiverCandidate.IsObject, null);
                                    ReadOnlySpan<Value> nativeArgs = new(_stack, _sp - argCount - 1, argCount + 1);
                                    var nativeResult = CallNativeFunction(objectFallback, nativeArgs, chunk, invokeIp);
                                    ReleaseStackRange(_sp - argCount - 1);
                                    Push(nativeResult);
                                    break;
                                }
                                // Extension methods take the receiver as an extra first argument.
                                // The stack is shifted up one slot, the receiver copied into the
                                // first argument slot and Nothing placed in the callee slot, so [r
                                // a b] becomes [Nothing r a b] and the closure is called with
                                // argCount + 1.
                                if (TryResolveExtensionMethod(receiverCandidate, invokeMethodName,
                                    invokeMethodBaseName, argCount, out var extensionMethod))
                                {
                                    int receiverSlot = _sp - 1 - argCount;
                                    Push(Value.NothingValue);
                                    for (int i = _sp - 1; i > receiverSlot + 1; i--)
                                        _stack[i] = _stack[i - 1];
                                    _stack[receiverSlot + 1] = _stack[receiverSlot];
                                    _stack[receiverSlot] = Value.NothingValue;

                                    CallClosure(extensionMethod!, argCount + 1, chunk, invokeIp,
                                        false, genericTypeArguments);
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                    break;
                                }
                                if (receiverCandidate.IsObject)
                                {
                                    var obj = receiverCandidate.AsObject;
                                    // A computed property cannot be called directly.
                                    if (obj.Class.TryGetMethod("$get_" + invokeMethodBaseName + "/", out var _))
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 4, $"Cannot call computed property '{invokeMethodBaseName}' directly.");
                                    }
                                    // A field holding a callable value is invoked through CallValue.
                                    if (obj.TryGetField(invokeMethodBaseName, out var fieldValue))
                                    {
                                        // The field's value replaces the receiver in the callee
                                        // slot, retained for the slot while the receiver is
                                        // released, and is called through CallValue with the same
                                        // arguments.
                                        RetainValue(fieldValue);
                                        ReleaseValue(_stack[_sp - 1 - argCount]);
                                        _stack[_sp - 1 - argCount] = fieldValue;
                                        CallValue(fieldValue, argCount, chunk, invokeIp, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                        break;
                                    }
                                }
                                // The wording depends on the receiver: objects report an undefined
                                // property, Nothing gets the NothingReference category, and any
                                // other value is told that only instances have methods.
                                ThrowRuntimeError(
                                    chunk,
                                    frame.IP - 4,
                                    receiverCandidate.IsObject ? $"Undefined property '{invokeMethodBaseName}'." :
                                    receiverCandidate.IsNothing ? $"Cannot call method '{invokeMethodBaseName}' because the receiver is Nothing." :
                                    "Only instances have methods.",
                                    receiverCandidate.IsNothing ? ErrorCategory.NothingReference : ErrorCategory.General);
                                break;
                            }
                            case OpCode.SuperInvoke:
                            case OpCode.SuperInvokeGeneric:
                            case OpCode.SuperInvokeExact:
                            {
                                // Method call through the superclass. The superclass on top is
                                // popped, and the method is resolved on that class alone, so an
                                // override in the receiver's own class is bypassed. The cache is
                                // keyed by the superclass, and native methods up its chain are the
                                // last resort.
                                int superInstructionIp = frame.IP;
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                byte argCount = code[frame.IP++];
                                bool isGeneric = op == OpCode.SuperInvokeGeneric;
                                TelsarenClass[]? genericTypeArguments = null;
                                if (isGeneric)
                                {
                                    byte typeArgumentCount = code[frame.IP++];
                                    genericTypeArguments = ReadGenericTypeArgumentsFromStack(typeArgumentCount, chunk, frame.IP - 5);
                                }
                                bool noReturn = op == OpCode.SuperInvokeExact;
                                int superIp = isGeneric ? frame.IP - 5 : frame.IP - 4;
                                var superclassVal = Pop();
                                var superclass = superclassVal.AsClass;
                                ref var cache = ref chunk.InlineCaches[superInstructionIp];
                                if (cache.ReceiverClass == superclass &&
                                    cache.Method != null &&
                                    !cache.IsSharedReceiver &&
                                    MatchesCachedArguments(in cache, argCount))
                                {
                                    var cached = (TelsarenClosure)cache.Method;
                                    CallClosure(cached, argCount, chunk, superIp, noReturn, genericTypeArguments);
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                else
                                {
                                    var invokeMethodName = (string)constants[nameIdx];
                                    bool exactMethodLookup = IsExactMethodName(invokeMethodName);
                                    var invokeMethodBaseName = exactMethodLookup
                                        ? TelsarenClass.UnmangleMethodName(invokeMethodName)
                                        : invokeMethodName;
                                    TelsarenClosure? superResolved = null;
                                    if (exactMethodLookup && superclass.TryGetMethod(invokeMethodName, out var superMethod))
                                    {
                                        UpdateInlineCache(chunk, superInstructionIp, superclass, superMethod,
                                            isSharedReceiver: false, exactBinding: true);
                                        CallClosure(superMethod!, argCount, chunk, superIp, noReturn, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else if ((!exactMethodLookup && superclass.TryGetMethod(invokeMethodName + "/" + BuildArgTypeSignature(argCount), out superResolved)) ||
                                        superclass.TryGetMethodByNameAndArgTypes(invokeMethodBaseName, GetArgTypeNameFunc(argCount), argCount, out superResolved) ||
                                        superclass.TryGetMethodByArityRange(invokeMethodBaseName, argCount, out superResolved))
                                    {
                                        UpdateInlineCache(chunk, superInstructionIp, superclass, superResolved,
                                            isSharedReceiver: false, exactBinding: false);
                                        CallClosure(superResolved!, argCount, chunk, superIp, noReturn, genericTypeArguments);
                                        frame = ref CurrentFrame;
                                        chunk = frame.Chunk;
                                        code = frame.Code;
                                        constants = frame.Constants;
                                    }
                                    else
                                    {
                                        var superChain = superclass;
                                        bool found = false;
                                        while (superChain != null)
                                        {
                                            if (_nativeMethods.TryGetValue(superChain.Name + "." + invokeMethodBaseName + "/" + argCount, out var superNative))
                                            {
                                                ReadOnlySpan<Value> superNativeArgs = new(_stack, _sp - argCount - 1, argCount + 1);
                                                var superResult = CallNativeFunction(superNative, superNativeArgs, chunk, superIp);
                                                ReleaseStackRange(_sp - argCount - 1);
                                                Push(superResult);
                                                found = true;
                                                break;
                                            }
                                            superChain = superChain.Superclass;
                                        }
                                        if (!found) ThrowRuntimeError(chunk, frame.IP - 4, $"Undefined method '{invokeMethodBaseName}' on superclass.");
                                    }
                                }
                                break;
                            }
                            case OpCode.GetSuper:
                            {
                                // Stack [receiver superclass]; the superclass method with this
                                // base name is bound to the receiver, and the bound method
                                // replaces both stack entries, which are released.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var methodName = (string)constants[nameIdx];
                                var superclassVal = Peek(0);
                                var superclass = superclassVal.AsClass;
                                var receiver = Peek(1);

                                if (!superclass.TryGetMethodByBaseName(methodName, out var method, out var ambiguousMethod))
                                {
                                    if (ambiguousMethod)
                                        ThrowRuntimeError(chunk, frame.IP - 3, "Cannot get reference to overloaded method '" + methodName + "' on superclass.");
                                    ThrowRuntimeError(chunk, frame.IP - 3, $"Undefined method '{methodName}' on superclass.");
                                }

                                var boundVal = Value.BoundMethod(CreateBoundMethod(receiver, method!));
                                RetainValue(boundVal);
                                ReleaseValue(_stack[_sp - 1]);
                                ReleaseValue(_stack[_sp - 2]);
                                _stack[_sp - 2] = boundVal;
                                _stack[_sp - 1] = default!;
                                _sp--;
                                break;
                            }
                            case OpCode.IsA:
                            {
                                ushort typeIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                // A name that is a generic type parameter of the current frame is
                                // replaced by the name of its bound class before the assignability
                                // test.
                                var typeName = (string)constants[typeIdx];
                                var genericBinding = ResolveGenericTypeArgument(frame, typeName);
                                if (genericBinding != null)
                                    typeName = genericBinding.Name;
                                var val = Pop();
                                Push(Value.Bool(RuntimeValueTypes.IsAssignable(val, typeName)));
                                break;
                            }
                            case OpCode.Cast:
                            {
                                // Casts by target name, compared case-insensitively, after generic
                                // substitution. Integer32 and UInteger32 use checked conversion;
                                // Integer truncates Doubles toward zero and maps Booleans to 1 or
                                // 0; Double widens integrals; Decimal accepts integrals; Boolean
                                // accepts only Booleans; String stringifies any value. Enum casts
                                // need an Int equal to a member's value, and any other name passes
                                // assignable values through unchanged.
                                ushort typeIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var typeName = (string)constants[typeIdx];
                                var genericBinding = ResolveGenericTypeArgument(frame, typeName);
                                if (genericBinding != null)
                                    typeName = genericBinding.Name;
                                var val = Pop();

                                if (string.Equals(typeName, "Integer32", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(typeName, "UInteger32", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        // An out-of-range value raises OverflowException, which
                                        // becomes an InvalidArgument error, and a non-integral
                                        // value becomes a TypeMismatch error; both are reported at
                                        // the Cast opcode.
                                        Push(IntegralValues.ConvertChecked(
                                            val, typeName.Equals("UInteger32", StringComparison.OrdinalIgnoreCase)));
                                    }
                                    catch (OverflowException)
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 3,
                                            "Value is out of range for " + typeName + ".",
                                            ErrorCategory.InvalidArgument);
                                    }
                                    catch (InvalidCastException)
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 3,
                                            "Cannot cast '" + val.TypeName + "' to '" + typeName + "'.",
                                            ErrorCategory.TypeMismatch);
                                    }
                                }
                                else if (string.Equals(typeName, "Integer", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Truncation toward zero: 2.9 gives 2 and -2.9 gives -2.
                                    if (val.IsIntegral) Push(Value.Int(val.AsIntegral));
                                    else if (val.IsDouble) Push(Value.Int((long)val.AsDouble));
                                    else if (val.IsBool) Push(Value.Int(val.AsBool ? 1 : 0));
                                    else ThrowRuntimeError(chunk, frame.IP - 3,
                                        "Cannot cast '" + (GetValueTypeName(val) ?? "Nothing") + "' to 'Integer'.",
                                        ErrorCategory.TypeMismatch);
                                }
                                else if (string.Equals(typeName, "Double", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (val.IsDouble) Push(val);
                                    else if (val.IsIntegral) Push(Value.Dbl(val.AsIntegral));
                                    else if (val.IsBool) Push(Value.Dbl(val.AsBool ? 1.0 : 0.0));
                                    else ThrowRuntimeError(chunk, frame.IP - 3,
                                        "Cannot cast '" + (GetValueTypeName(val) ?? "Nothing") + "' to 'Double'.",
                                        ErrorCategory.TypeMismatch);
                                }
                                else if (string.Equals(typeName, "Decimal", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (val.IsDecimal) Push(val);
                                    else if (val.IsIntegral) Push(Value.Decimal(val.AsIntegral));
                                    else ThrowRuntimeError(chunk, frame.IP - 3,
                                        "Cannot cast '" + (GetValueTypeName(val) ?? "Nothing") + "' to 'Decimal'.",
                                        ErrorCategory.TypeMismatch);
                                }
                                else if (string.Equals(typeName, "Boolean", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (val.IsBool) Push(val);
                                    else ThrowRuntimeError(chunk, frame.IP - 3,
                                        "Cannot cast '" + (GetValueTypeName(val) ?? "Nothing") + "' to 'Boolean'.",
                                        ErrorCategory.TypeMismatch);
                                }
                                else if (string.Equals(typeName, "String", StringComparison.OrdinalIgnoreCase))
                                {
                                    Push(Value.Str(StringifyValue(val, chunk, frame.IP - 3)));
                                }
                                else if (_globals.TryGetValue(typeName, out var enumType) && enumType.IsClass && enumType.AsClass.IsEnum)
                                {
                                    if (!val.IsInt)
                                        ThrowRuntimeError(chunk, frame.IP - 3, $"Cannot cast '{GetValueTypeName(val) ?? "Nothing"}' to '{typeName}'.", ErrorCategory.TypeMismatch);

                                    var integerValue = val.AsInt;
                                    // Membership is a linear scan of the enum's declared field
                                    // values, so with members 1, 2 and 4 a cast of 3 throws.
                                    var memberFound = enumType.AsClass.DeclaredFields.Values.Any(member => member.IsInt && member.AsInt == integerValue);
                                    if (!memberFound)
                                        ThrowRuntimeError(chunk, frame.IP - 3, $"Integer value '{integerValue}' is not a member of enum '{typeName}'.", ErrorCategory.TypeMismatch);

                                    Push(val);
                                }
                                else
                                {
                                    if (RuntimeValueTypes.IsAssignable(val, typeName))
                                        Push(val);
                                    else
                                        ThrowRuntimeError(chunk, frame.IP - 3, $"Cannot cast '{GetValueTypeName(val) ?? "Nothing"}' to '{typeName}'.", ErrorCategory.TypeMismatch);
                                }
                                break;
                            }

                            case OpCode.WidenIntegral:
                            {
                                // Converts the popped value with IntegralValues.Widen to the type
                                // named by the constant and pushes the result.
                                ushort typeIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                Push(IntegralValues.Widen(Pop(), (string)constants[typeIdx]));
                                break;
                            }
                            case OpCode.AssertType:
                            {
                                // Checks a value against its declared type after generic
                                // substitution and widening; Nothing passes when the type allows
                                // it, and anything else must be assignable.
                                ushort typeIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var declaredType = (string)constants[typeIdx];
                                var genericBinding = ResolveGenericTypeArgument(frame, declaredType);
                                if (genericBinding != null)
                                    declaredType = genericBinding.Name;
                                var returned = IntegralValues.Widen(Pop(), declaredType);
                                if (RuntimeValueTypes.IsNothingAllowed(returned, declaredType) || RuntimeValueTypes.IsAssignable(returned, declaredType))
                                    Push(returned);
                                else
                                    ThrowRuntimeError(chunk, frame.IP - 3, $"Value of runtime type '{GetValueTypeName(returned) ?? "Nothing"}' does not satisfy generic member type '{declaredType}'.", ErrorCategory.TypeMismatch);
                                break;
                            }
                            case OpCode.GetGenericType:
                            {
                                // Pushes the class bound to a generic type parameter of the
                                // current frame; an unbound parameter is an error.
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var typeName = (string)constants[nameIdx];
                                var genericBinding = ResolveGenericTypeArgument(frame, typeName);
                                if (genericBinding == null)
                                    ThrowRuntimeError(chunk, frame.IP - 3, $"No runtime type argument is available for generic type parameter '{typeName}'.");
                                Push(Value.Class(genericBinding!));
                                break;
                            }

                            // --- Exception Handling ---
                            case OpCode.Try:
                            {
                                // Registers a handler. Each offset is relative to its own
                                // operand's position: a Try at 40 with catch offset 20 gives
                                // CatchIP 41 + 20 = 61, and the finally offset counts from 43. The
                                // handler records frame depth, stack height and event context
                                // depth to unwind to when an error is caught.
                                int tryInstructionStart = frame.IP;
                                ushort catchOffset = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                int finallyInstructionStart = frame.IP;
                                ushort finallyOffset = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                // The handler table is fixed at MaxHandlers entries; the error is
                                // reported at frame.IP - 5, the Try opcode.
                                if (_handlerCount >= MaxHandlers)
                                    ThrowRuntimeError(chunk, frame.IP - 5, "Too many nested exception handlers.");
                                _handlers[_handlerCount++] = new ExceptionHandler
                                {
                                    CatchIP = tryInstructionStart + catchOffset,
                                    FinallyIP = finallyInstructionStart + finallyOffset,
                                    FramePointer = _fp,
                                    StackPointer = _sp,
                                    FrameIndex = _fp - 1,
                                    EventContextDepth = _selfSaveStack.Count
                                };
                                break;
                            }
                            case OpCode.EndTry:
                            {
                                // Leaving a protected region removes the innermost handler; an
                                // empty table is left alone.
                                if (_handlerCount > 0)
                                    _handlerCount--;
                                break;
                            }
                            case OpCode.Throw:
                            {
                                // Converts a thrown value into a RuntimeError. An object's
                                // non-empty String Message field becomes the message, otherwise
                                // 'Exception' is used.
                                var exVal = Pop();
                                var throwLocation = GetSourceLocation(chunk, frame.IP - 1);
                                var exceptionMessage = "Exception";
                                var exceptionTypeName = GetExceptionTypeName(exVal);
                                TelsarenInstance? exceptionInstance = null;
                                if (exVal.IsObject)
                                {
                                    exceptionInstance = exVal.AsObject;
                                    if (exceptionInstance.TryGetField("Message", out Value messageValue) &&
                                        messageValue.IsString &&
                                        messageValue.AsString.Length > 0)
                                        exceptionMessage = messageValue.AsString;
                                }

                                // With no source location and an error already stored on the
                                // object from an earlier throw, that error is reused, so its
                                // origin survives a rethrow; otherwise a new error is made,
                                // remembered on the object, and reported to the debugger.
                                bool preservesNativeOrigin = throwLocation == SourceLocation.None && exceptionInstance?.ExceptionProvenance != null;
                                RuntimeError? vmErr;
                                if (preservesNativeOrigin)
                                {
                                    vmErr = exceptionInstance!.ExceptionProvenance!;
                                    PreserveRuntimeErrorOrigin(vmErr);
                                }
                                else
                                {
                                    vmErr = new RuntimeError(exceptionMessage, throwLocation, ErrorCategory.General, exceptionTypeName);
                                    PreserveRuntimeErrorOrigin(vmErr);
                                    if (exceptionInstance != null)
                                        exceptionInstance.ExceptionProvenance = vmErr;
                                    NotifyDebuggerOfException(vmErr);
                                }

                                // StackFrames is filled only while the field still holds Nothing,
                                // from the error's origin call stack, so a rethrown object keeps
                                // the frames of its first throw.
                                if (exceptionInstance != null &&
                                    exceptionInstance.TryGetField("StackFrames", out Value existingStackFrames) &&
                                    existingStackFrames.IsNothing)
                                {
                                    Value stackFrames = BuildStackFramesArray(vmErr.OriginCallStack);
                                    RetainValue(stackFrames);
                                    ReleaseValue(existingStackFrames);
                                    exceptionInstance.SetField("StackFrames", stackFrames);
                                }

                                // A handler counts only when it belongs to a frame above exitAtFp;
                                // handlers of enclosing Run invocations are left alone. Otherwise
                                // the value is kept in _lastThrownExceptionValue and vmErr is
                                // thrown, reaching the catch at the bottom of this method.
                                bool handledByVmHandler =
                                    _handlerCount > 0 &&
                                    _handlers[_handlerCount - 1].FramePointer > exitAtFp;
                                if (!handledByVmHandler)
                                {
                                    RetainValue(exVal);
                                    if (_lastThrownExceptionValue.IsObject)
                                        ReleaseValue(_lastThrownExceptionValue);
                                    _lastThrownExceptionValue = exVal;
                                    throw vmErr;
                                }

                                // Hold the thrown value across frame unwinding.
                                RetainValue(exVal);
                                // Unwinding: take the innermost handler, restore the event context
                                // depth, close upvalues above the saved stack height, cut frames
                                // back to the handler's frame, release the stack to the saved
                                // height, push the exception value and continue at CatchIP in that
                                // frame.
                                var handler = _handlers[--_handlerCount];
                                RestoreEventContextDepth(handler.EventContextDepth);
                                CloseUpvalues(handler.StackPointer);
                                _fp = handler.FramePointer;
                                ReleaseStackRange(handler.StackPointer);
                                Push(exVal);
                                ReleaseValue(exVal);
                                _frames[_fp - 1].IP = handler.CatchIP;
                                frame = ref CurrentFrame;
                                chunk = frame.Chunk;
                                code = frame.Code;
                                constants = frame.Constants;
                                break;
                            }
                            case OpCode.GetArgCount:
                            {
                                // Pushes the argument count recorded in the frame when it was
                                // called.
                                Push(Value.Int(frame.ArgCount));
                                break;
                            }
                            case OpCode.Import:
                            {
                                ushort modIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                // Records a module alias that SetGlobal consults for names not
                                // found as globals.
                                var modName = (string)constants[modIdx];
                                _importedModules.Add(modName);
                                break;
                            }
                            case OpCode.RegisterExtension:
                            {
                                // Registers the class on top as an owner of an extension method
                                // under 'namespace.member', where member is the module file
                                // constant up to its last '/', so 'Trim/1' gives 'Trim'. An entry
                                // with the same module file, compared case-insensitively, is
                                // replaced, so each file keeps one entry per key.
                                ushort extensionNamespaceIndex = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                ushort moduleFileIndex = (ushort)((code[frame.IP + 2] << 8) | code[frame.IP + 3]);
                                frame.IP += 4;
                                var extensionNamespaceName = (string)constants[extensionNamespaceIndex];
                                var moduleFile = (string)constants[moduleFileIndex];
                                int extensionSeparator = moduleFile.LastIndexOf('/');
                                var extensionMemberName = extensionSeparator < 0 ? moduleFile : moduleFile[..extensionSeparator];
                                var extensionOwner = Peek().AsClass;
                                var extensionKey = extensionNamespaceName + "." + extensionMemberName;
                                if (!_extensionMethods.TryGetValue(extensionKey, out var extensionOwners))
                                {
                                    extensionOwners = new List<(TelsarenClass Owner, string ModuleFile)>();
                                    _extensionMethods[extensionKey] = extensionOwners;
                                }

                                bool replacedVariant = false;
                                for (int extensionIndex = 0; extensionIndex < extensionOwners.Count; extensionIndex++)
                                {
                                    if (!string.Equals(extensionOwners[extensionIndex].Item2, moduleFile, StringComparison.OrdinalIgnoreCase))
                                        continue;

                                    extensionOwners[extensionIndex] = (extensionOwner, moduleFile);
                                    replacedVariant = true;
                                    break;
                                }

                                if (!replacedVariant)
                                    extensionOwners.Add((extensionOwner, moduleFile));
                                break;
                            }
                            case OpCode.MakeRef:
                            {
                                // Boxes the popped value in a tracked TelsarenRef; the ref retains
                                // the value it holds.
                                var val = Pop();
                                var refObj = new TelsarenRef(val);
                                _arc.Track(refObj);
                                RetainValue(val);
                                Push(Value.Ref(refObj));
                                break;
                            }
                            case OpCode.Deref:
                            {
                                // Pops the ref and pushes its current value.
                                var refVal = Pop();
                                var r = refVal.AsRef;
                                Push(r.Value);
                                break;
                            }
                            case OpCode.SetRef:
                            {
                                // Stack [value ref]: the ref is popped first, then the value; the
                                // stored value is released, the new one retained and stored, and
                                // the value is pushed back as the result.
                                var refVal = Pop();
                                var r = refVal.AsRef;
                                var val = Pop();
                                ReleaseValue(r.Value);
                                RetainValue(val);
                                r.Value = val;
                                Push(val);
                                break;
                            }
                            case OpCode.DeclareEvent:
                            {
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                // Declares an event on the class being declared, which stays on
                                // the stack.
                                var eventName = (string)constants[nameIdx];
                                var classVal = Peek(0);
                                classVal.AsClass.DeclareEvent(eventName);
                                break;
                            }
                            case OpCode.BindEventHandler:
                            {
                                // Binds the named method as a handler of the named event
                                // on the class being declared (left on the stack).
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                ushort methodNameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var eventName = (string)constants[nameIdx];
                                var methodName = (string)constants[methodNameIdx];
                                var classVal = Peek(0);
                                classVal.AsClass.AddEventHandlerBinding(eventName, methodName);
                                break;
                            }
                            case OpCode.AddHandler:
                            {
                                // Stack: [..., eventHandlerTarget, handlerClosure]
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                // Stack [target handler]: the handler is popped first, then the
                                // target, which must be an instance.
                                var eventName = (string)constants[nameIdx];
                                var handlerClosure = Pop();
                                var target = Pop();
                                if (!target.IsObject)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 3,
                                        "AddHandler requires an instance.");
                                }

                                AddEventHandler(target.AsObject, eventName, handlerClosure);
                                break;
                            }
                            case OpCode.RemoveHandler:
                            {
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                // Stack [target handler], as for AddHandler; the target must be an
                                // instance.
                                var eventName = (string)constants[nameIdx];
                                var handlerClosure = Pop();
                                var target = Pop();
                                if (!target.IsObject)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 3,
                                        "RemoveHandler requires an instance.");
                                }

                                RemoveEventHandler(target.AsObject, eventName, handlerClosure);
                                break;
                            }
                            case OpCode.Self:
                            {
                                // Directly inside an event-self frame, Self comes from
                                // _currentSelf rather than stack slot 0.
                                if (_currentSelf.Type != TelsarenType.Nothing &&
                                    _fp == _eventSelfFp + 1)
                                {
                                    Push(_currentSelf);
                                }
                                else
                                {
                                    Push(_stack[frame.BP]);
                                }
                                break;
                            }
                            case OpCode.PushEventContext:
                            {
                                // Stack: [..., receiverInstance, boundMethodOrFunction]
                                // Saves the current Self, makes the receiver (or the bound
                                // method's receiver) the Self, and leaves the callable in
                                // place of the receiver.
                                var methodValue = _stack[_sp - 1];
                                var receiver = _stack[_sp - 2];

                                // The previous Self and event frame depth are saved on parallel
                                // stacks and restored by PopEventContext, so every
                                // PushEventContext must be paired with one PopEventContext.
                                _selfSaveStack.Push(_currentSelf);
                                _eventSelfFpStack.Push(_eventSelfFp);
                                _eventSelfFp = _fp;

                                // For a bound method, Self becomes the method's own receiver, and
                                // a new bound method ties the same method to the stack receiver
                                // instead; either way the callable ends up in the receiver's slot.
                                if (methodValue.IsBoundMethod)
                                {
                                    var bound = methodValue.AsBoundMethod;
                                    _currentSelf = bound.Receiver;
                                    RetainValue(_currentSelf);
                                    var rebound = Value.BoundMethod(CreateBoundMethod(receiver, bound.Method));
                                    RetainValue(rebound);
                                    ReleaseValue(_stack[_sp - 1]);
                                    ReleaseValue(_stack[_sp - 2]);
                                    _stack[_sp - 2] = rebound;
                                    _stack[_sp - 1] = default!;
                                    _sp--;
                                }
                                else
                                {
                                    _currentSelf = receiver;
                                    RetainValue(_currentSelf);
                                    ReleaseValue(_stack[_sp - 2]);
                                    _stack[_sp - 2] = methodValue;
                                    _stack[_sp - 1] = default!;
                                    _sp--;
                                }
                                break;
                            }
                            case OpCode.PopEventContext:
                            {
                                // Release the Self for this invocation and restore the previous one.
                                ReleaseValue(_currentSelf);
                                _currentSelf = _selfSaveStack.Pop();
                                _eventSelfFp = _eventSelfFpStack.Pop();
                                break;
                            }
                            case OpCode.ProfileMethodEnter:
                            {
                                // Profiling opcodes do nothing without a ProfileSink. The reported
                                // location is the opcode's own entry in the source map, or
                                // SourceLocation.None past its end.
                                var profiler = ProfileSink;
                                if (profiler != null)
                                {
                                    int profileOpIp = frame.IP - 1;
                                    SourceLocation source = profileOpIp < chunk.SourceMap.Count
                                        ? chunk.SourceMap[profileOpIp]
                                        : SourceLocation.None;
                                    profiler.MethodEntered(frame.Closure.Function, source,
                                        _currentFibre, _fp);
                                }
                                break;
                            }
                            case OpCode.ProfileMethodExit:
                            {
                                ProfileSink?.MethodExited(frame.Closure.Function, _currentFibre);
                                break;
                            }
                            case OpCode.ProfileCallStart:
                            {
                                // The u16 constant naming the call is consumed even when profiling
                                // is off, so decoding stays aligned with the bytecode.
                                ushort profileCallIndex = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var profiler = ProfileSink;
                                if (profiler != null)
                                {
                                    int profileOpIp = frame.IP - 3;
                                    SourceLocation source = profileOpIp < chunk.SourceMap.Count
                                        ? chunk.SourceMap[profileOpIp]
                                        : SourceLocation.None;
                                    profiler.CallStarted((string)constants[profileCallIndex], source,
                                        _currentFibre);
                                }
                                break;
                            }
                            case OpCode.ProfileCallEnd:
                            {
                                ProfileSink?.CallEnded(_currentFibre);
                                break;
                            }
                            case OpCode.ProfileAwaitSuspend:
                            {
                                ProfileSink?.FibreSuspended(_currentFibre);
                                break;
                            }
                            case OpCode.ProfileAwaitResume:
                            {
                                ProfileSink?.FibreResumed(_currentFibre);
                                break;
                            }
                            case OpCode.ProfileExceptionHandler:
                            {
                                ProfileSink?.ExceptionHandlerEntered(frame.Closure.Function,
                                    _currentFibre, _fp);
                                break;
                            }
                            case OpCode.Breakpoint:
                            {
                                // With no debugger the opcode does nothing. Otherwise it pauses
                                // with the same bookkeeping as the per-instruction hook; unlike
                                // OnInstruction, no action is read back from OnBreakpoint.
                                var dbg = Debugger;
                                if (dbg == null) break;
                                int breakpointOpIp = frame.IP - 1;
                                var loc = breakpointOpIp < chunk.SourceMap.Count ? chunk.SourceMap[breakpointOpIp] : SourceLocation.None;
                                // Expose locals of the frame we are currently
                                // executing while the debugger is paused.
                                var prevFrameIdx = _debugLocalsFrameIndex;
                                var prevIp = _debugLocalsIp;
                                _debugLocalsFrameIndex = _fp - 1;
                                _debugLocalsIp = breakpointOpIp;
                                _debuggerPauseDepth++;
                                try { dbg.OnBreakpoint(this, breakpointOpIp, loc); }
                                finally
                                {
                                    _debuggerPauseDepth--;
                                    _debugLocalsFrameIndex = prevFrameIdx;
                                    _debugLocalsIp = prevIp;
                                }
                                break;
                            }
                            case OpCode.Await:
                            {
                                // A finished task is handled at once: a completed one pushes its
                                // result, a faulted one rethrows its error, and a cancelled one
                                // throws TaskCancelled. A pending task needs a current fibre.
                                var taskVal = Pop();
                                if (!taskVal.IsTask)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "Await requires a Task value.");
                                }
                                var task = taskVal.AsTask;

                                if (task.State == TaskState.Completed)
                                {
                                    var result = task.Result;
                                    Push(result);
                                }
                                else if (task.State == TaskState.Faulted)
                                {
                                    var error = TaskErrorForThrow(task);
                                    throw error;
                                }
                                else if (task.State == TaskState.Cancelled)
                                {
                                    ThrowRuntimeError(chunk, frame.IP - 1, "The awaited task was cancelled.", ErrorCategory.TaskCancelled);
                                }
                                else
                                {
                                    if (_currentFibre == null)
                                    {
                                        ThrowRuntimeError(chunk, frame.IP - 1, "Cannot Await outside of an async method.");
                                    }
                                    var fibre = _currentFibre;
                                    // The continuation captures fibre rather than reading
                                    // _currentFibre later, since another fibre may be current when
                                    // the task finishes; it resumes the fibre with the result, the
                                    // error, or a cancellation error.
                                    task.OnCompleted(completedTask =>
                                    {
                                        if (completedTask.State == TaskState.Completed)
                                            ResumeFibre(fibre!, completedTask.Result);
                                        else if (completedTask.State == TaskState.Faulted)
                                            ResumeFibreWithError(fibre!, completedTask.Error,
                                                completedTask.OwnedFailureException);
                                        else
                                            ResumeFibreWithError(fibre!, new RuntimeError(
                                                "The awaited task was cancelled.", SourceLocation.None,
                                                ErrorCategory.TaskCancelled), default);
                                    });
                                    // After suspension another fibre's state is current. This Run
                                    // returns when that is returnOnParentFibre or when no frames
                                    // remain, and otherwise continues in the new current frame.
                                    SuspendCurrentFibre();
                                    if (returnOnParentFibre != null && _currentFibre == returnOnParentFibre)
                                        return InterpretResult.Ok;
                                    if (_fp > 0) { frame = ref CurrentFrame; chunk = frame.Chunk; code = frame.Code; constants = frame.Constants; }
                                    else
                                        return InterpretResult.Ok;
                                }
                                break;
                            }
                            case OpCode.AsyncReturn:
                            {
                                // The result is retained first, so it survives the release of the
                                // frame's stack range. Leaving this Run's frames either completes
                                // the current fibre's Task and hands control to its parent fibre,
                                // or, with no fibre, leaves the result on the stack for the
                                // caller.
                                var result = Pop();
                                int bp = frame.BP;
                                RetainValue(result);
                                if (_openUpvalues != null)
                                    CloseUpvalues(bp);
                                _fp--;
                                DiscardExceptionHandlersAboveFramePointer(_fp);
                                if (_fp <= exitAtFp || _fp == 0)
                                {
                                    ReleaseStackRange(bp);
                                    var currentFibreAfterReturn = _currentFibre;
                                    if (currentFibreAfterReturn != null)
                                    {
                                        var parentAfterReturn = currentFibreAfterReturn.ParentFibre;
                                        currentFibreAfterReturn.ParentFibre = null;
                                        var taskAfterReturn = currentFibreAfterReturn.Task;
                                        if (taskAfterReturn != null)
                                        {
                                            RetireTaskFibre(currentFibreAfterReturn, taskAfterReturn, FibreState.Completed);
                                            // A second retain for the Task, which keeps the result
                                            // after the reference taken above is released.
                                            RetainValue(result);
                                            taskAfterReturn.Complete(result);
                                        }
                                        ReleaseValue(result);
                                        if (parentAfterReturn != null)
                                        {
                                            // The parent fibre's saved state becomes live again;
                                            // if it has frames inside this Run the loop continues
                                            // in it, otherwise the Run ends.
                                            LoadStateFromFibre(parentAfterReturn);
                                            parentAfterReturn.State = FibreState.Running;
                                            _currentFibre = parentAfterReturn;
                                            if (_fp > exitAtFp && _fp > 0)
                                            {
                                                frame = ref CurrentFrame;
                                                chunk = frame.Chunk;
                                                code = frame.Code;
                                                constants = frame.Constants;
                                                break;
                                            }
                                            _currentFibre = null;
                                            IsRunning = false;
                                            return InterpretResult.Ok;
                                        }
                                        // With no parent fibre, the per-run state (current fibre,
                                        // Self, event frame depth and _executingWebPageOpening) is
                                        // reset before returning.
                                        _currentFibre = null;
                                        _currentSelf = Value.NothingValue;
                                        _eventSelfFp = -1;
                                        _executingWebPageOpening = null;
                                        IsRunning = false;
                                        return InterpretResult.Ok;
                                    }
                                    Push(result);
                                    ReleaseValue(result);
                                    IsRunning = false;
                                    return InterpretResult.Ok;
                                }
                                else
                                {
                                    ReleaseStackRange(bp);
                                    Push(result);
                                    ReleaseValue(result);
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                }
                                break;
                            }

                            // --- Fused local arithmetic ---
                            case OpCode.GetLocalLocalAdd:
                            case OpCode.GetLocalLocalSubtract:
                            {
                                // Fused 'GetLocal a; GetLocal b; Add or Subtract'. The layout is a
                                // 2-byte slot A, a skipped byte, a 2-byte slot B and a skipped
                                // byte. Locals are read directly without counting, since the fast
                                // paths only produce value types; other operands are pushed and
                                // handled by jumping to the Add or Subtract case.
                                ushort slotA = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                ushort slotB = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                var a = _stack[frame.BP + slotA];
                                var b = _stack[frame.BP + slotB];
                                bool isAdd = op == OpCode.GetLocalLocalAdd;
                                if (a.IsInt && b.IsInt)
                                    _stack[_sp++] = Value.Int(isAdd ? a.AsInt + b.AsInt : a.AsInt - b.AsInt);
                                else if (a.IsIntegral && b.IsIntegral)
                                    _stack[_sp++] = IntegralValues.Binary(
                                        isAdd ? TokenType.Plus : TokenType.Minus, a, b);
                                else if (a.IsDouble && b.IsDouble)
                                    _stack[_sp++] = Value.Dbl(isAdd ? a.AsDouble + b.AsDouble : a.AsDouble - b.AsDouble);
                                else if (a.IsNumber && b.IsNumber)
                                    _stack[_sp++] = Value.Dbl(isAdd ? a.AsNumber + b.AsNumber : a.AsNumber - b.AsNumber);
                                else
                                {
                                    // Fall back to operator-overload path
                                    Push(a); Push(b);
                                    if (isAdd) goto case OpCode.Add; else goto case OpCode.Subtract;
                                }
                                break;
                            }
                            case OpCode.GetLocalLocalMultiply:
                            {
                                // Fused 'GetLocal a; GetLocal b; Multiply' with the same layout;
                                // non-number operands are pushed and handed to the Multiply case.
                                ushort slotA = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                ushort slotB = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                var a = _stack[frame.BP + slotA];
                                var b = _stack[frame.BP + slotB];
                                if (a.IsInt && b.IsInt) _stack[_sp++] = Value.Int(a.AsInt * b.AsInt);
                                else if (a.IsDouble && b.IsDouble) _stack[_sp++] = Value.Dbl(a.AsDouble * b.AsDouble);
                                else if (a.IsIntegral && b.IsIntegral)
                                    _stack[_sp++] = IntegralValues.Binary(TokenType.Star, a, b);
                                else if (a.IsNumber && b.IsNumber) _stack[_sp++] = Value.Dbl(a.AsNumber * b.AsNumber);
                                else { Push(a); Push(b); goto case OpCode.Multiply; }
                                break;
                            }
                            case OpCode.GetLocalLocalMultiplyAdd:
                            case OpCode.GetLocalLocalMultiplySubtract:
                            {
                                // Top of stack op= (slotA * slotB).
                                ushort slotA = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                ushort slotB = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP += 2;
                                ref Value accumulator = ref _stack[_sp - 1];
                                var a = _stack[frame.BP + slotA];
                                var b = _stack[frame.BP + slotB];
                                bool isAdd = op == OpCode.GetLocalLocalMultiplyAdd;
                                if (accumulator.IsInt && a.IsInt && b.IsInt)
                                {
                                    long product = a.AsInt * b.AsInt;
                                    accumulator = Value.Int(isAdd ? accumulator.AsInt + product : accumulator.AsInt - product);
                                }
                                else if (accumulator.IsIntegral && a.IsIntegral && b.IsIntegral)
                                {
                                    Value product = IntegralValues.Binary(TokenType.Star, a, b);
                                    accumulator = IntegralValues.Binary(
                                        isAdd ? TokenType.Plus : TokenType.Minus, accumulator, product);
                                }
                                else if (accumulator.IsDouble && a.IsDouble && b.IsDouble)
                                {
                                    double product = a.AsDouble * b.AsDouble;
                                    accumulator = Value.Dbl(isAdd ? accumulator.AsDouble + product : accumulator.AsDouble - product);
                                }
                                else if (accumulator.IsNumber && a.IsNumber && b.IsNumber)
                                {
                                    double product = a.AsNumber * b.AsNumber;
                                    accumulator = Value.Dbl(isAdd ? accumulator.AsNumber + product : accumulator.AsNumber - product);
                                }
                                else
                                {
                                    Push(a);
                                    Push(b);
                                    frame.IP -= 2;
                                }
                                break;
                            }

                            // --- Global collection indexed by a local ---
                            case OpCode.GetGlobalGetLocal0IndexGetArray:
                            case OpCode.GetGlobalGetLocal1IndexGetArray:
                            case OpCode.GetGlobalGetLocal2IndexGetArray:
                            case OpCode.GetGlobalGetLocal3IndexGetArray:
                            {
                                // Fused read of a global collection indexed by local 0 to 3. The
                                // four operand bytes are the global index and two skipped bytes;
                                // errors are reported at the instruction start, frame.IP - 5. A
                                // heap item goes through Push. For other collection kinds, the
                                // collection and index are pushed and execution resumes at offset
                                // 4, where the unfused indexing instruction must lie.
                                int instructionIp = frame.IP - 1;
                                ushort globalIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP += 2;
                                int indexSlot = op switch
                                {
                                    OpCode.GetGlobalGetLocal0IndexGetArray => 0,
                                    OpCode.GetGlobalGetLocal1IndexGetArray => 1,
                                    OpCode.GetGlobalGetLocal2IndexGetArray => 2,
                                    _ => 3
                                };
                                Value collection;
                                int[]? slotMap = chunk.GlobalSlotMap;
                                if (slotMap != null)
                                {
                                    int globalSlot = slotMap[globalIdx];
                                    collection = (uint)globalSlot < (uint)_globalSlotActive.Length && _globalSlotActive[globalSlot]
                                        ? _globalSlots[globalSlot]
                                        : GetGlobalSlow(chunk, constants, globalIdx, frame.IP - 2);
                                }
                                else
                                {
                                    collection = GetGlobalSlow(chunk, constants, globalIdx, frame.IP - 2);
                                }

                                var index = _stack[frame.BP + indexSlot];
                                if (collection.IsArray)
                                {
                                    if (!index.IsInt)
                                        ThrowRuntimeError(chunk, frame.IP - 5, "Array index must be an Integer.", ErrorCategory.TypeMismatch);
                                    var arr = collection.AsArray;
                                    int i = (int)index.AsInt;
                                    if (!arr.TryGetValue(index.AsInt, out Value item))
                                        ThrowRuntimeError(chunk, frame.IP - 5, $"Array index {index.AsInt} out of bounds (0..{arr.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                    if (item.IsValueType) _stack[_sp++] = item;
                                    else Push(item);
                                }
                                else if (collection.IsDictionary)
                                {
                                    var dict = collection.AsDictionary;
                                    if (!dict.TryGetValue(index, out Value item))
                                        ThrowRuntimeError(chunk, frame.IP - 5, $"Key '{index}' not found in dictionary.", ErrorCategory.KeyNotFound);
                                    if (item.IsValueType) _stack[_sp++] = item;
                                    else Push(item);
                                }
                                else
                                {
                                    Push(collection);
                                    Push(index);
                                    frame.IP = instructionIp + 4;
                                }
                                break;
                            }
                            case OpCode.GetGlobalGetLocalIndexGetArray:
                            {
                                // Same with a u16 local slot: global index, a skipped byte, slot,
                                // a skipped byte. Errors point at frame.IP - 7, the instruction
                                // start, and the fallback resumes at offset 6.
                                int instructionIp = frame.IP - 1;
                                ushort globalIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                ushort indexSlot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                Value collection;
                                int[]? slotMap = chunk.GlobalSlotMap;
                                if (slotMap != null)
                                {
                                    int globalSlot = slotMap[globalIdx];
                                    collection = (uint)globalSlot < (uint)_globalSlotActive.Length && _globalSlotActive[globalSlot]
                                        ? _globalSlots[globalSlot]
                                        : GetGlobalSlow(chunk, constants, globalIdx, frame.IP - 4);
                                }
                                else
                                {
                                    collection = GetGlobalSlow(chunk, constants, globalIdx, frame.IP - 4);
                                }

                                var index = _stack[frame.BP + indexSlot];
                                if (collection.IsArray)
                                {
                                    if (!index.IsInt)
                                        ThrowRuntimeError(chunk, frame.IP - 7, "Array index must be an Integer.", ErrorCategory.TypeMismatch);
                                    var arr = collection.AsArray;
                                    int i = (int)index.AsInt;
                                    if (!arr.TryGetValue(index.AsInt, out Value item))
                                        ThrowRuntimeError(chunk, frame.IP - 7, $"Array index {index.AsInt} out of bounds (0..{arr.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                    if (item.IsValueType) _stack[_sp++] = item;
                                    else Push(item);
                                }
                                else if (collection.IsDictionary)
                                {
                                    var dict = collection.AsDictionary;
                                    if (!dict.TryGetValue(index, out Value item))
                                        ThrowRuntimeError(chunk, frame.IP - 7, $"Key '{index}' not found in dictionary.", ErrorCategory.KeyNotFound);
                                    if (item.IsValueType) _stack[_sp++] = item;
                                    else Push(item);
                                }
                                else
                                {
                                    Push(collection);
                                    Push(index);
                                    frame.IP = instructionIp + 6;
                                }
                                break;
                            }
                            case OpCode.UpdateGlobalArrayLocalMultiplyAdd:
                            case OpCode.UpdateGlobalArrayLocalMultiplySubtract:
                            {
                                // globalArray[index] op= (factorA * factorB)
                                int instructionIp = frame.IP - 1;
                                ushort globalIdx = (ushort)((code[instructionIp + 1] << 8) | code[instructionIp + 2]);
                                ushort indexSlot = (ushort)((code[instructionIp + 4] << 8) | code[instructionIp + 5]);
                                ushort factorSlotA = (ushort)((code[instructionIp + 14] << 8) | code[instructionIp + 15]);
                                ushort factorSlotB = (ushort)((code[instructionIp + 17] << 8) | code[instructionIp + 18]);
                                bool isAdd = op == OpCode.UpdateGlobalArrayLocalMultiplyAdd;
                                frame.IP = instructionIp + 22;

                                Value arrVal;
                                int[]? slotMap = chunk.GlobalSlotMap;
                                if (slotMap != null)
                                {
                                    int globalSlot = slotMap[globalIdx];
                                    arrVal = (uint)globalSlot < (uint)_globalSlotActive.Length && _globalSlotActive[globalSlot]
                                        ? _globalSlots[globalSlot]
                                        : GetGlobalSlow(chunk, constants, globalIdx, instructionIp);
                                }
                                else
                                {
                                    arrVal = GetGlobalSlow(chunk, constants, globalIdx, instructionIp);
                                }
                                var indexValue = _stack[frame.BP + indexSlot];
                                var factorA = _stack[frame.BP + factorSlotA];
                                var factorB = _stack[frame.BP + factorSlotB];

                                if (!arrVal.IsArray || !indexValue.IsInt)
                                {
                                    Push(arrVal);
                                    Push(indexValue);
                                    frame.IP = instructionIp + 6;
                                }
                                else
                                {
                                    var arrN = arrVal.AsArray;
                                    int i = (int)indexValue.AsInt;
                                    if (!arrN.TryGetValue(indexValue.AsInt, out Value oldValue))
                                    {
                                        ThrowRuntimeError(chunk, instructionIp, $"Array index {indexValue.AsInt} out of bounds (0..{arrN.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                    }
                                    Value result;
                                    if (oldValue.IsInt && factorA.IsInt && factorB.IsInt)
                                    {
                                        long product = factorA.AsInt * factorB.AsInt;
                                        result = Value.Int(isAdd ? oldValue.AsInt + product : oldValue.AsInt - product);
                                    }
                                    else if (oldValue.IsDouble && factorA.IsDouble && factorB.IsDouble)
                                    {
                                        double product = factorA.AsDouble * factorB.AsDouble;
                                        result = Value.Dbl(isAdd ? oldValue.AsDouble + product : oldValue.AsDouble - product);
                                    }
                                    else if (oldValue.IsIntegral && factorA.IsIntegral && factorB.IsIntegral)
                                    {
                                        Value product = IntegralValues.Binary(TokenType.Star, factorA, factorB);
                                        result = IntegralValues.Binary(
                                            isAdd ? TokenType.Plus : TokenType.Minus, oldValue, product);
                                    }
                                    else if (oldValue.IsNumber && factorA.IsNumber && factorB.IsNumber)
                                    {
                                        double product = factorA.AsNumber * factorB.AsNumber;
                                        result = Value.Dbl(isAdd ? oldValue.AsNumber + product : oldValue.AsNumber - product);
                                    }
                                    else
                                    {
                                        Push(arrVal);
                                        Push(indexValue);
                                        frame.IP = instructionIp + 6;
                                        break;
                                    }
                                    ReleaseValue(oldValue);
                                    arrN[i] = result;
                                    RetainValue(result);
                                    if (result.IsValueType) _stack[_sp++] = result;
                                    else Push(result);
                                }
                                break;
                            }
                            case OpCode.UpdateGlobalArrayShortLocalIndexedMultiplyAdd:
                            {
                                // targetArray[index] += scale * sourceArray[index]
                                int instructionIp = frame.IP - 1;
                                ushort targetGlobal = (ushort)((code[instructionIp + 1] << 8) | code[instructionIp + 2]);
                                ushort indexSlot = (ushort)((code[instructionIp + 4] << 8) | code[instructionIp + 5]);
                                var scaleOp = (OpCode)code[instructionIp + 13];
                                int scaleSlot = scaleOp switch
                                {
                                    OpCode.GetLocal0 => 0,
                                    OpCode.GetLocal1 => 1,
                                    OpCode.GetLocal2 => 2,
                                    OpCode.GetLocal3 => 3,
                                    _ => -1
                                };
                                ushort sourceGlobal = (ushort)((code[instructionIp + 15] << 8) | code[instructionIp + 16]);
                                ushort sourceIndexSlot = (ushort)((code[instructionIp + 18] << 8) | code[instructionIp + 19]);
                                frame.IP = instructionIp + 24;
                                if (scaleSlot < 0 || sourceIndexSlot != indexSlot)
                                {
                                    Push(GetGlobalSlow(chunk, constants, targetGlobal, instructionIp));
                                    Push(_stack[frame.BP + indexSlot]);
                                    frame.IP = instructionIp + 6;
                                    break;
                                }

                                Value targetValue;
                                Value sourceValue;
                                int[]? slotMap = chunk.GlobalSlotMap;
                                if (slotMap != null)
                                {
                                    int targetSlot = slotMap[targetGlobal];
                                    targetValue = (uint)targetSlot < (uint)_globalSlotActive.Length && _globalSlotActive[targetSlot]
                                        ? _globalSlots[targetSlot]
                                        : GetGlobalSlow(chunk, constants, targetGlobal, instructionIp);
                                    int sourceSlot = slotMap[sourceGlobal];
                                    sourceValue = (uint)sourceSlot < (uint)_globalSlotActive.Length && _globalSlotActive[sourceSlot]
                                        ? _globalSlots[sourceSlot]
                                        : GetGlobalSlow(chunk, constants, sourceGlobal, instructionIp + 14);
                                }
                                else
                                {
                                    targetValue = GetGlobalSlow(chunk, constants, targetGlobal, instructionIp);
                                    sourceValue = GetGlobalSlow(chunk, constants, sourceGlobal, instructionIp + 14);
                                }
                                var indexValue = _stack[frame.BP + indexSlot];
                                var scale = _stack[frame.BP + scaleSlot];
                                if (!(targetValue.IsArray && sourceValue.IsArray) || !indexValue.IsInt)
                                {
                                    Push(targetValue);
                                    Push(indexValue);
                                    frame.IP = instructionIp + 6;
                                    break;
                                }

                                var targetArray = targetValue.AsArray;
                                var sourceArray = sourceValue.AsArray;
                                int i = (int)indexValue.AsInt;
                                // Both arrays are bounds-checked before anything is written, so a
                                // short source array leaves the target unchanged.
                                if (!targetArray.TryGetValue(indexValue.AsInt, out Value oldItem))
                                {
                                    ThrowRuntimeError(chunk, instructionIp, $"Array index {indexValue.AsInt} out of bounds (0..{targetArray.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                }
                                if (!sourceArray.TryGetValue(indexValue.AsInt, out Value sourceItem))
                                {
                                    ThrowRuntimeError(chunk, instructionIp + 14, $"Array index {indexValue.AsInt} out of bounds (0..{sourceArray.Count - 1}).", ErrorCategory.IndexOutOfRange);
                                }
                                Value result;
                                if (oldItem.IsInt && scale.IsInt && sourceItem.IsInt)
                                    result = Value.Int(oldItem.AsInt + scale.AsInt * sourceItem.AsInt);
                                else if (oldItem.IsDouble && scale.IsDouble && sourceItem.IsDouble)
                                    result = Value.Dbl(oldItem.AsDouble + scale.AsDouble * sourceItem.AsDouble);
                                else if (oldItem.IsIntegral && scale.IsIntegral && sourceItem.IsIntegral)
                                {
                                    Value product = IntegralValues.Binary(TokenType.Star, scale, sourceItem);
                                    result = IntegralValues.Binary(TokenType.Plus, oldItem, product);
                                }
                                else if (oldItem.IsNumber && scale.IsNumber && sourceItem.IsNumber)
                                    result = Value.Dbl(oldItem.AsNumber + scale.AsNumber * sourceItem.AsNumber);
                                else
                                {
                                    Push(targetValue);
                                    Push(indexValue);
                                    frame.IP = instructionIp + 6;
                                    break;
                                }
                                ReleaseValue(oldItem);
                                targetArray[i] = result;
                                RetainValue(result);
                                if (result.IsValueType) _stack[_sp++] = result;
                                else Push(result);
                                break;
                            }

                            // --- Local with constant operand ---
                            case OpCode.GetLocalConst:
                            {
                                // Fused 'GetLocal slot; Const idx' pushing the local and then the
                                // constant. Value-type locals with long or double constants are
                                // stored raw; any other case goes through Push and
                                // ConstantToValue.
                                ushort slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                ushort constIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var local = _stack[frame.BP + slot];
                                var constant = constants[constIdx];
                                if (local.IsValueType && constant is long longConstant)
                                {
                                    _stack[_sp++] = local;
                                    _stack[_sp++] = Value.Int(longConstant);
                                }
                                else if (local.IsValueType && constant is double doubleConstant)
                                {
                                    _stack[_sp++] = local;
                                    _stack[_sp++] = Value.Dbl(doubleConstant);
                                }
                                else
                                {
                                    Push(local);
                                    Push(ConstantToValue(constant));
                                }
                                break;
                            }
                            case OpCode.GetLocal0Const:
                            case OpCode.GetLocal1Const:
                            {
                                // Same fused pair for locals 0 and 1; only the Const opcode byte
                                // is skipped before the constant index.
                                int slot = op == OpCode.GetLocal0Const ? 0 : 1;
                                frame.IP++;
                                ushort constIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var local = _stack[frame.BP + slot];
                                var constant = constants[constIdx];
                                if (local.IsValueType && constant is long longConstant)
                                {
                                    _stack[_sp++] = local;
                                    _stack[_sp++] = Value.Int(longConstant);
                                }
                                else if (local.IsValueType && constant is double doubleConstant)
                                {
                                    _stack[_sp++] = local;
                                    _stack[_sp++] = Value.Dbl(doubleConstant);
                                }
                                else
                                {
                                    Push(local);
                                    Push(ConstantToValue(constant));
                                }
                                break;
                            }
                            case OpCode.GetLocalConstLess:
                            case OpCode.GetLocal0ConstLess:
                            case OpCode.GetLocal1ConstLess:
                            {
                                // Fused 'GetLocal; Const; Less'. With an Int local and a long
                                // constant, when the next opcode is And the Bool is never pushed:
                                // And is consumed with its signed 16-bit offset and the jump is
                                // taken when the test is false, so local 5 and limit 3 jump.
                                // Otherwise the Bool is pushed. Mixed kinds compare through
                                // ConstantToValue, and non-numbers fall to the Less case with both
                                // values pushed.
                                int slot;
                                if (op == OpCode.GetLocalConstLess)
                                {
                                    slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                    frame.IP += 2;
                                }
                                else
                                {
                                    slot = op == OpCode.GetLocal0ConstLess ? 0 : 1;
                                }
                                frame.IP++;
                                ushort constIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                var local = _stack[frame.BP + slot];
                                var constant = constants[constIdx];
                                if (local.IsInt && constant is long limit)
                                {
                                    bool isLess = local.AsInt < limit;
                                    if (code[frame.IP] == (byte)OpCode.And)
                                    {
                                        frame.IP++;
                                        short offset = (short)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                        frame.IP += 2;
                                        if (!isLess)
                                            frame.IP += offset;
                                        break;
                                    }
                                    _stack[_sp++] = Value.Bool(isLess);
                                }
                                else if (local.IsDouble && constant is double doubleLimit)
                                {
                                    _stack[_sp++] = Value.Bool(local.AsDouble < doubleLimit);
                                }
                                else
                                {
                                    var constantValue = ConstantToValue(constant);
                                    if (local.IsIntegral && constantValue.IsIntegral)
                                        _stack[_sp++] = Value.Bool(local.AsIntegral < constantValue.AsIntegral);
                                    else if (local.IsNumber && constantValue.IsNumber)
                                        _stack[_sp++] = Value.Bool(local.AsNumber < constantValue.AsNumber);
                                    else
                                    {
                                        Push(local);
                                        Push(constantValue);
                                        goto case OpCode.Less;
                                    }
                                }
                                break;
                            }
                            case OpCode.GetLocalConstSubtract:
                            case OpCode.GetLocal0ConstSubtract:
                            case OpCode.GetLocal1ConstSubtract:
                            {
                                // Fused 'GetLocal; Const; Subtract' pushing local - constant, so
                                // local 10 and constant 3 give 7; non-numbers are pushed and fall
                                // to the Subtract case.
                                int slot;
                                if (op == OpCode.GetLocalConstSubtract)
                                {
                                    slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                    frame.IP += 2;
                                }
                                else
                                {
                                    slot = op == OpCode.GetLocal0ConstSubtract ? 0 : 1;
                                }
                                frame.IP++;
                                ushort constIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                var local = _stack[frame.BP + slot];
                                var constant = constants[constIdx];
                                if (local.IsInt && constant is long longConstant)
                                {
                                    _stack[_sp++] = Value.Int(local.AsInt - longConstant);
                                }
                                else if (local.IsDouble && constant is double doubleConstant)
                                {
                                    _stack[_sp++] = Value.Dbl(local.AsDouble - doubleConstant);
                                }
                                else
                                {
                                    var constantValue = ConstantToValue(constant);
                                    if (local.IsIntegral && constantValue.IsIntegral)
                                        _stack[_sp++] = IntegralValues.Binary(TokenType.Minus, local, constantValue);
                                    else if (local.IsNumber && constantValue.IsNumber)
                                        _stack[_sp++] = Value.Dbl(local.AsNumber - constantValue.AsNumber);
                                    else
                                    {
                                        Push(local);
                                        Push(constantValue);
                                        goto case OpCode.Subtract;
                                    }
                                }
                                break;
                            }
                            case OpCode.GetLocalConstPower:
                            case OpCode.GetLocal0ConstPower:
                            case OpCode.GetLocal1ConstPower:
                            {
                                // Fused 'GetLocal; Const; Power', always yielding a Double; a long
                                // constant is converted to double first, so 3 ^ 2 gives 9.0.
                                // Non-numbers fall to the Power case.
                                int slot;
                                if (op == OpCode.GetLocalConstPower)
                                {
                                    slot = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                    frame.IP += 2;
                                }
                                else
                                {
                                    slot = op == OpCode.GetLocal0ConstPower ? 0 : 1;
                                }
                                frame.IP++;
                                ushort constIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                frame.IP++;
                                var bv = _stack[frame.BP + slot];
                                object cVal = constants[constIdx];
                                if (bv.IsDouble && cVal is double cD)
                                    _stack[_sp++] = Value.Dbl(cD == 0.5 ? Math.Sqrt(bv.AsDouble) : Math.Pow(bv.AsDouble, cD));
                                else if (bv.IsInt && cVal is long cL)
                                {
                                    double exponent = cL;
                                    _stack[_sp++] = Value.Dbl(exponent == 0.5 ? Math.Sqrt((double)bv.AsInt) : Math.Pow((double)bv.AsInt, exponent));
                                }
                                else if (bv.IsNumber && cVal is long or double)
                                {
                                    double cDD = cVal is long cL2 ? cL2 : (double)cVal;
                                    double baseValue = bv.AsNumber;
                                    _stack[_sp++] = Value.Dbl(cDD == 0.5 ? Math.Sqrt(baseValue) : Math.Pow(baseValue, cDD));
                                }
                                else { Push(bv); Push(ConstantToValue(cVal)); goto case OpCode.Power; }
                                break;
                            }
                            case OpCode.GetLocal0GetProperty:
                            {
                                // Fused 'GetLocal0; GetProperty' on the frame's slot 0. The cache
                                // is keyed one byte past this opcode, the offset the unfused
                                // GetProperty would use. Objects try the cache, a field slot, a
                                // user getter, native getters up the chain, then a bound method;
                                // native getters here are invoked directly rather than through
                                // CallNativeFunction.
                                frame.IP++;
                                int propertyIp = frame.IP;
                                ushort nameIdx = (ushort)((code[frame.IP] << 8) | code[frame.IP + 1]);
                                frame.IP += 2;
                                var self = _stack[frame.BP];
                                if (self.Type == TelsarenType.Object)
                                {
                                    var obj = (TelsarenInstance)self.UnsafeReference!;
                                    ref var cache = ref chunk.PropertyInlineCaches[propertyIp];
                                    if (cache.ReceiverClass == obj.Class && cache.Kind == PropertyCacheKind.Field)
                                    {
                                        var fieldValue = obj.GetFieldByIndex(cache.FieldSlot);
                                        if (fieldValue.IsValueType) _stack[_sp++] = fieldValue;
                                        else Push(fieldValue);
                                    }
                                    else
                                    {
                                        var name = (string)constants[nameIdx];
                                        if (obj.Class.FieldSlots.TryGetValue(name, out int fieldSlot))
                                        {
                                            var fieldValue = obj.GetFieldByIndex(fieldSlot);
                                            Push(fieldValue);
                                            UpdatePropertyInlineCache(chunk, propertyIp, obj.Class, fieldSlot);
                                        }
                                        else if (obj.Class.TryGetMethod("$get_" + name + "/", out var getter))
                                        {
                                            // The getter needs the receiver on the stack in its
                                            // callee slot, so self is pushed before the call.
                                            Push(self);
                                            CallClosure(getter!, 0, chunk, frame.IP - 3);
                                            frame = ref CurrentFrame;
                                            chunk = frame.Chunk;
                                            code = frame.Code;
                                            constants = frame.Constants;
                                        }
                                        else
                                        {
                                            for (var nativeCls = obj.Class; nativeCls != null; nativeCls = nativeCls.Superclass)
                                            {
                                                if (_nativePropertyGetters.TryGetValue(nativeCls.Name + "." + name, out var nativeGetter))
                                                {
                                                    RejectNativePropertyGetterDuringReadOnlyDebuggerEvaluation();
                                                    Push(self);
                                                    ReadOnlySpan<Value> propertyArgs = new(_stack, _sp - 1, 1);
                                                    var propertyValue = nativeGetter(this, propertyArgs);
                                                    Pop();
                                                    Push(propertyValue);
                                                    goto nextInstruction;
                                                }
                                            }
                                            if (obj.Class.TryGetMethodByBaseName(name, out var boundCandidate, out _))
                                            {
                                                Push(Value.BoundMethod(CreateBoundMethod(self, boundCandidate!)));
                                                break;
                                            }
                                            ThrowRuntimeError(chunk, frame.IP - 3, MissingInstancePropertyMessage(obj, name));
                                        }
                                    }
                                }
                                else
                                {
                                    // Non-object values are pushed first so a native getter can
                                    // receive them as a one-element span; without a getter this is
                                    // an error.
                                    if (self.IsValueType) _stack[_sp++] = self;
                                    else Push(self);
                                    var name = (string)constants[nameIdx];
                                    var receiverTypeName = GetValueTypeName(self);
                                    if (receiverTypeName != null &&
                                        _nativePropertyGetters.TryGetValue(receiverTypeName + "." + name, out var nativeGetter))
                                    {
                                        RejectNativePropertyGetterDuringReadOnlyDebuggerEvaluation();
                                        ReadOnlySpan<Value> propertyArgs = new(_stack, _sp - 1, 1);
                                        var propertyValue = nativeGetter(this, propertyArgs);
                                        Pop();
                                        Push(propertyValue);
                                    }
                                    else
                                        ThrowPropertyGetRequiresInstance(chunk, frame.IP - 3, self, name);
                                }
                                break;
                            }
                            default:
                                // An opcode byte with no case is reported as unimplemented at its
                                // own offset.
                                ThrowRuntimeError(chunk, frame.IP - 1, $"Unimplemented opcode: {op}.");
                                break;
                        }

                        // Target of the goto statements that leave nested lookup loops; it ends
                        // the current instruction.
                        nextInstruction:;
                    } // end fast-path while(true)
                }
                catch (InvalidCastException ice)
                {
                    // A dynamically-invoked method can throw a raw CLR InvalidCastException
                    // (for example from arg.AsString). Surface it as a typed type-mismatch
                    // runtime error instead of crashing the process.
                    var typed = CreateInternalTypeMismatchError(ice);
                    // Re-enter the try block so the error meets the same script handler search
                    // and fibre routing as any other runtime error.
                    pendingError = typed;
                    continue;
                }
                catch (RuntimeError e)
                {
                    // Every RuntimeError raised while interpreting lands here, whether from
                    // ThrowRuntimeError, the Throw opcode, Await or a called function; the origin
                    // is preserved and the debugger notified before any handler is chosen.
                    PreserveRuntimeErrorOrigin(e);
                    NotifyDebuggerOfException(e);
                    // Check if there is an active exception handler that can catch this runtime error
                    bool handledByVmHandler =
                        _handlerCount > 0 &&
                        _handlers[_handlerCount - 1].FramePointer > exitAtFp;
                    if (handledByVmHandler)
                    {
                        // TakeCaughtExceptionOwned turns the error into the script value handed to
                        // the catch block. The unwinding matches the Throw opcode's, and the
                        // release sits in finally so the value's reference is dropped even if
                        // unwinding throws.
                        var exVal = TakeCaughtExceptionOwned(e);
                        var handler = _handlers[--_handlerCount];
                        try
                        {
                            RestoreEventContextDepth(handler.EventContextDepth);
                            CloseUpvalues(handler.StackPointer);
                            _fp = handler.FramePointer;
                            ReleaseStackRange(handler.StackPointer);
                            Push(exVal);
                        }
                        finally { ReleaseValue(exVal); }
                        _frames[_fp - 1].IP = handler.CatchIP;
                        frame = ref CurrentFrame;
                        chunk = frame.Chunk;
                        code = frame.Code;
                        constants = frame.Constants;
                        continue;
                    }

                    // If a fibre fails, route the error into its Task rather than
                    // poisoning the main VM.
                    var failingFibre = _currentFibre;
                    // A fibre with a Task takes the error instead of the VM: its upvalues are
                    // closed, its stack discarded, the fibre retired as Faulted and its Task
                    // faulted with the error.
                    if (failingFibre != null && failingFibre.Task is TelsarenTask failedTask)
                    {
                        var parentFibre = failingFibre.ParentFibre;
                        failingFibre.ParentFibre = null;
                        if (_openUpvalues != null) CloseUpvalues(0);
                        ReleaseStackRange(0);
                        RetireTaskFibre(failingFibre, failedTask, FibreState.Faulted);
                        FaultTaskOwned(failedTask, e);
                        if (parentFibre != null)
                        {
                            // The parent fibre resumes; the loop continues in it only when it has
                            // frames inside this Run and is not returnOnParentFibre, otherwise
                            // this Run returns Ok.
                            LoadStateFromFibre(parentFibre);
                            parentFibre.State = FibreState.Running;
                            _currentFibre = parentFibre;
                            if (_fp > exitAtFp && _fp > 0)
                            {
                                // Continue with the fibre that resumed the faulted one,
                                // unless control must return to the caller's parent fibre.
                                if (!ReferenceEquals(parentFibre, returnOnParentFibre))
                                {
                                    frame = ref CurrentFrame;
                                    chunk = frame.Chunk;
                                    code = frame.Code;
                                    constants = frame.Constants;
                                    continue;
                                }
                            }
                            IsRunning = false;
                            return InterpretResult.Ok;
                        }
                        // With no parent fibre, frames, handlers, open upvalues, Self, event frame
                        // depth and current fibre are reset, and the error is still reported
                        // below.
                        _fp = 0;
                        _handlerCount = 0;
                        _openUpvalues = null;
                        _currentSelf = Value.NothingValue;
                        _eventSelfFp = -1;
                        _currentFibre = null;
                    }

                    // Unhandled: the run stops, the error is reported, and RuntimeError is
                    // returned.
                    IsRunning = false;
                    ReportRuntimeError(e);
                    return InterpretResult.RuntimeError;
                }
            }
        }
    }
}
