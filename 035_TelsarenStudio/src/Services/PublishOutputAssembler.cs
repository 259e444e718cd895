namespace Telsaren.Studio.Services;

/// <summary>File operations the publish builders share when they assemble an output folder.</summary>
internal static class PublishOutputAssembler
{
    /// <summary>Copies every file and folder inside <paramref name="source"/> into <paramref name="destination"/>, overwriting.</summary>
    internal static void CopyDirectoryContents(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            File.Copy(file, target, overwrite: true);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(target, File.GetUnixFileMode(file));
        }
    }

    /// <summary>Deletes a folder and everything in it; a folder that is not there is no error.</summary>
    internal static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }
}
