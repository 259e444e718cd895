namespace Telsaren.WebCanvas.Client;

/// <summary>What <see cref="WebCanvasClientRuntime.Register"/> hands back: the page's Graphics object and its drawing state.</summary>
internal sealed record WebCanvasClientRuntimeRegistration(Telsaren.VM.TelsarenInstance Graphics, WebCanvasGraphicsState State)
{
    /// <summary>Starts drawing one Canvas: the drawing state starts from its defaults for that Canvas.</summary>
    public void BeginFrame(WebCanvasClientControlState canvas)
    {
        State.Reset();
        State.ActiveCanvas = canvas;
    }
}

/// <summary>The Graphics properties that SaveState keeps and RestoreState puts back.</summary>
internal sealed record WebCanvasPropertySnapshot(
    uint DrawingColour,
    double PenSize,
    double Opacity,
    bool AntiAlias,
    long LineCap,
    long LineJoin,
    string FontName,
    double FontSize,
    bool Bold,
    bool Italic,
    long TextAlignment,
    long VerticalTextAlignment,
    uint ShadowColour,
    double ShadowOffsetX,
    double ShadowOffsetY,
    double ShadowBlur,
    double[] LineDash,
    double LineDashOffset)
{
    public void ApplyTo(WebCanvasGraphicsState state)
    {
        state.DrawingColour = DrawingColour;
        state.PenSize = PenSize;
        state.Opacity = Opacity;
        state.AntiAlias = AntiAlias;
        state.LineCap = LineCap;
        state.LineJoin = LineJoin;
        state.FontName = FontName;
        state.FontSize = FontSize;
        state.Bold = Bold;
        state.Italic = Italic;
        state.TextAlignment = TextAlignment;
        state.VerticalTextAlignment = VerticalTextAlignment;
        state.ShadowColour = ShadowColour;
        state.ShadowOffsetX = ShadowOffsetX;
        state.ShadowOffsetY = ShadowOffsetY;
        state.ShadowBlur = ShadowBlur;
        state.LineDash = LineDash;
        state.LineDashOffset = LineDashOffset;
    }
}
