/*
 * Describes the compile-time shape of the Telsaren Array type as metadata, by recording its
 * constructors, properties and methods in a BuiltInTypeRegistry. Each RegisterMethod call passes a
 * type name, a member name, a parameter list, a result TypeSymbol, a boolean flag and a
 * description. Some calls add later positional arguments: a textual return type, type parameters
 * and deprecation info. No array behaviour is implemented here; the entries only declare names,
 * signatures and documentation text.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib
{
    /// <summary>Registers Telsaren standard library types I/O, Collections, etc.</summary>
    public static partial class StdLibMetadata
    {
        // ===================================================================
        // Array<T>
        // ===================================================================
        private static void RegisterArrayMembers(BuiltInTypeRegistry r)
        {
            // Constructors
            r.RegisterMethod("Array", "Constructor", [], TypeSymbol.Array, false, "Creates an empty array.");
            // The three Constructor entries share one member name and differ only in how many
            // parameters they take (zero, one or two), so arity alone separates them.
            r.RegisterMethod("Array", "Constructor", [Param("count", TypeSymbol.Integer)], TypeSymbol.Array, false, "Creates an array with the specified count, filled with the element type's default value.");
            // The defaultValue parameter is declared through GenericParam with "T", which ties its
            // declared type to the element type name rather than to a fixed TypeSymbol.
            r.RegisterMethod("Array", "Constructor", [Param("count", TypeSymbol.Integer), GenericParam("defaultValue", "T")], TypeSymbol.Array, false, "Creates an array with the specified count, filled with the supplied value.");
            // Grid is the only entry in this file that passes true as the fifth argument. It also
            // fills the two later slots with a textual return type and a T type parameter, which
            // states the nested shape that TypeSymbol.Array alone cannot express. For example,
            // Grid(2, 3, 0) is described as two separate rows of three zeros.
            r.RegisterMethod("Array", "Grid", [Param("rows", TypeSymbol.Integer), Param("columns", TypeSymbol.Integer), GenericParam("defaultValue", "T")], TypeSymbol.Array, true, "Creates a rectangular Array(Of Array(Of T)) with independent rows.", "Array(Of Array(Of T))", [TypeParam("T")]);

            // Properties
            r.RegisterProperty("Array", "Count", TypeSymbol.Integer, true, false, "The number of elements in the array.");
            // Count, Capacity and LastIndex are all registered as Integer with the same two flags,
            // so they differ only in name and description.
            r.RegisterProperty("Array", "Capacity", TypeSymbol.Integer, true, false, "The number of elements the array can hold before growing its backing store.");
            r.RegisterProperty("Array", "LastIndex", TypeSymbol.Integer, true, false, "The index of the last element. Throws if the array is empty.");

            // Append
            r.RegisterMethod("Array", "Append", [Param("item", TypeSymbol.Object)], TypeSymbol.Void, false, "Adds an item to the end of the array.");
            // The AppendAll overloads each add one Integer parameter, so argument count picks the
            // form. One argument takes everything, two begin at startIndex, and three copy count
            // items from startIndex.
            r.RegisterMethod("Array", "AppendAll", [Param("items", TypeSymbol.Array)], TypeSymbol.Void, false, "Adds all items from another array to the end of this array.");
            r.RegisterMethod("Array", "AppendAll", [Param("items", TypeSymbol.Array), Param("startIndex", TypeSymbol.Integer)], TypeSymbol.Void, false, "Adds all items from another array, starting at startIndex, to the end of this array.");
            r.RegisterMethod("Array", "AppendAll", [Param("items", TypeSymbol.Array), Param("startIndex", TypeSymbol.Integer), Param("count", TypeSymbol.Integer)], TypeSymbol.Void, false, "Adds a range of items from another array to the end of this array.");

            // Insert / Remove
            r.RegisterMethod("Array", "Insert", [Param("index", TypeSymbol.Integer), Param("item", TypeSymbol.Object)], TypeSymbol.Void, false, "Inserts an item at the specified index (0 to Count).");
            // RemoveAt and Remove both take one argument and are told apart only by its declared
            // type, Integer or Object. Only Remove reports a result, as a Boolean.
            r.RegisterMethod("Array", "RemoveAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.Void, false, "Removes the item at the specified index.");
            r.RegisterMethod("Array", "Remove", [Param("item", TypeSymbol.Object)], TypeSymbol.Boolean, false, "Removes the first occurrence of the item. Returns True if found.");
            // The null, null arguments fill the return-type-text and type-parameter positions, so
            // that the DeprecationInfo reaches its own positional slot. The member stays
            // registered while its message points callers to Clear, which is registered on the
            // next line.
            r.RegisterMethod("Array", "RemoveAll", [], TypeSymbol.Void, false, "Removes all elements from the array. Compatibility alias for Clear().", null, null, new DeprecationInfo("Use Array.Clear() instead."));
            r.RegisterMethod("Array", "Clear", [], TypeSymbol.Void, false, "Removes all elements from the array. Retains the array's current capacity.");

            // Resize
            r.RegisterMethod("Array", "Resize", [Param("count", TypeSymbol.Integer)], TypeSymbol.Void, false, "Resizes the array to the specified count, padding with the element type's default value.");
            // This Resize overload declares defaultValue as Object, whereas the two-argument
            // Constructor declares it through GenericParam with T.
            r.RegisterMethod("Array", "Resize", [Param("count", TypeSymbol.Integer), Param("defaultValue", TypeSymbol.Object)], TypeSymbol.Void, false, "Resizes the array to the specified count, padding with the default value.");
            // Reserve and TrimExcess declare only capacity changes and return Void.
            r.RegisterMethod("Array", "Reserve", [Param("capacity", TypeSymbol.Integer)], TypeSymbol.Void, false, "Ensures the array can hold at least the specified number of elements without growing.");
            r.RegisterMethod("Array", "TrimExcess", [], TypeSymbol.Void, false, "Reduces unused backing storage where practical.");

            // Search
            r.RegisterMethod("Array", "Contains", [Param("item", TypeSymbol.Object)], TypeSymbol.Boolean, false, "Returns True if the array contains the item.");
            // Contains can be called with one argument, or with a second Boolean argument for case
            // sensitivity.
            r.RegisterMethod("Array", "Contains", [Param("item", TypeSymbol.Object), Param("caseSensitive", TypeSymbol.Boolean)], TypeSymbol.Boolean, false, "Returns True if the array contains the item. Pass True for case-sensitive string matching.");
            r.RegisterMethod("Array", "IsEmpty", [], TypeSymbol.Boolean, false, "Returns True if the array has no elements.");
            // Argument count alone cannot separate every IndexOf overload. The two-argument forms
            // (item, caseSensitive) and (item, startIndex) have the same arity, as do the
            // three-argument forms (item, startIndex, caseSensitive) and (item, startIndex,
            // count). So IndexOf(x, 2) and IndexOf(x, True) differ only in whether the last
            // argument is Integer or Boolean.
            r.RegisterMethod("Array", "IndexOf", [Param("item", TypeSymbol.Object)], TypeSymbol.Integer, false, "Returns the index of the first occurrence, or -1.");
            r.RegisterMethod("Array", "IndexOf", [Param("item", TypeSymbol.Object), Param("caseSensitive", TypeSymbol.Boolean)], TypeSymbol.Integer, false, "Returns the index of the first occurrence. Pass True for case-sensitive string matching.");
            r.RegisterMethod("Array", "IndexOf", [Param("item", TypeSymbol.Object), Param("startIndex", TypeSymbol.Integer)], TypeSymbol.Integer, false, "Returns the index of the first occurrence starting from startIndex, or -1.");
            r.RegisterMethod("Array", "IndexOf", [Param("item", TypeSymbol.Object), Param("startIndex", TypeSymbol.Integer), Param("caseSensitive", TypeSymbol.Boolean)], TypeSymbol.Integer, false, "Returns the index of the first occurrence starting from startIndex. Pass True for case-sensitive string matching.");
            r.RegisterMethod("Array", "IndexOf", [Param("item", TypeSymbol.Object), Param("startIndex", TypeSymbol.Integer), Param("count", TypeSymbol.Integer)], TypeSymbol.Integer, false, "Returns the index of the first occurrence within the specified range, or -1.");
            r.RegisterMethod("Array", "IndexOf", [Param("item", TypeSymbol.Object), Param("startIndex", TypeSymbol.Integer), Param("count", TypeSymbol.Integer), Param("caseSensitive", TypeSymbol.Boolean)], TypeSymbol.Integer, false, "Returns the index of the first occurrence within the specified range. Pass True for case-sensitive string matching.");

            // Reorder
            r.RegisterMethod("Array", "Sort", [], TypeSymbol.Void, false, "Sorts the array in natural order.");
            // The comparer is typed Object, as are the predicate, transform and callback
            // parameters further down, so these entries declare no function signature for the
            // callables.
            r.RegisterMethod("Array", "SortWith", [Param("comparer", TypeSymbol.Object)], TypeSymbol.Void, false, "Sorts the array using a custom comparison function.");
            r.RegisterMethod("Array", "Reverse", [], TypeSymbol.Void, false, "Reverses the order of elements.");
            r.RegisterMethod("Array", "Shuffle", [], TypeSymbol.Void, false, "Randomly shuffles the elements.");

            // Access
            r.RegisterMethod("Array", "Pop", [], TypeSymbol.Object, false, "Removes and returns the last element.");
            r.RegisterMethod("Array", "First", [], TypeSymbol.Object, false, "Returns the first element.");
            r.RegisterMethod("Array", "Last", [], TypeSymbol.Object, false, "Returns the last element.");

            // Higher-order
            r.RegisterMethod("Array", "Join", [Param("separator", TypeSymbol.String)], TypeSymbol.String, false, "Joins all elements into a string using the separator.");
            // Where and Map both return a new TypeSymbol.Array, while Join returns a String.
            r.RegisterMethod("Array", "Where", [Param("predicate", TypeSymbol.Object)], TypeSymbol.Array, false, "Returns a new array containing elements that match the predicate.");
            r.RegisterMethod("Array", "Map", [Param("transform", TypeSymbol.Object)], TypeSymbol.Array, false, "Returns a new array with each element transformed.");
            // The parameter order is initialValue first and callback second, so callers supply the
            // seed before the accumulator function.
            r.RegisterMethod("Array", "Reduce", [Param("initialValue", TypeSymbol.Object), Param("callback", TypeSymbol.Object)], TypeSymbol.Object, false, "Reduces the array to a single value using an accumulator function.");
            r.RegisterMethod("Array", "Any", [Param("predicate", TypeSymbol.Object)], TypeSymbol.Boolean, false, "Returns True if any element matches the predicate.");
            r.RegisterMethod("Array", "All", [Param("predicate", TypeSymbol.Object)], TypeSymbol.Boolean, false, "Returns True if all elements match the predicate.");
            // GetIterator is the only entry here whose result is TypeSymbol.Iterator.
            r.RegisterMethod("Array", "GetIterator", [], TypeSymbol.Iterator, false, "Returns an iterator over the array elements.");
        }
    }
}
