/*
 * Builds the preview visuals that the window designer draws for each designer control.
 * CreateControlVisual chooses a per-type builder, treating any control with a container preview
 * source as a container. It then applies the shared state to the result: enabled, opacity, tag,
 * tooltip, theme hookup, typography, selection colours and hit testing. Finally it wraps the
 * result in a transparent Border whose Tag holds the view model. ApplyDesignerTypography takes one
 * of two paths: when a theme is attached it writes only the font values the user overrode, and
 * otherwise it writes every font value. The container and group box builders record their inner
 * child Canvas in per-name dictionaries that the rest of the class shares.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telsaren.StdLib.Desktop;
using Avalonia.Styling;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaPath = Avalonia.Controls.Shapes.Path;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView
{
    /// <summary>
    /// Builds one designer visual. The type string is resolved first, then the matching builder
    /// runs, then shared properties are applied to the inner control, which is finally wrapped in a
    /// Border that carries the view model.
    /// </summary>
    private Control CreateControlVisual(DesignerControlViewModel control)
    {
        // The counter is incremented before any early return, so it counts every call, including
        // the audio, image and HTML cases.
        DesignerControlVisualCreationCountForTests++;
        // The scope returned by BeginControlCreation is disposed when this method returns, so
        // every builder called below runs inside it, including the early-return ones.
        using var designerTheme = DesktopThemeManager.BeginControlCreation(_applicationTheme, _designerPreviewThemeVariant, _canvas);
        // If a container preview source is found, the control is built as "ContainerControl"
        // whatever its BaseControlType is, and that source is passed on to
        // CreateContainerControlVisual.
        var container = FindContainerPreviewSource(control);
        var controlType = container != null ? "ContainerControl" : control.BaseControlType;

        // These three types return their builder's result directly. They skip all the
        // post-processing below: enabled state, opacity, tooltip, typography, hit testing and the
        // wrapping Border.
        if (controlType == "AudioPlayer")
        {
            return CreateAudioPlayerVisual(control);
        }

        if (controlType == "ImageViewer")
        {
            return CreateImageViewerVisual(control);
        }

        if (controlType == "HTMLViewer")
        {
            return CreateHTMLViewerVisual(control);
        }

        // Unknown type strings fall through to a plain background Border that shows control.Text
        // centred at size 12. Each RadioButton gets a fresh GUID group name, so two previewed
        // radio buttons never share a group.
        var inner = controlType switch
        {
            "Button" or "ToggleButton" => CreateButtonVisual(control, TryCreateDesignerImage(control.IconAsset)),
            "Label" => CreateLabelVisual(control),
            "Link" => CreateLinkVisual(control),
            "TextField" => CreateTextFieldVisual(control),
            "NumericTextField" => CreateNumericTextFieldVisual(control),
            "ComboBox" => CreateComboBoxVisual(control),
            "ContainerControl" => CreateContainerControlVisual(control, container),
            "GroupBox" => CreateGroupBoxVisual(control),
            "ScrollBox" => CreateScrollBoxVisual(control),
            "SearchField" => CreateSearchFieldVisual(control),
            "TagField" => CreateTagFieldVisual(control),
            "TextArea" => CreateTextAreaVisual(control),
            "RadioButton" => new RadioButton
            {
                Content = control.Text,
                IsChecked = control.Checked,
                GroupName = Guid.NewGuid().ToString("N"),
                Width = control.Width,
                Height = control.Height,
            },
            "CheckBox" => new CheckBox
            {
                Content = control.Text,
                IsChecked = control.Checked,
                Width = control.Width,
                Height = control.Height,
            },
            "PopupMenu" => CreatePopupMenuVisual(control),
            "RadioButtonGroup" => CreateRadioButtonGroupVisual(control),
            "SegmentedButton" => CreateSegmentedButtonVisual(control),
            "Canvas" => CreateCanvasVisual(control),
            "GameCanvas" => new Border
            {
                Background = new SolidColorBrush(AvaloniaColor.FromUInt32((uint)control.BackColour)),
                BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
                BorderThickness = new Thickness(1),
                Width = control.Width,
                Height = control.Height,
                Child = CreateDesignerPreviewLabel(GetDesignerControlTypeHint(control, "GameCanvas"), GetGameCanvasLabelForeground(control.BackColour), FontStyle.Italic)
            },
            "ProgressBar" => CreateProgressBarVisual(control),
            "RadialGauge" => CreateRadialGaugeVisual(control),
            "MeterBar" => CreateMeterBarVisual(control),
            "Separator" => CreateSeparatorVisual(control),
            "Splitter" => CreateSplitterVisual(control),
            "Slider" => CreateSliderVisual(control),
            "TimePicker" => CreateTimePickerVisual(control),
            "ColourPicker" => CreateColourPickerVisual(control),
            "TreeView" => CreateTreeViewVisual(control),
            "ListBox" => CreateListBoxVisual(control),
            "MarkdownViewer" => CreateMarkdownViewerVisual(control),
            "VideoPlayer" => CreateVideoPlayerVisual(control),
            "PDFViewer" => CreatePdfViewerVisual(control),
            "TabPanel" => CreateTabPanelVisual(control),
            "PagePanel" => CreatePagePanelVisual(control),
            "DateTimePicker" => CreateDateTimePickerVisual(control),
            "Calendar" => CreateCalendarVisual(control),
            "Chart" => CreateChartPreview(control),
            "ShapeControl" => CreateShapeControlVisual(control),
            "Spinner" => CreateSpinnerVisual(control),
            _ => new Border
            {
                Background = GetBrush("DesignerControlBackground", Brushes.LightGray),
                Width = control.Width,
                Height = control.Height,
                Child = new TextBlock
                {
                    Text = control.Text,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    Foreground = GetBrush("DesignerControlText", Brushes.Black)
                }
            }
        };

        // Both helpers run before the theme adapter is attached, so they act on the bare builder
        // output.
        AllowExplicitDesignerSize(inner);
        DisableDesignerFocus(inner);

        // Set enabled state
        inner.IsEnabled = control.Enabled;

        // Apply opacity
        inner.Opacity = control.Opacity;

        // Apply tag
        if (!string.IsNullOrEmpty(control.Tag))
        {
            // An empty or null Tag leaves inner.Tag untouched rather than setting it to an empty
            // string.
            inner.Tag = control.Tag;
        }

        if (!string.IsNullOrEmpty(control.ToolTip))
        {
            ToolTip.SetTip(inner, control.ToolTip);
        }

        // With an application theme, the visual gets the preview style class. The adapter also
        // receives a callback that reruns ApplyDesignerTypography for this visual and view model.
        if (_applicationTheme is not null)
        {
            inner.Classes.Add("telsaren-preview");
            DesktopThemeControlAdapter.Attach(inner, controlType, () => ApplyDesignerTypography(inner, control));
            ControlMethods.AllowExplicitSize(inner);
        }

        // Typography is also applied once here unconditionally, so visuals get fonts whether or
        // not a theme is present.
        ApplyDesignerTypography(inner, control);
        if (control.SupportsSelectionColours)
        {
            // A selection colour the user did not set explicitly is passed as null. An explicit
            // colour is passed as the int value cast to uint.
            TextSelectionTheme.Apply(
                inner,
                control.HasExplicitSelectionBackground ? (uint)control.SelectionBackground : null,
                control.HasExplicitSelectionText ? (uint)control.SelectionText : null);
        }

        // Only a ScrollBox whose edit mode is active takes pointer input. Every other inner visual
        // is made hit-test invisible, so clicks reach the wrapping Border and its view-model Tag.
        inner.IsHitTestVisible = controlType.Equals("ScrollBox", StringComparison.OrdinalIgnoreCase) && IsScrollBoxEditActive(control);

        // The wrapper's Tag is the view model and it shows a hand cursor. Its transparent
        // zero-width border draws nothing.
        var wrappedControl = new Border
        {
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = inner,
            Tag = control,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        return wrappedControl;
    }

    /// <summary>
    /// Does nothing for controls without typography support. Otherwise the themed and unthemed
    /// branches differ in which values they write.
    /// </summary>
    private static void ApplyDesignerTypography(Control visual, DesignerControlViewModel control)
    {
        if (!control.SupportsTypographyProperties)
        {
            return;
        }

        // Themed path. Each override flag is true only when the user set that property. FontSize
        // also counts when TabFontSize was set, and the family counts when FontName is non-empty.
        // The inherited typography for the control's family is applied first.
        if (DesktopThemeManager.GetTheme(visual) is not null)
        {
            var state = new ControlState
            {
                AvaloniaControl = visual,
                HasFontSizeOverride = control.HasExplicitDesignerProperty("FontSize")
                    || control.HasExplicitDesignerProperty("TabFontSize"),
                HasFontWeightOverride = control.HasExplicitDesignerProperty("Bold"),
                HasFontStyleOverride = control.HasExplicitDesignerProperty("Italic"),
                HasFontFamilyOverride = !string.IsNullOrEmpty(control.FontName)
            };
            ControlMethods.ApplyInheritedTypography(
                state,
                DesktopThemeControlAdapter.Family(control.BaseControlType));
            // A Border is unwrapped one level so the font values reach its child. A non-Border
            // visual is used as is.
            var target = visual is Border { Child: Control child } ? child : visual;
            if (target is IControlTypographyHost typographyHost)
            {
                // Only overridden size, weight and family are written. Font style is always
                // written from Italic, so a non-italic control is set to Normal explicitly. The
                // same rule repeats for TemplatedControl and TextBlock targets.
                if (state.HasFontSizeOverride)
                {
                    typographyHost.TypographyFontSize = control.FontSize;
                }
                if (state.HasFontWeightOverride)
                {
                    typographyHost.TypographyFontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal;
                }
                typographyHost.TypographyFontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal;
                if (state.HasFontFamilyOverride)
                {
                    typographyHost.TypographyFontFamily = FontResolution.ResolveFontFamily(control.FontName);
                }
            }
            else if (target is TemplatedControl templateTarget)
            {
                if (state.HasFontSizeOverride)
                {
                    templateTarget.FontSize = control.FontSize;
                }
                if (state.HasFontWeightOverride)
                {
                    templateTarget.FontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal;
                }
                templateTarget.FontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal;
                if (state.HasFontFamilyOverride)
                {
                    templateTarget.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
                }
            }
            else if (target is TextBlock textTarget)
            {
                if (state.HasFontSizeOverride)
                {
                    textTarget.FontSize = control.FontSize;
                }
                if (state.HasFontWeightOverride)
                {
                    textTarget.FontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal;
                }
                textTarget.FontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal;
                if (state.HasFontFamilyOverride)
                {
                    textTarget.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
                }
            }

            return;
        }

        // Unthemed path. Size, weight and style are always written, and the family only when
        // FontName is non-empty. Targets are checked in order: typography host, TemplatedControl,
        // TextBlock, then a Border wrapping a TemplatedControl or TextBlock. Any other visual
        // receives nothing.
        var fontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal;
        var fontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal;
        var fontFamily = string.IsNullOrEmpty(control.FontName)
            ? null
            : FontResolution.ResolveFontFamily(control.FontName);

        if (visual is IControlTypographyHost typography)
        {
            typography.TypographyFontSize = control.FontSize;
            typography.TypographyFontWeight = fontWeight;
            typography.TypographyFontStyle = fontStyle;
            if (fontFamily is not null)
            {
                typography.TypographyFontFamily = fontFamily;
            }
            return;
        }

        if (visual is TemplatedControl templatedControl)
        {
            templatedControl.FontSize = control.FontSize;
            templatedControl.FontWeight = fontWeight;
            templatedControl.FontStyle = fontStyle;
            if (fontFamily is not null)
            {
                templatedControl.FontFamily = fontFamily;
            }
            return;
        }

        if (visual is TextBlock textBlock)
        {
            textBlock.FontSize = control.FontSize;
            textBlock.FontWeight = fontWeight;
            textBlock.FontStyle = fontStyle;
            if (fontFamily is not null)
            {
                textBlock.FontFamily = fontFamily;
            }
            return;
        }

        // A Border is neither a TemplatedControl nor a TextBlock, so wrapped children are reached
        // only by these last two checks.
        if (visual is Border { Child: TemplatedControl wrappedTemplatedControl })
        {
            wrappedTemplatedControl.FontSize = control.FontSize;
            wrappedTemplatedControl.FontWeight = fontWeight;
            wrappedTemplatedControl.FontStyle = fontStyle;
            if (fontFamily is not null)
            {
                wrappedTemplatedControl.FontFamily = fontFamily;
            }
            return;
        }

        if (visual is Border { Child: TextBlock wrappedTextBlock })
        {
            wrappedTextBlock.FontSize = control.FontSize;
            wrappedTextBlock.FontWeight = fontWeight;
            wrappedTextBlock.FontStyle = fontStyle;
            if (fontFamily is not null)
            {
                wrappedTextBlock.FontFamily = fontFamily;
            }
        }
    }

    /// <summary>
    /// Placeholder text wins when the control supports it and it is set. Otherwise, if the control
    /// has text, an empty string is returned so no hint shows behind the text. If both are empty,
    /// the type hint is returned. For example, empty text with ControlType "OrderField" gives
    /// "OrderField".
    /// </summary>
    private static string? GetTextInputDesignerWatermark(
        DesignerControlViewModel control,
        string fallbackType,
        bool supportsPlaceholder)
    {
        if (supportsPlaceholder && !string.IsNullOrEmpty(control.PlaceholderText))
        {
            return control.PlaceholderText;
        }

        if (!string.IsNullOrEmpty(control.Text))
        {
            return string.Empty;
        }

        return GetDesignerControlTypeHint(control, fallbackType);
    }

    /// <summary>
    /// Uses the control's own ControlType unless it is null, empty or whitespace, and falls back to
    /// the type name the caller passed in.
    /// </summary>
    private static string GetDesignerControlTypeHint(DesignerControlViewModel control, string fallbackType)
    {
        if (!string.IsNullOrWhiteSpace(control.ControlType))
        {
            // The null-forgiving operator only silences the compiler, because the whitespace check
            // above already excludes null.
            return control.ControlType!;
        }

        return fallbackType;
    }

    /// <summary>
    /// Stacks the project preview, or a placeholder when none can be built, under a transparent
    /// Canvas of the same size inside the preview frame. Each call starts the preview with a new,
    /// empty case-insensitive name set.
    /// </summary>
    private Control CreateContainerControlVisual(DesignerControlViewModel control, SourceFile? source = null)
    {
        var frame = CreateContainerPreviewFrame(control);
        var preview = TryCreateProjectContainerPreview(
            control,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            source) ?? CreateContainerPreviewPlaceholder(control.ControlType);
        // The preview is drawn only. It never takes input.
        preview.IsHitTestVisible = false;

        var childContent = new Canvas
        {
            Width = control.Width,
            Height = control.Height,
            Background = Avalonia.Media.Brushes.Transparent,
            ClipToBounds = control.ClipContents,
            IsHitTestVisible = false
        };
        // Assigning by indexer replaces any Canvas stored earlier under the same control name.
        _containerControlVisuals[control.Name] = childContent;

        var previewContent = new Grid
        {
            Width = control.Width,
            Height = control.Height,
            ClipToBounds = control.ClipContents
        };
        // Grid children added later draw on top, so the child Canvas sits above the preview.
        previewContent.Children.Add(preview);
        previewContent.Children.Add(childContent);

        frame.Child = previewContent;
        return frame;
    }

    /// <summary>
    /// Builds the group box as a Grid of three layers: the outline, the child Canvas, and the
    /// caption on top.
    /// </summary>
    private Control CreateGroupBoxVisual(DesignerControlViewModel control)
    {
        // The caption is shown only when ShowCaption is on and Caption is non-empty. The caption
        // TextBlock is still built and measured either way.
        var showCaption = control.ShowCaption && !string.IsNullOrEmpty(control.Caption);
        var captionPanel = new TextBlock
        {
            Text = control.Caption,
            Foreground = control.HasExplicitCaptionColour
                ? new SolidColorBrush(AvaloniaColor.FromUInt32((uint)control.CaptionColour))
                : GetBrush("DesignerControlText", Brushes.Black),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // Font values from the control are applied first. The themed block below may replace size,
        // weight and family, but never style.
        if (control.SupportsTypographyProperties)
        {
            captionPanel.FontSize = control.FontSize;
            captionPanel.FontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal;
            captionPanel.FontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal;
            if (!string.IsNullOrEmpty(control.FontName))
            {
                captionPanel.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
            }
        }

        // The throwaway Control is used only as the lookup target for theme queries. Each flag
        // counts as overridden if the property was set explicitly or differs from the default
        // compared here. For example, a BorderThickness of 2 that was never set explicitly still
        // counts as overridden.
        var borderProbe = new Control();
        var (borderColour, borderThickness, cornerRadius) = GroupBoxMethods.ResolveBorderAppearance(
            borderProbe,
            control.HasExplicitDesignerProperty("BorderColour") || control.BorderColour != unchecked((int)0xFFA0A0A0),
            (uint)control.BorderColour,
            control.HasExplicitDesignerProperty("BorderThickness") || control.BorderThickness != 1,
            control.BorderThickness,
            control.HasExplicitDesignerProperty("CornerRadius") || control.CornerRadius != 4,
            control.CornerRadius);
        // With a theme, every caption colour or font value the user did not set explicitly is
        // taken from the theme's "ContainersAndTabs" part. The colour falls back to the semantic
        // PrimaryText colour, then black.
        if (_applicationTheme is not null)
        {
            if (!control.HasExplicitCaptionColour)
            {
                captionPanel.Foreground = new SolidColorBrush(
                    DesktopThemeManager.PartColour(
                        borderProbe,
                        "ContainersAndTabs",
                        "Content",
                        "Foreground",
                        DesktopThemeManager.SemanticColour(borderProbe, "PrimaryText", Colors.Black)));
            }
            if (!control.HasExplicitDesignerProperty("FontSize"))
            {
                captionPanel.FontSize = (double)DesktopThemeControlAdapter.TypographyValue(
                    borderProbe,
                    "ContainersAndTabs",
                    "FontSize");
            }
            if (!control.HasExplicitDesignerProperty("Bold"))
            {
                captionPanel.FontWeight = (FontWeight)DesktopThemeControlAdapter.TypographyValue(
                    borderProbe,
                    "ContainersAndTabs",
                    "FontWeight");
            }
            if (!control.HasExplicitDesignerProperty("FontName"))
            {
                captionPanel.FontFamily = (FontFamily)DesktopThemeControlAdapter.TypographyValue(
                    borderProbe,
                    "ContainersAndTabs",
                    "FontFamily");
            }
        }
        // The caption layout decides how far the outline is pushed down and the content margin.
        // The gap is one less than the left border thickness, never negative: Left 3 gives 2,
        // while Left 1 or 0 gives 0.
        var layout = GroupBoxLayout.Calculate(captionPanel, showCaption);
        var contentGap = Math.Max(0, borderThickness.Left - 1);

        var childContent = new Canvas
        {
            Margin = GroupBoxLayout.CreateContentMargin(layout, contentGap),
            Background = Brushes.Transparent,
            ClipToBounds = control.ClipContents,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false
        };
        // Registered by name, replacing any earlier Canvas for the same control name.
        _groupBoxVisuals[control.Name] = childContent;

        // The caption sits 10 pixels in from the left edge, with 4 pixels of horizontal padding.
        var captionContainer = new Border
        {
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(4, 0),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = showCaption,
            Child = captionPanel
        };

        var outlineOffset = layout.OutlineTopOffset;

        var content = new Grid
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            ClipToBounds = control.ClipContents
        };

        // The outline starts OutlineTopOffset below the top and receives the caption container.
        // Without a theme, it uses the designer border brush only when the colour is the unset
        // default, and the control's own colour otherwise. With a theme, it uses the resolved
        // border colour.
        var outline = new GroupBoxOutline(captionContainer)
        {
            Margin = new Thickness(0, outlineOffset, 0, 0),
            BorderBrush = _applicationTheme is null
                ? (!control.HasExplicitDesignerProperty("BorderColour") && control.BorderColour == unchecked((int)0xFFA0A0A0)
                    ? GetBrush("DesignerControlBorder", Brushes.Gray)
                    : new SolidColorBrush(AvaloniaColor.FromUInt32((uint)control.BorderColour)))
                : new SolidColorBrush(borderColour),
            BorderThickness = borderThickness,
            CornerRadius = cornerRadius,
            Background = Brushes.Transparent,
            ClipToBounds = true
        };

        // The order sets the z-order: the outline at the back, the child Canvas over it, and the
        // caption container on top.
        content.Children.Add(outline);
        content.Children.Add(childContent);
        content.Children.Add(captionContainer);
        return content;
    }
}
