/*
 * Bridges one native call from the VM into a plugin handler and carries the handler's answer back.
 * Run copies the native arguments into an invocation and may borrow the receiver's wrapper. It
 * then passes the invocation to the handler. The handler reads typed arguments through the Get
 * methods, which map a declared index onto the native array and convert VM values. It produces its
 * answer through a Set method, DisposeInstance or BeginAsync, and Run returns whatever Result
 * holds afterwards. The shared load state supplies wrappers, object handles, the buffer and
 * picture adapters, the async scheduler and the call depth counter.
 */
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.VM;
using TelsarenObject = Telsaren.Runtime.Abstractions.TelsarenObject;

namespace Telsaren.Runtime.Loader;

/// <summary>Adapts one plugin native call from the VM boundary to the public SDK.</summary>
internal sealed class PluginInvocation : IPluginInvocation
{
    /// <summary>
    /// Copied out of the span at construction because a span is a ref struct and cannot be stored
    /// in a class field.
    /// </summary>
    private Value[] _nativeArgs;
    private readonly PluginCallLayout _layout;
    private readonly string _memberContext;
    private readonly PluginLoadState _state;
    /// <summary>
    /// Used only on the Constructor layout, where SetInstanceResult attaches the plugin instance to
    /// this object and returns it as the result.
    /// </summary>
    private readonly TelsarenInstance? _constructorReceiver;
    private readonly PluginCallPolicy _policy;
    /// <summary>
    /// Set by BeginAsyncCore when the receiver has a registered wrapper. It makes ReceiverInstance
    /// prefer this object for results produced later, such as from the settle callback.
    /// </summary>
    private TelsarenInstance? _asyncReceiver;
    /// <summary>
    /// Run checks this after the handler returns. An async member that never calls BeginAsync is
    /// reported as an error instead of returning an ordinary result.
    /// </summary>
    private bool _asyncOperationBegan;
    /// <summary>
    /// Borrow on the receiver's wrapper, taken in Run. Run's finally releases it, or
    /// DisposeInstance releases it earlier. The field is nulled after release, so the second
    /// Dispose call is skipped.
    /// </summary>
    private IDisposable? _receiverUse;

    private PluginInvocation(
        ReadOnlySpan<Value> nativeArgs,
        PluginCallLayout layout,
        string memberContext,
        PluginLoadState state,
        TelsarenInstance? constructorReceiver,
        PluginCallPolicy policy)
    {
        _nativeArgs = nativeArgs.ToArray();
        _layout = layout;
        _memberContext = memberContext;
        _state = state;
        _constructorReceiver = constructorReceiver;
        _policy = policy;
    }

    /// <summary>
    /// Runs one plugin member: the handler reads its arguments and sets its result through this
    /// invocation. While it runs, the plugin call depth is raised and an instance receiver's
    /// wrapper is held for native work, so it cannot be disposed under the call. A receiver with
    /// serialized async work pending refuses a synchronous member that is not attested safe
    /// while pending, and an async member must begin its operation.
    /// </summary>
    internal static Value Run(ReadOnlySpan<Value> nativeArgs, PluginCallLayout layout, string memberContext,
        PluginLoadState state, TelsarenInstance? constructorReceiver, TelsarenMethodHandler handler, PluginCallPolicy policy)
    {
        var invocation = new PluginInvocation(nativeArgs, layout, memberContext, state, constructorReceiver, policy);
        // A call is treated as having a receiver only on the Instance layout, and only when the
        // first native value is an object with a registered wrapper. Every other call skips both
        // the pending check and the borrow.
        if (layout == PluginCallLayout.Instance && nativeArgs.Length > 0 && nativeArgs[0].IsObject &&
            state.Wrappers.TryGetValue(nativeArgs[0].AsObject!, out var wrapper))
        {
            // Async members are exempt from this check. Synchronous members pass it only when
            // their policy marks them safe while serial async work on the receiver is pending.
            if (!policy.IsAsync && !policy.SafeWhilePending && state.Async.HasPendingSerialWork(nativeArgs[0].AsObject!))
                throw new RuntimeError($"Plugin call {memberContext} cannot run while an asynchronous operation of its receiver is pending.",
                    SourceLocation.None, ErrorCategory.General);
            // The borrow is stored on the invocation so that DisposeInstance can release it early
            // when a handler disposes its own receiver.
            invocation._receiverUse = state.HoldWrapperForNativeWork(wrapper);
        }
        // Raised before the handler and lowered in finally, so the depth returns to its previous
        // value even when the handler or the async check throws.
        state.PluginCallDepth++;
        try
        {
            handler(invocation);
            if (policy.IsAsync && !invocation._asyncOperationBegan)
                throw new RuntimeError($"Plugin async member {memberContext} returned without beginning its operation.",
                    SourceLocation.None, ErrorCategory.General);
            // If the handler set nothing, Result still holds the Nothing from its initializer.
            return invocation.Result;
        }
        finally
        {
            state.PluginCallDepth--;
            invocation._receiverUse?.Dispose();
            invocation._receiverUse = null;
        }
    }

    /// <summary>
    /// Each setter overwrites this value, so when a handler sets twice, the last value is what Run
    /// returns.
    /// </summary>
    public Value Result { get; private set; } = Value.Nothing();

    /// <summary>The declared argument count (receiver excluded).</summary>
    public int ArgumentCount => Math.Max(0, _nativeArgs.Length - ArgumentOffset);

    /// <summary>
    /// Constructor calls carry the receiver in native slot 0 and shift declared indexes by one. For
    /// a constructor with three native values, ArgumentCount is 2 and declared index 1 reads native
    /// slot 2. Every other layout uses offset 0.
    /// </summary>
    private int ArgumentOffset => _layout == PluginCallLayout.Constructor ? 1 : 0;

    private Value NativeArg(int declaredIndex)
    {
        // Negative indexes and indexes past the end both raise a runtime error that reports the
        // argument count the handler can see.
        var i = declaredIndex + ArgumentOffset;
        if (i < 0 || i >= _nativeArgs.Length)
            throw new RuntimeError($"Plugin call {_memberContext} requested argument {declaredIndex} " +
                $"but only {ArgumentCount} argument(s) were supplied.", SourceLocation.None, ErrorCategory.General);
        return _nativeArgs[i];
    }

    /// <summary>The receiver instance (the async receiver, or the Instance layout's
    /// first argument) that wrapped results are attached to.</summary>
    private TelsarenInstance? ReceiverInstance()
    {
        // A receiver recorded by BeginAsync takes precedence. Otherwise the first native object of
        // an Instance call is used, whether or not a wrapper is registered for it.
        if (_asyncReceiver != null) return _asyncReceiver;
        return _layout == PluginCallLayout.Instance && _nativeArgs.Length > 0 &&
               _nativeArgs[0].IsObject ? _nativeArgs[0].AsObject : null;
    }

    // ---- Argument extraction ------------------------------------------------

    public bool GetBoolean(int index)
    {
        var value = NativeArg(index);
        if (!value.IsBool) throw TypeMismatch(index, "Boolean", value);
        return value.AsBool;
    }

    public long GetInteger(int index)
    {
        var value = NativeArg(index);
        if (!value.IsIntegral) throw TypeMismatch(index, "Integer", value);
        return value.AsIntegral;
    }

    public double GetDouble(int index)
    {
        var value = NativeArg(index);
        // Integral values are widened, so an Integer argument of 3 reads as 3.0. Any other type is
        // a mismatch.
        if (value.IsDouble) return value.AsDouble;
        if (value.IsIntegral) return value.AsIntegral;
        throw TypeMismatch(index, "Double", value);
    }

    public string? GetString(int index)
    {
        var value = NativeArg(index);
        // Here Nothing maps to null. The Boolean, Integer and DateTime readers instead reject
        // Nothing as a type mismatch.
        if (value.IsNothing) return null;
        if (!value.IsString) throw TypeMismatch(index, "String", value);
        return value.AsString;
    }

    /// <summary>
    /// Unlike GetString, a Nothing argument does not become null here, because ReadBuffer requires
    /// an object that the buffer bridge can read.
    /// </summary>
    public byte[]? GetBuffer(int index) => ReadBuffer(NativeArg(index), index);

    public TelsarenPictureFrame? GetPicture(int index)
    {
        var value = NativeArg(index);
        // The class name is compared to Picture case-insensitively before the picture adapter
        // imports the object.
        if (!value.IsObject || !string.Equals(value.AsObject!.Class.Name,
                "Picture", StringComparison.OrdinalIgnoreCase))
            throw TypeMismatch(index, "Picture", value);
        return PictureAdapter().Import(value.AsObject!);
    }

    public DateTime GetDateTime(int index)
    {
        var value = NativeArg(index);
        if (!value.IsDateTime) throw TypeMismatch(index, "DateTime", value);
        return value.AsDateTime;
    }

    public TelsarenColour GetColour(int index)
    {
        var value = NativeArg(index);
        if (!value.IsColour) throw TypeMismatch(index, "Colour", value);
        // The VM colour value is passed through FromArgb to build the SDK colour. SetColourResult
        // reverses this with ToArgb.
        return TelsarenColour.FromArgb(value.AsColour);
    }

    public object? GetInstance(int index)
    {
        var value = NativeArg(index);
        // Nothing yields null. Any other object must resolve to a plugin wrapper through the load
        // state, and a wrapper that is already disposed is refused with OBP9012.
        if (value.IsNothing) return null;
        if (!value.IsObject) throw TypeMismatch(index, "plugin object", value);

        var wrapper = _state.ResolveWrapper(value, _memberContext);
        if (_state.IsDisposed(wrapper))
            throw new RuntimeError(
                $"Plugin call {_memberContext} received a disposed plugin object of type " +
                $"'{value.AsObject!.Class.Name}'; disposed objects reject further member calls " +
                $"(diagnostic OBP9012).", SourceLocation.None, ErrorCategory.General);
        // The handler receives the resolved wrapper object, not the VM object it came from.
        return wrapper;
    }

    /// <summary>
    /// Captures the VM value as an SDK object handle. The array and list readers for object handles
    /// dispose the handles already captured if a later capture fails.
    /// </summary>
    public TelsarenObject? GetObject(int index) => _state.Objects.Capture(NativeArg(index));

    public TelsarenCallable? GetCallable(int index)
        => PluginCallableHandles.Capture(_state, NativeArg(index));

    public TelsarenObject?[] GetObjectArray(int index)
    {
        // A Nothing argument reads as an empty array, so the result then has length zero.
        var source = RequireArray(index);
        var result = new TelsarenObject?[source.Count];
        try
        {
            for (var i = 0; i < result.Length; i++)
                result[i] = _state.Objects.Capture(source[i]);
            return result;
        }
        catch
        {
            // Handles already captured are disposed before the exception is rethrown. Slots not
            // yet reached are still null and are skipped by the null-conditional call.
            foreach (var captured in result) captured?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// ReadArray rejects Nothing elements before conversion, so arrays of value types cannot
    /// contain gaps.
    /// </summary>
    public long[] GetIntegerArray(int index) =>
        ReadArray(index, v => ReadElement(index, "Integer", v.IsIntegral, v, a => a.AsIntegral));

    public double[] GetDoubleArray(int index) =>
        ReadArray(index, v => ReadElement(index, "Double", v.IsIntegral || v.IsDouble, v,
            a => a.IsIntegral ? a.AsIntegral : a.AsDouble));

    public bool[] GetBooleanArray(int index) =>
        ReadArray(index, v => ReadElement(index, "Boolean", v.IsBool, v, a => a.AsBool));

    public string?[] GetStringArray(int index)
    {
        var source = RequireArray(index);
        var result = new string?[source.Count];
        for (var i = 0; i < source.Count; i++)
        {
            var element = source[i];
            // Unlike ReadArray, a Nothing element here becomes a null entry instead of an error.
            result[i] = element.IsNothing ? null : ReadElement(index, "String",
                element.IsString, element, v => v.AsString);
        }
        return result;
    }

    /// <summary>
    /// Used by the string branch of GetList. Nothing elements read as null, and any other
    /// non-string element is a mismatch.
    /// </summary>
    private string? ReadStringElement(int index, Value element) =>
        element.IsNothing ? null : ReadElement(index, "String", element.IsString, element, v => v.AsString);

    public byte[]?[] GetBufferArray(int index)
    {
        var source = RequireArray(index);
        // The bridge is fetched before the loop, so a host without a buffer bridge fails even for
        // an empty or Nothing array.
        var bridge = BufferBridge();
        var result = new byte[]?[source.Count];
        for (var i = 0; i < source.Count; i++)
        {
            var element = source[i];
            if (element.IsNothing) { result[i] = null; continue; }
            if (!bridge.TryGetBytes(element, out var bytes))
                throw ElementMismatch(index, "MemoryBlock", element);
            // ToArray copies the bridged bytes into an array that the handler owns.
            result[i] = bytes.ToArray();
        }
        return result;
    }

    private byte[]? ReadBufferElement(int index, Value element, IExecutionMemoryBlockBridge bridge)
    {
        if (element.IsNothing) return null;
        if (!bridge.TryGetBytes(element, out var bytes))
            throw ElementMismatch(index, "MemoryBlock", element);
        return bytes.ToArray();
    }

    public DateTime[] GetDateTimeArray(int index) =>
        ReadArray(index, v => ReadElement(index, "DateTime", v.IsDateTime, v, a => a.AsDateTime));

    public TelsarenColour[] GetColourArray(int index) =>
        ReadArray(index, v => ReadElement(index, "Colour", v.IsColour, v,
            a => TelsarenColour.FromArgb(a.AsColour)));

    /// <summary>
    /// Each element goes through ReadInstanceElement. Nothing gives null, and a wrapper of the
    /// wrong plugin type is a mismatch.
    /// </summary>
    public T?[] GetInstanceArray<T>(int index) where T : class
    {
        var source = RequireArray(index);
        var result = new T?[source.Count];
        for (var i = 0; i < source.Count; i++)
            result[i] = ReadInstanceElement<T>(index, source[i]);
        return result;
    }

    private T? ReadInstanceElement<T>(int index, Value element)
    {
        if (element.IsNothing) return default;
        if (!element.IsObject) throw ElementMismatch(index, typeof(T).Name, element);
        var wrapper = _state.ResolveWrapper(element, _memberContext);
        if (_state.IsDisposed(wrapper))
            throw new RuntimeError(
                $"Plugin call {_memberContext} argument {index} contains a disposed plugin object " +
                $"of type '{element.AsObject!.Class.Name}' (diagnostic OBP9012).", SourceLocation.None, ErrorCategory.General);
        // The resolved wrapper must be assignable to T. A wrapper of some other plugin class
        // raises an element mismatch that names T.
        return wrapper is T typed ? typed : throw ElementMismatch(index, typeof(T).Name, element);
    }

    public List<T?> GetList<T>(int index)
    {
        // Dispatches on T at run time. Each supported element type selects a converter, and the
        // typed list is then cast back through object to List<T?>. The cast holds because the
        // branch has already fixed T.
        var type = typeof(T);
        if (type == typeof(bool))
            return (List<T?>)(object)ReadList(index, v => ReadElement(index, "Boolean",
                v.IsBool, v, a => a.AsBool), null);
        if (type == typeof(long))
            return (List<T?>)(object)ReadList(index, v => ReadElement(index, "Integer",
                v.IsIntegral, v, a => a.AsIntegral), null);
        if (type == typeof(int))
            return (List<T?>)(object)ReadList(index, v => ReadElement(index, "Integer",
                v.IsIntegral, v, a => checked((int)a.AsIntegral)), null);
        if (type == typeof(double))
            return (List<T?>)(object)ReadList(index, v => ReadElement(index, "Double",
                v.IsIntegral || v.IsDouble, v, a => a.IsIntegral ? a.AsIntegral : a.AsDouble), null);
        if (type == typeof(string))
            return (List<T?>)(object)ReadList<string?>(index, v => ReadStringElement(index, v), null);
        if (type == typeof(DateTime))
            return (List<T?>)(object)ReadList(index, v => ReadElement(index, "DateTime",
                v.IsDateTime, v, a => a.AsDateTime), null);
        if (type == typeof(TelsarenColour))
            return (List<T?>)(object)ReadList(index, v => ReadElement(index, "Colour",
                v.IsColour, v, a => TelsarenColour.FromArgb(a.AsColour)), null);
        // This is the only branch in GetList that passes a release action, so handles captured
        // before a failing element are disposed.
        if (type == typeof(TelsarenObject))
            return (List<T?>)(object)ReadList<TelsarenObject?>(index, _state.Objects.Capture,
                handle => handle?.Dispose());
        if (type == typeof(byte[]))
        {
            // The bridge is fetched once and reused for every element. A missing bridge therefore
            // fails before any element is read.
            var bridge = BufferBridge();
            return (List<T?>)(object)ReadList<byte[]?>(index,
                v => ReadBufferElement(index, v, bridge), null);
        }
        // Enum values are built from integral elements with Enum.ToObject, which accepts numbers
        // that name no defined member.
        if (type.IsEnum)
            return ReadList(index, v => ReadElement(index, type.Name, v.IsIntegral, v,
                a => (T)Enum.ToObject(type, a.AsIntegral)), null);
        // Types registered as exported plugin classes are read as wrappers. Any other T is
        // rejected as unsupported.
        if (_state.ExportedTypeNames.ContainsKey(type))
            return ReadList(index, v => ReadInstanceElement<T>(index, v), null);
        throw UnsupportedListElement(type);
    }

    /// <summary>
    /// The caller evaluates the match test before this call, so convert runs only on a value that
    /// passed it.
    /// </summary>
    private T ReadElement<T>(int index, string expected, bool matches, Value value, Func<Value, T> convert)
    {
        if (!matches) throw ElementMismatch(index, expected, value);
        return convert(value);
    }

    /// <summary>
    /// The list is preallocated to the source count. On failure, the optional release runs over the
    /// elements added so far, and then the exception is rethrown.
    /// </summary>
    private List<T> ReadList<T>(int index, Func<Value, T> convert, Action<T>? release = null)
    {
        var source = RequireArray(index);
        var result = new List<T>(source.Count);
        try
        {
            for (var i = 0; i < source.Count; i++) result.Add(convert(source[i]));
            return result;
        }
        catch
        {
            if (release != null)
                foreach (var captured in result) release(captured);
            throw;
        }
    }

    // ---- Result emission ----------------------------------------------------

    public void SetBooleanResult(bool value) => Result = Value.Bool(value);
    public void SetIntegerResult(long value) => Result = Value.Int(value);
    public void SetDoubleResult(double value) => Result = Value.Dbl(value);
    /// <summary>
    /// A null string becomes the VM Nothing value rather than an empty string.
    /// </summary>
    public void SetStringResult(string? value) =>
        Result = value == null ? Value.Nothing() : Value.Str(value);

    /// <summary>
    /// The array is handed to the bridge with copying requested. A null array is passed to the
    /// bridge unchanged.
    /// </summary>
    public void SetBufferResult(byte[]? value) =>
        Result = BufferBridge().CreateBuffer(_state.Execution, value, copy: true);

    public void SetPictureResult(TelsarenPictureFrame? value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Result = Value.Obj(PictureAdapter().Export(value));
    }

    public void SetDateTimeResult(DateTime value) => Result = Value.DateTime(value);
    /// <summary>
    /// The colour is packed with ToArgb, the inverse of the FromArgb conversion in GetColour.
    /// </summary>
    public void SetColourResult(TelsarenColour value) => Result = Value.Colour(value.ToArgb());

    public void SetObjectResult(TelsarenObject? value) =>
        Result = _state.Objects.Unwrap(value, _memberContext);

    /// <summary>
    /// A null array gives Nothing. Otherwise each handle is unwrapped separately into the new VM
    /// array.
    /// </summary>
    public void SetObjectArrayResult(TelsarenObject?[]? value) =>
        Result = value == null ? Value.Nothing() :
            PluginValueArrays.Create<TelsarenObject?>(_state.Execution, value,
                handle => _state.Objects.Unwrap(handle, _memberContext));

    public void SetIntegerArrayResult(long[]? value) =>
        Result = ArrayValue(value, v => Value.Int(v));

    public void SetDoubleArrayResult(double[]? value) =>
        Result = ArrayValue(value, v => Value.Dbl(v));

    public void SetBooleanArrayResult(bool[]? value) =>
        Result = ArrayValue(value, v => Value.Bool(v));

    public void SetStringArrayResult(string?[]? value) =>
        Result = ArrayValue(value, v => v == null ? Value.Nothing() : Value.Str(v));

    public void SetBufferArrayResult(byte[]?[]? value)
    {
        // A null array gives Nothing, while null elements inside it become Nothing entries. Each
        // buffer is created with copying requested.
        if (value == null) { Result = Value.Nothing(); return; }
        var bridge = BufferBridge();
        Result = PluginValueArrays.Create<byte[]?>(_state.Execution, value,
            buffer => buffer == null ? Value.Nothing()
                : bridge.CreateBuffer(_state.Execution, buffer, copy: true));
    }

    public void SetDateTimeArrayResult(DateTime[]? value) =>
        Result = ArrayValue(value, v => Value.DateTime(v));

    public void SetColourArrayResult(TelsarenColour[]? value) =>
        Result = ArrayValue(value, v => Value.Colour(v.ToArgb()));

    public void SetInstanceArrayResult<T>(T?[]? value) where T : class
    {
        if (value == null) { Result = Value.Nothing(); return; }
        // The receiver is resolved once and shared by every element, so all wrapped results attach
        // to the same receiver.
        var receiver = ReceiverInstance();
        Result = PluginValueArrays.Create<T?>(_state.Execution, value,
            element => _state.WrapResult(element, receiver, _memberContext));
    }

    public void SetListResult<T>(List<T?>? value)
    {
        // The switch tests the runtime list type, so List<int> and List<long> take separate arms.
        // Lists of enums and of exported classes match none of the fixed patterns and fall through
        // to the guarded arms. Enum values are stored as Int through Convert.ToInt64.
        Result = value switch
        {
            null => Value.Nothing(),
            List<bool> booleans => CreateValueList<T, bool>(booleans, v => Value.Bool(v)),
            List<long> integers => CreateValueList<T, long>(integers, v => Value.Int(v)),
            List<int> integers => CreateValueList<T, int>(integers, v => Value.Int(v)),
            List<double> doubles => CreateValueList<T, double>(doubles, v => Value.Dbl(v)),
            List<string?> strings => CreateValueList<T, string>(strings,
                v => v == null ? Value.Nothing() : Value.Str(v)),
            List<DateTime> dates => CreateValueList<T, DateTime>(dates, v => Value.DateTime(v)),
            List<TelsarenColour> colours => CreateValueList<T, TelsarenColour>(colours, v => Value.Colour(v.ToArgb())),
            List<TelsarenObject?> objects => CreateValueList<T, TelsarenObject>(objects,
                v => _state.Objects.Unwrap(v, _memberContext)),
            List<byte[]?> buffers => CreateValueList<T, byte[]>(buffers, v =>
                v == null ? Value.Nothing() : BufferBridge().CreateBuffer(_state.Execution, v, true)),
            _ when typeof(T).IsEnum => CreateValueList<T, T>(value, v => Value.Int(Convert.ToInt64(v))),
            _ when _state.ExportedTypeNames.ContainsKey(typeof(T)) => CreateInstanceList(value),
            _ => throw UnsupportedListElement(typeof(T))
        };
    }

    /// <summary>
    /// Builds the VM array from a List, passing its Count, and wraps every item against one shared
    /// receiver.
    /// </summary>
    private Value CreateInstanceList<T>(List<T?> value)
    {
        var receiver = ReceiverInstance();
        return PluginValueArrays.Create<T?>(_state.Execution, value,
            item => _state.WrapResult(item, receiver, _memberContext), value.Count);
    }

    private RuntimeError UnsupportedListElement(Type type) =>
        new($"Plugin call {_memberContext} uses unsupported list element type '{type.FullName}'.", SourceLocation.None, ErrorCategory.General);

    public void SetInstanceResult(object? instance)
    {
        // A constructor attaches the plugin instance to the VM object created for the call and
        // returns that object. It does not wrap the instance as a new value.
        if (_layout == PluginCallLayout.Constructor)
        {
            // The constructor receiver already exists, so a null instance would leave it with
            // nothing attached and is refused.
            if (instance == null)
                throw new RuntimeError(
                    $"Plugin constructor {_memberContext} produced Nothing; constructors must construct an instance.");
            _state.AttachConstructorWrapper(_constructorReceiver!, instance);
            Result = Value.Obj(_constructorReceiver!);
            return;
        }
        // Other layouts wrap the instance as a result value tied to the current receiver, which
        // may be null.
        Result = _state.WrapResult(instance, ReceiverInstance(), _memberContext);
    }

    public void DisposeInstance()
    {
        // Disposal needs an Instance call whose first native value is an object. Other calls are
        // refused before any wrapper is resolved.
        if (_layout != PluginCallLayout.Instance || _nativeArgs.Length == 0 ||
            !_nativeArgs[0].IsObject)
            throw new RuntimeError(
                $"Plugin disposal member {_memberContext} requires a plugin object receiver.", SourceLocation.None, ErrorCategory.General);
        var wrapper = _state.ResolveWrapper(_nativeArgs[0], _memberContext);
        // Release any reentrant borrow taken for this receiver before the final
        // teardown check so disposing a receiver's own wrapper succeeds.
        _receiverUse?.Dispose();
        _receiverUse = null;
        _state.DisposeWrapper(wrapper);
        // The disposal member yields Nothing. A handler that calls another setter afterwards
        // replaces it.
        Result = Value.Nothing();
    }

    public void SetNothingResult() => Result = Value.Nothing();

    public void BeginAsync(Func<TelsarenAsyncRunner, Task> startWork, Action settle) =>
        BeginAsyncCore(startWork, (_, _) => { settle(); return Result; });

    public void BeginAsync<T>(Func<TelsarenAsyncRunner, Task<T>> startWork, Action<T?> settle) =>
        BeginAsyncCore(startWork, (outcome, providerTask) =>
        {
            // On any outcome other than success the typed settle is skipped and Nothing is
            // returned, so Task<T>.Result is read only after the task has succeeded.
            if (outcome != ProviderOutcome.Succeeded) return Value.Nothing();
            settle(((Task<T>)providerTask).Result);
            return Result;
        });

    private void BeginAsyncCore(Func<TelsarenAsyncRunner, Task> startWork, ProviderSettle settle)
    {
        // When no wrapper is registered for the receiver, Begin receives a null wrapper and
        // Nothing as the receiver value.
        object? wrapper = null;
        var receiver = Value.Nothing();
        if (_layout == PluginCallLayout.Instance && _nativeArgs.Length > 0 && _nativeArgs[0].IsObject)
        {
            var instance = _nativeArgs[0].AsObject!;
            if (_state.Wrappers.TryGetValue(instance, out var resolved))
            {
                wrapper = resolved;
                receiver = Value.Obj(instance);
                // Recording the receiver here makes results set later through ReceiverInstance,
                // including those from the settle callback, attach to it.
                _asyncReceiver = instance;
            }
        }
        // Result becomes whatever value the async scheduler returns from Begin, and that value is
        // what Run returns to the VM.
        Result = _state.Async.Begin(wrapper, receiver, _policy.Concurrency, startWork, settle,
            _memberContext);
        // The flag is set only after Begin returns. A Begin that throws leaves it false, but the
        // exception reaches Run first.
        _asyncOperationBegan = true;
    }

    /// <summary>
    /// The plugin's message propagates out of Run as a runtime error. Run's finally still restores
    /// the call depth and releases the borrow.
    /// </summary>
    public void ThrowPluginError(string message) => throw new RuntimeError(message);

    private byte[]? ReadBuffer(Value value, int index)
    {
        var bridge = BufferBridge();
        // A value that is not an object, or an object the bridge cannot read, is reported as a
        // MemoryBlock type mismatch for the argument.
        if (!value.IsObject || !bridge.TryGetBytes(value, out var bytes))
            throw TypeMismatch(index, "MemoryBlock", value);
        return bytes.ToArray();
    }

    private IExecutionMemoryBlockBridge BufferBridge() =>
        _state.Execution.BufferBridge ?? throw new RuntimeError(
            $"Plugin call {_memberContext} exchanges binary buffers, but this host runtime provides " +
            $"no buffer value bridge (diagnostic OBP9010).");

    private IPluginPictureAdapter PictureAdapter() =>
        _state.PictureAdapter ?? throw new RuntimeError(
            $"Plugin call {_memberContext} exchanges Picture values, but this host provides no " +
            $"Picture pixel adapter (diagnostic OBP9022).");

    private TelsarenArray RequireArray(int index)
    {
        var value = NativeArg(index);
        // Every array and list reader accepts a Nothing argument as an empty array.
        if (value.IsNothing) return new TelsarenArray();
        if (!value.IsArray) throw TypeMismatch(index, "array", value);
        return value.AsArray!;
    }

    private T[] ReadArray<T>(int index, Func<Value, T> convert)
    {
        var array = RequireArray(index);
        var result = new T[array.Count];
        for (var i = 0; i < array.Count; i++)
        {
            var element = array[i];
            // Nothing elements are errors for every typed array that this helper builds.
            if (element.IsNothing) throw ElementMismatch(index, typeof(T).Name, element);
            result[i] = convert(element);
        }
        return result;
    }

    private Value ArrayValue<T>(T[]? values, Func<T, Value> convert) =>
        PluginValueArrays.Create(_state.Execution, values, convert);

    private RuntimeError TypeMismatch(int index, string expectedTypeName, Value actual) =>
        new($"Plugin call {_memberContext} argument {index} must be {expectedTypeName} " +
            $"but a value of type '{VM.VM.GetValueTypeName(actual) ?? "Nothing"}' was supplied.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private RuntimeError ElementMismatch(int index, string expectedTypeName, Value actual) =>
        new($"Plugin call {_memberContext} argument {index} contains an element that is " +
            $"not {expectedTypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>Materializes a VM list value; the marker type argument carries no
    /// value semantics.</summary>
    private Value CreateValueList<T, TElement>(List<TElement?> items, Func<TElement?, Value> convert) =>
        PluginValueArrays.Create(_state.Execution, items, convert, items.Count);
}
