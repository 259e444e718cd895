using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Telsaren.StdLib;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    public void OpenLocalisation(TelsarenProject project, bool showBuiltInText = false)
    {
        if (_disposed || CurrentSolution?.Projects.Contains(project) != true) return;
        // At most one localisation editor per project; reopening reuses the existing tab.
        var editor = OpenTabs.OfType<LocalisationEditorViewModel>().FirstOrDefault(tab => tab.Project == project);
        if (editor is null)
        {
            editor = new LocalisationEditorViewModel(project,
                (next, gesture) => CommitLocalisation(project, next, gesture),
                () => IsSolutionReadOnly || CurrentSolution?.Projects.Contains(project) != true,
                () => { UpdateDirtyState(); NotifyUndoRedoAvailabilityChanged(); });
            OpenTabs.Add(editor);
        }
        if (showBuiltInText) editor.SelectedPage = 1;
        ActiveTab = editor;
    }

    private void CommitLocalisation(TelsarenProject project, ProjectLocalisationSnapshot next, string? gesture)
    {
        if (IsSolutionReadOnly || CurrentSolution?.Projects.Contains(project) != true) return;
        var before = ProjectLocalisationSnapshot.Capture(project);
        // An unchanged snapshot pushes no undo action and marks nothing dirty.
        if (before.ContentEquals(next)) return;
        ApplyLocalisation(project, next);
        // During undo or redo the snapshot is still applied, but no action is pushed, or the stack
        // would record its own replay.
        if (_undoManager.IsUndoRedoInProgress) return;
        // Edits with the same gesture fold into the pending undo action, so one undo reverts the
        // whole gesture to the state before its first edit.
        if (gesture is not null && _undoManager.NextUndoAction is ChangeProjectLocalisationAction pending &&
            pending.Matches(project, gesture))
        {
            pending.Update(next);
            return;
        }
        _undoManager.Push(new ChangeProjectLocalisationAction(this, project, before, next, gesture));
    }

    internal void ApplyLocalisation(TelsarenProject project, ProjectLocalisationSnapshot snapshot)
    {
        if (IsSolutionReadOnly || CurrentSolution?.Projects.Contains(project) != true) return;
        snapshot.Apply(project);
        _structureDirty = true;
        UpdateDirtyState();
    }

    private bool FlushProjectEditorEdits()
    {
        // Stops at the first editor whose edits fail validation and focuses it; theme edits are
        // flushed only after every localisation editor succeeded.
        foreach (var editor in OpenTabs.OfType<LocalisationEditorViewModel>())
        {
            if (!editor.FlushEdits())
            {
                ActiveTab = editor;
                StatusText = editor.LocalisationValidationMessage;
                return false;
            }
        }
        return FlushApplicationThemeEdits();
    }

    private void CloseLocalisationEditor(LocalisationEditorViewModel editor, bool discardDraft = false)
    {
        // An invalid draft keeps the tab open and focused unless discardDraft is set.
        if (!discardDraft && !editor.FlushEdits())
        {
            ActiveTab = editor;
            StatusText = editor.LocalisationValidationMessage;
            return;
        }
        var index = OpenTabs.IndexOf(editor);
        var wasActive = ActiveTab == (object)editor;
        editor.Dispose();
        OpenTabs.Remove(editor);
        // Activates the tab before the closed one, or the new first tab when index 0 closed; the
        // navigator takes over when no tabs remain.
        if (wasActive) ActiveTab = OpenTabs.Count > 0 ? OpenTabs[Math.Max(index - 1, 0)] : NavigatorTab;
        UpdateDirtyState();
    }

    private static string GetLocalisationWorkspaceKey(TelsarenProject project) => "localisation:" + project.Id;

    private bool RestoreLocalisationWorkspaceTab(ProjectWorkspaceTabState state)
    {
        // Matches the key from GetLocalisationWorkspaceKey; a project no longer in the solution
        // leaves the tab unrestored.
        var project = CurrentSolution?.Projects.FirstOrDefault(candidate => state.SourceKey == GetLocalisationWorkspaceKey(candidate));
        if (project is null) return false;
        OpenLocalisation(project, false);
        if (ActiveTab is LocalisationEditorViewModel editor && Enum.TryParse<LocalisationPlatform>(state.ViewMode, out var platform))
            editor.SelectedPlatform = editor.PlatformOptions.FirstOrDefault(option => option.Platform == platform) ?? editor.PlatformOptions[0];
        return true;
    }

    public bool CanAddMobilePage => !IsSolutionReadOnly && GetMobilePageInsertTarget() is not null;

    private InsertTarget? GetMobilePageInsertTarget() => GetMobilePageInsertTarget(SelectedNavigatorNode);

    internal bool CanAddMobilePageAt(NavigatorNodeViewModel? node)
        => !IsSolutionReadOnly && GetMobilePageInsertTarget(node) is not null;

    private InsertTarget? GetMobilePageInsertTarget(NavigatorNodeViewModel? node)
    {
        // A null node falls back to the active project; a node without a project yields no target.
        var project = node?.Project ?? (node is null ? ActiveProject : null);
        if (CurrentSolution is null || project?.Type != ProjectType.Mobile ||
            (node is not null && node.BuildScope == SourceBuildScope.Platform))
            return null;
        if (node is { NodeKind: not (NavigatorNodeKind.ProjectFolder or NavigatorNodeKind.Folder or NavigatorNodeKind.SourceFileLeaf) })
            return null;
        var source = node?.SourceFile;
        // Class files, platform-scoped sources and sources under a parent module cannot host a new
        // page beside them.
        if (source is not null && (source.Kind == SourceKind.Class || source.BuildScope == SourceBuildScope.Platform ||
            source.ParentModule.Length != 0 || source.ParentModuleId.Length != 0))
            return null;

        // The folder comes from the selected file, else the node's folder path, else the project
        // root.
        return new InsertTarget(project.Sources, project, node?.SourceFile?.Folder ?? node?.FolderPath ?? "");
    }

    [RelayCommand(CanExecute = nameof(CanAddMobilePage))]
    private void AddMobilePage()
    {
        var file = AddMobilePageCore(GetMobilePageInsertTarget());
        if (file is not null) SelectAndEditNewNode(file, false);
    }

    private SourceFile? AddMobilePageCore(
        InsertTarget? target, string? coalescingKey = null,
        string coalescingDescription = "Add Mobile page")
    {
        if (BlockReadOnlyMutation("add a mobile page")) return null;
        if (target is null) return null;
        var name = GenerateUniqueNumberedName("Page", target.Value.Collection);
        var file = new SourceFile
        {
            Name = name, Kind = SourceKind.MobilePage, Code = $"Class {name} Inherits MobilePage\n\nEnd Class",
            Folder = target.Value.FolderPath
        };
        // The layout's PageId is bound to the file's Id, so Id must be a GUID string.
        file.Layout = MobilePageLayoutFactory.CreateEmpty(Guid.Parse(file.Id));
        target.Value.Collection.Add(file);
        SubscribeToSourceFile(file);
        MobileStructureChanged();
        RefreshOpenAppStartupChoicesForSource(file, target.Value.Project);
        if (!_undoManager.IsUndoRedoInProgress)
        {
            var action = new AddItemAction(this, file, target.Value.Project);
            // With a coalescing key the add joins the grouped undo entry named by
            // coalescingDescription.
            if (coalescingKey is null) _undoManager.Push(action); else _undoManager.PushCoalesced(action, coalescingKey, coalescingDescription);
        }
        return file;
    }

    /// <summary>
    /// The selected insert location is used only when it belongs to this project; otherwise pages
    /// go to the project root folder.
    /// </summary>
    private InsertTarget? GetMobileNavigationPageInsertTarget(TelsarenProject project)
        => project.Type == ProjectType.Mobile && CurrentSolution?.Projects.Contains(project) == true
            ? GetMobilePageInsertTarget() is { Project: var selectedProject } target && selectedProject == project
                ? target : new InsertTarget(project.Sources, project, "")
            : null;

    private void MobileStructureChanged()
    {
        _structureDirty = true; RebuildNavigator(true); UpdateDirtyState(); NotifySourceChanged();
    }

    private bool RejectMobileOperation(string operation)
    {
        if (ApplicationProject?.Type != ProjectType.Mobile) return false;
        StatusText = $"Mobile project '{ApplicationProject.Name}': {operation} is not supported for Mobile applications.";
        return true;
    }

    /// <summary>
    /// A page counts as referenced when it is the legacy default page by name, ignoring case, or
    /// any navigation node's SourceId equals its Id.
    /// </summary>
    internal static bool IsReferencedMobilePage(SourceFile source, TelsarenProject project)
        => project is { Type: ProjectType.Mobile } && source.Kind == SourceKind.MobilePage &&
           (project.BuildSettings.DefaultMobilePage.Equals(source.Name, StringComparison.OrdinalIgnoreCase) ||
            project.Metadata.MobileNavigation?.Nodes().Any(node => node.SourceId?.ToString("D")
                .Equals(source.Id, StringComparison.OrdinalIgnoreCase) == true) == true);

    private bool RejectReferencedMobilePageRemoval(SourceFile source, TelsarenProject project)
    {
        if (!IsReferencedMobilePage(source, project)) return false;
        StatusText = $"Cannot remove mobile page '{source.Name}'. Reassign its navigation roots first.";
        return true;
    }

    private bool RejectMobileSourceMove(SourceFile source, TelsarenProject? from, TelsarenProject? to)
    {
        // Moves within one project are never blocked; leaving a project is blocked for pages still
        // referenced by navigation.
        if (from == to) return false;
        if (RejectReferencedMobilePageRemoval(source, from!)) return true;
        // && binds tighter than ||: pages may only go to Mobile projects, and Mobile projects
        // accept only views, classes, windows, dialogs and pages.
        if (source.Kind == SourceKind.MobilePage && to?.Type != ProjectType.Mobile ||
            to?.Type == ProjectType.Mobile && source.Kind is not (SourceKind.View or SourceKind.Class or SourceKind.Window or
                SourceKind.Dialog or SourceKind.MobilePage))
        {
            StatusText = $"Cannot move {source.Kind} to this project or shared code.";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gives a copied page fresh control, row and column ids and a PageId equal to its own Id, so
    /// copy and original share no layout ids.
    /// </summary>
    private static void RemapMobilePageLayout(SourceFile source)
    {
        if (source.Kind != SourceKind.MobilePage) return;
        if (string.IsNullOrWhiteSpace(source.Layout)) { source.Layout = MobilePageLayoutFactory.CreateEmpty(Guid.Parse(source.Id)); return; }
        var original = MobileLayoutSerializer.Deserialize(source.Layout);
        // Every id named by rows, columns, expanders and the primary and secondary groups must be
        // a key of Controls, or the dictionary lookup throws.
        var ids = original.Controls.Keys.ToDictionary(id => id, _ => Guid.NewGuid());
        var rowIds = original.Rows.Keys.ToDictionary(id => id, _ => Guid.NewGuid());
        var columnIds = original.Columns.Keys.ToDictionary(id => id, _ => Guid.NewGuid());
        var document = new MobileLayoutDocument
        {
            PageId = Guid.Parse(source.Id), Version = original.Version, Spacing = original.Spacing,
            Header = original.Header, TitleStyle = original.TitleStyle, ToolbarPlacement = original.ToolbarPlacement,
            PrimaryGroupSize = original.PrimaryGroupSize, SecondaryGroupSize = original.SecondaryGroupSize
        };
        // Toolbar actions are carried over as they are, without id remapping.
        document.ToolbarActions.AddRange(original.ToolbarActions);
        foreach (var control in original.Controls.Values)
            document.Controls.Add(ids[control.Id], new MobileLayoutControl { Id = ids[control.Id], Name = control.Name,
                Type = control.Type, InstanceClass = control.InstanceClass, ExpanderSizing = control.ExpanderSizing, Scope = control.Scope,
                Sizing = control.Sizing, IsDesignerLocked = control.IsDesignerLocked,
                InitialProperties = new Dictionary<string, string>(control.InitialProperties, StringComparer.Ordinal) });
        foreach (var control in original.Controls.Values.Where(control => control.IsExpander))
            document.Controls[ids[control.Id]].ExpanderChildIds.AddRange(control.ExpanderChildIds.Select(id => ids[id]));
        foreach (var row in original.Rows.Values)
        {
            var next = new MobileLayoutRow { Id = rowIds[row.Id], Name = row.Name, Sizing = row.Sizing, IsDesignerLocked = row.IsDesignerLocked };
            next.ChildIds.AddRange(row.ChildIds.Select(id => ids[id]));
            document.Rows.Add(next.Id, next);
        }
        foreach (var column in original.Columns.Values)
        {
            var next = new MobileLayoutColumn { Id = columnIds[column.Id], Name = column.Name, Sizing = column.Sizing, IsDesignerLocked = column.IsDesignerLocked };
            next.ChildIds.AddRange(column.ChildIds.Select(id => ids[id]));
            document.Columns.Add(next.Id, next);
        }
        document.PrimaryControlIds.AddRange(original.PrimaryControlIds.Select(id => ids[id]));
        document.SecondaryControlIds.AddRange(original.SecondaryControlIds.Select(id => ids[id]));
        source.Layout = MobileLayoutSerializer.Serialize(document);
    }

    public bool ChangeMobileNavigation(TelsarenProject project, MobileNavigationDocument document)
        => ChangeMobileNavigationCore(project, document, null, "Change Mobile navigation");

    private bool ChangeMobileNavigationCore(
        TelsarenProject project, MobileNavigationDocument document,
        string? coalescingKey, string coalescingDescription)
    {
        if (BlockReadOnlyMutation("change mobile navigation") || CurrentSolution is null ||
            !CurrentSolution.Projects.Contains(project) || project.Type != ProjectType.Mobile) return false;
        var errors = document.Validate();
        if (errors.Count != 0) { StatusText = string.Join(" ", errors.Select(error => error.Message)); return false; }
        // Cloned before applying so the undo action holds the earlier state; null means the
        // project had no navigation document.
        var before = project.Metadata.MobileNavigation?.DeepClone();
        var legacy = project.BuildSettings.DefaultMobilePage;
        var after = document.DeepClone();
        // A legacy DefaultMobilePage forces the change through even when the navigation content is
        // unchanged, because applying always clears that legacy value and the undo action keeps it
        // for restoring.
        if (legacy.Length == 0 && before?.ContentEquals(after) == true) return false;
        ApplyMobileNavigation(project, after, "");
        if (!_undoManager.IsUndoRedoInProgress)
        {
            var action = new ChangeMobileNavigationAction(this, project, before, legacy, after);
            if (coalescingKey is null) _undoManager.Push(action); else _undoManager.PushCoalesced(action, coalescingKey, coalescingDescription);
        }
        return true;
    }

    internal void ApplyMobileNavigation(TelsarenProject project, MobileNavigationDocument? document, string legacy)
    {
        // Stored as its own clone so the project never shares an instance with the undo action or
        // the caller.
        project.Metadata.MobileNavigation = document?.DeepClone();
        project.BuildSettings.DefaultMobilePage = legacy;
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>().Where(tab => tab.Project == project)) tab.RefreshMobileNavigationPresentation();
        RefreshOpenMobileAppSettings(project);
        MobileStructureChanged();
    }

    internal bool SetMobileStartPage(TelsarenProject project, SourceFile? page)
    {
        // Only a shared-scope Mobile page of this project whose Id parses to a non-empty GUID can
        // become the start page.
        if (page is null || page.Kind != SourceKind.MobilePage || page.BuildScope != SourceBuildScope.Shared ||
            !project.Sources.Contains(page) || !Guid.TryParse(page.Id, out var pageId) || pageId == Guid.Empty) return false;
        // Without a navigation document, picking the legacy default page changes nothing; any
        // other page creates a single Page root, which also clears the legacy default.
        if (project.Metadata.MobileNavigation is null)
            return page.Name.Equals(project.BuildSettings.DefaultMobilePage, StringComparison.OrdinalIgnoreCase) ? false :
                ChangeMobileNavigation(project, new MobileNavigationDocument { Root = new MobileNavigationNode
                    { Id = Guid.NewGuid(), Kind = MobileNavigationNodeKind.Page, SourceId = pageId } });
        return EditMobileNavigation(project, document =>
        {
            var start = document.GetStartPageNode();
            if (start is null || start.SourceId == pageId) return false;
            start.SourceId = pageId;
            return true;
        });
    }

    private void RefreshOpenMobileAppSettings(TelsarenProject project)
    {
        foreach (var file in OpenTabs.OfType<ItemTabViewModel>())
            if (file.Project == project && file.IsMobileAppFile) file.RefreshMobileAppSettings();
    }

    public bool SetMobileRoot(TelsarenProject project, MobileNavigationNodeKind kind, Guid? retainedTabId = null)
    {
        if (project.Metadata.MobileNavigation?.Root.Kind == kind) return false;
        var before = project.Metadata.MobileNavigation?.DeepClone();
        MobileNavigationNode content;
        MobileNavigationNode? tabView = null;
        if (before?.Root.Kind == MobileNavigationNodeKind.Pivot)
        {
            tabView = before.Root.Children.SingleOrDefault(node => node.Id == retainedTabId);
            if (tabView is null) { StatusText = "Select the tab to retain before changing the root."; return false; }
            // Only the first child of the retained tab is kept as content.
            content = tabView.Children[0];
        }
        else if (before?.Root.Kind == MobileNavigationNodeKind.TabView)
        {
            tabView = before.Root;
            content = tabView.Children[0];
        }
        else if (before is not null)
            content = before.Root;
        else
        {
            // Without a navigation document, the legacy default page is used when set; otherwise
            // the first Mobile page in the project.
            var page = project.Sources.FirstOrDefault(source => source.Kind == SourceKind.MobilePage
                && (project.BuildSettings.DefaultMobilePage.Length == 0
                    || source.Name.Equals(project.BuildSettings.DefaultMobilePage, StringComparison.OrdinalIgnoreCase)));
            if (page is null) { StatusText = "Add or select a Mobile page first."; return false; }
            content = new MobileNavigationNode
            {
                Id = Guid.NewGuid(),
                Kind = MobileNavigationNodeKind.Page,
                SourceId = Guid.Parse(page.Id)
            };
        }
        tabView ??= new MobileNavigationNode { Id = Guid.NewGuid(), Kind = MobileNavigationNodeKind.TabView, Children = [content] };

        MobileNavigationNode? secondTab = null;
        if (kind == MobileNavigationNodeKind.Pivot)
        {
            tabView.Header = string.IsNullOrWhiteSpace(tabView.Header) ? "Tab 1" : tabView.Header;
            // The second tab is a duplicate of the first, headed "Tab 2", so a new Pivot always
            // starts with two tabs and InitialTabId on the first.
            secondTab = new MobileNavigationDocument { Root = tabView }.Duplicate().Root;
            secondTab.Header = "Tab 2";
        }
        // Switching to Page keeps only the content node and drops any tab view around it.
        var result = kind switch
        {
            MobileNavigationNodeKind.Page => content,
            MobileNavigationNodeKind.TabView => tabView,
            MobileNavigationNodeKind.Pivot =>
                new MobileNavigationNode { Id = Guid.NewGuid(), Kind = kind, InitialTabId = tabView.Id, Children = [tabView, secondTab!] },
            _ => (MobileNavigationNode?)null
        };
        if (result is null) return false;
        return ChangeMobileNavigation(project, new MobileNavigationDocument { Root = result });
    }

    public bool DuplicateMobileTab(TelsarenProject project, Guid tabId) => EditMobileNavigation(project, document =>
    {
        // A Pivot holds at most five tabs; with five already, duplication is refused. The copy
        // goes directly after its source tab.
        if (document.Root.Kind != MobileNavigationNodeKind.Pivot || document.Root.Children.Count >= 5) return false;
        var index = document.Root.Children.FindIndex(node => node.Id == tabId);
        if (index < 0) return false;
        var duplicate = new MobileNavigationDocument { Root = document.Root.Children[index] }.Duplicate().Root;
        document.Root.Children.Insert(index + 1, duplicate);
        return true;
    });
}
