/*
 * Builds the preview visual that the window designer draws for one control view model. It picks a
 * concrete Avalonia control from the control's base type, or uses the container path when a
 * project container source is found. It then applies the common designer state, typography and
 * selection colours, and wraps the result in a transparent Border whose Tag holds the view model.
 * Typography follows one of two paths: a themed path that applies only explicit overrides, and an
 * unthemed path that sets every font property. Container and group box previews record their inner
 * content canvas by control name in _containerControlVisuals and _groupBoxVisuals.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    /// <summary>
    /// Returns a new Border around the preview for one control. Runs the whole build inside a theme
    /// creation scope, and the result is not yet placed on the canvas.
    /// </summary>
    private Control CreateControlVisual(DesignerControlViewModel control)
    {
        // Counts every call, including calls whose switch falls through to the generic
        // placeholder.
        DesignerControlVisualCreationCountForTests++;
        // The using scope lasts until the method returns, so the switch, the adapter attach and
        // both typography passes all run inside it.
        using var themeScope = DesktopThemeManager.BeginControlCreation(
            _applicationTheme,
            _designerPreviewThemeVariant,
            (StyledElement)_canvas!);
        // A found container source overrides the stored base type. For example, a control whose
        // BaseControlType is "Label" but has a source is still previewed as "ContainerControl",
        // and that source is passed on to CreateContainerControlVisual.
        var containerSource = FindContainerPreviewSource(control);
        var resolvedType = containerSource != null ? "ContainerControl" : control.BaseControlType;
        // The string match is case-sensitive, and any unlisted type gets a grey Border showing
        // control.Text. The TextField preview drops its placeholder when a preview mask applies,
        // uses '\0' (no masking) unless Password is set, and disables vertical scrolling. Each
        // RadioButton gets a fresh Guid group name, so previews never form a shared group and
        // several can show as checked at once.
        Control visual = resolvedType switch
        {
            "AudioPlayer" => CreateAudioPlayerVisual(control),
            "ImageViewer" => CreateImageViewerVisual(control),
            "HTMLViewer" => CreateHTMLViewerVisual(control),
            "Button" or "ToggleButton" => CreateButtonVisual(control, TryCreateDesignerImage(control.IconAsset)),
            "Label" => CreateLabelVisual(control),
            "Link" => CreateLinkVisual(control),
            "TextField" => ApplyTextInputForeground(new TextBox
            {
                Text = GetTextInputPreviewText(control),
                PlaceholderText = TextFieldPreviewMask(control) != null
                    ? null
                    : GetTextInputDesignerWatermark(control, "TextField", supportsPlaceholder: true),
                Width = control.Width,
                Height = control.Height,
                IsReadOnly = control.ReadOnly,
                MaxLength = TextFieldPreviewMaxLength(control),
                PasswordChar = control.Password ? '\u2022' : '\0',
                TextAlignment = ParseTextAlignment(control.TextAlignment),
                VerticalContentAlignment = VerticalAlignment.Center,
                [ScrollViewer.VerticalScrollBarVisibilityProperty] = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            }, control),
            "NumericTextField" => CreateNumericTextFieldVisual(control),
            "ComboBox" => CreateComboBoxVisual(control),
            "ContainerControl" => CreateContainerControlVisual(control, containerSource!),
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
                Height = control.Height
            },
            "CheckBox" => new CheckBox { Content = control.Text, IsChecked = control.Checked, Width = control.Width, Height = control.Height },
            "PopupMenu" => CreatePopupMenuVisual(control),
            "RadioButtonGroup" => CreateRadioButtonGroupVisual(control),
            "SegmentedButton" => CreateSegmentedButtonVisual(control),
            "Canvas" => CreateCanvasVisual(control),
            "GameCanvas" => new Border
            {
                Background = new SolidColorBrush(Color.FromUInt32((uint)control.BackColour)),
                BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
                BorderThickness = new Thickness(1),
                Width = control.Width, Height = control.Height,
                Child = CreateDesignerPreviewLabel(
                    GetDesignerControlTypeHint(control, "GameCanvas"),
                    GetGameCanvasLabelForeground(control.BackColour),
                    FontStyle.Italic)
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

        // Generic state is applied to the unwrapped visual, before it is placed in the selection
        // Border.
        var inner = visual;
        AllowExplicitDesignerSize(inner);
        DisableDesignerFocus(inner);
        // Carrying Enabled and Opacity over makes a disabled or faded control look the same in the
        // designer as it is configured.
        inner.IsEnabled = control.Enabled;
        inner.Opacity = control.Opacity;
        if (!string.IsNullOrEmpty(control.ToolTip))
            ToolTip.SetTip(inner, control.ToolTip);

        // Mark the preview for theme styles and let the theme re-apply typography.
        if (_applicationTheme != null)
        {
            (inner as Control)!.Classes.Add("telsaren-preview");
            // The adapter receives the resolved type and a callback that re-runs
            // ApplyDesignerTypography on this visual. Explicit font overrides can then be restored
            // whenever the adapter re-applies theme typography.
            DesktopThemeControlAdapter.Attach(
                inner,
                resolvedType,
                () => ApplyDesignerTypography(inner, control),
                null);
            // Explicit sizing is requested again once the adapter has been attached, in addition
            // to the earlier AllowExplicitDesignerSize call.
            ControlMethods.AllowExplicitSize(inner);
        }

        // Typography is applied directly as well, whether or not a theme is set, so unthemed
        // previews get their fonts here.
        ApplyDesignerTypography(inner, control);
        if (control.SupportsSelectionColours)
        {
            // A selection colour that is not explicitly set is passed as null rather than its
            // stored value, so the applied theme is not overridden for it.
            TextSelectionTheme.Apply(
                inner as Control,
                control.HasExplicitSelectionBackground ? (uint?)control.SelectionBackground : null,
                control.HasExplicitSelectionText ? (uint?)control.SelectionText : null);
        }
        // Only a ScrollBox in active edit mode keeps hit testing. Every other preview, and an
        // inactive ScrollBox, ignores pointer input itself. The comparison here is
        // case-insensitive, unlike the switch above.
        inner.IsHitTestVisible = resolvedType.Equals("ScrollBox", StringComparison.OrdinalIgnoreCase)
            && IsScrollBoxEditActive(control);

        // Wrap in a transparent border for selection handles
        var border = new Border
        {
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = inner,
            Tag = control,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // The Border's Tag is the only link from the returned visual back to its view model.
        return border;
    }

    /// <summary>
    /// Pushes the view model's font settings onto a preview visual. Both CreateControlVisual and
    /// the theme adapter callback call it, so it must give the same result when it runs more than
    /// once.
    /// </summary>
    private static void ApplyDesignerTypography(Control visual, DesignerControlViewModel control)
    {
        // Controls without typography properties are left entirely to their defaults or theme.
        if (!control.SupportsTypographyProperties) return;

        // Themed visuals inherit the theme's typography; only explicit overrides are applied.
        if (DesktopThemeManager.GetTheme(visual) != null)
        {
            // An override counts only if the property was set explicitly, except the font family,
            // which counts whenever a name is present. An explicit TabFontSize also counts as a
            // size override.
            var state = new ControlState
            {
                AvaloniaControl = visual,
                HasFontSizeOverride = control.HasExplicitDesignerProperty("FontSize") ||
                    control.HasExplicitDesignerProperty("TabFontSize"),
                HasFontWeightOverride = control.HasExplicitDesignerProperty("Bold"),
                HasFontStyleOverride = control.HasExplicitDesignerProperty("Italic"),
                HasFontFamilyOverride = !string.IsNullOrEmpty(control.FontName)
            };
            // Theme typography for the control's family is applied first, so the explicit values
            // set below take precedence over it.
            ControlMethods.ApplyInheritedTypography(state, DesktopThemeControlAdapter.Family(control.BaseControlType));

            // One Border layer is unwrapped, so a bordered preview has its child styled instead of
            // the Border.
            var target = visual is Border { Child: { } child } ? child : visual;
            var themedWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal;
            var themedStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal;

            if (target is IControlTypographyHost themedHost)
            {
                if (state.HasFontSizeOverride) themedHost.TypographyFontSize = control.FontSize;
                if (state.HasFontWeightOverride) themedHost.TypographyFontWeight = themedWeight;
                // Font style is set even without an explicit Italic, so a non-italic control is
                // forced to Normal over any theme style.
                themedHost.TypographyFontStyle = themedStyle;
                if (state.HasFontFamilyOverride) themedHost.TypographyFontFamily = FontResolution.ResolveFontFamily(control.FontName);
            }
            else if (target is TemplatedControl themedTemplated)
            {
                if (state.HasFontSizeOverride) themedTemplated.FontSize = control.FontSize;
                if (state.HasFontWeightOverride) themedTemplated.FontWeight = themedWeight;
                themedTemplated.FontStyle = themedStyle;
                if (state.HasFontFamilyOverride) themedTemplated.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
            }
            else if (target is TextBlock themedText)
            {
                if (state.HasFontSizeOverride) themedText.FontSize = control.FontSize;
                if (state.HasFontWeightOverride) themedText.FontWeight = themedWeight;
                themedText.FontStyle = themedStyle;
                if (state.HasFontFamilyOverride) themedText.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
            }
            // The themed path never falls through to the unthemed assignments below.
            return;
        }

        // Without a theme, size, weight and style are always written. The family is written only
        // when FontName is non-empty, so otherwise the control keeps its inherited family.
        var fontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal;
        var fontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal;
        var fontFamily = string.IsNullOrEmpty(control.FontName) ? null : FontResolution.ResolveFontFamily(control.FontName);

        // The order of the checks matters: a control that is both a typography host and a
        // TemplatedControl is styled only through the host interface.
        if (visual is IControlTypographyHost host)
        {
            host.TypographyFontSize = control.FontSize;
            host.TypographyFontWeight = fontWeight;
            host.TypographyFontStyle = fontStyle;
            if (fontFamily != null) host.TypographyFontFamily = fontFamily;
            return;
        }

        if (visual is TemplatedControl templatedControl)
        {
            templatedControl.FontSize = control.FontSize;
            templatedControl.FontWeight = fontWeight;
            templatedControl.FontStyle = fontStyle;
            if (fontFamily != null) templatedControl.FontFamily = fontFamily;
            return;
        }

        if (visual is TextBlock textBlock)
        {
            textBlock.FontSize = control.FontSize;
            textBlock.FontWeight = fontWeight;
            textBlock.FontStyle = fontStyle;
            if (fontFamily != null) textBlock.FontFamily = fontFamily;
            return;
        }

        // Unlike the themed path, the unthemed path unwraps a Border only when its child is a
        // TemplatedControl or a TextBlock. Other visuals, such as plain panels, get no typography
        // at all.
        if (visual is Border border &&
            border.Child is TemplatedControl borderedControl)
        {
            borderedControl.FontSize = control.FontSize;
            borderedControl.FontWeight = fontWeight;
            borderedControl.FontStyle = fontStyle;
            if (fontFamily != null) borderedControl.FontFamily = fontFamily;
            return;
        }

        if (visual is Border borderedTextBlock &&
            borderedTextBlock.Child is TextBlock nestedTextBlock)
        {
            nestedTextBlock.FontSize = control.FontSize;
            nestedTextBlock.FontWeight = fontWeight;
            nestedTextBlock.FontStyle = fontStyle;
            if (fontFamily != null) nestedTextBlock.FontFamily = fontFamily;
        }
    }

    /// <summary>
    /// Returns the text shown when the input is empty. An explicit placeholder wins when supported.
    /// If the control has Text, it returns an empty string so no hint shows. Otherwise it returns
    /// the type hint; for example, with no placeholder and empty Text it returns ControlType, or
    /// "TextField" when that is blank.
    /// </summary>
    private static string GetTextInputDesignerWatermark(DesignerControlViewModel control, string fallbackType, bool supportsPlaceholder)
    {
        if (supportsPlaceholder && !string.IsNullOrEmpty(control.PlaceholderText))
            return control.PlaceholderText!;
        if (!string.IsNullOrEmpty(control.Text))
            return string.Empty;
        return GetDesignerControlTypeHint(control, fallbackType);
    }

    /// <summary>
    /// A ControlType that is null or only whitespace falls back to the given type name.
    /// </summary>
    private static string GetDesignerControlTypeHint(DesignerControlViewModel control, string fallbackType)
    {
        if (!string.IsNullOrWhiteSpace(control.ControlType))
            return control.ControlType;
        return fallbackType;
    }

    /// <summary>
    /// Builds a container preview as a frame holding a grid. The grid layers a rendering of the
    /// project container (or a placeholder) under an empty content canvas.
    /// </summary>
    private Control CreateContainerControlVisual(DesignerControlViewModel control,
        SourceFile? source = null)
    {
        var frame = CreateContainerPreviewFrame(control);
        // A new case-insensitive name set is passed on each call. The placeholder is used only
        // when no project preview can be created.
        var projectPreview = TryCreateProjectContainerPreview(control, new HashSet<string>(StringComparer.OrdinalIgnoreCase), source) ??
            CreateContainerPreviewPlaceholder(control.ControlType);
        // The project rendering is visual only; it takes no pointer input.
        projectPreview.IsHitTestVisible = false;

        var content = new Canvas
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            ClipToBounds = control.ClipContents,
            IsHitTestVisible = false
        };
        // Registration is by name, so a later preview for the same name replaces this entry.
        _containerControlVisuals[control.Name] = content;

        var overlay = new Grid
        {
            Width = control.Width,
            Height = control.Height,
            ClipToBounds = control.ClipContents
        };
        // Adding the content canvas after the preview keeps it drawn on top.
        overlay.Children.Add(projectPreview);
        overlay.Children.Add(content);
        frame.Child = overlay;
        return frame;
    }

    /// <summary>
    /// Builds a group box as three grid layers: an outline offset down by the caption metrics, a
    /// content canvas with margins set from the caption, and a caption notch on top.
    /// </summary>
    private Control CreateGroupBoxVisual(DesignerControlViewModel control)
    {
        // The caption counts as visible only when ShowCaption is set and the caption text is
        // non-empty; otherwise the notch is hidden.
        var captionVisible = control.ShowCaption && !string.IsNullOrEmpty(control.Caption);
        var caption = new TextBlock
        {
            Text = control.Caption,
            Foreground = control.HasExplicitCaptionColour
                ? new SolidColorBrush(Color.FromUInt32((uint)control.CaptionColour))
                : GetBrush("DesignerControlText", Brushes.Black),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        if (control.SupportsTypographyProperties)
        {
            caption.FontSize = control.FontSize;
            caption.FontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal;
            caption.FontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal;
            if (!string.IsNullOrEmpty(control.FontName))
                caption.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
        }

        // Resolve the outline appearance and theme caption values against a detached probe control.
        var borderProbe = new Avalonia.Controls.Control();
        // Each appearance value is treated as set if it is marked explicit or differs from the
        // value the code treats as its default (a thickness of 1, a corner radius of 4). The
        // resolved thickness and corner radius are used whether or not a theme is present.
        var (themeBorder, themeThickness, themeCornerRadius) =
            GroupBoxMethods.ResolveBorderAppearance(
                borderProbe,
                control.HasExplicitDesignerProperty("BorderColour") ||
                    control.BorderColour != -6250336,
                (uint)control.BorderColour,
                control.HasExplicitDesignerProperty("BorderThickness") ||
                    control.BorderThickness != 1,
                control.BorderThickness,
                control.HasExplicitDesignerProperty("CornerRadius") ||
                    control.CornerRadius != 4,
                control.CornerRadius);
        // With a theme, the caption colour, size, weight and family come from the theme's
        // container typography unless each one is set explicitly. Italic has no theme override
        // here, so the style set above is kept.
        if (_applicationTheme != null)
        {
            if (!control.HasExplicitCaptionColour)
            {
                caption.Foreground = new SolidColorBrush(
                    DesktopThemeManager.PartColour(
                        borderProbe,
                        "ContainersAndTabs",
                        "Content",
                        "Foreground",
                        DesktopThemeManager.SemanticColour(
                            borderProbe,
                            "PrimaryText",
                            Colors.Black)));
            }
            if (!control.HasExplicitDesignerProperty("FontSize"))
            {
                caption.FontSize = (double)DesktopThemeControlAdapter.TypographyValue(
                    borderProbe,
                    "ContainersAndTabs",
                    "FontSize");
            }
            if (!control.HasExplicitDesignerProperty("Bold"))
            {
                caption.FontWeight = (FontWeight)DesktopThemeControlAdapter.TypographyValue(
                    borderProbe,
                    "ContainersAndTabs",
                    "FontWeight");
            }
            if (!control.HasExplicitDesignerProperty("FontName"))
            {
                caption.FontFamily = (FontFamily)DesktopThemeControlAdapter.TypographyValue(
                    borderProbe,
                    "ContainersAndTabs",
                    "FontFamily");
            }
        }

        // The caption metrics set both the outline's top offset and the content margin, so the
        // caption must be fully styled before this point.
        var captionMetrics = GroupBoxLayout.Calculate(caption, captionVisible);
        // Any border thickness above one unit is passed on as extra inset. For example, a left
        // thickness of 3 gives 2, and a thickness of 1 or less gives 0.
        var compensateForIgnoredBorderInset = Math.Max(0d, themeThickness.Left - 1d);
        var content = new Canvas
        {
            Margin = GroupBoxLayout.CreateContentMargin(captionMetrics, compensateForIgnoredBorderInset),
            Background = Brushes.Transparent,
            ClipToBounds = control.ClipContents,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false
        };
        // The content canvas is recorded by name, the same way as container previews are.
        _groupBoxVisuals[control.Name] = content;

        // The notch sits 10 units in from the left with 4 units of horizontal padding. It is given
        // to the outline, which is drawn with it.
        var notch = new Border
        {
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(4, 0),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = captionVisible,
            Child = caption
        };

        // Layers: outline, then content canvas, then the caption notch on top.
        var host = new Grid
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            ClipToBounds = control.ClipContents
        };
        // Without a theme, the brush is the control's own colour when set or non-default, and
        // otherwise the designer border resource. With a theme, the brush always comes from the
        // resolved theme border colour.
        var outline = new GroupBoxOutline(notch)
        {
            Margin = new Thickness(0, captionMetrics.OutlineTopOffset, 0, 0),
            BorderBrush = _applicationTheme == null
                ? control.HasExplicitDesignerProperty("BorderColour") ||
                        control.BorderColour != -6250336
                    ? new SolidColorBrush(Color.FromUInt32((uint)control.BorderColour))
                    : GetBrush("DesignerControlBorder", Brushes.Gray)
                : new SolidColorBrush(themeBorder),
            BorderThickness = themeThickness,
            CornerRadius = themeCornerRadius,
            Background = Brushes.Transparent,
            ClipToBounds = true
        };
        // Adding the children in this order draws the outline first, then the content, with the
        // caption notch over both.
        host.Children.Add(outline);
        host.Children.Add(content);
        host.Children.Add(notch);
        return host;
    }
}
