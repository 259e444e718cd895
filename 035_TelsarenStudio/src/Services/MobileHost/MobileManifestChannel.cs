/*
 * Release channel of a mobile manifest: stable or preview.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileManifestChannel
{
    Stable = 0,
    Preview = 1,
}
