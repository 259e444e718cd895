/*
 * Declares the Decimal type's members to the compiler's built-in type registry: constructors, an
 * instance property, instance methods, static parse and conversion methods and static constant
 * properties. Each entry gives a member name, parameter types, return type, static or instance
 * kind and a doc string. The method only makes registration calls on the registry it is given and
 * keeps no state of its own. The behaviour each doc string describes is not implemented here.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Adds every Decimal member to r; calling it twice would send the same registrations again,
    /// and what that does is up to the registry.
    /// </summary>
    private static void RegisterDecimalMembers(BuiltInTypeRegistry r)
    {
        // The five Constructor entries share one name and differ only in their single parameter's
        // type, from none through Integer, Double, Currency and Decimal, so a caller's argument
        // type selects the overload.
        r.RegisterMethod("Decimal", "Constructor", [], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Creates a zero Decimal value.");
        r.RegisterMethod("Decimal", "Constructor", [Param("value", TypeSymbol.Integer)], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Creates a Decimal exactly from an Integer.");
        r.RegisterMethod("Decimal", "Constructor", [Param("value", TypeSymbol.Double)], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Explicitly creates a Decimal from a finite Double.");
        r.RegisterMethod("Decimal", "Constructor", [Param("value", TypeSymbol.Currency)], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Creates a Decimal exactly from a Currency.");
        r.RegisterMethod("Decimal", "Constructor", [Param("value", TypeSymbol.Decimal)], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Copies a Decimal value.");

        // Read-only because hasSetter is false; the static properties below state read-only
        // through isReadOnly instead.
        r.RegisterProperty("Decimal", "Scale", TypeSymbol.Integer, hasGetter: true, hasSetter: false,
            doc: "The number of fractional decimal digits stored by this value.");
        // The three ToString overloads add a format and then a Locale; only the parameterless one
        // promises an exact representation rather than a formatted one.
        r.RegisterMethod("Decimal", "ToString", [], TypeSymbol.String, deprecationInfo: null,
            doc: "Returns an invariant exact decimal representation.");
        r.RegisterMethod("Decimal", "ToString", [Param("format", TypeSymbol.String)], TypeSymbol.String, deprecationInfo: null,
            doc: "Formats the value using a .NET-style numeric format string and invariant culture.");
        r.RegisterMethod("Decimal", "ToString", [Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.String, deprecationInfo: null,
            doc: "Formats the value using a .NET-style numeric format string and the specified locale.");
        // Double is the only conversion described as lossy, while ToInteger and ToCurrency reject
        // values instead of losing them.
        r.RegisterMethod("Decimal", "ToDouble", [], TypeSymbol.Double, deprecationInfo: null,
            doc: "Explicitly converts this Decimal to a Double; precision may be lost.");
        r.RegisterMethod("Decimal", "ToInteger", [], TypeSymbol.Integer, deprecationInfo: null,
            doc: "Truncates the fractional part and converts to Integer, rejecting out-of-range values.");
        // A value such as 1.23450 has zeros beyond four fractional places and fits, while 1.23456
        // needs a fifth digit and is rejected.
        r.RegisterMethod("Decimal", "ToCurrency", [], TypeSymbol.Currency, deprecationInfo: null,
            doc: "Converts exactly to Currency, rejecting values that need non-zero digits beyond 4 fractional places or exceed its range.");

        // These instance methods take no arguments and return a new Decimal, except Sign, which
        // returns an Integer.
        r.RegisterMethod("Decimal", "Abs", [], TypeSymbol.Decimal, deprecationInfo: null, doc: "Returns the absolute value.");
        r.RegisterMethod("Decimal", "Ceiling", [], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Returns the smallest whole Decimal greater than or equal to this value.");
        r.RegisterMethod("Decimal", "Floor", [], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Returns the largest whole Decimal less than or equal to this value.");
        r.RegisterMethod("Decimal", "Truncate", [], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Removes the fractional part without rounding.");
        r.RegisterMethod("Decimal", "Sign", [], TypeSymbol.Integer, deprecationInfo: null,
            doc: "Returns -1, 0, or 1 according to the value's sign.");
        r.RegisterMethod("Decimal", "Clamp", [Param("minimum", TypeSymbol.Decimal), Param("maximum", TypeSymbol.Decimal)], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Constrains the value to the inclusive minimum and maximum.");
        // The four Round overloads cover every pairing of an optional decimalPlaces Integer with
        // an optional RoundingMode; leaving out the mode gives banker's rounding.
        r.RegisterMethod("Decimal", "Round", [], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Rounds to a whole value using banker's rounding.");
        r.RegisterMethod("Decimal", "Round", [Param("decimalPlaces", TypeSymbol.Integer)], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Rounds to 0-28 decimal places using banker's rounding.");
        r.RegisterMethod("Decimal", "Round", [Param("mode", TypeSymbol.RoundingMode)], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Rounds to a whole value using the specified midpoint policy.");
        r.RegisterMethod("Decimal", "Round", [Param("decimalPlaces", TypeSymbol.Integer), Param("mode", TypeSymbol.RoundingMode)], TypeSymbol.Decimal, deprecationInfo: null,
            doc: "Rounds to 0-28 decimal places using the specified midpoint policy.");
        // other is typed as Object, so any argument type passes the signature, and the documented
        // Decimal or Integer limit rests on the implementation.
        r.RegisterMethod("Decimal", "CompareTo", [Param("other", TypeSymbol.Object)], TypeSymbol.Integer, deprecationInfo: null,
            doc: "Compares this Decimal with a Decimal or Integer.");

        // Parse and TryParse are registered with isStatic: true, so they are called on the type
        // rather than on a value.
        r.RegisterMethod("Decimal", "Parse", [Param("text", TypeSymbol.String)], TypeSymbol.Decimal, isStatic: true, deprecationInfo: null,
            doc: "Parses an invariant decimal string.");
        r.RegisterMethod("Decimal", "Parse", [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.Decimal, isStatic: true, deprecationInfo: null,
            doc: "Parses a decimal string using the specified locale.");
        // The parsed value is declared through ByRefParam and the Boolean return carries success,
        // so the locale overload keeps value as its last parameter.
        r.RegisterMethod("Decimal", "TryParse", [Param("text", TypeSymbol.String), ByRefParam("value", TypeSymbol.Decimal)], TypeSymbol.Boolean, isStatic: true, deprecationInfo: null,
            doc: "Attempts to parse an invariant decimal string.");
        r.RegisterMethod("Decimal", "TryParse", [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale), ByRefParam("value", TypeSymbol.Decimal)], TypeSymbol.Boolean, isStatic: true, deprecationInfo: null,
            doc: "Attempts to parse a decimal string using the specified locale.");
        // FromDouble and FromCurrency restate the Double and Currency constructors as static
        // methods with the same parameter and return types.
        r.RegisterMethod("Decimal", "FromDouble", [Param("value", TypeSymbol.Double)], TypeSymbol.Decimal, isStatic: true, deprecationInfo: null,
            doc: "Explicitly converts a finite Double to Decimal.");
        r.RegisterMethod("Decimal", "FromCurrency", [Param("value", TypeSymbol.Currency)], TypeSymbol.Decimal, isStatic: true, deprecationInfo: null,
            doc: "Converts a Currency exactly to Decimal.");
        r.RegisterProperty("Decimal", "Zero", TypeSymbol.Decimal, isReadOnly: true, isStatic: true, doc: "The Decimal value zero.");
        r.RegisterProperty("Decimal", "One", TypeSymbol.Decimal, isReadOnly: true, isStatic: true, doc: "The Decimal value one.");
        r.RegisterProperty("Decimal", "MinValue", TypeSymbol.Decimal, isReadOnly: true, isStatic: true, doc: "The smallest representable Decimal value.");
        r.RegisterProperty("Decimal", "MaxValue", TypeSymbol.Decimal, isReadOnly: true, isStatic: true, doc: "The largest representable Decimal value.");
        // MaxScale, an Integer, is the upper bound of 28 that the decimalPlaces range of Round
        // also uses.
        r.RegisterProperty("Decimal", "MaxScale", TypeSymbol.Integer, isReadOnly: true, isStatic: true, doc: "The maximum stored scale, 28 fractional digits.");
    }
}
