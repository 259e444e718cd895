/*
 * Registers compiler-visible metadata for the menu bar, menu separator, tray icon and toolbar
 * types, together with the enumeration-like types they use, into a BuiltInTypeRegistry. Each
 * private method takes the registry and makes a flat series of RegisterMethod, RegisterProperty
 * and RegisterEvent calls. Each call is keyed by a type-name string and a member name, and carries
 * a signature built from Param and TypeSymbol values plus a user-facing description. Enumeration
 * values are registered as properties whose type is the enumeration type itself. The SystemSymbol
 * members are not written out here; they are taken from SystemSymbolRegistry.All.
 */
namespace Telsaren.StdLib;
using Telsaren.Compiler;
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the MenuBar surface: one parameterless constructor, index-based menu management
    /// taking Integer indexes, a MenuCount property, name and tag finders, and Clone.
    /// </summary>
    private static void RegisterMenuBarMembers(BuiltInTypeRegistry r)
    {
        // Constructors are registered as a method named "Constructor" whose return type is the
        // owning type, and every constructor in this file follows that shape.
        r.RegisterMethod("MenuBar", "Constructor", [], TypeSymbol.MenuBar, isFunction: false,
            description: "Creates a new menu bar.");
        r.RegisterMethod("MenuBar", "AddMenu", [Param("menu", TypeSymbol.Menu)], TypeSymbol.Void, isFunction: false,
            description: "Appends a top-level menu.");
        // The index comes before the menu here, and RemoveMenuAt and MenuAt take the same single
        // Integer index parameter.
        r.RegisterMethod("MenuBar", "AddMenuAt", [Param("index", TypeSymbol.Integer), Param("menu", TypeSymbol.Menu)], TypeSymbol.Void, isFunction: false,
            description: "Inserts a menu at the specified index.");
        r.RegisterMethod("MenuBar", "RemoveMenuAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.Void, isFunction: false,
            description: "Removes the menu at the specified index.");
        r.RegisterMethod("MenuBar", "MenuAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.Menu, isFunction: false,
            description: "Returns the menu at the specified index.");
        // MenuCount is registered readable and not writable, which matches the read-only note in
        // its description.
        r.RegisterProperty("MenuBar", "MenuCount", TypeSymbol.Integer, readable: true, writable: false,
            description: "Read-only. The number of top-level menus.");
        // FindItem and FindItemByTag take different parameter types (String name and Object tag),
        // yet they are registered under separate names rather than as overloads of one member.
        r.RegisterMethod("MenuBar", "FindItem", [Param("name", TypeSymbol.String)], TypeSymbol.MenuItem, isFunction: false,
            description: "Recursively searches all menus for an item with the given name. Returns Nothing if not found.");
        r.RegisterMethod("MenuBar", "FindItemByTag", [Param("tag", TypeSymbol.Object)], TypeSymbol.MenuItem, isFunction: false,
            description: "Recursively searches all menus for an item with an equal tag. Returns Nothing if not found.");
        // FindMenu returns a Menu rather than a MenuItem, so the name search that finds menus is
        // kept apart from the search that finds items.
        r.RegisterMethod("MenuBar", "FindMenu", [Param("name", TypeSymbol.String)], TypeSymbol.Menu, isFunction: false,
            description: "Recursively searches all menus for a menu with the given name. Returns Nothing if not found.");
        // Clone takes no parameters and is declared to return a MenuBar.
        r.RegisterMethod("MenuBar", "Clone", [], TypeSymbol.MenuBar, isFunction: false,
            description: "Creates a deep copy of the menu bar and all its menus and items.");
    }

    /// <summary>
    /// MenuSeparator exposes only a parameterless constructor and no properties or events.
    /// </summary>
    private static void RegisterMenuSeparatorMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("MenuSeparator", "Constructor", [], TypeSymbol.MenuSeparator, isFunction: false,
            description: "Creates a new menu separator line.");
    }
    /// <summary>
    /// Registers TrayIcon's constructor, properties, Show/Hide and AvailabilityChanged event, and
    /// also registers the TrayIconAvailability values in this same method rather than in a separate
    /// one.
    /// </summary>
    private static void RegisterTrayIconMembers(BuiltInTypeRegistry r)
    {
        // These calls pass isFunction and the description positionally, while the MenuBar calls
        // above pass the same values by name.
        r.RegisterMethod("TrayIcon", "Constructor", [Param("identifier", TypeSymbol.String), Param("icon", TypeSymbol.Picture)], TypeSymbol.TrayIcon, false,
            "Creates a hidden desktop notification-area icon with a stable application-scoped identifier.");
        r.RegisterProperty("TrayIcon", "Identifier", TypeSymbol.String, true, false,
            "The read-only application-scoped identifier used to prevent duplicate visible icons.");
        // Icon, LightModeIcon, DarkModeIcon and TemplateIcon are all typed Picture, and the
        // descriptions of the two appearance icons point back to Icon as their fallback.
        r.RegisterProperty("TrayIcon", "Icon", TypeSymbol.Picture, true, false,
            "The required fallback icon used when no appearance-specific icon is set.");
        r.RegisterProperty("TrayIcon", "LightModeIcon", TypeSymbol.Picture, true, false,
            "The optional icon used in light appearance. Set to Nothing to use Icon.");
        r.RegisterProperty("TrayIcon", "DarkModeIcon", TypeSymbol.Picture, true, false,
            "The optional icon used in dark appearance. Set to Nothing to use Icon.");
        r.RegisterProperty("TrayIcon", "TemplateIcon", TypeSymbol.Picture, true, false,
            "An optional monochrome macOS template icon that the system recolours automatically.");
        r.RegisterProperty("TrayIcon", "Menu", TypeSymbol.Menu, true, false,
            "The contextual menu displayed from the icon. Set to Nothing to remove it.");
        r.RegisterProperty("TrayIcon", "ToolTip", TypeSymbol.String, true, false,
            "Short hover text for platforms that support tray-icon tooltips.");
        r.RegisterProperty("TrayIcon", "IsVisible", TypeSymbol.Boolean, true, false,
            "True after Show has made the icon active.");
        // Availability, the AvailabilityChanged status parameter and the four values registered
        // below all share TypeSymbol.TrayIconAvailability.
        r.RegisterProperty("TrayIcon", "Availability", TypeSymbol.TrayIconAvailability, true, false,
            "The current platform notification-area availability state.");
        // Show and Hide are both parameterless and return Void.
        r.RegisterMethod("TrayIcon", "Show", [], TypeSymbol.Void, false,
            "Shows the icon and keeps the desktop application alive until Hide or System.Quit is called.");
        r.RegisterMethod("TrayIcon", "Hide", [], TypeSymbol.Void, false,
            "Hides the icon and releases its desktop-application lifetime hold.");
        r.RegisterEvent("TrayIcon", "AvailabilityChanged", [Param("status", TypeSymbol.TrayIconAvailability)],
            description: "Fired when notification-area availability changes, including when a Linux StatusNotifier watcher appears or disappears.");

        // Enumeration values are modelled as properties of the enumeration type, each typed as
        // that same type and passed true for both flags, and the toolbar enumerations below repeat
        // this shape.
        r.RegisterProperty("TrayIconAvailability", "Checking", TypeSymbol.TrayIconAvailability, true, true,
            "The desktop runtime is checking whether the notification area is available.");
        r.RegisterProperty("TrayIconAvailability", "Available", TypeSymbol.TrayIconAvailability, true, true,
            "The platform notification area is available.");
        r.RegisterProperty("TrayIconAvailability", "Unavailable", TypeSymbol.TrayIconAvailability, true, true,
            "The platform supports tray icons, but the current desktop session does not expose a notification area.");
        r.RegisterProperty("TrayIconAvailability", "Unsupported", TypeSymbol.TrayIconAvailability, true, true,
            "The current platform does not support tray icons.");
    }
    /// <summary>
    /// ToolbarDensity has two values, Standard and Compact.
    /// </summary>
    private static void RegisterToolbarDensityMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ToolbarDensity", "Standard", TypeSymbol.ToolbarDensity, true, true,
            "Uses standard toolbar action widths and spacing.");
        r.RegisterProperty("ToolbarDensity", "Compact", TypeSymbol.ToolbarDensity, true, true,
            "Reduces primary toolbar action widths, padding and spacing without changing row height.");
    }

    private static void RegisterToolbarLabelPositionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ToolbarLabelPosition", "Automatic", TypeSymbol.ToolbarLabelPosition, true, true,
            "Uses the platform-styled toolbar's default label position.");
        r.RegisterProperty("ToolbarLabelPosition", "Below", TypeSymbol.ToolbarLabelPosition, true, true,
            "Displays labels below toolbar icons.");
        r.RegisterProperty("ToolbarLabelPosition", "Beside", TypeSymbol.ToolbarLabelPosition, true, true,
            "Displays labels beside toolbar icons.");
        r.RegisterProperty("ToolbarLabelPosition", "Hidden", TypeSymbol.ToolbarLabelPosition, true, true,
            "Hides toolbar labels while retaining accessible names.");
    }

    /// <summary>
    /// This type and ToolbarItemOverflow both use the names Automatic, Always and Never, but each
    /// is registered under its own TypeSymbol, so a value of one is not typed as the other.
    /// </summary>
    private static void RegisterToolbarOverflowButtonVisibilityMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ToolbarOverflowButtonVisibility", "Automatic", TypeSymbol.ToolbarOverflowButtonVisibility, true, true,
            "Shows the overflow button only when overflow items are available.");
        r.RegisterProperty("ToolbarOverflowButtonVisibility", "Always", TypeSymbol.ToolbarOverflowButtonVisibility, true, true,
            "Always shows the toolbar overflow button.");
        r.RegisterProperty("ToolbarOverflowButtonVisibility", "Never", TypeSymbol.ToolbarOverflowButtonVisibility, true, true,
            "Never shows the toolbar overflow button.");
    }

    private static void RegisterToolbarItemOverflowMembers(BuiltInTypeRegistry r)
    {
        // Per item, this enumeration is read by the ToolbarActionItem.Overflow property registered
        // further down.
        r.RegisterProperty("ToolbarItemOverflow", "Automatic", TypeSymbol.ToolbarItemOverflow, true, true,
            "Moves the item to overflow automatically when space is limited.");
        r.RegisterProperty("ToolbarItemOverflow", "Always", TypeSymbol.ToolbarItemOverflow, true, true,
            "Keeps the item in the toolbar overflow menu.");
        r.RegisterProperty("ToolbarItemOverflow", "Never", TypeSymbol.ToolbarItemOverflow, true, true,
            "Pins the item in the visible toolbar.");
    }

    /// <summary>
    /// Adds one SystemSymbol property for each entry in SystemSymbolRegistry.All, taking the name
    /// and description from that entry. If the collection is empty, SystemSymbol gets no members,
    /// and entry names are passed through exactly as given.
    /// </summary>
    private static void RegisterSystemSymbolMembers(BuiltInTypeRegistry r)
    {
        foreach (var symbol in SystemSymbolRegistry.All)
        {
            r.RegisterProperty("SystemSymbol", symbol.Name, TypeSymbol.SystemSymbol, true, true, symbol.Description);
        }
    }

    /// <summary>
    /// SymbolPosition has four values, and each value's description limits its use to Button and
    /// ToggleButton.
    /// </summary>
    private static void RegisterSymbolPositionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SymbolPosition", "Leading", TypeSymbol.SymbolPosition, true, true,
            "Icon sits before the label (default). Applies to Button and ToggleButton.");
        r.RegisterProperty("SymbolPosition", "Trailing", TypeSymbol.SymbolPosition, true, true,
            "Icon sits after the label. Applies to Button and ToggleButton.");
        r.RegisterProperty("SymbolPosition", "Above", TypeSymbol.SymbolPosition, true, true,
            "Icon sits above the label. Applies to Button and ToggleButton.");
        r.RegisterProperty("SymbolPosition", "Below", TypeSymbol.SymbolPosition, true, true,
            "Icon sits below the label. Applies to Button and ToggleButton.");
    }

    /// <summary>
    /// Registers the properties shared by toolbar items; per its description, Name is the key that
    /// Toolbar.FindItem looks up.
    /// </summary>
    private static void RegisterToolbarItemMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ToolbarItem", "Name", TypeSymbol.String, true, false,
            "The programmatic name used by Toolbar.FindItem.");
        r.RegisterProperty("ToolbarItem", "Visible", TypeSymbol.Boolean, true, false,
            "Whether the toolbar item is visible.");
        r.RegisterProperty("ToolbarItem", "Tag", TypeSymbol.Object, true, false,
            "Arbitrary data associated with the toolbar item.");
        // Text and Enabled are registered on every toolbar item, and their descriptions note that
        // structural items keep the value without using it.
        r.RegisterProperty("ToolbarItem", "Text", TypeSymbol.String, true, false,
            "Action captions, label text, search query, or segmented group title. Structural items retain the value without displaying it.");
        r.RegisterProperty("ToolbarItem", "Enabled", TypeSymbol.Boolean, true, false,
            "Whether a toolbar action, segment group or search field accepts input. Structural items retain the value without using it.");
        r.RegisterProperty("ToolbarItem", "Tooltip", TypeSymbol.String, true, false,
            "Tooltip and accessible help for toolbar content. For search fields it supplies the accessible name.");
    }

    /// <summary>
    /// Icon and Symbol are described as mutually clearing: assigning one resets the other, so at
    /// most one of them is set at a time.
    /// </summary>
    private static void RegisterToolbarActionItemMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ToolbarActionItem", "Icon", TypeSymbol.Picture, true, false,
            "A custom Picture icon. Assigning an icon clears Symbol; set to Nothing to clear.");
        r.RegisterProperty("ToolbarActionItem", "Symbol", TypeSymbol.SystemSymbol, true, false,
            "A semantic system symbol. Assigning a non-None symbol clears Icon.");
        r.RegisterProperty("ToolbarActionItem", "Overflow", TypeSymbol.ToolbarItemOverflow, true, false,
            "Controls whether the item is automatic, always overflowed, or pinned.");
        // OverflowPriority is an Integer, and per its description an item with priority 5 stays
        // visible longer than one with priority 1 when space runs short.
        r.RegisterProperty("ToolbarActionItem", "OverflowPriority", TypeSymbol.Integer, true, false,
            "Priority for automatic overflow. Higher values remain visible longer.");
    }

    /// <summary>
    /// ToolbarButton gets two constructor overloads that differ only in parameter list: one empty
    /// and one taking a single String.
    /// </summary>
    private static void RegisterToolbarButtonMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("ToolbarButton", "Constructor", [], TypeSymbol.ToolbarButton, isFunction: false,
            description: "Creates an empty toolbar button.");
        r.RegisterMethod("ToolbarButton", "Constructor", [Param("text", TypeSymbol.String)], TypeSymbol.ToolbarButton, isFunction: false,
            description: "Creates a toolbar button with the specified text.");
        // Pressed is registered here as an event with no parameters, whereas on
        // ToolbarToggleButton the same name is a Boolean property.
        r.RegisterEvent("ToolbarButton", "Pressed", [],
            description: "Fired when the toolbar button is pressed.");
    }

    private static void RegisterToolbarToggleButtonMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("ToolbarToggleButton", "Constructor", [], TypeSymbol.ToolbarToggleButton, isFunction: false,
            description: "Creates an empty independent toolbar toggle button.");
        r.RegisterMethod("ToolbarToggleButton", "Constructor", [Param("text", TypeSymbol.String)], TypeSymbol.ToolbarToggleButton, isFunction: false,
            description: "Creates a toolbar toggle button with the specified text.");
        // PressedChanged carries no parameters, so the new state is read from this Pressed
        // property.
        r.RegisterProperty("ToolbarToggleButton", "Pressed", TypeSymbol.Boolean, true, false,
            "Whether the independent toolbar toggle button is in its depressed state.");
        r.RegisterEvent("ToolbarToggleButton", "PressedChanged", [],
            description: "Fired when the pressed state changes.");
    }

    /// <summary>
    /// ToolbarMenuButton repeats the two constructor overloads, then adds a Menu property and a
    /// Double Width.
    /// </summary>
    private static void RegisterToolbarMenuButtonMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("ToolbarMenuButton", "Constructor", [], TypeSymbol.ToolbarMenuButton, isFunction: false,
            description: "Creates an empty toolbar menu button.");
        r.RegisterMethod("ToolbarMenuButton", "Constructor", [Param("text", TypeSymbol.String)], TypeSymbol.ToolbarMenuButton, isFunction: false,
            description: "Creates a toolbar menu button with the specified text.");
        // Menu is typed TypeSymbol.Menu, the same type that MenuBar.AddMenu accepts.
        r.RegisterProperty("ToolbarMenuButton", "Menu", TypeSymbol.Menu, true, false,
            "The Menu opened by the toolbar menu button. Set to Nothing to clear.");
        // The Studio's generated toolbar code always writes a menu or split button's width.
        r.RegisterProperty("ToolbarMenuButton", "Width", TypeSymbol.Double, settable: true,
            doc: "The button's minimum width in logical pixels; 0 sizes it to its content.");
    }
}
