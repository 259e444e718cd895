/*
 * Binds the XMLNode script type to System.Xml.Linq nodes by mapping each script instance to an
 * XNode in a weak side table. Register installs the constructors, the shared Parse, and the
 * properties and methods, and every one of them resolves its receiver through Node, which raises a
 * type error for non-objects or instances never attached. Constructors attach a new XElement to
 * the instance the VM already made, while navigation results go through Wrap, which creates a
 * fresh native instance on each call. Element-only operations go through Element, so on text,
 * comment or CDATA nodes they fail with an invalid-argument error.
 */
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for XMLNode: each instance wraps one node of an XML tree (System.Xml.Linq).
/// Children, parents and lookups wrap the same underlying nodes, so changes through one wrapper
/// are seen through every other.
/// </summary>
internal static class XMLNodeMethods
{
    private const string Type = "XMLNode";
    /// <summary>
    /// The weak table drops an entry once its instance is collected and never keeps instances
    /// alive; many instances can map to one XNode, because each navigation wraps again.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, XNode> Nodes = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // args[0] is the instance under construction and args[1] is the element name; the
        // two-argument form adds args[2] as text content.
        registry.RegisterNativeMethod(Type, "Constructor", 1, (_, args) => Attach(args[0], new XElement(Name(args[1].AsString))));
        registry.RegisterNativeMethod(Type, "Constructor", 2, (_, args) => Attach(args[0], new XElement(Name(args[1].AsString), args[2].AsString)));
        // Only the root element is wrapped; any XmlException from parsing, including one for empty
        // input, becomes an InvalidArgument runtime error carrying the parser message.
        registry.RegisterNativeSharedMethod(Type, "Parse", 1, (e, args) =>
        {
            try
            {
                return Wrap(e, XDocument.Parse(args[0].AsString).Root!);
            }
            catch (XmlException exception)
            {
                throw new RuntimeError("Malformed XML: " + exception.Message, SourceLocation.None, ErrorCategory.InvalidArgument);
            }
        });

        // A name in a namespace prints in "{uri}local" form; non-elements report an empty string.
        registry.RegisterNativeProperty(Type, "Name", (_, args) => Value.Str(Node(args[0]) is XElement element ? element.Name.ToString() : ""));
        registry.RegisterNativeProperty(Type, "TextContent", (_, args) => Value.Str(Text(Node(args[0]))));
        // XCData is tested before XText because it derives from XText; in the other order CDATA
        // would be reported as "Text".
        registry.RegisterNativeProperty(Type, "NodeType", (_, args) => Value.Str(Node(args[0]) switch
        {
            XElement => "Element",
            XCData => "CDATA",
            XText => "Text",
            XComment => "Comment",
            XDocument => "Document",
            XProcessingInstruction => "ProcessingInstruction",
            _ => "",
        }));
        registry.RegisterNativeProperty(Type, "IsElement", (_, args) => Value.Bool(Node(args[0]) is XElement));
        // CDATA is excluded for the same reason, so a CDATA node is neither text nor element here.
        registry.RegisterNativeProperty(Type, "IsText", (_, args) => Value.Bool(Node(args[0]) is XText and not XCData));
        registry.RegisterNativeProperty(Type, "IsComment", (_, args) => Value.Bool(Node(args[0]) is XComment));

        // A missing attribute raises KeyNotFound instead of returning an empty string;
        // HasAttribute is the non-throwing check.
        registry.RegisterNativeMethod(Type, "Attribute", 1, (_, args) => Value.Str(
            (Element(args[0]).Attribute(Name(args[1].AsString)) ?? throw Missing($"attribute '{args[1].AsString}'")).Value));
        // Unlike Attribute, a non-element receiver yields false rather than an error.
        registry.RegisterNativeMethod(Type, "HasAttribute", 1, (_, args) =>
            Value.Bool(Node(args[0]) is XElement element && element.Attribute(Name(args[1].AsString)) is not null));
        registry.RegisterNativeProperty(Type, "AttributeNames", (e, args) =>
            e.CreateArray(Attributes(args[0]).Select(attribute => Value.Str(attribute.Name.ToString())).ToArray()));
        registry.RegisterNativeProperty(Type, "AttributeCount", (_, args) => Value.Int(Attributes(args[0]).Count()));
        registry.RegisterNativeMethod(Type, "SetAttribute", 2, (_, args) =>
        {
            Element(args[0]).SetAttributeValue(Name(args[1].AsString), args[2].AsString);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod(Type, "RemoveAttribute", 1, (_, args) =>
        {
            (Element(args[0]).Attribute(Name(args[1].AsString)) ?? throw Missing($"attribute '{args[1].AsString}'")).Remove();
            return Value.NothingValue;
        });

        // Children covers every child node, including text and comments, not only elements; a
        // non-container gives an empty array.
        registry.RegisterNativeProperty(Type, "Children", (e, args) => e.CreateArray(Children(args[0]).Select(child => Wrap(e, child)).ToArray()));
        registry.RegisterNativeProperty(Type, "ChildCount", (_, args) => Value.Int(Children(args[0]).Count()));
        registry.RegisterNativeProperty(Type, "HasChildren", (_, args) => Value.Bool(Children(args[0]).Any()));
        // For <a>x<b/></a>, FirstChild is the text node "x" and LastChild is element b.
        registry.RegisterNativeProperty(Type, "FirstChild", (e, args) => Wrap(e, Children(args[0]).FirstOrDefault() ?? throw Missing("first child")));
        registry.RegisterNativeProperty(Type, "LastChild", (e, args) => Wrap(e, Children(args[0]).LastOrDefault() ?? throw Missing("last child")));
        registry.RegisterNativeMethod(Type, "ChildAt", 1, (e, args) => Wrap(e, ChildAt(args[0], args[1])));
        // XNode.Parent is an XElement, so a root element, including one returned by Parse, has no
        // parent and this raises.
        registry.RegisterNativeProperty(Type, "Parent", (e, args) =>
            Wrap(e, (XNode?)Node(args[0]).Parent ?? throw Missing("parent: this is the root node")));
        // Element returns the first direct child element with that name; Elements also stays at
        // one level, while Descendants searches every depth in document order.
        registry.RegisterNativeMethod(Type, "Element", 1, (e, args) =>
            Wrap(e, Element(args[0]).Element(Name(args[1].AsString)) ?? throw Missing($"element '{args[1].AsString}'")));
        registry.RegisterNativeMethod(Type, "Elements", 1, (e, args) =>
            e.CreateArray(Element(args[0]).Elements(Name(args[1].AsString)).Select(child => Wrap(e, child)).ToArray()));
        registry.RegisterNativeMethod(Type, "Descendants", 1, (e, args) =>
            e.CreateArray(Element(args[0]).Descendants(Name(args[1].AsString)).Select(child => Wrap(e, child)).ToArray()));

        // The argument goes through Detached, so appending a node that already sits in a tree
        // moves it there.
        registry.RegisterNativeMethod(Type, "AppendChild", 1, (_, args) =>
        {
            Element(args[0]).Add(Detached(args[1]));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod(Type, "PrependChild", 1, (_, args) =>
        {
            Element(args[0]).AddFirst(Detached(args[1]));
            return Value.NothingValue;
        });
        // The index counts all child nodes, so with text between elements it is not an element
        // index.
        registry.RegisterNativeMethod(Type, "RemoveChildAt", 1, (_, args) =>
        {
            ChildAt(args[0], args[1]).Remove();
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod(Type, "RemoveChildren", 0, (_, args) =>
        {
            Element(args[0]).RemoveNodes();
            return Value.NothingValue;
        });
        // ReplaceNodes drops every child, elements included, leaving one text node.
        registry.RegisterNativeMethod(Type, "SetTextContent", 1, (_, args) =>
        {
            Element(args[0]).ReplaceNodes(new XText(args[1].AsString));
            return Value.NothingValue;
        });
        registry.RegisterNativeProperty(Type, "Namespace", (_, args) => Value.Str(Node(args[0]) is XElement element ? element.Name.NamespaceName : ""));
        registry.RegisterNativeProperty(Type, "LocalName", (_, args) => Value.Str(Node(args[0]) is XElement element ? element.Name.LocalName : ""));
        // SaveOptions.None keeps indentation in the output.
        registry.RegisterNativeMethod(Type, "ToFormattedString", 0, (_, args) => Value.Str(Node(args[0]).ToString(SaveOptions.None)));
    }

    /// <summary>
    /// Accepts the "{namespace}local" form; an empty or malformed name becomes an InvalidArgument
    /// runtime error.
    /// </summary>
    private static XName Name(string name)
    {
        try
        {
            return XName.Get(name);
        }
        catch (Exception exception) when (exception is XmlException or ArgumentException)
        {
            throw new RuntimeError($"'{name}' is not a valid XML name.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// An element's Value joins the text of all its descendants; for a processing instruction only
    /// its data is returned.
    /// </summary>
    private static string Text(XNode node) => node switch
    {
        XElement element => element.Value,
        XText text => text.Value,
        XComment comment => comment.Value,
        XDocument document => document.Root?.Value ?? "",
        XProcessingInstruction instruction => instruction.Data,
        _ => "",
    };

    private static IEnumerable<XAttribute> Attributes(Value value) => Node(value) is XElement element ? element.Attributes() : [];

    private static IEnumerable<XNode> Children(Value value) => Node(value) is XContainer container ? container.Nodes() : [];

    /// <summary>
    /// The bounds check runs before the int cast so the cast stays in range; with three children,
    /// index 3 fails with "outside 0..2", and with none the range reads 0..-1.
    /// </summary>
    private static XNode ChildAt(Value value, Value index)
    {
        var children = Children(value).ToList();
        var at = index.AsInt;
        return at >= 0 && at < children.Count
            ? children[(int)at]
            : throw new RuntimeError($"Child index {at} is outside 0..{children.Count - 1}.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
    }

    /// <summary>A child that already has a parent is moved, not shared.</summary>
    private static XNode Detached(Value value)
    {
        // XContainer.Add clones content that already has a parent; removing it first makes the add
        // insert this very node, so existing wrappers still refer to it.
        var node = Node(value);
        if (node.Parent is not null)
            node.Remove();
        return node;
    }

    /// <summary>
    /// Needed wherever only elements make sense, such as attributes, named lookups and child edits.
    /// </summary>
    private static XElement Element(Value value) => Node(value) as XElement
        ?? throw new RuntimeError("This XMLNode is not an element.", SourceLocation.None, ErrorCategory.InvalidArgument);

    /// <summary>
    /// Every member resolves its receiver here; a non-object or an instance that was never
    /// constructed or wrapped fails with TypeMismatch.
    /// </summary>
    private static XNode Node(Value value)
        => value.IsObject && Nodes.TryGetValue(value.AsObject, out var node)
            ? node
            : throw new RuntimeError($"Expected an XMLNode, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// Used by constructors: the VM already owns the instance, so nothing is returned; AddOrUpdate
    /// replaces an earlier mapping if a constructor runs again.
    /// </summary>
    private static Value Attach(Value instance, XNode node)
    {
        Nodes.AddOrUpdate(instance.AsObject, node);
        return Value.NothingValue;
    }

    private static Value Wrap(ITelsarenExecution execution, XNode node)
    {
        var instance = execution.CreateNativeInstance(Type);
        Nodes.AddOrUpdate(instance.AsObject, node);
        return instance;
    }

    /// <summary>
    /// All lookups that find nothing share the KeyNotFound category.
    /// </summary>
    private static RuntimeError Missing(string what) => new($"XMLNode has no {what}.", SourceLocation.None, ErrorCategory.KeyNotFound);
}
