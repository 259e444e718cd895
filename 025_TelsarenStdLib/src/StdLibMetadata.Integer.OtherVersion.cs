/*
 * Declares the Integer type's built-in surface to the compiler by recording method and property
 * signatures, with their documentation strings, in a BuiltInTypeRegistry. It records signatures
 * only, not implementations. The single entry point first delegates to the shared 32-bit integer
 * registration, then adds instance methods, a shared group of duration-unit methods, static
 * parsing helpers, and static constant properties. Every entry is keyed by the type name "Integer"
 * plus a member name.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Takes the registry to fill and returns nothing. Every call below adds to that same registry
    /// object.
    /// </summary>
    private static void RegisterIntegerMembers(BuiltInTypeRegistry r)
    {
        // Runs before any Integer-specific member is registered. Anything it adds therefore exists
        // before the entries that follow.
        RegisterInteger32Members(r);
        r.RegisterMethod("Integer", "Abs", [], TypeSymbol.Integer, doc: "Returns the absolute value.");
        r.RegisterMethod("Integer", "Clamp", [Param("min", TypeSymbol.Integer), Param("max", TypeSymbol.Integer)], TypeSymbol.Integer, doc: "Clamps the value to the specified range.");
        // ToString is registered twice under the same name. The two entries differ only by the
        // extra Locale parameter, so they are distinguished by parameter list as overloads.
        r.RegisterMethod("Integer", "ToString", [Param("format", TypeSymbol.String)], TypeSymbol.String, doc: "Returns a formatted string representation.");
        r.RegisterMethod("Integer", "ToString", [Param("format", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.String, doc: "Returns a locale-aware formatted string representation.");
        r.RegisterMethod("Integer", "ToHex", [], TypeSymbol.String, doc: "Returns the hexadecimal string representation.");
        r.RegisterMethod("Integer", "ToBinary", [], TypeSymbol.String, doc: "Returns the binary string representation.");
        r.RegisterMethod("Integer", "ToDouble", [], TypeSymbol.Double, doc: "Converts to a Double value.");
        r.RegisterMethod("Integer", "BitAnd", [Param("other", TypeSymbol.Integer)], TypeSymbol.Integer, doc: "Returns the bitwise AND of this integer and another integer.");
        r.RegisterMethod("Integer", "BitOr", [Param("other", TypeSymbol.Integer)], TypeSymbol.Integer, doc: "Returns the bitwise OR of this integer and another integer.");
        r.RegisterMethod("Integer", "BitXor", [Param("other", TypeSymbol.Integer)], TypeSymbol.Integer, doc: "Returns the bitwise exclusive OR of this integer and another integer.");
        r.RegisterMethod("Integer", "BitNot", [], TypeSymbol.Integer, doc: "Returns the bitwise complement of this integer.");
        r.RegisterMethod("Integer", "ShiftLeft", [Param("count", TypeSymbol.Integer)], TypeSymbol.Integer, doc: "Shifts this integer left by count bits.");
        r.RegisterMethod("Integer", "ShiftRight", [Param("count", TypeSymbol.Integer)], TypeSymbol.Integer, doc: "Shifts this integer right by count bits.");
        // The comparison operand is declared as Object, unlike the Integer-typed operands of the
        // bitwise methods above. The return type stays Integer.
        r.RegisterMethod("Integer", "CompareTo", [Param("other", TypeSymbol.Object)], TypeSymbol.Integer, doc: "Compares this integer with another. Returns negative, zero, or positive.");
        // Sqrt returns Double rather than Integer, so a non-square input such as 2 keeps its
        // fractional result.
        r.RegisterMethod("Integer", "Sqrt", [], TypeSymbol.Double, doc: "Returns the square root as a Double.");
        r.RegisterMethod("Integer", "Sign", [], TypeSymbol.Integer, doc: "Returns -1, 0, or 1 indicating the sign.");
        r.RegisterMethod("Integer", "Pow", [Param("exponent", TypeSymbol.Integer)], TypeSymbol.Integer, doc: "Raises this integer to the specified non-negative exponent.");
        r.RegisterMethod("Integer", "IsEven", [], TypeSymbol.Boolean, doc: "Returns True if this integer is even.");
        r.RegisterMethod("Integer", "IsOdd", [], TypeSymbol.Boolean, doc: "Returns True if this integer is odd.");
        // Passes the type name so the same helper can attach its method group to whichever type it
        // is given, here Integer.
        RegisterDurationUnitMethods(r, "Integer");
        // isStatic marks these as members called on the type itself rather than on an Integer
        // value.
        r.RegisterMethod("Integer", "Parse", [Param("value", TypeSymbol.String)], TypeSymbol.Integer, isStatic: true, doc: "Parses a string into an Integer.");
        r.RegisterMethod("Integer", "Parse", [Param("value", TypeSymbol.String), Param("locale", TypeSymbol.Locale)], TypeSymbol.Integer, isStatic: true, doc: "Parses a locale-aware string into an Integer.");
        // ByRefParam marks the last argument as passed by reference. The Boolean result reports
        // success, and the parsed number comes back through that argument.
        r.RegisterMethod("Integer", "TryParse", [Param("text", TypeSymbol.String), ByRefParam("value", TypeSymbol.Integer)], TypeSymbol.Boolean, isStatic: true, doc: "Attempts to parse a string into an Integer, returning False and setting value to 0 on failure.");
        r.RegisterMethod("Integer", "TryParse", [Param("text", TypeSymbol.String), Param("locale", TypeSymbol.Locale), ByRefParam("value", TypeSymbol.Integer)], TypeSymbol.Boolean, isStatic: true, doc: "Attempts to parse a locale-aware string into an Integer, returning False and setting value to 0 on failure.");
        r.RegisterMethod("Integer", "FromHex", [Param("value", TypeSymbol.String)], TypeSymbol.Integer, isStatic: true, doc: "Parses an Telsaren hexadecimal integer literal string.");
        r.RegisterMethod("Integer", "FromBinary", [Param("value", TypeSymbol.String)], TypeSymbol.Integer, isStatic: true, doc: "Parses an Telsaren binary integer literal string.");
        // These are static properties rather than methods, so they take no parameter list.
        r.RegisterProperty("Integer", "Zero", TypeSymbol.Integer, isStatic: true, doc: "The Integer value 0.");
        r.RegisterProperty("Integer", "MaxValue", TypeSymbol.Integer, isStatic: true, doc: "The maximum Integer value.");
        r.RegisterProperty("Integer", "MinValue", TypeSymbol.Integer, isStatic: true, doc: "The minimum Integer value.");
        // Max and Min remain registered so existing code that uses them still resolves. Their
        // DeprecationInfo carries a message naming MaxValue or MinValue as the replacement.
        r.RegisterProperty("Integer", "Max", TypeSymbol.Integer, isStatic: true, deprecation: new DeprecationInfo("Use Integer.MaxValue instead."), doc: "Compatibility alias for Integer.MaxValue.");
        r.RegisterProperty("Integer", "Min", TypeSymbol.Integer, isStatic: true, deprecation: new DeprecationInfo("Use Integer.MinValue instead."), doc: "Compatibility alias for Integer.MinValue.");
    }
}
