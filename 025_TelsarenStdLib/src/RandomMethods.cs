/*
 * Supplies the native methods behind the script Random class and the unbiased integer generator
 * they use. Each Random object keeps its optional seed in the "$seed" field. Its System.Random
 * lives in a weakly keyed table and is created lazily on the first draw, from whatever seed the
 * field holds at that moment. Both constructors reset the field and drop any cached generator, so
 * the next draw builds a fresh one. NumberInput raises type-mismatch errors for bad arguments, and
 * NumberOutput rejects non-finite Double results.
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class RandomIntegerGenerator
{
    /// Unbiased integer in the checked inclusive interval [min, max]. The range size is
    /// computed modularly so the full signed range is representable.
    public static long NextInclusive(Random rng, long min, long max)
    {
        // The check is max < int.MaxValue because the exclusive bound max + 1 must itself fit in
        // an int.
        if (min >= int.MinValue && max < int.MaxValue) return rng.Next((int)min, (int)max + 1);
        // Counts the values in [min, max] with 64-bit wraparound. Only min = long.MinValue with
        // max = long.MaxValue wraps to 0, meaning all 2^64 values, which takes an unbounded draw.
        var width = unchecked((ulong)(max - min + 1));
        var offset = width == 0 ? NextUInt64(rng) : NextUInt64(rng, width);
        // Adding the offset with wraparound lands inside [min, max] even when the interval spans
        // zero.
        return min + unchecked((long)offset);
    }

    /// Bounded-integer rejection method, implemented with Random byte fills.
    private static ulong NextUInt64(Random rng, ulong exclusiveUpperBound)
    {
        // This is 2^64 mod n, computed by unsigned wraparound. Discarding draws below it leaves a
        // count of accepted values that is an exact multiple of n, so the final modulo is
        // unbiased. For n = 3 the threshold is 1, so only a draw of 0 is retried.
        var threshold = (0UL - exclusiveUpperBound) % exclusiveUpperBound;
        ulong value;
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
    /// <summary>
    /// Entries disappear when their instance is collected, so generators need no explicit removal
    /// beyond the constructors.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TelsarenInstance, Random> RngTable = new();

    public static void Register(VM.VM vm) => Register((IExecutionNativeRegistry)new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("Random", "Constructor", 0, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args)
        {
            // Nothing marks the instance unseeded, and removing the cached generator makes the
            // next draw create an unseeded System.Random.
            args[0].AsObject.SetField(RandomKey, Value.NothingValue);
            RngTable.Remove(args[0].AsObject);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Random", "Constructor", 1, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args) {
            // The seed is stored as a 64-bit Int, but GetRng truncates it to 32 bits, so seeds 1
            // and 4294967297 give the same sequence.
            args[0].AsObject.SetField(RandomKey, Value.Int(NumberInput.RequiredLong(args[1], "Seed")));
            RngTable.Remove(args[0].AsObject);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Random", "NextInt", 2, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args) { Value lowValue = NumberInput.Required(args[1], "Low"), highValue = NumberInput.Required(args[2], "High");
        // Mixed Int and Num bounds are rejected rather than converted, so the argument types
        // choose the branch.
        if (lowValue.IsInt != highValue.IsInt) throw NumberInput.TypeError("low and high must both be Int or both be Num.");
        // Int bounds are inclusive at both ends, so NextInt(1, 6) can return 6.
        if (lowValue.IsInt) { long low = lowValue.AsInt, high = highValue.AsInt; if (low > high) throw NumberInput.TypeError("low must not be greater than high."); return Value.Int(RandomIntegerGenerator.NextInclusive(GetRng(args)!, low, high)); }
        // Scales NextDouble's [0, 1) onto the span. A span that overflows to infinity raises an
        // invalid-argument error through NumberOutput.Checked.
        return Value.Dbl(NumberOutput.Checked(GetRng(args)!.NextDouble() * (highValue.AsDouble - lowValue.AsDouble) + lowValue.AsDouble));
        });
        vm.RegisterNativeMethod("Random", "NextDouble", 0, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args)
        {
            return Value.Dbl(GetRng(args)!.NextDouble());
        });
        // Unlike NextInt, this accepts any mix of Int and Num bounds and returns a Num.
        vm.RegisterNativeMethod("Random", "NextDouble", 2, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args) { Value lowVal = NumberInput.Required(args[1], "Low"), highVal = NumberInput.Required(args[2], "High");
        return Value.Dbl(NumberOutput.Checked(lowVal.AsDouble + GetRng(args)!.NextDouble() * (highVal.AsDouble - lowVal.AsDouble)));
        });
        vm.RegisterNativeMethod("Random", "NextBoolean", 0, delegate(ITelsarenExecution _, ReadOnlySpan<Value> args)
        {
            // Next(2) yields 0 or 1, so true and false are equally likely.
            return Value.Bool(GetRng(args)!.Next(2) == 1);
        });
        vm.RegisterNativeProperty("Random", "Seed", delegate(ITelsarenExecution _, ReadOnlySpan<Value> args)
        {
            // Returns the stored seed only while it is an Int, so unseeded instances report
            // Nothing.
            return args[0].AsObject.TryGetField(RandomKey, out var seed) && seed.IsInt ? seed : Value.NothingValue;
        });
    }

    /// <summary>The "$seed" field the VM declares; Nothing means unseeded.</summary>
    private const string RandomKey = "$seed";

    /// <summary>One generator per instance, seeded from "$seed" when it holds an Integer.</summary>
    private static Random GetRng(ReadOnlySpan<Value> args)
        => RngTable.GetValue(args[0].AsObject, instance =>
            instance.TryGetField(RandomKey, out var seed) && seed.IsInt ? new Random(unchecked((int)seed.AsInt)) : new Random());
}

/// <summary>Numeric argument checks for the Random natives.</summary>
internal static class NumberInput
{
    /// <summary>
    /// Returns the value unchanged, so callers can still tell whether it was integral or a double.
    /// </summary>
    public static Value Required(Value value, string name)
        => value.IsIntegral || value.IsDouble ? value : throw TypeError($"{name} must be a number, not {value.TypeName}.");

    public static long RequiredLong(Value value, string name)
        => value.IsIntegral ? value.AsIntegral : throw TypeError($"{name} must be an Integer, not {value.TypeName}.");

    public static RuntimeError TypeError(string message)
        => new(message, Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);
}

/// <summary>A computed Double must be finite.</summary>
internal static class NumberOutput
{
    public static double Checked(double value)
        => double.IsFinite(value) ? value : throw new RuntimeError("The result is not a finite number.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.InvalidArgument);
}
