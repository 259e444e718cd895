/*
 * Describes the script-visible surface of two built-in types, Graphics and GraphicsPath, by
 * passing one BuiltInTypeRegistry a sequence of property and method records. Each property record
 * carries a value type symbol, a writability flag and a note. Each method record carries an
 * ordered list of name and type parameters, a return type symbol and a note. Several method names
 * are registered more than once with different parameter lists, and the notes treat these as
 * overloads. GraphicsPath serves both as a parameter type of Graphics members and as a type with
 * members of its own; nothing here draws.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Keeps no state of its own and only issues registration calls on the registry it is given, so
    /// a second call would issue every call again. Being private, it can only be reached from
    /// within StdLibMetadata.
    /// </summary>
    private static void RegisterPictureGraphicsMembers(BuiltInTypeRegistry r)
    {
        // Typed TypeSymbol.Colour, so scripts assign a Colour value rather than a number or
        // string; canWrite true lets them set it as well as read it.
        r.RegisterProperty("Graphics", "DrawingColour", TypeSymbol.Colour, canWrite: true, notes: "The current drawing colour.");
        r.RegisterProperty("Graphics", "PenSize", TypeSymbol.Double, canWrite: true, notes: "The stroke width in pixels. Bounded outline methods draw the full stroke inside the supplied bounds. Default 1.0.");
        // Only Double is recorded here. The 0.0 to 1.0 range in the note is a rule for callers,
        // and this registration does not enforce it.
        r.RegisterProperty("Graphics", "Opacity", TypeSymbol.Double, canWrite: true, notes: "Drawing opacity from 0.0 (transparent) to 1.0 (opaque). Default 1.0.");
        r.RegisterProperty("Graphics", "AntiAlias", TypeSymbol.Boolean, canWrite: true, notes: "Whether anti-aliasing is enabled. Default True.");
        // LineCap and LineJoin are plain Integer properties, so any whole number type-checks,
        // though only 0, 1 and 2 carry meaning per their notes. LineDash and the text alignments
        // further down use their own type symbols instead.
        r.RegisterProperty("Graphics", "LineCap", TypeSymbol.Integer, canWrite: true, notes: "Line cap style: 0=Butt, 1=Round, 2=Square.");
        r.RegisterProperty("Graphics", "LineJoin", TypeSymbol.Integer, canWrite: true, notes: "Line join style: 0=Miter, 1=Round, 2=Bevel.");
        // FontName, FontSize, Bold and Italic are separate writable properties. Only FontSize's
        // note sets a bound (greater than zero), which this metadata records but does not check.
        r.RegisterProperty("Graphics", "FontName", TypeSymbol.String, canWrite: true, notes: "The font family name.");
        r.RegisterProperty("Graphics", "FontSize", TypeSymbol.Double, canWrite: true, notes: "The font size in pixels. Must be greater than zero. Default 12.0.");
        r.RegisterProperty("Graphics", "Bold", TypeSymbol.Boolean, canWrite: true, notes: "Whether text is drawn bold.");
        r.RegisterProperty("Graphics", "Italic", TypeSymbol.Boolean, canWrite: true, notes: "Whether text is drawn italic.");
        // Width, Height and FontAscent are the only properties in this method registered with
        // canWrite false. FontAscent's note ties it to the current font, so its value tracks the
        // font properties above.
        r.RegisterProperty("Graphics", "Width", TypeSymbol.Double, canWrite: false, notes: "Read-only. The width of the canvas in logical points.");
        r.RegisterProperty("Graphics", "Height", TypeSymbol.Double, canWrite: false, notes: "Read-only. The height of the canvas in logical points.");
        r.RegisterProperty("Graphics", "FontAscent", TypeSymbol.Double, canWrite: false, notes: "Read-only. The ascent of the current font in pixels.");

        // Every shape method returns TypeSymbol.Void and takes Double coordinates. The x, y,
        // width, height order used by the rectangle methods is repeated by the oval, clip and
        // clear methods.
        r.RegisterMethod("Graphics", "DrawLine", new() { Param("x1", TypeSymbol.Double), Param("y1", TypeSymbol.Double), Param("x2", TypeSymbol.Double), Param("y2", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Draws a line between two points.");
        r.RegisterMethod("Graphics", "DrawRectangle", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Draws the outline of a rectangle inside the supplied bounds.");
        r.RegisterMethod("Graphics", "FillRectangle", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Fills a rectangle with the current colour.");
        // The rounded forms append a fifth Double, cornerRadius, after the same four bounds, so
        // the argument order is x, y, width, height, cornerRadius.
        r.RegisterMethod("Graphics", "DrawRoundRectangle", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double),
            Param("cornerRadius", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Draws the outline of a rounded rectangle inside the supplied bounds.");
        r.RegisterMethod("Graphics", "FillRoundRectangle", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double),
            Param("cornerRadius", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Fills a rounded rectangle.");
        // Ovals take a bounding box while circles take a centre and radius. For example, a circle
        // of radius 10 at (50, 50) spans the same box as an oval at x 40, y 40, width 20, height
        // 20.
        r.RegisterMethod("Graphics", "DrawOval", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Draws the outline of an oval inside the supplied bounding box.");
        r.RegisterMethod("Graphics", "FillOval", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Fills an oval.");
        r.RegisterMethod("Graphics", "DrawCircle", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("radius", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Draws the outline of a circle centred at (x, y), inside the supplied radius.");
        r.RegisterMethod("Graphics", "FillCircle", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("radius", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Fills a circle.");
        // Both path methods take a TypeSymbol.GraphicsPath, the type whose constructor and members
        // are registered at the end of this method. A script therefore builds a path with those
        // members before passing it here.
        r.RegisterMethod("Graphics", "DrawPath", new() { Param("path", TypeSymbol.GraphicsPath) }, TypeSymbol.Void, notes: "Draws the outline of a path.");
        r.RegisterMethod("Graphics", "FillPath", new() { Param("path", TypeSymbol.GraphicsPath) }, TypeSymbol.Void, notes: "Fills a path.");
        // DrawText is registered three times, with three, four and five parameters. The longer two
        // forms come later, after the text style properties.
        r.RegisterMethod("Graphics", "DrawText", new() { Param("text", TypeSymbol.String), Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Draws text at the specified position.");
        // Takes only the text, so the width is measured against the current font properties. Per
        // the note, leading and trailing spaces count toward the result.
        r.RegisterMethod("Graphics", "TextWidth", new() { Param("text", TypeSymbol.String) }, TypeSymbol.Double,
            notes: "Returns the advance width of the complete text in the current font, including leading and trailing whitespace.");
        // Takes the same wrapWidth as the four-parameter DrawText, so measuring with the same text
        // and width lets a caller size a box before drawing wrapped text.
        r.RegisterMethod("Graphics", "TextHeight", new() { Param("text", TypeSymbol.String), Param("wrapWidth", TypeSymbol.Double) }, TypeSymbol.Double,
            notes: "Returns the line-layout height of the text when wrapped to the given width, including font ascent, descent, and line spacing rather than only visible glyph bounds.");
        // Translate, Rotate and Scale change the coordinate system that SaveState records and
        // RestoreState brings back, per their notes. Bracketing them with those calls keeps a
        // transform temporary.
        r.RegisterMethod("Graphics", "Translate", new() { Param("dx", TypeSymbol.Double), Param("dy", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Translates the coordinate origin.");
        r.RegisterMethod("Graphics", "Rotate", new() { Param("radians", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Rotates the coordinate system.");
        // This three-parameter form adds originX and originY so the rotation need not pivot on the
        // current origin. Rotation is in radians, so a quarter turn is about 1.5708.
        r.RegisterMethod("Graphics", "Rotate", new() { Param("radians", TypeSymbol.Double), Param("originX", TypeSymbol.Double), Param("originY", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Rotates the coordinate system around a point.");
        r.RegisterMethod("Graphics", "Scale", new() { Param("sx", TypeSymbol.Double), Param("sy", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Scales the coordinate system.");
        // The empty parameter list is written as [], which targets the same list type as the new()
        // lists elsewhere. Because the note describes a stack, each RestoreState undoes the most
        // recent unmatched SaveState.
        r.RegisterMethod("Graphics", "SaveState", [], TypeSymbol.Void, notes: "Saves the current graphics state (colour, transforms, clips) onto a stack.");
        r.RegisterMethod("Graphics", "RestoreState", [], TypeSymbol.Void, notes: "Restores the most recently saved graphics state.");
        // No member registered in this method removes a clip. Since the SaveState note lists clips
        // as saved state, a RestoreState after a SaveState is the way to widen the clip again.
        r.RegisterMethod("Graphics", "Clip", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Clips drawing to a rectangle.");
        r.RegisterMethod("Graphics", "ClipToPath", new() { Param("path", TypeSymbol.GraphicsPath) }, TypeSymbol.Void, notes: "Clips drawing to an arbitrary path.");
        // ClearRectangle takes only bounds and resets them to the background, while Clear takes a
        // Colour and no bounds and covers the whole surface.
        r.RegisterMethod("Graphics", "ClearRectangle", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Clears a rectangular region to the background.");
        r.RegisterMethod("Graphics", "Clear", new() { Param("colour", TypeSymbol.Colour) }, TypeSymbol.Void, notes: "Fills the entire surface with the colour.");
        // DrawPicture is registered four times, with three, five, seven and nine parameters. Each
        // longer form keeps the earlier parameters in order and appends more, so picture, x and y
        // always lead.
        r.RegisterMethod("Graphics", "DrawPicture", new()
        {
            Param("picture", TypeSymbol.Picture),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Draws a picture at its natural size at the specified position.");
        // Adds destWidth and destHeight. For example, a 200 by 100 picture drawn with destWidth
        // 100 and destHeight 50 appears at half size.
        r.RegisterMethod("Graphics", "DrawPicture", new()
        {
            Param("picture", TypeSymbol.Picture),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("destWidth", TypeSymbol.Double),
            Param("destHeight", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Draws a picture scaled to the specified destination size.");
        // This form supplies a source origin, sourceX and sourceY, but no source size; destWidth
        // and destHeight are the only sizes passed.
        r.RegisterMethod("Graphics", "DrawPicture", new()
        {
            Param("picture", TypeSymbol.Picture),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("destWidth", TypeSymbol.Double),
            Param("destHeight", TypeSymbol.Double),
            Param("sourceX", TypeSymbol.Double),
            Param("sourceY", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Draws a region of a picture at the specified position.");
        // Gives both rectangles in full: the source x, y, width and height select part of the
        // picture, and the destination receives it. For example, a 50 by 50 source drawn into a
        // 100 by 100 destination is doubled.
        r.RegisterMethod("Graphics", "DrawPicture", new()
        {
            Param("picture", TypeSymbol.Picture),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("destWidth", TypeSymbol.Double),
            Param("destHeight", TypeSymbol.Double),
            Param("sourceX", TypeSymbol.Double),
            Param("sourceY", TypeSymbol.Double),
            Param("sourceWidth", TypeSymbol.Double),
            Param("sourceHeight", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Draws a source region of a picture into a destination rectangle.");
        // Typed with its own TypeSymbol.LineDash, while the note lists the numeric values of its
        // constants. SetLineDash below supplies a custom pattern instead of a named one.
        r.RegisterProperty("Graphics", "LineDash", TypeSymbol.LineDash, canWrite: true, notes: "Line dash style: use LineDash constants (Solid=0, Dashed=1, Dotted=2, DashDot=3).");
        // Shifts where the dash pattern starts along a stroke, so changing it from frame to frame
        // moves the dashes, giving the animation the note mentions.
        r.RegisterProperty("Graphics", "LineDashOffset", TypeSymbol.Double, canWrite: true, notes: "Offset into the dash pattern. Useful for marching-ants animation.");
        // The array of Doubles is read as alternating dash and gap lengths, so [6, 3] gives
        // six-pixel dashes separated by three-pixel gaps.
        r.RegisterMethod("Graphics", "SetLineDash", new()
        {
            Param("pattern", TypeSymbol.ArrayOf(TypeSymbol.Double))
        }, TypeSymbol.Void, notes: "Sets a custom dash pattern from an array of dash/gap lengths.");
        // Horizontal placement. The vertical property below reuses the same
        // TypeSymbol.TextAlignment, but its note maps 0, 1 and 2 to Top, Middle and Bottom.
        r.RegisterProperty("Graphics", "TextAlignment", TypeSymbol.TextAlignment, canWrite: true, notes: "Horizontal text alignment: use TextAlignment constants (Left=0, Centre=1, Right=2).");
        r.RegisterProperty("Graphics", "VerticalTextAlignment", TypeSymbol.TextAlignment, canWrite: true, notes: "Vertical text alignment within the boundingHeight supplied to the five-argument DrawText overload. Use TextAlignment constants (Top=0, Middle=1, Bottom=2).");
        // Per their notes, the decoration and spacing properties default to off or zero, so text
        // draws plain until a script sets them.
        r.RegisterProperty("Graphics", "Underline", TypeSymbol.Boolean, canWrite: true, notes: "Whether text is drawn with an underline. Default False.");
        r.RegisterProperty("Graphics", "Strikethrough", TypeSymbol.Boolean, canWrite: true, notes: "Whether text is drawn with a strikethrough. Default False.");
        r.RegisterProperty("Graphics", "CharacterSpacing", TypeSymbol.Double, canWrite: true, notes: "Extra spacing between characters in pixels. Default 0.0.");
        // The four shadow properties (colour, two offsets and blur) act together. Per the note,
        // setting ShadowColour to Colour.Transparent is how the shadow is switched off.
        r.RegisterProperty("Graphics", "ShadowColour", TypeSymbol.Colour, canWrite: true, notes: "Shadow colour. Set to Colour.Transparent to disable.");
        r.RegisterProperty("Graphics", "ShadowOffsetX", TypeSymbol.Double, canWrite: true, notes: "Horizontal shadow offset in pixels.");
        r.RegisterProperty("Graphics", "ShadowOffsetY", TypeSymbol.Double, canWrite: true, notes: "Vertical shadow offset in pixels.");
        r.RegisterProperty("Graphics", "ShadowBlur", TypeSymbol.Double, canWrite: true, notes: "Shadow blur radius in pixels. 0 = sharp shadow.");
        // Adds wrapWidth to the basic form. A positive value wraps, and zero or a negative value
        // draws unwrapped, so passing 0 lets one call site serve both cases.
        r.RegisterMethod("Graphics", "DrawText", new()
        {
            Param("text", TypeSymbol.String),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("wrapWidth", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Draws text wrapped to a positive width. A zero or negative width disables wrapping.");
        // VerticalTextAlignment applies to this five-parameter form: boundingHeight is the height
        // the text is placed within. wrapWidth follows the same positive-only rule as the
        // four-parameter form.
        r.RegisterMethod("Graphics", "DrawText", new()
        {
            Param("text", TypeSymbol.String),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("wrapWidth", TypeSymbol.Double),
            Param("boundingHeight", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Draws text within a bounding height, wrapping only when wrapWidth is positive, and applies VerticalTextAlignment.");
        // DrawArc and FillArc share six parameters: a bounding box, then startAngle and sweepAngle
        // in radians. A sweepAngle of about 3.1416 gives half an ellipse, which FillArc fills as a
        // pie slice.
        r.RegisterMethod("Graphics", "DrawArc", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double),
            Param("startAngle", TypeSymbol.Double),
            Param("sweepAngle", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Draws an arc within a bounding box. Angles in radians.");
        r.RegisterMethod("Graphics", "FillArc", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double),
            Param("startAngle", TypeSymbol.Double),
            Param("sweepAngle", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Fills an arc (pie slice) within a bounding box. Angles in radians.");
        // Takes one flat Double array read in x, y pairs rather than point objects. For example,
        // [0, 0, 10, 0, 5, 8] holds six numbers and so three vertices.
        r.RegisterMethod("Graphics", "DrawPolygon", new()
        {
            Param("points", TypeSymbol.ArrayOf(TypeSymbol.Double))
        }, TypeSymbol.Void, notes: "Draws a polygon outline from flat [x1,y1,x2,y2,...] coordinate pairs.");
        r.RegisterMethod("Graphics", "FillPolygon", new()
        {
            Param("points", TypeSymbol.ArrayOf(TypeSymbol.Double))
        }, TypeSymbol.Void, notes: "Fills a polygon from flat [x1,y1,x2,y2,...] coordinate pairs.");
        // Gradient fill overloads
        r.RegisterMethod("Graphics", "FillLinearGradient", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double),
            Param("startColour", TypeSymbol.Colour),
            Param("endColour", TypeSymbol.Colour)
        }, TypeSymbol.Void, notes: "Fills a rectangle with a horizontal linear gradient between two colours.");
        // Adds an angle after the two colours, turning the gradient away from the horizontal
        // direction of the six-parameter form. The three FillLinearGradient forms take six, seven
        // and five parameters.
        r.RegisterMethod("Graphics", "FillLinearGradient", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double),
            Param("startColour", TypeSymbol.Colour),
            Param("endColour", TypeSymbol.Colour),
            Param("angle", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Fills a rectangle with an angled linear gradient between two colours.");
        // Replaces both colours with one array typed ArrayOf(Object), so offsets and colours can
        // sit in a single list. For example, [0.0, startColour, 1.0, endColour] gives two stops,
        // one at each end.
        r.RegisterMethod("Graphics", "FillLinearGradient", new()
        {
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double),
            Param("width", TypeSymbol.Double),
            Param("height", TypeSymbol.Double),
            Param("stops", TypeSymbol.ArrayOf(TypeSymbol.Object))
        }, TypeSymbol.Void, notes: "Fills a rectangle with a multi-stop linear gradient. Stops: [offset, colour, ...].");
        // The two-colour form has five parameters and the stops form four, so the counts tell the
        // overloads apart. Each fills a circle of the given radius around centerX, centerY.
        r.RegisterMethod("Graphics", "FillRadialGradient", new()
        {
            Param("centerX", TypeSymbol.Double),
            Param("centerY", TypeSymbol.Double),
            Param("radius", TypeSymbol.Double),
            Param("centerColour", TypeSymbol.Colour),
            Param("edgeColour", TypeSymbol.Colour)
        }, TypeSymbol.Void, notes: "Fills a circle with a radial gradient between two colours.");
        r.RegisterMethod("Graphics", "FillRadialGradient", new()
        {
            Param("centerX", TypeSymbol.Double),
            Param("centerY", TypeSymbol.Double),
            Param("radius", TypeSymbol.Double),
            Param("stops", TypeSymbol.ArrayOf(TypeSymbol.Object))
        }, TypeSymbol.Void, notes: "Fills a circle with a multi-stop radial gradient. Stops: [offset, colour, ...].");

        // The constructor is registered as a method named "Constructor" with no parameters and a
        // GraphicsPath return type. A new path starts empty and grows through the calls below.
        r.RegisterMethod("GraphicsPath", "Constructor", [], TypeSymbol.GraphicsPath, notes: "Creates a new empty graphics path.");
        // Sets the current point that AddLineToPoint and Close work from, so a figure is begun
        // with it.
        r.RegisterMethod("GraphicsPath", "MoveToPoint", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Moves the current point without drawing.");
        r.RegisterMethod("GraphicsPath", "AddLineToPoint", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Void, notes: "Adds a line from the current point to the specified point.");
        // This five-parameter form is clockwise, and the six-parameter form adds counterClockwise
        // to choose the direction. For example, startAngle 0 and endAngle 1.5708 span a quarter
        // circle.
        r.RegisterMethod("GraphicsPath", "AddArc", new()
        {
            Param("centerX", TypeSymbol.Double),
            Param("centerY", TypeSymbol.Double),
            Param("radius", TypeSymbol.Double),
            Param("startAngle", TypeSymbol.Double),
            Param("endAngle", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Adds a clockwise arc. Angles are in radians.");
        r.RegisterMethod("GraphicsPath", "AddArc", new()
        {
            Param("centerX", TypeSymbol.Double),
            Param("centerY", TypeSymbol.Double),
            Param("radius", TypeSymbol.Double),
            Param("startAngle", TypeSymbol.Double),
            Param("endAngle", TypeSymbol.Double),
            Param("counterClockwise", TypeSymbol.Boolean)
        }, TypeSymbol.Void, notes: "Adds an arc in the selected direction. Angles are in radians.");
        // Takes six Doubles in the order cp1, cp2, end point. The curve's start is the path's
        // current point, as with AddLineToPoint.
        r.RegisterMethod("GraphicsPath", "AddCurveToPoint", new()
        {
            Param("cp1x", TypeSymbol.Double),
            Param("cp1y", TypeSymbol.Double),
            Param("cp2x", TypeSymbol.Double),
            Param("cp2y", TypeSymbol.Double),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Adds a cubic Bezier curve.");
        // Takes one control point then the end point, four Doubles, again starting from the
        // current point.
        r.RegisterMethod("GraphicsPath", "AddQuadraticCurveToPoint", new()
        {
            Param("cpX", TypeSymbol.Double),
            Param("cpY", TypeSymbol.Double),
            Param("x", TypeSymbol.Double),
            Param("y", TypeSymbol.Double)
        }, TypeSymbol.Void, notes: "Adds a quadratic Bezier curve.");
        // Joins the current figure back to its start point, so a triangle needs only a MoveToPoint
        // and two AddLineToPoint calls before Close.
        r.RegisterMethod("GraphicsPath", "Close", [], TypeSymbol.Void, notes: "Closes the current figure by connecting back to the start point.");
        // Tests against the filled area rather than the outline, so a point inside a closed figure
        // returns True even though no stroke passes through it.
        r.RegisterMethod("GraphicsPath", "Contains", new() { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Boolean, notes: "Returns True if the point is inside the filled path.");
    }
}
