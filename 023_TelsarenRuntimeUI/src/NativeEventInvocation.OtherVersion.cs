/*
 * Calls an event handler from native code: a plain handler is called directly, while a bound
 * method runs with the source instance passed in and the VM's event self temporarily set to its
 * receiver.
 */
using Telsaren.VM;

namespace Telsaren.Runtime.UI;

public static class NativeEventInvocation
{
    public static Value Invoke(
        VM vm,
        TelsarenInstance source,
        Value handler,
        Value[] arguments)
    {
        if (!handler.IsBoundMethod)
            return vm.CallFromNative(handler, arguments);

        var bound = handler.AsBoundMethod;
        var savedSelf = vm.SaveAndSetEventSelf(bound.Receiver);
        try
        {
            return vm.InvokeMethod(bound.Method, Value.Obj(source), arguments, diagnosticOk: false);
        }
        finally
        {
            // Runs in finally so the previous event self comes back even when the handler throws.
            vm.RestoreEventSelf(savedSelf);
        }
    }
}
