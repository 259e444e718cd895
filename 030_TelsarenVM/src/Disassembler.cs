/*
 * Turns a chunk's bytecode into a readable listing and checks compiled functions for profiling
 * opcodes. DisassembleInstruction reads the opcode at an offset and hands it to a helper chosen by
 * operand layout. Each helper appends one line and returns the offset of the next instruction.
 * Disassemble and ContainsProfilingInstrumentation rely on that returned offset to step through a
 * chunk. Unreadable constant indexes print as "???" instead of failing.
 */
using System.Text;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Bytecode disassembler for debugging compiled functions.
/// </summary>
public static class Disassembler
{
    /// <summary>
    /// Returns true as soon as any profiling opcode appears in this function's chunk or in any
    /// function stored among its constants, searching nested functions recursively. The chunk is
    /// walked instruction by instruction, not byte by byte, so operand bytes that happen to equal a
    /// profiling opcode are never mistaken for one.
    /// </summary>
    public static bool ContainsProfilingInstrumentation(TelsarenFunction function)
    {
        int offset = 0;
        // Scratch buffer used only to step over instructions; the listing text itself is never
        // used.
        StringBuilder sb = new();
        while (offset < function.Chunk.Count)
        {
            OpCode op = (OpCode)function.Chunk.ReadByte(offset);
            if (op is OpCode.ProfileMethodEnter or OpCode.ProfileMethodExit or OpCode.ProfileCallStart or OpCode.ProfileCallEnd or
                OpCode.ProfileAwaitSuspend or OpCode.ProfileAwaitResume or OpCode.ProfileExceptionHandler)
                return true;

            // Cleared before each step so the discarded text does not pile up over a long chunk.
            sb.Clear();
            // DisassembleInstruction gives the next instruction's offset, which keeps this walk
            // lined up with the real instruction boundaries.
            offset = DisassembleInstruction(function.Chunk, offset, sb);
        }

        // Reached only when no profiling opcode was found in this chunk, so nested functions
        // decide the result.
        return function.Chunk.Constants.OfType<TelsarenFunction>().Any(ContainsProfilingInstrumentation);
    }

    /// <summary>
    /// Builds a complete listing: a header line with the name, then one or more lines per
    /// instruction until the end of the chunk.
    /// </summary>
    public static string Disassemble(Chunk chunk, string name)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"== {name} ==");
        int offset = 0;
        while (offset < chunk.Count)
        {
            offset = DisassembleInstruction(chunk, offset, sb);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Appends the listing for the instruction at offset and returns where the next instruction
    /// starts. Each row begins with a four-digit offset and a source-line column. The rest of the
    /// row and the returned offset depend on the opcode's operand layout.
    /// </summary>
    public static int DisassembleInstruction(Chunk chunk, int offset, StringBuilder sb)
    {
        sb.Append($"{offset:D4} ");

        // The source map is indexed by byte offset here. When this byte's line matches the line of
        // the byte just before it, the column shows "|" instead of repeating the number.
        if (offset > 0 && offset < chunk.SourceMap.Count &&
            chunk.SourceMap[offset].Line == chunk.SourceMap[offset - 1].Line)
        {
            sb.Append("   | ");
        }
        else if (offset < chunk.SourceMap.Count)
        {
            sb.Append($"{chunk.SourceMap[offset].Line,4} ");
        }
        else
        {
            // Offsets beyond the end of the source map show "?" because there is no line to print.
            sb.Append("   ? ");
        }

        OpCode op = (OpCode)chunk.ReadByte(offset);
        // Each arm's helper also fixes the instruction's length, so sending an opcode to the wrong
        // helper would throw every later offset out of line.
        return op switch
        {
            OpCode.Closure => ClosureInstruction(chunk, offset, sb),
            OpCode.Try => TryInstruction(chunk, offset, sb),
            OpCode.Class => ClassInstruction(chunk, offset, sb),
            OpCode.PropertyMeta => PropertyMetaInstruction(chunk, offset, sb),
            OpCode.Nothing or OpCode.True or OpCode.False or OpCode.Not or
            OpCode.Negate or OpCode.Add or OpCode.Subtract or OpCode.Multiply or
            OpCode.Divide or OpCode.Equal or OpCode.Greater or OpCode.Less or
            OpCode.Dup or OpCode.Pop or OpCode.Return or OpCode.CloseUpvalue or
            OpCode.IndexGetN or OpCode.IndexSetN or OpCode.Throw or
            OpCode.IndexGetArray or OpCode.NotEqual or OpCode.LessEqual or OpCode.GreaterEqual or
            OpCode.IndexGetDictionary or OpCode.IndexSetArray or OpCode.IndexSetDictionary or OpCode.EndTry or
            OpCode.Count or OpCode.ArrayFill or OpCode.ArrayDefault or
            OpCode.Inherit or OpCode.Implement or OpCode.GetArgCount or
            OpCode.Modulo or OpCode.Power or OpCode.IntDivide or
            OpCode.MakeRef or OpCode.Deref or OpCode.SetRef or
            OpCode.Self or OpCode.PushEventContext or OpCode.PopEventContext or
            OpCode.Breakpoint or OpCode.Await or OpCode.AsyncReturn or
            OpCode.GetLocal0 or OpCode.GetLocal1 or OpCode.GetLocal2 or OpCode.GetLocal3 or
            OpCode.ProfileMethodEnter or OpCode.ProfileMethodExit or OpCode.ProfileCallEnd or
            OpCode.ProfileAwaitSuspend or OpCode.ProfileAwaitResume or OpCode.ProfileExceptionHandler =>
                SimpleInstruction(opCode: op, offset: offset, sb: sb),
            OpCode.Const or OpCode.GetProperty or OpCode.SetProperty or
            OpCode.GetSuper or OpCode.IsA or OpCode.Cast or OpCode.WidenIntegral or
            OpCode.AssertType or OpCode.GetGenericType or
            OpCode.GetGlobal or OpCode.DefineGlobal or OpCode.SetGlobal or
            OpCode.Method or OpCode.AbstractMethod or OpCode.SharedMethod or
            OpCode.DeclareField or OpCode.DeclareSharedField or OpCode.Import or
            OpCode.DeclareEvent or OpCode.AddHandler or OpCode.RemoveHandler or OpCode.ProfileCallStart =>
                ConstantInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.GetLocal or OpCode.SetLocal or
            OpCode.GetUpvalue or OpCode.SetUpvalue or
            OpCode.GetFieldSlot or OpCode.SetFieldSlot or
            OpCode.Array or OpCode.Dictionary or OpCode.DupAt =>
                SlotInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.FieldTypeMeta or OpCode.BindEventHandler or OpCode.RegisterExtension =>
                TwoConstantInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.Call or OpCode.CallExact or OpCode.IndexGet or OpCode.IndexSet or
            OpCode.DupRange or OpCode.CollapseBelowTop =>
                ByteInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.CallGeneric =>
                TwoByteInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.Jump or OpCode.JumpIfFalse or OpCode.JumpIfTrue or OpCode.And or OpCode.Or =>
                JumpInstruction(opCode: op, chunk: chunk, offset: offset, sign: 1, sb: sb),
            OpCode.Loop =>
                JumpInstruction(opCode: op, chunk: chunk, offset: offset, sign: -1, sb: sb),
            OpCode.Invoke or OpCode.InvokeExact or OpCode.SuperInvoke or OpCode.NewExact =>
                InvokeInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.InvokeGeneric or OpCode.SuperInvokeGeneric or OpCode.SuperInvokeExact =>
                InvokeGenericInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.GetLocalConst =>
                SuperInstruction2(opCode: op, chunk: chunk, offset: offset, totalSize: 6, sb: sb),
            OpCode.GetLocalConstLess or OpCode.GetLocalConstSubtract or OpCode.GetLocalConstPower =>
                SuperInstruction2(opCode: op, chunk: chunk, offset: offset, totalSize: 7, sb: sb),
            OpCode.GetLocal0Const or OpCode.GetLocal1Const =>
                ShortSuperInstruction(opCode: op, chunk: chunk, offset: offset, totalSize: 4, sb: sb),
            OpCode.GetLocal0ConstLess or OpCode.GetLocal1ConstLess or
            OpCode.GetLocal0ConstSubtract or OpCode.GetLocal1ConstSubtract or
            OpCode.GetLocal0ConstPower or OpCode.GetLocal1ConstPower =>
                ShortSuperInstruction(opCode: op, chunk: chunk, offset: offset, totalSize: 5, sb: sb),
            OpCode.GetLocal0GetProperty =>
                GetLocal0GetPropertyInstruction(chunk, offset, sb),
            OpCode.GetLocalLocalAdd or OpCode.GetLocalLocalSubtract or OpCode.GetLocalLocalMultiply =>
                GetLocalLocalBinaryInstruction(chunk, offset, sb),
            OpCode.GetLocalLocalMultiplyAdd or OpCode.GetLocalLocalMultiplySubtract =>
                GetLocalLocalBinaryInstruction(chunk, offset, sb, totalSize: 8),
            OpCode.GetGlobalGetLocalIndexGetArray =>
                GetGlobalGetLocalIndexGetArrayInstruction(chunk, offset, sb),
            OpCode.GetGlobalGetLocal0IndexGetArray or OpCode.GetGlobalGetLocal1IndexGetArray or
            OpCode.GetGlobalGetLocal2IndexGetArray or OpCode.GetGlobalGetLocal3IndexGetArray =>
                GetGlobalGetLocalShortIndexGetArrayInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.UpdateGlobalArrayLocalMultiplyAdd or OpCode.UpdateGlobalArrayLocalMultiplySubtract =>
                UpdateGlobalArrayLocalMultiplyInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.UpdateGlobalArrayShortLocalIndexedMultiplyAdd =>
                UpdateGlobalArrayShortLocalIndexedMultiplyInstruction(chunk: chunk, offset: offset, sb: sb),
            OpCode.ForIntCheckUp or OpCode.ForIntCheckDown =>
                ForCheckInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.ForIntIncrementUp or OpCode.ForIntDecrementDown =>
                ForIncrementInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb),
            OpCode.ForFixedCheckUp or OpCode.ForFixedCheckDown =>
                ForFixedInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb, check: true),
            OpCode.ForFixedAdvanceUp or OpCode.ForFixedAdvanceDown =>
                ForFixedInstruction(opCode: op, chunk: chunk, offset: offset, sb: sb, check: false),
            _ => UnknownInstruction(opCode: op, offset: offset, sb: sb)
        };
    }

    /// <summary>
    /// Decodes both fixed for-loop forms. Each starts with two u16 operands, visible and next. The
    /// check form then holds an end operand and a forward jump, for 9 bytes in all. The advance
    /// form then holds a backward jump, for 7 bytes. Both jumps are measured from the end of the
    /// instruction. For example, a check at offset 100 with jump 20 targets 129, and an advance at
    /// offset 100 with jump 30 targets 77.
    /// </summary>
    private static int ForFixedInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb, bool check)
    {
        ushort visible = chunk.ReadUInt16(offset + 1);
        ushort next = chunk.ReadUInt16(offset + 3);
        if (check)
        {
            ushort curriedEnd = chunk.ReadUInt16(offset + 5);
            int target = offset + 9 + chunk.ReadUInt16(offset + 7);
            sb.AppendLine($"{opCode,-24} visible={visible}, next={next}, end={curriedEnd} -> {target}");
            return offset + 9;
        }

        int stepTarget = offset + 7 - chunk.ReadUInt16(offset + 5);
        sb.AppendLine($"{opCode,-24} visible={visible}, next={next} -> {stepTarget}");
        return offset + 7;
    }

    /// <summary>
    /// Opcodes with no operands take up exactly one byte.
    /// </summary>
    private static int SimpleInstruction(OpCode opCode, int offset, StringBuilder sb)
    {
        sb.AppendLine(opCode.ToString());
        return offset + 1;
    }

    /// <summary>
    /// One u16 constant index follows the opcode, for 3 bytes in all; the constant's value is shown
    /// in quotes.
    /// </summary>
    private static int ConstantInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort constant = chunk.ReadUInt16(offset + 1);
        object constVal = constant < chunk.Constants.Count ? chunk.Constants[constant] : "???";
        sb.AppendLine($"{opCode,-16} {constant,4} '{constVal}'");
        return offset + 3;
    }

    /// <summary>
    /// The name constant is followed by a flags byte, for 4 bytes in all. Only the highest matching
    /// bit decides the kind, so flags 6 (enum and interface bits) shows "interface".
    /// </summary>
    private static int ClassInstruction(Chunk chunk, int offset, StringBuilder sb)
    {
        ushort constant = chunk.ReadUInt16(offset + 1);
        byte flags = chunk.ReadByte(offset + 3);
        object nameVal = constant < chunk.Constants.Count ? chunk.Constants[constant] : "???";
        string kind = (flags & 8) != 0 ? "module" :
                      (flags & 4) != 0 ? "interface" :
                      (flags & 2) != 0 ? "enum" :
                      (flags & 1) != 0 ? "abstract" : "concrete";
        sb.AppendLine($"{"Class",-16} {constant,4} '{nameVal}' ({kind})");
        return offset + 4;
    }

    /// <summary>
    /// One u16 operand, printed as a plain number with no constant lookup; 3 bytes in all.
    /// </summary>
    private static int SlotInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort slot = chunk.ReadUInt16(offset + 1);
        sb.AppendLine($"{opCode,-16} {slot,4}");
        return offset + 3;
    }

    /// <summary>
    /// One byte operand; 2 bytes in all.
    /// </summary>
    private static int ByteInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        byte slot = chunk.ReadByte(offset + 1);
        sb.AppendLine($"{opCode,-16} {slot,4}");
        return offset + 2;
    }

    /// <summary>
    /// Two one-byte operands; 3 bytes in all.
    /// </summary>
    private static int TwoByteInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        byte index = chunk.ReadByte(offset + 1);
        byte count = chunk.ReadByte(offset + 2);
        sb.AppendLine($"{opCode,-16} {index,4} {count,4}");
        return offset + 3;
    }

    /// <summary>
    /// The u16 distance is measured from the end of this 3-byte instruction, and sign sets its
    /// direction. For example, a Loop at offset 10 with distance 5 targets 10 + 3 - 5 = 8.
    /// </summary>
    private static int JumpInstruction(OpCode opCode, Chunk chunk, int offset, int sign, StringBuilder sb)
    {
        ushort jump = chunk.ReadUInt16(offset + 1);
        int target = offset + 3 + sign * jump;
        sb.AppendLine($"{opCode,-16} {offset,4} -> {target}");
        return offset + 3;
    }

    /// <summary>
    /// A u16 name constant followed by an argument-count byte; 4 bytes in all.
    /// </summary>
    private static int InvokeInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort constant = chunk.ReadUInt16(offset + 1);
        byte argCount = chunk.ReadByte(offset + 3);
        object nameVal = constant < chunk.Constants.Count ? chunk.Constants[constant] : "???";
        sb.AppendLine($"{opCode,-16} ({argCount} args) {constant,4} '{nameVal}'");
        return offset + 4;
    }

    /// <summary>
    /// Same layout as InvokeInstruction plus a type-argument-count byte; 5 bytes in all.
    /// </summary>
    private static int InvokeGenericInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort constant = chunk.ReadUInt16(offset + 1);
        byte argCount = chunk.ReadByte(offset + 3);
        byte typeArgCount = chunk.ReadByte(offset + 4);
        object nameVal = constant < chunk.Constants.Count ? chunk.Constants[constant] : "???";
        sb.AppendLine($"{opCode,-16} ({argCount} args, {typeArgCount} type args) {constant,4} '{nameVal}'");
        return offset + 5;
    }


    /// <summary>
    /// Only bit 0 gets a label ("readonly"); the raw flags value is printed as well, so other bits
    /// stay visible.
    /// </summary>
    private static int PropertyMetaInstruction(Chunk chunk, int offset, StringBuilder sb)
    {
        ushort constant = chunk.ReadUInt16(offset + 1);
        byte flags = chunk.ReadByte(offset + 3);
        object nameVal = constant < chunk.Constants.Count ? chunk.Constants[constant] : "???";
        string attrs = (flags & 1) != 0 ? " readonly" : "";
        sb.AppendLine($"{"PropertyMeta",-16} {constant,4} '{nameVal}' flags={flags}{attrs}");
        return offset + 4;
    }

    /// <summary>
    /// Variable length. After the 3-byte head, each upvalue of the referenced function takes 3 more
    /// bytes: a byte that is 1 for a local capture, then a u16 index. A function with 2 upvalues
    /// therefore spans 9 bytes.
    /// </summary>
    private static int ClosureInstruction(Chunk chunk, int offset, StringBuilder sb)
    {
        offset++;
        ushort constant = chunk.ReadUInt16(offset);
        offset += 2;
        object? fnVal = constant < chunk.Constants.Count ? chunk.Constants[constant] : null;
        sb.AppendLine($"{"Closure",-16} {constant,4} '{fnVal}'");

        // The upvalue count comes from the constant itself. If the index is out of range or the
        // constant is not a function, no upvalue bytes are stepped over.
        if (fnVal is TelsarenFunction fn)
        {
            for (int j = 0; j < fn.UpvalueCount; j++)
            {
                bool isLocal = chunk.ReadByte(offset) == 1;
                ushort index = chunk.ReadUInt16(offset + 1);
                // Each upvalue row prints its own byte offset so it lines up with the main rows.
                sb.AppendLine($"{offset:D4}    |                     {(isLocal ? "local" : "upvalue")} {index}");
                offset += 3;
            }
        }

        return offset;
    }

    /// <summary>
    /// Each u16 jump is measured from the position of its own operand, not from the end of the
    /// instruction. A Try at offset 20 with a catch distance of 10 gives a catch target of 31. It
    /// is 5 bytes in all.
    /// </summary>
    private static int TryInstruction(Chunk chunk, int offset, StringBuilder sb)
    {
        ushort catchJump = chunk.ReadUInt16(offset + 1);
        ushort finallyJump = chunk.ReadUInt16(offset + 3);
        sb.AppendLine($"{"Try",-16} catch -> {offset + 1 + catchJump}, finally -> {offset + 3 + finallyJump}");
        return offset + 5;
    }

    /// <summary>
    /// Two u16 constant indexes, each resolved on its own; 5 bytes in all.
    /// </summary>
    private static int TwoConstantInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort const1 = chunk.ReadUInt16(offset + 1);
        ushort const2 = chunk.ReadUInt16(offset + 3);
        object v1 = const1 < chunk.Constants.Count ? chunk.Constants[const1] : "???";
        object v2 = const2 < chunk.Constants.Count ? chunk.Constants[const2] : "???";
        sb.AppendLine($"{opCode,-16} {const1,4} '{v1}', {const2,4} '{v2}'");
        return offset + 5;
    }

    /// <summary>
    /// Reads a u16 slot at +1 and a u16 constant at +4. The byte at +3 and any bytes after +5 are
    /// not shown. The caller passes the total length, 6 or 7.
    /// </summary>
    private static int SuperInstruction2(OpCode opCode, Chunk chunk, int offset, int totalSize, StringBuilder sb)
    {
        ushort slot = chunk.ReadUInt16(offset + 1);
        ushort constant = chunk.ReadUInt16(offset + 4);
        object nameVal = constant < chunk.Constants.Count ? chunk.Constants[constant] : "???";
        sb.AppendLine($"{opCode,-24} slot {slot,4}, const {constant,4} '{nameVal}'");
        return offset + totalSize;
    }

    /// <summary>
    /// The byte at +1 is not shown. The u16 constant sits at +2, and the caller passes the total
    /// length, 4 or 5.
    /// </summary>
    private static int ShortSuperInstruction(OpCode opCode, Chunk chunk, int offset, int totalSize, StringBuilder sb)
    {
        ushort constant = chunk.ReadUInt16(offset + 2);
        object nameVal = constant < chunk.Constants.Count ? chunk.Constants[constant] : "???";
        sb.AppendLine($"{opCode,-24} const {constant,4} '{nameVal}'");
        return offset + totalSize;
    }

    /// <summary>
    /// Holds three u16 operands: slot, end, and a forward exit distance measured from the end of
    /// the 7-byte instruction.
    /// </summary>
    private static int ForCheckInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort visible = chunk.ReadUInt16(offset + 1);
        ushort end = chunk.ReadUInt16(offset + 3);
        ushort exitJump = chunk.ReadUInt16(offset + 5);
        int target = offset + 7 + exitJump;
        sb.AppendLine($"{opCode,-24} i={visible}, end={end} -> {target}");
        return offset + 7;
    }

    /// <summary>
    /// The u16 distance points backward from the end of the 5-byte instruction. For example, offset
    /// 50 with distance 20 targets 35.
    /// </summary>
    private static int ForIncrementInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort visible = chunk.ReadUInt16(offset + 1);
        ushort loopJump = chunk.ReadUInt16(offset + 3);
        int target = offset + 5 - loopJump;
        sb.AppendLine($"{opCode,-24} i={visible} -> {target}");
        return offset + 5;
    }

    /// <summary>
    /// The property-name constant is read at +2, skipping the byte at +1; 4 bytes in all.
    /// </summary>
    private static int GetLocal0GetPropertyInstruction(Chunk chunk, int offset, StringBuilder sb)
    {
        ushort propertyConstant = chunk.ReadUInt16(offset + 2);
        object propertyName = propertyConstant < chunk.Constants.Count ? chunk.Constants[propertyConstant] : "???";
        sb.AppendLine($"{"GetLocal0GetProperty",-24} '{propertyName}'");
        return offset + 4;
    }

    /// <summary>
    /// Reads the opcode back from the chunk, so one helper serves all its opcodes. The two u16
    /// slots sit at +1 and +4, and bytes in between or after are not shown. The length is 7 by
    /// default and 8 for the multiply-add and multiply-subtract forms.
    /// </summary>
    private static int GetLocalLocalBinaryInstruction(Chunk chunk, int offset, StringBuilder sb, int totalSize = 7)
    {
        ushort left = chunk.ReadUInt16(offset + 1);
        ushort right = chunk.ReadUInt16(offset + 4);
        OpCode opCode = (OpCode)chunk.ReadByte(offset);
        sb.AppendLine($"{opCode,-24} left {left,4}, right {right,4}");
        return offset + totalSize;
    }

    /// <summary>
    /// A u16 constant at +1 names the global and a u16 index slot sits at +4; 7 bytes in all.
    /// </summary>
    private static int GetGlobalGetLocalIndexGetArrayInstruction(Chunk chunk, int offset, StringBuilder sb)
    {
        ushort global = chunk.ReadUInt16(offset + 1);
        ushort indexSlot = chunk.ReadUInt16(offset + 4);
        object globalName = global < chunk.Constants.Count ? chunk.Constants[global] : "???";
        sb.AppendLine($"{"GetGlobalGetLocalIndexGetArray",-24} global {global,4} '{globalName}', slot {indexSlot,4}");
        return offset + 7;
    }

    /// <summary>
    /// The index slot comes from the opcode itself rather than from an operand, so only the u16
    /// global constant follows; 5 bytes in all. Any opcode outside the four listed shows slot -1.
    /// </summary>
    private static int GetGlobalGetLocalShortIndexGetArrayInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort global = chunk.ReadUInt16(offset + 1);
        object globalName = global < chunk.Constants.Count ? chunk.Constants[global] : "???";
        int indexSlot = opCode switch
        {
            OpCode.GetGlobalGetLocal0IndexGetArray => 0,
            OpCode.GetGlobalGetLocal1IndexGetArray => 1,
            OpCode.GetGlobalGetLocal2IndexGetArray => 2,
            OpCode.GetGlobalGetLocal3IndexGetArray => 3,
            _ => -1
        };
        sb.AppendLine($"{opCode,-24} global {global,4} '{globalName}', slot {indexSlot,4}");
        return offset + 5;
    }

    /// <summary>
    /// Only four u16 operands at +1, +4, +14 and +17 are shown; the other bytes in this 22-byte
    /// instruction are skipped.
    /// </summary>
    private static int UpdateGlobalArrayLocalMultiplyInstruction(OpCode opCode, Chunk chunk, int offset, StringBuilder sb)
    {
        ushort global = chunk.ReadUInt16(offset + 1);
        object globalName = global < chunk.Constants.Count ? chunk.Constants[global] : "???";
        ushort indexSlot = chunk.ReadUInt16(offset + 4);
        ushort left = chunk.ReadUInt16(offset + 14);
        ushort right = chunk.ReadUInt16(offset + 17);
        sb.AppendLine($"{opCode,-24} global {global,4} '{globalName}', index {indexSlot,4}, left {left,4}, right {right,4}");
        return offset + 22;
    }

    /// <summary>
    /// The scalar slot is recovered from the opcode byte at +13, which must be one of GetLocal0 to
    /// GetLocal3; anything else shows -1. The 24-byte instruction also holds a source constant at
    /// +15. The label is fixed because only one opcode reaches this helper.
    /// </summary>
    private static int UpdateGlobalArrayShortLocalIndexedMultiplyInstruction(Chunk chunk, int offset, StringBuilder sb)
    {
        ushort global = chunk.ReadUInt16(offset + 1);
        object globalName = global < chunk.Constants.Count ? chunk.Constants[global] : "???";
        ushort indexSlot = chunk.ReadUInt16(offset + 4);
        OpCode scalarOp = (OpCode)chunk.ReadByte(offset + 13);
        int scalarSlot = scalarOp switch
        {
            OpCode.GetLocal0 => 0,
            OpCode.GetLocal1 => 1,
            OpCode.GetLocal2 => 2,
            OpCode.GetLocal3 => 3,
            _ => -1
        };
        ushort source = chunk.ReadUInt16(offset + 15);
        object sourceName = source < chunk.Constants.Count ? chunk.Constants[source] : "???";
        sb.AppendLine($"{"UpdateGlobalArrayShortLocalIndexedMultiplyAdd",-24} target {global,4} '{globalName}', index {indexSlot,4}, scalar {scalarSlot,4}, source {source,4} '{sourceName}'");
        return offset + 24;
    }

    /// <summary>
    /// Prints both the raw byte and its enum name, then moves on by a single byte so the listing
    /// keeps going.
    /// </summary>
    private static int UnknownInstruction(OpCode opCode, int offset, StringBuilder sb)
    {
        sb.AppendLine($"Unknown opcode {(byte)opCode} ({opCode})");
        return offset + 1;
    }
}
