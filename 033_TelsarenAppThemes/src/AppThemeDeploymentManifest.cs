/*
 * Holds a deployable theme bundle: a schema version, the theme chosen for each desktop platform,
 * and the theme definitions, all three required in JSON.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Telsaren.AppThemes;

public sealed record AppThemeDeploymentManifest
{
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public DesktopThemeAssignments Assignments { get; init; } = new();
    [JsonRequired] public ImmutableArray<AppThemeDefinition> Themes { get; init; } = [];
}
