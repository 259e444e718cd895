/*
 * Builds the read-only preview visuals the window designer draws for scroll boxes and container
 * controls, including the child controls of project-defined containers. A scroll box becomes a
 * Grid holding a border and a ScrollViewer, and its offset is mirrored into dictionaries keyed by
 * control name that other designer code also reads. A project container is previewed by
 * deserialising its source layout, drawing top-level children on a Canvas and recursing into
 * nested containers and their hosted children. A set of source names on the current recursion path
 * stops a container that contains itself from expanding forever. Every preview child is made
 * non-focusable and ignores hit testing, so pointer and keyboard input pass through to the
 * designer surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private Control CreateScrollBoxVisual(DesignerControlViewModel control)
    {
        // Negative content sizes clamp to zero, e.g. a ContentHeight of -20 becomes 0, so the
        // Canvas never gets a negative size.
        var contentWidth = Math.Max(0, control.ContentWidth);
        var contentHeight = Math.Max(0, control.ContentHeight);

        // Setting Min sizes as well as Width and Height makes the ScrollViewer measure the full
        // content extent. For example, 400x300 content inside a 200x150 box scrolls in both
        // directions.
        var content = new Canvas
        {
            Width = contentWidth,
            Height = contentHeight,
            MinWidth = contentWidth,
            MinHeight = contentHeight,
            Background = CreateBackgroundBrush(control),
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        // Stored under the control name, so rebuilding the visual for the same control replaces
        // the earlier entry.
        _scrollBoxVisuals[control.Name] = content;

        // Each axis uses the same rule: no scrollbar gives Disabled, HideUnneededScrollbars gives
        // Auto, and otherwise the bar is always Visible.
        var scrollViewer = new ScrollViewer
        {
            Width = control.Width,
            Height = control.Height,
            HorizontalScrollBarVisibility = control.HasHorizontalScrollbar
                ? control.HideUnneededScrollbars ? ScrollBarVisibility.Auto : ScrollBarVisibility.Visible
                : ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = control.HasVerticalScrollbar
                ? control.HideUnneededScrollbars ? ScrollBarVisibility.Auto : ScrollBarVisibility.Visible
                : ScrollBarVisibility.Disabled,
            Content = content
        };
        _scrollBoxScrollViewers[control.Name] = scrollViewer;
        // Reapplies the offset returned by GetScrollBoxDesignOffset for this control to the newly
        // built viewer.
        SetScrollBoxDesignOffset(control, GetScrollBoxDesignOffset(control));
        // Every offset change is clamped and stored under the control name. Only while this scroll
        // box is in active edit does it also queue a selection visual update.
        scrollViewer.PropertyChanged += (_, e) =>
        {
            if (e.Property != ScrollViewer.OffsetProperty)
                return;
            _scrollBoxDesignOffsets[control.Name] = ClampScrollBoxDesignOffset(control, scrollViewer.Offset);

            if (IsScrollBoxEditActive(control))
                QueueSelectionVisualUpdate();
        };
        // Wheel input is handed to OnScrollBoxPointerWheelChanged together with the control it
        // belongs to.
        scrollViewer.PointerWheelChanged += (_, e) => OnScrollBoxPointerWheelChanged(control, e);

        // Active edit draws a 2px border with the edit brush (forest green if the resource is
        // missing). Otherwise the border is the normal 1px control border.
        var isActiveEdit = IsScrollBoxEditActive(control);
        var scrollBoxBorder = isActiveEdit
            ? GetBrush("DesignerScrollBoxEditBorder", Brushes.ForestGreen)
            : GetBrush("DesignerControlBorder", Brushes.Gray);

        // The Grid puts the border and the viewer in the same cell. The viewer is added after the
        // border, so it draws on top, and the border ignores hit testing so pointer input reaches
        // the viewer.
        var scrollBoxFrame = new Grid
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            ClipToBounds = true
        };
        scrollBoxFrame.Children.Add(new Border
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            BorderBrush = scrollBoxBorder,
            BorderThickness = isActiveEdit ? new Thickness(2) : new Thickness(1),
            ClipToBounds = true,
            IsHitTestVisible = false
        });

        scrollBoxFrame.Children.Add(scrollViewer);
        return scrollBoxFrame;
    }

    /// <summary>
    /// Frame for a nested container preview: a 1px border over the control's background, clipping
    /// only when ClipContents is set.
    /// </summary>
    private Border CreateContainerPreviewFrame(DesignerControlViewModel control)
    {
        return new Border
        {
            Width = control.Width,
            Height = control.Height,
            Background = CreateBackgroundBrush(control),
            BorderBrush = GetBrush("DesignerControlBorder", Brushes.Gray),
            BorderThickness = new Thickness(1),
            ClipToBounds = control.ClipContents
        };
    }

    /// <summary>
    /// Returns null when the DataContext is not an ItemTabViewModel; otherwise the container source
    /// is looked up by the control's ControlType.
    /// </summary>
    private SourceFile? FindContainerPreviewSource(DesignerControlViewModel control)
    {
        return DataContext is ItemTabViewModel vm
            ? vm.FindContainerSourceFile(control.ControlType)
            : null;
    }

    /// <summary>
    /// Returns null when there is nothing to draw or building fails, and callers then fall back to
    /// a placeholder. The ancestry set holds the container source names currently being expanded on
    /// this recursion path.
    /// </summary>
    private Control? TryCreateProjectContainerPreview(
        DesignerControlViewModel control,
        HashSet<string> ancestry,
        SourceFile? source = null)
    {
        source ??= FindContainerPreviewSource(control);
        // A missing source or a blank layout means there is no project preview for this control.
        if (source == null || string.IsNullOrWhiteSpace(source.Layout))
            return null;

        // A name already in ancestry means a cycle, e.g. A contains B which contains A. The second
        // visit to A shows a placeholder with the source name instead of recursing. This return
        // comes before the try, so the finally does not remove the ancestor's entry.
        if (!ancestry.Add(source.Name))
            return CreateContainerPreviewPlaceholder(source.Name);

        try
        {
            var containerLayout = LayoutSerializer.Deserialize(source.Layout);
            var appearance = ResolveProjectContainerPreviewAppearance(control, containerLayout);
            // Only top-level visual controls are drawn here. Hosted children are drawn inside
            // their parent container through childrenByParent, and non-visual controls are
            // skipped.
            var previewControls = containerLayout.Controls
                .Where(child => !child.IsHostedChild && !child.IsNonVisual)
                .ToList();
            // With no visible children and a background colour of 0, there is nothing worth
            // showing, so the caller's placeholder is used.
            if (previewControls.Count == 0 && appearance.BackgroundColour == 0)
                return null;
            // Hosted children are grouped by parent name with case-insensitive matching. Nested
            // container previews look up their direct children in this map.
            var childrenByParent = containerLayout.Controls
                .Where(child => child.IsHostedChild && !child.IsNonVisual)
                .GroupBy(child => child.ParentControlName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            // The canvas takes the container layout's own size, not the size of the instance
            // placed in the designer.
            var content = new Canvas
            {
                Width = containerLayout.Width,
                Height = containerLayout.Height,
                Background = appearance.BackgroundColour != 0
                    ? new SolidColorBrush(PackedColour.ToAvaloniaColor(appearance.BackgroundColour))
                    : Brushes.Transparent,
                ClipToBounds = appearance.ClipContents,
                IsHitTestVisible = false
            };

            foreach (var child in previewControls)
            {
                // Each child is placed at its X and Y within the container layout.
                var visual = CreateContainerPreviewChildVisualCore(child, ancestry, childrenByParent);
                Canvas.SetLeft(visual, child.X);
                Canvas.SetTop(visual, child.Y);
                content.Children.Add(visual);
            }

            return content;
        }
        catch
        {
            // Any failure while deserialising or building turns into null, so a broken container
            // source shows a placeholder instead of throwing.
            return null;
        }
        finally
        {
            // Removing the name once this container's subtree is done limits ancestry to the
            // current path. Two sibling instances of the same container type can then both expand.
            ancestry.Remove(source.Name);
        }
    }

    /// <summary>
    /// Returns false when no visual is registered for the control. Otherwise it repositions the
    /// visual and invalidates it and its parent.
    /// </summary>
    private bool TryPositionControlVisual(DesignerControlViewModel control)
    {
        if (!_controlVisuals.TryGetValue(control, out var visual))
            return false;

        PositionControl(visual, control);
        visual.InvalidateVisual();
        if (visual.Parent is Control parent)
            parent.InvalidateVisual();
        return true;
    }

    /// <summary>
    /// A property set explicitly on the placed instance wins over the container layout's default.
    /// For example, an instance with no explicit BackgroundColour takes the layout's colour.
    /// </summary>
    internal static (int BackgroundColour, bool ClipContents) ResolveProjectContainerPreviewAppearance(
        DesignerControlViewModel control,
        LayoutSerializer.LayoutData layout)
    {
        var backgroundColour = control.HasExplicitDesignerProperty("BackgroundColour")
            ? control.BackgroundColour
            : layout.BackgroundColour;
        var clipContents = control.HasExplicitDesignerProperty("ClipContents")
            ? control.ClipContents
            : layout.ClipContents;
        return (backgroundColour, clipContents);
    }

    /// <summary>
    /// Passes no hosted-children map, so a nested container drawn through this entry point shows
    /// its project content but no hosted children.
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
        // Uses the canonical built-in name when CanonicaliseBuiltInControlType returns one, and
        // the raw base type otherwise.
        var baseType = DesignerControlViewModel.CanonicaliseBuiltInControlType(control.BaseControlType)
            ?? control.BaseControlType;

        // Built-in types get a lookalike control, canvases get a framed placeholder, containers
        // recurse, and any other type gets a grey box labelled with its control type.
        Control child = baseType switch
        {
            "Button" or "ToggleButton" => CreateButtonVisual(
                control,
                TryCreateDesignerImage(control.IconAsset)),
            "Label" => CreateLabelVisual(control),
            "Link" => CreateLinkVisual(control),
            "TextField" or "SearchField" or "TextArea" => CreateContainerTextInputPreviewVisual(control, baseType),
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
                Background = baseType == "GameCanvas"
                    ? new SolidColorBrush(Color.FromUInt32(unchecked((uint)control.BackColour)))
                    : GetCanvasPreviewBackground(control),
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

        // These settings apply to whichever branch produced the child.
        child.Opacity = control.Opacity;
        child.IsEnabled = control.Enabled;
        ApplyDesignerTypography(child, control);
        DisableDesignerFocus(child);
        child.IsHitTestVisible = false;
        // Clearing min and max limits stops template or theme size limits from overriding the
        // width and height set in the designer.
        return AllowExplicitDesignerSize(child);
    }

    private TextBox CreateContainerTextInputPreviewVisual(
        DesignerControlViewModel control,
        string baseType)
    {
        // For a TextField with a preview mask, the placeholder is blanked. An empty placeholder
        // falls back to "Search" for search fields and to the control type name otherwise.
        var maskedField = baseType == "TextField" && TextFieldPreviewMask(control) != null;
        var textBox = new TextBox
        {
            Text = GetTextInputPreviewText(control),
            PlaceholderText = maskedField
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
            TextWrapping = baseType == "TextArea" && control.WrapText
                ? TextWrapping.Wrap
                : TextWrapping.NoWrap
        };
        // Later adjustments go to the box returned by ApplyTextInputForeground.
        var styledTextBox = ApplyTextInputForeground(textBox, control);
        // Single-line fields centre their text vertically, while a text area follows its own
        // vertical text alignment setting.
        if (baseType == "TextField" || baseType == "SearchField")
        {
            styledTextBox.VerticalContentAlignment = VerticalAlignment.Center;
        }
        else if (baseType == "TextArea")
        {
            styledTextBox.VerticalContentAlignment = TextBoxControlHelpers.FromTelsarenVerticalTextAlignment(control.VerticalTextAlignment);
        }

        if (baseType == "TextField")
        {
            // A single-line TextField gets its vertical scrollbar disabled.
            ScrollViewer.SetVerticalScrollBarVisibility(styledTextBox, ScrollBarVisibility.Disabled);
        }
        if (baseType == "SearchField")
        {
            styledTextBox.InnerLeftContent = CreateSearchFieldMagnifierIcon(GetTextInputForeground(control));
        }
        // The placeholder layout adjustment applies only to text areas that actually show
        // placeholder text.
        if (baseType == "TextArea" && !string.IsNullOrEmpty(styledTextBox.PlaceholderText))
        {
            ApplyDesignerTextInputPlaceholderLayout(styledTextBox);
        }

        return styledTextBox;
    }

    /// <summary>
    /// Returns the same instance, so calls can be chained around a constructor.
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
    /// Focus is cleared now and again when the control joins the visual tree or applies its
    /// template, because template parts do not exist until then. Contained tab navigation keeps
    /// tabbing inside the control.
    /// </summary>
    private static T DisableDesignerFocus<T>(T control) where T : Control
    {
        DisableDesignerFocusForControl(control);
        KeyboardNavigation.SetTabNavigation(control, KeyboardNavigationMode.Contained);

        control.AttachedToVisualTree += (_, _) => DisableDesignerFocusForDescendants(control);
        if (control is TemplatedControl templatedControl)
        {
            templatedControl.TemplateApplied += (_, _) => DisableDesignerFocusForDescendants(control);
        }

        return control;
    }

    private static void DisableDesignerFocusForDescendants(Control root)
    {
        DisableDesignerFocusForControl(root);
        // GetVisualDescendants walks the whole subtree, so nested template parts are also made
        // non-focusable.
        foreach (var descendant in root.GetVisualDescendants().OfType<Control>())
        {
            DisableDesignerFocusForControl(descendant);
        }
    }

    private static void DisableDesignerFocusForControl(Control control)
    {
        control.Focusable = false;
        KeyboardNavigation.SetIsTabStop(control, false);
    }

    /// <summary>
    /// Layers two canvases in one Grid cell inside the frame: the container's project content or a
    /// placeholder underneath, and the hosted children on top.
    /// </summary>
    private Control CreateNestedContainerPreview(
        DesignerControlViewModel control,
        HashSet<string> ancestry,
        Dictionary<string, List<DesignerControlViewModel>>? childrenByParent = null)
    {
        var frame = CreateContainerPreviewFrame(control);
        var content = TryCreateProjectContainerPreview(control, ancestry)
            ?? CreateContainerPreviewPlaceholder(control.ControlType);
        content.IsHitTestVisible = false;

        var children = new Canvas
        {
            Width = control.Width,
            Height = control.Height,
            Background = Brushes.Transparent,
            ClipToBounds = control.ClipContents,
            IsHitTestVisible = false
        };

        // Direct children are found by this container's Name with case-insensitive matching. Each
        // one is built recursively with the same ancestry and map.
        if (childrenByParent is not null && childrenByParent.TryGetValue(control.Name, out var directChildren))
        {
            foreach (var child in directChildren)
            {
                var childVisual = CreateContainerPreviewChildVisualCore(child, ancestry, childrenByParent);
                Canvas.SetLeft(childVisual, child.X);
                Canvas.SetTop(childVisual, child.Y);
                children.Children.Add(childVisual);
            }
        }

        frame.Child = new Grid
        {
            Width = control.Width,
            Height = control.Height,
            ClipToBounds = control.ClipContents,
            Children =
            {
                content,
                children
            }
        };
        return frame;
    }

    /// <summary>
    /// Placeholder text is upright rather than italic and is cut with an ellipsis when it is wider
    /// than its space.
    /// </summary>
    private TextBlock CreateContainerPreviewPlaceholder(string text)
    {
        var placeholder = CreateDesignerPreviewLabel(
            text,
            GetBrush("SecondaryText", Brushes.Gray),
            FontStyle.Normal);
        placeholder.TextTrimming = TextTrimming.CharacterEllipsis;
        return placeholder;
    }

    /// <summary>
    /// Fixed 11-unit text on a 16-unit line, centred in both directions. Italic by default.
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
    /// "Chart" is an alias for the line chart icon. Unknown names show fallbackText at
    /// ToolbarIconButtonWidth font size.
    /// </summary>
    private Control CreateDesignerPreviewIcon(string? iconName, string fallbackText)
    {
        Control glyphIcon = iconName switch
        {
            "Chart" or "ChartLine" =>
                UiIconFactory.CreateChartTypeIcon("ChartLine", Brushes.Black),
            "ChartBar" =>
                UiIconFactory.CreateChartTypeIcon("ChartBar", Brushes.Black),
            "ChartPie" =>
                UiIconFactory.CreateChartTypeIcon("ChartPie", Brushes.Black),
            "ChartScatter" =>
                UiIconFactory.CreateChartTypeIcon("ChartScatter", Brushes.Black),
            "HTMLViewer" =>
                CreateDesignerPreviewHtmlIcon(),
            "ImageViewer" =>
                UiIconFactory.CreateImageTypeIcon(Brushes.Black),
            "MarkdownViewer" =>
                CreateDesignerPreviewMarkdownIcon(),
            "AudioPlayer" =>
                CreateDesignerPreviewAudioIcon(),
            "Timer" =>
                CreateDesignerPreviewTimerIcon(),
            _ =>
                new TextBlock
                {
                    Text = fallbackText,
                    FontSize = ToolbarIconButtonWidth,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
        };
        SetToolbarContentForeground(glyphIcon, GetBrush("DesignerControlText", Brushes.Gray));

        // The Viewbox scales any glyph uniformly to a DesignerPreviewIconSize square, whatever the
        // glyph's own size.
        return new Viewbox
        {
            Width = DesignerPreviewIconSize,
            Height = DesignerPreviewIconSize,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Child = glyphIcon
        };
    }

    /// <summary>
    /// Icon above an italic label, 4 units apart, centred.
    /// </summary>
    private StackPanel CreateDesignerPreviewIconStack(string? iconName, string label, string fallbackText)
    {
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Children =
            {
                CreateDesignerPreviewIcon(iconName, fallbackText),
                CreateDesignerPreviewLabel(
                    label,
                    GetBrush("DesignerControlText", Brushes.Gray),
                    FontStyle.Italic)
            }
        };
    }

    /// <summary>
    /// Shared square drawing surface, ShelfIconSize on each side, for the hand-drawn preview icons.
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
    /// A framed rectangle with two angle-bracket paths and a slanted line between them.
    /// </summary>
    private static Control CreateDesignerPreviewHtmlIcon()
    {
        var canvas = CreateDesignerPreviewIconCanvas();
        AddIconRectangle(canvas, 3, 5, 18, 14, false, 1.8);
        AddIconPath(canvas, "M10 9 L7 12 L10 15");
        AddIconPath(canvas, "M14 9 L17 12 L14 15");
        AddIconLine(canvas, 13, 8.5, 11, 15.5);
        return canvas;
    }

    /// <summary>
    /// The same frame holding an M-shaped path and a vertical line capped by a downward chevron.
    /// </summary>
    private static Control CreateDesignerPreviewMarkdownIcon()
    {
        var canvas = CreateDesignerPreviewIconCanvas();
        AddIconRectangle(canvas, 3, 5, 18, 14, false, 1.8);
        AddIconPath(canvas, "M6.5 15 V9 L9.5 12.2 L12.5 9 V15");
        AddIconLine(canvas, 16, 9, 16, 15);
        AddIconPath(canvas, "M13.5 12.5 L16 15 L18.5 12.5");
        return canvas;
    }

    /// <summary>
    /// 14x14 icon with 4 units of margin on the left and 2 on the right, drawn with the given
    /// stroke brush.
    /// </summary>
    private static Canvas CreateSearchFieldMagnifierIcon(IBrush stroke)
    {
        var icon = new Canvas { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 2, 0), IsHitTestVisible = false };
        icon.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 7.4, Height = 7.4, Stroke = stroke, StrokeThickness = 1.5, Fill = Brushes.Transparent });
        // Children[0] is the ellipse just added. At (2, 1.8) with a 7.4 diameter, its centre is
        // near (5.7, 5.5), and the handle runs from its lower right at (8, 7.9) to (12, 11.9).
        Canvas.SetLeft(icon.Children[0], 2); Canvas.SetTop(icon.Children[0], 1.8);
        icon.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(8, 7.9), EndPoint = new Avalonia.Point(12, 11.9), Stroke = stroke, StrokeThickness = 1.5, StrokeLineCap = PenLineCap.Round });
        return icon;
    }
}
