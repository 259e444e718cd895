/*
 * Runs the open-tab strip of the main window and swaps the workspace content when the active tab
 * changes. Tunnelling pointer handlers on the strip pick between a context menu, a click and a
 * drag-to-reorder, sharing the fields _draggedOpenTab, _openTabDragStartPoint and
 * _isOpenTabDragInProgress across the press, move and release events. For each kind of tab,
 * UpdateContentForActiveTabInner fills the sidebar, the main area and the toolbar slot, mostly
 * with views cached per tab in dictionaries. Updates that arrive during an update are deferred and
 * replayed by UpdateContentForActiveTab. The hierarchy pane placement and width live in window
 * fields, so every designer tab shares them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using AvaloniaEdit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ColorDocument.Avalonia;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Automation;
using Avalonia.Skia;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using System.ComponentModel;
using SkiaSharp;
using static SkiaSharp.SKPath;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    /// <summary>
    /// Returns without doing anything when the TabStrip control is missing. The overflow button and
    /// list are optional, and each handler that needs them is attached only when they exist.
    /// </summary>
    private void SetupTabStripScrolling()
    {
        var tabStrip = this.FindControl<ListBox>("TabStrip");
        var overflowButton = this.FindControl<Button>("TabOverflowButton");
        var overflowList = this.FindControl<ListBox>("TabOverflowList");

        if (tabStrip is null)
        {
            return;
        }

        // Tunnel routing gives the strip each press, move and release before the items and
        // controls inside it, so a drag can be recognised before an item reacts to the press.
        tabStrip.AddHandler(InputElement.PointerPressedEvent, OnTabStripPointerPressed, RoutingStrategies.Tunnel);
        tabStrip.AddHandler(InputElement.PointerMovedEvent, OnTabStripPointerMoved, RoutingStrategies.Tunnel);
        tabStrip.AddHandler(InputElement.PointerReleasedEvent, OnTabStripPointerReleased, RoutingStrategies.Tunnel);

        // Turn vertical wheel movement into horizontal scrolling of the strip.
        tabStrip.PointerWheelChanged += (_, args) =>
        {
            // The ScrollViewer is looked up again on every wheel event rather than cached. When
            // none is found, the event is left unhandled.
            var viewer = FindDescendant<ScrollViewer>(tabStrip);
            if (viewer is not null)
            {
                // Each wheel unit moves the strip 30 pixels, and the left edge is clamped at 0.
                // For example, at offset 100 a Delta.Y of 1 gives 70, a Delta.Y of -2 gives 160,
                // and a Delta.Y of 4 gives max(0, -20) = 0.
                viewer.Offset = new Vector(Math.Max(0, viewer.Offset.X - args.Delta.Y * 30), viewer.Offset.Y);
                args.Handled = true;
            }
        };

        if (overflowButton is not null)
        {
            // LayoutUpdated fires after every layout pass, so the overflow button follows the
            // strip whenever tabs are added, removed or resized. It is shown only while the
            // content is wider than the visible area.
            tabStrip.LayoutUpdated += (_, _) =>
            {
                var viewer = FindDescendant<ScrollViewer>(tabStrip);
                if (viewer is not null)
                {
                    var shouldShow = viewer.Extent.Width > viewer.Viewport.Width;
                    // IsVisible is written only when the wanted state differs, so a layout pass
                    // that changes nothing makes no property change.
                    if (overflowButton.IsVisible != shouldShow)
                    {
                        overflowButton.IsVisible = shouldShow;
                    }
                }
            };
        }

        // Close the overflow dropdown once a selection is made.
        if (overflowList is not null && overflowButton is not null)
        {
            // Choosing a tab in the overflow list closes the dropdown; a selected tab closed from the
            // list only leaves it (hiding in the middle of that update would throw).
            overflowList.SelectionChanged += (_, args) =>
            {
                if (args.AddedItems.Count > 0)
                    overflowButton.Flyout?.Hide();
            };
        }
    }

    /// <summary>
    /// A press does one of three things: it opens the context menu, it is ignored, or it records a
    /// pending drag that OnTabStripPointerMoved may later turn into a real drag.
    /// </summary>
    private void OnTabStripPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ListBox tabStrip)
        {
            return;
        }

        var point = e.GetCurrentPoint(tabStrip);
        var sourceVisual = e.Source as Visual;
        // The item under the press is found before the branches split, so the context menu and a
        // drag both work on the same tab.
        var tabItem = FindOpenTabListBoxItem(tabStrip, sourceVisual, point.Position);

        if (IsOpenTabContextMenuPointerPress(e, point))
        {
            // A context-menu press cancels any drag that is still pending from an earlier press.
            ClearOpenTabDragState(e.Pointer);

            if (DataContext is MainWindowViewModel vm && tabItem?.DataContext is { } contextTab)
            {
                ShowOpenTabContextMenu(vm, contextTab, tabItem);
                // The event is marked handled only when a menu was requested for a tab. A
                // right-click on empty strip space passes through.
                e.Handled = true;
            }

            return;
        }

        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Don't start a drag when a button inside the tab is the target.
        if (sourceVisual?.FindAncestorOfType<Button>() is not null)
        {
            return;
        }

        // The navigator tab can never be dragged, and a press that is not on a bound item starts
        // nothing.
        if (tabItem?.DataContext is null or NavigatorTabViewModel)
        {
            return;
        }

        // The pressed tab becomes active at once, so a plain click selects it even though no drag
        // ever starts.
        _draggedOpenTab = tabItem.DataContext;
        if (DataContext is MainWindowViewModel activeVm && activeVm.ActiveTab != _draggedOpenTab)
        {
            activeVm.ActiveTab = _draggedOpenTab;
        }

        _openTabDragStartPoint = e.GetPosition(tabStrip);
        // A press only arms a drag. The flag stays false until the pointer passes the movement
        // threshold.
        _isOpenTabDragInProgress = false;
    }

    /// <summary>
    /// Reorders the pressed tab live as the pointer moves. Any loss of the preconditions ends the
    /// drag and releases pointer capture.
    /// </summary>
    private void OnTabStripPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_draggedOpenTab is null)
        {
            return;
        }

        if (sender is not ListBox tabStrip || DataContext is not MainWindowViewModel vm)
        {
            ClearOpenTabDragState(e.Pointer);
            return;
        }

        var point = e.GetCurrentPoint(tabStrip);
        // The drag is abandoned if the left button is no longer held or the dragged tab was closed
        // in the meantime.
        if (!point.Properties.IsLeftButtonPressed || !vm.OpenTabs.Contains(_draggedOpenTab))
        {
            ClearOpenTabDragState(e.Pointer);
            return;
        }

        var position = e.GetPosition(tabStrip);
        if (!_isOpenTabDragInProgress)
        {
            var delta = position - _openTabDragStartPoint;
            // The threshold is 5 pixels on each axis, so the pointer must move 5 or more pixels
            // along X or Y. A move of (3, 4) still counts as a click, while (6, 0) or (0, 5)
            // starts the drag.
            if (Math.Abs(delta.X) < 5 && Math.Abs(delta.Y) < 5)
            {
                return;
            }

            _isOpenTabDragInProgress = true;
            // Capturing the pointer keeps move and release events coming to the strip even when
            // the pointer leaves it during the drag.
            e.Pointer.Capture(tabStrip);
        }

        // The target index is worked out again on every move and passed to MoveOpenTab, so the tab
        // follows the pointer step by step.
        var insertionIndex = GetOpenTabInsertionIndex(tabStrip, vm, position);
        vm.MoveOpenTab(_draggedOpenTab, insertionIndex);
        // If the dragged tab is not active after the move, it is made active again, provided it is
        // still open.
        if (vm.ActiveTab != _draggedOpenTab && vm.OpenTabs.Contains(_draggedOpenTab))
        {
            vm.ActiveTab = _draggedOpenTab;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Ends a press or a drag. Release is marked handled only after a real drag, so a plain click
    /// still reaches the other handlers.
    /// </summary>
    private void OnTabStripPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_draggedOpenTab is null)
        {
            return;
        }

        if (_isOpenTabDragInProgress)
        {
            e.Handled = true;
        }

        ClearOpenTabDragState(e.Pointer);
    }

    /// <summary>
    /// Returns true for a right-button press, and on macOS also for a Control+left-click.
    /// </summary>
    private static bool IsOpenTabContextMenuPointerPress(PointerPressedEventArgs e, PointerPoint point)
    {
        if (point.Properties.IsRightButtonPressed)
        {
            return true;
        }

        return OperatingSystem.IsMacOS()
            && point.Properties.IsLeftButtonPressed
            && (e.KeyModifiers & KeyModifiers.Control) != 0;
    }

    /// <summary>
    /// Releases pointer capture when a pointer is given, and always resets both drag fields. With
    /// no pointer, capture is left as it is.
    /// </summary>
    private void ClearOpenTabDragState(IPointer? pointer = null)
    {
        pointer?.Capture(null);
        _draggedOpenTab = null;
        _isOpenTabDragInProgress = false;
    }

    /// <summary>
    /// Returns true only when it actually changed ActiveTab back to the dragged tab. It returns
    /// false when there is no drag, the tab is no longer open, or the tab is already active.
    /// </summary>
    private bool RestoreDraggedOpenTabSelection(MainWindowViewModel vm)
    {
        if (_draggedOpenTab is null || !vm.OpenTabs.Contains(_draggedOpenTab))
        {
            return false;
        }

        if (vm.ActiveTab == _draggedOpenTab)
        {
            return false;
        }

        vm.ActiveTab = _draggedOpenTab;
        return true;
    }

    /// <summary>
    /// Checks the visual ancestors of the event source first. If none of them is a bound
    /// ListBoxItem, it falls back to a hit test at the position. Items without a DataContext are
    /// never returned.
    /// </summary>
    private static ListBoxItem? FindOpenTabListBoxItem(ListBox tabStrip, Visual? source, Point position)
    {
        var direct = source?.FindAncestorOfType<ListBoxItem>();
        if (direct?.DataContext is not null)
        {
            return direct;
        }

        if (tabStrip.InputHitTest(position) is not Control hit)
        {
            return null;
        }

        // The fallback walks the logical Parent chain from the hit control up to the root.
        for (Control? current = hit; current is not null; current = current.Parent as Control)
        {
            if (current is ListBoxItem item && item.DataContext is not null)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Only Y is ignored: the index depends only on the pointer's X against each tab's horizontal
    /// midpoint. Realised items are mapped to their index in OpenTabs, items that are not in the
    /// collection (-1) are dropped, and the rest are ordered by that index.
    /// </summary>
    private static int GetOpenTabInsertionIndex(ListBox tabStrip, MainWindowViewModel vm, Point position)
    {
        var items = tabStrip.GetVisualDescendants()
            .OfType<ListBoxItem>()
            .Select(item => (Item: item, Index: item.DataContext is null ? -1 : vm.OpenTabs.IndexOf(item.DataContext)))
            .Where(entry => entry.Index >= 0)
            .OrderBy(entry => entry.Index);

        foreach (var entry in items)
        {
            // TranslatePoint gives null when the item has no common visual root with the strip,
            // and such items are skipped.
            var topLeft = entry.Item.TranslatePoint(new Point(0, 0), tabStrip);
            if (topLeft is null)
            {
                continue;
            }

            var midpoint = topLeft.Value.X + entry.Item.Bounds.Width / 2;
            if (position.X < midpoint)
            {
                // Index 0 is never returned, so no tab can be moved in front of the first slot.
                // With four tabs 100 pixels wide starting at x=0, a pointer at x=130 first falls
                // left of tab 1's midpoint of 150 and gives 1. A pointer at x=20 falls left of tab
                // 0's midpoint of 50 and gives max(0, 1) = 1.
                return Math.Max(entry.Index, 1);
            }
        }

        // When the pointer is right of every midpoint, the tab goes to the end. With four tabs, a
        // pointer at x=390 gives 4.
        return vm.OpenTabs.Count;
    }

    /// <summary>
    /// A new menu is built for every request. When no items were added (the tab is no longer open),
    /// nothing is shown. The menu is assigned to the target before it is opened on it.
    /// </summary>
    private void ShowOpenTabContextMenu(MainWindowViewModel vm, object tab, Control placementTarget)
    {
        var menu = new ContextMenu();
        AddOpenTabContextMenuItems(menu, vm, tab);
        if (menu.Items.Count == 0)
        {
            return;
        }

        placementTarget.ContextMenu = menu;
        menu.Open(placementTarget);
    }

    /// <summary>
    /// Works only from its arguments and adds nothing for a tab that is not in OpenTabs. The click
    /// lambdas capture vm and tab, so each command runs on the tab the menu was built for.
    /// </summary>
    internal static void AddOpenTabContextMenuItems(ContextMenu menu, MainWindowViewModel vm, object tab)
    {
        if (!vm.OpenTabs.Contains(tab))
        {
            return;
        }

        // The navigator tab gets no close item and no separator, only the "close others" entry.
        var canCloseTab = tab is not NavigatorTabViewModel;
        if (canCloseTab)
        {
            var closeTab = new MenuItem { Header = "Close This Tab" };
            closeTab.Click += (_, _) => vm.CloseTabCommand.Execute(tab);
            menu.Items.Add(closeTab);
            menu.Items.Add(new Separator());
        }

        var closeOthers = new MenuItem
        {
            Header = "Close All Other Tabs",
            IsEnabled = vm.CanCloseAllOtherTabs(tab)
        };
        closeOthers.Click += (_, _) => vm.CloseAllOtherTabsCommand.Execute(tab);
        menu.Items.Add(closeOthers);
    }

    /// <summary>
    /// Calls that arrive while an update is running, such as a DesignerViewChanged handler firing
    /// during it, only set _pendingUpdateContent. The running call then repeats the inner update,
    /// up to 8 passes. If a request is still pending after the eighth pass, one more attempt is
    /// posted at Background priority so other UI work can run first.
    /// </summary>
    private void UpdateContentForActiveTab(MainWindowViewModel vm)
    {
        if (_inUpdateContent)
        {
            _pendingUpdateContent = true;
            return;
        }

        _inUpdateContent = true;
        try
        {
            var passes = 0;
            do
            {
                _pendingUpdateContent = false;
                UpdateContentForActiveTabInner(vm);
                passes++;
            }
            while (_pendingUpdateContent && passes < 8);

            if (_pendingUpdateContent)
            {
                Dispatcher.UIThread.Post(() => UpdateContentForActiveTab(vm), DispatcherPriority.Background);
            }
        }
        finally
        {
            // The finally block clears the guard even when an inner pass throws, so later calls
            // are not shut out.
            _inUpdateContent = false;
        }
    }

    /// <summary>
    /// The focus request is posted at Background priority, so it runs after the content swap has
    /// been processed. When it runs, every condition is checked again, because the active tab or
    /// its state may have changed in between.
    /// </summary>
    private static void QueueActiveCodeEditorFocus(MainWindowViewModel vm)
    {
        if (vm.ActiveTab is not ItemTabViewModel itemTab)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Focus is given only if the same tab is still active, a method body is selected and
            // visible, the pending target is the code editor, and, for a designer layout file, the
            // code view is showing.
            if (!ReferenceEquals(vm.ActiveTab, itemTab)
                || !itemTab.IsMethodSelected
                || !itemTab.IsMethodBodyVisible
                || itemTab.PendingFocusTarget != ItemTabFocusTarget.CodeEditor
                || (itemTab.IsDesignerLayoutFile && !itemTab.IsCodeViewActive))
            {
                return;
            }

            itemTab.RequestEditorFocus();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The named host controls are looked up on every call. If any of the sidebar, main, toolbar or
    /// content-area hosts is missing, nothing changes.
    /// </summary>
    private void UpdateContentForActiveTabInner(MainWindowViewModel vm)
    {
        var sidebarContent = this.FindControl<ContentControl>("SidebarContent");
        var mainContent = this.FindControl<ContentControl>("MainContent");
        var workspaceToolbar = this.FindControl<ContentControl>("WorkspaceToolbarContent");
        var contentArea = this.FindControl<Grid>("ContentArea");
        var sidebarSplitter = this.FindControl<GridSplitter>("SidebarSplitter");

        if (sidebarContent is null || mainContent is null || workspaceToolbar is null || contentArea is null)
        {
            return;
        }

        // The outgoing main content is passed to RememberHierarchyPaneWidth before any branch
        // replaces it. It is passed only when it is a DesignerWorkspaceView, and null is passed
        // otherwise.
        RememberHierarchyPaneWidth(mainContent.Content as DesignerWorkspaceView);

        switch (vm.ActiveTab)
        {
            case NavigatorTabViewModel:
                // Navigator tab: inspector in the sidebar, navigator in the main area
                ShowToolbar(workspaceToolbar, null);
                ShowSidebar(vm.IsLeftSidebarVisible);

                // One InspectorView and one NavigatorTabView are created lazily and reused for
                // every activation of the navigator tab.
                _inspectorView ??= new InspectorView();
                _inspectorView.DataContext = vm.Inspector;
                sidebarContent.Content = _inspectorView;

                _navigatorTabView ??= new NavigatorTabView();
                _navigatorTabView.DataContext = vm.ActiveTab;
                mainContent.Content = _navigatorTabView;
                break;

            case ItemTabViewModel itemTab:
            {
                ShowSidebar(vm.IsLeftSidebarVisible);
                EnsureDesignerEditMenuStateSubscriptions(itemTab, vm);

                // HashSet.Add returns false for a tab that is already subscribed, so each
                // designer-type tab gets exactly one DesignerViewChanged handler. That handler
                // re-enters UpdateContentForActiveTab and its guard, and it is kept by tab in
                // _designerViewHandlers.
                if ((itemTab.IsDesignerLayoutFile || itemTab.IsWebDesignerFile || itemTab.IsMobilePageFile)
                    && _designerViewSubscribed.Add(itemTab))
                {
                    Action handler = () => UpdateContentForActiveTab(vm);
                    _designerViewHandlers[itemTab] = handler;
                    itemTab.DesignerViewChanged += handler;
                }

                // The branches are checked in order: mobile page, navigation bar, web page or
                // container, designer layout, menu bar, toolbar, then plain code. A tab with
                // several flags set takes the first branch that matches.
                if (itemTab.IsMobilePageFile)
                {
                    if (!_mobileDesignerViews.TryGetValue(itemTab, out var mv))
                    {
                        mv = (new MobilePageDesignerView(), new MobileDesignerHierarchyView(), new MobileDesignerSidebarView());
                        _mobileDesignerViews[itemTab] = mv;
                    }
                    if (!_windowToggleBars.TryGetValue(itemTab, out var mToggle))
                    {
                        mToggle = new WindowViewToggleBar();
                        _windowToggleBars[itemTab] = mToggle;
                    }
                    mToggle.DataContext = itemTab;
                    ShowToolbar(workspaceToolbar, mToggle);

                    // The code view wins over both designer views. It shares the _itemTabViews
                    // cache with plain code items, so switching modes reuses the same editor
                    // views.
                    if (itemTab.IsCodeViewActive)
                    {
                        if (!_itemTabViews.TryGetValue(itemTab, out var codeViews))
                        {
                            codeViews = (new MemberSidebarView(), new ItemContentView());
                            _itemTabViews[itemTab] = codeViews;
                        }

                        sidebarContent.Content = codeViews.Sidebar;
                        mainContent.Content = codeViews.Content;
                        codeViews.Sidebar.DataContext = itemTab;
                        codeViews.Content.DataContext = itemTab;
                        break;
                    }

                    sidebarContent.Content = mv.Sidebar;
                    mv.Sidebar.DataContext = itemTab;

                    // The structure view shows the hierarchy. Both the hierarchy and the designer
                    // are bound to itemTab.MobileDesigner, while the sidebar is bound to the tab
                    // itself.
                    if (itemTab.IsStructureViewActive)
                    {
                        mainContent.Content = mv.Hierarchy;
                        mv.Hierarchy.DataContext = itemTab.MobileDesigner;
                    }
                    else
                    {
                        mainContent.Content = mv.Designer;
                        mv.Designer.DataContext = itemTab.MobileDesigner;
                    }
                    break;
                }

                if (itemTab.IsNavigationBarFile)
                {
                    if (!_windowToggleBars.TryGetValue(itemTab, out var navToggle))
                    {
                        navToggle = new WindowViewToggleBar();
                        _windowToggleBars[itemTab] = navToggle;
                    }
                    navToggle.DataContext = itemTab;
                    ShowToolbar(workspaceToolbar, navToggle);

                    // In the code view the sidebar keeps the visibility set at the start of this
                    // case. Only the full navigation bar editor hides it.
                    if (itemTab.IsCodeViewActive)
                    {
                        if (!_itemTabViews.TryGetValue(itemTab, out var codeViews))
                        {
                            codeViews = (new MemberSidebarView(), new ItemContentView());
                            _itemTabViews[itemTab] = codeViews;
                        }

                        sidebarContent.Content = codeViews.Sidebar;
                        mainContent.Content = codeViews.Content;
                        codeViews.Sidebar.DataContext = itemTab;
                        codeViews.Content.DataContext = itemTab;
                        break;
                    }

                    ShowSidebar(false);
                    if (!_navigationBarEditorViews.TryGetValue(itemTab, out var navEditor))
                    {
                        navEditor = new NavigationBarEditorView();
                        _navigationBarEditorViews[itemTab] = navEditor;
                    }

                    sidebarContent.Content = null;
                    mainContent.Content = navEditor;
                    navEditor.DataContext = itemTab;
                    break;
                }

                // Follows the same layout as mobile pages: a toggle bar, then the code view, the
                // structure hierarchy or the designer. The designer views are bound to
                // itemTab.WebDesigner.
                if (itemTab.IsWebPageFile || itemTab.IsWebContainerFile)
                {
                    if (!_webDesignerViews.TryGetValue(itemTab, out var wv))
                    {
                        wv = (new WebPageDesignerView(), new WebDesignerSidebarView(), new WebDesignerHierarchyView());
                        _webDesignerViews[itemTab] = wv;
                    }
                    if (!_windowToggleBars.TryGetValue(itemTab, out var webToggle))
                    {
                        webToggle = new WindowViewToggleBar();
                        _windowToggleBars[itemTab] = webToggle;
                    }
                    webToggle.DataContext = itemTab;
                    ShowToolbar(workspaceToolbar, webToggle);

                    if (itemTab.IsCodeViewActive)
                    {
                        // Show code editing sidebar + content for web pages.
                        if (!_itemTabViews.TryGetValue(itemTab, out var codeViews))
                        {
                            codeViews = (new MemberSidebarView(), new ItemContentView());
                            _itemTabViews[itemTab] = codeViews;
                        }

                        sidebarContent.Content = codeViews.Sidebar;
                        mainContent.Content = codeViews.Content;
                        codeViews.Sidebar.DataContext = itemTab;
                        codeViews.Content.DataContext = itemTab;
                        break;
                    }

                    // Show web designer.
                    sidebarContent.Content = wv.Sidebar;
                    wv.Sidebar.DataContext = itemTab;

                    if (itemTab.IsStructureViewActive)
                    {
                        mainContent.Content = wv.Hierarchy;
                        wv.Hierarchy.DataContext = itemTab.WebDesigner;
                    }
                    else
                    {
                        mainContent.Content = wv.Designer;
                        wv.Designer.DataContext = itemTab.WebDesigner;
                    }
                    break;
                }

                if (itemTab.IsDesignerLayoutFile)
                {
                    // Window Designer: window toggle bar + designer/code mode
                    if (!_windowToggleBars.TryGetValue(itemTab, out var toggleBar))
                    {
                        toggleBar = new WindowViewToggleBar();
                        _windowToggleBars[itemTab] = toggleBar;
                    }
                    toggleBar.DataContext = itemTab;
                    ShowToolbar(workspaceToolbar, toggleBar);

                    // The four designer views are created once per tab. Their event handlers are
                    // attached only at creation, and they capture this tab and vm.
                    if (!_windowDesignerViews.TryGetValue(itemTab, out var designerViews))
                    {
                        var designerSidebar = new DesignerSidebarView();
                        var windowDesignerView = new WindowDesignerView();
                        var hierarchyView = new DesignerHierarchyView();
                        var workspace = new DesignerWorkspaceView();
                        hierarchyView.PaneActionRequested += (_, e) => HandleDesignerHierarchyPaneAction(vm, itemTab, e.Action);
                        // The workspace reports width changes into the shared field, so a
                        // hierarchy pane width set in one designer tab carries over to the others.
                        workspace.HierarchyPaneWidthChanged += width => _hierarchyPaneWidth = width;

                        designerViews = (designerSidebar, windowDesignerView, hierarchyView, workspace);
                        _windowDesignerViews[itemTab] = designerViews;
                    }

                    (MemberSidebarView Sidebar, ItemContentView Content)? codeViews = null;
                    if (itemTab.IsCodeViewActive)
                    {
                        if (!_itemTabViews.TryGetValue(itemTab, out var viewsForCode))
                        {
                            viewsForCode = (new MemberSidebarView(), new ItemContentView());
                            _itemTabViews[itemTab] = viewsForCode;
                        }
                        codeViews = viewsForCode;
                    }

                    designerViews.Workspace.DataContext = itemTab;
                    designerViews.Hierarchy.DataContext = itemTab;
                    // codeViews is non-null here whenever IsCodeViewActive is true, because the
                    // block above fills it under the same condition.
                    var selectedContent = !itemTab.IsCodeViewActive
                        ? (Avalonia.Controls.Control)designerViews.Designer
                        : codeViews!.Value.Content;
                    // The workspace is reconfigured on every update with the chosen content, the
                    // tab's view mode and the shared pane placement and width, even when the
                    // workspace is already showing.
                    designerViews.Workspace.Configure(
                        selectedContent,
                        designerViews.Hierarchy,
                        itemTab.WindowViewMode,
                        _hierarchyPanePlacement,
                        _hierarchyPaneWidth);

                    // The main area is reassigned only when another control is showing.
                    if (!ReferenceEquals(mainContent.Content, designerViews.Workspace))
                    {
                        mainContent.Content = designerViews.Workspace;
                    }

                    // The sidebar follows the mode: the designer sidebar in design mode, the
                    // member sidebar in code mode.
                    if (!itemTab.IsCodeViewActive)
                    {
                        sidebarContent.Content = designerViews.Sidebar;
                        designerViews.Sidebar.DataContext = itemTab;
                        designerViews.Designer.DataContext = itemTab;
                    }
                    else
                    {
                        sidebarContent.Content = codeViews!.Value.Sidebar;
                        codeViews.Value.Sidebar.DataContext = itemTab;
                        codeViews.Value.Content.DataContext = itemTab;
                    }
                    break;
                }

                // Menu bar and toolbar files open a full-size editor with no toolbar and no
                // sidebar. Each editor is cached per tab.
                if (itemTab.IsMenuBarFile)
                {
                    // Menu Bar Editor — full editor, no code view
                    ShowToolbar(workspaceToolbar, null);
                    ShowSidebar(false);

                    if (!_menuBarEditorViews.TryGetValue(itemTab, out var editorView))
                    {
                        editorView = new MenuBarEditorView();
                        _menuBarEditorViews[itemTab] = editorView;
                    }

                    sidebarContent.Content = null;
                    mainContent.Content = editorView;
                    editorView.DataContext = itemTab;
                }
                else if (itemTab.IsToolbarFile)
                {
                    ShowToolbar(workspaceToolbar, null);
                    ShowSidebar(false);
                    if (!_toolbarEditorViews.TryGetValue(itemTab, out var tbEditor))
                    {
                        tbEditor = new ToolbarEditorView();
                        _toolbarEditorViews[itemTab] = tbEditor;
                    }
                    sidebarContent.Content = null;
                    mainContent.Content = tbEditor;
                    tbEditor.DataContext = itemTab;
                }
                else
                {
                    // Standard code items
                    ShowToolbar(workspaceToolbar, null);

                    // For plain code items, the sidebar stays visible or hidden as set at the
                    // start of this case.
                    if (!_itemTabViews.TryGetValue(itemTab, out var itemViews))
                    {
                        itemViews = (new MemberSidebarView(), new ItemContentView());
                        _itemTabViews[itemTab] = itemViews;
                    }

                    sidebarContent.Content = itemViews.Sidebar;
                    mainContent.Content = itemViews.Content;
                    itemViews.Sidebar.DataContext = itemTab;
                    itemViews.Content.DataContext = itemTab;
                }
                break;
            }

            // Theme and image tabs get a new view on every activation. Unlike item tabs, these
            // views are not cached.
            case ThemeEditorViewModel themeTab:
                ShowToolbar(workspaceToolbar, null);
                ShowSidebar(false);
                sidebarContent.Content = null;
                mainContent.Content = new ThemeEditorView { DataContext = themeTab };
                break;

            case ImagePreviewTabViewModel imageTab:
                ShowToolbar(workspaceToolbar, null);
                ShowSidebar(false);
                sidebarContent.Content = null;
                mainContent.Content = new ImagePreviewView { DataContext = imageTab };
                break;

            case IdeScriptTabViewModel scriptTab:
                // Script tab: editor in the main area, its toolbar above it, no sidebar.
                ShowSidebar(false);
                sidebarContent.Content = null;

                // Script tabs cache their editor and toolbar views together. The toolbar view
                // fills the workspace toolbar slot.
                if (!_ideScriptViews.TryGetValue(scriptTab, out var scriptViews))
                {
                    scriptViews = (new IdeScriptEditorView(), new IdeScriptToolbarView());
                    _ideScriptViews[scriptTab] = scriptViews;
                }
                scriptViews.Editor.DataContext = scriptTab;
                scriptViews.Toolbar.DataContext = scriptTab;
                mainContent.Content = scriptViews.Editor;
                ShowToolbar(workspaceToolbar, scriptViews.Toolbar);
                break;

            case DebuggerTabViewModel _:
            {
                ShowToolbar(workspaceToolbar, null);
                ShowSidebar(false);
                sidebarContent.Content = null;
                // A new DebugCodeView is created on every activation, and no DataContext is set on
                // it here.
                var debugCodeView = new DebugCodeView();
                mainContent.Content = debugCodeView;
                break;
            }

            // Any other tab type, or no active tab, clears the sidebar, the main area and the
            // toolbar.
            default:
                ShowToolbar(workspaceToolbar, null);
                ShowSidebar(false);
                sidebarContent.Content = null;
                mainContent.Content = null;
                break;
        }
    }

    /// <summary>
    /// Pinning the pane to the left or right sets the placement shared by every designer tab and
    /// takes the tab out of structure view. Focus switches the tab into structure view. Close
    /// leaves structure view if the tab is in it, and otherwise sets the placement to Focus. Each
    /// action ends by refreshing the content, so the workspace is configured again with the new
    /// state.
    /// </summary>
    private void HandleDesignerHierarchyPaneAction(MainWindowViewModel vm, ItemTabViewModel itemTab, DesignerHierarchyPaneAction action)
    {
        switch (action)
        {
            case DesignerHierarchyPaneAction.PinLeft:
                _hierarchyPanePlacement = DesignerHierarchyPanePlacement.Left;
                if (itemTab.IsStructureViewActive)
                {
                    itemTab.RestoreLastNonStructureWindowView();
                }
                break;
            case DesignerHierarchyPaneAction.PinRight:
                _hierarchyPanePlacement = DesignerHierarchyPanePlacement.Right;
                if (itemTab.IsStructureViewActive)
                {
                    itemTab.RestoreLastNonStructureWindowView();
                }
                break;
            case DesignerHierarchyPaneAction.Focus:
                itemTab.IsStructureViewActive = true;
                break;
            case DesignerHierarchyPaneAction.Close:
                if (itemTab.IsStructureViewActive)
                {
                    itemTab.RestoreLastNonStructureWindowView();
                }
                else
                {
                    _hierarchyPanePlacement = DesignerHierarchyPanePlacement.Focus;
                }
                break;
        }

        UpdateContentForActiveTab(vm);
    }
}
