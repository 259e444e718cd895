/*
 * Registers a headless Avalonia application for the assembly, so the Avalonia test attributes run
 * without a display.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Telsaren.AppThemes.Tests.TestApp))]

namespace Telsaren.AppThemes.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
