/*
 * Edits a project's resource files and image assets from navigator commands, with a null project
 * meaning the solution's shared lists. Each edit copies the current list, changes the copy and
 * commits it as an undo action, so the live list is only replaced when the action runs. Picked
 * folders are expanded recursively into project-relative paths before the imported files are read.
 * The same partial class also adds a Test-scoped unit test source and removes plugin references,
 * forcing a removal only after a second confirmation when it would break compilation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The navigator's image-asset and resource-file commands, each adding, replacing or removing
/// files of a project (null: the shared ones) as one undoable change, its Add Unit Test and its
/// plugin removal.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Extensions are compared ignoring case. Image imports skip any file whose extension is not
    /// listed.
    /// </summary>
    private static readonly string[] ImageAssetExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg"];

    [RelayCommand]
    private async Task AddProjectResourcesAsync()
    {
        // The read-only check runs first, so a read-only solution stops the command before any
        // dialog opens.
        if (BlockReadOnlyMutation("add resource files") || GetProjectResourceInsertTarget() is not { } target) return;
        // A missing dialog delegate, a cancelled dialog or an empty selection all leave the
        // project unchanged.
        var paths = RequestImportProjectResourcesDialog is null ? null : await RequestImportProjectResourcesDialog();
        if (paths is { Count: > 0 }) ImportProjectResourcesFromPaths(target.Project, target.Folder, paths);
    }

    [RelayCommand]
    private async Task AddProjectResourceFolderAsync()
    {
        if (BlockReadOnlyMutation("add a resource folder") || GetProjectResourceInsertTarget() is not { } target) return;
        var paths = RequestImportProjectResourceFoldersDialog is null ? null : await RequestImportProjectResourceFoldersDialog();
        if (paths is { Count: > 0 }) ImportProjectResourcesFromPaths(target.Project, target.Folder, paths);
    }

    /// <summary>
    /// Adds files, and folders with everything below them, under <paramref name="folder"/>; a file
    /// at a path already held is replaced.
    /// </summary>
    internal void ImportProjectResourcesFromPaths(TelsarenProject? project, string folder, IEnumerable<string> paths)
    {
        // The read-only check is repeated so that direct calls obey it too. Without a project and
        // without a solution, ResourcesOf gives null and nothing happens.
        if (BlockReadOnlyMutation("add resource files") || ResourcesOf(project) is not { } current) return;
        // The edit works on a copy, so the current list stays intact as the before-state for undo.
        var updated = CloneProjectResources(current);
        foreach (var (file, relative) in ExpandImportPaths(folder, paths))
        {
            // Matching ignores case, so importing "data/A.TXT" replaces an existing "Data/a.txt".
            // A later file with the same path in one import wins over an earlier one.
            updated.RemoveAll(resource => resource.RelativePath.Equals(relative, StringComparison.OrdinalIgnoreCase));
            updated.Add(new ProjectResourceFile
            {
                RelativePath = relative,
                Data = File.ReadAllBytes(file),
                IsExecutable = !OperatingSystem.IsWindows() && (File.GetUnixFileMode(file) & UnixFileMode.UserExecute) != 0
            });
        }
        CommitResources(project, current, updated);
    }

    [RelayCommand]
    private void DeleteProjectResource(NavigatorNodeViewModel? node)
    {
        if (node is null || BlockReadOnlyMutation("delete resource files") || ResourcesOf(node.Project) is not { } current) return;
        // Paths are collected into a case-insensitive set to match the comparison used on import.
        // An empty set returns early, so no empty undo entry is pushed.
        var removed = GetProjectResourcesForRemoval(current, node.Project!, node).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (removed.Count == 0) return;
        var updated = CloneProjectResources(current);
        updated.RemoveAll(resource => removed.Contains(resource.RelativePath));
        CommitResources(node.Project, current, updated);
    }

    [RelayCommand]
    private async Task AddImageAssetsAsync()
    {
        if (BlockReadOnlyMutation("add image assets") || GetImageAssetInsertTarget() is not { } target) return;
        var paths = RequestImportImageAssetsDialog is null ? null : await RequestImportImageAssetsDialog();
        if (paths is { Count: > 0 }) ImportImageAssetsFromFiles(target.Project, target.Folder, paths);
    }

    /// <summary>
    /// Adds image files under <paramref name="folder"/>: "name@2x.png" is the 2x variant of the
    /// asset "name"; a variant of the same scale is replaced. Other files are skipped.
    /// </summary>
    internal void ImportImageAssetsFromFiles(TelsarenProject? project, string folder, IEnumerable<string> paths)
    {
        if (BlockReadOnlyMutation("add image assets") || ImageAssetsOf(project) is not { } current) return;
        var updated = CloneImageAssets(current);
        foreach (var (file, relative) in ExpandImportPaths(folder, paths))
        {
            if (!ImageAssetExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)
                || !ImageAssetPathHelper.TryParseVariantRelativePath(relative, out var logicalPath, out var scale))
                continue;
            // Variants of one logical path, matched ignoring case, share a single asset. The asset
            // is created on its first variant.
            var asset = updated.FirstOrDefault(a => a.LogicalPath.Equals(logicalPath, StringComparison.OrdinalIgnoreCase));
            if (asset is null) updated.Add(asset = new ImageAsset { LogicalPath = logicalPath });
            SetVariant(asset, relative, scale, File.ReadAllBytes(file));
        }
        CommitImageAssets(project, current, updated);
    }

    /// <summary>
    /// Adds or replaces variants of one asset: each picked file's "@Nx" suffix gives its scale
    /// (none: 1x), and it is stored under the asset's own name.
    /// </summary>
    [RelayCommand]
    private async Task AddOrReplaceImageAssetVariantsAsync(NavigatorNodeViewModel? node)
    {
        if (node?.ImageAsset is not { } asset || BlockReadOnlyMutation("replace image variants")) return;
        var paths = RequestReplaceImageAssetVariantsDialog is null ? null : await RequestReplaceImageAssetVariantsDialog();
        if (paths is not { Count: > 0 } || ImageAssetsOf(node.Project) is not { } current) return;
        var updated = CloneImageAssets(current);
        var target = updated.FirstOrDefault(a => a.LogicalPath.Equals(asset.LogicalPath, StringComparison.OrdinalIgnoreCase));
        if (target is null) return;
        // Only existing files are taken here; folders are not expanded.
        foreach (var file in paths.Where(File.Exists))
        {
            if (!ImageAssetExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)
                || !ImageAssetPathHelper.TryParseVariantRelativePath(Path.GetFileName(file), out _, out var scale))
                continue;
            var name = target.Name + (scale == 1 ? "" : $"@{scale.ToString(System.Globalization.CultureInfo.InvariantCulture)}x") + Path.GetExtension(file);
            SetVariant(target, target.Folder.Length == 0 ? name : target.Folder + "/" + name, scale, File.ReadAllBytes(file));
        }
        CommitImageAssets(node.Project, current, updated);
    }

    [RelayCommand]
    private void DeleteImageAsset(NavigatorNodeViewModel? node)
    {
        if (node?.ImageAsset is not { } asset || BlockReadOnlyMutation("delete image assets") || ImageAssetsOf(node.Project) is not { } current) return;
        var updated = CloneImageAssets(current);
        // Every asset whose logical path matches, ignoring case, is removed.
        updated.RemoveAll(a => a.LogicalPath.Equals(asset.LogicalPath, StringComparison.OrdinalIgnoreCase));
        CommitImageAssets(node.Project, current, updated);
    }

    /// <summary>
    /// Removes every image asset of the root or folder after the user confirms, told how many
    /// designer layouts still name them.
    /// </summary>
    [RelayCommand]
    private async Task RemoveImageAssetsAsync(NavigatorNodeViewModel? node)
    {
        if (node is null || BlockReadOnlyMutation("remove image assets") || ImageAssetsOf(node.Project) is not { } current) return;
        // The result holds logical paths. They go into a case-insensitive set below, which is
        // matched against each asset's LogicalPath.
        var removed = GetImageAssetsForRemoval(current, node.Project!, node);
        if (removed.Count == 0) return;
        // Confirmation is asked only when there is a project and a dialog delegate. Shared assets
        // (null project) are removed without asking, and a declined dialog returns before anything
        // changes.
        if (node.Project is { } project && RequestConfirmRemoveImageAssetsDialog is not null
            && !await RequestConfirmRemoveImageAssetsDialog(new ImageAssetRemovalConfirmation(project, GetImageAssetRemovalScopeDescription(node),
                removed.Count, CountDesignerLayoutImageAssetReferences(project, removed))))
            return;
        var paths = removed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var updated = CloneImageAssets(current);
        updated.RemoveAll(a => paths.Contains(a.LogicalPath));
        CommitImageAssets(node.Project, current, updated);
    }

    /// <summary>
    /// Adds a test class (Test build scope, derived from TestCase, one empty Test method) to the
    /// selected project, placed as AddTestHelper places a helper.
    /// </summary>
    [RelayCommand]
    private void AddUnitTest()
    {
        if (BlockReadOnlyMutation("add a unit test")) return;
        // The selected node's project is used, falling back to the active project.
        var project = SelectedNavigatorNode?.Project ?? ActiveProject;
        if (project is null) return;
        var name = GenerateUniqueName("UnitTest", project.Sources);
        // The test keeps the selected folder only when the selection lies in the Test build scope;
        // otherwise it goes to the root.
        var folder = SelectedNavigatorNode?.BuildScope == SourceBuildScope.Test ? SelectedNavigatorNode.FolderPath : string.Empty;
        // IsDirty marks the new source as unsaved.
        AddTestScopedSource(project, new SourceFile
        {
            Name = name, Kind = SourceKind.Class, BuildScope = SourceBuildScope.Test, Folder = folder,
            Code = $"Class {name} Inherits TestCase\n\n    Public Sub TestExample()\n\n    End Sub\n\nEnd Class", IsDirty = true,
        });
    }

    /// <summary>
    /// Removes a plugin from a project (null: the shared code) after the user confirms; a removal
    /// that would break a project's code is asked about again and then forced.
    /// </summary>
    [RelayCommand]
    private async Task RemovePluginPackageAsync((string PackageId, TelsarenProject? Project) target)
    {
        var (id, project) = target;
        var confirm = RequestPluginVersionSwitchConfirmation;
        // The delegate is copied to a local before the awaits. A missing delegate or an unparsable
        // package id ends the command silently.
        if (BlockReadOnlyMutation("remove a plugin") || confirm is null || !PackageId.TryParse(id, out var packageId, out _)) return;
        if (!await confirm(new PluginVersionSwitchConfirmation("Remove Plugin",
                $"Remove {id} from {project?.Name ?? "Shared Code"}? This change is undoable and will be saved with the solution.", "Remove", null)))
            return;
        try
        {
            try
            {
                // The first attempt does not force. A removal that would break a project throws
                // PluginCompileConflictException, which carries that project's name and errors.
                RemovePluginReference(project, packageId);
            }
            catch (PluginCompileConflictException conflict)
            {
                // The compile errors are joined one per line and passed as the dialog's details.
                if (!await confirm(new PluginVersionSwitchConfirmation("Plugin Still in Use",
                        $"Project '{conflict.ProjectName}' still uses {id}. Removing it now will introduce compile errors in that project. " +
                        "You can undo this removal or fix the project code afterwards.\n\nRemove it anyway?", "Remove Anyway", string.Join("\n", conflict.Errors))))
                    return;
                // The third argument forces the removal past the conflict.
                RemovePluginReference(project, packageId, true);
            }
        }
        catch (InvalidOperationException exception)
        {
            // An InvalidOperationException from either attempt is shown as status text instead of
            // propagating.
            StatusText = exception.Message;
        }
    }

    /// <summary>
    /// A null project selects the solution's shared files. This gives null when no solution is
    /// open.
    /// </summary>
    private IList<ProjectResourceFile>? ResourcesOf(TelsarenProject? project) => project?.ResourceFiles ?? CurrentSolution?.SharedResourceFiles;

    private IList<ImageAsset>? ImageAssetsOf(TelsarenProject? project) => project?.ImageAssets ?? CurrentSolution?.SharedImageAssets;

    private void CommitResources(TelsarenProject? project, IEnumerable<ProjectResourceFile> current, List<ProjectResourceFile> updated)
    {
        // The before-state is cloned because current is the live list that Redo replaces. project!
        // only silences nullability, so a null project still reaches the action and means the
        // shared lists.
        var action = new ChangeProjectResourcesAction(this, project!, CloneProjectResources(current), updated);
        // Redo applies the change before the action is pushed, so the undo stack only holds
        // changes that are in effect. The notification afterwards refreshes Undo/Redo
        // availability.
        action.Redo();
        _undoManager.Push(action);
        NotifyUndoRedoAvailabilityChanged();
    }

    private void CommitImageAssets(TelsarenProject? project, IEnumerable<ImageAsset> current, List<ImageAsset> updated)
    {
        var action = new ChangeProjectImageAssetsAction(this, project!, CloneImageAssets(current), updated);
        action.Redo();
        _undoManager.Push(action);
        NotifyUndoRedoAvailabilityChanged();
    }

    private static void SetVariant(ImageAsset asset, string relativePath, double scale, byte[] data)
    {
        // Matching variants are collected with ToList before removal so the collection is not
        // changed while it is being enumerated. At most one variant per scale remains.
        foreach (var old in asset.Variants.Where(v => v.Scale == scale).ToList()) asset.Variants.Remove(old);
        asset.Variants.Add(new ImageAssetVariant { RelativePath = relativePath, Scale = scale, Data = data });
    }

    /// <summary>Each file, and each file below a folder (kept under the folder's name), with its path in the project.</summary>
    private static IEnumerable<(string File, string RelativePath)> ExpandImportPaths(string folder, IEnumerable<string> paths)
    {
        // An empty folder means the root, so no prefix or leading slash is added before
        // normalizing.
        string Under(string relative) => ProjectResourcePathHelper.NormalizeRelativePath(folder.Length == 0 ? relative : folder + "/" + relative);
        foreach (var path in paths)
        {
            // A path that is neither an existing file nor an existing directory is skipped.
            if (File.Exists(path))
                yield return (path, Under(Path.GetFileName(path)));
            else if (Directory.Exists(path))
            {
                // The root is the picked folder's parent, so relative paths keep the folder's own
                // name. Picking "/home/u/Sounds" into "Media" maps "/home/u/Sounds/a/b.wav" to
                // "Media/Sounds/a/b.wav". The trailing separator is trimmed so that "Sounds/" does
                // not yield "Sounds" itself as the parent. For a drive root, the path itself is
                // used.
                var root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? path;
                // Files are sorted ordinally so every import processes them in the same order.
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                    yield return (file, Under(Path.GetRelativePath(root, file).Replace('\\', '/')));
            }
        }
    }
}
