using System.Collections.Generic;
using Avalonia.Media;
using ColorTextBlock.Avalonia;

namespace Telsaren.Studio.Views;

/// <summary>
/// Gives the links of rendered Markdown the theme's link colours. The renderer builds its links
/// with fixed colours, so a viewer applies these after each render and theme change.
/// </summary>
internal static class MarkdownLinkTheme
{
    public static void Apply(IEnumerable<CTextBlock> textBlocks, IBrush foreground, IBrush hoverForeground)
    {
        foreach (var textBlock in textBlocks)
            Apply(textBlock.Content, foreground, hoverForeground);
    }

    private static void Apply(IEnumerable<CInline> inlines, IBrush foreground, IBrush hoverForeground)
    {
        foreach (var inline in inlines)
        {
            if (inline is CHyperlink link)
            {
                link.Foreground = foreground;
                link.HoverForeground = hoverForeground;
            }
            if (inline is CSpan span)
                Apply(span.Content, foreground, hoverForeground);
        }
    }
}
