/*
 * Whether a solution is editable, read-only, or unsupported.
 */
namespace Telsaren.Studio.Models;

public enum SolutionAccess
{
    Editable = 0,
    ReadOnly = 1,
    Unsupported = 2,
}
