/*
 * Fills the compiler's built-in type registry with the member signatures of the Decimal type, so
 * that code using Decimal values can be type-checked. RegisterDecimalMembers makes one
 * RegisterMethod or RegisterProperty call per member. Each call passes the owning type name, the
 * member name, its parameters, its result type, flag values and a description. Overloads are
 * expressed by registering the same member name repeatedly with different parameter lists. The
 * rules stated in the descriptions, such as ranges and finiteness, are not checked by these calls,
 * which record only types and text.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers standard library type members into the compiler's type registry.
/// This enables the compiler to type-check code using stdlib classes
/// and to emit proper diagnostics for unknown members.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Each statement adds one entry to r and nothing is returned, so the registrations are visible
    /// only through the registry the caller passes in.
    /// </summary>
    private static void RegisterDecimalMembers(BuiltInTypeRegistry r)
    {
        // Construction is explicit. Integer is exact. Double is accepted
        // through an explicit conversion rule and rejects NaN/Infinity at run
        // time, so it is intentionally not an implicit assignment source.
        r.RegisterMethod("Decimal", "Constructor", new(),   TypeSymbol.Decimal, false, "Creates a zero Decimal value.");
        // The five constructor overloads differ only by parameter type: none, Integer, Double,
        // Currency and Decimal. All of them pass false for the flag that the Parse entries set to
        // true.
        r.RegisterMethod("Decimal", "Constructor", [Param("value", TypeSymbol.Integer)],  TypeSymbol.Decimal, false, "Creates a Decimal exactly from an Integer.");
        // The entry carries only the Double parameter type, so rejecting NaN or Infinity cannot
        // happen at this stage.
        r.RegisterMethod("Decimal", "Constructor", [Param("value", TypeSymbol.Double)],   TypeSymbol.Decimal, false, "Explicitly creates a Decimal from a finite Double.");
        r.RegisterMethod("Decimal", "Constructor", [Param("value", TypeSymbol.Currency)], TypeSymbol.Decimal, false, "Creates a Decimal exactly from a Currency.");
        // The result type is Decimal here as in every constructor entry, so passing an existing
        // Decimal yields a copy of the same type.
        r.RegisterMethod("Decimal", "Constructor", [Param("value", TypeSymbol.Decimal)],  TypeSymbol.Decimal, false, "Copies a Decimal value.");

        // Properties and formatting.
        r.RegisterProperty("Decimal", "Scale", TypeSymbol.Integer, true, false, "The number of fractional decimal digits stored by this value.");

        // The three ToString overloads differ by arity: no arguments, a format string, and a
        // format string plus a Locale. All of them return String.
        r.RegisterMethod("Decimal", "ToString", new(), TypeSymbol.String, false, "Returns an invariant exact decimal representation.");
        r.RegisterMethod("Decimal", "ToString", [Param("format", TypeSymbol.String)], TypeSymbol.String, false, "Formats the value using a .NET-style numeric format string and invariant culture.");
        r.RegisterMethod("Decimal", "ToString", [Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.String, false, "Formats the value using a .NET-style numeric format string and the specified locale.");

        // Explicit conversions. Truncation and range failure are runtime
        // behavior; precision may be lost where documented.
        r.RegisterMethod("Decimal", "ToDouble",  new(), TypeSymbol.Double,   false, "Explicitly converts this Decimal to a Double; precision may be lost.");
        // Truncation goes toward zero, so by this description 2.7 becomes 2 and -2.7 becomes -2.
        r.RegisterMethod("Decimal", "ToInteger", new(), TypeSymbol.Integer,  false, "Truncates the fractional part and converts to Integer, rejecting out-of-range values.");
        // By this description, 1.23450 would convert because its fifth fractional digit is zero,
        // while 1.23451 would be rejected.
        r.RegisterMethod("Decimal", "ToCurrency", new(), TypeSymbol.Currency, false, "Converts exactly to Currency, rejecting values that need non-zero digits beyond 4 fractional places or exceed its range.");

        // Core math and rounding.
        r.RegisterMethod("Decimal", "Abs",      new(), TypeSymbol.Decimal, false, "Returns the absolute value.");
        r.RegisterMethod("Decimal", "Ceiling",  new(), TypeSymbol.Decimal, false, "Returns the smallest whole Decimal greater than or equal to this value.");
        r.RegisterMethod("Decimal", "Floor",    new(), TypeSymbol.Decimal, false, "Returns the largest whole Decimal less than or equal to this value.");
        r.RegisterMethod("Decimal", "Truncate", new(), TypeSymbol.Decimal, false, "Removes the fractional part without rounding.");
        r.RegisterMethod("Decimal", "Sign",     new(), TypeSymbol.Integer, false, "Returns -1, 0, or 1 according to the value's sign.");
        r.RegisterMethod("Decimal", "Clamp", [Param("minimum", TypeSymbol.Decimal), Param("maximum", TypeSymbol.Decimal)], TypeSymbol.Decimal, false, "Constrains the value to the inclusive minimum and maximum.");
        // With banker's rounding a midpoint goes to the even neighbor, so 2.5 becomes 2 and 3.5
        // becomes 4.
        r.RegisterMethod("Decimal", "Round", new(), TypeSymbol.Decimal, false, "Rounds to a whole value using banker's rounding.");
        // The 0-28 range matches the MaxScale limit registered at the end of this method.
        r.RegisterMethod("Decimal", "Round", [Param("decimalPlaces", TypeSymbol.Integer)], TypeSymbol.Decimal, false, "Rounds to 0-28 decimal places using banker's rounding.");
        r.RegisterMethod("Decimal", "Round", [Param("mode", TypeSymbol.RoundingMode)], TypeSymbol.Decimal, false, "Rounds to a whole value using the specified midpoint policy.");
        // Together, the four Round entries cover every combination of the optional decimalPlaces
        // and mode parameters.
        r.RegisterMethod("Decimal", "Round", [Param("decimalPlaces", TypeSymbol.Integer), Param("mode", TypeSymbol.RoundingMode)], TypeSymbol.Decimal, false, "Rounds to 0-28 decimal places using the specified midpoint policy.");

        // Comparison and exact parsing. Parse methods are marked static in the
        // registry; run-time method resolution hides the implicit `this` receiver.
        r.RegisterMethod("Decimal", "CompareTo", [Param("other", TypeSymbol.Object)], TypeSymbol.Integer, false, "Compares this Decimal with a Decimal or Integer.");
        r.RegisterMethod("Decimal", "Parse",    [Param("text", TypeSymbol.String)], TypeSymbol.Decimal, true, "Parses an invariant decimal string.");
        r.RegisterMethod("Decimal", "Parse",    [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.Decimal, true, "Parses a decimal string using the specified locale.");
        // The parsed result comes back through the by-ref value parameter, while the Boolean
        // return reports whether parsing succeeded.
        r.RegisterMethod("Decimal", "TryParse", [Param("text", TypeSymbol.String), ByRefParam("value", TypeSymbol.Decimal)], TypeSymbol.Boolean, true, "Attempts to parse an invariant decimal string.");
        // The locale is inserted before the by-ref parameter, which keeps value last in both
        // TryParse overloads.
        r.RegisterMethod("Decimal", "TryParse", [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale), ByRefParam("value", TypeSymbol.Decimal)], TypeSymbol.Boolean, true, "Attempts to parse a decimal string using the specified locale.");

        // Explicit static conversion methods for places requiring a named API.
        r.RegisterMethod("Decimal", "FromDouble", [Param("value", TypeSymbol.Double)], TypeSymbol.Decimal, true, "Explicitly converts a finite Double to Decimal.");
        // This is the static, named counterpart of the Currency constructor registered above.
        r.RegisterMethod("Decimal", "FromCurrency", [Param("value", TypeSymbol.Currency)], TypeSymbol.Decimal, true, "Converts a Currency exactly to Decimal.");

        // Static constants and limits.
        r.RegisterProperty("Decimal", "Zero",      TypeSymbol.Decimal, true, true, "The Decimal value zero.");
        // These constants pass true for both property flags, whereas Scale passes true and then
        // false.
        r.RegisterProperty("Decimal", "One",       TypeSymbol.Decimal, true, true, "The Decimal value one.");
        r.RegisterProperty("Decimal", "MinValue",  TypeSymbol.Decimal, true, true, "The smallest representable Decimal value.");
        r.RegisterProperty("Decimal", "MaxValue",  TypeSymbol.Decimal, true, true, "The largest representable Decimal value.");
        // This limit of 28 bounds both the Scale property and the decimalPlaces argument accepted
        // by Round.
        r.RegisterProperty("Decimal", "MaxScale",  TypeSymbol.Integer, true, true, "The maximum stored scale, 28 fractional digits.");
    }
}
