/*
 * Implements the script language's Array type as native methods added to a registry in four
 * groups, which Register adds in turn. Instance methods receive the array in args[0] and their
 * arguments from args[1] on; the shared Grid gets no instance, so its arguments start at args[0].
 * Paths that store a value into an array retain it, paths that drop one release it, and a returned
 * element is retained so the caller owns a reference. Counts and indices pass through Count and
 * Index, which reject values outside 0..int.MaxValue with a runtime error.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Array: construction and storage (Append, Insert, Remove …), the read-only properties,
/// iteration, and the members that call back into the script (Where, Map, Reduce, Any, All,
/// SortWith). An element held by an array holds a reference; a removed one is given back.
/// </summary>
internal static class ArrayMethods
{
    /// <summary>
    /// The VM overload wraps the VM in a registry; the internal groups accept any registry
    /// directly.
    /// </summary>
    public static void Register(VM.VM vm)
    {
        var registry = new VmNativeRegistry(vm);
        RegisterStorage(registry);
        RegisterProperties(registry);
        RegisterIteration(registry);
        RegisterCallbacks(registry);
    }

    internal static void RegisterStorage(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("Array", "Constructor", 0, static (execution, _) => execution.CreateArray([]));
        // With one argument the array holds that many Nothing values; with two it is filled with
        // the given value.
        registry.RegisterNativeMethod("Array", "Constructor", 1, static (execution, args) => Filled(execution, Count(args[1]), Value.NothingValue));
        registry.RegisterNativeMethod("Array", "Constructor", 2, static (execution, args) => Filled(execution, Count(args[1]), args[2]));
        // Each row is its own array, so changing one row leaves the others as they are.
        registry.RegisterNativeSharedMethod("Array", "Grid", 3, static (execution, args) =>
        {
            // Count rejects a negative row or column count before anything is built.
            var rows = new Value[Count(args[0])];
            var columns = Count(args[1]);
            for (var i = 0; i < rows.Length; i++)
                rows[i] = Filled(execution, columns, args[2]);
            var grid = execution.CreateArray(rows);
            // Filled's own reference to each row is dropped once the grid holds the row, as Map
            // does with its results.
            foreach (var row in rows)
                execution.ReleaseValue(row);
            return grid;
        });
        registry.RegisterNativeMethod("Array", "Append", 1, static (execution, args) =>
        {
            // The value is retained before it is stored, because the array now holds its own
            // reference.
            execution.RetainValue(args[1]);
            args[0].AsArray.Add(args[1]);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Array", "AppendAll", 1, static (execution, args) => AppendAll(execution, args[0].AsArray, args[1].AsArray, 0, args[1].AsArray.Count));
        // Copies from the start index to the end of the source. For example, a 5-element source
        // with start 2 appends elements 2, 3 and 4.
        registry.RegisterNativeMethod("Array", "AppendAll", 2, static (execution, args) =>
            AppendAll(execution, args[0].AsArray, args[1].AsArray, Index(args[2]), args[1].AsArray.Count - Index(args[2])));
        registry.RegisterNativeMethod("Array", "AppendAll", 3, static (execution, args) =>
            AppendAll(execution, args[0].AsArray, args[1].AsArray, Index(args[2]), Count(args[3])));
        registry.RegisterNativeMethod("Array", "Insert", 2, static (execution, args) =>
        {
            // Index rejects only negative positions and ones above int.MaxValue.
            args[0].AsArray.Insert(Index(args[1]), args[2]);
            execution.RetainValue(args[2]);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Array", "RemoveAt", 1, static (execution, args) =>
        {
            var array = args[0].AsArray;
            // The element is read before removal so its reference can be released once it has left
            // the array.
            var removed = array[Index(args[1])];
            array.RemoveAt(Index(args[1]));
            execution.ReleaseValue(removed);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Array", "Remove", 1, static (execution, args) =>
        {
            var array = args[0].AsArray;
            // Only the first equal element is removed. When nothing matches, the array is
            // unchanged and the result is false.
            var index = array.IndexOf(args[1]);
            if (index < 0)
                return Value.Bool(false);
            var removed = array[index];
            array.RemoveAt(index);
            execution.ReleaseValue(removed);
            return Value.Bool(true);
        });
        // RemoveAll and Clear are the same operation.
        registry.RegisterNativeMethod("Array", "RemoveAll", 0, static (execution, args) => Clear(execution, args[0].AsArray));
        registry.RegisterNativeMethod("Array", "Clear", 0, static (execution, args) => Clear(execution, args[0].AsArray));
        registry.RegisterNativeMethod("Array", "Resize", 1, static (execution, args) => Resize(execution, args[0].AsArray, Count(args[1]), Value.NothingValue));
        registry.RegisterNativeMethod("Array", "Resize", 2, static (execution, args) => Resize(execution, args[0].AsArray, Count(args[1]), args[2]));
        registry.RegisterNativeMethod("Array", "Reserve", 1, static (_, args) =>
        {
            // Reserve and TrimExcess change only capacity, so no references move.
            args[0].AsArray.Reserve(Count(args[1]));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Array", "TrimExcess", 0, static (_, args) =>
        {
            args[0].AsArray.TrimExcess();
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Array", "Contains", 1, static (_, args) => Value.Bool(args[0].AsArray.Contains(args[1])));
        registry.RegisterNativeMethod("Array", "Contains", 2, static (_, args) => Value.Bool(args[0].AsArray.Contains(args[1], args[2].AsBool)));
        registry.RegisterNativeMethod("Array", "IsEmpty", 0, static (_, args) => Value.Bool(args[0].AsArray.Count == 0));
        // IndexOf's overloads of equal arity are told apart by the type of their last argument.
        registry.RegisterNativeMethod("Array", "IndexOf", 1, static (_, args) => Value.Int(args[0].AsArray.IndexOf(args[1])));
        // A Boolean second argument selects the flag form over the whole array. A number is a
        // start index searched to the end, so start 2 in 10 elements searches 8.
        registry.RegisterNativeMethod("Array", "IndexOf", 2, static (_, args) =>
        {
            var array = args[0].AsArray;
            return Value.Int(args[2].IsBool
                ? array.IndexOf(args[1], args[2].AsBool)
                : array.IndexOf(args[1], Index(args[2]), array.Count - Index(args[2])));
        });
        registry.RegisterNativeMethod("Array", "IndexOf", 3, static (_, args) =>
        {
            var array = args[0].AsArray;
            var start = Index(args[2]);
            // A Boolean last argument searches from the start index to the end with the flag; a
            // number gives how many elements to search.
            return Value.Int(args[3].IsBool
                ? array.IndexOf(args[1], start, array.Count - start, args[3].AsBool)
                : array.IndexOf(args[1], start, Count(args[3])));
        });
        registry.RegisterNativeMethod("Array", "IndexOf", 4, static (_, args) =>
            Value.Int(args[0].AsArray.IndexOf(args[1], Index(args[2]), Count(args[3]), args[4].AsBool)));
        registry.RegisterNativeMethod("Array", "Sort", 0, static (execution, args) =>
        {
            // NaturalCompare throws a RuntimeError for values it cannot order, which ends the
            // sort.
            args[0].AsArray.Sort((left, right) => NaturalCompare(execution, left, right));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Array", "Reverse", 0, static (_, args) =>
        {
            args[0].AsArray.Reverse();
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Array", "Shuffle", 0, static (_, args) =>
        {
            args[0].AsArray.Shuffle(Random.Shared);
            return Value.NothingValue;
        });
        // Pop hands the array's reference to the caller.
        registry.RegisterNativeMethod("Array", "Pop", 0, static (_, args) => NotEmpty(args[0].AsArray, "Pop").Pop());
        // First and Last retain the element because it stays in the array while the caller gets a
        // second reference.
        registry.RegisterNativeMethod("Array", "First", 0, static (execution, args) => Retained(execution, NotEmpty(args[0].AsArray, "First").First()));
        registry.RegisterNativeMethod("Array", "Last", 0, static (execution, args) => Retained(execution, NotEmpty(args[0].AsArray, "Last").Last()));
        registry.RegisterNativeMethod("Array", "Join", 1, static (execution, args) =>
            Value.Str(string.Join(args[1].AsString, args[0].AsArray.Select(execution.StringifyValue))));
    }

    internal static void RegisterProperties(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("Array", "Count", static (_, args) => Value.Int(args[0].AsArray.Count));
        registry.RegisterNativeProperty("Array", "Capacity", static (_, args) => Value.Int(args[0].AsArray.Capacity));
        // Throws on an empty array instead of returning -1.
        registry.RegisterNativeProperty("Array", "LastIndex", static (_, args) => Value.Int(NotEmpty(args[0].AsArray, "LastIndex").Count - 1));
    }

    /// <summary>The iterator walks a snapshot, so the array may change while it is being iterated.</summary>
    internal static void RegisterIteration(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("Array", "GetIterator", 0, static (execution, args) =>
            execution.CreateIterator(((IEnumerable<Value>)args[0].AsArray.ToArray()).GetEnumerator(), args[0]));
    }

    internal static void RegisterCallbacks(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("Array", "Where", 1, static (execution, args) =>
        {
            var predicate = args[1];
            // Filtering a snapshot means a predicate that changes the array cannot disturb the
            // walk. Kept items are the original values, and no extra reference is taken here.
            return execution.CreateArray(args[0].AsArray.ToArray().Where(item => Test(execution, predicate, item)).ToArray());
        });
        registry.RegisterNativeMethod("Array", "Map", 1, static (execution, args) =>
        {
            var transform = args[1];
            var mapped = args[0].AsArray.ToArray().Select(item => Call(execution, transform, item)).ToArray();
            var result = execution.CreateArray(mapped);
            // The new array holds its own reference to each result.
            foreach (var value in mapped)
                execution.ReleaseValue(value);
            return result;
        });
        registry.RegisterNativeMethod("Array", "Reduce", 2, static (execution, args) =>
        {
            // The seed is retained so every step can release the accumulator it replaces. An empty
            // array returns the seed with that reference.
            var accumulator = Retained(execution, args[1]);
            foreach (var item in args[0].AsArray.ToArray())
            {
                // The callback's result is owned by this code, and the previous accumulator is
                // released only after the callback has used it.
                var next = Call(execution, args[2], accumulator, item);
                execution.ReleaseValue(accumulator);
                accumulator = next;
            }
            return accumulator;
        });
        registry.RegisterNativeMethod("Array", "Any", 1, static (execution, args) =>
        {
            var predicate = args[1];
            // Any stops at the first truthy result and All at the first falsy one, so the
            // predicate may not run on every item.
            return Value.Bool(args[0].AsArray.ToArray().Any(item => Test(execution, predicate, item)));
        });
        registry.RegisterNativeMethod("Array", "All", 1, static (execution, args) =>
        {
            var predicate = args[1];
            return Value.Bool(args[0].AsArray.ToArray().All(item => Test(execution, predicate, item)));
        });
        // The comparer returns a negative number, zero or a positive number, as CompareTo does.
        registry.RegisterNativeMethod("Array", "SortWith", 1, static (execution, args) =>
        {
            var comparer = args[1];
            args[0].AsArray.Sort((left, right) =>
            {
                var order = Call(execution, comparer, left, right);
                // Only the sign is kept, so 3.7 becomes 1 and -0.2 becomes -1. A result that is
                // not a number ends the sort with a type error.
                return order.IsNumber ? Math.Sign(order.AsNumber) : throw new RuntimeError("SortWith's comparer must return a number.", SourceLocation.None, ErrorCategory.TypeMismatch);
            });
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// InvokeOwned's result comes back with a reference that the caller releases or passes on.
    /// </summary>
    private static Value Call(ITelsarenExecution execution, Value callable, params Value[] arguments) => execution.InvokeOwned(callable, arguments);

    private static bool Test(ITelsarenExecution execution, Value predicate, Value item)
    {
        // Test hands back only the truthiness, so it releases the result itself.
        var result = Call(execution, predicate, item);
        execution.ReleaseValue(result);
        return result.IsTruthy;
    }

    /// <summary>Numbers by value, strings ignoring case (then by ordinal), and other values by their CompareTo.</summary>
    private static int NaturalCompare(ITelsarenExecution execution, Value left, Value right)
    {
        // The checks run in order, so two numbers compare as numbers before any Decimal check.
        if (left.IsNumber && right.IsNumber) return left.AsNumber.CompareTo(right.AsNumber);
        // A Decimal paired with a number converts both to decimal; a Decimal paired with anything
        // else fails inside ToDecimal.
        if (left.IsDecimal || right.IsDecimal) return ToDecimal(left).CompareTo(ToDecimal(right));
        if (left.IsString && right.IsString)
        {
            // Case is ignored first and ordinal order breaks ties. For example, apple and Apple
            // tie when case is ignored, then Apple sorts first because 'A' is 0x41 and 'a' is
            // 0x61.
            var order = StringComparer.OrdinalIgnoreCase.Compare(left.AsString, right.AsString);
            return order != 0 ? order : string.CompareOrdinal(left.AsString, right.AsString);
        }
        if (left.IsBool && right.IsBool) return left.AsBool.CompareTo(right.AsBool);
        if (left.IsDateTime && right.IsDateTime) return left.AsDateTime.CompareTo(right.AsDateTime);
        if (left.IsDuration && right.IsDuration) return left.AsDuration.CompareTo(right.AsDuration);
        if (left.IsCurrency && right.IsCurrency) return left.AsCurrency.CompareTo(right.AsCurrency);
        if (left.IsObject)
        {
            // An object is asked to compare itself through its CompareTo member. A result that is
            // not a number falls through to the error, as does any pair of different types, such
            // as a string and a Boolean.
            var order = execution.InvokeMemberOwned(left, "CompareTo", [right]);
            if (order.IsNumber) return Math.Sign(order.AsNumber);
        }
        throw new RuntimeError($"Cannot sort {left.TypeName} and {right.TypeName} values.", SourceLocation.None, ErrorCategory.TypeMismatch);
    }

    private static decimal ToDecimal(Value value) => value.IsDecimal ? value.AsDecimal
        : value.IsNumber ? (decimal)value.AsNumber
        : throw new RuntimeError($"Cannot compare {value.TypeName} with Decimal.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static Value Filled(ITelsarenExecution execution, int count, Value value)
        => execution.CreateArray(Enumerable.Repeat(value, count).ToArray());

    private static Value AppendAll(ITelsarenExecution execution, TelsarenArray target, TelsarenArray source, int start, int count)
    {
        // The range is checked before anything is appended, so a bad range leaves the target
        // unchanged. For example, start 3 and count 4 on a 5-element source reports Range 3..7.
        if (start < 0 || count < 0 || start + count > source.Count)
            throw new RuntimeError($"Range {start}..{start + count} is outside the source array of {source.Count} elements.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
        // The items come from a snapshot, so appending an array to itself copies only its original
        // elements.
        foreach (var item in source.ToArray().Skip(start).Take(count))
        {
            execution.RetainValue(item);
            target.Add(item);
        }
        return Value.NothingValue;
    }

    private static Value Clear(ITelsarenExecution execution, TelsarenArray array)
    {
        // The elements are copied out first and released only after the array is empty.
        var removed = array.ToArray();
        array.Clear();
        foreach (var item in removed)
            execution.ReleaseValue(item);
        return Value.NothingValue;
    }

    /// <summary>Shrinking gives back the dropped elements; growing pads with the value, each pad holding a reference.</summary>
    private static Value Resize(ITelsarenExecution execution, TelsarenArray array, int count, Value pad)
    {
        // Both dropped and added are measured before the resize. For example, shrinking 5 elements
        // to 3 releases the last 2, and growing 5 to 8 retains the pad 3 times.
        var dropped = array.ToArray().Skip(count).ToArray();
        var added = Math.Max(0, count - array.Count);
        array.Resize(count, pad);
        foreach (var item in dropped)
            execution.ReleaseValue(item);
        for (var i = 0; i < added; i++)
            execution.RetainValue(pad);
        return Value.NothingValue;
    }

    private static TelsarenArray NotEmpty(TelsarenArray array, string member) => array.Count > 0
        ? array
        : throw new RuntimeError($"Array.{member} needs at least one element.", SourceLocation.None, ErrorCategory.IndexOutOfRange);

    private static Value Retained(ITelsarenExecution execution, Value value)
    {
        execution.RetainValue(value);
        return value;
    }

    /// <summary>
    /// AsInt values from 0 to int.MaxValue pass; -1 or 3000000000 raises an error. Index reports
    /// IndexOutOfRange, while Count below reports InvalidArgument.
    /// </summary>
    private static int Index(Value value) => value.AsInt is >= 0 and <= int.MaxValue
        ? (int)value.AsInt
        : throw new RuntimeError($"Index {value.AsInt} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);

    private static int Count(Value value) => value.AsInt is >= 0 and <= int.MaxValue
        ? (int)value.AsInt
        : throw new RuntimeError($"Count {value.AsInt} is out of range.", SourceLocation.None, ErrorCategory.InvalidArgument);
}
