using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Holds a control together with its initial geometry for locking.
/// </summary>
internal struct LockedControl
{
  /// <summary>
  /// Copies share the Control reference but keep their own recorded geometry.
  /// </summary>
  public Control Control;
  public ControlState State;
  public double InitialLeft;
  public double InitialTop;
  public double InitialWidth;
  public double InitialHeight;
  public double BaselineContentWidth;
  public double BaselineContentHeight;
}
