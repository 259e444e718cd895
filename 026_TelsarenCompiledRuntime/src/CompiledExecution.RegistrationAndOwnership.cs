/*
 * Holds the registration tables and reference-count ownership rules for one compiled execution,
 * along with the path generated code takes to invoke a compiled method. Nearly every public entry
 * point first calls Check, which ties the execution to the thread that constructed it and turns a
 * pending stop into a CompiledStopException. RegisterClass and Register fill the class and method
 * tables, undoing partial work when a step throws. RetainValue and ReleaseValue adjust heap
 * reference counts and queue objects for destruction when their count reaches zero; Drain
 * processes that queue. InvokeBody validates a call, retains its arguments and receiver, runs the
 * body inside a frame, and releases whatever the body did not take over.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Telsaren.CompiledRuntime;

/// <summary>
/// Mutable execution cell passed through generated code.
/// </summary>
public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry,
    IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry,
    IDisposable, IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry,
    IExecutionDoubleUnaryRegistry
{
    private readonly Dictionary<CompiledTask, AsyncInvocation> _asyncInvocations = new();
    private readonly HashSet<Frame> _asyncFrames = [];
    private readonly HashSet<CompiledTask> _nativeTasks = [];
    private readonly ConcurrentQueue<Action> _continuations = new();
    private readonly ConcurrentQueue<Action> _resumptions = new();
    /// <summary>
    /// Signalled by StopForTeardown under _admission so that a thread waiting on it wakes once a
    /// stop is requested; the signal is not sent once _disposed is true.
    /// </summary>
    private readonly AutoResetEvent _continuationReady = new(false);
    /// <summary>
    /// Lock object taken by StopForTeardown while it sets _stopRequested and signals
    /// _continuationReady.
    /// </summary>
    private readonly object _admission = new();
    private bool _acceptingCallbacks = true;
    private readonly HashSet<NativeCallbackQueue> _nativeCallbacks = [];
    /// <summary>
    /// Thread id captured when the instance is constructed; AssertOwner compares each call against
    /// it, so only that thread may use the execution.
    /// </summary>
    private readonly int _owner = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Keyed by exact method Identity; Register separately rejects case-insensitive clashes of
    /// Kind, declaring type and runtime name.
    /// </summary>
    private readonly Dictionary<string, CompiledMethod> _methods = new(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive by class name, so registering "Foo" after "FOO" makes Add throw, and
    /// RegisterClass then rolls back.
    /// </summary>
    private readonly Dictionary<string, TelsarenClass> _classes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<TelsarenClass> _activeClassTypes = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Default values of declared fields, keyed by class and upper-invariant field name, filled by
    /// RegisterClass and removed by its rollback.
    /// </summary>
    private readonly Dictionary<(TelsarenClass Type, string Name), Value> _classDefaults = new();
    /// <summary>
    /// Registered class names that are not active; InvokeBody rejects these as generic type
    /// arguments.
    /// </summary>
    private readonly HashSet<string> _inactiveClasses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Identities of registered methods that are not active; RequireMethod reports calls to them as
    /// undefined members.
    /// </summary>
    private readonly HashSet<string> _inactiveMethods = new(StringComparer.Ordinal);
    private readonly Dictionary<NativeMemberKey, NativeEntry> _natives = new(NativeMemberKeyComparer.Instance);
    private readonly HashSet<string> _nativeSetterNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stack of active generated frames; the current frame is always the last element, and readers
    /// fall back to the passed receiver when it is empty.
    /// </summary>
    private readonly List<Frame> _frames = [];
    private readonly Stack<Frame> _spareFrames = new();
    private readonly Dictionary<string, List<Action<TelsarenInstance>>> _finalizers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Default call depth limit.
    /// </summary>
    private int _maximumDepth = 128;
    public int MaxTrackedObjects { get; set; } = 1_000_000;
    /// <summary>
    /// Weak table, so per-instance finaliser lists do not keep their instances alive.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, List<Action<ITelsarenExecution, TelsarenInstance>>> _instanceFinalizers = new();
    private readonly HashSet<string> _debugTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Value> _debugResults = [];
    private readonly Dictionary<CompiledMethod, string[]> _dispatchParameters = new();
    private readonly Dictionary<RuntimeError, ErrorRoots> _errors = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, GlobalSlot> _globalSlotsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<GlobalSlot> _globalSlots = [];
    public string AppName { get; set; } = "";
    public string AppBundleIdentifier { get; set; } = "";
    private string[] _supportedLocaleIdentifiers = [];
    private string _telsarenVersion = DefaultTelsarenVersion;
    public RuntimeMetadataCatalog MethodCatalog { get; private set; } = RuntimeMetadataCatalog.Empty;
    private readonly Dictionary<(TelsarenClass Type, bool Shared), DispatchTable> _dispatchTables = new();
    private readonly Dictionary<NativeEntry, NativeCallable> _nativeCallables = new(ReferenceEqualityComparer.Instance);
    private NativeSite[] _nativeSites = [];
    private PluginNativeSite[] _pluginNativeSites = [];
    private ObjectNativeSite[] _objectNativeSites = [];
    private readonly Dictionary<string, Func<long, long, long>> _integerBinaries =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Func<double, Value>> _doubleUnaries =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Value[]> _nativeArgumentBuffers = [];
    private readonly Dictionary<string, Value> _globals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _globalBindings = new(StringComparer.Ordinal);
    private readonly HashSet<CompiledOwnedValue> _roots = [];
    private readonly HashSet<string> _pluginClasses = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pluginNativeMethods = new(StringComparer.Ordinal);
    private CompiledExecution.SourceSite[] _sourceSites = Array.Empty<CompiledExecution.SourceSite>();
    /// <summary>
    /// Weak tables keyed by language instances, so these native objects do not keep the instances
    /// alive.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, CancellationTokenSource> _cancellationSources = new();
    private readonly ConditionalWeakTable<TelsarenInstance, TokenState> _cancellationTokens = new();
    private readonly ConditionalWeakTable<TelsarenInstance, SemaphoreSlim> _semaphores = new();
    private readonly Dictionary<CompiledTask, Action> _nativeCleanups = new();
    private readonly HashSet<string> _workerIdentifiers = new(StringComparer.OrdinalIgnoreCase);

    public CompiledExecution()
    {
        // Created first because RegisterClass calls _arc.MarkPermanent for every built-in class
        // registered below.
        _arc = new ArcManager(this);
        RegisterClass(new TelsarenClass("Object"));
        RegisterClass(new TelsarenClass("Array") { IsAbstract = true });
        RegisterClass(new TelsarenClass("Iterable") { IsAbstract = true, IsInterface = true });
        RegisterClass(new TelsarenClass("Iterator") { IsAbstract = true, IsInterface = true });
        var hashSet = new TelsarenClass("HashSet");
        // Iterable must already be registered for RequireClass to find it, and the interface is
        // added before the HashSet class itself is registered.
        hashSet.Interfaces.Add(RequireClass("Iterable"));
        RegisterClass(hashSet);
        RegisterClass(new TelsarenClass("CriticalSection"));
        RegisterRuntimeTypeClasses();
        RegisterExceptionClasses();
        RegisterWorkerClasses();
        RegisterLlmLibraryClasses();
        RegisterTaskMethods();
        RegisterSynchronisationMethods();
        RegisterApplicationClasses();
    }

    /// <summary>Sanitised method name of the topmost active generated frame.
    /// Empty when there are no frames.</summary>
    public string GetCurrentMethodName()
    {
        // Also enforces the owner thread and disposal checks, so a stopped execution throws here
        // rather than returning a name.
        Check();
        return _frames.Count == 0
            ? ""
            : Telsaren.VM.RuntimeError.SanitiseInternalNames(_frames[^1].Method.DisplayName);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AssertOwner()
    {
        // Cheap guard with no disposal or stop check, used by the retain and release paths that
        // must still work while finalising.
        if (_owner != Environment.CurrentManagedThreadId)
        {
            throw new InvalidOperationException("Native execution requires the execution owner thread.");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Check()
    {
        // Runs in order: owner thread, disposal, debugger stop, then the stop flag.
        AssertOwner();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A stop requested through the debugger is turned into a normal stop request, except while
        // finalisers are running (_finalising nonzero).
        if (_finalising == 0 && Debugger?.IsStopRequested == true)
        {
            RequestStop();
        }
        // Stop is not raised while _finalising is nonzero, so finalisation can finish its work
        // before the stop takes effect.
        if (StopRequested && _finalising == 0)
        {
            throw new CompiledStopException();
        }
    }

    public void RequestStop()
    {
        // Sets the local stop flag before forwarding the request to the debugger.
        StopForTeardown();
        Debugger?.RequestStop();
    }

    private void StopForTeardown()
    {
        lock (_admission)
        {
            _stopRequested = true;
            // Wakes any thread blocked on _continuationReady so it can observe the stop.
            if (!_disposed) { _continuationReady.Set(); }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSourcePoint(SourceLocation location)
    {
        AssertOwner();
        SetCheckedSourcePoint(location);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SetCheckedSourcePoint(SourceLocation location)
    {
        // A location can only be attached to a generated frame, so calling this with no frames is
        // an error rather than a silent no-op.
        if (_frames.Count == 0)
        {
            throw new InvalidOperationException("A source point requires an active generated frame.");
        }
        _frames[^1].Location = location;
    }

    public void RegisterClass(TelsarenClass type, bool active = true)
    {
        Check();
        // Compiled classes carry their behaviour as registered CompiledMethods; a type with
        // bytecode methods is rejected before any state changes.
        if (type.Methods.Count != 0 || type.SharedMethods.Count != 0)
        {
            throw new ArgumentException("Compiled classes cannot contain bytecode methods.",
                nameof(type));
        }
        // Snapshot taken so the rollback releases exactly the values that were retained here.
        var fieldValues = type.DeclaredFields.Values.Concat(type.SharedFields.Values).ToArray();
        RetainAll(fieldValues);
        // Stays false when _classes.Add throws on a duplicate name; the tables are then untouched
        // and only the field values need releasing.
        bool added = false;
        try
        {
            _classes.Add(type.Name, type);
            added = true;
            foreach (var (name, value) in type.DeclaredFields)
            {
                _classDefaults.Add((type, name.ToUpperInvariant()), value);
            }
            if (!active)
            {
                _inactiveClasses.Add(type.Name);
            }
            // Permanent objects are skipped by RetainValue and Release, so class objects are never
            // reference counted.
            _arc.MarkPermanent(type);
            if (active)
            {
                // Only active classes become reachable as globals; an inactive class is registered
                // but kept out of the active set and the globals.
                _activeClassTypes.Add(type);
                DefineClassGlobal(type);
            }
        }
        catch
        {
            // Undoes the table changes in the order they were made, then releases the retained
            // field values and rethrows the original exception.
            if (added)
            {
                _classes.Remove(type.Name);
                foreach (var name in type.DeclaredFields.Keys)
                {
                    _classDefaults.Remove((type, name.ToUpperInvariant()));
                }
                if (!active) { _inactiveClasses.Remove(type.Name); }
                _activeClassTypes.Remove(type);
            }
            foreach (var value in fieldValues) { ReleaseValue(value); }
            throw;
        }
    }

    public void Register(CompiledMethod method, bool active = true)
    {
        Check();
        // Members can only be attached to a class already present in _classes, so classes must be
        // registered before their methods.
        if (method.DeclaringType != null && !_classes.ContainsKey(method.DeclaringType))
        {
            throw new ArgumentException("Unknown declaring type '" + method.DeclaringType + "'.",
                nameof(method));
        }
        // Closures are exempt; for other kinds this is a linear scan, e.g. an instance method
        // "Area" on "Shape" clashes with an existing instance "AREA" on "shape".
        if (method.Kind != CompiledMethodKind.Closure && _methods.Values.Any(existing =>
            existing.Kind == method.Kind
            && string.Equals(existing.DeclaringType, method.DeclaringType, StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.RuntimeName, method.RuntimeName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Duplicate runtime member '" + method.RuntimeName + "'.",
                nameof(method));
        }
        // Add also throws on a repeated Identity, and nothing is changed before that point.
        _methods.Add(method.Identity, method);
        if (!active) { _inactiveMethods.Add(method.Identity); }
        // Runs after every successful registration so dispatch reflects the new method.
        InvalidateDispatch();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Value CopyOwned(Value borrowed)
    {
        // The caller now owns one more reference to the same value.
        RetainValue(borrowed);
        return borrowed;
    }

    private void RetainAll(ReadOnlySpan<Value> values)
    {
        int retained = 0;
        try
        {
            // The counter marks how many values have been retained, so the catch knows which ones
            // to undo.
            for (; retained < values.Length; retained++)
            {
                RetainValue(values[retained]);
            }
        }
        catch
        {
            // Releases in reverse only those already retained; e.g. with three values where the
            // third throws, indexes 1 and then 0 are released.
            while (retained > 0)
            {
                ReleaseValue(values[--retained]);
            }
            throw;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RetainValue(Value value)
    {
        AssertOwner();
        var heap = value.AsHeapObject;
        // Non-heap values and permanent objects carry no count and are ignored.
        if (heap != null && !heap.IsPermanent)
        {
            // A finalised object cannot be revived by taking a new reference.
            if (heap.IsFinalized) { throw new InvalidOperationException("Cannot retain a finalised language object."); }
            heap.RefCount++;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ReleaseValue(Value value)
    {
        Release(value, false);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Release(Value value, bool collectedEdge)
    {
        AssertOwner();
        var heap = value.AsHeapObject;
        if (heap != null && !heap.IsPermanent && !heap.IsFinalized)
        {
            // The ownership check is skipped for collected edges; otherwise releasing a count that
            // is already zero is an error.
            if (!collectedEdge && heap.RefCount <= 0) { throw new InvalidOperationException("Release requires an owned language reference."); }
            // e.g. a count of 1 drops to 0 and the object is queued; destruction happens later in
            // Drain, not here.
            if (--heap.RefCount <= 0) { _arc.EnqueueForDestruction(heap); }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Drain()
    {
        AssertOwner();
        // Clears the attention flag before draining, so destructions queued while draining set it
        // again.
        _arcAttention = false;
        if (_arc.HasPendingDestructions) { _arc.DrainDestructionQueue(); }
    }

    public void Collect()
    {
        AssertOwner();
        _arcAttention = false;
        // Unlike Drain, this also collects reference cycles before draining.
        _arc.CollectCyclesAndDrain();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SafePoint()
    {
        Check();
        // Drains only when the attention flag is set, keeping the common path to a single check.
        if (_arcAttention) { Drain(); }
    }

    public Value BindOwned(string identity, Value receiver = default,
        ReadOnlySpan<Value> captures = default)
    {
        Check();
        var method = RequireMethod(identity);
        ValidateReceiver(method, receiver);
        // A closure created inside a generated frame takes the current frame's Me as its self
        // value; otherwise the given receiver is used.
        var callable = new CompiledCallable(this, method, receiver, captures,
            CaptureLexicalGenericTypes(method),
            method.Kind == CompiledMethodKind.Closure && _frames.Count != 0
                ? _frames[^1].Me
                : receiver);
        // The callable retains every edge it owns; if tracking then fails, those references are
        // released again before rethrowing.
        RetainAll(callable.OwnedEdges.ToArray());
        try
        {
            _arc.Track(callable);
        }
        catch
        {
            foreach (var value in callable.OwnedEdges) { ReleaseValue(value); }
            throw;
        }
        // The caller receives the reference added by CopyOwned.
        return CopyOwned(Value.Ref(callable));
    }

    public Value Capture(int index)
    {
        Check();
        var callable = _frames.Count == 0 ? null : _frames[^1].Callable;
        // Captures are read only from the callable running in the top frame; negative or
        // out-of-range indexes raise an InvalidArgument error.
        if (callable == null || index < 0 || index >= callable.CaptureCount)
        {
            throw Error("Capture index is not available.", ErrorCategory.InvalidArgument);
        }
        return callable.Capture(index);
    }

    public Value InvokeOwned(Value callable, ReadOnlySpan<Value> arguments)
    {
        Check();
        // Rejects callables from other executions and finalised ones before any reference is
        // taken.
        if (callable.AsHeapObject is not CompiledCallable value || !ReferenceEquals(value.Execution, this)
            || value.IsFinalized)
        {
            throw Error("Value is not a callable belonging to this execution.", ErrorCategory.TypeMismatch);
        }
        // Holds an extra reference for the whole call, so the body cannot destroy the callable it
        // is running from by releasing the last outside reference.
        RetainValue(callable);
        try
        {
            return InvokeBody(value.Method, value.Receiver, arguments, value, false,
                false, null, true, true, false, false, default, default);
        }
        finally
        {
            ReleaseValue(callable);
        }
    }

    public Value InvokeGeneratedOwned(string identity, Value receiver = default,
        ReadOnlySpan<Value> arguments = default, TelsarenClass[]? typeArguments = null)
    {
        Check();
        // Runs a registered method by identity with full receiver and argument validation, and
        // non-exact arity.
        return InvokeBody(RequireMethod(identity), receiver, arguments, null, false, false,
            typeArguments, true, true, false, false, default, default);
    }

    public Value ReadMeOwned(Value receiver)
    {
        Check();
        // Returns an owned copy of the current frame's Me; with no frame, the passed receiver is
        // used.
        return CopyOwned(_frames.Count == 0 ? receiver : _frames[^1].Me);
    }

    public Value ReadMeBorrowed(Value receiver)
    {
        Check();
        // Same lookup as ReadMeOwned but adds no reference, so the caller must not release the
        // result.
        return _frames.Count == 0 ? receiver : _frames[^1].Me;
    }

    public Value ReadClassContextOwned(string fallback)
    {
        Check();
        // Uses the current self only when it is a class value; otherwise the fallback class
        // reference is read.
        return _frames.Count > 0 && _frames[^1].Me.IsClass
            ? CopyOwned(_frames[^1].Me)
            : ReadClassReferenceOwned(fallback);
    }

    private CompiledMethod RequireMethod(string identity)
    {
        if (!_methods.TryGetValue(identity, out var method))
        {
            throw Error("Unknown generated callable '" + identity + "'.", ErrorCategory.General);
        }
        if (_inactiveMethods.Contains(identity))
        {
            // A method without a declaring type is a free function and is reported as an undefined
            // variable.
            if (method.DeclaringType == null)
            {
                throw Error("Undefined variable '" + method.RuntimeName + "'.",
                    ErrorCategory.General);
            }
            // Only the part before the first '/' is shown, e.g. a runtime name "Area/2" is
            // reported as "Area".
            string name = method.RuntimeName.Split('/')[0];
            throw Error(method.Kind == CompiledMethodKind.Shared
                ? $"Class '{method.DeclaringType}' has no shared method '{name}'."
                : "Undefined property '" + name + "'.", ErrorCategory.General);
        }
        return method;
    }

    private Value InvokeBody(CompiledMethod method, Value receiver,
        ReadOnlySpan<Value> arguments, CompiledCallable? callable,
        bool argumentsTransferred = false, bool receiverTransferred = false,
        TelsarenClass[]? typeArguments = null, bool validateArgumentTypes = true,
        bool validateReceiver = true, bool exactArguments = false,
        bool sourceCall = false, Value? eventSource = null, Value? sharedSource = null)
    {
        // Tracks whether this call owns a reference to the arguments, either handed over by the
        // caller or retained below.
        bool value = argumentsTransferred;
        // Same ownership tracking for the receiver.
        bool callableEdge = receiverTransferred;
        bool entered = false;
        bool argumentsOwned = false;
        bool callableEdgeOwned = false;
        try
        {
            Check();
            if (validateReceiver) { ValidateReceiver(method, receiver); }
            // Source calls without explicit type arguments skip the count check; otherwise the
            // count must equal the method's type parameters.
            if (!sourceCall || typeArguments != null)
            {
                int expectedTypeArguments = typeArguments?.Length ?? 0;
                if (method.TypeParameters.Count != expectedTypeArguments)
                {
                    throw Error("Generic method type argument count is inconsistent.", ErrorCategory.General);
                }
            }
            if (typeArguments != null)
            {
                foreach (var typeArgument in typeArguments)
                {
                    // Each type argument must be the exact instance registered under its name, and
                    // that class must be active.
                    if (typeArgument == null || !_classes.TryGetValue(typeArgument.Name, out var active)
                        || !ReferenceEquals(typeArgument, active) || _inactiveClasses.Contains(typeArgument.Name))
                    {
                        throw Error("Generic type argument must belong to this execution and be initialised.",
                            ErrorCategory.TypeMismatch);
                    }
                }
            }
            bool argumentCountAccepted = exactArguments
                ? arguments.Length == method.ParameterTypes.Count
                : AcceptsArity(method, arguments.Length);
            if (!argumentCountAccepted)
            {
                // e.g. exact mode, or a source call with no optional parameters, reports the exact
                // count; MinimumArity 1 of 3 gives "1 to 3"; a param array gives "at least".
                string arityMessage = exactArguments
                    ? $"Expected {method.ParameterTypes.Count} arguments but got {arguments.Length}."
                    : sourceCall && !method.HasParamArray && method.MinimumArity == method.ParameterTypes.Count
                        ? $"Expected {method.ParameterTypes.Count} arguments but got {arguments.Length}."
                        : !method.HasParamArray
                            ? $"Expected {method.MinimumArity} to {method.ParameterTypes.Count} arguments but got {arguments.Length}."
                            : $"Expected at least {method.MinimumArity} arguments but got {arguments.Length}.";
                throw Error(arityMessage, sourceCall ? ErrorCategory.General : ErrorCategory.General);
            }
            Value[]? contextualArguments = null;
            for (int i = 0; i < arguments.Length; i++)
            {
                // By-reference parameters are never widened.
                if (i < method.ByRefParameters.Count && method.ByRefParameters[i]) { continue; }
                var expected = ArgumentType(method, i);
                var contextual = IntegralValues.Widen(arguments[i], expected);
                if (contextual.Type != arguments[i].Type)
                {
                    // The arguments are copied only when a widening changes a value's type, and
                    // then only once.
                    contextualArguments ??= arguments.ToArray();
                    contextualArguments[i] = contextual;
                }
            }
            if (contextualArguments != null) { arguments = contextualArguments; }
            for (int i = 0; validateArgumentTypes && i < arguments.Length; i++)
            {
                if (!ArgumentMatches(method, i, arguments[i]))
                {
                    throw Error($"Argument {i + 1} requires {ArgumentType(method, i)}.",
                        ErrorCategory.TypeMismatch);
                }
            }
            bool plugin = _pluginNativeMethods.Contains(method.Identity);
            // Plugin natives bypass the depth limit and get no frame; other calls fail on the
            // logical depth plus parked depth or when the thread stack is low.
            if (!plugin && (ActiveLogicalDepth() + _parkedDepth >= MaximumDepth
                || !RuntimeHelpers.TryEnsureSufficientExecutionStack()))
            {
                throw Error("Call depth exceeded.", ErrorCategory.General);
            }
            // If RetainAll throws, it has already undone its own retains and the flag stays false,
            // so the finally block does not release them again.
            if (!value)
            {
                RetainAll(arguments);
                value = true;
            }
            if (!callableEdge)
            {
                RetainValue(receiver);
                callableEdge = true;
            }
            if (method.HasParamArray && !exactArguments)
            {
                // From here on, the packed arguments are the ones the finally block releases.
                arguments = PackParamArrayOwned(method, arguments);
            }
            if (!plugin)
            {
                EnterFrame(method, receiver, callable, typeArguments, eventSource, sharedSource);
                entered = true;
            }
            // Set just before the body runs; when the method owns its slots, the body takes over
            // those references and the finally block leaves them alone.
            argumentsOwned = method.OwnsArgumentSlots;
            callableEdgeOwned = method.OwnsReceiverSlot;
            var result = method.Body(this, receiver, arguments);
            try
            {
                // A stop raised while the body ran surfaces here, and the result is released
                // because the caller will never receive it.
                Check();
                return result;
            }
            catch
            {
                ReleaseValue(result);
                throw;
            }
        }
        catch (RuntimeError error)
        {
            throw CaptureError(error);
        }
        catch (InvalidCastException error)
        {
            // Cast failures inside generated code become TypeMismatch runtime errors carrying the
            // current location.
            throw CaptureError(new RuntimeError(error.Message, CurrentLocation, ErrorCategory.TypeMismatch));
        }
        catch (Exception error) when (error is not IExecutionControlSignal)
        {
            // Records other failures and rethrows them unchanged; execution control signals pass
            // through untouched.
            CaptureBackendFailure(error);
            throw;
        }
        finally
        {
            // The frame is left before any references are released.
            if (entered) { LeaveFrame(); }
            if (callableEdge && !callableEdgeOwned) { ReleaseValue(receiver); }
            if (value && !argumentsOwned) { ReleaseArguments(arguments); }
            // Processes destructions queued by the releases above before control returns to the
            // caller.
            Drain();
        }
    }
}
