namespace Telsaren.Studio.Services;

/// <summary>The names of the Windows MSIX package a publish produces.</summary>
internal static class WindowsMsixManifestBuilder
{
    /// <summary>
    /// {display name}-{rid}.msix, as the AppImage is named; characters a Windows file name cannot
    /// hold become dashes.
    /// </summary>
    internal static string ResolveWindowsPackageFileName(PublishTargetContext context)
    {
        var displayName = ProjectIdentityMetadata.ResolveDisplayName(
            context.Request.BuildSettings,
            context.Request.Metadata,
            context.AssemblyName);
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var name = new string(displayName.Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '-' : ch).ToArray()).Trim(' ', '.');
        return $"{(name.Length == 0 ? context.AssemblyName : name)}-{context.Request.Rid}.msix";
    }
}
