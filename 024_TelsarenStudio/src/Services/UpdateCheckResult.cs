namespace Telsaren.Studio.Services;

/// <summary>What one update check found; Update is set only for <see cref="UpdateCheckStatus.UpdateAvailable"/>.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, AvailableUpdate? Update = null, string? Message = null)
{
    public static UpdateCheckResult Failed(string message) => new(UpdateCheckStatus.Failed, null, message);
}
