/*
 * Describes the built-in Currency type to the compiler by registering its constructors,
 * properties, instance methods, static methods and constants with a BuiltInTypeRegistry. Each
 * overload is its own call with its own parameter list, return type, static flag and description.
 * The descriptions fix a single convention: a 64-bit scaled integer with four fractional digits.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Only adds entries to the registry it is given and returns nothing. The boolean before each
    /// description marks a static member, matching the isStatic argument used for properties.
    /// </summary>
    private static void RegisterCurrencyMembers(BuiltInTypeRegistry r)
    {
        // Constructor
        r.RegisterMethod("Currency", "Constructor", [], TypeSymbol.Currency, false,
            "Creates a zero Currency value.");
        // The Number parameter type stands for either Integer or Double, so one registration
        // covers both inputs.
        r.RegisterMethod("Currency", "Constructor", [Param("value", TypeSymbol.Number)], TypeSymbol.Currency, false,
            "Creates a Currency from an Integer or Double. Double inputs round to 4 fractional digits.");

        // Properties
        r.RegisterProperty("Currency", "ScaledValue", TypeSymbol.Integer, isReadOnly: true, isStatic: false,
            "The exact scaled integer value (amount x 10000). Useful for persistence and hashing.");

        // Instance methods — ToString overloads
        r.RegisterMethod("Currency", "ToString", [], TypeSymbol.String, false,
            "Returns an invariant string representation with up to 4 fractional digits.");
        // These three ToString overloads differ only in arity: none, format, or format plus
        // locale.
        r.RegisterMethod("Currency", "ToString", [Param("format", TypeSymbol.String)], TypeSymbol.String, false,
            "Formats the value using .NET-style numeric format strings and invariant culture.");
        r.RegisterMethod("Currency", "ToString", [Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.String, false,
            "Formats the value using .NET-style numeric format strings and the specified locale.");

        // Instance methods — conversion
        r.RegisterMethod("Currency", "ToDouble", [], TypeSymbol.Double, false,
            "Converts this Currency to a Double.");
        // Abs is grouped under the conversion heading but, like the arithmetic methods, returns a
        // Currency rather than converting to another type.
        r.RegisterMethod("Currency", "Abs", [], TypeSymbol.Currency, false,
            "Returns the absolute value.");

        // Instance methods — rounding
        r.RegisterMethod("Currency", "Round", [], TypeSymbol.Currency, false,
            "Rounds to the nearest whole unit using banker's rounding.");
        // Round(Integer) and Round(RoundingMode) have the same arity and differ only in parameter
        // type, so a call with one argument is distinguished by that argument's type.
        r.RegisterMethod("Currency", "Round", [Param("decimalPlaces", TypeSymbol.Integer)], TypeSymbol.Currency, false,
            "Rounds to 0-4 decimal places using banker's rounding.");
        // Without an explicit mode, the overloads above use banker's rounding, as their
        // descriptions say.
        r.RegisterMethod("Currency", "Round", [Param("mode", TypeSymbol.RoundingMode)], TypeSymbol.Currency, false,
            "Rounds to the nearest whole unit using the specified midpoint rounding policy.");
        r.RegisterMethod("Currency", "Round", [Param("decimalPlaces", TypeSymbol.Integer), Param("mode", TypeSymbol.RoundingMode)], TypeSymbol.Currency, false,
            "Rounds to 0-4 decimal places using the specified midpoint rounding policy.");

        // Instance methods — arithmetic
        r.RegisterMethod("Currency", "Multiply", [Param("factor", TypeSymbol.Number)], TypeSymbol.Currency, false,
            "Multiplies by an Integer or Double factor and rounds the result to 4 fractional digits.");
        // Multiply and Divide take a Number, so a Currency-by-Currency product or quotient is not
        // declared here.
        r.RegisterMethod("Currency", "Divide", [Param("divisor", TypeSymbol.Number)], TypeSymbol.Currency, false,
            "Divides by an Integer or Double divisor and rounds the result to 4 fractional digits.");

        // Instance methods — comparison
        r.RegisterMethod("Currency", "CompareTo", [Param("other", TypeSymbol.Object)], TypeSymbol.Integer, false,
            "Compares this Currency with another. Returns negative, zero, or positive.");

        // Static methods
        r.RegisterMethod("Currency", "Parse", [Param("text", TypeSymbol.String)], TypeSymbol.Currency, true,
            "Parses an invariant decimal string into a Currency. Rejects more than 4 fractional digits.");
        // Parse is marked static (true) and is called on the type rather than on a value.
        r.RegisterMethod("Currency", "Parse", [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.Currency, true,
            "Parses a locale-aware currency string into a Currency. Rejects more than 4 fractional digits.");
        // ByRefParam declares value as passed by reference, so the result comes back through the
        // argument while the return value reports success.
        r.RegisterMethod("Currency", "TryParse", [Param("text", TypeSymbol.String), ByRefParam("value", TypeSymbol.Currency)], TypeSymbol.Boolean, true,
            "Attempts to parse an invariant decimal string into a Currency, returning False and setting value to Currency.Zero on failure.");
        r.RegisterMethod("Currency", "TryParse", [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale), ByRefParam("value", TypeSymbol.Currency)], TypeSymbol.Boolean, true,
            "Attempts to parse a locale-aware currency string into a Currency, returning False and setting value to Currency.Zero on failure.");
        // Unlike the Number constructor, FromDouble is declared only for Double.
        r.RegisterMethod("Currency", "FromDouble", [Param("value", TypeSymbol.Double)], TypeSymbol.Currency, true,
            "Creates a Currency from a Double, rounding to 4 fractional digits.");

        // Constants
        r.RegisterProperty("Currency", "Zero", TypeSymbol.Currency, isReadOnly: true, isStatic: true,
            "A Currency value of exactly 0.");
        // MinValue and MaxValue are the limits of the scaled integer divided by the scale factor,
        // not limits on whole units.
        r.RegisterProperty("Currency", "MinValue", TypeSymbol.Currency, isReadOnly: true, isStatic: true,
            "The smallest Currency value representable by the underlying 64-bit storage.");
        r.RegisterProperty("Currency", "MaxValue", TypeSymbol.Currency, isReadOnly: true, isStatic: true,
            "The largest Currency value representable by the underlying 64-bit storage.");
        // Scale of 4 gives the factor 10000 behind ScaledValue; for example, 12.34 is stored as
        // 123400.
        r.RegisterProperty("Currency", "Scale", TypeSymbol.Integer, isReadOnly: true, isStatic: true,
            "The fixed number of fractional digits (4).");
    }
}
