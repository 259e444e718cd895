/*
 * Holds a timer's identity, name, interval and auto-start flag, with a copy method and a value
 * comparison that both carry over the Id.
 */
namespace Telsaren.Studio.Models.WebLayout;

public sealed class WebTimerModel
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public long IntervalMilliseconds { get; set; } = 1000;

    public bool StartsAutomatically { get; set; }

    /// <summary>
    /// The copy keeps the same Id, so ContentEquals on it returns true.
    /// </summary>
    public WebTimerModel DeepClone()
    {
        return new WebTimerModel
        {
            Id = Id,
            Name = Name,
            IntervalMilliseconds = IntervalMilliseconds,
            StartsAutomatically = StartsAutomatically,
        };
    }

    /// <summary>
    /// Null gives false, and timers with equal settings but different Ids are unequal.
    /// </summary>
    public bool ContentEquals(WebTimerModel? other)
    {
        return other is not null
               && Id == other.Id
               && Name == other.Name
               && IntervalMilliseconds == other.IntervalMilliseconds
               && StartsAutomatically == other.StartsAutomatically;
    }
}
