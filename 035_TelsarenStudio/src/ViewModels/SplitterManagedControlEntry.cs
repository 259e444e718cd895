namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Immutable projection of one direct child collected by a managed splitter.
/// </summary>
public sealed record SplitterManagedControlEntry(string ControlName, string Side, string Behaviour)
{
    /// <summary>
    /// Any other stored value, including null or empty, normalises to Before and Resize. Matching
    /// ignores case, but the result is always one of these exact constants.
    /// </summary>
    public const string BeforeSide = "Before";
    public const string AfterSide = "After";
    public const string ResizeBehaviour = "Resize";
    public const string MoveOnlyBehaviour = "MoveOnly";

    /// <summary>
    /// Coerces persisted values to the IDE's supported grammar.
    /// </summary>
    public static string NormaliseSide(string? value) =>
        string.Equals(value, AfterSide, StringComparison.OrdinalIgnoreCase)
            ? AfterSide
            : BeforeSide;

    /// <summary>
    /// Coerces persisted values to the IDE's supported grammar.
    /// </summary>
    public static string NormaliseBehaviour(string? value) =>
        string.Equals(value, MoveOnlyBehaviour, StringComparison.OrdinalIgnoreCase)
            ? MoveOnlyBehaviour
            : ResizeBehaviour;
}
