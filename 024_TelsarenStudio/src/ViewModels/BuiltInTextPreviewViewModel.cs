/*
 * Holds the captions and the play and mute state for the preview's player controls as bindable
 * properties. Apply replaces the caption set, and the toggle methods flip the state. Captions and
 * flags notify the two derived button captions, so a bound button refreshes when either its
 * wording or its state changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.ViewModels;

public partial class BuiltInTextPreviewViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayButtonCaption))]
    private string _playText = "Play";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayButtonCaption))]
    private string _pauseText = "Pause";

    [ObservableProperty]
    private string _stopText = "Stop";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MuteButtonCaption))]
    private string _muteText = "Mute";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MuteButtonCaption))]
    private string _unmuteText = "Unmute";

    [ObservableProperty]
    private string _playbackPositionName = "Playback position";

    [ObservableProperty]
    private string _playbackVolumeName = "Playback volume";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayButtonCaption))]
    private bool _playing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MuteButtonCaption))]
    private bool _muted;

    /// <summary>
    /// The caption names the next action: while Playing is true the button shows PauseText.
    /// </summary>
    public string PlayButtonCaption => Playing ? PauseText : PlayText;
    public string MuteButtonCaption => Muted ? UnmuteText : MuteText;

    /// <summary>
    /// Only captions are replaced here, and Playing and Muted keep their values.
    /// </summary>
    internal void Apply(VideoPlayerStrings strings)
    {
        PlayText = strings.PlayText;
        PauseText = strings.PauseText;
        StopText = strings.StopText;
        MuteText = strings.MuteText;
        UnmuteText = strings.UnmuteText;
        PlaybackPositionName = strings.PlaybackPositionName;
        PlaybackVolumeName = strings.PlaybackVolumeName;
    }

    internal void TogglePlay() => Playing = !Playing;
    internal void ToggleMute() => Muted = !Muted;
    /// <summary>
    /// Only Playing is cleared, so the mute state survives a stop.
    /// </summary>
    internal void ResetToStopped() => Playing = false;
}
