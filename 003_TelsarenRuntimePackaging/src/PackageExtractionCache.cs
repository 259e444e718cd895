using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// Content-addressed extraction cache: archive contents are extracted under the
/// supplied root path, in a directory named by the archive's SHA-256, written
/// through a temporary staging directory that is then moved into place, with
/// payload entries written in ordinal path order. A marker file beside each
/// directory records that its extraction completed.
///
/// <para>Ownership: the cache owns leasing and sweeping its directories. Contents
/// still leased in this process are ineligible for <see cref="SweepUnleased"/>'s
/// eviction.</para>
/// </summary>
public sealed class PackageExtractionCache
{
    private readonly string _root;
    private readonly object _gate = new();
    /// <summary>
    /// Counts live only in this instance. Leases held by other instances or processes are invisible
    /// to SweepUnleased. Entries stay at zero after release rather than being removed.
    /// </summary>
    private readonly Dictionary<string, int> _leaseCounts = new(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="rootPath"/> is the explicit extraction root path; the
    /// cache never discovers an ambient extraction root.
    /// </summary>
    public PackageExtractionCache(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("An extraction cache root path is required.", nameof(rootPath));
        // Must be a full path: SafeTargetPath checks resolved paths by string prefix, which a
        // relative or unnormalised root would never match.
        _root = Path.GetFullPath(rootPath);
        Directory.CreateDirectory(_root);
    }

    public string RootPath => _root;

    /// <summary>
    /// Leases the extracted directory for this archive's content hash, extracting
    /// first when the directory is absent or carries no matching completion
    /// marker. Extraction is atomic (a temporary directory moved into place), so a
    /// crash mid-extraction leaves a sweepable staging directory, not a
    /// half-populated content directory masquerading as complete.
    /// </summary>
    public PackageExtractionLease Lease(ValidatedPackageArchive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        lock (_gate)
        {
            var hash = archive.ArchiveSha256;
            // Extract runs before the count is raised, so a failed extraction throws without
            // leaving a lease counted.
            if (!IsComplete(hash)) Extract(archive);
            // Each Lease adds one, so every lease needs exactly one matching Release.
            _leaseCounts[hash] = _leaseCounts.GetValueOrDefault(hash) + 1;
            return new PackageExtractionLease(this, hash, ContentDirectory(hash));
        }
    }

    /// <summary>
    /// Evicts complete extracted directories no live lease covers, plus staging
    /// leftovers from interrupted extraction.
    /// Lease markers whose directories are already gone are removed as bookkeeping;
    /// nothing referenced by a live lease is touched. Returns the evicted paths.
    /// </summary>
    public IReadOnlyList<string> SweepUnleased()
    {
        var evicted = new List<string>();
        lock (_gate)
        {
            foreach (var directory in Directory.GetDirectories(_root))
            {
                var name = Path.GetFileName(directory);
                if (IsContentDirectoryName(name))
                {
                    // Released hashes stay in the dictionary with a count of 0, so a present entry
                    // alone does not mean leased.
                    if (!_leaseCounts.TryGetValue(name, out var count) || count <= 0)
                    {
                        Directory.Delete(directory, recursive: true);
                        DeleteMarker(name);
                        evicted.Add(directory);
                    }
                }
                else if (name.Contains(".staging-", StringComparison.Ordinal))
                {
                    // A staging directory that survived without being owned by an
                    // in-flight extraction in this process is a crash leftover.
                    Directory.Delete(directory, recursive: true);
                    evicted.Add(directory);
                }
            }

            foreach (var marker in Directory.GetFiles(_root, "*.telsaren-lease"))
            {
                var name = Path.GetFileName(marker);
                var hash = name[..^".telsaren-lease".Length];
                // Only markers named by a valid hash are removed, and only once their directory is
                // gone.
                if (IsContentDirectoryName(hash) && !Directory.Exists(ContentDirectory(hash)))
                {
                    File.Delete(marker);
                    evicted.Add(marker);
                }
            }
        }
        return evicted;
    }

    internal void Release(string contentSha256)
    {
        lock (_gate)
        {
            var count = _leaseCounts.GetValueOrDefault(contentSha256) - 1;
            // Clamped at zero so an extra Release cannot push the count to -1. Otherwise the next
            // Lease would bring it back to 0 and leave a leased directory sweepable.
            _leaseCounts[contentSha256] = Math.Max(count, 0);
        }
    }

    private void Extract(ValidatedPackageArchive archive)
    {
        var hash = archive.ArchiveSha256;
        var destination = ContentDirectory(hash);
        var marker = MarkerPath(hash);

        if (Directory.Exists(destination))
        {
            // Never remove a directory that a live lease in this process still holds.
            if (_leaseCounts.TryGetValue(hash, out var heldByThisProcess) && heldByThisProcess > 0)
                return;
            // A directory without a matching marker counts as incomplete. This covers a crash
            // between the move and the marker write, and it is re-extracted from scratch.
            Directory.Delete(destination, recursive: true);
        }

        // Dropped before extraction so the marker never outlives the content it vouched for.
        DeleteMarker(hash);
        // The "N" format gives 32 hex digits without hyphens. Every attempt gets a fresh name, so
        // leftovers from a crash never collide with a new staging directory.
        var staging = destination + ".staging-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(staging);
            // Ordinal order keeps the write sequence the same whatever the manifest order or
            // current culture.
            foreach (var entry in archive.Manifest.Payload.OrderBy(p => p.Path, StringComparer.Ordinal))
            {
                var payload = archive.ReadPayloadBytes(entry.Path)
                    ?? throw PackageArchiveReader.ContractFailure(
                        "OBP6007",
                        $"Declared payload entry '{entry.Path}' is missing from the archive.");

                var targetPath = SafeTargetPath(staging, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                File.WriteAllBytes(targetPath, payload);
            }

            Directory.Move(staging, destination);
            // The marker is written last and acts as the commit. IsComplete requires its text to
            // equal the hash exactly.
            File.WriteAllText(marker, hash);
        }
        catch
        {
            // A failed extraction must not leave staging debris behind.
            try
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            }
            catch
            {
                // Best effort; the sweep and the next attempt's fresh staging name
                // bound the worst case.
            }
            throw;
        }
    }

    private bool IsComplete(string contentSha256)
    {
        // A leased directory that still exists counts as complete without reading its marker.
        if (_leaseCounts.TryGetValue(contentSha256, out var count) && count > 0 && Directory.Exists(ContentDirectory(contentSha256)))
            return true;
        if (!Directory.Exists(ContentDirectory(contentSha256))) return false;
        var marker = MarkerPath(contentSha256);
        return File.Exists(marker) && string.Equals(File.ReadAllText(marker), contentSha256, StringComparison.Ordinal);
    }

    private string ContentDirectory(string contentSha256) => Path.Combine(_root, contentSha256);

    private string MarkerPath(string contentSha256) => Path.Combine(_root, $"{contentSha256}.telsaren-lease");

    private void DeleteMarker(string contentSha256)
    {
        var marker = MarkerPath(contentSha256);
        if (File.Exists(marker)) File.Delete(marker);
    }

    private static bool IsContentDirectoryName(string name)
        => name.Length == 64 && name.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Resolves a manifest payload path to its on-disk destination, refusing any
    /// that escape the extraction directory.
    /// </summary>
    private static string SafeTargetPath(string rootDirectory, string relativePath)
    {
        // Manifest paths use '/' on every OS. GetFullPath collapses ".." segments before the
        // prefix check below.
        var resolved = Path.GetFullPath(
            Path.Combine(rootDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "<root>x" from passing the check, and it
        // also rejects a path resolving to the root itself.
        if (!resolved.StartsWith(rootDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw PackageArchiveReader.ContractFailure(
                "OBP6002",
                $"Payload path '{relativePath}' escapes the extraction directory.");
        }

        return resolved;
    }
}
