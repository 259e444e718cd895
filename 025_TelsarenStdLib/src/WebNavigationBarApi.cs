/*
 * Holds static descriptor tables for the Web navigation bar API: the bar's members, the members
 * for managing a list of child items, and the item type hierarchy of NavigationBarItem,
 * NavigationBarAction and NavigationBarSeparator. The child-management members are defined once
 * and spread into both the bar's member list and NavigationBarItem's, so bars and items expose the
 * same collection API and items can nest. The behaviour in each description string is not
 * implemented here; the entries only name members and give their types, parameters and
 * documentation text. Two string arrays list the allowed names for the placement and collapse mode
 * values.
 */
using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static class WebNavigationBarApi
{
    /// <summary>
    /// The order and spelling must match the NavigationBarCollapseMode values; Automatic is the
    /// default CollapseMode.
    /// </summary>
    /// <summary>
    /// The NavigationBarItemPlacement values: Automatic (the default) and Trailing, the value the
    /// Studio writes for an item placed at the end of the bar.
    /// </summary>
    public static readonly string[] ItemPlacements = { "Automatic", "Trailing" };

    public static readonly string[] CollapseModes =
    {
        "Automatic", "Compact", "CompactAndMedium", "Always", "Never"
    };
    /// <summary>
    /// Builds a parameter descriptor with only Name and Type set; the object initializer leaves
    /// every other ParameterDescriptor property untouched.
    /// </summary>
    private static ParameterDescriptor Parameter(string name, TypeSymbol type) => new() { Name = name, Type = type };

    /// <summary>
    /// Must stay declared above BarMembers and ItemTypes. Static initializers run in textual order,
    /// and both lists spread this one, so moving it below them would spread a null list and fail
    /// type initialization. Indices are zero-based; per the AddItemAt description, with ItemCount
    /// 3, AddItemAt(3, item) appends as the fourth entry while AddItemAt(0, item) inserts at the
    /// front.
    /// </summary>
    public static IReadOnlyList<WebApiMemberDescriptor> CollectionMembers { get; } = new[]
    {
        WebApiMemberDescriptor.Property("ItemCount", TypeSymbol.Integer,
            "The number of direct entries, including separators and hidden items.", isReadOnly: true),
        WebApiMemberDescriptor.Method("ItemAt", TypeSymbol.NavigationBarItem,
            new[] { Parameter("index", TypeSymbol.Integer) },
            "Returns a direct child at a zero-based index; an invalid index raises InvalidArgumentException."),
        WebApiMemberDescriptor.Method("AddItem", TypeSymbol.Void,
            new[] { Parameter("item", TypeSymbol.NavigationBarItem) },
            "Appends a detached subtree after validating the complete resulting graph."),
        WebApiMemberDescriptor.Method("AddItemAt", TypeSymbol.Void,
            new[] { Parameter("index", TypeSymbol.Integer), Parameter("item", TypeSymbol.NavigationBarItem) },
            "Inserts a detached subtree before index; ItemCount appends."),
        WebApiMemberDescriptor.Method("RemoveItem", TypeSymbol.Void,
            new[] { Parameter("item", TypeSymbol.NavigationBarItem) },
            "Detaches an exact direct child; Nothing and non-children are ignored."),
        WebApiMemberDescriptor.Method("RemoveItemAt", TypeSymbol.Void,
            new[] { Parameter("index", TypeSymbol.Integer) },
            "Detaches a direct child; an invalid index raises InvalidArgumentException."),
        WebApiMemberDescriptor.Method("RemoveAllItems", TypeSymbol.Void, Array.Empty<ParameterDescriptor>(),
            "Detaches all direct children, preserving each subtree."),
    };

    /// <summary>
    /// Uses a collection expression so the shared collection members are spliced in place. The list
    /// runs the constructor, brand and colour members first, then the seven collection members,
    /// then FindItem and FindItemByTag. FindItem ignores case, in line with NavigationBarItem.Name
    /// being unique within a bar ignoring case, so a name lookup yields at most one match while
    /// that rule holds. FindItemByTag searches in the same depth-first order but can meet several
    /// equal tags, returning the first.
    /// </summary>
    public static IReadOnlyList<WebApiMemberDescriptor> BarMembers { get; } =
    [
        WebApiMemberDescriptor.Method("Constructor", TypeSymbol.NavigationBar, Array.Empty<ParameterDescriptor>(),
            "Creates an empty Web navigation bar."),
        WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
            "The brand caption; empty hides the brand."),
        WebApiMemberDescriptor.Property("URL", TypeSymbol.String,
            "The brand's validated browser destination; empty renders plain text."),
        WebApiMemberDescriptor.Property("OpenInNewTab", TypeSymbol.Boolean,
            "Whether the brand link opens a new browser tab."),
        WebApiMemberDescriptor.Property("CollapseMode", TypeSymbol.NavigationBarCollapseMode,
            "The responsive presentation; defaults to Automatic."),
        WebApiMemberDescriptor.Property("Sticky", TypeSymbol.Boolean,
            "Whether a root-grid bar sticks within its page grid."),
        WebApiMemberDescriptor.Property("SelectedItem", TypeSymbol.NavigationBarItem,
            "The attached actionable item representing the current page, or Nothing."),
        WebApiMemberDescriptor.Property("BackgroundColour", TypeSymbol.Colour,
            "The surface colour; follows the theme until explicitly assigned."),
        WebApiMemberDescriptor.Property("TextColour", TypeSymbol.Colour,
            "The foreground colour; follows the theme until explicitly assigned."),
        WebApiMemberDescriptor.Property("HasBackgroundColour", TypeSymbol.Boolean,
            "Whether a background override is assigned.", isReadOnly: true),
        WebApiMemberDescriptor.Property("HasTextColour", TypeSymbol.Boolean,
            "Whether a foreground override is assigned.", isReadOnly: true),
        WebApiMemberDescriptor.Method("ResetColourOverrides", TypeSymbol.Void, Array.Empty<ParameterDescriptor>(),
            "Clears both explicit colour overrides and resumes following the theme."),
        .. CollectionMembers,
        WebApiMemberDescriptor.Method("FindItem", TypeSymbol.NavigationBarItem,
            new[] { Parameter("name", TypeSymbol.String) },
            "Finds the first matching name depth-first, ignoring case, or Nothing."),
        WebApiMemberDescriptor.Method("FindItemByTag", TypeSymbol.NavigationBarItem,
            new[] { Parameter("tag", TypeSymbol.Object) },
            "Finds the first matching Tag depth-first using normal value equality, or Nothing."),
    ];

    /// <summary>
    /// Each descriptor names a type and its base. NavigationBarItem derives from Object, while
    /// NavigationBarAction and NavigationBarSeparator derive from NavigationBarItem and list only
    /// their own additions. The two NavigationBarItem constructors are overloads told apart by
    /// their parameter lists, one empty and one taking text. Only the action declares an event,
    /// Pressed; the separator adds nothing but a constructor. The third constructor argument is
    /// false for all three types.
    /// </summary>
    public static IReadOnlyList<WebControlApiDescriptor> ItemTypes { get; } = new[]
    {
        new WebControlApiDescriptor("NavigationBarItem", "Object", false,
        [
            WebApiMemberDescriptor.Method("Constructor", TypeSymbol.NavigationBarItem, Array.Empty<ParameterDescriptor>(),
                "Creates an empty detached item."),
            WebApiMemberDescriptor.Method("Constructor", TypeSymbol.NavigationBarItem,
                new[] { Parameter("text", TypeSymbol.String) }, "Creates a detached item with a caption."),
            WebApiMemberDescriptor.Property("Name", TypeSymbol.String,
                "An optional Telsaren identifier, unique within its bar ignoring case."),
            WebApiMemberDescriptor.Property("Text", TypeSymbol.String,
                "The item caption, up to 1024 UTF-16 code units."),
            WebApiMemberDescriptor.Property("URL", TypeSymbol.String,
                "A validated browser destination. Mutually exclusive with WebPage."),
            WebApiMemberDescriptor.Property("WebPage", TypeSymbol.String,
                "The qualified WebPage class name opened in this session. Empty clears the destination; mutually exclusive with URL and children."),
            WebApiMemberDescriptor.Property("Symbol", TypeSymbol.SystemSymbol,
                "The trusted system symbol; defaults to None."),
            WebApiMemberDescriptor.Property("OpenInNewTab", TypeSymbol.Boolean,
                "Whether a URL opens a new browser tab."),
            WebApiMemberDescriptor.Property("Enabled", TypeSymbol.Boolean,
                "Whether this item and its descendants accept interaction."),
            WebApiMemberDescriptor.Property("Visible", TypeSymbol.Boolean,
                "Whether this item and its descendants are shown."),
            WebApiMemberDescriptor.Property("AccessibleName", TypeSymbol.String,
                "The accessible caption when visible text is insufficient."),
            WebApiMemberDescriptor.Property("Tag", TypeSymbol.Object,
                "Server-only application data."),
            WebApiMemberDescriptor.Property("Parent", TypeSymbol.Object,
                "The immediate parent, or Nothing when detached.", isReadOnly: true),
            WebApiMemberDescriptor.Property("Owner", TypeSymbol.NavigationBar,
                "The containing bar, or Nothing for a detached subtree.", isReadOnly: true),
            WebApiMemberDescriptor.Property("Index", TypeSymbol.Integer,
                "The direct zero-based index, or -1 when detached.", isReadOnly: true),
            WebApiMemberDescriptor.Property("IsSeparator", TypeSymbol.Boolean,
                "Whether this entry is a noninteractive separator.", isReadOnly: true),
            .. CollectionMembers,
        ]),

        new WebControlApiDescriptor("NavigationBarAction", "NavigationBarItem", false, new[]
        {
            WebApiMemberDescriptor.Method("Constructor", TypeSymbol.NavigationBarAction, Array.Empty<ParameterDescriptor>(),
                "Creates a detached navigation command."),
            WebApiMemberDescriptor.Method("Constructor", TypeSymbol.NavigationBarAction,
                new[] { Parameter("text", TypeSymbol.String) },
                "Creates a detached navigation command with a caption."),
            WebApiMemberDescriptor.Event("Pressed", Array.Empty<ParameterDescriptor>(),
                "Runs the command when this enabled, visible action is activated."),
        }),

        new WebControlApiDescriptor("NavigationBarSeparator", "NavigationBarItem", false, new[]
        {
            WebApiMemberDescriptor.Method("Constructor", TypeSymbol.NavigationBarSeparator, Array.Empty<ParameterDescriptor>(),
                "Creates a detached noninteractive separator."),
        }),
    };
}
