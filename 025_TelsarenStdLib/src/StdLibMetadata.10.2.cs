using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the compiler-side signatures and documentation of the Double type. This is
    /// metadata only: each entry gives a name, parameter list, result type, a static flag and a doc
    /// string. Registrations with the same name and different parameter lists become overloads.
    /// </summary>
    static void RegisterDoubleMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Double", "Abs", [], TypeSymbol.Double, false, "Returns the absolute value.");
        r.RegisterMethod("Double", "Ceiling", [], TypeSymbol.Double, false, "Returns the smallest integer greater than or equal to this value.");
        r.RegisterMethod("Double", "Floor", [], TypeSymbol.Double, false, "Returns the largest integer less than or equal to this value.");
        r.RegisterMethod("Double", "Round", [], TypeSymbol.Double, false, "Rounds to the nearest integer.");
        // The single-Integer overload means "decimals", not "mode". The Integer and RoundingMode
        // parameter types are what tell this entry apart from the one taking a rounding mode.
        r.RegisterMethod("Double", "Round", [Param("decimals", TypeSymbol.Integer)], TypeSymbol.Double, false, "Rounds to the specified number of decimal places. Negative values round to powers of ten; positive values support 0 to 15 fractional places.");
        r.RegisterMethod("Double", "Round", [Param("mode", TypeSymbol.RoundingMode)], TypeSymbol.Double, false, "Rounds to the nearest integer using the specified midpoint rounding policy.");
        r.RegisterMethod("Double", "Round", [Param("decimals", TypeSymbol.Integer), Param("mode", TypeSymbol.RoundingMode)], TypeSymbol.Double, false, "Rounds to the specified number of decimal places using the specified midpoint rounding policy. Negative values round to powers of ten; positive values support 0 to 15 fractional places.");
        r.RegisterMethod("Double", "Clamp", [Param("min", TypeSymbol.Double), Param("max", TypeSymbol.Double)], TypeSymbol.Double, false, "Clamps the value to the specified range.");
        r.RegisterMethod("Double", "ToString", [Param("format", TypeSymbol.String)], TypeSymbol.String, false, "Returns a formatted string representation.");
        r.RegisterMethod("Double", "ToString", [Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.String, false, "Returns a locale-aware formatted string representation.");
        r.RegisterMethod("Double", "ToInteger", [], TypeSymbol.Integer, false, "Converts to an Integer value (truncates).");
        // The parameter is typed Object rather than Double, so the type checker accepts any
        // argument here. Matching the argument type is left to whatever runs the call.
        r.RegisterMethod("Double", "CompareTo", [Param("other", TypeSymbol.Object)], TypeSymbol.Integer, false, "Compares this double with another. Returns negative, zero, or positive.");
        r.RegisterMethod("Double", "Sin", [], TypeSymbol.Double, false, "Returns the sine (argument in radians).");
        r.RegisterMethod("Double", "Cos", [], TypeSymbol.Double, false, "Returns the cosine (argument in radians).");
        r.RegisterMethod("Double", "Tan", [], TypeSymbol.Double, false, "Returns the tangent (argument in radians).");
        r.RegisterMethod("Double", "Asin", [], TypeSymbol.Double, false, "Returns the arc sine in radians.");
        r.RegisterMethod("Double", "Acos", [], TypeSymbol.Double, false, "Returns the arc cosine in radians.");
        r.RegisterMethod("Double", "Atan", [], TypeSymbol.Double, false, "Returns the arc tangent in radians.");
        r.RegisterMethod("Double", "Sqrt", [], TypeSymbol.Double, false, "Returns the square root.");
        r.RegisterMethod("Double", "Cbrt", [], TypeSymbol.Double, false, "Returns the cube root.");
        r.RegisterMethod("Double", "Log", [], TypeSymbol.Double, false, "Returns the natural (base e) logarithm.");
        r.RegisterMethod("Double", "Log10", [], TypeSymbol.Double, false, "Returns the base-10 logarithm.");
        r.RegisterMethod("Double", "Log2", [], TypeSymbol.Double, false, "Returns the base-2 logarithm.");
        r.RegisterMethod("Double", "Exp", [], TypeSymbol.Double, false, "Returns e raised to this power.");
        r.RegisterMethod("Double", "Sign", [], TypeSymbol.Integer, false, "Returns -1, 0, or 1 indicating the sign.");
        r.RegisterMethod("Double", "Truncate", [], TypeSymbol.Double, false, "Returns the integer part, removing the fractional digits.");
        r.RegisterMethod("Double", "IsNaN", [], TypeSymbol.Boolean, false, "Returns True if this value is Not a Number.");
        r.RegisterMethod("Double", "IsInfinity", [], TypeSymbol.Boolean, false, "Returns True if this value is positive or negative infinity.");
        r.RegisterMethod("Double", "IsFinite", [], TypeSymbol.Boolean, false, "Returns True if this value is finite (neither NaN nor infinity).");
        r.RegisterMethod("Double", "ToRadians", [], TypeSymbol.Double, false, "Converts degrees to radians.");
        r.RegisterMethod("Double", "ToDegrees", [], TypeSymbol.Double, false, "Converts radians to degrees.");
        // Parse and TryParse are the only static methods here (flag true), so they are called on
        // the type, not on a value. Every other method is called on a Double value.
        r.RegisterMethod("Double", "Parse", [Param("value", TypeSymbol.String)], TypeSymbol.Double, true, "Parses a string into a Double.");
        r.RegisterMethod("Double", "Parse", [Param("value", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.Double, true, "Parses a locale-aware string into a Double.");
        // The by-ref "value" parameter comes last in both TryParse overloads. The locale, when
        // present, sits between the text and the by-ref parameter.
        r.RegisterMethod("Double", "TryParse", [Param("text", TypeSymbol.String), ByRefParam("value", TypeSymbol.Double)], TypeSymbol.Boolean, true, "Attempts to parse a string into a Double, returning False and setting value to 0 on failure.");
        r.RegisterMethod("Double", "TryParse", [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale), ByRefParam("value", TypeSymbol.Double)], TypeSymbol.Boolean, true, "Attempts to parse a locale-aware string into a Double, returning False and setting value to 0 on failure.");
        r.RegisterProperty("Double", "Zero", TypeSymbol.Double, isStatic: true, isReadOnly: true, doc: "The Double value positive 0.0.");
        r.RegisterProperty("Double", "MaxValue", TypeSymbol.Double, isStatic: true, isReadOnly: true, doc: "The largest positive finite Double value.");
        r.RegisterProperty("Double", "MinValue", TypeSymbol.Double, isStatic: true, isReadOnly: true, doc: "The most negative finite Double value.");
        // Max and Min stay registered so existing scripts keep type-checking. The deprecation info
        // lets tools flag them and point to MaxValue and MinValue.
        r.RegisterProperty("Double", "Max", TypeSymbol.Double, isStatic: true, isReadOnly: true, doc: "Compatibility alias for Double.MaxValue.", deprecation: new DeprecationInfo("Use Double.MaxValue instead."));
        r.RegisterProperty("Double", "Min", TypeSymbol.Double, isStatic: true, isReadOnly: true, doc: "Compatibility alias for Double.MinValue.", deprecation: new DeprecationInfo("Use Double.MinValue instead."));
        r.RegisterProperty("Double", "NaN", TypeSymbol.Double, isStatic: true, isReadOnly: true, doc: "Not a Number.");
        r.RegisterProperty("Double", "Infinity", TypeSymbol.Double, isStatic: true, isReadOnly: true, doc: "Positive infinity.");
        // Duration helpers come last and share the "Double" type name. The same helper can
        // register them for any other numeric type name passed in.
        RegisterDurationUnitMethods(r, "Double");
    }

    /// <summary>
    /// Adds the five unit conversions (Milliseconds through Days) to the given numeric type, each
    /// returning a Duration. For example, 1.5.Seconds() is typed as a Duration. The type name must
    /// match the name used for that type's other registrations, or the methods attach to a
    /// different entry.
    /// </summary>
    static void RegisterDurationUnitMethods(BuiltInTypeRegistry r, string numericType)
    {
        r.RegisterMethod(numericType, "Milliseconds", [], TypeSymbol.Duration, false, "Returns this many milliseconds as a Duration.");
        r.RegisterMethod(numericType, "Seconds", [], TypeSymbol.Duration, false, "Returns this many seconds as a Duration.");
        r.RegisterMethod(numericType, "Minutes", [], TypeSymbol.Duration, false, "Returns this many minutes as a Duration.");
        r.RegisterMethod(numericType, "Hours", [], TypeSymbol.Duration, false, "Returns this many hours as a Duration.");
        r.RegisterMethod(numericType, "Days", [], TypeSymbol.Duration, false, "Returns this many days as a Duration.");
    }
}
