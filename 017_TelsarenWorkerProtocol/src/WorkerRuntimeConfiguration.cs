/*
 * Immutable records holding the command that starts a worker host process, plus its startup and
 * heartbeat timing and optional diagnostic, profiling and debug hooks.
 */
namespace Telsaren.WorkerProtocol;

public sealed record WorkerHostLaunch(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string>? Environment = null,
    string? WorkingDirectory = null);

/// <summary>
/// The four trailing parameters are optional and default to null.
/// </summary>
public sealed record WorkerRuntimeConfiguration(
    string DeploymentRoot,
    WorkerHostLaunch HostLaunch,
    TimeSpan StartupTimeout,
    TimeSpan HeartbeatInterval,
    TimeSpan HeartbeatTimeout,
    Action<string>? DiagnosticSink = null,
    string? ProfilerAssemblyPath = null,
    Action<WorkerProfileResult>? ProfileSink = null,
    IWorkerDebugRouter? DebugRouter = null)
{
    public static readonly TimeSpan DefaultStartupTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// With these defaults, the 20-second heartbeat timeout spans four 5-second heartbeat
    /// intervals.
    /// </summary>
    public static readonly TimeSpan DefaultHeartbeatTimeout = TimeSpan.FromSeconds(20);
}
