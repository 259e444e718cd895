using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// One row in the enum-type designer's value list: the value's
/// <see cref="Name"/> and an optional <see cref="ExplicitValue"/>.
/// </summary>
public partial class EnumValueViewModel : ObservableObject
{
    /// <summary>
    /// User-facing name of the enum value (e.g. <c>Left</c>).
    /// </summary>
    [ObservableProperty]
    public partial string Name { get; set; } = "";

    /// <summary>
    /// Optional explicit value, bound to the row's value TextBox;
    /// empty when no explicit value is given.
    /// </summary>
    [ObservableProperty]
    public partial string ExplicitValue { get; set; } = "";
}
