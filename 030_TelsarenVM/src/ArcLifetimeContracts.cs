namespace Telsaren.VM;

internal interface IArcLifetimeHost
{
    /// <summary>
    /// Caps how many objects the lifetime host tracks.
    /// </summary>
    int MaxTrackedObjects { get; }
    void SignalArcAttention();
    Action? GetDestructor(TelsarenInstance instance);
    void RunNativeFinalizers(TelsarenInstance instance);
    /// <summary>
    /// Releases one value's reference held by the lifetime host.
    /// </summary>
    void ReleaseValue(Value value);
    /// <summary>A faulted task that nothing observed is being released.</summary>
    void ReportUnobservedTaskFault(TelsarenTask task) { }
}

internal interface IArcOwnedEdges
{
    IReadOnlyList<Value> OwnedEdges { get; }
    /// <summary>
    /// Empties the owned edges listed by OwnedEdges.
    /// </summary>
    void ClearOwnedEdges();
}

/// <summary>Release based diagnostic behavior is explicitly selected by the
/// caller that constructed the execution.</summary>
public enum VMExecutionProfile
{
    Debug,
    Release,
}
