/*
 * Carries the outcome of editing inspector behaviour: the edited property list plus optional
 * designer default width and height, left null when absent.
 */
namespace Telsaren.Studio.Models;

public sealed class InspectorBehaviourEditResult
{
    public IReadOnlyList<InspectorBehaviourProperty> Behaviour { get; init; } = [];
    public double? DesignerDefaultWidth { get; init; }
    public double? DesignerDefaultHeight { get; init; }
}

public sealed class InspectorBehaviourProperty
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Category { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    /// <summary>
    /// Properties start visible, with every text field empty rather than null.
    /// </summary>
    public bool IsVisible { get; set; } = true;
}
