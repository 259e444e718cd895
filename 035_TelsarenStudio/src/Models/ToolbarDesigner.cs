/*
 * Models a toolbar being designed: an ordered list of nodes whose kind decides each node's default
 * width, event names and whether it carries a menu, plus document-wide density, label position and
 * overflow-button settings. The document finds, removes, reorders and names items by Id, and
 * lazily walks item handlers and nested menu handlers. The partitioner turns each node into a
 * width estimate and an overflow policy and hands them to the shared overflow layout, which splits
 * the items into primary and overflow sets for a toolbar width. The Clone methods copy nodes,
 * menus and handlers deeply.
 */
using System.Linq;
namespace Telsaren.Studio.Models;
using System.Collections.Generic;

public sealed class ToolbarNode
{
    /// <summary>
    /// Null means no width was assigned, so Width falls back to a default chosen by Kind.
    /// </summary>
    private double? _width;

    /// <summary>
    /// A fresh 32-hex-digit GUID without hyphens; Clone copies it, so a clone keeps its source's
    /// Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public ToolbarNodeKind Kind { get; set; }
    public bool Visible { get; set; } = true;
    public string Tag { get; set; } = "";

    public string Text { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Tooltip { get; set; } = "";
    public string IconAsset { get; set; } = "";
    public string Symbol { get; set; } = "None";
    public ToolbarDocumentItemOverflow Overflow { get; set; }
    public int OverflowPriority { get; set; }
    public bool Pressed { get; set; }
    /// <summary>
    /// An unset width defaults to 200 for a search field, 0 for a label (so EstimateWidth measures
    /// its text) and 16 otherwise; any assigned value, including 0, replaces the default.
    /// </summary>
    public double Width { get => _width ?? (Kind == ToolbarNodeKind.SearchField ? 200 : Kind == ToolbarNodeKind.Label ? 0 : 16); set => _width = value; }

    // SegmentedButton properties
    public string Segments { get; set; } = "[]";
    public string SelectionMode { get; set; } = "Single";
    public bool AllowEmptySelection { get; set; }
    public bool EqualSegmentWidths { get; set; } = true;

    // SearchField properties
    public string PlaceholderText { get; set; } = "Search";
    public bool ReadOnly { get; set; }
    public bool HasClearButton { get; set; } = true;
    public int MaximumCharactersAllowed { get; set; }

    /// <summary>
    /// True for the four action kinds plus labels, segmented buttons and search fields; separators
    /// and spaces have no content.
    /// </summary>
    public bool HasContent => IsAction || Kind is ToolbarNodeKind.Label or ToolbarNodeKind.SegmentedButton or ToolbarNodeKind.SearchField;

    /// <summary>
    /// Segmented buttons and search fields list their own events, while other kinds expose only
    /// their primary event, so labels, menu buttons, separators and spaces list none.
    /// </summary>
    public IReadOnlyList<string> EventNames => Kind switch
    {
        ToolbarNodeKind.SegmentedButton => new[] { "SelectionChanged" },
        ToolbarNodeKind.SearchField => new[] { "TextChanged", "Pressed", "Cleared" },
        _ => PrimaryEventName is null ? Array.Empty<string>() : new[] { PrimaryEventName },
    };

    public MenuNode? Menu { get; set; }
    public bool IsAction => Kind is ToolbarNodeKind.Button or ToolbarNodeKind.ToggleButton or ToolbarNodeKind.MenuButton or ToolbarNodeKind.SplitButton;
    public bool HasMenu => Kind is ToolbarNodeKind.MenuButton or ToolbarNodeKind.SplitButton;
    public string DisplayText => Kind switch
    {
        ToolbarNodeKind.Separator => "Separator",
        ToolbarNodeKind.FixedSpace => "Fixed Space",
        ToolbarNodeKind.FlexibleSpace => "Flexible Space",
        _ => string.IsNullOrWhiteSpace(Text) ? $"({Kind})" : Text,
    };
    /// <summary>
    /// Menu buttons get no primary event; handlers on their menu entries are reached through
    /// GetMenuHandlers instead.
    /// </summary>
    public string? PrimaryEventName => Kind switch
    {
        ToolbarNodeKind.Button => "Pressed",
        ToolbarNodeKind.ToggleButton => "PressedChanged",
        ToolbarNodeKind.SplitButton => "Pressed",
        ToolbarNodeKind.SegmentedButton => "SelectionChanged",
        ToolbarNodeKind.SearchField => "TextChanged",
        _ => null,
    };
    public List<ToolbarHandlerBinding> Handlers { get; } = [];

    /// <summary>
    /// The menu and each handler are cloned, not shared. Width is copied through its getter, so an
    /// unset width becomes an explicit value and stops following later Kind changes.
    /// </summary>
    public ToolbarNode Clone()
    {
        var clone = new ToolbarNode
        {
            Id = Id, Kind = Kind, Name = Name, Visible = Visible, Tag = Tag, Text = Text, Enabled = Enabled, Tooltip = Tooltip,
            IconAsset = IconAsset, Symbol = Symbol, Overflow = Overflow, OverflowPriority = OverflowPriority, Pressed = Pressed, Width = Width,
            Segments = Segments, SelectionMode = SelectionMode, AllowEmptySelection = AllowEmptySelection, EqualSegmentWidths = EqualSegmentWidths,
            PlaceholderText = PlaceholderText, ReadOnly = ReadOnly, HasClearButton = HasClearButton, MaximumCharactersAllowed = MaximumCharactersAllowed,
            Menu = Menu?.Clone(),
        };
        foreach (var handler in Handlers)
            clone.Handlers.Add(handler.Clone());
        return clone;
    }
}

public sealed class ToolbarDocument
{
    public string Name { get; set; } = "";
    public bool Visible { get; set; } = true;
    public ToolbarDocumentDensity Density { get; set; }
    public ToolbarDocumentLabelPosition LabelPosition { get; set; }
    public ToolbarDocumentOverflowButtonVisibility OverflowButtonVisibility { get; set; }
    public List<ToolbarNode> Items { get; } = [];
    public List<ToolbarHandlerBinding> Handlers { get; } = [];

    /// <summary>
    /// Deep-clones each item and handler in order; cloned items keep their Ids.
    /// </summary>
    public ToolbarDocument Clone()
    {
        var clone = new ToolbarDocument { Name = Name, Visible = Visible, Density = Density, LabelPosition = LabelPosition, OverflowButtonVisibility = OverflowButtonVisibility };
        foreach (var item in Items)
            clone.Items.Add(item.Clone());
        foreach (var handler in Handlers)
            clone.Handlers.Add(handler.Clone());
        return clone;
    }

    /// <summary>
    /// Blank ids match nothing; if ids repeat, for example after cloning into the same document,
    /// the first item wins.
    /// </summary>
    public ToolbarNode? FindItem(string id) => string.IsNullOrWhiteSpace(id) ? null : Items.FirstOrDefault(item => item.Id == id);
    /// <summary>
    /// A path is the decimal index of a top-level item, as GetPathString produces; unparsable or
    /// out-of-range text yields null.
    /// </summary>
    public ToolbarNode? FindItemByPath(string path) => int.TryParse(path, out int index) && index >= 0 && index < Items.Count ? Items[index] : null;
    public string? GetPathString(string id)
    {
        int index = Items.FindIndex(item => item.Id == id);
        return index < 0 ? null : index.ToString();
    }
    public bool RemoveItem(string id)
    {
        int index = Items.FindIndex(item => item.Id == id);
        if (index < 0)
            return false;
        Items.RemoveAt(index);
        return true;
    }
    /// <summary>
    /// Swaps the item with the one delta places away instead of shifting the items between: in [A,
    /// B, C], moving A by 2 gives [C, B, A]. Zero delta, an unknown id or a target outside the list
    /// returns false.
    /// </summary>
    public bool MoveItem(string id, int delta)
    {
        if (delta == 0)
            return false;
        int current = Items.FindIndex(item => item.Id == id), target = current + delta;
        if (current < 0 || target < 0 || target >= Items.Count)
            return false;
        (Items[current], Items[target]) = (Items[target], Items[current]);
        return true;
    }
    /// <summary>
    /// Shifts the other items: in [A, B, C], moving A to 2 removes A, leaving [B, C], then inserts
    /// at 2, giving [B, C, A]. The bounds check uses the count before removal.
    /// </summary>
    public bool MoveItemTo(string id, int targetIndex)
    {
        int current = Items.FindIndex(item => item.Id == id);
        if (current < 0 || targetIndex < 0 || targetIndex >= Items.Count || current == targetIndex)
            return false;
        var item = Items[current];
        Items.RemoveAt(current);
        targetIndex = Math.Min(targetIndex, Items.Count);
        Items.Insert(targetIndex, item);
        return true;
    }
    /// <summary>
    /// Names compare ignoring case and suffixes count from 1: with Button and button1 taken, Button
    /// gives Button2.
    /// </summary>
    public string GenerateUniqueName(string baseName)
    {
        var names = new HashSet<string>(Items.Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(baseName))
            return baseName;
        for (int index = 1; ; index++)
        {
            string candidate = $"{baseName}{index}";
            if (!names.Contains(candidate))
                return candidate;
        }
    }
    /// <summary>
    /// Lazily yields each item's handlers in item order; changing Items during enumeration makes
    /// the list enumerator throw.
    /// </summary>
    public IEnumerable<(ToolbarNode Item, ToolbarHandlerBinding Handler)> GetItemHandlers()
    {
        foreach (var item in Items)
        foreach (var handler in item.Handlers)
            yield return (item, handler);
    }

    /// <summary>
    /// Walks each menu depth-first, yielding a node's handlers before its children's. The root's
    /// path is empty, so the second child of the first child has path [0, 1].
    /// </summary>
    public IEnumerable<(ToolbarNode Item, MenuNode Node, MenuHandlerBinding Handler, IReadOnlyList<int> Path)> GetMenuHandlers()
    {
        foreach (var item in Items.Where(item => item.Menu is not null))
        foreach (var menu in GetMenuHandlers(item, item.Menu!, Array.Empty<int>()))
            yield return menu;
    }

    private static IEnumerable<(ToolbarNode Item, MenuNode Node, MenuHandlerBinding Handler, IReadOnlyList<int> Path)> GetMenuHandlers(ToolbarNode toolbarItem, MenuNode node, IReadOnlyList<int> path)
    {
        foreach (var handler in node.Handlers)
            yield return (toolbarItem, node, handler, path);
        for (int index = 0; index < node.Children.Count; index++)
        {
            // Each child gets a new array, so paths already yielded are not changed by later
            // siblings.
            int[] childPath = path.Concat([index]).ToArray();
            foreach (var child in GetMenuHandlers(toolbarItem, node.Children[index], childPath))
                yield return child;
        }
    }
}

/// <summary>
/// Primary and overflow lists returned by the shared overflow layout, with its decision on showing
/// the overflow button.
/// </summary>
public sealed record ToolbarLayoutPartition(IReadOnlyList<ToolbarNode> PrimaryItems, IReadOnlyList<ToolbarNode> OverflowItems, bool ShowOverflowButton);

public static class ToolbarLayoutPartitioner
{
    /// <summary>
    /// Standard-density action widths per label position; Automatic uses the Below value.
    /// </summary>
    private const double BottomLabelActionWidth = 70;
    private const double BesideLabelActionWidth = 102;
    private const double HiddenLabelActionWidth = 42;

    /// <summary>
    /// Each candidate carries layout kind, visibility, overflow policy, priority and estimated
    /// width, built lazily as the shared layout enumerates them. Any overflow-button setting other
    /// than Always or Never maps to Automatic.
    /// </summary>
    public static ToolbarLayoutPartition Partition(ToolbarDocument document, double width, Func<ToolbarNode, double>? actionWidthProvider = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var candidates = document.Items.Select(item => new Telsaren.StdLib.ToolbarLayoutCandidate<ToolbarNode>(item, GetLayoutKind(item), item.Visible, GetOverflowPolicy(item), item.OverflowPriority, EstimateWidth(item, document.LabelPosition, actionWidthProvider, document.Density)));
        var layout = Telsaren.StdLib.ToolbarOverflowLayout.Partition(candidates, width, document.OverflowButtonVisibility switch
        {
            ToolbarDocumentOverflowButtonVisibility.Always => Telsaren.StdLib.ToolbarLayoutOverflowButtonMode.Always,
            ToolbarDocumentOverflowButtonVisibility.Never => Telsaren.StdLib.ToolbarLayoutOverflowButtonMode.Never,
            _ => Telsaren.StdLib.ToolbarLayoutOverflowButtonMode.Automatic,
        }, 48);
        return new ToolbarLayoutPartition(layout.PrimaryItems, layout.OverflowItems, layout.ShowOverflowButton);
    }

    public static bool UsesVerticalLabels(ToolbarDocumentLabelPosition labelPosition) => labelPosition is ToolbarDocumentLabelPosition.Automatic or ToolbarDocumentLabelPosition.Below;

    /// <summary>
    /// Arm order matters: separators and spaces never reach actionWidthProvider, but every other
    /// kind, labels and fields included, takes its value floored at 0. Otherwise a label of width 0
    /// or less is measured as 7 per character plus 8, clamped to 8–240, plus 4, so Save gives 36 +
    /// 4 = 40. Segmented buttons sum 7 per character plus 28 per segment, clamped to 32–600, plus
    /// 4. A split button adds 28, giving 98 at standard density with labels below.
    /// </summary>
    public static double EstimateWidth(ToolbarNode item, ToolbarDocumentLabelPosition labelPosition = ToolbarDocumentLabelPosition.Automatic, Func<ToolbarNode, double>? actionWidthProvider = null, ToolbarDocumentDensity density = ToolbarDocumentDensity.Standard) => item.Kind switch
    {
        ToolbarNodeKind.Separator => 12,
        ToolbarNodeKind.FixedSpace => Math.Max(0, item.Width),
        ToolbarNodeKind.FlexibleSpace => 0,
        _ when actionWidthProvider is not null => Math.Max(0, actionWidthProvider(item)),
        ToolbarNodeKind.Label => (item.Width > 0 ? item.Width : Math.Clamp(item.Text.Length * 7 + 8, 8, 240)) + 4,
        ToolbarNodeKind.SearchField => item.Width + 4,
        ToolbarNodeKind.SegmentedButton => Math.Clamp(Services.SegmentedButtonLayout.Parse(item.Segments).Sum(row => row.Text.Length * 7 + 28), 32, 600) + 4,
        ToolbarNodeKind.SplitButton => EstimateActionWidth(labelPosition, density) + 28,
        _ => EstimateActionWidth(labelPosition, density),
    };

    private static double EstimateActionWidth(ToolbarDocumentLabelPosition labelPosition, ToolbarDocumentDensity density)
    {
        // Compact density shrinks every label position by 9. Automatic and Bottom give 61 instead
        // of 70.
        if (density == ToolbarDocumentDensity.Compact)
            return labelPosition switch
            {
                ToolbarDocumentLabelPosition.Beside => 93,
                ToolbarDocumentLabelPosition.Hidden => 33,
                _ => 61,
            };
        return labelPosition switch
        {
            ToolbarDocumentLabelPosition.Below => BottomLabelActionWidth,
            ToolbarDocumentLabelPosition.Beside => BesideLabelActionWidth,
            ToolbarDocumentLabelPosition.Hidden => HiddenLabelActionWidth,
            _ => BottomLabelActionWidth,
        };
    }

    /// <summary>
    /// A separator is kept only after a non-separator, which drops leading ones and collapses runs;
    /// the loop below trims trailing ones, so [Sep, A, Sep, Sep, B, Sep] becomes [A, Sep, B].
    /// </summary>
    public static List<ToolbarNode> CleanSeparators(IEnumerable<ToolbarNode> source)
    {
        var output = new List<ToolbarNode>();
        foreach (var item in source)
            if (item.Kind != ToolbarNodeKind.Separator || (output.Count > 0 && output[^1].Kind != ToolbarNodeKind.Separator))
                output.Add(item);
        while (output.Count > 0 && output[^1].Kind == ToolbarNodeKind.Separator)
            output.RemoveAt(output.Count - 1);
        return output;
    }

    /// <summary>
    /// Segmented buttons, labels and search fields are extended items; every other kind not listed,
    /// including all four action kinds, is an action.
    /// </summary>
    private static Telsaren.StdLib.ToolbarLayoutItemKind GetLayoutKind(ToolbarNode item) => item.Kind switch
    {
        ToolbarNodeKind.SegmentedButton or ToolbarNodeKind.Label or ToolbarNodeKind.SearchField => Telsaren.StdLib.ToolbarLayoutItemKind.Extended,
        ToolbarNodeKind.Separator => Telsaren.StdLib.ToolbarLayoutItemKind.Separator,
        ToolbarNodeKind.FixedSpace => Telsaren.StdLib.ToolbarLayoutItemKind.FixedSpace,
        ToolbarNodeKind.FlexibleSpace => Telsaren.StdLib.ToolbarLayoutItemKind.FlexibleSpace,
        _ => Telsaren.StdLib.ToolbarLayoutItemKind.Action,
    };
    private static Telsaren.StdLib.ToolbarLayoutOverflowPolicy GetOverflowPolicy(ToolbarNode item) => item.Overflow switch
    {
        ToolbarDocumentItemOverflow.Always => Telsaren.StdLib.ToolbarLayoutOverflowPolicy.Always,
        ToolbarDocumentItemOverflow.Never => Telsaren.StdLib.ToolbarLayoutOverflowPolicy.Never,
        _ => Telsaren.StdLib.ToolbarLayoutOverflowPolicy.Automatic,
    };
}
