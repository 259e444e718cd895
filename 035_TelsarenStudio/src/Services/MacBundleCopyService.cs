namespace Telsaren.Studio.Services;

/// <summary>
/// Copies an app bundle tree as it is: directories, files, and symbolic links recreated as links
/// (frameworks inside a bundle rely on them), so the copy stays a valid bundle.
/// </summary>
internal static class MacBundleCopyService
{
    internal static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (var entry in new DirectoryInfo(sourceDirectory).EnumerateFileSystemInfos())
        {
            var target = Path.Combine(destinationDirectory, entry.Name);
            if (entry.LinkTarget is { } link)
            {
                if (entry is DirectoryInfo) Directory.CreateSymbolicLink(target, link);
                else File.CreateSymbolicLink(target, link);
            }
            else if (entry is DirectoryInfo directory)
                CopyDirectory(directory.FullName, target);
            else
                File.Copy(entry.FullName, target, overwrite: true);
        }
    }
}
