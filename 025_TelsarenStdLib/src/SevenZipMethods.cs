/*
 * Exposes 7z archive creation, extraction, listing, validation and incremental writing to Telsaren
 * scripts on top of SharpCompress. Register binds script-facing shared methods, SevenZipEntry
 * properties and SevenZipWriter instance methods to lambdas that unpack VM values into the private
 * option records and call the shared implementation below. Each writer instance's open FileStream,
 * SharpCompress writer and set of written paths live in a SevenZipWriterState held in a weak table
 * keyed by the script instance. The Constructor must run before any Add or Close call, because
 * every later method looks up that state. Work is run through WrapSevenZipIO, which turns file and
 * archive exceptions into script RuntimeErrors. Archive paths are stored with forward slashes and
 * checked before writing and before extracting.
 */
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;
using SharpCompress.Writers.SevenZip;
using Telsaren.VM;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

internal static class SevenZipMethods
{
    /// <summary>
    /// Integer codes that a script's SevenZipCompressionMethod value must hold;
    /// ResolveCompressionMethod maps 0 to LZMA and 1 to LZMA2 and rejects any other number.
    /// </summary>
    internal const long CompressionMethodLzma = 0;
    internal const long CompressionMethodLzma2 = 1;

    /// <summary>
    /// Keys are held weakly, so a writer instance that scripts no longer reference does not stay
    /// alive because of this table. Its state is reached only through GetWriterState or the
    /// finalizer registered in InitialiseWriter.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, SevenZipWriterState> WriterStates = [];

    /// <summary>
    /// Settings for the one-shot Create call; Default applies when the script passes no options
    /// object: LZMA2, compressed header, no base folder, no overwrite.
    /// </summary>
    private readonly record struct SevenZipCreateOptions(bool IncludeBaseFolder, bool Overwrite, CompressionType CompressionMethod, bool CompressHeader)
    {
        public static SevenZipCreateOptions Default { get; } = new(
            IncludeBaseFolder: false,
            Overwrite: false,
            CompressionMethod: CompressionType.LZMA2,
            CompressHeader: true);
    }

    /// <summary>
    /// An empty Password means no password; CreateReaderOptions turns it into null.
    /// </summary>
    private readonly record struct SevenZipExtractOptions(bool Overwrite, bool CreateDestinationFolder, string Password)
    {
        public static SevenZipExtractOptions Default { get; } = new(
            Overwrite: false,
            CreateDestinationFolder: true,
            Password: "");
    }

    private readonly record struct SevenZipReadOptions(string Password)
    {
        public static SevenZipReadOptions Default { get; } = new("");
    }

    private readonly record struct SevenZipWriterOptions(bool Overwrite, CompressionType CompressionMethod, bool CompressHeader)
    {
        public static SevenZipWriterOptions Default { get; } = new(
            Overwrite: false,
            CompressionMethod: CompressionType.LZMA2,
            CompressHeader: true);
    }

    /// <summary>
    /// Holds archive paths in normalised form (forward slashes, validated), compared ordinally
    /// against each candidate path in AddFolderContents. The shared Default set is only read
    /// through Contains.
    /// </summary>
    private readonly record struct SevenZipFolderOptions(HashSet<string> ExcludedPaths)
    {
        public static SevenZipFolderOptions Default { get; } = new(new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Per-writer bundle. Close disposes the SharpCompress writer before the stream it writes into,
    /// because that writer is built with LeaveStreamOpen and does not close the stream itself.
    /// </summary>
    private sealed class SevenZipWriterState
    {
        public SevenZipWriterState(FileStream stream, SevenZipWriter writer)
        {
            Stream = stream;
            Writer = writer;
            WrittenPaths = new HashSet<string>(StringComparer.Ordinal);
        }

        public FileStream Stream { get; }

        public SevenZipWriter Writer { get; }

        /// <summary>
        /// Every archive path successfully written so far, used to reject duplicates and to answer
        /// ContainsEntry.
        /// </summary>
        public HashSet<string> WrittenPaths { get; }

        public bool IsClosed { get; private set; }

        public void Close()
        {
            // Close is idempotent, so an explicit Close followed by the finalizer, or two script
            // Close calls, dispose only once.
            if (IsClosed)
            {
                return;
            }

            Exception? pendingException = null;

            try
            {
                // Disposing the writer is what finishes the archive, so errors here matter; they
                // are held so the stream is still disposed.
                Writer.Dispose();
            }
            catch (Exception ex)
            {
                pendingException = ex;
            }

            try
            {
                Stream.Dispose();
            }
            catch (Exception ex)
            {
                // Only the first failure is rethrown; a stream error after a writer error is
                // dropped.
                pendingException ??= ex;
            }

            // Marked closed even when disposal failed, so later Add calls report a closed writer
            // instead of writing into a half-disposed one.
            IsClosed = true;

            if (pendingException is not null)
            {
                throw pendingException;
            }
        }
    }

    /// <summary>
    /// Hidden field names on SevenZipEntry instances. "$path" is also the field
    /// GetFileSystemItemPath reads from FileSystemItem arguments, so an entry object passed where a
    /// path is expected is accepted.
    /// </summary>
    private const string EntryPathField = "$path";
    private const string EntryNameField = "$name";
    private const string EntryIsFolderField = "$isFolder";
    private const string EntryCompressedSizeField = "$compressedSize";
    private const string EntryUncompressedSizeField = "$uncompressedSize";
    private const string EntryModifiedAtField = "$modifiedAt";
    private const string EntryIsEncryptedField = "$isEncrypted";
    private const string EntryIsSolidField = "$isSolid";

    /// <summary>
    /// Adapts the concrete VM to the registry interface so both entry points share one registration
    /// path.
    /// </summary>
    public static void Register(VM.VM vm)
    {
        Register((IExecutionNativeRegistry)new VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry vm)
    {
        // ------------------------------------------------------------
        // SevenZip shared methods
        // ------------------------------------------------------------

        RegisterSevenZipModule(vm);
        // Module functions are registered first, then entry properties, then writer methods; the
        // three groups do not depend on one another.
        RegisterSevenZipEntry(vm);
        RegisterSevenZipWriter(vm);
    }

    /// <summary>
    /// Each shared method is registered once per arity; the shorter overload uses the record's
    /// Default and the longer reads an options object from the last argument.
    /// </summary>
    private static void RegisterSevenZipModule(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeSharedMethod(
            "SevenZip",
            "Create",
            2,
            (_, args) =>
            {
                CreateArchive(
                    GetFileSystemItemPath(args[0], "sourceFolder"),
                    GetFileSystemItemPath(args[1], "destinationFile"),
                    SevenZipCreateOptions.Default);

                return Value.NothingValue;
            });

        vm.RegisterNativeSharedMethod(
            "SevenZip",
            "Create",
            3,
            (_, args) =>
            {
                CreateArchive(
                    GetFileSystemItemPath(args[0], "sourceFolder"),
                    GetFileSystemItemPath(args[1], "destinationFile"),
                    GetCreateOptions(args[2]));

                return Value.NothingValue;
            });

        vm.RegisterNativeSharedMethod(
            "SevenZip",
            "Extract",
            2,
            (_, args) =>
            {
                ExtractArchive(
                    GetFileSystemItemPath(args[0], "archiveFile"),
                    GetFileSystemItemPath(args[1], "destinationFolder"),
                    SevenZipExtractOptions.Default);

                return Value.NothingValue;
            });

        vm.RegisterNativeSharedMethod(
            "SevenZip",
            "Extract",
            3,
            (_, args) =>
            {
                ExtractArchive(
                    GetFileSystemItemPath(args[0], "archiveFile"),
                    GetFileSystemItemPath(args[1], "destinationFolder"),
                    GetExtractOptions(args[2]));

                return Value.NothingValue;
            });

        vm.RegisterNativeSharedMethod(
            "SevenZip",
            "Entries",
            1,
            (vm, args) =>
            {
                // Receives the running execution because building the result array and entry
                // instances needs it.
                return GetEntries(
                    vm,
                    GetFileSystemItemPath(args[0], "archiveFile"),
                    SevenZipReadOptions.Default);
            });

        vm.RegisterNativeSharedMethod(
            "SevenZip",
            "Entries",
            2,
            (vm, args) =>
            {
                return GetEntries(
                    vm,
                    GetFileSystemItemPath(args[0], "archiveFile"),
                    GetReadOptions(args[1]));
            });

        vm.RegisterNativeSharedMethod(
            "SevenZip",
            "IsValid",
            1,
            (_, args) =>
            {
                // IsValid never throws for missing or damaged archives; IsValidArchive maps such
                // cases to False.
                return Value.Bool(IsValidArchive(
                    GetFileSystemItemPath(args[0], "archiveFile"),
                    SevenZipReadOptions.Default));
            });

        vm.RegisterNativeSharedMethod(
            "SevenZip",
            "IsValid",
            2,
            (_, args) =>
            {
                return Value.Bool(IsValidArchive(
                    GetFileSystemItemPath(args[0], "archiveFile"),
                    GetReadOptions(args[1])));
            });
    }

    /// <summary>
    /// Properties are read-only views over fields that CreateEntryInstance set; args[0] is the
    /// entry instance itself.
    /// </summary>
    private static void RegisterSevenZipEntry(IExecutionNativeRegistry vm)
    {
        // ------------------------------------------------------------
        // SevenZipEntry native property methods
        // ------------------------------------------------------------

        vm.RegisterNativeProperty(
            "SevenZipEntry",
            "Path",
            (_, args) => Value.Str(((TelsarenInstance)args[0].AsObject).GetField(EntryPathField).AsString));

        vm.RegisterNativeProperty(
            "SevenZipEntry",
            "Name",
            (_, args) => Value.Str(((TelsarenInstance)args[0].AsObject).GetField(EntryNameField).AsString));

        vm.RegisterNativeProperty(
            "SevenZipEntry",
            "IsFolder",
            (_, args) => Value.Bool(((TelsarenInstance)args[0].AsObject).GetField(EntryIsFolderField).AsBool));

        vm.RegisterNativeProperty(
            "SevenZipEntry",
            "CompressedSize",
            (_, args) => Value.Int(((TelsarenInstance)args[0].AsObject).GetField(EntryCompressedSizeField).AsInt));

        vm.RegisterNativeProperty(
            "SevenZipEntry",
            "UncompressedSize",
            (_, args) => Value.Int(((TelsarenInstance)args[0].AsObject).GetField(EntryUncompressedSizeField).AsInt));

        // Returned as stored, so an archive entry without a time yields Value.DateTimeDefault
        // rather than Nothing.
        vm.RegisterNativeProperty(
            "SevenZipEntry",
            "ModifiedAt",
            (_, args) => ((TelsarenInstance)args[0].AsObject).GetField(EntryModifiedAtField));

        vm.RegisterNativeProperty(
            "SevenZipEntry",
            "IsEncrypted",
            (_, args) => Value.Bool(((TelsarenInstance)args[0].AsObject).GetField(EntryIsEncryptedField).AsBool));

        vm.RegisterNativeProperty(
            "SevenZipEntry",
            "IsSolid",
            (_, args) => Value.Bool(((TelsarenInstance)args[0].AsObject).GetField(EntryIsSolidField).AsBool));
    }

    /// <summary>
    /// For instance methods args[0] is the receiving SevenZipWriter and the registered arity counts
    /// only the script arguments, so the first script argument is args[1].
    /// </summary>
    private static void RegisterSevenZipWriter(IExecutionNativeRegistry vm)
    {
        // ------------------------------------------------------------
        // SevenZipWriter native instance methods
        // ------------------------------------------------------------

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "Constructor",
            1,
            (vm, args) =>
            {
                // Uses the instance itself as the key for the new writer state, which every later
                // method on it looks up.
                InitialiseWriter(
                    vm,
                    (TelsarenInstance)args[0].AsObject,
                    GetFileSystemItemPath(args[1], "destinationFile"),
                    SevenZipWriterOptions.Default);

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "Constructor",
            2,
            (vm, args) =>
            {
                InitialiseWriter(
                    vm,
                    (TelsarenInstance)args[0].AsObject,
                    GetFileSystemItemPath(args[1], "destinationFile"),
                    GetWriterOptions(args[2]));

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "AddFile",
            1,
            (_, args) =>
            {
                // The archive path is just the file name, so "/home/u/report.txt" is stored as
                // "report.txt" at the archive root.
                AddFile(
                    GetWriterState((TelsarenInstance)args[0].AsObject),
                    GetFileSystemItemPath(args[1], "sourceFile"),
                    Path.GetFileName(GetFileSystemItemPath(args[1], "sourceFile")));

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "AddFile",
            2,
            (_, args) =>
            {
                AddFile(
                    GetWriterState((TelsarenInstance)args[0].AsObject),
                    GetFileSystemItemPath(args[1], "sourceFile"),
                    args[2].AsString);

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "AddBytes",
            2,
            (_, args) =>
            {
                // The MemoryBlock's bytes are written as a standalone entry with the current time
                // as its timestamp.
                AddBytes(
                    GetWriterState((TelsarenInstance)args[0].AsObject),
                    args[1].AsString,
                    MemoryBlockMethods.GetBytes(args[2]));

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "AddText",
            2,
            (_, args) =>
            {
                // Text is encoded as UTF-8; Encoding.GetBytes emits no byte-order mark.
                AddBytes(
                    GetWriterState((TelsarenInstance)args[0].AsObject),
                    args[1].AsString,
                    Encoding.UTF8.GetBytes(args[2].AsString));

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "AddText",
            3,
            (_, args) =>
            {
                // Encodes args[2] exactly as the two-argument overload does; args[3] is not read.
                AddBytes(
                    GetWriterState((TelsarenInstance)args[0].AsObject),
                    args[1].AsString,
                    Encoding.UTF8.GetBytes(args[2].AsString));

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "AddFolderContents",
            1,
            (_, args) =>
            {
                // An empty archive folder path places the folder's files at the archive root.
                AddFolderContents(
                    GetWriterState((TelsarenInstance)args[0].AsObject),
                    GetFileSystemItemPath(args[1], "sourceFolder"),
                    "",
                    SevenZipFolderOptions.Default);

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "AddFolderContents",
            2,
            (_, args) =>
            {
                AddFolderContents(
                    GetWriterState((TelsarenInstance)args[0].AsObject),
                    GetFileSystemItemPath(args[1], "sourceFolder"),
                    args[2].AsString,
                    SevenZipFolderOptions.Default);

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "AddFolderContents",
            3,
            (_, args) =>
            {
                AddFolderContents(
                    GetWriterState((TelsarenInstance)args[0].AsObject),
                    GetFileSystemItemPath(args[1], "sourceFolder"),
                    args[2].AsString,
                    GetFolderOptions(args[3]));

                return Value.NothingValue;
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "ContainsEntry",
            1,
            (vm, args) =>
            {
                // State and argument are read outside the wrapper, so an uninitialised writer
                // surfaces as the RuntimeError from GetWriterState.
                var state = GetWriterState((TelsarenInstance)args[0].AsObject);
                var archivePathArgument = args[1].AsString;

                return WrapSevenZipIO(() =>
                {
                    EnsureWriterOpen(state);

                    // Normalising first makes "dir\a.txt" match a stored "dir/a.txt"; a path that
                    // fails validation, such as "../x", raises an error instead of returning
                    // False.
                    var archivePath = NormaliseArchivePathForWrite(archivePathArgument, "archivePath");
                    return Value.Bool(state.WrittenPaths.Contains(archivePath));
                });
            });

        vm.RegisterNativeMethod(
            "SevenZipWriter",
            "Close",
            0,
            (vm, args) =>
            {
                // Closing is what writes out the finished archive; after it, Add and ContainsEntry
                // calls fail in EnsureWriterOpen.
                CloseWriter(
                    GetWriterState((TelsarenInstance)args[0].AsObject));

                return Value.NothingValue;
            });
    }

    // ------------------------------------------------------------
    // Shared implementation
    // ------------------------------------------------------------

    private static void CreateArchive(
        string sourceFolder,
        string destinationFile,
        SevenZipCreateOptions options)
    {
        // Builds a temporary SevenZipWriterState so the folder walk, duplicate check and close
        // logic are the same ones the script-level writer uses.
        WrapSevenZipIO(() =>
        {
            if (!Directory.Exists(sourceFolder))
            {
                throw new IOException($"Source folder not found: {sourceFolder}");
            }

            // A destination that names an existing directory is rejected before any existing-file
            // handling.
            if (Directory.Exists(destinationFile))
            {
                throw new IOException($"Destination is a folder: {destinationFile}");
            }

            if (File.Exists(destinationFile))
            {
                if (!options.Overwrite)
                {
                    throw new IOException($"Destination archive already exists: {destinationFile}");
                }
                // The old archive is deleted first so the following CreateNew open succeeds; if
                // that open fails, the previous archive is already gone.
                File.Delete(destinationFile);
            }

            using var stream = new FileStream(destinationFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            // The using declarations cover paths where an exception is thrown before state.Close
            // runs.
            using var writer = new SevenZipWriter(stream, CreateSharpWriterOptions(options.CompressionMethod, options.CompressHeader));
            var state = new SevenZipWriterState(stream, writer);
            // With IncludeBaseFolder, files from "/data/photos" are stored under "photos/...";
            // otherwise they sit at the archive root.
            var baseFolderPath = options.IncludeBaseFolder ? GetBaseFolderArchivePath(sourceFolder) : "";
            AddFolderContents(state, sourceFolder, baseFolderPath, SevenZipFolderOptions.Default);
            // Closing inside the wrapper finishes the archive here, so a failure while writing it
            // out becomes a RuntimeError.
            state.Close();
            return Value.NothingValue;
        });
    }

    private static Value GetEntries(
        ITelsarenExecution vm,
        string archiveFile,
        SevenZipReadOptions options)
    {
        return WrapSevenZipIO(() =>
        {
            // The archive stays open while the array is filled because the entry objects are read
            // from it lazily.
            using var archive = SevenZipArchive.OpenArchive(archiveFile, CreateReaderOptions(options.Password));
            using var array = new NativeArrayBuilder(vm);

            // Entries come back in the order the archive lists them, folders included.
            foreach (var entry in archive.Entries)
            {
                array.Add(CreateEntryInstance(vm, entry));
            }

            return array.Build();
        });
    }

    /// <summary>
    /// Returns False for a missing file, an incomplete archive, any entry that extraction would
    /// refuse, or any failure that IsSevenZipIOException recognises; other exception types still
    /// propagate.
    /// </summary>
    private static bool IsValidArchive(string archiveFile, SevenZipReadOptions options)
    {
        try
        {
            if (!File.Exists(archiveFile))
            {
                return false;
            }

            using var archive = SevenZipArchive.OpenArchive(archiveFile, CreateReaderOptions(options.Password));

            if (!archive.IsComplete)
            {
                return false;
            }
            foreach (var entry in archive.Entries)
            {
                // Runs the same checks as ExtractArchive so an archive reported valid is not later
                // rejected on those grounds.
                ValidateEntrySupportedForExtraction(entry);

                // Encrypted file entries are fully decoded into Stream.Null so the supplied
                // password is actually used; a failure raised as a recognised exception type makes
                // the archive invalid.
                if (!entry.IsDirectory && entry.IsEncrypted)
                {
                    using var entryStream = entry.OpenEntryStream();
                    entryStream.CopyTo(Stream.Null);
                }
            }

            return true;
        }
        catch (Exception ex) when (IsSevenZipIOException(ex))
        {
            return false;
        }
    }

    private static void ExtractArchive(
        string archiveFile,
        string destinationFolder,
        SevenZipExtractOptions options)
    {
        WrapSevenZipIO(() =>
        {
            if (!File.Exists(archiveFile))
            {
                throw new IOException($"Archive file not found: {archiveFile}");
            }

            // Resolved to a full path so the containment check below compares two absolute paths.
            var destinationFullPath = Path.GetFullPath(destinationFolder);

            if (File.Exists(destinationFullPath))
            {
                throw new IOException($"Destination is a file: {destinationFullPath}");
            }

            if (!Directory.Exists(destinationFullPath))
            {
                if (options.CreateDestinationFolder)
                {
                    Directory.CreateDirectory(destinationFullPath);
                }
                else
                {
                    throw new IOException($"Destination folder not found: {destinationFullPath}");
                }
            }

            // With the separator appended, a destination of "/tmp/out" does not count
            // "/tmp/outside/x" as inside, because that path does not start with "/tmp/out/".
            var destinationWithSeparator = EnsureTrailingSeparator(destinationFullPath);

            using var archive = SevenZipArchive.OpenArchive(archiveFile, CreateReaderOptions(options.Password));

            // Checked before any entry is written, so an incomplete archive leaves the destination
            // untouched apart from a newly created destination folder.
            if (!archive.IsComplete)
            {
                throw new IOException("Archive is incomplete.");
            }

            // Entries are written as they are visited; if a later entry fails, files already
            // extracted stay on disk.
            foreach (var entry in archive.Entries)
            {
                ValidateEntrySupportedForExtraction(entry);

                var entryPath = NormaliseEntryPath(entry.Key ?? "");
                // Entries whose key is missing or empty produce nothing.
                if (entryPath.Length == 0) continue;

                ValidateArchivePathForExtraction(entryPath, entry.Key ?? "");
                // Example: destination "/tmp/out" and entry "a/b.txt" resolve to
                // "/tmp/out/a/b.txt", which passes the check below.
                var destinationPath = Path.GetFullPath(
                    Path.Combine(destinationFullPath, ToPlatformPath(entryPath))
                );
                // A second guard after the segment checks; it runs on the fully resolved path.
                if (!IsPathWithinDirectory(destinationPath, destinationFullPath, destinationWithSeparator))
                {
                    throw new IOException($"Archive entry would extract outside the destination folder: {entry.Key}");
                }

                if (entry.IsDirectory)
                {
                    Directory.CreateDirectory(destinationPath);
                    TrySetLastWriteTime(destinationPath, entry.LastModifiedTime);
                    continue;
                }

                // For a file entry the parent is the destination folder or one below it, so it is
                // created on demand.
                var parent = Path.GetDirectoryName(destinationPath);
                if (string.IsNullOrEmpty(parent))
                {
                    throw new IOException($"Archive entry has no destination folder: {entry.Key}");
                }

                Directory.CreateDirectory(parent);

                using var entryStream = entry.OpenEntryStream();
                // Without Overwrite, CreateNew fails on an existing file and the extraction stops
                // with an error; with it, the file is truncated and replaced.
                using var outputStream = new FileStream(destinationPath, options.Overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None);
                entryStream.CopyTo(outputStream);

                // Set after the output stream is disposed at the end of this iteration, so the
                // timestamp is not overwritten by the write.
                TrySetLastWriteTime(destinationPath, entry.LastModifiedTime);
            }
            return Value.NothingValue;
        });
    }

    private static Value CreateEntryInstance(ITelsarenExecution vm, IArchiveEntry entry)
    {
        // 7zip reading handles paths by the format separator, so we need to normalise them before parsing into our entries.
        var normalisedPath = NormaliseEntryPath(entry.Key ?? "");

        Value modifiedAt;
        if (entry.LastModifiedTime is { } lastModified)
        {
            modifiedAt = Value.DateTime(lastModified);
        }
        else
        {
            modifiedAt = Value.DateTimeDefault;
        }

        // The SevenZipEntry instance is created by class name through the VM and filled through
        // hidden fields only the native properties read.
        var obj = vm.CreateNativeInstance("SevenZipEntry").AsObject;
        obj.SetField(EntryPathField, Value.Str(normalisedPath));
        obj.SetField(EntryNameField, Value.Str(GetEntryName(normalisedPath)));
        obj.SetField(EntryIsFolderField, Value.Bool(entry.IsDirectory));
        // Negative sizes from the library are clamped, so -1 is reported as 0.
        obj.SetField(EntryCompressedSizeField, Value.Int(Math.Max(0L, entry.CompressedSize)));
        obj.SetField(EntryUncompressedSizeField, Value.Int(Math.Max(0L, entry.Size)));
        obj.SetField(EntryModifiedAtField, modifiedAt);
        obj.SetField(EntryIsEncryptedField, Value.Bool(entry.IsEncrypted));
        obj.SetField(EntryIsSolidField, Value.Bool(entry.IsSolid));

        return Value.Obj(obj);
    }

    private static void  InitialiseWriter(
        ITelsarenExecution vm,
        TelsarenInstance instance,
        string destinationFile,
        SevenZipWriterOptions options
    )
    {
        WrapSevenZipIO(() =>
        {
            if (Directory.Exists(destinationFile))
            {
                throw new IOException($"Destination is a folder: {destinationFile}");
            }

            // Checked up front so the error names the archive; CreateNew below would also fail on
            // an existing file.
            if (File.Exists(destinationFile) && !options.Overwrite)
            {
                throw new IOException($"Destination archive already exists: {destinationFile}");
            }

            // Overwrite truncates any existing file via FileMode.Create.
            var fileMode = options.Overwrite ? FileMode.Create : FileMode.CreateNew;

            FileStream stream;
            try
            {
                stream = new FileStream(
                    destinationFile,
                    fileMode,
                    FileAccess.ReadWrite,
                    FileShare.None
                );
            }
            catch
            {
                // Drops any state earlier mapped to this instance, so a failed constructor leaves
                // GetWriterState reporting the writer as uninitialised.
                WriterStates.Remove(instance);
                throw;
            }

            try
            {
                var writer = new SevenZipWriter(
                    stream,
                    CreateSharpWriterOptions(
                        options.CompressionMethod,
                        options.CompressHeader
                    )
                );

                var state = new SevenZipWriterState(stream, writer);
                // AddOrUpdate replaces any state already mapped to this instance.
                WriterStates.AddOrUpdate(instance, state);

                // The finalizer looks up the current state for the instance at run time and closes
                // it; Close being idempotent makes it harmless after an explicit Close.
                vm.RegisterNativeFinalizer(instance, (_, finalizerInstance) =>
                {
                    if (WriterStates.TryGetValue(finalizerInstance, out var finalizerState))
                    {
                        finalizerState.Close();
                    }
                });
            }
            catch
            {
                // Only the stream exists if the writer constructor failed, so it is disposed
                // directly here.
                stream.Dispose();
                WriterStates.Remove(instance);
                throw;
            }
            return Value.NothingValue;
        });
    }

    private static void AddFile(
        SevenZipWriterState state,
        string sourceFile,
        string archivePath
    )
    {
        WrapSevenZipIO(() =>
        {
            EnsureWriterOpen(state);

            // A directory path is rejected with its own message before the generic not-found
            // check.
            if (Directory.Exists(sourceFile))
            {
                throw new IOException($"Source file is a folder: {sourceFile}");
            }

            if (!File.Exists(sourceFile))
            {
                throw new IOException($"Source file not found: {sourceFile}");
            }
            // The archive path is validated after the source checks, so a missing source is
            // reported before a bad archive path.
            AddFileEntry(
                state,
                sourceFile,
                NormaliseArchivePathForWrite(archivePath, "archivePath")
            );

            return Value.NothingValue;
        });
    }

    private static void AddBytes(
        SevenZipWriterState state,
        string archivePath,
        byte[] bytes
    )
    {
        WrapSevenZipIO(() =>
        {
            EnsureWriterOpen(state);

            AddByteEntry(
                state,
                NormaliseArchivePathForWrite(archivePath, "archivePath"),
                bytes
            );
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// Walks every file under sourceFolder recursively and adds each under archiveFolderPath;
    /// directories themselves get no entries, so empty folders are not stored.
    /// </summary>
    private static void AddFolderContents(
        SevenZipWriterState state,
        string sourceFolder,
        string archiveFolderPath,
        SevenZipFolderOptions options
    )
    {

        WrapSevenZipIO(() =>
        {
            EnsureWriterOpen(state);

            if (File.Exists(sourceFolder))
            {
                throw new IOException($"Source folder is a file: {sourceFolder}");
            }

            if (!Directory.Exists(sourceFolder))
            {
                throw new IOException($"Source folder not found: {sourceFolder}");
            }

            // Trailing slashes are trimmed here, so "docs/" and "docs" give the same prefix, and
            // an empty prefix is allowed.
            var normalisedArchiveFolderPath = NormaliseArchiveFolderPathForWrite(
                archiveFolderPath,
                "archiveFolderPath"
            );

            // Sorted ordinally on the slash-normalised relative path so entry order is the same on
            // every platform; "B.txt" comes before "a.txt" because uppercase letters sort first.
            foreach (var file in Directory
                         .EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories)
                         .OrderBy(path => NormaliseEntryPath(Path.GetRelativePath(sourceFolder, path)), StringComparer.Ordinal))
            {
                var relativePath = NormaliseEntryPath(Path.GetRelativePath(sourceFolder, file));
                // Example: prefix "docs" and file "img\x.png" give "docs/img/x.png"; validation
                // rejects names that would form unsafe segments.
                var archivePath = NormaliseArchivePathForWrite(CombineArchivePaths(normalisedArchiveFolderPath, relativePath), "archivePath");
                // Exclusions match the full archive path including the prefix, so excluding
                // "img/x.png" has no effect when the prefix is "docs".
                if (options.ExcludedPaths.Contains(archivePath)) continue;
                // A path already written, for example by an earlier AddFile, makes this call throw
                // after the files before it were added.
                AddFileEntry(state, file, archivePath);
            }
            return Value.NothingValue;
        });
    }

    private static void AddFileEntry(
        SevenZipWriterState state,
        string sourceFile,
        string archivePath
    )
    {
        // Checked before the source is opened so a duplicate fails without reading anything.
        EnsureEntryNotWritten(state, archivePath);

        using var sourceStream = new FileStream(
            sourceFile,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read
        );

        // The entry time is the source file's local last-write time.
        state.Writer.Write(archivePath, sourceStream, File.GetLastWriteTime(sourceFile));
        // Recorded only after Write returns, so a failed write does not block a retry with the
        // same path.
        state.WrittenPaths.Add(archivePath);
    }

    private static void AddByteEntry(
        SevenZipWriterState state,
        string archivePath,
        byte[] bytes
    )
    {
        EnsureEntryNotWritten(state, archivePath);

        // The read-only MemoryStream wraps the caller's array without copying it.
        using var sourceStream = new MemoryStream(bytes, writable: false);

        state.Writer.Write(archivePath, sourceStream, DateTime.Now);
        state.WrittenPaths.Add(archivePath);
    }

    private static void EnsureEntryNotWritten(
        SevenZipWriterState state,
        string archivePath
    )
    {
        // Comparison is ordinal, so "A.txt" and "a.txt" count as different entries.
        if (state.WrittenPaths.Contains(archivePath))
        {
            throw new IOException($"Archive entry already exists: {archivePath}");
        }
    }

    private static void CloseWriter(SevenZipWriterState state)
    {
        WrapSevenZipIO(() =>
        {
            state.Close();
            return Value.NothingValue;
        });
    }
    /// <summary>
    /// Accepts any object carrying a string "$path" field, not only FileSystemItem instances;
    /// anything else is an InvalidArgument error naming the parameter.
    /// </summary>
    private static string GetFileSystemItemPath(Value value, string parameterName)
    {
        if (value.IsObject &&
            value.AsObject is { } instance &&
            instance.TryGetField(EntryPathField, out var itemPath) &&
            itemPath.IsString)
        {
            return itemPath.AsString;
        }

        throw new RuntimeError(
            $"SevenZip requires {parameterName} to be a FileSystemItem.",
            SourceLocation.None,
            ErrorCategory.InvalidArgument
        );
    }

    /// <summary>
    /// Every field is required; a missing or wrongly typed field throws rather than falling back to
    /// Default.
    /// </summary>
    private static SevenZipCreateOptions GetCreateOptions(Value value)
    {
        var instance = RequireInstance(value, "SevenZipCreateOptions", "options");

        return new SevenZipCreateOptions(
            GetBooleanField(instance, "IncludeBaseFolder"),
            GetBooleanField(instance, "Overwrite"),
            ResolveCompressionMethod(GetIntegerField(instance, "CompressionMethod", "SevenZipCompressionMethod")),
            GetBooleanField(instance, "CompressHeader"));
    }

    private static SevenZipExtractOptions GetExtractOptions(Value value)
    {
        var instance = RequireInstance(value, "SevenZipExtractOptions", "options");

        return new SevenZipExtractOptions(
            GetBooleanField(instance, "Overwrite"),
            GetBooleanField(instance, "CreateDestinationFolder"),
            GetStringField(instance, "Password"));
    }

    private static SevenZipReadOptions GetReadOptions(Value value)
    {
        var instance = RequireInstance(value, "SevenZipReadOptions", "options");

        return new SevenZipReadOptions(
            GetStringField(instance, "Password"));
    }

    private static SevenZipWriterOptions GetWriterOptions(Value value)
    {
        var instance = RequireInstance(value, "SevenZipWriterOptions", "options");

        return new SevenZipWriterOptions(
            GetBooleanField(instance, "Overwrite"),
            ResolveCompressionMethod(GetIntegerField(instance, "CompressionMethod","SevenZipCompressionMethod")),
            GetBooleanField(instance, "CompressHeader"));
    }

    private static SevenZipFolderOptions GetFolderOptions(Value value)
    {
        var instance = RequireInstance(value, "SevenZipFolderOptions", "options");

        return new SevenZipFolderOptions(GetExcludedPaths(instance));
    }

    /// <summary>
    /// A missing or Nothing ExcludedPaths field means no exclusions; each entry is normalised, so
    /// "docs\a.txt" excludes "docs/a.txt", and an invalid entry such as "" or "../x" raises an
    /// error.
    /// </summary>
    private static HashSet<string> GetExcludedPaths(TelsarenInstance instance)
    {
        if (!instance.TryGetField("ExcludedPaths", out var excludedPathsValue) ||
            excludedPathsValue.IsNothing)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        if (!excludedPathsValue.IsArray)
        {
            throw new RuntimeError(
                "SevenZipFolderOptions.ExcludedPaths must be an Array(Of String) or Nothing.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument
            );
        }

        var values = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in excludedPathsValue.AsArray)
        {
            if (!item.IsString)
            {
                throw new RuntimeError(
                    "SevenZipFolderOptions.ExcludedPaths must contain only String values.",
                    SourceLocation.None,
                    ErrorCategory.InvalidArgument
                );
            }
            values.Add(NormaliseArchivePathForWrite(item.AsString, "ExcludedPaths"));
        }

        return values;
    }

    /// <summary>
    /// Fails for instances whose Constructor never ran or whose constructor failed and removed its
    /// state.
    /// </summary>
    private static SevenZipWriterState GetWriterState(TelsarenInstance instance)
    {
        if (!WriterStates.TryGetValue(instance, out var state))
        {
            throw new RuntimeError(
                "SevenZipWriter has not been initialised.",
                SourceLocation.None
            );
        }

        return state;
    }

    /// <summary>
    /// Class names are compared case-insensitively, and only the instance's own class name is
    /// checked.
    /// </summary>
    private static TelsarenInstance RequireInstance(Value value, string className, string parameterName)
    {
        if (value.IsObject &&
            value.AsObject is { } instance &&
            string.Equals(instance.Class.Name, className, StringComparison.OrdinalIgnoreCase))
        {
            return instance;
        }

        throw new RuntimeError(
            $"SevenZip requires {parameterName} to be a {className}.",
            SourceLocation.None,
            ErrorCategory.InvalidArgument
        );
    }

    private static bool GetBooleanField(TelsarenInstance instance, string fieldName)
    {
        if (!instance.TryGetField(fieldName, out var value) || !value.IsBool)
        {
            throw new RuntimeError(
                $"{instance.Class.Name}.{fieldName} must be a Boolean.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument
            );
        }

        return value.AsBool;
    }

    private static string GetStringField(TelsarenInstance instance, string fieldName)
    {
        if (!instance.TryGetField(fieldName, out var value) || !value.IsString)
        {
            throw new RuntimeError(
                $"{instance.Class.Name}.{fieldName} must be a String.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument
            );
        }

        return value.AsString;
    }

    /// <summary>
    /// Only integer values pass; the expected type name appears in the error so scripts see the
    /// enum name rather than Integer.
    /// </summary>
    private static long GetIntegerField(TelsarenInstance instance, string fieldName, string expectedTypeName)
    {
        if (!instance.TryGetField(fieldName, out var value) || !value.IsInt)
        {
            throw new RuntimeError(
                $"{instance.Class.Name}.{fieldName} must be a {expectedTypeName} value.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument
            );
        }

        return value.AsInt;
    }

    private static CompressionType ResolveCompressionMethod(long value)
    {
        // Example: 1 yields LZMA2, while 2 raises an InvalidArgument error listing the accepted
        // values.
        return value switch
        {
            CompressionMethodLzma => CompressionType.LZMA,
            CompressionMethodLzma2 => CompressionType.LZMA2,

            _ => throw new RuntimeError(
                $"Invalid SevenZipCompressionMethod value: {value}. Use SevenZipCompressionMethod.LZMA or LZMA2.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument
            )
        };
    }

    private static ReaderOptions CreateReaderOptions(string password)
    {
        return new ReaderOptions
        {
            Password = string.IsNullOrEmpty(password) ? null : password,
            ExtensionHint = "7z",
        };
    }

    private static SharpCompress.Writers.SevenZip.SevenZipWriterOptions CreateSharpWriterOptions(
        CompressionType compressionMethod,
        bool compressHeader)
    {
        return new SharpCompress.Writers.SevenZip.SevenZipWriterOptions(compressionMethod)
        {
            CompressHeader = compressHeader,
            LeaveStreamOpen = true,
        };
    }

    /// <summary>
    /// Rejects entries that extraction cannot reproduce as plain files or folders: incomplete,
    /// split across volumes, symbolic links and 7z anti-items.
    /// </summary>
    private static void ValidateEntrySupportedForExtraction(IArchiveEntry entry)
    {
        if (!entry.IsComplete)
        {
            throw new IOException($"Archive entry is incomplete: {entry.Key}");
        }

        if (entry.IsSplitAfter)
        {
            throw new IOException($"Archive entry is split across volumes: {entry.Key}");
        }

        if (!string.IsNullOrEmpty(entry.LinkTarget))
        {
            throw new IOException($"Archive entry is a symbolic link: {entry.Key}");
        }

        if (entry is SevenZipArchiveEntry sevenZipEntry && sevenZipEntry.IsAnti)
        {
            throw new IOException($"Archive entry is an anti-item: {entry.Key}");
        }
    }

    /// <summary>
    /// Expects a slash-normalised path; rejects absolute or drive-qualified paths and empty, "." or
    /// ".." segments, so "a//b" and "a/../b" both fail.
    /// </summary>
    private static void ValidateArchivePathForExtraction(string entryPath, string originalPath)
    {
        if (IsRootedArchivePath(entryPath))
        {
            throw new IOException($"Archive entry has an unsafe absolute path: {originalPath}");
        }

        // Trailing slashes are trimmed first so a folder entry such as "docs/" does not produce an
        // empty last segment.
        foreach (var segment in entryPath.TrimEnd('/').Split('/'))
        {
            if (segment.Length == 0)
            {
                throw new IOException($"Archive entry contains an empty path segment: {originalPath}");
            }

            if (segment is "." or "..")
            {
                throw new IOException($"Archive entry contains an unsafe path segment: {originalPath}");
            }
        }
    }

    private static string NormaliseEntryPath(string entryPath)
    {
        // Only backslashes change; no other part of the path is altered.
        return entryPath.Replace('\\', '/');
    }

    private static string NormaliseArchivePathForWrite(string archivePath, string parameterName)
    {
        return NormaliseArchivePathForWrite(
            archivePath,
            parameterName,
            allowEmpty: false,
            allowTrailingSlash: false);
    }

    private static string NormaliseArchiveFolderPathForWrite(string archivePath, string parameterName)
    {
        return NormaliseArchivePathForWrite(
            archivePath,
            parameterName,
            allowEmpty: true,
            allowTrailingSlash: true);
    }

    /// <summary>
    /// Steps run in a fixed order: convert backslashes, reject a leading slash, optionally trim
    /// trailing slashes, handle empty, reject a drive letter, reject a trailing slash for files,
    /// then check segments. Because the leading-slash check comes first, "/" is rejected even when
    /// empty folder paths are allowed.
    /// </summary>
    private static string NormaliseArchivePathForWrite(
        string archivePath,
        string parameterName,
        bool allowEmpty,
        bool allowTrailingSlash)
    {
        var normalised = NormaliseEntryPath(archivePath);

        if (normalised.StartsWith('/'))
        {
            throw new RuntimeError(
                $"{parameterName} must be a relative archive path: {archivePath}",
                SourceLocation.None,
                ErrorCategory.General
            );
        }

        if (allowTrailingSlash)
        {
            normalised = normalised.TrimEnd('/');
        }

        // For folder paths "///" is rejected by the leading-slash check, while "" stays empty and
        // means the archive root.
        if (normalised.Length == 0)
        {
            if (allowEmpty)
            {
                return "";
            }

            throw new RuntimeError(
                $"{parameterName} must not be empty.",
                SourceLocation.None,
                ErrorCategory.General
            );
        }

        // Any character followed by a colon at index 1 counts, so "C:x" is rejected.
        if (normalised.Length >= 2 && normalised[1] == ':')
        {
            throw new RuntimeError(
                $"{parameterName} must not be drive-qualified: {archivePath}",
                SourceLocation.None,
                ErrorCategory.General
            );
        }

        // Gives file paths such as "docs/" a clearer message than the empty-segment error below
        // would.
        if (!allowTrailingSlash && normalised.EndsWith('/'))
        {
            throw new RuntimeError(
                $"{parameterName} must be a file entry path, not a folder path: {archivePath}",
                SourceLocation.None,
                ErrorCategory.General
            );
        }

        foreach (var segment in normalised.Split('/'))
        {
            if (segment.Length == 0)
            {
                throw new RuntimeError(
                    $"{parameterName} contains an empty path segment: {archivePath}",
                    SourceLocation.None,
                    ErrorCategory.General
                );
            }

            if (segment is "." or "..")
            {
                throw new RuntimeError(
                    $"{parameterName} contains an unsafe path segment: {archivePath}",
                    SourceLocation.None,
                    ErrorCategory.General
                );
            }
        }

        return normalised;
    }

    /// <summary>
    /// Example: "/data/photos/" becomes "/data/photos" and then "photos"; a root folder has no name
    /// and gives "", meaning no prefix.
    /// </summary>
    private static string GetBaseFolderArchivePath(string sourceFolder)
    {
        var folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceFolder)));
        if (!string.IsNullOrEmpty(folderName))
        {
            return NormaliseArchivePathForWrite(folderName, "sourceFolder");
        }

        return "";

    }

    private static string CombineArchivePaths(string folderPath, string relativePath)
    {
        // An empty prefix returns the relative path unchanged, avoiding a leading slash.
        if (folderPath.Length == 0) return relativePath;
        return $"{folderPath}/{relativePath}";
    }

    private static string ToPlatformPath(string entryPath)
    {
        return entryPath.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Returns the last path segment, ignoring trailing slashes: "a/b/" gives "b", "file.txt" gives
    /// itself, and "" gives "".
    /// </summary>
    private static string GetEntryName(string normalisedPath)
    {
        var trimmedPath = normalisedPath.TrimEnd('/');

        if (trimmedPath.Length == 0)
        {
            return "";
        }

        var separatorIndex = trimmedPath.LastIndexOf('/');

        return separatorIndex < 0
            ? trimmedPath
            : trimmedPath[(separatorIndex + 1)..];
    }

    /// <summary>
    /// Both slash forms are checked so the test holds whether or not the caller normalised the path
    /// first.
    /// </summary>
    private static bool IsRootedArchivePath(string entryPath)
    {
        if (entryPath.StartsWith('/') || entryPath.StartsWith('\\'))
        {
            return true;
        }

        return entryPath.Length >= 2 && entryPath[1] == ':';
    }

    private static void EnsureWriterOpen(SevenZipWriterState state)
    {
        if (state.IsClosed)
        {
            throw new RuntimeError(
                "SevenZipWriter is closed.",
                SourceLocation.None,
                ErrorCategory.General
            );
        }
    }
    /// <summary>
    /// The path is made full again, so the result matches the form IsPathWithinDirectory compares
    /// against.
    /// </summary>
    private static string EnsureTrailingSeparator(string path)
    {
        var fullPath = Path.GetFullPath(path);
        return fullPath.EndsWith(Path.DirectorySeparatorChar)
            ? fullPath
            : fullPath + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// A path counts as inside when it equals the directory or starts with the directory plus a
    /// separator; matching is case-insensitive on Windows and case-sensitive elsewhere.
    /// </summary>
    private static bool IsPathWithinDirectory(
        string candidatePath,
        string directoryPath,
        string directoryWithSeparator)
    {
        var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        return string.Equals(candidatePath, directoryPath, comparison) ||
               candidatePath.StartsWith(directoryWithSeparator, comparison);
    }

    /// <summary>
    /// A null time from the archive leaves the file system's own timestamp in place.
    /// </summary>
    private static void TrySetLastWriteTime(string path, DateTime? lastWriteTime)
    {
        if (lastWriteTime == null) return;
        try
        {
            File.SetLastWriteTime(path, lastWriteTime.Value);
        }
        catch
        {
            // Restoring the timestamp is best effort.
        }
    }

    /// <summary>
    /// RuntimeErrors pass through unchanged so argument errors keep their category; recognised file
    /// and archive exceptions become General RuntimeErrors with the same message; any other
    /// exception propagates as is.
    /// </summary>
    private static Value WrapSevenZipIO(Func<Value> action)
    {
        try
        {
            return action();
        }
        catch (RuntimeError)
        {
            throw;
        }
        catch (Exception ex) when (IsSevenZipIOException(ex))
        {
            throw new RuntimeError(
                ex.Message,
                SourceLocation.None,
                ErrorCategory.General
            );
        }
    }

    /// <summary>
    /// FileNotFoundException and DirectoryNotFoundException are matched through their IOException
    /// base type.
    /// </summary>
    private static bool IsSevenZipIOException(Exception ex)
    {
        return ex is
            IOException or
            UnauthorizedAccessException or
            InvalidDataException or
            NotSupportedException or
            SharpCompressException or
            System.Security.SecurityException;
    }
}
