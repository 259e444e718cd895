namespace Telsaren.Studio.Services.Licensing;

/// <summary>
/// Represents a successful or failed response from the LemonSqueezy License API.
/// </summary>
internal sealed record LicenseApiResponse(
    bool Succeeded,
    string? Error,
    LemonSqueezyLicenseKey? LicenseKey,
    LemonSqueezyLicenseInstance? Instance,
    LemonSqueezyLicenseMeta? Meta,
    bool IsTransportFailure = false);
