/*
 * Holds one hard-coded hex string constant named VerificationKeyHex.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal static class MobileManifestKeys
{
    internal const string VerificationKeyHex = "5527b8bd4cfe7f93a9a98872159f88668ad5cba2cc9b46333cbd9551fc0d0188";
}
