/*
 * Finds the platform accent colour, with a fixed fallback, and checks whether a compiled theme
 * refers to it.
 */
using System.Linq;
using global::Avalonia.Media;
using global::Avalonia.Platform;
using Telsaren.AppThemes;

namespace Telsaren.StdLib.Desktop;

internal static class DesktopSystemAccent
{
    internal static Color Read(IPlatformSettings? settings)
    {
        return Resolve(settings?.GetColorValues().AccentColor1);
    }

    internal static Color Resolve(Color? colour)
    {
        // A null or fully transparent colour uses the fallback; otherwise alpha becomes opaque,
        // e.g. A=128,R=10,G=20,B=30 gives A=255,R=10,G=20,B=30.
        return colour is { A: > 0 } actual
            ? Color.FromRgb(actual.R, actual.G, actual.B)
            : Color.Parse("#FF0078D7");
    }

    internal static bool IsUsed(CompiledAppTheme theme)
    {
        return new[] { theme.Light, theme.Dark }.Any(variant =>
            variant.Foundations.Values.Contains("SystemAccent") ||
            variant.Recipes.Any(recipe => recipe.Values.Values.Contains("SystemAccent")));
    }
}
