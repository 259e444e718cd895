/*
 * Converts a toolbar layout between an XML string and a ToolbarDocument that holds toolbar
 * settings, item nodes and event handler bindings. Deserialize parses the root Toolbar element and
 * reads its attributes, then passes each child element to ParseItem, which maps the element name
 * to a node kind and fills a ToolbarNode. Serialize writes the same data back out through
 * SerialiseItem. Both directions share ReadHandlers and AddHandlers for Handler lists and hand
 * item menus to MenuBarSerializer. Many attributes are written only when they differ from the
 * defaults the reader substitutes for absent ones, so an omitted attribute and a default value
 * load the same way.
 */
using System.Globalization;
using System.Xml.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public static class ToolbarSerializer
{
    /// <summary>
    /// Bad input never throws out of this method: blank text, a root not named Toolbar (matched
    /// case-insensitively) or any exception during parsing yields a document with only the fallback
    /// name and defaults.
    /// </summary>
    public static ToolbarDocument Deserialize(string layout, string fallbackName)
    {
        var document = new ToolbarDocument { Name = fallbackName };
        if (string.IsNullOrWhiteSpace(layout))
            return document;

        try
        {
            var root = XElement.Parse(layout);
            if (!root.Name.LocalName.Equals("Toolbar", StringComparison.OrdinalIgnoreCase))
                return document;
            // Only an absent name attribute falls back; a present but empty name is kept as an
            // empty string.
            document.Name = root.Attribute("name")?.Value ?? fallbackName;
            document.Visible = ParseBool(root.Attribute("visible")?.Value, true);
            document.Density = ParseEnum(root.Attribute("density")?.Value, ToolbarDocumentDensity.Standard);
            document.LabelPosition = ParseEnum(root.Attribute("labelPosition")?.Value,
                ToolbarDocumentLabelPosition.Automatic);
            document.OverflowButtonVisibility = ParseEnum(root.Attribute("overflowButtonVisibility")?.Value,
                ToolbarDocumentOverflowButtonVisibility.Automatic);
            // Handlers come from the first Handlers child. The loop below skips Handlers elements
            // so they are not read as items, and ParseItem returns null for any other unrecognised
            // element, so unknown tags are dropped without error.
            ReadHandlers(root.Element("Handlers"), document.Handlers);
            foreach (var element in root.Elements().Where(element => element.Name.LocalName != "Handlers"))
            {
                var item = ParseItem(element);
                if (item != null)
                    document.Items.Add(item);
            }
        }
        catch
        {
            // A fresh document is returned instead of the partly filled one, so any items added
            // before the failure are discarded.
            return new ToolbarDocument { Name = fallbackName };
        }

        return document;
    }

    /// <summary>
    /// The name attribute is always written, while visible, density, labelPosition and
    /// overflowButtonVisibility appear only when they differ from the defaults Deserialize assumes.
    /// </summary>
    public static string Serialize(ToolbarDocument document)
    {
        var root = new XElement("Toolbar", new XAttribute("name", document.Name));
        if (!document.Visible)
            root.Add(new XAttribute("visible", "False"));
        if (document.Density != ToolbarDocumentDensity.Standard)
            root.Add(new XAttribute("density", document.Density));
        if (document.LabelPosition != ToolbarDocumentLabelPosition.Automatic)
            root.Add(new XAttribute("labelPosition", document.LabelPosition));
        if (document.OverflowButtonVisibility != ToolbarDocumentOverflowButtonVisibility.Automatic)
            root.Add(new XAttribute("overflowButtonVisibility", document.OverflowButtonVisibility));
        AddHandlers(root, document.Handlers);

        foreach (var item in document.Items)
            root.Add(SerialiseItem(item));

        // XElement.ToString indents using the platform newline; normalising to \n makes the same
        // document produce the same text on every platform.
        return root.ToString().ReplaceLineEndings("\n");
    }

    /// <summary>
    /// Item element names are matched case-sensitively, unlike the root name. An unmapped name
    /// returns null so the caller can skip it, and exceptions from parsing the element or its menu
    /// propagate.
    /// </summary>
    internal static ToolbarNode? ParseItem(XElement element)
    {
        ToolbarNodeKind? kind = element.Name.LocalName switch
        {
            "ToolbarSegmentedButton" => ToolbarNodeKind.SegmentedButton,
            "ToolbarLabel" => ToolbarNodeKind.Label,
            "ToolbarSearchField" => ToolbarNodeKind.SearchField,
            "ToolbarButton" => ToolbarNodeKind.Button,
            "ToolbarToggleButton" => ToolbarNodeKind.ToggleButton,
            "ToolbarMenuButton" => ToolbarNodeKind.MenuButton,
            "ToolbarSplitButton" => ToolbarNodeKind.SplitButton,
            "ToolbarSeparator" => ToolbarNodeKind.Separator,
            "ToolbarFixedSpace" => ToolbarNodeKind.FixedSpace,
            "ToolbarFlexibleSpace" => ToolbarNodeKind.FlexibleSpace,
            _ => null
        };
        if (kind == null)
            return null;

        // Absent or unparsable values get fixed defaults, except Width, which is 200 for a search
        // field, 0 for a label and 16 otherwise, so a separator with width "abc" gets 16. The
        // pressed attribute is preferred; checked is read only when pressed is absent, so an
        // unparsable pressed gives false. SelectionMode is Single unless the attribute is exactly
        // "Multiple", and a negative maximumCharactersAllowed such as -5 is clamped to 0.
        var node = new ToolbarNode
        {
            Kind = kind.Value,
            Name = element.Attribute("name")?.Value ?? "",
            Visible = ParseBool(element.Attribute("visible")?.Value, true),
            Tag = element.Attribute("tag")?.Value ?? "",
            Text = element.Attribute("text")?.Value ?? "",
            Enabled = ParseBool(element.Attribute("enabled")?.Value, true),
            Tooltip = element.Attribute("tooltip")?.Value ?? "",
            IconAsset = element.Attribute("iconAsset")?.Value ?? "",
            Symbol = element.Attribute("symbol")?.Value ?? "None",
            Overflow = ParseEnum(element.Attribute("overflow")?.Value, ToolbarDocumentItemOverflow.Automatic),
            OverflowPriority = ParseInt(element.Attribute("overflowPriority")?.Value),
            Pressed = ParseBool(element.Attribute("pressed")?.Value ?? element.Attribute("checked")?.Value, false),
            Width = ParseDouble(element.Attribute("width")?.Value, kind == ToolbarNodeKind.SearchField ? 200 :
                kind == ToolbarNodeKind.Label ? 0 : 16),
            Segments = element.Element("Segments")?.Value ?? "[]",
            SelectionMode = element.Attribute("selectionMode")?.Value == "Multiple" ? "Multiple" : "Single",
            AllowEmptySelection = ParseBool(element.Attribute("allowEmptySelection")?.Value, false),
            EqualSegmentWidths = ParseBool(element.Attribute("equalSegmentWidths")?.Value, true),
            PlaceholderText = element.Attribute("placeholderText")?.Value ?? "Search",
            ReadOnly = ParseBool(element.Attribute("readOnly")?.Value, false),
            HasClearButton = ParseBool(element.Attribute("hasClearButton")?.Value, true),
            MaximumCharactersAllowed = Math.Max(0,
                ParseInt(element.Attribute("maximumCharactersAllowed")?.Value))
        };
        // A non-blank icon asset overrides any symbol, matching SerialiseItem, which writes a
        // symbol only when the icon asset is empty.
        if (!string.IsNullOrWhiteSpace(node.IconAsset))
            node.Symbol = "None";
        ReadHandlers(element.Element("Handlers"), node.Handlers);

        // Only nodes whose HasMenu is true look for a Menu child. The first such child is parsed
        // and any later ones are ignored.
        if (node.HasMenu)
        {
            var menu = element.Elements().FirstOrDefault(child => child.Name.LocalName == "Menu");
            if (menu != null)
                node.Menu = MenuBarSerializer.ParseNode(menu);
        }
        return node;
    }

    internal static XElement SerialiseItem(ToolbarNode item)
    {
        // Any kind outside the ten mapped values is written as ToolbarButton.
        var element = new XElement(item.Kind switch
        {
            ToolbarNodeKind.SegmentedButton => "ToolbarSegmentedButton",
            ToolbarNodeKind.Label => "ToolbarLabel",
            ToolbarNodeKind.SearchField => "ToolbarSearchField",
            ToolbarNodeKind.Button => "ToolbarButton",
            ToolbarNodeKind.ToggleButton => "ToolbarToggleButton",
            ToolbarNodeKind.MenuButton => "ToolbarMenuButton",
            ToolbarNodeKind.SplitButton => "ToolbarSplitButton",
            ToolbarNodeKind.Separator => "ToolbarSeparator",
            ToolbarNodeKind.FixedSpace => "ToolbarFixedSpace",
            ToolbarNodeKind.FlexibleSpace => "ToolbarFlexibleSpace",
            _ => "ToolbarButton"
        });
        if (!string.IsNullOrWhiteSpace(item.Name)) element.Add(new XAttribute("name", item.Name));
        if (!item.Visible) element.Add(new XAttribute("visible", "False"));
        if (!string.IsNullOrEmpty(item.Tag)) element.Add(new XAttribute("tag", item.Tag));
        // Text, enabled, tooltip, overflow and priority are written only when HasContent is true,
        // and icon or symbol also need IsAction. For other nodes these values are not written and
        // reload as defaults.
        if (item.HasContent)
        {
            if (!string.IsNullOrEmpty(item.Text)) element.Add(new XAttribute("text", item.Text));
            if (!item.Enabled) element.Add(new XAttribute("enabled", "False"));
            if (!string.IsNullOrEmpty(item.Tooltip)) element.Add(new XAttribute("tooltip", item.Tooltip));
            if (item.IsAction && !string.IsNullOrEmpty(item.IconAsset))
                element.Add(new XAttribute("iconAsset", item.IconAsset));
            // A symbol of None, in any case, counts as no symbol.
            if (item.IsAction && string.IsNullOrEmpty(item.IconAsset) &&
                !string.IsNullOrEmpty(item.Symbol) && !item.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase))
                element.Add(new XAttribute("symbol", item.Symbol));
            if (item.Overflow != ToolbarDocumentItemOverflow.Automatic)
                element.Add(new XAttribute("overflow", item.Overflow));
            if (item.OverflowPriority != 0)
                element.Add(new XAttribute("overflowPriority", item.OverflowPriority));
        }
        // Pressed is written only for toggle buttons, so every other kind reloads with Pressed
        // false.
        if (item.Kind == ToolbarNodeKind.ToggleButton && item.Pressed)
            element.Add(new XAttribute("pressed", "True"));
        // Width uses the invariant culture so 12.5 is never written as "12,5", which ParseDouble
        // would reject in favour of the default. Search fields and labels write no width, so they
        // reload at 200 and 0.
        if (item.Kind == ToolbarNodeKind.FixedSpace)
            element.Add(new XAttribute("width", item.Width.ToString(CultureInfo.InvariantCulture)));
        if (item.Kind is ToolbarNodeKind.FlexibleSpace or ToolbarNodeKind.Separator)
            element.Add(new XAttribute("width", item.Width.ToString(CultureInfo.InvariantCulture)));
        if (item.Kind == ToolbarNodeKind.SegmentedButton)
        {
            // Segmented-button settings are always written, even at their defaults. XAttribute
            // writes the bools as lowercase true or false, which bool.TryParse accepts.
            element.Add(
                new XAttribute("selectionMode", item.SelectionMode),
                new XAttribute("allowEmptySelection", item.AllowEmptySelection),
                new XAttribute("equalSegmentWidths", item.EqualSegmentWidths),
                new XElement("Segments", item.Segments));
        }
        if (item.Kind == ToolbarNodeKind.SearchField)
        {
            element.Add(
                new XAttribute("placeholderText", item.PlaceholderText),
                new XAttribute("readOnly", item.ReadOnly),
                new XAttribute("hasClearButton", item.HasClearButton),
                new XAttribute("maximumCharactersAllowed", item.MaximumCharactersAllowed));
        }
        AddHandlers(element, item.Handlers);
        // A menu is written only when HasMenu is true and a menu exists, mirroring the HasMenu
        // check in ParseItem.
        if (item.HasMenu && item.Menu != null)
            element.Add(MenuBarSerializer.SerialiseNode(item.Menu));
        return element;
    }

    /// <summary>
    /// Every Handler element becomes one binding, and missing attributes become empty strings. A
    /// null Handlers element adds nothing.
    /// </summary>
    private static void ReadHandlers(XElement? handlersElement, ICollection<ToolbarHandlerBinding> handlers)
    {
        if (handlersElement == null)
            return;
        foreach (var handler in handlersElement.Elements("Handler"))
        {
            handlers.Add(new ToolbarHandlerBinding
            {
                EventName = handler.Attribute("event")?.Value ?? "",
                OwnerName = handler.Attribute("ownerName")?.Value ?? "",
                MethodName = handler.Attribute("method")?.Value ?? ""
            });
        }
    }

    /// <summary>
    /// An empty list writes no Handlers element. Blank names are omitted, so a binding whose three
    /// names are all blank is written as an empty Handler and reloads with empty strings.
    /// </summary>
    private static void AddHandlers(XElement owner, IReadOnlyCollection<ToolbarHandlerBinding> bindings)
    {
        if (bindings.Count == 0)
            return;
        var handlers = new XElement("Handlers");
        foreach (var binding in bindings)
        {
            var element = new XElement("Handler");
            if (!string.IsNullOrWhiteSpace(binding.EventName))
                element.Add(new XAttribute("event", binding.EventName));
            if (!string.IsNullOrWhiteSpace(binding.OwnerName))
                element.Add(new XAttribute("ownerName", binding.OwnerName));
            if (!string.IsNullOrWhiteSpace(binding.MethodName))
                element.Add(new XAttribute("method", binding.MethodName));
            handlers.Add(element);
        }
        owner.Add(handlers);
    }

    /// <summary>
    /// bool.TryParse accepts True or true with surrounding whitespace; null or any other text gives
    /// the fallback.
    /// </summary>
    private static bool ParseBool(string? value, bool fallback)
    {
        return bool.TryParse(value, out var result) ? result : fallback;
    }

    /// <summary>
    /// Null, unparsable or out-of-range text gives 0, so "3000000000" yields 0.
    /// </summary>
    private static int ParseInt(string? value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    private static double ParseDouble(string? value, double fallback)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : fallback;
    }

    /// <summary>
    /// A member name in any case is accepted. Numeric text that parses but matches no defined
    /// member, for example one past the last value, returns the fallback because of the IsDefined
    /// check.
    /// </summary>
    private static T ParseEnum<T>(string? value, T fallback)
        where T : struct, Enum
    {
        return Enum.TryParse<T>(value, true, out var result) && Enum.IsDefined(result)
            ? result
            : fallback;
    }
}
