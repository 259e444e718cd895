using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The text of a VideoPlayer's own controls, from the app's localisation where it translates the
/// Telsaren.System.VideoPlayer keys, else the built-in English.
/// </summary>
public sealed record VideoPlayerStrings(
    string PlayText,
    string PauseText,
    string StopText,
    string MuteText,
    string UnmuteText,
    string PlaybackPositionName,
    string PlaybackVolumeName)
{
    private const string KeyPrefix = "Telsaren.System.VideoPlayer.";

    public static VideoPlayerStrings Resolve(ILocalisationProvider? provider, string? localeIdentifier = null)
    {
        string Text(string key, string builtIn) =>
            DesktopRuntimeLocalisation.ResolveSystemString(provider, KeyPrefix + key, builtIn, localeIdentifier);
        return new(
            Text("Play", "Play"),
            Text("Pause", "Pause"),
            Text("Stop", "Stop"),
            Text("Mute", "Mute"),
            Text("Unmute", "Unmute"),
            Text("PlaybackPosition", "Playback position"),
            Text("PlaybackVolume", "Playback volume"));
    }
}
