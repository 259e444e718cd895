/*
 * Hosts a Telsaren VM's desktop UI as an Avalonia application, configured through static
 * properties that are read during startup. Initialize installs the Fluent theme, default resources
 * and the ColorPicker and DataGrid styles, then the deployment theme.
 * OnFrameworkInitializationCompleted loads the icon, wires shutdown, activation and theme-change
 * handling, runs the one-shot recent-document registration and finally sets PlatformReady. While
 * the VM is still running, shutdown requests are cancelled and the VM is asked to wind down
 * instead.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Telsaren.StdLib.Desktop;
using Telsaren.VM;

namespace Telsaren.Host.Desktop;

public class TelsarenDesktopApp : Application
{
    /// <summary>
    /// Starts unset and is set only as the final step of OnFrameworkInitializationCompleted, so a
    /// thread waiting on it resumes only after all platform wiring is done.
    /// </summary>
    internal static readonly ManualResetEventSlim PlatformReady = new(false);
    internal static VM.VM? Vm { get; set; }
    /// <summary>
    /// Volatile so the read in TryDeferShutdownUntilVmFinishes sees a write made on another thread
    /// without taking a lock.
    /// </summary>
    private static volatile bool s_hasVmFinished;
    internal static bool HasVmFinished
    {
        get => s_hasVmFinished;
        set => s_hasVmFinished = value;
    }
    internal static string? AppDisplayName { get; set; }
    internal static byte[]? AppIconData { get; set; }
    internal static byte[]? AppWindowIconData { get; set; }
    internal static bool UseMacOSRuntimeAppIcon { get; set; }
    internal static bool ActivateOnLaunch { get; set; }
    internal static Action<DesktopActivationRequest>? ActivationDispatcher { get; set; }
    internal static Action? InitialRecentDocumentRegistration { get; set; }

    public override void Initialize()
    {
        if (!string.IsNullOrEmpty(AppDisplayName)) Name = AppDisplayName;
        Styles.Add(new FluentTheme());
        DesktopRuntimeTheme.EnsureDefaultResources(this);
        DesktopRuntimeTheme.ApplyTextEditingLocalisationResources(this, Vm?.LocalisationProvider);
        try
        {
            // If loading the theme directly throws, the catch adds a StyleInclude with the same
            // source instead, so startup continues either way.
            var colorPickerFluentTheme = AvaloniaXamlLoader.Load(new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml")) as IStyle;
            if (colorPickerFluentTheme is not null) Styles.Add(colorPickerFluentTheme);
        }
        catch
        {
            Styles.Add(new StyleInclude(new Uri("avares://Telsaren.Host.Desktop"))
            {
                Source = new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml")
            });
        }
        try
        {
            var dataGridFluentTheme = AvaloniaXamlLoader.Load(new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")) as IStyle;
            if (dataGridFluentTheme is not null) Styles.Add(dataGridFluentTheme);
        }
        catch
        {
            Styles.Add(new StyleInclude(new Uri("avares://Telsaren.Host.Desktop"))
            {
                Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
            });
        }
        // Added after the library themes, and the deployment theme after these, so later styles
        // win where selectors overlap.
        foreach (var style in DesktopRuntimeTheme.CreateDefaultControlStyles()) Styles.Add(style);
        DesktopThemeManager.ApplyDeployment(this, Vm);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        // Removing before adding keeps a single subscription even if this method runs more than
        // once.
        ActualThemeVariantChanged -= OnActualThemeVariantChanged;
        ActualThemeVariantChanged += OnActualThemeVariantChanged;
        // On Windows the window-specific icon is preferred and AppIconData is the fallback; other
        // platforms use AppIconData only. A null or empty array skips icon setup.
        var iconData = OperatingSystem.IsWindows() ? (AppWindowIconData ?? AppIconData) : AppIconData;
        if (iconData is not null && iconData.Length > 0)
        {
            try
            {
                using var stream = new MemoryStream(iconData);
                StdLibDesktopRegistry.AppIcon = new WindowIcon(stream);
            }
            catch (Exception ex)
            {
                // A bad icon is only reported; startup goes on without it.
                Console.Error.WriteLine($"Warning: failed to load app icon: {ex.Message}");
            }
            if (OperatingSystem.IsMacOS() && UseMacOSRuntimeAppIcon && AppIconData is not null)
                Telsaren.DesktopHosting.DesktopApplicationIconAssets.TrySetMacOSApplicationIcon(AppIconData);
        }
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ConfigureClassicDesktopLifetime(desktop);
        }
        if (ApplicationLifetime is IActivatableLifetime activatable)
        {
            activatable.Activated += (_, args) =>
            {
                var activation = DesktopActivationRequest.FromActivatedEvent(args);
                // Activations without a payload are dropped before reaching the dispatcher.
                if (activation?.HasActivationPayload == true) ActivationDispatcher?.Invoke(activation);
            };
        }
        InitialRecentDocumentRegistration?.Invoke();
        // Cleared after running so the registration cannot happen a second time.
        InitialRecentDocumentRegistration = null;
        StdLibDesktopRegistry.CaptureStartupModifierSnapshot(Vm);
        PlatformReady.Set();
    }

    internal static void ConfigureClassicDesktopLifetime(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Closing the last window does not end the app; shutdown goes through ShutdownRequested
        // below.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.ShutdownRequested += (_, e) =>
        {
            // True means the VM was asked to finish, so this request is cancelled; false means the
            // host shuts down now and the VM is told to stop.
            if (TryDeferShutdownUntilVmFinishes())
            {
                e.Cancel = true;
            }
            else
            {
                StdLibDesktopRegistry.BeginHostShutdown(Vm);
                Vm?.RequestStop();
            }
        };
        if (ActivateOnLaunch && Vm is { } activatableVm)
            StdLibDesktopRegistry.EnableMacOSLaunchActivation(activatableVm);
    }

    internal static bool TryDeferShutdownUntilVmFinishes()
    {
        var vm = Vm;
        // Nothing to wait for, so the caller lets shutdown proceed.
        if (HasVmFinished || vm is null || vm.HasExecutionEnded) return false;
        // If host shutdown cannot begin, the VM is rechecked in case it ended meanwhile; otherwise
        // it gets a graceful-shutdown request. In both non-ended paths the current request is
        // cancelled.
        if (!StdLibDesktopRegistry.TryBeginHostShutdown(vm))
        {
            if (vm.HasExecutionEnded) return false;
            vm.RequestGracefulShutdown();
        }
        return true;
    }

    /// <summary>
    /// Theme variant changes are forwarded to the VM, if one is set.
    /// </summary>
    private static void OnActualThemeVariantChanged(object? sender, EventArgs e) => Vm?.NotifyAppearanceChanged();
}
