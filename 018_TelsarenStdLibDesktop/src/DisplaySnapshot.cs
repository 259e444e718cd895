namespace Telsaren.StdLib.Desktop;

/// <summary>One display as the display bridge reports it: its bounds and its scale factor.</summary>
internal sealed record DisplaySnapshot(int Left, int Top, int Width, int Height, double ScaleFactor);
