/*
 * License management runs in steps: request a challenge for a key, verify a code against the
 * challenge id, then list or deactivate activations with an access token.
 */
namespace Telsaren.Studio.Services.Licensing;

public interface ILicenseManagementService
{
    Task<LicenseManagementChallengeResult> RequestChallengeAsync(string licenseKey, CancellationToken ct);

    Task<LicenseManagementSessionResult> VerifyCodeAsync(string challengeId, string code, CancellationToken ct);

    Task<LicenseActivationsResult> GetActivationsAsync(string accessToken, CancellationToken ct);

    Task<LicenseActivationsResult> DeactivateAsync(string accessToken, string instanceId, CancellationToken ct);
}
