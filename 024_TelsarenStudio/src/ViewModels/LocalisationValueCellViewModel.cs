using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

// One translation value inside the Localisation key grid.
public partial class LocalisationValueCellViewModel : ObservableObject
{
    public LocalisationValueCellViewModel() { }
    public LocalisationValueCellViewModel(string value) { _value = value; }
}
