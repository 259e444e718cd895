/*
 * Declares to the compiler the members of the built-in Graphics and GraphicsPath types. One
 * private method takes a BuiltInTypeRegistry and makes a series of RegisterProperty and
 * RegisterMethod calls. Each call names the owning type and the member, gives its TypeSymbol
 * types, and ends with a one-line description. Graphics gets drawing-colour, stroke, font, text
 * and shadow settings, along with shape, text, picture and gradient drawing, transforms, saved
 * state and clipping, while GraphicsPath gets path building and hit testing. Several method names
 * are registered more than once with different parameter lists, which gives those methods
 * overloads.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Everything this method adds goes through r, and it returns nothing. Every RegisterProperty
    /// call here passes the same two flags, true then false, after the type. Every RegisterMethod
    /// call passes false after the return type. A new member written in the same pattern carries
    /// the same values.
    /// </summary>
    private static void RegisterPictureGraphicsMembers(BuiltInTypeRegistry r)
    {
        // Colour used by the Draw and Fill calls that take no colour argument. Clear and the
        // gradient fills take their colours as parameters instead.
        r.RegisterProperty("Graphics", "DrawingColour", TypeSymbol.Colour, true, false,
            "The current drawing colour.");

        // Per the description, outlines stay inside their bounds. With PenSize 4, DrawRectangle(0,
        // 0, 100, 50) keeps the whole 4-pixel stroke within x 0 to 100 and y 0 to 50 rather than
        // letting half of it spill outside.
        r.RegisterProperty("Graphics", "PenSize", TypeSymbol.Double, true, false,
            "The stroke width in pixels. Bounded outline methods draw the full stroke inside the supplied bounds. Default 1.0.");

        // Typed Double with a documented range of 0.0 to 1.0. For example, 0.5 draws at half
        // strength.
        r.RegisterProperty("Graphics", "Opacity", TypeSymbol.Double, true, false,
            "Drawing opacity from 0.0 (transparent) to 1.0 (opaque). Default 1.0.");

        r.RegisterProperty("Graphics", "AntiAlias", TypeSymbol.Boolean, true, false,
            "Whether anti-aliasing is enabled. Default True.");

        // LineCap and LineJoin are plain Integers whose codes live only in the description text,
        // unlike LineDash and TextAlignment, which have their own TypeSymbols. The value 1 means
        // Round for both.
        r.RegisterProperty("Graphics", "LineCap", TypeSymbol.Integer, true, false,
            "Line cap style: 0=Butt, 1=Round, 2=Square.");

        r.RegisterProperty("Graphics", "LineJoin", TypeSymbol.Integer, true, false,
            "Line join style: 0=Miter, 1=Round, 2=Bevel.");

        r.RegisterProperty("Graphics", "FontName", TypeSymbol.String, true, false,
            "The font family name.");

        // The "greater than zero" rule is stated only in the description; this registration
        // records the type as Double and nothing more.
        r.RegisterProperty("Graphics", "FontSize", TypeSymbol.Double, true, false,
            "The font size in pixels. Must be greater than zero. Default 12.0.");

        r.RegisterProperty("Graphics", "Bold", TypeSymbol.Boolean, true, false,
            "Whether text is drawn bold.");

        r.RegisterProperty("Graphics", "Italic", TypeSymbol.Boolean, true, false,
            "Whether text is drawn italic.");

        // Canvas size is given in logical points, while PenSize, FontSize and the shadow settings
        // are described in pixels.
        r.RegisterProperty("Graphics", "Width", TypeSymbol.Double, true, false,
            "Read-only. The width of the canvas in logical points.");

        r.RegisterProperty("Graphics", "Height", TypeSymbol.Double, true, false,
            "Read-only. The height of the canvas in logical points.");

        // Ascent only. TextHeight, registered further down, also counts descent and line spacing.
        r.RegisterProperty("Graphics", "FontAscent", TypeSymbol.Double, true, false,
            "Read-only. The ascent of the current font in pixels.");

        // Every coordinate parameter in this file is Double, so a script can pass fractional
        // positions such as 10.5 directly.
        r.RegisterMethod("Graphics", "DrawLine", [
            Param("x1", TypeSymbol.Double), Param("y1",
            TypeSymbol.Double), Param("x2", TypeSymbol.Double),
            Param("y2", TypeSymbol.Double)
        ], TypeSymbol.Void, false, "Draws a line between two points.");

        // Same four parameters as FillRectangle. The outline variant differs only in keeping its
        // stroke inside the box, as PenSize describes.
        r.RegisterMethod("Graphics", "DrawRectangle",
        [
            Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double), Param("height",
             TypeSymbol.Double)
        ], TypeSymbol.Void, false, "Draws the outline of a rectangle inside the supplied bounds.");

        r.RegisterMethod("Graphics", "FillRectangle", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("width", TypeSymbol.Double),
             Param("height", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Fills a rectangle with the current colour.");

        r.RegisterMethod("Graphics", "DrawRoundRectangle", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("width", TypeSymbol.Double), Param("height",
             TypeSymbol.Double), Param("cornerRadius",
             TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws the outline of a rounded rectangle inside the supplied bounds.");

        r.RegisterMethod("Graphics", "FillRoundRectangle", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("width",
             TypeSymbol.Double), Param("height", TypeSymbol.Double),
             Param("cornerRadius", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Fills a rounded rectangle.");

        r.RegisterMethod("Graphics", "DrawOval", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("width",
             TypeSymbol.Double), Param("height", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws the outline of an oval inside the supplied bounding box.");

        r.RegisterMethod("Graphics", "FillOval", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("width", TypeSymbol.Double), Param("height",
             TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Fills an oval.");

        // Unlike DrawOval, the point here is the centre. A circle at (50, 50) with radius 10
        // covers the same box as DrawOval(40, 40, 20, 20).
        r.RegisterMethod("Graphics", "DrawCircle", [
             Param("x", TypeSymbol.Double), Param("y",
             TypeSymbol.Double), Param("radius", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws the outline of a circle centred at (x, y), inside the supplied radius.");

        r.RegisterMethod("Graphics", "FillCircle", [
             Param("x", TypeSymbol.Double), Param("y",
             TypeSymbol.Double), Param("radius", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Fills a circle.");

        // Both take a GraphicsPath built with the GraphicsPath members registered at the end of
        // this method: Constructor, then MoveToPoint, lines, arcs and curves.
        r.RegisterMethod("Graphics", "DrawPath", [
            Param("path", TypeSymbol.GraphicsPath)
        ], TypeSymbol.Void, false, "Draws the outline of a path.");

        r.RegisterMethod("Graphics", "FillPath", [
            Param("path", TypeSymbol.GraphicsPath)],
            TypeSymbol.Void, false, "Fills a path.");

        r.RegisterMethod("Graphics", "DrawText", [
             Param("text", TypeSymbol.String), Param("x", TypeSymbol.Double),
             Param("y", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws text at the specified position.");

        // Leading and trailing spaces count toward the result, so " a " measures wider than "a" in
        // the same font.
        r.RegisterMethod("Graphics", "TextWidth",
        [
            Param("text", TypeSymbol.String)
        ], TypeSymbol.Double, false, "Returns the advance width of the complete text in the current font, including leading and trailing whitespace.");

        // Uses the same wrapWidth idea as the four- and five-argument DrawText overloads. The
        // result is layout height, so a single short word still returns a full line's ascent,
        // descent and spacing.
        r.RegisterMethod("Graphics", "TextHeight", [
             Param("text", TypeSymbol.String),
             Param("wrapWidth", TypeSymbol.Double)
         ], TypeSymbol.Double, false, "Returns the line-layout height of the text when wrapped to the given width, including font ascent, descent, and line spacing rather than only visible glyph bounds.");

        // Translate, Rotate and Scale change the coordinate system for later drawing. SaveState
        // and RestoreState, below, can undo them, because the saved state includes transforms.
        r.RegisterMethod("Graphics", "Translate", [
             Param("dx", TypeSymbol.Double), Param("dy",
             TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Translates the coordinate origin.");

        // Angles are radians throughout this file. A quarter turn is about 1.5708 (pi / 2).
        r.RegisterMethod("Graphics", "Rotate",
        [
            Param("radians", TypeSymbol.Double)
        ], TypeSymbol.Void, false, "Rotates the coordinate system.");

        // Second Rotate overload. The three-parameter form adds a pivot, so Rotate(1.5708, 50, 50)
        // turns about (50, 50) instead of the origin. The two overloads differ by parameter count.
        r.RegisterMethod(
            "Graphics", "Rotate", [
                Param("radians", TypeSymbol.Double),
                Param("originX", TypeSymbol.Double),
                Param("originY", TypeSymbol.Double)
            ], TypeSymbol.Void, false, "Rotates the coordinate system around a point.");

        r.RegisterMethod("Graphics", "Scale", [
             Param("sx", TypeSymbol.Double),
             Param("sy", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Scales the coordinate system.");

        // SaveState and RestoreState work as a stack pair. Each RestoreState returns to the state
        // from the most recent unmatched SaveState, including colour, transforms and clips.
        r.RegisterMethod("Graphics", "SaveState",
        [], TypeSymbol.Void, false, "Saves the current graphics state (colour, transforms, clips) onto a stack.");

        r.RegisterMethod("Graphics", "RestoreState",
        [], TypeSymbol.Void, false, "Restores the most recently saved graphics state.");

        // The description does not say clips can be removed directly. Wrapping Clip or ClipToPath
        // between SaveState and RestoreState brings back the earlier region, since clips are part
        // of the saved state.
        r.RegisterMethod("Graphics", "Clip",
        [
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double)
        ], TypeSymbol.Void, false, "Clips drawing to a rectangle.");

        r.RegisterMethod("Graphics", "ClipToPath", [
             Param("path", TypeSymbol.GraphicsPath)],
            TypeSymbol.Void, false, "Clips drawing to an arbitrary path.");

        r.RegisterMethod("Graphics", "ClearRectangle", [
             Param("x", TypeSymbol.Double),
             Param("y", TypeSymbol.Double),
             Param("width", TypeSymbol.Double),
             Param("height", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Clears a rectangular region to the background.");

        // Clear covers the whole surface with the colour passed in. ClearRectangle instead resets
        // only a region, to the background.
        r.RegisterMethod(
            "Graphics", "Clear",
            [
                Param("colour", TypeSymbol.Colour)
            ],
            TypeSymbol.Void, false, "Fills the entire surface with the colour.");

        // First of four DrawPicture overloads, taking 3, 5, 7 and 9 parameters. Each one adds
        // parameters to the end of the previous list.
        r.RegisterMethod("Graphics", "DrawPicture", [
             Param("picture", TypeSymbol.Picture),
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws a picture at its natural size at the specified position.");

        // Five parameters: the picture is scaled into destWidth by destHeight at (x, y).
        r.RegisterMethod("Graphics", "DrawPicture", [
             Param("picture", TypeSymbol.Picture),
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("destWidth", TypeSymbol.Double), Param("destHeight", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws a picture scaled to the specified destination size.");

        // Seven parameters: adds a source origin (sourceX, sourceY) inside the picture, with no
        // source size.
        r.RegisterMethod("Graphics", "DrawPicture", [
             Param("picture",
             TypeSymbol.Picture), Param("x", TypeSymbol.Double),
             Param("y", TypeSymbol.Double), Param("destWidth",
             TypeSymbol.Double), Param("destHeight", TypeSymbol.Double),
             Param("sourceX", TypeSymbol.Double),
             Param("sourceY", TypeSymbol.Double)
         ], TypeSymbol.Void,
         false, "Draws a region of a picture at the specified position.");

        // Nine parameters: a full source rectangle mapped into the destination rectangle. For
        // example, source 0, 0, 50, 50 drawn into 100 by 100 doubles that region.
        r.RegisterMethod("Graphics", "DrawPicture", [
             Param("picture", TypeSymbol.Picture),
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("destWidth", TypeSymbol.Double),
             Param("destHeight",
             TypeSymbol.Double), Param("sourceX", TypeSymbol.Double),
             Param("sourceY", TypeSymbol.Double), Param("sourceWidth",
             TypeSymbol.Double), Param("sourceHeight", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws a source region of a picture into a destination rectangle.");

        // Has its own LineDash TypeSymbol with four named constants. SetLineDash, below, takes a
        // custom pattern instead of a constant.
        r.RegisterProperty("Graphics", "LineDash", TypeSymbol.LineDash, true, false,
            "Line dash style: use LineDash constants (Solid=0, Dashed=1, Dotted=2, DashDot=3).");

        r.RegisterProperty("Graphics", "LineDashOffset", TypeSymbol.Double, true, false,
            "Offset into the dash pattern. Useful for marching-ants animation.");

        // Lengths alternate dash then gap. Per the description, [6, 3] means 6 drawn, 3 skipped,
        // repeating. LineDashOffset shifts where that pattern starts.
        r.RegisterMethod("Graphics", "SetLineDash",
        [
            Param("pattern", TypeSymbol.ArrayOf(TypeSymbol.Double))
        ], TypeSymbol.Void, false, "Sets a custom dash pattern from an array of dash/gap lengths.");

        // TextAlignment is a shared TypeSymbol: horizontal Left, Centre and Right use codes 0, 1
        // and 2.
        r.RegisterProperty("Graphics", "TextAlignment", TypeSymbol.TextAlignment, true, false,
            "Horizontal text alignment: use TextAlignment constants (Left=0, Centre=1, Right=2).");

        // Uses the same TextAlignment type as the horizontal setting, with Top, Middle and Bottom
        // also at 0, 1 and 2. Only the five-argument DrawText reads it, because only that overload
        // supplies a boundingHeight.
        r.RegisterProperty("Graphics", "VerticalTextAlignment", TypeSymbol.TextAlignment, true, false,
            "Vertical text alignment within the boundingHeight supplied to the five-argument DrawText overload. Use TextAlignment constants (Top=0, Middle=1, Bottom=2).");

        r.RegisterProperty("Graphics", "Underline", TypeSymbol.Boolean, true, false,
            "Whether text is drawn with an underline. Default False.");

        r.RegisterProperty("Graphics", "Strikethrough", TypeSymbol.Boolean, true, false,
            "Whether text is drawn with a strikethrough. Default False.");

        r.RegisterProperty("Graphics", "CharacterSpacing", TypeSymbol.Double, true, false,
            "Extra spacing between characters in pixels. Default 0.0.");

        // ShadowColour works together with ShadowOffsetX, ShadowOffsetY and ShadowBlur. Setting
        // the colour to Colour.Transparent turns the shadow off; the offsets and blur need no
        // reset.
        r.RegisterProperty("Graphics", "ShadowColour", TypeSymbol.Colour, true, false,
            "Shadow colour. Set to Colour.Transparent to disable.");

        r.RegisterProperty("Graphics", "ShadowOffsetX", TypeSymbol.Double, true, false,
            "Horizontal shadow offset in pixels.");

        r.RegisterProperty("Graphics", "ShadowOffsetY", TypeSymbol.Double, true, false,
            "Vertical shadow offset in pixels.");

        r.RegisterProperty("Graphics", "ShadowBlur", TypeSymbol.Double, true, false,
            "Shadow blur radius in pixels. 0 = sharp shadow.");

        // Second DrawText overload, with four parameters. A wrapWidth of 0 or below behaves like
        // the three-argument form. For example, 200 breaks lines at 200 wide.
        r.RegisterMethod("Graphics", "DrawText", [
            Param("text", TypeSymbol.String),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("wrapWidth", TypeSymbol.Double)], TypeSymbol.Void,
            false, "Draws text wrapped to a positive width. A zero or negative width disables wrapping.");

        // Third DrawText overload, with five parameters. Wrapping still depends on wrapWidth being
        // positive, and boundingHeight is the space VerticalTextAlignment positions the text
        // within.
        r.RegisterMethod("Graphics", "DrawText", [
             Param("text", TypeSymbol.String),
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("wrapWidth", TypeSymbol.Double),
             Param("boundingHeight", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws text within a bounding height, wrapping only when wrapWidth is positive, and applies VerticalTextAlignment.");

        // Sweep is relative to the start angle. Start 0 with sweep 3.1416 traces half of the
        // ellipse inside the box.
        r.RegisterMethod("Graphics", "DrawArc", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double),
             Param("startAngle", TypeSymbol.Double), Param("sweepAngle", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Draws an arc within a bounding box. Angles in radians.");

        r.RegisterMethod("Graphics", "FillArc", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double),
             Param("startAngle", TypeSymbol.Double), Param("sweepAngle", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Fills an arc (pie slice) within a bounding box. Angles in radians.");

        // Points come as one flat array read in pairs. [0, 0, 10, 0, 5, 8] gives three vertices:
        // (0, 0), (10, 0) and (5, 8).
        r.RegisterMethod("Graphics", "DrawPolygon", [
             Param("points", TypeSymbol.ArrayOf(TypeSymbol.Double))],
            TypeSymbol.Void, false, "Draws a polygon outline from flat [x1,y1,x2,y2,...] coordinate pairs.");

        r.RegisterMethod("Graphics", "FillPolygon", [
             Param("points", TypeSymbol.ArrayOf(TypeSymbol.Double))],
            TypeSymbol.Void, false, "Fills a polygon from flat [x1,y1,x2,y2,...] coordinate pairs.");

        // First of three FillLinearGradient overloads, taking 6, 7 and 5 parameters. This one runs
        // horizontally from startColour to endColour.
        r.RegisterMethod("Graphics", "FillLinearGradient", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double),
             Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double),
             Param("startColour", TypeSymbol.Colour), Param("endColour", TypeSymbol.Colour)
         ], TypeSymbol.Void, false, "Fills a rectangle with a horizontal linear gradient between two colours.");

        // Adds an angle to the two-colour form. Angles elsewhere in this file are radians; this
        // description does not state the unit.
        r.RegisterMethod("Graphics", "FillLinearGradient", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double),
             Param("startColour", TypeSymbol.Colour), Param("endColour", TypeSymbol.Colour),
             Param("angle", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Fills a rectangle with an angled linear gradient between two colours.");

        // Stops mix offsets and colours in one array, which is why its element type is Object. For
        // example, [0.0, red, 1.0, blue] blends from red at the start to blue at the end.
        r.RegisterMethod("Graphics", "FillLinearGradient", [
             Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double),
             Param("stops", TypeSymbol.ArrayOf(TypeSymbol.Object))], TypeSymbol.Void,
            false, "Fills a rectangle with a multi-stop linear gradient. Stops: [offset, colour, ...].");

        // Two overloads, with 5 and 4 parameters. Both fill a circle described by a centre and
        // radius; the second takes stops in the same [offset, colour, ...] layout as the linear
        // form.
        r.RegisterMethod("Graphics", "FillRadialGradient", [
             Param("centerX", TypeSymbol.Double), Param("centerY", TypeSymbol.Double), Param("radius", TypeSymbol.Double),
             Param("centerColour", TypeSymbol.Colour), Param("edgeColour", TypeSymbol.Colour)
         ], TypeSymbol.Void, false, "Fills a circle with a radial gradient between two colours.");

        r.RegisterMethod("Graphics", "FillRadialGradient", [
             Param("centerX", TypeSymbol.Double), Param("centerY", TypeSymbol.Double), Param("radius", TypeSymbol.Double),
             Param("stops", TypeSymbol.ArrayOf(TypeSymbol.Object))], TypeSymbol.Void,
            false, "Fills a circle with a multi-stop radial gradient. Stops: [offset, colour, ...].");

        // Registered as a method named "Constructor" whose return type is GraphicsPath, with no
        // parameters. The path it returns starts empty.
        r.RegisterMethod("GraphicsPath", "Constructor",
        [], TypeSymbol.GraphicsPath, false, "Creates a new empty graphics path.");

        // Sets where the next line, arc or curve begins without adding any stroke. Starting a new
        // figure with MoveToPoint keeps it from being joined to the previous one.
        r.RegisterMethod("GraphicsPath", "MoveToPoint", [
             Param("x", TypeSymbol.Double),
             Param("y", TypeSymbol.Double)], TypeSymbol.Void,
             false, "Moves the current point without drawing.");

        r.RegisterMethod("GraphicsPath", "AddLineToPoint",
        [
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double)
        ], TypeSymbol.Void, false, "Adds a line from the current point to the specified point.");

        // Five-parameter AddArc always goes clockwise. Start 0 with end 1.5708 adds a quarter
        // circle.
        r.RegisterMethod("GraphicsPath", "AddArc", [
             Param("centerX", TypeSymbol.Double), Param("centerY",
             TypeSymbol.Double), Param("radius", TypeSymbol.Double),
             Param("startAngle", TypeSymbol.Double), Param("endAngle",
             TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Adds a clockwise arc. Angles are in radians.");

        // Six-parameter overload. Passing counterClockwise as False matches the five-parameter
        // form, and True runs from startAngle to endAngle the other way.
        r.RegisterMethod("GraphicsPath", "AddArc", [
             Param("centerX", TypeSymbol.Double), Param("centerY", TypeSymbol.Double),
             Param("radius", TypeSymbol.Double), Param("startAngle", TypeSymbol.Double), Param("endAngle",
             TypeSymbol.Double), Param("counterClockwise", TypeSymbol.Boolean)
         ], TypeSymbol.Void, false, "Adds an arc in the selected direction. Angles are in radians.");

        // Control points come before the end point. The curve runs from the current point to (x,
        // y), bending toward (cp1x, cp1y) and then (cp2x, cp2y).
        r.RegisterMethod("GraphicsPath", "AddCurveToPoint", [
             Param("cp1x", TypeSymbol.Double), Param("cp1y",
             TypeSymbol.Double), Param("cp2x", TypeSymbol.Double),
             Param("cp2y", TypeSymbol.Double), Param("x", TypeSymbol.Double),
             Param("y", TypeSymbol.Double)
         ], TypeSymbol.Void, false, "Adds a cubic Bezier curve.");

        r.RegisterMethod("GraphicsPath", "AddQuadraticCurveToPoint",
        [
            Param("cpX", TypeSymbol.Double), Param("cpY",
            TypeSymbol.Double), Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double)
        ], TypeSymbol.Void, false, "Adds a quadratic Bezier curve.");

        // Connects back to the figure's start point. For example, after MoveToPoint(0, 0) and two
        // AddLineToPoint calls, Close adds the third side of a triangle.
        r.RegisterMethod("GraphicsPath", "Close", [], TypeSymbol.Void,
        false, "Closes the current figure by connecting back to the start point.");

        // Tests against the filled area rather than the outline, and returns Boolean, the only
        // GraphicsPath member here that returns a value other than Void or a new path.
        r.RegisterMethod("GraphicsPath", "Contains", [
             Param("x", TypeSymbol.Double),
             Param("y", TypeSymbol.Double)], TypeSymbol.Boolean,
             false, "Returns True if the point is inside the filled path.");
    }
}
