using System;
using System.Windows.Input;
using Avalonia.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Context-menu groups that several navigator menus share: the Insert submenu and the theme
/// commands.
/// </summary>
public partial class NavigatorTabView
{
    /// <summary>
    /// The Insert submenu adds a source at the right-clicked node: the node becomes the selected
    /// one (the window's insert target), then the window's own Insert command runs.
    /// </summary>
    private void AddInsertMenuItems(ContextMenu menu, MainWindowViewModel vm, NavigatorNodeViewModel node)
    {
        var insertMenu = new MenuItem { Header = "Insert", IsEnabled = !vm.IsSolutionReadOnly };

        void Add(string header, ICommand command, bool isEnabled)
        {
            var item = new MenuItem { Header = header, IsEnabled = isEnabled };
            item.Click += (_, _) =>
            {
                vm.SelectedNavigatorNode = node;
                if (command.CanExecute(null))
                    command.Execute(null);
            };
            insertMenu.Items.Add(item);
        }

        bool desktop = vm.CanAddDesktopSourceAt(node);
        bool web = vm.CanAddWebPageAt(node);
        Add("Module", vm.AddModuleCommand, true);
        Add("Interface", vm.AddInterfaceCommand, true);
        Add("Enumeration", vm.AddEnumerationSourceCommand, true);
        insertMenu.Items.Add(new Separator());
        Add("Window", vm.AddWindowCommand, desktop);
        Add("Container", vm.AddContainerCommand, desktop);
        Add("Menu Bar", vm.AddMenuBarCommand, desktop);
        Add("Toolbar", vm.AddToolbarCommand, desktop);
        insertMenu.Items.Add(new Separator());
        Add("Web Page", vm.AddWebPageCommand, web);
        Add("Web Container", vm.AddWebContainerCommand, web);
        Add("Navigation Bar", vm.AddNavigationBarCommand, web);
        Add("Web Request Handler", vm.AddWebRequestHandlerCommand, vm.CanAddWebRequestHandlerAt(node));
        insertMenu.Items.Add(new Separator());
        Add("Mobile Page", vm.AddMobilePageCommand, vm.CanAddMobilePageAt(node));

        menu.Items.Add(insertMenu);
    }

    /// <summary>
    /// Create and import are always offered; a named theme (the project's first when none is
    /// given) also gets edit, default, duplicate and delete.
    /// </summary>
    private void AddThemeMenuItems(ContextMenu menu, MainWindowViewModel vm, TelsarenProject project, string? themeId = null)
    {
        themeId ??= project.Themes.Count > 0 ? project.Themes[0].Id : "";

        var createMenu = new MenuItem { Header = "Create Theme...", IsEnabled = !vm.IsSolutionReadOnly };
        createMenu.Click += async (_, _) => await vm.CreateApplicationThemeAsync(project);
        menu.Items.Add(createMenu);

        var importMenu = new MenuItem { Header = "Import Theme...", IsEnabled = !vm.IsSolutionReadOnly };
        importMenu.Click += async (_, _) => await ThemeEditorView.ImportAsync(this, vm, project);
        menu.Items.Add(importMenu);

        if (string.IsNullOrWhiteSpace(themeId))
            return;

        var edit = new MenuItem { Header = "Edit Theme" };
        edit.Click += (_, _) => vm.OpenApplicationTheme(project, themeId);
        menu.Items.Add(edit);

        var setDefault = new MenuItem { Header = "Set as Default", IsEnabled = !vm.IsSolutionReadOnly };
        setDefault.Click += (_, _) => vm.SetDefaultApplicationTheme(project, themeId);
        menu.Items.Add(setDefault);

        menu.Items.Add(new Separator());
        var duplicate = new MenuItem { Header = "Duplicate", IsEnabled = !vm.IsSolutionReadOnly };
        duplicate.Click += (_, _) => vm.DuplicateApplicationTheme(project, themeId);
        menu.Items.Add(duplicate);

        var delete = new MenuItem { Header = "Delete", IsEnabled = !vm.IsSolutionReadOnly };
        delete.Click += async (_, _) => await ThemeEditorView.ConfirmDeleteAsync(this, vm, project, themeId);
        menu.Items.Add(delete);
    }
}
