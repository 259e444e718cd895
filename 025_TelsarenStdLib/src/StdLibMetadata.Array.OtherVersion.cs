/*
 * Declares the public surface of the script-level Array type to the compiler's built-in type
 * registry: constructors, properties, and the mutation, search, ordering, element-access,
 * functional and iteration methods. Each call records a type name, a member name, a parameter
 * list, a return type, a flag and a description string, so the code only describes members and
 * carries no runtime behaviour. Overloads are written as repeated registrations of one name with
 * different parameter lists. The method is a private member of a partial class, so it takes effect
 * only when invoked from another part of StdLibMetadata.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using static Telsaren.Compiler.BuiltInTypeRegistry;

namespace Telsaren.StdLib;

/// <summary>
/// Registers stdlib types, methods, and properties with the built-in type registry.
/// </summary>
public static partial class StdLibMetadata
{
    // ================================================================
    // Array methods
    // ================================================================

    private static void RegisterArrayMembers(BuiltInTypeRegistry r)
    {
        // Constructors
        r.RegisterMethod("Array", "Constructor", [],
            TypeSymbol.Array, false, "Creates an empty array.");

        // The count parameter is typed Integer, and the description says each slot starts at the
        // element type's default value rather than one supplied by the caller.
        r.RegisterMethod("Array", "Constructor", [Param("count", TypeSymbol.Integer)],
            TypeSymbol.Array, false,
            "Creates an array with the specified count, filled with the element type's default value.");

        // The fill value is declared with GenericParam against "T" rather than as Object, so its
        // type is tied to the array's element type; Resize(count, defaultValue) below uses a plain
        // Object parameter instead.
        r.RegisterMethod("Array", "Constructor",
            [Param("count", TypeSymbol.Integer), GenericParam("defaultValue", "T")],
            TypeSymbol.Array, false,
            "Creates an array with the specified count, filled with the supplied value.");

        // Grid is the only registration here that passes true for the flag, a generic return-type
        // string and a TypeParam list. Per its description, Grid(2, 3, 0) yields two rows of three
        // zeros, and each row is a separate inner array.
        r.RegisterMethod("Array", "Grid",
            [Param("rows", TypeSymbol.Integer), Param("columns", TypeSymbol.Integer), GenericParam("defaultValue", "T")],
            TypeSymbol.Array, true,
            "Creates a rectangular Array(Of Array(Of T)) with independent rows.",
            "Array(Of Array(Of T))", [TypeParam("T")]);

        // Properties
        r.RegisterProperty("Array", "Count", TypeSymbol.Integer, true, false,
            "The number of elements in the array.");
        // Registered with the same two flags (true, false) as Count; its description ties it to
        // when the backing store grows.
        r.RegisterProperty("Array", "Capacity", TypeSymbol.Integer, true, false,
            "The number of elements the array can hold before growing its backing store.");
        // Indexes are zero-based (Insert accepts 0 to Count), so an array with Count 4 has
        // LastIndex 3; on an empty array the description says it throws rather than returning -1.
        r.RegisterProperty("Array", "LastIndex", TypeSymbol.Integer, true, false,
            "The index of the last element. Throws if the array is empty.");

        // Mutation
        r.RegisterMethod("Array", "Append", [Param("item", TypeSymbol.Object)],
            TypeSymbol.Void, false, "Adds an item to the end of the array.");

        // Three AppendAll overloads each add one Integer parameter. The first appends every
        // element of items.
        r.RegisterMethod("Array", "AppendAll", [Param("items", TypeSymbol.Array)],
            TypeSymbol.Void, false, "Adds all items from another array to the end of this array.");

        // With items holding 5 elements and startIndex 2, this overload appends elements 2, 3 and
        // 4.
        r.RegisterMethod("Array", "AppendAll",
            [Param("items", TypeSymbol.Array), Param("startIndex", TypeSymbol.Integer)],
            TypeSymbol.Void, false, "Adds all items from another array, starting at startIndex, to the end of this array.");

        // Adds a count limit to the range, so startIndex 1 with count 2 appends elements 1 and 2.
        r.RegisterMethod("Array", "AppendAll",
            [Param("items", TypeSymbol.Array), Param("startIndex", TypeSymbol.Integer), Param("count", TypeSymbol.Integer)],
            TypeSymbol.Void, false, "Adds a range of items from another array to the end of this array.");

        // The valid range includes Count itself, so an index equal to Count places the item at the
        // end.
        r.RegisterMethod("Array", "Insert",
            [Param("index", TypeSymbol.Integer), Param("item", TypeSymbol.Object)],
            TypeSymbol.Void, false, "Inserts an item at the specified index (0 to Count).");

        // Returns Void, unlike Remove below, which reports through a Boolean whether anything was
        // removed.
        r.RegisterMethod("Array", "RemoveAt", [Param("index", TypeSymbol.Integer)],
            TypeSymbol.Void, false, "Removes the item at the specified index.");

        // Removes only the first match, so any later duplicates stay in the array.
        r.RegisterMethod("Array", "Remove", [Param("item", TypeSymbol.Object)],
            TypeSymbol.Boolean, false, "Removes the first occurrence of the item. Returns True if found.");

        // The only registration here with a deprecation argument; its message points callers to
        // Clear, which is registered with the same empty parameter list.
        r.RegisterMethod("Array", "RemoveAll", [], TypeSymbol.Void, false,
            "Removes all elements from the array. Compatibility alias for Clear().",
            deprecation: new DeprecationInfo("Use Array.Clear() instead."));

        // Count drops to zero but capacity is kept, so releasing storage needs a separate
        // TrimExcess call.
        r.RegisterMethod("Array", "Clear", [], TypeSymbol.Void, false,
            "Removes all elements from the array. Retains the array's current capacity.");

        // Padding uses the element type's default, as in the count-only constructor.
        r.RegisterMethod("Array", "Resize", [Param("count", TypeSymbol.Integer)],
            TypeSymbol.Void, false,
            "Resizes the array to the specified count, padding with the element type's default value.");

        // The padding value here is Object-typed, not tied to "T" as in the three-argument
        // constructor.
        r.RegisterMethod("Array", "Resize",
            [Param("count", TypeSymbol.Integer), Param("defaultValue", TypeSymbol.Object)],
            TypeSymbol.Void, false,
            "Resizes the array to the specified count, padding with the default value.");

        // Per its description, it changes capacity only, not Count.
        r.RegisterMethod("Array", "Reserve", [Param("capacity", TypeSymbol.Integer)],
            TypeSymbol.Void, false,
            "Ensures the array can hold at least the specified number of elements without growing.");

        // The description commits only to reducing storage "where practical", so callers cannot
        // rely on Capacity equalling Count afterwards.
        r.RegisterMethod("Array", "TrimExcess", [],
            TypeSymbol.Void, false, "Reduces unused backing storage where practical.");

        // Search
        r.RegisterMethod("Array", "Contains", [Param("item", TypeSymbol.Object)],
            TypeSymbol.Boolean, false, "Returns True if the array contains the item.");

        // The Boolean selects case-sensitive matching for strings; the one-argument form leaves
        // the choice to the implementation.
        r.RegisterMethod("Array", "Contains",
            [Param("item", TypeSymbol.Object), Param("caseSensitive", TypeSymbol.Boolean)],
            TypeSymbol.Boolean, false, "Returns True if the array contains the item. Pass True for case-sensitive string matching.");

        // Registered as a method with no parameters, while Count is a property.
        r.RegisterMethod("Array", "IsEmpty", [], TypeSymbol.Boolean, false,
            "Returns True if the array has no elements.");

        // IndexOf has six overloads combining optional startIndex, count and caseSensitive after
        // item.
        r.RegisterMethod("Array", "IndexOf", [Param("item", TypeSymbol.Object)],
            TypeSymbol.Integer, false, "Returns the index of the first occurrence, or -1.");

        // Same arity as the (item, startIndex) overload; only the second parameter's type, Boolean
        // against Integer, tells them apart.
        r.RegisterMethod("Array", "IndexOf",
            [Param("item", TypeSymbol.Object), Param("caseSensitive", TypeSymbol.Boolean)],
            TypeSymbol.Integer, false, "Returns the index of the first occurrence. Pass True for case-sensitive string matching.");

        // Searching begins at startIndex and returns -1 when no later element matches.
        r.RegisterMethod("Array", "IndexOf",
            [Param("item", TypeSymbol.Object), Param("startIndex", TypeSymbol.Integer)],
            TypeSymbol.Integer, false, "Returns the index of the first occurrence starting from startIndex, or -1.");

        // Combines the start position with case-sensitive string matching.
        r.RegisterMethod("Array", "IndexOf",
            [Param("item", TypeSymbol.Object), Param("startIndex", TypeSymbol.Integer), Param("caseSensitive", TypeSymbol.Boolean)],
            TypeSymbol.Integer, false, "Returns the index of the first occurrence starting from startIndex. Pass True for case-sensitive string matching.");

        // Limits the search to count elements from startIndex; startIndex 2 with count 3 covers
        // indexes 2 to 4.
        r.RegisterMethod("Array", "IndexOf",
            [Param("item", TypeSymbol.Object), Param("startIndex", TypeSymbol.Integer), Param("count", TypeSymbol.Integer)],
            TypeSymbol.Integer, false, "Returns the index of the first occurrence within the specified range, or -1.");

        // The widest overload, with every optional parameter present.
        r.RegisterMethod("Array", "IndexOf",
            [Param("item", TypeSymbol.Object), Param("startIndex", TypeSymbol.Integer), Param("count", TypeSymbol.Integer), Param("caseSensitive", TypeSymbol.Boolean)],
            TypeSymbol.Integer, false, "Returns the index of the first occurrence within the specified range. Pass True for case-sensitive string matching.");

        // Sorting & ordering
        r.RegisterMethod("Array", "Sort", [], TypeSymbol.Void, false,
            "Sorts the array in natural order.");

        // Callbacks in this file, such as this comparer, are declared as Object rather than a
        // function type.
        r.RegisterMethod("Array", "SortWith", [Param("comparer", TypeSymbol.Object)],
            TypeSymbol.Void, false, "Sorts the array using a custom comparison function.");

        // Acts on the array in place and returns Void, as Sort does.
        r.RegisterMethod("Array", "Reverse", [], TypeSymbol.Void, false,
            "Reverses the order of elements.");

        // Also in place; no seed parameter is registered.
        r.RegisterMethod("Array", "Shuffle", [], TypeSymbol.Void, false,
            "Randomly shuffles the elements.");

        // Element access
        r.RegisterMethod("Array", "Pop", [], TypeSymbol.Object, false,
            "Removes and returns the last element.");
        // Return type is Object, not the element type.
        r.RegisterMethod("Array", "First", [], TypeSymbol.Object, false,
           "Returns the first element.");
        // Same Object return type as First.
        r.RegisterMethod("Array", "Last", [], TypeSymbol.Object, false,
           "Returns the last element.");

        // Functional
        r.RegisterMethod("Array", "Join", [Param("separator", TypeSymbol.String)],
            TypeSymbol.String, false, "Joins all elements into a string using the separator.");

        // Per its description, returns a new array and leaves the source unchanged.
        r.RegisterMethod("Array", "Where", [Param("predicate", TypeSymbol.Object)],
            TypeSymbol.Array, false, "Returns a new array containing elements that match the predicate.");

        // Also returns a new array of the same length, holding the transformed values.
        r.RegisterMethod("Array", "Map", [Param("transform", TypeSymbol.Object)],
            TypeSymbol.Array, false, "Returns a new array with each element transformed.");

        // initialValue comes before callback; with initial 0 and an adding accumulator over [1, 2,
        // 3] the result is 6.
        r.RegisterMethod("Array", "Reduce",
            [Param("initialValue", TypeSymbol.Object), Param("callback", TypeSymbol.Object)],
            TypeSymbol.Object, false, "Reduces the array to a single value using an accumulator function.");

        // Returns Boolean; the predicate is Object-typed like the other callbacks.
        r.RegisterMethod("Array", "Any", [Param("predicate", TypeSymbol.Object)],
            TypeSymbol.Boolean, false, "Returns True if any element matches the predicate.");

        // Checks every element against the predicate, the counterpart of Any.
        r.RegisterMethod("Array", "All", [Param("predicate", TypeSymbol.Object)],
            TypeSymbol.Boolean, false, "Returns True if all elements match the predicate.");

        // Iteration
        r.RegisterMethod("Array", "GetIterator", [], TypeSymbol.Iterator, false,
            "Returns an iterator over the array elements.");
    }
}
