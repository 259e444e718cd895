/*
 * Implements the Git repository-setup and branch-creation commands for the main window, along with
 * the checks that decide whether setup, branch creation, branch switching or committing is
 * allowed. Each command follows the same path. It checks availability and refreshes disk and Git
 * state, then shows a dialog. After the dialog closes and after any save it checks again, and it
 * stops if the repository root or HEAD moved since the dialog opened. During the service call a
 * busy flag (IsCommittingGitChanges or IsSwitchingGitBranch) is set and a fresh cancellation
 * source is used; the finally block clears both. The availability methods read those same flags,
 * so one running operation blocks the others. Recovery state, nested-repository confirmations and
 * command-availability notifications are handled here too.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.SourceControl;
using Telsaren.VM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Availability is checked three times: before the dialog, after it closes, and again after any
    /// save. The two later passes run after this method has set IsCommittingGitChanges, so they
    /// pass ignoreOperationInProgress as true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSetUpGitRepository))]
    private async Task SetUpGitRepository()
    {
        // Returns without a message when no dialog handler is attached or no solution is open.
        if (RequestGitRepositorySetupDialog == null || CurrentSolution == null)
            return;
        var setupAvailability = GetGitRepositorySetupUnavailableReason(ignoreOperationInProgress: false);
        if (setupAvailability != null)
        {
            StatusText = setupAvailability;
            return;
        }

        // A solution not yet in source-control form must first go through the Save As callback.
        // Setup continues only if that save reports success and the solution then counts as a
        // source-control solution.
        if (!IsSourceControlSolution)
        {
            if (RequestSaveSolutionForGitSetup == null)
            {
                StatusText = "Studio could not open Save As for Git repository setup.";
                return;
            }
            if (!await RequestSaveSolutionForGitSetup() || !IsSourceControlSolution)
                return;
        }

        var solutionPath = CurrentSolution.FilePath;
        if (string.IsNullOrEmpty(solutionPath))
            return;

        // Disk state is refreshed before Git state. A null disk state counts the same as a changed
        // one, because only an explicit IsUnchanged of true lets setup proceed.
        var diskState = await RefreshSolutionDiskStateAsync(allowMissing: true);
        await RefreshGitRepositoryStateAsync();
        setupAvailability = diskState?.IsUnchanged != true
            ? "The solution changed on disk. Reload it or save a separate copy before setting up Git."
            : GetGitRepositorySetupUnavailableReason(ignoreOperationInProgress: false);
        if (setupAvailability != null)
        {
            StatusText = setupAvailability;
            return;
        }

        // This snapshot is compared with the confirmed state after the dialog, to detect a
        // repository that appeared, vanished or moved in the meantime.
        var openingState = GitRepositoryState;
        var identity = await _gitRepositoryService.GetAuthorIdentityAsync(solutionPath);
        if (!identity.Succeeded)
        {
            StatusText = identity.ErrorMessage ?? "Studio could not read the Git author identity.";
            return;
        }
        var packageRoot = SolutionPackagePathMap.ForSave(solutionPath).PackageRoot;
        // Inside an existing repository the dialog is given that repository's root and current
        // branch. Otherwise the package root derived from the solution path becomes the new root,
        // and "main" is the proposed branch.
        var repositoryRoot = openingState.IsRepository
            ? openingState.RepositoryRoot
            : packageRoot;
        var initialBranch = openingState.IsRepository ? openingState.BranchName : "main";
        var signingPreference =
            await _gitRepositoryService.GetCommitSigningPreferenceAsync(repositoryRoot);
        if (!signingPreference.Succeeded)
        {
            StatusText = signingPreference.ErrorMessage
                ?? "Studio could not read the Git commit-signing preference.";
            return;
        }
        var selection = await RequestGitRepositorySetupDialog(new GitRepositorySetupDialogRequest(
            repositoryRoot,
            openingState.IsRepository,
            initialBranch,
            identity.Name,
            identity.Email,
            signingPreference.SignByDefault));
        // A null selection means the user cancelled the dialog, and nothing has been changed yet.
        if (selection == null)
            return;

        // Any earlier source in _gitCommitCts is cancelled and disposed before it is replaced, so
        // only the newest setup or commit holds a live token.
        _gitCommitCts?.Cancel();
        _gitCommitCts?.Dispose();
        _gitCommitCts = new CancellationTokenSource();
        var cancellationToken = _gitCommitCts.Token;
        IsCommittingGitChanges = true;
        StatusText = openingState.IsRepository
            ? "Preparing the initial Git commit..."
            : "Preparing the Git repository...";
        try
        {
            // Files may have changed while the dialog was open, so disk state and Git state are
            // read again before anything is written.
            var confirmationDiskState = await RefreshSolutionDiskStateAsync(
                allowMissing: true,
                cancellationToken);
            await RefreshGitRepositoryStateAsync();
            setupAvailability = confirmationDiskState?.IsUnchanged != true
                ? "The solution changed on disk after the Git setup dialog opened."
                : GetGitRepositorySetupUnavailableReason(ignoreOperationInProgress: true);
            if (setupAvailability != null)
            {
                StatusText = setupAvailability;
                return;
            }
            // Unsaved editor changes are written first so the initial commit contains what the
            // user sees. A failed save stops setup.
            if (HasUnsavedSolutionChanges)
            {
                if (!await SaveCurrentSolutionForGitOperationAsync(cancellationToken))
                {
                    StatusText = "Git setup was blocked because Studio could not save every solution change.";
                    return;
                }
            }

            // The save may have touched the working tree, so Git state is refreshed once more
            // before the final checks.
            await RefreshGitRepositoryStateAsync();
            var confirmedState = GitRepositoryState;
            setupAvailability = GetGitRepositorySetupUnavailableReason(
                ignoreOperationInProgress: true);
            if (setupAvailability != null)
            {
                StatusText = setupAvailability;
                return;
            }
            // Setup stops if the repository status flipped (for example, none when the dialog
            // opened but one exists now), or if an existing repository's root or HEAD reference
            // name changed.
            if (openingState.IsRepository != confirmedState.IsRepository
                || (openingState.IsRepository
                    && (!FullGitPathsEqual(openingState.RepositoryRoot, confirmedState.RepositoryRoot)
                    || !string.Equals(
                        openingState.HeadFullReferenceName,
                        confirmedState.HeadFullReferenceName,
                        StringComparison.Ordinal))))
            {
                StatusText = "The Git repository changed after the setup dialog opened.";
                return;
            }

            // The snapshot is taken after saving. Even one unreadable path blocks setup, so no
            // file is silently left out of the pathspecs.
            var confirmedSnapshot = await SolutionDiskSnapshot.CaptureAsync(
                solutionPath,
                cancellationToken: cancellationToken);
            if (confirmedSnapshot.UnreadablePaths.Count != 0)
            {
                StatusText = "Git setup was blocked because Studio could not safely read every solution-owned file.";
                return;
            }
            // The solution prefix applies only inside an existing repository; outside one, paths
            // are used as they are.
            var solutionPrefix = confirmedState.IsRepository
                ? confirmedState.SolutionPrefix ?? ""
                : "";
            // Paths under ".telsaren/" are left out, matched without case. Inside an existing
            // repository each path is prefixed with the solution's folder: prefix "apps/demo" and
            // file "main.telsaren" give "apps/demo/main.telsaren". Sorting with the Git path
            // comparer keeps the order stable.
            var pathspecs = confirmedSnapshot.Files.Keys
                .Where(path => !path.StartsWith(".telsaren/", StringComparison.OrdinalIgnoreCase))
                .Select(path => string.IsNullOrEmpty(solutionPrefix)
                    ? path
                    : solutionPrefix + "/" + path)
                .OrderBy(path => path, GetGitPathComparer())
                .ToArray();
            // The watcher is stopped only after every check has passed, right before the service
            // writes to the repository.
            _gitRepositoryWatcher.Stop();
            // The request carries the values confirmed after the save, not the ones captured when
            // the dialog opened. With no repository yet, the root and HEAD reference are passed as
            // null.
            var result = await _gitRepositoryService.SetUpRepositoryAsync(
                new GitRepositorySetupRequest(
                    solutionPath,
                    confirmedState.IsRepository ? confirmedState.RepositoryRoot : null,
                    confirmedState.IsRepository ? confirmedState.HeadFullReferenceName : null,
                    selection.InitialBranchName,
                    selection.AuthorName,
                    selection.AuthorEmail,
                    pathspecs,
                    selection.CommitMessage,
                    selection.SignCommit),
                cancellationToken);
            // Diagnostic detail goes to terminal output on success and to terminal error on
            // failure. Trailing whitespace is trimmed and a single newline is added.
            if (!string.IsNullOrWhiteSpace(result.DiagnosticDetail))
                (result.Succeeded ? WriteTerminalOutput : WriteTerminalError)?.Invoke(
                    result.DiagnosticDetail.TrimEnd() + Environment.NewLine);
            // Caches in the change tracker are dropped between the disk refresh and the Git
            // refresh, so the change state that is awaited next is rebuilt from the new
            // repository.
            await RefreshSolutionDiskStateAsync(allowMissing: true);
            _gitChangeTracker.InvalidateCaches();
            await RefreshGitRepositoryStateAsync();
            await WaitForGitChangeStateAsync();
            // On success the branch name comes from the refreshed repository state rather than
            // from the dialog selection. On failure the service's message is shown.
            StatusText = result.Succeeded
                ? selection.SignCommit
                    ? "Git repository ready on branch "
                      + $"{GitRepositoryState.BranchName} with a signed initial commit"
                    : $"Git repository ready on branch {GitRepositoryState.BranchName}"
                : result.Message;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this command's own token was cancelled. Any other
            // OperationCanceledException falls through to the general handler below.
            StatusText = "Git repository setup cancelled";
            await RefreshGitRepositoryStateAsync();
        }
        catch (Exception ex)
        {
            // Unexpected failures are reported to the terminal, and both disk and Git state are
            // refreshed so the UI reflects whatever the service left behind.
            StatusText = "Could not set up the Git repository";
            WriteTerminalError?.Invoke("Git repository setup failed: " + ex.Message + "\n");
            await RefreshSolutionDiskStateAsync(allowMissing: true);
            await RefreshGitRepositoryStateAsync();
        }
        finally
        {
            // Runs on every path, including the early returns inside try. It releases the token
            // source and clears the busy flag that the availability checks read.
            _gitCommitCts?.Dispose();
            _gitCommitCts = null;
            IsCommittingGitChanges = false;
        }
    }

    /// <summary>
    /// Returns the first reason that blocks branch creation, or null when allowed. Session checks
    /// come before repository checks. Unsaved edits and a detached HEAD do not block, because
    /// CreateGitBranch saves edits itself and its dialog can show a detached HEAD.
    /// </summary>
    private string? GetGitBranchCreateUnavailableReason(bool ignoreOperationInProgress)
    {
        if (!IsSourceControlSolution)
            return "Save the solution as .objosln before creating branches in Studio.";
        if (CurrentSolution?.IsReadOnlyForCompatibility == true)
            return SolutionCompatibilityMessage;
        if (IsGitBranchRecoveryRequired)
            return "Recover the Git repository with an external client, then reload the solution.";
        // Passing true lets CreateGitBranch re-check after it has set IsSwitchingGitBranch itself.
        if (IsSwitchingGitBranch && !ignoreOperationInProgress)
            return "A Git branch operation is already in progress.";
        if (IsCommittingGitChanges)
            return "Wait for Studio to finish the active Git commit or repository setup.";
        if (IsSavingSolution)
            return "Wait for Studio to finish saving the solution.";
        if (IsReloadingSolution)
            return "Wait for Studio to finish reloading the solution.";
        if (IsRefreshingGitStatus)
            return "Wait for Studio to finish refreshing Git status.";
        if (IsRunBusy || IsBuilding || IsIdeScriptRunning || _isProfiling
            || _interactiveDebuggerCoordinator.ActiveKind != null)
            return "Stop the active run, build, publish, profile, debug, or script operation before creating a branch.";
        if (HasExternalSolutionChanges)
            return "Resolve the solution changes detected on disk before creating a branch.";

        var state = GitRepositoryState;
        if (!state.IsRepository)
            return state.Message;
        // An unborn repository, or one without a HEAD object id, has no commit to branch from.
        if (state.IsUnborn || string.IsNullOrWhiteSpace(state.HeadObjectId))
            return "Create the first commit before creating another branch.";
        if (state.OperationState != GitRepositoryOperationState.None)
            return "Finish the active Git operation with an external Git client before creating a branch.";
        if (state.HasConflicts)
            return "Resolve repository conflicts with an external Git client before creating a branch.";
        // Staged changes block creation so Studio never carries someone else's index into a new
        // branch.
        if (state.HasStagedChanges)
            return "The Git index already contains staged changes. Commit or unstage them with an external Git client.";
        return null;
    }

    /// <summary>
    /// Creates a branch and switches to it. Like setup, it re-checks after the dialog and after
    /// saving, and it requires the repository root, HEAD object id and HEAD reference to match the
    /// values captured before the dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateGitBranch))]
    private async Task CreateGitBranch()
    {
        // The property pattern needs a non-empty solution path and also binds it for later use.
        if (RequestCreateGitBranchDialog == null || CurrentSolution?.FilePath is not { Length: > 0 } solutionPath)
            return;

        var diskState = await RefreshSolutionDiskStateAsync(allowMissing: true);
        await RefreshGitRepositoryStateAsync();
        var availability = diskState?.IsUnchanged != true
            ? "The solution changed on disk. Resolve it before creating a branch."
            : GetGitBranchCreateUnavailableReason(ignoreOperationInProgress: false);
        if (availability != null)
        {
            StatusText = availability;
            return;
        }

        var openingState = GitRepositoryState;
        // For a detached HEAD the dialog label uses the first eight characters of the HEAD object
        // id. Otherwise it shows the branch name, or "(unknown)" when the name is null.
        var selection = await RequestCreateGitBranchDialog(new GitCreateBranchDialogRequest(
            openingState.RepositoryRoot,
            openingState.IsDetached
                ? "detached HEAD at " + openingState.HeadObjectId![..8]
                : openingState.BranchName ?? "(unknown)",
            ShouldConfirmNestedRepository(openingState),
            openingState.HasOtherRepositoryChanges));
        if (selection == null)
            return;
        // The nested-repository confirmation is stored only after the user accepts the dialog, so
        // that root is not asked about again.
        if (ShouldConfirmNestedRepository(openingState))
            RecordNestedRepositoryConfirmation(openingState.RepositoryRoot);

        // Branch creation shares its token source and busy flag with branch switching, so the two
        // cannot overlap.
        _gitBranchSwitchCts?.Cancel();
        _gitBranchSwitchCts?.Dispose();
        _gitBranchSwitchCts = new CancellationTokenSource();
        var cancellationToken = _gitBranchSwitchCts.Token;
        IsSwitchingGitBranch = true;
        StatusText = "Preparing branch " + selection.BranchName + "...";
        try
        {
            var confirmationDiskState = await RefreshSolutionDiskStateAsync(
                allowMissing: true,
                cancellationToken);
            // Here the disk check comes before the save, whereas setup saves only after its
            // combined disk and availability check.
            if (confirmationDiskState?.IsUnchanged != true)
            {
                StatusText = "The solution changed on disk after the branch dialog opened.";
                return;
            }
            if (HasUnsavedSolutionChanges
                && !await SaveCurrentSolutionForGitOperationAsync(cancellationToken))
            {
                StatusText = "Branch creation was blocked because Studio could not save every solution change.";
                return;
            }

            await RefreshGitRepositoryStateAsync();
            var state = GitRepositoryState;
            availability = GetGitBranchCreateUnavailableReason(ignoreOperationInProgress: true);
            if (availability != null)
            {
                StatusText = availability;
                return;
            }
            // The object id is compared without case, since hex ids may differ only in letter
            // case. The reference name is compared exactly.
            if (!FullGitPathsEqual(state.RepositoryRoot, openingState.RepositoryRoot)
                || !string.Equals(state.HeadObjectId, openingState.HeadObjectId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(state.HeadFullReferenceName, openingState.HeadFullReferenceName, StringComparison.Ordinal))
            {
                StatusText = "The current Git branch or HEAD changed after the branch dialog opened.";
                return;
            }

            _gitRepositoryWatcher.Stop();
            StatusText = "Creating branch " + selection.BranchName + "...";
            // The service receives the root, HEAD object id and reference name that were just
            // confirmed.
            var result = await _gitRepositoryService.CreateBranchAsync(new GitBranchCreateRequest(
                solutionPath,
                state.RepositoryRoot!,
                state.HeadObjectId!,
                state.HeadFullReferenceName,
                selection.BranchName), cancellationToken);
            if (!string.IsNullOrWhiteSpace(result.DiagnosticDetail))
                (result.Succeeded ? WriteTerminalOutput : WriteTerminalError)?.Invoke(
                    result.DiagnosticDetail.TrimEnd() + Environment.NewLine);
            await RefreshSolutionDiskStateAsync(allowMissing: true);
            await RefreshGitRepositoryStateAsync();
            await WaitForGitChangeStateAsync();
            // There are three outcomes: success, a failure that hands the service's repository
            // state to recovery mode, or a plain failure message.
            if (result.Succeeded)
                StatusText = "Created and switched to branch " + selection.BranchName;
            else if (result.RequiresRecovery)
                RequireGitBranchRecovery(result.RepositoryState, result.Message);
            else
                StatusText = result.Message;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Unlike setup's cancel path, this one also refreshes disk state, because cancellation
            // may come after the branch was checked out.
            StatusText = "Git branch creation cancelled";
            await RefreshSolutionDiskStateAsync(allowMissing: true);
            await RefreshGitRepositoryStateAsync();
        }
        catch (Exception ex)
        {
            StatusText = "Could not create the Git branch";
            WriteTerminalError?.Invoke("Git branch creation failed: " + ex.Message + "\n");
            await RefreshSolutionDiskStateAsync(allowMissing: true);
            await RefreshGitRepositoryStateAsync();
        }
        finally
        {
            // Clears the token source and the branch busy flag on every exit path.
            _gitBranchSwitchCts?.Dispose();
            _gitBranchSwitchCts = null;
            IsSwitchingGitBranch = false;
        }
    }

    /// <summary>
    /// Two null or blank paths compare as unequal, so a missing root never matches another missing
    /// root.
    /// </summary>
    private static bool FullGitPathsEqual(string? first, string? second) =>
        !string.IsNullOrWhiteSpace(first)
        && !string.IsNullOrWhiteSpace(second)
        && FilePathIdentity.AreEqual(first, second);

    /// <summary>
    /// This check is stricter than the create check. Unsaved edits, a detached HEAD and any
    /// untracked or modified file all block switching, and at least two local branches must exist:
    /// the current one plus a target.
    /// </summary>
    private string? GetGitBranchSwitchUnavailableReason(
        GitRepositoryState state,
        bool ignoreSwitchInProgress)
    {
        if (!IsSourceControlSolution)
            return "Save the solution as .objosln before switching branches in Studio.";
        if (CurrentSolution?.IsReadOnlyForCompatibility == true)
            return SolutionCompatibilityMessage;
        if (IsGitBranchRecoveryRequired)
            return "Recover the Git repository with an external client, then reload the solution.";
        if (IsSwitchingGitBranch && !ignoreSwitchInProgress)
            return "A Git branch switch is already in progress.";
        if (IsCommittingGitChanges)
            return "Wait for Studio to finish committing the selected changes.";
        if (IsSavingSolution)
            return "Wait for Studio to finish saving the solution.";
        if (IsReloadingSolution)
            return "Wait for Studio to finish reloading the solution.";
        if (IsRefreshingGitStatus)
            return "Wait for Studio to finish refreshing Git status.";
        if (IsRunBusy || IsBuilding || IsIdeScriptRunning || _isProfiling
            || _interactiveDebuggerCoordinator.ActiveKind != null)
            return "Stop the active run, build, publish, profile, debug, or script operation before switching branches.";
        if (HasUnsavedSolutionChanges)
            return "Save or discard the unsaved Studio edits before switching branches.";
        if (HasExternalSolutionChanges)
            return "Resolve the solution changes detected on disk before switching branches.";
        if (!state.IsRepository)
            return state.Message;
        if (state.IsDetached)
            return "Check out a named local branch with an external Git client before switching branches in Studio.";
        if (state.IsUnborn || string.IsNullOrWhiteSpace(state.HeadObjectId))
            return "Create the first commit before switching branches in Studio.";
        if (state.OperationState != GitRepositoryOperationState.None)
            return "Finish the active Git operation with an external Git client before switching branches.";
        if (state.HasConflicts)
            return "Resolve repository conflicts with an external Git client before switching branches.";
        if (!state.IsClean)
            return "The complete repository must be clean, including untracked files, before switching branches.";
        // The current branch must be identifiable, either by its full reference name or as the
        // single branch matching both the short name and the HEAD object id.
        if (GetCurrentLocalBranch(state) == null)
            return "Studio could not identify the exact current local branch.";
        // A missing branch list counts as zero, so a repository with only "main" gives 1 and is
        // blocked.
        if ((state.LocalBranches?.Count ?? 0) < 2)
            return "There are no other local branches to switch to.";
        return null;
    }

    /// <summary>
    /// True when the live repository state differs from the snapshot in root, HEAD reference or
    /// HEAD object id. Unlike FullGitPathsEqual, two null roots compare as equal here.
    /// </summary>
    private bool RepositoryMovedFromOpeningState(GitRepositoryState openingState) =>
        !string.Equals(
            GitRepositoryState.RepositoryRoot,
            openingState.RepositoryRoot,
            FilePathIdentity.Comparison)
        || !string.Equals(
            GitRepositoryState.HeadFullReferenceName,
            openingState.HeadFullReferenceName,
            StringComparison.Ordinal)
        || !string.Equals(
            GitRepositoryState.HeadObjectId,
            openingState.HeadObjectId,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Puts the view model into recovery mode. Every availability method checks
    /// IsGitBranchRecoveryRequired before any repository condition, so this blocks all Studio Git
    /// operations until the solution is reloaded.
    /// </summary>
    private void RequireGitBranchRecovery(GitRepositoryState repositoryState, string message)
    {
        GitBranchRecoveryMessage = message;
        IsGitBranchRecoveryRequired = true;
        GitRepositoryState = repositoryState;
        // The watcher now follows the repository state reported by the failed operation instead of
        // the previous one.
        _gitRepositoryWatcher.Watch(repositoryState);
        // Also raises the external-change notice, which blocks further branch and commit actions
        // in their own checks.
        HasExternalSolutionChanges = true;
        IsExternalChangeNotificationVisible = true;
        ExternalChangeMessage = message;
        StatusText = "Git recovery required";
        WriteTerminalError?.Invoke(
            message + Environment.NewLine
            + "Repository: " + repositoryState.RepositoryRoot + "\n"
            + "Branch: " + (repositoryState.HeadFullReferenceName ?? "(unknown)") + "\n"
            + "HEAD: " + (repositoryState.HeadObjectId ?? "(unknown)") + "\n");
    }

    /// <summary>
    /// Loads the solution from the switched branch without compiling or restoring graph state, then
    /// applies the saved workspace state. It then establishes a fresh disk baseline and waits for
    /// both the baseline and Git state before clearing the external-change flags.
    /// </summary>
    private async Task AdoptSwitchedBranchSolutionAsync(
        TelsarenSolution solution,
        ProjectWorkspaceState workspaceState,
        CancellationToken cancellationToken)
    {
        ClearRecoveryCheckpoint();
        InvalidateBackgroundCompilation();
        ClearAnalysisDiagnostics();
        LoadSolutionCore(solution, forceCompile: false, restoreGraphState: false);
        ApplyProjectWorkspaceState(workspaceState);
        // When no loaded snapshot is available, the baseline is built with null and does not reuse
        // one.
        if (!SolutionDiskSnapshot.TryGetLoadedSolutionSnapshot(
            solution,
            out var adoptedDiskSnapshot))
            adoptedDiskSnapshot = null;
        BeginEstablishSolutionDiskBaseline(
            solution.FilePath,
            adoptedDiskSnapshot);
        await WaitForSolutionDiskBaselineAsync();
        // Cancellation is honoured only once the baseline exists. The new solution is already
        // loaded by this point.
        cancellationToken.ThrowIfCancellationRequested();
        await WaitForGitRepositoryStateAsync();
        // The external-change flags are cleared last, so the notice stays up until the new
        // baseline and Git state are ready.
        HasExternalSolutionChanges = false;
        IsExternalChangeNotificationVisible = false;
        ExternalChangeMessage = "";
    }

    /// <summary>
    /// Matches on the full reference name and returns the first hit when HEAD has one. Otherwise it
    /// falls back to the sole branch matching both short name and object id; no match gives null.
    /// </summary>
    private GitLocalBranch? GetCurrentLocalBranch(GitRepositoryState state)
    {
        var branches = state.LocalBranches ?? Array.Empty<GitLocalBranch>();
        if (!string.IsNullOrWhiteSpace(state.HeadFullReferenceName))
            return branches.FirstOrDefault(branch => string.Equals(
                branch.FullReferenceName,
                state.HeadFullReferenceName,
                StringComparison.Ordinal));
        return branches.SingleOrDefault(branch =>
            string.Equals(branch.ShortName, state.BranchName, StringComparison.Ordinal)
            && string.Equals(branch.ObjectId, state.HeadObjectId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Confirmation is needed only when the solution sits in a subfolder of the repository
    /// (non-blank prefix) and that root has not been confirmed before.
    /// </summary>
    private bool ShouldConfirmNestedRepository(GitRepositoryState state)
    {
        if (string.IsNullOrWhiteSpace(state.SolutionPrefix) || string.IsNullOrWhiteSpace(state.RepositoryRoot))
            return false;
        var confirmed = _preferences.ConfirmedNestedGitRepositoryRoots ?? new List<string>();
        return !confirmed.Any(path => FilePathIdentity.AreEqual(path, state.RepositoryRoot));
    }

    /// <summary>
    /// Reloads preferences from storage rather than saving the in-memory copy. It removes any equal
    /// root and puts the new one first, as a full path. The list is capped at
    /// MaxSavedProjectWorkspaceStates, dropping the oldest: with a cap of 3 and roots [B, C, D],
    /// confirming A gives [A, B, C].
    /// </summary>
    private void RecordNestedRepositoryConfirmation(string repositoryRoot)
    {
        var fresh = PreferencesService.Load();
        fresh.ConfirmedNestedGitRepositoryRoots ??= new List<string>();
        fresh.ConfirmedNestedGitRepositoryRoots.RemoveAll(path => FilePathIdentity.AreEqual(path, repositoryRoot));
        fresh.ConfirmedNestedGitRepositoryRoots.Insert(0, Path.GetFullPath(repositoryRoot));
        if (fresh.ConfirmedNestedGitRepositoryRoots.Count > MaxSavedProjectWorkspaceStates)
            fresh.ConfirmedNestedGitRepositoryRoots.RemoveRange(
                MaxSavedProjectWorkspaceStates,
                fresh.ConfirmedNestedGitRepositoryRoots.Count - MaxSavedProjectWorkspaceStates);
        PreferencesService.Save(fresh);
        // The in-memory preferences get the same list object that was saved, so
        // ShouldConfirmNestedRepository sees the update at once.
        _preferences.ConfirmedNestedGitRepositoryRoots = fresh.ConfirmedNestedGitRepositoryRoots;
    }

    /// <summary>
    /// Returns the first reason a commit is blocked, or null. It has no in-progress override. When
    /// requireChanges is true, an empty set of logical changes also blocks.
    /// </summary>
    private string? GetGitCommitUnavailableReason(bool requireChanges)
    {
        if (!IsSourceControlSolution)
            return "Save the solution as .objosln before committing with Studio.";
        if (CurrentSolution?.IsReadOnlyForCompatibility == true)
            return SolutionCompatibilityMessage;
        if (IsGitBranchRecoveryRequired)
            return "Recover the Git repository with an external client, then reload the solution.";
        if (IsSwitchingGitBranch)
            return "Wait for Studio to finish switching Git branches.";
        if (IsCommittingGitChanges)
            return "A Git commit is already in progress.";
        if (IsSavingSolution)
            return "Wait for Studio to finish saving the solution.";
        if (IsReloadingSolution)
            return "Wait for Studio to finish reloading the solution.";
        if (IsRefreshingGitStatus)
            return "Wait for Studio to finish refreshing Git status.";
        if (IsRunBusy || IsBuilding || IsIdeScriptRunning || _interactiveDebuggerCoordinator.ActiveKind != null)
            return "Stop the active run, build, publish, profile, debug, or script operation before committing.";
        if (HasExternalSolutionChanges)
            return "Resolve the solution changes detected on disk before committing.";
        if (!GitRepositoryState.IsRepository)
            return GitRepositoryState.Message;
        if (GitRepositoryState.HasConflicts)
            return "Resolve repository conflicts with an external Git client before committing in Studio.";
        if (GitRepositoryState.OperationState != GitRepositoryOperationState.None)
            return "Finish the active Git operation with an external Git client before committing in Studio.";
        if (GitRepositoryState.HasStagedChanges)
            return "The Git index already contains staged changes. Commit or unstage them with an external Git client.";
        // A commit needs both an available change snapshot and a HEAD object id. The snapshot's
        // own reason is shown when it has one.
        if (!GitChangeSnapshot.IsAvailable || string.IsNullOrWhiteSpace(GitRepositoryState.HeadObjectId))
            return GitChangeSnapshot.UnavailableReason ?? "A committed Git baseline is not available.";
        if (requireChanges && GitChangeSnapshot.LogicalItems.Count == 0)
            return "The solution has no changes to commit.";
        return null;
    }

    /// <summary>
    /// Raises change notifications for all four Can properties and re-queries all four commands, so
    /// buttons track the flags and state read by the availability methods.
    /// </summary>
    private void NotifyGitCommitAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanCommitGitChanges));
        OnPropertyChanged(nameof(CanSetUpGitRepository));
        OnPropertyChanged(nameof(CanCreateGitBranch));
        OnPropertyChanged(nameof(CanSwitchGitBranch));
        CommitGitChangesCommand.NotifyCanExecuteChanged();
        SetUpGitRepositoryCommand.NotifyCanExecuteChanged();
        CreateGitBranchCommand.NotifyCanExecuteChanged();
        SwitchGitBranchCommand.NotifyCanExecuteChanged();
    }
}
