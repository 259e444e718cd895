using System.Net;

namespace Telsaren.RemoteDebugging;

/// <summary>Configuration shared by the graphical and headless remote-debugger shells.</summary>
public sealed record RemoteServerOptions
{
    /// <summary>IP address on which to listen.</summary>
    public IPAddress BindAddress { get; init; } = IPAddress.Loopback;

    /// <summary>TCP listening port. Zero asks the operating system for a free port.</summary>
    public int Port { get; init; } = 9740;

    /// <summary>Name used for process display and mDNS discovery.</summary>
    public string Name { get; init; } = Environment.MachineName;

    /// <summary>Version advertised in discovery responses.</summary>
    public string Version { get; init; } = "0.0.0";

    /// <summary>Publish mDNS/DNS-SD service discovery.</summary>
    public bool Advertise { get; init; } = true;

    /// <summary>Local controller's mode-specific directory containing same-platform application hosts.</summary>
    public string DeploymentRoot { get; init; } = Path.GetTempPath();

    /// <summary>Maximum time to wait for the next same-process application host to connect.</summary>
    public TimeSpan HostConnectionTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Optional loopback URL for the non-public deployment-ready listener.</summary>
    public string? WebListenUrl { get; init; }

    /// <summary>Public HTTPS root of the static Web host and its loopback readiness notification URL.</summary>
    public string? WebPublicUrl { get; init; }
}
