/*
 * Declares the script-visible members of the built-in XMLNode and HTMLDocument types by recording
 * metadata in a BuiltInTypeRegistry. Each registration call passes the owning type name, the
 * member name, the parameter list built with Param, the result TypeSymbol, a static flag for
 * methods and a summary string. Neither method returns anything or reads state: both only write
 * into the registry passed to them. Behavior such as throwing or returning Nothing is recorded
 * only in the summary text.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers constructors, a static parser, node-kind flags, attribute access, child
    /// navigation, mutation, namespace parts and serialization for XMLNode, grouped in that order.
    /// </summary>
    private static void RegisterXMLNodeMembers(BuiltInTypeRegistry r)
    {
        // Constructors are registered with isStatic false and return XMLNode itself; the second
        // entry under the same name adds a textContent parameter, so two arities are exposed.
        r.RegisterMethod("XMLNode", "Constructor", [Param("name", TypeSymbol.String)],
            TypeSymbol.XMLNode, isStatic: false,
            summary: "Creates an empty XML element with the given tag name.");
        r.RegisterMethod("XMLNode", "Constructor", [Param("name", TypeSymbol.String), Param("textContent", TypeSymbol.String)],
            TypeSymbol.XMLNode, isStatic: false,
            summary: "Creates an XML element with the given tag name and text content.");
        // Unlike the constructors, Parse is flagged static, so it is a type-level factory that
        // takes the raw XML text.
        r.RegisterMethod("XMLNode", "Parse", [Param("text", TypeSymbol.String)],
            TypeSymbol.XMLNode, isStatic: true,
            summary: "Parses an XML string and returns the root element. Throws InvalidArgumentException on malformed XML.");
        // Every RegisterProperty call in this file passes the same true, false pair after the
        // property type.
        r.RegisterProperty("XMLNode", "Name", TypeSymbol.String, true, false,
            summary: "The tag name for element nodes; empty string for other node types.");
        r.RegisterProperty("XMLNode", "TextContent", TypeSymbol.String, true, false,
            summary: "The concatenated text content of this node.");
        // NodeType is typed as a plain String, so the six kinds listed in the summary are not
        // enforced by the type system; IsElement, IsText and IsComment offer Boolean checks for
        // three of them.
        r.RegisterProperty("XMLNode", "NodeType", TypeSymbol.String, true, false,
            summary: "The node type: \"Element\", \"Text\", \"Comment\", \"CDATA\", \"Document\", or \"ProcessingInstruction\".");
        r.RegisterProperty("XMLNode", "IsElement", TypeSymbol.Boolean, true, false,
            summary: "True if this is an element node.");
        r.RegisterProperty("XMLNode", "IsText", TypeSymbol.Boolean, true, false,
            summary: "True if this is a text node.");
        r.RegisterProperty("XMLNode", "IsComment", TypeSymbol.Boolean, true, false,
            summary: "True if this is a comment node.");
        // Attribute methods
        r.RegisterMethod("XMLNode", "Attribute", [Param("name", TypeSymbol.String)],
            TypeSymbol.String, isStatic: false,
            summary: "Returns the value of the named attribute. Throws KeyNotFoundException if missing.");
        // HasAttribute lets a caller test first, since the Attribute summary above promises a
        // KeyNotFoundException for a missing name.
        r.RegisterMethod("XMLNode", "HasAttribute", [Param("name", TypeSymbol.String)],
            TypeSymbol.Boolean, isStatic: false,
            summary: "Returns True if the element has the named attribute.");
        // TypeSymbol.ArrayOf wraps the element type, here String, to give an array type for the
        // property.
        r.RegisterProperty("XMLNode", "AttributeNames", TypeSymbol.ArrayOf(TypeSymbol.String), true, false,
            summary: "Array of attribute name strings.");
        r.RegisterProperty("XMLNode", "AttributeCount", TypeSymbol.Integer, true, false,
            summary: "Number of attributes on this element.");
        // Returns Void, so scripts cannot chain calls; per the summary it both adds new names and
        // overwrites existing ones.
        r.RegisterMethod("XMLNode", "SetAttribute", [Param("name", TypeSymbol.String), Param("value", TypeSymbol.String)],
            TypeSymbol.Void, isStatic: false,
            summary: "Sets or adds an attribute with the given name and value.");
        r.RegisterMethod("XMLNode", "RemoveAttribute", [Param("name", TypeSymbol.String)],
            TypeSymbol.Void, isStatic: false,
            summary: "Removes the named attribute. Throws KeyNotFoundException if missing.");
        // Child access
        r.RegisterProperty("XMLNode", "Children", TypeSymbol.ArrayOf(TypeSymbol.XMLNode), true, false,
            summary: "Array of all direct child XMLNodes.");
        r.RegisterProperty("XMLNode", "ChildCount", TypeSymbol.Integer, true, false,
            summary: "Number of direct children.");
        r.RegisterProperty("XMLNode", "HasChildren", TypeSymbol.Boolean, true, false,
            summary: "True if the element has children.");
        // FirstChild and LastChild are documented to throw on an empty element; HasChildren or
        // ChildCount can guard them.
        r.RegisterProperty("XMLNode", "FirstChild", TypeSymbol.XMLNode, true, false,
            summary: "The first child node. Throws if the element has no children.");
        r.RegisterProperty("XMLNode", "LastChild", TypeSymbol.XMLNode, true, false,
            summary: "The last child node. Throws if the element has no children.");
        // ChildAt takes an Integer index into the direct children only, matching the order of
        // Children.
        r.RegisterMethod("XMLNode", "ChildAt", [Param("index", TypeSymbol.Integer)],
            TypeSymbol.XMLNode, isStatic: false,
            summary: "Returns the child node at the given index. Throws IndexOutOfRangeException if out of bounds.");
        // Parent is documented to throw on the root rather than return Nothing.
        r.RegisterProperty("XMLNode", "Parent", TypeSymbol.XMLNode, true, false,
            summary: "The parent node. Throws if this is the root node.");
        // Element returns a single node and is documented to throw when none matches, whereas
        // Elements returns an array that can be empty.
        r.RegisterMethod("XMLNode", "Element", [Param("name", TypeSymbol.String)],
            TypeSymbol.XMLNode, isStatic: false,
            summary: "Returns the first direct child element with the given tag name. Throws KeyNotFoundException if not found.");
        r.RegisterMethod("XMLNode", "Elements", [Param("name", TypeSymbol.String)],
            TypeSymbol.ArrayOf(TypeSymbol.XMLNode), isStatic: false,
            summary: "Returns an Array of all direct child elements with the given tag name.");
        // Descendants differs from Elements by searching recursively below direct children.
        r.RegisterMethod("XMLNode", "Descendants", [Param("name", TypeSymbol.String)],
            TypeSymbol.ArrayOf(TypeSymbol.XMLNode), isStatic: false,
            summary: "Returns an Array of all descendant elements (recursive) with the given tag name.");
        // Mutation
        r.RegisterMethod("XMLNode", "AppendChild", [Param("child", TypeSymbol.XMLNode)],
            TypeSymbol.Void, isStatic: false,
            summary: "Appends an XMLNode as the last child of this element.");
        r.RegisterMethod("XMLNode", "PrependChild", [Param("child", TypeSymbol.XMLNode)],
            TypeSymbol.Void, isStatic: false,
            summary: "Inserts an XMLNode as the first child of this element.");
        // RemoveChildAt uses the same index rules as ChildAt, throwing when out of bounds.
        r.RegisterMethod("XMLNode", "RemoveChildAt", [Param("index", TypeSymbol.Integer)],
            TypeSymbol.Void, isStatic: false,
            summary: "Removes the child at the given index. Throws IndexOutOfRangeException if out of bounds.");
        // An empty collection expression registers RemoveChildren as taking no parameters.
        r.RegisterMethod("XMLNode", "RemoveChildren", [],
            TypeSymbol.Void, isStatic: false,
            summary: "Removes all children from this element.");
        // Per its summary, SetTextContent replaces every existing child rather than appending
        // text.
        r.RegisterMethod("XMLNode", "SetTextContent", [Param("text", TypeSymbol.String)],
            TypeSymbol.Void, isStatic: false,
            summary: "Replaces all children with the given text content.");
        // Namespace
        r.RegisterProperty("XMLNode", "Namespace", TypeSymbol.String, true, false,
            summary: "The namespace URI of this element, or empty string if none.");
        // LocalName pairs with Namespace to split a qualified tag name.
        r.RegisterProperty("XMLNode", "LocalName", TypeSymbol.String, true, false,
            summary: "The tag name without namespace prefix.");
        // Serialization
        r.RegisterMethod("XMLNode", "ToFormattedString", [], TypeSymbol.String, isStatic: false,
            summary: "Returns pretty-printed XML with indentation.");
    }


    /// <summary>
    /// Registers parsing entry points, the base URL, text and structural accessors, and
    /// CSS-selector queries for HTMLDocument.
    /// </summary>
    private static void RegisterHTMLDocumentMembers(BuiltInTypeRegistry r)
    {
        // Constructor and Parse are each registered in a one-argument and a two-argument form; the
        // second form takes a baseUrl, and the summaries say parsing never throws.
        r.RegisterMethod("HTMLDocument", "Constructor", [Param("html", TypeSymbol.String)],
            TypeSymbol.HTMLDocument, isStatic: false,
            summary: "Parses an HTML string into an HTMLDocument. Malformed HTML is recovered the way a browser does; parsing never throws.");
        r.RegisterMethod("HTMLDocument", "Constructor", [Param("html", TypeSymbol.String), Param("baseUrl", TypeSymbol.String)],
            TypeSymbol.HTMLDocument, isStatic: false,
            summary: "Parses HTML and records a base URL for HTMLElement.AbsoluteURL. An empty base URL means unknown. Parsing is inert and recovers malformed HTML.");
        // Parse mirrors the constructor pair but is flagged static, returning an HTMLDocument from
        // the type itself.
        r.RegisterMethod("HTMLDocument", "Parse", [Param("html", TypeSymbol.String)],
            TypeSymbol.HTMLDocument, isStatic: true,
            summary: "Parses an HTML string into an HTMLDocument using browser-grade parsing. Malformed HTML is recovered the way a browser does; parsing never throws.");
        r.RegisterMethod("HTMLDocument", "Parse", [Param("html", TypeSymbol.String), Param("baseUrl", TypeSymbol.String)],
            TypeSymbol.HTMLDocument, isStatic: true,
            summary: "Parses HTML and records a base URL for HTMLElement.AbsoluteURL. An empty base URL means unknown. Parsing is inert and recovers malformed HTML.");
        // BaseURL reads back the baseUrl given to the two-argument Parse or Constructor; the
        // summary gives an empty string when none was supplied.
        r.RegisterProperty("HTMLDocument", "BaseURL", TypeSymbol.String, true, false,
            summary: "The base URL recorded by Parse or Constructor for HTMLElement.AbsoluteURL, or an empty string when unknown.");
        // VisibleText is documented with a fallback chain: body first, then the root, then an
        // empty string.
        r.RegisterProperty("HTMLDocument", "VisibleText", TypeSymbol.String, true, false,
            summary: "The body's VisibleText, falling back to the root, or an empty string if neither exists. Hidden and never-rendered subtrees are excluded; stylesheets are not evaluated. Never throws.");
        r.RegisterProperty("HTMLDocument", "Title", TypeSymbol.String, true, false,
            summary: "The text of the document's <title> element, or an empty string if there is none.");
        // Head and Body are documented to yield Nothing when absent, while Root has no such case
        // in its summary.
        r.RegisterProperty("HTMLDocument", "Head", TypeSymbol.HTMLElement, true, false,
            summary: "The document's <head> element, or Nothing if the document has none.");
        r.RegisterProperty("HTMLDocument", "Body", TypeSymbol.HTMLElement, true, false,
            summary: "The document's <body> element, or Nothing if the document has none.");
        r.RegisterProperty("HTMLDocument", "Root", TypeSymbol.HTMLElement, true, false,
            summary: "The document's <html> root element.");
        // SelectFirst returns a single HTMLElement and is documented to yield Nothing on no match,
        // but to throw on an invalid selector.
        r.RegisterMethod("HTMLDocument", "SelectFirst", [Param("cssSelector", TypeSymbol.String)],
            TypeSymbol.HTMLElement, isStatic: false,
            summary: "Returns the first element matching the CSS selector, or Nothing. Throws InvalidArgumentException for an invalid selector.");
        // SelectAll returns an array of HTMLElement in document order and shares the
        // invalid-selector exception with SelectFirst.
        r.RegisterMethod("HTMLDocument", "SelectAll", [Param("cssSelector", TypeSymbol.String)],
            TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), isStatic: false,
            summary: "Returns an Array of all elements matching the CSS selector, in document order. Throws InvalidArgumentException for an invalid selector.");
    }
}
