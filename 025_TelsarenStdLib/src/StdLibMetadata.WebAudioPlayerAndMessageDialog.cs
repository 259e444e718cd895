/*
 * Records compile-time metadata for two built-in object types, a browser audio player and a
 * message dialog, in a BuiltInTypeRegistry. Each registration method sets the type's base name to
 * Object, then records methods, properties and events with parameter types, return types and
 * documentation strings. Nothing here plays audio or shows a dialog; it only describes the members
 * that compiled programs may call. The dialog registration first registers the MessageDialogIcon
 * and MessageDialogButton member sets, which its Icon property and Dismissed event use as types.
 */
#nullable enable

namespace Telsaren.StdLib;

using Telsaren.Compiler;

public static partial class StdLibMetadata {

    /// <summary>
    /// Describes the AudioPlayer surface: a parameterless constructor, five loading and playback
    /// methods, Load, LoadResource, Play, Pause and Stop, six properties and three events, all on
    /// one registry instance.
    /// </summary>
    private static void RegisterWebAudioPlayerMembers(BuiltInTypeRegistry r) {
        r.SetTypeBaseName("AudioPlayer", TypeSymbol.Object.Name);
        // The constructor's return type is a new TypeSymbol named AudioPlayer whose base is
        // TypeSymbol.Object, matching the base name set on the line above.
        r.RegisterMethod("AudioPlayer", "Constructor", [], new TypeSymbol("AudioPlayer", TypeSymbol.Object),
            doc: "Creates a non-visual browser audio player. Stop playback explicitly when finished.");
        r.RegisterMethod("AudioPlayer", "Load", [
            Param("data", TypeSymbol.MemoryBlock),
            Param("fileName", TypeSymbol.String)
        ], TypeSymbol.Boolean, doc: "Loads a private snapshot of audio bytes into the player.");
        r.RegisterMethod("AudioPlayer", "BindPlayButton", [Param("button", TypeSymbol.Button)], TypeSymbol.Void,
            doc: "Binds a page Button to start playback directly from a browser gesture. Pass Nothing to remove the binding.");
        r.RegisterMethod("AudioPlayer", "Clear", [], TypeSymbol.Void, doc: "Stops playback and unloads the current audio.");
        r.RegisterMethod("AudioPlayer", "LoadResource", [
            Param("relativePath", TypeSymbol.String)
        ], TypeSymbol.Boolean,
         doc: "Returns True if a bundled MP3, WAV, Ogg or MP4 audio resource was selected. Browser decoding errors raise PlaybackError asynchronously.");

        // Registers three parameterless Void methods in one pass, picking each doc by name: Play
        // and Stop get their own text and every other name falls through to the Pause text. A name
        // added to the array without extending this conditional would silently receive the Pause
        // description.
        foreach (string name in new[] { "Play", "Pause", "Stop" })
            r.RegisterMethod("AudioPlayer", name, [], TypeSymbol.Void,
                doc: name == "Play" ? "Requests playback; browser refusal raises PlaybackError. Start from a user interaction." :
                     name == "Stop" ? "Stops playback and rewinds to the beginning. Call explicitly when finished." :
                     "Pauses playback at its current position.");
        // The first Boolean is true for ResourceName, Duration and IsPlaying and false for
        // Position, Volume and Loop, whose docs describe assigning them; the second Boolean is
        // false for every property in this file.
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
        // The three player events declare no parameters, so handlers receive no details;
        // PlaybackError's reason is only described as going to error output.
        r.RegisterEvent("AudioPlayer", "PlaybackStarted", [], null,
            "The browser started playback.");
        r.RegisterEvent("AudioPlayer", "PlaybackCompleted", [], null,
            "The track finished without looping.");
        r.RegisterEvent("AudioPlayer", "PlaybackError", [], null,
            "Playback failed; a sanitised reason is written to the error output.");
    }

    /// <summary>
    /// Registers the icon and button member sets before the dialog itself, then the dialog's
    /// constructor, seven string and icon properties, Show and the Dismissed event.
    /// </summary>
    private static void RegisterWebMessageDialogMembers(BuiltInTypeRegistry r) {
        RegisterMessageDialogIconMembers(r);
        RegisterMessageDialogButtonMembers(r);

        r.SetTypeBaseName("MessageDialog", TypeSymbol.Object.Name);
        r.RegisterMethod("MessageDialog", "Constructor", [], TypeSymbol.Void,
            doc: "Creates a message dialog with the default Action button caption OK.");
        r.RegisterProperty("MessageDialog", "Title", TypeSymbol.String, false, false,
            "Optional bounded plain-text dialog title. An empty title omits the title row.");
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
        r.RegisterMethod("MessageDialog", "Show", [], TypeSymbol.Void,
            doc: "Presents the dialog and returns immediately. The chosen button arrives through the Dismissed event; use AddHandler to subscribe before calling Show.");
        // Dismissed is the only event in this file with a parameter, typed MessageDialogButton.
        // Because Show returns Void, this event is the sole route by which the chosen button
        // reaches the program.
        r.RegisterEvent("MessageDialog", "Dismissed", [Param("button", TypeSymbol.MessageDialogButton)],
            null,
            "Called on the owning VM thread when the user dismisses a Show() of this dialog, with the chosen button. Escape reports Cancel when a Cancel button is configured, otherwise the button when the dialog has exactly one, and is ignored (the dialog stays open) for a multi-button dialog without Cancel. Clicking outside the dialog never dismisses it.");
    }
}
