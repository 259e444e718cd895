/*
 * Holds the VM's global variable table, object construction paths, instance and collection
 * creation helpers, and property lookup. Globals live in a case-insensitive name dictionary,
 * mirrored into a growable slot array. Compiled chunks cache those slot indexes per constant after
 * a slow-path lookup, so later reads skip the dictionary. Construction runs in stages:
 * PrepareClassForConstruction validates the class and swaps the callee slot for a fresh instance,
 * then a constructor finder runs either a compiled closure or a native function over the same
 * stack window. Every helper that stores a value in a new container, field or snapshot retains it,
 * so ownership stays balanced with the ARC manager.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;

namespace Telsaren.VM;

public partial class VM : IDebugInspection, IDebugExecution
{
    /// <summary>The catalog the launcher used to compile the user's source.
    /// The in-VM <c>Evaluate</c> primitive reuses it so user expressions like
    /// <c>object.GetType()</c> resolve against the same built-in surface the
    /// launcher saw — otherwise the catalog stays empty and every built-in
    /// type method call falls through to "Undefined property". Launchers set
    /// this immediately after constructing the VM.</summary>
    public Telsaren.Compiler.IBuiltInApiCatalog SourceCompilationCatalog { get; set; }
        = Telsaren.Compiler.BuiltInTypeRegistry.Instance;

    // --- Stack & Frames ---
    private readonly Value[] _stack = new Value[65536]; // 64K slots = 2MB stack
    /// <summary>
    /// Fixed call-frame storage; frames are indexed by _fp, so this caps nesting depth at 1024
    /// calls.
    /// </summary>
    private readonly CallFrame[] _frames = new CallFrame[1024];

    // --- Globals ---
    private readonly Dictionary<string, Value> _globals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Slot mirror of _globals: _globalSlotIndex maps a name to its index, and _globalSlotActive
    /// marks which indexes currently hold a defined global; both arrays grow together.
    /// </summary>
    private Value[] _globalSlots = new Value[256]; // fast global access by slot index
    private bool[] _globalSlotActive = new bool[256];
    private readonly Dictionary<string, int> _globalSlotIndex = new(StringComparer.OrdinalIgnoreCase);

    public void DefineGlobal(string name, Value value)
    {
        // The dictionary stays the authority for name lookups; the slot write keeps the fast
        // indexed path in step with it.
        _globals[name] = value;
        SetGlobalSlot(name, value);
    }

    /// <summary>
    /// Sets a global by name, adding it if needed
    /// </summary>
    private void SetGlobalSlot(string name, Value value)
    {
        // A name keeps its slot for the VM's lifetime, even after RemoveGlobal, so redefining it
        // reuses the same index and chunk slot caches stay valid.
        if (!_globalSlotIndex.TryGetValue(name, out int slot))
        {
            slot = _globalSlotCount++;
            if (slot >= _globalSlots.Length)
            {
                // Both arrays double together so an index valid in one is valid in the other; for
                // example, the 257th distinct name takes slot 256 and grows both arrays to 512.
                Array.Resize(ref _globalSlots, _globalSlots.Length * 2);
                Array.Resize(ref _globalSlotActive, _globalSlotActive.Length * 2);
            }
            _globalSlotIndex[name] = slot;
        }
        _globalSlots[slot] = value;
        _globalSlotActive[slot] = true;
    }

    /// <summary>
    /// Syncs the _globals dictionary into the slot array
    /// </summary>
    private void SyncGlobalSlots()
    {
        // Re-running SetGlobalSlot for a name that already has a slot only overwrites its value,
        // so calling this repeatedly does not use up new slots.
        foreach (var kvp in _globals)
        {
            SetGlobalSlot(kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Fast path: try to return a heap object using only _refCount (already verified > 0).
    /// Returns true if the fast path succeeded; false means caller should handle the slow path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReturnHeapObjectFast(Value result, int bp)
    {
        // Non-heap values take the slow path in the caller.
        var ho = result.AsHeapObject;
        if (ho != null)
        {
            // Cooked ARC: the function owns +1. Hand that +1 to the caller,
            // no callee-side retain. Net per-call effect is 0.
            if (ho._refCount - 1 > _sp - bp)
            {
                // The count minus the +1 being handed over must exceed the number of slots from bp
                // up to _sp, so releasing those slots (one reference each) leaves the object
                // alive; for example, refCount 5 with 3 slots gives 4 > 3 and takes the fast path.
                // The frame is popped, its handlers discarded and its slots released before the
                // result goes onto the caller's stack top.
                _fp--;
                DiscardExceptionHandlersAboveFramePointer(_fp);
                ReleaseStackRange(bp);
                _stack[_sp++] = result;
                return true;
            }
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindAndCacheConstructor(TelsarenClass klass, int argCount, Chunk chunk, int errorOffset)
    {
        // Three lookups run in order: the exact "Constructor/<types>" key, a match by argument
        // type names, then any constructor whose arity range accepts argCount.
        string argSignature = BuildArgTypeSignature(argCount);
        TelsarenClosure? constructor = null;

        if (klass.TryGetMethod("Constructor/" + argSignature, out constructor)
            || klass.TryGetMethodByNameAndArgTypes("Constructor", GetArgTypeNameFunc(argCount), argCount, out constructor)
            || klass.TryGetMethodByArityRange("Constructor", argCount, out constructor))
        {
            // -2 marks a class whose constructors are ambiguous at some arity, so once it is set
            // the cache is never filled again and each call re-resolves.
            if (klass.CachedConstructorArity != -2)
            {
                string prefix = "Constructor/";
                bool ambiguous = false;
                // A different constructor key with the same parameter count makes the cache
                // unsafe, because the cache is keyed only by arity.
                foreach (var key in klass.Methods.Keys)
                {
                    if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && key != "Constructor/" + argSignature)
                    {
                        var parameters = key.AsSpan(prefix.Length);
                        // Arity comes from commas in the parameter part of the key:
                        // "Constructor/Integer,String" gives 2, and "Constructor/" gives 0.
                        int arity = parameters.Length == 0 ? 0 : parameters.Count(',') + 1;
                        if (arity == argCount)
                        {
                            ambiguous = true;
                            break;
                        }
                    }
                }

                if (!ambiguous)
                {
                    klass.CachedConstructor = constructor;
                    klass.CachedConstructorArity = argCount;
                }
                else
                {
                    klass.CachedConstructorArity = -2;
                }
            }

            // The class slot below the arguments already holds the new instance from
            // PrepareClassForConstruction, so the closure runs with it as receiver.
            CallClosure(constructor!, argCount, chunk, errorOffset, false, null, false, default);
            return true;
        }

        // No compiled constructor matched, so native constructors are tried on this class and then
        // each superclass, first by type signature, then by bare argument count, then by
        // Object-wildcard signature.
        for (var current = klass; current != null; current = current.Superclass)
        {
            if (_nativeMethods.TryGetValue($"{current.Name}.Constructor/{argSignature}", out var nativeCtor)
                || _nativeMethods.TryGetValue($"{current.Name}.Constructor/{argCount}", out nativeCtor)
                || TryGetOpaqueNativeConstructor(current.Name, argSignature, out nativeCtor))
            {
                // The span starts at the receiver slot, so the native function sees the instance
                // followed by its arguments.
                var args = new ReadOnlySpan<Value>(_stack, _sp - argCount - 1, argCount + 1);
                CallNativeFunction(nativeCtor, args, chunk, errorOffset);
                // Only the arguments are released and popped; the receiver slot stays on the stack
                // as the construction result.
                if (argCount > 0)
                {
                    for (int i = 0; i < argCount; i++)
                        ReleaseValue(_stack[_sp - 1 - i]);
                    _sp -= argCount;
                }
                return true;
            }
        }

        return false;
    }

    private bool TryGetOpaqueNativeConstructor(string typeName, string argumentSignature, out NativeFn constructor)
    {
        string prefix = typeName + ".Constructor/";
        // An empty signature means zero arguments; Split would otherwise produce one empty entry.
        string[] arguments = argumentSignature.Length == 0 ? Array.Empty<string>() : argumentSignature.Split(',');
        constructor = null!;
        int bestObjectCount = int.MaxValue;

        // Picks a native constructor whose parameters match position by position, where "Object"
        // matches any argument type and at least one "Object" is required; exact-only keys are
        // handled by the caller's direct lookups.
        foreach (var (key, fn) in _nativeMethods)
        {
            if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var parameters = key.Substring(prefix.Length).Split(',');
            if (parameters.Length == arguments.Length
                && parameters.Contains("Object", StringComparer.OrdinalIgnoreCase)
                && parameters.Select((parameter, index) =>
                        parameter.Equals("Object", StringComparison.OrdinalIgnoreCase)
                        || parameter.Equals(arguments[index], StringComparison.OrdinalIgnoreCase))
                    .All(match => match))
            {
                int objectCount = parameters.Count(parameter => parameter.Equals("Object", StringComparison.OrdinalIgnoreCase));
                // The fewest wildcards wins, and on a tie the first one enumerated is kept. For
                // arguments "Integer,String", "Object,String" (one wildcard) beats "Object,Object"
                // (two).
                if (objectCount < bestObjectCount)
                {
                    constructor = fn;
                    bestObjectCount = objectCount;
                }
            }
        }

        return constructor != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindAndCallExactConstructor(TelsarenClass klass, string exactConstructorName, int argCount, Chunk chunk, int errorOffset)
    {
        // The caller supplies the full mangled key, so no signature or arity matching is done
        // here.
        if (klass.TryGetMethod(exactConstructorName, out var constructor))
        {
            var fn = constructor.Function;
            bool hasFlaggedParameter = fn.ParameterFlags != null && fn.ParameterFlags.Any(flags => (flags & 4) != 0);
            // The fifth argument is true only when argCount equals the function's declared arity
            // and no parameter carries flag bit 4.
            CallClosure(constructor, argCount, chunk, errorOffset, argCount == fn.Arity && !hasFlaggedParameter, null, false, default);
            return true;
        }

        for (var current = klass; current != null; current = current.Superclass)
        {
            // The native fallback searches the class chain for
            // "<ClassName>.<exactConstructorName>", nearest class first.
            if (_nativeMethods.TryGetValue($"{current.Name}.{exactConstructorName}", out var nativeCtor))
            {
                var args = new ReadOnlySpan<Value>(_stack, _sp - argCount - 1, argCount + 1);
                CallNativeFunction(nativeCtor, args, chunk, errorOffset);
                // As in FindAndCacheConstructor, only the arguments are released; the receiver
                // slot stays as the result.
                for (int i = 0; i < argCount; i++)
                    ReleaseValue(_stack[_sp - 1 - i]);
                _sp -= argCount;
                return true;
            }
        }

        return false;
    }

    private void ConstructInlineValueTypeFromCall(TelsarenClass klass, int argCount, Chunk chunk, int errorOffset)
    {
        // Value types look only in the class's own native methods, keyed by argument count alone;
        // there is no superclass walk or compiled constructor.
        if (klass.NativeMethods == null || !klass.NativeMethods.TryGetValue($"Constructor/{argCount}", out var nativeCtor))
        {
            ThrowRuntimeError(chunk, errorOffset,
                $"Value type '{klass.Name}' has no constructor accepting {argCount} argument(s).");
        }
        else
        {
            // Unlike the object constructors, the span excludes the callee slot, because there is
            // no preallocated instance to pass.
            var args = new ReadOnlySpan<Value>(_stack, _sp - argCount, argCount);
            var result = CallNativeFunction(nativeCtor, args, chunk, errorOffset);
            // Releases the class slot and all arguments, then pushes the returned value in their
            // place.
            ReleaseStackRange(_sp - argCount - 1);
            Push(result);
        }
    }

    // --- Exception Handlers ---
    private readonly ExceptionHandler[] _handlers = new ExceptionHandler[256];

    // --- Imports ---
    private readonly List<string> _importedModules = new();

    // --- Extension Methods: typeName -> (sourceClass, methodName) pairs ---
    private readonly Dictionary<string, List<(TelsarenClass SourceClass, string MethodName)>> _extensionMethods = new(StringComparer.OrdinalIgnoreCase);

    // --- Base component ---
    private readonly Dictionary<string, NativeFn> _nativeMethods = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NativeFn> _nativePropertyGetters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NativeFn> _nativePropertySetters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NativeFn> _nativeIndexGetters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NativeFn> _nativeIndexSetters = new(StringComparer.OrdinalIgnoreCase);
    private TelsarenClass? _exceptionClass;
    private TelsarenClass? _runtimeExceptionClass;
    private TelsarenClass? _divisionByZeroExceptionClass;
    private TelsarenClass? _indexOutOfRangeExceptionClass;
    private TelsarenClass? _typeMismatchExceptionClass;
    private TelsarenClass? _nothingReferenceExceptionClass;
    private TelsarenClass? _invalidArgumentExceptionClass;
    private TelsarenClass? _keyNotFoundExceptionClass;
    private TelsarenClass? _ioExceptionClass;
    private TelsarenClass? _networkExceptionClass;
    private TelsarenClass? _regExExceptionClass;
    private TelsarenClass? _shellExceptionClass;
    private TelsarenClass? _databaseExceptionClass;
    private TelsarenClass? _taskCancelledExceptionClass;
    private TelsarenClass? _aggregateExceptionClass;
    private TelsarenClass? _socketExceptionClass;
    private TelsarenClass? _serialExceptionClass;
    private TelsarenClass? _stackFrameClass;
    private TelsarenClass? _applicationClass;
    private TelsarenClass? _commandLineApplicationClass;
    private TelsarenClass? _desktopApplicationClass;
    private TelsarenClass? _workerApplicationClass;
    private TelsarenClass? _webApplicationClass;
    private TelsarenClass? _webSessionClass;
    private TelsarenClass? _webPageClass;
    private TelsarenClass? _webRequestHandlerClass;
    private TelsarenClass? _taskClass;
    private TelsarenClass? _workerProjectClass;
    private TelsarenClass? _workersClass;
    /// <summary>
    /// Case-insensitive, so identifiers differing only in case count as one worker.
    /// </summary>
    private readonly HashSet<string> _configuredWorkerIdentifiers = new(StringComparer.OrdinalIgnoreCase);
    private TelsarenClass? _currencyClass;
    private TelsarenClass? _durationClass;
    private TelsarenClass? _decimalClass;
    private IReadOnlyList<DebugFrame> _lastErrorCallStack = Array.Empty<DebugFrame>();
    private readonly HashSet<TelsarenInstance> _retainedOpenWindows = new();
    private readonly HashSet<TelsarenInstance> _retainedDesktopResources = new();
    private readonly HashSet<HostedWebEventInvocation> _hostedWebEventInvocations = new();
    private readonly Queue<PendingWebPageActivation> _webPageActivationQueue = new();
    private readonly object _webPageActivationLock = new();
    private readonly ConcurrentQueue<PendingApplicationHostEvent> _pendingHostEvents = new();
    private readonly Queue<PendingApplicationHostEvent> _initialHostEvents = new();
    private readonly object _initialHostEventsLock = new();
    private readonly ConcurrentQueue<Action<VM>> _pendingCallbacks = new();
    private readonly ConcurrentQueue<Action<VM>> _pendingLifecycleCallbacks = new();
    private readonly object _synchronousCallbackWaitLock = new();
    private readonly List<ManualResetEventSlim> _synchronousCallbackWaits = new();
    private readonly SemaphoreSlim _asyncWakeSignal = new(0);
    private readonly ConcurrentQueue<TelsarenFibre> _readyFibres = new();
    private bool _debuggerReadOnlyEvaluation;
    private long _instructionBudgetRemaining = -1;
    private int _eventSelfFp = -1;
    private readonly Stack<Value> _selfSaveStack = new();
    private readonly Stack<int> _eventSelfFpStack = new();
    /// <summary>
    /// Keyed weakly, so registering a finalizer does not by itself keep the instance reachable.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, NativeFinalizerList> _nativeFinalizers = new();

    /// <summary>
    /// -1 in these two fields means no frame or instruction position is selected for local
    /// inspection.
    /// </summary>
    private int _debugLocalsFrameIndex = -1;
    private int _debugLocalsIp = -1;

    /// <summary>Command-line arguments (not including the executable name or project path).
    /// Launcher sets this before Execute; surfaces as Application.Args on command-line targets.</summary>
    public string[] CommandLineArgs { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Starts at the default version constant and can be replaced later.
    /// </summary>
    private string _telsarenVersion = DefaultTelsarenVersion;

    public string AppName { get; set; } = "";
    public string AppBundleIdentifier { get; set; } = "";
    /// <summary>Bundle locale identifiers for the current native target when the project declares them.
    /// The array is captured by reference when native callbacks are marshalled, so launchers should
    /// replace it before execution on a given VM.</summary>
    private string[] _appSupportedLocaleIdentifiers = Array.Empty<string>();

    /// <summary>
    /// Defaults to on.
    /// </summary>
    public bool EnableStackBoundsChecks { get; set; } = true;

    /// <summary>
    /// Only this class can change the profile; it starts as Debug.
    /// </summary>
    public VMExecutionProfile ExecutionProfile { get; private set; } = VMExecutionProfile.Debug;

    private readonly Queue<string> _webPageRedirectTrace = new();
    private string _webSessionEndedMessage = "The application has closed.";

    public VM()
    {
        // The ARC manager must exist before builtins are registered, since registration may create
        // tracked objects.
        _arc = new ArcManager(this);
        // Slot sync runs after registration so every global present at that point has a slot
        // before any code executes.
        RegisterBuiltins();
        SyncGlobalSlots();
    }

    /// <summary>
    /// Instantiate an object with default values for str/int/flt fields</summary>
    internal TelsarenInstance CreateInstanceWithDefaults(TelsarenClass klass)
    {
        // The instance is tracked before its fields are filled, so nested arrays created for
        // defaults are tracked alongside it.
        var instance = new TelsarenInstance(klass);
        _arc.Track(instance);
        InitializeInstanceFields(instance);
        return instance;
    }

    private void InitializeInstanceFields(TelsarenInstance instance)
    {
        var klass = instance.Class;
        // Defaults are frozen lazily on the first instantiation of each class and reused
        // afterwards.
        if (klass.FieldDefaults == null)
            klass.FreezeFieldDefaults();

        // Without event fields, defaults are stored by position in the frozen array; otherwise
        // fields are set by name so "$event_" fields can be detected.
        if (!klass.HasEventFields)
        {
            var defaults = klass.FieldDefaults!;
            for (int i = 0; i < defaults.Length; i++)
            {
                // Each field's value is retained once because the instance now owns a reference to
                // it.
                var value = MaterializeInstanceFieldDefault(defaults[i]);
                RetainValue(value);
                instance._fields[i] = value;
            }
        }
        else
        {
            foreach (var (name, defaultValue) in klass.DeclaredFields)
            {
                // Event fields always start as a new, empty handler array, whatever default was
                // declared.
                var value = name.StartsWith("$event_", StringComparison.OrdinalIgnoreCase)
                    ? CreateEmptyArrayValue()
                    : MaterializeInstanceFieldDefault(defaultValue);
                RetainValue(value);
                instance.SetField(name, value);
            }
        }
    }

    private Value MaterializeInstanceFieldDefault(Value defaultValue)
    {
        // Array defaults are deep-copied so instances never share a mutable default array; other
        // values are used as they are.
        return defaultValue.IsArray
            ? CloneArrayDefault(defaultValue.AsArray!)
            : defaultValue;
    }

    private Value CloneArrayDefault(TelsarenArray source)
    {
        var array = new TelsarenArray(source.Count);
        _arc.Track(array);

        // Nested arrays are cloned recursively, and every element, cloned or not, is retained
        // because the new array holds a reference to it.
        foreach (var item in source)
        {
            var element = item.IsArray ? CloneArrayDefault(item.AsArray!) : item;
            array.Add(element);
            RetainValue(element);
        }

        return Value.Array(array);
    }

    private Value CreateEmptyArrayValue()
    {
        // Tracked but not retained here; the caller retains it when storing it.
        var array = new TelsarenArray();
        _arc.Track(array);
        return Value.Array(array);
    }

    public Value CreateArray(List<Value> items)
    {
        // Each element is retained as it is added, because the new array owns a reference; the
        // list itself is not changed.
        var array = new TelsarenArray(items.Count);
        _arc.Track(array);
        foreach (var item in items)
        {
            array.Add(item);
            RetainValue(item);
        }
        return Value.Array(array);
    }

    public Value CreateDefaultValueForRuntimeType(TelsarenClass type)
        => ExecutionValueDefaults.Create(NativeExecution, type);

    public Value CreateIterator(System.Collections.Generic.IEnumerator<Value> enumerator, Value source)
    {
        // The iterator keeps the source alive by retaining it.
        var iterator = new TelsarenIterator(this, enumerator, source);
        _arc.Track(iterator);
        RetainValue(source);
        return Value.Iterator(iterator);
    }

    public Value CreateKeyValuePair(Value key, Value value)
    {
        // Both halves are retained, since the pair holds its own references to key and value.
        var pair = new TelsarenKeyValuePair(key, value);
        _arc.Track(pair);
        RetainValue(key);
        RetainValue(value);
        return Value.KVPair(pair);
    }

    public Value CreateDictionary(int capacity, bool caseSensitive)
    {
        // Case sensitivity is fixed by the comparer chosen here when the dictionary is created.
        var dict = new TelsarenDictionary(capacity, HashableValueComparer.ForDictionary(caseSensitive));
        _arc.Track(dict);
        return Value.Dict(dict);
    }

    /// <summary>Takes an additional native-storage reference to a dynamically typed VM value.</summary>
    public void RetainValueForNativeStorage(Value value)
    {
        // Each call must be matched by one ReleaseValueFromNativeStorage, or the value's count
        // stays raised.
        RetainValue(value);
    }

    /// <summary>Releases a native-storage reference to a dynamically typed VM value.</summary>
    public void ReleaseValueFromNativeStorage(Value value)
    {
        // Pairs with RetainValueForNativeStorage.
        ReleaseValue(value);
    }

    /// <summary>Copies a VM event handler array under the VM that owns its callable values.</summary>
    public Value[] CaptureEventHandlerSnapshot(Value handlerArrayValue)
    {
        // Anything other than an array yields an empty snapshot, so callers can loop over it
        // without checks.
        if (!handlerArrayValue.IsArray)
            return Array.Empty<Value>();

        var source = handlerArrayValue.AsArray!;
        var snapshot = new Value[source.Count];
        for (int i = 0; i < source.Count; i++)
        {
            // Each handler is retained, so later changes to the live handler array cannot free a
            // callable still in the snapshot; ReleaseEventHandlerSnapshot undoes this.
            snapshot[i] = source[i];
            RetainValue(snapshot[i]);
        }
        return snapshot;
    }

    /// <summary>Releases a snapshot previously returned by this VM's event infrastructure.</summary>
    public void ReleaseEventHandlerSnapshot(Value[] snapshot)
    {
        // Releases exactly the references CaptureEventHandlerSnapshot took, one per element.
        for (int i = 0; i < snapshot.Length; i++)
            ReleaseValue(snapshot[i]);
    }

    /// <summary>Exchanges ByRef storage from a native boundary without crossing the reference
    /// counter's ownership domain.</summary>
    public void SetByRefValueFromNative(Value reference, Value value)
    {
        // The new value is retained before the old one is released, so assigning a cell its
        // current value cannot drop the count to zero between the two steps.
        var cell = reference.AsRef!;
        RetainValue(value);
        ReleaseValue(cell.Value);
        cell.Value = value;
    }

    /// <summary>Attaches native cleanup to an instance and runs every registered action exactly once
    /// when that instance is released, including object cycles reclaimed by the ARC collector.</summary>
    public void RegisterNativeFinalizer(TelsarenInstance instance, Action<VM, TelsarenInstance> finalizer)
    {
        // Several finalizers can accumulate for one instance; they run in registration order.
        var finalizers = _nativeFinalizers.GetOrCreateValue(instance);
        finalizers.Finalizers.Add(finalizer);
    }

    internal void RunNativeFinalizers(TelsarenInstance instance)
    {
        // Instances with no registered finalizers return at once.
        if (!_nativeFinalizers.TryGetValue(instance, out var registered))
            return;

        // The entry is removed before any finalizer runs, so a re-entrant release of the same
        // instance finds nothing and each action runs at most once.
        _nativeFinalizers.Remove(instance);
        foreach (var finalizer in registered.Finalizers)
        {
            try
            {
                finalizer(this, instance);
            }
            catch
            {
                // Finalizers are cleanup only. A failure here must not escape
                // unrelated VM execution.
            }
        }
    }

    /// <summary>
    /// Remove a global variable by name
    /// </summary>
    public bool RemoveGlobal(string name)
    {
        // The slot is cleared and marked inactive, but its name-to-index mapping is kept so a
        // later DefineGlobal reuses it.
        var removed = _globals.Remove(name);
        if (_globalSlotIndex.TryGetValue(name, out int slot))
        {
            // Clearing the slot does not release the stored value here.
            _globalSlots[slot] = default;
            _globalSlotActive[slot] = false;
        }
        return removed;
    }

    // --- IDebugExecution ---

    /// <summary>
    /// Try to get a global variable by name
    /// </summary>
    public bool TryGetGlobal(string name, out Value value) => _globals.TryGetValue(name, out value);

    // --- IDebugInspection ---

    /// <summary>
    /// Track an TelsarenInstance for leak detection
    /// </summary>
    public void TrackInstance(TelsarenInstance instance) => _arc.Track(instance);

    // --- Memory Block Host Bridge ---
    /// <summary>Lazily resolved host-side owner of block-allocated memory assemblies.
    /// Created in an adjacent composition assembly so the VM never references
    /// host-only memory-assembly loading types directly.</summary>
    public IMemoryBlockBridge? MemoryBlockBridge { get; set; }

    // --- Memory Profiler ---
    /// <summary>Total number of TelsarenInstance objects allocated (for debugging/profiling)</summary>
    public long TotalAllocationCount => _arc.TotalAllocations;

    private TelsarenClass PrepareClassForConstruction(Value callee, int argCount, Chunk chunk, int errorOffset)
    {
        // Each kind of class that cannot be instantiated (module, enum, interface, abstract, or
        // one with unimplemented abstract methods) stops with a runtime error before any instance
        // is allocated.
        var klass = callee.AsClass!;
        if (klass.IsModule)
        {
            ThrowRuntimeError(chunk, errorOffset,
                $"Cannot instantiate module '{klass.Name}'.");
        }
        if (klass.IsEnum)
        {
            ThrowRuntimeError(chunk, errorOffset,
                $"Cannot instantiate enum '{klass.Name}'.");
        }
        if (klass.IsInterface)
        {
            ThrowRuntimeError(chunk, errorOffset,
                $"Cannot instantiate interface '{klass.Name}'.");
        }
        if (klass.IsAbstract)
        {
            ThrowRuntimeError(chunk, errorOffset,
                $"Cannot instantiate abstract class '{klass.Name}'.");
        }
        if (klass.AbstractMethods.Count > 0)
        {
            // Lists the unimplemented methods by their unmangled names, joined with commas.
            var names = string.Join(", ", klass.AbstractMethods.Select(TelsarenClass.UnmangleMethodName));
            ThrowRuntimeError(chunk, errorOffset,
                $"Class '{klass.Name}' must implement abstract method(s): {names}.");
        }

        // Track instance allocation with defaults for primitive fields
        var instance = CreateInstanceWithDefaults(klass);

        // Set up event handler arrays for any ON member registrations
        if (klass.EventHandlerBindings.Count > 0)
        {
            // Each ON binding whose handler method exists adds a bound method on this instance to
            // its event field's handler array; bindings with a missing method or a non-array field
            // are skipped.
            var instanceValue = Value.Obj(instance);
            foreach (var binding in klass.EventHandlerBindings)
            {
                if (!klass.Methods.TryGetValue(binding.HandlerMethodName, out var handlerClosure))
                    continue;

                if (instance.TryGetField(binding.EventFieldName, out var existingHandlers) &&
                    existingHandlers.Type == TelsarenType.Array)
                {
                    var handlerArray = existingHandlers.AsArray!;
                    var boundMethod = CreateBoundMethod(instanceValue, handlerClosure);
                    var boundMethodValue = Value.BoundMethod(boundMethod);
                    // Retained because the handler array now holds a reference to the bound
                    // method.
                    RetainValue(boundMethodValue);
                    handlerArray.Add(boundMethodValue);
                }
            }
        }

        // Replace the class on the stack with the new instance
        var resultValue = Value.Obj(instance);
        // The new value is retained before the class in the callee slot is released, so the
        // instance never sits at a zero count while it is being stored.
        RetainValue(resultValue);
        ReleaseValue(_stack[_sp - 1 - argCount]);
        _stack[_sp - 1 - argCount] = resultValue;
        // The class is returned so the caller can go on to find and run a constructor against the
        // instance now in the callee slot.
        return klass;
    }

    /// <summary>
    /// Slow path for global lookup: throws undefined-variable error
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Value GetGlobalSlow(Chunk chunk, object[] constants, ushort nameIndex, int ipAfterOperand)
    {
        // The constant at nameIndex must be the variable's name string; nameIndex also indexes the
        // chunk's slot cache below.
        string name = (string)constants[nameIndex];
        string? globalName = null;

        if (_globals.TryGetValue(name, out var value))
        {
            globalName = name;
        }
        else
        {
            bool found = false;
            // Each imported module is tried in order: first a global named "<module>.<name>", then
            // a shared field on the module's class. The first hit wins.
            foreach (var module in _importedModules)
            {
                string qualifiedName = $"{module}.{name}";
                if (_globals.TryGetValue(qualifiedName, out value))
                {
                    globalName = qualifiedName;
                    found = true;
                    break;
                }
                if (_globals.TryGetValue(module, out var moduleValue) && moduleValue.IsClass)
                {
                    var moduleClass = moduleValue.AsClass!;
                    if (moduleClass.SharedFields.TryGetValue(name, out var shared))
                    {
                        // A value found as a module's shared field leaves globalName null, so it
                        // is returned without being cached in a slot.
                        value = shared;
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                // Bare-name access inside a class body usually means the
                // member is declared but being called/read without Me.
                // Surface a sharper diagnostic so the user knows which
                // class they forgot to qualify and how the call should
                // look.
                var selfValue = _stack[CurrentFrame.BP];
                // The extra diagnostic applies only when the current frame's receiver is an object
                // whose class has a method key starting with "<name>/".
                if (selfValue.IsObject && selfValue.AsObject!.Class is TelsarenClass cls)
                {
                    string methodPrefix = $"{name}/";
                    foreach (var key in cls.Methods.Keys)
                    {
                        if (key.StartsWith(methodPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            ThrowRuntimeError(chunk, ipAfterOperand - 3,
                                $"Method '{name}' exists on class '{cls.Name}' but was not resolved. " +
                                $"Did you mean Me.{name}()?",
                                ErrorCategory.NothingReference);
                        }
                    }
                }
                ThrowRuntimeError(chunk, ipAfterOperand - 3, $"Undefined variable '{name}'.",
                    ErrorCategory.NothingReference);
            }
        }

        // Resolve the owning global name and attempt slot cache
        if (globalName != null)
        {
            // The per-chunk cache has one entry per constant, where -1 means not yet resolved; for
            // example, after a slow lookup of constant 7, slotMap[7] holds that global's slot
            // index for the fast path.
            var slotMap = chunk.GlobalSlotMap;
            if (slotMap == null)
            {
                // Allocate slot cache sized to chunk constants
                slotMap = new int[constants.Length];
                Array.Fill(slotMap, -1);
                chunk.GlobalSlotMap = slotMap;
            }

            // Globals defined before their slot existed get one now, so the cache always points at
            // a valid slot.
            if (_globalSlotIndex.TryGetValue(globalName, out int slot))
            {
                slotMap[nameIndex] = slot;
            }
            else
            {
                // Add to slot array
                SetGlobalSlot(globalName, value);
                slotMap[nameIndex] = _globalSlotIndex[globalName];
            }
        }

        return value;
    }

    public Value GetPropertyValue(string name)
    {
        // The receiver stays on the stack until a lookup succeeds, and each successful branch pops
        // it exactly once.
        var value = Peek(0);
        var valType = GetValueTypeName(value);

        if (value.IsClass)
        {
            var sourceClass = value.AsClass!;
            // On a class value the order is: enum member, shared field, shared property getter,
            // then native "$get_" methods up the superclass chain.
            if (sourceClass.IsEnum && sourceClass.DeclaredFields.TryGetValue(name, out var enumMember))
            {
                Pop();
                return enumMember;
            }
            if (sourceClass.SharedFields.ContainsKey(name))
            {
                Pop();
                return sourceClass.SharedFields[name];
            }

            if (sourceClass.TryGetSharedMethod($"$get_{name}/", out var propGetter))
            {
                // Retaining the receiver keeps it alive while the getter runs after Pop removes
                // the stack's reference; the finally block drops that extra reference even if the
                // getter throws.
                RetainValue(value);
                try
                {
                    Pop();
                    return InvokeMethod(propGetter, value, null);
                }
                finally
                {
                    ReleaseValue(value);
                }
            }

            TelsarenClass? searchClass = sourceClass;
            while (searchClass != null)
            {
                if (searchClass.NativeMethods != null &&
                    searchClass.NativeMethods.TryGetValue($"$get_{name}", out var nativeProp))
                {
                    Pop();
                    // Class-level native getters receive no arguments, because there is no
                    // instance.
                    return nativeProp.Function(this, ReadOnlySpan<Value>.Empty);
                }
                searchClass = searchClass.Superclass;
            }
        }

        if (value.IsObject)
        {
            var instance = value.AsObject!;
            var instClass = instance.Class;
            // On an object the order is: declared field, instance property getter, then shared
            // field on its class.
            if (instClass != null && instClass.FieldSlots.ContainsKey(name))
            {
                Pop();
                return instance.GetField(name);
            }

            if (instClass != null && instClass.TryGetMethod($"$get_{name}/", out var propGetter))
            {
                RetainValue(value);
                try
                {
                    Pop();
                    return InvokeMethod(propGetter, value, null);
                }
                finally
                {
                    ReleaseValue(value);
                }
            }

            if (instClass != null && instClass.SharedFields.ContainsKey(name))
            {
                Pop();
                return instClass.SharedFields[name];
            }
        }

        // Native getters registered by type name come next, keyed "<type>.<name>", and receive the
        // receiver as their only argument.
        if (valType != null && _nativePropertyGetters.TryGetValue($"{valType}.{name}", out var getter))
        {
            var valObj = Pop();
            return getter(this, new ReadOnlySpan<Value>(in valObj));
        }

        if (value.IsObject)
        {
            // The chain walk starts at the superclass, then checks each ancestor's native getters
            // by class name.
            var instClass = value.AsObject!.Class?.Superclass;
            while (instClass != null)
            {
                if (_nativePropertyGetters.TryGetValue($"{instClass.Name}.{name}", out var g))
                {
                    var valObj = Pop();
                    return g(this, new ReadOnlySpan<Value>(in valObj));
                }
                instClass = instClass.Superclass;
            }
        }

        // The receiver is popped before throwing so the stack stays balanced.
        Pop();
        throw new RuntimeError($"Undefined property '{name}' on type '{valType ?? "Unknown"}'.",
            Telsaren.Compiler.SourceLocation.None);
    }
}
