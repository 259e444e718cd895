/*
 * Registers the ShapeControl script class, whose instances wrap a ShapeView that draws a
 * rectangle, oval or triangle. Register builds the class under Control, and its constructor
 * creates the view on the UI thread and attaches it with its events. Each script property pairs a
 * getter and a setter over the view's fields through Property, which invalidates the view after
 * every set so that Render draws again with the new values. Render reads only these fields and the
 * theme, so the fields are the only state that script calls and drawing share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The ShapeControl: a rectangle (with rounded corners), an oval inscribed in its bounds, or an
/// upward triangle, filled and outlined in its colours. The outline follows the theme's control
/// border until a colour is given.
/// </summary>
internal static class ShapeControlMethods
{
    private sealed class ShapeView : Control
    {
        /// <summary>
        /// Holds the ShapeType name; any name other than Oval or Triangle falls to the default
        /// branch and draws the rounded rectangle.
        /// </summary>
        internal string Type = "Rectangle";
        internal Color Fill = Colors.Transparent;
        /// <summary>
        /// Null means no colour has been given, so EffectiveBorder keeps following the theme's
        /// control border colour.
        /// </summary>
        internal Color? Border;
        internal double BorderThickness = 1, CornerRadius;

        internal Color EffectiveBorder => Border ?? this.GetThemeColour(ThemeColourRole.ControlBorder);

        public override void Render(DrawingContext context)
        {
            // Half the pen width is inset so the stroke, which is centred on the path, stays
            // inside the control: a thickness of 4 on a 100×100 control draws into a 96×96 rect at
            // offset 2.
            var inset = Math.Max(0, BorderThickness) / 2;
            var bounds = new Rect(Bounds.Size).Deflate(inset);
            // A thickness at least as large as the control's size leaves no area, and then nothing
            // is drawn at all.
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            var fill = new SolidColorBrush(Fill);
            // A thickness of zero gives no pen, so only the fill is drawn and no outline.
            var pen = BorderThickness > 0 ? new Pen(new SolidColorBrush(EffectiveBorder), BorderThickness) : null;
            switch (Type)
            {
                case "Oval":
                    context.DrawEllipse(fill, pen, bounds.Center, bounds.Width / 2, bounds.Height / 2);
                    break;
                case "Triangle":
                    var triangle = new StreamGeometry();
                    using (var figure = triangle.Open())
                    {
                        // The apex is at the top centre and the base runs along the bottom edge;
                        // EndFigure(true) closes the third side.
                        figure.BeginFigure(new Point(bounds.Center.X, bounds.Top), true);
                        figure.LineTo(bounds.BottomRight);
                        figure.LineTo(bounds.BottomLeft);
                        figure.EndFigure(true);
                    }
                    context.DrawGeometry(fill, pen, triangle);
                    break;
                default:
                    // Clamped again here so that a negative field value still gives a valid
                    // rounded rect.
                    var radius = Math.Max(0, CornerRadius);
                    context.DrawRectangle(fill, pen, new RoundedRect(bounds, radius));
                    break;
            }
        }
    }

    internal static void Register(VM.VM vm)
    {
        var shape = new TelsarenClass("ShapeControl");
        vm.TryGetGlobal("Control", out var control);
        shape.InheritFrom(control.AsClass);
        vm.RegisterBuiltInClass(shape);
        vm.RegisterNativeMethod("ShapeControl", "Constructor", 0, (v, args) =>
        {
            // The view is built on the UI thread with a default size of 100×100, because Avalonia
            // controls belong to that thread.
            var state = Dispatcher.UIThread.Invoke(() => new ControlState { AvaloniaControl = new ShapeView { Width = 100, Height = 100 } });
            ControlMethods.AttachWithEvents(v, args[0].AsObject, state);
            return Value.NothingValue;
        });
        Property(vm, "Type", s => DesktopEnumMethods.ValueOf("ShapeType", s.Type),
            (s, v) => s.Type = DesktopEnumMethods.RequireName("ShapeType", v, "ShapeControl", "Type"));
        Property(vm, "FillColour", s => Value.Colour(s.Fill.ToUInt32()),
            (s, v) => s.Fill = ControlMethods.RequireColourPropertyValue(v, "ShapeControl", "FillColour"));
        // While no colour is set, the getter reports the theme colour, so reading it back gives
        // the colour that is actually drawn.
        Property(vm, "BorderColour", s => Value.Colour(s.EffectiveBorder.ToUInt32()),
            (s, v) => s.Border = ControlMethods.RequireColourPropertyValue(v, "ShapeControl", "BorderColour"));
        // A negative thickness is stored as 0, which removes the outline.
        Property(vm, "BorderThickness", s => Value.Dbl(s.BorderThickness),
            (s, v) => s.BorderThickness = Math.Max(0, ControlMethods.RequireFloatPropertyValue(v, "ShapeControl", "BorderThickness")));
        Property(vm, "CornerRadius", s => Value.Dbl(s.CornerRadius),
            (s, v) => s.CornerRadius = Math.Max(0, ControlMethods.RequireFloatPropertyValue(v, "ShapeControl", "CornerRadius")));
    }

    private static void Property(VM.VM vm, string name, Func<ShapeView, Value> get, Action<ShapeView, Value> set) =>
        ControlMethods.RegisterProperty<ShapeView>(vm, "ShapeControl", name, get, (view, value) =>
        {
            set(view, value);
            // Without this call the old drawing would stay on screen until something else caused
            // the control to redraw.
            view.InvalidateVisual();
        });
}
