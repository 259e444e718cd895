/*
 * Adds the Git workflows to the main window view model: setting up a repository with an initial
 * commit, creating and switching to a new branch, and the guard methods that give the reason each
 * Git action is blocked. The two commands follow one pattern. They refresh disk and Git state,
 * check a guard, open a dialog, then check again that the disk is unchanged, save unsaved edits
 * and confirm the repository root and HEAD did not move, before stopping the repository watcher
 * and calling the Git service. While an operation runs, its own CancellationTokenSource and busy
 * flag (IsCommittingGitChanges or IsSwitchingGitBranch) stay set, and the guard methods read those
 * flags to block other Git actions. Helpers compare repository states, enter recovery mode, record
 * confirmed nested repositories in preferences and raise CanExecute notifications.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Runtime;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.IO;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.SourceControl;

namespace Telsaren.Studio.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Can run only while CanSetUpGitRepository is true, and NotifyGitCommitAvailabilityChanged
        /// re-raises that check. The user is not asked anything until the first guard passes.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSetUpGitRepository))]
        private async Task SetUpGitRepository()
        {
            // Without a dialog callback or an open solution there is nothing to set up, so the
            // command returns without a status message.
            if (RequestGitRepositorySetupDialog is null || CurrentSolution is null)
                return;
            {
                // Runs before any Save As prompt, so a blocked setup ends with its reason in the
                // status bar instead of a dialog.
                var unavailableReason = GetGitRepositorySetupUnavailableReason(ignoreOperationInProgress: false);
                if (unavailableReason is not null)
                {
                    StatusText = unavailableReason;
                    return;
                }
            }

            // A solution that is not yet source-controlled goes through Save As first. Setup
            // continues only if that save reports success and the solution is then
            // source-controlled.
            if (!IsSourceControlSolution)
            {
                if (RequestSaveSolutionForGitSetup is null)
                {
                    StatusText = "Studio could not open Save As for Git repository setup.";
                    return;
                }

                if (!await RequestSaveSolutionForGitSetup().ConfigureAwait(true) || !IsSourceControlSolution)
                    return;
            }

            var targetPath = CurrentSolution.FilePath;
            if (string.IsNullOrEmpty(targetPath))
                return;

            // Disk state is refreshed before Git state, and both are refreshed before
            // GitRepositoryState is read, so the dialog is built from current data. A null disk
            // state is treated the same as a changed one.
            var openingDiskState = await RefreshSolutionDiskStateAsync(showNotification: true);
            await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
            {
                var unavailableReason = openingDiskState is null || !openingDiskState.IsUnchanged
                    ? "The solution changed on disk. Reload it or save a separate copy before setting up Git."
                    : GetGitRepositorySetupUnavailableReason(ignoreOperationInProgress: false);
                if (unavailableReason is not null)
                {
                    StatusText = unavailableReason;
                    return;
                }
            }

            // Kept so the state can be compared after the dialog closes. If repository presence,
            // root or HEAD reference differ by then, setup is abandoned.
            var openingState = GitRepositoryState;
            // Both the author identity and the signing preference must be read successfully. If
            // either fails, setup stops with the service's message or a fallback text.
            var identity = await _gitRepositoryService.GetAuthorIdentityAsync(targetPath, CancellationToken.None)
                .ConfigureAwait(true);
            if (!identity.Succeeded)
            {
                StatusText = identity.ErrorMessage ?? "Studio could not read the Git author identity.";
                return;
            }

            var solutionRoot = SolutionPackagePathMap.ForSave(targetPath).PackageRoot;
            var isExistingRepository = openingState.IsRepository;
            // For a new repository the root is the solution package root and the branch defaults
            // to "main". For an existing one, the detected root and current branch prefill the
            // dialog.
            var repositoryRoot = isExistingRepository ? openingState.RepositoryRoot : solutionRoot;
            var initialBranch = isExistingRepository ? openingState.BranchName : "main";
            var signingPreference = await _gitRepositoryService
                .GetCommitSigningPreferenceAsync(repositoryRoot, CancellationToken.None)
                .ConfigureAwait(true);
            if (!signingPreference.Succeeded)
            {
                StatusText = signingPreference.ErrorMessage
                    ?? "Studio could not read the Git commit-signing preference.";
                return;
            }

            var request = new GitRepositorySetupDialogRequest(
                repositoryRoot,
                isExistingRepository,
                initialBranch,
                identity.Name,
                identity.Email,
                signingPreference.SignByDefault);
            // A null selection means the user cancelled the dialog. Nothing has been changed at
            // this point.
            var selection = await RequestGitRepositorySetupDialog(request).ConfigureAwait(true);
            if (selection is null)
                return;

            // Any earlier token source is cancelled and disposed before being replaced. The catch
            // filter below checks this token to tell a cancelled setup apart from other
            // cancellations.
            _gitCommitCts?.Cancel();
            _gitCommitCts?.Dispose();
            _gitCommitCts = new CancellationTokenSource();
            var cancellationToken = _gitCommitCts.Token;
            IsCommittingGitChanges = true;
            StatusText = isExistingRepository
                ? "Preparing the initial Git commit..."
                : "Preparing the Git repository...";

            try
            {
                // The state is checked again after the dialog because the user may have left it
                // open for some time. This check passes true for ignoreOperationInProgress.
                var confirmationDiskState = await RefreshSolutionDiskStateAsync(
                    showNotification: true,
                    cancellationToken).ConfigureAwait(true);
                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                {
                    var unavailableReason = confirmationDiskState is null || !confirmationDiskState.IsUnchanged
                        ? "The solution changed on disk after the Git setup dialog opened."
                        : GetGitRepositorySetupUnavailableReason(ignoreOperationInProgress: true);
                    if (unavailableReason is not null)
                    {
                        StatusText = unavailableReason;
                        return;
                    }
                }

                // Unsaved editor changes are written first so the snapshot below includes them. If
                // the save fails, setup is blocked.
                if (HasUnsavedChanges && !await SaveCurrentSolutionForGitOperationAsync(cancellationToken)
                    .ConfigureAwait(true))
                {
                    StatusText = "Git setup was blocked because Studio could not save every solution change.";
                    return;
                }

                // Git state is refreshed again after the save, because saving writes files and can
                // change repository status.
                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                var confirmedState = GitRepositoryState;
                {
                    var unavailableReason = GetGitRepositorySetupUnavailableReason(ignoreOperationInProgress: true);
                    if (unavailableReason is not null)
                    {
                        StatusText = unavailableReason;
                        return;
                    }
                }

                // Whether a repository exists must match the opening state. For an existing
                // repository, the root (by path identity) and the HEAD full reference name
                // (ordinal) must also match. For example, checking out another branch externally
                // while the dialog was open changes the HEAD reference, and setup stops.
                if (openingState.IsRepository != confirmedState.IsRepository ||
                    openingState.IsRepository && (
                        !FullGitPathsEqual(openingState.RepositoryRoot, confirmedState.RepositoryRoot) ||
                        !string.Equals(
                            openingState.HeadFullReferenceName,
                            confirmedState.HeadFullReferenceName,
                            StringComparison.Ordinal)))
                {
                    StatusText = "The Git repository changed after the setup dialog opened.";
                    return;
                }

                // The snapshot captures the files on disk. Any unreadable path blocks setup, so
                // the commit cannot be built from only part of the files.
                var finalSnapshot = await SolutionDiskSnapshot.CaptureAsync(
                    targetPath,
                    cancellationToken: cancellationToken).ConfigureAwait(true);
                if (finalSnapshot.UnreadablePaths.Count > 0)
                {
                    StatusText = "Git setup was blocked because Studio could not safely read every solution-owned file.";
                    return;
                }

                // Snapshot keys are relative to the solution package root, but the service needs
                // paths relative to the repository root. For a solution nested at prefix
                // "apps/demo", "src/a.x" becomes "apps/demo/src/a.x". Paths under ".telsaren/" are
                // never included in the initial commit. Sorting with the Git path comparer keeps
                // the file list in a stable order.
                var solutionPrefix = confirmedState.IsRepository ? confirmedState.SolutionPrefix ?? "" : "";
                // The ".telsaren/" test ignores case, so a path starting ".Telsaren/" is excluded
                // as well.
                var files = finalSnapshot.Files.Keys
                    .Where(path => !path.StartsWith(".telsaren/", StringComparison.OrdinalIgnoreCase))
                    .Select(path => string.IsNullOrEmpty(solutionPrefix) ? path : solutionPrefix + "/" + path)
                    .OrderBy(path => path, GetGitPathComparer())
                    .ToArray();
                // The watcher is stopped before the service changes the repository. This method
                // does not call Watch again itself.
                _gitRepositoryWatcher.Stop();
                var result = await _gitRepositoryService.SetUpRepositoryAsync(
                    new GitRepositorySetupRequest(
                        targetPath,
                        confirmedState.IsRepository ? confirmedState.RepositoryRoot : null,
                        confirmedState.IsRepository ? confirmedState.HeadFullReferenceName : null,
                        selection.InitialBranchName,
                        selection.AuthorName,
                        selection.AuthorEmail,
                        files,
                        selection.CommitMessage,
                        selection.SignCommit),
                    cancellationToken).ConfigureAwait(true);
                // Service diagnostics go to terminal output on success and to error output on
                // failure. They are trimmed and end with exactly one newline.
                if (!string.IsNullOrWhiteSpace(result.DiagnosticDetail))
                {
                    var output = result.Succeeded ? WriteTerminalOutput : WriteTerminalError;
                    output?.Invoke(result.DiagnosticDetail.TrimEnd() + Environment.NewLine);
                }

                // The order is: disk state, then the change tracker caches, then Git state, then
                // the change state. This way the success message reads the branch name from the
                // refreshed GitRepositoryState. CancellationToken.None lets this refresh finish
                // regardless of the operation's token.
                await RefreshSolutionDiskStateAsync(showNotification: true, CancellationToken.None).ConfigureAwait(true);
                _gitChangeTracker.InvalidateCaches();
                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                await WaitForGitChangeStateAsync().ConfigureAwait(true);
                StatusText = result.Succeeded
                    ? (selection.SignCommit
                        ? $"Git repository ready on branch {GitRepositoryState.BranchName} with a signed initial commit"
                        : $"Git repository ready on branch {GitRepositoryState.BranchName}")
                    : result.Message;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this setup's own token reaches this branch. Any other
                // OperationCanceledException falls through to the general catch below.
                StatusText = "Git repository setup cancelled";
                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                return;
            }
            catch (Exception ex)
            {
                // The exception message goes to the terminal. Both disk and Git state are
                // refreshed so the UI shows whatever the failed operation left behind.
                StatusText = "Could not set up the Git repository";
                WriteTerminalError?.Invoke("Git repository setup failed: " + ex.Message + "\n");
                await RefreshSolutionDiskStateAsync(showNotification: true, CancellationToken.None).ConfigureAwait(true);
                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                return;
            }
            finally
            {
                // Runs on every path after the dialog, including the early returns inside try, so
                // the busy flag and token source are always cleared.
                _gitCommitCts?.Dispose();
                _gitCommitCts = null;
                IsCommittingGitChanges = false;
            }
        }

        /// <summary>
        /// Returns the first blocking reason in a fixed order, or null when creation is allowed.
        /// Studio-side conditions are checked before repository state. Unsaved edits do not block,
        /// because CreateGitBranch saves them itself. Passing true for ignoreOperationInProgress
        /// lets CreateGitBranch run this check again while its own IsSwitchingGitBranch flag is
        /// set.
        /// </summary>
        private string GetGitBranchCreateUnavailableReason(bool ignoreOperationInProgress)
        {
            if (!IsSourceControlSolution)
                return "Save the solution as .objosln before creating branches in Studio.";
            if (CurrentSolution?.IsReadOnlyForCompatibility == true)
                return SolutionCompatibilityMessage;
            if (IsGitBranchRecoveryRequired)
                return "Recover the Git repository with an external client, then reload the solution.";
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
            if (IsRunBusy || IsBuilding || IsIdeScriptRunning || _isProfiling ||
                _interactiveDebuggerCoordinator.ActiveKind.HasValue)
                return "Stop the active run, build, publish, profile, debug, or script operation before creating a branch.";
            if (HasExternalSolutionChanges)
                return "Resolve the solution changes detected on disk before creating a branch.";

            var state = GitRepositoryState;
            if (!state.IsRepository)
                return state.Message;
            // A branch needs a commit to start from, so an unborn HEAD or an empty HEAD object id
            // blocks creation.
            if (state.IsUnborn || string.IsNullOrWhiteSpace(state.HeadObjectId))
                return "Create the first commit before creating another branch.";
            if (state.OperationState != GitOperationState.None)
                return "Finish the active Git operation with an external Git client before creating a branch.";
            if (state.HasConflicts)
                return "Resolve repository conflicts with an external Git client before creating a branch.";
            if (state.HasStagedChanges)
                return "The Git index already contains staged changes. Commit or unstage them with an external Git client.";
            return null;
        }

        /// <summary>
        /// Can run only while CanCreateGitBranch is true. The flow matches SetUpGitRepository, but
        /// it compares the HEAD object id as well.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCreateGitBranch))]
        private async Task CreateGitBranch()
        {
            // The pattern requires a non-empty solution file path and binds it to solutionPath for
            // the service request.
            if (RequestCreateGitBranchDialog is null || CurrentSolution?.FilePath is not { Length: > 0 } solutionPath)
                return;

            var openingDiskState = await RefreshSolutionDiskStateAsync(showNotification: true);
            await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
            {
                var unavailableReason = openingDiskState is null || !openingDiskState.IsUnchanged
                    ? "The solution changed on disk. Resolve it before creating a branch."
                    : GetGitBranchCreateUnavailableReason(ignoreOperationInProgress: false);
                if (unavailableReason is not null)
                {
                    StatusText = unavailableReason;
                    return;
                }
            }

            var openingState = GitRepositoryState;
            // The dialog shows the current branch name, or "(unknown)" if there is none. A
            // detached HEAD is shown as "detached HEAD at" followed by the first eight characters
            // of the HEAD object id.
            var request = new GitCreateBranchDialogRequest(
                openingState.RepositoryRoot,
                openingState.IsDetached
                    ? "detached HEAD at " + openingState.HeadObjectId[..8]
                    : openingState.BranchName ?? "(unknown)",
                ShouldConfirmNestedRepository(openingState),
                openingState.HasOtherRepositoryChanges);
            var selection = await RequestCreateGitBranchDialog(request).ConfigureAwait(true);
            if (selection is null)
                return;

            // The nested-repository confirmation is recorded only after the dialog is accepted,
            // using the opening state, so later dialogs for the same root do not ask again.
            if (ShouldConfirmNestedRepository(openingState))
                RecordNestedRepositoryConfirmation(openingState.RepositoryRoot);

            // Uses the branch-switch token source and IsSwitchingGitBranch in the same way
            // SetUpGitRepository uses the commit ones.
            _gitBranchSwitchCts?.Cancel();
            _gitBranchSwitchCts?.Dispose();
            _gitBranchSwitchCts = new CancellationTokenSource();
            var cancellationToken = _gitBranchSwitchCts.Token;
            IsSwitchingGitBranch = true;
            StatusText = "Preparing branch " + selection.BranchName + "...";

            try
            {
                var confirmationDiskState = await RefreshSolutionDiskStateAsync(
                    showNotification: true,
                    cancellationToken).ConfigureAwait(true);
                // Here the disk check is separate from the guard, because the guard runs only
                // after the save below.
                if (confirmationDiskState is null || !confirmationDiskState.IsUnchanged)
                {
                    StatusText = "The solution changed on disk after the branch dialog opened.";
                    return;
                }

                if (HasUnsavedChanges && !await SaveCurrentSolutionForGitOperationAsync(cancellationToken)
                    .ConfigureAwait(true))
                {
                    StatusText = "Branch creation was blocked because Studio could not save every solution change.";
                    return;
                }

                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                var confirmedState = GitRepositoryState;
                {
                    var unavailableReason = GetGitBranchCreateUnavailableReason(ignoreOperationInProgress: true);
                    if (unavailableReason is not null)
                    {
                        StatusText = unavailableReason;
                        return;
                    }
                }

                // The root is compared by path identity, the HEAD object id ignoring case, and the
                // full reference name ordinally. A new commit or a checkout made by an external
                // client during the dialog aborts creation.
                if (!FullGitPathsEqual(confirmedState.RepositoryRoot, openingState.RepositoryRoot) ||
                    !string.Equals(
                        confirmedState.HeadObjectId,
                        openingState.HeadObjectId,
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        confirmedState.HeadFullReferenceName,
                        openingState.HeadFullReferenceName,
                        StringComparison.Ordinal))
                {
                    StatusText = "The current Git branch or HEAD changed after the branch dialog opened.";
                    return;
                }

                _gitRepositoryWatcher.Stop();
                StatusText = "Creating branch " + selection.BranchName + "...";
                // The request carries the root, HEAD id and reference verified just above, not the
                // opening state.
                var result = await _gitRepositoryService.CreateBranchAsync(
                    new GitBranchCreateRequest(
                        solutionPath,
                        confirmedState.RepositoryRoot,
                        confirmedState.HeadObjectId,
                        confirmedState.HeadFullReferenceName,
                        selection.BranchName),
                    cancellationToken).ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(result.DiagnosticDetail))
                {
                    var output = result.Succeeded ? WriteTerminalOutput : WriteTerminalError;
                    output?.Invoke(result.DiagnosticDetail.TrimEnd() + Environment.NewLine);
                }

                await RefreshSolutionDiskStateAsync(showNotification: true, CancellationToken.None)
                    .ConfigureAwait(true);
                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                await WaitForGitChangeStateAsync().ConfigureAwait(true);
                // There are three outcomes. On success the status reports the new branch. If the
                // service needs recovery, Studio enters recovery mode with the repository state
                // the service returned. Otherwise the service message is shown.
                if (result.Succeeded)
                {
                    StatusText = "Created and switched to branch " + selection.BranchName;
                }
                else if (result.RequiresRecovery)
                {
                    RequireGitBranchRecovery(result.RepositoryState, result.Message);
                }
                else
                {
                    StatusText = result.Message;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Matches the setup cancellation path, but it also refreshes disk state.
                StatusText = "Git branch creation cancelled";
                await RefreshSolutionDiskStateAsync(showNotification: true, CancellationToken.None)
                    .ConfigureAwait(true);
                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                return;
            }
            catch (Exception ex)
            {
                StatusText = "Could not create the Git branch";
                WriteTerminalError?.Invoke("Git branch creation failed: " + ex.Message + "\n");
                await RefreshSolutionDiskStateAsync(showNotification: true, CancellationToken.None)
                    .ConfigureAwait(true);
                await RefreshGitRepositoryStateAsync().ConfigureAwait(true);
                return;
            }
            finally
            {
                // Clears the switch token and busy flag on every path after the dialog, so the
                // create and switch guards unblock.
                _gitBranchSwitchCts?.Dispose();
                _gitBranchSwitchCts = null;
                IsSwitchingGitBranch = false;
            }
        }

        /// <summary>
        /// A blank value on either side is never equal, even when both are blank. Otherwise
        /// FilePathIdentity decides.
        /// </summary>
        private static bool FullGitPathsEqual(string first, string second)
        {
            return !string.IsNullOrWhiteSpace(first) &&
                   !string.IsNullOrWhiteSpace(second) &&
                   FilePathIdentity.AreEqual(first, second);
        }

        /// <summary>
        /// Stricter than the create guard. It also blocks on unsaved edits and a detached HEAD. It
        /// requires the whole repository, untracked files included, to be clean. The current branch
        /// must be found among the local branches, and there must be at least two of them. For
        /// example, a repository with only "main" has a count of 1, which is below 2, so it gets
        /// the "no other local branches" message.
        /// </summary>
        private string GetGitBranchSwitchUnavailableReason(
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
            if (IsRunBusy || IsBuilding || IsIdeScriptRunning || _isProfiling ||
                _interactiveDebuggerCoordinator.ActiveKind.HasValue)
                return "Stop the active run, build, publish, profile, debug, or script operation before switching branches.";
            if (HasUnsavedChanges)
                return "Save or discard the unsaved Studio edits before switching branches.";
            if (HasExternalSolutionChanges)
                return "Resolve the solution changes detected on disk before switching branches.";
            if (!state.IsRepository)
                return state.Message;
            if (state.IsDetached)
                return "Check out a named local branch with an external Git client before switching branches in Studio.";
            if (state.IsUnborn || string.IsNullOrWhiteSpace(state.HeadObjectId))
                return "Create the first commit before switching branches in Studio.";
            if (state.OperationState != GitOperationState.None)
                return "Finish the active Git operation with an external Git client before switching branches.";
            if (state.HasConflicts)
                return "Resolve repository conflicts with an external Git client before switching branches.";
            if (!state.IsClean)
                return "The complete repository must be clean, including untracked files, before switching branches.";
            if (GetCurrentLocalBranch(state) is null)
                return "Studio could not identify the exact current local branch.";
            if ((state.LocalBranches?.Count ?? 0) < 2)
                return "There are no other local branches to switch to.";
            return null;
        }

        /// <summary>
        /// True when the current GitRepositoryState differs from openingState in its root
        /// (FilePathIdentity.Comparison), its full HEAD reference (ordinal) or its HEAD object id
        /// (ignoring case). Unlike FullGitPathsEqual, two blank roots count as equal here.
        /// </summary>
        private bool RepositoryMovedFromOpeningState(GitRepositoryState openingState)
        {
            return !string.Equals(
                       GitRepositoryState.RepositoryRoot,
                       openingState.RepositoryRoot,
                       FilePathIdentity.Comparison) ||
                   !string.Equals(
                       GitRepositoryState.HeadFullReferenceName,
                       openingState.HeadFullReferenceName,
                       StringComparison.Ordinal) ||
                   !string.Equals(
                       GitRepositoryState.HeadObjectId,
                       openingState.HeadObjectId,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets IsGitBranchRecoveryRequired, which makes the create, switch and commit guards in
        /// this file return the recovery message. It also marks external changes and shows the
        /// notification with the same message. Watching restarts on the given state. The
        /// repository, branch and HEAD go to the terminal, with "(unknown)" for a missing reference
        /// or id.
        /// </summary>
        private void RequireGitBranchRecovery(GitRepositoryState repositoryState, string message)
        {
            GitBranchRecoveryMessage = message;
            IsGitBranchRecoveryRequired = true;
            GitRepositoryState = repositoryState;
            _gitRepositoryWatcher.Watch(repositoryState);
            HasExternalSolutionChanges = true;
            IsExternalChangeNotificationVisible = true;
            ExternalChangeMessage = message;
            StatusText = "Git recovery required";
            WriteTerminalError?.Invoke(
                message + Environment.NewLine +
                "Repository: " + repositoryState.RepositoryRoot + "\n" +
                "Branch: " + (repositoryState.HeadFullReferenceName ?? "(unknown)") + "\n" +
                "HEAD: " + (repositoryState.HeadObjectId ?? "(unknown)") + "\n");
        }

        /// <summary>
        /// Replaces the loaded solution with one read after a branch switch. The recovery
        /// checkpoint, background compilation and analysis diagnostics are cleared before the load.
        /// Then the workspace state is applied and a disk baseline is established and awaited.
        /// Cancellation is checked only after the baseline wait. The external-change flags are
        /// cleared last, after the Git state wait completes.
        /// </summary>
        private async Task AdoptSwitchedBranchSolutionAsync(
            TelsarenSolution solution,
            ProjectWorkspaceState workspaceState,
            CancellationToken cancellationToken)
        {
            ClearRecoveryCheckpoint();
            InvalidateBackgroundCompilation();
            ClearAnalysisDiagnostics();
            LoadSolutionCore(solution);
            ApplyProjectWorkspaceState(workspaceState);
            _ = SolutionDiskSnapshot.TryGetLoadedSolutionSnapshot(solution, out var baseline);
            BeginEstablishSolutionDiskBaseline(solution.FilePath, baseline);
            await WaitForSolutionDiskBaselineAsync().ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            await WaitForGitRepositoryStateAsync().ConfigureAwait(true);
            HasExternalSolutionChanges = false;
            IsExternalChangeNotificationVisible = false;
            ExternalChangeMessage = "";
        }

        /// <summary>
        /// Prefers the first branch whose full reference name matches HEAD exactly. Without a HEAD
        /// reference, it falls back to a branch matching both short name and object id.
        /// SingleOrDefault gives null when nothing matches and throws when more than one does. A
        /// null result makes the switch guard report that the branch could not be identified.
        /// </summary>
        private GitLocalBranch GetCurrentLocalBranch(GitRepositoryState state)
        {
            var branches = state.LocalBranches ?? Array.Empty<GitLocalBranch>();
            if (!string.IsNullOrWhiteSpace(state.HeadFullReferenceName))
                return branches.FirstOrDefault(branch =>
                    string.Equals(
                        branch.FullReferenceName,
                        state.HeadFullReferenceName,
                        StringComparison.Ordinal));
            return branches.Where(branch =>
                    string.Equals(branch.ShortName, state.BranchName, StringComparison.Ordinal) &&
                    string.Equals(branch.ObjectId, state.HeadObjectId, StringComparison.OrdinalIgnoreCase))
                .SingleOrDefault();
        }

        /// <summary>
        /// Asks only when the solution sits below the repository root, shown by a non-blank prefix,
        /// and the root is known. A root already in the confirmed list, compared by path identity,
        /// is not asked about again. A null list counts as empty.
        /// </summary>
        private bool ShouldConfirmNestedRepository(GitRepositoryState state)
        {
            if (string.IsNullOrWhiteSpace(state.SolutionPrefix) || string.IsNullOrWhiteSpace(state.RepositoryRoot))
                return false;
            return !(_preferences.ConfirmedNestedGitRepositoryRoots ?? [])
                .Any(path => FilePathIdentity.AreEqual(path, state.RepositoryRoot));
        }

        /// <summary>
        /// Reloads preferences from disk, removes any entry for the same root, and inserts the full
        /// path at the front, so the list runs newest first. The list is then capped at
        /// MaxSavedProjectWorkspaceStates: if it holds one more than the cap after the insert,
        /// RemoveRange drops the last, oldest entry. The saved list is also copied into
        /// _preferences so ShouldConfirmNestedRepository sees it without reloading.
        /// </summary>
        private void RecordNestedRepositoryConfirmation(string repositoryRoot)
        {
            var preferences = PreferencesService.Load();
            preferences.ConfirmedNestedGitRepositoryRoots ??= [];
            preferences.ConfirmedNestedGitRepositoryRoots.RemoveAll(path =>
                FilePathIdentity.AreEqual(path, repositoryRoot));
            preferences.ConfirmedNestedGitRepositoryRoots.Insert(
                0,
                Path.GetFullPath(repositoryRoot));
            if (preferences.ConfirmedNestedGitRepositoryRoots.Count > MaxSavedProjectWorkspaceStates)
                preferences.ConfirmedNestedGitRepositoryRoots.RemoveRange(
                    MaxSavedProjectWorkspaceStates,
                    preferences.ConfirmedNestedGitRepositoryRoots.Count - MaxSavedProjectWorkspaceStates);
            PreferencesService.Save(preferences);
            _preferences.ConfirmedNestedGitRepositoryRoots = preferences.ConfirmedNestedGitRepositoryRoots;
        }

        /// <summary>
        /// With requireChanges false, only whether committing is possible at all is checked. With
        /// true, a change snapshot with zero logical items also blocks. A committed baseline is
        /// needed in both cases: an unavailable change snapshot or an empty HEAD id returns the
        /// snapshot's own reason or a fallback text.
        /// </summary>
        private string GetGitCommitUnavailableReason(bool requireChanges)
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
            if (IsRunBusy || IsBuilding || IsIdeScriptRunning || _interactiveDebuggerCoordinator.ActiveKind.HasValue)
                return "Stop the active run, build, publish, profile, debug, or script operation before committing.";
            if (HasExternalSolutionChanges)
                return "Resolve the solution changes detected on disk before committing.";
            if (!GitRepositoryState.IsRepository)
                return GitRepositoryState.Message;
            if (GitRepositoryState.HasConflicts)
                return "Resolve repository conflicts with an external Git client before committing in Studio.";
            if (GitRepositoryState.OperationState != GitOperationState.None)
                return "Finish the active Git operation with an external Git client before committing in Studio.";
            if (GitRepositoryState.HasStagedChanges)
                return "The Git index already contains staged changes. Commit or unstage them with an external Git client.";
            if (!GitChangeSnapshot.IsAvailable || string.IsNullOrWhiteSpace(GitRepositoryState.HeadObjectId))
                return GitChangeSnapshot.UnavailableReason ?? "A committed Git baseline is not available.";
            if (requireChanges && GitChangeSnapshot.LogicalItems.Count == 0)
                return "The solution has no changes to commit.";
            return null;
        }

        /// <summary>
        /// The four guards read overlapping state, so the bound properties and the command
        /// CanExecute states of all four Git actions are refreshed together.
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
}
