/*
 * Carries a comparison result: an equality flag plus optional difference text.
 */
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.Testing;

internal sealed record ValueComparison(bool Equal, string? Difference = null)
{
    public static ValueComparison Same { get; } = new(true);
}
