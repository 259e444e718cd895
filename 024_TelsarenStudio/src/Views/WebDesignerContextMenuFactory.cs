/*
 * Builds the Avalonia context menus for the web page designer: for controls, for components, for
 * the empty canvas, and for the page and slot nodes of the hierarchy tree. Each public Create
 * method puts together items from shared private helpers for clipboard, delete and duplicate,
 * move, layout and navigation. Their click handlers call the designer view model, often after
 * first selecting the item or moving to a surface. Cut and copy also write the view model's
 * clipboard text to the system clipboard through the view's TopLevel, and paste tries system
 * clipboard text before the view model's own paste. Labels, enabled states and move targets are
 * fixed when the menu is built, from the selection and hierarchy at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
{
    /// <summary>
    /// Builds context menus for Web Page Designer surfaces and hierarchy nodes.
    /// </summary>
    internal static class WebDesignerContextMenuFactory
    {
        /// <summary>
        /// Builds the menu for a designer control. The Add Event Handler item and its separator
        /// appear only when CreateAvailable returns at least one event for the control's type, name
        /// and the page code. When hierarchyNode is given, paste first navigates to that node's
        /// resolved surface, and View Code acts on the node. When it is null, paste goes to the
        /// current surface and View Code runs the control's double-click activation.
        /// </summary>
        public static ContextMenu CreateControlMenu(
            Control view,
            WebPageDesignerViewModel vm,
            WebDesignerItemViewModel item,
            WebDesignerHierarchyNodeViewModel? hierarchyNode = null)
        {
            var menu = new ContextMenu();
            var availableEvents = WebControlEventPickerItems.CreateAvailable(item.Type, item.Name, vm.Page.Code);

            if (availableEvents.Count > 0)
            {
                var addHandler = new MenuItem { Header = "Add Event Handler…" };
                addHandler.Click += async (_, _) =>
                    await AddControlEventHandlersAsync(view, vm, item, availableEvents);
                menu.Items.Add(addHandler);
                menu.Items.Add(new Separator());
            }

            // The conditional sits inside the lambda, so the paste path is chosen on each click
            // from the captured hierarchyNode.
            AddClipboardItems(menu, view, vm, pasteAction: () => hierarchyNode is not null
                ? PasteIntoNodeAsync(view, vm, hierarchyNode)
                : PasteFromSystemClipboardAsync(view, vm));

            menu.Items.Add(new Separator());

            // The separator is added only when the Move to submenu has at least one target, so two
            // separators never end up next to each other.
            if (AddMoveItems(menu, vm))
                menu.Items.Add(new Separator());

            AddLayoutItems(menu, vm);
            menu.Items.Add(new Separator());
            // Delete and duplicate act on the whole current selection, not only on item, so the
            // labels become plural when more than one control is selected.
            AddDeleteAndDuplicateItems(
                menu,
                vm,
                pluraliseBySelection: true,
                deleteAction: () => vm.DeleteSelection(),
                duplicateAction: () => vm.DuplicateSelection());
            AddNavigationItems(menu, view, vm, hierarchyNode, () => WebControlEventActivation.HandleControlDoubleClickAsync(view, vm, item));
            return menu;
        }

        /// <summary>
        /// Builds the menu for a non-visual component. Cut, copy and duplicate first select the
        /// component, because the view model's clipboard and duplicate operations work on the
        /// current selection. Delete targets the component directly. Paste passes a null node, so
        /// it pastes onto the current surface without navigating anywhere.
        /// </summary>
        public static ContextMenu CreateComponentMenu(
            Control view,
            WebPageDesignerViewModel vm,
            WebComponentItemViewModel timer,
            WebDesignerHierarchyNodeViewModel? hierarchyNode = null)
        {
            var menu = new ContextMenu();

            // The item appears when at least one of the component's events has no handler named
            // Name_Event in the page code. For example, a component "T1" with event "Tick" is
            // checked for a declaration "T1_Tick".
            var hasEventHandler = timer.Model.Events.Any(name =>
                !WebHandlerSource.HasHandlerDeclaration(vm.Page.Code, $"{timer.Name}_{name}"));

            if (hasEventHandler)
            {
                var addHandler = new MenuItem { Header = "Add Event Handler…" };
                addHandler.Click += async (_, _) =>
                {
                    vm.SelectComponent(timer);
                    await WebControlEventActivation.HandleComponentDoubleClickAsync(view, vm, timer);
                };
                menu.Items.Add(addHandler);
                menu.Items.Add(new Separator());
            }

            AddClipboardItems(
                menu,
                view,
                vm,
                pasteAction: () => PasteIntoNodeAsync(view, vm, null),
                selectForClipboard: () => vm.SelectComponent(timer));
            menu.Items.Add(new Separator());
            AddDeleteAndDuplicateItems(
                menu,
                vm,
                pluraliseBySelection: false,
                deleteAction: () => vm.DeleteComponent(timer),
                duplicateAction: () =>
                {
                    vm.SelectComponent(timer);
                    vm.DuplicateSelection();
                });
            AddNavigationItems(menu, view, vm, hierarchyNode, () => WebControlEventActivation.HandleComponentDoubleClickAsync(view, vm, timer));
            return menu;
        }

        /// <summary>
        /// Clears the selection as soon as the menu is built, so the canvas menu never acts on a
        /// leftover selection. Paste uses the current surface, and View Code opens the page's code.
        /// </summary>
        public static ContextMenu CreateSurfaceMenu(Control view, WebPageDesignerViewModel vm)
        {
            vm.ClearSelection();
            var menu = new ContextMenu();
            AddPageEventHandlerItem(menu, view);
            menu.Items.Add(new Separator());
            AddSurfaceSelectionItems(menu, vm);
            menu.Items.Add(new Separator());
            var paste = new MenuItem
            {
                Header = "Paste",
                InputGesture = PlatformGesture(Key.V),
            };
            paste.Click += async (_, _) => await PasteFromSystemClipboardAsync(view, vm);
            menu.Items.Add(paste);
            menu.Items.Add(new Separator());
            AddViewCodeItem(menu, () =>
            {
                vm.ClearSelection();
                vm.RequestPageCodeView();
                return Task.CompletedTask;
            });
            return menu;
        }

        /// <summary>
        /// Builds the menu for the page root node of the hierarchy. Its paste resolves to the root
        /// surface (a null slot id) and navigates there before pasting.
        /// </summary>
        public static ContextMenu CreatePageMenu(
            Control view,
            WebPageDesignerViewModel vm,
            WebDesignerHierarchyNodeViewModel node)
        {
            var menu = new ContextMenu();
            AddPageEventHandlerItem(menu, view);
            menu.Items.Add(new Separator());
            AddRootSelectionItems(menu, vm);
            menu.Items.Add(new Separator());
            var paste = new MenuItem
            {
                Header = "Paste",
                InputGesture = PlatformGesture(Key.V),
            };
            paste.Click += async (_, _) => await PasteIntoNodeAsync(view, vm, node);
            menu.Items.Add(paste);
            AddNavigationItems(menu, view, vm, node, () => ViewNodeCodeAsync(view, vm, node));
            return menu;
        }

        /// <summary>
        /// Slot nodes get only a paste into that slot plus the navigation items.
        /// </summary>
        public static ContextMenu CreateSlotMenu(
            Control view,
            WebPageDesignerViewModel vm,
            WebDesignerHierarchyNodeViewModel node)
        {
            var menu = new ContextMenu();
            var paste = new MenuItem
            {
                Header = "Paste",
                InputGesture = PlatformGesture(Key.V),
            };
            paste.Click += async (_, _) => await PasteIntoNodeAsync(view, vm, node);
            menu.Items.Add(paste);
            AddNavigationItems(menu, view, vm, node, () => ViewNodeCodeAsync(view, vm, node));
            return menu;
        }

        /// <summary>
        /// Finds the main window view model through the view's top-level Window and its
        /// DataContext. If the view is not hosted in a Window, or the DataContext is a different
        /// type, the item is disabled and a click does nothing. The enabled state is read once,
        /// when the menu is built.
        /// </summary>
        private static void AddPageEventHandlerItem(ContextMenu menu, Control view)
        {
            var window = TopLevel.GetTopLevel(view) as Window;
            var mainVm = (window?.DataContext as MainWindowViewModel);
            var addHandler = new MenuItem
            {
                Header = "Add Event Handler…",
                IsEnabled = mainVm?.CanAddEventHandler ?? false,
            };
            addHandler.Click += (_, _) => mainVm?.AddEventHandlerCommand.Execute(null);
            menu.Items.Add(addHandler);
        }

        /// <summary>
        /// Shows the event picker as a modal dialog owned by the hosting window. It returns without
        /// changes if there is no Window or the picker is not confirmed. Otherwise it passes the
        /// names of the chosen events to the view model.
        /// </summary>
        private static async Task AddControlEventHandlersAsync(
            Control view,
            WebPageDesignerViewModel vm,
            WebDesignerItemViewModel control,
            List<EventDefinitionItem> availableEvents)
        {
            if (TopLevel.GetTopLevel(view) is not Window window)
                return;

            var picker = new EventHandlerPickerDialog(control.Name, availableEvents);
            await picker.ShowDialog(window);
            if (!picker.Confirmed)
                return;

            vm.AddControlEventHandlers(control.Name, picker.SelectedEvents.Select(item => item.Name));
        }

        /// <summary>
        /// selectForClipboard runs before cut and copy, so the selection-based view model
        /// operations act on the intended item. The paste behaviour is supplied entirely by the
        /// caller.
        /// </summary>
        private static void AddClipboardItems(
            ContextMenu menu,
            Control view,
            WebPageDesignerViewModel vm,
            Func<Task> pasteAction,
            Action? selectForClipboard = null)
        {
            var cut = new MenuItem
            {
                Header = "Cut",
                InputGesture = PlatformGesture(Key.X),
            };
            cut.Click += async (_, _) =>
            {
                selectForClipboard?.Invoke();
                await CutSelectionWithSystemClipboardAsync(view, vm);
            };
            menu.Items.Add(cut);

            var copy = new MenuItem
            {
                Header = "Copy",
                InputGesture = PlatformGesture(Key.C),
            };
            copy.Click += async (_, _) =>
            {
                selectForClipboard?.Invoke();
                await CopySelectionWithSystemClipboardAsync(view, vm);
            };
            menu.Items.Add(copy);

            var paste = new MenuItem
            {
                Header = "Paste",
                InputGesture = PlatformGesture(Key.V),
            };
            paste.Click += async (_, _) => await pasteAction();
            menu.Items.Add(paste);
        }

        private static void AddDeleteAndDuplicateItems(
            ContextMenu menu,
            WebPageDesignerViewModel vm,
            bool pluraliseBySelection,
            Action deleteAction,
            Action duplicateAction)
        {
            // A plural label needs both the flag and more than one selected control. For example,
            // three selected gives "Delete Selected Controls", while component menus pass false
            // and always show "Delete".
            var plural = pluraliseBySelection && vm.SelectedControls.Count > 1;
            var delete = new MenuItem { Header = plural ? "Delete Selected Controls" : "Delete" };
            delete.Click += (_, _) => deleteAction();
            menu.Items.Add(delete);
            menu.Items.Add(new Separator());

            var duplicate = new MenuItem
            {
                Header = plural ? "Duplicate Selected Controls" : "Duplicate",
                InputGesture = MainWindow.CreateDuplicateKeyGesture(OperatingSystem.IsMacOS()),
            };
            duplicate.Click += (_, _) => duplicateAction();
            menu.Items.Add(duplicate);
        }

        /// <summary>
        /// The single Layout submenu item is enabled or disabled from the view model's state when
        /// the menu is built.
        /// </summary>
        private static void AddLayoutItems(ContextMenu menu, WebPageDesignerViewModel vm)
        {
            var formatting = new MenuItem { Header = "Layout" };
            var applyPlacementAll = new MenuItem
            {
                Header = "Apply Placement to All Breakpoints",
                IsEnabled = vm.CanApplySelectionToAllBreakpoints,
            };
            applyPlacementAll.Click += (_, _) => vm.ApplySelectedPlacementToAllBreakpoints();
            formatting.Items.Add(applyPlacementAll);
            menu.Items.Add(formatting);
        }

        /// <summary>
        /// Adds a Move to entry for every surface the current selection may legally move to. It
        /// returns whether the submenu was added, so the caller can decide whether a separator
        /// follows.
        /// </summary>
        private static bool AddMoveItems(ContextMenu menu, WebPageDesignerViewModel vm)
        {
            var moveTo = new MenuItem { Header = "Move to" };
            foreach (var (target, path) in EnumerateSurfaceTargets(vm.Hierarchy))
            {
                if (!CanMoveSelectionToSurface(vm, target))
                    continue;

                var item = new MenuItem { Header = path };
                // Each loop pass captures its own target, so every item moves the selection to its
                // own surface.
                item.Click += (_, _) => vm.MoveSelectionToSurface(target);
                moveTo.Items.Add(item);
            }

            if (moveTo.Items.Count == 0)
                return false;

            menu.Items.Add(moveTo);
            return true;
        }

        /// <summary>
        /// Always starts with a separator. With a hierarchy node, Show in Designer is added, and
        /// View Code uses ViewNodeCodeAsync for that node. canvasViewCodeAction is then ignored and
        /// is used only for canvas menus.
        /// </summary>
        private static void AddNavigationItems(
            ContextMenu menu,
            Control view,
            WebPageDesignerViewModel vm,
            WebDesignerHierarchyNodeViewModel? hierarchyNode,
            Func<Task> canvasViewCodeAction)
        {
            menu.Items.Add(new Separator());

            if (hierarchyNode is not null)
            {
                var showInDesigner = new MenuItem { Header = "Show in Designer" };
                showInDesigner.Click += (_, _) => WebDesignerHierarchyView.ShowNodeInDesigner(vm, hierarchyNode);
                menu.Items.Add(showInDesigner);
            }

            AddViewCodeItem(
                menu,
                hierarchyNode is not null
                    ? () => ViewNodeCodeAsync(view, vm, hierarchyNode)
                    : canvasViewCodeAction);
        }

        private static void AddViewCodeItem(ContextMenu menu, Func<Task> action)
        {
            var viewCode = new MenuItem { Header = "View Code" };
            viewCode.Click += async (_, _) => await action();
            menu.Items.Add(viewCode);
        }

        private static void AddSurfaceSelectionItems(ContextMenu menu, WebPageDesignerViewModel vm)
        {
            // Both Select All and the Select submenu are disabled when the surface has no
            // controls. The submenu lists controls sorted by name ignoring case, and clicking one
            // replaces the selection with just that control.
            var hasControls = vm.Controls.Count > 0;
            var selectAll = new MenuItem { Header = "Select All", IsEnabled = hasControls };
            selectAll.Click += (_, _) => vm.SelectAll();
            menu.Items.Add(selectAll);

            var selectSubmenu = new MenuItem { Header = "Select", IsEnabled = hasControls };
            foreach (var captured in vm.Controls.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                var item = new MenuItem { Header = captured.Name };
                item.Click += (_, _) => vm.SetSelection([captured]);
                selectSubmenu.Items.Add(item);
            }

            menu.Items.Add(selectSubmenu);
        }

        private static void AddRootSelectionItems(ContextMenu menu, WebPageDesignerViewModel vm)
        {
            var controlCount = vm.Document.Controls.Count;
            var selectAll = new MenuItem { Header = "Select All", IsEnabled = controlCount > 0 };
            selectAll.Click += (_, _) =>
            {
                // Navigates to the root surface (null slot id) before SelectAll, so the selection
                // applies to the page root rather than whichever surface was active.
                vm.NavigateToSurface(slotId: null);
                vm.SelectAll();
            };
            menu.Items.Add(selectAll);

            var selectSubmenu = new MenuItem
            {
                Header = "Select",
                IsEnabled = vm.Document.Controls.Any(),
            };
            // Lists every control from the document's pre-order enumeration, sorted by name
            // ignoring case. Each item captures only the control's Id and selects it through the
            // hierarchy.
            foreach (var control in vm.Document.ControlsPreOrder().OrderBy(control => control.Name, StringComparer.OrdinalIgnoreCase))
            {
                var controlId = control.Id;
                var item = new MenuItem { Header = control.Name };
                item.Click += (_, _) => vm.SelectHierarchyControl(controlId);
                selectSubmenu.Items.Add(item);
            }

            menu.Items.Add(selectSubmenu);
        }

        /// <summary>
        /// Opens code for a hierarchy node. A page node clears the selection and shows the page
        /// code. A component node selects the component and runs its activation. Any other node
        /// uses its own control, or failing that its OwnerControl, and does nothing when neither
        /// exists.
        /// </summary>
        internal static async Task ViewNodeCodeAsync(
            Control view,
            WebPageDesignerViewModel vm,
            WebDesignerHierarchyNodeViewModel node)
        {
            if (node.NodeKind == WebDesignerHierarchyNodeKind.Page)
            {
                vm.ClearSelection();
                vm.RequestPageCodeView();
                return;
            }

            if (node.Component is { } comp)
            {
                vm.SelectComponent(comp);
                await WebControlEventActivation.HandleComponentDoubleClickAsync(view, vm, comp);
                return;
            }

            var control = node.Control ?? node.OwnerControl;
            if (control is null)
                return;

            vm.SelectHierarchyControl(control.Id);
            await WebControlEventActivation.HandleControlDoubleClickAsync(view, vm, control);
        }

        internal static async Task<bool> CopySelectionWithSystemClipboardAsync(
            Control view,
            WebPageDesignerViewModel vm)
        {
            // The system clipboard is written only when the view model reports that something was
            // copied. The text is read after CopySelection runs.
            if (!vm.CopySelection())
                return false;
            await SetSystemClipboardTextAsync(view, vm.GetClipboardText());
            return true;
        }

        internal static async Task<bool> CutSelectionWithSystemClipboardAsync(
            Control view,
            WebPageDesignerViewModel vm)
        {
            // Here the clipboard text is read before CutSelection runs, unlike the copy path, and
            // that earlier text is what goes to the system clipboard.
            var text = vm.GetClipboardText();
            if (!vm.CutSelection())
                return false;
            await SetSystemClipboardTextAsync(view, text);
            return true;
        }

        internal static async Task<bool> PasteFromSystemClipboardAsync(
            Control view,
            WebPageDesignerViewModel vm)
        {
            // The text is null when the view has no top-level clipboard. The || means vm.Paste
            // runs only when pasting that text returns false.
            var text = TopLevel.GetTopLevel(view)?.Clipboard is { } clipboard
                ? await ClipboardExtensions.TryGetTextAsync(clipboard)
                : null;
            return vm.PasteFromClipboardText(text) || vm.Paste();
        }

        private static async Task<bool> PasteIntoNodeAsync(
            Control view,
            WebPageDesignerViewModel vm,
            WebDesignerHierarchyNodeViewModel? node)
        {
            // A null node pastes onto the current surface. If navigating to the node's target
            // fails, the paste stops with false before the clipboard is read.
            if (node is not null && !TryNavigateToPasteTarget(vm, node))
                return false;

            var text = TopLevel.GetTopLevel(view)?.Clipboard is { } clipboard
                ? await ClipboardExtensions.TryGetTextAsync(clipboard)
                : null;
            return vm.PasteFromClipboardText(text) || vm.Paste();
        }

        private static async Task SetSystemClipboardTextAsync(Control view, string? text)
        {
            // Null or empty text is never written, so whatever the system clipboard held stays
            // there. Nothing happens when no clipboard is available.
            if (string.IsNullOrEmpty(text))
                return;
            if (TopLevel.GetTopLevel(view)?.Clipboard is { } clipboard)
                await ClipboardExtensions.SetTextAsync(clipboard, text);
        }

        private static bool TryNavigateToPasteTarget(
            WebPageDesignerViewModel vm,
            WebDesignerHierarchyNodeViewModel node)
        {
            var target = ResolvePasteTarget(vm, node);
            if (!target.IsValid)
                return false;

            // No navigation happens when the target slot is already active. Otherwise the result
            // of NavigateToSurface decides success.
            return vm.ActiveSurfaceSlotId == target.SlotId
                || vm.NavigateToSurface(target.SlotId);
        }

        /// <summary>
        /// Maps a hierarchy node to the surface that a paste should land on. A page node maps to
        /// the root (null slot), and a slot node maps to its own slot. A node without a control,
        /// such as a component node, is invalid. A control that has no slots resolves to the
        /// surface containing it, or to invalid when no containing surface is found.
        /// </summary>
        private static WebSurfaceTarget ResolvePasteTarget(
            WebPageDesignerViewModel vm,
            WebDesignerHierarchyNodeViewModel node)
        {
            if (node.NodeKind == WebDesignerHierarchyNodeKind.Page)
                return new WebSurfaceTarget(true, null);

            if (node is { NodeKind: WebDesignerHierarchyNodeKind.Slot, SlotId: { } slotId })
                return new WebSurfaceTarget(true, slotId);

            if (node.Control is not { } control)
                return WebSurfaceTarget.Invalid;

            if (control.Model.Slots.Count > 0)
            {
                // A TabPanel targets its selected tab's slot, with the index clamped into range.
                // For example, index 5 with 3 slots gives 2, and -1 gives 0. Other slotted
                // controls use their first slot. The checked cast throws OverflowException when
                // the value does not fit in an int.
                var selectedIndex = control.Type.Equals("TabPanel", StringComparison.OrdinalIgnoreCase)
                    ? Math.Clamp(checked((int)control.GetInteger("SelectedTabIndex")), 0, control.Model.Slots.Count - 1)
                    : 0;
                return new WebSurfaceTarget(true, control.Model.Slots[selectedIndex].Id);
            }

            var containing = vm.Document.FindContainingSurface(control.Id);
            return containing is null
                ? WebSurfaceTarget.Invalid
                : new WebSurfaceTarget(true, containing.SlotId);
        }

        /// <summary>
        /// Walks each root in turn, starting the path with the root's display name.
        /// </summary>
        private static IEnumerable<(Guid? SlotId, string Path)> EnumerateSurfaceTargets(
            IEnumerable<WebDesignerHierarchyNodeViewModel> roots)
        {
            foreach (var root in roots)
            {
                foreach (var target in EnumerateSurfaceTargets(root, root.DisplayName))
                    yield return target;
            }
        }

        private static IEnumerable<(Guid? SlotId, string Path)> EnumerateSurfaceTargets(
            WebDesignerHierarchyNodeViewModel node,
            string path)
        {
            // A surface node yields its own slot. A non-surface GroupBox control yields its first
            // slot, so group boxes appear as move targets under their own path. Nodes that match
            // neither case still have their children walked.
            if (node.IsSurface)
                yield return (node.SlotId, path);
            else if (node.Control is { } groupControl &&
                groupControl.Type.Equals("GroupBox", StringComparison.OrdinalIgnoreCase) &&
                groupControl.Model.Slots.FirstOrDefault() is { } groupSlot)
                yield return (groupSlot.Id, path);

            foreach (var child in node.Children)
            {
                // Child paths are joined with arrows. For example, a child "B" under path "A"
                // becomes "A → B", and its child "C" becomes "A → B → C".
                foreach (var target in EnumerateSurfaceTargets(child, $"{path} → {child.DisplayName}"))
                    yield return target;
            }
        }

        /// <summary>
        /// Allows a move only when something is selected and no selected control rules it out. A
        /// control rules it out when it already sits on the target surface: both at the root (null)
        /// or in the same slot. It also rules it out when the target slot lies inside that
        /// control's own subtree, which would nest the control inside itself.
        /// </summary>
        private static bool CanMoveSelectionToSurface(
            WebPageDesignerViewModel vm,
            Guid? targetSlotId)
        {
            if (vm.SelectedControls.Count == 0)
                return false;

            foreach (var control in vm.SelectedControls)
            {
                var containing = vm.Document.FindContainingSurface(control.Id);
                if ((containing is null && targetSlotId is null)
                    || containing?.SlotId == targetSlotId)
                    return false;

                if (TargetSlotIsInSubtree(targetSlotId, control.Model))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Searches the source control's slots and, recursively, the slots of the controls inside
        /// them. A null target means the root surface, which is never inside a control, so it
        /// returns false.
        /// </summary>
        private static bool TargetSlotIsInSubtree(Guid? targetSlotId, WebControlModel source)
        {
            if (targetSlotId is null)
                return false;
            foreach (var slot in source.Slots)
            {
                if (slot.Id == targetSlotId)
                    return true;
                if (slot.Controls.Any(child => TargetSlotIsInSubtree(targetSlotId, child)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The gesture shown beside menu items uses Cmd (Meta) on macOS and Ctrl on every other
        /// platform.
        /// </summary>
        private static KeyGesture PlatformGesture(Key key) =>
            new(key, OperatingSystem.IsMacOS()
                ? KeyModifiers.Meta
                : KeyModifiers.Control);
    }
}
