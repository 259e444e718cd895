/*
 * Controls whether the app shows in the macOS Dock or the Windows/Linux taskbar. On macOS it reads
 * and sets the shared NSApplication activation policy through Objective-C messages. On Windows and
 * Linux it keeps a visibility record per VM that every tracked window follows. Other platforms get
 * a runtime error. Windows must pass through TrackWindow for later Set calls to reach them, and
 * launch activation leaves alone any policy an earlier Set chose.
 */
using System;
using System.Runtime.CompilerServices;

namespace Telsaren.StdLib.Desktop;

internal static class DesktopShellVisibility
{
    /// <summary>
    /// Keys are held weakly, so a VM's record is dropped once that VM is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Telsaren.VM.VM, WindowTaskbarVisibility> TaskbarByVm = new();
    /// <summary>
    /// Activation policy values read from and sent to NSApplication: Regular shows a Dock icon,
    /// Accessory hides it.
    /// </summary>
    private const nint Regular = 0;
    private const nint Accessory = 1;
    /// <summary>
    /// Set after a successful macOS Set, so launch activation does not override the caller's
    /// choice.
    /// </summary>
    private static bool s_hasExplicitMacPolicy;
    /// <summary>
    /// Only set after activation succeeds, so a failed attempt can run again on a later call.
    /// </summary>
    private static bool s_didActivateOnLaunch;

    private static bool UsesWindowTaskbar =>
        OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    internal static bool Get(Telsaren.VM.VM vm)
    {
        if (OperatingSystem.IsMacOS())
        {
            var app = GetMacApplication();
            var policy = MacObjectiveC.SendNInt(app, "activationPolicy");
            return policy == Regular;
        }

        if (!UsesWindowTaskbar)
        {
            throw new Telsaren.VM.RuntimeError(
                "ShowInDockOrTaskbar is unavailable on this desktop platform.",
                Telsaren.Compiler.SourceLocation.None);
        }

        // A VM with no record yet gets one that starts visible.
        return TaskbarByVm.GetOrCreateValue(vm).Visible;
    }

    internal static void Set(Telsaren.VM.VM vm, bool visible)
    {
        if (OperatingSystem.IsMacOS())
        {
            var app = GetMacApplication();
            var wanted = visible ? Regular : Accessory;
            // The policy is only sent when it differs from the current one, so a matching policy
            // counts as success without a call.
            if (MacObjectiveC.SendNInt(app, "activationPolicy") != wanted && !TrySetMacPolicy(app, wanted))
            {
                throw new Telsaren.VM.RuntimeError(
                    "macOS rejected the requested Dock visibility.",
                    Telsaren.Compiler.SourceLocation.None);
            }
            s_hasExplicitMacPolicy = true;
            return;
        }

        if (!UsesWindowTaskbar)
        {
            throw new Telsaren.VM.RuntimeError(
                "ShowInDockOrTaskbar is unavailable on this desktop platform.",
                Telsaren.Compiler.SourceLocation.None);
        }

        TaskbarByVm.GetOrCreateValue(vm).SetVisible(visible);
    }

    internal static void TrackWindow(Telsaren.VM.VM vm, global::Avalonia.Controls.Window window)
    {
        // Windows that are not in the taskbar when tracked are never registered, so later Set
        // calls leave them hidden.
        if (UsesWindowTaskbar && window.ShowInTaskbar)
        {
            TaskbarByVm.GetOrCreateValue(vm).Add(window);
        }
    }

    internal static void TryActivateMacOSApplication()
    {
        if (!OperatingSystem.IsMacOS() || s_didActivateOnLaunch)
        {
            return;
        }

        try
        {
            var app = GetMacApplication();
            // Switches to Regular only when no explicit policy exists; if macOS refuses, it warns
            // and still activates.
            if (!s_hasExplicitMacPolicy && MacObjectiveC.SendNInt(app, "activationPolicy") != Regular)
            {
                if (!TrySetMacPolicy(app, Regular))
                {
                    Console.Error.WriteLine("Warning: macOS rejected regular activation at launch.");
                }
            }
            MacObjectiveC.SendVoid(app, "activateIgnoringOtherApps:", true);
            s_didActivateOnLaunch = true;
        }
        catch (Exception exn)
        {
            Console.Error.WriteLine($"Warning: failed to activate macOS app: {exn.Message}");
        }
    }

    private static nint GetMacApplication()
    {
        var nsapplication = MacObjectiveC.GetClass("NSApplication");
        var app = MacObjectiveC.SendIntPtr(nsapplication, "sharedApplication");
        // A null shared application means no usable host, so this is reported as an error.
        if (app == nint.Zero)
        {
            throw new Telsaren.VM.RuntimeError(
                "ShowInDockOrTaskbar requires an active macOS desktop host.",
                Telsaren.Compiler.SourceLocation.None);
        }
        return app;
    }

    private static bool TrySetMacPolicy(nint app, nint policy)
    {
        return MacObjectiveC.SendBool(app, "setActivationPolicy:", policy);
    }

    private sealed class WindowTaskbarVisibility
    {
        /// <summary>
        /// Windows are held weakly so the table does not keep them alive; the value is only a
        /// marker.
        /// </summary>
        private readonly ConditionalWeakTable<global::Avalonia.Controls.Window, object> _windows = new();
        private static readonly object Tracked = new();

        internal bool Visible { get; private set; } = true;

        internal void Add(global::Avalonia.Controls.Window window)
        {
            // New windows take the current visibility at once; adding the same window twice makes
            // the table's Add throw.
            _windows.Add(window, Tracked);
            window.ShowInTaskbar = Visible;
        }

        internal void SetVisible(bool visible)
        {
            if (Visible == visible)
            {
                return;
            }

            foreach (var (window, _) in _windows)
            {
                // Windows without a platform implementation are skipped.
                if (window.PlatformImpl is not null)
                {
                    window.ShowInTaskbar = visible;
                }
            }

            // Updated after the loop so windows added later pick up the new value in Add.
            Visible = visible;
        }
    }
}
