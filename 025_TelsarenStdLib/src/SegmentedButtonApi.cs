/*
 * Declares the scripting surface of the segmented button control as a list of member descriptors,
 * derives deprecated copies for older row-based names, and feeds the combined list into a type
 * registry. Canonical members are defined once. Each legacy alias is cloned from its canonical
 * descriptor, so both names share type, parameters and description and differ only in name and
 * deprecation notice. NamesFor lets other code find every name that resolves to one canonical
 * member. RegisterMetadata must be called with a registry to make the members visible under the
 * chosen class name.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static class SegmentedButtonApi
{
    /// <summary>
    /// This is the single source of the member definitions. Static initializers run in textual
    /// order, so this list must stay above LegacyAliases and Members, which read it while they are
    /// being built; moved below them, it would still be null at that point.
    /// </summary>
    private static IReadOnlyList<WebApiMemberDescriptor> CanonicalMembers { get; } = [
        WebApiMemberDescriptor.Property("AllowEmptySelection", TypeSymbol.Boolean, "Whether the group may have no selected enabled segment. Defaults to False."),
        WebApiMemberDescriptor.Property("EqualSegmentWidths", TypeSymbol.Boolean, "Whether segments share the available width equally. Defaults to True."),
        WebApiMemberDescriptor.Property("SegmentCount", TypeSymbol.Integer, "The number of segments.", true),
        WebApiMemberDescriptor.Property("SelectedSegmentIndex", TypeSymbol.Integer, "The selected index in Single mode, or -1 when empty. Invalid in Multiple mode."),
        WebApiMemberDescriptor.Property("SelectedSegmentIndexes", TypeSymbol.ArrayOf(TypeSymbol.Integer), "A detached typed snapshot of the selected indexes, in segment order.", true),
        WebApiMemberDescriptor.Property("SelectedSegmentText", TypeSymbol.String, "The selected caption in Single mode, or an empty string. Invalid in Multiple mode.", true),
        WebApiMemberDescriptor.Property("SelectionMode", TypeSymbol.SelectionMode, "Single (default) or Multiple selection."),
        WebApiMemberDescriptor.Method("Constructor", TypeSymbol.SegmentedButton, [], "Creates an empty segmented group."),
        WebApiMemberDescriptor.Method("AddSegment", TypeSymbol.Void, [new() { Name = "text", Type = TypeSymbol.String }], "Appends an enabled segment."),
        WebApiMemberDescriptor.Method("AddSegmentAt", TypeSymbol.Void, [new() { Name = "index", Type = TypeSymbol.Integer }, new() { Name = "text", Type = TypeSymbol.String }], "Inserts a segment at a zero-based index."),
        WebApiMemberDescriptor.Method("MoveSegment", TypeSymbol.Void, [new() { Name = "fromIndex", Type = TypeSymbol.Integer }, new() { Name = "toIndex", Type = TypeSymbol.Integer }], "Moves a segment, preserving its data and selection."),
        WebApiMemberDescriptor.Method("RemoveAllSegments", TypeSymbol.Void, [], "Removes all segments."),
        WebApiMemberDescriptor.Method("RemoveSegment", TypeSymbol.Void, [new() { Name = "index", Type = TypeSymbol.Integer }], "Removes the segment at an index."),
        WebApiMemberDescriptor.Method("SegmentEnabled", TypeSymbol.Boolean, [new() { Name = "index", Type = TypeSymbol.Integer }], "Returns whether the segment accepts selection."),
        WebApiMemberDescriptor.Method("SegmentIconAt", TypeSymbol.Picture, [new() { Name = "index", Type = TypeSymbol.Integer }], "Returns the segment image, or Nothing."),
        WebApiMemberDescriptor.Method("SegmentSelected", TypeSymbol.Boolean, [new() { Name = "index", Type = TypeSymbol.Integer }], "Returns whether the segment is selected."),
        WebApiMemberDescriptor.Method("SegmentSymbolAt", TypeSymbol.SystemSymbol, [new() { Name = "index", Type = TypeSymbol.Integer }], "Returns the segment symbol."),
        WebApiMemberDescriptor.Method("SegmentTagAt", TypeSymbol.Object, [new() { Name = "index", Type = TypeSymbol.Integer }], "Returns application data associated with the segment."),
        WebApiMemberDescriptor.Method("SegmentTextAt", TypeSymbol.String, [new() { Name = "index", Type = TypeSymbol.Integer }], "Returns the segment caption."),
        WebApiMemberDescriptor.Method("SetSegmentEnabled", TypeSymbol.Void, [new() { Name = "index", Type = TypeSymbol.Integer }, new() { Name = "enabled", Type = TypeSymbol.Boolean }], "Enables or disables a segment. Disabling a selected segment clears its selection."),
        WebApiMemberDescriptor.Method("SetSegmentIcon", TypeSymbol.Void, [new() { Name = "index", Type = TypeSymbol.Integer }, new() { Name = "icon", Type = TypeSymbol.Picture }], "Assigns a Picture icon and clears the symbol. Nothing clears only the icon."),
        WebApiMemberDescriptor.Method("SetSegmentSelected", TypeSymbol.Void, [new() { Name = "index", Type = TypeSymbol.Integer }, new() { Name = "selected", Type = TypeSymbol.Boolean }], "Changes selection in either mode. Rejects disabled segments and forbidden empty selections."),
        WebApiMemberDescriptor.Method("SetSegmentSymbol", TypeSymbol.Void, [new() { Name = "index", Type = TypeSymbol.Integer }, new() { Name = "symbol", Type = TypeSymbol.SystemSymbol }], "Assigns an optional system symbol. A non-None symbol clears the image."),
        WebApiMemberDescriptor.Method("SetSegmentTag", TypeSymbol.Void, [new() { Name = "index", Type = TypeSymbol.Integer }, new() { Name = "tag", Type = TypeSymbol.Object }], "Associates application data with the segment."),
        WebApiMemberDescriptor.Method("SetSegmentText", TypeSymbol.Void, [new() { Name = "index", Type = TypeSymbol.Integer }, new() { Name = "text", Type = TypeSymbol.String }], "Changes a caption without changing item identity."),
        WebApiMemberDescriptor.Event("SelectionChanged", [], "Fired once per effective change of selected item identities, including programmatic changes. No-op assignments do not fire.")
    ];

    /// <summary>
    /// Maps each old row-based name to its segment-based replacement. Every value must match
    /// exactly one canonical member name, because Members looks it up with Single, and a missing or
    /// repeated match throws during type initialization. Members such as SegmentIconAt,
    /// SetSegmentIcon, SelectionMode, Constructor and SelectionChanged have no alias.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LegacyAliases { get; } = new Dictionary<string, string>
    {
        ["AddRow"] = "AddSegment", ["AddRowAt"] = "AddSegmentAt", ["MoveRow"] = "MoveSegment", ["RemoveAllRows"] = "RemoveAllSegments",
        ["RemoveRow"] = "RemoveSegment", ["RowCount"] = "SegmentCount", ["RowEnabled"] = "SegmentEnabled", ["RowSelected"] = "SegmentSelected",
        ["RowSymbolAt"] = "SegmentSymbolAt", ["RowTagAt"] = "SegmentTagAt", ["RowTextAt"] = "SegmentTextAt", ["SelectedRowIndex"] = "SelectedSegmentIndex",
        ["SelectedRowIndexes"] = "SelectedSegmentIndexes", ["SelectedRowText"] = "SelectedSegmentText", ["SetRowEnabled"] = "SetSegmentEnabled",
        ["SetRowSelected"] = "SetSegmentSelected", ["SetRowSymbol"] = "SetSegmentSymbol", ["SetRowTag"] = "SetSegmentTag", ["SetRowText"] = "SetSegmentText"
    }.AsReadOnly();

    /// <summary>
    /// Holds the canonical descriptors first, then one deprecated copy per alias made with a record
    /// with-expression. An alias such as RowCount therefore keeps the type, read-only flag and
    /// description of SegmentCount and adds a notice naming SegmentCount as the replacement.
    /// </summary>
    public static IReadOnlyList<WebApiMemberDescriptor> Members { get; } = [
        .. CanonicalMembers,
        .. LegacyAliases.Select(alias => CanonicalMembers.Single(member => member.Name == alias.Value) with
        {
            Name = alias.Key,
            Deprecation = new DeprecationInfo($"Use {alias.Value} instead.")
        })];

    /// <summary>
    /// Lazily yields the canonical name followed by every alias key whose value equals it. For
    /// example, SegmentCount gives SegmentCount then RowCount, while SegmentIconAt gives only
    /// itself. The input is not checked against the member list, so an unknown name is still
    /// returned once.
    /// </summary>
    internal static IEnumerable<string> NamesFor(string canonicalName)
    {
        yield return canonicalName;
        foreach (var alias in LegacyAliases)
            if (alias.Value == canonicalName)
                yield return alias.Key;
    }

    /// <summary>
    /// Makes sure the class entry exists, links it to its base type, then registers every entry of
    /// Members, aliases included, under className.
    /// </summary>
    internal static void RegisterMetadata(BuiltInTypeRegistry registry, string className = "SegmentedButton", string baseName = "Control")
    {
        registry.EnsureType(className);
        registry.SetTypeBaseName(className, baseName);
        foreach (var member in Members)
        {
            // Descriptor kinds other than property, method and event match no case and are
            // skipped.
            switch (member.Kind)
            {
                case WebApiMemberKind.Property:
                    registry.RegisterProperty(className, member.Name, member.Type, member.IsReadonly, false, member.Description, member.Deprecation);
                    break;
                case WebApiMemberKind.Method:
                    // The constructor descriptor is declared as returning SegmentedButton. Its
                    // return type is replaced with the type named by className, so registering
                    // under another class name makes the constructor return that class.
                    registry.RegisterMethod(className, member.Name, member.Parameters.ToList(),
                        member.Name == "Constructor" ? TypeSymbol.FromBuiltInName(className) : member.Type, false, member.Description, deprecation: member.Deprecation);
                    break;
                case WebApiMemberKind.Event:
                    // Events are registered with an empty parameter list, which matches
                    // SelectionChanged, whose descriptor declares no parameters.
                    registry.RegisterEvent(className, member.Name, [], null!, member.Description, member.Deprecation);
                    break;
            }
        }
    }
}
