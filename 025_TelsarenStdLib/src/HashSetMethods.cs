/*
 * Script-side HashSet, backed by a .NET HashSet of Values kept in a weak table per instance. The
 * constructors pick the capacity and the case sensitivity of the comparer. Create also registers a
 * finalizer that releases every stored item when the instance is destroyed. Each item is retained
 * once when Add first stores it and released exactly once, by Remove, Clear or that finalizer.
 * Remove releases the stored copy, not the argument.
 */
using Telsaren.Compiler;
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// HashSet: an instance of the runtime HashSet class whose items live in a native set, compared
/// as dictionary keys are (strings case-insensitively unless asked otherwise). The set holds a
/// reference to each item and gives them back when it is destroyed.
/// </summary>
internal static class HashSetMethods
{
    /// <summary>
    /// Weak keys tie each item set's lifetime to its script instance.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, HashSet<Value>> Sets = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    /// <summary>The items of a HashSet value; false for any other value.</summary>
    internal static bool TryGetValues(Value value, out IReadOnlyCollection<Value> values)
    {
        values = Array.Empty<Value>();
        if (!value.IsObject || !Sets.TryGetValue(value.AsObject, out var set))
            return false;
        // The live set is returned as read-only, so the caller sees later changes.
        values = set;
        return true;
    }

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("HashSet", "Constructor", 0, static (execution, args) => Create(execution, args[0], 0, false));
        // One argument is either a Boolean, the case-sensitivity flag, or a number, the capacity.
        registry.RegisterNativeMethod("HashSet", "Constructor", 1, static (execution, args) => args[1].IsBool
            ? Create(execution, args[0], 0, args[1].AsBool)
            : Create(execution, args[0], Capacity(args[1]), false));
        registry.RegisterNativeMethod("HashSet", "Constructor", 2, static (execution, args) => Create(execution, args[0], Capacity(args[1]), args[2].AsBool));
        registry.RegisterNativeProperty("HashSet", "Count", static (_, args) => Value.Int(Items(args[0]).Count));
        // EnsureCapacity(0) reports the current capacity without growing the set.
        registry.RegisterNativeProperty("HashSet", "Capacity", static (_, args) => Value.Int(Items(args[0]).EnsureCapacity(0)));
        registry.RegisterNativeProperty("HashSet", "Values", static (execution, args) => execution.CreateArray(Items(args[0]).ToArray()));
        registry.RegisterNativeMethod("HashSet", "Add", 1, static (execution, args) =>
        {
            var added = Items(args[0]).Add(args[1]);
            // Duplicates are not retained again, which keeps the one-retain-per-stored-item
            // balance.
            if (added) execution.RetainValue(args[1]);
            return Value.Bool(added);
        });
        registry.RegisterNativeMethod("HashSet", "Contains", 1, static (_, args) => Value.Bool(Items(args[0]).Contains(args[1])));
        registry.RegisterNativeMethod("HashSet", "Remove", 1, static (execution, args) =>
        {
            var set = Items(args[0]);
            // The stored item can differ from the argument, such as a string with different case
            // under a case-insensitive comparer. The stored one is what was retained, so that one
            // is released.
            if (!set.TryGetValue(args[1], out var stored))
                return Value.Bool(false);
            set.Remove(stored);
            execution.ReleaseValue(stored);
            return Value.Bool(true);
        });
        registry.RegisterNativeMethod("HashSet", "Clear", 0, static (execution, args) =>
        {
            ReleaseAll(execution, Items(args[0]));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("HashSet", "Reserve", 1, static (_, args) =>
        {
            Items(args[0]).EnsureCapacity(Capacity(args[1]));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("HashSet", "TrimExcess", 0, static (_, args) =>
        {
            Items(args[0]).TrimExcess();
            return Value.NothingValue;
        });
        // The iterator walks a snapshot, so the set may change while it is being iterated.
        registry.RegisterNativeMethod("HashSet", "GetIterator", 0, static (execution, args) =>
            execution.CreateIterator(((IEnumerable<Value>)Items(args[0]).ToArray()).GetEnumerator(), args[0]));
    }

    /// <summary>Gives the instance being constructed (or, without one, a new instance) its empty item set.</summary>
    private static Value Create(ITelsarenExecution execution, Value receiver, int capacity, bool caseSensitive)
    {
        // Called as a constructor, the receiver is the instance being built; otherwise a new
        // instance is created.
        var value = receiver.IsObject ? receiver : execution.CreateNativeInstance("HashSet");
        var instance = value.AsObject;
        Sets.AddOrUpdate(instance, new HashSet<Value>(capacity, HashableValueComparer.ForHashSet(caseSensitive)));
        execution.RegisterNativeFinalizer(instance, static (owner, target) =>
        {
            if (Sets.TryGetValue(target, out var items))
                ReleaseAll(owner, items);
        });
        return value;
    }

    private static HashSet<Value> Items(Value receiver) =>
        receiver.IsObject && Sets.TryGetValue(receiver.AsObject, out var set)
            ? set
            : throw new RuntimeError("Expected a HashSet.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static int Capacity(Value value) =>
        value.AsInt is >= 0 and <= int.MaxValue
            ? (int)value.AsInt
            : throw new RuntimeError($"Capacity {value.AsInt} is out of range.", SourceLocation.None, ErrorCategory.InvalidArgument);

    private static void ReleaseAll(ITelsarenExecution execution, HashSet<Value> items)
    {
        // Copying and clearing first means the items are released from a stable snapshot, and the
        // set is already empty while that happens.
        var stored = items.ToArray();
        items.Clear();
        foreach (var item in stored)
            execution.ReleaseValue(item);
    }
}
