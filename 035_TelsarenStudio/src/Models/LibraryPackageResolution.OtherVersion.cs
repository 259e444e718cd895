/*
 * Outcome of resolving a library package: the two factories set either the archive bytes or an
 * unavailability reason, leaving the other null.
 */
namespace Telsaren.Studio.Models;

public sealed record LibraryPackageResolution(
    byte[]? ArchiveBytes,
    LibraryPackageUnavailability? Unavailability)
{
    public static LibraryPackageResolution Available(byte[] archiveBytes) =>
        new(archiveBytes, null);

    public static LibraryPackageResolution Unavailable(
        LibraryPackageUnavailability reason) =>
        new(null, reason);
}
