namespace Telsaren.Host.Web;

/// <summary>How the web host was started: from the IDE, for remote debugging, or as a deployment.</summary>
public enum WebHostMode
{
    Deployment,
    Ide,
    RemoteDebug,
}

/// <summary>The parsed command line of one web host run, with the packaged defaults applied.</summary>
public sealed record WebHostOptions
{
    /// <summary>How long an open WebSocket gets to close after its session is told it is ending.</summary>
    public static TimeSpan WebSocketShutdownTimeout { get; } = TimeSpan.FromSeconds(5);

    /// <summary>How long a session's Closing handlers may run before it is stopped by force.</summary>
    public static TimeSpan GracefulShutdownTimeout { get; } = TimeSpan.FromSeconds(10);

    /// <summary>How long an IDE session is kept after its browser disappears.</summary>
    public static TimeSpan IdeDisconnectGrace { get; } = TimeSpan.FromSeconds(30);

    public WebHostMode Mode { get; init; } = WebHostMode.Deployment;
    public bool IsIdeRun => Mode is WebHostMode.Ide or WebHostMode.RemoteDebug;
    public required string BytecodePath { get; init; }
    public required string DeploymentPath { get; init; }
    public required string ResourceRoot { get; init; }
    public string? PluginRuntimePath { get; init; }
    public required string Urls { get; init; }
    public Uri? PublicUrl { get; init; }
    public string? RememberedLoginStorePath { get; init; }
    public bool ApplicationWebSocket { get; init; }
    public string? LaunchCredential { get; init; }
    public string? ReadinessNonce { get; init; }
    public string? DebugPipe { get; init; }
    public string? DebugTcp { get; init; }
    public bool OpenBrowser { get; init; }
    public int MaximumHandlerBodyBytes { get; init; } = 1_048_576;
    public TimeSpan SessionStartupTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
