/*
 * Declares the web control catalogue as one static array of descriptors. Each is built by a
 * Descriptor call from a control name and, for every entry after the first, a second name that
 * appears earlier in the array, so a base is listed before the entries that name it. Property
 * lists come from the statically imported DescriptorSupport helpers (Text, Bool, Symbol, Required,
 * Render and the action helpers). Most entries also pass SystemSymbolNames, but GroupBox and
 * ContextMenu do not. Some entries name a contentProperty (Content, Tabs or Items), and MenuItem
 * and TreeNode also give IsFocused as their renderProperty.
 */
using Telsaren.StdLib.Web.Controls.Descriptors;
using static Telsaren.StdLib.Web.Controls.Descriptors.DescriptorSupport;

namespace Telsaren.StdLib.Web.Controls;

// The control catalogue of another version, built from a DescriptorSupport that exists nowhere;
// kept out of the build. The built catalogue is CreateCatalogue in WebControlDescriptors.Catalogue.cs.
public static partial class WebControlDescriptors
{
    /// <summary>
    /// All is a get-only auto-property with an initializer, so the array is created once, during
    /// type initialization, and every read returns that same instance as an IReadOnlyList in
    /// declaration order. ButtonBase declares Command and Clicked both as Clickable properties and
    /// as action variants with their parameters, and Button then names only those two actions
    /// through Actions. MenuItem and TreeNode use ActionCommand and ActionClicked instead, and
    /// TreeNode adds select, item-invoked, double-click and expand actions.
    /// </summary>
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
}
