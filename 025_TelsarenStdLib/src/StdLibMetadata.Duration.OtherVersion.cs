/*
 * Registers the script-visible surface of the built-in Duration type with a BuiltInTypeRegistry.
 * This covers static factory methods, static constant properties, instance properties, and
 * formatting, comparison and parsing methods, each with its parameter list, result type and
 * description text. Everything is written into the registry passed in; nothing is returned and no
 * state is kept here. The invariant members are registered first. The overloads of ToString, Parse
 * and TryParse that take a Locale follow only when includeLocaleOverloads is true, which is the
 * default. Overloads share a name and differ only in their parameter lists.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib
{
    public static partial class StdLibMetadata
    {
        /// <summary>
        /// Calls on r run in a fixed order. With includeLocaleOverloads false, the method stops
        /// after the invariant TryParse, so ToString, Parse and TryParse are offered only with
        /// their invariant parameter lists.
        /// </summary>
        private static void RegisterDurationMembers(BuiltInTypeRegistry r, bool includeLocaleOverloads = true)
        {
            // FromTicks is the one factory taking an Integer, so it gives an exact tick count; the
            // other From* factories take Double and so accept fractional amounts.
            r.RegisterMethod("Duration", "FromTicks",
                new List<ParameterDescriptor> { Param("ticks", TypeSymbol.Integer) },
                TypeSymbol.Duration, isStatic: true,
                description: "Creates a Duration from an exact number of 100-nanosecond ticks.");

            r.RegisterMethod("Duration", "FromMilliseconds",
                new List<ParameterDescriptor> { Param("value", TypeSymbol.Double) },
                TypeSymbol.Duration, isStatic: true,
                description: "Creates a Duration from a number of milliseconds.");

            r.RegisterMethod("Duration", "FromSeconds",
                new List<ParameterDescriptor> { Param("value", TypeSymbol.Double) },
                TypeSymbol.Duration, isStatic: true,
                description: "Creates a Duration from a number of seconds.");

            r.RegisterMethod("Duration", "FromMinutes",
                new List<ParameterDescriptor> { Param("value", TypeSymbol.Double) },
                TypeSymbol.Duration, isStatic: true,
                description: "Creates a Duration from a number of minutes.");

            r.RegisterMethod("Duration", "FromHours",
                new List<ParameterDescriptor> { Param("value", TypeSymbol.Double) },
                TypeSymbol.Duration, isStatic: true,
                description: "Creates a Duration from a number of hours.");

            r.RegisterMethod("Duration", "FromDays",
                new List<ParameterDescriptor> { Param("value", TypeSymbol.Double) },
                TypeSymbol.Duration, isStatic: true,
                description: "Creates a Duration from a number of days.");

            // Constants are registered as properties with isStatic true, so scripts read them on
            // the type name rather than on a Duration value.
            r.RegisterProperty("Duration", "Zero", TypeSymbol.Duration,
                isStatic: true, description: "A Duration of exactly zero elapsed time.");

            // Per these descriptions, Infinite is a sentinel separate from MaxValue, which sits
            // one tick below it. That is why Ticks and the Total* properties document an error for
            // Infinite, and why IsInfinite exists to test for it first.
            r.RegisterProperty("Duration", "Infinite", TypeSymbol.Duration,
                isStatic: true,
                description: "A no-timeout sentinel for APIs that support it; not a mathematical infinity.");

            r.RegisterProperty("Duration", "MinValue", TypeSymbol.Duration,
                isStatic: true, description: "The most negative finite Duration: -10675199.02:48:05.4775808 (Integer.MinValue ticks).");

            r.RegisterProperty("Duration", "MaxValue", TypeSymbol.Duration,
                isStatic: true, description: "The largest finite Duration: 10675199.02:48:05.4775806, one tick below the reserved Infinite sentinel.");

            // Instance members pass isStatic false. Ticks yields Integer, while the Total*
            // properties below yield Double.
            r.RegisterProperty("Duration", "Ticks", TypeSymbol.Integer,
                isStatic: false,
                description: "The exact 100-nanosecond tick count. Raises an error on Duration.Infinite.");

            r.RegisterProperty("Duration", "TotalMilliseconds", TypeSymbol.Double,
                isStatic: false, description: "The total milliseconds. Raises an error on Duration.Infinite.");

            r.RegisterProperty("Duration", "TotalSeconds", TypeSymbol.Double,
                isStatic: false, description: "The total seconds. Raises an error on Duration.Infinite.");

            r.RegisterProperty("Duration", "TotalMinutes", TypeSymbol.Double,
                isStatic: false, description: "The total minutes. Raises an error on Duration.Infinite.");

            r.RegisterProperty("Duration", "TotalHours", TypeSymbol.Double,
                isStatic: false, description: "The total hours. Raises an error on Duration.Infinite.");

            r.RegisterProperty("Duration", "TotalDays", TypeSymbol.Double,
                isStatic: false, description: "The total days. Raises an error on Duration.Infinite.");

            r.RegisterProperty("Duration", "IsInfinite", TypeSymbol.Boolean,
                isStatic: false, description: "True only for Duration.Infinite.");

            // The instance methods ToString and CompareTo omit isStatic and rely on the registry's
            // default for that argument. An empty parameter list keeps this overload distinct from
            // the one taking a format.
            r.RegisterMethod("Duration", "ToString", new List<ParameterDescriptor>(), TypeSymbol.String,
                description: "Returns the invariant TimeSpan constant format, or Infinite.");

            r.RegisterMethod("Duration", "ToString",
                new List<ParameterDescriptor> { Param("format", TypeSymbol.String) }, TypeSymbol.String,
                description: "Formats using a TimeSpan format string and invariant culture: 'c' constant (default), 'O' round-trip alias, 'g' general short, 'G' general long, or a custom pattern. Empty selects 'c'. Custom patterns never add a sign for negative durations.");

            // The parameter is declared as Object, not Duration, so this signature alone does not
            // restrict the argument to a Duration.
            r.RegisterMethod("Duration", "CompareTo",
                new List<ParameterDescriptor> { Param("other", TypeSymbol.Object) }, TypeSymbol.Integer,
                description: "Compares this Duration with another Duration.");

            // Parse and TryParse form a pair. Parse's description promises an
            // InvalidArgumentException on bad text, while TryParse reports failure through its
            // Boolean result.
            r.RegisterMethod("Duration", "Parse", new List<ParameterDescriptor> { Param("text", TypeSymbol.String) },
                TypeSymbol.Duration, isStatic: true,
                description: "Parses invariant duration text, including the Infinite sentinel. Requires the complete hours:minutes:seconds form with at most seven fractional digits; raises InvalidArgumentException for blank input, bare numbers, missing seconds, excess precision, out-of-range values, or the reserved maximum tick value.");

            // ByRefParam marks value as passed by reference, so a caller supplies a variable that
            // receives the parsed Duration. The Boolean return says whether parsing succeeded.
            r.RegisterMethod("Duration", "TryParse",
                new List<ParameterDescriptor>
                {
                    Param("text", TypeSymbol.String), ByRefParam("value", TypeSymbol.Duration)
                }, TypeSymbol.Boolean, isStatic: true,
                description: "Attempts to parse invariant duration text, returning False and setting value to Duration.Zero on failure.");

            // Everything below adds a Locale parameter to an existing name, so skipping it leaves
            // the invariant overloads complete and usable on their own.
            if (!includeLocaleOverloads) return;

            // This overload inserts locale after format; per its description, only 'g', 'G' and
            // custom patterns are affected by it.
            r.RegisterMethod("Duration", "ToString",
                new List<ParameterDescriptor> { Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale) },
                TypeSymbol.String,
                description: "Formats using a TimeSpan format string. 'c', 'O', and empty stay invariant; 'g', 'G', and custom patterns use the locale's decimal separator.");

            // The locale-taking Parse widens what is accepted rather than replacing the invariant
            // form, so invariant text still parses.
            r.RegisterMethod("Duration", "Parse",
                new List<ParameterDescriptor> { Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale) },
                TypeSymbol.Duration, isStatic: true,
                description: "Parses duration text, always accepting invariant constant text and the Infinite sentinel and additionally accepting the locale's general 'g'/'G' output.");

            // The by-ref value stays last, after text and locale, matching the parameter order of
            // the invariant TryParse above.
            r.RegisterMethod("Duration", "TryParse",
                new List<ParameterDescriptor>
                {
                    Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale), ByRefParam("value", TypeSymbol.Duration)
                }, TypeSymbol.Boolean, isStatic: true,
                description: "Attempts to parse duration text using the locale, returning False and setting value to Duration.Zero on failure.");
        }
    }
}
