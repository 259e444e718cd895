/*
 * Builds small vector icons for the designer toolbar by drawing black lines, rectangles, ellipses
 * and paths on a square canvas, then wrapping that canvas in a 15 by 15 Viewbox that scales it
 * uniformly. Each Create method lays out its shapes in the canvas's own coordinate units (18 by
 * default, 15 for some icons) and finishes through CreateToolbarIconViewbox. When a button is
 * passed, that method binds the shapes' strokes and solid fills to the button's Foreground, so the
 * icon follows the button's colour. The arrow helpers work out their head strokes from the shaft
 * angle, and neither the canvas nor the viewbox takes hit tests.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Every call builds a new canvas and new shapes, so no icon instance is shared between buttons.
/// </summary>
internal static class DesignerToolbarIcons
{
        internal static Viewbox CreateSunIcon(Button foregroundSource = null)
        {
            var canvas = CreateToolbarIconCanvas();
            var ring = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Stroke = Brushes.Black,
                StrokeThickness = 1.8,
                Fill = Brushes.Transparent
            };
            // A left and top of 6 plus a radius of 3 centres the ring at (9,9), the middle of the
            // 18-unit canvas.
            Canvas.SetLeft(ring, 6);
            Canvas.SetTop(ring, 6);
            canvas.Children.Add(ring);

            // There are four axis rays from 1 to 3.2 and from 14.8 to 17, and four diagonal rays
            // on the lines y=x and x+y=18 through the centre.
            AddIconLine(canvas, 9, 1, 9, 3.2, 1.8);
            AddIconLine(canvas, 9, 14.8, 9, 17, 1.8);
            AddIconLine(canvas, 1, 9, 3.2, 9, 1.8);
            AddIconLine(canvas, 14.8, 9, 17, 9, 1.8);
            AddIconLine(canvas, 3.35, 3.35, 4.9, 4.9, 1.8);
            AddIconLine(canvas, 13.1, 13.1, 14.65, 14.65, 1.8);
            AddIconLine(canvas, 14.65, 3.35, 13.1, 4.9, 1.8);
            AddIconLine(canvas, 4.9, 13.1, 3.35, 14.65, 1.8);

            return CreateToolbarIconViewbox(canvas, foregroundSource);
        }

        internal static Viewbox CreateMoonIcon(Button foregroundSource = null)
        {
            var canvas = CreateToolbarIconCanvas();
            // The moon is filled, not stroked, so only its Fill is bound to the button's
            // foreground.
            var moon = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M13.7,15.6 C9.1,15.6 5.4,11.9 5.4,7.3 C5.4,5.2 6.2,3.2 7.6,1.7 C3.8,2.4 1.0,5.8 1.0,9.8 C1.0,14.4 4.7,18.0 9.3,18.0 C13.2,18.0 16.5,15.3 17.3,11.6 C16.4,14.0 15.0,15.6 13.7,15.6 Z"),
                Fill = Brushes.Black
            };

            canvas.Children.Add(moon);
            return CreateToolbarIconViewbox(canvas, foregroundSource);
        }

        internal static Viewbox CreateRulerIcon(Button foregroundSource = null)
        {
            var canvas = CreateToolbarIconCanvas();

            // Two long strokes form the ruler's corner along the left and top edges. The ticks are
            // spaced 2.5 units apart and alternate in length, 3.1 then 2.2 units from the top
            // edge.
            AddIconLine(canvas, 3.2, 15, 3.2, 3, 1.7);
            AddIconLine(canvas, 3.2, 3, 15, 3, 1.7);
            AddIconLine(canvas, 5.7, 3, 5.7, 6.1, 1.4);
            AddIconLine(canvas, 8.2, 3, 8.2, 5.2, 1.4);
            AddIconLine(canvas, 10.7, 3, 10.7, 6.1, 1.4);
            AddIconLine(canvas, 13.2, 3, 13.2, 5.2, 1.4);
            AddIconLine(canvas, 3.2, 5.8, 6.2, 5.8, 1.4);
            AddIconLine(canvas, 3.2, 8.3, 5.4, 8.3, 1.4);
            AddIconLine(canvas, 3.2, 10.8, 6.2, 10.8, 1.4);
            AddIconLine(canvas, 3.2, 13.3, 5.4, 13.3, 1.4);

            return CreateToolbarIconViewbox(canvas, foregroundSource);
        }

        internal static Viewbox CreateLockIcon(Button foregroundSource = null)
        {
            var canvas = CreateToolbarIconCanvas();
            var children = canvas.Children;

            // The shackle is an open arch whose ends stop at y=8.4, inside the body rectangle that
            // starts at y=8.1, so the two pieces overlap with no gap.
            var shackle = new Avalonia.Controls.Shapes.Path
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse(
                    "M5.2,8.4 L5.2,6.4 C5.2,4.0 6.7,2.6 9.0,2.6 C11.3,2.6 12.8,4.0 12.8,6.4 L12.8,8.4")
            };
            children.Add(shackle);

            // The filled body spans x 4.6 to 13.4 and y 8.1 to 15.
            AddIconRectangle(canvas, 4.6, 8.1, 8.8, 6.9, fill: true, radius: 1.4);
            var icon = CreateToolbarIconViewbox(canvas, foregroundSource);
            // This turns off layout rounding for this one icon's viewbox, so its layout is not
            // snapped to whole device pixels.
            icon.UseLayoutRounding = false;
            return icon;
        }

        internal static Viewbox CreateAnchorIcon(Button foregroundSource = null)
        {
            var canvas = CreateToolbarIconCanvas(15);

            var ring = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 4.2,
                Height = 4.2,
                Stroke = Brushes.Black,
                StrokeThickness = 1.6,
                Fill = Brushes.Transparent
            };
            // A left of 6.9 plus a radius of 2.1 puts the ring's centre at (9,4.3), so the shank
            // below starts at its bottom edge, y=6.4.
            Canvas.SetLeft(ring, 6.9);
            Canvas.SetTop(ring, 2.2);
            canvas.Children.Add(ring);

            AddIconLine(canvas, 9, 6.4, 9, 14, 1.8);
            AddIconLine(canvas, 6.3, 8.3, 11.7, 8.3, 1.6);
            // The curve is the anchor's arms. The two short lines that follow start at the curve's
            // end points and angle inward as barbs.
            AddIconPath(canvas, "M3.6,10.6 C3.9,14.2 6.1,16.0 9.0,16.0 C11.9,16.0 14.1,14.2 14.4,10.6", 1.4);
            AddIconLine(canvas, 3.6, 10.6, 5.3, 11.6, 1.6);
            AddIconLine(canvas, 14.4, 10.6, 12.7, 11.6, 1.6);

            return CreateToolbarIconViewbox(canvas, foregroundSource);
        }

        internal static Viewbox CreateTabOrderIcon(Button foregroundSource = null)
        {
            var canvas = CreateToolbarIconCanvas(15);

            // The boxes sit top-left, top-right and bottom-right. The arrows fill the gaps between
            // them: from x 7.8 to 10 between the first and second, and from y 7.4 to 10.6 between
            // the second and third.
            AddIconRectangle(canvas, 2.5, 3, 5, 4, fill: false, radius: 1, strokeThickness: 1.4);
            AddIconRectangle(canvas, 10.5, 3, 5, 4, fill: false, radius: 1, strokeThickness: 1.4);
            AddIconRectangle(canvas, 10.5, 11, 5, 4, fill: false, radius: 1, strokeThickness: 1.4);
            AddIconArrow(canvas, new Point(7.8, 5), new Point(10, 5), 2.2, 1.4);
            AddIconArrow(canvas, new Point(13, 7.4), new Point(13, 10.6), 2.2, 1.4);
            // The return path from the third box back up to the first is two plain lines with no
            // arrowhead.
            AddIconLine(canvas, 7.5, 13, 4.6, 13, 1.4);
            AddIconLine(canvas, 4.6, 13, 4.6, 7.4, 1.4);

            return CreateToolbarIconViewbox(canvas, foregroundSource);
        }

        internal static Viewbox CreateResetIcon(Button foregroundSource = null)
        {
            var canvas = CreateToolbarIconCanvas(15);
            // The open arc ends at (14.4,5.8). The next two strokes meet there and form its
            // arrowhead. The three short lines after them are drawn inside the arc.
            AddIconPath(canvas, "M14.4,5.8 C13.2,3.9 10.8,2.9 8.4,3.5 C5.6,4.2 3.8,6.9 4.2,9.7 C4.6,12.8 7.4,15.0 10.5,14.5 C12.3,14.2 13.8,13.0 14.7,11.5", 1.4);
            AddIconLine(canvas, 14.4, 5.8, 14.8, 2.8, 1.4);
            AddIconLine(canvas, 14.4, 5.8, 11.6, 5, 1.4);
            AddIconLine(canvas, 7, 7.3, 11, 7.3, 1.4);
            AddIconLine(canvas, 7, 9.8, 11, 9.8, 1.4);
            AddIconLine(canvas, 7, 12.3, 10, 12.3, 1.4);

            return CreateToolbarIconViewbox(canvas, foregroundSource);
        }

        internal static Viewbox CreateFillIcon(DesignerLayoutAxis axis, Button foregroundSource = null)
        {
            var canvas = CreateToolbarIconCanvas(15);

            AddIconRectangle(canvas, 2.6, 4, 12.8, 10, fill: false, radius: 1.2, strokeThickness: 1.4);
            // Any axis value other than Horizontal draws the vertical double arrow.
            if (axis == DesignerLayoutAxis.Horizontal)
            {
                AddIconDoubleArrow(canvas, new Point(4.8, 9), new Point(13.2, 9), 2.3, 1.4);
            }
            else
            {
                AddIconDoubleArrow(canvas, new Point(9, 5.8), new Point(9, 12.2), 2.3, 1.4);
            }

            return CreateToolbarIconViewbox(canvas, foregroundSource);
        }

        private static void AddIconRectangle(
                Canvas canvas,
                double x,
                double y,
                double width,
                double height,
                bool fill = false,
                double radius = 0.8,
                double strokeThickness = 1.4)
        {
            // A filled rectangle gets a black fill and no stroke, so strokeThickness has no
            // visible effect. An outlined one gets a Transparent fill and a stroke. Either way,
            // the viewbox binding recolours only the part that is drawn.
            var rect = new Avalonia.Controls.Shapes.Rectangle
            {
                Width = width,
                Height = height,
                RadiusX = radius,
                RadiusY = radius,
                Fill = fill ? Brushes.Black : Brushes.Transparent,
                Stroke = fill ? null : Brushes.Black,
                StrokeThickness = strokeThickness
            };

            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvas.Children.Add(rect);
        }

        private static void AddIconPath(
                Canvas canvas,
                string data,
                double thickness = 1.4)
        {
            var children = canvas.Children;

            // No Fill is set, so it stays null and the viewbox binding recolours only the stroke.
            var path = new Avalonia.Controls.Shapes.Path
            {
                Stroke = Brushes.Black,
                StrokeThickness = thickness,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse(data)
            };

            children.Add(path);
        }

        private static void AddIconArrow(
                Canvas canvas,
                Point start,
                Point end,
                double headLength = 2.8,
                double thickness = 1.4)
        {
            AddIconLine(canvas, start.X, start.Y, end.X, end.Y, thickness);

            // Atan2 gives the shaft direction in radians from start to end. For (7.8,5) to (10,5)
            // that is 0, a shaft pointing right.
            var angle = System.Math.Atan2(end.Y - start.Y, end.X - start.X);
            AddIconArrowHead(canvas, end, angle, headLength, thickness);
        }

        private static void AddIconDoubleArrow(
                Canvas canvas,
                Point start,
                Point end,
                double headLength = 2.4,
                double thickness = 1.4)
        {
            AddIconLine(canvas, start.X, start.Y, end.X, end.Y, thickness);

            var angle = System.Math.Atan2(end.Y - start.Y, end.X - start.X);
            AddIconArrowHead(canvas, end, angle, headLength, thickness);
            // The start head uses the reversed direction, so its barbs trail back along the shaft
            // toward the inside, just like the end head's.
            AddIconArrowHead(canvas, start, angle + System.Math.PI, headLength, thickness);
        }

        private static void AddIconArrowHead(
                Canvas canvas,
                Point tip,
                double angle,
                double headLength,
                double thickness)
        {
            // Each barb is tilted 30 degrees off the shaft and drawn back from the tip by
            // headLength. With a tip of (10,5), an angle of 0 and a length of 2.2, the barbs start
            // near (8.1,6.1) and (8.1,3.9).
            var spread = System.Math.PI / 6;
            var left = new Point(
                tip.X - headLength * System.Math.Cos(angle - spread),
                tip.Y - headLength * System.Math.Sin(angle - spread));
            var right = new Point(
                tip.X - headLength * System.Math.Cos(angle + spread),
                tip.Y - headLength * System.Math.Sin(angle + spread));

            AddIconLine(canvas, left.X, left.Y, tip.X, tip.Y, thickness);
            AddIconLine(canvas, right.X, right.Y, tip.X, tip.Y, thickness);
        }

        private static Canvas CreateToolbarIconCanvas(int size = 18)
        {
            // The size sets the coordinate space that the viewbox scales. Turning off hit testing
            // lets pointer input reach the owning button.
            var canvas = new Canvas
            {
                Width = size,
                Height = size,
                IsHitTestVisible = false
            };

            return canvas;
        }

        private static void AddIconLine(Canvas canvas, double x1, double y1, double x2, double y2, double thickness = 1.4)
        {
            var children = canvas.Children;

            // Round caps add half the thickness beyond each end point, which gives short rays and
            // ticks rounded ends.
            var line = new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Point(x1, y1),
                EndPoint = new Point(x2, y2),
                Stroke = Brushes.Black,
                StrokeThickness = thickness,
                StrokeLineCap = PenLineCap.Round
            };

            children.Add(line);
        }

        private static Viewbox CreateToolbarIconViewbox(Canvas canvas, Button foregroundSource)
        {
            // Without a source button, every shape keeps the black brushes it was created with.
            if (foregroundSource != null)
            {
                foreach (var shape in canvas.Children.OfType<Shape>())
                {
                    // Shapes whose fill is the Transparent brush are skipped here, so hollow
                    // outlines stay hollow and only solid fills take the foreground colour.
                    if (shape.Fill != null && shape.Fill != Brushes.Transparent)
                    {
                        // The binding is to the observable for Foreground, so later changes to the
                        // button's Foreground also repaint the icon.
                        shape.Bind(Shape.FillProperty, foregroundSource.GetObservable(TemplatedControl.ForegroundProperty));
                    }

                    // A shape that has both a solid fill and a stroke gets both properties bound.
                    if (shape.Stroke != null)
                    {
                        shape.Bind(Shape.StrokeProperty, foregroundSource.GetObservable(TemplatedControl.ForegroundProperty));
                    }
                }
            }

            // Uniform stretch in both directions scales an 18-unit canvas down by 15/18, about
            // 0.83, and shows a 15-unit canvas at 1:1.
            var viewbox = new Viewbox
            {
                Width = 15,
                Height = 15,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                IsHitTestVisible = false,
                Child = canvas
            };
            return viewbox;
        }
}
