// Sizes of the toolbar's actions (buttons, toggles, menu and split buttons) in the primary row, written
// from their callers: the toolbar content elements and the studio's toolbar preview measure with these
// widths, and the created command-bar controls get the same widths so the partition matches the bar.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Telsaren.StdLib.Desktop;

internal static class ToolbarActionMetrics
{
    private const double IconSize = 20;
    private const double LabelFontSize = 12;
    private const double IconLabelGap = 8;
    private const double MenuMarkerWidth = 14;
    private const double SplitMenuWidth = 28;

    // Standard density (0) keeps 4 px between primary items, compact density half of that.
    internal static double GetPrimaryItemSpacing(int density) => density == 0 ? 4 : 2;

    private static double GetHorizontalPadding(int density) => density == 0 ? 8 : 4;

    internal static FontFamily ResolveLabelFontFamily(FluentTheme theme, ThemeVariant? variant)
        => theme.TryGetResource("ContentControlThemeFontFamily", variant, out var value) && value is FontFamily family
            ? family
            : FontFamily.Default;

    internal static double MeasureLabelWidth(string? text, double fontSize, FontFamily? fontFamily)
    {
        if (string.IsNullOrEmpty(text))
            return 0;
        using var layout = new TextLayout(text, new Typeface(fontFamily ?? FontFamily.Default), fontSize, null);
        return layout.WidthIncludingTrailingWhitespace;
    }

    // The icon and the label stack under each other (bottom), stand side by side (right), or the
    // label is hidden (collapsed); an item with no text or no icon shows only the other.
    internal static double GetPrimaryLayoutWidth(string? text, bool hasIcon, bool isMenu, bool isSplit,
        CommandBarDefaultLabelPosition labelPosition, int density)
    {
        var label = labelPosition == CommandBarDefaultLabelPosition.Collapsed && hasIcon
            ? 0
            : Math.Ceiling(MeasureLabelWidth(text, LabelFontSize, null)) + (isMenu ? MenuMarkerWidth : 0);
        var icon = hasIcon ? IconSize : 0;
        var content = labelPosition == CommandBarDefaultLabelPosition.Right && icon > 0 && label > 0
            ? icon + IconLabelGap + label
            : Math.Max(icon, label);
        var width = Math.Max(content, IconSize) + 2 * GetHorizontalPadding(density);
        return width + (isSplit ? SplitMenuWidth : 0);
    }

    internal static void ApplyPrimaryActionLayout(TemplatedControl action, string? text, bool hasIcon, bool isMenu,
        CommandBarDefaultLabelPosition labelPosition, int density)
    {
        var padding = GetHorizontalPadding(density);
        action.Padding = new Thickness(padding, action.Padding.Top, padding, action.Padding.Bottom);
        action.MinWidth = 0;
        action.Width = GetPrimaryLayoutWidth(text, hasIcon, isMenu, false, labelPosition, density);
    }

    // The arrow half of a split button keeps the width the primary layout reserved for it.
    internal static void ApplySplitMenuLayout(Button menuButton, int density)
    {
        menuButton.MinWidth = 0;
        menuButton.Width = SplitMenuWidth;
        menuButton.Padding = new Thickness(0);
        menuButton.VerticalAlignment = VerticalAlignment.Stretch;
        menuButton.Margin = new Thickness(GetPrimaryItemSpacing(density) / 2, 0, 0, 0);
    }
}
