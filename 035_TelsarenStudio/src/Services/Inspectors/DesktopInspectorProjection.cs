/*
 * Lists the property names whose change forces the design surface to be cleared and rebuilt, and
 * defines the record that describes one inspector field: its id, model member, label, optional
 * fixed choices and optional value reader.
 */
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services.Inspectors;

/// <summary>
/// Mutable properties that require clearing and recreating the design surface.
/// </summary>
internal static class DesktopInspectorDependencies
{
    /// <summary>
    /// Ordinal comparison makes the lookup case-sensitive, so "multiline" does not match
    /// "Multiline".
    /// </summary>
    private static readonly HashSet<string> Rebuild = new(StringComparer.Ordinal)
    {
        "ControlType", "IsDefault", "IsCancel", "BaseControlType",
        "LockLeft", "LockTop", "LockRight", "LockBottom", "IsLocked",
        "ParentControlName", "ParentTabIndex", "Multiline", "ColumnCount",
        "AllowFocus", "AllowFocusRing",
        "BackdropImageAsset", "BackdropStretch",
        "UseSeconds", "Use24HourClock", "MinuteIncrement",
        "SplitterManagedControls"
    };

    /// <summary>
    /// A null property name returns false without touching the set.
    /// </summary>
    internal static bool RequiresRebuild(string property) => property is not null && Rebuild.Contains(property);
}

/// <summary>
/// One inspector property descriptor.
/// </summary>
internal sealed record InspectorField
{
    internal InspectorField(
        string id,
        string modelMember,
        string label,
        string[]? choices = null,
        Func<DesignerControlViewModel, object?>? readValue = null)
    {
        Id = id;
        ModelMember = modelMember;
        Label = label;
        // The choices are copied before being wrapped, so later edits to the caller's array do not
        // show up in the field.
        Choices = choices is null ? null : Array.AsReadOnly(choices.ToArray());
        ReadValue = readValue;
    }

    internal string Id { get; }

    internal string ModelMember { get; }

    /// <summary>
    /// Label is the only init-settable property, so a `with` expression can relabel a field while
    /// the other values stay fixed.
    /// </summary>
    internal string Label { get; init; }

    internal IReadOnlyList<string>? Choices { get; }

    internal Func<DesignerControlViewModel, object?>? ReadValue { get; }
}
