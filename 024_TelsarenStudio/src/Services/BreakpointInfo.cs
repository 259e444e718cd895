/*
 * Carries a breakpoint's optional condition text, which may be null.
 */
namespace Telsaren.Studio.Services;

public class BreakpointInfo
{
    public string? Condition { get; set; }
}
