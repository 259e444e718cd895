// The GroupBox's outline as the runtime draws it, written from its callers (the studio's window designer
// draws group boxes as the runtime does): a value the app set wins, anything else comes from the theme.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

internal static class GroupBoxMethods
{
    private const string Family = "ContainersAndTabs";
    private const string Part = "Border";

    internal static (Color BorderColour, Thickness BorderThickness, CornerRadius CornerRadius) ResolveBorderAppearance(
        Control probe,
        bool hasBorderColour, uint borderColour,
        bool hasBorderThickness, int borderThickness,
        bool hasCornerRadius, int cornerRadius)
    {
        var colour = hasBorderColour
            ? Color.FromUInt32(borderColour)
            : DesktopThemeManager.PartColour(probe, Family, Part, "BorderColour",
                DesktopThemeManager.SemanticColour(probe, "ControlBorder", Color.FromUInt32(borderColour)));
        var thickness = hasBorderThickness
            ? new Thickness(borderThickness)
            : DesktopThemeManager.PartValue(probe, Family, Part, "BorderThickness", null) as Thickness? ?? new Thickness(borderThickness);
        var radius = hasCornerRadius
            ? new CornerRadius(cornerRadius)
            : DesktopThemeManager.PartValue(probe, Family, Part, "CornerRadius", null) as CornerRadius? ?? new CornerRadius(cornerRadius);
        return (colour, thickness, radius);
    }
}
