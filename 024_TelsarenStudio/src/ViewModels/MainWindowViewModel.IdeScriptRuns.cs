/*
 * Runs or debugs an IDE Script from the active tab, from a saved personal script file, or from a
 * shortcut slot. All three paths end in RunIdeScriptCoreAsync. It records the running script and
 * its cancellation in fields, awaits the execution service, reports the host's result and clears
 * that state in a finally block. A debugged run first takes the interactive debugger lease and
 * swaps the application's watches, watchpoints and break-on-exception setting for the tab's own.
 * It then routes the session's pause, resume and locals events onto the UI thread and syncs
 * breakpoints once the host connects. When the run ends it persists the tab's state and puts the
 * application's settings back.
 */
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Automation.Protocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Runs and debugs IDE Scripts: the script runs in the extension host and acts on the Studio
/// through the automation service; a debugged run connects the host's debugger to the Studio's
/// debug views, with the script tab's own breakpoints, watches and watchpoints.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>Runs the script of the active IDE Script tab (Scripts > Run Script).</summary>
    [RelayCommand]
    private Task RunCurrentIdeScriptAsync() =>
        ActiveTab is IdeScriptTabViewModel script && CanRunCurrentIdeScript
            ? RunIdeScriptCoreAsync(script, debug: false, CancellationToken.None)
            : Task.CompletedTask;

    /// <summary>Debugs the script of the active IDE Script tab (Scripts > Debug Script).</summary>
    [RelayCommand]
    private Task DebugCurrentIdeScriptAsync() =>
        ActiveTab is IdeScriptTabViewModel script && CanDebugCurrentIdeScript
            ? DebugIdeScriptAsync(script)
            : Task.CompletedTask;

    /// <summary>Runs the saved file of a personal IDE Script, without opening it in a tab.</summary>
    internal async Task RunPersonalIdeScriptAsync(IdeScriptMenuEntry script, CancellationToken cancellationToken = default)
    {
        if (!CanRunPersonalIdeScript)
            return;
        // Only I/O, access, argument and invalid-operation failures become a status message. Any
        // other exception from loading propagates to the caller.
        IdeScriptDocument document;
        try
        {
            document = await IdeScriptDocument.LoadAsync(script.FilePath, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            StatusText = "Could not run the IDE Script: " + ex.Message;
            return;
        }
        // The tab exists only to carry the loaded document through the run. The using declaration
        // disposes it once RunIdeScriptCoreAsync has returned.
        using var tab = new IdeScriptTabViewModel(document);
        await RunIdeScriptCoreAsync(tab, debug: false, cancellationToken);
    }

    /// <summary>Runs the personal IDE Script assigned to shortcut <paramref name="slot"/>, if any.</summary>
    internal async Task RunPersonalIdeScriptShortcutAsync(int slot, CancellationToken cancellationToken = default)
    {
        // Discovery runs on every shortcut press, so the slot resolves against the scripts that
        // exist now and not against an earlier list.
        var discovery = DiscoverPersonalIdeScripts();
        if (discovery.ErrorMessage is not null)
        {
            StatusText = discovery.ErrorMessage;
            return;
        }
        // A null result means no discovered script matches the slot's assignment in the
        // preferences. The user then sees a status message and nothing runs.
        var script = IdeScriptShortcutService.FindAssignedScript(slot, _preferences.IdeScriptShortcuts, discovery.Scripts);
        if (script is null)
        {
            StatusText = "No IDE Script is assigned to " + IdeScriptShortcutService.GetDisplayText(slot, OperatingSystem.IsMacOS()) + ".";
            return;
        }
        await RunPersonalIdeScriptAsync(script, cancellationToken);
    }

    /// <summary>Debugs the script of <paramref name="script"/>; a pending run-to-cursor line is armed once the host connects.</summary>
    internal async Task DebugIdeScriptAsync(IdeScriptTabViewModel script)
    {
        // When the debug run cannot start, any pending run-to-cursor line is cleared. This keeps
        // it from being armed by a later, unrelated debug run. A non-null _activeIdeScriptDebugTab
        // means a script is already being debugged.
        if (!_ideScriptsEnabled || IsIdeScriptRunning || IsRunBusy || _activeIdeScriptDebugTab is not null)
        {
            _pendingIdeScriptRunToCursorLine = -1;
            return;
        }
        await RunIdeScriptCoreAsync(script, debug: true, CancellationToken.None);
    }

    private async Task RunIdeScriptCoreAsync(IdeScriptTabViewModel script, bool debug, CancellationToken cancellationToken)
    {
        if (!_ideScriptsEnabled || IsIdeScriptRunning || IsRunBusy)
            return;
        var displayName = script.DisplayName;
        // The linked source cancels when the caller's token cancels and also when
        // _ideScriptRunCancellation is cancelled directly. It is disposed when the method returns.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ideScriptRunCancellation = cancellation;
        // RunContinuationsAsynchronously keeps anything awaiting this completion from running
        // inline inside the finally block's TrySetResult call.
        _ideScriptRunCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _runningIdeScript = script;
        _runningIdeScriptDisplayName = displayName;
        OnPropertyChanged(nameof(IsIdeScriptRunning));
        OnPropertyChanged(nameof(CanRunPersonalIdeScript));
        StatusText = (debug ? "Debugging " : "Running ") + displayName + "…";
        try
        {
            IdeScriptExecutionResult? result;
            if (debug)
            {
                result = await DebugIdeScriptRunAsync(script, cancellation.Token);
            }
            else
            {
                // The task is stored in a field before it is awaited, so it can be reached while
                // the run is still in progress.
                _ideScriptRunTask = _ideScriptExecutionService.ExecuteAsync(script.SourceName, script.Document.Text, displayName, cancellation.Token);
                result = await _ideScriptRunTask;
            }
            // The result is null only on the debug path, when the interactive debugger is held by
            // another kind of debugger. That case has already set its own status text.
            if (result is not null)
                ReportIdeScriptResult(displayName, result.HostResult, cancellation.IsCancellationRequested);
        }
        finally
        {
            // The finally block runs on success, failure and cancellation alike. It clears every
            // field set above, then signals completion and raises the property changes so bindings
            // see the idle state.
            _ideScriptRunTask = null;
            _ideScriptRunCancellation = null;
            _runningIdeScript = null;
            _runningIdeScriptDisplayName = null;
            _ideScriptRunCompleted?.TrySetResult();
            _ideScriptRunCompleted = null;
            OnPropertyChanged(nameof(IsIdeScriptRunning));
            OnPropertyChanged(nameof(CanRunPersonalIdeScript));
        }
    }

    /// <summary>The host's result in the status bar; a failure's message, diagnostics and stack in the output.</summary>
    private void ReportIdeScriptResult(string displayName, ExtensionHostExecuteResult result, bool stopped)
    {
        // Success is checked first, so a run that succeeded is reported as finished even if a stop
        // was requested after it completed.
        if (result.Status == ExtensionHostExecutionStatuses.Success)
        {
            StatusText = displayName + " finished.";
            return;
        }
        // A failed run that was stopped gets only a status message. Its message, diagnostics and
        // stack are not written to the output.
        if (stopped)
        {
            StatusText = displayName + " was stopped.";
            return;
        }
        AppendRunOutput(displayName + ": " + result.Message + Environment.NewLine, isError: true);
        foreach (var diagnostic in result.Diagnostics)
            AppendRunOutput($"{diagnostic.File}({diagnostic.Line},{diagnostic.Column}): {diagnostic.Severity}: {diagnostic.Message}{Environment.NewLine}", isError: true);
        foreach (var frame in result.StackFrames)
            AppendRunOutput($"   at {frame.Name} in {frame.File}:line {frame.Line}{Environment.NewLine}", isError: true);
        StatusText = displayName + " failed: " + result.Message;
    }

    /// <summary>
    /// Takes the interactive debugger for the script, shows its debugger state in place of the
    /// application's for the run, and gives it back afterwards. Null when the debugger is busy.
    /// </summary>
    private async Task<IdeScriptExecutionResult?> DebugIdeScriptRunAsync(IdeScriptTabViewModel script, CancellationToken cancellationToken)
    {
        // The pending line is read and reset before the lease is tried. Each run-to-cursor request
        // is therefore used by at most one debug attempt, whether or not the debugger is free.
        var runToCursorLine = _pendingIdeScriptRunToCursorLine;
        _pendingIdeScriptRunToCursorLine = -1;
        if (!_interactiveDebuggerCoordinator.TryAcquire(InteractiveDebuggerKind.IdeScript, out var lease, out var activeKind))
        {
            StatusText = $"Cannot debug the IDE Script while {activeKind?.ToDisplayName() ?? "another debugger"} is active.";
            return null;
        }
        // Using declarations are disposed in reverse order after the finally block below. So the
        // stop registration, then the invocation, then the debugger lease are released only after
        // the views have been restored.
        using var _ = lease;
        await using var invocation = _ideScriptExecutionService.StartDebugging(script.SourceName, script.Document.Text, script.DisplayName, cancellationToken);
        _ideScriptRunTask = invocation.Completion;
        var session = invocation.Session;
        // Stopping also releases a script paused at a breakpoint.
        using var stopRegistration = cancellationToken.Register(session.Stop);

        // The application's current watches, watchpoints and exception setting are captured before
        // the views are replaced. The finally block restores them.
        _applicationWatchesBeforeIdeScriptDebug = CreateWatchExpressionSpecs();
        _applicationWatchpointsBeforeIdeScriptDebug = CreateWatchpointSpecs();
        _applicationBreakOnExceptionBeforeIdeScriptDebug = BreakOnException;
        _activeIdeScriptDebugTab = script;
        _presentedIdeScriptDebuggerTab = script;
        ShowIdeScriptDebugSpecs(script.DebuggerState.Watches, script.DebuggerState.Watchpoints, script.DebuggerState.BreakOnException);
        OnPropertyChanged(nameof(CanStopDebugging));
        OnPropertyChanged(nameof(CanDebugCurrentIdeScript));

        var runSessionId = BeginRunSession();
        // Session events are posted onto the UI thread, so the bound properties and collections
        // are changed only there.
        void OnPaused(DebugPauseSnapshot snapshot) => Dispatcher.UIThread.Post(() =>
        {
            IsPaused = true;
            IsRunning = true;
            CanStep = true;
            IsDebugSnapshotStale = false;
            UpdateDebuggerState(snapshot);
            RefreshDebugCodeView();
            ApplyDebugPauseUi();
            UpdateWatchView();
        });
        void OnResumed() => Dispatcher.UIThread.Post(() =>
        {
            IsPaused = false;
            CanStep = false;
        });
        void OnLocals(int frameIndex, List<LocalVariableEntry> variables) => Dispatcher.UIThread.Post(() =>
        {
            // Locals for a frame other than the selected one are dropped. This covers a reply that
            // arrives after the user has selected a different frame.
            if (frameIndex != GetSelectedDebugFrameIndex()) return;
            Locals.Clear();
            foreach (var local in variables)
                Locals.Add(local);
        });
        session.Paused += OnPaused;
        session.Resumed += OnResumed;
        session.LocalsReceived += OnLocals;
        _debugSession = session;
        BeginDebugSession();
        CurrentPausedLine = null;
        CurrentPausedFile = null;
        BeginDebugRunBottomPanelSession(2);
        try
        {
            // If the host never connects, no breakpoints, watchpoints or run-to-cursor are sent.
            // The method still awaits the invocation's completion.
            if (await invocation.WaitForConnectionAsync(cancellationToken))
            {
                // A line of -1 means no run-to-cursor is pending, so only positive lines are
                // armed.
                if (runToCursorLine > 0)
                    session.SetRunToCursor(script.SourceName, runToCursorLine);
                session.SyncBreakpoints(CreateIdeScriptBreakpointSnapshot(script), script.DebuggerState.BreakOnException);
                session.SyncWatchpoints(script.DebuggerState.Watchpoints);
            }
            return await invocation.Completion;
        }
        finally
        {
            session.Paused -= OnPaused;
            session.Resumed -= OnResumed;
            session.LocalsReceived -= OnLocals;
            // The field is cleared only if it still refers to this session, so a session installed
            // by another run is left in place.
            if (ReferenceEquals(_debugSession, session))
                _debugSession = null;
            IsRunning = false;
            IsPaused = false;
            CanStep = false;
            CurrentPausedLine = null;
            CurrentPausedFile = null;
            CallStack.Clear();
            Locals.Clear();
            IsDebugSnapshotStale = false;
            ClearDebugCodeView("");
            EndRunSession(runSessionId);
            EndDebugRunBottomPanelSession(true);
            // The tab's state is persisted before the application's settings are shown again.
            // Otherwise the views would already hold the application's values.
            PersistIdeScriptDebuggerState(script);
            _activeIdeScriptDebugTab = null;
            _presentedIdeScriptDebuggerTab = null;
            // If the captured values were never set, empty lists are shown instead.
            ShowIdeScriptDebugSpecs(_applicationWatchesBeforeIdeScriptDebug ?? [], _applicationWatchpointsBeforeIdeScriptDebug ?? [], _applicationBreakOnExceptionBeforeIdeScriptDebug);
            _applicationWatchesBeforeIdeScriptDebug = null;
            _applicationWatchpointsBeforeIdeScriptDebug = null;
            OnPropertyChanged(nameof(CanStopDebugging));
            OnPropertyChanged(nameof(CanDebugCurrentIdeScript));
        }
    }

    /// <summary>Puts the given watches, watchpoints and exception setting in the debugger views, without persisting them.</summary>
    private void ShowIdeScriptDebugSpecs(IReadOnlyList<WatchExpressionSpec> watches, IReadOnlyList<WatchpointSpec> watchpoints, bool breakOnException)
    {
        // The flag stays set until the finally block, including when an exception occurs. It marks
        // every view change made here as loading, not as an edit to persist.
        _suppressIdeScriptDebuggerStatePersistence = true;
        try
        {
            Watches.Clear();
            foreach (var watch in watches)
                Watches.Add(new WatchExpressionEntry(string.IsNullOrWhiteSpace(watch.Id) ? Guid.NewGuid().ToString("N") : watch.Id, watch.Expression));
            NotifyWatchStateChanged();
            // Handlers are detached from the outgoing entries before the list is cleared, so
            // removed entries no longer raise OnWatchpointEntryPropertyChanged.
            foreach (var watchpoint in Watchpoints)
                watchpoint.PropertyChanged -= OnWatchpointEntryPropertyChanged;
            Watchpoints.Clear();
            foreach (var spec in watchpoints)
                AddWatchpointEntry(new WatchpointEntry(
                    string.IsNullOrWhiteSpace(spec.Id) ? Guid.NewGuid().ToString("N") : spec.Id,
                    string.IsNullOrWhiteSpace(spec.Name) ? spec.Expression : spec.Name,
                    spec.Expression,
                    spec.ExpectedExpression,
                    spec.IsEnabled), markDirty: false);
            NotifyWatchpointStateChanged();
            BreakOnException = breakOnException;
        }
        finally
        {
            _suppressIdeScriptDebuggerStatePersistence = false;
        }
    }
}
