namespace Telsaren.Studio.Services.Licensing;

public sealed record LicenseState
{
    /// <summary>
    /// Backs both CanUseLicensedFeatures and the obsolete CanBuildOrPublish, so an initializer
    /// setting either sets the same entitlement; if both are set, the one written last wins.
    /// </summary>
    private bool _canUseLicensedFeatures;

    public bool IsConfigured { get; init; } = true;

    public LicenseCondition Condition { get; init; } = LicenseCondition.NoActivation;

    public bool IsActivated { get; init; }

    public string? InstanceId { get; init; }

    public bool CanUseLicensedFeatures { get => _canUseLicensedFeatures; init => _canUseLicensedFeatures = value; }

    /// <summary>
    /// A valid Studio licence currently permits all licensed Studio features,
    /// including build, publish/export, profile and native iOS Run/Debug.
    /// Renewal is intentionally separate from this entitlement: expiry can require
    /// a manual update/renew decision without taking away already-granted features.
    /// </summary>
    [Obsolete("Use CanUseLicensedFeatures. The entitlement covers all licensed Studio features.")]
    public bool CanBuildOrPublish { get => _canUseLicensedFeatures; init => _canUseLicensedFeatures = value; }

    public bool IsDevelopmentBuild { get; init; }

    public bool RequiresRenewal { get; init; }

    public bool IsOffline { get; init; }

    public string? LicenseKey { get; init; }

    public string? CustomerEmail { get; init; }

    public string? CustomerName { get; init; }

    public string? LicenseStatus { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public DateTimeOffset? LastValidatedAt { get; init; }

    public DateOnly StudioReleaseDate { get; init; }

    public string? FailureReason { get; init; }

    public LicenseStorageState StorageState { get; init; }

    public int? ActivationUsage { get; init; }

    public int? ActivationLimit { get; init; }

    /// <summary>The activation's licence allows any number of devices (its limit is null).</summary>
    public bool IsActivationLimitUnlimited { get; init; }

    /// <summary>Whom the licence service's verified answer names as the licensee.</summary>
    public string? KeyTowerLicensee { get; init; }

    /// <summary>
    /// A licensee text fit to show: control and format characters dropped and the ends trimmed;
    /// null when nothing is left.
    /// </summary>
    public static string? CleanLicensee(string? text)
    {
        if (text is null)
            return null;
        var cleaned = new string(text.Where(ch => !char.IsControl(ch)
            && char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.Format).ToArray()).Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>The customer's name when it has one, otherwise the email address.</summary>
    public static string? PreferredLicensee(string? customerName, string? customerEmail) =>
        CleanLicensee(customerName) ?? CleanLicensee(customerEmail);

    /// <summary>
    /// Usage is only treated as confirmed when both counts are known; a usage without a limit
    /// yields no summary line.
    /// </summary>
    public bool HasConfirmedActivationUsage => ActivationUsage is not null && ActivationLimit is not null;

    /// <summary>
    /// For example, usage 2 and limit 3 gives "2 of 3 activations used".
    /// </summary>
    public string? ActivationUsageSummary => HasConfirmedActivationUsage
        ? $"{ActivationUsage} of {ActivationLimit} activations used"
        : null;

    /// <summary>
    /// Checks run in a fixed order: configuration, development build, active licence, offline,
    /// missing remote activation, then failure. Moving a branch changes which message wins when
    /// several flags are set.
    /// </summary>
    public string Summary
    {
        get
        {
            if (!IsConfigured)
                return "Licensing is not configured for this Telsaren Studio build.";

            if (IsDevelopmentBuild)
                return "Development build: build, publish, profile and native iOS Run/Debug are enabled for local testing.";

            if (Condition is LicenseCondition.Active)
            {
                // An active licence that needs renewal still keeps its features; the message only
                // warns about newer Studio versions.
                if (CanUseLicensedFeatures && RequiresRenewal)
                    return "Licensed for this Studio version. Renew to use licensed features in newer Studio versions.";

                if (CanUseLicensedFeatures)
                    return "Licensed for build, publish, profile and native iOS Run/Debug.";
            }

            if (Condition is LicenseCondition.Offline)
                return "Temporarily offline. Using the last confirmed licence status.";

            if (Condition is LicenseCondition.RemoteActivationMissing)
                return "Your saved licence is no longer recognised on this computer. Repair Activation will create a fresh activation, or use Forget Local Activation to remove the local record.";

            // Active without the entitlement falls through to here, so the failure reason or the
            // default text is shown.
            return FailureReason ?? "No Telsaren Studio license is activated.";
        }
    }
}

public sealed record LicenseActivationResult(
    bool Success,
    LicenseState State,
    string? Error = null);

public sealed record LicenseValidationResult(
    bool Success,
    LicenseState State,
    string? Error = null);

public sealed record LicenseDeactivationResult(
    bool Success,
    LicenseState State,
    string? Error = null);
