/*
 * Connects host-side native code to the VM: ExecutionEvents dispatches script events to their
 * handlers, VmExecutionAdapter implements ITelsarenExecution mostly by forwarding to the VM, and
 * NativeOperation tracks one pending host operation. Nearly every public member calls AssertOwner
 * first, so these calls must be made on the VM thread. Methods ending in "Owned" return a value
 * retained for native storage, which the caller later passes to ReleaseValue, as Raise does with
 * handler results. Retain and release pairs surround each dispatch so that values stay alive while
 * script code runs and possibly mutates them. NativeOperation retains its inputs and task,
 * registers a pending async operation and hooks ExecutionEnded, so that whichever settlement comes
 * first releases everything.
 */
using Telsaren.Compiler;
using Telsaren.WorkerProtocol;

namespace Telsaren.VM;

public static class ExecutionEvents
{
    /// <summary>
    /// Raise looks up the event field on the source object and returns quietly when it is absent or
    /// not an array; otherwise each handler in the snapshot runs in array order with the same
    /// arguments, and its owned result is released straight away.
    /// </summary>
    public static void Raise(
        ITelsarenExecution execution,
        Value source,
        string owner,
        string name,
        ReadOnlySpan<Value> arguments)
    {
        execution.AssertOwner();
        if (!source.IsObject)
        {
            throw new ArgumentException("An event source must be an object.", nameof(source));
        }

        // The field name is built by EventRuntimeNames.EventField(owner, name), so owner and name
        // must match the values used when the handlers were stored.
        if (!source.AsObject.TryGetField(EventRuntimeNames.EventField(owner, name), out var container) ||
            !container.IsArray)
        {
            return;
        }

        // Handler invocation and removal may mutate the container. A handler
        // removed during one dispatch still participates in that dispatch.
        var handlers = container.AsArray.ToArray();
        // The source and every snapshotted handler are retained before any handler runs, so a
        // handler that removes another handler or drops the source cannot free a value this
        // dispatch still needs.
        execution.RetainValue(source);
        var retained = 0;
        try
        {
            // retained counts the handlers retained so far; if RetainValue throws partway, the
            // finally releases only those, e.g. a failure at index 2 of 4 releases indices 1 and
            // 0.
            for (; retained < handlers.Length; retained++)
            {
                execution.RetainValue(handlers[retained]);
            }

            // An exception from a handler ends the dispatch and later handlers are skipped, but
            // the finally still releases the handlers and the source.
            foreach (var handler in handlers)
            {
                var result = execution.InvokeEventHandlerOwned(source, handler, arguments);
                execution.ReleaseValue(result);
            }
        }
        finally
        {
            while (retained > 0) execution.ReleaseValue(handlers[--retained]);
            execution.ReleaseValue(source);
        }
    }
}

// Adapter from public API values to VM's private runtime value representation.
public sealed class VmExecutionAdapter : ITelsarenExecution
{
    // Callback delivery preserves the caller of the event raiser and stops
    // with the VM's exit code when a stop was requested.
    public Value InvokeEventCallbackOwned(Value source, Value handler, ReadOnlySpan<Value> arguments)
    {
        // The stop check comes before any work, so no handler starts once a stop is pending.
        AssertOwner();
        if (_vm.IsStopRequested) throw new QuitException(_vm.ExitCode);

        // The span is copied to an array because a span cannot be captured by the lambda below.
        var args = arguments.ToArray();
        var result = _vm.InvokeNativeCallbackPreservingCaller(
            () => InvokeEventHandlerOwned(source, handler, args));
        if (!_vm.IsStopRequested) return result;

        // A stop requested while the handler ran discards its owned result before throwing, so the
        // retained value is not leaked.
        ReleaseValue(result);
        throw new QuitException(_vm.ExitCode);
    }

    // Invoke a handler; a bound method runs with its receiver as the event self.
    public Value InvokeEventHandlerOwned(Value source, Value handler, ReadOnlySpan<Value> arguments)
    {
        AssertOwner();
        // Arguments, handler and source are retained for the length of the call, so script code
        // that drops them cannot free them mid-call; the finally releases them in reverse order of
        // retention.
        var args = arguments.ToArray();
        RetainValue(source);
        RetainValue(handler);
        var retained = 0;
        try
        {
            for (; retained < args.Length; retained++) RetainValue(args[retained]);
            Value result;
            // For a bound method, the VM's event self is switched to the bound receiver, while
            // source is passed as InvokeMethod's receiver argument; the inner finally restores the
            // saved event self even when the method throws.
            if (handler.IsBoundMethod)
            {
                var bound = handler.AsBoundMethod;
                var saved = _vm.SaveAndSetEventSelf(bound.Receiver);
                try { result = _vm.InvokeMethod(bound.Method, source, args); }
                finally { _vm.RestoreEventSelf(saved); }
            }
            else result = _vm.CallFromNative(handler, args);

            // The result is retained before the finally runs, so the caller owns one reference to
            // it, and the releases that follow only undo this method's own retains.
            RetainValue(result);
            return result;
        }
        finally
        {
            while (retained > 0) ReleaseValue(args[--retained]);
            ReleaseValue(handler);
            ReleaseValue(source);
        }
    }

    private VM _vm;
    /// <summary>
    /// Both delegates stay null until the matching Configure method is called, and until then
    /// GetCancellationToken and CreateCancellationToken throw InvalidOperationException.
    /// </summary>
    private Func<Value, CancellationToken> _cancellationProvider;
    private Func<CancellationToken, Value> _cancellationFactory;

    public VmExecutionAdapter(VM vm)
    {
        _vm = vm;
    }

    public void ConfigureCancellationProvider(Func<Value, CancellationToken> provider) =>
        _cancellationProvider = provider;

    public void ConfigureCancellationFactory(Func<CancellationToken, Value> factory) =>
        _cancellationFactory = factory;

    public Value CreateCancellationToken(CancellationToken token)
    {
        AssertOwner();
        return (_cancellationFactory ?? throw new InvalidOperationException(
            "Cancellation tokens are not registered.")).Invoke(token);
    }

    public void DiscardError(Exception error)
    {
        AssertOwner();
        if (error is RuntimeError runtime) _vm.DiscardNativeDiagnostic(runtime);
    }

    public CancellationToken GetCancellationToken(Value token)
    {
        AssertOwner();
        // Nothing maps to CancellationToken.None without consulting the provider, so that case
        // works even when no provider is registered.
        return token.IsNothing ? CancellationToken.None :
            (_cancellationProvider ?? throw new InvalidOperationException(
                "Cancellation tokens are not registered.")).Invoke(token);
    }

    public ILocalisationProvider LocalisationProvider => _vm.LocalisationProvider;
    public string ResourceRootDirectory => _vm.ResourceRootDirectory;
    public WorkerRuntimeConfiguration WorkerRuntimeConfiguration => _vm.WorkerRuntimeConfiguration;
    public string AppName => _vm.AppName;
    public string AppBundleIdentifier => _vm.AppBundleIdentifier;
    public string[] AppSupportedLocaleIdentifiers => _vm.AppSupportedLocaleIdentifiers;
    public int AppMajorVersion => _vm.AppMajorVersion;
    public int AppMinorVersion => _vm.AppMinorVersion;
    public int AppPatchVersion => _vm.AppPatchVersion;
    public Func<bool> IsDarkModeProvider => _vm.IsDarkModeProvider;
    public string TelsarenVersion => _vm.TelsarenVersion;
    public bool IsDebuggerAttached => _vm.Debugger is not null;
    public long TotalAllocationCount => _vm.TotalAllocationCount;
    public IBlockingOperationScheduler BlockingOperationScheduler
        => _vm.BlockingOperationScheduler;
    /// <summary>
    /// Each read builds a new wrapper around the VM's bridge, or returns null when the VM has none.
    /// </summary>
    public IExecutionMemoryBlockBridge BufferBridge =>
        _vm.MemoryBlockBridge is { } bridge
            ? new LegacyBufferBridge(_vm, bridge) : null;

    public void Quit(int exitCode)
    {
        AssertOwner();
        throw new QuitException(exitCode);
    }

    public void RegisterNativeFinalizer(TelsarenInstance instance, Action<ITelsarenExecution, TelsarenInstance> finalizer)
    {
        AssertOwner();
        // The wrapper ignores the first argument the VM supplies and always passes this adapter to
        // the finalizer.
        _vm.RegisterNativeFinalizer(instance, (_, target) => finalizer(this, target));
    }

    public Value CreateCompletedTask(Value result)
    {
        AssertOwner();
        var task = _vm.CreateTaskForHost();
        // The result is retained before it is passed to Complete, the same order PostResult uses.
        RetainValue(result);
        task.Complete(result);
        return Value.Task(task);
    }

    public Value CreateNativeInstance(string typeName)
    {
        AssertOwner();
        var type = FindRuntimeClass(typeName) ??
            throw new InvalidOperationException($"Native class '{typeName}' is not registered.");
        return Value.Obj(_vm.CreateInstanceWithDefaults(type));
    }

    public void AssertOwner()
    {
        // Only the thread is checked; a stopped or ended VM still passes this check.
        if (!_vm.IsOnVmThread)
            throw new InvalidOperationException("Native execution requires the execution owner thread.");
    }

    public string GetCurrentMethodName()
    {
        AssertOwner();
        return _vm.GetCurrentMethodName();
    }

    public TelsarenClass FindRuntimeClass(string name)
    {
        AssertOwner();
        // Returns null both when the global is missing and when it is not a class.
        return _vm.TryGetGlobal(name, out var value) && value.IsClass ? value.AsClass : null;
    }

    public Value CreateIntrospectionDescriptor(string typeName, ReadOnlySpan<Value> ownedEdges = default)
    {
        AssertOwner();
        // Only these five names are accepted, and each must also be registered as a global class.
        if (typeName is not ("TypeInfo" or "MethodInfo" or "PropertyInfo" or "FieldInfo" or "ParameterInfo"))
            throw new ArgumentException("An introspection descriptor type is required.", nameof(typeName));
        var type = FindRuntimeClass(typeName) ??
            throw new InvalidOperationException($"Introspection class '{typeName}' is not registered.");
        // The descriptor is built before any edge is retained; if a retain or TrackInstance
        // throws, the catch releases exactly the edges retained so far, which is all of them when
        // TrackInstance is the call that fails.
        var edges = ownedEdges.ToArray();
        var descriptor = new IntrospectionDescriptor(type, edges);
        var retained = 0;
        try
        {
            for (; retained < edges.Length; retained++) RetainValue(edges[retained]);
            _vm.TrackInstance(descriptor);
            return Value.Obj(descriptor);
        }
        catch
        {
            while (retained > 0) ReleaseValue(edges[--retained]);
            throw;
        }
    }

    public Value InvokeOwned(Value callable, ReadOnlySpan<Value> arguments)
    {
        AssertOwner();
        // The result is retained for native storage, so the caller must release it.
        var result = _vm.CallFromNative(callable, arguments.ToArray());
        _vm.RetainValueForNativeStorage(result);
        return result;
    }

    public ExecutionCallableSignature GetCallableSignature(Value callable)
    {
        AssertOwner();
        // The function is taken from a bound method, a closure or a plain function; any other
        // value yields a null signature.
        TelsarenFunction function = callable.IsBoundMethod
            ? callable.AsBoundMethod.Method.Function
            : callable.IsClosure ? callable.AsClosure.Function : callable.IsFunction ? callable.AsFunction : null;
        if (function is null) return null;
        var parameterTypes = function.ParameterTypeNames ?? [];
        // A signature is only built when the type names cover every parameter: arity 2 with no
        // type names gives an empty list, 0 differs from 2, and the result is null, while arity 0
        // with no names yields an empty parameter list.
        if (parameterTypes.Length != function.Arity) return null;
        return new(
            parameterTypes.ToArray(),
            function.ReturnTypeName,
            function.IsAsync,
            function.HasParamArray,
            function.ParameterFlags?.Any(static flags => (flags & 4) != 0) ?? false,
            function.GenericTypeParameterNames is { Length: > 0 });
    }

    public Value InvokeCallbackOwned(Value callable, ReadOnlySpan<Value> arguments)
    {
        AssertOwner();
        var result = _vm.InvokeCallableFromNativePreservingCaller(callable, arguments.ToArray());
        _vm.RetainValueForNativeStorage(result);
        return result;
    }

    public Value InvokeMemberOwned(Value receiver, string name, ReadOnlySpan<Value> arguments)
    {
        AssertOwner();
        // Route through the VM's named-member dispatch.
        var result = _vm.InvokeByName(receiver, name, arguments);
        _vm.RetainValueForNativeStorage(result);
        return result;
    }

    public Value ConstructOwned(TelsarenClass type, ReadOnlySpan<Value> arguments)
    {
        AssertOwner();
        var result = _vm.CreateInstanceFromNative(type, arguments.ToArray());
        _vm.RetainValueForNativeStorage(result);
        return result;
    }

    public Value CreateArray(ReadOnlySpan<Value> values)
    {
        AssertOwner();
        // The span is copied into a new list, so later changes to the caller's buffer do not reach
        // the array.
        return _vm.CreateArray(values.ToArray().ToList());
    }

    public Value CreateDictionary(int capacity, bool caseSensitive)
    {
        AssertOwner();
        return _vm.CreateDictionary(capacity, caseSensitive);
    }

    public Value CreateSplitArray(string source, string separator)
    {
        AssertOwner();
        return _vm.CreateSplitArray(source, separator);
    }

    public Value CreateIterator(IEnumerator<Value> enumerator, Value source)
    {
        AssertOwner();
        return _vm.CreateIterator(enumerator, source);
    }

    public Value CreateKeyValuePair(Value key, Value value)
    {
        AssertOwner();
        return _vm.CreateKeyValuePair(key, value);
    }

    public void RetainValue(Value value)
    {
        AssertOwner();
        _vm.RetainValueForNativeStorage(value);
    }

    public void ReleaseValue(Value value)
    {
        AssertOwner();
        _vm.ReleaseValueFromNativeStorage(value);
    }

    public void SetByRefValueFromNative(Value reference, Value value)
    {
        AssertOwner();
        _vm.SetByRefValueFromNative(reference, value);
    }

    public string StringifyValue(Value value)
    {
        AssertOwner();
        return _vm.StringifyValue(value);
    }

    public void SendOutput(string text)
    {
        AssertOwner();
        _vm.SendOutput(text);
    }

    public void SendErrorOutput(string text)
    {
        AssertOwner();
        _vm.SendErrorOutput(text);
    }

    public string ReadInput()
    {
        AssertOwner();
        // A missing input callback, or one that returns null, yields an empty string.
        return _vm.OnInput?.Invoke() ?? "";
    }

    public IExecutionNativeCallbacks CreateNativeCallbacks(Action cleanup = null)
    {
        AssertOwner();
        // Queued actions are posted to the VM callback queue and always reported as accepted; the
        // queue is disposed when execution ends, and its last delegate unhooks that same handler.
        var queue = new NativeCallbackQueue(this, action =>
        {
            _vm.EnqueueCallback(_ => action());
            return true;
        }, cleanup, queue => _vm.ExecutionEnded -= queue.Dispose);
        _vm.ExecutionEnded += queue.Dispose;
        return queue;
    }

    public IExecutionNativeOperation BeginNativeOperation(ReadOnlySpan<Value> inputs = default, Action cleanup = null)
    {
        AssertOwner();
        return new NativeOperation(_vm, this, inputs, cleanup);
    }

    public RuntimeMetadataCatalog MethodCatalog
    {
        get
        {
            AssertOwner();
            // A new catalog is captured from the VM's source compilation catalog on every read.
            return RuntimeMetadataCatalog.Capture(_vm.SourceCompilationCatalog);
        }
    }

    public IReadOnlyList<ExecutionMethodMetadata> GetRuntimeMethods(
        TelsarenClass type,
        bool shared,
        bool declaredOnly)
    {
        AssertOwner();
        // With declaredOnly, a method is dropped only when the superclass maps the same name to
        // the very same closure; e.g. an override stored as a new closure under an inherited name
        // is still listed.
        var methods = shared ? type.SharedMethods : type.Methods;
        var parentMethods = shared ? type.Superclass?.SharedMethods : type.Superclass?.Methods;
        return methods.Where(pair =>
                !declaredOnly ||
                parentMethods is null ||
                !parentMethods.TryGetValue(pair.Key, out var inherited) ||
                !ReferenceEquals(inherited, pair.Value))
            .Select(pair => DescribeMethod(pair.Key, pair.Value, shared))
            .ToArray();
    }

    internal ExecutionMethodMetadata DescribeMethod(string runtimeName, TelsarenClosure closure, bool shared)
    {
        var function = closure.Function;
        // The closure is both the invocation handle and the single owned edge, so keeping
        // OwnedEdges retained keeps the handle usable.
        return new ExecutionMethodMetadata(
            this, closure, runtimeName, function.Arity, shared, function.IsAsync,
            function.ReturnTypeName, function.ParameterNames,
            function.ParameterTypeNames, function.ParameterFlags, new[] { Value.Closure(closure) });
    }

    public IReadOnlyList<ExecutionMethodMetadata> GetRuntimeNativeSharedMethods(TelsarenClass type)
    {
        AssertOwner();
        var methods = type.NativeMethods;
        // Native methods are described as shared and not async with no names, types or flags, so
        // their parameter lists are empty whatever Arity says; a null NativeMethods map yields an
        // empty list.
        return methods?.Select(pair => new ExecutionMethodMetadata(
            this, pair.Value, pair.Key, pair.Value.Arity, true, false, null, null, null, null,
            isNative: true)).ToArray() ?? [];
    }

    public Value InvokeMetadataMethodOwned(
        ExecutionMethodMetadata method, Value receiver, ReadOnlySpan<Value> arguments)
    {
        AssertOwner();
        // Metadata created by another adapter is rejected, because its handle belongs to a
        // different VM.
        if (!ReferenceEquals(method.Owner, this))
            throw new RuntimeError("Method metadata belongs to another execution.",
                SourceLocation.None, ErrorCategory.TypeMismatch);
        // A closure runs with the given receiver, while a native function receives only the
        // arguments and ignores the receiver.
        var result = method.Handle switch
        {
            TelsarenClosure closure => _vm.InvokeMethod(closure, receiver, arguments.ToArray()),
            NativeFunction native => native.Function(_vm, arguments.ToArray()),
            _ => throw new RuntimeError("Invalid method invocation handle.",
                SourceLocation.None, ErrorCategory.TypeMismatch),
        };
        // As with the other owned calls, the result is retained and the caller must release it.
        RetainValue(result);
        return result;
    }

    internal IBuiltInApiCatalog SourceCatalog => _vm.SourceCompilationCatalog;

    public Value ReadMetadataPropertyOwned(Value receiver, string name)
    {
        AssertOwner();
        var result = _vm.ReadPropertyForHost(receiver, name);
        RetainValue(result);
        return result;
    }

    public void WriteMetadataProperty(Value receiver, string name, Value value)
    {
        AssertOwner();
        // Unlike the read path, the write goes through the VM stack: receiver and then value are
        // pushed before SetPropertyValue, which takes only the name.
        _vm.Push(receiver);
        _vm.Push(value);
        _vm.SetPropertyValue(name);
    }

    public bool SatisfiesMetadataType(Value value, string typeName)
    {
        AssertOwner();
        return _vm.IsValueSatisfyingRuntimeType(value, typeName);
    }

    public void SetMetadataField(TelsarenInstance instance, string name, Value value, bool shared)
    {
        AssertOwner();
        // A shared write targets the instance's class, so it is seen by every instance of that
        // class.
        if (shared) _vm.SetSharedFieldValue(instance.Class, name, value);
        else _vm.SetInstanceFieldValue(instance, name, value);
    }

    private sealed class LegacyBufferBridge(VM vm, IMemoryBlockBridge bridge) : IExecutionMemoryBlockBridge
    {
        public bool TryGetBytes(Value value, out byte[] bytes) =>
            bridge.TryGetBytes(value, out bytes);

        public Value CreateBuffer(ITelsarenExecution execution, byte[] data, bool copy)
        {
            // The execution identity is checked before the thread, so a buffer request made for
            // another execution fails even on the right thread.
            if (!ReferenceEquals(execution, vm.NativeExecution))
                throw new InvalidOperationException("A buffer belongs to its execution.");

            execution.AssertOwner();
            return bridge.CreateBuffer(vm, data, copy);
        }
    }

    // Owns a pending host operation's task, retained inputs and cleanup. The
    // queued owner action is the final guard against execution end racing them.
    private sealed class NativeOperation : IExecutionNativeOperation
    {
        private readonly VM _vm;
        private readonly ITelsarenExecution _execution;
        private readonly TelsarenTask _task;
        private readonly Value[] _inputs;
        private readonly Action _cleanup;
        private readonly NativeCompletionQueue _queue;
        /// <summary>
        /// Set on the first Settle and never cleared, so the task is completed, faulted or
        /// cancelled at most once.
        /// </summary>
        private bool _finished;

        internal NativeOperation(VM vm, ITelsarenExecution execution, ReadOnlySpan<Value> inputs, Action cleanup)
        {
            _vm = vm; _execution = execution; _cleanup = cleanup; _inputs = inputs.ToArray();
            // Posted actions run later on the VM thread through its callback queue; the delegate
            // always reports the post as accepted.
            _queue = new(action => { _vm.EnqueueCallback(_ => action()); return true; });
            var retained = 0;
            try
            {
                // Inputs are retained first, then the task is created and retained, the pending
                // async operation registered and End hooked; if a step throws, the retained inputs
                // are released, cleanup runs and the exception is rethrown.
                for (; retained < _inputs.Length; retained++) execution.RetainValue(_inputs[retained]);
                _task = vm.CreateTaskForHost();
                execution.RetainValue(Value.Task(_task));
                vm.RegisterPendingAsyncOp();
                vm.ExecutionEnded += End;
            }
            catch
            {
                while (retained > 0) execution.ReleaseValue(_inputs[--retained]);
                Cleanup();
                throw;
            }
        }

        /// <summary>
        /// The task value is not retained for the caller, who must retain it to keep it beyond the
        /// operation's lifetime.
        /// </summary>
        public Value BorrowedTask { get { _execution.AssertOwner(); return Value.Task(_task); } }

        /// <summary>
        /// The result is created and retained only when the queued action runs on the owner thread,
        /// and it is skipped entirely if the operation has already settled.
        /// </summary>
        public bool PostResult(Func<ITelsarenExecution, Value> createResult, Action discard = null) =>
            _queue.Post(() => Settle(() =>
            { var value = createResult(_execution); _execution.RetainValue(value); _task.Complete(value); }), discard);

        public bool PostFailure(RuntimeError error) => _queue.Post(() =>
            Settle(() => _vm.FaultTaskOwned(_task, error)));
        public bool PostCancellation() => _queue.Post(() => Settle(_task.Cancel));
        /// <summary>
        /// Cancel and Fail settle at once on the calling thread, which Settle requires to be the
        /// owner.
        /// </summary>
        public void Cancel() => Settle(_task.Cancel);
        public void Fail(RuntimeError error) => Settle(() => _vm.FaultTaskOwned(_task, error));

        private void Settle(Action settle)
        {
            _execution.AssertOwner();
            // Later posts, Cancel, Fail or End calls become no-ops once the operation has settled.
            if (_finished) return;
            _finished = true;
            try
            {
                // A RuntimeError thrown while the task is still Running faults the task instead of
                // escaping; otherwise the error propagates, but the finally still releases
                // everything.
                try { settle(); }
                catch (RuntimeError error) when (_task.State == TaskState.Running)
                {
                    _vm.FaultTaskOwned(_task, error);
                }
            }
            finally { Release(); }
        }

        private void End()
        {
            // End runs from the ExecutionEnded event, so any failure while cancelling is swallowed
            // rather than thrown into the VM's shutdown.
            try { Settle(_task.Cancel); }
            catch { }
        }

        private void Release()
        {
            // The queue is closed and End unhooked before cleanup runs, and the finally still
            // releases the inputs and the task and completes the pending operation if cleanup
            // throws.
            _queue.Close();
            _vm.ExecutionEnded -= End;
            try { Cleanup(); }
            finally
            {
                foreach (var value in _inputs) _execution.ReleaseValue(value);
                _execution.ReleaseValue(Value.Task(_task));
                _vm.CompletePendingAsyncOp();
            }
        }

        private void Cleanup()
        {
            // Cleanup exceptions are swallowed, both here and on the constructor's failure path.
            try { _cleanup?.Invoke(); }
            catch { }
        }
    }
}
