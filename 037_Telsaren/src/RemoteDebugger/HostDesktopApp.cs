/*
 * An Avalonia application that loads control styles and theme resources during initialization,
 * then, once the framework is ready, forwards theme-variant changes to the static VM, sets macOS
 * shutdown handling and an optional app icon, and finally signals PlatformReady. Vm and
 * AppIconData are static and are read during these two callbacks, so they need to be assigned
 * before the framework starts.
 */
namespace Telsaren.RemoteDebugger;

internal class HostDesktopApp : global::Avalonia.Application
{
    /// <summary>
    /// Starts unset and is set once, as the last step of OnFrameworkInitializationCompleted, so a
    /// waiter is released only after icon and lifetime setup.
    /// </summary>
    internal static readonly System.Threading.ManualResetEventSlim PlatformReady = new(false);
    internal static global::Telsaren.VM.VM Vm { get; set; } = null!;
    internal static byte[]? AppIconData { get; set; }

    public override void Initialize()
    {
        Styles.Add(new global::Avalonia.Themes.Fluent.FluentTheme());
        global::Telsaren.StdLib.Desktop.DesktopRuntimeTheme.EnsureDefaultResources(this);
        // Failures loading optional control themes are swallowed, so the app still starts without
        // them.
        try
        {
            Styles.Add(new global::Avalonia.Markup.Xaml.Styling.StyleInclude(new System.Uri("avares://Telsaren.RemoteDebugger"))
            {
                Source = new System.Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml")
            });
        }
        catch
        {
        }
        try
        {
            if (global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(new System.Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")) is global::Avalonia.Styling.IStyle dataGridStyle)
                Styles.Add(dataGridStyle);
        }
        catch
        {
            // If loading the DataGrid theme directly throws, the same resource is retried as a
            // StyleInclude.
            try
            {
                Styles.Add(new global::Avalonia.Markup.Xaml.Styling.StyleInclude(new System.Uri("avares://Telsaren.RemoteDebugger"))
                {
                    Source = new System.Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
                });
            }
            catch
            {
            }
        }

        foreach (var style in global::Telsaren.StdLib.Desktop.DesktopRuntimeTheme.CreateDefaultControlStyles())
            Styles.Add(style);
        // Applied after the default control styles are added.
        global::Telsaren.StdLib.Desktop.DesktopThemeManager.ApplyDeployment(this, Vm!);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        // Removing before adding keeps a single subscription even if this method runs more than
        // once.
        ActualThemeVariantChanged -= OnActualThemeVariantChanged;
        ActualThemeVariantChanged += OnActualThemeVariantChanged;
        if (global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(global::System.Runtime.InteropServices.OSPlatform.OSX) &&
            ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime classicLifetime)
        {
            // On macOS, closing windows no longer ends the app, and a shutdown request asks the VM
            // to stop.
            classicLifetime.ShutdownMode = global::Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            classicLifetime.ShutdownRequested += (_, _) => Vm?.RequestStop();
        }

        // A null or empty array skips all icon setup.
        if (AppIconData is { Length: > 0 })
        {
            using var ms = new System.IO.MemoryStream(AppIconData);
            global::Telsaren.StdLib.Desktop.StdLibDesktopRegistry.AppIcon = new global::Avalonia.Controls.WindowIcon(ms);
            if (System.OperatingSystem.IsMacOS())
                global::Telsaren.DesktopHosting.DesktopApplicationIconAssets.TrySetMacOSApplicationIcon(AppIconData);
        }
        PlatformReady.Set();
    }

    private static void OnActualThemeVariantChanged(object? sender, System.EventArgs e)
        => Vm?.NotifyAppearanceChanged();
}
