/*
 * Supplies three fixed theme definitions for the macOS, Windows 11 and GNOME base design systems,
 * each using one variant for both light and dark.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace Telsaren.AppThemes;

public static class BuiltInAppThemes
{
    /// <summary>
    /// Shared by every entry's Light and Dark; it sets only Accent to the system accent marker, so
    /// compilation fills the other tokens from the base design system's defaults.
    /// </summary>
    private static AppThemeVariantDefinition SystemAccentVariant { get; } = new()
    {
        Foundations = ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal).Add("Accent", "SystemAccent")
    };

    public static ImmutableArray<AppThemeDefinition> All { get; } =
    [
        new()
        {
            Id = "aa6de34e-3db2-5977-965e-292c3a716ab4", Name = "macOS",
            BaseDesignSystem = "telsaren.macos", Light = SystemAccentVariant, Dark = SystemAccentVariant
        },
        new()
        {
            Id = "c72385d9-a33a-5a7a-97db-777bcbba25ef", Name = "Windows 11",
            BaseDesignSystem = "telsaren.windows11", Light = SystemAccentVariant, Dark = SystemAccentVariant
        },
        new()
        {
            Id = "cff02f57-7a48-5926-983b-74f901f88d74", Name = "GNOME (Adwaita)",
            BaseDesignSystem = "telsaren.gnome", Light = SystemAccentVariant, Dark = SystemAccentVariant
        }
    ];

    /// <summary>
    /// Matches on BaseDesignSystem, not Id, so Find("telsaren.gnome") returns the GNOME entry,
    /// while an unmatched value such as "telsaren.fluent" yields null.
    /// </summary>
    public static AppThemeDefinition? Find(string selectionId) =>
        All.FirstOrDefault(x => x.BaseDesignSystem == selectionId);
}
