using Avalonia.Controls;

namespace Telsaren.Studio.Views;

/// <summary>Outcome selected by the user for an existing debug session.</summary>
public enum ActiveDebugSessionResult
{
    /// <summary>
    /// Quit is the zero value, so an unset result reads as Quit rather than Cancel.
    /// </summary>
    Quit,
    Cancel
}
