/*
 * Implements the script Colour type as a packed 32-bit ARGB integer: alpha in bits 24–31, red in
 * 16–23, green in 8–15 and blue in 0–7. Instance members unpack the channels. Those dealing with
 * hue, saturation, brightness or lightness convert through the HSV or HSL helpers and repack with
 * PackArgb. Shared members build colours from channel values, hex text, HSV or HSL components, a
 * random pick or a blend, and named properties return fixed colours. Percent arguments from script
 * code are divided by 100 before they reach the helpers, which work in fractions.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class ColourMethods
{
    /// <summary>
    /// A single generator shared by both Random overloads.
    /// </summary>
    private static readonly Random Rng = new();

    public static void Register(VM.VM vm)
    {
        // Wraps the VM in a registry adapter so both entry points run the same registration code.
        Register(new VmNativeRegistry(vm));
    }

    public static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeProperty("Colour", "Red",
            (vm, args) => Value.Int((args[0].AsColour >> 16) & 255));

        vm.RegisterNativeProperty("Colour", "Green",
            (vm, args) => Value.Int((args[0].AsColour >> 8) & 255));

        vm.RegisterNativeProperty("Colour", "Blue",
            (vm, args) => Value.Int(args[0].AsColour & 255));

        vm.RegisterNativeProperty("Colour", "Alpha",
            (vm, args) => Value.Int((args[0].AsColour >> 24) & 255));

        // Hue is in degrees, from 0 up to 360. Saturation and Brightness below are HSV values
        // scaled to 0–100.
        vm.RegisterNativeProperty("Colour", "Hue",
            (vm, args) =>
            {
                RgbToHsv((byte)((args[0].AsColour >> 16) & 255), (byte)((args[0].AsColour >> 8) & 255), (byte)(args[0].AsColour & 255), out var h, out _, out _);
                return Value.Dbl(h);
            });

        vm.RegisterNativeProperty("Colour", "Saturation",
            (vm, args) =>
            {
                RgbToHsv((byte)((args[0].AsColour >> 16) & 255), (byte)((args[0].AsColour >> 8) & 255), (byte)(args[0].AsColour & 255), out _, out var s, out _);
                return Value.Dbl(s);
            });

        vm.RegisterNativeProperty("Colour", "Brightness",
            (vm, args) =>
            {
                RgbToHsv((byte)((args[0].AsColour >> 16) & 255), (byte)((args[0].AsColour >> 8) & 255), (byte)(args[0].AsColour & 255), out _, out _, out var v);
                return Value.Dbl(v);
            });

        // Uses HSL lightness, not HSV brightness. Grey (128,128,128) has lightness 0.502 and is
        // not dark, while DarkGrey (64,64,64) is dark.
        vm.RegisterNativeProperty("Colour", "IsDark",
            (vm, args) =>
            {
                RgbToHsl((byte)((args[0].AsColour >> 16) & 255), (byte)((args[0].AsColour >> 8) & 255), (byte)(args[0].AsColour & 255), out _, out _, out var l);
                return Value.Bool(l < 0.5);
            });

        // The argument is in percentage points of lightness: 20 lifts lightness 0.5 to 0.7, with a
        // cap at 1.0 (white). Hue, saturation and alpha are kept.
        vm.RegisterNativeMethod("Colour", "Lighten", 1,
            (vm, args) =>
            {
                args[1].TryToDouble(out var pct);
                var packed = args[0].AsColour;
                var a = (byte)((packed >> 24) & 255);
                var r = (byte)((packed >> 16) & 255);
                var g = (byte)((packed >> 8) & 255);
                var b = (byte)(packed & 255);
                RgbToHsl(r, g, b, out var h, out var s, out var l);
                l = Math.Min(1.0, l + pct / 100.0);
                HslToRgb(h, s, l, out r, out g, out b);
                return Value.Colour(PackArgb(a, r, g, b));
            });

        // Mirrors Lighten but subtracts, stopping at 0.0 (black).
        vm.RegisterNativeMethod("Colour", "Darken", 1,
            (vm, args) =>
            {
                args[1].TryToDouble(out var pct);
                var packed = args[0].AsColour;
                var a = (byte)((packed >> 24) & 255);
                var r = (byte)((packed >> 16) & 255);
                var g = (byte)((packed >> 8) & 255);
                var b = (byte)(packed & 255);
                RgbToHsl(r, g, b, out var h, out var s, out var l);
                l = Math.Max(0.0, l - pct / 100.0);
                HslToRgb(h, s, l, out r, out g, out b);
                return Value.Colour(PackArgb(a, r, g, b));
            });

        vm.RegisterNativeMethod("Colour", "WithAlpha", 1,
            (vm, args) =>
            {
                // Alpha is given as 0–100 percent. 50 gives 127.5, which the byte cast truncates
                // to 127, and values outside the range clamp to 0 or 255. The mask keeps the RGB
                // bits and replaces only the alpha.
                args[1].TryToDouble(out var alphaPct);
                var a = (byte)Math.Clamp(alphaPct * 255.0 / 100.0, 0, 255);
                var packed = args[0].AsColour;
                return Value.Colour((packed & 0x00FFFFFF) | ((long)a << 24));
            });

        // Opaque colours print as #RRGGBB, others as #RRGGBBAA with alpha last, which is the form
        // FromHex reads back.
        vm.RegisterNativeMethod("Colour", "ToHex", 0,
            (vm, args) => Value.Str(FormatHex(args[0].AsColour)));

        vm.RegisterNativeSharedMethod("Colour", "FromHex", 1,
            (vm, args) =>
            {
                if (!TryParseHexColour(args[0].AsString, out var packed))
                    throw new RuntimeError(
                        $"Invalid hex colour '{args[0].AsString}'; expected #RRGGBB or #RRGGBBAA",
                        SourceLocation.None, ErrorCategory.InvalidArgument);
                return Value.Colour(packed);
            });

        vm.RegisterNativeSharedMethod("Colour", "RGB", 3,
            (vm, args) =>
            {
                // Out-of-range channels clamp, so 300 becomes 255 and -5 becomes 0. The result is
                // always opaque.
                byte r = (byte)Math.Clamp(args[0].AsInt, 0, 255);
                byte g = (byte)Math.Clamp(args[1].AsInt, 0, 255);
                byte b = (byte)Math.Clamp(args[2].AsInt, 0, 255);
                return Value.Colour(PackArgb(255, r, g, b));
            });

        vm.RegisterNativeSharedMethod("Colour", "RGBA", 4,
            (vm, args) =>
            {
                byte r = (byte)Math.Clamp(args[0].AsInt, 0, 255);
                byte g = (byte)Math.Clamp(args[1].AsInt, 0, 255);
                byte b = (byte)Math.Clamp(args[2].AsInt, 0, 255);
                byte a = (byte)Math.Clamp(args[3].AsInt, 0, 255);
                return Value.Colour(PackArgb(a, r, g, b));
            });

        vm.RegisterNativeSharedMethod("Colour", "Random", 0,
            (_, _) => Value.Colour(PackArgb(255, (byte)Rng.Next(256), (byte)Rng.Next(256), (byte)Rng.Next(256))));

        // Only the chosen element is checked, and its integer is used unchanged as the packed ARGB
        // value.
        vm.RegisterNativeSharedMethod("Colour", "Random", 1,
            (vm, args) =>
            {
                vm.RequireList(args[0], "Colour.Random", "palette", 0, out var palette);
                if (palette.Count == 0)
                    throw new RuntimeError("Random colour palette cannot be empty.",
                        SourceLocation.None, ErrorCategory.InvalidArgument);
                int index = Rng.Next(palette.Count);
                vm.RequireIntElement(palette[index], "Colour.Random",
                    $"palette[{index}]", out long packed);
                return Value.Colour(packed);
            });

        // Hue is in degrees; saturation and value are in percent. HSV(120, 100, 100) lands in
        // sector 2 with p = t = 0 and gives pure green (0,255,0).
        vm.RegisterNativeSharedMethod("Colour", "HSV", 3,
            (vm, args) =>
            {
                args[0].TryToDouble(out var hDeg);
                args[1].TryToDouble(out var sPct);
                args[2].TryToDouble(out var vPct);
                HsvToRgb(hDeg, sPct / 100.0, vPct / 100.0, out var r, out var g, out var b);
                return Value.Colour(PackArgb(255, r, g, b));
            });

        // Uses the same units as HSV. HSL(0, 100, 50) gives chroma 1 and m 0, which is pure red.
        vm.RegisterNativeSharedMethod("Colour", "HSL", 3,
            (vm, args) =>
            {
                args[0].TryToDouble(out var hDeg);
                args[1].TryToDouble(out var sPct);
                args[2].TryToDouble(out var lPct);
                HslToRgb(hDeg, sPct / 100.0, lPct / 100.0, out var r, out var g, out var b);
                return Value.Colour(PackArgb(255, r, g, b));
            });

        // t is the share of the second colour: 0 returns the first colour's RGB and 1 the
        // second's. Red values 0 and 255 at t = 0.5 give 127.5, which Math.Round rounds to the
        // even 128. Input alphas are ignored and the result is opaque.
        vm.RegisterNativeSharedMethod("Colour", "Mix", 3,
            (vm, args) =>
            {
                args[2].TryToDouble(out var t);
                byte r1 = (byte)((args[0].AsColour >> 16) & 255);
                byte g1 = (byte)((args[0].AsColour >> 8) & 255);
                byte b1 = (byte)(args[0].AsColour & 255);
                byte r2 = (byte)((args[1].AsColour >> 16) & 255);
                byte g2 = (byte)((args[1].AsColour >> 8) & 255);
                byte b2 = (byte)(args[1].AsColour & 255);
                byte r = (byte)Math.Round(r1 + (r2 - r1) * t);
                byte g = (byte)Math.Round(g1 + (g2 - g1) * t);
                byte b = (byte)Math.Round(b1 + (b2 - b1) * t);
                return Value.Colour(PackArgb(255, r, g, b));
            });

        vm.RegisterNativeSharedProperty("Colour", "Black",
            (_, _) => Value.Colour(PackArgb(255, 0, 0, 0)));
        vm.RegisterNativeSharedProperty("Colour", "White",
            (_, _) => Value.Colour(PackArgb(255, 255, 255, 255)));
        vm.RegisterNativeSharedProperty("Colour", "Red",
            (_, _) => Value.Colour(PackArgb(255, 255, 0, 0)));
        // Named Green is the half-intensity (0,128,0); full-intensity green is RGB(0,255,0).
        vm.RegisterNativeSharedProperty("Colour", "Green",
            (_, _) => Value.Colour(PackArgb(255, 0, 128, 0)));
        vm.RegisterNativeSharedProperty("Colour", "Blue",
            (_, _) => Value.Colour(PackArgb(255, 0, 0, 255)));
        vm.RegisterNativeSharedProperty("Colour", "Yellow",
            (_, _) => Value.Colour(PackArgb(255, 255, 255, 0)));
        vm.RegisterNativeSharedProperty("Colour", "Cyan",
            (_, _) => Value.Colour(PackArgb(255, 0, 255, 255)));
        vm.RegisterNativeSharedProperty("Colour", "Magenta",
            (_, _) => Value.Colour(PackArgb(255, 255, 0, 255)));
        vm.RegisterNativeSharedProperty("Colour", "Orange",
            (_, _) => Value.Colour(PackArgb(255, 255, 165, 0)));
        vm.RegisterNativeSharedProperty("Colour", "Purple",
            (_, _) => Value.Colour(PackArgb(255, 128, 0, 128)));
        vm.RegisterNativeSharedProperty("Colour", "Brown",
            (_, _) => Value.Colour(PackArgb(255, 139, 69, 19)));
        vm.RegisterNativeSharedProperty("Colour", "Pink",
            (_, _) => Value.Colour(PackArgb(255, 255, 192, 203)));
        vm.RegisterNativeSharedProperty("Colour", "Grey",
            (_, _) => Value.Colour(PackArgb(255, 128, 128, 128)));
        vm.RegisterNativeSharedProperty("Colour", "LightGrey",
            (_, _) => Value.Colour(PackArgb(255, 211, 211, 211)));
        vm.RegisterNativeSharedProperty("Colour", "DarkGrey",
            (_, _) => Value.Colour(PackArgb(255, 64, 64, 64)));
        // The only named colour with alpha 0.
        vm.RegisterNativeSharedProperty("Colour", "Transparent",
            (_, _) => Value.Colour(PackArgb(0, 0, 0, 0)));
    }

    // ===== Helpers =====

    internal static long PackArgb(byte a, byte r, byte g, byte b)
    {
        // Shifting an alpha of 128 or more into bit 24 makes the int negative. The uint cast
        // before widening keeps the result positive: PackArgb(255,255,165,0) is 0xFFFFA500, which
        // is 4294944000.
        return (long)(uint)((a << 24) | (r << 16) | (g << 8) | b);
    }

    private static void ExtractRgb(long colour, out byte r, out byte g, out byte b)
    {
        // Only the low 32 bits count; any higher bits are ignored.
        uint packed = (uint)(colour & 0xFFFFFFFF);
        r = (byte)((packed >> 16) & 0xFF);
        g = (byte)((packed >> 8) & 0xFF);
        b = (byte)(packed & 0xFF);
    }

    private static string FormatHex(long colour)
    {
        uint packed = (uint)(colour & 0xFFFFFFFF);
        byte a = (byte)((packed >> 24) & 0xFF);
        byte r = (byte)((packed >> 16) & 0xFF);
        byte g = (byte)((packed >> 8) & 0xFF);
        byte b = (byte)(packed & 0xFF);
        return a == 255 ? $"#{r:X2}{g:X2}{b:X2}" : $"#{r:X2}{g:X2}{b:X2}{a:X2}";
    }

    private static bool TryParseHexColour(string text, out long colour)
    {
        colour = 0;
        // Surrounding whitespace is allowed, the # is required and exactly 6 or 8 hex digits must
        // follow. #FFF, or text without #, fails.
        var hex = text.Trim();
        if (!hex.StartsWith("#", StringComparison.Ordinal)) return false;
        hex = hex[1..];
        if (hex.Length != 6 && hex.Length != 8) return false;
        if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out uint packed))
            return false;
        if (hex.Length == 6)
        {
            byte r = (byte)((packed >> 16) & 0xFF);
            byte g = (byte)((packed >> 8) & 0xFF);
            byte b = (byte)(packed & 0xFF);
            colour = PackArgb(255, r, g, b);
        }
        else
        {
            // Eight digits are read as RRGGBBAA, so #FF000080 is red with alpha 128.
            byte r = (byte)((packed >> 24) & 0xFF);
            byte g = (byte)((packed >> 16) & 0xFF);
            byte b = (byte)((packed >> 8) & 0xFF);
            byte a = (byte)(packed & 0xFF);
            colour = PackArgb(a, r, g, b);
        }
        return true;
    }

    private static void HsvToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
    {
        // With zero saturation the result is a grey set by v alone, and hue is ignored.
        if (s <= 0.0)
        {
            r = g = b = (byte)Math.Round(v * 255.0);
            return;
        }
        // Each 60-degree sector decides which channel is at v, which is at p and which ramps (t
        // rising, q falling). Exactly 360 or more wraps to sector 0.
        double hh = h >= 360.0 ? 0.0 : h / 60.0;
        int sector = (int)hh;
        double frac = hh - sector;
        double p = v * (1.0 - s);
        double q = v * (1.0 - s * frac);
        double t = v * (1.0 - s * (1.0 - frac));
        double rv, gv, bv;
        switch (sector)
        {
            case 0: rv = v; gv = t; bv = p; break;
            case 1: rv = q; gv = v; bv = p; break;
            case 2: rv = p; gv = v; bv = t; break;
            case 3: rv = p; gv = q; bv = v; break;
            case 4: rv = t; gv = p; bv = v; break;
            // The default covers sector 5, from 300 up to 360 degrees.
            default: rv = v; gv = p; bv = q; break;
        }
        r = (byte)Math.Round(rv * 255.0);
        g = (byte)Math.Round(gv * 255.0);
        b = (byte)Math.Round(bv * 255.0);
    }

    private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
    {
        double rr = r / 255.0, gg = g / 255.0, bb = b / 255.0;
        double max = Math.Max(rr, Math.Max(gg, bb));
        double min = Math.Min(rr, Math.Min(gg, bb));
        double delta = max - min;
        // Outputs use the units script code sees: v and s in percent, h in degrees.
        v = max * 100.0;
        s = max <= 0.0 ? 0.0 : (delta / max) * 100.0;
        // A grey has no hue and gets 0. Otherwise, the channel equal to max (within 1e-10) selects
        // the formula.
        if (delta <= 0.0)
        {
            h = 0.0;
        }
        else if (Math.Abs(max - rr) < 1e-10)
        {
            // The modulo keeps the sign, so a red-dominant colour with more blue than green comes
            // out negative and is moved into range below. For example, (255,0,128) gives about
            // -30.1, which becomes 329.9.
            h = 60.0 * (((gg - bb) / delta) % 6.0);
        }
        else if (Math.Abs(max - gg) < 1e-10)
        {
            h = 60.0 * (((bb - rr) / delta) + 2.0);
        }
        else
        {
            h = 60.0 * (((rr - gg) / delta) + 4.0);
        }
        if (h < 0.0) h += 360.0;
    }

    private static void HslToRgb(double h, double s, double l, out byte r, out byte g, out byte b)
    {
        if (s <= 0.0)
        {
            r = g = b = (byte)Math.Round(l * 255.0);
            return;
        }
        // c is the chroma, x is the middle channel's share and m is the offset added to all three
        // channels to reach lightness l.
        double c = (1.0 - Math.Abs(2.0 * l - 1.0)) * s;
        double hh = h / 60.0;
        double x = c * (1.0 - Math.Abs(hh % 2.0 - 1.0));
        double m = l - c / 2.0;
        double rr, gg, bb;
        int sector = (int)hh;
        switch (sector)
        {
            case 0: rr = c; gg = x; bb = 0.0; break;
            case 1: rr = x; gg = c; bb = 0.0; break;
            case 2: rr = 0.0; gg = c; bb = x; break;
            case 3: rr = 0.0; gg = x; bb = c; break;
            case 4: rr = x; gg = 0.0; bb = c; break;
            // The default covers sector 5 and exactly 360 degrees (hh 6), where x is 0 and the
            // result is red.
            default: rr = c; gg = 0.0; bb = x; break;
        }
        r = (byte)Math.Round((rr + m) * 255.0);
        g = (byte)Math.Round((gg + m) * 255.0);
        b = (byte)Math.Round((bb + m) * 255.0);
    }

    private static void RgbToHsl(byte r, byte g, byte b, out double h, out double s, out double l)
    {
        double rr = r / 255.0, gg = g / 255.0, bb = b / 255.0;
        double max = Math.Max(rr, Math.Max(gg, bb));
        double min = Math.Min(rr, Math.Min(gg, bb));
        double delta = max - min;
        // Unlike RgbToHsv, lightness and saturation here stay fractions from 0 to 1, the units
        // Lighten, Darken and IsDark work in.
        l = (max + min) / 2.0;
        if (delta <= 0.0)
        {
            h = 0.0;
            s = 0.0;
            return;
        }
        // The divisor depends on which side of 0.5 the lightness falls. Pure red has l = 0.5, so s
        // = 1 / (1 + 0) = 1.
        s = l > 0.5 ? delta / (2.0 - max - min) : delta / (max + min);
        if (Math.Abs(max - rr) < 1e-10)
        {
            h = 60.0 * (((gg - bb) / delta) % 6.0);
        }
        else if (Math.Abs(max - gg) < 1e-10)
        {
            h = 60.0 * (((bb - rr) / delta) + 2.0);
        }
        else
        {
            h = 60.0 * (((rr - gg) / delta) + 4.0);
        }
        if (h < 0.0) h += 360.0;
    }
}
