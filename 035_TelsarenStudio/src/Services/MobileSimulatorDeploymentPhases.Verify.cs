using System.Security.Cryptography;

namespace Telsaren.Studio.Services;

internal sealed partial class MobileSimulatorDeploymentPhases
{
    /// <summary>
    /// True when <paramref name="bundlePath"/> is an app built from this deployment's staged inputs:
    /// its package marker is this deployment's, and every staged payload file is in the bundle with
    /// the same bytes (the marker and privacy manifest at the root, the rest under TelsarenPayload/).
    /// </summary>
    private async Task<bool> VerifyBundleAsync(string bundlePath, CancellationToken ct)
    {
        if (_marker is null || _work is null || !Directory.Exists(bundlePath)) return false;
        var markerPath = Path.Combine(bundlePath, "telsaren-package-info.txt");
        if (!File.Exists(markerPath)
            || await File.ReadAllTextAsync(markerPath, ct).ConfigureAwait(false) != _marker.Format())
        {
            return false;
        }

        var payload = Path.Combine(_work, "payload");
        if (!Directory.Exists(payload)) return false;
        foreach (var file in Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var logical = Path.GetRelativePath(payload, file).Replace(Path.DirectorySeparatorChar, '/');
            var inBundle = logical is "telsaren-package-info.txt" or "PrivacyInfo.xcprivacy"
                ? Path.Combine(bundlePath, logical)
                : Path.Combine(bundlePath, PayloadDirectory, logical);
            if (!File.Exists(inBundle)) return false;
            var expected = SHA256.HashData(await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false));
            var actual = SHA256.HashData(await File.ReadAllBytesAsync(inBundle, ct).ConfigureAwait(false));
            if (!CryptographicOperations.FixedTimeEquals(expected, actual)) return false;
        }
        return true;
    }
}
