/*
 * Manages three designer concerns for an open layout tab: requests to enter or leave scroll-box
 * contents editing, the hierarchy tree built from the flat DesignerControls collection, and moving
 * controls through that tree. An edit request stores a pending name or exit flag, raises
 * ScrollBoxContentsEditRequested and switches to the designer view, and the Consume methods later
 * read each pending value once and clear it. RebuildDesignerHierarchy groups hosted children by
 * parent name and tab or panel index, keeps expansion state through string keys, and then syncs
 * the selected node. A hierarchy move resolves a destination, checks it, re-bases positions into
 * the new parent's scope, reorders the collection and pushes an undo and redo pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Represents an open item in the tab bar (file or view).
/// </summary>
public partial class ItemTabViewModel
{
    /// <summary>
    /// Returns false for every control when no scroll box is being edited, because an empty editing
    /// name never matches; otherwise compares names ignoring case.
    /// </summary>
    internal bool IsScrollBoxContentsEditing(DesignerControlViewModel control) =>
        !string.IsNullOrEmpty(ScrollBoxContentsEditingName) &&
        ScrollBoxContentsEditingName.Equals(control.Name, StringComparison.OrdinalIgnoreCase);

    internal void SetScrollBoxContentsEditing(DesignerControlViewModel? control)
    {
        // Null clears the editing state by storing an empty string rather than null, which keeps
        // the emptiness checks in the other methods consistent.
        ScrollBoxContentsEditingName = control?.Name ?? "";
    }

    /// <summary>
    /// Raised with the scroll box to enter, or with null to leave; handlers run before
    /// IsDesignerViewActive is set.
    /// </summary>
    internal event Action<DesignerControlViewModel?>? ScrollBoxContentsEditRequested;

    /// <summary>
    /// Controls whose base type is not ScrollBox are ignored without raising anything. Storing the
    /// pending name and clearing the exit flag makes enter and exit mutually exclusive, so a later
    /// consumer sees only the newest request.
    /// </summary>
    internal void RequestScrollBoxContentsEditing(DesignerControlViewModel control)
    {
        if (!control.BaseControlType.Equals("ScrollBox", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _pendingScrollBoxContentsEditName = control.Name;
        _pendingScrollBoxContentsEditExit = false;
        ScrollBoxContentsEditRequested?.Invoke(control);
        IsDesignerViewActive = true;
    }

    internal void RequestExitScrollBoxContentsEditing()
    {
        // Does nothing when no scroll box is being edited, so no exit request is recorded in that
        // case.
        if (string.IsNullOrEmpty(ScrollBoxContentsEditingName))
        {
            return;
        }

        // Clearing the pending name here cancels an enter request that has not been consumed yet.
        _pendingScrollBoxContentsEditExit = true;
        _pendingScrollBoxContentsEditName = "";
        ScrollBoxContentsEditRequested?.Invoke(null);
        IsDesignerViewActive = true;
    }

    /// <summary>
    /// Drops both pending requests without acting on either of them.
    /// </summary>
    internal void ClearPendingScrollBoxContentsEdit()
    {
        _pendingScrollBoxContentsEditName = "";
        _pendingScrollBoxContentsEditExit = false;
    }

    /// <summary>
    /// Read-once: the name is cleared before the lookup, so a second call returns null. If the
    /// control was renamed, removed or is no longer a ScrollBox, the lookup yields null and the
    /// request is lost.
    /// </summary>
    internal DesignerControlViewModel? ConsumePendingScrollBoxContentsEdit()
    {
        if (string.IsNullOrWhiteSpace(_pendingScrollBoxContentsEditName))
        {
            return null;
        }

        var name = _pendingScrollBoxContentsEditName;
        _pendingScrollBoxContentsEditName = "";
        return DesignerControls.FirstOrDefault(c =>
            c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
            c.BaseControlType.Equals("ScrollBox", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// One-shot flag: returns true once for each exit request and false afterwards.
    /// </summary>
    internal bool ConsumePendingScrollBoxContentsEditExit()
    {
        if (!_pendingScrollBoxContentsEditExit)
        {
            return false;
        }

        _pendingScrollBoxContentsEditExit = false;
        return true;
    }

    /// <summary>
    /// Gives the area a fill-parent child would occupy inside its host. It fails for top-level or
    /// non-visual controls, when the parent name matches no control or a non-host type, and when
    /// either dimension comes out zero. For example, a ScrollBox with ContentWidth 300 and
    /// ContentHeight 0 yields (300, 0) and returns false.
    /// </summary>
    private bool TryGetDesignerFillParentContentSize(
        DesignerControlViewModel control,
        out DesignerContentSize contentSize)
    {
        contentSize = default;
        if (!control.IsHostedChild || control.IsNonVisual)
        {
            return false;
        }

        var parent = DesignerControls.FirstOrDefault(c =>
            c.Name.Equals(control.ParentControlName, StringComparison.OrdinalIgnoreCase));
        if (parent == null || !DesignerControlViewModel.IsChildHostType(parent.BaseControlType))
        {
            return false;
        }

        // FillParent places children in the host's content bounds, not the
        // host control itself.
        if (parent.BaseControlType.Equals("ScrollBox", StringComparison.OrdinalIgnoreCase))
        {
            // Negative content sizes clamp to zero, so they end in a false result instead of a
            // negative size.
            contentSize = new DesignerContentSize(
                Math.Max(0, parent.ContentWidth),
                Math.Max(0, parent.ContentHeight));
            return contentSize.Width > 0 && contentSize.Height > 0;
        }

        // Every other host type is measured from the parent and the child's own tab or panel
        // index.
        if (!TryGetDesignerChildHostContentSize(parent, control.ParentTabIndex, out contentSize))
        {
            return false;
        }

        return contentSize.Width > 0 && contentSize.Height > 0;
    }

    /// <summary>
    /// For TabPanel and PagePanel the index must fall inside the configured count. GroupBox and any
    /// other type ignore the index and always succeed, although the size can be zero.
    /// </summary>
    private static bool TryGetDesignerChildHostContentSize(
        DesignerControlViewModel parent,
        int childPanelIndex,
        out DesignerContentSize contentSize)
    {
        contentSize = default;
        if (parent.BaseControlType.Equals("TabPanel", StringComparison.OrdinalIgnoreCase))
        {
            // Counts newline-separated entries, so "A\nB" gives 2 and index 2 is rejected; a
            // trailing newline adds an empty entry, so "A\n" also gives 2. An empty string means
            // no index is valid.
            var tabCount = string.IsNullOrEmpty(parent.InitialTabs)
                ? 0
                : parent.InitialTabs.Split('\n').Length;
            if (childPanelIndex < 0 || childPanelIndex >= tabCount)
            {
                return false;
            }

            // TabControl content starts below the tab strip; active tab changes
            // do not change the host's width or content height.
            contentSize = new DesignerContentSize(
                Math.Max(0, parent.Width),
                Math.Max(0, parent.Height - 32));
            return true;
        }

        if (parent.BaseControlType.Equals("PagePanel", StringComparison.OrdinalIgnoreCase))
        {
            // A negative InitialPanelCount counts as zero panels, so every index fails.
            var panelCount = Math.Max(0, parent.InitialPanelCount);
            if (childPanelIndex < 0 || childPanelIndex >= panelCount)
            {
                return false;
            }

            // PagePanel children share the host's complete interior rectangle.
            contentSize = new DesignerContentSize(
                Math.Max(0, parent.Width),
                Math.Max(0, parent.Height));
            return true;
        }

        if (parent.BaseControlType.Equals("GroupBox", StringComparison.OrdinalIgnoreCase))
        {
            // Takes 10 from each side horizontally, and the layout's top padding plus 10
            // vertically. A Width of 200, Height of 150 and padding of 24 give 180 by 116.
            var layout = DesignerGroupBoxLayout.Calculate(parent);
            contentSize = new DesignerContentSize(
                Math.Max(0, parent.Width - 10 - 10),
                Math.Max(0, parent.Height - layout.ContentTopPadding - 10));
            return true;
        }

        // Any other host type offers its full width and height.
        contentSize = new DesignerContentSize(
            Math.Max(0, parent.Width),
            Math.Max(0, parent.Height));
        return true;
    }

    /// <summary>
    /// Updates visual selection state and summary UI whenever selection changes.
    /// </summary>
    private void NotifyDesignerSelectionStateChanged()
    {
        // Raises change notices for the selection flags, then maps the first selected control onto
        // its tree node.
        OnPropertyChanged(nameof(HasSelectedDesignerControls));
        OnPropertyChanged(nameof(HasSelectedUnlockedDesignerControls));
        SynchroniseDesignerHierarchySelection();
    }

    private void RebuildDesignerHierarchy()
    {
        // Skipped outside layout files or while rebuilding is suppressed; the tree then keeps its
        // previous contents.
        if (!IsDesignerLayoutFile || _suppressDesignerHierarchyRebuild)
        {
            return;
        }

        // During a layout edit the rebuild is only flagged as pending and is not run here.
        if (IsDesignerLayoutEditInProgress)
        {
            _designerHierarchyRebuildPending = true;
            return;
        }

        // Expansion state is captured before Clear, because it is read from the existing nodes by
        // their keys.
        var expansionState = CaptureDesignerHierarchyExpansionState();
        DesignerHierarchy.Clear();
        var root = new DesignerHierarchyNodeViewModel
        {
            DisplayName = FileName,
            SecondaryText = IsContainerFile ? "Container" : "Window",
            NodeKind = DesignerHierarchyNodeKind.Root,
            ExpansionKey = $"root:{FileName}",
            IsExpanded = true
        };
        // Snapshot of the collection, so the queries below all work on the same list.
        var controls = DesignerControls.ToList();
        var controlNames = new HashSet<string>(
            controls.Select(c => c.Name),
            StringComparer.OrdinalIgnoreCase);
        // Groups hosted children by parent name, ignoring case. Each group keeps DesignerControls
        // order, so sibling order in the tree follows the collection.
        var childrenByParent = controls
            .Where(c => c.IsHostedChild)
            .GroupBy(c => c.ParentControlName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Recursive: a host control gets one panel node per label, and each child goes under the
        // panel whose index equals its ParentTabIndex. A child with a negative index matches no
        // panel and is left out of the tree.
        DesignerHierarchyNodeViewModel BuildControlNode(DesignerControlViewModel control)
        {
            var node = new DesignerHierarchyNodeViewModel
            {
                DisplayName = control.Name,
                SecondaryText = GetDesignerHierarchyControlSubtitle(control),
                NodeKind = DesignerHierarchyNodeKind.Control,
                Control = control,
                ExpansionKey = $"control:{FileName}/{control.DesignerSourcePath}"
            };

            var childHosts = childrenByParent.TryGetValue(control.Name, out var children)
                ? children
                : new List<DesignerControlViewModel>();
            var panelLabels = DesignerControlViewModel.IsChildHostType(control.BaseControlType)
                ? GetDesignerHierarchyPanelLabels(
                    control,
                    childHosts.Any() ? childHosts.Max(c => c.ParentTabIndex) : -1)
                : [];
            for (var panelIndex = 0; panelIndex < panelLabels.Count; panelIndex++)
            {
                var panel = new DesignerHierarchyNodeViewModel
                {
                    DisplayName = panelLabels[panelIndex],
                    SecondaryText = "Panel",
                    NodeKind = DesignerHierarchyNodeKind.Panel,
                    PanelHost = control,
                    PanelIndex = panelIndex,
                    ExpansionKey = $"panel:{FileName}/{control.DesignerSourcePath}/{panelIndex}"
                };
                foreach (var child in childHosts.Where(c => c.ParentTabIndex == panelIndex))
                {
                    panel.Children.Add(BuildControlNode(child));
                }
                node.Children.Add(panel);
            }
            return node;
        }

        // A control whose parent name matches no control, including an empty one, is placed
        // directly under the root, so controls with an unknown parent still appear.
        var rootControls = controls.Where(c => !controlNames.Contains(c.ParentControlName));
        foreach (var control in rootControls)
        {
            root.Children.Add(BuildControlNode(control));
        }
        DesignerHierarchy.Add(root);
        // Runs after the whole tree exists. Nodes with new keys keep their defaults, and the
        // root's forced expansion is overridden when its key was saved.
        RestoreDesignerHierarchyExpansionState(root, expansionState);
        SynchroniseDesignerHierarchySelection();
    }

    /// <summary>
    /// Shows "Derived : Base" when the types differ, for example "MyButton : Button", and otherwise
    /// only the base type.
    /// </summary>
    private static string GetDesignerHierarchyControlSubtitle(DesignerControlViewModel control)
    {
        return !control.ControlType.Equals(control.BaseControlType, StringComparison.OrdinalIgnoreCase)
            ? $"{control.ControlType} : {control.BaseControlType}"
            : control.BaseControlType;
    }

    /// <summary>
    /// The panel count is the larger of the configured count and the highest child index plus one,
    /// so children beyond the configuration still get a node. Every host other than PagePanel is
    /// labelled from InitialTabs. For example, "General\n\nAdvanced" with a highest index of 3
    /// gives "Tab 0: General", "Tab 1", "Tab 2: Advanced" and "Tab 3".
    /// </summary>
    private static List<string> GetDesignerHierarchyPanelLabels(
        DesignerControlViewModel host,
        int maxChildIndex)
    {
        if (host.BaseControlType.Equals("PagePanel", StringComparison.OrdinalIgnoreCase))
        {
            var count = Math.Max(Math.Max(0, host.InitialPanelCount), maxChildIndex + 1);
            return Enumerable.Range(0, count).Select(index => $"Panel {index}").ToList();
        }

        var tabs = string.IsNullOrEmpty(host.InitialTabs)
            ? Array.Empty<string>()
            : host.InitialTabs.Split('\n');
        var tabCount = Math.Max(tabs.Length, maxChildIndex + 1);
        var labels = new List<string>();
        for (var index = 0; index < tabCount; index++)
        {
            var tab = index < tabs.Length ? tabs[index].Trim() : "";
            labels.Add(string.IsNullOrWhiteSpace(tab) ? $"Tab {index}" : $"Tab {index}: {tab}");
        }
        return labels;
    }

    private Dictionary<string, bool> CaptureDesignerHierarchyExpansionState()
    {
        // Keys compare ordinally, and a repeated key keeps the last value written.
        var state = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var root in DesignerHierarchy)
        {
            CaptureDesignerHierarchyExpansionState(root, state);
        }
        return state;
    }

    private static void CaptureDesignerHierarchyExpansionState(
        DesignerHierarchyNodeViewModel node,
        IDictionary<string, bool> state)
    {
        // Nodes without a key are skipped, but their children are still walked.
        if (!string.IsNullOrEmpty(node.ExpansionKey))
        {
            state[node.ExpansionKey] = node.IsExpanded;
        }
        foreach (var child in node.Children)
        {
            CaptureDesignerHierarchyExpansionState(child, state);
        }
    }

    private static void RestoreDesignerHierarchyExpansionState(
        DesignerHierarchyNodeViewModel node,
        IReadOnlyDictionary<string, bool> state)
    {
        if (!string.IsNullOrEmpty(node.ExpansionKey) &&
            state.TryGetValue(node.ExpansionKey, out var expanded))
        {
            node.IsExpanded = expanded;
        }
        foreach (var child in node.Children)
        {
            RestoreDesignerHierarchyExpansionState(child, state);
        }
    }

    private void SynchroniseDesignerHierarchySelection()
    {
        // The guard prevents re-entry when handlers of SelectedDesignerHierarchyNode call back
        // here, and the finally block clears it even if the setter throws.
        if (_suppressDesignerHierarchySelectionSync)
        {
            return;
        }

        // With no selection the root, or null for an empty tree, is selected. Only the first
        // selected control is shown, and a control missing from the tree yields null.
        var selected = SelectedDesignerControls.Count == 0
            ? DesignerHierarchy.FirstOrDefault()
            : FindDesignerHierarchyNodeForControl(DesignerHierarchy, SelectedDesignerControls[0]);
        _suppressDesignerHierarchySelectionSync = true;
        try
        {
            SelectedDesignerHierarchyNode = selected;
        }
        finally
        {
            _suppressDesignerHierarchySelectionSync = false;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search by reference identity that returns the first node holding the
    /// control.
    /// </summary>
    private static DesignerHierarchyNodeViewModel? FindDesignerHierarchyNodeForControl(
        IEnumerable<DesignerHierarchyNodeViewModel> nodes,
        DesignerControlViewModel control)
    {
        foreach (var node in nodes)
        {
            if (ReferenceEquals(node.Control, control))
            {
                return node;
            }
            var match = FindDesignerHierarchyNodeForControl(node.Children, control);
            if (match != null)
            {
                return match;
            }
        }
        return null;
    }

    /// <summary>
    /// Single-control form of the multi-control check.
    /// </summary>
    internal bool CanMoveDesignerHierarchyControl(
        DesignerControlViewModel source,
        DesignerHierarchyNodeViewModel target,
        DesignerHierarchyDropPosition position,
        bool isPointerDrag = false)
    {
        return CanMoveDesignerHierarchyControls(
            new[] { source },
            target,
            position,
            isPointerDrag);
    }

    /// <summary>
    /// Applies the same pre-checks as MoveDesignerHierarchyControls, then returns true only if the
    /// move would change something: some root changes parent or tab, or the resulting control order
    /// differs.
    /// </summary>
    internal bool CanMoveDesignerHierarchyControls(
        IReadOnlyList<DesignerControlViewModel> sources,
        DesignerHierarchyNodeViewModel target,
        DesignerHierarchyDropPosition position,
        bool isPointerDrag = false)
    {
        var roots = GetDesignerHierarchyMoveRoots(sources);
        if (roots.Count == 0 ||
            !TryResolveDesignerHierarchyMoveDestination(target, position, out var destination) ||
            !CanMoveDesignerHierarchyControls(roots, destination, isPointerDrag))
        {
            return false;
        }

        var proposedOrder = BuildDesignerHierarchyMoveOrder(roots, destination);
        return roots.Any(source =>
            !source.ParentControlName.Equals(destination.ParentControlName, StringComparison.OrdinalIgnoreCase) ||
            source.ParentTabIndex != destination.ParentTabIndex) ||
            !DesignerControls.SequenceEqual(proposedOrder);
    }

    internal bool MoveDesignerHierarchyControl(
        DesignerControlViewModel source,
        DesignerHierarchyNodeViewModel target,
        DesignerHierarchyDropPosition position,
        bool isPointerDrag = false)
    {
        return MoveDesignerHierarchyControls(new[] { source }, target, position, isPointerDrag);
    }

    internal bool MoveDesignerHierarchyControls(
        IReadOnlyList<DesignerControlViewModel> sources,
        DesignerHierarchyNodeViewModel target,
        DesignerHierarchyDropPosition position,
        bool isPointerDrag = false)
    {
        var roots = GetDesignerHierarchyMoveRoots(sources);
        if (roots.Count == 0 ||
            !TryResolveDesignerHierarchyMoveDestination(target, position, out var destination) ||
            !CanMoveDesignerHierarchyControls(roots, destination, isPointerDrag))
        {
            return false;
        }

        // The current placements and order are captured for the undo action.
        var oldStates = roots
            .Select(source => (source, DesignerControlPlacementState.FromControl(source)))
            .ToArray();
        var oldOrder = DesignerControls.ToList();
        // The destination's origin and size are used to turn absolute positions into coordinates
        // inside the new parent.
        var (originX, originY) = GetDesignerHierarchyScopeOrigin(destination);
        var (scopeWidth, scopeHeight) = GetDesignerHierarchyScopeSize(destination);
        // Roots that stay in the same parent and tab keep their placement, so only their order can
        // change. Others keep their on-screen position, clamped into the scope. For example,
        // absolute (250, 40), origin (100, 20), scope width 120 and control width 50 give X =
        // clamp(150, 0, 70) = 70 and Y = 20; a control wider than the scope is pinned at 0.
        var newStates = oldStates.Select(entry =>
        {
            var source = entry.source;
            if (source.ParentControlName.Equals(destination.ParentControlName, StringComparison.OrdinalIgnoreCase) &&
                source.ParentTabIndex == destination.ParentTabIndex)
            {
                return entry;
            }

            var (absoluteX, absoluteY) = GetDesignerControlAbsolutePosition(source);
            return (source, new DesignerControlPlacementState(
                Math.Clamp(absoluteX - originX, 0, Math.Max(0, scopeWidth - source.Width)),
                Math.Clamp(absoluteY - originY, 0, Math.Max(0, scopeHeight - source.Height)),
                destination.ParentControlName,
                destination.ParentTabIndex));
        }).ToArray();

        var movedOrder = BuildDesignerHierarchyMoveOrder(roots, destination);
        // No undo entry is pushed when neither the placements nor the order change.
        if (oldStates.SequenceEqual(newStates) && oldOrder.SequenceEqual(movedOrder))
        {
            return false;
        }

        ApplyDesignerHierarchyMove(newStates, movedOrder);
        // Redo uses the order read back after applying, so it reproduces what the collection
        // actually holds.
        var appliedOrder = DesignerControls.ToList();
        PushPropertyUndoAction(
            () => ApplyDesignerHierarchyMove(oldStates, oldOrder),
            () => ApplyDesignerHierarchyMove(newStates, appliedOrder));
        return true;
    }

    private List<DesignerControlViewModel> GetDesignerHierarchyMoveRoots(
        IReadOnlyList<DesignerControlViewModel> sources)
    {
        // Keeps only controls still in DesignerControls that are visual, removing repeats.
        var candidates = sources
            .Where(source => DesignerControls.Contains(source) && !source.IsNonVisual)
            .Distinct()
            .ToList();
        if (candidates.Count == 0)
        {
            return [];
        }

        // Returns roots in collection order and drops any candidate that
        // HasSelectedDesignerControlAncestor pairs with an ancestor among the candidates, so a
        // nested selection moves once, with its ancestor.
        return DesignerControls
            .Where(control => candidates.Contains(control) &&
                              !HasSelectedDesignerControlAncestor(control, candidates))
            .ToList();
    }

    private bool CanMoveDesignerHierarchyControls(
        IReadOnlyList<DesignerControlViewModel> roots,
        DesignerHierarchyMoveDestination destination,
        bool isPointerDrag)
    {
        // A move is refused when the drop anchor or the destination parent lies inside any subtree
        // being moved, since the hierarchy would then contain itself.
        var movingSubtree = roots.SelectMany(GetDesignerControlSubtree).ToHashSet();
        if (destination.RelativeControl != null &&
            movingSubtree.Contains(destination.RelativeControl))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(destination.ParentControlName))
        {
            var destinationParent = DesignerControls.FirstOrDefault(control =>
                control.Name.Equals(
                    destination.ParentControlName,
                    StringComparison.OrdinalIgnoreCase));
            if (destinationParent != null && movingSubtree.Contains(destinationParent))
            {
                return false;
            }
        }

        // Every root must also pass the per-control checks, or nothing moves.
        return roots.All(source =>
            CanMoveDesignerHierarchyControl(source, destination, isPointerDrag));
    }

    private bool TryResolveDesignerHierarchyMoveDestination(
        DesignerHierarchyNodeViewModel target,
        DesignerHierarchyDropPosition position,
        out DesignerHierarchyMoveDestination destination)
    {
        destination = default;
        // Before and After need a visual control node as the anchor, and take that anchor's parent
        // and tab.
        if (position == DesignerHierarchyDropPosition.Before ||
            position == DesignerHierarchyDropPosition.After)
        {
            if (target?.NodeKind != DesignerHierarchyNodeKind.Control ||
                target.Control is not { IsNonVisual: false } relative)
            {
                return false;
            }
            destination = new DesignerHierarchyMoveDestination(
                relative.ParentControlName,
                relative.ParentTabIndex,
                relative,
                position == DesignerHierarchyDropPosition.After);
            return true;
        }

        // Any other position drops into the target: the root gives top level with index 0, a panel
        // gives its host and index, and a control lets ResolveDesignerPasteTarget choose where its
        // children go.
        switch (target.NodeKind)
        {
            case DesignerHierarchyNodeKind.Root:
                destination = new DesignerHierarchyMoveDestination("", 0, null, false);
                return true;
            case DesignerHierarchyNodeKind.Panel
                when target.PanelHost != null:
                destination = new DesignerHierarchyMoveDestination(
                    target.PanelHost.Name,
                    target.PanelIndex,
                    null,
                    false);
                return true;
            case DesignerHierarchyNodeKind.Control
                when target.Control is { } hostControl:
                if (ResolveDesignerPasteTarget(hostControl, null) is not { } pasteTarget)
                {
                    return false;
                }
                destination = new DesignerHierarchyMoveDestination(
                    pasteTarget.ParentControlName,
                    pasteTarget.ParentTabIndex,
                    null,
                    false);
                return true;
            default:
                return false;
        }
    }

    private bool CanMoveDesignerHierarchyControl(
        DesignerControlViewModel source,
        DesignerHierarchyMoveDestination destination,
        bool isPointerDrag)
    {
        // Refuses a source that is missing, locked, non-visual, drag-locked during a pointer drag,
        // or is itself the anchor, and also refuses an anchor no longer in the collection.
        if (!DesignerControls.Contains(source) ||
            source.IsLocked ||
            source.IsNonVisual ||
            (isPointerDrag && source.IsMouseDragLocked) ||
            ReferenceEquals(source, destination.RelativeControl) ||
            (destination.RelativeControl != null &&
             !DesignerControls.Contains(destination.RelativeControl)))
        {
            return false;
        }

        // The top level accepts any control that passed the checks above.
        if (string.IsNullOrEmpty(destination.ParentControlName))
        {
            return true;
        }

        var destinationParent = DesignerControls.FirstOrDefault(control =>
            control.Name.Equals(
                destination.ParentControlName,
                StringComparison.OrdinalIgnoreCase));
        // The destination parent must exist, differ from the source, be a host type and not sit
        // beneath the source.
        if (destinationParent == null ||
            ReferenceEquals(destinationParent, source) ||
            !DesignerControlViewModel.IsChildHostType(destinationParent.BaseControlType) ||
            IsDesignerControlDescendantOf(destinationParent, source))
        {
            return false;
        }

        // The paste-target rules must resolve to exactly the requested parent and tab, so a
        // destination the paste logic would redirect is refused.
        return
            ResolveDesignerPasteTarget(destinationParent, destination.ParentTabIndex)
                is { } pasteTarget &&
            pasteTarget.ParentControlName.Equals(
                destination.ParentControlName,
                StringComparison.OrdinalIgnoreCase) &&
            pasteTarget.ParentTabIndex == destination.ParentTabIndex;
    }

    /// <summary>
    /// Walks parent names upward and returns true only for a strict ancestor. The visited set stops
    /// loops in parent names, and the walk ends with false at a top-level control or at a parent
    /// name that matches no control.
    /// </summary>
    private bool IsDesignerControlDescendantOf(
        DesignerControlViewModel candidate,
        DesignerControlViewModel potentialAncestor)
    {
        var current = candidate;
        var visited = new HashSet<DesignerControlViewModel>();
        while (current.IsHostedChild && visited.Add(current))
        {
            var parent = DesignerControls.FirstOrDefault(control =>
                control.Name.Equals(
                    current.ParentControlName,
                    StringComparison.OrdinalIgnoreCase));
            if (parent == null)
            {
                return false;
            }
            if (ReferenceEquals(parent, potentialAncestor))
            {
                return true;
            }
            current = parent;
        }
        return false;
    }
}
