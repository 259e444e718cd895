/*
 * Builds a "Move to" submenu for a designer context menu. It decides which controls to move, walks
 * the designer hierarchy depth-first for container nodes, and keeps only those the view model
 * accepts as an Inside drop. Each kept node becomes an item that performs that move when clicked.
 * The submenu is attached only when it has items, and the return value reports whether it was.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal static class DesignerMoveMenu
{
    internal static bool AddMenuItem(
        ContextMenu menu,
        ItemTabViewModel vm,
        DesignerControlViewModel source)
    {
        // Right-clicking a selected control moves the whole selection; otherwise only that control
        // moves. ToList takes a copy so the handler uses the selection as it was when the menu
        // opened.
        IReadOnlyList<DesignerControlViewModel> sources = vm.SelectedDesignerControls.Contains(source)
            ? vm.SelectedDesignerControls.ToList()
            : new List<DesignerControlViewModel>(1) { source };

        var menuItem = new MenuItem { Header = "Move to" };

        foreach (var (target, label) in EnumerateMoveTargets(vm.DesignerHierarchy))
        {
            if (!vm.CanMoveDesignerHierarchyControls(
                sources,
                target,
                DesignerHierarchyDropPosition.Inside,
                false))
            {
                continue;
            }

            var item = new MenuItem { Header = label };
            item.Click += (_, _) => vm.MoveDesignerHierarchyControls(
                sources,
                target,
                DesignerHierarchyDropPosition.Inside,
                false);
            menuItem.Items.Add(item);
        }

        // The menu is left unchanged when no target passes the check.
        if (menuItem.Items.Count == 0)
        {
            return false;
        }

        menu.Items.Add(menuItem);
        return true;
    }

    private static IEnumerable<(DesignerHierarchyNodeViewModel Target, string Path)> EnumerateMoveTargets(
        IEnumerable<DesignerHierarchyNodeViewModel> roots)
    {
        foreach (var root in roots)
        {
            // Roots are offered whatever their node kind.
            yield return (root, root.DisplayName);
            foreach (var child in EnumerateMoveTargets(root, root.DisplayName))
            {
                yield return child;
            }
        }
    }

    private static IEnumerable<(DesignerHierarchyNodeViewModel Target, string Path)> EnumerateMoveTargets(
        DesignerHierarchyNodeViewModel parent,
        string parentPath)
    {
        foreach (var child in parent.Children)
        {
            // Labels join names along the path, e.g. "Root → Panel → Grid".
            var path = $"{parentPath} → {child.DisplayName}";

            var isPanelSlot = child.NodeKind == DesignerHierarchyNodeKind.Panel;
            // Children are still recursed into when this node is not offered, so nested panels
            // under a non-host control remain reachable.
            var isChildControl = child.NodeKind == DesignerHierarchyNodeKind.Control
                && child.Control is { } c
                && DesignerControlViewModel.IsChildHostType(c.BaseControlType)
                && !DesignerControlViewModel.IsPanelChildHostType(c.BaseControlType);

            if (isPanelSlot || isChildControl)
            {
                yield return (child, path);
            }

            foreach (var descendant in EnumerateMoveTargets(child, path))
            {
                yield return descendant;
            }
        }
    }
}
