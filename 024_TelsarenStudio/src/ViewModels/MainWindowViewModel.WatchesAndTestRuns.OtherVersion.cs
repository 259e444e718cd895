/*
 * Adds the debugger inspector's watch and watchpoint handling, breakpoint toggling and listing,
 * and the test-run commands to the main window view model. Watchpoints are kept in the Watchpoints
 * collection and matched case-insensitively by expression text. Breakpoints live either in an IDE
 * script tab's own debugger state or in the solution-wide _breakpoints map keyed by source file.
 * After each breakpoint edit, dependent properties are raised, BreakpointLinesVersion is bumped
 * and the active debug session is resynced. Each run command narrows the run to a project list and
 * an optional per-project filter of stable test ids, then ends in RunTestsAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Testing;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;
public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Evaluates a watch once against the selected debugger frame, and returns without touching the
    /// entry unless the program is paused, a session exists and the frame index is not negative.
    /// </summary>
    public async Task EvaluateWatchOnceAsync(WatchExpressionEntry entry)
    {
        // The session is copied to a local so the await below uses the same instance that was
        // checked, even if _debugSession changes meanwhile.
        var session = _debugSession;
        int frameIndex = GetSelectedDebugFrameIndex();
        if (!IsPaused || session is null || frameIndex < 0)
        {
            return;
        }

        // The entry is marked as evaluating before the await, and it is then closed by either
        // ApplyExplicitValue or ApplyExplicitError. Evaluation exceptions therefore end up as the
        // entry's error text instead of propagating to the caller.
        entry.BeginEvaluation();
        try
        {
            var result = await session.EvaluateExpressionAsync(entry.Expression, entry.Expression, frameIndex);
            entry.ApplyExplicitValue(result);
        }
        catch (Exception exception)
        {
            entry.ApplyExplicitError(exception.Message);
        }
    }

    [RelayCommand]
    private void ShowDebuggerVariables() => DebuggerInspectorView = DebuggerInspectorView.Variables;

    [RelayCommand]
    private void ShowDebuggerWatches() => DebuggerInspectorView = DebuggerInspectorView.Watches;

    [RelayCommand]
    private void ShowDebuggerWatchpoints() => DebuggerInspectorView = DebuggerInspectorView.Watchpoints;

    /// <summary>
    /// Creates a watchpoint named after the variable that expects the variable's current value.
    /// Variables without an expression path cannot be addressed by expression, so they are ignored.
    /// </summary>
    public void AddWatchpointFromVariable(LocalVariableEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.ExpressionPath))
        {
            return;
        }

        AddOrUpdateWatchpoint(entry.Name, entry.ExpressionPath, BuildExpectedExpression(entry));
    }

    /// <summary>
    /// Trimmed expression text serves as both name and expression. Both inputs are cleared
    /// afterwards even when AddOrUpdateWatchpoint ignored the call because one of them was blank.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddWatchpoint))]
    private void AddWatchpoint()
    {
        AddOrUpdateWatchpoint(WatchpointExpressionText.Trim(), WatchpointExpressionText.Trim(), WatchpointExpectedValueText.Trim());
        WatchpointExpressionText = "";
        WatchpointExpectedValueText = "";
    }

    [RelayCommand]
    private void RemoveWatchpoint(WatchpointEntry? entry)
    {
        if (entry is null)
        {
            return;
        }

        // The handler is detached before removal so the removed entry no longer raises changes
        // into this view model.
        entry.PropertyChanged -= OnWatchpointEntryPropertyChanged;
        Watchpoints.Remove(entry);
        NotifyWatchpointStateChanged();
        MarkWatchpointsDirty();
    }

    /// <summary>
    /// Blank expression or expected value adds nothing. A watchpoint with the same expression gets
    /// its expected value replaced and is re-enabled instead of being duplicated. Otherwise a new
    /// enabled entry is created with a fresh 32-hex-digit id (Guid "N" format), and a blank name
    /// falls back to the expression.
    /// </summary>
    private void AddOrUpdateWatchpoint(string name, string expression, string expectedExpression)
    {
        if (string.IsNullOrWhiteSpace(expression) || string.IsNullOrWhiteSpace(expectedExpression))
        {
            return;
        }

        // Matching ignores case, so adding "count" while "Count" exists updates the existing
        // entry's expected value.
        var existing = Watchpoints.FirstOrDefault(watchpoint => string.Equals(watchpoint.Expression, expression, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.ExpectedExpression = expectedExpression;
            existing.IsEnabled = true;
            return;
        }

        AddWatchpointEntry(new WatchpointEntry(
            Guid.NewGuid().ToString("N"),
            string.IsNullOrWhiteSpace(name) ? expression : name,
            expression,
            expectedExpression,
            true), true);
    }

    /// <summary>
    /// For strings, FullValue is preferred and Value is used only when FullValue is null; the
    /// result is turned into a quoted literal. Non-string variables use the displayed Value
    /// unchanged as the expected expression.
    /// </summary>
    private static string BuildExpectedExpression(LocalVariableEntry entry)
    {
        if (entry.IsString)
        {
            return QuoteTelsarenString(entry.FullValue ?? entry.Value);
        }

        return entry.Value;
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes backslash, double quote, newline, carriage
    /// return, tab and NUL; every other character is copied as is. For example, the text a"b plus a
    /// newline becomes "a\"b\n". The capacity hint covers only the two quotes, and escapes grow the
    /// builder past it.
    /// </summary>
    private static string QuoteTelsarenString(string value)
    {
        var builder = new StringBuilder(value.Length + 2);
        builder.Append('"');
        foreach (char character in value)
        {
            builder.Append(character switch
            {
                '\\' => @"\\",
                '"' => "\\\"",
                '\n' => @"\n",
                '\r' => @"\r",
                '\t' => @"\t",
                '\0' => @"\0",
                _ => (object)character
            });
        }
        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// Hit markers are cleared on every watchpoint first, so at most the latest hit stays marked. A
    /// null hit, or an id that matches no watchpoint (compared ordinally), leaves all markers
    /// cleared.
    /// </summary>
    private void ApplyWatchpointHit(Telsaren.DebugProtocol.WatchpointHitInfo? hit)
    {
        foreach (var watchpoint in Watchpoints)
        {
            watchpoint.ClearHitMarker();
        }

        if (hit is null)
        {
            return;
        }

        Watchpoints.FirstOrDefault(watchpoint => string.Equals(watchpoint.Id, hit.Id, StringComparison.Ordinal))
            ?.ApplyHit(hit);
    }

    /// <summary>
    /// Flags solution breakpoints as dirty and flags the file's open tab, if any, the same way. It
    /// then raises the dependent menu properties, bumps BreakpointLinesVersion for bindings keyed
    /// on it, rebuilds the list and pushes the new set to the active debug session.
    /// </summary>
    private void MarkBreakpointsDirty(string fileName)
    {
        _breakpointsDirty = true; UpdateDirtyState();
        var tab = FindOpenItemTab(fileName);
        if (tab is not null) { tab.IsBreakpointDirty = true; tab.NotifyBreakpointsChanged(); }
        OnPropertyChanged(nameof(HasAnyBreakpoints)); OnPropertyChanged(nameof(CanClearAllBreakpoints));
        OnPropertyChanged(nameof(CursorLineHasBreakpoint)); OnPropertyChanged(nameof(BreakpointToggleHeader));
        BreakpointLinesVersion++; RefreshBreakpointList();
        SyncActiveDebugSessionBreakpoints();
    }

    /// <summary>
    /// IDE script tabs answer from their own breakpoints at the caret line. Other tabs go through
    /// the resolved toggle target, and no target means false.
    /// </summary>
    public bool CursorLineHasBreakpoint
    {
        get
        {
            if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
            {
                return HasIdeScriptBreakpoint(ideScriptTab, CursorLine);
            }

            var target = GetBreakpointToggleTarget();
            return target is not null && HasBreakpoint(target.Value.sourceKey, target.Value.line);
        }
    }

    public string BreakpointToggleHeader => CursorLineHasBreakpoint ? "Turn Off" : "Turn On";

    /// <summary>
    /// A line can be toggled when it already has a breakpoint, so it can be turned off, or when it
    /// is eligible for a new one.
    /// </summary>
    public bool CanToggleBreakpoint
    {
        get
        {
            if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
            {
                return HasIdeScriptBreakpoint(ideScriptTab, CursorLine) || IsIdeScriptBreakpointEligibleLine(ideScriptTab, CursorLine);
            }

            var target = GetBreakpointToggleTarget();
            return target is not null
                && (HasBreakpoint(target.Value.sourceKey, target.Value.line) || IsBreakpointEligibleLine(target.Value.sourceKey, target.Value.line));
        }
    }

    public bool HasAnyBreakpoints => _breakpoints.Values.Any(list => list.Count > 0);
    /// <summary>
    /// For IDE script tabs, only that tab's breakpoints count; elsewhere a solution must be open
    /// and some file must hold at least one breakpoint.
    /// </summary>
    public bool CanClearAllBreakpoints => ActiveTab is IdeScriptTabViewModel ideScriptTab
        ? ideScriptTab.DebuggerState.Breakpoints.Count > 0
        : CurrentSolution is not null && HasAnyBreakpoints;

    [RelayCommand]
    private void ToggleBreakpointMenu()
    {
        if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
        {
            ToggleIdeScriptBreakpoint(ideScriptTab, CursorLine);
            return;
        }

        var target = GetBreakpointToggleTarget();
        if (target is not null)
        {
            ToggleBreakpoint(target.Value.sourceKey, target.Value.line);
        }
    }

    /// <summary>
    /// Item tabs target the caret line in their source file. The debugger tab uses the first
    /// non-null of DebugCodeSourceKey, DebugCodeFileName and CurrentPausedFile. Its line is the
    /// highlighted line mapped through GetDebugSourceLine, or else the paused line. For example, a
    /// highlight at 12 that maps to 40 gives (key, 40). Any other tab has no target.
    /// </summary>
    private (string sourceKey, int line)? GetBreakpointToggleTarget()
    {
        if (ActiveTab is ItemTabViewModel item)
        {
            return (GetSourceNavigationKey(item.SourceFile), CursorLine);
        }

        if (ActiveTab is DebuggerTabViewModel)
        {
            var sourceKey = DebugCodeSourceKey ?? DebugCodeFileName ?? CurrentPausedFile;
            if (string.IsNullOrWhiteSpace(sourceKey))
            {
                return null;
            }

            var line = DebugHighlightLine is int highlightedLine
                ? GetDebugSourceLine(highlightedLine)
                : CurrentPausedLine;
            // The pattern rejects null as well as zero or negative lines, so an unmapped or
            // unknown line yields no target.
            return line is > 0 ? (sourceKey, line.Value) : null;
        }

        return null;
    }

    [RelayCommand]
    private void ClearAllBreakpoints()
    {
        // IDE script tabs clear only their own breakpoints and leave the solution's breakpoints
        // untouched.
        if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
        {
            ideScriptTab.DebuggerState.Breakpoints.Clear();
            OnIdeScriptBreakpointsChanged(ideScriptTab);
            RefreshBreakpointList();
            OnPropertyChanged(nameof(CanClearAllBreakpoints));
            OnPropertyChanged(nameof(CursorLineHasBreakpoint));
            OnPropertyChanged(nameof(BreakpointToggleHeader));
            return;
        }

        // Keys are copied before the map is cleared, so the open tabs of files that had
        // breakpoints can still be found and flagged dirty afterwards.
        var affected = _breakpoints.Keys.ToList();
        _breakpoints.Clear(); _debugger.ClearAllBreakpoints(); _breakpointsDirty = true; UpdateDirtyState();
        foreach (var f in affected) { var tab = FindOpenItemTab(f); if (tab is not null) { tab.IsBreakpointDirty = true; tab.NotifyBreakpointsChanged(); } }
        // The list is emptied directly instead of rebuilt, because no breakpoints remain.
        BreakpointListEntries.Clear();
        OnPropertyChanged(nameof(HasAnyBreakpoints)); OnPropertyChanged(nameof(CanClearAllBreakpoints));
        OnPropertyChanged(nameof(CursorLineHasBreakpoint)); OnPropertyChanged(nameof(BreakpointToggleHeader));
        BreakpointLinesVersion++;
        SyncActiveDebugSessionBreakpoints();
    }

    [RelayCommand]
    private void ShowAllBreakpoints()
    {
        RefreshBreakpointList();
        SelectedBottomPanelIndex = 3;
        if (IsBottomPanelCollapsed)
        {
            IsBottomPanelCollapsed = false;
        }
    }

    private void RefreshBreakpointList() => RunOrDeferBoundListRebuild(RebuildBreakpointList);

    private void RebuildBreakpointList()
    {
        BreakpointListEntries.Clear();
        var activeIdeScriptTab = _activeIdeScriptDebugTab ?? ActiveTab as IdeScriptTabViewModel;
        if (activeIdeScriptTab is not null)
        {
            var ideScriptFileName = activeIdeScriptTab.SourceName;
            foreach (var kvp in activeIdeScriptTab.DebuggerState.Breakpoints.OrderBy(item => item.Key))
            {
                int line = kvp.Key;
                string condition = kvp.Value;
                BreakpointListEntries.Add(new BreakpointListEntry(ideScriptFileName, null, line, line, condition));
            }

            return;
        }

        foreach (var (filePath, lines) in _breakpoints)
        {
            var source = FindSourceFile(filePath);
            // Files that cannot be found are not parsed, so their breakpoints keep absolute lines
            // and no member name.
            var parsed = source is null ? null : _debugParser.Parse(source.Code);
            foreach (var kvp in lines.OrderBy(kvp => kvp.Key))
            {
                int absLine = kvp.Key;
                string condition = kvp.Value;
                int displayLine = absLine;
                string? memberName = null;
                if (parsed is not null)
                {
                    foreach (var member in parsed.Members)
                    {
                        // The first member whose range contains the line wins; lines outside every
                        // member keep their absolute number.
                        if (absLine >= member.OpenerLine && absLine <= member.CloserLine)
                        {
                            displayLine = Math.Max(1, absLine - member.GetBodyStartLine() + 1);
                            memberName = member.Name;
                            break;
                        }
                    }
                }
                BreakpointListEntries.Add(new BreakpointListEntry(filePath, memberName, displayLine, absLine, condition));
            }
        }
    }

    /// <summary>
    /// Runs the action at once on the UI thread, or when no application lifetime is present.
    /// Otherwise the action is posted to the UI thread, and the caller continues without waiting
    /// for it.
    /// </summary>
    private static void ApplyRunUiState(Action apply)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess() || Avalonia.Application.Current?.ApplicationLifetime is null)
        {
            apply();
        }
        else
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(apply);
        }
    }

    [RelayCommand]
    private async Task RunAllTestsActiveProjectAsync()
    {
        if (ActiveProject is not null)
            await RunTestsAsync([ActiveProject]);
    }

    [RelayCommand]
    private async Task RunAllTestsSolutionAsync()
    {
        if (CurrentSolution is not null)
            await RunTestsAsync(CurrentSolution.Projects.ToArray());
    }

    /// <summary>
    /// Returns early if pending theme edits cannot be flushed. For a test-scope source file, edits
    /// are flushed, tests are recompiled and discovery is refreshed so that the run is limited to
    /// that file's current tests. When debugging, only the first of those tests is kept. Any other
    /// node runs its whole project with a null filter.
    /// </summary>
    internal async Task RunTestsForNavigatorNodeAsync(NavigatorNodeViewModel node, bool debug)
    {
        if (!FlushApplicationThemeEdits())
        {
            return;
        }

        if (CurrentSolution is null || node.Project is null)
        {
            return;
        }

        var project = node.Project;
        IReadOnlyList<string>? fileTestIds = null;
        if (node.SourceFile is { BuildScope: SourceBuildScope.Test })
        {
            FlushAllEdits();
            var snapshot = await CompileTestsRevisionSafeAsync(CurrentSolution, project, CancellationToken.None);
            if (snapshot.Manifest is not null)
            {
                TestExplorer.UpdateDiscovery(snapshot.Manifest);
            }
            fileTestIds = TestExplorer.GetDescriptors(project.Id, node.SourceFile.Id).Select(descriptor => descriptor.StableId).ToArray();
            if (debug && fileTestIds.Count > 1)
            {
                fileTestIds = [fileTestIds[0]];
            }
        }

        var filter = fileTestIds is null
            ? null
            : new Dictionary<string, IReadOnlyList<string>> { [project.Id] = fileTestIds };
        await RunTestsAsync([project], filter, debug);
    }

    [RelayCommand]
    private async Task RunSelectedTestAsync()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        if (descriptor is null || CurrentSolution is null) return;
        var project = CurrentSolution.Projects.FirstOrDefault(candidate => candidate.Id == descriptor.ProjectId);
        if (project is null) return;
        await RunTestsAsync([project], new Dictionary<string, IReadOnlyList<string>> { [project.Id] = [descriptor.StableId] });
    }

    [RelayCommand]
    private async Task RerunFailedTestsAsync()
    {
        if (CurrentSolution is null) return;
        // Failed ids whose descriptor can no longer be found are dropped. The rest are grouped by
        // project, so a and b in P1 plus c in P2 give {P1:[a,b], P2:[c]}, and only projects
        // present in that map are run.
        var failed = TestExplorer.FailedTestIds;
        if (failed.Count == 0)
        {
            StatusText = "There are no failed tests to rerun.";
            FocusTestExplorer();
            return;
        }

        var byProject = failed
            .Select(id => TestExplorer.FindDescriptor(id))
            .Where(descriptor => descriptor is not null)
            .Cast<TestDescriptor>()
            .GroupBy(descriptor => descriptor.ProjectId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<string>)group.Select(descriptor => descriptor.StableId).ToArray());
        await RunTestsAsync(CurrentSolution.Projects.Where(project => byProject.ContainsKey(project.Id)).ToArray(), byProject);
    }

    [RelayCommand]
    private async Task RunTestAtCaretAsync()
    {
        // Resolving the caret test recompiles and refreshes discovery first, so a freshly written
        // test can be found.
        var descriptor = await ResolveTestAtCaretAsync();
        if (descriptor is null || CurrentSolution is null)
        {
            StatusText = "No discovered test is at the caret.";
            FocusTestExplorer();
            return;
        }
        var project = CurrentSolution.Projects.First(candidate => candidate.Id == descriptor.ProjectId);
        await RunTestsAsync([project], new Dictionary<string, IReadOnlyList<string>> { [project.Id] = [descriptor.StableId] });
    }

    [RelayCommand]
    private async Task DebugTestAtCaretAsync()
    {
        var descriptor = await ResolveTestAtCaretAsync();
        if (descriptor is null || CurrentSolution is null)
        {
            StatusText = "No discovered test is at the caret.";
            FocusTestExplorer();
            return;
        }
        // The matching test is found by walking project, then class, then test nodes, and becomes
        // the selection that DebugSelectedTestAsync reads. If nothing matches, the selection
        // becomes null and the debug call returns without running.
        TestExplorer.SelectedNode = TestExplorer.RootNodes
            .SelectMany(project => project.Children)
            .SelectMany(testClass => testClass.Children)
            .FirstOrDefault(node => node.StableId == descriptor.StableId);
        await DebugSelectedTestAsync();
    }

    [RelayCommand]
    private async Task DebugSelectedTestAsync()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        if (descriptor is null || CurrentSolution is null) return;
        var project = CurrentSolution.Projects.FirstOrDefault(candidate => candidate.Id == descriptor.ProjectId);
        if (project is null) return;
        await RunTestsAsync([project], new Dictionary<string, IReadOnlyList<string>> { [project.Id] = [descriptor.StableId] }, debug: true);
    }

    [RelayCommand]
    private void StopTests()
    {
        // Either the debug session or the cancellation source may be absent, and each call is
        // skipped when null. The status text changes at once, before the run has actually ended.
        _testDebugSession?.Stop();
        _testRunCancellation?.Cancel();
        StatusText = "Stopping tests…";
    }

    [RelayCommand]
    private void OpenSelectedTestDeclaration()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        if (descriptor is not null)
        {
            NavigateToFile(descriptor.SourceKey, descriptor.Line);
        }
    }

    [RelayCommand]
    private async Task CopySelectedTestFailureAsync()
    {
        if (TestExplorer.SelectedNode is not null)
        {
            // Copies the explorer's details text for whatever node is selected, whether or not it
            // is a test.
            await SetClipboardTextAsync(TestExplorer.DetailsText);
        }
    }

    [RelayCommand]
    private async Task CopySelectedTestNameAsync()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        if (descriptor is not null)
        {
            await SetClipboardTextAsync(descriptor.FullyQualifiedName);
        }
    }

    [RelayCommand]
    private async Task CopySelectedTestCliFilterAsync()
    {
        var descriptor = TestExplorer.SelectedNode?.Descriptor;
        if (descriptor is not null)
        {
            // Produces a command line whose filter is the test's fully qualified name wrapped in
            // double quotes.
            await SetClipboardTextAsync($"telsaren test --filter \"{descriptor.FullyQualifiedName}\"");
        }
    }

    /// <summary>
    /// Returns null unless the active tab is an item tab whose source file is test-scope and
    /// belongs to a project. Otherwise it recompiles that project's tests, updates discovery from
    /// the manifest when one is produced, and looks up the test at the caret line.
    /// </summary>
    private async Task<TestDescriptor?> ResolveTestAtCaretAsync()
    {
        if (ActiveTab is not ItemTabViewModel { SourceFile: { } source } || CurrentSolution is null)
        {
            return null;
        }

        var project = FindProjectContainingSource(source);
        if (project is null || source.BuildScope != SourceBuildScope.Test)
        {
            return null;
        }

        FlushAllEdits();
        var snapshot = await CompileTestsRevisionSafeAsync(CurrentSolution, project, CancellationToken.None);
        if (snapshot.Manifest is not null)
        {
            TestExplorer.UpdateDiscovery(snapshot.Manifest);
        }
        return TestExplorer.FindAtSource(source.Id, CursorLine);
    }

    private void OnTestGlyphsChanged()
    {
        // The version bump is routed through ApplyRunUiState so bindings observe it on the UI
        // thread whichever thread reports the change.
        ApplyRunUiState(() => TestGlyphsVersion++);
    }

    /// <summary>
    /// Non-test files and lines without a glyph get None. Running takes priority over stale, and
    /// stale takes priority over any result. Failed, Crashed and TimedOut all show as Failed,
    /// Passed and Skipped map directly, and any other status is Neutral.
    /// </summary>
    internal Telsaren.Studio.Editor.TestGlyphState GetTestGlyphState(SourceFile source, int sourceLine)
    {
        if (source.BuildScope != SourceBuildScope.Test)
        {
            return Telsaren.Studio.Editor.TestGlyphState.None;
        }
        var glyph = TestExplorer.GetGlyph(source.Id, sourceLine);
        if (glyph is null)
        {
            return Telsaren.Studio.Editor.TestGlyphState.None;
        }
        if (glyph.IsRunning)
        {
            return Telsaren.Studio.Editor.TestGlyphState.Running;
        }
        if (glyph.IsStale)
        {
            return Telsaren.Studio.Editor.TestGlyphState.Stale;
        }
        return glyph.Status switch
        {
            TestResultStatus.Passed => Telsaren.Studio.Editor.TestGlyphState.Passed,
            TestResultStatus.Failed or TestResultStatus.Crashed or TestResultStatus.TimedOut => Telsaren.Studio.Editor.TestGlyphState.Failed,
            TestResultStatus.Skipped => Telsaren.Studio.Editor.TestGlyphState.Skipped,
            _ => Telsaren.Studio.Editor.TestGlyphState.Neutral
        };
    }
}
