using System;
using System.Collections.Immutable;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
	private static void RegisterURLMembers(BuiltInTypeRegistry r) {
		r.SetTypeBaseName("URL", "Object");
		// Parse and TryParse pass True where the operations on an existing URL below pass False.
		// Both accept only absolute text; Resolve covers relative references.
		r.RegisterMethod("URL", "Parse", [Param("text", TypeSymbol.String)], TypeSymbol.URL, true, "Parses an absolute URL without accessing the network. Invalid text raises InvalidArgumentException.");
		// TryParse reports failure through its return value and a by-reference result, so callers
		// can avoid the exception that Parse raises.
		r.RegisterMethod("URL", "TryParse", [Param("text", TypeSymbol.String), ByRefParam("result", TypeSymbol.URL)], TypeSymbol.Boolean, true, "Parses an absolute URL. Returns False and writes Nothing when parsing fails.");
		r.RegisterMethod("URL", "Resolve", [Param("reference", TypeSymbol.String)], TypeSymbol.URL, false, "Resolves a relative or absolute reference against this URL, returning an immutable URL.");
		r.RegisterMethod("URL", "TryResolve", [Param("reference", TypeSymbol.String), ByRefParam("result", TypeSymbol.URL)], TypeSymbol.Boolean, false, "Resolves a reference. Returns False and writes Nothing when resolution fails.");
		// The ten textual parts take the same String type and flags, so one tuple list registers
		// them and keeps each name paired with its own summary.
		foreach (var (name, summary) in new[] {
			("Href", "The complete standard-normalised URL, including encoded components."),
			("Scheme", "The lowercase scheme without its trailing colon."),
			("Host", "The serialised hostname and any non-default port."),
			("HostName", "The serialised hostname, including IPv6 brackets, without a port."),
			("Origin", "The serialised origin, or the text null for an opaque origin."),
			("UserName", "The encoded username, or an empty String when absent."),
			("Password", "The encoded password, or an empty String when absent."),
			("Path", "The encoded URL path. This is not a filesystem path."),
			("Query", "The encoded query without its leading question mark."),
			("Fragment", "The encoded fragment without its leading number sign."),
		}) r.RegisterProperty("URL", name, TypeSymbol.String, true, false, summary);
		// Port is registered apart from the String parts because it is an Integer. The value -1
		// marks absence, so an explicit port zero stays distinguishable.
		r.RegisterProperty("URL", "Port", TypeSymbol.Integer, true, false, "The non-default port, or -1 when absent. Port zero is preserved.");
		// Query yields an empty String both when it is absent and when it is present but empty.
		// HasQuery and HasFragment are the only way to tell "a?" from "a".
		r.RegisterProperty("URL", "HasQuery", TypeSymbol.Boolean, true, false, "True when a query is present, including an empty query.");
		r.RegisterProperty("URL", "HasFragment", TypeSymbol.Boolean, true, false, "True when a fragment is present, including an empty fragment.");
		r.RegisterMethod("URL", "ToString", [], TypeSymbol.String, false, "Returns Href.");
		// Equals and GetHashCode are registered as a pair. The hash has to agree with ordinal
		// comparison of the full serialised text, so URLs that differ only in path case or query
		// order are distinct keys.
		r.RegisterMethod("URL", "Equals", [Param("other", TypeSymbol.Object)], TypeSymbol.Boolean, false, "Compares complete serialised URLs ordinally, including path case, query order and fragment.");
		r.RegisterMethod("URL", "GetHashCode", [], TypeSymbol.Integer, false, "Returns the hash used by URL equality, dictionaries and hash sets.");
		r.RegisterMethod("URL", "HasQueryParameter", [Param("name", TypeSymbol.String)], TypeSymbol.Boolean, false, "Tests for an exactly matching decoded query name. Names are case-sensitive.");
		r.RegisterMethod("URL", "QueryParameter", [Param("name", TypeSymbol.String)], TypeSymbol.String, false, "Returns the first decoded value, or an empty String when absent. Plus signs decode as spaces.");
		r.RegisterMethod("URL", "QueryParameters", [Param("name", TypeSymbol.String)], TypeSymbol.ArrayOf(TypeSymbol.String), false, "Returns an independent array of all decoded values for the exact name, in query order.");
		r.RegisterMethod("URL", "QueryParameterNames", [], TypeSymbol.ArrayOf(TypeSymbol.String), false, "Returns distinct decoded names in first-appearance order, with case preserved.");
		// Both query edits share a signature, so one loop registers them. The summary is picked by
		// comparing op to "WithQueryParameter", so any further name added to this array would
		// receive the append summary.
		foreach (var op in new[] { "WithQueryParameter", "WithAppendedQueryParameter" })
			r.RegisterMethod("URL", op, [Param("name", TypeSymbol.String), Param("value", TypeSymbol.String)], TypeSymbol.URL, false, op == "WithQueryParameter" ? "Returns a URL with the first matching pair replaced and later matches removed. Inputs are decoded text." : "Returns a URL with an additional decoded name/value pair appended, preserving existing pairs.");
		r.RegisterMethod("URL", "WithoutQueryParameter", [Param("name", TypeSymbol.String)], TypeSymbol.URL, false, "Returns a URL without any exactly matching query pairs. Query edits use form encoding.");
		// The text goes in without its leading question mark. An empty argument leaves HasQuery
		// True, whereas WithoutQuery also removes the delimiter.
		r.RegisterMethod("URL", "WithEncodedQuery", [Param("query", TypeSymbol.String)], TypeSymbol.URL, false, "Replaces encoded query text without a delimiter. Empty text creates a present-empty query. Number signs and controls are rejected.");
		r.RegisterMethod("URL", "WithoutQuery", [], TypeSymbol.URL, false, "Returns a URL without its query or delimiter.");
		r.RegisterMethod("URL", "WithFragment", [Param("fragment", TypeSymbol.String)], TypeSymbol.URL, false, "Sets a fragment from decoded text. Literal percent signs are data; empty text creates an empty fragment.");
		r.RegisterMethod("URL", "WithoutFragment", [], TypeSymbol.URL, false, "Returns a URL without its fragment or delimiter.");
	}
	private static void RegisterDesktopVideoPlayerMembers(BuiltInTypeRegistry r) {
		r.SetTypeBaseName("VideoPlayer", "Control");
		// The constructor is declared as a method named Constructor that returns VideoPlayer. Per
		// its summary, creating a player does not load the video runtime.
		r.RegisterMethod("VideoPlayer", "Constructor", [], TypeSymbol.VideoPlayer, false, "Creates an empty desktop video player without loading the optional video runtime.");
		r.RegisterProperty("VideoPlayer", "ResourceName", TypeSymbol.String, false, false, "Project file resource to load asynchronously. Assign an empty string to clear the player.");
		r.RegisterProperty("VideoPlayer", "Source", TypeSymbol.String, true, false, "Current file path, project resource name or HTTP/HTTPS URL.");
		r.RegisterProperty("VideoPlayer", "ControlStyle", TypeSymbol.VideoPlayerControlStyle, false, false, "Displays the transport buttons with text (the default) or icons with localised tooltips.");
		// The five caption properties share a type and flags; only the button name differs between
		// their summaries.
		foreach (var (name, summary) in new[] { ("PlayButtonCaption", "Per-player caption for the transport Play button. An empty value uses the project's localised text; shared translations apply to every player."), ("PauseButtonCaption", "Per-player caption for the transport Pause button. An empty value uses the project's localised text; shared translations apply to every player."), ("StopButtonCaption", "Per-player caption for the transport Stop button. An empty value uses the project's localised text; shared translations apply to every player."), ("MuteButtonCaption", "Per-player caption for the transport Mute button. An empty value uses the project's localised text; shared translations apply to every player."), ("UnmuteButtonCaption", "Per-player caption for the transport Unmute button. An empty value uses the project's localised text; shared translations apply to every player.") })
			r.RegisterProperty("VideoPlayer", name, TypeSymbol.String, false, false, summary);
		foreach (var (name, summary) in new[] { ("AutoPlay", "Starts each newly loaded source automatically. Defaults to False."), ("ShowControls", "Shows the transport bar below the video. Defaults to True."), ("Loop", "Repeats naturally completed media. Defaults to False; repetition is not gapless."), ("Muted", "Mutes playback without changing the stored Volume. Defaults to False.") })
			r.RegisterProperty("VideoPlayer", name, TypeSymbol.Boolean, false, false, summary);
		// Muted is a separate property from Volume, so muting never overwrites the stored level.
		r.RegisterProperty("VideoPlayer", "Volume", TypeSymbol.Double, false, false, "Volume from zero to one; finite values are clamped. Defaults to one.");
		r.RegisterProperty("VideoPlayer", "Stretch", TypeSymbol.ImageStretch, false, false, "Video fitting mode. Defaults to ImageStretch.Uniform.");
		r.RegisterProperty("VideoPlayer", "Position", TypeSymbol.Duration, false, false, "Confirmed playback position. Assign a finite non-negative duration to seek when CanSeek is True.");
		// Zero is also the value when the length is unknown, so check HasDuration before treating
		// zero as a real length.
		r.RegisterProperty("VideoPlayer", "Duration", TypeSymbol.Duration, true, false, "Known media duration, or zero when HasDuration is False.");
		foreach (var (name, summary) in new[] { ("HasDuration", "Whether Duration is known; a live stream can have no known duration."), ("CanSeek", "Whether the backend has confirmed seeking support."), ("CanPause", "Whether the backend has confirmed pause support."), ("HasVideo", "Whether the media contains video. Audio-only sources are supported."), ("IsPlaying", "True when State is VideoPlayerState.Playing.") })
			r.RegisterProperty("VideoPlayer", name, TypeSymbol.Boolean, true, false, summary);
		foreach (var name in new[] { "VideoWidth", "VideoHeight" })
			r.RegisterProperty("VideoPlayer", name, TypeSymbol.Integer, true, false, "Encoded video dimension in pixels, or zero when unavailable.");
		r.RegisterProperty("VideoPlayer", "State", TypeSymbol.VideoPlayerState, true, false, "Confirmed playback state; initially Empty.");
		r.RegisterProperty("VideoPlayer", "ErrorCode", TypeSymbol.VideoPlayerError, true, false, "Most recent media failure category, or None.");
		r.RegisterProperty("VideoPlayer", "ErrorMessage", TypeSymbol.String, true, false, "Explanation of the current media failure, or an empty string.");
		// The three loaders differ only in name, parameter name and summary. Each takes one String
		// and returns Void.
		foreach (var (name, parameter, summary) in new[] { ("LoadFile", "filePath", "Loads a local media file asynchronously; failures arrive through PlaybackError."), ("LoadResource", "resourceName", "Loads a project file resource asynchronously."), ("LoadURL", "url", "Loads HTTP/HTTPS media asynchronously. Embedded URL credentials are not accepted.") })
			r.RegisterMethod("VideoPlayer", name, [Param(parameter, TypeSymbol.String)], TypeSymbol.Void, false, summary);
		foreach (var (name, summary) in new[] { ("Play", "Starts, resumes or restarts the selected media; requests playback after a pending load."), ("Pause", "Pauses playback without toggling; cancels pending autoplay during loading."), ("Stop", "Stops and resets position while retaining the source."), ("Clear", "Cancels loading and releases the media, preserving control settings. Call for prompt release; native finalisation is a fallback.") })
			r.RegisterMethod("VideoPlayer", name, [], TypeSymbol.Void, false, summary);
		// The six parameterless events share one call. StateChanged has no arm of its own and
		// takes the default text, so a new name added here without a switch arm would also be
		// described as a state change.
		foreach (var name in new[] { "MediaLoaded", "PlaybackStarted", "PlaybackCompleted", "StateChanged", "PositionChanged", "DurationChanged" })
			r.RegisterEvent("VideoPlayer", name, [], null, name switch { "MediaLoaded" => "Available source metadata is prepared. Duration may still be unknown; later playback can fail.", "PlaybackStarted" => "Playback started or explicitly resumed.", "PlaybackCompleted" => "Media naturally completed without looping; not raised by Stop, Clear or source replacement.", "PositionChanged" => "Confirmed playback position changed. Routine progress updates are coalesced.", "DurationChanged" => "Duration or HasDuration changed.", _ => "Confirmed playback state changed." });
		// PlaybackError is registered outside the event loop because it is the only event that
		// carries arguments: a failure code and a message.
		r.RegisterEvent("VideoPlayer", "PlaybackError", [Param("code", TypeSymbol.VideoPlayerError), Param("message", TypeSymbol.String)], null, "The current source failed to load or play.");
		r.RegisterProperty("VideoPlayerControlStyle", "Text", TypeSymbol.VideoPlayerControlStyle, true, true, "Shows text on the transport buttons.");
		r.RegisterProperty("VideoPlayerControlStyle", "Icons", TypeSymbol.VideoPlayerControlStyle, true, true, "Shows icons with localised tooltips and accessible names.");
		// State and error values are registered as properties of their own type, with True for
		// both flags, like the control style values above. Each summary is built from the value
		// name, for example "Video playback state: Empty."
		foreach (var name in new[] { "Empty", "Loading", "Ready", "Buffering", "Playing", "Paused", "Stopped", "Ended", "Error" })
			r.RegisterProperty("VideoPlayerState", name, TypeSymbol.VideoPlayerState, true, true, "Video playback state: " + name + ".");
		foreach (var name in new[] { "None", "BackendUnavailable", "FileNotFound", "ResourceNotFound", "AccessDenied", "LoadFailed", "PlaybackFailed" })
			r.RegisterProperty("VideoPlayerError", name, TypeSymbol.VideoPlayerError, true, true, "Video failure category: " + name + ".");
	}
}
