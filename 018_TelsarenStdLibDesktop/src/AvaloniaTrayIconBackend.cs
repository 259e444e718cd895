/*
 * Wraps an Avalonia TrayIcon, making every change to it on the UI thread through
 * Dispatcher.UIThread.Invoke, and tracks whether a notification area exists as one of four integer
 * states. On Linux a background task follows who owns the watcher name on the D-Bus session bus.
 * It feeds each result to Report, which raises AvailabilityChanged only when the value actually
 * changes. Dispose cancels that task before hiding and disposing the icon.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Telsaren.VM;
using Tmds.DBus.Protocol;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The tray icon backend on Avalonia's TrayIcon. Windows and macOS always have a notification
/// area; on Linux the icon is a StatusNotifierItem, so the area is available while a
/// StatusNotifierWatcher owns its name on the session bus (Checking until that is known).
/// </summary>
internal sealed class AvaloniaTrayIconBackend : ITrayIconBackend
{
    private const int Checking = 0, Available = 1, Unavailable = 2, Unsupported = 3;
    private const string WatcherName = "org.kde.StatusNotifierWatcher";

    private readonly TrayIcon _icon;
    private readonly CancellationTokenSource _closing = new();
    private int _availability;

    internal AvaloniaTrayIconBackend(string identifier)
    {
        // The icon is created hidden on the UI thread, with the identifier as its first tooltip.
        _icon = Dispatcher.UIThread.Invoke(() => new TrayIcon { IsVisible = false, ToolTipText = identifier });
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) _availability = Available;
        else if (OperatingSystem.IsLinux()) { _availability = Checking; _ = WatchNotificationAreaAsync(); }
        else _availability = Unsupported;
    }

    public int Availability => Volatile.Read(ref _availability);

    public bool UsesTemplateIcons => OperatingSystem.IsMacOS();

    public event Action<int>? AvailabilityChanged;

    public void SetIcon(TelsarenInstance picture, bool isTemplate)
    {
        // A null picture, or one with no state, yields a null image, which removes the icon.
        var image = picture is null ? null : PictureMethods.GetState(picture) is { } state ? PictureMethods.CreateBitmapSnapshot(state) : null;
        Dispatcher.UIThread.Invoke(() => _icon.Icon = image is Bitmap bitmap ? new WindowIcon(bitmap) : null);
    }

    /// <summary>
    /// The menu is created on the first call and reused afterwards, so callers edit the same
    /// NativeMenu.
    /// </summary>
    public void SetMenu(Action<NativeMenu> updateMenu) =>
        Dispatcher.UIThread.Invoke(() => updateMenu(_icon.Menu ??= new NativeMenu()));

    public void SetToolTip(string toolTip) => Dispatcher.UIThread.Invoke(() => _icon.ToolTipText = toolTip);

    public void SetVisible(bool visible) => Dispatcher.UIThread.Invoke(() => _icon.IsVisible = visible);

    public void Dispose()
    {
        // Cancelling first stops the watch loop, and the filter on its catch then keeps a failure
        // during shutdown from reporting Unavailable.
        _closing.Cancel();
        Dispatcher.UIThread.Invoke(() =>
        {
            _icon.IsVisible = false;
            _icon.Dispose();
        });
    }

    /// <summary>Follows the StatusNotifierWatcher's name on the session bus; no session bus leaves the area unavailable.</summary>
    private async Task WatchNotificationAreaAsync()
    {
        if (string.IsNullOrEmpty(DBusAddress.Session))
        {
            Report(Unavailable);
            return;
        }
        try
        {
            using var connection = new DBusConnection(DBusAddress.Session);
            await connection.ConnectAsync().ConfigureAwait(false);
            var watcher = await connection.WatchNameOwnerAsync(WatcherName).ConfigureAwait(false);
            // With no owner, the loop waits for one to appear. With an owner, it waits until that
            // owner changes or closing begins. ContinueWith swallows the cancellation so the loop
            // reads the owner again.
            while (!_closing.IsCancellationRequested)
            {
                var owner = watcher.GetCurrentOwner();
                Report(owner is null ? Unavailable : Available);
                if (owner is null) await watcher.WaitForOwnerAsync(_closing.Token).ConfigureAwait(false);
                else await Task.Delay(Timeout.Infinite, CancellationTokenSource.CreateLinkedTokenSource(_closing.Token, watcher.GetOwnerChangedCancellationToken(owner)).Token)
                    .ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) when (!_closing.IsCancellationRequested)
        {
            Report(Unavailable);
        }
    }

    private void Report(int availability)
    {
        // Exchange returns the previous value, so repeated reports of the same state raise
        // nothing. The event runs on the reporting thread, not the UI thread.
        if (Interlocked.Exchange(ref _availability, availability) != availability) AvailabilityChanged?.Invoke(availability);
    }
}
