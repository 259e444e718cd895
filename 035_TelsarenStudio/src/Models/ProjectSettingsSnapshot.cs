namespace Telsaren.Studio.Models;

/// <summary>
/// One state of a project's settings, recorded before and after a settings edit so the edit can be
/// committed, undone and redone as a whole. A null member means the state carries no value for it.
/// </summary>
public sealed record ProjectSettingsSnapshot(
    ProjectMetadata Metadata,
    byte[]? AppIconData,
    byte[]? MacDmgBackgroundData,
    IReadOnlyList<LocalisedStringTable>? LocalisedStrings,
    IReadOnlyList<string>? WorkerProjectIds,
    string? WebRequestHandlerClassName,
    IReadOnlyList<string>? WebRequestHandlerOptions,
    ApplicationIconSet? AppIcons)
{
    /// <summary>Copies the metadata, byte arrays and tables, so later edits to either side stay apart.</summary>
    public ProjectSettingsSnapshot DeepClone() => new(
        Metadata.DeepClone(),
        (byte[]?)AppIconData?.Clone(),
        (byte[]?)MacDmgBackgroundData?.Clone(),
        LocalisedStrings?.Select(table => table.DeepClone()).ToList(),
        WorkerProjectIds?.ToList(),
        WebRequestHandlerClassName,
        WebRequestHandlerOptions?.ToList(),
        AppIcons);

    public bool ContentEquals(ProjectSettingsSnapshot? other) => other is not null
        && Metadata.ContentEquals(other.Metadata)
        && BytesEqual(AppIconData, other.AppIconData)
        && BytesEqual(MacDmgBackgroundData, other.MacDmgBackgroundData)
        && (LocalisedStrings ?? []).Count == (other.LocalisedStrings ?? []).Count
        && (LocalisedStrings ?? []).Zip(other.LocalisedStrings ?? []).All(pair => pair.First.ContentEquals(pair.Second))
        && (WorkerProjectIds ?? []).SequenceEqual(other.WorkerProjectIds ?? [], StringComparer.OrdinalIgnoreCase)
        && WebRequestHandlerClassName == other.WebRequestHandlerClassName
        && (WebRequestHandlerOptions ?? []).SequenceEqual(other.WebRequestHandlerOptions ?? [], StringComparer.Ordinal)
        && (AppIcons is null ? other.AppIcons is null : AppIcons.ContentEquals(other.AppIcons));

    private static bool BytesEqual(byte[]? first, byte[]? second) =>
        first is null ? second is null : second is not null && first.AsSpan().SequenceEqual(second);
}
