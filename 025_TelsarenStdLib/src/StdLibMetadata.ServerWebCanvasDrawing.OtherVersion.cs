/*
 * Declares the compiler-visible shape of the drawing API: the Graphics type's properties and
 * methods, the GraphicsPath type's constructor and methods, and two Picture Download overloads.
 * Everything goes into the one BuiltInTypeRegistry passed in. Graphics members go through Prop,
 * Meth and Func, which take no type name, while GraphicsPath and Picture members name their type
 * as a string. Overloads come from registering the same name again with a longer parameter list.
 * Line dash, picture and QR code members are handed to their own registration methods part way
 * through.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    private static void RegisterServerWebCanvasDrawingMembers(BuiltInTypeRegistry r)
    {
        // Graphics is linked to Object by type name strings, not by TypeSymbol instances, before
        // any Graphics member is added.
        r.SetTypeBaseName(TypeSymbol.Graphics.Name, TypeSymbol.Object.Name);
        // Each tuple is name, type and a flag passed unchanged as Prop's third argument. The flag
        // is true only for Width, Height and FontAscent.
        foreach (var property in new[]
        {
            ("DrawingColour", TypeSymbol.Colour, false), ("PenSize", TypeSymbol.Double, false), ("Opacity", TypeSymbol.Double, false), ("AntiAlias", TypeSymbol.Boolean, false),
            ("LineCap", TypeSymbol.Integer, false), ("LineJoin", TypeSymbol.Integer, false), ("FontName", TypeSymbol.String, false), ("FontSize", TypeSymbol.Double, false),
            ("Bold", TypeSymbol.Boolean, false), ("Italic", TypeSymbol.Boolean, false), ("Width", TypeSymbol.Double, true), ("Height", TypeSymbol.Double, true),
            ("FontAscent", TypeSymbol.Double, true), ("LineDash", TypeSymbol.LineDash, false), ("LineDashOffset", TypeSymbol.Double, false), ("TextAlignment", TypeSymbol.TextAlignment, false),
            ("VerticalTextAlignment", TypeSymbol.TextAlignment, false), ("Underline", TypeSymbol.Boolean, false), ("Strikethrough", TypeSymbol.Boolean, false), ("CharacterSpacing", TypeSymbol.Double, false),
            ("ShadowColour", TypeSymbol.Colour, false), ("ShadowOffsetX", TypeSymbol.Double, false), ("ShadowOffsetY", TypeSymbol.Double, false), ("ShadowBlur", TypeSymbol.Double, false),
        })
        {
            Prop(property.Item1, property.Item2, property.Item3);
        }
        // Graphics methods that return nothing go through Meth, and the one-parameter Clear is the
        // simplest case.
        Meth("Clear", ("colour", TypeSymbol.Colour));
        Meth("DrawLine", ("x1", TypeSymbol.Double), ("y1", TypeSymbol.Double), ("x2", TypeSymbol.Double), ("y2", TypeSymbol.Double));
        // All six names share the same x, y, width, height signature of four Doubles, so one loop
        // registers each with an identical parameter list.
        foreach (var name in new[] { "DrawRectangle", "FillRectangle", "DrawOval", "FillOval", "Clip", "ClearRectangle" })
        {
            Meth(name, ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double));
        }
        // The rounded variants take the rectangle signature plus a fifth Double, cornerRadius.
        foreach (var name in new[] { "DrawRoundRectangle", "FillRoundRectangle" })
        {
            Meth(name, ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("cornerRadius", TypeSymbol.Double));
        }
        // Circles take a centre-style x, y and one radius instead of a width and height.
        foreach (var name in new[] { "DrawCircle", "FillCircle" })
        {
            Meth(name, ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("radius", TypeSymbol.Double));
        }
        // Arcs extend the rectangle signature with startAngle and sweepAngle, both plain Doubles
        // with no unit in their names.
        foreach (var name in new[] { "DrawArc", "FillArc" })
        {
            Meth(name, ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("startAngle", TypeSymbol.Double), ("sweepAngle", TypeSymbol.Double));
        }
        // Polygons take one Double array instead of separate coordinate parameters.
        foreach (var name in new[] { "DrawPolygon", "FillPolygon" })
        {
            Meth(name, ("points", TypeSymbol.ArrayOf(TypeSymbol.Double)));
        }
        // DrawPath, FillPath and ClipToPath each take a GraphicsPath, whose own members are
        // registered further down in this method.
        Meth("DrawPath", ("path", TypeSymbol.GraphicsPath));
        Meth("FillPath", ("path", TypeSymbol.GraphicsPath));
        Meth("ClipToPath", ("path", TypeSymbol.GraphicsPath));
        // These three DrawText registrations share a name and differ only in arity: 3, 4 and 5
        // parameters, adding wrapWidth and then boundingHeight.
        Meth("DrawText", ("text", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
        Meth("DrawText", ("text", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("wrapWidth", TypeSymbol.Double));
        Meth("DrawText", ("text", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("wrapWidth", TypeSymbol.Double), ("boundingHeight", TypeSymbol.Double));
        // Func takes the return type first, so both text measurements return Double.
        Func(TypeSymbol.Double, "TextWidth", ("text", TypeSymbol.String));
        Func(TypeSymbol.Double, "TextHeight", ("text", TypeSymbol.String), ("wrapWidth", TypeSymbol.Double));
        Meth("Translate", ("dx", TypeSymbol.Double), ("dy", TypeSymbol.Double));
        // The one-argument Rotate and the three-argument form with originX and originY are two
        // overloads of the same name.
        Meth("Rotate", ("radians", TypeSymbol.Double));
        Meth("Rotate", ("radians", TypeSymbol.Double), ("originX", TypeSymbol.Double), ("originY", TypeSymbol.Double));
        Meth("Scale", ("sx", TypeSymbol.Double), ("sy", TypeSymbol.Double));
        // SaveState and RestoreState take no parameters.
        Meth("SaveState");
        Meth("RestoreState");
        Meth("SetLineDash", ("pattern", TypeSymbol.ArrayOf(TypeSymbol.Double)));
        // DrawPicture grows in two-parameter steps: 3, 5, 7 and 9 parameters. Destination size
        // comes first, then source origin, then source size.
        Meth("DrawPicture", ("picture", TypeSymbol.Picture), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
        Meth("DrawPicture", ("picture", TypeSymbol.Picture), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("destWidth", TypeSymbol.Double), ("destHeight", TypeSymbol.Double));
        Meth("DrawPicture", ("picture", TypeSymbol.Picture), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("destWidth", TypeSymbol.Double), ("destHeight", TypeSymbol.Double), ("sourceX", TypeSymbol.Double), ("sourceY", TypeSymbol.Double));
        Meth("DrawPicture", ("picture", TypeSymbol.Picture), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("destWidth", TypeSymbol.Double), ("destHeight", TypeSymbol.Double), ("sourceX", TypeSymbol.Double), ("sourceY", TypeSymbol.Double), ("sourceWidth", TypeSymbol.Double), ("sourceHeight", TypeSymbol.Double));
        // DrawAsset names its image with a string instead of a Picture value, with an optional
        // width and height.
        Meth("DrawAsset", ("assetName", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
        Meth("DrawAsset", ("assetName", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double));
        // The angle overload's parameter is named angleDegrees, while Rotate's is named radians.
        Meth("FillLinearGradient", ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("startColour", TypeSymbol.Colour), ("endColour", TypeSymbol.Colour));
        Meth("FillLinearGradient", ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("startColour", TypeSymbol.Colour), ("endColour", TypeSymbol.Colour), ("angleDegrees", TypeSymbol.Double));
        // The stops overloads replace the two colours with an array of Object, so the signature
        // alone puts no constraint on what each stop holds.
        Meth("FillLinearGradient", ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("stops", TypeSymbol.ArrayOf(TypeSymbol.Object)));
        Meth("FillRadialGradient", ("centerX", TypeSymbol.Double), ("centerY", TypeSymbol.Double), ("radius", TypeSymbol.Double), ("centreColour", TypeSymbol.Colour), ("edgeColour", TypeSymbol.Colour));
        Meth("FillRadialGradient", ("centerX", TypeSymbol.Double), ("centerY", TypeSymbol.Double), ("radius", TypeSymbol.Double), ("stops", TypeSymbol.ArrayOf(TypeSymbol.Object)));
        // The GraphicsPath constructor is registered under the method name Constructor, with no
        // parameters, and returns TypeSymbol.GraphicsPath.
        r.RegisterMethod("GraphicsPath", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.GraphicsPath, false, "Creates an empty mutable graphics path.");
        Method("GraphicsPath", "MoveToPoint", new ParameterDescriptor[] { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Void);
        Method("GraphicsPath", "AddLineToPoint", new ParameterDescriptor[] { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Void);
        // The parameter order is two control points and then the end point. The quadratic form
        // below takes one control point and then the end point.
        Method("GraphicsPath", "AddCurveToPoint", new ParameterDescriptor[] { Param("cp1x", TypeSymbol.Double), Param("cp1y", TypeSymbol.Double), Param("cp2x", TypeSymbol.Double), Param("cp2y", TypeSymbol.Double), Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Void);
        Method("GraphicsPath", "AddQuadraticCurveToPoint", new ParameterDescriptor[] { Param("cpX", TypeSymbol.Double), Param("cpY", TypeSymbol.Double), Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Void);
        // AddArc has two overloads. The second adds a Boolean counterClockwise after endAngle.
        Method("GraphicsPath", "AddArc", new ParameterDescriptor[] { Param("centerX", TypeSymbol.Double), Param("centerY", TypeSymbol.Double), Param("radius", TypeSymbol.Double), Param("startAngle", TypeSymbol.Double), Param("endAngle", TypeSymbol.Double) }, TypeSymbol.Void);
        Method("GraphicsPath", "AddArc", new ParameterDescriptor[] { Param("centerX", TypeSymbol.Double), Param("centerY", TypeSymbol.Double), Param("radius", TypeSymbol.Double), Param("startAngle", TypeSymbol.Double), Param("endAngle", TypeSymbol.Double), Param("counterClockwise", TypeSymbol.Boolean) }, TypeSymbol.Void);
        Method("GraphicsPath", "Close", new ParameterDescriptor[] { }, TypeSymbol.Void);
        // Contains goes directly through r.RegisterMethod with a description, unlike the Method
        // calls above it, and returns Boolean.
        r.RegisterMethod("GraphicsPath", "Contains", new List<ParameterDescriptor> { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) }, TypeSymbol.Boolean, false, "Returns True when the point is inside the path's non-zero fill.");
        // These three calls run after every Graphics and GraphicsPath member is registered, and
        // before the Picture Download overloads below.
        RegisterLineDashMembers(r);
        RegisterPictureMembers(r);
        RegisterQRCodePictureMembers(r);
        // Download is added to the Picture type here, after RegisterPictureMembers, in a
        // one-parameter form taking only fileName.
        r.RegisterMethod("Picture", "Download", new List<ParameterDescriptor> { Param("fileName", TypeSymbol.String) }, TypeSymbol.Void, false, "Downloads this Picture as PNG or JPEG through the current Web browser session.");
        // The second Download overload adds an Integer quality. Its description gives the JPEG
        // range as 0 through 100, but the signature itself carries no range check.
        r.RegisterMethod("Picture", "Download", new List<ParameterDescriptor> { Param("fileName", TypeSymbol.String), Param("quality", TypeSymbol.Integer) }, TypeSymbol.Void, false, "Downloads this Picture through the current Web browser session with JPEG quality from 0 through 100.");
    }
}
