/*
 * Shows the mobile page designer's hierarchy in a tree under a toolbar and caption, and mirrors
 * selection between the tree and the view model. DataContext changes go through Bind, which swaps
 * subscriptions to the view model's LayoutChanged and SelectionChanged events and triggers
 * Rebuild. Rebuild turns HierarchyNodes into TreeViewItems to a fixed depth, storing each node in
 * the item's Tag, and then calls RefreshSelection, which reads those Tags to set IsSelected.
 * Presses on items are handled on the tunnel route and become view-model selection calls or
 * context menus. Double-taps on control nodes are passed to MobileControlEventActivation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public sealed class MobileDesignerHierarchyView : UserControl
{
    private readonly TreeView _tree;
    private readonly TextBlock _caption;
    /// <summary>
    /// The view model currently subscribed to; Bind needs it to unhook handlers before switching to
    /// another.
    /// </summary>
    private MobilePageDesignerViewModel? _viewModel;

    public MobileDesignerHierarchyView()
    {
        _tree = new TreeView();

        _caption = new TextBlock
        {
            Text = "Compact order: Primary, then Secondary",
            FontSize = 11,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(4, 2, 4, 8),
            TextWrapping = TextWrapping.Wrap
        };

        // Lets the view take focus when the press handler calls Focus().
        Focusable = true;

        var root = new DockPanel { Margin = new Thickness(8) };
        var toolbar = new MobileDesignerToolbar { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        DockPanel.SetDock(_caption, Dock.Top);
        root.Children.Add(_caption);
        // As the last, undocked child, the scroller fills the space left below the docked toolbar
        // and caption.
        root.Children.Add(new ScrollViewer { Content = _tree });

        Content = root;
        DataContextChanged += (_, _) => Bind();
    }

    /// <summary>
    /// Detaching before attaching means a DataContext that changes many times still leaves exactly
    /// one subscription per event. Any context that is not a MobilePageDesignerViewModel clears the
    /// tree.
    /// </summary>
    private void Bind()
    {
        if (_viewModel != null)
        {
            _viewModel.LayoutChanged -= Rebuild;
            _viewModel.SelectionChanged -= RefreshSelection;
        }

        _viewModel = DataContext as MobilePageDesignerViewModel;
        if (_viewModel == null)
        {
            _tree.ItemsSource = null;
            return;
        }

        _viewModel.LayoutChanged += Rebuild;
        _viewModel.SelectionChanged += RefreshSelection;
        // Builds straight away rather than waiting for the first LayoutChanged.
        Rebuild();
    }

    private void Rebuild()
    {
        if (_viewModel == null)
            return;

        var items = new List<TreeViewItem>();
        // With an invalid document, the tree gets an empty list, not null.
        if (!_viewModel.HasValidDocument)
        {
            _tree.ItemsSource = items;
            return;
        }

        // Only roots of kind Group get children, built exactly four levels down: groups, rows,
        // columns, then controls. Page roots appear without children, and children of controls are
        // not added.
        foreach (var rootNode in _viewModel.HierarchyNodes)
        {
            var rootItem = CreateItem(rootNode);
            if (rootNode.Kind == MobileDesignerHierarchyNodeKind.Group)
            {
                foreach (var group in rootNode.Children)
                {
                    var groupItem = CreateItem(group);
                    // Group, row and column items are expanded; control items keep the
                    // TreeViewItem default.
                    groupItem.IsExpanded = true;
                    foreach (var row in group.Children)
                    {
                        var rowItem = CreateItem(row);
                        rowItem.IsExpanded = true;
                        foreach (var column in row.Children)
                        {
                            var columnItem = CreateItem(column);
                            columnItem.IsExpanded = true;
                            foreach (var control in column.Children)
                                columnItem.Items.Add(CreateItem(control));
                            rowItem.Items.Add(columnItem);
                        }
                        groupItem.Items.Add(rowItem);
                    }
                    rootItem.Items.Add(groupItem);
                }
            }

            rootItem.IsExpanded = true;
            items.Add(rootItem);
        }

        _tree.ItemsSource = items;
        // New items start unselected, so the current selection is applied again.
        RefreshSelection();
    }

    private TreeViewItem CreateItem(MobileDesignerHierarchyNode node)
    {
        // With instance class "MyButton" on a Button control this gives "MyButton : Button";
        // without one, it is the control type or null.
        var kindText = node.InstanceClass != null
            ? $"{node.InstanceClass} : {node.ControlType}"
            : node.ControlType?.ToString();
        // Kinds other than Page, Group, Row and Column fall to the default. There, a node with a
        // ControlType is numbered one-based from CompactOrder and tagged for lock and hidden
        // state, so order 2 hidden "Title" of type Label reads "3. Title (Label) [hidden]".
        var header = node.Kind switch
        {
            MobileDesignerHierarchyNodeKind.Page => $"{node.DisplayName} (page)",
            MobileDesignerHierarchyNodeKind.Group => $"{node.DisplayName} group",
            MobileDesignerHierarchyNodeKind.Row => $"{node.DisplayName} (row){(node.IsLocked ? " [locked]" : "")}",
            MobileDesignerHierarchyNodeKind.Column => $"{node.DisplayName} (column){(node.IsLocked ? " [locked]" : "")}",
            _ => node.ControlType is not null
                ? $"{node.CompactOrder + 1}. {node.DisplayName} ({kindText}){(node.IsLocked ? " [locked]" : "")}{(node.IsHidden ? " [hidden]" : "")}"
                : node.DisplayName
        };

        var item = new TreeViewItem { Header = header, Tag = node };

        // Handled on the tunnel route so the press is seen before the tree item's own handling.
        item.AddHandler(InputElement.PointerPressedEvent,
            (_, args) =>
            {
                if (_viewModel == null)
                    return;

                // The press also tunnels through ancestor items, so only the innermost item under
                // the pointer acts.
                var source = ((RoutedEventArgs)args).Source as Control;
                var pressedItem = source as TreeViewItem ?? source?.FindAncestorOfType<TreeViewItem>();
                if (pressedItem != item)
                    return;

                var point = args.GetCurrentPoint(item);
                // A context menu is asked for by the right button, or by Control with the left
                // button on macOS.
                var isContextMenuTriggered = point.Properties.IsRightButtonPressed ||
                    (OperatingSystem.IsMacOS() && point.Properties.IsLeftButtonPressed && args.KeyModifiers.HasFlag(KeyModifiers.Control));
                // Presses with neither the left button nor a context-menu gesture pass through
                // unhandled.
                if (!point.Properties.IsLeftButtonPressed && !isContextMenuTriggered)
                    return;

                Focus();

                // A pending inspector edit blocks selection changes; the press is consumed with
                // nothing else done.
                if (_viewModel.HasPendingInspectorEdit)
                {
                    args.Handled = true;
                    return;
                }

                // The page node stands for having nothing selected, so pressing it clears the
                // selection before any page menu opens.
                if (node.Kind == MobileDesignerHierarchyNodeKind.Page)
                {
                    _viewModel.ClearSelection();
                    if (isContextMenuTriggered)
                    {
                        var menu = MobileControlEventActivation.CreatePageContextMenu(this, _viewModel);
                        if (menu != null)
                        {
                            item.ContextMenu = menu;
                            menu.Open(item);
                        }
                    }
                    args.Handled = true;
                    return;
                }

                if (node.Kind == MobileDesignerHierarchyNodeKind.Group && node.Group.HasValue)
                {
                    _viewModel.SelectGroup(node.Group.Value);
                    args.Handled = true;
                    return;
                }

                if (node.ControlId.HasValue)
                {
                    var controlId = node.ControlId.Value;
                    // Modifier clicks toggle a control in the selection. A plain click or
                    // context-menu click on a control that is already selected leaves the
                    // selection alone, so an existing multi-selection survives right-clicking one
                    // of its members.
                    var isMultiSelectClick = !isContextMenuTriggered && (args.KeyModifiers.HasFlag(KeyModifiers.Control)
                        || args.KeyModifiers.HasFlag(KeyModifiers.Meta)
                        || args.KeyModifiers.HasFlag(KeyModifiers.Shift));
                    if (isMultiSelectClick)
                        _viewModel.ToggleControlInSelection(controlId);
                    else if (!_viewModel.IsSelected(controlId))
                        _viewModel.SelectControl(controlId);

                    if (isContextMenuTriggered)
                    {
                        var menu = MobileControlEventActivation.CreateContextMenu(this, _viewModel, controlId);
                        if (menu != null)
                        {
                            item.ContextMenu = menu;
                            menu.Open(item);
                        }
                    }
                }

                // Reached also by nodes without a ControlId, so every accepted press is consumed
                // and the TreeView never changes selection on its own.
                args.Handled = true;
            },
            RoutingStrategies.Tunnel);

        // Only control nodes with an id react to double-tap; the id is captured when the item is
        // created.
        if (node.Kind == MobileDesignerHierarchyNodeKind.Control && node.ControlId.HasValue)
        {
            var controlId = node.ControlId.Value;
            item.DoubleTapped += async (_, args) =>
            {
                if (_viewModel != null)
                    await MobileControlEventActivation.DoubleClickAsync(this, _viewModel, controlId);
                args.Handled = true;
            };
        }

        return item;
    }

    /// <summary>
    /// Applies the view model's selection to the whole tree: roots by the page/group rule, and
    /// nested items by control id at any depth.
    /// </summary>
    private void RefreshSelection()
    {
        var selected = _viewModel?.SelectedControlIds;

        void RefreshItemSelection(TreeViewItem parent)
        {
            foreach (var child in parent.Items.OfType<TreeViewItem>())
            {
                if (child.Tag is MobileDesignerHierarchyNode nested &&
                    nested.ControlId is { } nestedId)
                    child.IsSelected = selected!.Contains(nestedId);
                RefreshItemSelection(child);
            }
        }

        if (selected == null)
            return;

        foreach (var item in _tree.Items.OfType<TreeViewItem>())
        {
            var node = item.Tag as MobileDesignerHierarchyNode;
            // && binds tighter than ||, so a root is selected if it is the page while nothing and
            // no group is selected, or if it is the group equal to SelectedInspectorGroup.
            item.IsSelected = node?.Kind == MobileDesignerHierarchyNodeKind.Page
                && selected.Count == 0
                && _viewModel?.SelectedInspectorGroup == null
                || node?.Kind == MobileDesignerHierarchyNodeKind.Group
                && node.Group == _viewModel?.SelectedInspectorGroup;

            RefreshItemSelection(item);
        }
    }
}
