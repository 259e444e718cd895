/*
 * Declares the built-in String type to the compiler through a BuiltInTypeRegistry: two read-only
 * properties, a settable Empty property, class-level constructors from code points, and instance
 * methods for searching, slicing, trimming, comparing and iterating. Each call supplies a member
 * name, a parameter list, a return TypeSymbol and a description string, so this file holds
 * signatures and no string behaviour. Many names are registered more than once as overloads. For
 * those, the shorter form is described as case-insensitive, and a trailing Boolean caseSensitive
 * parameter selects case-sensitive matching. RegisterStringMembers is private, so only code inside
 * the partial StdLibMetadata class can call it.
 */
#nullable enable
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Stdlib type definitions — method names, parameter names, parameter types, return types,
/// and descriptions — registered with the BuiltInTypeRegistry.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Takes the shared registry and adds every String member to it. Parameter lists are written
    /// either with the Params helper or with a C# collection expression; both forms appear side by
    /// side, and an empty [] marks a member with no arguments.
    /// </summary>
    private static void RegisterStringMembers(BuiltInTypeRegistry r)
    {
        // Both properties are registered get-only. Length is described in characters, while
        // ByteCount is described in UTF-8 bytes, so the two differ for non-ASCII text: a string
        // holding only é has one character but two UTF-8 bytes.
        r.RegisterProperty("String", "Length", TypeSymbol.Integer, hasGetter: true, hasSetter: false,
            description: "The number of characters in the string.");
        r.RegisterProperty("String", "ByteCount", TypeSymbol.Integer, hasGetter: true, hasSetter: false,
            description: "The number of bytes when the string is encoded as UTF-8. Use this for HTTP Content-Length headers.");
        // isClassMethod: true marks FromCodePoints as called on String itself, not on an instance.
        // The three overloads that follow share this name and differ only in how many Integer
        // parameters come after the array.
        r.RegisterMethod("String", "FromCodePoints", Params(Param("codePoints", TypeSymbol.ArrayOf(TypeSymbol.Integer))),
            TypeSymbol.String, isClassMethod: true,
            description: "Builds a string from all Unicode code points in an array.");
        r.RegisterMethod("String", "FromCodePoints", Params(
                Param("codePoints", TypeSymbol.ArrayOf(TypeSymbol.Integer)),
                Param("startIndex", TypeSymbol.Integer)),
            TypeSymbol.String, isClassMethod: true,
            description: "Builds a string from Unicode code points starting at startIndex.");
        // By the description, codePoints of length 5 with startIndex 1 and count 3 uses the code
        // points at indices 1, 2 and 3.
        r.RegisterMethod("String", "FromCodePoints", Params(
                Param("codePoints", TypeSymbol.ArrayOf(TypeSymbol.Integer)),
                Param("startIndex", TypeSymbol.Integer),
                Param("count", TypeSymbol.Integer)),
            TypeSymbol.String, isClassMethod: true,
            description: "Builds a string from a range of Unicode code points.");
        // Returns a String, not a separate character type. No character type is used anywhere in
        // this registration; PadLeft and PadRight also take their pad character as a String.
        r.RegisterMethod("String", "CharacterAt",
            [Param("index", TypeSymbol.Integer)],
            TypeSymbol.String,
            description: "Returns the character at the specified index as a string.");
        r.RegisterMethod("String", "ToCodePoints", [], TypeSymbol.ArrayOf(TypeSymbol.Integer),
            description: "Returns the string's Unicode code points.");
        // Contains, StartsWith, EndsWith, IndexOf, LastIndexOf, Replace and CompareTo all follow
        // the same pairing. The form without caseSensitive is described as case-insensitive, and
        // the overload with a trailing Boolean lets the caller choose.
        r.RegisterMethod("String", "Contains",
            [Param("value", TypeSymbol.String)],
            TypeSymbol.Boolean,
            description: "Returns True if the string contains the specified value (case-insensitive).");
        r.RegisterMethod("String", "Contains",
            Params(Param("value", TypeSymbol.String), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.Boolean,
            description: "Returns True if the string contains the specified value. Pass True for case-sensitive.");
        r.RegisterMethod("String", "StartsWith",
            [Param("value", TypeSymbol.String)],
            TypeSymbol.Boolean,
            description: "Returns True if the string starts with the specified value (case-insensitive).");
        r.RegisterMethod("String", "StartsWith",
            Params(Param("value", TypeSymbol.String), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.Boolean,
            description: "Returns True if the string starts with the specified value. Pass True for case-sensitive.");
        r.RegisterMethod("String", "EndsWith",
            [Param("value", TypeSymbol.String)],
            TypeSymbol.Boolean,
            description: "Returns True if the string ends with the specified value (case-insensitive).");
        r.RegisterMethod("String", "EndsWith",
            Params(Param("value", TypeSymbol.String), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.Boolean,
            description: "Returns True if the string ends with the specified value. Pass True for case-sensitive.");
        r.RegisterMethod("String", "IndexOf",
            [Param("value", TypeSymbol.String)],
            TypeSymbol.Integer,
            description: "Returns the index of the first occurrence (case-insensitive), or -1.");
        r.RegisterMethod("String", "IndexOf",
            Params(Param("value", TypeSymbol.String), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.Integer,
            description: "Returns the index of the first occurrence. Pass True for case-sensitive.");
        // This overload and the (value, caseSensitive) one above both take two arguments and
        // differ only in the type of the second. Choosing between them therefore depends on
        // argument types, not on argument count alone.
        r.RegisterMethod("String", "IndexOf",
            Params(Param("value", TypeSymbol.String), Param("startIndex", TypeSymbol.Integer)),
            TypeSymbol.Integer,
            description: "Returns the index of the first occurrence starting from startIndex (case-insensitive), or -1.");
        r.RegisterMethod("String", "IndexOf",
            Params(Param("value", TypeSymbol.String), Param("startIndex", TypeSymbol.Integer), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.Integer,
            description: "Returns the index of the first occurrence starting from startIndex. Pass True for case-sensitive.");
        // Unlike IndexOf, LastIndexOf has no startIndex overloads here, only the plain and
        // caseSensitive forms.
        r.RegisterMethod("String", "LastIndexOf",
            [Param("value", TypeSymbol.String)],
            TypeSymbol.Integer,
            description: "Returns the index of the last occurrence (case-insensitive), or -1.");
        r.RegisterMethod("String", "LastIndexOf",
            Params(Param("value", TypeSymbol.String), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.Integer,
            description: "Returns the index of the last occurrence. Pass True for case-sensitive.");
        r.RegisterMethod("String", "Substring",
            [Param("startIndex", TypeSymbol.Integer)],
            TypeSymbol.String,
            description: "Returns the substring from startIndex to the end.");
        r.RegisterMethod("String", "Substring",
            Params(Param("startIndex", TypeSymbol.Integer), Param("length", TypeSymbol.Integer)),
            TypeSymbol.String,
            description: "Returns the substring from startIndex with the specified length.");
        r.RegisterMethod("String", "Uppercase", [], TypeSymbol.String,
            description: "Returns the string converted to uppercase.");
        r.RegisterMethod("String", "Lowercase", [], TypeSymbol.String,
            description: "Returns the string converted to lowercase.");
        // Intern and IsInterned are described in terms of a process-wide pool, so their results
        // depend on what else has been interned, not only on this string's contents.
        r.RegisterMethod("String", "Intern", [], TypeSymbol.String,
            description: "Returns the exact string value from the process-wide intern pool.");
        r.RegisterMethod("String", "IsInterned", [], TypeSymbol.Boolean,
            description: "Returns True if this string is the exact value from the process-wide intern pool.");
        r.RegisterMethod("String", "Capitalise", [], TypeSymbol.String,
            description: "Returns the string with the first character capitalised.");
        r.RegisterMethod("String", "Trim", [], TypeSymbol.String,
            description: "Returns the string with leading and trailing whitespace removed.");
        // The characters argument is described as a set, so each character in the passed string
        // counts as one removable character. The same reading applies to the TrimStart and TrimEnd
        // overloads below.
        r.RegisterMethod("String", "Trim",
            [Param("characters", TypeSymbol.String)],
            TypeSymbol.String,
            description: "Returns the string with leading and trailing characters from the supplied set removed.");
        r.RegisterMethod("String", "TrimStart", [], TypeSymbol.String,
            description: "Returns the string with leading whitespace removed.");
        r.RegisterMethod("String", "TrimStart",
            [Param("characters", TypeSymbol.String)],
            TypeSymbol.String,
            description: "Returns the string with leading characters from the supplied set removed.");
        r.RegisterMethod("String", "TrimEnd", [], TypeSymbol.String,
            description: "Returns the string with trailing whitespace removed.");
        r.RegisterMethod("String", "TrimEnd",
            [Param("characters", TypeSymbol.String)],
            TypeSymbol.String,
            description: "Returns the string with trailing characters from the supplied set removed.");
        r.RegisterMethod("String", "Replace",
            Params(Param("oldValue", TypeSymbol.String), Param("newValue", TypeSymbol.String)),
            TypeSymbol.String,
            description: "Replaces all occurrences of oldValue with newValue (case-insensitive).");
        r.RegisterMethod("String", "Replace",
            Params(Param("oldValue", TypeSymbol.String), Param("newValue", TypeSymbol.String), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.String,
            description: "Replaces all occurrences of oldValue with newValue. Pass True for case-sensitive matching or False for case-insensitive matching.");
        // Split has a single overload, with no case-sensitivity or count options, and returns an
        // Array of String.
        r.RegisterMethod("String", "Split",
            [Param("separator", TypeSymbol.String)],
            TypeSymbol.ArrayOf(TypeSymbol.String),
            description: "Splits the string by the separator and returns an Array of Strings.");
        r.RegisterMethod("String", "IsEmpty", [], TypeSymbol.Boolean,
            description: "Returns True if the string has zero length.");
        // By their descriptions, these two differ only on the empty string: IsWhitespace gives
        // False for it, while IsEmptyOrWhitespace gives True.
        r.RegisterMethod("String", "IsWhitespace", [], TypeSymbol.Boolean,
            description: "Returns True if the string is non-empty and contains only whitespace.");
        r.RegisterMethod("String", "IsEmptyOrWhitespace", [], TypeSymbol.Boolean,
            description: "Returns True if the string is empty or contains only whitespace.");
        r.RegisterMethod("String", "Reverse", [], TypeSymbol.String,
            description: "Returns the string with characters in reverse order.");
        r.RegisterMethod("String", "PadLeft",
            Params(Param("totalWidth", TypeSymbol.Integer), Param("padCharacter", TypeSymbol.String)),
            TypeSymbol.String,
            description: "Pads the string on the left to the specified total width.");
        r.RegisterMethod("String", "PadRight",
            Params(Param("totalWidth", TypeSymbol.Integer), Param("padCharacter", TypeSymbol.String)),
            TypeSymbol.String,
            description: "Pads the string on the right to the specified total width.");
        r.RegisterMethod("String", "Left",
            Params(Param("count", TypeSymbol.Integer)),
            TypeSymbol.String,
            description: "Returns the first count characters.");
        r.RegisterMethod("String", "Right",
            Params(Param("count", TypeSymbol.Integer)),
            TypeSymbol.String,
            description: "Returns the last count characters.");
        // Middle is registered with the same parameter names, types and return type as the
        // two-argument Substring, matching its description as an alias.
        r.RegisterMethod("String", "Middle",
            Params(Param("startIndex", TypeSymbol.Integer), Param("length", TypeSymbol.Integer)),
            TypeSymbol.String,
            description: "Returns a substring from startIndex with the specified length. Alias for Substring.");
        r.RegisterMethod("String", "IsNumeric", [], TypeSymbol.Boolean,
            description: "Returns True if the string represents a valid number.");
        r.RegisterMethod("String", "Repeat",
            Params(Param("count", TypeSymbol.Integer)),
            TypeSymbol.String,
            description: "Returns the string repeated count times.");
        // CountFields and NthField use the same separator model. By their descriptions, "a,b,c"
        // with separator "," has 3 fields, and NthField with index 0 returns "a", because the
        // index is 0-based.
        r.RegisterMethod("String", "CountFields",
            Params(Param("separator", TypeSymbol.String)),
            TypeSymbol.Integer,
            description: "Returns the number of fields when split by the separator.");
        r.RegisterMethod("String", "NthField",
            Params(Param("separator", TypeSymbol.String), Param("index", TypeSymbol.Integer)),
            TypeSymbol.String,
            description: "Returns the 0-based field when split by the separator.");
        // Returns the general Iterator type, not an element-typed one, so this signature does not
        // state the element type.
        r.RegisterMethod("String", "GetIterator", [], TypeSymbol.Iterator,
            description: "Returns an iterator over the string characters.");

        // CompareTo(other) — case-insensitive comparison (default)
        r.RegisterMethod("String", "CompareTo",
            [Param("other", TypeSymbol.Object)],
            TypeSymbol.Integer,
            description: "Compares this string with another (case-insensitive). Returns negative, zero, or positive.");

        // CompareTo(other, caseSensitive) — explicit case sensitivity
        r.RegisterMethod("String", "CompareTo",
            Params(Param("other", TypeSymbol.Object), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.Integer,
            description: "Compares this string with another. Pass True for case-sensitive. Returns negative, zero, or positive.");

        // Equals(other, caseSensitive) — explicit case sensitivity
        r.RegisterMethod("String", "Equals",
            Params(Param("other", TypeSymbol.Object), Param("caseSensitive", TypeSymbol.Boolean)),
            TypeSymbol.Boolean,
            description: "Returns True if this string equals another. Pass True for case-sensitive.");

        // Empty is registered as a String-typed property whose description is the empty string.
        r.RegisterProperty("String", "Empty", TypeSymbol.String, hasGetter: true, hasSetter: true,
            description: "The empty string.");

    }
}
