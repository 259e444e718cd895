/*
 * Storage format of a solution: an archive or a package.
 */
namespace Telsaren.Studio.Models;

public enum SolutionStorageFormat
{
    Archive = 0,
    Package = 1,
}
