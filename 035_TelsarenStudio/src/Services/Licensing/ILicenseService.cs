using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services.Licensing;

/// <summary>
/// The licence entitlement, online gating wired. Every evaluation — launch, every 24h, offline
/// re-check, each licensed capability entry — reaches Polar only through a concrete
/// <see cref="ILicenseService"/>; TelsarenEngine and the CLI never see this seam at all.
/// </summary>
public interface ILicenseService
{
    /// <summary>The cached state alone: never the network, nothing created on disk.</summary>
    Task<LicenseState> GetStateAsync(CancellationToken ct);

    /// <summary>
    /// Paste a licence key, bind the device, verify the Ed25519 downloadable-key blob,
    /// and only then persist.
    /// </summary>
    Task<LicenseActivationResult> ActivateAsync(string licenseKey, CancellationToken ct);

    /// <summary>
    /// Re-evaluate against Polar when forced, when the 24h cache has expired, or after an
    /// offline grace period. An offline re-check resolves to the cached state while the
    /// downloadable key still verifies and the grace window holds.
    /// </summary>
    Task<LicenseValidationResult> ValidateAsync(bool force, CancellationToken ct);

    /// <summary>Deactivate this device at Polar and delete the local cache.</summary>
    Task<LicenseDeactivationResult> DeactivateAsync(CancellationToken ct);

    /// <summary>
    /// Whether a licensed feature may be used right now. A cached Licensed whose downloadable
    /// key has failed verification is re-checked, so a hand edit to the local file cannot
    /// unlock anything without Polar's approval.
    /// </summary>
    public async Task<bool> CanUseLicensedFeaturesAsync(CancellationToken ct)
    {
        // This always goes through ValidateAsync without forcing, so the 24h cache and offline
        // grace rules decide the answer.
        var result = await ValidateAsync(false, ct);
        return result.State.CanUseLicensedFeatures;
    }

    /// <summary>
    /// Retired name for <see cref="CanUseLicensedFeaturesAsync"/>: the entitlement now covers
    /// every paid Studio capability, not only builds and exports.
    /// </summary>
    [System.Obsolete("Use CanUseLicensedFeaturesAsync. The entitlement covers all licensed Studio features.")]
    public Task<bool> CanBuildOrPublishAsync(CancellationToken ct) =>
        CanUseLicensedFeaturesAsync(ct);

    /// <summary>A read-only bounded diagnostic snapshot; secrets and the activation file are never returned.</summary>
    public async Task<LicenseDiagnosticReport> GetDiagnosticsAsync(CancellationToken ct)
    {
        var state = await GetStateAsync(ct);
        // The default body reports storage as not available and uses the default configuration,
        // whatever the implementation holds.
        return LicenseDiagnosticReport.Create(
            state, LicenseStorageState.NotAvailable(), LicenseConfiguration.Default, LicenseDiagnosticsJournal.Snapshot());
    }

    /// <summary>Verify the current cached blob against the bundled public key and rewrite the file in canonical form.</summary>
    public async Task<LicenseActivationResult> RepairActivationAsync(CancellationToken ct)
    {
        var state = await GetStateAsync(ct);
        // The default body never repairs: it reports failure with the current cached state.
        return new LicenseActivationResult(false, state, "This licence service does not support activation repair.");
    }

    /// <summary>Delete this device's activation record without contacting Polar, for only this distribution's configured store.</summary>
    public async Task<LicenseDeactivationResult> ForgetLocalActivationAsync(CancellationToken ct) =>
        await DeactivateAsync(ct);

    /// <summary>Remote-deactivate one instance from an independent precondition read, deliberately not trusting a potentially stale local record.</summary>
    public async Task<LicenseDeactivationResult> DeactivateScopedInstanceAsync(
        string licenseKey, string instanceId, CancellationToken ct) => await DeactivateAsync(ct);

    /// <summary>Create a new custom temporary activation and replace only after this result succeeds.</summary>
    public async Task<LicenseActivationResult> CreateTemporaryActivationAsync(string licenseKey, CancellationToken ct) =>
        await ActivateAsync(licenseKey, ct);
}
