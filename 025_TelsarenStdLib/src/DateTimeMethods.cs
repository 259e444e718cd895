/*
 * Registers the script DateTime natives on a registry: constructors, component properties,
 * calendar arithmetic, truncation, formatting, parsing, and conversion to and from Unix time and
 * ticks. Each instance member reads its receiver through Date, which rejects non-DateTime values.
 * Components and Arithmetic catch .NET range and overflow exceptions and reissue them as
 * InvalidArgument runtime errors. Parse returns null, so the Parse native raises while TryParse
 * writes a ByRef result. Unix conversions read a value as wall-clock time in a zone unless it is
 * marked UTC.
 */
using System.Globalization;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// DateTime: construction from components, ticks and Unix timestamps, the component readings,
/// calendar arithmetic, truncation, formatting and parsing. A value without a time zone is local
/// time; DateTime.Empty is DateTime.MinValue.
/// </summary>
internal static class DateTimeMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        const string type = "DateTime";
        // Constructor(…) fills the instance being built; FromComponents(…) is its shared form.
        foreach (var arity in new[] { 3, 6, 7 })
        {
            // The instance constructor skips args[0], the object being built, so its component
            // list lines up with the shared form. Arities 3, 6 and 7 give a date only, a date and
            // time, and a time with milliseconds.
            registry.RegisterNativeMethod(type, "Constructor", arity, static (_, args) => Components(args[1..]));
            registry.RegisterNativeSharedMethod(type, "FromComponents", arity, static (_, args) => Components(args));
        }
        registry.RegisterNativeProperty(type, "Year", static (_, args) => Value.Int(Date(args[0]).Year));
        registry.RegisterNativeProperty(type, "Month", static (_, args) => Value.Int(Date(args[0]).Month));
        registry.RegisterNativeProperty(type, "Day", static (_, args) => Value.Int(Date(args[0]).Day));
        registry.RegisterNativeProperty(type, "Date", static (_, args) => Value.DateTime(Date(args[0]).Date));
        // DaysInMonth answers from the receiver's year and month, so February gives 29 in a leap
        // year.
        registry.RegisterNativeProperty(type, "DaysInMonth", static (_, args) => Value.Int(DateTime.DaysInMonth(Date(args[0]).Year, Date(args[0]).Month)));
        registry.RegisterNativeProperty(type, "Hour", static (_, args) => Value.Int(Date(args[0]).Hour));
        registry.RegisterNativeProperty(type, "Minute", static (_, args) => Value.Int(Date(args[0]).Minute));
        registry.RegisterNativeProperty(type, "Second", static (_, args) => Value.Int(Date(args[0]).Second));
        registry.RegisterNativeProperty(type, "Millisecond", static (_, args) => Value.Int(Date(args[0]).Millisecond));
        registry.RegisterNativeProperty(type, "Ticks", static (_, args) => Value.Int(Date(args[0]).Ticks));
        // This is a cast of the .NET DayOfWeek, so Sunday is 0 and Saturday is 6.
        registry.RegisterNativeProperty(type, "DayOfWeek", static (_, args) => Value.Int((int)Date(args[0]).DayOfWeek));
        registry.RegisterNativeProperty(type, "DayOfYear", static (_, args) => Value.Int(Date(args[0]).DayOfYear));
        // ISO 8601 week numbering: weeks start on Monday and week 1 holds the year's first
        // Thursday, so the first days of January can fall in week 52 or 53.
        registry.RegisterNativeProperty(type, "WeekOfYear", static (_, args) => Value.Int(ISOWeek.GetWeekOfYear(Date(args[0]))));
        // The receiver is read as local wall-clock time unless it is marked UTC; the fractional
        // part keeps sub-second ticks.
        registry.RegisterNativeProperty(type, "UnixTimestamp", static (_, args) => Value.Dbl(UnixSeconds(Date(args[0]), TimeZoneInfo.Local)));
        registry.RegisterNativeProperty(type, "IsDaylightSaving", static (_, args) => Value.Bool(TimeZoneInfo.Local.IsDaylightSavingTime(Date(args[0]))));
        // IsEmpty matches DateTime.MinValue exactly, the value that Empty and a failed TryParse
        // produce.
        registry.RegisterNativeProperty(type, "IsEmpty", static (_, args) => Value.Bool(Date(args[0]) == DateTime.MinValue));

        registry.RegisterNativeMethod(type, "Add", 1, static (_, args) =>
        {
            // The tick count comes from a Duration, and an infinite Duration is refused before any
            // arithmetic.
            var ticks = Finite(args[1].AsDuration);
            return Arithmetic(Date(args[0]), date => date.AddTicks(ticks));
        });
        registry.RegisterNativeMethod(type, "AddMonths", 1, static (_, args) =>
        {
            var months = args[1].AsInt;
            // The month count goes through a checked cast, so a count beyond int overflows.
            // Arithmetic reports that, like a result past the DateTime range, as a range error.
            // AddMonths keeps the day where it can and otherwise uses the month's last day, so day
            // 31 plus one month into a 30-day month lands on day 30.
            return Arithmetic(Date(args[0]), date => date.AddMonths(checked((int)months)));
        });
        registry.RegisterNativeMethod(type, "AddYears", 1, static (_, args) =>
        {
            var years = args[1].AsInt;
            return Arithmetic(Date(args[0]), date => date.AddYears(checked((int)years)));
        });
        // The difference is a Duration in ticks. .NET subtraction ignores each value's Kind, so a
        // UTC value and a local value differ by their raw clock readings.
        registry.RegisterNativeMethod(type, "Subtract", 1, static (_, args) => Value.Duration((Date(args[0]) - Date(args[1])).Ticks));
        // Both SQL forms use invariant digits and a 24-hour clock, whatever the current culture.
        registry.RegisterNativeMethod(type, "ToSQLDate", 0, static (_, args) => Value.Str(Date(args[0]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToSQLDateTime", 0, static (_, args) => Value.Str(Date(args[0]).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToString", 1, static (_, args) => Value.Str(Format(Date(args[0]), args[1].AsString, CultureInfo.InvariantCulture)));
        registry.RegisterNativeMethod(type, "ToString", 2, static (_, args) => Value.Str(Format(Date(args[0]), args[1].AsString, IntegerMethods.Culture(args[2]))));
        registry.RegisterNativeMethod(type, "ToUnixTimestamp", 1, static (_, args) => Value.Dbl(UnixSeconds(Date(args[0]), Zone(args[1]))));
        registry.RegisterNativeMethod(type, "TruncateToHours", 0, static (_, args) => Value.DateTime(Truncate(Date(args[0]), TimeSpan.TicksPerHour)));
        registry.RegisterNativeMethod(type, "TruncateToMinutes", 0, static (_, args) => Value.DateTime(Truncate(Date(args[0]), TimeSpan.TicksPerMinute)));
        registry.RegisterNativeMethod(type, "TruncateToSeconds", 0, static (_, args) => Value.DateTime(Truncate(Date(args[0]), TimeSpan.TicksPerSecond)));
        registry.RegisterNativeMethod(type, "TruncateToMilliseconds", 0, static (_, args) => Value.DateTime(Truncate(Date(args[0]), TimeSpan.TicksPerMillisecond)));

        // Now is local time and UtcNow is marked UTC, in line with values being local by default.
        registry.RegisterNativeSharedProperty(type, "Now", static (_, _) => Value.DateTime(DateTime.Now));
        registry.RegisterNativeSharedProperty(type, "UtcNow", static (_, _) => Value.DateTime(DateTime.UtcNow));
        registry.RegisterNativeSharedProperty(type, "MinValue", static (_, _) => Value.DateTime(DateTime.MinValue));
        registry.RegisterNativeSharedProperty(type, "MaxValue", static (_, _) => Value.DateTime(DateTime.MaxValue));
        registry.RegisterNativeSharedProperty(type, "Empty", static (_, _) => Value.DateTime(DateTime.MinValue));
        registry.RegisterNativeSharedMethod(type, "Parse", 1, static (_, args) => Value.DateTime(Parse(args[0].AsString, CultureInfo.InvariantCulture)
            ?? throw new RuntimeError($"Cannot parse '{args[0].AsString}' as DateTime.", SourceLocation.None, ErrorCategory.InvalidArgument)));
        registry.RegisterNativeSharedMethod(type, "Parse", 2, static (_, args) => Value.DateTime(Parse(args[0].AsString, IntegerMethods.Culture(args[1]))
            ?? throw new RuntimeError($"Cannot parse '{args[0].AsString}' as DateTime.", SourceLocation.None, ErrorCategory.InvalidArgument)));
        // TryParse writes the parsed value (DateTime.Empty on failure) through its ByRef argument.
        registry.RegisterNativeSharedMethod(type, "TryParse", 2, static (execution, args) => TryParse(execution, Parse(args[0].AsString, CultureInfo.InvariantCulture), args[1]));
        registry.RegisterNativeSharedMethod(type, "TryParse", 3, static (execution, args) => TryParse(execution, Parse(args[0].AsString, IntegerMethods.Culture(args[1])), args[2]));
        registry.RegisterNativeSharedMethod(type, "FromUnixTimestamp", 1, static (_, args) => FromUnix(args[0].AsNumber, TimeZoneInfo.Local));
        registry.RegisterNativeSharedMethod(type, "FromUnixTimestamp", 2, static (_, args) => FromUnix(args[0].AsNumber, Zone(args[1])));
        // The upper bound equals DateTime.MaxValue.Ticks, so every accepted count builds a
        // DateTime; the result has no Kind set.
        registry.RegisterNativeSharedMethod(type, "FromTicks", 1, static (_, args) => args[0].AsIntegral is >= 0 and <= 3_155_378_975_999_999_999L
            ? Value.DateTime(new DateTime(args[0].AsIntegral))
            : throw new RuntimeError($"{args[0].AsIntegral} ticks is outside the DateTime range.", SourceLocation.None, ErrorCategory.InvalidArgument));
    }

    private static DateTime Date(Value value) => value.IsDateTime
        ? value.AsDateTime
        : throw new RuntimeError($"Expected DateTime, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>Year, month, day and optionally hour, minute, second and millisecond.</summary>
    private static Value Components(ReadOnlySpan<Value> parts)
    {
        // Slots not supplied stay zero, so three components give midnight. A component outside the
        // int range becomes -1, which no DateTime field accepts, so it fails below together with
        // invalid combinations such as month 2 with day 30.
        var numbers = new int[7];
        for (var i = 0; i < parts.Length; i++)
            numbers[i] = parts[i].AsInt is >= int.MinValue and <= int.MaxValue ? (int)parts[i].AsInt : -1;
        try
        {
            // Every constructed value is marked Local, matching the rule that a value without a
            // zone is local time.
            return Value.DateTime(new DateTime(numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5], numbers[6], DateTimeKind.Local));
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new RuntimeError("The date components do not form a valid DateTime.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// .NET date methods throw ArgumentOutOfRangeException past MinValue or MaxValue, and the
    /// checked casts run inside the operation throw OverflowException; both become the same range
    /// error.
    /// </summary>
    private static Value Arithmetic(DateTime date, Func<DateTime, DateTime> operation)
    {
        try
        {
            return Value.DateTime(operation(date));
        }
        catch (Exception error) when (error is ArgumentOutOfRangeException or OverflowException)
        {
            throw new RuntimeError("The result is outside the DateTime range.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// DurationMath.IsInfinite decides which tick counts stand for Duration.Infinite, and those are
    /// rejected instead of added.
    /// </summary>
    private static long Finite(long ticks) => DurationMath.IsInfinite(ticks)
        ? throw new RuntimeError("Duration.Infinite cannot be added to a DateTime.", SourceLocation.None, ErrorCategory.InvalidArgument)
        : ticks;

    /// <summary>
    /// Subtracting the remainder drops everything below the unit: ticks 12,345,678 truncated to
    /// seconds (10,000,000 ticks each) give 10,000,000. Ticks are never negative, so the remainder
    /// is never negative either.
    /// </summary>
    private static DateTime Truncate(DateTime date, long unit) => new(date.Ticks - date.Ticks % unit, date.Kind);

    private static string Format(DateTime date, string format, CultureInfo culture)
    {
        try
        {
            return date.ToString(format, culture);
        }
        catch (FormatException)
        {
            throw new RuntimeError($"'{format}' is not a DateTime format.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// The text is trimmed and whitespace is also allowed inside it; the culture decides day and
    /// month order and the names it accepts. Failure returns null.
    /// </summary>
    private static DateTime? Parse(string text, CultureInfo culture) =>
        DateTime.TryParse(text.Trim(), culture, DateTimeStyles.AllowWhiteSpaces, out var date) ? date : null;

    private static Value TryParse(ITelsarenExecution execution, DateTime? parsed, Value target)
    {
        // On failure DateTime.MinValue, the empty date, is written into the ByRef target.
        execution.SetByRefValueFromNative(target, Value.DateTime(parsed ?? DateTime.MinValue));
        return Value.Bool(parsed.HasValue);
    }

    /// <summary>The wall-clock time read in the zone, as seconds since the Unix epoch.</summary>
    private static double UnixSeconds(DateTime date, TimeZoneInfo zone)
    {
        // A UTC value is used as it is. Any other value is first reset to Unspecified, because
        // ConvertTimeToUtc throws for a Local-kind time paired with a zone other than the local
        // one; the time is then read as wall clock in the given zone.
        var utc = date.Kind == DateTimeKind.Utc ? date : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), zone);
        // The result is the ticks since the epoch divided by ticks per second, as a double:
        // 15,000,000 ticks give 1.5.
        return (utc - DateTime.UnixEpoch).Ticks / (double)TimeSpan.TicksPerSecond;
    }

    private static Value FromUnix(double seconds, TimeZoneInfo zone)
    {
        // NaN and infinities are refused with their own message before any conversion.
        if (!double.IsFinite(seconds))
            throw new RuntimeError("A Unix timestamp must be a finite number.", SourceLocation.None, ErrorCategory.InvalidArgument);
        return Arithmetic(DateTime.UnixEpoch, epoch =>
        {
            // Seconds become rounded ticks, so 1.5 seconds gives 15,000,000. A count too large for
            // long fails the checked cast, and one past the DateTime range fails AddTicks;
            // Arithmetic reports both.
            var utc = epoch.AddTicks(checked((long)Math.Round(seconds * TimeSpan.TicksPerSecond)));
            var wallClock = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            // A result in the local zone is marked Local so it matches other local values; other
            // zones give the plain wall-clock time.
            return zone == TimeZoneInfo.Local ? DateTime.SpecifyKind(wallClock, DateTimeKind.Local) : wallClock;
        });
    }

    /// <summary>The zone a TimeZone value names by its identifier.</summary>
    private static TimeZoneInfo Zone(Value zone)
    {
        // A TimeZone object is recognised by its String $identifier field and resolved through the
        // system zone list. An unknown identifier gets the same TypeMismatch error as a value that
        // is not a TimeZone.
        if (zone.IsObject && zone.AsObject.TryGetField("$identifier", out var identifier) && identifier.IsString
            && TimeZoneInfo.TryFindSystemTimeZoneById(identifier.AsString, out var found))
            return found;
        throw new RuntimeError("Expected a TimeZone.", SourceLocation.None, ErrorCategory.TypeMismatch);
    }
}
