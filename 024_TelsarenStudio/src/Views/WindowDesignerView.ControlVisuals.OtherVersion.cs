/*
 * Builds the static preview visuals that the window designer draws for several control kinds: a
 * text area, a list box, a popup menu, a segmented button, a radio button group and a colour
 * picker. Each factory reads one DesignerControlViewModel and copies its size, typography and
 * initial content onto a stock Avalonia or Telsaren desktop control. The list box preview sizes
 * its columns with ResolveDesignerListBoxColumnWidths, which turns a comma-separated width string
 * into pixel widths. Padding tweaks for placeholders and editable combo text wait until the
 * template is applied, then run in a dispatcher post.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{

    /// <summary>
    /// Draws a 10×10 "X" from two crossing round-capped strokes. Hit testing is off, so pointer
    /// input goes to whatever element hosts the icon rather than to the canvas.
    /// </summary>
    private static Canvas CreateSearchFieldClearIcon(IBrush stroke)
    {
        var icon = new Canvas { Width = 10, Height = 10, IsHitTestVisible = false };
        icon.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(2, 2), EndPoint = new Avalonia.Point(8, 8), Stroke = stroke, StrokeThickness = 1.5, StrokeLineCap = PenLineCap.Round });
        icon.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(8, 2), EndPoint = new Avalonia.Point(2, 8), Stroke = stroke, StrokeThickness = 1.5, StrokeLineCap = PenLineCap.Round });
        return icon;
    }

    /// <summary>
    /// Previews a multi-line text input. A negative MaximumCharactersAllowed is clamped to 0 before
    /// it is given to MaxLength.
    /// </summary>
    private static TextBox CreateTextAreaVisual(DesignerControlViewModel control)
    {
        var textBox = new TextBox
        {
            Text = GetTextInputPreviewText(control),
            AcceptsReturn = true,
            AcceptsTab = control.AcceptTabs,
            TextWrapping = control.WrapText ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Width = control.Width,
            Height = control.Height,
            IsReadOnly = control.ReadOnly,
            MaxLength = Math.Max(0, control.MaximumCharactersAllowed),
            PlaceholderText = GetTextInputDesignerWatermark(control, "TextArea", acceptsReturn: true),
            TextAlignment = ParseTextAlignment(control.TextAlignment),
            VerticalContentAlignment = TextBoxControlHelpers.FromTelsarenVerticalTextAlignment(control.VerticalTextAlignment)
        };
        // Background styling and the placeholder nudge are applied to the instance that
        // ApplyTextInputForeground returns, so later steps must use themed and not textBox.
        var themed = ApplyTextInputForeground(textBox, control);
        ApplyTextInputBackground(themed, control);
        // The one-pixel padding nudge is only needed when a placeholder is shown.
        if (!string.IsNullOrEmpty(themed.PlaceholderText)) ApplyDesignerTextInputPlaceholderLayout(themed);
        return themed;
    }

    /// <summary>
    /// Previews a list box as an empty, read-only, non-interactive DataGrid, so only headers,
    /// border, grid lines and scrollbars are visible.
    /// </summary>
    private Control CreateListBoxVisual(DesignerControlViewModel control)
    {
        // A ColumnCount of zero or less still produces one column, and headers and alignments are
        // built for this same count so they can be indexed up to it.
        var columnCount = Math.Max(1, control.ColumnCount);
        var headers = ControlInspectorView.GetListBoxDesignerPreviewHeaders(control.InitialColumns, columnCount);
        var alignments = ParseListBoxColumnTextAlignments(control.ColumnTextAlignments, columnCount);
        // A one-pixel border on each side takes 2 pixels from the width the columns can share; for
        // example, a 200-wide bordered control leaves 198.
        var availableWidth = Math.Max(0, control.Width - (control.HasBorder ? 2 : 0));
        var (columnWidths, naturalColumns) = ResolveDesignerListBoxColumnWidths(control.ColumnWidths, columnCount, availableWidth);
        var grid = new DataGrid
        {
            Width = control.Width,
            Height = control.Height,
            AutoGenerateColumns = false,
            CanUserReorderColumns = false,
            CanUserResizeColumns = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = control.HasHeaders ? DataGridHeadersVisibility.Column : DataGridHeadersVisibility.None,
            GridLinesVisibility = control.GridLinesVisible ? DataGridGridLinesVisibility.All : DataGridGridLinesVisibility.None,
            IsReadOnly = true,
            IsHitTestVisible = false,
            BorderBrush = control.HasBorder ? GetBrush("DesignerControlBorder", Brushes.Gray) : null,
            BorderThickness = control.HasBorder ? new Thickness(1) : new Thickness(0),
            Background = GetBrush("DesignerControlBackground", Brushes.White),
            ItemsSource = Array.Empty<object>(),
            HorizontalScrollBarVisibility = control.HasHorizontalScrollbar
                ? control.HideUnneededScrollbars ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Visible
                : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = control.HasVerticalScrollbar
                ? control.HideUnneededScrollbars ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Visible
                : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        // Row and header heights are only overridden when positive; otherwise the DataGrid keeps
        // its own defaults.
        if (control.RowHeight > 0) grid.RowHeight = control.RowHeight;
        if (control.HeaderHeight > 0) grid.ColumnHeaderHeight = control.HeaderHeight;
        DesktopRuntimeTheme.ApplyDataGridBandHeightStyles(grid);
        for (var i = 0; i < columnCount; i++)
        {
            var header = headers[i];
            var alignment = ParseTextAlignment(alignments[i]);
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                HeaderTemplate = CreateListBoxHeaderTemplate(alignment),
                Width = new DataGridLength(columnWidths[i], DataGridLengthUnitType.Pixel),
                MinWidth = naturalColumns[i] ? 0 : grid.MinColumnWidth,
                IsReadOnly = true
            });
        }
        return grid;
    }

    /// <summary>
    /// Turns comma-separated column widths into pixels. Plain numbers are pixels, a trailing '%'
    /// means a share of availableWidth, and "*", an unparseable entry or a missing entry shares
    /// what is left equally. For example, "100, 25%, *" with 3 columns and availableWidth 400 gives
    /// fixed 100 + 100 = 200 and a star width of (400 − 200) / 1, so the result is [100, 100, 200].
    /// An empty string splits into one empty entry, which becomes a star column.
    /// </summary>
    private static (double[] Widths, bool[] Natural) ResolveDesignerListBoxColumnWidths(string columnWidths, int columnCount, double availableWidth)
    {
        var rawWidths = columnWidths.Split(',', StringSplitOptions.TrimEntries);
        var resolved = new double[columnCount];
        var natural = new bool[columnCount];
        var units = new DesignerListBoxWidthUnit[columnCount];
        var pixels = new double[columnCount];
        var fixedWidth = 0d;
        var starColumns = 0;
        for (var i = 0; i < columnCount; i++)
        {
            // Entries beyond the end of the list default to star sizing.
            var raw = i < rawWidths.Length ? rawWidths[i] : "*";
            var explicitPercent = raw.EndsWith('%');
            // The '%' is stripped before parsing. Invariant culture makes "1.5" parse the same in
            // every locale, and NaN or infinity falls back to star.
            if (raw != "*"
                && double.TryParse(explicitPercent ? raw[..^1] : raw,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
                && double.IsFinite(width))
            {
                units[i] = explicitPercent
                    ? DesignerListBoxWidthUnit.Percent
                    : DesignerListBoxWidthUnit.Pixel;
                pixels[i] = width;
            }
            else
            {
                units[i] = DesignerListBoxWidthUnit.Star;
            }

            switch (units[i])
            {
                case DesignerListBoxWidthUnit.Pixel:
                    // Zero or negative pixel widths take no space from the star columns.
                    if (pixels[i] > 0) fixedWidth += pixels[i];
                    break;
                // When availableWidth is not positive, a percent column falls to the default
                // branch and is counted as a star column. This is harmless because starWidth is
                // then 0.
                case DesignerListBoxWidthUnit.Percent when availableWidth > 0:
                    // Negative percentages count as 0%.
                    fixedWidth += availableWidth * Math.Max(0, pixels[i]) / 100d;
                    break;
                default:
                    starColumns++;
                    break;
            }
        }

        // If the fixed widths exceed the available width, the remainder clamps to 0 and the star
        // columns get nothing rather than a negative width.
        var starWidth = starColumns > 0 && availableWidth > 0
            ? Math.Max(0, availableWidth - fixedWidth) / starColumns
            : 0;
        for (var i = 0; i < columnCount; i++)
        {
            // A column is "natural" when it had an explicit pixel or percent width of 0 or less,
            // such as "0" or "-5%".
            natural[i] = units[i] is DesignerListBoxWidthUnit.Pixel or DesignerListBoxWidthUnit.Percent
                && pixels[i] <= 0;
            // Uses the same rules as the first pass, so star columns get the shared width, and
            // every case falls to 0 when availableWidth is not positive.
            resolved[i] = units[i] switch
            {
                DesignerListBoxWidthUnit.Pixel => Math.Max(0, pixels[i]),
                DesignerListBoxWidthUnit.Percent when availableWidth > 0
                    => availableWidth * Math.Max(0, pixels[i]) / 100d,
                DesignerListBoxWidthUnit.Star when availableWidth > 0 => starWidth,
                _ => 0d
            };
        }
        return (resolved, natural);
    }

    /// <summary>
    /// Previews a popup menu as a ComboBox that has one item for each '\n'-separated row. A
    /// trailing newline therefore adds an empty item.
    /// </summary>
    private static Control CreatePopupMenuVisual(DesignerControlViewModel control)
    {
        var comboBox = new ComboBox
        {
            Width = control.Width,
            Height = control.Height,
            PlaceholderText = "PopupMenu"
        };
        ApplyDesignerComboBoxTextStyle(comboBox, control.FontSize);
        if (!string.IsNullOrEmpty(control.InitialRows))
        {
            foreach (var row in control.InitialRows.Split('\n'))
            {
                comboBox.Items.Add(CreateDesignerComboBoxItem(row, control.FontSize));
            }
            // An out-of-range SelectedRowIndex, including -1, leaves nothing selected and shows
            // the "PopupMenu" placeholder.
            if (control.SelectedRowIndex >= 0 && control.SelectedRowIndex < comboBox.Items.Count)
                comboBox.SelectedIndex = control.SelectedRowIndex;
        }
        return comboBox;
    }

    private static ComboBoxItem CreateDesignerComboBoxItem(string text, double fontSize)
    {
        return new ComboBoxItem
        {
            Content = text,
            FontSize = fontSize
        };
    }

    /// <summary>
    /// These styles live on the ComboBox, so they also reach the TextBlock and TextBox parts inside
    /// its template and give the selected text and items the control's font size.
    /// </summary>
    private static void ApplyDesignerComboBoxTextStyle(ComboBox comboBox, double fontSize)
    {
        comboBox.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TextBlock>())
        {
            Setters =
            {
                new Avalonia.Styling.Setter(TextBlock.FontSizeProperty, fontSize)
            }
        });
        comboBox.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Avalonia.Styling.Setter(TextBox.FontSizeProperty, fontSize),
                new Avalonia.Styling.Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
    }

    /// <summary>
    /// Runs after the template is applied. The post lets the template's TextBox be found in the
    /// visual tree first. adjustedTextBox remembers the last TextBox that was adjusted, so
    /// re-applying the same template does not nudge the padding twice, while a newly created
    /// TextBox is still adjusted.
    /// </summary>
    private static void ApplyDesignerComboBoxEditableTextLayout(ComboBox comboBox, double fontSize)
    {
        TextBox? adjustedTextBox = null;
        comboBox.TemplateApplied += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                var textBox = comboBox.FindDescendantOfType<TextBox>();
                if (textBox is null || ReferenceEquals(textBox, adjustedTextBox)) return;
                adjustedTextBox = textBox;
                textBox.FontSize = fontSize;
                textBox.VerticalContentAlignment = VerticalAlignment.Center;
                textBox.Padding = NudgeTextInputPlaceholderPadding(textBox.Padding);
            });
        };
    }

    /// <summary>
    /// Unlike the combo box variant, the flag allows only one adjustment for the life of the
    /// TextBox, even if its template is applied again.
    /// </summary>
    private static void ApplyDesignerTextInputPlaceholderLayout(TextBox textBox)
    {
        var adjusted = false;
        textBox.TemplateApplied += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (adjusted) return;
                adjusted = true;
                textBox.Padding = NudgeTextInputPlaceholderPadding(textBox.Padding);
            });
        };
    }

    /// <summary>
    /// Moves content down one pixel while keeping the total height. For example, (6,5,6,5) becomes
    /// (6,6,6,4). The bottom never goes below 0, so a zero bottom padding only adds height.
    /// </summary>
    internal static Thickness NudgeTextInputPlaceholderPadding(Thickness padding)
        => new(padding.Left, padding.Top + 1, padding.Right, Math.Max(0, padding.Bottom - 1));

    /// <summary>
    /// The preview model and the icons both come from the same Segments string. A segment without
    /// an icon asset passes an empty path to TryCreateDesignerImage.
    /// </summary>
    private Control CreateSegmentedButtonVisual(DesignerControlViewModel control)
    {
        var view = new Telsaren.StdLib.Desktop.SegmentedButtonView
        {
            Width = control.Width,
            Height = control.Height
        };
        var model = SegmentedButtonLayout.Preview(
            control.Segments,
            control.SelectionMode,
            control.AllowEmptySelection,
            control.EqualSegmentWidths);
        var icons = SegmentedButtonLayout.Parse(control.Segments)
            .Select(item => TryCreateDesignerImage(item.IconAsset ?? ""))
            .ToArray();
        view.Update(model.Rows.ToArray(), model.Multiple, model.EqualSegmentWidths, 0, icons);
        return view;
    }

    /// <summary>
    /// Only a normalised orientation of "Horizontal" lays the rows out side by side. Any other
    /// value, with "Vertical" as the fallback, stacks them, and clipping keeps extra rows inside
    /// the control's bounds.
    /// </summary>
    private static Control CreateRadioButtonGroupVisual(DesignerControlViewModel control)
    {
        var groupBox = new StackPanel
        {
            Orientation = DesignerControlViewModel.NormaliseOrientation(control.Orientation, "Vertical")
                == "Horizontal"
                ? Orientation.Horizontal
                : Orientation.Vertical,
            Spacing = Math.Max(0, control.RowSpacing),
            Width = control.Width,
            Height = control.Height,
            ClipToBounds = true
        };
        // Overriding this resource inside the panel raises the radio buttons' minimum height to
        // the configured row height.
        if (control.RowHeight > 0) groupBox.Resources["RadioButtonMinHeight"] = (double)control.RowHeight;
        // Each line becomes one radio button, checked only when its index equals SelectedRowIndex.
        // With no rows, a single disabled, unchecked "RadioButtonGroup" placeholder is shown.
        if (!string.IsNullOrEmpty(control.InitialRows))
        {
            var rows = control.InitialRows.Split('\n');
            for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                groupBox.Children.Add(CreateDesignerRadioButtonGroupRow(
                    control,
                    rows[rowIndex],
                    rowIndex == control.SelectedRowIndex));
            }
        }
        else
        {
            groupBox.Children.Add(CreateDesignerRadioButtonGroupRow(
                control,
                "RadioButtonGroup",
                isChecked: false,
                isEnabled: false));
        }
        return groupBox;
    }

    /// <summary>
    /// The group name is built from the control's name, so buttons in one previewed group are
    /// mutually exclusive and do not interact with groups whose controls have other names.
    /// </summary>
    private static RadioButton CreateDesignerRadioButtonGroupRow(
        DesignerControlViewModel control,
        string text,
        bool isChecked,
        bool isEnabled = true)
    {
        var radioButton = new RadioButton
        {
            Content = text,
            GroupName = $"Designer_{control.Name}",
            IsChecked = isChecked,
            IsEnabled = isEnabled,
            FontSize = control.FontSize,
            FontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            MinWidth = 0,
            ClipToBounds = false
        };
        if (control.SupportsTypographyProperties && !string.IsNullOrEmpty(control.FontName))
        {
            radioButton.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
        }
        // Records which font settings were set explicitly so that FontControlHelper can tell
        // overrides from inherited theme values when it applies styles.
        var state = new Telsaren.StdLib.Desktop.ControlState
        {
            AvaloniaControl = radioButton,
            HasFontSizeOverride = control.HasExplicitDesignerProperty(nameof(DesignerControlViewModel.FontSize)),
            HasFontWeightOverride = control.HasExplicitDesignerProperty(nameof(DesignerControlViewModel.Bold)),
            HasFontFamilyOverride = !string.IsNullOrEmpty(control.FontName)
        };
        void ApplyState() => Telsaren.StdLib.Desktop.FontControlHelper.ApplyFontStyles(control.FontName, control.FontSize, control.Bold, control.Italic, state);
        // The same ApplyState callback is given to both adapter hooks and is also run once right
        // away, so the fonts are correct before any theme callback fires.
        Telsaren.StdLib.Desktop.DesktopThemeControlAdapter.Attach(radioButton, "RadioButton", ApplyState, ApplyState);
        ApplyState();
        return radioButton;
    }

    /// <summary>
    /// Previews the colour picker with the packed SelectedColour converted to an Avalonia colour.
    /// Focus and hit testing are off, so the picker cannot be changed on the design surface.
    /// </summary>
    private static Control CreateColourPickerVisual(DesignerControlViewModel control)
    {
        var picker = new Avalonia.Controls.ColorPicker
        {
            Width = control.Width,
            Height = control.Height,
            Color = PackedColour.ToAvaloniaColor(control.SelectedColour),
            IsAlphaVisible = control.ShowAlpha,
            SelectedIndex = ColourPickerViewMethods.FromName(control.ColourPickerSelectedView),
            Palette = ColourPickerPaletteMethods.Create(ColourPickerPaletteMethods.FromName(control.ColourPickerPalette)),
            Focusable = false,
            IsHitTestVisible = false
        };
        return picker;
    }
}
