/*
 * Builds an Avalonia TextBlock from a web layout control's stored values: text, font size, font
 * family, bold, italic and the multiline flag. A null or empty FontName falls back to the default
 * font family.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.ViewModels;

internal static class WebFittedLabel
{
    public static TextBlock Create(WebControlModel control)
    {
        // The size is read once and used for both FontSize and LineHeight, which is 1.5 times the
        // size: a FontSize of 12 gives a line height of 18.
        double size         = control.GetDouble("FontSize");
        string fontName     = control.GetString("FontName");
        // Multiline wraps the text with no trimming. Otherwise the text stays on one line and is
        // cut with an ellipsis.
        return new TextBlock
        {
            Text = control.GetString("Text"),
            TextWrapping = control.GetBoolean("Multiline") ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = control.GetBoolean("Multiline") ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            FontSize = size,
            FontFamily = string.IsNullOrEmpty(fontName) ? FontFamily.Default : new FontFamily(fontName),
            FontWeight = control.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = control.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal,
            LineHeight = size * 1.5,
            Padding = new Thickness(0, 8),
            VerticalAlignment = VerticalAlignment.Top,
        };
    }
}
