namespace Telsaren.Studio.Models.WebLayout;

/// <summary>Where a navigation bar item sits: by the bar's own rule, or pinned to its leading or trailing end.</summary>
public enum WebNavigationBarItemPlacement
{
    Automatic = 0,
    Leading = 1,
    Trailing = 2,
    // The names other callers use for the same ends.
    Left = Leading,
    Right = Trailing,
}
