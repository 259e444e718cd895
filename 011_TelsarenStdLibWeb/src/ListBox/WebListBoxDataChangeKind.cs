/*
 * Kinds of list box data change, covering row, cell, ordering and sort updates.
 */
namespace Telsaren.StdLib.Web.ListBox;

internal enum WebListBoxDataChangeKind
{
    Insert,
    Remove,
    Clear,
    SetText,
    SetChecked,
    SetRowTag,
    SetCellTag,
    SetCellType,
    ClearCellType,
    Reorder,
    Sort
}
