/*
 * Describes a direct call site: its execution plus a primary and optional secondary slot, each
 * holding a class, version, class hierarchy and compiled method, any of which but version may be
 * absent.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

/// <summary>Validated direct slot stable enough for emitted native code to cache.</summary>
public sealed record CompiledDirectSlot(TelsarenClass? Type, ulong Version, TelsarenClass[] Hierarchy, CompiledMethod? Method);

public sealed class CompiledDirectSite(CompiledExecution execution, CompiledDirectSlot primary, CompiledDirectSlot? secondary)
{
    public CompiledExecution Execution { get; } = execution;
    public CompiledDirectSlot Primary { get; } = primary;
    public CompiledDirectSlot? Secondary { get; } = secondary;
}
