/*
 * Adapts the VM to the lifetime-host interface that ArcManager uses, forwarding heap limits,
 * attention signals, value releases, native finalizers and unobserved task-fault reports straight
 * to the VM.
 */
using System;
using Telsaren.Compiler;

namespace Telsaren.VM;

internal sealed class VmArcLifetimeHost(VM vm) : IArcLifetimeHost
{
    public int MaxTrackedObjects => vm.MaxTrackedObjects;

    public void SignalArcAttention() => vm.SignalArcAttention();

    public Action? GetDestructor(TelsarenInstance instance)
    {
        // A missing or null "$destructor/" method yields null, so DrainDestructionQueue frees the
        // instance without resurrecting it.
        if (!instance.Class.TryGetMethod("$destructor/", out var destructor) || destructor == null)
            return null;

        return CreateDestructorInvoker(destructor, instance);
    }

    private Action CreateDestructorInvoker(TelsarenClosure destructor, TelsarenInstance instance)
        => () => vm.InvokeMethod(destructor, Value.Obj(instance), null, true);

    public void RunNativeFinalizers(TelsarenInstance instance) => vm.RunNativeFinalizers(instance);

    public void ReleaseValue(Value value) => vm.ReleaseValue(value);

    public void ReportUnobservedTaskFault(TelsarenTask task) => vm.ReportUnobservedTaskFault(task);
}
