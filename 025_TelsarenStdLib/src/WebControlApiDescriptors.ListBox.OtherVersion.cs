/*
 * Builds the scripting-facing description of the ListBox web control: a flat list of descriptor
 * entries, each naming an event, method or property, with its parameter names and types, its
 * return or value type, and a short help string. Most entry names come from nameof on
 * WebListBoxApi members, so renaming or removing one of those members breaks the build here
 * instead of silently leaving a stale name. The list is a private member of the partial
 * WebControlApiDescriptors class, which can be read from other parts of that class.
 */
using Telsaren.Compiler;
using System.Collections.Immutable;

namespace Telsaren.StdLib;

public static partial class WebControlApiDescriptors
{
/// <summary>
/// Builds a new list from the collection expression on each call. Entries are not grouped strictly
/// by kind: events and methods appear both before and after the block of properties. Overloads are
/// separate entries under one name, told apart by their parameter lists. For example,
/// ColumnTextAlignment appears twice: the Void form takes column plus an IsAssigns alignment, and
/// the TextAlignment form takes column alone. Some events pass returnsValue: true, while KeyDown,
/// CharacterPressed and the four Paint events pass TypeSymbol.Boolean as the fourth argument.
/// SelectionMode passes setAcceptedType: TypeSymbol.String, matching its note that the setter also
/// accepts strings.
/// </summary>
private static IReadOnlyList<WebApiMemberDescriptor> ListBoxMembers() => [
WebApiMemberDescriptor.Event("FocusLost", [], "ListBox FocusLost."),
WebApiMemberDescriptor.Event("FocusReceived", [], "ListBox FocusReceived."),
WebApiMemberDescriptor.Event("MouseEnter", [], "ListBox MouseEnter."),
WebApiMemberDescriptor.Event("MouseExit", [], "ListBox MouseExit."),
WebApiMemberDescriptor.Event("MouseDown", [
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "button", Type = TypeSymbol.MouseButton }], "ListBox MouseDown."),
WebApiMemberDescriptor.Event("MouseUp", [
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "button", Type = TypeSymbol.MouseButton }], "ListBox MouseUp."),
WebApiMemberDescriptor.Event("MouseMove", [
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double }], "ListBox MouseMove."),
WebApiMemberDescriptor.Event("MouseDrag", [
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double }], "ListBox MouseDrag."),
WebApiMemberDescriptor.Event("MouseWheel", [
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "deltaX", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "deltaY", Type = TypeSymbol.Double }], "ListBox MouseWheel."),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.CellCopying), [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "data", Type = TypeSymbol.ListBoxCopyData }],
"ListBox CellCopying. Fired before a copy command writes a cell to the browser clipboard; replace data.Text or set data.Cancel.", returnsValue: true),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.CellDoublePressed), [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox CellDoublePressed.", returnsValue: true),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.CellEdited), [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox CellEdited.", returnsValue: true),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.CellPressed), [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox CellPressed.", returnsValue: true),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.HeaderPressed), [
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox HeaderPressed.", returnsValue: true),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.KeyDown), [
new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }], "ListBox KeyDown.", TypeSymbol.Boolean),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.KeyUp), [
new ParameterDescriptor { Name = "keyName", Type = TypeSymbol.String }], "ListBox KeyUp."),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.CharacterPressed), [
new ParameterDescriptor { Name = "text", Type = TypeSymbol.String }], "ListBox CharacterPressed.", TypeSymbol.Boolean),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.PaintCellBackground), [
new ParameterDescriptor { Name = "g", Type = TypeSymbol.Graphics },
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "selected", Type = TypeSymbol.Boolean },
new ParameterDescriptor { Name = "hovering", Type = TypeSymbol.Boolean }], "ListBox PaintCellBackground.", TypeSymbol.Boolean),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.PaintCellText), [
new ParameterDescriptor { Name = "g", Type = TypeSymbol.Graphics },
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "selected", Type = TypeSymbol.Boolean },
new ParameterDescriptor { Name = "hovering", Type = TypeSymbol.Boolean }], "ListBox PaintCellText.", TypeSymbol.Boolean),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.PaintHeaderBackground), [
new ParameterDescriptor { Name = "g", Type = TypeSymbol.Graphics },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "sorted", Type = TypeSymbol.Boolean },
new ParameterDescriptor { Name = "ascending", Type = TypeSymbol.Boolean },
new ParameterDescriptor { Name = "hovering", Type = TypeSymbol.Boolean }], "ListBox PaintHeaderBackground.", TypeSymbol.Boolean),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.PaintHeaderContent), [
new ParameterDescriptor { Name = "g", Type = TypeSymbol.Graphics },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "sorted", Type = TypeSymbol.Boolean },
new ParameterDescriptor { Name = "ascending", Type = TypeSymbol.Boolean },
new ParameterDescriptor { Name = "hovering", Type = TypeSymbol.Boolean }], "ListBox PaintHeaderContent.", TypeSymbol.Boolean),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.RowsDragReordered), [
new ParameterDescriptor { Name = "oldIndexes", Type = TypeSymbol.ArrayOf(TypeSymbol.Integer) },
new ParameterDescriptor { Name = "newIndex", Type = TypeSymbol.Integer }], "ListBox RowsDragReordered.", returnsValue: true),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.ScrollChanged), [], "ListBox ScrollChanged.", returnsValue: true),
WebApiMemberDescriptor.Event(nameof(WebListBoxApi.SelectionChanged), [], "ListBox SelectionChanged.", returnsValue: true),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.AddRow), TypeSymbol.Integer, [], "ListBox AddRow."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.AddRow), TypeSymbol.Integer, [
new ParameterDescriptor { Name = "value", Type = TypeSymbol.String }], "ListBox AddRow."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.AddRow), TypeSymbol.Integer, [
new ParameterDescriptor { Name = "values", Type = TypeSymbol.ArrayOf(TypeSymbol.String) }], "ListBox AddRow."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.CellAtPoint), TypeSymbol.ListBoxCellHit, [
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double }], "ListBox CellAtPoint."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.CellChecked), TypeSymbol.Boolean, [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox CellChecked."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.CellTagAt), TypeSymbol.Object, [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox CellTagAt."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.CellTextAt), TypeSymbol.String, [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox CellTextAt."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.CellTypeAt), TypeSymbol.ListBoxCellType, [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox CellTypeAt."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.ClearCellType), TypeSymbol.Void, [
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox ClearCellType."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.ClearSelection), TypeSymbol.Void, [], "ListBox ClearSelection."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.ColumnTag), TypeSymbol.Object, [
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox ColumnTag."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ColumnTextAlignment),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "alignment", Type = TypeSymbol.TextAlignment, IsAssigns = true }
],
"ListBox ColumnTextAlignment."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ColumnTextAlignment),
TypeSymbol.TextAlignment,
[new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }],
"ListBox ColumnTextAlignment."),
WebApiMemberDescriptor.Method(nameof(WebListBoxApi.ColumnType), TypeSymbol.ListBoxCellType, [
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }], "ListBox ColumnType."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ColumnVisible),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "visible", Type = TypeSymbol.Boolean, IsAssigns = true }
],
"ListBox ColumnVisible."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ColumnVisible),
TypeSymbol.Boolean,
[new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }],
"ListBox ColumnVisible."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.Constructor),
TypeSymbol.ListBox,
[],
"ListBox Constructor."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ClearSort),
TypeSymbol.Void,
[],
"ListBox ClearSort."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.DeselectAll),
TypeSymbol.Void,
[],
"ListBox DeselectAll."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.DeselectRow),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }
],
"ListBox DeselectRow."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.HeaderText),
TypeSymbol.String,
[new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer }],
"ListBox HeaderText."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.InsertRow),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "values", Type = TypeSymbol.ArrayOf(TypeSymbol.String) }
],
"ListBox InsertRow."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.RefreshRow),
TypeSymbol.Void,
[new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer }],
"ListBox RefreshRow."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.RefreshRows),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "rows", Type = TypeSymbol.ArrayOf(TypeSymbol.Integer) }
],
"ListBox RefreshRows."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.RemoveAllRows),
TypeSymbol.Void,
[],
"ListBox RemoveAllRows."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.RemoveRow),
TypeSymbol.Void,
[new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
"ListBox RemoveRow."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.RowAtPoint),
TypeSymbol.Integer,
[
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double }
],
"ListBox RowAtPoint."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.RowTag),
TypeSymbol.Object,
[new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
"ListBox RowTag."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ScrollToRow),
TypeSymbol.Void,
[new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
"ListBox ScrollToRow."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SelectAll),
TypeSymbol.Void,
[],
"ListBox SelectAll."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SelectedRowIndex),
TypeSymbol.Integer,
[new ParameterDescriptor { Name = "n", Type = TypeSymbol.Integer }],
"ListBox SelectedRowIndex."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SelectRow),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "addToSelection", Type = TypeSymbol.Boolean }
],
"ListBox SelectRow."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SelectRow),
TypeSymbol.Void,
[new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
"ListBox SelectRow."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetCellChecked),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "value", Type = TypeSymbol.Boolean }
],
"ListBox SetCellChecked."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetCellTag),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "tag", Type = TypeSymbol.Object }
],
"ListBox SetCellTag."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetCellText),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "value", Type = TypeSymbol.String }
],
"ListBox SetCellText."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetCellType),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "type", Type = TypeSymbol.ListBoxCellType }
],
"ListBox SetCellType."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetColumnTag),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "tag", Type = TypeSymbol.Object }
],
"ListBox SetColumnTag."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetColumnType),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "type", Type = TypeSymbol.ListBoxCellType }
],
"ListBox SetColumnType."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetHeaderText),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "text", Type = TypeSymbol.String }
],
"ListBox SetHeaderText."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetRowTag),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "tag", Type = TypeSymbol.Object }
],
"ListBox SetRowTag."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.Sort),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "column", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "ascending", Type = TypeSymbol.Boolean }
],
"ListBox Sort."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.AllowColumnReorder),
TypeSymbol.Boolean,
"ListBox AllowColumnReorder."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.AllowColumnResize),
TypeSymbol.Boolean,
"ListBox AllowColumnResize."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.AllowDragReorder),
TypeSymbol.Boolean,
"ListBox AllowDragReorder."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.ColumnCount),
TypeSymbol.Integer,
"ListBox ColumnCount."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.ColumnSortable),
TypeSymbol.Boolean,
"ListBox ColumnSortable."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.ColumnSortCycleToNone),
TypeSymbol.Boolean,
"ListBox ColumnSortCycleToNone."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.ColumnWidths),
TypeSymbol.String,
"ListBox ColumnWidths."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.FrozenColumnCount),
TypeSymbol.Integer,
"ListBox FrozenColumnCount."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.GridLinesVisible),
TypeSymbol.Boolean,
"ListBox GridLinesVisible."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.HasBorder),
TypeSymbol.Boolean,
"ListBox HasBorder."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.HasHeaders),
TypeSymbol.Boolean,
"ListBox HasHeaders."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.HasHorizontalScrollbar),
TypeSymbol.Boolean,
"ListBox HasHorizontalScrollbar."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.HasVerticalScrollbar),
TypeSymbol.Boolean,
"ListBox HasVerticalScrollbar."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.HeaderHeight),
TypeSymbol.Integer,
"ListBox HeaderHeight."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.HideUnneededScrollbars),
TypeSymbol.Boolean,
"ListBox HideUnneededScrollbars."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.HighlightCurrentCell),
TypeSymbol.Boolean,
"ListBox HighlightCurrentCell."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.HoverHighlight),
TypeSymbol.Boolean,
"ListBox HoverHighlight."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.PreserveSelectionOnEmptyClick),
TypeSymbol.Boolean,
"ListBox PreserveSelectionOnEmptyClick."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.RowCount),
TypeSymbol.Integer,
"ListBox RowCount.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.RowHeight),
TypeSymbol.Integer,
"ListBox RowHeight."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.ScrollX),
TypeSymbol.Integer,
"ListBox ScrollX."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.ScrollY),
TypeSymbol.Integer,
"ListBox ScrollY."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.SelectedRowCount),
TypeSymbol.Integer,
"ListBox SelectedRowCount.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.SelectedRowIndex),
TypeSymbol.Integer,
"ListBox SelectedRowIndex."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.SelectedRowIndexes),
TypeSymbol.ArrayOf(TypeSymbol.Integer),
"ListBox SelectedRowIndexes.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.SelectionMode),
TypeSymbol.SelectionMode,
"Whether one or several rows may be selected. The setter also accepts the desktop strings Single and Multiple.",
setAcceptedType: TypeSymbol.String),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.SortAscending),
TypeSymbol.Boolean,
"ListBox SortAscending.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.SortDirection),
TypeSymbol.ListBoxSortDirection,
"ListBox SortDirection.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.SortedColumnIndex),
TypeSymbol.Integer,
"ListBox SortedColumnIndex.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.TopVisibleRowIndex),
TypeSymbol.Integer,
"ListBox TopVisibleRowIndex."),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.SelectedRowText),
TypeSymbol.String,
"ListBox SelectedRowText.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.IsVirtual),
TypeSymbol.Boolean,
"ListBox IsVirtual.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.IsLoading),
TypeSymbol.Boolean,
"ListBox IsLoading.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.LoadError),
TypeSymbol.String,
"ListBox LoadError.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.Selection),
WebListBoxApi.Selection,
"ListBox Selection.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.Width),
TypeSymbol.Integer,
"ListBox Width.",
readOnly: true),
WebApiMemberDescriptor.Property(
nameof(WebListBoxApi.Height),
TypeSymbol.Integer,
"ListBox Height.",
readOnly: true),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.AddRowAt),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "text", Type = TypeSymbol.String }
],
"ListBox AddRowAt."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.RowTextAt),
TypeSymbol.String,
[new ParameterDescriptor { Name = "index", Type = TypeSymbol.Integer }],
"ListBox RowTextAt."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.UseVirtualRows),
TypeSymbol.Void,
[new ParameterDescriptor { Name = "rowCount", Type = TypeSymbol.Integer }],
"ListBox UseVirtualRows."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.UseStoredRows),
TypeSymbol.Void,
[],
"ListBox UseStoredRows."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ReloadRows),
TypeSymbol.Void,
[new ParameterDescriptor { Name = "rowCount", Type = TypeSymbol.Integer }],
"ListBox ReloadRows."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.InvalidateRows),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "firstRow", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "rowCount", Type = TypeSymbol.Integer }
],
"ListBox InvalidateRows."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ReadRowsAsync),
TypeSymbol.TaskOf(TypeSymbol.ArrayOf(WebListBoxApi.Row)),
[
new ParameterDescriptor { Name = "firstRow", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "rowCount", Type = TypeSymbol.Integer }
],
"ListBox ReadRowsAsync."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.ApplyDataChangeAsync),
TypeSymbol.TaskOf(TypeSymbol.Boolean),
[new ParameterDescriptor { Name = "change", Type = WebListBoxApi.DataChange }],
"ListBox ApplyDataChangeAsync."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SelectedIndexes),
TypeSymbol.ArrayOf(TypeSymbol.Integer),
[
new ParameterDescriptor { Name = "first", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "count", Type = TypeSymbol.Integer }
],
"ListBox SelectedIndexes."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetSelection),
TypeSymbol.Void,
[new ParameterDescriptor { Name = "selection", Type = WebListBoxApi.Selection }],
"ListBox SetSelection."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.PaintValue),
TypeSymbol.String,
[
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "name", Type = TypeSymbol.String }
],
"ListBox PaintValue."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.SetPaintValue),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "row", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "name", Type = TypeSymbol.String },
new ParameterDescriptor { Name = "value", Type = TypeSymbol.String }
],
"ListBox SetPaintValue."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.Refresh),
TypeSymbol.Void,
[],
"ListBox Refresh."),
WebApiMemberDescriptor.Method(
nameof(WebListBoxApi.Refresh),
TypeSymbol.Void,
[
new ParameterDescriptor { Name = "x", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "y", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "width", Type = TypeSymbol.Double },
new ParameterDescriptor { Name = "height", Type = TypeSymbol.Double }
],
"ListBox Refresh."),
WebApiMemberDescriptor.Event(
nameof(WebListBoxApi.RowsRequested),
[new ParameterDescriptor { Name = "request", Type = WebListBoxApi.RowsRequest }],
"ListBox RowsRequested.",
returnsValue: true),
WebApiMemberDescriptor.Event(
nameof(WebListBoxApi.DataChangeRequested),
[new ParameterDescriptor { Name = "request", Type = WebListBoxApi.DataChangeRequest }],
"ListBox DataChangeRequested.",
returnsValue: true),
WebApiMemberDescriptor.Event(
nameof(WebListBoxApi.RowsLoaded),
[
new ParameterDescriptor { Name = "firstRow", Type = TypeSymbol.Integer },
new ParameterDescriptor { Name = "rowCount", Type = TypeSymbol.Integer }
],
"ListBox RowsLoaded.",
returnsValue: true),
WebApiMemberDescriptor.Event(
nameof(WebListBoxApi.DataLoadFailed),
[new ParameterDescriptor { Name = "message", Type = TypeSymbol.String }],
"ListBox DataLoadFailed.",
returnsValue: true),
WebApiMemberDescriptor.Event(
nameof(WebListBoxApi.RowsReordered),
[
new ParameterDescriptor { Name = "rows", Type = WebListBoxApi.Selection },
new ParameterDescriptor { Name = "newIndex", Type = TypeSymbol.Integer }
],
"ListBox RowsReordered.",
returnsValue: true)];
}
