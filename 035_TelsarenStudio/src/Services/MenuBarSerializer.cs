/*
 * Converts menu bar documents to and from an XML form with a MenuBar root that holds Menu,
 * MenuItem, MenuSeparator and StandardEditMenu elements. When reading, every name attribute in the
 * tree is first gathered into a case-insensitive set. ParseNode then walks the elements
 * recursively, passes that set to the standard Edit menu factory, and normalises actions and
 * symbols to canonical names. Writing mirrors reading: attributes that hold their default value
 * are left out, so parsing the output gives the same defaults back. Malformed input gives an empty
 * document instead of an exception.
 */
using System.Xml.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Serializes menu-bar documents as XML.
/// </summary>
public static class MenuBarSerializer
{
    /// <summary>
    /// Canonical action names. Parsing and writing both map action text onto these, and anything
    /// else becomes "None".
    /// </summary>
    public static IReadOnlyList<string> ActionNames { get; } =
    [
        "None",
        "Undo",
        "Redo",
        "Cut",
        "Copy",
        "Paste",
        "SelectAll",
    ];

    public static MenuBarDocument Deserialize(string? layout, string fallbackName)
    {
        var document = new MenuBarDocument { Name = fallbackName };
        // A null, empty or whitespace layout gives a document that has only the fallback name.
        if (string.IsNullOrWhiteSpace(layout)) return document;

        try
        {
            var root = XElement.Parse(layout);
            document.Name = root.Attribute("name")?.Value ?? fallbackName;
            var names = CollectNames(root);
            foreach (var element in root.Elements())
            {
                var node = ParseNode(element, names);
                if (node is not null) document.Nodes.Add(node);
            }
        }
        catch
        {
            // Any failure, including bad XML, drops nodes that were already parsed and returns a
            // fresh empty document.
            return new MenuBarDocument { Name = fallbackName };
        }

        return document;
    }

    public static string Serialize(MenuBarDocument document)
    {
        var root = new XElement("MenuBar", new XAttribute("name", document.Name));
        foreach (var node in document.Nodes) root.Add(SerialiseNode(node));
        return root.ToString().ReplaceLineEndings("\n");
    }

    /// <summary>
    /// This overload collects names only from the given element's own subtree, not from a whole
    /// document.
    /// </summary>
    internal static MenuNode? ParseNode(XElement element)
        => ParseNode(element, CollectNames(element));

    /// <summary>
    /// Gathers the name attribute of the root and of every descendant, compared case-insensitively,
    /// so "Edit" and "edit" count as one entry.
    /// </summary>
    private static HashSet<string> CollectNames(XElement root)
        => new(root.DescendantsAndSelf().Attributes("name").Select(attribute => attribute.Value),
            StringComparer.OrdinalIgnoreCase);

    private static MenuNode? ParseNode(XElement element, ISet<string> names)
    {
        // A StandardEditMenu element is replaced wholesale by the factory's menu, so its
        // attributes and children are not read.
        if (element.Name.LocalName == "StandardEditMenu")
            return MenuBarDocument.CreateStandardEditMenu(names);

        var kind = element.Name.LocalName switch
        {
            "Menu" => MenuNodeKind.Menu,
            "MenuItem" => MenuNodeKind.MenuItem,
            "MenuSeparator" => MenuNodeKind.Separator,
            _ => (MenuNodeKind?)null,
        };
        // Unknown element names give null, and callers skip them.
        if (kind is null) return null;
        var node = new MenuNode
        {
            Kind = kind.Value,
            Name = element.Attribute("name")?.Value ?? "",
            Text = element.Attribute("text")?.Value ?? "",
            LocalisationKey = element.Attribute("localisationKey")?.Value ?? "",
            Action = NormaliseAction(element.Attribute("action")?.Value),
            Tag = element.Attribute("tag")?.Value ?? "",
            Shortcut = element.Attribute("shortcut")?.Value ?? "",
            Role = element.Attribute("role")?.Value ?? "",
            Symbol = NormaliseSymbolName(element.Attribute("symbol")?.Value),
            Checked = element.Attribute("checked")?.Value == "True",
            Enabled = element.Attribute("enabled")?.Value != "False",
            Visible = element.Attribute("visible")?.Value != "False",
        };

        if (element.Element("Handlers") is { } handlers)
        {
            foreach (var handler in handlers.Elements("Handler"))
            {
                // A missing or unrecognised ownerKind falls back to Window. Matching ignores case.
                if (!Enum.TryParse<MenuHandlerOwnerKind>(
                        handler.Attribute("ownerKind")?.Value ?? "Window", ignoreCase: true, out var ownerKind))
                    ownerKind = MenuHandlerOwnerKind.Window;

                node.Handlers.Add(new MenuHandlerBinding
                {
                    EventName = handler.Attribute("event")?.Value ?? "",
                    OwnerKind = ownerKind,
                    OwnerName = handler.Attribute("ownerName")?.Value ?? "",
                    MethodName = handler.Attribute("method")?.Value ?? "",
                });
            }
        }

        // Separators take no children, so nested elements under a MenuSeparator are ignored.
        if (node.Kind == MenuNodeKind.Separator) return node;
        foreach (var child in element.Elements())
        {
            // The Handlers element was read above and is skipped so it is not treated as a child
            // node.
            if (child.Name.LocalName == "Handlers") continue;
            var parsed = ParseNode(child, names);
            if (parsed is not null) node.Children.Add(parsed);
        }
        return node;
    }

    internal static XElement SerialiseNode(MenuNode node)
    {
        // A separator is written as a bare element, so any name, flags or handlers it holds are
        // not saved.
        if (node.Kind == MenuNodeKind.Separator) return new XElement("MenuSeparator");

        var element = new XElement(node.Kind == MenuNodeKind.Menu ? "Menu" : "MenuItem");
        if (!string.IsNullOrWhiteSpace(node.Name)) element.Add(new XAttribute("name", node.Name));
        if (!string.IsNullOrWhiteSpace(node.Text)) element.Add(new XAttribute("text", node.Text));
        if (!string.IsNullOrWhiteSpace(node.LocalisationKey))
            element.Add(new XAttribute("localisationKey", node.LocalisationKey));
        // Actions are written only for leaf items, and "None" is left out because parsing supplies
        // it by default.
        if (node.IsLeafItem)
        {
            var action = NormaliseAction(node.Action);
            if (action is not null && action != "None")
                element.Add(new XAttribute("action", action));
        }

        // Tag uses an emptiness test, unlike the other text fields, so a whitespace-only tag is
        // still written.
        if (!string.IsNullOrEmpty(node.Tag)) element.Add(new XAttribute("tag", node.Tag));
        if (!string.IsNullOrWhiteSpace(node.Shortcut)) element.Add(new XAttribute("shortcut", node.Shortcut));
        if (!string.IsNullOrWhiteSpace(node.Role)) element.Add(new XAttribute("role", node.Role));
        if (!string.IsNullOrEmpty(node.Symbol) && !node.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase))
            element.Add(new XAttribute("symbol", node.Symbol));
        if (node.Checked) element.Add(new XAttribute("checked", "True"));
        if (!node.Enabled) element.Add(new XAttribute("enabled", "False"));
        if (!node.Visible) element.Add(new XAttribute("visible", "False"));

        if (node.Handlers.Count > 0)
        {
            var handlers = new XElement("Handlers");
            foreach (var binding in node.Handlers)
            {
                var handler = new XElement("Handler");
                if (!string.IsNullOrWhiteSpace(binding.EventName))
                    handler.Add(new XAttribute("event", binding.EventName));
                // ownerKind is always written, even for Window, although parsing would default it.
                handler.Add(new XAttribute("ownerKind", binding.OwnerKind));
                if (!string.IsNullOrWhiteSpace(binding.OwnerName))
                    handler.Add(new XAttribute("ownerName", binding.OwnerName));
                if (!string.IsNullOrWhiteSpace(binding.MethodName))
                    handler.Add(new XAttribute("method", binding.MethodName));
                handlers.Add(handler);
            }
            element.Add(handlers);
        }

        foreach (var child in node.Children) element.Add(SerialiseNode(child));
        return element;
    }

    /// <summary>
    /// Resolves a symbol through the system symbol registry and returns the registry's own name. An
    /// empty value, "None" in any casing, or an unknown symbol all give "None".
    /// </summary>
    internal static string NormaliseSymbolName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Equals("None", StringComparison.OrdinalIgnoreCase))
            return "None";
        return Telsaren.Compiler.SystemSymbolRegistry.TryGetDefinition(
                value, out var definition) && definition is not null
            ? definition.Name
            : "None";
    }

    /// <summary>
    /// Case-insensitive lookup that returns the canonical spelling. For example, "undo" gives
    /// "Undo", while null or "Print" gives "None".
    /// </summary>
    internal static string NormaliseAction(string? value)
        => ActionNames.FirstOrDefault(name => string.Equals(name, value, StringComparison.OrdinalIgnoreCase))
           ?? "None";
}
