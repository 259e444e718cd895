/*
 * Registers the script-visible members of the canvas Graphics type, the GraphicsPath type and the
 * Picture download methods into the built-in type registry passed in. Graphics first gets Object
 * as its base name, then its properties and methods are added through local helpers that wrap the
 * registry calls and build a short doc comment from each member name. Overloads come from
 * registering the same name again with a different parameter list. LineDash, Picture and QR code
 * picture members are added by separate registration methods called partway through, and the
 * registry is the only state touched.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
	/// <summary>
	/// Every local helper below captures r, so all members registered here, including those from
	/// the delegated calls, land in this one registry.
	/// </summary>
	private static void RegisterServerWebCanvasDrawingMembers(BuiltInTypeRegistry r)
	{
		// The base name is set before any Graphics member is added, making Object the declared
		// base of Graphics.
		r.SetTypeBaseName(TypeSymbol.Graphics.Name, TypeSymbol.Object.Name);
		// Prop registers writable properties unless readOnly is passed; its doc text is "Canvas
		// Graphics " plus the name, so this one reads "Canvas Graphics DrawingColour.".
		Prop("DrawingColour", TypeSymbol.Colour);
		Prop("PenSize", TypeSymbol.Double);
		Prop("Opacity", TypeSymbol.Double);
		Prop("AntiAlias", TypeSymbol.Boolean);
		Prop("LineCap", TypeSymbol.Integer);
		Prop("LineJoin", TypeSymbol.Integer);
		Prop("FontName", TypeSymbol.String);
		Prop("FontSize", TypeSymbol.Double);
		Prop("Bold", TypeSymbol.Boolean);
		Prop("Italic", TypeSymbol.Boolean);
		// Width, Height and FontAscent are the only Graphics properties registered read-only here.
		Prop("Width", TypeSymbol.Double, readOnly: true);
		Prop("Height", TypeSymbol.Double, readOnly: true);
		Prop("FontAscent", TypeSymbol.Double, readOnly: true);
		Prop("LineDash", TypeSymbol.LineDash);
		Prop("LineDashOffset", TypeSymbol.Double);
		Prop("TextAlignment", TypeSymbol.TextAlignment);
		Prop("VerticalTextAlignment", TypeSymbol.TextAlignment);
		Prop("Underline", TypeSymbol.Boolean);
		Prop("Strikethrough", TypeSymbol.Boolean);
		Prop("CharacterSpacing", TypeSymbol.Double);
		Prop("ShadowColour", TypeSymbol.Colour);
		Prop("ShadowOffsetX", TypeSymbol.Double);
		Prop("ShadowOffsetY", TypeSymbol.Double);
		Prop("ShadowBlur", TypeSymbol.Double);
		// Sub registers a Graphics method with a Void result and one parameter entry per tuple, in
		// the order given.
		Sub("Clear", ("colour", TypeSymbol.Colour));
		Sub("DrawLine", ("x1", TypeSymbol.Double), ("y1", TypeSymbol.Double), ("x2", TypeSymbol.Double), ("y2", TypeSymbol.Double));
		// Each tuple's name and parameter array go straight to Sub, whose params parameter takes
		// the array as is; these six members share one x, y, width, height signature of four
		// Doubles.
		foreach (var sig in new (string name, (string, TypeSymbol)[] parameters)[]
		{
			("DrawRectangle", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double)]),
			("FillRectangle", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double)]),
			("DrawOval", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double)]),
			("FillOval", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double)]),
			("Clip", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double)]),
			("ClearRectangle", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double)]),
		}) Sub(sig.name, sig.parameters);
		// Same loop pattern for the two rounded shapes, which add a fifth Double, cornerRadius,
		// after the rectangle's four.
		foreach (var sig in new (string name, (string, TypeSymbol)[] parameters)[]
		{
			("DrawRoundRectangle", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("cornerRadius", TypeSymbol.Double)]),
			("FillRoundRectangle", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("cornerRadius", TypeSymbol.Double)]),
		}) Sub(sig.name, sig.parameters);
		// Circle members take a point and a radius, three Doubles in all.
		foreach (var sig in new (string name, (string, TypeSymbol)[] parameters)[]
		{
			("DrawCircle", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("radius", TypeSymbol.Double)]),
			("FillCircle", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("radius", TypeSymbol.Double)]),
		}) Sub(sig.name, sig.parameters);
		// Arc members take the bounding rectangle's four Doubles followed by startAngle and
		// sweepAngle.
		foreach (var sig in new (string name, (string, TypeSymbol)[] parameters)[]
		{
			("DrawArc", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("startAngle", TypeSymbol.Double), ("sweepAngle", TypeSymbol.Double)]),
			("FillArc", [("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("startAngle", TypeSymbol.Double), ("sweepAngle", TypeSymbol.Double)]),
		}) Sub(sig.name, sig.parameters);
		// Polygon members take a single parameter, an array of Double, rather than separate
		// coordinates.
		foreach (var sig in new (string name, (string, TypeSymbol)[] parameters)[]
		{
			("DrawPolygon", [("points", TypeSymbol.ArrayOf(TypeSymbol.Double))]),
			("FillPolygon", [("points", TypeSymbol.ArrayOf(TypeSymbol.Double))]),
		}) Sub(sig.name, sig.parameters);
		// Path-based drawing, filling and clipping take a GraphicsPath value, whose own members
		// are registered further down.
		Sub("DrawPath", ("path", TypeSymbol.GraphicsPath));
		Sub("FillPath", ("path", TypeSymbol.GraphicsPath));
		Sub("ClipToPath", ("path", TypeSymbol.GraphicsPath));
		// DrawText is registered three times, with three, four and five parameters, each adding
		// one trailing Double to the previous list.
		Sub("DrawText", ("text", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
		Sub("DrawText", ("text", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("wrapWidth", TypeSymbol.Double));
		Sub("DrawText", ("text", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("wrapWidth", TypeSymbol.Double), ("boundingHeight", TypeSymbol.Double));
		// Fun is used where a result is needed; TextWidth and TextHeight both return Double.
		Fun("TextWidth", TypeSymbol.Double, ("text", TypeSymbol.String));
		Fun("TextHeight", TypeSymbol.Double, ("text", TypeSymbol.String), ("wrapWidth", TypeSymbol.Double));
		Sub("Translate", ("dx", TypeSymbol.Double), ("dy", TypeSymbol.Double));
		Sub("Rotate", ("radians", TypeSymbol.Double));
		// This Rotate overload adds an origin point to the single-angle form above.
		Sub("Rotate", ("radians", TypeSymbol.Double), ("originX", TypeSymbol.Double), ("originY", TypeSymbol.Double));
		Sub("Scale", ("sx", TypeSymbol.Double), ("sy", TypeSymbol.Double));
		// With no tuples passed, Sub produces an empty parameter list for SaveState and
		// RestoreState.
		Sub("SaveState");
		Sub("RestoreState");
		Sub("SetLineDash", ("pattern", TypeSymbol.ArrayOf(TypeSymbol.Double)));
		// DrawPicture has four overloads of three, five, seven and nine parameters, each extending
		// the previous one with more trailing Doubles.
		Sub("DrawPicture", ("picture", TypeSymbol.Picture), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
		Sub("DrawPicture", ("picture", TypeSymbol.Picture), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("destWidth", TypeSymbol.Double), ("destHeight", TypeSymbol.Double));
		Sub("DrawPicture", ("picture", TypeSymbol.Picture), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("destWidth", TypeSymbol.Double), ("destHeight", TypeSymbol.Double), ("sourceX", TypeSymbol.Double), ("sourceY", TypeSymbol.Double));
		Sub("DrawPicture", ("picture", TypeSymbol.Picture), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("destWidth", TypeSymbol.Double), ("destHeight", TypeSymbol.Double), ("sourceX", TypeSymbol.Double), ("sourceY", TypeSymbol.Double), ("sourceWidth", TypeSymbol.Double), ("sourceHeight", TypeSymbol.Double));
		Sub("DrawAsset", ("assetName", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
		Sub("DrawAsset", ("assetName", TypeSymbol.String), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double));
		Sub("FillLinearGradient", ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("startColour", TypeSymbol.Colour), ("endColour", TypeSymbol.Colour));
		Sub("FillLinearGradient", ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("startColour", TypeSymbol.Colour), ("endColour", TypeSymbol.Colour), ("angleDegrees", TypeSymbol.Double));
		// This overload, five parameters with an Object array of stops, differs by count from the
		// six and seven parameter colour forms above; FillRadialGradient below follows the same
		// split.
		Sub("FillLinearGradient", ("x", TypeSymbol.Double), ("y", TypeSymbol.Double), ("width", TypeSymbol.Double), ("height", TypeSymbol.Double), ("stops", TypeSymbol.ArrayOf(TypeSymbol.Object)));
		Sub("FillRadialGradient", ("centerX", TypeSymbol.Double), ("centerY", TypeSymbol.Double), ("radius", TypeSymbol.Double), ("centreColour", TypeSymbol.Colour), ("edgeColour", TypeSymbol.Colour));
		Sub("FillRadialGradient", ("centerX", TypeSymbol.Double), ("centerY", TypeSymbol.Double), ("radius", TypeSymbol.Double), ("stops", TypeSymbol.ArrayOf(TypeSymbol.Object)));
		// The constructor is registered directly because it has no parameters and returns
		// GraphicsPath itself, which PathSub cannot express.
		r.RegisterMethod("GraphicsPath", "Constructor", [], TypeSymbol.GraphicsPath, isFunction: false, docComment: "Creates an empty mutable graphics path.");
		// PathSub registers GraphicsPath methods with a Void result, such as the point, curve and
		// arc builders here.
		PathSub("MoveToPoint", ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
		PathSub("AddLineToPoint", ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
		PathSub("AddCurveToPoint", ("cp1x", TypeSymbol.Double), ("cp1y", TypeSymbol.Double), ("cp2x", TypeSymbol.Double), ("cp2y", TypeSymbol.Double), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
		PathSub("AddQuadraticCurveToPoint", ("cpX", TypeSymbol.Double), ("cpY", TypeSymbol.Double), ("x", TypeSymbol.Double), ("y", TypeSymbol.Double));
		PathSub("AddArc", ("centerX", TypeSymbol.Double), ("centerY", TypeSymbol.Double), ("radius", TypeSymbol.Double), ("startAngle", TypeSymbol.Double), ("endAngle", TypeSymbol.Double));
		// The second AddArc overload appends a Boolean counterClockwise to the five Doubles of the
		// first.
		PathSub("AddArc", ("centerX", TypeSymbol.Double), ("centerY", TypeSymbol.Double), ("radius", TypeSymbol.Double), ("startAngle", TypeSymbol.Double), ("endAngle", TypeSymbol.Double), ("counterClockwise", TypeSymbol.Boolean));
		PathSub("Close");
		// Contains is registered directly because it returns Boolean, while PathSub always gives
		// Void.
		r.RegisterMethod("GraphicsPath", "Contains", [Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double)], TypeSymbol.Boolean, isFunction: false, docComment: "Returns True when the point is inside the path's non-zero fill.");
		// These calls register the LineDash, Picture and QR code picture members into the same
		// registry r.
		RegisterLineDashMembers(r);
		RegisterPictureMembers(r);
		RegisterQRCodePictureMembers(r);
		// Download is added to Picture by the literal name "Picture" in two overloads, the second
		// adding an Integer quality parameter.
		r.RegisterMethod("Picture", "Download", [Param("fileName", TypeSymbol.String)], TypeSymbol.Void, isFunction: false, docComment: "Downloads this Picture as PNG or JPEG through the current Web browser session.");
		r.RegisterMethod("Picture", "Download", [Param("fileName", TypeSymbol.String), Param("quality", TypeSymbol.Integer)], TypeSymbol.Void, isFunction: false, docComment: "Downloads this Picture through the current Web browser session with JPEG quality from 0 through 100.");

		// Graphics properties are writable unless marked read-only; Sub and Fun are Graphics
		// methods without and with a result, PathSub a GraphicsPath method.
		void Prop(string name, TypeSymbol type, bool readOnly = false)
			=> r.RegisterProperty(TypeSymbol.Graphics.Name, name, type, readOnly, false, "Canvas Graphics " + name + ".");
		// Sub is Fun with a Void result, so both share one registration path.
		void Sub(string name, params (string Name, TypeSymbol Type)[] parameters)
			=> Fun(name, TypeSymbol.Void, parameters);
		// Each (Name, Type) tuple becomes a parameter through Param, collected into a list in
		// order; the doc text is "Canvas Graphics." plus the name, so DrawLine gets "Canvas
		// Graphics.DrawLine.".
		void Fun(string name, TypeSymbol result, params (string Name, TypeSymbol Type)[] parameters)
			=> r.RegisterMethod(TypeSymbol.Graphics.Name, name, parameters.Select(parameter => Param(parameter.Name, parameter.Type)).ToList(), result, false, "Canvas Graphics." + name + ".");
		// Mirrors Fun for the GraphicsPath type with a fixed Void result; MoveToPoint, for
		// example, gets the doc text "GraphicsPath.MoveToPoint.".
		void PathSub(string name, params (string Name, TypeSymbol Type)[] parameters)
			=> r.RegisterMethod(TypeSymbol.GraphicsPath.Name, name, parameters.Select(parameter => Param(parameter.Name, parameter.Type)).ToList(), TypeSymbol.Void, false, "GraphicsPath." + name + ".");
	}
}
