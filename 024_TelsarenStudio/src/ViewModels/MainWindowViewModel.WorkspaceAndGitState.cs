/*
 * Saves and restores each solution's workspace layout (navigator expansion, open tabs, active tab,
 * caret and selection) in Preferences under the normalized solution file path, and refreshes the
 * Git repository state in the background. Saving runs SaveProjectWorkspaceState, then
 * CaptureProjectWorkspaceState with CaptureWorkspaceTab for each tab, then trims old entries by
 * their SavedAtUtc. Restoring looks up the saved state by path, closes the document tabs, and
 * reopens them through a map that lists each source file under up to three key forms. It then
 * picks the active tab and reveals the saved selection. Git refresh cancels any earlier scan and
 * raises a generation counter, so a scan's result is applied only if no newer refresh has started
 * since. Two guards decide whether an edit or Git setup is allowed and report why not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.SourceControl;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Does nothing when there is no solution or its path cannot be normalized. Otherwise it stores
    /// a fresh snapshot, trims the dictionary, and points _preferences at the same dictionary
    /// object, so both hold the same entries.
    /// </summary>
    internal void SaveProjectWorkspaceState(Preferences preferences)
    {
        if (!TryGetCurrentSolutionWorkspaceKey(out var solutionKey)) return;

        // The ordinal comparer applies only when the dictionary is created here. Restore does not
        // rely on this comparer, because it finds entries by scanning with
        // FilePathIdentity.Comparison.
        preferences.ProjectWorkspaceStates ??= new Dictionary<string, ProjectWorkspaceState>(StringComparer.Ordinal);
        preferences.ProjectWorkspaceStates[solutionKey] = CaptureProjectWorkspaceState();
        // Trimming runs after the insert. The new entry has the latest timestamp, so it is kept.
        TrimProjectWorkspaceStates(preferences.ProjectWorkspaceStates);
        _preferences.RestoreProjectWorkspaceOnOpen = preferences.RestoreProjectWorkspaceOnOpen;
        _preferences.ProjectWorkspaceStates = preferences.ProjectWorkspaceStates;
    }

    /// <summary>
    /// Caret and selection are recorded only when the active tab is an ItemTabViewModel; otherwise
    /// they are null and the length is 0. OfType drops the nulls that CaptureWorkspaceTab returns
    /// for tabs that cannot be reopened.
    /// </summary>
    internal ProjectWorkspaceState CaptureProjectWorkspaceState()
    {
        var state = new ProjectWorkspaceState
        {
            SavedAtUtc = DateTimeOffset.UtcNow,
            NavigatorExpansion = CaptureNavigatorExpansionState(),
            OpenTabs = OpenTabs.Select(CaptureWorkspaceTab).OfType<ProjectWorkspaceTabState>().ToList(),
            ActiveTabKey = GetActiveWorkspaceTabKey(),
            ActiveTabLegacyKey = ActiveTab is ItemTabViewModel legacyActiveItem ? GetPreviousSourceWorkspaceKey(legacyActiveItem.SourceFile) : null,
            ActiveSourceCaretOffset = ActiveTab is ItemTabViewModel ? CurrentEditorCaretOffset : null,
            ActiveSourceSelectionStart = ActiveTab is ItemTabViewModel ? CurrentEditorSelectionStart : null,
            ActiveSourceSelectionLength = ActiveTab is ItemTabViewModel ? CurrentEditorSelectionLength : 0
        };
        return state;
    }

    /// <summary>
    /// Returns null for navigator, image preview and other tab types, for item tabs with a blank
    /// Id, and for script tabs the solution does not own. ViewMode has two meanings: the
    /// WindowViewMode name for designer layout files, and the Platform name for localisation tabs.
    /// </summary>
    private ProjectWorkspaceTabState? CaptureWorkspaceTab(object tab)
    {
        switch (tab)
        {
            case ItemTabViewModel itemTab when !string.IsNullOrWhiteSpace(itemTab.SourceFile.Id):
                return new ProjectWorkspaceTabState
                {
                    SourceKey = GetSourceWorkspaceKey(itemTab.SourceFile),
                    LegacySourceKey = GetPreviousSourceWorkspaceKey(itemTab.SourceFile),
                    IsDesignerViewActive = itemTab.IsDesignerViewActive,
                    ViewMode = itemTab.IsDesignerLayoutFile ? itemTab.WindowViewMode.ToString() : null,
                    SelectedMemberName = itemTab.CurrentMemberInfo?.Name,
                    SelectedMemberKind = itemTab.CurrentMemberInfo?.Kind.ToString(),
                    SelectedMemberIsAbstract = itemTab.CurrentMemberInfo?.IsAbstract
                };
            case LocalisationEditorViewModel localisationTab:
                return new ProjectWorkspaceTabState
                {
                    SourceKey = GetLocalisationWorkspaceKey(localisationTab.Project),
                    ViewMode = localisationTab.Platform.ToString()
                };
            // The "ide-script:" prefix is also built in ApplyProjectWorkspaceState,
            // RestoreActiveWorkspaceTab and GetActiveWorkspaceTabKey, so all four must match.
            case IdeScriptTabViewModel ideScriptTab when ideScriptTab.IsSolutionOwned:
                return new ProjectWorkspaceTabState
                {
                    SourceKey = "ide-script:" + ideScriptTab.ScriptDocument.SolutionScript.Id
                };
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns without touching any tab when the option is off, there is no solution key, nothing
    /// is saved, or no saved key matches.
    /// </summary>
    internal void RestoreProjectWorkspaceState(Preferences preferences)
    {
        if (!preferences.RestoreProjectWorkspaceOnOpen) return;
        if (!TryGetCurrentSolutionWorkspaceKey(out var solutionKey)) return;

        var states = preferences.ProjectWorkspaceStates;
        if (states is null || states.Count == 0) return;

        // Uses a linear scan instead of the dictionary indexer, so the match follows
        // FilePathIdentity.Comparison whatever comparer the stored dictionary has.
        var state = states.FirstOrDefault(pair => string.Equals(pair.Key, solutionKey, FilePathIdentity.Comparison)).Value;
        if (state is null) return;

        ApplyProjectWorkspaceState(state);
    }

    /// <summary>
    /// Loads preferences from disk and copies the two workspace fields into _preferences before
    /// applying, so the in-memory copy matches what was restored.
    /// </summary>
    private void RestoreProjectWorkspaceStateFromPreferences()
    {
        var preferences = PreferencesService.Load();
        _preferences.RestoreProjectWorkspaceOnOpen = preferences.RestoreProjectWorkspaceOnOpen;
        _preferences.ProjectWorkspaceStates = preferences.ProjectWorkspaceStates;
        RestoreProjectWorkspaceState(preferences);
    }

    /// <summary>
    /// The source map is built before any tab is closed. Every saved key is then resolved against
    /// the solution's current files.
    /// </summary>
    private void ApplyProjectWorkspaceState(ProjectWorkspaceState state)
    {
        foreach (var node in NavigatorNodes)
            RestoreExpansionState(node, state.NavigatorExpansion);

        var sourceMap = BuildSourceWorkspaceMap();
        _isRestoringProjectWorkspaceState = true;
        // The try/finally resets the restoring flag and clears history even if reopening a tab
        // throws.
        try
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited. Navigator and
            // script tabs stay open. Image preview and localisation tabs are disposed before
            // removal.
            for (var i = OpenTabs.Count - 1; i >= 0; i--)
            {
                if (OpenTabs[i] is NavigatorTabViewModel or IdeScriptTabViewModel)
                    continue;
                if (OpenTabs[i] is ImagePreviewTabViewModel imageTab)
                    imageTab.Dispose();
                if (OpenTabs[i] is LocalisationEditorViewModel localisationTab)
                    localisationTab.Dispose();
                OpenTabs.RemoveAt(i);
            }

            // Each saved tab is tried in this order: localisation tab, solution script, source
            // file by SourceKey, then source file by LegacySourceKey. A blank key or a key nothing
            // matches is skipped silently.
            foreach (var tabState in state.OpenTabs)
            {
                if (string.IsNullOrWhiteSpace(tabState.SourceKey)) continue;
                if (RestoreLocalisationWorkspaceTab(tabState)) continue;
                var solutionScript = CurrentSolution?.IdeScripts.FirstOrDefault(script => tabState.SourceKey == "ide-script:" + script.Id);
                if (solutionScript is not null)
                {
                    OpenSolutionIdeScript(solutionScript);
                    continue;
                }
                // Skips the entry only when SourceKey misses and the legacy key is blank or also
                // misses. The legacy key was captured in the "previous" form, which the map
                // registers with TryAdd.
                if (!sourceMap.TryGetValue(tabState.SourceKey, out var sourceFile) &&
                    (string.IsNullOrWhiteSpace(tabState.LegacySourceKey) || !sourceMap.TryGetValue(tabState.LegacySourceKey, out sourceFile)))
                    continue;

                OpenFile(sourceFile);
                // OpenFile returns nothing, so the tab is found again by reference. If the file
                // could not be opened, the entry is dropped.
                var tab = OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(tab => ReferenceEquals(tab.SourceFile, sourceFile));
                if (tab is null) continue;

                // Enum.IsDefined rejects numeric strings such as "42", which TryParse accepts. If
                // no usable mode was saved, other files get the designer view forced on, while
                // designer layout files take the saved flag.
                if (tab.IsDesignerLayoutFile && Enum.TryParse<WindowSourceViewMode>(tabState.ViewMode, out var mode) && Enum.IsDefined(mode))
                    tab.WindowViewMode = mode;
                else
                    tab.IsDesignerViewActive = !tab.IsDesignerLayoutFile || tabState.IsDesignerViewActive;

                // A member is reselected only when a name is saved and the kind parses. A null
                // IsAbstract counts as false.
                if (!string.IsNullOrWhiteSpace(tabState.SelectedMemberName) &&
                    Enum.TryParse<MemberKind>(tabState.SelectedMemberKind, out var memberKind))
                {
                    tab.SelectMemberByName(memberKind, tabState.SelectedMemberName, tabState.SelectedMemberIsAbstract == true);
                }
            }

            // The active tab is chosen only after every tab is open, and the selection needs that
            // active tab, so these two steps must stay last and in this order.
            RestoreActiveWorkspaceTab(state.ActiveTabKey, state.ActiveTabLegacyKey, sourceMap);
            RestoreActiveWorkspaceSelection(state);
        }
        finally
        {
            // Undo and navigation history are cleared whether the restore succeeded or failed,
            // then navigation listeners are notified.
            _isRestoringProjectWorkspaceState = false;
            _undoManager.Clear();
            _navigationHistory.Clear();
            NotifyNavigationChanged();
        }
    }

    /// <summary>
    /// With no saved selection start, the caret is revealed as an empty range. For example, caret
    /// 120 gives RevealSourceRange(120, 0), while start 100 with length 15 gives (100, 15).
    /// </summary>
    private void RestoreActiveWorkspaceSelection(ProjectWorkspaceState state)
    {
        if (ActiveTab is not ItemTabViewModel activeItem || state.ActiveSourceCaretOffset is not { } caretOffset)
            return;

        var selectionStart = state.ActiveSourceSelectionStart ?? caretOffset;
        var selectionLength = state.ActiveSourceSelectionStart is null ? 0 : state.ActiveSourceSelectionLength;
        activeItem.RevealSourceRange(selectionStart, selectionLength);
    }

    /// <summary>
    /// Tries in order: the navigator key, a solution-owned script, a localisation tab, then a
    /// source file by key or legacy key. It returns as soon as one matches an open tab.
    /// </summary>
    private void RestoreActiveWorkspaceTab(
        string? activeTabKey,
        string? activeTabLegacyKey,
        IReadOnlyDictionary<string, SourceFile> sourceMap)
    {
        if (string.Equals(activeTabKey, NavigatorWorkspaceTabKey, StringComparison.Ordinal))
        {
            ActiveTab = NavigatorTab;
            return;
        }

        // Restore solution-owned [ide_script] tab.
        var solutionOwnedScript = OpenTabs.OfType<IdeScriptTabViewModel>()
            .FirstOrDefault(tab => tab.IsSolutionOwned && activeTabKey == "ide-script:" + tab.ScriptDocument.SolutionScript.Id);
        if (solutionOwnedScript is not null)
        {
            ActiveTab = solutionOwnedScript;
            return;
        }

        var localisationTab = OpenTabs.OfType<LocalisationEditorViewModel>()
            .FirstOrDefault(tab => activeTabKey == GetLocalisationWorkspaceKey(tab.Project));
        if (localisationTab is not null)
        {
            ActiveTab = localisationTab;
            return;
        }

        SourceFile? activeSource = null;
        if ((!string.IsNullOrWhiteSpace(activeTabKey) && sourceMap.TryGetValue(activeTabKey, out activeSource)) ||
            (!string.IsNullOrWhiteSpace(activeTabLegacyKey) && sourceMap.TryGetValue(activeTabLegacyKey, out activeSource)))
        {
            var activeOpenTab = OpenTabs.OfType<ItemTabViewModel>()
                .FirstOrDefault(tab => ReferenceEquals(tab.SourceFile, activeSource));
            if (activeOpenTab is not null)
            {
                ActiveTab = activeOpenTab;
                return;
            }
        }

        // If nothing matched and only one tab is open, the navigator tab is activated.
        if (OpenTabs.Count == 1)
            ActiveTab = NavigatorTab;
    }

    /// <summary>
    /// Keys are compared ignoring case. Shared code is added before project sources, which decides
    /// which file keeps a shared legacy or previous key.
    /// </summary>
    private Dictionary<string, SourceFile> BuildSourceWorkspaceMap()
    {
        var map = new Dictionary<string, SourceFile>(StringComparer.OrdinalIgnoreCase);
        if (CurrentSolution is null) return map;

        foreach (var sourceFile in CurrentSolution.SharedCode)
            AddSourceWorkspaceMapEntries(map, sourceFile);

        foreach (var project in CurrentSolution.Projects)
        foreach (var sourceFile in project.Sources)
            AddSourceWorkspaceMapEntries(map, sourceFile);
        return map;
    }

    /// <summary>
    /// The "source-id:" key is set with the indexer, so it replaces any older entry. Legacy and
    /// previous keys use TryAdd, so they never replace an existing entry, and the first file to
    /// claim such a key keeps it.
    /// </summary>
    private void AddSourceWorkspaceMapEntries(Dictionary<string, SourceFile> map, SourceFile sourceFile)
    {
        var key = GetSourceWorkspaceKey(sourceFile);
        if (!string.IsNullOrWhiteSpace(key))
            map[key] = sourceFile;
        var legacyKey = GetLegacySourceWorkspaceKey(sourceFile);
        if (!string.IsNullOrWhiteSpace(legacyKey))
            map.TryAdd(legacyKey, sourceFile);
        var previousKey = GetPreviousSourceWorkspaceKey(sourceFile);
        if (!string.IsNullOrWhiteSpace(previousKey))
            map.TryAdd(previousKey, sourceFile);
    }

    /// <summary>
    /// Image preview tabs and script tabs the solution does not own give null, and restore then
    /// falls back to its last case.
    /// </summary>
    private string? GetActiveWorkspaceTabKey() => ActiveTab switch
    {
        IdeScriptTabViewModel { IsSolutionOwned: true } scriptTab => "ide-script:" + scriptTab.ScriptDocument.SolutionScript.Id,
        NavigatorTabViewModel => NavigatorWorkspaceTabKey,
        LocalisationEditorViewModel localisationTab => GetLocalisationWorkspaceKey(localisationTab.Project),
        ItemTabViewModel itemTab => GetSourceWorkspaceKey(itemTab.SourceFile),
        _ => null
    };

    /// <summary>
    /// Returns "" when there is no solution or the Id is blank. The map and capture code treat ""
    /// as no key.
    /// </summary>
    private string GetSourceWorkspaceKey(SourceFile sourceFile)
    {
        if (CurrentSolution is null) return "";
        if (string.IsNullOrWhiteSpace(sourceFile.Id)) return "";
        return "source-id:" + sourceFile.Id;
    }

    /// <summary>
    /// Joins scope, kind, folder, parent module and name with '|'. For example, a file Title in
    /// folder UI with parent module Main in project Game gives "project:Game|", then the kind name,
    /// then "|UI|Main|Title". string.Join turns a null part into an empty segment. Each call scans
    /// every project's Sources.
    /// </summary>
    private string GetLegacySourceWorkspaceKey(SourceFile sourceFile)
    {
        if (CurrentSolution is null) return "";

        var project = CurrentSolution.Projects.FirstOrDefault(p => p.Sources.Contains(sourceFile));
        var scope = project is null ? "shared" : "project:" + project.Name;
        return string.Join('|',
            scope,
            sourceFile.Kind.ToString(),
            sourceFile.Folder,
            sourceFile.ParentModule,
            sourceFile.Name);
    }

    /// <summary>
    /// Same scope, kind and folder as the legacy key, but the last segment comes from
    /// GetSourceNavigationKey. It returns "" rather than null when there is no solution.
    /// </summary>
    private string? GetPreviousSourceWorkspaceKey(SourceFile sourceFile)
    {
        if (CurrentSolution is null) return "";

        var project = CurrentSolution.Projects.FirstOrDefault(p => p.Sources.Contains(sourceFile));
        var scope = project is null ? "shared" : "project:" + project.Name;
        return string.Join('|',
            scope,
            sourceFile.Kind.ToString(),
            sourceFile.Folder,
            GetSourceNavigationKey(sourceFile));
    }

    /// <summary>
    /// solutionKey is "" whenever this returns false.
    /// </summary>
    private bool TryGetCurrentSolutionWorkspaceKey(out string solutionKey)
    {
        solutionKey = "";
        return CurrentSolution is not null && FilePathIdentity.TryNormalize(CurrentSolution.FilePath, out solutionKey);
    }

    /// <summary>
    /// Keeps the newest MaxSavedProjectWorkspaceStates entries by SavedAtUtc. The keys are copied
    /// with ToList before removal, because changing a dictionary while enumerating it throws. For
    /// example, with a limit of 20 and 23 entries, the three oldest are removed.
    /// </summary>
    private static void TrimProjectWorkspaceStates(Dictionary<string, ProjectWorkspaceState> states)
    {
        if (states.Count <= MaxSavedProjectWorkspaceStates) return;
        foreach (var staleKey in states
                     .OrderByDescending(pair => pair.Value.SavedAtUtc)
                     .Skip(MaxSavedProjectWorkspaceStates)
                     .Select(pair => pair.Key)
                     .ToList())
        {
            states.Remove(staleKey);
        }
    }

    /// <summary>
    /// Returns true after reporting, so callers must stop the edit. Busy states are checked in
    /// order: branch switch, branch recovery, reload, commit. Only if none applies is the read-only
    /// compatibility explanation used; it adds nothing when there is no solution.
    /// </summary>
    private bool BlockReadOnlyMutation(string action)
    {
        if (!IsSolutionReadOnly)
            return false;

        var message = IsSwitchingGitBranch
            ? "Cannot " + action + " while Studio is switching Git branches."
            : IsGitBranchRecoveryRequired
                ? "Cannot " + action + " until the Git repository is recovered externally and the solution is reloaded."
            : IsReloadingSolution
                ? "Cannot " + action + " while Studio is reloading the solution from disk."
            : IsCommittingGitChanges
                ? "Cannot " + action + " while Studio is committing Git changes."
                : "Cannot " + action + " because this solution is open read-only. " +
                  CurrentSolution?.Compatibility.Explanation;
        StatusText = message;
        WriteTerminalError?.Invoke(message + "\n");
        return true;
    }

    /// <summary>
    /// Retires both scans and their tokens, invalidates the change snapshot and tracker caches, and
    /// only then raises the repository generation. Any scan still running then sees a stale
    /// generation.
    /// </summary>
    private void BeginRefreshGitRepositoryState(string? solutionPath)
    {
        _gitRepositoryStateCts?.Cancel();
        _gitRepositoryStateCts?.Dispose();
        _gitRepositoryStateCts = null;
        _gitRepositoryStateTask = null;
        _gitRepositoryWatcher.Stop();
        // The Git file watcher and tracker cache belong to a repository state. Retire
        // them together before scanning a newly selected solution.
        _gitChangeStateCts?.Cancel();
        _gitChangeStateCts?.Dispose();
        _gitChangeStateCts = null;
        _gitChangeStateTask = null;
        Interlocked.Increment(ref _gitChangeStateGeneration);
        GitChangeSnapshot = GitChangeSnapshot.Unavailable("Refreshing the Git baseline.");
        _gitChangeTracker.InvalidateCaches();
        var generation = Interlocked.Increment(ref _gitRepositoryGeneration);
        // A blank path sets NoSolution and starts no task, so WaitForGitRepositoryStateAsync
        // returns at once.
        if (string.IsNullOrWhiteSpace(solutionPath))
        {
            GitRepositoryState = GitRepositoryState.NoSolution;
            IsRefreshingGitStatus = false;
            return;
        }

        var cancellation = new CancellationTokenSource();
        _gitRepositoryStateCts = cancellation;
        IsRefreshingGitStatus = true;
        // The task is stored so WaitForGitRepositoryStateAsync and RefreshGitRepositoryStateAsync
        // can await it.
        _gitRepositoryStateTask = RefreshGitRepositoryStateCoreAsync(solutionPath, generation, cancellation.Token);
    }

    /// <summary>
    /// Each await is followed by a generation check. If generation 5 is scanning when another
    /// solution opens, the counter moves to 6, and scan 5 returns without writing any state.
    /// </summary>
    private async Task RefreshGitRepositoryStateCoreAsync(
        string solutionPath,
        long generation,
        CancellationToken cancellationToken)
    {
        try
        {
            var state = await _gitRepositoryService.GetStateAsync(solutionPath, cancellationToken);
            if (_disposed || generation != Interlocked.Read(ref _gitRepositoryGeneration))
                return;

            GitRepositoryState = state;
            _gitRepositoryWatcher.Watch(state);
            // The change snapshot was set aside for this scan; it is calculated again against the
            // new repository state.
            BeginRefreshGitChangeState(debounce: false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer solution or an intentional shutdown superseded this scan.
        }
        catch (Exception exception)
        {
            if (_disposed || generation != Interlocked.Read(ref _gitRepositoryGeneration))
                return;

            GitRepositoryState = new GitRepositoryState(
                GitRepositoryAvailability.Error,
                GitRepositoryStateKind.Error,
                "Git status could not be refreshed: " + exception.Message);
            WriteTerminalError?.Invoke("Failed to refresh Git status: " + exception.Message + "\n");
        }
        finally
        {
            // Only the current scan clears the busy flag, so an older scan finishing late cannot
            // end a newer scan's busy state.
            if (!_disposed && generation == Interlocked.Read(ref _gitRepositoryGeneration))
                IsRefreshingGitStatus = false;
        }
    }

    internal async Task WaitForGitRepositoryStateAsync()
    {
        if (_gitRepositoryStateTask is not null)
            await _gitRepositoryStateTask;
    }

    /// <summary>
    /// Reads the solution path at call time. With no solution, the state becomes NoSolution and
    /// this returns immediately.
    /// </summary>
    internal async Task RefreshGitRepositoryStateAsync()
    {
        var solutionPath = CurrentSolution?.FilePath;
        BeginRefreshGitRepositoryState(solutionPath);
        await WaitForGitRepositoryStateAsync();
    }


        /// <summary>
        /// Returns null when Git setup may proceed, or else the first blocking reason, checked in
        /// order. ignoreOperationInProgress skips only the commit-in-progress check.
        /// </summary>
        private string? GetGitRepositorySetupUnavailableReason(bool ignoreOperationInProgress)
        {
            if (CurrentSolution is null)
                return "Open or create a solution before setting up Git.";

            if (CurrentSolution?.IsReadOnlyForCompatibility == true)
                return SolutionCompatibilityMessage;

            if (IsGitBranchRecoveryRequired)
                return "Recover the Git repository with an external client, then reload the solution.";

            if (IsCommittingGitChanges && !ignoreOperationInProgress)
                return "A Git repository setup or commit is already in progress.";

            if (IsSwitchingGitBranch)
                return "Wait for Studio to finish the active Git branch operation.";

            if (IsSavingSolution)
                return "Wait for Studio to finish saving the solution.";

            if (IsReloadingSolution)
                return "Wait for Studio to finish reloading the solution.";

            if (IsRefreshingGitStatus)
                return "Wait for Studio to finish refreshing Git status.";

            if (IsRunBusy || IsBuilding || IsIdeScriptRunning || _isProfiling || _interactiveDebuggerCoordinator.ActiveKind.HasValue)
                return "Stop the active run, build, publish, profile, debug, or script operation before setting up Git.";

            if (HasExternalSolutionChanges)
                return "Resolve the solution changes detected on disk before setting up Git.";

            // A solution that is not under source control, or a path that is not in a repository,
            // is allowed without further checks. Any other non-repository state returns the
            // repository's own message.
            if (!IsSourceControlSolution)
                return null;

            var repository = GitRepositoryState;
            if (repository.Availability == GitRepositoryAvailability.NotRepository)
                return null;

            if (!repository.IsRepository)
                return repository.Message;

            // An existing repository qualifies only when it is unborn, with no conflicts, no
            // active operation, no staged changes, and a known branch.
            if (!repository.IsUnborn)
                return "This solution is already inside a Git repository with a committed baseline.";

            if (repository.HasConflicts)
                return "Resolve repository conflicts with an external Git client before creating the first commit.";

            if (repository.OperationState != GitOperationState.None)
                return "Finish the active Git operation with an external Git client before creating the first commit.";

            if (repository.HasStagedChanges)
                return "The Git index already contains staged changes. Unstage them with an external Git client before continuing.";

            if (string.IsNullOrWhiteSpace(repository.HeadFullReferenceName) || string.IsNullOrWhiteSpace(repository.BranchName))
                return "Studio could not identify the repository's unborn local branch.";

            return null;
        }
}
