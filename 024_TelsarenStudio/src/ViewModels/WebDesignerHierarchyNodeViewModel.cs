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
        Kind = kind;
        Control = control;
        SlotId = slotId;
        SurfaceOwner = surfaceOwner;
        Component = component;
        NavigationItemId = navigationItemId;
    }

    public string DisplayName { get; }
    public WebDesignerHierarchyNodeKind Kind { get; }
    public WebDesignerItemViewModel? Control { get; }
    public Guid? SlotId { get; }
    public WebDesignerItemViewModel? SurfaceOwner { get; }
    public WebComponentItemViewModel? Component { get; }
    public Guid? NavigationItemId { get; }

    public ObservableCollection<WebDesignerHierarchyNodeViewModel> Children { get; } = [];

    [ObservableProperty]
    public partial bool IsExpanded { get; set; } = true;
}
