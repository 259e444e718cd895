using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The enum classes the desktop catalogue declares (MouseCursor, TextAlignment, the menu and
/// toolbar enums, …; SegmentedButtonMethods and ToolbarContentMethods register their own). A member's value is the one the compiler gives it: BuiltInEnumRegistry's
/// when the enum is there, else its position in the catalogue's list; TextAlignment's vertical
/// names share the horizontal ones' values, as in the web runtime.
/// </summary>
internal static class DesktopEnumMethods
{
    private static readonly Dictionary<string, (string Name, long Value)[]> Enums = new(StringComparer.OrdinalIgnoreCase);

    internal static void Register(VM.VM vm)
    {
        Enum(vm, "MouseCursor", "Default", "Arrow", "IBeam", "Hand", "Crosshair", "SizeNS", "SizeWE", "SizeAll", "Wait", "No", "None");
        Enum(vm, "MouseButton", "Left", "Right", "Middle");
        Enum(vm, "TileProjection", "Orthogonal", "Isometric");
        Enum(vm, "CharacterCase", "Normal", "UpperCase", "LowerCase");
        Enum(vm, "LineDash", "Solid", "Dashed", "Dotted", "DashDot");
        Enum(vm, "TextAlignment", [("Left", 0), ("Centre", 1), ("Right", 2), ("Top", 0), ("Middle", 1), ("Bottom", 2)]);
        Enum(vm, "Orientation", "Horizontal", "Vertical");
        Enum(vm, "TickPlacement", "None", "TopLeft", "BottomRight", "Outside");
        Enum(vm, "SymbolPosition", "Leading", "Trailing", "Above", "Below");
        Enum(vm, "CalendarViewMode", "Day", "Week", "Month");
        Enum(vm, "ListBoxCellType", "Normal", "CheckBox", "Editable");
        Enum(vm, "MessageDialogButton", "Action", "Cancel", "Alternate");
        Enum(vm, "MessageDialogIcon", "None", "Note", "Caution", "Stop", "Question");
        Enum(vm, "ShapeType", "Rectangle", "Oval", "Triangle");
        Enum(vm, "SystemSymbol", SystemSymbolRegistry.All.Select(symbol => symbol.Name).ToArray());
        Enum(vm, "MenuItemRole", "None", "About", "Preferences", "Quit");
        Enum(vm, "MenuItemAction", System.Enum.GetNames<StandardMenuItemAction>());
        Enum(vm, "TrayIconAvailability", "Checking", "Available", "Unavailable", "Unsupported");
        Enum(vm, "ToolbarLabelPosition", "Automatic", "Below", "Beside", "Hidden");
        Enum(vm, "ToolbarOverflowButtonVisibility", "Automatic", "Always", "Never");
        Enum(vm, "TabOverflowMode", "Wrap", "Scroll");
        Enum(vm, "ColourPickerView", "Spectrum", "Palette", "Components");
        Enum(vm, "ColourPickerPalette", "Standard", "Material", "Flat");
    }

    /// <summary>The member name of an enum value (the first, where names share it), or "" when none has it.</summary>
    internal static string NameOf(string enumName, Value value)
    {
        if (!value.IsInt || !Enums.TryGetValue(enumName, out var members)) return "";
        foreach (var member in members)
            if (member.Value == value.AsInt) return member.Name;
        return "";
    }

    /// <summary>The value of an enum member, as programmes see it.</summary>
    internal static Value ValueOf(string enumName, string memberName)
    {
        foreach (var member in Enums[enumName])
            if (member.Name.Equals(memberName, StringComparison.OrdinalIgnoreCase)) return Value.Int(member.Value);
        return Value.Int(0);
    }

    /// <summary>The member name of a value, or a type error naming the property that takes it.</summary>
    internal static string RequireName(string enumName, Value value, string typeName, string propertyName) =>
        NameOf(enumName, value) is { Length: > 0 } name
            ? name
            : throw new RuntimeError($"{typeName}.{propertyName} requires a {enumName} value.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static void Enum(VM.VM vm, string name, params string[] names) =>
        Enum(vm, name, names.Select((member, index) => (member, (long)index)).ToArray());

    private static void Enum(VM.VM vm, string name, (string Name, long Value)[] members)
    {
        if (BuiltInEnumRegistry.TryGetMembers(name, out var compiled) && compiled.Count > 0)
            members = compiled.Select(member => (member.Name, member.Value)).ToArray();
        Enums[name] = members;
        vm.RegisterBuiltInClass(new TelsarenClass(name) { IsAbstract = true, IsEnum = true });
        foreach (var (member, raw) in members)
        {
            var value = Value.Int(raw);
            vm.RegisterNativeSharedProperty(name, member, (_, _) => value);
        }
    }
}
