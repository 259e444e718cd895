using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Telsaren.Compiler;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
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

    public bool HasApplicationProject => ApplicationProject is not null;

    public bool HasActiveProject => ActiveProject is not null;

    // Profiling is only available for command-line and desktop apps.
    public bool ApplicationSupportsProfiling => ApplicationProject?.Type is ProjectType.CommandLine or ProjectType.Desktop;

    public bool CanProfile => CanRun && ApplicationSupportsProfiling;

    public bool HasRemoteRunTargets => RemoteRunTargets.Count > 0;

    public bool CanRunRemotely => CanRun && HasRemoteRunTargets;

    public bool CanProfileRemotely => CanProfile && HasRemoteRunTargets;

    public bool CanSaveAs => CurrentSolution is not null && !IsSavingSolution;

    public bool IsIdeScriptsEnabled => _ideScriptsEnabled;

    // The application project (and a Mobile target) can change only while nothing that captured it runs.
    public bool CanSelectApplicationProject => CurrentSolution is not null && !IsRunBusy && !IsBuilding && !IsTesting;

    public bool IsBuildAvailableForApplication => HasApplicationProject;

    public bool CanDeleteProject => !IsSolutionReadOnly && SelectedNavigatorNode?.Project is not null && !IsRunBusy && !IsBuilding;

    public bool CanRunPersonalIdeScript => _ideScriptsEnabled && !IsIdeScriptRunning && !IsRunBusy;

    // Where the edit commands (undo, cut, copy, paste) go; the window sets these as focus moves.
    [ObservableProperty] private bool _isNavigatorFocused;
    [ObservableProperty] private bool _isEditorFocused;

    public event Action<double>? HierarchyPaneWidthChanged;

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

    public bool CanSave => CurrentSolution is not null && !IsSavingSolution && !HasExternalSolutionChanges && HasAnyDirtyFiles();

    public bool HasUnsavedChanges => HasAnyDirtyFiles();

    public bool ExternalChangeHasUnsavedSolutionChanges => HasExternalSolutionChanges && HasAnyDirtyFilesIgnoringReadOnly();

    // A reload is possible only when an open solution has a path.
    public bool CanReloadExternallyChangedSolution =>
        HasExternalSolutionChanges && !string.IsNullOrEmpty(CurrentSolution?.FilePath) && !IsSavingSolution && !IsReloadingSolution;

    public string DebugResumePauseMenuHeader => IsPaused ? "Resume" : "Pause";

    public string DebugSessionStatusText => IsPaused ? "Paused" : "Running";

    public string DebugCodeHeaderText => IsDebugSnapshotStale ? "Code (stale)" : "Code";

    public bool CanReplaceSelected => SelectedSearchResults.Count > 0;

    // The current script is a personal IDE script open in the active tab.
    public bool CanAddCurrentScriptToSolution =>
        _ideScriptsEnabled && ActiveTab is IdeScriptTabViewModel { IsSolutionOwned: false }
        && CurrentSolution is not null && !IsSolutionReadOnly;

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
    /// trackRecent adds the solution to the recent list. The solution is then checked in the
    /// background, so its diagnostics show.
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
        ScheduleBackgroundCompilation();
    }

    /// <summary>
    /// Loads a solution that was read for opening into this window (the window host and
    /// OpenSolution call it), then sets the disk baseline that external changes are compared with
    /// and reads its Git state.
    /// </summary>
    internal async Task LoadSolutionForOpeningAsync(TelsarenSolution solution, CancellationToken cancellationToken)
    {
        LoadSolutionCore(solution, startupOpen: true, trackRecent: false);
        SolutionDiskSnapshot.TryGetLoadedSolutionSnapshot(solution, out var snapshot);
        BeginEstablishSolutionDiskBaseline(solution.FilePath, snapshot);
        BeginRefreshGitRepositoryState(solution.FilePath);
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
    /// cancellation source) when a run ends early or is torn down; what still waits on the run (its
    /// console read) is cancelled.
    /// </summary>
    private void Cleanup()
    {
        IsPreparingRun = false;
        IsRunning = false;
        _currentRunTarget = RunTargetItem.Local;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>While a run is busy, its status line follows the status (paused, finished, stopped).</summary>
    partial void OnStatusTextChanged(string value)
    {
        if (IsRunBusy)
            RunStatusText = value;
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

    /// <summary>
    /// Drops the pending edits without saving them (quitting without saving): every source is
    /// marked clean and the breakpoint and structure changes are forgotten.
    /// </summary>
    internal void DiscardUnsavedChanges()
    {
        if (CurrentSolution is { } solution)
        {
            foreach (var file in solution.SharedCode.Concat(solution.Projects.SelectMany(project => project.Sources)))
                file.IsDirty = false;
        }
        _breakpointsDirty = false;
        _structureDirty = false;
        UpdateDirtyState();
    }

    /// <summary>Stops the timers and background work before the application quits.</summary>
    internal void PrepareForShutdown() => Dispose();

    [ObservableProperty] private bool _isSearching;

    /// <summary>Why the open solution is read-only, shown when an edit is refused.</summary>
    private string SolutionCompatibilityMessage =>
        "This solution is read-only: " + (CurrentSolution?.Compatibility.Summary ?? "");

    /// <summary>The inspector shows the navigator's selected node (Rename then edits its name there).</summary>
    partial void OnSelectedNavigatorNodeChanged(NavigatorNodeViewModel? value) =>
        Inspector.UpdateForNode(value, CurrentSolution);

    /// <summary>Shows the Search panel, in replace mode for the replace gestures.</summary>
    internal void OpenSearchPanel(bool replace)
    {
        IsSearchReplaceMode = replace;
        // Find and Replace always show the panel; only its own tab toggles it closed.
        SelectedBottomPanelIndex = 4;
        IsBottomPanelCollapsed = false;
    }

    private TelsarenProject? FindProjectContainingSource(SourceFile source) =>
        CurrentSolution?.Projects.FirstOrDefault(project => project.Sources.Contains(source));

    /// <summary>Refreshes the enabled state of the commands that the solution's disk state guards.</summary>
    private void NotifyCommandStateChanged()
    {
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanReloadExternallyChangedSolution));
        SaveSolutionCommand.NotifyCanExecuteChanged();
        ReloadExternallyChangedSolutionCommand.NotifyCanExecuteChanged();
        DiscardAndReloadExternallyChangedSolutionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The live list of empty folders of <paramref name="project"/>, or of the shared code when
    /// project is null; callers change it in place.
    /// </summary>
    internal List<string> GetEmptyFolderList(TelsarenProject? project) =>
        project?.EmptyFolders ?? CurrentSolution?.EmptySharedFolders ?? new List<string>();

    /// <summary>The navigator node of <paramref name="sourceFile"/> below <paramref name="node"/> (depth first), or null.</summary>
    private static NavigatorNodeViewModel? FindNodeBySourceFile(NavigatorNodeViewModel node, SourceFile sourceFile)
    {
        if (ReferenceEquals(node.SourceFile, sourceFile))
            return node;
        foreach (var child in node.Children)
        {
            if (FindNodeBySourceFile(child, sourceFile) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// The compilation key of <paramref name="sourceFile"/>: the name it has among its project's
    /// sources and the shared code (nested modules chain their parents' names). Diagnostics,
    /// error lines and breakpoints are keyed by it.
    /// </summary>
    internal string GetSourceNavigationKey(SourceFile sourceFile)
    {
        if (CurrentSolution is not { } solution)
            return sourceFile.Name;
        var project = FindProjectContainingSource(sourceFile) ?? ApplicationProject;
        var files = solution.SharedCode.Concat(project?.Sources ?? Enumerable.Empty<SourceFile>()).ToList();
        return TelsarenSolution.BuildSourceKeyMap(files).TryGetValue(sourceFile, out var key) ? key : sourceFile.Name;
    }

    /// <summary>
    /// The source whose compilation key is <paramref name="fileName"/> (a project-qualified key
    /// looks only in that project); the application project is searched first.
    /// </summary>
    private SourceFile? FindSourceFile(string fileName)
    {
        if (CurrentSolution is not { } solution || string.IsNullOrWhiteSpace(fileName))
            return null;
        IEnumerable<TelsarenProject> projects = solution.Projects;
        if (CompilationSourceMapper.TryParseQualifiedProjectSource(fileName, out var projectId, out var sourceKey))
        {
            projects = projects.Where(project => string.Equals(project.Id, projectId, StringComparison.OrdinalIgnoreCase));
            fileName = sourceKey;
        }
        else if (ApplicationProject is { } application)
        {
            projects = projects.OrderBy(project => ReferenceEquals(project, application) ? 0 : 1);
        }
        var scopes = projects.Select(project => solution.SharedCode.Concat(project.Sources).ToList()).ToList();
        if (scopes.Count == 0)
            scopes.Add(solution.SharedCode.ToList());
        foreach (var files in scopes)
        {
            foreach (var (file, key) in TelsarenSolution.BuildSourceKeyMap(files))
            {
                if (string.Equals(key, fileName, StringComparison.OrdinalIgnoreCase))
                    return file;
            }
        }
        return null;
    }

    /// <summary>
    /// Maps each diagnostic from the compiled (generated or nested) source back to the line the
    /// user edited, so the Errors panel and the editor markers point at it.
    /// </summary>
    private List<CompilationError> AdjustErrorDisplayLines(
        IReadOnlyList<CompilationError> errors,
        IReadOnlyDictionary<string, string> rawSources,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments)
    {
        var adjusted = new List<CompilationError>(errors.Count);
        foreach (var error in errors)
        {
            if (!error.HasLocation)
            {
                adjusted.Add(error);
                continue;
            }
            var (file, line) = CompilationSourceMapper.RemapToOriginalSource(error.File, error.Line, nestedSegments);
            adjusted.Add(error with
            {
                File = file,
                Line = line,
                DisplayLine = line,
                Span = CompilationSourceMapper.RemapSpanToOriginalSource(error.Span, nestedSegments, rawSources)
            });
        }
        return adjusted;
    }

    /// <summary>
    /// Shows <paramref name="diagnostics"/> in the Errors panel and as editor line markers, in
    /// place of the previous ones, and updates the counts.
    /// </summary>
    private void ReplaceAnalysisDiagnostics(
        IEnumerable<CompilationError> diagnostics,
        IReadOnlyDictionary<string, string>? rawSources = null)
    {
        AnalysisErrors.Clear();
        _errorLines.Clear();
        _warningLines.Clear();
        _likelyFollowOnDiagnostics.Clear();
        foreach (var diagnostic in diagnostics)
        {
            AnalysisErrors.Add(diagnostic);
            if (!diagnostic.HasLocation || diagnostic.Severity == DiagnosticSeverity.Info)
                continue;
            var lines = diagnostic.Severity == DiagnosticSeverity.Warning ? _warningLines : _errorLines;
            if (!lines.TryGetValue(diagnostic.File, out var fileLines))
                lines[diagnostic.File] = fileLines = new HashSet<int>();
            fileLines.Add(diagnostic.DisplayLine);
        }
        ErrorCount = AnalysisErrors.Count(diagnostic => diagnostic.Severity is not (DiagnosticSeverity.Warning or DiagnosticSeverity.Info));
        WarningCount = AnalysisErrors.Count(diagnostic => diagnostic.Severity == DiagnosticSeverity.Warning);
        InfoCount = AnalysisErrors.Count(diagnostic => diagnostic.Severity == DiagnosticSeverity.Info);
        HasAnalysisErrors = AnalysisErrors.Count > 0;
        RefreshFilteredAnalysisErrors();
        ErrorLinesVersion++;
    }

    private void ClearAnalysisDiagnostics() => ReplaceAnalysisDiagnostics(Array.Empty<CompilationError>());

    /// <summary>The diagnostics that the severity filters let through, in the order they came.</summary>
    private void RefreshFilteredAnalysisErrors()
    {
        FilteredAnalysisErrors.Clear();
        foreach (var diagnostic in AnalysisErrors)
        {
            var shown = diagnostic.Severity switch
            {
                DiagnosticSeverity.Warning => ShowWarningDiagnostics,
                DiagnosticSeverity.Info => ShowInfoDiagnostics,
                _ => ShowErrorDiagnostics
            };
            if (shown)
                FilteredAnalysisErrors.Add(diagnostic);
        }
        HasVisibleAnalysisDiagnostics = FilteredAnalysisErrors.Count > 0;
    }

    /// <summary>
    /// The text of a Studio message: the fallback, formatted with <paramref name="args"/> (the
    /// Studio keeps its messages in code; the key names the message).
    /// </summary>
    private static string Ui(string key, string fallback, params object?[] args) =>
        args.Length == 0 ? fallback : string.Format(CultureInfo.CurrentCulture, fallback, args);

    /// <summary>A diagnostic as copied to the clipboard: severity, code and message, then where it is.</summary>
    private static string FormatErrorForClipboard(CompilationError error)
    {
        var heading = string.IsNullOrEmpty(error.Code)
            ? $"{error.SeverityLabel}: {error.Message}"
            : $"{error.SeverityLabel} {error.Code}: {error.Message}";
        return error.HasLocation
            ? $"{heading}{Environment.NewLine}{error.File}, line {error.DisplayLine}, column {error.DisplayColumn}"
            : heading;
    }

    /// <summary>Puts <paramref name="text"/> on the system clipboard; false when there is no window to reach it.</summary>
    private static async Task<bool> CopyTextToClipboardAsync(string text)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow.Clipboard: { } clipboard })
            return false;
        await clipboard.SetTextAsync(text);
        return true;
    }

    /// <summary>Writes run or profile output to the terminal, on the channel of its kind.</summary>
    private void AppendOutput(string text, RunOutputKind kind)
    {
        switch (kind)
        {
            case RunOutputKind.Error:
                WriteTerminalError?.Invoke(text);
                break;
            case RunOutputKind.OperatingSystemMessage:
                WriteTerminalOperatingSystemMessage?.Invoke(text);
                break;
            default:
                WriteTerminalOutput?.Invoke(text);
                break;
        }
    }

    private void AppendRunOutput(string text, bool isError) =>
        AppendOutput(text, isError ? RunOutputKind.Error : RunOutputKind.Standard);

    /// <summary>A diagnostic as one terminal line: "file(line,column): severity code: message".</summary>
    private static string FormatDiagnosticForTerminal(CompilationError error)
    {
        var code = string.IsNullOrEmpty(error.Code) ? "" : " " + error.Code;
        return error.HasLocation
            ? $"{error.File}({error.DisplayLine},{error.DisplayColumn}): {error.SeverityLabel}{code}: {error.Message}"
            : $"{error.SeverityLabel}{code}: {error.Message}";
    }

    private void NotifyUndoRedoAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    private void NotifyBuildPublishStatesChanged()
    {
        OnPropertyChanged(nameof(CanBuild));
        OnPropertyChanged(nameof(CanPublish));
        BuildCommand.NotifyCanExecuteChanged();
        PublishCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Writes <paramref name="text"/> to the terminal as standard output.</summary>
    internal void OnWriteTerminalOutput(string text) => WriteTerminalOutput?.Invoke(text);

    /// <summary>
    /// Opens <paramref name="sourceFile"/> in its editor tab, or brings its open tab forward, and
    /// makes it the active tab.
    /// </summary>
    [RelayCommand]
    internal void OpenFile(SourceFile sourceFile)
    {
        var tab = OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(candidate => ReferenceEquals(candidate.SourceFile, sourceFile));
        if (tab is null)
        {
            tab = new ItemTabViewModel(sourceFile, _undoManager);
            tab.SetProject(FindProjectContainingSource(sourceFile), _webDesignerStateStore);
            tab.MemberBodyCodeChanged += _ => NotifyEditorTextChanged(sourceFile);
            tab.UncommittedSourceTextChanged += NotifyEditorTextChanged;
            ConfigureAutomaticRefactoring(tab);
            tab.SelectFirstMember();
            OpenTabs.Add(tab);
        }
        ActiveTab = tab;
    }

    /// <summary>
    /// Closes an editor tab that is not an IDE script tab; an image or localisation tab is
    /// disposed, and a closed active tab hands over to its left neighbour (or the navigator).
    /// </summary>
    private void CloseNonScriptTab(object tab)
    {
        var index = OpenTabs.IndexOf(tab);
        if (index < 0)
            return;
        // Read before the removal: the tab strip clears its selection (ActiveTab) when the
        // selected tab leaves it.
        var wasActive = ReferenceEquals(ActiveTab, tab);
        OpenTabs.RemoveAt(index);
        if (tab is ImagePreviewTabViewModel imageTab)
            imageTab.Dispose();
        if (tab is LocalisationEditorViewModel localisationTab)
            localisationTab.Dispose();
        if (wasActive || ActiveTab is null)
            ActiveTab = OpenTabs.Count > 0 ? OpenTabs[Math.Max(index - 1, 0)] : NavigatorTab;
    }

    /// <summary>True while the window still shows <paramref name="solution"/> with <paramref name="project"/> as its application project.</summary>
    private bool BelongsCurrent(TelsarenSolution solution, TelsarenProject project) =>
        !_disposed && ReferenceEquals(CurrentSolution, solution) && ReferenceEquals(ApplicationProject, project);

    /// <summary>A solution-owned script cannot be edited while the solution is read-only; a personal script can.</summary>
    internal bool IsSolutionReadOnlyForScript(IdeScriptTabViewModel tab) => tab.IsSolutionOwned && IsSolutionReadOnly;

    /// <summary>The Class open in the active editor tab, or else the Class selected in the navigator; null when neither is a Class.</summary>
    private SourceFile? GetTargetClassFile() =>
        (ActiveTab as ItemTabViewModel)?.SourceFile is { Kind: SourceKind.Class } open ? open
        : SelectedNavigatorNode?.SourceFile is { Kind: SourceKind.Class } selected ? selected
        : null;

    /// <summary>
    /// The project whose language context the editor uses: the project that owns
    /// <paramref name="source"/> (or the active tab's source), else the active project, else the
    /// application project.
    /// </summary>
    internal TelsarenProject? ResolveEditorLanguageProject(SourceFile? source = null)
    {
        source ??= (ActiveTab as ItemTabViewModel)?.SourceFile;
        return (source is null ? null : FindProjectContainingSource(source)) ?? ActiveProject ?? ApplicationProject;
    }

    private void UpdatePreparationStatus(string message) => RunStatusText = message;

    /// <summary>Switches <paramref name="tab"/> from its designer to its code so a line can be shown and edited.</summary>
    private static void ShowCodeViewForCodeEditing(ItemTabViewModel tab) => tab.IsDesignerViewActive = false;

    /// <summary>
    /// The declared casing of every user type the type checker registered, keyed without regard
    /// to case; the formatter writes type names in it.
    /// </summary>
    private void RebuildCanonicalTypeNames(TypeCheckResult? result)
    {
        if (result is null)
            return;
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in result.ClassRegistry.Keys)
            names.TryAdd(name, name);
        _canonicalTypeNames = names;
    }

    /// <summary>The declared casing of the user types' properties, methods and events, keyed without regard to case.</summary>
    private void RebuildCanonicalMemberNames(TypeCheckResult? result)
    {
        if (result is null)
            return;
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var members in result.ClassProperties.Values.Select(map => map.Keys)
                     .Concat(result.ClassMethods.Values.Select(map => map.Keys))
                     .Concat(result.ClassEvents.Values.Select(map => map.Keys)))
        {
            foreach (var name in members)
                names.TryAdd(name, name);
        }
        _canonicalMemberNames = names;
    }

    /// <summary>The sources a search goes through for <paramref name="project"/>: the project's own sources.</summary>
    private static IEnumerable<SourceFile> GetSourceFiles(TelsarenProject project) => project.Sources;

    /// <summary>Rebuilds the navigator tree (undo actions call it after restoring files).</summary>
    internal void RebuildNavigatorPublic() => RebuildNavigator();

    /// <summary>The project whose language settings the editor uses now.</summary>
    public TelsarenProject? EditorLanguageProject => ResolveEditorLanguageProject();

    /// <summary>Makes <paramref name="project"/> the active project (the navigator's "Set as Active Project").</summary>
    [RelayCommand]
    private void SetActiveProject(TelsarenProject? project)
    {
        if (project is null || CurrentSolution?.Projects.Contains(project) != true)
            return;
        ActiveProject = project;
        UpdateActiveProjectIndicator();
    }

    /// <summary>
    /// Empties the debugger's code view (its code, method label and first line); a message may
    /// stand in the method label's place.
    /// </summary>
    private void ClearDebugCodeView(string methodLabel = "")
    {
        DebugCodeText = string.Empty;
        DebugMethodLabel = methodLabel;
        DebugCodeFirstSourceLine = 1;
    }

    /// <summary>Refreshes the headers of the open editor tabs after a source's name, module or changed mark changed.</summary>
    private void RefreshOpenTabIdentities()
    {
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
            tab.NotifyTabHeaderChanged();
    }
}
