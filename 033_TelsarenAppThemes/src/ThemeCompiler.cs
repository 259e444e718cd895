/*
 * Validates app theme definitions, converts them between UTF-8 JSON and records, and compiles each
 * into a light and a dark variant. Every public path runs the same diagnostic pass before it
 * returns or compiles, so an invalid theme never leaves this class. All problems found are
 * gathered into one AppThemeValidationException instead of stopping at the first. Reading goes
 * through Read, then Normalize, then validation. A manifest is validated as a whole, checking its
 * themes together with its platform assignments. Resolution prefers a project theme over a
 * built-in theme with the same id.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.AppThemes;

/// <summary>
/// Checks, stores and compiles app themes: the JSON form a project and a deployment keep, and
/// the compiled form the desktop styles read.
/// </summary>
public static class ThemeCompiler
{
    /// <summary>
    /// Shared by every read and write; the string enum converter makes enums appear as their names
    /// in the JSON, and reads accept those names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static CompiledAppTheme Compile(AppThemeDefinition definition)
    {
        // Because validation runs first, CompiledThemeVariant only receives non-null variants
        // whose values passed the catalog checks; the flag is false for the light variant and true
        // for the dark one.
        ThrowIfInvalid(definition, "theme");
        return new CompiledAppTheme(
            definition,
            new CompiledThemeVariant(definition.Light, definition.BaseDesignSystem, false),
            new CompiledThemeVariant(definition.Dark, definition.BaseDesignSystem, true));
    }

    /// <summary>
    /// The stored form of a valid theme; equal themes give equal bytes.
    /// </summary>
    public static byte[] Serialize(AppThemeDefinition definition)
    {
        ThrowIfInvalid(definition, "theme");
        return JsonSerializer.SerializeToUtf8Bytes(definition, Options);
    }

    public static AppThemeDefinition Deserialize(byte[] bytes)
    {
        // Normalize runs before validation so that absent Foundations, Recipes or recipe Values
        // become empty collections rather than breaking Diagnose; an absent Light or Dark stays
        // null and is reported as missing.
        var definition = Normalize(Read<AppThemeDefinition>(bytes, "theme"));
        ThrowIfInvalid(definition, "theme");
        return definition;
    }

    public static AppThemeDeploymentManifest DeserializeManifest(byte[] bytes)
    {
        var manifest = Read<AppThemeDeploymentManifest>(bytes, "theme deployment manifest");
        // Themes are normalized here but not checked one by one, because ValidateStorage reports
        // per-theme problems, duplicate ids and bad assignments in a single exception.
        manifest = manifest with { Themes = [.. manifest.Themes.Select(Normalize)] };
        ValidateStorage(manifest.Themes, manifest.Assignments);
        return manifest;
    }

    /// <summary>
    /// The compiled theme assigned to the platform, or null when none is assigned.
    /// </summary>
    public static CompiledAppTheme? Resolve(AppThemeDeploymentManifest manifest, AppThemePlatform platform)
    {
        var definition = ResolveDefinition(manifest.Themes, manifest.Assignments.ResolveThemeId(platform));
        // The theme is compiled afresh on every call, and nothing is cached.
        return definition is null ? null : Compile(definition);
    }

    /// <summary>
    /// A project theme with this id, else the built-in theme of that design system, else null.
    /// </summary>
    public static AppThemeDefinition? ResolveDefinition(IEnumerable<AppThemeDefinition>? themes, string? themeId)
    {
        if (string.IsNullOrEmpty(themeId))
            return null;
        // The first project theme with an ordinal-equal id wins, so it shadows a built-in theme
        // with that id; a null themes sequence goes straight to the built-ins.
        return themes?.FirstOrDefault(theme => theme.Id == themeId) ?? BuiltInAppThemes.Find(themeId);
    }

    /// <summary>
    /// Every theme must be valid with a distinct id, and every assignment must name one of them or
    /// a built-in design system.
    /// </summary>
    public static void ValidateStorage(IEnumerable<AppThemeDefinition> themes, DesktopThemeAssignments assignments)
    {
        var list = themes.ToList();
        // Each message is prefixed with its theme's name, so problems from several themes can
        // share one exception, e.g. "Ocean: Light: unknown control family 'x'."
        var diagnostics = list.SelectMany(theme => Diagnose(theme).Select(message => $"{theme.Name}: {message}")).ToList();
        // Ids are compared ordinally, so ids that differ only in case are distinct; a duplicated
        // id yields one message however many themes share it.
        diagnostics.AddRange(list.GroupBy(theme => theme.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => $"Theme id {group.Key} is used by more than one theme."));
        foreach (var (slot, id) in new[]
                 {
                     ("Default", assignments.DefaultThemeId), ("macOS", assignments.MacOSThemeId),
                     ("Windows", assignments.WindowsThemeId), ("Linux", assignments.LinuxThemeId)
                 })
        {
            // An assignment is checked against the listed themes and then the built-ins, so naming
            // a built-in design system is accepted; a null or empty slot means unassigned and is
            // skipped.
            if (!string.IsNullOrEmpty(id) && ResolveDefinition(list, id) is null)
                diagnostics.Add($"The {slot} assignment names theme {id}, which does not exist.");
        }
        if (diagnostics.Count > 0)
            throw new AppThemeValidationException("theme storage", diagnostics);
    }

    private static void ThrowIfInvalid(AppThemeDefinition definition, string origin)
    {
        var diagnostics = Diagnose(definition).ToList();
        if (diagnostics.Count > 0)
            throw new AppThemeValidationException(origin, diagnostics);
    }

    /// <summary>
    /// A lazy sequence of messages in which an empty result means valid; sections do not
    /// short-circuit, so one theme can yield problems from both appearances.
    /// </summary>
    private static IEnumerable<string> Diagnose(AppThemeDefinition definition)
    {
        if (definition.SchemaVersion != AppThemeDefinition.CurrentSchemaVersion)
            yield return $"Schema version {definition.SchemaVersion} is not supported.";
        if (string.IsNullOrWhiteSpace(definition.Id))
            yield return "The theme has no id.";
        if (string.IsNullOrWhiteSpace(definition.Name))
            yield return "The theme has no name.";
        if (!ThemeCatalog.BaseDesignSystems.Contains(definition.BaseDesignSystem))
            yield return $"Unknown base design system '{definition.BaseDesignSystem}'.";
        foreach (var (appearance, variant) in new[] { ("Light", definition.Light), ("Dark", definition.Dark) })
        {
            if (variant is null)
            {
                yield return $"{appearance}: the appearance is missing.";
                // A missing appearance skips its foundation and recipe checks, which would
                // otherwise read from null.
                continue;
            }
            foreach (var (key, value) in variant.Foundations)
            {
                var descriptor = ThemeCatalog.Foundations.FirstOrDefault(x => x.Id == key);
                if (descriptor is null)
                    yield return $"{appearance}: unknown foundation '{key}'.";
                else if (!ThemeCatalog.IsValidValue(descriptor, value))
                    yield return $"{appearance}: {descriptor.DisplayName}: {ThemeCatalog.ValueHint(descriptor)}";
            }
            foreach (var recipe in variant.Recipes)
            {
                var family = ThemeCatalog.Families.FirstOrDefault(x => x.Id == recipe.Family);
                if (family is null)
                {
                    yield return $"{appearance}: unknown control family '{recipe.Family}'.";
                    // The part, state and value checks all depend on the family descriptor, so an
                    // unknown family skips them; an unknown part likewise skips its state and
                    // value checks.
                    continue;
                }
                if (!family.Parts.Contains(recipe.Part))
                {
                    yield return $"{appearance}: {recipe.Family} has no part '{recipe.Part}'.";
                    continue;
                }
                // State is treated as bit flags, and any bit outside family.States is rejected:
                // with States 0b011 and State 0b101, 0b101 & ~0b011 is 0b100, which is non-zero
                // and reported.
                if ((recipe.State & ~family.States) != 0)
                    yield return $"{appearance}: {recipe.Family} does not support the state {recipe.State}.";
                // Value keys are checked against the descriptors for this family and part, not
                // against the foundation list.
                var values = ThemeCatalog.ValuesForPart(recipe.Family, recipe.Part);
                foreach (var (key, value) in recipe.Values)
                {
                    var descriptor = values.FirstOrDefault(x => x.Id == key);
                    if (descriptor is null)
                        yield return $"{appearance}: {recipe.Family} {recipe.Part} has no value '{key}'.";
                    else if (!ThemeCatalog.IsValidValue(descriptor, value))
                        yield return $"{appearance}: {recipe.Family} {recipe.Part} {descriptor.DisplayName}: {ThemeCatalog.ValueHint(descriptor)}";
                }
            }
        }
    }

    /// <summary>
    /// Malformed JSON becomes a validation exception carrying the parser's message, and a document
    /// that is the JSON literal null is reported as empty, so callers only ever see
    /// AppThemeValidationException.
    /// </summary>
    private static T Read<T>(byte[] bytes, string origin)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, Options)
                   ?? throw new AppThemeValidationException(origin, ["The document is empty."]);
        }
        catch (JsonException ex)
        {
            throw new AppThemeValidationException(origin, [ex.Message]);
        }
    }

    /// <summary>
    /// Read dictionaries get the ordinal key order the definitions use.
    /// </summary>
    private static AppThemeDefinition Normalize(AppThemeDefinition definition) => definition with
    {
        Light = Normalize(definition.Light),
        Dark = Normalize(definition.Dark)
    };

    /// <summary>
    /// A null variant passes through unchanged so Diagnose can report it. Recipes that were absent
    /// in the JSON (a default array) become empty. Every dictionary is rebuilt with an ordinal
    /// comparer, whatever comparer the deserializer produced.
    /// </summary>
    private static AppThemeVariantDefinition Normalize(AppThemeVariantDefinition? variant) => variant is null
        ? null!
        : variant with
        {
            Foundations = (variant.Foundations ?? ImmutableSortedDictionary<string, string>.Empty).ToImmutableSortedDictionary(StringComparer.Ordinal),
            Recipes = variant.Recipes.IsDefault
                ? []
                : [.. variant.Recipes.Select(recipe => recipe with { Values = (recipe.Values ?? ImmutableSortedDictionary<string, string>.Empty).ToImmutableSortedDictionary(StringComparer.Ordinal) })]
        };
}
