using Avalonia;
using Avalonia.Media;
using Telsaren.Studio.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Services;

/// <summary>
/// Resolves whichever code font is actually installed on the host rather than trusting a
/// family name verbatim. Fontconfig falls back to a proportional default when none of the
/// listed families are present, which is what used to lay out the editor as prose.
/// </summary>
internal static class EditorFontService
{
    internal const string ResourceKey = "EditorCodeFontFamily";

    // Common cross-platform code fonts, tried in order after any concrete configured names.
    private static readonly string[] CrossPlatformFallbacks =
    {
        "Cascadia Code",
        "Cascadia Mono",
        "Menlo",
        "Monaco",
        "Consolas",
        "DejaVu Sans Mono",
        "Liberation Mono",
        "Noto Sans Mono",
        "Ubuntu Mono",
        "Courier New",
    };

    /// <summary>Resolves the editor's code font against the host's installed fonts.</summary>
    internal static FontFamily Resolve(Preferences preferences)
    {
        return Resolve(preferences.EditorFontFamily);
    }

    /// <summary>Convenience overload taking the configured string directly; uses the live system font list.</summary>
    internal static FontFamily Resolve(string? configuredFamilies)
    {
        // The snapshot is taken on every call, so fonts installed while the app runs are seen on
        // the next resolve.
        var systemFonts = FontManager.Current.SystemFonts.ToArray();
        return Resolve(configuredFamilies, systemFonts, CanRender);
    }

    /// <summary>
    /// Pure core, so it can be tested without a live Avalonia font table.
    /// <paramref name="configuredFamilies"/> is the comma separated preference value, for
    /// example "Consolas, Liberation Mono, monospace". For each candidate, checks
    /// case-insensitive membership in <paramref name="systemFonts"/>, then asks
    /// <paramref name="canRender"/> whether the family actually has a glyph typeface the font
    /// manager can use, and returns the first one present and renderable. The configured names
    /// are followed by the built in fallback list above; if nothing qualifies,
    /// <see cref="FontFamily.Default"/> is returned. Throws only if
    /// <paramref name="systemFonts"/> or <paramref name="canRender"/> is null.
    /// </summary>
    internal static FontFamily Resolve(
        string? configuredFamilies,
        IReadOnlyList<FontFamily> systemFonts,
        System.Func<FontFamily, bool> canRender)
    {
        ArgumentNullException.ThrowIfNull(systemFonts);
        ArgumentNullException.ThrowIfNull(canRender);

        // Grouping before ToDictionary keeps the first family when the system list repeats a name
        // in a different case; ToDictionary alone would throw on the duplicate key.
        var installedByName = systemFonts
            .GroupBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in EnumerateCandidates(configuredFamilies))
        {
            // A name can be listed yet have no usable glyph typeface, so membership alone is not
            // enough to pick it.
            if (installedByName.TryGetValue(candidate, out var found) && canRender(found))
                return found;
        }

        // Reached on empty or null configuration when no fallback is installed either, so callers
        // always get a non-null family.
        return FontFamily.Default;
    }

    /// <summary>
    /// Sets the resolved code font as a Application level resource under
    /// <see cref="ResourceKey"/>, so controls can bind it with
    /// <c>{DynamicResource EditorCodeFontFamily}</c> and pick up the value available on the
    /// current platform without hardcoding any specific family.
    /// </summary>
    internal static void ApplyApplicationResource(Application application, Preferences preferences)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(preferences);

        // Assigning rather than adding replaces an earlier value, so calling this again after
        // preferences change updates every DynamicResource binding.
        application.Resources[ResourceKey] = Resolve(preferences);
    }

    private static IEnumerable<string> EnumerateCandidates(string? configuredFamilies)
    {
        // Shared across configured names and fallbacks, so a fallback already listed by the user
        // is not tried a second time.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(configuredFamilies))
        {
            // Only commas separate names; quoting is not understood, so quote characters stay part
            // of the name and will not match an installed family.
            foreach (var token in configuredFamilies.Split(','))
            {
                var name = token.Trim();
                if (name.Length == 0)
                    continue;
                // "monospace" is a fontconfig generic family, never a real font, so it
                // is skipped rather than trusted.
                if (IsGenericFamily(name))
                    continue;
                // Duplicates compare case-insensitively, so "Consolas, consolas" yields one
                // candidate, keeping the user's first spelling.
                if (seen.Add(name))
                    yield return name;
            }
        }

        // Fallbacks always follow configured names, so a configured font wins whenever it is
        // installed and renderable.
        foreach (var fallback in CrossPlatformFallbacks)
        {
            if (seen.Add(fallback))
                yield return fallback;
        }
    }

    /// <summary>
    /// Failures from the font manager are treated as "not renderable" so one broken family moves
    /// resolution on to the next candidate instead of aborting it.
    /// </summary>
    private static bool CanRender(FontFamily family)
    {
        try
        {
            return FontManager.Current.TryGetGlyphTypeface(
                new Typeface(family), out _);
        }
        catch (System.InvalidOperationException)
        {
            return false;
        }
        catch (System.ArgumentException)
        {
            return false;
        }
    }

    private static bool IsGenericFamily(string familyName)
        => familyName.Equals("monospace", System.StringComparison.OrdinalIgnoreCase)
            || familyName.Equals("sans-serif", System.StringComparison.OrdinalIgnoreCase)
            || familyName.Equals("serif", System.StringComparison.OrdinalIgnoreCase);

}
