namespace Telsaren.DebugProtocol;

/// <summary>
/// Chooses the scope of the Windows session key: an interactive process keeps it in the user's
/// store, a non-interactive one (a service) in the machine store.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class MobileDebugCertificateKeyPolicy
{
    internal static System.Security.Cryptography.CngKey Create(
        bool userInteractive,
        Func<bool, System.Security.Cryptography.CngKey> createKey)
        => createKey(!userInteractive);
}
