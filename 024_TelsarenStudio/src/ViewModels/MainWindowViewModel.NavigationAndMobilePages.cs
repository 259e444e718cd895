/*
 * Opens tabs at diagnostic locations and moves to members for designer menus, recording a
 * navigation history entry before and after each member jump. It also repairs designer layout XML
 * after a type rename or move and generates missing interface members from a background snapshot.
 * Finally it covers Mobile pages: choosing where a page can go, creating and copying pages,
 * guarding moves and removals, and applying navigation graphs. Changes are applied at once and
 * then pushed onto `_undoManager` unless an undo or redo is already running. The outcome is
 * reported through `StatusText`. For designer repairs, `CaptureDesignerTypeReferences` must run
 * before the change and `RepairDesignerTypeReferences` after it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns the navigation key of the resolved source file, or the name as given when no source
    /// file matches it.
    /// </summary>
    private string ResolveSourceNavigationKey(string fileName)
    {
        var source = FindSourceFile(fileName);
        return source == null ? fileName : GetSourceNavigationKey(source);
    }

    /// <summary>
    /// When the name resolves, tabs are matched by `SourceFile` reference. Only when it does not
    /// resolve are they matched by case-insensitive file name, so a resolved file never matches
    /// another tab by name alone.
    /// </summary>
    private ItemTabViewModel? FindOpenItemTab(string fileName)
    {
        var source = FindSourceFile(fileName);
        return OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(tab =>
            source != null
            ? tab.SourceFile == source
            : tab.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Names that match no source file come back unchanged. A resolved name is replaced by the
    /// source file's own `Name`, which may differ in case from the one passed in.
    /// </summary>
    private string ResolveDebuggerUiFileName(string fileName)
    {
        return FindSourceFile(fileName)?.Name ?? fileName;
    }

    /// <summary>Opens (or focuses) the tab for a build/search diagnostic's
    /// file…</summary>
    internal void NavigateToFile(
        string fileName,
        int? sourceLine = null,
        int? matchColumn = null,
        int? matchLength = null)
    {
        // The source is resolved before the tab lookup because a file that is not open can only be
        // opened when it resolves and a solution is loaded.
        SourceFile? source = FindSourceFile(fileName);
        var tab = FindOpenItemTab(fileName);
        if (tab == null)
        {
            if (CurrentSolution == null || source is not { } resolved)
                return;
            // After opening, the tab is found again by reference. If `OpenFile` produced no
            // `ItemTabViewModel`, the method returns at the next check.
            OpenFile(resolved);
            tab = OpenTabs.OfType<ItemTabViewModel>()
                .FirstOrDefault(t => t.SourceFile == resolved);
        }
        if (tab == null) return;

        ActiveTab = tab;

        // Without a line, the method only activates the tab. The code view and member selection
        // are used only when a line is given.
        if (sourceLine is { } line)
        {
            ShowCodeViewForCodeEditing(tab);
            int? memberLine = tab.SelectMemberAtSourceLine(line);
            // A null result means no member was selected, so neither a highlight nor a scroll is
            // queued.
            if (memberLine is { } clamped)
            {
                // Use the clamped line (where the selection actually landed), not the
                // requested one — they differ when `line` is past the last line of
                // the file (build errors near EOF were failing the highlight).
                int highlightLine = tab.ActiveDocument is { LineCount: > 0 } doc
                    ? Math.Clamp(clamped, 1, doc.LineCount) : Math.Max(1, clamped);
                // Only match at the compile column if the click landed on the same
                // line selection actually settled on; otherwise fall back to first.
                tab.PendingHighlight = memberLine == highlightLine
                    && matchColumn is int col && matchLength is int len
                    ? (col, len) : null;
                // The scroll target is always the clamped line. For example, a 40-line document
                // with a clamped line of 45 scrolls to 40 and gets no column highlight, because 45
                // does not equal 40.
                tab.PendingScrollLine = highlightLine;
            }
        }
    }

    /// <summary>Navigate to a member by file + name, for designer context menus.</summary>
    internal void NavigateToMember(string fileName, string? memberName, MemberKind? memberKind, int? sourceLine = null)
    {
        // The place being left goes into the history before the jump, the member reached after it.
        RecordNavigation(CreateNavigationEntry());
        // The previous flag is saved and then restored rather than cleared, so an outer navigation
        // that is already in progress keeps its flag. While the flag is set, `NavigateToFile` runs
        // as part of this navigation.
        var wasNavigating = _navigationHistory.IsNavigating;
        _navigationHistory.IsNavigating = true;
        try { NavigateToFile(fileName, sourceLine); }
        finally { _navigationHistory.IsNavigating = wasNavigating; }
        // The tab is looked up again because `NavigateToFile` may have just opened it. If the file
        // could not be opened, only the departure entry stays in the history.
        var tab = FindOpenItemTab(fileName);
        if (tab == null) return;
        RecordNavigation(new NavigationLocation(GetSourceNavigationKey(tab.SourceFile), memberKind, memberName));
        ShowCodeViewForCodeEditing(tab);
        // Selection falls back in order: the member at the source line first, then the member with
        // the given name and kind, then the first member.
        bool lineSelected = sourceLine is not null && tab.SelectMemberAtSourceLine(sourceLine.Value) is not null;
        if (!lineSelected && memberName is not null)
            tab.SelectMemberByName(memberName, memberKind);
        else if (!lineSelected)
            tab.SelectFirstMember();
        tab.RequestEditorFocus();
    }

    // ── Designer type references ──

    private sealed class DesignerTypeReferenceChange
    {
        /// <summary>
        /// `Before` and `After` are filled in pairs, and only for changed files. They are handed to
        /// `ChangeDesignerTypeReferencesAction` for undo and redo.
        /// </summary>
        public List<SourceLayoutSnapshot> Before { get; } = new();
        public List<SourceLayoutSnapshot> After { get; } = new();
        public Dictionary<SourceFile, string> OriginalLayouts { get; } = new();
        /// <summary>
        /// Each file's type index as it stood at capture time, so the old type names of referenced
        /// sources can still be resolved after a rename.
        /// </summary>
        public Dictionary<SourceFile, ProjectControlTypeIndex> Owners { get; } = new();
    }

    /// <summary>
    /// Must run before the rename or move, because the indexes built here reflect the types of that
    /// moment. Without a solution it returns an empty change, which makes the later repair do
    /// nothing.
    /// </summary>
    private DesignerTypeReferenceChange CaptureDesignerTypeReferences()
    {
        var change = new DesignerTypeReferenceChange();
        if (CurrentSolution == null)
            return change;

        void Capture(ObservableCollection<SourceFile> sources, TelsarenProject? owner)
        {
            foreach (SourceFile source in sources)
            {
                // Files with a blank layout have no designer elements to repair, so they are not
                // captured.
                if (string.IsNullOrWhiteSpace(source.Layout))
                    continue;
                change.OriginalLayouts[source] = source.Layout;
                // Shared code is indexed with a null owner. Each project's index is built together
                // with the shared code.
                change.Owners[source] = ProjectControlTypeIndex.ForProject(owner, CurrentSolution.SharedCode);
            }
        }
        Capture(CurrentSolution.SharedCode, null);
        foreach (TelsarenProject project in CurrentSolution.Projects)
            Capture(project.Sources, project);
        return change;
    }

    /// <summary>
    /// Matches the whole name or a dot-separated prefix, ignoring case. For example,
    /// ("Forms.Main.Panel", "Forms.Main", "Forms.Home") gives "Forms.Home.Panel", while
    /// "Forms.MainX" is returned unchanged.
    /// </summary>
    private static string ReplaceTypePrefix(string type, string oldType, string newType)
    {
        if (type.Equals(oldType, StringComparison.OrdinalIgnoreCase))
            return newType;
        return type.StartsWith(oldType + ".", StringComparison.OrdinalIgnoreCase)
            ? newType + type[oldType.Length..]
            : type;
    }

    private void RepairDesignerTypeReferences(
        DesignerTypeReferenceChange change,
        SourceFile? renamed = null,
        string? newName = null)
    {
        if (CurrentSolution == null)
            return;

        // Maps each source to its current type name from freshly built indexes. Shared code is
        // indexed first, so a project's entry for the same source overwrites the shared one.
        var renamedTypeByFile = new Dictionary<SourceFile, string>();
        foreach (ProjectControlTypeIndex index in
            CurrentSolution.Projects.Select(CreateProjectControlTypeIndex)
                .Prepend(CreateProjectControlTypeIndex(null)))
        {
            foreach (KeyValuePair<SourceFile, string> entry in index.SourceKeys)
                renamedTypeByFile[entry.Key] = entry.Value;
        }

        // For an explicit rename, the new name keeps the old type's dotted directory. For example,
        // old "Pages.Home" with new name "Start" gives "Pages.Start"; an old name with no dot
        // gives just "Start". Every type under that prefix in the captured index is then
        // overridden.
        if (renamed != null && newName != null)
        {
            foreach (ProjectControlTypeIndex index in change.Owners.Values.Distinct())
            {
                if (!index.SourceKeys.TryGetValue(renamed, out string? oldType))
                    continue;
                string directory = oldType[..(oldType.LastIndexOf('.') + 1)];
                string newType = directory + newName;
                foreach (KeyValuePair<SourceFile, string> entry in index.SourceKeys)
                    renamedTypeByFile[entry.Key] = ReplaceTypePrefix(entry.Value, oldType, newType);
            }
        }

        // Each captured file is repaired against its own captured index. Layouts that fail to
        // parse as XML are skipped without error.
        foreach ((SourceFile source, ProjectControlTypeIndex index) in change.Owners)
        {
            if (string.IsNullOrWhiteSpace(source.Layout))
                continue;
            XElement root;
            try { root = XElement.Parse(source.Layout); }
            catch { continue; }
            bool changed = false;
            foreach (XElement element in root.Descendants()
                .Where(element => element.Attribute("name") != null))
            {
                // Only elements that have a `name` attribute are treated as designer controls.
                // Their element name is looked up as a type in the old index.
                SourceFile? candidate = index.Find(element.Name.LocalName);
                if (candidate is null ||
                    !renamedTypeByFile.TryGetValue(candidate, out string? newTypeName))
                {
                    continue;
                }
                string oldTypeName = index.SourceKeys[candidate];
                // Skipped when the type keeps its name or the element already carries the new
                // name, so a second repair run changes nothing.
                if (newTypeName.Equals(oldTypeName, StringComparison.Ordinal) ||
                    newTypeName.Equals(element.Name.LocalName, StringComparison.Ordinal))
                {
                    continue;
                }
                element.Name = newTypeName;
                changed = true;
            }
            if (!changed)
                continue;
            // The repaired XML is written back with formatting kept and its newlines normalised.
            // The recorded before snapshot is the layout captured before the change.
            string repaired = LayoutSerializer.NormaliseNewLines(
                root.ToString(SaveOptions.None));
            change.Before.Add(new SourceLayoutSnapshot(
                source, change.OriginalLayouts[source]));
            change.After.Add(new SourceLayoutSnapshot(source, repaired));
        }
        // Runs even when no file changed, in which case the list of layouts is empty.
        ApplySourceLayouts(change.After);

        RefreshOpenDesignerLibraries();
    }

    /// <summary>
    /// Repairs the layouts immediately, then wraps the original action so that undo and redo also
    /// swap the repaired layouts. The change must have been captured before that action ran.
    /// </summary>
    private IUndoAction WithDesignerTypeReferences(
        IUndoAction action, DesignerTypeReferenceChange change)
    {
        RepairDesignerTypeReferences(change);
        return new ChangeDesignerTypeReferencesAction(
            this,
            action,
            change.Before,
            change.After);
    }

    /// <summary>
    /// Removes the stored pre-rename snapshots for the source, so a second call returns empty
    /// lists. Each snapshot is paired with the file's current layout as its after state.
    /// </summary>
    internal (IReadOnlyList<SourceLayoutSnapshot> Before, IReadOnlyList<SourceLayoutSnapshot> After)
        TakeDesignerRenameLayouts(SourceFile source)
    {
        var before = _designerRenameLayouts.Remove(source, out var layouts)
            ? layouts
            : [];
        return (before, before.Select(static snapshot =>
                new SourceLayoutSnapshot(snapshot.SourceFile, snapshot.SourceFile.Layout))
            .ToArray());
    }

    public bool CanGenerateMissingInterfaceMembers =>
        !_isGeneratingInterfaceMembers && !IsSolutionReadOnly &&
        CurrentSolution != null && GetTargetClassFile() != null;

    /// <summary>
    /// Without a target class file, the command completes at once and does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGenerateMissingInterfaceMembers))]
    private Task GenerateMissingInterfaceMembers()
    {
        var sourceFile = GetTargetClassFile();
        return sourceFile == null
            ? Task.CompletedTask
            : GenerateInterfaceMembersAsync(sourceFile);
    }

    internal async Task GenerateInterfaceMembersAsync(
        SourceFile source,
        IReadOnlyList<string>? interfaces = null,
        bool generateMembers = true)
    {
        // The flag blocks re-entry while a run is awaiting. Read-only solutions and a missing
        // solution also end the call silently.
        if (_isGeneratingInterfaceMembers || IsSolutionReadOnly ||
            CurrentSolution is not { } solution)
        {
            return;
        }
        // A project's own source uses that project. A shared-code source uses the active project
        // or, failing that, the first project. A source found in neither is not handled.
        TelsarenProject? project = solution.Projects.FirstOrDefault(
            p => p.Sources.Contains(source)) ??
            (solution.SharedCode.Contains(source)
                ? ActiveProject ?? solution.Projects.FirstOrDefault()
                : null);
        if (project == null)
            return;

        // Raising the flag and notifying disables the command for the whole run. The `finally`
        // block always clears it again.
        _isGeneratingInterfaceMembers = true;
        NotifyInterfaceGenerationState();
        try
        {
            // Open tabs are synchronised before `before` and the snapshot are read, so both see
            // current editor text.
            foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
                tab.SynchroniseForSemanticRename();

            // Code, revision, configuration fingerprint and disk generation are captured here and
            // compared after the background work finishes.
            string before = source.Code;
            long revision = solution.SolutionRevision;
            string configuration = RenameConfigurationFingerprint(solution);
            long diskGeneration = _solutionDiskGeneration;
            var snapshot = EditorCompilationSnapshot.Capture(solution, project, true);
            StatusText = generateMembers
                ? "Generating missing interface members..."
                : "Updating interfaces...";

            // The build runs on the thread pool against the snapshot. The UI state is only touched
            // after the await.
            InterfaceGenerationResult result = await Task.Run(() =>
                InterfaceMemberGenerationService.Build(
                    snapshot, source.Id, interfaces, generateMembers));

            // If anything captured earlier has changed, the result is discarded rather than
            // merged, because it was computed from stale code.
            if (!ReferenceEquals(CurrentSolution, solution) ||
                solution.SolutionRevision != revision || source.Code != before ||
                IsSolutionReadOnly || _solutionDiskGeneration != diskGeneration ||
                RenameConfigurationFingerprint(solution) != configuration)
            {
                StatusText = "The solution changed while interface members were being checked. Try again.";
                return;
            }
            if (!result.Success)
            {
                StatusText = result.Error;
                return;
            }
            // Code is only written back when it differs. `Redo` applies it, and its callback
            // refreshes the inspector, dirty state and source listeners.
            if (result.Code != before)
            {
                var action = new GenerateInterfaceMembersAction(
                    source,
                    before,
                    result.Code,
                    () =>
                    {
                        Inspector.UpdateForNode(
                            SelectedNavigatorNode, CurrentSolution);
                        UpdateDirtyState();
                        NotifySourceChanged();
                    });
                action.Redo();
                if (!_undoManager.IsUndoRedoInProgress)
                    _undoManager.Push(action);
            }
            // The status depends on the member count. For example, 1 gives "Generated 1 interface
            // member", 3 gives "Generated 3 interface members" and 0 gives the nothing-to-generate
            // message.
            StatusText = generateMembers
                ? result.MemberCount == 0
                    ? "No missing interface members to generate"
                    : $"Generated {result.MemberCount} interface member{(result.MemberCount == 1 ? "" : "s")}"
                : "Interfaces updated";
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown by the background build, ends as a status message
            // instead of propagating.
            StatusText = "Cannot generate interface members: " + ex.Message;
        }
        finally
        {
            _isGeneratingInterfaceMembers = false;
            NotifyInterfaceGenerationState();
        }
    }

    /// <summary>
    /// The property and the command's `CanExecute` are raised together so that bound buttons
    /// re-query the state.
    /// </summary>
    private void NotifyInterfaceGenerationState()
    {
        OnPropertyChanged(nameof(CanGenerateMissingInterfaceMembers));
        GenerateMissingInterfaceMembersCommand.NotifyCanExecuteChanged();
    }

    // ── Mobile Page commands ──

    public bool CanAddMobilePage => !IsSolutionReadOnly &&
        GetMobilePageInsertTarget() is not null;

    private InsertTarget? GetMobilePageInsertTarget() =>
        GetMobilePageInsertTarget(SelectedNavigatorNode);

    internal bool CanAddMobilePageAt(NavigatorNodeViewModel? node) =>
        !IsSolutionReadOnly && GetMobilePageInsertTarget(node) is not null;

    /// Create Page is available for any non-generated folder of any Mobile
    /// project. Selected source files are not silently re-parented into a
    /// sibling folder.
    private InsertTarget? GetMobilePageInsertTarget(NavigatorNodeViewModel? node)
    {
        // A null node falls back to the active project, but a node without a project yields none.
        // Test-scope nodes are rejected.
        TelsarenProject? project = node?.Project ?? (node == null ? ActiveProject : null);
        if (CurrentSolution == null || project?.Type != ProjectType.Mobile ||
            (node != null && node.BuildScope == SourceBuildScope.Test))
        {
            return null;
        }
        // Only folder, project-folder and source-leaf nodes can host a new page.
        if (node != null && node.NodeKind is not (NavigatorNodeKind.ProjectFolder
            or NavigatorNodeKind.Folder or NavigatorNodeKind.SourceFileLeaf))
        {
            return null;
        }
        SourceFile? selected = node?.SourceFile;
        // Pages cannot be inserted beside another page, a test file, or a file that belongs
        // to a parent module. This keeps a new page from being quietly placed in a sibling's
        // folder.
        if (selected is not null && (selected.Kind == SourceKind.MobilePage ||
            selected.BuildScope == SourceBuildScope.Test ||
            selected.ParentModule.Length != 0 ||
            selected.ParentModuleId.Length != 0))
        {
            return null;
        }
        // The folder comes from the selected file's folder, then the node's folder path, then the
        // project root "".
        return new InsertTarget(
            project.Sources,
            project,
            node?.SourceFile?.Folder ?? node?.FolderPath ?? "");
    }

    /// Add a new empty Page to the selected Mobile project's source tree.
    [RelayCommand(CanExecute = nameof(CanAddMobilePage))]
    private void AddMobilePage()
    {
        SourceFile? item = AddMobilePageCore(GetMobilePageInsertTarget());
        if (item != null)
            SelectAndEditNewNode(item);
    }

    private SourceFile? AddMobilePageCore(
        InsertTarget? target, string? coalescingKey = null,
        string? coalescingDescription = "Add Mobile page")
    {
        // The read-only check runs before the target check, so a blocked mutation is reported even
        // when there is no target.
        if (BlockReadOnlyMutation("add a mobile page"))
            return null;
        if (target == null) return null;
        // The name is made unique within the target collection only.
        string name = GenerateUniqueNumberedName("Page", target.Value.Collection);
        var item = new SourceFile
        {
            Name = name,
            Kind = SourceKind.MobilePage,
            Code = $"Class {name} Inherits MobilePage\n\nEnd Class",
            Folder = target.Value.FolderPath
        };
        // The page layout is keyed by the item's `Id` parsed as a Guid, so `Id` must be a Guid
        // string.
        item.Layout = MobilePageLayoutFactory.CreateEmpty(Guid.Parse(item.Id));
        // The item is added and subscribed before the structure refresh so that the rebuilt
        // navigator and the startup choices include it.
        target.Value.Collection.Add(item);
        SubscribeToSourceFile(item);
        MobileStructureChanged();
        RefreshOpenAppStartupChoicesForSource(item, target.Value.Project);
        // With a coalescing key, the push may merge into an earlier entry under the given
        // description. Otherwise it becomes its own undo step.
        if (!_undoManager.IsUndoRedoInProgress)
        {
            var action = new AddItemAction(this, item, target.Value.Project);
            if (coalescingKey != null)
                _undoManager.PushCoalesced(action, coalescingKey, coalescingDescription);
            else
                _undoManager.Push(action);
        }
        return item;
    }

    /// Returns the current selection's target when it lies in the given Mobile
    /// project, otherwise the project's root folder.
    private InsertTarget? GetMobileNavigationPageInsertTarget(TelsarenProject project)
    {
        // The current selection is reused only when it lies in the same project. Otherwise the
        // page goes to the project root.
        if (project.Type != ProjectType.Mobile ||
            CurrentSolution?.Projects.Contains(project) != true)
            return null;
        InsertTarget? selected = GetMobilePageInsertTarget();
        return selected?.Project == project
            ? selected
            : new InsertTarget(project.Sources, project, "");
    }

    /// <summary>
    /// Sets `_structureDirty`, rebuilds the navigator, updates the dirty state and notifies that
    /// the source changed.
    /// </summary>
    private void MobileStructureChanged()
    {
        _structureDirty = true;
        RebuildNavigator(true);
        UpdateDirtyState();
        NotifySourceChanged();
    }

    /// <summary>
    /// Returns true and sets the status only when the application project is Mobile. Callers stop
    /// the operation on true.
    /// </summary>
    private bool RejectMobileOperation(string operation)
    {
        if (ApplicationProject?.Type != ProjectType.Mobile)
            return false;
        StatusText = $"Mobile project '{ApplicationProject.Name}': {operation} is not supported for Mobile applications.";
        return true;
    }

    /// <summary>
    /// A page counts as referenced when it is the default page by name (ignoring case), or when any
    /// navigation node's `SourceId` in "D" format equals its `Id` (ignoring case). A null project
    /// yields false.
    /// </summary>
    private static bool IsReferencedMobilePage(
        SourceFile source, TelsarenProject project) => project?.Type == ProjectType.Mobile &&
        source.Kind == SourceKind.MobilePage &&
        (project.BuildSettings.DefaultMobilePage.Equals(
             source.Name, StringComparison.OrdinalIgnoreCase) ||
         project.Metadata.MobileNavigation?.Nodes().Any(
             node => node.SourceId?.ToString("D").Equals(
                 source.Id, StringComparison.OrdinalIgnoreCase) == true) == true);

    private bool RejectReferencedMobilePageRemoval(SourceFile source, TelsarenProject project)
    {
        if (!IsReferencedMobilePage(source, project))
            return false;
        StatusText = $"Cannot remove mobile page '{source.Name}'. Reassign its navigation roots first.";
        return true;
    }

    /// <summary>
    /// Moves within the same project are always allowed. When `from` is null, the referenced-page
    /// check yields false, because it tests the project's type with a null-conditional.
    /// </summary>
    private bool RejectMobileSourceMove(SourceFile source, TelsarenProject? from, TelsarenProject? to)
    {
        if (from == to)
            return false;
        if (RejectReferencedMobilePageRemoval(source, from!))
            return true;
        // A Mobile solution may contain Windows solution roots, but its
        // project kinds remain closed: mobile file kinds cannot leave, and
        // Windows/API/dev kinds cannot enter a Mobile project.
        if ((source.Kind == SourceKind.MobilePage &&
                to?.Type != ProjectType.Mobile) ||
            (to?.Type == ProjectType.Mobile &&
                source.Kind is not (SourceKind.MobilePage or SourceKind.Class or
                    SourceKind.Container or SourceKind.Enum or
                    SourceKind.Module or SourceKind.Interface)))
        {
            StatusText = $"Cannot move {source.Kind} to this project or shared code.";
            return true;
        }
        return false;
    }

    private static void RemapMobilePageLayout(SourceFile source)
    {
        // Sources of other kinds keep their layout untouched. A blank page layout is replaced with
        // a new empty layout keyed by the page's `Id`.
        if (source.Kind != SourceKind.MobilePage) return;
        if (string.IsNullOrWhiteSpace(source.Layout))
        {
            source.Layout = MobilePageLayoutFactory.CreateEmpty(Guid.Parse(source.Id));
            return;
        }
        // Give the copied page fresh control, row and column ids so they cannot
        // collide with the original page's.
        var original = MobileLayoutSerializer.Deserialize(source.Layout);
        // Each control, row and column id gets a fresh Guid. The lookups below rely on each item's
        // `Id` equalling its dictionary key.
        var ids = original.Controls.Keys.ToDictionary(id => id, _ => Guid.NewGuid());
        var rowIds = original.Rows.Keys.ToDictionary(id => id, _ => Guid.NewGuid());
        var columnIds = original.Columns.Keys.ToDictionary(
            id => id, _ => Guid.NewGuid());
        var remapped = new MobileLayoutDocument
        {
            PageId = Guid.Parse(source.Id),
            Version = original.Version, Spacing = original.Spacing,
            Header = original.Header, PrimaryGroupSize = original.PrimaryGroupSize,
            SecondaryGroupSize = original.SecondaryGroupSize
        };
        // A group or container may hold control, row or column ids; ids found in no map pass
        // through unchanged rather than throwing.
        Guid Map(Guid id) => ids.TryGetValue(id, out Guid mapped) || rowIds.TryGetValue(id, out mapped)
            || columnIds.TryGetValue(id, out mapped) ? mapped : id;
        // `InitialProperties` is copied into a new ordinal dictionary, so editing the copy does
        // not change the original page.
        foreach (var control in original.Controls.Values)
            remapped.Controls.Add(ids[control.Id], new MobileLayoutControl
            {
                Id = ids[control.Id], Name = control.Name, Type = control.Type,
                InstanceClass = control.InstanceClass,
                ExpanderSizing = control.ExpanderSizing, Scope = control.Scope,
                Sizing = control.Sizing,
                IsDesignerLocked = control.IsDesignerLocked,
                InitialProperties = new Dictionary<string, string>(
                    control.InitialProperties, StringComparer.Ordinal)
            });
        // Expander children are mapped after every control has been added, so an expander can
        // refer to controls that come after it.
        foreach (var expander in original.Controls.Values.Where(control => control.IsExpander))
            remapped.Controls[ids[expander.Id]].ExpanderChildIds.AddRange(
                expander.ExpanderChildIds.Select(Map));
        foreach (var row in original.Rows.Values)
        {
            var mapped = new MobileLayoutRow
            {
                Id = rowIds[row.Id],
                Name = row.Name,
                Sizing = row.Sizing,
                IsDesignerLocked = row.IsDesignerLocked
            };
            // Row and column child ids go through `Map`, because a child may be a control, row or
            // column.
            mapped.ChildIds.AddRange(row.ChildIds.Select(Map));
            remapped.Rows.Add(mapped.Id, mapped);
        }
        foreach (var column in original.Columns.Values)
        {
            var mapped = new MobileLayoutColumn
            {
                Id = columnIds[column.Id],
                Name = column.Name,
                Sizing = column.Sizing,
                IsDesignerLocked = column.IsDesignerLocked
            };
            mapped.ChildIds.AddRange(column.ChildIds.Select(Map));
            remapped.Columns.Add(mapped.Id, mapped);
        }
        remapped.PrimaryControlIds.AddRange(original.PrimaryControlIds.Select(Map));
        remapped.SecondaryControlIds.AddRange(original.SecondaryControlIds.Select(Map));
        // The footer row id is remapped when present and stays null otherwise.
        remapped.FooterRowId = original.FooterRowId is { } footer ? Map(footer) : null;
        source.Layout = MobileLayoutSerializer.Serialize(remapped);
    }

    /// <summary>
    /// Applies a complete mobile navigation graph as one undoable unit.
    /// </summary>
    public bool ChangeMobileNavigation(TelsarenProject project, MobileNavigationDocument document)
    {
        return ChangeMobileNavigationCore(project, document, null, "Change Mobile navigation");
    }

    private bool ChangeMobileNavigationCore(
        TelsarenProject project, MobileNavigationDocument document,
        string? coalescingKey, string? coalescingDescription)
    {
        // Fails without a message when the project is not a Mobile project in the current
        // solution, and also when a read-only mutation is blocked.
        if (BlockReadOnlyMutation("change mobile navigation") ||
            CurrentSolution?.Projects.Contains(project) != true ||
            project.Type != ProjectType.Mobile)
        {
            return false;
        }
        // All validation errors are joined into one status line, and nothing is applied.
        var validation = document.Validate();
        if (validation.Count != 0)
        {
            StatusText = string.Join(" ", validation.Select(error => error.Message));
            return false;
        }
        // The previous graph may be null, and a null `before` is passed to the undo action as is.
        var before = project.Metadata.MobileNavigation?.DeepClone();
        string oldDefault = project.BuildSettings.DefaultMobilePage;
        var after = document.DeepClone();
        // Returns false only when no default page is set and the graph is unchanged. When a
        // default page exists, the change is applied even if the graph is equal.
        if (oldDefault.Length == 0 && before?.ContentEquals(after) == true)
            return false;
        // The graph is applied before the undo entry is pushed. The old default page name is kept
        // in the action for undo.
        ApplyMobileNavigation(project, after, "");
        if (!_undoManager.IsUndoRedoInProgress)
        {
            var action = new ChangeMobileNavigationAction(
                this, project, before, oldDefault, after);
            if (coalescingKey != null)
                _undoManager.PushCoalesced(action, coalescingKey, coalescingDescription);
            else _undoManager.Push(action);
        }
        return true;
    }
}
