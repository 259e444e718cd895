/*
 * Shrinks a compiled chunk's bytecode in place by folding conditional jumps on constant
 * conditions, dropping jumps that land on the block laid out next, and discarding blocks that
 * cannot be reached from offset 0. Optimize decodes the byte list into Instruction records and
 * groups them into BasicBlocks, which are split at jump targets and after control-transfer
 * opcodes. The passes only record edits on these objects (IsRemoved, ReplacementOpCode,
 * IsReachable) and leave the chunk alone. If any edit was made, RewriteChunk re-emits the kept
 * instructions and recomputes relative jump operands through a map from old to new offsets. It
 * also rebuilds the source map and moves local symbol scopes. InstructionSize, GetTargetOffset,
 * GetTryTargets and BuildEmittedBytes must agree on each opcode's byte layout.
 */
namespace Telsaren.VM;

using Telsaren.Compiler;
using Telsaren.Compiler.Emit;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Conservative mid-level optimiser that operates on linearised compiled-chunk
/// bytecode.
/// </summary>
internal static class MidLevelOptimizer {
    /// <summary>
    /// Mutates chunk.Code, chunk.SourceMap and chunk.LocalSymbols only when a pass reports a
    /// change, so a chunk with nothing to fold or drop keeps its original bytes exactly.
    /// </summary>
    public static void Optimize(Chunk chunk) {
        if (chunk.Code.Count == 0) return;

        var instructions = DecodeInstructions(chunk);

        if (instructions.Count == 0) return;

        // Blocks come back in offset order with Index equal to list position; the dictionary
        // resolves a jump target offset to its block, and only offsets that begin a block resolve.
        var blocks = BuildBlocks(instructions, chunk.Code.Count);
        var blockIndexByStart = blocks.ToDictionary(
            block => block.StartOffset,
            block => block.Index);

        // Folding runs first so that a conditional jump retyped to Jump, or removed, is seen by
        // the later passes; the first jump removal ignores reachability because no block has been
        // marked yet.
        bool didChange = SimplifyTerminalConstants(blocks, chunk.Constants);
        didChange |= RemoveRedundantTerminalJumps(blocks, reachableOnly: false);

        // Reachability follows folding, so a branch that can no longer be taken leaves its target
        // unmarked: a JumpIfFalse after PushTrue is removed, and its target block is dropped
        // unless another path reaches it.
        MarkReachable(blocks, blockIndexByStart);

        // Dropping an unreachable block counts as a change even when no instruction was marked
        // removed.
        if (blocks.Any(block => !block.IsReachable)) didChange = true;

        // This pass skips unreachable blocks, so a Jump whose target becomes adjacent only after
        // the dead blocks between them are dropped is removed too.
        didChange |= RemoveRedundantTerminalJumps(blocks, reachableOnly: true);

        if (!didChange) return;

        RewriteChunk(chunk, blocks);
    }

    /// <summary>
    /// Offsets grow contiguously, so each instruction's NextOffset equals the next instruction's
    /// Offset, or the code length for the last one.
    /// </summary>
    private static List<Instruction> DecodeInstructions(Chunk chunk) {
        var instructions = new List<Instruction>();
        int offset = 0;

        while (offset < chunk.Code.Count) {
            int size = InstructionSize(chunk.Code, chunk.Constants, offset);

            // A size that is not positive or runs past the end is clamped to the bytes left,
            // minimum 1; a 3-byte opcode sitting on the last 2 bytes becomes a 2-byte instruction,
            // so decoding stops and never reads beyond the list.
            if (size <= 0 || offset + size > chunk.Code.Count)
                size = System.Math.Max(1, chunk.Code.Count - offset);

            var bytes = chunk.Code.GetRange(offset, size).ToArray();
            var sourceMap = ReadSourceMap(chunk, offset, size);

            instructions.Add(new Instruction(
                offset,
                (OpCode) chunk.Code[offset],
                bytes,
                sourceMap));

            offset += size;
        }

        return instructions;
    }

    /// <summary>
    /// Yields one location per instruction byte, so appending each kept instruction's SourceMap
    /// keeps the new map aligned with the new code; bytes beyond a shorter source map get
    /// SourceLocation.None, and an empty source map yields empty arrays.
    /// </summary>
    private static SourceLocation[] ReadSourceMap(Chunk chunk, int offset, int size) {
        if (chunk.SourceMap.Count == 0) return [];

        if (offset + size <= chunk.SourceMap.Count)
            return chunk.SourceMap.GetRange(offset, size).ToArray();

        var locations = new SourceLocation[size];

        for (int i = 0; i < size; i++) {
            int sourceMapOffset = offset + i;

            locations[i] = sourceMapOffset < chunk.SourceMap.Count
                ? chunk.SourceMap[sourceMapOffset]
                : SourceLocation.None;
        }

        return locations;
    }

    /// <summary>
    /// Leaders are offset 0, every in-range jump or try target that begins a decoded instruction,
    /// and the instruction after each control-transfer opcode.
    /// </summary>
    private static List<BasicBlock> BuildBlocks(
        List<Instruction> instructions,
        int codeCount) {
        var starts = new SortedSet<int>();
        var instructionByOffset = instructions.ToDictionary(
            instruction => instruction.Offset);

        starts.Add(0);

        foreach (var instruction in instructions) {
            foreach (int target in EnumerateLeaderTargets(instruction)) {
                // A target outside the code or inside an instruction's operand bytes starts no
                // block, and TryGetSuccessorBlock later finds no block for it.
                if (target >= 0 && target < codeCount && instructionByOffset.ContainsKey(target))
                    starts.Add(target);
            }

            // Splitting after each control transfer makes such an opcode the last instruction of
            // its block, which SimplifyTerminalConstants and EnumerateSuccessors rely on.
            if (StartsNewBlockAfter(instruction) && instruction.NextOffset < codeCount)
                starts.Add(instruction.NextOffset);
        }

        var orderedStarts = starts.ToList();
        var blocks = new List<BasicBlock>(orderedStarts.Count);

        // Each block spans its leader up to the next leader or the code end, following the
        // NextOffset chain.
        for (int blockIndex = 0; blockIndex < orderedStarts.Count; blockIndex++) {
            int startOffset = orderedStarts[blockIndex];
            int nextBoundary = blockIndex + 1 < orderedStarts.Count
                ? orderedStarts[blockIndex + 1]
                : codeCount;

            var blockInstructions = new List<Instruction>();
            int scanOffset = startOffset;

            while (scanOffset < nextBoundary && instructionByOffset.TryGetValue(
                       scanOffset,
                       out var instruction)) {
                blockInstructions.Add(instruction);
                scanOffset = instruction.NextOffset;
            }

            // The index is taken from blocks.Count, so indices stay dense even if a start yields
            // no instructions; fall-through to block.Index + 1 depends on that.
            if (blockInstructions.Count > 0)
                blocks.Add(new BasicBlock(blocks.Count, blockInstructions));
        }

        return blocks;
    }

    /// <summary>
    /// Checks whether a block's last two live instructions are a constant push followed by a
    /// conditional jump; if so, the branch outcome is fixed now.
    /// </summary>
    private static bool SimplifyTerminalConstants(
        List<BasicBlock> blocks,
        List<object> constants) {
        bool didChange = false;

        foreach (var block in blocks) {
            var live = block.LiveInstructions;
            if (live.Count < 2) continue;

            var terminal = live[^1];
            var condition = live[^2];

            if (!TryGetConstantTruthiness(condition, constants, out bool isTruthy))
                continue;

            switch (terminal.EffectiveOpCode) {
                // The push is removed in both outcomes; retyping to Jump keeps the operand valid
                // because Jump shares the 3-byte layout with a forward offset at byte 1.
                case OpCode.JumpIfFalse:
                    condition.IsRemoved = true;

                    // A truthy condition never takes JumpIfFalse, so the jump is dropped and the
                    // block falls through; a falsy one always takes it, so it becomes Jump.
                    if (isTruthy) terminal.IsRemoved = true;
                    else terminal.ReplacementOpCode = OpCode.Jump;

                    didChange = true;
                    break;

                case OpCode.JumpIfTrue:
                    condition.IsRemoved = true;

                    if (isTruthy) terminal.ReplacementOpCode = OpCode.Jump;
                    else terminal.IsRemoved = true;

                    didChange = true;
                    break;

                // For the peek variants the push is never removed; the jump is retyped only when
                // it is always taken and is left as it is when it is never taken.
                case OpCode.JumpIfFalsePeek:
                    if (!isTruthy) {
                        terminal.ReplacementOpCode = OpCode.Jump;
                        didChange = true;
                    }

                    break;

                case OpCode.JumpIfTruePeek:
                    if (isTruthy) {
                        terminal.ReplacementOpCode = OpCode.Jump;
                        didChange = true;
                    }

                    break;
            }
        }

        return didChange;
    }

    /// <summary>
    /// Walking backward makes sequentialPredecessor the block laid out right after the current one,
    /// or the nearest following reachable block when reachableOnly is set. A Jump to that block's
    /// start covers zero bytes after rewriting, so it is removed. JumpBack and conditional jumps
    /// are never removed here.
    /// </summary>
    private static bool RemoveRedundantTerminalJumps(
        List<BasicBlock> blocks,
        bool reachableOnly) {
        bool didChange = false;
        BasicBlock? sequentialPredecessor = null;

        for (int i = blocks.Count - 1; i >= 0; i--) {
            var block = blocks[i];

            if (reachableOnly && !block.IsReachable) continue;

            var terminal = block.GetLastLiveInstruction();

            if (terminal?.EffectiveOpCode == OpCode.Jump &&
                sequentialPredecessor is not null &&
                GetTargetOffset(terminal) == sequentialPredecessor.StartOffset) {
                terminal.IsRemoved = true;
                didChange = true;
            }

            sequentialPredecessor = block;
        }

        return didChange;
    }

    /// <summary>
    /// Depth-first walk from block 0 with an explicit stack. The flags are reset first, so a
    /// repeated call starts fresh, and RewriteChunk omits every block left unmarked.
    /// </summary>
    private static void MarkReachable(
        List<BasicBlock> blocks,
        IReadOnlyDictionary<int, int> blockIndexByStart) {
        foreach (var block in blocks) block.IsReachable = false;
        if (blocks.Count == 0) return;

        var work = new Stack<BasicBlock>();
        work.Push(blocks[0]);

        while (work.Count > 0) {
            var block = work.Pop();
            // A block can be pushed more than once before it is popped; this check skips the
            // duplicates.
            if (block.IsReachable) continue;

            block.IsReachable = true;

            foreach (var successor in EnumerateSuccessors(block, blocks, blockIndexByStart)) {
                if (!successor.IsReachable) work.Push(successor);
            }
        }
    }

    /// <summary>
    /// Successors come from the last live instruction's effective opcode, so a removed or retyped
    /// jump yields the folded control flow.
    /// </summary>
    private static IEnumerable<BasicBlock> EnumerateSuccessors(
        BasicBlock block,
        List<BasicBlock> blocks,
        IReadOnlyDictionary<int, int> blockIndexByStart) {
        var terminal = block.GetLastLiveInstruction();

        // A block whose instructions were all removed falls through to the next block in layout.
        if (terminal is null) {
            if (block.Index + 1 < blocks.Count)
                yield return blocks[block.Index + 1];

            yield break;
        }

        switch (terminal.EffectiveOpCode) {
            case OpCode.Jump:
            case OpCode.JumpBack:
                if (TryGetSuccessorBlock(
                        terminal,
                        blockIndexByStart,
                        blocks,
                        out var singleSuccessor))
                    yield return singleSuccessor;

                yield break;

            // Conditional and loop opcodes can either continue to the next block or go to their
            // target, so both are successors.
            case OpCode.JumpIfFalsePeek:
            case OpCode.JumpIfTruePeek:
            case OpCode.JumpIfFalse:
            case OpCode.JumpIfTrue:
            case OpCode.JIN:
            case OpCode.JINB:
            case OpCode.ForInNext:
            case OpCode.ForInNextKeyValue:
            case OpCode.Jz:
            case OpCode.Jnz:
            case OpCode.SwitchCaseEqualConstant:
            case OpCode.SwitchCaseEqualPeek:
                if (block.Index + 1 < blocks.Count)
                    yield return blocks[block.Index + 1];

                if (TryGetSuccessorBlock(
                        terminal,
                        blockIndexByStart,
                        blocks,
                        out var conditionalSuccessor))
                    yield return conditionalSuccessor;

                yield break;

            // TryBegin continues to the next block and may also reach its catch and finally
            // targets, each counted only if it starts a block.
            case OpCode.TryBegin:
                if (block.Index + 1 < blocks.Count)
                    yield return blocks[block.Index + 1];

                var (catchTarget, finallyTarget) = GetTryTargets(terminal);

                if (blockIndexByStart.TryGetValue(catchTarget, out int catchBlockIndex))
                    yield return blocks[catchBlockIndex];

                if (blockIndexByStart.TryGetValue(finallyTarget, out int finallyBlockIndex))
                    yield return blocks[finallyBlockIndex];

                yield break;

            // Return and Halt end the flow, so their blocks have no successors.
            case OpCode.Return:
            case OpCode.Halt:
                yield break;
            default:
                if (block.Index + 1 < blocks.Count)
                    yield return blocks[block.Index + 1];

                yield break;
        }
    }

    /// <summary>
    /// GetTargetOffset gives -1 for opcodes with no target, which is rejected here; a target that
    /// starts no block also gives false, and the out value is then null and must not be used.
    /// </summary>
    private static bool TryGetSuccessorBlock(
        Instruction instruction,
        IReadOnlyDictionary<int, int> blockIndexByStart,
        List<BasicBlock> blocks,
        out BasicBlock block) {
        int targetOffset = GetTargetOffset(instruction);

        if (targetOffset >= 0 && blockIndexByStart.TryGetValue(targetOffset, out int blockIndex)) {
            block = blocks[blockIndex];
            return true;
        }

        block = null!;
        return false;
    }

    /// <summary>
    /// The whole offset map is built before emitting, so a forward jump already knows its target's
    /// new offset when it is written.
    /// </summary>
    private static void RewriteChunk(Chunk chunk, List<BasicBlock> blocks) {
        var oldToNewBoundary = BuildBoundaryMap(blocks, chunk.Code.Count);
        // The map entry for the old code length holds the total size of the new code, which is
        // used as the list capacity.
        var emitted = new List<byte>(oldToNewBoundary[chunk.Code.Count]);
        var emittedSourceMap = new List<SourceLocation>(oldToNewBoundary[chunk.Code.Count]);
        int newOffset = 0;

        foreach (var block in blocks) {
            if (!block.IsReachable) continue;

            foreach (var instruction in block.Instructions) {
                if (instruction.IsRemoved) continue;

                // newOffset is where this instruction begins in the new code; operands are
                // relative to the instruction's end, so they depend on it.
                byte[] bytes = BuildEmittedBytes(instruction, oldToNewBoundary, newOffset);
                emitted.AddRange(bytes);
                emittedSourceMap.AddRange(instruction.SourceMap);
                newOffset += bytes.Length;
            }
        }

        // The chunk is replaced only after every instruction was built, so an out-of-range
        // exception from PatchUInt16 leaves the chunk unchanged.
        chunk.Code.Clear();
        chunk.Code.AddRange(emitted);

        chunk.SourceMap.Clear();
        chunk.SourceMap.AddRange(emittedSourceMap);

        // A scope bound that falls on an old instruction start or on the code end moves to its new
        // offset, so a scope starting at a removed instruction moves to where the next kept one
        // lands; other values, and a negative ScopeEnd, are kept.
        for (int i = 0; i < chunk.LocalSymbols.Count; i++) {
            var symbol = chunk.LocalSymbols[i];

            if (oldToNewBoundary.TryGetValue(symbol.ScopeStart, out int newScopeStart))
                symbol.ScopeStart = newScopeStart;

            if (symbol.ScopeEnd >= 0 && oldToNewBoundary.TryGetValue(symbol.ScopeEnd, out int newScopeEnd))
                symbol.ScopeEnd = newScopeEnd;

            chunk.LocalSymbols[i] = symbol;
        }
    }

    /// <summary>
    /// Maps every old instruction offset, including removed and unreachable ones, to the offset
    /// where the next kept instruction will start; only kept bytes advance the counter. Kept 3
    /// bytes at 0, removed 1 byte at 3, kept at 4 map to 0, 3 and 3.
    /// </summary>
    private static Dictionary<int, int> BuildBoundaryMap(
        List<BasicBlock> blocks,
        int codeCount) {
        int instructionCount = blocks.Sum(block => block.Instructions.Count);
        var map = new Dictionary<int, int>(instructionCount + 1);
        int newOffset = 0;

        foreach (var block in blocks) {
            foreach (var instruction in block.Instructions) {
                map[instruction.Offset] = newOffset;
                if (block.IsReachable && !instruction.IsRemoved)
                    newOffset += instruction.Bytes.Length;
            }
        }

        // The end-of-code entry lets jumps and scope ends that point at the code end resolve.
        map[codeCount] = newOffset;
        return map;
    }

    /// <summary>
    /// Copies the original bytes, writes the effective opcode into byte 0 and recomputes the
    /// relative operand from new offsets; Instruction.Bytes stays untouched, so GetTargetOffset
    /// still decodes the old target.
    /// </summary>
    private static byte[] BuildEmittedBytes(
        Instruction instruction,
        IReadOnlyDictionary<int, int> oldToNewBoundary,
        int newOffset) {
        var bytes = (byte[])instruction.Bytes.Clone();
        bytes[0] = (byte) instruction.EffectiveOpCode;

        switch (instruction.EffectiveOpCode) {
            case OpCode.JumpIfFalsePeek:
            case OpCode.JumpIfTruePeek:
            case OpCode.JumpIfFalse:
            case OpCode.JumpIfTrue:
            case OpCode.Jump: {
                // A target that is neither a decoded instruction start nor the code end has no map
                // entry, so the indexer throws. The forward distance is measured from the end of
                // the 3-byte instruction: a Jump at new 10 to new 20 gets 20 - 13 = 7.
                int oldTarget = oldToNewBoundary[GetTargetOffset(instruction)];
                int newOperand = oldTarget - (newOffset + 3);
                PatchUInt16(bytes, 1, newOperand);
                break;
            }

            // Backward distance is instruction end minus target: a JumpBack at new 30 to new 12
            // gets 33 - 12 = 21.
            case OpCode.JumpBack: {
                int oldTarget = oldToNewBoundary[GetTargetOffset(instruction)];
                int newOperand = (newOffset + 3) - oldTarget;
                PatchUInt16(bytes, 1, newOperand);
                break;
            }

            // 7-byte forward form with the operand at byte 5, matching GetTargetOffset.
            case OpCode.JIN:
            case OpCode.JINB: {
                int oldTarget = oldToNewBoundary[GetTargetOffset(instruction)];
                int newOperand = oldTarget - (newOffset + 7);
                PatchUInt16(bytes, 5, newOperand);
                break;
            }

            // 5-byte backward form with the operand at byte 3.
            case OpCode.Jz:
            case OpCode.Jnz: {
                int oldTarget = oldToNewBoundary[GetTargetOffset(instruction)];
                int newOperand = (newOffset + 5) - oldTarget;
                PatchUInt16(bytes, 3, newOperand);
                break;
            }

            // 9-byte forward form with the operand at byte 7.
            case OpCode.ForInNext:
            case OpCode.ForInNextKeyValue: {
                int oldTarget = oldToNewBoundary[GetTargetOffset(instruction)];
                int newOperand = oldTarget - (newOffset + 9);
                PatchUInt16(bytes, 7, newOperand);
                break;
            }

            // 7-byte backward form with the operand at byte 5.
            case OpCode.SwitchCaseEqualConstant:
            case OpCode.SwitchCaseEqualPeek: {
                int oldTarget = oldToNewBoundary[GetTargetOffset(instruction)];
                int newOperand = (newOffset + 7) - oldTarget;
                PatchUInt16(bytes, 5, newOperand);
                break;
            }

            // Each try offset is relative to its own position, the catch from byte 1 and the
            // finally from byte 3, matching GetTryTargets.
            case OpCode.TryBegin: {
                var (catchTarget, finallyTarget) = GetTryTargets(instruction);
                PatchUInt16(
                    bytes,
                    1,
                    oldToNewBoundary[catchTarget] - (newOffset + 1));
                PatchUInt16(
                    bytes,
                    3,
                    oldToNewBoundary[finallyTarget] - (newOffset + 3));
                break;
            }
        }

        return bytes;
    }

    /// <summary>
    /// Writes big-endian, high byte first, so 300 becomes 0x01, 0x2C; a value outside 0 to 65535
    /// throws instead of wrapping.
    /// </summary>
    private static void PatchUInt16(byte[] bytes, int operandOffset, int value) {
        if (value < 0 || value > ushort.MaxValue)
            throw new System.InvalidOperationException(
                "Optimised jump offset is out of range.");

        bytes[operandOffset] = (byte)(value >> 8);
        bytes[operandOffset + 1] = (byte)(value & 0xFF);
    }

    /// <summary>
    /// Reports whether the instruction pushes a value whose truthiness is known without running it;
    /// false means nothing can be folded.
    /// </summary>
    private static bool TryGetConstantTruthiness(
        Instruction instruction,
        List<object> constants,
        out bool isTruthy) {
        switch (instruction.EffectiveOpCode) {
            case OpCode.PushTrue:
                isTruthy = true;
                return true;

            case OpCode.PushFalse:
            case OpCode.Nothing:
                isTruthy = false;
                return true;

            // The constant index is a big-endian ushort at byte 1; an index past the pool is
            // treated as unknown rather than failing.
            case OpCode.PushConstant:
                ushort constantIndex = ReadUInt16(instruction.Bytes, 1);

                if (constantIndex < constants.Count) {
                    // Falsy means null, false, numeric zero of each listed kind, an empty string,
                    // a zero duration or a zero decimal; any other constant type counts as truthy,
                    // so "0" (a non-empty string) is truthy and 0L is not.
                    isTruthy = constants[constantIndex] switch {
                        null => false,
                        bool value => value,
                        long value => value != 0,
                        Integer32Constant value => value.Value != 0,
                        double value => value != 0d,
                        string value => value.Length > 0,
                        DurationConstant value => value.Ticks != 0,
                        DecimalConstant value => value.Value != 0m,
                        _ => true
                    };
                    return true;
                }

                break;
        }

        isTruthy = false;
        return false;
    }

    /// <summary>
    /// Reads the original OpCode because it runs during block building, before any replacement
    /// exists; TryBegin yields both its catch and finally targets.
    /// </summary>
    private static IEnumerable<int> EnumerateLeaderTargets(Instruction instruction) {
        switch (instruction.OpCode) {
            case OpCode.JumpIfFalsePeek:
            case OpCode.JumpIfTruePeek:
            case OpCode.JumpIfFalse:
            case OpCode.JumpIfTrue:
            case OpCode.Jump:
            case OpCode.JumpBack:
            case OpCode.JIN:
            case OpCode.JINB:
            case OpCode.Jz:
            case OpCode.Jnz:
            case OpCode.SwitchCaseEqualConstant:
            case OpCode.SwitchCaseEqualPeek:
            case OpCode.ForInNext:
            case OpCode.ForInNextKeyValue:
                yield return GetTargetOffset(instruction);
                yield break;

            case OpCode.TryBegin:
                var (catchTarget, finallyTarget) = GetTryTargets(instruction);
                yield return catchTarget;
                yield return finallyTarget;
                yield break;
        }
    }

    /// <summary>
    /// The same opcodes that carry targets, plus Return and Halt, which end a path with no target.
    /// </summary>
    private static bool StartsNewBlockAfter(Instruction instruction) {
        return instruction.OpCode is
            OpCode.JumpIfFalsePeek or
            OpCode.JumpIfTruePeek or
            OpCode.JumpIfFalse or
            OpCode.JumpIfTrue or
            OpCode.Jump or
            OpCode.JumpBack or
            OpCode.Return or
            OpCode.Halt or
            OpCode.TryBegin or
            OpCode.JIN or
            OpCode.JINB or
            OpCode.Jz or
            OpCode.Jnz or
            OpCode.SwitchCaseEqualConstant or
            OpCode.SwitchCaseEqualPeek or
            OpCode.ForInNext or
            OpCode.ForInNextKeyValue;
    }

    /// <summary>
    /// Converts the big-endian relative operand to an absolute offset measured from the
    /// instruction's end; forward forms add and backward forms subtract. A Jump at 10 with operand
    /// 5 gives 18, and a Jz at 40 with operand 12 gives 33. Other opcodes give -1.
    /// </summary>
    private static int GetTargetOffset(Instruction instruction) {
        return instruction.EffectiveOpCode switch {
            OpCode.JumpIfFalsePeek or
            OpCode.JumpIfTruePeek or
            OpCode.JumpIfFalse or
            OpCode.JumpIfTrue or
            OpCode.Jump =>
                instruction.Offset + 3 + ReadUInt16(instruction.Bytes, 1),
            OpCode.JumpBack =>
                instruction.Offset + 3 - ReadUInt16(instruction.Bytes, 1),
            OpCode.JIN or OpCode.JINB =>
                instruction.Offset + 7 + ReadUInt16(instruction.Bytes, 5),
            OpCode.Jz or OpCode.Jnz =>
                instruction.Offset + 5 - ReadUInt16(instruction.Bytes, 3),
            OpCode.ForInNext or OpCode.ForInNextKeyValue =>
                instruction.Offset + 9 + ReadUInt16(instruction.Bytes, 7),
            OpCode.SwitchCaseEqualConstant or OpCode.SwitchCaseEqualPeek =>
                instruction.Offset + 7 - ReadUInt16(instruction.Bytes, 5),
            _ => -1
        };
    }

    /// <summary>
    /// The catch operand counts from offset + 1 and the finally operand from offset + 3, so a
    /// TryBegin at 20 with operands 10 and 4 gives catch 31 and finally 27.
    /// </summary>
    private static (int CatchTarget, int FinallyTarget) GetTryTargets(
        Instruction instruction) {
        int catchTarget = instruction.Offset + 1 + ReadUInt16(instruction.Bytes, 1);
        int finallyTarget = instruction.Offset + 3 + ReadUInt16(instruction.Bytes, 3);
        return (catchTarget, finallyTarget);
    }

    /// <summary>
    /// Big-endian: the first byte is the high byte.
    /// </summary>
    private static ushort ReadUInt16(byte[] bytes, int offset) {
        return (ushort)((bytes[offset] << 8) | bytes[offset + 1]);
    }

    /// <summary>
    /// List overload for InstructionSize, which reads operands from the raw code before any
    /// instruction arrays exist.
    /// </summary>
    private static ushort ReadUInt16(List<byte> bytes, int offset) {
        return (ushort)((bytes[offset] << 8) | bytes[offset + 1]);
    }

    /// <summary>
    /// Unknown opcodes count as 1 byte. Function-like opcodes take 3 bytes plus 3 per upvalue of
    /// the referenced function, so 2 upvalues give 9 bytes; if the constant is missing or not an
    /// TelsarenFunction, the size is 3.
    /// </summary>
    private static int InstructionSize(List<byte> code, List<object> constants, int offset) {
        // Every size must match the layout that GetTargetOffset and BuildEmittedBytes assume, or
        // decoding starts the next instruction inside operand bytes. For function-like opcodes,
        // the offset + 2 < code.Count check ensures both index bytes exist before the constant is
        // read.
        return (OpCode) code[offset] switch
        {
            OpCode.PushConstant or OpCode.LoadLocal or OpCode.StoreLocal or
            OpCode.LoadGlobal or OpCode.StoreGlobal => 3,
            OpCode.LoadUpvalue or OpCode.StoreUpvalue or OpCode.EnumAccess => 2,
            OpCode.Truthy or OpCode.CloseUpvalue or OpCode.Pop or OpCode.Dup or
            OpCode.PushFalse or OpCode.PushTrue or OpCode.Nothing or OpCode.Add or
            OpCode.Subtract or OpCode.Multiply or OpCode.Divide or OpCode.Modulus or
            OpCode.Equal or OpCode.NotEqual or OpCode.GreaterThan or OpCode.GreaterThanOrEqual or
            OpCode.LessThan or OpCode.LessThanOrEqual or OpCode.Not or OpCode.Negate or
            OpCode.Call or OpCode.Invoke or OpCode.GetElement or OpCode.SetElement or
            OpCode.GetProperty or OpCode.NoOp or OpCode.Halt or OpCode.EnsureArray or
            OpCode.MergeArray or OpCode.Farewell or OpCode.Return or OpCode.Deliver or
            OpCode.Yield or OpCode.EnterScope or OpCode.ExitScope or OpCode.TryEnd or
            OpCode.EndTry or OpCode.Throw or OpCode.ThrowValue or OpCode.InitString or
            OpCode.AppendString or OpCode.AppendSegment or OpCode.FinishString or
            OpCode.EvaluateStringSegment or OpCode.RunStringRunner or OpCode.SetProperty or
            OpCode.FunctionDefaultSentinel or OpCode.SuppressStackSafety or
            OpCode.RestoreStackSafety or OpCode.EnumAccessPrefix => 1,
            OpCode.AddD or OpCode.SubD or OpCode.MulD or OpCode.DivD or OpCode.ModD or
            OpCode.NegD or OpCode.EqD or OpCode.NeqD or OpCode.LtD or OpCode.LeD or
            OpCode.GtD or OpCode.GeD or OpCode.TruthyD or OpCode.CallD or OpCode.SpawnVoid or
            OpCode.SuppressStackSafetyPrefix or OpCode.RestoreStackSafetyPrefix => 2,
            OpCode.Spawn or OpCode.SpawnValue or OpCode.PushIfCase => 4,
            OpCode.MakeArray or OpCode.MakeObject or OpCode.MakeRange or OpCode.Print or
            OpCode.Import or OpCode.Chain or OpCode.DefineType or
            OpCode.DefineOptionConstant or OpCode.DefineResultConstant or
            OpCode.PushExpectedOptionConstants or OpCode.PushExpectedResultConstants or
            OpCode.BodeExpect or OpCode.BodeResolve or OpCode.DefineEnum => 3,
            OpCode.NamespacePush or OpCode.MaelPush or OpCode.HasChecksumTypeConstant or
            OpCode.HasChecksumSkewConstant or OpCode.DefineVoice or OpCode.DefineRecord or
            OpCode.DefineRecordField or OpCode.DefineConsequentRecordField or
            OpCode.DefineConsequentTypeProperty or OpCode.NarrowTypeField or
            OpCode.TrustCall or OpCode.TrustCallTailing or OpCode.SpawnVoidD or
            OpCode.PushOptionConstant or OpCode.PushResultConstant or
            OpCode.MakeInstance or OpCode.DefineEnumMember or OpCode.OpenModuleFrame or
            OpCode.NoOpStatement or OpCode.HuffIfVarCheck or OpCode.HuffIfVarThenCheck or
            OpCode.HuffIfLiteralCheck or OpCode.HuffIfVarConditionalCheck or
            OpCode.HuffIfLiteralConditionalCheck or OpCode.HuffIfVarPrefixConditionalCheck or
            OpCode.HuffIfLiteralPrefixConditionalCheck or OpCode.HuffIfVarElevatedCheck or
            OpCode.HuffIfLiteralElevatedCheck or OpCode.HuffIfVarElevatedDynamicCheck or
            OpCode.HuffIfLiteralElevatedDynamicCheck or OpCode.HuffNot or OpCode.HuffOr or
            OpCode.HuffXor or OpCode.HuffAdd or OpCode.HuffAssignVar or OpCode.HuffSetMtVar or
            OpCode.PatternMatch or OpCode.PatternMatchPeek or
            OpCode.PatternMatchConditionPeek or OpCode.BodeResolveD or
            OpCode.HuffLegacyMath or OpCode.OuterMathExpr => 4,
            OpCode.Chant or OpCode.OuterMathExprPost or OpCode.HuffTensionEnter or
            OpCode.HuffTensionExit => 5,
            OpCode.EnumTypeAccess or OpCode.EnumTypeAccessInstanceD or
            OpCode.TryBegin or OpCode.Jz or OpCode.Jnz => 5,
            OpCode.HuffTensionEnterN => 6,
            OpCode.JIN or OpCode.JINB or
            OpCode.SwitchCaseEqualConstant or OpCode.SwitchCaseEqualPeek => 7,
            OpCode.InvokeD => 8,
            OpCode.InvokeDD => 9,
            OpCode.ForInNext or OpCode.ForInNextKeyValue => 9,
            OpCode.Jump or OpCode.JumpBack or
            OpCode.JumpIfFalse or OpCode.JumpIfTrue or OpCode.JumpIfFalsePeek or OpCode.JumpIfTruePeek => 3,
            OpCode.HuffGetMathVar or OpCode.HuffAssignMathVar => 22,
            OpCode.OuterMathDataCopyMath => 24,
            OpCode.DefineFunction or OpCode.Lambda or OpCode.Spell => 3 +
                (offset + 2 < code.Count && ReadUInt16(code, offset + 1) < constants.Count &&
                 constants[ReadUInt16(code, offset + 1)] is TelsarenFunction function
                    ? function.UpvalueCount * 3
                    : 0),
            _ => 1
        };
    }

    /// <summary>
    /// Index equals the block's position in the list. StartOffset reads the first instruction,
    /// which BuildBlocks guarantees exists. Removed instructions stay in Instructions so
    /// BuildBoundaryMap still maps their offsets.
    /// </summary>
    private sealed class BasicBlock {
        public int Index { get; }
        public List<Instruction> Instructions { get; }
        public int StartOffset => Instructions[0].Offset;
        public bool IsReachable { get; set; }

        /// <summary>
        /// Builds a new list on each access; callers read it once and index the copy.
        /// </summary>
        public List<Instruction> LiveInstructions =>
            [.. Instructions.Where(instruction => !instruction.IsRemoved)];

        public BasicBlock(int index, List<Instruction> instructions) {
            Index = index;
            Instructions = instructions;
        }

        /// <summary>
        /// Returns null when every instruction was removed, and callers treat that as plain
        /// fall-through.
        /// </summary>
        public Instruction? GetLastLiveInstruction() {
            for (int i = Instructions.Count - 1; i >= 0; i--) {
                if (!Instructions[i].IsRemoved) return Instructions[i];
            }

            return null;
        }
    }

    /// <summary>
    /// Keeps the decoded original offset and bytes; passes record edits as IsRemoved and
    /// ReplacementOpCode, with OpCode kept original and EffectiveOpCode used by analysis after
    /// folding and by emission.
    /// </summary>
    private sealed class Instruction {
        public int Offset { get; }
        public OpCode OpCode { get; }
        public byte[] Bytes { get; }
        public SourceLocation[] SourceMap { get; }
        /// <summary>
        /// Derived from the original byte count, which retyping to Jump never changes.
        /// </summary>
        public int NextOffset => Offset + Bytes.Length;
        public bool IsRemoved { get; set; }
        public OpCode? ReplacementOpCode { get; set; }
        public OpCode EffectiveOpCode => ReplacementOpCode ?? OpCode;

        public Instruction(
            int offset,
            OpCode opCode,
            byte[] bytes,
            SourceLocation[] sourceMap) {
            Offset = offset;
            OpCode = opCode;
            Bytes = bytes;
            SourceMap = sourceMap;
        }
    }
}
