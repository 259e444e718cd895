/*
 * Byte-sized command codes for building path figures, from MoveTo to EndFigure.
 */
namespace Telsaren.StdLib.Desktop;

internal enum PathCommandType : byte
{
    MoveTo,
    LineTo,
    ArcTo,
    CubicBezierTo,
    QuadraticBezierTo,
    EndFigure
}
