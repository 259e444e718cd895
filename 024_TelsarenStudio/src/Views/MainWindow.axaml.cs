/*
 * Builds and refreshes the main window's dynamic menus: personal IDE scripts (run and edit),
 * remote run targets, and Open Recent solutions, each in both the in-window Avalonia menu and the
 * native platform menu. Each rebuild clears a submenu and refills it from view model data or saved
 * preferences, adding one disabled placeholder item when there is nothing to list. Menu references
 * are kept in fields, and a rebuild returns without change while its field is null. The native
 * remote-target and recent-solution rebuilds first compare the existing items with what they would
 * build and skip the rebuild when these match. Click handlers capture their script or target and
 * hand it to the view model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    /// <summary>
    /// Cached menu references used by the rebuild methods below; each rebuild is a no-op while the
    /// menu it needs is null.
    /// </summary>
    private MenuItem? _runRemotelyMenuItem;
    private MenuItem? _scriptsMenuItem;
    private MenuItem? _runPersonalScriptsMenuItem;
    private MenuItem? _editPersonalScriptsMenuItem;
    private NativeMenuItem? _nativeRunRemotelyMenuItem;
    private NativeMenu? _nativeRunPersonalScriptsMenu;
    private NativeMenu? _nativeEditPersonalScriptsMenu;
    /// <summary>
    /// Placeholder header for the recent menus; it is paired with a null path, so the item it
    /// produces is disabled and has no command.
    /// </summary>
    private const string NoRecentSolutionsMenuHeader = "No Recent Solutions";

    /// <summary>
    /// Finds the Scripts menu controls by name, assigns OS-specific key gestures, wires click
    /// handlers and fills the personal scripts submenus. If "ScriptsMenu" is not found, none of the
    /// other items are wired either. The personal list is rebuilt each time the Scripts menu opens,
    /// so script files added or removed on disk appear without a restart.
    /// </summary>
    private void SetupInWindowScriptsMenu(MainWindowViewModel vm)
    {
        _scriptsMenuItem = this.FindControl<MenuItem>("ScriptsMenu");
        if (_scriptsMenuItem is null)
            return;

        _runPersonalScriptsMenuItem = this.FindControl<MenuItem>("RunPersonalScriptsMenuItem");
        _editPersonalScriptsMenuItem = this.FindControl<MenuItem>("EditPersonalScriptsMenuItem");
        _scriptsMenuItem.SubmenuOpened += (_, args) =>
        {
            // SubmenuOpened bubbles up from nested submenus such as Run Personal Scripts. Checking
            // the source limits the rebuild to the top Scripts menu, so an open child submenu is
            // not cleared while it is being shown.
            if (args.Source == _scriptsMenuItem)
                RebuildInWindowPersonalIdeScriptsMenu(vm);
        };
        var openIdeScriptMenuItem = this.FindControl<MenuItem>("OpenIdeScriptMenuItem");
        if (openIdeScriptMenuItem is not null)
        {
            openIdeScriptMenuItem.InputGesture = CreateOpenIdeScriptKeyGesture(OperatingSystem.IsMacOS());
            openIdeScriptMenuItem.Click += async (_, _) => await OnOpenIdeScript(vm);
        }
        var newIdeScriptMenuItem = this.FindControl<MenuItem>("NewIdeScriptMenuItem");
        if (newIdeScriptMenuItem is not null)
            newIdeScriptMenuItem.InputGesture = CreateNewIdeScriptKeyGesture(OperatingSystem.IsMacOS());
        var runCurrentIdeScriptMenuItem = this.FindControl<MenuItem>("RunCurrentIdeScriptMenuItem");
        if (runCurrentIdeScriptMenuItem is not null)
            runCurrentIdeScriptMenuItem.InputGesture = CreateRunIdeScriptKeyGesture(OperatingSystem.IsMacOS());
        var debugCurrentIdeScriptMenuItem = this.FindControl<MenuItem>("DebugCurrentIdeScriptMenuItem");
        if (debugCurrentIdeScriptMenuItem is not null)
            debugCurrentIdeScriptMenuItem.InputGesture = CreateDebugIdeScriptKeyGesture(OperatingSystem.IsMacOS());
        var stopIdeScriptMenuItem = this.FindControl<MenuItem>("StopIdeScriptMenuItem");
        if (stopIdeScriptMenuItem is not null)
            stopIdeScriptMenuItem.InputGesture = CreateStopIdeScriptKeyGesture(OperatingSystem.IsMacOS());
        var manageIdeScriptShortcutsMenuItem = this.FindControl<MenuItem>("ManageIdeScriptShortcutsMenuItem");
        if (manageIdeScriptShortcutsMenuItem is not null)
            manageIdeScriptShortcutsMenuItem.Click += async (_, _) => await ShowIdeScriptShortcutsDialogAsync(vm);
        RebuildInWindowPersonalIdeScriptsMenu(vm);
    }

    /// <summary>
    /// Returns silently when script discovery reports an error, so no dialog appears. Cancelling
    /// leaves the saved assignments unchanged. On confirm, the assignments are saved before both
    /// menus are rebuilt, so the new gesture labels come from the saved slots.
    /// </summary>
    private async Task ShowIdeScriptShortcutsDialogAsync(MainWindowViewModel vm)
    {
        var discovery = vm.DiscoverPersonalIdeScripts();
        if (discovery.ErrorMessage is not null)
            return;
        var dialog = new IdeScriptShortcutsDialog(
            discovery.Scripts,
            vm.GetPersonalIdeScriptShortcutAssignments(),
            OperatingSystem.IsMacOS());
        await dialog.ShowDialog(this);
        if (!dialog.Confirmed)
            return;
        vm.SavePersonalIdeScriptShortcutAssignments(dialog.Assignments);
        RebuildInWindowPersonalIdeScriptsMenu(vm);
        RebuildNativePersonalIdeScriptsMenu(vm);
    }

    /// <summary>
    /// Re-runs discovery on every call, so the lists reflect the current contents of the scripts
    /// folder.
    /// </summary>
    private void RebuildInWindowPersonalIdeScriptsMenu(MainWindowViewModel vm)
    {
        if (_runPersonalScriptsMenuItem is null || _editPersonalScriptsMenuItem is null)
            return;
        _runPersonalScriptsMenuItem.Items.Clear();
        _editPersonalScriptsMenuItem.Items.Clear();
        var discovery = vm.DiscoverPersonalIdeScripts();
        // An error takes precedence over an empty list. Either case puts the same disabled label
        // into both the run and edit submenus.
        var emptyLabel = discovery.ErrorMessage is not null
            ? "Personal Scripts Folder Unavailable"
            : discovery.Scripts.Count == 0
                ? "No Personal Scripts"
                : null;
        if (emptyLabel is not null)
        {
            _runPersonalScriptsMenuItem.Items.Add(new MenuItem { Header = emptyLabel, IsEnabled = false });
            _editPersonalScriptsMenuItem.Items.Add(new MenuItem { Header = emptyLabel, IsEnabled = false });
            return;
        }
        foreach (var script in discovery.Scripts)
        {
            // The enabled state is a snapshot of CanRunPersonalIdeScript taken at rebuild time. It
            // only changes the next time the Scripts menu opens.
            MenuItem runMenu = new MenuItem { Header = script.DisplayName, IsEnabled = vm.CanRunPersonalIdeScript };
            // A gesture is shown only when the script's file path has an assigned shortcut slot.
            if (vm.GetPersonalIdeScriptShortcutSlot(script.FilePath) is { } slot)
                runMenu.InputGesture = IdeScriptShortcutService.CreateGesture(slot);
            ToolTip.SetTip(runMenu, "Run " + script.FilePath);
            AutomationProperties.SetName(runMenu, "Run Personal Script " + script.DisplayName);
            AutomationProperties.SetHelpText(runMenu, "Runs the saved script.");
            // The foreach variable is fresh on each iteration, so each handler runs its own
            // script.
            runMenu.Click += async (_, _) => await vm.RunPersonalIdeScriptAsync(script);
            _runPersonalScriptsMenuItem.Items.Add(runMenu);
            var editMenu = new MenuItem { Header = script.DisplayName };
            ToolTip.SetTip(editMenu, "Edit " + script.FilePath);
            AutomationProperties.SetName(editMenu, "Edit Personal Script " + script.DisplayName);
            editMenu.Click += async (_, _) => await vm.OpenIdeScriptFileAsync(script.FilePath);
            _editPersonalScriptsMenuItem.Items.Add(editMenu);
        }
    }

    /// <summary>
    /// Native counterpart of the in-window rebuild, with the tooltip set as a property and no
    /// automation properties. Here it is called only after shortcut assignments change.
    /// </summary>
    private void RebuildNativePersonalIdeScriptsMenu(MainWindowViewModel vm)
    {
        if (_nativeRunPersonalScriptsMenu is null || _nativeEditPersonalScriptsMenu is null)
            return;
        _nativeRunPersonalScriptsMenu.Items.Clear();
        _nativeEditPersonalScriptsMenu.Items.Clear();
        var discovery = vm.DiscoverPersonalIdeScripts();
        var emptyLabel = discovery.ErrorMessage is not null
            ? "Personal Scripts Folder Unavailable"
            : discovery.Scripts.Count == 0
                ? "No Personal Scripts"
                : null;
        if (emptyLabel is not null)
        {
            _nativeRunPersonalScriptsMenu.Items.Add(new NativeMenuItem(emptyLabel) { IsEnabled = false });
            _nativeEditPersonalScriptsMenu.Items.Add(new NativeMenuItem(emptyLabel) { IsEnabled = false });
            return;
        }
        foreach (var script in discovery.Scripts)
        {
            NativeMenuItem runItem = new NativeMenuItem(script.DisplayName) { IsEnabled = vm.CanRunPersonalIdeScript, ToolTip = "Run " + script.FilePath };
            if (vm.GetPersonalIdeScriptShortcutSlot(script.FilePath) is { } slot)
                runItem.Gesture = IdeScriptShortcutService.CreateGesture(slot);
            runItem.Click += async (_, _) => await vm.RunPersonalIdeScriptAsync(script);
            _nativeRunPersonalScriptsMenu.Items.Add(runItem);
            var editItem = new NativeMenuItem(script.DisplayName) { ToolTip = "Edit " + script.FilePath };
            editItem.Click += async (_, _) => await vm.OpenIdeScriptFileAsync(script.FilePath);
            _nativeEditPersonalScriptsMenu.Items.Add(editItem);
        }
    }

    private void RebuildRunRemotelyMenus(MainWindowViewModel vm)
    {
        RebuildRunRemotelyMenu(vm);
        RebuildNativeRunRemotelyMenu(vm);
    }

    /// <summary>
    /// Rebuilt without any comparison to the existing items. Every target item is enabled by
    /// CanRun, not CanRunRemotely.
    /// </summary>
    private void RebuildRunRemotelyMenu(MainWindowViewModel vm)
    {
        if (_runRemotelyMenuItem is null)
            return;
        _runRemotelyMenuItem.Items.Clear();
        if (!vm.HasRemoteRunTargets)
        {
            _runRemotelyMenuItem.Items.Add(new MenuItem
            {
                Header = "No Remote Targets",
                IsEnabled = false
            });
            return;
        }
        foreach (var target in vm.RemoteRunTargets)
        {
            var menuItem = new MenuItem
            {
                Header = target.DisplayName,
                IsEnabled = vm.CanRun
            };
            menuItem.Click += async (_, _) => await vm.RunRemotelyCommand.ExecuteAsync(target);
            _runRemotelyMenuItem.Items.Add(menuItem);
        }
    }

    /// <summary>
    /// The submenu comes from the native item itself. The parent item's enabled state follows
    /// CanRunRemotely, while its children follow CanRun.
    /// </summary>
    private void RebuildNativeRunRemotelyMenu(MainWindowViewModel vm)
    {
        var item = _nativeRunRemotelyMenuItem;
        var menu = item?.Menu;
        if (item is null || menu is null)
            return;
        // Skips clearing and refilling the native menu when the enabled state and the item list
        // already match.
        if (item.IsEnabled == vm.CanRunRemotely && NativeRunRemotelyItemsMatch(menu, vm))
            return;
        item.IsEnabled = vm.CanRunRemotely;
        menu.Items.Clear();
        if (!vm.HasRemoteRunTargets)
        {
            menu.Items.Add(new NativeMenuItem("No Remote Targets") { IsEnabled = false });
            return;
        }
        foreach (var target in vm.RemoteRunTargets)
        {
            var menuItem = new NativeMenuItem(target.DisplayName) { IsEnabled = vm.CanRun };
            menuItem.Click += async (_, _) => await vm.RunRemotelyCommand.ExecuteAsync(target);
            menu.Items.Add(menuItem);
        }
    }

    /// <summary>
    /// Checks order, header and enabled state. For example, with targets "A" and "B" and CanRun
    /// true, the menu must hold exactly two enabled items headed "A" then "B"; an extra, missing or
    /// reordered item returns false. With no targets, the menu must hold exactly one disabled "No
    /// Remote Targets" item.
    /// </summary>
    internal static bool NativeRunRemotelyItemsMatch(NativeMenu menu, MainWindowViewModel vm)
    {
        if (!vm.HasRemoteRunTargets)
            return menu.Items.Count == 1 &&
                menu.Items[0] is NativeMenuItem { Header: "No Remote Targets" } noTargetsItem &&
                !noTargetsItem.IsEnabled;
        var targets = vm.RemoteRunTargets;
        if (menu.Items.Count != targets.Count)
            return false;
        for (int i = 0; i < targets.Count; i++)
        {
            if (menu.Items[i] is not NativeMenuItem item ||
                item.Header != targets[i].DisplayName ||
                item.IsEnabled != vm.CanRun)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Runs as a lazy iterator: preferences are loaded and paths checked each time the result is
    /// enumerated. Projects whose file no longer exists are dropped.
    /// </summary>
    private static IEnumerable<(string Header, string? ProjectPath)> GetOpenRecentMenuEntries()
    {
        // Materialized so the same filtered set is used both for listing and for telling paths
        // apart.
        var recent = PreferencesService.Load().RecentProjects.Where(project => SolutionPathHelper.Exists(project.FilePath)).ToArray();
        if (recent.Length == 0)
        {
            yield return (NoRecentSolutionsMenuHeader, null);
            yield break;
        }
        foreach (var project in recent)
        {
            var displayText = FormatOpenRecentPath(project, recent);
            // A single underscore in a menu header marks an access key, so doubling it shows a
            // literal underscore.
            var header = $"{project.Name} ({displayText})".Replace("_", "__");
            yield return (header, project.FilePath);
        }
    }

    /// <summary>
    /// Returns paths of up to 100 characters unchanged. For longer paths it picks a separator-led
    /// suffix, moving left one separator at a time until no other recent path ends with that
    /// suffix, and returns it after an ellipsis. If no suffix is unique, the full path is returned.
    /// </summary>
    private static string FormatOpenRecentPath(RecentProject project, IReadOnlyList<RecentProject> recent)
    {
        var full = project.FilePath;
        const int maxLength = 100;
        const string ellipsis = "…";
        if (full.Length <= maxLength)
            return full;
        char[] separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        var trimmed = Path.TrimEndingDirectorySeparator(full);
        var lastSeparatorIndex = trimmed.LastIndexOfAny(separators);
        // Searching from Length − 99 keeps the suffix within 99 characters, so it fits with the
        // one-character ellipsis. For a 150-character path the search starts at index 51.
        var currentIndex = full.IndexOfAny(separators, full.Length - maxLength + ellipsis.Length);
        // A hit beyond the last separator can only be a trailing separator. In that case, or when
        // there is no hit, it falls back to the last separator so the file name is kept, and the
        // result may then exceed 100 characters.
        if (currentIndex < 0 || currentIndex > lastSeparatorIndex)
            currentIndex = lastSeparatorIndex;
        // With no separator at all, the index is −1 and the full path is returned. Index 0 stops
        // the loop because that suffix would be the whole path.
        while (currentIndex > 0)
        {
            var suffix = full.Substring(currentIndex);
            // For example, "…/a/app.sln" and "…/b/app.sln" both end with "/app.sln", so the loop
            // moves left and returns "…/a/app.sln".
            if (!recent.Any(other => !ReferenceEquals(other, project) && other.FilePath.EndsWith(suffix, StringComparison.Ordinal)))
                return ellipsis + suffix;
            // Searches backward from just before the current separator and gives −1, ending the
            // loop, when none is left.
            currentIndex = full.LastIndexOfAny(separators, currentIndex - 1);
        }
        return full;
    }

    /// <summary>
    /// Always rebuilt in full. The placeholder entry gets no command and is disabled.
    /// </summary>
    private static void RebuildInWindowOpenRecentMenu(MenuItem menu, MainWindowViewModel vm)
    {
        menu.Items.Clear();
        foreach (var (header, projectPath) in GetOpenRecentMenuEntries())
        {
            menu.Items.Add(new MenuItem
            {
                Header = header,
                CommandParameter = projectPath,
                Command = projectPath is null ? null : vm.OpenSolutionCommand,
                IsEnabled = projectPath is not null
            });
        }
    }

    private static void RebuildNativeOpenRecentMenu(NativeMenu menu, MainWindowViewModel vm)
    {
        var latest = GetOpenRecentMenuEntries().ToArray();
        // Compares only the header and command parameter of each item, in order, so a change only
        // in enabled state or command does not trigger a rebuild.
        if (menu.Items.OfType<NativeMenuItem>().Select(item => (item.Header ?? "", item.CommandParameter as string)).SequenceEqual(latest))
            return;
        menu.Items.Clear();
        foreach (var (header, projectPath) in latest)
        {
            menu.Items.Add(new NativeMenuItem(header)
            {
                CommandParameter = projectPath,
                Command = projectPath is null ? null : vm.OpenSolutionCommand,
                IsEnabled = projectPath is not null
            });
        }
    }
}
