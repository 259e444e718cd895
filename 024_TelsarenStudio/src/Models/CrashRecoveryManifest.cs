namespace Telsaren.Studio.Models;

/// <summary>
/// Describes a recovery checkpoint left by a session that ended with unsaved work.
/// </summary>
public sealed class CrashRecoveryManifest
{
    public string SolutionName { get; set; } = "";
    public string? OriginalFilePath { get; set; }
    public DateTime LastUpdatedUtc { get; set; }
    public bool IsUntitled => string.IsNullOrEmpty(OriginalFilePath);
}
