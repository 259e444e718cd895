/*
 * Registers a headless Avalonia application for the video tests, so they run with no real window
 * or display.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Telsaren.StdLib.Desktop.Video.Tests.TestApp))]

namespace Telsaren.StdLib.Desktop.Video.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
