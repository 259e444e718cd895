/*
 * Builds property descriptor lists for the tree-view and list-box controls and answers event and
 * placement queries against the control descriptor registry. The list-box list is generated partly
 * from name tables, and each generated wire key is the property name with its first character
 * lowercased. Event queries start at a type's descriptor and follow BaseTypeName through Find
 * until no descriptor is found, so a type also sees the events its bases declare. Text-selection
 * event values are defined once and reused by the list that adds Text in front.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.StdLib.Web.Controls;

public static partial class WebControlDescriptors
{
    /// <summary>
    /// Returns six fixed descriptors. SelectionMode lists its options twice, once in the default
    /// value and once in EnumOptions, so the two must be changed together. RowHeight accepts 0 to
    /// 512, and its Description says 0 means the theme default.
    /// </summary>
    private static IReadOnlyList<WebControlPropertyDescriptor> TreeViewProperties()
    {
        return new[]
        {
            new WebControlPropertyDescriptor("SelectionMode", "selectionMode", WebControlValueKind.Enum, WebControlPropertyEditorKind.Enum, _ => WebPropertyValue.Enum("Single", ["Single", "Multiple"]), true, false, true, 65536, EnumOptions: new[] { "Single", "Multiple" }, Group: "SelectionMode", DesignCollection: "TreeView", DesignDisplayName: "SelectionMode"),
            new WebControlPropertyDescriptor("RowHeight", "rowHeight", WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer, _ => WebPropertyValue.Integer(0), true, false, true, 65536, Minimum: 0, Maximum: 512, DesignCollection: "TreeView", DesignDisplayName: "RowHeight", Description: "0 = theme default"),
            new WebControlPropertyDescriptor("AllowDragReorder", "allowDragReorder", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean, _ => WebPropertyValue.Boolean(false), true, false, true, 65536, DesignCollection: "TreeView", DesignDisplayName: "AllowDragReorder"),
            new WebControlPropertyDescriptor("RootNodeCount", "rootNodeCount", WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer, _ => WebPropertyValue.Integer(0), false, false, true, 65536, IsRuntimeState: true),
            new WebControlPropertyDescriptor("SelectedNode", "selectedNode", WebControlValueKind.Object, WebControlPropertyEditorKind.Text, _ => WebPropertyValue.Object(), false, false, true, 65536),
            new WebControlPropertyDescriptor("SelectedNodes", "selectedNodes", WebControlValueKind.Object, WebControlPropertyEditorKind.Text, _ => WebPropertyValue.Object(), false, false, true, 65536, IsRuntimeState: true)
        };
    }

    /// <summary>
    /// Descriptors appear in the order they are added: the fixed column and row entries, then the
    /// integer table, the boolean table, the runtime-state table, and finally Selection.
    /// </summary>
    private static IReadOnlyList<WebControlPropertyDescriptor> ListBoxProperties()
    {
        var properties = new List<WebControlPropertyDescriptor>();

        // Rows is the only list-box property marked RendererManagedControlProperty, and its
        // default is an empty string list.
        properties.Add(new("Rows", "rows", WebControlValueKind.StringList, WebControlPropertyEditorKind.TextList, _ => WebPropertyValue.StringList(Array.Empty<string>(), false), true, false, false, 65536, RendererManagedControlProperty: true, DesignCollection: "Rows", DesignDisplayName: "Rows"));
        properties.Add(new("SelectionMode", "selectionMode", WebControlValueKind.Enum, WebControlPropertyEditorKind.Enum, _ => WebPropertyValue.Enum("Single", ["Single", "Multiple"]), true, false, true, 65536, EnumOptions: new[] { "Single", "Multiple" }, Group: "SelectionMode", DesignCollection: "Rows", DesignDisplayName: "SelectionMode"));
        properties.Add(new("ColumnWidths", "columnWidths", WebControlValueKind.String, WebControlPropertyEditorKind.Text, _ => WebPropertyValue.String(""), true, false, true, 65536, DesignCollection: "Columns", DesignDisplayName: "ColumnWidths"));
        properties.Add(new("InitialColumns", "initialColumns", WebControlValueKind.String, WebControlPropertyEditorKind.Text, _ => WebPropertyValue.String(""), true, false, false, 65536, DesignCollection: "Columns", DesignDisplayName: "Column Headers"));
        properties.Add(new("ColumnTextAlignments", "columnTextAlignments", WebControlValueKind.String, WebControlPropertyEditorKind.Text, _ => WebPropertyValue.String(""), true, false, false, 65536, DesignCollection: "Columns", DesignDisplayName: "Column Alignments"));

        // Each name is paired with its initial value. For example, RowHeight starts at 24 and both
        // index properties start at -1.
        foreach (var (name, initial) in new[] { ("ColumnCount", 1L), ("FrozenColumnCount", 0L), ("RowHeight", 24L), ("HeaderHeight", 0L), ("ScrollX", 0L), ("ScrollY", 0L), ("SelectedRowIndex", -1L), ("TopVisibleRowIndex", -1L) })
        {
            // Only five of the eight names set this flag, which fills the first positional
            // boolean. ScrollX, ScrollY and TopVisibleRowIndex pass false.
            var integer = name is "ColumnCount" or "FrozenColumnCount" or "RowHeight" or "HeaderHeight" or "SelectedRowIndex";
            var columnProperty = name is "ColumnCount" or "FrozenColumnCount";
            // The key comes from the name, so "FrozenColumnCount" becomes "frozenColumnCount".
            // Names containing "Index" get a minimum of -1 so that their -1 default is in range,
            // and all other names get 0. Only ColumnCount has a maximum (Array.MaxLength). The two
            // column counts go into the "Columns" collection and the rest go into "ListBox".
            properties.Add(new(name, char.ToLowerInvariant(name[0]) + name[1..], WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer, _ => WebPropertyValue.Integer(initial), integer, false, true, 65536, Minimum: name.Contains("Index") ? -1 : 0, Maximum: name == "ColumnCount" ? Array.MaxLength : null, DesignCollection: columnProperty ? "Columns" : "ListBox", DesignDisplayName: name));
        }

        foreach (var name in new[] { "AllowColumnReorder", "AllowColumnResize", "AllowDragReorder", "ColumnSortable", "ColumnSortCycleToNone", "EditOnDoubleClick", "GridLinesVisible", "HasBorder", "HasHeaders", "HasHorizontalScrollbar", "HasVerticalScrollbar", "HideUnneededScrollbars", "HighlightCurrentCell", "HoverHighlight", "PreserveSelectionOnEmptyClick" })
        {
            // Nine of the fifteen flags default to true. AllowDragReorder, ColumnSortable,
            // ColumnSortCycleToNone, GridLinesVisible, HighlightCurrentCell and
            // PreserveSelectionOnEmptyClick default to false.
            var initial = name is "AllowColumnReorder" or "AllowColumnResize" or "EditOnDoubleClick" or "HasBorder" or "HasHeaders" or "HasHorizontalScrollbar" or "HasVerticalScrollbar" or "HideUnneededScrollbars" or "HoverHighlight";

            // All of these booleans pass true for the second positional flag, which every other
            // descriptor in this list passes as false.
            properties.Add(new(name, char.ToLowerInvariant(name[0]) + name[1..], WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean, _ => WebPropertyValue.Boolean(initial), true, true, true, 65536, DesignCollection: "ListBox", DesignDisplayName: name));
        }

        // Every entry from this table is created with IsRuntimeState set and with false for the
        // first two positional flags.
        foreach (var (name, kind) in new[] { ("RowCount", WebControlValueKind.Integer), ("SelectedRowCount", WebControlValueKind.Integer), ("SortedColumnIndex", WebControlValueKind.Integer), ("Width", WebControlValueKind.Integer), ("Height", WebControlValueKind.Integer), ("SortAscending", WebControlValueKind.Boolean), ("SortDirection", WebControlValueKind.Enum), ("IsVirtual", WebControlValueKind.Boolean), ("IsLoading", WebControlValueKind.Boolean), ("LoadError", WebControlValueKind.String), ("SelectedRowText", WebControlValueKind.String), ("SelectedRowIndexes", WebControlValueKind.IntegerList) })
        {
            // The default is chosen by kind. SortAscending is the only boolean that defaults to
            // true. SortedColumnIndex defaults to -1 and the other integers to 0. The value is
            // built once per iteration and captured by the factory lambda below.
            var defaultValue = kind switch
            {
                WebControlValueKind.String => WebPropertyValue.String(""),
                WebControlValueKind.Boolean => WebPropertyValue.Boolean(name == "SortAscending"),
                WebControlValueKind.IntegerList => WebPropertyValue.IntegerList(Array.Empty<long>()),
                WebControlValueKind.Enum => WebPropertyValue.Enum("None", ["None", "Ascending", "Descending"]),
                _ => WebPropertyValue.Integer(name == "SortedColumnIndex" ? -1 : 0)
            };

            // SortDirection is the only Enum-kind entry, so it alone gets the Enum editor, the
            // three options and a Group. Every other entry uses the Text editor, whatever its
            // kind.
            properties.Add(name == "SortDirection"
                ? new(name, char.ToLowerInvariant(name[0]) + name[1..], kind, WebControlPropertyEditorKind.Enum, _ => defaultValue, false, false, true, 65536, EnumOptions: new[] { "None", "Ascending", "Descending" }, Group: "SortDirection", IsRuntimeState: true)
                : new(name, char.ToLowerInvariant(name[0]) + name[1..], kind, WebControlPropertyEditorKind.Text, _ => defaultValue, false, false, true, 65536, IsRuntimeState: true));
        }

        properties.Add(new("Selection", "selection", WebControlValueKind.Object, WebControlPropertyEditorKind.Text, _ => WebPropertyValue.Object(), false, false, true, 65536, IsRuntimeState: true));
        return properties;
    }

    /// <summary>
    /// Returns an empty array for an unknown type. The walk runs from the derived type to its
    /// bases, and TryAdd keeps the first name seen in a case-insensitive dictionary. As a result, a
    /// derived declaration hides a base event whose name differs only in case. The final list is
    /// sorted by name, ignoring case.
    /// </summary>
    public static IReadOnlyList<WebControlEventDescriptor> Events(string typeName)
    {
        var descriptor = Find(typeName);
        if (descriptor is null) return Array.Empty<WebControlEventDescriptor>();
        var result = new Dictionary<string, WebControlEventDescriptor>(StringComparer.OrdinalIgnoreCase);
        for (var current = descriptor; current is not null; current = Find(current.BaseTypeName))
            foreach (var @event in current.DeclaredEvents) result.TryAdd(@event.Name, @event);
        return result.Values.OrderBy(@event => @event.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Unlike the case-insensitive merge in Events, this match is ordinal and case-sensitive.
    /// Asking for "click" does not find an event named "Click".
    /// </summary>
    public static WebControlEventDescriptor? Event(string typeName, string eventName) =>
        Events(typeName).FirstOrDefault(descriptor => descriptor.Name.Equals(eventName, StringComparison.Ordinal));

    /// <summary>
    /// Returns the TypeName of the nearest descriptor in the base chain that declares the event,
    /// comparing names without case. Returns null when the type is unknown or when nothing in the
    /// chain declares the event.
    /// </summary>
    public static string? EventOwner(string typeName, string eventName)
    {
        for (var current = Find(typeName); current is not null; current = Find(current.BaseTypeName))
            if (current.DeclaredEvents.Any(@event => @event.Name.Equals(eventName, StringComparison.OrdinalIgnoreCase))) return current.TypeName;
        return null;
    }

    /// <summary>
    /// An unknown type throws before the breakpoint is examined. Breakpoint names are compared
    /// exactly: "Wide" and "ExtraWide" both yield WidePlacement, and any other string, including a
    /// different casing, throws.
    /// </summary>
    public static WebControlDefaultPlacement Placement(string typeName, string breakpoint) =>
        (Find(typeName) ?? throw new ArgumentException($"Unknown Web control type '{typeName}'.", nameof(typeName))) switch
        {
            var descriptor when breakpoint == "Compact" => descriptor.CompactPlacement,
            var descriptor when breakpoint == "Medium" => descriptor.MediumPlacement,
            var descriptor when breakpoint is "Wide" or "ExtraWide" => descriptor.WidePlacement,
            _ => throw new ArgumentException($"Unknown Web breakpoint '{breakpoint}'.", nameof(breakpoint))
        };

    /// <summary>
    /// Returns SelectionStart, SelectionLength and SelectedText, in that order. A new array is
    /// built on every call.
    /// </summary>
    private static IReadOnlyList<WebControlEventValueDescriptor> TextSelectionValues() =>
        new[]
        {
            new WebControlEventValueDescriptor("SelectionStart", WebControlValueKind.Integer, "SelectionStart", false, false),
            new WebControlEventValueDescriptor("SelectionLength", WebControlValueKind.Integer, "SelectionLength", false, false),
            new WebControlEventValueDescriptor("SelectedText", WebControlValueKind.String, "SelectedText", false, false)
        };

    /// <summary>
    /// Puts Text ahead of the three selection values, giving four entries in total.
    /// </summary>
    private static IReadOnlyList<WebControlEventValueDescriptor> TextSelectionStateValues() =>
        new[] { new WebControlEventValueDescriptor("Text", WebControlValueKind.String, "Text", false, false) }.Concat(TextSelectionValues()).ToArray();
}
