/*
 * Checks each declared installation icon against its declaration, throwing
 * InvalidOperationException on the first mismatch. The path must resolve under the resource root
 * and the file must exist. Its length must equal the declared length and stay within 2 MiB. Its
 * content must begin with the PNG signature, and its SHA-256 must match the declared hash.
 */
using Telsaren.StdLib.Web.Deployment;
using System.Buffers;
using System.Security.Cryptography;

namespace Telsaren.Host.Web;

internal static class WebInstallationAssetValidator
{
    internal static void Validate(string resourceRoot, WebInstallationDeployment installation)
    {
        // A null installation declares no icons, so there is nothing to check.
        if (installation is null) return;
        foreach (WebInstallationIconDeployment icon in installation.AllIcons)
        {
            string source = WebPathCanonicaliser.TryResolveResourcePath(resourceRoot, icon.Path)
                ?? throw new InvalidOperationException("A declared installation icon path is invalid.");
            if (!File.Exists(source)) throw new InvalidOperationException("A declared installation icon is missing.");
            byte[] bytes = File.ReadAllBytes(source);
            if (bytes.Length != icon.ByteLength || bytes.Length > 2097152)
                throw new InvalidOperationException("A declared installation icon has an invalid size.");
            if (!bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
                throw new InvalidOperationException("A declared installation icon is not a PNG.");
            // Lowercase hex is compared ordinally, so a declared hash written in uppercase fails.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant().Equals(icon.Sha256, StringComparison.Ordinal))
                throw new InvalidOperationException("A declared installation icon failed integrity verification.");
        }
    }
}
