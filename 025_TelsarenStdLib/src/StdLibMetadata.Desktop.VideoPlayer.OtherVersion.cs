/*
 * Registers the compile-time metadata for the desktop VideoPlayer type with a BuiltInTypeRegistry:
 * its base type, constructor, properties, methods and events, plus the class-scoped constants of
 * the VideoPlayerState and VideoPlayerError types. The code only issues descriptor calls and keeps
 * no state of its own. Each registration goes to the registry passed in, so the registry is the
 * only shared state. Tuple arrays let members that share a type, access and signature be
 * registered in one loop each.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Each call writes into the registry passed in. Calling this method twice issues every
    /// registration twice.
    /// </summary>
    static void RegisterDesktopVideoPlayerMembers(BuiltInTypeRegistry r)
    {
        // These strings name the registered types, and they must match the TypeSymbol values used
        // below. For example, every constant registered under STATE is typed
        // TypeSymbol.VideoPlayerState.
        const string T = "VideoPlayer";
        const string STATE = "VideoPlayerState";
        const string ERROR = "VideoPlayerError";
        // Names Control as the base type name of VideoPlayer.
        r.SetTypeBaseName(T, "Control");

        // The constructor is registered as an ordinary method named Constructor. It has an empty
        // parameter list, is not async, and returns TypeSymbol.VideoPlayer.
        r.RegisterMethod(T, "Constructor", new List<ParameterDescriptor>(), TypeSymbol.VideoPlayer, isAsync: false,
            "Creates an empty desktop video player without loading the optional video runtime.");

        r.RegisterProperty(T, "ResourceName", TypeSymbol.String, isReadOnly: false,
            description: "Project file resource to load asynchronously. Assign an empty string to clear the player.");
        r.RegisterProperty(T, "Source", TypeSymbol.String, isReadOnly: true,
            description: "Current file path, project resource name or HTTP/HTTPS URL.");

        // Each tuple pairs a member name with its description. All five captions become writable
        // String properties.
        foreach (var (name, caption) in new[] {
            ("PlayButtonCaption", "Per-player caption for the transport Play button. An empty value uses the project's localised text; shared translations apply to every player."),
            ("PauseButtonCaption", "Per-player caption for the transport Pause button. An empty value uses the project's localised text; shared translations apply to every player."),
            ("StopButtonCaption", "Per-player caption for the transport Stop button. An empty value uses the project's localised text; shared translations apply to every player."),
            ("MuteButtonCaption", "Per-player caption for the transport Mute button. An empty value uses the project's localised text; shared translations apply to every player."),
            ("UnmuteButtonCaption", "Per-player caption for the transport Unmute button. An empty value uses the project's localised text; shared translations apply to every player.")})
            r.RegisterProperty(T, name, TypeSymbol.String, isReadOnly: false, description: caption);

        // Four writable Boolean properties are registered the same way. Their descriptions carry
        // the default values.
        foreach (var (name, caption) in new[] {
            ("AutoPlay", "Starts each newly loaded source automatically. Defaults to False."),
            ("ShowControls", "Shows the transport bar below the video. Defaults to True."),
            ("Loop", "Repeats naturally completed media. Defaults to False; repetition is not gapless."),
            ("Muted", "Mutes playback without changing the stored Volume. Defaults to False.")})
            r.RegisterProperty(T, name, TypeSymbol.Boolean, isReadOnly: false, description: caption);
        // Volume is registered alone because it is the only Double property.
        r.RegisterProperty(T, "Volume", TypeSymbol.Double, isReadOnly: false,
            description: "Volume from zero to one; finite values are clamped. Defaults to one.");
        r.RegisterProperty(T, "Stretch", TypeSymbol.ImageStretch, isReadOnly: false,
            description: "Video fitting mode. Defaults to ImageStretch.Uniform.");
        // Position is writable, while Duration below is read-only, even though both use
        // TypeSymbol.Duration.
        r.RegisterProperty(T, "Position", TypeSymbol.Duration, isReadOnly: false,
            description: "Confirmed playback position. Assign a finite non-negative duration to seek when CanSeek is True.");
        r.RegisterProperty(T, "Duration", TypeSymbol.Duration, isReadOnly: true,
            description: "Known media duration, or zero when HasDuration is False.");
        // These five flags are registered as read-only Booleans, so scripts can query them but not
        // assign them.
        foreach (var (name, caption) in new[] {
            ("HasDuration", "Whether Duration is known; a live stream can have no known duration."),
            ("CanSeek", "Whether the backend has confirmed seeking support."),
            ("CanPause", "Whether the backend has confirmed pause support."),
            ("HasVideo", "Whether the media contains video. Audio-only sources are supported."),
            ("IsPlaying", "True when State is VideoPlayerState.Playing.")})
            r.RegisterProperty(T, name, TypeSymbol.Boolean, isReadOnly: true, description: caption);
        // Both dimension properties are read-only Integers and share one description string.
        foreach (var name in new[] { "VideoWidth", "VideoHeight" })
            r.RegisterProperty(T, name, TypeSymbol.Integer, isReadOnly: true,
                description: "Encoded video dimension in pixels, or zero when unavailable.");
        r.RegisterProperty(T, "State", TypeSymbol.VideoPlayerState, isReadOnly: true,
            description: "Confirmed playback state; initially Empty.");
        r.RegisterProperty(T, "ErrorCode", TypeSymbol.VideoPlayerError, isReadOnly: true,
            description: "Most recent media failure category, or None.");
        r.RegisterProperty(T, "ErrorMessage", TypeSymbol.String, isReadOnly: true,
            description: "Explanation of the current media failure, or an empty string.");

        // Each tuple holds a method name, a parameter name and a description. Every method gets
        // exactly one String parameter, returns Void and is registered with isAsync false. For
        // example, LoadURL takes a single parameter named url.
        foreach (var (name, paramName, caption) in new[] {
            ("LoadFile", "filePath", "Loads a local media file asynchronously; failures arrive through PlaybackError."),
            ("LoadResource", "resourceName", "Loads a project file resource asynchronously."),
            ("LoadURL", "url", "Loads HTTP/HTTPS media asynchronously. Embedded URL credentials are not accepted.")})
            r.RegisterMethod(T, name, new List<ParameterDescriptor> { Param(paramName, TypeSymbol.String) }, TypeSymbol.Void, isAsync: false, caption);
        // Play, Pause, Stop and Clear take no parameters and return Void.
        foreach (var (name, caption) in new[] {
            ("Play", "Starts, resumes or restarts the selected media; requests playback after a pending load."),
            ("Pause", "Pauses playback without toggling; cancels pending autoplay during loading."),
            ("Stop", "Stops and resets position while retaining the source."),
            ("Clear", "Cancels loading and releases the media, preserving control settings. Call for prompt release; native finalisation is a fallback.")})
            r.RegisterMethod(T, name, new List<ParameterDescriptor>(), TypeSymbol.Void, isAsync: false, caption);

        // All six events have no parameters. The switch chooses each description. StateChanged has
        // no arm of its own, so it takes the discard arm's text.
        foreach (var name in new[] {
            "MediaLoaded", "PlaybackStarted", "PlaybackCompleted", "StateChanged", "PositionChanged", "DurationChanged" })
            r.RegisterEvent(T, name, new List<ParameterDescriptor>(), description: name switch {
                "MediaLoaded" => "Available source metadata is prepared. Duration may still be unknown; later playback can fail.",
                "PlaybackStarted" => "Playback started or explicitly resumed.",
                "PlaybackCompleted" => "Media naturally completed without looping; not raised by Stop, Clear or source replacement.",
                "PositionChanged" => "Confirmed playback position changed. Routine progress updates are coalesced.",
                "DurationChanged" => "Duration or HasDuration changed.",
                _ => "Confirmed playback state changed.",
            });
        // PlaybackError is the only event with parameters: a VideoPlayerError code followed by a
        // String message.
        r.RegisterEvent(T, "PlaybackError",
            new List<ParameterDescriptor> { Param("code", TypeSymbol.VideoPlayerError), Param("message", TypeSymbol.String) },
            description: "The current source failed to load or play.");

        // The nine state names become class-scoped, read-only properties of VideoPlayerState. The
        // description is built by interpolation, so Paused gets "Video playback state: Paused."
        foreach (var name in new[] { "Empty", "Loading", "Ready", "Buffering", "Playing", "Paused", "Stopped", "Ended", "Error" })
            r.RegisterProperty(STATE, name, TypeSymbol.VideoPlayerState, isReadOnly: true, classScope: true,
                description: $"Video playback state: {name}.");
        // The seven failure categories become class-scoped, read-only properties of
        // VideoPlayerError, in the same way. None is registered alongside the failures, and
        // ErrorCode reports it when there is no failure.
        foreach (var name in new[] { "None", "BackendUnavailable", "FileNotFound", "ResourceNotFound", "AccessDenied", "LoadFailed", "PlaybackFailed" })
            r.RegisterProperty(ERROR, name, TypeSymbol.VideoPlayerError, isReadOnly: true, classScope: true,
                description: $"Video failure category: {name}.");
    }
}
