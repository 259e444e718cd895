using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

/// <summary>The app's fonts: with an application theme, text takes the theme's font family.</summary>
internal static class FontsMethods
{
    /// <summary>Makes the theme's font family the default for the app's text.</summary>
    internal static void UseApplicationTheme(VM.VM vm, Application application)
    {
        if (application.TryGetResource(DesktopThemeResources.Key("FontFamily"), application.ActualThemeVariant, out var value) &&
            value is FontFamily family)
            application.Resources["ContentControlThemeFontFamily"] = family;
    }
}
