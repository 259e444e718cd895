/*
 * Calls a script event handler from native code; a bound method runs with its receiver as event
 * self and the source as argument, restoring the prior event self even on exceptions.
 */
using Telsaren.VM;

namespace Telsaren.Runtime.UI;

public static class NativeEventInvocation
{
    public static Value Invoke(VM.VM vm, TelsarenInstance source, Value handler, Value[] arguments)
    {
        if (!handler.IsBoundMethod)
        {
            return vm.CallFromNative(handler, arguments);
        }

        var bound = handler.AsBoundMethod;
        var previousSelf = vm.SaveAndSetEventSelf(bound.Receiver);
        try
        {
            return vm.InvokeMethod(bound.Method, Value.Obj(source), arguments);
        }
        finally
        {
            vm.RestoreEventSelf(previousSelf);
        }
    }
}
