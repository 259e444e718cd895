using Telsaren.DebugProtocol;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>Shows the event handler picker for a class's events; null when it was dismissed.</summary>
    internal Func<string, List<EventDefinitionItem>, Task<IReadOnlyList<EventDefinitionItem>?>>? EventHandlerPickerRequested { get; set; }

    /// <summary>Shows why an application theme could not be imported.</summary>
    internal Func<string, Task>? ThemeImportErrorRequested { get; set; }

    /// <summary>Asks the window for a path and saves the solution there (the window's Save As).</summary>
    internal Func<Task>? SaveSolutionAsDialogRequested { get; set; }

    // ---- Personal IDE Scripts ------------------------------------------------------------

    /// <summary>The scripts of the personal IDE Scripts folder, or the error that kept it from being read.</summary>
    internal IdeScriptDiscoveryResult DiscoverPersonalIdeScripts() => _ideScriptPersonalFolderService.Discover();

    internal IReadOnlyDictionary<int, string> GetPersonalIdeScriptShortcutAssignments() =>
        IdeScriptShortcutService.NormalizeAssignments(_preferences.IdeScriptShortcuts);

    internal void SavePersonalIdeScriptShortcutAssignments(IReadOnlyDictionary<int, string> assignments)
    {
        _preferences.IdeScriptShortcuts = IdeScriptShortcutService.NormalizeAssignments(assignments);
        PreferencesService.Save(_preferences);
    }

    internal int? GetPersonalIdeScriptShortcutSlot(string scriptPath) =>
        IdeScriptShortcutService.FindSlot(_preferences.IdeScriptShortcuts, scriptPath);

    /// <summary>Opens the IDE Script file at <paramref name="filePath"/> in a tab, or brings its open tab forward.</summary>
    internal async Task OpenIdeScriptFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var open = OpenTabs.OfType<IdeScriptTabViewModel>().FirstOrDefault(tab =>
            !tab.IsSolutionOwned && tab.FilePath is { } path && FilePathIdentity.AreEqual(path, filePath));
        if (open is not null)
        {
            ActiveTab = open;
            return;
        }
        IdeScriptDocument document;
        try
        {
            document = await IdeScriptDocument.LoadAsync(filePath, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            StatusText = "Could not open the IDE Script: " + ex.Message;
            return;
        }
        OpenIdeScriptDocument(document, LoadIdeScriptDebuggerState(document.FilePath));
    }

    /// <summary>Adds a tab for <paramref name="document"/> with <paramref name="debuggerState"/> and makes it active.</summary>
    internal IdeScriptTabViewModel OpenIdeScriptDocument(IdeScriptDocument document, IdeScriptDebuggerState? debuggerState = null)
    {
        var tab = new IdeScriptTabViewModel(document, debuggerState: debuggerState);
        OpenTabs.Add(tab);
        ActiveTab = tab;
        return tab;
    }

    /// <summary>Renames the solution's IDE script; false (with the reason in the status text) when the name is not usable.</summary>
    internal bool RenameSolutionIdeScript(SolutionIdeScript script, string name)
    {
        if (BlockReadOnlyMutation("rename an IDE script") || CurrentSolution is not { } solution || !solution.IdeScripts.Contains(script))
            return false;
        var newName = (name ?? "").Trim();
        if (newName.Length == 0 || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            StatusText = "An IDE script name must be a valid file name.";
            return false;
        }
        if (solution.IdeScripts.Any(other => !ReferenceEquals(other, script) && string.Equals(other.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText = $"The solution already has an IDE script named '{newName}'.";
            return false;
        }
        var oldName = script.Name;
        if (oldName == newName)
            return true;
        void Apply(string value)
        {
            script.Name = value;
            _structureDirty = true;
            RebuildNavigator(preserveExpansion: true);
            UpdateDirtyState();
        }
        Apply(newName);
        _undoManager.Push(new ChangeSolutionIdeScriptAction(() => Apply(oldName), () => Apply(newName)));
        NotifyUndoRedoAvailabilityChanged();
        StatusText = "Renamed IDE script to " + newName + ".";
        return true;
    }

    /// <summary>Adds an IDE script named after <paramref name="name"/> (numbered when taken) with <paramref name="code"/> to the solution, undoably, and opens it.</summary>
    internal void ImportSolutionIdeScript(string name, string code)
    {
        if (BlockReadOnlyMutation("import an IDE script") || CurrentSolution is not { } solution)
            return;
        var baseName = string.IsNullOrWhiteSpace(name) ? "Imported Script" : name.Trim();
        var unique = baseName;
        for (var n = 2; solution.IdeScripts.Any(other => string.Equals(other.Name, unique, StringComparison.OrdinalIgnoreCase)); n++)
            unique = baseName + " " + n;
        var script = new SolutionIdeScript { Name = unique, Code = code };
        void Add() => InsertSolutionIdeScript(solution, script, solution.IdeScripts.Count);
        void Remove() => RemoveSolutionIdeScript(solution, script);
        Add();
        _undoManager.Push(new ChangeSolutionIdeScriptAction(Remove, Add));
        NotifyUndoRedoAvailabilityChanged();
        OpenSolutionIdeScript(script);
        StatusText = "Imported " + unique + ".";
    }

    /// <summary>
    /// The paused line as a line of the active item tab's code editor (which shows one member
    /// body), or null when the run is not paused in that tab's source.
    /// </summary>
    internal int? GetActiveEditorPausedLine()
    {
        if (ActiveTab is not ItemTabViewModel tab || CurrentPausedLine is not int line || string.IsNullOrEmpty(CurrentPausedFile) ||
            !ReferenceEquals(FindSourceFile(CurrentPausedFile), tab.SourceFile))
            return null;
        var editorLine = line - tab.GetSourceLine(1) + 1;
        return editorLine >= 1 ? editorLine : null;
    }

    // ---- IDE Script debugger state -------------------------------------------------------

    /// <summary>The key a script's debugger state is stored under (its debugger identity); null for an untitled script.</summary>
    private static string? GetIdeScriptDebuggerStateKey(IdeScriptTabViewModel tab) =>
        tab.IsSolutionOwned || tab.FilePath is not null ? tab.ScriptDocument.DebuggerIdentity : null;

    /// <summary>Stores the tab's breakpoints, watches and watchpoints in the preferences; an untitled script keeps them in its tab only.</summary>
    internal void PersistIdeScriptDebuggerState(IdeScriptTabViewModel tab)
    {
        if (_suppressIdeScriptDebuggerStatePersistence || GetIdeScriptDebuggerStateKey(tab) is not { } key)
            return;
        var state = tab.DebuggerState;
        var stored = new IdeScriptDebuggerPreferences
        {
            Breakpoints = state.Breakpoints.ToDictionary(item => item.Key, item => item.Value ?? ""),
            BreakOnException = state.BreakOnException,
            Watches = state.Watches.Select(watch => new IdeScriptWatchPreferences { Id = watch.Id, Expression = watch.Expression }).ToList(),
            Watchpoints = state.Watchpoints.Select(point => new IdeScriptWatchpointPreferences
            {
                Id = point.Id, Name = point.Name, Expression = point.Expression,
                ExpectedExpression = point.ExpectedExpression, IsEnabled = point.IsEnabled
            }).ToList()
        };
        _preferences.IdeScriptDebuggerStates ??= new Dictionary<string, IdeScriptDebuggerPreferences>();
        _preferences.IdeScriptDebuggerStates[key] = stored;
        PreferencesService.Save(_preferences);
    }

    /// <summary>The stored debugger state of the script file at <paramref name="filePath"/>, or null when none is stored.</summary>
    private IdeScriptDebuggerState? LoadIdeScriptDebuggerState(string? filePath)
    {
        if (filePath is null || _preferences.IdeScriptDebuggerStates?.TryGetValue(filePath, out var stored) != true || stored is null)
            return null;
        var state = new IdeScriptDebuggerState { BreakOnException = stored.BreakOnException };
        foreach (var (line, condition) in stored.Breakpoints)
            state.Breakpoints[line] = string.IsNullOrEmpty(condition) ? null : condition;
        state.Watches.AddRange(stored.Watches.Select(watch => new WatchExpressionSpec { Id = watch.Id, Expression = watch.Expression }));
        state.Watchpoints.AddRange(stored.Watchpoints.Select(point => new WatchpointSpec
        {
            Id = point.Id, Name = point.Name, Expression = point.Expression,
            ExpectedExpression = point.ExpectedExpression, IsEnabled = point.IsEnabled
        }));
        return state;
    }

    /// <summary>Cancels the IDE Script that is running; its run ends through its own completion.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    internal void StopIdeScript()
    {
        if (_ideScriptRunCancellation is not { IsCancellationRequested: false } cancellation)
            return;
        cancellation.Cancel();
        StatusText = "Stopping " + (_runningIdeScriptDisplayName ?? "the IDE Script") + "…";
    }

    // ---- Test results ----------------------------------------------------------------------

    /// <summary>
    /// <paramref name="result"/> with its failure, exception and stack locations moved from the
    /// compiled (nested) files of <paramref name="compilation"/> to the authored sources, as the
    /// diagnostics are.
    /// </summary>
    private static Telsaren.Testing.TestResult MapTestResultToSource(Telsaren.Testing.TestResult result, TestCompilationSnapshot compilation, TelsarenSolution solution)
    {
        var nested = compilation.CompilationSources.NestedSegments;
        Telsaren.Compiler.SourceLocation Map(Telsaren.Compiler.SourceLocation location)
        {
            if (location.Line <= 0)
                return location;
            var (file, line) = CompilationSourceMapper.RemapToOriginalSource(location.File, location.Line, nested);
            return new Telsaren.Compiler.SourceLocation(file, line, location.Column);
        }
        Telsaren.Testing.TestExceptionInfo? MapException(Telsaren.Testing.TestExceptionInfo? exception) =>
            exception is null ? null : exception with
            {
                Location = Map(exception.Location),
                StackFrames = exception.StackFrames.Select(frame =>
                {
                    var (file, line) = frame.Line > 0 ? CompilationSourceMapper.RemapToOriginalSource(frame.File, frame.Line, nested) : (frame.File, frame.Line);
                    return frame with { File = file, Line = line };
                }).ToList()
            };
        return result with
        {
            Failure = result.Failure is { } failure ? failure with { Location = Map(failure.Location) } : null,
            Exception = MapException(result.Exception),
            SecondaryException = MapException(result.SecondaryException)
        };
    }

    /// <summary>
    /// Asks for a name and moves the personal script of <paramref name="tab"/> into the solution's
    /// IDE scripts; undo hands it back to its personal file.
    /// </summary>
    private async Task AddPersonalIdeScriptToSolutionAsync(IdeScriptTabViewModel tab)
    {
        if (RequestAddCurrentScriptToSolution is not { } request || CurrentSolution is not { } solution)
            return;
        string Apply(string name)
        {
            if (!ReferenceEquals(solution, CurrentSolution) || tab.IsSolutionOwned)
                return "The solution or the script changed. Close this window and try again.";
            var newName = (name ?? "").Trim();
            if (newName.Length == 0 || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return "An IDE script name must be a valid file name.";
            if (solution.IdeScripts.Any(other => string.Equals(other.Name, newName, StringComparison.OrdinalIgnoreCase)))
                return $"The solution already has an IDE script named '{newName}'.";
            var script = new SolutionIdeScript { Name = newName };
            var personalState = tab.ScriptDocument.CapturePersonalState();
            PersistIdeScriptDebuggerState(tab);
            void Attach()
            {
                tab.ScriptDocument.AttachToSolution(solution, script);
                InsertSolutionIdeScript(solution, script, solution.IdeScripts.Count);
            }
            void Return()
            {
                tab.ScriptDocument.RestorePersonalState(personalState);
                solution.IdeScripts.Remove(script);
                _structureDirty = true;
                RebuildNavigator(preserveExpansion: true);
                UpdateDirtyState();
            }
            Attach();
            _undoManager.Push(new ChangeSolutionIdeScriptAction(Return, Attach, () => tab));
            NotifyUndoRedoAvailabilityChanged();
            StatusText = "Added " + newName + " to the solution.";
            return null!;
        }
        await request(tab.DisplayName, Apply);
    }

    // ---- Search --------------------------------------------------------------------------

    /// <summary>Ids of the sources the last search found hits in.</summary>
    private readonly HashSet<string> _foundFileIds = new(StringComparer.Ordinal);

    /// <summary>
    /// The event handlers whose declarations the search hides. The Studio shows every handler of a
    /// source in its member list, so none is hidden.
    /// </summary>
    private static IReadOnlySet<string> GetHiddenHandlerMemberNames(SourceFile file, TelsarenProject project) =>
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The line of <paramref name="member"/>'s code editor that shows source line <paramref name="sourceLine"/>; null on its header and closer.</summary>
    private static int? GetMemberEditorLine(MemberInfo member, int sourceLine)
    {
        if (member is ComputedPropertyMemberInfo computed)
        {
            if (computed.GetterBodyStartLine > 0 && sourceLine >= computed.GetterBodyStartLine && sourceLine < computed.GetterCloserLine)
                return sourceLine - computed.GetterBodyStartLine + 1;
            if (computed.SetterBodyStartLine > 0 && sourceLine >= computed.SetterBodyStartLine && sourceLine < computed.SetterCloserLine)
                return sourceLine - computed.SetterBodyStartLine + 1;
            return null;
        }
        var bodyStart = member.GetBodyStartLine();
        return sourceLine >= bodyStart && sourceLine < member.CloserLine ? sourceLine - bodyStart + 1 : null;
    }

    /// <summary>Whether the member's editor has the collapsible metadata panel (methods other than event handlers).</summary>
    private static bool UsesCollapsibleMetadataPanel(MemberInfo member) =>
        member is MethodMemberInfo method && !(method.Kind == MemberKind.Event && method.CloserText.Length > 0);

    /// <summary>Opens the source of <paramref name="entry"/> at its line; false when the source is gone.</summary>
    private bool OpenSearchResult(SearchResultEntry entry)
    {
        if (FindSourceFile(entry.SourceKey) is null)
        {
            StatusText = Ui("StatusSearchResultSourceMissing", "The source of this result no longer exists.");
            return false;
        }
        NavigateToFile(entry.SourceKey, entry.NavigationSourceLine ?? entry.SourceLine,
            entry.HighlightMatch ? entry.MatchColumn : null, entry.HighlightMatch ? entry.MatchLength : null);
        return true;
    }

    private Task ReplaceAllAsync() => ReplaceSearchResultsAsync(SearchResults.ToList());

    private Task ReplaceSelectedAsync() => ReplaceSearchResultsAsync(SelectedSearchResults.ToList());

    /// <summary>
    /// Replaces the hits of <paramref name="entries"/> with ReplaceText as one undoable step and
    /// writes the solution. Nothing is replaced when a source or note changed since the search.
    /// </summary>
    private async Task ReplaceSearchResultsAsync(IReadOnlyList<SearchResultEntry> entries)
    {
        if (BlockReadOnlyMutation("replace search results") || CurrentSolution is not { } solution)
            return;
        if (OpenTabs.OfType<ItemTabViewModel>().Any(tab => !tab.FlushEdits()))
        {
            StatusText = "Finish or correct the pending edit before replacing.";
            return;
        }
        var sourcesById = solution.SharedCode.Concat(solution.Projects.SelectMany(project => project.Sources))
            .GroupBy(source => source.Id, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var sourceChanges = new List<DeclarationSourceChange>();
        var noteChanges = new List<SearchNoteReplacement>();
        var count = 0;
        foreach (var group in entries.Where(entry => entry.AbsoluteOffset >= 0 && entry.MatchLength > 0 && entry.SourceId.Length > 0)
                     .GroupBy(entry => (entry.SourceId, entry.Note)))
        {
            if (!sourcesById.TryGetValue(group.Key.SourceId, out var source))
                continue;
            var note = group.Key.Note;
            var before = note?.Content ?? source.Code;
            var version = note?.DocumentVersion ?? source.DocumentVersion;
            if (group.Any(entry => entry.SnapshotVersion != version))
            {
                StatusText = "The sources changed since the search. Search again before replacing.";
                return;
            }
            var text = new System.Text.StringBuilder();
            var position = 0;
            // Overlapping hits ("aa" in "aaa") replace the first only.
            foreach (var entry in group.OrderBy(entry => entry.AbsoluteOffset))
            {
                if (entry.AbsoluteOffset < position || entry.AbsoluteOffset + entry.MatchLength > before.Length ||
                    !string.Equals(before.Substring(entry.AbsoluteOffset, entry.MatchLength), entry.SearchTerm,
                        entry.MatchCaseUsed ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                    continue;
                text.Append(before, position, entry.AbsoluteOffset - position).Append(ReplaceText);
                position = entry.AbsoluteOffset + entry.MatchLength;
                count++;
            }
            var after = text.Append(before, position, before.Length - position).ToString();
            if (after == before)
                continue;
            if (note is not null)
                noteChanges.Add(new SearchNoteReplacement(source, note, before, after));
            else
            {
                var state = source.CaptureAuthoredState();
                sourceChanges.Add(new DeclarationSourceChange(source, state, state with { Code = after, IsDirty = true }));
            }
        }
        if (count == 0)
        {
            StatusText = "Nothing to replace.";
            return;
        }
        var changed = sourceChanges.Select(change => change.Source).Concat(noteChanges.Select(change => change.Source)).ToHashSet();
        var tabs = OpenTabs.OfType<ItemTabViewModel>().Where(tab => changed.Contains(tab.SourceFile)).ToList();
        // A hit never spans lines, so the replacement leaves every breakpoint on its line.
        var action = new SearchReplacementAction(sourceChanges, [], noteChanges, tabs, _ => { }, () =>
        {
            RebuildNavigator(preserveExpansion: true);
            UpdateDirtyState();
        });
        if (!action.ApplyInitial(out var error))
        {
            StatusText = error;
            return;
        }
        _undoManager.Push(action);
        NotifyUndoRedoAvailabilityChanged();
        SearchResults.Clear();
        _foundFileIds.Clear();
        if (await SaveCurrentSolutionCoreAsync(allowExternalChanges: false, CancellationToken.None))
            StatusText = $"Replaced {count} match(es) and saved the solution.";
    }

    /// <summary>
    /// The navigator node as clipboard text (the navigator transfer document), or null with the
    /// reason in the status bar when it cannot be copied.
    /// </summary>
    internal string? GetNavigatorClipboardText(NavigatorNodeViewModel node)
    {
        try
        {
            return CaptureNavigatorTransfer(node).Serialize();
        }
        catch (InvalidOperationException ex)
        {
            StatusText = ex.Message;
            return null;
        }
    }

    // ---- Save As -------------------------------------------------------------------------

    /// <summary>
    /// Saves the solution to <paramref name="path"/>. A copy leaves the open solution on its own
    /// file; otherwise the solution moves to the new file and is saved there.
    /// </summary>
    internal async Task<bool> SaveSolutionAsAsync(string path, bool saveACopy, CancellationToken cancellationToken = default)
    {
        if (CurrentSolution is not { } solution)
            return false;
        // A solution that has no file yet has nothing to keep: its first file is where it is saved.
        if (saveACopy && !string.IsNullOrWhiteSpace(solution.FilePath))
        {
            try
            {
                await Task.Run(() => SolutionWriter.Save(solution, path), cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                WriteTerminalError?.Invoke($"Failed to save a copy of the solution: {ex.Message}\n");
                StatusText = "Could not save a copy of the solution";
                return false;
            }
            StatusText = "Saved a copy of the solution";
            return true;
        }
        var previousPath = solution.FilePath;
        solution.FilePath = path;
        if (await SaveCurrentSolutionCoreAsync(allowExternalChanges: true, cancellationToken))
        {
            UpdateWindowTitle();
            return true;
        }
        solution.FilePath = previousPath;
        return false;
    }
}
