namespace Telsaren.Studio.Services;

/// <summary>
/// One segment of a designer SegmentedButton, as its Segments text lists it. Symbol is "None"
/// when the segment shows an image asset or no icon.
/// </summary>
internal sealed record SegmentedButtonItem(
    string Text,
    string Symbol,
    bool Enabled,
    bool Selected,
    string Tag = "",
    string? IconAsset = null);
