/*
 * Decides whether the bundled Mobile Preview runtime can serve a given readiness key, and returns
 * a MobileReadinessReport with a state, diagnostic code and recovery actions. EvaluateAsync lets
 * concurrent callers for the same key share one in-flight EvaluateCoreAsync. EvaluateCoreAsync
 * checks the key and the host, then runs the inspection delegate under a time limit and checks
 * what it returns. RevalidateAsync re-evaluates an earlier ready report and blocks it if the
 * runtime fingerprint or host changed. Every report is stamped with this instance's SessionId.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Services;

internal sealed record MobileReadinessReport(MobileReadinessKey Key, MobileReadinessState State, string DiagnosticCode, string Message, DateTimeOffset LastCheckUtc, Guid StudioSessionId, string Fingerprint = "", BundledHost? Host = null, string MetadataRevision = "bundled-preview-v1", DateTimeOffset? CatalogueLastRefreshUtc = null, string AffectedPhase = "Preview runtime validation", string RequiredStudioVersion = "", string RequiredRid = "", string DetectedStudioVersion = "", string DetectedRid = "")
{
    /// <summary>
    /// Ready state alone is not enough: a report built by Report has an empty fingerprint and no
    /// host, so it can never count as ready.
    /// </summary>
    internal bool IsReady => State == MobileReadinessState.Ready && Host is not null && Fingerprint.Length != 0;
    /// <summary>
    /// Codes are matched in order. The OS-unsupported arm applies only to non-Preview targets, so a
    /// Preview key with that code falls through to a plain Recheck.
    /// </summary>
    internal IReadOnlyList<MobileReadinessRecoveryAction> RecoveryActions => DiagnosticCode switch
    {
        null => [],
        "mob.setup.incomplete" => [MobileReadinessRecoveryAction.SelectMobilePreview],
        "mob.host.os.unsupported" when Key.Target != MobileExecutionTarget.Preview => [MobileReadinessRecoveryAction.UseConfiguredMac, MobileReadinessRecoveryAction.SelectMobilePreview],
        { } value when value.StartsWith("mob.assets.", StringComparison.Ordinal) => [MobileReadinessRecoveryAction.RepairStudio, MobileReadinessRecoveryAction.Recheck],
        _ => [MobileReadinessRecoveryAction.Recheck],
    };
}

internal sealed class MobilePreviewReadinessService
{
    private readonly Func<CancellationToken, Task<MobilePreviewAssetResult>> _inspect;
    private readonly string _os, _version, _rid;
    private readonly Architecture _architecture;
    private readonly TimeSpan _deadline;
    /// <summary>
    /// Holds one lazily started evaluation per key while it runs. Entries are removed once their
    /// task completes, so later calls start a fresh check.
    /// </summary>
    private readonly ConcurrentDictionary<MobileReadinessKey, Lazy<Task<MobileReadinessReport>>> _pending = new();
    internal Guid SessionId { get; } = Guid.NewGuid();
    internal MobilePreviewReadinessService(string? baseDirectory = null, string? studioVersion = null, string? os = null, Architecture? architecture = null, Func<CancellationToken, Task<MobilePreviewAssetResult>>? inspect = null, TimeSpan? deadline = null)
    {
        // Any other OS becomes "unsupported", which EvaluateCoreAsync reports as Blocked.
        _os = os ?? (OperatingSystem.IsMacOS() ? "osx" : OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsLinux() ? "linux" : "unsupported");
        _architecture = architecture ?? RuntimeInformation.ProcessArchitecture;
        _deadline = deadline ?? TimeSpan.FromSeconds(30);
        // Rejects zero and negative limits, because the limit is passed to WaitAsync.
        if (_deadline <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(deadline));
        // Every architecture other than Arm64 maps to x64 here, e.g. osx with Arm64 gives
        // "osx-arm64" and win with X86 gives "win-x64". The architecture check in
        // EvaluateCoreAsync still blocks X86.
        _rid = _os + "-" + (_architecture == Architecture.Arm64 ? "arm64" : "x64");
        _version = studioVersion ?? StudioBuildInfo.Version;
        _inspect = inspect ?? (ct => MobilePreviewAssets.InspectAsync(baseDirectory ?? AppContext.BaseDirectory, _version, _rid, ct));
    }
    internal async Task<MobileReadinessReport> EvaluateAsync(MobileReadinessKey key, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // ExecutionAndPublication means racing callers that get the same Lazy start
            // EvaluateCoreAsync only once.
            var pending = _pending.GetOrAdd(key, candidate => new(() => EvaluateCoreAsync(candidate), LazyThreadSafetyMode.ExecutionAndPublication));
            var task = pending.Value;
            // Removing by key and value pair deletes only this Lazy, never a newer entry added
            // under the same key after completion.
            _ = task.ContinueWith(_ => _pending.TryRemove(new KeyValuePair<MobileReadinessKey, Lazy<Task<MobileReadinessReport>>>(key, pending)), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // The caller's token cancels only this wait; the shared evaluation receives no token
            // and keeps running for other callers.
            try { return await task.WaitAsync(ct).ConfigureAwait(false); }
            finally { if (pending.IsValueCreated && pending.Value.IsCompleted) _pending.TryRemove(new KeyValuePair<MobileReadinessKey, Lazy<Task<MobileReadinessReport>>>(key, pending)); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Report(key, MobileReadinessState.Cancelled, "mob.probe.cancelled", "Mobile Preview recheck was cancelled."); }
    }
    internal async Task<MobileReadinessReport> RevalidateAsync(MobileReadinessReport prior, CancellationToken ct = default)
    {
        // Evidence must be ready, come from this same service instance and be at most seven days
        // old; otherwise the caller must recheck from scratch.
        if (!prior.IsReady || prior.StudioSessionId != SessionId || DateTimeOffset.UtcNow - prior.LastCheckUtc > TimeSpan.FromDays(7)) return Report(prior.Key, MobileReadinessState.Unknown, "mob.probe.evidence.missing", "Recheck Mobile Preview before running this project.");
        var next = await EvaluateAsync(prior.Key, ct).ConfigureAwait(false);
        // A new ready result whose fingerprint or host differs from the prior one is downgraded to
        // Blocked. A non-ready result is returned unchanged.
        return next.IsReady && (next.Fingerprint != prior.Fingerprint || next.Host != prior.Host) ? next with { State = MobileReadinessState.Blocked, DiagnosticCode = "mob.env.changed", Message = "The Mobile Preview runtime changed after its readiness check. Recheck before running this project." } : next;
    }
    private async Task<MobileReadinessReport> EvaluateCoreAsync(MobileReadinessKey key)
    {
        // Key checks come first, then the OS, then the architecture, so the first failing rule
        // decides the diagnostic code.
        if (key.SolutionId == Guid.Empty || key.ProjectId == Guid.Empty || key.Operation != "Run/Debug" || key.Configuration is not ("Debug" or "Release") || !Enum.IsDefined(key.Target)) return Report(key, MobileReadinessState.Unknown, "mob.probe.evidence.missing", "Mobile Preview requires a valid project, target and Run/Debug configuration.");
        if (_os is not "osx" and not "win" and not "linux") return Report(key, MobileReadinessState.Blocked, "mob.host.os.unsupported", "Mobile Preview requires a supported Studio desktop operating system.");
        if (_architecture is not Architecture.X64 and not Architecture.Arm64) return Report(key, MobileReadinessState.Blocked, "mob.host.arch.unsupported", "Mobile Preview requires an x64 or ARM64 Studio host.");
        if (key.Target != MobileExecutionTarget.Preview) return Report(key, MobileReadinessState.Unknown, "mob.probe.evidence.missing", "Native Mobile targets are checked by Mobile Setup's host readiness, not the Preview runtime check.");
        using var deadline = new CancellationTokenSource();
        try
        {
            // The deadline source is cancelled only after a timeout, so the inspection can stop
            // once nobody is waiting for it.
            var task = Task.Run(() => _inspect(deadline.Token), deadline.Token);
            // Reads the exception of a faulted inspection that may have been abandoned after a
            // timeout, so its fault is observed.
            _ = task.ContinueWith(failed => { _ = failed.Exception; }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // Throws TimeoutException when the limit passes before the inspection finishes.
            var result = await task.WaitAsync(_deadline).ConfigureAwait(false);
            // These checks apply only when the inspection gave no diagnostic code. A usable result
            // needs a 64-character hex fingerprint and a fully qualified executable path.
            if (result.DiagnosticCode is null && (!result.IsReady || result.Fingerprint.Length != 64 || !result.Fingerprint.All(Uri.IsHexDigit) || !Path.IsPathFullyQualified(result.Host!.ExecutablePath))) return Report(key, MobileReadinessState.Unknown, "mob.probe.output.malformed", "Mobile Preview readiness evidence is incomplete. Recheck or repair Studio.");
            // A result that carries a diagnostic code is kept as Ready or Blocked according to its
            // IsReady flag, along with the required and detected version and RID.
            return new MobileReadinessReport(key, result.IsReady ? MobileReadinessState.Ready : MobileReadinessState.Blocked, result.DiagnosticCode, result.Message, DateTimeOffset.UtcNow, SessionId, result.Fingerprint, result.Host, "bundled-preview-v1", null, "Preview runtime validation", _version, _rid, result.DetectedStudioVersion, result.DetectedRid);
        }
        catch (TimeoutException) { await deadline.CancelAsync().ConfigureAwait(false); return Report(key, MobileReadinessState.Unknown, "mob.probe.timeout", "Mobile Preview recheck timed out. Recheck before running this project."); }
        catch (OperationCanceledException) { return Report(key, MobileReadinessState.Cancelled, "mob.probe.cancelled", "Mobile Preview recheck was cancelled."); }
        catch (Exception) { return Report(key, MobileReadinessState.Unknown, "mob.probe.output.malformed", "Studio could not verify Mobile Preview readiness. Recheck or repair Studio."); }
    }
    /// <summary>
    /// Builds failure reports with no fingerprint or host, so IsReady is false for each of them.
    /// </summary>
    private MobileReadinessReport Report(MobileReadinessKey key, MobileReadinessState state, string code, string message) => new(key, state, code, message, DateTimeOffset.UtcNow, SessionId, "", null, "bundled-preview-v1", null, "Preview runtime validation", _version, _rid, "", "");
}
