/*
 * Fixed upper bounds on package identifiers, record and metadata sizes, payloads, dependencies and
 * graphs, shared as compile-time constants.
 */
namespace Telsaren.Runtime.Abstractions;

public static class PackageLimits
{
    public const int MaxPackageIdLength = 128;

    public const int MaxPackageIdSegmentLength = 64;

    public const int MaxPackageIdSegments = 16;

    /// <summary>
    /// 512 * 1024 = 524,288, the limit FromJson passes when parsing a lock.
    /// </summary>
    public const int MaxRecordJsonBytes = 512 * 1024;

    public const int MaxApiMetadataJsonBytes = 16 * 1024 * 1024;

    public const int MaxPayloadEntries = 4096;

    public const long MaxPayloadEntryBytes = 512L * 1024 * 1024;

    /// <summary>
    /// 2 GiB is 2,147,483,648, one past int.MaxValue, so the arithmetic starts from 2L to stay in
    /// long.
    /// </summary>
    public const long MaxPayloadTotalBytes = 2L * 1024 * 1024 * 1024;

    public const int MaxPayloadEntryNameLength = 256;

    public const long MaxCompressionRatio = 200;

    public const int MaxDependencies = 64;

    public const int MaxDependencyArchives = 32;

    public const int MaxApiTypes = 512;

    public const int MaxApiMembers = 8192;

    public const int MaxDescriptionLength = 8 * 1024;

    public const int MaxGraphPackages = 256;

    public const int MaxDisplayNameLength = 256;

    public const int MaxManifestDescriptionLength = 2048;

    /// <summary>
    /// 4096 payload entries plus 40 more, giving 4136.
    /// </summary>
    public const int MaxArchiveEntries
        = MaxPayloadEntries + 40;

    /// <summary>
    /// 32 dependency archives plus one, giving 33.
    /// </summary>
    public const int MaxImportArchives = MaxDependencyArchives + 1;

    public const long MaxImportTotalPayloadBytes
        = 4L * 1024 * 1024 * 1024;
}
