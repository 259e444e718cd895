/*
 * Builds the right-click menus for items in the navigator list. Each Apply method creates a new
 * ContextMenu, fills it based on the node's kind, the project or the theme id, and assigns it to
 * the ListBoxItem. Click handlers mostly forward to MainWindowViewModel commands and methods. Some
 * handlers open modal dialogs owned by the window that hosts this view. Many handlers set
 * mainVm.SelectedNavigatorNode to the clicked node before running a command with a null parameter,
 * so the command runs while that node is selected. Enabled states, optional entries and some
 * headers are worked out once, when the menu is built, from the state at that moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    /// <summary>
    /// Wraps an Action as a Click handler. The sender and event arguments are thrown away, so the
    /// action cannot tell which menu item raised it.
    /// </summary>
    private static MenuItem CreateMenuItem(string header, Action action)
    {
        var menuItem = new MenuItem { Header = header };
        menuItem.Click += (_, _) => action();
        return menuItem;
    }

    /// <summary>
    /// Builds the menu for dependency, solution, plugin and folder nodes by switching on node.Kind.
    /// Kinds without a case add nothing. A Localisation entry is then appended when
    /// localisationProject is given. The menu is assigned only if it ended up with at least one
    /// entry. Otherwise item.ContextMenu keeps whatever value it already had.
    /// </summary>
    private void ApplyDependencyContextMenu(
        ListBoxItem item,
        MainWindowViewModel mainVm,
        NavigatorNodeViewModel node,
        TelsarenProject? localisationProject)
    {
        var menu = new ContextMenu();

        switch (node.Kind)
        {
            case NavigatorKind.Dependencies:
            {
                var addReferenceItem = new MenuItem { Header = "Add Reference…" };
                addReferenceItem.Click += async (_, _) =>
                {
                    // PickPluginPackageAsync is only reachable through MainWindow, so a click does
                    // nothing when the hosting top level is some other type. The third argument is
                    // true exactly when this Dependencies node has no project.
                    if (TopLevel.GetTopLevel(this) is MainWindow window)
                        await window.PickPluginPackageAsync(mainVm, node.Project, node.Project is null);
                };
                menu.Items.Add(addReferenceItem);
                var pluginLibraryItem = new MenuItem { Header = "Plugin Library…" };
                pluginLibraryItem.Click += async (_, _) =>
                {
                    // The plugin library dialog only needs a plain Window as its owner. It gets
                    // the same project and the same "no project" flag as Add Reference.
                    if (TopLevel.GetTopLevel(this) is Window window)
                        await new PluginLibraryWindow(mainVm, node.Project, node.Project is null).ShowDialog(window);
                };
                menu.Items.Add(pluginLibraryItem);
                break;
            }

            case NavigatorKind.Solution:
            {
                var renameSolutionItem = new MenuItem { Header = "Rename Solution…" };
                // Rename receives the solution node itself, while Add Project runs with a null
                // parameter.
                renameSolutionItem.Click += (_, _) => mainVm.RenameSolutionCommand.Execute(node);
                menu.Items.Add(renameSolutionItem);
                var addProjectItem = new MenuItem { Header = "Add Project…" };
                addProjectItem.Click += (_, _) => mainVm.AddProjectCommand.Execute(null);
                menu.Items.Add(addProjectItem);
                menu.Items.Add(new Separator());
                var printSolutionItem = new MenuItem { Header = "Print Source…" };
                // Solution scope passes null for the file list, unlike the Source case in
                // ApplyFolderContextMenu, which passes a one-element array holding the node's
                // file.
                printSolutionItem.Click += (_, _) => PrintSourceWindow.Show(mainVm, SourcePrintScope.Solution, null);
                menu.Items.Add(printSolutionItem);
                break;
            }

            case NavigatorKind.SharedCode:
            {
                var addSharedReferenceItem = new MenuItem { Header = "Add Reference…" };
                addSharedReferenceItem.Click += async (_, _) =>
                {
                    if (TopLevel.GetTopLevel(this) is MainWindow window)
                        await window.PickPluginPackageAsync(mainVm, null, true);
                };
                menu.Items.Add(addSharedReferenceItem);
                break;
            }

            case NavigatorKind.PluginPackage:
            {
                // A null PluginId becomes an empty string. The id is captured once when the menu
                // is built, and all three handlers below use that same value.
                var id = node.PluginId ?? string.Empty;
                var detailsItem = new MenuItem { Header = "Details…" };
                detailsItem.Click += async (_, _) =>
                {
                    if (TopLevel.GetTopLevel(this) is not Window window)
                        return;

                    // Looks the package up by id in the current solution's plugin lock. If there
                    // is no solution or no matching package, Details returns without showing
                    // anything.
                    var package = mainVm.CurrentSolution?.PluginState.Lock.Packages
                        .FirstOrDefault(lockPackage => lockPackage.PackageId.Value == id);
                    if (package is null)
                        return;

                    // The version-switch options are computed before the details dialog opens, so
                    // the dialog is told whether any exist (Count > 0). Only a true dialog result
                    // goes on to OfferAsync, and it reuses the same list.
                    var switchOptions = mainVm.GetPluginVersionSwitchOptions(id, node.Project, true);
                    if (await new PluginDetailsWindow(mainVm, package, switchOptions.Count > 0).ShowDialog<bool>(window))
                        await PluginVersionSwitchWindow.OfferAsync(window, mainVm, switchOptions);
                };
                menu.Items.Add(detailsItem);
                // Enabled only when the node belongs to a project and the compile tool is
                // installed for that project. A plugin listed under shared code has a null
                // project, so this entry is always disabled there.
                var changeVersionItem = new MenuItem
                {
                    Header = "Change Version…",
                    IsEnabled = node.Project is { } && mainVm.IsToolInstalled(node.Project, Telsaren.Tooling.TelsarenToolKind.Compile)
                };
                changeVersionItem.Click += async (_, _) =>
                {
                    if (TopLevel.GetTopLevel(this) is not Window window)
                        return;

                    // Unlike Details, this entry asks for fresh options at click time instead of
                    // reusing a list built earlier.
                    await PluginVersionSwitchWindow.OfferAsync(window, mainVm, mainVm.GetPluginVersionSwitchOptions(id, node.Project, true));
                };
                menu.Items.Add(changeVersionItem);
                menu.Items.Add(new Separator());
                var removeReferenceItem = new MenuItem { Header = "Remove Reference" };
                removeReferenceItem.Click += async (_, _) =>
                {
                    if (TopLevel.GetTopLevel(this) is not Window window)
                        return;

                    // Confirms the removal first. The dialog result is nullable, and anything
                    // other than Primary, including null, stops the removal.
                    var choice = await new PluginDecisionWindow(
                        "Remove Plugin Reference",
                        $"Remove {id} from {node.Project?.Name ?? "Shared Code"}? " + "This change is undoable and will be saved with the solution.",
                        "Remove",
                        null,
                        null,
                        false).ShowDialog<PluginImportChoice?>(window);
                    if (choice != PluginImportChoice.Primary)
                        return;

                    // First tries a normal removal (false as the last argument). If the view model
                    // reports that another project still compiles against the plugin, the user is
                    // asked again, and the removal is retried with true.
                    try
                    {
                        mainVm.RemovePluginReference(node.Project, PackageId.Parse(id), false);
                    }
                    catch (PluginCompileConflictException conflict)
                    {
                        // The second prompt shows the name of the project that still uses the
                        // plugin, and passes the conflict's error messages, joined with newlines,
                        // as the dialog's detail text.
                        choice = await new PluginDecisionWindow(
                            "Plugin Still in Use",
                            $"Project '{conflict.ProjectName}' still uses {id}. Removing it now will " +
                            "introduce compile errors in that project. You can undo this removal or fix the project code afterwards.\n\nRemove it anyway?",
                            "Remove Anyway",
                            null,
                            string.Join("\n", conflict.Errors),
                            false).ShowDialog<PluginImportChoice?>(window);
                        if (choice != PluginImportChoice.Primary)
                            return;

                        // This inner try is needed because an exception thrown inside a catch
                        // block is not handled by the catch (Exception) clause beside it. Without
                        // it, a failed forced removal would escape the async handler.
                        try
                        {
                            mainVm.RemovePluginReference(node.Project, PackageId.Parse(id), true);
                        }
                        catch (Exception forcedRemovalException)
                        {
                            await new PluginDecisionWindow("Plugin Removal Failed", forcedRemovalException.Message, "Close", null, null, false)
                                .ShowDialog<PluginImportChoice?>(window);
                        }
                    }
                    catch (Exception removalException)
                    {
                        // Handles any failure of the first removal attempt other than a compile
                        // conflict. The exception message is shown in a dialog with a single Close
                        // button.
                        await new PluginDecisionWindow("Plugin Removal Failed", removalException.Message, "Close", null, null, false)
                            .ShowDialog<PluginImportChoice?>(window);
                    }
                };
                menu.Items.Add(removeReferenceItem);
                break;
            }

            case NavigatorKind.PluginProvides:
                // This entry is driven by Command rather than Click. Its parameter is the node's
                // PluginNode, not the navigator node.
                menu.Items.Add(new MenuItem
                {
                    Header = "Details…",
                    Command = mainVm.OpenPluginCommand,
                    CommandParameter = node.PluginNode
                });
                break;

            case NavigatorKind.PluginLibraryOption:
                // Reveal is offered only when the dependency has a solution path. Without one,
                // this kind adds no entries, and the menu stays empty unless a Localisation entry
                // follows.
                if (node.Dependency?.SolutionPath is { } solutionPath)
                {
                    var revealItem = new MenuItem { Header = "Reveal in Explorer" };
                    revealItem.Click += (_, _) => MainWindowViewModel.RevealInExplorer(solutionPath);
                    menu.Items.Add(revealItem);
                }
                break;

            case NavigatorKind.PluginAsset:
                // Export receives the navigator node itself as its command parameter.
                menu.Items.Add(new MenuItem
                {
                    Header = "Export As…",
                    Command = mainVm.ExportPluginAssetCommand,
                    CommandParameter = node
                });
                break;

            case NavigatorKind.Folder:
            {
                var runFolderTestsItem = new MenuItem { Header = "Run Tests" };
                // Running tests on a folder awaits the view model's test run for this node.
                runFolderTestsItem.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node);
                menu.Items.Add(runFolderTestsItem);
                menu.Items.Add(new Separator());
                var renameFolderItem = new MenuItem { Header = "Rename Folder" };
                renameFolderItem.Click += (_, _) => mainVm.RenameNavigatorFolder(node);
                menu.Items.Add(renameFolderItem);
                var deleteFolderItem = new MenuItem { Header = "Delete Folder" };
                deleteFolderItem.Click += (_, _) => mainVm.DeleteNavigatorFolder(node);
                menu.Items.Add(deleteFolderItem);
                break;
            }
        }

        // Appended after whichever kind-specific entries were added. The separator is added only
        // when earlier entries exist, so the menu never starts with a separator.
        if (localisationProject is not null)
        {
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());

            // Enabled only for a desktop project when neither the project nor the solution is
            // read-only.
            var localisationItem = new MenuItem
            {
                Header = "Localisation...",
                IsEnabled = localisationProject.TargetPlatform == BuildTargetPlatform.Desktop && !localisationProject.IsReadOnly && !mainVm.IsSolutionReadOnly
            };
            localisationItem.Click += (_, _) => mainVm.OpenLocalisation(localisationProject, false);
            menu.Items.Add(localisationItem);
        }

        if (menu.Items.Count > 0)
            item.ContextMenu = menu;
    }

    /// <summary>
    /// Builds a fixed list of thirteen "Add" entries and always assigns the menu. The local AddItem
    /// helper selects this node before each action, so every command, which receives null, runs
    /// with this node as SelectedNavigatorNode.
    /// </summary>
    private void ApplyCustomWidgetContextMenu(ListBoxItem item, MainWindowViewModel mainVm, NavigatorNodeViewModel node)
    {
        var menu = new ContextMenu();

        void AddItem(string header, Action action)
        {
            var menuItem = new MenuItem { Header = header };
            menuItem.Click += (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                action();
            };
            menu.Items.Add(menuItem);
        }

        AddItem("Add Class", () => mainVm.AddClassCommand.Execute(null));
        AddItem("Add Container", () => mainVm.AddContainerCommand.Execute(null));
        AddItem("Add Enumeration", () => mainVm.AddEnumerationSourceCommand.Execute(null));
        AddItem("Add Web Request Handler", () => mainVm.AddWebRequestHandlerCommand.Execute(null));
        AddItem("Add Interface", () => mainVm.AddInterfaceCommand.Execute(null));
        AddItem("Add Menu Bar", () => mainVm.AddMenuBarCommand.Execute(null));
        AddItem("Add Module", () => mainVm.AddModuleCommand.Execute(null));
        AddItem("Add Toolbar", () => mainVm.AddToolbarCommand.Execute(null));
        AddItem("Add Mobile Page", () => mainVm.AddMobilePageCommand.Execute(null));
        AddItem("Add Navigation Bar", () => mainVm.AddNavigationBarCommand.Execute(null));
        AddItem("Add Web Container", () => mainVm.AddWebContainerCommand.Execute(null));
        AddItem("Add Web Page", () => mainVm.AddWebPageCommand.Execute(null));
        AddItem("Add Window", () => mainVm.AddWindowCommand.Execute(null));

        item.ContextMenu = menu;
    }

    /// <summary>
    /// Builds the menu for a project node. The navigator node is read from the item's DataContext
    /// and may be null. It is used only as the parameter for Rename Project, while the other
    /// entries work with project directly.
    /// </summary>
    private void ApplyProjectContextMenu(
        ListBoxItem item,
        MainWindowViewModel mainVm,
        TelsarenProject project)
    {
        var menu = new ContextMenu();
        var node = item.DataContext as NavigatorNodeViewModel;

        // Plugin library projects get package create and import entries first. These are enabled
        // by the compile-tool check that takes no project, unlike the project-specific check used
        // for Change Version.
        if (project.Kind == ProjectKind.PluginLibrary)
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Create Telsaren Package…",
                Command = mainVm.CreateLibraryTelsarenPluginCommand,
                IsEnabled = mainVm.IsToolInstalled(Telsaren.Tooling.TelsarenToolKind.Compile)
            });
            menu.Items.Add(new MenuItem
            {
                Header = "Import Telsaren Package…",
                Command = mainVm.ImportLibraryTelsarenPluginCommand,
                IsEnabled = mainVm.IsToolInstalled(Telsaren.Tooling.TelsarenToolKind.Compile)
            });
            menu.Items.Add(new Separator());
        }

        var activeProjectItem = new MenuItem { Header = "Make Active Project" };
        activeProjectItem.Click += (_, _) => mainVm.SetActiveProjectCommand.Execute(project);
        menu.Items.Add(activeProjectItem);
        var addReferenceItem = new MenuItem { Header = "Add Reference…" };
        addReferenceItem.Click += async (_, _) =>
        {
            // Adds a reference to this specific project, so the third argument is always false
            // here.
            if (TopLevel.GetTopLevel(this) is MainWindow window)
                await window.PickPluginPackageAsync(mainVm, project, false);
        };
        menu.Items.Add(addReferenceItem);
        var localisationItem = new MenuItem { Header = "Localisation…" };
        localisationItem.Click += (_, _) => mainVm.OpenLocalisation(project, false);
        menu.Items.Add(localisationItem);
        // Configure Profiles and Navigation are only enabled for mobile projects when neither the
        // solution nor the project is read-only.
        menu.Items.Add(new MenuItem
        {
            Header = "Configure Profiles…",
            Command = mainVm.OpenMobileAppManifestCommand,
            CommandParameter = project,
            IsEnabled = project.TargetPlatform == BuildTargetPlatform.Mobile && !mainVm.IsSolutionReadOnly && !project.IsReadOnly
        });
        var mobileNavigationItem = new MenuItem
        {
            Header = "Navigation…",
            IsEnabled = project.TargetPlatform == BuildTargetPlatform.Mobile && !mainVm.IsSolutionReadOnly && !project.IsReadOnly
        };
        mobileNavigationItem.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is Window window)
                await new MobileNavigationWindow(mainVm, project).ShowDialog(window);
        };
        menu.Items.Add(mobileNavigationItem);
        // Duplicate requires a mobile project and a writable solution, but unlike the two entries
        // above it does not check whether the project itself is read-only.
        var duplicateProjectItem = new MenuItem
        {
            Header = "Duplicate Project",
            IsEnabled = project.TargetPlatform == BuildTargetPlatform.Mobile && !mainVm.IsSolutionReadOnly
        };
        duplicateProjectItem.Click += (_, _) => mainVm.DuplicateMobileProject(project);
        menu.Items.Add(duplicateProjectItem);
        var renameProjectItem = new MenuItem { Header = "Rename Project…" };
        renameProjectItem.Click += (_, _) => mainVm.RenameProjectCommand.Execute(node);
        menu.Items.Add(renameProjectItem);
        // Delete is enabled only when IsMainProject is false.
        var deleteProjectItem = new MenuItem
        {
            Header = "Delete Project",
            IsEnabled = project.IsMainProject == false
        };
        deleteProjectItem.Click += async (_, _) => await mainVm.DeleteProjectCommand.ExecuteAsync(project);
        menu.Items.Add(deleteProjectItem);

        item.ContextMenu = menu;
    }

    /// <summary>
    /// Menu for unit-test nodes. Add selects the node and then runs the command with null, while
    /// Run hands the node straight to the test runner.
    /// </summary>
    private void ApplyUnitTestContextMenu(
        ListBoxItem item,
        MainWindowViewModel mainVm,
        NavigatorNodeViewModel node)
    {
        var menu = new ContextMenu();

        var addTestItem = new MenuItem { Header = "Add Unit Test" };
        addTestItem.Click += (_, _) =>
        {
            mainVm.SelectedNavigatorNode = node;
            mainVm.AddUnitTestCommand.Execute(null);
        };
        menu.Items.Add(addTestItem);
        menu.Items.Add(new Separator());

        var runItem = new MenuItem { Header = "Run" };
        runItem.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node);
        menu.Items.Add(runItem);
        item.ContextMenu = menu;
    }

    /// <summary>
    /// When id is null, the node stands for the theme list of project and offers creating or
    /// importing a theme. Otherwise the entries act on the theme with that id.
    /// </summary>
    private void ApplyThemeContextMenu(
        ListBoxItem item,
        MainWindowViewModel vm,
        TelsarenProject project,
        string? id)
    {
        var menu = new ContextMenu();

        // Entries built by this helper are disabled while the solution is read-only. Open is added
        // separately, so it stays enabled even then.
        void AddItem(string label, Action action)
        {
            var menuItem = new MenuItem { Header = label, IsEnabled = !vm.IsSolutionReadOnly };
            menuItem.Click += (_, _) => action();
            menu.Items.Add(menuItem);
        }

        if (id is null)
        {
            var createThemeItem = new MenuItem { Header = "New Theme…", IsEnabled = !vm.IsSolutionReadOnly };
            createThemeItem.Click += async (_, _) => await vm.CreateApplicationThemeAsync(project);
            menu.Items.Add(createThemeItem);
            var importThemeItem = new MenuItem { Header = "Import Theme…", IsEnabled = !vm.IsSolutionReadOnly };
            // Import and the later delete confirmation are given this view, along with the view
            // model and project.
            importThemeItem.Click += async (_, _) => await ThemeEditorView.ImportAsync(this, vm, project);
            menu.Items.Add(importThemeItem);
        }
        else
        {
            var openThemeItem = new MenuItem { Header = "Open" };
            openThemeItem.Click += (_, _) => vm.OpenApplicationTheme(project, id);
            menu.Items.Add(openThemeItem);
            // Set as Default and Duplicate both pass the same captured project and id to the view
            // model.
            AddItem("Set as Default", () => vm.SetDefaultApplicationTheme(project, id));
            AddItem("Duplicate", () => vm.DuplicateApplicationTheme(project, id));
            menu.Items.Add(new Separator());
            var deleteThemeItem = new MenuItem { Header = "Delete…", IsEnabled = !vm.IsSolutionReadOnly };
            deleteThemeItem.Click += async (_, _) => await ThemeEditorView.ConfirmDeleteAsync(this, vm, project, id);
            menu.Items.Add(deleteThemeItem);
        }

        item.ContextMenu = menu;
    }

    /// <summary>
    /// Chooses one of five menus for Source, PluginResource, Resource, Assets and Image nodes. Each
    /// of the first four returns early once its menu is assigned. For any other kind the method
    /// sets nothing.
    /// </summary>
    private void ApplyFolderContextMenu(
        ListBoxItem item,
        MainWindowViewModel mainVm,
        NavigatorNodeViewModel node)
    {
        if (node.Kind == NavigatorKind.Source)
        {
            var sourceMenu = new ContextMenu();
            var sourcePrintItem = new MenuItem { Header = "Print Source…" };
            // Prints only this node's source file, passed as a one-element collection.
            sourcePrintItem.Click += (_, _) => PrintSourceWindow.Show(mainVm, SourcePrintScope.SourceFile, [node.SourceFile]);
            sourceMenu.Items.Add(sourcePrintItem);
            var sourceOpenItem = new MenuItem { Header = "Open in Code Editor" };
            sourceOpenItem.Click += (_, _) =>
            {
                // Reads the source file at click time, then posts the open to the UI dispatcher at
                // Background priority, so it runs later instead of inside the Click handler.
                var sourceFile = node.SourceFile;
                Dispatcher.UIThread.Post(() => mainVm.OpenFileCommand.Execute(sourceFile), DispatcherPriority.Background);
            };
            sourceMenu.Items.Add(sourceOpenItem);
            var sourceGenerateStubsItem = new MenuItem { Header = "Generate Implementation Stubs" };
            sourceGenerateStubsItem.Click += async (_, _) => await mainVm.GenerateInterfaceMembersAsync(node.SourceFile);
            sourceMenu.Items.Add(sourceGenerateStubsItem);
            // Whether this entry appears is decided when the menu is built, not re-checked when
            // the menu opens.
            if (mainVm.CanSetDefaultWebPage(node))
            {
                var sourceDefaultWebPageItem = new MenuItem { Header = "Set as Web Projects Default Page..." };
                sourceDefaultWebPageItem.Click += (_, _) => mainVm.SetDefaultWebPage(node);
                sourceMenu.Items.Add(sourceDefaultWebPageItem);
            }
            // Selects the node before adding the test, the same order used by the unit-test menu.
            var sourceAddUnitTestItem = new MenuItem { Header = "Add Unit Test" };
            sourceAddUnitTestItem.Click += (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                mainVm.AddUnitTestCommand.Execute(null);
            };
            sourceMenu.Items.Add(sourceAddUnitTestItem);
            var sourceRunTestsItem = new MenuItem { Header = "Run Tests" };
            sourceRunTestsItem.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node);
            sourceMenu.Items.Add(sourceRunTestsItem);
            var sourceBackgroundTestsItem = new MenuItem { Header = "Run Tests in Background" };
            // Differs from "Run Tests" only by passing showNativeWindowsInForeground as false.
            sourceBackgroundTestsItem.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node, showNativeWindowsInForeground: false);
            sourceMenu.Items.Add(sourceBackgroundTestsItem);
            // Each conversion entry is added only if the view model says this file can move to
            // that build scope.
            if (mainVm.CanConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Shared))
            {
                sourceMenu.Items.Add(new Separator());
                var convertShared = new MenuItem { Header = "Convert to Shared Code" };
                convertShared.Click += (_, _) =>
                    mainVm.ConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Shared);
                sourceMenu.Items.Add(convertShared);
            }
            if (mainVm.CanConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Design))
            {
                var convertDesign = new MenuItem { Header = "Convert to Designer" };
                convertDesign.Click += (_, _) =>
                    mainVm.ConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Design);
                sourceMenu.Items.Add(convertDesign);
            }
            sourceMenu.Items.Add(new Separator());
            var editInspectorBehaviourItem = new MenuItem { Header = "Edit Inspector Behaviour" };
            // The node is selected before the async edit starts, so the selection is already in
            // place when the edit begins.
            editInspectorBehaviourItem.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.EditInspectorBehaviourAsync(node);
            };
            sourceMenu.Items.Add(editInspectorBehaviourItem);
            // The header is fixed from IsAvailableInDesigner when the menu is built. After a
            // toggle it stays as it was until the menu is built again.
            var toggleAvailableInDesignerItem = new MenuItem { Header = node.IsAvailableInDesigner ? "Make Unavailable in Designer (Experimental)" : "Make Available in Designer (Experimental)" };
            toggleAvailableInDesignerItem.Click += (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                mainVm.ToggleAvailableInDesigner(node);
            };
            sourceMenu.Items.Add(toggleAvailableInDesignerItem);
            sourceMenu.Items.Add(new Separator());
            // Delete, Duplicate and Rename each pass the node straight to the view model without
            // changing the selection.
            var sourceDeleteItem = new MenuItem { Header = "Delete" };
            sourceDeleteItem.Click += (_, _) => mainVm.DeleteNavigatorItem(node);
            sourceMenu.Items.Add(sourceDeleteItem);
            var sourceDuplicateItem = new MenuItem { Header = "Duplicate" };
            sourceDuplicateItem.Click += (_, _) => mainVm.DuplicateNavigatorItem(node);
            sourceMenu.Items.Add(sourceDuplicateItem);
            var sourceRenameItem = new MenuItem { Header = "Rename" };
            sourceRenameItem.Click += (_, _) => mainVm.RenameNavigatorItem(node);
            sourceMenu.Items.Add(sourceRenameItem);
            item.ContextMenu = sourceMenu;
            return;
        }

        // Plugin resources get the same two Add entries as ordinary resources but no Rename. Here
        // Delete also selects the node before running the command.
        if (node.Kind == NavigatorKind.PluginResource)
        {
            var pluginResourceMenu = new ContextMenu();
            var addPluginResources = new MenuItem { Header = "Add Resources" };
            addPluginResources.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
            };
            var addPluginResourceFolder = new MenuItem { Header = "Add New Folder" };
            addPluginResourceFolder.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
            };
            var deletePluginResource = new MenuItem { Header = "Delete" };
            deletePluginResource.Click += (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                mainVm.DeleteProjectResourceCommand.Execute(node);
            };
            pluginResourceMenu.Items.Add(addPluginResources);
            pluginResourceMenu.Items.Add(addPluginResourceFolder);
            pluginResourceMenu.Items.Add(new Separator());
            pluginResourceMenu.Items.Add(deletePluginResource);
            item.ContextMenu = pluginResourceMenu;
            return;
        }

        if (node.Kind == NavigatorKind.Resource)
        {
            var resourceMenu = new ContextMenu();
            var addRegular = new MenuItem { Header = "Add Resources" };
            // Both Add commands run with null after selecting the node. Rename and Delete below
            // take the node as their parameter and leave the selection alone.
            addRegular.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
            };
            var addRegularFolder = new MenuItem { Header = "Add New Folder" };
            addRegularFolder.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
            };
            var renameItem = new MenuItem { Header = "Rename" };
            renameItem.Click += (_, _) =>
            {
                mainVm.RenameProjectResourceCommand.Execute(node);
            };
            var deleteItem = new MenuItem { Header = "Delete" };
            deleteItem.Click += (_, _) =>
            {
                mainVm.DeleteProjectResourceCommand.Execute(node);
            };
            resourceMenu.Items.Add(addRegular);
            resourceMenu.Items.Add(addRegularFolder);
            resourceMenu.Items.Add(new Separator());
            resourceMenu.Items.Add(renameItem);
            resourceMenu.Items.Add(deleteItem);
            item.ContextMenu = resourceMenu;
            return;
        }
        if (node.Kind == NavigatorKind.Assets)
        {
            var assetsMenu = new ContextMenu();
            // Adding images selects the node and passes null, while removing selects it and also
            // passes the node as the parameter.
            var addItem = new MenuItem { Header = "Add Images" };
            addItem.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
            };
            assetsMenu.Items.Add(addItem);
            var removeItem = new MenuItem { Header = "Remove Images" };
            removeItem.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.RemoveImageAssetsCommand.ExecuteAsync(node);
            };
            assetsMenu.Items.Add(removeItem);
            item.ContextMenu = assetsMenu;
            return;
        }

        // This is the last case, so it needs no early return.
        if (node.Kind == NavigatorKind.Image)
        {
            var imageMenu = new ContextMenu();
            var openItem = new MenuItem { Header = "Open Preview" };
            openItem.Click += (_, _) =>
            {
                mainVm.PreviewImageCommand.Execute(node);
            };
            var addVariantItem = new MenuItem { Header = "Add Image Variant" };
            // Adding a variant reuses the same add-images command as the Assets menu, with this
            // image node selected.
            addVariantItem.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
            };
            var replaceVariantsItem = new MenuItem { Header = "Add or Replace Image Variants..." };
            // Add or Replace Variants receives the image node directly and does not change the
            // selection.
            replaceVariantsItem.Click += async (_, _) =>
                {
                    await mainVm.AddOrReplaceImageAssetVariantsCommand.ExecuteAsync(node);
                };
            var renameItem = new MenuItem { Header = "Rename" };
            renameItem.Click += (_, _) =>
            {
                mainVm.RenameImageAssetCommand.Execute(node);
            };
            var deleteItem = new MenuItem { Header = "Delete" };
            deleteItem.Click += (_, _) =>
            {
                mainVm.DeleteImageAssetCommand.Execute(node);
            };
            // The entries are added in this order: preview, the two variant actions, a separator,
            // then Rename and Delete.
            imageMenu.Items.Add(openItem);
            imageMenu.Items.Add(addVariantItem);
            imageMenu.Items.Add(replaceVariantsItem);
            imageMenu.Items.Add(new Separator());
            imageMenu.Items.Add(renameItem);
            imageMenu.Items.Add(deleteItem);
            item.ContextMenu = imageMenu;
        }
    }
}
