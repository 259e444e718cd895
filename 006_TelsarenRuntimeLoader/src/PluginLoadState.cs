using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// Per-VM translation state for one plugin registration. It owns the fixed wrapper
/// table: CLR objects own TelsarenInstance values (strongly), while TelsarenInstance fields
/// own CLR wrappers weakly through ConditionalWeakTable.
/// </summary>
internal sealed class PluginLoadState
{
    internal const string OwnerFieldName = "$pluginOwner";

    private readonly VM.VM? _vm;
    private readonly VM.IExecutionNativeCallbacks? _callbacks; // execution overload only
    private long _scopeSequence, _currentHostScope;
    private bool _hostScopesInUse;
    private int _cleanupDepth; // incremented while destroying owned vendor objects
    private readonly object _scopeGate = new();

    public ConditionalWeakTable<VM.TelsarenInstance, object> Wrappers { get; } = new();
    public ConditionalWeakTable<object, PluginWrapperBinding> Bindings { get; } = new();

    /// <summary>
    /// Wrapper instances whose managed plugin object is being called on this
    /// thread — from a host entry or a callback posted to the VM owner.
    /// Deliberately quiescence-only: a second TelsarenInstance may share the same
    /// CLR wrapper, so BeginReceiverNativeCall and concurrency accounting
    /// remain per-instance and unchanged.
    /// Entries are never removed (bounded by distinct wrappers created), so a
    /// wrapper whose instance was once quiesced and later released survives as
    /// a cheap immortal entry — host callbacks still on managed frames may
    /// re-enter for the same wrapper and must remain allowed. Keeping entries
    /// immortal is what makes that hold.
    /// </summary>
    private readonly ConcurrentDictionary<object, byte> _quiescedReceivers = new();

    public PluginLoadState(VM.ITelsarenExecution execution,
        IReadOnlyDictionary<Type, string> exportedTypeNames,
        IReadOnlyDictionary<string, IReadOnlyList<PlannedEvent>> eventsByType,
        IPluginPictureAdapter? pictureAdapter = null,
        VM.VM? legacyVm = null)
    {
        Execution = execution;
        _vm = legacyVm;
        ExportedTypeNames = exportedTypeNames;
        EventsByType = eventsByType;
        PictureAdapter = pictureAdapter;
        // Type names are matched case-insensitively when recognising plugin objects that came from
        // another VM.
        PluginTypeNames = new HashSet<string>(exportedTypeNames.Values, StringComparer.OrdinalIgnoreCase);
        Delivery = new PluginEventDelivery(this);
        Async = new PluginAsyncOperations(this);
        Objects = new PluginObjectHandles(this);
        if (_vm == null)
        {
            // Without a legacy VM, shutdown runs through the execution callbacks: delivery, then
            // async work, then object handles on the owner thread.
            _callbacks = execution.CreateNativeCallbacks(() =>
            {
                Delivery.Shutdown();
                Async.Shutdown();
                Objects.ShutdownOnOwner();
            });
        }
    }

    public VM.VM VM => _vm ?? throw new InvalidOperationException("This plugin registration has no VM.");
    internal VM.VM? LegacyVm => _vm;
    public VM.ITelsarenExecution Execution { get; }

    /// <summary>
    /// Re-entrancy depth on this VM's thread. Plugin call bodies increment it and
    /// the registration's announced gating property defers lazy instantiation and
    /// host callbacks while it is non-zero.
    /// </summary>
    internal int PluginCallDepth { get; set; }
    internal int CleanupDepth => Volatile.Read(ref _cleanupDepth);
    internal bool Post(Action<VM.ITelsarenExecution> callback)
    {
        if (_vm != null)
        {
            // The legacy path always queues the callback and reports success.
            _vm.EnqueueCallback(_ => callback(Execution));
            return true;
        }
        return _callbacks!.Post(callback);
    }

    public IPluginPictureAdapter? PictureAdapter { get; }

    // --- Host invocation scopes (invalidation handles) ---

    public long CurrentHostScope { get { lock (_scopeGate) { return _currentHostScope; } } }
    public bool HostScopesInUse { get { lock (_scopeGate) return _hostScopesInUse; } }

    /// <summary>
    /// Opens a host invocation scope: returned object handles, output Obj
    /// collections and host 'me' become invalid when the scope disposes.
    /// </summary>
    public IDisposable BeginHostInvocation()
    {
        lock (_scopeGate)
        {
            // Zero means no scope is open; scope ids start at 1 because the sequence is
            // pre-incremented, so zero is never a live id.
            if (_currentHostScope != 0)
                throw new InvalidOperationException(
                    "A host invocation scope is already open; host invocations run one at a time.");
            // Set once and never cleared, so it records that any scope was ever opened.
            _hostScopesInUse = true;
            var scope = ++_scopeSequence;
            _currentHostScope = scope;
            return new HostInvocationScope(this, scope);
        }
    }

    private sealed class HostInvocationScope(PluginLoadState state, long scope) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Dispose is idempotent: the exchange lets only the first call end the scope, so a
            // double dispose cannot close a later scope.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            state.EndHostInvocation(scope);
        }
    }

    private void EndHostInvocation(long scope)
    {
        lock (_scopeGate)
        {
            // A stale scope id is ignored, so disposing an older scope never closes the one now
            // open; only the matching scope notifies Delivery and Async.
            if (_currentHostScope != scope) return;
            _currentHostScope = 0;
        }
        // These run outside the lock, so delivery and async cleanup never hold _scopeGate while
        // they work.
        Delivery.CloseHostScope(scope);
        Async.CloseHostScope(scope);
    }

    public IReadOnlyDictionary<Type, string> ExportedTypeNames { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<PlannedEvent>> EventsByType { get; }
    public PluginEventDelivery Delivery { get; }
    public PluginAsyncOperations Async { get; }
    internal PluginObjectHandles Objects { get; }

    internal void QuiesceReceiver(object wrapper) => _quiescedReceivers.TryAdd(wrapper, 0);

    internal bool IsQuiescedReceiver(object wrapper) => _quiescedReceivers.ContainsKey(wrapper);

    public IReadOnlySet<string> PluginTypeNames { get; }

    /// <summary>
    /// Resolves a value argument/receiver to its CLR wrapper, or throws a call
    /// RuntimeError when the object belongs to another plugin VM or to script.
    /// </summary>
    public object ResolveWrapper(VM.Value value, string memberContext)
    {
        var instance = value.AsObject;
        if (Wrappers.TryGetValue(instance, out var wrapper)) return wrapper;

        // A plugin type name with no wrapper here means the instance came from another plugin
        // runtime.
        if (PluginTypeNames.Contains(instance.Class.Name))
            throw new VM.RuntimeError(
                $"Plugin call {memberContext} received '{instance.Class.Name}', a plugin object created by " +
                $"a different plugin runtime; plugin objects never cross VMs (diagnostic OBP9011).",
                Compiler.SourceLocation.None, Telsaren.VM.ErrorCategory.General);
        throw new VM.RuntimeError(
            $"Plugin call {memberContext} received an object of type '{instance.Class.Name}' " +
            $"that this plugin runtime does not own.",
            Compiler.SourceLocation.None, Telsaren.VM.ErrorCategory.General);
    }

    public bool IsDisposed(object wrapper) =>
        Bindings.TryGetValue(wrapper, out var binding) && binding.Disposed;

    /// <summary>Attaches a constructor-created wrapper to its existing Obj instance.</summary>
    public void AttachConstructorWrapper(VM.TelsarenInstance instance, object wrapper)
    {
        Wrappers.AddOrUpdate(instance, wrapper);
        Bindings.AddOrUpdate(wrapper, new PluginWrapperBinding { Instance = instance });
        HookWrapperEvents(wrapper, instance);
        RegisterCleanup(instance);
    }

    /// <summary>
    /// Wraps a CLR object returned from a plugin call. Exact CLR types exported by
    /// any package in the application are recognised; known wrappers reuse Obj
    /// identity; receiver relationships are recorded in hidden metadata.
    /// </summary>
    public VM.Value WrapResult(object? wrapper, VM.TelsarenInstance? receiver, string memberContext)
    {
        if (wrapper == null) return Telsaren.VM.Value.Nothing();

        if (!ExportedTypeNames.TryGetValue(wrapper.GetType(), out var telsarenTypeName))
            throw new VM.RuntimeError(
                $"Plugin call {memberContext} returned an object of CLR type '{wrapper.GetType().FullName}', " +
                $"which no package in this application exports; instance results must use exported wrapper types.",
                Compiler.SourceLocation.None, Telsaren.VM.ErrorCategory.General);

        PluginWrapperBinding? binding = null;
        if (Bindings.TryGetValue(wrapper, out var retained))
        {
            // A wrapper still bound to a live instance keeps its script identity: the same
            // TelsarenInstance is returned instead of a new one.
            if (retained.Instance != null) return Telsaren.VM.Value.Obj(retained.Instance);
            // A binding whose instance was finalised is reused, so its Disposed and NativeUses
            // state carry over to the new instance.
            binding = retained;
        }

        if (Execution.FindRuntimeClass(telsarenTypeName) == null)
            throw new VM.RuntimeError(
                $"Plugin call {memberContext} returned '{telsarenTypeName}', which is not registered as a class " +
                $"in this runtime.", Compiler.SourceLocation.None, Telsaren.VM.ErrorCategory.General);

        var instance = Execution.CreateNativeInstance(telsarenTypeName).AsObject;
        if (receiver != null)
        {
            var receiverValue = Telsaren.VM.Value.Obj(receiver);
            // The receiver is stored in a hidden metadata field, so the result instance holds a
            // reference to the object that produced it.
            Execution.SetMetadataField(instance, OwnerFieldName, receiverValue, false);
        }

        // Add the retaining wrapper before attaching identity. The instance
        // finaliser uses TryUpdate semantics; this order removes the race where
        // a future instance could win between the two operations.
        Wrappers.AddOrUpdate(instance, wrapper);
        binding ??= new PluginWrapperBinding();
        binding.Instance = instance;
        Bindings.AddOrUpdate(wrapper, binding);
        HookWrapperEvents(wrapper, instance);
        RegisterCleanup(instance);
        return Telsaren.VM.Value.Obj(instance);
    }

    public void DisposeWrapper(object wrapper)
    {
        // GetOrCreateValue lets disposal of a wrapper with no binding still be recorded, so later
        // calls see Disposed and return early.
        var binding = Bindings.GetOrCreateValue(wrapper);
        if (binding.Disposed) return;
        // Disposed is set before the use check, so a concurrent HoldWrapperForNativeWork that
        // raises NativeUses afterwards leaves the final release to call DisposeVendor.
        binding.Disposed = true;
        UnhookWrapperEvents(binding);

        lock (binding)
        {
            if (binding.NativeUses != 0)
            {
                // The vendor object stays alive while native work holds it; the last
                // NativeWrapperUse.Dispose performs the deferred DisposeVendor.
                binding.DisposePending = true;
                return;
            }
        }
        DisposeVendor(wrapper);
    }

    private void DisposeVendor(object wrapper)
    {
        // CleanupDepth is non-zero while vendor Dispose runs, so code reached from inside that
        // Dispose can tell it is running during cleanup.
        Interlocked.Increment(ref _cleanupDepth);
        try { if (wrapper is IDisposable disposable) disposable.Dispose(); }
        finally { Interlocked.Decrement(ref _cleanupDepth); }
    }

    internal IDisposable? HoldWrapperForNativeWork(object? wrapper, bool includeVm = false)
    {
        // With a legacy VM no hold is taken unless includeVm is set; a null wrapper never gets a
        // hold.
        if (_vm != null && !includeVm || wrapper == null) return null;
        var binding = Bindings.GetOrCreateValue(wrapper);
        lock (binding) binding.NativeUses++;
        return new NativeWrapperUse(this, wrapper, binding);
    }

    private sealed class NativeWrapperUse(PluginLoadState state, object wrapper, PluginWrapperBinding binding)
        : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            bool dispose;
            lock (binding)
            {
                binding.NativeUses--;
                // DisposePending is cleared under the lock, so only one release can trigger the
                // deferred dispose.
                dispose = binding.NativeUses == 0 && binding.DisposePending;
                if (dispose) binding.DisposePending = false;
            }
            if (dispose)
            {
                try { state.DisposeVendor(wrapper); }
                catch { }
            }
        }
    }

    // --- Event delegate bridge (members callback through wrappers). ---

    private void HookWrapperEvents(object wrapper, VM.TelsarenInstance instance)
    {
        if (!ExportedTypeNames.TryGetValue(wrapper.GetType(), out var typeName) ||
            !EventsByType.TryGetValue(typeName, out var events))
            return;
        var binding = Bindings.GetOrCreateValue(wrapper);
        // A disposed wrapper gets no new subscriptions, since UnhookWrapperEvents has already run
        // for it.
        if (binding.Disposed) return;
        foreach (var ev in events)
            binding.EventSubscriptions.Add(ev.Binder(wrapper, Delivery.CreateRaise(wrapper, instance, ev)));
    }

    private static void UnhookWrapperEvents(PluginWrapperBinding binding)
    {
        foreach (var subscription in binding.EventSubscriptions) subscription.Dispose();
        binding.EventSubscriptions.Clear();
    }

    private void RegisterCleanup(VM.TelsarenInstance instance)
    {
        Execution.RegisterNativeFinalizer(instance, (_, finalised) =>
        {
            // Checks that the binding still points at this instance; if the wrapper has since been
            // rebound to a newer instance, that binding is left alone.
            if (!Wrappers.TryGetValue(finalised, out var wrapper)) return;

            if (Bindings.TryGetValue(wrapper, out var binding) &&
                ReferenceEquals(binding.Instance, finalised))
            {
                binding.Instance = null;
                // Non-disposable wrappers are only unhooked; disposable ones are unhooked by
                // DisposeWrapper below.
                if (wrapper is not IDisposable)
                    UnhookWrapperEvents(binding);
            }

            if (wrapper is IDisposable)
                DisposeWrapper(wrapper);
        });
    }
}
