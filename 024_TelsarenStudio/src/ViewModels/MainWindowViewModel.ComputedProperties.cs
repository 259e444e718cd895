using System.Collections.Immutable;
using Telsaren.Studio.Services.Automation;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.SourceControl;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Markdown.Avalonia;
using Telsaren.AppThemes;
using Telsaren.Testing;
using Telsaren.TestProtocol;
using Telsaren.Runtime.Abstractions;
using Avalonia;
using Avalonia.Threading;
using ColorTextBlock.Avalonia;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Bumps GitChangeGeneration once for each distinct snapshot instance assigned. It also pushes
    /// the snapshot to the navigator and refreshes every Git property that reads the snapshot.
    /// </summary>
    internal GitChangeSnapshot GitChangeSnapshot
    {
        get => _gitChangeSnapshot;
        private set
        {
            // This compares references, not contents, so a new snapshot object with identical data
            // still counts as a change and triggers the full update.
            if (ReferenceEquals(_gitChangeSnapshot, value))
                return;

            // The field is assigned before anything else runs, so any code called below that reads
            // GitChangeSnapshot sees the new value.
            _gitChangeSnapshot = value;
            GitChangeGeneration++;
            ApplyGitChangeSnapshotToNavigator();
            OnPropertyChanged(nameof(GitChangedItemCount));
            OnPropertyChanged(nameof(GitBranchDisplayText));
            OnPropertyChanged(nameof(GitStatusToolTip));
            NotifyGitCommitAvailabilityChanged();
        }
    }

    /// <summary>
    /// An unavailable snapshot yields 0 whatever its ChangedItemCount is. The branch text then
    /// falls back to IsClean alone.
    /// </summary>
    public int GitChangedItemCount => GitChangeSnapshot.IsAvailable ? GitChangeSnapshot.ChangedItemCount : 0;

    public string BuildProgressText => IsBuildCancellationRequested ? "Cancelling…" : BuildStatusText;

    /// <summary>
    /// With no solution the path is null, GetExtension returns null and the comparison is false.
    /// The match ignores case, so "App.OBJOSLN" also counts.
    /// </summary>
    public bool IsSourceControlSolution =>
        string.Equals(Path.GetExtension(CurrentSolution?.FilePath), ".objosln", StringComparison.OrdinalIgnoreCase);

    public bool IsGitBranchControlVisible => IsSourceControlSolution;

    /// <summary>
    /// Refreshing is blocked while a refresh, a commit or a branch switch is running, so at most
    /// one of these Git operations is started from here at a time.
    /// </summary>
    public bool CanRefreshGitStatus => IsSourceControlSolution && !IsRefreshingGitStatus && !IsCommittingGitChanges && !IsSwitchingGitBranch;

    public bool CanCommitGitChanges
    {
        // As the commit itself checks, a commit needs at least one change.
        get => GetGitCommitUnavailableReason(requireChanges: true) is null;
    }

    /// <summary>
    /// Each Reason helper returns null when the action is possible and otherwise a message saying
    /// why it is not, so a null result means enabled.
    /// </summary>
    public bool CanSetUpGitRepository => GetGitRepositorySetupUnavailableReason(ignoreOperationInProgress: false) is null;

    public bool CanCreateGitBranch => GetGitBranchCreateUnavailableReason(ignoreOperationInProgress: false) is null;

    public bool CanSwitchGitBranch
    {
        // Passes the live GitRepositoryState. The tooltip makes the same check against its own
        // local copy of that state.
        get => GetGitBranchSwitchUnavailableReason(GitRepositoryState, ignoreSwitchInProgress: false) is null;
    }

    public string GitBranchDisplayText
    {
        get
        {
            // Switching takes precedence over refreshing. "Checking Git..." appears only while
            // availability is not yet known (NoSolution), so refreshing a known repository keeps showing its
            // branch.
            if (IsSwitchingGitBranch)
                return "Switching Git branch...";

            if (IsRefreshingGitStatus && GitRepositoryState.Availability == GitRepositoryAvailability.NoSolution)
                return "Checking Git...";

            // Every availability other than NotRepository and Error falls to "Git unavailable",
            // including NoSolution when no refresh is running.
            if (!GitRepositoryState.IsRepository)
            {
                return GitRepositoryState.Availability switch
                {
                    GitRepositoryAvailability.NotRepository => "No Git repository",
                    GitRepositoryAvailability.Error => "Git status unavailable",
                    _ => "Git unavailable"
                };
            }

            // A detached HEAD wins over any branch name, and a null branch name shows as "Unknown
            // branch".
            var branchText = GitRepositoryState.IsDetached
                ? "Detached HEAD"
                : GitRepositoryState.BranchName ?? "Unknown branch";
            // "Clean" needs both a clean state and a zero count. For example, IsClean with 3
            // changed items gives "main — Changed (3 items)", and a dirty state with a count of 0
            // gives just "main — Changed".
            var cleanText = GitRepositoryState.IsClean && GitChangedItemCount == 0 ? "Clean" : "Changed";
            if (GitChangedItemCount > 0)
                cleanText += GitChangedItemCount == 1 ? " (1 item)" : $" ({GitChangedItemCount} items)";

            return branchText + " — " + cleanText;
        }
    }

    public string GitStatusToolTip
    {
        get
        {
            var state = GitRepositoryState;
            // Outside a repository the tooltip is only the state message, and none of the detail
            // lines below are added.
            if (!state.IsRepository)
                return state.Message;

            var lines = new List<string>
            {
                "Repository: " + state.RepositoryRoot,
                "Solution prefix: " + (string.IsNullOrEmpty(state.SolutionPrefix) ? "(repository root)" : state.SolutionPrefix),
                "Branch: " + (state.IsDetached ? "detached HEAD" : state.BranchName ?? "(unknown)"),
                "Status: " + state.Message
            };

            if (!string.IsNullOrWhiteSpace(state.Upstream))
            {
                // Ahead/behind counts are appended only when both are known. For example, Ahead 2
                // and Behind 0 give "Upstream: origin/main (+2/-0)".
                var counts = state.Ahead.HasValue && state.Behind.HasValue
                    ? $" (+{state.Ahead}/-{state.Behind})"
                    : "";
                lines.Add("Upstream: " + state.Upstream + counts);
            }

            if (state.RuntimeVersion is { } runtimeVersion)
                lines.Add($"Bundled Git: {runtimeVersion}");

            // The count line is skipped for an unavailable snapshot, so a forced 0 is never
            // reported as a real count.
            if (GitChangeSnapshot.IsAvailable)
                lines.Add($"Changed solution items: {GitChangedItemCount}");

            // The same check that drives CanSwitchGitBranch, surfaced here as text whenever
            // switching is unavailable.
            if (GetGitBranchSwitchUnavailableReason(state, ignoreSwitchInProgress: false) is { } switchReason)
                lines.Add("Branch switching: " + switchReason);

            if (IsGitBranchRecoveryRequired && !string.IsNullOrWhiteSpace(GitBranchRecoveryMessage))
                lines.Add("Recovery required: " + GitBranchRecoveryMessage);

            return string.Join(Environment.NewLine, lines);
        }
    }

    public string SourceControlAvailabilityText
    {
        get
        {
            if (!IsSourceControlSolution)
                return "Save As a VCS-friendly .objosln solution to enable source-level Git support.";
            return GitRepositoryState.Message;
        }
    }

    public bool IsUpdateAvailable => AvailableUpdate is not null;
    public string UpdateAvailableText => AvailableUpdate?.NotificationText ?? "";

    /// <summary>
    /// Indices 0 to 8 map to the nine bottom panels in this order. Any other index, such as -1,
    /// makes every flag false.
    /// </summary>
    public bool IsOutputPanelVisible => SelectedBottomPanelIndex == 0;
    public bool IsErrorsPanelVisible => SelectedBottomPanelIndex == 1;
    public bool IsDebuggerPanelVisible => SelectedBottomPanelIndex == 2;
    public bool IsBreakpointsPanelVisible => SelectedBottomPanelIndex == 3;
    public bool IsSearchPanelVisible => SelectedBottomPanelIndex == 4;
    public bool IsSymbolInfoPanelVisible => SelectedBottomPanelIndex == 5;
    public bool IsPragmasPanelVisible => SelectedBottomPanelIndex == 6;
    public bool IsProfilerPanelVisible => SelectedBottomPanelIndex == 7;
    public bool IsTestsPanelVisible => SelectedBottomPanelIndex == 8;

    public bool HasSelectedProfileSession => SelectedProfileSession is not null;

    /// <summary>
    /// With no selected session, the warning flag is false and the warning text is empty.
    /// </summary>
    public bool HasProfileCompletionWarning => SelectedProfileSession?.HasCompletionWarning ?? false;

    public string ProfileCompletionWarningText => SelectedProfileSession?.CompletionWarningText ?? "";

    /// <summary>
    /// The profiling-unsupported message appears only when there is an application project that
    /// cannot be profiled. Otherwise, including when there is no project, the generic hint is
    /// shown.
    /// </summary>
    public string ProfileEmptyStateText =>
        HasApplicationProject && !ApplicationSupportsProfiling
            ? "Profiling is only available for command-line and desktop apps."
            : "Profile an app to see hot methods and its call tree";

    /// <summary>
    /// The lifted comparison makes null content give false, the same as content with zero blocks.
    /// </summary>
    public bool HasSymbolInfoContent => SymbolInfoContent?.Blocks.Count > 0;
    internal string? LastSymbolInfoWord { get; set; }

    /// <summary>
    /// Keeps the rich content and its plain-text form in step. Null clears the content to null and
    /// the text to an empty string.
    /// </summary>
    internal void SetSymbolInfo(HoverInfoContent? content)
    {
        SymbolInfoContent = content;
        SymbolInfoText = content?.ToPlainText() ?? "";
    }

    public bool HasPragmas => PragmaEntries.Count > 0;
    public bool HasVisiblePragmas => FilteredPragmaEntries.Count > 0;
    public bool HasNoMatchingPragmas => HasPragmas && !HasVisiblePragmas;
    public bool HasActivePragmaFilters => PragmaTypeFilters.Any(filter => !filter.IsEnabled);
    public bool CanClearPragmaFilters => HasPragmas && HasActivePragmaFilters;

    public string PragmaSummaryText
    {
        get
        {
            var total = PragmaEntries.Count;
            var visible = FilteredPragmaEntries.Count;
            var hidden = total - visible;
            if (hidden <= 0)
                return FormatPragmaCount(total);

            return $"{FormatPragmaCount(visible)} ({hidden} filtered out)";
        }
    }

    public string PragmaTypeColumnHeaderText => GetPragmaColumnHeaderText("Type", PragmaSortColumn.Type);
    public string PragmaLocationColumnHeaderText => GetPragmaColumnHeaderText("Location", PragmaSortColumn.Location);
    public string PragmaLineColumnHeaderText => GetPragmaColumnHeaderText("Line", PragmaSortColumn.Line);
    public string PragmaMessageColumnHeaderText => GetPragmaColumnHeaderText("Message", PragmaSortColumn.Message);

    /// <summary>
    /// Filters are rebuilt from the new entries first, so each type toggle carries its current
    /// count, and only then is the visible list recomputed, which also raises the summary
    /// notifications. Remembered on/off states survive the replacement.
    /// </summary>
    private void ReplacePragmaEntries(IEnumerable<PragmaEntry> entries)
    {
        PragmaEntries.Clear();
        foreach (var entry in entries)
            PragmaEntries.Add(entry);

        RebuildPragmaTypeFilters();
        RefreshFilteredPragmas();
    }

    /// <summary>
    /// By default this keeps _pragmaFilterStates and the sort, so a type hidden earlier stays
    /// hidden when entries arrive again. resetFilterState forgets both. Every list is emptied
    /// directly, so no refresh is needed before notifying.
    /// </summary>
    private void ClearPragmas(bool resetFilterState = false)
    {
        PragmaEntries.Clear();
        FilteredPragmaEntries.Clear();
        PragmaTypeFilters.Clear();
        SelectedPragmaEntry = null;

        if (resetFilterState)
        {
            _pragmaFilterStates.Clear();
            ResetPragmaSort();
        }

        NotifyPragmaStateChanged();
    }

    private void RebuildPragmaTypeFilters()
    {
        // While this flag is set, OnPragmaTypeFilterChanged ignores callbacks, so nothing the
        // rebuild triggers writes states back or refreshes the list partway through. The finally
        // block clears the flag even if the rebuild throws.
        _updatingPragmaTypeFilters = true;
        try
        {
            PragmaTypeFilters.Clear();

            foreach (var group in PragmaEntries
                         .GroupBy(entry => entry.PragmaType, StringComparer.OrdinalIgnoreCase)
                         .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                var pragmaType = group.First().PragmaType;
                // A type seen for the first time starts enabled, and that state is recorded so
                // later rebuilds keep it.
                if (!_pragmaFilterStates.TryGetValue(pragmaType, out var isEnabled))
                {
                    isEnabled = true;
                    _pragmaFilterStates[pragmaType] = isEnabled;
                }

                PragmaTypeFilters.Add(new PragmaTypeFilter(
                    pragmaType,
                    group.Count(),
                    isEnabled,
                    OnPragmaTypeFilterChanged));
            }
        }
        finally
        {
            _updatingPragmaTypeFilters = false;
        }
    }

    /// <summary>
    /// Records the user's choice by type name so it outlives the current filter objects, then
    /// reapplies the filters.
    /// </summary>
    private void OnPragmaTypeFilterChanged(PragmaTypeFilter filter)
    {
        if (_updatingPragmaTypeFilters)
            return;

        _pragmaFilterStates[filter.PragmaType] = filter.IsEnabled;
        RefreshFilteredPragmas();
    }


    internal void RefreshFilteredPragmas()
    {
        // The selection is read before the list is rebuilt, so the visibility check below compares
        // against the selection as it was.
        var selectedEntry = SelectedPragmaEntry;
        var filteredEntries = PragmaEntries
            .Where(ShouldShowPragma);

        FilteredPragmaEntries.Clear();
        foreach (var entry in SortPragmaEntries(filteredEntries))
            FilteredPragmaEntries.Add(entry);

        // The selection is dropped only when its entry is no longer visible after filtering.
        if (selectedEntry is not null && !FilteredPragmaEntries.Contains(selectedEntry))
            SelectedPragmaEntry = null;

        NotifyPragmaStateChanged();
    }

    private bool ShouldShowPragma(PragmaEntry entry)
    {
        // A type with no recorded state is shown.
        return !_pragmaFilterStates.TryGetValue(entry.PragmaType, out var isEnabled) || isEnabled;
    }

    [RelayCommand]
    private void SortPragmas(string column)
    {
        if (!TryParsePragmaSortColumn(column, out var sortColumn))
            return;

        if (_pragmaSortColumn == sortColumn)
        {
            _pragmaSortAscending = !_pragmaSortAscending;
        }
        else
        {
            _pragmaSortColumn = sortColumn;
            _pragmaSortAscending = true;
        }

        RefreshFilteredPragmas();
        NotifyPragmaSortStateChanged();
    }

    private IEnumerable<PragmaEntry> SortPragmaEntries(IEnumerable<PragmaEntry> entries)
    {
        // A null sort column falls to the default arm and keeps insertion order. OrderBy is
        // stable, so ties also keep their insertion order.
        return _pragmaSortColumn switch
        {
            PragmaSortColumn.Type => _pragmaSortAscending
                ? entries.OrderBy(entry => entry.PragmaType, StringComparer.OrdinalIgnoreCase)
                : entries.OrderByDescending(entry => entry.PragmaType, StringComparer.OrdinalIgnoreCase),
            PragmaSortColumn.Location => _pragmaSortAscending
                ? entries.OrderBy(entry => entry.DisplaySource, StringComparer.OrdinalIgnoreCase)
                : entries.OrderByDescending(entry => entry.DisplaySource, StringComparer.OrdinalIgnoreCase),
            PragmaSortColumn.Line => _pragmaSortAscending
                ? entries.OrderBy(entry => entry.DisplayLine)
                : entries.OrderByDescending(entry => entry.DisplayLine),
            PragmaSortColumn.Message => _pragmaSortAscending
                ? entries.OrderBy(entry => entry.Message, StringComparer.OrdinalIgnoreCase)
                : entries.OrderByDescending(entry => entry.Message, StringComparer.OrdinalIgnoreCase),
            _ => entries
        };
    }

    private static bool TryParsePragmaSortColumn(string column, out PragmaSortColumn sortColumn)
    {
        // The out value must be assigned even on an early false result, hence the preset. Case and
        // surrounding spaces are ignored, so " line " parses to Line, while null or blank input
        // returns false.
        sortColumn = PragmaSortColumn.Type;
        var trimmed = column?.Trim();
        return !string.IsNullOrEmpty(trimmed) &&
               Enum.TryParse(trimmed, ignoreCase: true, out sortColumn);
    }

    /// <summary>
    /// Only the sorted column gets a marker: "Line ^" when ascending and "Line v" when descending.
    /// </summary>
    private string GetPragmaColumnHeaderText(string label, PragmaSortColumn column)
    {
        if (_pragmaSortColumn != column)
            return label;

        return label + (_pragmaSortAscending ? " ^" : " v");
    }

    private static string FormatPragmaCount(int count)
    {
        return count == 1 ? "1 pragma" : $"{count} pragmas";
    }

    private void ResetPragmaSort()
    {
        // Returns early when already unsorted and ascending, which avoids raising header
        // notifications for no change.
        if (!_pragmaSortColumn.HasValue && _pragmaSortAscending)
            return;

        _pragmaSortColumn = null;
        _pragmaSortAscending = true;
        NotifyPragmaSortStateChanged();
    }

    /// <summary>
    /// These properties are all computed from the collections and have no backing fields, so they
    /// must be re-raised by hand after any change to the lists or filters.
    /// </summary>
    private void NotifyPragmaStateChanged()
    {
        OnPropertyChanged(nameof(HasPragmas));
        OnPropertyChanged(nameof(HasVisiblePragmas));
        OnPropertyChanged(nameof(HasNoMatchingPragmas));
        OnPropertyChanged(nameof(HasActivePragmaFilters));
        OnPropertyChanged(nameof(CanClearPragmaFilters));
        OnPropertyChanged(nameof(PragmaSummaryText));
    }

    private void NotifyPragmaSortStateChanged()
    {
        OnPropertyChanged(nameof(PragmaTypeColumnHeaderText));
        OnPropertyChanged(nameof(PragmaLocationColumnHeaderText));
        OnPropertyChanged(nameof(PragmaLineColumnHeaderText));
        OnPropertyChanged(nameof(PragmaMessageColumnHeaderText));
    }

    /// <summary>
    /// Needs a selected diagnostic that is a duration migration and has at least one fix, whatever
    /// that fix's safety level.
    /// </summary>
    public bool CanApplySelectedDurationFix =>
        SelectedAnalysisError is { } diagnostic &&
        DurationMigrationService.IsDurationMigration(diagnostic) &&
        diagnostic.Fixes.Count > 0;

    /// <summary>
    /// Unlike the selected-item check, this looks across all diagnostics and counts only fixes
    /// marked Safe.
    /// </summary>
    public bool HasSafeDurationMigrations => AnalysisErrors.Any(diagnostic =>
        DurationMigrationService.IsDurationMigration(diagnostic) &&
        diagnostic.Fixes.Any(fix => fix.Safety == DiagnosticFixSafety.Safe));

    public bool HasDurationMigrationActions => CanApplySelectedDurationFix || HasSafeDurationMigrations;

    public bool HasAnalysisErrors
    {
        get => _hasAnalysisErrors;
        private set
        {
            // SetProperty returns true only when the value actually changed and has already raised
            // its own notification, so only the dependent property is raised here.
            if (SetProperty(ref _hasAnalysisErrors, value))
                OnPropertyChanged(nameof(HasNoMatchingAnalysisDiagnostics));
        }
    }

    public bool HasVisibleAnalysisDiagnostics
    {
        get => _hasVisibleAnalysisDiagnostics;
        private set
        {
            if (SetProperty(ref _hasVisibleAnalysisDiagnostics, value))
                OnPropertyChanged(nameof(HasNoMatchingAnalysisDiagnostics));
        }
    }

    public bool HasNoMatchingAnalysisDiagnostics => HasAnalysisErrors && !HasVisibleAnalysisDiagnostics;
    public string DiagnosticsSummaryText => BuildDiagnosticsSummaryText();

    public string ErrorFilterText => $"Errors ({ErrorCount})";
    public string WarningFilterText => $"Warnings ({WarningCount})";
    public string InfoFilterText => $"Info ({InfoCount})";
    public string DiagnosticsScopeFilterText => ShowCurrentItemDiagnostics ? "Current Item" : "All";
    public string DiagnosticsScopeFilterSymbol => ShowCurrentItemDiagnostics ? "Document" : "MultipleWindows";
    public string FollowOnFilterText => $"Follow-ons ({LikelyFollowOnDiagnosticCount})";

    public int LikelyFollowOnDiagnosticCount
    {
        get => _likelyFollowOnDiagnosticCount;
        private set
        {
            // Nothing is raised when the count is unchanged. Otherwise the flag, the filter label
            // and the summary that show the count are refreshed.
            if (!SetProperty(ref _likelyFollowOnDiagnosticCount, value))
                return;

            OnPropertyChanged(nameof(HasLikelyFollowOnDiagnostics));
            OnPropertyChanged(nameof(FollowOnFilterText));
            OnPropertyChanged(nameof(DiagnosticsSummaryText));
        }
    }

    public bool HasLikelyFollowOnDiagnostics => LikelyFollowOnDiagnosticCount > 0;

    /// <summary>
    /// Any value other than the two listed shows as "Code".
    /// </summary>
    public string SearchContentLabel => SearchContent switch
    {
        SolutionSearchContent.CodeAndNotes => "Code & Notes",
        SolutionSearchContent.Notes => "Notes",
        _ => "Code"
    };

    public string SearchContentAccessibleName => "Search content: " + SearchContentLabel;

    public bool IsSearchContentCodeSelected => SearchContent == SolutionSearchContent.Code;
    public bool IsSearchContentNotesSelected => SearchContent == SolutionSearchContent.Notes;
    public bool IsSearchContentCodeAndNotesSelected => SearchContent == SolutionSearchContent.CodeAndNotes;

    /// <summary>
    /// An unlisted scope value falls back to "Project", the same label as CurrentProject.
    /// </summary>
    public string SearchScopeLabel => SearchScope switch
    {
        SolutionSearchScope.CurrentEditor => "Editor",
        SolutionSearchScope.CurrentClassOrModule => "Class/Module",
        SolutionSearchScope.CurrentProject => "Project",
        SolutionSearchScope.EntireSolution => "Solution",
        _ => "Project"
    };

    public string SearchScopeAccessibleName => "Search scope: " + SearchScopeLabel;

    public bool IsSearchScopeCurrentEditorSelected => SearchScope == SolutionSearchScope.CurrentEditor;
    public bool IsSearchScopeCurrentClassOrModuleSelected => SearchScope == SolutionSearchScope.CurrentClassOrModule;
    public bool IsSearchScopeCurrentProjectSelected => SearchScope == SolutionSearchScope.CurrentProject;
    public bool IsSearchScopeEntireSolutionSelected => SearchScope == SolutionSearchScope.EntireSolution;

    public bool IsSearchReplaceVisible => IsSearchReplaceMode;

    /// <summary>
    /// True only with two or more targets.
    /// </summary>
    public bool HasMultipleDebugTargets => DebugTargets.Count > 1;

    public bool IsDebuggerVariablesViewVisible => DebuggerInspectorView == DebuggerInspectorView.Variables;
    public bool IsDebuggerWatchesViewVisible => DebuggerInspectorView == DebuggerInspectorView.Watches;
    public bool IsDebuggerWatchpointsViewVisible => DebuggerInspectorView == DebuggerInspectorView.Watchpoints;
    public bool HasWatchpoints => Watchpoints.Count > 0;
    public string WatchpointsToggleText => $"Watchpoints ({Watchpoints.Count})";
    public bool HasWatches => Watches.Count > 0;
    public string WatchesToggleText => $"Watches ({Watches.Count})";
    /// <summary>
    /// Whitespace-only text does not count. A watchpoint needs both an expression and an expected
    /// value.
    /// </summary>
    public bool CanAddWatch => !string.IsNullOrWhiteSpace(WatchExpressionText);
    public bool CanAddWatchpoint =>
        !string.IsNullOrWhiteSpace(WatchpointExpressionText) &&
        !string.IsNullOrWhiteSpace(WatchpointExpectedValueText);

    /// <summary>
    /// Builds the license service through StudioLicensing and defers everything else to the
    /// internal constructor.
    /// </summary>
    public MainWindowViewModel()
        : this(StudioLicensing.CreateLicenseService())
    {
    }

    /// <summary>
    /// Forwards the given license service and passes null for every other dependency of the fuller
    /// overload.
    /// </summary>
    internal MainWindowViewModel(ILicenseService licenseService)
        : this(
            licenseService,
            updateCheckService: null,
            backgroundCompiler: null,
            ideScriptsEnabled: null,
            ideScriptExecutionService: null,
            ideScriptPersonalFolderService: null,
            interactiveDebuggerCoordinator: null,
            ideScriptHostProcessSpec: null,
            solutionDiskStateTracker: null,
            gitRepositoryService: null,
            gitRepositoryWatcher: null,
            gitChangeTracker: null,
            gitBranchSwitchCoordinator: null,
            runService: null)
    {
    }
}
