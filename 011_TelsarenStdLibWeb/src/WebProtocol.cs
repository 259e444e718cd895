using System.Text;
using System.Text.Json.Serialization;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.StdLib.Web;

/// <summary>One ordered, authoritative Web property or collection patch.</summary>
public sealed record WebPatch(
    long Sequence,
    Guid ControlId,
    WebPatchOperationKind Operation,
    string Property,
    WebPropertyValue? Value,
    int? Index = null)
{
    public static WebPatch SetProperty(long sequence, Guid controlId, string property, WebPropertyValue value)
        => new(sequence, controlId, WebPatchOperationKind.SetProperty, property, value);

    /// <summary>
    /// Only the four collection operations pass. Any other kind throws ArgumentOutOfRangeException,
    /// so a collection patch never carries a command or SetProperty kind.
    /// </summary>
    public static WebPatch Collection(
        long sequence,
        Guid controlId,
        WebPatchOperationKind operation,
        string property,
        WebPropertyValue? value = null,
        int? index = null)
        => operation is WebPatchOperationKind.ReplaceCollection
            or WebPatchOperationKind.InsertCollectionItem
            or WebPatchOperationKind.RemoveCollectionItem
            or WebPatchOperationKind.ClearCollection
                ? new(sequence, controlId, operation, property, value, index)
                : throw new ArgumentOutOfRangeException(nameof(operation));

    /// <summary>
    /// Command patches always have an empty Property and no Value. Only the six listed kinds pass;
    /// others throw.
    /// </summary>
    public static WebPatch Command(
        long sequence,
        Guid controlId,
        WebPatchOperationKind operation,
        int? index = null)
        => operation is WebPatchOperationKind.FocusControl
            or WebPatchOperationKind.InvalidateListBox
            or WebPatchOperationKind.InvalidateComboBox
            or WebPatchOperationKind.SelectComboBoxText
            or WebPatchOperationKind.PlaceComboBoxSelection
            or WebPatchOperationKind.NavigatePdf
            ? new(sequence, controlId, operation, "", null, index)
            : throw new ArgumentOutOfRangeException(nameof(operation));
}

/// <summary>
/// An atomic Web Wire v1 patch envelope. The Web host applies every operation in the
/// envelope before releasing it to the browser, so it can never observe a partial batch.
/// </summary>
public sealed record WebPatchBatch(long ActivationId, IReadOnlyList<WebPatch> Operations);

/// <summary>
/// The complete Document captured atomically before SSR, paired with the sequence
/// watermark that bootstrap replay must ignore already-present patches through.
/// </summary>
public sealed record WebDeliverySnapshot(long ActivationId, WebRenderDocument Document, long SequenceWatermark);

/// <summary>Constructs the language-level <c>Telsaren.Web.DragData</c> value.</summary>
/// <remarks>
/// The value is a present browser drag-data snapshot. Native Telsaren logic may set only
/// its advisory <c>AcceptDrop</c> preference; finitely retained browser files are
/// represented by <c>Telsaren.IO.File</c> references and text is plain UTF-8 text.
/// </remarks>
internal sealed partial class WebDragDataRuntime : IDisposable
{
    /// <summary>
    /// The aggregate cap binds before the per-file cap. Two 12 KiB files reach exactly 24 KiB, so a
    /// third non-empty file is rejected even though four are allowed.
    /// </summary>
    private const int MaximumFiles = 4, MaximumTextBytes = 8 * 1024, MaximumFileBytes = 12 * 1024;
    private const int MaximumAggregateBytes = 24 * 1024, MaximumSessionFileBytes = 8 * 1024 * 1024;
    private readonly Telsaren.VM.VM _vm;
    private readonly Telsaren.VM.TelsarenClass _class;
    private readonly Func<string> _createFilePath;
    /// <summary>
    /// This grows across every Create call on this instance, and nothing here lowers it. The 8 MiB
    /// cap therefore bounds all files written over the session.
    /// </summary>
    private int _sessionFileBytes;
    /// <summary>
    /// State is keyed weakly by the script instance. An entry lives only as long as that instance
    /// and does not keep it alive.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Telsaren.VM.TelsarenInstance, State>
        _states = [];

    public WebDragDataRuntime(Telsaren.VM.VM vm, Func<string> createFilePath)
    {
        _vm = vm;
        _createFilePath = createFilePath;
        _class = new("DragData") { IsAbstract = true };
        vm.RegisterBuiltInClass(_class);
        vm.RegisterNativeProperty("DragData", "HasFiles",
            (_, args) => Telsaren.VM.Value.Bool(Get(args).Files.Count > 0));
        vm.RegisterNativeProperty("DragData", "Files", (_, args) =>
        {
            Telsaren.VM.TelsarenArray files = new();
            foreach (string path in Get(args).Files) files.Add(Telsaren.VM.Value.Str(path));
            return Telsaren.VM.Value.Array(files);
        });
        vm.RegisterNativeProperty("DragData", "HasText",
            (_, args) => Telsaren.VM.Value.Bool(Get(args).Text.Length > 0));
        vm.RegisterNativeProperty("DragData", "Text", (_, args) => Telsaren.VM.Value.Str(Get(args).Text));
        vm.RegisterNativeProperty("DragData", "AcceptDrop",
            (_, args) => Telsaren.VM.Value.Bool(Get(args).AcceptDrop));
        // The advisory preference is deliberately mutable; a browser drop receives
        // only whatever value Telsaren's accepted drop logic leaves here.
        vm.RegisterNativePropertySetter("DragData", "AcceptDrop", (_, args) =>
        {
            Get(args).AcceptDrop = args[1].IsBool && args[1].AsBool;
            return args[1];
        });
    }

    public Telsaren.VM.Value Create(string text, string encodedFiles, bool accepted = false)
    {
        // Text is measured in UTF-8 bytes, not chars, and checked before any file is written.
        if (Encoding.UTF8.GetByteCount(text) > MaximumTextBytes)
            throw new InvalidDataException("Dragged text exceeds the Web limit.");
        State state = new() { Text = text, AcceptDrop = accepted };
        // The payload is deliberately finite. Browser File objects are not
        // retained; each accepted file becomes a private runtime file with the
        // same exact read boundary as native File.Read.
        if (!string.IsNullOrEmpty(encodedFiles))
        {
            // Case-insensitive matching lets lower-case "name" and "data" keys bind. A JSON null
            // yields null, which is treated as no files.
            BrowserFile[]? browserFiles = System.Text.Json.JsonSerializer.Deserialize<BrowserFile[]>(
                encodedFiles,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            browserFiles ??= [];
            if (browserFiles.Length > MaximumFiles)
                throw new InvalidDataException("Too many browser files were dropped.");
            int total = 0;
            foreach (BrowserFile file in browserFiles)
            {
                // Only the leaf is validated. It never forms the stored path, which always comes
                // from the path factory.
                string leaf = Path.GetFileName(file.Name ?? "");
                if (string.IsNullOrWhiteSpace(leaf) || leaf.Length > 128 || file.Data is null)
                    throw new InvalidDataException("A dropped browser file is invalid.");
                byte[] bytes; try { bytes = Convert.FromBase64String(file.Data); }
                catch (FormatException) { throw new InvalidDataException("A dropped browser file is malformed."); }
                total = checked(total + bytes.Length);
                // The session test subtracts instead of adding so it cannot overflow. Files are
                // handled in order: a rejected file throws after earlier files are already written
                // and counted in the session total.
                if (bytes.Length > MaximumFileBytes || total > MaximumAggregateBytes ||
                    _sessionFileBytes > MaximumSessionFileBytes - bytes.Length)
                    throw new InvalidDataException("Dropped browser files exceed the Web limit.");
                string path = _createFilePath();
                File.WriteAllBytes(path, bytes);
                _sessionFileBytes += bytes.Length;
                state.Files.Add(path);
            }
        }
        // The instance is created and bound to its state only after every file has been written.
        Telsaren.VM.TelsarenInstance instance = new(_class);
        _vm.TrackInstance(instance);
        _states.Add(instance, state);
        return Telsaren.VM.Value.Obj(instance);
    }

    /// <summary>
    /// This returns false for non-objects and for objects this runtime did not create.
    /// </summary>
    public bool IsAccepted(Telsaren.VM.Value value)
        => value.IsObject && _states.TryGetValue(value.AsObject, out State? state) && state.AcceptDrop;

    private sealed class State
    {
        public string Text { get; init; } = "";
        public List<string> Files { get; } = [];
        public bool AcceptDrop { get; set; }
    }

    private sealed record BrowserFile(string Name, string Data);

    /// <summary>The drag data a DragData native was called on (its receiver, args[0]).</summary>
    private State Get(ReadOnlySpan<Telsaren.VM.Value> args)
        => args.Length > 0 && args[0].IsObject && _states.TryGetValue(args[0].AsObject, out State? state)
            ? state
            : throw new Telsaren.VM.RuntimeError("This DragData no longer belongs to a browser drag.",
                Telsaren.Compiler.SourceLocation.None, Telsaren.VM.ErrorCategory.General);

    public void Dispose()
    {
    }
}
