namespace Telsaren.Studio.Services;

/// <summary>
/// A debug agent announced on the local network, as read from its mDNS records.
/// </summary>
public sealed class DiscoveredAgent
{
    public string InstanceName { get; init; } = "";

    public string Host { get; init; } = "";

    public int Port { get; init; }

    public string? Platform { get; init; }

    public string? Version { get; init; }

    /// <summary>
    /// The instance name, with the platform when the agent announced one.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Platform) ? InstanceName : $"{InstanceName} ({Platform})";
}
