/*
 * Code-behind for the designer's hierarchy tree pane. It keeps the tree's selection and the bound
 * ItemTabViewModel's selection in step in both directions, using two flags so that neither side
 * echoes the other's change back. It also routes key presses, double-taps and context-menu presses
 * to the view model and DesignerContextMenuFactory. Drag-and-drop reordering starts with a press
 * that records a candidate control. A move past both a hold time and a distance turns it into a
 * drag. DragOver and Drop then turn the pointer's height within a row into a drop position and let
 * the view model validate or perform the move.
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
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
{
    public partial class DesignerHierarchyView : UserControl, IDesignerMenuHost
    {
        /// <summary>
        /// Distance from the press point, checked separately on X and Y, that the pointer must
        /// reach before a drag begins. A drag starts when either axis reaches it, so a move of (3,
        /// 4) qualifies.
        /// </summary>
        private const double DragThreshold = 4;
        /// <summary>
        /// Minimum time in milliseconds between press and move, measured with
        /// Environment.TickCount64, before a move can start a drag.
        /// </summary>
        private const long DragHoldMs = 120;
        /// <summary>
        /// In-process format that carries the dragged view model object itself. DragOver and Drop
        /// only react to data in this format.
        /// </summary>
        private static readonly DataFormat<DesignerControlViewModel> DesignerHierarchyDragFormat =
            DataFormat.CreateInProcessFormat<DesignerControlViewModel>("dev.telsaren.studio.designer-hierarchy-control");

        /// <summary>
        /// Drag candidate state, filled in on press and reset by ClearDesignerHierarchyDragState on
        /// release, on a move without the left button, or after a drag ends.
        /// </summary>
        private DesignerControlViewModel? _dragSourceControl;
        /// <summary>
        /// Kept because DoDragDropAsync must be given the press event that started the gesture, not
        /// the later move event.
        /// </summary>
        private PointerPressedEventArgs? _dragTriggerEvent;
        private Point _dragStartPoint;
        private long _dragPressTimestamp;
        /// <summary>
        /// Pending means a press has been recorded but the thresholds are not met yet. In progress
        /// means DoDragDropAsync is running.
        /// </summary>
        private bool _isDragPending;
        private bool _isDragInProgress;
        /// <summary>
        /// The single row currently outlined as a drop target. Null when no outline is shown.
        /// </summary>
        private Border? _dropHighlight;
        /// <summary>
        /// Remembered so the handlers attached to it can be detached when DataContext changes.
        /// </summary>
        private ItemTabViewModel? _boundViewModel;
        /// <summary>
        /// Set while this view rewrites the tree's selection, so the tree's SelectionChanged events
        /// are ignored.
        /// </summary>
        private bool _suppressHierarchySelectionChange;
        /// <summary>
        /// Set while a tree selection is pushed into the view model, so property notifications from
        /// that push do not rewrite the tree mid-event.
        /// </summary>
        private bool _updatingSelectionFromTree;
        /// <summary>
        /// Set while a background reapply is queued, so a burst of collection changes produces only
        /// one queued reapply.
        /// </summary>
        private bool _hierarchySelectionUpdatePending;

        /// <summary>
        /// Null when the view is not hosted in a Window.
        /// </summary>
        public Window? MenuOwner => TopLevel.GetTopLevel(this) as Window;

        public DesignerHierarchyView()
        {
            InitializeComponent();
            SetPresentation(DesignerHierarchyPresentation.Hidden);
            // Added with AddHandler for the bubble phase, so these handlers see presses, moves and
            // releases that bubble up from the tree's rows.
            HierarchyTree.AddHandler(InputElement.PointerPressedEvent, OnHierarchyTreePointerPressed, RoutingStrategies.Bubble);
            HierarchyTree.AddHandler(InputElement.PointerMovedEvent, OnHierarchyTreePointerMoved, RoutingStrategies.Bubble);
            HierarchyTree.AddHandler(InputElement.PointerReleasedEvent, OnHierarchyTreePointerReleased, RoutingStrategies.Bubble);
            HierarchyTree.SelectionChanged += OnHierarchyTreeSelectionChanged;
            HierarchyTree.KeyDown += OnHierarchyTreeKeyDown;
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Raised by the pin, focus and close buttons. The host decides what to do and may call
        /// SetPresentation back.
        /// </summary>
        internal event EventHandler<DesignerHierarchyPaneActionEventArgs>? PaneActionRequested;

        /// <summary>
        /// Marks the button matching the mode with the "selected" class. The close button is hidden
        /// only in Hidden mode.
        /// </summary>
        internal void SetPresentation(DesignerHierarchyPresentation presentation)
        {
            SetSelected(PinHierarchyLeftButton, presentation == DesignerHierarchyPresentation.PinnedLeft);
            SetSelected(PinHierarchyRightButton, presentation == DesignerHierarchyPresentation.PinnedRight);
            SetSelected(FocusHierarchyButton, presentation == DesignerHierarchyPresentation.Focused);
            // The focus button is shown only in Focused mode. The pin buttons are always visible.
            FocusHierarchyButton.IsVisible = presentation is DesignerHierarchyPresentation.Focused;
            CloseHierarchyButton.IsVisible = presentation != DesignerHierarchyPresentation.Hidden;
        }

        /// <summary>
        /// Adds or removes the "selected" style class. The Contains check keeps repeated calls from
        /// adding the class twice.
        /// </summary>
        private static void SetSelected(Button button, bool selected)
        {
            if (selected && !button.Classes.Contains("selected"))
            {
                button.Classes.Add("selected");
                return;
            }

            if (!selected)
            {
                button.Classes.Remove("selected");
            }
        }

        private void OnPinHierarchyLeftClick(object? sender, RoutedEventArgs e)
        {
            RequestPaneAction(DesignerHierarchyPaneAction.PinLeft, e);
        }

        private void OnPinHierarchyRightClick(object? sender, RoutedEventArgs e)
        {
            RequestPaneAction(DesignerHierarchyPaneAction.PinRight, e);
        }

        private void OnFocusHierarchyClick(object? sender, RoutedEventArgs e)
        {
            RequestPaneAction(DesignerHierarchyPaneAction.Focus, e);
        }

        private void OnCloseHierarchyClick(object? sender, RoutedEventArgs e)
        {
            RequestPaneAction(DesignerHierarchyPaneAction.Close, e);
        }

        /// <summary>
        /// Marks the click handled after notifying the host, so it does not bubble past this view.
        /// </summary>
        private void RequestPaneAction(DesignerHierarchyPaneAction action, RoutedEventArgs e)
        {
            PaneActionRequested?.Invoke(this, new DesignerHierarchyPaneActionEventArgs(action));
            e.Handled = true;
        }

        /// <summary>
        /// Detaches from the old view model before attaching to the new one, so a replaced view
        /// model stops driving this tree. It then applies the new selection at once.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (_boundViewModel != null)
            {
                _boundViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _boundViewModel.DesignerHierarchy.CollectionChanged -= OnDesignerHierarchyCollectionChanged;
            }

            _boundViewModel = DataContext as ItemTabViewModel;
            if (_boundViewModel != null)
            {
                _boundViewModel.PropertyChanged += OnViewModelPropertyChanged;
                _boundViewModel.DesignerHierarchy.CollectionChanged += OnDesignerHierarchyCollectionChanged;
            }

            ApplyViewModelSelectionToTree();
        }

        /// <summary>
        /// Only the two selection-related properties cause the tree to be refreshed.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ItemTabViewModel.HasSelectedDesignerControls)
                or nameof(ItemTabViewModel.SelectedDesignerHierarchyNode))
            {
                ApplyViewModelSelectionToTree();
            }
        }

        /// <summary>
        /// Defers the reapply to Background priority and drops further requests until it runs. For
        /// example, ten node additions in one pass lead to a single reapply against the rebuilt
        /// nodes.
        /// </summary>
        private void OnDesignerHierarchyCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_hierarchySelectionUpdatePending)
            {
                return;
            }

            _hierarchySelectionUpdatePending = true;
            Dispatcher.UIThread.Post(() =>
            {
                _hierarchySelectionUpdatePending = false;
                ApplyViewModelSelectionToTree();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds the wanted tree selection. Selected controls take precedence and are mapped to
        /// their nodes, and controls without a node are dropped. Otherwise the single selected
        /// hierarchy node is used, or nothing. It returns early while the tree is pushing to the
        /// view model, or when nothing is bound.
        /// </summary>
        private void ApplyViewModelSelectionToTree()
        {
            if (_updatingSelectionFromTree || HierarchyTree.SelectedItems == null || _boundViewModel == null)
            {
                return;
            }

            var selectedNodes = _boundViewModel.SelectedDesignerControls.Count > 0
                ? _boundViewModel.SelectedDesignerControls
                    .Select(FindHierarchyNodeForControl)
                    .Where(node => node != null)
                    .Cast<DesignerHierarchyNodeViewModel>()
                    .ToList()
                : _boundViewModel.SelectedDesignerHierarchyNode is { } selectedNode
                    ? new List<DesignerHierarchyNodeViewModel> { selectedNode }
                    : new List<DesignerHierarchyNodeViewModel>();

            var current = HierarchyTree.SelectedItems.OfType<DesignerHierarchyNodeViewModel>();
            // SequenceEqual is order-sensitive, so the same nodes in a different order still cause
            // a rewrite. An identical selection is left untouched.
            if (current.SequenceEqual(selectedNodes))
            {
                return;
            }

            // Clear and Add raise SelectionChanged. The flag makes that handler ignore them, and
            // finally resets it even if an Add throws.
            _suppressHierarchySelectionChange = true;
            try
            {
                HierarchyTree.SelectedItems.Clear();
                foreach (var node in selectedNodes)
                {
                    HierarchyTree.SelectedItems.Add(node);
                }
            }
            finally
            {
                _suppressHierarchySelectionChange = false;
            }
        }

        /// <summary>
        /// Searches from the bound view model's root nodes. With nothing bound it searches an empty
        /// list and returns null.
        /// </summary>
        private DesignerHierarchyNodeViewModel? FindHierarchyNodeForControl(DesignerControlViewModel control)
            => FindHierarchyNodeForControl(_boundViewModel?.DesignerHierarchy ?? new(), control);

        /// <summary>
        /// Depth-first, pre-order search by reference identity. It returns the first node whose
        /// Control is the same object, or null.
        /// </summary>
        private static DesignerHierarchyNodeViewModel? FindHierarchyNodeForControl(
            IEnumerable<DesignerHierarchyNodeViewModel> nodes,
            DesignerControlViewModel control)
        {
            foreach (var node in nodes)
            {
                if (ReferenceEquals(node.Control, control))
                {
                    return node;
                }

                var match = FindHierarchyNodeForControl(node.Children, control);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Pushes the tree's selection into the view model. Control nodes form the control
        /// selection. If there are none, the tree's single SelectedItem is sent instead.
        /// </summary>
        private void OnHierarchyTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_suppressHierarchySelectionChange || HierarchyTree.SelectedItems == null || _boundViewModel == null)
            {
                return;
            }

            var selected = HierarchyTree.SelectedItems.OfType<DesignerHierarchyNodeViewModel>().ToList();
            var selectedNode = HierarchyTree.SelectedItem as DesignerHierarchyNodeViewModel;
            var selectedControls = selected.Where(node => node.NodeKind == DesignerHierarchyNodeKind.Control).ToList();
            var controlSelectionNodes = selectedControls.Count > 0 ? selectedControls : selectedNode is null ? new() : new() { selectedNode };

            // When controls are selected but the focused item is not a control, the last selected
            // control becomes the primary node. For example, A, B and panel P with P focused send
            // [A, B] with B as primary.
            if (selectedControls.Count > 0 && selectedNode?.NodeKind != DesignerHierarchyNodeKind.Control)
            {
                selectedNode = selectedControls[selectedControls.Count - 1];
            }

            _updatingSelectionFromTree = true;
            try
            {
                _boundViewModel.SetDesignerHierarchySelection(controlSelectionNodes, selectedNode);
            }
            finally
            {
                _updatingSelectionFromTree = false;
            }

            // Reapplies from the view model afterwards, so the tree shows what the view model
            // ended up with, which can differ from the raw tree selection.
            ApplyViewModelSelectionToTree();
        }

        /// <summary>
        /// Keys act only when at least one control is selected. Delete and Backspace both delete,
        /// and the duplicate gesture is checked by MainWindow for the current platform.
        /// </summary>
        private void OnHierarchyTreeKeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not ItemTabViewModel vm || vm.SelectedDesignerControls.Count == 0)
            {
                return;
            }

            if (e.Key is Key.Delete or Key.Back)
            {
                vm.DeleteSelectedDesignerControlCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (MainWindow.IsDuplicateGesture(e.Key, e.KeyModifiers, OperatingSystem.IsMacOS()))
            {
                vm.DuplicateSelectedDesignerControls();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Prefers the node under the pointer and falls back to the currently selected node. That
        /// node is made the selected node before the kind-specific action runs.
        /// </summary>
        private async void OnHierarchyTreeDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is not ItemTabViewModel vm)
            {
                return;
            }

            var node = GetHierarchyNodeFromEvent(e) ?? vm.SelectedDesignerHierarchyNode;
            if (node == null)
            {
                return;
            }

            vm.SelectedDesignerHierarchyNode = node;
            await HandleDesignerHierarchyNodeDoubleClickAsync(vm, node);
            e.Handled = true;
        }

        /// <summary>
        /// Records a drag candidate only for a left press on a control node that is visual and not
        /// locked in any way. It then checks separately whether the press should open a context
        /// menu.
        /// </summary>
        private void OnHierarchyTreePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is not ItemTabViewModel vm)
            {
                return;
            }

            var point = e.GetCurrentPoint(this);
            var node = GetHierarchyNodeFromEvent(e);
            if (point.Properties.IsLeftButtonPressed &&
                node != null &&
                node.NodeKind == DesignerHierarchyNodeKind.Control &&
                node.Control is { IsNonVisual: false, IsLocked: false, IsMouseDragLocked: false } control)
            {
                _dragSourceControl = control;
                _dragTriggerEvent = e;
                _dragStartPoint = e.GetPosition(HierarchyTree);
                _dragPressTimestamp = Environment.TickCount64;
                _isDragPending = true;
            }

            if (!IsContextMenuPointerPress(e, point))
            {
                return;
            }

            if (node == null)
            {
                return;
            }

            // Makes the pressed node part of the selection before building its menu, so menu
            // commands act on what the user clicked.
            EnsureContextNodeSelection(vm, node);

            var menu = CreateDesignerHierarchyContextMenu(vm, node);
            if (menu == null)
            {
                return;
            }

            // The menu is attached to the pressed element so it opens there. It falls back to the
            // tree when the source is not a Control.
            Control details = e.Source as Control ?? HierarchyTree;
            details.ContextMenu = menu;
            menu.Open(details);
            e.Handled = true;
        }

        /// <summary>
        /// Turns a pending press into a drag once the left button is still down, the hold time has
        /// passed and the distance threshold is met.
        /// </summary>
        private async void OnHierarchyTreePointerMoved(object? sender, PointerEventArgs e)
        {
            if (_isDragPending &&
                !_isDragInProgress &&
                _dragSourceControl != null)
            {
                var pointer = e.GetCurrentPoint(this);
                // The button may have been released without a release event reaching this view. In
                // that case the candidate is discarded.
                if (!pointer.Properties.IsLeftButtonPressed)
                {
                    ClearDesignerHierarchyDragState();
                    return;
                }

                var holdElapsed = Environment.TickCount64 - _dragPressTimestamp;
                if (holdElapsed < DragHoldMs)
                {
                    return;
                }

                Point position = e.GetPosition(HierarchyTree);
                var delta = position - _dragStartPoint;
                if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
                {
                    return;
                }

                // The flags are flipped before awaiting, so moves raised while the drag runs
                // cannot start a second drag.
                _isDragPending = false;
                _isDragInProgress = true;

                try
                {
                    var data = StudioDragData.Create(
                        DesignerHierarchyDragFormat,
                        _dragSourceControl,
                        "Telsaren Studio designer control: " + _dragSourceControl.Name);
                    // The effect of the drag is not inspected here. Drop performs the move through
                    // the view model.
                    await DragDrop.DoDragDropAsync(
                        _dragTriggerEvent ?? throw new InvalidOperationException("Drag trigger event is missing."),
                        data,
                        DragDropEffects.Move);
                }
                finally
                {
                    // Runs whether the drag completes, is cancelled or throws, so no stale
                    // candidate or outline survives.
                    ClearDesignerHierarchyDragState();
                    ClearDesignerHierarchyDropHighlight();
                }
            }
        }

        /// <summary>
        /// A release before the thresholds are met cancels the candidate, so a plain click never
        /// becomes a drag.
        /// </summary>
        private void OnHierarchyTreePointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            ClearDesignerHierarchyDragState();
        }

        /// <summary>
        /// Starts from None and clears the outline on every rejected case, so only a valid target
        /// shows Move and an outline.
        /// </summary>
        private void OnHierarchyTreeDragOver(object? sender, DragEventArgs e)
        {
            e.DragEffects = DragDropEffects.None;

            var source = e.DataTransfer.TryGetValue(DesignerHierarchyDragFormat);
            var row = FindHierarchyRowAtPosition(e);
            if (DataContext is not ItemTabViewModel vm ||
                source == null ||
                row?.DataContext is not DesignerHierarchyNodeViewModel target)
            {
                ClearDesignerHierarchyDropHighlight();
                return;
            }

            var position = ResolveDesignerHierarchyDropPosition(target, e.GetPosition(row).Y, row.Bounds.Height);
            // If the dragged control is part of the selection, the whole selection moves.
            // Otherwise only the dragged control moves.
            var sources = GetDesignerHierarchyMoveSources(vm, source);
            if (!vm.CanMoveDesignerHierarchyControls(sources, target, position, isPointerDrag: true))
            {
                ClearDesignerHierarchyDropHighlight();
                return;
            }

            e.DragEffects = DragDropEffects.Move;
            ApplyDesignerHierarchyDropHighlight(row, position);
            e.Handled = true;
        }

        private void OnHierarchyTreeDragLeave(object? sender, DragEventArgs e)
        {
            ClearDesignerHierarchyDropHighlight();
        }

        /// <summary>
        /// Resolves the target and position again rather than reusing the DragOver result. It
        /// reports Move only if the view model actually moved something.
        /// </summary>
        private void OnHierarchyTreeDrop(object? sender, DragEventArgs e)
        {
            var source = e.DataTransfer.TryGetValue(DesignerHierarchyDragFormat);
            var row = FindHierarchyRowAtPosition(e);
            if (DataContext is ItemTabViewModel vm &&
                source != null &&
                row?.DataContext is DesignerHierarchyNodeViewModel target)
            {
                var position = ResolveDesignerHierarchyDropPosition(target, e.GetPosition(row).Y, row.Bounds.Height);
                var sources = GetDesignerHierarchyMoveSources(vm, source);
                e.DragEffects = vm.MoveDesignerHierarchyControls(sources, target, position, isPointerDrag: true)
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }

            ClearDesignerHierarchyDropHighlight();
            e.Handled = true;
        }

        /// <summary>
        /// A panel toggles its expansion. The root clears the selection and switches to the code
        /// view with editor focus. A control becomes the sole selection before the factory handles
        /// its double-click.
        /// </summary>
        internal async Task HandleDesignerHierarchyNodeDoubleClickAsync(ItemTabViewModel vm, DesignerHierarchyNodeViewModel node)
        {
            switch (node.NodeKind)
            {
                case DesignerHierarchyNodeKind.Panel:
                    node.IsExpanded = !node.IsExpanded;
                    break;
                case DesignerHierarchyNodeKind.Root:
                    vm.ClearSelection();
                    vm.SelectedMemberNode = null;
                    vm.IsCodeViewActive = true;
                    vm.RequestEditorFocus();
                    break;
                case DesignerHierarchyNodeKind.Control when node.Control != null:
                    vm.SetSelection([node.Control]);
                    await DesignerContextMenuFactory.HandleControlDoubleClickAsync(this, vm, node.Control);
                    break;
            }
        }

        /// <summary>
        /// Returns null for a control node without a Control, a panel node without a PanelHost, or
        /// any other kind.
        /// </summary>
        internal ContextMenu? CreateDesignerHierarchyContextMenu(ItemTabViewModel vm, DesignerHierarchyNodeViewModel node)
        {
            EnsureContextNodeSelection(vm, node);
            return node.NodeKind switch
            {
                DesignerHierarchyNodeKind.Root => DesignerContextMenuFactory.CreateRootMenu(this, vm, node),
                DesignerHierarchyNodeKind.Control when node.Control != null =>
                    DesignerContextMenuFactory.CreateControlMenu(this, vm, node.Control, DesignerMenuSurface.Hierarchy, node),
                DesignerHierarchyNodeKind.Panel when node.PanelHost != null =>
                    DesignerContextMenuFactory.CreatePanelMenu(this, vm, node),
                _ => null
            };
        }

        /// <summary>
        /// Makes the node the only selection and primary node, then switches to the designer view.
        /// </summary>
        internal static void ShowNodeInDesigner(ItemTabViewModel vm, DesignerHierarchyNodeViewModel node)
        {
            vm.SetDesignerHierarchySelection([node], node);
            vm.IsDesignerViewActive = true;
        }

        internal async Task ViewNodeCodeAsync(ItemTabViewModel vm, DesignerHierarchyNodeViewModel node)
        {
            await DesignerContextMenuFactory.ViewNodeCodeAsync(this, vm, node);
        }

        /// <summary>
        /// Uses the given view model, or else this view's DataContext.
        /// </summary>
        internal Task<bool> CopySelectionAsync(ItemTabViewModel? vm = null)
            => DesignerContextMenuFactory.CopySelectionAsync(
                this,
                vm ?? DataContext as ItemTabViewModel);

        internal Task<bool> CutSelectionAsync(ItemTabViewModel? vm = null)
            => DesignerContextMenuFactory.CutSelectionAsync(
                this,
                vm ?? DataContext as ItemTabViewModel);

        /// <summary>
        /// Returns false when no view model is available. A missing top level or clipboard yields
        /// null text, which is still passed to the view model.
        /// </summary>
        internal async Task<bool> PasteSelectionAsync(ItemTabViewModel? vm = null)
        {
            vm ??= DataContext as ItemTabViewModel;
            if (vm == null)
            {
                return false;
            }

            var topLevel = TopLevel.GetTopLevel(this);
            var clipboard = topLevel?.Clipboard;
            var clipboardText = clipboard is null ? null : await clipboard.TryGetTextAsync();
            var selectedNode = vm.SelectedDesignerHierarchyNode;
            // The paste target comes from the selected node: a control resolves through its
            // control, and a panel through its host and panel index. Anything else gives a null
            // target.
            var target = selectedNode?.NodeKind switch
            {
                DesignerHierarchyNodeKind.Control when selectedNode.Control != null =>
                    vm.ResolveDesignerPasteTarget(selectedNode.Control),
                DesignerHierarchyNodeKind.Panel when selectedNode.PanelHost != null =>
                    vm.ResolveDesignerPasteTarget(selectedNode.PanelHost, selectedNode.PanelIndex),
                _ => (ItemTabViewModel.DesignerPasteTarget?)null,
            };
            return vm.PasteDesignerClipboardText(clipboardText, target);
        }

        /// <summary>
        /// Leaves the selection alone when the node is a control already in the current selection,
        /// so right-clicking within a multi-selection keeps it. Otherwise the selection is replaced
        /// by this node.
        /// </summary>
        private static void EnsureContextNodeSelection(ItemTabViewModel vm, DesignerHierarchyNodeViewModel node)
        {
            if (node != null &&
                node.NodeKind == DesignerHierarchyNodeKind.Control &&
                node.Control is { } control &&
                vm.SelectedDesignerControls.Contains(control))
            {
                return;
            }

            vm.SetDesignerHierarchySelection([node], node);
        }

        /// <summary>
        /// Returns the whole current selection as a snapshot when it contains the given control.
        /// Otherwise it returns just that control.
        /// </summary>
        private static IReadOnlyList<DesignerControlViewModel> GetDesignerHierarchyMoveSources(
            ItemTabViewModel vm,
            DesignerControlViewModel dragOrContextSource)
        {
            return vm.SelectedDesignerControls.Contains(dragOrContextSource)
                ? vm.SelectedDesignerControls.ToList()
                : new List<DesignerControlViewModel> { dragOrContextSource };
        }

        /// <summary>
        /// Walks from the event source up the visual tree to the first element whose DataContext is
        /// a hierarchy node. It returns null if none is found.
        /// </summary>
        private static DesignerHierarchyNodeViewModel? GetHierarchyNodeFromEvent(RoutedEventArgs e)
        {
            if (e.Source is not Control control)
            {
                return null;
            }

            for (Control? current = control; current != null; current = current.GetVisualParent() as Control)
            {
                if (current.DataContext is DesignerHierarchyNodeViewModel node)
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Root and panel targets always take drops inside. For controls, the pointer's height in
        /// the row is scaled to 0..1. Child-host controls accept inside between 0.25 and 0.75.
        /// Other drops go before below 0.5 and after from 0.5 up.
        /// </summary>
        internal static DesignerHierarchyDropPosition ResolveDesignerHierarchyDropPosition(
            DesignerHierarchyNodeViewModel target,
            double rowY,
            double rowHeight)
        {
            if (target.NodeKind == DesignerHierarchyNodeKind.Root ||
                target.NodeKind == DesignerHierarchyNodeKind.Panel)
            {
                return DesignerHierarchyDropPosition.Inside;
            }

            // For a row 20 high, Y 4 gives 0.2, which is Before. Y 10 gives 0.5, which is Inside
            // for a child host and After otherwise. A zero or negative height is treated as the
            // middle.
            var normalizedY = rowHeight <= 0 ? 0.5 : Math.Clamp(rowY / rowHeight, 0, 1);
            if (target.Control != null &&
                DesignerControlViewModel.IsChildHostType(target.Control.BaseControlType) &&
                normalizedY >= 0.25 &&
                normalizedY <= 0.75)
            {
                return DesignerHierarchyDropPosition.Inside;
            }

            return normalizedY < 0.5
                ? DesignerHierarchyDropPosition.Before
                : DesignerHierarchyDropPosition.After;
        }

        /// <summary>
        /// Hit-tests at the drag point and climbs the visual tree to the nearest Border carrying
        /// the "hierarchy-row" class.
        /// </summary>
        private Border? FindHierarchyRowAtPosition(DragEventArgs e)
        {
            var control = HierarchyTree.InputHitTest(e.GetPosition(HierarchyTree)) as Control;
            while (control != null)
            {
                if (control is Border { Classes: var classes } border && classes.Contains("hierarchy-row"))
                {
                    return border;
                }

                control = control.GetVisualParent() as Control;
            }

            return null;
        }

        /// <summary>
        /// Only one row is outlined at a time, so a different previous row is cleared first. Before
        /// draws a 2-unit top edge, After a 2-unit bottom edge, and Inside a 1-unit border all
        /// round.
        /// </summary>
        private void ApplyDesignerHierarchyDropHighlight(Border row, DesignerHierarchyDropPosition position)
        {
            if (_dropHighlight != null && !ReferenceEquals(_dropHighlight, row))
            {
                ClearDesignerHierarchyDropHighlight();
            }

            _dropHighlight = row;
            row.BorderBrush = GetBrush("DragDropBorder", Brushes.DodgerBlue);
            row.BorderThickness = position switch
            {
                DesignerHierarchyDropPosition.Before => new Thickness(0, 2, 0, 0),
                DesignerHierarchyDropPosition.After => new Thickness(0, 0, 0, 2),
                _ => new Thickness(1),
            };
        }

        /// <summary>
        /// Resets the outlined row to a transparent, zero-width border and forgets it.
        /// </summary>
        private void ClearDesignerHierarchyDropHighlight()
        {
            if (_dropHighlight != null)
            {
                _dropHighlight.BorderBrush = Brushes.Transparent;
                _dropHighlight.BorderThickness = new Thickness(0);
            }

            _dropHighlight = null;
        }

        private void ClearDesignerHierarchyDragState()
        {
            _isDragPending = false;
            _isDragInProgress = false;
            _dragSourceControl = null;
            _dragTriggerEvent = null;
        }

        /// <summary>
        /// Looks the key up for the current theme variant. If it is missing or not a brush, the
        /// fallback is used.
        /// </summary>
        private IBrush GetBrush(string key, IBrush fallback)
        {
            return this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
                ? brush
                : fallback;
        }

        /// <summary>
        /// A right-button press, or on macOS a left-button press with Control held, opens the
        /// context menu.
        /// </summary>
        private static bool IsContextMenuPointerPress(PointerPressedEventArgs e, PointerPoint point)
        {
            return point.Properties.IsRightButtonPressed || (OperatingSystem.IsMacOS() &&
                point.Properties.IsLeftButtonPressed &&
                e.KeyModifiers.HasFlag(KeyModifiers.Control));
        }
    }
}
