/*
 * Builds the licensing services, which share one HttpClient. CreateLicenseService sets up a
 * KeyTowerLicenseService under the app data directory, using the configured licensing origin when
 * one is set and the built-in origin otherwise. It wraps that service and the legacy LicenseStore
 * in a StudioLicenseRouter that locks the same directory.
 */
using System.Net.Http;

namespace Telsaren.Studio.Services.Licensing;

internal static class StudioLicensing
{
    internal const string CheckoutUrl = "https://store.example/pricing";
    internal const string KeyTowerOrigin = "https://licensing.vendor.example/";
    internal const string KeyTowerSigningPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4+nuGk7OxzI6QR49UKWagvAvZ2A+b/n5Go9adDTBQkAxZWCk1AgZ8NzkY2QwaSnp6zT3Xl0V04AZodJaNGPZ5Q==";
    internal const bool IsKeyTowerPrivateBuild = false;
    /// <summary>
    /// Redirects are not followed, requests time out after 12 seconds, and buffered responses are
    /// capped at 64 KiB.
    /// </summary>
    private static readonly HttpClient KeyTowerClient = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 64 * 1024,
    };

    internal static string? PrivateManagementUrl => null;

    public static ILicenseService CreateLicenseService()
    {
        var keyTowerDirectory = Path.Combine(StudioPaths.AppDataDirectory, "KeyTowerLicensing");
        var keyTower = new KeyTowerLicenseService(
            KeyTowerClient,
            LicenseConfiguration.Default.LicensingOrigin ?? new Uri(KeyTowerOrigin),
            KeyTowerSigningPublicKey,
            keyTowerDirectory,
            LicenseConfiguration.Default.StudioReleaseDate);
        return new StudioLicenseRouter(new LicenseStore(), keyTower, keyTowerDirectory);
    }
    public static ILicenseManagementService CreateManagementService() =>
        new LicenseManagementService(KeyTowerClient, LicenseConfiguration.Default, IsKeyTowerPrivateBuild);
}
