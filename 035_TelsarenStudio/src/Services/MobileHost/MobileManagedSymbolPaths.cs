/*
 * Rewrites the CodeView debug paths inside managed DLLs under an app folder so that each keeps
 * only its file name. It can also report whether an image still holds a path with directory parts.
 * Normalise walks every .dll, uses ReadPaths to find each path's exact byte range, edits the bytes
 * in memory and replaces the file through a temporary copy. ContainsDirectoryPath reuses ReadPaths
 * as a check.
 */
using System.Linq;
using System.Reflection.PortableExecutable;

namespace Telsaren.Studio.Services.MobileHost;

internal static class MobileManagedSymbolPaths
{
    /// <summary>
    /// Returns the total number of paths rewritten across all files; files with nothing to change
    /// are not written. On cancellation, files already handled stay rewritten.
    /// </summary>
    internal static int Normalise(
        string app,
        CancellationToken ct)
    {
        var changed = 0;
        foreach (var file in Directory.EnumerateFiles(
                     app,
                     "*",
                     SearchOption.AllDirectories)
                 .Where(static file => Path.GetExtension(file)
                     .Equals(
                         ".dll",
                         StringComparison.OrdinalIgnoreCase)))
        {
            ct.ThrowIfCancellationRequested();
            // A file that is a link stops the whole run with an error instead of being rewritten.
            if (new FileInfo(file).LinkTarget is not null)
            {
                throw new InvalidDataException(
                    "Linked managed export inputs are not supported.");
            }

            var bytes = File.ReadAllBytes(file);
            var paths = ReadPaths(bytes);
            var changedInFile = 0;

            foreach (var path in paths)
            {
                // The last forward slash or backslash marks the end of the directory part,
                // whichever style the path uses. A bare file name has neither, so it is skipped
                // and not counted.
                var separator = Math.Max(
                    path.Path.LastIndexOf('/'),
                    path.Path.LastIndexOf('\\'));
                if (separator < 0)
                {
                    continue;
                }

                var fileName = path.Path[(separator + 1)..];
                // An empty name, or one containing a colon, leaves no portable file name, so the
                // record is rejected.
                if (string.IsNullOrWhiteSpace(fileName) ||
                    fileName.Contains(':'))
                {
                    throw new InvalidDataException(
                        "The managed symbol record has no portable filename.");
                }

                // The file name is a suffix of the path, so its UTF-8 bytes always fit in the old
                // span. Clearing first leaves the unused tail as zeros, which keeps the
                // terminator. Example: C:\build\obj\App.pdb spans 20 bytes; App.pdb writes 7 and
                // the other 13 become zero.
                var destination = bytes.AsSpan(
                    path.Start,
                    path.Length);
                destination.Clear();
                System.Text.Encoding.UTF8.GetBytes(
                    fileName,
                    destination);
                changedInFile++;
            }

            if (changedInFile == 0)
            {
                continue;
            }

            // The temporary file sits beside the target with a random suffix, and CreateNew fails
            // rather than overwrite an existing file.
            var temporary = file +
                ".symbols-" +
                Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(
                           temporary,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None))
                {
                    stream.Write(bytes);
                    stream.Flush(flushToDisk: true);
                }

                // Copies the original Unix permission bits onto the replacement.
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(
                        temporary,
                        File.GetUnixFileMode(file));
                }

                // This is the last cancellation point; after it the original is replaced by a
                // single overwriting move.
                ct.ThrowIfCancellationRequested();
                File.Move(
                    temporary,
                    file,
                    overwrite: true);
            }
            finally
            {
                // Removes the temporary file when the write, permission copy or move did not
                // finish, including on cancellation.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }

            changed += changedInFile;
        }

        return changed;
    }

    /// <summary>
    /// True when any CodeView path in the image contains a slash, backslash or colon. Files that
    /// are not managed PE images yield false.
    /// </summary>
    internal static bool ContainsDirectoryPath(byte[] bytes) =>
        ReadPaths(bytes).Any(static path =>
            path.Path.IndexOfAny(['/', '\\', ':']) >= 0);

    private static IReadOnlyList<SymbolPath> ReadPaths(
        byte[] bytes)
    {
        // Files without the MZ signature, and PE images without metadata, give no paths instead of
        // failing.
        if (bytes.Length < 2 ||
            bytes[0] != (byte)'M' ||
            bytes[1] != (byte)'Z')
        {
            return [];
        }

        try
        {
            using var reader = new PEReader(new MemoryStream(bytes, writable: false));
            if (!reader.HasMetadata)
            {
                return [];
            }

            var results = new List<SymbolPath>();
            foreach (var entry in reader.ReadDebugDirectory())
            {
                if (entry.Type != DebugDirectoryEntryType.CodeView)
                {
                    continue;
                }

                var data = reader.ReadCodeViewDebugDirectoryData(entry);
                var byteLength = System.Text.Encoding.UTF8.GetByteCount(
                    data.Path);
                // A record is a 4-byte signature, a 16-byte GUID and a 4-byte age, followed by the
                // null-terminated UTF-8 path. The checks keep the record inside the file and the
                // path plus its terminator within DataSize; e.g. DataSize 40 allows at most 15
                // path bytes.
                const int recordHeaderLength = 4 + 16 + 4;
                if (entry.DataPointer < 0 ||
                    entry.DataSize <= recordHeaderLength ||
                    entry.DataPointer > bytes.Length - entry.DataSize ||
                    byteLength >= entry.DataSize - recordHeaderLength)
                {
                    throw new InvalidDataException(
                        "The managed symbol record is truncated.");
                }

                const int recordPathOffset = 4 + 16 + 4;
                // DataPointer is used as an offset into the file bytes; checked arithmetic turns
                // an overflow into an exception.
                var start = checked(
                    entry.DataPointer + recordPathOffset);
                // The terminator check, plus comparing the re-encoded path with the raw bytes,
                // makes Start and Length cover exactly the stored path.
                if (bytes[start + byteLength] != 0 ||
                    !bytes.AsSpan(start, byteLength)
                        .SequenceEqual(
                            System.Text.Encoding.UTF8.GetBytes(
                                data.Path)))
                {
                    throw new InvalidDataException(
                        "The managed symbol path is malformed.");
                }

                results.Add(new SymbolPath(
                    start,
                    byteLength,
                    data.Path));
            }

            return results;
        }
        catch (BadImageFormatException exception)
        {
            // Malformed PE structure is reported as the same exception type as the explicit
            // checks, with the original as inner exception.
            throw new InvalidDataException(
                "The managed export image has malformed symbol records.",
                exception);
        }
    }

    /// <summary>
    /// Start and Length give the byte range of the path text in the file, excluding the terminator;
    /// Path is the decoded text.
    /// </summary>
    private sealed record SymbolPath(
        int Start,
        int Length,
        string Path);
}
