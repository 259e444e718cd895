/*
 * Adapts several registration shapes onto the VM's native function signature, in which args[0] is
 * the receiver and the rest are the call's arguments. Each overload wraps the given delegate in a
 * lambda that unpacks args. Some split off the receiver as an instance, some pass the receiver as
 * a raw Value, and some hand over the whole argument list as an array. The extension blocks also
 * give Value and VM short aliases for members the desktop classes read.
 */
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The registration shapes some desktop classes are written in (functions that take the instance
/// apart from the arguments, constructors that return the control's state, getters that take the
/// arguments as an array), mapped onto the VM's native functions, and the Value members they read.
/// </summary>
internal static class NativeApiAdapters
{
    /// <summary>
    /// Extension members on Value that forward to its existing members under the names the desktop
    /// classes use.
    /// </summary>
    extension(Value value)
    {
        internal TelsarenInstance AsInstance => value.AsObject;

        internal bool Truthy => value.IsTruthy;

        internal static Value Nil => Value.NothingValue;
    }

    extension(VM.VM vm)
    {
        internal void RetainValue(Value value) => vm.RetainValueForNativeStorage(value);

        /// <summary>A queue of callbacks onto the VM thread, closed when execution ends.</summary>
        internal IExecutionNativeCallbacks NativeCallbacks => vm.NativeExecution.CreateNativeCallbacks();

        internal void ReleaseValue(Value value) => vm.ReleaseValueFromNativeStorage(value);

        internal void RegisterNativeProperty(string typeName, string name, Func<TelsarenInstance, Value> getter) =>
            vm.RegisterNativeProperty(typeName, name, (_, args) => getter(args[0].AsObject));

        // args[1..].ToArray() copies the arguments after the receiver into a new array. For arity
        // 2, args holds three values and the method gets a two-element array.
        internal void RegisterNativeMethod(string typeName, string name, int arity, Func<VM.VM, TelsarenInstance, Value[], Value> method) =>
            vm.RegisterNativeMethod(typeName, name, arity, (v, args) => method(v, args[0].AsObject, args[1..].ToArray()));

        // The receiver is passed as a raw Value, not converted with AsObject, so this shape does
        // not assume the receiver is an object.
        internal void RegisterNativeMethod(string typeName, string name, int arity, Func<Value, ReadOnlyMemory<Value>, Value> method) =>
            vm.RegisterNativeMethod(typeName, name, arity, (_, args) => method(args[0], args[1..].ToArray()));

        /// <summary>A constructor that builds the control's state, on the UI thread; the state is attached to the new instance.</summary>
        internal void RegisterNativeMethod(string typeName, string name, int arity, Func<Value[], ControlState> construct) =>
            vm.RegisterNativeMethod(typeName, name, arity, (v, args) =>
            {
                // The arguments are copied into an array so the UI-thread delegate can capture
                // them. arguments[0] is the receiver, so construct sees it too.
                var arguments = args.ToArray();
                // Invoke blocks the VM thread until construct has run on the UI thread, so the
                // state exists before it is attached.
                var state = Avalonia.Threading.Dispatcher.UIThread.Invoke(() => construct(arguments));
                ControlMethods.AttachWithEvents(v, arguments[0].AsObject, state);
                return Value.NothingValue;
            });

        internal void RegisterNativeProperty(string typeName, string name, Func<VM.VM, TelsarenInstance, Value> getter) =>
            vm.RegisterNativeProperty(typeName, name, (v, args) => getter(v, args[0].AsObject));

        // The getter receives the receiver at index 0 of its array.
        internal void RegisterNativeProperty(string typeName, string name, Func<Value[], Value> getter) =>
            vm.RegisterNativeProperty(typeName, name, (_, args) => getter(args.ToArray()));

        internal void RegisterNativeProperty(string typeName, string name, Func<Value, ReadOnlyMemory<Value>, Value> getter) =>
            vm.RegisterNativeProperty(typeName, name, (_, args) => getter(args[0], args[1..].ToArray()));

        internal void RegisterNativePropertySetter(string typeName, string name, Func<VM.VM, TelsarenInstance, Value, Value> setter) =>
            vm.RegisterNativePropertySetter(typeName, name, (v, args) => setter(v, args[0].AsObject, args[1]));

        internal void RegisterNativePropertySetter(string typeName, string name, Func<Value[], Value> setter) =>
            vm.RegisterNativePropertySetter(typeName, name, (_, args) => setter(args.ToArray()));

        internal void RegisterNativePropertySetter(string typeName, string name, Func<Value, ReadOnlyMemory<Value>, Value> setter) =>
            vm.RegisterNativePropertySetter(typeName, name, (_, args) => setter(args[0], args[1..].ToArray()));

        internal Value CreateArray() => vm.CreateArray(new List<Value>());

        internal void RegisterObjectDisposer(TelsarenInstance instance, Action<VM.VM, TelsarenInstance> disposer) =>
            vm.RegisterNativeFinalizer(instance, disposer);

        // This makes the same VM call as RegisterObjectDisposer, so both names register one native
        // finalizer.
        internal void OnObjectFinalizing(TelsarenInstance instance, Action<VM.VM, TelsarenInstance> finalizer) =>
            vm.RegisterNativeFinalizer(instance, finalizer);

        internal void RegisterNativePropertySetter(string typeName, string name, Action<TelsarenInstance, Value, VM.VM> setter) =>
            vm.RegisterNativePropertySetter(typeName, name, (v, args) =>
            {
                // The setter returns nothing, so the adapter returns the assigned value, args[1],
                // as the result.
                setter(args[0].AsObject, args[1], v);
                return args[1];
            });
    }
}
