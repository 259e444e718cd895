namespace Telsaren.WorkerProtocol;

/// <summary>
/// Routes serialized debug protocol messages between the controller's debugger and its worker
/// targets. Payloads stay opaque here; each is one serialized debug message.
/// </summary>
public interface IWorkerDebugRouter
{
    /// <summary>
    /// Registers a target and the callback that delivers controller messages to it. Returns the
    /// messages held for targets before this one existed, in order, for the caller to replay.
    /// </summary>
    byte[][] RegisterTarget(WorkerDebugTarget target, Action<byte[]> deliver);

    /// <summary>Publishes a message that the target sent to the controller.</summary>
    void PublishTargetEvent(string targetId, byte[] payload);

    void UnregisterTarget(string targetId);
}
