/*
 * Builds the static design-surface preview for one web designer item, choosing a branch by the
 * item's descriptor preview kind. Each branch reads the item's typed properties (GetString,
 * GetBoolean, GetInteger, GetDouble, GetStringList), resolves colours from the theme tokens
 * through ParseColour, Mix and EffectivePreviewColour, and returns a newly built Avalonia control
 * tree. The laid-out rectangle supplies the width and height used for proportional pieces such as
 * the slider fill, the progress bar, list box column widths, container insets and the navigation
 * bar's collapse test. Many branches set IsHitTestVisible to false so pointer input goes to the
 * designer surface; the tab panel's headers stay clickable. A preview kind with no branch throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView
{
    /// <summary>
    /// Returns a new control on every call and keeps no state of its own; rect is the item's placed
    /// rectangle, and tokens is the theme colour set every branch draws from.
    /// </summary>
    private Control CreateControlContent(WebDesignerItemViewModel item, WebGridControlRect rect, WebThemeTokens tokens)
    {
        // Every case returns or throws, so nothing runs after the switch; adding a preview kind
        // needs its own case or it reaches the throwing default.
        switch (item.Descriptor.PreviewKind)
        {
            case WebControlPreviewKind.Button:
            case WebControlPreviewKind.ToggleButton:
            {
                // Button and ToggleButton share one look; the Style string picks the palette and
                // any value other than Secondary or Destructive, including an empty one, falls
                // back to the accent colours.
                var style = item.GetString("Style");
                var background = style switch { "Secondary" => tokens.Surface, "Destructive" => tokens.Destructive, _ => tokens.Accent };
                var foreground = style switch { "Secondary" => tokens.Foreground, "Destructive" => tokens.DestructiveForeground, _ => tokens.AccentForeground };
                // Only Secondary gets a distinct outline colour; the other styles give the border
                // the same colour as the fill, so the 1px border does not show as a separate line.
                var border = style == "Secondary" ? tokens.Border : background;
                // The rect width is passed to CreateWebButtonContent so the content can size
                // itself to the button, and ClipToBounds keeps it inside the rounded 6px frame.
                return new Border
                {
                    Background = ParseColour(background), BorderBrush = ParseColour(border),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(WebButtonHorizontalPadding, 8), ClipToBounds = true, Child = CreateWebButtonContent(item, foreground, rect.Width)
                };
            }
            case WebControlPreviewKind.TextInput:
            {
                // With an input mask, the typed text is fitted into the mask slots, so the field
                // shows the mask layout even when nothing is typed; that is why a non-null mask
                // counts as having text in the checks below.
                var typed = item.GetString("Text"); var maskSlots = PreviewInputMask(item); if (maskSlots is not null) typed = InputMaskGrammar.FitText(maskSlots, typed);
                // A password field swaps every character for a bullet and keeps the length, so a
                // fitted "abc" shows as "•••"; the mask is applied first so the bullet count
                // matches the fitted text.
                var shown = item.GetBoolean("Password") && typed.Length > 0 ? new string('•', typed.Length) : typed;
                // The placeholder is shown only when there is no mask and the typed text is empty.
                var hint = maskSlots is not null || !string.IsNullOrEmpty(typed) ? shown : item.GetString("PlaceholderText");
                var align = PreviewTextAlignment(item.GetString("TextAlignment"));
                // Real text takes the effective TextColour, while the placeholder uses the
                // foreground mixed with the field background at .4, so hint text reads dimmer than
                // entered text.
                var text = new TextBlock { Text = hint, Foreground = ParseColour(maskSlots is not null || !string.IsNullOrEmpty(typed) ? EffectivePreviewColour(item, "TextColour", tokens) : Mix(tokens.Foreground, tokens.FieldBackground, .4)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(WebButtonHorizontalPadding, 0, WebButtonHorizontalPadding, 0), TextAlignment = align, TextTrimming = TextTrimming.CharacterEllipsis }; ApplyPreviewTypography(text, item);
                Control content = text;
                // The reveal icon appears only for a password field that also asks for a reveal
                // button.
                if (item.GetBoolean("Password") && item.GetBoolean("HasPasswordRevealButton"))
                {
                    // The right margin drops to 4 because the icon column now supplies the gap on
                    // that side.
                    text.Margin = new Thickness(WebButtonHorizontalPadding, 0, 4, 0);
                    var reveal = new SystemSymbolIcon { Symbol = "Hidden", Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = ParseColour(tokens.Foreground) };
                    // The text fills the star column and the icon sits in a fixed 35px column on
                    // the right.
                    var wrap = new Grid { ColumnDefinitions = new ColumnDefinitions("*,35") }; Grid.SetColumn(reveal, 1); wrap.Children.Add(text); wrap.Children.Add(reveal); content = wrap;
                }
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = content };
            }
            case WebControlPreviewKind.TextView:
            {
                var typed = item.GetString("Text");
                // A multi-line text view falls back to the placeholder only when Text is empty; it
                // has no mask or password handling.
                var hint = string.IsNullOrEmpty(typed) ? item.GetString("PlaceholderText") : typed;
                var align = PreviewTextAlignment(item.GetString("TextAlignment"));
                // Unlike the single-line input, the text wraps and gets 8px of vertical margin,
                // and the trimming ellipsis applies only once wrapping runs out of height.
                var text = new TextBlock { Text = hint, Foreground = ParseColour(string.IsNullOrEmpty(typed) ? Mix(tokens.Foreground, tokens.FieldBackground, .4) : EffectivePreviewColour(item, "TextColour", tokens)), Margin = new Thickness(WebButtonHorizontalPadding, 8), TextAlignment = align, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis }; ApplyPreviewTypography(text, item);
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = text };
            }
            case WebControlPreviewKind.NumericInput:
            {
                // DecimalPlaces is narrowed with a checked cast, so a value outside the int range
                // throws an OverflowException. N adds group separators and F does not; with two
                // decimals and an English culture, 1234.5 shows as "1,234.50" or "1234.50".
                // CurrentCulture makes the separators follow the machine running the designer.
                var value = item.GetDouble("Value"); var decimals = checked((int)item.GetInteger("DecimalPlaces")); var format = item.GetBoolean("UseGroupingSeparators") ? $"N{decimals}" : $"F{decimals}";
                return CreateNumericInputPreview(item, value.ToString(format, CultureInfo.CurrentCulture), item.GetString("PlaceholderText"), item.GetString("TextAlignment"), EffectivePreviewColour(item, "TextColour", tokens), item.GetBoolean("HasUpDownButtons"), tokens);
            }
            case WebControlPreviewKind.SearchField:
            {
                // The clear button shows only when there is text, HasClearButton is set, and the
                // item is both enabled and not read-only, matching when a user could clear the
                // field.
                var value = item.GetString("Text"); var canClear = value.Length > 0 && item.GetBoolean("HasClearButton") && item.Enabled && !item.GetBoolean("ReadOnly");
                return CreateSearchFieldPreview(item, value, item.GetString("PlaceholderText"), item.GetString("TextAlignment"), EffectivePreviewColour(item, "TextColour", tokens), canClear, tokens);
            }
            case WebControlPreviewKind.TagInput:
            {
                // With no tags set, two sample chips stand in, so the chip styling stays visible
                // in the designer.
                var tags = item.GetStringList("Tags"); if (tags.Count == 0) tags = ["alpha", "beta"];
                var multiline = item.GetBoolean("Multiline");
                Panel tagPanel = multiline ? new WrapPanel { Orientation = Orientation.Horizontal } : new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                foreach (var tagText in tags)
                {
                    // The colour lookups pass tokens.Accent and tokens.AccentForeground alongside
                    // the property names; they depend only on the item, so every chip gets the
                    // same colours.
                    var backgroundText = ResolveTagColour(item, "TagBackgroundColour", tokens.Accent); var textText = ResolveTagColour(item, "TagTextColour", tokens.AccentForeground);
                    // A corner radius of 999 rounds any normal chip height into a pill, and
                    // MaxWidth 160 with an ellipsis shortens long tag text.
                    var chip = new Border { Background = ParseColour(backgroundText), CornerRadius = new CornerRadius(999), VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 1), Child = new TextBlock { Text = tagText, Foreground = ParseColour(textText), FontSize = 11, MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis } };
                    tagPanel.Children.Add(chip);
                }
                // The placeholder is always shown after the chips, dimmed the same way as other
                // placeholders, standing for the entry box where new tags are typed.
                var entryHint = new TextBlock { Text = item.GetString("PlaceholderText"), Foreground = ParseColour(Mix(tokens.Foreground, tokens.FieldBackground, .4)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0), TextTrimming = TextTrimming.CharacterEllipsis }; ApplyPreviewTypography(entryHint, item);
                var editor = new StackPanel { Spacing = 4 };
                // In single-line mode the chips and hint share one centred horizontal row; in
                // multiline mode the chip panel sits above the hint.
                if (!multiline) { editor.VerticalAlignment = VerticalAlignment.Center; var inline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center }; inline.Children.Add(tagPanel); inline.Children.Add(entryHint); editor.Children.Add(inline); }
                else { editor.Children.Add(tagPanel); editor.Children.Add(entryHint); }
                // ClipToBounds hides chips that run past the field so they do not paint over
                // neighbouring controls.
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(4, 2), ClipToBounds = true, Child = editor };
            }
            case WebControlPreviewKind.SegmentedButton:
            {
                // SegmentedButtonLayout.Preview turns the raw Segments string and selection
                // settings into the rows and selection flags shown below.
                var preview = Telsaren.Studio.Services.SegmentedButtonLayout.Preview(item.GetString("Segments"), item.GetString("SelectionMode"), item.GetBoolean("AllowEmptySelection"), item.GetBoolean("EqualSegmentWidths"));
                // Hit testing is off so clicking a segment selects the item in the designer
                // instead of toggling the segment.
                var view = new SegmentedButtonView { IsEnabled = item.Enabled, IsHitTestVisible = false };
                // The icon factory treats symbol 0 as no icon and uses every other value as an
                // index into SystemSymbolCatalog.Symbols.
                view.SetPreviewAppearance(ParseColour(Mix(tokens.Foreground, tokens.Surface, .08)), ParseColour(tokens.Border), ParseColour(tokens.Foreground), ParseColour(tokens.AccentStrong), ParseColour(tokens.AccentStrongForeground), symbol => symbol == 0 ? null : new SystemSymbolIcon { Symbol = SystemSymbolCatalog.Symbols[symbol].Name, Width = 16, Height = 16, PreserveArtworkSourceFrame = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                // Font family is replaced only when FontName is non-empty, so an empty name keeps
                // the control's own default font.
                view.TypographyFontSize = item.GetDouble("FontSize"); view.TypographyFontWeight = item.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal; view.TypographyFontStyle = item.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal; if (!string.IsNullOrEmpty(item.GetString("FontName"))) view.TypographyFontFamily = new FontFamily(item.GetString("FontName"));
                // The Segments string is parsed again to build one image per segment in parse
                // order, with null where a segment has symbol 0, tinted with the foreground token.
                view.Update([.. preview.Rows], preview.Multiple, preview.EqualSegmentWidths, 0, [.. Telsaren.Studio.Services.SegmentedButtonLayout.Parse(item.GetString("Segments")).Select(value => value.Symbol == 0 ? null : Telsaren.Studio.Controls.SystemSymbolIcon.ImageFor(value.Symbol, tokens.Foreground))]);
                return view;
            }
            case WebControlPreviewKind.RadioGroup:
            {
                // SelectedRowIndex is compared with each row index, so -1 or any index past the
                // last row leaves every choice unchecked.
                var rows = item.GetStringList("Rows"); var selected = item.GetInteger("SelectedRowIndex");
                // Clipping is on only for horizontal orientation, where a row of choices can run
                // past the item's width.
                var panel = new StackPanel { Spacing = item.GetInteger("RowSpacing"), Orientation = item.GetString("Orientation") == "Horizontal" ? Orientation.Horizontal : Orientation.Vertical, ClipToBounds = item.GetString("Orientation") == "Horizontal" };
                // The RadioButtonMinHeight resource is set on the panel so radio buttons inside it
                // whose template reads that key pick up the row height; zero or a negative
                // RowHeight falls back to 28.
                var rowHeight = item.GetInteger("RowHeight"); panel.Resources["RadioButtonMinHeight"] = rowHeight > 0 ? rowHeight : 28d;
                // An empty row list still shows one disabled radio button labelled
                // RadioButtonGroup, so the item does not render blank.
                if (rows.Count == 0)
                {
                    var placeholder = new RadioButton { Content = "RadioButtonGroup", IsEnabled = false, IsHitTestVisible = false }; ApplyPreviewTypography(placeholder, item); panel.Children.Add(placeholder);
                }
                for (var index = 0; index < rows.Count; index++)
                {
                    // Each choice keeps the theme foreground and the item's typography; hit
                    // testing is off so clicks select the item instead of a choice.
                    var choice = new RadioButton { Content = rows[index], IsChecked = index == selected, IsHitTestVisible = false, Foreground = ParseColour(tokens.Foreground) }; ApplyPreviewTypography(choice, item);
                    panel.Children.Add(choice);
                }
                return panel;
            }
            case WebControlPreviewKind.Dropdown:
                // SelectedRowIndex is narrowed with a checked cast, so a value outside the int
                // range throws an OverflowException; the Border wrapper only hosts the combo box.
                return new Border { Child = new ComboBox { ItemsSource = item.GetStringList("Rows"), SelectedIndex = checked((int)item.GetInteger("SelectedRowIndex")), IsHitTestVisible = false, Foreground = ParseColour(tokens.Foreground), Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch } };
            case WebControlPreviewKind.EditableDropDown:
            {
                var rows = item.GetStringList("Items");
                // Sorted orders rows by ordinal comparison ignoring case, so "beta", "Alpha"
                // becomes "Alpha", "beta"; without Sorted the stored order is kept.
                var orderedRows = item.GetBoolean("Sorted") ? rows.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray() : rows;
                // AutoComplete maps to text search, and the shown text, items and placeholder come
                // from the Text, Items and Placeholder properties.
                return new Border { Child = new ComboBox { IsEditable = true, IsTextSearchEnabled = item.GetBoolean("AutoComplete"), Text = item.GetString("Text"), ItemsSource = orderedRows, PlaceholderText = item.GetString("Placeholder"), IsHitTestVisible = false, Foreground = ParseColour(tokens.Foreground), Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch } };
            }
            case WebControlPreviewKind.ListBox:
            {
                // ColumnCount is narrowed with a checked cast; the preview draws at most four
                // columns, so a count of 6 shows 4 while headers, alignments and widths are still
                // built for all 6.
                var columns = checked((int)item.GetInteger("ColumnCount"));
                var visibleColumns = Math.Min(columns, 4);
                var headers = ControlInspectorView.GetListBoxDesignerPreviewHeaders(item.GetString("InitialColumns"), columns);
                var alignments = ControlInspectorView.GetListBoxColumnTextAlignmentsForEditor(item.GetString("ColumnTextAlignments"), columns);
                var borderThickness = item.GetBoolean("HasBorder") ? 1 : 0;
                // The viewport excludes the border on both sides, so a 200px wide item with a
                // border lays columns over 198px; the result never drops below zero.
                var viewportWidth = Math.Max(0, rect.Width - borderThickness * 2);
                // Column widths are derived from the ColumnWidths string, the full column count
                // and this viewport width.
                var columnWidths = ListBoxPreviewColumnWidths(item.GetString("ColumnWidths"), columns, viewportWidth);
                var panel = new StackPanel { IsHitTestVisible = false, Spacing = 0 };
                // Zero visible columns show only a dimmed "No columns" note and skip the header
                // and rows.
                if (visibleColumns == 0)
                {
                    panel.Children.Add(new TextBlock { Text = "No columns", Margin = new Thickness(8), Foreground = ParseColour(tokens.Foreground), Opacity = .65 });
                }
                else
                {
                    if (item.GetBoolean("HasHeaders"))
                    {
                        // The header row passes -1 as its row index and isHeader true, and it
                        // appears only when HasHeaders is set.
                        panel.Children.Add(CreateListBoxPreviewRow(headers, alignments, columnWidths, visibleColumns, -1, isHeader: true));
                    }
                    var selectedIndex = item.GetInteger("SelectedRowIndex");
                    // At most the first five rows are drawn so a long initial list does not
                    // overflow the preview.
                    var rows = item.GetStringList("Rows").Take(5).ToArray();
                    for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
                    {
                        // Each row string goes into the first cell only; the other visible cells
                        // stay null and render empty.
                        var cells = new string[visibleColumns];
                        cells[0] = rows[rowIndex];
                        panel.Children.Add(CreateListBoxPreviewRow(
                            cells,
                            alignments,
                            columnWidths,
                            visibleColumns,
                            rowIndex,
                            rowIndex == selectedIndex));
                    }
                    // The "No initial rows" note appears below any header when the row list is
                    // empty.
                    if (rows.Length == 0)
                    {
                        panel.Children.Add(new TextBlock { Text = "No initial rows", Margin = new Thickness(8), Foreground = ParseColour(tokens.Foreground), Opacity = .65 });
                    }
                }
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border),
                    BorderThickness = new Thickness(item.GetBoolean("HasBorder") ? 1 : 0), CornerRadius = new CornerRadius(6),
                    ClipToBounds = true, Child = panel };
            }
            case WebControlPreviewKind.Slider:
            {
                var min = item.GetDouble("Minimum"); var max = item.GetDouble("Maximum"); var value = item.GetDouble("Value");
                // The thumb centre moves along a track shortened by one radius at each end. With
                // minimum 0, maximum 100, value 25 and width 220: percent .25, track 200, thumb
                // offset 10 + 50 = 60. A span of zero or less gives percent 0, and values outside
                // the range are clamped to the ends.
                var span = max - min; var percent = span > 0 ? Math.Clamp((value - min) / span, 0, 1) : 0; var thumbRadius = 10d; var trackLength = Math.Max(0, rect.Width - 2 * thumbRadius); var thumbOffset = thumbRadius + percent * trackLength;
                // The grid stacks three layers: the full track, the accent fill that ends at the
                // thumb centre, and the 20px thumb whose left margin is the offset minus the
                // radius (50 in the example above).
                return new Grid { Height = 20, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Children =
                {
                    new Border { Background = ParseColour(tokens.Border), CornerRadius = new CornerRadius(4), Height = 8, VerticalAlignment = VerticalAlignment.Center },
                    new Border { Background = ParseColour(tokens.Accent), CornerRadius = new CornerRadius(4), Height = 8, Width = thumbOffset, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center },
                    new Border { Background = ParseColour(tokens.Surface), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), BoxShadow = WebSliderThumbBoxShadow, CornerRadius = new CornerRadius(thumbRadius), Height = 20, Width = 20, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(Math.Max(0, thumbOffset - thumbRadius), 0, 0, 0) }
                } };
            }
            // Date and time use the shared input preview with left alignment; only the date is
            // reformatted through FormatDatePreviewValue, while the time string is shown as
            // stored.
            case WebControlPreviewKind.Date: return CreateInputPreview(item, FormatDatePreviewValue(item.GetString("SelectedDate")), "Date", tokens, "Left");
            case WebControlPreviewKind.Time: return CreateInputPreview(item, item.GetString("SelectedTime"), "Time", tokens, "Left");
            case WebControlPreviewKind.Colour:
            {
                var colour = item.GetString("SelectedColour");
                // The inner border is the swatch, inset 5px inside the field frame and filled with
                // the SelectedColour string.
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(5),
                    Child = new Border { Background = ParseColour(colour), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) } };
            }
            case WebControlPreviewKind.RadialGauge:
            {
                // The gauge is given accent, border and foreground colours converted by
                // RadialGaugeLayout.ParseCss, plus the item's size, weight and style.
                var gauge = new RadialGaugeControl { PreviewColours = (Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Accent), Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Border), Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Foreground)), TypographyFontSize = item.GetDouble("FontSize"), TypographyFontWeight = item.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal, TypographyFontStyle = item.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal };
                if (!string.IsNullOrEmpty(item.GetString("FontName"))) gauge.TypographyFontFamily = new FontFamily(item.GetString("FontName"));
                // The gauge's geometry and values come from RadialGaugeLayout.Preview over the
                // whole model, not from the properties read here.
                gauge.Update(Telsaren.Studio.Services.RadialGaugeLayout.Preview(item.Model));
                return gauge;
            }
            case WebControlPreviewKind.MeterBar:
            {
                // The meter bar reuses RadialGaugeLayout.ParseCss for its colours but takes its
                // layout from MeterBarLayout.Preview.
                var meter = new MeterBarControl { PreviewColours = (Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Accent), Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Border), Telsaren.Studio.Services.RadialGaugeLayout.ParseCss(tokens.Foreground)), TypographyFontSize = item.GetDouble("FontSize"), TypographyFontWeight = item.GetBoolean("Bold") ? FontWeight.Bold : FontWeight.Normal, TypographyFontStyle = item.GetBoolean("Italic") ? FontStyle.Italic : FontStyle.Normal };
                if (!string.IsNullOrEmpty(item.GetString("FontName"))) meter.TypographyFontFamily = new FontFamily(item.GetString("FontName"));
                meter.Update(Telsaren.Studio.Services.MeterBarLayout.Preview(item.Model));
                return meter;
            }
            case WebControlPreviewKind.Progress:
            {
                // An indeterminate bar is drawn half full: minimum 0 and maximum 10 give a value
                // of 5; when maximum is not above minimum the value is the minimum.
                var min = item.GetDouble("Minimum"); var max = item.GetDouble("Maximum"); var value = item.GetBoolean("Indeterminate") ? (max > min ? min + (max - min) * .5 : min) : item.GetDouble("Value");
                var percent = max > min ? Math.Clamp((value - min) / (max - min), 0, 1) : 0;
                // The fill width subtracts 2 for the 1px border on each side, so a 202px bar at
                // 50% fills 100px; an empty range gives percent 0 and no fill.
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Height = 20, VerticalAlignment = VerticalAlignment.Center, Child = new Border { Background = ParseColour(tokens.Accent), CornerRadius = new CornerRadius(5), Width = Math.Max(0, (rect.Width - 2) * percent), HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false } };
            }
            case WebControlPreviewKind.Divider:
            {
                var vertical = item.GetString("Orientation") == "Vertical";
                // A vertical divider takes Thickness as its width and an automatic height that
                // stretches; a horizontal one takes it as its height and stretches across.
                return new Border { Background = ParseColour(tokens.Border), Width = vertical ? item.GetDouble("Thickness") : double.NaN, Height = vertical ? double.NaN : item.GetDouble("Thickness"), HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch, VerticalAlignment = vertical ? VerticalAlignment.Stretch : VerticalAlignment.Center };
            }
            case WebControlPreviewKind.Spinner:
            {
                // When the effective colour cannot be parsed, a fixed opaque ARGB value is used so
                // the spinner always has a colour.
                var colour = ParseColourValue(EffectivePreviewColour(item, "Colour", tokens)) ?? Color.FromUInt32(0xFF2563EB);
                // The spinner is frozen at a 135 degree phase so the designer shows a still frame
                // instead of an animation.
                return new SpinnerControl { Width = 24, Height = 24, DesignerFrozen = true, FrozenPhaseDegrees = 135, ExplicitColourArgb = colour.ToUInt32(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            case WebControlPreviewKind.RadioButton:
            {
                // A fresh Guid as GroupName keeps this radio button out of any shared group, so
                // showing one preview checked cannot uncheck another item's preview.
                var radio = new RadioButton { Content = item.GetString("Text"), IsChecked = item.GetBoolean("Checked"), GroupName = Guid.NewGuid().ToString("N"), IsHitTestVisible = false, Foreground = ParseColour(tokens.Foreground), VerticalAlignment = VerticalAlignment.Center }; ApplyPreviewTypography(radio, item);
                // The transparent background, unlike a null one, makes the whole rectangle
                // hit-testable in Avalonia, so the empty area around the button can still be
                // clicked to select the item.
                return new Border { Background = Brushes.Transparent, Child = radio };
            }
            case WebControlPreviewKind.Checkbox:
            {
                var check = new CheckBox { Content = item.GetString("Text"), IsChecked = item.GetBoolean("Checked"), IsHitTestVisible = false, Foreground = ParseColour(tokens.Foreground), VerticalAlignment = VerticalAlignment.Center }; ApplyPreviewTypography(check, item);
                return new Border { Background = Brushes.Transparent, Child = check };
            }
            case WebControlPreviewKind.Image:
                // An asset name that is empty or whitespace shows the empty image placeholder;
                // otherwise the image preview also shows accessibility diagnostics.
                return string.IsNullOrWhiteSpace(item.GetString("AssetName"))
                    ? CreateEmptyImageViewerPlaceholder(tokens)
                    : CreateImagePreview(item.GetString("AssetName"), item.GetString("Stretch"), item.GetString("AlternativeText"), tokens, showAccessibilityDiagnostics: true);
            case WebControlPreviewKind.GroupBox:
            {
                // ContainerControl shares this branch but never shows a caption; other group boxes
                // need ShowCaption and a non-empty caption.
                var showCaption = item.Type != "ContainerControl" && item.GetBoolean("ShowCaption") && !string.IsNullOrEmpty(item.GetString("Caption"));
                var explicitFrame = item.Type != "ContainerControl";
                // Only a group box reads its own frame properties, with negative values clamped to
                // 0; a container always uses a 1px border and a 6px radius.
                var borderThickness = explicitFrame ? Math.Max(0L, item.GetInteger("BorderThickness")) : 1L;
                var cornerRadius = explicitFrame ? Math.Max(0L, item.GetInteger("CornerRadius")) : 6L;
                // The border colour property is used only when the model sets it explicitly;
                // otherwise the theme border token applies.
                IBrush borderBrush = explicitFrame && item.Model.HasExplicitProperty("BorderColour") ? ParseColour(item.GetString("BorderColour")) : ParseColour(tokens.Border);
                var frame = new Grid { Background = ParseColour(tokens.Surface), Children =
                {
                    new Border { Margin = new Thickness(0, showCaption ? 10 : 0, 0, 0), BorderBrush = borderBrush, BorderThickness = new Thickness(borderThickness), CornerRadius = new CornerRadius(cornerRadius), Background = Brushes.Transparent, IsHitTestVisible = false }
                } };
                if (showCaption)
                {
                    // The caption colour follows the same explicit-property rule as the border
                    // colour.
                    var caption = new TextBlock { Text = item.GetString("Caption"), Foreground = explicitFrame && item.Model.HasExplicitProperty("CaptionColour") ? ParseColour(item.GetString("CaptionColour")) : ParseColour(tokens.Foreground), TextTrimming = TextTrimming.CharacterEllipsis }; ApplyPreviewTypography(caption, item);
                    frame.Children.Add(new Border { Margin = new Thickness(WebButtonHorizontalPadding, 0, 0, 0), Padding = new Thickness(4, 0), Background = ParseColour(tokens.Surface), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Child = caption });
                }
                if (item.Type == "ContainerControl")
                {
                    var content = new Avalonia.Controls.Canvas { IsHitTestVisible = false, ClipToBounds = true };
                    // The container draws a preview of its instance class's controls inside an
                    // inset area: a 200×100 item gives Rect(13, 9, 174, 78), and sizes never go
                    // below zero. A null view model or a missing preview gives an empty control
                    // list.
                    AddReusablePreview(content, _vm?.ContainerPreview(item.Model.InstanceClass)?.Controls ?? [], new Rect(13, 9, Math.Max(0, rect.Width - 26), Math.Max(0, rect.Height - 22)), tokens, 1);
                    frame.Children.Add(content);
                }
                return frame;
            }
            case WebControlPreviewKind.Area:
                // An area shows only a faint rounded outline, with a transparent background so its
                // whole surface can still be hit-tested.
                return new Grid
                {
                    Background = Brushes.Transparent,
                    Children = { new Border { BorderBrush = ParseColour(Mix(tokens.Border, tokens.PageBackground, .38)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Background = Brushes.Transparent, IsHitTestVisible = false } }
                };
            case WebControlPreviewKind.TabPanel:
            {
                // The selected tab index is clamped into the slot range, so 5 with three slots
                // becomes 2, and a panel with no slots uses 0.
                var selectedIndex = Math.Clamp(checked((int)item.GetInteger("SelectedTabIndex")), 0, Math.Max(0, item.Model.Slots.Count - 1));
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(6, 6, 6, 0), VerticalAlignment = VerticalAlignment.Top };
                for (var index = 0; index < item.Model.Slots.Count; index++)
                {
                    var selected = index == selectedIndex;
                    // The caption is trimmed to one line, so its full text also goes into a
                    // tooltip; the selected tab gets the accent colour and semi-bold weight.
                    var captionText = new TextBlock { Text = item.Model.Slots[index].Caption, Foreground = ParseColour(selected ? tokens.Accent : tokens.Foreground), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 }; ApplyPreviewTypography(captionText, item); ToolTip.SetTip(captionText, item.Model.Slots[index].Caption); if (selected) captionText.FontWeight = FontWeight.SemiBold; Control headerContent = captionText;
                    // With close buttons on, each header wraps its caption and a close button
                    // named after the caption, and clicks go to OnPreviewTabClosedClicked.
                    if (item.GetBoolean("ShowCloseButtons")) { var close = new TabHeaderCloseButton(); close.SetAccessibleName(item.Model.Slots[index].Caption); close.Click += OnPreviewTabClosedClicked; headerContent = new TabHeaderChrome(captionText, close); }
                    // Tag carries the tab index in the form "WebTabHeader:2", and pressing a
                    // header runs EnsurePreviewTabSelected. Unselected tabs keep a transparent 3px
                    // bottom border so every header keeps the same height.
                    var tab = new Border { Tag = $"WebTabHeader:{index}", MinHeight = 38, Padding = new Thickness(WebButtonHorizontalPadding, 6), Background = Brushes.Transparent, BorderBrush = ParseColour(selected ? tokens.Accent : "#00000000"), BorderThickness = new Thickness(0, 0, 0, 3), Cursor = new Cursor(StandardCursorType.Hand), Child = headerContent }; tab.PointerPressed += EnsurePreviewTabSelected;
                    row.Children.Add(tab);
                }
                // The first row holds the 45px header band and the second row fills the rest.
                var stripHost = new Grid { RowDefinitions = new RowDefinitions("45,*"), Background = ParseColour(tokens.Surface), ClipToBounds = true };
                // The header strip gets the built row, the clamped selection, one menu entry per
                // slot with its index and caption, and OnTabHeaderSelectionChanged as the change
                // callback.
                var strip = new WebTabPanelHeaderStrip(row, selectedIndex, [.. item.Model.Slots.Select((value, index) => new TabHeaderMenuEntry(index, value.Caption))], OnTabHeaderSelectionChanged);
                strip.OverflowButton.Foreground = ParseColour(tokens.Foreground);
                // The strip sits in a theme scope set from the view model's effective theme mode,
                // so its themed parts match the page preview; this dereferences _vm and throws
                // when it is null.
                var headerBand = new Border { BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(0, 0, 0, 1), Child = new ThemeVariantScope { RequestedThemeVariant = _vm!.EffectiveThemeMode == WebThemeMode.Dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light, Child = strip }, ClipToBounds = true };
                Grid.SetRow(headerBand, 0);
                stripHost.Children.Add(headerBand);
                // The outline spans both rows and is added last, so it draws over the header band;
                // hit testing is off so header clicks pass through it.
                var content = new Border { BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), IsHitTestVisible = false }; Grid.SetRowSpan(content, 2); stripHost.Children.Add(content);
                return stripHost;
            }
            case WebControlPreviewKind.Chart:
                return CreateChartPreview(item, tokens);
            case WebControlPreviewKind.TreeView:
            {
                // RowHeight falls back to 28 when not positive and is never below 20, so a
                // RowHeight of 12 gives 20px rows.
                var rowHeight = Math.Max(20, item.GetInteger("RowHeight") > 0 ? item.GetInteger("RowHeight") : 28);
                var preview = new StackPanel { IsHitTestVisible = false };
                // The tree always shows the same three sample rows; the local function can be
                // called before its declaration because C# local functions are visible throughout
                // their enclosing block.
                AddTreePreviewRow("TreeView", 0, true);
                AddTreePreviewRow("Parent node", 1, false);
                AddTreePreviewRow("Child node", 1, false);
                void AddTreePreviewRow(string title, int depth, bool expanded)
                {
                    var glyph = new TextBlock { Text = depth == 0 ? "⌄" : "•", Width = 16, Foreground = ParseColour(tokens.Foreground), VerticalAlignment = VerticalAlignment.Center };
                    var titleText = new TextBlock { Text = title, Foreground = ParseColour(tokens.Foreground), FontWeight = expanded ? FontWeight.SemiBold : FontWeight.Normal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) }; Grid.SetColumn(titleText, 1);
                    var statusText = new TextBlock { Text = expanded ? "Expanded" : "Collapsed", Foreground = ParseColour(tokens.Foreground), Opacity = .55, VerticalAlignment = VerticalAlignment.Center }; Grid.SetColumn(statusText, 2);
                    // Each depth level indents by 24px, and an expanded row is tinted by mixing
                    // the field background with the accent at .15.
                    preview.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Height = rowHeight, Margin = new Thickness(depth * 24, 0, 0, 0), Background = expanded ? ParseColour(Mix(tokens.FieldBackground, tokens.Accent, .15)) : Brushes.Transparent, Children = { glyph, titleText, statusText } });
                }
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = preview };
            }
            case WebControlPreviewKind.PdfViewer:
            {
                var documentName = item.GetString("ResourceName");
                var chrome = new StackPanel { IsHitTestVisible = false, Margin = new Thickness(WebButtonHorizontalPadding, 10), Spacing = 8 };
                var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // The toolbar buttons are fixed decorative glyphs standing for paging, zoom and
                // similar commands; they are not wired to anything.
                foreach (var control in new[] { "‹", "1 / 1", "›", "−", "100%", "+", "⤢", "⌕", "↓" }) toolbar.Children.Add(new Border { BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2), Child = new TextBlock { Text = control, FontSize = 10, Foreground = ParseColour(tokens.Foreground), Opacity = .75 } });
                chrome.Children.Add(toolbar);
                // A zero-height border with only a 1px bottom edge draws the separator under the
                // toolbar.
                chrome.Children.Add(new Border { Height = 0, BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(0, 0, 0, 1) });
                var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 7, Margin = new Thickness(0, 14, 0, 8), Children =
                {
                    new TextBlock { Text = "PDF", FontSize = 15, FontWeight = FontWeight.Bold, Foreground = ParseColour(tokens.Accent), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = string.IsNullOrWhiteSpace(documentName) ? "No document loaded." : documentName, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 10.5, Foreground = ParseColour(tokens.Foreground), Opacity = .7, HorizontalAlignment = HorizontalAlignment.Center }
                } };
                chrome.Children.Add(content);
                return new Border { Background = ParseColour(tokens.FieldBackground), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = chrome };
            }
            case WebControlPreviewKind.MarkdownViewer:
            {
                var markdown = item.GetString("MarkdownText");
                // A blank document starts with a sample heading and body, and the preview later
                // adds a sample quotation.
                var empty = string.IsNullOrWhiteSpace(markdown);
                var heading = empty ? "Markdown report" : null;
                var body = empty ? "Formatted text, lists, tables, and code" : null;
                // The scan keeps the first heading line with its leading hashes removed, so "##
                // Intro" becomes "Intro", and the first non-heading line as the body. It stops as
                // soon as both are found; trimming also removes any trailing carriage return from
                // Windows line endings.
                foreach (var line in markdown.Split('\n'))
                {
                    var value = line.Trim();
                    if (string.IsNullOrEmpty(value)) continue;
                    // A line of only "#" yields an empty heading, which ends the heading search
                    // but is skipped when drawing.
                    if (heading is null && value.StartsWith('#')) heading = value.TrimStart('#').Trim();
                    else if (body is null && !value.StartsWith('#')) body = value;
                    if (heading is not null && body is not null) break;
                }
                // Negative padding is clamped to 0.
                var padding = Math.Max(0L, item.GetInteger("Padding"));
                var content = new StackPanel { Spacing = 4 };
                // Heading size is BaseFontSize times Heading1Scale, with the scale at least .1 and
                // the result at least 1, so 14 and 2 give 28.
                if (!string.IsNullOrEmpty(heading)) content.Children.Add(new TextBlock { Text = heading, Foreground = ParseColour(EffectivePreviewColour(item, "HeadingColour", tokens)), FontWeight = FontWeight.Bold, TextWrapping = item.GetBoolean("WrapText") ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = Math.Max(1, item.GetDouble("BaseFontSize") * Math.Max(.1, item.GetDouble("Heading1Scale"))) });
                if (body is not null) content.Children.Add(new TextBlock { Text = body, Foreground = ParseColour(EffectivePreviewColour(item, "TextColour", tokens)), TextWrapping = item.GetBoolean("WrapText") ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = Math.Max(1, item.GetDouble("BaseFontSize")) });
                // The sample quotation with its left rule appears only when the document is blank.
                if (empty) content.Children.Add(new Border { BorderBrush = ParseColour(EffectivePreviewColour(item, "BlockquoteBorderColour", tokens)), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(8, 0, 0, 0), Child = new TextBlock { Text = "Quotation", Foreground = ParseColour(EffectivePreviewColour(item, "BlockquoteTextColour", tokens)), TextWrapping = item.GetBoolean("WrapText") ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = Math.Max(1, item.GetDouble("BaseFontSize")) } });
                return new Border
                {
                    Padding = new Thickness(padding), Background = ParseColour(item.GetString("BackgroundColour")),
                    BorderBrush = ParseColour(EffectivePreviewColour(item, "BorderColour", tokens)), BorderThickness = item.GetBoolean("HasBorder") ? new Thickness(Math.Max(0L, item.GetInteger("BorderThickness"))) : new Thickness(0),
                    CornerRadius = new CornerRadius(Math.Max(0L, item.GetInteger("CornerRadius"))), Child = content
                };
            }
            case WebControlPreviewKind.Accessibility:
                // When _vm is null the null-conditional count is null, which is not equal to 0, so
                // the card reads "Needs accessible name".
                var state = _vm?.AccessibilityDiagnostics(item).Count == 0 ? "Accessibility ready" : "Needs accessible name";
                var paintCard = new Grid();
                // The backdrop image is drawn with empty alternative text and showError set to
                // false, so a missing asset does not show an error.
                paintCard.Children.Add(CreateImagePreview(item.GetString("BackdropAssetName"), item.GetString("BackdropStretch"), "", tokens, showError: false));
                paintCard.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 3, Children =
                {
                    new TextBlock { Text = item.Name, FontWeight = FontWeight.SemiBold, Foreground = ParseColour(tokens.Foreground), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = $"Paint · {Math.Round(rect.Width)} × {Math.Round(rect.Height)}", FontSize = 11, Opacity = .72, Foreground = ParseColour(tokens.Foreground), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = state, FontSize = 10, Opacity = .62, Foreground = ParseColour(tokens.Foreground), HorizontalAlignment = HorizontalAlignment.Center }
                } });
                return new Border { Background = ParseColour(tokens.Surface), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), Child = paintCard };
            case WebControlPreviewKind.Label:
            {
                // Only "Centre" and "Right" change the alignment; any other value, including an
                // empty one, aligns left.
                var alignment = item.GetString("TextAlignment") switch { "Centre" => TextAlignment.Center, "Right" => TextAlignment.Right, _ => TextAlignment.Left };
                var value = item.GetString("Text");
                // When the placement's height mode is Fit, the label comes from
                // WebFittedLabel.Create and keeps its own typography, which is why
                // ApplyPreviewTypography is skipped for it below.
                var fitted = rect.Placement.HeightMode == WebHeightMode.Fit;
                TextBlock text = fitted
                    ? WebFittedLabel.Create(item.Model)
                    : new TextBlock { Text = value, VerticalAlignment = VerticalAlignment.Center, TextWrapping = item.GetBoolean("Multiline") ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = item.GetBoolean("Multiline") ? TextTrimming.None : TextTrimming.CharacterEllipsis };
                text.Foreground = ParseColour(EffectivePreviewColour(item, "TextColour", tokens));
                text.TextAlignment = alignment;
                if (!fitted) ApplyPreviewTypography(text, item);
                Control content = text;
                // An empty label is layered over an outline so the item still has something
                // visible to select on the canvas.
                if (string.IsNullOrEmpty(value)) content = new Grid { Children = { CreateEmptyControlOutline(tokens), text } };
                return new Border { Background = Brushes.Transparent, Child = content };
            }
            case WebControlPreviewKind.NavigationBar:
            {
                var brand = item.GetString("Text");
                // Without a brand name the column spacing is 0, so the entries start at the left
                // edge.
                var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = brand.Length == 0 ? 0 : 8, VerticalAlignment = VerticalAlignment.Center };
                // Text uses TextColour only when set explicitly on the model, otherwise the theme
                // foreground.
                var foreground = item.Model.HasExplicitProperty("TextColour") ? ParseColour(item.GetString("TextColour")) : ParseColour(tokens.Foreground);
                if (brand.Length != 0) bar.Children.Add(CreateNavigationBarText(brand, foreground, false, true));
                var entries = WebNavigationTopPreview.CreateEntries(item.Model, entry => CreateNavigationBarEntry(entry, foreground));
                Grid.SetColumn(entries, 1);
                bar.Children.Add(entries);
                // The bar is measured with unlimited width and a 38px height to get the natural
                // width of the brand plus all entries.
                bar.Measure(new Size(double.PositiveInfinity, 38));
                // IsCollapsed weighs the collapse mode, the view model's preview width, the item
                // width and that natural width; when it collapses, the entries are replaced by a
                // right-aligned ☰ glyph in the same column. This dereferences _vm and throws when
                // it is null.
                if (WebNavigationTopPreview.IsCollapsed(item.GetString("CollapseMode"), _vm!.PreviewWidth, rect.Width, bar.DesiredSize.Width))
                {
                    bar.Children.Remove(entries);
                    var menu = CreateNavigationBarText("☰", foreground, false, false);
                    menu.HorizontalAlignment = HorizontalAlignment.Right;
                    Grid.SetColumn(menu, 1);
                    bar.Children.Add(menu);
                }
                // The background follows the same explicit-property rule as the text colour,
                // falling back to the surface token.
                return new Border { Background = item.Model.HasExplicitProperty("BackgroundColour") ? ParseColour(item.GetString("BackgroundColour")) : ParseColour(tokens.Surface), BorderBrush = ParseColour(tokens.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 0), ClipToBounds = true, Child = bar };
            }
            case WebControlPreviewKind.Link:
            {
                // A link counts as active only when the item is enabled and has a non-empty URL;
                // only an active link gets the link colour and an underline.
                var active = item.Enabled && !string.IsNullOrEmpty(item.GetString("URL"));
                var value = item.GetString("Text");
                var text = new TextBlock { Text = value, Foreground = ParseColour(active ? tokens.LinkForeground : tokens.Foreground), VerticalAlignment = VerticalAlignment.Center, TextDecorations = active ? TextDecorations.Underline : null, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis }; ApplyPreviewTypography(text, item);
                Control content = text;
                // As with the label, empty link text is layered over an outline so the item stays
                // visible and selectable.
                if (string.IsNullOrEmpty(value)) content = new Grid { Children = { CreateEmptyControlOutline(tokens), text } };
                return new Border { Background = Brushes.Transparent, Child = content };
            }
            default:
                // Any preview kind without a case lands here, so adding an enum value without a
                // branch fails loudly at preview time instead of drawing nothing.
                throw new ArgumentOutOfRangeException(nameof(item), item.Descriptor.PreviewKind, "The Web control has no deliberate designer preview implementation.");
        }
    }
}
