using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Row shown in the designer's document outline (navigator). The tree mirrors
/// control hierarchy: panels are nested under their host control and every
/// control can potentially own a panel set.
/// </summary>
public partial class DesignerHierarchyNodeViewModel : ObservableObject
{
    /// <summary>
    /// Backs ControlImageSize, so every outline row requests the same 22 px square icon whatever
    /// its kind.
    /// </summary>
    private const double ControlIconSize = 22d;

    /// <summary>
    /// Set once at creation and never raised as a change; it identifies the row apart from
    /// DisplayName, which can change after the row is built.
    /// </summary>
    public string ExpansionKey { get; init; } = "";

    /// <summary>
    /// Plain observable text with no dependents, so changing it raises only its own notification.
    /// </summary>
    [ObservableProperty]
    public partial string DisplayName { get; set; } = "";

    /// <summary>
    /// HasSecondaryText is computed from this value and has no backing field, so it is raised again
    /// here; without that, bindings to it would stay stale after an edit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSecondaryText))]
    public partial string SecondaryText { get; set; } = "";

    /// <summary>
    /// Control type name of the row (e.g. "Label"); empty by default.
    /// Changing it refreshes <see cref="ControlIcon"/> and <see cref="HasControlIcon"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ControlIcon))]
    [NotifyPropertyChangedFor(nameof(HasControlIcon))]
    public partial string ControlType { get; set; } = "";

    /// <summary>
    /// Resolved vector icon matching the toolbox catalogue for <see cref="ControlType"/>;
    /// null when no icon is registered or the node is not a control row.
    /// </summary>
    public IImage? ControlIcon =>
        NodeKind == DesignerHierarchyNodeKind.Control
            ? ControlLibraryIconProvider.TryGetIcon(ControlType)
            : null;

    /// <summary>True when <see cref="ControlIcon"/> is non-null.</summary>
    public bool HasControlIcon => ControlIcon is not null;

    /// <summary>
    /// True when <see cref="SecondaryText"/> is non-whitespace; raised again
    /// whenever <see cref="SecondaryText"/> changes.
    /// </summary>
    public bool HasSecondaryText => !string.IsNullOrWhiteSpace(SecondaryText);

    /// <summary>Kind of row (root, control or panel).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ControlIcon))]
    [NotifyPropertyChangedFor(nameof(HasControlIcon))]
    [NotifyPropertyChangedFor(nameof(NameFontWeight))]
    public partial DesignerHierarchyNodeKind NodeKind { get; set; }

    /// <summary>Root control rows use bold names; nested controls and panels stay regular.</summary>
    public FontWeight NameFontWeight =>
        NodeKind == DesignerHierarchyNodeKind.Root
            ? FontWeight.Bold
            : FontWeight.Normal;

    /// <summary>Requested square size for outline type icons (22 px).</summary>
    public double ControlImageSize => ControlIconSize;

    /// <summary>True while the tree item should show expanded chevrons/children.</summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    /// <summary>Child rows (E.g. controls parented by this host).</summary>
    public ObservableCollection<DesignerHierarchyNodeViewModel> Children { get; } = new();

    /// <summary>
    /// Control backing this row (root host or child control); null for panel rows.
    /// </summary>
    public DesignerControlViewModel? Control { get; init; }

    /// <summary>
    /// For control rows, the host whose panel is active. Null for panel rows.
    /// </summary>
    public DesignerControlViewModel? PanelHost { get; init; }

    /// <summary>Zero-based panel index when this row represents a panel; otherwise -1.</summary>
    public int PanelIndex { get; init; } = -1;
}
