/*
 * Declares the DateTime surface of the standard library to a BuiltInTypeRegistry through a flat
 * series of registration calls. The calls cover constructor overloads, read-only instance
 * properties, instance methods, static properties, and static factory and parsing methods.
 * RegisterDateTimeMembers receives the registry from its caller and only adds entries to it; it
 * reads nothing back and keeps no state of its own. Overloads are made by repeating RegisterMethod
 * with the same type and member name but a different parameter list, which is why Constructor,
 * ToString, Parse, TryParse, FromUnixTimestamp and FromComponents each appear more than once.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers stdlib class metadata into <see cref="Compiler.BuiltInTypeRegistry"/> so the semantic analyzer can validate
/// user calls and constructor invocations against the same surface the VM exposes.
/// </summary>
public static partial class StdLibMetadata
{
    // =========================================================================
    // DateTime — temporal value type
    // =========================================================================

    private static void RegisterDateTimeMembers(BuiltInTypeRegistry r)
    {
        // Constructors are registered under the member name "Constructor" in three overloads that
        // differ only in length, with 3, 6 and 7 Integer parameters; a call with six integer
        // arguments lines up with the second shape. These calls spell out both trailing Param
        // flags as false, while the methods later in the file use the two-argument form of Param.
        r.RegisterMethod("DateTime", "Constructor",
            [
                Param("year", TypeSymbol.Integer, false, false),
                Param("month", TypeSymbol.Integer, false, false),
                Param("day", TypeSymbol.Integer, false, false),
            ], TypeSymbol.DateTime, documentation: "Creates a DateTime from year, month, and day components.");

        // The six-parameter shape extends the first with hour, minute and second in that order,
        // and this parameter order is the positional order a caller must follow.
        r.RegisterMethod("DateTime", "Constructor",
            [
                Param("year", TypeSymbol.Integer, false, false),
                Param("month", TypeSymbol.Integer, false, false),
                Param("day", TypeSymbol.Integer, false, false),
                Param("hour", TypeSymbol.Integer, false, false),
                Param("minute", TypeSymbol.Integer, false, false),
                Param("second", TypeSymbol.Integer, false, false),
            ], TypeSymbol.DateTime, documentation: "Creates a DateTime from date and time components.");

        // Adding millisecond as a seventh Integer gives the longest shape. No four- or
        // five-argument constructor is registered, so a call giving only year, month, day and hour
        // has no matching entry here.
        r.RegisterMethod("DateTime", "Constructor",
            [
                Param("year", TypeSymbol.Integer, false, false),
                Param("month", TypeSymbol.Integer, false, false),
                Param("day", TypeSymbol.Integer, false, false),
                Param("hour", TypeSymbol.Integer, false, false),
                Param("minute", TypeSymbol.Integer, false, false),
                Param("second", TypeSymbol.Integer, false, false),
                Param("millisecond", TypeSymbol.Integer, false, false),
            ], TypeSymbol.DateTime, documentation: "Creates a DateTime from date, time, and millisecond components.");

        // Instance properties
        r.RegisterProperty("DateTime", "Year", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The year component.");
        // Every instance property in this block passes isStatic false and isReadOnly true, so it
        // is registered as readable on a value but not assignable. Ranges in the documentation
        // strings, such as 1-12 for Month, are text for users; the registration records only the
        // Integer type, not the range.
        r.RegisterProperty("DateTime", "Month", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The month component (1-12).");
        r.RegisterProperty("DateTime", "Day", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The day component (1-31).");
        // Date is the one instance property here typed DateTime rather than a scalar, so member
        // access can chain: value.Date.Year resolves to Integer.
        r.RegisterProperty("DateTime", "Date", TypeSymbol.DateTime,
            isStatic: false, isReadOnly: true, documentation: "The same calendar date at midnight.");
        r.RegisterProperty("DateTime", "DaysInMonth", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The number of days in this value's month and year (28-31).");
        r.RegisterProperty("DateTime", "Hour", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The hour component (0-23).");
        r.RegisterProperty("DateTime", "Minute", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The minute component (0-59).");
        r.RegisterProperty("DateTime", "Second", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The second component (0-59).");
        r.RegisterProperty("DateTime", "Millisecond", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The millisecond component (0-999).");
        // Ticks is typed Integer while UnixTimestamp is Double, matching FromTicks taking an
        // Integer and FromUnixTimestamp taking a Double further down.
        r.RegisterProperty("DateTime", "Ticks", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The exact number of 100-nanosecond ticks since 0001-01-01 00:00:00.");
        r.RegisterProperty("DateTime", "DayOfWeek", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The day of the week (0=Sunday..6=Saturday).");
        r.RegisterProperty("DateTime", "DayOfYear", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The day of the year (1-366).");
        r.RegisterProperty("DateTime", "WeekOfYear", TypeSymbol.Integer,
            isStatic: false, isReadOnly: true, documentation: "The ISO 8601 week of the year (1-53).");
        r.RegisterProperty("DateTime", "UnixTimestamp", TypeSymbol.Double,
            isStatic: false, isReadOnly: true, documentation: "Seconds since 1970-01-01T00:00:00Z.");
        r.RegisterProperty("DateTime", "IsDaylightSaving", TypeSymbol.Boolean,
            isStatic: false, isReadOnly: true, documentation: "Whether daylight saving time is in effect.");
        r.RegisterProperty("DateTime", "IsEmpty", TypeSymbol.Boolean,
            isStatic: false, isReadOnly: true, documentation: "Whether this value is DateTime.Empty.");

        // Instance methods
        r.RegisterMethod("DateTime", "Add",
            [
                Param("duration", TypeSymbol.Duration)
            ],
            TypeSymbol.DateTime,
            documentation: "Returns a new DateTime with the specified finite duration added; negative values move backwards.");
        // Add takes a Duration, while AddMonths and AddYears take Integer counts. Because Subtract
        // returns a Duration, an expression such as a.Add(b.Subtract(a)) types as DateTime.
        r.RegisterMethod("DateTime", "AddMonths",
            [
                Param("months", TypeSymbol.Integer)
            ],
            TypeSymbol.DateTime,
            documentation: "Returns a new DateTime with the specified months added.");
        r.RegisterMethod("DateTime", "AddYears",
            [
                Param("years", TypeSymbol.Integer)
            ],
            TypeSymbol.DateTime,
            documentation: "Returns a new DateTime with the specified years added.");
        // Subtract accepts only another DateTime and yields a Duration, not a DateTime; no
        // overload that subtracts a Duration is registered in this method.
        r.RegisterMethod("DateTime", "Subtract",
            [
                Param("other", TypeSymbol.DateTime)
            ],
            TypeSymbol.Duration,
            documentation: "Returns the exact duration between this and another DateTime.");
        // Parameterless methods pass an empty collection expression [] as their parameter list.
        r.RegisterMethod("DateTime", "ToSQLDate", [],
            TypeSymbol.String, documentation: "Returns the date formatted as YYYY-MM-DD.");
        r.RegisterMethod("DateTime", "ToSQLDateTime", [],
            TypeSymbol.String, documentation: "Returns the date and time formatted as YYYY-MM-DD HH:MM:SS.");
        // Both ToString overloads require a format, and the second adds a Locale. No zero-argument
        // ToString is registered in this method.
        r.RegisterMethod("DateTime", "ToString",
            [
                Param("format", TypeSymbol.String)
            ],
            TypeSymbol.String,
            documentation: "Returns a formatted string representation.");
        r.RegisterMethod("DateTime", "ToString",
            [
                Param("format", TypeSymbol.String),
                Param("locale", TypeSymbol.Locale)
            ],
            TypeSymbol.String,
            documentation: "Returns a locale-aware formatted string representation.");
        // ToUnixTimestamp requires a TimeZone, unlike the UnixTimestamp property; both are typed
        // Double, and ToUnixTimestamp has no zero-argument overload here.
        r.RegisterMethod("DateTime", "ToUnixTimestamp",
            [
                Param("timeZone", TypeSymbol.TimeZone)
            ],
            TypeSymbol.Double,
            documentation: "Returns a Unix timestamp by interpreting this DateTime in the specified timezone.");
        // The four truncation methods each take no parameters and return DateTime, so they can
        // chain with each other and with Add.
        r.RegisterMethod("DateTime", "TruncateToHours", [],
            TypeSymbol.DateTime, documentation: "Returns this value with its minutes, seconds, and fractional ticks discarded.");
        r.RegisterMethod("DateTime", "TruncateToMilliseconds", [],
            TypeSymbol.DateTime, documentation: "Returns this value with any sub-millisecond ticks discarded.");
        r.RegisterMethod("DateTime", "TruncateToMinutes", [],
            TypeSymbol.DateTime, documentation: "Returns this value with its seconds and fractional ticks discarded.");
        r.RegisterMethod("DateTime", "TruncateToSeconds", [],
            TypeSymbol.DateTime, documentation: "Returns this value with any fractional-second ticks discarded.");

        // Static DateTime members
        r.RegisterProperty("DateTime", "Now", TypeSymbol.DateTime,
            isStatic: true, isReadOnly: true,
            documentation: "The current date and time.");
        // Static properties pass isStatic true, so they are reached through the type name, as in
        // DateTime.UtcNow, rather than through an instance.
        r.RegisterProperty("DateTime", "UtcNow", TypeSymbol.DateTime,
            isStatic: true, isReadOnly: true,
            documentation: "The current UTC date and time.");
        r.RegisterProperty("DateTime", "MinValue", TypeSymbol.DateTime,
            isStatic: true, isReadOnly: true,
            documentation: "The minimum DateTime value.");
        r.RegisterProperty("DateTime", "MaxValue", TypeSymbol.DateTime,
            isStatic: true, isReadOnly: true,
            documentation: "The maximum DateTime value.");
        // Empty is registered as its own static property, with the same DateTime type as MinValue.
        // The alias relation to MinValue appears only in the documentation string, and IsEmpty
        // above is the instance-side check for it.
        r.RegisterProperty("DateTime", "Empty", TypeSymbol.DateTime,
            isStatic: true, isReadOnly: true,
            documentation: "The empty DateTime value. This is an alias for DateTime.MinValue and is the preferred spelling for a date that has not been set.");
        r.RegisterMethod("DateTime", "Parse",
            [
                Param("value", TypeSymbol.String)
            ],
            TypeSymbol.DateTime,
            isStatic: true,
            documentation: "Parses a string into a DateTime.");
        r.RegisterMethod("DateTime", "Parse",
            [
                Param("value", TypeSymbol.String),
                Param("locale", TypeSymbol.Locale)
            ],
            TypeSymbol.DateTime,
            isStatic: true,
            documentation: "Parses a locale-aware string into a DateTime.");
        // TryParse returns Boolean and delivers the parsed result through ByRefParam, which comes
        // last in both overloads. Its input is named text because value is taken by the output
        // parameter, whereas Parse uses value for the input string.
        r.RegisterMethod("DateTime", "TryParse",
            [
                Param("text", TypeSymbol.String),
                ByRefParam("value", TypeSymbol.DateTime)
            ],
            TypeSymbol.Boolean,
            isStatic: true,
            documentation: "Attempts to parse a string into a DateTime, returning False and setting value to DateTime.Empty on failure.");
        r.RegisterMethod("DateTime", "TryParse",
            [
                Param("text", TypeSymbol.String),
                Param("locale", TypeSymbol.Locale),
                ByRefParam("value", TypeSymbol.DateTime)
            ],
            TypeSymbol.Boolean,
            isStatic: true,
            documentation: "Attempts to parse a locale-aware string into a DateTime, returning False and setting value to DateTime.Empty on failure.");
        // FromUnixTimestamp has a one-argument form and a form taking a TimeZone, while
        // ToUnixTimestamp exists only in the TimeZone form.
        r.RegisterMethod("DateTime", "FromUnixTimestamp",
            [
                Param("seconds", TypeSymbol.Double)
            ],
            TypeSymbol.DateTime,
            isStatic: true,
            documentation: "Creates a DateTime from a Unix timestamp (seconds since epoch).");
        r.RegisterMethod("DateTime", "FromUnixTimestamp",
            [
                Param("seconds", TypeSymbol.Double),
                Param("timeZone", TypeSymbol.TimeZone)
            ],
            TypeSymbol.DateTime,
            isStatic: true,
            documentation: "Creates a DateTime in the specified timezone from a Unix timestamp.");
        // FromTicks takes an Integer count of ticks, the same type the Ticks property reports, so
        // value.Ticks passed back in type-checks as DateTime.
        r.RegisterMethod("DateTime", "FromTicks",
            [Param("ticks", TypeSymbol.Integer)],
            TypeSymbol.DateTime,
            isStatic: true,
            documentation: "Creates an exact DateTime from 100-nanosecond ticks since 0001-01-01 00:00:00.");
        // FromComponents repeats the three constructor shapes, with 3, 6 and 7 Integer parameters,
        // as static methods. It builds them with the two-argument Param form instead of passing
        // the explicit false flags.
        r.RegisterMethod("DateTime", "FromComponents",
            [
                Param("year", TypeSymbol.Integer),
                Param("month", TypeSymbol.Integer),
                Param("day", TypeSymbol.Integer)
            ],
            TypeSymbol.DateTime,
            isStatic: true,
            documentation: "Creates a DateTime from year, month, and day components.");
        r.RegisterMethod("DateTime", "FromComponents",
            [
                Param("year", TypeSymbol.Integer),
                Param("month", TypeSymbol.Integer),
                Param("day", TypeSymbol.Integer),
                Param("hour", TypeSymbol.Integer),
                Param("minute", TypeSymbol.Integer),
                Param("second", TypeSymbol.Integer)
            ],
            TypeSymbol.DateTime,
            isStatic: true,
            documentation: "Creates a DateTime from date and time components.");
        r.RegisterMethod("DateTime", "FromComponents",
            [
                Param("year", TypeSymbol.Integer),
                Param("month", TypeSymbol.Integer),
                Param("day", TypeSymbol.Integer),
                Param("hour", TypeSymbol.Integer),
                Param("minute", TypeSymbol.Integer),
                Param("second", TypeSymbol.Integer),
                Param("millisecond", TypeSymbol.Integer)
            ],
            TypeSymbol.DateTime,
            isStatic: true,
            documentation: "Creates a DateTime from date, time, and millisecond components.");
    }
}
