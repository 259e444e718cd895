/*
 * Script-side support for HTMLElement, a wrapper around one AngleSharp element from a parsed
 * HTMLDocument. Wrap and WrapAll create a new script instance for each element and store the
 * element with its document's State in a weak table. Members such as ChildAt, Children, Parent and
 * the selector methods wrap their results the same way, so navigating never exposes raw DOM nodes.
 * VisibleText walks the subtree recursively through Append, which writes newline markers around
 * block elements and skips hidden content. The marked-up text is then split into trimmed,
 * non-empty lines.
 */
using System.Runtime.CompilerServices;
using System.Text;
using AngleSharp.Dom;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for HTMLElement: one element of an HTMLDocument. Lookups by tag name and
/// attribute names are case-insensitive, as in HTML.
/// </summary>
internal static class HTMLElementMethods
{
    private const string Type = "HTMLElement";

    /// <summary>
    /// Carries the owning document's State next to the element, so AbsoluteURL can reach the base
    /// URL.
    /// </summary>
    private sealed class ElementState : HTMLElementState
    {
        public required HTMLDocumentMethods.State Document { get; init; }
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, ElementState> States = new();

    /// <summary>
    /// Elements whose whole subtree VisibleText skips. HEAD is listed, so the head's text is
    /// dropped when a document's text starts at the root.
    /// </summary>
    private static readonly HashSet<string> NeverRendered = new(StringComparer.OrdinalIgnoreCase)
        { "SCRIPT", "STYLE", "NOSCRIPT", "TEMPLATE", "HEAD", "TITLE", "META", "LINK" };

    /// <summary>
    /// Elements that VisibleText surrounds with line breaks. BR is included, so it becomes a line
    /// break too.
    /// </summary>
    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "ADDRESS", "ARTICLE", "ASIDE", "BLOCKQUOTE", "BR", "DD", "DIV", "DL", "DT", "FIELDSET", "FIGCAPTION", "FIGURE",
        "FOOTER", "FORM", "H1", "H2", "H3", "H4", "H5", "H6", "HEADER", "HR", "LI", "MAIN", "NAV", "OL", "P", "PRE",
        "SECTION", "TABLE", "TR", "UL",
    };

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // Upper-cased, so "div" and "DIV" both read as "DIV".
        registry.RegisterNativeProperty(Type, "TagName", (_, args) => Value.Str(Element(args[0]).TagName.ToUpperInvariant()));
        registry.RegisterNativeProperty(Type, "Id", (_, args) => Value.Str(Element(args[0]).Id ?? ""));
        registry.RegisterNativeProperty(Type, "TextContent", (_, args) => Value.Str(Element(args[0]).TextContent));
        registry.RegisterNativeProperty(Type, "VisibleText", (_, args) => Value.Str(VisibleText(Element(args[0]))));
        registry.RegisterNativeProperty(Type, "InnerHTML", (_, args) => Value.Str(Element(args[0]).InnerHtml));
        registry.RegisterNativeProperty(Type, "OuterHTML", (_, args) => Value.Str(Element(args[0]).OuterHtml));
        registry.RegisterNativeMethod(Type, "ToString", 0, (_, args) => Value.Str(Element(args[0]).OuterHtml));
        registry.RegisterNativeMethod(Type, "AbsoluteURL", 1, (_, args) =>
        {
            var state = Get(args[0]);
            // The attribute name comes from the script. An absent or empty attribute yields "".
            var raw = state.Element.GetAttribute(args[1].AsString);
            if (string.IsNullOrEmpty(raw))
                return Value.Str("");
            // Already-absolute values are returned in the form Uri.ToString gives them.
            if (Uri.TryCreate(raw, UriKind.Absolute, out var absolute))
                return Value.Str(absolute.ToString());
            return Value.Str(Uri.TryCreate(state.Document.BaseUrl, UriKind.Absolute, out var baseUrl) && Uri.TryCreate(baseUrl, raw, out var resolved)
                ? resolved.ToString()
                : raw);
        });
        registry.RegisterNativeMethod(Type, "Attribute", 1, (_, args) => Value.Str(Element(args[0]).GetAttribute(args[1].AsString) ?? ""));
        registry.RegisterNativeMethod(Type, "HasAttribute", 1, (_, args) => Value.Bool(Element(args[0]).HasAttribute(args[1].AsString)));
        registry.RegisterNativeMethod(Type, "AttributeNames", 0, (e, args) =>
            e.CreateArray(Element(args[0]).Attributes.Select(attribute => Value.Str(attribute.Name)).ToArray()));
        registry.RegisterNativeProperty(Type, "Parent", (e, args) => Wrap(e, Element(args[0]).ParentElement, Get(args[0]).Document));
        registry.RegisterNativeProperty(Type, "ChildCount", (_, args) => Value.Int(Element(args[0]).ChildElementCount));
        registry.RegisterNativeMethod(Type, "ChildAt", 1, (e, args) =>
        {
            var children = Element(args[0]).Children;
            var index = args[1].AsInt;
            // The index is 64-bit, so it is range-checked before narrowing. With no children, the
            // message reads "outside 0..-1".
            return index >= 0 && index < children.Length
                ? Wrap(e, children[(int)index], Get(args[0]).Document)
                : throw new RuntimeError($"Child index {index} is outside 0..{children.Length - 1}.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
        });
        registry.RegisterNativeMethod(Type, "Children", 0, (e, args) => WrapAll(e, Element(args[0]).Children, Get(args[0]).Document));
        registry.RegisterNativeMethod(Type, "Element", 1, (e, args) =>
        {
            var name = args[1].AsString;
            // Only direct children are searched. Element returns the first whose tag matches
            // case-insensitively, or Nothing.
            return Wrap(e, Element(args[0]).Children.FirstOrDefault(child => Named(child, name)), Get(args[0]).Document);
        });
        registry.RegisterNativeMethod(Type, "Elements", 1, (e, args) =>
        {
            var name = args[1].AsString;
            return WrapAll(e, Element(args[0]).Children.Where(child => Named(child, name)), Get(args[0]).Document);
        });
        registry.RegisterNativeMethod(Type, "Descendants", 1, (e, args) =>
        {
            var name = args[1].AsString;
            // Unlike Elements, this searches the whole subtree at any depth, in document order.
            return WrapAll(e, Element(args[0]).Descendants<IElement>().Where(child => Named(child, name)), Get(args[0]).Document);
        });
        registry.RegisterNativeMethod(Type, "SelectFirst", 1, (e, args) =>
            Wrap(e, Select(Element(args[0]), args[1].AsString, static (node, selector) => node.QuerySelector(selector)), Get(args[0]).Document));
        registry.RegisterNativeMethod(Type, "SelectAll", 1, (e, args) =>
            WrapAll(e, Select(Element(args[0]), args[1].AsString, static (node, selector) => (IEnumerable<IElement>)node.QuerySelectorAll(selector)), Get(args[0]).Document));
    }

    /// <summary>Runs a CSS selector query; an invalid selector is an InvalidArgument error.</summary>
    internal static T Select<T>(IParentNode node, string selector, Func<IParentNode, string, T> query)
    {
        // One helper serves both single and multiple queries through the delegate. Only selector
        // parse failures, which AngleSharp reports as DomException, are converted.
        try
        {
            return query(node, selector);
        }
        catch (DomException exception)
        {
            throw new RuntimeError("Invalid CSS selector: " + exception.Message, SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    internal static Value Wrap(ITelsarenExecution execution, IElement? element, HTMLDocumentMethods.State document)
    {
        // A missing element maps to Nothing rather than an error, which gives Parent at the root
        // and a failed SelectFirst their empty result.
        if (element is null)
            return Value.NothingValue;
        var instance = execution.CreateNativeInstance(Type);
        States.AddOrUpdate(instance.AsObject, new ElementState { Element = element, Document = document });
        return instance;
    }

    internal static Value WrapAll(ITelsarenExecution execution, IEnumerable<IElement> elements, HTMLDocumentMethods.State document)
        => execution.CreateArray(elements.Select(element => Wrap(execution, element, document)).ToArray());

    /// <summary>
    /// The text a reader would see: never-rendered elements, the hidden attribute and inline
    /// display:none or visibility:hidden/collapse subtrees are skipped; blocks start new lines;
    /// whitespace collapses outside pre.
    /// </summary>
    internal static string VisibleText(IElement root)
    {
        var text = new StringBuilder();
        Append(root, text, preformatted: false);
        // Block markers can leave blank or space-padded lines. Trimming and dropping empty lines
        // collapses them. For example, "<p>a</p><p>b</p>" produces "\na\n\nb\n", which becomes
        // "a\nb".
        var lines = text.ToString().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0);
        return string.Join("\n", lines);
    }

    private static void Append(INode node, StringBuilder text, bool preformatted)
    {
        if (node is IElement element)
        {
            // Skipping returns before any block marker is written, so a hidden block leaves no
            // line behind.
            if (NeverRendered.Contains(element.TagName) || element.HasAttribute("hidden") || HiddenByStyle(element))
                return;
            var block = Blocks.Contains(element.TagName);
            if (block) text.Append('\n');
            // The pre flag passes down to all descendants, so whitespace stays raw anywhere inside
            // a PRE.
            var pre = preformatted || element.TagName.Equals("PRE", StringComparison.OrdinalIgnoreCase);
            foreach (var child in element.ChildNodes)
                Append(child, text, pre);
            if (block) text.Append('\n');
        }
        else if (node is IText textNode)
        {
            text.Append(preformatted
                ? textNode.Data
                : System.Text.RegularExpressions.Regex.Replace(textNode.Data, @"\s+", " "));
        }
    }

    private static bool HiddenByStyle(IElement element)
    {
        var style = element.GetAttribute("style");
        if (string.IsNullOrEmpty(style))
            return false;
        // Spaces are removed and the text lower-cased, so "Display: None" matches. The test is a
        // substring check on the inline style only.
        var compact = style.Replace(" ", "").ToLowerInvariant();
        return compact.Contains("display:none") || compact.Contains("visibility:hidden") || compact.Contains("visibility:collapse");
    }

    private static bool Named(IElement element, string name) => element.TagName.Equals(name, StringComparison.OrdinalIgnoreCase);

    private static IElement Element(Value value) => Get(value).Element;

    private static ElementState Get(Value value)
        => value.IsObject && States.TryGetValue(value.AsObject, out var state)
            ? state
            : throw new RuntimeError($"Expected an HTMLElement, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
