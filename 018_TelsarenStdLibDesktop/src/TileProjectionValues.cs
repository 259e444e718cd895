/*
 * Integer codes for tile projections: 0 is orthogonal and 1 is isometric.
 */
namespace Telsaren.StdLib.Desktop;

internal static class TileProjectionValues
{
    public const int Orthogonal = 0;
    public const int Isometric = 1;
}
