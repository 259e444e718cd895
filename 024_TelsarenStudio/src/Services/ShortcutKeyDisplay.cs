using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace Telsaren.Studio.Services;

// Format a gesture using the active keyboard layout without changing
// Avalonia's shortcut matching.
internal static class ShortcutKeyDisplay
{
    /// <summary>
    /// Windows virtual-key code for the key Avalonia reports as Key.OemQuotes; its glyph depends on
    /// the active layout.
    /// </summary>
    private const uint VkOem7 = 222;
    private const uint MapVkVkToChar = 2;
    /// <summary>
    /// MapVirtualKeyExW sets this top bit when the mapped key is a dead key; it is masked off so
    /// the base glyph is still shown.
    /// </summary>
    private const uint DeadKeyFlag = 0x80000000;
    private const string FallbackOemQuotesLabel = "\"";

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyExW(uint code, uint mapType, nint keyboardLayout);

    internal static string FormatToggleCommentGesture(KeyGesture gesture)
    {
        // Linux is checked before Windows and always labels the key "#", without asking the
        // layout.
        if (OperatingSystem.IsLinux())
            return FormatLinuxToggleCommentGesture(gesture);

        if (!OperatingSystem.IsWindows())
            return PlatformKeyGestureConverter.ToPlatformString(gesture);

        // Thread id 0 asks for the layout of the calling thread; a zero handle falls back to the
        // plain double quote.
        var keyboardLayout = GetKeyboardLayout(0);
        var oemQuotesLabel = keyboardLayout == IntPtr.Zero
            ? FallbackOemQuotesLabel
            : ResolveWindowsOemQuotesLabel(keyboardLayout);

        return FormatToggleCommentGesture(gesture, oemQuotesLabel);
    }

    internal static string FormatLinuxToggleCommentGesture(KeyGesture gesture)
    {
        // Only Key.OemQuotes is overridden; every other key keeps Avalonia's default "p"
        // (platform) formatting.
        var formatInfo = new KeyGestureFormatInfo(
            new Dictionary<Key, string>
            {
                [Key.OemQuotes] = "#"
            },
            "Super", "Ctrl", "Alt", "Shift");

        return gesture.ToString("p", formatInfo);
    }

    // Avalonia's Windows format provider reports Key.OemQuotes as a plain
    // apostrophe. Keyboard-layout tables are the exact source of the glyph for
    // the actual virtual key, so ask Windows instead of hard-coding language
    // heuristics. MAPVK_VK_TO_CHAR with no keyboard-state pointer is the
    // side-effect-free read; ToUnicode advances dead-key state and is avoided.
    internal static string FormatToggleCommentGesture(KeyGesture gesture, string oemQuotesLabel)
    {
        return gesture.ToString("p", CreateWindowsFormatInfo(oemQuotesLabel));
    }

    internal static string ResolveWindowsOemQuotesLabel(nint keyboardLayout)
    {
        var mappedCharacter = MapVirtualKeyExW(VkOem7, MapVkVkToChar, keyboardLayout);
        return ResolveMappedCharacter(mappedCharacter);
    }

    internal static string ResolveMappedCharacter(uint mappedCharacter)
    {
        // MapVirtualKeyExW returns 0 when the key has no character, which takes the fallback
        // below.
        var character = mappedCharacter & ~DeadKeyFlag;
        // Zero, values beyond the Unicode range and surrogate halves would make ConvertFromUtf32
        // throw, so they are rejected first.
        if (character == 0 || character > 0x10FFFF || (character >= 0xD800 && character <= 0xDFFF))
            return FallbackOemQuotesLabel;

        var label = char.ConvertFromUtf32((int)character);
        // A control or blank glyph would leave an invisible shortcut label, so the fallback is
        // used.
        if (label.Any(char.IsControl) || label.Any(char.IsWhiteSpace))
            return FallbackOemQuotesLabel;

        return label;
    }

    internal static KeyGestureFormatInfo CreateWindowsFormatInfo(string oemQuotesLabel)
    {
        return new KeyGestureFormatInfo(
            new Dictionary<Key, string>
            {
                [Key.OemQuotes] = oemQuotesLabel
            },
            "Win", "Ctrl", "Alt", "Shift");
    }
}
