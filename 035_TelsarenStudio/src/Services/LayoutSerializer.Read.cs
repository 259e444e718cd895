/*
 * Turns stored layout XML into a LayoutData. Deserialize parses the text, checks the root, and
 * reads the window or container settings from root attributes, each with a fallback. It then walks
 * every child element through ReadControlTree, which builds each control with
 * DeserializeControlElement and adds it before its nested children. Control attributes map to
 * view-model properties through a reflection table built once, with aliases for older names, and
 * SerializeControlElement writes that table back in invariant culture so the two round-trip. The
 * rename helpers reparse a layout, edit elements in place and reserialise only when something
 * changed.
 */
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// The reading half of the desktop layout format and the control element both halves share: a
/// control is an element named by its type, carrying its designer properties as camel-cased
/// attributes (Width as width); hosted children nest inside their parent, in Tab or Panel
/// wrappers for tab and page panels; components are Component elements with a type.
/// </summary>
public static partial class LayoutSerializer
{
    /// <summary>A window or container layout as read: the root's settings and every control, parents first.</summary>
    public sealed class LayoutData
    {
        /// <summary>
        /// True only for a root named Container in any letter case.
        /// </summary>
        public bool IsContainer { get; set; }
        public double Width { get; set; } = 800;
        public double Height { get; set; } = 600;
        public string Title { get; set; } = "";
        public double Left { get; set; }
        public double Top { get; set; }
        /// <summary>
        /// HasLeft and HasTop record whether the attribute was present, so a stored 0 can be told
        /// apart from no stored position, which also reads as 0.
        /// </summary>
        public bool HasLeft { get; set; }
        public bool HasTop { get; set; }
        public bool Resizeable { get; set; } = true;
        public bool HasResizeButton { get; set; } = true;
        public bool Minimisable { get; set; } = true;
        public bool Maximisable { get; set; } = true;
        public bool FullScreen { get; set; } = true;
        public bool HasCloseButton { get; set; } = true;
        public bool StayInFront { get; set; }
        public bool TitleBarVisible { get; set; } = true;
        public bool TransparentBackground { get; set; }
        public double Opacity { get; set; } = 1.0;
        public DesignerPlatform? Platform { get; set; }
        public string MenuBar { get; set; } = "";
        public string Toolbar { get; set; } = "";
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
        public int MaximumWidth { get; set; }
        public int MaximumHeight { get; set; }
        public int BackgroundColour { get; set; }
        public bool HasBackgroundColour { get; set; }
        public bool ClipContents { get; set; } = true;
        public List<DesignerControlViewModel> Controls { get; } = [];
    }

    // Properties that are the element's structure or the designer's own state, not attributes.
    private static readonly HashSet<string> StructuralProperties = new(StringComparer.Ordinal)
    {
        nameof(DesignerControlViewModel.Name), nameof(DesignerControlViewModel.ControlType),
        nameof(DesignerControlViewModel.BaseControlType), nameof(DesignerControlViewModel.ItemKind),
        nameof(DesignerControlViewModel.ParentControlName), nameof(DesignerControlViewModel.ParentTabIndex),
        nameof(DesignerControlViewModel.IsSelected),
    };

    /// <summary>The designer properties a control element stores, by attribute name.</summary>
    private static readonly IReadOnlyDictionary<string, PropertyInfo> AttributeProperties =
        typeof(DesignerControlViewModel).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property is { CanRead: true, CanWrite: true }
                && property.GetIndexParameters().Length == 0
                && !StructuralProperties.Contains(property.Name)
                && !property.Name.StartsWith("HasExplicit", StringComparison.Ordinal)
                && IsScalar(property.PropertyType))
            .ToDictionary(property => AttributeName(property.Name), StringComparer.Ordinal);

    /// <summary>Attribute name to the view-model property it sets.</summary>
    public static IReadOnlyDictionary<string, string> ControlAttributeProperties { get; } =
        AttributeProperties.ToDictionary(pair => pair.Key, pair => pair.Value.Name, StringComparer.Ordinal);

    /// <summary>Every attribute a control element may carry.</summary>
    public static IReadOnlyCollection<string> SupportedControlAttributes { get; } =
        [.. AttributeProperties.Keys, "name", "type", "scope", "baseControlType"];

    /// <summary>
    /// Only these types can be written as one attribute and read back by TryConvert; Nullable is
    /// unwrapped first, so int? and nullable enums qualify too.
    /// </summary>
    private static bool IsScalar(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(string) || type == typeof(bool) || type == typeof(int)
            || type == typeof(double) || type.IsEnum;
    }

    /// <summary>
    /// Lower-cases only the first character, so ButtonCornerRadius becomes buttonCornerRadius.
    /// </summary>
    private static string AttributeName(string propertyName) =>
        char.ToLowerInvariant(propertyName[0]) + propertyName[1..];

    // Attributes older layouts name after the runtime rather than the designer property.
    private static string? AliasedProperty(string attribute, string baseType) => (attribute, baseType) switch
    {
        ("text", "GroupBox") => nameof(DesignerControlViewModel.Caption),
        ("cornerRadius", "Button") => nameof(DesignerControlViewModel.ButtonCornerRadius),
        ("fontSize", "Chart") => nameof(DesignerControlViewModel.ChartTitleFontSize),
        ("fontName", "Chart") => nameof(DesignerControlViewModel.ChartTitleFontName),
        ("displayDateStart", "Calendar") => nameof(DesignerControlViewModel.CalendarDisplayDateStart),
        ("displayDateEnd", "Calendar") => nameof(DesignerControlViewModel.CalendarDisplayDateEnd),
        ("showCurrentTimeIndicator", _) => nameof(DesignerControlViewModel.CalendarShowTimeIndicator),
        ("active", "Spinner") => nameof(DesignerControlViewModel.SpinnerActive),
        ("colour", "Spinner") => nameof(DesignerControlViewModel.SpinnerColour),
        _ => null,
    };

    /// <summary>Reads a window or container layout; an empty or unreadable text gives an empty window.</summary>
    public static LayoutData Deserialize(string? xml)
    {
        var data = new LayoutData();
        if (string.IsNullOrWhiteSpace(xml)) return data;
        XElement root;
        try
        {
            root = XElement.Parse(xml);
        }
        catch (System.Xml.XmlException)
        {
            return data;
        }
        // A well-formed root that IsDesignerLayoutRoot rejects also gives the default empty
        // window, with no controls read.
        if (!IsDesignerLayoutRoot(root)) return data;
        data.IsContainer = root.Name.LocalName.Equals("Container", StringComparison.OrdinalIgnoreCase);
        data.Width = Number(root, "width", data.Width);
        data.Height = Number(root, "height", data.Height);
        data.Title = (string?)root.Attribute("title") ?? "";
        data.HasLeft = root.Attribute("left") != null;
        data.HasTop = root.Attribute("top") != null;
        data.Left = Number(root, "left", 0);
        data.Top = Number(root, "top", 0);
        data.Resizeable = Flag(root, "resizeable", true);
        // When hasResizeButton is absent the resizable attribute is consulted, and true is used
        // when neither reads as a boolean; resizable is a different attribute from the resizeable
        // read just above.
        data.HasResizeButton = Flag(root, "hasResizeButton", Flag(root, "resizable", true));
        data.Minimisable = Flag(root, "minimisable", true);
        data.Maximisable = Flag(root, "maximisable", true);
        data.FullScreen = Flag(root, "fullScreen", true);
        data.HasCloseButton = Flag(root, "hasCloseButton", true);
        data.StayInFront = Flag(root, "stayInFront", false);
        data.TitleBarVisible = Flag(root, "titleBarVisible", true);
        data.TransparentBackground = Flag(root, "transparentBackground", false);
        // Clamped to 0 to 1: a stored 1.5 reads as 1.0 and -0.2 as 0.0, while NaN or infinity
        // already fall back to 1.0 inside Number.
        data.Opacity = Math.Clamp(Number(root, "opacity", 1.0), 0.0, 1.0);
        data.MenuBar = (string?)root.Attribute("menuBar") ?? "";
        data.Toolbar = (string?)root.Attribute("toolbar") ?? "";
        // The cast truncates toward zero, so a stored 120.7 becomes 120; 0 is used when the
        // attribute is absent or unreadable.
        data.MinimumWidth = (int)Number(root, "minimumWidth", 0);
        data.MinimumHeight = (int)Number(root, "minimumHeight", 0);
        data.MaximumWidth = (int)Number(root, "maximumWidth", 0);
        data.MaximumHeight = (int)Number(root, "maximumHeight", 0);
        // A container's background defaults to opaque black, a window's to none (see Serialize).
        data.BackgroundColour = (int)Number(root, "backgroundColour", data.IsContainer ? -16777216 : 0);
        // Without an explicit flag, presence follows the colour: an unmarked container reads
        // -16777216 and gets true, an unmarked window reads 0 and gets false.
        data.HasBackgroundColour = Flag(root, "hasBackgroundColour", data.BackgroundColour != 0);
        data.ClipContents = Flag(root, "clipContents", true);
        // Matching is case-insensitive; a missing or unparsable value leaves Platform null.
        if (Enum.TryParse<DesignerPlatform>((string?)root.Attribute("platform"), true, out var platform))
            data.Platform = platform;
        foreach (var element in root.Elements())
            ReadControlTree(element, null, 0, data.Controls);
        return data;
    }

    private static void ReadControlTree(XElement element, string? parent, int tabIndex, List<DesignerControlViewModel> controls)
    {
        // A data element such as Items or Column is skipped together with everything nested in it,
        // so its contents never become controls.
        if (IsNonControlChildElement(element.Name.LocalName)) return;
        var control = DeserializeControlElement(element);
        if (parent != null)
        {
            control.ParentControlName = parent;
            control.ParentTabIndex = tabIndex;
        }
        // Adding before recursing gives the parents-first order of LayoutData.Controls.
        controls.Add(control);
        foreach (var child in element.Elements())
        {
            var childName = child.Name.LocalName;
            // Tab and Panel are wrappers, not controls: their index attribute, truncated and
            // defaulting to 0, becomes the ParentTabIndex of every control inside, so a Button
            // inside a Tab with index 2 gets parent tab 2.
            if (childName is "Tab" or "Panel")
            {
                var index = (int)Number(child, "index", 0);
                foreach (var inner in child.Elements())
                    ReadControlTree(inner, control.Name, index, controls);
            }
            else
            {
                // A control nested directly in its parent gets tab index 0.
                ReadControlTree(child, control.Name, 0, controls);
            }
        }
    }

    /// <summary>Reads one control element (its own attributes; children are not read).</summary>
    public static DesignerControlViewModel DeserializeControlElement(XElement element)
    {
        var control = new DesignerControlViewModel();
        // Type, kind, base type and name are set inside RunWithoutDesignerPropertyTracking, apart
        // from the attribute loop below, which marks each property it sets as explicit.
        control.RunWithoutDesignerPropertyTracking(() =>
        {
            var isComponent = element.Name.LocalName.Equals("Component", StringComparison.OrdinalIgnoreCase);
            // A Component element without a type attribute reads as a Timer; any other element
            // name is itself the control type.
            var type = isComponent ? (string?)element.Attribute("type") ?? "Timer" : element.Name.LocalName;
            control.ItemKind = isComponent ? DesignerItemKind.Component : DesignerItemKind.Control;
            control.ControlType = type;
            // The base type comes from the stored attribute, else the canonical built-in form of
            // the type, else the type unchanged.
            control.BaseControlType = (string?)element.Attribute("baseControlType")
                ?? DesignerControlViewModel.CanonicaliseBuiltInControlType(type) ?? type;
            control.Name = (string?)element.Attribute("name") ?? "";
        });
        foreach (var attribute in element.Attributes())
        {
            var name = attribute.Name.LocalName;
            if (name is "name" or "type" or "baseControlType") continue;
            // Aliases are tried first and depend on the base type: text on a GroupBox sets Caption
            // while other base types look text up in AttributeProperties; showCurrentTimeIndicator
            // is aliased for every base type.
            var propertyName = AliasedProperty(name, control.BaseControlType);
            // An aliased property is fetched by name directly, so it need not pass the filters
            // that built AttributeProperties.
            var property = propertyName != null
                ? typeof(DesignerControlViewModel).GetProperty(propertyName)
                : AttributeProperties.GetValueOrDefault(name);
            // An attribute with no matching property, or whose value fails to convert, is dropped
            // without error.
            if (property is null || !TryConvert(attribute.Value, property.PropertyType, out var value)) continue;
            property.SetValue(control, value);
            // A stored attribute is one the user set, so it stays explicit.
            control.MarkExplicitDesignerProperty(property.Name);
        }
        return control;
    }

    /// <summary>Writes one control element: its type, name and the properties set or changed from a new control's.</summary>
    public static XElement SerializeControlElement(DesignerControlViewModel control)
    {
        // Components keep their type in an attribute; a control's type becomes the element name,
        // encoded with XmlConvert.EncodeLocalName so characters not allowed in XML names still
        // form a valid element.
        var element = control.IsComponent
            ? new XElement("Component", new XAttribute("type", control.ControlType))
            : new XElement(XmlConvert.EncodeLocalName(control.ControlType));
        element.Add(new XAttribute("name", control.Name));
        // Written only when it differs from the type; when it is absent, reading derives it from
        // the type.
        if (!control.IsComponent && !string.Equals(control.ControlType, control.BaseControlType, StringComparison.Ordinal))
            element.Add(new XAttribute("baseControlType", control.BaseControlType));
        var defaults = new DesignerControlViewModel();
        foreach (var (attribute, property) in AttributeProperties)
        {
            var value = property.GetValue(control);
            // A property is written when the user set it or it differs from a fresh control's
            // value, so an explicit value equal to the default still survives a round trip as
            // explicit.
            if (!control.HasExplicitDesignerProperty(property.Name) && Equals(value, property.GetValue(defaults)))
                continue;
            // A null value writes no attribute, so reading leaves the property at its default.
            if (value is null) continue;
            element.Add(new XAttribute(attribute, Format(value)));
        }
        return element;
    }

    private static XElement SerializeControl(DesignerControlViewModel control) => SerializeControlElement(control);

    /// <summary>Controls whose hosted children nest directly, without Tab or Panel wrappers.</summary>
    private static bool IsDirectChildHost(DesignerControlViewModel control) =>
        DesignerControlViewModel.IsChildHostType(control.BaseControlType) && !IsPanelContainer(control);

    private static bool IsPanelContainer(DesignerControlViewModel control) =>
        DesignerControlViewModel.IsPanelContainerType(control.BaseControlType);

    /// <summary>Child elements that carry a control's data rather than another control.</summary>
    private static bool IsNonControlChildElement(string name) =>
        name is "Items" or "Item" or "Columns" or "Column" or "Rows" or "Row" or "Segments" or "Segment"
            or "Thresholds" or "Threshold" or "CustomProperties" or "Property";

    /// <summary>The layout as it is stored: line endings normalised to LF.</summary>
    public static string Normalise(string? layout) => NormaliseNewLines(layout ?? "");

    /// <summary>Renames a control type (a project control's element, or a component's type) throughout a layout.</summary>
    public static bool TryRenameControlType(string xml, string oldName, string newName, out string updated)
    {
        // updated starts as the input, so a false result hands the text back unchanged.
        updated = xml;
        if (!TryParseRoot(xml, out var root)) return false;
        var changed = false;
        // Only top-level control elements go to RenameControlElement, which reports through
        // changed.
        foreach (var child in root.Elements())
            if (!IsNonControlChildElement(child.Name.LocalName))
                RenameControlElement(child, oldName, newName, ref changed);
        // SaveOptions.None writes indented XML, so the text is reformatted only when a rename
        // happened.
        if (changed) updated = NormaliseNewLines(root.ToString(SaveOptions.None));
        return changed;
    }

    /// <summary>Renames one control instance: the name attribute, and its children's parent references.</summary>
    public static bool TryRenameControlInstance(string? xml, string oldName, string newName, out string? updated)
    {
        updated = xml;
        if (xml is null || !TryParseRoot(xml, out var root)) return false;
        // Every element at any depth whose name attribute equals oldName, ignoring case, is
        // renamed, so duplicates all change together.
        var renamed = root.Descendants()
            .Where(element => string.Equals((string?)element.Attribute("name"), oldName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (renamed.Count == 0) return false;
        foreach (var element in renamed)
            element.SetAttributeValue("name", newName);
        updated = NormaliseNewLines(root.ToString(SaveOptions.None));
        return true;
    }

    private static bool TryParseRoot(string xml, out XElement root)
    {
        // Callers use root only after a true result; after a parse failure it is null.
        root = null!;
        try
        {
            root = XElement.Parse(xml);
            return IsDesignerLayoutRoot(root);
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Invariant culture makes 1.5 parse the same under any locale; a missing, malformed, NaN or
    /// infinite value yields the fallback.
    /// </summary>
    private static double Number(XElement element, string attribute, double fallback) =>
        double.TryParse((string?)element.Attribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value) ? value : fallback;

    /// <summary>
    /// bool.TryParse accepts true or false in any letter case; anything else, such as 1 or yes,
    /// gives the fallback.
    /// </summary>
    private static bool Flag(XElement element, string attribute, bool fallback) =>
        bool.TryParse((string?)element.Attribute(attribute), out var value) ? value : fallback;

    /// <summary>
    /// Applies the same rules as Number and Flag to a control attribute's text; value stays null
    /// when false is returned.
    /// </summary>
    private static bool TryConvert(string text, Type type, out object? value)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        value = null;
        if (type == typeof(string)) { value = text; return true; }
        if (type == typeof(bool) && bool.TryParse(text, out var flag)) { value = flag; return true; }
        if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) { value = integer; return true; }
        if (type == typeof(double) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            && double.IsFinite(number)) { value = number; return true; }
        // Names match case-insensitively and the member must be defined: Enum.TryParse also
        // accepts numeric text, so 99 for an enum without a member 99 is rejected here.
        if (type.IsEnum && Enum.TryParse(type, text, true, out var member) && Enum.IsDefined(type, member!)) { value = member; return true; }
        return false;
    }

    /// <summary>
    /// Produces text TryConvert reads back: lower-case booleans, invariant-culture numbers, and
    /// enums through IFormattable with no format, which gives the member name for a defined value.
    /// </summary>
    private static string Format(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        double number => number.ToString(CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
