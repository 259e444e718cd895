/*
 * Declares to the compiler's built-in type registry the members script code may use on Currency:
 * constructors, the ScaledValue property, formatting, conversion, rounding and arithmetic methods,
 * static parsing factories and static constants. Each call pairs a member name with a parameter
 * list, a return TypeSymbol, an optional isStatic flag and a description; nothing here implements
 * behaviour. Overloads are repeated registrations under one name with different parameter lists.
 */
namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Only writes to r, one call per member or overload, so the description strings are the only
    /// place this file states Currency's rounding and range rules.
    /// </summary>
    private static void RegisterCurrencyMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        // Constructors and static factories.
        r.RegisterMethod("Currency", "Constructor", new(), Telsaren.Compiler.TypeSymbol.Currency,
            description: "Creates a zero Currency value.");
        // Number covers Integer and Double; only a Double can carry more than 4 fractional digits,
        // so 1.23456 becomes 1.2346.
        r.RegisterMethod("Currency", "Constructor", new() { Param("value", Telsaren.Compiler.TypeSymbol.Number) }, Telsaren.Compiler.TypeSymbol.Currency,
            description: "Creates a Currency from an Integer or Double. Double inputs round to 4 fractional digits.");
        // Typed Integer because the amount is stored scaled: 12.34 gives 123400. The factor 10000
        // is 10 to the power of Scale (4).
        r.RegisterProperty("Currency", "ScaledValue", Telsaren.Compiler.TypeSymbol.Integer, description: "The exact scaled integer value (amount x 10000). Useful for persistence and hashing.");

        // Instance members.
        r.RegisterMethod("Currency", "ToString", new(), Telsaren.Compiler.TypeSymbol.String,
            description: "Returns an invariant string representation with up to 4 fractional digits.");
        // Without a locale, formatting uses invariant culture; the next overload adds a Locale for
        // culture-specific output.
        r.RegisterMethod("Currency", "ToString", new() { Param("format", Telsaren.Compiler.TypeSymbol.String) }, Telsaren.Compiler.TypeSymbol.String,
            description: "Formats the value using .NET-style numeric format strings and invariant culture.");
        r.RegisterMethod("Currency", "ToString", new() { Param("format", Telsaren.Compiler.TypeSymbol.String), Param("locale", Telsaren.Compiler.TypeSymbol.Locale) }, Telsaren.Compiler.TypeSymbol.String,
            description: "Formats the value using .NET-style numeric format strings and the specified locale.");
        r.RegisterMethod("Currency", "ToDouble", new(), Telsaren.Compiler.TypeSymbol.Double,
            description: "Converts this Currency to a Double.");
        r.RegisterMethod("Currency", "Abs", new(), Telsaren.Compiler.TypeSymbol.Currency,
            description: "Returns the absolute value.");
        // With banker's rounding, midpoints go to the even neighbour: 2.5 gives 2, 3.5 gives 4 and
        // -2.5 gives -2.
        r.RegisterMethod("Currency", "Round", new(), Telsaren.Compiler.TypeSymbol.Currency,
            description: "Rounds to the nearest whole unit using banker's rounding.");
        // The 0-4 range matches the stored scale, so 4 leaves the value unchanged. 1.2345 to 3
        // places is a midpoint and gives 1.234 under banker's rounding.
        r.RegisterMethod("Currency", "Round", new() { Param("decimalPlaces", Telsaren.Compiler.TypeSymbol.Integer) }, Telsaren.Compiler.TypeSymbol.Currency,
            description: "Rounds to 0-4 decimal places using banker's rounding.");
        r.RegisterMethod("Currency", "Round", new() { Param("mode", Telsaren.Compiler.TypeSymbol.RoundingMode) }, Telsaren.Compiler.TypeSymbol.Currency,
            description: "Rounds to the nearest whole unit using the specified midpoint rounding policy.");
        r.RegisterMethod("Currency", "Round", new() { Param("decimalPlaces", Telsaren.Compiler.TypeSymbol.Integer), Param("mode", Telsaren.Compiler.TypeSymbol.RoundingMode) }, Telsaren.Compiler.TypeSymbol.Currency,
            description: "Rounds to 0-4 decimal places using the specified midpoint rounding policy.");
        // Multiply and Divide both take Number and round to 4 fractional digits, so 10 divided by
        // 3 gives 3.3333.
        r.RegisterMethod("Currency", "Multiply", new() { Param("factor", Telsaren.Compiler.TypeSymbol.Number) }, Telsaren.Compiler.TypeSymbol.Currency,
            description: "Multiplies by an Integer or Double factor and rounds the result to 4 fractional digits.");
        r.RegisterMethod("Currency", "Divide", new() { Param("divisor", Telsaren.Compiler.TypeSymbol.Number) }, Telsaren.Compiler.TypeSymbol.Currency,
            description: "Divides by an Integer or Double divisor and rounds the result to 4 fractional digits.");
        // other is typed Object rather than Currency, so this signature does not limit the
        // argument to Currency.
        r.RegisterMethod("Currency", "CompareTo", new() { Param("other", Telsaren.Compiler.TypeSymbol.Object) }, Telsaren.Compiler.TypeSymbol.Integer,
            description: "Compares this Currency with another. Returns negative, zero, or positive.");

        // Static parsing / factory.
        r.RegisterMethod("Currency", "Parse", new() { Param("text", Telsaren.Compiler.TypeSymbol.String) }, Telsaren.Compiler.TypeSymbol.Currency, isStatic: true,
            description: "Parses an invariant decimal string into a Currency. Rejects more than 4 fractional digits.");
        r.RegisterMethod("Currency", "Parse", new() { Param("text", Telsaren.Compiler.TypeSymbol.String), Param("locale", Telsaren.Compiler.TypeSymbol.Locale) }, Telsaren.Compiler.TypeSymbol.Currency, isStatic: true,
            description: "Parses a locale-aware currency string into a Currency. Rejects more than 4 fractional digits.");
        // The parsed amount comes back through the by-ref value parameter, and the Boolean return
        // reports success. On failure value is Currency.Zero, not left unchanged.
        r.RegisterMethod("Currency", "TryParse", new() { Param("text", Telsaren.Compiler.TypeSymbol.String), ByRefParam("value", Telsaren.Compiler.TypeSymbol.Currency) }, Telsaren.Compiler.TypeSymbol.Boolean, isStatic: true,
            description: "Attempts to parse an invariant decimal string into a Currency, returning False and setting value to Currency.Zero on failure.");
        r.RegisterMethod("Currency", "TryParse", new() { Param("text", Telsaren.Compiler.TypeSymbol.String), Param("locale", Telsaren.Compiler.TypeSymbol.Locale), ByRefParam("value", Telsaren.Compiler.TypeSymbol.Currency) }, Telsaren.Compiler.TypeSymbol.Boolean, isStatic: true,
            description: "Attempts to parse a locale-aware currency string into a Currency, returning False and setting value to Currency.Zero on failure.");
        r.RegisterMethod("Currency", "FromDouble", new() { Param("value", Telsaren.Compiler.TypeSymbol.Double) }, Telsaren.Compiler.TypeSymbol.Currency, isStatic: true,
            description: "Creates a Currency from a Double, rounding to 4 fractional digits.");

        // Static constants.
        r.RegisterProperty("Currency", "Zero", Telsaren.Compiler.TypeSymbol.Currency, isStatic: true, description: "A Currency value of exactly 0.");
        // If the 64-bit storage holds the scaled integer, MinValue is -9223372036854775808 / 10000
        // = -922337203685477.5808, and MaxValue is 922337203685477.5807.
        r.RegisterProperty("Currency", "MinValue", Telsaren.Compiler.TypeSymbol.Currency, isStatic: true, description: "The smallest Currency value representable by the underlying 64-bit storage.");
        r.RegisterProperty("Currency", "MaxValue", Telsaren.Compiler.TypeSymbol.Currency, isStatic: true, description: "The largest Currency value representable by the underlying 64-bit storage.");
        // This 4 is the exponent behind ScaledValue's 10000 factor and the 4-digit limit in Parse,
        // Round and the Double conversions.
        r.RegisterProperty("Currency", "Scale", Telsaren.Compiler.TypeSymbol.Integer, isStatic: true, description: "The fixed number of fractional digits (4).");
    }
}
