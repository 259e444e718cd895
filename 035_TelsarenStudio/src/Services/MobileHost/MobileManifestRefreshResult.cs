/*
 * Holds whether a manifest refresh was applied, a diagnostic code and message, and the manifest;
 * Failure leaves Manifest null.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal sealed record MobileManifestRefreshResult(
    bool Applied,
    string DiagnosticCode,
    string Message,
    MobileCompatibilityManifest? Manifest)
{
    internal static MobileManifestRefreshResult Failure(string code, string message) => new(false, code, message, null);
}
