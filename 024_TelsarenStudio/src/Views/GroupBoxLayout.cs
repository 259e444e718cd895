using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telsaren.Studio.Views;

/// <summary>
/// Where a group box's outline and content start, from its caption: the outline runs through the
/// middle of the caption line, and the content starts below the caption (or 10 in, with no
/// caption), 10 in from the other sides.
/// </summary>
internal sealed record GroupBoxLayoutMetrics(double CaptionHeight, double OutlineTopOffset, double ContentTopPadding);

internal static class GroupBoxLayout
{
    private const double Inset = 10;

    internal static GroupBoxLayoutMetrics Calculate(
        string caption, bool showCaption, double fontSize, FontFamily fontFamily, FontStyle fontStyle, FontWeight fontWeight) =>
        Calculate(new TextBlock
        {
            Text = caption,
            FontSize = fontSize,
            FontFamily = fontFamily,
            FontStyle = fontStyle,
            FontWeight = fontWeight
        }, showCaption);

    /// <summary>Measures the caption as it is styled; a hidden caption takes no room.</summary>
    internal static GroupBoxLayoutMetrics Calculate(TextBlock captionPanel, bool showCaption)
    {
        if (!showCaption) return new GroupBoxLayoutMetrics(0, 0, Inset);
        captionPanel.Measure(Size.Infinity);
        var height = Math.Ceiling(captionPanel.DesiredSize.Height);
        return new GroupBoxLayoutMetrics(height, height / 2, Math.Max(Inset, height + 2));
    }

    /// <summary>The content's margin inside the group box, moved in by the border's extra width.</summary>
    internal static Thickness CreateContentMargin(GroupBoxLayoutMetrics metrics, double gap) =>
        new(Inset + gap, metrics.ContentTopPadding + gap, Inset + gap, Inset + gap);
}
