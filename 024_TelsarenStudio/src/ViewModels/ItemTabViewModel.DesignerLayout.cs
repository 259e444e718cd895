using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Where designer controls sit: their layout scopes (the window, or a host's panel), positions in
/// window coordinates, the order of controls, and moves between hosts.
/// </summary>
public partial class ItemTabViewModel
{
    /// <summary>The ScrollBox whose inner contents the designer is editing; empty when none.</summary>
    [ObservableProperty]
    public partial string ScrollBoxContentsEditingName { get; set; } = "";

    private static bool IsUnlockedVisualDesignerControl(DesignerControlViewModel control) =>
        !control.IsNonVisual && !control.IsLocked;

    private List<DesignerControlViewModel> GetSelectedVisualDesignerControls() =>
        SelectedDesignerControls.Where(control => !control.IsNonVisual).Distinct().ToList();

    /// <summary>The selected controls a layout command moves or sizes: visual and unlocked.</summary>
    private List<DesignerControlViewModel> GetSelectedDesignerLayoutTargets() =>
        GetSelectedVisualDesignerControls().Where(control => !control.IsLocked).ToList();

    /// <summary>Controls share a scope when they have the same host and panel; top-level controls share the window.</summary>
    private static string GetDesignerLayoutScopeKey(DesignerControlViewModel control) =>
        control.IsHostedChild ? $"{control.ParentControlName}|{control.ParentTabIndex}" : "";

    /// <summary>The area of the control's scope: its host's content area, or the window.</summary>
    private DesignerContentSize GetDesignerLayoutScopeSize(DesignerControlViewModel control) =>
        TryGetDesignerFillParentContentSize(control, out var size)
            ? size
            : new DesignerContentSize(DesignerWindowWidth, DesignerWindowHeight);

    /// <summary>
    /// Applies a change to the controls as one designer edit; undo puts back each control's
    /// position, size, anchors and locks as they were.
    /// </summary>
    private void RunDesignerControlStateCommand(
        IReadOnlyList<DesignerControlViewModel> controls,
        Action<IReadOnlyList<DesignerControlViewModel>> apply)
    {
        if (controls.Count == 0) return;
        var before = controls.Select(DesignerControlLayoutState.FromControl).ToArray();
        using (BeginDesignerLayoutEdit())
            apply(controls);
        var after = controls.Select(DesignerControlLayoutState.FromControl).ToArray();
        if (before.SequenceEqual(after)) return;
        PushPropertyUndoAction(
            () => ApplyDesignerControlStates(controls, before),
            () => ApplyDesignerControlStates(controls, after));
    }

    private static void ApplyDesignerControlStates(IReadOnlyList<DesignerControlViewModel> controls, DesignerControlLayoutState[] states)
    {
        for (int i = 0; i < controls.Count; i++)
            states[i].ApplyTo(controls[i]);
    }

    /// <summary>
    /// Forward and Backward move each selected control one place past its unselected neighbour;
    /// Front and Back move the selection to the end or the start, keeping its own order.
    /// </summary>
    private static List<DesignerControlViewModel> ReorderDesignerScopeControls(
        List<DesignerControlViewModel> siblings,
        HashSet<DesignerControlViewModel> selected,
        DesignerZOrderDirection direction)
    {
        var order = siblings.ToList();
        switch (direction)
        {
            case DesignerZOrderDirection.Front:
                return order.Where(control => !selected.Contains(control)).Concat(order.Where(selected.Contains)).ToList();
            case DesignerZOrderDirection.Back:
                return order.Where(selected.Contains).Concat(order.Where(control => !selected.Contains(control))).ToList();
            case DesignerZOrderDirection.Forward:
                for (int i = order.Count - 2; i >= 0; i--)
                {
                    if (selected.Contains(order[i]) && !selected.Contains(order[i + 1]))
                        (order[i], order[i + 1]) = (order[i + 1], order[i]);
                }
                return order;
            default:
                for (int i = 1; i < order.Count; i++)
                {
                    if (selected.Contains(order[i]) && !selected.Contains(order[i - 1]))
                        (order[i], order[i - 1]) = (order[i - 1], order[i]);
                }
                return order;
        }
    }

    /// <summary>Puts the controls in this order (later ones draw on top) and rebuilds the outline.</summary>
    private void ApplyDesignerControlOrder(IReadOnlyList<DesignerControlViewModel> order)
    {
        for (int target = 0; target < order.Count; target++)
        {
            int current = DesignerControls.IndexOf(order[target]);
            if (current >= 0 && current != target)
                DesignerControls.Move(current, target);
        }
        RebuildDesignerHierarchy();
    }

    /// <summary>The control's top-left corner in window coordinates, adding up its hosts' offsets.</summary>
    private (double Left, double Top) GetDesignerControlAbsolutePosition(DesignerControlViewModel control)
    {
        double left = control.X, top = control.Y;
        var visited = new HashSet<DesignerControlViewModel> { control };
        var current = control;
        while (current.IsHostedChild)
        {
            var parent = DesignerControls.FirstOrDefault(candidate =>
                candidate.Name.Equals(current.ParentControlName, StringComparison.OrdinalIgnoreCase));
            if (parent is null || !visited.Add(parent)) break;
            var (originX, originY) = GetDesignerHostContentOffset(parent);
            left += parent.X + originX;
            top += parent.Y + originY;
            current = parent;
        }
        return (left, top);
    }

    /// <summary>Where a host's content area starts inside it: below a tab strip, inside a group box frame.</summary>
    private static (double X, double Y) GetDesignerHostContentOffset(DesignerControlViewModel host)
    {
        if (host.BaseControlType.Equals("TabPanel", StringComparison.OrdinalIgnoreCase))
            return (0, 32);
        if (host.BaseControlType.Equals("GroupBox", StringComparison.OrdinalIgnoreCase))
            return (10, DesignerGroupBoxLayout.Calculate(host).ContentTopPadding);
        return (0, 0);
    }

    /// <summary>Outline order: panel, then top, then left.</summary>
    private (int Panel, double Top, double Left) GetDesignerHierarchySortKey(DesignerControlViewModel control)
    {
        var (left, top) = GetDesignerControlAbsolutePosition(control);
        return (control.ParentTabIndex, top, left);
    }

    private bool HasSelectedDesignerControlAncestor(DesignerControlViewModel control, ICollection<DesignerControlViewModel> candidates) =>
        candidates.Any(candidate => !ReferenceEquals(candidate, control) && IsDesignerControlDescendantOf(control, candidate));

    /// <summary>The control and every control hosted inside it, at any depth.</summary>
    private IEnumerable<DesignerControlViewModel> GetDesignerControlSubtree(DesignerControlViewModel control) =>
        DesignerControls.Where(candidate => ReferenceEquals(candidate, control) || IsDesignerControlDescendantOf(candidate, control));

    private (double X, double Y) GetDesignerHierarchyScopeOrigin(DesignerHierarchyMoveDestination destination)
    {
        var host = FindDesignerControl(destination.ParentControlName);
        if (host is null) return (0, 0);
        var (left, top) = GetDesignerControlAbsolutePosition(host);
        var (offsetX, offsetY) = GetDesignerHostContentOffset(host);
        return (left + offsetX, top + offsetY);
    }

    private (double Width, double Height) GetDesignerHierarchyScopeSize(DesignerHierarchyMoveDestination destination)
    {
        var host = FindDesignerControl(destination.ParentControlName);
        if (host is null) return (DesignerWindowWidth, DesignerWindowHeight);
        return TryGetDesignerChildHostContentSize(host, destination.ParentTabIndex, out var size)
            ? (size.Width, size.Height)
            : (host.Width, host.Height);
    }

    /// <summary>
    /// The control order after the move: the moved controls (with what they host) leave their
    /// places and go in beside the relative control, or at the end of the list.
    /// </summary>
    private List<DesignerControlViewModel> BuildDesignerHierarchyMoveOrder(
        IReadOnlyList<DesignerControlViewModel> roots,
        DesignerHierarchyMoveDestination destination)
    {
        var moving = roots.SelectMany(GetDesignerControlSubtree).ToHashSet();
        var movingInOrder = DesignerControls.Where(moving.Contains).ToList();
        var order = DesignerControls.Where(control => !moving.Contains(control)).ToList();
        int insertAt = order.Count;
        if (destination.RelativeControl is { } relative && order.IndexOf(relative) is var index and >= 0)
            insertAt = destination.InsertAfter ? index + 1 : index;
        order.InsertRange(insertAt, movingInOrder);
        return order;
    }

    private void ApplyDesignerHierarchyMove(
        IReadOnlyList<(DesignerControlViewModel Control, DesignerControlPlacementState State)> placements,
        IReadOnlyList<DesignerControlViewModel> order)
    {
        using (BeginDesignerLayoutEdit())
        {
            foreach (var (control, state) in placements)
                state.ApplyTo(control);
            ApplyDesignerControlOrder(order);
        }
    }

    /// <summary>
    /// Where pasted controls go for a host: inside it (the given panel, or its first) when it hosts
    /// children, beside it otherwise; the window when there is no host.
    /// </summary>
    internal DesignerPasteTarget? ResolveDesignerPasteTarget(DesignerControlViewModel? host, int? panelIndex = null)
    {
        if (host is null) return new DesignerPasteTarget("", 0);
        if (!DesignerControls.Contains(host)) return null;
        if (DesignerControlViewModel.IsChildHostType(host.BaseControlType))
        {
            int panel = Math.Max(0, panelIndex ?? 0);
            bool isPanelHost = DesignerControlViewModel.IsPanelChildHostType(host.BaseControlType);
            if (isPanelHost && !TryGetDesignerChildHostContentSize(host, panel, out _)) return null;
            return new DesignerPasteTarget(host.Name, isPanelHost ? panel : 0);
        }
        return new DesignerPasteTarget(host.ParentControlName, host.ParentTabIndex);
    }

    /// <summary>One control's chart fonts back to the theme defaults, with no explicit values left.</summary>
    internal void ResetDesignerChartTypography(DesignerControlViewModel control)
    {
        control.ChartTitleFontName = "";
        control.ChartTitleFontSize = 15;
        control.ChartLegendFontName = "";
        control.ChartLegendFontSize = 11;
        foreach (var property in new[] { "ChartTitleFontName", "ChartTitleFontSize", "ChartLegendFontName", "ChartLegendFontSize" })
            control.ClearExplicitDesignerProperty(property);
    }

    /// <summary>One control's text typography back to the theme defaults, with no explicit values left.</summary>
    internal void ResetDesignerTypography(DesignerControlViewModel control)
    {
        control.FontSize = 13;
        control.FontName = "";
        control.Bold = false;
        control.Italic = false;
        foreach (var property in new[] { "FontSize", "TabFontSize", "FontName", "Bold", "Italic" })
            control.ClearExplicitDesignerProperty(property);
    }

    /// <summary>A button's dialog role: "IsDefault" (Return presses it) or "IsCancel" (Escape does).</summary>
    private static bool GetButtonDialogRole(DesignerControlViewModel control, string property) =>
        property == "IsCancel" ? control.IsCancel : control.IsDefault;

    private static void SetButtonDialogRole(DesignerControlViewModel control, string property, bool value)
    {
        if (property == "IsCancel")
            control.IsCancel = value;
        else
            control.IsDefault = value;
    }

    /// <summary>
    /// Records a move the designer surface has already made (a drag or a nudge); undo puts each
    /// control back where it was.
    /// </summary>
    internal void PushMoveUndoAction(IReadOnlyList<(DesignerControlViewModel Control, double X, double Y)> oldPositions)
    {
        var newPositions = oldPositions.Select(entry => (entry.Control, entry.Control.X, entry.Control.Y)).ToArray();
        if (oldPositions.SequenceEqual(newPositions)) return;
        PushPropertyUndoAction(
            () => { foreach (var (control, x, y) in oldPositions) { control.X = x; control.Y = y; } },
            () => { foreach (var (control, x, y) in newPositions) { control.X = x; control.Y = y; } });
    }

    /// <summary>Deletes the selected controls, with the controls they host, as one undoable step.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void DeleteSelectedDesignerControl()
    {
        var roots = SelectedDesignerControls.Where(control => !control.IsLocked).ToList();
        if (roots.Count == 0) return;
        var removed = roots.SelectMany(GetDesignerControlSubtree).ToHashSet();
        var oldOrder = DesignerControls.ToList();
        var newOrder = oldOrder.Where(control => !removed.Contains(control)).ToList();
        SelectedDesignerControls.Clear();
        ApplyDesignerControlList(newOrder);
        PushPropertyUndoAction(() => ApplyDesignerControlList(oldOrder), () => ApplyDesignerControlList(newOrder));
    }

    /// <summary>
    /// Places a new control of a library type at (x, y) in the target host (the window when null),
    /// named after its type (Button1, Button2...) and sized as the type is created, as one undoable
    /// step, and selects it; false for a type the designer does not build.
    /// </summary>
    internal bool AddDesignerLibraryControl(string type, double x, double y, DesignerPasteTarget? target = null)
    {
        if (!IsDesignerLayoutFile || DesignerControlViewModel.CanonicaliseBuiltInControlType(type) is not { } baseType)
            return false;
        var destination = target ?? new DesignerPasteTarget("", 0);
        var name = UniqueDesignerControlName(baseType + "1",
            DesignerControls.Select(control => control.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
        var (width, height) = GetBuiltInDesignerDefaultSize(baseType);
        var added = new DesignerControlViewModel
        {
            ControlType = baseType,
            BaseControlType = baseType,
            Name = name,
            ParentControlName = destination.ParentControlName,
            ParentTabIndex = destination.ParentTabIndex,
            X = Math.Max(0, x),
            Y = Math.Max(0, y),
            Width = width,
            Height = height,
        };
        if (baseType is "Button" or "Label" or "CheckBox" or "RadioButton" or "ToggleButton" or "Link")
            added.Text = name;

        var oldOrder = DesignerControls.ToList();
        var newOrder = oldOrder.Append(added).ToList();
        ApplyDesignerControlList(newOrder);
        SetSelection([added]);
        PushPropertyUndoAction(() => ApplyDesignerControlList(oldOrder), () => ApplyDesignerControlList(newOrder));
        return true;
    }

    /// <summary>
    /// The library's double-click: the control goes into the selection's host (beside a selected
    /// control), each new one a little lower and to the right of the last so none hides another.
    /// </summary>
    internal bool AddDesignerLibraryControl(string type)
    {
        var target = ResolveDesignerPasteTarget(SelectedDesignerControl) ?? new DesignerPasteTarget("", 0);
        int placed = DesignerControls.Count(control =>
            control.ParentControlName.Equals(target.ParentControlName, StringComparison.OrdinalIgnoreCase)
            && control.ParentTabIndex == target.ParentTabIndex);
        return AddDesignerLibraryControl(type, 20 + 10 * placed, 20 + 10 * placed, target);
    }

    /// <summary>
    /// An inspector edit of one control as one undoable step: undo and redo put back the control's
    /// stored properties, and which of them the user set, as they were before or after the edit.
    /// </summary>
    internal void ApplyDesignerControlEdit(DesignerControlViewModel control, Action<DesignerControlViewModel> edit)
    {
        var before = CaptureDesignerControlProperties(control);
        using (BeginDesignerLayoutEdit())
            edit(control);
        var after = CaptureDesignerControlProperties(control);
        if (before.SequenceEqual(after)) return;
        PushPropertyUndoAction(() => RestoreDesignerControlProperties(control, before), () => RestoreDesignerControlProperties(control, after));
    }

    private static readonly System.Reflection.PropertyInfo[] DesignerStoredProperties =
        [.. LayoutSerializer.ControlAttributeProperties.Values.Append(nameof(DesignerControlViewModel.Name))
            .Select(name => typeof(DesignerControlViewModel).GetProperty(name)!)];

    private static (string Property, object? Value, bool Explicit)[] CaptureDesignerControlProperties(DesignerControlViewModel control) =>
        [.. DesignerStoredProperties.Select(property =>
            (property.Name, property.GetValue(control), control.HasExplicitDesignerProperty(property.Name)))];

    private static void RestoreDesignerControlProperties(DesignerControlViewModel control, (string Property, object? Value, bool Explicit)[] state)
    {
        control.RunWithoutDesignerPropertyTracking(() =>
        {
            foreach (var (property, value, _) in state)
                typeof(DesignerControlViewModel).GetProperty(property)!.SetValue(control, value);
        });
        foreach (var (property, _, isExplicit) in state)
        {
            if (isExplicit) control.MarkExplicitDesignerProperty(property);
            else control.ClearExplicitDesignerProperty(property);
        }
    }

    /// <summary>Makes the designer's controls exactly this list, in this order.</summary>
    private void ApplyDesignerControlList(IReadOnlyList<DesignerControlViewModel> controls)
    {
        foreach (var control in DesignerControls.Except(controls).ToList())
        {
            DesignerControls.Remove(control);
            SelectedDesignerControls.Remove(control);
        }
        foreach (var control in controls.Where(control => !DesignerControls.Contains(control)))
            DesignerControls.Add(control);
        ApplyDesignerControlOrder(controls);
    }

    private DesignerControlViewModel? FindDesignerControl(string name) =>
        string.IsNullOrEmpty(name)
            ? null
            : DesignerControls.FirstOrDefault(control => control.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A control's host, panel and position, as a hierarchy move sets them.</summary>
internal readonly record struct DesignerControlPlacementState(double X, double Y, string ParentControlName, int ParentTabIndex)
{
    public static DesignerControlPlacementState FromControl(DesignerControlViewModel control) =>
        new(control.X, control.Y, control.ParentControlName, control.ParentTabIndex);

    public void ApplyTo(DesignerControlViewModel control)
    {
        control.ParentControlName = ParentControlName;
        control.ParentTabIndex = ParentTabIndex;
        control.X = X;
        control.Y = Y;
    }
}
