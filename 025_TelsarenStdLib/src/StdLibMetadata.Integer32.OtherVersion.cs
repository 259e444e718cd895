/*
 * Declares the member list that the compiler exposes for the two 32-bit integer scalar types,
 * signed and unsigned, by writing entries into a built-in type registry. One loop body runs once
 * per type, so both types get the same base type, interface, shared properties, parsing and
 * bit-conversion helpers, and instance arithmetic, bitwise and formatting methods. Each entry
 * records a name, parameters, return type, a shared-or-instance flag and a description. Only the
 * Abs description differs between the two types.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Writes only into the supplied registry and keeps no state of its own.
    /// </summary>
    private static void RegisterInteger32Members(BuiltInTypeRegistry r)
    {
        // Looping over both symbols keeps the signed and unsigned member lists in step, so a
        // member added here appears on both types.
        foreach (var scalar in new[] { TypeSymbol.Integer32, TypeSymbol.UInteger32 })
        {
            // The name is the registry key. The symbol itself types parameters and results, so on
            // UInteger32, MinValue, Zero and Parse all yield UInteger32.
            var t = scalar.Name;
            // Makes Number the base type, which fits CompareTo below accepting any Number.
            r.SetTypeBaseName(t, TypeSymbol.Number.Name);
            r.RegisterInterface(t, "Comparable");
            r.RegisterProperty(t, "MinValue", scalar, isShared: true, hasGetter: true,
                description: "The minimum representable value.");
            r.RegisterProperty(t, "MaxValue", scalar, isShared: true, hasGetter: true,
                description: "The maximum representable value.");
            r.RegisterProperty(t, "Zero", scalar, isShared: true, hasGetter: true,
                description: "Zero with this concrete integer type.");
            // The parameter is the wider Integer type (ToInteger describes it as 64-bit), so
            // callers can pass any Integer and only the low 32 bits are kept.
            r.RegisterMethod(t, "FromBits",
                [Param("value", TypeSymbol.Integer, false, false)],
                scalar, isShared: true,
                description: "Interprets the low 32 bits with this type's signedness.");
            // The two Parse registrations share a name and differ only by the trailing locale
            // parameter, giving one-argument and two-argument overloads.
            r.RegisterMethod(t, "Parse", [Param("text", TypeSymbol.String, false, false)], scalar,
                isShared: true,
                description: "Parses a decimal integer, rejecting invalid or out-of-range input.");
            r.RegisterMethod(t, "Parse",
                [
                    Param("text", TypeSymbol.String, false, false),
                    Param("locale", TypeSymbol.Locale, false, false),
                ], scalar, isShared: true,
                description: "Parses a decimal integer using the specified locale, rejecting invalid or out-of-range input.");
            // The by-reference value slot is typed as the scalar, and the Boolean result reports
            // success.
            r.RegisterMethod(t, "TryParse",
                [Param("text", TypeSymbol.String, false, false), ByRefParam("value", scalar)],
                TypeSymbol.Boolean, isShared: true,
                description: "Attempts decimal integer parsing. Writes the parsed value on success, or typed zero on failure.");
            r.RegisterMethod(t, "TryParse",
                [
                    Param("text", TypeSymbol.String, false, false),
                    Param("locale", TypeSymbol.Locale, false, false),
                    ByRefParam("value", scalar),
                ], TypeSymbol.Boolean, isShared: true,
                description: "Attempts locale-aware decimal integer parsing. Writes the parsed value on success, or typed zero on failure.");
            // The description is chosen by comparing the name with "Integer32". For the signed
            // type, the minimum -2147483648 has no positive counterpart below 2147483647, hence
            // the range error.
            r.RegisterMethod(t, "Abs", [], scalar, isShared: false,
                description: t == "Integer32" ? "Returns the absolute value. The signed minimum raises a range error." : "Returns this unsigned value unchanged.");
            r.RegisterMethod(t, "BitNot", [], scalar, isShared: false, description: "Complements all 32 bits.");
            // The single operand uses the scalar type, so both words must match in width and
            // signedness. The loop variable is inserted into each description.
            foreach (var name in new[] { "BitAnd", "BitOr", "BitXor" })
                r.RegisterMethod(t, name, [Param("other", scalar, false, false)], scalar,
                    isShared: false, description: $"Performs {name} on two words with the same width and signedness.");
            // The count uses Integer rather than the scalar type. The 0–31 range is stated only in
            // the description.
            foreach (var name in new[] { "ShiftLeft", "ShiftRight" })
                r.RegisterMethod(t, name, [Param("count", TypeSymbol.Integer, false, false)], scalar,
                    isShared: false, description: "Shifts the 32-bit word by 0 through 31 bits.");
            r.RegisterMethod(t, "Clamp",
                [Param("min", scalar, false, false), Param("max", scalar, false, false)], scalar,
                isShared: false, description: "Constrains this value to the inclusive bounds. Reversed bounds raise an argument error.");
            r.RegisterMethod(t, "Pow", [Param("exponent", TypeSymbol.Integer, false, false)], scalar,
                isShared: false, description: "Raises to a non-negative integral power, wrapping at 32 bits.");
            // Typing the operand as Object lets one signature accept other numeric types.
            r.RegisterMethod(t, "CompareTo", [Param("other", TypeSymbol.Object, false, false)],
                TypeSymbol.Integer, isShared: false,
                description: "Compares with another Number. Returns a negative, zero or positive Integer.");
            // Returns Integer rather than the scalar type, so -1 can be returned even for
            // UInteger32.
            r.RegisterMethod(t, "Sign", [], TypeSymbol.Integer, isShared: false,
                description: "Returns -1, 0 or 1 indicating the sign.");
            // Returns Double, since most square roots are not integral.
            r.RegisterMethod(t, "Sqrt", [], TypeSymbol.Double, isShared: false,
                description: "Returns the square root as a Double.");
            r.RegisterMethod(t, "ToInteger", [], TypeSymbol.Integer, isShared: false,
                description: "Widens exactly to a 64-bit Integer.");
            r.RegisterMethod(t, "ToDouble", [], TypeSymbol.Double, isShared: false,
                description: "Widens exactly to a Double.");
            r.RegisterMethod(t, "IsEven", [], TypeSymbol.Boolean, isShared: false,
                description: "Returns True when the value is even.");
            r.RegisterMethod(t, "IsOdd", [], TypeSymbol.Boolean, isShared: false,
                description: "Returns True when the value is odd.");
            r.RegisterMethod(t, "ToHex", [], TypeSymbol.String, isShared: false,
                description: "Formats the 32-bit word as uppercase hexadecimal without a prefix.");
            r.RegisterMethod(t, "ToBinary", [], TypeSymbol.String, isShared: false,
                description: "Formats the 32-bit word in binary without a prefix.");
            // Like Parse, ToString has one-argument and two-argument overloads that differ by the
            // locale parameter.
            r.RegisterMethod(t, "ToString", [Param("format", TypeSymbol.String, false, false)],
                TypeSymbol.String, isShared: false,
                description: "Formats this integer using the specified numeric format.");
            r.RegisterMethod(t, "ToString",
                [
                    Param("format", TypeSymbol.String, false, false),
                    Param("locale", TypeSymbol.Locale, false, false),
                ], TypeSymbol.String, isShared: false,
                description: "Formats this integer using the specified numeric format and locale.");
        }
    }
}
