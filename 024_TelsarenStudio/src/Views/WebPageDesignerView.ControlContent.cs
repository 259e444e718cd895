/*
 * Builds the static designer preview for one Web control item. It picks a visual by the item's
 * preview kind and colours it from the supplied theme tokens. CreateControlContent reads the
 * item's properties through its typed getters. It sizes width-dependent parts such as the slider,
 * progress fill and list columns from the grid rectangle. It hands inputs, images, charts, list
 * rows and tree rows to helper builders. Many previews turn off hit testing so the designer
 * surface gets pointer input; in this method only the tab panel wires handlers back into the view,
 * and kinds without a case throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using WebControlPreviewKind = Telsaren.StdLib.Web.Controls.WebControlPreviewKind;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    /// <summary>
    /// Returns a new control tree on every call and keeps none of it, so the caller owns the
    /// result. The rectangle is used only where a size must be computed up front. Examples are the
    /// button content width, slider thumb position, progress fill, list column widths, container
    /// inset, canvas size text and the navigation collapse test.
    /// </summary>
    private Control CreateControlContent(WebDesignerItemViewModel item, WebGridControlRect rect, WebThemeTokens tokens)
    {
        // Branches on the descriptor's preview kind rather than the item's type name. Separate
        // types can share one kind, as the GroupBox case shows by also handling ContainerControl.
        switch (item.Descriptor.PreviewKind)
        {
            case WebControlPreviewKind.Button:
            {
                // An unrecognised or empty Style falls through to the accent colours in both
                // switches. A Primary-like default therefore needs no explicit case.
                string style = item.GetString("Style");
                string background = style switch
                {
                    "Secondary" => tokens.Surface,
                    "Destructive" => tokens.Destructive,
                    _ => tokens.Accent
                };
                string foreground = style switch
                {
                    "Secondary" => tokens.Foreground,
                    "Destructive" => tokens.DestructiveForeground,
                    _ => tokens.AccentForeground
                };
                // Secondary buttons get the theme border so they stand out from the surface. Other
                // styles reuse their fill as the border, so the 1px edge merges into the
                // background and the size stays the same across styles.
                string border = style == "Secondary" ? tokens.Border : background;
                return new Border
                {
                    Background = ParseColour(background),
                    BorderBrush = ParseColour(border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(WebButtonHorizontalPadding, 8),
                    ClipToBounds = true,
                    Child = CreateWebButtonContent(item, foreground, rect.Width)
                };
            }
            case WebControlPreviewKind.TextField:
            {
                string text = item.GetString("Text");
                // A non-null mask means the field has an input mask. The raw text is fitted to the
                // mask slots before anything else, so the password bullets and the display text
                // both use the fitted string.
                IReadOnlyList<Telsaren.StdLib.InputMaskGrammar.MaskSlot> mask = PreviewInputMask(item);
                if (mask != null)
                {
                    text = Telsaren.StdLib.InputMaskGrammar.FitText(mask, text);
                }
                // Password fields show one bullet per character of the fitted text, e.g. "abc"
                // becomes "•••". Empty text stays empty so the placeholder logic below still
                // applies.
                string shownText = item.GetBoolean("Password") && text.Length > 0 ? new string('•', text.Length) : text;
                // A masked field always shows its fitted text and never the placeholder. An
                // unmasked field falls back to PlaceholderText only when the text is null or
                // empty.
                string displayText = mask != null || !string.IsNullOrEmpty(text) ? shownText : item.GetString("PlaceholderText");
                TextAlignment alignment = PreviewTextAlignment(item.GetString("TextAlignment"));
                var textBlock = new TextBlock
                {
                    Text = displayText,
                    Foreground = ParseColour(mask != null || !string.IsNullOrEmpty(text) ? EffectivePreviewColour(item, "TextColour", tokens) : Mix(tokens.Foreground, tokens.FieldBackground, .40)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(WebButtonHorizontalPadding, 0, WebButtonHorizontalPadding, 0),
                    TextAlignment = alignment,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // Typography is applied after construction, so font settings from the item can
                // override the TextBlock defaults set in the initializer.
                ApplyPreviewTypography(textBlock, item);
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = textBlock };
            }
            case WebControlPreviewKind.TextArea:
            {
                string text = item.GetString("Text");
                // Unlike the single-line field, the text area has no mask or password handling.
                // Empty text simply swaps in the placeholder and its dimmed colour.
                string displayText = string.IsNullOrEmpty(text) ? item.GetString("PlaceholderText") : text;
                TextAlignment alignment = PreviewTextAlignment(item.GetString("TextAlignment"));
                var textBlock = new TextBlock
                {
                    Text = displayText,
                    Foreground = ParseColour(string.IsNullOrEmpty(text) ? Mix(tokens.Foreground, tokens.FieldBackground, .40) : EffectivePreviewColour(item, "TextColour", tokens)),
                    Margin = new Thickness(WebButtonHorizontalPadding, 8),
                    TextAlignment = alignment,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                ApplyPreviewTypography(textBlock, item);
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = textBlock };
            }
            case WebControlPreviewKind.NumericTextField:
                // Builds a standard .NET numeric format from two properties: "N" adds group
                // separators, "F" does not, and DecimalPlaces becomes the precision. For example,
                // Value 1234.5 with grouping and 2 places formats as "N2", which gives "1,234.50"
                // under an English culture. The checked cast throws OverflowException if
                // DecimalPlaces is outside the int range.
                return CreateNumericInputPreview(item, item.GetDouble("Value").ToString($"{(item.GetBoolean("UseGroupingSeparators") ? "N" : "F")}{checked((int)item.GetInteger("DecimalPlaces"))}", CultureInfo.CurrentCulture), item.GetString("PlaceholderText"), item.GetString("TextAlignment"), EffectivePreviewColour(item, "TextColour", tokens), item.GetBoolean("HasUpDownButtons"), tokens);
            case WebControlPreviewKind.SearchField:
            {
                string searchText = item.GetString("Text");
                // The clear button is shown only when all four conditions hold: there is text,
                // HasClearButton is set, the item is enabled and it is not read-only. An empty
                // search field never shows one.
                return CreateSearchFieldPreview(item, searchText, item.GetString("PlaceholderText"), item.GetString("TextAlignment"), EffectivePreviewColour(item, "TextColour", tokens), searchText.Length > 0 && item.GetBoolean("HasClearButton") && item.Enabled && !item.GetBoolean("ReadOnly"), tokens);
            }
            case WebControlPreviewKind.TagField:
            {
                IReadOnlyList<string> tags = item.GetStringList("Tags");
                // A field with no tags still gets two sample chips, so the designer shows what
                // chips will look like. The sample list replaces only the local variable, not the
                // item's property.
                if (tags.Count == 0)
                {
                    tags = ["alpha", "beta"];
                }
                bool multiline = item.GetBoolean("Multiline");
                // Multiline fields wrap chips onto new lines. Single-line fields keep chips on one
                // horizontal run with 4px spacing, and the outer border clips any that do not fit.
                Panel tagPanel = multiline
                    ? new WrapPanel { Orientation = Orientation.Horizontal }
                    : new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                foreach (string tag in tags)
                {
                    // The colours are resolved inside the loop but from the same item properties
                    // each time, so every chip gets the same background and text colour.
                    string tagBackground = ResolveTagColour(item, "TagBackgroundColour", tokens.Accent);
                    string tagForeground = ResolveTagColour(item, "TagTextColour", tokens.AccentForeground);
                    var chip = new Border
                    {
                        Background = ParseColour(tagBackground),
                        CornerRadius = new CornerRadius(999),
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(8, 1),
                        Child = new TextBlock { Text = tag, Foreground = ParseColour(tagForeground), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 160 }
                    };
                    tagPanel.Children.Add(chip);
                }
                var placeholder = new TextBlock
                {
                    Text = item.GetString("PlaceholderText"),
                    Foreground = ParseColour(Mix(tokens.Foreground, tokens.FieldBackground, .40)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 6, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                ApplyPreviewTypography(placeholder, item);
                var content = new StackPanel { Spacing = 4 };
                // In single-line mode the chips and placeholder share one horizontal row, centred
                // vertically. In multiline mode the wrapped chips sit above the placeholder.
                if (!multiline)
                {
                    content.VerticalAlignment = VerticalAlignment.Center;
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
                    row.Children.Add(tagPanel);
                    row.Children.Add(placeholder);
                    content.Children.Add(row);
                }
                else
                {
                    content.Children.Add(tagPanel);
                    content.Children.Add(placeholder);
                }
                return new Border
                {
                    Background = ParseColour(tokens.FieldBackground),
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(4, 2),
                    ClipToBounds = true,
                    Child = content
                };
            }
            case WebControlPreviewKind.SegmentedButton:
            {
                // Builds the segment model from the raw Segments string plus the selection rules.
                // Its Rows, Multiple and EqualSegmentWidths feed the Update call below.
                Telsaren.StdLib.SegmentedButtonModel segments = SegmentedButtonLayout.Preview(item.GetString("Segments"), item.GetString("SelectionMode"), item.GetBoolean("AllowEmptySelection"), item.GetBoolean("EqualSegmentWidths"));
                // The inner control stays visually enabled or disabled like the item, but does not
                // take hit tests, so clicks reach the designer.
                var segmentedButton = new Telsaren.StdLib.Desktop.SegmentedButtonView { IsEnabled = item.Enabled, IsHitTestVisible = false };
                segmentedButton.SetPreviewAppearance(
                    ParseColour(Mix(tokens.Foreground, tokens.Surface, .08)),
                    ParseColour(tokens.Border),
                    ParseColour(tokens.Foreground),
                    ParseColour(tokens.AccentStrong),
                    ParseColour(tokens.AccentStrongForeground),
                    symbol => symbol != 0
                        ? new ContentControl { Content = new SystemSymbolIcon { Symbol = Telsaren.Compiler.SystemSymbolRegistry.TryGetDefinition(symbol, out var definition) ? definition.Name : null, Width = 16, Height = 16, PreserveArtworkSourceFrame = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }
                        : null);
                segmentedButton.TypographyFontSize = item.GetDouble("FontSize");
                segmentedButton.TypographyFontWeight = item.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal;
                segmentedButton.TypographyFontStyle = item.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal;
                // A font family is set only when FontName is non-empty; otherwise the control
                // keeps its default font.
                if (!string.IsNullOrEmpty(item.GetString("FontName")))
                {
                    segmentedButton.TypographyFontFamily = new FontFamily(item.GetString("FontName"));
                }
                // Segments are parsed a second time here only to make one preview image per
                // segment, in the same order as the parsed list. The 0L argument is passed as a
                // fixed value for the preview.
                segmentedButton.Update(segments.Rows.ToArray(), segments.Multiple, segments.EqualSegmentWidths, 0L, SegmentedButtonLayout.Parse(item.GetString("Segments")).Select(segment => CreateSegmentPreviewImage(item, tokens, segment)).ToArray());
                return segmentedButton;
            }
            case WebControlPreviewKind.RadioButtonGroup:
            {
                IReadOnlyList<string> rows = item.GetStringList("Rows");
                long selectedRow = item.GetInteger("SelectedRowIndex");
                // The long RowSpacing converts to the panel's double Spacing. Only horizontal
                // groups clip, since a vertical stack grows downward within its own height.
                var group = new StackPanel
                {
                    Spacing = item.GetInteger("RowSpacing"),
                    Orientation = item.GetString("Orientation") == "Horizontal" ? Orientation.Horizontal : Orientation.Vertical,
                    ClipToBounds = item.GetString("Orientation") == "Horizontal"
                };
                long rowHeight = item.GetInteger("RowHeight");
                // Setting this resource on the panel applies to the radio buttons inside it. A
                // RowHeight of zero or less falls back to 28.
                group.Resources["RadioButtonMinHeight"] = rowHeight > 0 ? rowHeight : 28d;
                // An empty Rows list still shows one disabled radio labelled with the control
                // type, so the group keeps a visible presence.
                if (rows.Count == 0)
                {
                    var emptyRadio = new RadioButton { Content = "RadioButtonGroup", IsEnabled = false, IsHitTestVisible = false };
                    ApplyPreviewTypography(emptyRadio, item);
                    group.Children.Add(emptyRadio);
                }
                for (int index = 0; index < rows.Count; index++)
                {
                    var radio = new RadioButton
                    {
                        Content = rows[index],
                        IsChecked = index == selectedRow,
                        IsHitTestVisible = false,
                        Foreground = ParseColour(tokens.Foreground)
                    };
                    ApplyPreviewTypography(radio, item);
                    group.Children.Add(radio);
                }
                return group;
            }
            case WebControlPreviewKind.PopupMenu:
                // The checked cast throws OverflowException when SelectedRowIndex does not fit in
                // an int. The ComboBox receives the Rows list as-is and stretches to fill the
                // wrapping Border.
                return new Border { Child = new ComboBox { ItemsSource = item.GetStringList("Rows"), SelectedIndex = checked((int)item.GetInteger("SelectedRowIndex")), IsHitTestVisible = false, Foreground = ParseColour(tokens.Foreground), Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch } };
            case WebControlPreviewKind.ComboBox:
            {
                IReadOnlyList<string> items = item.GetStringList("Items");
                // Sorting is case-insensitive by ordinal value and builds a new array, so the
                // item's stored order is not changed. For example, "beta", "Alpha", "gamma" shows
                // as "Alpha", "beta", "gamma".
                IReadOnlyList<string> shownItems = item.GetBoolean("Sorted")
                    ? items.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray()
                    : items;
                var comboBox = new ComboBox
                {
                    IsEditable = true,
                    IsTextSearchEnabled = item.GetBoolean("AutoComplete"),
                    Text = item.GetString("Text"),
                    ItemsSource = shownItems,
                    PlaceholderText = item.GetString("Placeholder"),
                    IsHitTestVisible = false,
                    Foreground = ParseColour(tokens.Foreground),
                    Background = ParseColour(tokens.FieldBackground),
                    BorderBrush = ParseColour(tokens.Border),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                return new Border { Child = comboBox };
            }
            case WebControlPreviewKind.ListBox:
            {
                int columnCount = checked((int)item.GetInteger("ColumnCount"));
                // At most four columns are drawn whatever ColumnCount says. A count of 0 or less
                // gives visibleColumns of 0 or less, which takes the "No columns" branch.
                int visibleColumns = Math.Min(columnCount, 4);
                string[] headers = ControlInspectorView.GetListBoxDesignerPreviewHeaders(item.GetString("InitialColumns"), columnCount);
                int[] alignments = ControlInspectorView.GetListBoxColumnTextAlignmentsForEditor(item.GetString("ColumnTextAlignments"), columnCount);
                // A bordered list loses 1px on each side to the border, so 2 is taken from the
                // width before the columns divide it. The result is never negative.
                double availableWidth = Math.Max(0, rect.Width - (item.GetBoolean("HasBorder") ? 2 : 0));
                double[] widths = ListBoxPreviewColumnWidths(item.GetString("ColumnWidths"), columnCount, availableWidth);
                var list = new StackPanel { IsHitTestVisible = false, Spacing = 0 };
                if (visibleColumns == 0)
                {
                    list.Children.Add(new TextBlock { Text = "No columns", Margin = new Thickness(8), Foreground = ParseColour(tokens.Foreground), Opacity = .65 });
                }
                else
                {
                    if (item.GetBoolean("HasHeaders"))
                    {
                        // The header row is built with row index -1 and the headers from
                        // InitialColumns, before any data rows.
                        list.Children.Add(CreateListBoxPreviewRow(item, tokens, headers, alignments, widths, visibleColumns, -1, true));
                    }
                    long selectedRow = item.GetInteger("SelectedRowIndex");
                    // Only the first five initial rows are previewed.
                    string[] rows = item.GetStringList("Rows").Take(5).ToArray();
                    for (int row = 0; row < rows.Length; row++)
                    {
                        // Each row's text fills only the first cell. The other visible cells stay
                        // null.
                        var cells = new string[visibleColumns];
                        cells[0] = rows[row];
                        // The selection flag compares the row index with SelectedRowIndex. An
                        // out-of-range index highlights no row.
                        list.Children.Add(CreateListBoxPreviewRow(item, tokens, cells, alignments, widths, visibleColumns, row, row == selectedRow));
                    }
                    if (rows.Length == 0)
                    {
                        list.Children.Add(new TextBlock { Text = "No initial rows", Margin = new Thickness(8), Foreground = ParseColour(tokens.Foreground), Opacity = .65 });
                    }
                }
                return new Border
                {
                    Background = ParseColour(tokens.FieldBackground),
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = item.GetBoolean("HasBorder") ? new Thickness(1) : default,
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Child = list
                };
            }
            case WebControlPreviewKind.Slider:
            {
                double minimum = item.GetDouble("Minimum");
                double maximum = item.GetDouble("Maximum");
                double value = item.GetDouble("Value");
                double range = maximum - minimum;
                // Maps the value to a 0..1 fraction, clamped at both ends. An empty or inverted
                // range gives 0, which puts the thumb at the left.
                double fraction = range > 0 ? Math.Clamp((value - minimum) / range, 0, 1) : 0;
                double thumbRadius = 10;
                // The thumb centre moves over the width minus the 20px thumb, offset by its
                // radius. For example, Minimum 0, Maximum 100, Value 25 and width 220 give
                // fraction .25 and centre 10 + .25 × 200 = 60.
                double thumbCentre = thumbRadius + fraction * Math.Max(0, rect.Width - 20);
                var slider = new Grid { Height = 20, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
                slider.Children.Add(new Border { Background = ParseColour(tokens.Border), CornerRadius = new CornerRadius(4), Height = 8, VerticalAlignment = VerticalAlignment.Center });
                // The accent fill runs from the left edge to the thumb centre. In the example
                // above it is 60px wide and drawn over the full grey track added just before it.
                slider.Children.Add(new Border { Background = ParseColour(tokens.Accent), CornerRadius = new CornerRadius(4), Height = 8, Width = thumbCentre, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
                slider.Children.Add(new Border
                {
                    Background = ParseColour(tokens.Surface),
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(1),
                    BoxShadow = WebSliderThumbBoxShadow,
                    CornerRadius = new CornerRadius(thumbRadius),
                    Height = 20,
                    Width = 20,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(Math.Max(0, thumbCentre - thumbRadius), 0, 0, 0)
                });
                return slider;
            }
            case WebControlPreviewKind.DateTimePicker:
                // The date is formatted by FormatDatePreviewValue before display. The time value
                // goes straight through, with "Left" alignment and no extra content for both
                // pickers.
                return CreateInputPreview(item, FormatDatePreviewValue(item.GetString("SelectedDate")), "Date", tokens, "Left", null);
            case WebControlPreviewKind.TimePicker:
                return CreateInputPreview(item, item.GetString("SelectedTime"), "Time", tokens, "Left", null);
            case WebControlPreviewKind.ColourPicker:
            {
                string selectedColour = item.GetString("SelectedColour");
                return new Border
                {
                    Background = ParseColour(tokens.FieldBackground),
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(5),
                    Child = new Border { Background = ParseColour(selectedColour), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) }
                };
            }
            case WebControlPreviewKind.RadialGauge:
            {
                // Each theme token is parsed to a packed colour number and turned into an Avalonia
                // Color. The tuple gives accent, border and foreground in that order.
                var gauge = new Telsaren.StdLib.Desktop.RadialGaugeControl { PreviewColours = (Color.FromUInt32(Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Accent)), Color.FromUInt32(Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Border)), Color.FromUInt32(Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Foreground))), TypographyFontSize = item.GetDouble("FontSize"), TypographyFontWeight = item.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal, TypographyFontStyle = item.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal };
                if (!string.IsNullOrEmpty(item.GetString("FontName")))
                {
                    gauge.TypographyFontFamily = new FontFamily(item.GetString("FontName"));
                }
                // All gauge geometry comes from a layout built from the item's model. This method
                // supplies only colours and typography.
                gauge.Update(Telsaren.Studio.Services.RadialGaugeLayout.Preview(item.Model));
                return gauge;
            }
            case WebControlPreviewKind.MeterBar:
            {
                var meter = new Telsaren.StdLib.Desktop.MeterBarControl { PreviewColours = (Color.FromUInt32(Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Accent)), Color.FromUInt32(Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Border)), Color.FromUInt32(Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Foreground))), TypographyFontSize = item.GetDouble("FontSize"), TypographyFontWeight = item.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal, TypographyFontStyle = item.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal };
                if (!string.IsNullOrEmpty(item.GetString("FontName")))
                {
                    meter.TypographyFontFamily = new FontFamily(item.GetString("FontName"));
                }
                // Uses the same token-to-colour conversion and typography handling as the radial
                // gauge, but builds its layout with MeterBarLayout.
                meter.Update(Telsaren.Studio.Services.MeterBarLayout.Preview(item.Model));
                return meter;
            }
            case WebControlPreviewKind.ProgressBar:
            {
                double minimum = item.GetDouble("Minimum");
                double maximum = item.GetDouble("Maximum");
                // Indeterminate bars have no real value, so the preview shows them half full. With
                // Minimum 0 and Maximum 10 the value becomes 5. An empty or inverted range uses
                // Minimum.
                double value = item.GetBoolean("Indeterminate")
                    ? maximum > minimum ? minimum + (maximum - minimum) * .5 : minimum
                    : item.GetDouble("Value");
                // The same clamped fraction as the slider. Out-of-range values give an empty or
                // full bar, and a non-positive range gives an empty bar.
                double fraction = maximum > minimum ? Math.Clamp((value - minimum) / (maximum - minimum), 0, 1) : 0;
                return new Border
                {
                    Background = ParseColour(tokens.FieldBackground),
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Height = 20,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new Border
                    {
                        Background = ParseColour(tokens.Accent),
                        CornerRadius = new CornerRadius(5),
                        Width = Math.Max(0, (rect.Width - 2) * fraction),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        IsHitTestVisible = false
                    }
                };
            }
            case WebControlPreviewKind.Separator:
                // NaN leaves that dimension unset. A vertical separator therefore takes Thickness
                // as its width and stretches in height, and a horizontal one does the reverse.
                return new Border { Background = ParseColour(tokens.Border), Width = item.GetString("Orientation") == "Vertical" ? item.GetDouble("Thickness") : double.NaN, Height = item.GetString("Orientation") == "Vertical" ? double.NaN : item.GetDouble("Thickness"), HorizontalAlignment = item.GetString("Orientation") == "Vertical" ? HorizontalAlignment.Center : HorizontalAlignment.Stretch, VerticalAlignment = item.GetString("Orientation") == "Vertical" ? VerticalAlignment.Stretch : VerticalAlignment.Center };
            case WebControlPreviewKind.Spinner:
            {
                // A fixed fallback colour is used whenever the effective colour cannot be turned
                // into a Color value.
                Color colour = ParseColourValue(EffectivePreviewColour(item, "Colour", tokens)) ?? Color.FromUInt32(0xFF2563EB);
                return new Telsaren.StdLib.Desktop.SpinnerControl
                {
                    Width = 24,
                    Height = 24,
                    DesignerFrozen = true,
                    FrozenPhaseDegrees = 135,
                    ExplicitColourArgb = (uint)colour.A << 24 | (uint)colour.R << 16 | (uint)colour.G << 8 | colour.B,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            case WebControlPreviewKind.RadioButton:
            {
                // A fresh random group name per preview keeps this radio out of any shared group.
                // Its checked state then follows only the item's Checked property and is not
                // cleared by other radio buttons on the page.
                var radio = new RadioButton { Content = item.GetString("Text"), IsChecked = item.GetBoolean("Checked"), GroupName = Guid.NewGuid().ToString("N"), IsHitTestVisible = false, Foreground = ParseColour(tokens.Foreground), VerticalAlignment = VerticalAlignment.Center };
                ApplyPreviewTypography(radio, item);
                // A transparent background, unlike a null one, makes the whole box hit-testable in
                // Avalonia. The item can then be picked up anywhere inside its bounds.
                return new Border { Background = Brushes.Transparent, Child = radio };
            }
            case WebControlPreviewKind.CheckBox:
            {
                var checkBox = new CheckBox { Content = item.GetString("Text"), IsChecked = item.GetBoolean("Checked"), IsHitTestVisible = false, Foreground = ParseColour(tokens.Foreground), VerticalAlignment = VerticalAlignment.Center };
                ApplyPreviewTypography(checkBox, item);
                return new Border { Background = Brushes.Transparent, Child = checkBox };
            }
            case WebControlPreviewKind.ImageViewer:
                // An asset name that is empty or only whitespace shows the empty placeholder.
                // Otherwise the named asset is drawn with its stretch mode and alternative text.
                return string.IsNullOrWhiteSpace(item.GetString("AssetName")) ? CreateEmptyImageViewerPlaceholder(tokens) : CreateImagePreview(item.GetString("AssetName"), item.GetString("Stretch"), item.GetString("AlternativeText"), tokens, true);
            case WebControlPreviewKind.GroupBox:
            {
                // Group boxes and ContainerControl items share this kind. A container never shows
                // a caption, and a group box shows one only when ShowCaption is set and the
                // caption is non-empty.
                bool showCaption = item.Type != "ContainerControl" && item.GetBoolean("ShowCaption") && !string.IsNullOrEmpty(item.GetString("Caption"));
                bool isGroupBox = item.Type != "ContainerControl";
                // Group boxes read their own border thickness and corner radius, with negative
                // values clamped to 0. Containers always use 1px and radius 6.
                long borderThickness = isGroupBox ? Math.Max(0L, item.GetInteger("BorderThickness")) : 1L;
                long cornerRadius = isGroupBox ? Math.Max(0L, item.GetInteger("CornerRadius")) : 6L;
                // The border colour from the item is used only when it was set explicitly on the
                // model. Otherwise the theme border applies, even if the property has a default
                // value.
                IBrush borderBrush = isGroupBox && item.Model.HasExplicitProperty("BorderColour") ? ParseColour(item.GetString("BorderColour")) : ParseColour(tokens.Border);
                var group = new Grid { Background = ParseColour(tokens.Surface) };
                group.Children.Add(new Border
                {
                    Margin = new Thickness(0, showCaption ? 10 : 0, 0, 0),
                    BorderBrush = borderBrush,
                    BorderThickness = new Thickness(borderThickness),
                    CornerRadius = new CornerRadius(cornerRadius),
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false
                });
                if (showCaption)
                {
                    var caption = new TextBlock
                    {
                        Text = item.GetString("Caption"),
                        Foreground = isGroupBox && item.Model.HasExplicitProperty("CaptionColour") ? ParseColour(item.GetString("CaptionColour")) : ParseColour(tokens.Foreground),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    ApplyPreviewTypography(caption, item);
                    group.Children.Add(new Border
                    {
                        Margin = new Thickness(WebButtonHorizontalPadding, 0, 0, 0),
                        Padding = new Thickness(4, 0),
                        Background = ParseColour(tokens.Surface),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        IsHitTestVisible = false,
                        Child = caption
                    });
                }
                if (item.Type == "ContainerControl")
                {
                    var canvas = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
                    // Draws the container's class controls scaled into an inset area. A 200 × 100
                    // rectangle gives Rect(13, 9, 174, 78). With no view model or no preview for
                    // that class, an empty list is passed.
                    AddReusablePreview(canvas, _vm?.ContainerPreview(item.Model.InstanceClass)?.Controls ?? new List<WebControlModel>(), new Rect(13, 9, Math.Max(0, rect.Width - 26), Math.Max(0, rect.Height - 22)), tokens, 1);
                    group.Children.Add(canvas);
                }
                return group;
            }
            case WebControlPreviewKind.TabPanel:
            {
                // Clamps SelectedTabIndex into the slot range. With no slots the upper bound is 0,
                // so the index becomes 0 even though no header exists. The checked cast throws
                // when the value does not fit in an int.
                int selectedTabIndex = Math.Clamp(checked((int)item.GetInteger("SelectedTabIndex")), 0, Math.Max(0, item.Model.Slots.Count - 1));
                var headers = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(6, 6, 6, 0), VerticalAlignment = VerticalAlignment.Top };
                for (int index = 0; index < item.Model.Slots.Count; index++)
                {
                    // The loop variable is copied because a C# for loop shares one variable across
                    // iterations. Without the copy, every header's handlers would see the final
                    // index.
                    int tabIndex = index;
                    bool selected = tabIndex == selectedTabIndex;
                    var caption = new TextBlock
                    {
                        Text = item.Model.Slots[tabIndex].Caption,
                        Foreground = ParseColour(selected ? tokens.Accent : tokens.Foreground),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxLines = 1
                    };
                    ApplyPreviewTypography(caption, item);
                    ToolTip.SetTip(caption, item.Model.Slots[tabIndex].Caption);
                    if (selected)
                    {
                        // The selected tab gets accent text, a semibold weight and an accent
                        // underline. Unselected tabs keep the normal weight and a transparent
                        // underline.
                        caption.FontWeight = FontWeight.SemiBold;
                    }
                    Control headerContent = caption;
                    // With close buttons, the caption and button go into one header chrome. A
                    // click on the button is passed on with the item and event so the view can
                    // handle the close.
                    if (item.GetBoolean("ShowCloseButtons"))
                    {
                        var closeButton = new Telsaren.StdLib.Desktop.TabHeaderCloseButton();
                        closeButton.SetAccessibleName(item.Model.Slots[tabIndex].Caption);
                        closeButton.Click += (sender, e) => OnPreviewTabCloseClick(item, e);
                        headerContent = new Telsaren.StdLib.Desktop.TabHeaderChrome(caption, closeButton);
                    }
                    var tab = new Border
                    {
                        Tag = $"WebTabHeader:{tabIndex}",
                        MinHeight = 38,
                        Padding = new Thickness(WebButtonHorizontalPadding, 6),
                        Background = Brushes.Transparent,
                        BorderBrush = ParseColour(selected ? tokens.Accent : "#00000000"),
                        BorderThickness = new Thickness(0, 0, 0, 3),
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Child = headerContent
                    };
                    // Pressing a header passes the item, its own captured index, the header border
                    // and the event to the view.
                    tab.PointerPressed += (sender, e) => OnPreviewTabHeaderPressed(item, tabIndex, tab, e);
                    headers.Children.Add(tab);
                }
                var tabPanel = new Grid { RowDefinitions = new RowDefinitions("45,*"), Background = ParseColour(tokens.Surface), ClipToBounds = true };
                var strip = new WebTabPanelHeaderStrip(
                    headers,
                    selectedTabIndex,
                    item.Model.Slots.Select((slot, slotIndex) => CreateTabMenuEntry(slot, slotIndex, selectedTabIndex)).ToArray(),
                    selection => SelectPreviewTab(item, selection));
                strip.OverflowButton.Foreground = ParseColour(tokens.Foreground);
                var headerBorder = new Border
                {
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new ThemeVariantScope
                    {
                        RequestedThemeVariant = _vm.EffectiveThemeMode == WebThemeMode.Dark ? ThemeVariant.Dark : ThemeVariant.Light,
                        Child = strip
                    },
                    ClipToBounds = true
                };
                Grid.SetRow(headerBorder, 0);
                tabPanel.Children.Add(headerBorder);
                var outline = new Border { BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), IsHitTestVisible = false };
                // The outline spans both grid rows and ignores hit tests, so it draws the rounded
                // frame over the headers without blocking their clicks.
                Grid.SetRowSpan(outline, 2);
                tabPanel.Children.Add(outline);
                return tabPanel;
            }
            case WebControlPreviewKind.Canvas:
            {
                // Status reads "Accessibility ready" only when the view model reports no
                // diagnostics for the item. Any non-zero count gives the other message.
                string status = _vm?.AccessibilityDiagnostics(item).Count == 0 ? "Accessibility ready" : "Needs accessible name";
                var content = new Grid();
                // The backdrop image goes in first so the name, size and status text are drawn on
                // top of it.
                content.Children.Add(CreateImagePreview(item.GetString("BackdropAssetName"), item.GetString("BackdropStretch"), "", tokens, false));
                content.Children.Add(new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock { Text = item.Name, FontWeight = FontWeight.SemiBold, Foreground = ParseColour(tokens.Foreground), HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = $"Paint · {Math.Round(rect.Width)} × {Math.Round(rect.Height)}", FontSize = 11, Opacity = .72, Foreground = ParseColour(tokens.Foreground), HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = status, FontSize = 10, Opacity = .62, Foreground = ParseColour(tokens.Foreground), HorizontalAlignment = HorizontalAlignment.Center }
                    }
                });
                return new Border { Background = ParseColour(tokens.Surface), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), Child = content };
            }
            case WebControlPreviewKind.Chart:
                return CreateChartPreview(item, tokens);
            case WebControlPreviewKind.TreeView:
            {
                // A non-positive RowHeight means 28, and any height below 20 is raised to 20. A
                // RowHeight of 12 therefore gives 20.
                long rowHeight = Math.Max(20L, item.GetInteger("RowHeight") > 0L ? item.GetInteger("RowHeight") : 28L);
                var preview = new StackPanel { IsHitTestVisible = false };
                // Three fixed sample rows, a root and two nodes at level 1, show the tree's indent
                // and row height. The item's real data is not used.
                AddTreePreviewRow(preview, rowHeight, item, tokens, "TreeView", 0, true);
                AddTreePreviewRow(preview, rowHeight, item, tokens, "Parent node", 1, false);
                AddTreePreviewRow(preview, rowHeight, item, tokens, "Child node", 1, false);
                return new Border
                {
                    Background = ParseColour(tokens.FieldBackground),
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Child = preview
                };
            }
            case WebControlPreviewKind.PDFViewer:
            {
                string resourceName = item.GetString("ResourceName");
                var viewer = new StackPanel { IsHitTestVisible = false, Margin = new Thickness(WebButtonHorizontalPadding, 10), Spacing = 8 };
                var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // The toolbar is a fixed row of labelled chips that look like the viewer's paging,
                // zoom, fit, search and download controls. None of them respond to input.
                foreach (string glyph in new[] { "‹", "1 / 1", "›", "−", "100%", "+", "⤢", "⌕", "↓" })
                {
                    toolbar.Children.Add(new Border
                    {
                        BorderBrush = ParseColour(tokens.Border),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6, 2),
                        Child = new TextBlock { Text = glyph, FontSize = 10, Foreground = ParseColour(tokens.Foreground), Opacity = .75 }
                    });
                }
                viewer.Children.Add(toolbar);
                // A zero-height border with only a bottom edge draws a 1px divider under the
                // toolbar.
                viewer.Children.Add(new Border { Height = 0, BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(0, 0, 0, 1) });
                var placeholder = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 7, Margin = new Thickness(0, 14, 0, 8) };
                placeholder.Children.Add(new TextBlock { Text = "PDF", FontSize = 15, FontWeight = FontWeight.Bold, Foreground = ParseColour(tokens.Accent), HorizontalAlignment = HorizontalAlignment.Center });
                // Shows the resource name, trimmed with an ellipsis, or a no-document message when
                // the name is empty or whitespace.
                placeholder.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(resourceName) ? "No document loaded." : resourceName, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 10.5, Foreground = ParseColour(tokens.Foreground), Opacity = .7, HorizontalAlignment = HorizontalAlignment.Center });
                viewer.Children.Add(placeholder);
                return new Border
                {
                    Background = ParseColour(tokens.FieldBackground),
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Child = viewer
                };
            }
            case WebControlPreviewKind.MarkdownViewer:
            {
                string markdown = item.GetString("MarkdownText");
                string heading = null;
                string paragraph = null;
                // Scans the markdown for the first heading and the first non-heading line,
                // stopping once both are found. Trimming each line also removes the carriage
                // return left by CRLF line ends.
                foreach (string rawLine in markdown.Split('\n'))
                {
                    string line = rawLine.Trim();
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    if (heading == null && line.StartsWith('#'))
                    {
                        // All leading '#' marks are stripped, so "## Intro" gives "Intro". A bare
                        // "#" gives an empty heading, which falls back to the default title below.
                        heading = line.TrimStart('#').Trim();
                    }
                    else if (paragraph == null && !line.StartsWith('#'))
                    {
                        paragraph = line;
                    }
                    if (heading != null && paragraph != null)
                    {
                        break;
                    }
                }
                long padding = Math.Max(0L, item.GetInteger("Padding"));
                var content = new StackPanel { Spacing = 4 };
                content.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(heading) ? "Markdown report" : heading,
                    Foreground = ParseColour(EffectivePreviewColour(item, "HeadingColour", tokens)),
                    FontWeight = FontWeight.Bold,
                    TextWrapping = item.GetBoolean("WrapText") ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = Math.Max(1, item.GetDouble("BaseFontSize") * Math.Max(0.1, item.GetDouble("Heading1Scale")))
                });
                content.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(paragraph) ? "Formatted text, lists, tables, and code" : paragraph,
                    Foreground = ParseColour(EffectivePreviewColour(item, "TextColour", tokens)),
                    TextWrapping = item.GetBoolean("WrapText") ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = Math.Max(1, item.GetDouble("BaseFontSize"))
                });
                // A fixed "Quotation" sample with a 3px left rule shows the blockquote colours,
                // whatever the markdown contains.
                content.Children.Add(new Border
                {
                    BorderBrush = ParseColour(EffectivePreviewColour(item, "BlockquoteBorderColour", tokens)),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = "Quotation",
                        Foreground = ParseColour(EffectivePreviewColour(item, "BlockquoteTextColour", tokens)),
                        TextWrapping = item.GetBoolean("WrapText") ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        FontSize = Math.Max(1, item.GetDouble("BaseFontSize"))
                    }
                });
                return new Border
                {
                    Padding = new Thickness(padding),
                    Background = ParseColour(item.GetString("BackgroundColour")),
                    BorderBrush = ParseColour(EffectivePreviewColour(item, "BorderColour", tokens)),
                    BorderThickness = item.GetBoolean("HasBorder") ? new Thickness(Math.Max(0L, item.GetInteger("BorderThickness"))) : new Thickness(0),
                    CornerRadius = new CornerRadius(Math.Max(0L, item.GetInteger("CornerRadius"))),
                    Child = content
                };
            }
            case WebControlPreviewKind.Label:
            {
                // Only "Centre" and "Right" change the alignment. Any other value, including an
                // empty one, gives left alignment.
                TextAlignment alignment = item.GetString("TextAlignment") switch
                {
                    "Centre" => TextAlignment.Center,
                    "Right" => TextAlignment.Right,
                    _ => TextAlignment.Left
                };
                string text = item.GetString("Text");
                var label = new TextBlock
                {
                    Text = text,
                    Foreground = ParseColour(EffectivePreviewColour(item, "TextColour", tokens)),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = alignment,
                    TextWrapping = item.GetBoolean("Multiline") ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    TextTrimming = item.GetBoolean("Multiline") ? TextTrimming.None : TextTrimming.CharacterEllipsis
                };
                ApplyPreviewTypography(label, item);
                Control content = label;
                // An empty label would otherwise be invisible on the canvas. The outline is placed
                // under the text so the item's bounds can still be seen and selected.
                if (string.IsNullOrEmpty(text))
                {
                    var outlined = new Grid();
                    outlined.Children.Add(CreateEmptyControlOutline(tokens));
                    outlined.Children.Add(label);
                    content = outlined;
                }
                return new Border { Background = Brushes.Transparent, Child = content };
            }
            case WebControlPreviewKind.NavigationBar:
            {
                var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
                // Brand text, links, separators and the collapse glyph all share this one brush.
                // The explicit TextColour is used only when set on the model.
                IBrush foreground = item.Model.HasExplicitProperty("TextColour") ? ParseColour(item.GetString("TextColour")) : ParseColour(tokens.Foreground);
                bar.Children.Add(CreateNavigationPreviewText(item, tokens, foreground, item.GetString("Text"), false));
                var entries = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                // Hidden entries are skipped entirely. Separators become a vertical bar glyph, and
                // disabled entries are shown at reduced opacity.
                foreach (WebNavigationBarItemModel entry in item.Model.NavigationItems.Where(candidate => candidate.Visible))
                {
                    if (entry.IsSeparator)
                    {
                        entries.Children.Add(CreateNavigationPreviewText(item, tokens, foreground, "│", false));
                    }
                    else
                    {
                        var link = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Opacity = entry.Enabled ? 1 : .55 };
                        if (entry.Symbol != "None")
                        {
                            link.Children.Add(new SystemSymbolIcon { Symbol = entry.Symbol, Width = 16, Height = 16, Foreground = foreground });
                        }
                        // Entries with children get a down-chevron after their text, showing that
                        // they open a submenu.
                        string linkText = string.Concat(entry.Text, entry.Children.Count > 0 ? " ⌄" : "");
                        Guid? selectedId = item.Model.SelectedNavigationItemId;
                        // Only the entry whose Id equals the model's selected navigation item id
                        // is drawn as selected. A null selection matches nothing.
                        link.Children.Add(CreateNavigationPreviewText(item, tokens, foreground, linkText, selectedId == entry.Id));
                        entries.Children.Add(link);
                    }
                }
                bar.Children.Add(entries);
                // Measuring with unlimited width gives the bar's natural width with every entry
                // shown. The Automatic mode below compares that width with the space available.
                bar.Measure(new Size(double.PositiveInfinity, 38));
                string collapseMode = item.GetString("CollapseMode");
                int previewWidth = _vm.PreviewWidth;
                bool collapse;
                // Always and Never ignore the preview width. Any other mode collapses below 600.
                // CompactAndMedium also collapses below 1024, and Automatic then checks whether
                // the entries fit.
                if (collapseMode == "Always")
                {
                    collapse = true;
                }
                else if (collapseMode == "Never")
                {
                    collapse = false;
                }
                else if (previewWidth < 600)
                {
                    collapse = true;
                }
                else if (collapseMode == "CompactAndMedium" && previewWidth < 1024)
                {
                    collapse = true;
                }
                else if (collapseMode == "Automatic")
                {
                    // Collapses when the rounded-up natural width is larger than the usable width
                    // (rectangle minus 14) rounded down, plus 1px slack. With width 300, a natural
                    // width of 287.3 gives 288 > 287 and collapses, while 286.2 gives 287 and
                    // fits.
                    collapse = Math.Ceiling(bar.DesiredSize.Width) > Math.Floor(rect.Width - 14) + 1;
                }
                else
                {
                    collapse = false;
                }
                if (collapse)
                {
                    // When collapsed, the entries are removed and a menu glyph is added after the
                    // brand text, so only those two remain.
                    bar.Children.Remove(entries);
                    bar.Children.Add(CreateNavigationPreviewText(item, tokens, foreground, "☰", false));
                }
                return new Border
                {
                    Background = item.Model.HasExplicitProperty("BackgroundColour") ? ParseColour(item.GetString("BackgroundColour")) : ParseColour(tokens.Surface),
                    BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 0),
                    ClipToBounds = true,
                    Child = bar
                };
            }
            case WebControlPreviewKind.Link:
            {
                // Text is styled as a link only when the item is enabled and has a non-empty URL.
                // Otherwise it uses the plain foreground without an underline.
                bool isLink = item.Enabled && !string.IsNullOrEmpty(item.GetString("URL"));
                string text = item.GetString("Text");
                var linkText = new TextBlock
                {
                    Text = text,
                    Foreground = ParseColour(isLink ? tokens.LinkForeground : tokens.Foreground),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextDecorations = isLink ? TextDecorations.Underline : null,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                ApplyPreviewTypography(linkText, item);
                Control content = linkText;
                // As with the label, an empty link gets an outline under it so its bounds stay
                // visible in the designer.
                if (string.IsNullOrEmpty(text))
                {
                    var outlined = new Grid();
                    outlined.Children.Add(CreateEmptyControlOutline(tokens));
                    outlined.Children.Add(linkText);
                    content = outlined;
                }
                return new Border { Background = Brushes.Transparent, Child = content };
            }
            default:
                // Any preview kind without a case here throws rather than showing a blank control.
                // A new kind needs its own branch in this switch.
                throw new ArgumentOutOfRangeException(nameof(item), item.Descriptor.PreviewKind, "The Web control has no deliberate designer preview implementation.");
        }
    }
}
