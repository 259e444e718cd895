using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public partial class DesignerControlViewModel
{
    /// <summary>
    /// The controls of the splitter's container that a Splitter moves or resizes, each with its
    /// side and behaviour (the "SplitterManagedControls" the inspector rebuilds on).
    /// </summary>
    [ObservableProperty] private IReadOnlyList<SplitterManagedControlEntry> _splitterManagedControls = [];
}
