/*
 * Shows the mobile page designer's hierarchy as a tree under a toolbar and caption, and keeps tree
 * selection in step with the view model in both directions. A DataContext change runs Bind, which
 * moves the LayoutChanged and SelectionChanged subscriptions to the new
 * MobilePageDesignerViewModel. Rebuild then recreates every TreeViewItem recursively from
 * HierarchyNodes and calls RefreshSelection. Each item keeps its node in Tag, and RefreshSelection
 * reads that node back to set IsSelected. Pointer presses are caught on the tunnel route and
 * turned into view-model selection calls and context menus, and double-taps on controls go to
 * MobileControlEventActivation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public sealed class MobileDesignerHierarchyView : UserControl
{
    private readonly TreeView _tree;
    private readonly TextBlock _caption;
    /// <summary>
    /// The view model whose events are currently subscribed, kept so Bind can detach from it before
    /// attaching to a replacement.
    /// </summary>
    private MobilePageDesignerViewModel? _viewModel;

    public MobileDesignerHierarchyView()
    {
        _tree = new TreeView();
        _caption = new TextBlock
        {
            Text = "Compact order: Primary, then Secondary",
            FontSize = 11,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(4, 2, 4, 8),
            Foreground = Avalonia.Media.Brushes.DimGray
        };
        // Makes the view focusable so the Focus() call in the press handler can take keyboard
        // focus.
        Focusable = true;
        var root = new DockPanel { Margin = new Avalonia.Thickness(8) };
        var toolbar = new MobileDesignerToolbar { Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        DockPanel.SetDock(_caption, Dock.Top);
        root.Children.Add(_caption);
        // Added last with no dock, so the DockPanel gives the scrolling tree all the space below
        // the toolbar and caption.
        root.Children.Add(new ScrollViewer { Content = _tree });
        Content = root;
        DataContextChanged += (_, _) => Bind();
    }

    /// <summary>
    /// Unsubscribes before resubscribing, so repeated DataContext changes never leave duplicate
    /// handlers or updates coming from an old view model; a non-designer context empties the tree.
    /// </summary>
    private void Bind()
    {
        if (_viewModel is not null)
        {
            _viewModel.LayoutChanged -= Rebuild;
            _viewModel.SelectionChanged -= RefreshSelection;
        }

        _viewModel = DataContext as MobilePageDesignerViewModel;
        if (_viewModel is null)
        {
            _tree.ItemsSource = null;
            return;
        }

        _viewModel.LayoutChanged += Rebuild;
        _viewModel.SelectionChanged += RefreshSelection;
        // Builds at once, because the new view model may not raise LayoutChanged on its own.
        Rebuild();
    }

    private void Rebuild()
    {
        if (_viewModel is null)
            return;

        var roots = new List<TreeViewItem>();
        // An invalid document gets an empty list rather than null, so the tree shows no items.
        if (!_viewModel.HasValidDocument)
        {
            _tree.ItemsSource = roots;
            return;
        }

        roots.AddRange(_viewModel.HierarchyNodes.Select(CreateSubtree));
        _tree.ItemsSource = roots;
        // Freshly created items start unselected, so the current selection has to be applied
        // again.
        RefreshSelection();
    }

    private TreeViewItem CreateSubtree(MobileDesignerHierarchyNode node)
    {
        var item = CreateItem(node);
        // Only nodes with children are expanded; leaves have nothing to show.
        item.IsExpanded = node.Children.Count > 0;
        foreach (var child in node.Children)
            item.Items.Add(CreateSubtree(child));

        return item;
    }

    private TreeViewItem CreateItem(MobileDesignerHierarchyNode node)
    {
        // For example, instance class "MyButton" with control type Button gives "MyButton :
        // Button"; with no instance class it is just the control type, or null.
        var typeName = node.InstanceClass is null
            ? node.ControlType?.ToString()
            : $"{node.InstanceClass} : {node.ControlType}";
        // CompactOrder is zero-based but shown one-based, so a locked control at order 0 named
        // "Ok" of type Button reads "1. Ok (Button) [locked]". Nodes that fall to the default
        // branch with no ControlType show only their name.
        var text = node.Kind switch
        {
            MobileDesignerHierarchyNodeKind.Page => $"{node.DisplayName} (page)",
            MobileDesignerHierarchyNodeKind.Group => $"{node.DisplayName} group",
            MobileDesignerHierarchyNodeKind.Row => $"{node.DisplayName} (row)" + (node.IsLocked ? " [locked]" : ""),
            MobileDesignerHierarchyNodeKind.Column => $"{node.DisplayName} (column)" + (node.IsLocked ? " [locked]" : ""),
            MobileDesignerHierarchyNodeKind.Section => $"{node.DisplayName} (section)" + (node.IsLocked ? " [locked]" : ""),
            _ => node.ControlType is null
                ? node.DisplayName
                : $"{node.CompactOrder + 1}. {node.DisplayName} ({typeName}){(node.IsLocked ? " [locked]" : "")}{(node.IsHidden ? " [hidden]" : "")}"
        };
        var item = new TreeViewItem
        {
            Header = text,
            Tag = node
        };
        // Runs on the tunnel route, so it sees the press before the tree item's own handling.
        item.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            if (_viewModel is null)
                return;
            var sourceControl = args.Source as Avalonia.Controls.Control;
            // The tunnelling event also passes through ancestor items, so only the item nearest to
            // the pressed element reacts.
            if ((sourceControl as TreeViewItem
                 ?? sourceControl?.FindAncestorOfType<TreeViewItem>()) != item)
                return;
            var point = args.GetCurrentPoint(item);
            // A context menu is requested by the right button, or on macOS by Control with the
            // left button.
            var showContextMenu = point.Properties.IsRightButtonPressed ||
                                  (OperatingSystem.IsMacOS() && point.Properties.IsLeftButtonPressed &&
                                   args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control));
            // Other buttons, such as the middle one, return without marking the event handled.
            if (!point.Properties.IsLeftButtonPressed && !showContextMenu)
                return;
            Focus();
            // While an inspector edit is pending, the press is swallowed and selection stays
            // unchanged.
            if (_viewModel.HasPendingInspectorEdit)
            {
                args.Handled = true;
                return;
            }
            if (node.Kind == MobileDesignerHierarchyNodeKind.Page)
            {
                _viewModel.ClearSelection();
                if (showContextMenu)
                {
                    var menu = MobileControlEventActivation.CreatePageContextMenu(this, _viewModel);
                    if (menu is not null)
                    {
                        item.ContextMenu = menu;
                        menu.Open(item);
                    }
                }
            }
            else if (node.Kind == MobileDesignerHierarchyNodeKind.Group && node.Group is { } groupSlot)
                _viewModel.SelectGroup(groupSlot);
            else if (node.ControlId is { } id)
            {
                // Ctrl, Cmd or Shift toggles membership. A plain or right click on a control that
                // is already selected keeps the whole multi-selection, so a context menu applies
                // to all selected controls.
                if (!showContextMenu && (args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control) ||
                                         args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Meta) ||
                                         args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)))
                    _viewModel.ToggleControlInSelection(id);
                else if (!_viewModel.IsSelected(id))
                    _viewModel.SelectControl(id);
                if (showContextMenu)
                {
                    var menu = MobileControlEventActivation.CreateContextMenu(this, _viewModel, id);
                    if (menu is not null)
                    {
                        item.ContextMenu = menu;
                        menu.Open(item);
                    }
                }
            }
            // Marking every accepted press handled keeps the TreeView from changing selection
            // itself; what the tree shows comes from the view model through RefreshSelection.
            args.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        if (node.Kind == MobileDesignerHierarchyNodeKind.Control && node.ControlId is { } controlId)
        {
            item.DoubleTapped += async (_, args) =>
            {
                if (_viewModel is not null)
                    await MobileControlEventActivation.DoubleClickAsync(this, _viewModel, controlId);
                // Marked handled even when there is no view model.
                args.Handled = true;
            };
        }

        return item;
    }

    /// <summary>
    /// Roots are selected by the page/group rule, and nested items by whether their control id is
    /// in the selected set, at any depth.
    /// </summary>
    private void RefreshSelection()
    {
        var selected = _viewModel?.SelectedControlIds;
        void RefreshItemSelection(TreeViewItem parent)
        {
            foreach (var item in parent.Items.OfType<TreeViewItem>())
            {
                // Items whose node has no ControlId are left as they are.
                if (item.Tag is MobileDesignerHierarchyNode childNode && childNode.ControlId is { } id)
                    item.IsSelected = selected?.Contains(id) == true;

                RefreshItemSelection(item);
            }
        }

        // Without a view model, nothing in the tree is changed.
        if (selected is not null)
        {
            foreach (var item in _tree.Items.OfType<TreeViewItem>())
            {
                var node = item.Tag as MobileDesignerHierarchyNode;
                // The page root is selected only when no control and no inspector group is
                // selected; a group root is selected when it is the selected inspector group.
                item.IsSelected = (node?.Kind == MobileDesignerHierarchyNodeKind.Page &&
                                   selected.Count == 0 && _viewModel?.SelectedInspectorGroup is null) ||
                                            (node?.Kind == MobileDesignerHierarchyNodeKind.Group &&
                                   node.Group == _viewModel?.SelectedInspectorGroup);
                RefreshItemSelection(item);
            }
        }
    }
}
