using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit;

namespace Telsaren.Studio.Views;

/// <summary>
/// Colours the clickable links of a code editor like the links of rendered Markdown, from the
/// application's MarkdownLinkForeground resource for the light or dark variant.
/// </summary>
internal static class LinkTextStyleApplicator
{
    public static void Apply(TextEditor editor, bool isDark)
    {
        var variant = isDark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
        IBrush brush = isDark ? Brushes.DodgerBlue : Brushes.Blue;
        if (Application.Current?.TryFindResource("MarkdownLinkForeground", variant, out var value) == true && value is IBrush themed)
            brush = themed;
        editor.TextArea.TextView.LinkTextForegroundBrush = brush;
        editor.TextArea.TextView.LinkTextUnderline = true;
    }
}
