/*
 * Holds the persisted license state as an init-only record whose fields are all nullable or
 * defaulted, so partly filled stored data can still be represented and loaded.
 */
namespace Telsaren.Studio.Services.Licensing;

using System.Text.Json.Serialization;

/// <summary>
/// Represents the stored license state.
/// Contains the protected license key and cached license metadata.
/// </summary>
internal sealed record StoredLicense
{
    public string? ProtectedLicenseKey { get; init; }

    public string? InstanceId { get; init; }

    public int? LicenseKeyId { get; init; }

    public int? StoreId { get; init; }

    public int? ProductId { get; init; }

    public int? VariantId { get; init; }

    public string? CustomerEmail { get; init; }

    public string? CustomerName { get; init; }

    public string? LicenseStatus { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public DateTimeOffset? LastValidatedAt { get; init; }

    public int? ActivationUsage { get; init; }

    public int? ActivationLimit { get; init; }

    public bool RemoteActivationMissing { get; init; }

    public int? SchemaVersion { get; init; }

    public string? Signature { get; init; }

    /// <summary>
    /// Left out of JSON serialization because its value is derived: an activation counts as present
    /// only when the protected key holds non-whitespace text.
    /// </summary>
    [JsonIgnore]
    public bool HasActivation => !string.IsNullOrWhiteSpace(this.ProtectedLicenseKey);
}
