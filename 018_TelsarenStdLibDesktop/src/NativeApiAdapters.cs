using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The registration shapes some desktop classes are written in (a getter that takes the instance,
/// a setter that takes the instance and the value), mapped onto the VM's native functions.
/// </summary>
internal static class NativeApiAdapters
{
    extension(VM.VM vm)
    {
        internal void RetainValue(Value value) => vm.RetainValueForNativeStorage(value);

        internal void ReleaseValue(Value value) => vm.ReleaseValueFromNativeStorage(value);

        internal void RegisterNativeProperty(string typeName, string name, Func<TelsarenInstance, Value> getter) =>
            vm.RegisterNativeProperty(typeName, name, (_, args) => getter(args[0].AsObject));

        internal void RegisterNativePropertySetter(string typeName, string name, Action<TelsarenInstance, Value, VM.VM> setter) =>
            vm.RegisterNativePropertySetter(typeName, name, (v, args) =>
            {
                setter(args[0].AsObject, args[1], v);
                return args[1];
            });
    }
}
