/*
 * Holds the drawing settings used while rendering a Canvas, the Canvas currently targeted, and a
 * stack of saved settings. SaveSnapshot pushes a copy of every setting except ActiveCanvas, and
 * RestoreSnapshot pops the newest copy and passes it to ApplyTo. Reset returns each setting to its
 * default and empties the stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.WebCanvas.Client;

internal sealed class WebCanvasGraphicsState
{
    public uint DrawingColour { get; set; } = 0xff000000;
    public double PenSize { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public bool AntiAlias { get; set; } = true;
    public long LineCap { get; set; }
    public long LineJoin { get; set; }
    public string FontName { get; set; } = "system-ui";
    public double FontSize { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public long TextAlignment { get; set; }
    public long VerticalTextAlignment { get; set; }
    public uint ShadowColour { get; set; }
    public double ShadowOffsetX { get; set; }
    public double ShadowOffsetY { get; set; }
    public double ShadowBlur { get; set; }
    public double[] LineDash { get; set; } = Array.Empty<double>();
    public double LineDashOffset { get; set; }
    public WebCanvasClientControlState? ActiveCanvas { get; set; }
    /// <summary>
    /// Stack.Pop throws InvalidOperationException when empty, so a RestoreSnapshot needs an earlier
    /// SaveSnapshot.
    /// </summary>
    private readonly Stack<WebCanvasPropertySnapshot> _savedStates = new();

    public void Reset()
    {
        DrawingColour = 0xff000000;
        PenSize = 1;
        Opacity = 1;
        AntiAlias = true;
        LineCap = 0;
        LineJoin = 0;
        FontName = "system-ui";
        FontSize = 12;
        Bold = false;
        Italic = false;
        TextAlignment = 0;
        VerticalTextAlignment = 0;
        ShadowColour = 0;
        ShadowOffsetX = 0;
        ShadowOffsetY = 0;
        ShadowBlur = 0;
        LineDash = Array.Empty<double>();
        LineDashOffset = 0;
        // Clearing here drops snapshots saved before the reset, while ActiveCanvas is left as it
        // was.
        _savedStates.Clear();
    }

    /// <summary>
    /// ToArray copies the dash pattern, so in-place edits to the live array do not reach the saved
    /// copy.
    /// </summary>
    public void SaveSnapshot() => _savedStates.Push(new WebCanvasPropertySnapshot(
        DrawingColour, PenSize, Opacity, AntiAlias, LineCap, LineJoin, FontName,
        FontSize, Bold, Italic, TextAlignment, VerticalTextAlignment,
        ShadowColour, ShadowOffsetX, ShadowOffsetY, ShadowBlur,
        LineDash.ToArray(), LineDashOffset));

    public void RestoreSnapshot() => _savedStates.Pop().ApplyTo(this);
}
