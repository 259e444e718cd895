/*
 * Rebuilds the web page designer canvas from the view model and keeps the preview toolbar in step
 * with it. RenderSurface clears the per-render caches and lays out the page, or uses a supplied
 * candidate layout. It then draws the page background, the navigation preview, the grid guides and
 * each control, recursing through AddControlVisualTree into nested slot surfaces. Finally it grows
 * the canvas to fit and refreshes selection and toolbar state. _visuals, _surfaceLayouts and
 * _representedSurfaceBounds are keyed by control id or by SurfaceKey, and LayoutForControl reads
 * them later, so it only works after a render has filled them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using Telsaren.StdLib.Desktop;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView
{
    /// <summary>
    /// When candidate is non-null it is used as the page layout as given, and the shelf,
    /// breakpoint, theme and scale refresh at the end is skipped.
    /// </summary>
    private void RenderSurface(WebGridLayout? candidate)
    {
        if (_vm is null)
        {
            return;
        }

        // Every cache is emptied before rebuilding, so LayoutForControl can never return the
        // layout of a slot that the current render no longer draws.
        ClearDragLandingFeedback();
        Surface.Children.Clear();
        _visuals.Clear();
        _surfaceLayouts.Clear();
        _representedSurfaceBounds.Clear();
        _selectionChrome.Clear();
        _nestedSurfaceDropHighlight = null;
        EndRename();

        WebThemeTokens tokens = _vm.ThemeTokens;
        SyncBrowserChrome(tokens);
        SyncPreviewWidthEditor();
        WebNavigationResolution? resolution = _vm.AssignedNavigationResolution;
        // The navigation control is taken as the first control of the resolved navigation
        // document; with no resolution it stays null and nothing is drawn for it.
        WebControlModel? navigation = resolution?.Document.Controls[0];
        WebNavigationPreviewGeometry geometry = WebGridMetrics.NavigationGeometry(
            _vm.PreviewWidth, navigation, resolution?.NavigationFrame, _vm.Document.PageWidth);
        // This is the content top minus the 16px top margin, and it feeds the minimum surface
        // height below.
        double contentTopOffset = geometry.ContentTop - 16;
        // Without a candidate, the planned height is the preview height minus the content top and
        // a 16px margin, floored at 0; for example, 800 - 70 - 16 gives 714.
        WebGridLayout pageLayoutAtPlannedHeight = candidate ?? WebGridMetrics.ComputeLayout(
            _vm.Document.Controls, _vm.CurrentBreakpoint, geometry.ContentLeft, geometry.ContentTop,
            geometry.ContentWidth, Math.Max(0, _vm.PreviewHeight - geometry.ContentTop - 16), true);
        _surfaceLayouts[SurfaceKey(null)] = pageLayoutAtPlannedHeight;
        const double tabStrip = 50;
        // The surface is at least the preview height, but grows to fit the content plus a 50px tab
        // strip and two 32px margins; for example, content 900 with ContentTop 70 gives offset 54
        // and 900 + 54 + 50 + 64 = 1068.
        double height = Math.Max(_vm.PreviewHeight, pageLayoutAtPlannedHeight.ContentHeight + contentTopOffset + tabStrip + 32 + 32);
        Surface.Width = _vm.PreviewWidth;
        Surface.Height = height;

        // This full-surface backdrop is not hit-testable, so pointer input reaches the control
        // visuals above it.
        Rectangle pageChrome = new()
        {
            Width = Surface.Width,
            Height = Surface.Height,
            Fill = ParseColour(tokens.PageBackground),
            IsHitTestVisible = false
        };
        Surface.Children.Add(pageChrome);

        // The page area is at least content plus tab strip tall, and otherwise the surface height
        // less a 32px margin; this rectangle is also registered as the page's drop bounds.
        double interactiveHeight = Math.Max(pageLayoutAtPlannedHeight.ContentHeight + tabStrip, height - 32);
        _representedSurfaceBounds[SurfaceKey(null)] = new Rect(pageLayoutAtPlannedHeight.ContentLeft,
            pageLayoutAtPlannedHeight.ContentTop, pageLayoutAtPlannedHeight.ContentWidth, interactiveHeight);
        Rectangle page = new()
        {
            Width = pageLayoutAtPlannedHeight.ContentWidth,
            Height = interactiveHeight,
            Fill = ParseColour(tokens.PageBackground),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(page, pageLayoutAtPlannedHeight.ContentLeft);
        Canvas.SetTop(page, pageLayoutAtPlannedHeight.ContentTop);
        Surface.Children.Add(page);

        // With a navigation frame, the navigation renders as a side or drawer preview of the full
        // height; otherwise it renders as an ordinary control visual 38px high at y 16. Either way
        // it is drawn but cannot be hit on the canvas.
        if (navigation is not null)
        {
            WebGridControlRect navigationRect = new(navigation, navigation.GetPlacement(_vm.CurrentBreakpoint),
                geometry.NavigationLeft, 16, geometry.NavigationWidth, 38);
            Control navigationSurface;
            if (resolution?.NavigationFrame is not null)
            {
                navigationSurface = WebNavigationSidePreview.Create(
                    navigation, tokens, geometry.NavigationWidth, height - 32, geometry.IsDrawer);
                navigationSurface.Tag = new WebDesignerItemViewModel(navigation, _vm.CurrentBreakpoint);
                Canvas.SetLeft(navigationSurface, geometry.NavigationLeft);
                Canvas.SetTop(navigationSurface, 16);
            }
            else
            {
                navigationSurface = CreateControlVisual(
                    new WebDesignerItemViewModel(navigation, _vm.CurrentBreakpoint), navigationRect, tokens, false);
            }
            navigationSurface.IsHitTestVisible = false;
            Surface.Children.Add(navigationSurface);
        }

        // Page guides use the accent colour only while the page itself, rather than a slot, is the
        // active surface.
        AddGridGuides(Surface, pageLayoutAtPlannedHeight, interactiveHeight, tokens, _vm.ActiveSurfaceSlotId is null);

        if (_vm.Document.Controls.Count == 0)
        {
            AddEmptyPageHint(Surface, pageLayoutAtPlannedHeight, tokens);
        }

        // ToDictionary throws on duplicate ids, and the lookups below throw if a laid-out control
        // has no wrapper in AllControls.
        Dictionary<Guid, WebDesignerItemViewModel> wrappers =
            _vm.AllControls.ToDictionary(item => item.Id);
        foreach (WebGridControlRect rect in pageLayoutAtPlannedHeight.ControlRects)
        {
            AddControlVisualTree(Surface, wrappers[rect.Control.Id], rect, wrappers, tokens);
        }

        // After drawing, the surface is stretched if any visual ends lower than planned; for
        // example, a lowest visual at top 900 with height 200 needs 900 + 200 + 50 + 32 = 1182.
        if (_visuals.Count > 0)
        {
            double requiredBottom = _visuals.Values.Max(visual => Canvas.GetTop(visual) + visual.Height) + tabStrip + 32;
            if (requiredBottom > height)
            {
                Surface.Height = requiredBottom;
                pageChrome.Height = requiredBottom;
                page.Height = requiredBottom - 32;
                _representedSurfaceBounds[SurfaceKey(null)] = new Rect(pageLayoutAtPlannedHeight.ContentLeft,
                    pageLayoutAtPlannedHeight.ContentTop, pageLayoutAtPlannedHeight.ContentWidth, page.Height);
            }
        }

        // A one-pixel line at the preview height marks the viewport bottom whenever a top-level
        // control uses FillRemaining at the current breakpoint.
        if (_vm.Document.Controls.Any(control =>
                control.GetPlacement(_vm.CurrentBreakpoint).HeightMode == WebHeightMode.FillRemaining))
        {
            Rectangle viewportBottom = new()
            {
                Name = "ViewportBottomGuide",
                Width = Surface.Width,
                Height = 1,
                Fill = ParseColour(tokens.Border),
                IsHitTestVisible = false
            };
            Canvas.SetTop(viewportBottom, _vm.PreviewHeight);
            Surface.Children.Add(viewportBottom);
        }

        // Selection visuals are redrawn for both real and candidate renders, because _visuals was
        // just rebuilt.
        UpdateSelectionVisuals();
        if (candidate is not null)
        {
            return;
        }

        SyncBreakpointButtons();
        SyncThemeButtons();
        RebuildComponentShelf();
        UpdatePreviewScale();
    }

    /// <summary>
    /// The value is ignored while the editor is being written programmatically, when there is no
    /// view model, or when the editor is cleared; the decimal is truncated to int.
    /// </summary>
    private void OnPreviewWidthChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_syncingPreviewWidth || _vm is null || e.NewValue is not { } width)
        {
            return;
        }

        _vm.PreviewWidth = (int)width;
        // Writing the view model's value back makes the editor show whatever the view model
        // actually kept.
        SyncPreviewWidthEditor();
    }

    private void SyncPreviewWidthEditor()
    {
        if (_vm is null)
        {
            return;
        }

        // The flag stops the ValueChanged raised by the writes below from re-entering
        // OnPreviewWidthChanged, and finally resets it even if a write throws.
        _syncingPreviewWidth = true;
        try
        {
            NumericUpDown editor = this.FindControl<NumericUpDown>("PreviewWidthEditor")!;
            // The range is widened first so the new value is not clamped by the previous minimum
            // and maximum, then narrowed to the view model's bounds.
            editor.Minimum = 1;
            editor.Maximum = 7680;
            editor.Value = _vm.PreviewWidth;
            editor.Minimum = _vm.PreviewMinimumWidth;
            editor.Maximum = _vm.PreviewMaximumWidth;
        }
        finally
        {
            _syncingPreviewWidth = false;
        }
    }

    /// <summary>
    /// The scale starts from the zoom percentage, where 125 gives 1.25. In fit mode it is replaced
    /// by the smaller of the width and height ratios of the viewport, reduced by
    /// ComponentShelfItemWidth, to the captured frame size, capped at 1. If the viewport is not
    /// larger than that margin, the zoom scale is kept.
    /// </summary>
    private void UpdatePreviewScale()
    {
        if (_vm is null)
        {
            return;
        }

        double scale = _vm.PreviewZoom / 100d;
        if (_vm.FitPreviewToView)
        {
            Size viewport = this.FindControl<ScrollViewer>("SurfaceScroller")!.Viewport;
            double captureWidth = _vm.PreviewWidth + 2;
            // The captured height adds 66px for browser chrome when shown, otherwise a 2px border,
            // and falls back to the preview height if the surface height is not finite.
            double captureHeight = (double.IsFinite(Surface.Height) ? Surface.Height : _vm.PreviewHeight) + (_vm.ShowPageChrome ? 66 : 2);
            Border shelf = this.FindControl<Border>("ComponentShelf")!;
            if (shelf.IsVisible)
            {
                captureHeight += shelf.Bounds.Height + 8;
            }

            if (viewport.Width > ComponentShelfItemWidth && viewport.Height > ComponentShelfItemWidth)
            {
                scale = Math.Min(1, Math.Min((viewport.Width - ComponentShelfItemWidth) / captureWidth, (viewport.Height - ComponentShelfItemWidth) / captureHeight));
            }
        }

        LayoutTransformControl transform = this.FindControl<LayoutTransformControl>("PreviewTransform")!;
        // The transform is replaced only when the scale moves by more than 0.0001, which avoids a
        // relayout on every call with the same scale.
        if (transform.LayoutTransform is not ScaleTransform existing || Math.Abs(existing.ScaleX - scale) > 0.0001)
        {
            transform.LayoutTransform = new ScaleTransform(scale, scale);
        }
        this.FindControl<TextBlock>("FitPreviewScale")!.Text = $"{scale:P0}";
        // The zoom editor is disabled in fit mode because the fit computation overrides its value.
        this.FindControl<NumericUpDown>("PreviewZoomEditor")!.IsEnabled = !_vm.FitPreviewToView;
    }

    /// <summary>
    /// The page surface is keyed by Guid.Empty and each slot surface by its own slot id.
    /// </summary>
    private static Guid SurfaceKey(Guid? slotId) => slotId ?? Guid.Empty;

    /// <summary>
    /// A top-level control, or a missing view model, maps to the page layout. It throws when the
    /// containing slot was not laid out in the last render, such as a tab that is not selected.
    /// </summary>
    private WebGridLayout LayoutForControl(WebDesignerItemViewModel item)
    {
        Guid? slotId = _vm?.Document.FindContainingSurface(item.Id)?.SlotId;
        return _surfaceLayouts.TryGetValue(SurfaceKey(slotId), out WebGridLayout? layout)
            ? layout
            : throw new InvalidOperationException("The control's Web designer surface has not been laid out.");
    }

    /// <summary>
    /// This is null for top-level controls; inside a slot, capacity comes from the owner's type and
    /// its row span at the current breakpoint.
    /// </summary>
    private int? RowCapacityForControl(WebDesignerItemViewModel item)
    {
        WebControlModel? owner = _vm?.Document.FindContainingSurface(item.Id)?.Owner;
        return owner is null || _vm is null ? null : WebSlotGeometry.RowCapacity(
            owner.Type,
            owner.GetPlacement(_vm.CurrentBreakpoint).RowSpan);
    }

    /// <summary>
    /// It draws ColumnCount + 1 vertical lines, so 12 columns give 13. The last one sits exactly at
    /// the right content edge, and the two outer lines use a stronger colour mix of 0.38 against
    /// 0.18.
    /// </summary>
    private void AddGridGuides(Canvas surface, WebGridLayout layout, double height, WebThemeTokens tokens, bool isActive)
    {
        for (int boundary = 0; boundary <= layout.ColumnCount; boundary++)
        {
            double x = boundary == layout.ColumnCount
                ? layout.ContentLeft + layout.ContentWidth
                : layout.ContentLeft + WebGridMetrics.XForColumn(boundary, layout.ColumnWidth);
            bool outer = boundary == 0 || boundary == layout.ColumnCount;
            Rectangle guide = new()
            {
                Width = 1,
                Height = Math.Max(0, height),
                Fill = ParseColour(Mix(isActive ? tokens.Accent : tokens.Border,
                    tokens.PageBackground, outer ? 0.38 : 0.18)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(guide, x);
            Canvas.SetTop(guide, layout.ContentTop);
            surface.Children.Add(guide);
        }
    }

    private void AddControlVisualTree(
        Canvas surface, WebDesignerItemViewModel item, WebGridControlRect rect,
        IReadOnlyDictionary<Guid, WebDesignerItemViewModel> wrappers, WebThemeTokens tokens,
        bool ancestorsRuntimeVisible = true, double ancestorOpacity = 1)
    {
        // Runtime visibility is inherited. A hidden control is drawn with the hidden flag and
        // opacity forced to 1, while a visible one multiplies the ancestor opacity, so 0.5 × 0.8
        // gives 0.4.
        bool runtimeVisible = ancestorsRuntimeVisible && item.Visible;
        Border visual = CreateControlVisual(item, rect, tokens, !runtimeVisible);
        double effectiveOpacity = ancestorOpacity * visual.Opacity;
        visual.Opacity = runtimeVisible ? effectiveOpacity : 1;
        _visuals[item.Id] = visual;
        surface.Children.Add(visual);

        // For indexed tabs or pages, only the slot at the selected index is drawn, clamped to
        // range, so index 5 with 3 slots gives slot 2. The checked cast throws on values outside
        // int. Other kinds use the first slot.
        WebControlSlotModel? selectedSlot = item.Descriptor.SlotKind is WebControlSlotKind.IndexedTabs or WebControlSlotKind.IndexedPages
            ? rect.Control.Slots.ElementAtOrDefault(Math.Clamp(checked((int)item.GetInteger(
                item.Descriptor.SlotKind == WebControlSlotKind.IndexedPages ? "SelectedPanelIndex" : "SelectedTabIndex")),
                0, Math.Max(0, rect.Control.Slots.Count - 1)))
            : rect.Control.Slots.FirstOrDefault();
        // A control with no slots has no nested surface to lay out.
        if (selectedSlot is null)
        {
            return;
        }

        bool tabPanel = item.Descriptor.SlotKind == WebControlSlotKind.IndexedTabs;
        bool pagePanel = item.Descriptor.SlotKind == WebControlSlotKind.IndexedPages;
        bool groupCaption = !tabPanel && !pagePanel && item.Type != "ContainerControl"
            && item.GetBoolean("ShowCaption") && !string.IsNullOrEmpty(item.GetString("Caption"));
        // Tab panels inset 13 on the sides and bottom below a tab header, page panels use no
        // inset, and group boxes inset by their own side inset and by 9 or a caption height at the
        // top.
        double horizontalInset = tabPanel ? 13 : pagePanel ? 0 : WebGridMetrics.GroupBoxInset(rect.Control, rect.Placement.Breakpoint);
        double topInset = tabPanel ? TabPanelContentTopInset : pagePanel ? 0 : groupCaption ? GroupBoxCaptionContentTopInset : 9;
        double bottomInset = tabPanel ? 13 : pagePanel ? 0 : 13;
        Rect slotBounds = new(rect.X + horizontalInset, rect.Y + topInset,
            Math.Max(0, rect.Width - horizontalInset * 2), Math.Max(0, rect.Height - topInset - bottomInset));
        WebGridLayout slotLayout = WebGridMetrics.ComputeLayout(selectedSlot.Controls,
            _vm!.CurrentBreakpoint, slotBounds.X, slotBounds.Y, slotBounds.Width, slotBounds.Height, runtimeVisible);
        // The layout is registered even when empty, but the drop bounds are registered only for a
        // positive area, so zero-size slots cannot receive drops.
        _surfaceLayouts[SurfaceKey(selectedSlot.Id)] = slotLayout;
        if (slotBounds.Width > 0 && slotBounds.Height > 0)
        {
            _representedSurfaceBounds[SurfaceKey(selectedSlot.Id)] = slotBounds;
        }
        // Only the active slot shows grid guides.
        if (_vm.ActiveSurfaceSlotId == selectedSlot.Id)
        {
            AddGridGuides(surface, slotLayout, slotBounds.Height, tokens, true);
        }
        foreach (WebGridControlRect child in slotLayout.ControlRects)
        {
            // Children inherit this control's runtime visibility and effective opacity.
            AddControlVisualTree(surface, wrappers[child.Control.Id], child, wrappers, tokens, runtimeVisible, effectiveOpacity);
        }

        if (pagePanel)
        {
            // The page chips are added after the children so they stack above them on the canvas.
            AddPagePanelIndicator(surface, item, rect.X, rect.Y, rect.Width, tokens, visual.Opacity);
        }
    }

    private void AddPagePanelIndicator(
        Canvas surface, WebDesignerItemViewModel item, double x, double y, double width,
        WebThemeTokens tokens, double opacity)
    {
        // The index is clamped like the slot choice in AddControlVisualTree, so the highlighted
        // chip matches the drawn page.
        int selected = Math.Clamp(checked((int)item.GetInteger("SelectedPanelIndex")),
            0, Math.Max(0, item.Model.Slots.Count - 1));
        StackPanel chips = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 2
        };
        for (int pageIndex = 0; pageIndex < item.Model.Slots.Count; pageIndex++)
        {
            // Each iteration copies the loop variable, so each click handler captures its own page
            // index.
            int chipIndex = pageIndex;
            bool active = chipIndex == selected;
            Border chip = new()
            {
                Tag = $"WebPageChip:{chipIndex}",
                Padding = new Thickness(6, 1),
                CornerRadius = new CornerRadius(8),
                Background = ParseColour(active ? tokens.Accent : Mix(tokens.Border, tokens.PageBackground, 0.3)),
                Opacity = active ? 0.9 : 0.7,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = chipIndex.ToString(),
                    FontSize = 10,
                    Foreground = active ? Brushes.White : ParseColour(tokens.Foreground)
                }
            };
            ToolTip.SetTip(chip, $"Page {chipIndex}");
            // A left press selects that page through the view model and refocuses the surface, and
            // Handled keeps other press handlers on the route from acting on the same press.
            chip.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed)
                {
                    _vm?.SelectPagePanelPage(item, chipIndex);
                    Surface.Focus();
                    e.Handled = true;
                }
            };
            chips.Children.Add(chip);
        }

        // The strip spans the panel width less 4px, with right-aligned chips 4px below the top,
        // and follows the panel's opacity.
        Border strip = new() { Width = Math.Max(0, width - 4), Child = chips };
        Canvas.SetLeft(strip, x);
        Canvas.SetTop(strip, y + 4);
        strip.Opacity = opacity;
        surface.Children.Add(strip);
    }

    /// <summary>
    /// Theme brushes are pushed onto the named browser-frame elements; each FindControl result is
    /// dereferenced, so every listed name must exist in the view.
    /// </summary>
    private void SyncBrowserChrome(WebThemeTokens tokens)
    {
        Border browserFrame = this.FindControl<Border>("BrowserFrame")!;
        Border browserChrome = this.FindControl<Border>("BrowserChrome")!;
        Border browserTab = this.FindControl<Border>("BrowserTab")!;
        Border browserBar = this.FindControl<Border>("BrowserNavigationBar")!;
        Border browserUrl = this.FindControl<Border>("BrowserUrlBar")!;
        IBrush page = ParseColour(tokens.PageBackground);
        // The chrome tint blends the border colour into the surface colour with a 0.18 mix factor.
        IBrush chrome = ParseColour(Mix(tokens.Border, tokens.Surface, 0.18));
        IBrush surface = ParseColour(tokens.Surface);
        IBrush field = ParseColour(tokens.FieldBackground);
        IBrush border = ParseColour(tokens.Border);
        IBrush foreground = ParseColour(tokens.Foreground);

        browserFrame.Background = page;
        browserFrame.BorderBrush = border;
        browserChrome.Background = chrome;
        browserChrome.BorderBrush = border;
        browserTab.Background = surface;
        browserTab.BorderBrush = border;
        browserBar.Background = surface;
        browserUrl.Background = field;
        browserUrl.BorderBrush = border;
        foreach (string name in new[] { "BrowserBackIcon", "BrowserForwardIcon", "BrowserReloadIcon" })
        {
            this.FindControl<Avalonia.Controls.Shapes.Path>(name)!.Stroke = foreground;
        }
        foreach (string name in new[]
        {
            "BrowserTabText", "BrowserNewTabButton", "BrowserUrlPreviewText",
            "BrowserUrlSeparatorText", "BrowserUrlPageText", "BrowserMenuButton"
        })
        {
            this.FindControl<TextBlock>(name)!.Foreground = foreground;
        }
    }

    /// <summary>
    /// The hint width is content width less 32, clamped to 220–320, so 300 gives 268 and 1000 gives
    /// 320. It is centred on the surface at top 116.
    /// </summary>
    private void AddEmptyPageHint(Canvas surface, WebGridLayout layout, WebThemeTokens tokens)
    {
        if (_vm is null)
        {
            return;
        }

        double hintWidth = Math.Min(320, Math.Max(220, layout.ContentWidth - 32));
        Border border = new()
        {
            Tag = "WebEmptyPageHint",
            Width = hintWidth,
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
                    new TextBlock
                    {
                        // Inside a container slot, a short slot-specific prompt replaces the
                        // page's three-step guide.
                        Text = _vm.CanLeaveSurface ? "Empty container slot" : "Empty web page",
                        FontSize = 16,
                        FontWeight = FontWeight.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = ParseColour(tokens.Foreground)
                    },
                    new TextBlock
                    {
                        Text = _vm.CanLeaveSurface
                            ? $"Drag controls into {_vm.ActiveSurfaceDisplayName}."
                            : $"1. Drag controls from the Library onto {_vm.PageName}.\n2. Double-click a control to add event code.\n3. Check each breakpoint, then choose Run.",
                        FontSize = WebButtonHorizontalPadding,
                        Opacity = 0.68,
                        TextAlignment = _vm.CanLeaveSurface ? Avalonia.Media.TextAlignment.Center : Avalonia.Media.TextAlignment.Left,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = ParseColour(tokens.Foreground)
                    }
                }
            }
        };
        Canvas.SetLeft(border, (surface.Width - hintWidth) / 2);
        Canvas.SetTop(border, 116);
        surface.Children.Add(border);
    }
}
