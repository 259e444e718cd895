/*
 * Holds one license activation as an immutable value, including key, instance, store and product
 * ids, customer, status, expiry and last validation time.
 */
namespace Telsaren.Studio.Services.Licensing;

/// <summary>
/// The last three parameters default to not missing remotely and unknown usage and limit.
/// </summary>
internal sealed record LicenseActivation(
        string LicenseKey,
        string InstanceId,
        int? LicenseKeyId,
        int StoreId,
        int ProductId,
        int? VariantId,
        string? CustomerEmail,
        string? CustomerName,
        string LicenseStatus,
        DateTimeOffset? ExpiresAt,
        DateTimeOffset LastValidatedAt,
        bool RemoteActivationMissing = false,
        int? ActivationUsage = null,
        int? ActivationLimit = null);
