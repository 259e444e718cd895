/*
 * Registers compiler metadata for the toolbar item types, the Toolbar container and the built-in
 * interfaces into a BuiltInTypeRegistry. Each static method takes the registry and calls
 * RegisterMethod, RegisterProperty, RegisterEvent or RegisterInterface. Each call names the owning
 * type by string and gives a TypeSymbol for the result or property plus a doc string. Constructors
 * are recorded as methods named Constructor, so overloads of one type differ only in their
 * parameter lists. The methods share no state beyond the registry passed in.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Populates a <see cref="BuiltInTypeRegistry"/> with the metadata for every built-in type.
/// </summary>
public static partial class StdLibMetadata
{
    static void RegisterToolbarSplitButtonMembers(BuiltInTypeRegistry r)
    {
        // Both overloads are registered under the same name Constructor; only the parameter list
        // tells them apart, empty here and a single String text parameter on the next line.
        r.RegisterMethod("ToolbarSplitButton", "Constructor", [], TypeSymbol.ToolbarSplitButton, doc: "Creates an empty toolbar split button.");
        r.RegisterMethod("ToolbarSplitButton", "Constructor", [Param("text", TypeSymbol.String)], TypeSymbol.ToolbarSplitButton, doc: "Creates a toolbar split button with the specified text.");
        r.RegisterProperty("ToolbarSplitButton", "Menu", TypeSymbol.Menu, settable: true, doc: "The Menu opened by the split button's arrow. Set to Nothing to clear.");
        r.RegisterProperty("ToolbarSplitButton", "Width", TypeSymbol.Double, settable: true, doc: "The button's minimum width in logical pixels; 0 sizes it to its content.");
        // Unlike the other RegisterEvent calls in this file, this one passes null explicitly as
        // the fourth argument.
        r.RegisterEvent("ToolbarSplitButton", "Pressed", [], null, doc: "Fired when the primary portion of the split button is pressed.");
    }

    static void RegisterToolbarSeparatorMembers(BuiltInTypeRegistry r)
    {
        // The separator gets only a parameterless constructor, with no properties or events.
        r.RegisterMethod("ToolbarSeparator", "Constructor", [], TypeSymbol.ToolbarSeparator, doc: "Creates a toolbar separator.");
    }

    static void RegisterToolbarFixedSpaceMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("ToolbarFixedSpace", "Constructor", [], TypeSymbol.ToolbarFixedSpace, doc: "Creates a fixed-width toolbar spacer.");
        // The fixed spacer has a settable Width, while the flexible spacer below is registered
        // with no Width at all.
        r.RegisterProperty("ToolbarFixedSpace", "Width", TypeSymbol.Double, settable: true, doc: "The non-negative width of the toolbar spacer in logical pixels.");
    }

    static void RegisterToolbarFlexibleSpaceMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("ToolbarFlexibleSpace", "Constructor", [], TypeSymbol.ToolbarFlexibleSpace, doc: "Creates a flexible toolbar spacer that consumes available width.");
    }

    static void RegisterToolbarContentMembers(BuiltInTypeRegistry r)
    {
        // The segmented button's members other than the overflow pair come from
        // SegmentedButtonApi.RegisterMetadata, called with its type name and the string
        // ToolbarItem; the loop below skips its constructors and Width.
        SegmentedButtonApi.RegisterMetadata(r, "ToolbarSegmentedButton", "ToolbarItem");
        // ToolbarLabel and ToolbarSearchField each get Overflow, OverflowPriority, two
        // constructors and Width from the loop. ToolbarSegmentedButton gets only Overflow and
        // OverflowPriority.
        var contentItems = new[] { TypeSymbol.ToolbarSegmentedButton, TypeSymbol.ToolbarLabel, TypeSymbol.ToolbarSearchField };
        foreach (var item in contentItems)
        {
            // The Studio's generated toolbar code sets Overflow and OverflowPriority on content
            // items as on action items, so they are settable like the rest of this file.
            r.RegisterProperty(item.Name, "Overflow", TypeSymbol.ToolbarItemOverflow, settable: true,
                doc: "Automatic, Always, or Never overflow. The entire item moves together.");
            r.RegisterProperty(item.Name, "OverflowPriority", TypeSymbol.Integer, settable: true,
                doc: "Higher priorities remain inline longer.");
            // ReferenceEquals checks identity, which matches here because the array holds the same
            // static TypeSymbol instances it is compared against.
            if (!ReferenceEquals(item, TypeSymbol.ToolbarSegmentedButton))
            {
                // Each constructor's result type is the loop's item, so ToolbarLabel's constructor
                // yields ToolbarLabel and the search field's yields ToolbarSearchField.
                r.RegisterMethod(item.Name, "Constructor", [], item, doc: "Creates a toolbar item.");
                r.RegisterMethod(item.Name, "Constructor", [Param("text", TypeSymbol.String)], item, doc: "Creates a toolbar item with initial text.");
                // The doc text is picked per type: the label gets the content-sized, 240-capped
                // description, and any other item here, which is only the search field, gets the
                // 96 to 600 range.
                r.RegisterProperty(item.Name, "Width", TypeSymbol.Double, settable: true,
                    doc: ReferenceEquals(item, TypeSymbol.ToolbarLabel)
                        ? "Width in logical pixels; 0 sizes to content, capped at 240 with ellipsis."
                        : "Width in logical pixels, from 96 to 600. Defaults to 200.");
            }
        }

        // From here on every member uses the literal name ToolbarSearchField, so none of it
        // applies to the label or segmented button.
        r.RegisterProperty("ToolbarSearchField", "PlaceholderText", TypeSymbol.String, settable: true,
            doc: "Prompt displayed when the query is empty. Defaults to Search.");
        r.RegisterProperty("ToolbarSearchField", "ReadOnly", TypeSymbol.Boolean, settable: true,
            doc: "Prevents user editing and clearing. Programmatic edits remain available.");
        r.RegisterProperty("ToolbarSearchField", "HasClearButton", TypeSymbol.Boolean, settable: true,
            doc: "Whether to show the clear affordance for nonempty editable text. Defaults to True.");
        // All three Integer properties come from one call. The doc conditional gives
        // MaximumCharactersAllowed its own text, and SelectionStart and SelectionLength share the
        // clamping text.
        foreach (var name in new[] { "MaximumCharactersAllowed", "SelectionStart", "SelectionLength" })
            r.RegisterProperty("ToolbarSearchField", name, TypeSymbol.Integer, settable: true,
                doc: name == "MaximumCharactersAllowed" ? "Maximum query length; 0 means unlimited." : "Zero-based text selection, clamped to the current query.");
        r.RegisterProperty("ToolbarSearchField", "SelectedText", TypeSymbol.String, settable: true,
            doc: "Gets or replaces selected text, respecting MaximumCharactersAllowed.");
        // Clear's doc separates it from the Cleared event: it may fire TextChanged but not
        // Cleared.
        r.RegisterMethod("ToolbarSearchField", "Clear", [], TypeSymbol.Void,
            doc: "Clears the query, firing TextChanged for an effective change, without Cleared.");
        // All three events take no parameters. The nested conditional falls through to the Cleared
        // text for any name other than TextChanged or Pressed, so a name added to this array gets
        // that text unless the conditional is extended.
        foreach (var name in new[] { "TextChanged", "Pressed", "Cleared" })
            r.RegisterEvent("ToolbarSearchField", name, [],
                doc: name == "TextChanged" ? "Fired once when the query changes, including programmatic edits." :
                     name == "Pressed" ? "Fired on Enter, including in read-only mode." :
                     "Fired after TextChanged when the user presses the clear affordance.");
    }

    static void RegisterToolbarMembers(BuiltInTypeRegistry r)
    {
        // The Toolbar container gets one parameterless constructor, with no text overload unlike
        // the content items.
        r.RegisterMethod("Toolbar", "Constructor", [], TypeSymbol.Toolbar, doc: "Creates an empty toolbar.");
        r.RegisterProperty("Toolbar", "Visible", TypeSymbol.Boolean, settable: true, doc: "Whether the toolbar is visible.");
        r.RegisterProperty("Toolbar", "ItemCount", TypeSymbol.Integer, settable: true, doc: "Read-only. The number of items in the toolbar.");
        r.RegisterProperty("Toolbar", "Density", TypeSymbol.ToolbarDensity, settable: true,
            doc: "Primary row sizing. Defaults to Standard; Compact fits more actions without changing label placement.");
        r.RegisterProperty("Toolbar", "LabelPosition", TypeSymbol.ToolbarLabelPosition, settable: true,
            doc: "The position used for actionable item labels.");
        r.RegisterProperty("Toolbar", "OverflowButtonVisibility", TypeSymbol.ToolbarOverflowButtonVisibility, settable: true,
            doc: "Controls when the overflow button is shown.");
        // Item parameters here, and the FindItem, FindItemByTag and ItemAt results, are typed as
        // ToolbarItem rather than a specific item type.
        r.RegisterMethod("Toolbar", "AddItem", [Param("item", TypeSymbol.ToolbarItem)], TypeSymbol.Void,
            doc: "Appends an item to the toolbar.");
        r.RegisterMethod("Toolbar", "AddItemAt", [Param("index", TypeSymbol.Integer), Param("item", TypeSymbol.ToolbarItem)], TypeSymbol.Void,
            doc: "Inserts an item at the specified zero-based index.");
        r.RegisterMethod("Toolbar", "FindItem", [Param("name", TypeSymbol.String)], TypeSymbol.ToolbarItem,
            doc: "Finds an item by name, ignoring case, or returns Nothing.");
        r.RegisterMethod("Toolbar", "FindItemByTag", [Param("tag", TypeSymbol.Object)], TypeSymbol.ToolbarItem,
            doc: "Returns the first toolbar item with an equal tag, or Nothing for a missing or Nothing tag.");
        r.RegisterMethod("Toolbar", "ItemAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.ToolbarItem,
            doc: "Returns the item at the specified zero-based index.");
        r.RegisterMethod("Toolbar", "RemoveItem", [Param("item", TypeSymbol.ToolbarItem)], TypeSymbol.Void,
            doc: "Removes the specified item from the toolbar.");
        r.RegisterMethod("Toolbar", "RemoveItemAt", [Param("index", TypeSymbol.Integer)], TypeSymbol.Void,
            doc: "Removes the item at the specified zero-based index.");
        r.RegisterMethod("Toolbar", "RemoveAllItems", [], TypeSymbol.Void,
            doc: "Removes every item from the toolbar.");
        r.RegisterMethod("Toolbar", "Clone", [], TypeSymbol.Toolbar,
            doc: "Creates an independent copy of the toolbar and its items.");
        // Both toolbar events are registered with an empty parameter list.
        r.RegisterEvent("Toolbar", "Opening", [], doc: "Fired before the toolbar's owning window is first shown.");
        r.RegisterEvent("Toolbar", "OverflowOpening", [], doc: "Fired immediately before the toolbar overflow menu opens.");
    }

    /// <summary>Populates the interface registry.</summary>
    static void RegisterBuiltInInterfaces(BuiltInTypeRegistry r)
    {
        // Comparable interface
        r.RegisterMethod(
            "Comparable", "CompareTo",
            [Param("other", TypeSymbol.Object)],
            TypeSymbol.Integer,
            doc: "Compares this object with another. Returns negative, zero, or positive.");

        // Iterable interface
        r.RegisterMethod(
            "Iterable", "GetIterator",
            [],
            TypeSymbol.Iterator,
            doc: "Returns an iterator for this collection.");

        // Interface implementations
        r.RegisterInterface("Integer", "Comparable");
        // These value types are tied to Comparable by name alone; its one member, CompareTo, is
        // registered above with an Object parameter and an Integer result.
        r.RegisterInterface("Double", "Comparable");
        r.RegisterInterface("Decimal", "Comparable");
        r.RegisterInterface("String", "Comparable");
        r.RegisterInterface("Currency", "Comparable");
        r.RegisterInterface("Duration", "Comparable");

        // Array, Dictionary, HashSet and String are registered as Iterable, whose GetIterator
        // method returns an Iterator.
        r.RegisterInterface("Array", "Iterable");
        r.RegisterInterface("Dictionary", "Iterable");
        r.RegisterInterface("HashSet", "Iterable");
        // String appears under both Comparable and Iterable, so it ends up with two interface
        // registrations.
        r.RegisterInterface("String", "Iterable");

        // Database implementations
        r.RegisterInterface("SQLiteDatabase", "Database");
        // The database types are tied to Database by name; this method registers no members on
        // Database itself.
        r.RegisterInterface("MySQLDatabase", "Database");
        r.RegisterInterface("PostgreSQLDatabase", "Database");
        r.RegisterInterface("SQLServerDatabase", "Database");
        r.RegisterInterface("ODBCDatabase", "Database");
    }
}
