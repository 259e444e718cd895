namespace Telsaren.StdLib.Desktop;

/// <summary>The pointer's position on the desktop, in screen coordinates.</summary>
internal readonly record struct DesktopMousePosition(int Left, int Top);
