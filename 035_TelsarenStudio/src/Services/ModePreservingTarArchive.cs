/*
 * Packs a directory tree into a gzip-compressed PAX tar file, setting each entry's mode
 * explicitly. Create opens the file, compression and tar writer streams, and then
 * WriteDirectoryTree recurses through the tree. For each directory it writes the directory entry,
 * then its files, then its subdirectories. Entry names are built by joining the parent entry name
 * and the child name with "/".
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace Telsaren.Studio.Services;

/// <summary>
/// Writes a gzip tar archive whose POSIX modes are part of the archive itself.
/// The named executable and files that are executable on the host are marked
/// executable; all other files get a regular read/write mode.
/// </summary>
internal static class ModePreservingTarArchive
{
    /// <summary>
    /// Equivalent to 0755. Directories use it too, so they can be traversed.
    /// </summary>
    private static readonly UnixFileMode ExecutableMode =
        UnixFileMode.UserRead
        | UnixFileMode.UserWrite
        | UnixFileMode.UserExecute
        | UnixFileMode.GroupRead
        | UnixFileMode.GroupExecute
        | UnixFileMode.OtherRead
        | UnixFileMode.OtherExecute;

    /// <summary>
    /// Equivalent to 0644.
    /// </summary>
    private static readonly UnixFileMode RegularMode =
        UnixFileMode.UserRead
        | UnixFileMode.UserWrite
        | UnixFileMode.GroupRead
        | UnixFileMode.OtherRead;

    internal static void Create(
        string rootDirectory,
        string rootEntryName,
        string executableFileName,
        string archivePath)
    {
        using var file = File.Create(archivePath);
        using var gzip = new GZipStream(file, CompressionLevel.SmallestSize);
        // The using declarations dispose in reverse order, so the tar writer finishes first. With
        // leaveOpen, the gzip stream is closed by its own using afterwards, and then the file.
        using var writer = new TarWriter(gzip, TarEntryFormat.Pax, leaveOpen: true);
        WriteDirectoryTree(writer, null, rootDirectory, rootEntryName, executableFileName);
    }

    private static void WriteDirectoryTree(
        TarWriter writer,
        string? parentEntryName,
        string directory,
        string directoryEntryName,
        string executableFileName)
    {
        // The root has no parent, so its name is rootEntryName alone. For example, "app" leads to
        // entries such as "app/bin/tool".
        var entryName = parentEntryName is null
            ? directoryEntryName
            : parentEntryName + "/" + directoryEntryName;
        writer.WriteEntry(new PaxTarEntry(
            TarEntryType.Directory, entryName)
        {
            Mode = ExecutableMode,
            ModificationTime = DateTimeOffset.UtcNow
        });

        foreach (var file in Directory.EnumerateFiles(directory))
        {
            var fileName = Path.GetFileName(file);
            var tarEntry = new PaxTarEntry(
                TarEntryType.RegularFile, entryName + "/" + fileName)
            {
                Mode = IsExecutablePayload(file, executableFileName)
                    ? ExecutableMode
                    : RegularMode,
                ModificationTime = DateTimeOffset.UtcNow
            };
            // The payload stays open until the end of this iteration, after WriteEntry has copied
            // its contents.
            using var payload = File.OpenRead(file);
            tarEntry.DataStream = payload;
            writer.WriteEntry(tarEntry);
        }

        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            WriteDirectoryTree(
                writer, entryName, child, Path.GetFileName(child), executableFileName);
        }
    }

    private static bool IsExecutablePayload(string filePath, string executableFileName)
    {
        // This is an exact, case-sensitive file-name match at any depth, so "tool" marks both
        // "app/tool" and "app/bin/tool".
        if (string.Equals(Path.GetFileName(filePath), executableFileName, StringComparison.Ordinal))
        {
            return true;
        }
        // File.GetUnixFileMode is not supported on Windows, so there only the named file becomes
        // executable.
        if (OperatingSystem.IsWindows())
        {
            return false;
        }
        try
        {
            return File.GetUnixFileMode(filePath).HasFlag(UnixFileMode.UserExecute);
        }
        catch
        {
            // A fallback asset cannot preserve a host mode it cannot read.
            return false;
        }
    }
}
