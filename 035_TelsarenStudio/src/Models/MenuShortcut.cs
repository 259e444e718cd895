/*
 * Parses manifest shortcut text into an immutable value holding a key plus separate command,
 * shift, macOS and PC modifier flags, and writes it back out as manifest text or as a per-platform
 * display string. Parse and WithKey both reduce the key to its last plus-separated part.
 * ToShortcutString emits modifiers in a fixed order, so equal values always serialise identically.
 * The display methods hide a shortcut on a platform when it has modifiers but none that apply
 * there.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Models;

/// <summary>
/// Option and Control are separate flags from PC Alt, so one shortcut can carry different modifiers
/// per platform.
/// </summary>
public readonly record struct MenuShortcut(
    string Key,
    bool MenuModifier,
    bool AlternateMenuModifier,
    bool MacOptionKey,
    bool MacControlKey,
    bool PcAltKey)
{
    /// <summary>
    /// All flags are false and the key is empty, so every formatting method returns "" for it.
    /// </summary>
    public static MenuShortcut Empty { get => new("", false, false, false, false, false); }

    /// <summary>
    /// Parses a manifest shortcut such as Ctrl+Shift+N into a portable key and
    /// macOS/PC modifier capabilities. The final component is retained exactly
    /// apart from surrounding whitespace.
    /// </summary>
    public static MenuShortcut Parse(string shortcut)
    {
        // Null, empty or whitespace-only input becomes Empty rather than throwing.
        if (string.IsNullOrWhiteSpace(shortcut))
            return Empty;
        string[] components = shortcut.Split('+', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);
        // Input made only of separators, such as "+" or " + ", splits to nothing.
        if (components.Length == 0)
            return Empty;
        string key = NormaliseKey(components[^1]);
        bool menuModifier = false, alternateMenuModifier = false, macOption = false, macControl = false, pcAlt = false;
        // Every component but the last is a modifier, matched case-insensitively; unrecognised
        // words are skipped and repeats are harmless.
        for (int i = 0; i < components.Length - 1; i++)
        {
            switch (components[i].ToLowerInvariant())
            {
                case "ctrl": case "cmd": case "command": menuModifier = true; break;
                case "shift": alternateMenuModifier = true; break;
                // Plain Alt sets both platform flags, so "Alt+X" means Option on macOS and Alt
                // elsewhere.
                case "alt": macOption = pcAlt = true; break;
                case "option" or "macoption" or "macalt": macOption = true; break;
                case "macctrl": macControl = true; break;
                case "pcalt": pcAlt = true; break;
            }
        }
        return new MenuShortcut(key, menuModifier, alternateMenuModifier, macOption, macControl, pcAlt);
    }

    /// <summary>
    /// The key is normalised here too, so WithKey("Shift+N") stores only "N" and leaves the
    /// modifiers as they were.
    /// </summary>
    public MenuShortcut WithKey(string key) => this with { Key = NormaliseKey(key) };

    /// <summary>Serialises the capability as a deterministic manifest string.</summary>
    public string ToShortcutString()
    {
        if (string.IsNullOrWhiteSpace(Key))
            return "";
        List<string> components = new();
        if (MenuModifier)
            components.Add("Ctrl");
        if (AlternateMenuModifier)
            components.Add("Shift");
        // Both flags together are written as plain "Alt", so Parse("Alt+X") round-trips to
        // "Alt+X".
        if (MacOptionKey && PcAltKey)
            components.Add("Alt");
        else
        {
            if (MacOptionKey)
                components.Add("MacOption");
            if (PcAltKey)
                components.Add("PcAlt");
        }
        if (MacControlKey)
            components.Add("MacCtrl");
        // Fixed order gives deterministic output: "Shift+Ctrl+N" parses and reserialises as
        // "Ctrl+Shift+N".
        components.Add(Key);
        return string.Join('+', components);
    }

    /// <summary>
    /// Formats the shortcut using macOS conventions on Apple platforms and the
    /// Windows/Linux menu conventions elsewhere. macOS Control and Option markers
    /// are displayed only on Apple platforms when their command modifier is also
    /// present, so they do not become a competing Control/Alt shortcut on Windows.
    /// </summary>
    public string ToDisplayString(bool isMacOS)
    {
        if (string.IsNullOrWhiteSpace(Key))
            return "";
        if (isMacOS)
            return ToMacDisplayString();
        return ToPcDisplayString();
    }

    private string ToMacDisplayString()
    {
        // A shortcut whose only modifier is PC Alt has no macOS form and shows nothing, not the
        // bare key.
        bool hasPlatformModifier = MenuModifier || AlternateMenuModifier || MacOptionKey || MacControlKey || PcAltKey;
        bool hasApplePlatformModifier = MenuModifier || AlternateMenuModifier || MacOptionKey || MacControlKey;
        if (hasPlatformModifier && !hasApplePlatformModifier)
            return "";
        List<string> components = new();
        if (MenuModifier)
            components.Add("\u2318");
        if (AlternateMenuModifier)
            components.Add("\u21E7");
        if (MacOptionKey)
            components.Add("\u2325");
        if (MacControlKey)
            components.Add("\u2303");
        components.Add(Key);
        // Mac symbols are joined with no separator, in command, shift, option, control order, e.g.
        // "⌘⇧N".
        return string.Join("", components);
    }

    private string ToPcDisplayString()
    {
        // For example "MacCtrl+K" shows "⌃K" on macOS but "" here, because no modifier applies on
        // Windows or Linux.
        bool hasPlatformModifier = MenuModifier || AlternateMenuModifier || MacOptionKey || MacControlKey || PcAltKey;
        bool hasPcPlatformModifier = MenuModifier || AlternateMenuModifier || PcAltKey;
        if (hasPlatformModifier && !hasPcPlatformModifier)
            return "";
        List<string> components = new();
        if (MenuModifier)
            components.Add("Ctrl");
        if (AlternateMenuModifier)
            components.Add("Shift");
        if (PcAltKey)
            components.Add("Alt");
        components.Add(Key);
        return string.Join('+', components);
    }

    private static string NormaliseKey(string key)
    {
        string[] components = key.Split('+', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);
        // Keeps the final component, so "Ctrl+N" gives "N" and text with no components gives "".
        return components.Length == 0 ? "" : components[^1].Trim();
    }
};
