using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.VM;
using TelsarenObject = Telsaren.Runtime.Abstractions.TelsarenObject;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// Static call-model facts effective for one plugin member.
/// </summary>
/// <param name="IsAsync">When <c>true</c> the member start initiates
/// host-owned asynchronous work: the invocation captures a
/// settlement continuation and the enclosing call returns the
/// settleable handle.</param>
/// <param name="SafeWhilePending">
/// <c>true</c> when the package author attested that member calls are
/// reentrancy-safe while an asynchronous operation is pending.
/// </param>
/// <param name="Concurrency">The concurrency attestation the member start carries.</param>
internal sealed record PluginCallPolicy(
    bool IsAsync,
    bool SafeWhilePending,
    TelsarenAsyncConcurrency Concurrency)
{
    /// <summary>
    /// The static policy of a member whose result is delivered inline.
    /// </summary>
    public static readonly PluginCallPolicy Synchronous = new(
        IsAsync: false,
        SafeWhilePending: false,
        Concurrency: TelsarenAsyncConcurrency.SingleFlight);
}

/// <summary>
/// A short-lived native view of an ordinary plugin argument or synchronous result.
/// </summary>
internal sealed class PluginInvocation : IPluginInvocation
{
    private Value[] _nativeArgs;
    private readonly PluginCallLayout _layout;
    private readonly string _memberContext;
    private readonly PluginLoadState _state;
    private readonly TelsarenInstance? _constructorReceiver;
    private readonly PluginCallPolicy _policy;
    private TelsarenInstance? _asyncReceiver;
    private bool _asyncOperationBegan;
    private IDisposable? _receiverUse;
    private Value _result = Value.Nothing();

    private PluginInvocation(
        ReadOnlySpan<Value> nativeArgs,
        PluginCallLayout layout,
        string memberContext,
        PluginLoadState state,
        TelsarenInstance? constructorReceiver,
        PluginCallPolicy policy)
    {
        // The span is copied because the invocation outlives the native call frame; later reads
        // and the receiver lookups use this array.
        _nativeArgs = nativeArgs.ToArray();
        _layout = layout;
        _memberContext = memberContext;
        _state = state;
        _constructorReceiver = constructorReceiver;
        _policy = policy;
    }

    public Value Result => _result;

    /// <summary>
    /// Clamped at zero so a constructor call with an empty native span reports no arguments rather
    /// than -1.
    /// </summary>
    public int ArgumentCount => Math.Max(0, _nativeArgs.Length - ArgumentOffset);

    /// <summary>
    /// Constructor calls carry the receiver being built in slot 0, so declared argument 0 maps to
    /// native slot 1.
    /// </summary>
    private int ArgumentOffset => _layout == PluginCallLayout.Constructor ? 1 : 0;

    private Value NativeArg(int declaredIndex)
    {
        // Negative declared indexes are rejected too, because the bounds check runs on the shifted
        // index.
        int nativeIndex = declaredIndex + ArgumentOffset;
        if (nativeIndex < 0 || nativeIndex >= _nativeArgs.Length)
            throw new RuntimeError(
                $"Plugin call {_memberContext} requested argument {declaredIndex} " +
                $"but only {ArgumentCount} argument(s) were supplied.",
                SourceLocation.None,
                ErrorCategory.System);
        return _nativeArgs[nativeIndex];
    }

    private TelsarenInstance? ReceiverInstance()
    {
        // Once an async operation has bound a host wrapper, results wrapped later resolve against
        // that receiver.
        if (_asyncReceiver != null) return _asyncReceiver;
        if (_layout != PluginCallLayout.Instance || _nativeArgs.Length == 0 ||
            !_nativeArgs[0].IsObject) return null;
        return _nativeArgs[0].AsObject;
    }

    public bool GetBoolean(int index)
    {
        Value value = NativeArg(index);
        if (!value.IsBool) throw TypeMismatch(index, "Boolean", value);
        return value.AsBool;
    }

    public long GetInteger(int index)
    {
        Value value = NativeArg(index);
        if (!value.IsIntegral) throw TypeMismatch(index, "Integer", value);
        return value.AsIntegral;
    }

    public double GetDouble(int index)
    {
        Value value = NativeArg(index);
        if (value.IsDouble) return value.AsDouble;
        // Integral values widen to double, so a script Integer is accepted where a Double is
        // declared.
        if (value.IsIntegral) return value.AsIntegral;
        throw TypeMismatch(index, "Double", value);
    }

    public string? GetString(int index)
    {
        Value value = NativeArg(index);
        // Nothing maps to null for strings, unlike Boolean, Integer and DateTime, which reject
        // Nothing as a mismatch.
        if (value.IsNothing) return null;
        if (!value.IsString) throw TypeMismatch(index, "String", value);
        return value.AsString;
    }

    public byte[]? GetBuffer(int index)
        => ReadBuffer(NativeArg(index), index);

    public TelsarenPictureFrame? GetPicture(int index)
    {
        Value value = NativeArg(index);
        // The class name is compared case-insensitively, and Nothing is rejected because it is not
        // an object.
        if (!value.IsObject ||
            !string.Equals(value.AsObject.Class.Name, "Picture", StringComparison.OrdinalIgnoreCase))
            throw TypeMismatch(index, "Picture", value);

        return PictureAdapter().Import(value.AsObject);
    }

    public DateTime GetDateTime(int index)
    {
        Value value = NativeArg(index);
        if (!value.IsDateTime) throw TypeMismatch(index, "DateTime", value);
        return value.AsDateTime;
    }

    public TelsarenColour? GetColour(int index)
    {
        Value value = NativeArg(index);
        if (!value.IsColour) throw TypeMismatch(index, "Colour", value);
        return TelsarenColour.FromArgb(value.AsColour);
    }

    public object? GetInstance(int index)
    {
        Value value = NativeArg(index);
        if (value.IsNothing) return null;
        if (!value.IsObject) throw TypeMismatch(index, "plugin object", value);
        object wrapper = _state.ResolveWrapper(value, _memberContext);
        // A wrapper that still resolves after disposal is refused here, so plugin code never sees
        // a disposed object.
        if (_state.IsDisposed(wrapper))
            throw new RuntimeError(
                $"Plugin call {_memberContext} received a disposed plugin object of type " +
                $"'{value.AsObject.Class.Name}'; disposed objects reject further member calls " +
                "(diagnostic OBP9012).",
                SourceLocation.None,
                ErrorCategory.System);
        return wrapper;
    }

    public TelsarenObject? GetObject(int index)
        => _state.Objects.Capture(NativeArg(index));

    public TelsarenCallable? GetCallable(int index)
        => PluginCallableHandles.Capture(_state, NativeArg(index));

    public TelsarenObject?[]? GetObjectArray(int index)
    {
        TelsarenArray array = RequireArray(index);
        var values = new TelsarenObject?[array.Count];
        // If a later capture throws, handles captured for earlier elements are disposed before
        // rethrowing, so none are left open.
        try
        {
            for (int i = 0; i < values.Length; i++)
                values[i] = _state.Objects.Capture(array[i]);
            return values;
        }
        catch
        {
            foreach (TelsarenObject? value in values)
                value?.Dispose();
            throw;
        }
    }

    public long[]? GetIntegerArray(int index)
        => ReadArray(index, value => value.AsIntegral);

    public double[]? GetDoubleArray(int index)
        => ReadArray(index,
            value => value.IsIntegral ? value.AsIntegral : value.AsDouble);

    public bool[]? GetBooleanArray(int index)
        => ReadArray(index, value => value.AsBool);

    public string?[]? GetStringArray(int index)
    {
        TelsarenArray array = RequireArray(index);
        var result = new string?[array.Count];
        for (int i = 0; i < array.Count; i++)
        {
            Value value = array[i];
            if (value.IsNothing) result[i] = null;
            else if (value.IsString) result[i] = value.AsString;
            else throw ElementMismatch(index, "String", value);
        }
        return result;
    }

    public byte[]?[]? GetBufferArray(int index)
    {
        TelsarenArray array = RequireArray(index);
        IExecutionMemoryBlockBridge bridge = BufferBridge();
        var result = new byte[]?[array.Count];
        for (int i = 0; i < array.Count; i++)
        {
            Value value = array[i];
            // Nothing elements stay null in the result instead of failing the element check.
            if (value.IsNothing) continue;
            if (!bridge.TryGetBytes(value, out byte[]? bytes))
                throw ElementMismatch(index, "MemoryBlock", value);
            // Bytes are copied so the plugin cannot change the script's memory block through the
            // returned array.
            result[i] = bytes.ToArray();
        }
        return result;
    }

    public DateTime[]? GetDateTimeArray(int index)
        => ReadArray(index, value => value.AsDateTime);

    public TelsarenColour?[]? GetColourArray(int index)
        => ReadArray(index, value => TelsarenColour.FromArgb(value.AsColour));

    public T?[]? GetInstanceArray<T>(int index) where T : class
    {
        TelsarenArray array = RequireArray(index);
        var result = new T?[array.Count];
        for (int i = 0; i < array.Count; i++)
        {
            Value value = array[i];
            if (value.IsNothing) continue;
            if (!value.IsObject) throw ElementMismatch(index, typeof(T).Name, value);
            object wrapper = _state.ResolveWrapper(value, _memberContext);
            if (_state.IsDisposed(wrapper))
                throw new RuntimeError(
                    $"Plugin call {_memberContext} argument {index} contains a disposed plugin object " +
                    $"of type '{value.AsObject.Class.Name}' (diagnostic OBP9012).",
                    SourceLocation.None,
                    ErrorCategory.System);
            // A live wrapper of a different plugin type fails as an element mismatch, not as a
            // cast error.
            if (wrapper is not T item)
                throw ElementMismatch(index, typeof(T).Name, value);
            result[i] = item;
        }
        return result;
    }

    public void SetBooleanResult(bool value) => _result = Value.Bool(value);
    public void SetIntegerResult(long value) => _result = Value.Int(value);
    public void SetDoubleResult(double value) => _result = Value.Dbl(value);
    public void SetStringResult(string? value)
        => _result = value == null ? Value.Nothing() : Value.Str(value);

    /// <summary>
    /// The buffer is created with copy set, so later plugin writes to its array do not reach the
    /// script value.
    /// </summary>
    public void SetBufferResult(byte[]? value)
        => _result = BufferBridge().CreateBuffer(_state.Execution, value, copy: true);

    public void SetPictureResult(TelsarenPictureFrame? value)
    {
        // Unlike the other setters, a null picture is rejected rather than turned into Nothing.
        ArgumentNullException.ThrowIfNull(value);
        _result = Value.Obj(PictureAdapter().Export(value));
    }

    public void SetDateTimeResult(DateTime value) => _result = Value.DateTime(value);
    public void SetColourResult(TelsarenColour value) => _result = Value.Colour(value.ToArgb());

    public void SetObjectResult(TelsarenObject? value)
        => _result = _state.Objects.Unwrap(value, _memberContext);

    public void SetObjectArrayResult(TelsarenObject?[]? value)
        => _result = value == null
            ? Value.Nothing()
            : PluginValueArrays.Create(_state.Execution, value,
                handle => _state.Objects.Unwrap(handle, _memberContext));

    public void SetIntegerArrayResult(long[]? value)
        => _result = ArrayValue(value, item => Value.Int(item));

    public void SetDoubleArrayResult(double[]? value)
        => _result = ArrayValue(value, item => Value.Dbl(item));

    public void SetBooleanArrayResult(bool[]? value)
        => _result = ArrayValue(value, item => Value.Bool(item));

    public void SetStringArrayResult(string?[]? value)
        => _result = ArrayValue(value, item => item == null ? Value.Nothing() : Value.Str(item));

    public void SetBufferArrayResult(byte[]?[]? value)
    {
        if (value == null)
        {
            _result = Value.Nothing();
            return;
        }

        IExecutionMemoryBlockBridge bridge = BufferBridge();
        _result = PluginValueArrays.Create(
            _state.Execution,
            value,
            buffer => buffer == null ? Value.Nothing()
                : bridge.CreateBuffer(_state.Execution!, buffer, copy: true));
    }

    public void SetDateTimeArrayResult(DateTime[]? value)
        => _result = ArrayValue(value, item => Value.DateTime(item));

    public void SetColourArrayResult(TelsarenColour?[]? value)
        => _result = ArrayValue(value, item => Value.Colour(item.ToArgb()));

    public void SetInstanceArrayResult<T>(T?[]? value) where T : class
    {
        if (value == null)
        {
            _result = Value.Nothing();
            return;
        }

        // All elements share one receiver, taken once before the array is built.
        TelsarenInstance? receiver = ReceiverInstance();
        _result = PluginValueArrays.Create(
            _state.Execution,
            value,
            element => _state.WrapResult(element, receiver, _memberContext));
    }

    public void SetInstanceResult(object? instance)
    {
        if (_layout == PluginCallLayout.Constructor)
        {
            // A constructor must bind a real instance to the receiver already allocated in slot 0;
            // Nothing is a plugin authoring error.
            if (instance == null)
                throw new RuntimeError(
                    "Plugin constructor " + _memberContext + " produced Nothing; constructors must construct an instance.",
                    SourceLocation.None,
                    ErrorCategory.Syntax);
            _state.AttachConstructorWrapper(_constructorReceiver!, instance);
            // The result is the preallocated receiver itself, not a fresh wrapper, so the script
            // keeps the object it constructed.
            _result = Value.Obj(_constructorReceiver!);
            return;
        }
        _result = _state.WrapResult(instance, ReceiverInstance(), _memberContext);
    }

    public void DisposeInstance()
    {
        if (_layout != PluginCallLayout.Instance ||
            _nativeArgs.Length == 0 || !_nativeArgs[0].IsObject)
            throw new RuntimeError(
                "Plugin disposal member " + _memberContext + " requires a plugin object receiver.",
                SourceLocation.None,
                ErrorCategory.System);
        object wrapper = _state.ResolveWrapper(_nativeArgs[0], _memberContext);
        // The implementation cannot observe this receiver reference from inside Dispose.
        // Releasing it first makes the internal native call the final registered access.
        _receiverUse?.Dispose();
        _receiverUse = null;
        _state.DisposeWrapper(wrapper);
        _result = Value.Nothing();
    }

    public void SetNothingResult() => _result = Value.Nothing();

    /// <summary>
    /// Upgrades this ordinary invocation to an owned asynchronous operation.
    /// An instance receiver identifies the host wrapper the operation belongs to;
    /// the member's concurrency attestation selects how the operation is started.
    /// </summary>
    public void BeginAsync(
        Func<TelsarenAsyncRunner, Task> startWork,
        Action settle)
        => BeginAsyncCore(startWork, (_, _) =>
        {
            // The settle callback fills _result through the Set methods, and the value it leaves
            // is what the operation completes with.
            settle();
            return _result;
        });

    /// <summary>
    /// Begins an owner-started operation whose completed value is passed to the
    /// settlement callback. A provider that does not succeed settles with Nothing.
    /// </summary>
    public void BeginAsync<T>(
        Func<TelsarenAsyncRunner, Task<T>> startWork,
        Action<T> settle)
        => BeginAsyncCore(startWork, (outcome, providerTask) =>
        {
            // For faulted or cancelled providers the typed result is never read, so accessing
            // Task.Result cannot rethrow here.
            if (outcome != ProviderOutcome.Success)
                return Value.Nothing();
            // The cast holds because the generic overload only passes its own Task<T> start to the
            // core.
            settle(((Task<T>)providerTask).Result);
            return _result;
        });

    private void BeginAsyncCore(Func<TelsarenAsyncRunner, Task> startWork, ProviderSettle settle)
    {
        object? receiver = null;
        Value displayReceiver = Value.Nothing();
        // Only receivers with a registered wrapper tie the operation to an owner; other calls
        // start with a null owner and a Nothing display receiver.
        if (_layout == PluginCallLayout.Instance &&
            _nativeArgs.Length != 0 && _nativeArgs[0].IsObject)
        {
            TelsarenInstance objectReceiver = _nativeArgs[0].AsObject;
            if (_state.Wrappers.TryGetValue(objectReceiver, out object? wrapper))
            {
                receiver = wrapper;
                displayReceiver = Value.Obj(objectReceiver);
                _asyncReceiver = objectReceiver;
            }
        }

        // The synchronous result becomes the handle from Begin, which the enclosing call returns
        // to the script.
        _result = _state.Async.Begin(
            receiver,
            displayReceiver,
            _policy.Concurrency,
            startWork,
            settle,
            _memberContext);
        _asyncOperationBegan = true;
    }

    public void ThrowPluginError(string message)
        => throw new RuntimeError(message, SourceLocation.None, ErrorCategory.Syntax);

    private byte[]? ReadBuffer(Value value, int index)
    {
        IExecutionMemoryBlockBridge bridge = BufferBridge();
        // Nothing is not accepted as a single buffer argument, although buffer arrays allow
        // Nothing elements.
        if (!value.IsObject || !bridge.TryGetBytes(value, out byte[]? bytes))
            throw TypeMismatch(index, "MemoryBlock", value);
        return bytes.ToArray();
    }

    private IExecutionMemoryBlockBridge BufferBridge()
        => _state.Execution.BufferBridge
            ?? throw new RuntimeError(
                "Plugin call " + _memberContext + " exchanges binary buffers, but this host runtime provides no buffer value bridge (diagnostic OBP9010).",
                SourceLocation.None,
                ErrorCategory.Syntax);

    private IPluginPictureAdapter PictureAdapter()
        => _state.PictureAdapter
            ?? throw new RuntimeError(
                $"Plugin call {_memberContext} exchanges Picture values, but this host provides no " +
                "Picture pixel adapter (diagnostic OBP9022).",
                SourceLocation.None,
                ErrorCategory.Syntax);

    private TelsarenArray RequireArray(int index)
    {
        Value value = NativeArg(index);
        // A Nothing argument reads as an empty array, so every array getter returns a zero-length
        // array for it, never null.
        if (value.IsNothing) return new TelsarenArray();
        if (!value.IsArray) throw TypeMismatch(index, "array", value);
        return value.AsArray;
    }

    private T?[]? ReadArray<T>(int index, Func<Value, T> convert)
    {
        TelsarenArray array = RequireArray(index);
        var result = new T?[array.Count];
        for (int i = 0; i < array.Count; i++)
        {
            Value value = array[i];
            // Value-type arrays reject Nothing elements; the convert delegates assume the element
            // type and do no checks of their own.
            if (value.IsNothing) throw ElementMismatch(index, typeof(T).Name, value);
            result[i] = convert(value);
        }
        return result;
    }

    private Value ArrayValue<T>(T?[]? values, Func<T, Value> convert)
        => PluginValueArrays.Create(_state.Execution, values, convert);

    private RuntimeError TypeMismatch(int index, string expectedTypeName, Value actual)
    {
        // Falls back to "Nothing" when the runtime yields no type name for the value.
        string actualName = VM.VM.GetValueTypeName(actual) ?? "Nothing";
        return new RuntimeError(
            $"Plugin call {_memberContext} argument {index} must be {expectedTypeName} " +
            $"but a value of type '{actualName}' was supplied.",
            SourceLocation.None,
            ErrorCategory.Type);
    }

    private RuntimeError ElementMismatch(int index, string expectedTypeName, Value actual)
        => new(
            $"Plugin call {_memberContext} argument {index} contains an element that is not {expectedTypeName}.",
            SourceLocation.None,
            ErrorCategory.Type);
}

/// <summary>
/// Holds one plugin object's registry entry and its native access count.
/// </summary>
internal sealed class PluginWrapperBinding
{
    /// <summary>
    /// Counts native accesses in progress on this object.
    /// </summary>
    internal int NativeUses;
    internal bool DisposePending;

    public TelsarenInstance Instance { get; set; } = null!;
    public bool Disposed { get; set; }
    public List<IDisposable> EventSubscriptions { get; } = new();
}
