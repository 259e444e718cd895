/*
 * Declares the designer enums: double-click action, hierarchy drop position, node kinds for the
 * designer, mobile and web hierarchies, layout alignment and axis, z-order direction, and the
 * source view mode.
 */
namespace Telsaren.Studio.ViewModels;

public enum DesignerDoubleClickAction
{
    None,
    ShowEventPicker
}

public enum DesignerHierarchyDropPosition
{
    Before,
    Inside,
    After
}

public enum DesignerHierarchyNodeKind
{
    Root,
    Control,
    Panel
}

public enum DesignerLayoutAlignment
{
    Left,
    Right,
    Top,
    Bottom
}

public enum DesignerLayoutAxis
{
    Horizontal,
    Vertical
}

public enum DesignerZOrderDirection
{
    Forward,
    Backward,
    Front,
    Back
}

public enum MobileDesignerHierarchyNodeKind
{
    Page,
    Group,
    Row,
    Column,
    Control
}

public enum WebDesignerHierarchyNodeKind
{
    Page,
    Control,
    Slot,
    Component,
    NavigationItem
}

public enum WindowSourceViewMode
{
    Designer,
    Structure,
    Code
}
