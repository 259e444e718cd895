/*
 * Implements the fast paths a compiled program uses to read and write number and Bool values
 * directly, covering globals, array and dictionary elements, object fields and native indexers or
 * properties. It also implements the general property read and write paths, plugin native
 * registration, profiling hooks, scalar call frames and per-site cached method dispatch. Each Try
 * method returns false when a precondition fails so the caller can take the general path. Genuine
 * runtime errors such as a bad index or a missing key are still thrown. The methods share _frames
 * (the top frame's Me stands in for the receiver when isMe is set), _activeClassTypes (only
 * classes of this execution qualify) and the ARC flags that gate direct writes.
 * EnterScalarInvocation must be paired with LeaveScalarInvocation.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry, IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable, IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    /// <summary>
    /// Registers a plugin member under its signature-qualified dispatch name, both as a native and
    /// as a CompiledMethod that forwards to it. An empty signature means zero parameters. Otherwise
    /// the comma-separated types must match arity, so "Integer,String" with arity 2 passes and with
    /// arity 3 throws. The identity is recorded in _pluginNativeMethods.
    /// </summary>
    private void RegisterPluginNative(string type, string name, string signature, int arity, CompiledMethodKind kind, ExecutionNativeFn body)
    {
        Check(); ArgumentNullException.ThrowIfNull(body);
        if (!_pluginClasses.Contains(type)) throw Error("A plugin member requires its registered plugin class.", ErrorCategory.InvalidArgument);
        var types = signature.Length == 0 ? [] : signature.Split(',');
        // A signature such as "A,,B" yields an empty entry, which the whitespace check rejects.
        if (types.Length != arity || types.Any(string.IsNullOrWhiteSpace)) throw Error("Plugin native signature and arity disagree.", ErrorCategory.InvalidArgument);
        var runtimeName = PluginCallIdentity.MethodDispatchName(name, signature);
        // Every kind other than Shared is registered as an instance method.
        var nativeKind = kind == CompiledMethodKind.Shared ? NativeMemberKind.SharedMethod : NativeMemberKind.InstanceMethod;
        AddNative(type, runtimeName, arity, nativeKind, body);
        // The wrapper drops the receiver for shared members, so the native sees default for it.
        var method = new CompiledMethod(
            $"plugin:{kind}:{type}.{runtimeName}", runtimeName, type, kind, types, SourceLocation.None,
            (execution, receiver, arguments) =>
                execution.InvokeNativeOwned(type, runtimeName, nativeKind, kind == CompiledMethodKind.Shared ? default : receiver, arguments));
        Register(method);
        _pluginNativeMethods.Add(method.Identity);
    }
    /// <summary>
    /// Borrowing without copying is reported as allowed only while no ARC attention is flagged and
    /// no destructions are pending.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public bool CanBorrowPrimitiveExpression() { AssertOwner(); return !_arcAttention && !_arc.HasPendingDestructions; }
    /// <summary>
    /// Returns the slot value without copying it; the result says whether the global was defined,
    /// and value holds the slot's content either way.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public bool TryBorrowGlobal(int index, out Value value) { AssertOwner(); var slot = _globalSlots[index]; value = slot.Value; return slot.Defined; }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryBorrowPrimitiveIndex(Value receiver, Value index, SourceLocation source, out Value value)
    {
        AssertOwner();
        value = default;
        if (receiver.IsArray)
        {
            if (!index.IsInt) return false;
            var array = receiver.AsArray;
            // The bounds check takes the Integer itself, so a value outside the int range fails it
            // rather than wrap; it is narrowed to int only once found.
            var offset = (int)index.AsInt;
            if (!array.TryGetValue(index.AsInt, out value))
            {
                SetCheckedSourcePoint(source);
                throw Error($"Array index {index.AsInt} out of bounds (0..{array.Count - 1}).", ErrorCategory.IndexOutOfRange);
            }
            return value.IsNumber || value.IsBool;
        }
        if (receiver.IsObject && index.IsInt)
        {
            // Passing false selects the read site; TrySetNativeIndex passes true for the write
            // site.
            var indexer = IndexSite(receiver.AsObject.Class, false);
            if (indexer.Entry is null) return false;
            SetCheckedSourcePoint(source);
            // The receiver and index fill the first two slots, and only that slice is handed to
            // the native body.
            NativeArgumentSlots arguments = default;
            arguments[0] = receiver;
            arguments[1] = index;
            Value result;
            try
            {
                result = indexer.Entry.Body(this, arguments[..2]);
            }
            catch (RuntimeError ex)
            {
                throw CaptureError(ex);
            }
            catch (InvalidCastException ex)
            {
                throw CaptureError(new RuntimeError(ex.Message, CurrentLocation));
            }
            catch (Exception ex) when (ex is not IExecutionControlSignal)
            {
                CaptureBackendFailure(ex);
                throw;
            }
            // A non-primitive result from the indexer returns false with value left default.
            if (result.IsNumber || result.IsBool)
            {
                value = result;
                return true;
            }
        }
        return false;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryBorrowObjectProperty(Value receiver, bool isMe, string name, out Value value)
    {
        AssertOwner();
        value = default;
        var active = isMe && _frames.Count > 0 ? _frames[^1].Me : receiver;
        if (!active.IsObject) return false;
        var instance = active.AsObject;
        return _activeClassTypes.Contains(instance.Class) &&
            instance.Class.FieldSlots.TryGetValue(name, out var slot) &&
            instance.TryGetFieldByIndex(slot, out value);
    }
    /// <summary>
    /// Checks a field first. When the field slot exists and is readable, its primitive-ness alone
    /// decides the result, and no native getter is consulted. Only when there is no such field does
    /// it call the native property getter with the receiver as the sole argument.
    /// </summary>
    public bool TryBorrowNativeProperty(Value receiver, string name, SourceLocation source, out Value value)
    {
        AssertOwner();
        value = default;
        if (!receiver.IsObject) return false;
        var instance = receiver.AsObject;
        var type = instance.Class;
        if (!_activeClassTypes.Contains(type)) return false;
        if (type.FieldSlots.TryGetValue(name, out var slot) && instance.TryGetFieldByIndex(slot, out value))
            return value.IsNumber || value.IsBool;
        var site = ResolveNativePropertySite(type, false, name);
        if (site.Entry is null) return false;
        SetCheckedSourcePoint(source);
        NativeArgumentSlots arguments = default;
        arguments[0] = receiver;
        Value result;
        try
        {
            result = site.Entry.Body(this, arguments[..1]);
        }
        catch (RuntimeError ex)
        {
            throw CaptureError(ex);
        }
        catch (InvalidCastException ex)
        {
            throw CaptureError(new RuntimeError(ex.Message, CurrentLocation));
        }
        catch (Exception ex) when (ex is not IExecutionControlSignal)
        {
            CaptureBackendFailure(ex);
            throw;
        }
        if (result.IsNumber || result.IsBool) { value = result; return true; }
        return false;
    }
    public bool TrySetNativeIndex(Value receiver, Value index, Value value, SourceLocation source)
    {
        AssertOwner();
        // Returns false for non-object receivers, non-Integer indexes, or classes without an index
        // setter. Once the setter runs, its result is discarded and true is returned.
        if (!receiver.IsObject || !index.IsInt) return false;
        var setter = IndexSite(receiver.AsObject.Class, true);
        if (setter.Entry is null) return false;
        SetCheckedSourcePoint(source);
        NativeArgumentSlots arguments = default;
        arguments[0] = receiver;
        arguments[1] = index;
        arguments[2] = value;
        try { setter.Entry.Body(this, arguments[..3]); }
        catch (RuntimeError ex) { throw CaptureError(ex); }
        catch (InvalidCastException ex) { throw CaptureError(new RuntimeError(ex.Message, CurrentLocation)); }
        catch (Exception ex) when (ex is not IExecutionControlSignal) { CaptureBackendFailure(ex); throw; }
        return true;
    }
    public bool CanBorrowDictionaryIndex(Value receiver, Value index)
    {
        AssertOwner();
        // Requires the dictionary's standard value comparer and a number, Bool or String key;
        // otherwise the caller takes the general path.
        return receiver.IsDictionary && receiver.AsDictionary.HasStandardValueComparer &&
            index is { IsNumber: true } or { IsBool: true } or { IsString: true };
    }
    /// <summary>
    /// A missing key throws KeyNotFound instead of falling back. Ownership is asserted inside
    /// CanBorrowDictionaryIndex.
    /// </summary>
    public bool TryBorrowPrimitiveDictionaryIndex(Value receiver, Value index, SourceLocation source, out Value value)
    {
        value = default;
        if (!CanBorrowDictionaryIndex(receiver, index)) return false;
        if (!receiver.AsDictionary.TryGetValue(index, out value))
        {
            SetCheckedSourcePoint(source);
            throw Error($"Key '{index}' not found in dictionary.", ErrorCategory.KeyNotFound);
        }
        return value.IsNumber || value.IsBool;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryBorrowPrimitiveProperty(Value receiver, bool isMe, string name, out Value value)
    {
        AssertOwner();
        value = default;
        var active = isMe && _frames.Count > 0 ? _frames[^1].Me : receiver;
        if (!active.IsObject) return false;
        var instance = active.AsObject;
        return _activeClassTypes.Contains(instance.Class) &&
            instance.Class.FieldSlots.TryGetValue(name, out var slot) &&
            instance.TryGetFieldByIndex(slot, out value) &&
            (value.IsNumber || value.IsBool);
    }
    /// <summary>
    /// Writes straight into the field slot only under these conditions: ARC is idle, the object is
    /// live and of this execution, the name is not read-only, and both old and new values are
    /// numbers or Bools. For example, a field holding 3 can be set to 4 here, while a field holding
    /// a String returns false.
    /// </summary>
    public bool TrySetPrimitiveProperty(Value receiver, bool isMe, string name, Value value)
    {
        Check();
        if (_arcAttention || _arc.HasPendingDestructions || !(value.IsNumber || value.IsBool)) return false;
        var active = isMe && _frames.Count > 0 ? _frames[^1].Me : receiver;
        if (!active.IsObject) return false;
        var instance = active.AsObject;
        var type = instance.Class;
        if (instance.IsFinalized || !_activeClassTypes.Contains(type)) return false;
        if (type.ReadonlyPropertyNames?.Contains(name) == true) return false;
        if (!type.FieldSlots.TryGetValue(name, out var slot) ||
            !instance.TryGetFieldByIndex(slot, out var oldValue) ||
            !(oldValue.IsNumber || oldValue.IsBool)) return false;
        // _nativeSetterNames filters by name first. The walk then refuses the write if this class
        // or any superclass has a one-argument native instance property setter, because that
        // setter must run.
        if (_nativeSetterNames.Contains(name))
        {
            for (var cls = type; cls is not null; cls = cls.Superclass)
                if (_natives.ContainsKey(NativeKey(cls.Name, name, 1, NativeMemberKind.InstancePropertySetter)))
                    return false;
        }
        instance.SetFieldByIndex(slot, value);
        return true;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryPrimitiveUnary(TokenType operation, Value operand, SourceLocation source, out Value value)
    {
        AssertOwner();
        SetCheckedSourcePoint(source);
        value = default;
        if (!(operand.IsNumber || operand.IsBool) || operation is not (TokenType.Minus or TokenType.Not)) return false;
        value = operation == TokenType.Not ? Value.Bool(!operand.IsTruthy)
            : operand.IsInt ? Value.Int(-operand.AsInt)
            : operand.IsDouble ? Value.Dbl(-operand.AsDouble)
            : UnaryOwned(operation, operand);
        return true;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryPrimitiveBinary(TokenType operation, Value left, Value right, SourceLocation source, out Value value)
    {
        AssertOwner();
        SetCheckedSourcePoint(source);
        value = default;
        if (!(left.IsNumber || left.IsBool) || !(right.IsNumber || right.IsBool)) return false;
        value = left.IsNumber && right.IsNumber ? BinaryNumberOwned(operation, left, right)
            : BinaryOtherOwned(operation, left, right);
        return true;
    }
    public IExecutionProfileSink? ProfileSink { get; set; }
    /// <summary>
    /// The sink and activity are captured at entry and handed to the returned scope, so replacing
    /// ProfileSink later does not change where this scope reports.
    /// </summary>
    public IDisposable EnterProfileMethod(string identity)
    {
        AssertOwner(); var method = RequireMethod(identity);
        var profile = new ExecutionProfileMethod(method.Identity, method.DisplayName, method.Source);
        var activity = _profileActivity;
        ProfileSink?.MethodEntered(profile, activity, ActiveLogicalDepth());
        return new ProfileMethodScope(ProfileSink, profile, activity);
    }
    /// <summary>
    /// The activity is read once, so start and end report the same activity. CallEnded runs in
    /// finally and is reported even when the invocation throws.
    /// </summary>
    public Value ProfileCallOwned(string displayName, SourceLocation location, Func<Value> invocation)
    {
        var activity = _profileActivity;
        ProfileSink?.CallStarted(displayName, location, activity);
        try { return invocation(); }
        finally { ProfileSink?.CallEnded(activity); }
    }
    private void ProfileSuspend() => ProfileSink?.ActivitySuspended(_profileActivity);
    private void ProfileResume() => ProfileSink?.ActivityResumed(_profileActivity);
    /// <summary>
    /// A Bool-only variant of TrySetPrimitiveProperty with the same read-only, finalized and
    /// native-setter refusals. It is gated by CanUsePureScalarBody. context returns the object
    /// actually toggled, which is the frame's Me when isMe applies.
    /// </summary>
    public bool TryToggleBooleanProperty(Value receiver, bool isMe, string name, out Value context)
    {
        context = default;
        if (!CanUsePureScalarBody()) return false;
        var active = isMe && _frames.Count > 0 ? _frames[^1].Me : receiver;
        if (!active.IsObject) return false;
        var instance = active.AsObject;
        var type = instance.Class;
        if (instance.IsFinalized || !_activeClassTypes.Contains(type)) return false;
        if (type.ReadonlyPropertyNames?.Contains(name) == true) return false;
        if (!type.FieldSlots.TryGetValue(name, out var slot) ||
            !instance.TryGetFieldByIndex(slot, out var oldValue) ||
            !oldValue.IsBool) return false;
        if (_nativeSetterNames.Contains(name))
        {
            for (var cls = type; cls is not null; cls = cls.Superclass)
                if (_natives.ContainsKey(NativeKey(cls.Name, name, 1, NativeMemberKind.InstancePropertySetter)))
                    return false;
        }
        instance.SetFieldByIndex(slot, Value.Bool(!oldValue.AsBool));
        context = active;
        return true;
    }

    public Value ReadCurrentPropertyOwned(
        Value receiver,
        bool isMe,
        string name,
        string getterRuntimeName)
    {
        AssertOwner();
        var active = isMe && _frames.Count > 0 ? _frames[^1].Me : receiver;
        return ReadPropertyOwned(active, name, getterRuntimeName);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private TelsarenClass PropertyClass(Value receiver)
    {
        Check();
        if (receiver.IsNothing) throw Error("Cannot access a property because the receiver is Nothing.", ErrorCategory.NothingReference);
        var type = receiver.IsClass ? receiver.AsClass : receiver.IsObject ? receiver.AsObject.Class : null;
        if (type is null || !_activeClassTypes.Contains(type)) throw Error("Property receiver does not belong to this execution.", ErrorCategory.General);
        return type;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Value ReadPropertyOwned(Value receiver, string name, string getterRuntimeName)
    {
        var type = PropertyClass(receiver);
        if (receiver.IsClass && type.SharedFields.TryGetValue(name, out var shared)) return CopyOwned(shared);
        if (receiver.IsObject && type.FieldSlots.TryGetValue(name, out var slot)) return CopyOwned(receiver.AsObject.GetFieldByIndex(slot));
        return ReadAccessorPropertyOwned(type, receiver, name, getterRuntimeName);
    }

    /// <summary>
    /// A compiled getter of the matching kind wins. Objects then try a native property. Otherwise
    /// the error names a module, a class's shared member or the instance property, depending on the
    /// receiver.
    /// </summary>
    private Value ReadAccessorPropertyOwned(TelsarenClass type, Value receiver, string name, string getterRuntimeName)
    {
        var method = FindMember(type, getterRuntimeName, receiver.IsClass ? CompiledMethodKind.Shared : CompiledMethodKind.Instance);
        if (method is not null)
            return InvokeBody(method, receiver.IsClass ? default : receiver, default, null, false, false, null, true, true, false, false);
        // A native property uses exactly native instance-member resolution and
        // native ownership. No generated getter or source lookup is created.
        if (receiver.IsObject)
        {
            var entry = ResolveNativePropertySite(type, false, name);
            if (entry.Entry is not null)
                return InvokeNativeEntryOwned(entry.Owner, NativeMemberKind.InstanceProperty, entry.Entry, receiver);
        }
        throw Error(receiver.IsClass ? type.IsModule ? $"Module '{type.Name}' has no member '{name}'." : $"Class '{type.Name}' has no shared member '{name}'." : MissingInstancePropertyMessage(receiver, name), ErrorCategory.General);
    }

    /// <summary>
    /// Both entry points share SetPropertyCore. sourceCall picks dynamic lookup against the
    /// assigned value and is forwarded to InvokeBody.
    /// </summary>
    public void SetProperty(Value receiver, string name, string setterRuntimeName, Value borrowed)
        => SetPropertyCore(receiver, name, setterRuntimeName, borrowed, false);
    public void SetSourceProperty(Value receiver, string name, string setterRuntimeName, Value borrowed)
        => SetPropertyCore(receiver, name, setterRuntimeName, borrowed, true);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SetPropertyCore(Value receiver, string name, string setterRuntimeName, Value borrowed, bool sourceCall)
    {
        // The read-only check comes before the field check, so read-only names are rejected even
        // when backed by a field.
        var type = PropertyClass(receiver);
        if (type.ReadonlyPropertyNames?.Contains(name) == true) throw Error($"Cannot assign to read-only property '{name}'.", ErrorCategory.InvalidArgument);
        // Ordinary instance fields shadow a setter accessor.
        if (receiver.IsObject && type.FieldSlots.TryGetValue(name, out var fieldSlot))
        {
            SetInstanceField(receiver, name, borrowed, fieldSlot);
            return;
        }
        SetAccessorProperty(type, receiver, name, setterRuntimeName, borrowed, sourceCall);
    }

    private void SetAccessorProperty(TelsarenClass type, Value receiver, string name, string setterRuntimeName, Value borrowed, bool sourceCall)
    {
        // Source calls select the setter from the actual value; other calls use FindMember by kind
        // and value.
        var method = sourceCall
            ? FindDynamicMethod(type, receiver.IsClass, setterRuntimeName, [borrowed])
            : FindMember(type, setterRuntimeName, receiver.IsClass ? CompiledMethodKind.Shared : CompiledMethodKind.Instance, [borrowed]);
        // The setter's return value is released and pending destructions are drained before
        // returning.
        if (method is not null) { ReleaseValue(InvokeBody(method, receiver.IsClass ? default : receiver, [borrowed], null, false, false, null, !sourceCall, true, false, sourceCall)); Drain(); return; }
        if (receiver.IsClass)
        {
            // With no setter, a class receiver stores a shared field, creating it if absent. The
            // new value is copied in before the old one is released. TryGetValue leaves old
            // default when the field did not exist.
            ObjectDisposedException.ThrowIf(_disposing, this);
            type.SharedFields.TryGetValue(name, out var old);
            type.SharedFields[name] = CopyOwned(borrowed);
            ReleaseValue(old);
            return;
        }
        // Objects fall back to a native property setter; otherwise an undefined property error is
        // thrown.
        var native = NativePropertySetterSite(type, name);
        if (native.Entry is not null) { ReleaseValue(InvokeNativeEntryOwned(native.Owner, NativeMemberKind.InstanceProperty, native.Entry, receiver, [borrowed])); return; }
        throw Error(MissingInstancePropertyMessage(receiver, name), ErrorCategory.InvalidArgument);
    }
    /// <summary>
    /// Appends a hint when the top frame is not a closure, its Me is the receiver, and its Receiver
    /// is a different object. The hint applies when that object has the name as a declared field, a
    /// compiled "$get_name/" getter, or a native property on it or an ancestor. Then the message
    /// ends with "Use Self.Title to access the subscriber's property." for a name Title.
    /// </summary>
    private string MissingInstancePropertyMessage(Value receiver, string name)
    {
        var message = $"Undefined property '{name}' on type '{receiver.AsObject.Class.Name}'.";
        if (_frames.Count == 0) return message;
        var frame = _frames[^1];
        if (frame.Method.Kind == CompiledMethodKind.Closure || frame.Me != receiver || frame.Receiver == receiver || !frame.Receiver.IsObject)
            return message;
        var senderType = frame.Receiver.AsObject.Class;
        bool hasScriptProperty = senderType.HasDeclaredField(name) || FindMember(senderType, "$get_" + name + "/", CompiledMethodKind.Instance) is not null;
        for (var type = senderType; !hasScriptProperty && type is not null; type = type.Superclass)
            hasScriptProperty = _natives.ContainsKey(NativeKey(type.Name, name, 0, NativeMemberKind.InstanceProperty));
        if (!hasScriptProperty) return message;
        return message + " Use Self." + name + " to access the subscriber's property.";
    }

    public void ClearSharedFields()
    {
        // Repeats full passes until one pass finds every shared field Nothing, so values stored
        // while releasing and draining are cleared too. Keys are copied to an array because the
        // dictionary is assigned during iteration.
        AssertOwner(); bool progress;
        do
        {
            progress = false;
            foreach (var type in _classes.Values)
                foreach (var name in type.SharedFields.Keys.ToArray())
                {
                    var old = type.SharedFields[name];
                    if (old.IsNothing) continue;
                    type.SharedFields[name] = Value.NothingValue;
                    ReleaseValue(old);
                    progress = true;
                }
            Drain();
        } while (progress);
    }
    public bool TryGetRecursiveScalarMethod(string name, string identity, out CompiledMethod method)
    { Check(); method = null!;
        // Matches only when no debugger is attached, the method is active, and the global holds a
        // live callable of this execution. That callable must have no captures, no bound receiver
        // and exactly the given identity.
        if (Debugger is null && !_inactiveMethods.Contains(identity) && _globals.TryGetValue(name, out var stored) && stored.IsRef && stored.AsHeapObject is CompiledCallable { Execution: var owner, IsFinalized: false } candidate && owner == this &&
            candidate.CaptureCount == 0 && candidate.Receiver.IsNothing && candidate.Method.Identity == identity) { method = candidate.Method; }
        else return false;
        // Async functions use the task-returning source contract, and a generic callable needs its
        // runtime type-argument vector. A weakly selected name may be a parameter, local, field or
        // property access, so exact recursive callable identity is required.
        return method.Kind == CompiledMethodKind.Global && !method.IsAsync && !method.HasParamArray &&
            method.TypeParameters.Count == 0 && method.LexicalTypeParameters.Count == 0;
    }

    /// <summary>
    /// The depth limit counts parked depth as well as active frames, and also fails when the native
    /// stack is short. Frames are reused from _spareFrames and linked to the previous top.
    /// LeaveScalarInvocation must pop it.
    /// </summary>
    public void EnterScalarInvocation(CompiledMethod method, SourceLocation callSource)
    {
        Check(); SetCheckedSourcePoint(callSource);
        if (ActiveLogicalDepth() + _parkedDepth >= MaximumDepth || !RuntimeHelpers.TryEnsureSufficientExecutionStack()) throw Error("Call depth exceeded.", ErrorCategory.InvalidArgument);
        var frame = _spareFrames.Count == 0 ? new Frame() : _spareFrames.Pop();
        frame.Method = method; frame.Location = method.Source;
        frame.Parent = _frames.Count == 0 ? null : _frames[^1];
        _frames.Add(frame);
    }
    public void LeaveScalarInvocation() { AssertOwner(); LeaveFrame(); }
    /// <summary>
    /// Bumping the version makes every cached source site stale, so it is re-resolved on its next
    /// call.
    /// </summary>
    private void InvalidateDispatch() { _dispatchTables.Clear(); _dispatchVersion++; }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Value InvokeSourceSiteTransferredOwned(int site, string name, Value receiver, ReadOnlySpan<Value> arguments, TelsarenClass[]? typeArguments = null)
    { var completed = false; try { Check();
        if (receiver.IsObject && typeArguments is null && _activeClassTypes.Contains(receiver.AsObject.Class))
        { if (site < 0) throw new ArgumentOutOfRangeException(nameof(site));
        // Growth takes the largest of site+1, 8 and double the length; for example, length 8 and
        // site 20 give max(21, 16) = 21.
        if (site >= _sourceSites.Length) Array.Resize(ref _sourceSites, Math.Max(checked(site + 1), Math.Max(8, _sourceSites.Length * 2)));
        var type = receiver.AsObject.Class; var cached = _sourceSites[site];
        // A cached entry is reused only for the same class, dispatch version, case-insensitive
        // name, hierarchy and argument count. A null resolution falls through to dynamic
        // invocation.
        if (cached is null || type != cached.Type || cached.Version != _dispatchVersion || !string.Equals(cached.Name, name, StringComparison.OrdinalIgnoreCase) || !SameHierarchy(cached.Hierarchy, type) || cached.Arity != arguments.Length) cached = _sourceSites[site] = ResolveSourceSite(type, name, arguments.Length);
        if (cached is not null)
        { completed = true; return arguments.IsEmpty ? InvokeSourceZeroArgumentOwned(cached.Method, receiver) : InvokeSourceExactOwned(cached.Method, receiver, arguments); } }
        completed = true; return InvokeDynamicTransferredOwned(name, receiver, arguments, typeArguments); }
    finally { if (!completed) { ReleaseValue(receiver); ReleaseArguments(arguments); Drain(); } } }
}
