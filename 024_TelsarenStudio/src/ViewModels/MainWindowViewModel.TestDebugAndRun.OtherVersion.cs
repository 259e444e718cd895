using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Automation;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services;
using TelsarenSource = Telsaren.Studio.Models.SourceFile;
using Telsaren.VM;
using Telsaren.TestProtocol;
using Telsaren.Testing;
#if TELSAREN_STUDIO_AUTOMATION
using System.Collections.Concurrent;
#endif

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    internal async Task RunTestGlyphAsync(TelsarenSource source, int sourceLine,
        bool debug, bool wholeClass = false)
    {
        if (!FlushApplicationThemeEdits())
        {
            return;
        }

        if (CurrentSolution is null || source.BuildScope != SourceBuildScope.Test)
        {
            return;
        }

        var project = FindProjectContainingSource(source);
        if (project is null)
        {
            return;
        }

        FlushAllEdits();
        var compilation = await CompileTestsRevisionSafeAsync(
            CurrentSolution, project, CancellationToken.None);
        if (compilation.Manifest is not null)
        {
            TestExplorer.UpdateDiscovery(compilation.Manifest);
        }

        if (!compilation.Succeeded)
        {
            FocusTestExplorer();
            StatusText = compilation.Errors.FirstOrDefault()?.Message ?? "Tests did not compile.";
            return;
        }

        var declaration = TestExplorer.FindDeclarationAtSource(source.Id, sourceLine);
        if (declaration is null)
        {
            StatusText = "No discovered test declaration is on this line.";
            return;
        }

        var descriptors = wholeClass || declaration.ClassLine == sourceLine
            ? TestExplorer.GetClassDescriptors(source.Id, sourceLine)
            : [declaration];
        if (debug)
        {
            descriptors = [declaration];
        }

        await RunTestsAsync(
            new[] { project },
            new Dictionary<string, IReadOnlyList<string>>
            {
                [project.Id] = descriptors.Select(test => test.StableId).ToArray()
            },
            debug: debug);
    }

    private async Task<TestCompilationSnapshot> CompileTestsRevisionSafeAsync(
        TelsarenSolution solution,
        TelsarenProject project,
        CancellationToken cancellationToken)
    {
        TestCompilationSnapshot? snapshot = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var revision = solution.SolutionRevision;
            snapshot = await Task.Run(
                () => _testCompilationService.Compile(solution, project, cancellationToken),
                cancellationToken);
            if (revision == solution.SolutionRevision)
            {
                return snapshot;
            }
        }

        return snapshot
            ?? throw new InvalidOperationException("Test compilation could not obtain a stable source snapshot.");
    }

    private Task<TestDebuggerBootstrap> StartTestDebugSessionAsync(TestCompilationSnapshot compilation,
        CancellationToken cancellationToken)
    {
        if (!_interactiveDebuggerCoordinator.TryAcquire(
                InteractiveDebuggerKind.Test,
                out var lease,
                out var activeKind))
        {
            throw new InvalidOperationException(
                $"Cannot debug a test while {activeKind?.ToDisplayName() ?? "another debugger"} is active.");
        }
        _testDebuggerLease = lease;

        var scriptSessionId = Guid.NewGuid().ToString("D");
        var authenticationToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

        var transport = new Telsaren.DebugProtocol.AuthenticatedIdeScriptDebugServerTransport(
            new Telsaren.DebugProtocol.NamedPipeServerTransport(
                Telsaren.DebugProtocol.NamedPipeNames.CreateDebugPipeName("otest")),
            scriptSessionId,
            authenticationToken);
        var session = new RemoteDebugSession(transport);
        _testDebugSession = session;
        _debugSession = session;
        _testDebugRunSessionId = BeginRunSession();
        var runSessionId = _testDebugRunSessionId;
        Action<DebugPauseSnapshot> testPausedHandler = snapshot =>
            TryStartExecutionLease(runSessionId,
                KnownExecutionLane.TestDebug.SavedEditsCommit,
                $"Test pause line {snapshot.Location.Line}",
                [KnownExecutionLane.TestDebug.SnapshotRefresh,
                 KnownExecutionLane.Visual.CursorUpdate],
                owner => Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (TryBeginDebugSnapshot(owner, snapshot))
                    {
                        HandleDebugPaused(snapshot, owner);
                    }
                }));
        Action testResumedHandler = () =>
            Dispatcher.UIThread.InvokeAsync(HandleDebugResumed);
        Action<int, List<LocalVariableEntry>> testLocalsHandler = (frameIndex, locals) =>
            TryStartExecutionLease(runSessionId,
                KnownExecutionLane.TestDebug.SnapshotRefresh,
                $"Test locals for frame {frameIndex}",
                [KnownExecutionLane.Profiler.DecoratedProject],
                owner => Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ApplyLocals(frameIndex, locals);
                }));
        _testPausedHandler = testPausedHandler;
        _testResumedHandler = testResumedHandler;
        _testLocalsHandler = testLocalsHandler;
        session.Paused += testPausedHandler;
        session.Resumed += testResumedHandler;
        session.LocalsReceived += testLocalsHandler;
        IsRunning = true;
        IsPaused = false;
        CanStep = false;
        CallStack.Clear();
        Locals.Clear();
        IsDebugSnapshotStale = false;
        CurrentPausedLine = null;
        CurrentPausedFile = null;
        BeginDebugRunBottomPanelSession(2);
        DebuggerTab = new DebuggerTabViewModel();
        OpenTabs.Add(DebuggerTab);

        var breakpointSnapshot = CreateBreakpointSnapshot();
        var watchpoints = CreateWatchpointSpecs();
        _testDebugConnectionTask = session.ConnectAsync(
            observation =>
            {
                var operationId = observation.OperationId;
                return TryStartReportedExecutionLease(
                    operationId == 0 ? runSessionId : operationId,
                    KnownExecutionLane.TestDebug.Connect,
                    observation.Snapshot,
                    state =>
                    {
                        IsRunning = state != ExecutionRunState.Idle;
                        IsPreparingRun = state != ExecutionRunState.Idle;
                        RunState = state;
                        if (state == ExecutionRunState.Idle)
                        {
                            IsPaused = false;
                            CanStep = false;
                            GutterClickState = GutterInteractionState.Idle;
                        }
                        return Task.CompletedTask;
                    });
            },
            observation => TryStartReportedExecutionLease(
                observation.OperationId == 0 ? runSessionId : observation.OperationId,
                KnownExecutionLane.TestDebug.TargetMessage,
                observation.Snapshot,
                _ => Task.CompletedTask),
            cancellationToken);
        return Task.FromResult(new TestDebuggerBootstrap(
            1, session.ConnectionInfo,
            scriptSessionId, authenticationToken));
    }

    private void EndTestDebugSession()
    {
        var session = _testDebugSession;
        if (session is null && _testDebuggerLease is null)
        {
            return;
        }

        if (session is not null)
        {
            if (_testPausedHandler is not null)
            {
                session.Paused -= _testPausedHandler;
            }
            if (_testResumedHandler is not null)
            {
                session.Resumed -= _testResumedHandler;
            }
            if (_testLocalsHandler is not null)
            {
                session.LocalsReceived -= _testLocalsHandler;
            }
            session.Dispose();
        }

        if (ReferenceEquals(_debugSession, session))
        {
            _debugSession = null;
        }
        _testDebugSession = null;
        _testDebugConnectionTask = null;
        _testPausedHandler = null;
        _testResumedHandler = null;
        _testLocalsHandler = null;
        _testDebuggerLease?.Dispose();
        _testDebuggerLease = null;
        IsRunning = false;
        IsPaused = false;
        CanStep = false;
        CurrentPausedLine = null;
        CurrentPausedFile = null;
        CallStack.Clear();
        Locals.Clear();
        IsDebugSnapshotStale = false;
        ClearDebugCodeView("");
        if (_testDebugRunSessionId != 0)
        {
            EndRunSession(_testDebugRunSessionId);
        }
        _testDebugRunSessionId = 0;
        if (DebuggerTab is not null)
        {
            OpenTabs.Remove(DebuggerTab);
            DebuggerTab = null;
        }
        SelectedBottomPanelIndex = 8;
        IsBottomPanelCollapsed = false;
        EndDebugRunBottomPanelSession(true);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync() => await RunWithTargetAsync(RunTargetItem.Local);

    [RelayCommand]
    private async Task RunRemotelyAsync(RunTargetItem target)
    {
        if (RejectMobileOperation("Run Remotely"))
        {
            return;
        }

        var resolved = ResolveRemoteRunTarget(target);
        if (resolved is null)
        {
            StatusText = "No remote run targets configured";
            return;
        }

        SelectedRunTarget = resolved;
        await RunWithTargetAsync(resolved);
    }

    // ── Profiling ──────────────────────────────────────────────────

    [RelayCommand]
    private Task ProfileAppAsync() => ProfileWithTargetAsync(RunTargetItem.Local);

    [RelayCommand]
    private async Task ProfileRemotelyAsync(RunTargetItem target)
    {
        if (RejectMobileOperation("Profile Remotely")) return;
        var resolved = ResolveRemoteRunTarget(target);
        if (resolved is null)
        {
            StatusText = "No remote profile targets configured";
            return;
        }

        SelectedRunTarget = resolved;
        await ProfileWithTargetAsync(resolved);
    }

    private RunTargetItem? ResolveRemoteRunTarget(RunTargetItem? target)
    {
        if (target?.IsRemote == true)
        {
            return target;
        }
        if (SelectedRunTarget.IsRemote && RemoteRunTargets.Contains(SelectedRunTarget))
        {
            return SelectedRunTarget;
        }
        return RemoteRunTargets.FirstOrDefault();
    }

    private async Task ProfileWithTargetAsync(RunTargetItem runTarget)
    {
        if (RejectMobileOperation("Profile (not supported in Mobile V1)")) return;
        if (!FlushApplicationThemeEdits())
        {
            return;
        }

        if (IsRunBusy || IsBuilding) return;
        if (CurrentSolution is null || ApplicationProject is null)
        {
            StatusText = "Nothing to profile";
            return;
        }

        // Profiling is wired for the command-line and desktop project types only.
        var solution = CurrentSolution;
        var project = ApplicationProject;
        if (project.Type is not (ProjectType.CommandLine or ProjectType.Desktop))
        {
            StatusText = "Only command-line and desktop projects can be profiled";
            return;
        }

        var profileBackend = _runService.ResolveBackend(project);

        if (await BlockWhenProjectPluginsMissingAsync(solution, new List<TelsarenProject> { project }, "Profile"))
            return;

        var authorisation = await AuthoriseLicensedFeatureAsync("Profile");
        if (authorisation is null)
        {
            return;
        }

        FlushAllEdits();
        var runGeneration = InvalidateBackgroundCompilation();
        var compilation = solution.GetCompilationSourcesWithMap(project);
        var sources = compilation.Sources;
        var rawSources = compilation.RawSourceByFile;
        var nestedSegments = compilation.NestedSegments;
        _latestSources = sources;
        _latestRawSources = rawSources;
        _latestNestedSegments = nestedSegments;

        var profileCts = new CancellationTokenSource();
        var profileToken = profileCts.Token;
        _cts = profileCts;
        _currentRunTarget = runTarget;
        var runSessionId = BeginRunSession();

        _isProfiling = true;
        IsPreparingRun = true;
        IsPaused = false;
        RunTitleText = $"Profiling {project.Name}...";
        RunStatusText = "Compiling profile-instrumented project...";
        StatusText = RunStatusText;
        ClearTerminal?.Invoke();
        SelectedBottomPanelIndex = 7;
        WriteTerminalOutput?.Invoke(profileBackend.LogMessage + "\n");
        if (IsBottomPanelCollapsed)
        {
            IsBottomPanelCollapsed = false;
        }

        var outputBatcher = CreateRunOutputBatcher(runSessionId);
        void WriteOutput(string text, RunOutputKind outputKind) =>
            outputBatcher.Enqueue(text, outputKind);

        Func<string?>? onInput = null;
        if (!runTarget.IsRemote && project.Type == ProjectType.CommandLine
            && RequestInputLine is not null)
        {
            var inputDelegate = RequestInputLine;
            onInput = () => inputDelegate(profileToken).GetAwaiter().GetResult();
        }

        var remotePluginCapabilities = (global::Telsaren.DebugProtocol.DeploymentCapabilities?)null;
        IReadOnlyList<CompilationError> workerWarnings = Array.Empty<CompilationError>();
        ProfileRunResult result;

        try
        {
            var buildSettings = CreateEffectiveBuildSettings(project);
            if (runTarget.IsRemote && runTarget.Remote is { } probeTarget)
            {
                if (profileBackend.Backend == OperationBackend.Compiled)
                {
                    remotePluginCapabilities = await RunService.ProbeRemoteCompiledCapabilitiesAsync(
                        probeTarget.Host, probeTarget.Port, profileToken);
                }
                else if (HasExecutionPlugins(solution, project))
                {
                    remotePluginCapabilities = await RunService.ProbeRemotePluginCapabilitiesAsync(
                        probeTarget.Host, probeTarget.Port, profileToken);
                }
                else
                {
                    remotePluginCapabilities = await RunService.TryProbeRemoteTargetCapabilitiesAsync(
                        probeTarget.Host, probeTarget.Port, profileToken);
                }
            }

            var remoteTargetOS = runTarget.IsRemote
                ? BuildTargetInfo.GetRemoteTargetOS(remotePluginCapabilities!)
                : BuildTargetInfo.GetLocalTargetOS();
            var resources = ProjectAssetDeployment.CollectResources(solution, project, null);
            resources.AddRange(PluginDeploymentBuilder.BuildResources(solution, project, remotePluginCapabilities?.Rid));
            var buildResult = await Task.Run(() =>
                WorkerDeploymentBuilder.BuildProfile(solution, project,
                    remoteTargetOS, remotePluginCapabilities, profileToken), profileToken);
            workerWarnings = buildResult.Warnings;
            if (!buildResult.Success)
            {
                result = new ProfileRunResult(buildResult.Errors.ToList(), false, null);
            }
            else
            {
                resources.AddRange(buildResult.Resources);

                var reporter = new Progress<string>(text => WriteOutput(text, RunOutputKind.Header));

                var remoteTarget = runTarget.IsRemote ? runTarget.Remote : null;
                if (remoteTarget is not null)
                {
                    result = await _runService.ProfileRemoteAsync(
                        authorisation, sources, remoteTarget.Host, remoteTarget.Port,
                        text => WriteOutput(text, RunOutputKind.Output),
                        text => WriteOutput(text, RunOutputKind.Error),
                        buildSettings, project.Metadata, resources, profileToken,
                        project.Type, nestedSegments, reporter,
                        compilation.EventHandlerSources, compilation.BuiltInApiCatalog,
                        compilation.WebLayoutDiagnostics, remotePluginCapabilities,
                        profileBackend.Backend);
                }
                else
                {
                    result = await _runService.ProfileAsync(
                        authorisation, sources,
                        text => WriteOutput(text, RunOutputKind.Output),
                        text => WriteOutput(text, RunOutputKind.Error),
                        onInput, buildSettings, profileToken, project.Type,
                        project.AppIconData, project.Metadata, resources,
                        nestedSegments, reporter,
                        compilation.EventHandlerSources, compilation.BuiltInApiCatalog,
                        compilation.WebLayoutDiagnostics,
                        status => RunStatusText = status,
                        profileBackend.Backend);
                }
            }
        }
        catch (OperationCanceledException) when (profileToken.IsCancellationRequested)
        {
            result = new ProfileRunResult(new List<CompilationError>(), true, null);
        }
        catch (Exception ex)
        {
            result = new ProfileRunResult(
                new List<CompilationError> { new CompilationError("Profile Error", ex.Message, "", 0, 0) },
                false, null);
        }

        try
        {
            if (result.Report is not null)
            {
                var report = new ProfileSessionViewModel(
                    result.Report with
                    {
                        ProjectName = project.Name,
                        TargetName = runTarget.DisplayName
                    },
                    project.Name,
                    runTarget.DisplayName);
                ProfileSessions.Add(report);
                SelectedProfileSession = report;
            }
            var adjustedErrors = AdjustErrorDisplayLines(
                result.Errors, rawSources, nestedSegments);
            var adjustedWarnings = AdjustErrorDisplayLines(
                workerWarnings.ToList(), rawSources, nestedSegments);
            ErrorCount = adjustedErrors.Count;
            if (adjustedErrors.Count > 0)
            {
                foreach (var e in adjustedErrors)
                    WriteOutput(FormatDiagnosticForTerminal(e) + "\n", RunOutputKind.Error);
                ReplaceAnalysisDiagnostics(adjustedErrors.Concat(adjustedWarnings), rawSources);
                if (result.Report is null)
                {
                    SelectedBottomPanelIndex = 1;
                }
                StatusText = $"{adjustedErrors[0].Phase} ({adjustedErrors.Count} error{(adjustedErrors.Count == 1 ? "" : "s")})";
                return;
            }

            if (!IsCurrentBackgroundCompilationGeneration(runGeneration))
            {
                StatusText = "Profile completed; source changed during the session";
                NotifySourceChanged();
                return;
            }

            ReplaceAnalysisDiagnostics(adjustedWarnings, rawSources);

            StatusText = result.Report?.Completion switch
            {
                ProfileCompletionKind.Stopped =>
                    "Profile stopped — results available",
                ProfileCompletionKind.RuntimeError =>
                    "Profile ended with a runtime error — partial results available",
                _ => result.WasCancelled && result.Report is null
                    ? "Profile stopped — no final profile recovered"
                    : "Profile finished"
            };
        }
        finally
        {
            await outputBatcher.FlushAsync();
            IsPreparingRun = false;
            IsRunning = false;
            _isProfiling = false;
            _currentRunTarget = RunTargetItem.Local;
            EndRunSession(runSessionId);
            profileCts.Dispose();
            if (ReferenceEquals(_cts, profileCts))
            {
                _cts = null;
            }
        }
    }
}
