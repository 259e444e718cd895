namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Describes what triggered a paint.
/// </summary>
internal enum PaintOrigin
{
  /// <summary>
  /// ExplicitRefresh is zero, the value a default PaintOrigin holds.
  /// </summary>
  ExplicitRefresh,
  AutomaticRequest,
  DeferredInvalidation
}
