/*
 * Holds the main window's shared state and the one-time wiring that runs when a
 * MainWindowViewModel first becomes the DataContext. OnDataContextChanged builds two small handler
 * scopes that carry the window and view model. It hosts the terminal, builds the in-window and
 * native menus, makes the tab close buttons ask before closing a modified tab, and subscribes to
 * view-model, keyboard, focus and menu events. The helpers below find the focused editor or pane
 * by walking up the visual tree, show or hide the sidebar and bottom panel, and change the editor
 * font size through the saved preferences.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The window's state that its pieces share: the views cached per open tab, the drag state of the
/// tab strip, the fields of the handler scopes, and the wiring that runs once the view model is set.
/// </summary>
public partial class MainWindow
{
    // Views cached per open tab; OnOpenTabsChanged drops them when their tab closes.
    private readonly Dictionary<ItemTabViewModel, (MemberSidebarView Sidebar, ItemContentView Content)> _itemTabViews = new();
    /// <summary>
    /// Each window designer tab keeps its sidebar, designer, hierarchy and workspace views as one
    /// tuple keyed by the tab, so all four are always found together.
    /// </summary>
    private readonly Dictionary<ItemTabViewModel, (DesignerSidebarView Sidebar, WindowDesignerView Designer, DesignerHierarchyView Hierarchy, DesignerWorkspaceView Workspace)> _windowDesignerViews = new();
    private readonly Dictionary<ItemTabViewModel, (WebPageDesignerView Designer, WebDesignerSidebarView Sidebar, WebDesignerHierarchyView Hierarchy)> _webDesignerViews = new();
    private readonly Dictionary<ItemTabViewModel, (MobilePageDesignerView Designer, MobileDesignerHierarchyView Hierarchy, MobileDesignerSidebarView Sidebar)> _mobileDesignerViews = new();
    private readonly Dictionary<ItemTabViewModel, WindowViewToggleBar> _windowToggleBars = new();
    private readonly Dictionary<ItemTabViewModel, MenuBarEditorView> _menuBarEditorViews = new();
    private readonly Dictionary<ItemTabViewModel, ToolbarEditorView> _toolbarEditorViews = new();
    private readonly Dictionary<ItemTabViewModel, NavigationBarEditorView> _navigationBarEditorViews = new();
    /// <summary>
    /// Localisation and IDE script tabs are keyed by their own view model types rather than by
    /// ItemTabViewModel.
    /// </summary>
    private readonly Dictionary<LocalisationEditorViewModel, LocalisationEditorView> _localisationViews = new();
    private readonly Dictionary<IdeScriptTabViewModel, (IdeScriptEditorView Editor, IdeScriptToolbarView Toolbar)> _ideScriptViews = new();
    /// <summary>
    /// The set records which tabs already have a designer subscription, and each dictionary below
    /// stores one tab's delegate under that tab.
    /// </summary>
    private readonly HashSet<ItemTabViewModel> _designerViewSubscribed = new();
    private readonly Dictionary<ItemTabViewModel, Action> _designerViewHandlers = new();
    private readonly Dictionary<ItemTabViewModel, Action> _webDesignerSelectionHandlers = new();
    private readonly Dictionary<ItemTabViewModel, PropertyChangedEventHandler> _desktopDesignerSelectionHandlers = new();
    private InspectorView? _inspectorView;
    private NavigatorTabView? _navigatorTabView;
    /// <summary>
    /// The terminal is created with the window and is never null; it is placed into TerminalHost
    /// and initialised during wiring.
    /// </summary>
    private TerminalOutputControl _terminal = new();
    private MethodEditorView? _goToLineMenuEditorView;

    // Content updates that arrive while one runs are replayed by UpdateContentForActiveTab.
    private bool _inUpdateContent;
    private bool _pendingUpdateContent;

    // Dragging an open tab along the strip.
    private object? _draggedOpenTab;
    private bool _isOpenTabDragInProgress;
    private Point _openTabDragStartPoint;

    /// <summary>
    /// Starting width for the sidebar; ApplyLeftSidebarVisibility replaces it with the column's
    /// width each time the sidebar is hidden.
    /// </summary>
    private double _leftSidebarWidth = 260;
    private double _hierarchyPaneWidth = 220;
    private Models.DesignerHierarchyPanePlacement _hierarchyPanePlacement = Models.DesignerHierarchyPanePlacement.Right;
    /// <summary>
    /// One-shot flag, set only through SuppressNextLinuxSettingsCommaTextInput.
    /// </summary>
    private bool _suppressNextLinuxSettingsCommaTextInput;
    private (TextBox TextBox, int SelectionStart, int SelectionEnd)? _textBoxSelectionBeforeMenu;
    /// <summary>
    /// Written by the GotFocus handler in OnDataContextChanged and read by FindFocusedCodeEditor
    /// while the focus is in the menus.
    /// </summary>
    private TelsarenCodeEditor? _codeEditorBeforeMenu;
    /// <summary>
    /// The view model that has already been wired; comparing against it keeps a repeated assignment
    /// of the same instance from subscribing events twice.
    /// </summary>
    private MainWindowViewModel? _wiredViewModel;

    private sealed partial class ShellHandlers
    {
        /// <summary>
        /// Every field is assigned in the object initialiser in OnDataContextChanged; the null!
        /// initialisers rely on instances being built only there.
        /// </summary>
        public MainWindow mev = null!;
        public MainWindowViewModel vm = null!;
        public MenuItem? toggleCommentMenuItem;
        public ListBox searchResultsList = null!;
        public TextBox searchPanelField = null!;
    }

    private sealed partial class ViewModelScope
    {
        /// <summary>
        /// Carries the window and view model for the window-level KeyDown handler.
        /// </summary>
        public MainWindow window = null!;
        public MainWindowViewModel vm = null!;
    }

    /// <summary>
    /// The window is created first and handed its view model afterwards (App.ShowMainWindowAsync),
    /// so the menus, handlers and view-model callbacks are wired the first time one is set.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A null DataContext or one of any other type is ignored; a different MainWindowViewModel
        // instance is wired afresh.
        if (DataContext is not MainWindowViewModel vm || ReferenceEquals(vm, _wiredViewModel))
            return;
        _wiredViewModel = vm;

        // If the search list or field is missing, a new control that is not in the window takes
        // its place, so the event subscriptions below never meet null.
        var shell = new ShellHandlers
        {
            mev = this,
            vm = vm,
            toggleCommentMenuItem = this.FindControl<MenuItem>("ToggleCommentMenuItem"),
            searchResultsList = this.FindControl<ListBox>("SearchResultsList") ?? new ListBox(),
            searchPanelField = this.FindControl<TextBox>("SearchPanelField") ?? new TextBox()
        };
        var keys = new ViewModelScope { window = this, vm = vm };

        // The null-forgiving operator means a missing TerminalHost throws here instead of being
        // skipped.
        this.FindControl<ContentControl>("TerminalHost")!.Content = _terminal;
        _terminal.Initialize();
        WireMenuHandlers(this, this);
        SetupInWindowScriptsMenu(vm);
        _runRemotelyMenuItem = this.FindControl<MenuItem>("RunRemotelyMenuItem");
        // Needs _runRemotelyMenuItem, which is assigned on the line above.
        RebuildRunRemotelyMenus(vm);
        // Mirror copies the in-window menu's items as they are when it runs, so this call comes
        // after the calls above that set up the menus.
        BuildNativeMenu(vm);
        // A modified tab's × (in the strip or its overflow list) asks first, as Close Tab does: its
        // handled Click keeps the command from running.
        EventHandler<RoutedEventArgs> askBeforeClosing = async (_, args) =>
        {
            // Only a tabClose button whose DataContext is a modified ItemTabViewModel is
            // intercepted; an unmodified tab falls through to the button's own command.
            if (args.Source is not Button { DataContext: ItemTabViewModel { SourceFile.IsDirty: true } tab } close || !close.Classes.Contains("tabClose"))
                return;
            // Handled must be set before the first await, because routing continues as soon as the
            // handler returns at that await.
            args.Handled = true;
            await RequestCloseAsync(tab);
        };
        // Every kind of tab (code, designer, script, localisation, navigator) shows its TabHeader.
        if (this.FindControl<ListBox>("TabStrip") is { } tabStrip)
        {
            tabStrip.ItemTemplate = ItemTemplates.DocumentTab;
            tabStrip.AddHandler(Button.ClickEvent, askBeforeClosing);
        }
        if (this.FindControl<ListBox>("TabOverflowList") is { } overflowList)
        {
            overflowList.ItemTemplate = ItemTemplates.SecondaryDocumentTab;
            overflowList.AddHandler(Button.ClickEvent, askBeforeClosing);
        }
        SetupTabStripScrolling();

        // The view model calls these delegates to show file pickers and the command palette, so it
        // never opens windows itself.
        vm.RequestImportImageAssetsDialog = shell.PickImageAssetPathsAsync;
        vm.RequestImportProjectResourcesDialog = shell.PickResourceFilePathsAsync;
        vm.RequestCommandPalette = shell.ShowDesignerCommandPaletteAsync;
        vm.PropertyChanged += shell.OnViewModelPropertyChanged;
        vm.OpenTabs.CollectionChanged += shell.OnOpenTabsChanged;
        ActualThemeVariantChanged += shell.OnAppThemeChanged;
        KeyDown += keys.OnWindowKeyDown;
        // The lambda captures this vm, so the shortcut handler always receives the view model that
        // was wired.
        KeyDown += (sender, args) => OnEditingShortcutKeyDown(sender, args, vm);
        // Tunnel routing lets the window see keys and text input before the focused control can
        // handle them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, OnPreviewTextInput, RoutingStrategies.Tunnel);
        AddHandler(LosingFocusEvent, OnFocusChanging, RoutingStrategies.Bubble);
        // The Edit menu's editor commands act on the code editor that last had the focus.
        AddHandler(GotFocusEvent, (_, args) =>
        {
            // Records the editor even when the focus lands on a child inside it; handledEventsToo
            // keeps the record current when an editor marks GotFocus handled.
            if (args.Source is Visual focused && (focused as TelsarenCodeEditor ?? focused.FindAncestorOfType<TelsarenCodeEditor>()) is { } editor)
                _codeEditorBeforeMenu = editor;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        shell.searchResultsList.Tapped += shell.OnSearchResultsTapped;
        shell.searchResultsList.SelectionChanged += shell.OnSearchResultsSelectionChanged;
        shell.searchPanelField.KeyDown += shell.OnSearchFieldKeyDown;
        if (this.FindControl<Button>("ClearSearchButton") is { } clearSearch)
            clearSearch.Click += shell.OnClearSearchClick;
        if (this.FindControl<MenuItem>("EditMenu") is { } editMenu)
            editMenu.SubmenuOpened += shell.OnEditMenuOpened;
        if (this.FindControl<MenuItem>("GoToDefinitionMenuItem") is { } goToDefinition)
            goToDefinition.Click += shell.OnGoToDefinitionClick;
        if (this.FindControl<MenuItem>("ZoomInMenuItem") is { } zoomIn)
            zoomIn.Click += shell.OnZoomInClick;
        if (this.FindControl<MenuItem>("ZoomOutMenuItem") is { } zoomOut)
            zoomOut.Click += shell.OnZoomOutClick;
        if (this.FindControl<MenuItem>("ExpandAllSectionsMenuItem") is { } expandAll)
            expandAll.Click += shell.OnExpandAllSectionsClick;
        if (this.FindControl<MenuItem>("ViewMenu") is { } viewMenu)
            viewMenu.SubmenuOpened += shell.OnExpandAllSectionsMenuOpened;
        if (this.FindControl<MenuItem>("AboutMenuItem") is { } about)
            about.Click += shell.OnAboutClick;
        if (this.FindControl<MenuItem>("SettingsMenuItem") is { } settings)
            settings.Click += shell.OnSettingsClick;
        if (this.FindControl<MenuItem>("PrintSourceMenuItem") is { } print)
            print.Click += shell.OnPrintSourceClick;
        if (this.FindControl<MenuItem>("OpenSolutionMenuItem") is { } openSolution)
            openSolution.Click += async (_, _) => await OnOpenSolution(vm);
        if (this.FindControl<MenuItem>("SaveSolutionAsMenuItem") is { } saveAs)
            saveAs.Click += shell.OnSaveSolutionAsClick;

        // Brings the content area and Edit menu in line with the view model's current state before
        // any change event arrives.
        UpdateContentForActiveTab(vm);
        UpdateEditMenuState(vm);
    }

    private void ShowToolbar(ContentControl host, Control? toolbar)
    {
        host.Content = toolbar;
        // A null toolbar hides the host, so no empty strip is left showing.
        host.IsVisible = toolbar is not null;
    }

    private void ShowSidebar(bool visible)
    {
        var contentArea = this.FindControl<Grid>("ContentArea");
        var sidebarContent = this.FindControl<ContentControl>("SidebarContent");
        var sidebarSplitter = this.FindControl<GridSplitter>("SidebarSplitter");
        // If any of the three named controls is missing, nothing changes and the remembered width
        // stays as it was.
        if (contentArea is null || sidebarContent is null || sidebarSplitter is null)
            return;
        _leftSidebarWidth = ApplyLeftSidebarVisibility(contentArea, sidebarContent, sidebarSplitter, visible, _leftSidebarWidth);
    }

    /// <summary>
    /// Shows or hides the sidebar column and returns the width to reuse when it shows again.
    /// </summary>
    private static double ApplyLeftSidebarVisibility(Grid contentArea, ContentControl sidebar, GridSplitter splitter, bool visible, double width)
    {
        // Column 0 of ContentArea is taken to be the sidebar column.
        var column = contentArea.ColumnDefinitions[0];
        // Only an absolute, positive width is remembered. For example, hiding a 300-pixel column
        // returns 300 and the next show restores 300, while a star or zero width keeps the earlier
        // value.
        if (!visible && column.Width.IsAbsolute && column.Width.Value > 0)
            width = column.Width.Value;
        column.Width = visible ? new GridLength(width) : new GridLength(0);
        sidebar.IsVisible = visible;
        splitter.IsVisible = visible;
        return width;
    }

    private void RememberHierarchyPaneWidth(DesignerWorkspaceView? workspace)
    {
        // Keeps the previous width when there is no workspace or it reports no pinned width.
        if (workspace is not null && workspace.TryGetPinnedHierarchyPaneWidth(out var width))
            _hierarchyPaneWidth = width;
    }

    /// <summary>
    /// Returns the focused element itself if it is a T, otherwise its nearest T ancestor, and null
    /// when there is no focus manager or no focused visual.
    /// </summary>
    private T? FindFocused<T>() where T : Visual =>
        FocusManager?.GetFocusedElement() is Visual focused
            ? focused as T ?? focused.FindAncestorOfType<T>()
            : null;

    /// <summary>
    /// The focused code editor; while the focus is in the menus, the editor they took it from.
    /// </summary>
    private TelsarenCodeEditor? FindFocusedCodeEditor() =>
        FindFocused<TelsarenCodeEditor>()
        ?? ((FocusManager?.GetFocusedElement() is not Visual focused || IsWithinMenuChrome(focused))
            && _codeEditorBeforeMenu is { } editor && editor.IsAttachedToVisualTree() ? editor : null);

    private MemberSidebarView? FindFocusedSidebar() => FindFocused<MemberSidebarView>();

    private DesignerHierarchyView? FindFocusedDesignerHierarchyView() => FindFocused<DesignerHierarchyView>();

    private WebPageDesignerView? FindFocusedWebPageDesignerView() => FindFocused<WebPageDesignerView>();

    private DebugCodeView? FindFocusedDebugCodeView() => FindFocused<DebugCodeView>();

    private IMenuToolbarClipboardEditor? FindFocusedMenuToolbarClipboardEditor() =>
        FindMenuToolbarClipboardShortcutTarget(FocusManager?.GetFocusedElement() as Visual);

    /// <summary>
    /// The menu bar, toolbar or navigation bar editor that holds the visual, if any.
    /// </summary>
    private static IMenuToolbarClipboardEditor? FindMenuToolbarClipboardShortcutTarget(Visual? source) =>
        source is null
            ? null
            : source as IMenuToolbarClipboardEditor
              ?? source.GetVisualAncestors().OfType<IMenuToolbarClipboardEditor>().FirstOrDefault();

    /// <summary>
    /// True for a Menu or MenuItem, or for anything inside one; FindFocusedCodeEditor uses it to
    /// tell that the focus has moved into the menus.
    /// </summary>
    private bool IsWithinMenuChrome(Visual visual) =>
        visual is MenuItem or Menu || visual.FindAncestorOfType<Menu>() is not null
        || visual.FindAncestorOfType<MenuItem>() is not null;

    /// <summary>
    /// Undo or redo through the view model's commands; returns whether one ran.
    /// </summary>
    private bool ExecuteUndoRedo(MainWindowViewModel vm, bool isRedo)
    {
        // Returns false without running anything when there is nothing to undo or redo.
        var command = isRedo ? vm.RedoCommand : vm.UndoCommand;
        if (!command.CanExecute(null))
            return false;
        command.Execute(null);
        return true;
    }

    private void AdjustEditorFontSize(int step)
    {
        // Each step loads, changes and saves the preferences. The size is kept in the range 6 to
        // 72: 72 + 1 stays 72, and 12 − 1 gives 11. The new size then goes to every code editor
        // currently in this window's visual tree.
        var preferences = PreferencesService.Load();
        preferences.EditorFontSize = Math.Clamp(preferences.EditorFontSize + step, 6, 72);
        PreferencesService.Save(preferences);
        foreach (var editor in this.GetVisualDescendants().OfType<TelsarenCodeEditor>())
            editor.FontSize = preferences.EditorFontSize;
    }

    private void ShowSettingsWindow()
    {
        // The window edits the saved preferences (its parameterless form starts from defaults).
        var preferences = PreferencesService.Load();
        var settings = new SettingsWindow(preferences, AppearanceThemes.All, preferences.Theme,
            StudioLicensing.CreateLicenseService());
        // Show(this) opens the settings as a non-modal window owned by the main window.
        settings.Show(this);
    }

    private void RequestApplicationExit() => App.RequestShutdown();

    private void SuppressNextLinuxSettingsCommaTextInput() => _suppressNextLinuxSettingsCommaTextInput = true;

    private void SetBottomPanelCollapsed(bool collapsed)
    {
        // If BottomPanel is missing, the call does nothing.
        if (this.FindControl<Control>("BottomPanel") is { } bottomPanel)
            bottomPanel.IsVisible = !collapsed;
    }
}
