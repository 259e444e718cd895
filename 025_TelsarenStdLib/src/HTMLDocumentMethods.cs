/*
 * Script-side support for the HTMLDocument type. Either a constructor call on an existing instance
 * or the shared Parse method parses markup into an AngleSharp document. That document and a base
 * URL are kept as one State record in a weak table keyed by the script instance. Every property
 * and method looks that State up again through Get. Element wrappers receive the same State, so
 * they can reach the document's base URL later.
 */
using System.Runtime.CompilerServices;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for HTMLDocument: HTML parsed the way a browser recovers it (AngleSharp), with
/// an optional base URL that HTMLElement.AbsoluteURL resolves against.
/// </summary>
internal static class HTMLDocumentMethods
{
    private const string Type = "HTMLDocument";

    /// <summary>
    /// Shared by the document and every element wrapped from it; HTMLElement.AbsoluteURL reads
    /// BaseUrl from here.
    /// </summary>
    internal sealed record State(IDocument Document, string BaseUrl);

    /// <summary>
    /// Weak keys let the parsed document be collected along with its script instance. An instance
    /// with no entry is not treated as an HTMLDocument.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, State> States = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // args[0] is the instance under construction. The one-argument form gives an empty base
        // URL, so AbsoluteURL leaves relative links unresolved.
        registry.RegisterNativeMethod(Type, "Constructor", 1, (_, args) => Attach(args[0], args[1].AsString, ""));
        registry.RegisterNativeMethod(Type, "Constructor", 2, (_, args) => Attach(args[0], args[1].AsString, args[2].AsString));
        // The shared form has no receiver, so Create makes the instance itself.
        registry.RegisterNativeSharedMethod(Type, "Parse", 1, (e, args) => Create(e, args[0].AsString, ""));
        registry.RegisterNativeSharedMethod(Type, "Parse", 2, (e, args) => Create(e, args[0].AsString, args[1].AsString));

        registry.RegisterNativeProperty(Type, "BaseURL", (_, args) => Value.Str(Get(args[0]).BaseUrl));
        registry.RegisterNativeProperty(Type, "VisibleText", (_, args) =>
        {
            var document = Get(args[0]).Document;
            // Falls back to the root element when the parse produced no body. The text is empty
            // when neither exists.
            var root = document.Body ?? document.DocumentElement;
            return Value.Str(root is null ? "" : HTMLElementMethods.VisibleText(root));
        });
        registry.RegisterNativeProperty(Type, "Title", (_, args) => Value.Str(Get(args[0]).Document.Title ?? ""));
        // Each access wraps the element in a new HTMLElement instance. A missing head gives
        // Nothing.
        registry.RegisterNativeProperty(Type, "Head", (e, args) => HTMLElementMethods.Wrap(e, Get(args[0]).Document.Head, Get(args[0])));
        registry.RegisterNativeProperty(Type, "Body", (e, args) => HTMLElementMethods.Wrap(e, Get(args[0]).Document.Body, Get(args[0])));
        registry.RegisterNativeProperty(Type, "Root", (e, args) => HTMLElementMethods.Wrap(e, Get(args[0]).Document.DocumentElement, Get(args[0])));
        registry.RegisterNativeMethod(Type, "SelectFirst", 1, (e, args) =>
            HTMLElementMethods.Wrap(e, HTMLElementMethods.Select(Get(args[0]).Document, args[1].AsString, static (node, selector) => node.QuerySelector(selector)), Get(args[0])));
        registry.RegisterNativeMethod(Type, "SelectAll", 1, (e, args) =>
            HTMLElementMethods.WrapAll(e, HTMLElementMethods.Select(Get(args[0]).Document, args[1].AsString, static (node, selector) => (IEnumerable<IElement>)node.QuerySelectorAll(selector)), Get(args[0])));
    }

    private static State Parse(string html, string baseUrl) => new(new HtmlParser().ParseDocument(html), baseUrl);

    private static Value Attach(Value instance, string html, string baseUrl)
    {
        // AddOrUpdate replaces any earlier state, so constructing the same instance twice keeps
        // only the last parse.
        States.AddOrUpdate(instance.AsObject, Parse(html, baseUrl));
        return Value.NothingValue;
    }

    private static Value Create(ITelsarenExecution execution, string html, string baseUrl)
    {
        var instance = execution.CreateNativeInstance(Type);
        States.AddOrUpdate(instance.AsObject, Parse(html, baseUrl));
        return instance;
    }

    /// <summary>
    /// A non-object, or an object never attached here, raises TypeMismatch.
    /// </summary>
    private static State Get(Value value)
        => value.IsObject && States.TryGetValue(value.AsObject, out var state)
            ? state
            : throw new RuntimeError($"Expected an HTMLDocument, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
