/*
 * Provides exact tick arithmetic for Duration values stored as plain longs, with no shared state.
 * Each public operation first rejects the reserved infinite operand, then works in checked integer
 * math or in double. Integer results pass through RequireFiniteResult, and double results pass
 * through RoundToFiniteTicks. A bad operand raises InvalidOperationException. An overflow, or a
 * result that lands on the reserved value, raises OverflowException with a message naming the
 * operation.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Exact integer-tick arithmetic for Duration values.
///
/// Durations are signed 64-bit tick counts. The largest value is reserved
/// for Duration.Infinite: operations reject it as an operand and never
/// produce it from finite operands. Fractional numeric inputs are rounded
/// half away from zero; non-finite numbers are rejected.
/// </summary>
public static class DurationMath
{
    /// <summary>
    /// The tick size matches TimeSpan's 100-nanosecond tick, so ToInvariantString can hand counts
    /// straight to TimeSpan.FromTicks. Each larger unit is the previous one times 1,000, 60, 60 and
    /// 24.
    /// </summary>
    public const long TicksPerMillisecond = 10_000L;
    public const long TicksPerSecond = 10_000_000L;
    public const long TicksPerMinute = 600_000_000L;
    public const long TicksPerHour = 36_000_000_000L;
    public const long TicksPerDay = 864_000_000_000L;
    public const long InfiniteTicks = long.MaxValue;
    public const long MaxFiniteTicks = long.MaxValue - 1L;

    public static bool IsInfinite(long ticks) => ticks == InfiniteTicks;

    public static long FromTicks(long ticks)
    {
        if (ticks == InfiniteTicks) throw new OverflowException("Duration.FromTicks() cannot create the reserved Duration.Infinite value.");
        return ticks;
    }

    public static long FromUnit(double value, long ticksPerUnit)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value), "Duration values must be finite numbers.");
        // The value is scaled in double before rounding half away from zero, so FromUnit(2.5, 1)
        // gives 3 and FromUnit(-2.5, 1) gives -3.
        return RoundToFiniteTicks(value * ticksPerUnit, "Duration value");
    }

    public static long Add(long left, long right)
    {
        RequireFinite(left, "Duration addition");
        RequireFinite(right, "Duration addition");
        // Overflow in the checked sum and a sum of exactly long.MaxValue (for example
        // MaxFiniteTicks + 1) both throw inside the try, so the catch reports both with the same
        // out-of-range message.
        try { return RequireFiniteResult(checked(left + right)); }
        catch (OverflowException) { throw new OverflowException("Duration addition is out of range."); }
    }

    public static long Subtract(long left, long right)
    {
        RequireFinite(left, "Duration subtraction");
        RequireFinite(right, "Duration subtraction");
        try { return RequireFiniteResult(checked(left - right)); }
        catch (OverflowException) { throw new OverflowException("Duration subtraction is out of range."); }
    }

    public static long Negate(long value)
    {
        RequireFinite(value, "Duration negation");
        // Negating long.MinValue has no long result, so it is refused here instead of wrapping
        // back to long.MinValue.
        if (value == long.MinValue) throw new OverflowException("Duration negation is out of range.");
        return -value;
    }

    public static long Multiply(long ticks, long factor)
    {
        RequireFinite(ticks, "Duration multiplication");
        try { return RequireFiniteResult(checked(ticks * factor)); }
        catch (OverflowException) { throw new OverflowException("Duration multiplication is out of range."); }
    }

    public static long Multiply(long ticks, double factor)
    {
        RequireFinite(ticks, "Duration multiplication");
        if (!double.IsFinite(factor)) throw new ArgumentOutOfRangeException(nameof(factor), "Duration multiplication requires a finite scale factor.");
        // These exact cases skip the double path, which cannot hold longs above 2^53 exactly. A
        // factor of ±1 keeps ticks exact, and 0 (including -0.0) yields 0 for any tick count.
        if (factor == 0) return 0L;
        if (factor == 1) return ticks;
        if (factor == -1) return Negate(ticks);
        return RoundToFiniteTicks(ticks * factor, "Duration multiplication");
    }

    public static long Divide(long ticks, long divisor)
    {
        RequireFinite(ticks, "Duration division");
        if (divisor == 0) throw new DivideByZeroException("Duration division by zero is not allowed.");
        // long.MinValue / -1 is the only quotient too large for a long, so it is reported as a
        // Duration overflow.
        if (ticks == long.MinValue && divisor == -1) throw new OverflowException("Duration division is out of range.");

        // Integer division truncates toward zero, and the remainder takes the sign of ticks. The
        // steps below turn this into rounding half away from zero.
        var quotient = ticks / divisor;
        var remainder = ticks % divisor;
        if (remainder == 0) return RequireFiniteResult(quotient);

        var absoluteRemainder = AbsoluteAsUInt64(remainder);
        var absoluteDivisor = AbsoluteAsUInt64(divisor);
        // When the remainder is below half the divisor, the truncated quotient stands. Doubling
        // cannot overflow because |remainder| < |divisor| <= 2^63. For 7 / 3 the remainder is 1
        // and 2 < 3, giving 2; for 7 / 2 the remainder is 1 and 2 >= 2, so the result rounds up to
        // 4.
        if (absoluteRemainder * 2 < absoluteDivisor) return RequireFiniteResult(quotient);

        // The step moves away from zero: -7 / 2 truncates to -3 with remainder -1 and becomes -4.
        var direction = ((ticks < 0) ^ (divisor < 0)) ? -1L : 1L;
        try { return RequireFiniteResult(checked(quotient + direction)); }
        catch (OverflowException) { throw new OverflowException("Duration division is out of range."); }
    }

    public static long Divide(long ticks, double divisor)
    {
        RequireFinite(ticks, "Duration division");
        if (divisor == 0) throw new DivideByZeroException("Duration division by zero is not allowed.");
        if (!double.IsFinite(divisor)) throw new ArgumentOutOfRangeException(nameof(divisor), "Duration division requires a finite divisor.");
        if (divisor == 1) return ticks;
        if (divisor == -1) return Negate(ticks);
        return RoundToFiniteTicks(ticks / divisor, "Duration division");
    }

    public static double Ratio(long left, long right)
    {
        RequireFinite(left, "Duration ratio");
        RequireFinite(right, "Duration ratio");
        if (right == 0) throw new DivideByZeroException("Duration ratio division by zero is not allowed.");
        // Casting left first makes this a floating-point division, so Ratio(1, 2) is 0.5.
        return (double)left / right;
    }

    /// <summary>
    /// Uses TimeSpan's constant "c" format, so 15,000,000 ticks prints as 00:00:01.5000000.
    /// </summary>
    public static string ToInvariantString(long ticks)
        => ticks == InfiniteTicks ? "Infinite" : TimeSpan.FromTicks(ticks).ToString("c", System.Globalization.CultureInfo.InvariantCulture);

    private static long RoundToFiniteTicks(double value, string operation)
    {
        if (!double.IsFinite(value)) throw new OverflowException(operation + " is out of range.");
        var rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        long result;
        // The checked conversion throws for rounded values outside the long range, including 2^63,
        // the double nearest long.MaxValue.
        try { result = checked((long)rounded); }
        catch (OverflowException) { throw new OverflowException(operation + " is out of range."); }
        if (result == InfiniteTicks) throw new OverflowException(operation + " cannot create the reserved Duration.Infinite value.");
        return result;
    }

    private static void RequireFinite(long ticks, string operation)
    {
        if (ticks == InfiniteTicks) throw new InvalidOperationException(operation + " cannot be applied to Duration.Infinite.");
    }

    private static long RequireFiniteResult(long ticks)
    {
        if (ticks == InfiniteTicks) throw new OverflowException("Duration arithmetic cannot create the reserved Duration.Infinite value.");
        return ticks;
    }

    /// <summary>
    /// Adding 1 before negating keeps the negation in range, and the final +1 wraps under
    /// unchecked, so long.MinValue maps to 2^63. For example, -5 becomes 5.
    /// </summary>
    private static ulong AbsoluteAsUInt64(long value) => value >= 0 ? unchecked((ulong)value) : unchecked((ulong)(-(value + 1) + 1));
}
