/*
 * Carries a pending return, loop continue or loop exit out of compiled code. It holds the owned
 * result and any heap locals whose release is put off until the transfer is handled. A transfer is
 * expected to end through Release, Override or Transfer, so that its owned values are released or
 * handed on.
 */
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public struct CompiledControlFlow
{
    public CompiledControlFlowKind Kind;
    public Value Result;
    public string? LoopId;
    public int TransferOrigin;
    private List<Value>? _deferredSlots;

    public static CompiledControlFlow ReturnOwned(Value value, int transferOrigin = 0) =>
        new() { Kind = CompiledControlFlowKind.Return, Result = value, TransferOrigin = transferOrigin, _deferredSlots = [] };
    public static CompiledControlFlow Jump(string loop, bool next, int transferOrigin = 0) =>
        new() { Kind = next ? CompiledControlFlowKind.Continue : CompiledControlFlowKind.Exit, LoopId = loop, TransferOrigin = transferOrigin, _deferredSlots = [] };
    public void DeferOwned(CompiledExecution execution, ref Value slot)
    {
        if (Kind == CompiledControlFlowKind.Normal)
            throw new InvalidOperationException("Only an active transfer can defer local release.");
        // Heap-backed values are moved into the list with TakeOwned instead of being released now;
        // all other values are released at once.
        if (slot.AsHeapObject is not null) _deferredSlots!.Add(execution.TakeOwned(ref slot));
        else execution.ReleaseOwned(ref slot);
    }
    public void ReleaseDeferred(CompiledExecution execution)
    {
        if (_deferredSlots is null) return;

        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_deferredSlots);
        for (int i = 0; i < span.Length; i++)
        {
            execution.ReleaseOwned(ref span[i]);
        }

        _deferredSlots.Clear();
        _deferredSlots = null;
    }

    public void Override(CompiledExecution execution, CompiledControlFlow replacement)
    {
        // Assigning this would drop the old deferred list, so it is saved first and its entries
        // are appended to the replacement's list.
        var deferred = _deferredSlots;
        execution.ReleaseOwned(ref Result);
        this = replacement;
        if (deferred is not null && deferred.Count > 0)
        {
            (_deferredSlots ??= []).AddRange(deferred);
            deferred.Clear();
        }
    }

    public void Release(CompiledExecution execution)
    {
        execution.ReleaseOwned(ref Result);
        ReleaseDeferred(execution);
        this = default;
    }

    public CompiledControlFlow Transfer()
    {
        var result = this;
        // Resetting to default leaves this copy owning nothing, so only the returned value carries
        // the result and the deferred slots.
        this = default;
        return result;
    }
}
