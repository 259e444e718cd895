/*
 * Registers TestApp as the application for the Avalonia headless xUnit tests, built on the
 * headless platform with default options so no real window system is needed.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Telsaren.Runtime.UI.Tests.TestApp))]

namespace Telsaren.Runtime.UI.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
