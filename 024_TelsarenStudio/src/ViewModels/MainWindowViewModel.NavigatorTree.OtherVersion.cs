/*
 * Builds the navigator tree from solution data and keeps the main window's dirty, title and
 * crash-recovery state in step with source-file edits. Folder, source, asset and resource nodes
 * are created from flat path lists, and files linked to a module are moved under that module's
 * leaf. Each level is then sorted with folders first. Control-library icon names are resolved
 * separately for shared code and for each project, then written onto source leaves by a recursive
 * walk. Source-file property changes flow through one handler into UpdateDirtyState, which drives
 * the title, save availability and a timer that posts recovery checkpoints back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns an icon name only for Class or Window files whose base resolves to a non-null value;
    /// all other files get no entry. The lookup index covers the given files plus any inheritance
    /// sources, so a base can be found outside the files themselves.
    /// </summary>
    private static Dictionary<SourceFile, string> BuildNavigatorControlIconMap(IEnumerable<SourceFile> files, IEnumerable<SourceFile> inheritanceSources)
    {
        // Materialized once so that Except and the key map both work from the same snapshot of the
        // input sequence.
        var allFiles = files.ToArray();
        // Reference sources go in first and the files' own keys overwrite them, so a key that
        // appears in both maps to the file being iconed. When shared code is passed as both
        // arguments, Except leaves nothing and only the files' keys remain.
        var referenceMap = TelsarenSolution.BuildSourceKeyMap(inheritanceSources.Except(allFiles).ToArray());
        foreach (var entry in TelsarenSolution.BuildSourceKeyMap(allFiles))
            referenceMap[entry.Key] = entry.Value;

        var index = new ProjectControlTypeIndex(referenceMap.Keys, referenceMap);
        var iconNames = new Dictionary<SourceFile, string>();
        foreach (var file in files)
        {
            // Files of other kinds, or files with no key in the index, are skipped and so have no
            // icon.
            if ((file.Kind is not (SourceKind.Class or SourceKind.Window)) ||
                !index.SourceKeys.TryGetValue(file, out var fileKey))
            {
                continue;
            }

            var resolvedBase = index.ResolveBase(fileKey, false);
            if (resolvedBase != null)
                iconNames[file] = resolvedBase;
        }

        return iconNames;
    }

    /// <summary>
    /// Shared files are resolved against shared code only. Each project's sources are resolved
    /// against shared code plus that project, so a project class can take its base from shared code
    /// but never from another project.
    /// </summary>
    private void RefreshNavigatorControlIcons()
    {
        if (CurrentSolution == null)
            return;

        var sharedControlIconNames = BuildNavigatorControlIconMap(CurrentSolution.SharedCode, CurrentSolution.SharedCode);
        var projectControlIconNames = CurrentSolution.Projects.ToDictionary(
            project => project,
            project => BuildNavigatorControlIconMap(
                project.Sources,
                CurrentSolution.SharedCode.Concat(project.Sources)));

        foreach (var node in NavigatorNodes)
        {
            RefreshNavigatorControlIcons(node, sharedControlIconNames, projectControlIconNames);
        }
    }

    /// <summary>
    /// Walks the entire subtree, not just folder levels, because leaves can carry children once
    /// module files have been moved under them.
    /// </summary>
    private static void RefreshNavigatorControlIcons(
        NavigatorNodeViewModel node,
        IReadOnlyDictionary<SourceFile, string> sharedControlIconNames,
        IReadOnlyDictionary<TelsarenProject, Dictionary<SourceFile, string>> projectControlIconNames)
    {
        if (node.NodeKind == NavigatorNodeKind.SourceFileLeaf && node.SourceFile != null)
        {
            IReadOnlyDictionary<SourceFile, string>? iconNames = null;
            // A leaf with no project belongs to shared code. A project missing from the map leaves
            // iconNames null, which clears the icon.
            if (node.Project == null)
            {
                iconNames = sharedControlIconNames;
            }
            else if (projectControlIconNames.TryGetValue(node.Project, out var projectIconNames))
            {
                iconNames = projectIconNames;
            }

            // The property is always overwritten, so an icon from an earlier refresh is dropped
            // when its file no longer resolves.
            node.ControlLibraryIconName = iconNames != null && iconNames.TryGetValue(node.SourceFile, out var iconName)
                ? iconName
                : null;
        }

        foreach (var child in node.Children)
        {
            RefreshNavigatorControlIcons(child, sharedControlIconNames, projectControlIconNames);
        }
    }

    /// <summary>
    /// Builds the folder, leaf and module hierarchy under container in three passes, then sorts the
    /// whole subtree. Folder nodes take their BuildScope from the container, while leaves take it
    /// from their file.
    /// </summary>
    private static void BuildFolderTree(
        NavigatorNodeViewModel container,
        IEnumerable<SourceFile> files,
        TelsarenProject project,
        List<string> emptyFolders,
        IReadOnlyDictionary<SourceFile, string>? controlLibraryIconNames = null)
    {
        // Collect all folder paths from files and virtual folders
        var allFolders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Ancestors are added so that intermediate folders exist even when they hold no files
        // directly; a file with no Folder sits at the container root.
        foreach (var file in files)
        {
            if (!string.IsNullOrEmpty(file.Folder))
            {
                allFolders.Add(file.Folder);
                // Add all ancestor paths
                foreach (var ancestor in FolderHelper.GetAncestors(file.Folder))
                    allFolders.Add(ancestor);
            }
        }
        // Empty folders are added the same way, so they still appear in the tree.
        foreach (var folder in emptyFolders)
        {
            allFolders.Add(folder);
            foreach (var ancestor in FolderHelper.GetAncestors(folder))
                allFolders.Add(ancestor);
        }

        // Create folder nodes in proper parent order
        var folderNodeMap = new Dictionary<string, NavigatorNodeViewModel>(System.StringComparer.OrdinalIgnoreCase);
        // Ordinal case-insensitive order puts a path before every longer path that begins with it,
        // so a parent is already in the map when its children arrive. A folder whose parent is not
        // found attaches to the container instead.
        foreach (var folderPath in allFolders.OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase))
        {
            var folderNode = new NavigatorNodeViewModel
            {
                Name = FolderHelper.GetLeafName(folderPath),
                NodeKind = NavigatorNodeKind.Folder,
                Project = project,
                FolderPath = folderPath,
                BuildScope = container.BuildScope
            };
            // The case-insensitive set and map make folders that differ only in letter case share
            // one node.
            folderNodeMap[folderPath] = folderNode;

            var parent = FolderHelper.GetParent(folderPath);
            if (!string.IsNullOrEmpty(parent) && folderNodeMap.TryGetValue(parent, out var parentNode))
                parentNode.Children.Add(folderNode);
            else
                container.Children.Add(folderNode);
        }

        // Add source file leaves
        var fileNodeMap = new Dictionary<string, NavigatorNodeViewModel>(System.StringComparer.OrdinalIgnoreCase);
        // Ids index every leaf, and a later duplicate Id replaces the earlier one. Names keep the
        // first leaf per name, since TryAdd ignores repeats; these are used as a fallback when a
        // file names its module instead of giving its Id.
        var namedFileNodes = new Dictionary<string, NavigatorNodeViewModel>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var leaf = new NavigatorNodeViewModel
            {
                Name = file.Name,
                NodeKind = NavigatorNodeKind.SourceFileLeaf,
                SourceFile = file,
                Project = project,
                BuildScope = file.BuildScope,
                ControlLibraryIconName = controlLibraryIconNames != null && controlLibraryIconNames.TryGetValue(file, out var controlIconName)
                    ? controlIconName
                    : null
            };
            fileNodeMap[file.Id] = leaf;
            namedFileNodes.TryAdd(file.Name, leaf);

            // Find parent folder node
            if (!string.IsNullOrEmpty(file.Folder) && folderNodeMap.TryGetValue(file.Folder, out var parentNode))
                parentNode.Children.Add(leaf);
            else
                container.Children.Add(leaf);
        }

        // Fix up parent module relationships: files with a parent module go under that module
        foreach (var file in files)
        {
            if (string.IsNullOrEmpty(file.ParentModule) && string.IsNullOrEmpty(file.ParentModuleId))
                continue;
            // Each file has a leaf from the previous pass; the check only guards against an Id
            // that was overwritten.
            if (!fileNodeMap.TryGetValue(file.Id, out var leafNode))
                continue;

            NavigatorNodeViewModel? moduleNode = null;
            // The Id lookup wins; the name lookup runs only when the Id is absent or matches no
            // leaf.
            if (!string.IsNullOrEmpty(file.ParentModuleId))
                fileNodeMap.TryGetValue(file.ParentModuleId, out moduleNode);
            if (moduleNode == null && !string.IsNullOrEmpty(file.ParentModule))
                namedFileNodes.TryGetValue(file.ParentModule, out moduleNode);

            // A link that resolves to a file that is not a Module leaves the file in its folder.
            if (moduleNode != null && moduleNode.SourceFile?.Kind == SourceKind.Module)
            {
                // The leaf may sit at any folder depth, so removal searches the whole container
                // rather than one folder.
                RemoveFromParent(container, leafNode);
                moduleNode.Children.Add(leafNode);
            }
        }

        // Sort: folders first, then files, all alphabetical
        SortChildren(container);
    }

    /// <summary>
    /// Builds an "Assets" subtree with AssetFolder nodes and appends it to ownerNode. When there
    /// are no assets, no node is added at all.
    /// </summary>
    private static void BuildAssetTree(NavigatorNodeViewModel ownerNode, IEnumerable<ImageAsset> assets, TelsarenProject project)
    {
        var assetList = assets.ToList();
        if (assetList.Count == 0)
            return;

        var assetRoot = new NavigatorNodeViewModel
        {
            Name = "Assets",
            NodeKind = NavigatorNodeKind.AssetRoot,
            Project = project
        };

        var allFolders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assetList)
        {
            if (!string.IsNullOrEmpty(asset.Folder))
            {
                allFolders.Add(asset.Folder);
                foreach (var ancestor in FolderHelper.GetAncestors(asset.Folder))
                    allFolders.Add(ancestor);
            }
        }

        var folderNodeMap = new Dictionary<string, NavigatorNodeViewModel>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var folderPath in allFolders.OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase))
        {
            var folderNode = new NavigatorNodeViewModel
            {
                Name = FolderHelper.GetLeafName(folderPath),
                NodeKind = NavigatorNodeKind.AssetFolder,
                Project = project,
                FolderPath = folderPath
            };
            folderNodeMap[folderPath] = folderNode;

            var parent = FolderHelper.GetParent(folderPath);
            if (!string.IsNullOrEmpty(parent) && folderNodeMap.TryGetValue(parent, out var parentNode))
                parentNode.Children.Add(folderNode);
            else
                assetRoot.Children.Add(folderNode);
        }

        // OrderBy is stable, so this LogicalPath order survives only among leaves that
        // SortChildren later finds equal by name.
        foreach (var asset in assetList.OrderBy(a => a.LogicalPath, System.StringComparer.OrdinalIgnoreCase))
        {
            var leaf = new NavigatorNodeViewModel
            {
                Name = asset.Name,
                NodeKind = NavigatorNodeKind.ImageAssetLeaf,
                ImageAsset = asset,
                Project = project
            };

            if (!string.IsNullOrEmpty(asset.Folder) && folderNodeMap.TryGetValue(asset.Folder, out var parentNode))
                parentNode.Children.Add(leaf);
            else
                assetRoot.Children.Add(leaf);
        }

        SortChildren(assetRoot);
        // The finished, sorted root is appended to the end of ownerNode's children; ownerNode
        // itself is not re-sorted here.
        ownerNode.Children.Add(assetRoot);
    }

    /// <summary>
    /// Same three steps as the asset tree, but with ResourceFolder nodes under a "Resources" root.
    /// Leaves are inserted in RelativePath order before the final sort.
    /// </summary>
    private static void BuildProjectResourceTree(NavigatorNodeViewModel ownerNode, IEnumerable<ProjectResourceFile> resources, TelsarenProject project)
    {
        var resourceList = resources.ToList();
        if (resourceList.Count == 0)
            return;

        var resourceRoot = new NavigatorNodeViewModel
        {
            Name = "Resources",
            NodeKind = NavigatorNodeKind.ResourceRoot,
            Project = project
        };

        var allFolders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var resource in resourceList)
        {
            if (!string.IsNullOrEmpty(resource.Folder))
            {
                allFolders.Add(resource.Folder);
                foreach (var ancestor in FolderHelper.GetAncestors(resource.Folder))
                    allFolders.Add(ancestor);
            }
        }

        var folderNodeMap = new Dictionary<string, NavigatorNodeViewModel>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var folderPath in allFolders.OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase))
        {
            var folderNode = new NavigatorNodeViewModel
            {
                Name = FolderHelper.GetLeafName(folderPath),
                NodeKind = NavigatorNodeKind.ResourceFolder,
                Project = project,
                FolderPath = folderPath
            };
            folderNodeMap[folderPath] = folderNode;

            var parent = FolderHelper.GetParent(folderPath);
            if (!string.IsNullOrEmpty(parent) && folderNodeMap.TryGetValue(parent, out var parentNode))
                parentNode.Children.Add(folderNode);
            else
                resourceRoot.Children.Add(folderNode);
        }

        foreach (var resource in resourceList.OrderBy(resource => resource.RelativePath, System.StringComparer.OrdinalIgnoreCase))
        {
            var leaf = new NavigatorNodeViewModel
            {
                Name = resource.Name,
                NodeKind = NavigatorNodeKind.ResourceFileLeaf,
                ProjectResourceFile = resource,
                Project = project
            };

            if (!string.IsNullOrEmpty(resource.Folder) && folderNodeMap.TryGetValue(resource.Folder, out var parentNode))
                parentNode.Children.Add(leaf);
            else
                resourceRoot.Children.Add(leaf);
        }

        SortChildren(resourceRoot);
        ownerNode.Children.Add(resourceRoot);
    }

    // Removes a node from wherever it sits below the given parent
    private static bool RemoveFromParent(NavigatorNodeViewModel parent, NavigatorNodeViewModel target)
    {
        if (parent.Children.Remove(target))
            return true;
        foreach (var child in parent.Children)
        {
            if (RemoveFromParent(child, target))
                return true;
        }
        return false;
    }

    // Sorts children: folders (alphabetical) first, then files (alphabetical)
    private static void SortChildren(NavigatorNodeViewModel parent)
    {
        var sorted = parent.Children
            .OrderBy(c => IsFolderLikeNode(c.NodeKind) ? 0 : 1)
            .ThenBy(c => c.Name, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Clear and re-add replace the collection's contents in their new order, and the nodes are
        // put back rather than recreated.
        parent.Children.Clear();
        foreach (var node in sorted)
        {
            parent.Children.Add(node);
            // Nodes with children are sorted too, which covers module leaves holding moved files.
            if (IsFolderLikeNode(node.NodeKind) || node.Children.Count > 0)
                SortChildren(node);
        }
    }

    /// <summary>
    /// Asset and resource roots are not folder-like, so they sort by name among file leaves.
    /// </summary>
    private static bool IsFolderLikeNode(NavigatorNodeKind nodeKind)
        => nodeKind == NavigatorNodeKind.Folder ||
           nodeKind == NavigatorNodeKind.AssetFolder ||
           nodeKind == NavigatorNodeKind.ResourceFolder;

    /// <summary>
    /// Checks only the direct children of top-level navigator nodes; a ProjectFolder nested any
    /// deeper is not updated.
    /// </summary>
    private void UpdateActiveProjectIndicator()
    {
        foreach (var folder in NavigatorNodes)
        {
            foreach (var projectNode in folder.Children)
            {
                if (projectNode.NodeKind == NavigatorNodeKind.ProjectFolder)
                    projectNode.IsActiveProject = projectNode.Project == ActiveProject;
            }
        }
    }

    /// <summary>
    /// An active IDE script tab takes priority over the solution name. For example, a dirty script
    /// named Main gives "Telsaren Studio - Main *".
    /// </summary>
    private void UpdateWindowTitle()
    {
        if (ActiveTab is IdeScriptTabViewModel ideScript)
        {
            var ideDirty = ideScript.IsDirty ? " *" : "";
            WindowTitle = $"Telsaren Studio - {ideScript.DisplayName}{ideDirty}";
            return;
        }

        if (CurrentSolution == null)
        {
            WindowTitle = "Telsaren Studio";
            return;
        }
        var dirty = HasAnyDirtyFiles() ? " *" : "";
        WindowTitle = $"Telsaren Studio - {CurrentSolution.Name}{dirty}";
    }

    /// <summary>
    /// Recomputes dirty state and notifies the bindings that depend on it. Recovery is re-armed
    /// while changes remain; once none remain, a checkpoint left from earlier activity is cleared.
    /// </summary>
    private void UpdateDirtyState()
    {
        NavigatorTab.IsDirty = HasAnyDirtyFiles();
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(ExternalChangeHasUnsavedSolutionChanges));
        NotifyGitCommitAvailabilityChanged();
        UpdateWindowTitle();
        if (HasRecoverableChanges())
            NotifyRecoveryActivity();
        else if (_hasRecoveryActivity)
            ClearRecoveryCheckpoint();
    }

    internal void MarkStructureDirty()
    {
        // The flag must be set before UpdateDirtyState, because the dirty and recovery scans read
        // it.
        _structureDirty = true;
        UpdateDirtyState();
        BeginRefreshGitChangeState(updateSplash: true);
    }

    /// <summary>
    /// Unlike HasAnyDirtyFilesIgnoringReadOnly, theme drafts and a never-saved path do not count
    /// here. A new, unsaved solution with no edits therefore starts no recovery activity.
    /// </summary>
    private bool HasRecoverableChanges()
    {
        // A read-only solution never produces recovery checkpoints.
        if (CurrentSolution == null || IsSolutionReadOnly)
            return false;

        if (_breakpointsDirty || _structureDirty)
            return true;

        if (CurrentSolution.IdeScripts.Any(script => script.IsDirty))
            return true;

        foreach (var evt in CurrentSolution.SharedCode)
        {
            if (evt.IsDirty)
                return true;
        }

        foreach (var proj in CurrentSolution.Projects)
        {
            foreach (var evt in proj.Sources)
            {
                if (evt.IsDirty)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Read-only solutions always report clean, which also keeps the title free of the " *" marker.
    /// </summary>
    private bool HasAnyDirtyFiles()
    {
        if (CurrentSolution == null)
            return false;
        if (IsSolutionReadOnly)
            return false;
        return HasAnyDirtyFilesIgnoringReadOnly();
    }

    /// <summary>Same “any dirty” test as <see cref="HasAnyDirtyFiles"/> but ignores <see cref="IsSolutionReadOnly"/>.</summary>
    private bool HasAnyDirtyFilesIgnoringReadOnly()
    {
        if (CurrentSolution == null)
            return false;

        // Theme editor drafts must count as “modified” even when nothing has been written to disk yet.
        if (OpenTabs.OfType<ThemeEditorViewModel>().Any(x => x.HasPendingDrafts))
            return true;

        // A solution that has never been saved counts as dirty.
        if (string.IsNullOrEmpty(CurrentSolution.FilePath))
            return true;

        if (_breakpointsDirty || _structureDirty)
            return true;

        if (CurrentSolution.IdeScripts.Any(script => script.IsDirty))
            return true;

        foreach (var evt in CurrentSolution.SharedCode)
        {
            if (evt.IsDirty)
                return true;
        }

        foreach (var proj in CurrentSolution.Projects)
        {
            foreach (var evt in proj.Sources)
            {
                if (evt.IsDirty)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Covers IDE scripts, shared code and every project's sources. Call it again for files added
    /// later.
    /// </summary>
    private void SubscribeToSourceFileDirtyChanges(TelsarenSolution solution)
    {
        SubscribeToSolutionIdeScripts(solution);
        foreach (var file in solution.SharedCode)
            SubscribeToSourceFile(file);

        foreach (var proj in solution.Projects)
        {
            foreach (var file in proj.Sources)
                SubscribeToSourceFile(file);
        }
    }

    /// <summary>
    /// Must receive the same solution that was subscribed, so that the handlers are detached from
    /// the same file instances.
    /// </summary>
    private void UnsubscribeFromSourceFileDirtyChanges(TelsarenSolution solution)
    {
        UnsubscribeFromSolutionIdeScripts(solution);
        foreach (var file in solution.SharedCode)
            file.PropertyChanged -= OnSourceFileDirtyChanged;

        foreach (var proj in solution.Projects)
        {
            foreach (var file in proj.Sources)
                file.PropertyChanged -= OnSourceFileDirtyChanged;
        }
    }

    /// <summary>
    /// Removing first makes repeated calls leave exactly one handler attached. Removing a handler
    /// that is not attached does nothing.
    /// </summary>
    private void SubscribeToSourceFile(SourceFile file)
    {
        file.PropertyChanged -= OnSourceFileDirtyChanged;
        file.PropertyChanged += OnSourceFileDirtyChanged;
    }

    /// <summary>
    /// Reacts to any SourceFile property change by fanning out targeted refreshes. All of them are
    /// skipped while a navigator transfer is being applied.
    /// </summary>
    private void OnSourceFileDirtyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_applyingNavigatorTransfer)
            return;
        // Edits to identity or code are only marked as pending, and only while a mobile page tab
        // is open.
        if (sender is SourceFile &&
            e.PropertyName is "Code" or "Name" or "Kind" or "Namespace" or "ParentModule" or "ParentModuleId" or "BuildScope" &&
            OpenTabs.OfType<ItemTabViewModel>().Any(tab => tab.IsMobilePageFile))
        {
            _editorSourceMetadataRefreshPending = true;
        }
        // Container changes reload every other web designer tab; the container's own tab is left
        // alone.
        if (sender is SourceFile containerSource &&
            containerSource.Kind == SourceKind.Container &&
            e.PropertyName is "Layout" or "Code" or "Name")
        {
            foreach (var designerTab in OpenTabs.OfType<ItemTabViewModel>().Where(tab => tab.IsWebDesignerFile && tab.SourceFile != containerSource))
            {
                designerTab.WebDesigner?.Load();
            }
        }
        // Panel layout or name changes, and Guide identity changes, refresh the navigation
        // definitions of the other web designer tabs.
        if (sender is SourceFile navigationSource &&
            ((navigationSource.Kind == SourceKind.Panel &&
              e.PropertyName is "Layout" or "Name") ||
             (navigationSource.Kind == SourceKind.Guide &&
              e.PropertyName is "Name" or "Namespace" or "ParentModule" or "ParentModuleId")))
        {
            foreach (var designerTab in OpenTabs.OfType<ItemTabViewModel>().Where(tab => tab.IsWebDesignerFile && tab.SourceFile != navigationSource))
            {
                designerTab.WebDesigner?.RefreshNavigationDefinitions();
            }
        }
        if (sender is SourceFile structureSourceFile &&
            e.PropertyName is "Code" or "Name" or "Layout" or "Folder" or "BuildScope" or "Namespace" or "ParentModule" or "ParentModuleId")
        {
            // A file outside every project, such as shared code, marks all projects' tests stale.
            var owningProject = FindProjectContainingSource(structureSourceFile);
            if (owningProject != null)
                TestExplorer.MarkProjectStale(owningProject.Id);
            else if (CurrentSolution != null)
            {
                foreach (var proj in CurrentSolution.Projects)
                    TestExplorer.MarkProjectStale(proj.Id);
            }
        }
        if (e.PropertyName == nameof(SourceFile.IsDirty))
            UpdateDirtyState();
        // Folder nodes take BuildScope from their container, so a scope change rebuilds the
        // navigator, preserving expanded nodes.
        if (e.PropertyName == nameof(SourceFile.BuildScope))
            RebuildNavigator(preserveExpanded: true);
        // These properties feed tab identities, so open tabs are refreshed when any of them
        // changes.
        if (e.PropertyName is "Name" or "Namespace" or "ParentModule" or "ParentModuleId")
            RefreshOpenTabIdentities();
        if (e.PropertyName == nameof(SourceFile.Layout) && sender is SourceFile layoutSource &&
            layoutSource.Kind is SourceKind.Window or SourceKind.WebPage or SourceKind.MobilePage)
        {
            DesignerPreviewSourceChanged?.Invoke(layoutSource);
        }
        // Every property except IsDirty and DocumentVersion triggers a git state refresh.
        if (e.PropertyName is not (nameof(SourceFile.IsDirty) or nameof(SourceFile.DocumentVersion)))
            BeginRefreshGitChangeState(updateSplash: true);
    }

    /// <summary>
    /// Re-checks recoverable changes so that no timer is armed for a solution with nothing to save.
    /// </summary>
    private void NotifyRecoveryActivity()
    {
        if (CurrentSolution == null || !HasRecoverableChanges())
            return;

        _hasRecoveryActivity = true;
        UpdateRecoveryTimer();
    }

    private void ResetRecoverySession()
    {
        StopRecoveryTimer();
        _hasRecoveryActivity = false;
        // A new recovery id starts a separate checkpoint session.
        _recoveryId = CrashRecoveryService.CreateRecoveryId();
    }

    /// <summary>
    /// Arms the checkpoint timer only while recovery is enabled and there has been activity;
    /// otherwise it stops the timer.
    /// </summary>
    private void UpdateRecoveryTimer()
    {
        if (!_crashRecoveryEnabled || !_hasRecoveryActivity)
        {
            StopRecoveryTimer();
            return;
        }

        // Created lazily and disarmed, so the Change call below is what starts it.
        _recoveryTimer ??= new Timer(OnRecoveryTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        // Change resets the due time, so each new activity pushes the next checkpoint a full
        // interval later. A steady stream of edits therefore delays checkpointing until the edits
        // pause.
        _recoveryTimer.Change(RecoveryCheckpointIntervalMs, RecoveryCheckpointIntervalMs);
    }

    private void StopRecoveryTimer()
    {
        // The timer is only disarmed, not disposed, so UpdateRecoveryTimer can reuse it.
        _recoveryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void OnRecoveryTimerElapsed(object? state)
    {
        // System.Threading.Timer runs its callback on a pool thread, so the checkpoint is posted
        // to the Avalonia UI thread, where the view-model state is touched.
        Dispatcher.UIThread.Post(TryWriteRecoveryCheckpoint);
    }
}
