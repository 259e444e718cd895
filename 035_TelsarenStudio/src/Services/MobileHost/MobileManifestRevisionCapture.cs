/*
 * Snapshots a compatibility manifest together with whether it is the bundled baseline, its capture
 * and refresh times, and the installed asset ids. It looks up combinations and withdrawals by
 * identity.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal sealed record MobileManifestRevisionCapture(
    MobileCompatibilityManifest Manifest,
    bool IsBundledBaseline,
    DateTimeOffset CapturedAtUtc,
    DateTimeOffset? LastRefreshUtc,
    IReadOnlyCollection<string>? InstalledAssetIds = null)
{
    public long Revision => Manifest.Revision;

    /// <summary>
    /// Null asset ids read as an empty collection.
    /// </summary>
    internal IReadOnlyCollection<string> PresentAssetIds =>
        InstalledAssetIds ?? Array.Empty<string>();

    public bool TryGetCombination(string identity, out MobileCompatibilityCombination combination)
    {
        // Identities match ordinally and by case, and the first match wins; the null-forgiving
        // operator lets combination be null, which the return value reports.
        combination = Manifest.Combinations.FirstOrDefault(candidate =>
            string.Equals(candidate.Identity, identity, StringComparison.Ordinal))!;
        return combination is not null;
    }

    public MobileManifestWithdrawal? FindWithdrawal(string identity) =>
        Manifest.Withdrawals.FirstOrDefault(candidate =>
            string.Equals(candidate.Identity, identity, StringComparison.Ordinal));
}
