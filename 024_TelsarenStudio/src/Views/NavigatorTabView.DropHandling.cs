/*
 * Handles drops onto the navigator tree in two branches. A drop carrying a navigator node, or text
 * that NavigatorTransferSnapshot can read, is resolved to a tree node and passed to the main view
 * model as a move or copy. Any other drop is reduced to local file paths and sent to plugin
 * package opening, project resource import or image asset import. Target nodes come from
 * hit-testing the tree and walking up control parents to the first node view model. The static
 * resolvers and IsValidDrop read only the nodes they are given and, for dropped paths, the file
 * system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    internal readonly partial record struct ExternalDropDestination(
        NavigatorNodeViewModel? Node,
        TelsarenProject? Project,
        string? FolderPath,
        ExternalDropKind Kind);

    /// <summary>
    /// The handler is async void because the rejection dialog and plugin package opening are
    /// awaited. Every path sets e.Handled only after the target has been resolved.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        // The highlight is cleared before any early return, so no branch leaves a stale highlight
        // behind.
        ClearDropHighlight();

        // Internal drag takes priority
        var internalDrag = e.DataTransfer.TryGetValue(NavigatorNodeDragFormat);
        // Because || short-circuits, the text snapshot is only parsed when there is no internal
        // drag. For internal drags, transferSnapshot and transferErrorContext stay null.
        NavigatorTransferSnapshot? transferSnapshot = null;
        string? transferErrorContext = null;
        var hasTransfer = internalDrag != null ||
            NavigatorTransferSnapshot.TryRead(e.DataTransfer.TryGetText(), out transferSnapshot, out transferErrorContext);

        if (internalDrag != null || hasTransfer)
        {
            var (targetNode, targetProject, targetFolderPath, parentSourceFile) =
                ResolveDropTarget(e);
            // A null node means the hit test found nothing, or the node kind is not a code drop
            // target. In both cases the drop is ignored without being marked handled.
            if (targetNode == null) return;
            var vm = FindMainViewModel();
            if (vm == null) return;

            // A pasted snapshot is always a copy. An internal drag gets move or copy from
            // GetNavigatorDragEffect, using the held key modifiers.
            var intent = internalDrag == null
                ? DragDropEffects.Copy
                : GetNavigatorDragEffect(internalDrag, vm, e.KeyModifiers);
            // IsValidDrop is only consulted for internal moves. Copies and snapshot pastes go
            // straight to the view model, whose return value decides success.
            if (intent == DragDropEffects.Move && internalDrag != null &&
                !IsValidDrop(internalDrag.Node, targetNode))
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var transferred = internalDrag != null
                ? vm.TransferNavigatorDrag(internalDrag, targetNode, copy: intent == DragDropEffects.Copy)
                : transferSnapshot != null && vm.CopyNavigatorSnapshot(transferSnapshot, targetNode);
            // Reporting None on failure tells the drag source that nothing was moved.
            e.DragEffects = transferred ? intent : DragDropEffects.None;
            e.Handled = true;

            if (!transferred)
            {
                // On rejection, the dialog shows the snapshot parse error context if there is one,
                // otherwise the view model's current status text.
                var request = vm.RequestRejectedSourcePasteDialog;
                if (request != null)
                    await request(transferErrorContext ?? vm.StatusText);
            }
            return;
        }

        var storageFiles = GetExternalDropFiles(e);
        // Only drops with at least one local path reach external import.
        if (storageFiles.Count == 0) return;

        var destinationNode = FindNodeAtPosition(e);
        var destination = ResolveExternalDropDestination(destinationNode, storageFiles);
        if (destination == null) return;
        var mainVm = FindMainViewModel();
        if (mainVm == null) return;
        // The destination node is selected before importing, so the import runs against the node
        // the user dropped on.
        mainVm.SelectedNavigatorNode = destination.Value.Node;

        if (destination.Value.Kind == ExternalDropKind.Plugins)
        {
            // Without a Window as top level, plugin packages are silently ignored. Packages are
            // opened one at a time, each awaited before the next. addToShared is true only when
            // there is no project and the node is the shared code folder or the plugins root.
            var window = TopLevel.GetTopLevel(this) as Window;
            if (window != null)
                foreach (var pkg in storageFiles)
                    await PluginLibraryWindow.OpenPackagePathAsync(
                        window,
                        mainVm,
                        destination.Value.Project,
                        pkg,
                        addToShared: destination.Value.Project == null &&
                                      (destination.Value.Node.NodeKind == NavigatorNodeKind.SharedCodeFolder ||
                                       destination.Value.Node.NodeKind == NavigatorNodeKind.PluginsRoot));
            return;
        }

        if (destination.Value.Kind == ExternalDropKind.Resources)
        {
            // Resource import receives the whole path list, folders included; the import service
            // classifies their contents.
            mainVm.ImportProjectResourcesFromPaths(
                destination.Value.Project,
                destination.Value.FolderPath,
                storageFiles);
            return;
        }

        // Anything not routed to plugins or resources is treated as image assets.
        mainVm.ImportImageAssetsFromFiles(
            destination.Value.Project,
            destination.Value.FolderPath,
            storageFiles);
    }

    /// <summary>
    /// Maps the hovered node to where a dragged source should land: node, owning project, folder
    /// path, and the module to nest under. Shared code has a null project, and an empty folder path
    /// means the root of the project or shared area.
    /// </summary>
    private (NavigatorNodeViewModel? Node, TelsarenProject? Project, string FolderPath, SourceFile? ParentSourceFile) ResolveDropTarget(DragEventArgs e)
    {
        var targetNode = FindNodeAtPosition(e);
        if (targetNode == null)
            return (null, null, "", null);

        // If dropping onto a module leaf, nest the dragged source inside that module.
        if (targetNode.NodeKind == NavigatorNodeKind.SourceFileLeaf &&
            targetNode.SourceFile?.Kind == SourceKind.Module)
        {
            // Module leaves are the only case that fills ParentSourceFile. The module's own folder
            // becomes the target folder.
            return (targetNode, targetNode.Project, targetNode.SourceFile.Folder, targetNode.SourceFile);
        }

        // Other source leaves delegate to FindParentNode, so dropping on a file behaves like
        // dropping on its containing folder or root. Unlisted kinds resolve to nothing.
        return targetNode.NodeKind switch
        {
            NavigatorNodeKind.SharedCodeFolder => (targetNode, null, "", null),
            NavigatorNodeKind.ProjectFolder => (targetNode, targetNode.Project, "", null),
            NavigatorNodeKind.TestsRoot => (targetNode, targetNode.Project, "", null),
            NavigatorNodeKind.Folder => (targetNode, targetNode.Project, targetNode.FolderPath, null),
            NavigatorNodeKind.SourceFileLeaf => FindParentNode(targetNode),
            _ => (null, null, "", null),
        };
    }

    private (NavigatorNodeViewModel? Node, TelsarenProject? Project, string FolderPath) ResolveProjectResourceDropTarget(DragEventArgs e)
    {
        var targetNode = FindNodeAtPosition(e);
        return ResolveProjectResourceDropTarget(targetNode);
    }

    /// <summary>
    /// Only ResourceFolder and ResourceFileLeaf yield a sub-folder; every other accepted kind
    /// targets the resource root (""). ProjectFolder is accepted only when it has a project.
    /// </summary>
    private static (NavigatorNodeViewModel? Node, TelsarenProject? Project, string FolderPath) ResolveProjectResourceDropTarget(
        NavigatorNodeViewModel? targetNode)
    {
        if (targetNode == null)
            return (null, null, "");

        return targetNode.NodeKind switch
        {
            NavigatorNodeKind.SharedCodeFolder => (targetNode, null, ""),
            NavigatorNodeKind.ProjectFolder when targetNode.Project != null => (targetNode, targetNode.Project, ""),
            NavigatorNodeKind.Folder => (targetNode, targetNode.Project, ""),
            NavigatorNodeKind.SourceFileLeaf => (targetNode, targetNode.Project, ""),
            NavigatorNodeKind.ResourceRoot => (targetNode, targetNode.Project, ""),
            NavigatorNodeKind.ResourceFolder => (targetNode, targetNode.Project, targetNode.FolderPath),
            NavigatorNodeKind.ResourceFileLeaf when targetNode.ProjectResourceFile != null =>
                (targetNode, targetNode.Project, targetNode.ProjectResourceFile.Folder),
            _ => (null, null, "")
        };
    }

    private (NavigatorNodeViewModel? Node, TelsarenProject? Project, string FolderPath, SourceFile? ParentSourceFile) ResolveImageAssetDropTarget(DragEventArgs e)
    {
        var targetNode = FindNodeAtPosition(e);
        return ResolveImageAssetDropTarget(targetNode);
    }

    /// <summary>
    /// Mirrors the resource resolver for image assets. AssetFolder and ImageAssetLeaf yield a
    /// sub-folder, the other accepted kinds the asset root. ParentSourceFile is always null here.
    /// </summary>
    private static (NavigatorNodeViewModel? Node, TelsarenProject? Project, string FolderPath, SourceFile? ParentSourceFile) ResolveImageAssetDropTarget(NavigatorNodeViewModel? targetNode)
    {
        if (targetNode == null)
            return (null, null, "", null);

        return targetNode.NodeKind switch
        {
            NavigatorNodeKind.SharedCodeFolder => (targetNode, null, "", null),
            NavigatorNodeKind.ProjectFolder when targetNode.Project != null => (targetNode, targetNode.Project, "", null),
            NavigatorNodeKind.Folder => (targetNode, targetNode.Project, "", null),
            NavigatorNodeKind.SourceFileLeaf => (targetNode, targetNode.Project, "", null),
            NavigatorNodeKind.AssetRoot => (targetNode, targetNode.Project, "", null),
            NavigatorNodeKind.AssetFolder => (targetNode, targetNode.Project, targetNode.FolderPath, null),
            NavigatorNodeKind.ImageAssetLeaf when targetNode.ImageAsset != null =>
                (targetNode, targetNode.Project, targetNode.ImageAsset.Folder, null),
            _ => (null, null, "", null),
        };
    }

    /// <summary>
    /// Tries plugins, then resources, then image assets, and returns null if none applies. Example:
    /// dropping a.png and b.json on an AssetFolder makes importAsResources true. The resource
    /// resolver has no AssetFolder arm and returns no node, so the drop becomes an image asset
    /// import into that folder.
    /// </summary>
    internal static ExternalDropDestination? ResolveExternalDropDestination(
        NavigatorNodeViewModel? targetNode,
        IEnumerable<string> paths)
    {
        // The paths are materialised because they are enumerated several times. The empty check
        // also matters: All() on an empty list is true, and would otherwise classify nothing as
        // plugins.
        var pathList = paths.ToList();
        if (targetNode == null || pathList.Count == 0)
            return null;

        // Packages are self-describing bundles of plugins, not project resources.
        if (pathList.All(IsPluginPackagePath))
            return new ExternalDropDestination(targetNode, targetNode.Project, "", ExternalDropKind.Plugins);

        bool importAsResources = ShouldImportAsResources(pathList);
        var resourceTarget = ResolveProjectResourceDropTarget(targetNode);
        // A resource node wins even for pure image drops. For example, a.png dropped on a
        // ResourceFolder imports as a resource.
        if (resourceTarget.Node != null && (importAsResources || IsResourceDestination(resourceTarget.Node)))
            return new ExternalDropDestination(
                resourceTarget.Node,
                resourceTarget.Project,
                resourceTarget.FolderPath,
                ExternalDropKind.Resources);

        var assetTarget = ResolveImageAssetDropTarget(targetNode);
        if (assetTarget.Node != null)
            return new ExternalDropDestination(
                assetTarget.Node,
                assetTarget.Project,
                assetTarget.FolderPath,
                ExternalDropKind.ImageAssets);

        return null;
    }

    /// <summary>
    /// Returns true when any path is an existing directory or has an extension outside the image
    /// set. A path with no extension gives "", which is not in the set, so it counts as a resource.
    /// For example, ["a.PNG"] gives false because the comparison ignores case, while ["a.png",
    /// "notes.txt"] gives true.
    /// </summary>
    internal static bool ShouldImportAsResources(IEnumerable<string> paths)
    {
        // Folders can contain Telsaren source, fonts, JSON, text, or any other
        // project resource. Classification happens when the import service
        // walks the folder; a raster extension only means "image" for a file.
        var imageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".svg"
        };
        return paths.Any(path => Directory.Exists(path) ||
                                 !imageExtensions.Contains(Path.GetExtension(path)));
    }

    /// <summary>
    /// Requires an existing file, so a directory whose name ends in that extension does not count
    /// as a package.
    /// </summary>
    internal static bool IsPluginPackagePath(string path) =>
        File.Exists(path) && Path.GetExtension(path)
            .Equals(".objopackage", StringComparison.OrdinalIgnoreCase);

    private static bool IsResourceDestination(NavigatorNodeViewModel node) =>
        node.NodeKind is NavigatorNodeKind.ResourceRoot or
            NavigatorNodeKind.ResourceFolder or
            NavigatorNodeKind.ResourceFileLeaf;

    /// <summary>
    /// Hit-tests at the pointer position and climbs logical Parent links until a control's
    /// DataContext is a node. The walk stops at the first parent that is not a Control.
    /// </summary>
    private NavigatorNodeViewModel? FindNodeAtPosition(DragEventArgs e)
    {
        if (_tree == null) return null;
        var point = e.GetPosition(_tree);
        var child = _tree.InputHitTest(point);
        while (child is Control ctrl)
        {
            if (ctrl.DataContext is NavigatorNodeViewModel node)
                return node;
            child = ctrl.Parent as Control;
        }
        return null;
    }

    /// <summary>
    /// Does a depth-first search across every root for the node whose Children contain the leaf.
    /// The first match wins, and the search returns empty if the view model is unavailable.
    /// </summary>
    private (NavigatorNodeViewModel? node, TelsarenProject? project, string folderPath, SourceFile? parentSourceFile) FindParentNode(NavigatorNodeViewModel leafNode)
    {
        // Search the tree for the parent of this leaf node
        var vm = FindMainViewModel();
        if (vm == null) return (null, null, "", null);

        foreach (var rootNode in vm.NavigatorNodes)
        {
            var result = FindParentNodeRecursive(rootNode, leafNode);
            if (result.node != null) return result;
        }
        return (null, null, "", null);
    }

    private static (NavigatorNodeViewModel? node, TelsarenProject? project, string folderPath, SourceFile? parentSourceFile) FindParentNodeRecursive(
        NavigatorNodeViewModel parent, NavigatorNodeViewModel target)
    {
        foreach (var child in parent.Children)
        {
            if (child == target)
            {
                // Only a Folder parent contributes its folder path; other parent kinds resolve to
                // their root (""). A shared code parent always gets a null project.
                return parent.NodeKind switch
                {
                    NavigatorNodeKind.Folder => (parent, parent.Project, parent.FolderPath, null),
                    NavigatorNodeKind.SharedCodeFolder => (parent, null, "", null),
                    NavigatorNodeKind.ProjectFolder => (parent, parent.Project, "", null),
                    NavigatorNodeKind.TestsRoot => (parent, parent.Project, "", null),
                    _ => (parent, parent.Project, "", null),
                };
            }
            var result = FindParentNodeRecursive(child, target);
            if (result.node != null) return result;
        }
        return (null, null, "", null);
    }

    /// <summary>
    /// Only folders and leaves backed by a source file can start an internal drag.
    /// </summary>
    internal static bool CanStartNavigatorDrag(NavigatorNodeViewModel node)
        => node.NodeKind == NavigatorNodeKind.Folder ||
           (node.NodeKind == NavigatorNodeKind.SourceFileLeaf && node.SourceFile != null);

    /// <summary>
    /// Decides whether an internal move is allowed. Folders and source files follow separate rule
    /// sets.
    /// </summary>
    internal static bool IsValidDrop(NavigatorNodeViewModel draggedNode, NavigatorNodeViewModel targetNode)
    {
        if (draggedNode.NodeKind == NavigatorNodeKind.Folder)
        {
            // A folder never moves between build scopes.
            if (draggedNode.BuildScope != targetNode.BuildScope)
                return false;

            // When projects differ, the only accepted case is a shared folder (null project)
            // dropped on the shared code folder node. The third clause is always true once the
            // projects differ.
            if (draggedNode.Project != targetNode.Project &&
                (draggedNode.Project != null || targetNode.NodeKind != NavigatorNodeKind.SharedCodeFolder) &&
                (targetNode.NodeKind != NavigatorNodeKind.Folder || draggedNode.Project != targetNode.Project))
                return false;

            if (targetNode.NodeKind == NavigatorNodeKind.SourceFileLeaf)
                return false;

            // The target parent is the target folder's path, or the root ("") for any other node
            // kind.
            var targetParent = targetNode.NodeKind == NavigatorNodeKind.Folder ? targetNode.FolderPath : "";
            // This rejects dropping a folder onto itself, into one of its own descendants, or onto
            // the parent it is already in.
            if (string.Equals(draggedNode.FolderPath, targetParent, StringComparison.OrdinalIgnoreCase))
                return false;

            if (FolderHelper.IsDescendantOf(targetParent, draggedNode.FolderPath))
                return false;

            if (string.Equals(FolderHelper.GetParent(draggedNode.FolderPath), targetParent, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        // Any non-folder drag needs a source file to move.
        if (draggedNode.SourceFile == null) return false;
        var sourceFile = draggedNode.SourceFile;

        // Source kinds without test support cannot move into the test scope.
        if (targetNode.BuildScope == SourceBuildScope.Test &&
            !SourceFile.SupportsTestScope(sourceFile.Kind))
            return false;
        if (IsAppClass(sourceFile) && targetNode.BuildScope == SourceBuildScope.Test)
            return false;

        // Dropping onto a module leaf → nest inside that module
        if (targetNode.NodeKind == NavigatorNodeKind.SourceFileLeaf && targetNode.SourceFile?.Kind == SourceKind.Module)
        {
            // Module nesting must pass the policy checks first: the file must be nestable, and its
            // enumerations must not collide with the module's existing children.
            if (!ModuleSourceMovePolicy.CanNest(sourceFile))
                return false;

            if (ModuleSourceMovePolicy.HasEnumerationCollision(
                    sourceFile,
                    targetNode.SourceFile,
                    targetNode.Children
                        .Where(node => node.SourceFile is not null)
                        .Select(node => node.SourceFile!)))
                return false;

            // Don't nest into self
            if (draggedNode.SourceFile == targetNode.SourceFile) return false;
            // Don't nest a module into a module inside itself
            if (sourceFile.Kind == SourceKind.Module && ContainsNode(draggedNode, targetNode)) return false;
            // Don't re-nest into the same parent (already nested there)
            if (draggedNode.Project == targetNode.Project &&
                IsNestedInModule(sourceFile, targetNode.SourceFile))
                return false;
            return true;
        }

        // The App class stays within its own project
        if (IsAppClass(sourceFile))
        {
            // The App class must stay within its own non-null project.
            if (draggedNode.Project == null || draggedNode.Project != targetNode.Project)
                return false;
        }

        // Determine the target folder path; empty = project/shared root (no sub-folder)
        var targetFolderPath = targetNode.NodeKind == NavigatorNodeKind.Folder
            ? targetNode.FolderPath
            : "";

        // Dragging to project root (ProjectFolder or SharedCodeFolder node)
        bool isProjectRootTarget = (draggedNode.Project == targetNode.Project) ||
                                    (draggedNode.Project == null && targetNode.NodeKind == NavigatorNodeKind.SharedCodeFolder);

        // For SharedCodeFolder target, only allow shared→shared
        if (targetNode.NodeKind == NavigatorNodeKind.SharedCodeFolder)
        {
            isProjectRootTarget = draggedNode.Project == null;
        }
        // For ProjectFolder target, allow same project
        else if (targetNode.NodeKind == NavigatorNodeKind.ProjectFolder)
        {
            isProjectRootTarget = draggedNode.Project == targetNode.Project;
        }

        // A root-level file dropped on the root of its own project and scope is a no-op. For
        // example, a file in folder "" of project P with the same scope, dropped on P's
        // ProjectFolder, is rejected.
        if (isProjectRootTarget)
        {
            // Moving to root of same scope is a no-op
            if (sourceFile.BuildScope == targetNode.BuildScope &&
                string.IsNullOrEmpty(draggedNode.SourceFile.ParentModule) &&
                string.Equals(draggedNode.SourceFile.Folder, targetFolderPath, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    private static bool IsAppClass(SourceFile sourceFile) =>
        MainWindowViewModel.IsAppSourceFile(sourceFile);

    /// <summary>
    /// Matches by ParentModuleId against the module's Id when an id is set. Otherwise it falls back
    /// to comparing ParentModule with the module's name, ignoring case.
    /// </summary>
    private static bool IsNestedInModule(SourceFile sourceFile, SourceFile targetModule)
    {
        if (!string.IsNullOrWhiteSpace(sourceFile.ParentModuleId))
            return sourceFile.ParentModuleId.Equals(targetModule.Id, StringComparison.OrdinalIgnoreCase);

        return sourceFile.ParentModule.Equals(targetModule.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Items without a local path, and blank paths, are dropped. When the drop carries no files,
    /// the result is an empty list.
    /// </summary>
    private List<string> GetExternalDropFiles(DragEventArgs e)
    {
        var storageFiles = e.DataTransfer.TryGetFiles();
        if (storageFiles == null) return new List<string>();
        return storageFiles
            .Select(f => f.TryGetLocalPath())
            .Cast<string>()
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
    }
}
