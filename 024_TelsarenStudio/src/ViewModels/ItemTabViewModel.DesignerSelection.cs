/*
 * Handles this tab's Web App default-page requests, finds the App class source and the Window
 * sources whose saved layouts name a given menu bar or toolbar, and switches Window/Page sources
 * between designer, structure and code views. It also keeps the designer selection and lets the
 * layout commands act on it. Selection changes go through SetSelection, ClearSelection or
 * ToggleSelection, which keep each control's IsSelected flag in step with SelectedDesignerControls
 * inside a BeginDesignerLayoutEdit scope. The hierarchy panel feeds into the same methods, and a
 * suppression flag stops its own node updates from echoing back. The lock, fill, align and space
 * commands pass their target controls and a mutation delegate to RunDesignerControlStateCommand,
 * while reordering records its own undo action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// View model for a document tab.
/// </summary>
public partial class ItemTabViewModel : ObservableObject
{
    /// <summary>Available web pages that can become the default page.</summary>
    public List<string> AvailableWebPages =>
        _project?.Sources
            .Where(source => source.Kind == SourceKind.WebPage)
            .Select(source => source.Name)
            .ToList() ?? new List<string>();

    /// <summary>Raised when the Web App default page should change.</summary>
    public event Action<string>? DefaultWebPageChangeRequested;

    /// <summary>Requests a change to the Web App default page.</summary>
    public bool RequestDefaultWebPageChange(string pageName)
    {
        // Only Web App files have a default page, and a blank name is rejected before any lookup.
        if (!IsWebAppFile || string.IsNullOrWhiteSpace(pageName))
            return false;

        // The name must match a WebPage source, ignoring case; AvailableWebPages builds a new list
        // from the project on every read.
        if (!AvailableWebPages.Contains(pageName, StringComparer.OrdinalIgnoreCase))
            return false;

        // Asking for the current default counts as success and raises nothing, so "home" and
        // "Home" are treated as the same page.
        if (DefaultWebPage.Equals(pageName, StringComparison.OrdinalIgnoreCase))
            return true;

        // With no subscriber nobody can apply the change, so the request fails instead of
        // reporting a change that never happens.
        if (DefaultWebPageChangeRequested == null)
            return false;

        // This method never sets DefaultWebPage itself; true means the request was handed to the
        // subscriber.
        DefaultWebPageChangeRequested(pageName);
        return true;
    }

    /// <summary>Refreshes properties bound to project source names.</summary>
    public void RefreshDefaultWebPageChoices()
    {
        // Both are raised so bindings read the default page and the page list again after sources
        // are added or renamed.
        OnPropertyChanged(nameof(DefaultWebPage));
        OnPropertyChanged(nameof(AvailableWebPages));
    }

    /// <summary>Find the App source file in the project.</summary>
    public Models.SourceFile? FindAppSourceFile()
    {
        if (_project == null) return null;
        // The App file is the class source named App, compared case-insensitively.
        return _project.Sources.FirstOrDefault(s =>
            s.Kind == Models.SourceKind.Class &&
            s.Name.Equals("App", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Scan Window sources for windows that reference a MenuBar by name.</summary>
    public List<Models.SourceFile> FindWindowsUsingMenuBar(string menuBarName)
    {
        // An empty list comes back when there is no project or the name is blank; only Window
        // sources with a non-blank layout are checked.
        var result = new List<Models.SourceFile>();
        if (_project == null || string.IsNullOrWhiteSpace(menuBarName)) return result;
        foreach (var src in _project.Sources)
        {
            if (src.Kind != Models.SourceKind.Window) continue;
            if (string.IsNullOrWhiteSpace(src.Layout)) continue;
            // A layout that fails to deserialize is skipped, so one broken window cannot stop the
            // scan; that window is simply left out of the result.
            try
            {
                var layout = LayoutSerializer.Deserialize(src.Layout);
                // Menu bar names are matched ignoring case, so a window naming "mainmenu" is found
                // for "MainMenu".
                if (layout.MenuBar.Equals(menuBarName, StringComparison.OrdinalIgnoreCase))
                    result.Add(src);
            }
            catch { }
        }
        return result;
    }

    /// <summary>Scan Window sources for windows that reference a ToolBar by name.</summary>
    public List<Models.SourceFile> FindWindowsUsingToolbar(string toolbarName)
    {
        // Works the same way as FindWindowsUsingMenuBar, but checks the layout's Toolbar name.
        var result = new List<Models.SourceFile>();
        if (_project == null || string.IsNullOrWhiteSpace(toolbarName)) return result;
        foreach (var src in _project.Sources)
        {
            if (src.Kind != Models.SourceKind.Window) continue;
            if (string.IsNullOrWhiteSpace(src.Layout)) continue;
            // A layout that fails to parse is skipped rather than ending the scan.
            try
            {
                var layout = LayoutSerializer.Deserialize(src.Layout);
                if (layout.Toolbar.Equals(toolbarName, StringComparison.OrdinalIgnoreCase))
                    result.Add(src);
            }
            catch { }
        }
        return result;
    }

    /// <summary>The current view for Window and Page source files.</summary>
    public WindowSourceViewMode WindowViewMode
    {
        get => _windowViewMode;
        set
        {
            // Navigation bar files have no structure view, so a request for Structure is turned
            // into Designer before it is stored.
            if (IsNavigationBarFile && value == WindowSourceViewMode.Structure)
                value = WindowSourceViewMode.Designer;
            // SetProperty returns false when the mode is unchanged, and then no extra
            // notifications or DesignerViewChanged event are raised.
            if (!SetProperty(ref _windowViewMode, value)) return;
            // The last Designer or Code mode is remembered so RestoreLastNonStructureWindowView
            // can return to it when structure view closes.
            if (value != WindowSourceViewMode.Structure)
                _lastNonStructureWindowViewMode = value;
            // The three boolean views are derived from WindowViewMode, so each is notified
            // whenever the mode really changes.
            OnPropertyChanged(nameof(IsDesignerViewActive));
            OnPropertyChanged(nameof(IsStructureViewActive));
            OnPropertyChanged(nameof(IsCodeViewActive));
            DesignerViewChanged?.Invoke();
        }
    }

    /// <summary>Whether a Window or Page source is shown in the visual designer.</summary>
    public bool IsDesignerViewActive
    {
        get => WindowViewMode == WindowSourceViewMode.Designer;
        set
        {
            // Setting true switches to Designer. Setting false only acts while Designer is active
            // and then falls back to Code, so clearing an inactive toggle does nothing.
            if (value)
                WindowViewMode = WindowSourceViewMode.Designer;
            else if (WindowViewMode == WindowSourceViewMode.Designer)
                WindowViewMode = WindowSourceViewMode.Code;
        }
    }

    /// <summary>Whether a Window or Page source is shown in the structure view.</summary>
    public bool IsStructureViewActive
    {
        get => WindowViewMode == WindowSourceViewMode.Structure;
        set
        {
            // Clearing Structure while it is active falls back to Code, not to the remembered
            // mode.
            if (value)
                WindowViewMode = WindowSourceViewMode.Structure;
            else if (WindowViewMode == WindowSourceViewMode.Structure)
                WindowViewMode = WindowSourceViewMode.Code;
        }
    }

    /// <summary>Whether a Window or Page source is shown in its source code view.</summary>
    public bool IsCodeViewActive
    {
        get => WindowViewMode == WindowSourceViewMode.Code;
        set
        {
            // Clearing Code while it is active falls back to Designer, because Code itself is the
            // fallback for the other two.
            if (value)
                WindowViewMode = WindowSourceViewMode.Code;
            else if (WindowViewMode == WindowSourceViewMode.Code)
                WindowViewMode = WindowSourceViewMode.Designer;
        }
    }

    /// <summary>Raised when the designer/code view changes.</summary>
    public event Action? DesignerViewChanged;

    /// <summary>Raised when user preferences change so Window previews can rebuild resolved theme styles.</summary>
    public event Action? ApplicationThemeChanged;

    /// <summary>Raises the application theme refresh so Window previews resolve the updated Appearance sources.</summary>
    internal void RefreshApplicationTheme()
    {
        ApplicationThemeChanged?.Invoke();
    }

    /// <summary>Restores a non-structure Window/Page view after structure view is closed.</summary>
    internal void RestoreLastNonStructureWindowView()
    {
        // The remembered mode is used unless it holds Structure, in which case Designer is chosen
        // so closing structure view never reopens it.
        WindowViewMode = _lastNonStructureWindowViewMode == WindowSourceViewMode.Structure
            ? WindowSourceViewMode.Designer
            : _lastNonStructureWindowViewMode;
    }

    /// <summary>Raised while dragging a control so the commit can animate around the working preview position.</summary>
    public event Action<DesignerControlViewModel, double, double>? DesignerControlPositionPreviewed;

    /// <summary>Raises the designer working-position preview hook.</summary>
    internal void PreviewDesignerControlPosition(DesignerControlViewModel control, double x, double y)
    {
        // Only raises the event; the control's X and Y are not changed here.
        DesignerControlPositionPreviewed?.Invoke(control, x, y);
    }

    /// <summary>Currently selected node in the designer hierarchy panel.</summary>
    public DesignerHierarchyNodeViewModel? SelectedDesignerHierarchyNode
    {
        get => _selectedDesignerHierarchyNode;
        set
        {
            // The suppression flag is set while SetDesignerHierarchySelection updates this node.
            // Without it the update would call SetSelection with one control and collapse a
            // multi-selection.
            if (!SetProperty(ref _selectedDesignerHierarchyNode, value) || _suppressDesignerHierarchySelectionSync)
                return;

            if (value == null)
                return;

            // A node that wraps a control selects that control alone.
            if (value.Control != null)
            {
                SetSelection(new[] { value.Control });
                return;
            }

            // The root node clears the selection; other node kinds without a control leave the
            // current selection unchanged.
            if (value.NodeKind == DesignerHierarchyNodeKind.Root)
                ClearSelection();
        }
    }

    /// <summary>Whether any control is selected.</summary>
    public bool HasSelectedDesignerControls => SelectedDesignerControls.Count > 0;

    /// <summary>Whether at least one selected control can be locked.</summary>
    public bool HasSelectedUnlockedDesignerControls =>
        SelectedDesignerControls.Any(IsUnlockedVisualDesignerControl);

    /// <summary>Returns the single selected control, or null.</summary>
    public DesignerControlViewModel? SelectedDesignerControl
    {
        // Null is returned both when nothing is selected and when several controls are selected.
        get => SelectedDesignerControls.Count == 1 ? SelectedDesignerControls[0] : null;
        set
        {
            if (value != null) SetSelection(new[] { value });
            else ClearSelection();
        }
    }

    /// <summary>Replace selection with the given controls.</summary>
    public void SetSelection(IReadOnlyList<DesignerControlViewModel> controls)
    {
        // Every change inside this block happens within one BeginDesignerLayoutEdit scope, which
        // is disposed when the block exits.
        using (BeginDesignerLayoutEdit())
        {
            // The flag is cleared on every designer control, not just the ones in the list, so no
            // stale IsSelected survives.
            foreach (var c in DesignerControls)
                c.IsSelected = false;
            SelectedDesignerControls.Clear();
            // The given controls are added in the order given, and that order becomes the order of
            // SelectedDesignerControls.
            foreach (var c in controls)
            {
                c.IsSelected = true;
                SelectedDesignerControls.Add(c);
            }
            // SelectedDesignerControl is computed from the list, so it needs its own notification.
            OnPropertyChanged(nameof(SelectedDesignerControl));
            NotifyDesignerSelectionStateChanged();
        }
    }

    internal void SetDesignerHierarchySelection(IReadOnlyList<DesignerHierarchyNodeViewModel> nodes, DesignerHierarchyNodeViewModel? primaryNode)
    {
        // Only control nodes whose control is still in DesignerControls are kept, with duplicates
        // removed, so a stale or repeated node cannot enter the selection.
        var controls = nodes
            .Where(node => node != null && node.NodeKind == DesignerHierarchyNodeKind.Control && node.Control != null)
            .Select(node => node.Control!)
            .Where(DesignerControls.Contains)
            .Distinct()
            .ToList();

        // The selection is changed while the flag is set, so the SelectedDesignerHierarchyNode
        // setter below does not run SetSelection a second time.
        _suppressDesignerHierarchySelectionSync = true;
        try
        {
            if (controls.Count > 0)
                SetSelection(controls);
            else
                ClearSelection();

            // With controls selected, the primary node is kept if it is one of them; otherwise the
            // node for the first control is used. With none, the primary node or the first
            // hierarchy node is used. Example: nodes A and B with primary C (not a control) gives
            // A's node.
            var targetNode = controls.Count > 0
                ? primaryNode != null && primaryNode.NodeKind == DesignerHierarchyNodeKind.Control && primaryNode.Control != null && controls.Contains(primaryNode.Control)
                    ? primaryNode
                    : FindDesignerHierarchyNodeForControl(DesignerHierarchy, controls[0])
                : primaryNode ?? DesignerHierarchy.FirstOrDefault();

            SelectedDesignerHierarchyNode = targetNode;
        }
        finally
        {
            // The flag is reset in finally, so a failure during selection cannot leave hierarchy
            // sync switched off.
            _suppressDesignerHierarchySelectionSync = false;
        }
    }

    /// <summary>Deselect all controls.</summary>
    public void ClearSelection()
    {
        using (BeginDesignerLayoutEdit())
        {
            foreach (var c in DesignerControls)
                c.IsSelected = false;
            SelectedDesignerControls.Clear();
            OnPropertyChanged(nameof(SelectedDesignerControl));
            NotifyDesignerSelectionStateChanged();
        }
    }

    /// <summary>Toggle a control's selection (for ctrl+click multi-select).</summary>
    public void ToggleSelection(DesignerControlViewModel control)
    {
        using (BeginDesignerLayoutEdit())
        {
            // The IsSelected flag decides the direction, which relies on the flag and
            // SelectedDesignerControls staying in step.
            if (control.IsSelected)
            {
                control.IsSelected = false;
                SelectedDesignerControls.Remove(control);
            }
            else
            {
                control.IsSelected = true;
                SelectedDesignerControls.Add(control);
            }
            OnPropertyChanged(nameof(SelectedDesignerControl));
            NotifyDesignerSelectionStateChanged();
        }
    }

    /// <summary>Toggle the lock state of all selected controls.</summary>
    public void ToggleSelectedDesignerControlsLocked()
    {
        // Non-visual controls cannot be locked and are left out; duplicates are removed so each
        // control is changed once.
        var controls = SelectedDesignerControls.Where(c => !c.IsNonVisual).Distinct().ToList();
        if (controls.Count == 0) return;
        // If any control is unlocked, all are locked; only when all are already locked are they
        // unlocked. Example: two locked and one unlocked gives three locked.
        var shouldLock = controls.Any(c => !c.IsLocked);
        RunDesignerControlStateCommand(controls, list =>
        {
            foreach (var c in list)
                c.IsLocked = shouldLock;
        });
    }

    /// <summary>Toggle the mouse drag lock state of all selected controls.</summary>
    public void ToggleSelectedDesignerControlsMouseDragLocked()
    {
        var controls = SelectedDesignerControls.Where(c => !c.IsNonVisual).Distinct().ToList();
        if (controls.Count == 0) return;
        // Uses the same rule as locking: a mixed selection becomes drag-locked, and an
        // all-drag-locked selection is released.
        var shouldLock = controls.Any(c => !c.IsMouseDragLocked);
        RunDesignerControlStateCommand(controls, list =>
        {
            foreach (var c in list)
                c.IsMouseDragLocked = shouldLock;
        });
    }

    /// <summary>Fill selected controls across each selected control's own parent scope.</summary>
    public void FillSelectedDesignerControls(DesignerLayoutAxis axis)
    {
        // The targets come from GetSelectedDesignerLayoutTargets and are passed on even when
        // empty.
        var controls = GetSelectedDesignerLayoutTargets();
        RunDesignerControlStateCommand(controls, list =>
        {
            foreach (var c in list)
            {
                // Each control is sized to its own parent scope, so a selection across different
                // containers fills each container separately.
                var parentSize = GetDesignerLayoutScopeSize(c);
                if (axis == DesignerLayoutAxis.Horizontal)
                {
                    c.X = 0;
                    // The width never goes below 8. Example: a scope width of 0 gives a width of
                    // 8.
                    c.Width = Math.Max(8, parentSize.Width);
                    // Anchoring both edges makes the filled control follow the parent when it is
                    // resized.
                    c.LockLeft = true;
                    c.LockRight = true;
                }
                else
                {
                    c.Y = 0;
                    c.Height = Math.Max(8, parentSize.Height);
                    c.LockTop = true;
                    c.LockBottom = true;
                }
            }
        });
    }

    /// <summary>Align selected controls within each of their parent scopes.</summary>
    public void AlignSelectedDesignerControls(DesignerLayoutAlignment alignment)
    {
        var controls = GetSelectedDesignerLayoutTargets();
        // The selected visual controls are grouped by scope once, before the command runs, so each
        // scope's target edge comes from what was selected there.
        var selectedControlsByScope = GetSelectedVisualDesignerControls()
            .GroupBy(GetDesignerLayoutScopeKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<DesignerControlViewModel>)group.ToList(), StringComparer.OrdinalIgnoreCase);
        RunDesignerControlStateCommand(controls, list =>
        {
            foreach (var scope in list.GroupBy(GetDesignerLayoutScopeKey, StringComparer.OrdinalIgnoreCase))
            {
                var scopeControls = scope.ToList();
                if (scopeControls.Count == 0)
                    continue;
                // If a scope has no matching group of selected controls, the controls being moved
                // decide the edge instead.
                var selectedSiblings = selectedControlsByScope.TryGetValue(scope.Key, out var selected)
                    ? selected
                    : scopeControls;
                // The edge is computed once for the scope before any control moves, so moving one
                // control cannot shift the edge for the rest.
                var targetEdge = GetDesignerAlignmentTargetEdge(alignment, selectedSiblings);

                foreach (var c in scopeControls)
                {
                    switch (alignment)
                    {
                        case DesignerLayoutAlignment.Left:
                            c.X = targetEdge;
                            break;
                        case DesignerLayoutAlignment.Right:
                            // Right alignment lines up right edges. Example: edge 200 and width 50
                            // gives X 150.
                            c.X = targetEdge - c.Width;
                            break;
                        case DesignerLayoutAlignment.Top:
                            c.Y = targetEdge;
                            break;
                        case DesignerLayoutAlignment.Bottom:
                            // Bottom alignment likewise subtracts the height, so bottom edges meet
                            // at the target.
                            c.Y = targetEdge - c.Height;
                            break;
                    }
                }
            }
        });
    }

    private double GetDesignerAlignmentTargetEdge(DesignerLayoutAlignment alignment, IReadOnlyList<DesignerControlViewModel> selectedSiblings)
    {
        // Locked controls act as anchors: when any are selected, only they decide the edge, so
        // locked controls stay put and the others move to them.
        var locked = selectedSiblings.Where(c => c.IsLocked).ToList();
        if (locked.Count > 0)
            return GetDesignerAlignmentEdge(alignment, locked);

        // A single control has no sibling to align to, so it aligns to its parent. Example: Right
        // with a parent width of 400 gives edge 400, and a 100-wide control ends at X 300.
        if (selectedSiblings.Count == 1)
        {
            var parentSize = GetDesignerLayoutScopeSize(selectedSiblings[0]);
            return alignment switch
            {
                DesignerLayoutAlignment.Left => 0,
                DesignerLayoutAlignment.Right => parentSize.Width,
                DesignerLayoutAlignment.Top => 0,
                DesignerLayoutAlignment.Bottom => parentSize.Height,
                _ => 0
            };
        }

        // With several unlocked controls, the outermost edge in the chosen direction is used.
        return GetDesignerAlignmentEdge(alignment, selectedSiblings);
    }

    private static double GetDesignerAlignmentEdge(DesignerLayoutAlignment alignment, IReadOnlyList<DesignerControlViewModel> controls)
    {
        // Left and Top take the smallest coordinate; Right and Bottom take the largest far edge,
        // position plus size.
        return alignment switch
        {
            DesignerLayoutAlignment.Left => controls.Min(c => c.X),
            DesignerLayoutAlignment.Right => controls.Max(c => c.X + c.Width),
            DesignerLayoutAlignment.Top => controls.Min(c => c.Y),
            DesignerLayoutAlignment.Bottom => controls.Max(c => c.Y + c.Height),
            _ => 0
        };
    }

    /// <summary>Space selected controls evenly between the outermost controls of each parent scope.</summary>
    public void SpaceSelectedDesignerControls(DesignerLayoutAxis axis)
    {
        var controls = GetSelectedDesignerLayoutTargets();
        RunDesignerControlStateCommand(controls, list =>
        {
            foreach (var scope in list.GroupBy(GetDesignerLayoutScopeKey, StringComparer.OrdinalIgnoreCase))
            {
                // Controls are sorted along the axis, with the other axis breaking ties, so the
                // first and last controls mark the span.
                var sorted = axis == DesignerLayoutAxis.Horizontal
                    ? scope.OrderBy(c => c.X).ThenBy(c => c.Y).ToList()
                    : scope.OrderBy(c => c.Y).ThenBy(c => c.X).ToList();
                // With fewer than three controls there is no inner control to spread out, so the
                // scope is skipped.
                if (sorted.Count < 3)
                    continue;

                if (axis == DesignerLayoutAxis.Horizontal)
                {
                    var startX = sorted[0].X;
                    var endX = sorted[^1].X + sorted[^1].Width;
                    var totalWidth = sorted.Sum(c => c.Width);
                    // When equal-sized controls are wider than their span, they all stack at the
                    // start. Example: widths 100 at X 0, 20 and 50 give a span of 150 against a
                    // total of 300, so all get X 0.
                    if (ControlsHaveSameSizeOnAxis(sorted, DesignerLayoutAxis.Horizontal) && totalWidth > endX - startX)
                    {
                        foreach (var c in sorted)
                            c.X = startX;
                        continue;
                    }

                    // Example: X 0, 30 and 200, each 50 wide, give a span of 250, a total of 150
                    // and a gap of 50, so X becomes 0, 100 and 200. The gap can be negative when
                    // sizes differ.
                    var gap = (endX - startX - totalWidth) / (sorted.Count - 1);
                    var x = startX;
                    foreach (var c in sorted)
                    {
                        c.X = x;
                        x += c.Width + gap;
                    }
                }
                else
                {
                    var startY = sorted[0].Y;
                    var endY = sorted[^1].Y + sorted[^1].Height;
                    var totalHeight = sorted.Sum(c => c.Height);
                    // Uses the same stacking rule as the horizontal case, applied to heights and
                    // Y.
                    if (ControlsHaveSameSizeOnAxis(sorted, DesignerLayoutAxis.Vertical) && totalHeight > endY - startY)
                    {
                        foreach (var c in sorted)
                            c.Y = startY;
                        continue;
                    }

                    // The outer controls keep their places, and the spare height is shared equally
                    // between neighbours.
                    var gap = (endY - startY - totalHeight) / (sorted.Count - 1);
                    var y = startY;
                    foreach (var c in sorted)
                    {
                        c.Y = y;
                        y += c.Height + gap;
                    }
                }
            }
        });
    }

    private static bool ControlsHaveSameSizeOnAxis(IReadOnlyList<DesignerControlViewModel> controls, DesignerLayoutAxis axis)
    {
        if (controls.Count == 0)
            return false;

        var size = axis == DesignerLayoutAxis.Horizontal ? controls[0].Width : controls[0].Height;
        // Sizes within 0.0001 count as equal, so small floating-point differences do not block
        // stacking.
        return controls.All(control => Math.Abs((axis == DesignerLayoutAxis.Horizontal ? control.Width : control.Height) - size) < 0.0001);
    }

    /// <summary>Move selected controls forward or backward in their containing layout order.</summary>
    public void OrderSelectedDesignerControls(DesignerZOrderDirection direction)
    {
        var selectedControls = GetSelectedDesignerLayoutTargets();
        if (selectedControls.Count == 0)
            return;

        // The set gives fast membership checks when each scope is reordered.
        var selectedSet = selectedControls.ToHashSet();
        var affectedScopes = selectedControls
            .Select(GetDesignerLayoutScopeKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each reordered scope keeps a queue of its new order, to be consumed slot by slot below.
        var reorderedScopes = new Dictionary<string, Queue<DesignerControlViewModel>>(StringComparer.OrdinalIgnoreCase);
        foreach (var scopeKey in affectedScopes)
        {
            var siblings = DesignerControls
                .Where(control => GetDesignerLayoutScopeKey(control).Equals(scopeKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A scope with one control cannot change order.
            if (siblings.Count < 2)
                continue;

            var reordered = ReorderDesignerScopeControls(siblings, selectedSet, direction);
            // Scopes whose order does not change are not recorded, so they keep their controls as
            // they are.
            if (!siblings.SequenceEqual(reordered))
                reorderedScopes[scopeKey] = new Queue<DesignerControlViewModel>(reordered);
        }

        if (reorderedScopes.Count == 0)
            return;

        // Each slot in the full list that belongs to a reordered scope takes the next control from
        // that scope's queue. Each scope keeps the same slots, only its order inside them changes,
        // and other scopes stay untouched.
        var newOrder = DesignerControls
            .Select(control =>
            {
                var scopeKey = GetDesignerLayoutScopeKey(control);
                return reorderedScopes.TryGetValue(scopeKey, out var queue)
                    ? queue.Dequeue()
                    : control;
            })
            .ToList();

        var oldOrder = DesignerControls.ToList();
        ApplyDesignerControlOrder(newOrder);

        // The order is checked after it is applied, so no undo entry is recorded when the list did
        // not change.
        if (oldOrder.SequenceEqual(DesignerControls))
            return;

        // The applied order is captured for redo, and oldOrder for undo.
        var appliedOrder = DesignerControls.ToList();
        PushPropertyUndoAction(
            () => ApplyDesignerControlOrder(oldOrder),
            () => ApplyDesignerControlOrder(appliedOrder));
    }

    /// <summary>Whether a selected control can be filled to its parent.</summary>
    public bool CanFillDesignerControlParent(DesignerControlViewModel control) =>
        !control.IsLocked && TryGetDesignerFillParentContentSize(control, out _);

    /// <summary>Expand a control to its parent control or parent window content area.</summary>
    public bool FillDesignerControlParent(DesignerControlViewModel control)
    {
        using (BeginDesignerLayoutEdit())
        {
            // Returns false with nothing changed when the control is locked or has no parent
            // content size.
            if (control.IsLocked || !TryGetDesignerFillParentContentSize(control, out var parentSize))
                return false;

            // State is captured before and after, so an already-filled control returns true
            // without adding an undo entry.
            var oldState = Telsaren.Studio.Services.DesignerControlLayoutState.FromControl(control);
            control.X = 0;
            control.Y = 0;
            control.Width = parentSize.Width;
            control.Height = parentSize.Height;
            // All four edges are anchored so the control keeps filling its parent when the parent
            // is resized.
            control.LockLeft = true;
            control.LockTop = true;
            control.LockRight = true;
            control.LockBottom = true;

            var newState = Telsaren.Studio.Services.DesignerControlLayoutState.FromControl(control);
            if (oldState != newState)
                PushUndoAction(new Telsaren.Studio.Services.ChangeDesignerControlLayoutAction(this, control, oldState, newState));
            return true;
        }
    }
}
