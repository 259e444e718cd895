namespace Telsaren.Studio.Models;

/// <summary>
/// Pairs the base control's default size with the optional per-control DefaultWidth/DefaultHeight,
/// each of which can be present or absent on its own.
/// </summary>
public sealed record InspectorBehaviourDesignerDefaults(
    string BaseControlType,
    double BaseDefaultWidth,
    double BaseDefaultHeight,
    double? DefaultWidth,
    double? DefaultHeight);

/// <summary>
/// A control-behaviour property shown in the inspector's Inspector section. Unlike a directly editable
/// property it has no single settable field: editing it routes through
/// <see cref="Services.IInspectorBehaviourService"/> into source — <c>Behaviour</c> writes the
/// designer's default constructor enum, <c>DesignerDefaultWidth</c>/<c>DesignerDefaultHeight</c> write
/// <c>@DefaultWidth</c>/<c>@DefaultHeight</c>. <see cref="DefaultValue"/> is the recognised-but-omitted form
/// ("Fill", "Center") shown in the combo when the annotation is absent; a numeric property's default is the
/// control's native default and is carried only for design-surface rendering.
/// </summary>
public sealed class InspectorBehaviourProperty
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Category { get; set; } = "";
    public string DefaultValue { get; set; } = "";

    /// <summary>
    /// Whether the property is meaningful for the selected control's type. The builder always yields the full
    /// documented set; the inspector re-evaluates visibility from the selected control (<c>TableView.SelectionKind</c>
    /// value type, etc.) and rebinds the shown ones to the control's source-resolved value.
    /// </summary>
    public bool IsVisible { get; set; } = true;
}

/// <summary>
/// The outcome of editing a designer behaviour property. A <c>@DefaultWidth</c>/<c>@DefaultHeight</c> change
/// is nullable so a cleared property applies at design time even though clearing via
/// <see cref="Services.IInspectorBehaviourService"/> reports false (the headless behaviour editor rejects
/// clears, so an MCP override cannot be removed).
/// </summary>
public sealed class InspectorBehaviourEditResult
{
    /// <summary>
    /// Starts as an empty array, never null, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<InspectorBehaviourProperty> Behaviour { get; init; } = Array.Empty<InspectorBehaviourProperty>();
    /// <summary>
    /// Null is a result in its own right: it carries a cleared size to the design surface.
    /// </summary>
    public double? DesignerDefaultWidth { get; init; }
    public double? DesignerDefaultHeight { get; init; }
}
