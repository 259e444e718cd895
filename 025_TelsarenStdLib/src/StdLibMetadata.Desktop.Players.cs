/*
 * Registers, into the BuiltInTypeRegistry it is handed, the compile-time metadata for four desktop
 * player and viewer types: base type names, constructors, properties, methods, events and one
 * enum's values. RegisterDesktopPlayerMembers is the single entry point. It first delegates the
 * PDF viewer to RegisterDesktopPdfViewerMembers and then registers HTMLViewer, AudioPlayer and
 * GameCanvas itself. Each call records only a signature and its description text, and nothing here
 * creates or runs a control.
 */
namespace Telsaren.StdLib;
using Telsaren.Compiler;

/// <summary>
/// The desktop HTMLViewer, PDFViewer, AudioPlayer and GameCanvas: the members the Studio's generated
/// window code sets on them, with the web AudioPlayer's loading, transport and playback events and
/// the GameCanvas's per-frame Paint.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Members are registered against each type's name as a string, while each constructor's result
    /// is the matching TypeSymbol, so "HTMLViewer" pairs with TypeSymbol.HTMLViewer and
    /// "GameCanvas" with TypeSymbol.GameCanvas.
    /// </summary>
    private static void RegisterDesktopPlayerMembers(BuiltInTypeRegistry r)
    {
        RegisterDesktopPdfViewerMembers(r);

        // HTMLViewer and GameCanvas name Control as their base, unlike AudioPlayer below, which
        // names Object because it is a non-visual player.
        r.SetTypeBaseName("HTMLViewer", "Control");
        r.RegisterMethod("HTMLViewer", "Constructor", [], TypeSymbol.HTMLViewer, false, "Creates a web view; set HTML or Source to show a page.");
        r.RegisterProperty("HTMLViewer", "HTML", TypeSymbol.String, false, false, "The HTML shown, resolved against BaseURL.");
        r.RegisterProperty("HTMLViewer", "Source", TypeSymbol.String, false, false, "The address of the page shown.");
        r.RegisterProperty("HTMLViewer", "BaseURL", TypeSymbol.String, false, false, "The address that relative links in HTML resolve against.");
        r.RegisterProperty("HTMLViewer", "UserAgent", TypeSymbol.String, false, false, "The user agent the view sends; empty for the engine's own.");
        r.RegisterProperty("HTMLViewer", "UserStyleSheet", TypeSymbol.String, false, false, "CSS added to every page shown.");
        r.RegisterProperty("HTMLViewer", "BridgeEnabled", TypeSymbol.Boolean, false, false, "Whether pages get window.telsaren.postMessage.");
        r.RegisterProperty("HTMLViewer", "OpenLinksInBrowser", TypeSymbol.Boolean, false, false, "Whether a followed link opens in the system browser instead of the view.");
        r.RegisterProperty("HTMLViewer", "UseThemeColours", TypeSymbol.Boolean, false, false, "Whether pages take the application's text and background colours.");
        r.RegisterProperty("HTMLViewer", "DownloadPolicy", TypeSymbol.HTMLViewerDownloadPolicy, false, false, "What a download started from a page does.");
        // These three values, in this order, are the ones the DownloadPolicy property above
        // accepts.
        RegisterEnumValues(r, "HTMLViewerDownloadPolicy", TypeSymbol.HTMLViewerDownloadPolicy, "Ask", "DownloadsFolder", "Block");

        // A non-visual player, as on the web, with the web player's members but the binding to a page button.
        r.SetTypeBaseName("AudioPlayer", TypeSymbol.Object.Name);
        r.RegisterMethod("AudioPlayer", "Constructor", [], TypeSymbol.AudioPlayer, false, "Creates an audio player; Load or LoadResource gives it a WAV file.");
        // Load takes the bytes as a MemoryBlock plus a file name and reports unreadable data by
        // returning False; PlaybackError is for audio that loaded but cannot be played.
        r.RegisterMethod("AudioPlayer", "Load", [Param("data", TypeSymbol.MemoryBlock), Param("fileName", TypeSymbol.String)], TypeSymbol.Boolean, false,
            "Loads a copy of a WAV file's bytes; False when they are no 16-bit or float PCM WAV.");
        r.RegisterMethod("AudioPlayer", "LoadResource", [Param("relativePath", TypeSymbol.String)], TypeSymbol.Boolean, false,
            "Loads a WAV file from the application's Resources/Files folder; False when it cannot be read.");
        // The four transport methods share one shape, with no parameters and a Void result, so
        // they are registered from name and description pairs; a new transport command needs only
        // another pair here.
        foreach (var (name, doc) in new[] { ("Play", "Starts or resumes playback."), ("Pause", "Pauses playback at its position."),
                     ("Stop", "Stops playback and rewinds to the beginning."), ("Clear", "Stops playback and unloads the audio.") })
            r.RegisterMethod("AudioPlayer", name, [], TypeSymbol.Void, false, doc);
        r.RegisterProperty("AudioPlayer", "ResourceName", TypeSymbol.String, true, false, "The loaded file's name, or an empty string.");
        // Position and Duration are both in seconds, so assigning half of Duration to Position
        // seeks to the middle of the audio.
        r.RegisterProperty("AudioPlayer", "Position", TypeSymbol.Double, false, false, "Playback position in seconds. Assign to seek.");
        r.RegisterProperty("AudioPlayer", "Duration", TypeSymbol.Double, true, false, "The loaded audio's length in seconds.");
        r.RegisterProperty("AudioPlayer", "Volume", TypeSymbol.Double, false, false, "Volume from zero to one; defaults to one.");
        // Pan is signed, with -1 full left, 0 centred and 1 full right, while Volume above runs
        // only from 0 to 1.
        r.RegisterProperty("AudioPlayer", "Pan", TypeSymbol.Double, false, false, "The balance from -1 (left) to 1 (right); defaults to 0.");
        r.RegisterProperty("AudioPlayer", "Loop", TypeSymbol.Boolean, false, false, "Repeats the audio; defaults to False.");
        r.RegisterProperty("AudioPlayer", "IsPlaying", TypeSymbol.Boolean, true, false, "True while the audio plays.");
        // The three playback events carry no arguments, so a handler has to read the player's
        // properties for details.
        r.RegisterEvent("AudioPlayer", "PlaybackStarted", [], description: "Playback started.");
        r.RegisterEvent("AudioPlayer", "PlaybackCompleted", [], description: "The audio played to its end without looping.");
        r.RegisterEvent("AudioPlayer", "PlaybackError", [], description: "The loaded audio could not be played.");

        r.SetTypeBaseName("GameCanvas", "Control");
        r.RegisterMethod("GameCanvas", "Constructor", [], TypeSymbol.GameCanvas, false, "Creates a game canvas; its Paint runs FrameRate times a second.");
        r.RegisterProperty("GameCanvas", "BackColour", TypeSymbol.Colour, false, false, "The colour the canvas is cleared to each frame.");
        // FrameRate also sets how often Paint is raised: at 60 the handler runs 60 times a second,
        // and 0 stops drawing.
        r.RegisterProperty("GameCanvas", "FrameRate", TypeSymbol.Integer, false, false, "Frames drawn a second; 0 stops drawing.");
        r.RegisterProperty("GameCanvas", "CameraX", TypeSymbol.Double, false, false, "The scene's left edge shown, in logical pixels.");
        r.RegisterProperty("GameCanvas", "CameraY", TypeSymbol.Double, false, false, "The scene's top edge shown, in logical pixels.");
        // Paint hands the frame's Graphics to the handler as g. Drawing is shown offset by the
        // camera, so with CameraX at 100 a shape drawn at x 150 appears 50 logical pixels from the
        // canvas's left edge.
        r.RegisterEvent("GameCanvas", "Paint", [Param("g", TypeSymbol.Graphics)],
            description: "Raised each frame: what it draws is shown offset by the camera.");
    }
}
