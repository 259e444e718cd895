/*
 * Layers user colour overrides over the Avalonia application's resources. Each call removes the
 * dictionary it merged last time, then builds fresh light and dark dictionaries from the given
 * maps. It merges these as one theme-aware dictionary, so calling with every map null or empty
 * simply clears earlier overrides.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Telsaren.Studio.Services;

public static class ThemeOverrideService
{
    /// <summary>
    /// The dictionary merged by the last Apply, kept so the next call can remove exactly that
    /// instance.
    /// </summary>
    private static ResourceDictionary? _currentOverrides;

    public static void Apply(
        Dictionary<string, string>? colourOverrides,
        Dictionary<string, string>? lightEditorColours = null,
        Dictionary<string, string>? darkEditorColours = null,
        Dictionary<string, string>? lightMarkdownColours = null,
        Dictionary<string, string>? darkMarkdownColours = null)
    {
        var app = Application.Current;
        // With no running application nothing changes, including earlier overrides.
        if (app is null) return;

        // Remove previous overrides
        if (_currentOverrides is not null)
        {
            app.Resources.MergedDictionaries.Remove(_currentOverrides);
            _currentOverrides = null;
        }

        var hasOverrides = colourOverrides is { Count: > 0 };
        var hasLightEditor = lightEditorColours is { Count: > 0 };
        var hasDarkEditor = darkEditorColours is { Count: > 0 };
        var hasLightMd = lightMarkdownColours is { Count: > 0 };
        var hasDarkMd = darkMarkdownColours is { Count: > 0 };

        if (!hasOverrides && !hasLightEditor && !hasDarkEditor && !hasLightMd && !hasDarkMd)
            return;

        var lightDict = new ResourceDictionary();
        var darkDict = new ResourceDictionary();

        // General overrides go into both variants, and the editor and markdown maps then write
        // into just one. Because each write replaces the key, a markdown colour beats an editor
        // colour, which beats a general one.
        if (hasOverrides)
        {
            // Values that do not parse are skipped without error.
            foreach (var (key, value) in colourOverrides!)
                if (TryParseColour(value, out var colour))
                {
                    AddResource(lightDict, key, colour);
                    AddResource(darkDict, key, colour);
                }
        }
        if (hasLightEditor)
            foreach (var (key, value) in lightEditorColours!)
                if (TryParseColour(value, out var colour)) AddResource(lightDict, key, colour);
        if (hasDarkEditor)
            foreach (var (key, value) in darkEditorColours!)
                if (TryParseColour(value, out var colour)) AddResource(darkDict, key, colour);
        if (hasLightMd)
            foreach (var (key, value) in lightMarkdownColours!)
                if (TryParseColour(value, out var colour)) AddResource(lightDict, key, colour);
        if (hasDarkMd)
            foreach (var (key, value) in darkMarkdownColours!)
                if (TryParseColour(value, out var colour)) AddResource(darkDict, key, colour);

        var overrideDict = new ResourceDictionary();
        overrideDict.ThemeDictionaries[ThemeVariant.Light] = lightDict;
        overrideDict.ThemeDictionaries[ThemeVariant.Dark] = darkDict;
        app.Resources.MergedDictionaries.Add(overrideDict);
        _currentOverrides = overrideDict;
    }

    /// <summary>
    /// Color.Parse throws on bad input; the catch turns that into a false result, so one bad value
    /// does not stop the rest.
    /// </summary>
    private static bool TryParseColour(string value, out Color colour)
    {
        try { colour = Color.Parse(value); return true; }
        catch { colour = default; return false; }
    }

    private static void AddResource(ResourceDictionary dict, string key, Color colour)
    {
        // Keys ending in "Color", such as AccentColor, store the Color itself. Any other key, such
        // as AccentBrush, gets a SolidColorBrush of that colour.
        if (key.EndsWith("Color"))
            dict[key] = colour;
        else
            dict[key] = new SolidColorBrush(colour);
    }
}
