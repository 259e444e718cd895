namespace Telsaren.AppThemes;

/// <summary>
/// Flags: a recipe's state is the set of conditions it needs; Default needs none.
/// </summary>
[System.Flags]
public enum ThemeControlState
{
    Default = 0,
    Hover = 1 << 0,
    Pressed = 1 << 1,
    Selected = 1 << 2,
    Checked = 1 << 3,
    Mixed = 1 << 4,
    Focused = 1 << 5,
    KeyboardActive = 1 << 6,
    Programmatic = 1 << 7,
    Disabled = 1 << 8,
    Loading = 1 << 9,
    Error = 1 << 10,
    Expanded = 1 << 11,
    Dragging = 1 << 12,
    DropTarget = 1 << 13,
    OpenedByController = 1 << 14,
    Inactive = 1 << 15
}

/// <summary>
/// States is a single ThemeControlState value, not a collection.
/// </summary>
public sealed record ThemeFamilyDescriptor(string Id, string[] Parts, ThemeControlState States);
