/*
 * Discovers app details from Apple for given credentials and a bundle identifier.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal interface IMobileAppleApi
{
    Task<MobileAppleDiscovery> DiscoverAsync(MobileAppleCredentials credentials, string bundleIdentifier, CancellationToken ct);
}
