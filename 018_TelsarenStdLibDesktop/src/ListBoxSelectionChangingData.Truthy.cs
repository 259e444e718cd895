/*
 * Reduces a VM value to a boolean by the value's own truthiness.
 */
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal static partial class ListBoxSelectionChangingDataMethods
{
    private static bool Truthy(Value value) => value.IsTruthy;
}
