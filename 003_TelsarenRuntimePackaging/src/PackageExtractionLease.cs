namespace Telsaren.Runtime.Packaging;

/// <summary>
/// A lease taken while an archive directory is being read.
/// Disposing releases the lease; it is idempotent.
/// </summary>
public sealed class PackageExtractionLease : IDisposable
{
    /// <summary>
    /// Cleared on the first Dispose; later calls find null and return.
    /// </summary>
    private PackageExtractionCache? _cache;

    internal PackageExtractionLease(PackageExtractionCache cache, string contentSha256, string directoryPath)
    {
        _cache = cache;
        ContentSha256 = contentSha256;
        DirectoryPath = directoryPath;
    }

    /// <summary>Content hash the lease refers to.</summary>
    public string ContentSha256 { get; }

    /// <summary>Extracted directory; valid while the lease is alive.</summary>
    public string DirectoryPath { get; }

    /// <summary>Releases the lease.</summary>
    public void Dispose()
    {
        // The cache is taken and cleared before calling Release, so one lease releases at most
        // once under sequential disposal.
        PackageExtractionCache? cache = _cache;
        _cache = null;
        if (cache is null)
        {
            return;
        }
        cache.Release(ContentSha256);
    }
}
