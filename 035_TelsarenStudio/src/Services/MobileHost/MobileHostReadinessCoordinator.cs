using System.Runtime.InteropServices;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>What the Studio knows of the iOS compatibility catalogue it checks toolchains against.</summary>
internal sealed record MobileCatalogueStatus(long Revision, bool UsingBundledBaseline, DateTimeOffset? LastRefreshUtc, string? Problem)
{
    internal static MobileCatalogueStatus Unavailable(string problem) => new(0, false, null, problem);
}

/// <summary>
/// The host the Studio runs on, as the mobile probes read it: operating system, architecture,
/// environment variables and the file system.
/// </summary>
internal sealed class MobileHostEnvironment : IMobileHostEnvironment
{
    public string OperatingSystem =>
        System.OperatingSystem.IsMacOS() ? "osx" : System.OperatingSystem.IsWindows() ? "windows" : "linux";

    public string Architecture => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public string OperatingSystemVersion => Environment.OSVersion.Version.ToString();

    public string GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool FileExists(string path) => File.Exists(path);

    public IReadOnlyList<string> ListApplicationsDirectoryEntries() => ListDirectoryEntries("/Applications");

    public IReadOnlyList<string> ListDirectoryEntries(string path) =>
        Directory.Exists(path) ? Directory.GetFileSystemEntries(path) : [];

    public string TryReadAllTextFile(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
}

/// <summary>
/// One Studio session's mobile host readiness: captures operation contexts with the resolved tools
/// and the compatibility catalogue, evaluates and caches readiness per context, remembers the setup
/// steps the user started, and runs the simulator setup actions.
/// </summary>
internal sealed class MobileHostReadinessCoordinator : IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(24);

    private readonly MobileHostEnvironment _environment = new();
    private readonly MobileHostProber _prober;
    private readonly MobileReadinessEvaluator _evaluator;
    private readonly MobileSetupActions _actions = new();
    private readonly Lazy<MobileCompatibilityCatalogue> _catalogue = new(() => new MobileCompatibilityCatalogue());
    private readonly Dictionary<(Guid, Guid, MobileExecutionTarget), MobileSetupChecklist.Journey> _journeys = new();
    private readonly object _gate = new();
    private Timer? _refreshTimer;

    internal MobileHostReadinessCoordinator()
    {
        _prober = new MobileHostProber(_environment, new RealMobileProbeProcessRunner());
        _evaluator = new MobileReadinessEvaluator(_prober);
        // A healthy managed install is the .NET root used when no local root is chosen.
        _prober.ManagedDotnetRoot = () => ManagedToolchains.Status() is { Healthy: true } status ? status.Root : null;
    }

    /// <summary>The iOS build tools Studio installs and repairs itself.</summary>
    internal MobileManagedToolchains ManagedToolchains { get; } = new();

    /// <summary>Raised with the context whose report changed.</summary>
    internal event Action<MobileOperationContext>? ReportChanged;

    /// <summary>This Studio session; reports from another session are never authoritative here.</summary>
    internal Guid SessionId { get; } = Guid.NewGuid();

    internal string? StudioXcodeDeveloperPath
    {
        get => _prober.StudioXcodeDeveloperPath;
        set => _prober.StudioXcodeDeveloperPath = value;
    }

    internal string? StudioDotnetRoot
    {
        get => _prober.StudioDotnetRoot;
        set => _prober.StudioDotnetRoot = value;
    }

    internal string? CurrentFingerprintId => _evaluator.CurrentFingerprintId;

    /// <summary>Managed toolchains are installed on macOS only.</summary>
    internal bool CanInstallManagedToolchain => OperatingSystem.IsMacOS();

    internal MobileCatalogueStatus Status
    {
        get
        {
            try
            {
                var catalogue = _catalogue.Value;
                return new MobileCatalogueStatus(catalogue.CurrentRevision, catalogue.UsingBundledBaseline, catalogue.LastRefreshUtc, null);
            }
            catch (InvalidOperationException exception)
            {
                return MobileCatalogueStatus.Unavailable(exception.Message);
            }
        }
    }

    /// <summary>Captures an operation context with the tools resolved now and the current catalogue revision.</summary>
    internal MobileOperationContext CaptureContext(
        Guid solutionId, Guid projectId, string operation, MobileExecutionTarget target, string configuration)
    {
        var tools = new MobileHostToolResolver(_environment).Resolve(new MobileToolResolutionInput(
            _environment.GetEnvironmentVariable(MobileHostToolResolver.XcodeOverrideEnvironmentVariable),
            StudioXcodeDeveloperPath,
            StudioDotnetRoot));
        return MobileOperationContext.Capture(solutionId, projectId, operation, target, configuration, tools,
            _catalogue.Value.Capture(), SessionId);
    }

    internal MobileReadinessReport Current(MobileOperationContext context) => _evaluator.Current(context);

    internal MobileProbeSnapshot? SnapshotFor(MobileOperationContext context) => _evaluator.SnapshotFor(context);

    internal MobileProbeSnapshot? DiscoverySnapshotFor(MobileOperationContext context) => _evaluator.DiscoverySnapshotFor(context);

    internal async Task<MobileReadinessReport> EvaluateAsync(
        MobileOperationContext context, bool forceRecheck, CancellationToken ct = default)
    {
        var report = await _evaluator.EvaluateAsync(context, forceRecheck, ct).ConfigureAwait(false);
        // Checks that finished end the setup steps the user started for this context.
        Journey(context).RemoveAll();
        ReportChanged?.Invoke(context);
        return report;
    }

    /// <summary>The setup steps the user started outside Studio for this project and target.</summary>
    internal MobileSetupChecklist.Journey Journey(MobileOperationContext context)
    {
        lock (_gate)
        {
            var key = (context.SolutionId, context.ProjectId, context.Target);
            if (!_journeys.TryGetValue(key, out var journey)) _journeys[key] = journey = new MobileSetupChecklist.Journey();
            return journey;
        }
    }

    /// <summary>The user went to do a setup step outside Studio; the area shows as in progress until a recheck.</summary>
    internal void BeginExternalSetup(MobileOperationContext context, MobileSetupArea area)
    {
        Journey(context).Set(area, MobileSetupItemState.InProgress);
        ReportChanged?.Invoke(context);
    }

    /// <summary>Studio has the focus again after an external step: the context is checked again.</summary>
    internal void NotifyFocusReturned(MobileOperationContext context)
    {
        if (Journey(context).Snapshot().Count == 0) return;
        _ = EvaluateAsync(context, forceRecheck: true).ContinueWith(
            task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    internal void ClearProject(Guid solutionId, Guid projectId)
    {
        _evaluator.ClearProject(solutionId, projectId);
        lock (_gate)
        {
            foreach (var key in _journeys.Keys.Where(key => key.Item1 == solutionId && key.Item2 == projectId).ToArray())
                _journeys.Remove(key);
        }
    }

    /// <summary>Probes the host again and returns the fingerprint of what it found.</summary>
    internal async Task<string> RevalidateFingerprintAsync(CancellationToken ct)
    {
        var snapshot = await _prober.ProbeAsync(forceRecheck: true, ct).ConfigureAwait(false);
        return MobileHostProber.FingerprintIdOf(snapshot.Fingerprint);
    }

    internal Task<MobileProbeOutcome<MobileSigningInventory>> ProbeExportSigningAsync(CancellationToken ct) =>
        _prober.ProbeSigningInventoryAsync(ct);

    internal Task<MobileSetupActionResult> RunSimulatorRuntimeInstallAsync(
        MobileOperationContext context, IProgress<string> progress, CancellationToken ct) =>
        _actions.InstallSimulatorRuntimeAsync(context.Tools.Xcode?.EffectiveDeveloperPath, progress, ct);

    internal Task<MobileSetupActionResult> CreateSimulatorAsync(
        MobileOperationContext context, string deviceTypeIdentifier, string deviceTypeName, string runtimeIdentifier,
        IProgress<string> progress, CancellationToken ct) =>
        _actions.CreateSimulatorAsync(context.Tools.Xcode?.EffectiveDeveloperPath, deviceTypeName, deviceTypeIdentifier,
            runtimeIdentifier, progress, ct);

    /// <summary>
    /// Starts the daily check of the compatibility catalogue; each check runs only while
    /// <paramref name="enabled"/> says automatic update checks are on.
    /// </summary>
    internal void StartScheduledRefresh(Func<bool> enabled)
    {
        lock (_gate)
        {
            _refreshTimer ??= new Timer(_ =>
            {
                if (!enabled()) return;
                // Reading the status loads the catalogue and its newest verified snapshot from disk.
                _ = Status;
            }, null, TimeSpan.Zero, RefreshInterval);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }
    }
}
