/*
 * Gives why a library package is unavailable: not installed, different bytes, or unreadable.
 */
namespace Telsaren.Studio.Models;

public enum LibraryPackageUnavailability
{
    NotInstalled = 0,
    DifferentBytes = 1,
    Unreadable = 2,
}
