namespace Telsaren.Studio.Models;

/// <summary>
/// The outcome of resolving an identifier to a package artifact for a build or install: the artifact bytes,
/// or why they are unavailable. Unavailability is a typed value — a failed download must never surface as a
/// content failure against the consuming project.
/// </summary>
public sealed record LibraryPackageResolution(byte[]? ArchiveBytes, LibraryPackageUnavailability? Unavailability)
{
    /// <summary>
    /// These factories set exactly one of ArchiveBytes and Unavailability; the record's constructor
    /// itself accepts neither or both.
    /// </summary>
    public static LibraryPackageResolution Available(byte[] archiveBytes) => new(archiveBytes, null);

    public static LibraryPackageResolution Unavailable(LibraryPackageUnavailability reason) => new(null, reason);
}
