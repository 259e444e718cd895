/*
 * Builds static Avalonia previews of web designer items: chart and image placeholders, text,
 * search and numeric input fields, and button content. Each builder reads the item's stored
 * properties, resolves colours against the theme tokens, and usually wraps the result in a
 * one-pixel rounded Border. Item fonts are applied through ApplyPreviewTypography, and colours the
 * item has not set explicitly fall back to theme tokens through the control's property
 * descriptors. ISO date values are reshaped into the current culture's short-date field order and
 * separator. Image previews look assets up through _vm, so with no view model they fall into the
 * missing-image state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.StdLib.Desktop;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    /// <summary>
    /// Layers a chart-type icon and label over an optional backdrop image, inside the same rounded,
    /// clipped border used by the empty image viewer placeholder.
    /// </summary>
    private Control CreateChartPreview(WebDesignerItemViewModel item, WebThemeTokens tokens)
    {
        string type = item.GetString("Type");
        // Several types share an icon, e.g. "Pie" and "Doughnut" both map to ChartPie; "Bar",
        // "HorizontalBar" and any unknown type fall back to ChartBar.
        string iconKey = type switch { "Line" => "ChartLine", "Pie" or "Doughnut" => "ChartPie", "Scatter" => "ChartScatter", "StackedBar" or "StackedHorizontalBar" => "ChartStackedBar", _ => "ChartBar" };
        // Only the three multi-word types get a spaced label; any other value is suffixed as is,
        // so "Line" gives "Line Chart" and an empty type gives " Chart".
        string label = type switch { "HorizontalBar" => "Horizontal Bar Chart", "StackedBar" => "Stacked Bar Chart", "StackedHorizontalBar" => "Stacked Horizontal Bar Chart", _ => $"{type} Chart" };
        IBrush foreground = ParseColour(tokens.Foreground);
        var contentGrid = new Grid();
        // The backdrop is added first so it draws beneath the icon stack; missing state is off, so
        // an absent or unloadable asset leaves only a transparent box rather than an error frame.
        contentGrid.Children.Add(CreateImagePreview(item.GetString("BackdropAssetName"), item.GetString("BackdropStretch"), "", tokens, false));
        contentGrid.Children.Add(new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 4, Children = { new Viewbox { Width = DesignerPreviewIconSize, Height = DesignerPreviewIconSize, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, IsHitTestVisible = false, Child = UiIconFactory.CreateChartTypeIcon(iconKey, foreground) }, new TextBlock { Text = label, FontSize = 11, FontStyle = Avalonia.Media.FontStyle.Italic, Foreground = foreground, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } } });
        var controlDescriptor = WebControlDescriptors.Property(item.Type, "BackgroundColour");
        // When the descriptor marks the background as theme-driven and the item has no explicit
        // value, the theme Surface colour is used instead of the stored string.
        string backgroundValue = controlDescriptor is { UsesThemeBackgroundWhenUnset: true } && !item.Model.HasExplicitProperty(controlDescriptor.Name) ? tokens.Surface : item.GetString("BackgroundColour");
        // A value that ParseColourValue cannot read falls back to the Surface brush, so the chart
        // frame always has a fill.
        return new Border { Background = ParseColourValue(backgroundValue) is { } colour ? new SolidColorBrush(colour) : ParseColour(tokens.Surface), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = contentGrid };
    }

    /// <summary>
    /// Dashed outline with 4-unit dashes and 3-unit gaps; it is not hit-testable, so pointer input
    /// reaches whatever lies beneath it.
    /// </summary>
    private static Avalonia.Controls.Shapes.Rectangle CreateEmptyControlOutline(WebThemeTokens tokens) => new() { Stroke = ParseColour(tokens.Border), StrokeThickness = 1, StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 }, Fill = Brushes.Transparent, IsHitTestVisible = false };

    private static Control CreateEmptyImageViewerPlaceholder(WebThemeTokens tokens)
    {
        IBrush foreground = ParseColour(tokens.Foreground);
        var contentPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Children =
            {
                new Viewbox { Width = DesignerPreviewIconSize, Height = DesignerPreviewIconSize, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, IsHitTestVisible = false, Child = UiIconFactory.CreateImageTypeIcon(foreground) },
                new TextBlock { Text = "ImageViewer", FontSize = 11, FontStyle = Avalonia.Media.FontStyle.Italic, Foreground = foreground, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            }
        };

        return new Border
        {
            Background = ParseColour(tokens.Surface),
            BorderBrush = ParseColour(tokens.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Child = contentPanel
        };
    }

    /// <summary>
    /// Returns an Image for a resolvable asset, otherwise an empty or error-framed Border;
    /// showMissingState chooses between an invisible box and a visible warning.
    /// </summary>
    private Control CreateImagePreview(string assetName, string stretch, string alternativeText, WebThemeTokens tokens, bool showMissingState = true)
    {
        // A blank asset name means nothing was chosen, so it yields a plain transparent box even
        // when showMissingState is true.
        if (string.IsNullOrWhiteSpace(assetName))
        {
            return new Border { Background = Brushes.Transparent };
        }

        ImageAsset? asset = _vm?.FindImageAsset(assetName);
        // SVG variants sort first because true orders above false when descending; ties go to the
        // scale nearest 1, e.g. raster variants at 2 and 1.5 pick 1.5, since 0.5 is less than 1.
        ImageAssetVariant? variant = asset?.Variants.OrderByDescending(candidate => SvgImageSupport.IsSvgPath(candidate.RelativePath)).ThenBy(candidate => Math.Abs(candidate.Scale - 1)).FirstOrDefault();
        // A lookup that finds no asset or no variant, or a variant that yields no image, leaves
        // previewSource null and drops through to the missing branch.
        Avalonia.Media.IImage? previewSource = variant is null ? null : SvgImageSupport.TryCreatePreviewImage(variant.Data, variant.RelativePath);
        if (previewSource is not null)
        {
            return new Image
            {
                Source = previewSource,
                Stretch = stretch switch
                {
                    "None" => Stretch.None,
                    "Fill" => Stretch.Fill,
                    "UniformToFill" => Stretch.UniformToFill,
                    _ => Stretch.Uniform
                }
            };
        }

        // Missing state draws a Destructive-coloured frame and text, showing the alternative text
        // when it has any and "Missing image" otherwise; without missing state the border is
        // zero-width and has no child.
        return new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = showMissingState ? ParseColour(tokens.Destructive) : Brushes.Transparent,
            BorderThickness = showMissingState ? new Thickness(1) : new Thickness(0),
            Child = showMissingState
                ? new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(alternativeText) ? "Missing image" : alternativeText,
                    Foreground = ParseColour(tokens.Destructive),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8)
                }
                : null
        };
    }

    /// <summary>
    /// Single-line field preview: the value when present, otherwise the placeholder in a muted
    /// colour mixed from Foreground and FieldBackground at 0.4.
    /// </summary>
    private static Border CreateInputPreview(WebDesignerItemViewModel item, string value, string placeholder, WebThemeTokens tokens, string textAlignment = "Left", string? textColour = null)
    {
        string text = string.IsNullOrEmpty(value) ? placeholder : value;
        var preview = new TextBlock
        {
            Text = text,
            Foreground = ParseColour(string.IsNullOrEmpty(value) ? Mix(tokens.Foreground, tokens.FieldBackground, 0.4) : (textColour ?? tokens.Foreground)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(WebButtonHorizontalPadding, 0),
            TextAlignment = PreviewTextAlignment(textAlignment),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        // Runs after the TextBlock is built so the item's size, weight, style and family take
        // effect on it.
        ApplyPreviewTypography(preview, item);
        return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = preview };
    }

    /// <summary>
    /// Only strings matching yyyy-MM-dd exactly are reformatted; empty gives empty, and any other
    /// text is returned unchanged.
    /// </summary>
    internal static string FormatDatePreviewValue(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsed))
        {
            return value;
        }

        // Reads the current culture on every call, so the same stored value previews differently
        // on machines with different regional settings.
        var (order, separator) = DeriveDatePreviewFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
        var fields = new Dictionary<char, string>
        {
            ['y'] = parsed.Year.ToString("D4", CultureInfo.InvariantCulture),
            ['m'] = parsed.Month.ToString("D2", CultureInfo.InvariantCulture),
            ['d'] = parsed.Day.ToString("D2", CultureInfo.InvariantCulture)
        };
        // Year is padded to four digits and month and day to two, then joined in the derived
        // order, e.g. order "dmy" with "/" gives day/month/year.
        return string.Join(separator, order.Select(letter => fields[letter]));
    }

    /// <summary>
    /// Reduces a culture date pattern to the order of its year, month and day fields and one
    /// separator, e.g. "dd/MM/yyyy" gives ("dmy", "/") and "d. M. yyyy" gives ("dmy", ". ").
    /// </summary>
    internal static (string Order, string Separator) DeriveDatePreviewFormat(string pattern)
    {
        // These defaults survive when the pattern lacks one of the three fields or has no
        // non-blank literal between letters.
        string order = "ymd";
        string separator = "-";
        var seen = new List<char>(3);
        var pending = new System.Text.StringBuilder();
        string? chosen = null;

        // Keeps only the first literal run that is not all whitespace, including any spaces inside
        // it, and always clears the buffer so later runs start empty.
        void ChooseLiteral()
        {
            if (chosen is null && pending.Length > 0 && pending.ToString().Trim().Length > 0)
            {
                chosen = pending.ToString();
            }

            pending.Clear();
        }

        // Removing quotes lets quoted literal text count toward the separator like an unquoted
        // one.
        string cleaned = pattern.Replace("'", string.Empty);

        foreach (char character in cleaned)
        {
            // Letters are matched case-insensitively, so 'M' and 'm' both count as the month
            // field.
            char? letter = character switch { 'y' or 'Y' => 'y', 'm' or 'M' => 'm', 'd' or 'D' => 'd', _ => null };
            if (letter is { } field)
            {
                ChooseLiteral();
                // Repeated letters such as "yyyy" register once, and the first occurrence of each
                // field fixes its position in the order.
                if (seen.Count < 3 && !seen.Contains(field))
                {
                    seen.Add(field);
                }
            }
            else
            {
                pending.Append(character);
            }
        }

        // Flushes a trailing literal, which becomes the separator only if no earlier run was
        // chosen.
        ChooseLiteral();
        // Fewer than three distinct fields keeps the default "ymd" order, though a separator found
        // in the pattern is still used.
        if (seen.Count == 3)
        {
            order = new string(seen.ToArray());
        }

        if (chosen is not null)
        {
            separator = chosen;
        }

        return (order, separator);
    }

    /// <summary>
    /// Search field preview laid out as a 16px magnifier column, a flexible text column, and a 24px
    /// clear-button column only when showClearButton is set.
    /// </summary>
    private static Border CreateSearchFieldPreview(WebDesignerItemViewModel item, string value, string placeholder, string textAlignment, string textColour, bool showClearButton, WebThemeTokens tokens)
    {
        // One brush drives the glass, the text and the cross; unlike CreateInputPreview the
        // placeholder is not dimmed.
        IBrush chromeBrush = ParseColour(textColour);
        var columns = showClearButton ? new ColumnDefinitions("16,*,24") : new ColumnDefinitions("16,*");
        var grid = new Grid { ColumnDefinitions = columns };

        var glass = new SystemSymbolIcon { Symbol = "Search", Width = 16, Height = 16, PreserveArtworkSourceFrame = true, Foreground = chromeBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        grid.Children.Add(glass);

        var textPreview = new TextBlock
        {
            Text = value.Length > 0 ? value : placeholder,
            Foreground = chromeBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = showClearButton ? new Thickness(0, 0, 6, 0) : default,
            TextAlignment = PreviewTextAlignment(textAlignment),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        ApplyPreviewTypography(textPreview, item);
        Grid.SetColumn(textPreview, 1);
        grid.Children.Add(textPreview);

        if (showClearButton)
        {
            // Draws the clear cross as two round-capped strokes spanning coordinates 2 to 10.
            var dismiss = new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse("M2,2 L10,10 M10,2 L2,10"),
                Stroke = chromeBrush,
                StrokeThickness = 1.5,
                StrokeLineCap = Avalonia.Media.PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(dismiss, 2);
            grid.Children.Add(dismiss);
        }

        return new Border
        {
            Background = ParseColour(tokens.FieldBackground),
            BorderBrush = ParseColour(tokens.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(WebButtonHorizontalPadding, 0, 6, 0),
            Child = grid
        };
    }

    /// <summary>
    /// Reads the item's font settings once and applies them to a TemplatedControl or TextBlock; any
    /// other control type throws ArgumentOutOfRangeException.
    /// </summary>
    private static void ApplyPreviewTypography(Control control, WebDesignerItemViewModel item)
    {
        double fontSize = item.GetDouble("FontSize");
        Avalonia.Media.FontWeight fontWeight = item.GetBoolean("Bold") ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
        Avalonia.Media.FontStyle fontStyle = item.GetBoolean("Italic") ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
        string fontName = item.GetString("FontName");

        // The outer switch rejects unsupported types up front, because the local function below
        // silently ignores anything it does not match.
        switch (control)
        {
            case TemplatedControl preview:
                ApplyPreviewTypography(preview);
                break;
            case TextBlock preview:
                ApplyPreviewTypography(preview);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(control), control.GetType(), "The preview element cannot carry the common typography.");
        }

        void ApplyPreviewTypography(Control preview)
        {
            switch (preview)
            {
                case TemplatedControl templated:
                    templated.FontSize = fontSize;
                    templated.FontWeight = fontWeight;
                    templated.FontStyle = fontStyle;
                    // An empty FontName leaves the inherited font family in place instead of
                    // setting an empty one.
                    if (!string.IsNullOrEmpty(fontName))
                    {
                        templated.FontFamily = new Avalonia.Media.FontFamily(fontName);
                    }
                    break;
                case TextBlock text:
                    text.FontSize = fontSize;
                    text.FontWeight = fontWeight;
                    text.FontStyle = fontStyle;
                    if (!string.IsNullOrEmpty(fontName))
                    {
                        text.FontFamily = new Avalonia.Media.FontFamily(fontName);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Resolves a colour in priority order: the stored value when there is no descriptor or the
    /// property is explicit, then a palette colour for the theme mode, then theme Foreground, then
    /// theme Accent, and otherwise the stored value.
    /// </summary>
    private string EffectivePreviewColour(WebDesignerItemViewModel item, string propertyName, WebThemeTokens tokens)
    {
        WebControlPropertyDescriptor? descriptor = WebControlDescriptors.Property(item.Type, propertyName);
        // An unset colour follows the current theme.
        if (descriptor is null || item.Model.HasExplicitProperty(descriptor.Name)) return item.GetString(propertyName);
        // Dereferences _vm without a null check, so this path needs the view model to be set.
        if (descriptor.PaletteColourWhenUnset is { } paletteColour) return paletteColour(_vm!.EffectiveThemeMode);
        if (descriptor.UsesThemeForegroundWhenUnset) return tokens.Foreground;
        return descriptor.UsesThemeAccentWhenUnset ? tokens.Accent : item.GetString(propertyName);
    }

    /// <summary>
    /// Two-way version of the same rule: an explicit value or a property with no descriptor uses
    /// the stored string, otherwise the caller's theme token.
    /// </summary>
    private static string ResolveTagColour(WebDesignerItemViewModel item, string propertyName, string themeToken)
    {
        WebControlPropertyDescriptor? descriptor = WebControlDescriptors.Property(item.Type, propertyName);
        return descriptor is null || item.Model.HasExplicitProperty(descriptor.Name) ? item.GetString(propertyName) : themeToken;
    }

    private static Border CreateNumericInputPreview(WebDesignerItemViewModel item, string value, string placeholder, string textAlignment, string textColour, bool hasUpDownButtons, WebThemeTokens tokens)
    {
        // Without spin buttons the field looks like a plain input, so the shared input builder is
        // reused.
        if (!hasUpDownButtons)
        {
            return CreateInputPreview(item, value, placeholder, tokens, textAlignment, textColour);
        }

        // A fixed 28px column holds the stacked arrows, and the text takes the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,28") };
        var preview = new TextBlock { Text = string.IsNullOrEmpty(value) ? placeholder : value, Foreground = ParseColour(string.IsNullOrEmpty(value) ? Mix(tokens.Foreground, tokens.FieldBackground, 0.4) : textColour), Margin = new Thickness(WebButtonHorizontalPadding, 0), TextAlignment = PreviewTextAlignment(textAlignment), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        ApplyPreviewTypography(preview, item);
        grid.Children.Add(preview);
        // A left-only border separates the arrow glyphs from the text as a divider.
        var buttons = new Border { BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1, 0, 0, 0), Child = new TextBlock { Text = "▲\n▼", FontSize = 8, Foreground = ParseColour(tokens.Foreground), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = grid };
    }

    /// <summary>
    /// Only "Centre" and "Right" are recognised; any other value, including "Center", aligns left.
    /// </summary>
    private static TextAlignment PreviewTextAlignment(string value) => value switch { "Centre" => TextAlignment.Center, "Right" => TextAlignment.Right, _ => TextAlignment.Left };

    /// <summary>
    /// Returns null both for an empty format and for one that parses to zero slots, so callers need
    /// only a null check.
    /// </summary>
    private static IReadOnlyList<Telsaren.StdLib.InputMaskGrammar.MaskSlot>? PreviewInputMask(WebDesignerItemViewModel item)
    {
        string format = item.GetString("InputMask");
        // An empty format and a pattern with no slots both mean no mask.
        if (string.IsNullOrEmpty(format)) return null;
        var slots = Telsaren.StdLib.InputMaskGrammar.Parse(format);
        return slots.Count > 0 ? slots : null;
    }

    private static Control CreateWebButtonContent(WebDesignerItemViewModel item, string foreground, double buttonWidth)
    {
        string text = item.GetString("Text");
        string symbol = item.GetString("Symbol");
        bool hasSymbol = !string.IsNullOrEmpty(symbol) && !symbol.Equals("None", StringComparison.OrdinalIgnoreCase);
        // Vertical placements stack the icon on its own line, above or below the label.
        string symbolPosition = item.GetString("SymbolPosition");
        bool vertical = symbolPosition is "Above" or "Below";
        // Subtracts the 1px border on each side and the horizontal padding twice, e.g. a 120-wide
        // button with padding 12 leaves 120 - 2 - 24 = 94.
        double maxContentWidth = Math.Max(0, buttonWidth - 2 - WebButtonHorizontalPadding * 2);
        // Horizontal layout reserves the icon square and the fixed 6px gap against
        // the content cap; vertical layout caps the text alone and lets the icon
        // stack on its own line, so neither displaces the other.
        bool sideSymbol = hasSymbol && !vertical;
        // Continuing the example, a side icon takes 16 plus the 6 gap, capping the text at 72;
        // Math.Max keeps narrow buttons from going negative.
        double singleLineMaxWidth = sideSymbol
            ? Math.Max(0, maxContentWidth - 16 - 6)
            : maxContentWidth;
        var textBlock = new TextBlock { Text = text, Foreground = ParseColour(foreground), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = singleLineMaxWidth };
        ApplyPreviewTypography(textBlock, item);
        // Set after typography so the 1.5 line height follows the item's font size rather than the
        // default.
        textBlock.LineHeight = textBlock.FontSize * 1.5;
        // Without a symbol only the text is returned, and with a symbol but empty text only the
        // icon, so the StackPanel is built only when both are present.
        if (!hasSymbol) return textBlock;
        var icon = new SystemSymbolIcon { Symbol = symbol, Foreground = ParseColour(foreground), Width = 16, Height = 16, PreserveArtworkSourceFrame = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (string.IsNullOrEmpty(text)) return icon;
        var content = new StackPanel { Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal, Spacing = 6, MaxWidth = maxContentWidth, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // "Leading" and "Above" put the icon first; "Below", "Trailing" and any other value put it
        // after the text.
        bool symbolLeads = symbolPosition is "Leading" or "Above";
        if (symbolLeads)
        {
            content.Children.Add(icon);
            content.Children.Add(textBlock);
        }
        else
        {
            content.Children.Add(textBlock);
            content.Children.Add(icon);
        }
        return content;
    }
}
