using System.Collections.Immutable;

namespace Telsaren.Studio.Automation.Scripting;

/// <summary>
/// Reports differences between the public Scripting API definition and the
/// runtime-supported automation operations.
/// </summary>
public sealed record StudioScriptApiRuntimeBindingValidation(
    ImmutableArray<string> Missing,
    ImmutableArray<string> Unexpected,
    ImmutableArray<string> Duplicated)
{
    /// <summary>Gets whether the public definition and runtime bindings match exactly.</summary>
    public bool IsValid =>
        Missing.IsEmpty &&
        Unexpected.IsEmpty &&
        Duplicated.IsEmpty;
}

/// <summary>
/// Provides deterministic validation helpers for Scripting API runtime bindings.
/// </summary>
public static class StudioScriptApiRuntimeBindingValidator
{
    /// <summary>
    /// Compares registered runtime automation operation keys with the public
    /// Scripting API member runtime bindings.
    /// </summary>
    public static StudioScriptApiRuntimeBindingValidation Validate(
        IEnumerable<string> registeredBindingKeys)
    {
        ArgumentNullException.ThrowIfNull(registeredBindingKeys);

        // The keys are read once into an array. Duplicates are found from this array because the
        // hash sets below collapse them.
        string[] registered = registeredBindingKeys.ToArray();
        // Comparison is ordinal throughout, so keys that differ only in case count as different
        // bindings.
        HashSet<string> expected = StudioScriptApiDefinition.Members
            .Select(static member => member.RuntimeBindingKey)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<string> registeredSet = registered.ToHashSet(StringComparer.Ordinal);

        // Each list is sorted ordinally so the result does not depend on registration order.
        // Example: registered a, b, a against expected a, c gives missing c, unexpected b,
        // duplicated a.
        return new StudioScriptApiRuntimeBindingValidation(
            expected.Except(registeredSet, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray(),
            registeredSet.Except(expected, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray(),
            registered
                .GroupBy(static key => key, StringComparer.Ordinal)
                .Where(static group => group.Count() > 1)
                .Select(static group => group.Key)
                .Order(StringComparer.Ordinal)
                .ToImmutableArray());
    }

    /// <summary>
    /// Validates registered runtime automation operation keys with the public
    /// Scripting API member runtime bindings and throws when they do not match
    /// exactly.
    /// </summary>
    public static void EnsureValid(IEnumerable<string> registeredBindingKeys)
    {
        // Null input throws ArgumentNullException from Validate before any comparison.
        StudioScriptApiRuntimeBindingValidation validation = Validate(registeredBindingKeys);
        if (validation.IsValid)
        {
            return;
        }

        // Only non-empty categories appear in the message, joined by semicolons.
        List<string> differences = [];
        if (!validation.Missing.IsEmpty)
        {
            differences.Add($"missing: {string.Join(", ", validation.Missing)}");
        }
        if (!validation.Unexpected.IsEmpty)
        {
            differences.Add($"unexpected: {string.Join(", ", validation.Unexpected)}");
        }
        if (!validation.Duplicated.IsEmpty)
        {
            differences.Add($"duplicated: {string.Join(", ", validation.Duplicated)}");
        }

        throw new InvalidOperationException(
            $"Studio Scripting API runtime bindings do not match the public definition ({string.Join("; ", differences)}).");
    }
}
