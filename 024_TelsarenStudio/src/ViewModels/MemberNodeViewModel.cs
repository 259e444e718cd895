using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Row of an item tab's member tree: a category header, a group of method overloads, or one
/// member. Name is observable because grouped overloads are renamed after the row is built.
/// </summary>
public partial class MemberNodeViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string Name { get; set; } = "";

    public MemberNodeKind NodeKind { get; init; }

    /// <summary>The member the row stands for; null for headers and overload groups.</summary>
    public MemberInfo? MemberInfo { get; init; }

    public ObservableCollection<MemberNodeViewModel> Children { get; } = [];
}
