/*
 * Treats a project's default locale, supported locales and string tables as one value. Capture
 * copies them from the live project, cloning tables, while FromSettings reads the same parts from
 * a settings snapshot without copying. RebaseOrdinarySettings uses ContentEquals to spot settings
 * edits that leave localisation unchanged, then stamps the project's current localisation into
 * both snapshots through KeepIn. Apply writes a snapshot back to a project.
 */
using System.Linq;

namespace Telsaren.Studio.Models;

internal sealed record ProjectLocalisationSnapshot(
    string DefaultLocale,
    IReadOnlyList<string> SupportedLocales,
    IReadOnlyList<LocalisedStringTable> Tables)
{
    internal static ProjectLocalisationSnapshot Capture(TelsarenProject project)
    {
        return new ProjectLocalisationSnapshot(
            project.Metadata.DefaultLocale,
            project.Metadata.SupportedLocales.ToArray(),
            project.LocalisedStrings.Select(table => table.DeepClone()).ToArray());
    }

    /// <summary>
    /// DefaultLocale compares case-sensitively here; tables match regardless of order, since each
    /// table only needs some content-equal counterpart in other.
    /// </summary>
    internal bool ContentEquals(ProjectLocalisationSnapshot other)
    {
        return DefaultLocale == other.DefaultLocale
            && SupportedLocales.SequenceEqual(
                other.SupportedLocales,
                StringComparer.Ordinal)
            && Tables.Count == other.Tables.Count
            && Tables.All(table =>
                other.Tables.Any(table.ContentEquals));
    }

    /// <summary>
    /// Nothing is copied: the snapshot shares the settings' locale list and tables, and a null
    /// table list becomes empty.
    /// </summary>
    internal static ProjectLocalisationSnapshot FromSettings(
        ProjectSettingsSnapshot settings)
    {
        return new ProjectLocalisationSnapshot(
            settings.Metadata.DefaultLocale,
            settings.Metadata.SupportedLocales,
            settings.LocalisedStrings ?? Array.Empty<LocalisedStringTable>());
    }

    /// <summary>
    /// Locale data belongs to the one localisation snapshot, although it is
    /// stored on its existing settings and metadata paths. Rebase an ordinary
    /// settings edit onto an earlier localisation, or a localisation edit
    /// onto the current settings, without creating two localisation
    /// snapshots for one logical model.
    /// </summary>
    internal static void RebaseOrdinarySettings(
        TelsarenProject project,
        ref ProjectSettingsSnapshot before,
        ref ProjectSettingsSnapshot after)
    {
        // A localisation change between before and after leaves both snapshots as they are; only
        // edits with identical localisation are rebased.
        if (!FromSettings(before).ContentEquals(FromSettings(after)))
        {
            return;
        }
        // Both snapshots then carry the project's present localisation, so applying either cannot
        // roll locale data back to what it held.
        ProjectLocalisationSnapshot current = Capture(project);
        before = current.KeepIn(before);
        after = current.KeepIn(after);
    }

    private ProjectSettingsSnapshot KeepIn(ProjectSettingsSnapshot settings)
    {
        // Metadata is cloned before its locale fields are overwritten, so the metadata object
        // inside the incoming snapshot is not mutated; the tables themselves are shared, not
        // cloned.
        ProjectMetadata metadata = settings.Metadata.DeepClone();
        metadata.DefaultLocale = DefaultLocale;
        metadata.SupportedLocales = SupportedLocales.ToList();
        return settings with
        {
            Metadata = metadata,
            LocalisedStrings = Tables
        };
    }

    internal void Apply(TelsarenProject project)
    {
        // The project's Metadata object is swapped for an edited clone only when a locale field
        // differs.
        if (project.Metadata.DefaultLocale != DefaultLocale
            || !project.Metadata.SupportedLocales.SequenceEqual(
                SupportedLocales,
                StringComparer.Ordinal))
        {
            ProjectMetadata metadata = project.Metadata.DeepClone();
            metadata.DefaultLocale = DefaultLocale;
            metadata.SupportedLocales = SupportedLocales.ToList();
            project.Metadata = metadata;
        }
        // Tables are replaced, with fresh clones, only when count or content differs, so the
        // snapshot's own tables never end up in the project.
        if (project.LocalisedStrings.Count == Tables.Count
            && Tables.All(table =>
                project.LocalisedStrings.Any(table.ContentEquals)))
        {
            return;
        }
        project.ReplaceLocalisedStrings(
            Tables.Select(table => table.DeepClone()));
    }
}
