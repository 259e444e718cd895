/*
 * Classifies a disk change seen for a solution, from unchanged to watcher overflow.
 */
namespace Telsaren.Studio.IO;

internal enum SolutionDiskChangeKind
{
    Unchanged = 0,
    Changed = 1,
    Deleted = 2,
    AddedOwnedFile = 3,
    Unreadable = 4,
    WatcherOverflow = 5,
}
