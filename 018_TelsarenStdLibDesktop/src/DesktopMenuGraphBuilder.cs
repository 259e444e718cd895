/*
 * Turns the MenuBar, Menu and MenuItem state held on Telsaren instances into a tree of
 * DesktopMenuNode values, wrapped in a DesktopMenuGraph. Build walks one menu bar.
 * BuildMergedMacGraph walks a window menu bar and pairs each item, level by level, with at most
 * one counterpart from an application menu bar. Display values come from the primary instance,
 * while handler flags and child matching also look at the counterpart. Pairing is greedy in
 * primary order and tries name, then text, then a class-and-shape signature. Items without
 * MenuItem state are dropped from the tree.
 */
using System.Collections.Generic;
using System.Linq;

using System;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal static class DesktopMenuGraphBuilder
{
    internal static DesktopMenuGraph Build(TelsarenInstance menuBarInstance)
    {
        // A null state means the instance carries no MenuBar state, so this throws rather than
        // returning an empty graph.
        var menuBarState = MenuBarMethods.GetState(menuBarInstance)
            ?? throw new InvalidOperationException("Cannot build a menu graph without MenuBar state.");

        var roots = new List<DesktopMenuNode>(menuBarState.Menus.Count);
        foreach (var menu in menuBarState.Menus)
        {
            var node = BuildNode(menu);
            // Menus without MenuItem state come back null and are skipped, so roots can be shorter
            // than Menus.
            if (node != null)
            {
                roots.Add(node);
            }
        }

        // The third argument is null because a single-bar graph has no secondary menu bar.
        return new DesktopMenuGraph(menuBarInstance, roots, null);
    }

    internal static DesktopMenuGraph BuildMergedMacGraph(TelsarenInstance windowMenuBarInstance, TelsarenInstance appMenuBarInstance)
    {
        if (ReferenceEquals(windowMenuBarInstance, appMenuBarInstance))
        {
            return Build(windowMenuBarInstance);
        }

        var windowState = MenuBarMethods.GetState(windowMenuBarInstance)
            ?? throw new InvalidOperationException("Cannot build a merged menu graph without window MenuBar state.");
        var appState = MenuBarMethods.GetState(appMenuBarInstance)
            ?? throw new InvalidOperationException("Cannot build a merged menu graph without application MenuBar state.");

        var roots = new List<DesktopMenuNode>(windowState.Menus.Count);
        // Only window menus become roots, and application menus that match no window menu are left
        // out of the graph.
        foreach (var match in MatchMenuItems(windowState.Menus, appState.Menus))
        {
            var primaryMenu = match.Primary;
            var secondaryMenu = match.Secondary;
            var node = BuildNode(primaryMenu, secondaryMenu);
            if (node != null)
            {
                roots.Add(node);
            }
        }

        return new DesktopMenuGraph(windowMenuBarInstance, roots, appMenuBarInstance);
    }

    internal static DesktopMenuNode BuildNodeSnapshot(TelsarenInstance itemInstance)
    {
        // BuildNode returns null when the item has no MenuItem state, and this wrapper turns that
        // into an exception.
        return BuildNode(itemInstance)
            ?? throw new InvalidOperationException("Cannot build a menu node without MenuItem state.");
    }

    internal static DesktopMenuNode BuildMergedNodeSnapshot(TelsarenInstance itemInstance, TelsarenInstance secondaryItemInstance)
    {
        return BuildNode(itemInstance, secondaryItemInstance)
            ?? throw new InvalidOperationException("Cannot build a merged menu node without MenuItem state.");
    }

    /// <summary>
    /// The node kind is chosen in order: Separator by exact class name, then Menu if Menu state
    /// exists, otherwise Item. Recursion follows Menu children, and the secondary instance never
    /// supplies display values.
    /// </summary>
    private static DesktopMenuNode? BuildNode(TelsarenInstance itemInstance, TelsarenInstance? secondaryItemInstance = null)
    {
        if (MenuItemMethods.GetState(itemInstance) is not { } state)
        {
            return null;
        }

        // This check runs before the Menu check, so separators always get symbol 0, no icon and no
        // children, whatever their state holds.
        if (itemInstance.Class.Name == "MenuSeparator")
        {
            return new DesktopMenuNode(
                DesktopMenuNodeKind.Separator,
                itemInstance,
                secondaryItemInstance,
                state.Name,
                state.Text,
                state.Enabled,
                state.Visible,
                state.Checked,
                state.Shortcut,
                state.Role,
                0,
                null,
                state.StandardAction,
                HasHandlers(itemInstance, secondaryItemInstance, "MenuOpening"),
                HasHandlers(itemInstance, secondaryItemInstance, "Pressed"),
                Array.Empty<DesktopMenuNode>());
        }

        if (MenuMethods.GetState(itemInstance) is { } menuState)
        {
            var children = new List<DesktopMenuNode>(menuState.Items.Count);
            // Secondary children are read only when the counterpart is itself a menu; otherwise
            // the list is null and every child is paired with null.
            var secondaryChildren = secondaryItemInstance == null
                ? null
                : MenuMethods.GetState(secondaryItemInstance)?.Items;
            // Secondary children that no primary child claims are not visited and never appear in
            // the tree.
            foreach (var match in MatchMenuItems(menuState.Items, secondaryChildren))
            {
                var primaryChild = match.Primary;
                var secondaryChild = match.Secondary;
                var child = BuildNode(primaryChild, secondaryChild);
                if (child != null)
                {
                    children.Add(child);
                }
            }

            return new DesktopMenuNode(
                DesktopMenuNodeKind.Menu,
                itemInstance,
                secondaryItemInstance,
                state.Name,
                state.Text,
                state.Enabled,
                state.Visible,
                state.Checked,
                state.Shortcut,
                state.Role,
                state.Symbol,
                state.Icon,
                state.StandardAction,
                HasHandlers(itemInstance, secondaryItemInstance, "MenuOpening"),
                HasHandlers(itemInstance, secondaryItemInstance, "Pressed"),
                children);
        }

        return new DesktopMenuNode(
            DesktopMenuNodeKind.Item,
            itemInstance,
            secondaryItemInstance,
            state.Name,
            state.Text,
            state.Enabled,
            state.Visible,
            state.Checked,
            state.Shortcut,
            state.Role,
            state.Symbol,
            state.Icon,
            state.StandardAction,
            HasHandlers(itemInstance, secondaryItemInstance, "MenuOpening"),
            HasHandlers(itemInstance, secondaryItemInstance, "Pressed"),
            Array.Empty<DesktopMenuNode>());
    }

    private static bool HasHandlers(TelsarenInstance itemInstance, TelsarenInstance? secondaryItemInstance, string eventName)
    {
        // The second lookup only runs when the first finds none, so a handler on either instance
        // marks the node.
        return ControlMethods.HasEventHandlers(itemInstance, eventName)
            || (secondaryItemInstance != null && ControlMethods.HasEventHandlers(secondaryItemInstance, eventName));
    }

    private static List<(TelsarenInstance Primary, TelsarenInstance? Secondary)> MatchMenuItems(
        IReadOnlyList<TelsarenInstance> primaryItems,
        IReadOnlyList<TelsarenInstance>? secondaryItems)
    {
        var pairs = new List<(TelsarenInstance Primary, TelsarenInstance? Secondary)>(primaryItems.Count);
        // With nothing to match against, each primary item is paired with null and the original
        // order is kept.
        if (secondaryItems == null || secondaryItems.Count == 0)
        {
            foreach (var item in primaryItems)
            {
                pairs.Add((item, null));
            }

            return pairs;
        }

        // usedSecondary lets each secondary item be claimed at most once. Primary A (no name, text
        // "Open") runs first and claims secondary X (name "Open", text "Open") in the text pass,
        // so a later primary B named "open" finds X used and gets null.
        var usedSecondary = new bool[secondaryItems.Count];
        foreach (var primaryItem in primaryItems)
        {
            var matchedIndex = FindMatchingMenuItemIndex(primaryItem, secondaryItems, usedSecondary);
            if (matchedIndex >= 0)
            {
                usedSecondary[matchedIndex] = true;
                pairs.Add((primaryItem, secondaryItems[matchedIndex]));
            }
            else
            {
                pairs.Add((primaryItem, null));
            }
        }

        return pairs;
    }

    private static int FindMatchingMenuItemIndex(
        TelsarenInstance primaryItem,
        IReadOnlyList<TelsarenInstance> secondaryItems,
        bool[] usedSecondary)
    {
        // A primary item without MenuItem state never gets a counterpart.
        if (MenuItemMethods.GetState(primaryItem) is not { } primaryState)
        {
            return -1;
        }

        var primaryName = primaryState.Name;
        // The first pass compares names ignoring case, so "File" pairs with "file". Blank or
        // whitespace names skip this pass.
        if (!string.IsNullOrWhiteSpace(primaryName))
        {
            for (var i = 0; i < secondaryItems.Count; i++)
            {
                if (usedSecondary[i] || !MenuItemsShareSignature(primaryItem, secondaryItems[i]))
                {
                    continue;
                }

                if (MenuItemMethods.GetState(secondaryItems[i]) is { } secondaryState &&
                    primaryName.Equals(secondaryState.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        // The second pass compares text exactly, so "Open" does not pair with "open".
        if (!string.IsNullOrWhiteSpace(primaryState.Text))
        {
            for (var i = 0; i < secondaryItems.Count; i++)
            {
                if (usedSecondary[i] || !MenuItemsShareSignature(primaryItem, secondaryItems[i]))
                {
                    continue;
                }

                if (MenuItemMethods.GetState(secondaryItems[i]) is { } secondaryState &&
                    primaryState.Text.Equals(secondaryState.Text, StringComparison.Ordinal))
                {
                    return i;
                }
            }
        }

        // The last pass takes the first unused secondary item with the same signature, regardless
        // of name or text. For example, "Edit" can pair with a "Help" menu if both are menus and
        // nothing better is left.
        for (var i = 0; i < secondaryItems.Count; i++)
        {
            if (!usedSecondary[i] && MenuItemsShareSignature(primaryItem, secondaryItems[i]))
            {
                return i;
            }
        }

        return -1;
    }

    private static bool MenuItemsShareSignature(TelsarenInstance primaryItem, TelsarenInstance secondaryItem)
    {
        // Class names must match exactly, so a MenuSeparator only ever pairs with another
        // MenuSeparator.
        if (!string.Equals(primaryItem.Class.Name, secondaryItem.Class.Name, StringComparison.Ordinal))
        {
            return false;
        }

        var primaryHasChildren = MenuMethods.GetState(primaryItem) != null;
        var secondaryHasChildren = MenuMethods.GetState(secondaryItem) != null;
        // Both items must have Menu state or both must lack it, so a submenu never pairs with a
        // plain item.
        return primaryHasChildren == secondaryHasChildren;
    }
}
