/*
 * Declares the built-in Duration type's scripting surface by registering members on a
 * BuiltInTypeRegistry. The members are static factories, static constants, instance conversions,
 * formatting, comparison and parsing, each with a doc string. The method only makes sequential
 * registry calls and keeps no state of its own. ToString, Parse and TryParse are registered more
 * than once under the same name and differ only by parameter list. The includeLocaleOverloads flag
 * decides whether the Locale-taking overloads, registered last, are added at all.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers every Duration member on r; when includeLocaleOverloads is false, the registry
    /// ends up with only the invariant ToString, Parse and TryParse overloads.
    /// </summary>
    private static void RegisterDurationMembers(
        BuiltInTypeRegistry r,
        bool includeLocaleOverloads = true)
    {
        // FromTicks is the only factory taking an Integer, giving an exact tick count; the other
        // From* factories take a Double in larger units.
        r.RegisterMethod("Duration", "FromTicks",
            [Param("ticks", TypeSymbol.Integer)], TypeSymbol.Duration,
            isStatic: true,
            doc: "Creates a Duration from an exact number of 100-nanosecond ticks.");
        r.RegisterMethod("Duration", "FromMilliseconds",
            [Param("value", TypeSymbol.Double)], TypeSymbol.Duration,
            isStatic: true,
            doc: "Creates a Duration from a number of milliseconds.");
        r.RegisterMethod("Duration", "FromSeconds",
            [Param("value", TypeSymbol.Double)], TypeSymbol.Duration,
            isStatic: true,
            doc: "Creates a Duration from a number of seconds.");
        r.RegisterMethod("Duration", "FromMinutes",
            [Param("value", TypeSymbol.Double)], TypeSymbol.Duration,
            isStatic: true,
            doc: "Creates a Duration from a number of minutes.");
        r.RegisterMethod("Duration", "FromHours",
            [Param("value", TypeSymbol.Double)], TypeSymbol.Duration,
            isStatic: true,
            doc: "Creates a Duration from a number of hours.");
        r.RegisterMethod("Duration", "FromDays",
            [Param("value", TypeSymbol.Double)], TypeSymbol.Duration,
            isStatic: true,
            doc: "Creates a Duration from a number of days.");

        // The static constants are registered read-only, so scripts can read Zero, Infinite,
        // MinValue and MaxValue but never assign them.
        r.RegisterProperty("Duration", "Zero", TypeSymbol.Duration,
            isStatic: true, isReadOnly: true,
            doc: "A Duration of exactly zero elapsed time.");
        r.RegisterProperty("Duration", "Infinite", TypeSymbol.Duration,
            isStatic: true, isReadOnly: true,
            doc: "A no-timeout sentinel for APIs that support it; not a " +
                 "mathematical infinity.");
        // MinValue is documented as exactly Integer.MinValue ticks, which makes it the most
        // negative representable tick count.
        r.RegisterProperty("Duration", "MinValue", TypeSymbol.Duration,
            isStatic: true, isReadOnly: true,
            doc: "The most negative finite Duration: " +
                 "-10675199.02:48:05.4775808 (Integer.MinValue ticks).");
        // MaxValue sits one tick below the value reserved for Infinite, which is why Parse's doc
        // rejects the reserved maximum tick value as text.
        r.RegisterProperty("Duration", "MaxValue", TypeSymbol.Duration,
            isStatic: true, isReadOnly: true,
            doc: "The largest finite Duration: 10675199.02:48:05.4775806, " +
                 "one tick below the reserved Infinite sentinel.");
        // Ticks and the Total* properties are registered without isStatic, so they are
        // per-instance, and their docs say each raises an error on Duration.Infinite.
        r.RegisterProperty("Duration", "Ticks", TypeSymbol.Integer,
            doc: "The exact 100-nanosecond tick count. Raises an error on " +
                 "Duration.Infinite.");
        r.RegisterProperty("Duration", "TotalMilliseconds", TypeSymbol.Double,
            doc: "The total milliseconds. Raises an error on Duration.Infinite.");
        r.RegisterProperty("Duration", "TotalSeconds", TypeSymbol.Double,
            doc: "The total seconds. Raises an error on Duration.Infinite.");
        r.RegisterProperty("Duration", "TotalMinutes", TypeSymbol.Double,
            doc: "The total minutes. Raises an error on Duration.Infinite.");
        r.RegisterProperty("Duration", "TotalHours", TypeSymbol.Double,
            doc: "The total hours. Raises an error on Duration.Infinite.");
        r.RegisterProperty("Duration", "TotalDays", TypeSymbol.Double,
            doc: "The total days. Raises an error on Duration.Infinite.");
        // Scripts can check IsInfinite before reading Ticks or any Total* property, since those
        // raise on the sentinel.
        r.RegisterProperty("Duration", "IsInfinite", TypeSymbol.Boolean,
            doc: "True only for Duration.Infinite.");

        // The parameterless overload is documented to match the 'c' format of the one-argument
        // overload, with Infinite printed by name.
        r.RegisterMethod("Duration", "ToString", [], TypeSymbol.String,
            doc: "Returns the invariant TimeSpan constant format, or Infinite.");
        r.RegisterMethod("Duration", "ToString",
            [Param("format", TypeSymbol.String)], TypeSymbol.String,
            doc: "Formats using a TimeSpan format string and invariant culture: " +
                 "'c' constant (default), 'O' round-trip alias, 'g' general " +
                 "short, 'G' general long, or a custom pattern. Empty selects " +
                 "'c'. Custom patterns never add a sign for negative durations.");
        // CompareTo's parameter is typed Object rather than Duration, so the signature accepts any
        // value even though its doc describes comparing with another Duration.
        r.RegisterMethod("Duration", "CompareTo",
            [Param("other", TypeSymbol.Object)], TypeSymbol.Integer,
            doc: "Compares this Duration with another Duration.");
        r.RegisterMethod("Duration", "Parse",
            [Param("text", TypeSymbol.String)], TypeSymbol.Duration,
            isStatic: true,
            doc: "Parses invariant duration text, including the Infinite " +
                 "sentinel. Requires the complete hours:minutes:seconds form " +
                 "with at most seven fractional digits; raises " +
                 "InvalidArgumentException for blank input, bare numbers, " +
                 "missing seconds, excess precision, out-of-range values, or " +
                 "the reserved maximum tick value.");
        // The value argument is registered with ByRefParam so the method can write the parsed
        // result back to the caller alongside the Boolean return.
        r.RegisterMethod("Duration", "TryParse",
            [Param("text", TypeSymbol.String),
             ByRefParam("value", TypeSymbol.Duration)],
            TypeSymbol.Boolean,
            isStatic: true,
            doc: "Attempts to parse invariant duration text, returning False " +
                 "and setting value to Duration.Zero on failure.");

        // Returning here skips every overload below, so all the Locale-taking overloads are
        // registered together or not at all.
        if (!includeLocaleOverloads)
            return;

        // Per its doc, only 'g', 'G' and custom patterns take the locale's decimal separator; 'c',
        // 'O' and empty output stays identical to the invariant overload.
        r.RegisterMethod("Duration", "ToString",
            [Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale)],
            TypeSymbol.String,
            doc: "Formats using a TimeSpan format string. 'c', 'O', and empty stay invariant; " +
                 "'g', 'G', and custom patterns use the locale's decimal separator.");
        // The locale Parse keeps accepting invariant constant text and the Infinite sentinel, so
        // text from the invariant ToString still parses under any locale.
        r.RegisterMethod("Duration", "Parse",
            [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale)],
            TypeSymbol.Duration,
            isStatic: true,
            doc: "Parses duration text, always accepting invariant constant " +
                 "text and the Infinite sentinel and additionally accepting " +
                 "the locale's general 'g'/'G' output.");
        // Mirrors the invariant TryParse, including setting value to Duration.Zero on failure, but
        // adds the locale before the by-ref argument.
        r.RegisterMethod("Duration", "TryParse",
            [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale),
             ByRefParam("value", TypeSymbol.Duration)],
            TypeSymbol.Boolean,
            isStatic: true,
            doc: "Attempts to parse duration text using the locale, returning " +
                 "False and setting value to Duration.Zero on failure.");
    }
}
