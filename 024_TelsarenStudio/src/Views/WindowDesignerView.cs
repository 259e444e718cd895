/*
 * Builds the non-interactive preview visuals the window designer draws for scroll boxes, project
 * container controls and their children, plus small vector preview icons. A scroll box becomes a
 * Grid with a border frame under a ScrollViewer, and both the content canvas and the viewer are
 * stored by control name. Scroll offsets are clamped and kept per name too. A container preview
 * deserializes the layout of the project source file that matches the control's type, then draws
 * its top-level children and recurses into nested containers. An ancestry set of source names
 * stops cycles, and each name is removed again on the way out. Each child visual has focus and
 * hit-testing turned off and its min/max size limits cleared, so the width and height the designer
 * sets take effect.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private Control CreateScrollBoxVisual(DesignerControlViewModel control)
    {
        // Negative content sizes become zero so the canvas never gets a negative width or height.
        double contentWidth = Math.Max(0, control.ContentWidth);
        double contentHeight = Math.Max(0, control.ContentHeight);

        var contentCanvas = new Canvas
        {
            Width = contentWidth,
            Height = contentHeight,
            MinWidth = contentWidth,
            MinHeight = contentHeight,
            Background = CreateBackgroundBrush(control),
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        // Keyed by name, so rebuilding a scroll box replaces the earlier canvas entry instead of
        // adding a second one.
        _scrollBoxVisuals[control.Name] = contentCanvas;

        // Each axis is chosen the same way: no scrollbar gives Disabled, a scrollbar with
        // HideUnneededScrollbars gives Auto, and a scrollbar without it gives Visible.
        var scrollViewer = new ScrollViewer
        {
            Width = control.Width,
            Height = control.Height,
            HorizontalScrollBarVisibility = control.HasHorizontalScrollbar
                ? control.HideUnneededScrollbars
                    ? ScrollBarVisibility.Auto
                    : ScrollBarVisibility.Visible
                : ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = control.HasVerticalScrollbar
                ? control.HideUnneededScrollbars
                    ? ScrollBarVisibility.Auto
                    : ScrollBarVisibility.Visible
                : ScrollBarVisibility.Disabled,
            Content = contentCanvas
        };
        _scrollBoxScrollViewers[control.Name] = scrollViewer;
        // The stored design offset is reapplied once the viewer has been registered, so it goes
        // through the same get/set pair used elsewhere.
        SetScrollBoxDesignOffset(control, GetScrollBoxDesignOffset(control));
        scrollViewer.PropertyChanged += (_, e) =>
        {
            // Only offset changes matter here; every other property change on the viewer is
            // ignored.
            if (e.Property != ScrollViewer.OffsetProperty)
                return;

            // Each scroll stores the clamped offset under the control's name, and selection
            // visuals are refreshed only while this scroll box is in edit mode.
            _scrollBoxDesignOffsets[control.Name] = ClampScrollBoxDesignOffset(control, scrollViewer.Offset);
            if (IsScrollBoxEditActive(control))
                QueueSelectionVisualUpdate();
        };
        scrollViewer.PointerWheelChanged += (_, e) => OnScrollBoxPointerWheelChanged(control, e);

        // Edit state is read once at build time, so the green 2-pixel or grey 1-pixel border only
        // changes when the visual is rebuilt.
        bool editActive = IsScrollBoxEditActive(control);
        var border = editActive ? GetBrush("DesignerScrollBoxEditBorder", Brushes.ForestGreen) : GetBrush("DesignerControlBorder", Brushes.Gray);
        var host = new Grid
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            ClipToBounds = true
        };

        var visibleFrame = new Border
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            BorderBrush = border,
            BorderThickness = editActive ? new Thickness(2) : new Thickness(1),
            ClipToBounds = true,
            IsHitTestVisible = false
        };

        // The frame goes in first so the viewer draws above it, and because the frame ignores
        // hit-tests, pointer and wheel input reach the viewer.
        host.Children.Add(visibleFrame);
        host.Children.Add(scrollViewer);

        return host;
    }

    /// <summary>
    /// Plain bordered frame in the control's background; clipping follows the control's
    /// ClipContents setting.
    /// </summary>
    private Border CreateContainerPreviewFrame(DesignerControlViewModel control)
    {
        var frame = new Border
        {
            Width = control.Width,
            Height = control.Height,
            Background = CreateBackgroundBrush(control),
            BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
            BorderThickness = new Thickness(1),
            ClipToBounds = control.ClipContents
        };

        return frame;
    }

    /// <summary>
    /// Yields null whenever the DataContext is not an ItemTabViewModel, which turns container
    /// previews off.
    /// </summary>
    private SourceFile? FindContainerPreviewSource(DesignerControlViewModel control)
    {
        return DataContext is ItemTabViewModel item
            ? item.FindContainerSourceFile(control.ControlType)
            : null;
    }

    /// <summary>
    /// Returns null when there is no source, the layout is blank, nothing would be drawn, or
    /// building fails. Returns a text placeholder when the source is already being drawn further up
    /// the chain.
    /// </summary>
    private Control? TryCreateProjectContainerPreview(DesignerControlViewModel control, HashSet<string> ancestry, SourceFile? source = null)
    {
        source ??= FindContainerPreviewSource(control);

        if (source is null || string.IsNullOrWhiteSpace(source.Layout))
            return null;

        // Add fails when the source is already on the current chain. For example, A containing B
        // containing A stops at the third level with an "A" placeholder.
        if (!ancestry.Add(source.Name))
            return CreateContainerPreviewPlaceholder(source.Name);

        try
        {
            var layout = Telsaren.Studio.Services.LayoutSerializer.Deserialize(source.Layout);
            var (backgroundColour, clipContents) = ResolveProjectContainerPreviewAppearance(control, layout);
            // Hosted and non-visual controls are left out here; hosted ones are drawn later inside
            // their parent container through the map below.
            var topLevelChildren = layout.Controls.Where(child => !child.IsHostedChild && !child.IsNonVisual).ToList();

            // A layout with no visible top-level children and a zero background colour gives null,
            // so the caller falls back to a placeholder.
            if (topLevelChildren.Count == 0 && backgroundColour == 0)
                return null;

            // Grouped case-insensitively, so the lookup by control.Name in
            // CreateNestedContainerPreview matches parent names whatever their case.
            var hostedChildren = layout.Controls
                .Where(child => child.IsHostedChild && !child.IsNonVisual)
                .GroupBy(child => child.ParentControlName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToList(),
                    StringComparer.OrdinalIgnoreCase);

            var canvas = new Canvas
            {
                Width = layout.Width,
                Height = layout.Height,
                Background = backgroundColour != 0
                    ? new SolidColorBrush(Telsaren.Studio.Services.PackedColour.ToAvaloniaColor(backgroundColour))
                    : Brushes.Transparent,
                ClipToBounds = clipContents,
                IsHitTestVisible = false
            };

            foreach (var child in topLevelChildren)
            {
                var visual = CreateContainerPreviewChildVisualCore(child, ancestry, hostedChildren);
                Canvas.SetLeft(visual, child.X);
                Canvas.SetTop(visual, child.Y);
                canvas.Children.Add(visual);
            }

            return canvas;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs on every exit path, including the early null return above. Only the current
            // chain is tracked, so sibling containers of the same type still render.
            ancestry.Remove(source.Name);
        }
    }

    /// <summary>
    /// Returns false when no visual has been registered for this control yet. Otherwise it
    /// repositions and repaints the visual.
    /// </summary>
    private bool TryPositionControlVisual(DesignerControlViewModel control)
    {
        if (!_controlVisuals.TryGetValue(control, out var visual))
            return false;

        PositionControl(visual, control);
        visual.InvalidateVisual();
        // The parent is invalidated as well, so the area the control left behind gets repainted.
        if (visual.Parent is Control parent)
            parent.InvalidateVisual();

        return true;
    }

    /// <summary>
    /// Settings made explicitly on the control override the container layout's defaults. An
    /// explicit BackgroundColour of 0 gives a transparent background even if the layout defines a
    /// colour.
    /// </summary>
    internal static (int BackgroundColour, bool ClipContents) ResolveProjectContainerPreviewAppearance(
        DesignerControlViewModel control,
        Telsaren.Studio.Services.LayoutSerializer.LayoutData layout)
    {
        int backgroundColour = control.HasExplicitDesignerProperty("BackgroundColour")
            ? control.BackgroundColour
            : layout.BackgroundColour;

        bool clipContents = control.HasExplicitDesignerProperty("ClipContents")
            ? control.ClipContents
            : layout.ClipContents;

        return (backgroundColour, clipContents);
    }

    /// <summary>
    /// No hosted-child map is passed, so a nested container drawn through this overload shows its
    /// project layout but no hosted children.
    /// </summary>
    private Control CreateContainerPreviewChildVisual(DesignerControlViewModel control, HashSet<string> ancestry)
    {
        return CreateContainerPreviewChildVisualCore(control, ancestry, null);
    }

    private Control CreateContainerPreviewChildVisualCore(
        DesignerControlViewModel control,
        HashSet<string> ancestry,
        Dictionary<string, List<DesignerControlViewModel>>? childrenByParent)
    {
        // Falls back to the raw base type when it cannot be canonicalised, so unknown types reach
        // the default bordered placeholder.
        var typeName = DesignerControlViewModel.CanonicaliseBuiltInControlType(control.BaseControlType) ?? control.BaseControlType;

        // Each radio button gets a fresh GUID group name, so preview radios never uncheck each
        // other.
        Control visual = typeName switch
        {
            "Button" or "ToggleButton" => CreateButtonVisual(control, TryCreateDesignerImage(control.IconAsset)),
            "Label" => CreateLabelVisual(control),
            "Link" => CreateLinkVisual(control),
            "TextField" or "SearchField" or "TextArea" => CreateContainerTextInputPreviewVisual(control, typeName),
            "TagField" => CreateTagFieldVisual(control),
            "RadioButton" => new RadioButton
            {
                Content = control.Text,
                IsChecked = control.Checked,
                GroupName = Guid.NewGuid().ToString("N"),
                Width = control.Width,
                Height = control.Height
            },
            "CheckBox" => new CheckBox
            {
                Content = control.Text,
                IsChecked = control.Checked,
                Width = control.Width,
                Height = control.Height
            },
            "MarkdownViewer" => CreateMarkdownViewerVisual(control),
            "VideoPlayer" => CreateVideoPlayerVisual(control),
            "PDFViewer" => CreatePdfViewerVisual(control),
            "HTMLViewer" => CreateHTMLViewerVisual(control),
            "Canvas" or "GameCanvas" => new Border
            {
                Width = control.Width,
                Height = control.Height,
                Background = typeName == "GameCanvas" ? new SolidColorBrush(Color.FromUInt32((uint)control.BackColour)) : GetCanvasPreviewBackground(control),
                BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
                BorderThickness = new Thickness(1),
                Child = CreateContainerPreviewPlaceholder(control.ControlType)
            },
            "ContainerControl" => CreateNestedContainerPreview(control, ancestry, childrenByParent),
            _ => new Border
            {
                Width = control.Width,
                Height = control.Height,
                Background = GetBrush("DesignerControlBackground", Brushes.LightGray),
                BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
                BorderThickness = new Thickness(1),
                Child = CreateContainerPreviewPlaceholder(control.ControlType)
            }
        };

        // These settings apply to whichever visual the switch produced, so every preview child is
        // inert and skipped by tab navigation.
        visual.Opacity = control.Opacity;
        visual.IsEnabled = control.Enabled;
        ApplyDesignerTypography(visual, control);
        DisableDesignerFocus(visual);
        visual.IsHitTestVisible = false;

        // Cleared limits let the designer's explicit Width/Height win over template minimums.
        return AllowExplicitDesignerSize(visual);
    }

    private TextBox CreateContainerTextInputPreviewVisual(DesignerControlViewModel control, string baseType)
    {
        // A TextField with a preview mask shows no placeholder. Other inputs without placeholder
        // text show "Search" for SearchField or the control type name otherwise.
        bool maskedTextField = baseType == "TextField" && TextFieldPreviewMask(control) is not null;
        var textBox = new TextBox
        {
            Text = GetTextInputPreviewText(control),
            PlaceholderText = maskedTextField
                ? ""
                : string.IsNullOrEmpty(control.PlaceholderText)
                    ? (baseType == "SearchField" ? "Search" : control.ControlType)
                    : control.PlaceholderText,
            Width = control.Width,
            Height = control.Height,
            IsReadOnly = true,
            MaxLength = TextFieldPreviewMaxLength(control),
            AcceptsReturn = baseType == "TextArea",
            AcceptsTab = baseType == "TextArea" && control.AcceptTabs,
            TextWrapping = baseType == "TextArea" && control.WrapText ? TextWrapping.Wrap : TextWrapping.NoWrap
        };
        // The helper returns the box, and the result is reassigned so later steps act on what it
        // returned.
        textBox = ApplyTextInputForeground(textBox, control);

        // Single-line fields centre their text vertically; a TextArea maps the control's own
        // vertical alignment.
        if (baseType is "TextField" or "SearchField")
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
        else if (baseType == "TextArea")
            textBox.VerticalContentAlignment = Telsaren.StdLib.Desktop.TextBoxControlHelpers
                .FromTelsarenVerticalTextAlignment(control.VerticalTextAlignment);

        // A single-line TextField never shows a vertical scrollbar in the preview.
        if (baseType == "TextField")
            ScrollViewer.SetVerticalScrollBarVisibility(textBox, ScrollBarVisibility.Disabled);

        ApplyTextInputBackground(textBox, control);
        if (baseType == "SearchField")
            textBox.InnerLeftContent = CreateSearchFieldMagnifierIcon(GetTextInputForeground(control));

        // Placeholder layout is adjusted only for a TextArea that actually has placeholder text.
        if (baseType == "TextArea" && !string.IsNullOrEmpty(textBox.PlaceholderText))
            ApplyDesignerTextInputPlaceholderLayout(textBox);

        return textBox;
    }

    /// <summary>
    /// Resets min to 0 and max to infinity, so only the explicit size limits the control.
    /// </summary>
    private static T AllowExplicitDesignerSize<T>(T control) where T : Control
    {
        control.MinWidth = 0;
        control.MinHeight = 0;
        control.MaxWidth = double.PositiveInfinity;
        control.MaxHeight = double.PositiveInfinity;
        return control;
    }

    /// <summary>
    /// Template parts appear after construction, so descendants are made unfocusable again on
    /// attach and after the template is applied.
    /// </summary>
    private static T DisableDesignerFocus<T>(T control) where T : Control
    {
        DisableDesignerFocusForControl(control);
        KeyboardNavigation.SetTabNavigation(control, KeyboardNavigationMode.None);
        control.AttachedToVisualTree += (_, _) => DisableDesignerFocusForDescendants(control);
        if (control is TemplatedControl templatedControl)
            templatedControl.TemplateApplied += (_, _) => DisableDesignerFocusForDescendants(control);

        return control;
    }

    private static void DisableDesignerFocusForDescendants(Control root)
    {
        DisableDesignerFocusForControl(root);

        // Walks the whole visual subtree, so inner template elements such as a TextBox's presenter
        // can't take focus either.
        foreach (var child in root.GetVisualDescendants().OfType<Control>())
            DisableDesignerFocusForControl(child);
    }

    private static void DisableDesignerFocusForControl(Control control)
    {
        control.Focusable = false;
        KeyboardNavigation.SetIsTabStop(control, false);
    }

    /// <summary>
    /// Layers the project layout preview, or a placeholder, under a canvas of hosted children
    /// inside the control's frame.
    /// </summary>
    private Control CreateNestedContainerPreview(
        DesignerControlViewModel control,
        HashSet<string> ancestry,
        Dictionary<string, List<DesignerControlViewModel>>? childrenByParent = null)
    {
        var frame = CreateContainerPreviewFrame(control);
        // The ancestry set is shared with the caller, so cycle detection covers the whole nesting
        // chain.
        var nested = TryCreateProjectContainerPreview(control, ancestry) ?? CreateContainerPreviewPlaceholder(control.ControlType);
        nested.IsHitTestVisible = false;

        var hostedCanvas = new Canvas
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            ClipToBounds = control.ClipContents,
            IsHitTestVisible = false
        };

        // Hosted children are drawn only when a map was supplied and it holds this control's name;
        // the call recurses with the same map for deeper nesting.
        if (childrenByParent is not null
            && childrenByParent.TryGetValue(control.Name, out var hostedChildren))
        {
            foreach (var child in hostedChildren)
            {
                var visual = CreateContainerPreviewChildVisualCore(child, ancestry, childrenByParent);
                Canvas.SetLeft(visual, child.X);
                Canvas.SetTop(visual, child.Y);
                hostedCanvas.Children.Add(visual);
            }
        }

        var host = new Grid
        {
            Width = control.Width,
            Height = control.Height,
            ClipToBounds = control.ClipContents
        };

        // Order sets drawing order: hosted children draw above the nested project preview.
        host.Children.Add(nested);
        host.Children.Add(hostedCanvas);
        frame.Child = host;

        return frame;
    }

    /// <summary>
    /// A placeholder label in secondary text colour, upright, that trims with an ellipsis when it
    /// is too narrow.
    /// </summary>
    private TextBlock CreateContainerPreviewPlaceholder(string text)
    {
        var label = CreateDesignerPreviewLabel(text, GetBrush("SecondaryText", Brushes.Gray), FontStyle.Normal);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        return label;
    }

    /// <summary>
    /// Small centred label at size 11 with a 16-unit line height and minimum height. It is italic
    /// unless a caller passes another style.
    /// </summary>
    private static TextBlock CreateDesignerPreviewLabel(
        string text,
        IBrush foreground,
        FontStyle fontStyle = FontStyle.Italic)
    {
        return new TextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            LineHeight = 16,
            MinHeight = 16,
            ClipToBounds = false,
            Foreground = foreground,
            FontStyle = fontStyle
        };
    }

    /// <summary>
    /// "Chart" uses the line-chart icon. Unknown names show the fallback text, and every result is
    /// scaled uniformly into a square viewbox.
    /// </summary>
    private Control CreateDesignerPreviewIcon(string iconName, string fallbackText)
    {
        Control icon = iconName switch
        {
            "Chart" => UiIconFactory.CreateChartTypeIcon("ChartLine", Brushes.Black),
            "ChartLine" => UiIconFactory.CreateChartTypeIcon("ChartLine", Brushes.Black),
            "ChartBar" => UiIconFactory.CreateChartTypeIcon("ChartBar", Brushes.Black),
            "ChartPie" => UiIconFactory.CreateChartTypeIcon("ChartPie", Brushes.Black),
            "ChartScatter" => UiIconFactory.CreateChartTypeIcon("ChartScatter", Brushes.Black),
            "HTMLViewer" => CreateDesignerPreviewHtmlIcon(),
            "ImageViewer" => UiIconFactory.CreateImageTypeIcon(Brushes.Black),
            "MarkdownViewer" => CreateDesignerPreviewMarkdownIcon(),
            "AudioPlayer" => CreateDesignerPreviewAudioIcon(),
            "Timer" => CreateDesignerPreviewTimerIcon(),
            _ => new TextBlock
            {
                Text = fallbackText,
                FontSize = ToolbarIconButtonWidth,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // The foreground is set before wrapping, so the icon follows the designer text brush
        // instead of the black it was built with.
        SetToolbarContentForeground(icon, GetBrush("DesignerControlText", Brushes.Gray));

        return new Viewbox
        {
            Width = DesignerPreviewIconSize,
            Height = DesignerPreviewIconSize,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Child = icon
        };
    }

    /// <summary>
    /// Stacks the icon above its italic label, 4 units apart, centred in the preview.
    /// </summary>
    private StackPanel CreateDesignerPreviewIconStack(string iconName, string label, string fallbackText)
    {
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };

        stack.Children.Add(CreateDesignerPreviewIcon(iconName, fallbackText));
        stack.Children.Add(CreateDesignerPreviewLabel(label, GetBrush("DesignerControlText", Brushes.Gray)));

        return stack;
    }

    /// <summary>
    /// Shared fixed-size, non-hit-testable canvas on which the icon shapes are drawn.
    /// </summary>
    private static Canvas CreateDesignerPreviewIconCanvas()
    {
        return new Canvas
        {
            Width = ShelfIconSize,
            Height = ShelfIconSize,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Draws a frame rectangle, then left and right angle brackets with a slanted stroke between
    /// them.
    /// </summary>
    private static Control CreateDesignerPreviewHtmlIcon()
    {
        var canvas = CreateDesignerPreviewIconCanvas();
        AddIconRectangle(canvas, 3, 5, LockedControlBadgeSize, 14, false, 1.8, 2);
        AddIconPath(canvas, "M10 9 L7 12 L10 15", 2);
        AddIconPath(canvas, "M14 9 L17 12 L14 15", 2);
        AddIconLine(canvas, 13, 8.5, 11, 15.5, 2);
        return canvas;
    }

    /// <summary>
    /// Draws the same frame, then an M-shaped stroke, and a vertical line ending in a downward
    /// arrowhead.
    /// </summary>
    private static Control CreateDesignerPreviewMarkdownIcon()
    {
        var canvas = CreateDesignerPreviewIconCanvas();
        AddIconRectangle(canvas, 3, 5, LockedControlBadgeSize, 14, false, 1.8, 2);
        AddIconPath(canvas, "M6.5 15 V9 L9.5 12.2 L12.5 9 V15", 2);
        AddIconLine(canvas, 16, 9, 16, ToolbarIconSize, 2);
        AddIconPath(canvas, "M13.5 12.5 L16 15 L18.5 12.5", 2);
        return canvas;
    }
}
