/*
 * Declares the enums for the member tree: computed property accessor kind, member icon kind,
 * member node kind, the result of pasting a member, and member scope.
 */
namespace Telsaren.Studio.ViewModels;

public enum ComputedPropertyAccessorKind
{
    Getter,
    Setter
}

public enum MemberIconKind
{
    None,
    Code,
    Boolean,
    Integer,
    Double,
    String,
    Object,
    Array,
    Event,
    Enumeration,
    Note,
    Control
}

public enum MemberNodeKind
{
    CategoryHeader,
    MethodOverloadGroup,
    Constant,
    Property,
    ComputedProperty,
    ComputedPropertyGetter,
    ComputedPropertySetter,
    Sub,
    Function,
    Constructor,
    Destructor,
    EventDefinition,
    EventHandler,
    Enumeration,
    Note,
    NestedType,
    Control,
    ControlEvent,
    MenuHandler,
    ToolbarHandler
}

/// <summary>
/// NotHandled is separate from Rejected. Because it is the first member, it is also the default
/// value.
/// </summary>
internal enum MemberPasteOutcome
{
    NotHandled,
    Pasted,
    Rejected
}

public enum MemberScope
{
    None,
    Public,
    Private,
    Protected
}
