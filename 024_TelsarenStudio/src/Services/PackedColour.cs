using System;
using System.Globalization;
using Avalonia.Media;

namespace Telsaren.Studio.Services;

/// <summary>
/// Helpers for converting between the VM's packed ARGB <c>int</c>
/// representation of colour and Avalonia's <see cref="Color"/> struct.
/// Packed layout: <c>(alpha &lt;&lt; 24) | (r &lt;&lt; 16) | (g &lt;&lt; 8) | b</c>.
/// </summary>
internal static class PackedColour
{
    /// <summary>Opaque white, the fallback for unparseable input.</summary>
    public const int OpaqueWhite = unchecked((int)0xFFFFFFFF);

    /// <summary>Convert a packed ARGB int to an Avalonia <see cref="Color"/>.</summary>
    public static Color ToAvaloniaColor(int argb)
    {
        // Going through uint makes the right shifts logical, so a negative packed value does not
        // smear its sign into the masked bytes.
        var u = unchecked((uint)argb);
        return Color.FromArgb(
            (byte)((u >> 24) & 0xFF),
            (byte)((u >> 16) & 0xFF),
            (byte)((u >> 8) & 0xFF),
            (byte)(u & 0xFF));
    }

    /// <summary>Convert an Avalonia <see cref="Color"/> to a packed ARGB int.</summary>
    public static int FromAvaloniaColor(Color colour)
        => (colour.A << 24) | (colour.R << 16) | (colour.G << 8) | colour.B;

    /// <summary>
    /// Replace the alpha byte on a packed ARGB int while keeping the
    /// RGB channels intact. Used when seeding the colour picker with a
    /// character's current colour.
    /// </summary>
    public static int WithAlpha(int argb, byte alpha)
        => (argb & 0x00FFFFFF) | (alpha << 24);

    /// <summary>
    /// Seed value for the inspector's colour picker. When the character has
    /// never been explicitly coloured (<paramref name="isExplicit"/> is
    /// <see langword="false"/>) and the current alpha is zero, the seed is
    /// promoted to opaque so the picker opens on a usable colour rather than
    /// fully transparent. A deliberate ARGB choice — including an
    /// explicit alpha-zero value — is preserved when explicit.
    /// </summary>
    public static int InspectorPickerSeed(int argb, bool isExplicit)
    {
        // Only a zero alpha on an implicit colour is promoted; any non-zero alpha, even 0x01, is
        // kept as is.
        if (isExplicit || ((unchecked((uint)argb) >> 24) & 0xFF) != 0)
        {
            return argb;
        }

        // The RGB bytes are kept, so an implicit 0x00336699 opens the picker on 0xFF336699.
        return WithAlpha(argb, 0xFF);
    }

    /// <summary>Format a packed ARGB int as an <c>#RRGGBBAA</c> hex literal.</summary>
    public static string ToRgbaHex(int argb)
    {
        var u = unchecked((uint)argb);
        var a = (byte)((u >> 24) & 0xFF);
        var r = (byte)((u >> 16) & 0xFF);
        var g = (byte)((u >> 8) & 0xFF);
        var b = (byte)(u & 0xFF);
        // Alpha is written last, so 0x80112233 formats as #11223380, the order TryParseHex reads
        // back.
        return $"#{r:X2}{g:X2}{b:X2}{a:X2}";
    }

    /// <summary>
    /// Parse a colour literal. Accepts <c>#RRGGBB</c>, <c>#RRGGBBAA</c>
    /// (RGBA order — matches <see cref="ToRgbaHex"/>), the same two hex
    /// shapes with a <c>0x</c> prefix, or a decimal <c>int</c>. The
    /// <c>0x</c> prefix is case-insensitive. Returns <see langword="false"/>
    /// if the input is blank or names no understood shape; on failure
    /// <paramref name="argb"/> is left as <see cref="OpaqueWhite"/>.
    /// </summary>
    public static bool TryParse(string? text, out int argb)
    {
        // Set before any early return so every failure path leaves the documented fallback.
        argb = OpaqueWhite;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();

        if (trimmed.StartsWith('#'))
        {
            return TryParseHex(trimmed[1..], out argb);
        }

        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return TryParseHex(trimmed[2..], out argb);
        }

        if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            && number >= int.MinValue
            && number <= uint.MaxValue)
        {
            // The range admits both signed and unsigned spellings of the same bits: -1 and
            // 4294967295 both give opaque white.
            argb = unchecked((int)(uint)number);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parse a hex colour literal of the inspector's width: <c>#RRGGBB</c>, or also
    /// <c>#RRGGBBAA</c> when <paramref name="allowAlpha"/> is set; the <c>#</c> is optional.
    /// </summary>
    public static bool TryParseHex(string? text, out int argb, bool allowAlpha)
    {
        argb = OpaqueWhite;
        var hex = text?.Trim() ?? "";
        if (hex.StartsWith('#'))
        {
            hex = hex[1..];
        }
        return (hex.Length == 6 || (allowAlpha && hex.Length == 8)) && TryParseHex(hex, out argb);
    }

    private static bool TryParseHex(string hex, out int argb)
    {
        argb = OpaqueWhite;
        // Only the two documented widths are accepted; three-digit shorthand and four-digit ARGB
        // fail here.
        if (hex.Length != 6 && hex.Length != 8)
        {
            return false;
        }

        // HexNumber rejects a sign or a second prefix, so "#0x1234" fails; surrounding whitespace
        // was already trimmed.
        if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var number))
        {
            return false;
        }

        if (hex.Length == 6)
        {
            var r = (byte)((number >> 16) & 0xFF);
            var g = (byte)((number >> 8) & 0xFF);
            var b = (byte)(number & 0xFF);
            // Six-digit input has no alpha and is made opaque, so #112233 gives 0xFF112233.
            argb = unchecked((int)0xFF000000u) | (r << 16) | (g << 8) | b;
            return true;
        }

        var rr = (byte)((number >> 24) & 0xFF);
        var gg = (byte)((number >> 16) & 0xFF);
        var bb = (byte)((number >> 8) & 0xFF);
        var aa = (byte)(number & 0xFF);
        // #RRGGBBAA keeps alpha in the low byte, so it is rotated to the top: 0x11223380 becomes
        // 0x80112233.
        argb = (aa << 24) | (rr << 16) | (gg << 8) | bb;
        return true;
    }
}
