/*
 * Turns a designer control's view model into the visual drawn for it on the design canvas. Each
 * Create…Visual method sizes its result to the control's Width and Height and copies over what a
 * preview can show: text, range and value, orientation, colours or an image. Types with no live
 * equivalent get a framed box labelled with the type or a hint, built by CreateFramedPreview.
 * Helpers turn stored colour integers into brushes, map alignment codes, decode project images and
 * draw small icons. Theme brushes come from GetBrush with a hard-coded fallback brush.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The window designer's previews of the control types that no other piece draws: each is the
/// plain Avalonia control of that kind (or a framed placeholder naming the type), sized to the
/// control and showing its text, value or colour.
/// </summary>
public partial class WindowDesignerView
{
    /// <summary>
    /// With no image the content is the plain text. With an image it is a horizontal row of the
    /// icon, IconSize square, followed by the text.
    /// </summary>
    private Control CreateButtonVisual(DesignerControlViewModel control, IImage? image) => new Button
    {
        Width = control.Width,
        Height = control.Height,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        Content = image is null
            ? control.Text
            : new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new Image { Source = image, Width = control.IconSize, Height = control.IconSize },
                    new TextBlock { Text = control.Text, VerticalAlignment = VerticalAlignment.Center },
                },
            },
    };

    /// <summary>
    /// Wrapping follows WrapText. Any alignment other than centre or right is drawn left-aligned.
    /// </summary>
    private Control CreateLabelVisual(DesignerControlViewModel control) => new TextBlock
    {
        Text = control.Text,
        Width = control.Width,
        Height = control.Height,
        TextWrapping = control.WrapText ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextAlignment = ParseTextAlignment(control.TextAlignment),
    };

    /// <summary>
    /// An empty Text falls back to the Url, so the link shows its address when it has no caption.
    /// RoyalBlue is passed as the fallback brush.
    /// </summary>
    private Control CreateLinkVisual(DesignerControlViewModel control) => new TextBlock
    {
        Text = string.IsNullOrEmpty(control.Text) ? control.Url : control.Text,
        Width = control.Width,
        Height = control.Height,
        TextDecorations = TextDecorations.Underline,
        Foreground = GetBrush("DesignerLinkText", Brushes.RoyalBlue),
    };

    private Control CreateTextFieldVisual(DesignerControlViewModel control) =>
        CreateTextInputVisual(control, "TextField");

    private Control CreateNumericTextFieldVisual(DesignerControlViewModel control) =>
        CreateTextInputVisual(control, "NumericTextField");

    private Control CreateSearchFieldVisual(DesignerControlViewModel control)
    {
        // Built as a plain text input first, then given a magnifier on its inner left, coloured
        // like the text.
        var textBox = CreateTextInputVisual(control, "SearchField");
        textBox.InnerLeftContent = CreateSearchFieldMagnifierIcon(GetTextInputForeground(control));
        return textBox;
    }

    /// <summary>
    /// Read-only, so clicking the preview on the canvas cannot type into it. The foreground is
    /// applied after every other property is set.
    /// </summary>
    private TextBox CreateTextInputVisual(DesignerControlViewModel control, string fallbackType) =>
        ApplyTextInputForeground(new TextBox
        {
            Text = GetTextInputPreviewText(control),
            PlaceholderText = GetTextInputDesignerWatermark(control, fallbackType, true),
            Width = control.Width,
            Height = control.Height,
            IsReadOnly = true,
            MaxLength = TextFieldPreviewMaxLength(control),
            TextAlignment = ParseTextAlignment(control.TextAlignment),
            VerticalContentAlignment = VerticalAlignment.Center,
        }, control);

    /// <summary>
    /// Only the placeholder carries the control's text, since the preview combo box has no items.
    /// </summary>
    private Control CreateComboBoxVisual(DesignerControlViewModel control) => new ComboBox
    {
        Width = control.Width,
        Height = control.Height,
        PlaceholderText = control.Text,
    };

    private Control CreateTagFieldVisual(DesignerControlViewModel control) =>
        CreateFramedPreview(control, control.ControlType);

    /// <summary>
    /// Unlike CreateFramedPreview, the fill comes from the control's own background colour.
    /// </summary>
    private Control CreateCanvasVisual(DesignerControlViewModel control) => new Border
    {
        Width = control.Width,
        Height = control.Height,
        Background = GetCanvasPreviewBackground(control),
        BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
        BorderThickness = new Thickness(1),
        Child = CreateContainerPreviewPlaceholder(control.ControlType),
    };

    private Control CreateProgressBarVisual(DesignerControlViewModel control) => new ProgressBar
    {
        Width = control.Width,
        Height = control.Height,
        Minimum = control.Minimum,
        Maximum = control.Maximum,
        Value = control.Value,
        IsIndeterminate = control.Indeterminate,
    };

    /// <summary>
    /// Any orientation string other than Vertical, including null, gives a horizontal slider.
    /// </summary>
    private Control CreateSliderVisual(DesignerControlViewModel control) => new Slider
    {
        Width = control.Width,
        Height = control.Height,
        Minimum = control.Minimum,
        Maximum = control.Maximum,
        Value = control.Value,
        Orientation = IsVertical(control) ? Orientation.Vertical : Orientation.Horizontal,
    };

    private Control CreateRadialGaugeVisual(DesignerControlViewModel control) =>
        CreateFramedPreview(control, $"{control.ControlType} {control.Value}");

    /// <summary>
    /// A meter bar previews exactly as a progress bar, with the same range and value.
    /// </summary>
    private Control CreateMeterBarVisual(DesignerControlViewModel control) =>
        CreateProgressBarVisual(control);

    /// <summary>
    /// The outer border takes the control's size and the inner 1-unit line is centred in it. NaN
    /// leaves that dimension unset, so the stretch alignment fills it. A vertical separator is
    /// therefore a 1-wide line spanning the full height, and a horizontal one a 1-high line across
    /// the full width.
    /// </summary>
    private Control CreateSeparatorVisual(DesignerControlViewModel control) => new Border
    {
        Width = control.Width,
        Height = control.Height,
        Child = new Border
        {
            Background = GetBrush("DesignerControlBorder", Brushes.Gray),
            Width = IsVertical(control) ? 1 : double.NaN,
            Height = IsVertical(control) ? double.NaN : 1,
            HorizontalAlignment = IsVertical(control) ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            VerticalAlignment = IsVertical(control) ? VerticalAlignment.Stretch : VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// A solid bar the size of the splitter.
    /// </summary>
    private Control CreateSplitterVisual(DesignerControlViewModel control) => new Border
    {
        Width = control.Width,
        Height = control.Height,
        Background = GetBrush("DesignerControlBorder", Brushes.Gray),
    };

    /// <summary>
    /// The pickers show their default state; no value from the view model is applied to them.
    /// </summary>
    private Control CreateTimePickerVisual(DesignerControlViewModel control) => new TimePicker
    {
        Width = control.Width,
        Height = control.Height,
    };

    private Control CreateDateTimePickerVisual(DesignerControlViewModel control) => new CalendarDatePicker
    {
        Width = control.Width,
        Height = control.Height,
    };

    /// <summary>
    /// The Viewbox scales the calendar from its natural size to fit the control's bounds.
    /// </summary>
    private Control CreateCalendarVisual(DesignerControlViewModel control) => new Viewbox
    {
        Width = control.Width,
        Height = control.Height,
        Child = new Calendar(),
    };

    private Control CreateTreeViewVisual(DesignerControlViewModel control) =>
        CreateFramedPreview(control, control.ControlType);

    /// <summary>
    /// The markdown source is shown as plain wrapped text, not rendered. When there is none, the
    /// type name stands in.
    /// </summary>
    private Control CreateMarkdownViewerVisual(DesignerControlViewModel control) => new Border
    {
        Width = control.Width,
        Height = control.Height,
        BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
        BorderThickness = new Thickness(1),
        Child = new TextBlock
        {
            Text = string.IsNullOrEmpty(control.MarkdownText) ? control.ControlType : control.MarkdownText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4),
        },
    };

    private Control CreateVideoPlayerVisual(DesignerControlViewModel control) =>
        CreateFramedPreview(control, GetDesignerControlTypeHint(control, "VideoPlayer"));

    private Control CreateAudioPlayerVisual(DesignerControlViewModel control) =>
        CreateFramedPreview(control, GetDesignerControlTypeHint(control, "AudioPlayer"));

    private Control CreatePdfViewerVisual(DesignerControlViewModel control) =>
        CreateFramedPreview(control, GetDesignerControlTypeHint(control, "PDFViewer"));

    private Control CreateHTMLViewerVisual(DesignerControlViewModel control) =>
        CreateFramedPreview(control, GetDesignerControlTypeHint(control, "HTMLViewer"));

    /// <summary>
    /// An image that decodes is drawn with Uniform stretch, which keeps its aspect ratio. A missing
    /// or undecodable image falls back to the framed hint.
    /// </summary>
    private Control CreateImageViewerVisual(DesignerControlViewModel control) =>
        TryCreateDesignerImage(control.ImageAsset) is { } image
            ? new Image { Source = image, Width = control.Width, Height = control.Height, Stretch = Stretch.Uniform }
            : CreateFramedPreview(control, GetDesignerControlTypeHint(control, "ImageViewer"));

    private Control CreatePagePanelVisual(DesignerControlViewModel control) =>
        CreateFramedPreview(control, control.ControlType);

    /// <summary>
    /// The stored int holds the colour's ARGB bits. The unchecked cast keeps those bits when the
    /// int is negative, so -1 becomes 0xFFFFFFFF, opaque white.
    /// </summary>
    private Control CreateShapeControlVisual(DesignerControlViewModel control) => new Border
    {
        Width = control.Width,
        Height = control.Height,
        Background = new SolidColorBrush(Color.FromUInt32(unchecked((uint)control.ShapeFillColour))),
    };

    /// <summary>
    /// An indeterminate progress bar stands in for the spinner and animates only while
    /// SpinnerActive is set.
    /// </summary>
    private Control CreateSpinnerVisual(DesignerControlViewModel control) => new ProgressBar
    {
        Width = control.Width,
        Height = control.Height,
        IsIndeterminate = control.SpinnerActive,
        Foreground = new SolidColorBrush(Color.FromUInt32(unchecked((uint)control.SpinnerColour))),
    };

    /// <summary>A framed box naming what the control shows, for types without a live preview.</summary>
    private Border CreateFramedPreview(DesignerControlViewModel control, string text) => new()
    {
        Width = control.Width,
        Height = control.Height,
        Background = GetBrush("DesignerControlBackground", Brushes.LightGray),
        BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
        BorderThickness = new Thickness(1),
        Child = CreateContainerPreviewPlaceholder(text),
    };

    /// <summary>
    /// The comparison ignores case, so vertical and VERTICAL count as well.
    /// </summary>
    private static bool IsVertical(DesignerControlViewModel control) =>
        string.Equals(control.Orientation, "Vertical", StringComparison.OrdinalIgnoreCase);

    /// <summary>The canvas's background colour, or the designer's canvas brush when it has none.</summary>
    private IBrush GetCanvasPreviewBackground(DesignerControlViewModel control) =>
        control.BackgroundColour != 0
            ? new SolidColorBrush(Color.FromUInt32(unchecked((uint)control.BackgroundColour)))
            : GetBrush("DesignerCanvasBackground", Brushes.White);

    /// <summary>White on a dark game canvas, black on a light one.</summary>
    private static IBrush GetGameCanvasLabelForeground(int backColour)
    {
        // The int is read as ARGB bits, the same way as the other colour fields.
        var colour = Color.FromUInt32(unchecked((uint)backColour));
        // A weighted sum of the channels, scaled to 0..1. For example, mid grey with R=G=B=128
        // gives 128/255 ≈ 0.502, just over the threshold, so the label is black.
        var luminance = (0.299 * colour.R + 0.587 * colour.G + 0.114 * colour.B) / 255;
        return luminance < 0.5 ? Brushes.White : Brushes.Black;
    }

    /// <summary>
    /// The project image the logical asset path names (its 1x variant, else its first), or null
    /// when the project has no such image or its bytes cannot be decoded.
    /// </summary>
    private IImage? TryCreateDesignerImage(string assetPath)
    {
        // Both a path and a project reachable through the DataContext are needed; without either
        // there is nothing to look up.
        if (string.IsNullOrWhiteSpace(assetPath) || DataContext is not ItemTabViewModel { Project: { } project })
            return null;
        // The path is normalised first so different spellings of one asset path match, and the
        // comparison below also ignores case.
        var logicalPath = Telsaren.Studio.Models.ImageAssetPathHelper.NormalizeLogicalPath(assetPath);
        var asset = project.ImageAssets.FirstOrDefault(image =>
            string.Equals(image.LogicalPath, logicalPath, StringComparison.OrdinalIgnoreCase));
        // A variant with a scale of exactly 1.0 is preferred. An asset with only 2x and 3x
        // variants yields its first variant, and a missing asset yields null.
        var variant = asset?.Variants.FirstOrDefault(v => v.Scale == 1.0) ?? asset?.Variants.FirstOrDefault();
        // Empty data is rejected before any decoding is tried.
        if (variant is null || variant.Data.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(variant.Data);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            // Any decode failure yields null, so the caller shows its placeholder instead.
            return null;
        }
    }

    private static string GetTextInputPreviewText(DesignerControlViewModel control) => control.Text;

    /// <summary>The text colour the control sets, else the theme's.</summary>
    private static IBrush GetTextInputForeground(DesignerControlViewModel control) =>
        control.HasTextColour
            ? new SolidColorBrush(Color.FromUInt32(unchecked((uint)control.TextColour)))
            : Brushes.Black;

    /// <summary>
    /// Only an explicit text colour is applied; otherwise the TextBox keeps the foreground its
    /// theme gives it.
    /// </summary>
    private static TextBox ApplyTextInputForeground(TextBox textBox, DesignerControlViewModel control)
    {
        if (control.HasTextColour)
            textBox.Foreground = GetTextInputForeground(control);
        return textBox;
    }

    /// <summary>0 means no limit, as in the TextBox.</summary>
    private static int TextFieldPreviewMaxLength(DesignerControlViewModel control) =>
        Math.Max(0, control.MaximumCharactersAllowed);

    /// <summary>The TextField's input mask, or null when it has none.</summary>
    private static string? TextFieldPreviewMask(DesignerControlViewModel control) =>
        string.IsNullOrEmpty(control.InputMask) ? null : control.InputMask;

    /// <summary>
    /// Codes other than the centre and right constants, unknown ones included, map to Left.
    /// </summary>
    private static TextAlignment ParseTextAlignment(int alignment) => alignment switch
    {
        DesignerControlViewModel.TextAlignCentre => TextAlignment.Center,
        DesignerControlViewModel.TextAlignRight => TextAlignment.Right,
        _ => TextAlignment.Left,
    };

    /// <summary>
    /// The string is turned into the int code by the inspector's parser, so the inspector and the
    /// canvas map alignments the same way.
    /// </summary>
    private static TextAlignment ParseTextAlignment(string? alignment) =>
        ParseTextAlignment(ControlInspectorView.ParseTextAlignment(alignment));

    /// <summary>
    /// Charts have no live preview, so the framed box shows a hint for the type.
    /// </summary>
    private Control CreateChartPreview(DesignerControlViewModel control) =>
        CreateFramedPreview(control, GetDesignerControlTypeHint(control, "Chart"));

    /// <summary>A ListBox column header aligned as the column's text.</summary>
    private static FuncDataTemplate<object?> CreateListBoxHeaderTemplate(TextAlignment alignment) =>
        new((header, _) => new TextBlock
        {
            Text = header?.ToString(),
            TextAlignment = alignment,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });

    /// <summary>The control's background colour, or no fill when it has none.</summary>
    private static IBrush CreateBackgroundBrush(DesignerControlViewModel control) =>
        control.BackgroundColour != 0
            ? new SolidColorBrush(Color.FromUInt32(unchecked((uint)control.BackgroundColour)))
            : Brushes.Transparent;

    /// <summary>A speaker, drawn in shelf icon units like the other preview icons.</summary>
    private static Control CreateDesignerPreviewAudioIcon()
    {
        // Path data in the icon canvas's units: a closed speaker body, then two quadratic arcs of
        // growing size as sound waves.
        var canvas = CreateDesignerPreviewIconCanvas();
        AddIconPath(canvas, "M4 10 H8 L13 6 V18 L8 14 H4 Z");
        AddIconPath(canvas, "M16 9 Q18 12 16 15");
        AddIconPath(canvas, "M18.5 7 Q22 12 18.5 17");
        return canvas;
    }

    /// <summary>A clock face, drawn in shelf icon units like the other preview icons.</summary>
    private static Control CreateDesignerPreviewTimerIcon()
    {
        var canvas = CreateDesignerPreviewIconCanvas();
        // The rectangle at 4,4 of size 16 by 16 is the face. The two lines from the centre (12,12)
        // are the hands, one up to (12,7.5) and one down-right to (15,13.5).
        AddIconRectangle(canvas, 4, 4, 16, 16, false, 8, 1.8);
        AddIconLine(canvas, 12, 12, 12, 7.5);
        AddIconLine(canvas, 12, 12, 15, 13.5);
        return canvas;
    }
}
