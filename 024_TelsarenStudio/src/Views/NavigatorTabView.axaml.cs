/*
 * Drives drag-and-drop feedback and right-click menus for the navigator tree in this partial view.
 * GetNavigatorDragEffect picks Move or Copy for a drag. ApplyDropHighlight finds the realized
 * TreeViewItem for a node and swaps in a theme brush. It keeps that item and its original
 * background in _currentDropTargetItem and _dropTargetOriginalBackground so ClearDropHighlight can
 * restore them. OnContextMenuOpening rebuilds the context menu from _rightClickedNode each time it
 * opens, switching on the node kind. It cancels the menu when no node, no main view model or no
 * usable target is found.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.ComponentModel;
using System.Linq;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    /// <summary>
    /// Move is chosen only when the drag comes from the same solution instance as the target's
    /// current solution, neither Alt nor Control is held, and the owner is gone or not read-only.
    /// Otherwise the result is Copy. For example, with the same solution and Control held, the
    /// result is Copy. With only Shift held, it is still Move.
    /// </summary>
    internal static DragDropEffects GetNavigatorDragEffect(NavigatorDragContext drag, MainWindowViewModel target, KeyModifiers modifiers)
    {
        if (ReferenceEquals(drag.Solution, target.CurrentSolution) &&
            (modifiers & (KeyModifiers.Alt | KeyModifiers.Control)) == 0)
        {
            // The owner is held through a weak reference. If it has been collected it counts as
            // null, which still allows Move.
            var owner = drag.Owner.TryGetTarget(out var ownerTarget) ? ownerTarget : null;
            if (owner is null || !owner.IsSolutionReadOnly)
                return DragDropEffects.Move;
        }
        return DragDropEffects.Copy;
    }

    /// <summary>
    /// Depth-first search through Children only, so the ancestor itself is never matched against
    /// the candidate. A node is found at any depth below the ancestor, and the first match returns
    /// true immediately.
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
    /// Returns null when the tree control is not available, or when no realized container shows the
    /// node.
    /// </summary>
    private TreeViewItem? FindTreeViewItemForNode(NavigatorNodeViewModel targetNode)
    {
        if (_tree == null)
            return null;
        return FindTreeViewItemRecursive(_tree, targetNode);
    }

    /// <summary>
    /// Walks only containers that are currently realized. Nodes under collapsed or virtualized
    /// items are not found and yield null. Each TreeViewItem is checked by DataContext identity
    /// before the search descends into its own realized children.
    /// </summary>
    private static TreeViewItem? FindTreeViewItemRecursive(ItemsControl parent, NavigatorNodeViewModel target)
    {
        foreach (var item in parent.GetRealizedContainers())
        {
            if (item is TreeViewItem tvi)
            {
                if (ReferenceEquals(tvi.DataContext, target))
                    return tvi;
                var found = FindTreeViewItemRecursive(tvi, target);
                if (found != null)
                    return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Does nothing when no item is highlighted. Otherwise it restores the saved background and
    /// resets both tracking fields together.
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

    /// <summary>
    /// An early return when the item is unchanged (including both null) keeps repeated drag-over
    /// calls from re-saving the highlight brush as the "original" background.
    /// </summary>
    private void ApplyDropHighlight(NavigatorNodeViewModel targetNode)
    {
        var item = FindTreeViewItemForNode(targetNode);
        if (item == _currentDropTargetItem)
            return;

        // The old item is cleared before the new background is captured, so each item gets back
        // its own original brush.
        ClearDropHighlight();

        // If the node has no realized container, tracking ends up null and nothing is painted.
        if (item != null)
        {
            _dropTargetOriginalBackground = item.Background;
            var app = Avalonia.Application.Current;
            // The brush is looked up with the control's current theme variant, so it can differ
            // between themes. If the resource is missing, the item stays tracked with its
            // background unchanged, and clearing later writes back the same value.
            if (app != null && app.TryGetResource("DragDropHighlight", ActualThemeVariant, out var resource)
                && resource is Avalonia.Media.IBrush brush)
            {
                item.Background = brush;
            }
        }
        _currentDropTargetItem = item;
    }

    private void OnContextMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;

        // The same ContextMenu instance is refilled on every opening, so old entries are removed
        // first.
        menu.Items.Clear();

        // Cancelling here stops an empty menu from appearing when the click was not on a node.
        if (_rightClickedNode == null)
        {
            e.Cancel = true;
            return;
        }

        var node = _rightClickedNode;
        var mainVm = FindMainViewModel();
        if (mainVm == null)
        {
            e.Cancel = true;
            return;
        }

        // Each branch fills the menu for one kind of node. Branches that cannot act set e.Cancel
        // instead of leaving the menu empty.
        switch (node.NodeKind)
        {
            case NavigatorNodeKind.SlideSession:
            case NavigatorNodeKind.IdeScript:
                AddSolutionIdeScriptContextMenu(menu, mainVm, node);
                break;
            case NavigatorNodeKind.PluginsRoot:
            {
                // Both the per-project Plugins group under a project and the
                // solution-level Plugins group (rendered from Solution.SharedPlugins)
                // route through the MainWindow's plugin-import picker — same flow, the
                // importer picks global vs project depending on Project == null.
                var addItem = new MenuItem { Header = "Add Plugin Package…" };
                // Adding is disabled for a read-only solution. The Plugin Library entry below has
                // no such check.
                addItem.IsEnabled = !mainVm.IsSolutionReadOnly;
                addItem.Click += async (_, _) =>
                {
                    if (TopLevel.GetTopLevel(this) is not MainWindow mainWindow)
                        return;
                    // A null Project marks the solution-level group, so it is passed as the global
                    // flag.
                    await mainWindow.PickPluginPackageAsync(mainVm, node.Project, node.Project == null);
                };
                menu.Items.Add(addItem);

                var libraryItem = new MenuItem { Header = "Plugin Library…" };
                libraryItem.Click += async (_, _) =>
                {
                    // The library dialog needs only some Window as owner, while the import above
                    // needs a MainWindow.
                    if (TopLevel.GetTopLevel(this) is not Window window) return;
                    var dialog = new PluginLibraryWindow(mainVm, node.Project, node.Project == null);
                    await dialog.ShowDialog(window);
                };
                menu.Items.Add(libraryItem);
                break;
            }
            case NavigatorNodeKind.PluginLeaf:
                AddPluginLeafContextMenuItems(menu, mainVm, node);
                break;
            case NavigatorNodeKind.Solution:
            {
                var renameItem = new MenuItem { Header = "Rename Solution" };
                renameItem.Click += (_, _) => mainVm.RenameSolutionCommand.Execute(node);
                menu.Items.Add(renameItem);

                menu.Items.Add(new Separator());

                var addProject = new MenuItem { Header = "Add Project..." };
                addProject.Click += (_, _) => mainVm.AddProjectCommand.Execute(null);
                menu.Items.Add(addProject);

                var solPrint = new MenuItem { Header = "Print / Export PDF…" };
                solPrint.Click += (_, _) => PrintSourceWindow.Show(mainVm, Telsaren.Studio.Services.Printing.SourcePrintScope.Solution);
                menu.Items.Add(solPrint);

                // Reveal in File System — hidden when the solution hasn't been saved yet.
                var solPath = mainVm.CurrentSolution?.FilePath;
                // solPath is captured when the menu opens, so the click reveals the path saved at
                // that moment.
                if (solPath != null)
                {
                    menu.Items.Add(new Separator());
                    var revealItem = new MenuItem { Header = "Reveal in File System" };
                    revealItem.Click += (_, _) => MainWindowViewModel.RevealInExplorer(solPath);
                    menu.Items.Add(revealItem);
                }
                break;
            }
            case NavigatorNodeKind.ProjectFolder:
                AddProjectContextMenuItems(menu, mainVm, node);
                break;
            case NavigatorNodeKind.SharedCodeFolder:
            case NavigatorNodeKind.TestsRoot:
                // SharedCodeFolder gets a New Folder entry and TestsRoot gets test entries. After
                // that, both share the insert and paste entries.
                if (node.NodeKind == NavigatorNodeKind.SharedCodeFolder)
                {
                    AddNewFolderMenuItem(menu, mainVm, node);
                    menu.Items.Add(new Separator());
                }
                else
                {
                    AddProjectTestMenuItems(menu, mainVm, node);
                    menu.Items.Add(new Separator());
                }

                AddInsertMenuItems(menu, mainVm, node);
                menu.Items.Add(new Separator());

                menu.Items.Add(CreatePasteMenuItem(mainVm, node));

                if (node.NodeKind == NavigatorNodeKind.SharedCodeFolder)
                {
                    menu.Items.Add(new Separator());
                    var importItem = new MenuItem { Header = "Add Shared Plugin Package…" };
                    importItem.IsEnabled = !mainVm.IsSolutionReadOnly;
                    importItem.Click += async (_, _) =>
                    {
                        if (TopLevel.GetTopLevel(this) is not MainWindow mainWindow)
                            return;
                        await mainWindow.PickPluginPackageAsync(mainVm, project: null, isGlobal: true);
                    };
                    menu.Items.Add(importItem);

                    // Only the shared code folder gets the shared plugin import and the asset
                    // import entries.
                    AddAssetImportMenuItems(menu, mainVm, node);
                }
                break;
            case NavigatorNodeKind.Localisation:
            {
                // A localisation node with no project cannot be opened, so the menu is cancelled.
                if (node.Project is not { } locProj)
                {
                    e.Cancel = true;
                    break;
                }
                var openItem = new MenuItem { Header = "Open in Tab" };
                openItem.Click += (_, _) => mainVm.OpenLocalisation(locProj, forceNew: false);
                menu.Items.Add(openItem);
                break;
            }
            case NavigatorNodeKind.ThemesRoot:
            case NavigatorNodeKind.ThemeLeaf:
            {
                // Both the themes root and each theme leaf need a project. ThemeId is passed
                // as-is, so the root passes whatever its node carries.
                if (node.Project is not { } themeProj)
                {
                    e.Cancel = true;
                    break;
                }
                AddThemeMenuItems(menu, mainVm, themeProj, node.ThemeId);
                break;
            }
            case NavigatorNodeKind.Folder:
            {
                // Folders in the ProjectTests scope get no New Folder entry. Instead they get Run
                // Tests after the insert entries.
                if (node.BuildScope != SourceBuildScope.ProjectTests)
                {
                    AddNewFolderMenuItem(menu, mainVm, node);
                    menu.Items.Add(new Separator());
                }

                AddInsertMenuItems(menu, mainVm, node);

                if (node.BuildScope == SourceBuildScope.ProjectTests)
                {
                    var tt = new MenuItem { Header = "Run Tests" };
                    // Runs the tests under this folder node with elide set to false.
                    tt.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node, elide: false);
                    menu.Items.Add(tt);
                }

                menu.Items.Add(new Separator());

                menu.Items.Add(CreateCopyMenuItem(mainVm, node));
                menu.Items.Add(CreatePasteMenuItem(mainVm, node));

                // Folder rename/delete
                menu.Items.Add(new Separator());
                var renameItem = new MenuItem { Header = "Rename" };
                renameItem.Click += (_, _) => mainVm.RenameNavigatorFolder(node);
                menu.Items.Add(renameItem);

                var deleteItem = new MenuItem { Header = "Delete Folder" };
                deleteItem.Click += (_, _) => mainVm.DeleteNavigatorFolder(node);
                menu.Items.Add(deleteItem);
                break;
            }
            case NavigatorNodeKind.AssetRoot:
            case NavigatorNodeKind.AssetFolder:
            {
                var importItem = new MenuItem { Header = "Add Image Assets..." };
                importItem.Click += async (_, _) =>
                {
                    // The selection is set to this node before the command runs with a null
                    // argument. The remove entry also sets the selection but passes the node
                    // directly.
                    mainVm.SelectedNavigatorNode = node;
                    await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
                };
                menu.Items.Add(importItem);

                menu.Items.Add(new Separator());

                // The root removes every image asset, while a folder removes only the images
                // inside it.
                var removeItem = new MenuItem { Header = node.NodeKind == NavigatorNodeKind.AssetRoot ? "Remove All Image Assets..." : "Remove Images in Folder..." };
                removeItem.Click += async (_, _) =>
                {
                    mainVm.SelectedNavigatorNode = node;
                    await mainVm.RemoveImageAssetsCommand.ExecuteAsync(node);
                };
                menu.Items.Add(removeItem);
                break;
            }
            case NavigatorNodeKind.ResourceRoot:
            case NavigatorNodeKind.ResourceFolder:
            {
                var importFiles = new MenuItem { Header = "Add Resource Files..." };
                importFiles.Click += async (_, _) =>
                {
                    mainVm.SelectedNavigatorNode = node;
                    await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
                };
                menu.Items.Add(importFiles);

                var importFolder = new MenuItem { Header = "Add Resource Folder..." };
                importFolder.Click += async (_, _) =>
                {
                    mainVm.SelectedNavigatorNode = node;
                    await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
                };
                menu.Items.Add(importFolder);

                menu.Items.Add(new Separator());

                var removeItem = new MenuItem { Header = node.NodeKind == NavigatorNodeKind.ResourceRoot ? "Remove All Resource Files" : "Remove Resources in Folder" };
                // Unlike the image remove entry, this one runs synchronously through Execute and
                // is not awaited.
                removeItem.Click += (_, _) =>
                {
                    mainVm.SelectedNavigatorNode = node;
                    mainVm.DeleteProjectResourceCommand.Execute(node);
                };
                menu.Items.Add(removeItem);
                break;
            }
            default:
                // Nodes that can be previewed as images get a Preview entry first, whatever their
                // kind. The kind-specific entries follow.
                if (MainWindowViewModel.CanPreviewImage(node))
                {
                    var previewItem = new MenuItem { Header = "Preview" };
                    previewItem.Click += (_, _) => mainVm.PreviewImageCommand.Execute(node);
                    menu.Items.Add(previewItem);

                    menu.Items.Add(new Separator());
                }

                if (node.NodeKind == NavigatorNodeKind.ResourceFileLeaf)
                {
                    // Reuse the same Add commands so users can drop new files into
                    // the parent folder (or root) without leaving the leaf context.
                    var addFiles = new MenuItem { Header = "Add Resource Files..." };
                    addFiles.Click += async (_, _) =>
                    {
                        mainVm.SelectedNavigatorNode = node;
                        await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
                    };
                    menu.Items.Add(addFiles);

                    var addFolder = new MenuItem { Header = "Add Resource Folder..." };
                    addFolder.Click += async (_, _) =>
                    {
                        mainVm.SelectedNavigatorNode = node;
                        await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
                    };
                    menu.Items.Add(addFolder);

                    menu.Items.Add(new Separator());

                    var renameResourceItem = new MenuItem { Header = "Rename" };
                    renameResourceItem.Click += (_, _) => mainVm.RenameProjectResourceCommand.Execute(node);
                    menu.Items.Add(renameResourceItem);

                    var deleteResourceItem = new MenuItem { Header = "Delete" };
                    deleteResourceItem.Click += (_, _) => mainVm.DeleteProjectResourceCommand.Execute(node);
                    menu.Items.Add(deleteResourceItem);
                }
                else if (node.NodeKind == NavigatorNodeKind.ImageAssetLeaf)
                {
                    // Mirrors the asset folder entries so an image can be added while a leaf is
                    // selected.
                    var importItem = new MenuItem { Header = "Add Image Assets..." };
                    importItem.Click += async (_, _) =>
                    {
                        mainVm.SelectedNavigatorNode = node;
                        await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
                    };
                    menu.Items.Add(importItem);

                    menu.Items.Add(new Separator());

                    var resizeItem = new MenuItem { Header = "Add/Replace Variants..." };
                    // The variants command receives the node directly and does not change the
                    // selection.
                    resizeItem.Click += async (_, _) =>
                    {
                        await mainVm.AddOrReplaceImageAssetVariantsCommand.ExecuteAsync(node);
                    };
                    menu.Items.Add(resizeItem);

                    var renameItem = new MenuItem { Header = "Rename" };
                    renameItem.Click += (_, _) => mainVm.RenameImageAssetCommand.Execute(node);
                    menu.Items.Add(renameItem);

                    var deleteItem = new MenuItem { Header = "Delete" };
                    deleteItem.Click += (_, _) => mainVm.DeleteImageAssetCommand.Execute(node);
                    menu.Items.Add(deleteItem);
                }
                else if (node.NodeKind != NavigatorNodeKind.SourceFileLeaf || node.SourceFile == null)
                {
                    e.Cancel = true;
                    break;
                }
                else
                {
                    // Only source file leaves that carry a SourceFile reach the source file
                    // entries.
                    AddSourceFileContextMenuItems(menu, mainVm, node);
                }
                break;
        }
    }

}
