using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.StdLib.Web.Controls.Descriptors;
using static Telsaren.StdLib.Web.Controls.Descriptors.DescriptorSupport;

namespace Telsaren.StdLib.Web.Controls;

public static partial class WebControlDescriptors
{
    /// <summary>
    /// Shared by every descriptor below, so it must be initialized before the catalogue; static
    /// field initializers run in textual order.
    /// </summary>
    private static readonly string[] SystemSymbolNames = SystemSymbols.ToArray();
    public static IReadOnlyList<WebControlDescriptor> All { get; } = new WebControlDescriptor[]
    {
        Descriptor("Control", systemSymbols: SystemSymbolNames),
        Descriptor("FrameworkElement", "Control", systemSymbols: SystemSymbolNames),
        Descriptor("View", "FrameworkElement", systemSymbols: SystemSymbolNames),
        Descriptor("WindowControl", "FrameworkElement", systemSymbols: SystemSymbolNames),
        Descriptor("ButtonBase", "Control", DescriptorSupport.Properties(
            Clickable("Command"),
            Clickable("Clicked"),
            ActionVariant("Command", Parameters("command", Required("parameter", WebPropertyType.Value))),
            ActionVariant("Clicked", Parameter("handler"))), SystemSymbolNames),
        Descriptor("Button", "ButtonBase", Actions("Command", "Clicked"), SystemSymbolNames),
        Descriptor("GroupBox", "Control", contentProperty: "Content"),
        Descriptor("ScrollView", "Control", DescriptorSupport.Properties(DescriptorSupport.Enum("HorizontalScrollBarVisibility", "Auto", "Disabled", "Hidden", "Visible"), DescriptorSupport.Enum("VerticalScrollBarVisibility", "Auto", "Disabled", "Hidden", "Visible")), SystemSymbolNames, contentProperty: "Content"),
        Descriptor("TabView", "Control", systemSymbols: SystemSymbolNames, contentProperty: "Tabs"),
        Descriptor("TabItem", "Control", DescriptorSupport.Properties(Text("Header"), Symbol("Image", "600", "400", SystemSymbolNames), Bool("IsCloseable", "true")), SystemSymbolNames, contentProperty: "Content"),
        Descriptor("ImageSource", "Control", DescriptorSupport.Properties(
            Required("Source", WebPropertyType.String),
            Text("Format"),
            Text("Preset"),
            Int("Width"),
            Int("Height"),
            DescriptorSupport.Double("Scale", "1"),
            Bool("PreserveAspectRatio", "true"),
            Render("IsMonochrome", WebPropertyType.Boolean, "false"),
            Render("SummaryAccessibilityLabel")), SystemSymbolNames),
        Descriptor("AppMenuBar", "Control", DescriptorSupport.Properties(
            Required("Items", WebPropertyType.Array),
            Text("Title"),
            Text("AccessibilityLabel")), SystemSymbolNames),
        Descriptor("ContextMenu", "Control", DescriptorSupport.Properties(Required("Items", WebPropertyType.Array))),
        Descriptor("MenuItem", "Control", DescriptorSupport.Properties(
            Text("Title", required: true),
            Symbol("Image", "Default", "300", SystemSymbolNames),
            Bool("IsSeparator"),
            Bool("SuppressesTrailingSeparator"),
            Text("Role", "Default", "Default", "Confirm", "Destructive"),
            Bool("IsSelected"),
            Text("Hotkey"),
            Bool("IsEnabled", "true"),
            ActionCommand(),
            ActionClicked()), SystemSymbolNames, contentProperty: "Items", renderProperty: "IsFocused"),
        Descriptor("TreeNode", "Control", DescriptorSupport.Properties(
            Text("Title", required: true),
            Symbol("Image", "Default", "300", SystemSymbolNames),
            Text("Badge"),
            Bool("IsSelected"),
            Bool("IsExpanded"),
            Bool("IsEnabled", "true"),
            Text("Role", "Default", "Default", "Confirm", "Destructive"),
            Text("ExpandSymbol"),
            Text("Kind"),
            ActionSelect(),
            ActionItemInvoked(Parameter("parameter")),
            ActionCommand(),
            ActionClicked(),
            ActionDoubleClicked(),
            ActionExpand()), SystemSymbolNames, contentProperty: "Items", renderProperty: "IsFocused")
    };
    /// <summary>
    /// Computed once from the list above; a descriptor added later to the catalogue must also be
    /// added here to appear in the palette.
    /// </summary>
    public static IReadOnlyList<WebControlDescriptor> PaletteControls { get; } = All.Where(descriptor => descriptor.IsPaletteVisible).ToArray();
    /// <summary>
    /// Lookup is case-insensitive and returns the first match in declaration order; a null name
    /// yields null rather than throwing.
    /// </summary>
    public static WebControlDescriptor? Find(string typeName) => typeName is null ? null : All.FirstOrDefault(descriptor => descriptor.TypeName.Equals(typeName, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the name as spelled in the catalogue, e.g. "button" gives "Button"; unknown names
    /// give null.
    /// </summary>
    public static string? CanonicalType(string typeName) => Find(typeName)?.TypeName;

    /// <summary>
    /// Returns an empty list for unknown types. Setting both filters keeps only properties that are
    /// both layout and render properties.
    /// </summary>
    public static IReadOnlyList<WebControlPropertyDescriptor> Properties(string typeName, bool layoutOnly = false, bool renderOnly = false)
    {
        var descriptor = Find(typeName);
        if (descriptor is null) return Array.Empty<WebControlPropertyDescriptor>();
        var chain = new Stack<WebControlDescriptor>();
        // Walks from the requested type up through its base names until a lookup returns null,
        // which ends the chain at an unknown or missing base. The stack reverses the walk so that
        // popping yields the root type first. A cycle among base names would never terminate.
        for (var current = descriptor; current is not null; current = Find(current.BaseTypeName)) chain.Push(current);
        var declared = new List<WebControlPropertyDescriptor>();
        while (chain.Count > 0) declared.AddRange(chain.Pop().DeclaredProperties);
        // Only the first property named exactly "TabStop" (case-sensitive) gets the type's
        // default, and only when the type sets one. This runs before deduplication, so if a later
        // declaration of that name exists in another case, it still wins and the override is lost.
        if (descriptor.DefaultTabStop is { } defaultTabStop)
            for (var i = 0; i < declared.Count; i++)
                if (declared[i].Name.Equals("TabStop", StringComparison.Ordinal))
                { declared[i] = declared[i].WithDefaultValue(_ => WebPropertyValue.Boolean(defaultTabStop)); break; }
        // Duplicate names collapse case-insensitively to the last entry; because the chain is
        // popped root first, a derived type's declaration overrides its base's, and within one
        // type a later entry overrides an earlier one. Group order follows first occurrence, so an
        // overridden property keeps its base-class position.
        return declared
            .GroupBy(property => property.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Where(property => !layoutOnly || property.IsLayoutProperty)
            .Where(property => !renderOnly || property.IsRenderProperty)
            .ToArray();
    }

    public static WebControlPropertyDescriptor? Property(string typeName, string propertyName)
        => Properties(typeName).FirstOrDefault(property => property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike the other lookups, the layout name match is case-sensitive.
    /// </summary>
    public static WebControlPropertyDescriptor? LayoutProperty(string typeName, string layoutName)
        => Properties(typeName, layoutOnly: true).FirstOrDefault(property => property.LayoutName.Equals(layoutName, StringComparison.Ordinal));

}
