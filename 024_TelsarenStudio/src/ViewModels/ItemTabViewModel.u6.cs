using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>Members the desktop inspector catalogue calls on the tab (written by u6 from its callers).</summary>
public partial class ItemTabViewModel
{
    /// <summary>Supplies the inspector properties a project control type declares (by type name); set by the window.</summary>
    public Func<string, IReadOnlyList<ResolvedInspectorProperty>>? GetProjectControlInspectorProperties { get; set; }

    /// <summary>Sets (or, with null, clears) the corner radius of the buttons as one undoable step.</summary>
    internal void ChangeDesignerButtonCornerRadius(IReadOnlyList<DesignerControlViewModel> controls, int? radius)
    {
        var before = controls
            .Where(control => HasDifferentButtonCornerRadius(control, radius))
            .Select(control => (Control: control, Before: control.ButtonCornerRadius))
            .ToList();
        if (before.Count == 0) return;
        ApplyButtonCornerRadiusState(before, radius, undo: false);
        PushPropertyUndoAction(
            () => ApplyButtonCornerRadiusState(before, radius, undo: true),
            () => ApplyButtonCornerRadiusState(before, radius, undo: false));
    }
}
