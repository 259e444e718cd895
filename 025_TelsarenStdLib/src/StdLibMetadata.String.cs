/*
 * Describes the built-in String type to the compiler by adding its properties and methods to a
 * registry, each with a parameter list, a return type, a static or instance flag and a
 * description. The code adds signatures only and runs no string operations. Each overload is its
 * own registration call that reuses a member name with a different parameter list. The registry
 * passed in is the only shared state, and every call adds to it in the order written.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Receives the registry from elsewhere in the partial class and adds every String member to it
    /// in one pass, returning nothing. The member list that results is exactly the sequence of
    /// calls below.
    /// </summary>
    private static void RegisterStringMembers(BuiltInTypeRegistry r)
    {
        // Length and ByteCount are both Integer but count different things: by their descriptions,
        // "héllo" has a Length of 5 characters and a ByteCount of 6, because "é" takes two bytes
        // in UTF-8.
        r.RegisterProperty("String", "Length", TypeSymbol.Integer, true, false,
            "The number of characters in the string.");
        r.RegisterProperty("String", "ByteCount", TypeSymbol.Integer, true, false,
            "The number of bytes when the string is encoded as UTF-8. Use this for HTTP Content-Length headers.");
        // FromCodePoints is registered three times, differing only in arity: the whole array, from
        // startIndex to the end, or count elements from startIndex. With a five-element array,
        // startIndex 2 and count 2 cover elements 2 and 3. All three are static, so they are
        // called on the type rather than on a string value.
        r.RegisterMethod("String", "FromCodePoints", new()
        {
            Param("codePoints", TypeSymbol.ArrayOf(TypeSymbol.Integer))
        }, TypeSymbol.String, isStatic: true,
            "Builds a string from all Unicode code points in an array.");
        r.RegisterMethod("String", "FromCodePoints", new()
        {
            Param("codePoints", TypeSymbol.ArrayOf(TypeSymbol.Integer)),
            Param("startIndex", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: true,
            "Builds a string from Unicode code points starting at startIndex.");
        r.RegisterMethod("String", "FromCodePoints", new()
        {
            Param("codePoints", TypeSymbol.ArrayOf(TypeSymbol.Integer)),
            Param("startIndex", TypeSymbol.Integer),
            Param("count", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: true,
            "Builds a string from a range of Unicode code points.");
        // CharacterAt returns a String, not a separate character type. ToCodePoints turns a string
        // into the Integer array that FromCodePoints accepts.
        r.RegisterMethod("String", "CharacterAt", new()
        {
            Param("index", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: false,
            "Returns the character at the specified index as a string.");
        r.RegisterMethod("String", "ToCodePoints", new(), TypeSymbol.ArrayOf(TypeSymbol.Integer), isStatic: false,
            "Returns the string's Unicode code points.");
        // Contains, StartsWith and EndsWith share a pattern. The one-argument form is described as
        // case-insensitive, and a second Boolean caseSensitive form lets callers opt in to exact
        // matching. These descriptions are the only place the default is stated.
        r.RegisterMethod("String", "Contains", new()
        {
            Param("value", TypeSymbol.String)
        }, TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string contains the specified value (case-insensitive).");
        r.RegisterMethod("String", "Contains", new()
        {
            Param("value", TypeSymbol.String),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string contains the specified value. Pass True for case-sensitive.");
        r.RegisterMethod("String", "StartsWith", new()
        {
            Param("value", TypeSymbol.String)
        }, TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string starts with the specified value (case-insensitive).");
        r.RegisterMethod("String", "StartsWith", new()
        {
            Param("value", TypeSymbol.String),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string starts with the specified value. Pass True for case-sensitive.");
        r.RegisterMethod("String", "EndsWith", new()
        {
            Param("value", TypeSymbol.String)
        }, TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string ends with the specified value (case-insensitive).");
        r.RegisterMethod("String", "EndsWith", new()
        {
            Param("value", TypeSymbol.String),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string ends with the specified value. Pass True for case-sensitive.");
        // IndexOf has four overloads. The two-parameter forms differ only in the type of their
        // second parameter, Boolean caseSensitive or Integer startIndex, so the argument type
        // decides which one a two-argument call matches.
        r.RegisterMethod("String", "IndexOf", new()
        {
            Param("value", TypeSymbol.String)
        }, TypeSymbol.Integer, isStatic: false,
            "Returns the index of the first occurrence (case-insensitive), or -1.");
        r.RegisterMethod("String", "IndexOf", new()
        {
            Param("value", TypeSymbol.String),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.Integer, isStatic: false,
            "Returns the index of the first occurrence. Pass True for case-sensitive.");
        r.RegisterMethod("String", "IndexOf", new()
        {
            Param("value", TypeSymbol.String),
            Param("startIndex", TypeSymbol.Integer)
        }, TypeSymbol.Integer, isStatic: false,
            "Returns the index of the first occurrence starting from startIndex (case-insensitive), or -1.");
        r.RegisterMethod("String", "IndexOf", new()
        {
            Param("value", TypeSymbol.String),
            Param("startIndex", TypeSymbol.Integer),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.Integer, isStatic: false,
            "Returns the index of the first occurrence starting from startIndex. Pass True for case-sensitive.");
        // LastIndexOf has only the value and value-plus-caseSensitive forms; unlike IndexOf, it
        // has no startIndex variant.
        r.RegisterMethod("String", "LastIndexOf", new()
        {
            Param("value", TypeSymbol.String)
        }, TypeSymbol.Integer, isStatic: false,
            "Returns the index of the last occurrence (case-insensitive), or -1.");
        r.RegisterMethod("String", "LastIndexOf", new()
        {
            Param("value", TypeSymbol.String),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.Integer, isStatic: false,
            "Returns the index of the last occurrence. Pass True for case-sensitive.");
        // Substring takes one parameter to run to the end or two to give a length. Middle,
        // registered further down, has the same two-parameter signature and is described as an
        // alias.
        r.RegisterMethod("String", "Substring", new()
        {
            Param("startIndex", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: false,
            "Returns the substring from startIndex to the end.");
        r.RegisterMethod("String", "Substring", new()
        {
            Param("startIndex", TypeSymbol.Integer),
            Param("length", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: false,
            "Returns the substring from startIndex with the specified length.");
        r.RegisterMethod("String", "Uppercase", new(), TypeSymbol.String, isStatic: false,
            "Returns the string converted to uppercase.");
        r.RegisterMethod("String", "Lowercase", new(), TypeSymbol.String, isStatic: false,
            "Returns the string converted to lowercase.");
        // Intern and IsInterned take no parameters and act on the instance. The descriptions tie
        // both to one process-wide pool.
        r.RegisterMethod("String", "Intern", new(), TypeSymbol.String, isStatic: false,
            "Returns the exact string value from the process-wide intern pool.");
        r.RegisterMethod("String", "IsInterned", new(), TypeSymbol.Boolean, isStatic: false,
            "Returns True if this string is the exact value from the process-wide intern pool.");
        r.RegisterMethod("String", "Capitalise", new(), TypeSymbol.String, isStatic: false,
            "Returns the string with the first character capitalised.");
        // The parameterised Trim, TrimStart and TrimEnd treat their characters argument as a set,
        // not a sequence. By that description, "xyhiyx" trimmed with "xy" gives "hi", because any
        // mix of those characters is removed from the ends.
        r.RegisterMethod("String", "Trim", new(), TypeSymbol.String, isStatic: false,
            "Returns the string with leading and trailing whitespace removed.");
        r.RegisterMethod("String", "Trim", new()
        {
            Param("characters", TypeSymbol.String)
        }, TypeSymbol.String, isStatic: false,
            "Returns the string with leading and trailing characters from the supplied set removed.");
        r.RegisterMethod("String", "TrimStart", new(), TypeSymbol.String, isStatic: false,
            "Returns the string with leading whitespace removed.");
        r.RegisterMethod("String", "TrimStart", new()
        {
            Param("characters", TypeSymbol.String)
        }, TypeSymbol.String, isStatic: false,
            "Returns the string with leading characters from the supplied set removed.");
        r.RegisterMethod("String", "TrimEnd", new(), TypeSymbol.String, isStatic: false,
            "Returns the string with trailing whitespace removed.");
        r.RegisterMethod("String", "TrimEnd", new()
        {
            Param("characters", TypeSymbol.String)
        }, TypeSymbol.String, isStatic: false,
            "Returns the string with trailing characters from the supplied set removed.");
        // Replace without caseSensitive is described as case-insensitive, the same default as the
        // search methods above.
        r.RegisterMethod("String", "Replace", new()
        {
            Param("oldValue", TypeSymbol.String),
            Param("newValue", TypeSymbol.String)
        }, TypeSymbol.String, isStatic: false,
            "Replaces all occurrences of oldValue with newValue (case-insensitive).");
        r.RegisterMethod("String", "Replace", new()
        {
            Param("oldValue", TypeSymbol.String),
            Param("newValue", TypeSymbol.String),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.String, isStatic: false,
            "Replaces all occurrences of oldValue with newValue. Pass True for case-sensitive matching or False for case-insensitive matching.");
        // Split returns an Array of String. CountFields and NthField describe the same splitting:
        // "a,b,c" with "," has three fields, and field 1 is "b" because the index is 0-based.
        r.RegisterMethod("String", "Split", new()
        {
            Param("separator", TypeSymbol.String)
        }, TypeSymbol.ArrayOf(TypeSymbol.String), isStatic: false,
            "Splits the string by the separator and returns an Array of Strings.");
        // The three emptiness checks split the cases like this: "" gives IsEmpty True,
        // IsWhitespace False and IsEmptyOrWhitespace True; "  " gives False, True and True; "a"
        // gives False for all three.
        r.RegisterMethod("String", "IsEmpty", new(), TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string has zero length.");
        r.RegisterMethod("String", "IsWhitespace", new(), TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string is non-empty and contains only whitespace.");
        r.RegisterMethod("String", "IsEmptyOrWhitespace", new(), TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string is empty or contains only whitespace.");
        r.RegisterMethod("String", "Reverse", new(), TypeSymbol.String, isStatic: false,
            "Returns the string with characters in reverse order.");
        // PadLeft and PadRight take the pad character as a String, because no separate character
        // type is used in these signatures.
        r.RegisterMethod("String", "PadLeft", new()
        {
            Param("totalWidth", TypeSymbol.Integer),
            Param("padCharacter", TypeSymbol.String)
        }, TypeSymbol.String, isStatic: false,
            "Pads the string on the left to the specified total width.");
        r.RegisterMethod("String", "PadRight", new()
        {
            Param("totalWidth", TypeSymbol.Integer),
            Param("padCharacter", TypeSymbol.String)
        }, TypeSymbol.String, isStatic: false,
            "Pads the string on the right to the specified total width.");
        // Left and Right each take one count, measured from the start or from the end, per their
        // descriptions.
        r.RegisterMethod("String", "Left", new()
        {
            Param("count", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: false,
            "Returns the first count characters.");
        r.RegisterMethod("String", "Right", new()
        {
            Param("count", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: false,
            "Returns the last count characters.");
        r.RegisterMethod("String", "Middle", new()
        {
            Param("startIndex", TypeSymbol.Integer),
            Param("length", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: false,
            "Returns a substring from startIndex with the specified length. Alias for Substring.");
        // IsNumeric takes no parameters and returns Boolean. Its description says a valid number
        // but does not give the accepted format.
        r.RegisterMethod("String", "IsNumeric", new(), TypeSymbol.Boolean, isStatic: false,
            "Returns True if the string represents a valid number.");
        // Repeat returns the string repeated count times, so "ab" with count 3 gives "ababab".
        r.RegisterMethod("String", "Repeat", new()
        {
            Param("count", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: false,
            "Returns the string repeated count times.");
        r.RegisterMethod("String", "CountFields", new()
        {
            Param("separator", TypeSymbol.String)
        }, TypeSymbol.Integer, isStatic: false,
            "Returns the number of fields when split by the separator.");
        r.RegisterMethod("String", "NthField", new()
        {
            Param("separator", TypeSymbol.String),
            Param("index", TypeSymbol.Integer)
        }, TypeSymbol.String, isStatic: false,
            "Returns the 0-based field when split by the separator.");
        // GetIterator returns the Iterator type, which gives String an iterator over its
        // characters as described.
        r.RegisterMethod("String", "GetIterator", new(), TypeSymbol.Iterator, isStatic: false,
            "Returns an iterator over the string characters.");
        // CompareTo declares its parameter as Object rather than String, so the signature accepts
        // any argument type. The result is only meaningful by its sign, and the one-argument form
        // is described as case-insensitive.
        r.RegisterMethod("String", "CompareTo", new()
        {
            Param("other", TypeSymbol.Object)
        }, TypeSymbol.Integer, isStatic: false,
            "Compares this string with another (case-insensitive). Returns negative, zero, or positive.");
        r.RegisterMethod("String", "CompareTo", new()
        {
            Param("other", TypeSymbol.Object),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.Integer, isStatic: false,
            "Compares this string with another. Pass True for case-sensitive. Returns negative, zero, or positive.");
        // Equals is registered here only with the caseSensitive parameter; this file adds no
        // one-argument Equals overload.
        r.RegisterMethod("String", "Equals", new()
        {
            Param("other", TypeSymbol.Object),
            Param("caseSensitive", TypeSymbol.Boolean)
        }, TypeSymbol.Boolean, isStatic: false,
            "Returns True if this string equals another. Pass True for case-sensitive.");
        // Empty is the one property here passed with named arguments, and it is static and
        // read-only. It is read from the type rather than from a string value.
        r.RegisterProperty("String", "Empty", TypeSymbol.String, isStatic: true, isReadOnly: true,
            description: "The empty string.");
    }
}
