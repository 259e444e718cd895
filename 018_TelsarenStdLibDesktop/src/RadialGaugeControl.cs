using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.StdLib;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The desktop RadialGauge view: it draws the snapshot's track ring, the filled arc, a needle at
/// the value, and the value and caption text, fitted as the snapshot's Fit lays them out. The
/// Studio's previews show it too.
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

    /// <summary>Whether the arc's ends are rounded.</summary>
    internal bool RoundedEnds { get; set; } = true;

    public override void Render(DrawingContext context)
    {
        var colours = PreviewColours ?? (Colors.DodgerBlue, Colors.LightGray, Colors.Black);
        var fit = _snapshot.Fit(Bounds.Width, Bounds.Height);
        if (fit.Radius <= 0)
            return;
        var centre = new Point(fit.CentreX, fit.CentreY);
        var cap = RoundedEnds ? PenLineCap.Round : PenLineCap.Flat;
        context.DrawGeometry(null, new Pen(new SolidColorBrush(colours.Track), fit.Thickness, lineCap: cap), Arc(centre, fit.Radius, _snapshot.SweepAngle));
        double filled = _snapshot.SweepAngle * _snapshot.Fraction;
        if (filled > 0)
            context.DrawGeometry(null, new Pen(new SolidColorBrush(colours.Fill), fit.Thickness, lineCap: cap), Arc(centre, fit.Radius, filled));
        // The needle points from inside the ring to the value on the arc.
        var text = new SolidColorBrush(colours.Text);
        double needle = (_snapshot.StartAngle + filled - 90) * Math.PI / 180;
        Point On(double radius) => new(centre.X + radius * Math.Cos(needle), centre.Y + radius * Math.Sin(needle));
        context.DrawLine(new Pen(text, 2, lineCap: PenLineCap.Round), On(fit.Radius * 0.55), On(fit.Radius));
        if (TypographyFontSize <= 0)
            return;
        double y = centre.Y;
        foreach (var (line, size) in new[] { (_snapshot.ShowValue ? _snapshot.DisplayValue : "", TypographyFontSize), (_snapshot.Caption, TypographyFontSize * 0.75) })
        {
            if (line.Length == 0) continue;
            var formatted = new FormattedText(line, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(TypographyFontFamily ?? FontFamily.Default, TypographyFontStyle, TypographyFontWeight), size, text)
            { MaxTextWidth = Math.Max(1, fit.TextSide), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            context.DrawText(formatted, new Point(centre.X - formatted.Width / 2, y - (y == centre.Y ? formatted.Height / 2 : 0)));
            y += formatted.Height / 2 + 2;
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
