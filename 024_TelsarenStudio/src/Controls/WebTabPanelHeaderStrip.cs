/*
 * Wraps the given header panel in a ScrollViewer with a hidden horizontal scrollbar and puts an
 * overflow menu button in the auto-width second column. While the strip is in the visual tree,
 * each layout pass first checks whether the headers are wider than the strip, and shows or hides
 * the button when that changes. Otherwise, when the extent, viewport or bounds differ from the
 * last pass, it scrolls so the header at the selected index is inside the viewport.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Controls;

/// <summary>
/// Header strip for the web tab panel: keeps the selected header scrolled
/// into view and shows an overflow menu button when the headers do not fit.
/// </summary>
internal sealed class WebTabPanelHeaderStrip : Grid
{
    private readonly StackPanel _headers;
    private readonly int _selected;
    /// <summary>
    /// Extent, viewport and bounds from the last pass; a pass with the same values skips the scroll
    /// step.
    /// </summary>
    private (Size Extent, Size Viewport, Size Bounds) _geometry;

    internal ScrollViewer Viewport { get; }
    internal Telsaren.StdLib.Desktop.TabHeaderOverflowButton OverflowButton { get; }

    internal WebTabPanelHeaderStrip(
        StackPanel headers,
        int selected,
        IReadOnlyList<TabHeaderMenuEntry> entries,
        Action<object> select)
    {
        _headers = headers;
        _selected = selected;
        ClipToBounds = true;
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        Viewport = new ScrollViewer
        {
            Content = headers,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            BringIntoViewOnFocusChange = false,
        };
        OverflowButton = new Telsaren.StdLib.Desktop.TabHeaderOverflowButton(
            () => entries, (key, _) => select(key));
        OverflowButton.IsVisible = false;
        Grid.SetColumn(OverflowButton, 1);
        Children.Add(Viewport);
        Children.Add(OverflowButton);
        AttachedToVisualTree += (_, _) => LayoutUpdated += OnLayout;
        DetachedFromVisualTree += (_, _) => LayoutUpdated -= OnLayout;
    }

    private void OnLayout(object? sender, EventArgs e)
    {
        // The headers must exceed the strip width by more than one pixel: an extent of 300.5
        // against a width of 300 counts as fitting.
        var overflow = Viewport.Extent.Width > Bounds.Width + 1;
        if (OverflowButton.IsVisible != overflow)
        {
            OverflowButton.IsVisible = overflow;
            if (!overflow) OverflowButton.CloseMenu(true);
            // No scrolling happens in this pass, because showing or hiding the button changes the
            // width left for the viewport.
            return;
        }

        var geometry = (Viewport.Extent, Viewport.Viewport, Bounds.Size);
        if (geometry == _geometry) return;
        _geometry = geometry;
        if (_selected < 0 || _selected >= _headers.Children.Count || Viewport.Viewport.Width <= 0) return;

        var header = _headers.Children[_selected];
        if (header.TranslatePoint(default, Viewport) is not { } point) return;
        // Adding the current offset turns the viewport-relative position into a content position.
        var x = point.X + Viewport.Offset.X;
        var width = Viewport.Viewport.Width;
        var offset = Viewport.Offset.X;
        // A header that starts left of the view, or is wider than it, is aligned to the left edge.
        // One that ends past the right edge is aligned to the right edge: x 400, header width 100,
        // viewport 300 gives offset 200.
        if (header.Bounds.Width > width || x < offset) offset = x;
        else if (x + header.Bounds.Width > offset + width) offset = x + header.Bounds.Width - width;
        // The offset is clamped to the range 0 to extent minus viewport width.
        Viewport.Offset = new Vector(Math.Clamp(
            offset, 0, Math.Max(0, Viewport.Extent.Width - width)), 0);
    }
}
