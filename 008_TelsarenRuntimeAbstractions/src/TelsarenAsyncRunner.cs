namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Handed to a plug-in's asynchronous work: runs a blocking action through the host's scheduler
/// for that operation.
/// </summary>
public sealed class TelsarenAsyncRunner
{
    private readonly Action<Action> _schedule;

    public TelsarenAsyncRunner(Action<Action> schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        _schedule = schedule;
    }

    public void Run(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _schedule(action);
    }
}
