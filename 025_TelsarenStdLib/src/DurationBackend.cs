/*
 * Converts script Duration values, held as tick counts, into the TimeSpan, millisecond, second and
 * offset forms that backend resources take, and builds Durations back from seconds. Each
 * conversion first checks the value's type. It then handles the infinite Duration sentinel and
 * negative values according to its flags, and only after that converts and range-checks. Failures
 * surface as a RuntimeError naming the member, with TypeMismatch for a wrong type and
 * InvalidArgument for a bad value.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>Shared conversion for backend resource parameters typed as Duration.</summary>
internal static class DurationBackend
{
    /// <summary>
    /// Rejects Duration.Infinite in every case; negatives pass only when allowNegative is set.
    /// </summary>
    public static long RequireFiniteTicks(Value value, string member, bool allowNegative = false)
    {
        long ticks = RequireTicks(value, member);
        if (DurationMath.IsInfinite(ticks))
        {
            throw Invalid(member, "does not accept Duration.Infinite");
        }
        if (!allowNegative && ticks < 0)
        {
            throw Invalid(member, "does not accept negative durations");
        }
        return ticks;
    }

    public static TimeSpan ToTimeSpan(
        Value value,
        string member,
        bool allowNegative = false,
        bool allowInfinite = false)
    {
        long ticks = RequireTicks(value, member);
        if (DurationMath.IsInfinite(ticks))
        {
            if (allowInfinite)
            {
                // The infinite sentinel maps to Timeout.InfiniteTimeSpan, the -1 ms value that
                // .NET timeout parameters treat as waiting indefinitely.
                return Timeout.InfiniteTimeSpan;
            }
            throw Invalid(member, "does not accept Duration.Infinite");
        }
        if (!allowNegative && ticks < 0)
        {
            throw Invalid(member, "does not accept negative durations");
        }
        return TimeSpan.FromTicks(ticks);
    }

    public static TimeSpan ToTimeZoneOffset(Value value, string member)
    {
        long ticks = RequireFiniteTicks(value, member, allowNegative: true);
        // 840 minutes is 14 hours, so the accepted range is -14:00 to +14:00 inclusive.
        const long maximumMagnitude = 840L * TimeSpan.TicksPerMinute;
        if (ticks is < -maximumMagnitude or > maximumMagnitude)
        {
            throw Invalid(member, "requires an offset between -14 and +14 hours");
        }
        // A +5:30 offset passes, while +5:30:15 is rejected for its leftover seconds.
        if (ticks % TimeSpan.TicksPerMinute != 0)
        {
            throw Invalid(member, "requires an offset in whole minutes");
        }
        return TimeSpan.FromTicks(ticks);
    }

    public static int ToWholeMilliseconds(
        Value value,
        string member,
        bool allowNegative = false,
        bool allowInfinite = false,
        int infiniteValue = -1,
        int minimum = 0,
        int maximum = int.MaxValue)
    {
        long ticks = RequireTicks(value, member);
        if (DurationMath.IsInfinite(ticks))
        {
            if (allowInfinite)
            {
                // The caller-chosen infiniteValue is returned without the range check below, so it
                // may lie outside minimum to maximum.
                return infiniteValue;
            }
            throw Invalid(member, "does not accept Duration.Infinite");
        }
        if (!allowNegative && ticks < 0)
        {
            throw Invalid(member, "does not accept negative durations");
        }
        // Rounding happens before the range check, so any nonzero remainder counts as a full unit:
        // 10,001 ticks becomes 2 ms, and with minimum 1 a one-tick duration still passes as 1 ms.
        long milliseconds = RoundAwayFromZero(ticks, TimeSpan.TicksPerMillisecond);
        if (milliseconds < minimum || milliseconds > maximum)
        {
            throw Invalid(member,
                $"is outside the backend range of {minimum} to {maximum} whole milliseconds");
        }
        // Having passed the int-typed bounds check, the value fits in an int, so this checked cast
        // does not throw.
        return checked((int)milliseconds);
    }

    public static int ToWholeSeconds(
        Value value,
        string member,
        bool allowNegative = false,
        bool allowInfinite = false,
        int infiniteValue = -1,
        int minimum = 0,
        int maximum = int.MaxValue)
    {
        long ticks = RequireTicks(value, member);
        if (DurationMath.IsInfinite(ticks))
        {
            if (allowInfinite)
            {
                return infiniteValue;
            }
            throw Invalid(member, "does not accept Duration.Infinite");
        }
        if (!allowNegative && ticks < 0)
        {
            throw Invalid(member, "does not accept negative durations");
        }
        long seconds = RoundAwayFromZero(ticks, TimeSpan.TicksPerSecond);
        if (seconds < minimum || seconds > maximum)
        {
            throw Invalid(member,
                $"is outside the backend range of {minimum} to {maximum} whole seconds");
        }
        return checked((int)seconds);
    }

    public static TimeSpan ToTimerTimeSpan(
        Value value,
        string member,
        bool allowInfinite = false,
        int minimumMilliseconds = 0,
        int maximumMilliseconds = int.MaxValue)
    {
        // Negatives are refused and infinity is mapped to -1, so -1 can only mean infinite and is
        // turned back into Timeout.InfiniteTimeSpan below.
        int milliseconds = ToWholeMilliseconds(
            value,
            member,
            false,
            allowInfinite,
            -1,
            minimumMilliseconds,
            maximumMilliseconds);
        return milliseconds == -1
            ? Timeout.InfiniteTimeSpan
            : TimeSpan.FromMilliseconds(milliseconds);
    }

    public static double ToSeconds(Value value, string member, bool allowNegative = false)
    {
        // A tick is 100 ns, so 15,000,000 ticks gives 1.5 seconds.
        return RequireFiniteTicks(value, member, allowNegative)
            / (double)TimeSpan.TicksPerSecond;
    }

    public static Value FromSeconds(double seconds, string member)
    {
        // Overflow and range exceptions from the conversion are rethrown as an InvalidArgument
        // error naming the member.
        try
        {
            return Value.Duration(
                DurationMath.FromUnit(seconds, TimeSpan.TicksPerSecond));
        }
        catch (Exception error) when (
            error is OverflowException or ArgumentOutOfRangeException)
        {
            throw Invalid(member, "returned a duration outside the supported range");
        }
    }

    private static long RequireTicks(Value value, string member)
    {
        if (value.IsDuration)
        {
            return value.AsDuration;
        }
        throw new RuntimeError(
            member + " requires a Duration value.",
            SourceLocation.None,
            ErrorCategory.TypeMismatch);
    }

    private static long RoundAwayFromZero(long ticks, long ticksPerUnit)
    {
        // Integer division truncates toward zero, so any remainder moves the quotient one step
        // further from zero: 25,000 ticks at 10,000 per unit gives 3, -25,000 gives -3, and
        // -20,000 stays -2.
        long quotient = ticks / ticksPerUnit;
        if (ticks % ticksPerUnit == 0)
        {
            return quotient;
        }
        return ticks > 0 ? quotient + 1 : quotient - 1;
    }

    private static RuntimeError Invalid(string member, string reason)
    {
        return new RuntimeError(
            member + " " + reason + ".",
            SourceLocation.None,
            ErrorCategory.InvalidArgument);
    }
}
