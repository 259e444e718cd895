/*
 * Loads, saves and clears the stored license, and extracts a license key from a loaded record.
 */
namespace Telsaren.Studio.Services.Licensing;

internal interface ILicenseStore
{
    Task<StoredLicense> LoadAsync(CancellationToken ct);

    Task SaveAsync(LicenseActivation activation, CancellationToken ct);

    Task ClearAsync(CancellationToken ct);

    string TryGetLicenseKey(StoredLicense stored);
}
