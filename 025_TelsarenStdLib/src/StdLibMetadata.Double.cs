/*
 * Describes the language's Double type to the compiler through a registry. It declares instance
 * math, rounding, formatting and classification methods, static parsing methods, and constant
 * properties, then adds the duration-unit methods. Each call gives the registry a type name,
 * member name, parameter list, result type and documentation text. None of these calls computes a
 * number, so what each member actually does at run time is not defined here. Overloads are
 * separate calls under one name that differ only in their parameter lists.
 */
using System;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Metadata registration for StdLib types.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Changes the registry it is given rather than returning anything. Registration runs in
    /// groups: instance methods, static methods, properties, then the duration-unit members.
    /// </summary>
    private static void RegisterDoubleMembers(BuiltInTypeRegistry r)
    {
        // Instance methods
        r.RegisterMethod("Double", "Abs", new(), TypeSymbol.Double,
            documentation: "Returns the absolute value.");
        r.RegisterMethod("Double", "Ceiling", new(), TypeSymbol.Double,
            documentation: "Returns the smallest integer greater than or equal to this value.");
        r.RegisterMethod("Double", "Floor", new(), TypeSymbol.Double,
            documentation: "Returns the largest integer less than or equal to this value.");
        // Round is registered four times: with no arguments, with decimals, with mode, and with
        // decimals then mode. Calls choose between them only by their arguments. By the
        // documentation, decimals of -2 on 1234.5 gives 1200, and decimals of 2 on 1.237 gives
        // 1.24.
        r.RegisterMethod("Double", "Round", new(), TypeSymbol.Double,
            documentation: "Rounds to the nearest integer.");
        r.RegisterMethod("Double", "Round", [
            Param("decimals", TypeSymbol.Integer)
        ], TypeSymbol.Double,
            documentation: "Rounds to the specified number of decimal places. Negative values round to powers of ten; positive values support 0 to 15 fractional places.");
        // The mode overload takes a RoundingMode but no decimals, so it always rounds to a whole
        // number.
        r.RegisterMethod("Double", "Round", [
            Param("mode", TypeSymbol.RoundingMode)
        ], TypeSymbol.Double,
            documentation: "Rounds to the nearest integer using the specified midpoint rounding policy.");
        r.RegisterMethod("Double", "Round", [
            Param("decimals", TypeSymbol.Integer),
            Param("mode", TypeSymbol.RoundingMode)
        ], TypeSymbol.Double,
            documentation: "Rounds to the specified number of decimal places using the specified midpoint rounding policy. Negative values round to powers of ten; positive values support 0 to 15 fractional places.");
        // Only the Double types of min and max are declared here. Nothing in this signature
        // requires min to be at most max.
        r.RegisterMethod("Double", "Clamp", [
            Param("min", TypeSymbol.Double),
            Param("max", TypeSymbol.Double)
        ], TypeSymbol.Double,
            documentation: "Clamps the value to the specified range.");
        r.RegisterMethod("Double", "ToString", [
            Param("format", TypeSymbol.String)
        ], TypeSymbol.String,
            documentation: "Returns a formatted string representation.");
        // The locale comes after format, so a one-argument ToString call can only match the format
        // overload.
        r.RegisterMethod("Double", "ToString", [
            Param("format", TypeSymbol.String),
            Param("locale", TypeSymbol.Locale)
        ], TypeSymbol.String,
            documentation: "Returns a locale-aware formatted string representation.");
        // ToInteger returns Integer, while Truncate below returns Double. By their documentation,
        // 3.7 yields 3 from both, but the result types differ.
        r.RegisterMethod("Double", "ToInteger", new(), TypeSymbol.Integer,
            documentation: "Converts to an Integer value (truncates).");
        // The other parameter is typed Object, not Double, so this signature accepts any argument
        // type.
        r.RegisterMethod("Double", "CompareTo", [
            Param("other", TypeSymbol.Object)
        ], TypeSymbol.Integer,
            documentation: "Compares this double with another. Returns negative, zero, or positive.");
        r.RegisterMethod("Double", "Sin", new(), TypeSymbol.Double,
            documentation: "Returns the sine (argument in radians).");
        r.RegisterMethod("Double", "Cos", new(), TypeSymbol.Double,
            documentation: "Returns the cosine (argument in radians).");
        r.RegisterMethod("Double", "Tan", new(), TypeSymbol.Double,
            documentation: "Returns the tangent (argument in radians).");
        r.RegisterMethod("Double", "Asin", new(), TypeSymbol.Double,
            documentation: "Returns the arc sine in radians.");
        r.RegisterMethod("Double", "Acos", new(), TypeSymbol.Double,
            documentation: "Returns the arc cosine in radians.");
        r.RegisterMethod("Double", "Atan", new(), TypeSymbol.Double,
            documentation: "Returns the arc tangent in radians.");
        r.RegisterMethod("Double", "Sqrt", new(), TypeSymbol.Double,
            documentation: "Returns the square root.");
        r.RegisterMethod("Double", "Cbrt", new(), TypeSymbol.Double,
            documentation: "Returns the cube root.");
        r.RegisterMethod("Double", "Log", new(), TypeSymbol.Double,
            documentation: "Returns the natural (base e) logarithm.");
        r.RegisterMethod("Double", "Log10", new(), TypeSymbol.Double,
            documentation: "Returns the base-10 logarithm.");
        r.RegisterMethod("Double", "Log2", new(), TypeSymbol.Double,
            documentation: "Returns the base-2 logarithm.");
        r.RegisterMethod("Double", "Exp", new(), TypeSymbol.Double,
            documentation: "Returns e raised to this power.");
        // Sign is one of the few math members here whose result is Integer rather than Double.
        r.RegisterMethod("Double", "Sign", new(), TypeSymbol.Integer,
            documentation: "Returns -1, 0, or 1 indicating the sign.");
        r.RegisterMethod("Double", "Truncate", new(), TypeSymbol.Double,
            documentation: "Returns the integer part, removing the fractional digits.");
        // IsNaN, IsInfinity and IsFinite return Boolean. By the documentation, IsFinite is false
        // for NaN and for either infinity.
        r.RegisterMethod("Double", "IsNaN", new(), TypeSymbol.Boolean,
            documentation: "Returns True if this value is Not a Number.");
        r.RegisterMethod("Double", "IsInfinity", new(), TypeSymbol.Boolean,
            documentation: "Returns True if this value is positive or negative infinity.");
        r.RegisterMethod("Double", "IsFinite", new(), TypeSymbol.Boolean,
            documentation: "Returns True if this value is finite (neither NaN nor infinity).");
        // ToRadians and ToDegrees treat the receiver as degrees and radians respectively; the
        // signature alone does not record this.
        r.RegisterMethod("Double", "ToRadians", new(), TypeSymbol.Double,
            documentation: "Converts degrees to radians.");
        r.RegisterMethod("Double", "ToDegrees", new(), TypeSymbol.Double,
            documentation: "Converts radians to degrees.");

        // Static methods
        r.RegisterMethod("Double", "Parse", [
            Param("value", TypeSymbol.String)
        ], TypeSymbol.Double, isStatic: true,
            documentation: "Parses a string into a Double.");
        // isStatic: true means Parse is called on the type name rather than on a Double value.
        // This overload adds a Locale after the string.
        r.RegisterMethod("Double", "Parse", [
            Param("value", TypeSymbol.String),
            Param("locale", TypeSymbol.Locale)
        ], TypeSymbol.Double, isStatic: true,
            documentation: "Parses a locale-aware string into a Double.");
        // ByRefParam marks value as passed by reference. The Boolean result reports success, and
        // by the documentation value is set to 0 when parsing fails.
        r.RegisterMethod("Double", "TryParse", [
            Param("text", TypeSymbol.String),
            ByRefParam("value", TypeSymbol.Double)
        ], TypeSymbol.Boolean, isStatic: true,
            documentation: "Attempts to parse a string into a Double, returning False and setting value to 0 on failure.");
        // The locale goes between text and value, so the by-reference value stays the last
        // argument in both TryParse overloads.
        r.RegisterMethod("Double", "TryParse", [
            Param("text", TypeSymbol.String),
            Param("locale", TypeSymbol.Locale),
            ByRefParam("value", TypeSymbol.Double)
        ], TypeSymbol.Boolean, isStatic: true,
            documentation: "Attempts to parse a locale-aware string into a Double, returning False and setting value to 0 on failure.");

        // Properties
        r.RegisterProperty("Double", "Zero", TypeSymbol.Double, isStatic: true, isConst: true,
            documentation: "The Double value positive 0.0.");
        // MaxValue and MinValue are static and const, so they are read from the type name as fixed
        // values.
        r.RegisterProperty("Double", "MaxValue", TypeSymbol.Double, isStatic: true, isConst: true,
            documentation: "The largest positive finite Double value.");
        r.RegisterProperty("Double", "MinValue", TypeSymbol.Double, isStatic: true, isConst: true,
            documentation: "The most negative finite Double value.");
        // Max stays registered as an alias of MaxValue. Its deprecation object carries the message
        // that points callers to the newer name.
        r.RegisterProperty("Double", "Max", TypeSymbol.Double, isStatic: true, isConst: true,
            documentation: "Compatibility alias for Double.MaxValue.",
            deprecation: new("Use Double.MaxValue instead."));
        // Min is the matching deprecated alias of MinValue.
        r.RegisterProperty("Double", "Min", TypeSymbol.Double, isStatic: true, isConst: true,
            documentation: "Compatibility alias for Double.MinValue.",
            deprecation: new("Use Double.MinValue instead."));
        r.RegisterProperty("Double", "NaN", TypeSymbol.Double, isStatic: true, isConst: true,
            documentation: "Not a Number.");
        r.RegisterProperty("Double", "Infinity", TypeSymbol.Double, isStatic: true, isConst: true,
            documentation: "Positive infinity.");
        // Runs last, passing the type name so the duration-unit members are attached to Double
        // alongside the members above.
        RegisterDurationUnitMethods(r, "Double");
    }
}
