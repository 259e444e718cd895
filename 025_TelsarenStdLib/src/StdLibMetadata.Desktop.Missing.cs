namespace Telsaren.StdLib;
using Telsaren.Compiler;

/// <summary>
/// The compile-time API of the desktop types StdLibMetadata registers by group: the desktop application's events and
/// the Control, Window and Button members that Telsaren.StdLib.Desktop registers at run time, and the desktop enums
/// with the member names their runtimes use. Groups whose runtime class is missing from the first commit (menus,
/// dialogs, drag and drop, keyboard, printing, chart, colour picker) declare nothing here, as nothing shows their members.
/// </summary>
public static partial class StdLibMetadata
{
    private static void RegisterDesktopMembers(BuiltInTypeRegistry r)
    {
        var args = new List<ParameterDescriptor> { new() { Name = "args", Type = TypeSymbol.String, IsArray = true } };
        r.RegisterEvent("DesktopApplication", "Opening", args,
            description: "Raised once when the desktop application starts, with its command-line arguments.");
        r.RegisterEvent("DesktopApplication", "Closing", [], description: "Raised once when the desktop application ends.");

        foreach (var name in new[] { "Left", "Top", "Width", "Height" })
            r.RegisterProperty("Control", name, TypeSymbol.Double, true, false, $"The control's {name} in its window, in logical pixels.");
        r.RegisterProperty("Control", "Enabled", TypeSymbol.Boolean, true, false, "Whether the control takes input.");
        r.RegisterProperty("Control", "Visible", TypeSymbol.Boolean, true, false, "Whether the control is shown.");
        foreach (var name in new[] { "MouseEnter", "MouseExit", "FocusReceived", "FocusLost" })
            r.RegisterEvent("Control", name, []);

        r.RegisterMethod("Window", "Constructor", [], TypeSymbol.Window, isFunction: false, description: "Creates a window; Show opens it.");
        r.RegisterMethod("Window", "Show", [], TypeSymbol.Void, isFunction: false,
            description: "Opens the window. The desktop application keeps running while a window is open.");
        r.RegisterMethod("Window", "Close", [], TypeSymbol.Void, isFunction: false, description: "Closes the window.");
        r.RegisterMethod("Window", "AddControl", [Param("control", TypeSymbol.Control)], TypeSymbol.Void, isFunction: false,
            description: "Places a control in the window at its Left and Top.");
        r.RegisterProperty("Window", "Title", TypeSymbol.String, true, false, "The window's title.");
        foreach (var name in new[] { "Left", "Top", "Width", "Height", "MinimumWidth", "MinimumHeight", "MaximumWidth", "MaximumHeight" })
            r.RegisterProperty("Window", name, TypeSymbol.Double, true, false, $"The window's {name}, in logical pixels.");
        r.RegisterProperty("Window", "Resizeable", TypeSymbol.Boolean, true, false, "Whether the user can resize the window.");
        r.RegisterEvent("Window", "Opened", []);
        r.RegisterEvent("Window", "Close", []);

        r.RegisterMethod("Button", "Constructor", [], TypeSymbol.Button, isFunction: false,
            description: "Creates a button; AddControl places it in a window.");
        r.RegisterProperty("Button", "Text", TypeSymbol.String, true, false, "The button's caption.");
        r.RegisterEvent("Button", "Pressed", [], description: "Fired when the button is clicked.");
    }

    private static void RegisterOrientationMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "Orientation", TypeSymbol.Orientation, "Horizontal", "Vertical");

    private static void RegisterTextAlignmentMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "TextAlignment", TypeSymbol.TextAlignment, "Left", "Centre", "Right", "Top", "Middle", "Bottom");

    private static void RegisterLineDashMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "LineDash", TypeSymbol.LineDash, "Solid", "Dashed", "Dotted", "DashDot");

    private static void RegisterListBoxCellTypeMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "ListBoxCellType", TypeSymbol.ListBoxCellType, "Normal", "CheckBox", "Editable");

    private static void RegisterCharacterCaseMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "CharacterCase", TypeSymbol.CharacterCase, "Normal", "UpperCase", "LowerCase");

    private static void RegisterCalendarViewModeMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "CalendarViewMode", TypeSymbol.CalendarViewMode, "Day", "Week", "Month");

    private static void RegisterMessageDialogButtonMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "MessageDialogButton", TypeSymbol.MessageDialogButton, "Action", "Cancel", "Alternate");

    private static void RegisterMessageDialogIconMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "MessageDialogIcon", TypeSymbol.MessageDialogIcon, "None", "Note", "Caution", "Stop", "Question");

    private static void RegisterListBoxSortDirectionMembers(BuiltInTypeRegistry r) { }
    private static void RegisterTickPlacementMembers(BuiltInTypeRegistry r) { }
    private static void RegisterColourPickerPaletteMembers(BuiltInTypeRegistry r) { }
    private static void RegisterColourPickerViewMembers(BuiltInTypeRegistry r) { }
    private static void RegisterMenuMembers(BuiltInTypeRegistry r) { }
    private static void RegisterMenuItemMembers(BuiltInTypeRegistry r) { }
    private static void RegisterMenuItemRoleMembers(BuiltInTypeRegistry r) { }
    private static void RegisterMenuItemActionMembers(BuiltInTypeRegistry r) { }
    private static void RegisterContextMenuMembers(BuiltInTypeRegistry r) { }
    private static void RegisterMessageDialogMembers(BuiltInTypeRegistry r) { }
    private static void RegisterOpenFileDialogMembers(BuiltInTypeRegistry r) { }
    private static void RegisterDesktopDragDataMembers(BuiltInTypeRegistry r) { }
    private static void RegisterDragItemMembers(BuiltInTypeRegistry r) { }
    private static void RegisterKeyboardMembers(BuiltInTypeRegistry r) { }
    private static void RegisterPrintingMembers(BuiltInTypeRegistry r) { }
    private static void RegisterChartMembers(BuiltInTypeRegistry r) { }
}
