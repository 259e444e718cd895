/*
 * Reacts to source-file property changes by refreshing whatever depends on them: open designer
 * tabs, test-explorer staleness, the navigator, tab identities and git change state. It also runs
 * a crash-recovery checkpoint timer whose callback hops to the UI thread before saving. It answers
 * the editor's margin queries for errors, warnings, diagnostics and breakpoints. Breakpoints live
 * in `_breakpoints` as a map from file key to a map of 1-based line to an optional condition, and
 * every change is mirrored into `_debugger` and marked dirty. After text edits the breakpoints are
 * remapped, and snapshots add runtime alias keys for the active debug session. Run sessions are
 * tracked by id so output from a superseded run is dropped.
 */
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>Handles document-dirty transitions without scanning the entire source graph.</summary>
    private void OnSourceFileDirtyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // While a navigator transfer is being applied, every reaction below is skipped, including
        // the dirty-state and git refreshes.
        if (_applyingNavigatorTransfer)
            return;

        // When a mobile page tab is open, only a pending flag is recorded here; no metadata is
        // refreshed in this method.
        if (sender is SourceFile
            && e.PropertyName is "Code" or "Name" or "Kind" or "Namespace" or "ParentModule" or "ParentModuleId" or "BuildScope")
        {
            if (OpenTabs.OfType<ItemTabViewModel>().Any(tab => tab.IsMobilePageFile))
                _editorSourceMetadataRefreshPending = true;
        }

        // A web container's layout, code or name feeds other web designers, so each other open web
        // designer tab reloads. The container's own tab is excluded by reference.
        if (sender is SourceFile containerSource
            && containerSource.Kind == SourceKind.WebContainer
            && e.PropertyName is "Layout" or "Code" or "Name")
        {
            foreach (var tab in OpenTabs.OfType<ItemTabViewModel>()
                .Where(tab => tab.IsWebDesignerFile && !ReferenceEquals(tab.SourceFile, containerSource)))
            {
                tab.WebDesigner?.Load();
            }
        }

        // Two kinds of change refresh navigation definitions in the other web designer tabs: a
        // navigation bar's layout or name, and a class's name, namespace or module.
        if (sender is SourceFile navigationSource
            && ((navigationSource.Kind == SourceKind.NavigationBar
                && e.PropertyName is "Layout" or "Name")
                || (navigationSource.Kind == SourceKind.Class
                    && e.PropertyName is "Name" or "Namespace" or "ParentModule" or "ParentModuleId")))
        {
            foreach (var tab in OpenTabs.OfType<ItemTabViewModel>()
                .Where(tab => tab.IsWebDesignerFile && !ReferenceEquals(tab.SourceFile, navigationSource)))
            {
                tab.WebDesigner?.RefreshNavigationDefinitions();
            }
        }

        // Test results go stale for the project holding the source. If no project contains it,
        // every project in the open solution is marked stale instead.
        if (sender is SourceFile sf
            && e.PropertyName is "Code" or "Name" or "Layout"
                or "Folder" or "BuildScope" or "Namespace" or "ParentModule"
                or "ParentModuleId")
        {
            var changedProject = FindProjectContainingSource(sf);
            if (changedProject != null)
                TestExplorer.MarkProjectStale(changedProject.Id);
            else if (CurrentSolution != null)
            {
                foreach (var p in CurrentSolution.Projects)
                    TestExplorer.MarkProjectStale(p.Id);
            }
        }

        // Dirty-flag changes update the aggregate dirty state and re-derive open tab identities.
        if (e.PropertyName == "IsDirty")
        {
            UpdateDirtyState();
            RefreshOpenTabIdentities();
        }

        // A changed Build Scope moves the source between Shared Code and
        // the application navigator, so the visible tree must be rebuilt.
        if (e.PropertyName == "BuildScope")
            RebuildNavigator(true);
        // Identity-bearing properties can change how a tab is identified, so tab identities are
        // refreshed without touching dirty state.
        if (e.PropertyName is "Name" or "Namespace" or "ParentModule" or "ParentModuleId")
            RefreshOpenTabIdentities();

        // Notify preview about Layout changes for designer files.
        if (e.PropertyName == "Layout" && sender is SourceFile layoutFile
            && layoutFile.Kind is SourceKind.WebPage or SourceKind.Window or SourceKind.MobilePage)
        {
            // Only layouts of web pages, windows and mobile pages are forwarded to the preview
            // listeners, if any are attached.
            DesignerPreviewSourceChanged?.Invoke(layoutFile);
        }

        // Refresh project library items in other open designers of the same kind.
        if (e.PropertyName == "Layout" && sender is SourceFile savedFile
            && savedFile.Kind is SourceKind.WebPage or SourceKind.WebContainer)
        {
            // Only designers of the same kind as the changed file refresh their project library,
            // and the file's own tab is skipped.
            foreach (var tab in OpenTabs.OfType<ItemTabViewModel>()
                .Where(tab => tab.SourceFile.Kind == savedFile.Kind && !ReferenceEquals(tab.SourceFile, savedFile)))
            {
                tab.RefreshProjectLibrary();
            }
        }

        // Every property except IsDirty and DocumentVersion triggers a git state refresh,
        // including properties not handled above.
        if (e.PropertyName is not nameof(SourceFile.IsDirty) and not nameof(SourceFile.DocumentVersion))
            BeginRefreshGitChangeState(true);
    }

    /// <summary>
    /// Activity is recorded only while a solution is open and has recoverable changes. Each call
    /// re-arms the timer, which restarts its countdown.
    /// </summary>
    private void NotifyRecoveryActivity()
    {
        if (CurrentSolution is null || !HasRecoverableChanges())
            return;

        _hasRecoveryActivity = true;
        UpdateRecoveryTimer();
    }

    /// <summary>
    /// Stops the timer without disposing it and starts a fresh recovery id, so later checkpoints
    /// are written under the new session id.
    /// </summary>
    private void ResetRecoverySession()
    {
        StopRecoveryTimer();
        _hasRecoveryActivity = false;
        _recoveryId = CrashRecoveryService.CreateRecoveryId();
    }

    private void UpdateRecoveryTimer()
    {
        if (!_crashRecoveryEnabled || !_hasRecoveryActivity)
        {
            StopRecoveryTimer();
            return;
        }

        // The timer is created lazily in a disarmed state. `Change` then restarts it with the
        // checkpoint interval as both due time and period, so a burst of activity keeps pushing
        // the first checkpoint back.
        _recoveryTimer ??= new Timer(OnRecoveryTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        _recoveryTimer.Change(RecoveryCheckpointIntervalMs, RecoveryCheckpointIntervalMs);
    }

    private void StopRecoveryTimer()
    {
        // Disarms the timer but keeps the instance for reuse by UpdateRecoveryTimer.
        _recoveryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void OnRecoveryTimerElapsed(object? state)
    {
        // Timer callbacks run on a thread-pool thread, and the checkpoint reads editor and
        // solution state, so the work is posted to the UI thread.
        Dispatcher.UIThread.Post(TryWriteRecoveryCheckpoint);
    }

    private void TryWriteRecoveryCheckpoint()
    {
        // The conditions are re-checked because state can change between the timer tick and the
        // posted delegate running. When nothing is recoverable any more, the existing checkpoint
        // is cleared.
        if (_disposed || !_crashRecoveryEnabled || !_hasRecoveryActivity || CurrentSolution is null)
            return;

        if (!HasRecoverableChanges())
        {
            ClearRecoveryCheckpoint();
            return;
        }

        try
        {
            // Pending editor edits, breakpoints, watchpoints and watches are pushed into the
            // solution first, so the checkpoint reflects what the user currently sees.
            FlushAllEdits();
            SyncBreakpointsToSolution();
            SyncWatchpointsToSolution();
            SyncWatchesToSolution();

            var dirtyIds = CrashRecoveryService.CollectDirtySourceIds(CurrentSolution);
            CrashRecoveryService.SaveCheckpoint(
                _recoveryId, CurrentSolution, dirtyIds, _structureDirty, _breakpointsDirty);
        }
        catch
        {
            // Recovery checkpoints must never interrupt editing.
        }
    }
    /// <summary>
    /// A file with no entry in `_errorLines` has no error lines. Key matching follows that
    /// dictionary's comparer.
    /// </summary>
    public bool HasErrorLine(string fileName, int line)
    {
        return _errorLines.TryGetValue(fileName, out var lines) && lines.Contains(line);
    }

    /// <summary>
    /// The SourceFile overloads convert to the navigation key, which is the same key the breakpoint
    /// map uses.
    /// </summary>
    internal bool HasErrorLine(SourceFile sourceFile, int line)
    {
        return HasErrorLine(GetSourceNavigationKey(sourceFile), line);
    }

    public bool HasWarningLine(string fileName, int line)
    {
        return _warningLines.TryGetValue(fileName, out var lines) && lines.Contains(line);
    }

    internal bool HasWarningLine(SourceFile sourceFile, int line)
    {
        return HasWarningLine(GetSourceNavigationKey(sourceFile), line);
    }

    /// <summary>
    /// Returns the compilation diagnostic message(s) at the given 1-based line in the specified file.
    /// </summary>
    public string? GetDiagnosticMessage(string fileName, int line)
    {
        var msgs = new List<string>();
        foreach (var issue in AnalysisErrors)
        {
            if (issue.Line == line && string.Equals(issue.File, fileName, StringComparison.OrdinalIgnoreCase))
                msgs.Add(issue.Message);
        }
        return msgs.Count > 0 ? string.Join("\n", msgs) : null;
    }

    internal string? GetDiagnosticMessage(SourceFile sourceFile, int line)
    {
        return GetDiagnosticMessage(GetSourceNavigationKey(sourceFile), line);
    }

    /// <summary>
    /// Lines outside 1..LineCount are rejected before the document is asked for the line, and
    /// eligibility is then judged on that line's text alone.
    /// </summary>
    internal bool IsIdeScriptBreakpointEligibleLine(IdeScriptTabViewModel script, int line)
    {
        ArgumentNullException.ThrowIfNull(script);
        if (line <= 0 || line > script.Document.LineCount)
            return false;

        var documentLine = script.Document.GetLineByNumber(line);
        return BreakpointLineEligibility.IsEligible(
            script.Document.GetText(documentLine.Offset, documentLine.Length).AsSpan());
    }

    internal bool HasIdeScriptBreakpoint(IdeScriptTabViewModel script, int line)
    {
        // Script breakpoints are kept per script in its debugger state, keyed by line. A null
        // value means the breakpoint has no condition.
        return script.DebuggerState.Breakpoints.ContainsKey(line);
    }

    internal bool HasIdeScriptBreakpointCondition(IdeScriptTabViewModel script, int line)
    {
        return script.DebuggerState.Breakpoints.TryGetValue(line, out var condition)
            && condition is not null;
    }

    internal string? GetIdeScriptBreakpointCondition(IdeScriptTabViewModel script, int line)
    {
        return script.DebuggerState.Breakpoints.TryGetValue(line, out var condition)
            ? condition
            : null;
    }

    internal void ToggleIdeScriptBreakpoint(IdeScriptTabViewModel script, int line)
    {
        // Removing a breakpoint is always allowed, even on a line that is no longer eligible;
        // adding one requires an eligible line.
        if (!HasIdeScriptBreakpoint(script, line) && !IsIdeScriptBreakpointEligibleLine(script, line))
            return;

        // A failed Remove means no breakpoint existed, so one is added without a condition.
        if (!script.DebuggerState.Breakpoints.Remove(line))
            script.DebuggerState.Breakpoints[line] = null;

        OnIdeScriptBreakpointsChanged(script);
    }

    internal void SetIdeScriptBreakpointCondition(IdeScriptTabViewModel script, int line, string? condition)
    {
        // Conditions attach only to existing breakpoints. A blank condition clears to null and
        // others are trimmed before the script is notified.
        if (!script.DebuggerState.Breakpoints.ContainsKey(line))
            return;

        script.DebuggerState.Breakpoints[line] = string.IsNullOrWhiteSpace(condition)
            ? null
            : condition.Trim();
        OnIdeScriptBreakpointsChanged(script);
    }

    private void OnIdeScriptBreakpointsChanged(IdeScriptTabViewModel script)
    {
        script.NotifyDebuggerStateChanged();
    }

    public bool HasBreakpoint(string fileName, int line)
    {
        // True only when the file has an entry and that entry contains the line.
        return _breakpoints.TryGetValue(fileName, out var lines) && lines.ContainsKey(line);
    }

    internal bool IsBreakpointEligibleLine(string fileName, int line)
    {
        // With no open solution, any positive line in a named file is accepted, because there is
        // nothing to check it against.
        if (string.IsNullOrWhiteSpace(fileName) || line <= 0)
            return false;
        if (CurrentSolution is null)
            return true;

        var sourceFile = FindSourceFile(fileName);
        // The source must be found and its line must pass the text check. If the parser yields
        // nothing, the text check alone decides.
        if (sourceFile is null || !BreakpointLineEligibility.IsEligible(sourceFile.Code, line))
            return false;

        var parsed = _debugParser.Parse(sourceFile.Code);
        if (parsed is null)
            return true;

        // With a parse available, the line must lie inside the body of at least one member.
        return parsed.Members.Any(member => IsBreakpointEligibleMemberLine(member, line));
    }

    private static bool IsBreakpointEligibleMemberLine(MemberInfo member, int line)
    {
        // Abstract members have no body and never accept breakpoints.
        if (member.IsAbstract)
            return false;

        // For computed properties, the getter body is checked, and the setter body only when a
        // setter exists.
        if (member is ComputedPropertyMemberInfo property)
        {
            return IsLineInsideBody(line, property.GetterBodyStartLine, property.GetterCloserLine)
                || (property.HasSetter
                    && IsLineInsideBody(line, property.SetterBodyStartLine, property.SetterCloserLine));
        }

        // Other members qualify only for constructors, destructors, subs, functions and events.
        // The range runs from the body start up to but excluding the closer line.
        return member.Kind is MemberKind.Constructor or MemberKind.Destructor or MemberKind.Sub or MemberKind.Function or MemberKind.Event
            && line >= member.GetBodyStartLine()
            && line < member.CloserLine;
    }

    private static bool IsLineInsideBody(int line, int bodyStartLine, int closerLine)
    {
        return bodyStartLine > 0
            && closerLine > bodyStartLine
            && line >= bodyStartLine
            && line < closerLine;
    }

    /// <summary>Returns true if a breakpoint at the given line has an active condition.</summary>
    public bool HasBreakpointCondition(string fileName, int line)
    {
        // A breakpoint stored with a null condition is unconditional and returns false here.
        return _breakpoints.TryGetValue(fileName, out var lines)
            && lines.TryGetValue(line, out var cond)
            && cond is not null;
    }

    public string? GetBreakpointCondition(string fileName, int line)
    {
        if (_breakpoints.TryGetValue(fileName, out var lines) && lines.TryGetValue(line, out var condition))
            return condition;
        return null;
    }

    public void SetBreakpointCondition(string fileName, int line, string? condition)
    {
        // Only lines that already hold a breakpoint take a condition. The stored value is null for
        // blank input, then the debugger is updated and the file is marked dirty.
        if (_breakpoints.TryGetValue(fileName, out var lines) && lines.ContainsKey(line))
        {
            lines[line] = string.IsNullOrWhiteSpace(condition) ? null : condition;
            _debugger.SetBreakpointCondition(fileName, line, condition);
            MarkBreakpointsDirty(fileName);
        }
    }

    public void ToggleBreakpoint(string fileName, int line)
    {
        // As with script breakpoints, removal is always possible and addition needs an eligible
        // line.
        if (!HasBreakpoint(fileName, line) && !IsBreakpointEligibleLine(fileName, line))
            return;

        // The per-file map is created on demand. Removing the last breakpoint leaves an empty map
        // in place rather than deleting the file entry.
        if (!_breakpoints.TryGetValue(fileName, out var lines))
        {
            lines = new Dictionary<int, string?>();
            _breakpoints[fileName] = lines;
        }
        if (lines.ContainsKey(line))
        {
            lines.Remove(line);
            _debugger.RemoveBreakpoint(fileName, line);
        }
        else
        {
            lines[line] = null;
            _debugger.AddBreakpoint(fileName, line);
        }
        MarkBreakpointsDirty(fileName);
    }

    /// <summary>Indicates whether any breakpoints are set for the supplied source.</summary>
    internal bool HasBreakpointsForSource(SourceFile sourceFile)
    {
        ArgumentNullException.ThrowIfNull(sourceFile);
        var navigationKey = GetSourceNavigationKey(sourceFile);
        // The count check is needed because a file entry can exist but be empty after its last
        // breakpoint was toggled off.
        return _breakpoints.TryGetValue(navigationKey, out var lines) && lines.Count > 0;
    }

    /// <summary>Moves existing breakpoints after a text edit without adding new breakpoints from structural edits.</summary>
    internal void ReconcileBreakpointsAfterEditorChange(
        SourceFile sourceFile,
        int bodyStartSourceLine,
        string oldBodyText,
        string newBodyText,
        int offset,
        int removalLength,
        int insertionLength)
    {
        // Inconsistent edit arguments leave breakpoints untouched. The new length must equal old
        // length minus removed plus inserted; for example, 100 − 5 + 3 = 98.
        if (bodyStartSourceLine <= 0 || offset < 0 || removalLength < 0 || insertionLength < 0)
            return;
        if (offset + removalLength > oldBodyText.Length)
            return;
        if (newBodyText.Length != oldBodyText.Length - removalLength + insertionLength)
            return;

        var navigationKey = GetSourceNavigationKey(sourceFile);
        if (!_breakpoints.TryGetValue(navigationKey, out var originalLines) || originalLines.Count == 0)
            return;

        // Line starts of both body texts drive the mapping. `oldEndSourceLine` is the source line
        // of the last old body line, and `lineDelta` shifts breakpoints below the body.
        var oldStarts = GetTextLineStartOffsets(oldBodyText);
        var newStarts = GetTextLineStartOffsets(newBodyText);
        var oldEndSourceLine = bodyStartSourceLine + oldStarts.Count - 1;
        var lineDelta = newStarts.Count - oldStarts.Count;
        var removalEnd = offset + removalLength;
        var updated = new Dictionary<int, string?>();

        // Breakpoints are processed in ascending line order, so when two map to the same line,
        // TryAdd keeps the one that came first.
        foreach (var (sourceLine, condition) in originalLines.OrderBy(entry => entry.Key))
        {
            var mappedLine = sourceLine;
            // Breakpoints inside the edited body are mapped through character offsets. Those above
            // the body stay put, and those below shift by `lineDelta`.
            if (sourceLine >= bodyStartSourceLine && sourceLine <= oldEndSourceLine)
            {
                var oldIndex = sourceLine - bodyStartSourceLine;
                var oldLineStart = oldStarts[oldIndex];
                var nextLineStart = oldIndex + 1 < oldStarts.Count ? oldStarts[oldIndex + 1] : (int?)null;
                if (WasBreakpointLineDeleted(oldBodyText, oldLineStart, nextLineStart, offset, removalEnd, insertionLength))
                    continue;

                // A line starting before the edit keeps its offset. One starting exactly at the
                // edit moves past the inserted text to where its original content now begins.
                // Later lines shift by inserted minus removed. Example: start 20, offset 20, four
                // characters inserted gives 24.
                var newLineStart = oldLineStart < offset
                    ? oldLineStart
                    : oldLineStart == offset
                        ? offset + insertionLength
                        : oldLineStart + insertionLength - removalLength;
                // GetTextLineIndex then turns the clamped offset into the index of the new line
                // containing it.
                newLineStart = Math.Clamp(newLineStart, 0, newBodyText.Length);
                var newIndex = GetTextLineIndex(newStarts, newLineStart);
                // A breakpoint whose new line no longer passes the text check is dropped rather
                // than moved.
                if (!IsBreakpointEligibleTextLine(newBodyText, newStarts, newIndex))
                    continue;
                mappedLine = bodyStartSourceLine + newIndex;
            }
            else if (sourceLine > oldEndSourceLine)
            {
                mappedLine += lineDelta;
            }

            if (mappedLine > 0)
                updated.TryAdd(mappedLine, condition);
        }

        // An identical result returns early, so the debugger is not rebuilt and breakpoints are
        // not marked dirty.
        if (originalLines.Count == updated.Count
            && originalLines.All(entry => updated.TryGetValue(entry.Key, out var value) && value == entry.Value))
        {
            return;
        }

        if (updated.Count == 0)
            _breakpoints.Remove(navigationKey);
        else
            _breakpoints[navigationKey] = updated;

        // The debugger is rebuilt wholesale from the model rather than moving individual entries.
        RebuildInProcessDebuggerBreakpoints();
        MarkBreakpointsDirty(navigationKey);
    }

    private static bool WasBreakpointLineDeleted(
        string oldText,
        int lineStart,
        int? nextLineStart,
        int removalStart,
        int removalEnd,
        int insertionLength)
    {
        // A line counts as deleted when its start lies strictly inside the removal, meaning its
        // preceding newline was removed, or when the removal starts at the line and reaches the
        // next line's start. Example: in "a\nb\nc", removing offset 1 length 2 deletes the line at
        // offset 2.
        if (removalEnd <= removalStart)
            return false;
        if (lineStart > removalStart && lineStart < removalEnd)
            return true;
        if (lineStart != removalStart)
            return false;
        if (nextLineStart.HasValue)
            return removalEnd >= nextLineStart.Value;
        // The last line has no next start, so it counts as deleted only when nothing is inserted
        // and the removal runs to the end of a non-empty remainder.
        return insertionLength == 0 && lineStart < oldText.Length && removalEnd >= oldText.Length;
    }

    private static bool IsBreakpointEligibleTextLine(string text, IReadOnlyList<int> lineStarts, int lineIndex)
    {
        var lineStart = lineStarts[lineIndex];
        var lineEnd = GetTextLineContentEnd(text, lineStarts, lineIndex);
        return BreakpointLineEligibility.IsEligible(text.AsSpan(lineStart, lineEnd - lineStart));
    }

    private static int GetTextLineContentEnd(string text, IReadOnlyList<int> lineStarts, int lineIndex)
    {
        var end = lineIndex + 1 < lineStarts.Count ? lineStarts[lineIndex + 1] : text.Length;
        // Trailing '\r' and '\n' are trimmed so eligibility sees the line without its terminator,
        // which also handles "\r\n".
        while (end > lineStarts[lineIndex] && text[end - 1] is '\n' or '\r')
            end--;
        return end;
    }

    private static List<int> GetTextLineStartOffsets(string text)
    {
        // Only '\n' splits lines. Empty text yields [0], and a trailing newline adds a final start
        // equal to the text length.
        var offsets = new List<int> { 0 };
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\n')
                offsets.Add(index + 1);
        }
        return offsets;
    }

    private static int GetTextLineIndex(IReadOnlyList<int> lineStarts, int offset)
    {
        int low = 0;
        int high = lineStarts.Count - 1;
        while (low <= high)
        {
            // The binary search ends with `high` at the last line start that is ≤ offset. Example:
            // starts [0,2,4] and offset 3 give 1. The Max handles offsets before the first start.
            var mid = low + (high - low) / 2;
            if (lineStarts[mid] <= offset)
                low = mid + 1;
            else
                high = mid - 1;
        }
        return Math.Max(0, high);
    }

    /// <summary>Synchronizes the in-process debugger from the workspace-owned breakpoint model.</summary>
    private void RebuildInProcessDebuggerBreakpoints()
    {
        // After clearing, the debugger holds only the snapshot: eligible lines plus their alias
        // keys.
        _debugger.ClearAllBreakpoints();
        foreach (var ((fileName, line), info) in CreateBreakpointSnapshot())
            _debugger.AddBreakpoint(fileName, line, info.Condition);
    }

    /// <summary>Creates a stable breakpoint snapshot keyed by normalized 1-based source line numbers.</summary>
    internal Dictionary<(string File, int Line), BreakpointInfo> CreateBreakpointSnapshot()
    {
        var snapshot = new Dictionary<(string File, int Line), BreakpointInfo>();
        foreach (var (fileName, lines) in _breakpoints)
        {
            foreach (var (line, condition) in lines)
            {
                // Ineligible breakpoints stay in `_breakpoints` but are left out of the snapshot,
                // so they can become active again if the line turns eligible.
                if (!IsBreakpointEligibleLine(fileName, line))
                    continue;

                snapshot[(fileName, line)] = new BreakpointInfo { Condition = condition };
                // Each breakpoint is also entered under its alias keys with the same condition. A
                // later write to the same key overwrites an earlier one.
                foreach (var alias in ResolveBreakpointFileAliases(fileName))
                    snapshot[(alias, line)] = new BreakpointInfo { Condition = condition };
                foreach (var alias in ResolveWorkerBreakpointAliases(fileName))
                    snapshot[(alias, line)] = new BreakpointInfo { Condition = condition };
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Resolves legacy plain file names to compiled dependency-qualified runtime keys.
    /// Ambiguous aliases are intentionally rejected so the user explicitly selects the
    /// source that should receive the breakpoint.
    /// </summary>
    private IEnumerable<string> ResolveBreakpointFileAliases(string fileName)
    {
        // Aliases are needed only when the last compiled sources are known and the file name is
        // not already one of their keys.
        if (_latestRawSources is not { } sources || sources.ContainsKey(fileName))
            yield break;

        // Keys match when the text after their last '.' equals the name, ignoring case. Two
        // matches are enough to show ambiguity, and only a single match yields an alias.
        var aliases = sources.Keys
            .Where(sourceKey => GetSourceShortName(sourceKey).Equals(fileName, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToList();
        if (aliases.Count == 1)
            yield return aliases[0];
    }

    /// <summary>
    /// Editor Shared Code keys remain stable across editor Run and background workers. Worker
    /// runtimes compile the same Task/trigger closure with their own dependency-qualified keys.
    /// </summary>
    private IEnumerable<string> ResolveWorkerBreakpointAliases(string fileName)
    {
        // Worker aliases apply only to plain keys of Shared Code sources; an already qualified key
        // is skipped.
        if (CurrentSolution is null || ApplicationProject is null)
            yield break;

        if (CompilationSourceMapper.TryParseQualifiedProjectSource(fileName, out _, out _))
            yield break;

        var sourceFile = FindSourceFile(fileName);
        if (sourceFile is null || !CurrentSolution.SharedCode.Contains(sourceFile))
            yield break;

        foreach (var workerProjectId in ApplicationProject.BuildSettings.WorkerProjectIds)
        {
            // A worker id listed in the build settings yields an alias only if the solution has a
            // Worker project with that id, compared ignoring case.
            if (!CurrentSolution.Projects.Any(project => project.Type == ProjectType.Worker
                && project.Id.Equals(workerProjectId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            yield return CompilationSourceMapper.QualifyProjectSource(workerProjectId, fileName);
        }
    }

    private string ResolveRuntimeSourceFileKey(string fileName)
        => ResolveBreakpointFileAliases(fileName).FirstOrDefault() ?? fileName;

    private static string GetSourceShortName(string sourceKey)
    {
        // Example: "A.B.Main" gives "Main", and a key without a dot is returned whole.
        var dotIndex = sourceKey.LastIndexOf('.');
        return dotIndex >= 0 ? sourceKey[(dotIndex + 1)..] : sourceKey;
    }

    private int BeginRunSession()
    {
        // The atomic increment gives each run a distinct id, and the volatile write publishes it
        // as the active run.
        var runSessionId = Interlocked.Increment(ref _nextRunSessionId);
        Volatile.Write(ref _activeRunSessionId, runSessionId);
        return runSessionId;
    }

    private bool IsActiveRunSession(int runSessionId)
        => !_disposed
            && runSessionId != 0
            && Volatile.Read(ref _activeRunSessionId) == runSessionId;

    private void EndRunSession(int runSessionId)
    {
        // The active id is cleared only if it still matches, so ending an old run cannot cancel a
        // newer one.
        if (Volatile.Read(ref _activeRunSessionId) == runSessionId)
            Volatile.Write(ref _activeRunSessionId, 0);
    }

    private RunOutputBatcher CreateRunOutputBatcher(int runSessionId)
        => new(
            action => { Dispatcher.UIThread.Post(action, DispatcherPriority.Background); },
            (text, kind) =>
            {
                switch (kind)
                {
                    case RunOutputKind.Standard:
                        WriteTerminalOutput?.Invoke(text);
                        break;
                    case RunOutputKind.Error:
                        WriteTerminalError?.Invoke(text);
                        break;
                    case RunOutputKind.OperatingSystemMessage:
                        WriteTerminalOperatingSystemMessage?.Invoke(text);
                        break;
                    default:
                        // Output kinds other than the three handled ones throw.
                        throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
                }
            },
            () => IsActiveRunSession(runSessionId),
            2_097_152,
            65_536);

    private (string FileName, int Line)? ConsumePendingRunToCursor()
    {
        // A negative line means no run-to-cursor request is pending.
        if (_pendingRunToCursorLine < 0)
            return null;

        // The request is consumed once: its file is resolved to the runtime key and both fields
        // are reset.
        var pending = (ResolveRuntimeSourceFileKey(_pendingRunToCursorFile), _pendingRunToCursorLine);
        _pendingRunToCursorLine = -1;
        _pendingRunToCursorFile = "";
        return pending;
    }

    private void SyncActiveDebugSessionBreakpoints()
    {
        // While an IDE script tab is being debugged, the session receives that script's
        // breakpoints and its break-on-exception setting instead of the workspace's.
        if (_activeIdeScriptDebugTab is { } script)
        {
            _debugSession?.SyncBreakpoints(CreateIdeScriptBreakpointSnapshot(script), script.DebuggerState.BreakOnException);
            return;
        }

        _debugSession?.SyncBreakpoints(CreateBreakpointSnapshot(), BreakOnException);
    }

    private void SyncActiveDebugSessionWatchpoints()
        => _debugSession?.SyncWatchpoints(CreateWatchpointSpecs());

    private List<WatchpointSpec> CreateWatchpointSpecs()
        => Watchpoints
            .Where(watchpoint => !string.IsNullOrWhiteSpace(watchpoint.Expression)
                && !string.IsNullOrWhiteSpace(watchpoint.ExpectedExpression))
            .Select(watchpoint => watchpoint.ToSpec())
            .ToList();

    private void AddWatchpointEntry(WatchpointEntry entry, bool markDirty)
    {
        // The handler is attached before the entry joins the list. `markDirty` lets callers add
        // entries without flagging watchpoints as changed.
        entry.PropertyChanged += OnWatchpointEntryPropertyChanged;
        Watchpoints.Add(entry);
        NotifyWatchpointStateChanged();
        if (markDirty)
            MarkWatchpointsDirty();
    }

    private void OnWatchpointEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Last value, last type and last-hit changes are runtime results and do not count as
        // edits. Any other property change marks watchpoints dirty.
        if (e.PropertyName is nameof(WatchpointEntry.LastValue)
            or nameof(WatchpointEntry.LastType)
            or nameof(WatchpointEntry.IsLastHit))
        {
            return;
        }

        MarkWatchpointsDirty();
    }
}
