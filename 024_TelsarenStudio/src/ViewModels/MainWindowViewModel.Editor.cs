/*
 * Backs the main window's editor and debugger panes: it writes crash-recovery checkpoints, answers
 * per-line diagnostic and breakpoint queries, and keeps breakpoints, watchpoints and watch
 * expressions in step with the in-process debugger and any live debug session. Solution
 * breakpoints live in _breakpoints, keyed by source navigation key, then by 1-based line, with a
 * nullable condition. Each change to that map is followed by an update to _debugger and a dirty
 * mark. IDE script tabs keep their own breakpoints, watchpoints and watches in their DebuggerState
 * instead. Run-session ids and a watch-evaluation generation counter let late output and late
 * results from superseded work be recognised.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Telsaren.Runtime;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using ColorDocument.Avalonia.Controls;
using System.Text.Json.Nodes;
using Telsaren.DebugProtocol;

namespace Telsaren.Studio.ViewModels
{
	    public partial class MainWindowViewModel
	    {
		        /// <summary>
		        /// Writes a checkpoint only while the object is alive, crash recovery is enabled,
		        /// some recovery activity has been recorded and a solution is open; in every other
		        /// case it returns without doing anything.
		        /// </summary>
		        private void TryWriteRecoveryCheckpoint()
		        {
		            if (_disposed || !_crashRecoveryEnabled || !_hasRecoveryActivity || CurrentSolution == null)
		            {
		                return;
		            }

	            // When nothing is recoverable, any existing checkpoint is removed instead of an
	            // empty one being written.
	            if (!HasRecoverableChanges())
	            {
                ClearRecoveryCheckpoint();
                return;
            }

            // Any exception from flushing, syncing or saving is caught and discarded, so this
            // method never throws to its caller.
            try
            {
                // Pending edits and the breakpoint, watchpoint and watch lists are pushed into the
                // solution model first, so the dirty-source scan and the saved checkpoint reflect
                // what the editor currently shows.
                FlushAllEdits();
                SyncBreakpointsToSolution();
                SyncWatchpointsToSolution();
                SyncWatchesToSolution();
                var dirtySourceIds = CrashRecoveryService.CollectDirtySourceIds(CurrentSolution);
                // The checkpoint stores the dirty source IDs together with the structure and
                // breakpoint dirty flags under this instance's recovery id.
                CrashRecoveryService.SaveCheckpoint(_recoveryId, CurrentSolution, dirtySourceIds, _structureDirty, _breakpointsDirty);
            }
            catch
            {
            }
        }

        /// <summary>Returns true if the given file and 1-based line has a compilation error.</summary>
        public bool HasErrorLine(string fileName, int line)
        {
            // _errorLines maps a file key to its set of error lines; an unknown file yields false
            // rather than throwing.
            return _errorLines.TryGetValue(fileName, out var lines) && lines.Contains(line);
        }

        /// <summary>
        /// Resolves the same navigation key that the diagnostic and breakpoint maps are indexed by.
        /// </summary>
        internal bool HasErrorLine(SourceFile sourceFile, int line)
        {
            return HasErrorLine(GetSourceNavigationKey(sourceFile), line);
        }

        /// <summary>Returns true if the given file and 1-based line has a compilation warning.</summary>
        public bool HasWarningLine(string fileName, int line)
        {
            return _warningLines.TryGetValue(fileName, out var lines) && lines.Contains(line);
        }

        internal bool HasWarningLine(SourceFile sourceFile, int line)
        {
            return HasWarningLine(GetSourceNavigationKey(sourceFile), line);
        }

        /// <summary>Returns all diagnostic messages for the given file and 1-based line, or null if none.</summary>
        public string? GetDiagnosticMessage(string fileName, int line)
        {
            // Collect individual messages from AnalysisErrors for this file+line
            var messages = new List<string>();
            // Linear scan over every analysis error; the file name is matched case-insensitively
            // and the line exactly.
            foreach (var err in AnalysisErrors)
            {
                if (err.Line == line && string.Equals(err.File, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    messages.Add(err.Message);
                }
            }

            return messages.Count > 0 ? string.Join("\n", messages) : null;
        }

        internal string? GetDiagnosticMessage(SourceFile sourceFile, int line)
        {
            return GetDiagnosticMessage(GetSourceNavigationKey(sourceFile), line);
        }

        /// <summary>
        /// Decides eligibility for IDE script tabs from that one line's text alone, with no member
        /// parsing as for solution sources.
        /// </summary>
        internal bool IsIdeScriptBreakpointEligibleLine(IdeScriptTabViewModel script, int line)
        {
            ArgumentNullException.ThrowIfNull(script);

            // Lines outside 1..LineCount are rejected before GetLineByNumber, which throws for
            // numbers out of range.
            if (line <= 0 || line > script.Document.LineCount)
            {
                return false;
            }

            DocumentLine documentLine = script.Document.GetLineByNumber(line);
            // DocumentLine.Length excludes the line delimiter, so only the visible content is
            // checked.
            string lineText = script.Document.GetText(documentLine.Offset, documentLine.Length);
            return BreakpointLineEligibility.IsEligible(lineText.AsSpan());
        }

        internal bool HasIdeScriptBreakpoint(IdeScriptTabViewModel script, int line)
        {
            // A key in Breakpoints means a breakpoint exists; its value is the condition, or null
            // for an unconditional one.
            return script.DebuggerState.Breakpoints.ContainsKey(line);
        }

        internal bool HasIdeScriptBreakpointCondition(IdeScriptTabViewModel script, int line)
        {
            return script.DebuggerState.Breakpoints.TryGetValue(line, out var condition) &&
                   condition is not null;
        }

        internal string? GetIdeScriptBreakpointCondition(IdeScriptTabViewModel script, int line)
        {
            return script.DebuggerState.Breakpoints.TryGetValue(line, out var condition)
                ? condition
                : null;
        }

        /// <summary>
        /// An existing breakpoint can always be removed, even on a line that is no longer eligible;
        /// a new one is added only on an eligible line.
        /// </summary>
        internal void ToggleIdeScriptBreakpoint(IdeScriptTabViewModel script, int line)
        {
            if (!HasIdeScriptBreakpoint(script, line) && !IsIdeScriptBreakpointEligibleLine(script, line))
            {
                return;
            }

            // Remove returning false means there was no breakpoint, so an unconditional one (null
            // condition) is added instead.
            if (!script.DebuggerState.Breakpoints.Remove(line))
            {
                script.DebuggerState.Breakpoints[line] = null;
            }

            OnIdeScriptBreakpointsChanged(script);
        }

        internal void SetIdeScriptBreakpointCondition(IdeScriptTabViewModel script, int line, string? condition)
        {
            // Conditions are only set on existing breakpoints; a condition for an empty line is
            // ignored rather than creating a breakpoint.
            if (!script.DebuggerState.Breakpoints.ContainsKey(line))
            {
                return;
            }

            // A blank or whitespace-only condition clears to null, making the breakpoint
            // unconditional; otherwise the trimmed text is stored.
            script.DebuggerState.Breakpoints[line] = string.IsNullOrWhiteSpace(condition)
                ? null
                : condition.Trim();
            OnIdeScriptBreakpointsChanged(script);
        }

        private void OnIdeScriptBreakpointsChanged(IdeScriptTabViewModel script)
        {
            // Both toggling and condition changes notify the tab through this single call.
            script.NotifyDebuggerStateChanged();
        }

        // --- Breakpoint management (1-based editor lines) ---

        public bool HasBreakpoint(string fileName, int line)
        {
            // A breakpoint exists when the line is a key in the file's map, whether or not it
            // carries a condition.
            return _breakpoints.TryGetValue(fileName, out var lines) && lines.ContainsKey(line);
        }

        /// <summary>
        /// Returns whether this source line can accept a breakpoint.
        /// Check this before toggling so only eligible lines can be added.
        /// </summary>
        internal bool IsBreakpointEligibleLine(string fileName, int line)
        {
            // Blank file names and non-positive lines are never eligible.
            if (string.IsNullOrWhiteSpace(fileName) || line <= 0)
            {
                return false;
            }

            // Without an open solution there is no source to inspect, so any positive line is
            // accepted.
            if (CurrentSolution is null)
            {
                return true;
            }

            SourceFile? sourceFile = FindSourceFile(fileName);
            if (sourceFile is null)
            {
                return false;
            }

            // The cheap textual check on the line runs first; parsing happens only for lines that
            // pass it.
            if (!BreakpointLineEligibility.IsEligible(sourceFile.Code, line))
            {
                return false;
            }

            // If the source cannot be parsed, the textual check alone decides and the line is
            // accepted.
            ParsedSourceFile? parsed = _debugParser.Parse(sourceFile.Code);
            if (parsed is null)
            {
                return true;
            }

            // Otherwise the line must fall inside the executable body of at least one parsed
            // member.
            return parsed.Members.Any(member => IsBreakpointEligibleMemberLine(member, line));
        }

        private static bool IsBreakpointEligibleMemberLine(MemberInfo member, int line)
        {
            // Abstract members have no body, so no line of them can take a breakpoint.
            if (member.IsAbstract)
            {
                return false;
            }

            if (member is ComputedPropertyMemberInfo computedProperty)
            {
                // A computed property accepts lines in its getter body, or in its setter body when
                // it has a setter.
                return IsLineInsideBody(line, computedProperty.GetterBodyStartLine, computedProperty.GetterCloserLine) ||
                       (computedProperty.HasSetter &&
                        IsLineInsideBody(line, computedProperty.SetterBodyStartLine, computedProperty.SetterCloserLine));
            }

            // The `is` pattern covers the five callable member kinds, and the && applies to the
            // whole match: the line must lie from the body start up to, but not including, the
            // closer line.
            return member.Kind is MemberKind.Function or MemberKind.Subroutine or
                    MemberKind.Constructor or MemberKind.Destructor or MemberKind.Extension &&
                   line >= member.GetBodyStartLine() && line < member.CloserLine;
        }

        private static bool IsLineInsideBody(int line, int bodyStartLine, int closerLine)
        {
            return bodyStartLine > 0 && closerLine > bodyStartLine &&
                   line >= bodyStartLine && line < closerLine;
        }

        /// <summary>Returns true if the breakpoint at the 1-based line has a non-empty condition.</summary>
        public bool HasBreakpointCondition(string fileName, int line)
        {
            // Only a non-null condition counts; blank conditions are stored as null, so they
            // report false here.
            return _breakpoints.TryGetValue(fileName, out var lines) &&
                   lines.TryGetValue(line, out var cond) && cond is not null;
        }

        /// <summary>Returns the breakpoint condition at the 1-based line, or null if unconditional/not found.</summary>
        public string? GetBreakpointCondition(string fileName, int line)
        {
            // Returns null both when there is no breakpoint and when the breakpoint is
            // unconditional; callers cannot tell the two apart from this result.
            if (_breakpoints.TryGetValue(fileName, out var lines) &&
                lines.TryGetValue(line, out var cond))
            {
                return cond;
            }

            return null;
        }

        /// <summary>Set a breakpoint condition. Pass null or empty to clear the condition.</summary>
        public void SetBreakpointCondition(string fileName, int line, string? condition)
        {
            // Has no effect unless a breakpoint already exists on that line.
            if (_breakpoints.TryGetValue(fileName, out var lines) && lines.ContainsKey(line))
            {
                // A whitespace-only condition is stored as null; any other text is stored as
                // given, without trimming.
                lines[line] = string.IsNullOrWhiteSpace(condition) ? null : condition;
                _debugger.SetBreakpointCondition(fileName, line, condition);
                MarkBreakpointsDirty(fileName);
            }
        }

        public void ToggleBreakpoint(string fileName, int line)
        {
            // An existing breakpoint is always removable; adding one requires an eligible line.
            if (!HasBreakpoint(fileName, line) && !IsBreakpointEligibleLine(fileName, line))
            {
                return;
            }

            // The per-file map is created on first use; removing the last breakpoint leaves an
            // empty map in place, which is why HasBreakpointsForSource checks Count.
            if (!_breakpoints.TryGetValue(fileName, out var lines))
            {
                lines = new Dictionary<int, string?>();
                _breakpoints[fileName] = lines;
            }

            // The local map and the in-process debugger are updated together, so both hold the
            // same set of lines.
            if (lines.Remove(line))
            {
                _debugger.RemoveBreakpoint(fileName, line);
            }
            else
            {
                lines[line] = null; // Unconditional breakpoint.
                _debugger.AddBreakpoint(fileName, line);
            }

            // The source is marked dirty after either an add or a remove.
            MarkBreakpointsDirty(fileName);
        }

        internal bool HasBreakpointsForSource(SourceFile sourceFile)
        {
            ArgumentNullException.ThrowIfNull(sourceFile);

            string fileName = GetSourceNavigationKey(sourceFile);
            // True only when the file's map exists and holds at least one line.
            return _breakpoints.TryGetValue(fileName, out var lines) && lines.Count > 0;
        }

        /// <summary>
        /// Remaps the breakpoints of a source after an edit to a body that starts at the
        /// given source line. Breakpoints on deleted or no longer eligible lines are dropped.
        /// </summary>
        internal void ReconcileBreakpointsAfterEditorChange(
            SourceFile sourceFile,
            int bodyStartSourceLine,
            string oldBodyText,
            string newBodyText,
            int offset,
            int removalLength,
            int insertionLength)
        {
            // Rejects non-positive body lines and negative edit values before any offsets are
            // used.
            if (bodyStartSourceLine <= 0 || offset < 0 || removalLength < 0 || insertionLength < 0)
            {
                return;
            }

            // The removed range must lie within the old body text.
            if (offset + removalLength > oldBodyText.Length)
            {
                return;
            }

            // The new text must be exactly one edit of the old one; e.g. old 20 chars, 3 removed,
            // 5 inserted requires 22 chars, otherwise nothing is remapped.
            if (newBodyText.Length != oldBodyText.Length - removalLength + insertionLength)
            {
                return;
            }

            string sourceKey = GetSourceNavigationKey(sourceFile);
            if (!_breakpoints.TryGetValue(sourceKey, out var lines) || lines.Count == 0)
            {
                return;
            }

            // The number of start offsets equals the number of lines in each body, with line index
            // 0 at offset 0.
            List<int> oldLineStarts = GetTextLineStartOffsets(oldBodyText);
            List<int> newLineStarts = GetTextLineStartOffsets(newBodyText);
            int oldBodyEndSourceLine = bodyStartSourceLine + oldLineStarts.Count - 1;
            // Lines added or removed by the edit, applied to every breakpoint below the body.
            int deltaLines = newLineStarts.Count - oldLineStarts.Count;
            int removalEnd = offset + removalLength;
            var updated = new Dictionary<int, string?>();

            // Entries are visited in line order, so when two old lines map to the same new line,
            // TryAdd keeps the lower one's condition.
            foreach ((int line, string? condition) in lines.OrderBy(static entry => entry.Key))
            {
                int newLine;

                // A breakpoint inside the edited body is traced through the edit by character
                // offset.
                if (line >= bodyStartSourceLine && line <= oldBodyEndSourceLine)
                {
                    int relativeLine = line - bodyStartSourceLine;
                    int lineStart = oldLineStarts[relativeLine];
                    int? nextLineStart = relativeLine + 1 < oldLineStarts.Count
                        ? oldLineStarts[relativeLine + 1]
                        : null;

                    // Breakpoints whose line the edit removed or merged into another line are
                    // dropped.
                    if (WasBreakpointLineDeleted(
                            oldBodyText,
                            lineStart,
                            nextLineStart,
                            offset,
                            removalEnd,
                            insertionLength))
                    {
                        continue;
                    }

                    // A line start before the edit keeps its offset, one exactly at the edit
                    // offset moves past the inserted text, and one after it shifts by the net
                    // change; e.g. start 30 with an edit at 10 removing 4 and inserting 7 maps to
                    // 33.
                    int mappedOffset = lineStart < offset
                        ? lineStart
                        : lineStart == offset
                            ? offset + insertionLength
                            : lineStart + insertionLength - removalLength;
                    // Clamping keeps the mapped offset a valid index into the new body for the
                    // line search.
                    mappedOffset = Math.Clamp(mappedOffset, 0, newBodyText.Length);

                    // Finds the new line that contains the mapped offset, then drops the
                    // breakpoint if that line no longer accepts one.
                    int newLineIndex = GetTextLineIndex(newLineStarts, mappedOffset);
                    if (!IsBreakpointEligibleTextLine(newBodyText, newLineStarts, newLineIndex))
                    {
                        continue;
                    }

                    newLine = bodyStartSourceLine + newLineIndex;
                }
                else if (line > oldBodyEndSourceLine)
                {
                    newLine = line + deltaLines;
                }
                else
                {
                    newLine = line;
                }

                // Only positive lines are kept, and the first entry wins on a collision.
                if (newLine > 0)
                {
                    updated.TryAdd(newLine, condition);
                }
            }

            // When every breakpoint kept its line and condition, nothing is rebuilt and the source
            // is not marked dirty.
            if (lines.Count == updated.Count && lines.All(entry =>
                    updated.TryGetValue(entry.Key, out string? mappedCondition) &&
                    mappedCondition == entry.Value))
            {
                return;
            }

            // An empty result removes the file's entry instead of leaving an empty map.
            if (updated.Count == 0)
            {
                _breakpoints.Remove(sourceKey);
            }
            else
            {
                _breakpoints[sourceKey] = updated;
            }

            // Many lines may have moved, so the in-process debugger is rebuilt from a full
            // snapshot rather than updated line by line.
            RebuildInProcessDebuggerBreakpoints();
            MarkBreakpointsDirty(sourceKey);
        }

        private static bool WasBreakpointLineDeleted(
            string oldText,
            int lineStart,
            int? nextLineStart,
            int removalStart,
            int removalEnd,
            int insertionLength)
        {
            // A pure insertion removes no characters and so deletes no line.
            if (removalEnd <= removalStart)
            {
                return false;
            }

            // A line start strictly inside the removed range means the newline before it was
            // removed, so the line merged into the previous one.
            if (lineStart > removalStart && lineStart < removalEnd)
            {
                return true;
            }

            // A line starting before or after the removal start keeps its own start and survives.
            if (lineStart != removalStart)
            {
                return false;
            }

            if (nextLineStart.HasValue)
            {
                // A removal starting at the line start deletes the line only if it reaches the
                // next line start; e.g. for a line at 40..52, removing 40..52 deletes it and
                // removing 40..50 does not.
                return removalEnd >= nextLineStart.Value;
            }

            // The last line has no following start: it is deleted only when it is non-empty, the
            // removal runs to the end of the text and nothing is inserted.
            return insertionLength == 0 &&
                   lineStart < oldText.Length &&
                   removalEnd >= oldText.Length;
        }

        private static bool IsBreakpointEligibleTextLine(
            string text,
            IReadOnlyList<int> lineStarts,
            int lineIndex)
        {
            int lineStart = lineStarts[lineIndex];
            int lineContentEnd = GetTextLineContentEnd(text, lineStarts, lineIndex);
            // Eligibility is judged on the line content without its trailing line-break
            // characters.
            return BreakpointLineEligibility.IsEligible(text.AsSpan(lineStart, lineContentEnd - lineStart));
        }

        private static int GetTextLineContentEnd(string text, IReadOnlyList<int> lineStarts, int lineIndex)
        {
            // The raw end is the next line's start, or the end of the text for the last line;
            // trailing '\r' and '\n' are then trimmed back, e.g. "ab\r\n" gives a content end of
            // 2.
            int contentEnd = lineIndex + 1 < lineStarts.Count
                ? lineStarts[lineIndex + 1]
                : text.Length;

            while (contentEnd > lineStarts[lineIndex] &&
                   text[contentEnd - 1] is '\r' or '\n')
            {
                contentEnd--;
            }

            return contentEnd;
        }

        private static List<int> GetTextLineStartOffsets(string text)
        {
            // Only '\n' starts a new line, so "\r\n" endings count once and a trailing '\n' adds a
            // final empty line whose start equals the text length; empty text gives one line at 0.
            var starts = new List<int> { 0 };
            for (int index = 0; index < text.Length; index++)
            {
                if (text[index] == '\n')
                {
                    starts.Add(index + 1);
                }
            }

            return starts;
        }

        /// <summary>
        /// Binary search for the last line start that is at or below the offset; e.g. starts [0, 5,
        /// 12] give index 1 for offset 7 and index 2 for offset 12.
        /// </summary>
        private static int GetTextLineIndex(IReadOnlyList<int> lineStarts, int offset)
        {
            int low = 0;
            int high = lineStarts.Count - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                if (lineStarts[middle] <= offset)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            return Math.Max(0, high);
        }

        private void RebuildInProcessDebuggerBreakpoints()
        {
            // Clearing first and re-adding from the snapshot also brings in the alias keys and
            // drops lines that are no longer eligible.
            _debugger.ClearAllBreakpoints();
            foreach ((var key, var info) in CreateBreakpointSnapshot())
            {
                (string fileName, int line) = key;
                _debugger.AddBreakpoint(fileName, line, info.Condition);
            }
        }

        /// <summary>
        /// Builds a snapshot of all breakpoints with conditions, for passing to the worker session.
        /// </summary>
        internal Dictionary<(string FileName, int Line), BreakpointInfo> CreateBreakpointSnapshot()
        {
            var result = new Dictionary<(string, int), BreakpointInfo>();
            foreach (var (fileName, lines) in _breakpoints)
            {
                foreach (var (line, condition) in lines)
                {
                    // Ineligible lines are left out of the snapshot but kept in _breakpoints.
                    if (!IsBreakpointEligibleLine(fileName, line))
                    {
                        continue;
                    }

                    // Each key, the navigation key and every alias, gets its own BreakpointInfo
                    // with the same condition.
                    result[(fileName, line)] = new BreakpointInfo { Condition = condition };
                    foreach (string alias in ResolveBreakpointFileAliases(fileName))
                    {
                        result[(alias, line)] = new BreakpointInfo { Condition = condition };
                    }

                    // Shared code also gets a project-qualified key ("<projectId>/<file>")
                    // for each worker project of the application.
                    foreach (string alias in ResolveWorkerBreakpointAliases(fileName))
                    {
                        result[(alias, line)] = new BreakpointInfo { Condition = condition };
                    }
                }
            }

            return result;
        }

        private IEnumerable<string> ResolveBreakpointFileAliases(string fileName)
        {
            // The raw-source map is read once into a local; with no map, or when the name is
            // already a raw-source key, there is no alias.
            var rawSources = _latestRawSources;
            if (rawSources is null || rawSources.ContainsKey(fileName))
            {
                yield break;
            }

            // Matches keys by their short name, case-insensitively; Take(2) is enough to detect
            // ambiguity, because an alias is produced only for a single match.
            List<string> matches = rawSources.Keys
                .Where(sourceKey => GetSourceShortName(sourceKey)
                    .Equals(fileName, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToList();
            if (matches.Count == 1)
            {
                yield return matches[0];
            }
        }

        private IEnumerable<string> ResolveWorkerBreakpointAliases(string fileName)
        {
            // Worker aliases need both an open solution and an application project.
            if (CurrentSolution is not null && ApplicationProject is not null)
            {
                // Names that are already project-qualified get no further aliases.
                if (CompilationSourceMapper.TryParseQualifiedProjectSource(fileName, out _, out _))
                {
                    yield break;
                }

                SourceFile? sourceFile = FindSourceFile(fileName);
                if (sourceFile is not null)
                {
                    // Only shared-code files get per-worker aliases; a file that cannot be found
                    // yields none.
                    if (!CurrentSolution.SharedCode.Contains(sourceFile))
                    {
                        yield break;
                    }

                    // Each worker id listed in the build settings yields an alias only if the
                    // solution has a worker project with that id, compared case-insensitively.
                    foreach (string projectId in ApplicationProject.BuildSettings.WorkerProjectIds)
                    {
                        if (CurrentSolution.Projects.Any(project =>
                                project.Type == ProjectType.Worker &&
                                project.Id.Equals(projectId, StringComparison.OrdinalIgnoreCase)))
                        {
                            yield return CompilationSourceMapper.QualifyProjectSource(projectId, fileName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a frame's file name (short or module-qualified) to the rawSources key,
        /// falling back to the file name itself.
        /// </summary>
        private string ResolveRuntimeSourceFileKey(string fileName)
        {
            // Uses the single unambiguous raw-source key when there is one, otherwise the name
            // unchanged.
            return ResolveBreakpointFileAliases(fileName).FirstOrDefault() ?? fileName;
        }

        private static string GetSourceShortName(string sourceKey)
        {
            // Takes the text after the last dot, e.g. "a.b.c" gives "c"; a name with no dot is
            // returned whole.
            int separator = sourceKey.LastIndexOf('.');
            return separator >= 0 ? sourceKey[(separator + 1)..] : sourceKey;
        }

        private int BeginRunSession()
        {
            // The atomic increment gives each session a distinct id; publishing it as active makes
            // every earlier session inactive.
            int id = Interlocked.Increment(ref _nextRunSessionId);
            Volatile.Write(ref _activeRunSessionId, id);
            return id;
        }

        private bool IsActiveRunSession(int runSessionId)
        {
            // Id 0 means no session, and once disposed no session counts as active.
            return !_disposed && runSessionId != 0 && Volatile.Read(ref _activeRunSessionId) == runSessionId;
        }

        private void EndRunSession(int runSessionId)
        {
            // Clears the active id only when it still belongs to this session, so ending an older
            // run cannot deactivate a newer one.
            if (Volatile.Read(ref _activeRunSessionId) == runSessionId)
            {
                Volatile.Write(ref _activeRunSessionId, 0);
            }
        }

        private RunOutputBatcher CreateRunOutputBatcher(int runSessionId)
        {
            // The batcher posts its work to the UI thread at background priority and receives an
            // isActive check bound to this run's session id.
            return new RunOutputBatcher(
                post: action =>
                {
                    Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
                },
                write: (text, kind) =>
                {
                    // Each output kind goes to its own terminal callback; a callback with no
                    // subscriber drops the text.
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
                            // An unknown output kind throws rather than being written to some
                            // terminal.
                            throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
                    }
                },
                isActive: () => IsActiveRunSession(runSessionId));
        }

        private (string FileName, int Line)? ConsumePendingRunToCursor()
        {
            // A line of -1 marks no pending run-to-cursor target.
            if (_pendingRunToCursorLine < 0)
            {
                return null;
            }

            // The file is resolved to its raw-source key, and the pending target is reset so it is
            // consumed only once.
            var result = (ResolveRuntimeSourceFileKey(_pendingRunToCursorFile), _pendingRunToCursorLine);
            _pendingRunToCursorLine = -1;
            _pendingRunToCursorFile = "";
            return result;
        }

        private void SyncActiveDebugSessionBreakpoints()
        {
            // An IDE script debug run syncs that tab's breakpoints and break-on-exception setting;
            // otherwise the solution snapshot is sent. With no session both branches do nothing.
            IdeScriptTabViewModel? ideScriptTab = _activeIdeScriptDebugTab;
            if (ideScriptTab is not null)
            {
                _debugSession?.SyncBreakpoints(
                    CreateIdeScriptBreakpointSnapshot(ideScriptTab),
                    ideScriptTab.DebuggerState.BreakOnException);
            }
            else
            {
                _debugSession?.SyncBreakpoints(CreateBreakpointSnapshot(), BreakOnException);
            }
        }
        private void SyncActiveDebugSessionWatchpoints()
        {
            // Sends the current watchpoint specs to the live session; with no session it does
            // nothing.
            _debugSession?.SyncWatchpoints(CreateWatchpointSpecs());
        }

        private List<Telsaren.DebugProtocol.WatchpointSpec> CreateWatchpointSpecs()
        {
            // Watchpoints missing either the expression or the expected expression are not sent to
            // the session.
            return Watchpoints
                .Where(static watchpoint =>
                    !string.IsNullOrWhiteSpace(watchpoint.Expression) &&
                    !string.IsNullOrWhiteSpace(watchpoint.ExpectedExpression))
                .Select(static watchpoint => watchpoint.ToSpec())
                .ToList();
        }

        private void AddWatchpointEntry(WatchpointEntry entry, bool markDirty)
        {
            // The handler is attached before the entry is added, so later edits to it mark
            // watchpoints dirty; passing false skips the initial dirty mark.
            entry.PropertyChanged += OnWatchpointEntryPropertyChanged;
            Watchpoints.Add(entry);
            NotifyWatchpointStateChanged();
            if (markDirty)
            {
                MarkWatchpointsDirty();
            }
        }

        private void OnWatchpointEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Properties holding runtime results do not mark watchpoints dirty; any other property
            // change does.
            if (e.PropertyName is nameof(WatchpointEntry.LastValue) or
                nameof(WatchpointEntry.LastType) or
                nameof(WatchpointEntry.IsLastHit))
            {
                return;
            }

            MarkWatchpointsDirty();
        }

        private void MarkWatchpointsDirty()
        {
            // When an IDE script debug tab is active or presented, watchpoints are stored in and
            // persisted with that tab rather than flagging the solution.
            IdeScriptTabViewModel? ideScriptTab = _activeIdeScriptDebugTab ??
                                                 _presentedIdeScriptDebuggerTab;
            if (ideScriptTab is not null)
            {
                ideScriptTab.DebuggerState.Watchpoints.Clear();
                ideScriptTab.DebuggerState.Watchpoints.AddRange(CreateWatchpointSpecs());
                PersistIdeScriptDebuggerState(ideScriptTab);
                NotifyWatchpointStateChanged();
                SyncActiveDebugSessionWatchpoints();
                return;
            }

            // Solution watchpoints share the breakpoint dirty flag, then the live session is
            // resynced.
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

        private void MarkWatchesDirty()
        {
            // Same routing as for watchpoints: an IDE script tab receives and persists the watch
            // list; otherwise the solution is flagged and synced.
            IdeScriptTabViewModel? ideScriptTab = _activeIdeScriptDebugTab ??
                                                 _presentedIdeScriptDebuggerTab;
            if (ideScriptTab is not null)
            {
                ideScriptTab.DebuggerState.Watches.Clear();
                ideScriptTab.DebuggerState.Watches.AddRange(CreateWatchExpressionSpecs());
                PersistIdeScriptDebuggerState(ideScriptTab);
                NotifyWatchStateChanged();
                // The refresh is started without awaiting; its result handling checks for stale
                // work by itself.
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

        private List<Telsaren.DebugProtocol.WatchExpressionSpec> CreateWatchExpressionSpecs()
        {
            // Blank watches are skipped; each spec keeps the entry's Id so results can be matched
            // back.
            return Watches
                .Where(static watch => !string.IsNullOrWhiteSpace(watch.Expression))
                .Select(static watch => new Telsaren.DebugProtocol.WatchExpressionSpec
                {
                    Id = watch.Id,
                    Expression = watch.Expression
                })
                .ToList();
        }

        [RelayCommand(CanExecute = nameof(CanAddWatch))]
        private void AddWatch()
        {
            // The input text is cleared even when the expression was blank or already watched.
            AddWatchExpression(WatchExpressionText);
            WatchExpressionText = "";
        }

        public void AddWatchFromVariable(LocalVariableEntry entry)
        {
            // Only variables that carry an expression path can be watched.
            if (!string.IsNullOrWhiteSpace(entry.ExpressionPath))
            {
                AddWatchExpression(entry.ExpressionPath!);
            }
        }

        private void AddWatchExpression(string expression)
        {
            expression = expression.Trim();
            if (string.IsNullOrWhiteSpace(expression))
            {
                return;
            }

            // A duplicate, compared case-insensitively after trimming, is not added again; the
            // view still switches to Watches and values are refreshed.
            if (Watches.FirstOrDefault(watch =>
                    string.Equals(watch.Expression, expression, StringComparison.OrdinalIgnoreCase)) is not null)
            {
                DebuggerInspectorView = DebuggerInspectorView.Watches;
                _ = RefreshWatchExpressionsAsync();
                return;
            }

            // The "N" format gives a 32-digit hex id without hyphens.
            Watches.Add(new WatchExpressionEntry(Guid.NewGuid().ToString("N"), expression));
            DebuggerInspectorView = DebuggerInspectorView.Watches;
            MarkWatchesDirty();
        }

        [RelayCommand]
        private void RemoveWatch(WatchExpressionEntry? entry)
        {
            if (entry is null)
            {
                return;
            }

            Watches.Remove(entry);
            MarkWatchesDirty();
        }

        [RelayCommand]
        private void ClearWatches()
        {
            if (Watches.Count == 0)
            {
                return;
            }

            Watches.Clear();
            // Bumping the generation makes any evaluation still in flight discard its results.
            Interlocked.Increment(ref _watchEvaluationGeneration);
            MarkWatchesDirty();
        }

        private int GetSelectedDebugFrameIndex()
        {
            // Uses the selected call-stack entry when its index is in range and it has a real
            // frame index.
            if (SelectedCallStackIndex >= 0 && SelectedCallStackIndex < CallStack.Count)
            {
                int selected = CallStack[SelectedCallStackIndex].FrameIndex;
                if (selected >= 0)
                {
                    return selected;
                }
            }

            // Otherwise the first entry with a real frame is used, or -1 when there is none.
            return CallStack.FirstOrDefault(static entry => entry.FrameIndex >= 0)?.FrameIndex ?? -1;
        }

        private async Task RefreshWatchExpressionsAsync()
        {
            IDebugSession? session = _debugSession;
            // While not paused or without a session, entries are marked inactive, and IsRunning
            // tells them whether the program is still running.
            if (!IsPaused || session is null)
            {
                foreach (WatchExpressionEntry entry in Watches)
                {
                    entry.MarkInactive(IsRunning);
                }

                return;
            }

            int frameIndex = GetSelectedDebugFrameIndex();
            // Paused but with no usable frame, every entry shows an error instead of being
            // evaluated.
            if (frameIndex < 0)
            {
                foreach (WatchExpressionEntry entry in Watches)
                {
                    entry.ApplyEvaluation(new Telsaren.Studio.Services.WatchExpressionEvaluation
                    {
                        Id = entry.Id,
                        Status = WatchExpressionStatus.Error,
                        Error = "No call-stack frame is available."
                    });
                }

                return;
            }

            List<Telsaren.DebugProtocol.WatchExpressionSpec> specs = CreateWatchExpressionSpecs();
            if (specs.Count == 0)
            {
                return;
            }

            // The generation captured here identifies this evaluation; later refreshes or clears
            // increment it.
            int generation = Interlocked.Increment(ref _watchEvaluationGeneration);
            foreach (WatchExpressionEntry entry in Watches)
            {
                entry.BeginEvaluation();
            }

            IReadOnlyList<Telsaren.Studio.Services.WatchExpressionEvaluation> evaluations;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so Watches is updated
                // there after the await.
                evaluations = await session.EvaluateWatchesAsync(specs, frameIndex).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // An error is shown only if no newer evaluation started, the session is unchanged
                // and execution is still paused.
                if (generation != Volatile.Read(ref _watchEvaluationGeneration) ||
                    !ReferenceEquals(session, _debugSession) ||
                    !IsPaused)
                {
                    return;
                }

                foreach (WatchExpressionEntry entry in Watches)
                {
                    entry.ApplyExplicitError(ex.Message);
                }

                return;
            }

            // Results are also dropped if the selected frame changed while they were computed.
            if (generation != Volatile.Read(ref _watchEvaluationGeneration) ||
                !ReferenceEquals(session, _debugSession) ||
                !IsPaused ||
                frameIndex != GetSelectedDebugFrameIndex())
            {
                return;
            }

            // Results are indexed by Id with ordinal comparison; for a duplicate Id the later
            // result wins.
            var byId = new Dictionary<string, Telsaren.Studio.Services.WatchExpressionEvaluation>(StringComparer.Ordinal);
            foreach (Telsaren.Studio.Services.WatchExpressionEvaluation evaluation in evaluations)
            {
                byId[evaluation.Id] = evaluation;
            }

            foreach (WatchExpressionEntry entry in Watches)
            {
                if (byId.TryGetValue(entry.Id, out Telsaren.Studio.Services.WatchExpressionEvaluation? evaluation))
                {
                    entry.ApplyEvaluation(evaluation);
                }
                else
                {
                    // An entry the debugger returned nothing for gets an explicit error rather
                    // than keeping its evaluating state.
                    entry.ApplyExplicitError("The debugger returned no value for this expression.");
                }
            }
        }
    }
}
