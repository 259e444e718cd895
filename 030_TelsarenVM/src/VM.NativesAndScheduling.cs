/*
 * Routes property assignment and by-name method calls on VM values to user-defined setters and
 * methods, shared or instance fields, or native handlers looked up by string keys such as
 * "Type.name/arity". It also keeps the tables those native handlers are registered into, and
 * provides the value-stack primitives and per-run reset. The rest is cross-thread scheduling:
 * queues of callbacks and host events that other threads fill, and a drain loop that the VM thread
 * runs at quiescent points. Reference counts are kept balanced throughout: Push retains, Pop
 * releases, and callers that still need a popped value retain it first.
 */
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.VM.Debugging;

namespace Telsaren.VM;

public partial class VM : IDebugInspection, IDebugExecution
{
	/// <summary>
	/// Expects the receiver at Peek(1) and the new value at Peek(0). A class receiver tries, in
	/// order, a shared $set_ method of arity 1, native $set_ entries up the superclass chain, then
	/// a shared field. An object receiver tries an instance field first, then a $set_ method, then
	/// a shared field. Both fall back to native setters keyed "TypeName.name" and then to native
	/// setters of ancestor classes. When the assignment succeeds both operands are popped; if
	/// nothing matches, they are popped and a RuntimeError is raised.
	/// </summary>
	public void SetPropertyValue(string name)
	{
		var rightValue = Peek(0);
		var receiverValue = Peek(1);
		var valueTypeName = GetValueTypeName(receiverValue);

		if (receiverValue.IsClass)
		{
			var klass = receiverValue.AsClass;
			if (klass.TryGetSharedMethodByArityRange("$set_" + name, 1, out var setter))
			{
				// Pop releases each value, so both are retained first; otherwise popping could
				// drop the last reference before the setter runs. The finally block balances the
				// extra retains even if the setter throws.
				RetainValue(receiverValue);
				RetainValue(rightValue);
				try
				{
					Pop();
					Pop();
					InvokeMethod(setter, receiverValue, [rightValue]);
				}
				finally
				{
					ReleaseValue(rightValue);
					ReleaseValue(receiverValue);
				}
				return;
			}

			// Native shared setters are stored on each class's NativeMethods under "$set_" + name
			// by RegisterNativeSharedPropertySetter. The nearest ancestor wins, and the function
			// receives only the new value because a shared setter has no receiver.
			for (var current = klass; current != null; current = current.Superclass)
			{
				if (current.NativeMethods != null && current.NativeMethods.TryGetValue("$set_" + name, out var nativeMethod))
				{
					Pop();
					Pop();
					nativeMethod.Function(this, [rightValue]);
					return;
				}
			}

			// Only existing shared fields are assigned here. Names listed in ReadonlyPropertyNames
			// are rejected before anything is written.
			if (klass.SharedFields.ContainsKey(name))
			{
				if (klass.ReadonlyPropertyNames?.Contains(name) == true)
				{
					throw new RuntimeError($"Cannot assign to read-only property '{name}'.", SourceLocation.None);
				}
				// The field is written before the pops, so the value is already retained by the
				// field when the stack lets go of it.
				SetSharedFieldValue(klass, name, rightValue);
				Pop();
				Pop();
				return;
			}
		}

		if (receiverValue.IsObject)
		{
			var instance = receiverValue.AsObject;
			var klass = instance.Class;
			// On instances a declared field takes priority over a $set_ method of the same name.
			// Class receivers use the opposite order, where setters win over fields.
			if (klass != null && klass.FieldSlots.ContainsKey(name))
			{
				if (klass.ReadonlyPropertyNames?.Contains(name) == true)
				{
					throw new RuntimeError($"Cannot assign to read-only property '{name}'.", SourceLocation.None);
				}
				SetInstanceFieldValue(instance, name, rightValue);
				Pop();
				Pop();
				return;
			}

			if (klass != null && klass.TryGetMethodByArityRange("$set_" + name, 1, out var setter))
			{
				RetainValue(receiverValue);
				RetainValue(rightValue);
				try
				{
					Pop();
					Pop();
					InvokeMethod(setter, receiverValue, [rightValue]);
				}
				finally
				{
					ReleaseValue(rightValue);
					ReleaseValue(receiverValue);
				}
				return;
			}

			if (klass != null && klass.SharedFields.ContainsKey(name))
			{
				if (klass.ReadonlyPropertyNames?.Contains(name) == true)
				{
					throw new RuntimeError($"Cannot assign to read-only property '{name}'.", SourceLocation.None);
				}
				SetSharedFieldValue(klass, name, rightValue);
				Pop();
				Pop();
				return;
			}
		}

		// Direct native setters receive [receiver, value], unlike the shared native setters above,
		// which get only the value.
		if (valueTypeName != null && _nativePropertySetters.TryGetValue(valueTypeName + "." + name, out var directSetter))
		{
			Pop();
			Pop();
			directSetter(this, [receiverValue, rightValue]);
			return;
		}

		if (receiverValue.IsObject)
		{
			// Starts at the immediate superclass and walks upward, trying each ancestor's name as
			// the key prefix.
			for (var current = receiverValue.AsObject.Class?.Superclass; current != null; current = current.Superclass)
			{
				if (_nativePropertySetters.TryGetValue(current.Name + "." + name, out var inheritedSetter))
				{
					Pop();
					Pop();
					inheritedSetter(this, [receiverValue, rightValue]);
					return;
				}
			}
		}

		Pop();
		Pop();
		throw new RuntimeError($"Cannot set property '{name}' on type '{valueTypeName ?? "Unknown"}'.", SourceLocation.None);
	}

	/// <summary>
	/// When the class declares a type name for the field, the value is first converted through
	/// IntegralValues.Widen. Unknown field names raise InvalidArgument instead of adding a field.
	/// </summary>
	internal void SetInstanceFieldValue(TelsarenInstance instance, string name, Value newValue)
	{
		if (instance.Class.FieldTypeNames?.TryGetValue(name, out var typeName) == true)
		{
			newValue = IntegralValues.Widen(newValue, typeName);
		}

		if (!instance.Class.FieldSlots.ContainsKey(name))
		{
			throw new RuntimeError(
				$"Cannot set field '{name}' on type '{instance.Class.Name}': the field does not exist on this type.",
				SourceLocation.None,
				ErrorCategory.InvalidArgument);
		}

		var previous = instance.GetField(name);
		// The new value is retained before the old one is released. When both are the same object,
		// releasing first could free it before it is stored.
		RetainValue(newValue);
		ReleaseValue(previous);
		instance.SetField(name, newValue);
	}

	/// <summary>
	/// Unlike the instance variant, this one does not require the field to exist: the indexer adds
	/// it. SetPropertyValue checks ContainsKey before calling. The new value is retained before the
	/// previous one is released, for the same reason as the instance setter.
	/// </summary>
	internal void SetSharedFieldValue(TelsarenClass klass, string name, Value newValue)
	{
		if (klass.FieldTypeNames?.TryGetValue(name, out var typeName) == true)
		{
			newValue = IntegralValues.Widen(newValue, typeName);
		}

		RetainValue(newValue);
		if (klass.SharedFields.TryGetValue(name, out var previous))
		{
			ReleaseValue(previous);
		}

		klass.SharedFields[name] = newValue;
	}

	/// <summary>
	/// Holds when the value is an allowed nothing for the type name, or is assignable to it.
	/// </summary>
	internal bool IsValueSatisfyingRuntimeType(Value value, string typeName) =>
		RuntimeValueTypes.IsNothingAllowed(value, typeName) || RuntimeValueTypes.IsAssignable(value, typeName);

	/// <summary>
	/// Resolution order is: user methods matching the argument count; native "Class.method/count"
	/// or "Class.method/-1" entries walked from the object's class upward; native entries for the
	/// value's type name; and finally "Object.method/count". Native functions always receive the
	/// target at index 0. For example, target Foo with two args looks up "Foo.Bar/2" and passes
	/// [target, a0, a1].
	/// </summary>
	public Value InvokeByName(Value target, string methodName, ReadOnlySpan<Value> args)
	{
		var valueTypeName = GetValueTypeName(target);

		if (target.IsObject)
		{
			var klass = target.AsObject.Class;
			if (klass != null && klass.TryGetMethodByArityRange(methodName, args.Length, out var closure))
			{
				// The span cannot be captured, so it is copied to an array. For zero arguments
				// null is passed instead of an empty array.
				var closureArgs = args.Length > 0 ? args.ToArray() : null;
				return InvokeMethod(closure, target, closureArgs);
			}

			for (var derivedClass = klass; derivedClass != null; derivedClass = derivedClass.Superclass)
			{
				if (!_nativeMethods.TryGetValue($"{derivedClass.Name}.{methodName}/{args.Length}", out var nativeMethod) &&
					!_nativeMethods.TryGetValue(derivedClass.Name + "." + methodName + "/-1", out nativeMethod))
				{
					continue;
				}

				var nativeArgs = new Value[args.Length + 1];
				nativeArgs[0] = target;
				for (var argIndex = 0; argIndex < args.Length; argIndex++)
				{
					nativeArgs[argIndex + 1] = args[argIndex];
				}

				return nativeMethod(this, nativeArgs);
			}
		}

		if (valueTypeName != null)
		{
			// This path covers non-object values such as strings or numbers, and objects whose
			// class chain had no match. Only the exact argument count is tried here, with no "/-1"
			// fallback.
			var nativeKey = $"{valueTypeName}.{methodName}/{args.Length}";
			if (_nativeMethods.TryGetValue(nativeKey, out var nativeFn))
			{
				var nativeArgs = new Value[args.Length + 1];
				nativeArgs[0] = target;
				for (var argIndex = 0; argIndex < args.Length; argIndex++)
				{
					nativeArgs[argIndex + 1] = args[argIndex];
				}

				return nativeFn(this, nativeArgs);
			}

			var objectKey = $"Object.{methodName}/{args.Length}";
			if (_nativeMethods.TryGetValue(objectKey, out var objectFn))
			{
				var objectArgs = new Value[args.Length + 1];
				objectArgs[0] = target;
				for (var argIndex = 0; argIndex < args.Length; argIndex++)
				{
					objectArgs[argIndex + 1] = args[argIndex];
				}

			return objectFn(this, objectArgs);
			}
		}

		throw new RuntimeError($"No matching method '{methodName}' on type '{valueTypeName ?? "Unknown"}'.", SourceLocation.None);
	}

	public string StringifyValue(Value value) => StringifyValue(value, null, 0);

	/// <summary>
	/// The value is retained for the whole conversion because a user ToString may run arbitrary
	/// code that drops other references to it. During read-only debugger evaluation, objects are
	/// refused, since converting them could execute user code. Lookup goes user ToString method,
	/// then native ToString/0 on the class chain, then Value.ToString.
	/// </summary>
	private string StringifyValue(Value value, Chunk? chunk, int errorOffset)
	{
		RetainValue(value);
		try
		{
			if (value.IsObject)
			{
				if (_debuggerReadOnlyEvaluation)
				{
					throw new DebuggerUnsafeExpressionException("This expression may execute user code while converting an object to String.");
				}
				var klass = value.AsObject.Class;
				if (klass.TryGetMethod("ToString/", out var closure) && closure != null)
				{
					var result = InvokeMethod(closure, value, null);
					return RequireStringificationResult(result, chunk, errorOffset);
				}

				if (TryGetNativeToString(klass, out var method))
				{
					var result = CallNativeFunction(method, [value], chunk, errorOffset);
					return RequireStringificationResult(result, chunk, errorOffset);
				}
			}

			return value.ToString();
		}
		finally
		{
			ReleaseValue(value);
		}
	}

	/// <summary>
	/// The walk stops at a class named Object (case-insensitive), so Object's own native ToString/0
	/// is never chosen here. Such values fall through to Value.ToString.
	/// </summary>
	private bool TryGetNativeToString(TelsarenClass klass, out NativeFn nativeMethod)
	{
		for (var current = klass; current != null; current = current.Superclass)
		{
			if (string.Equals(current.Name, "Object", StringComparison.OrdinalIgnoreCase))
			{
				break;
			}

			if (_nativeMethods.TryGetValue(current.Name + ".ToString/0", out nativeMethod))
			{
				return true;
			}
		}

		nativeMethod = null!;
		return false;
	}

	/// <summary>
	/// The error location comes from the chunk and offset. The public StringifyValue overload
	/// passes a null chunk.
	/// </summary>
	private static string RequireStringificationResult(Value result, Chunk? chunk, int errorOffset)
	{
		if (!result.IsString)
		{
			throw new RuntimeError("ToString() must return a String.", GetSourceLocation(chunk, errorOffset), ErrorCategory.TypeMismatch);
		}

		return result.AsString;
	}

	public void RegisterBuiltInClass(TelsarenClass klass)
	{
		// Marking the class permanent keeps reference counting from freeing it. It is published
		// both in the _globals dictionary and in the global slot table.
		_arc.MarkPermanent(klass);
		var cv = Value.Class(klass);
		_globals[klass.Name] = cv;
		SetGlobalSlot(klass.Name, cv);
	}

	public void DefineNative(string name, int arity, NativeFn function)
	{
		// Stored the same way as built-in classes: permanent, and published in both the dictionary
		// and the slot table.
		var nf = new NativeFunction(name, arity, function);
		_arc.MarkPermanent(nf);
		var v = Value.Native(nf);
		_globals[name] = v;
		SetGlobalSlot(name, v);
	}
	/// <summary>
	/// The handler is wrapped so integral arguments can be widened to the declared parameter types
	/// before the body runs.
	/// </summary>
	public void RegisterNativeMethod(string typeName, string methodName, int arity, NativeFn function) => _nativeMethods[$"{typeName}.{methodName}/{arity}"] = WithIntegralArguments(typeName, methodName, false, false, function);
	/// <summary>
	/// For instance members args[0] is the receiver, so parameters start at index 1; shared members
	/// start at 0. When NeedsWidening reports nothing to do, the body runs with the original array.
	/// Otherwise the catalog's overloads are filtered by shared-ness and kind to build signatures.
	/// Each signature pairs parameter type names with flag bytes: 1 optional, 2 param array, 4
	/// by-ref. A property setter gets a single parameter of the property's type with flags 0. If
	/// Widen returns null, the original args are used.
	/// </summary>
	private NativeFn WithIntegralArguments(string type, string name, bool shared, bool setter, NativeFn body)
		=> (vm, args) =>
		{
			var firstParameter = shared ? 0 : 1;
			if (!NativeIntegralArguments.NeedsWidening(args, firstParameter)) return body(vm, args);
			// While the catalog is still the built-in registry, SourceCompilationSetup is invoked
			// first so that the overload lookup below sees the source-compiled members.
			if (ReferenceEquals(vm.SourceCompilationCatalog, BuiltInTypeRegistry.Instance)) vm.SourceCompilationSetup?.Invoke();
			var signatures = vm.SourceCompilationCatalog.GetMemberOverloads(type, TelsarenClass.UnmangleMethodName(name)).Where(member => member.IsShared == shared && (setter ? member.Kind == MemberDescriptorKind.Property : member.Kind == MemberDescriptorKind.Method)).Select(member => setter ? new NativeIntegralArguments.Signature([member.Type.Name], [0]) : new NativeIntegralArguments.Signature(member.Parameters.Select(parameter => parameter.Type.Name).ToArray(), member.Parameters.Select(parameter => (byte)((parameter.IsOptional ? 1 : 0) | (parameter.IsParamArray ? 2 : 0) | (parameter.IsByRef ? 4 : 0))).ToArray()));
			var widened = NativeIntegralArguments.Widen(args, firstParameter, signatures);
			return body(vm, widened ?? args);
		};
	/// <summary>
	/// These probes must use exactly the key formats the Register methods write:
	/// "Type.member/arity" for methods and "Type.name" for properties.
	/// </summary>
	internal bool HasInstanceNativeMethod(string typeName, string memberName, int arity) => _nativeMethods.ContainsKey($"{typeName}.{memberName}/{arity}");
	internal bool HasInstanceNativePropertyGetter(string typeName, string propertyName) => _nativePropertyGetters.ContainsKey(typeName + "." + propertyName);
	internal bool HasInstanceNativePropertySetter(string typeName, string propertyName) => _nativePropertySetters.ContainsKey(typeName + "." + propertyName);

	public void RegisterNativeMethodWithSignature(
		string typeName,
		string methodName,
		string parameterTypeSignature,
		int arity,
		NativeFn function)
	{
		// Signature-keyed registrations use PluginCallIdentity keys and are stored as given,
		// without the integral-argument wrapper.
		_nativeMethods[Telsaren.Compiler.PluginCallIdentity.InstanceMethodKey(typeName, methodName, parameterTypeSignature)] = function;
	}

	/// <summary>
	/// Getters are stored unwrapped; setters are wrapped for integral widening. Index getters and
	/// setters are keyed by type name alone.
	/// </summary>
	public void RegisterNativeProperty(string typeName, string propertyName, NativeFn getter) => _nativePropertyGetters[typeName + "." + propertyName] = getter;
	public void RegisterNativePropertySetter(string typeName, string propertyName, NativeFn setter) => _nativePropertySetters[typeName + "." + propertyName] = WithIntegralArguments(typeName, propertyName, false, true, setter);
	public void RegisterNativeIndexGetter(string typeName, NativeFn getter) => _nativeIndexGetters[typeName] = getter;
	public void RegisterNativeIndexSetter(string typeName, NativeFn setter) => _nativeIndexSetters[typeName] = setter;

	public void RegisterNativeSharedMethod(string typeName, string methodName, int arity, NativeFn function)
	{
		// Shared members live on the class object's own case-insensitive NativeMethods dictionary,
		// not in _nativeMethods. If the type is not already a class global, for example before
		// RegisterBuiltInClass, the call has no effect.
		if (_globals.TryGetValue(typeName, out var val) && val.IsClass)
		{
			var klass = val.AsClass;
			klass.NativeMethods ??= new(StringComparer.OrdinalIgnoreCase);
			var nf = new NativeFunction(typeName + "." + methodName, arity, WithIntegralArguments(typeName, methodName, true, false, function));
			_arc.MarkPermanent(nf);
			// Keyed "method/arity", so two arities of one name are kept apart.
			klass.NativeMethods[$"{methodName}/{arity}"] = nf;
		}
	}

	public void RegisterNativeSharedMethodWithSignature(
		string typeName,
		string methodName,
		string parameterTypeSignature,
		int arity,
		NativeFn function)
	{
		if (_globals.TryGetValue(typeName, out var val) && val.IsClass)
		{
			var klass = val.AsClass;
			klass.NativeMethods ??= new(StringComparer.OrdinalIgnoreCase);
			var nf = new NativeFunction(typeName + "." + methodName, arity, function);
			_arc.MarkPermanent(nf);
			klass.NativeMethods[
				Telsaren.Compiler.PluginCallIdentity.SharedMethodKey(
					methodName,
					parameterTypeSignature)] = nf;
		}
	}

	public void RegisterNativeConstructorWithSignature(
		string typeName,
		string parameterTypeSignature,
		int arity,
		NativeFn function)
	{
		// Constructors share the _nativeMethods table with instance methods. They are told apart
		// only by the key that PluginCallIdentity.ConstructorKey produces.
		_nativeMethods[
			Telsaren.Compiler.PluginCallIdentity.ConstructorKey(
				typeName,
				parameterTypeSignature)] = function;
	}

	public void RegisterNativeSharedProperty(string typeName, string propertyName, NativeFn getter)
	{
		if (_globals.TryGetValue(typeName, out var val) && val.IsClass)
		{
			var klass = val.AsClass;
			klass.NativeMethods ??= new(StringComparer.OrdinalIgnoreCase);
			var nf = new NativeFunction(typeName + "." + propertyName, 0, getter);
			_arc.MarkPermanent(nf);
			// The getter has arity 0 and is stored under "$get_" + name. The matching setter below
			// uses "$set_" + name with arity 1, which SetPropertyValue finds when it walks the
			// class chain.
			klass.NativeMethods["$get_" + propertyName] = nf;
		}
	}

	public void RegisterNativeSharedPropertySetter(string typeName, string propertyName, NativeFn setter)
	{
		if (_globals.TryGetValue(typeName, out var val) && val.IsClass)
		{
			var klass = val.AsClass;
			klass.NativeMethods ??= new(StringComparer.OrdinalIgnoreCase);
			var nf = new NativeFunction(typeName + "." + propertyName + "=", 1, WithIntegralArguments(typeName, propertyName, true, true, setter));
			_arc.MarkPermanent(nf);
			klass.NativeMethods["$set_" + propertyName] = nf;
		}
	}

	/// <summary>
	/// Saves the current _currentSelf and _eventSelfFp, installs newSelf, and returns the
	/// saved value. The caller must call RestoreEventSelf(saved) after the Invoke returns.
	/// </summary>
	public Value SaveAndSetEventSelf(Value newSelf)
	{
		var saved = _currentSelf;
		_currentSelf = newSelf;
		// The previous frame pointer goes onto a stack, so nested saves must be restored in
		// reverse order, one RestoreEventSelf per save.
		_eventSelfFpStack.Push(_eventSelfFp);
		_eventSelfFp = _fp;
		return saved;
	}

	/// <summary>Restores _currentSelf/_eventSelfFp saved by SaveAndSetEventSelf.</summary>
	public void RestoreEventSelf(Value saved)
	{
		_currentSelf = saved;
		_eventSelfFp = _eventSelfFpStack.Pop();
	}

	// --- Thread ownership ---

	/// <summary>Returns true if the calling thread owns the VM or no owner thread is set.</summary>
	public bool IsOnVmThread =>
		_ownerThreadId == 0 || _ownerThreadId == Environment.CurrentManagedThreadId;

	// --- Cross-thread communication ---

	/// <summary>
	/// Enqueues a callback to be executed on the VM thread during the next quiescent point.
	/// Thread-safe — may be called from any thread.
	/// </summary>
	public void EnqueueCallback(Action<VM> callback)
	{
		// Releasing the semaphore wakes a VM thread that is waiting for async work. The hosted-web
		// notification lets that loop notice the work as well.
		_pendingCallbacks.Enqueue(callback);
		_asyncWakeSignal.Release();
		NotifyHostedWebWorkAvailable();
	}

	/// <summary>
	/// Enqueues a callback only when lifecycle messages are safe to process.
	/// </summary>
	public void EnqueueLifecycleCallback(Action<VM> callback)
	{
		_pendingLifecycleCallbacks.Enqueue(callback);
		_asyncWakeSignal.Release();
		NotifyHostedWebWorkAvailable();
	}

	/// <summary>
	/// Executes a callback synchronously. If on the VM thread, calls directly.
	/// If on another thread, marshals via the async callback queue and blocks
	/// until the callback completes.
	/// </summary>
	public T InvokeCallbackSynchronously<T>(Func<VM, T> callback, Action<WaitHandle>? wait = null, T defaultValue = default!)
	{
		// The owner id is read once, so the thread check and the decision to run inline use the
		// same value. With no owner, or on the owner thread, the callback runs directly.
		var ownerThreadId = _ownerThreadId;
		if (ownerThreadId == 0 || ownerThreadId == Environment.CurrentManagedThreadId)
			return callback(this);

		using var completed = new ManualResetEventSlim(false);
		var result = defaultValue;
		Exception? error = null;
		// Registration fails once execution has ended. The default is then returned without
		// enqueuing anything, because nothing would ever drain the queue.
		if (!TryRegisterSynchronousCallbackWait(completed))
			return defaultValue;

		try
		{
			EnqueueCallback(vm =>
			{
				try
				{
					// The result is written from the VM thread and read after the wait; setting
					// the event in finally orders the two. An exception is recorded and rethrown
					// so the VM side still sees it, while the calling thread gets defaultValue.
					result = callback(vm);
				}
				catch (Exception ex)
				{
					error = ex;
					throw;
				}
				finally
				{
					completed.Set();
				}
			});

			// A custom wait lets the host pump messages while it blocks. Either way, the wait also
			// ends when CompletePendingSynchronousCallbackWaits sets every registered event.
			if (wait != null)
				wait(completed.WaitHandle);
			else
				completed.Wait();
		}
		finally
		{
			UnregisterSynchronousCallbackWait(completed);
		}
		// If the wait ended because execution stopped, the callback never ran, so result is still
		// defaultValue.
		return error == null ? result : defaultValue;
	}

	private bool TryRegisterSynchronousCallbackWait(ManualResetEventSlim completed)
	{
		// The end flag is checked under the same lock that CompletePendingSynchronousCallbackWaits
		// takes. A waiter therefore cannot register after the final sweep and block forever.
		lock (_synchronousCallbackWaitLock)
		{
			if (_synchronousCallbacksExecutionEnded) return false;
			_synchronousCallbackWaits.Add(completed);
			return true;
		}
	}

	private void UnregisterSynchronousCallbackWait(ManualResetEventSlim completed)
	{
		lock (_synchronousCallbackWaitLock)
		{
			_synchronousCallbackWaits.Remove(completed);
		}
	}

	private void CompletePendingSynchronousCallbackWaits()
	{
		lock (_synchronousCallbackWaitLock)
		{
			// The flag is set before waking the waiters, still under the lock, so later callers
			// are refused at registration.
			_synchronousCallbacksExecutionEnded = true;
			foreach (var waiter in _synchronousCallbackWaits)
			{
				waiter.Set();
			}
		}
	}

	/// <summary>
	/// Registers a new pending async operation (increments count).
	/// </summary>
	public void RegisterPendingAsyncOp()
		=> System.Threading.Interlocked.Increment(ref _pendingAsyncOps);

	/// <summary>
	/// Completes a pending async operation (decrements count).
	/// </summary>
	public void CompletePendingAsyncOp()
	{
		// Interlocked because async operations finish on arbitrary threads.
		System.Threading.Interlocked.Decrement(ref _pendingAsyncOps);
		NotifyHostedWebWorkAvailable();
	}

	/// <summary>
	/// Requests that execution halt as soon as practical.
	/// </summary>
	public void RequestStop()
	{
		// Setting the flag alone is not enough for a thread that is blocked or idle. The attention
		// signal, the web notification and the semaphore each wake a different waiting path.
		_stopRequested = true;
		SignalAttention(AttentionStop);
		NotifyHostedWebWorkAvailable();
		_asyncWakeSignal.Release();
	}

	/// <summary>
	/// Enables bytecode execution until the supplied instruction budget is exhausted.
	/// </summary>
	public void ResetInstructionBudget(long maximumInstructions)
	{
		// Zero and negative budgets are rejected, since -1 is the value ClearInstructionBudget
		// uses to mean unlimited.
		if (maximumInstructions <= 0) throw new ArgumentOutOfRangeException(nameof(maximumInstructions));
		_instructionBudgetRemaining = maximumInstructions;
	}

	/// <summary>
	/// Returns execution to unlimited interpretation.
	/// </summary>
	public void ClearInstructionBudget() => _instructionBudgetRemaining = -1;

	/// <summary>
	/// Requests a graceful shutdown and wakes the VM thread.
	/// </summary>
	public void RequestGracefulShutdown()
	{
		_gracefulShutdownRequested = true;
		_asyncWakeSignal.Release();
	}

	/// <summary>
	/// Sends program output to the host output channel and any attached debugger.
	/// </summary>
	public void SendOutput(string text)
	{
		// Either sink may be absent; null-conditional calls skip it.
		OnOutput?.Invoke(text);
		Debugger?.OnOutput(text);
	}

	/// <summary>
	/// Sends error output to the host error channel and any attached debugger.
	/// </summary>
	/// <param name="text">The text to write.</param>
	public void SendErrorOutput(string text)
	{
		OnErrorOutput?.Invoke(text);
		Debugger?.OnErrorOutput(text);
	}


	/// <summary>
	/// Gives an attached debugger the chance to act while the VM is idle.
	/// </summary>
	/// <returns>True if execution should halt.</returns>
	private bool CheckDebuggerIdle()
	{
		if (Debugger == null)
		{
			return false;
		}

		// The pause depth stays raised for the whole OnIdle call and drops in finally even if the
		// debugger throws. Code that runs during the callback can check it to tell that a debugger
		// pause is active.
		_debuggerPauseDepth++;
		DebugAction action;
		try
		{
			action = Debugger.OnIdle(this, SourceLocation.None);
		}
		finally
		{
			_debuggerPauseDepth--;
		}

		if (action == DebugAction.Stop)
		{
			_stopRequested = true;
			return true;
		}

		// Also returns true when a stop was requested elsewhere, for example by RequestStop, even
		// if the debugger chose to continue.
		return _stopRequested;
	}

	// --- Stack ops ---

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void Push(Value value)
	{
		// Bounds are only checked when EnableStackBoundsChecks is set. The stack owns one
		// reference to every value it holds, which is why Push retains.
		if (EnableStackBoundsChecks && _sp >= MaxStackSize)
		{
			throw new StackOverflowException("Value stack overflow.");
		}
		_stack[_sp++] = value;
		RetainValue(value);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Value Pop()
	{
		if (EnableStackBoundsChecks && _sp <= 0)
		{
			throw new InvalidOperationException("Value stack underflow.");
		}
		// The slot is cleared and the stack's reference released, so the returned value may have
		// no other owner. Callers that use it afterwards must retain it beforehand.
		var v = _stack[--_sp];
		_stack[_sp] = default; // clear the vacated slot
		ReleaseValue(v);
		return v;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Value Peek(int distance = 0)
	{
		// Peek does not change reference counts. Distance 0 is the top of the stack and 1 the
		// value beneath it.
		if (EnableStackBoundsChecks && _sp - 1 - distance < 0)
		{
			throw new InvalidOperationException("Value stack underflow.");
		}
		return _stack[_sp - 1 - distance];
	}

	// --- VM state ---

	private ref CallFrame CurrentFrame => ref _frames[_fp - 1];

	// --- Entry points ---

	/// <summary>
	/// Resets per-run VM state (stack, frames, imported modules, application state) while
	/// preserving registered native types and functions.
	/// </summary>
	public void Reset()
	{
		// Web, desktop and session resources are released before _arc.ReleaseAllTracked drops
		// every tracked object. After that the stack and frame pointers, modules, application
		// state and flags return to their initial values.
		_retainedOpenWindows.Clear();
		_retainedDesktopResources.Clear();
		ReleaseWebSessionInstance();
		AbandonHostedWebPageTransition();
		ClearDeferredWebPageNavigation();
		_executingWebPageOpening = null;
		_arc.ReleaseAllTracked();
		_sp = 0;
		_fp = 0;
		_handlerCount = 0;
		_openUpvalues = null;
		_currentFibre = null;
		_importedModules.Clear();
		_extensionMethods.Clear();
		_applicationInstance = null;
		_applicationInstanceRetained = false;
		_desktopApplicationClosingFired = false;
		ReleaseActiveWebPage();
		_webLifecycleRunning = false;
		_webShutdownRequested = false;
		_webPageTransitionInProgress = false;
		_webApplicationSelectedPage = false;
		// Only object values hold a counted reference, so only those are released.
		if (_lastThrownExceptionValue.IsObject)
			ReleaseValue(_lastThrownExceptionValue);
		_lastThrownExceptionValue = default;
		_deferPendingHostEventsUntilDesktopStartupCompletes = false;
		_gracefulShutdownRequested = false;
		_stopRequested = false;
		_attention = 0;
		// The wait list and the ended flag are reset together under the lock. The next run can
		// then accept synchronous callers again.
		lock (_synchronousCallbackWaitLock)
		{
			_synchronousCallbackWaits.Clear();
			_synchronousCallbacksExecutionEnded = false;
		}
		IsRunning = false;
		// Clear the stack to remove stale object references
		Array.Clear(_stack);
	}

	/// <summary>
	/// Notifies the VM that host appearance preferences changed. Thread-safe;
	/// the event is drained during the VM's quiescent point.
	/// </summary>
	public void NotifyAppearanceChanged() =>
		EnqueueHostEvent(new PendingApplicationHostEvent("AppearanceChanged", Array.Empty<string>()));
	/// <summary>
	/// Queues documents that the operating system already opened before the
	/// VM's pending host events have been drained.
	/// </summary>
	public void QueueInitialOpenDocuments(IEnumerable<string> paths)
	{
		// If normalization leaves no path, nothing is queued.
		var normalized = NormalizeDocumentPaths(paths);
		if (normalized.Length > 0)
		{
			QueueInitialHostEvent(new PendingApplicationHostEvent("OpenDocument", normalized));
		}
	}

	/// <summary>
	/// Queues an operating-system URL received before the host events are drained.
	/// A blank URL is ignored.
	/// </summary>
	public void QueueInitialOpenUrl(string url)
	{
		if (string.IsNullOrWhiteSpace(url)) return;
		QueueInitialHostEvent(new PendingApplicationHostEvent("OpenURL", new[] { url.Trim() }));
	}

	/// <summary>Queues a New request that was observed before the application event loop drained host events.</summary>
	public void QueueInitialNewDocument() => QueueInitialHostEvent(new PendingApplicationHostEvent("NewDocument", Array.Empty<string>()));
	/// <summary>Queues an application reopen request observed before the application event loop drained host events.</summary>
	public void QueueInitialReopenRequested() => QueueInitialHostEvent(new PendingApplicationHostEvent("ReopenRequested", Array.Empty<string>()));

	/// <summary>
	/// Queues documents requested by the native host for delivery on the VM thread.
	/// </summary>
	public void NotifyOpenDocuments(IEnumerable<string> paths)
	{
		var normalized = NormalizeDocumentPaths(paths);
		if (normalized.Length > 0)
		{
			EnqueueHostEvent(new PendingApplicationHostEvent("OpenDocument", normalized));
		}
	}

	/// <summary>
	/// Queues an operating-system URL request from the native host for delivery
	/// on the VM thread. Blank values are ignored.
	/// </summary>
	public void NotifyOpenUrl(string url)
	{
		if (string.IsNullOrWhiteSpace(url)) return;
		EnqueueHostEvent(new PendingApplicationHostEvent("OpenURL", new[] { url.Trim() }));
	}

	/// <summary>Queues an application-level request to create a new document.</summary>
	public void NotifyNewDocument() => EnqueueHostEvent(new PendingApplicationHostEvent("NewDocument", Array.Empty<string>()));

	/// <summary>Queues an application-level reopen request.</summary>
	public void NotifyReopenRequested() => EnqueueHostEvent(new PendingApplicationHostEvent("ReopenRequested", Array.Empty<string>()));

	/// <summary>
	/// Initial events sit in a plain queue guarded by a lock. Live host events use a concurrent
	/// queue and also wake the VM thread.
	/// </summary>
	private void QueueInitialHostEvent(PendingApplicationHostEvent hostEvent)
	{
		lock (_initialHostEventsLock) _initialHostEvents.Enqueue(hostEvent);
	}

	private void ClearInitialHostEvents()
	{
		lock (_initialHostEventsLock) _initialHostEvents.Clear();
	}

	private void ClearPendingHostEvents()
	{
		while (_pendingHostEvents.TryDequeue(out _)) { }
	}

	private void EnqueueHostEvent(PendingApplicationHostEvent hostEvent)
	{
		_pendingHostEvents.Enqueue(hostEvent);
		_asyncWakeSignal.Release();
	}

	/// <summary>
	/// Blank entries are dropped and the rest trimmed, then made absolute. If Path.GetFullPath
	/// throws on a path, the trimmed text is kept as it is.
	/// </summary>
	private static string[] NormalizeDocumentPaths(IEnumerable<string> paths)
	{
		var result = new List<string>();
		foreach (var path in paths)
		{
			if (string.IsNullOrWhiteSpace(path)) continue;
			var trimmed = path.Trim();
			try { result.Add(Path.GetFullPath(trimmed)); }
			catch { result.Add(trimmed); }
		}
		return result.ToArray();
	}

	/// <summary>
	/// Dispatches host-originated application events to user code.
	/// </summary>
	private void ProcessPendingHostEvents()
	{
		// Without an application instance, or while desktop startup is deferred, events stay
		// queued for a later drain. The page currently being opened is hidden from handlers and
		// restored afterwards, even if dispatch throws.
		if (_applicationInstance == null || _deferPendingHostEventsUntilDesktopStartupCompletes) return;
		var displayingPage = _executingWebPageOpening;
		_executingWebPageOpening = null;
		try { while (_pendingHostEvents.TryDequeue(out var hostEvent)) DispatchApplicationHostEvent(_applicationInstance, hostEvent); }
		finally { _executingWebPageOpening = displayingPage; }
	}

	private void ProcessPendingCallbacks()
	{
		while (_pendingCallbacks.TryDequeue(out var callback))
		{
			InvokeScheduledCallback(callback);
		}
	}

	private void ProcessLifecycleCallbacks()
	{
		while (_pendingLifecycleCallbacks.TryDequeue(out var callback))
		{
			InvokeScheduledCallback(callback);
		}
	}

	private void InvokeScheduledCallback(Action<VM> callback)
	{
		// The stack, frame and handler depths are captured so that a RuntimeError thrown deep
		// inside the callback can unwind the VM to this point.
		var spBefore = _sp;
		var fpBefore = _fp;
		var hcBefore = _handlerCount;
		var displayingPage = _executingWebPageOpening;
		_executingWebPageOpening = null;
		try
		{
			callback(this);
		}
		catch (RuntimeError error)
		{
			RestoreAfterUnhandledRuntimeError(spBefore, fpBefore, hcBefore);
			// If the application's unhandled-exception handler accepts the error, the recorded
			// error is cleared and the drain continues. Otherwise the error propagates. Exceptions
			// other than RuntimeError skip this restore step entirely.
			if (_applicationInstance != null && TryFireUnhandledException(_applicationInstance, error))
			{
				_lastError = null;
				_lastErrorCallStack = Array.Empty<DebugFrame>();
				return;
			}
			throw;
		}
		finally { _executingWebPageOpening = displayingPage; }
	}

	/// <summary>
	/// Repeats passes until a pass does no work or a stop is requested. While the scheduler is
	/// suspended only lifecycle callbacks run. Active execution is resumed through Run at most once
	/// per call, because processExecution is cleared after the first resume.
	/// </summary>
	private void DrainSchedulerWork(bool resumeActiveExecution = true, bool processHostEvents = true)
	{
		var processExecution = resumeActiveExecution;
		while (!_stopRequested)
		{
			var processed = false;
			if (!_schedulerSuspended)
			{
				if (HasPendingCallbacks)
				{
					ProcessPendingCallbacks();
					processed = true;
				}
				if (processHostEvents && HasPendingHostEvents && _applicationInstance != null && !_deferPendingHostEventsUntilDesktopStartupCompletes)
				{
					ProcessPendingHostEvents();
					processed = true;
				}
				if (HasReadyFibres)
				{
					ProcessReadyFibres();
					processed = true;
				}
				if (_arc.HasPendingDestructions)
				{
					DrainPendingDestructions();
					processed = true;
				}
				if (processExecution && _fp > 0)
				{
					Run();
					processExecution = false;
					processed = true;
				}
			}
			if (HasPendingLifecycleCallbacks)
			{
				ProcessLifecycleCallbacks();
				processed = true;
			}
			if (!processed) return;
		}
	}

	/// <summary>
	/// Mirrors the conditions DrainSchedulerWork acts on, and has to change together with them.
	/// Otherwise the caller may sleep while work is pending, or spin with nothing to do.
	/// </summary>
	private bool HasImmediateSchedulerWork(bool resumeActiveExecution = true)
	{
		return HasPendingLifecycleCallbacks ||
			(!_schedulerSuspended &&
				(HasPendingCallbacks ||
				(HasPendingHostEvents && _applicationInstance != null && !_deferPendingHostEventsUntilDesktopStartupCompletes) ||
				HasReadyFibres ||
				_arc.HasPendingDestructions ||
				(resumeActiveExecution && _fp > 0)));
	}

}
