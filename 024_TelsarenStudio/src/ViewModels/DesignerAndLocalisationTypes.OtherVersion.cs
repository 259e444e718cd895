/*
 * Small view-model types for the designer and localisation views: a record pairing a double-click
 * action with optional events, and observable wrappers for an editable string and a locale
 * identifier.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public record DesignerDoubleClickResult(DesignerDoubleClickAction Action, List<EventDefinitionItem>? AvailableEvents = null);

public partial class EditableStringItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _value = "";

    public EditableStringItemViewModel() { }
    
    public EditableStringItemViewModel(string value) 
    {
        _value = value;
    }
}

public partial class LocalisationLocaleViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _identifier = "";

    /// <summary>
    /// Recomputed on every read, and Identifier changes also notify bindings to this name.
    /// </summary>
    public string DisplayName => LocaleDisplayNames.Create(Identifier);

    public LocalisationLocaleViewModel() { }

    public LocalisationLocaleViewModel(string identifier)
    {
        // Sets the backing field, not the generated property, so construction raises no change
        // events.
        _identifier = identifier;
    }
}
