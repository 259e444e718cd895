/*
 * Decides whether a navigator drag moves or copies, paints and restores the highlight on the tree
 * item under a drop, and rebuilds the tree's context menu each time it opens. The highlight keeps
 * two fields in step: the highlighted TreeViewItem and the background it had before, which
 * ClearDropHighlight puts back before any other item is highlighted. Items are located by walking
 * only the tree containers that are currently realized. OnContextMenuOpening reads the stored
 * right-clicked node, picks menu entries by its NodeKind, and cancels the opening when there is no
 * node, no main view model, or no entry for that kind.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Printing;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    /// <summary>
    /// Returns Move only when three things hold: the drag's solution is the target's current
    /// solution, neither Alt nor Control is held, and the drag's owner can be retrieved and is not
    /// read-only. Anything else gives Copy. For example, a drag within the same solution with
    /// Control held gives Copy. If the owner cannot be retrieved, the read-only test is skipped and
    /// Move is still possible.
    /// </summary>
    internal static Avalonia.Input.DragDropEffects GetNavigatorDragEffect(
        NavigatorDragContext drag,
        MainWindowViewModel target,
        KeyModifiers modifiers)
    {
        // This compares by reference, so a separate solution object is treated as another solution
        // and the drag copies.
        var sameSolution = ReferenceEquals(drag.Solution, target.CurrentSolution);
        // Holding either modifier alone is enough. Shift and other modifiers have no effect here.
        var pluginDrag = (modifiers & (KeyModifiers.Alt | KeyModifiers.Control)) != 0;
        return sameSolution && !pluginDrag && !(drag.Owner.TryGetTarget(out var ownerVm) && ownerVm.IsSolutionReadOnly)
            ? DragDropEffects.Move
            : DragDropEffects.Copy;
    }

    /// <summary>
    /// Searches depth-first through every descendant below ancestor. The ancestor itself is not
    /// checked, so passing the same node for both arguments returns false unless it appears among
    /// its own children. Recursion goes as deep as the tree.
    /// </summary>
    private static bool ContainsNode(NavigatorNodeViewModel ancestor, NavigatorNodeViewModel candidate)
    {
        foreach (var child in ancestor.Children)
        {
            if (ReferenceEquals(child, candidate) || ContainsNode(child, candidate))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null when the tree control is absent or no realized item is bound to the node. A
    /// collapsed or virtualized node therefore gets no highlight.
    /// </summary>
    private TreeViewItem? FindTreeViewItemForNode(NavigatorNodeViewModel targetNode)
    {
        if (_tree == null) return null;

        // Walk the realized tree containers to find the one bound to our node
        return FindTreeViewItemRecursive(_tree, targetNode);
    }

    /// <summary>
    /// Only realized containers are visited, and the search recurses only into TreeViewItem
    /// containers. A match is a container whose DataContext is the very same node object, compared
    /// by reference.
    /// </summary>
    private static TreeViewItem? FindTreeViewItemRecursive(ItemsControl parent, NavigatorNodeViewModel target)
    {
        // Iterate over realized child containers
        var containers = parent.GetRealizedContainers();
        foreach (var container in containers)
        {
            if (container is TreeViewItem tvi)
            {
                if (ReferenceEquals(tvi.DataContext, target))
                    return tvi;

                // Recurse into children
                var found = FindTreeViewItemRecursive(tvi, target);
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Does nothing when no item is highlighted. Otherwise it restores the saved background and
    /// resets both fields together, so a later highlight saves a fresh original.
    /// </summary>
    private void ClearDropHighlight()
    {
        if (_currentDropTargetItem != null)
        {
            _currentDropTargetItem.Background = _dropTargetOriginalBackground;
            _currentDropTargetItem = null;
            _dropTargetOriginalBackground = null;
        }
    }

    private void ApplyDropHighlight(NavigatorNodeViewModel targetNode)
    {
        var item = FindTreeViewItemForNode(targetNode);
        // Repeated calls for the item already highlighted do nothing. This also covers the case
        // where both the found item and the current item are null.
        if (item == _currentDropTargetItem)
            return;

        // The previous item must be restored before the new item's background is saved. That way
        // each field always refers to the same item.
        ClearDropHighlight();

        if (item != null)
        {
            // The background is saved before the resource lookup. If the lookup fails, clearing
            // later just writes back the unchanged value.
            _dropTargetOriginalBackground = item.Background;
            // Use a subtle highlight color
            var app = Avalonia.Application.Current;
            // The brush is resolved for the control's current theme variant. If the resource is
            // missing or is not an IBrush, the item keeps its background but is still recorded as
            // current.
            if (app != null && app.TryGetResource("DragDropHighlight", ActualThemeVariant, out var bgObj))
            {
                if (bgObj is IBrush brush)
                    item.Background = brush;
            }
        }

        // A null item is stored too, so failing to find the node leaves nothing recorded as
        // highlighted.
        _currentDropTargetItem = item;
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  Context menu — build items dynamically based on the right-clicked node
    // ─────────────────────────────────────────────────────────────────────────

    private void OnContextMenuOpening(object? sender, CancelEventArgs e)
    {
        if (sender is not ContextMenu cm) return;
        // Clears the entries left from the previous opening, because every branch below adds its
        // items from scratch.
        cm.Items.Clear();

        // Cancelling here keeps an empty menu from appearing when no node was right-clicked.
        if (_rightClickedNode == null)
        {
            e.Cancel = true;
            return;
        }

        // The node and view model are captured now, so every click handler below acts on this node
        // even if another node is right-clicked later.
        var node = _rightClickedNode;
        var mainVm = FindMainViewModel();
        if (mainVm == null)
        {
            e.Cancel = true;
            return;
        }

        // ── Solution-scoped IDE source (library / plugin index / compiled / .cip leaf) ─
        if (node.NodeKind == NavigatorNodeKind.IdeScriptLeaf)
        {
            // Each branch that ends in return leaves the handler right away, skipping the chain
            // that follows.
            AddSolutionIdeScriptContextMenu(cm, mainVm, node);
            return;
        }

        // ── Plugins root ─────────────────────────────────────────────────────
        if (node.NodeKind == NavigatorNodeKind.PluginsRoot)
        {
            // Disabled while the solution is read-only. The Library entry below has no such check.
            var addItem = new MenuItem
            {
                Header = "Add Plugin Package…",
                IsEnabled = !mainVm.IsSolutionReadOnly
            };
            addItem.Click += async (_, __) =>
            {
                // The click does nothing unless the top level is a MainWindow. The last argument
                // is true when the node has no project.
                if (TopLevel.GetTopLevel(this) is MainWindow mw)
                    await mw.PickPluginPackageAsync(mainVm, node.Project, node.Project == null);
            };
            cm.Items.Add(addItem);

            var libraryItem = new MenuItem { Header = "Plugin Library…" };
            libraryItem.Click += async (_, __) =>
            {
                // Opens the library as a dialog owned by whatever Window hosts this view.
                if (TopLevel.GetTopLevel(this) is Window window)
                    await new PluginLibraryWindow(mainVm, node.Project, node.Project == null).ShowDialog(window);
            };
            cm.Items.Add(libraryItem);
            return;
        }

        // ── Plugin package leaf ──────────────────────────────────────────────
        if (node.NodeKind == NavigatorNodeKind.PluginLeaf)
        {
            AddPluginLeafContextMenuItems(cm, mainVm, node);
            return;
        }

        // ── Solution root ────────────────────────────────────────────────────
        if (node.NodeKind == NavigatorNodeKind.SolutionRoot)
        {
            var renameItem = new MenuItem { Header = "Rename Solution" };
            renameItem.Click += (_, __) => mainVm.RenameSolutionCommand.Execute(node);
            cm.Items.Add(renameItem);
            cm.Items.Add(new Avalonia.Controls.Separator());

            var addProjectItem = new MenuItem { Header = "Add Project..." };
            addProjectItem.Click += (_, __) => mainVm.AddProjectCommand.Execute(null);
            cm.Items.Add(addProjectItem);

            var printSourceItem = new MenuItem { Header = "Print / Export PDF…" };
            printSourceItem.Click += (_, __) => PrintSourceWindow.Show(mainVm, SourcePrintScope.WholeSolution);
            cm.Items.Add(printSourceItem);

            // The path is read when the menu is built. If the solution has no file path, the
            // reveal entry and its separator are left out.
            var solutionPath = mainVm.CurrentSolution?.FilePath;
            if (solutionPath != null)
            {
                cm.Items.Add(new Avalonia.Controls.Separator());
                var revealSlnItem = new MenuItem { Header = "Reveal in File System" };
                revealSlnItem.Click += (_, __) => MainWindowViewModel.RevealInExplorer(solutionPath);
                cm.Items.Add(revealSlnItem);
            }
        }
        else if (node.NodeKind == NavigatorNodeKind.ProjectFolder)
        {
            AddProjectContextMenuItems(cm, mainVm, node);
        }

        // ── Shared Code ─────────────────────────────────────────────────────
        else if (node.NodeKind is NavigatorNodeKind.SharedCodeFolder
            or NavigatorNodeKind.TestsRoot)
        {
            // Shared Code gets New Folder, while the Tests root gets the test entries instead.
            // Both then share the insert and paste entries.
            if (node.NodeKind == NavigatorNodeKind.SharedCodeFolder)
            {
                AddNewFolderMenuItem(cm, mainVm, node);
                cm.Items.Add(new Avalonia.Controls.Separator());
            }
            else
            {
                // For Project Tests root node
                AddProjectTestMenuItems(cm, mainVm, node);
                cm.Items.Add(new Avalonia.Controls.Separator());
            }

            AddInsertMenuItems(cm, mainVm, node);
            cm.Items.Add(new Avalonia.Controls.Separator());
            cm.Items.Add(CreatePasteMenuItem(mainVm, node));

            // Shared plugin packages are picked with a null project and the flag set to true,
            // unlike the per-project Plugins root.
            if (node.NodeKind == NavigatorNodeKind.SharedCodeFolder)
            {
                cm.Items.Add(new Avalonia.Controls.Separator());
                var addPluginItem = new MenuItem
                {
                    Header = "Add Shared Plugin Package…",
                    IsEnabled = !mainVm.IsSolutionReadOnly
                };
                addPluginItem.Click += async (_, __) =>
                {
                    if (TopLevel.GetTopLevel(this) is MainWindow mw)
                        await mw.PickPluginPackageAsync(mainVm, null, true);
                };
                cm.Items.Add(addPluginItem);
                
                // ── Asset Handling for Shared Code ──
                AddAssetImportMenuItems(cm, mainVm, node);
            }
        }

        // ── Theme / Themes root ──────────────────────────────────────────────
        else if ((node.NodeKind == NavigatorNodeKind.ThemeLeaf ||
                  node.NodeKind == NavigatorNodeKind.ThemesRoot) &&
                 node.Project != null)
        {
            // Theme nodes reach this branch only when they have a project. Otherwise they fall
            // through to the final else, which cancels the menu unless the node is one of the leaf
            // kinds handled there.
            AddThemeMenuItems(cm, mainVm, node.Project, node.ThemeId);
        }

        // ── Folder ──────────────────────────────────────────────────────────
        else if (node.NodeKind == NavigatorNodeKind.Folder)
        {
            // Test-scope folders get no New Folder entry but do get Run Tests below. All other
            // folders get the reverse.
            if (node.BuildScope != SourceBuildScope.Test)
            {
                AddNewFolderMenuItem(cm, mainVm, node);
                cm.Items.Add(new Avalonia.Controls.Separator());
            }
            AddInsertMenuItems(cm, mainVm, node);

            if (node.BuildScope == SourceBuildScope.Test)
            {
                var runTestsItem = new MenuItem { Header = "Run Tests" };
                runTestsItem.Click += async (_, __) => await mainVm.RunTestsForNavigatorNodeAsync(node, debug: false);
                cm.Items.Add(runTestsItem);
            }

            cm.Items.Add(new Avalonia.Controls.Separator());
            cm.Items.Add(CreateCopyMenuItem(mainVm, node));
            cm.Items.Add(CreatePasteMenuItem(mainVm, node));

            cm.Items.Add(new Avalonia.Controls.Separator());
            var renameItem = new MenuItem { Header = "Rename" };
            renameItem.Click += (_, __) => mainVm.RenameNavigatorFolder(node);
            cm.Items.Add(renameItem);

            var deleteItem = new MenuItem { Header = "Delete Folder" };
            deleteItem.Click += (_, __) => mainVm.DeleteNavigatorFolder(node);
            cm.Items.Add(deleteItem);
        }

        // ── Image Asset Roots ──────────────────────────────────────
        else if (node.NodeKind == NavigatorNodeKind.AssetRoot || node.NodeKind == NavigatorNodeKind.AssetFolder)
        {
            var addItem = new MenuItem { Header = "Add Image Assets..." };
            addItem.Click += async (_, __) => 
            {
                // The add command is executed with a null argument, so the node is made the
                // selected navigator node first.
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
            };
            cm.Items.Add(addItem);

            cm.Items.Add(new Avalonia.Controls.Separator());

            // The header depends on the node: the asset root offers to remove all images, while a
            // subfolder names only its own images.
            var removeItem = new MenuItem
            {
                Header = node.NodeKind == NavigatorNodeKind.AssetRoot
                    ? "Remove All Image Assets..."
                    : "Remove Images in Folder..."
            };
            removeItem.Click += async (_, __) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.RemoveImageAssetsCommand.ExecuteAsync(node);
            };
            cm.Items.Add(removeItem);
        }

        // ── Resource roots / folders ────────────────────────────────
        else if (node.NodeKind is NavigatorNodeKind.ResourceRoot or NavigatorNodeKind.ResourceFolder)
        {
            var addAllItem = new MenuItem { Header = "Add Resource Files..." };
            addAllItem.Click += async (_, __) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
            };
            cm.Items.Add(addAllItem);

            var addFolderMenuItem = new MenuItem { Header = "Add Resource Folder..." };
            addFolderMenuItem.Click += async (_, __) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
            };
            cm.Items.Add(addFolderMenuItem);

            cm.Items.Add(new Avalonia.Controls.Separator());

            var removeItem = new MenuItem
            {
                Header = node.NodeKind == NavigatorNodeKind.ResourceRoot
                    ? "Remove All Resource Files"
                    : "Remove Resources in Folder"
            };
            // Unlike the add entries, removal runs a synchronous command, passing the node both as
            // the selection and as the argument.
            removeItem.Click += (_, __) =>
            {
                mainVm.SelectedNavigatorNode = node;
                mainVm.DeleteProjectResourceCommand.Execute(node);
            };
            cm.Items.Add(removeItem);
        }
        else
        {
            // ── Previewable image file ──────────────────────────────────────
            if (MainWindowViewModel.CanPreviewImage(node))
            {
                // The Preview entry is added before the kind-specific entries so that it comes
                // first in the menu.
                var previewItem = new MenuItem { Header = "Preview" };
                previewItem.Click += (_, __) => mainVm.PreviewImageCommand.Execute(node);
                cm.Items.Add(previewItem);
                cm.Items.Add(new Avalonia.Controls.Separator());
            }

            // ── Project resource file ───────────────────────────────────────
            if (node.NodeKind == NavigatorNodeKind.ResourceFileLeaf)
            {
                // A resource file offers the same add entries as its containing folder, followed
                // by its own Rename and Delete.
                var addItem = new MenuItem { Header = "Add Resource Files..." };
                addItem.Click += async (_, __) =>
                {
                    mainVm.SelectedNavigatorNode = node;
                    await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
                };
                cm.Items.Add(addItem);

                var addFolderMenuItem = new MenuItem { Header = "Add Resource Folder..." };
                addFolderMenuItem.Click += async (_, __) =>
                {
                    mainVm.SelectedNavigatorNode = node;
                    await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
                };
                cm.Items.Add(addFolderMenuItem);

                cm.Items.Add(new Avalonia.Controls.Separator());

                var renameItem = new MenuItem { Header = "Rename" };
                renameItem.Click += (_, __) => mainVm.RenameProjectResourceCommand.Execute(node);
                cm.Items.Add(renameItem);

                var deleteItem = new MenuItem { Header = "Delete" };
                deleteItem.Click += (_, __) => mainVm.DeleteProjectResourceCommand.Execute(node);
                cm.Items.Add(deleteItem);
            }

            // ── Image Asset file ──────────────────────────────────
            else if (node.NodeKind == NavigatorNodeKind.ImageAssetLeaf)
            {
                var addItem = new MenuItem { Header = "Add Image Assets..." };
                addItem.Click += async (_, __) => 
                {
                    mainVm.SelectedNavigatorNode = node;
                    await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
                };
                cm.Items.Add(addItem);

                cm.Items.Add(new Avalonia.Controls.Separator());

                var variantsItem = new MenuItem { Header = "Add/Replace Variants..." };
                // The variants command receives the node directly, so the selection is not changed
                // first.
                variantsItem.Click += async (_, __) =>
                    await mainVm.AddOrReplaceImageAssetVariantsCommand.ExecuteAsync(node);
                cm.Items.Add(variantsItem);

                var renameItem = new MenuItem { Header = "Rename" };
                renameItem.Click += (_, __) => mainVm.RenameImageAssetCommand.Execute(node);
                cm.Items.Add(renameItem);

                var deleteItem = new MenuItem { Header = "Delete" };
                deleteItem.Click += (_, __) => mainVm.DeleteImageAssetCommand.Execute(node);
                cm.Items.Add(deleteItem);
            }

            // ── Source file leaf ────────────────────────────────────────────
            else if (node.NodeKind == NavigatorNodeKind.SourceFileLeaf && node.SourceFile != null)
            {
                // A source leaf with no SourceFile skips this branch and is cancelled below.
                AddSourceFileContextMenuItems(cm, mainVm, node);
            }
            else
            {
                // A node of any other kind gets no menu.
                e.Cancel = true;
            }
        }
    }
}
