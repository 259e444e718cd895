/*
 * Builds Avalonia context menus for a form designer tab: one for a clicked control, one for the
 * design root, one for a hierarchy panel node and one for the empty workspace. Each public builder
 * creates a fresh ContextMenu and appends groups through the private Add helpers. Most helpers
 * read the tab view model while the menu is being built to decide whether to add items, which
 * header to show and whether to enable them. They then wire Click handlers that call back into
 * that same view model. Clipboard work uses plain text on the host's owner window, and code
 * navigation for controls passes through double-click handling so an event picker can open first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal static class DesignerContextMenuFactory
{
    /// <summary>
    /// Builds the groups in a fixed order: event handlers, clipboard, the optional move and layout
    /// entries with their own trailing separators, fill parent, ScrollBox editing, delete and
    /// duplicate, then navigation. Headers and enabled flags are computed once here, so they
    /// reflect the selection at the moment the menu opens.
    /// </summary>
    public static ContextMenu CreateControlMenu(
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerControlViewModel control,
        DesignerMenuSurface surface = DesignerMenuSurface.Canvas,
        DesignerHierarchyNodeViewModel? hierarchyNode = null)
    {
        var menu = new ContextMenu();

        AddEventHandlerItems(menu, host, vm, control);
        AddClipboardItems(menu, host, vm, control);
        AddSeparator(menu);
        // The separator is added only when the call returns true, so a skipped move entry does not
        // leave two separators in a row.
        if (DesignerMoveMenu.AddMenuItem(menu, vm, control))
            AddSeparator(menu);
        if (AddLayoutItems(menu, vm))
            AddSeparator(menu);
        AddFillParentItem(menu, vm, control);
        AddScrollBoxEditItem(menu, vm, control);
        AddDeleteAndDuplicateItems(menu, vm);
        AddNavigationItems(menu, vm, surface, hierarchyNode, () =>
            ViewControlCodeAsync(host, vm, control));

        return menu;
    }

    public static ContextMenu CreateRootMenu(
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerHierarchyNodeViewModel? hierarchyNode = null)
    {
        var menu = new ContextMenu();

        // The event handler entry appears only when the owner window's DataContext is a
        // MainWindowViewModel, and its enabled state is read once at build time.
        if (host.MenuOwner?.DataContext is MainWindowViewModel mainVm)
        {
            var addHandler = new MenuItem
            {
                Header = "Add Event Handler…",
                IsEnabled = mainVm.CanAddEventHandler,
            };
            addHandler.Click += (_, _) => mainVm.AddEventHandlerCommand.Execute(null);
            menu.Items.Add(addHandler);
            AddSeparator(menu);
        }

        AddSelectionItems(menu, vm);
        AddSeparator(menu);
        AddPasteItem(menu, host, vm);

        // A null hierarchy node selects the Canvas surface, which suppresses Show in Designer. The
        // synchronous ViewRootCode is wrapped in a completed task so it fits the Func<Task>
        // parameter.
        AddNavigationItems(menu, vm, hierarchyNode is null
            ? DesignerMenuSurface.Canvas
            : DesignerMenuSurface.Hierarchy, hierarchyNode, () =>
        {
            ViewRootCode(vm);
            return Task.CompletedTask;
        });

        return menu;
    }

    public static ContextMenu CreatePanelMenu(
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerHierarchyNodeViewModel node)
    {
        var menu = new ContextMenu();

        // The target is resolved while the menu is built, from the node's panel host and panel
        // index, so a paste lands in that specific panel.
        var pasteTarget = vm.ResolveDesignerPasteTarget(node.PanelHost, node.PanelIndex);
        AddPasteItem(menu, host, vm, pasteTarget);
        AddNavigationItems(menu, vm, DesignerMenuSurface.Hierarchy, node, () =>
            ViewNodeCodeAsync(host, vm, node));

        return menu;
    }

    public static ContextMenu CreateWorkspaceMenu(
        IDesignerMenuHost host,
        ItemTabViewModel vm)
    {
        var menu = new ContextMenu();

        AddSelectionItems(menu, vm);
        AddSeparator(menu);
        AddPasteItem(menu, host, vm);

        return menu;
    }

    private static void AddEventHandlerItems(
        ContextMenu menu,
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerControlViewModel control)
    {
        // When the control has no available events, neither the item nor its separator is added,
        // so the menu starts directly with Cut.
        var availableEvents = vm.GetAvailableControlEvents(control.Name, control.BaseControlType);
        if (availableEvents.Count == 0)
            return;

        var addHandler = new MenuItem { Header = "Add Event Handler…" };
        addHandler.Click += async (_, _) =>
            await ShowEventHandlerPickerAsync(host, vm, control, availableEvents);
        menu.Items.Add(addHandler);
        AddSeparator(menu);
    }

    internal static async Task ShowEventHandlerPickerAsync(
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerControlViewModel control,
        List<EventDefinitionItem> availableEvents)
    {
        // The picker is modal to the owner window, so without an owner nothing is shown and
        // nothing changes.
        var owner = host.MenuOwner;
        if (owner is null)
            return;

        var dialog = new EventHandlerPickerDialog(control.Name, availableEvents);
        await dialog.ShowDialog(owner);

        // Handlers are added by event name, and the code view is switched on only when the dialog
        // was confirmed with at least one event chosen. Cancelling or choosing nothing leaves the
        // view model untouched.
        if (dialog.Confirmed && dialog.SelectedEvents is { Count: > 0 } selectedEvents)
        {
            vm.AddControlEventHandlers(control.Name,
                selectedEvents.Select(selectedEvent => selectedEvent.Name));
            vm.IsCodeViewActive = true;
        }
    }

    private static void AddClipboardItems(
        ContextMenu menu,
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerControlViewModel contextControl)
    {
        var cut = new MenuItem
        {
            Header = "Cut",
            InputGesture = PlatformGesture(Key.X),
        };
        cut.Click += async (_, _) => await CutSelectionAsync(host, vm);
        menu.Items.Add(cut);

        var copy = new MenuItem
        {
            Header = "Copy",
            InputGesture = PlatformGesture(Key.C),
        };
        copy.Click += async (_, _) => await CopySelectionAsync(host, vm);
        menu.Items.Add(copy);

        var paste = new MenuItem
        {
            Header = "Paste",
            InputGesture = PlatformGesture(Key.V),
        };
        paste.Click += async (_, _) => await PasteAsync(host, vm, contextControl);
        menu.Items.Add(paste);
    }

    internal static async Task<bool> CopySelectionAsync(IDesignerMenuHost host, ItemTabViewModel vm)
    {
        // The pattern is true both for a null vm and for an empty selection, so either case
        // returns false before the clipboard is touched.
        if (vm?.SelectedDesignerControls.Count is not > 0)
            return false;

        var clipboard = host.MenuOwner?.Clipboard;
        var text = vm.GetDesignerClipboardText();
        // A missing owner window or empty clipboard text also returns false, which
        // CutSelectionAsync relies on.
        if (clipboard is null || string.IsNullOrEmpty(text))
            return false;

        await clipboard.SetTextAsync(text);
        return true;
    }

    internal static async Task<bool> CutSelectionAsync(IDesignerMenuHost host, ItemTabViewModel vm)
    {
        // Deletion runs only after the copy reported success, so a failed copy never removes
        // controls. The delete command acts on the current selection.
        if (vm is null || !await CopySelectionAsync(host, vm))
            return false;

        vm.DeleteSelectedDesignerControlCommand.Execute(null);
        return true;
    }

    private static async Task PasteAsync(
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerControlViewModel contextControl)
    {
        var clipboard = host.MenuOwner?.Clipboard;
        // When no clipboard is available, null text is passed on. The paste target is resolved
        // from the right-clicked control when the item is clicked, not when the menu is built.
        var text = clipboard is null ? null : await clipboard.TryGetTextAsync();
        vm.PasteDesignerClipboardText(text, vm.ResolveDesignerPasteTarget(contextControl));
    }

    private static bool AddLayoutItems(ContextMenu menu, ItemTabViewModel vm)
    {
        // The Layout submenu is added only if the selection holds at least one visual control. The
        // bool result tells CreateControlMenu whether to follow it with a separator.
        if (!vm.SelectedDesignerControls.Any(control => !control.IsNonVisual))
            return false;

        var layout = new MenuItem { Header = "Layout" };
        var hasEditableSelection = vm.HasSelectedUnlockedDesignerControls;
        // Spacing needs at least three unlocked visual controls. For example, two unlocked and one
        // locked control count as 2, so both spacing items are disabled while alignment still
        // follows hasEditableSelection.
        var visualSelectionCount = vm.SelectedDesignerControls.Count(control => !control.IsNonVisual && !control.IsLocked);

        // The lock toggle is always enabled, because it must also work when every selected control
        // is locked.
        AddLayoutActionItem(layout, GetSelectedControlLockMenuHeader(vm), true,
            () => vm.ToggleSelectedDesignerControlsLocked());
        layout.Items.Add(new Separator());

        AddLayoutActionItem(layout, "Bring to Front", hasEditableSelection,
            () => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Front));
        AddLayoutActionItem(layout, "Move Backward", hasEditableSelection,
            () => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Backward));
        AddLayoutActionItem(layout, "Move Forward", hasEditableSelection,
            () => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Forward));
        AddLayoutActionItem(layout, "Send to Back", hasEditableSelection,
            () => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Back));
        layout.Items.Add(new Separator());

        AddLayoutActionItem(layout, "Fill Height", hasEditableSelection,
            () => vm.FillSelectedDesignerControls(DesignerLayoutAxis.Vertical));
        AddLayoutActionItem(layout, "Fill Width", hasEditableSelection,
            () => vm.FillSelectedDesignerControls(DesignerLayoutAxis.Horizontal));
        layout.Items.Add(new Separator());

        AddLayoutActionItem(layout, "Align Bottom", hasEditableSelection,
            () => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Bottom));
        AddLayoutActionItem(layout, "Align Left", hasEditableSelection,
            () => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Left));
        AddLayoutActionItem(layout, "Align Right", hasEditableSelection,
            () => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Right));
        AddLayoutActionItem(layout, "Align Top", hasEditableSelection,
            () => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Top));
        layout.Items.Add(new Separator());

        AddLayoutActionItem(layout, "Space Horizontally",
            visualSelectionCount >= 3,
            () => vm.SpaceSelectedDesignerControls(DesignerLayoutAxis.Horizontal));
        AddLayoutActionItem(layout, "Space Vertically",
            visualSelectionCount >= 3,
            () => vm.SpaceSelectedDesignerControls(DesignerLayoutAxis.Vertical));

        menu.Items.Add(layout);
        return true;
    }

    private static string GetSelectedControlLockMenuHeader(ItemTabViewModel vm)
    {
        // Non-visual controls are ignored. With one visual control the header is Lock or Unlock.
        // With several, any unlocked control yields Lock Selected Controls; for example, one
        // locked and one unlocked gives Lock. The list is never empty here, because AddLayoutItems
        // already checked for a visual control.
        var controls = vm.SelectedDesignerControls.Where(control => !control.IsNonVisual).ToList();
        var hasUnlockedSelection = controls.Any(control => !control.IsLocked);

        if (controls.Count == 1)
            return hasUnlockedSelection ? "Lock" : "Unlock";

        return hasUnlockedSelection ? "Lock Selected Controls" : "Unlock Selected Controls";
    }

    /// <summary>
    /// Items are created enabled and then disabled as needed, so the action stays wired even while
    /// the item cannot be clicked.
    /// </summary>
    private static void AddLayoutActionItem(MenuItem parent, string header, bool isEnabled, Action action)
    {
        var item = CreateActionMenuItem(header, action);
        item.IsEnabled = isEnabled;
        parent.Items.Add(item);
    }

    private static void AddFillParentItem(
        ContextMenu menu,
        ItemTabViewModel vm,
        DesignerControlViewModel control)
    {
        // Both the item and its separator are skipped when the view model reports the control
        // cannot fill its parent.
        if (!vm.CanFillDesignerControlParent(control))
            return;

        menu.Items.Add(CreateActionMenuItem("Fill Parent", () => vm.FillDesignerControlParent(control)));
        AddSeparator(menu);
    }

    private static void AddScrollBoxEditItem(
        ContextMenu menu,
        ItemTabViewModel vm,
        DesignerControlViewModel control)
    {
        // The base type is matched case-insensitively. If this ScrollBox is already being edited,
        // the item offers to exit instead of entering again.
        if (!control.BaseControlType.Equals("ScrollBox", StringComparison.OrdinalIgnoreCase))
            return;

        if (vm.IsScrollBoxContentsEditing(control))
        {
            menu.Items.Add(CreateActionMenuItem("Exit Contents Editing", () =>
                vm.RequestExitScrollBoxContentsEditing()));
        }
        else
        {
            menu.Items.Add(CreateActionMenuItem("Edit Contents", () =>
                vm.RequestScrollBoxContentsEditing(control)));
        }

        AddSeparator(menu);
    }

    private static void AddDeleteAndDuplicateItems(ContextMenu menu, ItemTabViewModel vm)
    {
        // The plural headers depend only on the selection count, and both actions operate on the
        // whole selection rather than only on the right-clicked control.
        var hasMultiSelection = vm.SelectedDesignerControls.Count > 1;
        menu.Items.Add(CreateActionMenuItem(
            hasMultiSelection ? "Delete Selected Controls" : "Delete",
            () => vm.DeleteSelectedDesignerControlCommand.Execute(null)));
        AddSeparator(menu);

        var duplicate = new MenuItem
        {
            Header = hasMultiSelection ? "Duplicate Selected Controls" : "Duplicate",
            InputGesture = MainWindow.CreateDuplicateKeyGesture(OperatingSystem.IsMacOS()),
        };
        duplicate.Click += (_, _) => vm.DuplicateSelectedDesignerControls();
        menu.Items.Add(duplicate);
    }

    private static void AddNavigationItems(
        ContextMenu menu,
        ItemTabViewModel vm,
        DesignerMenuSurface surface,
        DesignerHierarchyNodeViewModel? hierarchyNode,
        Func<Task> viewCodeAction)
    {
        // The navigation group always starts with a separator, so each builder can call it without
        // adding one itself.
        AddSeparator(menu);

        if (surface == DesignerMenuSurface.Hierarchy && hierarchyNode is not null)
        {
            var showInDesigner = new MenuItem { Header = "Show in Designer" };
            showInDesigner.Click += (_, _) => DesignerHierarchyView.ShowNodeInDesigner(vm, hierarchyNode);
            menu.Items.Add(showInDesigner);
        }

        var viewCode = new MenuItem { Header = "View Code" };
        // The supplied action is awaited inside the handler, so the dialog opened by View Code
        // runs within this click.
        viewCode.Click += async (_, _) => await viewCodeAction();
        menu.Items.Add(viewCode);
    }

    public static async Task HandleControlDoubleClickAsync(
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerControlViewModel control)
    {
        // The picker opens only when the view model asks for it and supplies a non-empty event
        // list. Any other result returns here with no dialog.
        var result = vm.HandleDesignerControlDoubleClick(control);
        if (result.Action != DesignerDoubleClickAction.ShowEventPicker
            || result.AvailableEvents is not { Count: > 0 })
        {
            return;
        }

        await ShowEventHandlerPickerAsync(host, vm, control, result.AvailableEvents);
    }

    public static async Task ViewControlCodeAsync(
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerControlViewModel control)
    {
        // The control is selected first so the double-click handling and any code view that
        // follows refer to it.
        vm.SetSelection([control]);
        await HandleControlDoubleClickAsync(host, vm, control);
    }

    public static void ViewRootCode(ItemTabViewModel vm)
    {
        // Clearing both the selection and the member node makes the code view show the root rather
        // than a control or member, and focus then moves to the editor.
        vm.ClearSelection();
        vm.SelectedMemberNode = null;
        vm.IsCodeViewActive = true;
        vm.RequestEditorFocus();
    }

    public static async Task ViewNodeCodeAsync(
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        DesignerHierarchyNodeViewModel node)
    {
        switch (node.NodeKind)
        {
            case DesignerHierarchyNodeKind.Root:
                ViewRootCode(vm);
                break;
            // A panel node with no host, or a control node with no control, matches no case and
            // does nothing.
            case DesignerHierarchyNodeKind.Panel when node.PanelHost is { } panelHost:
                vm.SetSelection([panelHost]);
                await HandleControlDoubleClickAsync(host, vm, panelHost);
                break;
            case DesignerHierarchyNodeKind.Control when node.Control is { } control:
                await ViewControlCodeAsync(host, vm, control);
                break;
        }
    }

    private static void AddSelectionItems(ContextMenu menu, ItemTabViewModel vm)
    {
        // The control list is copied when the menu is built, so Select All selects the controls
        // that existed at that moment, even if the designer changes later.
        var controls = vm.DesignerControls.ToList();
        var hasControls = controls.Count > 0;

        var selectAll = new MenuItem { Header = "Select All", IsEnabled = hasControls };
        selectAll.Click += (_, _) => vm.SetSelection(controls);
        menu.Items.Add(selectAll);

        var select = new MenuItem { Header = "Select", IsEnabled = hasControls };
        // The Select submenu lists controls by name using case-insensitive ordinal order, and both
        // entries are disabled when the designer has no controls.
        foreach (var control in controls.OrderBy(control => control.Name, StringComparer.OrdinalIgnoreCase))
        {
            var capturedControl = control;
            var item = new MenuItem { Header = capturedControl.Name };
            // Each item's handler selects only its own control, replacing any current selection.
            item.Click += (_, _) => vm.SetSelection([capturedControl]);
            select.Items.Add(item);
        }
        menu.Items.Add(select);
    }

    private static void AddPasteItem(
        ContextMenu menu,
        IDesignerMenuHost host,
        ItemTabViewModel vm,
        ItemTabViewModel.DesignerPasteTarget? target = null)
    {
        var paste = new MenuItem
        {
            Header = "Paste",
            InputGesture = PlatformGesture(Key.V),
        };
        // The clipboard is read when the item is clicked, and a null target is passed through
        // unchanged for the view model to interpret.
        paste.Click += async (_, _) =>
        {
            var clipboard = host.MenuOwner?.Clipboard;
            var text = clipboard is null ? null : await clipboard.TryGetTextAsync();
            vm.PasteDesignerClipboardText(text, target);
        };
        menu.Items.Add(paste);
    }

    /// <summary>
    /// Uses Meta (Command) on macOS and Control elsewhere for the cut, copy and paste gestures.
    /// </summary>
    private static KeyGesture PlatformGesture(Key key) =>
        new(key, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control);

    private static MenuItem CreateActionMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        // Adapts a plain Action to the Click event by ignoring the sender and event arguments.
        item.Click += (_, _) => action();
        return item;
    }

    private static void AddSeparator(ContextMenu menu)
    {
        menu.Items.Add(new Separator());
    }
}
