/*
 * Avalonia application that hosts a Telsaren VM. Static properties are set before startup and
 * carry the VM, display name, icon bytes and callbacks into the app. Initialize sets the name,
 * loads the Fluent, ColorPicker, DataGrid and default control styles, then applies deployment
 * theming. OnFrameworkInitializationCompleted then sets the icon, wires the desktop lifetime,
 * activation and theme-change events, runs the pending recent-document registration, and finally
 * signals PlatformReady. While the VM is still running, a shutdown request is cancelled and the VM
 * is asked to shut down gracefully. On macOS the app can be brought to the front through direct
 * Objective-C runtime calls.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml.Styling;
using Telsaren.DesktopHosting;
using Telsaren.StdLib.Desktop;
using System.Runtime.InteropServices;

namespace Telsaren.Host.Desktop;

public class TelsarenDesktopApp : Application
{
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string className);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string selectorName);

    /// <summary>
    /// objc_msgSend is bound several times because each binding must match the target method's
    /// argument and return types. This one is for selectors that take no argument and return an
    /// object pointer.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_RetPtr(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Void_NInt(nint receiver, nint selector, nint arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Void_Byte(nint receiver, nint selector, byte arg);

    internal static Telsaren.VM.VM? Vm { get; set; }
    internal static bool HasVmFinished { get => s_hasVmFinished; set => s_hasVmFinished = value; }
    internal static string? AppDisplayName { get; set; }
    internal static byte[]? AppIconData { get; set; }
    internal static byte[]? AppWindowIconData { get; set; }
    internal static bool UseMacOSRuntimeAppIcon { get; set; }
    /// <summary>
    /// Starts unsignalled, so a thread waiting on it blocks until framework initialization
    /// completes.
    /// </summary>
    internal static readonly System.Threading.ManualResetEventSlim PlatformReady = new(false);
    internal static bool ActivateOnLaunch { get; set; }
    internal static System.Action<DesktopActivationRequest>? ActivationDispatcher { get; set; }
    internal static System.Action? InitialRecentDocumentRegistration { get; set; }
    private static bool s_didActivateOnLaunch;
    /// <summary>
    /// Volatile so a write to HasVmFinished from another thread is seen by the shutdown check.
    /// </summary>
    private static volatile bool s_hasVmFinished;

    public override void Initialize()
    {
        // A null or empty display name keeps the framework's default Name.
        if (!string.IsNullOrEmpty(AppDisplayName))
        {
            Name = AppDisplayName;
        }

        Styles.Add(new FluentTheme());
        DesktopRuntimeTheme.EnsureDefaultResources(this);
        DesktopRuntimeTheme.ApplyTextEditingLocalisationResources(this, Vm?.LocalisationProvider);

        // --- Load ColorPicker theme styles ---
        try
        {
            // The compiled XAML is loaded directly and added only if it is an IStyle. If loading
            // throws, the catch adds a StyleInclude with the same source instead.
            var colorPickerThemeUri = new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml");
            var colorPickerTheme = AvaloniaXamlLoader.Load(colorPickerThemeUri);
            if (colorPickerTheme is Avalonia.Styling.IStyle style)
            {
                Styles.Add(style);
            }
        }
        catch
        {
            Styles.Add(new StyleInclude(new Uri("avares://Telsaren.Host.Desktop"))
            {
                Source = new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml")
            });
        }

        // --- Load DataGrid theme styles ---
        try
        {
            var dataGridThemeUri = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml");
            var dataGridTheme = AvaloniaXamlLoader.Load(dataGridThemeUri);

            if (dataGridTheme is Avalonia.Styling.IStyle dgStyle)
            {
                Styles.Add(dgStyle);
            }
        }
        catch
        {
            Styles.Add(new StyleInclude(new Uri("avares://Telsaren.Host.Desktop"))
            {
                Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
            });
        }

        // These are added after the library themes, and Avalonia gives later styles precedence, so
        // they override matching library styles.
        foreach (var controlStyle in DesktopRuntimeTheme.CreateDefaultControlStyles())
        {
            Styles.Add(controlStyle);
        }

        DesktopThemeManager.ApplyDeployment(this, Vm);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        // Removing the handler before adding it keeps repeated calls from attaching it twice.
        ActualThemeVariantChanged -= OnActualThemeVariantChanged;
        ActualThemeVariantChanged += OnActualThemeVariantChanged;

        // On Windows the dedicated window icon is preferred and falls back to AppIconData.
        // Elsewhere only AppIconData is used. Null or empty data skips all icon setup, including
        // the macOS application icon.
        var startupIconData = OperatingSystem.IsWindows()
            ? AppWindowIconData ?? AppIconData
            : AppIconData;

        // Load and set the application icon
        if (startupIconData is { Length: > 0 })
        {
            try
            {
                using var iconStream = new MemoryStream(startupIconData);
                StdLibDesktopRegistry.AppIcon = new Avalonia.Controls.WindowIcon(iconStream);
            }
            catch (Exception ex)
            {
                // A bad icon only logs a warning, and startup continues.
                Console.Error.WriteLine($"Warning: failed to load app icon: {ex.Message}");
            }

            if (OperatingSystem.IsMacOS() && UseMacOSRuntimeAppIcon && AppIconData is not null)
            {
                DesktopApplicationIconAssets.TrySetMacOSApplicationIcon(AppIconData);
            }
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ConfigureClassicDesktopLifetime(desktop);
        }

        if (ApplicationLifetime is IActivatableLifetime activatableLifetime)
        {
            // Activations without a payload are dropped, so the dispatcher only sees requests that
            // carry something to handle.
            activatableLifetime.Activated += (_, args) =>
            {
                var activationRequest = DesktopActivationRequest.FromActivatedEvent(args);
                if (activationRequest?.HasActivationPayload == true)
                {
                    ActivationDispatcher?.Invoke(activationRequest);
                }
            };
        }

        // Cleared after the call so the registration runs at most once.
        InitialRecentDocumentRegistration?.Invoke();
        InitialRecentDocumentRegistration = null;

        StdLibDesktopRegistry.CaptureStartupModifierSnapshot(Vm);
        // Signalled last, so waiters see the lifetime, activation handler and modifier snapshot
        // already in place.
        PlatformReady.Set();
    }

    internal static void ConfigureClassicDesktopLifetime(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Closing windows does not end the app. Exit happens only through an explicit shutdown,
        // which the handler below ties to the VM.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.ShutdownRequested += (_, e) =>
        {
            // When deferral succeeds the request is cancelled. Otherwise host shutdown begins and
            // the VM is told to stop.
            if (TryDeferShutdownUntilVmFinishes())
            {
                e.Cancel = true;
                return;
            }

            StdLibDesktopRegistry.BeginHostShutdown(Vm);
            Vm?.RequestStop();
        };

        if (ActivateOnLaunch)
        {
            StdLibDesktopRegistry.ActivateApplicationOnWindowShow = TryActivateMacOSApplication;
        }
    }

    /// <summary>
    /// Returns false, letting shutdown proceed, when there is no VM, it is flagged finished, or its
    /// execution has ended. For example, if the VM is running, TryBeginHostShutdown returns false
    /// and execution has not ended, it requests a graceful shutdown and returns true, so the caller
    /// cancels.
    /// </summary>
    internal static bool TryDeferShutdownUntilVmFinishes()
    {
        var vm = Vm;
        if (HasVmFinished || vm == null || vm.HasExecutionEnded)
            return false;

        if (!StdLibDesktopRegistry.TryBeginHostShutdown(vm))
        {
            // Checked again because execution may have ended after the first check.
            if (vm.HasExecutionEnded)
            {
                return false;
            }

            vm.RequestGracefulShutdown();
        }

        return true;
    }

    private static void OnActualThemeVariantChanged(object? sender, EventArgs e)
    {
        // Forwards system light/dark changes to the VM.
        Vm?.NotifyAppearanceChanged();
    }

    private static void TryActivateMacOSApplication()
    {
        // Runs only on macOS and only until one attempt succeeds. The flag is set after the calls,
        // so an exception means the next window show tries again.
        if (!OperatingSystem.IsMacOS() || s_didActivateOnLaunch)
        {
            return;
        }

        try
        {
            var nsApplicationClass = objc_getClass("NSApplication");
            if (nsApplicationClass == nint.Zero)
            {
                return;
            }

            var sharedApplicationSelector = sel_registerName("sharedApplication");
            var setActivationPolicySelector = sel_registerName("setActivationPolicy:");
            var activateSelector = sel_registerName("activateIgnoringOtherApps:");

            var application = objc_msgSend_RetPtr(nsApplicationClass, sharedApplicationSelector);
            if (application == nint.Zero)
            {
                return;
            }

            // Regular policy gives the app a Dock icon and menu bar. activateIgnoringOtherApps:
            // with YES then brings it to the front.
            const nint nsApplicationActivationPolicyRegular = 0;
            objc_msgSend_Void_NInt(application, setActivationPolicySelector, nsApplicationActivationPolicyRegular);
            objc_msgSend_Void_Byte(
                application,
                activateSelector,
                1); // YES

            s_didActivateOnLaunch = true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Warning: failed to activate macOS app: {ex.Message}");
        }
    }
}
