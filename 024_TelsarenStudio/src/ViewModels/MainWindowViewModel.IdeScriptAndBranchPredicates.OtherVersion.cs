/*
 * Returns a solution-owned IDE script to a personal script tab, and supplies the small predicates
 * used for undo/redo, designer file lists, source and tab matching, and Git branch selection. The
 * return path first saves debugger state, then drops the personal file path if another tab already
 * has that file open. It restores the personal state into the existing tab or a new one, and only
 * then removes the script from the solution. WaitForCompilation forces a background compile and
 * waits up to five seconds for the error report that carries the scheduled generation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.SourceControl;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    private IdeScriptTabViewModel ReturnSolutionIdeScriptToPersonal(IdeScriptTabViewModel tab, IdeScriptDocument.PersonalState personalState, TelsarenSolution owner, SolutionIdeScript script)
    {
        // If an open tab already shows this exact script instance, that tab is used instead of the
        // one passed in.
        tab = OpenTabs.OfType<IdeScriptTabViewModel>().FirstOrDefault(candidate => ReferenceEquals(candidate.ScriptDocument.SolutionScript, script)) ?? tab;
        PersistIdeScriptDebuggerState(tab);
        // The returned state has no file path when another tab holds the same file, so two tabs
        // never edit one file.
        var restored = ReleaseOpenPersonalScriptPath(personalState, tab);
        if (OpenTabs.Contains(tab))
        {
            tab.ScriptDocument.RestorePersonalState(restored);
        }
        else
        {
            // If the tab is no longer open, a fresh document is built from the script's code and
            // opened with the old tab's debugger state.
            var document = new IdeScriptDocument(script.Code, (string?)null);
            document.RestorePersonalState(restored);
            tab = OpenIdeScriptDocument(document, tab.DebuggerState);
        }
        // The script leaves the solution only after the personal tab exists.
        owner.IdeScripts.Remove(script);
        ActiveTab = tab;
        UpdateIdeScriptState();
        // The untitled message shows exactly when ReleaseOpenPersonalScriptPath cleared a path
        // that was set.
        StatusText = restored.FilePath == null && personalState.FilePath != null
            ? "Restored an untitled personal script because the original file is already open."
            : "Returned " + script.Name + " to a personal script.";
        return tab;
    }

    private IdeScriptDocument.PersonalState ReleaseOpenPersonalScriptPath(IdeScriptDocument.PersonalState state, IdeScriptTabViewModel tab)
    {
        var path = state.FilePath;
        // Example: the state points at a.csx and a different open script tab has a.csx under
        // FilePathIdentity, so a copy comes back with FilePath null and IsDirty true.
        if (path == null || !OpenTabs.OfType<IdeScriptTabViewModel>().Any(other => !ReferenceEquals(other, tab) && other.FilePath != null && FilePathIdentity.AreEqual(other.FilePath, path)))
            return state;
        return state with { FilePath = null, IsDirty = true };
    }

    private bool CanReapplySolutionIdeScript(bool redo, IdeScriptTabViewModel tab, TelsarenSolution owner, SolutionIdeScript script)
    {
        return ReferenceEquals(CurrentSolution, owner)
            && CanAddSolutionIdeScript
            && !IsIdeScriptRunning
            && !IsBuilding
            && (!redo || ValidateAddedScript(tab, owner, script, script.Name) == null);
    }

    private void AddDesignerAvailableFileName(SourceFile file, HashSet<string> seen, List<string> result)
    {
        // seen.Add runs last, so a name is recorded only when every other check passes, and later
        // files with the same name are skipped.
        if (!file.AvailableInDesigner || !CanShowAvailableInDesigner(file) || !HasPublicParameterlessConstructor(file) || !seen.Add(file.Name))
            return;
        result.Add(file.Name);
    }

    private static bool ContainsTabSource(TelsarenProject project, ItemTabViewModel tab) => project.Sources.Contains(tab.SourceFile);

    private bool IsMobileImageRenameSource(ImageAsset asset, string oldLogicalPath) =>
        asset.LogicalPath.Equals(_mobileImageRenameStartPath ?? oldLogicalPath, StringComparison.OrdinalIgnoreCase);

    private static bool ContainsSource(TelsarenProject candidate, SourceFile source) => candidate.Sources.Contains(source);

    private static bool IsOtherServerProject(TelsarenProject candidate, TelsarenProject project) =>
        candidate.Type == ProjectType.Server && !ReferenceEquals(candidate, project);

    private static bool ShowsSource(ItemTabViewModel tab, SourceFile source) => ReferenceEquals(tab.SourceFile, source);

    private static bool MatchesIdeScriptTabState(SolutionIdeScript script, ProjectWorkspaceTabState tabState) =>
        tabState.SourceKey == "ide-script:" + script.Id;

    private static bool IsOtherThanOpeningBranch(GitLocalBranch branch, GitLocalBranch? openingBranch) =>
        !string.Equals(branch.FullReferenceName, openingBranch?.FullReferenceName, StringComparison.Ordinal);

    private static bool IsSelectedBranch(GitLocalBranch branch, GitBranchDialogSelection selection) =>
        string.Equals(branch.FullReferenceName, selection.FullReferenceName, StringComparison.Ordinal);

    /// <summary>
    /// A branch is unchanged only if the ref name matches exactly and the object id matches
    /// ignoring case.
    /// </summary>
    private static bool IsUnchangedBranch(GitLocalBranch branch, GitLocalBranch selectedBranch) =>
        string.Equals(branch.FullReferenceName, selectedBranch.FullReferenceName, StringComparison.Ordinal)
        && string.Equals(branch.ObjectId, selectedBranch.ObjectId, StringComparison.OrdinalIgnoreCase);

    private async Task<List<CompilationError>> WaitForCompilation(CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<List<CompilationError>>();
        long expectedGeneration = 0;
        void handler(long generation, List<CompilationError> errors)
        {
            if (generation != expectedGeneration)
                return;
            tcs.TrySetResult(errors);
        }
        // Subscribing before scheduling keeps a fast compile from reporting before the handler is
        // attached.
        _backgroundCompiler.ErrorsUpdated += handler;
        try
        {
            expectedGeneration = ScheduleBackgroundCompilation(force: true);
            // A generation of zero means nothing was scheduled, so no errors are returned.
            if (expectedGeneration == 0) return new List<CompilationError>();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token fires on caller cancellation or after five seconds.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
            await using (timeoutCts.Token.Register(() => tcs.TrySetCanceled()))
            {
                try
                {
                    return await tcs.Task;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException ex)
                {
                    throw new TimeoutException("Compilation did not complete within 5 seconds.", ex);
                }
            }
        }
        finally { _backgroundCompiler.ErrorsUpdated -= handler; }
    }
}
