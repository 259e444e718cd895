using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>Members the desktop inspector catalogue and the toolbar editor call on the tab.</summary>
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

    /// <summary>
    /// Makes sure this window's code holds the handler Sub the toolbar editor binds (owner name, "_",
    /// event name; toolbar and menu events take no parameters), as one undoable code change. An
    /// existing method of that name is left as it is.
    /// </summary>
    internal void AddToolbarEventHandler(string ownerName, string eventName)
    {
        var methodName = ownerName + "_" + eventName;
        var before = _sourceFile.Code;
        var parsed = _parser.Parse(before);
        if (parsed is null || parsed.Members.OfType<MethodMemberInfo>().Any(method =>
                method.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)))
            return;
        var indent = parsed.Members.FirstOrDefault() is { } first
            ? first.OpenerText[..(first.OpenerText.Length - first.OpenerText.TrimStart().Length)]
            : "    ";
        parsed.Members.Add(new MethodMemberInfo
        {
            Kind = MemberKind.Sub,
            Name = methodName,
            OpenerText = $"{indent}Sub {methodName}()",
            CloserText = $"{indent}End Sub"
        });
        var after = _parser.Reassemble(parsed);
        ApplyUpdatedSourceCode(after, null);
        _undoManager.Push(new DesignerChangeUndoAction(
            () => ApplyUpdatedSourceCode(before, null),
            () => ApplyUpdatedSourceCode(after, null)));
    }
}
