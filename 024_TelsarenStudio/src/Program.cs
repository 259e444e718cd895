using System;
using Avalonia;

namespace Telsaren.Studio;

internal static class Program
{
    /// <summary>
    /// Starts the Studio: `Telsaren.Studio [solution path]`. With a path the solution opens at
    /// once; without one the solution chooser is shown.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
