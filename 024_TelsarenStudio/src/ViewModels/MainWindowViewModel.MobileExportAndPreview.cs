/*
 * Drives iOS build and publish for a mobile application project, and tracks the mobile target
 * selection, target readiness and Mobile Preview data reset. The export method guards against busy
 * or changed state and checks the licence. It then asks for export choices and validates them
 * against the build or publish purpose. Release destinations are sent to their publishing paths;
 * everything else runs the export workflow with a per-second elapsed status. Readiness reports are
 * cached per key of solution, project, target, "Debug" and "Run/Debug". A generation counter and
 * one cancellation source make sure only the newest check updates the cache.
 * NotifyMobilePreviewStates raises every dependent property change and command re-evaluation in
 * one place.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AvaloniaEdit.Document;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Profiler;
using Telsaren.Printing;
using Telsaren.Runtime.Packaging;
using Telsaren.StdLib;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Testing;
using MobileReadinessReport = Telsaren.Studio.Services.MobileReadinessReport;
using MobileReadinessState = Telsaren.Studio.Services.MobileReadinessState;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The finally block always clears the busy state and the cancellation source. It also opens
    /// mobile setup when the failure dialog asked for it.
    /// </summary>
    private async Task ExecuteMobileExportAsync(bool isPublish)
    {
        var label = isPublish ? "Publish" : "Build";
        // The lower-cased label makes the read-only prompt read "build the solution" or "publish
        // the solution". A busy build, run, test or data reset makes the command a no-op.
        if (IsBuilding || IsRunBusy || IsTesting || IsSelectedMobileDataResetting ||
            BlockReadOnlyMutation(label.ToLowerInvariant() + " the solution"))
        {
            return;
        }
        if (CurrentSolution is not { } solution ||
            ApplicationProject is not { } project ||
            project.Type != ProjectType.Mobile)
        {
            return;
        }

        // _buildCts exposes this run's source for cancellation elsewhere. The finally block clears
        // it only if it still refers to this source.
        using var cancellation = new CancellationTokenSource();
        _buildCts = cancellation;
        IsBuilding = true;
        var ct = cancellation.Token;
        // Progress<string> posts callbacks through the context captured when it is created, so a
        // report can arrive after the export has returned. This flag makes those late reports
        // ignored.
        var acceptingProgress = true;
        var openSetup = false;
        Telsaren.Studio.Services.MobileHost.MobileReadinessReport? setupReport = null;
        DispatcherTimer? elapsedTimer = null;
        // The export's later steps run only while the same solution and application project are open.
        bool ProjectStillOwnsBackgroundWork() =>
            !_disposed && ReferenceEquals(CurrentSolution, solution) && ReferenceEquals(ApplicationProject, project);
        try
        {
            BuildTitleText = $"{label} {project.Name}";
            BuildStatusText = "Checking licence...";
            var authorisation = await AuthoriseLicensedFeatureAsync(label);
            if (authorisation is null)
            {
                return;
            }
            ct.ThrowIfCancellationRequested();
            if (!ProjectStillOwnsBackgroundWork())
            {
                StatusText = $"{label} cancelled because the application changed";
                return;
            }
            // With no dialog handler, the selection is null and the export ends as cancelled.
            var selection = RequestMobileExportDialog is { } exportDialog
                ? await exportDialog(project, solution.FilePath, isPublish)
                : null;
            ct.ThrowIfCancellationRequested();
            if (selection is null)
            {
                StatusText = $"{label} cancelled";
                return;
            }
            if (!ProjectStillOwnsBackgroundWork())
            {
                StatusText = $"{label} cancelled because the application changed";
                return;
            }
            // Publish needs an App Store IPA in Release without debug capability. Build needs a
            // simulator or development-device app with no TestFlight or App Review destination.
            // For example, a Build with AppStoreIpa fails here.
            if (isPublish
                ? selection.Method != MobileExportMethod.AppStoreIpa ||
                  selection.Configuration != "Release" ||
                  selection.DebugCapability
                : selection.TestFlight is not null ||
                  selection.AppReview is not null ||
                  selection.Method is not (MobileExportMethod.SimulatorApp or MobileExportMethod.DevelopmentDeviceApp))
            {
                StatusText = $"{label} failed: mob.export.purpose.invalid";
                return;
            }
            BuildTitleText = $"{(isPublish ? "Publishing" : "Building")} {project.Name}...";
            BuildStatusText = "Preparing...";
            IsBuildProgressVisible = true;
            // Show the surface immediately while the solution
            // flush and artefact construction wait their turn.
            await Dispatcher.Yield(DispatcherPriority.Background);
            ct.ThrowIfCancellationRequested();

            // Pending edits are flushed before the export, so it reads the saved sources.
            FlushAllEdits();
            MobileHostReadiness.StudioXcodeDeveloperPath =
                _preferences.MobileHostXcodeDeveloperPath;
            MobileHostReadiness.StudioDotnetRoot =
                _preferences.MobileHostDotnetRoot;
            // Release-channel exports publish only through their explicitly
            // selected channel and never fall back to another destination.
            if (selection.AppReview is { } appReviewChoice)
            {
                // Picking both App Review and TestFlight throws. The general catch turns that into
                // a failure status, a diagnostic and the failure dialog.
                if (selection.TestFlight is not null)
                {
                    throw new MobilePublishingException(
                        "Select one explicit publication destination.");
                }
                await PublishMobileAppReviewAsync(
                    solution, project, selection, appReviewChoice, authorisation, ct);
                return;
            }
            if (selection.TestFlight is { } testFlightChoice)
            {
                await PublishMobileTestFlightAsync(
                    solution, project, selection, testFlightChoice, authorisation, ct);
                return;
            }

            // The returned generation is compared after the export to tell whether newer edits
            // began a background compilation in the meantime.
            var generation = InvalidateBackgroundCompilation();
            RemoveBuildDistributionWarningDiagnostic(true);
            ShowErrorsPanel();
            var request = new MobileExportWorkflowRequest(
                solution,
                project,
                selection.Method,
                selection.Configuration,
                selection.OutputDirectory(solution.FilePath, project.Name),
                selection.DebugCapability);
            var elapsed = Stopwatch.StartNew();
            var phase = "Preparing the iOS export";
            // The timer refreshes the text every second with the current phase. The phase variable
            // is shared with the progress callback through the closures. For example, 83 seconds
            // shows as "(elapsed 01:23)".
            elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            elapsedTimer.Tick += (_, _) =>
            {
                BuildStatusText = $"{phase} (elapsed {elapsed.Elapsed:mm\\:ss})";
            };
            elapsedTimer.Start();
            var progress = new Progress<string>(message =>
            {
                if (!acceptingProgress)
                {
                    return;
                }
                // Unrecognised worker messages leave the last friendly phase in place. They still
                // refresh the elapsed time.
                if (FriendlyMobileExportPhase(message) is { } friendlyPhase)
                {
                    phase = friendlyPhase;
                }
                BuildStatusText = $"{phase} (elapsed {elapsed.Elapsed:mm\\:ss})";
            });
            BuildStatusText = $"{phase} (elapsed {elapsed.Elapsed:mm\\:ss})";
            StatusText = $"{label}: {project.Name}";
            // A configured MobileExportRunner replaces the default export workflow.
            var result = MobileExportRunner is { } runner
                ? await runner(request, authorisation, ct, progress)
                : await new MobileExportWorkflow(MobileHostReadiness, null, null).ExportAsync(
                    request, authorisation, ct, progress);
            acceptingProgress = false;

            if (!ProjectStillOwnsBackgroundWork())
            {
                StatusText = $"{label} finished for {project.Name}; the application changed";
                return;
            }
            // Cancellation is checked after the ownership check, so a changed application takes
            // priority in the status.
            if (result.Cancelled || ct.IsCancellationRequested)
            {
                BuildStatusText = $"{label} cancelled";
                StatusText = BuildStatusText;
                return;
            }
            // Diagnostics are adopted only if no newer background compilation has begun. Otherwise
            // they are dropped and NotifySourceChanged is raised instead.
            var adoptDiagnostics = IsCurrentBackgroundCompilationGeneration(generation);
            if (adoptDiagnostics)
            {
                ReplaceAnalysisDiagnostics(
                    result.Succeeded
                        ? result.Diagnostics
                        : result.Diagnostics.Append(new CompilationError(
                            label, result.Native.FailureMessage ?? "Mobile export failed.",
                            string.Empty, 0, 0)
                            { Code = result.Native.FailureCode }));
            }
            else
            {
                NotifySourceChanged();
            }
            if (!result.Succeeded)
            {
                // The readiness report is kept so the finally block can open the matching setup
                // view.
                setupReport = result.Readiness;
                BuildStatusText = $"{label} failed: {result.Native.FailureCode}: {result.Native.FailureMessage}";
                StatusText = BuildStatusText;
                EndBuildProgress();
                if (RequestMobileOperationFailureDialog is { } operationFailureDialog)
                {
                    // The dialog's answer only sets openSetup. Setup is opened in the finally
                    // block, after the building state has been cleared.
                    openSetup = await operationFailureDialog(
                        project,
                        label,
                        MobileOperationFailure.FromExport(result));
                }
                return;
            }

            // The IPA path is preferred and the app bundle path is the fallback. The suffix marks
            // results whose diagnostics were not adopted.
            BuildStatusText = $"{label} successful" +
                (adoptDiagnostics ? string.Empty : " (captured before newer edits)") +
                $": {result.Native.IpaPath ?? result.Native.AppBundlePath}";
            StatusText = BuildStatusText;
            EndBuildProgress();
            if (RequestMobileExportResultsDialog is { } resultsDialog)
            {
                await resultsDialog(project, selection, result.Native);
            }
            if (_preferences.RevealBuildInExplorer)
            {
                RevealBuildOutput(request.OutputDirectory);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            BuildStatusText = $"{label} cancelled";
            StatusText = BuildStatusText;
        }
        catch (Exception exception)
        {
            acceptingProgress = false;
            EndBuildProgress();
            BuildStatusText = $"{label} failed: {exception.Message}";
            StatusText = BuildStatusText;
            if (ProjectStillOwnsBackgroundWork())
            {
                // A failed result with code "mob.export.failed" is built so the failure dialog
                // gets the same shape as a workflow failure.
                var failure = MobileExportWorkflowResult.Failed(
                    "mob.export.failed", exception.Message, null);
                // This path appends to the existing analysis errors, while a workflow result
                // replaces them.
                ReplaceAnalysisDiagnostics(
                    AnalysisErrors.Append(new CompilationError(
                        label, exception.Message, string.Empty, 0, 0)
                        { Code = failure.Native.FailureCode }).ToArray());
                ShowErrorsPanel();
                if (RequestMobileOperationFailureDialog is { } exportFailureDialog)
                {
                    _ = await exportFailureDialog(
                        project,
                        label,
                        MobileOperationFailure.FromExport(failure));
                }
            }
        }
        finally
        {
            acceptingProgress = false;
            elapsedTimer?.Stop();
            if (_buildCts == cancellation)
            {
                _buildCts = null;
            }
            EndBuildProgress();
            IsBuilding = false;
            if (openSetup && ProjectStillOwnsBackgroundWork())
            {
                // The export setup view is used only when the report names an export method and a
                // handler exists. Otherwise the general mobile setup opens.
                if (setupReport?.Context.ExportMethod is { } exportMethod &&
                    RequestOpenMobileExportSetup is { } openSetupReport)
                {
                    await openSetupReport(setupReport);
                }
                else if (RequestOpenMobileSetup is { } openSetupRequest)
                {
                    await openSetupRequest();
                }
            }
        }
    }

    /// <summary>
    /// Users should never have to infer success from an elapsed-time
    /// aggregate after Xcode finishes. Name each public export boundary
    /// separately while retaining the concealed worker's diagnostics.
    /// </summary>
    private static string? FriendlyMobileExportPhase(string message) => message switch
    {
        "Checking iOS export readiness..." =>
            "Checking the Mac’s iOS tools",
        "Checking the Mobile application..." or "Compiling the app..." =>
            "Checking your app",
        "Preparing the app package..." =>
            "Preparing the app package",
        "Building the app export..." =>
            "Creating the iOS app. A first build can take several minutes",
        "Building the App Store archive..." =>
            "Creating the App Store archive. A first build can take several minutes",
        "Assigning the app's unique executable UUID..." =>
            "Finishing the app",
        "Matching the app's dSYM UUIDs..." =>
            "Preparing crash-report symbols and finishing the export",
        "App and native symbols exported." or
        "App Store IPA and archive exported." =>
            "Export complete",
        _ => null
    };

    /// <summary>
    /// Reads and writes pass straight through to the run service's coordinator.
    /// </summary>
    internal MobilePreviewRunCoordinator MobilePreviewCoordinator
    {
        get => _runService.MobilePreviewCoordinator;
        set => _runService.MobilePreviewCoordinator = value;
    }

    /// <summary>
    /// A mobile application project that is not in the current solution's project list does not
    /// count.
    /// </summary>
    public bool HasMobileApplication =>
        ApplicationProject is { Type: ProjectType.Mobile } project &&
        (CurrentSolution?.Projects.Contains(project) ?? false);

    /// <summary>
    /// The reset key holds solution and project ids. Selecting another solution or project during a
    /// reset therefore reads false here, while the original pair stays blocked.
    /// </summary>
    private bool IsSelectedMobileDataResetting =>
        // A click may have replaced the selection before the worker is
        // cancelled. Bind the guard to the exact solution/project and keep
        // the state fail-closed until that worker exits and clears itself.
        _isResettingMobilePreviewData && CurrentMobileReadinessKey() is { } key &&
        _mobileResetKey is { } reset &&
        reset.SolutionId == key.SolutionId && reset.ProjectId == key.ProjectId;

    public bool CanSelectMobileTarget =>
        HasMobileApplication &&
        CanSelectApplicationProject &&
        !IsSelectedMobileDataResetting &&
        // Persisting SelectedTarget while owned build/test/signing code is
        // still running is a split-brain state: visible controls change,
        // but that code keeps the target value it captured at launch.
        // Require quiescence through the same gate used by Run and the
        // build/test/signing commands instead of blocking only Run.
        !MobileSetupActionRunning;

    /// <summary>
    /// Resetting is offered only when the Mobile Preview target is selected.
    /// </summary>
    public bool CanResetMobilePreviewData =>
        CanSelectMobileTarget && (SelectedMobileTargetState?.IsMobilePreviewSelected ?? false);

    public bool IsResettingMobilePreviewData => _isResettingMobilePreviewData;

    /// <summary>
    /// A stored target that is not a defined enum value gets an "Unavailable Mobile target" entry.
    /// This way the list always contains the selected target.
    /// </summary>
    public IReadOnlyList<MobileTargetOption> MobileTargetChoices
    {
        get
        {
            var state = SelectedMobileTargetState;
            return state is not null && !Enum.IsDefined(state.SelectedTarget)
                ? [.. PreviewTargetChoices,
                   new MobileTargetOption(state.SelectedTarget,
                       "Unavailable Mobile target")]
                : PreviewTargetChoices;
        }
    }

    /// <summary>
    /// First throws when nothing matches. The extra entry in MobileTargetChoices is what guarantees
    /// a match for an undefined stored target.
    /// </summary>
    public MobileTargetOption? SelectedMobileTargetOption =>
        HasMobileApplication
            ? MobileTargetChoices.First(
                option => option.Target == SelectedMobileTargetState!.SelectedTarget)
            : null;

    public bool IsMobilePreviewSelected =>
        SelectedMobileTargetState?.SelectedTarget == MobileExecutionTarget.MobilePreview;

    public bool IsMobileSimulatorSelected =>
        SelectedMobileTargetState?.SelectedTarget == MobileExecutionTarget.IosSimulator;

    public bool IsMobileDeviceSelected =>
        SelectedMobileTargetState?.SelectedTarget == MobileExecutionTarget.IosDevice;

    /// <summary>
    /// For simulator and device targets the host readiness text is shown. For Mobile Preview it is
    /// the cached report's message, or a prompt to recheck.
    /// </summary>
    public string MobilePreviewReadinessText =>
        SelectedMobileTargetState?.SelectedTarget != MobileExecutionTarget.MobilePreview
            ? MobileHostReadinessText
            : SelectedMobileReadiness?.Message ??
                "Recheck Mobile Preview before running this project.";

    internal MobileReadinessReport? SelectedMobileReadiness =>
        CurrentMobileReadinessKey() is { } key
            ? _mobileReadinessReports.GetValueOrDefault(key)
            : null;

    /// <summary>
    /// Prerequisite view, intentionally decoupled from the selected delivery
    /// target. Closing a simulator/device tab must not hide Mobile Preview
    /// evidence or make setup imply that the underlying organiser was closed.
    /// SelectedMobileReadiness remains the literal current target surface.
    /// </summary>
    internal MobileReadinessReport? MobilePreviewSetupReport =>
        CurrentMobileReadinessKey() is { } key
            ? _mobileReadinessReports.GetValueOrDefault(
                key with { Target = MobileExecutionTarget.MobilePreview })
            : null;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a simulator or device that is ready is enough. Preview
    /// needs a ready report from this Studio session, checked no more than seven days ago; a check
    /// eight days old fails.
    /// </summary>
    private bool IsSelectedMobileReady =>
        IsSelectedSimulatorReady || IsSelectedDeviceReady || SelectedMobileTargetState?.SelectedTarget is
            MobileExecutionTarget.MobilePreview && SelectedMobileReadiness is
            { IsReady: true, StudioSessionId: var session } report &&
            session == MobilePreviewReadiness.SessionId &&
            DateTimeOffset.UtcNow - report.LastCheckUtc <=
                TimeSpan.FromDays(7);

    /// <summary>
    /// The key fixes configuration to "Debug" and purpose to "Run/Debug". Null means there is no
    /// mobile application in the current solution.
    /// </summary>
    private MobileReadinessKey? CurrentMobileReadinessKey()
    {
        if (CurrentSolution is null ||
            ApplicationProject is not { Type: ProjectType.Mobile } project ||
            !CurrentSolution.Projects.Contains(project))
        {
            return null;
        }
        return new MobileReadinessKey(
            Guid.Parse(CurrentSolution.Id), Guid.Parse(project.Id),
            GetMobileTargetState(project).SelectedTarget, "Debug",
            "Run/Debug");
    }

    [RelayCommand(CanExecute = nameof(CanSelectMobileTarget))]
    private void SelectMobileExecutionTarget(MobileExecutionTarget target)
    {
        // The body repeats the CanExecute check. Undefined targets and re-selecting the current
        // target change nothing.
        if (!CanSelectMobileTarget ||
            !Enum.IsDefined(target) ||
            ApplicationProject is not { } project)
        {
            return;
        }

        var state = GetMobileTargetState(project);
        if (state.SelectedTarget == target)
        {
            return;
        }

        state.SelectedTarget = target;
        // The new target is saved straight away through SaveMobileTargetState.
        SaveMobileTargetState(project, state);
    }

    /// <summary>
    /// Start or cancel verification for the current target-scoped key.
    /// Preview keys check the preview runtime; simulator and device keys
    /// evaluate the mobile host instead.
    /// </summary>
    internal Task RefreshMobilePreviewReadinessAsync(
        bool forceRecheck = false, MobileReadinessKey? overrideKey = null)
    {
        // The generation is raised before the previous check is cancelled, so its result can no
        // longer pass the generation test in Apply.
        var generation = ++_mobileReadinessGeneration;
        _mobileReadinessCancellation?.Cancel();
        _mobileReadinessCancellation?.Dispose();
        _mobileReadinessCancellation = null;
        // After disposal the previous check is still cancelled, but no new one starts.
        if (_disposed)
        {
            return Task.CompletedTask;
        }
        // overrideKey lets a caller check a key other than the current selection.
        var key = overrideKey ?? CurrentMobileReadinessKey();
        if (key is null)
        {
            NotifyMobilePreviewStates();
            return Task.CompletedTask;
        }
        // Solution and project are captured so Apply can discard results if either has changed by
        // the time the check finishes.
        var solution = CurrentSolution;
        var project = ApplicationProject;
        var cancellation = new CancellationTokenSource();
        _mobileReadinessCancellation = cancellation;
        if (key.Target != MobileExecutionTarget.MobilePreview)
        {
            return EvaluateMobileHostReadinessAsync(
                key, forceRecheck, generation, solution, project, cancellation);
        }
        return RefreshPreviewRuntimeReadinessAsync(
            key, generation, solution, project, cancellation);
    }

    private async Task RefreshPreviewRuntimeReadinessAsync(
        MobileReadinessKey key, long generation, TelsarenSolution? solution,
        TelsarenProject? project, CancellationTokenSource cancellation)
    {
        // A Checking placeholder is cached and announced before evaluation, so the toolbar leaves
        // its earlier text at once.
        _mobileReadinessReports[key] = new MobileReadinessReport(
            key, MobileReadinessState.Checking, null,
            "Checking Mobile Preview...", DateTimeOffset.UtcNow,
            MobilePreviewReadiness.SessionId,
            string.Empty, null, "bundled-preview-v1", null,
            "Preview runtime validation", string.Empty, string.Empty,
            string.Empty, string.Empty);
        NotifyMobilePreviewStates();
        var report = await MobilePreviewReadiness.EvaluateAsync(key, cancellation.Token);
        // The result is applied on the UI thread, whichever thread the evaluation resumes on.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            await Dispatcher.UIThread.InvokeAsync(Apply);
        }
        else
        {
            Apply();
        }

        void Apply()
        {
            // The report is stored only if no newer refresh or cancel has happened and the same
            // solution, project and target key are still current.
            if (generation == _mobileReadinessGeneration &&
                ReferenceEquals(solution, CurrentSolution) &&
                ReferenceEquals(project, ApplicationProject) &&
                CurrentMobileReadinessKey() == key)
            {
                _mobileReadinessReports[key] = report;
                NotifyMobilePreviewStates();
            }
        }
        // If a newer refresh has replaced the field, that refresh already cancelled and disposed
        // this source. So only the current owner disposes it here.
        if (ReferenceEquals(_mobileReadinessCancellation, cancellation))
        {
            _mobileReadinessCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Raises change notifications for every mobile-dependent property and re-evaluates the mobile
    /// commands, so all bound controls refresh together.
    /// </summary>
    private void NotifyMobilePreviewStates()
    {
        foreach (var name in new[]
        {
            nameof(HasMobileApplication), nameof(MobileTargetChoices),
            nameof(SelectedMobileTargetOption), nameof(SelectedMobileTargetValue),
            nameof(MobileSimulatorSelectionScope), nameof(MobileSimulatorChoices),
            nameof(SelectedMobileSimulatorId), nameof(MobileSimulatorPlaceholder),
            nameof(CanSelectMobileSimulator),
            nameof(MobileDeviceChoices), nameof(SelectedMobileDeviceUdid),
            nameof(MobileDevicePlaceholder), nameof(CanSelectMobileDevice),
            nameof(IsProfileToolbarVisible),
            nameof(IsPublishToolbarVisible),
            // Revisions change every visible state from "Recheck" to
            // Verifying, then ready/error. Cancellation/reset must not be
            // able to leave the toolbar on the old explanatory prose.
            nameof(MobilePreviewReadinessText), nameof(IsMobilePreviewSelected),
            nameof(IsMobileSimulatorSelected), nameof(IsMobileDeviceSelected),
            nameof(SelectedMobileHostReport), nameof(MobileHostCatalogueStatus),
            nameof(MobileHostReadinessText),
            nameof(CanSelectMobileTarget), nameof(CanResetMobilePreviewData),
            nameof(IsResettingMobilePreviewData), nameof(CanRun),
            nameof(CanUseRunToolbar), nameof(RunToolbarToolTip),
            nameof(CanSelectApplicationProject)
        })
        {
            OnPropertyChanged(name);
        }
        NotifyBuildPublishStatesChanged();
        SelectMobileExecutionTargetCommand.NotifyCanExecuteChanged();
        ResetMobilePreviewDataCommand.NotifyCanExecuteChanged();
        OpenMobileSetupCommand.NotifyCanExecuteChanged();
        SelectMobileHostXcodeCommand.NotifyCanExecuteChanged();
        ClearMobileHostXcodeChoiceCommand.NotifyCanExecuteChanged();
        SelectMobileHostDotnetCommand.NotifyCanExecuteChanged();
        ClearMobileHostDotnetChoiceCommand.NotifyCanExecuteChanged();
        SelectMobileSimulatorCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every property change passes through here. Re-raising CanSelectMobileTarget and the others
    /// calls this override again, but those names match neither branch, so it does not loop.
    /// </summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
    {
        base.OnPropertyChanged(args);
        NotifySolutionIdeScriptAvailabilityChanged(args);
        if (args.PropertyName == nameof(CanRun))
        {
            RunCommand.NotifyCanExecuteChanged();
        }
        if (args.PropertyName == nameof(CanSelectApplicationProject))
        {
            // CanSelectMobileTarget includes CanSelectApplicationProject, so
            // the composed consumers get one explicit invalidation and
            // protected, blocked, committing, and post-run/reset states
            // disable promptly.
            OnPropertyChanged(nameof(CanSelectMobileTarget));
            OnPropertyChanged(nameof(CanSelectMobileSimulator));
            OnPropertyChanged(nameof(CanResetMobilePreviewData));
            SelectMobileExecutionTargetCommand.NotifyCanExecuteChanged();
            ResetMobilePreviewDataCommand.NotifyCanExecuteChanged();
            SelectMobileHostDotnetCommand.NotifyCanExecuteChanged();
            ClearMobileHostDotnetChoiceCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The generation is raised so a check still in flight is discarded when it reaches Apply.
    /// </summary>
    private void CancelMobilePreviewReadiness()
    {
        _mobileReadinessGeneration++;
        _mobileReadinessCancellation?.Cancel();
        _mobileReadinessCancellation?.Dispose();
        _mobileReadinessCancellation = null;
    }

    [RelayCommand(CanExecute = nameof(CanResetMobilePreviewData))]
    private async Task ResetMobilePreviewDataAsync()
    {
        if (!CanResetMobilePreviewData ||
            CurrentSolution is not { } solution ||
            ApplicationProject is not { } project ||
            RequestResetMobilePreviewDataConfirmation is null)
        {
            return;
        }
        var request = new MobilePreviewResetConfirmation(
            project.Name, Guid.Parse(solution.Id), Guid.Parse(project.Id));
        // The resetting flag is set before the confirmation dialog, so target selection and reset
        // stay disabled while the dialog is open.
        _mobileResetKey = CurrentMobileReadinessKey();
        _isResettingMobilePreviewData = true;
        NotifyMobilePreviewStates();
        try
        {
            var confirmed = await RequestResetMobilePreviewDataConfirmation(request);
            // After confirmation, ownership, the Preview target and the busy state are checked
            // again, because any of them may have changed during the dialog.
            if (!confirmed || _disposed ||
                !ReferenceEquals(solution, CurrentSolution) ||
                !ReferenceEquals(project, ApplicationProject) ||
                GetMobileTargetState(project).SelectedTarget !=
                    Telsaren.Studio.Models.MobileDesigner.MobileExecutionTarget.MobilePreview ||
                IsRunBusy || IsBuilding || IsTesting)
            {
                return;
            }
            // The reset runs on a thread-pool thread, using the ids captured in the request.
            await Task.Run(() => MobilePreviewData.Reset(
                request.SolutionId, request.ProjectId));
            // Status is reported only if the same solution and project are still open.
            if (ReferenceEquals(solution, CurrentSolution) &&
                ReferenceEquals(project, ApplicationProject))
            {
                StatusText = $"Reset Mobile Preview data for '{project.Name}'.";
            }
        }
        catch (Exception exception)
        {
            if (ReferenceEquals(solution, CurrentSolution) &&
                ReferenceEquals(project, ApplicationProject))
            {
                StatusText = $"Could not reset Mobile Preview data for '{project.Name}': " +
                    exception.Message;
            }
        }
        finally
        {
            // The flag and key are cleared on every path. Notifications are skipped once the view
            // model is disposed.
            _isResettingMobilePreviewData = false;
            _mobileResetKey = null;
            if (!_disposed)
            {
                NotifyMobilePreviewStates();
            }
        }
    }

    /// <summary>
    /// A settable delegate with the publication's signature: choice, capture, authorisation, a bool
    /// predicate, progress and a cancellation token.
    /// </summary>
    internal Func<
        MobilePublicationChoice, MobilePublicationCapture,
        LicensedFeatureAuthorisation, Func<bool>, IProgress<string>,
        CancellationToken, Task<MobilePublicationResult>>? MobilePublicationRunner
    { get; set; }
}
