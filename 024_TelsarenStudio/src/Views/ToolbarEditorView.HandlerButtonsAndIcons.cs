/*
 * Builds the click handlers and actions behind the toolbar editor's handler buttons, and draws the
 * small vector icons the editor uses. Each handler factory captures a binding, node or id and
 * hands the work to AddRootWindowHandlerAsync, AddWindowEventHandlerAsync,
 * AddEmbeddedMenuHandlerAsync, NavigateToHandler or RemoveWindowHandler. RemoveWindowHandler is
 * given a callback that deletes the matching binding inside UpdateDocument or UpdateItem. The
 * in-use predicates compare names case-insensitively, while the removal callbacks match with exact
 * equality. UiIconFactory places Avalonia shapes on a fixed 16- or 24-unit Canvas with hit testing
 * off, and some of its methods wrap that canvas in a Viewbox scaled to a requested size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views
{
    public partial class ToolbarEditorView : UserControl, IMenuToolbarClipboardEditor
    {
        /// <summary>
        /// EventHandler returns void, so this lambda is async void: the click returns at the first
        /// await and the add finishes later.
        /// </summary>
        private EventHandler<RoutedEventArgs> CreateAddWindowHandlerClick(string eventName)
        {
            return async (_, _) => await AddRootWindowHandlerAsync(eventName);
        }

        /// <summary>
        /// Returns a plain Action instead of a click handler, so the caller decides when it runs.
        /// The owner and method name go to RemoveWindowHandler together with a callback that
        /// removes the document-level binding.
        /// </summary>
        private Action CreateRemoveWindowHandlerAction(ToolbarHandlerBinding handler)
        {
            return () => RemoveWindowHandler(handler.OwnerName, handler.MethodName, () =>
                UpdateDocument(document =>
                {
                    // Matches event, owner and method with case-sensitive equality and removes
                    // only the first hit, so an exact duplicate binding stays in the list. If
                    // nothing matches, the document is left unchanged.
                    var candidate = document.Handlers.FirstOrDefault(item => item.EventName == handler.EventName
                        && item.OwnerName == handler.OwnerName && item.MethodName == handler.MethodName);
                    if (candidate != null) document.Handlers.Remove(candidate);
                }));
        }

        /// <summary>
        /// A menu binding counts only if its owner is the window and its event name matches
        /// ignoring case, so "Click" and "click" are treated as the same event.
        /// </summary>
        private static bool IsMenuWindowEventHandler(MenuHandlerBinding handler, string eventName)
        {
            return handler.OwnerKind == MenuHandlerOwnerKind.Window
                && handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when any window-owned binding on this node already uses the owner name for the
        /// event, with both names compared ignoring case.
        /// </summary>
        private static bool IsMenuWindowOwnerInUse(MenuNode node, string eventName, string ownerName)
        {
            return node.Handlers.Any(handler => handler.OwnerKind == MenuHandlerOwnerKind.Window
                && handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
                && handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only the toolbar item id and the menu node id are captured, so the add looks up its
        /// targets by id when it runs.
        /// </summary>
        private EventHandler<RoutedEventArgs> CreateAddMenuEventHandlerClick(ToolbarNode toolbarItem, MenuNode node)
        {
            return async (_, _) => await AddEmbeddedMenuHandlerAsync(toolbarItem.Id, node.Id);
        }

        private EventHandler<RoutedEventArgs> CreateNavigateEmbeddedHandlerClick(MenuHandlerBinding handler)
        {
            return (_, _) => NavigateToHandler(handler.OwnerName, handler.MethodName);
        }

        /// <summary>
        /// Removes a binding from a menu node that is embedded in a toolbar item's menu.
        /// </summary>
        private EventHandler<RoutedEventArgs> CreateRemoveEmbeddedHandlerClick(ToolbarNode toolbarItem, MenuNode node, MenuHandlerBinding handler)
        {
            return (_, _) => RemoveWindowHandler(handler.OwnerName, handler.MethodName, () =>
                UpdateItem(toolbarItem.Id, item =>
                {
                    // The menu node is looked up by id inside the item that UpdateItem supplies,
                    // not taken from the captured node. If the id is no longer found, nothing is
                    // removed.
                    var menuNode = FindMenuNode(item.Menu, node.Id);
                    // Unlike the toolbar-level removals, this match also requires the same
                    // OwnerKind.
                    var candidate = menuNode != null
                        ? menuNode.Handlers.FirstOrDefault(value => value.EventName == handler.EventName
                            && value.OwnerKind == handler.OwnerKind
                            && value.OwnerName == handler.OwnerName && value.MethodName == handler.MethodName)
                        : null;
                    if (menuNode != null && candidate != null) menuNode.Handlers.Remove(candidate);
                }));
        }

        /// <summary>
        /// Toolbar bindings have no owner kind here, so only the event name decides, ignoring case.
        /// </summary>
        private static bool IsWindowEventHandler(ToolbarHandlerBinding handler, string eventName)
        {
            return handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same test as IsMenuWindowOwnerInUse, but run over the toolbar item's own handler list
        /// without an owner-kind check.
        /// </summary>
        private static bool IsWindowEventOwnerInUse(ToolbarNode item, string eventName, string ownerName)
        {
            return item.Handlers.Any(handler => handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
                && handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase));
        }

        private EventHandler<RoutedEventArgs> CreateAddWindowEventHandlerClick(ToolbarNode item, string eventName)
        {
            return async (_, _) => await AddWindowEventHandlerAsync(item.Id, eventName);
        }

        private EventHandler<RoutedEventArgs> CreateNavigateHandlerClick(ToolbarHandlerBinding handler)
        {
            return (_, _) => NavigateToHandler(handler);
        }

        private EventHandler<RoutedEventArgs> CreateRemoveWindowEventHandlerClick(ToolbarNode item, ToolbarHandlerBinding handler)
        {
            return (_, _) => RemoveWindowHandler(handler.OwnerName, handler.MethodName, () =>
                UpdateItem(item.Id, node =>
                {
                    // Exact match on event, owner and method. Only the first matching binding on
                    // the item is removed.
                    var candidate = node.Handlers.FirstOrDefault(value => value.EventName == handler.EventName
                        && value.OwnerName == handler.OwnerName && value.MethodName == handler.MethodName);
                    if (candidate != null) node.Handlers.Remove(candidate);
                }));
        }
    }

    internal static class UiIconFactory
    {
        /// <summary>
        /// Draws on a 16-unit canvas scaled to size, so the default 14 gives a factor of 14/16 =
        /// 0.875. Any kind without its own case gets a single centered dot.
        /// </summary>
        internal static Viewbox CreateStatusIcon(UiStatusIconKind kind, IBrush brush, double size = 14)
        {
            var canvas = new Canvas { Width = 16, Height = 16, IsHitTestVisible = false };
            switch (kind)
            {
                case UiStatusIconKind.Success:
                    // A check mark made of two strokes that share the point (6.8, 11.6).
                    AddLine(canvas, 3.4, 8.3, 6.8, 11.6, brush, 2);
                    AddLine(canvas, 6.8, 11.6, 12.8, 4.5, brush, 2);
                    break;
                case UiStatusIconKind.Warning:
                    // The triangle outline is a closed path. A short line and a dot below it form
                    // the exclamation mark.
                    AddPath(canvas, "M8 2.5 L14.2 13.2 L1.8 13.2 Z", brush, 1.5);
                    AddLine(canvas, 8, 6.0, 8, 9.5, brush, 1.6);
                    AddCircle(canvas, 8, 11.5, 0.9, brush);
                    break;
                case UiStatusIconKind.Error:
                    AddLine(canvas, 4.6, 4.6, 11.4, 11.4, brush, 2);
                    AddLine(canvas, 11.4, 4.6, 4.6, 11.4, brush, 2);
                    break;
                case UiStatusIconKind.Pending:
                    // Three dots on the center line, 3.5 units apart and symmetric around x = 8.
                    AddCircle(canvas, 4.5, 8, 1.2, brush);
                    AddCircle(canvas, 8, 8, 1.2, brush);
                    AddCircle(canvas, 11.5, 8, 1.2, brush);
                    break;
                default:
                    AddCircle(canvas, 8, 8, 2, brush);
                    break;
            }

            // The Canvas has an explicit Width and Height, which gives the Viewbox a 16-unit box
            // to scale. Uniform stretch with StretchDirection.Both lets the icon grow or shrink
            // without distortion.
            return new Viewbox
            {
                Width = size,
                Height = size,
                Stretch = Avalonia.Media.Stretch.Uniform,
                StretchDirection = Avalonia.Media.StretchDirection.Both,
                Child = canvas,
                IsHitTestVisible = false
            };
        }

        internal static Viewbox CreateMinusIcon(IBrush brush, double size = 12)
        {
            var canvas = new Canvas { Width = 16, Height = 16, IsHitTestVisible = false };
            // An 8-unit bar centered on the canvas. At the default size of 12 it renders 6 pixels
            // long.
            AddLine(canvas, 4, 8, 12, 8, brush, 2);

            return new Viewbox
            {
                Width = size,
                Height = size,
                Stretch = Avalonia.Media.Stretch.Uniform,
                StretchDirection = Avalonia.Media.StretchDirection.Both,
                Child = canvas,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Uses a 24-unit canvas: an outer square spanning 5–19 and an inner square spanning 8–16,
        /// both centered on 12.
        /// </summary>
        internal static Viewbox CreateComponentIcon(IBrush brush, double size = 16)
        {
            var canvas = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
            AddRectangle(canvas, 5, 5, 14, 14, brush, 2, 2);
            AddRectangle(canvas, 8, 8, 8, 8, brush, 1.5, 1.7);

            return new Viewbox
            {
                Width = size,
                Height = size,
                Stretch = Avalonia.Media.Stretch.Uniform,
                StretchDirection = Avalonia.Media.StretchDirection.Both,
                Child = canvas,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Returns the bare 24-unit canvas with no Viewbox, so the caller is responsible for its
        /// size. Names are matched case-sensitively.
        /// </summary>
        internal static Canvas CreateChartTypeIcon(string iconName, IBrush brush)
        {
            var canvas = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
            switch (iconName)
            {
                case "ChartBar":
                    // The two axis lines meet at (4, 19) and form an L. Each chart case except the
                    // pie chart draws them.
                    AddLine(canvas, 4, 19, 4, 5, brush, 2);
                    AddLine(canvas, 4, 19, 20, 19, brush, 2);
                    // Each bar's top plus its height gives 18.5 (13 + 5.5, 9.5 + 9, 6.8 + 11.7),
                    // so all three bars share a common base just above the axis.
                    AddBar(canvas, 7, 13, 2.8, 5.5, brush);
                    AddBar(canvas, 11.1, 9.5, 2.8, 9, brush);
                    AddBar(canvas, 15.2, 6.8, 2.8, 11.7, brush);
                    break;
                case "ChartStackedBar":
                    AddLine(canvas, 4, 19, 4, 5, brush, 2);
                    AddLine(canvas, 4, 19, 20, 19, brush, 2);
                    AddBar(canvas, 7.2, 11, 3, 7.5, brush);
                    // The right column is three 3.3-tall segments separated by 0.9-unit gaps
                    // (6.8–10.1, 11–14.3, 15.2–18.5). It ends on the same 18.5 base as the left
                    // bar (11 + 7.5).
                    AddBar(canvas, 13.8, 6.8, 3, 3.3, brush);
                    AddBar(canvas, 13.8, 11, 3, 3.3, brush);
                    AddBar(canvas, 13.8, 15.2, 3, 3.3, brush);
                    break;
                case "ChartLine":
                    AddLine(canvas, 4, 19, 4, 5, brush, 2);
                    AddLine(canvas, 4, 19, 20, 19, brush, 2);
                    // The polyline is drawn as three segments whose endpoints chain together. The
                    // circles below mark each of the four vertices.
                    AddLine(canvas, 6.5, 16.0, 10.5, 12.0, brush, 2);
                    AddLine(canvas, 10.5, 12.0, 14.0, 14.5, brush, 2);
                    AddLine(canvas, 14.0, 14.5, 20.0, 7.5, brush, 2);
                    AddCircle(canvas, 6.5, 16.0, 1.6, brush);
                    AddCircle(canvas, 10.5, 12.0, 1.6, brush);
                    AddCircle(canvas, 14.0, 14.5, 1.6, brush);
                    AddCircle(canvas, 20.0, 7.5, 1.6, brush);
                    break;
                case "ChartPie":
                    // Four cubic curves with control offsets of 4.4, which is 0.55 of the radius
                    // 8, approximate a circle centered at (12, 12).
                    AddPath(canvas, "M12 4 C16.4 4 20 7.6 20 12 C20 16.4 16.4 20 12 20 C7.6 20 4 16.4 4 12 C4 7.6 7.6 4 12 4 Z", brush, 2);
                    AddPath(canvas, "M12 4 V12 H20", brush, 2);
                    AddLine(canvas, 12, 12, 7.2, 18.1, brush, 2);
                    break;
                case "ChartScatter":
                    AddLine(canvas, 4, 19, 4, 5, brush, 2);
                    AddLine(canvas, 4, 19, 20, 19, brush, 2);
                    AddCircle(canvas, 7.2, 14.5, 1.7, brush);
                    AddCircle(canvas, 10.2, 9.4, 1.7, brush);
                    AddCircle(canvas, 14.8, 15.4, 1.7, brush);
                    AddCircle(canvas, 18.0, 7.4, 1.7, brush);
                    break;
                default:
                    // Any other name throws, which the status icons avoid by falling back to a
                    // dot.
                    throw new ArgumentOutOfRangeException(nameof(iconName), iconName, "Unknown designer chart icon name.");
            }
            return canvas;
        }

        internal static Canvas CreateImageTypeIcon(IBrush brush)
        {
            var canvas = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
            // An 18×16 frame spans 3–21 horizontally. The dot and the zig-zag path inside it form
            // a sun and a mountain line.
            AddRectangle(canvas, 3, 4, 18, 16, brush, 1.8, 2);
            AddCircle(canvas, 8, 8.5, 1.7, brush);
            AddPath(canvas, "M5.5 17 L10.5 12 L14 15 L16.2 12.8 L20 17", brush, 2);
            return canvas;
        }

        /// <summary>
        /// Bars are filled with no stroke, so their size is exactly width × height. They have
        /// 0.4-unit rounded corners.
        /// </summary>
        private static void AddBar(Canvas canvas, double x, double y, double width, double height, IBrush fill)
        {
            var bar = new Avalonia.Controls.Shapes.Rectangle
            {
                Width = width,
                Height = height,
                RadiusX = 0.4,
                RadiusY = 0.4,
                Fill = fill
            };
            Canvas.SetLeft(bar, x);
            Canvas.SetTop(bar, y);
            canvas.Children.Add(bar);
        }

        /// <summary>
        /// A Line carries its own canvas coordinates in StartPoint and EndPoint, so it needs no
        /// Canvas.SetLeft or SetTop. Round caps extend each end by half the thickness.
        /// </summary>
        private static void AddLine(Canvas canvas, double x1, double y1, double x2, double y2, IBrush stroke, double thickness)
        {
            var line = new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Avalonia.Point(x1, y1),
                EndPoint = new Avalonia.Point(x2, y2),
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeLineCap = Avalonia.Media.PenLineCap.Round
            };
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Geometry.Parse reads path markup, and malformed data throws at this point. The
        /// transparent fill leaves only the stroke visible.
        /// </summary>
        private static void AddPath(Canvas canvas, string data, IBrush stroke, double thickness)
        {
            var path = new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse(data),
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeLineCap = Avalonia.Media.PenLineCap.Round,
                StrokeJoin = Avalonia.Media.PenLineJoin.Round,
                Fill = Avalonia.Media.Brushes.Transparent
            };
            canvas.Children.Add(path);
        }

        /// <summary>
        /// The rectangle is placed by its top-left corner. Its radius rounds the corners, and its
        /// transparent fill shows only the outline.
        /// </summary>
        private static void AddRectangle(Canvas canvas, double x, double y, double width, double height, IBrush stroke, double radius, double thickness)
        {
            var rectangle = new Avalonia.Controls.Shapes.Rectangle
            {
                Width = width,
                Height = height,
                RadiusX = radius,
                RadiusY = radius,
                Stroke = stroke,
                StrokeThickness = thickness,
                Fill = Avalonia.Media.Brushes.Transparent
            };
            Canvas.SetLeft(rectangle, x);
            Canvas.SetTop(rectangle, y);
            canvas.Children.Add(rectangle);
        }

        private static void AddCircle(Canvas canvas, double centerX, double centerY, double radius, IBrush fill)
        {
            var ellipse = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = fill
            };
            // Converts a center and radius to a top-left position. For example, center (8, 8) with
            // radius 2 gives left 6, top 6 and a 4×4 ellipse.
            Canvas.SetLeft(ellipse, centerX - radius);
            Canvas.SetTop(ellipse, centerY - radius);
            canvas.Children.Add(ellipse);
        }
    }
}
