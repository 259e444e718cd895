/*
 * Lists the standard edit commands a menu item may trigger, or None.
 */
namespace Telsaren.StdLib.Desktop;

internal enum StandardMenuItemAction
{
    None,
    Undo,
    Redo,
    Cut,
    Copy,
    Paste,
    SelectAll
}
