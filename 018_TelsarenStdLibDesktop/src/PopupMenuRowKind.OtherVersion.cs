/*
 * Marks whether a popup menu row is ordinary or a separator.
 */
namespace Telsaren.StdLib.Desktop;

internal enum PopupMenuRowKind
{
    Ordinary,
    Separator
}
