/*
 * Defines two byte-sized enumerations: canvas graphics operations numbered 1 to 61, and path
 * segment kinds numbered 1 to 6. No member of either uses 0, so a default-initialised value of
 * either type matches no named member.
 */
namespace Telsaren.WebCanvas.Client;

/// <summary>
/// Every value is set explicitly, so reordering members keeps their numbers; the range has no gaps,
/// and a new member should take 62.
/// </summary>
public enum WebCanvasGraphicsOpcode : byte {
    Clear = 1,
    SetDrawingColour = 2,
    SetPenSize = 3,
    SetOpacity = 4,
    SetAntiAlias = 5,
    SetLineCap = 6,
    SetLineJoin = 7,
    SetFontName = 8,
    SetFontSize = 9,
    SetBold = 10,
    SetItalic = 11,
    SetTextAlignment = 12,
    SetVerticalTextAlignment = 13,
    SetShadowColour = 14,
    SetShadowOffset = 15,
    SetShadowBlur = 16,
    SetLineDash = 17,
    SetLineDashOffset = 18,

    SaveState = 19,
    RestoreState = 20,
    Translate = 21,
    Rotate = 22,
    Scale = 23,
    ClipRectangle = 24,
    ClearRectangle = 25,

    DrawLine = 26,
    DrawRectangle = 27,
    FillRectangle = 28,
    DrawRoundRectangle = 29,
    FillRoundRectangle = 30,
    DrawOval = 31,
    FillOval = 32,
    DrawCircle = 33,
    FillCircle = 34,
    DrawArc = 35,
    FillArc = 36,
    DrawPolygon = 37,
    FillPolygon = 38,

    DrawText = 39,
    DrawTextInRectangle = 40,

    FillLinearGradient = 41,
    FillRadialGradient = 42,

    DrawAsset = 43,
    DrawAssetInRectangle = 44,

    /// <summary>
    /// Numbers 45 to 60 sit after the asset draws rather than beside related members such as
    /// SetBold.
    /// </summary>
    SetUnderline = 45,
    SetStrikethrough = 46,
    SetCharacterSpacing = 47,
    DrawEllipseArc = 48,
    FillEllipseArc = 49,
    DrawPath = 50,
    FillPath = 51,
    ClipPath = 52,
    DrawTextWrapped = 53,
    FillLinearGradientDegrees = 54,
    FillLinearGradientStops = 55,
    FillRadialGradientStops = 56,
    DrawInsetRectangle = 57,
    DrawInsetRoundRectangle = 58,
    DrawInsetOval = 59,
    DrawInsetCircle = 60,

    DrawPicture = 61,
}

/// <summary>
/// Values run 1 to 6 without gaps.
/// </summary>
public enum WebCanvasPathCommandKind : byte {
    MoveTo = 1,
    LineTo = 2,
    CubicTo = 3,
    QuadraticTo = 4,
    Arc = 5,
    Close = 6,
}
