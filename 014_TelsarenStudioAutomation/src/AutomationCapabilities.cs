using System.Collections.Immutable;
using Telsaren.Studio.Automation.Operations;

namespace Telsaren.Studio.Automation;

/// <summary>
/// Every capability an automation operation can require; a grant naming anything else is refused.
/// </summary>
public static class AutomationCapabilities
{
    public static ImmutableHashSet<string> All { get; } =
        AutomationOperations.All.Select(static operation => operation.RequiredCapability).ToImmutableHashSet(StringComparer.Ordinal);
}
