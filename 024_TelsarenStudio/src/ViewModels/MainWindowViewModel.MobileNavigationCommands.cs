/*
 * Edits a mobile project's navigation tree and keeps related state in step. Most tab and root
 * edits work on a deep clone of the stored navigation document and pass the clone on to
 * ChangeMobileNavigation only when the edit reports a change, so a rejected edit leaves the stored
 * document untouched. Other members keep images from being deleted while navigation icons or page
 * layouts still point to them. They also duplicate a whole mobile project with fresh source ids
 * carried into layouts and navigation, capture and restore navigation snapshots, and rewrite
 * control type names inside page layouts after a rename.
 */
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Printing;
using Telsaren.Studio.Models;
using Markdown.Avalonia;
using AvaloniaEdit.Document;
using ColorDocument.Avalonia;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Views;
using Telsaren.VM;
using Telsaren.StdLib.Desktop;
using Telsaren.StdLib.Web;
using SkiaSharp;
using System.IO.Compression;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Stores a deep clone, so later changes to the caller's document do not reach the project. It
    /// then refreshes, in order, the open item tabs of this project (matched by reference), its
    /// open mobile app settings tabs and the mobile structure views.
    /// </summary>
    internal void ApplyMobileNavigation(TelsarenProject project, MobileNavigationDocument? document,
        string legacyDefaultPage)
    {
        project.Metadata.MobileNavigation = document?.DeepClone();
        project.BuildSettings.DefaultMobilePage = legacyDefaultPage;
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>()
            .Where(tab => ReferenceEquals(tab.Project, project)))
            tab.RefreshMobileNavigationPresentation();
        RefreshOpenMobileAppSettings(project);
        MobileStructureChanged();
    }

    internal bool SetMobileStartPage(TelsarenProject project, SourceFile? page)
    {
        // Only application pages with a non-empty GUID id that belong to this project
        // can become the start page.
        if (page is not { Kind: SourceKind.MobilePage, BuildScope: SourceBuildScope.Application }
            || !project.Sources.Contains(page)
            || !Guid.TryParse(page.Id, out var pageId) || pageId == Guid.Empty)
            return false;
        // With no navigation document, the legacy DefaultMobilePage name acts as the start page. A
        // page with that name is already the start page, so false is returned. Any other page
        // starts a new document whose root is a single page node.
        if (project.Metadata.MobileNavigation is null)
            return !page.Name.Equals(project.BuildSettings.DefaultMobilePage, StringComparison.OrdinalIgnoreCase)
                && ChangeMobileNavigation(project, new MobileNavigationDocument
                {
                    Root = new MobileNavigationNode { Id = Guid.NewGuid(), Kind = MobileNavigationNodeKind.Page, SourceId = pageId }
                });
        return EditMobileNavigation(project, document =>
        {
            // Returns false when the document has no start page node or the node already points at
            // this page, so no change is recorded.
            var start = document.GetStartPageNode();
            if (start is null || start.SourceId == pageId)
                return false;
            start.SourceId = pageId;
            return true;
        });
    }

    /// <summary>
    /// Only tabs that belong to this project and show a mobile app file are refreshed.
    /// </summary>
    private void RefreshOpenMobileAppSettings(TelsarenProject project)
    {
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
            if (ReferenceEquals(tab.Project, project) && tab.IsMobileAppFile)
                tab.RefreshMobileAppSettings();
    }

    /// <summary>
    /// Builds the new root from two pieces: content, the page-level node, and tabs, the stack that
    /// wraps it. Returns false without any change when the root already has the requested kind.
    /// </summary>
    public bool SetMobileRoot(TelsarenProject project, MobileNavigationNodeKind kind, Guid? retainedTabId = null)
    {
        if (project.Metadata.MobileNavigation?.Root.Kind == kind) return false;
        var document = project.Metadata.MobileNavigation?.DeepClone();
        MobileNavigationNode content;
        MobileNavigationNode? tabs = null;
        if (document?.Root.Kind == MobileNavigationNodeKind.Tabs)
        {
            // From a Tabs root, the caller must name which tab survives. Its first child becomes
            // the content, and the other tabs are dropped.
            tabs = document.Root.Children.SingleOrDefault(node => node.Id == retainedTabId);
            if (tabs is null) { StatusText = "Select the tab to retain before changing the root."; return false; }
            content = tabs.Children[0];
        }
        else if (document?.Root.Kind == MobileNavigationNodeKind.Stack)
        {
            // A Stack root is reused as the wrapper, and its first child is the content.
            tabs = document.Root;
            content = tabs.Children[0];
        }
        else if (document is not null)
        {
            content = document.Root;
        }
        else if (project.Sources.FirstOrDefault(source => source.Kind == SourceKind.MobilePage
            && (project.BuildSettings.DefaultMobilePage.Length == 0 || source.Name.Equals(
                project.BuildSettings.DefaultMobilePage, StringComparison.OrdinalIgnoreCase))) is { } page)
        {
            content = new MobileNavigationNode
            {
                Id = Guid.NewGuid(),
                Kind = MobileNavigationNodeKind.Page,
                SourceId = Guid.Parse(page.Id)
            };
        }
        else { StatusText = "Add or select a Mobile page first."; return false; }

        // Content that is not yet inside a stack gets a new single-child stack.
        tabs ??= new MobileNavigationNode { Id = Guid.NewGuid(), Kind = MobileNavigationNodeKind.Stack, Children = [content] };
        MobileNavigationNode root;
        // Page keeps only the content, Stack keeps the wrapper, and Tabs wraps the stack and a
        // duplicate of it. For example, a Page root P becomes Tabs [S "Tab 1" containing P, copy
        // of S "Tab 2"], and InitialTabId is set to S.
        if (kind == MobileNavigationNodeKind.Page)
            root = content;
        else if (kind == MobileNavigationNodeKind.Stack)
            root = tabs;
        else if (kind == MobileNavigationNodeKind.Tabs)
        {
            tabs.Header = string.IsNullOrWhiteSpace(tabs.Header) ? "Tab 1" : tabs.Header;
            // Wraps the stack in a temporary document so that Duplicate can produce the second tab
            // from it.
            var second = new MobileNavigationDocument { Root = tabs }.Duplicate().Root;
            second.Header = "Tab 2";
            root = new MobileNavigationNode
            {
                Id = Guid.NewGuid(), Kind = kind, InitialTabId = tabs.Id, Children = [tabs, second]
            };
        }
        else
            return false;
        return ChangeMobileNavigation(project, new MobileNavigationDocument { Root = root });
    }

    public bool DuplicateMobileTab(TelsarenProject project, Guid tabId)
        => EditMobileNavigation(project, document =>
        {
            // A Tabs root holds at most five tabs, so duplication stops at five.
            if (document.Root.Kind != MobileNavigationNodeKind.Tabs || document.Root.Children.Count >= 5)
                return false;
            var index = document.Root.Children.FindIndex(node => node.Id == tabId);
            if (index < 0)
                return false;
            // The copy goes right after its source. For example, [A, B, C] with B duplicated
            // becomes [A, B, B', C].
            var copy = new MobileNavigationDocument { Root = document.Root.Children[index] }.Duplicate().Root;
            document.Root.Children.Insert(index + 1, copy);
            return true;
        });

    public bool AddMobileTab(TelsarenProject project)
    {
        // The read-only check runs before any page is created. Only a Tabs root with fewer than
        // five tabs can take another.
        if (BlockReadOnlyMutation("add a tab")) return false;
        var document = project.Metadata.MobileNavigation;
        if (document?.Root.Kind != MobileNavigationNodeKind.Tabs || document.Root.Children.Count >= 5)
            return false;
        // The page creation and the navigation change share the key "mobile-add-tab".
        // EndCoalescingGroup closes that group once both steps have run.
        var page = AddMobilePageCore(GetMobileNavigationPageInsertTarget(project), "mobile-add-tab", "Add Tab");
        if (page is null) return false;
        var edited = document.DeepClone();
        // Starts at count + 1 and steps past headers already in use. For example, tabs "Tab 1" and
        // "Tab 3" give a count of 2 and a first try of 3, which is taken, so the new header is
        // "Tab 4".
        var number = edited.Root.Children.Count + 1;
        while (edited.Root.Children.Any(tab => tab.Header.Equals($"Tab {number}", StringComparison.Ordinal)))
            number++;
        edited.Root.Children.Add(new MobileNavigationNode
        {
            Id = Guid.NewGuid(), Kind = MobileNavigationNodeKind.Stack, Header = $"Tab {number}",
            Children = [new MobileNavigationNode
            {
                Id = Guid.NewGuid(), Kind = MobileNavigationNodeKind.Page, SourceId = Guid.Parse(page.Id)
            }]
        });
        var changed = ChangeMobileNavigationCore(project, edited, "mobile-add-tab", "Add Tab");
        _undoManager.EndCoalescingGroup("mobile-add-tab");
        return changed;
    }

    public bool AssignNewMobilePage(TelsarenProject project, Guid nodeId)
    {
        if (BlockReadOnlyMutation("add a page")) return false;
        var document = project.Metadata.MobileNavigation;
        // The target must be an existing page node. Any other kind, or a missing document, returns
        // false before a page is created.
        if (document?.Nodes().Any(node => node.Id == nodeId && node.Kind == MobileNavigationNodeKind.Page) is not true) return false;
        var page = AddMobilePageCore(GetMobileNavigationPageInsertTarget(project), "mobile-new-page", "New Page");
        if (page is null) return false;
        var edited = document.DeepClone();
        // Single cannot fail here because the same id was found as a page node in the uncloned
        // document above.
        edited.Nodes().Single(node => node.Id == nodeId).SourceId = Guid.Parse(page.Id);
        var changed = ChangeMobileNavigationCore(project, edited, "mobile-new-page", "New Page");
        _undoManager.EndCoalescingGroup("mobile-new-page");
        return changed;
    }

    public bool DeleteMobileTab(TelsarenProject project, Guid tabId)
        => EditMobileNavigation(project, document =>
        {
            // At least two tabs must remain, so a root with two or fewer tabs rejects deletion. An
            // unknown id also returns false.
            if (document.Root.Kind != MobileNavigationNodeKind.Tabs || document.Root.Children.Count <= 2)
                return false;
            if (document.Root.Children.RemoveAll(node => node.Id == tabId) == 0)
                return false;
            // When the deleted tab was the initial one, the first remaining tab takes its place,
            // so InitialTabId never points at a removed tab.
            if (document.Root.InitialTabId == tabId)
                document.Root.InitialTabId = document.Root.Children[0].Id;
            return true;
        });

    public bool MoveMobileTab(TelsarenProject project, Guid tabId, int index)
        => EditMobileNavigation(project, document =>
        {
            // The index is checked against the count before removal, so it is the final position.
            // For example, moving A in [A, B, C] to index 2 removes it to give [B, C], then
            // inserts it to give [B, C, A].
            if (document.Root.Kind != MobileNavigationNodeKind.Tabs || index < 0 || index >= document.Root.Children.Count)
                return false;
            var child = document.Root.Children.SingleOrDefault(node => node.Id == tabId);
            if (child is null)
                return false;
            document.Root.Children.Remove(child);
            document.Root.Children.Insert(index, child);
            return true;
        });

    public bool SetInitialMobileTab(TelsarenProject project, Guid tabId)
        => EditMobileNavigation(project, document =>
        {
            // Only an existing tab of a Tabs root can become the initial tab.
            if (document.Root.Kind != MobileNavigationNodeKind.Tabs
                || document.Root.Children.All(node => node.Id != tabId))
                return false;
            document.Root.InitialTabId = tabId;
            return true;
        });

    /// <summary>
    /// Shared edit path for the edits above. With no document, the edit is never called. The edit
    /// mutates the clone and returns true only if it changed something, and only then is the clone
    /// passed to ChangeMobileNavigation.
    /// </summary>
    public bool EditMobileNavigation(TelsarenProject project, Func<MobileNavigationDocument, bool> edit)
    {
        var document = project.Metadata.MobileNavigation?.DeepClone();
        return document is not null && edit(document) && ChangeMobileNavigation(project, document);
    }

    /// <summary>
    /// With an owner, only that project is searched. Without one, every project in the solution is
    /// searched except those that hold their own image asset at the same path. Icons are compared
    /// ignoring case.
    /// </summary>
    private IEnumerable<MobileNavigationNode> MobileIconReferences(TelsarenProject? owner, string path)
    {
        foreach (var project in CurrentSolution?.Projects ?? [])
        {
            if (owner is not null && !ReferenceEquals(owner, project)) continue;
            if (owner is null
                && project.ImageAssets.Any(asset => asset.LogicalPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                continue;
            foreach (var node in project.Metadata.MobileNavigation?.Nodes() ?? Array.Empty<MobileNavigationNode>())
                if (node.Icon.Equals(path, StringComparison.OrdinalIgnoreCase))
                    yield return node;
        }
    }

    /// <summary>
    /// Returns true and sets the status message when any path is used as a navigation icon or as a
    /// control image in a page layout. Returns false, with no message, when none is used.
    /// </summary>
    private bool RejectReferencedMobileImageRemoval(TelsarenProject? owner, IEnumerable<string> paths)
    {
        if (!paths.Any(path => MobileIconReferences(owner, path).Any() || MobileInitialImageReferenced(owner, path)))
            return false;
        StatusText = "Cannot delete an image used by Mobile navigation or a Mobile control. Clear or replace its image references first.";
        return true;
    }

    /// <summary>
    /// Uses the same project filtering as MobileIconReferences. Each mobile page layout is parsed
    /// as XML to look for a Control element whose imageAsset attribute matches the path, ignoring
    /// case.
    /// </summary>
    private bool MobileInitialImageReferenced(TelsarenProject? owner, string path)
    {
        foreach (var project in CurrentSolution?.Projects ?? [])
        {
            if (owner is not null && !ReferenceEquals(owner, project)) continue;
            if (owner is null
                && project.ImageAssets.Any(asset => asset.LogicalPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                continue;
            foreach (var source in project.Sources.Where(source => source.Kind == SourceKind.MobilePage)
                .Where(source => !string.IsNullOrWhiteSpace(source.Layout)))
            {
                try
                {
                    if (XElement.Parse(source.Layout!).Descendants("Control")
                        .Any(control => string.Equals(
                            control.Attribute("imageAsset")?.Value,
                            path,
                            StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
                catch (System.Xml.XmlException)
                {
                }
            }
        }
        return false;
    }

    public TelsarenProject? DuplicateMobileProject(TelsarenProject original)
    {
        if (BlockReadOnlyMutation("duplicate a project") || CurrentSolution is null
            || !CurrentSolution.Projects.Contains(original) || original.Type != ProjectType.Mobile)
            return null;
        // Pending editor changes are flushed first, so the copied Sources hold the latest code and
        // layouts.
        FlushAllEdits();
        var name = original.Name + " Copy";
        var number = 2;
        // Names are tried in the order "X Copy", "X Copy 2", "X Copy 3" until ProjectNameRules
        // reports no clash.
        while (ProjectNameRules.ContainsName(CurrentSolution.Projects, name))
        {
            name = original.Name + " Copy " + number;
            number++;
        }
        var project = new TelsarenProject
        {
            Name = name,
            Type = ProjectType.Mobile,
            Metadata = original.Metadata.DeepClone(),
            BuildSettings = System.Text.Json.JsonSerializer.Deserialize<BuildSettings>(
                System.Text.Json.JsonSerializer.Serialize(original.BuildSettings))!,
            AppIconData = original.AppIconData?.ToArray(),
            MacDmgBackgroundData = original.MacDmgBackgroundData?.ToArray()
        };
        // Maps each old source id to a new GUID. Parent links, page layouts and navigation nodes
        // are all rewritten through this map.
        var sourceMap = original.Sources.ToDictionary(source => Guid.Parse(source.Id), _ => Guid.NewGuid());
        foreach (var source in original.Sources)
        {
            var copy = new SourceFile
            {
                Id = sourceMap[Guid.Parse(source.Id)].ToString("D"),
                Name = source.Name,
                Kind = source.Kind,
                BuildScope = source.BuildScope,
                Code = source.Code,
                Layout = source.Layout,
                Folder = source.Folder,
                Namespace = source.Namespace,
                ParentModule = source.ParentModule,
                ParentModuleId = Guid.TryParse(source.ParentModuleId, out var oldParent)
                    && sourceMap.TryGetValue(oldParent, out var newParent) ? newParent.ToString("D") : source.ParentModuleId,
                Notes = System.Text.Json.JsonSerializer.Deserialize<List<NoteInfo>>(
                    System.Text.Json.JsonSerializer.Serialize(source.Notes))!,
                InspectorBehaviour = CloneInspectorBehaviour(source.InspectorBehaviour),
                AvailableInDesigner = source.AvailableInDesigner,
                DesignerDefaultWidth = source.DesignerDefaultWidth,
                DesignerDefaultHeight = source.DesignerDefaultHeight
            };
            // Runs after all fields are set, so the layout is handled on the finished copy.
            RemapMobilePageLayout(copy);
            project.Sources.Add(copy);
        }
        // Duplicating with the map points navigation pages at the copied sources, not the original
        // ones.
        project.Metadata.MobileNavigation = original.Metadata.MobileNavigation?.Duplicate(sourceMap);
        foreach (var asset in CloneImageAssets(original.ImageAssets)) project.ImageAssets.Add(asset);
        foreach (var resource in CloneProjectResources(original.ResourceFiles))
            project.ResourceFiles.Add(resource);
        foreach (var table in original.LocalisedStrings) project.LocalisedStrings.Add(table.DeepClone());
        project.EmptyFolders.AddRange(original.EmptyFolders);
        // The project is added through UndoAddProject. An AddProjectAction is pushed only outside
        // an undo or redo replay, so a replay does not record itself again.
        UndoAddProject(project);
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new AddProjectAction(this, project));
        NotifySourceChanged();
        return project;
    }

    /// <summary>
    /// Only projects that have a navigation document are captured, each as a deep clone. Without a
    /// solution, the result is an empty dictionary.
    /// </summary>
    internal Dictionary<TelsarenProject, MobileNavigationDocument> CaptureMobileNavigationSnapshots()
        => CurrentSolution?.Projects.Where(project => project.Metadata.MobileNavigation is not null)
            .ToDictionary(project => project, project => project.Metadata.MobileNavigation!.DeepClone())
            ?? [];

    internal void RestoreMobileNavigationSnapshots(IReadOnlyDictionary<TelsarenProject, MobileNavigationDocument> snapshots)
    {
        // Cloning again leaves the snapshot reusable. Projects missing from the snapshot keep
        // their current navigation.
        foreach (var (project, document) in snapshots)
            project.Metadata.MobileNavigation = document.DeepClone();
        NotifySourceChanged();
    }

    private void UpdateMobileDesignerControlTypeReferences(SourceFile controlSource, string oldName, string newName)
    {
        if (CurrentSolution is null) return;
        // For a control in a project, only that project is searched, if it is a mobile one. For a
        // shared control, every mobile project is searched, and the key is looked up in the shared
        // code.
        var owner = FindProjectContainingSource(controlSource);
        var projects = CurrentSolution.Projects.Where(project =>
            project.Type == ProjectType.Mobile && (owner is null || project == owner)).ToArray();
        if (projects.Length == 0) return;
        if (!TelsarenSolution.BuildSourceKeyMap(owner?.Sources ?? CurrentSolution.SharedCode)
            .TryGetValue(controlSource, out var controlKey))
            return;
        // Swaps the trailing control name in the source key for the old and new names. For
        // example, key "Ui.Gauge" with a five-letter name gives the prefix "Ui.", so the types are
        // "Ui." + oldName and "Ui." + newName.
        var oldType = controlKey[..^controlSource.Name.Length] + oldName;
        var newType = controlKey[..^controlSource.Name.Length] + newName;
        string? layout = null;
        foreach (var project in projects)
            foreach (var source in project.Sources.Where(source =>
                source.Kind == SourceKind.MobilePage && source.Layout is not null))
                if (MobileLayoutSerializer.TryRenameInstanceClass(source.Layout, oldType, newType, out layout))
                {
                    // Only layouts that TryRenameInstanceClass actually rewrote are stored. An
                    // open designer showing that page is reloaded so it shows the renamed type.
                    source.Layout = layout;
                    OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(tab => tab.SourceFile == source)
                        ?.MobileDesigner?.Load();
                }
    }

    /// <summary>
    /// Optional delegate that takes an export request, a licence authorisation, a cancellation
    /// token and a progress reporter, and returns the export result asynchronously. It is null
    /// until assigned.
    /// </summary>
    internal System.Func<MobileExportWorkflowRequest, Telsaren.Studio.Services.Licensing.LicensedFeatureAuthorisation,
        System.Threading.CancellationToken, IProgress<string>, Task<MobileExportWorkflowResult>>? MobileExportRunner
    { get; set; }
}
