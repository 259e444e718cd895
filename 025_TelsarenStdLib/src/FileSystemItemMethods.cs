/*
 * Gives the script FileSystemItem class its natives. An item is a native instance whose state here
 * is only the path string in its "$path" field; CreateInstance writes that field and GetPath reads
 * it. Properties go through Property and void operations go through Method. Both read the path
 * first, then map IO, access and argument exceptions to IO RuntimeErrors that name the path.
 * Folder copies recurse through Copy, and moves rewrite the field so the item follows the file.
 * The async shared methods run their file call through SocketOperation.Start with the script's
 * cancellation linked in.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script FileSystemItem: a path (the VM keeps it in "$path") and the file and folder
/// operations on it. Text is read and written as UTF-8; failures become IO errors.
/// </summary>
internal static class FileSystemItemMethods
{
    private const string ClassName = "FileSystemItem";

    /// <summary>
    /// Parent, Child, Children and TempFile also hand back items through this method. The path is
    /// stored exactly as given.
    /// </summary>
    public static Value CreateInstance(ITelsarenExecution execution, string path)
    {
        var instance = execution.CreateNativeInstance(ClassName);
        instance.AsObject.SetField("$path", Value.Str(path));
        return instance;
    }

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        // Trailing separators are removed first, so "docs/" yields the Name "docs" rather than an
        // empty string.
        Property(vm, "Name", path => Value.Str(Path.GetFileName(Path.TrimEndingDirectorySeparator(path))));
        Property(vm, "NameWithoutExtension", path => Value.Str(Path.GetFileNameWithoutExtension(Path.TrimEndingDirectorySeparator(path))));
        // Extension keeps its leading dot, for example ".txt" for "a.txt", and is empty when there
        // is no extension.
        Property(vm, "Extension", path => Value.Str(Path.GetExtension(path)));
        Property(vm, "Path", path => Value.Str(path));
        // Exists is true for either a file or a folder. IsFile and IsFolder tell the two apart.
        Property(vm, "Exists", path => Value.Bool(File.Exists(path) || Directory.Exists(path)));
        Property(vm, "IsFile", path => Value.Bool(File.Exists(path)));
        Property(vm, "IsFolder", path => Value.Bool(Directory.Exists(path)));
        // LinkTarget is non-null only when the path is itself a link.
        Property(vm, "IsSymLink", path => Value.Bool(Info(path).LinkTarget != null));
        // A name starting with '.' counts as hidden on every platform. Otherwise the Hidden
        // attribute is consulted, and only when the item exists.
        Property(vm, "IsHidden", path => Value.Bool(Path.GetFileName(path).StartsWith('.')
            || (Info(path).Exists && Info(path).Attributes.HasFlag(FileAttributes.Hidden))));
        // Readability and writability are tested by actually opening the file. A folder always
        // reports true.
        Property(vm, "IsReadable", path => Value.Bool(CanOpen(path, FileAccess.Read)));
        Property(vm, "IsWritable", path => Value.Bool(CanOpen(path, FileAccess.Write)));
        // Size is a file's length in bytes, and 0 for a folder or a missing path.
        Property(vm, "Size", path => Value.Int(File.Exists(path) ? new FileInfo(path).Length : 0));
        // These timestamps come from FileSystemInfo and are local times.
        Property(vm, "CreatedAt", path => Value.DateTime(Info(path).CreationTime));
        Property(vm, "ModifiedAt", path => Value.DateTime(Info(path).LastWriteTime));
        Property(vm, "AccessedAt", path => Value.DateTime(Info(path).LastAccessTime));
        // At a root, or for a bare relative name, GetDirectoryName gives null or an empty string,
        // and both yield Nothing. The trailing separator is trimmed first, so "a/b/" has the
        // parent "a".
        vm.RegisterNativeProperty(ClassName, "Parent", (execution, args) =>
            Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(GetPath(args[0]))) is { Length: > 0 } parent
                ? CreateInstance(execution, parent)
                : Value.NothingValue);

        // Child joins the name without checking that it exists. Path.Combine lets a rooted name
        // replace the item's path.
        vm.RegisterNativeMethod(ClassName, "Child", 1, (execution, args) =>
            CreateInstance(execution, Path.Combine(GetPath(args[0]), args[1].AsString)));
        vm.RegisterNativeMethod(ClassName, "Children", 0, (execution, args) =>
        {
            var path = GetPath(args[0]);
            // Entries are full paths sorted ordinally, so the order does not depend on the
            // platform. Only the direct children are listed.
            var entries = Io(path, () => Directory.GetFileSystemEntries(path).OrderBy(entry => entry, StringComparer.Ordinal).ToArray());
            return execution.CreateArray(entries.Select(entry => CreateInstance(execution, entry)).ToArray());
        });
        // CreateDirectory also succeeds when the folder already exists.
        Method(vm, "CreateFolder", 0, (path, _) => Directory.CreateDirectory(path));
        // File.Create truncates an existing file to empty. The stream is disposed at once so the
        // file is not left open.
        Method(vm, "CreateFile", 0, (path, _) => File.Create(path).Dispose());
        Method(vm, "Delete", 0, (path, _) =>
        {
            // Delete removes only an empty folder; a non-empty one fails as an IO error. DeleteAll
            // is the recursive form.
            if (Directory.Exists(path)) Directory.Delete(path);
            else File.Delete(path);
        });
        Method(vm, "DeleteAll", 0, (path, _) =>
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else File.Delete(path);
        });
        // CopyTo keeps the item's own name inside the destination folder, while CopyAs takes a
        // full destination path. Both overwrite existing files.
        Method(vm, "CopyTo", 1, (path, args) => Copy(path, Path.Combine(GetPath(args[1]), Path.GetFileName(path))));
        Method(vm, "CopyAs", 1, (path, args) => Copy(path, GetPath(args[1])));
        Method(vm, "MoveTo", 1, (path, args) => Move(args, path, Path.Combine(GetPath(args[1]), Path.GetFileName(path))));
        // Rename keeps the item in its folder and changes only the last name. A bare relative name
        // has an empty folder part, so the new name stays relative.
        Method(vm, "Rename", 1, (path, args) =>
            Move(args, path, Path.Combine(Path.GetDirectoryName(path) ?? "", args[1].AsString)));
        vm.RegisterNativeMethod(ClassName, "ReadAllText", 0, (_, args) =>
        {
            var path = GetPath(args[0]);
            // Reading with Encoding.UTF8 still honours a byte-order mark if the file has one.
            return Value.Str(Io(path, () => File.ReadAllText(path, Encoding.UTF8)));
        });
        vm.RegisterNativeMethod(ClassName, "ReadAllBytes", 0, (execution, args) =>
        {
            var path = GetPath(args[0]);
            // The whole file is read into memory and wrapped in a new memory block.
            return MemoryBlockMethods.CreateInstance(execution, Io(path, () => File.ReadAllBytes(path)), false, false);
        });
        // WriteAllText creates the file or replaces its contents.
        Method(vm, "WriteAllText", 1, (path, args) => File.WriteAllText(path, args[1].AsString, Utf8));
        Method(vm, "WriteAllBytes", 1, (path, args) => File.WriteAllBytes(path, MemoryBlockMethods.GetBytes(args[1])));
        Method(vm, "AppendText", 1, (path, args) => File.AppendAllText(path, args[1].AsString, Utf8));
        // AppendLine adds the platform's newline, so line endings differ between Windows and Unix.
        Method(vm, "AppendLine", 1, (path, args) => File.AppendAllText(path, args[1].AsString + Environment.NewLine, Utf8));
        Method(vm, "AppendBytes", 1, (path, args) =>
        {
            // FileMode.Append creates a missing file, writes at its end and allows only write
            // access.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write);
            stream.Write(MemoryBlockMethods.GetBytes(args[1]));
        });
        // The TextEncoding overloads (UTF8, ASCII, UTF16, Latin1).
        vm.RegisterNativeMethod(ClassName, "ReadAllText", 1, (_, args) =>
        {
            var path = GetPath(args[0]);
            // TextEncodingSupport.Resolve runs outside Io, so its own errors do not become IO
            // errors.
            var encoding = TextEncodingSupport.Resolve(args[1].AsIntegral);
            return Value.Str(Io(path, () => File.ReadAllText(path, encoding)));
        });
        // These forms write with the resolved encoding rather than the Utf8 field, so whether a
        // byte-order mark is written depends on that encoding.
        Method(vm, "WriteAllText", 2, (path, args) => File.WriteAllText(path, args[1].AsString, TextEncodingSupport.Resolve(args[2].AsIntegral)));
        Method(vm, "AppendText", 2, (path, args) => File.AppendAllText(path, args[1].AsString, TextEncodingSupport.Resolve(args[2].AsIntegral)));
        Method(vm, "AppendLine", 2, (path, args) =>
            File.AppendAllText(path, args[1].AsString + Environment.NewLine, TextEncodingSupport.Resolve(args[2].AsIntegral)));
        // Shows the item selected in its folder where the file manager can select it (Finder,
        // Explorer); elsewhere the folder holding it is opened.
        Method(vm, "Reveal", 0, (path, _) =>
        {
            // ArgumentList passes the path as a single argument, so spaces need no quoting. On
            // Windows, "/select," and the path must form that one argument.
            var start = OperatingSystem.IsMacOS() ? new ProcessStartInfo("open") { ArgumentList = { "-R", path } }
                : OperatingSystem.IsWindows() ? new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path } }
                : new ProcessStartInfo("xdg-open") { ArgumentList = { Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path } };
            try
            {
                // The started process is not waited for; its handle is disposed at once. A
                // Win32Exception, raised when the program cannot start, is rewrapped as an
                // IOException so that Method reports it as an IO error.
                Process.Start(start)?.Dispose();
            }
            catch (Win32Exception exception)
            {
                throw new IOException(exception.Message, exception);
            }
        });

        // Separator is the platform's directory separator as a one-character string.
        vm.RegisterNativeSharedProperty(ClassName, "Separator", (_, _) => Value.Str(Path.DirectorySeparatorChar.ToString()));
        // The shared Exists takes a plain string path rather than an item.
        vm.RegisterNativeSharedMethod(ClassName, "Exists", 1, (_, args) =>
            Value.Bool(File.Exists(args[0].AsString) || Directory.Exists(args[0].AsString)));
        // GetTempFileName creates an empty file, and the new item points at it. The temp folder
        // path is used only in an error message.
        vm.RegisterNativeSharedMethod(ClassName, "TempFile", 0, (execution, _) =>
            CreateInstance(execution, Io(Path.GetTempPath(), Path.GetTempFileName)));
        // The shared async forms take a path; the ReadAllTextAsync Task gives the text.
        vm.RegisterNativeSharedMethod(ClassName, "ReadAllTextAsync", 1, (execution, args) => ReadAllTextAsync(execution, args[0], default));
        // GetCancellationToken turns the script's cancellation argument into a CancellationToken.
        // The forms without one pass default, which never cancels.
        vm.RegisterNativeSharedMethod(ClassName, "ReadAllTextAsync", 2, (execution, args) =>
            ReadAllTextAsync(execution, args[0], execution.GetCancellationToken(args[1])));
        vm.RegisterNativeSharedMethod(ClassName, "WriteAllTextAsync", 2, (execution, args) =>
        {
            // Path and text are read into locals before the Task starts, so the async body works
            // only on these strings.
            var (path, text) = (args[0].AsString, args[1].AsString);
            // The write yields null, which the completion maps to Nothing.
            return FileAsync(execution, args[0], async token => { await File.WriteAllTextAsync(path, text, Utf8, token); return (string?)null; }, default);
        });
        vm.RegisterNativeSharedMethod(ClassName, "WriteAllTextAsync", 3, (execution, args) =>
        {
            var (path, text) = (args[0].AsString, args[1].AsString);
            return FileAsync(execution, args[0], async token => { await File.WriteAllTextAsync(path, text, Utf8, token); return (string?)null; },
                execution.GetCancellationToken(args[2]));
        });
    }

    private static Value ReadAllTextAsync(ITelsarenExecution execution, Value path, CancellationToken cancellation)
    {
        // The path text is taken now for the read. The path Value itself is passed on to
        // FileAsync.
        var pathText = path.AsString;
        return FileAsync(execution, path, async token => await File.ReadAllTextAsync(pathText, Encoding.UTF8, token), cancellation);
    }

    /// <summary>A file operation on a path as a Task: its text, or Nothing; failures are IO errors.</summary>
    private static Value FileAsync(ITelsarenExecution execution, Value path, Func<CancellationToken, Task<string?>> run, CancellationToken cancellation)
    {
        // pathText is kept for the error message, so async failures name the path the same way the
        // synchronous IoError does.
        var pathText = path.AsString;
        // No time limit is asked for. The operation's token and the script's token are linked so
        // that either one cancels the file call.
        return SocketOperation.Start(execution, path, Timeout.InfiniteTimeSpan, async token =>
        {
            // The linked source lives until the awaited file call finishes.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation);
            return await run(linked.Token).ConfigureAwait(false);
        }, (_, text) => text is null ? Value.NothingValue : Value.Str(text), exception => IoError(pathText, exception));
    }

    /// <summary>UTF-8 without a byte-order mark, so files read back exactly as written.</summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Any object with a string "$path" field is accepted. Anything else is a TypeMismatch.
    /// </summary>
    private static string GetPath(Value item)
        => item.IsObject && item.AsObject.TryGetField("$path", out var path) && path.IsString
            ? path.AsString
            : throw new RuntimeError($"Expected a FileSystemItem, got {item.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// An existing folder gets a DirectoryInfo. Anything else, including a missing path, gets a
    /// FileInfo.
    /// </summary>
    private static FileSystemInfo Info(string path)
        => Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);

    private static bool CanOpen(string path, FileAccess access)
    {
        // A folder is reported as openable without a test, because FileStream cannot open one.
        if (Directory.Exists(path)) return true;
        try
        {
            // FileShare.ReadWrite lets the probe succeed while another process has the file open.
            // A missing file fails FileMode.Open. The stream is closed at once.
            using var stream = new FileStream(path, FileMode.Open, access, FileShare.ReadWrite);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A missing file, a sharing conflict or denied access all report false rather than
            // raise an error.
            return false;
        }
    }

    private static void Copy(string source, string destination)
    {
        // Anything that is not an existing folder is copied as a file, overwriting an existing
        // destination.
        if (!Directory.Exists(source))
        {
            File.Copy(source, destination, overwrite: true);
            return;
        }

        // The destination folder is created whether or not it exists, then each entry is copied
        // into it recursively. Contents are therefore merged into an existing folder, with files
        // overwritten.
        Directory.CreateDirectory(destination);
        foreach (var entry in Directory.GetFileSystemEntries(source))
            Copy(entry, Path.Combine(destination, Path.GetFileName(entry)));
    }

    /// <summary>A move or rename also points the item at its new path.</summary>
    private static void Move(ReadOnlySpan<Value> args, string source, string destination)
    {
        // Both moves fail when the destination already exists, and Method turns that into an IO
        // error.
        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);
        // The field is rewritten only after the move succeeds, so a failed move leaves the item at
        // its old path.
        args[0].AsObject.SetField("$path", Value.Str(destination));
    }

    /// <summary>
    /// Property runs the reader inside Io, so a failure while reading a property becomes an IO
    /// error that names the path.
    /// </summary>
    private static void Property(IExecutionNativeRegistry vm, string name, Func<string, Value> read)
        => vm.RegisterNativeProperty(ClassName, name, (_, args) =>
        {
            var path = GetPath(args[0]);
            return Io(path, () => read(path));
        });

    /// <summary>
    /// The action gets the path already read plus the full argument list, with args[0] still the
    /// item, as Move needs.
    /// </summary>
    private delegate void PathAction(string path, ReadOnlySpan<Value> args);

    /// <summary>
    /// The catch matches Io's filter, so void natives and value-returning natives fail the same
    /// way. On success the native returns Nothing.
    /// </summary>
    private static void Method(IExecutionNativeRegistry vm, string name, int arity, PathAction action)
        => vm.RegisterNativeMethod(ClassName, name, arity, (_, args) =>
        {
            var path = GetPath(args[0]);
            try
            {
                action(path, args);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw IoError(path, exception);
            }

            return Value.NothingValue;
        });

    /// <summary>
    /// ArgumentException is included because the .NET file APIs raise it for an empty path or
    /// invalid path characters.
    /// </summary>
    private static T Io<T>(string path, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw IoError(path, exception);
        }
    }

    /// <summary>
    /// The path is appended in parentheses after the exception's own message.
    /// </summary>
    private static RuntimeError IoError(string path, Exception exception)
        => new($"{exception.Message} ({path})", SourceLocation.None, ErrorCategory.IO);
}
