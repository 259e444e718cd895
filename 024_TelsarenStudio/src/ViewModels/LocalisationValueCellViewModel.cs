using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

// One translation value inside the Localisation key grid. `IsMissing`
// is true when the value is empty or whitespace.
public partial class LocalisationValueCellViewModel : ObservableObject
{
    public LocalisationValueCellViewModel() { }
    public LocalisationValueCellViewModel(string value) { _value = value; }

    /// <summary>
    /// IsMissing depends on Value, so each edit re-evaluates whether the cell counts as missing.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMissing))]
    private string _value = "";

    public bool IsMissing => string.IsNullOrWhiteSpace(Value);
}
