namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Status of a manifest entry. Qualified is 0.
/// </summary>
internal enum MobileManifestStatus
{
    Qualified = 0,
    Recommended = 1,
    Withdrawn = 2,
    // The name other callers use for a qualified combination.
    Supported = Qualified,
}
