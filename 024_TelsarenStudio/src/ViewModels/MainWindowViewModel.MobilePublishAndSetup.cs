/*
 * Drives mobile publishing (TestFlight upload and App Review submission) and the Mobile Setup
 * readiness workflow for the main window. Each publish path first checks that the chosen Apple
 * destination matches the current solution, project and bundle identifier. It then runs an
 * injected runner or the publication services, which call back into the export workflow; after the
 * await, UI state is touched only if the captured app is still selected. Readiness evaluation goes
 * through the MobileHostReadiness coordinator, with per-target contexts and reports cached in
 * _mobileHostContexts and _mobileHostReports. Setup actions share one cancellation source whose
 * presence marks an action as running.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Channels;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.WorkerProtocol;
using MobileReadinessReport = Telsaren.Studio.Services.MobileHost.MobileReadinessReport;
using MobileReadinessState = Telsaren.Studio.Services.MobileHost.MobileReadinessState;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Runs every pre-upload and Apple-upload gate, then uploads.
    /// </summary>
    private async Task PublishMobileTestFlightAsync(
        TelsarenSolution solution,
        TelsarenProject project,
        MobileExportSelection selection,
        MobilePublicationChoice destination,
        LicensedFeatureAuthorisation? authorisation,
        CancellationToken ct)
    {
        // The destination's solution ID, project ID and bundle identifier must all match the
        // current app before anything starts, so an upload cannot reach an app record captured for
        // another project. Guid.Parse throws FormatException when an Id is not a GUID.
        if (destination.Connection.Project.SolutionId != Guid.Parse(solution.Id)
            || destination.Connection.Project.ProjectId != Guid.Parse(project.Id)
            || destination.Connection.Project.BundleIdentifier
                != MobileExportSettings.Resolve(project).BundleIdentifier)
        {
            throw new MobilePublishingException(
                "The selected Apple destination does not belong to this Mobile application. Reopen Publish.");
        }
        ct.ThrowIfCancellationRequested();
        // When the destination names a pending operation, no new capture is made and capture stays
        // null. The pending operation ID is passed to PublishAsync instead, so a resumed upload
        // reuses its earlier state rather than a fresh snapshot.
        var capture = destination.PendingOperationId.HasValue
            ? null
            : MobilePublicationCapture.Create(
                solution,
                project,
                destination.Connection,
                selection.OutputDirectory(
                    solution.FilePath,
                    project.Name));
        // Invalidating background compilation returns a generation token. After the export, its
        // diagnostics replace the analysis panel only if this generation is still current;
        // otherwise NotifySourceChanged is called instead.
        var generation = InvalidateBackgroundCompilation();
        MobileExportWorkflowResult? exportResult = null;
        // Progress<T> posts reports through the captured synchronization context, so a report can
        // arrive after the awaited call returns. This flag is cleared once the outcome is known
        // and again in finally, so late reports are dropped instead of overwriting the final
        // message.
        var acceptingProgress = true;
        var elapsed = Stopwatch.StartNew();
        var phase = "Checking Apple access and the captured TestFlight destination…";
        // Once a second the timer shows the latest phase plus whole elapsed seconds. For example,
        // phase "Uploading…" at 12.7 s becomes "Uploading… 12s" because Math.Floor drops the
        // fraction.
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        timer.Tick += (_, _) => BuildStatusText =
            $"{phase} {Math.Floor(elapsed.Elapsed.TotalSeconds)}s";
        timer.Start();
        // Each report updates phase, so later timer ticks keep showing it, and also writes
        // BuildStatusText at once. Reports after disposal are ignored.
        var progress = new Progress<string>(value =>
        {
            if (!acceptingProgress || _disposed)
            {
                return;
            }
            phase = value;
            BuildStatusText = value;
        });
        try
        {
            BuildStatusText =
                "Checking Apple access and the captured TestFlight destination…";
            // A set MobilePublicationRunner replaces the publication services entirely and never
            // calls the export callback, so exportResult stays null on that path. BelongsCurrent
            // is passed as a lambda so each check sees the selection at that moment, not at start.
            var outcome = MobilePublicationRunner is { } launchPublication
                ? await launchPublication(
                    destination,
                    capture!,
                    authorisation!,
                    () => BelongsCurrent(solution, project),
                    progress,
                    ct)
                : await MobilePublicationServices.Create(this)
                    .PublishAsync(
                        destination.Connection,
                        destination.GroupId,
                        capture!,
                        authorisation!,
                        async (request, exportAuthorisation, exportCt, exportProgress) =>
                        {
                            var result = await RunMobileExportWorkflowAsync(
                                request,
                                exportAuthorisation,
                                exportCt,
                                exportProgress);
                            // The closure records the export result for the diagnostics step
                            // below. It stays null when no export runs, for example when a resumed
                            // operation needs no new build.
                            exportResult = result;
                            return result;
                        },
                        () => BelongsCurrent(solution, project),
                        progress,
                        ct,
                        destination.PendingOperationId,
                        proposedBuildNumber: destination.ProposedBuildNumber);
            // Progress is cut off before the outcome is written, so a queued progress report
            // cannot replace the outcome message.
            acceptingProgress = false;
            // If the user switched applications during the await, only the status line is updated.
            // Diagnostics, EndBuildProgress and the results dialog are skipped, since they would
            // describe an app that is no longer shown.
            if (!BelongsCurrent(solution, project))
            {
                StatusText = BuildStatusText =
                    "Publication stopped for the captured app because the selected application changed. Its receipt and accepted Apple actions are retained.";
                return;
            }
            if (exportResult is not null)
            {
                if (IsCurrentBackgroundCompilationGeneration(generation))
                {
                    ReplaceAnalysisDiagnostics(exportResult.Diagnostics);
                }
                else
                {
                    NotifySourceChanged();
                }
                // A failed export's diagnostics own the panel too.
                if (!exportResult.Succeeded)
                {
                    ShowErrorsPanel();
                }
            }
            // Order matters: the message is set, build progress ends, and then the optional
            // results dialog is awaited before the finally block runs.
            StatusText = BuildStatusText = outcome.Message;
            EndBuildProgress();
            if (RequestMobilePublicationResultsDialog is not null)
            {
                await RequestMobilePublicationResultsDialog(outcome);
            }
        }
        finally
        {
            // This runs on every exit, including exceptions and the early return. Without it the
            // timer would keep rewriting BuildStatusText every second.
            acceptingProgress = false;
            timer.Stop();
        }
    }

    /// <summary>
    /// Converts a readiness report into a failure and appends it to the existing analysis errors as
    /// a "Run" entry. The entry has an empty file, position 0,0 and the failure's code. The shared
    /// failure presentation then runs.
    /// </summary>
    private async Task PresentMobileRunReadinessFailureAsync(
        TelsarenSolution solution,
        TelsarenProject project,
        MobileReadinessReport report)
    {
        var failure = MobileOperationFailure.FromReadiness(report);
        ReplaceAnalysisDiagnostics(AnalysisErrors.Append(
            new CompilationError(
                "Run",
                failure.Message,
                "",
                0,
                0)
            { Code = failure.Code }).ToArray());
        await PresentMobileRunFailureAsync(solution, project, failure);
    }

    /// <summary>
    /// Presentation is skipped when the view model is disposed or the solution or project object
    /// has changed. The same checks are repeated after the dialog returns, because the user can
    /// switch apps while it is open.
    /// </summary>
    private async Task PresentMobileRunFailureAsync(
        TelsarenSolution solution,
        TelsarenProject project,
        MobileOperationFailure failure)
    {
        if (_disposed
            || !ReferenceEquals(CurrentSolution, solution)
            || !ReferenceEquals(ApplicationProject, project))
        {
            return;
        }
        ShowErrorsPanel();
        // Mobile Setup opens only when a dialog handler exists, it returns true, and the app is
        // still current afterwards. With no handler, shouldOpenSetup is false.
        var shouldOpenSetup = RequestMobileOperationFailureDialog is not null
            && await RequestMobileOperationFailureDialog(
                project,
                "Run",
                failure)
            && !_disposed
            && ReferenceEquals(CurrentSolution, solution)
            && ReferenceEquals(ApplicationProject, project);
        if (shouldOpenSetup
            && RequestOpenMobileSetup is not null)
        {
            await RequestOpenMobileSetup();
        }
    }

    /// <summary>
    /// Optional review launcher; when unset, the publication services submit directly.
    /// </summary>
    internal Func<
            MobileReviewChoice,
            MobilePublicationCapture,
            LicensedFeatureAuthorisation,
            Func<bool>,
            IProgress<string>?,
            CancellationToken,
            Task<MobileReviewResult>>?
        MobileReviewRunner { get; set; }

    /// <summary>
    /// Runs the pre-upload gates, then submits the captured build for App Review.
    /// </summary>
    private async Task PublishMobileAppReviewAsync(
        TelsarenSolution solution,
        TelsarenProject project,
        MobileExportSelection selection,
        MobileReviewChoice choice,
        LicensedFeatureAuthorisation? authorisation,
        CancellationToken ct)
    {
        // The same ownership check as the TestFlight path: solution ID, project ID and resolved
        // bundle identifier must all match, or the method throws before anything is captured.
        if (choice.Connection.Project.SolutionId != Guid.Parse(solution.Id)
            || choice.Connection.Project.ProjectId != Guid.Parse(project.Id)
            || choice.Connection.Project.BundleIdentifier
                != MobileExportSettings.Resolve(project).BundleIdentifier)
        {
            throw new MobilePublishingException(
                "The selected Apple destination does not belong to this Mobile application. Reopen Publish.");
        }
        ct.ThrowIfCancellationRequested();
        // Unlike the TestFlight path, a fresh capture is always created here. A pending upload or
        // review is resumed inside SubmitCapturedReviewAsync through the IDs carried on the
        // choice.
        var capture = MobilePublicationCapture.Create(
            solution,
            project,
            choice.Connection,
            selection.OutputDirectory(
                solution.FilePath,
                project.Name));
        var generation = InvalidateBackgroundCompilation();
        MobileExportWorkflowResult? exportResult = null;
        var acceptingProgress = true;
        var elapsed = Stopwatch.StartNew();
        var phase = "Preparing the captured App Review publication…";
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        timer.Tick += (_, _) => BuildStatusText =
            $"{phase} {Math.Floor(elapsed.Elapsed.TotalSeconds)}s";
        timer.Start();
        var progress = new Progress<string>(value =>
        {
            if (!acceptingProgress || _disposed)
            {
                return;
            }
            phase = value;
            BuildStatusText = value;
        });
        try
        {
            // The optional review runner bypasses the publication services. Without it, the
            // captured choice is submitted, resuming its pending upload or review when it names one.
            var result = MobileReviewRunner is { } launchReview
                ? await launchReview(
                    choice,
                    capture,
                    authorisation!,
                    () => BelongsCurrent(solution, project),
                    progress,
                    ct)
                : await SubmitCapturedReviewAsync(
                        choice,
                        choice,
                        capture,
                        authorisation!,
                        async (request, exportAuthorisation, exportCt, exportProgress) =>
                        {
                            var workflow = await RunMobileExportWorkflowAsync(
                                request,
                                exportAuthorisation,
                                exportCt,
                                exportProgress);
                            exportResult = workflow;
                            return workflow;
                        },
                        () => BelongsCurrent(solution, project),
                        progress,
                        ct);
            // From here on, post-processing mirrors the TestFlight path: late progress is cut off,
            // an app switch is checked, diagnostics are placed by generation, then the message is
            // shown and the results dialog is awaited.
            acceptingProgress = false;
            if (!BelongsCurrent(solution, project))
            {
                StatusText = BuildStatusText =
                    "App Review stopped for the captured app because the selected application changed. Its receipt and accepted Apple actions are retained.";
                return;
            }
            if (exportResult is not null)
            {
                if (IsCurrentBackgroundCompilationGeneration(generation))
                {
                    ReplaceAnalysisDiagnostics(exportResult.Diagnostics);
                }
                else
                {
                    NotifySourceChanged();
                }
                if (!exportResult.Succeeded)
                {
                    ShowErrorsPanel();
                }
            }
            StatusText = BuildStatusText = result.Message;
            EndBuildProgress();
            if (RequestMobileReviewResultsDialog is not null)
            {
                await RequestMobileReviewResultsDialog(result);
            }
        }
        finally
        {
            acceptingProgress = false;
            timer.Stop();
        }
    }

    /// <summary>
    /// Replacing the coordinator unsubscribes from the old one and disposes it before subscribing
    /// the new one. Setting the same instance again returns early, so a coordinator in use is never
    /// disposed. Null throws ArgumentNullException.
    /// </summary>
    internal MobileHostReadinessCoordinator MobileHostReadiness
    {
        get => _mobileHostReadiness;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(_mobileHostReadiness, value))
            {
                return;
            }
            _mobileHostReadiness.ReportChanged -= PublishMobileSetupReportChanged;
            _mobileHostReadiness.Dispose();
            _mobileHostReadiness = value;
            value.ReportChanged += PublishMobileSetupReportChanged;
        }
    }

    /// <summary>
    /// Null when no target is selected or no report has been cached for that target yet.
    /// </summary>
    internal MobileReadinessReport? SelectedMobileHostReport =>
        SelectedMobileTargetState?.SelectedTarget is
            MobileExecutionTarget target
            ? _mobileHostReports.GetValueOrDefault(target)
            : null;

    internal string? SelectedMobileHostXcodeChoice =>
        _preferences.MobileHostXcodeDeveloperPath;

    internal string? SelectedMobileHostDotnetRoot =>
        _preferences.MobileHostDotnetRoot;

    /// <summary>
    /// Passes through the coordinator's catalogue status.
    /// </summary>
    internal MobileCatalogueStatus MobileHostCatalogueStatus =>
        MobileHostReadiness.Status;

    public Func<Task>? RequestOpenMobileSetup { get; set; }

    /// <summary>
    /// Maps the cached report state to a single status line. A missing report and NotChecked share
    /// the same prompt. Ready defers to the simulator or device text, which also checks the toolbar
    /// selection and native assets. Any state not listed falls to the last, unverified message.
    /// </summary>
    public string MobileHostReadinessText
    {
        get
        {
            var target = SelectedMobileTargetDisplayName;
            var report = SelectedMobileHostReport;
            if (report is null)
            {
                return $"Open Mobile Setup to check the tools for {target}.";
            }
            return report.State switch
            {
                MobileReadinessState.NotChecked =>
                    $"Open Mobile Setup to check the tools for {target}.",
                MobileReadinessState.Checking =>
                    $"Checking {target} readiness…",
                MobileReadinessState.Ready => IsMobileSimulatorSelected
                    ? SimulatorRunReadinessText
                    : IsMobileDeviceSelected
                        ? DeviceRunReadinessText
                        : $"{target} tools are ready.",
                MobileReadinessState.Blocked =>
                    $"{target} is not ready. {FirstRecoveryAction(report)} Choose Solution → Mobile Target → Mobile Setup… for the steps.",
                _ => $"Studio could not verify {target}. Press Recheck, or open Mobile Setup for details."
            };
        }
    }

    /// <summary>
    /// Only reached from the Ready branch, where SelectedMobileHostReport is already known to be
    /// non-null. The selected UDID must match an available device choice before the native asset
    /// lookup for the report's configuration is tried.
    /// </summary>
    private string DeviceRunReadinessText
    {
        get
        {
            if (!MobileDeviceChoices.Any(choice =>
                    choice.Id == SelectedMobileDeviceUdid && choice.Available))
            {
                return "iOS Device tools are ready. Connect and unlock the device, then choose it in the toolbar before Run.";
            }
            return MobileNativeAssets(
                    SelectedMobileHostReport!.Context.Configuration,
                    true) is not null
                ? "Run builds, signs and launches this app on the selected device with Studio's debugger attached over the local network. Keep the iPhone on this Wi-Fi."
                : "mob.assets.missing: Native runtime assets are missing. Repair this Studio installation before Run.";
        }
    }

    /// <summary>
    /// Same structure as the device text: an available simulator matching SelectedMobileSimulatorId
    /// is required first, then the native assets for the report's configuration must be found.
    /// </summary>
    private string SimulatorRunReadinessText
    {
        get
        {
            if (!MobileSimulatorChoices.Any(choice =>
                    choice.Id == SelectedMobileSimulatorId && choice.Available))
            {
                return "iOS Simulator tools are ready. Select an available simulator in the toolbar before Run.";
            }
            return MobileNativeAssets(
                    SelectedMobileHostReport!.Context.Configuration,
                    true) is not null
                ? "Run builds and launches this app in the selected iOS simulator with Studio's debugger attached."
                : "mob.assets.missing: Native runtime assets are missing. Repair this Studio installation before Run.";
        }
    }

    /// <summary>
    /// Returns the first recovery action, or "Press Recheck." when the report lists none.
    /// </summary>
    internal static string FirstRecoveryAction(MobileReadinessReport report)
    {
        foreach (var action in report.RecoveryActions)
        {
            return action;
        }
        return "Press Recheck.";
    }

    /// <summary>
    /// Enabled only while HasMobileApplication is true. Without a RequestOpenMobileSetup handler
    /// the command does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasMobileApplication))]
    private async Task OpenMobileSetupAsync()
    {
        if (RequestOpenMobileSetup is not null)
        {
            await RequestOpenMobileSetup();
        }
    }

    /// <summary>
    /// True only when readiness proves it evaluated the exact command profile.
    /// </summary>
    internal bool SelectedMobileHostAuthorisesNativeOperation
    {
        // A report authorises the native operation only when its context matches the current key
        // on all five fields. For example, a report captured for Debug does not authorise a
        // Release run. The report must also be authoritative for the coordinator's current session
        // and fingerprint.
        get
        {
            var report = SelectedMobileHostReport;
            if (report is null)
            {
                return false;
            }
            var key = CurrentMobileReadinessKey();
            if (key is null || report.Context.SolutionId != key.SolutionId
                || report.Context.ProjectId != key.ProjectId
                || report.Context.Target != key.Target
                || report.Context.Configuration != key.Configuration
                || report.Context.Operation != key.Operation)
            {
                return false;
            }
            return report.IsAuthoritativeForOperation(
                MobileHostReadiness.SessionId,
                MobileHostReadiness.CurrentFingerprintId);
        }
    }

    /// <summary>
    /// Only a blank path is rejected here. Unlike the .NET root, the Xcode path is not required to
    /// be fully qualified.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private Task SelectMobileHostXcodeAsync(string? applicationPath)
    {
        if (!CanSelectMobileTarget || string.IsNullOrWhiteSpace(applicationPath))
        {
            return Task.CompletedTask;
        }
        _preferences.MobileHostXcodeDeveloperPath = applicationPath;
        // The preference is saved, then the forced recheck starts with it.
        PreferencesService.Save(_preferences);
        return RefreshMobilePreviewReadinessAsync(forceRecheck: true);
    }

    /// <summary>
    /// Clearing nulls the preference, saves it, and forces a recheck, so readiness is evaluated
    /// again without the Studio-chosen Xcode path.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private Task ClearMobileHostXcodeChoiceAsync()
    {
        if (!CanSelectMobileTarget)
        {
            return Task.CompletedTask;
        }
        _preferences.MobileHostXcodeDeveloperPath = null;
        PreferencesService.Save(_preferences);
        return RefreshMobilePreviewReadinessAsync(forceRecheck: true);
    }

    /// <summary>
    /// A relative or blank root is ignored silently. A trailing separator is trimmed before saving,
    /// so "/opt/dotnet/" is stored as "/opt/dotnet".
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private Task SelectMobileHostDotnetAsync(string? root)
    {
        if (!CanSelectMobileTarget || string.IsNullOrWhiteSpace(root)
            || !Path.IsPathFullyQualified(root))
        {
            return Task.CompletedTask;
        }
        _preferences.MobileHostDotnetRoot = Path.TrimEndingDirectorySeparator(root);
        PreferencesService.Save(_preferences);
        return RefreshMobilePreviewReadinessAsync(forceRecheck: true);
    }

    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private Task ClearMobileHostDotnetChoiceAsync()
    {
        if (!CanSelectMobileTarget)
        {
            return Task.CompletedTask;
        }
        _preferences.MobileHostDotnetRoot = null;
        PreferencesService.Save(_preferences);
        return RefreshMobilePreviewReadinessAsync(forceRecheck: true);
    }

    /// <summary>
    /// Reuses the current readiness key but overrides its target, so Mobile Setup can check a
    /// target other than the one selected in the toolbar. With no current key it completes at once.
    /// </summary>
    internal Task CheckMobileSetupTargetAsync(
        MobileExecutionTarget target,
        bool forceRecheck = false)
    {
        var key = CurrentMobileReadinessKey();
        return key is null
            ? Task.CompletedTask
            : RefreshMobilePreviewReadinessAsync(forceRecheck, key with
            {
                Target = target
            });
    }

    /// <summary>
    /// Builds an unevaluated report for Publish to an iOS device in Release, with App Store IPA
    /// export and the project's bundle identifier. No check runs. It returns null when disposed,
    /// when no Mobile project is selected, or when an Id is not a GUID.
    /// </summary>
    internal MobileReadinessReport? CreateMobilePublishSetupReport()
    {
        if (_disposed || CurrentSolution is null || ApplicationProject is null
            || ApplicationProject.Type != ProjectType.Mobile
            || !Guid.TryParse(CurrentSolution.Id, out var solutionId)
            || !Guid.TryParse(ApplicationProject.Id, out var projectId))
        {
            return null;
        }

        return MobileReadinessReport.NotChecked(
            MobileHostReadiness
                .CaptureContext(
                    solutionId,
                    projectId,
                    "Publish",
                    MobileExecutionTarget.IosDevice,
                    "Release") with
            {
                ExportMethod = MobileExportMethod.AppStoreIpa,
                ExportBundleIdentifier = MobileExportSettings.Resolve(
                    ApplicationProject).BundleIdentifier
            });
    }

    /// <summary>
    /// With no Mobile project selected this returns a single invalid-project diagnostic. Otherwise
    /// it runs the validator with forDistribution: true, so an empty list means the project
    /// settings pass distribution checks.
    /// </summary>
    internal IReadOnlyList<MobileExportDiagnostic>
        MobilePublishingProjectDiagnostics()
    {
        if (CurrentSolution is not { } solution || ApplicationProject is not
                { Type: ProjectType.Mobile } project)
        {
            return
                [
                    new MobileExportDiagnostic(
                        "mob.export.project.invalid",
                        "Select a Mobile application project before publishing.")
                ];
        }
        return MobileExportSettingsValidator.Validate(
            solution,
            project,
            forDistribution: true);
    }

    /// <summary>
    /// Re-evaluates export readiness for the same solution and project as a previous context. It
    /// returns null when the app has changed or no export method was recorded.
    /// </summary>
    internal async Task<MobileReadinessReport?> CheckMobileExportSetupAsync(
        MobileOperationContext previous,
        CancellationToken ct)
    {
        if (!BelongsToCurrentProject() || previous.ExportMethod is null)
        {
            return null;
        }
        // The Studio tool choices are copied onto the coordinator before CaptureContext, so the
        // new context reflects the current preferences.
        MobileHostReadiness.StudioXcodeDeveloperPath =
            _preferences.MobileHostXcodeDeveloperPath;
        MobileHostReadiness.StudioDotnetRoot =
            _preferences.MobileHostDotnetRoot;
        var context = MobileHostReadiness.CaptureContext(
                previous.SolutionId,
                previous.ProjectId,
                previous.Operation,
                previous.Target,
                previous.Configuration) with
        {
            ExportMethod = previous.ExportMethod,
            ExportBundleIdentifier = MobileExportSettings.Resolve(
                ApplicationProject!).BundleIdentifier,
            ExportSigningIdentitySha1 = previous.ExportSigningIdentitySha1,
            ExportProvisioningProfileUuid =
                previous.ExportProvisioningProfileUuid
        };
        // For an App Store IPA, a project with settings diagnostics gets a NotChecked report
        // without any host evaluation.
        if (previous.ExportMethod == MobileExportMethod.AppStoreIpa
            && MobilePublishingProjectDiagnostics().Count > 0)
        {
            return MobileReadinessReport.NotChecked(context);
        }
        var report = await MobileHostReadiness.EvaluateAsync(
            context,
            forceRecheck: true,
            ct);
        // The app is checked again after the await, so a report for a project the user has left is
        // discarded.
        return BelongsToCurrentProject()
            ? report
            : null;

        // Ownership is compared by GUID value rather than by object reference, so a reloaded
        // solution with the same IDs still counts as current.
        bool BelongsToCurrentProject() =>
            !_disposed
            && CurrentSolution is { } solution
            && ApplicationProject is { Type: ProjectType.Mobile } project
            && Guid.TryParse(solution.Id, out var solutionId)
            && Guid.TryParse(project.Id, out var projectId)
            && solutionId == previous.SolutionId
            && projectId == previous.ProjectId;
    }

    /// <summary>
    /// The callback reloads preferences from disk on each call instead of reading _preferences, so
    /// the scheduled refresh follows the saved automatic-update setting.
    /// </summary>
    internal void StartMobileCompatibilityRefreshSchedule()
    {
        MobileHostReadiness.StartScheduledRefresh(() =>
            PreferencesService.Load().CheckForUpdatesAutomatically);
    }

    /// <summary>
    /// Evaluation starts before anything is awaited. The coordinator's current report for the
    /// context is cached right away and the UI is notified, so an in-progress state can show. After
    /// the await, the result is stored only if this call's generation is still the latest and the
    /// same solution and project objects are current. Cancellation yields null; other exceptions
    /// propagate.
    /// </summary>
    private async Task<MobileReadinessReport?> EvaluateMobileHostReadinessAsync(
        MobileReadinessKey key,
        bool forceRecheck,
        long generation,
        TelsarenSolution solution,
        TelsarenProject project,
        CancellationTokenSource cancellation)
    {
        try
        {
            MobileHostReadiness.StudioXcodeDeveloperPath =
                _preferences.MobileHostXcodeDeveloperPath;
            MobileHostReadiness.StudioDotnetRoot =
                _preferences.MobileHostDotnetRoot;
            var context = MobileHostReadiness.CaptureContext(
                key.SolutionId,
                key.ProjectId,
                key.Operation,
                key.Target,
                key.Configuration);
            _mobileHostContexts[key.Target] = context;
            var evaluation = MobileHostReadiness.EvaluateAsync(context, forceRecheck, cancellation.Token);
            _mobileHostReports[key.Target] = MobileHostReadiness.Current(context);
            _mobileHostGeneration = generation;
            NotifyMobilePreviewStates();
            var report = await evaluation;
            if (!_disposed && generation == _mobileHostGeneration
                && ReferenceEquals(solution, CurrentSolution)
                && ReferenceEquals(project, ApplicationProject))
            {
                _mobileHostReports[key.Target] = report;
            }
            NotifyMobilePreviewStates();
            return report;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            // The source is disposed only if it is still the active one. If a newer refresh has
            // replaced the field, this call leaves the field alone.
            if (ReferenceEquals(_mobileReadinessCancellation, cancellation))
            {
                _mobileReadinessCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Distinct (solution, project) pairs are collected before the local maps are cleared.
    /// Simulator and device contexts for one project therefore produce a single ClearProject call.
    /// </summary>
    internal void ClearMobileHostReadiness()
    {
        var projects = _mobileHostContexts.Values
            .Select(context => (context.SolutionId, context.ProjectId))
            .Distinct()
            .ToArray();
        _mobileHostContexts.Clear();
        _mobileHostReports.Clear();
        foreach (var (solutionId, projectId) in projects)
        {
            MobileHostReadiness.ClearProject(
                solutionId,
                projectId);
        }
        NotifyMobilePreviewStates();
    }

    /// <summary>
    /// Iterates a snapshot copy of the captured contexts and tells the coordinator about each one.
    /// </summary>
    internal void NotifyMobileSetupFocusReturned()
    {
        foreach (var context in _mobileHostContexts.Values.ToArray())
        {
            MobileHostReadiness.NotifyFocusReturned(context);
        }
    }

    /// <summary>
    /// A target with no captured context is ignored.
    /// </summary>
    internal void BeginMobileSetupExternalStep(
        MobileExecutionTarget target,
        MobileSetupArea area)
    {
        if (_mobileHostContexts.TryGetValue(target, out var context))
        {
            MobileHostReadiness.BeginExternalSetup(context, area);
        }
    }

    /// <summary>
    /// Change notification is raised only when the text actually differs.
    /// </summary>
    internal string MobileSetupActionProgress
    {
        get => _mobileSetupActionProgress;
        private set
        {
            if (_mobileSetupActionProgress == value)
            {
                return;
            }
            _mobileSetupActionProgress = value;
            OnPropertyChanged(nameof(MobileSetupActionProgress));
        }
    }

    internal bool MobileSetupActionRunning => _mobileSetupActionCancellation is not null;

    /// <summary>
    /// The token is read from the field inside the lambda. RunMobileSetupActionAsync creates that
    /// source before invoking the lambda, which is why the null-forgiving operator holds.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunMobileSetupAction))]
    private async Task InstallMobileSimulatorRuntimeAsync() =>
        await RunMobileSetupActionAsync(context =>
            MobileHostReadiness.RunSimulatorRuntimeInstallAsync(
                context,
                new Progress<string>(line => MobileSetupActionProgress = line),
                _mobileSetupActionCancellation!.Token));

    /// <summary>
    /// Validation problems are returned as failure results rather than thrown, so the finally block
    /// in RunMobileSetupActionAsync shows their text as progress. The runtime comes from the last
    /// cached simulator report, which is why readiness must have been checked first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunMobileSetupAction))]
    private async Task CreateMobileSimulatorAsync(string deviceTypeIdentifier) =>
        await RunMobileSetupActionAsync(async context =>
        {
            if (string.IsNullOrWhiteSpace(deviceTypeIdentifier))
            {
                return MobileSetupActionResult.FailureResult("Choose a simulator model first.");
            }
            var runtime = SimulatorRuntimeIdentifierOf(
                _mobileHostReports.GetValueOrDefault(MobileExecutionTarget.IosSimulator));
            if (string.IsNullOrWhiteSpace(runtime))
            {
                return MobileSetupActionResult.FailureResult(
                    "Check readiness to detect the required iOS Simulator runtime first.");
            }
            return await MobileHostReadiness.CreateSimulatorAsync(
                context,
                deviceTypeIdentifier,
                "Studio iOS Simulator",
                runtime,
                new Progress<string>(line => MobileSetupActionProgress = line),
                _mobileSetupActionCancellation!.Token);
        });

    [RelayCommand(CanExecute = nameof(MobileSetupActionRunning))]
    private void CancelMobileSetupAction() =>
        _mobileSetupActionCancellation?.Cancel();

    /// <summary>
    /// At most one setup action runs at a time, since a live cancellation source disables both
    /// actions. Both actions also need a captured simulator context.
    /// </summary>
    private bool CanRunMobileSetupAction =>
        !_disposed && !MobileSetupActionRunning
        && _mobileHostContexts.ContainsKey(MobileExecutionTarget.IosSimulator);

    /// <summary>Full-host runtime identifier.</summary>
    internal static string SimulatorRuntimeIdentifierOf(
        MobileReadinessReport? report) =>
        report?.DetectedValues.GetValueOrDefault(
            "simulator.creationRuntime") ?? "";

    /// <summary>
    /// Runs one setup action against the simulator context and keeps the running flag, progress
    /// text and command states in step before and after it.
    /// </summary>
    private async Task RunMobileSetupActionAsync(
        Func<MobileOperationContext, Task<MobileSetupActionResult>> run)
    {
        if (!CanRunMobileSetupAction
            || !_mobileHostContexts.TryGetValue(
                MobileExecutionTarget.IosSimulator,
                out var context))
        {
            return;
        }
        // Creating the source flips the command states: install and create are disabled and cancel
        // is enabled once the notifications below fire.
        _mobileSetupActionCancellation = new CancellationTokenSource();
        MobileSetupActionProgress = "";
        OnPropertyChanged(nameof(MobileSetupActionRunning));
        InstallMobileSimulatorRuntimeCommand.NotifyCanExecuteChanged();
        CreateMobileSimulatorCommand.NotifyCanExecuteChanged();
        CancelMobileSetupActionCommand.NotifyCanExecuteChanged();
        MobileSetupActionResult? result = null;
        try
        {
            result = await run(context);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is expected; the finally block resets the UI.
        }
        finally
        {
            // Reset happens whether the action succeeds, fails or is cancelled; a failed result
            // leaves its FailureText as the progress text. Other exceptions still propagate after
            // this cleanup.
            _mobileSetupActionCancellation.Dispose();
            _mobileSetupActionCancellation = null;
            MobileSetupActionProgress = result is { Succeeded: false } ? result.FailureText : "";
            OnPropertyChanged(nameof(MobileSetupActionRunning));
            InstallMobileSimulatorRuntimeCommand.NotifyCanExecuteChanged();
            CreateMobileSimulatorCommand.NotifyCanExecuteChanged();
            CancelMobileSetupActionCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Prefers the view model's cached report and falls back to the coordinator's current one. It
    /// returns null when the target was never captured.
    /// </summary>
    internal IReadOnlyList<MobileSetupChecklistItem>? CurrentMobileSetupChecklist(
        MobileExecutionTarget target)
    {
        if (!_mobileHostContexts.TryGetValue(target, out var context))
        {
            return null;
        }
        return MobileSetupChecklist.FromReport(
            _mobileHostReports.GetValueOrDefault(target)
            ?? MobileHostReadiness.Current(context),
            MobileHostReadiness.Journey(context));
    }

    internal MobileReadinessReport? MobileSetupReportFor(MobileExecutionTarget target)
    {
        if (!_mobileHostContexts.TryGetValue(target, out var context))
        {
            return null;
        }
        return _mobileHostReports.GetValueOrDefault(target)
            ?? MobileHostReadiness.Current(context);
    }

    /// <summary>
    /// Uploads a new build first when the choice asks for one, then submits the review. A stored
    /// operation matching the pending upload ID, marked for App Review and already Processed, is
    /// reused without uploading again. SingleOrDefault throws if more than one stored operation
    /// matches.
    /// </summary>
    private async Task<MobileReviewResult> SubmitCapturedReviewAsync(
        MobileReviewChoice choice,
        MobileReviewChoice capturedChoice,
        MobilePublicationCapture capture,
        LicensedFeatureAuthorisation authorisation,
        Func<MobileExportWorkflowRequest, LicensedFeatureAuthorisation, CancellationToken, IProgress<string>, Task<MobileExportWorkflowResult>> exportRunner,
        Func<bool> isCurrent,
        IProgress<string> progress,
        CancellationToken ct)
    {
        var buildId = capturedChoice.BuildId;
        var version = capturedChoice.Version;
        if (capturedChoice.UploadNewBuild)
        {
            MobilePublicationOperation? processed = null;
            if (capturedChoice.PendingUploadId is { } id)
            {
                processed = new MobilePublicationStore(StudioPaths.AppDataDirectory)
                    .Operations(choice.Connection)
                    .SingleOrDefault(o => o.Id == id && o.ForAppReview && o.Phase == MobilePublicationPhase.Processed);
            }

            var upload = processed is not null
                ? new MobilePublicationResult(processed, false, false, processed.Message ?? "The captured build is processed.")
                : await MobilePublicationServices.Create(this).PublishAsync(
                    choice.Connection,
                    null,
                    capture,
                    authorisation,
                    exportRunner,
                    isCurrent,
                    progress,
                    ct,
                    capturedChoice.PendingUploadId,
                    capturedChoice.ProposedBuildNumber,
                    true);
            // An upload that has not reached Processed stops here with a resume hint, and no
            // review is submitted.
            if (upload.Operation.Phase != MobilePublicationPhase.Processed)
            {
                return new MobileReviewResult(
                    null,
                    upload.Message + " Reopen Publish > App Store Review to resume this exact captured upload.",
                    upload.ActionRequired);
            }
            // The build and version come from the processed upload, replacing any captured in the
            // choice.
            buildId = upload.Operation.BuildId;
            version = upload.Operation.MarketingVersion;
        }

        // A review needs an exact build; with none chosen and none uploaded, the method throws.
        if (buildId == null)
            throw new MobilePublishingException("Select an exact processed build before submitting for review.", false);

        return await MobilePublicationServices.CreateReview().PublishAsync(
            choice.Connection,
            version,
            buildId,
            capturedChoice.Listing,
            capturedChoice.Submit,
            isCurrent,
            progress,
            ct,
            capturedChoice.PendingReviewId);
    }

    /// <summary>
    /// An injected MobileExportRunner takes over when set. Otherwise a new MobileExportWorkflow
    /// tied to the current readiness coordinator runs the export.
    /// </summary>
    private Task<MobileExportWorkflowResult> RunMobileExportWorkflowAsync(
        MobileExportWorkflowRequest request,
        LicensedFeatureAuthorisation permission,
        CancellationToken cancellation,
        IProgress<string> output)
        => MobileExportRunner?.Invoke(request, permission, cancellation, output)
           ?? new MobileExportWorkflow(MobileHostReadiness, null, null).ExportAsync(request, permission, cancellation, output);
}
