/*
 * Relays debug traffic between the controller and worker targets, which are held in a map keyed by
 * target id with ordinal comparison. Commands are serialized once and handed to each target's
 * delivery callback. Payloads a target publishes are deserialized and raised as MessageReceived
 * together with that target. The latest breakpoint and watchpoint payloads are kept and returned
 * from RegisterTarget for a new target to apply. All map access happens under one gate, while
 * events and delivery callbacks run after the gate is released.
 */
using Telsaren.DebugProtocol;
using Telsaren.WorkerProtocol;

namespace Telsaren.VM.Debugging;

/// <summary>
/// The controller's side of worker debugging: it delivers the debugger's commands to every
/// registered worker target and hands their events back. The latest breakpoints and watchpoints
/// are kept, so a target that registers later starts with them.
/// </summary>
public sealed class WorkerDebugRouter : IWorkerDebugRouter, IDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (WorkerDebugTarget Target, Action<byte[]> Deliver)> _targets = new(StringComparer.Ordinal);
    private byte[]? _breakpoints;
    private byte[]? _watchpoints;

    public event Action<WorkerDebugTarget>? TargetStarted;
    public event Action<string>? TargetStopped;
    public event Action<WorkerDebugTarget, DebugMessage>? MessageReceived;

    public byte[][] RegisterTarget(WorkerDebugTarget target, Action<byte[]> deliver)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(deliver);
        byte[][] backlog;
        lock (_gate)
        {
            // Registering an id that is already present replaces its target and callback without
            // raising TargetStopped.
            _targets[target.Id] = (target, deliver);
            // The backlog lists breakpoints before watchpoints and omits whichever has never been
            // set. It is returned to the caller, not delivered.
            backlog = new[] { _breakpoints, _watchpoints }.OfType<byte[]>().ToArray();
        }
        TargetStarted?.Invoke(target);
        return backlog;
    }

    public void PublishTargetEvent(string targetId, byte[] payload)
    {
        WorkerDebugTarget target;
        lock (_gate)
        {
            // Payloads from an unregistered target are dropped before they are deserialized.
            if (!_targets.TryGetValue(targetId, out var entry)) return;
            target = entry.Target;
        }
        MessageReceived?.Invoke(target, DebugProtocolSerializer.DeserializeMessage(payload));
    }

    public void UnregisterTarget(string targetId)
    {
        bool removed;
        lock (_gate) removed = _targets.Remove(targetId);
        if (removed) TargetStopped?.Invoke(targetId);
    }

    public void UpdateBreakpoints(SetBreakpointsCommand command)
    {
        var payload = DebugProtocolSerializer.SerializeMessage(command);
        // The payload is stored before it is sent, so a target registering meanwhile receives it
        // from its backlog, from this delivery or from both.
        lock (_gate) _breakpoints = payload;
        Deliver(payload, exceptTargetId: null);
    }

    public void UpdateWatchpoints(SetWatchpointsCommand command)
    {
        var payload = DebugProtocolSerializer.SerializeMessage(command);
        lock (_gate) _watchpoints = payload;
        Deliver(payload, exceptTargetId: null);
    }

    /// <summary>
    /// Broadcast messages are not stored, so targets that register later do not receive them.
    /// </summary>
    public void Broadcast(DebugMessage message, string? exceptTargetId = null) =>
        Deliver(DebugProtocolSerializer.SerializeMessage(message), exceptTargetId);

    public void Send(string targetId, DebugMessage message)
    {
        Action<byte[]>? deliver;
        lock (_gate) deliver = _targets.TryGetValue(targetId, out var entry) ? entry.Deliver : null;
        deliver?.Invoke(DebugProtocolSerializer.SerializeMessage(message));
    }

    public void Dispose()
    {
        // Clearing the map raises no TargetStopped and keeps the stored breakpoints and
        // watchpoints.
        lock (_gate) _targets.Clear();
    }

    private void Deliver(byte[] payload, string? exceptTargetId)
    {
        List<Action<byte[]>> targets;
        lock (_gate)
            targets = _targets.Where(entry => entry.Key != exceptTargetId).Select(entry => entry.Value.Deliver).ToList();
        foreach (var deliver in targets) deliver(payload);
    }
}
