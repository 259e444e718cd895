/*
 * Registers the compile-time members of the desktop Canvas, the Graphics object its Paint event
 * hands over, and the TreeView with its TreeViewNode items. Canvas and TreeView name Control as
 * their base, while Graphics and TreeViewNode name Object. A Paint handler receives g, sets its
 * writable colour, pen, font and opacity properties, then calls its draw, fill, transform and
 * state methods. A tree is built with AddNode, on the view for roots and on nodes for children.
 * The view reports selection, expansion and drag reordering through events.
 */
namespace Telsaren.StdLib;
using Telsaren.Compiler;

/// <summary>
/// The desktop Canvas with the Graphics its Paint handler draws with, and the TreeView with its
/// nodes: the members Telsaren.StdLib.Desktop registers for them at run time.
/// </summary>
public static partial class StdLibMetadata
{
    private static void RegisterDesktopCanvasAndTreeViewMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("Canvas", "Control");
        r.RegisterMethod("Canvas", "Constructor", [], TypeSymbol.Canvas, false, "Creates a canvas; its Paint handler draws it.");
        r.RegisterProperty("Canvas", "AllowFocus", TypeSymbol.Boolean, true, false, "Whether the canvas takes keyboard focus.");
        r.RegisterProperty("Canvas", "AllowFocusRing", TypeSymbol.Boolean, true, false, "Whether the canvas shows a focus ring while focused.");
        // Paint is the only event on Canvas and passes one Graphics parameter named g, so all
        // drawing happens inside the handler.
        r.RegisterEvent("Canvas", "Paint", [Param("g", TypeSymbol.Graphics)],
            description: "Raised when the canvas shows, changes size or is refreshed; draw the canvas with g.");

        r.SetTypeBaseName("Graphics", TypeSymbol.Object.Name);
        // Width and Height are read-only and measured in logical pixels. The style properties that
        // follow are writable.
        r.RegisterProperty("Graphics", "Width", TypeSymbol.Double, true, false, "The width of the surface in logical pixels.");
        r.RegisterProperty("Graphics", "Height", TypeSymbol.Double, true, false, "The height of the surface in logical pixels.");
        r.RegisterProperty("Graphics", "DrawingColour", TypeSymbol.Colour, false, false, "The colour lines, shapes and text are drawn in.");
        r.RegisterProperty("Graphics", "PenSize", TypeSymbol.Double, false, false, "The width of lines and outlines. Default 1.");
        // Opacity runs from 0 for fully transparent to 1 for fully opaque, so 0.5 draws at half
        // strength.
        r.RegisterProperty("Graphics", "Opacity", TypeSymbol.Double, false, false, "Drawing opacity from 0 to 1. Default 1.");
        r.RegisterProperty("Graphics", "FontName", TypeSymbol.String, false, false, "The font family of drawn text; empty for the default font.");
        r.RegisterProperty("Graphics", "FontSize", TypeSymbol.Double, false, false, "The size of drawn text. Default 12.");
        r.RegisterProperty("Graphics", "Bold", TypeSymbol.Boolean, false, false, "Whether text is drawn bold.");
        r.RegisterProperty("Graphics", "Italic", TypeSymbol.Boolean, false, false, "Whether text is drawn italic.");
        // The four bounds parameters, x, y, width and height, are built once and handed to the
        // five rectangle, oval and clip methods in the loop below.
        var box = new List<ParameterDescriptor> { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("width", TypeSymbol.Double), Param("height", TypeSymbol.Double) };
        r.RegisterMethod("Graphics", "DrawLine", [Param("x1", TypeSymbol.Double), Param("y1", TypeSymbol.Double), Param("x2", TypeSymbol.Double), Param("y2", TypeSymbol.Double)],
            TypeSymbol.Void, false, "Draws a line between two points.");
        // Each tuple pairs a method name with its description, so another method that takes bounds
        // needs only one more tuple.
        foreach (var (name, text) in new[]
        {
            ("DrawRectangle", "Draws the outline of a rectangle inside the bounds."), ("FillRectangle", "Fills a rectangle."),
            ("DrawOval", "Draws the outline of an oval inside the bounds."), ("FillOval", "Fills an oval."), ("Clip", "Clips later drawing to a rectangle."),
        })
            r.RegisterMethod("Graphics", name, box, TypeSymbol.Void, false, text);
        // The spread [.. box, ...] builds a fresh list with cornerRadius appended, so box itself
        // keeps its four parameters.
        r.RegisterMethod("Graphics", "DrawRoundRectangle", [.. box, Param("cornerRadius", TypeSymbol.Double)], TypeSymbol.Void, false, "Draws the outline of a rounded rectangle.");
        r.RegisterMethod("Graphics", "FillRoundRectangle", [.. box, Param("cornerRadius", TypeSymbol.Double)], TypeSymbol.Void, false, "Fills a rounded rectangle.");
        // Circles take a centre and a radius instead of the bounds box. A circle at (50, 50) with
        // radius 20 covers 30 to 70 on both axes.
        var circle = new List<ParameterDescriptor> { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double), Param("radius", TypeSymbol.Double) };
        r.RegisterMethod("Graphics", "DrawCircle", circle, TypeSymbol.Void, false, "Draws the outline of a circle centred at (x, y).");
        r.RegisterMethod("Graphics", "FillCircle", circle, TypeSymbol.Void, false, "Fills a circle centred at (x, y).");
        // Polygon points come as one flat Double array of alternating x and y values. The triangle
        // (0, 0), (10, 0), (5, 8) is passed as [0, 0, 10, 0, 5, 8].
        r.RegisterMethod("Graphics", "DrawPolygon", [Param("points", TypeSymbol.ArrayOf(TypeSymbol.Double))], TypeSymbol.Void, false, "Draws a polygon outline from [x1, y1, x2, y2, …].");
        r.RegisterMethod("Graphics", "FillPolygon", [Param("points", TypeSymbol.ArrayOf(TypeSymbol.Double))], TypeSymbol.Void, false, "Fills a polygon from [x1, y1, x2, y2, …].");
        // DrawText anchors text at its top left corner. TextWidth measures in the current
        // FontName, FontSize, Bold and Italic, so set those before measuring.
        r.RegisterMethod("Graphics", "DrawText", [Param("text", TypeSymbol.String), Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double)],
            TypeSymbol.Void, false, "Draws text with its top left corner at (x, y).");
        r.RegisterMethod("Graphics", "TextWidth", [Param("text", TypeSymbol.String)], TypeSymbol.Double, false, "The width of the text in the current font.");
        // Translate, Rotate and Scale change the coordinate system for later calls. SaveState and
        // RestoreState bracket such changes, and RestoreState takes the most recently saved state,
        // so saves nest like a stack.
        r.RegisterMethod("Graphics", "Translate", [Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double)], TypeSymbol.Void, false, "Moves the origin.");
        r.RegisterMethod("Graphics", "Rotate", [Param("radians", TypeSymbol.Double)], TypeSymbol.Void, false, "Rotates the coordinate system.");
        r.RegisterMethod("Graphics", "Scale", [Param("sx", TypeSymbol.Double), Param("sy", TypeSymbol.Double)], TypeSymbol.Void, false, "Scales the coordinate system.");
        r.RegisterMethod("Graphics", "SaveState", [], TypeSymbol.Void, false, "Saves the drawing state (colour, pen, font, transforms, clips).");
        r.RegisterMethod("Graphics", "RestoreState", [], TypeSymbol.Void, false, "Restores the most recently saved drawing state.");
        r.RegisterMethod("Graphics", "Clear", [Param("colour", TypeSymbol.Colour)], TypeSymbol.Void, false, "Fills the whole surface with the colour.");

        r.SetTypeBaseName("TreeView", "Control");
        // TreeView has two AddNode overloads, told apart by a String or a TreeViewNode argument.
        // Both return the root node, so children can be added to the result at once.
        r.RegisterMethod("TreeView", "Constructor", [], TypeSymbol.TreeView, false, "Creates an empty tree; AddNode fills it.");
        r.RegisterMethod("TreeView", "AddNode", [Param("text", TypeSymbol.String)], TypeSymbol.TreeViewNode, false, "Adds a root node with the text and gives it.");
        // A node already in a tree is moved rather than added twice, so it leaves its old place.
        r.RegisterMethod("TreeView", "AddNode", [Param("node", TypeSymbol.TreeViewNode)], TypeSymbol.TreeViewNode, false, "Adds the node as the last root; a node already in a tree moves.");
        r.RegisterMethod("TreeView", "RemoveAllNodes", [], TypeSymbol.Void, false, "Removes every node.");
        // Roots are reached by index from RootNodeAt, with RootNodeCount giving how many there
        // are. An index with no node gives Nothing.
        r.RegisterMethod("TreeView", "RootNodeAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.TreeViewNode, false, "The root node at the index, or Nothing.");
        r.RegisterProperty("TreeView", "RootNodeCount", TypeSymbol.Integer, true, false, "The number of root nodes.");
        // Assigning Text selects the first node whose text matches, so where texts repeat, later
        // nodes with the same text cannot be selected this way.
        r.RegisterProperty("TreeView", "Text", TypeSymbol.String, false, false, "The selected node's text, or an empty string; assigning selects the first node with that text.");
        r.RegisterProperty("TreeView", "SelectedNode", TypeSymbol.TreeViewNode, false, false, "The selected node, or Nothing.");
        // SelectionMode is registered with String as an additional setter input type, so a String
        // can be assigned as well as a SelectionMode value.
        r.RegisterProperty("TreeView", "SelectionMode", TypeSymbol.SelectionMode, false, false, "Single or Multiple selection.",
            additionalSetterInputType: TypeSymbol.String);
        r.RegisterProperty("TreeView", "RowHeight", TypeSymbol.Integer, false, false, "The least height of a row in logical pixels.");
        r.RegisterProperty("TreeView", "AllowDragReorder", TypeSymbol.Boolean, false, false, "Whether the user may drag nodes into another order.");
        r.RegisterEvent("TreeView", "SelectionChanged", [], description: "Raised after the selection changes.");
        r.RegisterEvent("TreeView", "NodeExpanded", [Param("node", TypeSymbol.TreeViewNode)], description: "Raised after a node's children show.");
        r.RegisterEvent("TreeView", "NodeCollapsed", [Param("node", TypeSymbol.TreeViewNode)], description: "Raised after a node's children hide.");

        // NodeDragReordered gives the moved node, its new parent and its new index. newParent is
        // Nothing when the node became a root.
        r.RegisterEvent("TreeView", "NodeDragReordered", [Param("node", TypeSymbol.TreeViewNode), Param("newParent", TypeSymbol.TreeViewNode), Param("newIndex", TypeSymbol.Integer)],
            description: "Raised after the user drags a node to another place; newParent is Nothing when it became a root.");

        r.SetTypeBaseName("TreeViewNode", TypeSymbol.Object.Name);
        // Unlike the TreeView constructor, this one requires the text. The node stays outside any
        // tree until an AddNode call places it.
        r.RegisterMethod("TreeViewNode", "Constructor", [Param("text", TypeSymbol.String)], TypeSymbol.TreeViewNode, false, "Creates a detached node with the text.");
        r.RegisterProperty("TreeViewNode", "Text", TypeSymbol.String, false, false, "The node's text.");
        r.RegisterProperty("TreeViewNode", "Tag", TypeSymbol.Object, false, false, "Application data kept with the node.");
        r.RegisterProperty("TreeViewNode", "IsExpanded", TypeSymbol.Boolean, false, false, "Whether the node's children show.");
        // ChildCount and Parent are read-only, and they follow from where AddNode put the node.
        // Parent is Nothing for a root.
        r.RegisterProperty("TreeViewNode", "ChildCount", TypeSymbol.Integer, true, false, "The number of children.");
        r.RegisterProperty("TreeViewNode", "Parent", TypeSymbol.TreeViewNode, true, false, "The parent node, or Nothing for a root.");
        r.RegisterMethod("TreeViewNode", "AddNode", [Param("text", TypeSymbol.String)], TypeSymbol.TreeViewNode, false, "Adds a child with the text and gives it.");
        r.RegisterMethod("TreeViewNode", "AddNode", [Param("node", TypeSymbol.TreeViewNode)], TypeSymbol.TreeViewNode, false, "Adds the node as the last child; a node already in a tree moves.");
        // ChildAt works like RootNodeAt one level down and gives Nothing for an index with no
        // child.
        r.RegisterMethod("TreeViewNode", "ChildAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.TreeViewNode, false, "The child at the index, or Nothing.");
    }
}
