/*
 * Decides whether an expected and an actual runtime value are equal and, when they are not, builds
 * the message an assertion reports. Numbers, strings and arrays each get their own rule. Arrays
 * recurse into this method item by item. Other values go to the runtime's own equality, and
 * messages show values through TestingValueFormatter.
 */
using Telsaren.VM;

namespace Telsaren.Testing;

/// <summary>
/// Equality for Assert.Equal and the collection assertions: numbers by value across integer and
/// floating types, strings exactly, arrays item by item, everything else by the runtime's equality.
/// </summary>
internal static class TestingValueComparer
{
    public static ValueComparison Compare(TestingRuntimeServices vm, Value expected, Value actual)
    {
        // Both sides are read through AsNumber and compared with ==, so which numeric type each
        // side has does not matter here.
        if (expected.IsNumber && actual.IsNumber)
            return expected.AsNumber == actual.AsNumber ? ValueComparison.Same
                : new ValueComparison(false, $"Expected {TestingValueFormatter.Format(vm, expected)} but was {TestingValueFormatter.Format(vm, actual)}.");
        if (expected.IsString && actual.IsString)
            return string.Equals(expected.AsString, actual.AsString, StringComparison.Ordinal) ? ValueComparison.Same
                : new ValueComparison(false, StringDifference(expected.AsString, actual.AsString));
        // The items are compared before the counts, so [1, 2] against [1, 3, 4] reports "Item 1:
        // Expected 2 but was 3." and not the length.
        if (expected.IsArray && actual.IsArray)
        {
            var left = expected.AsArray.ToList();
            var right = actual.AsArray.ToList();
            for (var index = 0; index < Math.Min(left.Count, right.Count); index++)
            {
                var item = Compare(vm, left[index], right[index]);
                if (!item.Equal) return new ValueComparison(false, $"Item {index}: {item.Difference}");
            }
            return left.Count == right.Count ? ValueComparison.Same
                : new ValueComparison(false, $"Expected {left.Count} item(s) but found {right.Count}.");
        }
        // A Nothing compared with a value of another type is reported by type names, not by
        // formatted values, and never reaches SemanticEquals.
        if (expected.Type != actual.Type && (expected.IsNothing || actual.IsNothing))
            return new ValueComparison(false, $"Expected {TestingValueFormatter.TypeName(expected)} but was {TestingValueFormatter.TypeName(actual)}.");
        return vm.SemanticEquals(expected, actual) ? ValueComparison.Same
            : new ValueComparison(false, $"Expected {TestingValueFormatter.Format(vm, expected)} but was {TestingValueFormatter.Format(vm, actual)}.");
    }

    /// <summary>Names the first position where two strings part.</summary>
    private static string StringDifference(string expected, string actual)
    {
        // The loop stops at the shorter length, so "abc" against "abd" gives index 2, and "ab"
        // against "abc" also gives index 2.
        var index = 0;
        while (index < expected.Length && index < actual.Length && expected[index] == actual[index]) index++;
        return $"Strings differ at index {index}: expected \"{expected}\" but was \"{actual}\".";
    }
}
