using System;
using System.IO;
using System.Linq;
using Telsaren.Studio.Models;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// Resolves localisation for the Desktop design-time experience, which begins
/// at startup rather than selecting a navigation scope: already-present menu
/// items must show display text, but no handler arguments exist yet and so
/// <see cref="LocalisationArgumentContext"/> is always empty.  The scope table
/// that contains the key is found inside the provider itself.
/// </summary>
internal static class DesktopDesignerLocalisation
{
    /// <summary>Builds a provider over every scope table, or null for a non-localised project.</summary>
    internal static LocalisationResourceProvider? CreateProvider(
        TelsarenProject? project, DesignerPlatform platform)
    {
        // A project without string tables gets no provider, so every caption falls back to its
        // literal text.
        if (project is null || project.LocalisedStrings.Count == 0)
            return null;
        // Platforms without their own mapping resolve through agnostic tables rather than failing.
        var localisationPlatform = platform switch
        {
            DesignerPlatform.Windows => LocalisationPlatform.Windows,
            DesignerPlatform.macOS => LocalisationPlatform.MacOS,
            DesignerPlatform.Linux => LocalisationPlatform.Linux,
            _ => LocalisationPlatform.Agnostic,
        };
        try
        {
            // No navigation scope is selected at design time, so all scope tables are flattened
            // into one provider, which finds the table holding each key.
            return LocalisationResourceProvider.FromTables(project.Metadata.DefaultLocale,
                project.LocalisedStrings.SelectMany(table => table.GetScopedTables()),
                project.Metadata.SupportedLocales,
                localisationPlatform);
        }
        catch (InvalidDataException)
        {
            // The structure validator owns diagnostics; the designer renders
            // literal text rather than crashing on an unreadable resource table.
            return null;
        }
    }

    /// <summary>Resolved caption for a Main-menu node, or its literal text.</summary>
    internal static string MenuCaption(MenuNode node, LocalisationResourceProvider? provider,
        DesignerPlatform platform)
    {
        // Keyed nodes pass their literal text as the fallback and a null argument context, because
        // no handler arguments exist at design time.
        string text = string.IsNullOrEmpty(node.LocalisationKey)
            ? node.Text
            : DesktopRuntimeLocalisation.ResolveSystemString(
                provider, node.LocalisationKey, node.Text, provider?.DefaultLocale, null);
        // The Quit role is matched case-insensitively.
        return DesktopMenuItemVisuals.GetDisplayText(text, node.LocalisationKey,
            node.Role.Equals("Quit", StringComparison.OrdinalIgnoreCase),
            platform == DesignerPlatform.macOS);
    }
}
