/*
 * Turns mobile readiness reports into simulator and device choice lists, placeholders and run
 * requests, and stores the chosen Mobile target for each solution and project in preferences.
 * Reports come in through PublishMobileSetupReportChanged, are cached per target in
 * _mobileHostReports, and change notifications are raised on the UI thread. Target state is always
 * read and written as a clone keyed by normalised solution and project GUIDs.
 * SaveMobileTargetState writes preferences, raises notifications and starts a readiness refresh.
 * CaptureNativeRun picks the device or simulator path and returns null unless every readiness
 * check passes.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;
using MobileReadinessState = Telsaren.Studio.Services.MobileHost.MobileReadinessState;
using Telsaren.VM;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Null when no host context is registered for the target; otherwise ranks recommendations
    /// against the cached report, or against a freshly computed readiness report when none has been
    /// cached yet.
    /// </summary>
    internal IReadOnlyList<MobileSetupRecommendationEntry>? CurrentMobileSetupRecommendations(MobileExecutionTarget target) =>
        _mobileHostContexts.TryGetValue(target, out var context)
            ? MobileSetupRecommendation.Rank(context.CompatibilityMetadata, _mobileHostReports.GetValueOrDefault(target)
                ?? MobileHostReadiness.Current(context))
            : null;
    internal void PublishMobileSetupReportChanged(MobileOperationContext context)
    {
        // Reports from export operations (ExportMethod set) never reach the cached readiness
        // state.
        if (context.ExportMethod is not null)
            return;
        // A report whose context is not the one currently registered for its target is dropped, so
        // a superseded context cannot overwrite newer readiness; with no registered context the
        // report is accepted.
        if (_mobileHostContexts.TryGetValue(context.Target, out var currentContext)
            && !Equals(currentContext, context))
            return;
        _mobileHostReports[context.Target] = MobileHostReadiness.Current(context);
        // Already on the UI thread, notifications run synchronously; from any other thread they
        // are posted, so bound properties change only on the UI thread.
        if (Dispatcher.UIThread.CheckAccess()) NotifyMobilePreviewStates();
        else Dispatcher.UIThread.Post(NotifyMobilePreviewStates);
    }

    internal void DisposeMobileHostReadiness()
    {
        // Pending setup actions are cancelled first, and the handler is detached before disposal
        // so no further reports reach this view model.
        _mobileSetupActionCancellation?.Cancel();
        _mobileHostReadiness.ReportChanged -= PublishMobileSetupReportChanged;
        _mobileHostReadiness.Dispose();
    }
    internal Func<TelsarenFunction, BuildSettings, ProjectMetadata, MobileSimulatorRunRequest?, MobileSimulatorDebugSession.Launch>? MobileSimulatorDebugSessionCreate { get; set; }
    /// <summary>
    /// Forwards to the run service, so the view model and the run service share a single
    /// coordinator instance.
    /// </summary>
    internal MobileSimulatorRunCoordinator? MobileSimulatorCoordinator
    {
        get => _runService.MobileSimulatorCoordinator;
        set => _runService.MobileSimulatorCoordinator = value;
    }
    /// <summary>
    /// Supplies the tool facts (operating system, architecture, fingerprint) for the selected
    /// report's context; null when no report is selected.
    /// </summary>
    private MobileProbeSnapshot? SelectedSimulatorSnapshot =>
        SelectedMobileHostReport is { } report ? MobileHostReadiness.SnapshotFor(report.Context) : null;
    /// <summary>
    /// Supplies the discovered runtimes, simulator instances and devices for the selected report's
    /// context.
    /// </summary>
    private MobileProbeSnapshot? SelectedMobileDiscoverySnapshot =>
        SelectedMobileHostReport is { } report ? MobileHostReadiness.DiscoverySnapshotFor(report.Context) : null;
    /// <summary>
    /// The arm order matters: Checking wins, then any available choice, then discovery evidence
    /// with nothing usable, and only after that Blocked or Unknown. A Blocked report whose
    /// discovery found instances shows "No available simulators". With no report the state is null,
    /// so it falls through to "Recheck simulators".
    /// </summary>
    public string MobileSimulatorPlaceholder => SelectedMobileHostReport?.State switch
    {
        MobileReadinessState.Checking => "Checking simulators…",
        _ when MobileSimulatorChoices.Any(choice => choice.Available) => "Choose a simulator",
        _ when SelectedMobileDiscoverySnapshot?.Volatile.SimulatorInstances.IsEvidence == true => "No available simulators",
        MobileReadinessState.Blocked => "Mobile Setup required",
        MobileReadinessState.Unknown => "Could not check simulators",
        _ => "Recheck simulators"
    };
    /// <summary>
    /// Also true when the only choice is the unavailable saved entry, so the saved selection can
    /// still be shown.
    /// </summary>
    public bool CanSelectMobileSimulator => CanSelectMobileTarget && MobileSimulatorChoices.Count > 0;
    public string MobileDevicePlaceholder => SelectedMobileHostReport?.State switch
    {
        MobileReadinessState.Checking => "Checking devices…",
        _ when MobileDeviceChoices.Any(choice => choice.Available) => "Choose a device",
        _ when SelectedMobileDiscoverySnapshot?.Volatile.Devices.IsEvidence == true => "No available devices",
        MobileReadinessState.Blocked => "Mobile Setup required",
        MobileReadinessState.Unknown => "Could not check devices",
        _ => "Recheck devices"
    };
    public bool CanSelectMobileDevice => CanSelectMobileTarget && MobileDeviceChoices.Count > 0;
    /// <summary>
    /// First manifest combination that matches the snapshot's architecture and the report's
    /// required "compatibility.identity" value and is Supported or Recommended; null when the
    /// report, snapshot or a match is missing.
    /// </summary>
    private MobileCompatibilityCombination? SelectedSimulatorCombination =>
        SelectedMobileHostReport is { } report && SelectedSimulatorSnapshot is { } snapshot
            ? report.Context.CompatibilityMetadata.Manifest.Combinations.FirstOrDefault(combination =>
                combination.Arch == snapshot.Tools.Architecture
                && combination.Identity == report.RequiredValues.GetValueOrDefault("compatibility.identity")
                && combination.Status is MobileManifestStatus.Supported or MobileManifestStatus.Recommended)
            : null;
    public IReadOnlyList<MobileSimulatorOption> MobileSimulatorChoices
    {
        get
        {
            // The list is rebuilt on every read from the current snapshot and saved state.
            List<MobileSimulatorOption> choices = [];
            if (SelectedMobileDiscoverySnapshot is { } snapshot
                && SelectedMobileHostReport is { } report)
            {
                // Runtime names allowed by any Supported or Recommended combination for the host
                // architecture. Unlike SelectedSimulatorCombination, this does not filter by
                // identity.
                var supportedRuntimes = report.Context.CompatibilityMetadata.Manifest.Combinations
                    .Where(combination => combination.Arch == snapshot.Tools.Architecture
                        && combination.Status is MobileManifestStatus.Supported or MobileManifestStatus.Recommended)
                    .SelectMany(combination => combination.SimulatorRuntimes)
                    .ToHashSet(StringComparer.Ordinal);
                // Maps allowed names to identifiers of available runtimes; null when runtimes were
                // not discovered, which rejects every instance below through the == true test.
                var availableRuntimes = snapshot.Stable.Runtimes.Value
                    ?.Where(runtime => runtime.Available && supportedRuntimes.Contains(runtime.Name))
                    .Select(runtime => runtime.Identifier)
                    .ToHashSet(StringComparer.Ordinal);
                foreach (var instance in snapshot.Volatile.SimulatorInstances.Value?.Instances ?? [])
                {
                    // An instance is offered only if it is usable, its UDID parses as a GUID, its
                    // runtime is available, and its device type contains ".iPhone" or ".iPad"
                    // (case-sensitive).
                    if (instance.IsUsable
                        && Guid.TryParse(instance.Udid, out _)
                        && availableRuntimes?.Contains(instance.RuntimeIdentifier) == true
                        && (instance.DeviceTypeIdentifier.Contains(".iPhone", StringComparison.Ordinal)
                            || instance.DeviceTypeIdentifier.Contains(".iPad", StringComparison.Ordinal)))
                        choices.Add(new(instance.Udid, $"{instance.Name} ({instance.State})", true));
                }
            }
            // A saved selection missing from the discovered list is appended as unavailable so the
            // UI still shows it; the setter refuses it because Available is false.
            var saved = SelectedMobileTargetState?.SelectedSimulatorId;
            if (!string.IsNullOrEmpty(saved)
                && !choices.Any(choice => choice.Id == saved))
                choices.Add(new(saved, $"Unavailable simulator ({saved})", false));
            // Ordinal sort by display name, so for example "Zed" sorts before "alpha".
            return choices.OrderBy(choice => choice.DisplayName, StringComparer.Ordinal).ToArray();
        }
    }
    public string? SelectedMobileSimulatorId
    {
        get => SelectedMobileTargetState?.SelectedSimulatorId;
        set
        {
            // Ignores the assignment without error unless the simulator target is active and
            // selectable, a project exists, and the value names an available choice.
            if (!IsMobileSimulatorSelected || !CanSelectMobileTarget || value is null || ApplicationProject is null
                || MobileSimulatorChoices.All(choice => choice.Id != value || !choice.Available)) return;
            // The returned state is a clone, so the change only takes effect once it is saved
            // back.
            var state = GetMobileTargetState(ApplicationProject);
            // Skips saving, notifying and refreshing when nothing changed.
            if (state.SelectedSimulatorId == value) return;
            state.SelectedSimulatorId = value;
            SaveMobileTargetState(ApplicationProject, state);
        }
    }
    /// <summary>Identifies the solution and Mobile project scope of transient
    /// setup-action results without retaining either domain object.</summary>
    public string? MobileSimulatorSelectionScope =>
        CurrentMobileReadinessKey() is { } key
            ? $"{key.SolutionId}/{key.ProjectId}"
            : null;
    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private void SelectMobileSimulator(string id) => SelectedMobileSimulatorId = id;

    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private void SelectMobileDevice(string id) => SelectedMobileDeviceUdid = id;
    /// <summary>
    /// Only physical devices are listed. A device is available when its state starts with
    /// "available" or equals "connected", ignoring case: "Available (paired)" qualifies, while
    /// "unavailable" and "disconnected" do not.
    /// </summary>
    public IReadOnlyList<MobileSimulatorOption> MobileDeviceChoices
    {
        get
        {
            List<MobileSimulatorOption> choices = [];
            if (SelectedMobileDiscoverySnapshot is { } snapshot)
                foreach (var device in snapshot.Volatile.Devices.Value?.Devices ?? [])
                    if (device.IsPhysical)
                        choices.Add(new(device.Udid, $"{device.Name} ({device.State})",
                            device.State.StartsWith("available", StringComparison.OrdinalIgnoreCase)
                            || device.State.Equals("connected", StringComparison.OrdinalIgnoreCase)));
            var saved = SelectedMobileTargetState?.SelectedDeviceUdid;
            // Same fallback as for simulators: a saved UDID that was not discovered stays visible
            // but is unavailable.
            if (!string.IsNullOrEmpty(saved) && choices.All(choice => choice.Id != saved))
                choices.Add(new(saved, $"Unavailable device ({saved})", false));
            return choices.OrderBy(choice => choice.DisplayName, StringComparer.Ordinal).ToArray();
        }
    }
    public string? SelectedMobileDeviceUdid
    {
        get => SelectedMobileTargetState?.SelectedDeviceUdid;
        set
        {
            // Applies the same acceptance rules as the simulator setter, against the device
            // choices.
            if (!IsMobileDeviceSelected || !CanSelectMobileTarget || value is null || ApplicationProject is null
                || MobileDeviceChoices.All(choice => choice.Id != value || !choice.Available)) return;
            var state = GetMobileTargetState(ApplicationProject);
            if (state.SelectedDeviceUdid == value) return;
            state.SelectedDeviceUdid = value;
            SaveMobileTargetState(ApplicationProject, state);
        }
    }
    /// <summary>
    /// Device readiness still requires the simulator snapshot and combination, because the host
    /// tools and the compatible combination come from the selected report. The host must report
    /// "osx", and the native asset lookup must return a path.
    /// </summary>
    private bool IsSelectedDeviceReady =>
        IsMobileDeviceSelected && SelectedMobileHostAuthorisesNativeOperation
        && SelectedSimulatorSnapshot?.Tools.OperatingSystem == "osx"
        && SelectedSimulatorCombination is not null
        && MobileDeviceChoices.Any(choice => choice.Id == SelectedMobileDeviceUdid && choice.Available)
        && SelectedMobileHostReport is { } report
        && MobileNativeAssets.Invoke(report.Context.Configuration, true) is not null;

    private bool IsSelectedSimulatorReady =>
        IsMobileSimulatorSelected && SelectedMobileHostAuthorisesNativeOperation
        && SelectedSimulatorSnapshot?.Tools.OperatingSystem == "osx"
        && SelectedSimulatorCombination is not null
        && MobileSimulatorChoices.Any(choice => choice.Id == SelectedMobileSimulatorId && choice.Available)
        && SelectedMobileHostReport is { } report
        && MobileNativeAssets.Invoke(report.Context.Configuration, true) is not null;

    /// <summary>
    /// Takes the device path only when a device target is selected. The checks repeat the readiness
    /// properties to bind non-null locals.
    /// </summary>
    private MobileSimulatorRunRequest? CaptureNativeRun(
        MobileCompilationManifest manifest, TelsarenProject project,
        Telsaren.Studio.Services.Licensing.LicensedFeatureAuthorisation? authorisation)
    {
        if (IsMobileDeviceSelected)
        {
            if (!IsSelectedDeviceReady
                || SelectedMobileHostReport is not { } report
                || SelectedSimulatorSnapshot is not { } selectedSnapshot
                || SelectedSimulatorCombination is not { } combination
                || MobileNativeAssets.Invoke(report.Context.Configuration, true) is not { } nativeAssetOutputPath)
                return null;
            // The report's context takes the snapshot's tools, so the deployment uses the tools
            // whose fingerprint is passed along for revalidation.
            var context = report.Context with { Tools = selectedSnapshot.Tools };
            // Device deployment requires the combination to list the "ios-arm64" runtime
            // identifier.
            if (!combination.Rids.Contains("ios-arm64", StringComparer.Ordinal))
                return null;
            // The null-forgiving UDID holds because readiness required it to match an available
            // device choice.
            return new(MobileDeploymentRequest.ForContext(context, "ios-arm64",
                MobileSimulatorDeploymentPhases.FrameworkOf(combination), trace: true,
                MobileExportSettings.Resolve(project)) with { CompatibilityIdentity = combination.Identity }, report,
                selectedSnapshot.FingerprintId, SelectedMobileDeviceUdid!, manifest, nativeAssetOutputPath,
                MobileHostReadiness.RevalidateFingerprintAsync) { Authorisation = authorisation };
        }
        // Any non-device selection falls through. The simulator path returns null unless a
        // simulator target is selected and ready.
        return CaptureSimulatorRun(manifest, project, authorisation);
    }

    private MobileSimulatorRunRequest? CaptureSimulatorRun(
        MobileCompilationManifest manifest, TelsarenProject project,
        Telsaren.Studio.Services.Licensing.LicensedFeatureAuthorisation? authorisation)
    {
        if (!IsSelectedSimulatorReady
            || SelectedMobileHostReport is not { } report
            || SelectedSimulatorSnapshot is not { } selectedSnapshot
            || SelectedSimulatorCombination is not { } combination
            || MobileNativeAssets.Invoke(report.Context.Configuration, true) is not { } nativeAssetOutputPath)
            return null;
        var context = report.Context with { Tools = selectedSnapshot.Tools };
        // An "arm64" host selects "iossimulator-arm64"; any other architecture string, for example
        // "x64", selects "iossimulator-x64".
        var simulatorRid = context.Tools.Architecture == "arm64"
            ? "iossimulator-arm64"
            : "iossimulator-x64";
        // The combination must list that runtime identifier, or no run request is made.
        if (!combination.Rids.Contains(simulatorRid, StringComparer.Ordinal))
            return null;
        return new(MobileDeploymentRequest.ForContext(context, simulatorRid,
            MobileSimulatorDeploymentPhases.FrameworkOf(combination), trace: true,
            MobileExportSettings.Resolve(project)) with { CompatibilityIdentity = combination.Identity }, report,
            selectedSnapshot.FingerprintId, SelectedMobileSimulatorId!, manifest, nativeAssetOutputPath,
            MobileHostReadiness.RevalidateFingerprintAsync) { Authorisation = authorisation };
    }
    /// <summary>Returns a defensive copy of the project's selected target and
    /// target-private identities.</summary>
    public MobileLocalTargetState? SelectedMobileTargetState =>
        ApplicationProject is { Type: ProjectType.Mobile } project
        && CurrentSolution?.Projects.Contains(project) == true
            ? GetMobileTargetState(project)
            : null;
    /// <summary>Binds target controls to the current solution/project without
    /// exposing a mutable reference to durable preference data.</summary>
    public MobileExecutionTarget? SelectedMobileTargetValue
    {
        // Null when no Mobile project in the current solution is selected; the setter ignores null
        // values.
        get => SelectedMobileTargetState?.SelectedTarget;
        set { if (value is { } target) SelectMobileExecutionTarget(target); }
    }

    /// <summary>
    /// Empty when no eligible project exists; an unrecognised enum value shows a generic label.
    /// </summary>
    public string SelectedMobileTargetDisplayName => SelectedMobileTargetState?.SelectedTarget switch
    {
        MobileExecutionTarget.MobilePreview => "Mobile Preview",
        MobileExecutionTarget.IosSimulator => "iOS Simulator",
        MobileExecutionTarget.IosDevice => "iOS Device",
        null => string.Empty,
        _ => "Unavailable Mobile target"
    };

    /// <summary>Scopes restorable target preferences by both stable solution
    /// and Mobile-project identity.</summary>
    internal MobileLocalTargetState GetMobileTargetState(TelsarenProject project)
    {
        // A missing key yields a new default state. Callers get a clone, so their edits do not
        // touch preferences until saved.
        var key = MobileTargetKey(project);
        return _preferences.MobileTargets.TryGetValue(key, out var saved)
            ? CloneTarget(saved) : new();
    }

    internal void SaveMobileTargetState(TelsarenProject project, MobileLocalTargetState state)
    {
        var key = MobileTargetKey(project);
        // The stored copy is also a clone, so a caller that keeps mutating its state cannot change
        // the saved preference.
        _preferences.MobileTargets[key] = CloneTarget(state);
        // Preferences are written to storage on every save, not batched.
        Telsaren.Studio.Services.PreferencesService.Save(_preferences);
        OnPropertyChanged(nameof(SelectedMobileTargetState));
        OnPropertyChanged(nameof(SelectedMobileTargetDisplayName));
        OnPropertyChanged(nameof(RunToolbarToolTip));
        // Started without awaiting, so this method returns before the readiness refresh completes.
        RefreshMobilePreviewReadinessAsync();
    }

    /// <summary>Solution identifiers are minted through Guid.NewGuid on every
    /// create or load. Project targets are therefore copied to the current
    /// identity scope before a freshly opened solution can use them.</summary>
    private void CopyMobileTargetPreferences(string priorSolutionId)
    {
        // Without a solution there are no keys to copy; notifications are skipped as well.
        if (CurrentSolution is null) return;
        var changed = false;
        foreach (var project in CurrentSolution.Projects.Where(project => project.Type == ProjectType.Mobile))
        {
            // Builds the prior key with the same "D" normalisation as MobileTargetKey so it
            // matches entries written under the earlier solution id. Guid.Parse throws if either
            // id is not a GUID.
            var priorKey = $"{Guid.Parse(priorSolutionId):D}/{Guid.Parse(project.Id):D}";
            if (!_preferences.MobileTargets.TryGetValue(priorKey, out var saved)) continue;
            // Overwrites any entry already stored under the current key.
            _preferences.MobileTargets[MobileTargetKey(project)] = CloneTarget(saved);
            changed = true;
        }
        // Storage is written only when something was copied, but the notifications and refresh
        // below always run.
        if (changed)
            Telsaren.Studio.Services.PreferencesService.Save(_preferences);
        OnPropertyChanged(nameof(SelectedMobileTargetState));
        OnPropertyChanged(nameof(SelectedMobileTargetDisplayName));
        OnPropertyChanged(nameof(RunToolbarToolTip));
        RefreshMobilePreviewReadinessAsync();
    }

    private string MobileTargetKey(TelsarenProject project)
    {
        // Throws rather than returning a key, so every caller must first ensure the project is a
        // Mobile project in the current solution.
        if (CurrentSolution is null || project.Type != ProjectType.Mobile
            || !CurrentSolution.Projects.Contains(project))
            throw new ArgumentException("Mobile target preferences require a Mobile project in the current solution.",
                nameof(project));
        // "D" formatting normalises case and braces, so an id written as an uppercase braced GUID
        // gives the same key as its lowercase plain form.
        return $"{Guid.Parse(CurrentSolution.Id):D}/{Guid.Parse(project.Id):D}";
    }

    /// <summary>
    /// Copies all eight stored fields. A new field on MobileLocalTargetState must be added here, or
    /// it would be lost on every get and save.
    /// </summary>
    private static MobileLocalTargetState CloneTarget(MobileLocalTargetState state) => new()
    {
        SelectedTarget = state.SelectedTarget,
        SelectedSimulatorId = state.SelectedSimulatorId,
        SelectedDeviceUdid = state.SelectedDeviceUdid,
        DevelopmentTeamId = state.DevelopmentTeamId,
        DevelopmentSigningIdentityName = state.DevelopmentSigningIdentityName,
        DistributionTeamId = state.DistributionTeamId,
        DistributionSigningIdentityName = state.DistributionSigningIdentityName,
        DistributionProvisioningProfileName = state.DistributionProvisioningProfileName
    };
    internal MobileToolchainStatus ManagedIosSupportStatus => MobileHostReadiness.ManagedToolchains.Status();
    /// <summary>
    /// Requires a selectable target, no running setup action, an installable managed toolchain, and
    /// at least one cached report detecting an osx arm64 host. Reports that only show osx x64 give
    /// false.
    /// </summary>
    internal bool CanManageMobileToolchains =>
        CanSelectMobileTarget && !MobileSetupActionRunning && MobileHostReadiness.CanInstallManagedToolchain
        && _mobileHostReports.Values.Any(report =>
            report.DetectedValues.GetValueOrDefault("os") == "osx"
            && report.DetectedValues.GetValueOrDefault("arch") == "arm64");
}
