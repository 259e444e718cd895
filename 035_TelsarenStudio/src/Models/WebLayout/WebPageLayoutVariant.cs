using Telsaren.StdLib.Web.Deployment;

namespace Telsaren.Studio.Models.WebLayout;

/// <summary>
/// Carries one layout control and its nested children as plain data for emission or assessment.
/// </summary>
/// <param name="Id">The stable control identifier.</param>
/// <param name="Type">The control type.</param>
/// <param name="Name">The control name.</param>
/// <param name="Properties">The copied authored properties.</param>
/// <param name="Placements">The placements for each breakpoint.</param>
/// <param name="Slots">The slots holding nested controls.</param>
/// <param name="NavigationItems">The navigation items in pre-order.</param>
/// <param name="InstanceClass">The instance class, if any.</param>
public sealed record WebPageLayoutControlEntry(
    Guid Id,
    string Type,
    string Name,
    IReadOnlyList<WebPageLayoutPropertyEntry> Properties,
    IReadOnlyList<WebControlPlacement> Placements,
    IReadOnlyList<WebPageLayoutSlotEntry> Slots,
    IReadOnlyList<WebNavigationBarIdentity>? NavigationItems = null,
    string? InstanceClass = null)
{
    /// <summary>
    /// Copies one layout control's placements for every breakpoint into plain data.
    /// </summary>
    /// <param name="control">The live control.</param>
    public static WebPageLayoutControlEntry From(WebControlModel control)
        => From(control, WebBreakpointInfo.All);

    /// <summary>
    /// Copies the control's properties, its placement for each breakpoint in the given order, its
    /// slots, and its navigation items in pre-order. The same breakpoint list is passed down to
    /// every nested slot and control, so the whole tree has placements for the same breakpoints.
    /// Each property value is deep-cloned, so later edits to the live control do not reach this
    /// entry. Navigation items always come out as a list, possibly empty, and never null; a
    /// separator is tagged "Separator" and any other item "Item".
    /// </summary>
    public static WebPageLayoutControlEntry From(
        WebControlModel control,
        IReadOnlyList<WebBreakpoint> breakpoints)
        => new(
            control.Id,
            control.Type,
            control.Name,
            control.Properties
                .Select(property => new WebPageLayoutPropertyEntry(
                    property.Name,
                    property.Value.DeepClone()))
                .ToArray(),
            breakpoints.Select(control.GetPlacement).ToArray(),
            control.Slots.Select(slot => WebPageLayoutSlotEntry.From(slot, breakpoints)).ToArray(),
            control.NavigationItemsPreOrder()
                .Select(item => new WebNavigationBarIdentity(
                    item.Id,
                    item.Name,
                    item.IsSeparator ? "Separator" : "Item"))
                .ToArray(),
            control.InstanceClass);

    /// <summary>
    /// Reads one copied authored property value.
    /// </summary>
    /// <param name="name">The property name.</param>
    public WebLayoutPropertyValue Property(string name)
        => Properties.First(
            property => property.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Projects this entry and its descendants in layout-document order.
    /// </summary>
    public IEnumerable<WebPageLayoutControlEntry> SelfAndDescendants()
    {
        // Pre-order walk: a parent comes before its children, and slots and their controls keep
        // their stored order. Each level nests another iterator, so very deep trees cost more per
        // item.
        yield return this;
        // A control with no slots yields only itself.
        foreach (var slot in Slots)
            foreach (var child in slot.Controls.SelectMany(child => child.SelfAndDescendants()))
                yield return child;
    }
}

/// <summary>
/// Carries one copied authored property value.
/// </summary>
/// <param name="Name">The property name.</param>
/// <param name="Value">The deep copied authored value.</param>
public sealed record WebPageLayoutPropertyEntry(string Name, WebLayoutPropertyValue Value);

/// <summary>
/// Carries one copied slot and its nested children.
/// </summary>
/// <param name="Id">The stable slot identifier.</param>
/// <param name="Name">The logical slot name.</param>
/// <param name="Caption">The human-facing slot caption.</param>
/// <param name="Controls">The controls filling the slot.</param>
public sealed record WebPageLayoutSlotEntry(
    Guid Id,
    string Name,
    string Caption,
    IReadOnlyList<WebPageLayoutControlEntry> Controls)
{
    /// <summary>
    /// Copies one live slot's placements for every breakpoint into plain data.
    /// </summary>
    /// <param name="slot">The live slot.</param>
    public static WebPageLayoutSlotEntry From(WebControlSlotModel slot)
        => From(slot, WebBreakpointInfo.All);

    /// <summary>
    /// Builds each child control with the caller's breakpoint list, so nested entries match their
    /// parent's placements.
    /// </summary>
    public static WebPageLayoutSlotEntry From(
        WebControlSlotModel slot,
        IReadOnlyList<WebBreakpoint> breakpoints)
        => new(
            slot.Id,
            slot.Name,
            slot.Caption,
            slot.Controls
                .Select(control => WebPageLayoutControlEntry.From(control, breakpoints))
                .ToArray());
}
