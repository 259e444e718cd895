/*
 * Registers the natives of the script Duration type, whose values are 64-bit tick counts.
 * Construction and arithmetic call DurationMath inside Make and Checked, which turn any
 * arithmetic, argument or invalid-operation exception into a RuntimeError, with division by zero
 * given its own category. Readings that need a finite length go through Finite, which rejects
 * Duration.Infinite. Formatting and parsing spell that reserved value as the word Infinite and use
 * TimeSpan patterns for every other value. Parse and TryParse share one nullable parser.
 */
using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Duration: factories, the Total* readings, formatting and parsing over tick counts, with
/// Duration.Infinite as the reserved maximum tick value (see DurationMath).
/// </summary>
internal static class DurationMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        const string type = "Duration";
        registry.RegisterNativeSharedMethod(type, "FromTicks", 1, static (_, args) =>
        {
            // AsIntegral is read before Make, so only DurationMath.FromTicks runs under Checked's
            // exception mapping.
            var ticks = args[0].AsIntegral;
            return Make(() => DurationMath.FromTicks(ticks));
        });
        // This table registers one factory per unit. The factories differ only in the tick count
        // per unit passed to DurationMath.FromUnit.
        foreach (var (name, ticksPerUnit) in new[]
        {
            ("FromMilliseconds", DurationMath.TicksPerMillisecond), ("FromSeconds", DurationMath.TicksPerSecond),
            ("FromMinutes", DurationMath.TicksPerMinute), ("FromHours", DurationMath.TicksPerHour), ("FromDays", DurationMath.TicksPerDay)
        })
        {
            // The lambda captures ticksPerUnit, so it cannot be static. Each foreach iteration has
            // its own variable, so each factory keeps its own unit.
            registry.RegisterNativeSharedMethod(type, name, 1, (_, args) =>
            {
                var value = args[0].AsNumber;
                return Make(() => DurationMath.FromUnit(value, ticksPerUnit));
            });
        }
        registry.RegisterNativeSharedProperty(type, "Zero", static (_, _) => Value.Duration(0));
        // Infinite is the reserved maximum tick value. MaxValue is the largest finite count, so
        // the two are different Durations.
        registry.RegisterNativeSharedProperty(type, "Infinite", static (_, _) => Value.Duration(DurationMath.InfiniteTicks));
        // MinValue is the negative end of the full 64-bit range.
        registry.RegisterNativeSharedProperty(type, "MinValue", static (_, _) => Value.Duration(long.MinValue));
        registry.RegisterNativeSharedProperty(type, "MaxValue", static (_, _) => Value.Duration(DurationMath.MaxFiniteTicks));

        // Ticks and the Total* readings refuse Infinite rather than report the reserved tick count
        // as a length.
        registry.RegisterNativeProperty(type, "Ticks", static (_, args) => Value.Int(Finite(args[0], "Ticks")));
        // Ticks are cast to Double before the division, so a partial unit is kept: half a second
        // gives TotalSeconds 0.5.
        registry.RegisterNativeProperty(type, "TotalMilliseconds", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalMilliseconds") / DurationMath.TicksPerMillisecond));
        registry.RegisterNativeProperty(type, "TotalSeconds", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalSeconds") / DurationMath.TicksPerSecond));
        registry.RegisterNativeProperty(type, "TotalMinutes", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalMinutes") / DurationMath.TicksPerMinute));
        registry.RegisterNativeProperty(type, "TotalHours", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalHours") / DurationMath.TicksPerHour));
        registry.RegisterNativeProperty(type, "TotalDays", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalDays") / DurationMath.TicksPerDay));
        // IsInfinite reads the raw ticks, so it works on every value.
        registry.RegisterNativeProperty(type, "IsInfinite", static (_, args) => Value.Bool(DurationMath.IsInfinite(args[0].AsDuration)));

        // With no format, DurationMath.ToInvariantString gives the text. The other overloads go
        // through Format.
        registry.RegisterNativeMethod(type, "ToString", 0, static (_, args) => Value.Str(DurationMath.ToInvariantString(args[0].AsDuration)));
        registry.RegisterNativeMethod(type, "ToString", 1, static (_, args) => Value.Str(Format(args[0].AsDuration, args[1].AsString, CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToString", 2, static (_, args) => Value.Str(Format(args[0].AsDuration, args[1].AsString, IntegerMethods.Culture(args[2]))));
        // CompareTo compares raw ticks, so Infinite, the maximum tick value, sorts after every
        // finite Duration.
        registry.RegisterNativeMethod(type, "CompareTo", 1, static (_, args) => args[1].IsDuration
            ? Value.Int(args[0].AsDuration.CompareTo(args[1].AsDuration))
            : throw new RuntimeError($"Cannot compare Duration with {args[1].TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch));
        // Duration plus or minus Duration, scaled by a number (on either side), divided by a number
        // (a Duration) or by Duration (their ratio, a Double), with DurationMath's rounding and range.
        NumericHelpers.RegisterOperators(registry, type, static (left, right) => Ticks(left).CompareTo(Ticks(right)),
            static value => Make(() => DurationMath.Negate(value.AsDuration)),
            ("Add", static (left, right) => Make(() => DurationMath.Add(Ticks(left), Ticks(right)))),
            ("Subtract", static (left, right) => Make(() => DurationMath.Subtract(Ticks(left), Ticks(right)))),
            ("Multiply", static (left, right) => left.IsDuration ? Scale(left.AsDuration, right, false) : Scale(Ticks(right), left, false)),
            ("Divide", static (left, right) => right.IsDuration
                ? Checked(() => Value.Dbl(DurationMath.Ratio(Ticks(left), right.AsDuration)))
                : Scale(Ticks(left), right, true)));

        // On failure the error is InvalidArgument and quotes the original text.
        registry.RegisterNativeSharedMethod(type, "Parse", 1, static (_, args) => Value.Duration(Parse(args[0].AsString, CultureInfo.InvariantCulture)
            ?? throw new RuntimeError($"Cannot parse '{args[0].AsString}' as Duration.", SourceLocation.None, ErrorCategory.InvalidArgument)));
        registry.RegisterNativeSharedMethod(type, "Parse", 2, static (_, args) => Value.Duration(Parse(args[0].AsString, IntegerMethods.Culture(args[1]))
            ?? throw new RuntimeError($"Cannot parse '{args[0].AsString}' as Duration.", SourceLocation.None, ErrorCategory.InvalidArgument)));
        // TryParse writes the parsed value (Duration.Zero on failure) through its ByRef argument.
        registry.RegisterNativeSharedMethod(type, "TryParse", 2, static (execution, args) =>
            TryParse(execution, Parse(args[0].AsString, CultureInfo.InvariantCulture), args[1]));
        registry.RegisterNativeSharedMethod(type, "TryParse", 3, static (execution, args) =>
            TryParse(execution, Parse(args[0].AsString, IntegerMethods.Culture(args[1])), args[2]));
    }

    /// <summary>
    /// The tick computation is deferred so that anything DurationMath throws is raised inside
    /// Checked.
    /// </summary>
    private static Value Make(Func<long> ticks) => Checked(() => Value.Duration(ticks()));

    private static Value Checked(Func<Value> operation)
    {
        try
        {
            return operation();
        }
        catch (Exception error) when (error is ArithmeticException or ArgumentException or InvalidOperationException)
        {
            // The exception's own message is kept. DivideByZeroException, which is an
            // ArithmeticException, gets DivisionByZero, and the other filtered types become
            // InvalidArgument. Any other exception type is not caught.
            throw new RuntimeError(error.Message, SourceLocation.None,
                error is DivideByZeroException ? ErrorCategory.DivisionByZero : ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// Ticks is the strict check for operands that must already be Durations, such as either side
    /// of Add or Subtract.
    /// </summary>
    private static long Ticks(Value value) => value.IsDuration
        ? value.AsDuration
        : throw new RuntimeError($"Expected Duration, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>The ticks times or divided by a number: exact for an integral factor.</summary>
    private static Value Scale(long ticks, Value factor, bool divide) => Make(() => factor.IsIntegral
        ? divide ? DurationMath.Divide(ticks, factor.AsIntegral) : DurationMath.Multiply(ticks, factor.AsIntegral)
        : divide ? DurationMath.Divide(ticks, factor.AsNumber) : DurationMath.Multiply(ticks, factor.AsNumber));

    /// <summary>
    /// member names the property in the message, so TotalHours on Infinite reports
    /// Duration.TotalHours.
    /// </summary>
    private static long Finite(Value value, string member) => DurationMath.IsInfinite(value.AsDuration)
        ? throw new RuntimeError($"Duration.{member} is not defined for Duration.Infinite.", SourceLocation.None, ErrorCategory.InvalidArgument)
        : value.AsDuration;

    /// <summary>TimeSpan patterns ('c', 'g', 'G' or custom); Infinite is written as "Infinite".</summary>
    private static string Format(long ticks, string format, CultureInfo culture)
    {
        // Infinite is handled before TimeSpan, which would otherwise format the reserved tick
        // count as an ordinary span.
        if (DurationMath.IsInfinite(ticks)) return "Infinite";
        try
        {
            // The ticks go into TimeSpan unchanged, so 'c' writes [-][d.]hh:mm:ss[.fffffff]. An
            // unknown pattern raises FormatException.
            return TimeSpan.FromTicks(ticks).ToString(format, culture);
        }
        catch (FormatException)
        {
            throw new RuntimeError($"'{format}' is not a Duration format.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>The TimeSpan forms ToString writes, or "Infinite" (any case) for the reserved value.</summary>
    private static long? Parse(string text, CultureInfo culture)
    {
        // The text is trimmed once, so both the Infinite test and TimeSpan.TryParse ignore
        // surrounding whitespace.
        var trimmed = text.Trim();
        if (trimmed.Equals("Infinite", StringComparison.OrdinalIgnoreCase)) return DurationMath.InfiniteTicks;
        // A parsed span equal to the reserved tick count is refused, so only the word Infinite can
        // produce Duration.Infinite. The result is null for that case and for any text TimeSpan
        // cannot read.
        return TimeSpan.TryParse(trimmed, culture, out var span) && span.Ticks != DurationMath.InfiniteTicks ? span.Ticks : null;
    }

    private static Value TryParse(ITelsarenExecution execution, long? parsed, Value target)
    {
        // The ByRef target is written whether or not parsing succeeded, and the Boolean result is
        // returned after that.
        execution.SetByRefValueFromNative(target, Value.Duration(parsed ?? 0));
        return Value.Bool(parsed.HasValue);
    }
}
