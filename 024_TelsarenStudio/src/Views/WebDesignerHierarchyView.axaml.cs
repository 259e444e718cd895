/*
 * Keeps a tree of hierarchy nodes and the designer view model's selection in step in both
 * directions, and turns tree gestures into designer commands. Tree clicks flow through
 * OnTreeSelectionChanged into the view model. View model selection changes and hierarchy
 * collection changes are merged into one background dispatcher post, which rebuilds the tree
 * selection from SelectedControls or SelectedComponent. A shared suppress flag stops that rebuild
 * from coming back as a user selection. Pointer handlers record a pending drag when a control node
 * is left-pressed and start a move drag once both the hold time and the distance are exceeded.
 * Drop handlers resolve the node under the pointer into a page or slot and ask the view model to
 * move the selection there.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Hierarchy panel for the Web designer. Selection mirrors the layout list
/// and the page dropdown: clicks are routed through properties on
/// <see cref="WebPageDesignerViewModel"/>.
/// </summary>
public partial class WebDesignerHierarchyView : UserControl
{
    /// <summary>
    /// Movement under this many pixels on both axes is not a drag; crossing it on either axis is
    /// enough.
    /// </summary>
    private const double DragThreshold = 4;
    /// <summary>
    /// Minimum milliseconds between press and move before a drag may begin, compared against the
    /// Environment.TickCount64 value captured at press.
    /// </summary>
    private const long DragHoldMilliseconds = 120;
    /// <summary>
    /// In-process format that carries the dragged node object itself; drag-over and drop read it
    /// back with TryGetValue, so payloads in any other format are rejected.
    /// </summary>
    private static readonly DataFormat<WebDesignerHierarchyNodeViewModel> ControlDragFormat =
        DataFormat.CreateInProcessFormat<WebDesignerHierarchyNodeViewModel>(
            "dev.telsaren.studio.web-designer-hierarchy-control");

    /// <summary>
    /// Pending drag state, set by a left press on a control node and cleared by ClearDrag on
    /// release or when the drag starts.
    /// </summary>
    private WebDesignerHierarchyNodeViewModel? _dragNode;
    /// <summary>
    /// The press event is kept because DoDragDropAsync must be given the pointer event that
    /// triggered the drag.
    /// </summary>
    private PointerPressedEventArgs? _dragTrigger;
    private Point _dragStart;
    private long _dragStarted;
    /// <summary>
    /// The view model whose events are currently subscribed, held so the handlers can be detached
    /// when DataContext changes.
    /// </summary>
    private WebPageDesignerViewModel? _boundViewModel;
    /// <summary>
    /// True while this class writes the tree's SelectedItems, so OnTreeSelectionChanged ignores the
    /// events it raises and ApplyViewModelSelectionToTree does not re-enter.
    /// </summary>
    private bool _suppressTreeSelectionChange;
    /// <summary>
    /// Set while a dispatcher post is queued, so a burst of selection and collection events
    /// produces a single apply.
    /// </summary>
    private bool _selectionApplyPending;

    public WebDesignerHierarchyView()
    {
        InitializeComponent();
        HierarchyTree.SelectionChanged += OnTreeSelectionChanged;
        HierarchyTree.KeyDown += OnTreeKeyDown;
        // Non-handled so Avalonia's TreeView marks the item as Current; handled
        // pointer events skip SetCurrentValue (see TreeViewItem PointerPressed).
        HierarchyTree.AddHandler(
            PointerPressedEvent,
            OnTreePointerPressed,
            RoutingStrategies.Tunnel);
        // Move and release are also tunnelled, so drag tracking sees them on the tree before any
        // item's handlers run.
        HierarchyTree.AddHandler(
            PointerMovedEvent,
            OnTreePointerMoved,
            RoutingStrategies.Tunnel);
        HierarchyTree.AddHandler(
            PointerReleasedEvent,
            OnTreePointerReleased,
            RoutingStrategies.Tunnel);
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Detaches from the previous view model before attaching to the new one, so a replaced
    /// DataContext no longer drives this tree; a non-designer DataContext leaves _boundViewModel
    /// null with nothing subscribed.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_boundViewModel is not null)
        {
            _boundViewModel.SelectionChanged -= OnViewModelSelectionChanged;
            _boundViewModel.Hierarchy.CollectionChanged -= OnHierarchyCollectionChanged;
        }

        _boundViewModel = DataContext as WebPageDesignerViewModel;
        if (_boundViewModel is not null)
        {
            _boundViewModel.SelectionChanged += OnViewModelSelectionChanged;
            _boundViewModel.Hierarchy.CollectionChanged += OnHierarchyCollectionChanged;
        }

        // Applied at once rather than posted, so the tree reflects the new model immediately; with
        // no model the apply returns early and leaves the tree selection untouched.
        ApplyViewModelSelectionToTree();
        return;
    }

    /// <summary>
    /// ViewModel-driven selection changes (canvas dialog, page dropdown, code
    /// view, keyboard). Defer one dispatcher hop so navigation and tree
    /// items-source updates settle before tree selection is applied.
    /// </summary>
    private void OnViewModelSelectionChanged()
    {
        ScheduleSelectionApply();
        return;
    }

    private void OnHierarchyCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ScheduleSelectionApply();
        return;
    }

    /// <summary>
    /// Merges repeated requests: while a post is queued, further calls return. The flag is reset
    /// inside the callback before applying, so events raised during the apply can queue another
    /// pass.
    /// </summary>
    private void ScheduleSelectionApply()
    {
        if (_selectionApplyPending)
            return;
        _selectionApplyPending = true;
        // Background priority lets higher-priority dispatcher work, such as input and layout, run
        // before the tree selection is rewritten.
        Dispatcher.UIThread.Post(() =>
        {
            _selectionApplyPending = false;
            ApplyViewModelSelectionToTree();
        }, DispatcherPriority.Background);
        return;
    }

    /// <summary>
    /// Push the designer VM's current selection back to the tree without
    /// triggering SelectionChanged (so we don't ping-pong).
    /// </summary>
    private void ApplyViewModelSelectionToTree()
    {
        if (_suppressTreeSelectionChange)
            return;

        var vm = _boundViewModel;
        // Without a designer model or a selection collection there is nothing to mirror.
        if (vm is null || HierarchyTree.SelectedItems is null)
            return;

        var expected = BuildExpectedTreeSelection(vm);

        // Keep the selection we built from the designer instead of reconciling
        // against the tree (SelectedItem lags behind and would wipe multi-select
        // via OnTreeSelectionChanged → PushControlSelection).
        if (HierarchyTree.SelectedItems.OfType<WebDesignerHierarchyNodeViewModel>().SequenceEqual(expected))
            return;

        // Each Clear and Add raises SelectionChanged; without the flag, the empty selection
        // between them would be pushed into the view model as ClearSelection. The finally block
        // lowers the flag even if a write throws.
        _suppressTreeSelectionChange = true;
        try
        {
            HierarchyTree.SelectedItems.Clear();
            foreach (var node in expected)
                HierarchyTree.SelectedItems.Add(node);
        }
        finally
        {
            _suppressTreeSelectionChange = false;
        }
        return;
    }

    /// <summary>
    /// Controls take precedence: if any control is selected, the component is ignored. Each
    /// selected control is mapped by Id to a node, and controls with no node are skipped, so the
    /// list can be shorter than SelectedControls. The list is empty when nothing is selected, which
    /// clears the tree. SequenceEqual in the caller is order-sensitive, so the same nodes in a
    /// different order still cause a rewrite.
    /// </summary>
    private static List<WebDesignerHierarchyNodeViewModel> BuildExpectedTreeSelection(
        WebPageDesignerViewModel vm)
    {
        var result = new List<WebDesignerHierarchyNodeViewModel>();
        if (vm.SelectedControls.Count > 0)
        {
            foreach (var item in vm.SelectedControls)
            {
                var node = FindControlNode(vm.Hierarchy, item.Id);
                if (node is not null)
                    result.Add(node);
            }
            return result;
        }

        if (vm.SelectedComponent is { } timer)
        {
            var node = FindComponentNode(vm.Hierarchy, timer);
            if (node is not null)
                result.Add(node);
            return result;
        }

        return result;
    }

    /// <summary>
    /// Depth-first pre-order search on the control Id. Nodes without a Control compare as null and
    /// never match. The first hit wins, so if an Id appears under two nodes, only the earlier one
    /// is found.
    /// </summary>
    private static WebDesignerHierarchyNodeViewModel? FindControlNode(
        IEnumerable<WebDesignerHierarchyNodeViewModel> nodes, Guid controlId)
    {
        foreach (var node in nodes)
        {
            if (node.Control?.Id == controlId)
                return node;

            var match = FindControlNode(node.Children, controlId);
            if (match is not null)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Same search as FindControlNode, but matching by reference, so a distinct component instance
    /// with equal contents is not found.
    /// </summary>
    private static WebDesignerHierarchyNodeViewModel? FindComponentNode(
        IEnumerable<WebDesignerHierarchyNodeViewModel> nodes, WebComponentItemViewModel timer)
    {
        foreach (var node in nodes)
        {
            if (ReferenceEquals(node.Component, timer))
                return node;

            var match = FindComponentNode(node.Children, timer);
            if (match is not null)
                return match;
        }
        return null;
    }

    /// <summary>
    /// User clicked the tree. Route the new tree selection back to the view
    /// model so the property panel / canvas selection stay in sync.
    /// Multi-selection of controls (ctrl/shift-click) routes through the
    /// VM's batched selection helpers.
    /// </summary>
    private void OnTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changes made by ApplyViewModelSelectionToTree are not echoed back.
        if (_suppressTreeSelectionChange)
            return;
        if (HierarchyTree.SelectedItems is null)
            return;
        if (DataContext is not WebPageDesignerViewModel vm)
            return;

        var selectedNodes = HierarchyTree.SelectedItems
            .OfType<WebDesignerHierarchyNodeViewModel>()
            .ToList();

        // Control nodes win over component nodes in a mixed selection; a component is selected
        // only when no control node is selected, and then only the first one counts.
        var controlNodes = selectedNodes
            .Where(node => node.Control is not null)
            .ToList();
        if (controlNodes.Count > 0)
        {
            PushControlSelection(vm, controlNodes);
            return;
        }

        var componentNode = selectedNodes
            .FirstOrDefault(node => node.Component is not null);
        if (componentNode?.Component is { } timer)
        {
            vm.SelectComponent(timer);
            return;
        }

        // Page or slot nodes alone, or an empty tree selection, clear the view model selection.
        vm.ClearSelection();
        return;
    }

    /// <summary>
    /// Hook a single tree node into the designer's existing selection
    /// channel. Single selection replaces the current set; modifier-click
    /// toggles into or out of the multi-selection.
    /// </summary>
    private void PushControlSelection(WebPageDesignerViewModel vm,
        IReadOnlyList<WebDesignerHierarchyNodeViewModel> controlNodes)
    {
        // A single control goes through SelectHierarchyControl instead of the toggle
        // reconciliation below.
        if (controlNodes.Count == 1)
        {
            vm.SelectHierarchyControl(controlNodes[0].Control!.Id);
            return;
        }

        // SelectedItem is the tree's focused item. When it is a control on a surface other than
        // the active one, the designer navigates to that surface before the set is adjusted.
        if (HierarchyTree.SelectedItem is WebDesignerHierarchyNodeViewModel { Control: { } focusControl })
        {
            var surface = vm.Document.FindContainingSurface(focusControl.Id);
            if (surface is not null
                && surface.SlotId != vm.ActiveSurfaceSlotId)
            {
                vm.NavigateToSurface(surface.SlotId);
            }
        }

        // Reconciles by toggling. First, selected controls missing from the tree selection are
        // toggled off; then tree controls not yet selected are looked up in vm.Controls and
        // toggled on, and any not found there are skipped. Example: view model {A,B}, tree {B,C}:
        // A is toggled off, B is kept, C is toggled on. ToList snapshots SelectedControls so it is
        // not enumerated while it changes.
        var targetIds = controlNodes.Select(node => node.Control!.Id).ToHashSet();
        foreach (var selected in vm.SelectedControls
            .Where(item => !targetIds.Contains(item.Id))
            .ToList())
        {
            vm.ToggleSelection(selected);
        }

        foreach (var node in controlNodes)
        {
            if (vm.SelectedControls.Any(item => item.Id == node.Control!.Id))
                continue;
            var item = vm.Controls.FirstOrDefault(control => control.Id == node.Control!.Id);
            if (item is not null)
                vm.ToggleSelection(item);
        }
        return;
    }

    private async void OnTreeDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not WebPageDesignerViewModel vm)
            return;

        // Prefers the node under the pointer and falls back to the tree's selected item when the
        // tap did not land on one.
        var node = NodeFromEvent(e)
            ?? HierarchyTree.SelectedItem as WebDesignerHierarchyNodeViewModel;
        if (node is null)
            return;

        await HandleHierarchyNodeDoubleClickAsync(vm, node);
        // Handled is set only after the awaited action completes.
        e.Handled = true;
    }

    /// <summary>
    /// Checks run in a fixed order: page opens the page code view, slot navigates, a node with a
    /// navigation item and owner control inspects that item before any Control check, then
    /// component, then control. A node matching none of these does nothing.
    /// </summary>
    internal async Task HandleHierarchyNodeDoubleClickAsync(
        WebPageDesignerViewModel vm,
        WebDesignerHierarchyNodeViewModel node)
    {
        if (node.NodeKind == WebDesignerHierarchyNodeKind.Page)
        {
            vm.ClearSelection();
            vm.RequestPageCodeView();
            return;
        }

        if (node.NodeKind == WebDesignerHierarchyNodeKind.Slot)
        {
            ActivateNode(vm, node);
            return;
        }

        if (node.NavigationItemId is { } navigationItemId
            && node.OwnerControl is { } navigationControl)
        {
            vm.InspectNavigationItem(navigationControl.Id, navigationItemId);
            return;
        }

        if (node.Component is { } timer)
        {
            vm.SelectComponent(timer);
            await WebControlEventActivation.HandleComponentDoubleClickAsync(this, vm, timer);
            return;
        }

        if (node.Control is not { } control)
            return;

        vm.SelectHierarchyControl(control.Id);
        await WebControlEventActivation.HandleControlDoubleClickAsync(
            this,
            vm,
            control);
        return;
    }

    /// <summary>
    /// Returns whether the node was acted on, which the Enter key uses as Handled. Page navigates
    /// to the root surface (null), slot to its own slot, and a control whose model has at least one
    /// slot is entered; anything else, including null, returns false.
    /// </summary>
    private static bool ActivateNode(
        WebPageDesignerViewModel vm,
        WebDesignerHierarchyNodeViewModel? node)
    {
        if (node?.NodeKind == WebDesignerHierarchyNodeKind.Page)
        {
            vm.NavigateToSurface(null);
            return true;
        }
        if (node?.NodeKind == WebDesignerHierarchyNodeKind.Slot)
        {
            vm.NavigateToSurface(node.SlotId);
            return true;
        }

        if (node?.Control?.Model is { Slots.Count: > 0 } container)
        {
            vm.EnterSurface(node.Control!);
            return true;
        }

        return false;
    }

    private void OnTreeKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not WebPageDesignerViewModel vm)
            return;

        // Delete and Backspace are handled only when something was actually deleted, so otherwise
        // the key still reaches the tree.
        if (e.Key is Key.Delete or Key.Back)
        {
            // Scope Delete to the focused tree node's category: a focused
            // component node deletes that component even while other items are
            // also selected. Otherwise fall back to DeleteSelection.
            var deleted = HierarchyTree.SelectedItem
                        is WebDesignerHierarchyNodeViewModel { Component: { } component }
                ? vm.DeleteComponent(component)
                : vm.DeleteSelection();
            e.Handled = deleted;
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = ActivateNode(
                vm,
                HierarchyTree.SelectedItem as WebDesignerHierarchyNodeViewModel);
            return;
        }

        // Only Alt+Left moves the selection out to the parent surface; plain Left keeps the tree's
        // default behaviour.
        if (e.Key == Key.Left
            && e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            e.Handled = vm.MoveSelectionToParentSurface();
        }
    }

    /// <summary>
    /// Runs in the tunnel phase, before tree items see the press. A context-menu press builds a
    /// menu for the node under the pointer, opens it on the source control, and marks the press
    /// handled. A left press on a control node records a pending drag without handling the event,
    /// so the tree still selects the item.
    /// </summary>
    private void OnTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var node = NodeFromEvent(e);
        var point = e.GetCurrentPoint(HierarchyTree);
        if (IsContextMenuPointerPress(e, point))
        {
            if (DataContext is not WebPageDesignerViewModel vm || node is null)
                return;

            var menu = CreateHierarchyContextMenu(vm, node);
            // Falls back to the tree when the event source is not a Control.
            var target = e.Source as Control ?? HierarchyTree;
            target.ContextMenu = menu;
            menu.Open(target);
            e.Handled = true;
            return;
        }

        if (!point.Properties.IsLeftButtonPressed || node?.Control is null)
            return;

        _dragNode = node;
        _dragTrigger = e;
        // The start position is taken relative to the tree, so OnTreePointerMoved compares points
        // in the same coordinates.
        _dragStart = e.GetPosition(HierarchyTree);
        _dragStarted = Environment.TickCount64;
        return;
    }

    /// <summary>
    /// The selection is adjusted first so the menu's commands act on the clicked node. A kind
    /// without its matching Control or Component gets an empty menu.
    /// </summary>
    internal ContextMenu CreateHierarchyContextMenu(
        WebPageDesignerViewModel vm,
        WebDesignerHierarchyNodeViewModel node)
    {
        EnsureContextNodeSelection(vm, node);

        return node.NodeKind switch
        {
            WebDesignerHierarchyNodeKind.Page => WebDesignerContextMenuFactory.CreatePageMenu(this, vm, node),
            WebDesignerHierarchyNodeKind.Control when node.Control is not null => WebDesignerContextMenuFactory.CreateControlMenu(this, vm, node.Control, node),
            WebDesignerHierarchyNodeKind.Slot => WebDesignerContextMenuFactory.CreateSlotMenu(this, vm, node),
            WebDesignerHierarchyNodeKind.Component when node.Component is not null => WebDesignerContextMenuFactory.CreateComponentMenu(this, vm, node.Component, node),
            _ => new ContextMenu()
        };
    }

    /// <summary>
    /// A component node always becomes the only selection. A control that is already part of the
    /// selection leaves the set unchanged, so the menu applies to the whole multi-selection.
    /// Otherwise the tree and the view model select just this node, and non-control nodes clear the
    /// view model selection.
    /// </summary>
    private void EnsureContextNodeSelection(
        WebPageDesignerViewModel vm,
        WebDesignerHierarchyNodeViewModel node)
    {
        if (node.Component is { } component)
        {
            HierarchyTree.SelectedItem = node;
            vm.SelectComponent(component);
            return;
        }

        if (node.Control is { } control
            && vm.SelectedControls.Any(selected => selected.Id == control.Id))
        {
            return;
        }

        HierarchyTree.SelectedItem = node;
        if (node.Control is { } selectedControl)
            vm.SelectHierarchyControl(selectedControl.Id);
        else
            vm.ClearSelection();
    }

    /// <summary>
    /// Navigation item nodes are inspected first and return without requesting the designer view.
    /// For other nodes, a false result from navigation or selection returns false before the view
    /// switches.
    /// </summary>
    internal static bool ShowNodeInDesigner(
        WebPageDesignerViewModel vm,
        WebDesignerHierarchyNodeViewModel node)
    {
        if (node.NavigationItemId is { } navigationItemId
            && node.OwnerControl is { } navigationControl)
        {
            vm.InspectNavigationItem(navigationControl.Id, navigationItemId);
            return true;
        }

        var isSurfaceNode = node.NodeKind switch
        {
            WebDesignerHierarchyNodeKind.Page => vm.NavigateToSurface(null),
            WebDesignerHierarchyNodeKind.Slot when node.SlotId is { } slotId
                => vm.NavigateToSurface(slotId),
            WebDesignerHierarchyNodeKind.Control when node.Control is { } control
                => vm.SelectHierarchyControl(control.Id),
            WebDesignerHierarchyNodeKind.Component when node.Component is { } timer
                => SelectHierarchyComponent(vm, timer),
            _ => false
        };
        if (!isSurfaceNode)
            return false;

        // Page and slot nodes clear the selection after navigating; control and component nodes
        // keep the selection they just made.
        if (node.NodeKind is not WebDesignerHierarchyNodeKind.Control and not WebDesignerHierarchyNodeKind.Component)
            vm.ClearSelection();

        vm.RequestDesignerView();
        return true;
    }

    /// <summary>
    /// Wraps SelectComponent so the component case produces a bool inside the switch expression.
    /// </summary>
    private static bool SelectHierarchyComponent(
        WebPageDesignerViewModel vm,
        WebComponentItemViewModel timer)
    {
        vm.SelectComponent(timer);
        return true;
    }

    internal async Task ViewNodeCodeAsync(WebPageDesignerViewModel vm, WebDesignerHierarchyNodeViewModel node)
    {
        await WebDesignerContextMenuFactory.ViewNodeCodeAsync(this, vm, node);
    }

    /// <summary>
    /// Starts a drag only while the left button is still held, once the hold time has passed and
    /// the pointer has moved at least DragThreshold on either axis. Example: press at (10,10), then
    /// 150 ms later move to (12,15): the Y difference of 5 reaches 4, so the drag starts.
    /// </summary>
    private async void OnTreePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragNode is null || _dragTrigger is null)
            return;

        var point = e.GetCurrentPoint(HierarchyTree);
        if (!point.Properties.IsLeftButtonPressed
            || Environment.TickCount64 - _dragStarted < DragHoldMilliseconds)
            return;

        var diff = e.GetPosition(HierarchyTree) - _dragStart;
        if (Math.Abs(diff.X) < DragThreshold && Math.Abs(diff.Y) < DragThreshold)
            return;

        var node = _dragNode;
        var trigger = _dragTrigger;
        // State is cleared before the await, so moves during the drag operation cannot start a
        // second one.
        ClearDrag();
        var data = StudioDragData.Create(
            ControlDragFormat, node, $"Telsaren Web control: {node.DisplayName}");
        await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Move);
    }

    /// <summary>
    /// Release discards a pending drag that never crossed the thresholds.
    /// </summary>
    private void OnTreePointerReleased(object? sender, PointerReleasedEventArgs e)
        => ClearDrag();

    private void OnTreeDragOver(object? sender, DragEventArgs e)
    {
        // A move is offered only when the payload node carries a control and the node under the
        // pointer resolves to a valid surface; the event is always handled.
        var source = e.DataTransfer.TryGetValue(ControlDragFormat);
        var target = NodeFromEvent(e);
        e.DragEffects = source?.Control is not null && TargetSlot(target, source).IsValid
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTreeDrop(object? sender, DragEventArgs e)
    {
        var source = e.DataTransfer.TryGetValue(ControlDragFormat);
        var target = NodeFromEvent(e);
        var destination = source is null ? WebSurfaceTarget.Invalid : TargetSlot(target, source);
        if (DataContext is WebPageDesignerViewModel vm
            && source?.Control is { } control
            && destination.IsValid)
        {
            // The dragged control is selected before MoveSelectionToSurface runs, and the drop
            // effect reports whether the move succeeded; a page target passes a null SlotId.
            vm.SelectHierarchyControl(control.Id);
            e.DragEffects = vm.MoveSelectionToSurface(destination.SlotId)
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Dropping on the dragged control or anywhere inside it is invalid. A page target gives (true,
    /// null), and a slot target gives its SlotId. A container control other than the source gives
    /// one of its slots: a TabPanel uses SelectedTabIndex clamped into range, and any other
    /// container uses slot 0. Example: a TabPanel with 3 slots and SelectedTabIndex 5 clamps to
    /// index 2. Plain controls and a null target are invalid.
    /// </summary>
    private static WebSurfaceTarget TargetSlot(
        WebDesignerHierarchyNodeViewModel? target,
        WebDesignerHierarchyNodeViewModel source)
    {
        if (source.Control is { } sourceControl
            && TargetIsInSubtree(target, sourceControl.Model))
            return WebSurfaceTarget.Invalid;

        if (target?.NodeKind == WebDesignerHierarchyNodeKind.Page)
            return new(true, null);
        if (target?.NodeKind == WebDesignerHierarchyNodeKind.Slot)
            return new(true, target.SlotId);
        if (target?.Control is { Model.Slots.Count: > 0 } control
            && control.Id != source.Control?.Id)
        {
            var slotIndex = control.Type.Equals(
                "TabPanel",
                StringComparison.OrdinalIgnoreCase)
                ? Math.Clamp(
                    (int)control.GetInteger("SelectedTabIndex"),
                    0,
                    control.Model.Slots.Count - 1)
                : 0;
            return new(true, control.Model.Slots[slotIndex].Id);
        }
        return WebSurfaceTarget.Invalid;
    }

    /// <summary>
    /// Recursive containment test: true when the target is the source control, one of its slots, or
    /// anything nested in the controls of those slots. A null target returns false.
    /// </summary>
    private static bool TargetIsInSubtree(
        WebDesignerHierarchyNodeViewModel? target,
        WebControlModel source)
    {
        if (target is null)
            return false;
        if (target.Control?.Id == source.Id)
            return true;
        foreach (var slot in source.Slots)
        {
            if (target.SlotId == slot.Id)
                return true;
            if (slot.Controls.Any(child => TargetIsInSubtree(target, child)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Walks up the visual tree from the event source to the first control whose DataContext is a
    /// hierarchy node, so presses on template parts inside an item resolve to that item's node.
    /// Returns null when the source is not a Control or no ancestor carries a node.
    /// </summary>
    private static WebDesignerHierarchyNodeViewModel? NodeFromEvent(RoutedEventArgs e)
    {
        var source = e.Source as Control;
        if (source is null)
            return null;

        for (var current = source; current is not null; current = current.GetVisualParent() as Control)
        {
            if (current.DataContext is WebDesignerHierarchyNodeViewModel node)
                return node;
        }

        return null;
    }

    /// <summary>
    /// Only the node and trigger are cleared; OnTreePointerMoved checks just these two, and the
    /// start point and tick are overwritten on the next press.
    /// </summary>
    private void ClearDrag()
    {
        _dragNode = null;
        _dragTrigger = null;
    }

    /// <summary>
    /// Right button on every platform; on macOS, Control with the left button also counts as a
    /// secondary click.
    /// </summary>
    private static bool IsContextMenuPointerPress(PointerPressedEventArgs e, PointerPoint point)
        => point.Properties.IsRightButtonPressed
            || (OperatingSystem.IsMacOS()
                && point.Properties.IsLeftButtonPressed
                && e.KeyModifiers.HasFlag(KeyModifiers.Control));
}
