/*
 * Cell behaviours in a list box: normal, checkbox or editable.
 */
namespace Telsaren.StdLib.Web.ListBox;

internal enum WebListBoxCellType
{
    Normal,
    CheckBox,
    Editable
}
