/*
 * Commits a chosen subset of solution changes to Git, keeps a per-item Git change snapshot for the
 * navigator and editor, tracks the solution's files against a disk baseline, and opens, reloads or
 * saves solutions. A commit runs a fixed sequence: verify disk, refresh repository state, show the
 * dialog, then verify disk, HEAD and repository state again, save, and verify HEAD once more
 * before mapping the selected logical items to repository paths. Background snapshot and baseline
 * work each own a cancellation source, a generation counter and a stored task, so a newer request
 * cancels and outdates an older one and callers can await the current task. Change hints from
 * watchers are posted to the UI thread, where they refresh state unless a commit or branch switch
 * is running.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.IO;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.SourceControl;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Application = Avalonia.Application;
using Vector = Avalonia.Vector;
using Window = Avalonia.Controls.Window;
using WindowIcon = Avalonia.Controls.WindowIcon;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    // ===================== Git Commit =====================

    [RelayCommand(CanExecute = nameof(CanCommitGitChanges))]
    private async Task CommitGitChanges()
    {
        // Without a dialog callback the command returns silently and leaves the status unchanged.
        if (RequestCommitChangesDialog == null)
            return;

        // The pattern needs a non-null, unchanged comparison, so a null result (no file path, no
        // baseline, or a cancelled scan) also blocks the commit.
        var diskStateBeforePicker = await RefreshSolutionDiskStateAsync(
            showNotification: true);
        if (diskStateBeforePicker is not { IsUnchanged: true })
        {
            StatusText = "Commit blocked because the solution changed on " +
                         "disk. Reload it or save a separate copy.";
            return;
        }

        // The change-state task is awaited after the repository refresh, so the dialog lists items
        // from a snapshot that is no longer being recalculated.
        await RefreshGitRepositoryStateAsync();
        await WaitForGitChangeStateAsync();
        var unavailableReason = GetGitCommitUnavailableReason(true);
        if (unavailableReason != null)
        {
            StatusText = unavailableReason;
            return;
        }

        // HEAD is captured before the dialog opens. It is compared case-insensitively after the
        // dialog and again after saving, and it is also passed into the commit request.
        var openingState = GitRepositoryState;
        var openingHead = openingState.HeadObjectId;
        var openingItems = GitChangeSnapshot.LogicalItems.ToArray();
        // The signing preference is read before the dialog so the dialog can start with its
        // default; a failed read aborts with the service's message or a generic one.
        var signingPreference = await _gitRepositoryService
            .GetCommitSigningPreferenceAsync(
                openingState.RepositoryRoot,
                CancellationToken.None);
        if (!signingPreference.Succeeded)
        {
            StatusText = signingPreference.ErrorMessage ??
                $"Studio could not read the Git commit-signing " +
                $"preference.";
            return;
        }

        // Detached repositories show "Detached HEAD" instead of a branch name, and a missing
        // branch name shows "(unknown)".
        var selection = await RequestCommitChangesDialog(
            new GitCommitDialogRequest(
                openingState.RepositoryRoot,
                openingState.IsDetached
                    ? "Detached HEAD"
                    : openingState.BranchName ?? "(unknown)",
                openingState.HasOtherRepositoryChanges,
                openingItems,
                signingPreference.SignByDefault));
        // A null selection means the dialog was dismissed, so nothing is changed.
        if (selection == null)
            return;
        if (selection.SelectedKeys.Count == 0 ||
            string.IsNullOrWhiteSpace(selection.Message))
        {
            StatusText = "Select at least one changed item and enter a " +
                         "commit message.";
            return;
        }

        // Any earlier commit token is cancelled and disposed before a new one is created, so only
        // this run's token can cancel the work below.
        _gitCommitCts?.Cancel();
        _gitCommitCts?.Dispose();
        _gitCommitCts = new CancellationTokenSource();
        var cancellationToken = _gitCommitCts.Token;
        // While this flag is set, OnGitRepositoryChangeHinted skips its refreshes, so the
        // repository state is only refreshed at the points chosen here.
        IsCommittingGitChanges = true;
        StatusText = "Preparing Git commit...";

        try
        {
            // Disk is checked again because the files may have changed while the dialog was open.
            var diskState = await RefreshSolutionDiskStateAsync(
                showNotification: true,
                cancellationToken);
            if (diskState is not { IsUnchanged: true })
            {
                StatusText = "Commit blocked because the solution changed " +
                             "on disk after the dialog opened.";
                return;
            }

            await RefreshGitRepositoryStateAsync();
            if (!string.Equals(
                    GitRepositoryState.HeadObjectId,
                    openingHead,
                    StringComparison.OrdinalIgnoreCase))
            {
                StatusText = "Commit blocked because the repository HEAD " +
                             "changed after the dialog opened.";
                return;
            }
            // This variant runs the operation-time checks in order and stops at the first failure.
            unavailableReason = GetGitCommitUnavailableReasonDuringOperation();
            if (unavailableReason != null)
            {
                StatusText = unavailableReason;
                return;
            }

            // Saving happens only when there are unsaved changes. It uses the Git variant of save,
            // which allows external changes, since the disk state was verified just above.
            if (HasUnsavedChanges &&
                !await SaveCurrentSolutionForGitOperationAsync(
                    cancellationToken))
            {
                StatusText = "Commit blocked because Studio could not " +
                             "save every solution change.";
                return;
            }

            // HEAD is compared once more after the save and refresh, so no commit is made on top
            // of a HEAD that moved during the save.
            await RefreshGitRepositoryStateAsync();
            await WaitForGitChangeStateAsync();
            if (!string.Equals(
                    GitRepositoryState.HeadObjectId,
                    openingHead,
                    StringComparison.OrdinalIgnoreCase))
            {
                StatusText = "Commit blocked because the repository HEAD " +
                             "changed while Studio was saving.";
                return;
            }

            // Selected keys are matched case-insensitively against the snapshot taken after
            // saving. If 3 keys were picked and only 2 still exist, the lengths differ (2 vs 3)
            // and the commit stops.
            var selectedKeys = selection.SelectedKeys.ToHashSet(
                StringComparer.OrdinalIgnoreCase);
            var selectedGroups =
                GitChangeSnapshot.LogicalItems
                    .Where(group => selectedKeys.Contains(group.Key))
                    .ToArray();
            if (selectedGroups.Length != selectedKeys.Count)
            {
                StatusText = "The selected Studio changes changed while " +
                             "preparing the commit. Review them and try again.";
                return;
            }
            // Groups can share repository paths, so the paths are deduplicated with the platform
            // comparer. On Windows, "A.cs" and "a.cs" count as one path.
            var selectedPaths = selectedGroups
                .SelectMany(group => group.RepositoryPaths)
                .Distinct(GetGitPathComparer())
                .ToArray();
            var result = await _gitRepositoryService.CommitAsync(
                new GitCommitRequest(
                    CurrentSolution.FilePath!,
                    openingHead,
                    selectedPaths,
                    selection.Message,
                    selection.SignCommit),
                cancellationToken);
            // Diagnostic text goes to terminal output on success and to terminal error on failure,
            // with trailing whitespace trimmed and one newline added.
            if (!string.IsNullOrWhiteSpace(result.DiagnosticDetail))
            {
                var diagnostics = result.DiagnosticDetail.TrimEnd();
                if (result.Succeeded)
                    WriteTerminalOutput?.Invoke(
                        diagnostics + Environment.NewLine);
                else
                    WriteTerminalError?.Invoke(
                        diagnostics + Environment.NewLine);
            }

            // CancellationToken.None makes sure the post-commit refresh runs to completion. A
            // changed disk state here changes the success status into the hook warning.
            var postCommitDiskState =
                await RefreshSolutionDiskStateAsync(
                    showNotification: true,
                    CancellationToken.None);
            // Tracker caches are invalidated before the refresh, so results cached before the
            // commit are not reused for the new snapshot.
            _gitChangeTracker.InvalidateCaches();
            await RefreshGitRepositoryStateAsync();
            await WaitForGitChangeStateAsync();
            StatusText = result.Succeeded
                ? postCommitDiskState is { IsUnchanged: true }
                    ? selection.SignCommit
                        ? "Selected Studio changes committed and signed"
                        : "Selected Studio changes committed"
                    : "Commit created, but a Git hook changed the " +
                      "solution on disk. Reload or save a separate copy."
                : result.Message;
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            StatusText = "Git commit cancelled";
        }
        catch (Exception ex)
        {
            StatusText = "Could not commit the selected changes";
            WriteTerminalError?.Invoke(
                "Git commit failed: " + ex.Message + "\n");
            // After an unexpected failure, the disk and repository state are resynced, so the UI
            // does not keep showing the state from before the commit.
            await RefreshSolutionDiskStateAsync(
                showNotification: true,
                CancellationToken.None);
            await RefreshGitRepositoryStateAsync();
        }
        finally
        {
            // The finally block always clears the token and the busy flag, whether the commit
            // returned early, succeeded, was cancelled or failed.
            _gitCommitCts?.Dispose();
            _gitCommitCts = null;
            IsCommittingGitChanges = false;
        }
    }

    /// <summary>
    /// Returns the first blocking reason, or null. The checks run in order: external disk changes,
    /// not a repository (using the state's own message), conflicts, an active Git operation, then
    /// already-staged changes.
    /// </summary>
    private string GetGitCommitUnavailableReasonDuringOperation()
    {
        if (HasExternalSolutionChanges)
            return "Resolve the solution changes detected on disk " +
                   "before committing.";

        if (!GitRepositoryState.IsRepository)
            return GitRepositoryState.Message;
        if (GitRepositoryState.HasConflicts)
            return "Resolve repository conflicts with an external Git " +
                   "client before committing in Studio.";
        if (GitRepositoryState.OperationState !=
            GitOperationState.None)
            return "Finish the active Git operation with an external Git " +
                   "client before committing in Studio.";
        if (GitRepositoryState.HasStagedChanges)
            return "The Git index already contains staged changes. Commit " +
                   "or unstage them with an external Git client.";
        return null;
    }

    /// <summary>
    /// Repository paths are compared ignoring case on Windows and macOS and compared ordinally on
    /// all other platforms.
    /// </summary>
    private static StringComparer GetGitPathComparer()
        => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// The hint may arrive off the UI thread, so the refresh is posted there. The posted async
    /// lambda has no caller to observe errors, so failures are written to the terminal instead.
    /// </summary>
    private void OnGitRepositoryChangeHinted(
        object sender,
        EventArgs eventArgs)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // Hints are dropped after disposal and while a commit or branch switch is in progress.
            if (_disposed || IsCommittingGitChanges ||
                IsSwitchingGitBranch)
                return;

            try
            {
                await RefreshGitRepositoryStateAsync();
            }
            catch (Exception ex)
            {
                WriteTerminalError?.Invoke(
                    "Failed to refresh Git status after a repository " +
                    "change: " + ex.Message + "\n");
            }
        });
    }

    /// <summary>
    /// Every call cancels the previous calculation and increments the generation, including calls
    /// that end up only publishing an unavailable snapshot.
    /// </summary>
    private void BeginRefreshGitChangeState(bool debounce)
    {
        _gitChangeStateCts?.Cancel();
        _gitChangeStateCts?.Dispose();
        _gitChangeStateCts = null;
        _gitChangeStateTask = null;

        var generation = Interlocked.Increment(
            ref _gitChangeStateGeneration);
        var solution = CurrentSolution;
        var repositoryState = GitRepositoryState;
        // With no solution, no repository, an unborn HEAD, pending branch recovery or a solution
        // that is not a source-control solution, the snapshot becomes unavailable and no task is
        // stored. WaitForGitChangeStateAsync then returns at once.
        if (solution == null ||
            !repositoryState.IsRepository ||
            repositoryState.IsUnborn ||
            IsGitBranchRecoveryRequired ||
            !IsSourceControlSolution)
        {
            GitChangeSnapshot =
                GitChangeSnapshot.Unavailable(repositoryState.Message);
            return;
        }

        var cancellationTokenSource = new CancellationTokenSource();
        _gitChangeStateCts = cancellationTokenSource;
        _gitChangeStateTask = RefreshGitChangeStateCoreAsync(
            solution,
            repositoryState,
            generation,
            debounce,
            cancellationTokenSource.Token);
    }

    /// <summary>
    /// Computes a snapshot and publishes it only if it is still current. A result that finishes
    /// late is thrown away.
    /// </summary>
    private async Task RefreshGitChangeStateCoreAsync(
        TelsarenSolution solution,
        GitRepositoryState repositoryState,
        long generation,
        bool debounce,
        CancellationToken cancellationToken)
    {
        try
        {
            // The 180 ms delay lets a burst of debounced calls collapse into one calculation,
            // because each new call cancels the previous delay.
            if (debounce)
                await Task.Delay(
                    TimeSpan.FromMilliseconds(180),
                    cancellationToken);

            var snapshot = await _gitChangeTracker.CalculateAsync(
                solution,
                repositoryState,
                cancellationToken);
            // A result is discarded if the model was disposed, the token was cancelled, a newer
            // generation started, the solution object was replaced, or HEAD moved. For example, if
            // generation 5 finishes after generation 6 began, 5 differs from 6 and the result is
            // dropped.
            if (_disposed ||
                cancellationToken.IsCancellationRequested ||
                generation != Interlocked.Read(ref _gitChangeStateGeneration) ||
                !object.ReferenceEquals(CurrentSolution, solution) ||
                !string.Equals(
                    GitRepositoryState.HeadObjectId,
                    repositoryState.HeadObjectId,
                    StringComparison.OrdinalIgnoreCase))
                return;

            GitChangeSnapshot = snapshot;
        }
        catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors from outdated generations are ignored, so a stale failure cannot overwrite a
            // newer snapshot.
            if (_disposed || generation !=
                Interlocked.Read(ref _gitChangeStateGeneration))
                return;

            GitChangeSnapshot =
                GitChangeSnapshot.Unavailable(ex.Message);
            WriteTerminalError?.Invoke(
                "Failed to calculate Git solution changes: " +
                ex.Message + "\n");
        }
    }

    /// <summary>
    /// Awaits only the task that is stored at the moment of the call. A later
    /// BeginRefreshGitChangeState replaces that task without affecting this wait.
    /// </summary>
    internal async Task WaitForGitChangeStateAsync()
    {
        if (_gitChangeStateTask != null)
            await _gitChangeStateTask;
    }

    /// <summary>
    /// Looks up the change by the source file's Id and a one-based line number.
    /// </summary>
    internal GitLineChangeKind GetGitLineChange(
        SourceFile source,
        int oneBasedSourceLine)
        => GitChangeSnapshot.GetLineChange(source.Id, oneBasedSourceLine);

    private void ApplyGitChangeSnapshotToNavigator()
    {
        foreach (var node in NavigatorNodes)
            ApplyGitChangeSnapshotToNavigator(node);
    }

    /// <summary>
    /// Maps each node kind to its logical item key. Kinds with no match, or nodes missing their
    /// model object, get "" and add no change of their own. The node's kind is combined bitwise
    /// with its children's kinds, so a folder shows every change below it.
    /// </summary>
    private GitLogicalChangeKind ApplyGitChangeSnapshotToNavigator(
        NavigatorNodeViewModel node)
    {
        var key = node.NodeKind switch
        {
            NavigatorNodeKind.IdeScriptLeaf
                when node.IdeScript != null =>
                GitLogicalItemKey.IdeScript(node.IdeScript.Id),
            NavigatorNodeKind.SolutionRoot => "solution",
            NavigatorNodeKind.SharedCodeFolder => "shared",
            NavigatorNodeKind.ProjectFolder
                when node.Project != null =>
                GitLogicalItemKey.Project(node.Project.Id),
            NavigatorNodeKind.AssetRoot =>
                GitLogicalItemKey.AssetRoot(
                    GitLogicalItemKey.OwnerId(node.Project)),
            NavigatorNodeKind.ImageAssetLeaf
                when node.ImageAsset != null =>
                GitLogicalItemKey.Image(
                    GitLogicalItemKey.OwnerId(node.Project),
                    node.ImageAsset.LogicalPath),
            NavigatorNodeKind.ThemesRoot
                when node.Project != null =>
                GitLogicalItemKey.ThemeRoot(node.Project.Id),
            NavigatorNodeKind.ThemeLeaf
                when node.Project != null
                     && node.ThemeId != null =>
                GitLogicalItemKey.Theme(
                    node.Project.Id, node.ThemeId),
            NavigatorNodeKind.ResourceRoot =>
                GitLogicalItemKey.ResourceRoot(
                    GitLogicalItemKey.OwnerId(node.Project)),
            NavigatorNodeKind.ResourceFileLeaf
                when node.ProjectResourceFile != null =>
                GitLogicalItemKey.Resource(
                    GitLogicalItemKey.OwnerId(node.Project),
                    node.ProjectResourceFile.RelativePath),
            NavigatorNodeKind.SourceFileLeaf
                when node.SourceFile != null =>
                GitLogicalItemKey.Source(node.SourceFile.Id),
            _ => ""
        };
        var kind = string.IsNullOrEmpty(key)
            ? GitLogicalChangeKind.None
            : GitChangeSnapshot.GetNavigatorChange(key);
        foreach (var child in node.Children)
            kind |= ApplyGitChangeSnapshotToNavigator(child);

        node.GitChangeKind = kind;
        return kind;
    }

    /// <summary>
    /// Each call cancels the previous baseline work, increments the generation and clears the
    /// external-change notice. A blank path leaves no task and no token source behind.
    /// </summary>
    private void BeginEstablishSolutionDiskBaseline(
        string solutionPath,
        SolutionDiskSnapshot knownSnapshot = null)
    {
        _solutionDiskStateCts?.Cancel();
        _solutionDiskStateCts?.Dispose();
        _solutionDiskStateCts = null;
        _solutionDiskBaselineTask = null;

        var generation = Interlocked.Increment(ref _solutionDiskGeneration);
        HasExternalSolutionChanges = false;
        IsExternalChangeNotificationVisible = false;
        ExternalChangeMessage = "";
        if (string.IsNullOrWhiteSpace(solutionPath))
            return;

        var cancellationTokenSource = new CancellationTokenSource();
        _solutionDiskStateCts = cancellationTokenSource;
        // A known snapshot is adopted synchronously as the baseline, and a completed task is
        // stored, so waiting on the baseline does not trigger a disk scan.
        if (knownSnapshot != null)
        {
            _solutionDiskStateTracker.AdoptBaseline(knownSnapshot);
            _solutionDiskBaselineTask = Task.CompletedTask;
            return;
        }
        _solutionDiskBaselineTask = EstablishSolutionDiskBaselineAsync(
            solutionPath,
            generation,
            cancellationTokenSource.Token);
    }

    /// <summary>
    /// Outcomes are published only when this call's generation is still the latest one.
    /// </summary>
    private async Task EstablishSolutionDiskBaselineAsync(
        string solutionPath,
        long generation,
        CancellationToken cancellationToken)
    {
        try
        {
            await _solutionDiskStateTracker.EstablishBaselineAsync(
                solutionPath,
                cancellationToken);
            if (generation != Interlocked.Read(ref _solutionDiskGeneration))
                return;

            HasExternalSolutionChanges = false;
            IsExternalChangeNotificationVisible = false;
            ExternalChangeMessage = "";
        }
        catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A baseline that cannot be built is reported as an external change. CanSave is
            // notified because Save stays disabled until a later scan succeeds.
            if (generation != Interlocked.Read(ref _solutionDiskGeneration))
                return;

            HasExternalSolutionChanges = true;
            IsExternalChangeNotificationVisible = true;
            ExternalChangeMessage =
                "Studio could not establish a safe disk baseline for this " +
                "solution. Save is disabled until the solution can be scanned.";
            WriteTerminalError?.Invoke(
                "Failed to establish solution disk baseline: " +
                ex.Message + "\n");
            OnPropertyChanged(nameof(CanSave));
        }
    }

    internal async Task WaitForSolutionDiskBaselineAsync()
    {
        if (_solutionDiskBaselineTask != null)
            await _solutionDiskBaselineTask;
    }

    /// <summary>
    /// Returns null when there is no file path, no baseline, or the scan was cancelled; otherwise
    /// it returns the comparison it published. If no baseline task exists, one is started and
    /// awaited first.
    /// </summary>
    internal async Task<SolutionDiskComparison>
        RefreshSolutionDiskStateAsync(
            bool showNotification = true,
            CancellationToken cancellationToken = default)
    {
        var solutionPath = CurrentSolution?.FilePath;
        if (string.IsNullOrEmpty(solutionPath))
            return null;

        if (_solutionDiskBaselineTask == null)
            BeginEstablishSolutionDiskBaseline(solutionPath);
        await WaitForSolutionDiskBaselineAsync();
        if (_solutionDiskStateTracker.Baseline == null)
            return null;

        // The caller's token is linked to the current baseline token source, so starting a new
        // baseline also cancels a comparison that is still running.
        using var linkedCancellation = _solutionDiskStateCts == null
            ? CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken)
            : CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _solutionDiskStateCts.Token);
        var scanCancellationToken = linkedCancellation.Token;
        SolutionDiskComparison comparison;
        try
        {
            comparison = await _solutionDiskStateTracker
                .CompareWithBaselineAsync(scanCancellationToken);
        }
        catch (OperationCanceledException) when (
            scanCancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            // A failed scan is turned into a single Unreadable change named after the solution
            // file, so callers see it as a changed state rather than an exception.
            comparison = new SolutionDiskComparison(new[]
            {
                new SolutionDiskChange(
                    SolutionDiskChangeKind.Unreadable,
                    Path.GetFileName(CurrentSolution?.FilePath ?? ""),
                    ex.Message)
            });
        }

        if (comparison.IsUnchanged)
        {
            // While branch recovery is required, an unchanged disk still counts as an external
            // change and shows the recovery message instead of clearing it.
            if (IsGitBranchRecoveryRequired)
            {
                HasExternalSolutionChanges = true;
                IsExternalChangeNotificationVisible =
                    showNotification;
                ExternalChangeMessage = GitBranchRecoveryMessage;
                OnPropertyChanged(
                    nameof(CanReloadExternallyChangedSolution));
                return comparison;
            }

            HasExternalSolutionChanges = false;
            IsExternalChangeNotificationVisible = false;
            ExternalChangeMessage = "";
            OnPropertyChanged(nameof(CanSave));
            return comparison;
        }

        HasExternalSolutionChanges = true;
        IsExternalChangeNotificationVisible = showNotification;
        ExternalChangeMessage = FormatExternalChangeMessage(comparison);
        StatusText = "The solution changed on disk";
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanReloadExternallyChangedSolution));
        return comparison;
    }

    /// <summary>
    /// An unreadable path takes priority over everything else. Otherwise only changes that are not
    /// plain content edits are counted: one added file named a.tls gives " (a.tls)", three such
    /// changes give " (3 files)", and content edits alone give no detail.
    /// </summary>
    private static string FormatExternalChangeMessage(
        SolutionDiskComparison comparison)
    {
        if (comparison.HasUnreadablePaths)
            return "Studio cannot safely read every solution-owned file " +
                   "on disk. Save is disabled to protect the existing files.";

        var structuralChanges = comparison.Changes
            .Where(change =>
                change.Kind != SolutionDiskChangeKind.Changed)
            .ToList();
        var detail = structuralChanges.Count == 1
            ? $" ({structuralChanges[0].RelativePath})"
            : structuralChanges.Count > 1
                ? $" ({structuralChanges.Count} files)"
                : "";
        return "This solution changed on disk after Studio opened or saved " +
               $"it{detail}.";
    }

    /// <summary>
    /// Uses the same posting pattern as the Git hint handler, but it is skipped only during a
    /// branch switch, not during a commit.
    /// </summary>
    private void OnSolutionDiskChangeHinted(
        object sender,
        SolutionDiskChangeHint hint)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (_disposed || IsSwitchingGitBranch)
                return;

            try
            {
                await RefreshSolutionDiskStateAsync(
                    showNotification: true);
            }
            catch (Exception ex)
            {
                WriteTerminalError?.Invoke(
                    "Failed to refresh solution disk state: " +
                    ex.Message + "\n");
            }
        });
    }


    /// <summary>
    /// Returns false without doing anything when there is no path, another reload, save, branch
    /// switch, run or build is busy, or there are unsaved changes that the caller did not agree to
    /// discard.
    /// </summary>
    internal async Task<bool> ReloadSolutionFromDiskAsync(
        bool discardInMemoryChanges,
        CancellationToken cancellationToken = default)
    {
        var solutionPath = CurrentSolution?.FilePath;
        if (string.IsNullOrEmpty(solutionPath) ||
            IsReloadingSolution || IsSavingSolution ||
            IsSwitchingGitBranch || IsRunBusy || IsBuilding)
            return false;
        if (HasUnsavedChanges && !discardInMemoryChanges)
            return false;

        IsReloadingSolution = true;
        OnPropertyChanged(nameof(CanReloadExternallyChangedSolution));

        // The baseline token source is linked here too, so a baseline restart during the load
        // cancels the reload.
        using var linkedCancellation = _solutionDiskStateCts == null
            ? CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken)
            : CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _solutionDiskStateCts.Token);
        var reloadCancellationToken = linkedCancellation.Token;
        try
        {
            // Workspace state is captured and the chat conversation persisted before loading, so
            // they can be restored onto the freshly loaded solution.
            var workspaceState = CaptureProjectWorkspaceState();
            ChatPanel.PersistCurrentConversation();
            // The solution file is read on a worker thread. Nothing in the current session is
            // cleared until this read succeeds.
            var solution = await Task.Run(
                () => SolutionReader.Load(solutionPath),
                reloadCancellationToken);

            ClearRecoveryCheckpoint();
            InvalidateBackgroundCompilation();
            ClearAnalysisDiagnostics();
            LoadSolutionCore(
                solution,
                startupOpen: false,
                trackRecent: false);
            ApplyProjectWorkspaceState(workspaceState);
            // The snapshot from the loaded solution, if there is one, becomes the new baseline
            // without a rescan. A null snapshot makes BeginEstablishSolutionDiskBaseline scan the
            // disk instead.
            SolutionDiskSnapshot.TryGetLoadedSolutionSnapshot(
                solution, out var reloadSnapshot);
            BeginEstablishSolutionDiskBaseline(
                solution.FilePath, reloadSnapshot);
            await WaitForSolutionDiskBaselineAsync();

            HasExternalSolutionChanges = false;
            IsExternalChangeNotificationVisible = false;
            ExternalChangeMessage = "";
            // A successful reload also ends any pending branch recovery.
            IsGitBranchRecoveryRequired = false;
            GitBranchRecoveryMessage = "";
            StatusText = CurrentSolution?.IsReadOnlyForCompatibility == true
                ? SolutionCompatibilityMessage
                : "Solution reloaded from disk";
            return true;
        }
        catch (OperationCanceledException) when (
            reloadCancellationToken.IsCancellationRequested)
        {
            StatusText = "Reload cancelled";
            return false;
        }
        catch (Exception ex)
        {
            StatusText = "Could not reload the solution";
            WriteTerminalError?.Invoke(
                "Failed to reload solution: " + ex.Message + "\n");
            return false;
        }
        finally
        {
            IsReloadingSolution = false;
            OnPropertyChanged(nameof(CanReloadExternallyChangedSolution));
        }
    }

    [RelayCommand]
    private void NewSolution()
    {
        // A new solution is always created through a new window with the Desktop category.
        NewWindowRequested?.Invoke(ChooserCategory.Desktop);
    }

    [RelayCommand]
    private async Task OpenSolution(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return;

        // An open solution is never replaced; the file is handed to a new window instead.
        if (CurrentSolution is not null)
        {
            // Already has a project — open in a new window
            OpenWindowRequested?.Invoke(filePath);
            return;
        }

        try
        {
            // When a window handler exists, the file is handed to it even if this window is empty.
            // It is only loaded in place when no handler is attached.
            if (OpenWindowRequested is not null)
            {
                OpenWindowRequested(filePath);
                return;
            }

            var solution = await Task.Run(() => SolutionReader.Load(filePath));
            await LoadSolutionForOpeningAsync(
                solution,
                CancellationToken.None);
            await NotifyMissingPluginPackagesAsync();
            // The recent list uses the loaded solution's path, and falls back to the requested
            // path if that is null.
            PreferencesService.AddRecentProject(_preferences,
                solution.Name, solution.FilePath ?? filePath);
        }
        catch (Exception ex)
        {
            WriteTerminalError?.Invoke($"Failed to open solution: {ex.Message}\n");
            StatusText = "Could not open solution";
            if (RequestOpenSolutionErrorDialog != null)
                await RequestOpenSolutionErrorDialog(ex.Message);
        }
    }

    [RelayCommand]
    private async Task SaveSolution()
    {
        // An interactive save refuses to overwrite external changes, unlike the Git variant below,
        // which runs only after the commit flow has checked the disk itself.
        await SaveCurrentSolutionCoreAsync(
            allowExternalChanges: false,
            cancellationToken: CancellationToken.None);
    }

    private Task<bool> SaveCurrentSolutionForGitOperationAsync(
        CancellationToken cancellationToken)
        => SaveCurrentSolutionCoreAsync(
            allowExternalChanges: true,
            cancellationToken: cancellationToken);
}
