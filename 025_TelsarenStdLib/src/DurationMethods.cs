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
            var ticks = args[0].AsIntegral;
            return Make(() => DurationMath.FromTicks(ticks));
        });
        foreach (var (name, ticksPerUnit) in new[]
        {
            ("FromMilliseconds", DurationMath.TicksPerMillisecond), ("FromSeconds", DurationMath.TicksPerSecond),
            ("FromMinutes", DurationMath.TicksPerMinute), ("FromHours", DurationMath.TicksPerHour), ("FromDays", DurationMath.TicksPerDay)
        })
        {
            registry.RegisterNativeSharedMethod(type, name, 1, (_, args) =>
            {
                var value = args[0].AsNumber;
                return Make(() => DurationMath.FromUnit(value, ticksPerUnit));
            });
        }
        registry.RegisterNativeSharedProperty(type, "Zero", static (_, _) => Value.Duration(0));
        registry.RegisterNativeSharedProperty(type, "Infinite", static (_, _) => Value.Duration(DurationMath.InfiniteTicks));
        registry.RegisterNativeSharedProperty(type, "MinValue", static (_, _) => Value.Duration(long.MinValue));
        registry.RegisterNativeSharedProperty(type, "MaxValue", static (_, _) => Value.Duration(DurationMath.MaxFiniteTicks));

        registry.RegisterNativeProperty(type, "Ticks", static (_, args) => Value.Int(Finite(args[0], "Ticks")));
        registry.RegisterNativeProperty(type, "TotalMilliseconds", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalMilliseconds") / DurationMath.TicksPerMillisecond));
        registry.RegisterNativeProperty(type, "TotalSeconds", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalSeconds") / DurationMath.TicksPerSecond));
        registry.RegisterNativeProperty(type, "TotalMinutes", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalMinutes") / DurationMath.TicksPerMinute));
        registry.RegisterNativeProperty(type, "TotalHours", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalHours") / DurationMath.TicksPerHour));
        registry.RegisterNativeProperty(type, "TotalDays", static (_, args) => Value.Dbl((double)Finite(args[0], "TotalDays") / DurationMath.TicksPerDay));
        registry.RegisterNativeProperty(type, "IsInfinite", static (_, args) => Value.Bool(DurationMath.IsInfinite(args[0].AsDuration)));

        registry.RegisterNativeMethod(type, "ToString", 0, static (_, args) => Value.Str(DurationMath.ToInvariantString(args[0].AsDuration)));
        registry.RegisterNativeMethod(type, "ToString", 1, static (_, args) => Value.Str(Format(args[0].AsDuration, args[1].AsString, CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToString", 2, static (_, args) => Value.Str(Format(args[0].AsDuration, args[1].AsString, IntegerMethods.Culture(args[2]))));
        registry.RegisterNativeMethod(type, "CompareTo", 1, static (_, args) => args[1].IsDuration
            ? Value.Int(args[0].AsDuration.CompareTo(args[1].AsDuration))
            : throw new RuntimeError($"Cannot compare Duration with {args[1].TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch));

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

    private static Value Make(Func<long> ticks)
    {
        try
        {
            return Value.Duration(ticks());
        }
        catch (Exception error) when (error is OverflowException or ArgumentException)
        {
            throw new RuntimeError(error.Message, SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    private static long Finite(Value value, string member) => DurationMath.IsInfinite(value.AsDuration)
        ? throw new RuntimeError($"Duration.{member} is not defined for Duration.Infinite.", SourceLocation.None, ErrorCategory.InvalidArgument)
        : value.AsDuration;

    /// <summary>TimeSpan patterns ('c', 'g', 'G' or custom); Infinite is written as "Infinite".</summary>
    private static string Format(long ticks, string format, CultureInfo culture)
    {
        if (DurationMath.IsInfinite(ticks)) return "Infinite";
        try
        {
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
        var trimmed = text.Trim();
        if (trimmed.Equals("Infinite", StringComparison.OrdinalIgnoreCase)) return DurationMath.InfiniteTicks;
        return TimeSpan.TryParse(trimmed, culture, out var span) && span.Ticks != DurationMath.InfiniteTicks ? span.Ticks : null;
    }

    private static Value TryParse(ITelsarenExecution execution, long? parsed, Value target)
    {
        execution.SetByRefValueFromNative(target, Value.Duration(parsed ?? 0));
        return Value.Bool(parsed.HasValue);
    }
}
