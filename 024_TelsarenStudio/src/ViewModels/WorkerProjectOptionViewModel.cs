/*
 * Option entry for a worker project: Id and Name are fixed at construction, while IsSelected is
 * observable and can change later.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public partial class WorkerProjectOptionViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public WorkerProjectOptionViewModel(string id, string name, bool isSelected)
    {
        Id = id;
        Name = name;
        _isSelected = isSelected;
    }

    public string Id { get; }
    public string Name { get; }
}
