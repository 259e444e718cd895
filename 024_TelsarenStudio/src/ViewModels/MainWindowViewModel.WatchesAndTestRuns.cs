/*
 * Manages debugger watch expressions, watchpoints, breakpoint UI state and the commands that start
 * test runs for the main window. Edits to watches or watchpoints go to one of two places. If an
 * IDE-script debug tab is active or presented, they are stored and persisted in that tab's
 * debugger state. Otherwise they set the solution-wide dirty flag. Either way, bound properties
 * are notified and the live debug session is updated or re-evaluated. Watch evaluation runs
 * asynchronously against the paused session at the selected call-stack frame, and a shared
 * generation counter lets newer requests make older results stale. Breakpoint commands branch on
 * whether the active tab is an IDE-script tab, and the test commands turn their selection into a
 * per-project map of stable test ids for RunTestsAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Avalonia.Threading;
using Telsaren.DebugProtocol;
using Telsaren.Testing;
using Telsaren.TestProtocol;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Telsaren.Studio.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Watchpoints belong to the debug tab when one is active or presented: the tab's spec list
        /// is rebuilt from CreateWatchpointSpecs, persisted, and the solution dirty flag is left
        /// alone. Without such a tab, the shared _breakpointsDirty flag is raised instead. Both
        /// paths resync the live session afterwards.
        /// </summary>
        private void MarkWatchpointsDirty()
        {
            if (_activeIdeScriptDebugTab != null ||
                _presentedIdeScriptDebuggerTab != null)
            {
                // The active tab wins over the presented one. The null-forgiving operator holds
                // because the enclosing condition guarantees at least one of them is non-null.
                var targetTab = _activeIdeScriptDebugTab ?? _presentedIdeScriptDebuggerTab!;
                // The tab's list is replaced wholesale rather than merged, so watchpoints removed
                // from the panel do not survive in the persisted state.
                targetTab.DebuggerState.Watchpoints.Clear();
                targetTab.DebuggerState.Watchpoints.AddRange(CreateWatchpointSpecs());
                PersistIdeScriptDebuggerState(targetTab);
                NotifyWatchpointStateChanged();
                SyncActiveDebugSessionWatchpoints();
                return;
            }

            // Watchpoints and watches share the breakpoint dirty flag, so their edits mark the
            // solution as changed in the same way breakpoint edits do.
            _breakpointsDirty = true;
            UpdateDirtyState();
            NotifyWatchpointStateChanged();
            SyncActiveDebugSessionWatchpoints();
        }

        private void NotifyWatchpointStateChanged()
        {
            OnPropertyChanged(nameof(HasWatchpoints));
            OnPropertyChanged(nameof(WatchpointsToggleText));
        }

        /// <summary>
        /// Follows the same two-way split as MarkWatchpointsDirty. On the solution path it calls
        /// SyncWatchesToSolution. Instead of pushing specs to the session, both paths re-evaluate
        /// the watches.
        /// </summary>
        private void MarkWatchesDirty()
        {
            if (_activeIdeScriptDebugTab != null ||
                _presentedIdeScriptDebuggerTab != null)
            {
                var targetTab = _activeIdeScriptDebugTab ?? _presentedIdeScriptDebuggerTab!;
                targetTab.DebuggerState.Watches.Clear();
                targetTab.DebuggerState.Watches.AddRange(CreateWatchExpressionSpecs());
                PersistIdeScriptDebuggerState(targetTab);
                NotifyWatchStateChanged();
                // The refresh is not awaited. It catches evaluation failures itself, and its
                // generation check drops its results if a later edit starts another evaluation.
                _ = RefreshWatchExpressionsAsync();
                return;
            }

            _breakpointsDirty = true;
            UpdateDirtyState();
            NotifyWatchStateChanged();
            SyncWatchesToSolution();
            _ = RefreshWatchExpressionsAsync();
        }

        private void NotifyWatchStateChanged()
        {
            OnPropertyChanged(nameof(HasWatches));
            OnPropertyChanged(nameof(WatchesToggleText));
        }

        /// <summary>
        /// Blank or whitespace-only expressions are skipped here, so they are never persisted or
        /// sent to the debugger. Each spec keeps the entry's Id so results can be matched back to
        /// it.
        /// </summary>
        private List<WatchExpressionSpec> CreateWatchExpressionSpecs() => Watches
            .Where(watch => !string.IsNullOrWhiteSpace(watch.Expression))
            .Select(watch => new WatchExpressionSpec { Id = watch.Id, Expression = watch.Expression })
            .ToList();

        [RelayCommand(CanExecute = nameof(CanAddWatch))]
        private void AddWatch()
        {
            // The input box is cleared even when nothing was added, because AddWatchExpression
            // silently ignores blank and duplicate text.
            AddWatchExpression(WatchExpressionText);
            WatchExpressionText = "";
        }

        public void AddWatchFromVariable(LocalVariableEntry entry)
        {
            // The watch uses the variable's ExpressionPath rather than its display name, so
            // evaluation follows the same access path.
            if (!string.IsNullOrWhiteSpace(entry.ExpressionPath)) AddWatchExpression(entry.ExpressionPath);
        }

        private void AddWatchExpression(string expression)
        {
            expression = expression.Trim();
            if (string.IsNullOrWhiteSpace(expression)) return;
            // The duplicate check ignores case, so adding "Foo.Bar" while "foo.bar" exists adds
            // nothing. It only switches to the Watches view and re-evaluates the existing entries.
            if (Watches.FirstOrDefault(watch => string.Equals(watch.Expression, expression, StringComparison.OrdinalIgnoreCase)) != null)
            {
                DebuggerInspectorView = DebuggerInspectorView.Watches;
                _ = RefreshWatchExpressionsAsync();
                return;
            }
            // The id is a GUID in "N" format, 32 hex digits without hyphens, and it is the key
            // used later to match evaluation results.
            Watches.Add(new WatchExpressionEntry(Guid.NewGuid().ToString("N"), expression));
            DebuggerInspectorView = DebuggerInspectorView.Watches;
            MarkWatchesDirty();
        }

        [RelayCommand]
        private void RemoveWatch(WatchExpressionEntry? entry)
        {
            if (entry == null) return;
            Watches.Remove(entry);
            MarkWatchesDirty();
        }

        [RelayCommand]
        private void ClearWatches()
        {
            if (Watches.Count == 0) return;
            Watches.Clear();
            // Clearing the list leads to a refresh that returns early with no specs, before it
            // takes a new generation. This increment is therefore what makes any evaluation still
            // in flight discard its results.
            Interlocked.Increment(ref _watchEvaluationGeneration);
            MarkWatchesDirty();
        }

        /// <summary>
        /// Prefers the frame of the selected call-stack row when the selection is in range and that
        /// frame index is non-negative. Otherwise it takes the first row with a non-negative
        /// FrameIndex, or returns -1. Example: with nothing selected and rows with FrameIndex -1
        /// then 2, the result is 2.
        /// </summary>
        private int GetSelectedDebugFrameIndex()
        {
            if (SelectedCallStackIndex >= 0 && SelectedCallStackIndex < CallStack.Count)
            {
                var selectedFrameIndex = CallStack[SelectedCallStackIndex].FrameIndex;
                if (selectedFrameIndex >= 0) return selectedFrameIndex;
            }

            return CallStack.FirstOrDefault(entry => entry.FrameIndex >= 0)?.FrameIndex ?? -1;
        }

        /// <summary>
        /// Evaluates every non-blank watch in a single debugger request and applies the results
        /// only if nothing relevant changed during the await. Relevant changes are a newer
        /// generation, a different session, leaving the paused state, or a different selected
        /// frame.
        /// </summary>
        private async Task RefreshWatchExpressionsAsync()
        {
            // The session is captured locally so that comparing it with _debugSession after the
            // await can detect a session that was replaced meanwhile.
            var session = _debugSession;
            if (!IsPaused || session == null)
            {
                foreach (var watch in Watches) watch.MarkInactive(IsRunning);
                return;
            }

            int frameIndex = GetSelectedDebugFrameIndex();
            // With no usable frame, each watch is marked Unavailable without contacting the
            // debugger.
            if (frameIndex < 0)
            {
                foreach (var watch in Watches)
                    watch.ApplyEvaluation(new WatchExpressionEvaluation
                    {
                        Id = watch.Id,
                        Status = WatchExpressionStatus.Unavailable,
                        Error = "No call-stack frame is available."
                    });
                return;
            }

            var specs = CreateWatchExpressionSpecs();
            // Returns before taking a generation, so an empty spec list does not cancel an
            // evaluation that is already running.
            if (specs.Count == 0) return;

            // Each refresh claims a new generation number. Any later refresh or ClearWatches bumps
            // the counter, which is how this call notices it is stale when it resumes.
            var generation = Interlocked.Increment(ref _watchEvaluationGeneration);
            // Blank watches are also put into the evaluating state. They are not in the specs, so
            // they later fall into the no-value error branch below.
            foreach (var watch in Watches) watch.BeginEvaluation();

            IReadOnlyList<WatchExpressionEvaluation> snapshot;
            try
            {
                snapshot = await session.EvaluateWatchesAsync(specs, frameIndex);
            }
            catch (Exception ex)
            {
                // A failure is shown only if this request is still current. Errors from a
                // superseded request are dropped, and a current error puts the same message on
                // every watch.
                if (generation != Volatile.Read(ref _watchEvaluationGeneration) || session != _debugSession || !IsPaused) return;
                foreach (var watch in Watches) watch.ApplyExplicitError(ex.Message);
                return;
            }

            // The frame is also compared, because values evaluated for a frame the user has since
            // moved away from would be shown against the wrong frame.
            if (generation != Volatile.Read(ref _watchEvaluationGeneration) ||
                session != _debugSession || !IsPaused ||
                frameIndex != GetSelectedDebugFrameIndex()) return;

            // Results are indexed by id with ordinal comparison. If the debugger returns the same
            // id twice, the later result wins.
            var byId = new Dictionary<string, WatchExpressionEvaluation>(StringComparer.Ordinal);
            foreach (var result in snapshot) byId[result.Id] = result;
            foreach (var watch in Watches)
            {
                if (byId.TryGetValue(watch.Id, out var result)) watch.ApplyEvaluation(result);
                else watch.ApplyExplicitError("The debugger returned no value for this expression.");
            }
        }

        /// <summary>
        /// Evaluates a single entry with EvaluateExpressionAsync. It is not tied to the generation
        /// counter, so it applies its result without checking for newer requests.
        /// </summary>
        public async Task EvaluateWatchOnceAsync(WatchExpressionEntry entry)
        {
            var session = _debugSession;
            int frameIndex = GetSelectedDebugFrameIndex();
            // Does nothing, and sets no status, unless the debugger is paused with a session and a
            // usable frame.
            if (!IsPaused || session == null || frameIndex < 0) return;
            entry.BeginEvaluation();
            try
            {
                entry.ApplyExplicitValue(await session.EvaluateExpressionAsync(entry.Expression, entry.Expression, frameIndex));
            }
            catch (Exception ex)
            {
                entry.ApplyExplicitError(ex.Message);
            }
        }

        [RelayCommand]
        private void ShowDebuggerVariables() => DebuggerInspectorView = DebuggerInspectorView.Variables;

        [RelayCommand]
        private void ShowDebuggerWatches() => DebuggerInspectorView = DebuggerInspectorView.Watches;

        [RelayCommand]
        private void ShowDebuggerWatchpoints() => DebuggerInspectorView = DebuggerInspectorView.Watchpoints;

        /// <summary>
        /// Creates or updates a watchpoint from a variable. The name is the label, the expression
        /// path is what is watched, and the variable's current value becomes the expected
        /// expression.
        /// </summary>
        public void AddWatchpointFromVariable(LocalVariableEntry entry)
        {
            if (string.IsNullOrWhiteSpace(entry.ExpressionPath)) return;
            AddOrUpdateWatchpoint(
                entry.Name,
                entry.ExpressionPath,
                BuildExpectedExpression(entry));
        }

        [RelayCommand(CanExecute = nameof(CanAddWatchpoint))]
        private void AddWatchpoint()
        {
            // A watchpoint typed by hand has no separate label, so the trimmed expression serves
            // as both name and expression.
            AddOrUpdateWatchpoint(
                WatchpointExpressionText.Trim(),
                WatchpointExpressionText.Trim(),
                WatchpointExpectedValueText.Trim());
            WatchpointExpressionText = "";
            WatchpointExpectedValueText = "";
        }

        [RelayCommand]
        private void RemoveWatchpoint(WatchpointEntry? entry)
        {
            if (entry == null) return;
            // The change handler is detached before removal, so later property changes on the
            // removed entry no longer reach this view model.
            entry.PropertyChanged -= OnWatchpointEntryPropertyChanged;
            Watchpoints.Remove(entry);
            NotifyWatchpointStateChanged();
            MarkWatchpointsDirty();
        }

        /// <summary>
        /// Both the expression and the expected expression are required. An existing watchpoint
        /// with the same expression, ignoring case, gets its expected value replaced and is
        /// re-enabled rather than duplicated. The name only matters for a new entry and falls back
        /// to the expression when blank.
        /// </summary>
        private void AddOrUpdateWatchpoint(string name, string expression, string expectedExpression)
        {
            if (string.IsNullOrWhiteSpace(expression) ||
                string.IsNullOrWhiteSpace(expectedExpression))
            {
                return;
            }

            var existing = Watchpoints.FirstOrDefault(entry =>
                string.Equals(entry.Expression, expression, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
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
                isEnabled: true), true);
        }

        /// <summary>
        /// String variables become a quoted literal, using FullValue and falling back to Value when
        /// FullValue is null. Values of other types are used verbatim.
        /// </summary>
        private static string BuildExpectedExpression(LocalVariableEntry entry)
        {
            if (entry.IsString) return QuoteTelsarenString(entry.FullValue ?? entry.Value);
            return entry.Value;
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes backslash, quote, newline, carriage return,
        /// tab and NUL. Example: a"b followed by a newline becomes "a\"b\n" with the quote and
        /// newline escaped. The builder's capacity of length plus 2 is only an initial size and
        /// grows as escapes are added.
        /// </summary>
        private static string QuoteTelsarenString(string value)
        {
            var builder = new System.Text.StringBuilder(value.Length + 2);
            builder.Append('"');
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    case '\0':
                        builder.Append("\\0");
                        break;
                    default:
                        builder.Append(ch);
                        break;
                }
            }

            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Every hit marker is cleared first, so at most one entry shows a hit. A null hit only
        /// clears, and a hit whose Id matches no entry leaves everything unmarked.
        /// </summary>
        private void ApplyWatchpointHit(Telsaren.DebugProtocol.WatchpointHitInfo? hit)
        {
            foreach (var entry in Watchpoints)
                entry.ClearHitMarker();

            if (hit == null) return;

            var matchedEntry = Watchpoints.FirstOrDefault(entry =>
                string.Equals(entry.Id, hit.Id, StringComparison.Ordinal));
            matchedEntry?.ApplyHit(hit);
        }

        /// <summary>
        /// Raises the solution dirty flag and flags the open editor tab for the file, if any. It
        /// then notifies the breakpoint-dependent properties, rebuilds the list and resyncs the
        /// live session.
        /// </summary>
        private void MarkBreakpointsDirty(string fileName)
        {
            _breakpointsDirty = true;
            UpdateDirtyState();

            var tab = FindOpenItemTab(fileName);
            if (tab != null)
            {
                tab.IsBreakpointDirty = true;
                tab.NotifyBreakpointsChanged();
            }

            // Breakpoint panel indicator
            OnPropertyChanged(nameof(HasAnyBreakpoints));
            OnPropertyChanged(nameof(CanClearAllBreakpoints));
            OnPropertyChanged(nameof(CursorLineHasBreakpoint));
            OnPropertyChanged(nameof(BreakpointToggleHeader));
            // The breakpoint collections are changed in place, so incrementing this version gives
            // bindings a changed value to react to.
            BreakpointLinesVersion++;

            RefreshBreakpointList();
            SyncActiveDebugSessionBreakpoints();
        }

        // ── Breakpoint state for UI ──────────────────────────────

        public bool CursorLineHasBreakpoint
        {
            // An IDE-script tab answers from its own breakpoints. Other tabs resolve a file and
            // line through GetBreakpointToggleTarget and report false when there is none.
            get
            {
                if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
                    return HasIdeScriptBreakpoint(ideScriptTab, CursorLine);

                var toggleTarget = GetBreakpointToggleTarget();
                if (toggleTarget == null) return false;

                return HasBreakpoint(toggleTarget.Value.FileName, toggleTarget.Value.Line);
            }
        }

        public string BreakpointToggleHeader => CursorLineHasBreakpoint ? "Turn Off" : "Turn On";

        public bool CanToggleBreakpoint
        {
            get
            {
                // Toggling is allowed either to remove an existing breakpoint or to add one on an
                // eligible line.
                if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
                    return HasIdeScriptBreakpoint(ideScriptTab, CursorLine) ||
                           IsIdeScriptBreakpointEligibleLine(ideScriptTab, CursorLine);

                var toggleTarget = GetBreakpointToggleTarget();
                if (toggleTarget == null) return false;

                return HasBreakpoint(toggleTarget.Value.FileName, toggleTarget.Value.Line) ||
                       IsBreakpointEligibleLine(toggleTarget.Value.FileName, toggleTarget.Value.Line);
            }
        }

        public bool HasAnyBreakpoints
        {
            get
            {
                // A file can remain in _breakpoints with an empty inner collection, so the inner
                // counts are checked rather than the number of files.
                foreach (var files in _breakpoints.Values)
                    if (files.Count > 0) return true;
                return false;
            }
        }

        public bool CanClearAllBreakpoints
        {
            get
            {
                // An IDE-script tab counts only its own breakpoints. Other tabs also need an open
                // solution.
                if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
                    return ideScriptTab.DebuggerState.Breakpoints.Count > 0;

                return CurrentSolution != null && HasAnyBreakpoints;
            }
        }

        // ── Breakpoint commands ──────────────────────────────────

        [RelayCommand]
        private void ToggleBreakpointMenu()
        {
            if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
            {
                ToggleIdeScriptBreakpoint(ideScriptTab, CursorLine);
                return;
            }

            var toggleTarget = GetBreakpointToggleTarget();
            if (toggleTarget == null) return;

            ToggleBreakpoint(toggleTarget.Value.FileName, toggleTarget.Value.Line);
        }

        /// <summary>
        /// For an item tab, the target is the file's navigation key and the cursor line. For the
        /// debugger tab, the file is the first non-null of DebugCodeSourceKey, DebugCodeFileName
        /// and CurrentPausedFile. Its line is the highlighted line mapped through
        /// GetDebugSourceLine, or the paused line. Any other tab yields null.
        /// </summary>
        private (string FileName, int Line)? GetBreakpointToggleTarget()
        {
            if (ActiveTab is ItemTabViewModel itemTab)
                return (GetSourceNavigationKey(itemTab.SourceFile), CursorLine);

            if (ActiveTab is DebuggerTabViewModel)
            {
                var fileName = DebugCodeSourceKey ?? DebugCodeFileName ?? CurrentPausedFile;
                if (string.IsNullOrWhiteSpace(fileName)) return null;

                var line = DebugHighlightLine.HasValue
                    ? GetDebugSourceLine(DebugHighlightLine.Value)
                    : CurrentPausedLine;
                // A missing or non-positive line means there is nothing to toggle.
                if (line == null || line.Value <= 0) return null;

                return (fileName, line.Value);
            }

            return null;
        }

        [RelayCommand]
        private void ClearAllBreakpoints()
        {
            // On an IDE-script tab only that tab's breakpoints are cleared, and the solution
            // breakpoints stay as they are.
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

            // The file names are copied before clearing, so every open tab that had breakpoints
            // can still be flagged once the dictionary is empty.
            var previouslyAffected = _breakpoints.Keys.ToList();

            _breakpoints.Clear();
            // The debugger's own copy is cleared too, not just the view model's dictionary.
            _debugger.ClearAllBreakpoints();
            _breakpointsDirty = true;
            UpdateDirtyState();

            foreach (var fileName in previouslyAffected)
            {
                var tab = FindOpenItemTab(fileName);
                if (tab != null)
                {
                    tab.IsBreakpointDirty = true;
                    tab.NotifyBreakpointsChanged();
                }
            }

            BreakpointListEntries.Clear();
            OnPropertyChanged(nameof(HasAnyBreakpoints));
            OnPropertyChanged(nameof(CanClearAllBreakpoints));
            OnPropertyChanged(nameof(CursorLineHasBreakpoint));
            OnPropertyChanged(nameof(BreakpointToggleHeader));
            BreakpointLinesVersion++;
            SyncActiveDebugSessionBreakpoints();
        }

        [RelayCommand]
        private void ShowAllBreakpoints()
        {
            RefreshBreakpointList();

            // Select the Breakpoints tab
            SelectedBottomPanelIndex = 3;

            // Expand if collapsed
            if (IsBottomPanelCollapsed)
                IsBottomPanelCollapsed = false;
        }

        private void RefreshBreakpointList()
        {
            RunOrDeferBoundListRebuild(RebuildBreakpointList);
        }

        /// <summary>
        /// The IDE-script path uses the debug tab first, then the active script tab. It lists that
        /// script's breakpoints by line with no member name. The solution path parses each file
        /// and, when a breakpoint falls inside a member, shows its line relative to the member
        /// body.
        /// </summary>
        private void RebuildBreakpointList()
        {
            BreakpointListEntries.Clear();

            var ideScriptTab = _activeIdeScriptDebugTab ?? ActiveTab as IdeScriptTabViewModel;
            if (ideScriptTab != null)
            {
                var fileName = ideScriptTab.SourceName;
                foreach (var (line, text) in ideScriptTab.DebuggerState.Breakpoints
                    .OrderBy(item => item.Key))
                {
                    BreakpointListEntries.Add(new BreakpointListEntry(
                        fileName,
                        null,
                        line,
                        line,
                        text));
                }

                return;
            }

            foreach (var (fileName, breakpointsForFile) in _breakpoints)
            {
                // When the source file cannot be found, nothing is parsed and the entry keeps its
                // absolute line with no member name.
                var sourceFile = FindSourceFile(fileName);
                var parsedFile = sourceFile == null ? null : _debugParser.Parse(sourceFile.Code);

                foreach (var (line, text) in breakpointsForFile.OrderBy(kvp => kvp.Key))
                {
                    var effectiveLine = line;
                    string? memberName = null;

                    if (parsedFile != null)
                    {
                        foreach (var member in parsedFile.Members)
                        {
                            // The first member whose opener-to-closer range contains the line is
                            // used.
                            if (line >= member.OpenerLine && line <= member.CloserLine)
                            {
                                // The line is made relative to the body start and clamped to at
                                // least 1. Example: body starting at 10 and breakpoint at 12 gives
                                // 3; a breakpoint at 8 gives -1, clamped to 1.
                                effectiveLine = Math.Max(1, line - member.GetBodyStartLine() + 1);
                                memberName = member.Name;
                                break;
                            }
                        }
                    }

                    BreakpointListEntries.Add(new BreakpointListEntry(
                        fileName, memberName, effectiveLine, line, text));
                }
            }
        }

        /// <summary>
        /// Runs the update inline when already on the UI thread or when no Avalonia application
        /// lifetime exists. Otherwise it posts the update to the UI thread, so the caller continues
        /// before it runs.
        /// </summary>
        private static void ApplyRunUiState(Action apply)
        {
            if (Dispatcher.UIThread.CheckAccess() ||
                global::Avalonia.Application.Current?.ApplicationLifetime == null)
            {
                apply();
                return;
            }

            Dispatcher.UIThread.Post(apply);
        }

        [RelayCommand]
        private async Task RunAllTestsActiveProjectAsync()
        {
            if (ActiveProject == null) return;
            await RunTestsAsync([ActiveProject]);
        }

        [RelayCommand]
        private async Task RunAllTestsSolutionAsync()
        {
            if (CurrentSolution == null) return;
            await RunTestsAsync(CurrentSolution.Projects.ToArray());
        }

        /// <summary>
        /// Stops if project editor edits cannot be flushed. For a test-scope source file, it
        /// recompiles, refreshes discovery and runs only that file's tests. For any other node, the
        /// selector stays null and the whole project runs.
        /// </summary>
        internal async Task RunTestsForNavigatorNodeAsync(NavigatorNodeViewModel node, bool debug)
        {
            if (!FlushProjectEditorEdits()) return;
            if (CurrentSolution == null || node.Project == null) return;

            var project = node.Project;
            IReadOnlyList<string>? selector = null;
            var source = node.SourceFile;
            if (source != null && source.BuildScope == SourceBuildScope.Test)
            {
                FlushAllEdits();
                // Passing CancellationToken.None means this compile cannot be cancelled from here.
                var snapshot = await CompileTestsRevisionSafeAsync(CurrentSolution, project, CancellationToken.None);
                if (snapshot.Manifest is not null)
                    TestExplorer.UpdateDiscovery(snapshot.Manifest);
                selector = [.. TestExplorer.GetDescriptors(project.Id, source.Id)
                    .Select(descriptor => descriptor.StableId)];
                // A debug run is limited to the first test in the file.
                if (debug && selector.Count > 1)
                    selector = [selector[0]]; // Only one session can own the debugger.
            }
            // A null selector means no filter, which RunTestsAsync receives as null.
            var filter = selector is null
                ? null
                : new Dictionary<string, IReadOnlyList<string>> { [project.Id] = selector };
            await RunTestsAsync([project], filter, debug: debug);
        }

        [RelayCommand]
        private async Task RunSelectedTestAsync()
        {
            var descriptor = TestExplorer.SelectedNode?.Descriptor;
            if (descriptor == null || CurrentSolution == null) return;
            var project = CurrentSolution.Projects.FirstOrDefault(candidate => candidate.Id == descriptor.ProjectId);
            if (project == null) return;
            await RunTestsAsync([project], new Dictionary<string, IReadOnlyList<string>>
            {
                [project.Id] = [descriptor.StableId]
            });
        }

        [RelayCommand]
        private async Task RerunFailedTestsAsync()
        {
            if (CurrentSolution == null) return;
            // Failed ids are resolved back to descriptors, and ids that no longer resolve are
            // dropped. The rest are grouped into a project-to-stable-ids map, and only solution
            // projects present in that map are run.
            var ids = TestExplorer.FailedTestIds;
            if (ids.Count == 0)
            {
                StatusText = "There are no failed tests to rerun.";
                FocusTestExplorer();
                return;
            }
            var byProject = ids
                .Select(id => TestExplorer.FindDescriptor(id))
                .Where(descriptor => descriptor != null)
                .Cast<TestDescriptor>()
                .GroupBy(descriptor => descriptor.ProjectId)
                .ToDictionary(group => group.Key, group => (IReadOnlyList<string>)group
                    .Select(descriptor => descriptor.StableId).ToArray());
            var projects = CurrentSolution.Projects.Where(project => byProject.ContainsKey(project.Id)).ToArray();
            await RunTestsAsync(projects, byProject);
        }

        [RelayCommand]
        private async Task RunTestAtCaretAsync()
        {
            // The caret lookup is awaited first, and both an unresolved test and a missing
            // solution lead to the same status message.
            var descriptor = await ResolveTestAtCaretAsync();
            if (descriptor == null || CurrentSolution == null)
            {
                StatusText = "No discovered test is at the caret.";
                FocusTestExplorer();
                return;
            }
            var project = CurrentSolution.Projects.First(candidate => candidate.Id == descriptor.ProjectId);
            await RunTestsAsync([project], new Dictionary<string, IReadOnlyList<string>>
            {
                [project.Id] = [descriptor.StableId]
            });
        }
    }
}
