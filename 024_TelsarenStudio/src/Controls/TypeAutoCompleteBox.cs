using System.Collections.Generic;
using Avalonia.Controls;

namespace Telsaren.Studio.Controls;

/// <summary>
/// A type-name field that suggests the type names of the open solution as the user types.
/// </summary>
public class TypeAutoCompleteBox : AutoCompleteBox
{
    public TypeAutoCompleteBox()
    {
        FilterMode = AutoCompleteFilterMode.StartsWith;
    }

    protected override Type StyleKeyOverride => typeof(AutoCompleteBox);

    /// <summary>
    /// The names offered as suggestions.
    /// </summary>
    public IEnumerable<string>? TypeNames
    {
        get => ItemsSource as IEnumerable<string>;
        set => ItemsSource = value;
    }
}
