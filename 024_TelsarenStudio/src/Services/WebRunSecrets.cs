/*
 * Creates per-run random secrets as lowercase hex strings, using the cryptographic random number
 * generator.
 */
using System.Security.Cryptography;

namespace Telsaren.Studio.Services;

internal static class WebRunSecrets
{
    internal const int MinimumSecretLength = 16;

    internal static string CreateLaunchCredential() => CreateRandom(24);
    internal static string CreateReadinessNonce() => CreateRandom(24);

    internal static string CreateRandom(int byteCount)
    {
        if (byteCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(byteCount));
        byte[] bytes = new byte[byteCount];
        RandomNumberGenerator.Fill(bytes);
        // Each byte becomes two hex characters, so 24 bytes give 48 characters, well above
        // MinimumSecretLength.
        return Convert.ToHexStringLower(bytes);
    }
}
