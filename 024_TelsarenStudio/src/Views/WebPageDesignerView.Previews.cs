using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using global::Markdown.Avalonia;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using static Telsaren.StdLib.InputMaskGrammar;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    /// <summary>
    /// Draws the chart as a rounded, clipped box that layers the optional backdrop image under a
    /// centred chart-type icon and caption. Pie and Doughnut share the pie icon, and any unlisted
    /// type, including an empty one, falls back to the bar icon. The caption spells out the
    /// compound bar names and otherwise appends " Chart", so "Line" becomes "Line Chart".
    /// </summary>
    private Control CreateChartPreview(WebDesignerItemViewModel item, WebThemeTokens tokens)
    {
        var type = item.GetString("Type");
        var iconName = type switch
        {
            "Line" => "ChartLine",
            "Pie" or "Doughnut" => "ChartPie",
            "Scatter" => "ChartScatter",
            "StackedBar" or "StackedHorizontalBar" => "ChartStackedBar",
            _ => "ChartBar",
        };
        var label = type switch
        {
            "HorizontalBar" => "Horizontal Bar Chart",
            "StackedBar" => "Stacked Bar Chart",
            "StackedHorizontalBar" => "Stacked Horizontal Bar Chart",
            _ => $"{type} Chart",
        };
        var foreground = ParseColour(tokens.Foreground);
        var content = new Grid();
        // With showMissingState off, an absent or unreadable backdrop leaves an empty transparent
        // layer rather than a red missing-image frame, so the alternative text passed here is
        // never shown.
        content.Children.Add(CreateImagePreview(item.GetString("BackdropAssetName"), item.GetString("BackdropStretch"), "", tokens, showMissingState: false));
        content.Children.Add(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Children =
            {
                new Viewbox
                {
                    Width = DesignerPreviewIconSize,
                    Height = DesignerPreviewIconSize,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.Both,
                    IsHitTestVisible = false,
                    Child = UiIconFactory.CreateChartTypeIcon(iconName, foreground),
                },
                new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    FontStyle = FontStyle.Italic,
                    Foreground = foreground,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        });
        var backgroundDescriptor = WebControlDescriptors.Property(item.Type, "BackgroundColour");
        // When the descriptor asks for the theme background while unset and the item has no
        // explicit value, the theme Surface is used; otherwise the stored string is used, even if
        // it is empty.
        var background = backgroundDescriptor?.UsesThemeBackgroundWhenUnset == true && !item.Model.HasExplicitProperty(backgroundDescriptor.Name)
            ? tokens.Surface
            : item.GetString("BackgroundColour");
        // A background string that ParseColourValue cannot read falls back to the Surface brush,
        // so the box is never left without a fill.
        return new Border
        {
            Background = ParseColourValue(background) is { } explicitColour
                ? new SolidColorBrush(explicitColour)
                : ParseColour(tokens.Surface),
            BorderBrush = ParseColour(tokens.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Child = content,
        };
    }

    /// <summary>
    /// A dashed outline, 4 units on and 3 off, with a transparent fill. Hit testing is off, so
    /// pointer input passes through to whatever lies beneath it.
    /// </summary>
    private static Rectangle CreateEmptyControlOutline(WebThemeTokens tokens) => new()
    {
        Stroke = ParseColour(tokens.Border),
        StrokeThickness = 1,
        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 },
        Fill = Brushes.Transparent,
        IsHitTestVisible = false,
    };

    private static Control CreateEmptyImageViewerPlaceholder(WebThemeTokens tokens)
    {
        var foreground = ParseColour(tokens.Foreground);
        return new Border
        {
            Background = ParseColour(tokens.Surface),
            BorderBrush = ParseColour(tokens.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4,
                Children =
                {
                    new Viewbox
                    {
                        Width = DesignerPreviewIconSize,
                        Height = DesignerPreviewIconSize,
                        Stretch = Stretch.Uniform,
                        StretchDirection = StretchDirection.Both,
                        IsHitTestVisible = false,
                        Child = UiIconFactory.CreateImageTypeIcon(foreground),
                    },
                    new TextBlock
                    {
                        Text = "ImageViewer",
                        FontSize = 11,
                        FontStyle = FontStyle.Italic,
                        Foreground = foreground,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
    }

    /// <summary>
    /// Returns an empty transparent border for a blank asset name. Otherwise it renders the best
    /// variant of the named asset, or a frame that signals the image is missing.
    /// </summary>
    private Control CreateImagePreview(string assetName, string stretch, string alternativeText, WebThemeTokens tokens, bool showMissingState = true)
    {
        if (string.IsNullOrWhiteSpace(assetName))
            return new Border { Background = Brushes.Transparent };
        // Variants are ranked with SVG paths first, because OrderByDescending puts true before
        // false, and then by how far their scale is from 1. For example, two raster variants at
        // scales 2 and 1 yield the scale-1 one. With no view model or no matching asset, variant
        // stays null.
        var variant = _vm?.FindImageAsset(assetName)?.Variants
            .OrderByDescending(candidate => SvgImageSupport.IsSvgPath(candidate.RelativePath))
            .ThenBy(candidate => Math.Abs(candidate.Scale - 1))
            .FirstOrDefault();
        // An image is produced only when TryCreatePreviewImage returns one. The stretch name maps
        // to the matching Stretch, and any other name becomes Uniform.
        if ((variant is null ? null : SvgImageSupport.TryCreatePreviewImage(variant.Data, variant.RelativePath)) is { } svg)
            return new Image { Source = svg, Stretch = stretch switch { "None" => Stretch.None, "Fill" => Stretch.Fill, "UniformToFill" => Stretch.UniformToFill, _ => Stretch.Uniform } };
        // This is the fallback for a missing asset or a failed preview. It shows a
        // destructive-coloured frame with the alternative text, or "Missing image" when that text
        // is blank, and it is invisible when showMissingState is false.
        return new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = showMissingState ? ParseColour(tokens.Destructive) : Brushes.Transparent,
            BorderThickness = showMissingState ? new Thickness(1) : new Thickness(0),
            Child = showMissingState
                ? new TextBlock { Text = string.IsNullOrWhiteSpace(alternativeText) ? "Missing image" : alternativeText, Foreground = ParseColour(tokens.Destructive), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) }
                : null,
        };
    }

    /// <summary>
    /// A single-line field preview. An empty value shows the placeholder in a blend of the
    /// foreground and the field background with weight .4. A set value uses textColour, or the
    /// theme foreground when textColour is null.
    /// </summary>
    private static Border CreateInputPreview(WebDesignerItemViewModel item, string value, string placeholder, WebThemeTokens tokens, string textAlignment = "Left", string? textColour = null)
    {
        var text = new TextBlock
        {
            Text = string.IsNullOrEmpty(value) ? placeholder : value,
            Foreground = ParseColour(string.IsNullOrEmpty(value) ? Mix(tokens.Foreground, tokens.FieldBackground, .4) : textColour ?? tokens.Foreground),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(WebButtonHorizontalPadding, 0),
            TextAlignment = PreviewTextAlignment(textAlignment),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        // Typography is applied after construction so that the item's font size, weight, style and
        // family take effect on the built TextBlock.
        ApplyPreviewTypography(text, item);
        return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = text };
    }

    /// <summary>
    /// Renders the stored <c>yyyy-MM-dd</c> value in the year/month/day order of the current
    /// locale's <c>ShortDatePattern</c>, joined by the first literal separator that pattern holds,
    /// or by <c>-</c> when it holds none. A value that is not such a date is returned as is.
    /// </summary>
    internal static string FormatDatePreviewValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        // Only an exact four-digit-year, two-digit-month, two-digit-day form parses, so a value
        // with a one-digit month comes back unchanged.
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
            return value;
        // For example, the pattern "dd/MM/yyyy" yields order "dmy" and separator "/".
        var (order, separator) = DeriveDatePreviewFormat(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
        var fields = new Dictionary<char, string>
        {
            ['y'] = date.Year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture),
            ['m'] = date.Month.ToString("D2", System.Globalization.CultureInfo.InvariantCulture),
            ['d'] = date.Day.ToString("D2", System.Globalization.CultureInfo.InvariantCulture),
        };
        // Each letter of the order picks its zero-padded field, so order "dmy" with "/" gives day,
        // month and year joined by slashes.
        return string.Join(separator, order.Select(letter => fields[letter]));
    }

    /// <summary>
    /// Extracts the year/month/day field order and the first non-blank literal from a date
    /// pattern. Quote marks are dropped and letter case is ignored.
    /// </summary>
    internal static (string Order, string Separator) DeriveDatePreviewFormat(string pattern)
    {
        // These defaults survive when the pattern lacks a full set of fields or has no visible
        // literal.
        var order = "ymd";
        var separator = "-";
        var fields = new List<char>(3);
        var pending = new System.Text.StringBuilder();
        string? chosen = null;
        // Closes the run of non-field characters collected since the last field letter. Only the
        // first run that holds something other than whitespace is kept, with its surrounding
        // spaces, so ". " stays ". ". Every run is cleared either way.
        void ChooseLiteral()
        {
            if (chosen is null && pending.Length > 0 && pending.ToString().Trim().Length > 0)
                chosen = pending.ToString();
            pending.Clear();
        }
        // Quote marks are removed before scanning, so they never become part of a separator.
        var source = pattern.Replace("'", string.Empty);
        for (var index = 0; index < source.Length; index++)
        {
            var character = source[index];
            char? field = char.ToLowerInvariant(character) switch { 'y' => 'y', 'm' => 'm', 'd' => 'd', _ => null };
            // Each field letter ends the pending literal. Repeated letters such as "yyyy" add
            // their field only once, in the order each first appears.
            if (field is { } letter)
            {
                ChooseLiteral();
                if (fields.Count < 3 && !fields.Contains(letter))
                    fields.Add(letter);
            }
            else
            {
                pending.Append(character);
            }
        }
        // The trailing run is also considered, but it is used only if no earlier run was chosen.
        ChooseLiteral();
        // A pattern with fewer than three distinct fields, such as "MM/dd", keeps the default
        // "ymd" order but still takes its "/" separator.
        if (fields.Count == 3)
            order = new string(fields.ToArray());
        if (chosen is not null)
            separator = chosen;
        return (order, separator);
    }

    // A rounded field with a magnifying-glass leading icon and, when enabled, a trailing ✕ drawn
    // as decoration.
    private static Border CreateSearchFieldPreview(
        WebDesignerItemViewModel item, string value, string placeholder, string textAlignment, string textColour, bool showClearButton, WebThemeTokens tokens)
    {
        // Unlike the input preview, the placeholder is not dimmed here: it shares the same
        // textColour as a real value.
        var content = value.Length > 0 ? value : placeholder;
        var foreground = ParseColour(textColour);
        // The columns hold a fixed 16-unit search icon, then the text filling the rest, then a
        // 24-unit column for the cross only when the clear button is shown.
        var grid = new Grid { ColumnDefinitions = showClearButton ? new ColumnDefinitions("16,*,24") : new ColumnDefinitions("16,*") };
        grid.Children.Add(new SystemSymbolIcon { Symbol = "Search", Width = 16, Height = 16, PreserveArtworkSourceFrame = true, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        // The right margin of 6 keeps the text off the cross and is applied only when the cross
        // exists.
        var text = new TextBlock { Text = content, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center, Margin = showClearButton ? new Thickness(0, 0, 6, 0) : default, TextAlignment = PreviewTextAlignment(textAlignment), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        ApplyPreviewTypography(text, item);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (showClearButton)
        {
            // Two diagonal strokes from (2,2) to (10,10) and from (10,2) to (2,10) form an 8-by-8
            // cross with round caps.
            var cross = new Path { Data = Geometry.Parse("M2,2 L10,10 M10,2 L2,10"), Stroke = foreground, StrokeThickness = 1.5, StrokeLineCap = PenLineCap.Round, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(cross, 2);
            grid.Children.Add(cross);
        }
        return new Border
        {
            Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(WebButtonHorizontalPadding, 0, 6, 0),
            Child = grid,
        };
    }

    /// <summary>
    /// Reads FontSize, Bold, Italic and FontName from the item and applies them to the control. An
    /// empty FontName leaves the inherited font family in place. TemplatedControl and TextBlock are
    /// handled separately because each declares its own font properties, and any other control type
    /// throws.
    /// </summary>
    private static void ApplyPreviewTypography(Control control, WebDesignerItemViewModel item)
    {
        var fontSize = item.GetDouble("FontSize");
        var fontWeight = item.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal;
        var fontStyle = item.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal;
        var fontName = item.GetString("FontName");
        switch (control)
        {
            case TemplatedControl templated:
                templated.FontSize = fontSize;
                templated.FontWeight = fontWeight;
                templated.FontStyle = fontStyle;
                if (!string.IsNullOrEmpty(fontName))
                    templated.FontFamily = new FontFamily(fontName);
                break;
            case TextBlock text:
                text.FontSize = fontSize;
                text.FontWeight = fontWeight;
                text.FontStyle = fontStyle;
                if (!string.IsNullOrEmpty(fontName))
                    text.FontFamily = new FontFamily(fontName);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(control), control.GetType(), "The preview element cannot carry the common typography.");
        }
    }

    /// <summary>
    /// The value a preview surface renders for a colour property: the stored value when it is set
    /// explicitly, else the theme Foreground or Accent that its descriptor declares
    /// (<see cref="WebControlPropertyDescriptor.UsesThemeForegroundWhenUnset"/>,
    /// <see cref="WebControlPropertyDescriptor.UsesThemeAccentWhenUnset"/>), else the stored value.
    /// </summary>
    private static string EffectivePreviewColour(WebDesignerItemViewModel item, string propertyName, WebThemeTokens tokens)
    {
        var descriptor = WebControlDescriptors.Property(item.Type, propertyName);
        // A property with no descriptor, or one the item set explicitly, always shows its stored
        // value.
        if (descriptor is null || item.Model.HasExplicitProperty(descriptor.Name))
            return item.GetString(propertyName);
        if (descriptor.UsesThemeForegroundWhenUnset)
            return tokens.Foreground;
        if (descriptor.UsesThemeAccentWhenUnset)
            return tokens.Accent;
        return item.GetString(propertyName);
    }

    /// <summary>
    /// The colour a read-only tag is shown in: its own value when it is set explicitly, else the
    /// given theme token.
    /// </summary>
    private static string ResolveTagColour(WebDesignerItemViewModel item, string propertyName, string themeToken)
    {
        var descriptor = WebControlDescriptors.Property(item.Type, propertyName);
        // Unlike EffectivePreviewColour, this ignores the descriptor's theme flags: any unset
        // property takes the given token.
        return descriptor is null || item.Model.HasExplicitProperty(descriptor.Name) ? item.GetString(propertyName) : themeToken;
    }

    /// <summary>
    /// Without up/down buttons, this is the plain input preview. With them, a 28-unit column is
    /// added on the right, split off by a left border and holding stacked ▲ and ▼ glyphs drawn as
    /// text only.
    /// </summary>
    private static Border CreateNumericInputPreview(WebDesignerItemViewModel item, string value, string placeholder, string textAlignment, string textColour, bool hasUpDownButtons, WebThemeTokens tokens)
    {
        if (!hasUpDownButtons)
            return CreateInputPreview(item, value, placeholder, tokens, textAlignment, textColour);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,28") };
        var text = new TextBlock
        {
            Text = string.IsNullOrEmpty(value) ? placeholder : value,
            Foreground = ParseColour(string.IsNullOrEmpty(value) ? Mix(tokens.Foreground, tokens.FieldBackground, .4) : textColour),
            Margin = new Thickness(WebButtonHorizontalPadding, 0),
            TextAlignment = PreviewTextAlignment(textAlignment),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ApplyPreviewTypography(text, item);
        grid.Children.Add(text);
        var buttons = new Border
        {
            BorderBrush = ParseColour(tokens.Border),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new TextBlock
            {
                Text = "▲\n▼",
                FontSize = 8,
                Foreground = ParseColour(tokens.Foreground),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = grid };
    }

    /// <summary>
    /// Expects the spelling "Centre". "Left" and any unrecognised value, including an empty one,
    /// map to left alignment.
    /// </summary>
    private static TextAlignment PreviewTextAlignment(string value) => value switch
    {
        "Centre" => TextAlignment.Center,
        "Right" => TextAlignment.Right,
        _ => TextAlignment.Left,
    };

    /// <summary>Parses the item's composed <c>InputMask</c> for the canvas preview's separator
    /// rendering, or null when no mask is composed or it yields no slots.</summary>
    private static IReadOnlyList<MaskSlot>? PreviewInputMask(WebDesignerItemViewModel item)
    {
        var mask = item.GetString("InputMask");
        if (string.IsNullOrEmpty(mask))
            return null;
        var slots = InputMaskGrammar.Parse(mask);
        // An empty slot list is treated the same as no mask, so callers only need to check for
        // null.
        return slots.Count == 0 ? null : slots;
    }

    /// <summary>
    /// Returns the caption alone, the symbol icon alone, or both in a stack, sized to fit inside
    /// the button.
    /// </summary>
    private static Control CreateWebButtonContent(WebDesignerItemViewModel item, string foreground, double buttonWidth)
    {
        var text = item.GetString("Text");
        var symbol = item.GetString("Symbol");
        // A symbol named "None", in any letter case, counts as no symbol.
        var showsSymbol = !string.IsNullOrEmpty(symbol) && !symbol.Equals("None", StringComparison.OrdinalIgnoreCase);
        // Only "Above" and "Below" stack vertically. Any other position lays the icon and text out
        // side by side.
        var stacked = item.GetString("SymbolPosition") is "Above" or "Below";
        // The inner width removes 2 border units and the horizontal padding on both sides, clamped
        // at zero. A button width of 120 gives 118 minus twice the padding.
        var innerWidth = Math.Max(0, buttonWidth - 2 - WebButtonHorizontalPadding * 2);
        // Side by side, the text also gives up 16 units for the icon and 6 for the stack spacing,
        // again clamped at zero.
        var textWidth = showsSymbol && !stacked ? Math.Max(0, innerWidth - 16 - 6) : innerWidth;
        var textBlock = new TextBlock
        {
            Text = text,
            Foreground = ParseColour(foreground),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = textWidth,
        };
        ApplyPreviewTypography(textBlock, item);
        // Line height is set after typography because it depends on the font size just applied, at
        // 1.5 times that size.
        textBlock.LineHeight = textBlock.FontSize * 1.5;
        if (!showsSymbol)
            return textBlock;

        var icon = new SystemSymbolIcon
        {
            Symbol = symbol,
            Foreground = ParseColour(foreground),
            Width = 16,
            Height = 16,
            PreserveArtworkSourceFrame = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // With a symbol but empty text, the icon is returned without a stack.
        if (string.IsNullOrEmpty(text))
            return icon;

        var children = new StackPanel
        {
            Orientation = stacked ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = 6,
            MaxWidth = innerWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // "Leading" and "Above" put the icon first. "Trailing", "Below" and any unrecognised
        // position put the text first.
        if (item.GetString("SymbolPosition") is "Leading" or "Above")
        {
            children.Children.Add(icon);
            children.Children.Add(textBlock);
        }
        else
        {
            children.Children.Add(textBlock);
            children.Children.Add(icon);
        }
        return children;
    }
}
