using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>The debugger panel's side of a paused run: call stack, code view, locals and watches.</summary>
public partial class MainWindowViewModel
{
    /// <summary>The bottom panel's tabs that the run selects by index.</summary>
    private static class BottomPanelIndexes
    {
        public const int StandardOutput = 0;
    }

    /// <summary>A run's debug session has connected: the run is debugging, nothing is paused yet.</summary>
    private void BeginDebugSession()
    {
        IsRunning = true;
        IsPaused = false;
        CanStep = false;
        IsDebugSnapshotStale = false;
        CallStack.Clear();
        Locals.Clear();
    }

    /// <summary>Takes the pause's location and call stack and asks the session for the top frame's locals (by the frame's own index).</summary>
    private void UpdateDebuggerState(DebugPauseSnapshot snapshot)
    {
        CurrentPausedFile = snapshot.Event.File;
        CurrentPausedLine = snapshot.Event.Line;
        CallStack.Clear();
        foreach (var frame in snapshot.Event.CallStack)
            CallStack.Add(new CallStackEntry(frame.Name, frame.File, frame.Line, frame.FrameIndex));
        SelectedCallStackIndex = CallStack.Count > 0 ? 0 : -1;
        Locals.Clear();
        _debugSession?.RequestLocals(GetSelectedDebugFrameIndex());
    }

    /// <summary>Shows the paused source in the debugger's code view.</summary>
    private void RefreshDebugCodeView()
    {
        var source = string.IsNullOrEmpty(CurrentPausedFile) ? null : FindSourceFile(CurrentPausedFile);
        if (source == null)
        {
            ClearDebugCodeView();
            return;
        }
        DebugCodeFileName = CurrentPausedFile;
        DebugCodeText = source.Code;
        DebugMethodLabel = CallStack.Count > 0 ? CallStack[0].Name : string.Empty;
        DebugCodeFirstSourceLine = 1;
    }

    /// <summary>Brings the paused line into view in its editor tab.</summary>
    private void ApplyDebugPauseUi()
    {
        StatusText = "Paused";
        if (!string.IsNullOrEmpty(CurrentPausedFile) && CurrentPausedLine is int line && line > 0)
            NavigateToFile(CurrentPausedFile, line);
    }

    /// <summary>Evaluates the watch expressions in the selected frame of the new pause.</summary>
    private void UpdateWatchView() => _ = RefreshWatchExpressionsAsync();

    private void RefreshDebugTargets(IMultiTargetDebugSession session)
    {
        DebugTargets.Clear();
        foreach (var target in session.DebugTargets)
            DebugTargets.Add(target);
    }

    /// <summary>
    /// True while the run still belongs to what it was started for: the same open solution, the
    /// project still in it, and the same runtime backend.
    /// </summary>
    private bool IsExplicitDebuggerIdentity(RuntimeBackendSelection backend, TelsarenSolution solution, TelsarenProject project) =>
        CurrentSolution == solution && solution.Projects.Contains(project)
        && _runService.ResolveBackend(project).Backend == backend.Backend;
}
