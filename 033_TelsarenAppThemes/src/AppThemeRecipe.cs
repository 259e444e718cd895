using System.Collections.Immutable;

namespace Telsaren.AppThemes;

/// <summary>
/// One dependency group in a variant: a (Family, Part, Variant, State) target
/// plus the assignments tracked against it.
/// </summary>
public sealed record AppThemeRecipe
{
    /// <summary>Control-theme target family.</summary>
    public string Family { get; init; } = "Buttons";

    /// <summary>Target part ID within Family (e.g. "Surface").</summary>
    public string Part { get; init; } = "Surface";

    /// <summary>Target variant within Family (e.g. "Default").</summary>
    public string Variant { get; init; } = "Default";

    /// <summary>
    /// With Family, Part and Variant this names the target, so by default a recipe aims at the
    /// Buttons Surface part, Default variant, in the Default state.
    /// </summary>
    public ThemeControlState State { get; init; } = ThemeControlState.Default;

    /// <summary>
    /// Assignment key -> raw value for this group's assignments.
    /// </summary>
    public ImmutableSortedDictionary<string, string> Values { get; init; } = ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal);
}
