using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Telsaren.StdLib.Desktop.Tests.TestApp))]
// Each test registers the desktop library on a VM of its own, and the registry's enum table is shared.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telsaren.StdLib.Desktop.Tests;

public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
