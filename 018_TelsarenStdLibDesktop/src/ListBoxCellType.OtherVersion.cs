/*
 * Distinguishes plain, check box and editable list box cells.
 */
namespace Telsaren.StdLib.Desktop;

internal enum ListBoxCellType
{
    Normal,
    CheckBox,
    Editable
}
