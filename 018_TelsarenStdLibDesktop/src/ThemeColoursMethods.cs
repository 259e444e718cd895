using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Reads a theme colour role from the resources in force: the Fluent resource each role stands
/// for, in the light or dark variant.
/// </summary>
internal static class ThemeColoursMethods
{
    internal static Color GetThemeColour(this IResourceNode resources, ThemeVariant variant, ThemeColourRole role) =>
        resources.TryGetResource(ResourceKey(role), variant, out var value) ? ToColour(value) : Colors.Transparent;

    /// <summary>The role's colour in the element's own light or dark variant.</summary>
    internal static Color GetThemeColour(this StyledElement element, ThemeColourRole role) =>
        element.TryFindResource(ResourceKey(role), element.ActualThemeVariant, out var value) ||
        Application.Current?.TryFindResource(ResourceKey(role), element.ActualThemeVariant, out value) == true
            ? ToColour(value) : Colors.Transparent;

    private static string ResourceKey(ThemeColourRole role) => role switch
    {
        ThemeColourRole.WindowBackground => "SystemRegionColor",
        ThemeColourRole.ControlBackground => "ButtonBackground",
        ThemeColourRole.ControlBorder => "TextControlBorderBrush",
        ThemeColourRole.LabelText => "SystemBaseHighColor",
        ThemeColourRole.FocusRing => "SystemControlFocusVisualPrimaryBrush",
        ThemeColourRole.SelectionBackground => "SystemControlHighlightListAccentLowBrush",
        ThemeColourRole.SelectionText => "SystemBaseHighColor",
        _ => "SystemAccentColor",
    };

    private static Color ToColour(object? value) => value switch
    {
        Color colour => colour,
        ISolidColorBrush brush => brush.Color,
        _ => Colors.Transparent,
    };
}
