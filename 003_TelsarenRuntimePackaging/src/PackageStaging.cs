using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// The completed staging output: the resolved graph together with one lease per resolved
/// package, in resolution order. The caller disposes the whole transaction when every loader
/// context is finished.
/// </summary>
public sealed class StagedPackageImport : IDisposable
{
    private bool _disposed;

    public StagedPackageImport(ResolvedPackageGraph graph, IReadOnlyList<PackageExtractionLease> leases)
    {
        Graph = graph;
        Leases = leases;
    }

    public ResolvedPackageGraph Graph { get; }

    public IReadOnlyList<PackageExtractionLease> Leases { get; }

    /// <summary>
    /// The lease for a resolved package id, or null when the id is not part of the graph.
    /// </summary>
    public PackageExtractionLease? LeaseFor(string packageId)
    {
        // Graph.Packages and Leases share indexes because Resolve leases the packages in graph
        // order; the first matching id wins.
        for (var i = 0; i < Graph.Packages.Count; i++)
        {
            if (string.Equals(Graph.Packages[i].PackageId.Value, packageId, StringComparison.Ordinal))
            {
                return Leases[i];
            }
        }

        return null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before releasing the leases, so a second Dispose is a no-op even if a lease throws
        // partway through.
        _disposed = true;
        foreach (var lease in Leases)
        {
            lease.Dispose();
        }
    }
}

/// <summary>
/// A staging transaction (OBP-0007): stage candidate archives, resolve an exact graph, lease
/// the cache entries, and hand the results to the loader. Each candidate is validated when it
/// is staged, so a candidate that fails validation never reaches the loader.
/// </summary>
public sealed class PackageStagingTransaction : IDisposable
{
    private readonly PackageExtractionCache _cache;
    private readonly ImportAccounting _accounting = new();
    private readonly List<ValidatedPackageArchive> _archives = new();
    private bool _completed;

    internal PackageStagingTransaction(PackageExtractionCache cache)
    {
        _cache = cache;
    }

    /// <summary>Stages a candidate archive from memory (validated immediately).</summary>
    public void AddArchive(byte[] archiveBytes)
    {
        ThrowIfCompleted();
        ArgumentNullException.ThrowIfNull(archiveBytes);
        // Every staged archive shares one accounting instance, so any cumulative limits it tracks
        // apply to the transaction as a whole.
        _archives.Add(PackageArchiveReader.Read(archiveBytes, _accounting, null));
    }

    /// <summary>Stages a candidate archive read from a file path (validated immediately).</summary>
    public void AddArchiveFile(string path)
    {
        ThrowIfCompleted();
        // A read or validation failure leaves the transaction open and the archive unstaged;
        // earlier archives stay staged.
        _archives.Add(PackageArchiveReader.Read(File.ReadAllBytes(path), _accounting, null));
    }

    /// <summary>
    /// Resolves the exact graph for the root and leases every resolved archive. If any lease
    /// fails, the leases already taken are released.
    /// </summary>
    public StagedPackageImport Resolve(PackageId rootPackageId, SemanticVersion rootVersion)
    {
        ThrowIfCompleted();
        // Resolution failures leave the transaction open, so more archives can be staged and
        // Resolve retried.
        var graph = ExactDependencyResolver.Resolve(_archives, rootPackageId, rootVersion);

        var leases = new List<PackageExtractionLease>();
        try
        {
            foreach (var package in graph.Packages)
            {
                leases.Add(_cache.Lease(package.Archive));
            }
        }
        catch
        {
            // Releasing the leases already taken before rethrowing keeps a partial failure from
            // holding cache entries; the transaction stays open.
            foreach (var lease in leases)
            {
                lease.Dispose();
            }

            throw;
        }

        // Marked complete only after every lease succeeded; from here the returned import owns the
        // leases and the transaction takes no further calls.
        _completed = true;
        return new StagedPackageImport(graph, leases);
    }

    public void Dispose()
    {
        // Disposing only blocks further use; it releases no leases, since leases exist only inside
        // a returned StagedPackageImport.
        _completed = true;
    }

    private void ThrowIfCompleted()
    {
        if (_completed)
        {
            throw new InvalidOperationException("The staging transaction is already complete or disposed.");
        }
    }
}

public static class PackageStaging
{
    /// <summary>Opens a staging transaction bound to the given package cache.</summary>
    public static PackageStagingTransaction Begin(PackageExtractionCache cache)
    {
        ArgumentNullException.ThrowIfNull(cache);
        return new PackageStagingTransaction(cache);
    }
}
