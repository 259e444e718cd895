/*
 * Four web layout width breakpoints, from compact to extra wide.
 */
namespace Telsaren.Studio.Models.WebLayout;

public enum WebBreakpoint
{
    Compact = 0,
    Medium = 1,
    Wide = 2,
    ExtraWide = 3,
}
