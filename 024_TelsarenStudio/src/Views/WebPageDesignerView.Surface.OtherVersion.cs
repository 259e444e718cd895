/*
 * Rebuilds the web page designer canvas from the view model. It wipes the cached visuals, layouts
 * and bounds, then computes the navigation geometry and the root grid layout. It draws the page
 * background, the navigation preview and the column guides, and adds each control visual
 * recursively, with a nested layout for the shown slot of each container. The layouts and bounds
 * are kept in dictionaries keyed by slot id, with Guid.Empty for the root. LayoutForControl and
 * RowCapacityForControl read them after a rebuild. The rest keeps the preview width editor, the
 * zoom transform, the browser frame colours and the empty-page hint in step with the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    public void RebuildSurface()
    {
        // The queued flag is cleared before the early return, so it is cleared even when no view
        // model is attached.
        _surfaceRebuildQueued = false;
        if (_vm is null)
            return;
        var surface = Surface;
        // Every visual, layout and bounds entry is re-created below, so all caches are emptied
        // first; otherwise stale entries would still refer to children removed from the canvas.
        ClearDragLandingFeedback();
        surface.Children.Clear();
        _visuals.Clear();
        _surfaceLayouts.Clear();
        _representedSurfaceBounds.Clear();
        _selectionChrome.Clear();
        _nestedSurfaceDropHighlight = null;
        EndRename();
        var tokens = _vm.ThemeTokens;
        SyncBrowserChrome(tokens);
        SyncPreviewWidthEditor();

        var navigationResolution = _vm.AssignedNavigationResolution;
        // The first control of the assigned navigation document is used as the navigation visual.
        // NavigationGeometry then decides where page content begins and how wide it is.
        var navigationControl = navigationResolution?.Document.Controls[0];
        var navigationGeometry = WebGridMetrics.NavigationGeometry(_vm.PreviewWidth, navigationControl, navigationResolution?.NavigationFrame, _vm.Document.PageWidth);
        var pageContentTop = navigationGeometry.ContentTop - 16;
        // The root layout gets whatever preview height remains below the content top, less 16, and
        // never less than 0. For example, PreviewHeight 800 with ContentTop 70 gives 714.
        var layout = WebGridMetrics.ComputeLayout(_vm.Document.Controls, _vm.CurrentBreakpoint, navigationGeometry.ContentLeft, navigationGeometry.ContentTop, navigationGeometry.ContentWidth, Math.Max(0, _vm.PreviewHeight - navigationGeometry.ContentTop - 16));
        _surfaceLayouts[SurfaceKey(null)] = layout;
        double regionBottomInset = 50;
        // The surface is at least the preview height. Otherwise it holds the content plus the page
        // top, the 50 bottom inset and two 32 margins. For example, ContentHeight 1000 with
        // pageContentTop 54 gives 1168.
        double surfaceHeight = Math.Max(_vm.PreviewHeight, layout.ContentHeight + pageContentTop + regionBottomInset + 32 + 32);
        surface.Width = _vm.PreviewWidth;
        surface.Height = surfaceHeight;

        // The full-surface fill is not hit-testable, so pointer input passes through to the
        // surface and the control visuals.
        var chrome = new Rectangle { Width = surface.Width, Height = surface.Height, Fill = ParseColour(tokens.PageBackground), IsHitTestVisible = false };
        surface.Children.Add(chrome);
        var minimumBodyHeight = layout.ContentHeight + regionBottomInset;
        // The body always covers its content plus the bottom inset, and otherwise stretches to 32
        // short of the surface height.
        var bodyHeight = Math.Max(minimumBodyHeight, surfaceHeight - 32);
        _representedSurfaceBounds[SurfaceKey(null)] =
            new Rect(layout.ContentLeft, layout.ContentTop, layout.ContentWidth, bodyHeight);
        var background = new Rectangle { Width = layout.ContentWidth, Height = bodyHeight, Fill = ParseColour(tokens.PageBackground), IsHitTestVisible = false };
        Canvas.SetLeft(background, layout.ContentLeft);
        Canvas.SetTop(background, layout.ContentTop);
        surface.Children.Add(background);
        if (navigationControl is not null)
        {
            // Without a navigation frame, the navigation control is drawn as a 38-high bar at y 16
            // spanning the navigation width.
            var navigationRect = new WebGridControlRect(navigationControl, navigationControl.GetPlacement(_vm.CurrentBreakpoint), navigationGeometry.NavigationLeft, 16, navigationGeometry.NavigationWidth, 38);
            Control navigationVisual;
            // A navigation frame gets a side preview running the surface height less 32. Its Tag
            // carries an item view model like the other visuals.
            if (navigationResolution?.NavigationFrame is not null)
            {
                navigationVisual = WebNavigationSidePreview.Create(navigationControl, tokens, navigationGeometry.NavigationWidth, surfaceHeight - 32, navigationGeometry.IsDrawer);
                navigationVisual.Tag = new WebDesignerItemViewModel(navigationControl, _vm.CurrentBreakpoint);
                Canvas.SetLeft(navigationVisual, navigationGeometry.NavigationLeft);
                Canvas.SetTop(navigationVisual, 16);
            }
            else
                navigationVisual = CreateControlVisual(new WebDesignerItemViewModel(navigationControl, _vm.CurrentBreakpoint), navigationRect, tokens);
            // The navigation visual is not hit-testable and is not stored in _visuals, so it is
            // drawn but plays no part in the selection code that reads _visuals.
            navigationVisual.IsHitTestVisible = false;
            surface.Children.Add(navigationVisual);
        }
        // Root guides use the accent colour only while no nested slot is the active surface.
        AddGridGuides(surface, layout, bodyHeight, tokens, _vm.ActiveSurfaceSlotId is null);
        if (_vm.Document.Controls.Count == 0)
            AddEmptyPageHint(surface, layout, tokens);
        // ToDictionary throws on duplicate ids. The indexer below throws if the layout holds a
        // control that AllControls lacks.
        var allWrappers = _vm.AllControls.ToDictionary(item => item.Id);
        foreach (var rect in layout.ControlRects)
            AddControlVisualTree(surface, allWrappers[rect.Control.Id], rect, allWrappers, tokens);

        // Nested visuals can end below the computed body. The lowest visual bottom, plus the inset
        // and 32, grows the surface, chrome, background and root bounds together, with the
        // background kept 32 shorter.
        if (_visuals.Count > 0)
        {
            var occupiedBottom = _visuals.Values.Max(visual => Canvas.GetTop(visual) + visual.Height) + regionBottomInset + 32;
            if (occupiedBottom > surfaceHeight)
            {
                surface.Height = occupiedBottom;
                chrome.Height = occupiedBottom;
                background.Height = occupiedBottom - 32;
                _representedSurfaceBounds[SurfaceKey(null)] =
                    new Rect(layout.ContentLeft, layout.ContentTop, layout.ContentWidth, background.Height);
            }
        }

        // The 1-pixel viewport line at PreviewHeight is drawn only when a root control uses
        // FillRemaining height at the current breakpoint.
        if (_vm.Document.Controls.Any(c => c.GetPlacement(_vm.CurrentBreakpoint).HeightMode == WebHeightMode.FillRemaining))
        {
            var viewportBottom = new Rectangle
            {
                Name = "ViewportBottomGuide",
                Width = surface.Width,
                Height = 1,
                Fill = ParseColour(tokens.Border),
                IsHitTestVisible = false,
            };
            Canvas.SetTop(viewportBottom, _vm.PreviewHeight);
            surface.Children.Add(viewportBottom);
        }

        // The scale is updated last because it reads the final Surface.Height and the component
        // shelf's visibility and height, which RebuildComponentShelf sets just before.
        UpdateSelectionVisuals();
        SyncBreakpointButtons();
        SyncThemeButtons();
        RebuildComponentShelf();
        UpdatePreviewScale();
    }
    private void OnPreviewWidthChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // The guard ignores the change events raised by SyncPreviewWidthEditor's own writes. A
        // cleared editor with a null value changes nothing.
        if (_syncingPreviewWidth || _vm is null || e.NewValue is not { } width)
            return;
        // Any fractional part is dropped by the int cast. The editor is then resynced so it shows
        // the width the view model holds.
        _vm.PreviewWidth = (int)width;
        SyncPreviewWidthEditor();
    }
    private void SyncPreviewWidthEditor()
    {
        if (_vm is null) return;
        _syncingPreviewWidth = true;
        try
        {
            var editor = this.FindControl<NumericUpDown>("PreviewWidthEditor")!;
            // The range is widened before Value is set so the new width is not coerced by the old
            // limits. For example, with an old range of 320 to 1024, a new width of 1440 would
            // otherwise be cut to 1024. The view model's range is applied afterwards.
            editor.Minimum = 1;
            editor.Maximum = 7680;
            editor.Value = _vm.PreviewWidth;
            editor.Minimum = _vm.PreviewMinimumWidth;
            editor.Maximum = _vm.PreviewMaximumWidth;
        }
        finally { _syncingPreviewWidth = false; }
    }
    private void UpdatePreviewScale()
    {
        if (_vm is null) return;
        // The zoom is a percentage, so 150 becomes a factor of 1.5.
        var scale = _vm.PreviewZoom / 100.0;
        if (_vm.FitPreviewToView)
        {
            var available = this.FindControl<ScrollViewer>("SurfaceScroller")!.Viewport;
            // In fit mode, the height to fit is the surface height (or the preview height if that
            // is not finite), plus 66 with page chrome or 2 without, plus the shelf height and 8
            // when the shelf is visible.
            var documentHeight = (double.IsFinite(Surface.Height) ? Surface.Height : _vm.PreviewHeight) + (_vm.ShowPageChrome ? 66 : 2);
            var shelf = this.FindControl<Border>("ComponentShelf")!;
            if (shelf.IsVisible) documentHeight += shelf.Bounds.Height + 8;
            // ComponentShelfItemWidth is reserved on both viewport axes, and the result is capped
            // at 1 so fitting never enlarges. For example, with a 1200x900 viewport, a reserve of
            // 100, width 1280 and height 1000, the width ratio is 0.858 and the height ratio 0.8,
            // so the scale is 0.8. A viewport no larger than the reserve keeps the zoom factor.
            if (available.Width > ComponentShelfItemWidth && available.Height > ComponentShelfItemWidth)
                scale = Math.Min(1, Math.Min((available.Width - ComponentShelfItemWidth) / (_vm.PreviewWidth + 2), (available.Height - ComponentShelfItemWidth) / documentHeight));
        }

        var preview = this.FindControl<LayoutTransformControl>("PreviewTransform")!;
        // The transform is replaced only when the scale moves by more than 0.0001, which avoids
        // re-layout for an unchanged scale.
        if (preview.LayoutTransform is not ScaleTransform ||
            Math.Abs(((ScaleTransform)preview.LayoutTransform).ScaleX - scale) > 0.0001)
            preview.LayoutTransform = new ScaleTransform(scale, scale);
        this.FindControl<TextBlock>("FitPreviewScale")!.Text = $"{scale:P0}";
        // The manual zoom editor is disabled while fit mode sets the scale.
        this.FindControl<NumericUpDown>("PreviewZoomEditor")!.IsEnabled = !_vm.FitPreviewToView;
    }

    /// <summary>
    /// Mapping null to Guid.Empty lets the root surface share the per-slot dictionaries.
    /// </summary>
    private static Guid SurfaceKey(Guid? slotId) => slotId ?? Guid.Empty;

    private WebGridLayout LayoutForControl(WebDesignerItemViewModel item)
    {
        // This relies on the last RebuildSurface having laid out the item's containing surface,
        // and throws otherwise.
        var slotId = _vm?.Document.FindContainingSurface(item.Id)?.SlotId;
        return _surfaceLayouts.TryGetValue(SurfaceKey(slotId), out var layout)
            ? layout
            : throw new InvalidOperationException("The control's Web designer surface has not been laid out.");
    }

    private int? RowCapacityForControl(WebDesignerItemViewModel item)
    {
        // The result is null for controls with no owning container, or without a view model.
        // Otherwise capacity comes from the owner's type and its row span at the current
        // breakpoint.
        var ownerModel = _vm?.Document.FindContainingSurface(item.Id)?.Owner;
        return ownerModel is null || _vm is null
            ? null
            : WebSlotGeometry.RowCapacity(ownerModel.Type, ownerModel.GetPlacement(_vm.CurrentBreakpoint).RowSpan);
    }

    private void AddGridGuides(Canvas surface, WebGridLayout layout, double height, WebThemeTokens tokens, bool isActive)
    {
        // ColumnCount columns need ColumnCount + 1 lines. The last one is pinned to the content's
        // right edge rather than computed from the column width.
        for (var column = 0; column <= layout.ColumnCount; column++)
        {
            var left = column == layout.ColumnCount ? layout.ContentLeft + layout.ContentWidth : layout.ContentLeft + WebGridMetrics.XForColumn(column, layout.ColumnWidth);
            var outer = column == 0 || column == layout.ColumnCount;
            var line = new Rectangle { Width = 1, Height = Math.Max(0, height), Fill = ParseColour(Mix(isActive ? tokens.Accent : tokens.Border, tokens.PageBackground, outer ? 0.38 : 0.18)), IsHitTestVisible = false };
            Canvas.SetLeft(line, left);
            Canvas.SetTop(line, layout.ContentTop);
            surface.Children.Add(line);
        }
    }
    private void AddControlVisualTree(Canvas surface, WebDesignerItemViewModel item, WebGridControlRect rect, IReadOnlyDictionary<Guid, WebDesignerItemViewModel> wrappers, WebThemeTokens tokens, bool ancestorsRuntimeVisible = true, double ancestorOpacity = 1)
    {
        // Once an item is hidden, every descendant is treated as hidden too, because
        // runtimeVisible is passed down.
        var runtimeVisible = ancestorsRuntimeVisible && item.Visible;
        var visual = CreateControlVisual(item, rect, tokens, collapsed: !runtimeVisible);
        // Opacity multiplies down the tree: a parent at 0.5 and an item at 0.8 give 0.4. A
        // collapsed item is shown at full opacity, but its children still inherit the product.
        var inherited = ancestorOpacity * visual.Opacity;
        visual.Opacity = runtimeVisible ? inherited : 1;
        _visuals[item.Id] = visual;
        surface.Children.Add(visual);
        // Tab and panel controls show their selected slot, with the index clamped into range. For
        // example, SelectedTabIndex 5 with 3 slots shows slot 2. Other containers use their first
        // slot, so only one slot per control gets a layout and child visuals.
        var initialSlotIndex = item.Descriptor.SlotKind is WebControlSlotKind.Tabs or WebControlSlotKind.Panels
            ? Math.Clamp((int)item.GetInteger(item.Descriptor.SlotKind == WebControlSlotKind.Panels ? "SelectedPanelIndex" : "SelectedTabIndex"), 0, Math.Max(0, item.Model.Slots.Count - 1))
            : 0;
        var slot = item.Descriptor.SlotKind is WebControlSlotKind.Tabs or WebControlSlotKind.Panels
            ? item.Model.Slots.ElementAtOrDefault(initialSlotIndex)
            : item.Model.Slots.FirstOrDefault();
        if (slot is null) return;
        var isTab = item.Descriptor.SlotKind == WebControlSlotKind.Tabs;
        var isPage = item.Descriptor.SlotKind == WebControlSlotKind.Panels;
        // Captions count only for plain containers whose type is not ContainerControl, with
        // ShowCaption on and a non-empty Caption.
        var captions = !isTab && !isPage && item.Type != "ContainerControl" && item.GetBoolean("ShowCaption") && !string.IsNullOrEmpty(item.GetString("Caption"));
        var sideInset = isTab ? 13 : isPage ? 0 : 13;
        var topInset = isTab ? TabPanelContentTopInset : isPage ? 0 : captions ? GroupBoxCaptionContentTopInset : 9;
        var bottomInset = isTab ? 13 : isPage ? 0 : 13;
        // Tabs inset 13 at the sides and bottom, with TabPanelContentTopInset at the top. Panels
        // are not inset. Other containers inset 13, with a top of 9 or the caption inset. A
        // 300x200 uncaptioned box gives 274x178 at (X+13, Y+9).
        var bounds = new Rect(rect.X + sideInset, rect.Y + topInset, Math.Max(0, rect.Width - 2 * sideInset), Math.Max(0, rect.Height - topInset - bottomInset));
        // The nested layout uses canvas coordinates, so child visuals are placed directly on the
        // same canvas as their parent.
        var nestedLayout = WebGridMetrics.ComputeLayout(slot.Controls, _vm!.CurrentBreakpoint, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        _surfaceLayouts[SurfaceKey(slot.Id)] = nestedLayout;
        // A zero-sized slot still gets a layout but no represented bounds.
        if (bounds.Width > 0 && bounds.Height > 0)
            _representedSurfaceBounds[SurfaceKey(slot.Id)] = bounds;
        // Only the slot being edited shows its guides.
        if (_vm.ActiveSurfaceSlotId == slot.Id)
            AddGridGuides(surface, nestedLayout, bounds.Height, tokens, isActive: true);
        foreach (var nested in nestedLayout.ControlRects)
            AddControlVisualTree(surface, wrappers[nested.Control.Id], nested, wrappers, tokens, runtimeVisible, inherited);
        // The chip strip is added after the children so it draws above them.
        if (isPage) AddPagePanelIndicator(surface, item, rect.X, rect.Y, rect.Width, tokens, visual.Opacity);
    }
    private void AddPagePanelIndicator(Canvas surface, WebDesignerItemViewModel item, double x, double y, double width, WebThemeTokens tokens, double opacity)
    {
        // The selected chip uses the same clamping as the slot shown by AddControlVisualTree, so
        // the highlighted chip matches the visible page.
        var selected = Math.Clamp((int)item.GetInteger("SelectedPanelIndex"), 0, Math.Max(0, item.Model.Slots.Count - 1));
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        for (var index = 0; index < item.Model.Slots.Count; index++)
        {
            // The loop variable is copied so each click handler captures its own page number, not
            // the final value of index.
            var pageIndex = index;
            var active = pageIndex == selected;
            var chip = new Border
            {
                Tag = $"WebPageChip:{pageIndex}",
                Padding = new Thickness(6, 1),
                CornerRadius = new CornerRadius(8),
                Background = ParseColour(active ? tokens.Accent : Mix(tokens.Border, tokens.PageBackground, 0.3)),
                Opacity = active ? 0.9 : 0.7,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock { Text = pageIndex.ToString(), FontSize = 10, Foreground = active ? Brushes.White : ParseColour(tokens.Foreground) },
            };
            ToolTip.SetTip(chip, $"Page {pageIndex}");
            chip.PointerPressed += (_, e) =>
            {
                // Only a left press selects the page. Focus returns to the surface, and the event
                // is marked handled so the press goes no further.
                if (!e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed)
                    return;
                _vm?.SelectPagePanelPage(item, pageIndex);
                Surface.Focus();
                e.Handled = true;
            };
            strip.Children.Add(chip);
        }

        // The right-aligned strip inside a box 4 narrower than the control places the chips near
        // its top-right corner, 4 down from its top.
        var content = new Border { Width = Math.Max(0, width - 4), Child = strip };
        Canvas.SetLeft(content, x);
        Canvas.SetTop(content, y + 4);
        content.Opacity = opacity;
        surface.Children.Add(content);
    }

    private void SyncBrowserChrome(WebThemeTokens tokens)
    {
        var frame = this.FindControl<Border>("BrowserFrame")!;
        var windowChrome = this.FindControl<Border>("BrowserChrome")!;
        var tab = this.FindControl<Border>("BrowserTab")!;
        var navigation = this.FindControl<Border>("BrowserNavigationBar")!;
        var urlBar = this.FindControl<Border>("BrowserUrlBar")!;
        var page = ParseColour(tokens.PageBackground);
        // The window bar blends 18% of the border colour into the surface colour. The other parts
        // take theme tokens directly.
        var windowSurface = ParseColour(Mix(tokens.Border, tokens.Surface, 0.18));
        var browserSurface = ParseColour(tokens.Surface);
        var field = ParseColour(tokens.FieldBackground);
        var edge = ParseColour(tokens.Border);
        var strongText = ParseColour(tokens.Foreground);
        frame.Background = page;
        frame.BorderBrush = edge;
        windowChrome.Background = windowSurface;
        windowChrome.BorderBrush = edge;
        tab.Background = browserSurface;
        tab.BorderBrush = edge;
        navigation.Background = browserSurface;
        urlBar.Background = field;
        urlBar.BorderBrush = edge;
        // The back, forward and reload paths and the tab and address texts all use the theme
        // foreground.
        foreach (var name in new[] { "BrowserBackIcon", "BrowserForwardIcon", "BrowserReloadIcon" })
            this.FindControl<Avalonia.Controls.Shapes.Path>(name)!.Stroke = strongText;
        foreach (var name in new[] { "BrowserTabText", "BrowserNewTabButton", "BrowserUrlPreviewText", "BrowserUrlSeparatorText", "BrowserUrlPageText", "BrowserMenuButton" })
            this.FindControl<TextBlock>(name)!.Foreground = strongText;
    }
    private void AddEmptyPageHint(Canvas surface, WebGridLayout layout, WebThemeTokens tokens)
    {
        if (_vm is null) return;
        // The hint width is held between 220 and 320. For example, ContentWidth 1000 gives 320 and
        // ContentWidth 200 gives 220.
        var width = Math.Min(320, Math.Max(220, layout.ContentWidth - 32));
        var hint = new Border
        {
            Tag = "WebEmptyPageHint",
            Width = width,
            Padding = new Thickness(20, 16),
            Background = ParseColour(tokens.Surface),
            BorderBrush = ParseColour(tokens.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            IsHitTestVisible = false,
            Child = new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    new TextBlock { Text = _vm.CanLeaveSurface ? "Empty container slot" : "Empty web page", FontSize = 16, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = ParseColour(tokens.Foreground) },
                    new TextBlock
                    {
                        Text = _vm.CanLeaveSurface
                            ? $"Drag controls into {_vm.ActiveSurfaceDisplayName}."
                            : $"1. Drag controls from the Library onto {_vm.PageName}.\n2. Double-click a control to add event code.\n3. Check each breakpoint, then choose Run.",
                        FontSize = WebButtonHorizontalPadding,
                        TextAlignment = _vm.CanLeaveSurface ? TextAlignment.Center : TextAlignment.Left,
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = 0.68,
                        Foreground = ParseColour(tokens.Foreground),
                    },
                },
            },
        };
        // The hint is centred on the whole surface width, not the content area, and placed 116
        // from the top.
        Canvas.SetLeft(hint, (surface.Width - width) / 2);
        Canvas.SetTop(hint, 116);
        surface.Children.Add(hint);
    }
}
