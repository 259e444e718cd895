/*
 * Declares the text operations a canvas client needs: font ascent, width and height measurement
 * for a style, and rendering text into a drawing.
 */
namespace Telsaren.WebCanvas.Client;

public interface IWebCanvasTextLayoutService
{
    double FontAscent(WebCanvasTextStyle style);
    double TextWidth(string text, WebCanvasTextStyle style);
    double TextHeight(string text, WebCanvasTextStyle style, double wrapWidth);
    /// <summary>
    /// Unlike TextHeight, where wrapWidth is required, Render takes wrapWidth and boundingHeight as
    /// nullable values alongside a scale factor and position.
    /// </summary>
    WebCanvasTextDrawing Render(
        string text,
        WebCanvasTextStyle style,
        double scaleFactor,
        double x,
        double y,
        double? wrapWidth,
        double? boundingHeight);
}
