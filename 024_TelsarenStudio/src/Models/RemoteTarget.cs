namespace Telsaren.Studio.Models;

/// <summary>
/// A machine running the Telsaren remote agent that Run Remotely can deploy to: saved in the
/// preferences (Settings) or found by discovery.
/// </summary>
public sealed class RemoteTarget
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
}
