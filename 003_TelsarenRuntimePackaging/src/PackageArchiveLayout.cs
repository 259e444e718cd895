using System.IO.Compression;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// Shared on-disk constants for the plugin package archive format, so that
/// producers and the validator agree on archive layout.
/// </summary>
public static class PackageArchiveLayout
{
    /// <summary>
    /// The exact path of the package manifest entry inside an archive. No
    /// directories, no leading slash; look-up is an exact ordinal match.
    /// </summary>
    public const string ManifestEntry = "telsaren-package.json";

    /// <summary>The exact path of the exported API document entry inside an archive.</summary>
    public const string ApiEntry = "api/telsaren-api.json";

    /// <summary>The exact path of the runtime registration document entry inside an archive.</summary>
    public const string RuntimeEntry = "runtime/telsaren-runtime.json";

    /// <summary>
    /// Suffix of the marker file placed next to an extracted native/retained tree so
    /// that unused extraction directories can be reclaimed.
    /// </summary>
    public const string ExtractionMarkerSuffix = ".telsaren-lease";

    /// <summary>
    /// Infix of temporary extraction directories, used before they are moved into place.
    /// </summary>
    public const string ExtractionStagingInfix = ".staging-";

    /// <summary>
    /// The canonical archive entry timestamp (1980-01-01T00:00:00Z, the ZIP epoch):
    /// producers write the manifest, API, runtime, and asset entries with this exact
    /// value so byte-identical sources produce byte-identical archives.
    /// </summary>
    public static readonly DateTimeOffset EntryTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Whether an entry name belongs to the mandatory fixed contract-file set
    /// (<see cref="ManifestEntry"/>, <see cref="ApiEntry"/>, <see cref="RuntimeEntry"/>).
    /// Consumers that enumerate arbitrary archive entries use this to skip the contract
    /// files explicitly.
    /// </summary>
    public static bool IsContractEntry(string entryName)
    {
        // String equality here is ordinal and case-sensitive. A name must match a constant
        // exactly, so "API/telsaren-api.json" or "./telsaren-package.json" is not treated as a contract
        // entry.
        return entryName == ManifestEntry
            || entryName == ApiEntry
            || entryName == RuntimeEntry;
    }
}
