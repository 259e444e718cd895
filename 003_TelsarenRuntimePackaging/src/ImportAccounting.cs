using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// One bounded, deterministic accounting pass over a package import.
///
/// Shared by every nested archive of the import so that memoization, archive counts,
/// aggregate payload bytes and same-identity different-content checks span the whole
/// transitive closure.
/// </summary>
internal sealed class ImportAccounting
{
    /// <summary>
    /// Counts distinct archive contents across the whole import. The top-level archive is included,
    /// and it is counted last because it registers after its dependencies.
    /// </summary>
    private const int MaxArchives = 33;
    /// <summary>
    /// 4294967296 bytes is 4 GiB summed over every archive in the import, against 2 GiB for each
    /// single archive.
    /// </summary>
    private const long MaxImportPayloadBytes = 4294967296L;

    /// <summary>
    /// Keyed by archive hash, so identical bytes embedded under several parents are validated once
    /// and share one instance.
    /// </summary>
    private readonly Dictionary<string, ValidatedPackageArchive> _validated = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _identityHashes = new(StringComparer.Ordinal);
    private int _archivesValidated;
    private long _payloadBytes;

    /// <summary>Returns an already validated archive for this content hash, if any.</summary>
    public bool TryGetValidated(string archiveSha256, out ValidatedPackageArchive archive)
    {
        return _validated.TryGetValue(archiveSha256, out archive!);
    }

    /// <summary>
    /// Registers a freshly validated archive, enforcing the archive-count limit.
    /// </summary>
    public void RegisterValidated(ValidatedPackageArchive archive)
    {
        // Registering the same content again neither counts toward the limit nor replaces the
        // stored instance.
        if (_validated.ContainsKey(archive.ArchiveSha256))
        {
            return;
        }
        // The counter is incremented before the test, so the 34th distinct archive fails.
        if (++_archivesValidated > MaxArchives)
        {
            throw PackageArchiveReader.ContractFailure(
                "OBP6011",
                $"The import validates more than {MaxArchives} archives; the limit is {MaxArchives}.");
        }
        _validated[archive.ArchiveSha256] = archive;
    }

    /// <summary>
    /// Records which archive content hash a "id@version" identity maps to within this
    /// import. The same identity with a different content hash is rejected.
    /// </summary>
    public void RegisterIdentity(string identity, string archiveSha256)
    {
        // Equal identity with equal bytes is accepted, which permits shared (diamond)
        // dependencies. Only differing bytes fail.
        if (_identityHashes.TryGetValue(identity, out string? recorded)
            && !string.Equals(recorded, archiveSha256, StringComparison.Ordinal))
        {
            throw PackageArchiveReader.ContractFailure(
                "OBP6012",
                $"Package identity {identity} is supplied twice with different archive bytes " +
                $"({recorded} and {archiveSha256}).");
        }
        _identityHashes[identity] = archiveSha256;
    }

    /// <summary>Adds extracted payload bytes to the aggregate and enforces its limit.</summary>
    public void AddPayloadBytes(long bytes)
    {
        // Called once per archive with that archive's total. Memoized archives return before
        // reaching this, so a shared dependency's payload is counted once.
        _payloadBytes += bytes;
        if (_payloadBytes > MaxImportPayloadBytes)
        {
            throw PackageArchiveReader.ContractFailure(
                "OBP6011",
                $"The import's total payload exceeds {MaxImportPayloadBytes} bytes.");
        }
    }
}
