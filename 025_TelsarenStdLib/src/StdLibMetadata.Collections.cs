/*
 * Declares the script-visible members of the built-in Dictionary, HashSet, Iterator and
 * KeyValuePair types to a BuiltInTypeRegistry. Each call gives the owning type name, member name,
 * parameter list, result type and a summary string. The calls record signatures and text only;
 * none of them stores or looks up data itself. Methods are registered as instance members
 * (isStatic: false), and properties are registered read-only.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Dictionary's constructor is registered twice under the same name "Constructor", once with no
    /// parameters and once with a single Boolean. A script call is told apart only by argument
    /// count, and both overloads return TypeSymbol.Dictionary.
    /// </summary>
    private static void RegisterDictionaryMembers(BuiltInTypeRegistry r)
    {
        // Constructor — String keys compare case-insensitively by default:
        // lookups for "Hello" and "hello" return the same entry. Pass
        // caseSensitive = True to keep them distinct. The mode is fixed at
        // construction and affects only string keys; non-strings behave
        // the same either way.
        r.RegisterMethod("Dictionary", "Constructor",
            new List<ParameterDescriptor>(),
            TypeSymbol.Dictionary, isStatic: false,
            "Creates an empty dictionary. String keys compare case-insensitively.");
        // The one-argument overload carries caseSensitive. The summary text is the only place here
        // that states the default of False and the rule that it affects string keys only.
        r.RegisterMethod("Dictionary", "Constructor",
            [Param("caseSensitive", TypeSymbol.Boolean, false, false)],
            TypeSymbol.Dictionary, isStatic: false,
            "Creates an empty dictionary. Pass True for case-sensitive string keys; False or omitted uses case-insensitive matching. The mode is fixed at construction and affects only strings.");

        // Count, Capacity, Keys and Values are all declared with isReadOnly: true, so they are
        // exposed for reading only. Keys and Values are typed as Array rather than as a collection
        // type.
        r.RegisterProperty("Dictionary", "Count", TypeSymbol.Integer, isReadOnly: true,
            summary: "The number of key-value pairs.");
        r.RegisterProperty("Dictionary", "Capacity", TypeSymbol.Integer, isReadOnly: true,
            summary: "The number of entries the dictionary can hold before growing its backing store.");
        r.RegisterProperty("Dictionary", "Keys", TypeSymbol.Array, isReadOnly: true,
            summary: "An independent snapshot array of all keys.");
        r.RegisterProperty("Dictionary", "Values", TypeSymbol.Array, isReadOnly: true,
            summary: "An independent snapshot array that keeps the stored objects alive without copying them.");

        // Three reads are registered: HasKey tests presence, Lookup returns defaultValue for a
        // missing key, and Value(key) throws per its summary. Every key and value parameter is
        // typed Object, so keys are not restricted to strings.
        r.RegisterMethod("Dictionary", "HasKey",
            [Param("key", TypeSymbol.Object, false, false)],
            TypeSymbol.Boolean, isStatic: false,
            "Returns True if the dictionary contains the key.");

        r.RegisterMethod("Dictionary", "Lookup",
            [Param("key", TypeSymbol.Object, false, false), Param("defaultValue", TypeSymbol.Object, false, false)],
            TypeSymbol.Object, isStatic: false,
            "Returns the value for the given key, or defaultValue if the key does not exist.");

        // Remove reports whether anything was removed through its Boolean result instead of
        // failing on a missing key.
        r.RegisterMethod("Dictionary", "Remove",
            [Param("key", TypeSymbol.Object, false, false)],
            TypeSymbol.Boolean, isStatic: false,
            "Removes the key-value pair. Returns True if found.");

        r.RegisterMethod("Dictionary", "Clear",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void, isStatic: false,
            "Removes all key-value pairs.");

        // Reserve takes an Integer target capacity and TrimExcess takes nothing. Both return Void
        // and relate to the Capacity property registered above.
        r.RegisterMethod("Dictionary", "Reserve",
            [Param("capacity", TypeSymbol.Integer, false, false)],
            TypeSymbol.Void, isStatic: false,
            "Ensures the dictionary can hold at least the specified number of entries without growing.");

        r.RegisterMethod("Dictionary", "TrimExcess",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void, isStatic: false,
            "Reduces unused backing storage where practical.");

        // Key takes an Integer position, not a key. It pairs with the enumeration order, so Key(0)
        // is the first key an iteration would yield.
        r.RegisterMethod("Dictionary", "Key",
            [Param("index", TypeSymbol.Integer, false, false)],
            TypeSymbol.Object, isStatic: false,
            "Returns the key at the zero-based dictionary enumeration index. Throws IndexOutOfRangeException if the index is invalid.");

        // GetIterator returns TypeSymbol.Iterator; per its summary, each Current is a
        // KeyValuePair, whose Key and Value properties are registered in RegisterIteratorMembers.
        r.RegisterMethod("Dictionary", "GetIterator",
            new List<ParameterDescriptor>(),
            TypeSymbol.Iterator, isStatic: false,
            "Returns an iterator over the dictionary entries as KeyValuePair objects.");

        // "Value" is registered twice: this one-argument form returns Object, and the two-argument
        // form below returns Void. The value parameter in that second form is the only Param in
        // this file whose fourth argument is true.
        r.RegisterMethod("Dictionary", "Value",
            [Param("key", TypeSymbol.Object, false, false)],
            TypeSymbol.Object, isStatic: false,
            "Returns the value for the given key. Throws KeyNotFoundException if missing.");

        // Indexer setter: dict.Value("key") = value
        r.RegisterMethod("Dictionary", "Value",
            [Param("key", TypeSymbol.Object, false, false), Param("value", TypeSymbol.Object, false, true)],
            TypeSymbol.Void, isStatic: false,
            "Sets the value for the given key. Usage: dict.Value(\"key\") = value");
    }

    /// <summary>
    /// HashSet gets four constructor overloads covering every combination of the optional capacity
    /// and caseSensitive arguments.
    /// </summary>
    private static void RegisterHashSetMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("HashSet", "Constructor",
            new List<ParameterDescriptor>(),
            TypeSymbol.HashSet, isStatic: false,
            "Creates an empty set. String items compare case-insensitively.");
        // This overload and the caseSensitive one below both take a single argument. They differ
        // only by Integer versus Boolean parameter type, so resolving a one-argument call depends
        // on the argument's type.
        r.RegisterMethod("HashSet", "Constructor",
            [Param("capacity", TypeSymbol.Integer, false, false)],
            TypeSymbol.HashSet, isStatic: false,
            "Creates an empty set and reserves backing storage.");
        r.RegisterMethod("HashSet", "Constructor",
            [Param("caseSensitive", TypeSymbol.Boolean, false, false)],
            TypeSymbol.HashSet, isStatic: false,
            "Creates an empty set. Pass True for case-sensitive string items; False or omitted uses case-insensitive matching. The mode is fixed at construction.");
        r.RegisterMethod("HashSet", "Constructor",
            [Param("capacity", TypeSymbol.Integer, false, false),
             Param("caseSensitive", TypeSymbol.Boolean, false, false)],
            TypeSymbol.HashSet, isStatic: false,
            "Creates an empty set, reserves backing storage, and optionally uses case-sensitive string items. The mode is fixed at construction and affects only strings.");

        // Count, Capacity and Values mirror the Dictionary properties. A set has no Keys property
        // because items are their own keys.
        r.RegisterProperty("HashSet", "Count", TypeSymbol.Integer, isReadOnly: true,
            summary: "The number of items in the set.");
        r.RegisterProperty("HashSet", "Capacity", TypeSymbol.Integer, isReadOnly: true,
            summary: "The number of items the set can hold before growing its backing store.");
        r.RegisterProperty("HashSet", "Values", TypeSymbol.Array, isReadOnly: true,
            summary: "An array of all items in the set.");

        // Add returns False for a duplicate, so callers can detect an existing item without a
        // separate Contains call.
        r.RegisterMethod("HashSet", "Add",
            [Param("item", TypeSymbol.Object, false, false)],
            TypeSymbol.Boolean, isStatic: false,
            "Adds an item. Returns True if the item was not already present.");

        r.RegisterMethod("HashSet", "Contains",
            [Param("item", TypeSymbol.Object, false, false)],
            TypeSymbol.Boolean, isStatic: false,
            "Returns True if the set contains the item.");

        r.RegisterMethod("HashSet", "Remove",
            [Param("item", TypeSymbol.Object, false, false)],
            TypeSymbol.Boolean, isStatic: false,
            "Removes an item. Returns True if found.");

        r.RegisterMethod("HashSet", "Clear",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void, isStatic: false,
            "Removes all items.");

        // Reserve and TrimExcess repeat the Dictionary signatures exactly.
        r.RegisterMethod("HashSet", "Reserve",
            [Param("capacity", TypeSymbol.Integer, false, false)],
            TypeSymbol.Void, isStatic: false,
            "Ensures the set can hold at least the specified number of items without growing.");

        r.RegisterMethod("HashSet", "TrimExcess",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void, isStatic: false,
            "Reduces unused backing storage where practical.");

        r.RegisterMethod("HashSet", "GetIterator",
            new List<ParameterDescriptor>(),
            TypeSymbol.Iterator, isStatic: false,
            "Returns an iterator over the set items.");
    }

    /// <summary>
    /// Registers members for the objects returned by GetIterator, including KeyValuePair, the
    /// element type of Dictionary iteration.
    /// </summary>
    private static void RegisterIteratorMembers(BuiltInTypeRegistry r)
    {
        // Per the summaries, Current is meaningful only after MoveNext has returned True. The
        // expected loop calls MoveNext and then reads Current until MoveNext returns False.
        r.RegisterMethod("Iterator", "MoveNext",
            new List<ParameterDescriptor>(),
            TypeSymbol.Boolean, isStatic: false,
            "Advances the iterator. Returns True if a value is available.");

        r.RegisterProperty("Iterator", "Current", TypeSymbol.Object, isReadOnly: true,
            summary: "The current value of the iterator.");

        // Key and Value on KeyValuePair are read-only Object properties. Assigning through a pair
        // has no declared member; setting goes through Dictionary's two-argument Value form.
        r.RegisterProperty("KeyValuePair", "Key", TypeSymbol.Object, isReadOnly: true,
            summary: "The key of the pair.");
        r.RegisterProperty("KeyValuePair", "Value", TypeSymbol.Object, isReadOnly: true,
            summary: "The value of the pair.");
    }
}
