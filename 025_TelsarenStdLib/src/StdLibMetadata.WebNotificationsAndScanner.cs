/*
 * Registers script-visible metadata for native browser notifications, in-app notifications and a
 * camera barcode scanner. Each of the three private methods takes the shared BuiltInTypeRegistry
 * and records, by string type name, whichever enum values, base type names, constructors, methods,
 * properties and events its area needs, each paired with a one-line description. The two
 * notification services are reached through properties added to WebApplication, while the scanner
 * is created directly through its constructor. The methods carry no runtime behaviour: they only
 * describe names, signatures and documentation tied to the matching TypeSymbol entries.
 */
namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the browser notification surface: the entry property on WebApplication, two enums,
    /// the service type and the notification data type.
    /// </summary>
    private static void RegisterBrowserNotificationMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        // The first boolean flag is set here and on other runtime-supplied values such as
        // Permission and Identifier, and cleared on properties a script configures, such as
        // Message or Silent.
        r.RegisterProperty("WebApplication", "BrowserNotifications",
            Telsaren.Compiler.TypeSymbol.BrowserNotificationService, true, false,
            "The native browser notification service for this logical session.");
        // The permission values come back both from the Permission property and from the task that
        // RequestPermission completes with.
        RegisterEnumValues(r, "BrowserNotificationPermission", Telsaren.Compiler.TypeSymbol.BrowserNotificationPermission,
            ["Unsupported", "Prompt", "Granted", "Denied"]);
        // Show returns one of these values directly; Shown only means the request was queued, so a
        // later display failure arrives through the NotificationFailed event instead.
        RegisterEnumValues(r, "BrowserNotificationResult", Telsaren.Compiler.TypeSymbol.BrowserNotificationResult,
            ["Shown", "PermissionDenied", "Unsupported", "NotConnected",
             "InvalidNotification", "RateLimited"]);
        // Both browser notification types declare Object as their base by passing
        // TypeSymbol.Object's name rather than a literal string.
        r.SetTypeBaseName("BrowserNotificationService", Telsaren.Compiler.TypeSymbol.Object.Name);
        r.RegisterProperty("BrowserNotificationService", "Permission",
            Telsaren.Compiler.TypeSymbol.BrowserNotificationPermission, true, false,
            "The current notification permission state for this browser session.");
        // An empty parameter list; the result is wrapped with TaskOf, so scripts receive an
        // awaitable task instead of an immediate permission value.
        r.RegisterMethod("BrowserNotificationService", "RequestPermission", [],
            Telsaren.Compiler.TypeSymbol.TaskOf(Telsaren.Compiler.TypeSymbol.BrowserNotificationPermission), false,
            "Asks the user to enable native notifications through an explicit browser " +
            "interaction and completes with the resulting permission state.");
        // Takes a BrowserNotification built with the constructor registered further down and
        // returns a BrowserNotificationResult synchronously.
        r.RegisterMethod("BrowserNotificationService", "Show", [
                Param("notification", Telsaren.Compiler.TypeSymbol.BrowserNotification)
            ], Telsaren.Compiler.TypeSymbol.BrowserNotificationResult, false,
            "Requests a native notification. Shown means queued; later browser failures raise NotificationFailed.");
        // The identifier string passed to this and the two following events corresponds to the
        // Identifier property on BrowserNotification, which lets a handler match a callback to the
        // notification it showed.
        r.RegisterEvent("BrowserNotificationService", "NotificationClicked", [Param("identifier", Telsaren.Compiler.TypeSymbol.String)],
            null, "Called on the owning VM thread when the user activates a notification this session showed.");
        r.RegisterEvent("BrowserNotificationService", "NotificationClosed", [Param("identifier", Telsaren.Compiler.TypeSymbol.String)],
            null, "Called on the owning VM thread when a notification this session showed is dismissed.");
        // Unlike the click and close events, this description does not state which thread raises
        // the callback.
        r.RegisterEvent("BrowserNotificationService", "NotificationFailed", [Param("identifier", Telsaren.Compiler.TypeSymbol.String)],
            null, "Called when the browser could not display a requested notification.");
        r.SetTypeBaseName("BrowserNotification", Telsaren.Compiler.TypeSymbol.Object.Name);
        // Title is the only constructor parameter; Message, IconAssetName, Tag and Silent are
        // optional settable properties.
        r.RegisterMethod("BrowserNotification", "Constructor", [
            Param("title", Telsaren.Compiler.TypeSymbol.String)], Telsaren.Compiler.TypeSymbol.Void, false,
            "Creates a native notification with a required plain-text title.");
        r.RegisterProperty("BrowserNotification", "Title",
            Telsaren.Compiler.TypeSymbol.String, true, false, "The notification's plain-text title.");
        r.RegisterProperty("BrowserNotification", "Message",
            Telsaren.Compiler.TypeSymbol.String, false, false, "Optional bounded plain-text body text.");
        r.RegisterProperty("BrowserNotification", "IconAssetName",
            Telsaren.Compiler.TypeSymbol.String, false, false,
            "Optional logical project image asset used as the notification icon hint.");
        r.RegisterProperty("BrowserNotification", "Tag",
            Telsaren.Compiler.TypeSymbol.String, false, false,
            "Optional stable developer identifier; notifications sharing a tag replace each other.");
        r.RegisterProperty("BrowserNotification", "Silent",
            Telsaren.Compiler.TypeSymbol.Boolean, false, false,
            "Requests a silent notification where the platform supports it.");
        // Carries the same first flag as Title, whereas Tag, the developer-chosen key, is
        // registered with the flag cleared.
        r.RegisterProperty("BrowserNotification", "Identifier",
            Telsaren.Compiler.TypeSymbol.String, true, false,
            "The runtime-assigned stable identifier used by click and close callbacks.");
    }

    /// <summary>
    /// Registers the in-app notification surface in the same layout as the browser one: the
    /// WebApplication entry property, two enums, the service and the notification type.
    /// </summary>
    private static void RegisterInAppNotificationMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        r.RegisterProperty("WebApplication", "InAppNotifications",
            Telsaren.Compiler.TypeSymbol.InAppNotificationService, true, false,
            "The in-app notification service for this logical session.");
        // Information is the kind used by the message-only Show overload and by a new
        // InAppNotification's Kind property.
        RegisterEnumValues(r, "InAppNotificationKind", Telsaren.Compiler.TypeSymbol.InAppNotificationKind,
            ["Information", "Success", "Warning", "Error"]);
        // Positions use Leading and Trailing rather than left and right; Position on the service
        // is settable and takes one of these six values.
        RegisterEnumValues(r, "InAppNotificationPosition", Telsaren.Compiler.TypeSymbol.InAppNotificationPosition,
            ["TopLeading", "TopCentre", "TopTrailing", "BottomLeading", "BottomCentre", "BottomTrailing"]);

        r.SetTypeBaseName("InAppNotificationService", Telsaren.Compiler.TypeSymbol.Object.Name);
        r.RegisterProperty("InAppNotificationService", "Position",
            Telsaren.Compiler.TypeSymbol.InAppNotificationPosition, false, false,
            "Where the single notification stack is anchored. Changing it moves the " +
            "existing stack.");
        // Three entries are registered under the name Show, differing only in their parameters:
        // message alone, message plus kind, or a prebuilt InAppNotification. For example, Show
        // with a message and Success picks the second entry, while a configured object with a
        // custom Duration needs the third.
        r.RegisterMethod("InAppNotificationService", "Show", [
                Param("message", Telsaren.Compiler.TypeSymbol.String)
            ], Telsaren.Compiler.TypeSymbol.InAppNotification, false,
            "Shows an information notification with default presentation and returns it.");
        r.RegisterMethod("InAppNotificationService", "Show", [
                Param("message", Telsaren.Compiler.TypeSymbol.String),
                Param("kind", Telsaren.Compiler.TypeSymbol.InAppNotificationKind)
            ], Telsaren.Compiler.TypeSymbol.InAppNotification, false,
            "Shows a notification with the given kind and default presentation and returns it.");
        // Once shown, the passed object's settings can no longer change, so each displayed
        // notification needs its own new instance.
        r.RegisterMethod("InAppNotificationService", "Show", [
                Param("notification", Telsaren.Compiler.TypeSymbol.InAppNotification)
            ], Telsaren.Compiler.TypeSymbol.InAppNotification, false,
            "Shows a configured notification. The configuration freezes; the instance is single-use.");
        // Covers queued notifications as well as visible ones; Dismiss on InAppNotification
        // handles a single one.
        r.RegisterMethod("InAppNotificationService", "DismissAll",
            [], Telsaren.Compiler.TypeSymbol.Void, false,
            "Dismisses every notification this session is currently showing or queueing.");

        r.SetTypeBaseName("InAppNotification", Telsaren.Compiler.TypeSymbol.Object.Name);
        // The message is required at construction; every other setting has a stated default
        // (Information kind, 5 seconds, countdown bar on, click-dismiss off).
        r.RegisterMethod("InAppNotification", "Constructor", [
            Param("message", Telsaren.Compiler.TypeSymbol.String)], Telsaren.Compiler.TypeSymbol.Void, false,
            "Creates an in-app notification with a required plain-text message.");
        r.RegisterProperty("InAppNotification", "Title",
            Telsaren.Compiler.TypeSymbol.String, false, false,
            "Optional bounded plain-text title. An empty title omits the title row.");
        r.RegisterProperty("InAppNotification", "Message",
            Telsaren.Compiler.TypeSymbol.String, false, false, "The required bounded plain-text message.");
        r.RegisterProperty("InAppNotification", "Kind",
            Telsaren.Compiler.TypeSymbol.InAppNotificationKind, false, false,
            "The notification kind. The default is Information.");
        r.RegisterProperty("InAppNotification", "Symbol",
            Telsaren.Compiler.TypeSymbol.SystemSymbol, false, false,
            "Optional system symbol shown beside the text. The default is SystemSymbol.None.");
        // The countdown bar depends on this value: Duration.Infinite suppresses the bar regardless
        // of ShowCountdownBar, which affects only finite durations.
        r.RegisterProperty("InAppNotification", "Duration",
            Telsaren.Compiler.TypeSymbol.Duration, false, false,
            "How long the notification stays visible. The default is 5 seconds; " +
            "Duration.Infinite stays until dismissed and never shows a countdown bar.");
        r.RegisterProperty("InAppNotification", "ShowCountdownBar",
            Telsaren.Compiler.TypeSymbol.Boolean, false, false,
            "Whether a finite notification shows its remaining-time bar. The default is True.");
        r.RegisterProperty("InAppNotification", "DismissOnClick",
            Telsaren.Compiler.TypeSymbol.Boolean, false, false,
            "Whether activating the notification body dismisses it. The default is False.");
        // Calling this repeatedly, or before the notification reaches the screen, has no effect.
        r.RegisterMethod("InAppNotification", "Dismiss",
            [], Telsaren.Compiler.TypeSymbol.Void, false,
            "Dismisses this notification. Idempotent, and a no-op before it is shown.");
    }

    /// <summary>
    /// Registers the barcode scanner: format and status enums, the scanner type with its
    /// constructor, settings, Scan and Cancel, and the read-only result type Scan produces.
    /// </summary>
    private static void RegisterWebBarcodeScannerMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        // Any acts as a wildcard when set on the scanner and as a "nothing detected" marker in an
        // unsuccessful result's Format.
        RegisterEnumValues(r, "BarcodeScanFormat", Telsaren.Compiler.TypeSymbol.BarcodeScanFormat,
            ["Any", "UpcA", "Ean13", "Ean8", "Code128", "QrCode"]);
        // Scan always completes with a result carrying one of these statuses; only Success comes
        // with non-empty Text.
        RegisterEnumValues(r, "BarcodeScanStatus", Telsaren.Compiler.TypeSymbol.BarcodeScanStatus,
            ["Success", "Cancelled", "Unsupported", "PermissionDenied", "CameraUnavailable",
             "DecoderError", "NotConnected", "Busy", "TimedOut"]);
        // Both scanner types declare their base name before any of their members are registered.
        r.SetTypeBaseName("BarcodeScanner", Telsaren.Compiler.TypeSymbol.Object.Name);
        r.SetTypeBaseName("BarcodeScanResult", Telsaren.Compiler.TypeSymbol.Object.Name);
        r.RegisterMethod("BarcodeScanner", "Constructor", [],
            Telsaren.Compiler.TypeSymbol.BarcodeScanner, false, "Creates a browser-local camera scanner. Web projects only.");
        // The default is UpcA, so a scanner left unconfigured accepts only that format.
        r.RegisterProperty("BarcodeScanner", "Format", Telsaren.Compiler.TypeSymbol.BarcodeScanFormat, false, false,
            "The accepted format. Defaults to UpcA; Any accepts all supported scan formats.");
        r.RegisterProperty("BarcodeScanner", "PreferredCameraId", Telsaren.Compiler.TypeSymbol.String, false, false,
            "Requests a previously selected camera in this browser/site context. Missing cameras fall back to the rear/default camera.");
        // Returns a task of BarcodeScanResult; the two-minute limit corresponds to the TimedOut
        // status.
        r.RegisterMethod("BarcodeScanner", "Scan", [], Telsaren.Compiler.TypeSymbol.TaskOf(Telsaren.Compiler.TypeSymbol.BarcodeScanResult),
            false, "Shows a camera selection/preview dialog and reads one barcode locally. Requires HTTPS (or localhost), permission and user interaction. Ends after two minutes.");
        // Repeated calls have no further effect, so it can be called during cleanup without
        // checking whether a scan is pending.
        r.RegisterMethod("BarcodeScanner", "Cancel", [], Telsaren.Compiler.TypeSymbol.Void, false,
            "Cancels this scanner's pending scan and releases the camera. Safe to repeat.");
        // Every result property carries the first flag set, matching the read-only runtime values
        // on the notification types.
        r.RegisterProperty("BarcodeScanResult", "Status", Telsaren.Compiler.TypeSymbol.BarcodeScanStatus, true, false,
            "Success or a bounded cancellation/failure outcome.");
        // Text is a string rather than a number, which is how leading zeroes survive.
        r.RegisterProperty("BarcodeScanResult", "Text", Telsaren.Compiler.TypeSymbol.String, true, false,
            "Decoded text, preserving leading zeroes. Empty unless successful. UPC-A is always 12 digits.");
        r.RegisterProperty("BarcodeScanResult", "Format", Telsaren.Compiler.TypeSymbol.BarcodeScanFormat, true, false,
            "Detected format, or Any without a successful result. Zero-prefixed EAN-13 is reported as UpcA.");
        // The value can be fed back into PreferredCameraId on a later scanner to ask for the same
        // camera again.
        r.RegisterProperty("BarcodeScanResult", "CameraId", Telsaren.Compiler.TypeSymbol.String, true, false,
            "Actual selected camera identifier, when supplied by the browser. The application chooses how to persist it.");
    }
}
