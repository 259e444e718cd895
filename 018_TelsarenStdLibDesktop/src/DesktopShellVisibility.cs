/*
 * Controls whether the running app appears in the macOS Dock or in the Windows/Linux taskbar. On
 * macOS it reads and writes the shared application's activation policy through Objective-C
 * messages. On Windows and Linux it keeps a per-VM visibility flag plus the set of tracked windows
 * that flag is pushed to. Set and TrackWindow also keep the application badge in step with shell
 * visibility. TryActivateMacOSApplication stops after its first successful run and keeps any
 * policy Set has already chosen.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>Native desktop shell visibility. On macOS this is process-wide;
/// Avalonia owns one Dock item, while Windows and Linux expose per-window taskbar entries.</summary>
internal static class DesktopShellVisibility
{
    /// <summary>
    /// These are the NSApplication activation policy values: Regular shows a Dock icon and
    /// Accessory hides it.
    /// </summary>
    const nint Regular = 0;
    const nint Accessory = 1;
    /// <summary>
    /// Set raises this flag so launch activation does not force the policy back to Regular.
    /// </summary>
    static bool s_hasExplicitMacPolicy;
    static bool s_didActivateOnLaunch;

    /// <summary>
    /// Entries are created lazily per VM with Visible starting true, and they disappear along with
    /// their VM.
    /// </summary>
    static readonly ConditionalWeakTable<VM.VM, WindowTaskbarVisibility> TaskbarByVm = new();

    static bool UsesWindowTaskbar => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    /// <summary>Current shell identity. Unsupported platforms fail instead of fabricating a value.</summary>
    internal static bool Get(VM.VM vm)
    {
        if (OperatingSystem.IsMacOS())
            return MacObjectiveC.SendNInt(GetMacApplication(), "activationPolicy") == Regular;
        if (UsesWindowTaskbar)
            return TaskbarByVm.GetOrCreateValue(vm).Visible;

        throw new RuntimeError("ShowInDockOrTaskbar is unavailable on this desktop platform.", SourceLocation.None);
    }

    /// <summary>Set process-wide on macOS, or set future cross-platform open windows on Windows/Linux.</summary>
    internal static void Set(VM.VM vm, bool visible)
    {
        if (OperatingSystem.IsMacOS())
        {
            var app = GetMacApplication();
            var desired = visible ? Regular : Accessory;
            // The setter is called only when the current policy differs, and a false reply from
            // macOS becomes a runtime error.
            if (MacObjectiveC.SendNInt(app, "activationPolicy") != desired && !TrySetMacPolicy(app, desired))
                throw new RuntimeError("macOS rejected the requested Dock visibility.", SourceLocation.None);
            s_hasExplicitMacPolicy = true;
            DesktopApplicationBadge.SetShellVisible(vm, visible);
            return;
        }
        if (!UsesWindowTaskbar)
            throw new RuntimeError("ShowInDockOrTaskbar is unavailable on this desktop platform.", SourceLocation.None);

        // The badge is switched off before windows leave the taskbar and switched on only after
        // they return.
        if (!visible)
            DesktopApplicationBadge.SetShellVisible(vm, false);
        TaskbarByVm.GetOrCreateValue(vm).SetVisible(visible);
        if (visible)
            DesktopApplicationBadge.SetShellVisible(vm, true);
    }

    /// <summary>Let newly opened Windows/Linux windows match the application setting.</summary>
    internal static void TrackWindow(VM.VM vm, Window window)
    {
        // Windows opened with ShowInTaskbar false are never tracked, so a later Set cannot put
        // them on the taskbar.
        if (UsesWindowTaskbar && window.ShowInTaskbar)
        {
            TaskbarByVm.GetOrCreateValue(vm).Add(window);
            DesktopApplicationBadge.TrackWindow(vm, window);
        }
    }

    /// <summary>Activation is platform shell behavior for native `objosh foo.obj` launches.</summary>
    internal static void TryActivateMacOSApplication(VM.VM vm)
    {
        if (!OperatingSystem.IsMacOS() || s_didActivateOnLaunch) return;
        try
        {
            var app = GetMacApplication();
            // Regular is forced only when Set has not chosen a policy, and a rejection here
            // produces just a warning.
            if (!s_hasExplicitMacPolicy && MacObjectiveC.SendNInt(app, "activationPolicy") != Regular && !TrySetMacPolicy(app, Regular))
                Console.Error.WriteLine("Warning: macOS rejected regular activation at launch.");
            MacObjectiveC.SendVoid(app, "activateIgnoringOtherApps:", true);
            // The badge follows the policy actually in effect after activation.
            DesktopApplicationBadge.SetShellVisible(vm, MacObjectiveC.SendNInt(app, "activationPolicy") == Regular);
            // This is reached only on success, so a call that threw can be retried later.
            s_didActivateOnLaunch = true;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Warning: failed to activate macOS app: " + exception.Message);
        }
    }

    static nint GetMacApplication()
    {
        var app = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSApplication"), "sharedApplication");
        // A zero handle means no shared NSApplication exists.
        if (app == nint.Zero) throw new RuntimeError("ShowInDockOrTaskbar requires an active macOS desktop host.", SourceLocation.None);
        return app;
    }

    static bool TrySetMacPolicy(nint app, nint policy) => MacObjectiveC.SendBool(app, "setActivationPolicy:", policy);

    sealed class WindowTaskbarVisibility
    {
        /// <summary>
        /// A single shared value is stored for every window because the table serves only as a weak
        /// set.
        /// </summary>
        static readonly object Tracked = new();
        readonly ConditionalWeakTable<Window, object> _windows = new();

        internal bool Visible { get; private set; } = true;

        internal void Add(Window window)
        {
            // ConditionalWeakTable.Add throws if the window is already present, so each window
            // must be added only once.
            _windows.Add(window, Tracked);
            window.ShowInTaskbar = Visible;
        }

        internal void SetVisible(bool visible)
        {
            if (Visible == visible) return;
            // Skip windows whose platform window isn't created yet.
            foreach (var (window, _) in _windows)
            {
                if (window.PlatformImpl != null)
                    window.ShowInTaskbar = visible;
            }
            // The flag changes after the loop, so windows added later receive the new value.
            Visible = visible;
        }
    }
}
