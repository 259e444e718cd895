using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.IO;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Derived state that the run, test, save and debugger commands and the toolbar read; each value
/// is notified by the fields that it reads (see their NotifyPropertyChangedFor lists).
/// </summary>
public partial class MainWindowViewModel
{
    public bool IsRunBusy => IsRunning || IsPreparingRun;

    /// <summary>True while the open solution is read-only for compatibility (no edits are allowed).</summary>
    public bool IsSolutionReadOnly => CurrentSolution?.IsReadOnlyForCompatibility == true;

    public bool IsIdeScriptRunning => _runningIdeScript is not null;

    public bool CanStopDebugging => IsRunBusy || IsTesting || _activeIdeScriptDebugTab is not null;

    public bool HasActiveDebugSession => IsRunning && _debugSession is not null;

    public bool CanRun => !IsRunBusy && !IsBuilding && ApplicationProject is not null;

    public bool CanOpenWebApp => IsRunning && !string.IsNullOrWhiteSpace(_activeWebAppLaunchUrl);

    public bool CanBuild => !IsRunBusy && !IsBuilding && ApplicationProject is not null;

    public bool CanPublish => !IsRunBusy && !IsBuilding && ApplicationProject is not null;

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

    /// <summary>
    /// Makes <paramref name="solution"/> the window's solution: the old solution's sources are
    /// unsubscribed, the first project becomes the active and application project, and the
    /// navigator and title are rebuilt. A startup open also restores the saved workspace, and
    /// trackRecent adds the solution to the recent list.
    /// </summary>
    private void LoadSolutionCore(TelsarenSolution solution, bool startupOpen = false, bool trackRecent = false)
    {
        if (CurrentSolution is { } previous)
            UnsubscribeFromSourceFileDirtyChanges(previous);
        CurrentSolution = solution;
        ActiveProject = solution.Projects.FirstOrDefault();
        ApplicationProject = ActiveProject;
        SubscribeToSourceFileDirtyChanges(solution);
        RebuildNavigator(preserveExpansion: false);
        UpdateWindowTitle();
        if (trackRecent && !string.IsNullOrEmpty(solution.FilePath))
            PreferencesService.AddRecentProject(_preferences, solution.Name, solution.FilePath);
        if (startupOpen)
            RestoreProjectWorkspaceStateFromPreferences();
    }

    /// <summary>
    /// Loads a solution that was read for opening into this window (the window host and
    /// OpenSolution call it), then sets the disk baseline that external changes are compared with.
    /// </summary>
    internal async Task LoadSolutionForOpeningAsync(TelsarenSolution solution, CancellationToken cancellationToken)
    {
        LoadSolutionCore(solution, startupOpen: true, trackRecent: false);
        SolutionDiskSnapshot.TryGetLoadedSolutionSnapshot(solution, out var snapshot);
        BeginEstablishSolutionDiskBaseline(solution.FilePath, snapshot);
        await WaitForSolutionDiskBaselineAsync();
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>The outcome of a symbol rename: whether it was applied, and the message shown for it.</summary>
    internal sealed record SemanticRenameResult(bool Success, string? Message);

    private SemanticRenameResult RenameResult(bool success, string? message)
    {
        if (!string.IsNullOrEmpty(message))
            StatusText = message;
        return new SemanticRenameResult(success, message);
    }

    /// <summary>
    /// Resets the run state that RunWithTargetAsync published (busy flags, run target and its
    /// cancellation source) when a run ends early or is torn down.
    /// </summary>
    private void Cleanup()
    {
        IsPreparingRun = false;
        IsRunning = false;
        _currentRunTarget = RunTargetItem.Local;
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>The type index given to each owner source and the layout each had when it was given.</summary>
    private struct LineageChange
    {
        public Dictionary<SourceFile, ProjectControlTypeIndex> Owners;
        public Dictionary<SourceFile, string> OriginalLayouts;
    }

    /// <summary>The solution and application project ids captured before a tool workbench was awaited.</summary>
    private struct AwaitedToolWorkbench
    {
        public (Guid SolutionId, Guid ProjectId) previous;
    }
}
