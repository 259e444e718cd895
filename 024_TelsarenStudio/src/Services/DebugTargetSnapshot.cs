/*
 * Immutable value describing one debug target and the label shown for it.
 */
namespace Telsaren.Studio.Services;

public sealed record DebugTargetSnapshot(
    string Id,
    string Name,
    int ProcessId,
    bool IsController,
    bool IsPaused)
{
    /// <summary>
    /// A controller shows only its Name; others show, for example, "worker · PID 42".
    /// </summary>
    public string DisplayName => IsController ? Name : $"{Name} · PID {ProcessId}";
}
