using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class RandomIntegerGenerator
{
    /// Unbiased integer in the checked inclusive interval [min, max]. The range size is
    /// computed modularly so the full signed range is representable.
    public static long NextInclusive(Random rng, long min, long max)
    {
        // Inside the int range the built-in Random.Next is used directly; max must be below
        // int.MaxValue so that max + 1 does not overflow.
        if (min >= int.MinValue && max < int.MaxValue) return rng.Next((int)min, (int)max + 1);
        // Unchecked wrap gives the count of values; it is 0 only for the whole long range, where
        // every 64-bit pattern is valid.
        var width = unchecked((ulong)(max - min + 1));
        var offset = width == 0 ? NextUInt64(rng) : NextUInt64(rng, width);
        // Adding the offset back wraps modularly, so the result stays within [min, max] even when
        // the range crosses zero.
        return min + unchecked((long)offset);
    }

    /// Bounded-integer rejection method, implemented with Random byte fills.
    private static ulong NextUInt64(Random rng, ulong exclusiveUpperBound)
    {
        // 2^64 mod bound, computed without 128-bit arithmetic; values below it are rejected so the
        // values that remain form whole multiples of bound and the modulo is unbiased.
        var threshold = (0UL - exclusiveUpperBound) % exclusiveUpperBound;
        ulong value;
        // Each retry draws fresh bytes; the rejection chance is under one half, so the loop ends
        // quickly.
        do value = NextUInt64(rng);
        while (value < threshold);
        return value % exclusiveUpperBound;
    }

    private static ulong NextUInt64(Random rng)
    {
        Span<byte> bytes = stackalloc byte[8];
        rng.NextBytes(bytes);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes);
    }
}

// =====================================================================================
// Random — a per-instance seeded PRNG (System.Random), held in a ConditionalWeakTable
// keyed by the instance.
// =====================================================================================

internal static partial class RandomMethods
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TelsarenInstance, Random> RngTable = new();

    public static void Register(VM.VM vm) => Register((IExecutionNativeRegistry)new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("Random", "Constructor", 0, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args)
        {
            // A Nil field marks an unseeded instance, so the Seed property returns Nil for it.
            args[0].AsObject.InstanceFields[RandomKey] = Value.NothingValue;
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Random", "Constructor", 1, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args) {
            args[0].AsObject.InstanceFields[RandomKey] = NumberInput.RequiredLong(args[1], "Seed");
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Random", "NextInt", 2, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args) { Value lowValue = NumberInput.Required(args[1], "Low"), highValue = NumberInput.Required(args[2], "High");
        // Mixing Int and Num bounds is rejected rather than silently choosing one arithmetic.
        if (lowValue.IsInt != highValue.IsInt) throw NumberInput.TypeError("low and high must both be Int or both be Num.");
        if (lowValue.IsInt) { long low = lowValue.AsInt, high = highValue.AsInt; if (low > high) throw new VM.RuntimeError("low must not be greater than high."); return Value.Int(RandomIntegerGenerator.NextInclusive(GetRng(args)!, low, high)); }
        // The Num form yields values in [low, high); high is excluded, unlike the Int form.
        return Value.Bits(NumberOutput.Checked(GetRng(args)!.NextDouble() * (highValue.AsDouble - lowValue.AsDouble) + lowValue.AsDouble));
        });
        vm.RegisterNativeMethod("Random", "NextDouble", 0, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args)
        {
            return Value.Dbl(GetRng(args)!.NextDouble());
        });
        vm.RegisterNativeMethod("Random", "NextDouble", 2, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args) { Value lowVal = NumberInput.Required(args[1], "Low"), highVal = NumberInput.Required(args[2], "High");
        return Value.Bits(NumberOutput.Checked(lowVal.AsDouble + GetRng(args)!.NextDouble() * (highVal.AsDouble - lowVal.AsDouble)));
        });
        vm.RegisterNativeMethod("Random", "NextBoolean", 0, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args)
        {
            // Next(2) returns 0 or 1 with equal chance.
            return Value.Bool(GetRng(args)!.Next(2) == 1);
        });
        vm.RegisterNativeProperty("Random", "Seed", delegate(ITelsarenExecution _, ReadOnlySpan<Value> args)
        {
            // Only an integer seed is reported; anything else reads as Nil.
            return args[0].AsObject.InstanceFields.TryGetValue(RandomKey, out var seed) && seed.IsInt ? seed : Value.NothingValue;
        });
    }
}
