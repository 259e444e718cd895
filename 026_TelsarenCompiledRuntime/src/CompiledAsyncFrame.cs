/*
 * Keeps an async frame's values in one array, exposed read-only as its owned edges for lifetime
 * tracking.
 */
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed class CompiledAsyncFrame : TelsarenRef, IArcOwnedEdges
{
    internal CompiledAsyncFrame(int count, Value[] context) : base(Value.NothingValue)
    {
        Slots = new Value[count + context.Length];
        // With count 3 and two context values, the context fills indexes 3 and 4.
        context.CopyTo(Slots, count);
        OwnedEdges = Array.AsReadOnly(Slots);
    }

    public Value[] Slots { get; }

    public IReadOnlyList<Value> OwnedEdges { get; }

    public void ClearOwnedEdges()
    {
        Array.Clear(Slots);
    }
}
