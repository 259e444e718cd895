/*
 * Declares the compiler-visible surface of the two 32-bit integer types by looping over Integer32
 * and UInteger32 and registering identical member signatures and documentation for each in a
 * BuiltInTypeRegistry. Every call only records names, parameter lists, return types and doc text;
 * no arithmetic happens here. Each type is given Number as its base name, the Comparable
 * interface, static constants and parse methods, then instance bit, math, conversion and
 * formatting methods. The only per-type difference is the Abs documentation text.
 */
namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>Declares fixed-width numeric operations shared by Integer32 and UInteger32.</summary>
    static void RegisterInteger32Members(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        // Each member below is registered once per entry, so adding a width or signedness here
        // gives it the whole member set.
        var integralTypes = new[] { Telsaren.Compiler.TypeSymbol.Integer32, Telsaren.Compiler.TypeSymbol.UInteger32 };

        foreach (var integral in integralTypes)
        {
            // The registry is keyed by the type's name string, and the same string is used below
            // to choose the Abs text.
            var type = integral.Name;
            r.SetTypeBaseName(type, Telsaren.Compiler.TypeSymbol.Number.Name);

            r.RegisterInterface(type, "Comparable");
            // These static properties are typed as the loop's own type, so UInteger32.Zero is a
            // UInteger32 rather than a generic Integer.
            r.RegisterProperty(type, "MinValue", integral, isStatic: true,
                docSummary: "The minimum representable value.");
            r.RegisterProperty(type, "MaxValue", integral, isStatic: true,
                docSummary: "The maximum representable value.");
            r.RegisterProperty(type, "Zero", integral, isStatic: true,
                docSummary: "Zero with this concrete integer type.");
            // The input is the wider Integer while the result is the 32-bit type, matching the
            // documented low-32-bit reinterpretation.
            r.RegisterMethod(type, "FromBits", [Param("value", Telsaren.Compiler.TypeSymbol.Integer, false, false)], integral,
                isStatic: true, docSummary: "Interprets the low 32 bits with this type's signedness.");
            r.RegisterMethod(type, "Parse", [Param("text", Telsaren.Compiler.TypeSymbol.String, false, false)], integral,
                isStatic: true,
                docSummary: "Parses a decimal integer, rejecting invalid or out-of-range input.");
            // Same name as the one-argument Parse, told apart only by the extra Locale parameter.
            r.RegisterMethod(type, "Parse",
                [
                    Param("text", Telsaren.Compiler.TypeSymbol.String, false, false),
                    Param("locale", Telsaren.Compiler.TypeSymbol.Locale, false, false)
                ], integral, isStatic: true,
                docSummary: "Parses a decimal integer using the specified locale, rejecting invalid or out-of-range input.");
            // The by-ref output is typed as the loop's type, while the return value is a Boolean
            // success flag.
            r.RegisterMethod(type, "TryParse",
                [Param("text", Telsaren.Compiler.TypeSymbol.String, false, false), ByRefParam("value", integral)],
                Telsaren.Compiler.TypeSymbol.Boolean, isStatic: true,
                docSummary:
                "Attempts decimal integer parsing. Writes the parsed value on success, or typed zero on failure.");
            r.RegisterMethod(type, "TryParse",
                [
                    Param("text", Telsaren.Compiler.TypeSymbol.String, false, false),
                    Param("locale", Telsaren.Compiler.TypeSymbol.Locale, false, false),
                    ByRefParam("value", integral)
                ], Telsaren.Compiler.TypeSymbol.Boolean, isStatic: true,
                docSummary:
                "Attempts locale-aware decimal integer parsing. Writes the parsed value on success, or typed zero on failure.");
            // The signed text is chosen only when the type name equals the literal "Integer32";
            // any other name, such as UInteger32's, gets the unsigned text.
            r.RegisterMethod(type, "Abs", [], integral,
                docSummary: type == nameof(Telsaren.Compiler.TypeSymbol.Integer32)
                    ? "Returns the absolute value. The signed minimum raises a range error."
                    : "Returns this unsigned value unchanged.");
            r.RegisterMethod(type, "BitNot", [], integral, docSummary: "Complements all 32 bits.");
            // The operation name is both the registered method name and part of the doc text, e.g.
            // "Performs BitXor on two words...". The operand uses the same type, so signed and
            // unsigned words are not declared as mixable.
            foreach (var operation in (string[])["BitAnd", "BitOr", "BitXor"])
            {
                r.RegisterMethod(type, operation, [Param("other", integral, false, false)], integral,
                    docSummary: $"Performs {operation} on two words with the same width and signedness.");
            }

            // The shift count is the general Integer type, not the 32-bit type being shifted.
            foreach (var operation in (string[])["ShiftLeft", "ShiftRight"])
            {
                r.RegisterMethod(type, operation, [Param("count", Telsaren.Compiler.TypeSymbol.Integer, false, false)],
                    integral, docSummary: "Shifts the 32-bit word by 0 through 31 bits.");
            }

            // Both bounds share the receiver's type.
            r.RegisterMethod(type, "Clamp", [Param("min", integral, false, false), Param("max", integral, false, false)],
                integral, docSummary: "Constrains this value to the inclusive bounds. Reversed bounds raise an argument error.");
            // The exponent is a general Integer, while the result keeps the 32-bit type.
            r.RegisterMethod(type, "Pow", [Param("exponent", Telsaren.Compiler.TypeSymbol.Integer, false, false)], integral,
                docSummary: "Raises to a non-negative integral power, wrapping at 32 bits.");
            // Accepts Object and returns Integer, matching the Comparable interface recorded above
            // rather than the 32-bit type.
            r.RegisterMethod(type, "CompareTo", [Param("other", Telsaren.Compiler.TypeSymbol.Object, false, false)],
                Telsaren.Compiler.TypeSymbol.Integer, docSummary: "Compares with another Number. Returns a negative, zero or positive Integer.");
            r.RegisterMethod(type, "Sign", [], Telsaren.Compiler.TypeSymbol.Integer,
                docSummary: "Returns -1, 0 or 1 indicating the sign.");
            r.RegisterMethod(type, "Sqrt", [], Telsaren.Compiler.TypeSymbol.Double,
                docSummary: "Returns the square root as a Double.");
            // Integer is the 64-bit target named in the doc text, wide enough to hold any value of
            // either 32-bit type.
            r.RegisterMethod(type, "ToInteger", [], Telsaren.Compiler.TypeSymbol.Integer,
                docSummary: "Widens exactly to a 64-bit Integer.");
            r.RegisterMethod(type, "ToDouble", [], Telsaren.Compiler.TypeSymbol.Double,
                docSummary: "Widens exactly to a Double.");
            r.RegisterMethod(type, "IsEven", [], Telsaren.Compiler.TypeSymbol.Boolean,
                docSummary: "Returns True when the value is even.");
            r.RegisterMethod(type, "IsOdd", [], Telsaren.Compiler.TypeSymbol.Boolean,
                docSummary: "Returns True when the value is odd.");
            r.RegisterMethod(type, "ToHex", [], Telsaren.Compiler.TypeSymbol.String,
                docSummary: "Formats the 32-bit word as uppercase hexadecimal without a prefix.");
            r.RegisterMethod(type, "ToBinary", [], Telsaren.Compiler.TypeSymbol.String,
                docSummary: "Formats the 32-bit word in binary without a prefix.");
            // This overload and the next differ only by the trailing Locale parameter, mirroring
            // the Parse pair.
            r.RegisterMethod(type, "ToString", [Param("format", Telsaren.Compiler.TypeSymbol.String, false, false)],
                Telsaren.Compiler.TypeSymbol.String, docSummary: "Formats this integer using the specified numeric format.");
            r.RegisterMethod(type, "ToString",
                [Param("format", Telsaren.Compiler.TypeSymbol.String, false, false), Param("locale", Telsaren.Compiler.TypeSymbol.Locale, false, false)],
                Telsaren.Compiler.TypeSymbol.String, docSummary: "Formats this integer using the specified numeric format and locale.");
        }
    }
}
