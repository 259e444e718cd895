/*
 * Registers the Dictionary natives and keeps the VM's reference counts in step with what each
 * dictionary holds. Every stored entry holds one retained reference for its key and one for its
 * value. Any value handed from a dictionary to the script is retained again for the caller, and
 * Remove and Clear release what Store took. Store is the only write path. Clear, Keys, Values and
 * GetIterator work from arrays copied out of the dictionary, so later changes do not disturb them.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Dictionary: construction, storage (Value, Lookup, HasKey, Remove …), the read-only properties
/// and iteration over the VM's dictionaries. A stored key and value each hold a reference; a
/// replaced or removed one is given back.
/// </summary>
internal static class DictionaryMethods
{
    /// <summary>
    /// The four groups register different member names and are also exposed one by one as internal
    /// methods.
    /// </summary>
    public static void Register(VM.VM vm)
    {
        var registry = new VmNativeRegistry(vm);
        RegisterConstruction(registry);
        RegisterStorage(registry);
        RegisterProperties(registry);
        RegisterIteration(registry);
    }

    internal static void RegisterConstruction(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("Dictionary", "Constructor", 0, static (execution, _) => execution.CreateDictionary(0, false));
        // args[0] is the instance slot, so the constructor's single script argument is args[1]. It
        // is read as a Boolean and passed to CreateDictionary.
        registry.RegisterNativeMethod("Dictionary", "Constructor", 1, static (execution, args) => execution.CreateDictionary(0, args[1].AsBool));
    }

    internal static void RegisterStorage(IExecutionNativeRegistry registry)
    {
        // Only a Boolean comes back, so nothing is retained.
        registry.RegisterNativeMethod("Dictionary", "HasKey", 1, static (_, args) => Value.Bool(args[0].AsDictionary.ContainsKey(args[1])));
        registry.RegisterNativeMethod("Dictionary", "Value", 1, static (execution, args) =>
        {
            // A missing key is an error here, unlike in Lookup. StringifyValue puts the key's
            // script text into the message.
            if (!args[0].AsDictionary.TryGetValue(args[1], out var value))
                throw new RuntimeError($"Key not found in dictionary: {execution.StringifyValue(args[1])}", SourceLocation.None, ErrorCategory.KeyNotFound);
            // The stored value keeps its own reference, so the copy returned to the caller is
            // retained separately.
            execution.RetainValue(value);
            return value;
        });
        // dict.Value(key) = value
        registry.RegisterNativeMethod("Dictionary", "Value", 2, static (execution, args) =>
        {
            Store(execution, args[0].AsDictionary, args[1], args[2]);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Dictionary", "Lookup", 2, static (execution, args) =>
        {
            // When the key is absent, the fallback args[2] is returned. It is retained as well,
            // because the caller gets a new reference either way.
            var value = args[0].AsDictionary.TryGetValue(args[1], out var stored) ? stored : args[2];
            execution.RetainValue(value);
            return value;
        });
        registry.RegisterNativeMethod("Dictionary", "Remove", 1, static (execution, args) =>
        {
            // An object key is the stored key itself, so the reference given back is the stored one.
            if (!args[0].AsDictionary.Remove(args[1], out var removed))
                return Value.Bool(false);
            // Both references that Store took are released. The key's reference is released
            // through args[1], which the comment above identifies with the stored key.
            execution.ReleaseValue(removed);
            execution.ReleaseValue(args[1]);
            return Value.Bool(true);
        });
        registry.RegisterNativeMethod("Dictionary", "Clear", 0, static (execution, args) =>
        {
            var dictionary = args[0].AsDictionary;
            // Entries are copied out before Clear and released only afterwards, so no release runs
            // while the dictionary still holds the entry.
            var entries = dictionary.ToArray();
            dictionary.Clear();
            foreach (var (key, value) in entries)
            {
                execution.ReleaseValue(key);
                execution.ReleaseValue(value);
            }
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Dictionary", "Reserve", 1, static (_, args) =>
        {
            // checked turns a count above int.MaxValue into an OverflowException instead of a
            // wrapped negative capacity.
            args[0].AsDictionary.Reserve(checked((int)args[1].AsInt));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Dictionary", "TrimExcess", 0, static (_, args) =>
        {
            args[0].AsDictionary.TrimExcess();
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Dictionary", "Key", 1, static (execution, args) =>
        {
            // The 64-bit index is bounds-tested before the cast, so a value like 2^32 cannot wrap
            // to a valid position. TryGetKeyAt decides the rest against the current entries.
            if (args[1].AsInt is < 0 or > int.MaxValue || !args[0].AsDictionary.TryGetKeyAt((int)args[1].AsInt, out var key))
                throw new RuntimeError($"Index {args[1].AsInt} is out of range for a dictionary of {args[0].AsDictionary.Count} entries.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            // As with Value, the returned key gets its own reference.
            execution.RetainValue(key);
            return key;
        });
    }

    internal static void RegisterProperties(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("Dictionary", "Count", static (_, args) => Value.Int(args[0].AsDictionary.Count));
        registry.RegisterNativeProperty("Dictionary", "Capacity", static (_, args) => Value.Int(args[0].AsDictionary.Capacity));
        // Keys and Values are copies taken at the moment of the call, in enumeration order.
        registry.RegisterNativeProperty("Dictionary", "Keys", static (execution, args) => execution.CreateArray(args[0].AsDictionary.Keys.ToArray()));
        registry.RegisterNativeProperty("Dictionary", "Values", static (execution, args) => execution.CreateArray(args[0].AsDictionary.Values.ToArray()));
    }

    /// <summary>The iterator hands out each entry as a KeyValuePair, over a snapshot of the entries.</summary>
    internal static void RegisterIteration(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("Dictionary", "GetIterator", 0, static (execution, args) =>
        {
            // The snapshot is taken when GetIterator is called, so adding or removing entries
            // during a loop does not change what the loop visits.
            var pairs = args[0].AsDictionary.ToArray();
            return execution.CreateIterator(Pairs(execution, pairs).GetEnumerator(), args[0]);
        });
    }

    /// <summary>
    /// The entries come from the GetIterator snapshot, not from the live dictionary.
    /// </summary>
    private static IEnumerable<Value> Pairs(ITelsarenExecution execution, KeyValuePair<Value, Value>[] entries)
    {
        // Each pair is made as the iterator reaches it; the iterator holds it while it is current.
        foreach (var (key, value) in entries)
            yield return execution.CreateKeyValuePair(key, value);
    }

    private static void Store(ITelsarenExecution execution, TelsarenDictionary dictionary, Value key, Value value)
    {
        // The new value is retained before the old one is released. Assigning a key the value it
        // already holds therefore never drops that value to zero references in between.
        execution.RetainValue(value);
        if (dictionary.TryGetValue(key, out var previous))
        {
            // For an existing key only the value changes. The key's reference count stays as it
            // was and the incoming key is not retained.
            dictionary[key] = value;
            execution.ReleaseValue(previous);
            return;
        }
        // A new key is retained once, and that is the reference Remove and Clear later release.
        execution.RetainValue(key);
        dictionary[key] = value;
    }
}
