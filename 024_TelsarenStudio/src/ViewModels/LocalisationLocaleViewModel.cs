using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

// Row in the Localisation panel's locale list. `DisplayName` is the
// human-readable form of the locale identifier.
public partial class LocalisationLocaleViewModel : ObservableObject
{
    public LocalisationLocaleViewModel() { }
    public LocalisationLocaleViewModel(string identifier) { _identifier = identifier; }

    /// <summary>
    /// DisplayName is computed from Identifier, so editing the identifier must refresh it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _identifier = "";

    public string DisplayName => LocaleDisplayNames.Create(Identifier);
}
