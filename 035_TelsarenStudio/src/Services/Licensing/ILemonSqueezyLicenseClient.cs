/*
 * License service client: activation takes a key and an instance name, while validation and
 * deactivation take the key and an instance id.
 */
namespace Telsaren.Studio.Services.Licensing;

internal interface ILemonSqueezyLicenseClient
{
    Task<LicenseApiResponse> ActivateAsync(string licenseKey, string instanceName, CancellationToken ct);

    Task<LicenseApiResponse> ValidateAsync(string licenseKey, string instanceId, CancellationToken ct);

    Task<LicenseApiResponse> DeactivateAsync(string licenseKey, string instanceId, CancellationToken ct);
}
