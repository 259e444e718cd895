/*
 * Lets script code draw by recording commands rather than drawing at once. Each Graphics instance
 * is tied through a weak table to a Recording. Property setters update the recording's current
 * state, so getters and TextWidth see changes immediately, and they also append a Set command;
 * draw methods append shape commands carrying their numbers. Begin makes the Graphics value for a
 * new or existing recording, and Replay later walks the commands on a DrawingContext, rebuilding
 * state and pushing transforms and clips, and can skip drawing commands that are already on the
 * surface.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The Graphics a Canvas Paint handler or a Picture draws with: each call is recorded as a
/// DrawCommand, and the Canvas replays the recorded frame on its drawing context, the Picture on its
/// pixels.
/// </summary>
internal static class GraphicsMethods
{
    /// <summary>One Paint's recording: the commands in order and the state the getters read.</summary>
    internal sealed class Recording(double width, double height)
    {
        /// <summary>
        /// Size fixed at Begin; only the Width and Height properties read it in this code.
        /// </summary>
        internal double Width { get; } = width;
        internal double Height { get; } = height;
        internal List<DrawCommand> Commands { get; } = [];
        /// <summary>
        /// Live state kept in step with the Set commands, so getters answer without replaying.
        /// </summary>
        internal GraphicsRenderState State = DefaultState();
        /// <summary>
        /// Record-time stack for SaveState and RestoreState; Replay keeps its own matching stack.
        /// </summary>
        internal Stack<GraphicsRenderState> Saved { get; } = new();
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, Recording> Recordings = new();

    internal static void Register(VM.VM vm)
    {
        var graphics = new TelsarenClass("Graphics") { IsAbstract = true };
        if (vm.TryGetGlobal("Object", out var objectClass)) graphics.InheritFrom(objectClass.AsClass);
        vm.RegisterBuiltInClass(graphics);

        vm.RegisterNativeProperty("Graphics", "Width", (_, a) => Value.Dbl(Get(a[0]).Width));
        vm.RegisterNativeProperty("Graphics", "Height", (_, a) => Value.Dbl(Get(a[0]).Height));
        // The colour is packed as ARGB into the command's colour field and unpacked by Replay with
        // Color.FromUInt32.
        State(vm, "DrawingColour", s => Value.Colour(s.Color.ToUInt32()), (r, v) =>
        {
            r.State.Color = ControlMethods.RequireColourPropertyValue(v, "Graphics", "DrawingColour");
            Record(r, DrawCommandType.SetColor, colour: r.State.Color.ToUInt32());
        });
        State(vm, "PenSize", s => Value.Dbl(s.PenSize), (r, v) =>
        {
            // Negative pen sizes become 0.
            r.State.PenSize = Math.Max(0, ControlMethods.RequireFloatPropertyValue(v, "Graphics", "PenSize"));
            Record(r, DrawCommandType.SetPenSize, r.State.PenSize);
        });
        State(vm, "Opacity", s => Value.Dbl(s.Opacity), (r, v) =>
        {
            // Clamped to 0..1 and later multiplied into the colour's alpha by Replay: 0.5 with
            // alpha 255 gives 127.
            r.State.Opacity = Math.Clamp(ControlMethods.RequireFloatPropertyValue(v, "Graphics", "Opacity"), 0, 1);
            Record(r, DrawCommandType.SetOpacity, r.State.Opacity);
        });
        State(vm, "FontName", s => Value.Str(s.FontName), (r, v) =>
        {
            r.State.FontName = ControlMethods.RequireStringPropertyValue(v, "Graphics", "FontName");
            Record(r, DrawCommandType.SetFontName, reference: r.State.FontName);
        });
        State(vm, "FontSize", s => Value.Dbl(s.FontSize), (r, v) =>
        {
            // A size of zero or below leaves the font size unchanged, yet a SetFontSize command
            // with the current size is still recorded.
            if (ControlMethods.RequireFloatPropertyValue(v, "Graphics", "FontSize") is > 0 and var size) r.State.FontSize = size;
            Record(r, DrawCommandType.SetFontSize, r.State.FontSize);
        });
        State(vm, "Bold", s => Value.Bool(s.Bold), (r, v) =>
        {
            r.State.Bold = ControlMethods.RequireBoolPropertyValue(v, "Graphics", "Bold");
            // Booleans are recorded as 1 or 0 in X; Replay treats any non-zero value as true.
            Record(r, DrawCommandType.SetBold, r.State.Bold ? 1 : 0);
        });
        State(vm, "Italic", s => Value.Bool(s.Italic), (r, v) =>
        {
            r.State.Italic = ControlMethods.RequireBoolPropertyValue(v, "Graphics", "Italic");
            Record(r, DrawCommandType.SetItalic, r.State.Italic ? 1 : 0);
        });

        // The six four-number methods share one registration. a[0] is the receiver, so arguments
        // start at a[1]; DrawLine reads them as two end points, the others as x, y, width and
        // height.
        foreach (var (name, type) in new[]
        {
            ("DrawLine", DrawCommandType.DrawLine), ("DrawRectangle", DrawCommandType.DrawRectangle), ("FillRectangle", DrawCommandType.FillRectangle),
            ("DrawOval", DrawCommandType.DrawOval), ("FillOval", DrawCommandType.FillOval), ("Clip", DrawCommandType.Clip),
        })
            Method(vm, name, 4, (r, a) => Record(r, type, N(a[1]), N(a[2]), N(a[3]), N(a[4])));
        // The fifth number lands in X2, which Replay uses as both corner radii.
        Method(vm, "DrawRoundRectangle", 5, (r, a) => Record(r, DrawCommandType.DrawRoundRectangle, N(a[1]), N(a[2]), N(a[3]), N(a[4]), N(a[5])));
        Method(vm, "FillRoundRectangle", 5, (r, a) => Record(r, DrawCommandType.FillRoundRectangle, N(a[1]), N(a[2]), N(a[3]), N(a[4]), N(a[5])));
        Method(vm, "DrawCircle", 3, (r, a) => Record(r, DrawCommandType.DrawCircle, N(a[1]), N(a[2]), N(a[3])));
        Method(vm, "FillCircle", 3, (r, a) => Record(r, DrawCommandType.FillCircle, N(a[1]), N(a[2]), N(a[3])));
        // The array is read as flat pairs x0, y0, x1, y1 and so on.
        Method(vm, "DrawPolygon", 1, (r, a) => Record(r, DrawCommandType.DrawPolygon, reference: Points(a[1])));
        Method(vm, "FillPolygon", 1, (r, a) => Record(r, DrawCommandType.FillPolygon, reference: Points(a[1])));
        // Script order is text then position; the command stores the position in X and Y and the
        // text as Reference.
        Method(vm, "DrawText", 3, (r, a) => Record(r, DrawCommandType.DrawText, N(a[2]), N(a[3]), reference: a[1].AsString));
        Method(vm, "Translate", 2, (r, a) => Record(r, DrawCommandType.Translate, N(a[1]), N(a[2])));
        Method(vm, "Rotate", 1, (r, a) => Record(r, DrawCommandType.Rotate, N(a[1])));
        Method(vm, "Scale", 2, (r, a) => Record(r, DrawCommandType.Scale, N(a[1]), N(a[2])));
        // Clear fills with its own colour, unaffected by the current colour or opacity.
        Method(vm, "Clear", 1, (r, a) => Record(r, DrawCommandType.Clear, colour: ControlMethods.RequireColourPropertyValue(a[1], "Graphics", "Clear").ToUInt32()));
        // Both the live state and a command are saved so recording and replay stay in step.
        Method(vm, "SaveState", 0, (r, _) =>
        {
            r.Saved.Push(r.State);
            Record(r, DrawCommandType.SaveState);
        });
        Method(vm, "RestoreState", 0, (r, _) =>
        {
            // An unmatched RestoreState is neither applied nor recorded, so a recording built here
            // never asks Replay to pop an empty stack.
            if (r.Saved.Count == 0) return;
            r.State = r.Saved.Pop();
            Record(r, DrawCommandType.RestoreState);
        });
        // Measures with the recording's current font settings; the brush only completes the
        // FormattedText.
        vm.RegisterNativeMethod("Graphics", "TextWidth", 1, (_, a) => Value.Dbl(Text(a[1].AsString, Get(a[0]).State, Brushes.Black).WidthIncludingTrailingWhitespace));
    }

    /// <summary>A Graphics object that records one Paint of the given size.</summary>
    internal static (Value Graphics, Recording Recording) Begin(VM.VM vm, double width, double height)
    {
        var recording = new Recording(width, height);
        return (Begin(vm, recording), recording);
    }

    /// <summary>A Graphics object that records into the given recording (a Picture's drawing).</summary>
    internal static Value Begin(VM.VM vm, Recording recording)
    {
        // Fails until Register has installed the Graphics class.
        if (!vm.TryGetGlobal("Graphics", out var graphicsClass) || !graphicsClass.IsClass)
            throw new RuntimeError("Graphics class is not available.", SourceLocation.None);
        var instance = new TelsarenInstance(graphicsClass.AsClass);
        vm.TrackInstance(instance);
        // Several Graphics values may map to one recording, letting a Picture keep adding to the
        // same command list.
        Recordings.AddOrUpdate(instance, recording);
        return Value.Obj(instance);
    }

    /// <summary>
    /// Draws a recorded frame; on the UI thread, inside the control's Render. Commands before
    /// <paramref name="from"/> were drawn already: only their state, transforms and clips apply.
    /// </summary>
    internal static void Replay(DrawingContext context, IReadOnlyList<DrawCommand> commands, Size size, int from = 0)
    {
        // Replay starts from the default state rather than the recording's live state, so the
        // result depends only on the command list.
        var state = DefaultState();
        // Each saved entry remembers how many transforms and clips were pushed, so RestoreState
        // undoes only those pushed since its SaveState.
        var saved = new Stack<(GraphicsRenderState State, int Pushed)>();
        var pushed = new Stack<IDisposable>();
        for (var index = 0; index < commands.Count; index++)
        {
            var command = commands[index];
            // Before from, only commands that change state, transforms, clips or the save stack
            // run; shapes, text and Clear are skipped. Example: with from = 5, a DrawLine at 2 is
            // skipped but a Translate at 3 still applies.
            if (index < from && command.Type is not (DrawCommandType.SetColor or DrawCommandType.SetPenSize or DrawCommandType.SetOpacity
                    or DrawCommandType.SetFontName or DrawCommandType.SetFontSize or DrawCommandType.SetBold or DrawCommandType.SetItalic
                    or DrawCommandType.Translate or DrawCommandType.Rotate or DrawCommandType.Scale or DrawCommandType.Clip
                    or DrawCommandType.SaveState or DrawCommandType.RestoreState))
                continue;
            // Brush and pen are rebuilt for every command from the current state, with opacity
            // folded into alpha.
            var colour = Color.FromArgb((byte)(state.Color.A * state.Opacity), state.Color.R, state.Color.G, state.Color.B);
            var brush = new SolidColorBrush(colour);
            var pen = new Pen(brush, state.PenSize);
            // Negative widths and heights are treated as 0.
            var rect = new Rect(command.X, command.Y, Math.Max(0, command.W), Math.Max(0, command.H));
            // Outlines are drawn inside the bounds they are given.
            var inner = rect.Deflate(state.PenSize / 2);
            switch (command.Type)
            {
                case DrawCommandType.SetColor: state.Color = Color.FromUInt32(command.ColorArgb); break;
                // Set commands carry their number in X.
                case DrawCommandType.SetPenSize: state.PenSize = command.X; break;
                case DrawCommandType.SetOpacity: state.Opacity = command.X; break;
                case DrawCommandType.SetFontName: state.FontName = (string)command.Reference!; break;
                case DrawCommandType.SetFontSize: state.FontSize = command.X; break;
                case DrawCommandType.SetBold: state.Bold = command.X != 0; break;
                case DrawCommandType.SetItalic: state.Italic = command.X != 0; break;
                // DrawLine keeps its second point in W and H.
                case DrawCommandType.DrawLine: context.DrawLine(pen, new Point(command.X, command.Y), new Point(command.W, command.H)); break;
                case DrawCommandType.DrawRectangle: context.DrawRectangle(null, pen, inner); break;
                case DrawCommandType.FillRectangle: context.FillRectangle(brush, rect); break;
                case DrawCommandType.DrawRoundRectangle: context.DrawRectangle(null, pen, inner, command.X2, command.X2); break;
                case DrawCommandType.FillRoundRectangle: context.DrawRectangle(brush, null, rect, command.X2, command.X2); break;
                case DrawCommandType.DrawOval: context.DrawEllipse(null, pen, inner); break;
                case DrawCommandType.FillOval: context.DrawEllipse(brush, null, rect); break;
                // The radius is reduced by half the pen width so the stroke stays inside the
                // circle: radius 10 with pen 4 gives 8.
                case DrawCommandType.DrawCircle: context.DrawEllipse(null, pen, new Point(command.X, command.Y), command.W - state.PenSize / 2, command.W - state.PenSize / 2); break;
                case DrawCommandType.FillCircle: context.DrawEllipse(brush, null, new Point(command.X, command.Y), command.W, command.W); break;
                case DrawCommandType.DrawPolygon: context.DrawGeometry(null, pen, Polygon((double[])command.Reference!)); break;
                case DrawCommandType.FillPolygon: context.DrawGeometry(brush, null, Polygon((double[])command.Reference!)); break;
                case DrawCommandType.DrawText: context.DrawText(Text((string)command.Reference!, state, brush), new Point(command.X, command.Y)); break;
                // Clear covers the size handed to Replay, not the recording's Width and Height,
                // and is drawn under the current transforms and clips.
                case DrawCommandType.Clear: context.FillRectangle(new SolidColorBrush(Color.FromUInt32(command.ColorArgb)), new Rect(size)); break;
                // Each push is kept on a stack so it can be disposed in reverse order.
                case DrawCommandType.Translate: pushed.Push(context.PushTransform(Matrix.CreateTranslation(command.X, command.Y))); break;
                case DrawCommandType.Rotate: pushed.Push(context.PushTransform(Matrix.CreateRotation(command.X))); break;
                case DrawCommandType.Scale: pushed.Push(context.PushTransform(Matrix.CreateScale(command.X, command.Y))); break;
                case DrawCommandType.Clip: pushed.Push(context.PushClip(rect)); break;
                case DrawCommandType.SaveState: saved.Push((state, pushed.Count)); break;
                case DrawCommandType.RestoreState:
                    // Pop needs a matching SaveState earlier in the list.
                    var (restored, count) = saved.Pop();
                    state = restored;
                    while (pushed.Count > count) pushed.Pop().Dispose();
                    break;
            }
        }
        while (pushed.Count > 0) pushed.Pop().Dispose();
    }

    /// <summary>
    /// An empty FontName selects FontFamily.Default when text is formatted.
    /// </summary>
    private static GraphicsRenderState DefaultState() => new()
    {
        Color = Colors.Black, PenSize = 1, Opacity = 1, AntiAlias = true, FontName = "", FontSize = 12, DashPattern = [],
    };

    /// <summary>
    /// Text is always laid out left to right in the current culture.
    /// </summary>
    private static FormattedText Text(string text, GraphicsRenderState state, IBrush brush) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(state.FontName.Length == 0 ? FontFamily.Default : new FontFamily(state.FontName),
                state.Italic ? FontStyle.Italic : FontStyle.Normal, state.Bold ? FontWeight.Bold : FontWeight.Normal),
            state.FontSize, brush);

    private static StreamGeometry Polygon(double[] points)
    {
        var geometry = new StreamGeometry();
        using var figure = geometry.Open();
        // Fewer than two points give an empty geometry, and a trailing odd number is skipped by
        // the loop condition. Example: [0,0,10,0,10,10,7] makes a closed triangle.
        if (points.Length < 4) return geometry;
        figure.BeginFigure(new Point(points[0], points[1]), true);
        for (var i = 2; i + 1 < points.Length; i += 2) figure.LineTo(new Point(points[i], points[i + 1]));
        figure.EndFigure(true);
        return geometry;
    }

    /// <summary>
    /// Every command has the same shape; fields a command does not use stay 0 or null.
    /// </summary>
    private static void Record(Recording recording, DrawCommandType type, double x = 0, double y = 0, double w = 0, double h = 0,
        double x2 = 0, uint colour = 0, object? reference = null) =>
        recording.Commands.Add(new DrawCommand { Type = type, X = x, Y = y, W = w, H = h, X2 = x2, ColorArgb = colour, Reference = reference });

    /// <summary>
    /// The setter returns the value as written, not as stored, so a clamped PenSize still evaluates
    /// to the number assigned.
    /// </summary>
    private static void State(VM.VM vm, string name, Func<GraphicsRenderState, Value> get, Action<Recording, Value> set)
    {
        vm.RegisterNativeProperty("Graphics", name, (_, a) => get(Get(a[0]).State));
        vm.RegisterNativePropertySetter("Graphics", name, (_, a) =>
        {
            set(Get(a[0]), a[1]);
            return a[1];
        });
    }

    private static void Method(VM.VM vm, string name, int arity, Action<Recording, ReadOnlySpan<Value>> draw) =>
        vm.RegisterNativeMethod("Graphics", name, arity, (_, a) =>
        {
            draw(Get(a[0]), a);
            return Value.NothingValue;
        });

    private static double N(Value value) => value.AsNumber;

    private static double[] Points(Value value) => value.AsArray.Select(point => point.AsNumber).ToArray();

    /// <summary>
    /// A value not created by Begin, or whose entry is gone, fails with a runtime error.
    /// </summary>
    private static Recording Get(Value graphics) =>
        graphics.IsObject && Recordings.TryGetValue(graphics.AsObject, out var recording)
            ? recording
            : throw new RuntimeError("This Graphics object is no longer valid.", SourceLocation.None);
}
