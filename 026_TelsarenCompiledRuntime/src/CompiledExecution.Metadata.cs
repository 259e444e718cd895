/*
 * Builds ARC-tracked helper values, loads a method catalogue and answers reflection-style queries:
 * per-class dispatch tables, property reads and writes by name, and invocation through metadata
 * handles or numbered native call sites. Property access falls through a fixed order of fields,
 * compiled getters or setters from the dispatch table, native members found by walking the
 * superclass chain, and shared fields. Dispatch tables, native property sites and native call
 * sites are cached, and each is revalidated against the current superclass chain or
 * `_nativeVersion` before reuse. Owned-value paths retain first and release what they retained if
 * a later step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry, IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable, IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    /// <summary>
    /// The split view is tracked by ARC. No value is retained because the inputs are plain strings.
    /// </summary>
    public Value CreateSplitArray(string source, string separator) { Check(); var result = TelsarenArray.CreateSplitView(source, separator); _arc.Track(result); return Value.Array(result); }
    /// <summary>
    /// The iterator keeps `source` retained for its whole lifetime. If tracking throws, that retain
    /// is undone before rethrowing, so the reference count stays balanced.
    /// </summary>
    public Value CreateIterator(IEnumerator<Value> enumerator, Value source) { Check(); RetainValue(source); var result = new TelsarenIterator(this, enumerator, source); try { _arc.Track(result); } catch { ReleaseValue(source); throw; } return Value.Iterator(result); }
    /// <summary>
    /// Both parts are retained before the pair is built. If tracking fails, they are released in
    /// reverse order, value then key.
    /// </summary>
    public Value CreateKeyValuePair(Value key, Value value) { Check(); ReadOnlySpan<Value> pairValues = [key, value]; RetainAll(pairValues); var result = new TelsarenKeyValuePair(key, value); try { _arc.Track(result); } catch { ReleaseValue(value); ReleaseValue(key); throw; } return Value.KVPair(result); }
    public void RegisterMethodCatalogResource(Assembly assembly)
    {
        Check();
        // A missing resource is reported as `InvalidDataException`, the same exception type used
        // for an oversized one.
        using var stream = assembly.GetManifestResourceStream(MethodCatalogResourceName) ?? throw new InvalidDataException("The compiled method catalogue resource is missing.");
        // This rejects catalogues larger than 64 MiB (67,108,864 bytes) before the whole text is
        // read into memory.
        if (stream.Length > 64 * 1024 * 1024) throw new InvalidDataException("The compiled method catalogue exceeds the image limit.");
        // The encoding is UTF-8 with no byte-order-mark detection, and it throws on invalid bytes.
        // Malformed text therefore fails instead of being silently replaced.
        using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true), false);
        RegisterMethodCatalog(reader.ReadToEnd());
    }
    public void RegisterMethodCatalog(string json)
    {
        Check();
        // The catalogue is replaced wholesale. If deserialization throws, the assignment never
        // happens and the previous catalogue stays in place.
        MethodCatalog = RuntimeMetadataCatalog.Deserialize(json);
    }
    public IReadOnlyList<ExecutionMethodMetadata> GetRuntimeMethods(TelsarenClass type, bool shared = false, bool declaredOnly = false)
    {
        // Methods whose identity is registered as a plugin native are hidden. Each remaining
        // method is wrapped with this execution as owner, which is what lets
        // `InvokeMetadataMethodOwned` reject metadata from another execution.
        return GetDispatchMethods(type, shared, declaredOnly).Where(method => !_pluginNativeMethods.Contains(method.Identity)).Select(method => new ExecutionMethodMetadata(this, method, method.RuntimeName, method.ParameterTypes.Count, shared, method.IsAsync, method.MetadataReturnType, method.MetadataParameterNames, method.MetadataParameterTypes, method.MetadataParameterFlags)).ToArray();
    }
    private IReadOnlyList<CompiledMethod> GetDispatchMethods(TelsarenClass type, bool shared, bool declaredOnly)
    {
        var methods = GetDispatchTable(type, shared).Methods;
        // `declaredOnly` filters the merged table. A method the class declares or overrides is
        // kept, while inherited methods it does not redeclare are dropped.
        return declaredOnly ? DeclaredMethods(methods, type) : methods;
    }
    private DispatchTable GetDispatchTable(TelsarenClass type, bool shared)
    {
        Check();
        // The class must be active here or be the exact instance registered under its name. A
        // same-named class from elsewhere is rejected.
        if (!_activeClassTypes.Contains(type) && !ReferenceEquals(type, RequireClass(type.Name))) throw Error("Class metadata belongs to another execution.", ErrorCategory.General);
        // A cached table is reused only while its stored hierarchy still matches the class's
        // current superclass chain, compared by reference.
        if (_dispatchTables.TryGetValue((type, shared), out var cached) && SameHierarchy(cached.Hierarchy, type)) return cached;
        var stack = new Stack<TelsarenClass>();
        // The chain is pushed from the class up to the root. Because the stack enumerates in pop
        // order, the loop below visits the root first.
        for (var current = type; current != null; current = current.Superclass) stack.Push(current);
        var slots = new Dictionary<string, CompiledMethod>(StringComparer.OrdinalIgnoreCase);
        // Visiting base classes first lets later assignments override. For example, if Base and
        // Derived both declare `Foo/0`, the slot ends up holding Derived's method.
        foreach (var item in stack)
            foreach (var method in _methods.Values)
            {
                var eligible = !_inactiveMethods.Contains(method.Identity) &&
                    string.Equals(method.DeclaringType, item.Name, StringComparison.OrdinalIgnoreCase) &&
                    (shared ? method.Kind == CompiledMethodKind.Shared : method.Kind is CompiledMethodKind.Instance or CompiledMethodKind.Constructor);
                if (eligible) slots[method.RuntimeName] = method;
            }
        var methods = slots.Values.ToArray();
        // `stack.ToArray()` is root-first with the class itself last. `SameHierarchy` depends on
        // that order.
        var table = new DispatchTable(stack.ToArray(), methods, slots);
        _dispatchTables[(type, shared)] = table;
        return table;
    }
    private static CompiledMethod[] DeclaredMethods(CompiledMethod[] methods, TelsarenClass type) => methods.Where(method => string.Equals(method.DeclaringType, type.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
    /// <summary>
    /// For hierarchy [Root, Mid, Leaf] and type Leaf, the walk matches Leaf, Mid and Root, then
    /// finds a null superclass and returns true. If the chain is now longer or different, the
    /// result is false.
    /// </summary>
    private static bool SameHierarchy(TelsarenClass[] hierarchy, TelsarenClass type)
    {
        var current = type;
        for (var index = hierarchy.Length - 1; index >= 0; index--)
        {
            if (!ReferenceEquals(current, hierarchy[index])) return false;
            current = current.Superclass;
        }
        return current is null;
    }
    /// <summary>
    /// Native targets are invoked as shared methods with no receiver. A compiled handle must still
    /// be the method registered under its identity, so a handle to a replaced method is rejected.
    /// </summary>
    public Value InvokeMetadataMethodOwned(ExecutionMethodMetadata metadata, Value receiver, ReadOnlySpan<Value> arguments) { Check(); if (!ReferenceEquals(metadata.Owner, this)) throw Error("Method metadata belongs to another execution.", ErrorCategory.General); if (metadata.Handle is NativeMetadataTarget nativeTarget) return InvokeNativeOwned(nativeTarget.Type, nativeTarget.Name, NativeMemberKind.SharedMethod, default, arguments); if (metadata.Handle is not CompiledMethod method || !ReferenceEquals(method, RequireMethod(method.Identity))) throw Error("Invalid method invocation handle.", ErrorCategory.General); return InvokeBody(method, receiver, arguments, null, false, false, null, false, false, false, true); }
    /// <summary>
    /// Each shared native on this class is listed. Plugin-registered ones show their bare name, and
    /// the rest show name plus arity, for example `Parse/2`.
    /// </summary>
    public IReadOnlyList<ExecutionMethodMetadata> GetRuntimeNativeSharedMethods(TelsarenClass type) { Check(); if (!ReferenceEquals(type, RequireClass(type.Name))) throw Error("Class metadata belongs to another execution.", ErrorCategory.General); var result = new List<ExecutionMethodMetadata>(); foreach (var key in _natives.Keys) if (key.Kind == NativeMemberKind.SharedMethod && key.Type.Equals(type.Name, StringComparison.OrdinalIgnoreCase)) { var name = key.Name; var arity = key.Arity; var runtimeName = name + "/" + arity; var displayName = _pluginNativeMethods.Contains($"plugin:{CompiledMethodKind.Shared}:{type.Name}.{name}") ? name : runtimeName; result.Add(new(this, new NativeMetadataTarget(type.Name, name), displayName, arity, true, false, null, null, null, null, null, true)); } return result; }
    public Value ReadMetadataPropertyOwned(Value receiver, string name)
    {
        Check();
        // Lookup order is enum constant (class only), instance field slot, class shared field,
        // compiled getter, shared field read through an instance, then native property.
        if (receiver.IsObject || receiver.IsClass)
        {
            var type = PropertyClass(receiver);
            if (receiver.IsClass && type.IsEnum && type.DeclaredFields.TryGetValue(name, out var constant)) return CopyOwned(constant);
            if (receiver.IsObject && type.FieldSlots.TryGetValue(name, out var slot)) return CopyOwned(receiver.AsObject.GetFieldByIndex(slot));
            if (receiver.IsClass && type.SharedFields.TryGetValue(name, out var shared)) return CopyOwned(shared);
            var dispatch = GetDispatchTable(type, receiver.IsClass);
            // The getter is found by its `$get_` slot name. A shared getter runs with no receiver.
            if (dispatch.Slots.TryGetValue("$get_" + name + "/", out var getter)) return InvokeBody(getter, getter.Kind == CompiledMethodKind.Shared ? default : receiver, default, null, false, false, null, true, true);
            // For instance receivers, a compiled getter of the same name wins over a shared field.
            // Class receivers see the shared field first.
            if (receiver.IsObject && type.SharedFields.TryGetValue(name, out shared)) return CopyOwned(shared);
            var site = ResolveNativePropertySite(type, receiver.IsClass, name);
            if (site.Entry is not null) return InvokeNativeEntryOwned(site.Owner, receiver.IsClass ? NativeMemberKind.SharedProperty : NativeMemberKind.InstanceProperty, site.Entry, receiver.IsClass ? default : receiver, default);
        }
        else
        {
            // Task receivers try natives registered on "Task" before those on their own type name.
            if (receiver.IsTask && HasNativeProperty("Task", name, false)) return InvokeNativeOwned("Task", name, NativeMemberKind.InstanceProperty, receiver, default);
            if (HasNativeProperty(receiver.TypeName, name, false)) return InvokeNativeOwned(receiver.TypeName, name, NativeMemberKind.InstanceProperty, receiver, default);
        }
        // A Nothing receiver is reported with type "Unknown".
        throw Error($"Undefined property '{name}' on type '{(receiver.IsNothing ? "Unknown" : receiver.TypeName)}'.");
    }
    /// <summary>
    /// Native properties are keyed with arity 0.
    /// </summary>
    private bool HasNativeProperty(string type, string name, bool shared) => _natives.ContainsKey(NativeKey(type, name, 0, shared ? NativeMemberKind.SharedProperty : NativeMemberKind.InstanceProperty));
    private NativePropertySite ResolveNativePropertySite(TelsarenClass type, bool shared, string name)
    {
        var sites = _nativePropertySites ??= new();
        var key = (type, shared, name);
        // An entry is reused only while its recorded version equals the current `_nativeVersion`.
        if (sites.TryGetValue(key, out var cached) && cached.Version == _nativeVersion) return cached;
        cached = null!;
        var kind = shared ? NativeMemberKind.SharedProperty : NativeMemberKind.InstanceProperty;
        // The first match walking upward wins, so a native on a subclass shadows one on its base.
        foreach (var item in HierarchyOf(type)) if (_natives.TryGetValue(NativeKey(item.Name, name, 0, kind), out var entry)) { cached = new(item.Name, entry, _nativeVersion); break; }
        // Misses are cached too, so a repeated failing lookup does not rewalk the chain until the
        // version changes.
        cached ??= new(type.Name, null, _nativeVersion);
        sites[key] = cached; return cached;
    }
    private NativePropertySite NativePropertySetterSite(TelsarenClass type, string name)
    {
        var sites = _nativePropertySetterSites ??= new();
        var key = (type, name);
        if (sites.TryGetValue(key, out var cached) && cached.Version == _nativeVersion) return cached;
        cached = null!;
        // Instance property setters are keyed with arity 1, the assigned value.
        foreach (var item in HierarchyOf(type)) if (_natives.TryGetValue(NativeKey(item.Name, name, 1, NativeMemberKind.InstancePropertySetter), out var entry)) { cached = new(item.Name, entry, _nativeVersion); break; }
        cached ??= new(type.Name, null, _nativeVersion);
        sites[key] = cached; return cached;
    }
    private static IEnumerable<TelsarenClass> HierarchyOf(TelsarenClass type)
    {
        for (var current = type; current is not null; current = current.Superclass) yield return current;
    }
    public void WriteMetadataProperty(Value receiver, string name, Value value)
    {
        Check(); if (!receiver.IsObject && !receiver.IsClass) throw Error($"Cannot set property '{name}' on type '{(receiver.IsNothing ? "Unknown" : receiver.TypeName)}'.");
        var type = PropertyClass(receiver);
        // The value is widened to the field's declared type before it is stored anywhere.
        if (type.FieldTypeNames?.TryGetValue(name, out var declaredType) == true) value = IntegralValues.Widen(value, declaredType);
        // The read-only check runs before any store or setter call, so a rejected assignment has
        // no side effects.
        if (type.ReadonlyPropertyNames?.Contains(name) == true) throw Error("Cannot assign to read-only property '" + name + "'.");
        // Instance field slots take priority over compiled and native setters.
        if (receiver.IsObject && type.FieldSlots.TryGetValue(name, out var slot)) { SetInstanceField(receiver, name, value, slot); return; }
        var setter = FindMetadataSetter(type, name, receiver.IsClass ? CompiledMethodKind.Shared : CompiledMethodKind.Instance);
        // The setter's return value is released because the caller receives nothing back.
        if (setter is not null) { ReleaseValue(InvokeBody(setter, receiver.IsClass ? default : receiver, [value], null, false, false, null, false, true)); return; }
        if (receiver.IsObject)
        {
            var property = NativePropertySetterSite(type, name);
            if (property.Entry is not null) { ReleaseValue(InvokeNativeEntryOwned(property.Owner, NativeMemberKind.InstancePropertySetter, property.Entry, receiver, [value])); return; }
        }
        if (receiver.IsClass)
            for (var current = type; current is not null; current = current.Superclass)
                if (_natives.ContainsKey(NativeKey(current.Name, name, 1, NativeMemberKind.SharedPropertySetter))) { ReleaseValue(InvokeNativeOwned(current.Name, name, NativeMemberKind.SharedPropertySetter, default, [value])); return; }
        // Shared fields are the last resort, for both instance and class receivers.
        if (type.SharedFields.ContainsKey(name)) { ReplaceMetadataSharedField(type, name, value); return; }
        throw Error($"Cannot set property '{name}' on type '{type.Name}'.");
    }
    private CompiledMethod? FindMetadataSetter(TelsarenClass type, string name, CompiledMethodKind kind)
    {
        for (var current = type; current is not null; current = current.Superclass)
            foreach (var method in _methods.Values) if (!_inactiveMethods.Contains(method.Identity) && method.Kind == kind && string.Equals(method.DeclaringType, current.Name, StringComparison.OrdinalIgnoreCase) && TelsarenClass.UnmangleMethodName(method.RuntimeName).Equals("$set_" + name, StringComparison.OrdinalIgnoreCase) && AcceptsArity(method, 1)) return method;
        return null;
    }
    /// <summary>
    /// The new value is copied before the old one is released. Assigning a field its own value
    /// therefore cannot free it before it is retained.
    /// </summary>
    private void ReplaceMetadataSharedField(TelsarenClass type, string name, Value value) { var old = type.SharedFields[name]; type.SharedFields[name] = CopyOwned(value); ReleaseValue(old); }
    public bool SatisfiesMetadataType(Value value, string typeName) { Check(); return RuntimeValueTypes.IsNothingAllowed(value, typeName) || RuntimeValueTypes.IsAssignable(value, typeName); }
    /// <summary>
    /// Widening and the copy-then-release order match `WriteMetadataProperty`. An instance store
    /// requires a declared field, while a shared store replaces the class's shared field.
    /// </summary>
    public void SetMetadataField(TelsarenInstance instance, string name, Value value, bool shared) { PropertyClass(Value.Obj(instance)); if (instance.Class.FieldTypeNames?.TryGetValue(name, out var declaredType) == true) value = IntegralValues.Widen(value, declaredType); if (shared) { ReplaceMetadataSharedField(instance.Class, name, value); return; } if (!instance.Class.HasDeclaredField(name)) throw Error("Unknown field '" + name + "'.", ErrorCategory.General); var old = instance.GetField(name); instance.SetField(name, CopyOwned(value)); ReleaseValue(old); }
    /// <summary>
    /// Non-callables, callables from another execution and finalized callables yield null rather
    /// than an error.
    /// </summary>
    public ExecutionCallableSignature? GetCallableSignature(Value value) { Check(); if (!value.IsRef || value.AsHeapObject is not CompiledCallable callable || !ReferenceEquals(callable.Execution, this) || callable.IsFinalized) return null; var method = callable.Method; return new([.. method.ParameterTypes], method.MetadataReturnType, method.IsAsync, method.HasParamArray, method.ByRefParameters.Any(flag => flag), method.TypeParameters.Count > 0); }
    /// <summary>
    /// Matches the name exactly or with a "/arity" suffix, case-insensitively. A null type is
    /// matched as an empty string.
    /// </summary>
    private KeyValuePair<NativeMemberKey, NativeEntry>[] NativeCallableCandidates(string type, string name, NativeMemberKind kind) => _natives.Where(pair => pair.Key.Kind == kind && string.Equals(pair.Key.Type, type ?? "", StringComparison.OrdinalIgnoreCase) && (pair.Key.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || pair.Key.Name.StartsWith(name + "/", StringComparison.OrdinalIgnoreCase))).ToArray();
    /// <summary>
    /// Exactly one candidate is required, so a native with several arities is reported as
    /// undefined. The callable object is cached per entry and rebuilt after finalization, and each
    /// caller gets its own owned copy.
    /// </summary>
    public Value ReadNativeCallableOwned(string type, string name, NativeMemberKind kind) { Check(); if (kind is not (NativeMemberKind.Global or NativeMemberKind.SharedMethod)) throw Error("A native callable reference requires a global or Shared member.", ErrorCategory.General); var candidates = NativeCallableCandidates(type, name, kind); if (candidates.Length != 1) throw Error("Undefined property '" + name + "'."); var entry = candidates[0].Value; if (!_nativeCallables.TryGetValue(entry, out var callable) || callable.IsFinalized) { callable = new(this, candidates[0].Key.Arity, entry); _arc.Track(callable); _nativeCallables[entry] = callable; } return CopyOwned(Value.Ref(callable)); }
    /// <summary>
    /// The result is copied before `Check`. If the execution has become unusable during the call,
    /// the copy is released instead of leaking.
    /// </summary>
    private Value InvokeNativeCallableOwned(NativeCallable callable, ReadOnlySpan<Value> arguments) { var result = CopyOwned(callable.Entry.Body(this, arguments)); try { Check(); return result; } catch { ReleaseValue(result); throw; } }
    /// <summary>
    /// Arguments are copied and retained up front. Once the callable copy succeeds, ownership of
    /// both passes to the transferred call. Otherwise everything is released and `Drain` runs.
    /// </summary>
    Value ITelsarenExecution.InvokeOwned(Value callable, ReadOnlySpan<Value> arguments) { Check(); var copies = arguments.ToArray(); RetainAll(copies); var owned = Value.NothingValue; var transferred = false; try { owned = CopyOwned(callable); transferred = true; return InvokeSourceCallableTransferredOwned(owned, copies); } finally { if (!transferred) { ReleaseValue(owned); ReleaseArguments(copies); Drain(); } } }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Value InvokeNativeSiteTransferredOwned(int site, string name, Value receiver, ReadOnlySpan<Value> arguments, bool receiverTransferred = false)
    {
        // The receiver is copied unless the caller has already handed over ownership.
        if (!receiverTransferred) receiver = CopyOwned(receiver);
        var transferred = false;
        try
        {
            Check();
            if (receiver.IsObject && TryInvokePluginNativeSiteOwned(site, name, receiver, arguments, out var pluginResult)) return pluginResult;
            // Receivers that are not objects, classes or Nothing go through the per-site native
            // cache.
            if (!receiver.IsObject && !receiver.IsClass && !receiver.IsNothing)
            {
                if (site < 0) throw new ArgumentOutOfRangeException(nameof(site));
                // Growth takes the largest of site+1, double the length, and 8. With length 0 and
                // site 3 the array grows to 8; with length 8 and site 20 it grows to 21. `checked`
                // turns an `int.MaxValue` site into an overflow exception.
                if (site >= _nativeSites.Length) Array.Resize(ref _nativeSites, Math.Max(checked(site + 1), Math.Max(8, _nativeSites.Length * 2)));
                var cached = _nativeSites[site];
                // A cached site is re-resolved when the receiver type, argument count, native
                // version or name differs. A null resolution is stored and retried on the next
                // call.
                if (cached is null || cached.Type != receiver.Type || cached.Arity != arguments.Length || cached.Version != _nativeVersion || !string.Equals(cached.Name, name, StringComparison.OrdinalIgnoreCase)) cached = _nativeSites[site] = ResolveNativeSite(receiver, name, arguments.Length);
                if (cached is not null) return InvokeNativeEntryOwned(cached.Owner, NativeMemberKind.InstanceMethod, cached.Entry, receiver, arguments);
            }
            if (receiver.IsObject && TryInvokeObjectNativeSiteOwned(site, name, receiver, arguments, out var result)) return result;
            // Only the dynamic path takes over the receiver and arguments. After any native path
            // returns or throws, the `finally` block releases them and drains.
            transferred = true;
            return InvokeDynamicTransferredOwned(name, receiver, arguments);
        }
        finally { if (!transferred) { ReleaseValue(receiver); ReleaseArguments(arguments); Drain(); } }
    }
}
