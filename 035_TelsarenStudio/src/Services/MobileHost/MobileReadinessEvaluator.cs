namespace Telsaren.Studio.Services.MobileHost;

using System.Threading;
using System.Threading.Tasks;
using Telsaren.Studio.Models.MobileDesigner;

/// <summary>
/// Owns the per-project readiness state (single-flight + coalescing) and
/// turns cached probe evidence into the versioned, value-free report.
/// </summary>
internal sealed class MobileReadinessEvaluator
{
    private readonly MobileHostProber _prober;
    private readonly object _gate = new();

    // Keyed by project solution id + the translated operation context:
    // distinct contexts can yield different plans/diagnostics and
    // single-flight/state must not be context-blind (§2).
    private readonly Dictionary<ContextKey, ContextState> _contexts = new();

    internal MobileReadinessEvaluator(MobileHostProber prober)
    {
        ArgumentNullException.ThrowIfNull(prober);
        _prober = prober;
    }

    /// <summary>Current cached report for the operation context (Not
    /// Checked when nothing cached).</summary>
    internal MobileReadinessReport Current(MobileOperationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (_gate)
        {
            return _contexts.TryGetValue(KeyOf(context), out var state)
                ? state.Current
                : MobileReadinessReport.NotChecked(context);
        }
    }

    /// <summary>Fingerprint of the most recent probe snapshot (null before
    /// any probe).</summary>
    internal string? CurrentFingerprintId { get; private set; }

    /// <summary>The cached snapshot reusable for a validation pass on the
    /// SAME context, or null when nothing is reusable: no snapshot yet,
    /// the context's fingerprint moved, or the cached report is not Ready.
    /// A Failed/NoDevices snapshot is deliberately NOT reusable, so a
    /// reconnected device can never be missed between validations.</summary>
    internal MobileProbeSnapshot? SnapshotFor(MobileOperationContext context)
    {
        lock (_gate)
        {
            // Only a Ready report whose fingerprint still matches the stored snapshot makes the
            // snapshot reusable, so a missing or failed device is always probed again.
            return _contexts.TryGetValue(KeyOf(context), out var state)
                && state.Current.State == MobileReadinessState.Ready
                && state.Snapshot?.FingerprintId == state.Current.ToolFingerprintId
                    ? state.Snapshot
                    : null;
        }
    }

    /// <summary>The latest cached snapshot for this context, regardless of
    /// the report state produced from it.</summary>
    internal MobileProbeSnapshot? DiscoverySnapshotFor(MobileOperationContext context)
    {
        lock (_gate)
        {
            return _contexts.TryGetValue(KeyOf(context), out var state) ? state.Snapshot : null;
        }
    }

    /// <summary>
    /// Drop every cached snapshot and readiness report for a project.
    /// </summary>
    internal void ClearProject(Guid solutionId, Guid projectId)
    {
        lock (_gate)
        {
            // ToArray copies the matching keys first, because removing entries while enumerating
            // the dictionary's key collection would throw.
            foreach (var key in _contexts.Keys.Where(key => key.SolutionId == solutionId && key.ProjectId == projectId).ToArray())
            {
                // An in-flight probe for a removed key keeps its own box; its result is dropped
                // because the dictionary no longer maps the key to that box.
                _contexts.Remove(key);
            }
        }
    }

    /// <summary>
    /// Evaluate against the current context. Preview short-circuits with
    /// no probe (§5); native runs the coalescing single-flight probe
    /// (a probe that times out ⇒ Unknown).
    /// </summary>
    internal async Task<MobileReadinessReport> EvaluateAsync(
        MobileOperationContext context, bool forceRecheck, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Preview needs no tool probe, so it skips single-flight and overwrites the cached report
        // at once.
        if (context.Target == MobileExecutionTarget.Preview)
        {
            var previewReport = SimpleReport(
                context,
                MobileReadinessEvaluation.EvaluatePreview(context));
            lock (_gate)
            {
                GetState(KeyOf(context), context).Current = previewReport;
            }
            return previewReport;
        }

        var key = KeyOf(context);
        Task<MobileReadinessReport> task;
        bool owner;
        ContextState state;
        long generation;
        lock (_gate)
        {
            state = GetState(key, context);
            if (state.InFlight is { } existing)
            {
                owner = false;
                task = existing;
            }
            else
            {
                owner = true;
                // Each owner bumps the generation, so only the latest probe for this box may
                // publish its report and snapshot.
                state.Generation++;
                generation = state.Generation;
                // The task is created and stored inside the lock, so two concurrent callers for
                // the same key can never both start a probe; the second one finds InFlight and
                // joins it.
                task = EvaluateNativeAsync(context, forceRecheck, key, state, generation, ct);
                state.InFlight = task;
            }
        }

        try
        {
            // WaitAsync lets a coalesced waiter stop waiting on its own token without cancelling
            // the shared probe, which keeps running under the owner's token.
            return await task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            if (owner)
            {
                lock (_gate)
                {
                    // Only clear the slot if it still holds this task, so an owner never erases a
                    // later owner's in-flight probe.
                    if (ReferenceEquals(state.InFlight, task))
                    {
                        state.InFlight = null;
                    }
                }
            }
        }
    }

    private async Task<MobileReadinessReport> EvaluateNativeAsync(
        MobileOperationContext context, bool forceRecheck, ContextKey key,
        ContextState ownState, long generation, CancellationToken ct)
    {
        // A transient Checking state that keeps the last check time and
        // tool fingerprint.
        MobileReadinessReport previous;
        lock (_gate)
        {
            previous = ownState.Current;
            // Keeping LastCheckUtc and ToolFingerprintId from the previous report lets readers see
            // when the last real check happened while the new one is running.
            ownState.Current = new MobileReadinessReport(
                MobileReadinessState.Checking, Array.Empty<string>(),
                MobileReadinessReport.NoValues, MobileReadinessReport.NoValues,
                null, previous.LastCheckUtc, previous.ToolFingerprintId,
                context.CompatibilityMetadata.Revision,
                context.CompatibilityMetadata.IsBundledBaseline,
                context.CompatibilityMetadata.LastRefreshUtc,
                Array.Empty<string>(), context, context.StudioSessionId, AuthorisesWithoutRecheck: false);
        }

        MobileProbeSnapshot snapshot;
        MobileDeviceProbeResults devices;
        try
        {
            snapshot = await _prober.ProbeAsync(forceRecheck, ct)
                .ConfigureAwait(false);
            // Device discovery runs only when the tool snapshot reports no unsupported code: a
            // non-Development export probes the signing inventory, an IosDevice target probes
            // device targets, and everything else gets empty results.
            devices = snapshot.Tools.AppleDiscoveryUnsupportedCode is null
                ? context.ExportMethod is { } exportMethod
                    && exportMethod != MobileExportMethod.DevelopmentDeviceApp
                    ? new MobileDeviceProbeResults(
                        MobileDeviceProbeResults.None().Details,
                        MobileDeviceProbeResults.None().Locks,
                        await _prober.ProbeSigningInventoryAsync(ct)
                            .ConfigureAwait(false))
                    : context.Target == MobileExecutionTarget.IosDevice
                    ? await _prober.ProbeDeviceTargetsAsync(snapshot, ct).ConfigureAwait(false)
                    : MobileDeviceProbeResults.None()
                : MobileDeviceProbeResults.None();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Requester abort: restore the pre-check value and propagate.
            lock (_gate)
            {
                ownState.Current = previous;
            }
            throw;
        }
        catch (OperationCanceledException)
        {
            // Probe cap hit: probe data inconclusive.
            var capped = CappedReport(context, previous);
            lock (_gate)
            {
                ownState.Current = capped;
            }
            return capped;
        }

        // Set outside the lock and even when a newer generation later discards this report, so it
        // tracks the last snapshot probed across all contexts.
        CurrentFingerprintId = snapshot.FingerprintId;
        var evaluation = MobileReadinessEvaluation.EvaluateNative(context, snapshot, devices);
        var report = BuildReport(context, evaluation, snapshot, previous);
        lock (_gate)
        {
            // Commit only if this run is still the latest generation and the box is still the one
            // in the dictionary; a ClearProject that ran during the probe, or a newer owner,
            // leaves its state untouched while the caller still gets its own report.
            if (ownState.Generation == generation && _contexts.GetValueOrDefault(key) == ownState)
            {
                ownState.Current = report;
                ownState.Snapshot = snapshot;
            }
        }
        return report;
    }

    private static MobileReadinessReport CappedReport(
        MobileOperationContext context, MobileReadinessReport previous)
    {
        const string code = "mob.probe.timeout";
        var codes = new[] { code };
        // Null metadata and values are passed because a timed-out probe has no detected or
        // required values to base remedies on.
        var remedies = MobileReadinessRemedies.ForCodes(codes, null, null, null, null);
        return new MobileReadinessReport(
            MobileReadinessState.Unknown, codes,
            MobileReadinessReport.NoValues, MobileReadinessReport.NoValues,
            null, previous.LastCheckUtc, previous.ToolFingerprintId,
            context.CompatibilityMetadata.Revision,
            context.CompatibilityMetadata.IsBundledBaseline,
            context.CompatibilityMetadata.LastRefreshUtc,
            remedies, context, context.StudioSessionId, AuthorisesWithoutRecheck: false);
    }

    /// <summary>Preview report (no probe, no fingerprint).</summary>
    private static MobileReadinessReport SimpleReport(
        MobileOperationContext context, MobileReadinessEvaluation evaluation)
    {
        return new MobileReadinessReport(
            evaluation.State, evaluation.DiagnosticCodes,
            evaluation.DetectedValues, evaluation.RequiredValues, evaluation.AffectedPhase,
            DateTimeOffset.UtcNow, null,
            context.CompatibilityMetadata.Revision,
            context.CompatibilityMetadata.IsBundledBaseline,
            context.CompatibilityMetadata.LastRefreshUtc,
            MobileReadinessRemedies.ForCodes(
                evaluation.DiagnosticCodes, context.CompatibilityMetadata,
                evaluation.RequiredValues, evaluation.DetectedValues,
                context.ExportMethod),
            context, context.StudioSessionId,
            AuthorisesWithoutRecheck: evaluation.State == MobileReadinessState.Ready);
    }

    private static MobileReadinessReport BuildReport(
        MobileOperationContext context, MobileReadinessEvaluation evaluation,
        MobileProbeSnapshot snapshot, MobileReadinessReport previous)
    {
        var codes = new List<string>(evaluation.DiagnosticCodes);
        // The environment-changed code is put first whenever the prober flags a change or the
        // fingerprint differs from the last known one; a first check with no earlier fingerprint
        // only gets it if the prober flags it.
        if (snapshot.EnvironmentChanged
            || (previous.ToolFingerprintId is not null && previous.ToolFingerprintId != snapshot.FingerprintId))
        {
            codes.Insert(0, "mob.env.changed");
        }

        // Distinct keeps the first occurrence, so a duplicate "mob.env.changed" from the
        // evaluation collapses into the one placed at the front.
        var stable = codes.Distinct().ToArray();
        return new MobileReadinessReport(
            evaluation.State, stable, evaluation.DetectedValues,
            evaluation.RequiredValues, evaluation.AffectedPhase,
            DateTimeOffset.UtcNow, snapshot.FingerprintId,
            context.CompatibilityMetadata.Revision,
            context.CompatibilityMetadata.IsBundledBaseline,
            context.CompatibilityMetadata.LastRefreshUtc,
            MobileReadinessRemedies.ForCodes(
                stable, context.CompatibilityMetadata, evaluation.RequiredValues,
                evaluation.DetectedValues, context.ExportMethod),
            context, context.StudioSessionId,
            AuthorisesWithoutRecheck: evaluation.State == MobileReadinessState.Ready);
    }

    private ContextState GetState(ContextKey key, MobileOperationContext context)
    {
        // All callers hold _gate, because the dictionary itself is not thread-safe.
        if (!_contexts.TryGetValue(key, out var state))
        {
            state = new ContextState
            {
                Current = MobileReadinessReport.NotChecked(context)
            };
            _contexts[key] = state;
        }

        return state;
    }

    /// <summary>Operation-context identity used to key readiness state and
    /// single-flight: different contexts must NOT share either (§2). The
    /// export method + identity dimensions key too.</summary>
    private static ContextKey KeyOf(MobileOperationContext context) =>
        new(
            context.SolutionId, context.ProjectId, context.Operation,
            context.Target, context.Configuration, context.ExportMethod,
            context.ExportBundleIdentifier, context.ExportSigningIdentitySha1,
            context.ExportProvisioningProfileUuid);

    private readonly record struct ContextKey(
        Guid SolutionId, Guid ProjectId, string Operation,
        MobileExecutionTarget Target, string Configuration,
        MobileExportMethod? ExportMethod, string? BundleIdentifier,
        string? SigningIdentity, string? ProvisioningProfile);

    /// <summary>
    /// Mutable per-context reference box: in-flight readers hold the box,
    /// not the dictionary's current binding, so the dictionary entry can be
    /// dropped without orphaning the live single-flight (and its coalesced
    /// waiters).
    /// </summary>
    private sealed class ContextState
    {
        /// <summary>
        /// Set in the initializer in GetState, which is the only place a box is created, so Current
        /// is never read as null.
        /// </summary>
        public MobileReadinessReport Current = null!; // assigned on first touch
        public Task<MobileReadinessReport>? InFlight;
        public long Generation;
        public MobileProbeSnapshot? Snapshot;
    }
}
