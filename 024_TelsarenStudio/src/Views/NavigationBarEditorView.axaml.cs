/*
 * Edits one navigation bar, the first control of the tab's layout document, through a tree of its
 * items, a live preview, a property inspector and command bar buttons. Subscribe attaches to a
 * navigation-bar tab's designer model, and every layout, selection, source or theme change ends in
 * RebuildAll, which updates the tree, button states, properties and preview. Every structural or
 * property change goes through Edit, which passes a WebLayoutModelEditor function to
 * CommitNavigationEdit and shows any validation message. Command buttons, keyboard deletion,
 * clipboard paste and pointer drags in the tree all end in these edits. Afterwards the view
 * selects items again by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Telsaren.Studio.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class NavigationBarEditorView : UserControl, IMenuToolbarClipboardEditor
{
    /// <summary>
    /// The tab being edited; its SourceFile carries the PropertyChanged subscription, which is
    /// removed in ReleaseLoadedResources.
    /// </summary>
    private ItemTabViewModel? _tab;
    private WebPageDesignerViewModel? _model;
    /// <summary>
    /// True while RebuildAll sets the tree's selection, so the tree's SelectionChanged handler does
    /// not call SelectItem and start another rebuild.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set while a text field commits, so the RebuildAll triggered by the edit skips
    /// RebuildProperties and does not replace the panel holding the text box being edited.
    /// </summary>
    private bool _preserveProperties;
    private bool _commandsAligned;
    /// <summary>
    /// Id of the item whose children the preview currently shows; null shows no group open.
    /// Clicking the same group again sets it back to null.
    /// </summary>
    private Guid? _previewGroup;
    /// <summary>
    /// Whether the preview's drawer or collapsed menu is open; it is reset when the placement
    /// changes and toggled by the preview's own buttons.
    /// </summary>
    private bool _previewExpanded;
    /// <summary>
    /// Non-null only while subscribed to ActualThemeVariantChanged, so OnLoaded and Subscribe never
    /// attach the handler twice.
    /// </summary>
    private Application? _themeApplication;
    private readonly WebControlInspectorView _barProperties = new();
    /// <summary>
    /// Item Id to tree node, filled by Node as the tree is built, so RebuildAll can select a node
    /// without searching the tree.
    /// </summary>
    private readonly Dictionary<Guid, TreeViewItem> _itemNodes = new();
    /// <summary>
    /// The document instance the tree was last built from, compared by reference to decide whether
    /// the tree must be rebuilt.
    /// </summary>
    private WebPageLayoutDocument? _itemTreeDocument;
    /// <summary>
    /// Item under the pointer when the left button went down; it becomes a drag only once the
    /// pointer moves 5 px.
    /// </summary>
    private Guid? _dragItem;
    private Point _dragStart;
    private bool _dragInProgress;

    /// <summary>
    /// Each command button is found by its name in the XAML and bound to its action; the tree,
    /// slider and placement box are wired in the same way.
    /// </summary>
    public NavigationBarEditorView()
    {
        InitializeComponent();
        // Clearing the item selection makes the inspector show the bar itself.
        WireCommand("BarPropertiesCommand", () => SelectItem(null));
        WireCommand("AddItemCommand", () => AddItem(false, false));
        WireCommand("AddActionCommand", () => AddItem(false, false, true));
        WireCommand("AddChildCommand", () => AddItem(true, false));
        WireCommand("AddSeparatorCommand", () => AddItem(false, true));
        WireCommand("DuplicateItemCommand", () => _model?.DuplicateNavigationItem());
        WireCommand("DeleteItemCommand", DeleteSelected);
        WireCommand("MoveEarlierCommand", () => MoveSelected(-1));
        WireCommand("MoveLaterCommand", () => MoveSelected(1));
        WireCommand("IndentItemCommand", IndentSelected);
        WireCommand("OutdentItemCommand", OutdentSelected);
        // A user selection in the tree inspects the item whose Id is in the node's Tag.
        this.FindControl<TreeView>("NavigationItemsTree")!.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && this.FindControl<TreeView>("NavigationItemsTree")!.SelectedItem
                    is TreeViewItem { Tag: Guid id })
                SelectItem(id);
        };
        WireTreeDrag();
        // PropertyChanged fires for every property of the slider, so only Value changes rebuild
        // the preview.
        this.FindControl<Slider>("PreviewWidthSlider")!.PropertyChanged += (_, args) =>
        {
            if (args.Property == RangeBase.ValueProperty) RebuildPreview();
        };
        this.FindControl<ComboBox>("PreviewPlacement")!.SelectionChanged += (_, _) =>
        {
            // A new placement starts with the drawer or menu closed.
            _previewExpanded = false;
            RebuildPreview();
        };
        var commands = this.FindControl<CommandBar>("ActionCommandBar")!;
        // The alignment call reports success as a bool; it is tried once the template is applied
        // and retried on each layout pass until it succeeds.
        commands.TemplateApplied += (_, args) =>
            _commandsAligned = Telsaren.StdLib.Desktop.ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(args.NameScope);
        commands.LayoutUpdated += (_, _) =>
        {
            if (!_commandsAligned)
                _commandsAligned = Telsaren.StdLib.Desktop.ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(commands);
        };
    }

    /// <summary>
    /// Null when nothing is selected, which means the bar itself is being inspected.
    /// </summary>
    internal Guid? SelectedItemId => _model?.SelectedNavigationItem?.Id;
    /// <summary>
    /// Only the shared bar inspector is exposed; while an item is selected the inspector is a panel
    /// built in RebuildProperties.
    /// </summary>
    internal IInspectorSectionExpansion? ActivePropertyInspector => SelectedItemId == null ? _barProperties : null;
    /// <summary>
    /// The bar is the document's first control; null when the document has no controls.
    /// </summary>
    private WebControlModel? Bar => _model?.Document.Controls.FirstOrDefault();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The data context can change before or after the view is loaded, so both paths call
        // Subscribe; it returns early for the tab already attached.
        Subscribe();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        Subscribe();
        // Subscribe skips the theme hookup when the view has no top level yet, so loading attaches
        // it; the current theme is then applied at once.
        if (_themeApplication == null && Application.Current is { } app)
        {
            _themeApplication = app;
            app.ActualThemeVariantChanged += OnThemeChanged;
        }
        OnThemeChanged(null, EventArgs.Empty);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Detaching drops every subscription and clears _tab, so a later OnLoaded or DataContext
        // change subscribes again from scratch.
        ReleaseLoadedResources();
        base.OnDetachedFromVisualTree(e);
    }

    internal void ReleaseLoadedResources()
    {
        // Unhooks the model, source file and theme handlers, then clears all cached state.
        // Clearing _itemTreeDocument forces the next RebuildAll to rebuild the tree.
        if (_model is not null)
        {
            _model.LayoutChanged -= RebuildAll;
            _model.SelectionChanged -= RebuildAll;
        }
        if (_tab is not null)
            _tab.SourceFile.PropertyChanged -= OnSourceChanged;
        if (_themeApplication is not null)
            _themeApplication.ActualThemeVariantChanged -= OnThemeChanged;
        _themeApplication = null;
        _tab = null;
        _model = null;
        _itemTreeDocument = null;
        _itemNodes.Clear();
        ResetItemDrag();
    }

    private void Subscribe()
    {
        // Only navigation-bar tabs are handled, and the tab already attached is not attached
        // again, which keeps handlers from being added twice.
        if (DataContext is not ItemTabViewModel { IsNavigationBarFile: true } next || next == _tab) return;
        ReleaseLoadedResources();
        _tab = next;
        _model = next.WebDesigner;
        _model.LayoutChanged += RebuildAll;
        _model.SelectionChanged += RebuildAll;
        next.SourceFile.PropertyChanged += OnSourceChanged;
        // The theme event is attached here only when the view is already in a top level; otherwise
        // OnLoaded does it.
        if (_themeApplication == null && TopLevel.GetTopLevel(this) is not null && Application.Current is { } app)
        {
            _themeApplication = app;
            app.ActualThemeVariantChanged += OnThemeChanged;
        }
        RebuildAll();
    }

    /// <summary>
    /// Brings the tree, preview, properties and commands in step with the bar: the tree is rebuilt
    /// when the layout document changed, and otherwise only follows the selection.
    /// </summary>
    private void RebuildAll()
    {
        if (_model is null) return;
        var tree = this.FindControl<TreeView>("NavigationItemsTree")!;
        _refreshing = true;
        try
        {
            // The tree is rebuilt only when the model holds a different document object; a
            // selection change alone keeps the existing nodes.
            if (!ReferenceEquals(_itemTreeDocument, _model.Document))
            {
                // Node adds each node to the dictionary with Dictionary.Add, which throws on a
                // repeated key, so the old entries must be removed first.
                _itemNodes.Clear();
                tree.ItemsSource = Bar?.NavigationItems.Select(Node).ToArray() ?? [];
                _itemTreeDocument = _model.Document;
            }
            tree.SelectedItem = SelectedItemId is { } id && _itemNodes.TryGetValue(id, out var node) ? node : null;
        }
        finally
        {
            _refreshing = false;
        }
        var selected = _model.SelectedNavigationItem;
        // A top-level item has no parent, so its siblings are the bar's own item list; with no
        // selection there are no siblings and the index is -1.
        var siblings = selected is null ? null : ParentOf(selected)?.Children ?? Bar?.NavigationItems;
        var index = selected is null || siblings is null ? -1 : siblings.IndexOf(selected);
        SetEnabled("AddChildCommand", selected is { IsSeparator: false });
        SetEnabled("DuplicateItemCommand", selected is not null);
        SetEnabled("DeleteItemCommand", selected is not null);
        SetEnabled("MoveEarlierCommand", index > 0);
        // index is 0 or more only when siblings was found, so the null-forgiving access is reached
        // only then. For three siblings with the last selected, index 2 is not below 2, so Later
        // is disabled.
        SetEnabled("MoveLaterCommand", index >= 0 && index < siblings!.Count - 1);
        // These are the same conditions IndentSelected checks: only a top-level item without
        // children, that has an earlier sibling, can be nested.
        SetEnabled("IndentItemCommand", selected is not null && index > 0 && ParentOf(selected) is null && selected.Children.Count == 0);
        SetEnabled("OutdentItemCommand", selected is not null && ParentOf(selected) is not null);
        if (!_preserveProperties) RebuildProperties();
        RebuildPreview();
    }

    private void OnSourceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only these source properties affect what the editor shows.
        if (args.PropertyName is "Layout" or "Code" or "Name") RebuildAll();
    }

    private void OnThemeChanged(object? sender, EventArgs args)
    {
        // Keeps the web theme mode in step with the studio's dark or light variant before the
        // preview is redrawn with the new tokens.
        _model?.SetStudioThemeMode(ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
            ? WebThemeMode.Dark : WebThemeMode.Light);
        RebuildPreview();
    }

    private void WireCommand(string name, Action action)
        => this.FindControl<CommandBarButton>(name)!.Click += (_, _) => action();

    internal void SelectItem(Guid? id)
    {
        // Nothing happens without a model or a bar; a null id makes the model inspect the bar
        // instead of an item.
        if (_model is null || Bar is not { } bar) return;
        if (id is { } item) _model.InspectNavigationItem(bar.Id, item);
        else _model.InspectNavigationBar();
        RebuildAll();
    }

    private void ShowError(string? message)
    {
        var block = this.FindControl<TextBlock>("ValidationMessage")!;
        block.Text = message;
        // A null or empty message hides the label, so each Edit also clears an earlier error.
        block.IsVisible = !string.IsNullOrEmpty(message);
    }

    private bool Edit(Func<string, string, WebLayoutEdit> edit)
    {
        // The model applies the edit function and reports whether it was applied, plus any
        // message, which is shown or cleared in either case.
        if (_model is null) return false;
        var applied = _model.CommitNavigationEdit(edit, out var message);
        ShowError(message);
        return applied;
    }

    private WebNavigationBarItemModel? ParentOf(WebNavigationBarItemModel item)
    {
        // Searches every item in pre-order for one whose Children contain this Id, so it returns
        // null for top-level items and for unknown ones.
        var bar = Bar;
        return bar?.NavigationItemsPreOrder().FirstOrDefault(parent =>
            parent.Children.Any(child => child.Id == item.Id));
    }

    private List<WebNavigationBarItemModel> Siblings(WebNavigationBarItemModel item)
        => ParentOf(item)?.Children ?? Bar!.NavigationItems;

    internal void AddItem(bool child, bool separator, bool action = false)
    {
        if (Bar is not { } bar || _model is null) return;
        var selected = _model.SelectedNavigationItem;
        // A child goes under the selected item. Otherwise the new item goes beside the selected
        // item, under that item's parent, or at top level when nothing is selected.
        var parent = child ? selected : selected is not null ? ParentOf(selected) : null;
        // Children can only be added to a top-level plain link with no WebPage target, which keeps
        // the tree two levels deep.
        if (child && (selected is null || selected.IsSeparator || selected.IsAction
                || selected.TargetWebPageSourceId.Length > 0 || !bar.NavigationItems.Contains(selected))) return;
        // The Ids before the edit let the new item be found afterwards; Single requires exactly
        // one Id to be new.
        var before = bar.NavigationItemsPreOrder().Select(item => item.Id).ToHashSet();
        if (Edit((code, xml) =>
                WebLayoutModelEditor.AddNavigationItem(code, xml, bar.Id, parent?.Id, separator, action)))
            SelectItem(Bar!.NavigationItemsPreOrder().Single(item => !before.Contains(item.Id)).Id);
    }

    internal void DeleteSelected()
    {
        if (_model?.SelectedNavigationItem is not { } item || Bar is not { } bar) return;
        var parent = ParentOf(item);
        // After deletion the parent is selected, or the bar when the deleted item was top level.
        if (Edit((code, xml) => WebLayoutModelEditor.DeleteNavigationItem(code, xml, bar.Id, item.Id)))
            SelectItem(parent?.Id);
    }

    private void MoveSelected(int delta)
    {
        if (_model?.SelectedNavigationItem is not { } item) return;
        // delta is -1 or +1 within the same siblings; for an item at index 2, Earlier asks for
        // index 1 under the same parent.
        MoveItem(item.Id, ParentOf(item)?.Id, Siblings(item).IndexOf(item) + delta);
    }

    internal bool MoveItem(Guid id, Guid? parent, int index)
        => Bar is { } bar && Edit((code, xml) =>
            WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, id, parent, index));

    private void IndentSelected()
    {
        // Only a top-level item without children can be indented.
        if (_model?.SelectedNavigationItem is not { } item || item.Children.Count > 0 || ParentOf(item) is not null) return;
        var index = Bar!.NavigationItems.IndexOf(item);
        // The previous sibling must be a plain link with an empty WebPage target, and the item is
        // appended as its last child. With top-level [A, B] and B selected, B moves under A at
        // index A.Children.Count.
        if (index <= 0 || Bar.NavigationItems[index - 1] is not
            { IsSeparator: false, IsAction: false, TargetWebPageSourceId: "" } previous) return;
        MoveItem(item.Id, previous.Id, previous.Children.Count);
    }

    private void OutdentSelected()
    {
        if (_model?.SelectedNavigationItem is not { } item || ParentOf(item) is not { } parent) return;
        // The item leaves its parent and is placed at top level right after it; a parent at index
        // 0 puts the item at index 1.
        MoveItem(item.Id, null, Bar!.NavigationItems.IndexOf(parent) + 1);
    }

    private void SetEnabled(string command, bool enabled)
        => this.FindControl<CommandBarButton>(command)!.IsEnabled = enabled;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Delete or Backspace with no modifiers deletes the selected item, except inside a text
        // box, where the keys must keep editing text.
        if (e.Source is not TextBox && e.KeyModifiers == KeyModifiers.None
            && e.Key is Key.Delete or Key.Back && SelectedItemId.HasValue)
        {
            DeleteSelected();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    async Task<bool> IMenuToolbarClipboardEditor.CopySelectionAsync()
    {
        // The model returns the copied item as text, or null when nothing can be copied; false is
        // also returned when there is no clipboard.
        var snippet = _model?.CopyNavigationItem();
        if (snippet is null || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return false;
        await clipboard.SetTextAsync(snippet);
        return true;
    }

    async Task<bool> IMenuToolbarClipboardEditor.CutSelectionAsync()
    {
        // The item is deleted only after the copy succeeded, so a failed copy never loses it.
        if (!await ((IMenuToolbarClipboardEditor)this).CopySelectionAsync()) return false;
        DeleteSelected();
        return true;
    }

    async Task<bool> IMenuToolbarClipboardEditor.PasteSelectionAsync()
    {
        if (_model is null || Bar is null || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return false;
        var selected = _model.SelectedNavigationItem;
        var parent = selected is null ? null : ParentOf(selected);
        // The paste goes among the selected item's siblings right after it, or at the end of the
        // top-level list when nothing is selected; a selection at index 1 inserts at 2.
        var siblings = parent?.Children ?? Bar.NavigationItems;
        var applied = _model.PasteNavigationItem(await clipboard.TryGetTextAsync(), parent?.Id,
            selected is null ? siblings.Count : siblings.IndexOf(selected) + 1, out var message);
        ShowError(message);
        return applied;
    }

    private static TreeViewItem? ItemNode(object? source)
    {
        // A hit can land on any visual inside a node's header, so the nearest TreeViewItem
        // ancestor is used.
        if (source is not Visual visual) return null;
        return visual as TreeViewItem ?? visual.GetVisualAncestors().OfType<TreeViewItem>().FirstOrDefault();
    }

    private void ResetItemDrag()
    {
        _dragItem = null;
        _dragInProgress = false;
        // Also restores the tree's cursor, which the drag changes to a hand.
        this.FindControl<TreeView>("NavigationItemsTree")!.Cursor = null;
    }

    private void WireTreeDrag()
    {
        var tree = this.FindControl<TreeView>("NavigationItemsTree")!;
        // Tunnel routing runs these handlers on the tree before its items see the event; presses
        // on a ToggleButton, such as an expander, do not start a drag.
        tree.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            ResetItemDrag();
            if (args.GetCurrentPoint(tree).Properties.IsLeftButtonPressed
                && args.Source is not ToggleButton
                && ItemNode(args.Source) is { Tag: Guid id })
            {
                _dragItem = id;
                _dragStart = args.GetPosition(tree);
            }
        }, RoutingStrategies.Tunnel);
        tree.AddHandler(InputElement.PointerMovedEvent, (_, args) =>
        {
            if (_dragItem is not { } source) return;
            var offset = args.GetPosition(tree) - _dragStart;
            // The pointer must move at least 5 px on one axis before a press becomes a drag, so
            // ordinary clicks still select. The pointer is then captured so the release reaches
            // the tree even outside it.
            if (!_dragInProgress && (Math.Abs(offset.X) >= 5 || Math.Abs(offset.Y) >= 5))
            {
                args.Pointer.Capture(tree);
                _dragItem = source;
                _dragInProgress = true;
                tree.Cursor = new Cursor(StandardCursorType.Hand);
            }
            // While dragging, moves are marked handled so the items below do not react to them.
            if (_dragInProgress) args.Handled = true;
        }, RoutingStrategies.Tunnel);
        tree.AddHandler(InputElement.PointerReleasedEvent, (_, args) =>
        {
            // The drag state is read before ResetItemDrag clears it. Capture is released before
            // MoveItem, whose edit rebuilds the view.
            var active = _dragInProgress;
            var source = Guid.Empty;
            Guid? parent = null;
            var index = 0;
            var commitDrag = active && TryPointerDrop(tree, args.GetPosition(tree),
                out source, out parent, out index);
            ResetItemDrag();
            if (active) args.Pointer.Capture(null);
            if (commitDrag) MoveItem(source, parent, index);
            if (active) args.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Losing capture, for example to another control, cancels the drag with no move.
        tree.PointerCaptureLost += (_, _) => ResetItemDrag();
    }

    /// <summary>
    /// Converts a drop point into a parent and index for MoveItem; false means the drop is not
    /// allowed. It returns false on no target, a drop onto the item itself, or a nesting that would
    /// break the two-level limit.
    /// </summary>
    private bool TryPointerDrop(TreeView tree, Point point, out Guid source, out Guid? parent, out int index)
    {
        source = _dragItem ?? Guid.Empty;
        parent = null; index = 0;
        if (Bar is null || ItemNode(tree.InputHitTest(point)) is not { Tag: Guid target } node
            || node.Header is not Control row || source == target) return false;
        var sourceId = source;
        var moved = Bar.NavigationItemsPreOrder().FirstOrDefault(item => item.Id == sourceId);
        var destination = Bar.NavigationItemsPreOrder().FirstOrDefault(item => item.Id == target);
        // The point is converted into the target row's coordinates so its vertical position within
        // the row can be measured.
        if (moved is null || destination is null || tree.TranslatePoint(point, row) is not { } point2) return false;
        var destinationParent = ParentOf(destination);
        var middle = point2.Y;
        // Dropping on the middle half of a top-level non-separator row nests the item; for a 40 px
        // row that is Y between 10 and 30. Other positions insert before or after the row.
        if (destinationParent is null && !destination.IsSeparator && middle > row.Bounds.Height / 4
            && middle < row.Bounds.Height * 3 / 4)
        {
            // Actions and items with a WebPage target cannot hold children.
            if (destination.IsAction || destination.TargetWebPageSourceId.Length > 0) return false;
            parent = destination.Id;
            // If the item is already a child of the destination, its removal shortens the list, so
            // the last position is one less.
            index = destination.Children.Count - (destination.Children.Any(child => child.Id == sourceId) ? 1 : 0);
        }
        else
        {
            parent = destinationParent?.Id;
            var list = Siblings(destination);
            // The lower half inserts after the row. For [A, B, C], dropping A on C's lower half
            // gives 2 + 1 = 3; A comes before that position, so it becomes 2, the end once A is
            // removed.
            index = list.IndexOf(destination) + (middle >= row.Bounds.Height / 2 ? 1 : 0);
            var from = list.FindIndex(candidate => candidate.Id == sourceId);
            if (from >= 0 && from < index) index--;
        }
        var parentId = parent;
        // Top-level moves are always allowed. Nesting needs a moved item without children whose
        // own subtree does not contain the new parent.
        return parentId is null || (moved.Children.Count == 0
            && !moved.SelfAndDescendants().Any(descendant => descendant.Id == parentId));
    }

    private void RebuildPreview()
    {
        // The preview is rebuilt from scratch each time, reading its width and placement from the
        // controls.
        if (_model is null || Bar is not { } bar) return;
        var previewPanel = this.FindControl<StackPanel>("PreviewPanel")!;
        var width = this.FindControl<Slider>("PreviewWidthSlider")!.Value;
        this.FindControl<TextBlock>("PreviewWidthText")!.Text = $"{width:0} px";
        previewPanel.Children.Clear();
        previewPanel.Width = width;
        var tokens = _model.ThemeTokens;
        var placement = this.FindControl<ComboBox>("PreviewPlacement")!.SelectedIndex;
        // Placement 0 is a top bar; 1 is a left sidebar and any higher index a right one, each
        // with a 240 px sidebar frame.
        if (placement > 0)
        {
            var frame = new WebNavigationFrame(bar.Id, placement == 1 ? "Left" : "Right", 240);
            var geometry = WebGridMetrics.NavigationGeometry(width, bar, frame);
            var canvas = new Canvas { Width = width, Height = 260 };
            var content = new Border
            {
                Width = geometry.ContentWidth,
                Height = 220,
                Padding = new Thickness(12),
                Child = new TextBlock { Text = "Page content", TextWrapping = TextWrapping.Wrap }
            };
            Canvas.SetLeft(content, geometry.ContentLeft);
            Canvas.SetTop(content, geometry.ContentTop);
            canvas.Children.Add(content);
            // An open drawer overlays the page 8 px from the edge, capped at width - 16. At width
            // 200 the 240 px sidebar becomes 184, with left 8, or 200 - 184 - 8 = 8 on the right.
            var sidebarWidth = geometry.IsDrawer && _previewExpanded
                ? Math.Min(frame.SidebarWidth, width - 16) : geometry.NavigationWidth;
            var sidebarLeft = geometry.IsDrawer && _previewExpanded
                ? (placement == 1 ? 8 : width - sidebarWidth - 8) : geometry.NavigationLeft;
            // The sidebar is drawn collapsed only for a closed drawer. Its group callback toggles
            // _previewGroup and redraws.
            var sidebar = WebNavigationSidePreview.Create(bar, tokens, sidebarWidth, 240,
                geometry.IsDrawer && !_previewExpanded, _previewGroup,
                id =>
                {
                    _previewGroup = _previewGroup == id ? null : id;
                    RebuildPreview();
                });
            Canvas.SetLeft(sidebar, sidebarLeft);
            Canvas.SetTop(sidebar, 16);
            canvas.Children.Add(sidebar);
            // Only drawer layouts get a button that opens and closes the overlay.
            if (geometry.IsDrawer)
            {
                var toggle = new Button
                {
                    Content = _previewExpanded ? "Close navigation" : "Show navigation",
                    Margin = new Thickness(4)
                };
                toggle.Click += (_, _) =>
                {
                    _previewExpanded = !_previewExpanded;
                    RebuildPreview();
                };
                Canvas.SetLeft(toggle, geometry.NavigationLeft + 50);
                Canvas.SetTop(toggle, 16);
                canvas.Children.Add(toggle);
            }
            previewPanel.Children.Add(canvas);
            return;
        }
        // Colours set explicitly on the bar override the theme's foreground and surface tokens.
        var foreground = NavigationBarEditorView.Brush(bar.HasExplicitProperty("TextColour")
            ? bar.GetString("TextColour") : tokens.Foreground);
        var background = NavigationBarEditorView.Brush(bar.HasExplicitProperty("BackgroundColour")
            ? bar.GetString("BackgroundColour") : tokens.Surface);

        // Builds one preview entry styled from the bar's font settings. The selected item gets a 1
        // px border, and disabled items are dimmed to 0.55 opacity but can still be clicked to
        // select them.
        Button PreviewButton(string caption, string symbol, Action action,
            bool enabled = true, Guid? id = null)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The symbol "None" means the entry has no icon.
            if (symbol != "None") content.Children.Add(new SystemSymbolIcon
            {
                Symbol = symbol,
                Width = 16,
                Height = 16,
                Foreground = foreground
            });
            content.Children.Add(new TextBlock
            {
                Text = caption,
                Foreground = foreground,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = bar.GetDouble("FontSize"),
                FontWeight = bar.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = bar.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal,
                FontFamily = string.IsNullOrWhiteSpace(bar.GetString("FontName"))
                    ? FontFamily.Default : new FontFamily(bar.GetString("FontName"))
            });
            var button = new Button
            {
                Content = content,
                Background = Brushes.Transparent,
                Foreground = foreground,
                BorderThickness = new Thickness(id != null && id == this.SelectedItemId ? 1 : 0),
                BorderBrush = NavigationBarEditorView.Brush(tokens.Border),
                Padding = new Thickness(6, 3),
                Opacity = enabled ? 1 : 0.55,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(button, caption);
            button.Click += (_, _) => action();
            return button;
        }

        var navigation = new Avalonia.Controls.StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var title = PreviewButton(bar.GetString("Text"), "None", () => SelectItem(null), true);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        // The horizontal bar shows visible top-level items only, without separators; children
        // appear in the dropdown below the bar.
        foreach (var item in bar.NavigationItems.Where(item => item.Visible))
        {
            if (item.IsSeparator) continue;
            var button = PreviewButton(item.Text, item.Symbol, () =>
            {
                // Clicking a group opens it or closes it if open, while clicking a leaf closes any
                // open group; both also select the item.
                _previewGroup = item.Children.Count == 0
                    ? null : _previewGroup == item.Id ? null : item.Id;
                SelectItem(item.Id);
            }, item.Enabled, item.Id);
            // Groups get a downward chevron after their caption.
            if (item.Children.Count > 0 && button.Content is StackPanel row)
            {
                var chevron = new PathIcon
                {
                    Width = 8,
                    Height = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = foreground,
                    Data = Geometry.Parse("M0,0 L4,4 L8,0 L8,2 L4,6 L0,2 Z")
                };
                row.Children.Add(chevron);
            }
            navigation.Children.Add(button);
        }
        var scroller = new ScrollViewer
        {
            Content = navigation,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var barPanel = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 4,
            MinHeight = 38
        };
        // The title occupies the Auto column only when the bar has text.
        if (bar.GetString("Text").Length > 0) barPanel.Children.Add(title);
        Avalonia.Controls.Grid.SetColumn(scroller, 1);
        barPanel.Children.Add(scroller);
        var preview = new Border
        {
            Name = "NavigationPreviewBar",
            Child = barPanel,
            Padding = new Thickness(6, 0),
            Background = background,
            BorderBrush = NavigationBarEditorView.Brush(tokens.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true
        };
        previewPanel.Children.Add(preview);

        // Measuring with no limits gives the bar's natural width, which Automatic mode compares
        // with the space inside the border and padding.
        barPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var availableWidth = width - preview.Padding.Left - preview.Padding.Right
            - preview.BorderThickness.Left - preview.BorderThickness.Right;
        var mode = bar.GetString("CollapseMode");
        // Always and Never are fixed, and every other mode collapses below 600 px. For Automatic,
        // a desired width of 612.3 rounds up to 613; at width 800 the space is 800 - 12 - 2 = 786,
        // and 613 is not above 787, so it stays expanded.
        var constrained = mode switch
        {
            "Always" => true,
            "Never" => false,
            _ when width < 600 => true,
            _ when mode == "CompactAndMedium" && width < 1024 => true,
            "Automatic" => Math.Ceiling(barPanel.DesiredSize.Width) > Math.Floor(availableWidth) + 1,
            _ => false
        };
        if (constrained)
        {
            // When collapsed, the links are replaced by a menu button; the columns swap to
            // "*,Auto" so the title fills the left and the button sits at the right end.
            barPanel.Children.Remove(scroller);
            barPanel.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            var menuButton = PreviewButton("", "Menu", () =>
            {
                _previewExpanded = !_previewExpanded;
                RebuildPreview();
            });
            AutomationProperties.SetName(menuButton, "Show navigation links");
            Avalonia.Controls.Grid.SetColumn(menuButton, 1);
            barPanel.Children.Add(menuButton);
        }

        var menu = new StackPanel { Spacing = 2 };
        // Adds items recursively, indenting children by 18 px. Only the item equal to
        // _previewGroup shows its children, and separators become menu separators.
        void AddPreviewItem(WebNavigationBarItemModel item, bool child)
        {
            if (!item.Visible) return;
            if (item.IsSeparator) { menu.Children.Add(new Separator()); return; }
            var button = PreviewButton(item.Text, item.Symbol, () =>
            {
                // Clicking a group toggles it open or closed, while a leaf leaves the open group
                // unchanged.
                _previewGroup = item.Children.Count > 0 ? _previewGroup == item.Id ? null : item.Id : _previewGroup;
                SelectItem(item.Id);
            }, item.Enabled, item.Id);
            button.Margin = new Thickness(child ? 18 : 0, 0, 0, 0);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            menu.Children.Add(button);
            if (item.Id == _previewGroup)
                foreach (var descendant in item.Children) AddPreviewItem(descendant, true);
        }
        // An open collapsed menu lists all top-level items; an expanded bar shows the open group's
        // children as a dropdown, if that group is visible.
        if (constrained && _previewExpanded)
        {
            foreach (var item in bar.NavigationItems) AddPreviewItem(item, false);
        }
        else if (!constrained && System.Linq.Enumerable.FirstOrDefault(bar.NavigationItems,
            item => item.Id == _previewGroup && item.Visible) is { } preferred)
        {
            foreach (var item in preferred.Children) AddPreviewItem(item, false);
        }
        // The dropdown is added to the preview panel directly under the bar, only when it has
        // entries.
        if (menu.Children.Count > 0)
            (preview.Parent as StackPanel)?.Children.Add(new Border
            {
                Padding = new Thickness(6),
                Background = background,
                BorderBrush = NavigationBarEditorView.Brush(tokens.Border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = new ScrollViewer { Content = menu, MaxHeight = 160 }
            });
    }

    /// <summary>
    /// A colour that PackedColour cannot parse gives a transparent brush.
    /// </summary>
    internal static IBrush Brush(string colour)
        => PackedColour.TryParse(colour, out var packed)
            ? new SolidColorBrush(PackedColour.ToAvaloniaColor(packed)) : Brushes.Transparent;

    private void RebuildProperties()
    {
        var host = this.FindControl<ContentControl>("PropertiesHost")!;
        // With no item selected, the shared bar inspector is shown with the model as its data
        // context.
        if (_model?.SelectedNavigationItem is not { } item)
        {
            _barProperties.DataContext = _model;
            host.Content = _barProperties;
            return;
        }
        // The item panel is built again on each call; each field commits through
        // UpdateNavigationItem with the item's Id.
        var panel = new StackPanel { Margin = new Thickness(12), Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = item.IsSeparator ? "Separator" : item.IsAction ? "Navigation Action" : "Navigation Item",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        });
        host.Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        AddTextField(panel, "Name", item.Name, name => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.Name = name)));
        // Only leaf, non-separator items can switch between link and action. Switching is disabled
        // once a URL, a WebPage target or new-tab is set, since those belong to links.
        if (!item.IsSeparator && item.Children.Count == 0)
        {
            var kind = new ComboBox
            {
                Name = "NavigationItemType",
                ItemsSource = new[] { "Link", "Action" },
                SelectedIndex = item.IsAction ? 1 : 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsEnabled = item.URL.Length == 0 && item.TargetWebPageSourceId.Length == 0
                    && !item.OpenInNewTab
            };
            kind.SelectionChanged += (_, _) => Edit((code, xml) =>
                WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id,
                    node => node.IsAction = kind.SelectedIndex == 1));
            panel.Children.Add(InspectorVisualContract.CreatePropertyRow("Item Type", kind));
        }
        if (!item.IsSeparator)
        {
            AddTextField(panel, "Text", item.Text, text => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.Text = text)));
            if (!item.IsAction)
            {
                var url = AddTextField(panel, "URL", item.URL, text => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.URL = text)));
                // A WebPage target replaces the URL, so the URL field is disabled while a target
                // is set.
                url.IsEnabled = item.TargetWebPageSourceId.Length == 0;
                panel.Children.Add(new TextBlock
                {
                    Text = item.Children.Count == 0
                        ? "Choose a WebPage to open inside this app, or enter a browser URL. No event handler is needed."
                        : "Leave URL empty so the caption opens its children. A URL gives the caption a separate browser destination.",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.7,
                    FontSize = 11
                });
            }
            var symbol = new SystemSymbolInspectorField { Label = "Symbol", Symbol = item.Symbol };
            symbol.SelectionConfirmed += (_, args) => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.Symbol = args.Symbol));
            panel.Children.Add(symbol);
            AddTextField(panel, "Accessible Name", item.AccessibleName, text => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.AccessibleName = text)));
            // Opening in a new tab applies only to links and is disabled when a WebPage target is
            // chosen.
            if (!item.IsAction) AddCheckField(panel, "Open In New Tab", item.OpenInNewTab,
                value => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.OpenInNewTab = value))).IsEnabled =
                    item.TargetWebPageSourceId.Length == 0;
        }
        AddCheckField(panel, "Enabled", item.Enabled, value => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.Enabled = value)));
        AddCheckField(panel, "Visible", item.Visible, value => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.Visible = value)));
        AddTextField(panel, "Tag", item.Tag ?? "", value => Edit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, Bar!.Id, item.Id, node => node.Tag = value)));
        // Separators have only the common fields above.
        if (item.IsSeparator) return;
        if (item.IsAction)
        {
            // Actions open their Pressed handler through the model, which reports any message that
            // blocks it.
            var edit = new Button { Name = "EditPressedHandler", Content = "Pressed..." };
            edit.Click += (_, _) =>
            {
                _model!.OpenNavigationActionHandler(Bar!.Id, item.Id, out var message);
                ShowError(message);
            };
            panel.Children.Add(edit);
            panel.Children.Add(new TextBlock
            {
                Text = "Define this command once. Its handler runs on every page using this navigation bar.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.7,
                FontSize = 11
            });
            return;
        }
        if (item.Children.Count == 0)
        {
            // SelectedIndex is -1 when no choice's Id matches the target, compared without case.
            var choices = _model!.NavigationPageChoices(item).ToArray();
            var target = new ComboBox
            {
                Name = "TargetWebPage",
                ItemsSource = choices.Select(choice => choice.Name).ToArray(),
                SelectedIndex = Array.FindIndex(choices, choice =>
                    choice.Id.Equals(item.TargetWebPageSourceId, StringComparison.OrdinalIgnoreCase)),
                IsEnabled = item.URL.Length == 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            target.SelectionChanged += (_, _) =>
            {
                // -1 means nothing is chosen, for example when the list is reset, so no
                // destination is set.
                if (target.SelectedIndex < 0) return;
                _model!.SetNavigationPageDestination(Bar!.Id, item.Id,
                    choices[target.SelectedIndex].Id, out var message);
                ShowError(message);
            };
            panel.Children.Add(InspectorVisualContract.CreatePropertyRow("WebPage", target));
            panel.Children.Add(new TextBlock
            {
                Text = "A saved WebPage destination works on every page using this bar. No handler is needed.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.7,
                FontSize = 11
            });
        }
    }

    /// <summary>
    /// Commits on Enter or focus loss, only when the text differs from the last committed value.
    /// The setter's Edit leaves its message in ValidationMessage, which is shown as an error on the
    /// box.
    /// </summary>
    private TextBox AddTextField(Panel panel, string label, string value, Action<string> setter)
    {
        var text = InspectorVisualContract.CreateTextBox(value, width: null);
        text.Name = label.Replace(" ", "") + "Field";
        string committed = value;
        void Commit()
        {
            var next = text.Text ?? "";
            if (next == committed) return;
            // Keeps RebuildAll from replacing the panel during the edit, so the box, its error and
            // its committed value survive.
            _preserveProperties = true;
            try
            {
                setter(next);
                var error = this.FindControl<TextBlock>("ValidationMessage")!.Text;
                DataValidationErrors.SetErrors(text,
                    string.IsNullOrEmpty(error) ? null : new object[] { error });
                // committed moves forward only on success, so leaving the box again retries a
                // rejected value.
                if (string.IsNullOrEmpty(error)) committed = next;
            }
            finally
            {
                _preserveProperties = false;
                // The panel was not rebuilt, so controls whose enabled state depends on the URL or
                // target are updated in place.
                RefreshDestinationAvailability();
            }
        }
        text.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter) { Commit(); args.Handled = true; }
        };
        text.LostFocus += (_, _) => Commit();
        panel.Children.Add(InspectorVisualContract.CreatePropertyRow(label, text));
        return text;
    }

    private void RefreshDestinationAvailability()
    {
        if (_model?.SelectedNavigationItem is not { } item) return;
        // Works only on the panel RebuildProperties builds, a ScrollViewer around a StackPanel,
        // and finds controls in its Grid rows by name.
        if (this.FindControl<ContentControl>("PropertiesHost")!.Content is not ScrollViewer
                { Content: StackPanel panel }) return;
        foreach (var row in panel.Children.OfType<Avalonia.Controls.Grid>())
            foreach (var control in row.Children.OfType<Control>())
            {
                if (control.Name == "TargetWebPage") control.IsEnabled = item.URL.Length == 0;
                if (control.Name == "NavigationItemType")
                    control.IsEnabled = item.URL.Length == 0 && item.TargetWebPageSourceId.Length == 0
                        && !item.OpenInNewTab;
                // URLField is the name AddTextField gives the URL box, its label with spaces
                // removed plus "Field".
                if (control.Name == "URLField") control.IsEnabled = item.TargetWebPageSourceId.Length == 0;
            }
    }

    /// <summary>
    /// A check box commits each change at once through its setter, with no committed-value check.
    /// </summary>
    private static CheckBox AddCheckField(Panel panel, string label, bool value, Action<bool> setter)
    {
        var check = new CheckBox { Name = label.Replace(" ", "") + "Field", Content = label, IsChecked = value };
        check.IsCheckedChanged += (_, _) => setter(check.IsChecked == true);
        panel.Children.Add(check);
        return check;
    }

    /// <summary>
    /// Builds a node and its children recursively, showing the name, the caption or "Separator",
    /// and a hidden or disabled marker. Every node is registered by Id for RebuildAll.
    /// </summary>
    private TreeViewItem Node(WebNavigationBarItemModel item)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4) };
        if (!item.IsSeparator && item.Symbol != "None")
            row.Children.Add(new SystemSymbolIcon { Symbol = item.Symbol, Width = 16, Height = 16 });
        row.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeight.SemiBold });
        row.Children.Add(new TextBlock
        {
            Text = item.IsSeparator ? "Separator" : item.IsAction ? item.Text + " (Action)" : item.Text,
            Opacity = 0.7
        });
        if (!item.Visible || !item.Enabled) row.Children.Add(new TextBlock
        {
            Text = !item.Visible ? "(hidden)" : "(disabled)",
            Opacity = 0.6
        });
        var node = new TreeViewItem
        {
            Header = row,
            Tag = item.Id,
            IsExpanded = true,
            ItemsSource = item.Children.Select(Node).ToArray()
        };
        _itemNodes.Add(item.Id, node);
        return node;
    }
}
