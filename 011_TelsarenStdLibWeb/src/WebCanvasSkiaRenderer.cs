/*
 * Rasterises a binary Canvas frame into a SkiaSharp bitmap by replaying its commands in order.
 * Render allocates a transparent bitmap sized from the verified header, while RenderOnto draws
 * over an existing bitmap whose size must already match. Both call Replay, which skips the header,
 * loads a table of UTF-8 strings, then runs each command against local drawing state such as
 * colour, pen, font, shadow and dash. SaveState and RestoreState snapshot that local state
 * together with the canvas matrix and clip. Picture commands fetch bitmaps through the resolver
 * callback given to the constructor.
 */
using System.Text;
using Telsaren.WebCanvas.Client;
using SkiaSharp;

namespace Telsaren.StdLib.Web;

/// <summary>
/// Replays frames onto Skia canvases; the resolver maps a frame's picture handle to a bitmap, or
/// null when there is none.
/// </summary>
internal sealed class WebCanvasSkiaRenderer(Func<int, SKBitmap?> resolvePicture)
{
    /// <summary>
    /// Called on every picture command during replay; a null result makes that command throw
    /// InvalidDataException.
    /// </summary>
    private readonly Func<int, SKBitmap?> _resolvePicture = resolvePicture;

    /// <summary>
    /// Returns a new bitmap that the caller must dispose. For example, a 101.3 by 40 frame at scale
    /// 1.5 gives 151.95 by 60 device units, which rounds up to a 152 by 60 bitmap.
    /// </summary>
    public SKBitmap Render(ReadOnlySpan<byte> frame)
    {
        // Verify runs before anything is allocated, so a bad header fails without creating a
        // bitmap; checked makes an oversized product throw OverflowException instead of wrapping.
        var info = WebCanvasGraphicsFrameBuilder.Verify(frame);
        var width = checked((int)Math.Ceiling(info.Width * info.ScaleFactor));
        var height = checked((int)Math.Ceiling(info.Height * info.ScaleFactor));
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888,
            SKAlphaType.Premul));
        // Start fully transparent so any area no command touches stays clear in the premultiplied
        // result.
        bitmap.Erase(SKColors.Transparent);

        // If replay throws, the half-drawn bitmap is disposed before the exception is rethrown, so
        // the caller never owns a partial result.
        try
        {
            using var canvas = new SKCanvas(bitmap);
            Replay(canvas, frame);
            canvas.Flush();
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Draws the frame over whatever the bitmap already holds, with no erase, so pixels outside the
    /// commands' reach are kept; the size is computed exactly as in Render and must match exactly.
    /// </summary>
    public void RenderOnto(SKBitmap bitmap, ReadOnlySpan<byte> frame)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        var info = WebCanvasGraphicsFrameBuilder.Verify(frame);
        var width = checked((int)Math.Ceiling(info.Width * info.ScaleFactor));
        var height = checked((int)Math.Ceiling(info.Height * info.ScaleFactor));
        if (bitmap.Width != width || bitmap.Height != height)
            throw new InvalidDataException(
                "The Canvas frame dimensions do not match the destination Picture.");

        using var canvas = new SKCanvas(bitmap);
        Replay(canvas, frame);
        canvas.Flush();
    }

    /// <summary>
    /// Reads the frame sequentially and relies on the writer's field order; every operand read must
    /// match its opcode, or all later commands are read out of step.
    /// </summary>
    private void Replay(SKCanvas canvas, ReadOnlySpan<byte> frame)
    {
        // The span is copied to an array because a MemoryStream cannot wrap a span; the stream is
        // opened read-only.
        using var stream = new MemoryStream(frame.ToArray(), false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        // These header fields are read only to advance the stream; just the scale factor, command
        // count and string count are used here.
        reader.ReadBytes(4);
        reader.ReadByte();
        reader.ReadInt32();
        reader.ReadSingle();
        reader.ReadSingle();
        var scaleFactor = reader.ReadSingle();
        var commandCount = reader.ReadInt32();
        reader.ReadInt32();
        var textCount = reader.ReadUInt16();
        var textTable = new string[textCount];
        // Each entry is a UInt16 byte length followed by that many bytes; the strict decoder
        // throws on invalid UTF-8 instead of substituting characters.
        for (var i = 0; i < textCount; i++)
            textTable[i] = new UTF8Encoding(false, true).GetString(
                reader.ReadBytes(reader.ReadUInt16()));

        // Default drawing state before any setter runs: opaque black, 1-unit pen, full opacity,
        // anti-aliasing on, butt caps, miter joins, 12-point regular text, left and top alignment,
        // no decoration, spacing, shadow or dash.
        var colour = new SKColor(0, 0, 0, 255);
        float penSize = 1;
        float opacity = 1;
        var antiAlias = true;
        var lineCap = SKStrokeCap.Butt;
        var lineJoin = SKStrokeJoin.Miter;
        var fontName = "Inter";
        float fontSize = 12;
        var bold = false;
        var italic = false;
        var textAlignment = 0;
        var verticalAlignment = 0;
        var underline = false;
        var strike = false;
        float spacing = 0;
        var shadowColour = SKColors.Transparent;
        float shadowX = 0;
        float shadowY = 0;
        float shadowBlur = 0;
        var dash = Array.Empty<float>();
        float dashOffset = 0;
        // Holds one snapshot per SaveState that has not yet been restored; a RestoreState with no
        // matching save throws from Stack.Pop.
        var stack = new Stack<State>();
        // Frame coordinates are in logical units; at scale 2, the point (10, 10) lands on pixel
        // (20, 20).
        canvas.Scale(scaleFactor);

        for (var command = 0; command < commandCount; command++)
        {
            var opcode = (WebCanvasGraphicsOpcode)reader.ReadByte();
            // A fresh paint is built from the current state before each command and disposed at
            // the end of the iteration, so a state change affects only later commands.
            using var paint = CreatePaint();
            switch (opcode)
            {
                case WebCanvasGraphicsOpcode.Clear:
                    // The matrix is reset inside a save so the fill covers the whole bitmap
                    // regardless of transforms; the clip still applies. Src blend replaces pixels,
                    // alpha included, instead of blending over them.
                    canvas.Save();
                    canvas.ResetMatrix();
                    canvas.DrawColor(ToColour(reader.ReadUInt32()),
                        SKBlendMode.Src);
                    canvas.Restore();
                    break;
                case WebCanvasGraphicsOpcode.SetDrawingColour:
                    colour = ToColour(reader.ReadUInt32());
                    break;
                case WebCanvasGraphicsOpcode.SetPenSize:
                    penSize = reader.ReadSingle();
                    break;
                case WebCanvasGraphicsOpcode.SetOpacity:
                    opacity = reader.ReadSingle();
                    break;
                case WebCanvasGraphicsOpcode.SetAntiAlias:
                    antiAlias = reader.ReadByte() != 0;
                    break;
                case WebCanvasGraphicsOpcode.SetLineCap:
                    lineCap = (SKStrokeCap)reader.ReadByte();
                    break;
                case WebCanvasGraphicsOpcode.SetLineJoin:
                    lineJoin = (SKStrokeJoin)reader.ReadByte();
                    break;
                case WebCanvasGraphicsOpcode.SetFontName:
                    fontName = textTable[reader.ReadUInt16()];
                    break;
                case WebCanvasGraphicsOpcode.SetFontSize:
                    fontSize = reader.ReadSingle();
                    break;
                case WebCanvasGraphicsOpcode.SetBold:
                    bold = reader.ReadByte() != 0;
                    break;
                case WebCanvasGraphicsOpcode.SetItalic:
                    italic = reader.ReadByte() != 0;
                    break;
                case WebCanvasGraphicsOpcode.SetTextAlignment:
                    textAlignment = reader.ReadByte();
                    break;
                case WebCanvasGraphicsOpcode.SetVerticalTextAlignment:
                    verticalAlignment = reader.ReadByte();
                    break;
                case WebCanvasGraphicsOpcode.SetShadowColour:
                    shadowColour = ToColour(reader.ReadUInt32());
                    break;
                case WebCanvasGraphicsOpcode.SetShadowOffset:
                    shadowX = reader.ReadSingle();
                    shadowY = reader.ReadSingle();
                    break;
                case WebCanvasGraphicsOpcode.SetShadowBlur:
                    shadowBlur = reader.ReadSingle();
                    break;
                case WebCanvasGraphicsOpcode.SetLineDash:
                    // The count byte allows up to 255 dash intervals; a count of zero clears
                    // dashing, because CreatePaint adds a dash effect only when the array is
                    // non-empty.
                    dash = new float[reader.ReadByte()];
                    for (var i = 0; i < dash.Length; i++) dash[i] = reader.ReadSingle();
                    break;
                case WebCanvasGraphicsOpcode.SetLineDashOffset:
                    dashOffset = reader.ReadSingle();
                    break;
                case WebCanvasGraphicsOpcode.SetUnderline:
                    underline = reader.ReadByte() != 0;
                    break;
                case WebCanvasGraphicsOpcode.SetStrikethrough:
                    strike = reader.ReadByte() != 0;
                    break;
                case WebCanvasGraphicsOpcode.SetCharacterSpacing:
                    spacing = reader.ReadSingle();
                    break;
                // The drawing-state snapshot and the canvas save are paired so that RestoreState
                // rolls back matrix, clip and drawing state together.
                case WebCanvasGraphicsOpcode.SaveState:
                    stack.Push(ReadState());
                    canvas.Save();
                    break;
                case WebCanvasGraphicsOpcode.RestoreState:
                    RestoreState(stack.Pop());
                    canvas.Restore();
                    break;
                case WebCanvasGraphicsOpcode.Translate:
                    canvas.Translate(reader.ReadSingle(), reader.ReadSingle());
                    break;
                case WebCanvasGraphicsOpcode.Rotate:
                    canvas.RotateRadians(reader.ReadSingle());
                    break;
                case WebCanvasGraphicsOpcode.Scale:
                    canvas.Scale(reader.ReadSingle(), reader.ReadSingle());
                    break;
                // Clips are intersected with the existing clip without anti-aliasing and can only
                // be widened again by a RestoreState.
                case WebCanvasGraphicsOpcode.ClipRectangle:
                    canvas.ClipRect(ReadRect(), SKClipOperation.Intersect, false);
                    break;
                // Clear blend mode sets the covered pixels to transparent; colour and opacity have
                // no visible effect here.
                case WebCanvasGraphicsOpcode.ClearRectangle:
                    paint.BlendMode = SKBlendMode.Clear;
                    paint.Style = SKPaintStyle.Fill;
                    canvas.DrawRect(ReadRect(), paint);
                    break;
                case WebCanvasGraphicsOpcode.DrawLine:
                    paint.Style = SKPaintStyle.Stroke;
                    canvas.DrawLine(reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle(), paint);
                    break;
                case WebCanvasGraphicsOpcode.DrawRectangle:
                case WebCanvasGraphicsOpcode.FillRectangle:
                    paint.Style = opcode == WebCanvasGraphicsOpcode.FillRectangle
                        ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
                    canvas.DrawRect(ReadRect(), paint);
                    break;
                // The stroke is pulled inward by half the pen so it lies entirely inside the given
                // rectangle.
                case WebCanvasGraphicsOpcode.DrawInsetRectangle:
                    paint.Style = SKPaintStyle.Stroke;
                    PaintRect(ReadRect(), paint, false, 0);
                    break;
                case WebCanvasGraphicsOpcode.DrawRoundRectangle:
                case WebCanvasGraphicsOpcode.FillRoundRectangle:
                {
                    var r = ReadRect();
                    var radius = reader.ReadSingle();
                    paint.Style = opcode == WebCanvasGraphicsOpcode.FillRoundRectangle
                        ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
                    canvas.DrawRoundRect(r, radius, radius, paint);
                    break;
                }
                // The corner radius shrinks by the same half-pen inset so the inner corners follow
                // the outer ones; see PaintRect.
                case WebCanvasGraphicsOpcode.DrawInsetRoundRectangle:
                {
                    var r = ReadRect();
                    var radius = reader.ReadSingle();
                    paint.Style = SKPaintStyle.Stroke;
                    PaintRect(r, paint, true, radius);
                    break;
                }
                case WebCanvasGraphicsOpcode.DrawOval:
                case WebCanvasGraphicsOpcode.FillOval:
                    paint.Style = opcode == WebCanvasGraphicsOpcode.FillOval
                        ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
                    canvas.DrawOval(ReadRect(), paint);
                    break;
                case WebCanvasGraphicsOpcode.DrawInsetOval:
                    paint.Style = SKPaintStyle.Stroke;
                    PaintOval(ReadRect(), paint);
                    break;
                case WebCanvasGraphicsOpcode.DrawCircle:
                case WebCanvasGraphicsOpcode.FillCircle:
                {
                    var x = reader.ReadSingle();
                    var y = reader.ReadSingle();
                    var radius = reader.ReadSingle();
                    paint.Style = opcode == WebCanvasGraphicsOpcode.FillCircle
                        ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
                    canvas.DrawCircle(x, y, radius, paint);
                    break;
                }
                case WebCanvasGraphicsOpcode.DrawInsetCircle:
                {
                    var x = reader.ReadSingle();
                    var y = reader.ReadSingle();
                    // With a 2-unit pen and radius 10, the stroke is centred on radius 9, so its
                    // outer edge reaches 10; if the result is not positive, nothing is drawn.
                    var radius = reader.ReadSingle() - penSize / 2;
                    paint.Style = SKPaintStyle.Stroke;
                    if (radius > 0) canvas.DrawCircle(x, y, radius, paint);
                    break;
                }
                // The fifth operand is used as an end angle: the sweep passed to Skia is its
                // difference from the start, and both are converted from radians to degrees.
                case WebCanvasGraphicsOpcode.DrawArc:
                case WebCanvasGraphicsOpcode.FillArc:
                {
                    var x = reader.ReadSingle();
                    var y = reader.ReadSingle();
                    var radius = reader.ReadSingle();
                    var start = reader.ReadSingle();
                    var sweep = reader.ReadSingle();
                    using var path = new SKPath();
                    // Fill arcs start at the centre and close back to it, which gives a pie wedge;
                    // stroke arcs draw only the curve, because the empty path starts at the arc
                    // itself.
                    if (opcode == WebCanvasGraphicsOpcode.FillArc)
                        path.MoveTo(x, y);
                    path.ArcTo(new SKRect(x - radius, y - radius, x + radius, y + radius),
                        RadiansToDegrees(start), RadiansToDegrees(sweep - start), false);
                    if (opcode == WebCanvasGraphicsOpcode.FillArc) path.Close();
                    paint.Style = opcode == WebCanvasGraphicsOpcode.FillArc
                        ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
                    canvas.DrawPath(path, paint);
                    break;
                }
                // Unlike DrawArc, the last operand is used as the sweep directly, and the arc
                // follows the ellipse inscribed in the rectangle.
                case WebCanvasGraphicsOpcode.DrawEllipseArc:
                case WebCanvasGraphicsOpcode.FillEllipseArc:
                {
                    var r = ReadRect();
                    var start = reader.ReadSingle();
                    var sweep = reader.ReadSingle();
                    using var path = new SKPath();
                    if (opcode == WebCanvasGraphicsOpcode.FillEllipseArc)
                        path.MoveTo(r.MidX, r.MidY);
                    path.ArcTo(r, RadiansToDegrees(start), RadiansToDegrees(sweep), false);
                    if (opcode == WebCanvasGraphicsOpcode.FillEllipseArc) path.Close();
                    paint.Style = opcode == WebCanvasGraphicsOpcode.FillEllipseArc
                        ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
                    canvas.DrawPath(path, paint);
                    break;
                }
                // FillPolygon and DrawPolygon share the same path; only the paint style differs.
                case WebCanvasGraphicsOpcode.FillPolygon:
                case WebCanvasGraphicsOpcode.DrawPolygon:
                {
                    using var polygon = ReadPolygon();
                    paint.Style = opcode == WebCanvasGraphicsOpcode.DrawPolygon
                        ? SKPaintStyle.Stroke : SKPaintStyle.Fill;
                    canvas.DrawPath(polygon, paint);
                    break;
                }
                // A clip path reads its commands just like a drawn one, but it intersects the clip
                // and ignores the paint.
                case WebCanvasGraphicsOpcode.DrawPath:
                case WebCanvasGraphicsOpcode.FillPath:
                case WebCanvasGraphicsOpcode.ClipPath:
                {
                    using var path = ReadPath();
                    if (opcode == WebCanvasGraphicsOpcode.ClipPath)
                    {
                        canvas.ClipPath(path, SKClipOperation.Intersect, false);
                        break;
                    }
                    paint.Style = opcode == WebCanvasGraphicsOpcode.DrawPath
                        ? SKPaintStyle.Stroke : SKPaintStyle.Fill;
                    canvas.DrawPath(path, paint);
                    break;
                }
                // The three text opcodes differ only in the operands they read: a point, then a
                // wrap width, then a bounding height; zero means no wrapping or no vertical box.
                case WebCanvasGraphicsOpcode.DrawText:
                    DrawText(textTable[reader.ReadUInt16()], reader.ReadSingle(),
                        reader.ReadSingle(), 0, 0, paint);
                    break;
                case WebCanvasGraphicsOpcode.DrawTextWrapped:
                    DrawText(textTable[reader.ReadUInt16()], reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle(), 0, paint);
                    break;
                case WebCanvasGraphicsOpcode.DrawTextInRectangle:
                    DrawText(textTable[reader.ReadUInt16()], reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), paint);
                    break;
                // Arguments are evaluated left to right, so the stream order is rectangle, start
                // colour, end colour, then an angle in radians that is converted to degrees.
                case WebCanvasGraphicsOpcode.FillLinearGradient:
                    FillRectGradient(ReadRect(), [
                        new WebCanvasGradientStop(0, reader.ReadUInt32()),
                        new WebCanvasGradientStop(1, reader.ReadUInt32())
                    ], reader.ReadSingle() * 180 / Math.PI, paint);
                    break;
                case WebCanvasGraphicsOpcode.FillLinearGradientDegrees:
                    FillRectGradient(ReadRect(), [
                        new WebCanvasGradientStop(0, reader.ReadUInt32()),
                        new WebCanvasGradientStop(1, reader.ReadUInt32())
                    ], reader.ReadSingle(), paint);
                    break;
                // The rectangle and angle come before the stop list here, so they are read into
                // locals first to keep the stream order.
                case WebCanvasGraphicsOpcode.FillLinearGradientStops:
                {
                    var r = ReadRect();
                    var angle = reader.ReadSingle();
                    FillRectGradient(r, ReadStops(), angle, paint);
                    break;
                }
                // The two colours are the stops at the centre (0) and at the radius (1).
                case WebCanvasGraphicsOpcode.FillRadialGradient:
                {
                    var x = reader.ReadSingle();
                    var y = reader.ReadSingle();
                    var radius = reader.ReadSingle();
                    FillRadialGradient(x, y, radius,
                        [
                            new WebCanvasGradientStop(0, reader.ReadUInt32()),
                            new WebCanvasGradientStop(1, reader.ReadUInt32())
                        ], paint);
                    break;
                }
                case WebCanvasGraphicsOpcode.FillRadialGradientStops:
                {
                    var x = reader.ReadSingle();
                    var y = reader.ReadSingle();
                    var radius = reader.ReadSingle();
                    FillRadialGradient(x, y, radius, ReadStops(), paint);
                    break;
                }
                // Draws the picture at its own pixel size; the command's paint is not passed, so
                // opacity, shadow and anti-alias settings do not apply.
                case WebCanvasGraphicsOpcode.DrawAsset:
                    DrawPicture(reader.ReadUInt16(),
                        reader.ReadSingle(), reader.ReadSingle(), null, null);
                    break;
                case WebCanvasGraphicsOpcode.DrawAssetInRectangle:
                {
                    var handle = reader.ReadUInt16();
                    var r = ReadRect();
                    DrawPicture(handle, r.Left, r.Top, r.Width, r.Height);
                    break;
                }
                // Stream order is handle, natural width, natural height, destination rectangle,
                // then source rectangle in natural units.
                case WebCanvasGraphicsOpcode.DrawPicture:
                    DrawPictureRect(reader.ReadUInt16(), reader.ReadSingle(),
                        reader.ReadSingle(), ReadRect(), ReadRect(), paint);
                    break;
                // An unknown opcode stops the replay, because its operand length cannot be known
                // and later reads would be misaligned.
                default:
                    throw new InvalidDataException($"Unsupported Canvas opcode {(byte)opcode}.");
            }
        }

        SKPaint CreatePaint()
        {
            // Opacity scales the colour's own alpha; alpha 200 at opacity 0.5 gives 100, and
            // results outside 0 to 255 are clamped, so opacity 2 gives 255 at most.
            var alpha = (byte)Math.Clamp((int)Math.Round(colour.Alpha * opacity), 0, 255);
            var paint = new SKPaint
            {
                Color = colour.WithAlpha(alpha),
                StrokeWidth = penSize,
                IsAntialias = antiAlias,
                StrokeCap = lineCap,
                StrokeJoin = lineJoin
            };
            if (dash.Length > 0) paint.PathEffect = SKPathEffect.CreateDash(dash, dashOffset);
            // A drop shadow is attached only when the shadow colour is visible and it has a blur
            // or an offset; the same blur is used for both axes.
            if (shadowColour.Alpha > 0 && (shadowBlur > 0 || shadowX != 0 || shadowY != 0))
                paint.ImageFilter = SKImageFilter.CreateDropShadow(
                    shadowX, shadowY, shadowBlur, shadowBlur, shadowColour);
            return paint;
        }

        // Rectangles are sent as left, top, width and height, not as right and bottom.
        SKRect ReadRect()
        {
            var left = reader.ReadSingle();
            var top = reader.ReadSingle();
            return SKRect.Create(left, top, reader.ReadSingle(), reader.ReadSingle());
        }

        // The first point starts the figure and each of the remaining count-1 points is joined by
        // a line; Close adds the closing edge.
        SKPath ReadPolygon()
        {
            var count = reader.ReadUInt16();
            var path = new SKPath();
            path.MoveTo(reader.ReadSingle(), reader.ReadSingle());
            for (var i = 1; i < count; i++) path.LineTo(reader.ReadSingle(), reader.ReadSingle());
            path.Close();
            return path;
        }

        // Each path command is a kind byte followed by its operands; the count is an Int32, unlike
        // the UInt16 counts used elsewhere.
        SKPath ReadPath()
        {
            var count = reader.ReadInt32();
            var path = new SKPath();
            for (var i = 0; i < count; i++)
            {
                var kind = (WebCanvasPathCommandKind)reader.ReadByte();
                switch (kind)
                {
                    case WebCanvasPathCommandKind.MoveTo:
                        path.MoveTo(reader.ReadSingle(), reader.ReadSingle());
                        break;
                    case WebCanvasPathCommandKind.LineTo:
                        path.LineTo(reader.ReadSingle(), reader.ReadSingle());
                        break;
                    case WebCanvasPathCommandKind.CubicTo:
                        path.CubicTo(reader.ReadSingle(), reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle());
                        break;
                    case WebCanvasPathCommandKind.QuadraticTo:
                        path.QuadTo(reader.ReadSingle(), reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle());
                        break;
                    case WebCanvasPathCommandKind.Arc:
                    {
                        var cx = reader.ReadSingle();
                        var cy = reader.ReadSingle();
                        var radius = reader.ReadSingle();
                        var start = reader.ReadSingle();
                        var end = reader.ReadSingle();
                        var antiClockwise = reader.ReadByte() != 0;
                        // Forces the sweep to match the requested direction. For start 0 and end
                        // π/2 anticlockwise, the sweep becomes π/2 − 2π = −3π/2. For start π and
                        // end 0 clockwise, −π becomes π.
                        var sweep = end - start;
                        if (antiClockwise && sweep > 0) sweep -= 2f * MathF.PI;
                        if (!antiClockwise && sweep < 0) sweep += 2f * MathF.PI;
                        path.ArcTo(new SKRect(cx - radius, cy - radius, cx + radius, cy + radius),
                            RadiansToDegrees(start), RadiansToDegrees(sweep), false);
                        break;
                    }
                    case WebCanvasPathCommandKind.Close:
                        path.Close();
                        break;
                }
            }
            return path;
        }

        // Each stop is an offset float followed by a packed colour; the colours are converted
        // later by ToColour.
        WebCanvasGradientStop[] ReadStops()
        {
            var count = reader.ReadUInt16();
            var stops = new WebCanvasGradientStop[count];
            for (var i = 0; i < count; i++)
                stops[i] = new WebCanvasGradientStop(reader.ReadSingle(), reader.ReadUInt32());
            return stops;
        }

        // The dash array is copied so the snapshot holds its own copy of the intervals.
        State ReadState() => new(colour, penSize, opacity, antiAlias, lineCap,
            lineJoin, fontName, fontSize, bold, italic, textAlignment, verticalAlignment,
            underline, strike, spacing, shadowColour, shadowX, shadowY, shadowBlur,
            dash.ToArray(), dashOffset);

        // Restores every drawing field from the snapshot; the dash is copied again so the live
        // array and the stored one are never shared.
        void RestoreState(State state)
        {
            colour = state.Colour;
            penSize = state.PenSize;
            opacity = state.Opacity;
            antiAlias = state.AntiAlias;
            lineCap = state.LineCap;
            lineJoin = state.LineJoin;
            fontName = state.FontName;
            fontSize = state.FontSize;
            bold = state.Bold;
            italic = state.Italic;
            textAlignment = state.TextAlignment;
            verticalAlignment = state.VerticalAlignment;
            underline = state.Underline;
            strike = state.Strike;
            spacing = state.Spacing;
            shadowColour = state.ShadowColour;
            shadowX = state.ShadowX;
            shadowY = state.ShadowY;
            shadowBlur = state.ShadowBlur;
            dash = state.Dash.ToArray();
            dashOffset = state.DashOffset;
        }

        // For a 10 by 10 rectangle and a 4-unit pen, the inset of 2 leaves a 6 by 6 path whose
        // stroke's outer edge meets the original bounds. When the pen is as wide as the rectangle,
        // nothing is drawn.
        void PaintRect(SKRect rect, SKPaint paint, bool rounded, float radius)
        {
            var inset = paint.StrokeWidth / 2;
            rect.Inflate(-inset, -inset);
            if (rect.Width <= 0 || rect.Height <= 0) return;
            if (rounded)
            {
                canvas.DrawRoundRect(rect, Math.Max(0f, radius - inset),
                    Math.Max(0f, radius - inset), paint);
                return;
            }
            canvas.DrawRect(rect, paint);
        }

        // Same half-pen inset as PaintRect, applied to the bounds of the ellipse.
        void PaintOval(SKRect rect, SKPaint paint)
        {
            var inset = paint.StrokeWidth / 2;
            rect.Inflate(-inset, -inset);
            if (rect.Width > 0 && rect.Height > 0) canvas.DrawOval(rect, paint);
        }

        // The gradient line runs through the rectangle's centre along the angle, and each end is
        // scaled by the rectangle's size. At 0 degrees it goes from left-middle to right-middle;
        // at 90 degrees, with y pointing down, from top-middle to bottom-middle.
        void FillRectGradient(SKRect rect, IReadOnlyList<WebCanvasGradientStop> stops,
            double degrees, SKPaint paint)
        {
            var radians = (float)(degrees * Math.PI / 180);
            var dx = MathF.Cos(radians) / 2;
            var dy = MathF.Sin(radians) / 2;
            var colours = stops.Select(s => ToColour(s.Colour)).ToArray();
            var offsets = stops.Select(s => (float)s.Offset).ToArray();
            paint.Style = SKPaintStyle.Fill;
            // Clamp extends the first and last colours beyond the ends, so the corners of an
            // angled gradient are still filled.
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(rect.Left + rect.Width * (0.5f - dx), rect.Top + rect.Height * (0.5f - dy)),
                new SKPoint(rect.Left + rect.Width * (0.5f + dx), rect.Top + rect.Height * (0.5f + dy)),
                colours, offsets, SKShaderTileMode.Clamp);
            canvas.DrawRect(rect, paint);
        }

        // Only the disc of the given radius is painted; the outermost colour does not spill beyond
        // it.
        void FillRadialGradient(float x, float y, float radius,
            IReadOnlyList<WebCanvasGradientStop> stops, SKPaint paint)
        {
            paint.Style = SKPaintStyle.Fill;
            paint.Shader = SKShader.CreateRadialGradient(new SKPoint(x, y), radius,
                stops.Select(s => ToColour(s.Colour)).ToArray(),
                stops.Select(s => (float)s.Offset).ToArray(), SKShaderTileMode.Clamp);
            canvas.DrawCircle(x, y, radius, paint);
        }

        // When both sizes are given, the picture is stretched to that rectangle; otherwise it is
        // drawn at its bitmap's pixel size.
        void DrawPicture(int handle, float x, float y, float? width, float? height)
        {
            var picture = _resolvePicture(handle)
                ?? throw new InvalidDataException("Canvas image resource is unavailable.");
            if (width.HasValue && height.HasValue)
            {
                canvas.DrawBitmap(picture, SKRect.Create(x, y, width.Value, height.Value));
                return;
            }
            canvas.DrawBitmap(picture, x, y);
        }

        // The source rectangle is scaled from natural units to bitmap pixels. A natural width of
        // 100 on a 200-pixel bitmap gives scaleX 2, so a source left of 10 samples from pixel 20.
        void DrawPictureRect(int handle, float naturalWidth, float naturalHeight,
            SKRect destination, SKRect source, SKPaint paint)
        {
            var picture = _resolvePicture(handle)
                ?? throw new InvalidDataException("Canvas Picture resource is unavailable.");
            var scaleX = picture.Width / naturalWidth;
            var scaleY = picture.Height / naturalHeight;
            var scaledSource = new SKRect(source.Left * scaleX, source.Top * scaleY,
                source.Right * scaleX, source.Bottom * scaleY);
            canvas.DrawBitmap(picture, scaledSource, destination, paint);
        }

        // The typeface and font are built per call from the current font state and disposed
        // afterwards.
        void DrawText(string text, float x, float y, float wrapWidth, float boundingHeight,
            SKPaint paint)
        {
            using var typeface = SKTypeface.FromFamilyName(fontName,
                bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal,
                italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            using var font = new SKFont(typeface, fontSize) { Subpixel = true };
            var lines = Wrap(text, font, wrapWidth, spacing);
            var metrics = font.Metrics;
            // Lines are spaced at least 1.2 times the font size, or by the font's own metrics if
            // those are taller.
            var lineHeight = Math.Max(fontSize * 1.2f,
                metrics.Descent - metrics.Ascent + metrics.Leading);
            var totalHeight = lines.Count * lineHeight;
            var top = y;
            // Vertical alignment applies only inside a bounding height: 1 centres the block and 2
            // aligns it to the bottom. For example, a height of 100 with two 20-unit lines moves
            // the top down by 30 when centred.
            if (boundingHeight > 0 && verticalAlignment == 1)
                top += (boundingHeight - totalHeight) / 2;
            else if (boundingHeight > 0 && verticalAlignment == 2)
                top += boundingHeight - totalHeight;

            foreach (var line in lines)
            {
                // Spacing is added once between each pair of runes, so "abc" with spacing 2 is 4
                // units wider than its measured width.
                var lineWidth = font.MeasureText(line) +
                    Math.Max(0, line.EnumerateRunes().Count() - 1) * spacing;
                // Alignment 1 centres each line on x and 2 ends it at x; any other value starts
                // the line at x.
                var left = textAlignment == 1 ? x - lineWidth / 2
                    : textAlignment == 2 ? x - lineWidth : x;
                // Skia's ascent is negative, so subtracting it puts the baseline below the line's
                // top.
                var baseline = top - metrics.Ascent;
                // With spacing, each rune is drawn on its own and the pen advances by its measured
                // width plus the spacing, because Skia's DrawText has no letter spacing of its
                // own.
                if (spacing == 0)
                {
                    canvas.DrawText(line, left, baseline, font, paint);
                }
                else
                {
                    var penX = left;
                    foreach (var rune in line.EnumerateRunes())
                    {
                        var glyph = rune.ToString();
                        canvas.DrawText(glyph, penX, baseline, font, paint);
                        penX += font.MeasureText(glyph) + spacing;
                    }
                }
                // Decorations use the text paint, so their thickness comes from the pen size; the
                // underline sits 0.1 em below the baseline and the strikethrough 0.3 em above it.
                if (underline)
                    canvas.DrawLine(left, baseline + fontSize * 0.1f,
                        left + lineWidth, baseline + fontSize * 0.1f, paint);
                if (strike)
                    canvas.DrawLine(left, baseline - fontSize * 0.3f,
                        left + lineWidth, baseline - fontSize * 0.3f, paint);
                top += lineHeight;
            }
        }
    }

    /// <summary>
    /// Returns one entry per line to draw; explicit line breaks of any style always start a new
    /// line.
    /// </summary>
    private static List<string> Wrap(string text, SKFont font, float width, float spacing)
    {
        var output = new List<string>();
        var paragraphs = text.ReplaceLineEndings("\n").Split('\n');
        foreach (var paragraph in paragraphs)
        {
            // A width of zero or less turns wrapping off, so each paragraph stays a single line.
            if (width <= 0)
            {
                output.Add(paragraph);
                continue;
            }
            var line = "";
            foreach (var rune in paragraph.EnumerateRunes())
            {
                var candidate = line + rune;
                var measured = font.MeasureText(candidate) +
                    Math.Max(0, candidate.EnumerateRunes().Count() - 1) * spacing;
                // Greedy rune-by-rune breaking with no word boundaries: a rune goes to the next
                // line once the line would exceed the width. A single rune wider than the limit
                // still gets a line of its own, because a line is never left empty.
                if (line.Length > 0 && measured > width)
                {
                    output.Add(line);
                    line = rune.ToString();
                }
                else
                {
                    line = candidate;
                }
            }
            output.Add(line);
        }
        return output.Count == 0 ? [""] : output;
    }

    /// <summary>
    /// Skia arc APIs take degrees, while the frame stores angles in radians.
    /// </summary>
    private static float RadiansToDegrees(float radians) => radians * 180f / MathF.PI;

    /// <summary>
    /// Unpacks a 32-bit ARGB value: the top byte is alpha, followed by red, green and blue. For
    /// example, 0x80FF0000 becomes red 255 with alpha 128.
    /// </summary>
    private static SKColor ToColour(uint value) => new(
        (byte)(value >> 16), (byte)(value >> 8), (byte)value, (byte)(value >> 24));

    /// <summary>
    /// A snapshot of every drawing setting that SaveState records and RestoreState reapplies; the
    /// canvas matrix and clip are saved separately by the canvas itself.
    /// </summary>
    private sealed record State(SKColor Colour, float PenSize, float Opacity,
        bool AntiAlias, SKStrokeCap LineCap, SKStrokeJoin LineJoin, string FontName,
        float FontSize, bool Bold, bool Italic, int TextAlignment,
        int VerticalAlignment, bool Underline, bool Strike, float Spacing,
        SKColor ShadowColour, float ShadowX, float ShadowY, float ShadowBlur,
        float[] Dash, float DashOffset);
}
