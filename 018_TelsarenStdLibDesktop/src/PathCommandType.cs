namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Defines the kinds of path drawing commands.
/// </summary>
internal enum PathCommandType : byte
{
  /// <summary>
  /// The enum is backed by byte, so every value must stay within 0 to 255.
  /// </summary>
  MoveTo,
  LineTo,
  ArcTo,
  CubicBezierTo,
  QuadraticBezierTo,
  EndFigure
}
