using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telsaren.Runtime.UI;

/// <summary>
/// Draws the checkbox of a GitHub task-list item: a gray rounded box; when checked it fills
/// gray with a white check. The aim is one consistent, fixed-size marker across platforms —
/// never the native platform checkbox glyph.
/// </summary>
internal sealed class MarkdownTaskListMarker : Control
{
    private static readonly SolidColorBrush CheckedFillBrush = new(Color.FromRgb(0xC7, 0xC7, 0xC7));
    private static readonly SolidColorBrush UncheckedBorderBrush = new(Color.FromRgb(0x9C, 0xA3, 0xAF));
    private static readonly SolidColorBrush CheckBrush = new(Colors.White);

    /// <summary>Edge length, in device-independent pixels, of the marker's checkbox.</summary>
    public double BoxSize { get; init; } = 16;

    public bool IsChecked { get; init; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unset (NaN) or non-positive Height falls back to BoxSize, and the result is never
        // shorter than BoxSize, so the box always fits the row.
        double height = double.IsNaN(Height) || Height <= 0 ? BoxSize : Height;
        double width = double.IsNaN(Width) || Width <= 0 ? BoxSize : Width;
        return new Size(width, Math.Max(BoxSize, height));
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Center the fixed-size checkbox within the item's row height.
        double box = Math.Min(BoxSize, Math.Min(Bounds.Width, Bounds.Height));
        // Before layout, or when collapsed to zero size, there is nothing to draw.
        if (box <= 0)
        {
            return;
        }

        double left = (Bounds.Width - box) / 2;
        double top = (Bounds.Height - box) / 2;
        var rect = new Rect(left, top, box, box);
        // Corner radius and border width scale with the box but keep 2 and 1 pixel floors; a
        // 16-pixel box gets corner 2.4 and border 1.28.
        double corner = Math.Max(2, box * 0.15);
        var border = new Pen(UncheckedBorderBrush, Math.Max(1, box * 0.08));
        context.DrawRectangle(IsChecked ? CheckedFillBrush : null, border, rect, corner, corner);

        if (!IsChecked)
        {
            return;
        }

        // Check points are fractions of the box, so the tick scales with it; at 16 pixels the
        // stroke is 2.08 and the points are (4.32, 8.64), (6.88, 11.2) and (12.16, 5.12) from the
        // box corner.
        var check = new Pen(CheckBrush, Math.Max(2, box * 0.13), lineCap: PenLineCap.Square);
        var a = new Point(left + box * 0.27, top + box * 0.54);
        var b = new Point(left + box * 0.43, top + box * 0.70);
        var c = new Point(left + box * 0.76, top + box * 0.32);
        context.DrawLine(check, a, b);
        context.DrawLine(check, b, c);
    }
}
