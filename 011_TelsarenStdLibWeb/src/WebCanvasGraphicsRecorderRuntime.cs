/*
 * Records script drawing calls on Graphics objects into per-object frame builders and returns
 * finished frames as bytes. Each Graphics instance maps weakly to a Recording. It holds the frame
 * builder, the fixed size and scale, and the current pen and text state. Every native member looks
 * it up through Get, which also rejects recordings whose builder is no longer active. A paint runs
 * BeginFrame, drawing calls, then CompleteFrame or AbortFrame, and either of those drops the
 * mapping. A persistent Graphics is begun once and flushed repeatedly; each flush completes the
 * builder and begins it again at the same size.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.WebCanvas.Client;

namespace Telsaren.StdLib.Web;

/// <summary>
/// The server side of Canvas drawing: the Graphics class a Canvas Paint handler (or a Picture's
/// Graphics) draws with. Each Graphics object records into its own
/// <see cref="WebCanvasGraphicsFrameBuilder"/>; text is laid out into pictures by the text layout
/// service, and pictures and assets are drawn by handle.
/// </summary>
internal sealed class WebCanvasGraphicsRecorderRuntime
{
    private readonly TelsarenClass _class;
    private readonly VM.VM _vm;
    private readonly Func<string, int> _assetHandle;
    private readonly Func<TelsarenInstance, WebCanvasPictureReference> _resolvePicture;
    private readonly IWebCanvasTextLayoutService _text;
    /// <summary>
    /// Weak keys, so a Graphics the script drops takes its recording with it.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, Recording> _recordings = [];

    private sealed class Recording
    {
        public required WebCanvasGraphicsFrameBuilder Frames { get; init; }
        public required double Width { get; init; }
        public required double Height { get; init; }
        public required double ScaleFactor { get; init; }
        public required bool Persistent { get; init; }
        /// <summary>
        /// These defaults reach the frame builder only when a script sets the property. Style reads
        /// them directly, so text always uses them.
        /// </summary>
        public uint DrawingColour { get; set; } = 0xff000000;
        public double PenSize { get; set; } = 1;
        public string FontName { get; set; } = "Inter";
        public double FontSize { get; set; } = 12;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public bool Strikethrough { get; set; }
        public double CharacterSpacing { get; set; }
        public long TextAlignment { get; set; }
        public long VerticalTextAlignment { get; set; }
        public double Opacity { get; set; } = 1;
        /// <summary>
        /// Calls counted since the builder last began; a flush with a count of zero returns null
        /// and completes nothing.
        /// </summary>
        public int RecordedCommands { get; set; }
    }

    private WebCanvasGraphicsRecorderRuntime(
        VM.VM vm,
        Func<string, int> assetHandle,
        Func<TelsarenInstance, WebCanvasPictureReference> resolvePicture,
        IWebCanvasTextLayoutService text)
    {
        _vm = vm;
        _assetHandle = assetHandle;
        _resolvePicture = resolvePicture;
        _text = text;
        _class = new TelsarenClass("Graphics") { IsAbstract = true };
    }

    /// <summary>
    /// The constructor is private, so this is the only way to obtain a runtime. The class and all
    /// its members are registered with the VM before it returns.
    /// </summary>
    public static WebCanvasGraphicsRecorderRuntime Register(
        VM.VM vm,
        Func<string, int> assetHandle,
        Func<TelsarenInstance, WebCanvasPictureReference> resolvePicture,
        IWebCanvasTextLayoutService text)
    {
        var runtime = new WebCanvasGraphicsRecorderRuntime(vm, assetHandle, resolvePicture, text);
        vm.RegisterBuiltInClass(runtime._class);
        runtime.RegisterMembers();
        return runtime;
    }

    /// <summary>A Graphics object for one Canvas paint.</summary>
    public Value BeginFrame(double width, double height, double scaleFactor) => Create(width, height, scaleFactor, false);

    /// <summary>
    /// Get throws for an unknown or inactive object, so completing twice throws. The mapping is
    /// removed before Complete runs, so the object cannot be used again even if Complete throws.
    /// </summary>
    public byte[] CompleteFrame(Value graphics)
    {
        var recording = Get(graphics);
        _recordings.Remove(graphics.AsObject);
        return recording.Frames.Complete();
    }

    /// <summary>
    /// Unlike CompleteFrame this accepts unknown or already finished objects and skips the IsActive
    /// check. It does nothing for them, so it can run on any cleanup path.
    /// </summary>
    public void AbortFrame(Value graphics)
    {
        if (graphics.IsObject && _recordings.TryGetValue(graphics.AsObject, out var recording))
        {
            recording.Frames.Abort();
            _recordings.Remove(graphics.AsObject);
        }
    }

    /// <summary>A Graphics object that draws on a Picture for as long as the Picture lives.</summary>
    public Value BeginPersistentGraphics(double width, double height, double scaleFactor) => Create(width, height, scaleFactor, true);

    /// <summary>The drawing recorded since the last flush, or null when nothing was drawn; recording goes on.</summary>
    public byte[]? FlushPersistentGraphics(Value graphics)
    {
        // Example: after three drawing calls, Complete yields their frame, Begin reopens the
        // builder at the same width, height and scale, and the count returns to 0. An immediate
        // second flush then returns null. Property setters record state but are not counted, so
        // setting only DrawingColour also flushes as null.
        var recording = Get(graphics);
        if (recording.RecordedCommands == 0) return null;
        var frame = recording.Frames.Complete();
        recording.Frames.Begin(recording.Width, recording.Height, recording.ScaleFactor);
        recording.RecordedCommands = 0;
        return frame;
    }

    /// <summary>Draws a Canvas backdrop: the source part of the picture into the destination rectangle.</summary>
    public void RecordPicture(Value graphics, WebCanvasPictureReference picture,
        double left, double top, double width, double height,
        double sourceLeft, double sourceTop, double sourceWidth, double sourceHeight)
    {
        var recording = Get(graphics);
        recording.Frames.Picture(picture.Handle, picture.Width, picture.Height, left, top, width, height,
            sourceLeft, sourceTop, sourceWidth, sourceHeight);
        recording.RecordedCommands++;
    }

    private Value Create(double width, double height, double scaleFactor, bool persistent)
    {
        // Begin runs before the instance exists, so the builder is already active the first time
        // Get can find it.
        var frames = new WebCanvasGraphicsFrameBuilder();
        frames.Begin(width, height, scaleFactor);
        TelsarenInstance instance = new(_class);
        _vm.TrackInstance(instance);
        _recordings.Add(instance, new Recording
        {
            Frames = frames,
            Width = width,
            Height = height,
            ScaleFactor = scaleFactor,
            Persistent = persistent,
        });
        return Value.Obj(instance);
    }

    /// <summary>
    /// Passes only for a script object that this runtime created, that is not yet completed or
    /// aborted, and whose builder is still active.
    /// </summary>
    private Recording Get(Value graphics)
        => graphics.IsObject && _recordings.TryGetValue(graphics.AsObject, out var recording) && recording.Frames.IsActive
            ? recording
            : throw new RuntimeError("This Graphics object is no longer valid.", SourceLocation.None, ErrorCategory.General);

    private void RegisterMembers()
    {
        // Width, Height and ScaleFactor get no setter, so scripts can only read them.
        _vm.RegisterNativeProperty("Graphics", "Width", (_, call) => Value.Dbl(Get(call[0]).Width));
        _vm.RegisterNativeProperty("Graphics", "Height", (_, call) => Value.Dbl(Get(call[0]).Height));
        _vm.RegisterNativeProperty("Graphics", "ScaleFactor", (_, call) => Value.Dbl(Get(call[0]).ScaleFactor));
        // Each setter stores the value on the Recording and records it into the builder. Opacity
        // is clamped first, so setting 1.5 stores and records 1.
        Property("DrawingColour", r => Value.Colour(r.DrawingColour), (r, v) => { r.DrawingColour = Colour(v); r.Frames.SetDrawingColour(r.DrawingColour); });
        Property("PenSize", r => Value.Dbl(r.PenSize), (r, v) => { r.PenSize = Number(v); r.Frames.SetPenSize(r.PenSize); });
        Property("Opacity", r => Value.Dbl(r.Opacity), (r, v) => { r.Opacity = Math.Clamp(Number(v), 0, 1); r.Frames.SetOpacity(r.Opacity); });
        Property("FontName", r => Value.Str(r.FontName), (r, v) => { r.FontName = v.AsString; r.Frames.SetFontName(r.FontName); });
        Property("FontSize", r => Value.Dbl(r.FontSize), (r, v) => { r.FontSize = Number(v); r.Frames.SetFontSize(r.FontSize); });
        Property("Bold", r => Value.Bool(r.Bold), (r, v) => { r.Bold = v.AsBool; r.Frames.SetBold(r.Bold); });
        Property("Italic", r => Value.Bool(r.Italic), (r, v) => { r.Italic = v.AsBool; r.Frames.SetItalic(r.Italic); });
        // Underline, Strikethrough and CharacterSpacing are only stored. Style reads them, so they
        // affect DrawText, TextWidth and TextHeight but record nothing themselves.
        Property("Underline", r => Value.Bool(r.Underline), (r, v) => r.Underline = v.AsBool);
        Property("Strikethrough", r => Value.Bool(r.Strikethrough), (r, v) => r.Strikethrough = v.AsBool);
        Property("CharacterSpacing", r => Value.Dbl(r.CharacterSpacing), (r, v) => r.CharacterSpacing = Number(v));
        Property("TextAlignment", r => Value.Int(r.TextAlignment), (r, v) => { r.TextAlignment = v.AsInt; r.Frames.SetTextAlignment(r.TextAlignment); });
        Property("VerticalTextAlignment", r => Value.Int(r.VerticalTextAlignment), (r, v) => { r.VerticalTextAlignment = v.AsInt; r.Frames.SetVerticalTextAlignment(r.VerticalTextAlignment); });
        // Arguments start at a[1] because a[0] is the Graphics receiver. The arity counts only the
        // script's arguments.
        Method("Clear", 1, (r, a) => r.Frames.Clear(Colour(a[1])));
        Method("SaveState", 0, (r, _) => r.Frames.SaveState());
        Method("RestoreState", 0, (r, _) => r.Frames.RestoreState());
        Method("Translate", 2, (r, a) => r.Frames.Translate(Number(a[1]), Number(a[2])));
        Method("Rotate", 1, (r, a) => r.Frames.Rotate(Number(a[1])));
        Method("Scale", 2, (r, a) => r.Frames.Scale(Number(a[1]), Number(a[2])));
        Method("Clip", 4, (r, a) => r.Frames.Clip(Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4])));
        Method("ClearRectangle", 4, (r, a) => r.Frames.ClearRectangle(Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4])));
        Method("DrawLine", 4, (r, a) => r.Frames.Line(Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4])));
        // Shapes that differ only in opcode share one builder call. Each lambda captures its own
        // tuple, because foreach gives a fresh variable every pass.
        foreach (var (name, opcode) in new[]
                 {
                     ("DrawRectangle", WebCanvasGraphicsOpcode.DrawRectangle), ("FillRectangle", WebCanvasGraphicsOpcode.FillRectangle),
                     ("DrawOval", WebCanvasGraphicsOpcode.DrawOval), ("FillOval", WebCanvasGraphicsOpcode.FillOval),
                 })
            Method(name, 4, (r, a) => r.Frames.Rectangle(opcode, Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4])));
        foreach (var (name, opcode) in new[] { ("DrawRoundRectangle", WebCanvasGraphicsOpcode.DrawRoundRectangle), ("FillRoundRectangle", WebCanvasGraphicsOpcode.FillRoundRectangle) })
            Method(name, 5, (r, a) => r.Frames.RoundRectangle(opcode, Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4]), Number(a[5])));
        foreach (var (name, opcode) in new[] { ("DrawCircle", WebCanvasGraphicsOpcode.DrawCircle), ("FillCircle", WebCanvasGraphicsOpcode.FillCircle) })
            Method(name, 3, (r, a) => r.Frames.Circle(opcode, Number(a[1]), Number(a[2]), Number(a[3])));
        foreach (var (name, opcode) in new[] { ("DrawArc", WebCanvasGraphicsOpcode.DrawArc), ("FillArc", WebCanvasGraphicsOpcode.FillArc) })
            Method(name, 5, (r, a) => r.Frames.Arc(opcode, Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4]), Number(a[5])));
        // Numbers converts every array element and throws if any is not a number; the flat array
        // goes to the builder as it is.
        Method("DrawPolygon", 1, (r, a) => r.Frames.Polygon(WebCanvasGraphicsOpcode.DrawPolygon, Numbers(a[1])));
        Method("FillPolygon", 1, (r, a) => r.Frames.Polygon(WebCanvasGraphicsOpcode.FillPolygon, Numbers(a[1])));
        Method("FillLinearGradient", 7, (r, a) => r.Frames.LinearGradient(Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4]), Colour(a[5]), Colour(a[6]), Number(a[7])));
        Method("FillRadialGradient", 5, (r, a) => r.Frames.RadialGradient(Number(a[1]), Number(a[2]), Number(a[3]), Colour(a[4]), Colour(a[5])));
        // With three arguments the width and height passed to the layout service are null; the
        // five-argument overload supplies them.
        Method("DrawText", 3, (r, a) => DrawText(r, a[1].AsString, Number(a[2]), Number(a[3]), null, null));
        Method("DrawText", 5, (r, a) => DrawText(r, a[1].AsString, Number(a[2]), Number(a[3]), Number(a[4]), Number(a[5])));
        Method("DrawAsset", 3, (r, a) => r.Frames.Asset(_assetHandle(a[1].AsString), Number(a[2]), Number(a[3])));
        Method("DrawAsset", 5, (r, a) => r.Frames.Asset(_assetHandle(a[1].AsString), Number(a[2]), Number(a[3]), Number(a[4]), Number(a[5])));
        Method("DrawPicture", 3, (r, a) =>
        {
            var picture = _resolvePicture(a[1].AsObject);
            // The three-argument form draws the whole picture at its own width and height. The
            // five-argument form draws it into the given rectangle.
            r.Frames.Picture(picture.Handle, picture.Width, picture.Height, Number(a[2]), Number(a[3]), picture.Width, picture.Height);
        });
        Method("DrawPicture", 5, (r, a) =>
        {
            var picture = _resolvePicture(a[1].AsObject);
            r.Frames.Picture(picture.Handle, picture.Width, picture.Height, Number(a[2]), Number(a[3]), Number(a[4]), Number(a[5]));
        });
        // Registered directly rather than through Method, so they return a number and never change
        // RecordedCommands. Both measure with the current text style.
        _vm.RegisterNativeMethod("Graphics", "TextWidth", 1, (_, call) => Value.Dbl(_text.TextWidth(call[1].AsString, Style(Get(call[0])))));
        _vm.RegisterNativeMethod("Graphics", "TextHeight", 2, (_, call) => Value.Dbl(_text.TextHeight(call[1].AsString, Style(Get(call[0])), Number(call[2]))));
    }

    private void DrawText(Recording recording, string text, double x, double y, double? width, double? height)
    {
        // The layout service renders the text into a picture at the recording's scale. When it
        // returns no picture nothing is recorded, yet Method still counts the call.
        var drawing = _text.Render(text, Style(recording), recording.ScaleFactor, x, y, width, height);
        if (drawing.Picture is { } picture)
            recording.Frames.Picture(picture.Handle, picture.Width, picture.Height, drawing.X, drawing.Y, drawing.Width, drawing.Height);
    }

    private static WebCanvasTextStyle Style(Recording recording) => new(
        recording.FontName, recording.FontSize, recording.Bold, recording.Italic, recording.Underline,
        recording.Strikethrough, recording.CharacterSpacing, recording.DrawingColour,
        (int)recording.TextAlignment, (int)recording.VerticalTextAlignment);

    private void Property(string name, Func<Recording, Value> get, Action<Recording, Value> set)
    {
        // Reads go through Get as well, so even reading a property of a finished Graphics throws.
        // The setter returns the assigned value to the script.
        _vm.RegisterNativeProperty("Graphics", name, (_, call) => get(Get(call[0])));
        _vm.RegisterNativePropertySetter("Graphics", name, (_, call) =>
        {
            set(Get(call[0]), call[1]);
            return call[1];
        });
    }

    private void Method(string name, int arity, Action<Recording, Value[]> body)
        => _vm.RegisterNativeMethod("Graphics", name, arity, (_, call) =>
        {
            var recording = Get(call[0]);
            // The span is copied to an array so the lambdas can index it. The count rises only
            // after the body returns, so a call that throws on a bad argument is not counted.
            body(recording, call.ToArray());
            recording.RecordedCommands++;
            return Value.NothingValue;
        });

    /// <summary>
    /// Integers widen to double; anything else, such as a String width, throws TypeMismatch.
    /// </summary>
    private static double Number(Value value)
        => value.IsInt ? value.AsInt : value.IsDouble ? value.AsDouble
            : throw new RuntimeError("A Graphics argument must be a number.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static uint Colour(Value value)
        => value.IsColour ? (uint)value.AsColour
            : throw new RuntimeError("A Graphics colour argument must be a Colour.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// A single non-number element makes the whole call throw.
    /// </summary>
    private static double[] Numbers(Value value)
        => value.IsArray ? value.AsArray.Select(Number).ToArray()
            : throw new RuntimeError("A Graphics points argument must be an array of numbers.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
