/*
 * Registers the members of the built-in Integer type in a BuiltInTypeRegistry: instance methods
 * for arithmetic, bit operations, formatting and conversion, parsing helpers that take their input
 * as arguments, and constant properties. Each RegisterMethod call passes the owner name "Integer",
 * the member name, a parameter list, a result type, a flag and a description string.
 * RegisterIntegerMembers fills whatever registry the caller passes in and returns nothing. It adds
 * entries in the order written, starting with those from RegisterInteger32Members.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Every registration goes into the caller's registry r. The method keeps no state of its own,
    /// so calling it twice on the same registry repeats every call below.
    /// </summary>
    private static void RegisterIntegerMembers(BuiltInTypeRegistry r)
    {
        // This runs before any Integer entry in this method, so whatever that helper registers is
        // already in r when the calls below are made.
        RegisterInteger32Members(r);
        r.RegisterMethod("Integer", "Abs", [], TypeSymbol.Integer, false, "Returns the absolute value.");
        r.RegisterMethod("Integer", "Clamp",
            [Param("min", TypeSymbol.Integer), Param("max", TypeSymbol.Integer)],
            TypeSymbol.Integer, false, "Clamps the value to the specified range.");
        // ToString is registered twice. The two entries differ only by the trailing locale
        // parameter, and Parse and TryParse follow the same pattern further down.
        r.RegisterMethod("Integer", "ToString",
            [Param("format", TypeSymbol.String)],
            TypeSymbol.String, false, "Returns a formatted string representation.");
        r.RegisterMethod("Integer", "ToString",
            [Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale)],
            TypeSymbol.String, false, "Returns a locale-aware formatted string representation.");
        r.RegisterMethod("Integer", "ToHex", [], TypeSymbol.String, false, "Returns the hexadecimal string representation.");
        r.RegisterMethod("Integer", "ToBinary", [], TypeSymbol.String, false, "Returns the binary string representation.");
        r.RegisterMethod("Integer", "ToDouble", [], TypeSymbol.Double, false, "Converts to a Double value.");
        r.RegisterMethod("Integer", "BitAnd",
            [Param("other", TypeSymbol.Integer)],
            TypeSymbol.Integer, false,
            "Returns the bitwise AND of this integer and another integer.");
        r.RegisterMethod("Integer", "BitOr",
            [Param("other", TypeSymbol.Integer)],
            TypeSymbol.Integer, false,
            "Returns the bitwise OR of this integer and another integer.");
        r.RegisterMethod("Integer", "BitXor",
            [Param("other", TypeSymbol.Integer)],
            TypeSymbol.Integer, false,
            "Returns the bitwise exclusive OR of this integer and another integer.");
        r.RegisterMethod("Integer", "BitNot", [], TypeSymbol.Integer, false,
            "Returns the bitwise complement of this integer.");
        r.RegisterMethod("Integer", "ShiftLeft",
            [Param("count", TypeSymbol.Integer)],
            TypeSymbol.Integer, false,
            "Shifts this integer left by count bits.");
        r.RegisterMethod("Integer", "ShiftRight",
            [Param("count", TypeSymbol.Integer)],
            TypeSymbol.Integer, false,
            "Shifts this integer right by count bits.");
        // Unlike the arithmetic and bit methods, CompareTo declares its argument as Object rather
        // than Integer, so its parameter type is wider than the receiver.
        r.RegisterMethod("Integer", "CompareTo",
            [Param("other", TypeSymbol.Object)],
            TypeSymbol.Integer, false,
            "Compares this integer with another. Returns negative, zero, or positive.");
        r.RegisterMethod("Integer", "Sqrt", [], TypeSymbol.Double, false,
            "Returns the square root as a Double.");
        r.RegisterMethod("Integer", "Sign", [], TypeSymbol.Integer, false,
            "Returns -1, 0, or 1 indicating the sign.");
        r.RegisterMethod("Integer", "Pow",
            [Param("exponent", TypeSymbol.Integer)],
            TypeSymbol.Integer, false,
            "Raises this integer to the specified non-negative exponent.");
        r.RegisterMethod("Integer", "IsEven", [], TypeSymbol.Boolean, false, "Returns True if this integer is even.");
        r.RegisterMethod("Integer", "IsOdd", [], TypeSymbol.Boolean, false, "Returns True if this integer is odd.");
        // The owner name is passed as an argument, so this helper attaches its methods to
        // whichever type is named, here Integer.
        RegisterDurationUnitMethods(r, "Integer");
        // From this entry on, the fourth argument is true, whereas every method above passed
        // false. These entries take the text to parse as an argument instead of operating on an
        // existing Integer.
        r.RegisterMethod("Integer", "Parse",
            [Param("value", TypeSymbol.String)],
            TypeSymbol.Integer, true, "Parses a string into an Integer.");
        r.RegisterMethod("Integer", "Parse",
            [Param("value", TypeSymbol.String), Param("locale", TypeSymbol.Locale)],
            TypeSymbol.Integer, true, "Parses a locale-aware string into an Integer.");
        // value is declared with ByRefParam and placed last. The Boolean result reports success
        // while the number comes back through value; per the description, a failed parse returns
        // False and sets value to 0.
        r.RegisterMethod("Integer", "TryParse",
            [Param("text", TypeSymbol.String), ByRefParam("value", TypeSymbol.Integer)],
            TypeSymbol.Boolean, true, "Attempts to parse a string into an Integer, returning False and setting value to 0 on failure.");
        r.RegisterMethod("Integer", "TryParse",
            [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale), ByRefParam("value", TypeSymbol.Integer)],
            TypeSymbol.Boolean, true, "Attempts to parse a locale-aware string into an Integer, returning False and setting value to 0 on failure.");
        r.RegisterMethod("Integer", "FromHex",
            [Param("value", TypeSymbol.String)],
            TypeSymbol.Integer, true, "Parses an Telsaren hexadecimal integer literal string.");
        r.RegisterMethod("Integer", "FromBinary",
            [Param("value", TypeSymbol.String)],
            TypeSymbol.Integer, true, "Parses an Telsaren binary integer literal string.");
        // Each property in this block passes true for both boolean flags.
        r.RegisterProperty("Integer", "Zero", TypeSymbol.Integer, true, true, "The Integer value 0.");
        r.RegisterProperty("Integer", "MaxValue", TypeSymbol.Integer, true, true, "The maximum Integer value.");
        r.RegisterProperty("Integer", "MinValue", TypeSymbol.Integer, true, true, "The minimum Integer value.");
        // Max and Min stay registered next to MaxValue and MinValue, but each carries a
        // DeprecationInfo whose message names the replacement property.
        r.RegisterProperty("Integer", "Max", TypeSymbol.Integer, true, true, "Compatibility alias for Integer.MaxValue.",
            new DeprecationInfo("Use Integer.MaxValue instead."));
        r.RegisterProperty("Integer", "Min", TypeSymbol.Integer, true, true, "Compatibility alias for Integer.MinValue.",
            new DeprecationInfo("Use Integer.MinValue instead."));
    }
}
