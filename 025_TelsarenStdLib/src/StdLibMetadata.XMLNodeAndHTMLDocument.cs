/*
 * Fills a BuiltInTypeRegistry with the script-visible members of two built-in types, XMLNode and
 * HTMLDocument, by calling RegisterMethod or RegisterProperty once per member. Each call gives the
 * member's parameters, its result TypeSymbol and a doc summary. Each private method uses the
 * registry passed in as its only state and only adds entries to it. Every property in both methods
 * is read-only, so scripts change an XMLNode only through methods such as SetAttribute,
 * AppendChild or SetTextContent. The exceptions and fallbacks named in the summaries are plain
 * text here and are not enforced by these calls.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers stdlib metadata (built-ins, enums, type members) into a <see cref="BuiltInTypeRegistry"/>.
/// </summary>
public static partial class StdLibMetadata
{
    // Begin generated builtin methods
    private static void RegisterXMLNodeMembers(BuiltInTypeRegistry r)
    {
        // The two Constructor registrations share a name and return type and differ only in their
        // parameter lists, one string against two, so together they describe a one-argument and a
        // two-argument form.
        r.RegisterMethod("XMLNode", "Constructor", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            }, TypeSymbol.XMLNode, docSummary: "Creates an empty XML element with the given tag name.");
        r.RegisterMethod("XMLNode", "Constructor", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            Param("textContent", TypeSymbol.String),
            }, TypeSymbol.XMLNode, docSummary: "Creates an XML element with the given tag name and text content.");
        // Parse is the only XMLNode member marked isShared, unlike the constructors and every
        // instance member; its summary names InvalidArgumentException for malformed input.
        r.RegisterMethod("XMLNode", "Parse", new List<ParameterDescriptor>
            {
            Param("text", TypeSymbol.String),
            }, TypeSymbol.XMLNode, isShared: true, docSummary: "Parses an XML string and returns the root element. Throws InvalidArgumentException on malformed XML.");
        // Name, TextContent and NodeType are all typed String, so NodeType yields one of six text
        // labels rather than an enum value, and script code compares it against literal text such
        // as "Element".
        r.RegisterProperty("XMLNode", "Name", TypeSymbol.String, isReadOnly: true, docSummary: "The tag name for element nodes; empty string for other node types.");
        r.RegisterProperty("XMLNode", "TextContent", TypeSymbol.String, isReadOnly: true, docSummary: "The concatenated text content of this node.");
        r.RegisterProperty("XMLNode", "NodeType", TypeSymbol.String, isReadOnly: true, docSummary: "The node type: \"Element\", \"Text\", \"Comment\", \"CDATA\", \"Document\", or \"ProcessingInstruction\".");
        // IsElement, IsText and IsComment cover three of the six NodeType labels; CDATA, Document
        // and ProcessingInstruction nodes have no boolean of their own and must be told apart
        // through NodeType.
        r.RegisterProperty("XMLNode", "IsElement", TypeSymbol.Boolean, isReadOnly: true, docSummary: "True if this is an element node.");
        r.RegisterProperty("XMLNode", "IsText", TypeSymbol.Boolean, isReadOnly: true, docSummary: "True if this is a text node.");
        r.RegisterProperty("XMLNode", "IsComment", TypeSymbol.Boolean, isReadOnly: true, docSummary: "True if this is a comment node.");
        // By their summaries, Attribute throws KeyNotFoundException on a missing name while
        // HasAttribute returns False, so a guarded lookup calls HasAttribute first.
        r.RegisterMethod("XMLNode", "Attribute", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            }, TypeSymbol.String, docSummary: "Returns the value of the named attribute. Throws KeyNotFoundException if missing.");
        r.RegisterMethod("XMLNode", "HasAttribute", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            }, TypeSymbol.Boolean, docSummary: "Returns True if the element has the named attribute.");
        // ArrayOf wraps the element TypeSymbol, so AttributeNames is typed Array of String and
        // Children below is typed Array of XMLNode.
        r.RegisterProperty("XMLNode", "AttributeNames", TypeSymbol.ArrayOf(TypeSymbol.String), isReadOnly: true, docSummary: "Array of attribute name strings.");
        r.RegisterProperty("XMLNode", "AttributeCount", TypeSymbol.Integer, isReadOnly: true, docSummary: "Number of attributes on this element.");
        // SetAttribute both adds and overwrites, whereas RemoveAttribute throws on a missing name,
        // so removing is not the exact inverse of setting when the attribute may be absent.
        r.RegisterMethod("XMLNode", "SetAttribute", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            Param("value", TypeSymbol.String),
            }, TypeSymbol.Void, docSummary: "Sets or adds an attribute with the given name and value.");
        r.RegisterMethod("XMLNode", "RemoveAttribute", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            }, TypeSymbol.Void, docSummary: "Removes the named attribute. Throws KeyNotFoundException if missing.");
        // ChildCount and HasChildren let a caller check for children before reading FirstChild or
        // LastChild, whose summaries say they throw on an element with no children.
        r.RegisterProperty("XMLNode", "Children", TypeSymbol.ArrayOf(TypeSymbol.XMLNode), isReadOnly: true, docSummary: "Array of all direct child XMLNodes.");
        r.RegisterProperty("XMLNode", "ChildCount", TypeSymbol.Integer, isReadOnly: true, docSummary: "Number of direct children.");
        r.RegisterProperty("XMLNode", "HasChildren", TypeSymbol.Boolean, isReadOnly: true, docSummary: "True if the element has children.");
        r.RegisterProperty("XMLNode", "FirstChild", TypeSymbol.XMLNode, isReadOnly: true, docSummary: "The first child node. Throws if the element has no children.");
        r.RegisterProperty("XMLNode", "LastChild", TypeSymbol.XMLNode, isReadOnly: true, docSummary: "The last child node. Throws if the element has no children.");
        // By its summary, ChildAt throws IndexOutOfRangeException for any index outside the child
        // list, so ChildCount is the bound for a loop over it.
        r.RegisterMethod("XMLNode", "ChildAt", new List<ParameterDescriptor>
            {
            Param("index", TypeSymbol.Integer),
            }, TypeSymbol.XMLNode, docSummary: "Returns the child node at the given index. Throws IndexOutOfRangeException if out of bounds.");
        // Parent throws at the root instead of returning an empty value, so climbing the tree
        // needs a stopping rule other than a missing parent.
        r.RegisterProperty("XMLNode", "Parent", TypeSymbol.XMLNode, isReadOnly: true, docSummary: "The parent node. Throws if this is the root node.");
        // Element, Elements and Descendants all filter by tag name: Element returns one direct
        // child and throws when none matches, Elements returns every direct match as an array, and
        // Descendants searches recursively below this node.
        r.RegisterMethod("XMLNode", "Element", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            }, TypeSymbol.XMLNode, docSummary: "Returns the first direct child element with the given tag name. Throws KeyNotFoundException if not found.");
        r.RegisterMethod("XMLNode", "Elements", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            }, TypeSymbol.ArrayOf(TypeSymbol.XMLNode), docSummary: "Returns an Array of all direct child elements with the given tag name.");
        r.RegisterMethod("XMLNode", "Descendants", new List<ParameterDescriptor>
            {
            Param("name", TypeSymbol.String),
            }, TypeSymbol.ArrayOf(TypeSymbol.XMLNode), docSummary: "Returns an Array of all descendant elements (recursive) with the given tag name.");
        // AppendChild, PrependChild, RemoveChildAt and RemoveChildren are the registered ways to
        // change the child list, apart from SetTextContent replacing it wholesale.
        r.RegisterMethod("XMLNode", "AppendChild", new List<ParameterDescriptor>
            {
            Param("child", TypeSymbol.XMLNode),
            }, TypeSymbol.Void, docSummary: "Appends an XMLNode as the last child of this element.");
        r.RegisterMethod("XMLNode", "PrependChild", new List<ParameterDescriptor>
            {
            Param("child", TypeSymbol.XMLNode),
            }, TypeSymbol.Void, docSummary: "Inserts an XMLNode as the first child of this element.");
        r.RegisterMethod("XMLNode", "RemoveChildAt", new List<ParameterDescriptor>
            {
            Param("index", TypeSymbol.Integer),
            }, TypeSymbol.Void, docSummary: "Removes the child at the given index. Throws IndexOutOfRangeException if out of bounds.");
        // An empty parameter list, not null, registers RemoveChildren as taking no arguments;
        // ToFormattedString uses the same form.
        r.RegisterMethod("XMLNode", "RemoveChildren", new List<ParameterDescriptor>
            {
            }, TypeSymbol.Void, docSummary: "Removes all children from this element.");
        r.RegisterMethod("XMLNode", "SetTextContent", new List<ParameterDescriptor>
            {
            Param("text", TypeSymbol.String),
            }, TypeSymbol.Void, docSummary: "Replaces all children with the given text content.");
        // LocalName drops any namespace prefix and Namespace falls back to an empty string, so
        // neither is described as throwing on an element without a namespace.
        r.RegisterProperty("XMLNode", "Namespace", TypeSymbol.String, isReadOnly: true, docSummary: "The namespace URI of this element, or empty string if none.");
        r.RegisterProperty("XMLNode", "LocalName", TypeSymbol.String, isReadOnly: true, docSummary: "The tag name without namespace prefix.");
        r.RegisterMethod("XMLNode", "ToFormattedString", new List<ParameterDescriptor>
            {
            }, TypeSymbol.String, docSummary: "Returns pretty-printed XML with indentation.");
    }

    /// <summary>
    /// Registers HTMLDocument in the same manner; unlike XMLNode it has no mutating members, only
    /// constructors, parsers, read-only properties and two selector queries.
    /// </summary>
    private static void RegisterHTMLDocumentMembers(BuiltInTypeRegistry r)
    {
        // The one-argument Constructor and Parse forms take no base URL; the two-argument forms
        // record one for HTMLElement.AbsoluteURL, and an empty string there means the base is
        // unknown.
        r.RegisterMethod("HTMLDocument", "Constructor", new List<ParameterDescriptor>
            {
            Param("html", TypeSymbol.String),
            }, TypeSymbol.HTMLDocument, docSummary: "Parses an HTML string into an HTMLDocument. Malformed HTML is recovered the way a browser does; parsing never throws.");
        r.RegisterMethod("HTMLDocument", "Constructor", new List<ParameterDescriptor>
            {
            Param("html", TypeSymbol.String),
            Param("baseUrl", TypeSymbol.String),
            }, TypeSymbol.HTMLDocument, docSummary: "Parses HTML and records a base URL for HTMLElement.AbsoluteURL. An empty base URL means unknown. Parsing is inert and recovers malformed HTML.");
        // Parse repeats the constructor pair with isShared set, giving entries with the same
        // parameter lists and the same HTMLDocument result as the constructors.
        r.RegisterMethod("HTMLDocument", "Parse", new List<ParameterDescriptor>
            {
            Param("html", TypeSymbol.String),
            }, TypeSymbol.HTMLDocument, isShared: true, docSummary: "Parses an HTML string into an HTMLDocument using browser-grade parsing. Malformed HTML is recovered the way a browser does; parsing never throws.");
        r.RegisterMethod("HTMLDocument", "Parse", new List<ParameterDescriptor>
            {
            Param("html", TypeSymbol.String),
            Param("baseUrl", TypeSymbol.String),
            }, TypeSymbol.HTMLDocument, isShared: true, docSummary: "Parses HTML and records a base URL for HTMLElement.AbsoluteURL. An empty base URL means unknown. Parsing is inert and recovers malformed HTML.");
        // By its summary, BaseURL returns the base URL recorded by the two-argument Constructor or
        // Parse, and an empty string when it is unknown.
        r.RegisterProperty("HTMLDocument", "BaseURL", TypeSymbol.String, isReadOnly: true, docSummary: "The base URL recorded by Parse or Constructor for HTMLElement.AbsoluteURL, or an empty string when unknown.");
        // VisibleText falls back from the body to the root and then to an empty string, and its
        // summary says it never throws, so it can be read without checking Body first.
        r.RegisterProperty("HTMLDocument", "VisibleText", TypeSymbol.String, isReadOnly: true, docSummary: "The body's VisibleText, falling back to the root, or an empty string if neither exists. Hidden and never-rendered subtrees are excluded; stylesheets are not evaluated. Never throws.");
        r.RegisterProperty("HTMLDocument", "Title", TypeSymbol.String, isReadOnly: true, docSummary: "The text of the document's <title> element, or an empty string if there is none.");
        // By their summaries, Head and Body may be Nothing while Root carries no such note, so
        // script code should test Head and Body before using them.
        r.RegisterProperty("HTMLDocument", "Head", TypeSymbol.HTMLElement, isReadOnly: true, docSummary: "The document's <head> element, or Nothing if the document has none.");
        r.RegisterProperty("HTMLDocument", "Body", TypeSymbol.HTMLElement, isReadOnly: true, docSummary: "The document's <body> element, or Nothing if the document has none.");
        r.RegisterProperty("HTMLDocument", "Root", TypeSymbol.HTMLElement, isReadOnly: true, docSummary: "The document's <html> root element.");
        // SelectFirst returns one HTMLElement or Nothing when nothing matches, and SelectAll
        // returns an array in document order; both throw InvalidArgumentException on a bad
        // selector, unlike parsing, which never throws.
        r.RegisterMethod("HTMLDocument", "SelectFirst", new List<ParameterDescriptor>
            {
            Param("cssSelector", TypeSymbol.String),
            }, TypeSymbol.HTMLElement, docSummary: "Returns the first element matching the CSS selector, or Nothing. Throws InvalidArgumentException for an invalid selector.");
        r.RegisterMethod("HTMLDocument", "SelectAll", new List<ParameterDescriptor>
            {
            Param("cssSelector", TypeSymbol.String),
            }, TypeSymbol.ArrayOf(TypeSymbol.HTMLElement), docSummary: "Returns an Array of all elements matching the CSS selector, in document order. Throws InvalidArgumentException for an invalid selector.");
    }
    // End generated builtin methods
}
