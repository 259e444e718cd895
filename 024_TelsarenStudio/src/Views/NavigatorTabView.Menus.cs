/*
 * Builds the navigator context-menu groups and the clipboard helpers they share. Each builder
 * appends items to the ContextMenu it is given, and their click handlers hold on to the view
 * model, node, project or theme id that were passed in when the menu was built. Items that change
 * the solution are disabled while it is read-only. The Insert items first make the right-clicked
 * node the selected node, then run a window command. The clipboard helpers turn a node into
 * transfer text and paste it back, and report failures in StatusText instead of throwing.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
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
        // Disabling this parent item closes off the whole submenu when the solution is read-only,
        // whatever each child's own isEnabled flag says.
        var insertMenu = new MenuItem { Header = "Insert", IsEnabled = !vm.IsSolutionReadOnly };

        // Selecting the node before running the command matters because the window's add commands
        // insert at SelectedNavigatorNode. CanExecute is checked again at click time, so a command
        // that declines at that point does nothing.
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

        // These checks run once, when the menu is built. Their results enable or disable the whole
        // desktop group and the whole web group.
        bool desktop = vm.CanAddDesktopSourceAt(node);
        bool web = vm.CanAddWebPageAt(node);
        // Module, Interface and Enumeration are enabled for every node.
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
        // When no id is passed, the project's first theme is used, or "" when the project has no
        // themes. With zero themes, only Create and Import are added.
        themeId ??= project.Themes.Count > 0 ? project.Themes[0].Id : "";

        var createMenu = new MenuItem { Header = "Create Theme...", IsEnabled = !vm.IsSolutionReadOnly };
        createMenu.Click += async (_, _) => await vm.CreateApplicationThemeAsync(project);
        menu.Items.Add(createMenu);

        var importMenu = new MenuItem { Header = "Import Theme...", IsEnabled = !vm.IsSolutionReadOnly };
        importMenu.Click += async (_, _) => await ThemeEditorView.ImportAsync(this, vm, project);
        menu.Items.Add(importMenu);

        // An empty or whitespace id stops the menu here, so the per-theme items below are left
        // out.
        if (string.IsNullOrWhiteSpace(themeId))
            return;

        // Edit stays enabled in a read-only solution, because it only opens the theme.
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
        // Theme deletion goes through ThemeEditorView's confirmation step, not straight to the
        // view model.
        delete.Click += async (_, _) => await ThemeEditorView.ConfirmDeleteAsync(this, vm, project, themeId);
        menu.Items.Add(delete);
    }

    /// <summary>
    /// The copied item as clipboard text (the navigator transfer document), or null with the reason
    /// in the status bar when the node cannot be copied.
    /// </summary>
    private static string? GetNavigatorClipboardText(MainWindowViewModel vm, NavigatorNodeViewModel node)
    {
        // Only InvalidOperationException is turned into a status message. Any other exception
        // still reaches the caller.
        try
        {
            return vm.CaptureNavigatorTransfer(node).Serialize();
        }
        catch (InvalidOperationException ex)
        {
            vm.StatusText = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Pastes copied navigator items at the target node; text that is no navigator transfer leaves
    /// the solution unchanged and says why in the status bar.
    /// </summary>
    private static async Task PasteNavigatorClipboardAtAsync(
        MainWindowViewModel vm, NavigatorNodeViewModel target, Func<Task<string?>> readText)
    {
        // In a read-only solution this returns before readText is called, so the clipboard is
        // never read.
        if (vm.IsSolutionReadOnly)
            return;
        var text = await readText();
        // TryRead must succeed and also give a non-null snapshot. Otherwise the status bar shows
        // TryRead's error context, or a default message when there is none.
        if (NavigatorTransferSnapshot.TryRead(text, out var snapshot, out var errorContext) && snapshot is not null)
            vm.CopyNavigatorSnapshot(snapshot, target);
        else
            vm.StatusText = errorContext ?? "The clipboard holds no navigator items to paste.";
    }

    /// <summary>
    /// A solution IDE script: open, run, debug, export, rename, delete, and import another.
    /// </summary>
    private void AddSolutionIdeScriptContextMenu(ContextMenu menu, MainWindowViewModel vm, NavigatorNodeViewModel node)
    {
        // Nodes that carry no IDE script get no items from this group.
        if (node.IdeScript is not { } script)
            return;

        var openScriptItem = new MenuItem { Header = "Open" };
        openScriptItem.Click += (_, _) => vm.OpenSolutionIdeScript(script);
        menu.Items.Add(openScriptItem);
        var runScriptItem = new MenuItem { Header = "Run" };
        runScriptItem.Click += async (_, _) =>
        {
            // Run and Debug first open the script's tab through the view model. If
            // OpenSolutionIdeScript returns null, nothing runs.
            if (vm.OpenSolutionIdeScript(script) is { } tab)
                await tab.RunCommand.ExecuteAsync(null);
        };
        menu.Items.Add(runScriptItem);
        var debugScriptItem = new MenuItem { Header = "Debug" };
        debugScriptItem.Click += async (_, _) =>
        {
            if (vm.OpenSolutionIdeScript(script) is { } tab)
                await tab.DebugCommand.ExecuteAsync(null);
        };
        menu.Items.Add(debugScriptItem);
        menu.Items.Add(new Separator());
        var exportScriptItem = new MenuItem { Header = "Export…" };
        exportScriptItem.Click += async (_, _) =>
        {
            // Export needs the top level to be a MainWindow and also a tab opened for the script.
            // If either is missing, the click does nothing.
            if (TopLevel.GetTopLevel(this) is MainWindow window && vm.OpenSolutionIdeScript(script) is { } tab)
                await window.ExportSolutionIdeScriptAsync(vm, tab);
        };
        menu.Items.Add(exportScriptItem);
        var renameScriptItem = new MenuItem { Header = "Rename…" };
        renameScriptItem.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is MainWindow window)
                await window.RenameSolutionIdeScriptAsync(vm, script);
        };
        menu.Items.Add(renameScriptItem);
        var deleteScriptItem = new MenuItem { Header = "Delete" };
        // Delete calls the view model directly, with no dialog in between.
        deleteScriptItem.Click += (_, _) => vm.DeleteSolutionIdeScript(script);
        menu.Items.Add(deleteScriptItem);
        menu.Items.Add(new Separator());
        // Import uses no value from the clicked script; it is offered here so a new script can be
        // added from any script's menu.
        var importScriptItem = new MenuItem { Header = "Import…" };
        importScriptItem.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is MainWindow window)
                await window.ImportSolutionIdeScriptAsync(vm);
        };
        menu.Items.Add(importScriptItem);
    }
}
