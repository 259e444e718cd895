/*
 * Edits a mobile project's navigation tree (tabs, page slots, the initial tab), blocks deleting
 * images that navigation or page layouts still use, duplicates mobile projects, and rewrites
 * control type names in page layouts. Navigation edits clone the stored document, change the
 * clone, and then hand the whole clone to a change method, so a rejected edit leaves the stored
 * document untouched. Tab and page creation first add a page and then change navigation under the
 * same undo coalescing key, and close that group afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Compiler;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns false when the project is read-only, has no tab-group root, is already full, or the
    /// new page cannot be created; otherwise adds a page and a tab whose single child points at it.
    /// </summary>
    public bool AddMobileTab(TelsarenProject project)
    {
        if (BlockReadOnlyMutation("add a tab"))
            return false;

        var navigation = project.Metadata.MobileNavigation;
        // The property pattern rejects both a null document and a non-tab-group root in one test,
        // and a group with five tabs is treated as full.
        if (navigation is not { Root.Kind: MobileNavigationNodeKind.TabGroup } ||
            navigation.Root.Children.Count >= 5)
        {
            return false;
        }

        // The page is created before the navigation is cloned, so a failed page creation returns
        // before any navigation change.
        var target = GetMobileNavigationPageInsertTarget(project);
        var page = AddMobilePageCore(target, "mobile-add-tab", "Add Tab");
        if (page == null)
            return false;

        var next = navigation.DeepClone();
        // The header search starts at the count plus one and steps past taken names with a
        // case-sensitive compare; with tabs "Tab 1", "Tab 2" and "Tab 3" already present, it
        // starts at 4, and if "Tab 4" were taken too it would move on to 5.
        var number = next.Root.Children.Count + 1;
        while (next.Root.Children.Any(tab => tab.Header.Equals($"Tab {number}", StringComparison.Ordinal)))
            number++;

        next.Root.Children.Add(new MobileNavigationNode
        {
            Id = Guid.NewGuid(),
            Kind = MobileNavigationNodeKind.Tab,
            Header = $"Tab {number}",
            Children =
            [
                new MobileNavigationNode
                {
                    Id = Guid.NewGuid(),
                    Kind = MobileNavigationNodeKind.Page,
                    SourceId = Guid.Parse(page.Id)
                }
            ]
        });

        var changed = ChangeMobileNavigationCore(project, next, "mobile-add-tab", "Add Tab");
        // Closing the group with the same key stops later edits from merging into this one.
        _undoManager.EndCoalescingGroup("mobile-add-tab");
        return changed;
    }

    public bool AssignNewMobilePage(TelsarenProject project, Guid nodeId)
    {
        if (BlockReadOnlyMutation("add a page"))
            return false;

        var navigation = project.Metadata.MobileNavigation;
        // Only a node of Page kind can take a new page, and the check runs before any page is
        // created.
        if (navigation == null ||
            !navigation.Nodes().Any(node => node.Id == nodeId && node.Kind == MobileNavigationNodeKind.Page))
        {
            return false;
        }

        var target = GetMobileNavigationPageInsertTarget(project);
        var page = AddMobilePageCore(target, "mobile-new-page", "New Page");
        if (page == null)
            return false;

        var next = navigation.DeepClone();
        // The node is found again on the clone by Id, so this relies on the clone keeping node
        // Ids, since Single throws if it finds none.
        next.Nodes().Single(node => node.Id == nodeId).SourceId = Guid.Parse(page.Id);
        var changed = ChangeMobileNavigationCore(project, next, "mobile-new-page", "New Page");
        _undoManager.EndCoalescingGroup("mobile-new-page");
        return changed;
    }

    public bool DeleteMobileTab(TelsarenProject project, Guid tabId) =>
        EditMobileNavigation(project, document =>
        {
            // A tab group with two or fewer tabs refuses deletion, so at least two tabs stay.
            if (document.Root.Kind != MobileNavigationNodeKind.TabGroup ||
                document.Root.Children.Count <= 2)
            {
                return false;
            }

            var removed = document.Root.Children.RemoveAll(node => node.Id == tabId);
            if (removed == 0) return false;
            // If the removed tab was the initial tab, the first remaining tab becomes the initial
            // tab.
            if (document.Root.InitialTabId == tabId)
                document.Root.InitialTabId = document.Root.Children[0].Id;
            return true;
        });

    public bool MoveMobileTab(TelsarenProject project, Guid tabId, int index) =>
        EditMobileNavigation(project, document =>
        {
            // The index is the tab's final position, and it is valid against the current count
            // because removing and reinserting keeps the count; moving A to 2 in A, B, C gives B,
            // C, A.
            if (document.Root.Kind != MobileNavigationNodeKind.TabGroup ||
                index < 0 || index >= document.Root.Children.Count)
            {
                return false;
            }
            // SingleOrDefault throws if two tabs share the Id.
            var node = document.Root.Children.SingleOrDefault(value => value.Id == tabId);
            if (node == null) return false;
            document.Root.Children.Remove(node);
            document.Root.Children.Insert(index, node);
            return true;
        });

    public bool SetInitialMobileTab(TelsarenProject project, Guid tabId) =>
        EditMobileNavigation(project, document =>
        {
            // Only a direct child of the tab-group root can become the initial tab.
            if (document.Root.Kind != MobileNavigationNodeKind.TabGroup ||
                !document.Root.Children.Any(node => node.Id == tabId))
            {
                return false;
            }
            document.Root.InitialTabId = tabId;
            return true;
        });

    public bool EditMobileNavigation(TelsarenProject project, Func<MobileNavigationDocument, bool> edit)
    {
        var next = project.Metadata.MobileNavigation?.DeepClone();
        // The short-circuit means ChangeMobileNavigation runs only when a document exists and the
        // edit returns true; an edit that returns false discards its changed clone.
        return next != null && edit(next) && ChangeMobileNavigation(project, next);
    }

    /// <summary>
    /// Yields the navigation nodes whose icon matches the path without regard to case. With an
    /// owner, only that project is searched; with no owner, a project that holds its own image
    /// asset at that path is skipped.
    /// </summary>
    private IEnumerable<MobileNavigationNode> MobileIconReferences(TelsarenProject? owner, string path)
    {
        foreach (var candidate in CurrentSolution?.Projects ?? [])
        {
            if (owner != null && owner != candidate)
                continue;
            if (owner == null && candidate.ImageAssets.Any(asset =>
                asset.LogicalPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            foreach (var node in candidate.Metadata.MobileNavigation?.Nodes() ?? [])
            {
                if (node.Icon.Equals(path, StringComparison.OrdinalIgnoreCase))
                    yield return node;
            }
        }
    }

    private bool RejectReferencedMobileImageRemoval(
        TelsarenProject? owner,
        IEnumerable<string> paths)
    {
        // A true result means at least one path is still referenced and the status text explains
        // why, so the caller should not go on with the removal.
        if (!paths.Any(path =>
            MobileIconReferences(owner, path).Any() ||
            MobileInitialImageReferenced(owner, path)))
        {
            return false;
        }
        StatusText = "Cannot delete an image used by Mobile navigation or a Mobile control. Clear or replace its image references first.";
        return true;
    }

    /// <summary>
    /// Looks in each Page source's layout XML for a Control element whose imageAsset attribute
    /// matches the path. The owner filter works the same way as in the icon search.
    /// </summary>
    private bool MobileInitialImageReferenced(TelsarenProject? owner, string path)
    {
        foreach (var candidate in CurrentSolution?.Projects ?? [])
        {
            if (owner != null && owner != candidate)
                continue;
            if (owner == null && candidate.ImageAssets.Any(asset =>
                asset.LogicalPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            foreach (var source in candidate.Sources.Where(source => source.Kind == SourceKind.Page))
            {
                if (string.IsNullOrWhiteSpace(source.Layout)) continue;
                // A layout that is not well-formed XML is skipped and counts as holding no
                // reference.
                try
                {
                    var xml = XElement.Parse(source.Layout);
                    if (xml.Descendants("Control").Any(control =>
                        string.Equals(control.Attribute("imageAsset")?.Value, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
                catch (XmlException)
                {
                }
            }
        }
        return false;
    }

    public TelsarenProject? DuplicateMobileProject(TelsarenProject original)
    {
        if (BlockReadOnlyMutation("duplicate a project"))
        {
            return null;
        }

        // Only a mobile project that belongs to the open solution can be duplicated.
        if (CurrentSolution == null || !CurrentSolution.Projects.Contains(original) || original.Type != ProjectType.Mobile)
            return null;

        // Pending edits are flushed first so the copy reads current source text.
        FlushAllEdits();
        var name = original.Name + " Copy";
        // Names run "App Copy", then "App Copy 2", "App Copy 3" and so on, until no project in the
        // solution has that name.
        var copyNumber = 2;
        while (ProjectNameRules.ContainsName(CurrentSolution.Projects, name))
        {
            name = original.Name + " Copy " + copyNumber;
            copyNumber++;
        }

        var duplicate = new TelsarenProject
        {
            Name = name,
            Type = ProjectType.Mobile,
            Metadata = original.Metadata.DeepClone(),
            BuildSettings = JsonSerializer.Deserialize<BuildSettings>(
                JsonSerializer.Serialize(original.BuildSettings)),
            AppIconData = original.AppIconData?.ToArray(),
            MacDmgBackgroundData = original.MacDmgBackgroundData?.ToArray()
        };

        // Maps each original source Id to a fresh Id, and Guid.Parse throws if any source Id is
        // not a GUID.
        var sourceMap = original.Sources.ToDictionary(source => Guid.Parse(source.Id), _ => Guid.NewGuid());
        foreach (var source in original.Sources)
        {
            // A parent module Id that names a source in this project is remapped to its copy; any
            // other value is kept as it is.
            var parsed = Guid.TryParse(source.ParentModuleId, out var parentId);
            var sourceCopy = new SourceFile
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
                ParentModuleId = parsed && sourceMap.TryGetValue(parentId, out var newParent)
                    ? newParent.ToString("D")
                    : source.ParentModuleId,
                Notes = JsonSerializer.Deserialize<List<NoteInfo>>(JsonSerializer.Serialize(source.Notes)),
                InspectorBehaviour = CloneInspectorBehaviour(source.InspectorBehaviour),
                AvailableInDesigner = source.AvailableInDesigner,
                DesignerDefaultWidth = source.DesignerDefaultWidth,
                DesignerDefaultHeight = source.DesignerDefaultHeight
            };
            RemapMobilePageLayout(sourceCopy);
            duplicate.Sources.Add(sourceCopy);
        }
        // Replaces the navigation copied with the metadata by one built with the old-to-new source
        // map, so the copy is linked to the duplicated sources.
        duplicate.Metadata.MobileNavigation = original.Metadata.MobileNavigation?.Duplicate(sourceMap);
        foreach (var asset in CloneImageAssets(original.ImageAssets))
            duplicate.ImageAssets.Add(asset);
        foreach (var resource in CloneProjectResources(original.ResourceFiles))
            duplicate.ResourceFiles.Add(resource);
        foreach (var table in original.LocalisedStrings)
            duplicate.LocalisedStrings.Add(table.DeepClone());
        duplicate.EmptyFolders.AddRange(original.EmptyFolders);

        // The project is added directly, and an undo action is recorded only when this call is not
        // itself part of an undo or redo.
        UndoAddProject(duplicate, -1);
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new AddProjectAction(this, duplicate, null));
        NotifySourceChanged();
        return duplicate;
    }

    /// <summary>
    /// Takes a deep copy of each project's navigation, or returns an empty dictionary when no
    /// solution is open.
    /// </summary>
    internal Dictionary<TelsarenProject, MobileNavigationDocument> CaptureMobileNavigationSnapshots() =>
        CurrentSolution?.Projects
            .Where(project => project.Metadata.MobileNavigation != null)
            .ToDictionary(project => project, project => project.Metadata.MobileNavigation!.DeepClone())
        ?? [];

    internal void RestoreMobileNavigationSnapshots(
        IReadOnlyDictionary<TelsarenProject, MobileNavigationDocument> snapshots)
    {
        foreach (var (project, document) in snapshots)
            project.Metadata.MobileNavigation = document.DeepClone();
        NotifySourceChanged();
    }

    private void UpdateMobileDesignerControlTypeReferences(
        SourceFile controlSource,
        string oldName,
        string newName)
    {
        if (CurrentSolution == null)
            return;

        var owner = FindProjectContainingSource(controlSource);
        // When the control lives in shared code there is no owner, so every mobile project is
        // searched.
        var mobileProjects = CurrentSolution.Projects
            .Where(project =>
                project.Type == ProjectType.Mobile &&
                (owner == null || project == owner))
            .ToArray();
        if (mobileProjects.Length == 0)
            return;
        // The qualified name comes from the owner's sources or from the shared code; if the
        // control has no key, nothing is renamed.
        if (!TelsarenSolution.BuildSourceKeyMap(
                owner?.Sources ?? CurrentSolution.SharedCode).TryGetValue(
                controlSource,
                out var qualifiedName))
        {
            return;
        }
        // The qualified name ends with the source's current name, so that suffix is cut and the
        // old or new name is added; for "Ui.Badge" with name "Badge", old "Chip" and new "Badge",
        // this gives "Ui.Chip" and "Ui.Badge".
        var nameSuffix = controlSource.Name.Length;
        var oldQualifiedName = qualifiedName[..^nameSuffix] + oldName;
        var newQualifiedName = qualifiedName[..^nameSuffix] + newName;

        string? layout = null;
        foreach (var project in mobileProjects)
        {
            foreach (var source in project.Sources.Where(source =>
                source.Kind == SourceKind.Page && source.Layout != null))
            {
                // A false result skips the page; a true result leaves the rewritten layout in the
                // variable passed by reference.
                if (!MobileLayoutSerializer.TryRenameInstanceClass(
                        source.Layout,
                        oldQualifiedName,
                        newQualifiedName,
                        ref layout))
                {
                    continue;
                }
                source.Layout = layout;
                // Any open designer tab for the rewritten page is reloaded so it shows the new
                // layout.
                OpenTabs.OfType<ItemTabViewModel>()
                    .FirstOrDefault(tab => ReferenceEquals(tab.SourceFile, source))
                    ?.MobileDesigner?.Load();
            }
        }
    }

    /// <summary>
    /// The export step is a settable delegate, and the default creates a new export service on each
    /// call and passes progress before the cancellation token.
    /// </summary>
    internal Func<
        MobileExportWorkflowRequest,
        LicensedFeatureAuthorisation?,
        CancellationToken,
        IProgress<string>?,
        Task<MobileExportWorkflowResult>> MobileExportRunner { get; set; } = (request, authorisation, cancellationToken, progress) =>
            new MobileExportWorkflowService().ExportAsync(
                request,
                authorisation,
                progress,
                cancellationToken);
}
