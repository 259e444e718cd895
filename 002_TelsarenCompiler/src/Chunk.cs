/*
 * Collects a bytecode stream and a deduplicated constant pool during compilation, then Freeze
 * snapshots both into arrays. Each WriteByte call appends one byte and one SourceMap entry, so the
 * two lists stay index-aligned unless WriteByteWithoutSourceLocation is used. Multi-byte operands
 * are stored high byte first and can be rewritten in place with PatchUInt16.
 */
namespace Telsaren.Compiler;

using System.Runtime.CompilerServices;
using Telsaren.Compiler.Emit;
using Telsaren.Runtime;

public class Chunk
{
    public List<byte> Code { get; } = [];
    public List<object> Constants { get; } = [];
    public List<SourceLocation> SourceMap { get; } = [];
    public List<LocalSymbolInfo> LocalSymbols { get; } = [];

    /// <summary>
    /// These are null until Freeze allocates them; each cache array then has one slot per code
    /// byte, so a byte offset indexes it directly.
    /// </summary>
    public InlineCache[] InlineCaches;
    public NativeSharedInvokeInlineCache[] NativeSharedInvokeInlineCaches;
    public NativeInvokeInlineCache[] NativeInvokeInlineCaches;
    public PropertyInlineCache[] PropertyInlineCaches;

    public int[] GlobalSlotMap;

    public int Count => Code.Count;

    public void WriteByte(byte value, SourceLocation location)
    {
        Code.Add(value);
        SourceMap.Add(location);
    }

    /// <summary>
    /// Adds no SourceMap entry, so for every later byte the SourceMap index no longer matches the
    /// Code offset.
    /// </summary>
    public void WriteByteWithoutSourceLocation(byte value) => Code.Add(value);

    public void WriteOpCode(OpCode opCode, SourceLocation location) => WriteByte((byte)opCode, location);

    public void WriteUInt16(ushort value, SourceLocation location)
    {
        // High byte first: 0x1234 is written as 0x12 then 0x34, and both bytes carry the same
        // location.
        WriteByte((byte)(value >> 8), location);
        WriteByte((byte)(value & 0xFF), location);
    }

    /// <summary>
    /// Negative values keep their two's-complement bits, so -2 is stored as 0xFFFE and ReadInt16
    /// returns -2.
    /// </summary>
    public void WriteInt16(short value, SourceLocation location) => WriteUInt16((ushort)value, location);

    public ushort AddConstant(object value)
    {
        // Deduplicate constants to avoid bloat from repeated literals.
        for (int i = 0; i < Constants.Count; i++)
        {
            // A linear scan, so each call costs time in proportion to the pool size; a match
            // returns the existing index and the pool does not grow.
            if (ConstantsEqual(Constants[i], value))
            {
                return (ushort)i;
            }
        }

        // Indices must fit an unsigned 16-bit operand. The limit is checked only for new values,
        // so a duplicate still succeeds when the pool is full.
        if (Constants.Count >= 65535)
        {
            throw new InvalidOperationException("Too many constants in chunk (max 65535).");
        }

        Constants.Add(value);
        return (ushort)(Constants.Count - 1);
    }

    private static bool ConstantsEqual(object existing, object candidate)
    {
        if (existing is double d1 && candidate is double d2)
        {
            // Comparing bit patterns keeps 0.0 and -0.0 as separate entries, which double.Equals
            // would merge.
            return BitConverter.DoubleToInt64Bits(d1) == BitConverter.DoubleToInt64Bits(d2);
        }

        if (existing is DecimalConstant dec1 && candidate is DecimalConstant dec2)
        {
            // Comparing raw bits keeps 1.0m and 1.00m apart, because decimal equality ignores
            // scale.
            return decimal.GetBits(dec1.Value).AsSpan().SequenceEqual(decimal.GetBits(dec2.Value));
        }

        // Values of different runtime types, such as an int 1 and a double 1.0, do not match here.
        return existing.Equals(candidate);
    }

    public byte ReadByte(int offset) => Code[offset];

    public ushort ReadUInt16(int offset)
    {
        return (ushort)((Code[offset] << 8) | Code[offset + 1]);
    }

    public short ReadInt16(int offset) => (short)ReadUInt16(offset);

    /// <summary>
    /// Overwrites two bytes that must already exist and leaves SourceMap unchanged.
    /// </summary>
    public void PatchUInt16(int offset, ushort value)
    {
        Code[offset] = (byte)(value >> 8);
        Code[offset + 1] = (byte)(value & 0xFF);
    }
    public byte[] FrozenCode { get; private set; }
    public object[] FrozenConstants { get; private set; }
    public bool IsFrozen => FrozenCode != null;

    public void Freeze()
    {
        // These are copies, so writes to Code or Constants after Freeze are not seen in
        // FrozenCode. Calling Freeze again replaces every cache array with an empty one.
        FrozenCode = Code.ToArray();
        FrozenConstants = Constants.ToArray();
        var size = FrozenCode.Length;
        InlineCaches = new InlineCache[size];
        NativeSharedInvokeInlineCaches = new NativeSharedInvokeInlineCache[size];
        NativeInvokeInlineCaches = new NativeInvokeInlineCache[size];
        PropertyInlineCaches = new PropertyInlineCache[size];
    }
}
