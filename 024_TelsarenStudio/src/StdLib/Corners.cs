using Avalonia;

namespace Telsaren.StdLib.Shapes;

/// <summary>Corner radii shared by the Studio's styles.</summary>
public static class Corners
{
    public static CornerRadius LargeCornerRadius { get; } = new(8);
}
