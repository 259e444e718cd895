using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Stand-in for the desktop Separator view, which the project does not hold: a one-pixel line
/// across the middle of its bounds. The Studio's theme preview is its only user.
/// </summary>
internal sealed class SeparatorControl : Control
{
    public override void Render(DrawingContext context)
    {
        double y = Math.Round(Bounds.Height / 2) + 0.5;
        context.DrawLine(new Pen(Brushes.Gray, 1), new Point(0, y), new Point(Bounds.Width, y));
    }
}
