using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.Services.Automation;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.SourceControl;
using Telsaren.DebugProtocol;
using Telsaren.Studio;
using Telsaren.AppThemes;
using Telsaren.Printing;
using Telsaren.Studio.Controls;
using AvaloniaEdit.Editing;
using HoverInfoContent = Telsaren.Studio.Services.HoverInfoContent;
using AppTheme = Telsaren.Studio.Models.AppTheme;
using System.Security.Cryptography;
using Telsaren.Compiler;
using DocumentOutline = Telsaren.Studio.Services.DocumentOutline;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Main window view model containing application state and commands.
/// </summary>
public partial class MainWindowViewModel
{
    #region Solution Explorer Properties

    /// <summary>
    /// True when the current solution is stored in the source-control friendly format.
    /// </summary>
    public bool IsSourceControlSolution =>
        string.Equals(Path.GetExtension(CurrentSolution?.FilePath), ".objosln", StringComparison.OrdinalIgnoreCase);

    public bool IsGitBranchControlVisible => IsSourceControlSolution;

    /// <summary>
    /// Refresh is offered only for a source-control solution, and it is disabled while a refresh, a
    /// commit or a branch switch is already running.
    /// </summary>
    public bool CanRefreshGitStatus =>
        IsSourceControlSolution && !IsRefreshingGitStatus && !IsCommittingGitChanges && !IsSwitchingGitBranch;

    /// <summary>
    /// These Can* flags reuse the helpers that produce the "unavailable" reason text, so a null
    /// reason means the action is allowed, and the flag and the message cannot disagree.
    /// </summary>
    public bool CanCommitGitChanges => GetGitCommitUnavailableReason(true) == null;

    public bool CanSetUpGitRepository => GetGitRepositorySetupUnavailableReason(false) == null;

    public bool CanCreateGitBranch => GetGitBranchCreateUnavailableReason(false) == null;

    public bool CanSwitchGitBranch => GetGitBranchSwitchUnavailableReason(GitRepositoryState, false) == null;

    public string GitBranchDisplayText
    {
        get
        {
            // The checks run in priority order. A running branch switch hides everything else.
            // "Checking Git..." appears only while the first refresh has not yet learned the
            // availability, so refreshing a known repository keeps showing the branch.
            if (IsSwitchingGitBranch)
                return "Switching Git branch...";

            if (IsRefreshingGitStatus && GitRepositoryState.Availability == GitRepositoryAvailability.Unknown)
                return "Checking Git...";

            if (!GitRepositoryState.IsRepository)
            {
                // Outside a repository, the availability picks the text: NotRepository and Error
                // get their own wording, and every other value falls back to "Git unavailable".
                return GitRepositoryState.Availability switch
                {
                    GitRepositoryAvailability.NotRepository => "No Git repository",
                    GitRepositoryAvailability.Error => "Git status unavailable",
                    _ => "Git unavailable"
                };
            }

            // Detached HEAD takes precedence over any branch name, and a missing name shows
            // "Unknown branch".
            string branch = GitRepositoryState.IsDetached
                ? "Detached HEAD"
                : GitRepositoryState.BranchName ?? "Unknown branch";

            // The status reads "Clean" only when Git reports clean and the snapshot counts zero
            // changed items. For example, a clean state with 3 changed items gives "Changed (3
            // items)", and the result reads "feature — Changed (3 items)".
            string status = GitRepositoryState.IsClean && GitChangedItemCount == 0 ? "Clean" : "Changed";
            if (GitChangedItemCount > 0)
                status += GitChangedItemCount == 1 ? " (1 item)" : $" ({GitChangedItemCount} items)";

            return branch + " — " + status;
        }
    }

    public string GitStatusToolTip
    {
        get
        {
            var state = GitRepositoryState;
            // Without a repository the tooltip is just the state's message, with no detail lines.
            if (!state.IsRepository)
                return state.Message;

            // An empty solution prefix means the solution sits at the repository root, so that is
            // shown instead of a blank.
            var lines = new List<string>
            {
                "Repository: " + state.RepositoryRoot,
                "Solution prefix: " + (string.IsNullOrEmpty(state.SolutionPrefix) ? "(repository root)" : state.SolutionPrefix),
                "Branch: " + (state.IsDetached ? "detached HEAD" : state.BranchName ?? "(unknown)"),
                "Status: " + state.Message
            };

            if (!string.IsNullOrWhiteSpace(state.Upstream))
            {
                // The ahead/behind counts are appended only when both are known, for example
                // "origin/dev (+2/-0)". If either is missing, only the upstream name is shown.
                string aheadBehind = state.Ahead.HasValue && state.Behind.HasValue
                    ? $" (+{state.Ahead}/-{state.Behind})"
                    : "";
                lines.Add("Upstream: " + state.Upstream + aheadBehind);
            }

            if (state.RuntimeVersion.HasValue)
                lines.Add($"Bundled Git: {state.RuntimeVersion.Value}");

            if (GitChangeSnapshot.IsAvailable)
                lines.Add($"Changed solution items: {GitChangedItemCount}");

            // The state is passed explicitly, the same way CanSwitchGitBranch does, so the tooltip
            // explains exactly why that flag is false.
            string? switchUnavailableReason = GetGitBranchSwitchUnavailableReason(state, false);
            if (switchUnavailableReason != null)
                lines.Add("Branch switching: " + switchUnavailableReason);

            if (IsGitBranchRecoveryRequired && !string.IsNullOrWhiteSpace(GitBranchRecoveryMessage))
                lines.Add("Recovery required: " + GitBranchRecoveryMessage);

            // Each section is one line, joined with the platform's newline.
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Solutions that are not .objosln files get a prompt to save in that format. Otherwise the
    /// repository's own message is shown.
    /// </summary>
    public string SourceControlAvailabilityText =>
        !IsSourceControlSolution
            ? "Save As a VCS-friendly .objosln solution to enable source-level Git support."
            : GitRepositoryState.Message;

    #endregion

    #region Panel Visibility Properties

    /// <summary>
    /// Each flag compares SelectedBottomPanelIndex with one enum member cast to int, so the index
    /// and the enum order must stay in step.
    /// </summary>
    public bool IsOutputPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.Output;
    public bool IsErrorsPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.Errors;
    public bool IsDebuggerPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.Debugger;
    public bool IsBreakpointsPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.Breakpoints;
    public bool IsSearchPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.Search;
    public bool IsSymbolInfoPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.SymbolInfo;
    public bool IsPragmasPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.Pragmas;
    public bool IsProfilerPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.Profiler;
    public bool IsTestsPanelVisible => SelectedBottomPanelIndex == (int)BottomPanelTabIndex.Tests;

    /// <summary>
    /// With no selected session the warning flag is false and its text is empty.
    /// </summary>
    public bool HasSelectedProfileSession => SelectedProfileSession is not null;
    public bool HasProfileCompletionWarning => SelectedProfileSession?.HasCompletionWarning ?? false;
    public string ProfileCompletionWarningText => SelectedProfileSession?.CompletionWarningText ?? "";

    #endregion

    #region Symbol Info Panel Properties

    /// <summary>
    /// A null SymbolInfoContent makes the lifted comparison null &gt; 0, which is false.
    /// </summary>
    public bool HasSymbolInfoContent => SymbolInfoContent?.Blocks.Count > 0;

    internal string? LastSymbolInfoWord { get; set; }

    /// <summary>
    /// Replaces the Symbol Info panel content with a new HoverInfoContent.
    /// </summary>
    internal void SetSymbolInfo(HoverInfoContent? content)
    {
        // The rich content and its plain-text copy are set together so they cannot drift apart.
        // Null clears both, and the text becomes "".
        SymbolInfoContent = content;
        SymbolInfoText = content?.ToPlainText() ?? "";
    }

    #endregion

    #region Pragmas Panel Properties

    public bool HasPragmas => PragmaEntries.Count > 0;

    public bool HasVisiblePragmas => FilteredPragmaEntries.Count > 0;

    public bool HasNoMatchingPragmas => HasPragmas && !HasVisiblePragmas;

    public bool HasActivePragmaFilters =>
        PragmaTypeFilters.Any(filter => !filter.IsEnabled);

    public bool CanClearPragmaFilters => HasPragmas && HasActivePragmaFilters;

    public string PragmaSummaryText
    {
        get
        {
            int total = PragmaEntries.Count;
            int visible = FilteredPragmaEntries.Count;
            int hidden = total - visible;

            if (hidden <= 0)
                return FormatPragmaCount(total);

            return $"{FormatPragmaCount(visible)} ({hidden} filtered out)";
        }
    }

    /// <summary>
    /// Each header shows its label, plus a direction marker when it is the current sort column.
    /// </summary>
    public string PragmaTypeColumnHeaderText => GetPragmaColumnHeaderText("Type", PragmaSortColumn.Type);
    public string PragmaLocationColumnHeaderText => GetPragmaColumnHeaderText("Location", PragmaSortColumn.Location);
    public string PragmaLineColumnHeaderText => GetPragmaColumnHeaderText("Line", PragmaSortColumn.Line);
    public string PragmaMessageColumnHeaderText => GetPragmaColumnHeaderText("Message", PragmaSortColumn.Message);

    /// <summary>
    /// The order matters here. Filters must be rebuilt from the new entries before the filtered
    /// view is refreshed, or the counts and visibility would reflect the old list. The refresh also
    /// raises the summary notifications.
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
    /// Without resetFilterState, the remembered per-type enable states and the sort survive, so the
    /// next ReplacePragmaEntries restores them. With it, every type starts enabled again and the
    /// original order returns.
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
        // While this flag is set, OnPragmaTypeFilterChanged ignores callbacks, so building the
        // filter objects neither overwrites remembered states nor triggers refreshes. The finally
        // block clears the flag even if the rebuild throws.
        _updatingPragmaTypeFilters = true;
        try
        {
            PragmaTypeFilters.Clear();

            foreach (var group in PragmaEntries
                         .GroupBy(entry => entry.PragmaType, StringComparer.OrdinalIgnoreCase)
                         .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                string pragmaType = group.First().PragmaType;
                // A type seen for the first time starts enabled and is recorded. A known type
                // keeps the state the user last chose.
                if (!_pragmaFilterStates.TryGetValue(pragmaType, out bool isEnabled))
                {
                    isEnabled = true;
                    _pragmaFilterStates[pragmaType] = true;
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
    /// The callback runs for each filter toggle. It stores the new state so it survives later
    /// rebuilds, then regenerates the visible list.
    /// </summary>
    private void OnPragmaTypeFilterChanged(PragmaTypeFilter filter)
    {
        if (_updatingPragmaTypeFilters)
            return;

        _pragmaFilterStates[filter.PragmaType] = filter.IsEnabled;
        RefreshFilteredPragmas();
    }

    [RelayCommand]
    private void ClearPragmaFilters()
    {
        // If nothing is disabled there is nothing to reset, so no refresh or notifications happen.
        if (!HasActivePragmaFilters)
            return;

        // Change callbacks are ignored while every filter is re-enabled, and a single refresh runs
        // at the end instead of one per filter.
        _updatingPragmaTypeFilters = true;
        try
        {
            foreach (var filter in PragmaTypeFilters)
            {
                _pragmaFilterStates[filter.PragmaType] = true;
                filter.IsEnabled = true;
            }
        }
        finally
        {
            _updatingPragmaTypeFilters = false;
        }

        RefreshFilteredPragmas();
    }

    internal void RefreshFilteredPragmas()
    {
        // The selection is captured before the list is rebuilt. If the selected entry is filtered
        // out, the selection is cleared so it never points at a hidden row.
        var selectedEntry = SelectedPragmaEntry;

        // Filtering runs first, then sorting. Both are lazy and are evaluated only when the loop
        // fills FilteredPragmaEntries.
        var visibleEntries = PragmaEntries
            .Where(ShouldShowPragma);

        FilteredPragmaEntries.Clear();
        foreach (var entry in SortPragmaEntries(visibleEntries))
            FilteredPragmaEntries.Add(entry);

        if (selectedEntry != null && !FilteredPragmaEntries.Contains(selectedEntry))
            SelectedPragmaEntry = null;

        NotifyPragmaStateChanged();
    }

    /// <summary>
    /// Only types explicitly stored as disabled are hidden. A type with no remembered state is
    /// shown.
    /// </summary>
    private bool ShouldShowPragma(PragmaEntry entry)
        => !_pragmaFilterStates.TryGetValue(entry.PragmaType, out bool isEnabled) || isEnabled;

    [RelayCommand]
    private void SortPragmas(string? column)
    {
        if (!TryParsePragmaSortColumn(column, out var sortColumn))
            return;

        if (_pragmaSortColumn == sortColumn)
            _pragmaSortAscending = !_pragmaSortAscending;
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
        if (_pragmaSortColumn == null)
            return entries;

        // The text columns compare case-insensitively. Line uses the default ordering of
        // DisplayLine. OrderBy is stable, so ties keep their filtered order.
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

    private static bool TryParsePragmaSortColumn(string? column, out PragmaSortColumn sortColumn)
    {
        // The out value is preset so it is defined even on early failure. Whitespace is trimmed
        // and the parse ignores case, so " line " selects Line.
        sortColumn = PragmaSortColumn.Type;
        string? normalizedColumn = column?.Trim();
        return !string.IsNullOrEmpty(normalizedColumn) &&
               Enum.TryParse(normalizedColumn, ignoreCase: true, out sortColumn);
    }

    private string GetPragmaColumnHeaderText(string label, PragmaSortColumn column)
    {
        if (_pragmaSortColumn != column)
            return label;

        // For example, sorting by Line ascending gives "Line ^" and descending gives "Line v".
        // Other headers stay bare.
        string suffix = _pragmaSortAscending ? " ^" : " v";
        return label + suffix;
    }

    private static string FormatPragmaCount(int count)
        => count == 1 ? "1 pragma" : $"{count} pragmas";

    private void ResetPragmaSort()
    {
        // This returns early when the sort is already unsorted and ascending, which avoids
        // needless header notifications.
        if (_pragmaSortColumn == null && _pragmaSortAscending)
            return;

        _pragmaSortColumn = null;
        _pragmaSortAscending = true;
        NotifyPragmaSortStateChanged();
    }

    /// <summary>
    /// These properties have no backing fields, so any change to the entries, the filters or the
    /// visible list must raise them explicitly.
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

    /// <summary>
    /// Raised after any change to the sort column or direction, because all four headers may change
    /// their marker.
    /// </summary>
    private void NotifyPragmaSortStateChanged()
    {
        OnPropertyChanged(nameof(PragmaTypeColumnHeaderText));
        OnPropertyChanged(nameof(PragmaLocationColumnHeaderText));
        OnPropertyChanged(nameof(PragmaLineColumnHeaderText));
        OnPropertyChanged(nameof(PragmaMessageColumnHeaderText));
    }

    #endregion

    #region Analysis Panel Properties

    /// <summary>
    /// A fix applies only to a selected diagnostic that is a duration migration and carries at
    /// least one fix.
    /// </summary>
    public bool CanApplySelectedDurationFix =>
        SelectedAnalysisError is not null &&
        DurationMigrationService.IsDurationMigration(SelectedAnalysisError) &&
        SelectedAnalysisError.Fixes.Count > 0;

    /// <summary>
    /// The bulk action counts only diagnostics that have at least one fix marked Safe.
    /// </summary>
    public bool HasSafeDurationMigrations =>
        AnalysisErrors.Any(diagnostic =>
            DurationMigrationService.IsDurationMigration(diagnostic) &&
            diagnostic.Fixes.Any(fix => fix.Safety == DiagnosticFixSafety.Safe));

    public bool HasDurationMigrationActions => CanApplySelectedDurationFix || HasSafeDurationMigrations;

    public bool HasAnalysisErrors
    {
        get => _hasAnalysisErrors;
        // SetProperty returns true only on a real change, so the dependent
        // HasNoMatchingAnalysisDiagnostics is raised only then. The same pattern applies to
        // HasVisibleAnalysisDiagnostics.
        private set
        {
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

    /// <summary>
    /// True when diagnostics exist but the current filters hide all of them.
    /// </summary>
    public bool HasNoMatchingAnalysisDiagnostics => HasAnalysisErrors && !HasVisibleAnalysisDiagnostics;

    public string DiagnosticsSummaryText => BuildDiagnosticsSummaryText();

    public string ErrorFilterText => $"Errors ({ErrorCount})";
    public string WarningFilterText => $"Warnings ({WarningCount})";
    public string InfoFilterText => $"Info ({InfoCount})";
    /// <summary>
    /// The scope text and the symbol name switch together between "Current Item" and "All".
    /// </summary>
    public string DiagnosticsScopeFilterText => ShowCurrentItemDiagnostics
        ? "Current Item" : "All";
    public string DiagnosticsScopeFilterSymbol => ShowCurrentItemDiagnostics
        ? "Document" : "MultipleWindows";
    public string FollowOnFilterText => $"Follow-ons ({LikelyFollowOnDiagnosticCount})";

    public int LikelyFollowOnDiagnosticCount
    {
        get => _likelyFollowOnDiagnosticCount;
        // A changed count fans out to the flag, the filter button text and the summary that are
        // derived from it.
        private set
        {
            if (!SetProperty(ref _likelyFollowOnDiagnosticCount, value))
                return;

            OnPropertyChanged(nameof(HasLikelyFollowOnDiagnostics));
            OnPropertyChanged(nameof(FollowOnFilterText));
            OnPropertyChanged(nameof(DiagnosticsSummaryText));
        }
    }

    public bool HasLikelyFollowOnDiagnostics => LikelyFollowOnDiagnosticCount > 0;

    #endregion

    #region Search Panel Properties

    /// <summary>
    /// Unknown enum values fall back to "Code". The scope label below falls back to "Project".
    /// </summary>
    public string SearchContentLabel => SearchContent switch
    {
        SolutionSearchContent.Code => "Code",
        SolutionSearchContent.Notes => "Notes",
        SolutionSearchContent.CodeAndNotes => "Code & Notes",
        _ => "Code"
    };

    public string SearchContentAccessibleName => $"Search content: {SearchContentLabel}";

    public bool IsSearchContentCodeSelected => SearchContent == SolutionSearchContent.Code;
    public bool IsSearchContentNotesSelected => SearchContent == SolutionSearchContent.Notes;
    public bool IsSearchContentCodeAndNotesSelected => SearchContent == SolutionSearchContent.CodeAndNotes;

    public string SearchScopeLabel => SearchScope switch
    {
        SolutionSearchScope.CurrentEditor => "Editor",
        SolutionSearchScope.CurrentClassOrModule => "Class/Module",
        SolutionSearchScope.CurrentProject => "Project",
        SolutionSearchScope.EntireSolution => "Solution",
        _ => "Project"
    };

    public string SearchScopeAccessibleName => $"Search scope: {SearchScopeLabel}";

    public bool IsSearchScopeCurrentEditorSelected => SearchScope == SolutionSearchScope.CurrentEditor;
    public bool IsSearchScopeCurrentClassOrModuleSelected => SearchScope == SolutionSearchScope.CurrentClassOrModule;
    public bool IsSearchScopeCurrentProjectSelected => SearchScope == SolutionSearchScope.CurrentProject;
    public bool IsSearchScopeEntireSolutionSelected => SearchScope == SolutionSearchScope.EntireSolution;

    public bool IsSearchReplaceVisible => IsSearchReplaceMode;

    #endregion

    #region Debugger Panel Properties

    /// <summary>
    /// A target picker is only useful when there is more than one target.
    /// </summary>
    public bool HasMultipleDebugTargets => DebugTargets.Count > 1;

    public bool IsDebuggerVariablesViewVisible =>
        DebuggerInspectorView == DebuggerInspectorView.Variables;

    public bool IsDebuggerWatchesViewVisible =>
        DebuggerInspectorView == DebuggerInspectorView.Watches;

    public bool IsDebuggerWatchpointsViewVisible =>
        DebuggerInspectorView == DebuggerInspectorView.Watchpoints;

    public bool HasWatchpoints => Watchpoints.Count > 0;

    public string WatchpointsToggleText => $"Watchpoints ({Watchpoints.Count})";

    public bool HasWatches => Watches.Count > 0;

    public string WatchesToggleText => $"Watches ({Watches.Count})";

    public bool CanAddWatch => !string.IsNullOrWhiteSpace(WatchExpressionText);

    /// <summary>
    /// A watchpoint needs both an expression and an expected value that are not blank.
    /// </summary>
    public bool CanAddWatchpoint =>
        !string.IsNullOrWhiteSpace(WatchpointExpressionText) &&
        !string.IsNullOrWhiteSpace(WatchpointExpectedValueText);

    #endregion

    #region Update Notification Properties

    /// <summary>
    /// An update is available exactly when AvailableUpdate is set. Without one, the notification
    /// text is empty.
    /// </summary>
    public bool IsUpdateAvailable => AvailableUpdate is not null;
    public string UpdateAvailableText => AvailableUpdate?.NotificationText ?? "";

    #endregion

    #region Constructors

    /// <summary>
    /// The parameterless constructor supplies a default LicenseService.
    /// </summary>
    public MainWindowViewModel()
        : this(new Telsaren.Studio.Services.Licensing.LicenseService())
    {
    }

    /// <summary>
    /// The given license service is passed on to the wider overload, and all of its remaining
    /// arguments are null.
    /// </summary>
    internal MainWindowViewModel(Telsaren.Studio.Services.Licensing.ILicenseService licenseService)
        : this(
            licenseService,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null)
    {
    }

    #endregion
}
