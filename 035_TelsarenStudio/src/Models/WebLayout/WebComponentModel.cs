/*
 * Describes a non-visual page component as a flat set of settings whose Type string decides
 * whether it acts as an audio player, which changes the events it reports. DeepClone copies every
 * field including Id, and ContentEquals compares the same fields, so a clone equals its source
 * until one is edited.
 */
namespace Telsaren.Studio.Models.WebLayout;

/// <summary>One non-visual component on a Web page or template.</summary>
public sealed class WebComponentModel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Type { get; set; } = "Timer";
    public double Volume { get; set; } = 1;
    public bool Loop { get; set; }
    public string ResourceName { get; set; } = "";
    public long IntervalMilliseconds { get; set; } = 1000;
    public bool StartsAutomatically { get; set; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so every other Type, including "audioplayer",
    /// reports only Tick.
    /// </summary>
    public bool IsAudioPlayer => Type == "AudioPlayer";

    public IReadOnlyList<string> Events => IsAudioPlayer
        ? ["PlaybackStarted", "PlaybackCompleted", "PlaybackError"]
        : ["Tick"];

    public WebComponentModel DeepClone() => new()
    {
        Id = Id,
        Name = Name,
        Type = Type,
        Volume = Volume,
        Loop = Loop,
        ResourceName = ResourceName,
        IntervalMilliseconds = IntervalMilliseconds,
        StartsAutomatically = StartsAutomatically
    };

    public bool ContentEquals(WebComponentModel? other) => other is not null
        && Id == other.Id && Name == other.Name && Type == other.Type
        && Volume == other.Volume && Loop == other.Loop && ResourceName == other.ResourceName
        && IntervalMilliseconds == other.IntervalMilliseconds
        && StartsAutomatically == other.StartsAutomatically;
}
