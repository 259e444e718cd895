/*
 * Builds and maintains the solution navigator tree and the dirty state around it. The tree
 * builders turn flat folder paths of sources, image assets and resource files into nested folder
 * nodes. They then sort the nodes so that folder-like nodes come before everything else, ordered
 * by name. Expansion is either reset to defaults or restored from a dictionary, matched by an
 * id-based node key with a name-based key as fallback. Control-library icon names are computed per
 * project from resolved base types and pushed onto source leaves. Dirty tracking combines
 * per-file, IDE-script and solution-level flags to drive the window title, save-related change
 * notifications and the recovery checkpoint.
 */
using System.ComponentModel;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Telsaren.DebugProtocol;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Recursively overwrites IsExpanded on every node in the subtree. A previously expanded folder
	/// or leaf is therefore collapsed again, not just left alone.
	/// </summary>
	private static void ApplyDefaultExpansion(NavigatorNodeViewModel node)
	{
		// Root containers start expanded; folders and leaf nodes do not.
		node.IsExpanded = node.NodeKind is
			NavigatorNodeKind.SolutionRoot
			or NavigatorNodeKind.IdeScriptsRoot
			or NavigatorNodeKind.SharedCodeFolder
			or NavigatorNodeKind.ProjectFolder
			or NavigatorNodeKind.TestsRoot
			or NavigatorNodeKind.AssetRoot
			or NavigatorNodeKind.ResourceRoot
			or NavigatorNodeKind.PluginsRoot;

		foreach (var child in node.Children)
			ApplyDefaultExpansion(child);
	}

	/// <summary>
	/// Tries the id-based key first and falls back to the name-based key only when it is missing.
	/// Nodes with no entry under either key keep whatever IsExpanded they already had.
	/// </summary>
	private static void RestoreExpansionState(
		NavigatorNodeViewModel node,
		Dictionary<string, bool> state)
	{
		if (state.TryGetValue(GetNavigatorExpansionKey(node), out var isExpanded)
			|| state.TryGetValue(GetLegacyNavigatorExpansionKey(node), out isExpanded))
			node.IsExpanded = isExpanded;

		foreach (var child in node.Children)
			RestoreExpansionState(child, state);
	}

	/// <summary>
	/// Builds a key that depends on project Id rather than project name. For example, a Folder node
	/// in project "p1" with FolderPath "UI/Forms" gives "folder:p1:UI/Forms". The same folder in
	/// shared code gives "folder:shared:UI/Forms".
	/// </summary>
	private static string GetNavigatorExpansionKey(NavigatorNodeViewModel node)
	{
		var projectId = node.Project?.Id ?? "shared";
		return node.NodeKind switch
		{
			NavigatorNodeKind.SolutionRoot => "solution",
			NavigatorNodeKind.SharedCodeFolder => "shared",
			NavigatorNodeKind.ProjectFolder => "project-id:" + projectId,
			NavigatorNodeKind.TestsRoot => "tests-root:" + projectId,
			NavigatorNodeKind.Folder => "folder:" + projectId + ":" + (node.FolderPath ?? ""),
			NavigatorNodeKind.AssetRoot => "asset-root:" + projectId,
			NavigatorNodeKind.AssetFolder => "asset-folder:" + projectId + ":" + (node.FolderPath ?? ""),
			NavigatorNodeKind.ImageAssetLeaf => "image:" + projectId + ":" + (node.ImageAsset?.LogicalPath ?? node.Name),
			NavigatorNodeKind.ResourceRoot => "resource-root:" + projectId,
			NavigatorNodeKind.PluginsRoot => "plugins-root:" + projectId,
			NavigatorNodeKind.PluginLeaf => "plugin:" + projectId + ":" + node.PluginPackageId,
			NavigatorNodeKind.ResourceFolder => "resource-folder:" + projectId + ":" + (node.FolderPath ?? ""),
			NavigatorNodeKind.ResourceFileLeaf => "resource:" + projectId + ":" + (node.ProjectResourceFile?.RelativePath ?? node.Name),
			NavigatorNodeKind.SourceFileLeaf => "source-id:" + (node.SourceFile?.Id ?? node.Name),
			_ => node.NodeKind + ":" + projectId + ":" + node.Name,
		};
	}

	/// <summary>
	/// Builds keys from project and solution names, so they stop matching once either is renamed.
	/// RestoreExpansionState consults them only when the id-based key has no entry.
	/// SharedCodeFolder maps to "shared" under both schemes.
	/// </summary>
	private static string GetLegacyNavigatorExpansionKey(NavigatorNodeViewModel node)
	{
		var projectName = node.Project?.Name ?? "";
		return node.NodeKind switch
		{
			NavigatorNodeKind.SolutionRoot => "solution:" + node.Name,
			NavigatorNodeKind.SharedCodeFolder => "shared",
			NavigatorNodeKind.ProjectFolder => "project:" + projectName,
			NavigatorNodeKind.TestsRoot => "tests-root:" + projectName,
			NavigatorNodeKind.Folder => "folder:" + projectName + ":" + (node.FolderPath ?? ""),
			NavigatorNodeKind.AssetRoot => "asset-root:" + projectName,
			NavigatorNodeKind.AssetFolder => "asset-folder:" + projectName + ":" + (node.FolderPath ?? ""),
			NavigatorNodeKind.ImageAssetLeaf => "image:" + projectName + ":" + (node.ImageAsset?.LogicalPath ?? node.Name),
			NavigatorNodeKind.ResourceRoot => "resource-root:" + projectName,
			NavigatorNodeKind.PluginsRoot => "plugins-root:" + projectName,
			NavigatorNodeKind.PluginLeaf => "plugin:" + projectName + ":" + node.PluginPackageId,
			NavigatorNodeKind.ResourceFolder => "resource-folder:" + projectName + ":" + (node.FolderPath ?? ""),
			NavigatorNodeKind.ResourceFileLeaf => "resource:" + projectName + ":" + (node.ProjectResourceFile?.RelativePath ?? node.Name),
			NavigatorNodeKind.SourceFileLeaf => "source:" + projectName + ":" + (node.SourceFile?.Name ?? node.Name),
			_ => node.NodeKind + ":" + projectName + ":" + node.Name,
		};
	}

	/// <summary>
	/// Returns, for each class or container file in files, the base type name that the control
	/// index resolves for it. Files with no resolvable base get no entry.
	/// </summary>
	private static Dictionary<SourceFile, string> BuildNavigatorControlIconMap(
		IEnumerable<SourceFile> files,
		IEnumerable<SourceFile> inheritanceSources)
	{
		// Files are materialized once so that the Except filter and the key map see the same set.
		var filesArray = files.ToArray();
		// The files themselves are removed from the inheritance sources. For the shared-code call,
		// both arguments are SharedCode, so this map starts empty and is filled entirely by the
		// loop below.
		var keyedSources = TelsarenSolution.BuildSourceKeyMap(
			inheritanceSources.Except(filesArray).ToArray());

		// A file's own key overwrites an inheritance-source entry with the same key. A project
		// source therefore shadows a shared one that maps to the same key.
		foreach (var keyedFile in TelsarenSolution.BuildSourceKeyMap(filesArray))
			keyedSources[keyedFile.Key] = keyedFile.Value;

		var controlIndex = new ProjectControlTypeIndex(
			keyedSources.Keys,
			keyedSources,
			null);

		var result = new Dictionary<SourceFile, string>();
		foreach (var file in files)
		{
			// Only class and container sources get an icon, and only if the index assigned
			// them a source key.
			if (file.Kind is not (SourceKind.Class or SourceKind.Container) ||
				!controlIndex.SourceKeys.TryGetValue(file, out var sourceKey))
				continue;

			// A null result leaves the file out of the map, so its leaf ends up with no control
			// icon.
			var baseTypeName = controlIndex.ResolveBase(sourceKey, false);
			if (baseTypeName != null)
				result[file] = baseTypeName;
		}

		return result;
	}

	/// <summary>
	/// Recomputes every icon map from scratch. Shared code resolves bases only against itself,
	/// while each project resolves against shared code plus its own sources. Does nothing while no
	/// solution is loaded.
	/// </summary>
	private void RefreshNavigatorControlIcons()
	{
		if (CurrentSolution == null)
			return;

		var sharedIconNames = BuildNavigatorControlIconMap(
			CurrentSolution.SharedCode,
			CurrentSolution.SharedCode);
		var projectIconNames = CurrentSolution.Projects.ToDictionary(
			project => project,
			project => BuildNavigatorControlIconMap(
				project.Sources,
				CurrentSolution.SharedCode.Concat(project.Sources)));

		foreach (var node in NavigatorNodes)
			RefreshNavigatorControlIcons(node, sharedIconNames, projectIconNames);
	}

	/// <summary>
	/// Walks the whole subtree and touches only source-file leaves that have a SourceFile. A leaf
	/// without a project reads the shared map. A leaf whose project has no map gets a null iconMap.
	/// </summary>
	private static void RefreshNavigatorControlIcons(
		NavigatorNodeViewModel node,
		IReadOnlyDictionary<SourceFile, string> sharedControlIconNames,
		IReadOnlyDictionary<TelsarenProject, Dictionary<SourceFile, string>> projectControlIconNames)
	{
		if (node.NodeKind == NavigatorNodeKind.SourceFileLeaf && node.SourceFile != null)
		{
			IReadOnlyDictionary<SourceFile, string>? iconMap = null;
			if (node.Project == null)
				iconMap = sharedControlIconNames;
			else if (projectControlIconNames.TryGetValue(node.Project,
				out var projectIconMap))
				iconMap = projectIconMap;

			// Assigning null here clears an icon left over from an earlier refresh when the file
			// no longer resolves to a base type.
			node.ControlLibraryIconName = iconMap != null
				&& iconMap.TryGetValue(node.SourceFile, out var iconName)
				? iconName : null;
		}

		foreach (var child in node.Children)
		{
			RefreshNavigatorControlIcons(
				child,
				sharedControlIconNames,
				projectControlIconNames);
		}
	}

	/// <summary>
	/// Builds a nested tree from flat <see cref="SourceFile.Folder"/> paths. Nested
	/// folders (paths combining more than one path part) nest under their parent folder
	/// inside the existing <paramref name="container"/>.
	/// </summary>
	private static void BuildFolderTree(
		NavigatorNodeViewModel container,
		IEnumerable<SourceFile> files,
		TelsarenProject? project,
		List<string> emptyFolders,
		IReadOnlyDictionary<SourceFile, string>? controlLibraryIconNames = null)
	{
		// Folder paths compare case-insensitively, so "UI" and "ui" yield one node. Each path is
		// collected together with the paths FolderHelper.GetAncestors yields for it, so parent
		// folder nodes can be created.
		var allFolderPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var file in files)
		{
			if (!string.IsNullOrEmpty(file.Folder))
			{
				allFolderPaths.Add(file.Folder);
				foreach (var ancestor in FolderHelper.GetAncestors(file.Folder))
					allFolderPaths.Add(ancestor);
			}
		}
		// Folders in emptyFolders get nodes even though no file lives in them.
		foreach (var folder in emptyFolders)
		{
			allFolderPaths.Add(folder);
			foreach (var ancestor in FolderHelper.GetAncestors(folder))
				allFolderPaths.Add(ancestor);
		}

		var folderNodes = new Dictionary<string, NavigatorNodeViewModel>(StringComparer.OrdinalIgnoreCase);
		// Ordinal sorting puts a path before any longer path it prefixes, for example "A" before
		// "A/B". A parent node therefore already exists when its child is created. A child whose
		// parent path has no node falls back to the container.
		foreach (var folderPath in allFolderPaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
		{
			var node = new NavigatorNodeViewModel
			{
				Name = FolderHelper.GetLeafName(folderPath),
				NodeKind = NavigatorNodeKind.Folder,
				Project = project,
				FolderPath = folderPath,
				BuildScope = container.BuildScope,
			};
			folderNodes[folderPath] = node;

			var parentPath = FolderHelper.GetParent(folderPath);
			if (!string.IsNullOrEmpty(parentPath) && folderNodes.TryGetValue(parentPath, out var parent))
				parent.Children.Add(node);
			else
				container.Children.Add(node);
		}

		// On a duplicate Id the later leaf wins in leavesById. TryAdd keeps the first leaf for
		// each name, so a lookup by module name resolves to the earliest file with that name.
		var leavesById = new Dictionary<string, NavigatorNodeViewModel>(StringComparer.OrdinalIgnoreCase);
		var leavesByName = new Dictionary<string, NavigatorNodeViewModel>(StringComparer.OrdinalIgnoreCase);
		foreach (var file in files)
		{
			var leaf = new NavigatorNodeViewModel
			{
				Name = file.Name,
				NodeKind = NavigatorNodeKind.SourceFileLeaf,
				SourceFile = file,
				Project = project,
				BuildScope = file.BuildScope,
				ControlLibraryIconName = controlLibraryIconNames != null
					&& controlLibraryIconNames.TryGetValue(file, out var iconName)
					? iconName : null,
			};
			leavesById[file.Id] = leaf;
			leavesByName.TryAdd(file.Name, leaf);

			// Every non-empty file.Folder was added to folderNodes above. In practice, only files
			// without a folder are placed directly in the container.
			if (!string.IsNullOrEmpty(file.Folder) && folderNodes.TryGetValue(file.Folder, out var folder))
				folder.Children.Add(leaf);
			else
				container.Children.Add(leaf);
		}

		// Re-parent declarations whose ParentModule points at a module into the module node,
		// so the module shows as a foldout in the navigator.
		foreach (var file in files)
		{
			// Files that name no parent module in either form stay where the folder pass placed
			// them.
			if (string.IsNullOrEmpty(file.ParentModule) && string.IsNullOrEmpty(file.ParentModuleId))
				continue;
			if (!leavesById.TryGetValue(file.Id, out var leaf))
				continue;

			NavigatorNodeViewModel? targetLeaf = null;
			// The id reference is preferred. The name reference is used only when the id is empty
			// or matches no leaf.
			if (!string.IsNullOrEmpty(file.ParentModuleId))
				leavesById.TryGetValue(file.ParentModuleId, out targetLeaf);

			if (targetLeaf == null && !string.IsNullOrEmpty(file.ParentModule))
				leavesByName.TryGetValue(file.ParentModule, out targetLeaf);

			if (targetLeaf == null)
				continue;
			// Re-parenting happens only when the target's file is a Module. Otherwise the leaf
			// stays in its folder.
			if (targetLeaf.SourceFile?.Kind != SourceKind.Module)
				continue;

			// The leaf may sit at any folder depth or already under another module.
			// RemoveFromParent therefore searches the whole container subtree before the leaf is
			// moved.
			RemoveFromParent(container, leaf);
			targetLeaf.Children.Add(leaf);
		}

		// Sorting runs after re-parenting, so children moved into module leaves are sorted as
		// well, since SortChildren descends into any node that has children.
		SortChildren(container);
	}

	/// <summary>
	/// Adds nothing when there are no assets. Otherwise it appends a single "Assets" root to
	/// ownerNode, with folder nodes built by the same parent-before-child ordering as source
	/// folders. These asset folders do not copy a BuildScope from the owner.
	/// </summary>
	private static void BuildAssetTree(
		NavigatorNodeViewModel ownerNode,
		IEnumerable<ImageAsset> assets,
		TelsarenProject? project)
	{
		var assetList = assets.ToList();
		if (assetList.Count == 0)
			return;

		var root = new NavigatorNodeViewModel
		{
			Name = "Assets",
			NodeKind = NavigatorNodeKind.AssetRoot,
			Project = project,
		};

		var folderPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var asset in assetList)
		{
			if (string.IsNullOrEmpty(asset.Folder))
				continue;

			folderPaths.Add(asset.Folder);
			foreach (var ancestor in FolderHelper.GetAncestors(asset.Folder))
				folderPaths.Add(ancestor);
		}

		var folderNodes = new Dictionary<string, NavigatorNodeViewModel>(StringComparer.OrdinalIgnoreCase);
		foreach (var folderPath in folderPaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
		{
			var node = new NavigatorNodeViewModel
			{
				Name = FolderHelper.GetLeafName(folderPath),
				NodeKind = NavigatorNodeKind.AssetFolder,
				Project = project,
				FolderPath = folderPath,
			};
			folderNodes[folderPath] = node;

			var parentPath = FolderHelper.GetParent(folderPath);
			if (!string.IsNullOrEmpty(parentPath) && folderNodes.TryGetValue(parentPath, out var parent))
				parent.Children.Add(node);
			else
				root.Children.Add(node);
		}

		// Leaves are added in LogicalPath order, but the final sibling order comes from
		// SortChildren on the root.
		foreach (var asset in assetList.OrderBy(a => a.LogicalPath, StringComparer.OrdinalIgnoreCase))
		{
			var leaf = new NavigatorNodeViewModel
			{
				Name = asset.Name,
				NodeKind = NavigatorNodeKind.ImageAssetLeaf,
				ImageAsset = asset,
				Project = project,
			};

			if (!string.IsNullOrEmpty(asset.Folder) && folderNodes.TryGetValue(asset.Folder, out var folderNode))
				folderNode.Children.Add(leaf);
			else
				root.Children.Add(leaf);
		}

		SortChildren(root);
		ownerNode.Children.Add(root);
	}

	/// <summary>
	/// Mirrors BuildAssetTree for project resource files. It adds a "Resources" root only when at
	/// least one resource exists.
	/// </summary>
	private static void BuildProjectResourceTree(
		NavigatorNodeViewModel ownerNode,
		IEnumerable<ProjectResourceFile> resources,
		TelsarenProject? project)
	{
		var resourceList = resources.ToList();
		if (resourceList.Count == 0)
			return;

		var root = new NavigatorNodeViewModel
		{
			Name = "Resources",
			NodeKind = NavigatorNodeKind.ResourceRoot,
			Project = project,
		};

		var folderPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var resource in resourceList)
		{
			if (string.IsNullOrEmpty(resource.Folder))
				continue;

			folderPaths.Add(resource.Folder);
			foreach (var ancestor in FolderHelper.GetAncestors(resource.Folder))
				folderPaths.Add(ancestor);
		}

		var folderNodes = new Dictionary<string, NavigatorNodeViewModel>(StringComparer.OrdinalIgnoreCase);
		foreach (var folderPath in folderPaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
		{
			var node = new NavigatorNodeViewModel
			{
				Name = FolderHelper.GetLeafName(folderPath),
				NodeKind = NavigatorNodeKind.ResourceFolder,
				Project = project,
				FolderPath = folderPath,
			};
			folderNodes[folderPath] = node;

			var parentPath = FolderHelper.GetParent(folderPath);
			if (!string.IsNullOrEmpty(parentPath) && folderNodes.TryGetValue(parentPath, out var parent))
				parent.Children.Add(node);
			else
				root.Children.Add(node);
		}

		// Every non-empty resource.Folder has a node, so the root receives only resources without
		// a folder.
		foreach (var resource in resourceList.OrderBy(resource => resource.RelativePath, StringComparer.OrdinalIgnoreCase))
		{
			var leaf = new NavigatorNodeViewModel
			{
				Name = resource.Name,
				NodeKind = NavigatorNodeKind.ResourceFileLeaf,
				ProjectResourceFile = resource,
				Project = project,
			};

			if (!string.IsNullOrEmpty(resource.Folder)
				&& folderNodes.TryGetValue(resource.Folder, out var folderNode))
			{
				folderNode.Children.Add(leaf);
			}
			else
			{
				root.Children.Add(leaf);
			}
		}

		SortChildren(root);
		ownerNode.Children.Add(root);
	}

	/// <summary>
	/// Depth-first search that stops at the first removal. Only one occurrence of target is
	/// removed, and false means it was not found anywhere under parent.
	/// </summary>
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

	/// <summary>
	/// Folder-like kinds sort first, then names sort case-insensitively. For example, a folder
	/// "Beta" and leaves "alpha.cs" and "Zed" end up as Beta, alpha.cs, Zed. Root nodes such as
	/// Assets are not folder-like, so they sort among the leaves by name.
	/// </summary>
	private static void SortChildren(NavigatorNodeViewModel parent)
	{
		var orderedChildren = parent.Children
			.OrderBy(c => IsFolderLikeNode(c.NodeKind) ? 0 : 1)
			.ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
			.ToList();
		// The collection is cleared and refilled rather than reordered in place. Observers
		// therefore see a reset followed by one add per child.
		parent.Children.Clear();
		foreach (var child in orderedChildren)
		{
			parent.Children.Add(child);
			if (IsFolderLikeNode(child.NodeKind) || child.Children.Count > 0)
				SortChildren(child);
		}
	}

	private static bool IsFolderLikeNode(NavigatorNodeKind nodeKind) =>
		nodeKind is NavigatorNodeKind.Folder
			or NavigatorNodeKind.AssetFolder
			or NavigatorNodeKind.ResourceFolder;

	/// <summary>
	/// Only second-level ProjectFolder nodes, the direct children of each top node, are updated.
	/// Project folders nested deeper are not visited.
	/// </summary>
	private void UpdateActiveProjectIndicator()
	{
		foreach (var scopeNode in NavigatorNodes)
		{
			foreach (var child in scopeNode.Children)
			{
				if (child.NodeKind == NavigatorNodeKind.ProjectFolder)
					child.IsActiveProject = child.Project == ActiveProject;
			}
		}
	}

	/// <summary>
	/// An active IDE script tab takes precedence even when no solution is open. For example, a
	/// dirty script named "Build" gives "Telsaren Studio - Build *".
	/// </summary>
	private void UpdateWindowTitle()
	{
		if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
		{
			var dirty = ideScriptTab.IsDirty ? " *" : "";
			WindowTitle = $"Telsaren Studio - {ideScriptTab.DisplayName}{dirty}";
			return;
		}

		if (CurrentSolution == null)
		{
			WindowTitle = "Telsaren Studio";
			return;
		}

		var hasDirty = HasAnyDirtyFiles();
		var suffix = hasDirty ? " *" : "";
		WindowTitle = $"Telsaren Studio - {CurrentSolution.Name}{suffix}";
	}

	/// <summary>
	/// Raises change notifications for every save-related property and refreshes the title. It then
	/// either records recovery activity or clears the checkpoint. Clearing happens only if activity
	/// was recorded earlier, so a clean solution never clears repeatedly.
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
		{
			NotifyRecoveryActivity();
		}
		else if (_hasRecoveryActivity)
		{
			ClearRecoveryCheckpoint();
		}
	}

	/// <summary>
	/// The flag must be set before UpdateDirtyState, because the dirty checks read it.
	/// </summary>
	internal void MarkStructureDirty()
	{
		_structureDirty = true;
		UpdateDirtyState();
		BeginRefreshGitChangeState(true);
	}

	/// <summary>
	/// Unlike HasAnyDirtyFilesIgnoringReadOnly, this check ignores pending theme and localisation
	/// drafts and a solution that has never been saved to a path. Those alone do not trigger
	/// recovery activity.
	/// </summary>
	private bool HasRecoverableChanges()
	{
		if (CurrentSolution == null)
			return false;

		if (IsSolutionReadOnly)
			return false;

		if (_breakpointsDirty || _structureDirty)
			return true;

		if (CurrentSolution.IdeScripts.Any(script => script.IsDirty))
			return true;

		foreach (var file in CurrentSolution.SharedCode)
		{
			if (file.IsDirty)
				return true;
		}

		foreach (var project in CurrentSolution.Projects)
		{
			foreach (var file in project.Sources)
			{
				if (file.IsDirty)
					return true;
			}
		}

		return false;
	}

	/// <summary>
	/// A read-only solution never reports dirty, so it shows no title asterisk and no navigator
	/// dirty mark.
	/// </summary>
	private bool HasAnyDirtyFiles()
	{
		if (CurrentSolution == null)
			return false;

		if (IsSolutionReadOnly)
			return false;

		return HasAnyDirtyFilesIgnoringReadOnly();
	}

	/// <summary>
	/// Drafts in open theme or localisation editor tabs count as dirty. So does a solution whose
	/// FilePath is empty, meaning it has not been saved yet, even when no file has changed.
	/// </summary>
	private bool HasAnyDirtyFilesIgnoringReadOnly()
	{
		if (CurrentSolution == null)
			return false;

		if (OpenTabs.OfType<ThemeEditorViewModel>().Any(x => x.HasPendingDrafts)
			|| OpenTabs.OfType<LocalisationEditorViewModel>().Any(x => x.HasPendingDrafts))
			return true;

		if (string.IsNullOrEmpty(CurrentSolution.FilePath))
			return true;

		if (_breakpointsDirty || _structureDirty)
			return true;

		if (CurrentSolution.IdeScripts.Any(script => script.IsDirty))
			return true;

		foreach (var file in CurrentSolution.SharedCode)
		{
			if (file.IsDirty)
				return true;
		}

		foreach (var project in CurrentSolution.Projects)
		{
			foreach (var file in project.Sources)
			{
				if (file.IsDirty)
					return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Attaches the dirty handler to IDE scripts, shared code and every project source. Files added
	/// later must be subscribed separately through SubscribeToSourceFile.
	/// </summary>
	private void SubscribeToSourceFileDirtyChanges(TelsarenSolution solution)
	{
		SubscribeToSolutionIdeScripts(solution);

		foreach (var file in solution.SharedCode)
			SubscribeToSourceFile(file);

		foreach (var project in solution.Projects)
		{
			foreach (var file in project.Sources)
				SubscribeToSourceFile(file);
		}
	}

	private void UnsubscribeFromSourceFileDirtyChanges(TelsarenSolution solution)
	{
		UnsubscribeFromSolutionIdeScripts(solution);
		foreach (var file in solution.SharedCode)
			file.PropertyChanged -= OnSourceFileDirtyChanged;

		foreach (var project in solution.Projects)
		{
			foreach (var file in project.Sources)
				file.PropertyChanged -= OnSourceFileDirtyChanged;
		}
	}

	/// <summary>
	/// Removing before adding keeps at most one handler attached from this method when a file is
	/// subscribed more than once.
	/// </summary>
	private void SubscribeToSourceFile(SourceFile file)
	{
		file.PropertyChanged -= OnSourceFileDirtyChanged;
		file.PropertyChanged += OnSourceFileDirtyChanged;
	}
}
