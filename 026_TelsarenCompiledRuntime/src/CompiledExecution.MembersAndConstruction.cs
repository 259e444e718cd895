/*
 * Resolves and calls members on runtime values, builds class instances, writes fields and by-ref
 * cells, turns objects into strings, and registers and dispatches native members. A member call
 * tries compiled methods on the receiver's class first, then natives up the superclass chain, then
 * natives keyed by the value's type name or by Object. Construction checks that the class belongs
 * to this execution, picks a constructor by one of three lookup routes, creates the instance with
 * default fields and bound event handlers, and then runs the constructor body. Stored values are
 * retained before use and old values released afterwards, and failure paths release what they
 * created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.VM;
using Telsaren.WorkerProtocol;
using VMErrorCategory = Telsaren.VM.ErrorCategory;
using DiffValue = Telsaren.VM.Value;
using OrderableValue = Telsaren.VM.Value;
namespace Telsaren.CompiledRuntime;
public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry, IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable, IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    /// <summary>
    /// Compiled methods are matched by name prefix and arity only, with no per-argument type check,
    /// and the first match in GetRuntimeMethods order wins. Natives come next, and the error names
    /// the value's type, or Unknown when it has none.
    /// </summary>
    public DiffValue InvokeMemberOwned(DiffValue receiver, string name, ReadOnlySpan<DiffValue> arguments = default)
    {
        Check();
        if (receiver.IsObject)
        {
            var type = PropertyClass(receiver);
            int argumentCount = arguments.Length;
            // The "/" separator keeps prefixes apart: for name "Push", "Push/Integer" matches but
            // "PushAll/Integer" does not.
            var runtimeMethod = GetRuntimeMethods(type).FirstOrDefault(method => method.RuntimeName.StartsWith(name + "/", StringComparison.OrdinalIgnoreCase) && method.Handle is CompiledMethod candidate && AcceptsArity(candidate, argumentCount));
            if (runtimeMethod != null) return InvokeMetadataMethodOwned(runtimeMethod, receiver, arguments);
            for (var current = type; current != null; current = current.Superclass)
            {
                // Within each class, an exact-arity native is tried before a variadic (-1) one. A
                // subclass's variadic native therefore wins over an exact-arity native on a
                // superclass.
                if (HasNativeMethod(current.Name, name, arguments.Length) || HasNativeMethod(current.Name, name, -1)) return InvokeNativeOwned(current.Name, name, NativeMemberKind.InstanceMethod, receiver, arguments);
            }
        }
        string? valueType = Telsaren.VM.VM.GetValueTypeName(receiver);
        // A native on the value's own type name is preferred over one on Object. Object is only
        // checked at the exact arity, never at -1.
        if (valueType != null && (HasNativeMethod(valueType, name, arguments.Length) || HasNativeMethod("Object", name, arguments.Length))) return InvokeNativeOwned(HasNativeMethod(valueType, name, arguments.Length) ? valueType : "Object", name, NativeMemberKind.InstanceMethod, receiver, arguments);
        throw Error($"No matching method '{name}' on type '{valueType ?? "Unknown"}'.", VMErrorCategory.General);
    }
    /// <summary>
    /// Only the InstanceMethod kind is consulted, so property natives and setters never satisfy
    /// this check.
    /// </summary>
    private bool HasNativeMethod(string type, string name, int arity) => _natives.ContainsKey(NativeKey(type, name, arity, NativeMemberKind.InstanceMethod));
    /// <summary>
    /// Walks from the most derived class upward, scanning every method in each pass. It skips
    /// inactive methods, methods of another kind, and methods declared on a different class. The
    /// name may match the raw runtime name or its unmangled form. The first method whose arity and
    /// each argument match is returned, so order within one class follows _methods enumeration.
    /// Returns null when none fits.
    /// </summary>
    private CompiledMethod? FindMember(TelsarenClass type, string name, CompiledMethodKind kind, ReadOnlySpan<DiffValue> arguments = default)
    {
        for (var current = type; current != null; current = current.Superclass)
        {
            foreach (var method in _methods.Values)
            {
                if (_inactiveMethods.Contains(method.Identity) || method.Kind != kind || !string.Equals(method.DeclaringType, current.Name, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(method.RuntimeName, name, StringComparison.OrdinalIgnoreCase) && !string.Equals(TelsarenClass.UnmangleMethodName(method.RuntimeName), name, StringComparison.OrdinalIgnoreCase)) continue;
                if (!AcceptsArity(method, arguments.Length)) continue;
                bool matches = true;
                for (int index = 0; index < arguments.Length; index++) if (!ArgumentMatches(method, index, arguments[index])) { matches = false; break; }
                if (matches) return method;
            }
        }
        return null;
    }
    /// <summary>
    /// Example: MinimumArity 1 with three parameter types and no param array accepts counts 1 to 3.
    /// With a param array, any count from 1 up is accepted.
    /// </summary>
    private static bool AcceptsArity(CompiledMethod method, int count) => count >= method.MinimumArity && (method.HasParamArray || count <= method.ParameterTypes.Count);
    /// <summary>
    /// With a param array, the last declared parameter is the array itself. Every index at or
    /// beyond it maps to the element type. With two declared parameters, indexes 1, 2, 3 and so on
    /// all use ParamArrayElementType.
    /// </summary>
    private static string ArgumentType(CompiledMethod method, int index) => method.HasParamArray && index >= method.ParameterTypes.Count - 1 ? method.ParamArrayElementType! : method.ParameterTypes[index];
    private bool ArgumentMatches(CompiledMethod method, int index, DiffValue value)
    {
        // By-value parameters are checked by assignability. A by-ref parameter needs a plain
        // TelsarenRef, not a callable or owned-state ref, whose current value matches the parameter.
        if (index >= method.ByRefParameters.Count || !method.ByRefParameters[index]) return Assignable(value, ArgumentType(method, index));
        if (!value.IsRef) return false;
        var reference = value.AsHeapObject as TelsarenRef;
        if (reference is null || reference is IExecutionCallableValue || reference is CompiledOwnedState) return false;
        var expected = ArgumentType(method, index);
        // A fixed-width integer on either side is checked with RuntimeValueTypes.IsAssignable
        // directly. This skips Assignable's looser rules, such as Nothing counting as a Number.
        return reference.Value.IsFixedWidthInteger || Telsaren.Compiler.IntegralTypes.IsFixedWidth(expected) ? RuntimeValueTypes.IsAssignable(reference.Value, expected) : Assignable(reference.Value, expected);
    }
    /// <summary>
    /// Example: three parameter types (two fixed plus the array) and five arguments give fixedCount
    /// = min(5, 2) = 2. Packed then has length 3, and packed[2] is a new array of arguments 2
    /// through 4. With one argument, fixedCount is 1 and packed has only two slots.
    /// </summary>
    private DiffValue[] PackParamArrayOwned(CompiledMethod method, ReadOnlySpan<DiffValue> arguments)
    {
        int fixedCount = Math.Min(arguments.Length, method.ParameterTypes.Count - 1);
        var packed = new DiffValue[fixedCount + 1];
        packed[^1] = CreateArrayOwned(arguments[fixedCount..]);
        arguments[..fixedCount].CopyTo(packed);
        // CreateArray retains each tail value into the new array, so the caller's references to
        // those tail arguments are released here. The fixed arguments are copied without a retain.
        ReleaseArguments(arguments[fixedCount..]);
        return packed;
    }
    /// <summary>
    /// Rules are tried in order and the first that accepts returns true. Nothing is accepted for
    /// Number, and an Int is accepted for any enum class name. For objects, each class in the chain
    /// is compared by name, along with the interfaces listed directly on that class.
    /// </summary>
    private bool Assignable(DiffValue value, string type)
    {
        if (value.IsTask && string.Equals(type, "Task", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(type, "Comparable", StringComparison.OrdinalIgnoreCase) && RuntimeValueTypes.IsAssignable(value, type)) return true;
        if (string.Equals(type, "Iterable", StringComparison.OrdinalIgnoreCase) && (value.IsArray || value.IsDictionary || value.IsString)) return true;
        if (TelsarenClass.IsTypeCompatible(value.TypeName, type)) return true;
        if (value.IsNumber && string.Equals(type, "Number", StringComparison.OrdinalIgnoreCase)) return true;
        if (value.IsNothing && string.Equals(type, "Number", StringComparison.OrdinalIgnoreCase)) return true;
        if (value.IsInt && _classes.TryGetValue(type, out var enumerationClass) && enumerationClass.IsEnum) return true;
        if (value.IsNothing && _classes.ContainsKey(type) && RuntimeValueTypes.IsNothingAllowed(value, type)) return true;
        if (value.IsObject)
        {
            for (var current = ((TelsarenInstance)value.AsObject).Class; current != null; current = current.Superclass)
            {
                if (string.Equals(current.Name, type, StringComparison.OrdinalIgnoreCase)) return true;
                foreach (var runtimeInterface in current.Interfaces) if (string.Equals(runtimeInterface.Name, type, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }
    private void ValidateReceiver(CompiledMethod method, DiffValue receiver)
    {
        // A callable is treated as static when it has the default kind, is Shared, or is a closure
        // that has no declaring type or whose ClosureEdges lacks -2. A null ClosureEdges with a
        // declaring type makes the comparison false, so such a closure takes the instance path.
        if (method.Kind == default(CompiledMethodKind) || method.Kind == CompiledMethodKind.Shared || (method.Kind == CompiledMethodKind.Closure && (method.DeclaringType is null || method.ClosureEdges?.Contains(-2) == false)))
        {
            if (!receiver.IsNothing) throw Error("A static callable cannot receive an instance.", VMErrorCategory.TypeMismatch);
            return;
        }
        // Besides assignability, the receiver's class object must be the very instance registered
        // in _classes under its name. An instance whose class object differs from the registered
        // one is therefore rejected.
        if (!receiver.IsObject || !Assignable(receiver, method.DeclaringType!) || !_classes.TryGetValue(((TelsarenInstance)receiver.AsObject).Class.Name, out var declared) || declared != ((TelsarenInstance)receiver.AsObject).Class) throw Error("Callable requires an instance of " + method.DeclaringType + ".", receiver.IsNothing ? VMErrorCategory.NothingReference : VMErrorCategory.TypeMismatch);
    }
    /// <summary>
    /// The non-transferred form leaves the arguments with the caller. The Transferred forms hand
    /// the array over, and Construct releases it itself if no constructor body runs.
    /// </summary>
    public DiffValue ConstructOwned(TelsarenClass type, ReadOnlySpan<DiffValue> arguments = default) => Construct(type, arguments, false, "Constructor");
    public DiffValue ConstructTransferredOwned(TelsarenClass type, DiffValue[] arguments) => Construct(type, arguments, true, "Constructor");
    public DiffValue ConstructSourceExactTransferredOwned(TelsarenClass type, string constructorName, DiffValue[] arguments) => Construct(type, arguments, true, constructorName, sourceCall: true);
    public DiffValue ConstructExactTransferredOwned(TelsarenClass type, string constructorName, DiffValue[] arguments) => Construct(type, arguments, true, constructorName);
    public DiffValue ConstructBuiltinBaseTransferredOwned(TelsarenClass type, string baseName, DiffValue[] arguments) => Construct(type, arguments, true, runtimeConstructorBase: baseName);
    /// <summary>
    /// Plugin classes are routed through Construct's source-call lookup. Every other path releases
    /// the arguments in the finally block, because the native constructor call retains its own
    /// copies for its duration.
    /// </summary>
    public DiffValue ConstructNativeTransferredOwned(TelsarenClass type, DiffValue[] arguments)
    {
        if (_pluginClasses.Contains(type.Name)) return Construct(type, arguments, true, sourceCall: true);
        try
        {
            Check();
            // Only catalogued native classes or the four listed names are allowed. The class
            // object must also be the same one RequireClass returns for that name.
            if ((!Telsaren.Compiler.CompiledNativeCatalogue.Contains(type.Name) && type.Name is not ("HashSet" or "CriticalSection" or "CancellationTokenSource" or "Semaphore")) || type != RequireClass(type.Name))
                throw Error("Native construction requires this execution's registered native class.", VMErrorCategory.TypeMismatch);
            if (type.IsAbstract || type.IsInterface || type.IsModule || type.IsEnum) throw Error("Type '" + type.Name + "' cannot be instantiated.", VMErrorCategory.General);
            var instance = CreateInstanceWithDefaultsOwned(type);
            try
            {
                // A zero-argument call on a class whose catalogue entry has only a default
                // constructor skips the native constructor entirely.
                if (arguments.Length == 0 && Telsaren.Compiler.CompiledNativeCatalogue.HasDefaultOnlyConstructor(type.Name)) return instance;
                ReleaseValue(InvokeNativeOwned(type.Name, "Constructor", NativeMemberKind.InstanceMethod, instance, arguments));
                return instance;
            }
            catch { ReleaseValue(instance); Drain(); throw; }
        }
        finally { ReleaseArguments(arguments); }
    }
    private DiffValue Construct(TelsarenClass type, ReadOnlySpan<DiffValue> arguments, bool transferred, string constructorName = "Constructor", string? runtimeConstructorBase = null, bool sourceCall = false)
    {
        // Becomes true just before InvokeBody takes over the arguments. Any throw before that
        // point leaves it false, so the finally releases transferred arguments exactly once.
        bool transferComplete = false;
        try {
        Check();
        if (!_classes.TryGetValue(type.Name, out var canonical) || canonical != type) throw Error("Class does not belong to this execution.", VMErrorCategory.TypeMismatch);
        if (_inactiveClasses.Contains(type.Name)) throw Error("Class '" + type.Name + "' has not been initialised.", VMErrorCategory.General);
        if (type.IsAbstract || type.IsInterface || type.IsModule || type.IsEnum) throw Error("Type '" + type.Name + "' cannot be instantiated.", VMErrorCategory.General);
        // Three routes: a builtin base constructor when runtimeConstructorBase is set, a dynamic
        // lookup restricted to constructors for source calls, and FindMember otherwise.
        var constructor = runtimeConstructorBase is null ? sourceCall ? FindDynamicMethod(type, false, constructorName, arguments, method => method.Kind == CompiledMethodKind.Constructor) : FindMember(type, constructorName, CompiledMethodKind.Constructor, arguments) : FindBuiltinConstructor(runtimeConstructorBase, type, arguments);
        // Leaving out a constructor is allowed only with zero arguments when the class declares no
        // active constructor of its own. Example: a class with only Constructor(x), called with no
        // arguments, fails here. Constructors on superclasses are not consulted by this check.
        if (constructor == null && (arguments.Length != 0 || _methods.Values.Any(m => !_inactiveMethods.Contains(m.Identity) && m.Kind == CompiledMethodKind.Constructor && string.Equals(m.DeclaringType, type.Name, StringComparison.OrdinalIgnoreCase)))) throw Error("No matching constructor on type '" + type.Name + "'.", VMErrorCategory.General);
        var instance = CreateInstanceWithDefaultsOwned(type);
        try {
            // The constructor's return value is released, and the instance created above is what
            // gets returned. If the body throws, the instance is released and Drain runs before
            // the exception propagates.
            if (constructor != null) { transferComplete = true; ReleaseValue(InvokeBody(constructor, instance, arguments, null, transferred, false, null, !sourceCall && runtimeConstructorBase == null, true, false, sourceCall)); }
            return instance;
        } catch { ReleaseValue(instance); Drain(); throw; }
        } finally { if (transferred && !transferComplete) ReleaseArguments(arguments); }
    }
    public DiffValue CreateNativeInstance(string typeName) => CreateInstanceWithDefaults(RequireClass(typeName), false);
    private DiffValue CreateInstanceWithDefaultsOwned(TelsarenClass type) => CreateInstanceWithDefaults(type, true);
    /// <summary>
    /// Each new instance is tracked by _arc before any field is set. When owned is true, the
    /// returned value is an owned copy made with CopyOwned.
    /// </summary>
    private DiffValue CreateInstanceWithDefaults(TelsarenClass type, bool owned)
    {
        var instance = new CompiledInstance(this, type);
        _arc.Track(instance);
        DiffValue owner = owned ? CopyOwned(DiffValue.Obj(instance)) : DiffValue.Obj(instance);
        try
        {
            foreach (var field in type.DeclaredFields)
            {
                // Fields whose names start with "$event_" each get a fresh empty array. Array
                // defaults are deep-cloned so instances never share the class's default array, and
                // other values are copied as owned.
                DiffValue defaultValue = field.Key.StartsWith("$event_", StringComparison.OrdinalIgnoreCase)
                    ? CreateArrayOwned(default)
                    : field.Value.IsArray ? CloneArrayOwned(field.Value.AsArray) : CopyOwned(field.Value);
                instance.SetField(field.Key, defaultValue);
            }
            foreach (var binding in type.EventHandlerBindings)
            {
                CompiledMethod? handler = null;
                for (var current = type; current != null && handler == null; current = current.Superclass)
                    handler = _methods.Values.FirstOrDefault(c => !_inactiveMethods.Contains(c.Identity) && c.Kind == CompiledMethodKind.Instance && c.DeclaringType == current.Name && c.RuntimeName.Equals(binding.HandlerMethodName, StringComparison.OrdinalIgnoreCase));
                if (handler == null) throw Error("Event handler method is unavailable.", VMErrorCategory.General);
                var bound = BindOwned(handler.Identity, owner);
                // The event array receives its own owned copy of the bound callable, and the
                // finally releases the local binding.
                try { var array = instance.GetField(binding.EventFieldName).AsArray; array.Add(CopyOwned(bound)); }
                finally { ReleaseValue(bound); }
            }
            return owner;
        }
        catch { ReleaseValue(owned ? owner : CopyOwned(owner)); Drain(); throw; }
    }
    public DiffValue CreateArrayOwned(ReadOnlySpan<DiffValue> values) => CopyOwned(CreateArray(values));
    public DiffValue CreateArray(ReadOnlySpan<DiffValue> values)
    {
        Check();
        var array = new TelsarenArray(values.Length);
        _arc.Track(array);
        // Each element is retained before it is added. If adding fails, the partly filled array is
        // released through an owned copy of itself.
        try { foreach (var value in values) { RetainValue(value); array.Add(value); } return DiffValue.Array(array); }
        catch { ReleaseValue(CopyOwned(DiffValue.Array(array))); Drain(); throw; }
    }
    private DiffValue CloneArrayOwned(TelsarenArray source)
    {
        var clones = new List<DiffValue>();
        // Nested arrays are cloned recursively. CreateArrayOwned retains each clone again, and the
        // finally drops these temporaries, leaving each element referenced by the new array alone.
        try { foreach (var item in source) clones.Add(item.IsArray ? CloneArrayOwned(item.AsArray) : CopyOwned(item)); return CreateArrayOwned(clones.ToArray()); }
        finally { foreach (var item in clones) ReleaseValue(item); }
    }
    public void SetField(DiffValue receiver, string name, DiffValue replacement)
    {
        Check();
        if (receiver.IsNothing) throw Error("Cannot write a property because the receiver is Nothing.", VMErrorCategory.NothingReference);
        // A class value as receiver writes a shared metadata property instead of an instance
        // field.
        if (receiver.IsClass) { WriteMetadataProperty(receiver, name, replacement); return; }
        if (!receiver.IsObject) throw Error("A field requires an object receiver.", VMErrorCategory.TypeMismatch);
        // An unknown name gives slot -1. SetInstanceField reports that as an error unless a native
        // setter handles the name first.
        int slot = ((TelsarenInstance)receiver.AsObject).Class.FieldSlots.GetValueOrDefault(name, -1);
        SetInstanceField(receiver, name, replacement, slot);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SetInstanceField(DiffValue receiver, string name, DiffValue replacement, int slot, bool readonlyChecked = false)
    {
        var instance = (TelsarenInstance)receiver.AsObject;
        if (_nativeSetterNames.Contains(name) && TryInvokeNativeFieldSetter(instance.Class, receiver, name, replacement)) return;
        if (slot < 0) throw Error("Unknown field '" + name + "'.", VMErrorCategory.General);
        if (!readonlyChecked && instance.Class.ReadonlyPropertyNames?.Contains(name) == true) throw Error("Cannot assign to read-only property '" + name + "'.", VMErrorCategory.General);
        var old = instance.GetFieldByIndex(slot);
        RetainValue(replacement);
        instance.SetFieldByIndex(slot, replacement);
        ReleaseValue(old);
    }
    /// <summary>
    /// Looks for a one-argument setter native up the class chain. The first class that has one
    /// handles the write, and that call's result is released.
    /// </summary>
    private bool TryInvokeNativeFieldSetter(TelsarenClass owner, DiffValue receiver, string name, DiffValue replacement)
    {
        for (var current = owner; current != null; current = current.Superclass)
            if (_natives.ContainsKey(NativeKey(current.Name, name, 1, NativeMemberKind.InstancePropertySetter))) { ReleaseValue(InvokeNativeOwned(current.Name, name, NativeMemberKind.InstancePropertySetter, receiver, new[] { replacement })); return true; }
        return false;
    }
    public DiffValue CreateReferenceOwned(DiffValue value)
    {
        Check();
        // The retain belongs to the new reference. If tracking it throws, the retain is undone
        // before rethrowing.
        RetainValue(value);
        var reference = new TelsarenRef(value);
        try
        {
            _arc.Track(reference);
        }
        catch
        {
            ReleaseValue(value);
            throw;
        }
        return CopyOwned(DiffValue.Ref(reference));
    }
    public void SetByRefValueFromNative(DiffValue reference, DiffValue value)
    {
        Check();
        if (!reference.IsRef || reference.AsHeapObject is not TelsarenRef || reference.AsHeapObject is IExecutionCallableValue || reference.AsHeapObject is CompiledOwnedState) throw Error("ByRef argument must be a reference.", VMErrorCategory.TypeMismatch);
        // The new value is retained before the old one is released, the same order
        // SetInstanceField uses.
        var target = reference.AsRef; var old = target.Value; RetainValue(value); target.Value = value; ReleaseValue(old);
    }
    public DiffValue ReadReferenceOwned(DiffValue reference)
    {
        Check();
        if (!reference.IsRef || reference.AsHeapObject is not TelsarenRef target || reference.AsHeapObject is IExecutionCallableValue || reference.AsHeapObject is CompiledOwnedState) throw Error("ByRef argument must be a reference.", VMErrorCategory.TypeMismatch);
        // Callable and owned-state references are rejected just as in ArgumentMatches. The caller
        // receives an owned copy of the value held by the reference.
        return CopyOwned(target.Value);
    }
    public string StringifyValue(DiffValue value)
    {
        Check();
        if (!value.IsObject) return value.ToString();
        var type = ((TelsarenInstance)value.AsObject).Class;
        // Only a compiled method whose runtime name is exactly "ToString/" is used, meaning one
        // with no parameters in this naming.
        var stringified = GetRuntimeMethods(type).FirstOrDefault(metadata => metadata.RuntimeName.Equals("ToString/", StringComparison.OrdinalIgnoreCase))?.Handle as CompiledMethod;
        DiffValue result;
        if (stringified != null) result = InvokeBody(stringified, value, default, null, false, false, null, true, true, false, false);
        else
        {
            string? nativeBase = null;
            // Native ToString is searched up the chain but stops before Object. Without a match,
            // the value's own ToString() is used.
            for (var current = type; current != null && !current.Name.Equals("Object", StringComparison.OrdinalIgnoreCase); current = current.Superclass)
                if (FindDynamicNative(current.Name, "ToString", 0, false) != null) { nativeBase = current.Name; break; }
            if (nativeBase == null) return value.ToString();
            result = InvokeNativeOwned(nativeBase, "ToString", NativeMemberKind.InstanceMethod, value, default);
        }
        // A non-String result is an error. Either way, the result is released after its text is
        // read.
        try { if (!result.IsString) throw Error("ToString() must return a String.", VMErrorCategory.TypeMismatch); return result.AsString; } finally { ReleaseValue(result); }
    }
    public void SendOutput(string text) { Check(); OnOutput?.Invoke(text); }
    /// <summary>
    /// When no input handler is attached, or the handler returns null, an empty string is returned.
    /// </summary>
    public string ReadInput() { Check(); return OnInput?.Invoke() ?? ""; }
    public DiffValue InvokeNativeOwned(string? type, string name, NativeMemberKind kind, DiffValue receiver, ReadOnlySpan<DiffValue> arguments = default)
    {
        Check();
        // An exact-arity entry is looked up first, then the variadic key with arity -1. A null
        // type is reported as Global.
        if (!_natives.TryGetValue(NativeKey(type, name, arguments.Length, kind), out var entry) && !_natives.TryGetValue(NativeKey(type, name, -1, kind), out entry)) throw Error($"No matching native member '{name}' on type '{type ?? "Global"}'.", VMErrorCategory.General);
        return InvokeNativeEntryOwned(type, kind, entry, receiver, arguments);
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private DiffValue InvokeNativeEntryOwned(string? type, NativeMemberKind kind, NativeEntry entry, DiffValue receiver, ReadOnlySpan<DiffValue> arguments = default, bool inputsOwned = false, bool receiverValidated = false)
    {
        bool wantsReceiver = kind is NativeMemberKind.InstanceMethod or NativeMemberKind.InstanceProperty or NativeMemberKind.InstancePropertySetter;
        if (wantsReceiver && !receiverValidated && (receiver.IsNothing || !Assignable(receiver, type!))) throw Error("Native member requires a " + type + " receiver.", receiver.IsNothing ? VMErrorCategory.NothingReference : VMErrorCategory.TypeMismatch);
        if (wantsReceiver && !receiverValidated && receiver.IsObject) PropertyClass(receiver);
        if (!wantsReceiver && !receiver.IsNothing) throw Error("A static native member cannot receive an instance.", VMErrorCategory.TypeMismatch);
        int expected = arguments.Length + (wantsReceiver ? 1 : 0);
        var inline = default(NativeArgumentSlots);
        var rented = expected > 4 ? RentNativeArguments(expected) : null;
        Span<DiffValue> values = rented is null ? ((Span<DiffValue>)inline)[..expected] : rented.AsSpan(0, expected);
        if (wantsReceiver) values[0] = receiver;
        arguments.CopyTo(values[(wantsReceiver ? 1 : 0)..]);
        // Integral arguments may be widened according to the catalogue signature of the member.
        // This happens only for typed natives.
        if (type is not null && Telsaren.VM.NativeIntegralArguments.NeedsWidening(values, wantsReceiver ? 1 : 0)) { var widened = Telsaren.VM.NativeIntegralArguments.Widen(values, wantsReceiver ? 1 : 0, Telsaren.VM.NativeIntegralArguments.FromMembers(MethodCatalog.GetMembers(type), entry.Name, !wantsReceiver, kind is NativeMemberKind.InstancePropertySetter or NativeMemberKind.SharedPropertySetter)); if (widened is not null) widened.CopyTo(values); }
        int retained = 0;
        try
        {
            // retained counts successful retains so the finally releases exactly those, in reverse
            // order. With inputsOwned, nothing is retained here and nothing is released.
            if (!inputsOwned) for (; retained < values.Length; retained++) RetainValue(values[retained]);
            // The native's result is taken as an owned copy. If the Check that follows throws,
            // that copy is released.
            var owner = CopyOwned(entry.Body(this, values));
            try { Check(); return owner; }
            catch { ReleaseValue(owner); throw; }
        }
        catch (VM.RuntimeError error) { throw CaptureError(error); }
        catch (InvalidCastException error) { throw CaptureError(new VM.RuntimeError(error.Message, CurrentLocation, VM.ErrorCategory.TypeMismatch)); }
        catch (Exception error) when (error is not IExecutionControlSignal) { CaptureBackendFailure(error); throw; }
        finally { try { for (int index = retained - 1; index >= 0; index--) { var value = values[index]; values[index] = default; ReleaseValue(value); } } finally { values.Clear(); if (rented is not null) _nativeArgumentDepth--; } }
    }
    /// <summary>
    /// A later registration with the same key replaces the earlier entry. Every registration bumps
    /// _nativeVersion.
    /// </summary>
    private void AddNative(string? type, string name, int arity, NativeMemberKind kind, ExecutionNativeFn body)
    {
        Check();
        ArgumentNullException.ThrowIfNull(body);
        // For Integer instance methods with arity 1 or -1, the entry under the unmangled name is
        // removed from _integerBinaries.
        if (kind == NativeMemberKind.InstanceMethod && (arity == -1 || arity == 1) && string.Equals(type, "Integer", StringComparison.OrdinalIgnoreCase)) _integerBinaries.Remove(TelsarenClass.UnmangleMethodName(name));
        // Setter names are recorded so that SetInstanceField knows to try a native setter for that
        // field name.
        _natives[NativeKey(type, name, arity, kind)] = new NativeEntry(body, name); if (kind == NativeMemberKind.InstancePropertySetter) _nativeSetterNames.Add(name);
        _nativeVersion++;
    }
    /// <summary>
    /// Global natives are stored with a null type and the Global kind.
    /// </summary>
    public void DefineNative(string name, int arity, ExecutionNativeFn body) => AddNative(null, name, arity, NativeMemberKind.Global, body);
}
