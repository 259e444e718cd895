/*
 * Declares the compiler-facing surface of the desktop VideoPlayer control and its two
 * enumeration-like types on a BuiltInTypeRegistry. It records the base type, constructor,
 * properties, methods, events and enumeration members. Members that share a type and signature are
 * registered by looping over arrays of tuples, where each entry supplies a name and its summary
 * text. The method does no playback work itself; it only passes names, type symbols, flags and
 * documentation strings to the registry.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
	/// <summary>
	/// For properties, the first boolean after the type is true for the values the summaries
	/// describe as reported by the player (Source, Duration, State and the like) and false for
	/// settable options. Enumeration members pass true for both flags.
	/// </summary>
	private static void RegisterDesktopVideoPlayerMembers(BuiltInTypeRegistry r) {
		// Names Control as the base type, so VideoPlayer is registered as a derived control rather
		// than a standalone type.
		r.SetTypeBaseName("VideoPlayer", "Control");
		// The constructor is registered as an ordinary method named "Constructor" with no
		// parameters, whose return type is TypeSymbol.VideoPlayer.
		r.RegisterMethod("VideoPlayer", "Constructor", [], TypeSymbol.VideoPlayer, false, "Creates an empty desktop video player without loading the optional video runtime.");
		r.RegisterProperty("VideoPlayer", "ResourceName", TypeSymbol.String, false, false, "Project file resource to load asynchronously. Assign an empty string to clear the player.");
		r.RegisterProperty("VideoPlayer", "Source", TypeSymbol.String, true, false, "Current file path, project resource name or HTTP/HTTPS URL.");
		r.RegisterProperty("VideoPlayer", "ControlStyle", TypeSymbol.VideoPlayerControlStyle, false, false, "Displays the transport buttons with text (the default) or icons with localised tooltips.");
		// The five caption properties differ only in the button named, so one loop registers each
		// as a writable String with its own summary.
		foreach (var (name, summary) in new[] { ("PlayButtonCaption", "Per-player caption for the transport Play button. An empty value uses the project's localised text; shared translations apply to every player."), ("PauseButtonCaption", "Per-player caption for the transport Pause button. An empty value uses the project's localised text; shared translations apply to every player."), ("StopButtonCaption", "Per-player caption for the transport Stop button. An empty value uses the project's localised text; shared translations apply to every player."), ("MuteButtonCaption", "Per-player caption for the transport Mute button. An empty value uses the project's localised text; shared translations apply to every player."), ("UnmuteButtonCaption", "Per-player caption for the transport Unmute button. An empty value uses the project's localised text; shared translations apply to every player.") })
			r.RegisterProperty("VideoPlayer", name, TypeSymbol.String, false, false, summary);
		foreach (var (name, summary) in new[] { ("AutoPlay", "Starts each newly loaded source automatically. Defaults to False."), ("ShowControls", "Shows the transport bar below the video. Defaults to True."), ("Loop", "Repeats naturally completed media. Defaults to False; repetition is not gapless."), ("Muted", "Mutes playback without changing the stored Volume. Defaults to False.") })
			r.RegisterProperty("VideoPlayer", name, TypeSymbol.Boolean, false, false, summary);
		// The zero-to-one clamping appears only in the summary; this call records nothing but the
		// Double type and flags.
		r.RegisterProperty("VideoPlayer", "Volume", TypeSymbol.Double, false, false, "Volume from zero to one; finite values are clamped. Defaults to one.");
		r.RegisterProperty("VideoPlayer", "Stretch", TypeSymbol.ImageStretch, false, false, "Video fitting mode. Defaults to ImageStretch.Uniform.");
		// Position passes false for the first flag while Duration below passes true, matching the
		// summaries: Position can be assigned to seek, and Duration is only reported.
		r.RegisterProperty("VideoPlayer", "Position", TypeSymbol.Duration, false, false, "Confirmed playback position. Assign a finite non-negative duration to seek when CanSeek is True.");
		r.RegisterProperty("VideoPlayer", "Duration", TypeSymbol.Duration, true, false, "Known media duration, or zero when HasDuration is False.");
		foreach (var (name, summary) in new[] { ("HasDuration", "Whether Duration is known; a live stream can have no known duration."), ("CanSeek", "Whether the backend has confirmed seeking support."), ("CanPause", "Whether the backend has confirmed pause support."), ("HasVideo", "Whether the media contains video. Audio-only sources are supported."), ("IsPlaying", "True when State is VideoPlayerState.Playing.") })
			r.RegisterProperty("VideoPlayer", name, TypeSymbol.Boolean, true, false, summary);
		// Both dimensions share one summary string, so the text is written in terms of a single
		// dimension.
		foreach (var name in new[] { "VideoWidth", "VideoHeight" })
			r.RegisterProperty("VideoPlayer", name, TypeSymbol.Integer, true, false, "Encoded video dimension in pixels, or zero when unavailable.");
		r.RegisterProperty("VideoPlayer", "State", TypeSymbol.VideoPlayerState, true, false, "Confirmed playback state; initially Empty.");
		r.RegisterProperty("VideoPlayer", "ErrorCode", TypeSymbol.VideoPlayerError, true, false, "Most recent media failure category, or None.");
		r.RegisterProperty("VideoPlayer", "ErrorMessage", TypeSymbol.String, true, false, "Explanation of the current media failure, or an empty string.");
		// Each loader gets one String parameter named from the tuple's second field; for example,
		// LoadURL is registered with a parameter called "url". All three return Void.
		foreach (var (name, parameter, summary) in new[] { ("LoadFile", "filePath", "Loads a local media file asynchronously; failures arrive through PlaybackError."), ("LoadResource", "resourceName", "Loads a project file resource asynchronously."), ("LoadURL", "url", "Loads HTTP/HTTPS media asynchronously. Embedded URL credentials are not accepted.") })
			r.RegisterMethod("VideoPlayer", name, [Param(parameter, TypeSymbol.String)], TypeSymbol.Void, false, summary);
		foreach (var (name, summary) in new[] { ("Play", "Starts, resumes or restarts the selected media; requests playback after a pending load."), ("Pause", "Pauses playback without toggling; cancels pending autoplay during loading."), ("Stop", "Stops and resets position while retaining the source."), ("Clear", "Cancels loading and releases the media, preserving control settings. Call for prompt release; native finalisation is a fallback.") })
			r.RegisterMethod("VideoPlayer", name, [], TypeSymbol.Void, false, summary);
		// The switch selects each event's summary by name. StateChanged has no explicit arm and
		// takes the discard arm's text, "Confirmed playback state changed." These six events have
		// no parameters.
		foreach (var name in new[] { "MediaLoaded", "PlaybackStarted", "PlaybackCompleted", "StateChanged", "PositionChanged", "DurationChanged" })
			r.RegisterEvent("VideoPlayer", name, [], null, name switch { "MediaLoaded" => "Available source metadata is prepared. Duration may still be unknown; later playback can fail.", "PlaybackStarted" => "Playback started or explicitly resumed.", "PlaybackCompleted" => "Media naturally completed without looping; not raised by Stop, Clear or source replacement.", "PositionChanged" => "Confirmed playback position changed. Routine progress updates are coalesced.", "DurationChanged" => "Duration or HasDuration changed.", _ => "Confirmed playback state changed." });
		// PlaybackError is registered on its own line because it is the only event with arguments:
		// a VideoPlayerError code and a String message.
		r.RegisterEvent("VideoPlayer", "PlaybackError", [Param("code", TypeSymbol.VideoPlayerError), Param("message", TypeSymbol.String)], null, "The current source failed to load or play.");
		r.RegisterProperty("VideoPlayerControlStyle", "Text", TypeSymbol.VideoPlayerControlStyle, true, true, "Shows text on the transport buttons.");
		r.RegisterProperty("VideoPlayerControlStyle", "Icons", TypeSymbol.VideoPlayerControlStyle, true, true, "Shows icons with localised tooltips and accessible names.");
		// Each state becomes a property of VideoPlayerState whose type is VideoPlayerState itself.
		// Its summary is built by concatenation, so Paused yields "Video playback state: Paused."
		foreach (var name in new[] { "Empty", "Loading", "Ready", "Buffering", "Playing", "Paused", "Stopped", "Ended", "Error" })
			r.RegisterProperty("VideoPlayerState", name, TypeSymbol.VideoPlayerState, true, true, "Video playback state: " + name + ".");
		// Error categories are registered the same way, including None, which the ErrorCode
		// summary names as the value when no failure has occurred.
		foreach (var name in new[] { "None", "BackendUnavailable", "FileNotFound", "ResourceNotFound", "AccessDenied", "LoadFailed", "PlaybackFailed" })
			r.RegisterProperty("VideoPlayerError", name, TypeSymbol.VideoPlayerError, true, true, "Video failure category: " + name + ".");
	}
}
