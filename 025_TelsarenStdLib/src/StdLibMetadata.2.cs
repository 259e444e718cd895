#nullable enable

namespace Telsaren.StdLib;

using Telsaren.Compiler;

public static partial class StdLibMetadata {
    /// <summary>
    /// Registers the session-wide notification service on WebApplication, the Kind and Position
    /// enums, and the service and notification types whose members use them.
    /// </summary>
    private static void RegisterInAppNotificationMembers(BuiltInTypeRegistry r) {
        r.RegisterProperty("WebApplication", "InAppNotifications", TypeSymbol.InAppNotificationService, true, false,
            "The in-app notification service for this logical session.");
        RegisterEnumValues(r, "InAppNotificationKind", TypeSymbol.InAppNotificationKind,
            "Information", "Success", "Warning", "Error");
        RegisterEnumValues(r, "InAppNotificationPosition", TypeSymbol.InAppNotificationPosition,
            "TopLeading", "TopCentre", "TopTrailing", "BottomLeading", "BottomCentre", "BottomTrailing");

        // The service type is given Object as its base by name string, as the other types in this
        // file are.
        r.SetTypeBaseName("InAppNotificationService", TypeSymbol.Object.Name);
        r.RegisterProperty("InAppNotificationService", "Position", TypeSymbol.InAppNotificationPosition,
            false, false,
            "Where the single notification stack is anchored. Changing it moves the existing stack.");
        // The three Show overloads share one name and are told apart only by parameter list: a
        // String, a String plus a Kind, or an InAppNotification. Any new overload needs a list
        // distinct from these.
        r.RegisterMethod("InAppNotificationService", "Show", [Param("message", TypeSymbol.String)],
            TypeSymbol.InAppNotification,
            doc: "Shows an information notification with default presentation and returns it.");
        r.RegisterMethod("InAppNotificationService", "Show",
            [Param("message", TypeSymbol.String), Param("kind", TypeSymbol.InAppNotificationKind)],
            TypeSymbol.InAppNotification,
            doc: "Shows a notification with the given kind and default presentation and returns it.");
        r.RegisterMethod("InAppNotificationService", "Show", [Param("notification", TypeSymbol.InAppNotification)],
            TypeSymbol.InAppNotification,
            doc: "Shows a configured notification. The configuration freezes; the instance is single-use.");
        r.RegisterMethod("InAppNotificationService", "DismissAll", [], TypeSymbol.Void,
            doc: "Dismisses every notification this session is currently showing or queueing.");

        r.SetTypeBaseName("InAppNotification", TypeSymbol.Object.Name);
        r.RegisterMethod("InAppNotification", "Constructor", [Param("message", TypeSymbol.String)],
            TypeSymbol.Void,
            doc: "Creates an in-app notification with a required plain-text message.");
        r.RegisterProperty("InAppNotification", "Title", TypeSymbol.String, false, false,
            "Optional bounded plain-text title. An empty title omits the title row.");
        r.RegisterProperty("InAppNotification", "Message", TypeSymbol.String, false, false,
            "The required bounded plain-text message.");
        r.RegisterProperty("InAppNotification", "Kind", TypeSymbol.InAppNotificationKind, false, false,
            "The notification kind. The default is Information.");
        r.RegisterProperty("InAppNotification", "Symbol", TypeSymbol.SystemSymbol, false, false,
            "Optional system symbol shown beside the text. The default is SystemSymbol.None.");
        r.RegisterProperty("InAppNotification", "Duration", TypeSymbol.Duration, false, false,
            "How long the notification stays visible. The default is 5 seconds; Duration.Infinite stays until dismissed and never shows a countdown bar.");
        // This flag only affects finite notifications. The default 5-second duration with True
        // shows the bar, while Duration.Infinite with True still shows none.
        r.RegisterProperty("InAppNotification", "ShowCountdownBar", TypeSymbol.Boolean, false, false,
            "Whether a finite notification shows its remaining-time bar. The default is True.");
        r.RegisterProperty("InAppNotification", "DismissOnClick", TypeSymbol.Boolean, false, false,
            "Whether activating the notification body dismisses it. The default is False.");
        r.RegisterMethod("InAppNotification", "Dismiss", [], TypeSymbol.Void,
            doc: "Dismisses this notification. Idempotent, and a no-op before it is shown.");
    }

    /// <summary>
    /// Registers the two scan enums first, because the scanner's Format property and the result's
    /// Status and Format properties are typed by them.
    /// </summary>
    private static void RegisterWebBarcodeScannerMembers(BuiltInTypeRegistry r) {
        RegisterEnumValues(r, "BarcodeScanFormat", TypeSymbol.BarcodeScanFormat,
            "Any", "UpcA", "Ean13", "Ean8", "Code128", "QrCode");
        RegisterEnumValues(r, "BarcodeScanStatus", TypeSymbol.BarcodeScanStatus,
            "Success", "Cancelled", "Unsupported", "PermissionDenied", "CameraUnavailable", "DecoderError", "NotConnected", "Busy", "TimedOut");

        r.SetTypeBaseName("BarcodeScanner", TypeSymbol.Object.Name);
        r.SetTypeBaseName("BarcodeScanResult", TypeSymbol.Object.Name);
        r.RegisterMethod("BarcodeScanner", "Constructor", [], TypeSymbol.BarcodeScanner,
            doc: "Creates a browser-local camera scanner. Web projects only.");
        r.RegisterProperty("BarcodeScanner", "Format", TypeSymbol.BarcodeScanFormat, false, false,
            "The accepted format. Defaults to UpcA; Any accepts all supported scan formats.");
        r.RegisterProperty("BarcodeScanner", "PreferredCameraId", TypeSymbol.String, false, false,
            "Requests a previously selected camera in this browser/site context. Missing cameras fall back to the rear/default camera.");
        // Scan is typed as a task of BarcodeScanResult, so scripts await it. Non-success outcomes
        // are carried in the result's Status rather than in a different return type.
        r.RegisterMethod("BarcodeScanner", "Scan", [], TypeSymbol.TaskOf(TypeSymbol.BarcodeScanResult),
            doc: "Shows a camera selection/preview dialog and reads one barcode locally. Requires HTTPS (or localhost), permission and user interaction. Ends after two minutes.");
        r.RegisterMethod("BarcodeScanner", "Cancel", [], TypeSymbol.Void,
            doc: "Cancels this scanner's pending scan and releases the camera. Safe to repeat.");

        r.RegisterProperty("BarcodeScanResult", "Status", TypeSymbol.BarcodeScanStatus, true, false,
            "Success or a bounded cancellation/failure outcome.");
        r.RegisterProperty("BarcodeScanResult", "Text", TypeSymbol.String, true, false,
            "Decoded text, preserving leading zeroes. Empty unless successful. UPC-A is always 12 digits.");
        // A zero-prefixed EAN-13 is a UPC-A code. For example, a 13-digit read of 0 followed by
        // twelve digits comes back as UpcA, and Text holds the twelve digits without the leading
        // 0, which keeps Text at 12 digits for UpcA.
        r.RegisterProperty("BarcodeScanResult", "Format", TypeSymbol.BarcodeScanFormat, true, false,
            "Detected format, or Any without a successful result. Zero-prefixed EAN-13 is reported as UpcA.");
        r.RegisterProperty("BarcodeScanResult", "CameraId", TypeSymbol.String, true, false,
            "Actual selected camera identifier, when supplied by the browser. The application chooses how to persist it.");
    }

    /// <summary>
    /// Registers the audio player's constructor, loading and transport methods, state properties
    /// and playback events.
    /// </summary>
    private static void RegisterWebAudioPlayerMembers(BuiltInTypeRegistry r) {
        r.SetTypeBaseName("AudioPlayer", TypeSymbol.Object.Name);
        r.RegisterMethod("AudioPlayer", "Constructor", [], new TypeSymbol("AudioPlayer", TypeSymbol.Object),
            doc: "Creates a non-visual browser audio player. Stop playback explicitly when finished.");
        r.RegisterMethod("AudioPlayer", "Load", [
            Param("data", TypeSymbol.MemoryBlock),
            Param("fileName", TypeSymbol.String)
        ], TypeSymbol.Boolean, doc: "Loads a private snapshot of audio bytes into the player.");
        r.RegisterMethod("AudioPlayer", "BindPlayButton", [Param("button", TypeSymbol.Button)], TypeSymbol.Void,
            doc: "Binds a page Button to start playback directly from a browser gesture. Pass Nothing to remove the binding.");
        r.RegisterMethod("AudioPlayer", "Clear", [], TypeSymbol.Void, doc: "Stops playback and unloads the current audio.");
        // A True return only means a resource was selected. Decoding happens later in the browser,
        // and a failure there surfaces as the PlaybackError event rather than as a False return.
        r.RegisterMethod("AudioPlayer", "LoadResource", [
            Param("relativePath", TypeSymbol.String)
        ], TypeSymbol.Boolean,
         doc: "Returns True if a bundled MP3, WAV, Ogg or MP4 audio resource was selected. Browser decoding errors raise PlaybackError asynchronously.");

        // Any name other than Play or Stop falls through to the Pause text, so a new entry in this
        // array needs its own branch in the doc selection.
        foreach (string name in new[] { "Play", "Pause", "Stop" })
            r.RegisterMethod("AudioPlayer", name, [], TypeSymbol.Void,
                doc: name == "Play" ? "Requests playback; browser refusal raises PlaybackError. Start from a user interaction." :
                     name == "Stop" ? "Stops playback and rewinds to the beginning. Call explicitly when finished." :
                     "Pauses playback at its current position.");
        r.RegisterProperty("AudioPlayer", "ResourceName", TypeSymbol.String, true, false,
            "The loaded resource's logical name, or an empty string.");
        r.RegisterProperty("AudioPlayer", "Position", TypeSymbol.Double, false, false,
            "Playback position in seconds. Assign to seek.");
        r.RegisterProperty("AudioPlayer", "Duration", TypeSymbol.Double, true, false,
            "Track duration in seconds, or zero before browser metadata arrives.");
        r.RegisterProperty("AudioPlayer", "Volume", TypeSymbol.Double, false, false,
            "Volume from zero to one; defaults to one.");
        r.RegisterProperty("AudioPlayer", "Loop", TypeSymbol.Boolean, false, false,
            "Repeats the track; defaults to False.");
        r.RegisterProperty("AudioPlayer", "IsPlaying", TypeSymbol.Boolean, true, false,
            "True only after the browser confirms playback.");
        // All three playback events take no parameters. Details of a failure are written to the
        // error output rather than passed to the handler.
        r.RegisterEvent("AudioPlayer", "PlaybackStarted", [], null,
            "The browser started playback.");
        r.RegisterEvent("AudioPlayer", "PlaybackCompleted", [], null,
            "The track finished without looping.");
        r.RegisterEvent("AudioPlayer", "PlaybackError", [], null,
            "Playback failed; a sanitised reason is written to the error output.");
    }

    private static void RegisterWebMessageDialogMembers(BuiltInTypeRegistry r) {
        // The icon and button members are registered before the dialog, since the Icon property
        // and the Dismissed event below are typed by MessageDialogIcon and MessageDialogButton.
        RegisterMessageDialogIconMembers(r);
        RegisterMessageDialogButtonMembers(r);

        r.SetTypeBaseName("MessageDialog", TypeSymbol.Object.Name);
        r.RegisterMethod("MessageDialog", "Constructor", [], TypeSymbol.Void,
            doc: "Creates a message dialog with the default Action button caption OK.");
        r.RegisterProperty("MessageDialog", "Title", TypeSymbol.String, false, false,
            "Optional bounded plain-text dialog title. An empty title omits the title row.");
        // MarkdownMessage takes precedence over Message. Message is shown only while
        // MarkdownMessage is empty, so setting both displays only the Markdown text.
        r.RegisterProperty("MessageDialog", "Message", TypeSymbol.String, false, false,
            "Optional bounded plain-text message used when MarkdownMessage is empty.");
        r.RegisterProperty("MessageDialog", "MarkdownMessage", TypeSymbol.String, false, false,
            "Optional Markdown message with paragraphs, lists and inline code. An empty value uses Message. Raw HTML displays as text.");
        r.RegisterProperty("MessageDialog", "Explanation", TypeSymbol.String, false, false,
            "Optional bounded plain-text explanation shown under the message.");
        r.RegisterProperty("MessageDialog", "Icon", TypeSymbol.MessageDialogIcon, false, false,
            "The icon type. Use MessageDialogIcon constants. The default is MessageDialogIcon.None.");
        r.RegisterProperty("MessageDialog", "ActionButtonCaption", TypeSymbol.String, false, false,
            "The primary button caption. The default is OK.");
        r.RegisterProperty("MessageDialog", "CancelButtonCaption", TypeSymbol.String, false, false,
            "Optional secondary button caption. An empty caption omits the button.");
        r.RegisterProperty("MessageDialog", "AlternateActionButtonCaption", TypeSymbol.String, false, false,
            "Optional third button caption. An empty caption omits the button.");
        // Show returns Void, so the chosen button can only be read from the Dismissed event
        // registered below. A handler added after Show may miss the result.
        r.RegisterMethod("MessageDialog", "Show", [], TypeSymbol.Void,
            doc: "Presents the dialog and returns immediately. The chosen button arrives through the Dismissed event; use AddHandler to subscribe before calling Show.");
        r.RegisterEvent("MessageDialog", "Dismissed", [Param("button", TypeSymbol.MessageDialogButton)],
            null,
            "Called on the owning VM thread when the user dismisses a Show() of this dialog, with the chosen button. Escape reports Cancel when a Cancel button is configured, otherwise the button when the dialog has exactly one, and is ignored (the dialog stays open) for a multi-button dialog without Cancel. Clicking outside the dialog never dismisses it.");
    }
}
