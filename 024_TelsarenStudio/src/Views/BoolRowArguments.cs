namespace Telsaren.Studio.Views;

/// <summary>
/// Immutable arguments for the boolean inspector row: its label, current value and the
/// callback that applies a new value.
/// </summary>
internal sealed record BoolRowArguments(
    string label, bool value, Action<bool> setter);
