/*
 * Draws a preview of reusable content onto a canvas. It lays out the controls for the view model's
 * current breakpoint and recurses into nested content. Container controls become a plain outlined
 * border, with inner content taken from the view model's container preview. Other controls get a
 * full visual, and if they have slots, one slot's controls are drawn inside the control's inset
 * area. CreateControlVisual builds the positioned, interactive border for each non-container
 * control.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Input;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    private void AddReusablePreview(Canvas canvas, IReadOnlyList<WebControlModel> controls,
        Rect bounds, WebThemeTokens tokens, int depth)
    {
        // Recursion stops once depth passes 4, so at most five nested levels are drawn, even if
        // containers refer back to each other.
        if (_vm == null || depth > 4)
            return;

        var layout = WebGridMetrics.ComputeLayout(
            controls, _vm.CurrentBreakpoint, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        foreach (var rect in layout.ControlRects)
        {
            var instance = new WebDesignerItemViewModel(rect.Control, _vm.CurrentBreakpoint);
            if (instance.Type == "ContainerControl")
            {
                var group = new Border
                {
                    Width = rect.Width,
                    Height = rect.Height,
                    BorderThickness = new Thickness(1),
                    BorderBrush = ParseColour(tokens.Border),
                    CornerRadius = new CornerRadius(6)
                };
                Canvas.SetLeft(group, rect.X);
                Canvas.SetTop(group, rect.Y);
                canvas.Children.Add(group);
                // A missing container preview falls back to an empty list. The inner area is inset
                // 13 left and 9 top, and shrinks by 26 in width and 22 in height, clamped at zero:
                // a 100x40 container gets content at (X+13, Y+9) sized 74x18.
                AddReusablePreview(canvas,
                    _vm.ContainerPreview(instance.Model.InstanceClass)?.Controls
                        ?? new List<WebControlModel>(),
                    new Rect(rect.X + 13, rect.Y + 9, Math.Max(0, rect.Width - 26), Math.Max(0, rect.Height - 22)),
                    tokens, depth + 1);
            }
            else
            {
                canvas.Children.Add(CreateControlVisual(instance, rect, tokens, showHiddenOutline: false));
                var slots = instance.Model.Slots;
                // TabPanel and PagePanel show only their selected slot; any other slotted control
                // shows its first slot.
                int slotIndex = instance.Type == "TabPanel"
                    ? (int)instance.GetInteger("SelectedTabIndex")
                    : instance.Type == "PagePanel" ? (int)instance.GetInteger("SelectedPanelIndex") : 0;
                if (slots.Count > 0)
                {
                    // Clamping keeps a stale index usable: index 5 with 3 slots picks the last
                    // slot.
                    var slot = slots[Math.Clamp(slotIndex, 0, slots.Count - 1)];
                    // The bottom inset reuses the horizontal inset, so PagePanel content fills the
                    // whole rect.
                    double topInset = instance.Type == "TabPanel"
                        ? TabPanelContentTopInset : instance.Type == "PagePanel"
                        ? 0 : instance.GetBoolean("ShowCaption") ? GroupBoxCaptionContentTopInset : 9;
                    double horizontalInset = instance.Type == "PagePanel" ? 0 : 13;
                    AddReusablePreview(canvas, slot.Controls, new Rect(rect.X + horizontalInset,
                        rect.Y + topInset, Math.Max(0, rect.Width - 2 * horizontalInset),
                        Math.Max(0, rect.Height - topInset - horizontalInset)), tokens, depth + 1);
                }
            }
        }
    }

    private Border CreateControlVisual(WebDesignerItemViewModel item, WebGridControlRect rect,
        WebThemeTokens tokens, bool showHiddenOutline = false)
    {
        // Hidden items stay invisible unless an outline is requested. SegmentedButton takes its
        // opacity from its Opacity property, while other disabled items are dimmed to half.
        var border = new Border
        {
            Tag = item,
            Width = Math.Max(0, rect.Width), Height = rect.Height,
            Background = Avalonia.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(6), IsVisible = showHiddenOutline || item.Visible,
            Opacity = showHiddenOutline ? 1 : item.Type == "SegmentedButton"
                ? item.GetDouble("Opacity") : item.Enabled ? 1 : 0.5,
            Child = showHiddenOutline
                ? CreateEmptyControlOutline(tokens) : CreateControlContent(item, rect, tokens)
        };

        Canvas.SetLeft(border, rect.X);
        Canvas.SetTop(border, rect.Y);
        // The Tag carries the item so the pointer handler can tell which control was pressed.
        border.PointerPressed += OnControlPointerPressed;
        border.ContextRequested += (_, e) => ShowControlContextMenu(item, e);
        return border;
    }
}
