/*
 * Runs the solution's application project against a local or remote run target and drives the IDE
 * through the whole run lifecycle. RunWithTargetAsync commits pending edits, checks guards, takes
 * an interactive-debugger lease and opens a run session tied to its own cancellation token. For
 * native mobile runs it also authorises a licensed feature. It then probes remote capabilities,
 * compiles, and builds worker deployment artefacts on background threads. After each await it
 * re-checks the run session, the selected target, the background-compilation generation and the
 * mobile readiness key, and abandons the run through FinishRun when any of them has changed. It
 * then wires a debug session, hands the run to one of the run service entry points, publishes
 * errors, unsubscribes handlers, disposes the session, resets the debug panes and removes the
 * Debugger tab.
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
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Avalonia.Media;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Serves both Run and Run Remotely. Exits before the run session begins simply return. Every
    /// exit after BeginRunSession calls FinishRun, so the busy state is always released. The
    /// debugger lease is disposed by its using declaration on every path once it has been acquired.
    /// </summary>
    private async Task RunWithTargetAsync(RunTargetItem runTarget)
    {
        // The && short-circuits, so RejectMobileOperation is consulted only for remote targets; a
        // true result blocks the run before anything else happens.
        if (runTarget.IsRemote && RejectMobileOperation("Run Remotely"))
            return;
        // Flush every pending project-level IDE edit before the compile
        // + project-definition snapshot below.
        if (!FlushProjectEditorEdits()) return;
        // Flush BEFORE the guards so a click during a background run can't
        // strand pending edits on a soon-to-be-stale tab.
        FlushAllEdits();
        // These guards come after both flushes on purpose: edits are still committed when the
        // click is ignored because a run or build is already in progress.
        if (IsRunBusy || IsBuilding) return;
        if (CurrentSolution is null || ApplicationProject is null)
        {
            StatusText = "Nothing to run";
            return;
        }
        // The solution and project are captured in locals so that later awaits keep working on the
        // same objects; the ReferenceEquals checks after those awaits use the locals to detect
        // that the user switched solution or application project in the meantime.
        var solution = CurrentSolution;

        var project = ApplicationProject;
        // Only mobile projects carry a readiness snapshot. For all other project types it stays
        // null, and the revalidation after compiling is skipped.
        Telsaren.Studio.Services.MobileReadinessReport? mobileReadiness = project.Type == ProjectType.Mobile
            ? SelectedMobileReadiness
            : null;
        // A mobile project needs its selected target to be ready and not in the middle of a data
        // reset. Otherwise the readiness text is shown and nothing is started.
        if (project.Type == ProjectType.Mobile &&
            (!IsSelectedMobileReady || IsSelectedMobileDataResetting))
        {
            StatusText = $"Mobile project '{project.Name}': {MobilePreviewReadinessText}";
            return;
        }
        MobilePreviewRunRequest? mobileRequest = null;
        MobileSimulatorRunRequest? simulatorRequest = null;
        // Native runs cover both the simulator and a physical device; the simulator-named request
        // and session types below are used for either.
        bool isSimulatorRun = project.Type == ProjectType.Mobile &&
            (IsMobileSimulatorSelected || IsMobileDeviceSelected);
        string? nativeRunKey = isSimulatorRun
            ? CurrentMobileReadinessKey()
            : null;
        string? nativeTargetId = IsMobileDeviceSelected
            ? SelectedMobileDeviceUdid
            : SelectedMobileSimulatorId;
        MobileReleaseConfiguration? nativeConfiguration = isSimulatorRun
            ? SelectedMobileHostReport?.Context.Configuration
            : null;
        using MobilePreviewScenarioBinding? mobileScenario =
            project.Type == ProjectType.Mobile && IsMobilePreviewSelected
                ? new MobilePreviewScenarioBinding(this, project)
                : null;

        // The resolved backend decides which capability probe runs, whether the precheck must
        // produce a Function or a Programme, and whether a runtime image gets compiled. Its
        // LogMessage is the first line written to the terminal.
        var runBackend = _runService.ResolveBackend(project);
        // The missing-plugin check is limited to this single project and runs before any lease or
        // run session exists.
        if (await BlockWhenProjectPluginsMissingAsync(solution, [project], "Run"))
            return;

        var debuggerKind = runTarget.IsRemote
            ? InteractiveDebuggerKind.RemoteRun
            : InteractiveDebuggerKind.Run;
        // Only one interactive debugger kind may be active at a time. When another kind holds the
        // coordinator, the status names it, falling back to "another debugger", and the run ends
        // with no run state created.
        if (!_interactiveDebuggerCoordinator.TryAcquire(debuggerKind, out var debuggerLease, out var activeKind))
        {
            StatusText =
                $"Cannot run the application while {activeKind?.ToDisplayName() ?? "another debugger"} is active.";
            return;
        }
        using IInteractiveDebuggerLease? debuggerLeaseScope = debuggerLease;

        // The returned generation is compared again after the compile. Edits made while the build
        // is running bump the generation, so this run's diagnostics are treated as superseded
        // rather than published.
        long runGeneration = InvalidateBackgroundCompilation();
        // The token source is also stored in _cts, but this method keeps using its local token, so
        // later runs that replace _cts do not affect this run's checks.
        var runCts = new CancellationTokenSource();
        _cts = runCts;
        var runToken = runCts.Token;
        _currentRunTarget = runTarget;
        // Every output callback below captures this id, and IsActiveRunSession and
        // CurrentRunSessionActive compare against it, so continuations and output from an
        // abandoned run are dropped.
        long runSessionId = BeginRunSession();
        SetActiveWebAppLaunchUrl(null);
        IsPreparingRun = true;

        // Native runs need a licence check first. Cancellation shows Stopped, any other exception
        // shows its message, and a null authorisation ends the run without changing the status
        // here.
        LicensedFeatureAuthorisation? nativeAuthorisation = null;
        if (isSimulatorRun)
        {
            try
            {
                StatusText = "Checking licence for native iOS Run/Debug...";
                nativeAuthorisation = await AuthoriseLicensedFeatureAsync(
                    "Native iOS Run/Debug",
                    runToken);
                // Catches a cancel that was requested while the authorisation await still
                // completed normally.
                runToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (runToken.IsCancellationRequested)
            {
                StatusText = "Stopped";
                FinishRun();
                return;
            }
            catch (Exception ex)
            {
                StatusText = $"Native iOS Run/Debug failed: {ex.Message}";
                FinishRun();
                return;
            }
            if (nativeAuthorisation == null)
            {
                FinishRun();
                return;
            }
            // The licence await can take time, during which the user may pick another target or a
            // newer run session may begin; either case abandons this run.
            if (!IsCurrentRunTarget(runTarget) || !IsActiveRunSession(runSessionId))
            {
                StatusText = "Native iOS Run/Debug cancelled because the selected project or target changed.";
                FinishRun();
                return;
            }
        }
        RunTitleText = $"Running {project.Name}...";
        RunStatusText = "Compiling project...";
        StatusText = "Compiling project...";

        // The compilation yields the sources plus a map back to the raw per-file text and nested
        // segments. All three are reused for adjusting error lines, for publishing diagnostics and
        // for routing debug tokens.
        var compilation = solution.GetCompilationSourcesWithMap(project);
        var sources = compilation.Sources;
        var rawSources = compilation.RawSourceByFile;
        var nestedSegments = compilation.NestedSegments;

        // Cache raw sources for lazy nested per-file recompilation on step.
        _latestSources = sources;
        _latestRawSources = rawSources;
        _latestNestedSegments = nestedSegments;

        // Probe the remote peer's capabilities BEFORE compiling, so the
        // compile targets what the peer can run. Null for local runs.
        Telsaren.DebugProtocol.DeploymentCapabilities? remotePluginCapabilities = null;
        Telsaren.DebugProtocol.WebDeploymentCapabilities? remoteWebCapabilities = null;
        MultiFileCompiler.CompileResult preCheck;
        WorkerDeploymentBuilder.BuildResult workerDeployment;
        try
        {
            // Web projects first probe web capabilities and take the runtime capabilities from
            // them. Otherwise, or when that probe has no Runtime, the probe follows the backend:
            // compiled probe for the Compiled backend, plugin probe when execution plugins exist,
            // and the try probe otherwise. Local runs leave both values null.
            if (runTarget.IsRemote && runTarget.Remote is { } probeTarget)
            {
                if (project.Type == ProjectType.Web)
                    remoteWebCapabilities = await RunService.ProbeRemoteWebCapabilitiesAsync(
                        probeTarget.Host,
                        probeTarget.Port,
                        runToken);
                remotePluginCapabilities = remoteWebCapabilities?.Runtime ??
                                          (runBackend.Backend == OperationBackend.Compiled
                    ? await RunService.ProbeRemoteCompiledCapabilitiesAsync(
                        probeTarget.Host,
                        probeTarget.Port,
                        runToken)
                    : HasExecutionPlugins(solution, project)
                        ? await RunService.ProbeRemotePluginCapabilitiesAsync(
                            probeTarget.Host,
                            probeTarget.Port,
                            runToken)
                        : await RunService.TryProbeRemoteTargetCapabilitiesAsync(
                            probeTarget.Host,
                            probeTarget.Port,
                            runToken));
            }

            // The artefact set must match the execution OS.
            var runTargetOS = runTarget.IsRemote
                ? BuildTargetInfo.GetRemoteTargetOS(remotePluginCapabilities)
                : BuildTargetInfo.GetLocalTargetOS();
            // Compiling runs on the thread pool with the run token; cancellation and any exception
            // thrown inside are handled by the catch blocks below.
            preCheck = await Task.Run(() => solution.CompileAll(project, runToken, runTargetOS), runToken);

            // Worker artefacts are built for the peer's runtime platform and architecture taken
            // from the probed capabilities; local runs pass null capabilities.
            Func<WorkerDeploymentBuilder.BuildResult> workerDeploymentBuild = () => WorkerDeploymentBuilder.Build(
                solution,
                project,
                runToken,
                runtimePlatform: BuildTargetInfo.PeerRuntimePlatform(remotePluginCapabilities),
                runtimeArchitecture: BuildTargetInfo.PeerRuntimeArchitecture(remotePluginCapabilities));
            workerDeployment = await Task.Run(workerDeploymentBuild, runToken);
        }
        catch (OperationCanceledException) when (runToken.IsCancellationRequested)
        {
            StatusText = "Stopped";
            FinishRun();
            return;
        }
        catch (Exception ex)
        {
            StatusText = $"Run failed: {ex.Message}";
            FinishRun();
            return;
        }

        // Catches a Stop that arrived after both builds finished, before any diagnostics are
        // published.
        if (runToken.IsCancellationRequested)
        {
            StatusText = "Stopped";
            FinishRun();
            return;
        }
        // For mobile runs, a change of solution, application project or readiness key during the
        // compile ends the run without a status message.
        if (mobileReadiness is not null &&
            (!ReferenceEquals(solution, CurrentSolution) ||
             !ReferenceEquals(project, ApplicationProject) ||
             mobileReadiness.Key != CurrentMobileReadinessKey()))
        {
            FinishRun();
            return;
        }

        // Adjust dep error lines to use current file content instead of original saved content
        var depErrors = AdjustErrorDisplayLines(preCheck.Errors
            .Concat(preCheck.Warnings ?? [])
            .Concat(workerDeployment.Errors)
            .Concat(workerDeployment.Warnings)
            .ToList(),
            rawSources, nestedSegments);
        int depErrorCount = depErrors.Count(diagnostic =>
            diagnostic.Severity == DiagnosticSeverity.Error);
        // When the generation moved on during the compile, these diagnostics describe stale text
        // and are not published. After FinishRun the source change is signalled again.
        if (!IsCurrentBackgroundCompilationGeneration(runGeneration))
        {
            StatusText = "Run superseded by newer edits";
            FinishRun();
            NotifySourceChanged();
            return;
        }
        ReplaceAnalysisDiagnostics(depErrors, rawSources);

        if (depErrorCount > 0)
        {
            // The count is pluralised: 1 gives "Compile Error (1 error)" and 3 gives "Compile
            // Error (3 errors)". Panel index 1 shows the problem list, and the first filtered
            // error is selected.
            StatusText = $"Compile Error ({depErrorCount} error{(depErrorCount == 1 ? "" : "s")})";
            SelectedBottomPanelIndex = 1;
            if (IsBottomPanelCollapsed) IsBottomPanelCollapsed = false;
            if (FilteredAnalysisErrors.Count > 0) SelectedAnalysisError = FilteredAnalysisErrors[0];
            FinishRun();
            return;
        }

        // The interpreted backend needs a Function. The compiled backend can go on without a
        // Function as long as a Programme exists. Example: compiled with no Function but a
        // Programme passes; interpreted with no Function fails.
        if (preCheck.Function is null &&
            (runBackend.Backend == OperationBackend.Interpreted || preCheck.Programme is null))
        {
            StatusText = "Compile Error";
            FinishRun();
            return;
        }

        // Readiness is revalidated after the compile because it may have changed during the build.
        // The fresh report is cached under its key and preview states are notified before the
        // generation check.
        if (mobileReadiness is not null)
        {
            var currentReadiness = await MobilePreviewReadiness.RevalidateAsync(
                mobileReadiness,
                runToken);
            if (runToken.IsCancellationRequested)
            {
                StatusText = "Stopped";
                FinishRun();
                return;
            }
            if (!ReferenceEquals(solution, CurrentSolution) ||
                !ReferenceEquals(project, ApplicationProject) ||
                currentReadiness.Key != CurrentMobileReadinessKey() ||
                !IsActiveRunSession(runSessionId))
            {
                FinishRun();
                return;
            }
            _mobileReadinessReports[currentReadiness.Key] = currentReadiness;
            NotifyMobilePreviewStates();
            if (!IsCurrentBackgroundCompilationGeneration(runGeneration))
            {
                StatusText = "Run superseded by newer edits";
                FinishRun();
                NotifySourceChanged();
                return;
            }
            // A missing manifest is reported with its own coded message instead of the readiness
            // message, even when readiness is fine.
            if (!currentReadiness.IsReady || compilation.MobileManifest is null)
            {
                StatusText = $"Mobile project '{project.Name}': " +
                    (compilation.MobileManifest is null
                        ? "mob.build.compile.failed: compilation did not produce a Mobile manifest."
                        : currentReadiness.Message);
                FinishRun();
                return;
            }

            // The preview request is built from the revalidated key, the compiled manifest and the
            // host. It includes the scenario feed only when a preview scenario binding exists.
            mobileRequest = new MobilePreviewRunRequest(
                currentReadiness.Key.SolutionId,
                currentReadiness.Key.ProjectId,
                compilation.MobileManifest,
                currentReadiness.Key.Target,
                currentReadiness.Host,
                mobileScenario?.Feed);
        }

        if (isSimulatorRun)
        {
            try
            {
                // WaitAsync bounds the readiness refresh by the run token, so Stop cancels the
                // wait even if the refresh itself keeps running.
                await RefreshMobilePreviewReadinessAsync().WaitAsync(runToken);
            }
            catch (OperationCanceledException) when (runToken.IsCancellationRequested)
            {
                StatusText = "Stopped";
                FinishRun();
                return;
            }
            // The refresh await can take time, so the target, the session and the compile
            // generation are all checked again; any change ends the run without a message.
            if (!IsCurrentRunTarget(runTarget) ||
                !IsActiveRunSession(runSessionId) ||
                !IsCurrentBackgroundCompilationGeneration(runGeneration))
            {
                FinishRun();
                return;
            }
            var exportErrors = MobileExportSettingsValidator.Validate(
                solution,
                project);
            // Only the first export validation error is shown, as "code: message".
            if (exportErrors.Count > 0)
            {
                StatusText = $"Mobile project '{project.Name}': " +
                    $"{exportErrors[0].Code}: {exportErrors[0].Message}";
                FinishRun();
                return;
            }
            if (compilation.MobileManifest is { } nativeManifest)
                simulatorRequest = CaptureNativeRun(nativeManifest, project, nativeAuthorisation);
            // A null request, whether from a missing manifest or from CaptureNativeRun, ends the
            // run with the host readiness text. The host report is captured before FinishRun. The
            // ProviderUnavailable and UnsupportedPlatform states are additionally presented
            // afterwards.
            if (simulatorRequest is null)
            {
                StatusText =
                    $"Mobile project '{project.Name}': {MobileHostReadinessText}";
                var hostReport = SelectedMobileHostReport;
                FinishRun();
                if (hostReport?.State is
                    MobileReadinessState.ProviderUnavailable or
                        MobileReadinessState.UnsupportedPlatform)
                {
                    await PresentMobileRunReadinessFailureAsync(solution, project, hostReport);
                }
                return;
            }
        }

        // Pipeline proved good; now clear terminal for actual run output.
        IsPaused = false;
        // From here on the run is committed. Panel 0 (terminal) opens for command-line projects
        // and panel 2 for every other type; the debug panes, targets and paused location are
        // reset.
        CanStep = false;
        ClearTerminal?.Invoke();
        bool showTerminalForRun = project.Type == ProjectType.CommandLine;
        WriteTerminalOutput?.Invoke(runBackend.LogMessage + "\n");
        BeginDebugRunBottomPanelSession(showTerminalForRun ? 0 : 2);
        RunStatusText = "Preparing runtime...";
        StatusText = "Preparing runtime...";
        ErrorCount = 0;
        CallStack.Clear();
        DebugTargets.Clear();
        SelectedDebugTarget = null;
        OnPropertyChanged(nameof(HasMultipleDebugTargets));
        Locals.Clear();
        IsDebugSnapshotStale = false;
        CurrentPausedLine = null;
        CurrentPausedFile = null;
        ClearDebugCodeView();

        // Create a Debugger tab alongside the runtime window
        DebuggerTab = new DebuggerTabViewModel();
        // A fresh Debugger tab is opened for each run and removed during teardown at the end of
        // this method.
        OpenTabs.Add(DebuggerTab);

        // ── Wire up debug session (local or remote) ──

        bool isRemoteRun = runTarget.IsRemote;
        // Remote runs, the compiled backend and Web, WorkerServer and Mobile projects need the
        // managed runtime, and execution plugins also force out-of-process. Example: a local
        // interpreted CommandLine project without plugins runs in-process.
        bool requiresManagedRuntime = isRemoteRun ||
            runBackend.Backend == OperationBackend.Compiled ||
            project.Type == ProjectType.Web ||
            project.Type == ProjectType.WorkerServer ||
            project.Type == ProjectType.Mobile;
        bool isOutOfProcess = requiresManagedRuntime || HasExecutionPlugins(solution, project);

        // Build effective runtime settings BEFORE creating execution sessions.
        var effectiveBuildSettings = CreateEffectiveBuildSettings(project);

        // Take snapshots AFTER all UI-thread guards (IsBusy etc.) so
        // toggling a BP during an async build won't leak into this run.
        var breakpointSnapshot = CreateBreakpointSnapshot();
        // The watchpoint specs, the break-on-exception flag and the pending run-to-cursor are read
        // once here; later changes do not reach this run.
        var watchpointSnapshot = CreateWatchpointSpecs();
        bool breakOnException = BreakOnException;
        var pendingRunToCursor = ConsumePendingRunToCursor();

        // Declare attachment vars up front so the teardown below can unsubscribe.
        RemoteDebugSession? remoteSession = null;
        // These handler variables are filled by the wiring callbacks so that teardown can
        // unsubscribe the exact delegate instances that were subscribed.
        IDebugSession? wiredDebugSession = null;
        IDebugOutputSession? wiredOutputSession = null;
        IDebugSessionMultiTarget? wiredMultiTargetSession = null;
        Action<PausedEventArgs>? pausedHandler = null;
        Action? resumedHandler = null;
        Action<IReadOnlyList<LocalVariableInfo>>? localsReceivedHandler = null;
        Action<string, bool>? outputReceivedHandler = null;
        Action<IReadOnlyList<DebugTargetInfo>>? debugTargetsChangedHandler = null;
        Action<RuntimeExceptionSnapshot>? runtimeErrorHandler = null;

        // Created per session id; it is flushed before the run state is cleared at the end.
        var outputBatcher = CreateRunOutputBatcher(runSessionId);
        // Local out-of-process runs get a new RemoteDebugSession. Local native runs get a session
        // from the MobileSimulatorDebugSessionCreate override or the default factory. Local
        // in-process runs wrap the shared _debugger. Remote runs create no session here; the run
        // service hands one back through its session callback.
        if (!isRemoteRun && isOutOfProcess && !isSimulatorRun)
        {
            // Out-of-process images spawn as their own OS process and are
            // debugged through a remote session.
            remoteSession = new RemoteDebugSession();
            _debugSession = remoteSession;
        }
        else if (!isRemoteRun && isSimulatorRun)
        {
            var launch = (MobileSimulatorDebugSessionCreate ??
                          MobileSimulatorDebugSession.Create)(
                preCheck.Function,
                effectiveBuildSettings,
                project.Metadata,
                simulatorRequest!);
            // The factory also returns the request to launch with, which replaces the captured
            // simulator request.
            remoteSession = launch.Session;
            simulatorRequest = launch.Request;
            _debugSession = remoteSession;
        }
        else if (!isRemoteRun && !isSimulatorRun)
        {
            _debugSession = new InProcessDebugSession(_debugger);
        }

        var sessionToWire = _debugSession;
        if (sessionToWire is not null)
        {
            // The core wiring reports back the session it subscribed to and the handler instances
            // it used, which are kept for teardown.
            WireCoreCallbacks(
                sessionToWire,
                rawSources,
                compilation,
                solution,
                project,
                value =>
                {
                    wiredDebugSession = value.Session;
                    pausedHandler = value.Paused;
                    resumedHandler = value.Resumed;
                    localsReceivedHandler = value.LocalsReceived;
                    debugTargetsChangedHandler = value.DebugTargetsChanged;
                });
            // Output wiring applies only to sessions that implement IDebugOutputSession. The
            // compiled flag and compiled source map let output and debug tokens map back to the
            // raw sources.
            if (sessionToWire is IDebugOutputSession outputSession)
                WireOutputCallbacks(
                    outputSession,
                    runBackend.Backend == OperationBackend.Compiled,
                    preCheck.CompiledSourceMap,
                    preCheck.RawSourceByFile,
                    debugTokenAction => RouteDebugToken(
                        debugTokenAction,
                        rawSources,
                        compilation),
                    value =>
                    {
                        wiredOutputSession = value.Session;
                        outputReceivedHandler = value.OutputReceived;
                    });
        }

        // Runtime-error snapshots from the remote runtime populate the
        // Variables pane so the IDE can inspect the exception that killed the run.
        if (project.Type == ProjectType.Web && remoteSession != null)
        {
            // Snapshots are marshalled to the UI thread before being ingested. Only local Web runs
            // have a session at this point, since remote sessions arrive later through the run
            // service callback.
            runtimeErrorHandler = snap => RunOnUI(
                () => IngestRuntimeExceptionSnapshot(snap.ModuleAlias, snap.Values, snap.FullBlob));
            remoteSession.RuntimeErrorReported += runtimeErrorHandler;
        }

        // In-process runs seed breakpoints, watchpoints and run-to-cursor directly.
        if (!isOutOfProcess)
        {
            // In-process sessions get the breakpoint and watchpoint snapshots here. When no
            // run-to-cursor is pending, the debugger's target is set to an empty file and line -1.
            sessionToWire.SyncBreakpoints(breakpointSnapshot, breakOnException);
            sessionToWire.SyncWatchpoints(watchpointSnapshot);
            if (pendingRunToCursor.HasValue)
                _debugger.SetRunToCursor(pendingRunToCursor.Value.Item1, pendingRunToCursor.Value.Item2);
            else
                _debugger.SetRunToCursor(string.Empty, -1);
        }

        // input() handling via callback for in-process runs only; out-of-process
        // runs keep input() on the runtime's own stdin.
        Func<string>? onInput = null;
        // Only in-process runs route input() through this callback. The callback captures this
        // run's token, so a pending prompt is tied to this run.
        var inputDelegate = RequestInputLine;
        if (!isOutOfProcess && inputDelegate != null)
        {
            CancellationToken ct = runToken;
            onInput = () => inputDelegate(ct);
        }

        // Signal that terminal prompt can re-appear once execution connection is ready.
        Action? onConnected = remoteSession != null
            ? () => RunOnUI(() => FinishDebugDeploy(runSessionId))
            : isSimulatorRun
                ? () => RunOnUI(() => FinishDebugDeploy(runSessionId))
                : null;

        RunResult result;
        try
        {
            // The web installation is built only for Web projects. Deploy resources combine the
            // project assets, plugin resources for the peer RID (null locally) and the worker
            // resources.
            var webInstallation = project.Type == ProjectType.Web
                ? WebInstallationDeploymentBuilder.TryBuild(project)
                : null;
            var deployResources = ProjectAssetDeployment.CollectResources(solution, project, webInstallation);
            deployResources.AddRange(PluginDeploymentBuilder.BuildResources(
                solution,
                project,
                remotePluginCapabilities?.Rid));
            deployResources.AddRange(workerDeployment.Resources);
            // Progress reports are marshalled to the UI thread, where each one starts a debug
            // quiet period.
            Action<string> reportProgress = msg => RunOnUI(() =>
                BeginDebugQuietPeriodForWork());
            var progress = new Progress<string>(reportProgress);
            Action<string> applyLaunchUrl = value =>
                Dispatcher.UIThread.Post(() => SetActiveWebAppLaunchUrl(value));
            // The canvas client is compiled only for Web projects, on the thread pool. If it
            // fails, its errors become the run result without anything being launched.
            var canvasClient = project.Type == ProjectType.Web
                ? await Task.Run(() => WebCanvasClientCompiler.CompileFromSolution(solution, project), runToken)
                : null;
            CompiledOperationArtifact? compiledArtifact = null;
            if (runBackend.Backend == OperationBackend.Compiled)
            {
                // The compiled backend accepts only CommandLine projects that have a Programme.
                // The exception thrown otherwise is caught below and reported as a Run Error.
                if (project.Type != ProjectType.CommandLine || preCheck.Programme is null)
                    throw new InvalidOperationException("C# execution currently supports Command Line projects only.");
                var capturedInputs = new CompiledOperationInputs(
                    effectiveBuildSettings,
                    project.Metadata,
                    deployResources);
                // The runtime image is compiled with no capability policy and then bound to the
                // captured settings, metadata and resources for the peer RID.
                var image = await Task.Run(() => RuntimeImageCompiler.Compile(
                    preCheck.Programme,
                    projectName: project.Name,
                    capabilityPolicy: null), runToken);
                compiledArtifact = capturedInputs.Bind(
                    image,
                    remotePluginCapabilities?.Rid);
            }

            if (canvasClient is { Success: false })
            {
                result = new RunResult(canvasClient.Errors.ToList(), false);
            }
            else if (isRemoteRun && runTarget.Remote is { } rt)
            {
                reportProgress($"Deploying to {rt.Name}...");
                if (project.Type == ProjectType.Web)
                {
                    // Remote web runs pass the layout manifest, canvas client, image assets and
                    // installation deployment along with the probed web capabilities. Terminal and
                    // debug output is written only while this run session is still active.
                    result = await _runService.RunRemoteWebAsync(
                        new WebRunPayload(
                            preCheck.Function,
                            project,
                            effectiveBuildSettings,
                            project.Metadata,
                            compilation.WebLayoutManifest,
                            deployResources,
                            canvasClient,
                            ProjectAssetDeployment.CollectWebImageAssets(solution, project),
                            webInstallation?.Deployment),
                        rt.Host,
                        rt.Port,
                        line => Dispatcher.UIThread.Post(() =>
                        {
                            if (CurrentRunSessionActive(runSessionId)) OnWriteTerminalOutput(line + "\n");
                        }),
                        text => Dispatcher.UIThread.Post(() =>
                        {
                            if (CurrentRunSessionActive(runSessionId)) WriteDebugRunOutput(text);
                        }),
                        runToken,
                        session => remoteSession = session,
                        () => RunOnUI(() => FinishDebugDeploy(runSessionId)),
                        progress,
                        remoteWebCapabilities,
                        applyLaunchUrl);
                }
                else
                {
                    // Other remote runs send the Function, or the compiled artifact when one was
                    // produced, together with the probed plugin capabilities.
                    result = await _runService.RunRemoteAsync(
                        preCheck.Function,
                        rt.Host,
                        rt.Port,
                        line => RunOnUI(() => { if (CurrentRunSessionActive(runSessionId)) OnWriteTerminalOutput(line + "\n"); }),
                        text => RunOnUI(() => { if (CurrentRunSessionActive(runSessionId)) WriteDebugRunOutput(text); }),
                        effectiveBuildSettings,
                        project.Metadata,
                        deployResources,
                        runToken,
                        project.Type,
                        session => remoteSession = session,
                        () => RunOnUI(() => FinishDebugDeploy(runSessionId)),
                        progress,
                        remotePluginCapabilities,
                        compiledArtifact);
                }
            }
            else
            {
                // In-process runs finish the deploy phase at once because there is no connection
                // to wait for.
                if (!isOutOfProcess) FinishDebugDeploy(runSessionId);
                if (compiledArtifact is not null)
                {
                    result = await _runService.RunAsync(
                        compiledArtifact,
                        text => RunOnUI(() => { if (CurrentRunSessionActive(runSessionId)) WriteDebugRunOutput(text); }),
                        line => RunOnUI(() => { if (CurrentRunSessionActive(runSessionId)) OnWriteTerminalOutput(line + "\n"); }),
                        runToken,
                        remoteSession,
                        onConnected,
                        progress);
                }
                else
                {
                    // The interpreted or local path. The Web-only arguments are null for other
                    // project types, and a separate callback writes stderr text marked as such.
                    result = await _runService.RunAsync(preCheck.Function, _debugger,
                        text => RunOnUI(() => { if (CurrentRunSessionActive(runSessionId)) WriteDebugRunOutput(text); }),
                        line => RunOnUI(() => { if (CurrentRunSessionActive(runSessionId)) OnWriteTerminalOutput(line + "\n"); }),
                        onInput,
                        effectiveBuildSettings,
                        runToken,
                        project.Type,
                        remoteSession,
                        onConnected,
                        project.AppIconData,
                        project.Metadata,
                        deployResources,
                        progress,
                        // Web-only arguments are null for other project types.
                        project.Type == ProjectType.Web ? compilation.WebLayoutManifest : null,
                        project.Type == ProjectType.Web ? project : null,
                        canvasClient,
                        project.Type == ProjectType.Web
                            ? ProjectAssetDeployment.CollectWebImageAssets(solution, project)
                            : null,
                        project.Type == ProjectType.Web ? applyLaunchUrl : null,
                        text => RunOnUI(() => { if (CurrentRunSessionActive(runSessionId)) WriteDebugRunOutput(text, isStdErr: true); }),
                        mobileRequest,
                        simulatorRequest,
                        webInstallation?.Deployment);
                }
            }
        }
        catch (OperationCanceledException) when (runToken.IsCancellationRequested)
        {
            // A Stop yields an empty, cancelled result. A CompiledOperationException keeps its own
            // error list. Any other exception becomes a single Run Error at position zero.
            result = new RunResult([], true);
        }
        catch (CompiledOperationException ex)
        {
            result = new RunResult(ex.Errors, false);
        }
        catch (Exception ex)
        {
            result = new RunResult([
                new CompilationError("Run Error", ex.Message, "", 0, 0)
            ], false);
        }

        ErrorCount = result.Errors.Count;
        if (result.Errors.Count > 0)
        {
            // The status uses the phase of the first error. Example: two errors whose first phase
            // is "Run Error" give "Run Error (2 errors)". Error lines are adjusted to the current
            // file text before being written to stderr output and published.
            string phase = result.Errors[0].Phase;
            StatusText = $"{phase} ({result.Errors.Count} error{(result.Errors.Count == 1 ? "" : "s")})";
            // Adjust error line numbers to actual file content before publishing them to terminal and selecting diagnostics
            var adjustedRunErrors = AdjustErrorDisplayLines(result.Errors, rawSources, nestedSegments);
            foreach (var error in adjustedRunErrors)
                RunOnUI(() => WriteDebugRunOutput(FormatDiagnosticForTerminal(error)
                                                  + "\n", isStdErr: true));
            ReplaceAnalysisDiagnostics(adjustedRunErrors, rawSources);
            SelectedBottomPanelIndex = 1;
            if (FilteredAnalysisErrors.Count > 0) SelectedAnalysisError = FilteredAnalysisErrors[0];
        }
        else if (result.WasCancelled)
            StatusText = "Stopped";
        else
            StatusText = "Finished";

        // Buffered output is flushed before the run state is cleared.
        await outputBatcher.FlushAsync();
        IsRunning = false;
        IsPaused = false;
        CanStep = false;
        // The watch evaluation generation is bumped and every watch is marked inactive once the
        // run is over.
        System.Threading.Interlocked.Increment(ref _watchEvaluationGeneration);
        foreach (var item in Watches)
            item.MarkInactive(false);
        CurrentPausedLine = null;
        CurrentPausedFile = null;
        EndRunSession(runSessionId);

        // Unsubscribe from the wired debug-session events so a follow-up
        // Run starts with a clean handler set.
        if (wiredDebugSession is not null)
        {
            // Unsubscribe exactly the same handler instances we subscribed with.
            if (pausedHandler is not null) wiredDebugSession.Paused -= pausedHandler;
            if (resumedHandler is not null) wiredDebugSession.Resumed -= resumedHandler;
            if (localsReceivedHandler is not null) wiredDebugSession.LocalsReceived -= localsReceivedHandler;
        }
        if (wiredOutputSession is not null && outputReceivedHandler is not null)
            wiredOutputSession.OutputReceived -= outputReceivedHandler;
        if (runtimeErrorHandler is not null && remoteSession is not null)
            remoteSession.RuntimeErrorReported -= runtimeErrorHandler;
        if (wiredMultiTargetSession is not null && debugTargetsChangedHandler is not null)
            wiredMultiTargetSession.DebugTargetsChanged -= debugTargetsChangedHandler;

        // Close the session through the IDebugSession abstraction.
        _debugSession?.Dispose();
        _debugSession = null;

        // Reset CallStack so stale frames don't linger for remote / simulator / exception paths.
        CallStack.Clear();
        DebugTargets.Clear();
        SelectedDebugTarget = null;
        OnPropertyChanged(nameof(HasMultipleDebugTargets));
        Locals.Clear();
        IsDebugSnapshotStale = false;
        // With the collapse preference set, the problems tab is chosen and the panel expanded only
        // when the run had errors or analysis holds Error-severity diagnostics; otherwise the
        // terminal tab is chosen. Without the preference, the terminal tab is chosen unless
        // analysis errors exist.
        bool collapseBottomPanel = _preferences.CollapseBottomPanelAfterRun;
        bool selectProblems = HasAnalysisErrors || showTerminalForRun;
        if (collapseBottomPanel)
        {
            selectProblems = result.Errors.Count > 0 ||
                AnalysisErrors.Any(diagnostic =>
                    diagnostic.Severity == DiagnosticSeverity.Error);
            SelectedBottomPanelIndex = selectProblems ? 1 : 0;
            if (selectProblems)
                IsBottomPanelCollapsed = false;
        }
        else if (!HasAnalysisErrors)
        {
            SelectedBottomPanelIndex = 0;
        }

        EndDebugRunBottomPanelSession(selectProblems, collapseBottomPanel);
        ClearDebugCodeView();
        SetActiveWebAppLaunchUrl(null);
        FinishRun();
        // When the Debugger tab was active, focus moves to the tab just left of its old position,
        // to the first tab when it sat at index 0, or to the Navigator when no tabs remain.
        // Example: active at index 3 leads to index 2.
        if (DebuggerTab is not null)
        {
            int existingIndex = OpenTabs.IndexOf(DebuggerTab);
            bool wasActive = ReferenceEquals(ActiveTab, DebuggerTab);
            OpenTabs.Remove(DebuggerTab);
            DebuggerTab = null;
            if (wasActive)
            {
                ActiveTab = OpenTabs.Count > 0
                    ? OpenTabs[Math.Max(existingIndex - 1, 0)]
                    : NavigatorTab;
            }
        }
        // After a native run that was not cancelled, an error coded "mob.env.changed" is also
        // presented as a mobile failure with no host report; other errors stay in the diagnostics
        // only.
        if (isSimulatorRun && !result.WasCancelled)
        {
            var error = result.Errors.FirstOrDefault(error =>
                error.Code == "mob.env.changed");
            if (error is not null)
            {
                await PresentMobileRunFailureAsync(solution, project,
                    new MobileOperationFailure(
                        error.Code,
                        error.Message,
                        HostReport: null));
            }
        }
    }
}
