/*
 * Resolves names and calls for compiled code, records class metadata (shared fields, properties,
 * events), restores hidden callables, and turns runtime errors into exception instances. Most
 * entry points take ownership of the receiver and arguments: each one either hands them to an
 * invocation routine and sets a consumed flag, or releases them and drains in a finally block. A
 * direct call first tries the cached slots in its site, checking the receiver's class, the
 * dispatch version and the hierarchy, then re-resolves through ResolveSourceSite, then falls back
 * to the numbered source-dispatch path. A dynamic call searches the dispatch table, then natives
 * up the superclass chain, then Object natives, then a callable held in a declared field. Errors
 * are rooted in _errors once per RuntimeError, together with their extra fields, so ExceptionOwned
 * can hand back the one materialized instance.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Telsaren.CompiledRuntime;

/// <summary>Owned retained state created by compiled code.</summary>
public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry, IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable, IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    /// <summary>Returns an inspectable class for a callable value that has one.</summary>
    /// <exception cref="RuntimeError">The callee cannot construct a class instance.</exception>
    public TelsarenClass ClassForConstruction(Value callee)
    {
        Check();
        // Any value that is not a class fails with the same message as an ordinary call to a
        // non-callable value.
        if (!callee.IsClass)
            throw Error("Can only call functions and classes.", ErrorCategory.General);
        return callee.AsClass;
    }

    /// <summary>Restores a module class or member that was hidden by a plugin load or unload.</summary>
    public void ActivateMethod(string identity)
    {
        Check();
        // The identity must name a method that was registered earlier, whether or not it is
        // currently active.
        if (!_methods.TryGetValue(identity, out var method))
            throw Error("Unknown prepared callable.", ErrorCategory.General);
        // RequireClass throws when the declaring class is itself inactive or unknown, so a member
        // cannot be restored before its class.
        if (method.DeclaringType != null)
            RequireClass(method.DeclaringType);
        _inactiveMethods.Remove(identity);
        // Invalidated after the inactive set shrinks so that later lookups can see the restored
        // member again.
        InvalidateDispatch();
        // Only globals and shared members of module classes are re-bound as global names; instance
        // members and shared members of ordinary classes are reached through their class.
        if (method.Kind == CompiledMethodKind.Global || (method.Kind == CompiledMethodKind.Shared && method.DeclaringType != null && RequireClass(method.DeclaringType).IsModule))
        {
            // A module member gets its class name and a dot as prefix; a global gets none.
            var prefix = method.DeclaringType == null ? "" : method.DeclaringType + ".";
            // The callable is owned by this method, and the finally block releases this method's
            // reference after both DefineGlobal calls have run.
            var callable = BindOwned(identity, default, default);
            // The mangled runtime name is defined for every module member, and for a global only
            // when more than one global shares its unmangled name and parameter count, so
            // overloads stay reachable by their full names.
            try
            {
                // Restore the qualified form before the plain form.
                if (method.DeclaringType != null || _methods.Values.Count(other => other.Kind == CompiledMethodKind.Global &&
                    string.Equals(TelsarenClass.UnmangleMethodName(other.RuntimeName), TelsarenClass.UnmangleMethodName(method.RuntimeName), StringComparison.OrdinalIgnoreCase) && other.ParameterTypes.Count == method.ParameterTypes.Count) > 1)
                    DefineGlobal(prefix + method.RuntimeName, callable);
                // The unmangled name is always defined, so the plain name resolves to the method
                // restored most recently.
                DefineGlobal(prefix + TelsarenClass.UnmangleMethodName(method.RuntimeName), callable);
            }
            finally { ReleaseValue(callable); }
        }
    }

    /// <summary>Assigns the metadata-held shared field that runtime API calls use.</summary>
    public void DeclareShared(string className, string name, Value borrowed, string? metadataTypeName, bool isReadonly)
    {
        Check();
        // Metadata is refused once disposal has started, so no new owned values are stored while
        // the execution tears down.
        ObjectDisposedException.ThrowIf(_disposing, this);
        var type = RequireClass(className);
        // The copy is taken before the previous value is released, so re-declaring a field with
        // its current value never drops that value's last reference.
        var owned = CopyOwned(borrowed);
        type.SharedFields.TryGetValue(name, out var previous);
        type.SharedFields[name] = owned;
        ReleaseValue(previous);
        // Without a metadata type name the value is stored but not recorded as a typed or declared
        // property.
        if (metadataTypeName != null)
        {
            (type.FieldTypeNames ?? (type.FieldTypeNames = new(StringComparer.OrdinalIgnoreCase)))[name] = metadataTypeName;
            (type.DeclaredPropertyNames ?? (type.DeclaredPropertyNames = new(StringComparer.OrdinalIgnoreCase))).Add(name);
        }
        // The readonly sets are created lazily and compare names case-insensitively, like the
        // type-name and declared-property maps.
        if (isReadonly) (type.ReadonlyPropertyNames ?? (type.ReadonlyPropertyNames = new(StringComparer.OrdinalIgnoreCase))).Add(name);
    }

    /// <summary>Declares a source property in metadata. Member bodies are registered separately.</summary>
    public void DeclareProperty(string className, string name, string typeName, bool isShared, bool isComputed, bool isReadonly, Value borrowedDefault)
    {
        Check();
        ObjectDisposedException.ThrowIf(_disposing, this);
        var type = RequireClass(className);
        // Computed properties store no value here; only shared ones are recorded, and an instance
        // computed property gets nothing but its readonly mark.
        if (isComputed)
        {
            if (isShared) type.SharedComputedProperties.Add(name);
        }
        else if (isShared) DeclareShared(className, name, borrowedDefault, typeName, isReadonly);
        else
        {
            var owned = CopyOwned(borrowedDefault);
            // Defaults are keyed by class and upper-cased name, so "count" and "Count" replace
            // each other instead of coexisting.
            _classDefaults.TryGetValue((type, name.ToUpperInvariant()), out var previous);
            type.AddDeclaredField(name, owned);
            _classDefaults[(type, name.ToUpperInvariant())] = owned;
            // The previous default is released only after the new copy is in place, for the same
            // reason as in DeclareShared.
            ReleaseValue(previous);
            (type.FieldTypeNames ?? (type.FieldTypeNames = new(StringComparer.OrdinalIgnoreCase)))[name] = typeName;
            (type.DeclaredPropertyNames ?? (type.DeclaredPropertyNames = new(StringComparer.OrdinalIgnoreCase))).Add(name);
        }
        // The readonly mark applies to all three property kinds.
        if (isReadonly) (type.ReadonlyPropertyNames ?? (type.ReadonlyPropertyNames = new(StringComparer.OrdinalIgnoreCase))).Add(name);
    }

    /// <summary>Transfers arguments through a generated site whose source identity has been proved at runtime.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Value InvokeGeneratedDirectOwned(ref CompiledDirectSite? site, int fallbackSite, string name, Value receiver, ReadOnlySpan<Value> arguments)
    {
        // Set just before ownership passes to a callee; until then the finally block is
        // responsible for releasing the receiver and arguments.
        var consumed = false;
        try
        {
            // The site is read once into a local because it may be replaced below.
            var cached = site;
            // A site cached by another execution is ignored and re-resolved here.
            if (cached != null && ReferenceEquals(cached.Execution, this))
            {
                var primary = cached.Primary;
                // A cached slot is used only when the receiver's class is exactly the cached type,
                // the dispatch version is unchanged and the hierarchy still matches.
                if (primary != null && receiver.IsObject && ((TelsarenObject)receiver.AsObject).Class == primary.Type &&
                    primary.Version == _dispatchVersion && SameHierarchy(primary.Hierarchy, ((TelsarenObject)receiver.AsObject).Class))
                {
                    // Ownership passes to the invoked body even if it throws, so the finally must
                    // not release again.
                    consumed = true;
                    if (arguments.IsEmpty)
                    {
                        // The zero-argument path gets an explicit Check, while the exact path is
                        // invoked without one here.
                        Check();
                        return InvokeSourceZeroArgumentOwned(primary.Method, receiver);
                    }
                    return InvokeSourceExactOwned(primary.Method, receiver, arguments);
                }
                // The second slot of the site is tested under the same three conditions as the
                // first.
                var withoutConversion = cached.Secondary;
                if (withoutConversion != null && receiver.IsObject && ((TelsarenObject)receiver.AsObject).Class == withoutConversion.Type &&
                    withoutConversion.Version == _dispatchVersion && SameHierarchy(withoutConversion.Hierarchy, ((TelsarenObject)receiver.AsObject).Class))
                {
                    consumed = true;
                    if (arguments.IsEmpty)
                    {
                        Check();
                        return InvokeSourceZeroArgumentOwned(withoutConversion.Method, receiver);
                    }
                    return InvokeSourceExactOwned(withoutConversion.Method, receiver, arguments);
                }
            }

            // Generated code site indices are global for a declaring type, but receivers are runtime polymorphic.
            if (receiver.IsObject && _activeClassTypes.Contains(((TelsarenObject)receiver.AsObject).Class))
            {
                // Resolution uses the receiver's runtime class, name and argument count, so a
                // subclass receiver can reach its own override.
                var source = ResolveSourceSite(((TelsarenObject)receiver.AsObject).Class, name, arguments.Length);
                if (source != null)
                {
                    var direct = new CompiledDirectSlot(source.Type, source.Version, source.Hierarchy, source.Method);
                    // The site is replaced with the new slot, and the previous primary slot is
                    // passed along when it belongs to this execution, so a site that sees two
                    // receiver classes can keep one slot for each.
                    site = new CompiledDirectSite(this, direct, cached != null && ReferenceEquals(cached.Execution, this) ? cached.Primary : null);
                    consumed = true;
                    return arguments.IsEmpty ? InvokeSourceZeroArgumentOwned(source.Method, receiver) : InvokeSourceExactOwned(source.Method, receiver, arguments);
                }
            }

            // Fall back to the ordinary source-dispatch resolver.
            consumed = true;
            // Receivers that are not objects, classes that are not active and unresolved names all
            // reach the numbered fallback site, which takes over ownership.
            return InvokeSourceSiteTransferredOwned(fallbackSite, name, receiver, arguments);
        }
        finally
        {
            // Only reached without ownership transfer when something threw before any invocation.
            if (!consumed)
            {
                ReleaseValue(receiver);
                ReleaseArguments(arguments);
                Drain();
            }
        }
    }

    /// <summary>Reads a metadata-visible dynamic property exactly as the embedded VM does.</summary>
    public Value ReadDynamicPropertyOwned(Value receiver, string name)
    {
        Check();
        // A Nothing receiver is rejected with a property-specific message before the metadata
        // lookup.
        if (receiver.IsNothing) throw Error($"Cannot access property '{name}' because the receiver is Nothing.", ErrorCategory.General);
        return ReadMetadataPropertyOwned(receiver, name);
    }

    /// <summary>Writes a metadata-visible dynamic property exactly as the embedded VM does.</summary>
    public void WriteDynamicProperty(Value receiver, string name, Value value)
    {
        Check();
        // Writes check for Nothing the same way reads do, so both report the property name.
        if (receiver.IsNothing) throw Error($"Cannot set property '{name}' because the receiver is Nothing.", ErrorCategory.General);
        WriteMetadataProperty(receiver, name, value);
    }

    /// <summary>Transfers a dynamic call through bridge, accessor, and native hosts without compiled-call ABI arrays.</summary>
    public Value InvokeDynamicTransferredOwned(string name, Value receiver, Value[]? arguments, TelsarenClass[]? typeArguments = null) =>
        InvokeDynamicTransferredOwned(name, receiver, arguments ?? [], typeArguments);

    /// <summary>Transfers a dynamic call through bridge, accessor, and native hosts.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Value InvokeDynamicTransferredOwned(string name, Value receiver, ReadOnlySpan<Value> arguments, TelsarenClass[]? typeArguments = null)
    {
        var consumed = false;
        try
        {
            Check();
            if (receiver.IsNothing) throw Error($"Cannot call method '{name}' because the receiver is Nothing.", ErrorCategory.General);
            // A class value as receiver means the call targets shared members of that class.
            var shared = receiver.IsClass;
            if (receiver.IsObject || shared)
            {
                var type = PropertyClass(receiver);
                // The dispatch table is searched before any native, so a compiled method takes
                // precedence over a native with the same name.
                var method = FindDynamicMethod(type, shared, name, arguments);
                if (method != null)
                {
                    Value? activeReceiver = shared ? receiver : null;
                    // For shared calls the class value is kept as activeReceiver and the receiver
                    // slot is cleared, so the body runs without an instance.
                    if (shared) { ReleaseValue(receiver); receiver = default; }
                    consumed = true;
                    // The zero-argument path needs no arguments, no type arguments, no parameters,
                    // no type parameters, no param array and a method that is not a plugin native;
                    // any other call goes through InvokeBody.
                    return arguments.Length == 0 && typeArguments == null &&
                        method.ParameterTypes.Count == 0 && method.TypeParameters.Count == 0 && !method.HasParamArray && !_pluginNativeMethods.Contains(method.Identity)
                        ? InvokeSourceZeroArgumentOwned(method, receiver, activeReceiver)
                        : InvokeBody(method, receiver, arguments, null, true, true, typeArguments, false, false, false, true, default, activeReceiver);
                }

                // Natives are searched from the receiver's class upward, and the first ancestor
                // with a native for this name and arity wins.
                for (var current = type; current != null; current = current.Superclass)
                {
                    var native = FindDynamicNative(current.Name, name, arguments.Length, shared);
                    if (native != null)
                        return InvokeNativeOwned(current.Name, native,
                            shared ? NativeMemberKind.SharedMethod : NativeMemberKind.InstanceMethod,
                            shared ? default : receiver, arguments);
                }
            }
            else
            {
                // Non-object receivers use the VM's type name; when there is none, no
                // type-specific native is looked up.
                var type = VM.VM.GetValueTypeName(receiver);
                if (type != null)
                {
                    var native = FindDynamicNative(type, name, arguments.Length, false);
                    if (native != null)
                        return InvokeNativeOwned(type, native, NativeMemberKind.InstanceMethod, receiver, arguments);
                }
            }

            // Objects and plain values, but not class values, can still reach natives declared on
            // Object.
            if (!shared)
            {
                var objectMethod = FindDynamicNative("Object", name, arguments.Length, false);
                if (objectMethod != null)
                    return InvokeNativeOwned("Object", objectMethod, NativeMemberKind.InstanceMethod, receiver, arguments);
            }

            // A closure stored in a readonly field retains ordinary field-call behavior after the
            // exact-name path above excludes a declared method.
            if (receiver.IsObject && ((TelsarenObject)receiver.AsObject).Class.HasDeclaredField(TelsarenClass.UnmangleMethodName(name)))
            {
                // The field value is copied before the receiver is released, so the callable stays
                // alive after its owner is let go.
                var callable = CopyOwned(receiver.AsObject.GetField(TelsarenClass.UnmangleMethodName(name)));
                ReleaseValue(receiver); receiver = default;
                consumed = true;
                return InvokeSourceCallableTransferredOwned(callable, arguments, typeArguments, false);
            }
            // The message depends on the receiver kind: a missing member on objects, a missing
            // shared method on classes, and no methods at all on plain values.
            throw Error(receiver.IsObject ? $"Undefined property '{TelsarenClass.UnmangleMethodName(name)}'." : shared ? $"Class '{receiver.AsClass.Name}' has no shared method '{TelsarenClass.UnmangleMethodName(name)}'." : "Only instances have methods.", ErrorCategory.General);
        }
        finally
        {
            if (!consumed)
            {
                ReleaseValue(receiver);
                ReleaseArguments(arguments);
                Drain();
            }
        }
    }

    private CompiledMethod? FindDynamicMethod(TelsarenClass type, bool shared, string name, ReadOnlySpan<Value> arguments, Func<CompiledMethod, bool>? accept = null)
    {
        // A name containing a slash is a full runtime name, such as "Constructor/String", and is
        // first tried as an exact slot.
        var table = GetDispatchTable(type, shared);
        var argumentSeparator = name.IndexOf('/');
        if (argumentSeparator >= 0 && table.Slots.TryGetValue(name, out var exact) && (accept == null || accept(exact)))
            return exact;
        // A plain "Constructor" call on a plugin class picks among the plugin native constructors
        // whose parameters accept the arguments.
        if (argumentSeparator < 0 && name.Equals("Constructor", StringComparison.OrdinalIgnoreCase) && _pluginClasses.Contains(type.Name))
        {
            CompiledMethod? pluginConstructor = null;
            var pluginScore = int.MaxValue;
            foreach (var method in table.Methods)
            {
                if (method.Kind != CompiledMethodKind.Constructor || !_pluginNativeMethods.Contains(method.Identity) ||
                    (accept != null && !accept(method)) || !DynamicSignatureMatches(method, arguments, false))
                    continue;
                // Among identity-distinct implementations of the same plugin construction alias, prefer the narrowest
                // Object contract.
                var objectScore = method.ParameterTypes.Count(parameter => parameter.Equals("Object", StringComparison.OrdinalIgnoreCase));
                // Fewest Object parameters wins: for a String argument, (String, Object) with
                // score 1 beats (Object, Object) with score 2, and ties keep the earlier method.
                if (objectScore < pluginScore) { pluginConstructor = method; pluginScore = objectScore; }
            }
            if (pluginConstructor != null) return pluginConstructor;
        }

        var methods = table.Methods;
        var nameSpan = argumentSeparator < 0 ? name.AsSpan() : name.AsSpan(0, argumentSeparator);
        // Pass 0 requires exact type names, pass 1 compatible types and pass 2 only the arity; a
        // full runtime name skips pass 0.
        for (var pass = argumentSeparator >= 0 ? 1 : 0; pass < 3; pass++)
        {
            for (var i = 0; i < methods.Length; i++)
            {
                var method = methods[i];
                // The arity-only pass never selects a plugin native.
                if (pass == 2 && _pluginNativeMethods.Contains(method.Identity)) continue;
                // For plain names, plugin natives are excluded on every pass except constructors.
                if (argumentSeparator < 0 && method.Kind != CompiledMethodKind.Constructor && _pluginNativeMethods.Contains(method.Identity)) continue;
                var runtimeSeparator = method.RuntimeName.IndexOf('/');
                // Methods whose runtime name lacks a slash never match, and the part before the
                // slash is compared case-insensitively.
                if (runtimeSeparator < 0 || !method.RuntimeName.AsSpan(0, runtimeSeparator).Equals(nameSpan, StringComparison.OrdinalIgnoreCase)) continue;
                if (!(pass == 2 ? AcceptsArity(method, arguments.Length) : DynamicSignatureMatches(method, arguments, pass == 0))) continue;
                // A candidate refused by accept ends the current pass, and the search continues
                // with the next one.
                if (accept != null && !accept(method)) break;
                return method;
            }
        }
        return null;
    }

    private bool DynamicSignatureMatches(CompiledMethod method, ReadOnlySpan<Value> arguments, bool exact)
    {
        // Each method's parameter list is split once and cached: "Constructor/String" gives
        // ["String"], and "Constructor/" gives an empty list.
        if (!_dispatchParameters.TryGetValue(method, out var parameters))
        {
            var encodedParameters = method.RuntimeName[(method.RuntimeName.IndexOf('/') + 1)..];
            parameters = encodedParameters.Length == 0 ? [] : encodedParameters.Split(',');
            _dispatchParameters.Add(method, parameters);
        }
        // A count mismatch fails at once, before any type is compared.
        if (parameters.Length != arguments.Length) return false;
        for (var i = 0; i < parameters.Length; i++)
        {
            // A value for which the VM reports no type name is compared as "Nothing".
            var argument = VM.VM.GetValueTypeName(arguments[i]) ?? "Nothing";
            // Exact mode compares type names case-insensitively, while loose mode defers to
            // TelsarenClass.IsTypeCompatible.
            if (exact ? !argument.Equals(parameters[i], StringComparison.OrdinalIgnoreCase) : !TelsarenClass.IsTypeCompatible(argument, parameters[i])) return false;
        }
        return true;
    }

    private string? FindDynamicNative(string type, string name, int arity, bool shared)
    {
        var kind = shared ? NativeMemberKind.SharedMethod : NativeMemberKind.InstanceMethod;
        // The name as given with its exact arity is tried first and returned unchanged.
        if (_natives.ContainsKey(NativeKey(type, name, arity, kind))) return name;
        var normalized = TelsarenClass.UnmangleMethodName(name);
        // Otherwise the unmangled name is tried with this arity and then with -1, and the name
        // under which the native is found is returned.
        return _natives.ContainsKey(NativeKey(type, normalized, arity, kind)) || _natives.ContainsKey(NativeKey(type, normalized, -1, kind)) ? normalized : null;
    }

    /// <summary>Ensures the event slot exists on the compiled type.</summary>
    public void DeclareEvent(string className, string eventName) { Check(); RequireClass(className).DeclareEvent(eventName); }

    /// <summary>Binds a handler method to a resolved event of a compiled class.</summary>
    public void BindEventHandler(string className, string eventOwner, string eventName, string identity)
    {
        Check();
        var method = RequireMethod(identity);
        // The binding is stored by event field name and handler runtime name, not by the method's
        // identity.
        RequireClass(className).AddEventHandlerBinding(EventRuntimeNames.EventField(eventOwner, eventName), method.RuntimeName);
    }

    /// <summary>Adds or removes the exact handler from the retained per-object event slot.</summary>
    public void ChangeEventHandler(Value source, string eventOwner, string eventName, Value handler, bool remove)
    {
        Check();
        // Both operations require an instance, and each reports its own statement name.
        if (!source.IsObject) throw Error(remove ? "RemoveHandler requires an instance." : "AddHandler requires an instance.", ErrorCategory.General);
        var field = EventRuntimeNames.EventField(eventOwner, eventName);
        // The current handler list is the array held in the event's per-object field.
        var current = ReadFieldBorrowed(source, field).AsArray;
        var index = -1;
        if (remove)
        {
            for (var i = 0; i < current.Count; i++)
                if (SameEventHandler(current[i], handler)) { index = i; break; }
            // Removing a handler that is not present is a no-op; only the first matching entry is
            // removed.
            if (index < 0) return;
        }
        // A fresh list is built and stored instead of mutating the current array, so an array read
        // earlier, for example during a raise, stays unchanged.
        var values = new List<Value>(current.Count + (remove ? -1 : 1));
        for (var i = 0; i < current.Count; i++) if (i != index) values.Add(current[i]);
        if (!remove) values.Add(handler);
        var replacement = CreateArrayOwned(values.ToArray());
        // This method's reference to the new array is released whether or not SetField succeeds.
        try { SetField(source, field, replacement); }
        finally { ReleaseValue(replacement); }
    }

    private static bool SameEventHandler(Value left, Value right)
    {
        // Beyond plain equality, two bound instance-method callables match when they share the
        // same method object and equal receivers, so a handler bound again from the same instance
        // can be removed.
        if (left.Equals(right)) return true;
        return left.AsHeapObject is CompiledCallable leftCallable &&
            right.AsHeapObject is CompiledCallable rightCallable &&
            leftCallable.Method.Kind == CompiledMethodKind.Instance &&
            rightCallable.Method.Kind == CompiledMethodKind.Instance &&
            ReferenceEquals(leftCallable.Method, rightCallable.Method) &&
            leftCallable.Receiver.Equals(rightCallable.Receiver);
    }

    /// <summary>Raises the retained event in the one shared dispatcher and always drains call-driven arcs.</summary>
    public void RaiseEvent(Value source, string eventOwner, string eventName, ReadOnlySpan<Value> arguments)
    {
        Check();
        // Drain runs even when a handler throws.
        try { VM.ExecutionEvents.Raise(this, source, eventOwner, eventName, arguments); }
        finally { Drain(); }
    }


    private void RegisterExceptionClasses()
    {
        // Builds the hierarchy Exception, RuntimeException under it, each runtime exception name
        // under RuntimeException, AggregateException under Exception, and StackFrame standalone.
        var exception = RuntimeExceptionMetadata.CreateClass("Exception");
        RegisterClass(exception, true);
        var runtimeException = RuntimeExceptionMetadata.CreateClass("RuntimeException", exception);
        RegisterClass(runtimeException, true);
        foreach (var name in RuntimeExceptionMetadata.RuntimeNames)
            RegisterClass(RuntimeExceptionMetadata.CreateClass(name, runtimeException), true);
        RegisterClass(RuntimeExceptionMetadata.CreateClass("AggregateException", exception), true);
        RegisterClass(RuntimeExceptionMetadata.CreateClass("StackFrame"), true);

        // The parameterless built-in constructor only returns an owned copy of the receiver.
        Register(new CompiledMethod(
            "builtin:Exception.ctor0", "Constructor/", "Exception", CompiledMethodKind.Constructor, [], SourceLocation.None,
            (execution, receiver, _) => execution.CopyOwned(receiver)), true);
        Register(new CompiledMethod(
            "builtin:Exception.ctor1", "Constructor/String", "Exception", CompiledMethodKind.Constructor, ["String"], SourceLocation.None,
            (execution, receiver, args) =>
            {
                // The one-argument form stores its String argument as Message before returning the
                // receiver.
                execution.SetField(receiver, "Message", args[0]);
                return execution.CopyOwned(receiver);
            }), true);
    }

    private CompiledMethod? FindBuiltinConstructor(string baseName, TelsarenClass receiverType, ReadOnlySpan<Value> arguments)
    {
        Check();
        // The base must be one of the fixed names, a runtime exception name, a native catalogue or
        // worker exception name, or a plugin class; anything else is a type mismatch.
        if (baseName is not ("Exception" or "RuntimeException" or "AggregateException" or "Application" or "CommandLineApplication" or "LLMException") &&
            !RuntimeExceptionMetadata.RuntimeNames.Contains(baseName, StringComparer.OrdinalIgnoreCase) &&
            !CompiledNativeCatalogue.Contains(baseName) && !CompiledNativeCatalogue.IsWorkerException(baseName) &&
            !_pluginClasses.Contains(baseName))
            throw Error("Unsupported built-in constructor base.", ErrorCategory.TypeMismatch);

        var baseType = RequireClass(baseName);
        var matchesHierarchy = false;
        // The receiver's class must be the base class or descend from it.
        for (var current = receiverType; current != null; current = current.Superclass)
            if (current == baseType) { matchesHierarchy = true; break; }
        // The receiver's class must also be the one currently registered under its name.
        if (!_classes.TryGetValue(receiverType.Name, out var active) || receiverType != active || !matchesHierarchy)
            throw Error($"Callable requires an instance of {baseName}.", ErrorCategory.TypeMismatch);

        // A native constructor for this arity takes priority and is wrapped as a method with one
        // Object parameter per argument; otherwise a reflective constructor is looked up.
        if (HasNativeMethod(baseName, "Constructor", arguments.Length))
            return new CompiledMethod($"native:{baseName}.ctor{arguments.Length}", "Constructor", baseName,
                CompiledMethodKind.Constructor, Enumerable.Repeat("Object", arguments.Length), SourceLocation.None,
                (execution, receiver, args) => execution.InvokeNativeOwned(baseName, "Constructor", NativeMemberKind.InstanceMethod, receiver, args));
        return FindReflectiveConstructor(baseType, arguments);
    }

    /// <summary>Calls a listed constructor while transferring the receiver and every argument.</summary>
    public Value InvokeBuiltinConstructorTransferredOwned(string baseName, Value receiver, Value[]? arguments, bool receiverTransferred = false)
    {
        CompiledMethod method;
        try
        {
            Check();
            if (!receiver.IsObject) throw Error("A constructor requires an object receiver.", receiver.IsNothing ? ErrorCategory.General : ErrorCategory.TypeMismatch);
            method = FindBuiltinConstructor(baseName, ((TelsarenObject)receiver.AsObject).Class, arguments ?? []) ??
                throw Error("No matching constructor on type '" + baseName + "'.", ErrorCategory.General);
        }
        catch
        {
            // When lookup fails, the arguments are always released but the receiver only when the
            // caller transferred it.
            if (receiverTransferred) ReleaseValue(receiver);
            ReleaseArguments(arguments ?? []);
            Drain();
            throw;
        }
        // Once a method is found, InvokeBody takes over the receiver and the arguments.
        return InvokeBody(method, receiver, arguments ?? [], null, true, receiverTransferred, null, false, true, false, false, default, default);
    }

    /// <summary>Resolves an active named class.</summary>
    public TelsarenClass RequireClass(string name)
    {
        Check();
        // An inactive class is reported as an undefined variable, as though the name were not
        // declared.
        if (_inactiveClasses.Contains(name)) throw Error($"Undefined variable '{name}'.", ErrorCategory.General);
        if (!_classes.TryGetValue(name, out var type)) throw Error($"Unknown class '{name}'.", ErrorCategory.General);
        return type;
    }

    /// <summary>Captures synchronous source origin and atomically roots a heap error and its detached stack fields.</summary>
    public RuntimeError CaptureError(RuntimeError error)
    {
        AssertOwner();
        // The current location is attached only to an error that carries none.
        if (error.Location == SourceLocation.None && CurrentLocation != SourceLocation.None) error = AtLocation(error, CurrentLocation);
        // The call stack is captured once; later captures keep the first one.
        error.OriginCallStack ??= GetCallStack().ToArray();
        // Each error is rooted once, and its extra field values are retained so they live as long
        // as the error; if the Add fails, those retains are undone.
        if (!_errors.ContainsKey(error))
        {
            var fields = error.ExtraFields?.Values.ToArray() ?? [];
            RetainAll(fields);
            try { _errors.Add(error, new(fields)); }
            catch { ReleaseArguments(fields); throw; }
        }
        // The debugger is told once per error, never during a debugger evaluation, and its results
        // are cleared even if the notification throws.
        if (Debugger is { } debugger && _debugEvaluation == 0 && !error.WasReportedToDebugger)
        {
            error.WasReportedToDebugger = true;
            try { debugger.OnException(this, error); }
            finally { ClearDebuggerResults(); }
        }
        return error;
    }

    /// <summary>Releases recoverable error materializations for a non-heap host exception that never became an Exception value.</summary>
    public void DiscardError(Exception error)
    {
        AssertOwner();
        // Only RuntimeErrors rooted by CaptureError hold anything here; the cached instance and
        // the retained fields are released together.
        if (error is RuntimeError heap && _errors.Remove(heap, out var roots))
        {
            ReleaseOwned(ref roots.Exception);
            ReleaseArguments(roots.Fields);
        }
    }

    /// <summary>Converts a catchable runtime error into its canonical instance.</summary>
    public Value ExceptionOwned(RuntimeError error)
    {
        Check();
        error = CaptureError(error);
        var roots = _errors[error];
        // Once an instance exists, each call returns a new reference to the same object, so
        // repeated catches of one error see one instance.
        if (!roots.Exception.IsNothing) return CopyOwned(roots.Exception);

        var exception = CreateInstanceWithDefaultsOwned(ExceptionClass(error));
        try
        {
            // The provenance links the instance back to the error it was made from.
            exception.AsObject.ExceptionProvenance = error;
            // Message is set before the extra fields, so an extra entry named Message overrides
            // it.
            SetExceptionField(exception, "Message", Value.Str(((Exception)error).Message));
            if (error.ExtraFields != null)
                foreach (var entry in error.ExtraFields) SetExceptionField(exception, entry.Key, entry.Value);
            PopulateStack(exception, error);
            // The cache keeps its own copy, and the returned value belongs to the caller.
            roots.Exception = CopyOwned(exception);
            return exception;
        }
        catch { ReleaseValue(exception); Drain(); throw; }
    }

    /// <summary>Tests a caught throw value without consuming it.</summary>
    public bool ExceptionMatches(Value exception, string type)
    {
        Check();
        // A thrown value that is not an object never matches.
        return exception.IsObject && IsSubclass(((TelsarenObject)exception.AsObject).Class, type);
    }

    /// <summary>Tests a modeled error without requiring a request-local host exception instance.</summary>
    public bool ExceptionMatches(RuntimeError error, string type)
    {
        Check();
        // The class of an instance already created is used when there is one; otherwise it is
        // computed without creating an instance.
        var exception = _errors.TryGetValue(error, out var roots) && roots.Exception.IsObject ? ((TelsarenObject)roots.Exception.AsObject).Class : ExceptionClass(error);
        return IsSubclass(exception, type);
    }

    private TelsarenClass ExceptionClass(RuntimeError error)
    {
        // The error's own type name is used only when it is registered and descends from
        // RuntimeException; otherwise the class for the error's category is required.
        var actual = _classes.GetValueOrDefault(error.ExceptionTypeName);
        return actual != null && IsSubclass(actual, "RuntimeException") ? actual
            : RequireClass(RuntimeError.GetExceptionTypeName(error.Category));
    }

    private static bool IsSubclass(TelsarenClass type, string name)
    {
        // The walk includes the type itself and compares names case-insensitively.
        for (var current = type; current != null; current = current.Superclass)
            if (string.Equals(current.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
