namespace Telsaren.Studio;

public partial class App
{
    // The build shown in the main window's title: this assembly's version.
    internal static string BundleVersion => typeof(App).Assembly.GetName().Version?.ToString() ?? "0";
}
