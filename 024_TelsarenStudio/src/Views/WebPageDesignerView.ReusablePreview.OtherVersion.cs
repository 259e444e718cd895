/*
 * Draws a nested preview of web controls onto a canvas. AddReusablePreview lays out one list of
 * controls with WebGridMetrics at the view model's current breakpoint, then walks the resulting
 * rectangles. Containers become plain outlined borders and recurse into their class's preview
 * controls. Other controls are drawn by CreateControlVisual and recurse into one of their slots.
 * Each recursion passes a smaller rect and depth + 1.
 */
namespace Telsaren.Studio.Views;

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web;

public partial class WebPageDesignerView : UserControl
{
    private void AddReusablePreview(Canvas canvas, IReadOnlyList<WebControlModel> controls, Rect bounds,
        WebThemeTokens tokens, int depth)
    {
        // Depths 0 through 4 are drawn, so nesting is capped at five levels; deeper content is
        // silently omitted.
        if (_vm == null || depth > 4)
        {
            return;
        }

        var layout = WebGridMetrics.ComputeLayout(controls, _vm.CurrentBreakpoint, bounds.X, bounds.Y, bounds.Width, bounds.Height, true);
        foreach (var rect in layout.ControlRects)
        {
            var item = new WebDesignerItemViewModel(rect.Control, _vm.CurrentBreakpoint);
            if (item.Type == "ContainerControl")
            {
                var border = new Border
                {
                    Width = rect.Width,
                    Height = rect.Height,
                    BorderThickness = new Thickness(1),
                    BorderBrush = ParseColour(tokens.Border),
                    CornerRadius = new CornerRadius(6)
                };
                Canvas.SetLeft(border, rect.X);
                Canvas.SetTop(border, rect.Y);
                canvas.Children.Add(border);
                // A missing container preview yields an empty list, so nothing nested is drawn.
                // The inner rect is inset 13 on each side, 9 at the top and 13 at the bottom (22 -
                // 9), clamped so width and height never go negative.
                AddReusablePreview(canvas, _vm.ContainerPreview(item.Model.InstanceClass)?.Controls ?? [],
                    new Rect(rect.X + 13, rect.Y + 9, Math.Max(0, rect.Width - 26), Math.Max(0, rect.Height - 22)), tokens, depth + 1);
            }
            else
            {
                canvas.Children.Add(CreateControlVisual(item, rect, tokens));
                var slots = item.Model.Slots;
                var slotIndex = item.Type == "TabPanel"
                    ? (int)item.GetInteger("SelectedTabIndex")
                    : item.Type == "PagePanel"
                        ? (int)item.GetInteger("SelectedPanelIndex")
                        : 0;
                if (slots.Count > 0)
                {
                    // The clamp keeps any stored index in range: SelectedTabIndex 5 with 3 slots
                    // uses slot 2, and -1 uses slot 0.
                    var slot = slots[Math.Clamp(slotIndex, 0, slots.Count - 1)];
                    // Page panels use the full rect; tab panels and captioned controls reserve
                    // extra top space for their header.
                    var top = item.Type == "TabPanel" ? TabPanelContentTopInset : item.Type == "PagePanel" ? 0
                        : item.GetBoolean("ShowCaption") ? GroupBoxCaptionContentTopInset : 9;
                    var inset = item.Type == "PagePanel" ? 0 : 13;
                    AddReusablePreview(canvas, slot.Controls, new Rect(rect.X + inset, rect.Y + top,
                        Math.Max(0, rect.Width - 2 * inset), Math.Max(0, rect.Height - top - inset)), tokens, depth + 1);
                }
            }
        }
    }

    private Border CreateControlVisual(WebDesignerItemViewModel item, WebGridControlRect rect, WebThemeTokens tokens, bool showHiddenOutline = false)
    {
        var border = new Border
        {
            Tag = item,
            Width = Math.Max(0, rect.Width),
            Height = rect.Height,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            IsVisible = showHiddenOutline || item.Visible,
            Opacity = showHiddenOutline ? 1 : item.Type == "SegmentedButton" ? item.GetDouble("Opacity") : item.Enabled ? 1 : 0.5,
            Child = showHiddenOutline ? CreateEmptyControlOutline(tokens) : CreateControlContent(item, rect, tokens)
        };
        Canvas.SetLeft(border, rect.X);
        Canvas.SetTop(border, rect.Y);
        // The item is stored in Tag, and the context-menu lambda captures it directly.
        border.PointerPressed += OnControlPointerPressed;
        border.ContextRequested += (_, e) => ShowControlContextMenu(item, e);
        return border;
    }
}
