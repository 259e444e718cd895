using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.StdLib;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Stand-in for the desktop RadialGauge view, which the project does not hold: it draws the
/// snapshot's track ring, the filled arc and the value text. The Studio's previews are its users.
/// </summary>
internal sealed class RadialGaugeControl : Control
{
    private RadialGaugeSnapshot _snapshot = new();

    /// <summary>Fill, track and text colours; null uses plain defaults.</summary>
    internal (Color Fill, Color Track, Color Text)? PreviewColours { get; set; }

    internal double TypographyFontSize { get; set; } = 12;

    internal FontWeight TypographyFontWeight { get; set; } = FontWeight.Normal;

    internal FontStyle TypographyFontStyle { get; set; } = FontStyle.Normal;

    internal FontFamily? TypographyFontFamily { get; set; }

    internal void Update(RadialGaugeSnapshot snapshot)
    {
        _snapshot = snapshot;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var colours = PreviewColours ?? (Colors.DodgerBlue, Colors.LightGray, Colors.Black);
        double thickness = Math.Max(1, _snapshot.Thickness);
        double radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - thickness / 2;
        if (radius <= 0)
            return;
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        context.DrawGeometry(null, new Pen(new SolidColorBrush(colours.Track), thickness), Arc(centre, radius, _snapshot.SweepAngle));
        double filled = _snapshot.SweepAngle * _snapshot.Fraction;
        if (filled > 0)
            context.DrawGeometry(null, new Pen(new SolidColorBrush(colours.Fill), thickness), Arc(centre, radius, filled));
        if (TypographyFontSize > 0)
        {
            var text = new FormattedText(_snapshot.DisplayValue, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(TypographyFontFamily ?? FontFamily.Default, TypographyFontStyle, TypographyFontWeight), TypographyFontSize,
                new SolidColorBrush(colours.Text));
            context.DrawText(text, new Point(centre.X - text.Width / 2, centre.Y - text.Height / 2));
        }
    }

    /// <summary>An arc from the snapshot's start angle (degrees, clockwise from the top).</summary>
    private StreamGeometry Arc(Point centre, double radius, double sweep)
    {
        sweep = Math.Clamp(sweep, 0, 359.9);
        Point At(double degrees)
        {
            double radians = (degrees - 90) * Math.PI / 180;
            return new Point(centre.X + radius * Math.Cos(radians), centre.Y + radius * Math.Sin(radians));
        }
        var geometry = new StreamGeometry();
        using var stream = geometry.Open();
        stream.BeginFigure(At(_snapshot.StartAngle), false);
        stream.ArcTo(At(_snapshot.StartAngle + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise);
        stream.EndFigure(false);
        return geometry;
    }
}
