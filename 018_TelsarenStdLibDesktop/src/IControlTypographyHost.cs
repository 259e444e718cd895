using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Declares a control that can be styled via the Telsaren type
///     system.
/// </summary>
internal interface IControlTypographyHost
{
  /// <summary>
  ///   Gets/Sets the numerical size of the control font.
  /// </summary>
  double TypographyFontSize
  {
    // Every typography property has both a getter and a setter, so callers can read a control's
    // current font and also apply a new one.
    get;
    set;
  }

  /// <summary>
  ///   Gets/Sets the FontWeight on the control.
  /// </summary>
  FontWeight TypographyFontWeight
  {
    get;
    set;
  }

  /// <summary>
  ///   Gets/Sets the FontStyle on the control.
  /// </summary>
  FontStyle TypographyFontStyle
  {
    get;
    set;
  }

  /// <summary>
  ///   Gets/sets the font family on the control.
  /// </summary>
  FontFamily TypographyFontFamily
  {
    get;
    set;
  }
}
