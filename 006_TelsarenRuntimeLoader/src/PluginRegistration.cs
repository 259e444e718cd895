/*
 * Exposes a plugin load state to the host as a disposable registration. Shutdown stops event
 * delivery, then async work, then object handling, at most once. PluginVmRegistration also exposes
 * the VM captured at construction.
 */
using Telsaren.VM;
using System.Threading;

namespace Telsaren.Runtime.Loader;

public class PluginExecutionRegistration : IHostInvocationRuntime, IDisposable
{
    private readonly PluginLoadState _state;
    private int _shutdown;

    internal PluginExecutionRegistration(PluginLoadState state)
    {
        _state = state;
    }

    public ITelsarenExecution Execution => _state.Execution;

    public void Shutdown()
    {
        // Interlocked.Exchange lets only the first call, from Shutdown or Dispose on any thread,
        // run the shutdown steps.
        if (Interlocked.Exchange(ref _shutdown, 1) != 0)
        {
            return;
        }
        _state.Delivery.Shutdown();
        _state.Async.Shutdown();
        _state.Objects.Shutdown();
    }

    public IDisposable BeginHostInvocation() => _state.BeginHostInvocation();

    public void Dispose() => Shutdown();
}

public sealed class PluginVmRegistration : PluginExecutionRegistration
{
    internal PluginVmRegistration(PluginLoadState state) : base(state)
    {
        Vm = state.VM;
    }

    public VM.VM Vm { get; }
}
