/*
 * Defines the value types for recorded drawing. One struct is a mutable snapshot of pen, font,
 * text and shadow settings. A byte-sized opcode list is grouped into state changes, shapes,
 * transforms, state management, images and gradients. A fixed-shape command record pairs an opcode
 * with coordinates, a colour and an optional object payload.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Telsaren.StdLib.Desktop
{
    internal struct GraphicsRenderState
    {
        public Avalonia.Media.Color Color;
        public double PenSize;
        public double Opacity;
        public bool AntiAlias;
        public Avalonia.Media.PenLineCap LineCap;
        public Avalonia.Media.PenLineJoin LineJoin;
        public string FontName;
        public double FontSize;
        public bool Bold;
        public bool Italic;
        /// <summary>
        /// An array is a reference type, so copying this struct copies only the reference, and both
        /// copies share and mutate the same dash array.
        /// </summary>
        public double[] DashPattern;
        public double DashOffset;
        public int TextAlignment;
        public int VerticalTextAlignment;
        public bool Underline;
        public bool Strikethrough;
        public double CharacterSpacing;
        public uint ShadowColour;
        public double ShadowOffsetX;
        public double ShadowOffsetY;
        public double ShadowBlur;
    }

    /// <summary>
    /// Backed by a byte. Members are numbered in declaration order, so inserting one changes the
    /// value of every later member.
    /// </summary>
    internal enum DrawCommandType : byte
    {
        // State
        SetColor,
        SetPenSize,
        SetOpacity,
        SetAntiAlias,
        SetLineCap,
        SetLineJoin,
        SetFontName,
        SetFontSize,
        SetBold,
        SetItalic,
        SetLineDash,
        SetLineDashOffset,
        SetTextAlignment,
        SetVerticalTextAlignment,
        SetUnderline,
        SetStrikethrough,
        SetCharacterSpacing,
        SetShadowColour,
        SetShadowOffset,
        SetShadowBlur,
        // Shapes
        DrawLine,
        DrawRectangle,
        FillRectangle,
        FillRectangleBatch,
        DrawRoundRectangle,
        FillRoundRectangle,
        DrawOval,
        FillOval,
        DrawCircle,
        FillCircle,
        DrawArc,
        FillArc,
        DrawPolygon,
        FillPolygon,
        DrawPath,
        FillPath,
        DrawText,
        // Transforms
        Translate,
        Rotate,
        RotateOrigin,
        Scale,
        // State management
        SaveState,
        RestoreState,
        Clip,
        ClipToPath,
        ClearRectangle,
        Clear,
        // Images
        DrawPicture,
        DrawPictureRect,
        // Gradients
        FillLinearGradient,
        FillRadialGradient,
    }

    /// <summary>
    /// Every command has the same fields whatever its type. A command that needs more than these
    /// numbers and one colour can carry the rest in Reference.
    /// </summary>
    internal struct DrawCommand
    {
        public DrawCommandType Type;
        public double X, Y, W, H;
        public double X2;
        public uint ColorArgb;
        public object? Reference;
    }
}
