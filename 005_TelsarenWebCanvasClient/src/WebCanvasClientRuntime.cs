/*
 * Registers the client-side WebPage, Control, Canvas and Graphics classes and the MouseButton and
 * MouseCursor enums into a VM, and binds their native members to per-control state held by the
 * context and to a frame builder that records drawing commands. Register builds the class
 * hierarchy first, then wires Canvas members, the ListBox runtime and the Graphics members. It
 * returns the single Graphics instance with the state that all Graphics members close over. Each
 * Graphics property setter validates its value, stores it in the shared state and forwards it to
 * the frame builder, so reads and recorded commands stay in step.
 */
namespace Telsaren.WebCanvas.Client;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

/// <summary>VM-specific client Canvas and Graphics member implementation.</summary>
internal static partial class WebCanvasClientRuntime
{
    /// <summary>
    /// Order matters: Object must exist before anything inherits from it, Control must be
    /// registered before it is handed to the ListBox runtime, and Canvas events must be declared
    /// before the Canvas class is registered.
    /// </summary>
    public static WebCanvasClientRuntimeRegistration Register(VM vm, WebCanvasClientRuntimeContext context, WebCanvasGraphicsFrameBuilder frames)
    {
        // If a global named Object already holds a class, that class is reused rather than a
        // second one being registered.
        TelsarenClass objectClass = EnsureObjectClass(vm);
        TelsarenClass webPage = new("WebPage") { IsAbstract = true };
        webPage.InheritFrom(objectClass);
        vm.RegisterBuiltInClass(webPage);

        TelsarenClass control = new("Control") { IsAbstract = true };
        control.InheritFrom(objectClass);
        vm.RegisterBuiltInClass(control);
        RegisterEnum(vm, "MouseButton", ["Left", "Right", "Middle"]);
        RegisterEnum(vm, "MouseCursor", ["Default", "Arrow", "IBeam", "Hand", "Crosshair", "SizeNS", "SizeWE", "SizeAll", "Wait", "No", "None"]);

        TelsarenClass canvas = new("Canvas");
        canvas.InheritFrom(control);
        // Only members that are both events and run on the client are declared; other Canvas
        // members from the descriptor list are not added here.
        foreach (WebApiMemberDescriptor member in WebControlApiDescriptors.Find("Canvas").Members.Where(member => member.Kind == WebApiMemberKind.Event && member.ExecutionSide == WebApiExecutionSide.Client))
            canvas.DeclareEvent(member.Name);

        vm.RegisterBuiltInClass(canvas);

        TelsarenClass graphicsClass = new("Graphics") { IsAbstract = true };
        graphicsClass.InheritFrom(objectClass);
        vm.RegisterBuiltInClass(graphicsClass);
        // This is the only Graphics instance; every Graphics member compares its receiver to it by
        // reference.
        TelsarenInstance graphics = new(graphicsClass);
        WebCanvasGraphicsState state = new();

        RegisterCanvas(vm, context);
        WebListBoxClientRuntime.Register(vm, context, control);
        RegisterGraphics(vm, context, frames, graphics, state);
        return new(graphics, state);
    }

    /// <summary>The state of the Canvas (or client ListBox) a native member was called on.</summary>
    private static WebCanvasClientControlState RequireCanvas(WebCanvasClientRuntimeContext context, ReadOnlySpan<Value> call)
        => call.Length > 0 && call[0].IsObject
            ? context.Get(call[0].AsObject)
            : throw Invalid("A Canvas member was called without a Canvas.");

    /// <summary>
    /// Each enum member becomes a shared property that returns its zero-based ordinal, so
    /// MouseCursor.IBeam yields 2 and MouseButton.Middle yields 2.
    /// </summary>
    private static void RegisterEnum(VM vm, string name, IReadOnlyList<string> members)
    {
        TelsarenClass enumeration = new(name)
        {
            IsAbstract = true,
            IsEnum = true,
        };
        vm.RegisterBuiltInClass(enumeration);
        for (int ordinal = 0; ordinal < members.Count; ordinal++)
        {
            // A C# for-loop variable is one variable shared by all iterations, so without this
            // copy every lambda would return members.Count.
            int captured = ordinal;
            vm.RegisterNativeSharedProperty(
                name,
                members[ordinal],
                (nativeVm, call) => Value.Int(captured));
        }
    }

    private static void RegisterCanvas(VM vm, WebCanvasClientRuntimeContext context)
    {
        // call[0] is the newly created instance; creating its state here is what lets
        // RequireCanvas find it for every later member call.
        vm.RegisterNativeMethod("Canvas", "Constructor", 0, (_, call) =>
        {
            context.Create(call[0].AsObject);
            return Value.NothingValue;
        });
        // Registered on Control rather than Canvas, so Name resolves through RequireCanvas for any
        // Control-derived object the context holds.
        vm.RegisterNativeProperty("Control", "Name", (_, call) => Value.Str(RequireCanvas(context, call).Name));
        vm.RegisterNativePropertySetter("Control", "Name", (_, call) =>
        {
            RequireCanvas(context, call).Name = RequireString(call[1], "Name");
            return call[1];
        });
        // Reports true only when a ListBox snapshot exists and its FocusVisible is true; a plain
        // Canvas with no snapshot reads false.
        vm.RegisterNativeProperty("Control", "FocusVisible", (_, call) => Value.Bool(RequireCanvas(context, call).ListBoxSnapshot?.FocusVisible == true));
        vm.RegisterNativeProperty("Canvas", "Width", (_, call) => Value.Dbl(RequireCanvas(context, call).Width));
        vm.RegisterNativeProperty("Canvas", "Height", (_, call) => Value.Dbl(RequireCanvas(context, call).Height));
        vm.RegisterNativeProperty("Canvas", "ScaleFactor", (_, call) => Value.Dbl(RequireCanvas(context, call).ScaleFactor));
        vm.RegisterNativeMethod("Canvas", "Refresh", 0, (_, call) =>
        {
            RequireCanvas(context, call).RequestRefresh();
            return Value.NothingValue;
        });
        // Arguments start at call[1] because call[0] is the receiver. x and y are only checked to
        // be bounded numbers and width and height must also be positive; the region is not passed
        // on, so this ends in the same RequestRefresh as the no-argument overload.
        vm.RegisterNativeMethod("Canvas", "Refresh", 4, (unusedVm, call) =>
        {
            RequireNumber(call[1], "x"); RequireNumber(call[2], "y");
            double width = RequireNumber(call[3], "width");
            double height = RequireNumber(call[4], "height");
            if (width <= 0 || height <= 0) throw Invalid("Refresh width and height must be positive.");
            RequireCanvas(context, call).RequestRefresh();
            return Value.NothingValue;
        });
    }

    private static void RegisterGraphics(VM vm, WebCanvasClientRuntimeContext context, WebCanvasGraphicsFrameBuilder frames, TelsarenInstance graphics, WebCanvasGraphicsState state)
    {
        // Width and Height come from the canvas currently being drawn, held in the shared state,
        // not from a canvas named by the caller.
        vm.RegisterNativeProperty("Graphics", "Width", (_, call) => { RequireGraphics(call[0]); return Value.Dbl(state.ActiveCanvas.Width); });
        vm.RegisterNativeProperty("Graphics", "Height", (_, call) => { RequireGraphics(call[0]); return Value.Dbl(state.ActiveCanvas.Height); });
        // Each setter validates first, so a rejected value leaves both the state and the frame
        // builder unchanged.
        Property("DrawingColour", () => Value.Colour(state.DrawingColour), value => { state.DrawingColour = RequireColour(value, "DrawingColour"); frames.SetDrawingColour(state.DrawingColour); });
        Property("PenSize", () => Value.Dbl(state.PenSize), value => { state.PenSize = RequirePositive(value, "PenSize"); frames.SetPenSize(state.PenSize); });
        Property("Opacity", () => Value.Dbl(state.Opacity), value => { state.Opacity = RequireRange(value, "Opacity", 0, 1); frames.SetOpacity(state.Opacity); });
        Property("AntiAlias", () => Value.Bool(state.AntiAlias), value => { state.AntiAlias = RequireBoolean(value, "AntiAlias"); frames.SetAntiAlias(state.AntiAlias); });
        // Only Integer values pass; a Double such as 1.0 is rejected because RequireInteger checks
        // the value's kind, and the range 0 through 2 is inclusive.
        Property("LineCap", () => Value.Int(state.LineCap), value => { state.LineCap = RequireInteger(value, "LineCap", 0, 2); frames.SetLineCap(state.LineCap); });
        Property("LineJoin", () => Value.Int(state.LineJoin), value => { state.LineJoin = RequireInteger(value, "LineJoin", 0, 2); frames.SetLineJoin(state.LineJoin); });
        Property("FontName", () => Value.Str(state.FontName), value => { state.FontName = RequireString(value, "FontName"); frames.SetFontName(state.FontName); });
        Property("FontSize", () => Value.Dbl(state.FontSize), value => { state.FontSize = RequirePositive(value, "FontSize"); frames.SetFontSize(state.FontSize); });
        Property("Bold", () => Value.Bool(state.Bold), value => { state.Bold = RequireBoolean(value, "Bold"); frames.SetBold(state.Bold); });
        Property("Italic", () => Value.Bool(state.Italic), value => { state.Italic = RequireBoolean(value, "Italic"); frames.SetItalic(state.Italic); });
        Property("TextAlignment", () => Value.Int(state.TextAlignment), value => { state.TextAlignment = RequireInteger(value, "TextAlignment", 0, 2); frames.SetTextAlignment(state.TextAlignment); });
        Property("VerticalTextAlignment", () => Value.Int(state.VerticalTextAlignment), value => { state.VerticalTextAlignment = RequireInteger(value, "VerticalTextAlignment", 0, 2); frames.SetVerticalTextAlignment(state.VerticalTextAlignment); });
        Property("ShadowColour", () => Value.Colour(state.ShadowColour), value => { state.ShadowColour = RequireColour(value, "ShadowColour"); frames.SetShadowColour(state.ShadowColour); });
        // The offset is sent to the builder as a pair, so setting X also resends the current Y,
        // and vice versa.
        Property("ShadowOffsetX", () => Value.Dbl(state.ShadowOffsetX), value => { state.ShadowOffsetX = RequireNumber(value, "ShadowOffsetX"); frames.SetShadowOffset(state.ShadowOffsetX, state.ShadowOffsetY); });
        Property("ShadowOffsetY", () => Value.Dbl(state.ShadowOffsetY), value => { state.ShadowOffsetY = RequireNumber(value, "ShadowOffsetY"); frames.SetShadowOffset(state.ShadowOffsetX, state.ShadowOffsetY); });
        // RequireNumber already caps values at 1,000,000, so this range only adds the rule that
        // the blur is not negative.
        Property("ShadowBlur", () => Value.Dbl(state.ShadowBlur), value => { state.ShadowBlur = RequireRange(value, "ShadowBlur", 0, 1000000); frames.SetShadowBlur(state.ShadowBlur); });
        Property("LineDashOffset", () => Value.Dbl(state.LineDashOffset), value => { state.LineDashOffset = RequireNumber(value, "LineDashOffset"); frames.SetLineDashOffset(state.LineDashOffset); });
        // Accepts 0 to 16 values with an even count, so an empty array is allowed. The getter
        // builds a new script array from the stored values on each read.
        Property("LineDash", () => ToArray(state.LineDash), value => { state.LineDash = RequireNumberArray(value, "LineDash", 0, 16, true); frames.SetLineDash(state.LineDash); });

        Method("Clear", 1, args => frames.Clear(RequireColour(args[1], "colour")));
        // Saving and restoring both the recorded frame and the state snapshot keeps property
        // getters matching what the frame will restore.
        Method("SaveState", 0, _ => { frames.SaveState(); state.SaveSnapshot(); });
        Method("RestoreState", 0, _ => { frames.RestoreState(); state.RestoreSnapshot(); });
        Method("Translate", 2, args => frames.Translate(N(args, 1), N(args, 2)));
        Method("Rotate", 1, args => frames.Rotate(N(args, 1)));
        // Rotates about a pivot: Rotate(angle, 10, 20) records Translate(10, 20), Rotate(angle),
        // then Translate(-10, -20).
        Method("Rotate", 3, args => { frames.Translate(N(args, 2), N(args, 3)); frames.Rotate(N(args, 1)); frames.Translate(-N(args, 2), -N(args, 3)); });
        Method("Scale", 2, args => frames.Scale(N(args, 1), N(args, 2)));
        Method("Clip", 4, args => frames.Clip(N(args, 1), N(args, 2), N(args, 3), N(args, 4)));
        Method("ClearRectangle", 4, args => frames.ClearRectangle(N(args, 1), N(args, 2), N(args, 3), N(args, 4)));
        Method("DrawLine", 4, args => frames.Line(N(args, 1), N(args, 2), N(args, 3), N(args, 4)));
        RegisterRectangleMethods(vm, graphics, frames);
        Method("DrawText", 3, args => frames.Text(RequireString(args[1], "text"), N(args, 2), N(args, 3)));
        Method("DrawText", 5, args => frames.Text(RequireString(args[1], "text"), N(args, 2), N(args, 3), N(args, 4), N(args, 5)));
        // The script-level asset name is turned into a handle through the context before the draw
        // command is recorded.
        Method("DrawAsset", 3, args => frames.Asset(context.ResolveAssetHandle(RequireString(args[1], "assetName")), N(args, 2), N(args, 3)));
        Method("DrawAsset", 5, args => frames.Asset(context.ResolveAssetHandle(RequireString(args[1], "assetName")), N(args, 2), N(args, 3), N(args, 4), N(args, 5)));
        // Points are a flat x, y list: at least 6 values (three points), at most 100000, and an
        // even count, so a trailing lone coordinate is rejected.
        Method("DrawPolygon", 1, args => frames.Polygon(WebCanvasGraphicsOpcode.DrawPolygon, RequireNumberArray(args[1], "points", 6, 100000, true)));
        Method("FillPolygon", 1, args => frames.Polygon(WebCanvasGraphicsOpcode.FillPolygon, RequireNumberArray(args[1], "points", 6, 100000, true)));
        Method("FillLinearGradient", 7, args => frames.LinearGradient(N(args, 1), N(args, 2), N(args, 3), N(args, 4), RequireColour(args[5], "startColour"), RequireColour(args[6], "endColour"), N(args, 7)));
        Method("FillRadialGradient", 5, args => frames.RadialGradient(N(args, 1), N(args, 2), N(args, 3), RequireColour(args[4], "innerColour"), RequireColour(args[5], "outerColour")));

        // Rejects calls on any other object and calls made once the frame builder is no longer
        // active, so a Graphics reference kept beyond its frame cannot record commands.
        void RequireGraphics(Value value) { if (!value.IsObject || value.AsObject != graphics || !frames.IsActive) throw Invalid("The frame-local Graphics object is no longer valid."); }
        void Property(string name, Func<Value> get, Action<Value> set)
        {
            vm.RegisterNativeProperty("Graphics", name, (_, call) => { RequireGraphics(call[0]); return get(); });
            vm.RegisterNativePropertySetter("Graphics", name, (_, call) => { RequireGraphics(call[0]); set(call[1]); return call[1]; });
        }
        // This local function hides the static Method of the same name, which is why the call
        // inside it is qualified with the class name.
        void Method(string name, int arity, Action<Value[]> body) => WebCanvasClientRuntime.Method(vm, name, arity, graphics, frames, body);
    }

    /// <summary>
    /// Table-driven: each entry pairs a script method name with an opcode, so the draw and fill
    /// variants of a shape share one builder call and differ only in the opcode passed.
    /// </summary>
    private static void RegisterRectangleMethods(
        VM vm,
        TelsarenInstance graphics,
        WebCanvasGraphicsFrameBuilder frames)
    {
        (string Name, WebCanvasGraphicsOpcode Opcode)[] rectangle =
        [
            ("DrawRectangle", WebCanvasGraphicsOpcode.DrawRectangle),
            ("FillRectangle", WebCanvasGraphicsOpcode.FillRectangle),
            ("DrawOval", WebCanvasGraphicsOpcode.DrawOval),
            ("FillOval", WebCanvasGraphicsOpcode.FillOval),
        ];
        for (int index = 0; index < rectangle.Length; index++)
        {
            // name and op are declared inside the loop body, so each lambda captures its own
            // opcode instead of a shared loop index.
            string name = rectangle[index].Name; WebCanvasGraphicsOpcode op = rectangle[index].Opcode;
            Method(vm, name, 4, graphics, frames,
                a => frames.Rectangle(op, N(a, 1), N(a, 2), N(a, 3), N(a, 4)));
        }

        (string Name, WebCanvasGraphicsOpcode Opcode)[] rounded =
        [
            ("DrawRoundRectangle", WebCanvasGraphicsOpcode.DrawRoundRectangle),
            ("FillRoundRectangle", WebCanvasGraphicsOpcode.FillRoundRectangle),
        ];
        for (int index = 0; index < rounded.Length; index++)
        {
            string name = rounded[index].Name; WebCanvasGraphicsOpcode op = rounded[index].Opcode;
            Method(vm, name, 5, graphics, frames,
                a => frames.RoundRectangle(op, N(a, 1), N(a, 2), N(a, 3), N(a, 4), N(a, 5)));
        }

        (string Name, WebCanvasGraphicsOpcode Opcode)[] circle =
        [
            ("DrawCircle", WebCanvasGraphicsOpcode.DrawCircle),
            ("FillCircle", WebCanvasGraphicsOpcode.FillCircle),
        ];
        for (int index = 0; index < circle.Length; index++)
        {
            string name = circle[index].Name; WebCanvasGraphicsOpcode op = circle[index].Opcode;
            Method(vm, name, 3, graphics, frames,
                a => frames.Circle(op, N(a, 1), N(a, 2), N(a, 3)));
        }

        (string Name, WebCanvasGraphicsOpcode Opcode)[] arc =
        [
            ("DrawArc", WebCanvasGraphicsOpcode.DrawArc),
            ("FillArc", WebCanvasGraphicsOpcode.FillArc),
        ];
        for (int index = 0; index < arc.Length; index++)
        {
            string name = arc[index].Name; WebCanvasGraphicsOpcode op = arc[index].Opcode;
            Method(vm, name, 5, graphics, frames,
                a => frames.Arc(op, N(a, 1), N(a, 2), N(a, 3), N(a, 4), N(a, 5)));
        }
    }

    /// <summary>
    /// Arguments for body are at indexes 1 through arity, with the receiver at index 0; the method
    /// always returns Nothing to the script.
    /// </summary>
    private static void Method(VM vm, string name, int arity, TelsarenInstance graphics, WebCanvasGraphicsFrameBuilder frames, Action<Value[]> body)
    {
        vm.RegisterNativeMethod("Graphics", name, arity, (_, call) =>
        {
            if (!call[0].IsObject || call[0].AsObject != graphics || !frames.IsActive)
                throw Invalid("The frame-local Graphics object is no longer valid.");
            // The span is copied to an array because a ReadOnlySpan cannot be used as the type
            // argument of Action.
            body(call.ToArray());
            return Value.NothingValue;
        });
    }

    private static TelsarenClass EnsureObjectClass(VM vm)
    {
        if (vm.TryGetGlobal("Object", out Value existing)
            && existing.IsClass)
        {
            return existing.AsClass;
        }

        TelsarenClass objectClass = new("Object") { IsAbstract = true };
        vm.RegisterBuiltInClass(objectClass);
        return objectClass;
    }

    /// <summary>
    /// Failures name the position, so N(args, 3) on a bad value reports "argument 3 must be a
    /// finite bounded number."
    /// </summary>
    private static double N(Value[] values, int index)
        => RequireNumber(values[index], $"argument {index}");

    private static double RequireNumber(Value value, string name)
    {
        // NaN, infinities and values beyond ±1,000,000 are rejected; for example 1e7 fails while
        // -1,000,000 passes.
        if (!value.IsNumber || !double.IsFinite(value.AsNumber) || Math.Abs(value.AsNumber) > 1_000_000)
            throw Invalid($"{name} must be a finite bounded number.");
        return value.AsNumber;
    }

    private static double RequirePositive(Value value, string name)
    {
        double number = RequireNumber(value, name);
        // Zero is rejected as well as negative numbers.
        if (number <= 0) throw Invalid($"{name} must be positive.");
        return number;
    }

    private static double RequireRange(Value value, string name, double min, double max)
    {
        double number = RequireNumber(value, name);
        if (number < min || number > max) throw Invalid($"{name} is outside its accepted range.");
        return number;
    }

    /// <summary>
    /// Both bounds are inclusive, and a value that is not an Integer fails even when it would fall
    /// within them.
    /// </summary>
    private static long RequireInteger(Value value, string name, long min, long max)
    {
        if (!value.IsInt || value.AsInt < min || value.AsInt > max)
            throw Invalid($"{name} must be an Integer from {min} through {max}.");
        return value.AsInt;
    }

    private static bool RequireBoolean(Value value, string name)
    {
        if (!value.IsBool) throw Invalid($"{name} must be Boolean.");
        return value.AsBool;
    }

    private static string RequireString(Value value, string name)
    {
        if (!value.IsString) throw Invalid($"{name} must be a String.");
        return value.AsString;
    }

    private static uint RequireColour(Value value, string name)
    {
        if (!value.IsColour) throw Invalid($"{name} must be a Colour.");
        // The conversion is unchecked so that a colour value outside the uint range converts
        // without raising an OverflowException.
        return unchecked((uint)value.AsColour);
    }

    private static double[] RequireNumberArray(Value value, string name, int minimum, int maximum, bool even)
    {
        if (!value.IsArray) throw Invalid($"{name} must be an Array of numbers.");
        TelsarenArray values = value.AsArray;
        // The count is checked before any element, then each element is checked with its index in
        // the message, such as "points[4]".
        if (values.Count < minimum || values.Count > maximum || (even && values.Count % 2 != 0))
            throw Invalid($"{name} has an invalid number of values.");
        return values.Select((item, index) => RequireNumber(item, $"{name}[{index}]")).ToArray();
    }
    /// <summary>
    /// Every value is wrapped as a Double, whatever kind it had when it was set.
    /// </summary>
    private static Value ToArray(IEnumerable<double> values)
    {
        TelsarenArray result = new();
        foreach (double value in values) result.Add(Value.Dbl(value));
        return Value.Array(result);
    }

    /// <summary>
    /// Every validation failure, range errors included, is reported as a type mismatch with no
    /// source location.
    /// </summary>
    private static RuntimeError Invalid(string message)
        => new(message, SourceLocation.None, ErrorCategory.TypeMismatch);
}
