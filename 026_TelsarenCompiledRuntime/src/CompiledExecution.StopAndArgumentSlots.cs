using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

/// <summary>
/// Signal used to unwind the compiled execution.
/// </summary>
public sealed class CompiledStopException : Exception, IExecutionControlSignal
{
}

/// <summary>
/// Runtime state for a compiled Telsaren assembly.
/// </summary>
public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry,
    IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable,
    IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    /// <summary>
    /// Holds up to four native call arguments inline, so passing them needs no array allocation.
    /// </summary>
    [InlineArray(4)]
    private struct NativeArgumentSlots
    {
#pragma warning disable CS0169, CS0649
        private Value _first;
#pragma warning restore CS0169, CS0649
    }

}
