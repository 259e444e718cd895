/*
 * Publishes the current Mobile application to TestFlight and maintains the Mobile host readiness
 * state shown by the toolbar and Mobile Setup. Publication first checks that the destination
 * matches the solution, project and bundle identifier. It then runs either the injected runner or
 * the built-in publication services, refreshing a status line every second for as long as the same
 * solution and project stay open. Readiness contexts and reports are cached per target in
 * `_mobileHostContexts` and `_mobileHostReports`; `EvaluateMobileHostReadinessAsync` fills them,
 * and the text, checklist and setup accessors read them. Each Xcode or .NET root choice is saved
 * to preferences, then forces a readiness refresh. Setup actions share one cancellation source,
 * whose presence marks an action as running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// ViewModel for the main window — handles editor state, commands, etc.
/// </summary>
public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable {
    /// <summary>
    /// Publishes the captured Mobile application to the selected TestFlight destination after checking
    /// that the destination belongs to this application, reporting progress with the elapsed time.
    /// </summary>
    private async Task PublishMobileTestFlightAsync(TelsarenSolution solution, TelsarenProject project,
        MobileExportSelection selection, MobilePublicationChoice destination,
        Services.Licensing.LicensedFeatureAuthorisation authorisation, CancellationToken ct) {
        // Solution id, project id and bundle identifier must all match the destination's stored
        // project, or publishing stops before any work starts. `Guid.Parse` throws
        // `FormatException` if either id is not a GUID.
        var publicationProject = destination.Connection.Project;
        if (publicationProject.SolutionId != Guid.Parse(solution.Id)
            || publicationProject.ProjectId != Guid.Parse(project.Id)
            || publicationProject.BundleIdentifier
                != Services.MobileHost.MobileExportSettings.Resolve(project).BundleIdentifier
            ) throw new Services.MobilePublishing.MobilePublishingException(
                "The selected Apple destination does not belong to this Mobile application. Reopen Publish.",
                false);
        ct.ThrowIfCancellationRequested();
        // A capture is created only for a fresh publication. When the destination carries a
        // pending operation id, the capture stays null and the operation id is passed on instead.
        var capture = destination.PendingOperationId is null
            ? Services.MobilePublishing.MobilePublicationCapture.Create(solution, project,
                destination.Connection, selection.OutputDirectory(solution.FilePath, project.Name))
            : null;
        // The generation returned here is compared after publishing to decide whether the export
        // diagnostics may replace the analysis diagnostics.
        long generation = InvalidateBackgroundCompilation();
        Services.MobileHost.MobileExportWorkflowResult? exportResult = null;
        // Once cleared, progress reports and timer ticks no longer touch the status text, so late
        // callbacks cannot overwrite the final message.
        bool accepting = true;
        var elapsed = Stopwatch.StartNew();
        string phase = "Checking Apple access and the captured TestFlight destination…";
        // Uses reference identity, so reloading the solution or project as new objects counts as a
        // change of application.
        bool IsCapturedApplicationCurrent() =>
            ReferenceEquals(solution, CurrentSolution) && ReferenceEquals(project, ApplicationProject);
        void RefreshProgress() {
            if (!accepting || !IsCapturedApplicationCurrent()) return;
            // For example, the phase "Uploading…" at 75 seconds renders as "Uploading… 00:01:15
            // elapsed."
            string text = $"{phase} {elapsed.Elapsed:hh\\:mm\\:ss} elapsed.";
            StatusText = text;
            BuildStatusText = text;
        }
        // The timer ticks on the UI dispatcher, so the elapsed time advances even when the runner
        // sends no new message.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => RefreshProgress();
        timer.Start();
        void Report(string message) {
            if (!accepting || !IsCapturedApplicationCurrent()) return;
            // Each message is passed through `StripCliPhasePrefix` before it becomes the phase
            // shown with the elapsed time.
            phase = StripCliPhasePrefix(message);
            RefreshProgress();
        }
        // `Progress<T>` posts callbacks to the synchronization context captured here, so `Report`
        // runs on the thread that started publishing.
        var progress = new Progress<string>(Report);
        try {
            BuildStatusText = "Checking Apple access and the captured TestFlight destination…";
            var ownerRunner = MobilePublicationRunner;
            // An injected runner takes precedence. Only the built-in path records `exportResult`
            // through its work callback, so with a runner the diagnostics step below is skipped.
            var result = ownerRunner is not null
                ? await ownerRunner(destination, capture, authorisation, IsCapturedApplicationCurrent, progress, ct)
                : await Services.MobilePublicationServices.Create(this).PublishAsync(destination.Connection,
                    destination.GroupId, capture, authorisation,
                    async (runRequest, runAuthorisation, runCt, runProgress) =>
                        exportResult = await PublishMobileWorkAsync(runRequest, runAuthorisation, runCt, runProgress),
                    IsCapturedApplicationCurrent,
                    progress, ct, destination.PendingOperationId, destination.ProposedBuildNumber, false);
            accepting = false;
            // When the application changed during publishing, only a notice is shown. Build
            // progress is not ended and no results dialog opens.
            if (!IsCapturedApplicationCurrent()) {
                StatusText = BuildStatusText = "Publication stopped for the captured app because the selected application changed. Its receipt and accepted Apple actions are retained.";
                return;
            }
            if (exportResult is not null) {
                // If another compilation was started meanwhile, the export diagnostics are stale
                // against the source, so a fresh analysis is requested instead.
                if (IsCurrentBackgroundCompilationGeneration(generation))
                    ReplaceAnalysisDiagnostics(exportResult.Diagnostics, null);
                else NotifySourceChanged();
                if (!exportResult.Succeeded) ShowDiagnosticsPanel();
            }
            // Reached only when publishing returned normally. Exceptions propagate to the caller
            // after the finally block stops the timer.
            StatusText = BuildStatusText = result.Message;
            EndBuildProgress();
            if (RequestMobilePublicationResultsDialog is { } showResults) await showResults(result);
        } finally {
            // Runs on success, early return, exception and cancellation alike, so the timer never
            // keeps ticking after publishing ends.
            accepting = false;
            timer.Stop();
        }
    }

    // Reports a failed Mobile readiness check as a Run diagnostic, then presents the failure.
    private async Task PresentMobileRunReadinessFailureAsync(TelsarenSolution solution, TelsarenProject project,
        Services.MobileHost.MobileReadinessReport report) {
        // The readiness failure is appended to the existing analysis errors as a "Run" entry
        // carrying the failure code, rather than replacing them.
        var failure = MobileOperationFailure.FromReadiness(report);
        ReplaceAnalysisDiagnostics(AnalysisErrors.Append(new CompilationError(
            "Run", failure.Message, "") { Code = failure.Code }).ToArray(), null);
        await PresentMobileRunFailureAsync(solution, project, failure);
    }

    private async Task PresentMobileRunFailureAsync(TelsarenSolution solution, TelsarenProject project,
        MobileOperationFailure failure) {
        // The identity check is repeated after the dialog closes, because the user may switch
        // application while it is open. Mobile Setup opens only when the dialog returns true.
        if (_disposed || !ReferenceEquals(CurrentSolution, solution) || !ReferenceEquals(ApplicationProject, project)) return;
        ShowDiagnosticsPanel();
        if (RequestMobileOperationFailureDialog is { } show
            && await show(project, "Run", failure)
            && !_disposed
            && ReferenceEquals(CurrentSolution, solution)
            && ReferenceEquals(ApplicationProject, project)
            && RequestOpenMobileSetup is { } openSetup) await openSetup();
    }

    /// <summary>Optional runner that replaces the built-in App Store review publication.</summary>
    internal Func<MobileReviewChoice,
        MobilePublicationCapture, LicensedFeatureAuthorisation, Func<bool>, IProgress<string>, CancellationToken,
        Task<MobileReviewResult>>? MobileReviewRunner { get; set; }

    /// <summary>Coordinates the Mobile host readiness checks; replacing it disposes the previous coordinator.</summary>
    internal Services.MobileHost.MobileHostReadinessCoordinator MobileHostReadiness {
        get => _mobileHostReadiness;
        set {
            // Null is rejected, and re-assigning the same instance returns early so the active
            // coordinator is not disposed.
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(_mobileHostReadiness, value)) return;
            // The handler is detached before disposal so the old coordinator's events no longer
            // reach this view model.
            _mobileHostReadiness.ReportChanged -= PublishMobileSetupReportChanged;
            _mobileHostReadiness.Dispose();
            _mobileHostReadiness = value;
            value.ReportChanged += PublishMobileSetupReportChanged;
        }
    }

    internal MobileReadinessReport? SelectedMobileHostReport {
        get {
            // Returns null when no target is selected or the target is None. A target that was
            // never evaluated also yields null.
            if (SelectedMobileTargetState?.SelectedTarget is not { } target
                || target == MobileExecutionTarget.None) return null;
            return _mobileHostReports.GetValueOrDefault(target);
        }
    }

    internal string? SelectedMobileHostXcodeChoice => _preferences.MobileHostXcodeDeveloperPath;

    internal string? SelectedMobileHostDotnetRoot => _preferences.MobileHostDotnetRoot;

    internal MobileCatalogueStatus MobileHostCatalogueStatus => MobileHostReadiness.Status;

    public Func<Task>? RequestOpenMobileSetup { get; set; }

    internal bool SelectedMobileHostAuthorisesNativeOperation {
        get {
            // Native operations are authorised only when the cached report's context matches the
            // current readiness key in all five fields. The report then decides by session and
            // fingerprint; any mismatch or missing key gives false.
            if (SelectedMobileHostReport is { } report
                && CurrentMobileReadinessKey() is { } key
                && report.Context.SolutionId == key.SolutionId
                && report.Context.ProjectId == key.ProjectId
                && report.Context.Target == key.Target
                && report.Context.Configuration == key.Configuration
                && report.Context.Operation == key.Operation)
                return report.IsAuthoritativeForOperation(MobileHostReadiness.SessionId, MobileHostReadiness.CurrentFingerprintId);
            return false;
        }
    }

    public string MobileHostReadinessText {
        get {
            string target = SelectedMobileTargetDisplayName;
            var report = SelectedMobileHostReport;
            if (report is null) return "Open Mobile Setup to check the tools for " + target + ".";
            // Unknown or failed states fall to the last arm. Ready picks simulator text, device
            // text or a generic line, in that order.
            return report.State switch {
                MobileReadinessState.NotChecked => "Open Mobile Setup to check the tools for " + target + ".",
                MobileReadinessState.Checking => "Checking " + target + " readiness…",
                MobileReadinessState.Ready => IsMobileSimulatorSelected ? SimulatorRunReadinessText
                    : IsMobileDeviceSelected ? DeviceRunReadinessText
                    : target + " tools are ready.",
                MobileReadinessState.NotReady => target + " is not ready. " + FirstRecoveryAction(report)
                    + " Choose Solution → Mobile Target → Mobile Setup… for the steps.",
                _ => "Studio could not verify " + target + ". Press Recheck, or open Mobile Setup for details.",
            };
        }
    }

    private string DeviceRunReadinessText {
        get {
            // Reached only through the Ready branch of `MobileHostReadinessText`, where a report
            // exists. The device must be listed and available before native assets are checked for
            // the report's configuration.
            if (MobileDeviceChoices.Any(choice => choice.Id == SelectedMobileDeviceUdid && choice.Available)) {
                if (MobileNativeAssets(SelectedMobileHostReport!.Context.Configuration, true) is not null)
                    return "Run builds, signs and launches this app on the selected device with Studio's debugger attached over the local network. Keep the iPhone on this Wi-Fi.";
                return "mob.assets.missing: Native runtime assets are missing. Repair this Studio installation before Run.";
            }
            return "iOS Device tools are ready. Connect and unlock the device, then choose it in the toolbar before Run.";
        }
    }

    private string SimulatorRunReadinessText {
        get {
            // Same checks as the device text, applied to the selected simulator.
            if (MobileSimulatorChoices.Any(choice => choice.Id == SelectedMobileSimulatorId && choice.Available)) {
                if (MobileNativeAssets(SelectedMobileHostReport!.Context.Configuration, true) is not null)
                    return "Run builds and launches this app in the selected iOS simulator with Studio's debugger attached.";
                return "mob.assets.missing: Native runtime assets are missing. Repair this Studio installation before Run.";
            }
            return "iOS Simulator tools are ready. Select an available simulator in the toolbar before Run.";
        }
    }

    internal static string FirstRecoveryAction(MobileReadinessReport report) {
        // Returns the first recovery action. An empty list gives the generic "Press Recheck."
        // fallback.
        foreach (string action in report.RecoveryActions) return action;
        return "Press Recheck.";
    }

    [RelayCommand(CanExecute = nameof(HasMobileApplication))]
    private async Task OpenMobileSetupAsync() {
        // Does nothing when no view has registered a Mobile Setup handler.
        if (RequestOpenMobileSetup is not { } openSetup) return;
        await openSetup();
    }

    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private Task SelectMobileHostXcodeAsync(string applicationPath) {
        // The CanExecute condition is rechecked because the method can be invoked directly. Blank
        // paths are ignored; valid ones are saved before a forced readiness refresh.
        if (!CanSelectMobileTarget || string.IsNullOrWhiteSpace(applicationPath)) return Task.CompletedTask;
        _preferences.MobileHostXcodeDeveloperPath = applicationPath;
        PreferencesService.Save(_preferences);
        return RefreshMobilePreviewReadinessAsync(true, null);
    }

    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private Task ClearMobileHostXcodeChoiceAsync() {
        if (!CanSelectMobileTarget) return Task.CompletedTask;
        // Clearing stores null, then forces the same refresh as choosing a path.
        _preferences.MobileHostXcodeDeveloperPath = null;
        PreferencesService.Save(_preferences);
        return RefreshMobilePreviewReadinessAsync(true, null);
    }

    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private Task SelectMobileHostDotnetAsync(string root) {
        // Only fully qualified roots are accepted.
        if (!CanSelectMobileTarget || string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            return Task.CompletedTask;
        // A trailing separator is trimmed, so "/opt/dotnet/" and "/opt/dotnet" are stored the same
        // way.
        _preferences.MobileHostDotnetRoot = Path.TrimEndingDirectorySeparator(root);
        PreferencesService.Save(_preferences);
        return RefreshMobilePreviewReadinessAsync(true, null);
    }

    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private Task ClearMobileHostDotnetChoiceAsync() {
        if (!CanSelectMobileTarget) return Task.CompletedTask;
        _preferences.MobileHostDotnetRoot = null;
        PreferencesService.Save(_preferences);
        return RefreshMobilePreviewReadinessAsync(true, null);
    }

    internal Task CheckMobileSetupTargetAsync(MobileExecutionTarget target, bool forceRecheck = false) {
        // Reuses the current readiness key with only the target swapped. Without a key nothing is
        // checked.
        if (CurrentMobileReadinessKey() is not { } key) return Task.CompletedTask;
        return RefreshMobilePreviewReadinessAsync(forceRecheck, key with { Target = target });
    }

    internal MobileReadinessReport? CreateMobilePublishSetupReport() {
        // Returns null when disposed, when the application is not a Mobile project, or when either
        // id is not a valid GUID.
        if (_disposed
            || ApplicationProject is not { Type: ProjectType.Mobile }
            || !Guid.TryParse(CurrentSolution?.Id, out Guid solutionId)
            || !Guid.TryParse(ApplicationProject.Id, out Guid projectId)) return null;
        // Builds an unevaluated report for a Release device Publish that uses App Store export and
        // the project's resolved bundle identifier.
        return MobileReadinessReport.NotChecked(MobileHostReadiness.CaptureContext(solutionId, projectId, "Publish",
            MobileExecutionTarget.Device, "Release") with {
                ExportMethod = MobileExportMethod.AppStore,
                ExportBundleIdentifier = MobileExportSettings.Resolve(ApplicationProject).BundleIdentifier,
            });
    }

    internal IReadOnlyList<MobileExportDiagnostic> MobilePublishingProjectDiagnostics() {
        // Without a current Mobile project, a single diagnostic asks the user to select one, so
        // callers always receive a non-empty list in that case.
        if (CurrentSolution is { } solution && ApplicationProject is { Type: ProjectType.Mobile } project)
            return MobileExportSettingsValidator.Validate(solution, project, true);
        return [new MobileExportDiagnostic("mob.export.project.invalid", "Select a Mobile application project before publishing.")];
    }

    internal async Task<MobileReadinessReport?> CheckMobileExportSetupAsync(MobileOperationContext previous, CancellationToken ct) {
        // A stale context, or one without an export method, yields null before any work is done.
        if (!IsCurrentMobileExportContext(previous) || previous.ExportMethod is null) return null;
        // Current tool choices are copied into the coordinator before the context is captured, so
        // the new context reflects them.
        MobileHostReadiness.StudioXcodeDeveloperPath = _preferences.MobileHostXcodeDeveloperPath;
        MobileHostReadiness.StudioDotnetRoot = _preferences.MobileHostDotnetRoot;
        var context = MobileHostReadiness.CaptureContext(previous.SolutionId, previous.ProjectId, previous.Operation,
            previous.Target, previous.Configuration) with {
                ExportMethod = previous.ExportMethod,
                ExportBundleIdentifier = MobileExportSettings.Resolve(ApplicationProject!).BundleIdentifier,
                ExportSigningIdentitySha1 = previous.ExportSigningIdentitySha1,
                ExportProvisioningProfileUuid = previous.ExportProvisioningProfileUuid,
            };
        // An App Store export with project diagnostics is reported as NotChecked without
        // evaluating the host.
        if (previous.ExportMethod == MobileExportMethod.AppStore && MobilePublishingProjectDiagnostics().Count != 0)
            return MobileReadinessReport.NotChecked(context);
        var report = await MobileHostReadiness.EvaluateAsync(context, true, ct);
        // The context is checked again after the await; if the user moved on, the result is
        // discarded.
        return IsCurrentMobileExportContext(previous) ? report : null;
    }

    internal void StartMobileCompatibilityRefreshSchedule() {
        // The callback reloads preferences on each call, so the automatic-update setting is read
        // fresh rather than from the cached preferences.
        MobileHostReadiness.StartScheduledRefresh(() => PreferencesService.Load().CheckForUpdatesAutomatically);
    }

    private async Task<MobileReadinessReport?> EvaluateMobileHostReadinessAsync(MobileReadinessKey key, bool forceRecheck,
        long generation, TelsarenSolution solution, TelsarenProject project, CancellationTokenSource cancellation) {
        try {
            MobileHostReadiness.StudioXcodeDeveloperPath = _preferences.MobileHostXcodeDeveloperPath;
            MobileHostReadiness.StudioDotnetRoot = _preferences.MobileHostDotnetRoot;
            var context = MobileHostReadiness.CaptureContext(key.SolutionId, key.ProjectId, key.Operation, key.Target, key.Configuration);
            // The context is cached per target for later setup actions, checklists and focus
            // notifications.
            _mobileHostContexts[key.Target] = context;
            // Evaluation starts here but is awaited later. Meanwhile the coordinator's current
            // report is stored, so the UI can show the checking state at once.
            var evaluation = MobileHostReadiness.EvaluateAsync(context, forceRecheck, cancellation.Token);
            _mobileHostReports[key.Target] = MobileHostReadiness.Current(context);
            _mobileHostGeneration = generation;
            NotifyMobilePreviewStates();
            var report = await evaluation;
            // The final report is stored only if no newer evaluation started and the same
            // application is still open. The notification below runs either way.
            if (!_disposed && generation == _mobileHostGeneration
                && ReferenceEquals(solution, CurrentSolution)
                && ReferenceEquals(project, ApplicationProject))
                _mobileHostReports[key.Target] = report;
            NotifyMobilePreviewStates();
            return report;
        } catch (OperationCanceledException) {
            return null;
        } finally {
            // The source is disposed only if it is still the active one, so a newer check's source
            // is left alone.
            if (ReferenceEquals(_mobileReadinessCancellation, cancellation)) {
                _mobileReadinessCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    internal void ClearMobileHostReadiness() {
        // Distinct solution and project pairs are collected before the dictionaries are cleared,
        // so the coordinator can clear each project once.
        var projects = _mobileHostContexts.Values.Select(context => (context.SolutionId, context.ProjectId)).Distinct().ToArray();
        _mobileHostContexts.Clear();
        _mobileHostReports.Clear();
        foreach ((Guid solutionId, Guid projectId) in projects) MobileHostReadiness.ClearProject(solutionId, projectId);
        NotifyMobilePreviewStates();
    }

    internal void NotifyMobileSetupFocusReturned() {
        // Iterates over a snapshot of the contexts rather than the live dictionary.
        foreach (var context in _mobileHostContexts.Values.ToArray()) MobileHostReadiness.NotifyFocusReturned(context);
    }

    internal void BeginMobileSetupExternalStep(MobileExecutionTarget target, MobileSetupArea area) {
        // Does nothing when the target has never been evaluated.
        if (_mobileHostContexts.TryGetValue(target, out var context)) MobileHostReadiness.BeginExternalSetup(context, area);
    }

    internal string MobileSetupActionProgress {
        get => _mobileSetupActionProgress;
        private set {
            // Unchanged values raise no property notification.
            if (_mobileSetupActionProgress == value) return;
            _mobileSetupActionProgress = value;
            OnPropertyChanged(nameof(MobileSetupActionProgress));
        }
    }

    internal bool MobileSetupActionRunning => _mobileSetupActionCancellation is not null;

    [RelayCommand(CanExecute = nameof(CanRunMobileSetupAction))]
    private async Task InstallMobileSimulatorRuntimeAsync() {
        // The cancellation source is read inside the lambda, after `RunMobileSetupActionAsync` has
        // created it. Each progress line replaces the displayed progress.
        await RunMobileSetupActionAsync(context => MobileHostReadiness.RunSimulatorRuntimeInstallAsync(context,
            new Progress<string>(line => MobileSetupActionProgress = line), _mobileSetupActionCancellation!.Token));
    }

    [RelayCommand(CanExecute = nameof(MobileSetupActionRunning))]
    private void CancelMobileSetupAction() {
        _mobileSetupActionCancellation?.Cancel();
    }

    /// <summary>
    /// Requires a cached simulator context, because setup actions run against it.
    /// </summary>
    private bool CanRunMobileSetupAction =>
        !_disposed && !MobileSetupActionRunning && _mobileHostContexts.ContainsKey(MobileExecutionTarget.Simulator);

    /// <summary>
    /// A null report or a missing key yields an empty string.
    /// </summary>
    internal static string SimulatorRuntimeIdentifierOf(MobileReadinessReport? report) =>
        report?.DetectedValues.GetValueOrDefault("simulator.creationRuntime", "") ?? "";

    private async Task RunMobileSetupActionAsync(Func<MobileOperationContext, Task<MobileSetupActionResult>> run) {
        if (!CanRunMobileSetupAction
            || !_mobileHostContexts.TryGetValue(MobileExecutionTarget.Simulator, out var context)) return;
        // The source is created before the notifications, so `MobileSetupActionRunning` already
        // reads true when the commands re-query CanExecute.
        _mobileSetupActionCancellation = new CancellationTokenSource();
        MobileSetupActionProgress = "";
        OnPropertyChanged(nameof(MobileSetupActionRunning));
        InstallMobileSimulatorRuntimeCommand.NotifyCanExecuteChanged();
        CreateMobileSimulatorCommand.NotifyCanExecuteChanged();
        CancelMobileSetupActionCommand.NotifyCanExecuteChanged();
        try {
            // The action's result is not inspected. Cancellation is swallowed, while other
            // exceptions propagate after the cleanup below.
            await run(context);
        } catch (OperationCanceledException) {
        } finally {
            // Cleanup mirrors the start: dispose and clear the source, reset progress, then
            // re-query the three commands so Cancel disables and the actions re-enable.
            _mobileSetupActionCancellation.Dispose();
            _mobileSetupActionCancellation = null;
            MobileSetupActionProgress = "";
            OnPropertyChanged(nameof(MobileSetupActionRunning));
            InstallMobileSimulatorRuntimeCommand.NotifyCanExecuteChanged();
            CreateMobileSimulatorCommand.NotifyCanExecuteChanged();
            CancelMobileSetupActionCommand.NotifyCanExecuteChanged();
        }
    }

    internal IReadOnlyList<MobileSetupChecklistItem>? CurrentMobileSetupChecklist(MobileExecutionTarget target) {
        if (!_mobileHostContexts.TryGetValue(target, out var context)) return null;
        // Prefers the cached report and falls back to the coordinator's current one, combined with
        // that context's journey.
        return MobileSetupChecklist.FromReport(
            _mobileHostReports.GetValueOrDefault(target) ?? MobileHostReadiness.Current(context),
            MobileHostReadiness.Journey(context));
    }

    internal MobileReadinessReport? MobileSetupReportFor(MobileExecutionTarget target) {
        if (!_mobileHostContexts.TryGetValue(target, out var context)) return null;
        // Uses the same fallback as the checklist. Null means the target has no cached context.
        return _mobileHostReports.GetValueOrDefault(target) ?? MobileHostReadiness.Current(context);
    }
}
