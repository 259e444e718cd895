/*
 * Handles the end of a resize drag on the designer's layout grid, palette drag-and-drop onto the
 * design surface, the component shelf, and the surface and control context menus. During a resize,
 * PreviewResizeTo repositions the visuals on each pointer move without touching the view model,
 * and CompleteResizeAt recomputes once more and commits through the view model. Both read drag
 * state that must be set before the drag starts: _resizing, _dragItem, _resizeStartPlacement,
 * _resizeEdge and _resizeStartPlacements. ResizedPlacement snaps the pointer to a cell for the
 * dragged control, and ResizedPlacements turns that result into deltas applied to each start
 * placement through ResizePlacementByDelta. Palette drops resolve the deepest nested surface under
 * the pointer and add a control at the snapped cell, while Timer and AudioPlayer drops are added
 * as components shown on the shelf.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView
{
    /// <summary>
    /// Runs on each pointer move of a resize. Placements are always derived from the start
    /// placements and the current point, never from the previous preview, so repeated moves do not
    /// compound.
    /// </summary>
    private void PreviewResizeTo(Point current)
    {
        if (!_resizing || _vm is null || _dragItem is null) return;
        var grid = LayoutForControl(_dragItem);
        var placements = ResizedPlacements(
            grid, current, _resizeStartPlacement, _resizeEdge, _resizeStartPlacements,
            RowCapacityForControl(_dragItem));
        // A preview grid built with the new placements, so the rectangles below are measured
        // against the resized layout rather than the committed one.
        var preview = WebGridMetrics.WithPlacements(grid, placements);
        foreach (var control in _vm.SelectedControls)
        {
            // Selected controls with no visual, or with no entry in the resized placements, are
            // left where they are.
            if (!_visuals.TryGetValue(control.Id, out var visual) || !placements.TryGetValue(control.Id, out var placement)) continue;
            var rect = StretchForPlacement(preview, control, placement);
            Canvas.SetLeft(visual, rect.X);
            Canvas.SetTop(visual, rect.Y);
            visual.Width = rect.Width;
            visual.Height = rect.Height;
        }
        if (_showDragMeasurements)
        {
            var resized = _vm.SelectedControls.Where(item => placements.ContainsKey(item.Id)).ToList();
            // The two lists are built from the same filtered sequence, so each control lines up
            // with its placement by index.
            UpdatePlacementLandingFeedback(grid, resized, resized.Select(item => placements[item.Id]).ToList());
        }
        else ClearDragLandingFeedback();
        // Records that a preview happened. CompleteResizeAt commits only when this is set.
        _dragMoved = true;
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Drag state is cleared before committing, so a second call returns at the guard. The final
    /// placements are recomputed from the release point rather than taken from the last preview.
    /// </summary>
    private void CompleteResizeAt(Point current)
    {
        if (!_resizing || _vm is null || _dragItem is null) return;
        var resizingItem = _dragItem;
        _resizing = false;
        _dragItem = null;
        ClearDragLandingFeedback();
        // A press and release on a handle with no pointer move commits nothing.
        if (_dragMoved)
        {
            var grid = LayoutForControl(resizingItem);
            var placements = ResizedPlacements(
                grid, current, _resizeStartPlacement, _resizeEdge, _resizeStartPlacements,
                RowCapacityForControl(resizingItem));
            _vm.ResizeSelectedPlacements(placements, true);
            QueueSurfaceRebuild();
        }
        // Reset whether or not anything was committed.
        _resizeStartPlacements = [];
    }

    /// <summary>
    /// Compute the placements for a resize drag. <see cref="ResizedPlacement"/>
    /// derives the dragged control's new tracks; every selected control is then
    /// adjusted by the same row/column and span deltas on the dragged edge
    /// (clamped to the grid and, when given, to the row capacity).
    /// </summary>
    private static Dictionary<Guid, WebControlPlacement> ResizedPlacements(
        WebGridLayout layout,
        Point current,
        WebControlPlacement source,
        ResizeEdge edge,
        IReadOnlyDictionary<Guid, WebControlPlacement> originals,
        int? rowCapacity = null)
    {
        var resized = ResizedPlacement(layout, current, source, edge);
        // Deltas of the dragged control. Example: Right edge, column 2, span 3, pointer snapped to
        // column 6 gives span 5, so columnSpanDelta is 2. Another selected control at column 0
        // with span 2 then gets span 4.
        var rowDelta = resized.Row - source.Row;
        var columnDelta = resized.Column - source.Column;
        var rowSpanDelta = resized.RowSpan - source.RowSpan;
        var columnSpanDelta = resized.ColumnSpan - source.ColumnSpan;
        // Keeps each original key. When a row capacity is given, the clamp is applied after the
        // delta.
        return originals.ToDictionary(
            entry => entry.Key,
            entry => rowCapacity is { } capacity
                ? WebLayoutCollisionResolver.ClampToRowCapacity(
                    ResizePlacementByDelta(layout, entry.Value, edge, rowDelta, columnDelta, rowSpanDelta, columnSpanDelta),
                    capacity)
                : ResizePlacementByDelta(layout, entry.Value, edge, rowDelta, columnDelta, rowSpanDelta, columnSpanDelta));
    }

    /// <summary>
    /// Applies the dragged control's deltas to another placement. The edge picks which values move:
    /// left and top edges shift the start and keep the far side fixed, while right and bottom edges
    /// change only the span.
    /// </summary>
    private static WebControlPlacement ResizePlacementByDelta(
        WebGridLayout layout,
        WebControlPlacement original,
        ResizeEdge edge,
        int rowDelta,
        int columnDelta,
        int rowSpanDelta,
        int columnSpanDelta)
    {
        var row = original.Row;
        var column = original.Column;
        var rowSpan = original.RowSpan;
        var columnSpan = original.ColumnSpan;

        // The horizontal and vertical branches are independent. A corner edge falls into one of
        // each, and pure Left, Right, Top or Bottom edges leave the other axis unchanged.
        if (edge is ResizeEdge.TopLeft or ResizeEdge.BottomLeft or ResizeEdge.Left)
        {
            var right = original.Column + original.ColumnSpan - 1;
            // Example: column 3, span 2 gives right 4. A columnDelta of -5 clamps the column to 0,
            // so the span becomes 5. Clamping to right keeps the span at least 1.
            column = Math.Clamp(original.Column + columnDelta, 0, right);
            columnSpan = right - column + 1;
        }
        else if (edge is ResizeEdge.TopRight or ResizeEdge.Right or ResizeEdge.BottomRight)
        {
            // The span stays between 1 and the columns left of the grid's edge. With ColumnCount
            // 12 and column 10, at most 2.
            columnSpan = Math.Clamp(original.ColumnSpan + columnSpanDelta, 1, layout.ColumnCount - original.Column);
        }

        if (edge is ResizeEdge.Top or ResizeEdge.TopLeft or ResizeEdge.TopRight)
        {
            var bottom = original.Row + original.RowSpan - 1;
            row = Math.Clamp(original.Row + rowDelta, 0, bottom);
            rowSpan = bottom - row + 1;
        }
        else if (edge is ResizeEdge.Bottom or ResizeEdge.BottomLeft or ResizeEdge.BottomRight)
        {
            // Only a lower bound applies here. Any row limit comes from the capacity clamp in
            // ResizedPlacements.
            rowSpan = Math.Max(1, original.RowSpan + rowSpanDelta);
        }

        return new WebControlPlacement(original.Breakpoint, row, column, columnSpan, rowSpan, original.HeightMode);
    }

    /// <summary>
    /// Derives the dragged control's new placement directly from the cell under the pointer, rather
    /// than from deltas.
    /// </summary>
    private static WebControlPlacement ResizedPlacement(WebGridLayout layout, Point current, WebControlPlacement original, ResizeEdge edge)
    {
        var (snappedRow, snappedColumn) = WebGridMetrics.SnapToCell(layout, current.X, current.Y);
        var row = original.Row;
        var column = original.Column;
        var rowSpan = original.RowSpan;
        var columnSpan = original.ColumnSpan;
        var originalRight = original.Column + original.ColumnSpan - 1;
        var originalBottom = original.Row + original.RowSpan - 1;

        if (edge is ResizeEdge.TopLeft or ResizeEdge.BottomLeft or ResizeEdge.Left)
        {
            // Example: column 2, span 3 gives originalRight 4. Snapping to column 6 clamps to 4,
            // leaving a span of 1 instead of inverting the control.
            column = Math.Clamp(snappedColumn, 0, originalRight);
            columnSpan = originalRight - column + 1;
        }
        else if (edge is ResizeEdge.TopRight or ResizeEdge.Right or ResizeEdge.BottomRight)
        {
            // Limited to between the control's own column and the last grid column, so the span is
            // 1 through the columns remaining.
            var right = Math.Clamp(snappedColumn, original.Column, layout.ColumnCount - 1);
            columnSpan = right - original.Column + 1;
        }

        if (edge is ResizeEdge.Top or ResizeEdge.TopLeft or ResizeEdge.TopRight)
        {
            row = Math.Clamp(snappedRow, 0, originalBottom);
            rowSpan = originalBottom - row + 1;
        }
        else if (edge is ResizeEdge.Bottom or ResizeEdge.BottomLeft or ResizeEdge.BottomRight)
        {
            // Snapping above the control's top row leaves a span of 1.
            var bottom = Math.Max(original.Row, snappedRow);
            rowSpan = bottom - original.Row + 1;
        }

        return new WebControlPlacement(original.Breakpoint, row, column, columnSpan, rowSpan, original.HeightMode);
    }

    /// <summary>
    /// Looks up the brush for the resolved theme variant. A missing resource, or one that is not a
    /// brush, yields the fallback.
    /// </summary>
    private IBrush GetStudioBrush(string key, IBrush fallback)
    {
        var variant = ResolveStudioThemeVariant();
        return TryFindResource(key, variant, out var resource) && resource as IBrush is { } brush
            ? brush
            : fallback;
    }

    /// <summary>
    /// Order of preference: this control's actual variant when it is Light or Dark, then an
    /// explicit application request, then the application's actual variant. Anything else,
    /// including no Application, ends as Light.
    /// </summary>
    private ThemeVariant ResolveStudioThemeVariant()
    {
        if (ActualThemeVariant == ThemeVariant.Light || ActualThemeVariant == ThemeVariant.Dark)
            return ActualThemeVariant;
        var application = Application.Current;
        if (application?.RequestedThemeVariant == ThemeVariant.Light || application?.RequestedThemeVariant == ThemeVariant.Dark)
            return application.RequestedThemeVariant;
        return application?.ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    private static WebGridControlRect StretchForPlacement(WebGridLayout layout, WebDesignerItemViewModel item, WebControlPlacement placement)
    {
        // When the layout holds this control at a different placement, only its entry is
        // substituted, so row heights reflect the placement being drawn.
        if (layout.ControlRects.Any(rect => rect.Control.Id == item.Id && rect.Placement != placement))
            layout = WebGridMetrics.WithPlacements(layout, new Dictionary<Guid, WebControlPlacement> { [item.Id] = placement });

        var x = layout.ContentLeft + WebGridMetrics.XForColumn(placement.Column, layout.ColumnWidth);
        var width = WebGridMetrics.WidthForSpan(placement.ColumnSpan, layout.ColumnWidth);
        return new WebGridControlRect(item.Model, placement, x, layout.ContentTop + layout.HeightLayout.Top(placement.Row),
            width, layout.HeightLayout.Height(placement.Row, placement.RowSpan, placement.HeightMode));
    }

    /// <summary>
    /// Accepts a drag only when its data carries the control-type format and parses to a component
    /// type or a type the view model can place.
    /// </summary>
    private void OnSurfaceDragOver(object? sender, DragEventArgs e)
    {
        var raw = e.DataTransfer.TryGetValue(ControlTypeDragFormat);
        // Parses an empty string when the data is missing. The empty check on raw right after
        // still rejects it.
        var type = ParseControlTypeTag(raw ?? "");
        if (string.IsNullOrEmpty(raw) || !IsPaletteDropType(type))
        {
            e.DragEffects = DragDropEffects.None;
            HideNestedSurfaceDropHighlight();
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        // Component types get a Copy effect but no surface highlight, since the drop handler adds
        // them without using a grid position.
        if (type.Equals("Timer", StringComparison.OrdinalIgnoreCase) || type == "AudioPlayer") { HideNestedSurfaceDropHighlight(); return; }
        var target = ResolvePaletteDropTarget(e.GetPosition(Surface));
        // Only nested slots are highlighted. When the target is the root surface, any earlier
        // highlight is hidden.
        if (target.SlotId is { } slotId) ShowNestedSurfaceDropHighlight(target.Bounds);
        else HideNestedSurfaceDropHighlight();
    }

    private void OnSurfaceDragLeave(object? sender, DragEventArgs e) => HideNestedSurfaceDropHighlight();

    private void OnSurfaceDrop(object? sender, DragEventArgs e)
    {
        // Hidden first so the highlight clears even on the early returns below.
        HideNestedSurfaceDropHighlight();
        if (_vm is null) return;
        var raw = e.DataTransfer.TryGetValue(ControlTypeDragFormat);
        if (string.IsNullOrEmpty(raw)) return;
        var type = ParseControlTypeTag(raw);
        if (!IsPaletteDropType(type)) return;

        if (type.Equals("Timer", StringComparison.OrdinalIgnoreCase) || type == "AudioPlayer")
        {
            if (_vm.AddComponent(type)) e.Handled = true;
            return;
        }

        var canvas = Surface;
        var target = ResolvePaletteDropTarget(e.GetPosition(canvas));
        // Snaps against the target surface's own layout, not the root grid.
        var (row, column) = WebGridMetrics.SnapToCell(target.Layout, e.GetPosition(canvas).X, e.GetPosition(canvas).Y);
        // The view model is pointed at the target surface before AddControlAt is called. The root
        // surface is passed as null.
        _vm.NavigateToSurface(target.SlotId);
        if (_vm.AddControlAt(type, row, column)) e.Handled = true;
    }

    /// <summary>
    /// Component types are accepted without asking the view model. Other types are rejected when
    /// there is no view model.
    /// </summary>
    private bool IsPaletteDropType(string type) =>
        type.Equals("Timer", StringComparison.OrdinalIgnoreCase) || type == "AudioPlayer" || _vm?.CanPlaceControl(type) == true;

    /// <summary>
    /// Visually indicate which component is selected in the shelf.
    /// </summary>
    private void UpdateComponentShelfSelection()
    {
        if (_vm is null) return;
        var panel = this.FindControl<WrapPanel>("ComponentShelfPanel");
        if (panel is null) return;

        var tokens = _vm.ThemeTokens;
        var accent = ParseColour(tokens.Accent);

        // Updates the existing items in place instead of rebuilding. Children not tagged with a
        // component view model are skipped.
        foreach (var child in panel.Children.OfType<Border>())
        {
            if (child.Tag is not WebComponentItemViewModel item) continue;
            child.BorderBrush = item.IsSelected ? accent : Brushes.Transparent;
            child.ContextMenu = CreateComponentContextMenu(item);
        }
    }

    private void RebuildComponentShelf()
    {
        if (_vm is null) return;
        var shelf = this.FindControl<Border>("ComponentShelf");
        var panel = this.FindControl<WrapPanel>("ComponentShelfPanel");
        if (shelf is null || panel is null) return;

        // Cleared before the empty check, so an empty component list leaves no stale items behind.
        panel.Children.Clear();
        shelf.IsVisible = _vm.Components.Count > 0;
        if (_vm.Components.Count == 0) return;

        var tokens = _vm.ThemeTokens;
        // Matches the preview width so the shelf lines up with the page preview.
        shelf.Width = _vm.PreviewWidth;
        shelf.Background = ParseColour(tokens.Surface);
        shelf.BorderBrush = ParseColour(tokens.Border);
        shelf.BorderThickness = new Thickness(1);

        foreach (var timer in _vm.Components)
        {
            var item = CreateComponentShelfItem(timer, tokens);
            panel.Children.Add(item);
        }
    }

    /// <summary>
    /// The Tag holds the component view model. The pointer, double-tap and selection-refresh code
    /// all read it back from there.
    /// </summary>
    private Border CreateComponentShelfItem(WebComponentItemViewModel timer, WebThemeTokens tokens)
    {
        var nameLabel = new TextBlock
        {
            Text = timer.Name,
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = ParseColour(tokens.Foreground),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            MaxWidth = ComponentShelfItemWidth - 8,
        };

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { CreateComponentShelfIcon(tokens, timer.Type), nameLabel },
        };

        var border = new Border
        {
            Width = ComponentShelfItemWidth,
            Height = ComponentShelfItemHeight,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(2),
            Padding = new Thickness(4),
            BorderThickness = new Thickness(2),
            BorderBrush = timer.IsSelected ? ParseColour(tokens.Accent) : Brushes.Transparent,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            Tag = timer,
            Child = stack,
            ContextMenu = CreateComponentContextMenu(timer),
        };

        border.PointerPressed += OnComponentShelfItemPointerPressed;
        border.DoubleTapped += OnComponentShelfItemDoubleTapped;

        return border;
    }

    /// <summary>
    /// Uses the library icon for the resolved theme when one exists. Otherwise it shows the first
    /// character of the type name.
    /// </summary>
    private Control CreateComponentShelfIcon(WebThemeTokens tokens, string type)
    {
        var icon = Telsaren.Studio.Services.ControlLibraryIconProvider.TryGetIcon(type, ResolveStudioThemeVariant());
        if (icon is not null)
            return new Image { Source = icon, Width = 24, Height = 24, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        return new TextBlock
        {
            Text = type[0..1],
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ParseColour(tokens.Foreground),
        };
    }

    internal ContextMenu CreateComponentContextMenu(WebComponentItemViewModel timer) =>
        WebDesignerContextMenuFactory.CreateComponentMenu(this, _vm, timer, null);

    /// <summary>
    /// Only a left-button press selects. Marking it handled stops the press from routing on to
    /// parent handlers.
    /// </summary>
    private void OnComponentShelfItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || sender is not Border border || border.Tag is not WebComponentItemViewModel timer)
            return;
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        _vm.SelectComponent(timer);
        e.Handled = true;
    }

    private async void OnComponentShelfItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm is null || sender is not Border border || border.Tag is not WebComponentItemViewModel timer)
            return;

        await WebControlEventActivation.HandleComponentDoubleClickAsync(this, _vm, timer);
    }

    /// <summary>
    /// Among surface bounds containing the point, entries keyed by Guid.Empty are skipped, and
    /// those without a layout are passed over. The deepest by surface path wins. Example: a point
    /// inside a slot that itself sits inside another slot matches both, and the inner one has the
    /// longer path.
    /// </summary>
    private PaletteDropTarget ResolvePaletteDropTarget(Point position)
    {
        if (_vm is null) throw new InvalidOperationException("The Web designer does not have a view model.");
        var nested = _representedSurfaceBounds
            .Where(pair => pair.Key != Guid.Empty && pair.Value.Contains(position))
            .Select(pair => new { SlotId = pair.Key, Bounds = pair.Value, Depth = _vm.Document.SurfacePath(pair.Key).Count })
            .OrderByDescending(candidate => candidate.Depth)
            .FirstOrDefault(candidate => _surfaceLayouts.ContainsKey(candidate.SlotId));
        if (nested is not null)
            return new PaletteDropTarget(nested.SlotId, _surfaceLayouts[nested.SlotId], nested.Bounds);
        // Falls back to the root surface. Both dictionaries must hold the root key here, or the
        // indexer throws.
        var rootKey = SurfaceKey(null);
        return new PaletteDropTarget(null, _surfaceLayouts[rootKey], _representedSurfaceBounds[rootKey]);
    }

    private void ShowNestedSurfaceDropHighlight(Rect bounds)
    {
        // Created once and reused. Not hit-testable, so it never intercepts the drop, and its
        // ZIndex keeps it above the control visuals.
        if (_nestedSurfaceDropHighlight is null)
        {
            _nestedSurfaceDropHighlight = new Border
            {
                Tag = NestedSurfaceDropHighlightTag,
                BorderBrush = GetStudioBrush("DesignerSelectionBorder", Brushes.Blue),
                BorderThickness = new Thickness(2),
                Background = GetStudioBrush("DesignerSelectionFill", new SolidColorBrush(Color.FromArgb(20, 0, 120, 255), 1)),
                IsHitTestVisible = false,
                ZIndex = 1000,
            };
            Surface.Children.Add(_nestedSurfaceDropHighlight);
        }
        _nestedSurfaceDropHighlight.Width = bounds.Width;
        _nestedSurfaceDropHighlight.Height = bounds.Height;
        Canvas.SetLeft(_nestedSurfaceDropHighlight, bounds.X);
        Canvas.SetTop(_nestedSurfaceDropHighlight, bounds.Y);
        _nestedSurfaceDropHighlight.IsVisible = true;
    }

    private void HideNestedSurfaceDropHighlight()
    {
        if (_nestedSurfaceDropHighlight is not null)
            _nestedSurfaceDropHighlight.IsVisible = false;
    }

    /// <summary>
    /// Examples: "component:Timer" gives "Timer", "Button|extra" gives "Button", and a tag without
    /// '|' is returned whole. The prefix match ignores case.
    /// </summary>
    private static string ParseControlTypeTag(string tag)
    {
        if (tag.StartsWith("component:", StringComparison.OrdinalIgnoreCase))
            return tag.Substring("component:".Length);

        var dividerIndex = tag.IndexOf('|');
        return dividerIndex < 0 ? tag : tag.Substring(0, dividerIndex);
    }

    private async void HandleControlDoubleActivation(WebDesignerItemViewModel item)
    {
        if (_vm is null) return;
        await WebControlEventActivation.HandleControlDoubleClickAsync(this, _vm, item);
    }

    private void OnSurfaceContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        ShowSurfaceContextMenu(e);
    }

    /// <summary>
    /// An empty menu is not opened and the event stays unhandled, so other handlers can still
    /// respond.
    /// </summary>
    private void ShowSurfaceContextMenu(ContextRequestedEventArgs e)
    {
        if (_vm is null) return;

        var menu = CreateSurfaceContextMenu();
        if (menu.Items.Count == 0)
        {
            return;
        }

        menu.Open(this);
        e.Handled = true;
    }

    /// <summary>
    /// Without a view model this returns an empty menu, which ShowSurfaceContextMenu then declines
    /// to open.
    /// </summary>
    internal ContextMenu CreateSurfaceContextMenu() =>
        _vm is null ? new ContextMenu() : WebDesignerContextMenuFactory.CreateSurfaceMenu(this, _vm);

    /// <summary>
    /// Unlike the surface menu, this one is opened without checking for items.
    /// </summary>
    private void ShowControlContextMenu(WebDesignerItemViewModel item, ContextRequestedEventArgs e)
    {
        if (_vm is null) return;

        var menu = CreateControlContextMenu(item);
        menu.Open(this);
        e.Handled = true;
    }
}
