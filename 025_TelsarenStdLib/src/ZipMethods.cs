/*
 * Exposes zip archives to scripts: Zip.Create and Zip.Extract convert whole folders to and from
 * archives, Zip.Entries and Zip.IsValid inspect an archive, and ZipWriter builds one entry by
 * entry. Script-facing objects keep no state in script-visible fields; two weak tables attach an
 * entry snapshot or an open archive to the script instance, and the registered natives look them
 * up by the receiver in args[0]. A ZipWriter has a lifecycle: its Constructor opens the archive
 * and stores it in Writers, the Add methods look it up through Writer, and Close removes and
 * disposes it. Every filesystem call runs through Io, so library IO failures reach the script as
 * RuntimeErrors in the IO category that name the offending path.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The Zip module (Create, Extract, Entries, IsValid), ZipEntry and ZipWriter over
/// System.IO.Compression. Options are the VM's option objects, read by field (Overwrite,
/// IncludeBaseFolder, Compression, ExcludedPaths). Extraction refuses entries that would land
/// outside the destination folder.
/// </summary>
internal static class ZipMethods
{
    /// <summary>
    /// Immutable snapshot of one archive entry, captured while the archive is open so that ZipEntry
    /// properties can be read after the archive has been closed.
    /// </summary>
    private sealed record EntryInfo(string Path, string Name, bool IsFolder, long CompressedSize, long UncompressedSize, DateTime ModifiedAt);

    /// <summary>
    /// Attaches each ZipEntry instance to its snapshot; entries are weakly held, so they are
    /// dropped together with the script object.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, EntryInfo> Entries = new();
    /// <summary>
    /// Holds the open archive of each live ZipWriter instance; an instance that is missing from
    /// this table counts as closed.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, ZipArchive> Writers = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    /// <summary>
    /// Shared (module) natives receive their arguments from args[0], while instance natives receive
    /// the receiver in args[0] and their arguments from args[1]; the arity number never counts the
    /// receiver.
    /// </summary>
    internal static void Register(IExecutionNativeRegistry registry)
    {
        // The two-argument overloads pass default as options, and the option helpers read a value
        // only when it is an object with the named field, so every option falls back to its
        // default.
        registry.RegisterNativeSharedMethod("Zip", "Create", 2, (_, args) => Create(args[0], args[1], default));
        registry.RegisterNativeSharedMethod("Zip", "Create", 3, (_, args) => Create(args[0], args[1], args[2]));
        registry.RegisterNativeSharedMethod("Zip", "Extract", 2, (_, args) => Extract(args[0], args[1], default));
        registry.RegisterNativeSharedMethod("Zip", "Extract", 3, (_, args) => Extract(args[0], args[1], args[2]));
        registry.RegisterNativeSharedMethod("Zip", "Entries", 1, (execution, args) =>
        {
            var path = FilePath(args[0]);
            // Failures while opening or reading the archive are reported against the archive path
            // through Io.
            var entries = Io(path, () =>
            {
                using var archive = ZipFile.OpenRead(path);
                // ToArray materialises the snapshots while the using still holds the archive open;
                // a deferred query would otherwise read a disposed archive.
                return archive.Entries.Select(entry => new EntryInfo(
                    entry.FullName,
                    entry.Name.Length > 0 ? entry.Name : Path.GetFileName(entry.FullName.TrimEnd('/')),
                    entry.FullName.EndsWith('/'),
                    entry.CompressedLength,
                    entry.Length,
                    entry.LastWriteTime.LocalDateTime)).ToArray();
            });
            // Each listed entry becomes a fresh ZipEntry instance whose only state is its
            // EntryInfo; for a folder entry such as "docs/sub/", entry.Name is empty, so the name
            // becomes GetFileName("docs/sub"), which gives "sub".
            return execution.CreateArray(entries.Select(entry =>
            {
                var instance = execution.CreateNativeInstance("ZipEntry");
                Entries.AddOrUpdate(instance.AsObject, entry);
                return instance;
            }).ToArray());
        });
        // Only the three listed exception types map to false; any other exception, including the
        // type-mismatch error from FilePath, propagates to the script.
        registry.RegisterNativeSharedMethod("Zip", "IsValid", 1, (_, args) =>
        {
            try
            {
                using var archive = ZipFile.OpenRead(FilePath(args[0]));
                // Reading the central directory is what proves the archive readable.
                return Value.Bool(archive.Entries.Count >= 0);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                return Value.Bool(false);
            }
        });

        // All six ZipEntry properties go through EntryProperty, which reads from the stored
        // snapshot instead of reopening the archive.
        EntryProperty(registry, "Path", entry => Value.Str(entry.Path));
        EntryProperty(registry, "Name", entry => Value.Str(entry.Name));
        EntryProperty(registry, "IsFolder", entry => Value.Bool(entry.IsFolder));
        EntryProperty(registry, "CompressedSize", entry => Value.Int(entry.CompressedSize));
        EntryProperty(registry, "UncompressedSize", entry => Value.Int(entry.UncompressedSize));
        EntryProperty(registry, "ModifiedAt", entry => Value.DateTime(entry.ModifiedAt));

        // The receiver is args[0] and the file item is args[1], so the two-argument form finds its
        // options at args[2].
        registry.RegisterNativeMethod("ZipWriter", "Constructor", 1, (_, args) => OpenWriter(args, default));
        registry.RegisterNativeMethod("ZipWriter", "Constructor", 2, (_, args) => OpenWriter(args, args[2]));
        // Without an archive name, the entry takes the source file's own name and lands at the
        // archive root.
        registry.RegisterNativeMethod("ZipWriter", "AddFile", 1, (_, args) =>
            AddFile(args, FilePath(args[1]), Path.GetFileName(FilePath(args[1])), default));
        registry.RegisterNativeMethod("ZipWriter", "AddFile", 2, (_, args) => AddFile(args, FilePath(args[1]), args[2].AsString, default));
        registry.RegisterNativeMethod("ZipWriter", "AddFile", 3, (_, args) => AddFile(args, FilePath(args[1]), args[2].AsString, args[3]));
        // MemoryBlockMethods.GetBytes converts the script's memory block into the byte array that
        // is written as the entry body.
        registry.RegisterNativeMethod("ZipWriter", "AddBytes", 2, (_, args) =>
            AddBytes(args, args[1].AsString, MemoryBlockMethods.GetBytes(args[2]), default));
        registry.RegisterNativeMethod("ZipWriter", "AddBytes", 3, (_, args) =>
            AddBytes(args, args[1].AsString, MemoryBlockMethods.GetBytes(args[2]), args[3]));
        // Text is stored as UTF-8; the encoding argument names the script's TextEncoding.
        registry.RegisterNativeMethod("ZipWriter", "AddText", 2, (_, args) =>
            AddBytes(args, args[1].AsString, Encoding.UTF8.GetBytes(args[2].AsString), default));
        registry.RegisterNativeMethod("ZipWriter", "AddText", 3, (_, args) =>
            AddBytes(args, args[1].AsString, Encoding.UTF8.GetBytes(args[2].AsString), default));
        registry.RegisterNativeMethod("ZipWriter", "AddText", 4, (_, args) =>
            AddBytes(args, args[1].AsString, Encoding.UTF8.GetBytes(args[2].AsString), args[4]));
        // An empty archive folder places the folder's files at the archive root, keeping their
        // relative paths.
        registry.RegisterNativeMethod("ZipWriter", "AddFolderContents", 1, (_, args) => AddFolder(args, FilePath(args[1]), "", default));
        registry.RegisterNativeMethod("ZipWriter", "AddFolderContents", 2, (_, args) => AddFolder(args, FilePath(args[1]), args[2].AsString, default));
        registry.RegisterNativeMethod("ZipWriter", "AddFolderContents", 3, (_, args) => AddFolder(args, FilePath(args[1]), args[2].AsString, args[3]));
        // The name is normalised with ArchivePath, so "\\a\\b.txt" is looked up as "a/b.txt".
        registry.RegisterNativeMethod("ZipWriter", "ContainsEntry", 1, (_, args) =>
            Value.Bool(Writer(args).GetEntry(ArchivePath(args[1].AsString)) != null));
        registry.RegisterNativeMethod("ZipWriter", "Close", 0, (_, args) =>
        {
            // A second Close, or a Close on a writer whose constructor failed, finds no archive
            // and simply returns Nothing.
            if (Writers.TryGetValue(args[0].AsObject, out var archive))
            {
                // The writer is removed before disposal, so even a Dispose that throws leaves the
                // writer closed, and later calls fail in Writer.
                Writers.Remove(args[0].AsObject);
                // Disposing a create-mode ZipArchive writes the central directory and closes the
                // underlying FileStream, so the file is complete only after Close.
                Io("zip", () => { archive.Dispose(); return 0; });
            }

            return Value.NothingValue;
        });
    }

    /// <summary>
    /// Zips the whole source folder into the destination file, after checking that the folder
    /// exists and that an existing file may be replaced.
    /// </summary>
    private static Value Create(Value sourceFolder, Value destinationFile, Value options)
    {
        var source = FilePath(sourceFolder);
        var destination = FilePath(destinationFile);
        if (!Directory.Exists(source)) throw IoError(source, "The source folder does not exist.");
        // Overwrite defaults to false, so an existing destination is an error unless options set
        // Overwrite to true.
        if (File.Exists(destination) && !BoolField(options, "Overwrite", false))
            throw IoError(destination, "The destination file already exists.");
        Io(destination, () =>
        {
            // The existing file has to go first because ZipFile.CreateFromDirectory refuses an
            // existing destination; File.Delete is a no-op when the file is absent.
            File.Delete(destination);
            // With IncludeBaseFolder true, entries are prefixed with the source folder's own name
            // instead of starting at its contents.
            ZipFile.CreateFromDirectory(source, destination, Level(options), BoolField(options, "IncludeBaseFolder", false));
            return 0;
        });
        return Value.NothingValue;
    }

    /// <summary>
    /// Extracts every entry beneath the destination folder, creating folders as needed, and rejects
    /// any entry whose resolved path escapes that folder.
    /// </summary>
    private static Value Extract(Value archiveFile, Value destinationFolder, Value options)
    {
        var archivePath = FilePath(archiveFile);
        // The destination is made absolute so that the prefix check below compares two fully
        // resolved paths.
        var destination = Path.GetFullPath(FilePath(destinationFolder));
        var overwrite = BoolField(options, "Overwrite", false);
        Io(archivePath, () =>
        {
            using var archive = ZipFile.OpenRead(archivePath);
            // Appending the separator makes the prefix check match whole folder names: with
            // destination "/out", root is "/out/", so "/out2/x" does not pass.
            var root = Path.TrimEndingDirectorySeparator(destination) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                // GetFullPath collapses ".." segments, so with destination "/out" an entry named
                // "../x" resolves to "/x" and is rejected.
                var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                // A target equal to the destination itself, such as a "./" entry, is allowed; the
                // InvalidDataException is turned by Io into an IO error naming the archive.
                if (!target.StartsWith(root, StringComparison.Ordinal) && target != Path.TrimEndingDirectorySeparator(destination))
                    throw new InvalidDataException($"Archive entry '{entry.FullName}' would extract outside the destination folder.");
                // Entry names ending in a forward slash denote folders, which are only created and
                // have no content to extract.
                if (entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                // Parent folders are created first because ExtractToFile does not create them; the
                // target lies under root, so its directory name is never null.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // When overwrite is false, an existing file makes ExtractToFile throw an
                // IOException, which Io reports against the archive path.
                entry.ExtractToFile(target, overwrite);
            }

            return 0;
        });
        return Value.NothingValue;
    }

    /// <summary>
    /// Opens a new archive file for the ZipWriter receiver in args[0], refusing an existing file
    /// unless Overwrite is true.
    /// </summary>
    private static Value OpenWriter(ReadOnlySpan<Value> args, Value options)
    {
        var path = FilePath(args[1]);
        if (File.Exists(path) && !BoolField(options, "Overwrite", false))
            throw IoError(path, "The destination file already exists.");
        // FileMode.Create truncates an existing file; if opening throws, Io raises the error
        // before anything is stored in Writers.
        var archive = Io(path, () => new ZipArchive(new FileStream(path, FileMode.Create, FileAccess.ReadWrite), ZipArchiveMode.Create));
        Writers.AddOrUpdate(args[0].AsObject, archive);
        return Value.NothingValue;
    }

    private static Value AddFile(ReadOnlySpan<Value> args, string sourceFile, string archivePath, Value options)
    {
        var archive = Writer(args);
        // The archive is fetched before Io, so a closed writer fails with the closed-writer error
        // rather than an IO error for the file.
        Io(sourceFile, () => archive.CreateEntryFromFile(sourceFile, ArchivePath(archivePath), Level(options)));
        return Value.NothingValue;
    }

    private static Value AddBytes(ReadOnlySpan<Value> args, string archivePath, byte[] bytes, Value options)
    {
        var archive = Writer(args);
        Io(archivePath, () =>
        {
            // The entry stream is disposed before the method returns, because a create-mode
            // archive permits only one open entry stream at a time.
            using var stream = archive.CreateEntry(ArchivePath(archivePath), Level(options)).Open();
            stream.Write(bytes);
            return 0;
        });
        return Value.NothingValue;
    }

    private static Value AddFolder(ReadOnlySpan<Value> args, string sourceFolder, string archiveFolder, Value options)
    {
        var archive = Writer(args);
        // ExcludedPaths is read only when it is an array; non-string elements are skipped and the
        // rest are normalised, so "sub\\a.txt" matches "sub/a.txt".
        var excluded = options.IsObject && options.AsObject.TryGetField("ExcludedPaths", out var paths) && paths.IsArray
            ? paths.AsArray.Where(path => path.IsString).Select(path => ArchivePath(path.AsString)).ToHashSet(StringComparer.Ordinal)
            : [];
        Io(sourceFolder, () =>
        {
            // Files from every subfolder are added in ordinal order, so the entry order does not
            // depend on how the filesystem enumerates them.
            foreach (var file in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                // The exclusion test uses the path relative to the source folder, before the
                // archive folder prefix is applied, and matches exact file paths only.
                var relative = ArchivePath(Path.GetRelativePath(sourceFolder, file));
                if (excluded.Contains(relative)) continue;
                // With archiveFolder "lib" and relative "a/b.txt", the entry is named
                // "lib/a/b.txt"; ArchivePath turns any backslash introduced by Path.Combine into a
                // forward slash.
                archive.CreateEntryFromFile(file, ArchivePath(Path.Combine(archiveFolder, relative)), Level(options));
            }

            return 0;
        });
        return Value.NothingValue;
    }

    /// <summary>
    /// Returns the receiver's open archive, or raises an IO-category error once Close has run.
    /// </summary>
    private static ZipArchive Writer(ReadOnlySpan<Value> args)
        => Writers.TryGetValue(args[0].AsObject, out var archive)
            ? archive
            : throw new RuntimeError("The ZipWriter is closed.", SourceLocation.None, ErrorCategory.IO);

    /// <summary>Archive paths use forward slashes and no leading slash.</summary>
    private static string ArchivePath(string path) => path.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// A missing or non-integral Compression option counts as 1; 0 maps to Fastest, 2 to
    /// SmallestSize, 3 to NoCompression, and 1 or any other number to Optimal.
    /// </summary>
    private static CompressionLevel Level(Value options)
        => (options.IsObject && options.AsObject.TryGetField("Compression", out var value) && value.IsIntegral ? value.AsIntegral : 1) switch
        {
            0 => CompressionLevel.Fastest,
            2 => CompressionLevel.SmallestSize,
            3 => CompressionLevel.NoCompression,
            _ => CompressionLevel.Optimal
        };

    /// <summary>
    /// Returns the fallback unless options is an object whose named field holds a Bool, so a
    /// wrongly typed field is silently ignored.
    /// </summary>
    private static bool BoolField(Value options, string name, bool fallback)
        => options.IsObject && options.AsObject.TryGetField(name, out var value) && value.IsBool ? value.AsBool : fallback;

    /// <summary>
    /// A FileSystemItem is recognised by its "$path" string field; any other value is a
    /// type-mismatch error that names the value's script type.
    /// </summary>
    private static string FilePath(Value item)
        => item.IsObject && item.AsObject.TryGetField("$path", out var path) && path.IsString
            ? path.AsString
            : throw new RuntimeError($"Expected a FileSystemItem, got {item.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// Registers a read-only ZipEntry property that reads the snapshot; an instance that
    /// Zip.Entries never filled raises an IO-category error.
    /// </summary>
    private static void EntryProperty(IExecutionNativeRegistry registry, string name, Func<EntryInfo, Value> read)
        => registry.RegisterNativeProperty("ZipEntry", name, (_, args) =>
            Entries.TryGetValue(args[0].AsObject, out var entry)
                ? read(entry)
                : throw new RuntimeError("ZipEntry was not listed by Zip.Entries.", SourceLocation.None, ErrorCategory.IO));

    /// <summary>
    /// Only IOException, UnauthorizedAccessException, InvalidDataException and ArgumentException
    /// are converted; any other exception passes through unchanged.
    /// </summary>
    private static T Io<T>(string path, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            throw IoError(path, exception.Message);
        }
    }

    /// <summary>
    /// The path is appended to the message: "Access denied" for "a.zip" becomes "Access denied
    /// (a.zip)".
    /// </summary>
    private static RuntimeError IoError(string path, string message)
        => new($"{message} ({path})", SourceLocation.None, ErrorCategory.IO);
}
