/*
 * Declares the compile-time members of the desktop types: the application's events, the Control
 * and Window classes, the text and list controls, menus and menu items, and the enum values the
 * desktop uses. RegisterDesktopMembers is the entry point for the desktop group and calls the
 * per-type methods in a fixed order, starting with Control, which later controls name as their
 * base. Each enum gets its values through RegisterEnumValues, with the type's name string and its
 * TypeSymbol passed side by side. The Control method builds one point parameter list and copies
 * it, so the mouse and drag events share their leading x and y.
 */
namespace Telsaren.StdLib;
using Telsaren.Compiler;

/// <summary>
/// The compile-time API of the desktop types StdLibMetadata registers by group: the desktop application's events and
/// the Control, Window and Button members that Telsaren.StdLib.Desktop registers at run time, and the desktop enums
/// with the member names their runtimes use. Groups whose runtime class is missing from the first commit (menus,
/// dialogs, drag and drop, keyboard, printing, colour picker) declare nothing here, as nothing shows their members.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Entry point for the desktop group. Each call only adds declarations to the registry, and
    /// Control's members are declared before the controls that name it as their base.
    /// </summary>
    private static void RegisterDesktopMembers(BuiltInTypeRegistry r)
    {
        // Opening takes the command-line arguments as a single String parameter with IsArray set.
        // The same descriptor shape is used for ListBox's AddRow cells overload.
        var args = new List<ParameterDescriptor> { new() { Name = "args", Type = TypeSymbol.String, IsArray = true } };
        r.RegisterEvent("DesktopApplication", "Opening", args,
            description: "Raised once when the desktop application starts, with its command-line arguments.");
        r.RegisterEvent("DesktopApplication", "Closing", [], description: "Raised once when the desktop application ends.");
        r.RegisterProperty("DesktopApplication", "MenuBar", TypeSymbol.MenuBar, true, false,
            "The application's menu bar, shown by every window that has none of its own.");

        RegisterDesktopControlMembers(r);
        RegisterDesktopWindowMembers(r);
        // Button goes through the same routine as ToggleButton in the common-controls group, here
        // with toggle false.
        RegisterButtonMembers(r, "Button", toggle: false);
        RegisterDesktopTextControlMembers(r);
        RegisterDesktopListBoxMembers(r);
        RegisterDesktopCommonControlMembers(r);
        RegisterDesktopViewControlMembers(r);
        RegisterDesktopDataViewMembers(r);
        // Spinner is declared inline rather than by its own method: base Control, a parameterless
        // constructor and two properties.
        r.SetTypeBaseName("Spinner", "Control");
        r.RegisterMethod("Spinner", "Constructor", [], TypeSymbol.Spinner, false, "Creates a busy indicator; Active starts it.");
        r.RegisterProperty("Spinner", "Active", TypeSymbol.Boolean, true, false, "Whether the busy indicator is shown and animated.");
        r.RegisterProperty("Spinner", "Colour", TypeSymbol.Colour, true, false, "The indicator colour. Follows the application accent until assigned.");
        // TrayIcon only gets a base name here, and that base is Object, not Control.
        r.SetTypeBaseName("TrayIcon", TypeSymbol.Object.Name);
        RegisterDesktopVideoPlayerMembers(r);
        RegisterDesktopSpeechSynthesiserMembers(r);
        RegisterDesktopNotificationMembers(r);
        RegisterDesktopCanvasAndTreeViewMembers(r);
        RegisterDesktopPlayerMembers(r);
    }

    /// <summary>What every desktop control shares: its place, size, text style and the pointer, focus and drag events.</summary>
    private static void RegisterDesktopControlMembers(BuiltInTypeRegistry r)
    {
        // Control itself derives from Object. Every control type names "Control" as its base, so
        // the members here are the ones they all share.
        r.SetTypeBaseName("Control", TypeSymbol.Object.Name);
        r.RegisterProperty("Control", "Name", TypeSymbol.String, true, false, "The control's name in its window.");
        r.RegisterProperty("Control", "Tag", TypeSymbol.Object, true, false, "Application data kept with the control.");
        // The raw name goes into the text, so Left gives "The control's Left in its window, in
        // logical pixels."
        foreach (var name in new[] { "Left", "Top", "Width", "Height" })
            r.RegisterProperty("Control", name, TypeSymbol.Double, true, false, $"The control's {name} in its window, in logical pixels.");
        r.RegisterProperty("Control", "Enabled", TypeSymbol.Boolean, true, false, "Whether the control takes input.");
        r.RegisterProperty("Control", "Visible", TypeSymbol.Boolean, true, false, "Whether the control is shown.");
        r.RegisterProperty("Control", "TabIndex", TypeSymbol.Integer, true, false, "The control's place in the Tab order among its siblings.");
        r.RegisterProperty("Control", "TabStop", TypeSymbol.Boolean, true, false, "Whether Tab stops at the control.");
        r.RegisterProperty("Control", "Opacity", TypeSymbol.Double, true, false, "The control's opacity from zero to one.");
        r.RegisterProperty("Control", "ToolTip", TypeSymbol.String, true, false, "The text shown while the pointer rests on the control.");
        r.RegisterProperty("Control", "FontName", TypeSymbol.String, true, false, "The font family of the control's text; empty for the theme's.");
        r.RegisterProperty("Control", "FontSize", TypeSymbol.Double, true, false, "The size of the control's text in points.");
        r.RegisterProperty("Control", "Bold", TypeSymbol.Boolean, true, false, "Whether the control's text is bold.");
        r.RegisterProperty("Control", "Italic", TypeSymbol.Boolean, true, false, "Whether the control's text is italic.");
        // name[4..] drops the four-letter Lock prefix. For example, LockRight gives "right", and
        // the text ends "to the window's right edge as the window resizes."
        foreach (var name in new[] { "LockLeft", "LockTop", "LockRight", "LockBottom" })
            r.RegisterProperty("Control", name, TypeSymbol.Boolean, true, false, $"Whether the control keeps its distance to the window's {name[4..].ToLowerInvariant()} edge as the window resizes.");
        r.RegisterProperty("Control", "MouseCursor", TypeSymbol.MouseCursor, true, false, "The cursor shown over the control.");
        r.RegisterMethod("Control", "SetFocus", [], TypeSymbol.Void, false, "Moves keyboard focus to the control.");
        r.RegisterMethod("Control", "Refresh", [], TypeSymbol.Void, false, "Redraws the control.");
        // point is built once and copied by the List copy constructor, so adding button or data
        // leaves point unchanged. MouseDown takes (x, y, button) and DragEnter takes (x, y, data).
        var point = new List<ParameterDescriptor> { Param("x", TypeSymbol.Double), Param("y", TypeSymbol.Double) };
        var pointAndButton = new List<ParameterDescriptor>(point) { Param("button", TypeSymbol.MouseButton) };
        var drag = new List<ParameterDescriptor>(point) { Param("data", TypeSymbol.DragData) };
        // Control's Opening is parameterless, unlike DesktopApplication's Opening, which takes
        // args. The mouse events that follow pass no description.
        r.RegisterEvent("Control", "Opening", [], description: "Raised once when the control's window opens.");
        r.RegisterEvent("Control", "MouseDown", pointAndButton);
        r.RegisterEvent("Control", "MouseUp", pointAndButton);
        r.RegisterEvent("Control", "MouseMove", point);
        r.RegisterEvent("Control", "MouseDrag", point);
        // The collection expression builds a new four-entry list: x, y, deltaX, deltaY.
        r.RegisterEvent("Control", "MouseWheel", [.. point, Param("deltaX", TypeSymbol.Double), Param("deltaY", TypeSymbol.Double)]);
        foreach (var name in new[] { "MouseEnter", "MouseExit", "FocusReceived", "FocusLost" })
            r.RegisterEvent("Control", name, []);
        // All four drag events are passed the same drag list object.
        foreach (var name in new[] { "DragEnter", "DragOver", "DragExit", "Drop" })
            r.RegisterEvent("Control", name, drag);
    }

    /// <summary>The Window class: its settings as the window layout writes them, its menu bar and toolbar, and its events.</summary>
    private static void RegisterDesktopWindowMembers(BuiltInTypeRegistry r)
    {
        // Window derives from Object, not Control, so it inherits none of the Control members
        // above and declares its own Left, Top, Width, Height and Opacity.
        r.SetTypeBaseName("Window", TypeSymbol.Object.Name);
        // The trailing arguments are named here: false is isFunction and the string is the
        // description. The other RegisterMethod calls pass them positionally in the same order.
        r.RegisterMethod("Window", "Constructor", [], TypeSymbol.Window, isFunction: false, description: "Creates a window; Show opens it.");
        r.RegisterMethod("Window", "Show", [], TypeSymbol.Void, isFunction: false,
            description: "Opens the window. The desktop application keeps running while a window is open.");
        r.RegisterMethod("Window", "Close", [], TypeSymbol.Void, isFunction: false, description: "Closes the window.");
        r.RegisterMethod("Window", "AddControl", [Param("control", TypeSymbol.Control)], TypeSymbol.Void, isFunction: false,
            description: "Places a control in the window at its Left and Top.");
        r.RegisterProperty("Window", "Title", TypeSymbol.String, true, false, "The window's title.");
        // Eight dimensions from one loop. MaximumWidth, for example, gives "The window's
        // MaximumWidth, in logical pixels."
        foreach (var name in new[] { "Left", "Top", "Width", "Height", "MinimumWidth", "MinimumHeight", "MaximumWidth", "MaximumHeight" })
            r.RegisterProperty("Window", name, TypeSymbol.Double, true, false, $"The window's {name}, in logical pixels.");
        r.RegisterProperty("Window", "Resizeable", TypeSymbol.Boolean, true, false, "Whether the user can resize the window.");
        // Each tuple pairs a Boolean setting with its own description, so the loop makes one
        // registration per pair.
        foreach (var (name, text) in new[]
        {
            ("HasResizeButton", "Whether the title bar offers the maximise button."), ("HasCloseButton", "Whether the title bar offers the close button."),
            ("Minimisable", "Whether the window can be minimised."), ("Maximisable", "Whether the window can be maximised."),
            ("FullScreen", "Whether the window can go full screen."), ("StayInFront", "Whether the window stays in front of other windows."),
            ("TitleBarVisible", "Whether the window shows its title bar."), ("TransparentBackground", "Whether the window's background is transparent."),
            ("HasBackgroundColour", "Whether BackgroundColour paints the window's background."),
        })
            r.RegisterProperty("Window", name, TypeSymbol.Boolean, true, false, text);
        // BackgroundColour works with HasBackgroundColour from the list above; its description
        // ties assignment to that flag.
        r.RegisterProperty("Window", "BackgroundColour", TypeSymbol.Colour, true, false, "The window's background colour; assigning it sets HasBackgroundColour.");
        r.RegisterProperty("Window", "Opacity", TypeSymbol.Double, true, false, "The window's opacity from zero to one.");
        r.RegisterProperty("Window", "MenuBar", TypeSymbol.MenuBar, true, false, "The menu bar the window shows, or Nothing.");
        r.RegisterProperty("Window", "Toolbar", TypeSymbol.Toolbar, true, false, "The toolbar the window shows, or Nothing.");
        // Close appears in this event list and is also registered above as a method under the same
        // name.
        foreach (var name in new[] { "Opening", "Opened", "Activated", "Deactivated", "Close" })
            r.RegisterEvent("Window", name, []);
        r.RegisterEvent("Window", "Resize", [], description: "Raised when the window's size changes.");
    }

    /// <summary>Label, TextField and CheckBox: the members the window layout writes and the events their handlers take.</summary>
    private static void RegisterDesktopTextControlMembers(BuiltInTypeRegistry r)
    {
        // The loop runs over TypeSymbol values, so each constructor returns the control's own
        // symbol while the string calls use type.Name.
        foreach (var type in new[] { TypeSymbol.Label, TypeSymbol.TextField, TypeSymbol.CheckBox })
        {
            r.SetTypeBaseName(type.Name, "Control");
            r.RegisterMethod(type.Name, "Constructor", [], type, false, $"Creates a {type.Name}; AddControl places it in a window.");
            r.RegisterProperty(type.Name, "Text", TypeSymbol.String, true, false, "The control's text.");
        }
        foreach (var type in new[] { "Label", "TextField" })
        {
            r.RegisterProperty(type, "TextAlignment", TypeSymbol.TextAlignment, true, false, "The horizontal alignment of the text.");
            r.RegisterProperty(type, "TextColour", TypeSymbol.Colour, true, false, "The text colour; assigning it sets HasTextColour.");
            r.RegisterProperty(type, "HasTextColour", TypeSymbol.Boolean, true, false, "Whether TextColour overrides the theme's text colour.");
        }
        // Label's extras are Multiline, Ellipsis and Underline. Its VerticalTextAlignment reuses
        // the TextAlignment enum, whose values include Top, Middle and Bottom.
        r.RegisterProperty("Label", "Multiline", TypeSymbol.Boolean, true, false, "Whether the text wraps onto several lines.");
        r.RegisterProperty("Label", "Ellipsis", TypeSymbol.Boolean, true, false, "Whether text that does not fit ends in an ellipsis.");
        r.RegisterProperty("Label", "Underline", TypeSymbol.Boolean, true, false, "Whether the text is underlined.");
        r.RegisterProperty("Label", "VerticalTextAlignment", TypeSymbol.TextAlignment, true, false, "The vertical alignment of the text: Top, Middle or Bottom.");

        r.RegisterProperty("TextField", "PlaceholderText", TypeSymbol.String, true, false, "The hint shown while the field is empty.");
        r.RegisterProperty("TextField", "ReadOnly", TypeSymbol.Boolean, true, false, "Whether the user can edit the text.");
        r.RegisterProperty("TextField", "Password", TypeSymbol.Boolean, true, false, "Whether the field masks its text.");
        r.RegisterProperty("TextField", "HasPasswordRevealButton", TypeSymbol.Boolean, true, false, "Whether a masked field offers a button that shows its text.");
        r.RegisterProperty("TextField", "ShowPasswordLabel", TypeSymbol.String, true, false, "The reveal button's caption while the text is masked.");
        r.RegisterProperty("TextField", "HidePasswordLabel", TypeSymbol.String, true, false, "The reveal button's caption while the text shows.");
        r.RegisterProperty("TextField", "MaximumCharactersAllowed", TypeSymbol.Integer, true, false, "The most characters the field takes, or zero for no limit.");
        r.RegisterProperty("TextField", "CharacterCase", TypeSymbol.CharacterCase, true, false, "Whether typed text keeps its case or turns upper or lower case.");
        r.RegisterProperty("TextField", "BackgroundColour", TypeSymbol.Colour, true, false, "The field's background colour; assigning it sets HasBackgroundColour.");
        r.RegisterProperty("TextField", "HasBackgroundColour", TypeSymbol.Boolean, true, false, "Whether BackgroundColour overrides the theme's background.");
        r.RegisterProperty("TextField", "SelectionStart", TypeSymbol.Integer, true, false, "The zero-based start of the selection or the insertion point.");
        r.RegisterProperty("TextField", "SelectionLength", TypeSymbol.Integer, true, false, "The number of selected characters.");
        r.RegisterProperty("TextField", "SelectedText", TypeSymbol.String, true, false, "The selected text; assigning it replaces the selection.");
        // The loop yields four properties: SelectionBackground, HasSelectionBackground,
        // SelectionText and HasSelectionText. The conditional picks "text" only for SelectionText,
        // so SelectionBackground reads "The selection's background colour."
        foreach (var name in new[] { "SelectionBackground", "SelectionText" })
        {
            r.RegisterProperty("TextField", name, TypeSymbol.Colour, true, false, $"The selection's {(name == "SelectionText" ? "text" : "background")} colour.");
            r.RegisterProperty("TextField", "Has" + name, TypeSymbol.Boolean, true, false, $"Whether {name} overrides the theme.");
        }
        r.RegisterEvent("TextField", "TextChanged", [], description: "Raised when the text changes.");
        r.RegisterEvent("TextField", "TextCommitted", [], description: "Raised when the user presses Return or leaves the field after editing.");
        r.RegisterEvent("TextField", "SelectionChanged", [], description: "Raised when the selection or insertion point moves.");

        r.RegisterProperty("CheckBox", "Checked", TypeSymbol.Boolean, true, false, "Whether the box is checked.");
        r.RegisterEvent("CheckBox", "CheckedChanged", [], description: "Raised after the checked state changes.");
    }

    /// <summary>The ListBox: rows of cells in columns, with headers and a selection.</summary>
    private static void RegisterDesktopListBoxMembers(BuiltInTypeRegistry r)
    {
        // A local const holds the type name so every call below uses the same spelling.
        const string type = "ListBox";
        r.SetTypeBaseName(type, "Control");
        r.RegisterMethod(type, "Constructor", [], TypeSymbol.ListBox, false, "Creates an empty list; AddRow fills it.");
        r.RegisterProperty(type, "Text", TypeSymbol.String, false, false, "The first cell of the selected row, or an empty string; assigning selects the first row with that text.");
        // AddRow is overloaded by parameter shape: one String, or a String with IsArray set for
        // the cells. Both return the new row's index as an Integer.
        r.RegisterMethod(type, "AddRow", [Param("text", TypeSymbol.String)], TypeSymbol.Integer, false, "Adds a row with text in its first cell and gives its index.");
        r.RegisterMethod(type, "AddRow", [new() { Name = "cells", Type = TypeSymbol.String, IsArray = true }], TypeSymbol.Integer, false, "Adds a row with one cell a column and gives its index.");
        r.RegisterMethod(type, "InsertRow", [Param("index", TypeSymbol.Integer), Param("text", TypeSymbol.String)], TypeSymbol.Void, false, "Inserts a row at the index.");
        r.RegisterMethod(type, "RemoveRowAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.Void, false, "Removes the row at the index.");
        r.RegisterMethod(type, "RemoveAllRows", [], TypeSymbol.Void, false, "Removes every row.");
        r.RegisterMethod(type, "CellTextAt", [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer)], TypeSymbol.String, false, "The text of a cell.");
        r.RegisterMethod(type, "SetCellText", [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer), Param("text", TypeSymbol.String)], TypeSymbol.Void, false, "Sets the text of a cell.");
        r.RegisterMethod(type, "RowTagAt", [Param("row", TypeSymbol.Integer)], TypeSymbol.Object, false, "The tag kept with a row.");
        r.RegisterMethod(type, "SetRowTag", [Param("row", TypeSymbol.Integer), Param("tag", TypeSymbol.Object)], TypeSymbol.Void, false, "Keeps a tag with a row.");
        r.RegisterMethod(type, "HeaderText", [Param("column", TypeSymbol.Integer)], TypeSymbol.String, false, "A column's header text.");
        r.RegisterMethod(type, "SetHeaderText", [Param("column", TypeSymbol.Integer), Param("text", TypeSymbol.String)], TypeSymbol.Void, false, "Sets a column's header text.");
        r.RegisterMethod(type, "RowSelected", [Param("row", TypeSymbol.Integer)], TypeSymbol.Boolean, false, "Whether a row is selected.");
        r.RegisterMethod(type, "SelectRow", [Param("row", TypeSymbol.Integer)], TypeSymbol.Void, false, "Adds a row to the selection.");
        r.RegisterMethod(type, "DeselectAll", [], TypeSymbol.Void, false, "Clears the selection.");
        r.RegisterProperty(type, "RowCount", TypeSymbol.Integer, true, false, "The number of rows.");
        r.RegisterProperty(type, "ColumnCount", TypeSymbol.Integer, true, false, "The number of columns.");
        r.RegisterProperty(type, "SelectedRowIndex", TypeSymbol.Integer, true, false, "The selected row, or -1.");
        // ArrayOf(Integer) gives the selected indexes as an array type, which
        // ListBoxSelectionChangingData also uses for its two selections.
        r.RegisterProperty(type, "SelectedRowIndexes", TypeSymbol.ArrayOf(TypeSymbol.Integer), true, false, "The selected rows in order.");
        r.RegisterProperty(type, "SelectionMode", TypeSymbol.SelectionMode, true, false, "Single or Multiple selection.");
        // Each tuple pairs a Boolean setting with its description.
        foreach (var (name, text) in new[]
        {
            ("HasHeaders", "Whether the column headers show."), ("HasBorder", "Whether the list draws its border."),
            ("GridLinesVisible", "Whether lines separate the cells."), ("AllowColumnReorder", "Whether the user can drag columns into another order."),
            ("AllowColumnResize", "Whether the user can resize columns."), ("ColumnSortable", "Whether pressing a header sorts by that column."),
        })
            r.RegisterProperty(type, name, TypeSymbol.Boolean, true, false, text);
        r.RegisterProperty(type, "BorderThickness", TypeSymbol.Integer, false, false, "The border's thickness in logical pixels while HasBorder is set.");
        r.RegisterProperty(type, "BorderColour", TypeSymbol.Colour, false, false, "The border's colour while HasBorder is set.");
        r.RegisterProperty(type, "RowHeight", TypeSymbol.Integer, true, false, "The height of a row in logical pixels.");
        r.RegisterProperty(type, "HeaderHeight", TypeSymbol.Integer, true, false, "The height of the header row in logical pixels.");
        r.RegisterProperty(type, "ColumnWidths", TypeSymbol.String, true, false, "The column widths, comma separated (pixels, percentages or *).");
        r.RegisterEvent(type, "SelectionChanged", [], description: "Raised after the selection changes.");
        // The event's parameter is ListBoxSelectionChangingData, which is declared at the end of
        // this method.
        r.RegisterEvent(type, "SelectionChanging", [Param("data", TypeSymbol.ListBoxSelectionChangingData)],
            description: "Raised before the user's change of selection is adopted; set data.Cancel to refuse it.");
        r.RegisterEvent(type, "CellPressed", [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer)], description: "Raised when a cell is pressed.");
        r.RegisterEvent(type, "CellDoublePressed", [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer)], description: "Raised when a cell is double-pressed.");
        // The data type derives from Object. It carries the current and proposed selections as
        // Integer arrays and a Cancel flag.
        r.SetTypeBaseName("ListBoxSelectionChangingData", TypeSymbol.Object.Name);
        r.RegisterProperty("ListBoxSelectionChangingData", "CurrentSelection", TypeSymbol.ArrayOf(TypeSymbol.Integer), true, false, "The rows selected now.");
        r.RegisterProperty("ListBoxSelectionChangingData", "ProposedSelection", TypeSymbol.ArrayOf(TypeSymbol.Integer), true, false, "The rows the change would select.");
        r.RegisterProperty("ListBoxSelectionChangingData", "Cancel", TypeSymbol.Boolean, false, false, "Set to True to keep the current selection.");
    }

    /// <summary>
    /// Each enum helper passes a name string, the matching TypeSymbol and the value names to
    /// RegisterEnumValues. The string and the symbol must name the same type.
    /// </summary>
    private static void RegisterOrientationMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "Orientation", TypeSymbol.Orientation, "Horizontal", "Vertical");

    /// <summary>
    /// TextAlignment mixes horizontal values (Left, Centre, Right) with vertical ones (Top, Middle,
    /// Bottom) because Label's VerticalTextAlignment uses the same type.
    /// </summary>
    private static void RegisterTextAlignmentMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "TextAlignment", TypeSymbol.TextAlignment, "Left", "Centre", "Right", "Top", "Middle", "Bottom");

    private static void RegisterLineDashMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "LineDash", TypeSymbol.LineDash, "Solid", "Dashed", "Dotted", "DashDot");

    private static void RegisterListBoxCellTypeMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "ListBoxCellType", TypeSymbol.ListBoxCellType, "Normal", "CheckBox", "Editable");

    /// <summary>
    /// CharacterCase types TextField's CharacterCase property.
    /// </summary>
    private static void RegisterCharacterCaseMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "CharacterCase", TypeSymbol.CharacterCase, "Normal", "UpperCase", "LowerCase");

    private static void RegisterCalendarViewModeMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "CalendarViewMode", TypeSymbol.CalendarViewMode, "Day", "Week", "Month");

    private static void RegisterMessageDialogButtonMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "MessageDialogButton", TypeSymbol.MessageDialogButton, "Action", "Cancel", "Alternate");

    private static void RegisterMessageDialogIconMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "MessageDialogIcon", TypeSymbol.MessageDialogIcon, "None", "Note", "Caution", "Stop", "Question");

    private static void RegisterListBoxSortDirectionMembers(BuiltInTypeRegistry r) { }
    /// <summary>
    /// TickPlacement types Slider's TickPlacement property in the common-controls group.
    /// </summary>
    private static void RegisterTickPlacementMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "TickPlacement", TypeSymbol.TickPlacement, "None", "TopLeft", "BottomRight", "Outside");
    private static void RegisterColourPickerPaletteMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "ColourPickerPalette", TypeSymbol.ColourPickerPalette, "Standard", "Material", "Flat");
    private static void RegisterColourPickerViewMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "ColourPickerView", TypeSymbol.ColourPickerView, "Spectrum", "Palette", "Components");
    /// <summary>
    /// Menu derives from MenuItem, so a Menu can be passed to another menu's AddItem or AddItemAt
    /// as a submenu.
    /// </summary>
    private static void RegisterMenuMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("Menu", "MenuItem");
        // Two constructor overloads: one parameterless and one taking the caption text.
        r.RegisterMethod("Menu", "Constructor", [], TypeSymbol.Menu, false, "Creates an empty menu.");
        r.RegisterMethod("Menu", "Constructor", [Param("text", TypeSymbol.String)], TypeSymbol.Menu, false, "Creates an empty menu with its caption.");
        r.RegisterMethod("Menu", "AddItem", [Param("item", TypeSymbol.MenuItem)], TypeSymbol.Void, false, "Appends a menu item, submenu or separator.");
        r.RegisterMethod("Menu", "AddItemAt", [Param("index", TypeSymbol.Integer), Param("item", TypeSymbol.MenuItem)], TypeSymbol.Void, false, "Inserts an item at the index.");
        r.RegisterMethod("Menu", "ItemAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.MenuItem, false, "The item at the index.");
        r.RegisterProperty("Menu", "ItemCount", TypeSymbol.Integer, true, false, "Read-only. The number of items.");
        r.RegisterMethod("Menu", "RemoveItemAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.Void, false, "Removes the item at the index.");
        r.RegisterMethod("Menu", "RemoveAllItems", [], TypeSymbol.Void, false, "Removes every item.");
        // FindItem's description makes the search reach into submenus, which works because
        // submenus are themselves MenuItems.
        r.RegisterMethod("Menu", "FindItem", [Param("name", TypeSymbol.String)], TypeSymbol.MenuItem, false,
            "Searches the menu and its submenus for an item with the name, ignoring case. Returns Nothing if not found.");
        r.RegisterEvent("Menu", "MenuOpening", [], description: "Raised just before the menu opens.");
    }

    private static void RegisterMenuItemMembers(BuiltInTypeRegistry r)
    {
        // MenuItem derives from Object. MenuSeparator derives from MenuItem and gets no members of
        // its own here.
        r.SetTypeBaseName("MenuItem", TypeSymbol.Object.Name);
        r.SetTypeBaseName("MenuSeparator", "MenuItem");
        r.RegisterMethod("MenuItem", "Constructor", [], TypeSymbol.MenuItem, false, "Creates a menu item.");
        r.RegisterMethod("MenuItem", "Constructor", [Param("text", TypeSymbol.String)], TypeSymbol.MenuItem, false, "Creates a menu item with its caption.");
        // The four String properties of MenuItem, each paired with its description. Name is the
        // key FindItem matches.
        foreach (var (name, text) in new[]
        {
            ("Name", "The item's name, which FindItem looks up."), ("Text", "The item's caption."),
            ("Shortcut", "The key that presses the item, as \"Ctrl+S\"; Cmd is Ctrl outside macOS."),
            ("LocalisationKey", "The key of the item's caption in the project's translations."),
        })
            r.RegisterProperty("MenuItem", name, TypeSymbol.String, true, false, text);
        foreach (var (name, text) in new[]
        {
            ("Enabled", "Whether the item can be pressed."), ("Visible", "Whether the item shows."), ("Checked", "Whether the item shows a check mark."),
        })
            r.RegisterProperty("MenuItem", name, TypeSymbol.Boolean, true, false, text);
        // Typed by MenuItemRole, which RegisterMenuItemRoleMembers fills with None, About,
        // Preferences and Quit.
        r.RegisterProperty("MenuItem", "Role", TypeSymbol.MenuItemRole, true, false, "The platform role the item takes (About, Preferences, Quit).");
        r.RegisterProperty("MenuItem", "Action", TypeSymbol.MenuItemAction, true, false, "The standard editing action the item does when no Pressed handler is attached.");
        // Icon and Symbol exclude each other, as their two descriptions state: assigning one
        // clears the other.
        r.RegisterProperty("MenuItem", "Icon", TypeSymbol.Picture, true, false, "A picture shown beside the caption; assigning it clears Symbol.");
        r.RegisterProperty("MenuItem", "Symbol", TypeSymbol.SystemSymbol, true, false, "A system symbol shown beside the caption; assigning it clears Icon.");
        r.RegisterProperty("MenuItem", "Tag", TypeSymbol.Object, true, false, "Application data kept with the item.");
        // Pressed is parameterless. MenuItem's Action description refers to this event by name.
        r.RegisterEvent("MenuItem", "Pressed", [], description: "Raised when the item is chosen or its shortcut pressed.");
    }

    private static void RegisterMenuItemRoleMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "MenuItemRole", TypeSymbol.MenuItemRole, "None", "About", "Preferences", "Quit");

    /// <summary>
    /// MenuItemAction's values are the standard editing actions that MenuItem's Action property
    /// picks from.
    /// </summary>
    private static void RegisterMenuItemActionMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "MenuItemAction", TypeSymbol.MenuItemAction, "None", "Undo", "Redo", "Cut", "Copy", "Paste", "SelectAll");
    private static void RegisterContextMenuMembers(BuiltInTypeRegistry r) { }
    private static void RegisterMessageDialogMembers(BuiltInTypeRegistry r) { }
    private static void RegisterOpenFileDialogMembers(BuiltInTypeRegistry r) { }
    private static void RegisterDesktopDragDataMembers(BuiltInTypeRegistry r) { }
    private static void RegisterDragItemMembers(BuiltInTypeRegistry r) { }
    private static void RegisterKeyboardMembers(BuiltInTypeRegistry r) { }
    private static void RegisterPrintingMembers(BuiltInTypeRegistry r) { }
}
