namespace Telsaren.Studio.Services.Licensing;

/// <summary>The wall clock the licence service compares the 24h cache against.</summary>
internal sealed class SystemLicenseClock : ILicenseClock
{
    /// <summary>
    /// UTC, so the 24h comparison is not moved by local time-zone changes.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
