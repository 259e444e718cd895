/*
 * Kinds of child slot a control offers. None is zero and the default.
 */
namespace Telsaren.StdLib.Web.Controls;

public enum WebControlSlotKind
{
    None,
    Fixed,
    IndexedTabs,
    IndexedPages
}
