/*
 * Defines the limits for in-app notifications and a mutable record holding one notification's
 * text, kind, symbol, duration and display flags. SetDuration accepts tick counts from 1 ms to 10
 * minutes and rejects others with a runtime error. The value long.MaxValue marks the notification
 * as infinite. GetText and SetText pick Title or Message by an exact, case-sensitive name match.
 */
namespace Telsaren.StdLib.Web.Notifications;

public static class WebInAppNotificationLimits
{
    public const int KindCount = 4;
    public const int MaximumSessionNotifications = 32;
    public const int MaximumVisibleNotifications = 5;
    public const int MaximumTitleLength = 256;
    public const int MaximumMessageLength = 2048;
    public const long MinimumFiniteDurationMilliseconds = 1;
    /// <summary>
    /// 600_000 ms equals MaximumFiniteDuration (10 minutes), so the millisecond and TimeSpan forms
    /// of each limit must stay in step.
    /// </summary>
    public const long MaximumFiniteDurationMilliseconds = 600_000;
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MinimumFiniteDuration = TimeSpan.FromMilliseconds(1);
    public static readonly TimeSpan MaximumFiniteDuration = TimeSpan.FromMinutes(10);
}

public sealed class WebInAppNotificationRecord
{
    public string Message { get; set; } = "";
    public string Title { get; set; } = "";
    public int Kind { get; set; }
    public int Symbol { get; set; }
    /// <summary>
    /// Defaults to 5 seconds, which is 50,000,000 ticks and lies inside the finite range.
    /// </summary>
    public long DurationTicks { get; set; } =
        WebInAppNotificationLimits.DefaultDuration.Ticks;
    public bool IsInfiniteDuration { get; set; }
    public bool ShowCountdownBar { get; set; } = true;
    public bool DismissOnClick { get; set; }
    public WebInAppNotificationState State { get; set; }

    /// <summary>
    /// Any name other than the exact ordinal "Title" reads Message, including "title" in lower
    /// case.
    /// </summary>
    /// <summary>
    /// Sets how long the notification shows: a Duration from 1 ms to 10 minutes, or the largest
    /// Duration for one that stays until dismissed.
    /// </summary>
    public void SetDuration(long ticks, Telsaren.VM.VM vm)
    {
        // The infinite case returns before touching DurationTicks, so the last finite value is
        // kept while IsInfiniteDuration is set.
        if (ticks == long.MaxValue)
        {
            IsInfiniteDuration = true;
            return;
        }
        // The accepted range runs from 10,000 ticks (1 ms) to 6,000,000,000 ticks (10 minutes).
        // For example, 5,000 ticks or 6,000,000,001 ticks throws an error.
        if (ticks < WebInAppNotificationLimits.MinimumFiniteDuration.Ticks || ticks > WebInAppNotificationLimits.MaximumFiniteDuration.Ticks)
            throw new Telsaren.VM.RuntimeError("InAppNotification.Duration must be between 1 millisecond and 10 minutes.",
                Telsaren.Compiler.SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
        // Clearing the flag lets a later finite duration undo an earlier infinite one.
        IsInfiniteDuration = false;
        DurationTicks = ticks;
    }

    public string GetText(string name) => name.Equals("Title", StringComparison.Ordinal)
        ? Title
        : Message;

    /// <summary>
    /// Any name other than the exact "Title", such as "title", writes Message.
    /// </summary>
    public void SetText(string name, string value)
    {
        if (name.Equals("Title", StringComparison.Ordinal))
            Title = value;
        else
            Message = value;
    }
}
