/*
 * Which placement value a web layout edit changes: row, column, or a span.
 */
namespace Telsaren.Studio.Models.WebLayout;

public enum WebPlacementEditField
{
    Row = 0,
    RowSpan = 1,
    Column = 2,
    ColumnSpan = 3,
}
