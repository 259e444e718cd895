/*
 * Inspects raw profile bytes for evidence, and installs a profile for a connection and certificate
 * SHA-1, taking an isCurrent callback.
 */
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services.MobilePublishing;

internal interface IMobilePublishingProfileInstaller
{
    Task<MobileProvisioningProfileEvidence> InspectAsync(byte[] content, CancellationToken ct);

    Task InstallAsync(MobileAppleProfile profile, MobilePublishingConnection connection, string certificateSha1, CancellationToken ct, Func<bool> isCurrent);
}
