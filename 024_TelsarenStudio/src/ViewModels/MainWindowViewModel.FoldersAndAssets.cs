/*
 * Manages navigator folders, image assets and project resources for the main window view model,
 * working on either one project's `Sources` or the solution's `SharedCode` together with that
 * owner's empty-folder list. The static removal helpers turn a navigator node into a sorted list
 * of asset or resource paths. The scan, snapshot and clone helpers read designer layouts and copy
 * asset data. The folder and move operations change `Folder`, `ParentModule` and `BuildScope` on
 * source files, then set `_structureDirty`, call `RebuildNavigator` and call `UpdateDirtyState`,
 * in that order. The public entry points check `BlockReadOnlyMutation` first and push undo
 * actions, while `DeleteFolderWithContents` and the `Undo*` methods change state without pushing
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.CompiledRuntime;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;
using System.IO;
using System.Text.Json;

using System.Security.Cryptography;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.CompiledRuntime;
using Telsaren.DebugProtocol;
using Telsaren.Printing;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns the logical paths of the assets a node covers, sorted case-insensitively. An
    /// `AssetRoot` node covers every asset, and an `AssetFolder` node covers assets whose folder
    /// equals the node's folder or that `FolderHelper.IsDescendantOf` places under it. Any other
    /// node kind, or a node whose `Project` is not the same instance as `project`, gives an empty
    /// list. Because the comparison is by reference, a shared node whose `Project` is null matches
    /// only when `project` is also null.
    /// </summary>
    internal static List<string> GetImageAssetsForRemoval(IEnumerable<ImageAsset> assets, TelsarenProject project, NavigatorNodeViewModel node)
    {
        switch (node.NodeKind)
        {
            case NavigatorNodeKind.AssetRoot:
                if (ReferenceEquals(node.Project, project))
                    return assets.Select(asset => asset.LogicalPath).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
                break;
            case NavigatorNodeKind.AssetFolder:
                if (ReferenceEquals(node.Project, project))
                    return assets
                        .Where(asset =>
                            string.Equals(asset.Folder, node.FolderPath, StringComparison.OrdinalIgnoreCase)
                            || FolderHelper.IsDescendantOf(asset.Folder, node.FolderPath))
                        .Select(asset => asset.LogicalPath)
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                break;
        }

        return new List<string>();
    }

    /// <summary>
    /// Resource counterpart of `GetImageAssetsForRemoval`, returning `RelativePath` values. It also
    /// handles `ResourceFileLeaf`, which yields exactly that one file's path when the node carries
    /// a file. A mismatched project, a leaf without a file, or any other node kind gives an empty
    /// list.
    /// </summary>
    internal static List<string> GetProjectResourcesForRemoval(IEnumerable<ProjectResourceFile> resources, TelsarenProject project, NavigatorNodeViewModel node)
    {
        switch (node.NodeKind)
        {
            case NavigatorNodeKind.ResourceRoot:
                if (ReferenceEquals(node.Project, project))
                    return resources.Select(resource => resource.RelativePath).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
                break;
            case NavigatorNodeKind.ResourceFolder:
                if (ReferenceEquals(node.Project, project))
                    return resources
                        .Where(resource =>
                            string.Equals(resource.Folder, node.FolderPath, StringComparison.OrdinalIgnoreCase)
                            || FolderHelper.IsDescendantOf(resource.Folder, node.FolderPath))
                        .Select(resource => resource.RelativePath)
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                break;
            case NavigatorNodeKind.ResourceFileLeaf:
                if (ReferenceEquals(node.Project, project) && node.ProjectResourceFile != null)
                    return new List<string> { node.ProjectResourceFile.RelativePath };
                break;
        }

        return new List<string>();
    }

    /// <summary>
    /// Builds text naming what is being removed. Only `AssetFolder` gets the folder wording. Any
    /// other node reads "Shared" when it has no project and otherwise uses the project name.
    /// </summary>
    private static string GetImageAssetRemovalScopeDescription(NavigatorNodeViewModel node)
    {
        return node.NodeKind == NavigatorNodeKind.AssetFolder
            ? $"folder \"{node.FolderPath}\""
            : node.Project is null
                ? "Shared"
                : $"project \"{node.Project.Name}\"";
    }

    /// <summary>
    /// Counts how many distinct candidate paths are used by designer layouts; it does not count the
    /// layouts that use them. For example, two windows that both use "logo.png" add 1. With no
    /// solution or no candidate paths the result is 0.
    /// </summary>
    private int CountDesignerLayoutImageAssetReferences(TelsarenProject? project, IReadOnlyCollection<string> logicalPaths)
    {
        if (CurrentSolution is null || logicalPaths.Count == 0)
            return 0;

        // Candidates are normalized and compared case-insensitively, so paths that differ only in
        // case or form count once.
        var candidatePaths = new HashSet<string>(
            logicalPaths.Select(ImageAssetPathHelper.NormalizeLogicalPath),
            StringComparer.OrdinalIgnoreCase);
        var referencedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Collects matches into the outer `referencedPaths` set, so a path found in several
        // sources or projects is still counted once. An empty candidate set skips the scan.
        void Scan(IEnumerable<SourceFile> sources, HashSet<string> localCandidates)
        {
            if (localCandidates.Count == 0)
                return;

            foreach (var source in sources)
            {
                if (!IsDesignerLayoutSource(source))
                    continue;

                foreach (var path in ReferencedImageAssetPaths(source.Layout))
                {
                    // Normalizes the layout's path as well, so it compares in the same form as the
                    // candidates.
                    if (localCandidates.Contains(ImageAssetPathHelper.NormalizeLogicalPath(path)))
                        referencedPaths.Add(ImageAssetPathHelper.NormalizeLogicalPath(path));
                }
            }
        }

        // With no project, shared code is scanned against every candidate. Each project's sources
        // are then scanned only for candidates that the project does not also list in its own
        // `ImageAssets` under the same logical path.
        if (project is null)
        {
            Scan(CurrentSolution.SharedCode, candidatePaths);
            foreach (var candidate in CurrentSolution.Projects)
            {
                var localCandidates = new HashSet<string>(
                    candidatePaths.Where(path => !candidate.ImageAssets.Any(asset => string.Equals(asset.LogicalPath, path, StringComparison.OrdinalIgnoreCase))),
                    StringComparer.OrdinalIgnoreCase);
                Scan(candidate.Sources, localCandidates);
            }
        }
        else
        {
            // For a specific project, any candidate still listed in that project's `ImageAssets`
            // is dropped before its sources are scanned.
            var localCandidates = new HashSet<string>(candidatePaths.Where(path =>
                !project.ImageAssets.Any(asset => string.Equals(asset.LogicalPath, path, StringComparison.OrdinalIgnoreCase))), StringComparer.OrdinalIgnoreCase);
            Scan(project.Sources, localCandidates);
        }

        return referencedPaths.Count;
    }

    /// <summary>
    /// Pairs each designer-layout source in the asset owner's scope with its current `Layout`. With
    /// no project, the scope is shared code plus the sources of every project; otherwise it is that
    /// project's sources only. With no solution the result is an empty list.
    /// </summary>
    private List<SourceLayoutSnapshot> CaptureDesignerLayoutSnapshotsForAssetOwner(TelsarenProject? project)
    {
        if (CurrentSolution is null)
            return new List<SourceLayoutSnapshot>();

        var sources = project is null
            ? CurrentSolution.SharedCode.Concat(CurrentSolution.Projects.SelectMany(candidate => candidate.Sources))
            : project.Sources;

        return sources
            .Where(source => IsDesignerLayoutSource(source))
            .Select(source => new SourceLayoutSnapshot(source, source.Layout))
            .ToList();
    }

    /// <summary>
    /// The source kinds treated as having a designer layout. Both the reference scan and the
    /// snapshot capture filter on this list.
    /// </summary>
    private static bool IsDesignerLayoutSource(SourceFile source) =>
        source.Kind is SourceKind.Window or SourceKind.Container or SourceKind.WebPage or SourceKind.MobilePage or SourceKind.NavigationBar or SourceKind.WebContainer;

    /// <summary>
    /// Copies assets into new `ImageAsset` and `ImageAssetVariant` objects, with each variant's
    /// `Data` copied into a new array by `ToArray`. Assets are sorted by logical path, and variants
    /// by scale and then by path, so the output order does not depend on the input order.
    /// </summary>
    private static List<ImageAsset> CloneImageAssets(IEnumerable<ImageAsset> assets)
    {
        var clones = new List<ImageAsset>();
        foreach (var asset in assets.OrderBy(a => a.LogicalPath, StringComparer.OrdinalIgnoreCase))
        {
            var clone = new ImageAsset { LogicalPath = asset.LogicalPath };
            foreach (var variant in asset.Variants.OrderBy(v => v.Scale).ThenBy(v => v.RelativePath, StringComparer.OrdinalIgnoreCase))
            {
                clone.Variants.Add(new ImageAssetVariant
                {
                    RelativePath = variant.RelativePath,
                    Scale = variant.Scale,
                    Data = variant.Data.ToArray()
                });
            }
            clones.Add(clone);
        }
        return clones;
    }

    /// <summary>
    /// Copies resources with new `Data` arrays, keeping `IsExecutable`, sorted case-insensitively
    /// by relative path.
    /// </summary>
    private static List<ProjectResourceFile> CloneProjectResources(IEnumerable<ProjectResourceFile> resources)
    {
        return resources
            .OrderBy(resource => resource.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(resource => new ProjectResourceFile
            {
                RelativePath = resource.RelativePath,
                Data = resource.Data.ToArray(),
                IsExecutable = resource.IsExecutable
            })
            .ToList();
    }

    /// <summary>
    /// Deletes a `Folder` node together with every file and empty subfolder at or below it,
    /// recording an undoable action.
    /// </summary>
    public void DeleteNavigatorFolder(NavigatorNodeViewModel node)
    {
        if (BlockReadOnlyMutation("delete a folder"))
        {
            return;
        }
        if (CurrentSolution == null || node.NodeKind != NavigatorNodeKind.Folder) return;
        var folderPath = node.FolderPath;
        var project = node.Project;

        var sources = project != null ? project.Sources : CurrentSolution.SharedCode;
        // Each removed file is stored with its folder at the time of deletion, to go into the undo
        // action.
        var removedFiles = new List<(SourceFile File, string Folder)>();
        var removedEmptyFolders = new List<string>();
        
        foreach (var f in sources)
        {
            if (string.Equals(f.Folder, folderPath, StringComparison.OrdinalIgnoreCase) || 
                FolderHelper.IsDescendantOf(f.Folder, folderPath))
            {
                removedFiles.Add((f, f.Folder));
            }
        }

        var emptyFolders = GetEmptyFolderList(project);
        // Empty folders match the same way as files: equal to the target folder,
        // case-insensitively, or a descendant of it.
        foreach (var ef in emptyFolders.ToList())
        {
            if (string.Equals(ef, folderPath, StringComparison.OrdinalIgnoreCase) || 
                FolderHelper.IsDescendantOf(ef, folderPath))
            {
                removedEmptyFolders.Add(ef);
            }
        }

        // Both rejection checks run before the undo push and before any change, so a rejected
        // delete leaves the solution untouched. `Any` stops at the first file that is rejected.
        if (removedFiles.Any(file => RejectReferencedMobilePageRemoval(file.File, project)))
            return;

        if (RejectFolderDeleteContainingDefaultWebPage(folderPath, project, removedFiles.Select(file => file.File)))
            return;

        // The undo action is pushed with the lists collected above, before the removal takes
        // place.
        _undoManager.Push(new DeleteFolderAction(this, folderPath, project, removedFiles, removedEmptyFolders));

        // Any open item tab for a removed file is closed before that file leaves the collection.
        foreach (var (file, _) in removedFiles)
        {
            var matchingTab = OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(t => t.SourceFile == file);
            if (matchingTab != null) CloseNonScriptTab(matchingTab);
        }

        foreach (var (file, _) in removedFiles)
            sources.Remove(file);

        foreach (var ef in removedEmptyFolders) emptyFolders.Remove(ef);

        _structureDirty = true;
        // The selection is cleared before the rebuild, so the deleted folder node is not kept
        // selected.
        SelectedNavigatorNode = null;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
        // Startup choices are refreshed per removed file only after the navigator and dirty state
        // are updated.
        foreach (var (file, _) in removedFiles)
            RefreshOpenAppStartupChoicesForSource(file, project);
    }

    /// <summary>
    /// Makes no change itself. It switches to the navigator tab, selects the node, raises
    /// `SelectNodeRequested` and asks the inspector to focus the folder-name field.
    /// </summary>
    public void RenameNavigatorFolder(NavigatorNodeViewModel node)
    {
        if (BlockReadOnlyMutation("rename a folder"))
        {
            return;
        }
        if (node.NodeKind != NavigatorNodeKind.Folder) return;
        ActiveTab = NavigatorTab;
        SelectedNavigatorNode = node;
        SelectNodeRequested?.Invoke(node);
        Inspector.RequestFocusFolderName();
    }

    /// <summary>
    /// Removes a folder and its contents with the same matching and the same rejection checks as
    /// `DeleteNavigatorFolder`. Unlike that method, it does not check read-only mode, push an undo
    /// action or clear the selection.
    /// </summary>
    internal void DeleteFolderWithContents(string folderPath, TelsarenProject? project)
    {
        if (CurrentSolution == null) return;
        var sources = project != null ? project.Sources : CurrentSolution.SharedCode;
        var emptyFolders = GetEmptyFolderList(project);

        // `ToList` takes a snapshot, because the loop below removes entries from `sources` while
        // going through the matches.
        var removedFiles = sources.Where(f =>
            string.Equals(f.Folder, folderPath, StringComparison.OrdinalIgnoreCase) ||
            FolderHelper.IsDescendantOf(f.Folder, folderPath)).ToList();

        if (removedFiles.Any(file => RejectReferencedMobilePageRemoval(file, project)))
            return;

        if (RejectFolderDeleteContainingDefaultWebPage(folderPath, project, removedFiles))
            return;

        foreach (var file in removedFiles)
        {
            var matchingTab = OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(t => t.SourceFile == file);
            if (matchingTab != null) CloseNonScriptTab(matchingTab);
            sources.Remove(file);
        }

        // Remove the folder and all subfolders from empty folders list
        emptyFolders.RemoveAll(ef =>
            string.Equals(ef, folderPath, StringComparison.OrdinalIgnoreCase) ||
            FolderHelper.IsDescendantOf(ef, folderPath));

        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
        foreach (var file in removedFiles)
            RefreshOpenAppStartupChoicesForSource(file, project);
    }

    /// <summary>
    /// Puts the folder back into the owner's empty-folder list unless a case-insensitive match is
    /// already there, so calling it twice adds no duplicate.
    /// </summary>
    internal void UndoAddFolder(string folderPath, TelsarenProject? project)
    {
        var emptyFolders = GetEmptyFolderList(project);
        if (!emptyFolders.Contains(folderPath, StringComparer.OrdinalIgnoreCase))
        {
            emptyFolders.Add(folderPath);
        }
        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
    }

    /// <summary>
    /// Removes every case-insensitive match of the path. Nested paths below it are left in place.
    /// </summary>
    internal void UndoRemoveFolder(string folderPath, TelsarenProject? project)
    {
        var emptyFolders = GetEmptyFolderList(project);
        emptyFolders.RemoveAll(f => string.Equals(f, folderPath, StringComparison.OrdinalIgnoreCase));
        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();
    }

    /// <summary>
    /// Rewrites the folder prefix on every source and every empty folder of the owner. It returns
    /// false only when read-only mode blocks the change or there is no solution, and returns true
    /// even if nothing matched.
    /// </summary>
    internal bool ApplyFolderRename(string oldPath, string newPath, TelsarenProject? project)
    {
        if (BlockReadOnlyMutation("rename a folder"))
        {
            return false;
        }
        if (CurrentSolution == null) return false;
        var sources = project != null ? project.Sources : CurrentSolution.SharedCode;
        var emptyFolders = GetEmptyFolderList(project);

        foreach (var f in sources)
        {
            var newF = FolderHelper.RenameFolderPrefix(f.Folder, oldPath, newPath);
            // The comparison is ordinal, so a rename that only changes case, such as "Ui" to "ui",
            // is still written.
            if (!string.Equals(newF, f.Folder, StringComparison.Ordinal))
                f.Folder = newF;
        }

        for (int i = 0; i < emptyFolders.Count; i++)
        {
            var newF = FolderHelper.RenameFolderPrefix(emptyFolders[i], oldPath, newPath);
            if (!string.Equals(newF, emptyFolders[i], StringComparison.Ordinal))
                emptyFolders[i] = newF;
        }

        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();

        // After the rebuild, the renamed folder node is selected if it can be found.
        var newNode = FindFolderNode(newPath, project);
        if (newNode != null)
        {
            SelectedNavigatorNode = newNode;
            SelectNodeRequested?.Invoke(newNode);
        }
        return true;
    }

    /// <summary>
    /// Sets a file's parent module, module id, folder and, when one is given, build scope, without
    /// pushing undo. The scope is left unchanged when `buildScope` is null.
    /// </summary>
    internal void ApplyMoveToFolder(SourceFile sourceFile, string newFolder, string newParentModule = "", SourceBuildScope? buildScope = default, string? parentModuleId = null)
    {
        if (BlockReadOnlyMutation("move an item"))
        {
            return;
        }
        // Designer type references are captured before the move and repaired after it, so
        // designers that refer to this item by type follow the change.
        var designerTypeReferences = CaptureDesignerTypeReferences();
        sourceFile.ParentModule = newParentModule;
        // An explicit `parentModuleId` wins; otherwise the id is resolved from the new parent
        // module name.
        sourceFile.ParentModuleId = parentModuleId ?? ResolveParentModuleId(sourceFile, newParentModule);
        sourceFile.Folder = newFolder;
        if (buildScope.HasValue)
        {
            sourceFile.BuildScope = buildScope.Value;
        }
        RepairDesignerTypeReferences(designerTypeReferences);

        _structureDirty = true;
        RebuildNavigator(preserveSelection: true);
        UpdateDirtyState();

        // Restore selection
        foreach (var rootNode in NavigatorNodes)
        {
            var found = FindNodeBySourceFile(rootNode, sourceFile);
            if (found != null)
            {
                SelectedNavigatorNode = found;
                SelectNodeRequested?.Invoke(found);
                break;
            }
        }
    }

    /// <summary>
    /// Moves an item to a folder, possibly in another project or in shared code. Modules are passed
    /// to `MoveNavigatorModule`. Any check that fails returns silently without changing anything.
    /// </summary>
    public void PerformMoveItemToFolder(
        SourceFile sourceFile,
        TelsarenProject? fromProject,
        TelsarenProject? toProject,
        string targetFolder,
        SourceBuildScope targetBuildScope = SourceBuildScope.Application)
    {
        if (BlockReadOnlyMutation("move an item"))
        {
            return;
        }
        if (CurrentSolution == null) return;

        if (sourceFile.Kind == SourceKind.Module)
        {
            MoveNavigatorModule(
                sourceFile,
                fromProject,
                new NavigatorTransferDestination(
                    CurrentSolution,
                    toProject,
                    targetFolder,
                    null,
                    targetBuildScope));
            return;
        }

        if (IsAppSourceFile(sourceFile))
        {
            // App source files may only move within one and the same non-null project.
            if (fromProject is null || !ReferenceEquals(fromProject, toProject))
                return;
        }
        // The Test scope is refused for kinds that `SourceFile.SupportsTestScope` does not allow.
        if (targetBuildScope == SourceBuildScope.Test && !SourceFile.SupportsTestScope(sourceFile.Kind))
        {
            return;
        }
        if (RejectMobileSourceMove(sourceFile, fromProject, toProject))
        {
            return;
        }
        if (RejectDefaultWebPageMoveOutOfProject(sourceFile, fromProject, toProject))
        {
            return;
        }

        // The old folder, scope, parent module and designer references are captured before any
        // change, for the undo action.
        var oldFolder = sourceFile.Folder;
        var oldScope = sourceFile.BuildScope;
        var designerTypeReferences = CaptureDesignerTypeReferences();
        var oldParentModule = sourceFile.ParentModule;
        var oldParentModuleId = sourceFile.ParentModuleId;
        // Two null projects count as the same owner, so a move within shared code also takes this
        // path. Here the item leaves its parent module and its new location is applied directly.
        if (ReferenceEquals(fromProject, toProject))
        {
            sourceFile.ParentModule = "";
            sourceFile.ParentModuleId = "";
            sourceFile.Folder = targetFolder;
            sourceFile.BuildScope = targetBuildScope;

            _structureDirty = true;
            RebuildNavigator(preserveSelection: true);
            UpdateDirtyState();

            foreach (var rootNode in NavigatorNodes)
            {
                var found = FindNodeBySourceFile(rootNode, sourceFile);
                if (found != null)
                {
                    SelectedNavigatorNode = found;
                    SelectNodeRequested?.Invoke(found);
                    break;
                }
            }

            // The undo action is pushed only after the navigator rebuild and the new selection.
            _undoManager.Push(WithDesignerTypeReferences(new MoveItemToFolderAction(this, sourceFile, oldFolder, targetFolder, oldParentModule, oldScope, targetBuildScope, oldParentModuleId), designerTypeReferences));
            return;
        }

        var destCollection = toProject?.Sources ?? CurrentSolution.SharedCode;
        string? oldName = null;
        string? newName = null;

        // A case-insensitive name clash in the destination renames the item first. The old and new
        // names are kept so undo can reverse the rename.
        if (destCollection.Any(f => f.Name.Equals(sourceFile.Name, StringComparison.OrdinalIgnoreCase)))
        {
            oldName = sourceFile.Name;
            newName = GenerateUniqueName(sourceFile.Name, destCollection);
            ApplyItemRename(sourceFile, newName);
        }

        sourceFile.ParentModule = "";
        sourceFile.ParentModuleId = "";
        sourceFile.Folder = targetFolder;
        // Items moved into shared code always get the Application scope, whatever
        // `targetBuildScope` was requested.
        sourceFile.BuildScope = toProject == null ? SourceBuildScope.Application : targetBuildScope;
        MoveSourceFile(sourceFile, fromProject, toProject);

        // The parent module values after the move are the cleared empty strings, and the undo
        // action is given them next to the old ones.
        _undoManager.Push(WithDesignerTypeReferences(new MoveItemAction(this, sourceFile, fromProject, toProject, oldName, newName, oldFolder, targetFolder, oldParentModule, sourceFile.ParentModule, oldParentModuleId, sourceFile.ParentModuleId, oldScope, sourceFile.BuildScope), designerTypeReferences));
    }
}
