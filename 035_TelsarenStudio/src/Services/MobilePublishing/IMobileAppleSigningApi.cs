/*
 * Reads signing assets for a bundle identifier and creates a profile from a bundle resource id,
 * certificate id and name.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal interface IMobileAppleSigningApi
{
    Task<MobileAppleSigningAssets> SigningAssetsAsync(MobileAppleCredentials credentials, string bundleIdentifier, CancellationToken ct);

    Task<MobileAppleProfile> CreateProfileAsync(MobileAppleCredentials credentials, string bundleResourceId, string certificateId, string name, CancellationToken ct);
}
