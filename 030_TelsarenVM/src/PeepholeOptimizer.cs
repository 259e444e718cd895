/*
 * Fuses common bytecode sequences in a compiled chunk into single superinstructions. Only the
 * first opcode byte of each sequence is overwritten; every later opcode and operand byte stays
 * where it was, so code length and jump offsets keep their meaning. Optimize steps through
 * instructions with InstructionSize. Before each pass it asks BuildJumpTargets for every absolute
 * branch destination, and HasJumpTargetInRange rejects a fusion when a destination falls inside
 * the span after its first byte. Passes repeat until one makes no rewrite, so patterns built from
 * already fused opcodes, such as whole array-update statements, are caught on later passes.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Optional static peephole pass over the emitted chunk.
/// Does not touch line tables or constants beyond skipping instruction operand walks.
/// </summary>
internal static class PeepholeOptimizer
{
    /// <summary>Rewrite bytecode in place; preserves instruction stream length invariants per site.</summary>
    public static void Optimize(Chunk chunk)
    {
        List<byte> code = chunk.Code;
        List<object> constants = chunk.Constants;
        // Chunks shorter than six bytes are returned untouched, so even a four-byte fusion such as
        // LoadLocal0 followed by Constant is not applied to them.
        if (code.Count < 6) return;
        bool changed;
        do
        {
            changed = false;
            // Targets are rebuilt at the start of every pass because the previous pass may have
            // turned sequences into fused opcodes; InstructionSize gives their full spans, so the
            // walk still lands only on instruction starts.
            HashSet<int> jumpTargets = BuildJumpTargets(code, constants);
            int offset = 0;
            while (offset < code.Count)
            {
                var op = (OpCode)code[offset];
                // Only the fallback at the bottom of the loop advances by size; each successful
                // fusion instead jumps past the whole fused span.
                int size = InstructionSize(op, code, constants, offset);

                // LoadLocal is three bytes (opcode plus u16 slot), so a following LoadLocal starts
                // at offset + 3 and the operator after two of them sits at offset + 6.
                if (op == OpCode.LoadLocal && offset + size < code.Count)
                {
                    var next = (OpCode)code[offset + size];

                    // LoadLocal a; LoadLocal b; Add / Subtract / Multiply (interior must not be a jump target)
                    if (next == OpCode.LoadLocal && offset + 7 <= code.Count)
                    {
                        // Example: LoadLocal a at 20, LoadLocal b at 23, Add at 26; the bytes
                        // 20..26 become AddLocalLocal, whose InstructionSize of 7 covers exactly
                        // that span, and scanning resumes at 27.
                        int binOff = offset + 6;
                        var bin = (OpCode)code[binOff];
                        // The jump check starts at offset + 1: a branch to the first byte still
                        // enters the fused instruction at its start, but a branch to the second
                        // LoadLocal or to the operator would land inside it.
                        if ((bin == OpCode.Add || bin == OpCode.Subtract)
                            && !HasJumpTargetInRange(jumpTargets, offset + 1, binOff + 1))
                        {
                            // Only this opcode byte changes; the second LoadLocal and both slot
                            // operands remain as bytes inside the fused span.
                            code[offset] = bin == OpCode.Add ? (byte)OpCode.AddLocalLocal : (byte)OpCode.SubtractLocalLocal;
                            changed = true;
                            offset = binOff + 1;
                            continue;
                        }

                        // When Multiply is followed by Add or Subtract the accumulate is fused
                        // too; otherwise the seven-byte MultiplyLocalLocal form is used.
                        if (bin == OpCode.Multiply
                            && !HasJumpTargetInRange(jumpTargets, offset + 1, binOff + 1))
                        {
                            // LoadLocal a; LoadLocal b; Multiply; Add / Subtract (multiply-accumulate)
                            if (binOff + 1 < code.Count)
                            {
                                var acc = (OpCode)code[binOff + 1];
                                // Taking the accumulating operator extends the span to eight bytes
                                // (3 + 3 + 1 + 1), the size InstructionSize gives
                                // MultiplyAddLocalLocal and MultiplySubtractLocalLocal, and the
                                // jump-free range grows by one byte with it.
                                if ((acc == OpCode.Add || acc == OpCode.Subtract)
                                    && !HasJumpTargetInRange(jumpTargets, offset + 1, binOff + 2))
                                {
                                    code[offset] = acc == OpCode.Add ? (byte)OpCode.MultiplyAddLocalLocal : (byte)OpCode.MultiplySubtractLocalLocal;
                                    changed = true;
                                    offset = binOff + 2;
                                    continue;
                                }
                            }

                            // Reached when no Add or Subtract follows the Multiply, when the
                            // Multiply ends the code, or when a jump lands on that operator; only
                            // the first seven bytes are fused.
                            code[offset] = (byte)OpCode.MultiplyLocalLocal;
                            changed = true;
                            offset = binOff + 1;
                            continue;
                        }
                    }

                    // LoadLocal x; Constant k [; Less / Subtract / Equal]
                    if (next == OpCode.Constant && offset + 6 <= code.Count
                        && !HasJumpTargetInRange(jumpTargets, offset + 1, offset + 6))
                    {
                        // LoadLocal plus Constant fill six bytes; an optional Less, Subtract or
                        // Equal follows directly at offset + 6, and choosing it adds one byte to
                        // both the span and the jump-free range.
                        int afterConst = offset + 6;
                        if (afterConst < code.Count)
                        {
                            var nxtOp = (OpCode)code[afterConst];
                            if (nxtOp == OpCode.Less && afterConst + 1 <= code.Count
                                && !HasJumpTargetInRange(jumpTargets, offset + 1, afterConst + 1))
                            {
                                // Each operator form covers seven bytes (3 + 3 + 1), matching
                                // InstructionSize for the three LoadLocalConstant operator
                                // opcodes.
                                code[offset] = (byte)OpCode.LoadLocalConstantLess;
                                changed = true;
                                offset = afterConst + 1;
                                continue;
                            }

                            if (nxtOp == OpCode.Subtract && afterConst + 1 <= code.Count
                                && !HasJumpTargetInRange(jumpTargets, offset + 1, afterConst + 1))
                            {
                                code[offset] = (byte)OpCode.LoadLocalConstantSubtract;
                                changed = true;
                                offset = afterConst + 1;
                                continue;
                            }

                            if (nxtOp == OpCode.Equal && afterConst + 1 <= code.Count
                                && !HasJumpTargetInRange(jumpTargets, offset + 1, afterConst + 1))
                            {
                                code[offset] = (byte)OpCode.LoadLocalConstantEqual;
                                changed = true;
                                offset = afterConst + 1;
                                continue;
                            }
                        }

                        // Fallback when no listed operator follows, when the constant ends the
                        // code, or when a jump lands on the operator: only the six-byte load pair
                        // is fused.
                        code[offset] = (byte)OpCode.LoadLocalConstant;
                        changed = true;
                        offset = afterConst;
                        continue;
                    }
                }

                // LoadLocal0; LoadProperty p
                if (op == OpCode.LoadLocal0 && offset + 1 < code.Count)
                {
                    // LoadLocal0 is one byte and LoadProperty three, so LoadLocal0Property spans
                    // offset through offset + 3 and scanning resumes at offset + 4.
                    var next = (OpCode)code[offset + 1];
                    if (next == OpCode.LoadProperty && offset + 4 <= code.Count
                        && !HasJumpTargetInRange(jumpTargets, offset + 1, offset + 4))
                    {
                        code[offset] = (byte)OpCode.LoadLocal0Property;
                        changed = true;
                        offset += 4;
                        continue;
                    }
                }

                // LoadGlobal g; LoadLocal i; IndexGet / ArrayGet → element load, plus whole-statement fusions on top of it
                if (op == OpCode.LoadGlobal && offset + size < code.Count)
                {
                    // LoadGlobal is three bytes, so next is the instruction at offset + 3.
                    var next = (OpCode)code[offset + size];
                    if (next == OpCode.LoadLocal)
                    {
                        // A three-byte LoadLocal after LoadGlobal puts the following instruction
                        // at offset + 6. If an earlier pass has already fused a g[i] read there,
                        // this LoadGlobal and LoadLocal are the target of a candidate g[i] = ...
                        // statement checked below.
                        int elemOff = offset + size + 3;
                        if (elemOff < code.Count && code[elemOff] == (byte)OpCode.LoadGlobalIndexLocal)
                        {
                            // Operands are big-endian u16 values. A fused LoadGlobalIndexLocal
                            // keeps its original bytes, so its global index is still at elemOff +
                            // 1..2 and its local slot at elemOff + 4..5, behind the untouched
                            // LoadLocal opcode at elemOff + 3.
                            ushort global = (ushort)((code[offset + 1] << 8) | code[offset + 2]);
                            ushort local = (ushort)((code[offset + 4] << 8) | code[offset + 5]);
                            ushort elemGlobal = (ushort)((code[elemOff + 1] << 8) | code[elemOff + 2]);
                            ushort elemLocal = (ushort)((code[elemOff + 4] << 8) | code[elemOff + 5]);
                            int afterElem = elemOff + 7;
                            // The statement forms apply only when the written and the read element
                            // use the same global and the same local slot; the bounds test also
                            // makes afterElem safe to read.
                            bool sameElement = global == elemGlobal && local == elemLocal && afterElem < code.Count;

                            // g[i] = g[i] ± a * b
                            if (sameElement)
                            {
                                var mac = (OpCode)code[afterElem];
                                // Both inner fusions lie at higher offsets than this one, so
                                // within one pass they are not yet present when this offset is
                                // scanned; the do/while loop brings the scan back to find them.
                                if (mac == OpCode.MultiplyAddLocalLocal || mac == OpCode.MultiplySubtractLocalLocal)
                                {
                                    // Layout: LoadGlobal 3 + LoadLocal 3 + LoadGlobalIndexLocal 7
                                    // + multiply-accumulate 8 puts ArraySet at offset + 21, so the
                                    // fused statement is 22 bytes, the size InstructionSize gives
                                    // both GlobalIndexMultiplyAddStore and
                                    // GlobalIndexMultiplySubtractStore.
                                    int storeOff = afterElem + 8;
                                    if (storeOff < code.Count && code[storeOff] == (byte)OpCode.ArraySet
                                        && !HasJumpTargetInRange(jumpTargets, offset + 1, storeOff + 1))
                                    {
                                        code[offset] = mac == OpCode.MultiplyAddLocalLocal ? (byte)OpCode.GlobalIndexMultiplyAddStore : (byte)OpCode.GlobalIndexMultiplySubtractStore;
                                        changed = true;
                                        offset = storeOff + 1;
                                        continue;
                                    }
                                }
                            }

                            // g[i] = g[i] + s * h[i]
                            if (sameElement)
                            {
                                var scale = (OpCode)code[afterElem];
                                // The range test accepts opcodes whose values lie between
                                // LoadLocal0 and LoadLocal3 as the one-byte load of the scale s.
                                if (scale >= OpCode.LoadLocal0 && scale <= OpCode.LoadLocal3)
                                {
                                    int otherOff = afterElem + 1;
                                    if (otherOff < code.Count && code[otherOff] == (byte)OpCode.LoadGlobalIndexLocal)
                                    {
                                        // Only the index slot of the second element load is
                                        // compared, not its global, so h may be any global array
                                        // read with the same index i.
                                        ushort otherLocal = (ushort)((code[otherOff + 4] << 8) | code[otherOff + 5]);
                                        // Layout: 3 + 3 + 7 + 1 + 7 puts Multiply at offset + 21,
                                        // Add at offset + 22 and ArraySet at offset + 23, giving
                                        // the 24-byte GlobalIndexScaledAddStore span.
                                        int tailOff = otherOff + 7;
                                        if (otherLocal == local && tailOff + 2 < code.Count
                                            && code[tailOff] == (byte)OpCode.Multiply
                                            && code[tailOff + 1] == (byte)OpCode.Add
                                            && code[tailOff + 2] == (byte)OpCode.ArraySet
                                            && !HasJumpTargetInRange(jumpTargets, offset + 1, tailOff + 3))
                                        {
                                            code[offset] = (byte)OpCode.GlobalIndexScaledAddStore;
                                            changed = true;
                                            offset = tailOff + 3;
                                            continue;
                                        }
                                    }
                                }
                            }
                        }

                        // Plain element read when no statement fusion applies: LoadGlobal,
                        // LoadLocal and a one-byte IndexGet or ArrayGet become the seven-byte
                        // LoadGlobalIndexLocal that later passes build statements from.
                        if (elemOff < code.Count
                            && (code[elemOff] == (byte)OpCode.IndexGet || code[elemOff] == (byte)OpCode.ArrayGet)
                            && !HasJumpTargetInRange(jumpTargets, offset + 1, elemOff + 1))
                        {
                            code[offset] = (byte)OpCode.LoadGlobalIndexLocal;
                            changed = true;
                            offset = elemOff + 1;
                            continue;
                        }
                    }

                    // LoadGlobal g; LoadLocal0..3; IndexGet / ArrayGet
                    if (next >= OpCode.LoadLocal0 && next <= OpCode.LoadLocal3)
                    {
                        // With a one-byte slot load the element opcode sits at offset + 4, so each
                        // LoadGlobalIndexLocal0..3 form spans five bytes.
                        int elemOff = offset + size + 1;
                        if (elemOff < code.Count
                            && (code[elemOff] == (byte)OpCode.IndexGet || code[elemOff] == (byte)OpCode.ArrayGet)
                            && !HasJumpTargetInRange(jumpTargets, offset + 1, elemOff + 1))
                        {
                            code[offset] = next switch
                            {
                                OpCode.LoadLocal0 => (byte)OpCode.LoadGlobalIndexLocal0,
                                OpCode.LoadLocal1 => (byte)OpCode.LoadGlobalIndexLocal1,
                                OpCode.LoadLocal2 => (byte)OpCode.LoadGlobalIndexLocal2,
                                OpCode.LoadLocal3 => (byte)OpCode.LoadGlobalIndexLocal3,
                                _ => code[offset],
                            };
                            changed = true;
                            offset = elemOff + 1;
                            continue;
                        }
                    }
                }

                // LoadLocal0 / LoadLocal1; Constant k [; Less / Subtract / Equal] (only slots 0 and 1 have fused forms)
                if (op >= OpCode.LoadLocal0 && op <= OpCode.LoadLocal3 && offset + 1 < code.Count)
                {
                    // Slot loads are one byte, so Constant starts at offset + 1 and any operator
                    // at offset + 4. For slots 2 and 3 every switch writes the opcode back
                    // unchanged, so the != (byte)op test falls through to the next form and
                    // finally to the plain advance by size.
                    var next = (OpCode)code[offset + 1];
                    if (next == OpCode.Constant && offset + 4 <= code.Count
                        && !HasJumpTargetInRange(jumpTargets, offset + 1, offset + 4))
                    {
                        int afterConst = offset + 4;
                        if (afterConst < code.Count)
                        {
                            var nxtOp = (OpCode)code[afterConst];
                            if (nxtOp == OpCode.Less && afterConst + 1 <= code.Count
                                && !HasJumpTargetInRange(jumpTargets, offset + 1, afterConst + 1))
                            {
                                // Example: LoadLocal1 at 50, Constant at 51 and Less at 54 become
                                // LoadLocal1ConstantLess covering 50..54 (size 5), and scanning
                                // resumes at 55.
                                code[offset] = op switch
                                {
                                    OpCode.LoadLocal0 => (byte)OpCode.LoadLocal0ConstantLess,
                                    OpCode.LoadLocal1 => (byte)OpCode.LoadLocal1ConstantLess,
                                    _ => code[offset],
                                };
                                if (code[offset] != (byte)op)
                                {
                                    changed = true;
                                    offset = afterConst + 1;
                                    continue;
                                }
                            }

                            if (nxtOp == OpCode.Subtract && afterConst + 1 <= code.Count
                                && !HasJumpTargetInRange(jumpTargets, offset + 1, afterConst + 1))
                            {
                                code[offset] = op switch
                                {
                                    OpCode.LoadLocal0 => (byte)OpCode.LoadLocal0ConstantSubtract,
                                    OpCode.LoadLocal1 => (byte)OpCode.LoadLocal1ConstantSubtract,
                                    _ => code[offset],
                                };
                                if (code[offset] != (byte)op)
                                {
                                    changed = true;
                                    offset = afterConst + 1;
                                    continue;
                                }
                            }

                            if (nxtOp == OpCode.Equal && afterConst + 1 <= code.Count
                                && !HasJumpTargetInRange(jumpTargets, offset + 1, afterConst + 1))
                            {
                                code[offset] = op switch
                                {
                                    OpCode.LoadLocal0 => (byte)OpCode.LoadLocal0ConstantEqual,
                                    OpCode.LoadLocal1 => (byte)OpCode.LoadLocal1ConstantEqual,
                                    _ => code[offset],
                                };
                                if (code[offset] != (byte)op)
                                {
                                    changed = true;
                                    offset = afterConst + 1;
                                    continue;
                                }
                            }
                        }

                        // Used when the operator is missing, is at the end of the code, or has a
                        // jump onto it: only the four-byte slot load and constant are fused, and
                        // only for a slot that has a fused form.
                        code[offset] = op switch
                        {
                            OpCode.LoadLocal0 => (byte)OpCode.LoadLocal0Constant,
                            OpCode.LoadLocal1 => (byte)OpCode.LoadLocal1Constant,
                            _ => code[offset],
                        };
                        if (code[offset] != (byte)op)
                        {
                            changed = true;
                            offset = afterConst;
                            continue;
                        }
                    }
                }

                // No pattern matched, or a jump target blocked every candidate, so step over this
                // instruction and its operands.
                offset += size;
            }
        }
        while (changed);
    }

    /// <summary>
    /// Walks the code from offset 0 and collects the absolute destination of every branch. Operands
    /// are big-endian u16 distances: forward forms add them to the offset just past the
    /// instruction, and backward forms (Loop, ForLoop variants) subtract them. A branch whose
    /// operand bytes run past the end of the code is not recorded.
    /// </summary>
    private static HashSet<int> BuildJumpTargets(List<byte> code, List<object> constants)
    {
        var targets = new HashSet<int>();
        int offset = 0;
        while (offset < code.Count)
        {
            var op = (OpCode)code[offset];
            switch (op)
            {
                case OpCode.Jump:
                case OpCode.JumpIfFalse:
                case OpCode.JumpIfTrue:
                case OpCode.JumpIfNothing:
                case OpCode.JumpIfNotNothing:
                    if (offset + 2 < code.Count)
                    {
                        // Example: Jump at 10 with operand 0x0005 targets 10 + 3 + 5 = 18.
                        ushort jump = (ushort)((code[offset + 1] << 8) | code[offset + 2]);
                        targets.Add(offset + 3 + jump);
                    }
                    break;
                case OpCode.Loop:
                    if (offset + 2 < code.Count)
                    {
                        // Example: Loop at 40 with operand 20 targets 40 + 3 - 20 = 23.
                        ushort backAddr = (ushort)((code[offset + 1] << 8) | code[offset + 2]);
                        targets.Add(offset + 3 - backAddr);
                    }
                    break;
                case OpCode.ForPrepareUp:
                case OpCode.ForPrepareDown:
                    // The ForPrepare forms are seven bytes with the distance in their last two
                    // bytes, so the target is measured from offset + 7.
                    if (offset + 6 < code.Count)
                    {
                        ushort j = (ushort)((code[offset + 5] << 8) | code[offset + 6]);
                        targets.Add(offset + 7 + j);
                    }
                    break;
                case OpCode.ForLoopUp:
                case OpCode.ForLoopDown:
                    // ForLoopUp and ForLoopDown are five bytes and jump backward from offset + 5
                    // by the distance in bytes 3 and 4.
                    if (offset + 4 < code.Count)
                    {
                        ushort j2 = (ushort)((code[offset + 3] << 8) | code[offset + 4]);
                        targets.Add(offset + 5 - j2);
                    }
                    break;
                case OpCode.ForPrepareStep:
                case OpCode.ForPrepareStepDown:
                    // The stepped forms are two bytes longer: ForPrepareStep is nine bytes with
                    // its forward distance at 7..8, and ForLoopStep is seven bytes with its
                    // backward distance at 5..6.
                    if (offset + 8 < code.Count)
                    {
                        ushort j3 = (ushort)((code[offset + 7] << 8) | code[offset + 8]);
                        targets.Add(offset + 9 + j3);
                    }
                    break;
                case OpCode.ForLoopStep:
                case OpCode.ForLoopStepDown:
                    if (offset + 6 < code.Count)
                    {
                        ushort j4 = (ushort)((code[offset + 5] << 8) | code[offset + 6]);
                        targets.Add(offset + 7 - j4);
                    }
                    break;
                case OpCode.PushHandler:
                    // PushHandler carries two forward distances, each measured from the position
                    // of its own operand (offset + 1 and offset + 3) rather than from the end of
                    // the instruction; both destinations are recorded.
                    if (offset + 4 < code.Count)
                    {
                        ushort h = (ushort)((code[offset + 1] << 8) | code[offset + 2]);
                        ushort f = (ushort)((code[offset + 3] << 8) | code[offset + 4]);
                        targets.Add(offset + 1 + h);
                        targets.Add(offset + 3 + f);
                    }
                    break;
            }
            // Fused opcodes from earlier passes are stepped over by their full span, so their
            // inner bytes are never decoded as instructions here.
            offset += InstructionSize(op, code, constants, offset);
        }
        return targets;
    }

    /// <summary>
    /// Linear scan of the half-open range [start, endExclusive); callers pass offset + 1 as start,
    /// so a branch to the fused instruction's own first byte is still allowed.
    /// </summary>
    private static bool HasJumpTargetInRange(HashSet<int> targets, int start, int endExclusive)
    {
        for (int o = start; o < endExclusive; o++)
            if (targets.Contains(o)) return true;
        return false;
    }

    /// <summary>Byte length of the instruction at <paramref name="offset"/>, opcode included.</summary>
    private static int InstructionSize(OpCode op, List<byte> code, List<object> constants, int offset)
    {
        // Both Optimize and BuildJumpTargets move through the code only by these values, so each
        // size must match the bytecode encoding and each fused span built in Optimize.
        switch (op)
        {
            case OpCode.ConstNothing:
            case OpCode.ConstTrue:
            case OpCode.ConstFalse:
            case OpCode.Pop:
            case OpCode.Dup:
            case OpCode.CloseUpvalue:
            case OpCode.Add:
            case OpCode.Subtract:
            case OpCode.Multiply:
            case OpCode.Divide:
            case OpCode.IntDivide:
            case OpCode.ModOp:
            case OpCode.Equal:
            case OpCode.NotEqual:
            case OpCode.Greater:
            case OpCode.GreaterEqual:
            case OpCode.Less:
            case OpCode.LessEqual:
            case OpCode.Negate:
            case OpCode.Not:
            case OpCode.Power:
            case OpCode.Return:
            case OpCode.Inherit:
            case OpCode.IndexGet:
            case OpCode.IndexSet:
            case OpCode.ArrayGet:
            case OpCode.ArraySet:
            case OpCode.Throw:
            case OpCode.Rethrow:
            case OpCode.Concat:
            case OpCode.NumToStr:
            case OpCode.PopHandler:
            case OpCode.IsA:
            case OpCode.IsNot:
            case OpCode.ArrayNewDynamic:
            case OpCode.LoadArrayLength:
            case OpCode.ArrayAppend:
            case OpCode.BitAnd:
            case OpCode.BitOr:
            case OpCode.BitXor:
            case OpCode.BitNot:
            case OpCode.ShiftLeft:
            case OpCode.ShiftRight:
            case OpCode.LoadLocal0:
            case OpCode.LoadLocal1:
            case OpCode.LoadLocal2:
            case OpCode.LoadLocal3:
            case OpCode.Swap:
            case OpCode.Pop2:
            case OpCode.LoadSelf:
            case OpCode.LoadSuper:
            case OpCode.ToStr:
            case OpCode.ToNumber:
            case OpCode.Nop:
            case OpCode.Breakpoint:
                return 1;
            case OpCode.Call:
            case OpCode.NewArray:
            case OpCode.NewDictionary:
            case OpCode.CallSuper:
            case OpCode.CallValue:
            case OpCode.CallInstancePrepare:
                return 2;
            case OpCode.Construct:
                return 3;
            case OpCode.Constant:
            case OpCode.LoadLocal:
            case OpCode.StoreLocal:
            case OpCode.LoadGlobal:
            case OpCode.StoreGlobal:
            case OpCode.DefineGlobal:
            case OpCode.GetUpvalue:
            case OpCode.SetUpvalue:
            case OpCode.LoadProperty:
            case OpCode.StoreProperty:
            case OpCode.LoadSharedProperty:
            case OpCode.StoreSharedProperty:
            case OpCode.Jump:
            case OpCode.JumpIfFalse:
            case OpCode.JumpIfTrue:
            case OpCode.JumpIfNothing:
            case OpCode.JumpIfNotNothing:
            case OpCode.Loop:
            case OpCode.DefineMethod:
            case OpCode.DefineSharedMethod:
            case OpCode.DefineProperty:
            case OpCode.DefineSharedProperty:
            case OpCode.DefineConstructor:
            case OpCode.DefineEvent:
            case OpCode.DefineEventHandler:
            case OpCode.DefineModule:
            case OpCode.DefineEnumType:
            case OpCode.ImportModule:
            case OpCode.ImportModuleFrom:
            case OpCode.MatchHas:
            case OpCode.MatchGetEnumVal:
            case OpCode.MatchGetProp:
            case OpCode.MatchEnumIs:
            case OpCode.LoadGlobalNoClass:
            case OpCode.DefineSyscallType:
            case OpCode.DefineObject:
            case OpCode.LoadObjectDefProp:
                return 3; // opcode + 2 bytes (u16 operand)
            case OpCode.Invoke:
            case OpCode.SuperInvoke:
            case OpCode.InvokeShared:
            case OpCode.RaiseEvent:
            case OpCode.AddEventHandler:
                return 4;
            case OpCode.InvokeNamed:
            case OpCode.SuperInvokeNamed:
                return 5;
            case OpCode.DefineClass:
                return 4;
            case OpCode.PushHandler:
            case OpCode.LoadGlobalOrDef:
            case OpCode.LoadGlobalOrDefNoClass:
                return 5;
            case OpCode.LoadLocalConstant:
                return 6; // LoadLocal + Constant
            case OpCode.LoadLocalConstantLess:
            case OpCode.LoadLocalConstantSubtract:
            case OpCode.LoadLocalConstantEqual:
                return 7; // LoadLocal + Constant + operator
            case OpCode.LoadLocal0Constant:
            case OpCode.LoadLocal1Constant:
                // Slot-specific fusions have no u16 slot operand: 1 + Constant 3 = 4 bytes, or 5
                // with a trailing operator.
                return 4;
            case OpCode.LoadLocal0ConstantLess:
            case OpCode.LoadLocal1ConstantLess:
            case OpCode.LoadLocal0ConstantSubtract:
            case OpCode.LoadLocal1ConstantSubtract:
            case OpCode.LoadLocal0ConstantEqual:
            case OpCode.LoadLocal1ConstantEqual:
                return 5;
            case OpCode.LoadLocal0Property:
                return 4;
            case OpCode.AddLocalLocal:
            case OpCode.SubtractLocalLocal:
                return 7;
            case OpCode.LoadGlobalIndexLocal:
                return 7; // LoadGlobal + LoadLocal + element load
            case OpCode.MultiplyLocalLocal:
                return 7;
            case OpCode.MultiplyAddLocalLocal:
            case OpCode.MultiplySubtractLocalLocal:
                // 8 = LoadLocal 3 + LoadLocal 3 + Multiply 1 + accumulating operator 1.
                return 8;
            case OpCode.LoadGlobalIndexLocal0:
            case OpCode.LoadGlobalIndexLocal1:
            case OpCode.LoadGlobalIndexLocal2:
            case OpCode.LoadGlobalIndexLocal3:
                return 5;
            case OpCode.GlobalIndexMultiplyAddStore:
            case OpCode.GlobalIndexMultiplySubtractStore:
                return 22;
            case OpCode.GlobalIndexScaledAddStore:
                return 24;
            case OpCode.ForPrepareUp:
            case OpCode.ForPrepareDown:
            case OpCode.ForLoopStep:
            case OpCode.ForLoopStepDown:
                return 7;
            case OpCode.ForPrepareStep:
            case OpCode.ForPrepareStepDown:
                return 9;
            case OpCode.ForLoopUp:
            case OpCode.ForLoopDown:
            case OpCode.IncrementLocal:
                return 5;
            case OpCode.DefineEventSink:
                return 4;
            case OpCode.Closure:
            {
                // opcode + function constant (u16) + 3 bytes per captured upvalue
                int closureSize = 3;
                // A Closure's length depends on its function constant: 3 bytes plus 3 per upvalue,
                // so a function with two upvalues gives 9. If the operand is cut off, the index is
                // out of range, or the constant is not a TelsarenFunction, only the 3-byte head is
                // counted.
                if (offset + 2 < code.Count)
                {
                    ushort index = (ushort)((code[offset + 1] << 8) | code[offset + 2]);
                    if (index < constants.Count && constants[index] is TelsarenFunction function)
                        closureSize += function.UpvalueCount * 3;
                }
                return closureSize;
            }
            default:
                // Any opcode not listed counts as one byte; an opcode with operands must be
                // listed, or both walks would read its operand bytes as opcodes.
                return 1;
        }
    }
}
