using System.Collections.Immutable;
using System.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

// Members the designer view (MobilePageDesignerView.Rendering.cs) calls that no piece of the first commit
// declares: the toolbar's choice lists, the viewport signal and the end of a sizing preview.
public sealed partial class MobilePageDesignerViewModel
{
    // Fit (no fixed percent) is the one choice the code names; SetZoom accepts 25–200 percent,
    // but no piece lists the fixed steps.
    public static IReadOnlyList<(string Label, double? Percent)> ZoomChoices { get; } = [("Fit", null)];

    // "Default" (the empty token) is the one choice the code names; the captured native
    // text-size tokens are not listed anywhere.
    public static IReadOnlyList<(string Label, string Token)> TextScaleChoices { get; } = [("Default", "")];

    public event Action? ViewportChanged;

    // The keyboard modes the preview options offer: the view's two labels, and the
    // "No keyboard" that KeyboardPreviewLabel falls back to.
    public static IReadOnlyList<(string Label, MobileKeyboardClassification Classification)> KeyboardChoices { get; } =
    [
        ("No keyboard", MobileKeyboardClassification.NotPresented),
        ("Docked keyboard", MobileKeyboardClassification.Docked),
        ("Floating keyboard", MobileKeyboardClassification.Floating),
    ];

    // Drops the sizing preview's copy; the live document was never touched.
    internal void EndSizingPreview() => _previewDocument = null;

    internal void UpdateSizingPreviewCanvasHeight(Guid canvasId, double height)
    {
        if (_previewDocument is null || !double.IsFinite(height)
            || !_previewDocument.Controls.TryGetValue(canvasId, out var control)) return;
        control.InitialProperties["PreferredHeight"] = Math.Clamp(Math.Round(height), 44, 1024)
            .ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal void UpdateSizingPreviewImageMaximumHeight(Guid id, double height)
    {
        if (_previewDocument is null || !double.IsFinite(height)
            || !_previewDocument.Controls.TryGetValue(id, out var control)) return;
        control.Sizing = control.Sizing with { ImageMaximumHeight = Math.Clamp(Math.Round(height), 44, 1024) };
    }

    // A layout diagnostic as the notice list shows it: its own message (no other wording is in
    // the first commit).
    private static string FriendlyNotice(MobileLayoutValidationError notice) => notice.Message;

    // The empty exclusion set ResolveDropTarget substitutes for "nothing excluded".
    private static readonly ISet<Guid> NoExcludedIds = ImmutableHashSet<Guid>.Empty;

    // A page rename reaches the hierarchy's page row; other page changes are not the view
    // model's to follow here.
    private void OnPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SourceFile.Name) || _observedPageName == _page.Name) return;
        _observedPageName = _page.Name;
        OnPropertyChanged(nameof(PageName));
        RebuildHierarchy();
        LayoutChanged?.Invoke();
    }

    // The outline the hierarchy view shows: the page, then its groups in slot order beside it,
    // and in each group its rows, columns and controls in document order (expanders with their
    // children).
    private void RebuildHierarchy()
    {
        var document = _document;
        if (document is null)
        {
            _hierarchyNodes = Array.Empty<MobileDesignerHierarchyNode>();
            return;
        }
        var compactOrder = document.ControlIdsCompactOrder()
            .Select((id, index) => (id, index))
            .ToDictionary(entry => entry.id, entry => entry.index);

        MobileDesignerHierarchyNode[] Children(IEnumerable<Guid> ids, MobileLayoutGroupSlot group) =>
            ids.Select(id => Node(id, group)).OfType<MobileDesignerHierarchyNode>().ToArray();

        MobileDesignerHierarchyNode? Node(Guid id, MobileLayoutGroupSlot group)
        {
            int? order = compactOrder.TryGetValue(id, out var index) ? index : null;
            if (document.Rows.TryGetValue(id, out var row))
                return new(MobileDesignerHierarchyNodeKind.Row, id, row.Name, null, group, order, row.IsDesignerLocked)
                    { Children = Children(row.ChildIds, group) };
            if (document.Columns.TryGetValue(id, out var column))
                return new(MobileDesignerHierarchyNodeKind.Column, id, column.Name, null, group, order, column.IsDesignerLocked)
                    { Children = Children(column.ChildIds, group) };
            if (!document.Controls.TryGetValue(id, out var control)) return null;
            return new(MobileDesignerHierarchyNodeKind.Control, id, control.Name, control.Type, group, order, control.IsDesignerLocked)
            {
                InstanceClass = control.InstanceClass,
                Children = control.IsExpander ? Children(control.ExpanderChildIds, group) : [],
            };
        }

        var groups = Enum.GetValues<MobileLayoutGroupSlot>()
            .Select(slot => new MobileDesignerHierarchyNode(MobileDesignerHierarchyNodeKind.Group, null, slot.ToString(),
                null, slot, null) { Children = Children(document.ControlIdsForSlot(slot), slot) })
            .ToArray();
        _hierarchyNodes = [new MobileDesignerHierarchyNode(MobileDesignerHierarchyNodeKind.Page, null, PageName, null, null, null),
            .. groups];
    }
}
