/*
 * Declares a typography interface whose font size, weight, style and family are all readable and
 * writable. It also declares a struct that pairs a control and its state with its initial bounds
 * and its baseline content size.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

internal interface IControlTypographyHost
{
    double TypographyFontSize { get; set; }

    FontWeight TypographyFontWeight { get; set; }

    FontStyle TypographyFontStyle { get; set; }

    FontFamily TypographyFontFamily { get; set; }
}

internal struct LockedControl
{
    public Control Control;
    public ControlState State;
    public double InitialLeft;
    public double InitialTop;
    public double InitialWidth;
    public double InitialHeight;
    public double BaselineContentWidth;
    public double BaselineContentHeight;
}
