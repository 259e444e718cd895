/*
 * Registers the script-visible shape of the DateTime type with the registry: constructors,
 * read-only instance properties, instance methods, static properties and static methods. Each call
 * records only a name, a parameter list, a result type and a doc string, so no date arithmetic
 * happens here. Several members share a name and differ only in their parameter lists, as with
 * Constructor, ToString, Parse, TryParse, FromUnixTimestamp and FromComponents.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers member metadata with the <see cref="BuiltInTypeRegistry"/>.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Makes one registry call per member. Each call passes the type name "DateTime" as a literal,
    /// so renaming the type means editing every line.
    /// </summary>
    private static void RegisterDateTimeMembers(BuiltInTypeRegistry r)
    {
        // Constructors
        r.RegisterMethod("DateTime", "Constructor", [Param("year", TypeSymbol.Integer), Param("month", TypeSymbol.Integer), Param("day", TypeSymbol.Integer)], TypeSymbol.DateTime, false, "Creates a DateTime from year, month, and day components.");
        // Constructors pass false and the doc text positionally. Instance methods omit that fifth
        // argument and name doc instead, and static methods name isStatic: true.
        r.RegisterMethod("DateTime", "Constructor", [Param("year", TypeSymbol.Integer), Param("month", TypeSymbol.Integer), Param("day", TypeSymbol.Integer), Param("hour", TypeSymbol.Integer), Param("minute", TypeSymbol.Integer), Param("second", TypeSymbol.Integer)], TypeSymbol.DateTime, false, "Creates a DateTime from date and time components.");
        // The three constructor overloads take 3, 6 and 7 integer components. The static
        // FromComponents overloads further down repeat the same parameter lists.
        r.RegisterMethod("DateTime", "Constructor", [Param("year", TypeSymbol.Integer), Param("month", TypeSymbol.Integer), Param("day", TypeSymbol.Integer), Param("hour", TypeSymbol.Integer), Param("minute", TypeSymbol.Integer), Param("second", TypeSymbol.Integer), Param("millisecond", TypeSymbol.Integer)], TypeSymbol.DateTime, false, "Creates a DateTime from date, time, and millisecond components.");

        // Instance properties
        r.RegisterProperty("DateTime", "Year", TypeSymbol.Integer, readable: true, writable: false, doc: "The year component.");
        r.RegisterProperty("DateTime", "Month", TypeSymbol.Integer, readable: true, writable: false, doc: "The month component (1-12).");
        r.RegisterProperty("DateTime", "Day", TypeSymbol.Integer, readable: true, writable: false, doc: "The day component (1-31).");
        // Date is typed DateTime rather than Integer, because it yields a whole value with the
        // time part cleared, not a component.
        r.RegisterProperty("DateTime", "Date", TypeSymbol.DateTime, readable: true, writable: false, doc: "The same calendar date at midnight.");
        // The count depends on both month and year. For example, February 2024 gives 29 and
        // February 2023 gives 28.
        r.RegisterProperty("DateTime", "DaysInMonth", TypeSymbol.Integer, readable: true, writable: false, doc: "The number of days in this value's month and year (28-31).");
        r.RegisterProperty("DateTime", "Hour", TypeSymbol.Integer, readable: true, writable: false, doc: "The hour component (0-23).");
        r.RegisterProperty("DateTime", "Minute", TypeSymbol.Integer, readable: true, writable: false, doc: "The minute component (0-59).");
        r.RegisterProperty("DateTime", "Second", TypeSymbol.Integer, readable: true, writable: false, doc: "The second component (0-59).");
        r.RegisterProperty("DateTime", "Millisecond", TypeSymbol.Integer, readable: true, writable: false, doc: "The millisecond component (0-999).");
        // Ticks is exposed as an Integer. At 100 nanoseconds per tick, one second is 10,000,000
        // ticks and one millisecond is 10,000. FromTicks below takes the same unit.
        r.RegisterProperty("DateTime", "Ticks", TypeSymbol.Integer, readable: true, writable: false, doc: "The exact number of 100-nanosecond ticks since 0001-01-01 00:00:00.");
        // Scripts get a plain integer here, not a named enumeration, so Sunday is 0 and Saturday
        // is 6.
        r.RegisterProperty("DateTime", "DayOfWeek", TypeSymbol.Integer, readable: true, writable: false, doc: "The day of the week (0=Sunday..6=Saturday).");
        r.RegisterProperty("DateTime", "DayOfYear", TypeSymbol.Integer, readable: true, writable: false, doc: "The day of the year (1-366).");
        // Under ISO 8601, weeks start on Monday and week 1 holds the year's first Thursday. Early
        // January can therefore report week 52 or 53.
        r.RegisterProperty("DateTime", "WeekOfYear", TypeSymbol.Integer, readable: true, writable: false, doc: "The ISO 8601 week of the year (1-53).");
        // The timestamp is typed Double, so it can carry fractional seconds. ToUnixTimestamp below
        // is the overload that takes an explicit time zone.
        r.RegisterProperty("DateTime", "UnixTimestamp", TypeSymbol.Double, readable: true, writable: false, doc: "Seconds since 1970-01-01T00:00:00Z.");
        r.RegisterProperty("DateTime", "IsDaylightSaving", TypeSymbol.Boolean, readable: true, writable: false, doc: "Whether daylight saving time is in effect.");
        // According to the doc for Empty below, Empty is an alias for MinValue. A value equal to
        // MinValue therefore also counts as empty here.
        r.RegisterProperty("DateTime", "IsEmpty", TypeSymbol.Boolean, readable: true, writable: false, doc: "Whether this value is DateTime.Empty.");

        // Instance methods
        r.RegisterMethod("DateTime", "Add", [Param("duration", TypeSymbol.Duration)], TypeSymbol.DateTime, doc: "Returns a new DateTime with the specified finite duration added; negative values move backwards.");
        // Month and year offsets take integer counts rather than a Duration, since a month or a
        // year has no fixed length.
        r.RegisterMethod("DateTime", "AddMonths", [Param("months", TypeSymbol.Integer)], TypeSymbol.DateTime, doc: "Returns a new DateTime with the specified months added.");
        r.RegisterMethod("DateTime", "AddYears", [Param("years", TypeSymbol.Integer)], TypeSymbol.DateTime, doc: "Returns a new DateTime with the specified years added.");
        // Subtract returns a Duration, which makes it the counterpart of Add. Adding the result of
        // b.Subtract(a) to a gives back b.
        r.RegisterMethod("DateTime", "Subtract", [Param("other", TypeSymbol.DateTime)], TypeSymbol.Duration, doc: "Returns the exact duration between this and another DateTime.");
        // For example, 5 March 2024 at 14:07:09 gives "2024-03-05" here and "2024-03-05 14:07:09"
        // from ToSQLDateTime.
        r.RegisterMethod("DateTime", "ToSQLDate", [], TypeSymbol.String, doc: "Returns the date formatted as YYYY-MM-DD.");
        r.RegisterMethod("DateTime", "ToSQLDateTime", [], TypeSymbol.String, doc: "Returns the date and time formatted as YYYY-MM-DD HH:MM:SS.");
        // Both ToString overloads need a format string. No parameterless ToString is registered in
        // this method.
        r.RegisterMethod("DateTime", "ToString", [Param("format", TypeSymbol.String)], TypeSymbol.String, doc: "Returns a formatted string representation.");
        r.RegisterMethod("DateTime", "ToString", [Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.String, doc: "Returns a locale-aware formatted string representation.");
        r.RegisterMethod("DateTime", "ToUnixTimestamp", [Param("timeZone", TypeSymbol.TimeZone)], TypeSymbol.Double, doc: "Returns a Unix timestamp by interpreting this DateTime in the specified timezone.");
        // The truncation methods are listed alphabetically rather than by unit size. For
        // 10:42:17.5, TruncateToHours gives 10:00:00, TruncateToMinutes gives 10:42:00 and
        // TruncateToSeconds gives 10:42:17.
        r.RegisterMethod("DateTime", "TruncateToHours", [], TypeSymbol.DateTime, doc: "Returns this value with its minutes, seconds, and fractional ticks discarded.");
        r.RegisterMethod("DateTime", "TruncateToMilliseconds", [], TypeSymbol.DateTime, doc: "Returns this value with any sub-millisecond ticks discarded.");
        r.RegisterMethod("DateTime", "TruncateToMinutes", [], TypeSymbol.DateTime, doc: "Returns this value with its seconds and fractional ticks discarded.");
        r.RegisterMethod("DateTime", "TruncateToSeconds", [], TypeSymbol.DateTime, doc: "Returns this value with any fractional-second ticks discarded.");

        // Static properties
        r.RegisterProperty("DateTime", "Now", TypeSymbol.DateTime, readable: true, writable: false, doc: "The current date and time.");
        // Now and UtcNow are both typed DateTime. Nothing in these registrations records which
        // zone a value belongs to.
        r.RegisterProperty("DateTime", "UtcNow", TypeSymbol.DateTime, readable: true, writable: false, doc: "The current UTC date and time.");
        // Static properties go through the same RegisterProperty call as instance properties. None
        // of the arguments here marks them as static.
        r.RegisterProperty("DateTime", "MinValue", TypeSymbol.DateTime, readable: true, writable: false, doc: "The minimum DateTime value.");
        r.RegisterProperty("DateTime", "MaxValue", TypeSymbol.DateTime, readable: true, writable: false, doc: "The maximum DateTime value.");
        // Empty and MinValue are registered as two separate properties, even though the doc calls
        // one an alias for the other.
        r.RegisterProperty("DateTime", "Empty", TypeSymbol.DateTime, readable: true, writable: false, doc: "The empty DateTime value. This is an alias for DateTime.MinValue and is the preferred spelling for a date that has not been set.");

        // Static methods
        r.RegisterMethod("DateTime", "Parse", [Param("value", TypeSymbol.String)], TypeSymbol.DateTime, isStatic: true, doc: "Parses a string into a DateTime.");
        r.RegisterMethod("DateTime", "Parse", [Param("value", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.DateTime, isStatic: true, doc: "Parses a locale-aware string into a DateTime.");
        // TryParse reports success as a Boolean and returns the parsed value through the
        // by-reference parameter. For that reason the input string is named text rather than value
        // here.
        r.RegisterMethod("DateTime", "TryParse", [Param("text", TypeSymbol.String), ByRefParam("value", TypeSymbol.DateTime)], TypeSymbol.Boolean, isStatic: true, doc: "Attempts to parse a string into a DateTime, returning False and setting value to DateTime.Empty on failure.");
        r.RegisterMethod("DateTime", "TryParse", [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale), ByRefParam("value", TypeSymbol.DateTime)], TypeSymbol.Boolean, isStatic: true, doc: "Attempts to parse a locale-aware string into a DateTime, returning False and setting value to DateTime.Empty on failure.");
        // Without a time zone argument, the registered doc states no zone for the result. The next
        // overload takes one explicitly.
        r.RegisterMethod("DateTime", "FromUnixTimestamp", [Param("seconds", TypeSymbol.Double)], TypeSymbol.DateTime, isStatic: true, doc: "Creates a DateTime from a Unix timestamp (seconds since epoch).");
        r.RegisterMethod("DateTime", "FromUnixTimestamp", [Param("seconds", TypeSymbol.Double), Param("timeZone", TypeSymbol.TimeZone)], TypeSymbol.DateTime, isStatic: true, doc: "Creates a DateTime in the specified timezone from a Unix timestamp.");
        // FromTicks is the reverse of the Ticks property. For example, 10,000,000 gives 0001-01-01
        // 00:00:01.
        r.RegisterMethod("DateTime", "FromTicks", [Param("ticks", TypeSymbol.Integer)], TypeSymbol.DateTime, isStatic: true, doc: "Creates an exact DateTime from 100-nanosecond ticks since 0001-01-01 00:00:00.");
        // These static overloads match the constructor overloads parameter for parameter but are
        // registered with isStatic: true.
        r.RegisterMethod("DateTime", "FromComponents", [Param("year", TypeSymbol.Integer), Param("month", TypeSymbol.Integer), Param("day", TypeSymbol.Integer)], TypeSymbol.DateTime, isStatic: true, doc: "Creates a DateTime from year, month, and day components.");
        r.RegisterMethod("DateTime", "FromComponents", [Param("year", TypeSymbol.Integer), Param("month", TypeSymbol.Integer), Param("day", TypeSymbol.Integer), Param("hour", TypeSymbol.Integer), Param("minute", TypeSymbol.Integer), Param("second", TypeSymbol.Integer)], TypeSymbol.DateTime, isStatic: true, doc: "Creates a DateTime from date and time components.");
        r.RegisterMethod("DateTime", "FromComponents", [Param("year", TypeSymbol.Integer), Param("month", TypeSymbol.Integer), Param("day", TypeSymbol.Integer), Param("hour", TypeSymbol.Integer), Param("minute", TypeSymbol.Integer), Param("second", TypeSymbol.Integer), Param("millisecond", TypeSymbol.Integer)], TypeSymbol.DateTime, isStatic: true, doc: "Creates a DateTime from date, time, and millisecond components.");
    }
}
