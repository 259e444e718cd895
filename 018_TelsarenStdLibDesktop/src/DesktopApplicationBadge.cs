/*
 * Keeps one badge count per VM session and mirrors it to the platform: the macOS Dock tile label,
 * or on Windows a WindowsApplicationBadge that tracks windows. Get and Set run on the Avalonia UI
 * thread and return at once on other systems. The stored count is separate from what is displayed,
 * because shell visibility decides whether the count or zero is applied, so hiding and then
 * showing restores it. Shutdown removes the session's entry and clears the display.
 */
using System.Runtime.CompilerServices;
using Telsaren.StdLib;

namespace Telsaren.StdLib.Desktop;

// The application badge count. On macOS the count is the Dock badge text. On Windows one
// badge registration is kept per tracked top-level Avalonia window. Runtime state remains
// the one application count.
internal sealed class DesktopApplicationBadge
{
    /// <summary>
    /// Weak keys let an entry go away with its VM, and GetOrCreateValue makes one on the first Set
    /// or TrackWindow.
    /// </summary>
    private static readonly ConditionalWeakTable<Telsaren.VM.VM, DesktopApplicationBadge> Badges = new();
    private long _count;
    private readonly WindowsApplicationBadge? _windows = OperatingSystem.IsWindows() ? new() : null;

    internal static long Get(Telsaren.VM.VM vm) =>
        !(OperatingSystem.IsMacOS() || OperatingSystem.IsWindows())
            ? 0
            : Avalonia.Threading.Dispatcher.UIThread.Invoke(
                () => Badges.TryGetValue(vm, out var badge) ? badge._count : 0);

    internal static void Set(Telsaren.VM.VM vm, long count)
    {
        if (!(OperatingSystem.IsMacOS() || OperatingSystem.IsWindows())) return;
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            var badge = Badges.GetOrCreateValue(vm);
            // An unchanged count is not reapplied, even if visibility changed, since
            // SetShellVisible handles that.
            if (badge._count == count) return;
            badge._count = count;
            // While the shell is hidden, 0 is displayed but the count stays stored.
            badge.Apply(DesktopShellVisibility.Get(vm) ? count : 0);
        });
    }

    // Hiding the session's shell clears the badge; showing it again restores the stored count.
    internal static void SetShellVisible(Telsaren.VM.VM vm, bool visible)
    {
        if (Badges.TryGetValue(vm, out var badge) && badge._count > 0)
            badge.Apply(visible ? badge._count : 0);
    }

    internal static void TrackWindow(Telsaren.VM.VM vm, Avalonia.Controls.Window window)
    {
        if (OperatingSystem.IsWindows())
            Badges.GetOrCreateValue(vm)._windows!.Track(window);
    }

    internal static void Shutdown(Telsaren.VM.VM vm)
    {
        if (!Badges.TryGetValue(vm, out _)) return;
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            // Checked again on the UI thread, because another Shutdown may have removed the entry
            // after the first check.
            if (!Badges.TryGetValue(vm, out var badge)) return;
            Badges.Remove(vm);
            if (badge._windows is not null) badge._windows.Dispose();
            else if (badge._count > 0) SetMacDockLabel(0);
        });
    }

    private void Apply(long count)
    {
        if (_windows is not null) _windows.SetCount(count);
        else SetMacDockLabel(count);
    }

    // NSDockTile.badgeLabel: 99+ ceiling, no label at zero.
    private static void SetMacDockLabel(long count)
    {
        var app = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSApplication"), "sharedApplication");
        var tile = MacObjectiveC.SendIntPtr(app, "dockTile");
        // For example, 150 shows "99+" and 42 shows "42", while 0 passes a null pointer, which
        // clears the label.
        var label = count == 0 ? 0 : MacObjectiveC.CreateNSString((count > 99 ? "99+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        try
        {
            MacObjectiveC.SendVoid(tile, "setBadgeLabel:", label);
        }
        finally
        {
            // Sent in finally so the created string is released even if setting the label throws.
            if (label != 0) MacObjectiveC.SendVoid(label, "release");
        }
    }
}
