using System.Security.Cryptography;
using System.Text;

namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// The object id Git gives a blob: the hash of "blob &lt;length&gt;\0" followed by the bytes, as
/// lowercase hex; SHA-256 for 64-character ids, otherwise SHA-1.
/// </summary>
internal static class GitBlobObjectId
{
    public static string Compute(byte[] content, int objectIdLength, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var header = Encoding.ASCII.GetBytes($"blob {content.Length}\0");
        using var hash = IncrementalHash.CreateHash(objectIdLength == 64 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1);
        hash.AppendData(header);
        hash.AppendData(content);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
