/*
 * Exposes upload records to scripts as instances of an abstract built-in FileUpload class. Create
 * makes an instance, has the VM track it, and pairs it with its record in a weak table. Every
 * native property reads that record through Get, so an instance missing from the table makes each
 * property throw. Cancel hands the instance to the callback RegisterCancel last stored.
 * PublishTemporaryFile later fills in TemporaryFile, which reads as Nothing until then.
 * RegisterEnums is static and separate; it registers the state and error enumerations.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.Uploads;

/// <summary>
/// The script-visible FileUpload class: one instance per upload record, whose properties read the
/// record, and whose Cancel asks the session to cancel it.
/// </summary>
internal sealed class WebFileUploadRuntime
{
    private readonly VM.VM _vm;
    private readonly TelsarenClass _class;
    /// <summary>
    /// Weak keys: an entry lives only as long as its script instance. ConditionalWeakTable.Add
    /// throws if the same instance is added twice.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, Entry> _entries = [];
    /// <summary>
    /// Null until RegisterCancel runs; a script Cancel before then does nothing and still returns
    /// Nothing.
    /// </summary>
    private Action<TelsarenInstance>? _cancel;

    private sealed class Entry(WebFileUploadRecord record)
    {
        public WebFileUploadRecord Record { get; } = record;
        public Value TemporaryFile { get; set; } = Value.NothingValue;
    }

    public WebFileUploadRuntime(VM.VM vm)
    {
        _vm = vm;
        _class = new TelsarenClass("FileUpload") { IsAbstract = true };
        vm.RegisterBuiltInClass(_class);
        vm.RegisterNativeProperty("FileUpload", "ID", (_, args) => Value.Str(Get(args).Record.UploadId));
        vm.RegisterNativeProperty("FileUpload", "FileName", (_, args) => Value.Str(Get(args).Record.FileName));
        vm.RegisterNativeProperty("FileUpload", "ContentType", (_, args) => Value.Str(Get(args).Record.ContentType));
        vm.RegisterNativeProperty("FileUpload", "TotalBytes", (_, args) => Value.Int(Get(args).Record.TotalBytes));
        vm.RegisterNativeProperty("FileUpload", "BytesReceived", (_, args) => Value.Int(Get(args).Record.BytesReceived));
        vm.RegisterNativeProperty("FileUpload", "State", (_, args) => Value.Int((int)Get(args).Record.State));
        vm.RegisterNativeProperty("FileUpload", "ErrorCode", (_, args) => Value.Int((int)Get(args).Record.ErrorCode));
        vm.RegisterNativeProperty("FileUpload", "ErrorMessage", (_, args) => Value.Str(Get(args).Record.ErrorMessage));
        vm.RegisterNativeProperty("FileUpload", "TemporaryFile", (_, args) => Get(args).TemporaryFile);
        vm.RegisterNativeMethod("FileUpload", "Cancel", 0, (_, args) =>
        {
            _cancel?.Invoke(args[0].AsObject);
            return Value.NothingValue;
        });
    }

    /// <summary>Registers the FileUploadState and FileUploadError enumerations.</summary>
    public static void RegisterEnums(VM.VM vm)
    {
        // Each member's script value is its position in the name list Enum.GetNames returns, which
        // is in value order. State and ErrorCode cast the record's enum to int, so the two agree
        // only while the C# values run 0, 1, 2 without gaps.
        RegisterEnum(vm, "FileUploadState", Enum.GetNames<WebFileUploadStateValue>());
        RegisterEnum(vm, "FileUploadError", Enum.GetNames<WebFileUploadErrorValue>());
    }

    public void RegisterCancel(Action<TelsarenInstance> cancel) => _cancel = cancel;

    public Value Create(WebFileUploadRecord record)
    {
        TelsarenInstance instance = new(_class);
        _vm.TrackInstance(instance);
        _entries.Add(instance, new Entry(record));
        return Value.Obj(instance);
    }

    public WebFileUploadRecord? TryGet(TelsarenInstance upload)
        => _entries.TryGetValue(upload, out var entry) ? entry.Record : null;

    /// <summary>Hands the completed upload's private file to the script as its TemporaryFile.</summary>
    public void PublishTemporaryFile(Value upload, Value file)
    {
        // A non-object value, or an instance this runtime did not create, is ignored without
        // error.
        if (upload.IsObject && _entries.TryGetValue(upload.AsObject, out var entry))
            entry.TemporaryFile = file;
    }

    private Entry Get(ReadOnlySpan<Value> args)
        => args.Length > 0 && args[0].IsObject && _entries.TryGetValue(args[0].AsObject, out var entry)
            ? entry
            : throw new RuntimeError("This FileUpload no longer belongs to an active upload.", SourceLocation.None);

    private static void RegisterEnum(VM.VM vm, string name, IReadOnlyList<string> members)
    {
        vm.RegisterBuiltInClass(new TelsarenClass(name) { IsAbstract = true, IsEnum = true });
        for (var index = 0; index < members.Count; index++)
        {
            // Copied each pass, because the for variable is shared; without the copy every getter
            // would return the final count.
            var value = index;
            vm.RegisterNativeSharedProperty(name, members[index], (_, _) => Value.Int(value));
        }
    }
}
