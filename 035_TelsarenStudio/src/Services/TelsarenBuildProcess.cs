namespace Telsaren.Studio.Services;

/// <summary>File access of the native build steps, confined to the frozen build input tree.</summary>
internal static class TelsarenBuildProcess
{
    /// <summary>
    /// The bytes of a file that lies inside <paramref name="root"/>; a path outside it, or a linked
    /// file, is refused.
    /// </summary>
    internal static async Task<byte[]> ReadFileWithinAsync(string root, string path, CancellationToken ct)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path, fullRoot);
        if (!fullPath.StartsWith(fullRoot, StringComparison.Ordinal))
            throw new InvalidDataException("A native build input lies outside its build folder.");
        if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("A native build input is linked.");
        return await File.ReadAllBytesAsync(fullPath, ct).ConfigureAwait(false);
    }
}
