/*
 * Menu node kinds: a menu, a menu item, or a separator.
 */
namespace Telsaren.Studio.Models;

public enum MenuNodeKind
{
    Menu = 0,
    MenuItem = 1,
    Separator = 2,
}
