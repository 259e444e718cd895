using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// A row of the Web page designer's outline: the page, a control, a slot of a container, a
/// component or a navigation item.
/// </summary>
public sealed partial class WebDesignerHierarchyNodeViewModel : ObservableObject
{
    public WebDesignerHierarchyNodeViewModel(
        string displayName,
        WebDesignerHierarchyNodeKind kind,
        WebDesignerItemViewModel? control = null,
        Guid? slotId = null,
        WebDesignerItemViewModel? surfaceOwner = null,
        WebComponentItemViewModel? component = null,
        Guid? navigationItemId = null)
    {
        DisplayName = displayName;
        NodeKind = kind;
        Control = control;
        SlotId = slotId;
        OwnerControl = surfaceOwner;
        Component = component;
        NavigationItemId = navigationItemId;
    }

    // The page row follows a page rename (WebPageDesignerViewModel.OnPagePropertyChanged).
    [ObservableProperty]
    public partial string DisplayName { get; set; }
    public WebDesignerHierarchyNodeKind NodeKind { get; }
    public WebDesignerItemViewModel? Control { get; }
    public Guid? SlotId { get; }
    /// <summary>The control that owns this slot or navigation item.</summary>
    public WebDesignerItemViewModel? OwnerControl { get; }
    public WebComponentItemViewModel? Component { get; }
    public Guid? NavigationItemId { get; }

    /// <summary>The page and the slots of containers are surfaces that controls are placed on.</summary>
    public bool IsSurface => NodeKind is WebDesignerHierarchyNodeKind.Page or WebDesignerHierarchyNodeKind.Slot;

    public ObservableCollection<WebDesignerHierarchyNodeViewModel> Children { get; } = [];

    [ObservableProperty]
    public partial bool IsExpanded { get; set; } = true;
}
