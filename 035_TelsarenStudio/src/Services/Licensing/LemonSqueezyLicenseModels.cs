using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.Licensing;

// The bodies of the licence API's activate, validate and deactivate answers, as
// LemonSqueezyLicenseClient reads them; field names are the API's own.

internal sealed class LemonSqueezyLicenseKey
{
    [JsonPropertyName("id")] public int? Id { get; init; }
    [JsonPropertyName("status")] public string? Status { get; init; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; init; }
    [JsonPropertyName("activation_usage")] public int? ActivationUsage { get; init; }
    [JsonPropertyName("activation_limit")] public int? ActivationLimit { get; init; }
}

internal sealed class LemonSqueezyLicenseInstance
{
    [JsonPropertyName("id")] public string? Id { get; init; }
}

internal sealed class LemonSqueezyLicenseMeta
{
    [JsonPropertyName("store_id")] public int StoreId { get; init; }
    [JsonPropertyName("product_id")] public int ProductId { get; init; }
    [JsonPropertyName("variant_id")] public int? VariantId { get; init; }
    [JsonPropertyName("customer_name")] public string? CustomerName { get; init; }
    [JsonPropertyName("customer_email")] public string? CustomerEmail { get; init; }
}

internal sealed class ActivateLicenseResponse
{
    [JsonPropertyName("activated")] public bool Activated { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("license_key")] public LemonSqueezyLicenseKey? LicenseKey { get; init; }
    [JsonPropertyName("instance")] public LemonSqueezyLicenseInstance? Instance { get; init; }
    [JsonPropertyName("meta")] public LemonSqueezyLicenseMeta? Meta { get; init; }
}

internal sealed class ValidateLicenseResponse
{
    [JsonPropertyName("valid")] public bool Valid { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("license_key")] public LemonSqueezyLicenseKey? LicenseKey { get; init; }
    [JsonPropertyName("instance")] public LemonSqueezyLicenseInstance? Instance { get; init; }
    [JsonPropertyName("meta")] public LemonSqueezyLicenseMeta? Meta { get; init; }
}

internal sealed class DeactivateLicenseResponse
{
    [JsonPropertyName("deactivated")] public bool Deactivated { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("license_key")] public LemonSqueezyLicenseKey? LicenseKey { get; init; }
    [JsonPropertyName("meta")] public LemonSqueezyLicenseMeta? Meta { get; init; }
}
