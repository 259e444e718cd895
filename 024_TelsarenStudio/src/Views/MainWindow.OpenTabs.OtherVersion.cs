/*
 * Manages the open-tab strip at the top of the main window and chooses which views fill the
 * sidebar, main area and workspace toolbar for the active tab. Pointer handlers on the strip turn
 * a left-press plus a short movement into a drag that reorders tabs. The fields _draggedOpenTab,
 * _openTabDragStartPoint and _isOpenTabDragInProgress carry that drag from press to move to
 * release, and ClearOpenTabDragState resets them. A right-press, or Control with a left-press on
 * macOS, opens a close menu instead. UpdateContentForActiveTab guards against re-entry and hands
 * off to UpdateContentForActiveTabInner, which reuses per-tab views cached in dictionaries.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.ViewModels;
using CT = ColorTextBlock.Avalonia;

namespace Telsaren.Studio.Views
{
    public partial class MainWindow : Window, Telsaren.Studio.Services.IApplicationShutdownParticipant
    {
        /// <summary>
        /// Wires the strip's pointer, wheel and layout events. It returns early without the strip,
        /// and the overflow wiring runs only when the button (and list) are found.
        /// </summary>
        private void SetupTabStripScrolling() {
    var tabStrip = this.FindControl<ListBox>("TabStrip");
    var overflowButton = this.FindControl<Button>("TabOverflowButton");
    var overflowList = this.FindControl<ListBox>("TabOverflowList");
    if (tabStrip == null)
        return;

    // The three handlers run in order: press records a candidate tab, move starts and continues
    // the drag, release ends it.
    tabStrip.AddHandler(InputElement.PointerPressedEvent, OnTabStripPointerPressed, RoutingStrategies.Bubble);
    tabStrip.AddHandler(InputElement.PointerMovedEvent, OnTabStripPointerMoved, RoutingStrategies.Bubble);
    tabStrip.AddHandler(InputElement.PointerReleasedEvent, OnTabStripPointerReleased, RoutingStrategies.Bubble);

    // Horizontal scroll: wheel anywhere along the strip pans it.
    tabStrip.PointerWheelChanged += (_, args) => {
        // The strip's own ScrollViewer is looked up on each wheel event rather than once, so a
        // template that is applied later is still found.
        var scroll = FindDescendant<ScrollViewer>(tabStrip);
        if (scroll != null) {
            // Vertical wheel delta is turned into horizontal panning at 30 units per step, clamped
            // at 0. For example, offset 50 with delta 1 becomes 20, and offset 10 with delta 1
            // becomes 0.
            scroll.Offset = new Vector(Math.Max(0, scroll.Offset.X - (args.Delta.Y * 30)), scroll.Offset.Y);
            args.Handled = true;
        }
    };

    // The overflow chevron shows only while tabs don't fit.
    if (overflowButton != null) {
        // LayoutUpdated fires after each layout pass, so the visibility is written only when it
        // actually changes.
        tabStrip.LayoutUpdated += (_, _) => {
            var scroll = FindDescendant<ScrollViewer>(tabStrip);
            if (scroll != null) {
                // Content wider than the visible area means some tabs are cut off. For example, an
                // extent of 900 in a viewport of 700 shows the button.
                bool overflow = scroll.Extent.Width > scroll.Viewport.Width;
                if (overflowButton.IsVisible != overflow)
                    overflowButton.IsVisible = overflow;
            }
        };
    }

    // Picking an item from the overflow list closes the flyout.
    if (overflowList != null && overflowButton != null) {
        // Any change in the overflow list's selection hides the button's flyout, if it has one.
        overflowList.SelectionChanged += (_, _) => {
            overflowButton.Flyout?.Hide();
        };
    }
}

/// <summary>
/// Starts a possible drag, or opens the context menu. Order matters: the context-menu check comes
/// first and clears any drag state, so a right-press never leaves a half-started drag.
/// </summary>
private void OnTabStripPointerPressed(object? sender, PointerPressedEventArgs e) {
    if (sender is not ListBox tabStrip) {
        return;
    }

    // Position is taken relative to the strip so it can be hit-tested against the strip and
    // compared with later move positions.
    var point = e.GetCurrentPoint(tabStrip);
    var source = e.Source as Visual;
    // The tab under the pointer is resolved before the button checks because the context menu also
    // needs it.
    var item = FindOpenTabListBoxItem(tabStrip, source, point.Position);

    // The event is marked handled only if a menu is actually shown. A press on empty strip space
    // still returns without starting a drag.
    if (IsOpenTabContextMenuPointerPress(e, point)) {
        ClearOpenTabDragState(e.Pointer);

        if (DataContext is MainWindowViewModel contextVm &&
            item?.DataContext is { } contextTab) {
            ShowOpenTabContextMenu(contextVm, contextTab, item);
            e.Handled = true;
        }

        return;
    }

    // Only a left-press can start a drag.
    if (!point.Properties.IsLeftButtonPressed) {
        return;
    }

    // Presses that land inside a Button within the tab are left to that button, so they never
    // start a drag.
    if (source?.FindAncestorOfType<Button>() != null) {
        return;
    }

    // Navigator tabs and presses outside any item are never dragged.
    if (item?.DataContext is not { } tab || tab is NavigatorTabViewModel) {
        return;
    }

    // The pressed tab becomes active right away, before any movement, so a plain click also
    // selects it.
    _draggedOpenTab = item.DataContext;
    if (DataContext is MainWindowViewModel selectVm &&
        selectVm.ActiveTab != _draggedOpenTab) {
        selectVm.ActiveTab = _draggedOpenTab;
    }
    // The drag stays pending until OnTabStripPointerMoved sees the pointer travel past the
    // threshold.
    _openTabDragStartPoint = e.GetPosition(tabStrip);
    _isOpenTabDragInProgress = false;
}

/// <summary>
/// Continues a drag on each move while the left button is held and the tab is still open. Any other
/// state cancels it through ClearOpenTabDragState.
/// </summary>
private void OnTabStripPointerMoved(object? sender, PointerEventArgs e) {
    if (_draggedOpenTab == null) {
        return;
    }

    if (sender is not ListBox tabStrip || DataContext is not MainWindowViewModel vm) {
        ClearOpenTabDragState(e.Pointer);
        return;
    }

    var point = e.GetCurrentPoint(tabStrip);
    // The tab may have been closed since the press, and the button may have been released outside
    // the strip's view of events.
    if (!point.Properties.IsLeftButtonPressed || !vm.OpenTabs.Contains(_draggedOpenTab)) {
        ClearOpenTabDragState(e.Pointer);
        return;
    }

    var currentPoint = e.GetPosition(tabStrip);
    // The first crossing of the threshold switches the drag on and captures the pointer, so moves
    // outside the strip still reach this handler.
    if (!_isOpenTabDragInProgress) {
        var delta = currentPoint - _openTabDragStartPoint;
        // Movement under 5 units on both axes counts as jitter. For example, (3, 4) stays pending,
        // while (6, 0) or (0, -5) starts the drag.
        if (Math.Abs(delta.X) < 5 && Math.Abs(delta.Y) < 5) {
            return;
        }

        _isOpenTabDragInProgress = true;
        e.Pointer.Capture(tabStrip);
    }

    // The tab is moved on every move event, not only on release, so the strip reorders live under
    // the pointer.
    vm.MoveOpenTab(_draggedOpenTab, GetOpenTabInsertionIndex(tabStrip, vm, currentPoint));
    // Re-selects the dragged tab if the active tab differs after the move, but only while it is
    // still open.
    if (vm.ActiveTab != _draggedOpenTab && vm.OpenTabs.Contains(_draggedOpenTab)) {
        vm.ActiveTab = _draggedOpenTab;
    }
    e.Handled = true;
}

/// <summary>
/// Ends a drag or a pending press.
/// </summary>
private void OnTabStripPointerReleased(object? sender, PointerReleasedEventArgs e) {
    if (_draggedOpenTab == null) {
        return;
    }

    // Only a real drag swallows the release. A plain click's release is left unhandled for other
    // handlers.
    if (_isOpenTabDragInProgress) {
        e.Handled = true;
    }

    ClearOpenTabDragState(e.Pointer);
}

/// <summary>
/// Returns true for a right-press on any platform. On macOS it also returns true for a left-press
/// with Control held.
/// </summary>
private static bool IsOpenTabContextMenuPointerPress(PointerPressedEventArgs e, PointerPoint point) {
    if (point.Properties.IsRightButtonPressed) {
        return true;
    }

    return OperatingSystem.IsMacOS() &&
        point.Properties.IsLeftButtonPressed &&
        e.KeyModifiers.HasFlag(KeyModifiers.Control);
}

/// <summary>
/// Resets all three drag fields. The pointer is optional because callers without one only need the
/// fields reset.
/// </summary>
private void ClearOpenTabDragState(IPointer? pointer = null) {
    // Passing null to Capture releases any capture taken when the drag started.
    pointer?.Capture(null);
    _draggedOpenTab = null;
    _isOpenTabDragInProgress = false;
}

/// <summary>
/// Re-activates the dragged tab if it is still open. It returns true only when it actually changed
/// ActiveTab.
/// </summary>
private bool RestoreDraggedOpenTabSelection(MainWindowViewModel vm) {
    if (_draggedOpenTab == null || !vm.OpenTabs.Contains(_draggedOpenTab)) {
        return false;
    }

    // Already active means nothing changes, so false is returned.
    if (vm.ActiveTab == _draggedOpenTab) {
        return false;
    }

    vm.ActiveTab = _draggedOpenTab;
    return true;
}

/// <summary>
/// Finds the ListBoxItem with a non-null DataContext for a press, or returns null.
/// </summary>
private static ListBoxItem? FindOpenTabListBoxItem(ListBox tabStrip, Visual? source, Point position) {
    // First tries the ancestors of the event source.
    if (source?.FindAncestorOfType<ListBoxItem>() is { DataContext: not null } sourceItem) {
        return sourceItem;
    }

    // Otherwise it hit-tests the position and walks up through Parent until such an item is found
    // or the chain ends.
    Control? current = tabStrip.InputHitTest(position) as Control;
    while (current != null) {
        if (current is ListBoxItem item && item.DataContext != null) {
            return item;
        }

        current = current.Parent as Control;
    }

    return null;
}

/// <summary>
/// Maps a pointer X to a target index in OpenTabs, using the realized items' on-screen midpoints.
/// </summary>
private static int GetOpenTabInsertionIndex(ListBox tabStrip, MainWindowViewModel vm, Point position) {
    // Items that IndexOfOpenTabForDrag rejects with a negative index are dropped. The rest are
    // walked in tab order, not visual-tree order.
    foreach (var candidate in tabStrip.GetVisualDescendants()
        .OfType<ListBoxItem>()
        .Select(item => new { Item = item, Index = vm.IndexOfOpenTabForDrag(item.DataContext) })
        .Where(candidate => candidate.Index >= 0)
        .OrderBy(candidate => candidate.Index)) {
        // An item that cannot be translated into the strip's coordinates is skipped.
        var origin = candidate.Item.TranslatePoint(new Point(0, 0), tabStrip);
        if (origin == null) {
            continue;
        }

        // The pointer is left of an item's midpoint means the drop goes before that item. For tabs
        // spanning 0–100 and 100–200, X = 130 passes the first midpoint (50) and is left of the
        // second (150), so the result is index 1.
        var midpointX = origin.Value.X + (candidate.Item.Bounds.Width / 2);
        if (position.X < midpointX) {
            // The result is never below 1. For example, a pointer at X = 30 over the tab at index
            // 0 still yields 1.
            return Math.Max(candidate.Index, 1);
        }
    }

    // A pointer right of every midpoint places the tab at the end, one past the last index.
    return vm.OpenTabs.Count;
}

/// <summary>
/// Builds a fresh menu on each request and shows it at the tab's item.
/// </summary>
private void ShowOpenTabContextMenu(MainWindowViewModel vm, object tab, Control placementTarget) {
    var menu = new ContextMenu();
    AddOpenTabContextMenuItems(menu, vm, tab);
    // The list is empty only when the tab is no longer open, in which case nothing is shown.
    if (menu.Items.Count == 0) {
        return;
    }

    // The menu is assigned to the target before opening so it is placed against that control.
    placementTarget.ContextMenu = menu;
    menu.Open(placementTarget);
}

// The Navigator element cannot be closed.
internal static void AddOpenTabContextMenuItems(ContextMenu menu, MainWindowViewModel vm, object tab) {
    // A tab that is not open gets no items.
    if (!vm.OpenTabs.Contains(tab)) {
        return;
    }

    // Closable tabs get "Close This Tab" plus a separator ahead of the shared entry.
    if (tab is not NavigatorTabViewModel) {
        var closeTab = new MenuItem { Header = "Close This Tab" };
        closeTab.Click += (_, _) => vm.CloseTabCommand.Execute(tab);
        menu.Items.Add(closeTab);
        menu.Items.Add(new Separator());
    }

    // "Close All Other Tabs" is always added for an open tab. It is greyed out when the view model
    // reports nothing else can be closed.
    var closeOtherTabs = new MenuItem {
        Header = "Close All Other Tabs",
        IsEnabled = vm.CanCloseAllOtherTabs(tab)
    };
    // Both handlers capture the tab at build time, so the command acts on the clicked tab even if
    // the active tab changes.
    closeOtherTabs.Click += (_, _) => vm.CloseAllOtherTabsCommand.Execute(tab);
    menu.Items.Add(closeOtherTabs);
}

/// <summary>
/// Refreshes the content areas for the active tab. A call made while a refresh is running only sets
/// _pendingUpdateContent, and the running call picks it up.
/// </summary>
private void UpdateContentForActiveTab(MainWindowViewModel vm) {
    if (_inUpdateContent) {
        _pendingUpdateContent = true;
        return;
    }

    _inUpdateContent = true;
    try {
        // Up to 8 passes absorb nested requests raised by the refresh itself. For example, one
        // nested request gives 2 passes.
        int pass = 0;
        do {
            _pendingUpdateContent = false;
            UpdateContentForActiveTabInner(vm);
            pass++;
        } while (_pendingUpdateContent && pass < 8);

        // Requests still pending after 8 passes are deferred to a Background dispatcher post
        // rather than looping further.
        if (_pendingUpdateContent) {
            Dispatcher.UIThread.Post(() => UpdateContentForActiveTab(vm), DispatcherPriority.Background);
        }
    } finally {
        // The guard is cleared in finally so an exception in the refresh does not block later
        // updates.
        _inUpdateContent = false;
    }
}

/// <summary>
/// Focuses the code editor after pending UI work, only for item tabs.
/// </summary>
private static void QueueActiveCodeEditorFocus(MainWindowViewModel vm) {
    if (vm.ActiveTab is not ItemTabViewModel itemTab) {
        return;
    }

    Dispatcher.UIThread.Post(() => {
        // Conditions are re-checked when the post runs because the active tab or its view state
        // may have changed since it was queued.
        if (vm.ActiveTab != itemTab ||
            !itemTab.IsMethodSelected ||
            !itemTab.IsMethodBodyVisible ||
            itemTab.PendingFocusTarget != InspectorFocusTarget.None ||
            (itemTab.IsDesignerLayoutFile && !itemTab.IsCodeViewActive)) {
            return;
        }

        itemTab.RequestEditorFocus();
    }, DispatcherPriority.Background);
}

/// <summary>
/// Fills the sidebar, main content and workspace toolbar for the active tab. Most tab kinds reuse
/// views cached per tab so switching back restores the same instances.
/// </summary>
private void UpdateContentForActiveTabInner(MainWindowViewModel vm) {
    var sidebarContent = this.FindControl<ContentControl>("SidebarContent");
    var mainContent = this.FindControl<ContentControl>("MainContent");
    var workspaceToolbar = this.FindControl<ContentControl>("WorkspaceToolbarContent");
    var contentArea = this.FindControl<Grid>("ContentArea");
    var sidebarSplitter = this.FindControl<GridSplitter>("SidebarSplitter");

    // Nothing is changed unless all four host controls exist.
    if (sidebarContent == null || mainContent == null || workspaceToolbar == null || contentArea == null) {
        return;
    }

    // Saves the hierarchy pane width from the outgoing designer workspace before the main content
    // is replaced. For any other content the cast gives null.
    RememberHierarchyPaneWidth(mainContent.Content as DesignerWorkspaceView);

    // Each case sets all three host slots so nothing from the previous tab is left behind.
    switch (vm.ActiveTab) {
        case NavigatorTabViewModel:
            workspaceToolbar.Content = null;
            SetFullWidthWorkspaceVisible(vm.IsLeftSidebarVisible);

            // The inspector and navigator views are created once and shared by every navigator
            // tab.
            _inspectorView ??= new InspectorView();
            SetToolbarContext(_inspectorView, vm.Inspector);
            sidebarContent.Content = _inspectorView;

            _navigatorTabView ??= new NavigatorTabView();
            SetToolbarContext(_navigatorTabView, vm.ActiveTab);
            mainContent.Content = _navigatorTabView;
            break;
        case ItemTabViewModel itemTab:
            // This first call uses the user's sidebar setting. The visual-editor branches below
            // override it with false.
            SetFullWidthWorkspaceVisible(vm.IsLeftSidebarVisible);
            EnsureDesignerEditMenuStateSubscriptions(itemTab, vm);

            // Mark the shared IDE document dirty when the Designer picks a
            // different view (Preview/Structure <-> Code mode). Keep standard
            // handlers so the set can be unsubscribed again when needed.
            if ((itemTab.IsDesignerLayoutFile || itemTab.IsWebDesignerFile || itemTab.IsMobilePageFile) &&
                _designerViewSubscribed.Add(itemTab)) {
                // The HashSet Add returns false for a tab already subscribed, so the handler is
                // attached once per tab. It is kept in _designerViewHandlers so it can be detached
                // later.
                void onDesignerView() => MarkActiveItemIdeDirty();
                _designerViewHandlers[itemTab] = onDesignerView;
                itemTab.DesignerViewChanged += onDesignerView;
            }

            // Mobile page Item opens into the Designer first (Preview / Structure).
            if (itemTab.IsMobilePageFile) {
                // Item-tab branches are tried in a fixed order: mobile page, navigation bar, web
                // page or container, designer layout, menu bar, toolbar, then ordinary source. The
                // first match wins.
                if (!_mobileDesignerViews.TryGetValue(itemTab, out var mobileViews)) {
                    mobileViews = (new MobilePageDesignerView(), new MobileDesignerHierarchyView(), new MobileDesignerSidebarView());
                    _mobileDesignerViews[itemTab] = mobileViews;
                }

                // The toggle bar is cached per tab and shared across the mobile, navigation, web
                // and designer branches.
                if (!_windowToggleBars.TryGetValue(itemTab, out var mobileToggleBar)) {
                    mobileToggleBar = new WindowViewToggleBar();
                    _windowToggleBars[itemTab] = mobileToggleBar;
                }
                SetToolbarContext(mobileToggleBar, itemTab);
                workspaceToolbar.Content = mobileToggleBar;

                // In code mode the same member sidebar and content views used by ordinary files
                // are shown. Otherwise the structure flag picks hierarchy or preview.
                if (itemTab.IsCodeViewActive) {
                    if (!_itemTabViews.TryGetValue(itemTab, out var codeViews)) {
                        codeViews = (new MemberSidebarView(), new ItemContentView());
                        _itemTabViews[itemTab] = codeViews;
                    }
                    sidebarContent.Content = codeViews.Sidebar;
                    mainContent.Content = codeViews.Content;
                    SetToolbarContext(codeViews.Sidebar, itemTab);
                    SetToolbarContext(codeViews.Content, itemTab);
                } else {
                    sidebarContent.Content = mobileViews.Sidebar;
                    SetToolbarContext(mobileViews.Sidebar, itemTab);
                    if (itemTab.IsStructureViewActive) {
                        mainContent.Content = mobileViews.Hierarchy;
                        // Designer panes bind to the tab's MobileDesigner rather than the tab
                        // itself, while the sidebar keeps the tab.
                        SetToolbarContext(mobileViews.Hierarchy, itemTab.MobileDesigner);
                    } else {
                        mainContent.Content = mobileViews.Preview;
                        SetToolbarContext(mobileViews.Preview, itemTab.MobileDesigner);
                    }
                }
                break;
            }

            // Navigation bar files offer code mode or a full-width visual editor with no sidebar.
            if (itemTab.IsNavigationBarFile) {
                if (!_windowToggleBars.TryGetValue(itemTab, out var navToggleBar)) {
                    navToggleBar = new WindowViewToggleBar();
                    _windowToggleBars[itemTab] = navToggleBar;
                }
                SetToolbarContext(navToggleBar, itemTab);
                workspaceToolbar.Content = navToggleBar;

                if (itemTab.IsCodeViewActive) {
                    if (!_itemTabViews.TryGetValue(itemTab, out var codeViews)) {
                        codeViews = (new MemberSidebarView(), new ItemContentView());
                        _itemTabViews[itemTab] = codeViews;
                    }
                    sidebarContent.Content = codeViews.Sidebar;
                    mainContent.Content = codeViews.Content;
                    SetToolbarContext(codeViews.Sidebar, itemTab);
                    SetToolbarContext(codeViews.Content, itemTab);
                } else {
                    // Same idea as Menu Bar: a visual editor tab; full-width main content, no Code Methods column.
                    SetFullWidthWorkspaceVisible(false);
                    // One editor view is kept per tab in its own cache.
                    if (!_navigationBarEditorViews.TryGetValue(itemTab, out var navView)) {
                        navView = new NavigationBarEditorView();
                        _navigationBarEditorViews[itemTab] = navView;
                    }
                    sidebarContent.Content = null;
                    mainContent.Content = navView;
                    SetToolbarContext(navView, itemTab);
                }
                break;
            }

            // Same layout as the mobile branch, but with web designer views bound to
            // itself.WebDesigner.
            if (itemTab.IsWebPageFile || itemTab.IsWebContainerFile) {
                if (!_webDesignerViews.TryGetValue(itemTab, out var webViews)) {
                    webViews = (new WebPageDesignerView(), new WebDesignerSidebarView(), new WebDesignerHierarchyView());
                    _webDesignerViews[itemTab] = webViews;
                }

                if (!_windowToggleBars.TryGetValue(itemTab, out var webToggleBar)) {
                    webToggleBar = new WindowViewToggleBar();
                    _windowToggleBars[itemTab] = webToggleBar;
                }
                SetToolbarContext(webToggleBar, itemTab);
                workspaceToolbar.Content = webToggleBar;

                if (itemTab.IsCodeViewActive) {
                    if (!_itemTabViews.TryGetValue(itemTab, out var codeViews)) {
                        codeViews = (new MemberSidebarView(), new ItemContentView());
                        _itemTabViews[itemTab] = codeViews;
                    }
                    sidebarContent.Content = codeViews.Sidebar;
                    mainContent.Content = codeViews.Content;
                    SetToolbarContext(codeViews.Sidebar, itemTab);
                    SetToolbarContext(codeViews.Content, itemTab);
                } else {
                    sidebarContent.Content = webViews.Sidebar;
                    SetToolbarContext(webViews.Sidebar, itemTab);
                    if (itemTab.IsStructureViewActive) {
                        mainContent.Content = webViews.Hierarchy;
                        SetToolbarContext(webViews.Hierarchy, itemTab.WebDesigner);
                    } else {
                        mainContent.Content = webViews.Preview;
                        SetToolbarContext(webViews.Preview, itemTab.WebDesigner);
                    }
                }
                break;
            }

            // Window layouts always show a DesignerWorkspaceView. Its inner content is swapped
            // between the code view and the preview.
            if (itemTab.IsDesignerLayoutFile) {
                if (!_windowToggleBars.TryGetValue(itemTab, out var toggleBar)) {
                    toggleBar = new WindowViewToggleBar();
                    _windowToggleBars[itemTab] = toggleBar;
                }
                SetToolbarContext(toggleBar, itemTab);
                workspaceToolbar.Content = toggleBar;

                // Hierarchy and workspace events are wired only when the views are first created,
                // so they are subscribed once per tab.
                if (!_windowDesignerViews.TryGetValue(itemTab, out var designViews)) {
                    var sidebarView = new DesignerSidebarView();
                    var previewView = new WindowDesignerView();
                    var hierarchyView = new DesignerHierarchyView();
                    var workspaceView = new DesignerWorkspaceView();
                    hierarchyView.PaneActionRequested += OnHierarchyPaneActionRequested;
                    workspaceView.HierarchyPaneWidthChanged += RememberHierarchyPaneWidthFromWorkspace;
                    designViews = (sidebarView, previewView, hierarchyView, workspaceView);
                    _windowDesignerViews[itemTab] = designViews;
                }

                (MemberSidebarView Sidebar, ItemContentView Content)? codeViews = null;
                if (itemTab.IsCodeViewActive) {
                    if (!_itemTabViews.TryGetValue(itemTab, out var existingCodeViews)) {
                        var codeSidebar = new MemberSidebarView();
                        var codeContent = new ItemContentView();
                        existingCodeViews = (codeSidebar, codeContent);
                        _itemTabViews[itemTab] = existingCodeViews;
                    }
                    codeViews = existingCodeViews;
                }

                SetToolbarContext(designViews.Workspace, itemTab);
                SetToolbarContext(designViews.Hierarchy, itemTab);
                // codeViews is set whenever IsCodeViewActive is true, so the null-forgiving access
                // holds on that path.
                Control visualContentView = itemTab.IsCodeViewActive
                    ? codeViews!.Value.Content
                    : designViews.Preview;
                // Configure receives the current view mode and the shared pane placement and
                // width, so every designer tab shows the hierarchy pane the same way.
                designViews.Workspace.Configure(visualContentView, designViews.Hierarchy, itemTab.WindowViewMode, _hierarchyPanePlacement, _hierarchyPaneWidth);
                // The workspace is reassigned only when it is a different instance, avoiding a
                // needless detach and reattach of the same control.
                if (!ReferenceEquals(mainContent.Content, designViews.Workspace)) {
                    mainContent.Content = designViews.Workspace;
                }

                // The sidebar follows the mode: the designer sidebar for visual work, the member
                // sidebar for code.
                if (!itemTab.IsCodeViewActive) {
                    sidebarContent.Content = designViews.Sidebar;
                    SetToolbarContext(designViews.Sidebar, itemTab);
                    SetToolbarContext(designViews.Preview, itemTab);
                } else {
                    sidebarContent.Content = codeViews!.Value.Sidebar;
                    SetToolbarContext(codeViews!.Value.Sidebar, itemTab);
                    SetToolbarContext(codeViews!.Value.Content, itemTab);
                }
                break;
            }

            if (itemTab.IsMenuBarFile) {
                // Menu Bar tabs are visual editors, not Code, so keep the center column full width and hide the
                // Code Methods sidebar.
                workspaceToolbar.Content = null;
                // The menu bar editor gets the whole center area.
                SetFullWidthWorkspaceVisible(false);
                if (!_menuBarEditorViews.TryGetValue(itemTab, out var menuView)) {
                    menuView = new MenuBarEditorView();
                    _menuBarEditorViews[itemTab] = menuView;
                }
                sidebarContent.Content = null;
                mainContent.Content = menuView;
                SetToolbarContext(menuView, itemTab);
                break;
            }

            if (itemTab.IsToolbarFile) {
                // Toolbar tabs are visual editors, not Code, so keep the center column full width and hide the
                // Code Methods sidebar.
                workspaceToolbar.Content = null;
                // Same layout as menu bar tabs, with a per-tab ToolbarEditorView.
                SetFullWidthWorkspaceVisible(false);
                if (!_toolbarEditorViews.TryGetValue(itemTab, out var tbView)) {
                    tbView = new ToolbarEditorView();
                    _toolbarEditorViews[itemTab] = tbView;
                }
                sidebarContent.Content = null;
                mainContent.Content = tbView;
                SetToolbarContext(tbView, itemTab);
                break;
            }

            // Ordinary source files keep their native flow: symbol/method sidebar + source body.
            workspaceToolbar.Content = null;
            // Any item tab not matched above falls here and gets the cached member sidebar and
            // content pair.
            if (!_itemTabViews.TryGetValue(itemTab, out var views)) {
                var sidebar = new MemberSidebarView();
                var content = new ItemContentView();
                views = (sidebar, content);
                _itemTabViews[itemTab] = views;
            }
            sidebarContent.Content = views.Sidebar;
            mainContent.Content = views.Content;
            SetToolbarContext(views.Sidebar, itemTab);
            SetToolbarContext(views.Content, itemTab);
            break;
        case LocalisationEditorViewModel localeEditor:
            workspaceToolbar.Content = null;
            SetFullWidthWorkspaceVisible(false);
            sidebarContent.Content = null;

            // The localisation view gets its DataContext only at creation. Later activations reuse
            // it unchanged.
            if (!_localisationViews.TryGetValue(localeEditor, out var localeView)) {
                localeView = new LocalisationEditorView { DataContext = localeEditor };
                _localisationViews.Add(localeEditor, localeView);
            }

            mainContent.Content = localeView;
            break;
        case ThemeEditorViewModel themeEditor:
            workspaceToolbar.Content = null;
            SetFullWidthWorkspaceVisible(false);
            sidebarContent.Content = null;
            // Theme editor views are not cached: each activation builds a new one.
            mainContent.Content = new ThemeEditorView { DataContext = themeEditor };
            break;
        case ImagePreviewTabViewModel imagePreview:
            workspaceToolbar.Content = null;
            SetFullWidthWorkspaceVisible(false);
            sidebarContent.Content = null;
            // Image previews are also rebuilt on each activation.
            mainContent.Content = new ImagePreviewView { DataContext = imagePreview };
            break;
        case IdeScriptTabViewModel ideScriptTab:
            SetFullWidthWorkspaceVisible(false);
            sidebarContent.Content = null;
            // Script tabs cache an editor and toolbar pair. The toolbar goes into the workspace
            // toolbar slot instead of the sidebar.
            if (!_ideScriptViews.TryGetValue(ideScriptTab, out var ideScriptViews)) {
                ideScriptViews = (new IdeScriptEditorView(), new IdeScriptToolbarView());
                _ideScriptViews[ideScriptTab] = ideScriptViews;
            }
            SetToolbarContext(ideScriptViews.Editor, ideScriptTab);
            SetToolbarContext(ideScriptViews.Toolbar, ideScriptTab);
            mainContent.Content = ideScriptViews.Editor;
            workspaceToolbar.Content = ideScriptViews.Toolbar;
            break;
        case DebuggerTabViewModel:
            workspaceToolbar.Content = null;
            SetFullWidthWorkspaceVisible(false);
            sidebarContent.Content = null;
            // A new debug view is made on each activation, with no DataContext set here.
            var debugCodeView = new DebugCodeView();
            mainContent.Content = debugCodeView;
            break;
        // A null or unrecognised active tab clears every host area.
        default:
            workspaceToolbar.Content = null;
            SetFullWidthWorkspaceVisible(false);
            sidebarContent.Content = null;
            mainContent.Content = null;
            break;
    }
}
}
}
