/*
 * Exposes the compiled execution to its host. It holds host-set configuration: app version
 * numbers, locale identifiers, a dark-mode provider, a version string and a debugger flag. It also
 * offers entry points to await results, call script callables re-entrantly, construct classes,
 * build introspection descriptors and drive iterators. Most public members call Check() before
 * touching execution state. Methods ending in Owned hand back a value that callers here later
 * release with ReleaseValue. InvokeCallableForHostOwned parks the current frame stack, so a host
 * callback can run script code in the middle of another call, and then restores the stack.
 */
using System.Collections;
using System.Diagnostics;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution
{
    public int AppMajorVersion { get; set; }
    public int AppMinorVersion { get; set; }
    public int AppPatchVersion { get; set; }
    /// <summary>
    /// The setter drops null and whitespace-only entries and trims the rest, so {" en ", "", null}
    /// becomes {"en"}; assigning null stores an empty array.
    /// </summary>
    public string[] AppSupportedLocaleIdentifiers
    {
        get => _supportedLocaleIdentifiers;
        set => _supportedLocaleIdentifiers = value?.Where(identifier => !string.IsNullOrWhiteSpace(identifier))
            .Select(identifier => identifier.Trim()).ToArray() ?? [];
    }
    public Func<bool> IsDarkModeProvider { get; set; } = () => false;
    /// <summary>
    /// A null or blank value resets this to DefaultTelsarenVersion; any other value is stored
    /// trimmed.
    /// </summary>
    public string TelsarenVersion
    {
        get => _telsarenVersion;
        set => _telsarenVersion = string.IsNullOrWhiteSpace(value) ? DefaultTelsarenVersion : value.Trim();
    }
    /// <summary>
    /// Reports true while either the host flag is set or a Debugger object is present, so setting
    /// false does not hide an attached Debugger.
    /// </summary>
    public bool IsDebuggerAttached
    {
        get => _hostDebuggerAttached || Debugger is not null;
        set => _hostDebuggerAttached = value;
    }
    public long TotalAllocationCount => _arc.TotalAllocations;
    public IBlockingOperationScheduler? BlockingOperationScheduler { get; set; }
    public Action<string>? OnErrorOutput { get; set; }

    /// <summary>
    /// Output is dropped when no OnErrorOutput handler is set.
    /// </summary>
    public void SendErrorOutput(string text)
    {
        Check();
        OnErrorOutput?.Invoke(text);
    }

    void ITelsarenExecution.Quit(int exitCode) => Quit(exitCode);

    public IReadOnlyList<DebugFrame> GetCallStackForHost(RuntimeError error) =>
        error.OriginCallStack ?? [];

    /// <summary>
    /// Throws at once if the token is already cancelled. Otherwise cancellation calls RequestStop
    /// and the wait has no deadline (DateTime.MaxValue). A CompiledStopException becomes
    /// OperationCanceledException only when this token caused it; other stops propagate unchanged.
    /// </summary>
    public Value AwaitForHostOwned(Value result, CancellationToken cancellationToken = default)
    {
        Check();
        cancellationToken.ThrowIfCancellationRequested();
        using CancellationTokenRegistration registration = cancellationToken.Register(RequestStop);
        try { return AwaitEntryResultOwned(result, DateTime.MaxValue); }
        catch (CompiledStopException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    /// <summary>
    /// The current frames are moved aside and added to _parkedDepth, so the callee starts on an
    /// empty stack with no SynchronizationContext. For example, with 3 frames active, _parkedDepth
    /// rises by 3 during the call and drops by 3 afterwards. When awaitCompletion is set, the
    /// synchronous result is released once awaited and the awaited value is returned instead.
    /// </summary>
    public Value InvokeCallableForHostOwned(
        Value callable,
        ReadOnlySpan<Value> arguments,
        bool awaitCompletion,
        CancellationToken cancellationToken = default)
    {
        Check();
        Frame[] suspended = _frames.ToArray();
        SynchronizationContext? synchronizationContext = SynchronizationContext.Current;
        _parkedDepth += suspended.Length;
        _frames.Clear();
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            Value synchronous = InvokeOwned(callable, arguments);
            if (!awaitCompletion)
            {
                return synchronous;
            }

            try { return AwaitForHostOwned(synchronous, cancellationToken); }
            finally { ReleaseValue(synchronous); }
        }
        finally
        {
            // The stack is cleared again because the callee may leave frames behind when it
            // throws; only then are the parked frames put back.
            _frames.Clear();
            _frames.AddRange(suspended);
            _parkedDepth -= suspended.Length;
            SynchronizationContext.SetSynchronizationContext(synchronizationContext);
        }
    }

    /// <summary>
    /// Returns null when the name is not a global or the global is not a class.
    /// </summary>
    public TelsarenClass? FindRuntimeClass(string name)
    {
        Check();
        return _globals.TryGetValue(name, out Value value) && value.IsClass
            ? value.AsClass : null;
    }

    /// <summary>
    /// Only the five descriptor type names are accepted. The edges are copied and retained so the
    /// descriptor holds its own references. If tracking fails, those retains are undone before
    /// rethrowing.
    /// </summary>
    public Value CreateIntrospectionDescriptor(
        string typeName,
        ReadOnlySpan<Value> ownedEdges = default)
    {
        Check();
        if (typeName is not ("TypeInfo" or "MethodInfo" or "PropertyInfo" or
            "FieldInfo" or "ParameterInfo"))
        {
            throw new ArgumentException(
                "An introspection descriptor type is required.",
                nameof(typeName));
        }
        Value[] edges = ownedEdges.ToArray();
        IntrospectionDescriptor descriptor =
            new(RequireClass(typeName), edges);
        RetainAll(edges);
        try
        {
            _arc.Track(descriptor);
            return Value.Obj(descriptor);
        }
        catch
        {
            ReleaseArguments(edges);
            throw;
        }
    }

    /// <summary>
    /// The type must be the very instance this execution registers under its name. Modules, enums,
    /// interfaces and abstract classes are rejected in that order.
    /// </summary>
    Value ITelsarenExecution.ConstructOwned(TelsarenClass type, ReadOnlySpan<Value> arguments)
    {
        Check();
        if (!ReferenceEquals(type, RequireClass(type.Name)))
        {
            throw Error("Class does not belong to this execution.", ErrorCategory.General);
        }
        if (type.IsModule)
        {
            throw Error($"Cannot instantiate module '{type.Name}'.");
        }
        if (type.IsEnum)
        {
            throw Error($"Cannot instantiate enum '{type.Name}'.");
        }
        if (type.IsInterface)
        {
            throw Error($"Cannot instantiate interface '{type.Name}'.");
        }
        if (type.IsAbstract)
        {
            throw Error($"Cannot instantiate abstract class '{type.Name}'.");
        }

        CompiledMethod? constructor = FindReflectiveConstructor(type, arguments);
        // The instance gets field defaults before any constructor runs; on any failure it is
        // released before the exception propagates.
        Value instance = CreateInstanceWithDefaultsOwned(type);
        try
        {
            if (constructor is not null)
            {
                ReleaseValue(InvokeBody(
                    constructor, instance, arguments, null, false, false));
            }
            else
            {
                bool nativeInvoked = false;
                // Walks from the type up through its superclasses; the first class with a native
                // instance Constructor of this arity runs, and no others do.
                for (TelsarenClass? declaring = type;
                    declaring is not null;
                    declaring = declaring.Superclass)
                {
                    if (_natives.ContainsKey(NativeKey(
                        declaring.Name, "Constructor", arguments.Length,
                        NativeMemberKind.InstanceMethod)))
                    {
                        ReleaseValue(InvokeNativeOwned(
                            declaring.Name, "Constructor",
                            NativeMemberKind.InstanceMethod, instance,
                            arguments));
                        nativeInvoked = true;
                        break;
                    }
                }
                // With neither a compiled nor a native constructor, only a call with zero
                // arguments succeeds.
                if (!nativeInvoked && arguments.Length != 0)
                {
                    throw Error($"Expected 0 arguments but got {arguments.Length}.");
                }
            }
            return instance;
        }
        catch
        {
            ReleaseValue(instance);
            Drain();
            throw;
        }
    }

    /// <summary>
    /// Classes are pushed from the type upward, and a Stack enumerates the last pushed first, so
    /// the root is scanned first. A subclass constructor with the same RuntimeName, compared
    /// case-insensitively, overwrites its ancestor's entry.
    /// </summary>
    private CompiledMethod? FindReflectiveConstructor(
        TelsarenClass type, ReadOnlySpan<Value> arguments)
    {
        Stack<TelsarenClass> hierarchy = new();
        for (TelsarenClass? declaring = type;
            declaring is not null;
            declaring = declaring.Superclass)
        {
            hierarchy.Push(declaring);
        }
        Dictionary<string, CompiledMethod> constructors = new(StringComparer.OrdinalIgnoreCase);
        foreach (TelsarenClass declaring in hierarchy)
        {
            foreach (CompiledMethod method in _methods.Values)
            {
                if (!_inactiveMethods.Contains(method.Identity) &&
                    method.Kind == CompiledMethodKind.Constructor &&
                    string.Equals(method.DeclaringType, declaring.Name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    constructors[method.RuntimeName] = method;
                }
            }
        }
        // A value whose type name is null counts as "Nothing". The exact key looks like
        // "Constructor/Integer,String", or "Constructor/" for no arguments.
        string[] argumentTypes = new string[arguments.Length];
        for (int index = 0; index < arguments.Length; index++)
        {
            argumentTypes[index] = VM.VM.GetValueTypeName(arguments[index]) ?? "Nothing";
        }
        if (constructors.TryGetValue("Constructor/" + string.Join(',', argumentTypes),
            out CompiledMethod? exact))
        {
            return exact;
        }
        foreach (CompiledMethod candidate in constructors.Values)
        {
            // The text after the first '/' holds the parameter types; "Constructor/Integer,String"
            // gives ["Integer","String"], and an empty signature means no parameters.
            string signature = candidate.RuntimeName[(candidate.RuntimeName.IndexOf('/') + 1)..];
            string[] declaredTypes = signature.Length == 0
                ? []
                : signature.Split(',');
            if (declaredTypes.Length == argumentTypes.Length &&
                !declaredTypes.Where((declared, index) =>
                    !TelsarenClass.IsTypeCompatible(argumentTypes[index], declared)).Any())
            {
                return candidate;
            }
        }
        // As a last resort, any non-plugin constructor whose arity accepts the argument count is
        // used; null if none does.
        return constructors.Values.FirstOrDefault(method =>
            !_pluginNativeMethods.Contains(method.Identity) &&
            AcceptsArity(method, argumentTypes.Length));
    }

    /// <summary>
    /// Arrays, dictionaries and strings use the native GetIterator; every other value has its own
    /// GetIterator member invoked.
    /// </summary>
    public Value GetIteratorOwned(Value collection)
    {
        Check();
        string? native = collection.IsArray ? "Array"
            : collection.IsDictionary ? "Dictionary"
            : collection.IsString ? "String" : null;
        return native is null
            ? InvokeMemberOwned(collection, "GetIterator")
            : InvokeNativeOwned(native, "GetIterator",
                NativeMemberKind.InstanceMethod, collection);
    }

    /// <summary>
    /// The MoveNext result is read for truthiness and then released whether or not reading
    /// succeeds.
    /// </summary>
    public bool MoveIteratorNext(Value iterator)
    {
        Value result = iterator.IsIterator
            ? InvokeNativeOwned("Iterator", "MoveNext",
                NativeMemberKind.InstanceMethod, iterator)
            : InvokeMemberOwned(iterator, "MoveNext");
        try { return result.IsTruthy; }
        finally { ReleaseValue(result); }
    }

    /// <summary>
    /// Native iterators read Current as a native property; other objects go through their
    /// "$get_Current" getter.
    /// </summary>
    public Value IteratorCurrentOwned(Value iterator) => iterator.IsIterator
        ? InvokeNativeOwned("Iterator", "Current",
            NativeMemberKind.InstanceProperty, iterator)
        : ReadPropertyOwned(iterator, "Current", "$get_Current");
}
