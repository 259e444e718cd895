/*
 * Builds the right-click menus for Navigator tree nodes: project nodes, plugin package leaves and
 * source files. Each builder appends MenuItems and Separators to a ContextMenu it is given. It
 * checks node fields and view-model flags to decide which entries appear and which are enabled.
 * Click handlers forward to MainWindowViewModel commands and methods. Many of them first set
 * SelectedNavigatorNode to the clicked node and then execute a command with a null parameter.
 * Dialogs and the clipboard get the hosting TopLevel from this view when the click happens, not
 * when the menu is built.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Context-menu builders for the Navigator tab.
/// </summary>
public partial class NavigatorTabView
{
    /// <summary>
    /// Fills the menu for a project node and adds nothing when the node has no Project. Entries
    /// always come in this order: an optional "Set as Current", then folder and insert items,
    /// Desktop theme items, asset imports, plugin package, tests, paste, localisation, Mobile-only
    /// items, rename and delete.
    /// </summary>
    internal void AddProjectContextMenuItems(ContextMenu menu, MainWindowViewModel vm, NavigatorNodeViewModel node)
    {
        var project = node.Project;
        if (project is null) return;

        // This is an identity check, so the entry appears for every project except the exact
        // instance that is already active.
        if (!ReferenceEquals(vm.ActiveProject, project))
        {
            var setCurrent = new MenuItem { Header = "Set as Current Project" };
            setCurrent.Click += (_, _) => vm.SetActiveProjectCommand.Execute(project);
            menu.Items.Add(setCurrent);
            menu.Items.Add(new Separator());
        }

        AddNewFolderMenuItem(menu, vm, node);
        AddInsertMenuItems(menu, vm, node);
        menu.Items.Add(new Separator());

        if (project.Type == ProjectType.Desktop)
        {
            AddThemeMenuItems(menu, vm, project);
            menu.Items.Add(new Separator());
        }

        AddAssetImportMenuItems(menu, vm, node);
        // In a read-only solution the entry is still shown but disabled. The same rule applies to
        // Duplicate and Rename below.
        var addPluginPackage = new MenuItem
        {
            Header = "Add Plugin Package…",
            IsEnabled = !vm.IsSolutionReadOnly
        };
        addPluginPackage.Click += async (_, _) =>
        {
            // Only a MainWindow host can run the picker; under any other top level the click does
            // nothing.
            if (TopLevel.GetTopLevel(this) is MainWindow mainWindow)
                await mainWindow.PickPluginPackageAsync(vm, project);
        };
        menu.Items.Add(addPluginPackage);
        menu.Items.Add(new Separator());
        AddProjectTestMenuItems(menu, vm, node);
        menu.Items.Add(new Separator());
        menu.Items.Add(CreatePasteMenuItem(vm, node));
        menu.Items.Add(new Separator());

        var localisation = new MenuItem { Header = "Localisation..." };
        localisation.Click += (_, _) => vm.OpenLocalisation(project);
        menu.Items.Add(localisation);

        if (project.Type == ProjectType.Mobile)
        {
            var navigation = new MenuItem { Header = "Navigation..." };
            navigation.Click += async (_, _) =>
            {
                // The dialog needs an owner Window, so the click is ignored when the view is not
                // hosted in one.
                if (TopLevel.GetTopLevel(this) is not Window parentWindow) return;

                await new MobileNavigationWindow(vm, project).ShowDialog(parentWindow);
            };
            menu.Items.Add(navigation);

            // This entry is bound through Command instead of Click, so Avalonia enables or
            // disables it from the command's CanExecute.
            menu.Items.Add(new MenuItem
            {
                Header = "Mobile Setup...",
                Command = vm.OpenMobileSetupCommand
            });

            var duplicateProject = new MenuItem
            {
                Header = "Duplicate Project",
                IsEnabled = !vm.IsSolutionReadOnly
            };
            duplicateProject.Click += (_, _) => vm.DuplicateMobileProject(project);
            menu.Items.Add(duplicateProject);
        }

        var rename = new MenuItem
        {
            Header = "Rename Project",
            IsEnabled = !vm.IsSolutionReadOnly
        };
        rename.Click += (_, _) => vm.RenameProjectCommand.Execute(node);
        menu.Items.Add(rename);

        // When deleting is not allowed the entry is left out entirely rather than shown disabled.
        if (vm.CanDeleteProject)
        {
            menu.Items.Add(new Separator());
            var deleteProject = new MenuItem { Header = "Delete Project" };
            deleteProject.Click += async (_, _) => await vm.DeleteProjectCommand.ExecuteAsync(project);
            menu.Items.Add(deleteProject);
        }
    }

    /// <summary>
    /// Add Unit Test follows the read-only flag, while Run Tests stays enabled in read-only
    /// solutions.
    /// </summary>
    private static void AddProjectTestMenuItems(ContextMenu menu, MainWindowViewModel vm, NavigatorNodeViewModel node)
    {
        var addUnitTest = new MenuItem
        {
            Header = "Add Unit Test...",
            IsEnabled = !vm.IsSolutionReadOnly
        };
        addUnitTest.Click += (_, _) =>
        {
            vm.SelectedNavigatorNode = node;
            vm.AddUnitTestCommand.Execute(null);
        };
        menu.Items.Add(addUnitTest);

        var run = new MenuItem { Header = "Run Tests" };
        run.Click += async (_, _) => await vm.RunTestsForNavigatorNodeAsync(node);
        menu.Items.Add(run);
    }

    /// <summary>
    /// Each import entry selects the node before awaiting its parameterless command. None of them
    /// checks IsSolutionReadOnly here.
    /// </summary>
    internal static void AddAssetImportMenuItems(ContextMenu menu, MainWindowViewModel mainVm, NavigatorNodeViewModel node)
    {
        var imageAssets = new MenuItem { Header = "Add Image Assets..." };
        imageAssets.Click += async (_, _) =>
        {
            mainVm.SelectedNavigatorNode = node;
            await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
        };
        menu.Items.Add(imageAssets);

        var resourceFiles = new MenuItem { Header = "Add Resource Files..." };
        resourceFiles.Click += async (_, _) =>
        {
            mainVm.SelectedNavigatorNode = node;
            await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
        };
        menu.Items.Add(resourceFiles);

        var resourceFolder = new MenuItem { Header = "Add Resource Folder..." };
        resourceFolder.Click += async (_, _) =>
        {
            mainVm.SelectedNavigatorNode = node;
            await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
        };
        menu.Items.Add(resourceFolder);
    }

    /// <summary>
    /// Plugin leaves without a PluginPackageId get no entries. Details only switches the bottom
    /// panel to the PackageSource tab.
    /// </summary>
    internal void AddPluginLeafContextMenuItems(ContextMenu menu, MainWindowViewModel mainVm, NavigatorNodeViewModel node)
    {
        if (node.PluginPackageId is not { } id) return;

        var details = new MenuItem { Header = "Details…" };
        details.Click += (_, _) => SetActiveTab(MainWindow.BottomTab.PackageSource);
        menu.Items.Add(details);

        // The switch entry appears only when at least one version option comes back for this
        // package and the node's project.
        if (mainVm.GetPluginVersionSwitchOptions(id, node.Project, true).Count > 0)
        {
            var switchVersion = new MenuItem { Header = "Switch to Installed Version…" };
            switchVersion.Click += (_, _) =>
            {
                mainVm.OpenPluginVersionSwitcherCommand.Execute(
                    new PluginVersionSwitchCommandParams { PackageId = id, Project = node.Project });
                // After the switcher opens, the PackageSource tab is brought forward as well.
                SetActiveTab(MainWindow.BottomTab.PackageSource);
            };
            menu.Items.Add(switchVersion);
        }

        var remove = new MenuItem
        {
            Header = node.Project is null ? "Remove from Shared Code" : "Remove from Project",
            IsEnabled = !mainVm.IsSolutionReadOnly
        };
        remove.Click += (_, _) => mainVm.RemovePluginPackageCommand.Execute(
            new PluginPackageCommandParams { Project = node.Project, PackageId = id });
        menu.Items.Add(remove);
    }

    /// <summary>
    /// Fills the menu for a source-file node; nodes without a SourceFile get nothing. The kind of
    /// file and the project decide which sections appear.
    /// </summary>
    internal void AddSourceFileContextMenuItems(ContextMenu menu, MainWindowViewModel mainVm, NavigatorNodeViewModel node)
    {
        if (node.SourceFile is null) return;

        var print = new MenuItem { Header = "Print / Export PDF…" };
        print.Click += (_, _) => PrintSourceWindow.Show(mainVm, Studio.Services.Printing.SourcePrintScope.File, [node.SourceFile]);
        menu.Items.Add(print);
        menu.Items.Add(new Separator());

        // Case-insensitive, so a file named "app" or "APP" also counts. When true, the build-scope
        // conversion and the Delete, Duplicate and Rename entries are left out.
        var isAppEntry = node.SourceFile.Name.Equals("App", System.StringComparison.OrdinalIgnoreCase);
        var kind = node.SourceFile.Kind;
        // Only a Page whose name matches the project's DefaultWebPage, ignoring case, counts. For
        // example, Page "Home" with DefaultWebPage "home" gives true. The "== true" turns the null
        // from a missing project into false.
        var isDefaultWebPage = kind == SourceKind.Page
                               && node.Project?.BuildSettings.DefaultWebPage
                                   .Equals(node.SourceFile.Name, System.StringComparison.OrdinalIgnoreCase) == true;

        var open = new MenuItem { Header = "Open in Tab" };
        open.Click += (_, _) =>
        {
            // The file is captured here so that the posted action opens this node's file.
            var file = node.SourceFile;
            // Posting at Background priority runs the open after the current click handling has
            // finished, not inside it.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => mainVm.OpenFileCommand.Execute(file),
                Avalonia.Threading.DispatcherPriority.Background);
        };
        menu.Items.Add(open);

        // Type, Interface and Module files do not get this entry, although they do appear in the
        // "Add to" list further down.
        if (kind is SourceKind.Class or SourceKind.DataAccess or SourceKind.View or SourceKind.Page or SourceKind.Theme or SourceKind.Resource)
        {
            var generateMissing = new MenuItem
            {
                Header = "Generate Missing Interface Members",
                IsEnabled = !mainVm.IsSolutionReadOnly
            };
            generateMissing.Click += async (_, _) =>
                await mainVm.GenerateInterfaceMembersAsync(node.SourceFile);
            menu.Items.Add(generateMissing);
        }

        // Default-page, test and build-scope entries need a project, so files outside a project
        // skip this whole block.
        if (node.Project is not null)
        {
            menu.Items.Add(new Separator());
            // The entry is disabled when this page is already the default, so it cannot be set
            // twice.
            if (kind == SourceKind.Page)
            {
                var defaultPage = new MenuItem
                {
                    Header = "Set as Default Web Page",
                    IsEnabled = !isDefaultWebPage
                };
                defaultPage.Click += (_, _) => mainVm.SetDefaultWebPage(node);
                menu.Items.Add(defaultPage);
                menu.Items.Add(new Separator());
            }
            // Application-scope files are offered a new unit test. Files in any other scope are
            // offered Run and Debug, and the debug variant passes true.
            if (node.SourceFile.BuildScope == SourceBuildScope.Application)
            {
                var addUnitTest = new MenuItem { Header = "Add Unit Test..." };
                addUnitTest.Click += (_, _) =>
                {
                    mainVm.SelectedNavigatorNode = node;
                    mainVm.AddUnitTestCommand.Execute(null);
                };
                menu.Items.Add(addUnitTest);
            }
            else
            {
                var run = new MenuItem { Header = "Run Tests" };
                run.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node);
                menu.Items.Add(run);

                var debug = new MenuItem { Header = "Debug Test" };
                debug.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node, true);
                menu.Items.Add(debug);
            }

            // The entry for the file's current scope is disabled, so only the other scope can be
            // chosen.
            if (!isAppEntry && Models.SourceFile.SupportsTestScope(kind))
            {
                var convertBuildScope = new MenuItem { Header = "Convert Build Scope..." };

                var application = new MenuItem
                {
                    Header = "Application",
                    IsEnabled = node.SourceFile.BuildScope != SourceBuildScope.Application
                };
                application.Click += (_, _) => mainVm.ConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Application);

                var test = new MenuItem
                {
                    Header = "Test",
                    IsEnabled = node.SourceFile.BuildScope != SourceBuildScope.Test
                };
                test.Click += (_, _) => mainVm.ConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Test);

                convertBuildScope.Items.Add(application);
                convertBuildScope.Items.Add(test);
                menu.Items.Add(convertBuildScope);
            }
        }

        // Type files get the same insert entries as project nodes.
        if (node.SourceFile.Kind == SourceKind.Type)
        {
            menu.Items.Add(new Separator());
            AddInsertMenuItems(menu, mainVm, node);
        }

        if (mainVm.CanEditInspectorBehaviour(node))
        {
            menu.Items.Add(new Separator());
            var inspectorBehaviour = new MenuItem { Header = "Inspector Behaviour..." };
            inspectorBehaviour.Click += async (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                await mainVm.EditInspectorBehaviourAsync(node);
            };
            menu.Items.Add(inspectorBehaviour);
        }

        if (mainVm.CanToggleAvailableInDesigner(node))
        {
            menu.Items.Add(new Separator());
            // The header shows the current AvailableInDesigner state, and the click calls the same
            // toggle in either case.
            var toggleDesigner = node.SourceFile.AvailableInDesigner
                ? "Remove from Visual Designer"
                : "Make Available in Visual Designer";
            var designerAvailability = new MenuItem
            {
                Header = toggleDesigner
            };
            designerAvailability.Click += (_, _) =>
            {
                mainVm.SelectedNavigatorNode = node;
                mainVm.ToggleAvailableInDesigner(node);
            };
            menu.Items.Add(designerAvailability);
        }

        // The submenu is filled with member entries for this kind before it is added to the menu.
        if (kind is SourceKind.Class or SourceKind.Type or SourceKind.Interface or SourceKind.DataAccess or SourceKind.View or SourceKind.Page
                   or SourceKind.Module or SourceKind.Theme or SourceKind.Resource)
        {
            menu.Items.Add(new Separator());
            var addToSource = new MenuItem { Header = $"Add to {node.SourceFile.Name}" };
            AddMemberMenuItems(addToSource, mainVm, node, kind);
            menu.Items.Add(addToSource);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(CreateCopyMenuItem(mainVm, node));
        menu.Items.Add(CreatePasteMenuItem(mainVm, node));

        if (!isAppEntry)
        {
            menu.Items.Add(new Separator());
            // Deleting is disabled for the default web page and for any page that
            // IsReferencedMobilePage reports as referenced by the project.
            var delete = new MenuItem
            {
                Header = "Delete",
                IsEnabled = !isDefaultWebPage
                    && !MainWindowViewModel.IsReferencedMobilePage(node.SourceFile, node.Project)
            };
            delete.Click += (_, _) =>
            {
                mainVm.DeleteNavigatorItem(node);
            };
            menu.Items.Add(delete);

            menu.Items.Add(new Separator());
            var duplicate = new MenuItem { Header = "Duplicate" };
            // The gesture shown depends on whether the app is running on macOS.
            duplicate.InputGesture = MainWindow.CreateDuplicateKeyGesture(OperatingSystem.IsMacOS());
            duplicate.Click += (_, _) =>
            {
                mainVm.DuplicateNavigatorItem(node);
            };
            menu.Items.Add(duplicate);
            var rename = new MenuItem { Header = "Rename" };
            rename.Click += (_, _) =>
            {
                mainVm.RenameNavigatorItem(node);
            };
            menu.Items.Add(rename);
        }
    }

    /// <summary>
    /// Selects the node first so the parameterless AddFolderCommand works on it.
    /// </summary>
    private void AddNewFolderMenuItem(ContextMenu menu, MainWindowViewModel mainVm, NavigatorNodeViewModel folderNode)
    {
        var newFolder = new MenuItem { Header = "New Folder" };
        newFolder.Click += (_, _) =>
        {
            mainVm.SelectedNavigatorNode = folderNode;
            mainVm.AddFolderCommand.Execute(null);
        };
        menu.Items.Add(newFolder);
    }
    /// <summary>
    /// The clipboard is only written when both a text and a clipboard exist; otherwise Copy does
    /// nothing.
    /// </summary>
    private MenuItem CreateCopyMenuItem(MainWindowViewModel mainVm, NavigatorNodeViewModel node)
    {
        var copy = new MenuItem { Header = "Copy" };
        copy.Click += async (_, _) =>
        {
            var text = mainVm.GetNavigatorClipboardText(node);
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null && text != null)
                await clipboard.SetTextAsync(text);
        };
        return copy;
    }

    /// <summary>
    /// Reading the text is passed as a delegate, so PasteNavigatorClipboardAtAsync decides when it
    /// happens. Without a clipboard the delegate gives null.
    /// </summary>
    private MenuItem CreatePasteMenuItem(MainWindowViewModel mainVm, NavigatorNodeViewModel targetNode)
    {
        var paste = new MenuItem { Header = "Paste" };
        paste.Click += async (_, _) =>
        {
            // Capture clipboard now while we're still on the UI thread (synchronous lambda)
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            await PasteNavigatorClipboardAtAsync(mainVm, targetNode, () => clipboard?.TryGetTextAsync() ?? Task.FromResult<string?>(null));
        };
        return paste;
    }
}
