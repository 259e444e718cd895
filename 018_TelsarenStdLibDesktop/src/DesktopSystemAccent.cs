using System.Linq;
using Avalonia.Media;
using Avalonia.Platform;
using Telsaren.AppThemes;

namespace Telsaren.StdLib.Desktop;

/// <summary>Binds `SystemAccent` in every theme mapping to the OS accent.</summary>
internal static class DesktopSystemAccent
{
    /// <summary>Reads the platform accent, falling back to the default when none is available.</summary>
    internal static Color Read(IPlatformSettings? settings) => Resolve(settings?.GetColorValues().AccentColor1);

    internal static Color Resolve(Color? colour)
    {
        // Avalonia reports fully transparent black when no accent is available.
        if (colour is not { A: > 0 } accent)
            return Color.Parse("#FF0078D7");
        // Alpha is dropped, so (128, 10, 20, 30) becomes opaque (255, 10, 20, 30).
        return Color.FromRgb(accent.R, accent.G, accent.B);
    }

    /// <summary>
    /// True when either variant has an exact "SystemAccent" value in its foundations or any recipe.
    /// </summary>
    internal static bool IsUsed(CompiledAppTheme theme) => new[] { theme.Light, theme.Dark }.Any(variant =>
        variant.Foundations.Values.Contains("SystemAccent") ||
        variant.Recipes.Any(recipe => recipe.Values.Values.Contains("SystemAccent")));
}
