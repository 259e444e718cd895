/*
 * Handles pointer drag and drop inside the navigator tree and builds the tree's right-click
 * context menu. A left press records the item under the pointer as the drag payload. Moving past a
 * slop threshold switches into dragging mode and keeps the drop target current. The release
 * resolves where the item landed and hands it to the view model as a resource drop, a solution
 * reference move or an organisation folder move. The pointer handlers share _dragPayload,
 * _dragStart, _isDraggingItem and _dropTarget: the press sets them, moves update them and the
 * release clears them in a finally block. The context menu builder walks up from the clicked
 * control to the first control whose data context is a navigator node or resolves to a project,
 * then adds the commands for that kind of item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ColorTextBlock.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telsaren.CompiledRuntime;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.ViewModels;
using Telsaren.VM;
using SkiaSharp;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    internal readonly partial record struct ExternalDropDestination
    {
        /// <summary>
        /// Item when the destination node carries a project resource; Tree for folders, source
        /// nodes and project-level destinations, as set by ResolveExternalDropDestination.
        /// </summary>
        public ExternalDropKind Kind { get; init; }
    }

    /// <summary>
    /// Only a left press with a view model present records state; the drag itself does not begin
    /// until the pointer moves far enough.
    /// </summary>
    private void NavigatorFileTree_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Drop targets are narrowed before the pressed item is resolved, the same order the
        // release handler uses.
        NarrowSolutionDropTargets(_vm);
        var point = e.GetPosition(this);
        // The payload is the node behind the pressed control, or null when its data context
        // matches none of the shapes ResolveExternalDropDestination accepts; a null payload makes
        // the move handler ignore the whole gesture.
        _dragPayload = ResolveExternalDropDestination(_vm, e.Source as Control)?.Node;
        // _dragStart anchors the slop test, and resetting the dragging flag and drop target keeps
        // an earlier gesture from leaking into this one.
        _dragStart = point;
        _isDraggingItem = false;
        _dropTarget = null;
        // With the drop target now null, refreshing the indicators clears any highlight left from
        // a previous drag.
        UpdateDragIndicators();
    }

    /// <summary>
    /// Promotes a press to a drag once the pointer leaves the slop area, then re-resolves the drop
    /// target on every later move while the left button stays down.
    /// </summary>
    private async void NavigatorFileTree_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_vm is null || _dragPayload is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var point = e.GetPosition(this);
        // The threshold is tested only until the drag starts; once _isDraggingItem is set, every
        // move goes straight to target resolution.
        if (!_isDraggingItem)
        {
            // Either axis alone is enough and the test is inclusive: from (10, 10), a move to (10,
            // 10 + DragSlop) starts the drag with no horizontal movement at all.
            var movedFarEnough =
                Math.Abs(point.X - _dragStart.X) >= DragSlop
                || Math.Abs(point.Y - _dragStart.Y) >= DragSlop;
            // Pointers that are neither mouse nor pen get a second test through
            // InDragTapMoveThreshold, so a touch drag can start even when the slop test fails.
            var tapMovedFarEnough =
                e.Pointer.Type is not (PointerType.Mouse or PointerType.Pen)
                && InDragTapMoveThreshold(point);
            if (!movedFarEnough && !tapMovedFarEnough)
            {
                return;
            }

            _isDraggingItem = true;
        }

        // Releasing capture lets later pointer events reach whatever element is under the pointer
        // rather than staying with the pressed control.
        e.Pointer.Capture(null);
        // The target is recomputed from the current pointer position on each move and drawn by
        // UpdateDragIndicators.
        _dropTarget = TreeDropTypeSolver.ResolvePointerDrop(this, _vm.RootNodes, e);
        UpdateDragIndicators();
        // Marking the event handled keeps other handlers from acting on the drag movement.
        e.Handled = true;
    }

    /// <summary>
    /// Finishes the gesture: resolves what was dropped where, clears drag state, then dispatches to
    /// one of three view-model operations.
    /// </summary>
    private async void NavigatorFileTree_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releases of other buttons are ignored and leave the drag state untouched.
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        (TelsarenProject? project, NavigatorNodeViewModel? target, string? externalFolderPath) drop;
        // drop holds the target project, target node and an optional folder path. The finally
        // block clears drag state on every exit, including the early return without a view model
        // and any exception while resolving the drop.
        try
        {
            if (_vm is null)
            {
                return;
            }

            // Throws when called off the UI thread, before any view-model state is read.
            Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
            NarrowSolutionDropTargets(_vm);

            var point = e.GetPosition(this);
            // After a real drag the target comes from the pointer position; otherwise the gesture
            // was a click, so only the node behind the released control is filled in and project
            // and folder path stay null.
            drop = _isDraggingItem
                ? TreeDropTypeSolver.ResolvePointerDrop(this, _vm.RootNodes, e)
                : (null, ResolveExternalDropDestination(_vm, e.Source as Control)?.Node, null);
        }
        finally
        {
            ClearPointerDragState();
        }

        // Everything below runs after the drag state has already been cleared.
        if (_vm is not null)
        {
            // A target carrying a project resource takes priority: the resource drop handler runs
            // and no move is attempted.
            if (drop.target?.ProjectResource is not null)
            {
                await _vm.HandleProjectResourceDropAsync(drop.target.ProjectResource);
                return;
            }

            // Needs a project, so it is only reached after a real drag resolved one; the second
            // test always holds here because resource targets returned above.
            if (drop.project is not null && drop.target?.ProjectResource is null)
            {
                // The resolved drop kind is discarded; only the call itself is made.
                _ = TreeDropTypeSolver.ResolveDropKind(_vm.RootNodes, drop.target, _currentDropPosition);
                // The destination folder is the external folder path if present, else the target
                // node's folder, else the literal "No Folder".
                var result = await _vm.MoveSolutionReferenceAsync(
                    drop.project,
                    drop.externalFolderPath ?? drop.target.NavigatorFolderPath ?? "No Folder",
                    trigger: "SolutionTreeDrop");
                // A failed reference move does not return, so control falls through to the
                // organisation folder move below.
                if (result.Success)
                {
                    ApplyProjectOrganisation(result.Details);
                    return;
                }
            }

            // Last fallback: moves the payload into an organisation folder, and
            // LastPageOrganisationDetails is applied only when the view model reports that a move
            // happened.
            if (_vm.MoveNavigatorNodeToOrganisationFolderByDrop(drop.project, drop.target, _dragPayload, _currentDropPosition))
            {
                ApplyProjectOrganisation(_vm.LastPageOrganisationDetails);
            }
        }
    }

    /// <summary>
    /// Tests the data context of the control under the pointer against five shapes in a fixed order
    /// and returns the first match. Only that control is inspected, not its ancestors; the result
    /// is null with no open solution, no control or no match.
    /// </summary>
    private static ExternalDropDestination? ResolveExternalDropDestination(MainWindowViewModel vm, Control? source)
    {
        if (vm.CurrentSolution is null || source is null) return null;

        // A resource file map is resolved to its asset variant node; when no node is found the
        // result is null rather than a fall-through to the later tests.
        if (source.DataContext is NavigatorTreeViewModel.NavigatorProjectResourceFileMap fileMap)
        {
            var node = vm.CurrentSolution.NodeTree.GetAssetVariantNode(fileMap.AssetId, fileMap.VariantId);
            return node is not null ? new ExternalDropDestination
            {
                Node = node,
                Project = LocalizationFacade.FindProjectByAssetId(vm.CurrentSolution, fileMap.AssetId),
                FolderPath = node.NavigatorFolderPath,
                Kind = node.ProjectResource is null ? ExternalDropKind.Tree : ExternalDropKind.Item
            } : null;
        }

        // Reached when the data context is a Guid that names a source file; the node is looked up
        // by that file's id and always becomes a Tree destination.
        if (vm.CurrentSolution.NodeTree.TryGetSourceFile(source.DataContext as Guid? ?? Guid.Empty, out var sourceFile))
        {
            var node = vm.CurrentSolution.NodeTree.GetSourceNode(sourceFile.Id);
            return node is not null ? new ExternalDropDestination
            {
                Node = node,
                Project = LocalizationFacade.FindProjectBySourceId(vm.CurrentSolution, sourceFile.Id),
                FolderPath = node.NavigatorFolderPath,
                Kind = ExternalDropKind.Tree
            } : null;
        }

        // A visible project resource node is used as it stands, with its own project and folder
        // path.
        if (source.DataContext is NavigatorNodeViewModel resource && LocalizationFacade.IsVisibleProjectResource(resource))
        {
            return new ExternalDropDestination
            {
                Node = resource,
                Project = resource.Project,
                FolderPath = resource.NavigatorFolderPath,
                Kind = resource.ProjectResource is null ? ExternalDropKind.Tree : ExternalDropKind.Item
            };
        }
        // A folder node qualifies only when its project uses navigator organisation; a null folder
        // path becomes an empty string.
        if (source.DataContext is NavigatorNodeViewModel folder && folder.NodeKind == NavigatorNodeKind.Folder &&
            folder.Project?.UseNavigatorOrganisation == true)
        {
            return new ExternalDropDestination
            {
                Node = folder,
                Project = folder.Project,
                FolderPath = folder.NavigatorFolderPath ?? "",
                Kind = ExternalDropKind.Tree
            };
        }
        // A project row maps to the folder of its first API group, or to the Unfiled folder when
        // ApiFolder returns null; the folder path is empty either way, and the ! assumes the
        // project has a node in the solution.
        if (source.DataContext is TelsarenProject project && project.UseNavigatorOrganisation)
        {
            return new ExternalDropDestination
            {
                Node = NavigatorProjectNodeSolver.ApiFolder(MainWindowViewModel.FindProjectNode(vm.CurrentSolution, project)!, project, project.ApiGroups.FirstOrDefault()) ??
                    NavigatorProjectNodeSolver.Folder(
                        MainWindowViewModel.FindProjectNode(vm.CurrentSolution, project)!,
                        project,
                        MainWindowViewModel.Unfiled),
                Project = project,
                FolderPath = "",
                Kind = ExternalDropKind.Tree
            };
        }

        return null;
    }
    /// <summary>
    /// The boolean parameter is not used; nothing at all is added when no main view model can be
    /// reached from this control.
    /// </summary>
    private void CreateNodeContextMenu(ContextMenu contextMenu, PointerReleasedEventArgs e, bool _)
    {
        if (MainWindow.GetVmFromSender(this) is not { } mainVm)
        {
            return;
        }

        // The reveal item is added first whenever the solution path is non-blank, whatever was
        // clicked.
        var solutionPath = mainVm.CurrentSolution?.SolutionPath;
        if (!string.IsNullOrWhiteSpace(solutionPath))
        {
            var revealItem = new MenuItem { Header = "Reveal in File Explorer" };
            revealItem.Click += (_, _) => MainWindowViewModel.RevealInExplorer(solutionPath!);
            contextMenu.Items.Add(revealItem);
        }

        // Walks from the clicked control up through Parent until a control's data context is a
        // navigator node or resolves to a project; controls with neither are skipped, and the walk
        // ends when Parent is not a Control.
        var source = e.Source as Control;
        while (source is not null)
        {
            // The project comes from the data context itself, then from a resource file map's
            // asset id, then from a localisation map's source id, each tried only while still
            // null.
            var node = source.DataContext as NavigatorNodeViewModel;
            var project = source.DataContext as TelsarenProject;
            if (mainVm.CurrentSolution is not null && project is null)
            {
                project = LocalizationFacade.FindProjectByAssetId(mainVm.CurrentSolution, (source.DataContext as NavigatorTreeViewModel.NavigatorProjectResourceFileMap?)?.AssetId ?? Guid.Empty);
            }

            if (mainVm.CurrentSolution is not null && project is null)
            {
                project = LocalizationFacade.FindProjectBySourceId(mainVm.CurrentSolution, (source.DataContext as NavigatorTreeViewModel.NavigatorLocalisationMap?)?.SourceId ?? Guid.Empty);
            }

            // A resolved project wins over a node: the node branches below are never reached once
            // project is set.
            if (node is not null || project is not null)
            {
                if (project is not null)
                {
                    // The project menu lists resource creation, properties, plugin, localisation,
                    // mobile navigation, layout presets, duplicate, rename and delete.
                    AddResourceCreationMenuItems(contextMenu, mainVm, project);
                    var vm = mainVm;

                    var properties = new MenuItem { Header = "Project Properties" };
                    properties.Click += (_, _) => vm.SetActiveProjectCommand.Execute(project);
                    contextMenu.Items.Add(properties);

                    var package = new MenuItem { Header = "Add Plugin..." };
                    package.Click += async (_, _) =>
                    {
                        if (TopLevel.GetTopLevel(this) is MainWindow window)
                            await window.PickPluginPackageAsync(mainVm, project, false);
                    };
                    contextMenu.Items.Add(package);

                    var localisation = new MenuItem { Header = "Localisation Settings..." };
                    localisation.Click += async (_, _) =>
                    {
                        // node may be null here when the project came straight from the data
                        // context, and that null is what gets selected.
                        mainVm.SelectedNavigatorNode = node;
                        await OpenProjectLocalisationSettingsAsync(mainVm, project);
                    };
                    contextMenu.Items.Add(localisation);

                    var mobileNavigation = new MenuItem { Header = "Mobile Navigation..." };
                    mobileNavigation.Click += async (_, _) =>
                    {
                        if (TopLevel.GetTopLevel(this) is Window window)
                            await new Views.MobileNavigationWindow(mainVm, project).ShowDialog(window);
                    };
                    contextMenu.Items.Add(mobileNavigation);

                    var applyPreset = new MenuItem { Header = "Apply Mobile Layout Preset..." };
                    // Presets form one submenu per category, with categories and names both sorted
                    // ignoring case; every preset is listed but enabled only for Mobile projects.
                    foreach (var group in MobileLayout.Presets
                                 .GroupBy(preset => preset.Category)
                                 .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        var categoryItem = new MenuItem { Header = group.Key };
                        foreach (var preset in group.OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            var item = new MenuItem
                            {
                                Header = preset.Name,
                                IsEnabled = project.ProjectType == ProjectType.Mobile
                            };
                            item.Click += (_, _) => mainVm.ApplyMobileLayoutPreset(project, preset.Id);
                            categoryItem.Items.Add(item);
                        }

                        applyPreset.Items.Add(categoryItem);
                    }

                    contextMenu.Items.Add(applyPreset);

                    // Duplication is enabled for Mobile and Desktop projects, and both go through
                    // DuplicateMobileProject.
                    var duplicateProject = new MenuItem
                    {
                        Header = "Duplicate Project",
                        IsEnabled = project.ProjectType is ProjectType.Mobile or ProjectType.Desktop
                    };
                    duplicateProject.Click += (_, _) => vm.DuplicateMobileProject(project);
                    contextMenu.Items.Add(duplicateProject);

                    var rename = new MenuItem { Header = "Rename" };
                    rename.Click += (_, _) => vm.RenameProjectCommand.Execute(project);
                    contextMenu.Items.Add(rename);

                    var delete = new MenuItem { Header = "Delete" };

                    delete.Click += async (_, _) => await vm.DeleteProjectCommand.ExecuteAsync(project);

                    contextMenu.Items.Add(delete);
                    // Marking the event handled and returning stops the walk, so no ancestor adds
                    // more items.
                    e.Handled = true;
                    return;
                }

                // project is null from here, so node is non-null; the branches are tried in order
                // and only the first match adds items.
                if (node is not null && node.NodeKind == NavigatorNodeKind.Solution)
                {
                    // Resource creation items at solution level target the solution's first
                    // project, which is null when there are none.
                    AddResourceCreationMenuItems(contextMenu, mainVm, mainVm.CurrentSolution!.NodeTree.GetProjects().FirstOrDefault());
                    var renameSolution = new MenuItem { Header = "Rename Solution" };
                    renameSolution.Click += (_, _) => mainVm.RenameSolutionCommand.Execute(node);
                    contextMenu.Items.Add(renameSolution);

                    var addProject = new MenuItem { Header = "Add New Project..." };
                    addProject.Click += (_, _) => mainVm.AddProjectCommand.Execute(null);
                    contextMenu.Items.Add(addProject);

                    var solutionRefactor = new MenuItem { Header = "Extract/Explode Solution..." };
                    solutionRefactor.Click += (_, _) => PrintSourceWindow.Show(mainVm, SourcePrintScope.FullSolution, null);
                    contextMenu.Items.Add(solutionRefactor);

                    AddPluginViewMenuItem(contextMenu, mainVm);

                    var package = new MenuItem { Header = "Add Plugin..." };
                    package.Click += async (_, _) =>
                    {
                        if (TopLevel.GetTopLevel(this) is MainWindow window)
                            await window.PickPluginPackageAsync(mainVm, null, true);
                    };
                    contextMenu.Items.Add(package);
                    AddPluginFolderMenuItems(contextMenu, mainVm);
                }
                else if (node is not null && node.ProjectResource is not null)
                {
                    // project is taken from the node itself here, replacing the null left by the
                    // walk.
                    project = node.Project;
                    // Adding resources and folders needs a visible localisation binding; rename
                    // and delete also need the node to be neither protected nor read-only, while
                    // Show File is always enabled.
                    var visibleBinding = LocalizationFacade.IsVisibleLocalisationBinding(node);
                    var isSharedImage = project?.ProjectType == ProjectType.Images;
                    var sharedFolderPath = isSharedImage
                        ? NavigatorFolders.ImagesFolderPath
                        : SharedResourceFolderService.Normalise(project?.SharedResourceFolderPath ?? "");
                    var canCreateFolder = visibleBinding;
                    var canRenameOrDelete = visibleBinding && !node.IsProtected && !node.IsReadOnly;

                    var preview = new MenuItem { Header = "Show File" };
                    preview.Click += (_, _) => mainVm.PreviewImageCommand.Execute(node);
                    contextMenu.Items.Add(preview);

                    var addResources = new MenuItem { Header = isSharedImage ? "Add Images..." : "Add Resources..." };
                    addResources.Click += async (_, _) =>
                    {
                        mainVm.SelectedNavigatorNode = node;
                        await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
                    };
                    addResources.IsEnabled = visibleBinding;
                    contextMenu.Items.Add(addResources);

                    var addFolder = new MenuItem { Header = "Add Folder…" };
                    addFolder.Click += async (_, _) =>
                    {
                        mainVm.SelectedNavigatorNode = node;
                        await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
                    };
                    addFolder.IsEnabled = canCreateFolder;
                    contextMenu.Items.Add(addFolder);

                    var rename = new MenuItem { Header = "Rename" };
                    rename.Click += (_, _) => mainVm.RenameProjectResourceCommand.Execute(node);
                    rename.IsEnabled = canRenameOrDelete;
                    contextMenu.Items.Add(rename);

                    var delete = new MenuItem { Header = "Delete" };
                    delete.Click += (_, _) => mainVm.DeleteProjectResourceCommand.Execute(node);
                    delete.IsEnabled = canRenameOrDelete;
                    contextMenu.Items.Add(delete);
                }
                else if (node is not null && node.ImageAsset is not null)
                {
                    AddImageAssetContextMenuItems(contextMenu, mainVm, node);
                }
                else if (node is not null && node.SourceFile is not null
                    && node.NodeKind != NavigatorNodeKind.AppData)
                {
                    // Source file nodes land here unless they are AppData nodes, which fall
                    // through to the final branch.
                    var open = new MenuItem { Header = "Open" };
                    // Opening is posted at Background priority, so it runs after this click
                    // handler has returned.
                    open.Click += (_, _) =>
                    {
                        var sf = node.SourceFile;
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => mainVm.OpenFileCommand.Execute(sf), Avalonia.Threading.DispatcherPriority.Background);
                    };
                    contextMenu.Items.Add(open);

                    var print = new MenuItem { Header = "Print / Export as PDF..." };
                    print.Click += (_, _) => PrintSourceWindow.Show(mainVm, SourcePrintScope.SingleFile, [node.SourceFile]);
                    contextMenu.Items.Add(print);

                    var generate = new MenuItem { Header = "Generate Interface Members..." };
                    generate.Click += async (_, _) => await mainVm.GenerateInterfaceMembersAsync(node.SourceFile, forceBackup: true);
                    contextMenu.Items.Add(generate);

                    if (LocalizationFacade.IsWebPage(node))
                    {
                        var setDefault = new MenuItem { Header = "Set As Default Web Page" };
                        setDefault.Click += (_, _) => mainVm.SetDefaultWebPage(node);
                        contextMenu.Items.Add(setDefault);
                    }

                    contextMenu.Items.Add(new Separator());
                    // The label depends on whether the file is already a test.
                    var addTest = new MenuItem { Header = node.SourceFile.IsTest ? "Add New Unit Test" : "Add New Test" };
                    addTest.Click += (_, _) =>
                    {
                        mainVm.SelectedNavigatorNode = node;
                        mainVm.AddUnitTestCommand.Execute(null);
                    };
                    contextMenu.Items.Add(addTest);

                    var runTests = new MenuItem { Header = "Test" };
                    runTests.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node!, false);
                    contextMenu.Items.Add(runTests);

                    var debugTests = new MenuItem { Header = "Debug" };
                    debugTests.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node!, true);
                    contextMenu.Items.Add(debugTests);

                    // Build scope, inspector behaviour, the designer toggle and delete, duplicate
                    // and rename are offered only for containers, pages, windows and modules.
                    if (node.SourceFile.Type is SourceFileType.Container or SourceFileType.Page or SourceFileType.Window or SourceFileType.Module)
                    {
                        contextMenu.Items.Add(new Separator());

                        var student = new MenuItem { Header = "Build Scope: Student" };
                        student.Click += (_, _) => mainVm.ConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Student);
                        contextMenu.Items.Add(student);

                        var schoolAdmin = new MenuItem { Header = "Build Scope: School Admin" };
                        schoolAdmin.Click += (_, _) => mainVm.ConvertSourceBuildScope(node.SourceFile, SourceBuildScope.SchoolAdmin);
                        contextMenu.Items.Add(schoolAdmin);

                        var inspectorBehaviour = new MenuItem { Header = "Inspector Behaviour" };
                        inspectorBehaviour.Click += async (_, _) =>
                        {
                            mainVm.SelectedNavigatorNode = node;
                            await mainVm.EditInspectorBehaviourAsync(node);
                        };
                        contextMenu.Items.Add(inspectorBehaviour);

                        // The designer toggle is added only for App classes, and its label names
                        // the action it will take.
                        if (node.ClassInfo?.Kind == TypeKind.App)
                        {
                            var toggle = new MenuItem { Header = node.ClassInfo.AvailableInDesigner ? "Hide from Designer…" : "Make available in Designer…" };
                            toggle.Click += (_, _) =>
                            {
                                mainVm.SelectedNavigatorNode = node;
                                mainVm.ToggleAvailableInDesigner(node);
                            };
                            contextMenu.Items.Add(toggle);
                        }

                        contextMenu.Items.Add(new Separator());
                        var delete = new MenuItem { Header = "Delete" };
                        delete.Click += (_, _) => mainVm.DeleteNavigatorItem(node);
                        contextMenu.Items.Add(delete);

                        var duplicateApp = new MenuItem { Header = "Duplicate" };
                        duplicateApp.Click += (_, _) => mainVm.DuplicateNavigatorItem(node);
                        contextMenu.Items.Add(duplicateApp);

                        var rename = new MenuItem { Header = "Rename" };
                        rename.Click += (_, _) => mainVm.RenameNavigatorItem(node);
                        contextMenu.Items.Add(rename);
                    }
                }
                else
                {
                    // Images and Resources folders inside a project get a resource-folder menu;
                    // any other node gets the creation, theme and script menu.
                    var folderKind = LocalizationFacade.ResolveFolderItemKind(node);
                    var folderProject = node?.Project;
                    if (node is not null &&
                        folderProject is not null &&
                        folderKind is NavigatorItemKind.Images or NavigatorItemKind.Resources)
                    {
                        // Images folders compare against the fixed images path, Resources folders
                        // against the project's resources path.
                        var projectDefaultPath = folderKind == NavigatorItemKind.Images
                            ? NavigatorFolders.ImagesFolderPath
                            : LocalizationFacade.ResourcesFolderPath(folderProject);
                        // A folder without its own path is treated as the default folder, so
                        // rename and delete end up disabled for it.
                        var folderPath = node.NavigatorFolderPath ?? projectDefaultPath;
                        // Both paths are normalised and compared ignoring case, so a path
                        // differing from the default only in letter case still counts as the
                        // default.
                        var isProjectDefaultFolder = string.Equals(
                            SharedResourceFolderService.Normalise(folderPath),
                            SharedResourceFolderService.Normalise(projectDefaultPath),
                            StringComparison.OrdinalIgnoreCase);

                        var addResources = new MenuItem
                        {
                            Header = folderKind == NavigatorItemKind.Images ? "Add Images..." : "Add Resources..."
                        };
                        // Images folders add image assets and Resources folders add project
                        // resources; both select the folder before running the command.
                        if (folderKind == NavigatorItemKind.Images)
                        {
                            addResources.Click += async (_, _) =>
                            {
                                mainVm.SelectedNavigatorNode = node;
                                await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
                            };
                        }
                        else
                        {
                            addResources.Click += async (_, _) =>
                            {
                                mainVm.SelectedNavigatorNode = node;
                                await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
                            };
                        }
                        contextMenu.Items.Add(addResources);

                        var addFolder = new MenuItem { Header = "Add Folder…" };
                        addFolder.Click += async (_, _) =>
                        {
                            mainVm.SelectedNavigatorNode = node;
                            await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
                        };
                        contextMenu.Items.Add(addFolder);

                        var rename = new MenuItem { Header = "Rename" };
                        rename.Click += (_, _) => mainVm.RenameNavigatorFolder(node);
                        // Rename and delete need CanModifyOrganisation and a folder other than the
                        // project default.
                        rename.IsEnabled = node.CanModifyOrganisation && !isProjectDefaultFolder;
                        contextMenu.Items.Add(rename);

                        var delete = new MenuItem { Header = "Delete" };
                        delete.Click += (_, _) => mainVm.DeleteNavigatorFolder(node);
                        delete.IsEnabled = node.CanModifyOrganisation && !isProjectDefaultFolder;
                        contextMenu.Items.Add(delete);
                    }
                    else
                    {
                        var vm = mainVm;
                        var targetNode = node;

                        // Each creation item selects targetNode before running its action; every
                        // command here is executed with a null parameter.
                        void AddItem(string header, Action action)
                        {
                            var item = new MenuItem { Header = header };
                            item.Click += (_, _) =>
                            {
                                mainVm.SelectedNavigatorNode = targetNode;
                                action();
                            };
                            contextMenu.Items.Add(item);
                        }

                        AddItem("Create Class", () => mainVm.AddClassCommand.Execute(null));
                        AddItem("Create Container", () => mainVm.AddContainerCommand.Execute(null));
                        AddItem("Create Enumeration", () => mainVm.AddEnumerationSourceCommand.Execute(null));
                        AddItem("Create Web Request Handler", () => mainVm.AddWebRequestHandlerCommand.Execute(null));
                        AddItem("Create Interface", () => mainVm.AddInterfaceCommand.Execute(null));
                        AddItem("Create Menu Bar", () => mainVm.AddMenuBarCommand.Execute(null));
                        AddItem("Create Module", () => mainVm.AddModuleCommand.Execute(null));
                        AddItem("Create Toolbar", () => mainVm.AddToolbarCommand.Execute(null));
                        AddItem("Create Mobile Page", () => mainVm.AddMobilePageCommand.Execute(null));
                        AddItem("Create Navigation Bar", () => mainVm.AddNavigationBarCommand.Execute(null));
                        AddItem("Create Web Container", () => mainVm.AddWebContainerCommand.Execute(null));
                        AddItem("Create Web Page", () => mainVm.AddWebPageCommand.Execute(null));
                        AddItem("Create Window", () => mainVm.AddWindowCommand.Execute(null));

                        // Only the items built through this helper turn off for a read-only
                        // solution; create, import, edit and delete stay enabled.
                        void AddThemeCommand(string label, Action action)
                        {
                            var item = new MenuItem { Header = label, IsEnabled = !vm.IsSolutionReadOnly };
                            item.Click += (_, _) => action();
                            contextMenu.Items.Add(item);
                        }

                        void AddThemeMenuItems(TelsarenProject themeProject, string themeId)
                        {
                            var createMenu = new MenuItem { Header = "Create Theme..." };
                            createMenu.Click += async (_, _) => await vm.CreateApplicationThemeAsync(themeProject);
                            contextMenu.Items.Add(createMenu);

                            var importMenu = new MenuItem { Header = "Import Theme..." };
                            importMenu.Click += async (_, _) => await ThemeEditorView.ImportAsync(this, vm, themeProject);
                            contextMenu.Items.Add(importMenu);

                            // When the project has no active theme the id passed in is empty and
                            // only Create and Import are added.
                            if (!string.IsNullOrWhiteSpace(themeId))
                            {
                                var edit = new MenuItem { Header = "Edit Theme" };
                                edit.Click += (_, _) => vm.OpenApplicationTheme(themeProject, themeId);
                                contextMenu.Items.Add(edit);

                                AddThemeCommand("Set as Default", () => vm.SetDefaultApplicationTheme(themeProject, themeId));

                                contextMenu.Items.Add(new Separator());
                                AddThemeCommand("Duplicate", () => vm.DuplicateApplicationTheme(themeProject, themeId));

                                var delete = new MenuItem { Header = "Delete" };
                                delete.Click += async (_, _) => await ThemeEditorView.ConfirmDeleteAsync(this, vm, themeProject, themeId);
                                contextMenu.Items.Add(delete);
                            }
                        }

                        var nodeProject = node?.Project;
                        // Theme items are skipped for theme nodes and for nodes without a project.
                        if (nodeProject is not null && node!.NodeKind != NavigatorNodeKind.Theme)
                        {
                            AddThemeMenuItems(nodeProject, nodeProject.ActiveApplicationTheme?.Id ?? "");
                        }

                        var nodeSolution = node?.Solution ?? mainVm.CurrentSolution;
                        // These sets are read only inside the scripts loop, which runs only when
                        // the block below has filled them.
                        HashSet<string> solutionScriptPaths = default!;
                        HashSet<string> scriptPaths = default!;
                        List<SolutionIdeScript> scripts = [];
                        if (mainVm.CurrentSolution is not null && nodeSolution is not null)
                        {
                            // Solution IDE script paths decide which of the node solution's
                            // scripts are listed; the buildable project script paths, compared
                            // ignoring case, mark which of them need a build.
                            solutionScriptPaths = BuildableIdeScriptService.GetSolutionIdeScriptPaths(mainVm.CurrentSolution.SolutionPath);
                            scriptPaths = BuildableIdeScriptService.GetBuildableProjectScriptPaths(mainVm.CurrentSolution).ToHashSet(StringComparer.OrdinalIgnoreCase);
                            scripts = nodeSolution.SolutionIdeScripts.Where(script => solutionScriptPaths.Contains(NormalisePath(nodeSolution, script.FilePath))).ToList();
                        }

                        if (scripts.Count > 0)
                        {
                            var scriptsItem = new MenuItem { Header = "Scripts" };
                            contextMenu.Items.Add(scriptsItem);
                            foreach (var script in scripts)
                            {
                                var needsBuild = scriptPaths.Contains(NormalisePath(nodeSolution!, script.FilePath));
                                // A script is enabled when the clicked node belongs to a project
                                // or the script needs a build, and is shown disabled otherwise.
                                var scriptItem = new MenuItem
                                {
                                    Header = needsBuild
                                        ? $"{script.Name} (Solution, needs build)"
                                        : $"{script.Name} (Solution)",
                                    Tag = script,
                                    IsEnabled = nodeProject is not null || needsBuild
                                };

                                var run = new MenuItem { Header = "Run" };
                                // Run only opens the script in a tab; Execute and Debug open it
                                // and then start the tab's run or debug command when a tab comes
                                // back.
                                run.Click += (_, _) => mainVm.OpenSolutionIdeScript(script);
                                scriptItem.Items.Add(run);

                                var execute = new MenuItem { Header = "Execute" };
                                execute.Click += async (_, _) =>
                                {
                                    var tab = mainVm.OpenSolutionIdeScript(script);
                                    if (tab is not null)
                                    {
                                        await tab.RunCommand.ExecuteAsync(null);
                                    }
                                };
                                scriptItem.Items.Add(execute);

                                var debug = new MenuItem { Header = "Debug" };
                                debug.Click += async (_, _) =>
                                {
                                    var tab = mainVm.OpenSolutionIdeScript(script);
                                    if (tab is not null)
                                    {
                                        await tab.DebugCommand.ExecuteAsync(null);
                                    }
                                };
                                scriptItem.Items.Add(debug);

                                var export = new MenuItem { Header = "Export Script" };
                                // Export and rename need the top level to be MainWindow and do
                                // nothing otherwise.
                                export.Click += async (_, _) =>
                                {
                                    if (TopLevel.GetTopLevel(this) is MainWindow window)
                                    {
                                        var tab = mainVm.OpenSolutionIdeScript(script);
                                        if (tab is not null)
                                        {
                                            await window.ExportSolutionIdeScriptAsync(mainVm, tab);
                                        }
                                    }
                                };
                                scriptItem.Items.Add(export);

                                var rename = new MenuItem { Header = "Rename Script" };
                                rename.Click += async (_, _) =>
                                {
                                    if (TopLevel.GetTopLevel(this) is MainWindow window)
                                    {
                                        await window.RenameSolutionIdeScriptAsync(mainVm, script);
                                    }
                                };
                                scriptItem.Items.Add(rename);

                                scriptsItem.Items.Add(scriptItem);
                            }
                        }
                    }
                }

                // After the first matching control fills the menu the walk stops, so ancestors
                // never add items.
                break;
            }

            source = source.Parent as Control;
        }
    }
}
