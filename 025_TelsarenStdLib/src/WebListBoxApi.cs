/*
 * Describes the list box's script-visible types to the compiler's built-in type registry. It
 * creates symbols for rows, selections, row ranges, row requests, data changes and data change
 * requests. RegisterValueTypes first ensures each type exists in the registry and gives it a base
 * name, then attaches properties and methods by the owner's name. The three private helpers at the
 * end shorten those registrations: Param builds parameter descriptors, and Property and Method
 * forward to the registry.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static class WebListBoxApi
{
    /// <summary>
    /// Static symbols shared with the rest of the library; DataChangeKind alone is built on Integer
    /// rather than Object.
    /// </summary>
    public static readonly TypeSymbol Row = new("ListBoxRow", TypeSymbol.Object, false);
    public static readonly TypeSymbol Selection = new("ListBoxSelection", TypeSymbol.Object, false);
    public static readonly TypeSymbol RowRange = new("ListBoxRowRange", TypeSymbol.Object, false);
    public static readonly TypeSymbol RowsRequest = new("ListBoxRowsRequest", TypeSymbol.Object, false);
    public static readonly TypeSymbol DataChange = new("ListBoxDataChange", TypeSymbol.Object, false);
    public static readonly TypeSymbol DataChangeRequest = new("ListBoxDataChangeRequest", TypeSymbol.Object, false);
    public static readonly TypeSymbol DataChangeKind = new("ListBoxDataChangeKind", TypeSymbol.Integer, true);
    public static IReadOnlyList<string> ChangeKinds { get; } =
    [
        "Insert", "Remove", "Clear", "SetText", "SetChecked", "SetRowTag", "SetCellTag", "SetCellType", "ClearCellType", "Reorder", "Sort"
    ];

    public static void RegisterValueTypes(BuiltInTypeRegistry r)
    {
        // The exception type is not in the loop below because its base is RuntimeException rather
        // than Object.
        r.EnsureType("InvalidOperationException");
        r.SetTypeBaseName("InvalidOperationException", "RuntimeException");
        // Eleven types, including the Integer-based DataChangeKind, each get Object as their
        // registry base name.
        foreach (var type in new[] { Row, Selection, RowRange, RowsRequest, DataChange, DataChangeRequest, TypeSymbol.ListBoxCellHit, TypeSymbol.ListBoxCopyData, TypeSymbol.ListBoxCellType, TypeSymbol.ListBoxSortDirection, DataChangeKind })
        {
            r.EnsureType(type.Name);
            r.SetTypeBaseName(type.Name, TypeSymbol.Object.Name);
        }
        // Enum-like values are registered as shared read-only properties on the type itself, so a
        // script reads ListBoxCellType.CheckBox with no instance.
        foreach (var name in new[] { "Normal", "CheckBox", "Editable" })
            r.RegisterProperty("ListBoxCellType", name, TypeSymbol.ListBoxCellType, readOnly: true, shared: true);
        foreach (var name in new[] { "None", "Ascending", "Descending" })
            r.RegisterProperty("ListBoxSortDirection", name, TypeSymbol.ListBoxSortDirection, readOnly: true, shared: true);
        foreach (var name in ChangeKinds)
            r.RegisterProperty(DataChangeKind.Name, name, DataChangeKind, readOnly: true, shared: true);

        // Property defaults to read-only, so hit results expose an integer cell position and
        // double geometry that scripts cannot change.
        foreach (var name in new[] { "Row", "Column" }) Property(TypeSymbol.ListBoxCellHit, name, TypeSymbol.Integer, r: r);
        foreach (var name in new[] { "X", "Y", "Width", "Height" }) Property(TypeSymbol.ListBoxCellHit, name, TypeSymbol.Double, r: r);
        // Passing false makes Text and Cancel writable, so a handler can replace the copied text
        // or cancel the copy.
        Property(TypeSymbol.ListBoxCopyData, "Text", TypeSymbol.String, false, r: r);
        Property(TypeSymbol.ListBoxCopyData, "Cancel", TypeSymbol.Boolean, false, r: r);
        Property(RowRange, "FirstRow", TypeSymbol.Integer, r: r);
        Property(RowRange, "LastRow", TypeSymbol.Integer, r: r);
        Property(Selection, "Count", TypeSymbol.Integer, r: r);
        Method(Selection, "Contains", TypeSymbol.Boolean, [Param("row", TypeSymbol.Integer)], r: r);
        Method(Selection, "IndexAt", TypeSymbol.Integer, [Param("n", TypeSymbol.Integer)], r: r);
        Method(Selection, "Slice", TypeSymbol.ArrayOf(TypeSymbol.Integer), [Param("first", TypeSymbol.Integer), Param("count", TypeSymbol.Integer)], r: r);
        // Construct returns a nullable symbol; the null-forgiving operator assumes Iterable of
        // RowRange always constructs.
        Method(Selection, "Ranges", TypeSymbol.Construct(TypeSymbol.Iterable, [RowRange])!, [], r: r);
        Method(Selection, "Empty", Selection, [], shared: true, r: r);
        Method(Selection, "All", Selection, [Param("rowCount", TypeSymbol.Integer)], true, r: r);
        Method(Selection, "Range", Selection, [Param("firstRow", TypeSymbol.Integer), Param("lastRow", TypeSymbol.Integer)], true, r: r);
        // Including and Excluding are instance methods taking a row span and returning a
        // Selection.
        foreach (var name in new[] { "Including", "Excluding" }) Method(Selection, name, Selection, [Param("firstRow", TypeSymbol.Integer), Param("lastRow", TypeSymbol.Integer)], r: r);
        Property(Row, "Key", TypeSymbol.String, r: r);
        Property(Row, "CellCount", TypeSymbol.Integer, r: r);
        // Tag is the only writable property on Row; cell state changes go through the Set methods
        // below.
        Property(Row, "Tag", TypeSymbol.Object, false, r: r);
        // Each tuple pairs a getter name with its return type, and every getter takes a single
        // column index.
        foreach (var (name, type) in new[] { ("CellTextAt", TypeSymbol.String), ("CellChecked", TypeSymbol.Boolean), ("CellTagAt", TypeSymbol.Object), ("CellTypeAt", TypeSymbol.ListBoxCellType) })
            Method(Row, name, type, [Param("column", TypeSymbol.Integer)], r: r);
        Method(Row, "SetCellText", TypeSymbol.Void, [Param("column", TypeSymbol.Integer), Param("value", TypeSymbol.String)], r: r);
        Method(Row, "SetCellChecked", TypeSymbol.Void, [Param("column", TypeSymbol.Integer), Param("value", TypeSymbol.Boolean)], r: r);
        Method(Row, "SetCellTag", TypeSymbol.Void, [Param("column", TypeSymbol.Integer), Param("tag", TypeSymbol.Object)], r: r);
        Method(Row, "SetCellType", TypeSymbol.Void, [Param("column", TypeSymbol.Integer), Param("type", TypeSymbol.ListBoxCellType)], r: r);
        Method(Row, "ClearCellType", TypeSymbol.Void, [Param("column", TypeSymbol.Integer)], r: r);
        Method(Row, "PaintValue", TypeSymbol.String, [Param("name", TypeSymbol.String)], r: r);
        Method(Row, "SetPaintValue", TypeSymbol.Void, [Param("name", TypeSymbol.String), Param("value", TypeSymbol.String)], r: r);

	        // Paging and sort parameters of a row request, all read-only integers.
	        foreach (var name in new[] { "FirstRow", "RowCount", "TotalRowCount", "SortedColumnIndex" }) Property(RowsRequest, name, TypeSymbol.Integer, r: r);
	        Property(RowsRequest, "SortAscending", TypeSymbol.Boolean, r: r);
	        Property(RowsRequest, "CancellationToken", TypeSymbol.CancellationToken, r: r);
	        // AddRow returns the new Row so the caller can set cell state, tags or paint values on
	        // it after adding.
	        Method(RowsRequest, "AddRow", Row, [Param("key", TypeSymbol.String), Param("cells", TypeSymbol.ArrayOf(TypeSymbol.String))], r: r);
        Method(RowsRequest, "Fail", TypeSymbol.Void, [Param("message", TypeSymbol.String)], r: r);
	        Property(DataChange, "Kind", DataChangeKind, r: r);
	        foreach (var name in new[] { "Index", "Column", "BeforeRow" }) Property(DataChange, name, TypeSymbol.Integer, r: r);
        Property(DataChange, "Cells", TypeSymbol.ArrayOf(TypeSymbol.String), r: r);
        Property(DataChange, "Text", TypeSymbol.String, r: r);
        Property(DataChange, "Tag", TypeSymbol.Object, r: r);
        Property(DataChange, "Checked", TypeSymbol.Boolean, r: r);
        Property(DataChange, "Ascending", TypeSymbol.Boolean, r: r);
        Property(DataChange, "CellType", TypeSymbol.ListBoxCellType, r: r);
        Property(DataChange, "Rows", Selection, r: r);
        Method(DataChange, "Insert", DataChange, [Param("index", TypeSymbol.Integer), Param("cells", TypeSymbol.ArrayOf(TypeSymbol.String))], true, r);
	        Method(DataChange, "Remove", DataChange, [Param("rows", Selection)], true, r);
        Method(DataChange, "Clear", DataChange, [], shared: true, r: r);
	        Method(DataChange, "SetText", DataChange, [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer), Param("value", TypeSymbol.String)], true, r);
	        Method(DataChange, "SetChecked", DataChange, [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer), Param("value", TypeSymbol.Boolean)], true, r);
	        Method(DataChange, "SetRowTag", DataChange, [Param("row", TypeSymbol.Integer), Param("tag", TypeSymbol.Object)], true, r);
	        Method(DataChange, "SetCellTag", DataChange, [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer), Param("tag", TypeSymbol.Object)], true, r);
	        Method(DataChange, "SetCellType", DataChange, [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer), Param("type", TypeSymbol.ListBoxCellType)], true, r);
	        Method(DataChange, "ClearCellType", DataChange, [Param("row", TypeSymbol.Integer), Param("column", TypeSymbol.Integer)], true, r);
	        Method(DataChange, "Reorder", DataChange, [Param("rows", Selection), Param("beforeRow", TypeSymbol.Integer)], true, r);
		        Method(DataChange, "Sort", DataChange, [Param("column", TypeSymbol.Integer), Param("ascending", TypeSymbol.Boolean)], true, r);
		        // The request carries the proposed change, the current selection and the row
		        // count, plus a token for cancellation.
		        Property(DataChangeRequest, "Change", DataChange, r: r);
		        Property(DataChangeRequest, "Selection", Selection, r: r);
		        Property(DataChangeRequest, "TotalRowCount", TypeSymbol.Integer, r: r);
		        Property(DataChangeRequest, "CancellationToken", TypeSymbol.CancellationToken, r: r);
		        // Accept is registered twice under one name: without arguments, and with a new row
		        // count and selection.
		        Method(DataChangeRequest, "Accept", TypeSymbol.Void, [], r: r);
		        Method(DataChangeRequest, "Accept", TypeSymbol.Void, [Param("rowCount", TypeSymbol.Integer), Param("selection", Selection)], r: r);
		        Method(DataChangeRequest, "Reject", TypeSymbol.Void, [Param("message", TypeSymbol.String)], r: r);
	    }
	    /// <summary>
	    /// The descriptor holds only a name and type; no other descriptor fields are set.
	    /// </summary>
	    private static ParameterDescriptor Param(string name, TypeSymbol type) => new() { Name = name, Type = type };
	    /// <summary>
	    /// Property never passes shared, so the shared enum-like properties above call
	    /// r.RegisterProperty directly. The null! default exists only so r can follow the optional
	    /// parameter; every call here passes it, and a call without it would throw on the null
	    /// registry.
	    /// </summary>
	    private static void Property(TypeSymbol owner, string name, TypeSymbol type, bool readOnly = true, BuiltInTypeRegistry r = null!) => r.RegisterProperty(owner.Name, name, type, readOnly);
	    /// <summary>
	    /// Forwards in the registry's argument order, with parameters before the return type.
	    /// </summary>
	    private static void Method(TypeSymbol owner, string name, TypeSymbol type, List<ParameterDescriptor> parameters, bool shared = false, BuiltInTypeRegistry r = null!) => r.RegisterMethod(owner.Name, name, parameters, type, shared);
}
