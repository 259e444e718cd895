/*
 * Runs the application project against one run target, which may be local, a local worker, a
 * mobile simulator or device, or a remote host. The run gates on mobile readiness, holds a single
 * interactive-debugger lease, and may need a native licence. It then snapshots and compiles
 * sources off the UI thread, builds deployment resources, and hands execution to the run service.
 * Debug sessions are wired with handlers that post to the UI thread and drop events from runs that
 * are no longer active, and the same delegate instances are unsubscribed when the run ends. Shared
 * state (_cts, _debugSession, _latest* sources, generation counters, run session ids) is rechecked
 * after each await, so edits or selection changes made meanwhile stop the run instead of running
 * stale code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using MobileManifest = Telsaren.Mobile.Layout.MobileCompilationManifest;
using MobileReadinessReport = Telsaren.Studio.Services.MobileReadinessReport;
using MobileReadinessState = Telsaren.Studio.Services.MobileHost.MobileReadinessState;
using Telsaren.VM;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Every gate failure returns without throwing. Each return after the debugger lease is
    /// acquired goes through Cleanup or the end-of-run teardown, and the finally block releases the
    /// lease and the scenario binding on every path.
    /// </summary>
    private async Task RunWithTargetAsync(RunTargetItem runTarget)
    {
        // For remote targets, a true result from RejectMobileOperation abandons the run before any
        // editor buffers are flushed.
        if (runTarget.IsRemote && RejectMobileOperation("Run Remotely")) return;
        // Capture dirty editor buffers before validation and compilation;
        // otherwise run/export operate on the previously linked solution graph.
        if (!FlushApplicationThemeEdits()) return;
        // Theme edits are flushed first and can veto the run; only after they succeed are the
        // remaining editor buffers flushed.
        FlushAllEdits();
        // The busy check comes after flushing, so edits are still captured when a run or build is
        // already in progress and this call does nothing more.
        if (IsRunBusy || IsBuilding) return;
        if (CurrentSolution is null || ApplicationProject is null) { StatusText = "Nothing to run"; return; }
        // Local copies pin the solution and project for the whole run. Later checks compare them
        // by ReferenceEquals with the live properties to detect a switch made during an await.
        var solution = CurrentSolution;
        var project = ApplicationProject;
        // Only mobile projects carry a readiness snapshot; a non-null value later selects the
        // revalidation branch, so Desktop, Web and CommandLine runs never enter it.
        MobileReadinessReport? mobileReadiness = project.Type == ProjectType.Mobile
            ? SelectedMobileReadiness
            : null;
        // A mobile project that is not ready, or whose data is being reset, stops here with the
        // readiness text, before any lease or licence is taken.
        if (project.Type == ProjectType.Mobile
            && (!IsSelectedMobileReady || IsSelectedMobileDataResetting))
        {
            StatusText = $"Mobile project '{project.Name}': {MobilePreviewReadinessText}";
            return;
        }
        MobilePreviewRunRequest? mobileRequest = null;
        MobileSimulatorRunRequest? simulatorRequest = null;
        // Simulator and device selections share the native path; a mobile project with the preview
        // selected instead gets the scenario binding below.
        bool isSimulatorRun = project.Type == ProjectType.Mobile
            && (IsMobileSimulatorSelected || IsMobileDeviceSelected);
        // Run uses the same gate/session authority as interactive preview. The
        // exact selected target and licence are revalidated immediately before
        // the native process/debugger is started.
        MobileReadinessKey? nativeRunKey = isSimulatorRun ? CurrentMobileReadinessKey() : null;
        string? nativeTargetId = IsMobileDeviceSelected
            ? SelectedMobileDeviceUdid
            : SelectedMobileSimulatorId;
        string? nativeConfiguration = isSimulatorRun
            ? SelectedMobileHostReport?.Context.Configuration
            : null;
        // Created before the try so the finally block can dispose it even when the run fails
        // before the lease is acquired.
        var mobileScenario = project.Type == ProjectType.Mobile && IsMobilePreviewSelected
            ? new MobilePreviewScenarioBinding(this, project)
            : null;
        // Declared outside the try so finally can release it. It stays null until TryAcquire
        // succeeds, so returns before that point release nothing.
        IInteractiveDebuggerLease? debuggerLeaseScope = null;
        try
        {
            // The resolved backend later decides the remote probe kind, whether a compiled C#
            // artifact is built, and whether a compiled Function is required.
            var backend = _runService.ResolveBackend(project);
            // A project with missing plugins is blocked here, before the debugger lease is
            // acquired.
            if (await BlockWhenProjectPluginsMissingAsync(solution, [project], "Run")) return;

            var kind = runTarget.IsRemote
                ? InteractiveDebuggerKind.RemoteApplication
                : InteractiveDebuggerKind.LocalApplication;
            // The coordinator admits one interactive debugger at a time. On refusal the status
            // names the active debugger, or falls back to "another debugger" when none is
            // reported.
            if (!_interactiveDebuggerCoordinator.TryAcquire(
                    kind,
                    out var debuggerLease,
                    out var activeDebugger))
            {
                StatusText =
                    $"Cannot run the application while {activeDebugger?.ToDisplayName() ?? "another debugger"} is active.";
                return;
            }
            debuggerLeaseScope = debuggerLease;

            // Invalidate all earlier semantic work before awaiting Run's
            // compiler/validation/debugger startup.
            var runGeneration = InvalidateBackgroundCompilation();

            // Each run gets its own token source, stored in the shared _cts field. The local ct
            // keeps referring to this run's token even if the field is replaced later.
            var runCts = new CancellationTokenSource();
            _cts = runCts;
            var ct = runCts.Token;
            _currentRunTarget = runTarget;
            // The id marks this run as active. UI-thread handlers and post-await checks compare it
            // through IsActiveRunSession, so events from an earlier or superseded run are ignored;
            // EndRunSession retires it at the end.
            var runSessionId = BeginRunSession();
            SetActiveWebAppLaunchUrl(null);
            IsPreparingRun = true;

            // Stays null outside the native path. It is dereferenced with ! only in
            // CaptureNativeRun, which runs only when isSimulatorRun is true, and this branch
            // returns when it is null.
            LicensedFeatureAuthorisation? nativeAuthorisation = null;
            if (isSimulatorRun)
            {
                // Native iOS execution/debugging is a paid feature even when
                // compilation is otherwise unrestricted.  Acquire the lease
                // before the ordinary Run "compiling" state is published so the
                // user sees the actual blocking reason rather than a misleading
                // transient compile status.
                try
                {
                    StatusText = "Checking licence for native iOS Run/Debug...";
                    nativeAuthorisation = await AuthoriseLicensedFeatureAsync(
                        "Native iOS Run/Debug",
                        ct);
                    // Cancellation that arrives while the licence await completes still wins, even
                    // if authorisation was granted.
                    ct.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The when filter limits "Stopped" to cancellation of this run's own token;
                    // any other cancellation falls through to the general handler and is reported
                    // as a failure.
                    StatusText = "Stopped";
                    Cleanup();
                    return;
                }
                catch (Exception ex)
                {
                    StatusText = $"Native iOS Run/Debug failed: {ex.Message}";
                    Cleanup();
                    return;
                }

                // A null authorisation ends the run here without a status of its own.
                if (nativeAuthorisation is null)
                {
                    Cleanup();
                    return;
                }
                // The licence await can take time, so the project and target identity and the run
                // session are checked again before anything else starts.
                if (!IsExplicitDebuggerIdentity(backend, solution, project)
                    || !IsActiveRunSession(runSessionId))
                {
                    StatusText =
                        "Native iOS Run/Debug cancelled because the selected project or target changed.";
                    Cleanup();
                    return;
                }
            }

            // These statuses are published only after the licence step, so native runs show the
            // licence check first.
            RunTitleText = $"Running {project.Name}...";
            RunStatusText = "Compiling project...";
            StatusText = "Compiling project...";

            // Compile + build run layout OFF the UI thread
            CompiledOperationArtifact? compiledArtifact = null;
            WebCanvasClientCompiler.Result? canvasClient = null;

            // Compile once and SNAPSHOT the sources for this run, so breakpoints,
            // run-to-cursor and the error display all stay consistent even if the
            // user edits the document while the program is running.
            var compilation = solution.GetCompilationSourcesWithMap(project);
            // The run keeps its own copies of the sources, the raw text per file and the nested
            // segments, and also publishes them to the shared _latest fields. Error lines are
            // later adjusted against these run-local copies, so they match the snapshot rather
            // than buffers edited during the run.
            var runSources = compilation.Sources;
            var runRawSources = compilation.RawSourceByFile;
            var runNestedSegments = compilation.NestedSegments;
            _latestSources = runSources;
            _latestRawSources = runRawSources;
            _latestNestedSegments = runNestedSegments;

            // Resolved runtime identity (apparent OS + RID) for plugin deployment.
            // Null when a remote has no answered probe; the run itself will then
            // fail at deployment with the actionable "no reachable host" message.
            DeploymentCapabilities? remotePluginCapabilities = null;
            // Both capability values stay null for local runs; a null RID then flows into the
            // worker, plugin and compiled builds.
            WebDeploymentCapabilities? remoteWebCapabilities = null;
            MultiFileCompiler.CompileResult preCheck;
            WorkerDeploymentBuilder.BuildResult workerDeployment;
            try
            {
                // Probing happens only for remote targets that carry an endpoint. Web projects
                // probe web capabilities first, and their Runtime part serves as the plugin
                // capabilities when present.
                if (runTarget.IsRemote && runTarget.Remote is { } probeTarget)
                {
                    if (project.Type == ProjectType.Web)
                        remoteWebCapabilities = await RunService.ProbeRemoteWebCapabilitiesAsync(
                            probeTarget.Host,
                            probeTarget.Port,
                            ct);
                    // Without a web runtime, the probe is chosen by case: the C# backend uses the
                    // compiled probe, projects with execution plugins use the plugin probe, and
                    // any other project uses the Try probe. The result supplies both the target OS
                    // and the RID used below.
                    remotePluginCapabilities = remoteWebCapabilities?.Runtime
                        ?? (backend.Backend == OperationBackend.CSharp
                            ? await RunService.ProbeRemoteCompiledCapabilitiesAsync(
                                probeTarget.Host,
                                probeTarget.Port,
                                ct)
                            : HasExecutionPlugins(solution, project)
                            ? (await RunService.ProbeRemotePluginCapabilitiesAsync(
                                probeTarget.Host, probeTarget.Port, ct))
                            : await RunService.TryProbeRemoteTargetCapabilitiesAsync(
                                probeTarget.Host, probeTarget.Port, ct));
                }

                // The target OS comes from the remote capabilities, which may be null, or from the
                // local machine, and is passed to CompileProject as targetOS.
                var runTargetOS = runTarget.IsRemote
                    ? BuildTargetInfo.GetRemoteTargetOS(remotePluginCapabilities)
                    : BuildTargetInfo.GetLocalTargetOS();

                // Compilation runs on a thread-pool thread under the run token, so a Stop cancels
                // it.
                preCheck = await Task.Run(
                    () => solution.CompileProject(project, CompilationTarget.Run, targetOS: runTargetOS),
                    ct);

                // Compile the worker's deployment library and .deps.json off
                // the UI thread. This pass shares the build's content cache, so
                // a project unchanged since the last build resolves from it.
                workerDeployment = await Task.Run(
                    () => WorkerDeploymentBuilder.Build(
                        solution, project, true, ct, targetRid: remotePluginCapabilities?.Rid),
                    ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                StatusText = "Stopped";
                Cleanup();
                return;
            }
            catch (Exception ex)
            {
                // A probe, compile or worker-build exception ends the run with its message as
                // status; the analysis diagnostics are left untouched in that case.
                StatusText = $"Run failed: {ex.Message}";
                Cleanup();
                return;
            }

            // Catches a cancellation that was requested after the last await finished without
            // throwing.
            if (ct.IsCancellationRequested)
            {
                StatusText = "Stopped";
                Cleanup();
                return;
            }

            // A mobile run quietly stops if the solution, the project or the readiness key changed
            // while compiling.
            if (mobileReadiness is not null &&
                (!ReferenceEquals(solution, CurrentSolution) ||
                 !ReferenceEquals(project, ApplicationProject) ||
                 mobileReadiness.Key != CurrentMobileReadinessKey()))
            {
                Cleanup();
                return;
            }

            // Errors and warnings from both passes are merged, with null compile Warnings treated
            // as empty, and their lines are mapped through the snapshot. For example, two errors
            // and three warnings give five entries and an errorCount of 2.
            var allErrors = AdjustErrorDisplayLines(preCheck.Errors
                .Concat(preCheck.Warnings ?? new List<CompilationError>())
                .Concat(workerDeployment.Errors)
                .Concat(workerDeployment.Warnings)
                .ToList(), runRawSources, runNestedSegments);
            var errorCount = allErrors.Count(d => d.Severity == DiagnosticSeverity.Error);

            // A newer background compilation generation means edits arrived during the run's
            // compile. The run stops, and NotifySourceChanged is raised after Cleanup.
            if (!IsCurrentBackgroundCompilationGeneration(runGeneration))
            {
                StatusText = "Run superseded by newer edits";
                Cleanup();
                NotifySourceChanged();
                return;
            }

            // Diagnostics are replaced even when only warnings exist, so the analysis list
            // reflects this run's compile.
            ReplaceAnalysisDiagnostics(allErrors, runRawSources);

            // With errors, the bottom panel switches to index 1 and is expanded if collapsed, and
            // the first filtered error is selected.
            if (errorCount > 0)
            {
                StatusText = $"Compile Error ({errorCount} error{(errorCount == 1 ? "" : "s")})";
                SelectedBottomPanelIndex = 1;
                if (IsBottomPanelCollapsed)
                    IsBottomPanelCollapsed = false;
                if (FilteredAnalysisErrors.Count > 0)
                    SelectedAnalysisError = FilteredAnalysisErrors[0];
                Cleanup();
                return;
            }

            // A clean compile still needs something to execute. The VM backend requires a
            // Function, and any other backend accepts a Programme in its place; when neither is
            // available the status is a bare "Compile Error".
            if (preCheck.Function == null
                && (backend.Backend == OperationBackend.Vm
                    || preCheck.Programme == null))
            { StatusText = "Compile Error"; Cleanup(); return; }

            if (mobileReadiness is not null)
            {
                // Readiness is checked once more against the live host after compilation, because
                // the host may have changed since the snapshot taken at the start.
                var revalidated = await MobilePreviewReadiness.RevalidateAsync(
                    mobileReadiness,
                    ct);
                // Cancellation is checked before the identity recheck below, so a Stop during
                // revalidation reports "Stopped" rather than ending silently.
                if (ct.IsCancellationRequested)
                {
                    StatusText = "Stopped";
                    Cleanup();
                    return;
                }
                // Any change of solution, project, readiness key or active run during revalidation
                // ends the run silently.
                if (!ReferenceEquals(solution, CurrentSolution)
                    || !ReferenceEquals(project, ApplicationProject)
                    || revalidated.Key != CurrentMobileReadinessKey()
                    || !IsActiveRunSession(runSessionId))
                {
                    Cleanup();
                    return;
                }

                // The revalidated report is stored and announced before the generation check, so
                // the UI shows the fresh state even if this run is then superseded.
                _mobileReadinessReports[revalidated.Key] = revalidated;
                NotifyMobilePreviewStates();
                if (!IsCurrentBackgroundCompilationGeneration(runGeneration))
                {
                    StatusText = "Run superseded by newer edits";
                    Cleanup();
                    NotifySourceChanged();
                    return;
                }
                // A run needs both a ready host and a manifest from this run's compilation. The
                // status reports the missing manifest first and otherwise the host's message.
                if (!revalidated.IsReady ||
                    compilation.MobileManifest is null)
                {
                    StatusText = $"Mobile project '{project.Name}': " +
                        (compilation.MobileManifest is null
                            ? "mob.build.compile.failed: compilation did not produce a Mobile manifest."
                            : revalidated.Message);
                    Cleanup();
                    return;
                }
                // The request uses the revalidated key and host rather than the earlier snapshot.
                // The feed is null unless a preview scenario binding exists.
                mobileRequest = new MobilePreviewRunRequest(
                    revalidated.Key.SolutionId,
                    revalidated.Key.ProjectId,
                    compilation.MobileManifest,
                    revalidated.Key.Target,
                    revalidated.Host,
                    mobileScenario?.Feed);
            }

            if (isSimulatorRun)
            {
                try
                {
                    // WaitAsync only ends the wait on cancellation; it does not cancel the refresh
                    // itself. Exceptions other than this run's cancellation leave the method
                    // through the finally block.
                    await RefreshMobilePreviewReadinessAsync().WaitAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    StatusText = "Stopped";
                    Cleanup();
                    return;
                }

                // After the refresh, a change of identity, of run session or of compilation
                // generation ends the run silently.
                if (!IsExplicitDebuggerIdentity(backend, solution, project)
                    || !IsActiveRunSession(runSessionId)
                    || !IsCurrentBackgroundCompilationGeneration(runGeneration))
                {
                    Cleanup();
                    return;
                }

                // Export-only provider settings are not part of the native
                // run-readiness key or the compiled run manifest. Fail here,
                // before debuggable code starts on a target that Export
                // would later reject for an orthogonal configuration issue.
                var settingsErrors = MobileExportSettingsValidator.Validate(
                    solution,
                    project);
                // Only the first settings error is shown, as "code: message", though the run is
                // blocked by any of them.
                if (settingsErrors.Count > 0)
                {
                    StatusText =
                        $"Mobile project '{project.Name}': " +
                        $"{settingsErrors[0].Code}: {settingsErrors[0].Message}";
                    Cleanup();
                    return;
                }

                // The ! is valid because the licence branch returned whenever authorisation was
                // null. A missing manifest or a null capture both fall into the failure branch
                // below.
                simulatorRequest = compilation.MobileManifest is { } manifest
                    ? CaptureNativeRun(manifest, project, nativeAuthorisation!)
                    : null;
                if (simulatorRequest is null)
                {
                    // The host report is read before Cleanup. A dialog is shown only when the host
                    // state is Blocked; other states report through the status text alone.
                    StatusText = $"Mobile project '{project.Name}': {MobileHostReadinessText}";
                    var dialogReport = SelectedMobileHostReport;
                    Cleanup();
                    if (dialogReport?.State is MobileReadinessState.Blocked)
                    {
                        await PresentMobileRunReadinessFailureAsync(
                            solution,
                            project,
                            dialogReport);
                    }
                    return;
                }
            }

            // From here the run is committed. Debugger state, call stack, targets, locals and the
            // code view are reset, so nothing from the previous run remains.
            IsPaused = false;
            CanStep = false;
            ClearTerminal?.Invoke();
            // CommandLine projects open the bottom panel on the terminal (index 0) and others on
            // index 2. The same flag decides at the end whether the run's panel session keeps
            // output visible.
            var showTerminalForRun = project.Type == ProjectType.CommandLine;
            WriteTerminalOutput?.Invoke($"{backend.LogMessage}\n");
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

            // A fresh debugger tab is opened for each run; the teardown at the end removes it
            // again.
            DebuggerTab = new DebuggerTabViewModel();
            OpenTabs.Add(DebuggerTab);

            // Remote Runs use the remote host; otherwise out-of-process plugins
            // require the isolated local worker so RPC sockets are not created
            // inside the editor.
            var isRemoteRun = runTarget.IsRemote;
            // A run is out of process when it is remote, uses the C# backend, targets Desktop, Web
            // or Mobile, or has execution plugins. For example, a CommandLine project on the VM
            // backend without plugins runs in process on _debugger.Session.
            var isOutOfProcess = isRemoteRun || backend.Backend == OperationBackend.CSharp
                || project.Type is ProjectType.Desktop or ProjectType.Web or ProjectType.Mobile
                || HasExecutionPlugins(solution, project);
            var effectiveBuildSettings = CreateEffectiveBuildSettings(project);
            // Breakpoints, watchpoints, break-on-exception and the run-to-cursor stop are captured
            // once, and every session wired later receives this same set, including one that
            // connects long after startup.
            var breakpointSnapshot = CreateBreakpointSnapshot();
            var watchpointSnapshot = CreateWatchpointSpecs();
            var breakOnException = BreakOnException;
            var pendingRunToCursor = ConsumePendingRunToCursor();

            // The handler variables keep the exact delegate instances so they can be unsubscribed
            // after the run. remoteSession may be set now or only when a remote host connects.
            RemoteDebugSession? remoteSession = null;
            var wiredDebugSession = default(IDebugSession);
            var wiredOutputSession = default(IDebugOutputSession);
            var wiredMultiTargetSession = default(IMultiTargetDebugSession);
            Action<DebugPauseSnapshot>? pausedHandler = null;
            Action? resumedHandler = null;
            Action<int, List<LocalVariableEntry>>? localsReceivedHandler = null;
            Action<string, bool>? outputReceivedHandler = null;
            Action? debugTargetsChangedHandler = null;
            Action<RuntimeExceptionSnapshot>? runtimeErrorHandler = null;
            // Program output is queued in a batcher bound to this run session; it is flushed after
            // execution and before the running flags are cleared.
            var outputBatcher = CreateRunOutputBatcher(runSessionId);

            // The handlers are kept so the same delegate instances are unsubscribed when the run
            // ends; events of a run that is no longer the active one are ignored.
            void WireDebugSession(IDebugSession session)
            {
                // Session events are posted to the UI thread and ignored once the run is no longer
                // active. A pause sets IsRunning as well, and step availability comes from the
                // pause event.
                pausedHandler = snapshot => Dispatcher.UIThread.Post(() =>
                {
                    if (!IsActiveRunSession(runSessionId)) return;
                    IsPaused = true;
                    IsRunning = true;
                    CanStep = snapshot.Event.CanStep;
                    IsDebugSnapshotStale = false;
                    UpdateDebuggerState(snapshot);
                    RefreshDebugCodeView();
                    ApplyDebugPauseUi();
                    UpdateWatchView();
                });
                resumedHandler = () => Dispatcher.UIThread.Post(() =>
                {
                    if (!IsActiveRunSession(runSessionId)) return;
                    IsPaused = false;
                    CanStep = false;
                    CurrentPausedLine = null;
                    CurrentPausedFile = null;
                });
                // Locals for a frame other than the one selected now are discarded, so a late
                // reply for a previously selected frame cannot overwrite the view.
                localsReceivedHandler = (frameIndex, locals) => Dispatcher.UIThread.Post(() =>
                {
                    if (!IsActiveRunSession(runSessionId) || frameIndex != GetSelectedDebugFrameIndex()) return;
                    Locals.Clear();
                    foreach (var local in locals)
                        Locals.Add(local);
                });
                session.Paused += pausedHandler;
                session.Resumed += resumedHandler;
                session.LocalsReceived += localsReceivedHandler;
                wiredDebugSession = session;
                // Multi-target sessions also report target changes. Their handler posts a refresh,
                // and the direct call fills the list from targets that already exist.
                if (session is IMultiTargetDebugSession multiTarget)
                {
                    debugTargetsChangedHandler = () => Dispatcher.UIThread.Post(() => RefreshDebugTargets(multiTarget));
                    multiTarget.DebugTargetsChanged += debugTargetsChangedHandler;
                    wiredMultiTargetSession = multiTarget;
                    // Targets that already exist show before the first change event.
                    RefreshDebugTargets(multiTarget);
                }
            }

            void WireDebugOutputSession(IDebugOutputSession session)
            {
                // Output is routed by its error flag into the batcher rather than written straight
                // to the terminal.
                outputReceivedHandler = (text, isError) =>
                    outputBatcher.Enqueue(text, isError ? RunOutputKind.Error : RunOutputKind.Standard);
                session.OutputReceived += outputReceivedHandler;
                wiredOutputSession = session;
            }

            // A remote session connects once the app starts: it is wired (a local run's session
            // was wired when it was made), then given the breakpoints, watchpoints and
            // run-to-cursor stop it waits for before it runs.
            void WireRemoteDebugSession(RemoteDebugSession session)
            {
                // Both the local and the shared field are set so the end-of-run teardown
                // unsubscribes and disposes the connected session. The reference check avoids
                // subscribing twice when this session was already wired at creation.
                remoteSession = session;
                _debugSession = session;
                if (wiredDebugSession != session)
                {
                    WireDebugSession(session);
                    WireDebugOutputSession(session);
                }
                // Breakpoints, watchpoints and the cursor stop are sent before debugging is
                // started, so the session has them before the program proceeds.
                session.SyncBreakpoints(breakpointSnapshot, breakOnException);
                session.SyncWatchpoints(watchpointSnapshot);
                if (pendingRunToCursor is { } cursor)
                    session.SetRunToCursor(cursor.FileName, cursor.Line);
                // StartDebugging is posted instead of called, since this runs from the connection
                // callback.
                Dispatcher.UIThread.Post(StartDebugging);
            }

            // Reports a remote runtime error on the terminal as "file(line): message".
            void HandleRemoteRuntimeError(RuntimeExceptionSnapshot snapshot) =>
                Dispatcher.UIThread.Post(() => WriteTerminalOutput?.Invoke($"{snapshot.File}({snapshot.Line}): {snapshot.Message}\n"));
            // A session is chosen in one of three cases: a local worker session for out-of-process
            // local runs, a simulator or device session for native runs, or the in-process
            // debugger's own session. Remote runs create none here; theirs is wired when the host
            // connects.
            if (!isRemoteRun && isOutOfProcess && !isSimulatorRun)
            {
                remoteSession = new RemoteDebugSession();
                _debugSession = remoteSession;
            }
            else if (!isRemoteRun && isSimulatorRun)
            {
                // An assigned MobileSimulatorDebugSessionCreate replaces the default factory. The
                // launch result supplies the session and may replace the request passed to the run
                // service.
                var launch = (MobileSimulatorDebugSessionCreate
                    ?? MobileSimulatorDebugSession.Create)(
                        preCheck.Function!,
                        effectiveBuildSettings,
                        project.Metadata,
                        simulatorRequest!);
                remoteSession = launch.Session;
                simulatorRequest = launch.Request;
                _debugSession = remoteSession;
            }
            else if (!isRemoteRun && !isSimulatorRun)
            {
                _debugSession = _debugger.Session;
            }

            // The chosen session is wired immediately; for remote runs it is null at this point.
            var debugSession = _debugSession;
            if (debugSession != null)
            {
                WireDebugSession(debugSession);
                if (debugSession is IDebugOutputSession outputSession)
                    WireDebugOutputSession(outputSession);
            }
            // Runtime error reporting is subscribed only for Web projects that already have a
            // session here.
            if (project.Type == ProjectType.Web && remoteSession != null)
            {
                runtimeErrorHandler = HandleRemoteRuntimeError;
                remoteSession.RuntimeErrorReported += runtimeErrorHandler;
            }

            // In-process runs seed the debugger directly. Run-to-cursor goes through _debugger and
            // is set to an empty file and line -1 when no stop is pending.
            if (!isOutOfProcess)
            {
                // Apply breakpoints, the run-to-cursor stop, and watchpoints after
                // compilation and before Run starts the program so they can fire on
                // the very first statement. Remote runs seed these inline so there
                // is no race with code that starts executing on connect.
                debugSession.SyncBreakpoints(breakpointSnapshot, breakOnException);
                debugSession.SyncWatchpoints(watchpointSnapshot);
                if (pendingRunToCursor is { } rtc)
                    _debugger.SetRunToCursor(rtc.FileName, rtc.Line);
                else
                    _debugger.SetRunToCursor("", -1);
            }

            Func<string>? onInput = null;
            // Console input is supported only in process. The delegate blocks on the async request
            // with this run's token and turns a null line into an empty string.
            if (!isOutOfProcess && RequestInputLine is not null)
            {
                var inputDelegate = RequestInputLine;
                var inputToken = ct;
                onInput = () => inputDelegate(inputToken).GetAwaiter().GetResult() ?? string.Empty;
            }

            void StartDebugging()
            {
                // Called directly for in-process runs, posted from the connect callback for remote
                // and worker sessions, and passed as the connect action for native runs without a
                // session.
                BeginDebugSession();
                StatusText = "Debugging...";
                SelectedBottomPanelIndex = BottomPanelIndexes.StandardOutput;
            }

            // Remote sessions drive the local debugger live as events arrive.
            Action? onConnected = remoteSession != null
                ? () => WireRemoteDebugSession(remoteSession)
                : isSimulatorRun
                    ? StartDebugging
                    : debugSession != null
                        // The local host connects to the run's session when it starts and waits
                        // for its breakpoints, watchpoints and run-to-cursor stop.
                        ? () =>
                        {
                            // Runs when the local host connects to this run's session, so the
                            // program waits for the same snapshot that other paths receive.
                            debugSession.SyncBreakpoints(breakpointSnapshot, breakOnException);
                            debugSession.SyncWatchpoints(watchpointSnapshot);
                            if (pendingRunToCursor is { } cursor)
                                debugSession.SetRunToCursor(cursor.FileName, cursor.Line);
                        }
                        : null;

            RunResult result;
            try
            {
                // Web projects may produce an installation build; its resources are collected with
                // the assets and its deployment part is passed to the run.
                WebInstallationBuild? webInstallation = project.Type == ProjectType.Web
                    ? WebInstallationDeploymentBuilder.TryBuild(project)
                    : null;

                // Bridge assets, plugin payloads, and worker artifacts into one
                // host-provided deployment batch, then Run through the ordinary
                // path.  Every host that runs a project resolves assets through
                // this bridge (ADR 0004), so Desktop/CommandLine behaviour is
                // identical.
                var deployResources = ProjectAssetDeployment.CollectResources(
                    solution, project, webInstallation);
                // Deployment resources are assembled in order: project assets, then plugin
                // payloads for the target RID, then worker artifacts.
                deployResources.AddRange(PluginDeploymentBuilder.BuildResources(
                    solution, project, remotePluginCapabilities?.Rid));
                deployResources.AddRange(workerDeployment.Resources);
                // Progress<T> posts each report to the synchronization context captured when it is
                // constructed.
                var deployProgress = new Progress<string>(msg => UpdatePreparationStatus(msg));

                if (project.Type == ProjectType.Web)
                {
                    // A canvas client that fails to compile becomes the run's error result below,
                    // and nothing is deployed.
                    canvasClient = await Task.Run(
                        () => WebCanvasClientCompiler.Compile(solution, project, true, ct), ct);
                }
                if (backend.Backend == OperationBackend.CSharp)
                {
                    // The C# backend executes only CommandLine projects that have a Programme.
                    // Otherwise the thrown exception is caught below as a single "Run Error".
                    if (project.Type != ProjectType.CommandLine
                        || preCheck.Programme == null)
                        throw new InvalidOperationException(
                            "C# execution currently supports Command Line projects only.");
                    // The inputs are captured before the image is built and then bound to it with
                    // the probed RID, which is null for local runs.
                    var capturedInputs = new CompiledOperationInputs(
                        effectiveBuildSettings,
                        project.Metadata,
                        deployResources);
                    var image = await Task.Run(
                        () => CompiledOperationCompiler.Build(
                            preCheck.Programme,
                            Telsaren.CompiledRuntime.CompiledInstrumentation.None,
                            ct),
                        ct);
                    compiledArtifact = capturedInputs.Bind(
                        image,
                        remotePluginCapabilities?.Rid);
                }

                // Checked first so a failed canvas client never reaches a deployment.
                if (canvasClient is { Success: false })
                {
                    result = new RunResult(
                        new List<CompilationError>(canvasClient.Errors), false);
                }
                else if (isRemoteRun && runTarget.Remote is { } rt)
                {
                    // Remote Web projects use the web payload path; every other project type uses
                    // the general remote path with the probed capabilities and any compiled
                    // artifact.
                    UpdatePreparationStatus($"Deploying to {rt.Name}...");
                    result = project.Type == ProjectType.Web
                        ? await _runService.RunRemoteWebAsync(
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
                            text => Dispatcher.UIThread.Post(() => WriteTerminalOutput?.Invoke(text)),
                            text => Dispatcher.UIThread.Post(() =>
                                WriteTerminalOutput?.Invoke(text)),
                            ct,
                            session => WireRemoteDebugSession(session),
                            StartDebugging,
                            deployProgress,
                            remoteWebCapabilities,
                            LaunchWebUrlIfNeeded)
                        : await _runService.RunRemoteAsync(
                            preCheck.Function,
                            rt.Host,
                            rt.Port,
                            text => Dispatcher.UIThread.Post(() => WriteTerminalOutput?.Invoke(text)),
                            text => Dispatcher.UIThread.Post(() =>
                                WriteTerminalOutput?.Invoke(text)),
                            effectiveBuildSettings,
                            project.Metadata,
                            deployResources,
                            ct,
                            project.Type,
                            session => WireRemoteDebugSession(session),
                            StartDebugging,
                            deployProgress,
                            remotePluginCapabilities,
                            compiledArtifact,
                            null,
                            null,
                            null,
                            true);
                }
                else
                {
                    // In-process runs have no connect callback of their own to start debugging, so
                    // the UI is switched to debugging before execution begins.
                    if (!isOutOfProcess)
                        StartDebugging();
                    // compiledArtifact is set only for the C# backend; every other run goes
                    // through the function-based path with the host, web and mobile options.
                    result = compiledArtifact is null
                        ? await _runService.RunAsync(
                            preCheck.Function!,
                            _debugger,
                            text => Dispatcher.UIThread.Post(() => WriteTerminalOutput?.Invoke(text)),
                            text => Dispatcher.UIThread.Post(() =>
                                WriteTerminalOutput?.Invoke(text)),
                            onInput, effectiveBuildSettings, ct,
                            project.Type,
                            // The command-line host runs the app under the run's own session.
                            remoteSession ?? debugSession as RemoteDebugSession,
                            onConnected,
                            project.AppIconData,
                            project.Metadata,
                            deployResources,
                            deployProgress,
                            project.Type == ProjectType.Web
                                ? compilation.WebLayoutManifest
                                : null,
                            project.Type == ProjectType.Web ? project : null,
                            canvasClient,
                            project.Type == ProjectType.Web
                                ? ProjectAssetDeployment.CollectWebImageAssets(solution, project)
                                : null,
                            project.Type == ProjectType.Web
                                ? LaunchWebUrlIfNeeded
                                : null,
                            text => Dispatcher.UIThread.Post(() =>
                                WriteTerminalOutput?.Invoke(text)),
                            mobileRequest,
                            simulatorRequest,
                            webInstallation?.Deployment)
                        : await _runService.RunAsync(
                            compiledArtifact,
                            text => Dispatcher.UIThread.Post(() => WriteTerminalOutput?.Invoke(text)),
                            text => Dispatcher.UIThread.Post(() =>
                                WriteTerminalOutput?.Invoke(text)),
                            ct,
                            remoteSession,
                            onConnected,
                            deployProgress);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Three outcomes: cancellation gives an empty cancelled result, a
                // CompiledOperationException keeps its own error list, and any other failure
                // becomes one "Run Error" carrying the message.
                result = new RunResult(new List<CompilationError>(), true);
            }
            catch (CompiledOperationException ex)
            {
                result = new RunResult(ex.Errors, false);
            }
            catch (Exception ex)
            {
                result = new RunResult(new List<CompilationError>
                {
                    new CompilationError("Run Error", ex.Message, "", 0, 0)
                }, false);
            }

            ErrorCount = result.Errors.Count;

            if (result.Errors.Count > 0)
            {
                // The status is built from the first error's phase and the count, for example
                // "<phase> (1 error)" or "<phase> (3 errors)".
                var phase = result.Errors[0].Phase;
                StatusText    = $"{phase} ({result.Errors.Count} error{(result.Errors.Count == 1 ? "" : "s")})";
                // Run errors are mapped through the snapshot, echoed to the terminal as error
                // output, and replace the analysis diagnostics.
                var displayed = AdjustErrorDisplayLines(result.Errors, runRawSources, runNestedSegments);
                foreach (var error in displayed)
                    AppendRunOutput(FormatDiagnosticForTerminal(error) + "\n", true);
                ReplaceAnalysisDiagnostics(displayed, runRawSources);
                SelectedBottomPanelIndex = 1;
                if (FilteredAnalysisErrors.Count > 0)
                    SelectedAnalysisError = FilteredAnalysisErrors[0];
            }
            else if (result.WasCancelled)
            {
                StatusText = "Stopped";
            }
            else
            {
                StatusText = "Finished";
            }

            // Output is flushed before the running flags are cleared, so buffered text appears
            // before the UI shows the run as ended.
            await outputBatcher.FlushAsync();

            IsRunning = false;
            IsPaused  = false;
            CanStep   = false;

            // The run ended — retire every watch. The generation bump also
            // invalidates any still in-flight round-trip so its result can't
            // resurrect a value after the program has already stopped.
            Interlocked.Increment(ref _watchEvaluationGeneration);
            // Every watch is marked inactive once the run has ended.
            foreach (var ws in Watches)
                ws.MarkInactive(false);
            CurrentPausedLine = null;
            CurrentPausedFile = null;

            // The session is retired before handlers are removed, so a handler already posted to
            // the UI thread sees an inactive run and returns.
            EndRunSession(runSessionId);
            if (wiredDebugSession is not null)
            {
                // Each delegate is removed only if it was created, matching the instances assigned
                // during wiring.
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
            // Disposes whichever session this run installed in the shared field and clears it.
            _debugSession?.Dispose();
            _debugSession = null;
            CallStack.Clear();

            DebugTargets.Clear();
            SelectedDebugTarget = null;
            OnPropertyChanged(nameof(HasMultipleDebugTargets));

            Locals.Clear();
            IsDebugSnapshotStale = false;
            // The bottom panel returns to index 0 only when no analysis errors remain, so compile
            // and run errors stay in view.
            if (!HasAnalysisErrors)
                SelectedBottomPanelIndex = 0;
            EndDebugRunBottomPanelSession(
                HasAnalysisErrors || showTerminalForRun);
            ClearDebugCodeView();
            SetActiveWebAppLaunchUrl(null);
            Cleanup();

            // Close the runtime DBGR tab (its CodeEditor must be disposed now
            // that debugging has stopped). Keep the active tab on a sensible one.
            if (DebuggerTab is not null)
            {
                // The index is read before removal. When the debugger tab was active, focus moves
                // to the tab before it (index 3 moves to 2, index 0 stays at 0), or to
                // NavigatorTab if no tabs remain.
                int dbgrIdx = OpenTabs.IndexOf(DebuggerTab);
                bool wasActive = ActiveTab == DebuggerTab;
                OpenTabs.Remove(DebuggerTab);
                DebuggerTab = null;
                if (wasActive)
                    ActiveTab = OpenTabs.Count > 0 ? OpenTabs[Math.Max(dbgrIdx - 1, 0)] : NavigatorTab;
            }

            if (isSimulatorRun && !result.WasCancelled)
            {
                // After a native run that was not cancelled, only an error coded "mob.env.changed"
                // is shown in a failure dialog.
                var readinessError = result.Errors.FirstOrDefault(
                    error => error.Code == "mob.env.changed");
                if (readinessError is not null)
                {
                    await PresentMobileRunFailureAsync(
                        solution,
                        project,
                        new MobileOperationFailure(
                            readinessError.Code!,
                            readinessError.Message,
                            null));
                }
            }
        }
        finally
        {
            // Also runs for returns made before acquisition, where the lease scope is still null.
            debuggerLeaseScope?.Dispose();
            // Scenario data is also a pre-access lease because it selects a
            // debugger-only provider capability.  Dispose it on every path that
            // follows acquisition, including licence/launch failure paths.
            mobileScenario?.Dispose();
        }
    }
}
