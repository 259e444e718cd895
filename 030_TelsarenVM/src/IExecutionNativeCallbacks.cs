namespace Telsaren.VM;

/// <summary>Release-profile callback queue drained on the execution owner.</summary>
public interface IExecutionNativeCallbacks : IDisposable
{
    /// <summary>Queues one callback; false is a normal shutdown race.</summary>
    bool Post(Action<ITelsarenExecution> callback, Action? discard = null);
}
