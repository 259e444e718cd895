using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Derived state that the run, test, save and debugger commands and the toolbar read; each value
/// is notified by the fields that it reads (see their NotifyPropertyChangedFor lists).
/// </summary>
public partial class MainWindowViewModel
{
    public bool IsRunBusy => IsRunning || IsPreparingRun;

    public bool IsIdeScriptRunning => _runningIdeScript is not null;

    public bool CanStopDebugging => IsRunBusy || IsTesting || _activeIdeScriptDebugTab is not null;

    public bool HasActiveDebugSession => IsRunning && _debugSession is not null;

    public bool IsRunToolbarStopState => IsRunBusy;

    public bool CanUseRunToolbar => IsRunToolbarStopState ? CanStopDebugging : CanRun;

    public string RunToolbarLabel => IsRunToolbarStopState ? "Stop" : "Run";

    public string RunToolbarIcon => IsRunToolbarStopState ? "Stop" : "Run";

    public string RunToolbarToolTip => IsRunToolbarStopState ? "Stop the running application" : "Run the application project";

    public ICommand RunToolbarCommand => IsRunToolbarStopState ? StopCommand : RunCommand;

    public bool IsDebuggerToolbarVisible => IsRunning;

    public bool IsProfileToolbarVisible => !IsRunning;

    public bool IsPublishToolbarVisible => !IsRunning;

    public bool IsBuildToolbarButtonVisible => !IsRunning;

    public bool CanRunTests => !IsTesting && !IsRunBusy && !IsBuilding && ActiveProject is not null;

    public bool CanRunSolutionTests => !IsTesting && !IsRunBusy && !IsBuilding && CurrentSolution is not null;

    public bool CanStopTests => IsTesting;

    public bool CanSave => CurrentSolution is not null && !IsSavingSolution && !HasExternalSolutionChanges;

    // A reload is possible only when an open solution has a path.
    public bool CanReloadExternallyChangedSolution =>
        HasExternalSolutionChanges && CurrentSolution?.SolutionPath is not null && !IsSavingSolution && !IsReloadingSolution;

    public string DebugResumePauseMenuHeader => IsPaused ? "Resume" : "Pause";

    public string DebugSessionStatusText => IsPaused ? "Paused" : "Running";

    public string DebugCodeHeaderText => IsDebugSnapshotStale ? "Code (stale)" : "Code";

    public bool CanReplaceSelected => SelectedSearchResults.Count > 0;

    public bool CanAddCurrentScriptToSolution =>
        SelectedArtifact is not null && CurrentSolution is not null && !IsSolutionReadOnly;

    [ObservableProperty] private bool _isCreatingGitBranch;

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _recoveryTimer?.Dispose();
        _editorCompilationPreparationTimer.Stop();
        _editorGitRefreshTimer.Stop();
        foreach (var cts in new[]
                 {
                     _cts, _testRunCancellation, _ideScriptRunCancellation, _testDiscoveryCancellation,
                     _editorCompilationPreparationCancellation, _solutionDiskStateCts, _gitRepositoryStateCts,
                     _gitChangeStateCts, _gitCommitCts, _gitBranchSwitchCts, _buildCts, _mobileReadinessCancellation,
                     _mobileSetupActionCancellation, _semanticRenameLifetime
                 })
            cts?.Cancel();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
