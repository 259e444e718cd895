/*
 * Nested helper classes that hold the state a callback, predicate or background task needs and
 * route its work back to the owning view model. One object waits for the compile errors of a
 * single generation and another serialises editor compilation preparation behind a gate. Others
 * scan designer layouts for referenced image assets or serve as match predicates for tabs, sources
 * and modules. The run-state classes for profile, test and debug runs tag each UI update with a
 * run session id, so the owner can drop updates from a session that is no longer active, and send
 * program output through a batcher.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Testing;
using System.Xml.Linq;
namespace Telsaren.Studio.ViewModels;
public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Waits for the background compiler's errors for one compile generation, finishing through
    /// whichever comes first, a matching update or the timeout.
    /// </summary>
    private sealed class PendingErrorsWaiter
    {
        public MainWindowViewModel owner;
        public long expectedGeneration;
        public TaskCompletionSource<List<CompilationError>> tcs;
        public CancellationTokenSource timeoutCts;
        public void OnErrorsUpdated( long generation, List<CompilationError> errors)
        {
            // Updates for other generations are ignored and the subscription stays in place; with
            // expectedGeneration 5, an update tagged 4 returns here and the waiter keeps
            // listening.
            if (generation != expectedGeneration) return;
            // Unsubscribes on the first match so later generations cannot complete or touch this
            // waiter again.
            owner._backgroundCompiler.ErrorsUpdated -= OnErrorsUpdated;
            var raw = owner._latestRawSources;
            // Display lines are adjusted only when raw sources are available; otherwise the errors
            // pass through unchanged.
            if (raw != null) errors = AdjustErrorDisplayLines(errors, raw, owner._latestNestedSegments);
            // TrySetResult rather than SetResult because the timeout may already have cancelled
            // the task, and a second completion must not throw.
            tcs.TrySetResult(errors);
        }
        public void OnTimeout()
        {
            owner._backgroundCompiler.ErrorsUpdated -= OnErrorsUpdated;
            // Cancels with the timeout token so awaiting code sees an OperationCanceledException
            // tied to the timeout source.
            tcs.TrySetCanceled(timeoutCts.Token);
        }
    }

    /// <summary>
    /// Runs one editor compilation preparation against a solution/project snapshot, one at a time
    /// across the owner.
    /// </summary>
    private sealed class EditorCompilationPreparation
    {
        public MainWindowViewModel owner;
        public CancellationToken token;
        public Func<TelsarenSolution, TelsarenProject, CompilationSources> prepare;
        public EditorCompilationSnapshot snapshot;
        public async Task<(CompilationSources Sources, WebCanvasClientCompiler.PreparedCompilation? BrowserPreparation)> PrepareAsync()
        {
            // The owner's shared gate lets only one preparation run at a time; if the token is
            // cancelled while waiting, WaitAsync throws and the finally block is never reached, so
            // nothing is released that was not acquired.
            await owner._editorCompilationPreparationGate.WaitAsync(token);
            try
            {
                // Cancellation is checked again after acquiring the gate and after the prepare
                // delegate, so a cancelled request does not go on to the more costly browser
                // preparation.
                token.ThrowIfCancellationRequested();
                var prepared = prepare(snapshot.Solution, snapshot.Project);
                token.ThrowIfCancellationRequested();
                // Only WebCanvas projects get a browser-side preparation built from the prepared
                // sources; every other project type returns null in that slot.
                var browserPreparation = snapshot.Project.Type == ProjectType.WebCanvas
                    ? WebCanvasClientCompiler.Prepare(snapshot.Solution, snapshot.Project, prepared)
                    : null;
                return (prepared, browserPreparation);
            }
            finally
            {
                // Released in finally so an exception or cancellation inside prepare cannot leave
                // the gate held and block every later preparation.
                owner._editorCompilationPreparationGate.Release();
            }
        }
    }

    /// <summary>
    /// Collects the logical paths of image assets that designer layouts actually reference, limited
    /// to a given set of candidate paths.
    /// </summary>
    private sealed class ImageAssetReferenceCollector
    {
        public HashSet<string> referencedPaths;
        public MainWindowViewModel owner;
        /// <summary>
        /// Two passes per layout: segment definitions (a "segments" attribute or a Segments
        /// element's text) yield icon assets, then the named image attributes on every element
        /// yield direct references. Paths are normalised before lookup, so differently written
        /// forms of the same path count once.
        /// </summary>
        public void CollectReferences( IEnumerable<SourceFile> sources,  IReadOnlySet<string> applicablePaths)
        {
            foreach (var source in sources)
            {
                // Only designer layout sources with non-blank layout text are parsed.
                if (!IsDesignerLayoutSource(source) || string.IsNullOrWhiteSpace(source.Layout)) continue;
                try
                {
                    var root = XElement.Parse(source.Layout);
                    foreach (var element in root.DescendantsAndSelf())
                    {
                        var segmentsText = element.Attribute("segments")?.Value
                            ?? (element.Name.LocalName == "Segments" ? element.Value : null);
                        if (segmentsText is null) continue;
                        foreach (var item in SegmentedButtonLayout.Parse(segmentsText))
                        {
                            if (item.IconAsset is { } icon)
                            {
                                var normalized = ImageAssetPathHelper.NormalizeLogicalPath(icon);
                                // Paths outside applicablePaths are dropped even if referenced,
                                // and the HashSet absorbs duplicates across sources.
                                if (applicablePaths.Contains(normalized))
                                    referencedPaths.Add(normalized);
                            }
                        }
                    }

                    // Flattens every element against every attribute name in
                    // ImageAssetReferenceAttributeNames and keeps only attributes that exist, so
                    // one element can contribute several references.
                    foreach (var attribute in root.DescendantsAndSelf()
                        .SelectMany(element => ImageAssetReferenceAttributeNames
                            .Select(attrName => element.Attribute(attrName)))
                        .Where(attr => attr is not null))
                    {
                        var normalized = ImageAssetPathHelper.NormalizeLogicalPath(attribute!.Value);
                        if (applicablePaths.Contains(normalized))
                            referencedPaths.Add(normalized);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// True when no shared image asset in the current solution has this logical path, compared
        /// case-insensitively.
        /// </summary>
        public bool IsNotShared( string path)
        {
            return !owner.CurrentSolution.SharedImageAssets.Any(asset =>
                string.Equals(asset.LogicalPath, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Predicate matching an image asset by logical path, ignoring case.
    /// </summary>
    private sealed class ImageAssetPathMatcher
    {
        public string path;
        public bool Matches( ImageAsset asset)
        {
            return string.Equals(asset.LogicalPath, path, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Predicate matching the source whose Id equals the insert target's parent module id; target
    /// must be non-null when it is called, or reading Value throws.
    /// </summary>
    private sealed class InsertTargetParentMatcher
    {
        public InsertTarget? target;
        public bool IsParent(SourceFile source)
        {
            return source.Id == target!.Value.ParentModuleId;
        }
    }

    /// <summary>
    /// Predicate finding the project whose Sources list contains the given source file.
    /// </summary>
    private sealed class SourceOwnerMatcher
    {
        public SourceFile sourceFile;
        public bool ContainsSource(TelsarenProject project)
        {
            return project.Sources.Contains(sourceFile);
        }
    }

    private sealed partial class ccm
    {
        /// <summary>
        /// Returns an empty array when either the tab has no project or there is no current
        /// solution; otherwise the relative paths of the project's effective resource files as
        /// resolved against the solution.
        /// </summary>
        public IReadOnlyList<string> GetResourceFilePaths()
        {
            return tab.Project is null || wtf.CurrentSolution is null
                ? Array.Empty<string>()
                : Services.SolutionAssetResolver.GetEffectiveResourceFiles(wtf.CurrentSolution, tab.Project)
                    .Select(resource => resource.RelativePath)
                    .ToArray();
        }
        public List<Telsaren.Studio.Views.EventDefinitionItem> CollectControlEvents( string controlType)
        {
            return wtf.CollectProjectControlEvents(tab, controlType);
        }
        public IReadOnlyList<ResolvedInspectorProperty> CollectControlInspectorProperties( string controlType)
        {
            return wtf.CollectProjectControlInspectorProperties(tab, controlType);
        }
        public SourceFile FindControlSource( string controlName)
        {
            return wtf.FindProjectControlSource(tab, controlName);
        }
        public IReadOnlyList<SourceFile> GetNestedSources()
        {
            return wtf.GetNestedSourceFiles(sourceFile, tab.Project);
        }
        public void SetDefaultWebPage( string pageName)
        {
            wtf.SetDefaultWebPage(ownerProject, pageName);
        }
        /// <summary>
        /// Returns false without calling wtf when the tab has no project; otherwise the result of
        /// wtf.SetMobileStartPage.
        /// </summary>
        public bool SetMobileStartPage( SourceFile page)
        {
            var project = tab.Project;
            return project is not null && wtf.SetMobileStartPage(project, page);
        }
        public void RecordNavigation( string fileName,  MemberKind? kind,  string? name)
        {
            // Nothing is recorded while history navigation or undo/redo is in progress, so moves
            // made by replaying history or undoing do not add entries of their own.
            if (wtf._navigationHistory.IsNavigating || wtf._undoManager.IsUndoRedoInProgress) return;
            // The file name is resolved to a navigation key before recording, and listeners are
            // notified only after the entry is stored.
            wtf._navigationHistory.Record(new NavigationLocation(wtf.ResolveSourceNavigationKey(fileName), kind, name));
            wtf.NotifyNavigationChanged();
        }
        public void OpenMenuBarSource( string menuBarName)
        {
            // If no menu bar source with that name is found, nothing is opened.
            if (tab.FindMenuBarSourceFile(menuBarName) is { } file) wtf.OpenFile(file);
        }
        public void OpenToolbarSource( string toolbarName)
        {
            if (tab.FindToolbarSourceFile(toolbarName) is { } file) wtf.OpenFile(file);
        }
    }

    /// <summary>
    /// One status update for a profile run, built by ProfileRunState.ReportStatus and applied
    /// through ApplyRunUiState.
    /// </summary>
    private sealed class ProfileStatusUpdate
    {
        public string status;
        public ProfileRunState run;
        public void Apply()
        {
            // Updates from a run session that is no longer active are dropped, so a finished or
            // replaced run cannot overwrite the current status.
            if (!run.owner.IsActiveRunSession(run.runSessionId)) return;
            run.owner.RunStatusText = status;
            run.owner.StatusText = status;
            // The prefix match is case-insensitive, so "profiling main…" also moves the UI from
            // preparing to running; any other status text leaves both flags unchanged.
            if (status.StartsWith("Profiling", StringComparison.OrdinalIgnoreCase)
                || status.StartsWith("Running profile", StringComparison.OrdinalIgnoreCase))
            {
                run.owner.IsPreparingRun = false;
                run.owner.IsRunning = true;
            }
        }
    }

    /// <summary>
    /// Shared state for one profile run: the owner, its session id and cancellation token, the
    /// solution/project being profiled, and the batcher all output passes through.
    /// </summary>
    private sealed class ProfileRunState
    {
        public MainWindowViewModel owner;
        public RunOutputBatcher outputBatcher;
        public int runSessionId;
        public CancellationToken profileToken;
        public TelsarenSolution solution;
        public TelsarenProject project;
        /// <summary>
        /// Every Write* variant enqueues to the batcher; debug output maps to Standard, debug
        /// errors to Error and system messages to OperatingSystemMessage.
        /// </summary>
        public void Write(string text, RunOutputKind kind)
        {
            outputBatcher.Enqueue(text, kind);
        }
        public void ReportStatus(string status)
        {
            var update = new ProfileStatusUpdate { run = this, status = status };
            ApplyRunUiState(update.Apply);
        }
        public void WriteOutput(string text)
        {
            Write(text, RunOutputKind.Standard);
        }
        public void WriteError(string text)
        {
            Write(text, RunOutputKind.Error);
        }
        public void WriteDebugOutput(string text)
        {
            Write(text, RunOutputKind.Standard);
        }
        public void WriteDebugError(string text)
        {
            Write(text, RunOutputKind.Error);
        }
        public void WriteSystemMessage(string text)
        {
            Write(text, RunOutputKind.OperatingSystemMessage);
        }
    }

    /// <summary>
    /// Lets a profiling thread read a line of input by running the asynchronous input delegate on
    /// the UI thread and blocking until it finishes.
    /// </summary>
    private sealed class ProfileInputReader
    {
        public Func<CancellationToken, Task<string?>> inputDelegate;
        public ProfileRunState run;
        public string ReadInput()
        {
            string? input = null;
            using var done = new ManualResetEventSlim(false);
            // The posted lambda sets input before done.Set() in finally, so the waiting thread
            // reads a value the delegate has finished writing.
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    input = await inputDelegate(run.profileToken);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled read yields an empty string instead of propagating.
                    input = "";
                }
                catch (Exception ex)
                {
                    input = "";
                    // Other failures also yield an empty string, and the message goes to the
                    // terminal error writer only when one is assigned.
                    run.owner.WriteTerminalError?.Invoke("Input error: " + ex.Message + "\n");
                }
                finally
                {
                    done.Set();
                }
            });
            // Wait with the profile token throws OperationCanceledException on the calling thread
            // if the run is cancelled before input arrives.
            done.Wait(run.profileToken);
            // A null result from the delegate is returned as an empty string, so callers never
            // receive null.
            return input ?? "";
        }
    }

    /// <summary>
    /// Predicates selecting the open item tabs whose source file belongs to the project and the
    /// theme editors opened for that project.
    /// </summary>
    private sealed class ProjectTabMatcher
    {
        public TelsarenProject project;
        public bool IsProjectTab(ItemTabViewModel t)
        {
            return project.Sources.Contains(t.SourceFile);
        }
        public bool IsProjectThemeEditor(ThemeEditorViewModel t)
        {
            return t.Project == project;
        }
    }

    /// <summary>
    /// Same tests as ProjectTabMatcher, kept as a separate type with its own project field.
    /// </summary>
    private sealed class ProjectRemovalTabMatcher
    {
        public TelsarenProject project;
        public bool IsProjectTab(ItemTabViewModel t)
        {
            return project.Sources.Contains(t.SourceFile);
        }
        public bool IsProjectThemeEditor(ThemeEditorViewModel t)
        {
            return t.Project == project;
        }
    }

    private sealed class ParentModuleMatcher
    {
        public string parentModuleName;
        /// <summary>
        /// Matches only basic-module sources, comparing names case-insensitively, so a form or
        /// class with the parent's name is not picked.
        /// </summary>
        public bool IsParentModule(SourceFile file)
        {
            return file.Kind == SourceKind.BasicModule &&
                   file.Name.Equals(parentModuleName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TestRunState
    {
        public TelsarenSolution solution;
        public TestRunUiUpdateBatcher uiUpdates;
    }

    /// <summary>
    /// Filters tests by stable id and flags results produced against an older revision of the
    /// solution.
    /// </summary>
    private sealed class TestSelectionState
    {
        public TestRunState run;
        public HashSet<string> selectedSet;
        public TestCompilationSnapshot compilation;
        public bool IsSelected(TestDescriptor test)
        {
            return selectedSet.Contains(test.StableId);
        }
        public void PublishResult(TestResult result)
        {
            // Compares the live solution revision with the one captured at compile time; compiled
            // at revision 7 with the solution now at 8, the result is republished with IsStale
            // set, and the original record is left unchanged by the with-copy.
            var effective = run.solution.SolutionRevision == compilation.SolutionRevision
                ? result
                : result with { IsStale = true };
            run.uiUpdates.EnqueueResult(effective);
        }
        public TestResult MarkStaleIfOutdated(TestResult result)
        {
            return run.solution.SolutionRevision == compilation.SolutionRevision
                ? result
                : result with { IsStale = true };
        }
    }

    /// <summary>
    /// State for debugging a single test: forwards pause, resume and locals events with its session
    /// id, and finishes connecting the remote session.
    /// </summary>
    private sealed class TestDebugSessionState
    {
        public MainWindowViewModel owner;
        public int runSessionId;
        public RemoteDebugSession session;
        public CancellationToken cancellationToken;
        public Dictionary<(string FileName, int Line), BreakpointInfo> breakpointSnapshot;
        public List<WatchpointSpec> watchpoints;
        public TestCompilationSnapshot compilation;
        public void OnPaused(DebugPauseSnapshot snapshot)
        {
            owner.OnDebugSessionPaused(runSessionId, snapshot);
        }
        public void OnResumed()
        {
            owner.OnDebugSessionResumed(runSessionId);
        }
        public void OnLocalsReceived(int frameIndex,  List<LocalVariableEntry> locals)
        {
            owner.OnDebugSessionLocalsReceived(runSessionId, frameIndex, locals);
        }
        public async Task ConnectAsync()
        {
            try
            {
                // Breakpoints, including the break-on-exception flag, and watchpoints are synced
                // only after the connection is established, breakpoints first.
                await session.WaitForConnectionAsync(cancellationToken);
                session.SyncBreakpoints(breakpointSnapshot, owner.BreakOnException);
                session.SyncWatchpoints(watchpoints);
                owner.StatusText = $"Debugging test in {compilation.Project.Name}…";
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                owner.StatusText = $"Test debugger failed: {ex.Message}";
                // Any connection failure reports the message and cancels the whole test run, if
                // one is active.
                owner._testRunCancellation?.Cancel();
            }
        }
    }

    /// <summary>
    /// Builds the deployment sent to a remote worker for profiling, with debug artifacts and debug
    /// instrumentation.
    /// </summary>
    private sealed class RemoteProfileDeployment
    {
        public ProfileRunState run;
        public Telsaren.DebugProtocol.DeploymentCapabilities remotePluginCapabilities;
        public Telsaren.Compiler.CompilationTargetOS remoteTargetOS;
        public Services.WorkerDeploymentBuilder.BuildResult Build()
        {
            return WorkerDeploymentBuilder.Build(
                            run.solution,
                            run.project,
                            includeDebugArtifacts: true,
                            cancellationToken: run.profileToken,
                            instrumentation: Telsaren.VM.CompilationInstrumentation.Debug,
                            ownerContext: null,
                            builtInSignaturesFactory: null,
                            rid: remotePluginCapabilities?.Rid,
                            targetOS: remoteTargetOS);
        }
    }

    /// <summary>
    /// Shared state for one debug run: the session id, cancellation, captured sources and debug
    /// settings, the handlers wired to debug sessions, and the output batcher.
    /// </summary>
    private sealed class DebugRunState
    {
        public TelsarenSolution solution;
        public MainWindowViewModel owner;
        public TelsarenProject project;
        public MobileReadinessKey nativeRunKey;
        public string nativeTargetId;
        public string nativeConfiguration;
        public CancellationTokenSource runCts;
        public int runSessionId;
        public IInteractiveDebuggerLease debuggerLease;
        public List<(string Path, string Text)> sources;
        public CancellationToken runToken;
        public Dictionary<string, string> rawSources;
        public Dictionary<string, List<NestedSourceSegment>> nestedSegments;
        public CompilationSources compilation;
        public RuntimeBackendSelection runBackend;
        public DeploymentCapabilities remotePluginCapabilities;
        public Action<DebugPauseSnapshot> pausedHandler;
        public Action resumedHandler;
        public Action<int, List<LocalVariableEntry>> localsReceivedHandler;
        public IDebugSession wiredDebugSession;
        public Action debugTargetsChangedHandler;
        public IMultiTargetDebugSession wiredMultiTargetSession;
        public Action<string, bool> outputReceivedHandler;
        public IDebugOutputSession wiredOutputSession;
        public RemoteDebugSession remoteSession;
        public Action<RuntimeExceptionSnapshot> runtimeErrorHandler;
        public Dictionary<(string FileName, int Line), BreakpointInfo> breakpointSnapshot;
        public bool breakOnException;
        public List<WatchpointSpec> watchpointSnapshot;
        public (string FileName, int Line)? pendingRunToCursor;
        public RunOutputBatcher outputBatcher;
        public MultiFileCompiler.CompileResult preCheck;
        /// <summary>
        /// True only while all five captured values still match the owner's current state; changing
        /// the solution, application project, readiness key, selected target or configuration makes
        /// it false.
        /// </summary>
        public bool IsNativeRunCurrent()
        {
            return ReferenceEquals(solution, owner.CurrentSolution)
                && ReferenceEquals(project, owner.ApplicationProject)
                && nativeRunKey == owner.CurrentMobileReadinessKey()
                && nativeTargetId == (owner.IsMobileDeviceSelected ? owner.SelectedMobileDeviceUdid : owner.SelectedMobileSimulatorId)
                && nativeConfiguration == owner.SelectedMobileHostReport?.Context.Configuration;
        }
        /// <summary>
        /// Tears down the run: clears the launch URL and preparing flag, disposes this run's token
        /// source, resets the run target to local, ends the session and releases the debugger
        /// lease.
        /// </summary>
        public void Cleanup()
        {
            owner.SetActiveWebAppLaunchUrl(null);
            owner.IsPreparingRun = false;
            runCts.Dispose();
            // Only cleared when the owner still holds this run's source, so cleanup of an old run
            // cannot drop the token source of a newer run.
            if (ReferenceEquals(owner._cts, runCts))
            {
                owner._cts = null;
            }

            owner._currentRunTarget = RunTargetItem.Local;
            owner.EndRunSession(runSessionId);
            debuggerLease?.Dispose();
            // Nulled after disposal so a second Cleanup does not dispose the lease again.
            debuggerLease = null;
        }
        public void MarkRunning()
        {
            ApplyRunUiState(ApplyRunning);
        }
        /// <summary>
        /// Skipped for inactive sessions; otherwise switches the UI to running and marks every
        /// watch inactive.
        /// </summary>
        public void ApplyRunning()
        {
            if (!owner.IsActiveRunSession(runSessionId))
            {
                return;
            }

            owner.IsPreparingRun = false;
            owner.IsRunning = true;
            foreach (var watch in owner.Watches)
            {
                watch.MarkInactive(true);
            }

            owner.RunStatusText = "Running...";
            owner.StatusText = "Running...";
        }
        public void ReportStatus( string status)
        {
            ApplyRunUiState(() =>
            {
                if (!owner.IsActiveRunSession(runSessionId)) return;
                owner.RunStatusText = status;
                owner.StatusText = status;
                // Only statuses accepted by IsRunningStatus switch the UI from preparing to
                // running.
                if (IsRunningStatus(status))
                {
                    owner.IsPreparingRun = false;
                    owner.IsRunning = true;
                }
            });
        }
        public void ReportLaunchUrl( string url)
        {
            ApplyRunUiState(() =>
            {
                if (!owner.IsActiveRunSession(runSessionId)) return;
                owner.SetActiveWebAppLaunchUrl(url);
            });
        }
        /// <summary>
        /// The handlers are kept in fields, which is what -= needs to remove these same delegate
        /// instances later, and each closes over runSessionId so events are attributed to this run.
        /// </summary>
        public void WireDebugSession( IDebugSession session)
        {
            pausedHandler = snapshot => owner.OnDebugSessionPaused(runSessionId, snapshot);
            resumedHandler = () => owner.OnDebugSessionResumed(runSessionId);
            localsReceivedHandler = (frame, locals) => owner.OnDebugSessionLocalsReceived(runSessionId, frame, locals);
            session.Paused += pausedHandler;
            session.Resumed += resumedHandler;
            session.LocalsReceived += localsReceivedHandler;
            wiredDebugSession = session;
            if (session is IMultiTargetDebugSession multiTarget)
            {
                debugTargetsChangedHandler = () => owner.RefreshDebugTargets(multiTarget);
                multiTarget.DebugTargetsChanged += debugTargetsChangedHandler;
                wiredMultiTargetSession = multiTarget;
                // Refreshes the target list once immediately, since the change event covers only
                // later changes.
                owner.RefreshDebugTargets(multiTarget);
            }
        }
        public void OnPaused( DebugPauseSnapshot snapshot)
        {
            owner.OnDebugSessionPaused(runSessionId, snapshot);
        }
        public void OnResumed()
        {
            owner.OnDebugSessionResumed(runSessionId);
        }
        public void OnLocalsReceived( int frameIndex,  List<LocalVariableEntry> locals)
        {
            owner.OnDebugSessionLocalsReceived(runSessionId, frameIndex, locals);
        }
        public void WireOutputSession( IDebugOutputSession session)
        {
            outputReceivedHandler = WriteOutput;
            session.OutputReceived += outputReceivedHandler;
            wiredOutputSession = session;
        }
        /// <summary>
        /// A remote session is both the owner's current debug session and an output source;
        /// WebCanvas projects also receive runtime error reports. Breakpoints, watchpoints and any
        /// pending run-to-cursor are synced at once.
        /// </summary>
        public void AttachRemoteSession( RemoteDebugSession session)
        {
            remoteSession = session;
            owner._debugSession = session;
            WireDebugSession(session);
            WireOutputSession(session);
            if (project.Type == ProjectType.WebCanvas)
            {
                runtimeErrorHandler = snapshot => owner.OnRemoteDebugRuntimeError(runSessionId, snapshot);
                session.RuntimeErrorReported += runtimeErrorHandler;
            }
            SyncDebugState(session);
        }
        public void OnRuntimeError(RuntimeExceptionSnapshot snapshot)
        {
            owner.OnRemoteDebugRuntimeError(runSessionId, snapshot);
        }
        public void SyncDebugState(RemoteDebugSession session)
        {
            session.SyncBreakpoints(breakpointSnapshot, breakOnException);
            session.SyncWatchpoints(watchpointSnapshot);
            // Run-to-cursor is sent only when one was requested before the run started.
            if (pendingRunToCursor is { } cursor)
            {
                session.SetRunToCursor(cursor.FileName, cursor.Line);
            }
        }
        public void WriteOutput( string text, bool isError)
        {
            outputBatcher.Enqueue(text, isError ? RunOutputKind.Error : RunOutputKind.Standard);
        }
        public void WriteSystemMessage( string text)
        {
            outputBatcher.Enqueue(text, RunOutputKind.OperatingSystemMessage);
        }
        public void OnRemoteRuntimeError(RuntimeExceptionSnapshot snapshot)
        {
            owner.OnRemoteDebugRuntimeError(runSessionId, snapshot);
        }
        /// <summary>
        /// Requires AttachRemoteSession to have set remoteSession; state is synced again on
        /// connection, then the UI is marked running.
        /// </summary>
        public void OnRemoteConnected()
        {
            SyncDebugState(remoteSession!);
            MarkRunning();
        }
        public WebCanvasClientCompiler.Result CompileWebClient()
        {
            return WebCanvasClientCompiler.Compile(
                            solution,
                            project,
                            isDebug: true,
                            cancellationToken: runToken);
        }
        /// <summary>
        /// Depends on preCheck having been compiled first; its programme is built with debug
        /// instrumentation and can be cancelled through runToken.
        /// </summary>
        public CompiledRuntime.CompiledImage BuildCompiledImage()
        {
            return CompiledOperationCompiler.Build(
                preCheck.Programme,
                CompiledRuntime.CompiledInstrumentation.Debug,
                runToken);
        }
        /// <summary>
        /// The worker, trace, debug and standard variants below all map onto the same two output
        /// kinds: error text goes to Error and everything else to Standard.
        /// </summary>
        public void WriteStandardOutput( string text)
        {
            WriteOutput(text, isError: false);
        }
        public void WriteStandardError( string text)
        {
            WriteOutput(text, isError: true);
        }
        public void WriteDebugOutput( string text)
        {
            WriteOutput(text, isError: false);
        }
        public void WriteDebugError( string text)
        {
            WriteOutput(text, isError: true);
        }
        public void WriteWorkerOutput( string text)
        {
            WriteOutput(text, isError: false);
        }
        public void WriteWorkerError( string text)
        {
            WriteOutput(text, isError: true);
        }
        public void WriteTraceOutput(string text)
        {
            WriteOutput(text, isError: false);
        }
        public void WriteTraceError( string text)
        {
            WriteOutput(text, isError: true);
        }
    }

    private sealed partial class cge
    {
        public Telsaren.Compiler.CompilationTargetOS runTargetOS;
        public DebugRunState xbh;
    }
}
