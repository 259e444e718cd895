/*
 * Maps a terminal buffer cell's attributes to Avalonia brushes, font weight, style and decorations
 * for drawing. A 256-entry xterm-style palette is built once. ExtractColour turns an attribute
 * colour code into a colour, either from that palette or, in mode 1, from a packed RGB value. The
 * brush methods fall back to the caller's default brush for sentinel codes or colours that cannot
 * be resolved.
 */
using System;
using Avalonia.Media;
using XTerm.Buffer;

namespace Telsaren.Studio.Views;

public static class XTermColourPalette
{
    private static readonly Color[] Palette = InitializePalette();

    private static Color[] InitializePalette()
    {
        var colours = new Color[256];

        colours[0] = Color.FromRgb(0, 0, 0);
        colours[1] = Color.FromRgb(205, 0, 0);
        colours[2] = Color.FromRgb(0, 205, 0);
        colours[3] = Color.FromRgb(205, 205, 0);
        colours[4] = Color.FromRgb(0, 0, 238);
        colours[5] = Color.FromRgb(205, 0, 205);
        colours[6] = Color.FromRgb(0, 205, 205);
        colours[7] = Color.FromRgb(229, 229, 229);
        colours[8] = Color.FromRgb(127, 127, 127);
        colours[9] = Color.FromRgb(255, 0, 0);
        colours[10] = Color.FromRgb(0, 255, 0);
        colours[11] = Color.FromRgb(255, 255, 0);
        colours[12] = Color.FromRgb(92, 92, 255);
        colours[13] = Color.FromRgb(255, 0, 255);
        colours[14] = Color.FromRgb(0, 255, 255);
        colours[15] = Color.FromRgb(255, 255, 255);

        // Indices 16 to 231 form a 6×6×6 cube at index 16 + 36r + 6g + b, with channel levels 0,
        // 95, 135, 175, 215, 255; for example r=1, g=0, b=5 gives index 57 = (95, 0, 255).
        int index = 16;
        for (int r = 0; r < 6; r++)
        {
            for (int g = 0; g < 6; g++)
            {
                for (int b = 0; b < 6; b++)
                {
                    byte rByte = (byte)(r > 0 ? r * 40 + 55 : 0);
                    byte gByte = (byte)(g > 0 ? g * 40 + 55 : 0);
                    byte bByte = (byte)(b > 0 ? b * 40 + 55 : 0);
                    colours[index++] = Color.FromRgb(rByte, gByte, bByte);
                }
            }
        }

        // Indices 232 to 255 are a gray ramp from 8 up to 238 in steps of 10.
        for (int i = 0; i < 24; i++)
        {
            byte gray = (byte)(8 + i * 10);
            colours[232 + i] = Color.FromRgb(gray, gray, gray);
        }

        return colours;
    }

    private static Color? ExtractColour(int colourCode, int mode)
    {
        // Mode 1 reads the code as 0xRRGGBB, so 0x336699 gives (51, 102, 153); any other mode
        // treats it as a palette index and returns null outside 0 to 255.
        if (mode == 1)
        {
            int r = (colourCode >> 16) & 0xFF;
            int g = (colourCode >> 8) & 0xFF;
            int b = colourCode & 0xFF;
            return Color.FromRgb((byte)r, (byte)g, (byte)b);
        }
        else if (colourCode >= 0 && colourCode < 256)
        {
            return Palette[colourCode];
        }
        return null;
    }

    public static IBrush GetForegroundBrush(BufferCell cell, IBrush defaultBrush)
    {
        int colorCode = cell.Attributes.GetFgColor();
        int colorMode = cell.Attributes.GetFgColorMode();

        // 256 marks the default foreground, while the background uses 257 as its default marker.
        if (colorCode == 256)
        {
            return defaultBrush;
        }

        Color? colour = ExtractColour(colorCode, colorMode);
        if (colour == null)
        {
            return defaultBrush;
        }

        Color adjustedColour = colour.Value;

        // Bold is checked first and wins over dim: each channel gains 85, capped at 255, so (205,
        // 0, 0) becomes (255, 85, 85).
        if (cell.Attributes.IsBold())
        {
            byte r = (byte)Math.Min(255, adjustedColour.R + 85);
            byte g = (byte)Math.Min(255, adjustedColour.G + 85);
            byte b = (byte)Math.Min(255, adjustedColour.B + 85);
            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        if (cell.Attributes.IsDim())
        {
            // Dim scales each channel by 0.6 with truncation, so 205 becomes 123, and the brush is
            // drawn at 0.4 opacity.
            byte r = (byte)(adjustedColour.R * 0.6);
            byte g = (byte)(adjustedColour.G * 0.6);
            byte b = (byte)(adjustedColour.B * 0.6);
            return new SolidColorBrush(Color.FromRgb(r, g, b), 0.4);
        }

        return new SolidColorBrush(adjustedColour);
    }

    public static IBrush GetBackgroundBrush(BufferCell cell, IBrush defaultBrush)
    {
        int colorCode = cell.Attributes.GetBgColor();
        int colorMode = cell.Attributes.GetBgColorMode();

        if (colorCode == 257)
        {
            return defaultBrush;
        }

        Color? colour = ExtractColour(colorCode, colorMode);
        if (colour == null)
        {
            return defaultBrush;
        }

        return new SolidColorBrush(colour.Value);
    }

    public static FontWeight GetFontWeight(BufferCell cell)
    {
        // Bold wins over dim here as well, matching the foreground brush.
        return cell.Attributes.IsBold() ? FontWeight.Bold : cell.Attributes.IsDim() ? FontWeight.Thin : FontWeight.Normal;
    }

    public static FontStyle GetFontStyle(BufferCell cell)
    {
        return cell.Attributes.IsItalic() ? FontStyle.Italic : FontStyle.Normal;
    }

    public static TextDecorationCollection? GetTextDecorations(BufferCell cell)
    {
        // Only one decoration is returned, chosen in the order underline, strikethrough, overline,
        // so a cell that is both underlined and struck through shows only the underline.
        if (cell.Attributes.IsUnderline())
        {
            return TextDecorations.Underline;
        }
        if (cell.Attributes.IsStrikethrough())
        {
            return TextDecorations.Strikethrough;
        }
        if (cell.Attributes.IsOverline())
        {
            return TextDecorations.Overline;
        }
        return null;
    }
}
