/*
 * Reads and writes array, dictionary and user-defined indexer slots, and builds arrays and
 * dictionaries for the compiled runtime. ReadIndexOwned and SetIndex copy array and dictionary
 * slots directly. For objects they first try a native indexer, found up the superclass chain and
 * cached per class, and then a source "Operator_Subscript" method. InvokeCheckedIndexerOwned adds
 * ByRef unwrapping and selector-based lookup on top of these paths. Ownership is explicit
 * throughout: stored values are copied or moved in, and displaced values are released. On failure,
 * partially built results are released and the ARC domain is drained.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;
public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry, IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable, IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    /// <returns>Owned result; a setter returns an owned copy of the stored value.</returns>
    public Value InvokeCheckedIndexerOwned(Value receiver, Value[] arguments, string invocation)
    {
        Check();
        // TryDecode yields whether this is a setter, the selector used for source lookup, and a
        // mode string where a '1' at a position marks that argument as ByRef.
        if (!IndexerInvocation.TryDecode(invocation, arguments.Length, out bool setter, out string selector, out string modes))
            throw Error("Invalid checked indexer invocation.", ErrorCategory.InvalidArgument);
        // plain holds the arguments with ByRef references replaced by their current values; the
        // original arguments array is left untouched.
        Value[] plain = new Value[arguments.Length];
        for (int index = 0; index < arguments.Length; index++)
        {
            Value argument = arguments[index];
            if (modes[index] == '1')
            {
                // Callables and owned state are also TelsarenRef instances, so they are excluded
                // explicitly and only plain references count as ByRef targets.
                if (!argument.IsRef || argument.AsHeapObject is not TelsarenRef reference || reference is IExecutionCallableValue or CompiledOwnedState)
                    throw Error("Checked ByRef index argument requires a Ref.", ErrorCategory.TypeMismatch);
                // The referenced value is read, not copied, so plain stays borrowed like the other
                // arguments.
                argument = reference.Value;
            }
            plain[index] = argument;
        }
        // A setter's last argument is the value being stored; an owned copy is taken up front and
        // becomes the result, so a[i] = x hands back an owned copy of x.
        Value valueToStore = setter ? CopyOwned(plain[^1]) : default;
        Value result = valueToStore;
        // completed makes the finally release the owned result only when a step throws; on success
        // ownership passes to the caller.
        bool completed = false;
        try
        {
            // For a setter the trailing value is dropped, so a two-index assignment gives indices
            // of length 2 while plain has length 3.
            Value[] indices = setter ? plain[..^1] : plain;
            // Objects go only to source methods matching the decoded selector: setters need no
            // return type, getters need one, and arity is checked against the full argument count.
            if (!receiver.IsArray && !receiver.IsDictionary && receiver.IsObject)
            {
                CompiledMethod? method = FindDynamicMethod(((TelsarenObject)receiver.AsObject!).Class, false, selector, plain,
                    method => (setter ? method.MetadataReturnType == null : method.MetadataReturnType != null) && AcceptsArity(method, arguments.Length));
                if (method == null)
                    ThrowCheckedIndexerFailure(receiver, indices.Length, setter);
                // The body gets the original arguments, so ByRef parameters still receive Ref
                // values; a setter's body result is released because result already holds the
                // copy.
                Value body = InvokeBody(method!, receiver, arguments, null, false, false, null, false, true, false, false);
                if (setter) ReleaseValue(body);
                else result = body;
            }
            else if (setter)
            {
                // SetIndex stores its own copy of the value, separate from the copy returned to
                // the caller.
                SetIndex(receiver, indices, plain[^1]);
            }
            else
            {
                result = ReadIndexOwned(receiver, indices);
            }
            completed = true;
            return result;
        }
        finally
        {
            if (!completed) ReleaseValue(result);
        }
    }

    /// <summary>
    /// With more than one index only user-defined indexers apply. For a single index a Nothing
    /// receiver reports NothingReference, and any other receiver reports TypeMismatch; for example
    /// count 2 with setter gives the multiple-assignment message.
    /// </summary>
    private void ThrowCheckedIndexerFailure(Value receiver, int count, bool setter)
    {
        if (count != 1)
            throw Error(setter ? "Only user-defined indexable objects support multiple index assignment." : "Only user-defined indexable objects support multiple index arguments.", ErrorCategory.TypeMismatch);
        throw Error(receiver.IsNothing
            ? setter ? "Cannot assign an index on Nothing." : "Cannot index Nothing."
            : setter ? "Only arrays, dictionaries, and indexable objects support index assignment."
                : "Only arrays, dictionaries, and indexable objects support indexing.",
            receiver.IsNothing ? ErrorCategory.NothingReference : ErrorCategory.TypeMismatch);
    }
    /// <returns>Newly owned Dictionary, tracked by this execution's ARC domain.</returns>
    public Value CreateDictionary(int capacity, bool caseSensitive)
    {
        Check();
        // The key comparer follows caseSensitive; capacity is only an initial size.
        TelsarenDictionary dictionary = new(capacity, HashableValueComparer.ForDictionary(caseSensitive));
        // Tracking registers the dictionary with this execution's ARC domain, which
        // TrackedObjectCount reports.
        _arc.Track(dictionary);
        return Value.Dict(dictionary);
    }

    /// <param name="count">Owned Integer count, not consumed.</param>
    /// <remarks>Count zero is permitted; negative and over-capacity values fail.</remarks>
    public Value CreateArrayDefaultOwned(Value count, string elementType)
    {
        Check();
        // The element type must be a registered class or one of the listed built-in names;
        // anything else fails before the count is examined.
        if (!_classes.ContainsKey(elementType) && elementType is not ("Number" or "Double" or "String" or "Colour" or "Integer" or "Decimal" or "Boolean" or "Integer32" or "UInteger32"
            or "Dictionary" or "DateTime" or "Currency" or "Duration" or "Array" or "Task" or "Ref"))
            throw Error($"Unknown array element type '{elementType}'.", ErrorCategory.TypeMismatch);
        // The factory runs once per element, so each element gets its own default instance.
        return CreateSizedArrayOwned(count, () => RuntimeDefaultOwned(elementType));
    }

    /// <param name="borrowed">Borrowed value; each element stores an independent owned copy.</param>
    public Value CreateArrayFilledOwned(Value count, Value borrowed) => CreateSizedArrayOwned(count, () => CopyOwned(borrowed));

    /// <summary>
    /// A registered class name wins over a built-in name when resolving the default, and the
    /// default is copied so the array owns it.
    /// </summary>
    private Value RuntimeDefaultOwned(string type) =>
        CopyOwned(_classes.TryGetValue(type, out TelsarenClass? cls) ? ExecutionValueDefaults.Create(this, cls) : ExecutionValueDefaults.Create(this, type));

    private Value CreateSizedArrayOwned(Value count, Func<Value> ownDefault)
    {
        Check();
        // AsInt is checked against int.MaxValue before the narrowing cast below, so an oversized
        // count fails instead of wrapping.
        if (!count.IsInt) throw Error("Array constructor count must be an Integer.", ErrorCategory.TypeMismatch);
        if (count.AsInt < 0) throw Error("Array constructor count must be greater than or equal to 0.", ErrorCategory.InvalidArgument);
        if (count.AsInt > int.MaxValue) throw Error("Array constructor count is too large.", ErrorCategory.InvalidArgument);
        TelsarenArray array = new((int)count.AsInt);
        _arc.Track(array);
        // If an element cannot be added it is released, then the owned array is released and Drain
        // runs, reclaiming the partly filled array and its elements.
        Value result = CopyOwned(Value.Array(array));
        try
        {
            for (int index = 0; index < count.AsInt; index++)
            {
                Value element = ownDefault();
                try { array.Add(element); }
                catch { ReleaseValue(element); throw; }
            }
            return result;
        }
        catch { ReleaseValue(result); Drain(); throw; }
    }

    /// <param name="elements">Caller-owned element values.</param>
    /// <returns>Newly owned array.</returns>
    /// <remarks>Element values are moved into the array, not copied a second time.</remarks>
    public Value CreateArrayTransferredOwned(Value[] elements)
    {
        // result starts as default so the catch can release it whether or not the array was
        // created.
        Value result = default;
        try
        {
            Check();
            TelsarenArray array = new(elements.Length);
            _arc.Track(array);
            result = CopyOwned(Value.Array(array));
            for (int index = 0; index < elements.Length; index++)
            {
                array.Add(elements[index]);
                // Clearing each moved slot means the finally's ReleaseArguments frees only
                // elements not yet moved, for example all of them if Check throws.
                elements[index] = default;
            }
            return result;
        }
        catch { ReleaseValue(result); throw; }
        finally { ReleaseArguments(elements); Drain(); }
    }

    /// <param name="entries">Caller-owned key/value pairs in final source order.</param>
    /// <returns>Newly owned dictionary; later equal keys replace earlier entries in first-insert position.</returns>
    /// <remarks>Odd length is rejected. Values move to the result; replaced values are released.</remarks>
    public Value CreateDictionaryTransferredOwned(Value[] entries)
    {
        Value result = default;
        try
        {
            Check();
            if (entries.Length % 2 != 0)
                throw new ArgumentException("Dictionary entries must be key/value pairs.", nameof(entries));
            // Capacity is the pair count; unlike CreateDictionary, no comparer is passed here.
            TelsarenDictionary dictionary = new(entries.Length / 2);
            _arc.Track(dictionary);
            result = CopyOwned(Value.Dict(dictionary));
            for (int index = 0; index < entries.Length; index += 2)
            {
                // For entries [k, a, k, b], the first pair adds k with a; the second finds the
                // existing slot, releases a and stores b, keeping k at its first position.
                ref Value slot = ref dictionary.GetValueRefOrAddDefault(entries[index], out bool replaced);
                if (replaced) ReleaseValue(slot);
                slot = entries[index + 1];
                // Both slots are cleared so ReleaseArguments skips the moved pair.
                entries[index] = default;
                entries[index + 1] = default;
            }
            return result;
        }
        catch { ReleaseValue(result); throw; }
        finally { ReleaseArguments(entries); Drain(); }
    }

    /// <returns>Owned array element, dictionary value, or indexer result.</returns>
    public Value ReadIndexOwned(Value receiver, Value index)
    {
        Check();
        if (receiver.IsArray)
        {
            TelsarenArray array = receiver.AsArray!;
            int position = ArrayPosition(array, index);
            return CopyOwned(array[position]);
        }
        if (receiver.IsDictionary)
        {
            // A missing key throws rather than returning a default value.
            if (!receiver.AsDictionary!.TryGetValue(index, out Value value))
                throw Error($"Key '{index}' not found in dictionary.", ErrorCategory.General);
            return CopyOwned(value);
        }
        if (receiver.IsObject)
        {
            // A native "$index" entry takes precedence over a source Operator_Subscript method.
            IndexerSite site = IndexSite(((TelsarenObject)receiver.AsObject!).Class, false);
            if (site.Entry != null) return InvokeNativeEntryOwned(site.Owner!, NativeMemberKind.InstanceMethod, site.Entry, receiver, [index], false, true);
            Value[] arguments = [index];
            CompiledMethod? method = FindSourceIndexer(((TelsarenObject)receiver.AsObject).Class, arguments, false);
            if (method != null) return InvokeBody(method, receiver, arguments, null, false, false, null, false, true, false, false);
        }
        throw Error(receiver.IsNothing ? "Cannot index Nothing." : "Only arrays, dictionaries, and indexable objects support indexing.",
            receiver.IsNothing ? ErrorCategory.NothingReference : ErrorCategory.TypeMismatch);
    }

    /// <summary>Multiple-argument Indexer read; a single index takes the single-argument path.</summary>
    public Value ReadIndexOwned(Value receiver, Value[] indices)
    {
        Check();
        // A single index is delegated so arrays, dictionaries and native indexers remain
        // reachable; zero indices fail, and two or more work only with source indexers.
        if (indices.Length == 1) return ReadIndexOwned(receiver, indices[0]);
        if (indices.Length == 0) throw Error("Index expression requires at least one index.", ErrorCategory.InvalidArgument);
        if (receiver.IsObject && FindSourceIndexer(((TelsarenObject)receiver.AsObject!).Class, indices, false) is CompiledMethod method)
            return InvokeBody(method, receiver, indices, null, false, false, null, false, true, false, false);
        throw Error("Only user-defined indexable objects support multiple index arguments.", ErrorCategory.TypeMismatch);
    }

    /// <param name="borrowed">Target reference; array and dictionary setters store an owned copy.</param>
    public void SetIndex(Value receiver, Value index, Value borrowed)
    {
        Check();
        if (receiver.IsArray)
        {
            TelsarenArray array = receiver.AsArray!;
            int position = ArrayPosition(array, index);
            // The copy is made before the old value is released, so storing a value the slot
            // already holds keeps it alive.
            Value owned = CopyOwned(borrowed), old = array[position];
            array[position] = owned;
            ReleaseValue(old);
            return;
        }
        if (receiver.IsDictionary)
        {
            // A missing key is added with a default slot, which then gets the same
            // copy-then-release treatment.
            ref Value slot = ref receiver.AsDictionary!.GetValueRefOrAddDefault(index, out _);
            Value owned = CopyOwned(borrowed), old = slot;
            slot = owned;
            ReleaseValue(old);
            return;
        }
        if (receiver.IsObject)
        {
            IndexerSite site = IndexSite(((TelsarenObject)receiver.AsObject!).Class, true);
            // The native setter's returned value is owned and unused, so it is released at once.
            if (site.Entry != null) { ReleaseValue(InvokeNativeEntryOwned(site.Owner!, NativeMemberKind.InstanceMethod, site.Entry, receiver, [index, borrowed], false, true)); return; }
            Value[] arguments = [index, borrowed];
            CompiledMethod? method = FindSourceIndexer(((TelsarenObject)receiver.AsObject).Class, arguments, true);
            if (method != null) { ReleaseValue(InvokeBody(method, receiver, arguments, null, false, false, null, false, true, false, false)); return; }
        }
        throw Error(receiver.IsNothing ? "Cannot assign an index on Nothing." : "Only arrays, dictionaries, and indexable objects support index assignment.",
            receiver.IsNothing ? ErrorCategory.NothingReference : ErrorCategory.TypeMismatch);
    }

    /// <summary>Multiple-argument Indexer write; a single index takes the single-argument path.</summary>
    public void SetIndex(Value receiver, Value[] indices, Value borrowed)
    {
        Check();
        if (indices.Length == 1) { SetIndex(receiver, indices[0], borrowed); return; }
        if (indices.Length == 0) throw Error("Index assignment requires at least one index.", ErrorCategory.InvalidArgument);
        // The value is appended after the indices, matching a setter's parameter order.
        Value[] args = new Value[indices.Length + 1];
        indices.CopyTo(args, 0);
        args[^1] = borrowed;
        if (receiver.IsObject && FindSourceIndexer(((TelsarenObject)receiver.AsObject!).Class, args, true) is CompiledMethod method)
        { ReleaseValue(InvokeBody(method, receiver, args, null, false, false, null, false, true, false, false)); return; }
        throw Error("Only user-defined indexable objects support multiple index assignment.", ErrorCategory.TypeMismatch);
    }

    /// <remarks>Getters must declare a return type; setters must not.</remarks>
    private CompiledMethod? FindSourceIndexer(TelsarenClass type, Value[] arguments, bool setter) =>
        FindDynamicMethod(type, false, "Operator_Subscript", arguments, method => setter ? method.MetadataReturnType == null : method.MetadataReturnType != null);

    /// <summary>Cached per class until the native registry version changes.</summary>
    private IndexerSite IndexSite(TelsarenClass type, bool setter)
    {
        // Getters and setters have separate caches, each created on first use.
        Dictionary<TelsarenClass, IndexerSite> sites = setter ? _indexSetters ??= [] : _indexGetters ??= [];
        // A cached site is reused only while its version equals the current _nativeVersion;
        // otherwise the superclass chain is walked again.
        if (sites.TryGetValue(type, out IndexerSite cached) && cached.Version == _nativeVersion) return cached;
        cached = new(null, null, _nativeVersion);
        // The walk stops at the nearest class that registers the native, and a miss is cached too,
        // as a site with no entry.
        for (TelsarenClass? current = type; current != null && cached.Entry == null; current = current.Superclass)
            if (_natives.TryGetValue(NativeKey(current.Name, setter ? "$indexSet" : "$index", setter ? 2 : 1, NativeMemberKind.InstanceMethod), out NativeEntry? entry))
                cached = new(current.Name, entry, _nativeVersion);
        sites[type] = cached;
        return cached;
    }

    private int ArrayPosition(TelsarenArray array, Value index)
    {
        if (!index.IsInt) throw Error("Array index must be an Integer.", ErrorCategory.TypeMismatch);
        int position = (int)index.AsInt;
        // The bounds test uses the full integer value, so a value that the cast above would wrap
        // is still rejected. For a three-element array, index 5 reports "out of bounds (0..2)".
        if (!array.TryGetValue(index.AsInt, out _)) throw Error($"Array index {index.AsInt} out of bounds (0..{array.Count - 1}).", ErrorCategory.IndexOutOfRange);
        return position;
    }

    public int MaximumDepth
    {
        get => _maximumDepth;
        set
        {
            // Accepted depths run from 1 to 256 inclusive.
            if (value <= 0 || value > 256) throw new ArgumentOutOfRangeException(nameof(value));
            _maximumDepth = value;
        }
    }

    public Action<string>? OnOutput { get; set; }

    public Func<string>? OnInput { get; set; }

    public ILocalisationProvider? LocalisationProvider { get; set; }

    /// <summary>
    /// Reports the innermost frame's location, or SourceLocation.None when no frame is active.
    /// </summary>
    public SourceLocation CurrentLocation => _frames.Count != 0 ? _frames[^1].Location : SourceLocation.None;

    public int TrackedObjectCount => _arc.TrackedObjectCount;

    public int CallDepth => _frames.Count;

    /// <summary>
    /// Volatile.Read makes a stop flag set on another thread visible here.
    /// </summary>
    public bool StopRequested => Volatile.Read(ref _stopRequested);
}
