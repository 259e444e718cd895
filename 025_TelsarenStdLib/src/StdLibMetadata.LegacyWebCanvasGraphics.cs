/*
 * Registers the script-visible Graphics type with the compiler's built-in type registry: its base
 * type, its canvas state properties, and its drawing commands, each returning Void. A local helper
 * turns parallel arrays of parameter types and parameter names into the registry's parameter list,
 * so each command is declared in one line. Several commands that share a signature are registered
 * in loops over their names. Overloads such as DrawText, DrawAsset and Rotate come from calling
 * the helper twice with the same name and different parameter lists. The registry passed in is the
 * only state this code touches.
 */
using System.Linq;

namespace Telsaren.StdLib
{
    /// <summary>
    /// Shared source for the TelsarenScript language metadata used by the runtime profiles.
    /// </summary>
    public static partial class StdLibMetadata
    {

        private static void RegisterLegacyWebCanvasGraphicsMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
        {
            // Pairs parameters[i] with names[i], so the two arrays must be the same length. A
            // names array shorter than parameters throws IndexOutOfRangeException when ToList runs
            // the projection, and extra names are ignored. For example, DrawLine's four Double
            // types and names x1, y1, x2, y2 become Param("x1", Double) through Param("y2",
            // Double).
            void Method(string name, Telsaren.Compiler.TypeSymbol[] parameters, string[] names)
            {
                // The description is built from the method name, so Clear gets "Appends the
                // bounded Canvas Clear command."
                r.RegisterMethod("Graphics", name, parameters.Select((type, index) => Param(names[index], type)).ToList(), Telsaren.Compiler.TypeSymbol.Void, description: $"Appends the bounded Canvas {name} command.");
            }

            // Sets the base of Graphics by name to Object.
            r.SetTypeBaseName(Telsaren.Compiler.TypeSymbol.Graphics.Name, Telsaren.Compiler.TypeSymbol.Object.Name);
            // Each tuple carries a property's name, type and writability. Only Width and Height
            // are registered as read-only; every other entry can be assigned from script.
            foreach (var property in new[]
            {
                (Name: "Width", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: true),
                (Name: "Height", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: true),
                (Name: "DrawingColour", Type: Telsaren.Compiler.TypeSymbol.Colour, ReadOnly: false),
                (Name: "PenSize", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "Opacity", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "AntiAlias", Type: Telsaren.Compiler.TypeSymbol.Boolean, ReadOnly: false),
                (Name: "LineCap", Type: Telsaren.Compiler.TypeSymbol.Integer, ReadOnly: false),
                (Name: "LineJoin", Type: Telsaren.Compiler.TypeSymbol.Integer, ReadOnly: false),
                (Name: "FontName", Type: Telsaren.Compiler.TypeSymbol.String, ReadOnly: false),
                (Name: "FontSize", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "Bold", Type: Telsaren.Compiler.TypeSymbol.Boolean, ReadOnly: false),
                (Name: "Italic", Type: Telsaren.Compiler.TypeSymbol.Boolean, ReadOnly: false),
                (Name: "TextAlignment", Type: Telsaren.Compiler.TypeSymbol.TextAlignment, ReadOnly: false),
                (Name: "VerticalTextAlignment", Type: Telsaren.Compiler.TypeSymbol.TextAlignment, ReadOnly: false),
                (Name: "ShadowColour", Type: Telsaren.Compiler.TypeSymbol.Colour, ReadOnly: false),
                (Name: "ShadowOffsetX", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "ShadowOffsetY", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "ShadowBlur", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
                (Name: "LineDashOffset", Type: Telsaren.Compiler.TypeSymbol.Double, ReadOnly: false),
            })
            {
                // Each description comes from one template, so PenSize is described as "Canvas
                // Graphics PenSize state."
                r.RegisterProperty("Graphics", property.Name, property.Type, property.ReadOnly, description: $"Canvas Graphics {property.Name} state.");
            }
            // LineDash is registered outside the loop because its type is an array of Double and
            // it needs its own description rather than the shared template.
            r.RegisterProperty("Graphics", "LineDash", Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.Double), false, description: "A bounded even-length array of dash and gap lengths.");

            Method("Clear", new[] { Telsaren.Compiler.TypeSymbol.Colour }, new[] { "colour" });
            Method("DrawLine", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x1", "y1", "x2", "y2" });
            // These six commands share the same four Double parameters, x, y, width and height,
            // and so are registered in one loop.
            foreach (var rectangleMethod in new[] { "DrawRectangle", "FillRectangle", "DrawOval", "FillOval", "Clip", "ClearRectangle" })
            {
                Method(rectangleMethod, new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "width", "height" });
            }
            // The rounded-rectangle pair adds a fifth Double, cornerRadius, after the rectangle
            // parameters.
            foreach (var roundMethod in new[] { "DrawRoundRectangle", "FillRoundRectangle" })
            {
                Method(roundMethod, new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "width", "height", "cornerRadius" });
            }
            // Circles take a centre-style x and y plus a radius, three Doubles in all.
            foreach (var circleMethod in new[] { "DrawCircle", "FillCircle" })
            {
                Method(circleMethod, new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "radius" });
            }
            // Arcs take the circle parameters plus start and end angles, and the parameter names
            // give these angles in radians.
            foreach (var arcMethod in new[] { "DrawArc", "FillArc" })
            {
                Method(arcMethod, new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "radius", "startRadians", "endRadians" });
            }
            foreach (var polygonMethod in new[] { "DrawPolygon", "FillPolygon" })
            {
                // Polygons take one flat array of Double named points, not separate coordinate
                // parameters.
                Method(polygonMethod, new[] { Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.Double) }, new[] { "points" });
            }
            Method("DrawText", new[] { Telsaren.Compiler.TypeSymbol.String, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "text", "x", "y" });
            // Adds a second DrawText overload with width and height after the three-parameter
            // form, so both signatures exist under one name.
            Method("DrawText", new[] { Telsaren.Compiler.TypeSymbol.String, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "text", "x", "y", "width", "height" });
            Method("DrawAsset", new[] { Telsaren.Compiler.TypeSymbol.String, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "assetName", "x", "y" });
            // A second DrawAsset overload likewise adds width and height to the position-only
            // form.
            Method("DrawAsset", new[] { Telsaren.Compiler.TypeSymbol.String, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "assetName", "x", "y", "width", "height" });
            Method("Translate", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "dx", "dy" });
            Method("Rotate", new[] { Telsaren.Compiler.TypeSymbol.Double }, new[] { "radians" });
            // Adds a Rotate overload with an explicit origin alongside the single-angle form.
            Method("Rotate", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "radians", "originX", "originY" });
            Method("Scale", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double }, new[] { "scaleX", "scaleY" });
            // Empty arrays give a command with no parameters; Select over an empty array yields an
            // empty list, so names is never indexed.
            Method("SaveState", System.Array.Empty<Telsaren.Compiler.TypeSymbol>(), System.Array.Empty<string>());
            Method("RestoreState", System.Array.Empty<Telsaren.Compiler.TypeSymbol>(), System.Array.Empty<string>());
            // Has seven parameters: a rectangle, two colours, then an angle in radians, in that
            // order.
            Method("FillLinearGradient", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Colour, Telsaren.Compiler.TypeSymbol.Colour, Telsaren.Compiler.TypeSymbol.Double }, new[] { "x", "y", "width", "height", "startColour", "endColour", "angleRadians" });
            // Has a centre, a radius, and inner and outer colours, five parameters in that order.
            Method("FillRadialGradient", new[] { Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Double, Telsaren.Compiler.TypeSymbol.Colour, Telsaren.Compiler.TypeSymbol.Colour }, new[] { "x", "y", "radius", "innerColour", "outerColour" });
        }
    }
}
