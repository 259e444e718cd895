using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.StdLib;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Stand-in for the desktop MeterBar view, which the project does not hold: it draws the
/// snapshot's track, the filled fraction and the value text. The Studio's previews are its users.
/// </summary>
internal sealed class MeterBarControl : Control
{
    private MeterBarSnapshot _snapshot = new();

    /// <summary>Fill, track and text colours; null uses the snapshot's own or plain defaults.</summary>
    internal (Color Fill, Color Track, Color Text)? PreviewColours { get; set; }

    internal double TypographyFontSize { get; set; } = 12;

    internal FontWeight TypographyFontWeight { get; set; } = FontWeight.Normal;

    internal FontStyle TypographyFontStyle { get; set; } = FontStyle.Normal;

    internal FontFamily? TypographyFontFamily { get; set; }

    internal void Update(MeterBarSnapshot snapshot)
    {
        _snapshot = snapshot;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var colours = PreviewColours ?? (Colors.DodgerBlue, Colors.LightGray, Colors.Black);
        double thickness = Math.Min(Bounds.Height, Math.Max(1, _snapshot.Thickness));
        double top = (Bounds.Height - thickness) / 2;
        context.FillRectangle(new SolidColorBrush(colours.Track), new Rect(0, top, Bounds.Width, thickness));
        context.FillRectangle(new SolidColorBrush(colours.Fill), new Rect(0, top, Bounds.Width * _snapshot.Fraction, thickness));
        if (_snapshot.ShowValue && TypographyFontSize > 0)
        {
            var text = new FormattedText(_snapshot.DisplayValue, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(TypographyFontFamily ?? FontFamily.Default, TypographyFontStyle, TypographyFontWeight), TypographyFontSize,
                new SolidColorBrush(colours.Text));
            context.DrawText(text, new Point(Math.Max(0, Bounds.Width - text.Width), Math.Max(0, top - text.Height)));
        }
    }
}
