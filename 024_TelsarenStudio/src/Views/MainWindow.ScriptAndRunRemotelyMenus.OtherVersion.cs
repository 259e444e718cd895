/*
 * Builds and refreshes the Scripts menu and the Run Remotely menus, in both the in-window Avalonia
 * menu and the native menu. Setup looks up named menu items, sets shortcut gestures that depend on
 * macOS, and wires click handlers to the view model. The personal-script and remote-target lists
 * are rebuilt from the view model, and each rebuild clears the old items first. The rebuild
 * methods use menu fields that setup code assigns, and they quietly do nothing while those fields
 * are null. The native Run Remotely rebuild is skipped when the existing items already match what
 * it would produce.
 */
#pragma warning disable CS0108
#pragma warning disable CA1416
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.DebugProtocol;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    private void SetupInWindowScriptsMenu(MainWindowViewModel vm)
    {
        _scriptsMenuItem = this.FindControl<MenuItem>("ScriptsMenu");
        // If the Scripts menu is not found, nothing in this method is wired, including the
        // gestures on the other items.
        if (_scriptsMenuItem is null)
        {
            return;
        }

        // These fields are what RebuildInWindowPersonalIdeScriptsMenu fills. If either is null,
        // that rebuild does nothing.
        _runPersonalScriptsMenuItem = this.FindControl<MenuItem>("RunPersonalScriptsMenuItem");
        _editPersonalScriptsMenuItem = this.FindControl<MenuItem>("EditPersonalScriptsMenuItem");
        _scriptsMenuItem.SubmenuOpened += (_, args) =>
        {
            // SubmenuOpened bubbles up from nested submenus, so this check limits rebuilding to
            // the Scripts menu itself. Otherwise, opening the Run or Edit submenu would clear the
            // items it is showing.
            if (args.Source == _scriptsMenuItem)
            {
                RebuildInWindowPersonalIdeScriptsMenu(vm);
            }
        };

        var openIdeScriptMenuItem = this.FindControl<MenuItem>("OpenIdeScriptMenuItem");
        if (openIdeScriptMenuItem is not null)
        {
            // Only Open gets a Click handler in this method. New, Run, Debug and Stop only have
            // their displayed gesture set here.
            openIdeScriptMenuItem.InputGesture = CreateOpenIdeScriptKeyGesture(OperatingSystem.IsMacOS());
            openIdeScriptMenuItem.Click += async (_, _) => await OnOpenIdeScript(vm);
        }

        var newIdeScriptMenuItem = this.FindControl<MenuItem>("NewIdeScriptMenuItem");
        if (newIdeScriptMenuItem is not null)
        {
            newIdeScriptMenuItem.InputGesture = CreateNewIdeScriptKeyGesture(OperatingSystem.IsMacOS());
        }

        var runCurrentIdeScriptMenuItem = this.FindControl<MenuItem>("RunCurrentIdeScriptMenuItem");
        if (runCurrentIdeScriptMenuItem is not null)
        {
            runCurrentIdeScriptMenuItem.InputGesture = CreateRunIdeScriptKeyGesture(OperatingSystem.IsMacOS());
        }

        var debugCurrentIdeScriptMenuItem = this.FindControl<MenuItem>("DebugCurrentIdeScriptMenuItem");
        if (debugCurrentIdeScriptMenuItem is not null)
        {
            debugCurrentIdeScriptMenuItem.InputGesture = CreateDebugIdeScriptKeyGesture(OperatingSystem.IsMacOS());
        }

        var stopCurrentIdeScriptMenuItem = this.FindControl<MenuItem>("StopIdeScriptMenuItem");
        if (stopCurrentIdeScriptMenuItem is not null)
        {
            stopCurrentIdeScriptMenuItem.InputGesture = CreateStopIdeScriptKeyGesture(OperatingSystem.IsMacOS());
        }

        var manageShortcutsMenuItem = this.FindControl<MenuItem>("ManageIdeScriptShortcutsMenuItem");
        if (manageShortcutsMenuItem is not null)
        {
            manageShortcutsMenuItem.Click += async (_, _) => await ShowIdeScriptShortcutsDialogAsync(vm);
        }

        // An initial build gives the submenus content before the Scripts menu is opened for the
        // first time.
        RebuildInWindowPersonalIdeScriptsMenu(vm);
    }

    private async Task ShowIdeScriptShortcutsDialogAsync(MainWindowViewModel vm)
    {
        IdeScriptDiscoveryResult discovery = vm.DiscoverPersonalIdeScripts();
        if (discovery.ErrorMessage is not null)
        {
            // A discovery error just returns without showing the dialog or any message.
            return;
        }

        var dialog = new IdeScriptShortcutsDialog(discovery.Scripts, vm.GetPersonalIdeScriptShortcutAssignments(), OperatingSystem.IsMacOS());
        await dialog.ShowDialog(this);
        // A cancelled dialog leaves the saved assignments and both menus unchanged.
        if (!dialog.Confirmed)
        {
            return;
        }
        vm.SavePersonalIdeScriptShortcutAssignments(dialog.Assignments);
        // Both menus are rebuilt so their run items show the gestures for the newly saved slots.
        RebuildInWindowPersonalIdeScriptsMenu(vm);
        RebuildNativePersonalIdeScriptsMenu(vm);
    }

    private void RebuildInWindowPersonalIdeScriptsMenu(MainWindowViewModel vm)
    {
        if (_runPersonalScriptsMenuItem is null || _editPersonalScriptsMenuItem is null)
        {
            return;
        }

        // Items are cleared and scripts are rediscovered on every rebuild, so the lists never
        // build up duplicates.
        _runPersonalScriptsMenuItem.Items.Clear();
        _editPersonalScriptsMenuItem.Items.Clear();

        IdeScriptDiscoveryResult discovery = vm.DiscoverPersonalIdeScripts();
        // An error takes precedence over an empty list. Either case yields a single disabled
        // placeholder in both submenus and no script items.
        string? emptyMessage = discovery.ErrorMessage is not null
            ? "Personal Scripts Folder Unavailable"
            : discovery.Scripts.Count == 0 ? "No Personal Scripts" : null;
        if (emptyMessage is not null)
        {
            _runPersonalScriptsMenuItem.Items.Add(new MenuItem
            {
                Header = emptyMessage,
                IsEnabled = false,
            });
            _editPersonalScriptsMenuItem.Items.Add(new MenuItem
            {
                Header = emptyMessage,
                IsEnabled = false,
            });
            return;
        }

        foreach (IdeScriptMenuEntry script in discovery.Scripts)
        {
            var runItem = new MenuItem
            {
                Header = script.DisplayName,
                IsEnabled = vm.CanRunPersonalIdeScript,
            };
            // A null slot means the script has no shortcut, so its item shows no gesture.
            int? slot = vm.GetPersonalIdeScriptShortcutSlot(script.FilePath);
            if (slot is int value)
            {
                runItem.InputGesture = IdeScriptShortcutService.CreateGesture(value);
            }
            ToolTip.SetTip(runItem, $"Run {script.FilePath}");
            AutomationProperties.SetName(runItem, $"Run Personal Script {script.DisplayName}");
            AutomationProperties.SetHelpText(runItem, "Runs the saved script.");
            // The foreach variable is fresh on each iteration, so every handler runs its own
            // script.
            runItem.Click += async (_, _) => await vm.RunPersonalIdeScriptAsync(script);
            _runPersonalScriptsMenuItem.Items.Add(runItem);

            var editItem = new MenuItem { Header = script.DisplayName };
            ToolTip.SetTip(editItem, $"Edit {script.FilePath}");
            AutomationProperties.SetName(editItem, $"Edit Personal Script {script.DisplayName}");
            editItem.Click += async (_, _) => await vm.OpenIdeScriptFileAsync(script.FilePath);
            _editPersonalScriptsMenuItem.Items.Add(editItem);
        }
    }

    /// <summary>
    /// Mirrors the in-window rebuild for the native menu, with the same placeholder rules. It sets
    /// no automation name or help text.
    /// </summary>
    private void RebuildNativePersonalIdeScriptsMenu(MainWindowViewModel vm)
    {
        if (_nativeRunPersonalScriptsMenu is null || _nativeEditPersonalScriptsMenu is null)
        {
            return;
        }

        _nativeRunPersonalScriptsMenu.Items.Clear();
        _nativeEditPersonalScriptsMenu.Items.Clear();

        IdeScriptDiscoveryResult discovery = vm.DiscoverPersonalIdeScripts();
        string? emptyMessage = discovery.ErrorMessage is not null
            ? "Personal Scripts Folder Unavailable"
            : discovery.Scripts.Count == 0 ? "No Personal Scripts" : null;
        if (emptyMessage is not null)
        {
            _nativeRunPersonalScriptsMenu.Items.Add(new NativeMenuItem(emptyMessage) { IsEnabled = false });
            _nativeEditPersonalScriptsMenu.Items.Add(new NativeMenuItem(emptyMessage) { IsEnabled = false });
            return;
        }

        foreach (IdeScriptMenuEntry script in discovery.Scripts)
        {
            var runItem = new NativeMenuItem(script.DisplayName)
            {
                IsEnabled = vm.CanRunPersonalIdeScript,
                ToolTip = $"Run {script.FilePath}",
            };
            int? slot = vm.GetPersonalIdeScriptShortcutSlot(script.FilePath);
            if (slot is int value)
            {
                runItem.Gesture = IdeScriptShortcutService.CreateGesture(value);
            }
            runItem.Click += async (_, _) => await vm.RunPersonalIdeScriptAsync(script);
            _nativeRunPersonalScriptsMenu.Items.Add(runItem);

            var editItem = new NativeMenuItem(script.DisplayName)
            {
                ToolTip = $"Edit {script.FilePath}",
            };
            editItem.Click += async (_, _) => await vm.OpenIdeScriptFileAsync(script.FilePath);
            _nativeEditPersonalScriptsMenu.Items.Add(editItem);
        }
    }

    /// <summary>
    /// Refreshes the in-window and native Run Remotely menus together so they list the same
    /// targets.
    /// </summary>
    private void RebuildRunRemotelyMenus(MainWindowViewModel vm)
    {
        RebuildRunRemotelyMenu(vm);
        RebuildNativeRunRemotelyMenu(vm);
    }

    private void RebuildRunRemotelyMenu(MainWindowViewModel vm)
    {
        if (_runRemotelyMenuItem is null)
        {
            return;
        }

        // Unlike the native version, this one always clears and rebuilds without checking whether
        // anything changed.
        _runRemotelyMenuItem.Items.Clear();

        if (!vm.HasRemoteRunTargets)
        {
            _runRemotelyMenuItem.Items.Add(new MenuItem { Header = "No Remote Targets", IsEnabled = false });
            return;
        }

        foreach (var target in vm.RemoteRunTargets)
        {
            var item = new MenuItem
            {
                Header = target.DisplayName,
                IsEnabled = vm.CanRun,
            };
            // The target captured for this item is passed as the command parameter.
            item.Click += async (_, _) => await vm.RunRemotelyCommand.ExecuteAsync(target);
            _runRemotelyMenuItem.Items.Add(item);
        }
    }

    private void RebuildNativeRunRemotelyMenu(MainWindowViewModel vm)
    {
        NativeMenuItem? runRemotelyMenuItem = _nativeRunRemotelyMenuItem;
        NativeMenu? nativeMenu = runRemotelyMenuItem?.Menu;
        if (runRemotelyMenuItem is null || nativeMenu is null)
        {
            return;
        }

        // If both the parent's enabled state and the child items already match the view model, the
        // rebuild is skipped and the native menu is left untouched.
        bool shouldBeEnabled = vm.CanRunRemotely;
        if (runRemotelyMenuItem.IsEnabled == shouldBeEnabled && NativeRunRemotelyItemsMatch(nativeMenu, vm))
        {
            return;
        }

        // The parent item follows CanRunRemotely, while each target item follows CanRun.
        runRemotelyMenuItem.IsEnabled = shouldBeEnabled;
        nativeMenu.Items.Clear();

        if (!vm.HasRemoteRunTargets)
        {
            nativeMenu.Items.Add(new NativeMenuItem("No Remote Targets") { IsEnabled = false });
            return;
        }

        foreach (var target in vm.RemoteRunTargets)
        {
            var item = new NativeMenuItem(target.DisplayName)
            {
                IsEnabled = vm.CanRun,
            };
            item.Click += async (_, _) => await vm.RunRemotelyCommand.ExecuteAsync(target);
            nativeMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Returns true only if the menu holds exactly what RebuildNativeRunRemotelyMenu would add for
    /// the current view model. Click handlers and target identity are not compared, only headers
    /// and enabled states. For example, with targets A and B and CanRun true, enabled items A then
    /// B match. If CanRun becomes false, item A's IsEnabled differs and the method returns false.
    /// </summary>
    internal static bool NativeRunRemotelyItemsMatch(NativeMenu menu, MainWindowViewModel vm)
    {
        if (!vm.HasRemoteRunTargets)
        {
            // With no targets, the only match is a single disabled item headed "No Remote
            // Targets".
            return menu.Items.Count == 1
                && menu.Items[0] is NativeMenuItem { Header: "No Remote Targets" } item
                && !item.IsEnabled;
        }

        var targets = vm.RemoteRunTargets;
        if (menu.Items.Count != targets.Count)
        {
            return false;
        }

        for (int i = 0; i < targets.Count; i++)
        {
            // Order matters and headers are compared ordinally, so a reordered list or a case-only
            // rename counts as a mismatch.
            if (menu.Items[i] is not NativeMenuItem item ||
                !string.Equals(item.Header, targets[i].DisplayName, StringComparison.Ordinal) ||
                item.IsEnabled != vm.CanRun)
            {
                return false;
            }
        }

        return true;
    }
}
