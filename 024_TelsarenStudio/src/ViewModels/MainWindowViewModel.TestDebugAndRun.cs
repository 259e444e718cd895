/*
 * Runs, debugs and locates tests from the editor gutter, the caret and the test explorer, and runs
 * the application under the profiler locally or on a remote target. Test commands find a test
 * descriptor, compile the test project against an unchanging solution revision, and refresh
 * discovery. They then pass a map of project id to test stable ids to RunTestsAsync. Debugging a
 * test takes the interactive-debugger lease, opens an authenticated named-pipe debug server and
 * attaches pause, resume and locals handlers that post to the UI thread; EndTestDebugSession
 * detaches and resets all of it. Profiling builds a profile-instrumented worker deployment, runs
 * it, and publishes any report as a profile session; a finally block resets run state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Views;
using Telsaren.Studio.Services;
using MarkdownScrollViewer = Markdown.Avalonia.MarkdownScrollViewer;
using Markdown.Avalonia.Parsers;
using Telsaren.CompiledRuntime;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.Automation;
using Telsaren.Testing;
using Telsaren.TestProtocol;
using Telsaren.VM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsaren.Runtime.Packaging;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    [RelayCommand]
    private async Task DebugTestAtCaretAsync()
    {
        // Resolving recompiles the test project and refreshes discovery, so the caret is matched
        // against the current source and not an older test list.
        var descriptor = await ResolveTestAtCaretAsync();
        if (descriptor == null || CurrentSolution == null)
        {
            StatusText = "No discovered test is at the caret.";
            FocusTestExplorer();
            return;
        }
        // The search covers exactly three levels: project nodes, then class nodes, then test
        // nodes. If no node matches, SelectedNode becomes null and DebugSelectedTestAsync returns
        // without starting anything.
        TestExplorer.SelectedNode = TestExplorer.RootNodes
            .SelectMany(project => project.Children)
            .SelectMany(testClass => testClass.Children)
            .FirstOrDefault(node => node.StableId == descriptor.StableId);
        await DebugSelectedTestAsync();
    }

    [RelayCommand]
    private async Task DebugSelectedTestAsync()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        if (descriptor == null || CurrentSolution == null) return;
        var project = CurrentSolution.Projects.FirstOrDefault(candidate => candidate.Id == descriptor.ProjectId);
        if (project == null) return;
        // The filter map holds one entry, keyed by the project id, listing only this test's stable
        // id, so a single test runs in debug mode.
        await RunTestsAsync([project], new Dictionary<string, IReadOnlyList<string>> { [project.Id] = [descriptor.StableId] }, debug: true);
    }

    [RelayCommand]
    private void StopTests()
    {
        // Both calls are null-conditional, so the command works when only a debug session, only a
        // cancellable run, or neither exists.
        _testDebugSession?.Stop();
        _testRunCancellation?.Cancel();
        StatusText = "Stopping tests…";
    }

    [RelayCommand]
    private void OpenSelectedTestDeclaration()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        if (descriptor != null)
            NavigateToFile(descriptor.SourceKey, descriptor.Line);
    }

    [RelayCommand]
    private async Task CopySelectedTestFailureAsync()
    {
        // Copies TestExplorer.DetailsText as it stands; nothing here checks that the selected test
        // actually failed.
        if (TestExplorer.SelectedNode != null)
            await CopyTextToClipboardAsync(TestExplorer.DetailsText);
    }

    [RelayCommand]
    private async Task CopySelectedTestNameAsync()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        if (descriptor != null)
            await CopyTextToClipboardAsync(descriptor.FullyQualifiedName);
    }

    [RelayCommand]
    private async Task CopySelectedTestCliFilterAsync()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        // The fully qualified name is placed between double quotes inside the generated
        // command-line filter.
        if (descriptor != null)
            await CopyTextToClipboardAsync($"telsaren test --filter \"{descriptor.FullyQualifiedName}\"");
    }

    private async Task<TestDescriptor?> ResolveTestAtCaretAsync()
    {
        // Only an item tab that has a source file qualifies; the property pattern binds that file
        // to source.
        if (ActiveTab is not ItemTabViewModel { SourceFile: { } source } || CurrentSolution == null)
            return null;
        var project = FindProjectContainingSource(source);
        // Sources outside the test build scope never resolve to a test, even when their project is
        // found.
        if (project == null || source.BuildScope != SourceBuildScope.Test) return null;
        // Pending edits are flushed before compiling, so the compile sees the text currently in
        // the editors.
        FlushAllEdits();
        var compilation = await CompileTestsRevisionSafeAsync(CurrentSolution, project, CancellationToken.None);
        // Discovery is updated whenever a manifest comes back, even if compilation also reported
        // errors.
        if (compilation.Manifest != null) TestExplorer.UpdateDiscovery(compilation.Manifest);
        return TestExplorer.FindAtSource(source.Id, CursorLine);
    }

    private void OnTestGlyphsChanged()
    {
        // Bumping TestGlyphsVersion through ApplyRunUiState gives the editor a changing value to
        // watch so it redraws the gutter glyphs.
        ApplyRunUiState(() => TestGlyphsVersion++);
    }

    internal Editor.TestGlyphState GetTestGlyphState(SourceFile source, int sourceLine)
    {
        // Precedence: a non-test source or a line with no glyph gives None; Running beats Stale,
        // and Stale beats the last result. Failed, Error and TimedOut all show as Failed, and any
        // other status shows as Neutral.
        if (source.BuildScope != SourceBuildScope.Test) return Editor.TestGlyphState.None;
        var glyph = TestExplorer.GetGlyph(source.Id, sourceLine);
        if (glyph == null) return Editor.TestGlyphState.None;
        if (glyph.IsRunning) return Editor.TestGlyphState.Running;
        if (glyph.IsStale) return Editor.TestGlyphState.Stale;
        return glyph.Status switch
        {
            Telsaren.Testing.TestResultStatus.Passed => Editor.TestGlyphState.Passed,
            Telsaren.Testing.TestResultStatus.Failed or Telsaren.Testing.TestResultStatus.Error or Telsaren.Testing.TestResultStatus.TimedOut => Editor.TestGlyphState.Failed,
            Telsaren.Testing.TestResultStatus.Skipped => Editor.TestGlyphState.Skipped,
            _ => Editor.TestGlyphState.Neutral,
        };
    }

    internal async Task RunTestGlyphAsync(SourceFile source, int sourceLine, bool debug, bool wholeClass = false)
    {
        // A false result from the project-editor flush stops the command before anything is
        // compiled.
        if (!FlushProjectEditorEdits()) return;
        if (CurrentSolution == null || source.BuildScope != SourceBuildScope.Test) return;
        var project = FindProjectContainingSource(source);
        if (project == null) return;
        FlushAllEdits();
        var compilation = await CompileTestsRevisionSafeAsync(CurrentSolution, project, CancellationToken.None);
        if (compilation.Manifest != null) TestExplorer.UpdateDiscovery(compilation.Manifest);
        if (!compilation.Succeeded)
        {
            FocusTestExplorer();
            StatusText = compilation.Errors.FirstOrDefault()?.Message ?? "Tests did not compile.";
            return;
        }
        // A line matches only if it holds a discovered declaration, either a test or its class.
        var selected = TestExplorer.FindDeclarationAtSource(source.Id, sourceLine);
        if (selected == null) { StatusText = "No discovered test declaration is on this line."; return; }
        IReadOnlyList<TestDescriptor> tests = !wholeClass && selected.ClassLine != sourceLine
            ? [selected]
            : TestExplorer.GetClassDescriptors(source.Id, sourceLine);
        // Debugging always narrows to the single selected descriptor, overriding the class-wide
        // choice above.
        if (debug) tests = [selected];
        await RunTestsAsync(
            [project],
            new Dictionary<string, IReadOnlyList<string>> { [project.Id] = tests.Select(test => test.StableId).ToArray() },
            debug: debug);
    }

    private async Task<TestCompilationSnapshot> CompileTestsRevisionSafeAsync(
        TelsarenSolution solution, TelsarenProject project, CancellationToken cancellationToken)
    {
        // Makes up to three compile attempts and returns as soon as SolutionRevision is the same
        // before and after one. If the revision changes during all three, the last snapshot is
        // returned anyway.
        TestCompilationSnapshot? lastSnapshot = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var revision = solution.SolutionRevision;
            // Compilation runs on the thread pool so the UI thread stays free; the same token
            // cancels both the queued task and the compile itself.
            lastSnapshot = await Task.Run(() => _testCompilationService.Compile(solution, project, cancellationToken), cancellationToken);
            if (revision == solution.SolutionRevision) return lastSnapshot;
        }
        return lastSnapshot ?? throw new InvalidOperationException("Test compilation could not obtain a stable source snapshot.");
    }

    private Task<TestDebuggerBootstrap> StartTestDebugSessionAsync(
        TestCompilationSnapshot compilation, CancellationToken cancellationToken)
    {
        // The coordinator allows one interactive debugger kind at a time; if another holds it, the
        // thrown message names the active kind when it is known.
        if (!_interactiveDebuggerCoordinator.TryAcquire(
            InteractiveDebuggerKind.Test, out var lease, out var activeKind))
        {
            throw new InvalidOperationException(
                $"Cannot debug a test while {activeKind?.ToDisplayName() ?? "another debugger"} is active.");
        }
        // The lease is kept in a field so EndTestDebugSession can release it.
        _testDebuggerLease = lease;

        // The session id is a hyphenated GUID and the token is 32 random bytes written as 64
        // lowercase hex characters; both go to the authenticated transport and into the returned
        // bootstrap.
        var sessionId = Guid.NewGuid().ToString("D");
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var innerServer = new NamedPipeServerTransport(NamedPipeNames.CreateDebugPipeName("otest"));
        var server = new AuthenticatedIdeScriptDebugServerTransport(innerServer, sessionId, token);
        var session = new RemoteDebugSession(server);
        // The session is stored both as the test session and as the shared _debugSession, so the
        // general debugger commands act on it while it runs.
        _testDebugSession = session;
        _debugSession = session;
        // The handlers capture this id in a local and compare it with the field, which
        // EndTestDebugSession resets to 0, so events from an ended session do not alter the
        // current pause UI or locals.
        _testDebugRunSessionId = BeginRunSession();
        var runSessionId = _testDebugRunSessionId;
        // Session events are posted to the UI thread before any bound property or collection is
        // touched.
        _testPausedHandler = snapshot =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                IsPaused = true;
                IsRunning = true;
                CanStep = true;
                IsDebugSnapshotStale = false;
                UpdateDebuggerState(snapshot);
                RefreshDebugCodeView();
                // Only the pause UI depends on the session still being current; the other updates
                // in this handler run for every pause event.
                if (runSessionId == _testDebugRunSessionId)
                    ApplyDebugPauseUi();
                UpdateWatchView();
                SelectedBottomPanelIndex = 8;
                TestExplorer.IsRunning = true;
                FocusTestExplorer();
            });
        };
        // A resume keeps IsRunning true and only turns off paused and stepping state.
        _testResumedHandler = () =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                IsPaused = false;
                CanStep = false;
                TestExplorer.IsRunning = true;
            });
        };
        _testLocalsHandler = (frameIndex, variables) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Only the selected frame's locals of the current session are shown.
                if (runSessionId != _testDebugRunSessionId || frameIndex != GetSelectedDebugFrameIndex()) return;
                Locals.Clear();
                foreach (var local in variables)
                    Locals.Add(local);
            });
        };
        // The handlers are kept in fields so EndTestDebugSession can unsubscribe exactly these
        // delegates.
        session.Paused += _testPausedHandler;
        session.Resumed += _testResumedHandler;
        session.LocalsReceived += _testLocalsHandler;
        // Debugger state is reset before any runner connects, so nothing from an earlier debug
        // session shows.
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

        // Breakpoints and watchpoints are captured now; the connection task sends this snapshot
        // rather than the state at the moment of connection.
        var breakpointSnapshot = CreateBreakpointSnapshot();
        var watchpoints = CreateWatchpointSpecs();
        // The server accepts a single connection; once the runner is connected (and the session
        // reads its events) it gets the breakpoints and watchpoints, as a run does.
        async Task ConnectTestDebuggerAsync()
        {
            await session.WaitForConnectionAsync(cancellationToken);
            session.SyncBreakpoints(breakpointSnapshot, BreakOnException);
            session.SyncWatchpoints(watchpoints);
        }
        // The connection task is kept in a field but not awaited, so the bootstrap is returned
        // before the runner connects.
        _testDebugConnectionTask = ConnectTestDebuggerAsync();

        // The result is already complete; the method does its work synchronously and returns a
        // Task only to fit an asynchronous caller.
        return Task.FromResult(new TestDebuggerBootstrap(1, session.ConnectionInfo, sessionId, token));
    }

    private void EndTestDebugSession()
    {
        // Nothing happens when neither a session nor a lease exists, so the method can be called
        // more than once.
        var session = _testDebugSession;
        var lease = _testDebuggerLease;
        if (session == null && lease == null) return;
        if (session != null)
        {
            // Handlers are detached before Dispose, so the disposed session no longer reaches this
            // view model.
            if (_testPausedHandler != null) session.Paused -= _testPausedHandler;
            if (_testResumedHandler != null) session.Resumed -= _testResumedHandler;
            if (_testLocalsHandler != null) session.LocalsReceived -= _testLocalsHandler;
            session.Dispose();
        }
        // The shared _debugSession is cleared only if it still refers to this session, leaving any
        // other debugger that replaced it in place.
        if (ReferenceEquals(_debugSession, session))
            _debugSession = null;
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

        // A value of 0 means no run session was begun, so EndRunSession is skipped.
        if (_testDebugRunSessionId != 0)
            EndRunSession(_testDebugRunSessionId);
        _testDebugRunSessionId = 0;

        // Removes the debugger tab added when the session started.
        if (DebuggerTab != null)
        {
            OpenTabs.Remove(DebuggerTab);
            DebuggerTab = null;
        }
        // The bottom panel is shown, not collapsed, after the debug session ends.
        SelectedBottomPanelIndex = 8;
        IsBottomPanelCollapsed = false;
        EndDebugRunBottomPanelSession(true);
    }

    // ===== Run / Build =====

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        // Run always uses the local target; remote runs go through RunRemotelyAsync.
        await RunWithTargetAsync(RunTargetItem.Local);
    }

    [RelayCommand]
    private async Task RunRemotelyAsync(RunTargetItem target)
    {
        if (RejectMobileOperation("Run Remotely")) return;
        // Resolution order: the given target if it is remote, then the selected target if it is
        // remote and still listed, then the first remote target; null when none is configured.
        var resolved = ResolveRemoteRunTarget(target);
        if (resolved == null)
        {
            StatusText = "No remote run targets configured";
            return;
        }
        // The resolved target becomes the selection, so a later remote command without a usable
        // target picks the same one.
        SelectedRunTarget = resolved;
        await RunWithTargetAsync(resolved);
    }

    [RelayCommand]
    private Task ProfileAppAsync() => ProfileWithTargetAsync(RunTargetItem.Local);

    [RelayCommand]
    private async Task ProfileRemotelyAsync(RunTargetItem target)
    {
        if (RejectMobileOperation("Profile Remotely")) return;
        var resolved = ResolveRemoteRunTarget(target);
        if (resolved == null)
        {
            StatusText = "No remote profile targets configured";
            return;
        }
        SelectedRunTarget = resolved;
        await ProfileWithTargetAsync(resolved);
    }

    private RunTargetItem? ResolveRemoteRunTarget(RunTargetItem? target)
    {
        if (target?.IsRemote == true) return target;
        if (SelectedRunTarget.IsRemote && RemoteRunTargets.Contains(SelectedRunTarget))
            return SelectedRunTarget;
        return RemoteRunTargets.FirstOrDefault();
    }

    /// <summary>
    /// Compiles the application project with its effective build settings, runs it under the
    /// profiler locally or on a remote target, and appends the resulting report to
    /// <see cref="ProfileSessions"/>.
    /// </summary>
    private async Task ProfileWithTargetAsync(RunTargetItem runTarget)
    {
        // Each guard returns before any run state is set, so none of these early exits needs the
        // cleanup in the finally block.
        if (RejectMobileOperation("Profile (not supported in Mobile V1)")) return;
        if (!FlushProjectEditorEdits()) return;
        if (IsRunBusy || IsBuilding) return;
        if (CurrentSolution == null || ApplicationProject == null) { StatusText = "Nothing to profile"; return; }

        var solution = CurrentSolution;
        var project = ApplicationProject;
        // Only command-line and desktop projects pass this check.
        if (project.Type != ProjectType.CommandLine && project.Type != ProjectType.Desktop)
        {
            StatusText = "Only command-line and desktop projects can be profiled";
            return;
        }

        // The backend is resolved first because its log message opens the terminal output and its
        // kind picks the remote probe and overrides the run.
        var profileBackend = _runService.ResolveBackend(project);
        if (await BlockWhenProjectPluginsMissingAsync(solution, [project], "Profile")) return;
        var authorisation = await AuthoriseLicensedFeatureAsync("Profile");
        // A null authorisation ends the command before any state is set.
        if (authorisation == null) return;

        FlushAllEdits();
        // The generation captured here is compared after the run to detect whether the source
        // changed during profiling.
        var runGeneration = InvalidateBackgroundCompilation();
        var compilation = solution.GetCompilationSourcesWithMap(project);
        var sources = compilation.Sources;
        var rawSources = compilation.RawSourceByFile;
        var nestedSegments = compilation.NestedSegments;
        // The compiled sources and maps are kept in fields as the latest set used for a run.
        _latestSources = sources;
        _latestRawSources = rawSources;
        _latestNestedSegments = nestedSegments;

        // The token source is published in _cts; the finally block clears _cts only if it still
        // holds this instance, in case it was replaced.
        var profileCts = new CancellationTokenSource();
        var profileToken = profileCts.Token;
        _cts = profileCts;
        _currentRunTarget = runTarget;
        // This run session id ties the output batcher to the run and is ended in the finally
        // block.
        int runSessionId = BeginRunSession();

        _isProfiling = true;
        IsPreparingRun = true;
        IsPaused = false;
        RunTitleText = $"Profiling {project.Name}...";
        RunStatusText = "Compiling profile-instrumented project...";
        StatusText = RunStatusText;
        ClearTerminal?.Invoke();
        SelectedBottomPanelIndex = 7;
        WriteTerminalOutput?.Invoke(profileBackend.LogMessage + "\n");
        // Reveal the bottom panel if it was collapsed.
        if (IsBottomPanelCollapsed)
            IsBottomPanelCollapsed = false;

        var outputBatcher = CreateRunOutputBatcher(runSessionId);
        // Stdin / Readln() — only meaningful locally (CLI profile).
        Func<string?>? onInput = null;
        // Console input is wired only for local command-line profiling and only when an input
        // delegate exists.
        if (!runTarget.IsRemote && project.Type == ProjectType.CommandLine && RequestInputLine != null)
        {
            var inputDelegate = RequestInputLine;
            onInput = () =>
            {
                // GetResult blocks the thread that calls onInput until a line arrives; null, or a
                // cancelled profile, is returned as null.
                var line = inputDelegate(profileToken).GetAwaiter().GetResult();
                if (line == null || profileToken.IsCancellationRequested)
                    return null;
                return line;
            };
        }
        IReadOnlyList<CompilationError> workerWarnings = Array.Empty<CompilationError>();
        ProfileRunResult result;

        try
        {
            var buildSettings = CreateEffectiveBuildSettings(project);
            DeploymentCapabilities? remotePluginCapabilities = null;
            // The probe depends on the backend: the compiled probe for the C# backend, the plugin
            // probe when the project has execution plugins, otherwise a general capabilities
            // probe. Local profiling leaves the capabilities null.
            if (runTarget.IsRemote && runTarget.Remote is { } remote)
            {
                if (profileBackend.Backend == OperationBackend.CSharp)
                    remotePluginCapabilities = await RunService.ProbeRemoteCompiledCapabilitiesAsync(remote.Host, remote.Port, profileToken);
                else if (HasExecutionPlugins(solution, project))
                    remotePluginCapabilities = await RunService.ProbeRemotePluginCapabilitiesAsync(remote.Host, remote.Port, profileToken);
                else
                    remotePluginCapabilities = await RunService.TryProbeRemoteTargetCapabilitiesAsync(remote.Host, remote.Port, profileToken);
            }
            // The remote OS comes from the probed capabilities and the local OS from the host; the
            // worker build uses it as the compilation target.
            Telsaren.Compiler.CompilationTargetOS remoteTargetOS = runTarget.IsRemote
                ? Telsaren.Studio.Models.BuildTargetInfo.GetRemoteTargetOS(remotePluginCapabilities)
                : Telsaren.Studio.Models.BuildTargetInfo.GetLocalTargetOS();

            // Resources gather project assets, then plugin resources for the target RID, and the
            // worker's own resources only after a successful build.
            var profileResources = ProjectAssetDeployment.CollectResources(solution, project);
            profileResources.AddRange(PluginDeploymentBuilder.BuildResources(solution, project, remotePluginCapabilities?.Rid));
            // The worker is built on the thread pool with profile instrumentation for the target
            // RID and OS.
            var workerBuild = await Task.Run(() =>
                WorkerDeploymentBuilder.Build(solution, project, true, profileToken, CompilationInstrumentation.Profile,
                    targetRid: remotePluginCapabilities?.Rid, targetOS: remoteTargetOS), profileToken);
            workerWarnings = workerBuild.Warnings;
            if (!workerBuild.Success)
            {
                // A failed worker build is turned into an uncancelled result with its errors and
                // no report, so the profiler never runs.
                result = new ProfileRunResult(workerBuild.Errors.ToList(), false, null);
            }
            else
            {
                profileResources.AddRange(workerBuild.Resources);
                // Progress messages are posted to the UI thread and shown as operating-system
                // output.
                var progress = new Progress<string>(message =>
                {
                    Dispatcher.UIThread.Post(() => AppendOutput(message, RunOutputKind.OperatingSystemMessage));
                });

                if (runTarget.IsRemote && runTarget.Remote is { } rt)
                {
                    // The remote call gets host, port and probed capabilities but no input
                    // callback.
                    result = await _runService.ProfileRemoteAsync(
                        authorisation: authorisation,
                        sources: sources,
                        host: rt.Host,
                        port: rt.Port,
                        onChunk: text => AppendOutput(text, RunOutputKind.Standard),
                        onError: msg => AppendOutput(msg, RunOutputKind.Error),
                        buildSettings: buildSettings,
                        projectMetadata: project.Metadata,
                        resources: profileResources,
                        cancellationToken: profileToken,
                        projectType: project.Type,
                        nestedSegments: nestedSegments,
                        onProgress: progress,
                        eventHandlerSources: compilation.EventHandlerSources,
                        builtInApiCatalog: compilation.BuiltInApiCatalog,
                        webLayoutDiagnostics: compilation.WebLayoutDiagnostics,
                        remotePluginCapabilities,
                        backendOverride: profileBackend.Backend);
                }
                else
                {
                    result = await _runService.ProfileAsync(
                        authorisation: authorisation,
                        sources: sources,
                        onChunk: text => AppendOutput(text, RunOutputKind.Standard),
                        onError: msg => AppendOutput(msg, RunOutputKind.Error),
                        onInput: onInput,
                        buildSettings: buildSettings,
                        cancellationToken: profileToken,
                        profileAppType: project.Type,
                        profileIconData: project.AppIconData,
                        projectMetadata: project.Metadata,
                        resources: profileResources,
                        nestedSegments: nestedSegments,
                        onProgress: progress,
                        eventHandlerSources: compilation.EventHandlerSources,
                        builtInApiCatalog: compilation.BuiltInApiCatalog,
                        webLayoutDiagnostics: compilation.WebLayoutDiagnostics,
                        backendOverride: profileBackend.Backend);
                }
            }
        }
        catch (OperationCanceledException) when (profileToken.IsCancellationRequested)
        {
            // Only cancellation of this profile's own token is treated as a stop; this gives no
            // errors and no report.
            result = new ProfileRunResult(new List<CompilationError>(), true, null);
        }
        catch (Exception ex)
        {
            // Any other exception, including a cancellation from a different token, becomes one
            // "Profile Error" entry.
            result = new ProfileRunResult(
                new List<CompilationError>
                {
                    new("Profile Error", ex.Message, "", 0, 0)
                },
                false, null);
        }

        try
            {
                // Surface the profile whenever it produced a report — even when the command ended
                // abnormally, because the partial data is still useful. Make it the selection.
                if (result.Report != null)
                {
                    // The report is copied with the project and target names added before it
                    // becomes a session and the selection.
                    var session = new ProfileSessionViewModel(
                        result.Report with { ProjectName = project.Name, TargetName = runTarget.DisplayName },
                        project.Name, runTarget.DisplayName);
                    ProfileSessions.Add(session);
                    SelectedProfileSession = session;
                }

                // Errors and worker warnings are remapped to display lines in the raw sources,
                // taking nested segments into account.
                var displayErrors = AdjustErrorDisplayLines(result.Errors, rawSources, nestedSegments);
                var remappedWarnings = AdjustErrorDisplayLines(workerWarnings.ToList(), rawSources, nestedSegments);
                ErrorCount = displayErrors.Count;

                if (displayErrors.Count > 0)
                {
                    foreach (var err in displayErrors)
                        AppendOutput($"{FormatDiagnosticForTerminal(err)}\n", RunOutputKind.Error);
                    ReplaceAnalysisDiagnostics(displayErrors.Concat(remappedWarnings), rawSources);
                    // The errors panel is chosen only when there is no report to look at.
                    if (result.Report == null)
                        SelectedBottomPanelIndex = 1;
                    // The status shows the first error's phase and a count, for example "(1
                    // error)" or "(3 errors)".
                    StatusText = $"{displayErrors[0].Phase} ({displayErrors.Count} error{(displayErrors.Count == 1 ? "" : "s")})";
                }
                else
                {
                    // If the source changed during the run, the status says so and the warnings
                    // from this run are not applied; the finally block still runs after this
                    // return.
                    if (!IsCurrentBackgroundCompilationGeneration(runGeneration))
                    {
                        StatusText = "Profile completed; source changed during the session";
                        NotifySourceChanged();
                        return;
                    }

                    ReplaceAnalysisDiagnostics(remappedWarnings, rawSources);
                    // A report's completion kind decides the message; a cancelled run without a
                    // report is called out separately.
                    StatusText = result.Report?.Completion switch
                    {
                        ProfileCompletionKind.Cancelled => "Profile stopped — results available",
                        ProfileCompletionKind.Exception => "Profile ended with a runtime error — partial results available",
                        _ when result.WasCancelled && result.Report == null => "Profile stopped — no final profile recovered",
                        _ => "Profile finished",
                    };
                }
            }
        finally
        {
                // Buffered output is flushed before the running flags are cleared, so the last
                // output lines are written while the run is still marked active.
                await outputBatcher.FlushAsync();
                IsPreparingRun = false;
                IsRunning = false;
                _isProfiling = false;
                _currentRunTarget = RunTargetItem.Local;
                EndRunSession(runSessionId);
                profileCts.Dispose();
                if (ReferenceEquals(_cts, profileCts))
                    _cts = null;
            }
    }
}
