namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Defines the theme colour roles that can be queried.
/// </summary>
internal enum ThemeColourRole
{
  /// <summary>
  /// Passed to IThemeColoursBridge.GetColour. WindowBackground is the zero default.
  /// </summary>
  WindowBackground,
  ControlBackground,
  ControlBorder,
  LabelText,
  FocusRing,
  SelectionBackground,
  SelectionText,
  Accent
}
