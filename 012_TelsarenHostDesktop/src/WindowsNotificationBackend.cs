/*
 * Shows Windows toast notifications for the desktop host and reports clicks and retirements
 * through events. Every public method runs its work on the Avalonia UI thread, so _shown,
 * _notifier and the registration fields are only touched there. The first permission check or show
 * registers the app lazily. A packaged release build uses its package identity; otherwise the code
 * writes a per-user AUMID registration and then registers a COM class object whose Activate
 * callback raises Clicked. Shown toasts are tracked by identifier until they are dismissed, fail,
 * are withdrawn or are replaced, and Retired fires when an entry leaves the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia.Threading;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Telsaren.StdLib.Desktop;
using Telsaren.DesktopHosting;

namespace Telsaren.Host.Desktop;

[SupportedOSPlatform("windows10.0.17763")]
internal sealed class WindowsNotificationBackend
    : IDesktopNotificationBackend, IAsyncDisposable
{
    /// <summary>
    /// Supplies the application identifier, display name, icon path and development flag that
    /// Register reads.
    /// </summary>
    private DesktopNotificationIdentity _identity;
    private string? _developmentDirectory;
    /// <summary>
    /// Tracks toasts still on screen, keyed by caller identifier with ordinal comparison; Retire is
    /// the only path that removes entries and raises Retired.
    /// </summary>
    private readonly Dictionary<string, ToastNotification> _shown;
    /// <summary>
    /// Per-instance group, so history removal touches only this backend's toasts: "N" formatting
    /// gives 32 hex digits and [..16] keeps the first 16.
    /// </summary>
    private readonly string _group;
    private readonly bool _packaged;
    /// <summary>
    /// Created by Register on first use; if registration throws it stays null and the next
    /// permission check or show retries.
    /// </summary>
    private ToastNotifier? _notifier;
    /// <summary>
    /// Holds the registered COM factory for as long as the class object is registered.
    /// </summary>
    private Factory? _factory;
    /// <summary>
    /// Cookie from CoRegisterClassObject; zero means nothing is registered, so RegisterActivator
    /// registers only once and DisposeAsync skips revoking.
    /// </summary>
    private uint _classRegistration;
    /// <summary>
    /// Set only on the unpackaged or development path; while null, history removal uses the
    /// overload without an app identifier.
    /// </summary>
    private string? _appUserModelId;
    private bool _disposed;

    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(
        ref Guid clsid,
        [MarshalAs(UnmanagedType.Interface)] IWindowsNotificationClassFactory factory,
        uint context,
        uint flags,
        out uint cookie);

    [DllImport("ole32.dll")]
    private static extern int CoRevokeClassObject(uint cookie);

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref uint size, nint name);

    public WindowsNotificationBackend(
        DesktopNotificationIdentity identity,
        string? developmentDirectory)
    {
        _identity = identity;
        _developmentDirectory = developmentDirectory;
        _shown = new(StringComparer.Ordinal);
        _group = Guid.NewGuid().ToString("N")[..16];
        _packaged = HasPackageIdentity();
    }

    /// <summary>
    /// Raised with the launch argument of an activated toast, and only when that argument parses as
    /// a 32-digit "N" GUID.
    /// </summary>
    public event Action<string>? Clicked;

    public event Action<string>? Retired;

    public async Task<DesktopNotificationPermission> GetPermissionAsync(
        bool request,
        CancellationToken cancellation)
    {
        // An elevated or disposed backend reports Denied without creating or querying the
        // notifier.
        return await Dispatcher.UIThread.InvokeAsync(
            () => IsElevated() || _disposed
                ? DesktopNotificationPermission.Denied
                : TryPermission(),
            DispatcherPriority.Normal,
            cancellation);
    }

    /// <summary>
    /// Registration or the setting query can fail. Error codes that MapError treats as access
    /// denied become Restricted, other COM or access failures become Denied, and any other
    /// exception type propagates.
    /// </summary>
    private DesktopNotificationPermission TryPermission()
    {
        try
        {
            return GetPermission();
        }
        catch (Exception exception) when (
            exception is COMException
            or UnauthorizedAccessException)
        {
            return MapError(exception)
                is DesktopNotificationResult.AccessDenied
                    ? DesktopNotificationPermission.Restricted
                    : DesktopNotificationPermission.Denied;
        }
    }

    public async Task<DesktopNotificationResult> ShowAsync(
        string identifier,
        DesktopNotificationContent content,
        string? replaces,
        CancellationToken cancellation)
    {
        return await Dispatcher.UIThread.InvokeAsync(
            () =>
            {
                // Elevation is checked again on every show, so an elevated process never registers
                // or shows anything.
                if (_disposed ||
                    IsElevated())
                    return DesktopNotificationResult.Unavailable;

                try
                {
                    // May run Register on the first call; only Granted continues, and an
                    // unrecognized setting ends as Unavailable.
                    var permission = GetPermission();
                    if (permission is DesktopNotificationPermission.Restricted)
                        return DesktopNotificationResult.AccessDenied;
                    if (_notifier is null ||
                        permission is not DesktopNotificationPermission.Granted)
                        return DesktopNotificationResult.Unavailable;
                    // For Title "Saved" and an empty Message this builds <toast
                    // launch="id"><visual><binding
                    // template="ToastGeneric"><text>Saved</text></binding></visual></toast>,
                    // omitting the second text element.
                    var binding = new XElement(
                        "binding",
                        new XAttribute("template", "ToastGeneric"),
                        new XElement("text", content.Title));
                    if (content.Message.Length > 0)
                        binding.Add(new XElement("text", content.Message));

                    // Toast XML is untrusted XML. LINQ escapes every value; do
                    // not concatenate notification content into XML strings.
                    var toast = new XElement(
                        "toast",
                        new XAttribute("launch", identifier),
                        new XElement("visual", binding));
                    // Converts the LINQ tree into the WinRT XmlDocument that ToastNotification
                    // requires; DisableFormatting keeps whitespace out of the payload.
                    var document = new XmlDocument();
                    document.LoadXml(toast.ToString(SaveOptions.DisableFormatting));

                    // The tag holds the first 16 characters of the identifier;
                    // activation uses the full identifier in the launch
                    // argument above.
                    var notification = new ToastNotification(document)
                    {
                        Tag = identifier[..16],
                        Group = _group
                    };

                    // Dismiss and Failed are queued back to the UI thread.
                    // A timed-out toast stays in the action center and is
                    // not retired.
                    notification.Dismissed += (_, args) =>
                    {
                        // Hide in WithdrawBestEffort may also raise Dismissed, but by then Retire
                        // has already removed the entry, so the posted Retire finds nothing and
                        // Retired does not fire twice.
                        if (args.Reason !=
                            ToastDismissalReason.TimedOut)
                        {
                            Dispatcher.UIThread.Post(() => Retire(identifier));
                        }
                    };
                    notification.Failed += (_, _) =>
                        Dispatcher.UIThread.Post(() => Retire(identifier));
                    // Show runs before Add, so a toast whose Show throws is never tracked; an
                    // identifier still in _shown makes Add throw ArgumentException, which the
                    // catch below does not handle.
                    _notifier.Show(notification);
                    _shown.Add(identifier, notification);

                    // The old toast is withdrawn only after the new one is shown. The extra Retire
                    // still retires it when withdrawal fails, and it does nothing if withdrawal
                    // already removed the entry or the identifier was never tracked.
                    if (replaces is not null)
                    {
                        WithdrawBestEffort(replaces);
                        Retire(replaces);
                    }

                    return DesktopNotificationResult.Succeeded;
                }
                catch (Exception exception) when (
                    exception is COMException
                    or UnauthorizedAccessException)
                {
                    return MapError(exception);
                }
            },
            DispatcherPriority.Normal,
            cancellation);
    }

    /// <summary>
    /// Returns true only when a tracked toast was hidden, removed from history and retired.
    /// </summary>
    public async Task<bool> DismissAsync(
        string identifier,
        CancellationToken cancellation)
    {
        return await Dispatcher.UIThread.InvokeAsync(
            () => WithdrawBestEffort(identifier),
            DispatcherPriority.Normal,
            cancellation);
    }

    public async ValueTask DisposeAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Setting the flag first makes calls queued later on the UI thread return Denied or
            // Unavailable.
            _disposed = true;
            // ToArray copies the keys because each successful withdrawal removes its entry from
            // _shown during the loop.
            foreach (var identifier in _shown.Keys.ToArray())
                WithdrawBestEffort(identifier);
            if (_classRegistration is not 0)
                _ = CoRevokeClassObject(_classRegistration);
            _factory = null;
            if (_identity.IsDevelopment &&
                _appUserModelId is not null)
            {
                WindowsNotificationIdentity.RemoveDevelopmentRegistration(
                    _appUserModelId);
            }
        });
    }

    /// <summary>
    /// The setting is read fresh on every call, while Register runs only until it first succeeds.
    /// </summary>
    private DesktopNotificationPermission GetPermission()
    {
        _notifier ??= Register();
        return _notifier.Setting switch
        {
            NotificationSetting.Enabled => DesktopNotificationPermission.Granted,
            NotificationSetting.DisabledForApplication or
            NotificationSetting.DisabledForUser or
            NotificationSetting.DisabledByGroupPolicy or
            NotificationSetting.DisabledByManifest => DesktopNotificationPermission.Restricted,
            _ => DesktopNotificationPermission.Denied
        };
    }

    private ToastNotifier Register()
    {
        var identifier = _identity.ApplicationIdentifier;
        // The packaged path leaves _appUserModelId null and writes no registry values.
        if (_packaged &&
            !_identity.IsDevelopment)
        {
            // A packaged app uses the package identity and its COM
            // activation contract.
            RegisterActivator(
                WindowsNotificationIdentity.ActivatorId(identifier));
            return ToastNotificationManager.CreateToastNotifier();
        }

        // Development mode requires a directory and falls back to a new identifier when none is
        // derived from it.
        if (_identity.IsDevelopment)
            identifier = WindowsNotificationIdentity.DevelopmentId(_developmentDirectory!)
                ?? WindowsNotificationIdentity.NewDevelopmentId();
        else if (identifier.Length > 128 ||
                 identifier.Length is 0 ||
                 identifier.Any(character =>
                     !char.IsAsciiLetterOrDigit(character) &&
                     character is not ('.' or '-' or '_')))
        {
            // The desktop registration key must be a short, ASCII-safe
            // AUMID, so derive one from an identifier that is not.
            identifier = "Telsaren.Notification." +
                WindowsNotificationIdentity.ActivatorId(identifier).ToString("N");
        }
        var activator = WindowsNotificationIdentity.ActivatorId(identifier);
        _appUserModelId = identifier;
        // Writes the per-user AUMID key; CustomActivator stores the CLSID in braced "B" form,
        // matching the class object registered below.
        using (var key = Registry.CurrentUser.CreateSubKey(
            WindowsNotificationIdentity.RegistryPath(identifier)))
        {
            key!.SetValue("DisplayName", _identity.DisplayName);
            key.SetValue("CustomActivator", activator.ToString("B"));
            // The icon falls back to the executable path, and no IconUri is written when both
            // values are null or empty.
            var iconPath = _identity.IconPath ??
                Environment.ProcessPath;
            if (!string.IsNullOrEmpty(iconPath))
                key.SetValue("IconUri", iconPath);
        }

        if (!_identity.IsDevelopment)
        {
            // The LocalServer32 default value is the command COM uses to start this executable
            // with the activation flag; development runs skip this key.
            using var server = Registry.CurrentUser.CreateSubKey(
                $@"Software\Classes\CLSID\{activator:B}\LocalServer32");
            server!.SetValue(
                "",
                $"\"{Environment.ProcessPath}\" --telsaren-notification-activated");
        }
        RegisterActivator(activator);
        return ToastNotificationManager.CreateToastNotifier(identifier);
    }

    private void RegisterActivator(Guid clsid)
    {
        // Later calls reuse the existing registration, even if a different CLSID is passed.
        if (_classRegistration is not 0) return;
        _factory = new(identifier =>
        {
            // Arguments that are not an "N" GUID are dropped without raising Clicked.
            if (Guid.TryParseExact(identifier, "N", out _))
                Clicked?.Invoke(identifier);
        });
        const uint out_of_process = 0x4;
        const uint register_multiple_use = 0x1;
        // A failing HRESULT becomes an exception that propagates through Register to the caller of
        // GetPermission.
        Marshal.ThrowExceptionForHR(CoRegisterClassObject(
            ref clsid,
            _factory,
            out_of_process,
            register_multiple_use,
            out _classRegistration));
    }

    private bool WithdrawBestEffort(string identifier)
    {
        // Untracked identifiers, and calls made before a notifier exists, return false without
        // touching the platform.
        if (!_shown.TryGetValue(identifier, out var notification) ||
            _notifier is null) return false;
        try
        {
            _notifier.Hide(notification);
            // History removal is scoped by tag and group, and also by AUMID when this process
            // registered one.
            if (_appUserModelId is { } historyIdentifier)
                ToastNotificationManager.History.Remove(
                    notification.Tag,
                    notification.Group,
                    historyIdentifier);
            else
                ToastNotificationManager.History.Remove(
                    notification.Tag,
                    notification.Group);
            Retire(identifier);
            return true;
        }
        catch (Exception exception) when (
            exception is COMException
            or UnauthorizedAccessException)
        {
            // The toast may already be dismissed or gone.
            return false;
        }
    }

    private void Retire(string identifier)
    {
        // Removing first guarantees that Retired fires at most once for each tracked entry.
        if (_shown.Remove(identifier))
            Retired?.Invoke(identifier);
    }

    private static DesktopNotificationResult MapError(
        Exception error) =>
        (uint)error.HResult switch
        {
            0x80070005 or 0x803E0111 or 0x803E0114 => DesktopNotificationResult.AccessDenied,
            0x803E0105 => DesktopNotificationResult.Unavailable,
            0x803E0115 or 0x803E0116 =>
                DesktopNotificationResult.RateLimited,
            _ => DesktopNotificationResult.Failed
        };

    /// <summary>
    /// Checks the Administrator role of the current Windows identity; it is evaluated on every
    /// call.
    /// </summary>
    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static bool HasPackageIdentity()
    {
        uint length = 0;
        // Asks for the length with a zero-length null buffer; only the insufficient-buffer result
        // counts as a package identity, and any other result is treated as unpackaged.
        return GetCurrentPackageFullName(ref length, 0)
            is 122 /* ERROR_INSUFFICIENT_BUFFER */;
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    private sealed class Factory(Action<string> activate)
        : IWindowsNotificationClassFactory,
          IWindowsToastActivationCallback
    {
        private readonly Action<string> _activate = activate;

        public int CreateInstance(
            nint outer,
            ref Guid iid,
            out nint result)
        {
            result = 0;
            if (outer is not 0)
                return unchecked((int)0x80040110); // CLASS_E_NOAGGREGATION
            // GetIUnknownForObject adds a reference that the finally block releases, while
            // QueryInterface adds its own reference for the returned pointer.
            var unknown = Marshal.GetIUnknownForObject(this);
            try
            {
                return Marshal.QueryInterface(unknown, in iid, out result);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Lock requests are accepted and ignored; 0 is S_OK.
        /// </summary>
        public int LockServer(bool locked) => 0;

        public int Activate(
            string appUserModelId,
            string invokedArgs,
            nint data,
            uint count)
        {
            // Only the launch arguments are forwarded; the identifier and the user input data and
            // count are ignored.
            _activate(invokedArgs);
            return 0;
        }
    }
}
