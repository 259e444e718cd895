using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The navigator tab's core: the solution tree (rows built by TemplateBuilders), its context menu,
/// and the press, drag and drop state that the other pieces share.
/// </summary>
public partial class NavigatorTabView : UserControl
{
    /// <summary>
    /// How long the button must be held before a move can start a drag.
    /// </summary>
    private const long DragHoldMs = 150;

    internal static readonly DataFormat<NavigatorDragContext> NavigatorNodeDragFormat =
        DataFormat.CreateInProcessFormat<NavigatorDragContext>("dev.telsaren.studio.navigator-node");

    private readonly TreeView _tree;
    private MainWindowViewModel? _mainVm;

    private NavigatorNodeViewModel? _rightClickedNode;
    private NavigatorNodeViewModel? _dragSourceNode;
    private PointerPressedEventArgs? _dragTriggerEvent;
    private Point _dragStartPoint;
    private long _dragPressTimestamp;
    private bool _isDragPending;
    private bool _isDragInProgress;
    private TreeViewItem? _currentDropTargetItem;
    private IBrush? _dropTargetOriginalBackground;

    public NavigatorTabView()
    {
        _tree = new TreeView
        {
            ItemTemplate = new FuncTreeDataTemplate<NavigatorNodeViewModel>(
                (_, _) => (Control)TemplateBuilders.BuildTreeRow(null!),
                node => node.Children),
        };
        DragDrop.SetAllowDrop(_tree, true);
        _tree.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        _tree.AddHandler(DragDrop.DragLeaveEvent, (_, _) => ClearDropHighlight());
        _tree.AddHandler(DragDrop.DropEvent, OnDrop);
        _tree.AddHandler(PointerPressedEvent, OnTreeNodePointerPressed, RoutingStrategies.Tunnel);
        _tree.AddHandler(PointerMovedEvent, OnTreeNodePointerMoved, RoutingStrategies.Tunnel);
        _tree.AddHandler(PointerReleasedEvent, (_, _) => { _isDragPending = false; _dragTriggerEvent = null; }, RoutingStrategies.Tunnel);
        _tree.SelectionChanged += (_, _) =>
        {
            if (FindMainViewModel() is { } vm && _tree.SelectedItem is NavigatorNodeViewModel node)
                vm.SelectedNavigatorNode = node;
        };
        _tree.DoubleTapped += (_, e) =>
        {
            if (NodeFromSource(e.Source) is { SourceFile: { } sourceFile } && FindMainViewModel() is { } vm)
                vm.OpenFile(sourceFile);
        };

        var contextMenu = new ContextMenu();
        contextMenu.Opening += OnContextMenuOpening;
        _tree.ContextMenu = contextMenu;

        Content = _tree;
        AttachedToVisualTree += (_, _) => AttachToMainViewModel(FindMainViewModel());
    }

    private MainWindowViewModel? FindMainViewModel() =>
        _mainVm ?? TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel;

    /// <summary>
    /// The tree shows the window view model's navigator nodes and follows its requests to select
    /// a node.
    /// </summary>
    private void AttachToMainViewModel(MainWindowViewModel? vm)
    {
        if (vm is null || ReferenceEquals(vm, _mainVm))
            return;
        if (_mainVm is not null)
            _mainVm.SelectNodeRequested -= OnSelectNodeRequested;
        _mainVm = vm;
        _tree.ItemsSource = vm.NavigatorNodes;
        vm.SelectNodeRequested += OnSelectNodeRequested;
        if (vm.SelectedNavigatorNode is { } selected)
            _tree.SelectedItem = selected;
    }

    private void OnSelectNodeRequested(NavigatorNodeViewModel node)
    {
        _tree.SelectedItem = node;
        FindTreeViewItemForNode(node)?.BringIntoView();
    }

    private static NavigatorNodeViewModel? NodeFromSource(object? source)
    {
        for (var control = source as Control; control is not null; control = control.Parent as Control)
        {
            if (control.DataContext is NavigatorNodeViewModel node)
                return node;
        }
        return null;
    }

    /// <summary>
    /// A right press names the node the context menu is for; a left press arms a drag, which
    /// OnTreeNodePointerMoved starts once the button is held and the pointer moves.
    /// </summary>
    private void OnTreeNodePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var node = NodeFromSource(e.Source);
        var properties = e.GetCurrentPoint(_tree).Properties;
        if (properties.IsRightButtonPressed)
        {
            _rightClickedNode = node;
            return;
        }
        if (!properties.IsLeftButtonPressed || node is null || !CanStartNavigatorDrag(node))
            return;
        _dragSourceNode = node;
        _dragTriggerEvent = e;
        _dragStartPoint = e.GetPosition(_tree);
        _dragPressTimestamp = Environment.TickCount64;
        _isDragPending = true;
    }

    /// <summary>
    /// The node under the pointer is highlighted while something droppable is over it.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        if (FindNodeAtPosition(e) is { } node)
            ApplyDropHighlight(node);
        else
            ClearDropHighlight();
    }
}
