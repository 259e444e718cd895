using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

// One row of the Localisation key grid: the key plus one cell per locale column.
public partial class LocalisationKeyRowViewModel : ObservableObject
{
    public LocalisationKeyRowViewModel() { }
    public LocalisationKeyRowViewModel(string key) { _key = key; }

    [ObservableProperty]
    private string _key = "";

    /// <summary>
    /// Cells are expected in the same order as the locale columns; the row itself does not enforce
    /// the count.
    /// </summary>
    public ObservableCollection<LocalisationValueCellViewModel> Values { get; } = new();
}
