/*
 * Builds property and event metadata for Web list-style controls and answers lookups over the
 * registered control types. TreeViewProperties and ListBoxProperties build a new descriptor list
 * on every call. The ListBox list combines hand-written entries with three table-driven loops that
 * work out client names, ranges, groups and defaults. Events, Event and EventOwner resolve a type
 * through Find, then follow BaseTypeName upward until Find returns null, so a derived type also
 * sees the events its base types declare.
 */
namespace Telsaren.StdLib.Web.Controls;

public static partial class WebControlDescriptors
{
    /// <summary>
    /// The first three entries carry "TreeView" as group and label. RootNodeCount, SelectedNode and
    /// SelectedNodes pass null for both and false in the first boolean slot, where the first three
    /// pass true. RowHeight is bounded 0 to 512, and its note says 0 means the theme default.
    /// </summary>
    private static IReadOnlyList<WebControlPropertyDescriptor> TreeViewProperties() =>
    [
        new("SelectionMode", "selectionMode", WebControlValueKind.Enum, WebControlPropertyEditorKind.Enum,
            _ => WebPropertyValue.Enum("Single", ["Single", "Multiple"]), true, false, true, 0x0001_0000,
            ["Single", "Multiple"], "SelectionMode", null, null, null, null, false, false, false, false, false, false,
            false, false, false, false, false, "TreeView", "SelectionMode", null),
        new("RowHeight", "rowHeight", WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer,
            _ => WebPropertyValue.Integer(0), true, false, true, 0x0001_0000, null, null, 0L, 512L, null, null,
            false, false, false, false, false, false, false, false, false, false, false, "TreeView", "RowHeight",
            "0 = theme default"),
        new("AllowDragReorder", "allowDragReorder", WebControlValueKind.Boolean, WebControlPropertyEditorKind.Boolean,
            _ => WebPropertyValue.Boolean(false), true, false, true, 0x0001_0000, null, null, null, null, null, null,
            false, false, false, false, false, false, false, false, false, false, false, "TreeView", "AllowDragReorder", null),
        new("RootNodeCount", "rootNodeCount", WebControlValueKind.Integer, WebControlPropertyEditorKind.Integer,
            _ => WebPropertyValue.Integer(0), false, false, true, 0x0001_0000, null, null, null, null, null, null,
            false, true, false, false, false, false, false, false, false, false, false, null, null, null),
        new("SelectedNode", "selectedNode", WebControlValueKind.Object, WebControlPropertyEditorKind.Text,
            _ => WebPropertyValue.Object(), false, false, true, 0x0001_0000, null, null, null, null, null, null,
            false, false, false, false, false, false, false, false, false, false, false, null, null, null),
        new("SelectedNodes", "selectedNodes", WebControlValueKind.Object, WebControlPropertyEditorKind.Text,
            _ => WebPropertyValue.Object(), false, false, true, 0x0001_0000, null, null, null, null, null, null,
            false, true, false, false, false, false, false, false, false, false, false, null, null, null)
    ];

    /// <summary>
    /// Entries are added in a fixed order: five row and column entries, eight integers, fourteen
    /// booleans, twelve runtime values and Selection, 40 in total.
    /// </summary>
    private static IReadOnlyList<WebControlPropertyDescriptor> ListBoxProperties()
    {
        var properties = new List<WebControlPropertyDescriptor>();
        properties.Add(new("Rows", "rows", WebControlValueKind.StringList, WebControlPropertyEditorKind.StringCollection,
            _ => WebPropertyValue.StringList([]), true, false, false, 0x0001_0000, null, null, null, null, null, null,
            false, false, false, false, false, false, false, false, true, false, false, "Rows", "Rows", null));
        properties.Add(new("SelectionMode", "selectionMode", WebControlValueKind.Enum, WebControlPropertyEditorKind.Enum,
            _ => WebPropertyValue.Enum("Single", ["Single", "Multiple"]), true, false, true, 0x0001_0000,
            ["Single", "Multiple"], "SelectionMode", null, null, null, null, false, false, false, false, false, false,
            false, false, false, false, false, "Rows", "SelectionMode", null));
        properties.Add(new("ColumnWidths", "columnWidths", WebControlValueKind.String,
            WebControlPropertyEditorKind.Text,
            _ => WebPropertyValue.String(""), true, false, true, 0x0001_0000, null, null, null, null, null, null, false,
            false, false, false, false, false, false, false, false, false, false, "Columns", "ColumnWidths", null));
        // InitialColumns and ColumnTextAlignments show labels that differ from their names. Like
        // Rows, they pass false in the third boolean slot, where ColumnWidths passes true.
        properties.Add(new("InitialColumns", "initialColumns", WebControlValueKind.String,
            WebControlPropertyEditorKind.Text,
            _ => WebPropertyValue.String(""), true, false, false, 0x0001_0000, null, null, null, null, null, null, false,
            false, false, false, false, false, false, false, false, false, false, "Columns", "Column Headers", null));
        properties.Add(new("ColumnTextAlignments", "columnTextAlignments", WebControlValueKind.String,
            WebControlPropertyEditorKind.Text,
            _ => WebPropertyValue.String(""), true, false, false, 0x0001_0000, null, null, null, null, null, null, false,
            false, false, false, false, false, false, false, false, false, false, "Columns", "Column Alignments", null));

        // Each tuple gives only a name and an initial value. Every other setting is derived from
        // the name by the tests below, so a new tuple also needs those tests checked.
        foreach (var (name, initial) in new[]
                 {
                     ("ColumnCount", 1L),
                     ("FrozenColumnCount", 0L),
                     ("RowHeight", 24L),
                     ("HeaderHeight", 0L),
                     ("ScrollX", 0L),
                     ("ScrollY", 0L),
                     ("SelectedRowIndex", -1L),
                     ("TopVisibleRowIndex", -1L)
                 })
        {
            // Five of the eight names get true. ScrollX, ScrollY and TopVisibleRowIndex get false.
            var designable = name is "ColumnCount" or "FrozenColumnCount" or "RowHeight" or "HeaderHeight"
                or "SelectedRowIndex";
            // The substring test gives SelectedRowIndex and TopVisibleRowIndex a lower bound of
            // -1, so their initial -1 stays within range. Every other name gets 0.
            var minimum = name.Contains("Index", StringComparison.Ordinal) ? -1L : 0L;
            // Only ColumnCount has an upper bound, Array.MaxLength. The other seven pass null.
            long? maximum = name == "ColumnCount" ? Array.MaxLength : null;
            // ColumnCount and FrozenColumnCount go into the "Columns" group. The other six go into
            // "ListBox".
            var multiple = name is "ColumnCount" or "FrozenColumnCount";
            // The client name lowercases only the first character, so "TopVisibleRowIndex" becomes
            // "topVisibleRowIndex". Each foreach iteration has its own variables, so each default
            // lambda returns its own tuple's initial value and not the last one.
            properties.Add(new(name, char.ToLowerInvariant(name[0]) + name[1..], WebControlValueKind.Integer,
                WebControlPropertyEditorKind.Integer,
                _ => WebPropertyValue.Integer(initial), designable, false, true, 0x0001_0000, null, null, minimum,
                maximum, null, null, false, false, false, false, false, false, false, false, false, false, false,
                multiple ? "Columns" : "ListBox", name, null));
        }

        // These booleans are all added with true in the three leading boolean slots, unlike the
        // rest of the ListBox entries, and are grouped under "ListBox".
        var booleanProperties = new[]
        {
            "AllowColumnReorder", "AllowColumnResize", "AllowDragReorder", "ColumnSortable",
            "ColumnSortCycleToNone", "GridLinesVisible", "HasBorder", "HasHeaders",
            "HasHorizontalScrollbar", "HasVerticalScrollbar", "HideUnneededScrollbars",
            "HighlightCurrentCell", "HoverHighlight", "PreserveSelectionOnEmptyClick"
        };
        foreach (var name in booleanProperties)
        {
            // Eight of the fourteen names start true. AllowDragReorder, ColumnSortable,
            // ColumnSortCycleToNone, GridLinesVisible, HighlightCurrentCell and
            // PreserveSelectionOnEmptyClick start false.
            var initial = name is "AllowColumnReorder" or "AllowColumnResize" or "HasBorder" or "HasHeaders" or "HasHorizontalScrollbar" or "HasVerticalScrollbar" or "HideUnneededScrollbars" or "HoverHighlight";
            properties.Add(new(name, char.ToLowerInvariant(name[0]) + name[1..], WebControlValueKind.Boolean,
                WebControlPropertyEditorKind.Boolean,
                _ => WebPropertyValue.Boolean(initial), true, true, true, 0x0001_0000, null, null, null, null, null,
                null, false, false, false, false, false, false, false, false, false, false, false, "ListBox", name, null));
        }

        // Twelve runtime values, each passed false in the first boolean slot and true in the slot
        // after the range arguments, with no group or label.
        foreach (var (name, kind) in new[]
                 {
                     ("RowCount", WebControlValueKind.Integer),
                     ("SelectedRowCount", WebControlValueKind.Integer),
                     ("SortedColumnIndex", WebControlValueKind.Integer), ("Width", WebControlValueKind.Integer),
                     ("Height", WebControlValueKind.Integer), ("SortAscending", WebControlValueKind.Boolean),
                     ("SortDirection", WebControlValueKind.Enum), ("IsVirtual", WebControlValueKind.Boolean),
                     ("IsLoading", WebControlValueKind.Boolean), ("LoadError", WebControlValueKind.String),
                     ("SelectedRowText", WebControlValueKind.String), ("SelectedRowIndexes", WebControlValueKind.IntegerList)
                 })
        {
            // The default is chosen by kind, then adjusted by name. SortAscending is the only
            // boolean that starts true. SortedColumnIndex starts at -1, while RowCount, Width and
            // the other integers start at 0. SortDirection starts at "None".
            var defaultValue = kind switch
            {
                WebControlValueKind.String => WebPropertyValue.String(""),
                WebControlValueKind.Boolean => WebPropertyValue.Boolean(name == "SortAscending"),
                WebControlValueKind.IntegerList => WebPropertyValue.IntegerList([]),
                WebControlValueKind.Enum => WebPropertyValue.Enum("None", ["None", "Ascending", "Descending"]),
                _ => WebPropertyValue.Integer(name == "SortedColumnIndex" ? -1 : 0)
            };
            // Only SortDirection gets the enum editor and its three options. Every other entry
            // uses the text editor, whether its value is an integer, boolean or list. The lambda
            // returns the value built once for this iteration.
            properties.Add(name == "SortDirection"
                ? new(name, char.ToLowerInvariant(name[0]) + name[1..], kind, WebControlPropertyEditorKind.Enum,
                    _ => defaultValue, false, false, true, 0x0001_0000, ["None", "Ascending", "Descending"],
                    "SortDirection", null, null, null, null, false, true, false, false, false, false, false, false,
                    false, false, false, null, null, null)
                : new(name, char.ToLowerInvariant(name[0]) + name[1..], kind, WebControlPropertyEditorKind.Text,
                    _ => defaultValue, false, false, true, 0x0001_0000, null, null, null, null, null, null, false,
                    true, false, false, false, false, false, false, false, false, false, null, null, null));
        }

        // Selection is added last, with the same slot pattern as the runtime values above.
        properties.Add(new("Selection", "selection", WebControlValueKind.Object, WebControlPropertyEditorKind.Text,
            _ => WebPropertyValue.Object(), false, false, true, 0x0001_0000, null, null, null, null, null, null, false,
            true, false, false, false, false, false, false, false, false, false, null, null, null));
        return properties;
    }

    /// <summary>
    /// Walks from the named type up its base chain and merges declared events into a dictionary
    /// that ignores case. TryAdd keeps the first name it sees, so a derived type's event hides a
    /// base event whose name differs only in casing. An unknown type yields an empty list, and the
    /// result is sorted by name ignoring case.
    /// </summary>
    public static IReadOnlyList<WebControlEventDescriptor> Events(string typeName)
    {
        var type = Find(typeName);
        if (type is null)
        {
            return [];
        }

        var result = new Dictionary<string, WebControlEventDescriptor>(StringComparer.OrdinalIgnoreCase);
        for (var current = type; current is not null; current = Find(current.BaseTypeName))
        {
            foreach (var descriptor in current.DeclaredEvents)
            {
                result.TryAdd(descriptor.Name, descriptor);
            }
        }

        return result.Values.OrderBy(@event => @event.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Rebuilds the merged list on each call, then matches with an ordinal, case-sensitive
    /// comparison. As a result, "click" does not find an event declared as "Click", even though
    /// Events and EventOwner ignore case. Returns null for an unknown type or when nothing matches.
    /// </summary>
    public static WebControlEventDescriptor? Event(string typeName, string eventName)
    {
        return Events(typeName).FirstOrDefault(descriptor =>
            descriptor.Name.Equals(eventName, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the nearest type in the base chain that declares the event, comparing names without
    /// regard to case. This is the same declaration Events keeps. Returns null for an unknown type
    /// or an undeclared event.
    /// </summary>
    public static string? EventOwner(string typeName, string eventName)
    {
        for (var current = Find(typeName); current is not null; current = Find(current.BaseTypeName))
        {
            if (current.DeclaredEvents.Any(@event => @event.Name.Equals(eventName, StringComparison.OrdinalIgnoreCase)))
            {
                return current.TypeName;
            }
        }

        return null;
    }

    /// <summary>
    /// Throws ArgumentException for an unknown type. Breakpoint names must match exactly, including
    /// case. "Wide" and "ExtraWide" share the wide placement, and any other string, such as "wide",
    /// throws.
    /// </summary>
    public static WebControlDefaultPlacement Placement(string typeName, string breakpoint)
    {
        var descriptor = Find(typeName) ?? throw new ArgumentException($"Unknown Web control type '{typeName}'.", nameof(typeName));
        return breakpoint switch
        {
            "Compact" => descriptor.CompactPlacement,
            "Medium" => descriptor.MediumPlacement,
            "Wide" or "ExtraWide" => descriptor.WidePlacement,
            _ => throw new ArgumentException($"Unknown Web breakpoint '{breakpoint}'.", nameof(breakpoint))
        };
    }

    private static IReadOnlyList<WebControlEventValueDescriptor> TextSelectionValues() =>
    [
        new("SelectionStart", WebControlValueKind.Integer, "SelectionStart"),
        new("SelectionLength", WebControlValueKind.Integer, "SelectionLength"),
        new("SelectedText", WebControlValueKind.String, "SelectedText")
    ];

    /// <summary>
    /// Puts Text before the selection values, giving the order Text, SelectionStart,
    /// SelectionLength, SelectedText.
    /// </summary>
    private static IReadOnlyList<WebControlEventValueDescriptor> TextSelectionStateValues() =>
    [
        new("Text", WebControlValueKind.String, "Text"),
        .. TextSelectionValues()
    ];
}
