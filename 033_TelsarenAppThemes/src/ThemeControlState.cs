namespace Telsaren.AppThemes;

public enum ThemeControlState
{
    Default,
    Hover,
    Pressed,
    Selected,
    Checked,
    Mixed,
    Focused,
    KeyboardActive,
    Programmatic,
    Disabled,
    Loading,
    Error,
    Expanded,
    Dragging,
    DropTarget,
    OpenedByController
}

/// <summary>
/// States is a single ThemeControlState value, not a collection.
/// </summary>
public sealed record ThemeFamilyDescriptor(string Id, string[] Parts, ThemeControlState States);
