/*
 * Gives scripts SaveFileDialog and SelectFolderDialog classes, each backed by a DialogState kept
 * per instance in a weak table. The Constructor creates that state, the text properties and
 * AddFilter fill it, and Show turns it into Avalonia picker options. Pick moves the picker onto
 * the UI thread over one of the app's windows and blocks the calling VM thread until the user
 * answers, returning the chosen local path or an empty string.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// SaveFileDialog and SelectFolderDialog: their title, starting folder, suggested name and
/// filters, and Show, which opens the platform's picker over the app's window and gives the
/// chosen path (an empty string when cancelled).
/// </summary>
internal static class FileDialogMethods
{
    /// <summary>
    /// Settings for one dialog; an empty DefaultExtension or InitialFolder is left out of the
    /// picker options.
    /// </summary>
    private sealed class DialogState
    {
        internal string Title = "", InitialFolder = "", SuggestedFileName = "", DefaultExtension = "";
        internal readonly List<FilePickerFileType> Filters = [];
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, DialogState> States = new();

    internal static void Register(VM.VM vm)
    {
        // Both classes share the constructor and the Title and InitialFolder properties; the
        // remaining members belong to SaveFileDialog only.
        foreach (var type in new[] { "SaveFileDialog", "SelectFolderDialog" })
        {
            var dialog = new TelsarenClass(type);
            if (vm.TryGetGlobal("Object", out var objectClass)) dialog.InheritFrom(objectClass.AsClass);
            vm.RegisterBuiltInClass(dialog);
            vm.RegisterNativeMethod(type, "Constructor", 0, (_, args) =>
            {
                // Every other member goes through Require, so an instance whose Constructor did
                // not run fails there.
                States.AddOrUpdate(args[0].AsObject, new DialogState());
                return Value.NothingValue;
            });
            Text(vm, type, "Title", s => s.Title, (s, v) => s.Title = v);
            Text(vm, type, "InitialFolder", s => s.InitialFolder, (s, v) => s.InitialFolder = v);
        }
        Text(vm, "SaveFileDialog", "SuggestedFileName", s => s.SuggestedFileName, (s, v) => s.SuggestedFileName = v);
        // Stored without leading dots: ".txt" and "txt" both become "txt".
        Text(vm, "SaveFileDialog", "DefaultExtension", s => s.DefaultExtension, (s, v) => s.DefaultExtension = v.TrimStart('.'));
        vm.RegisterNativeMethod("SaveFileDialog", "AddFilter", 2, (_, args) =>
        {
            // Patterns are split on semicolons, trimmed, and empty entries dropped: "*.png;
            // *.jpg;" gives two patterns.
            var patterns = ControlMethods.RequireStringPropertyValue(args[2], "SaveFileDialog", "patterns")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Filters keep the order they were added; adding the same name twice offers two
            // choices.
            Require(args[0]).Filters.Add(new FilePickerFileType(ControlMethods.RequireStringPropertyValue(args[1], "SaveFileDialog", "name")) { Patterns = patterns });
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("SaveFileDialog", "Show", 0, (v, args) =>
        {
            var state = Require(args[0]);
            return Value.Str(Pick(v, async storage =>
            {
                var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = state.Title,
                    SuggestedFileName = state.SuggestedFileName,
                    DefaultExtension = state.DefaultExtension.Length > 0 ? state.DefaultExtension : null,
                    FileTypeChoices = state.Filters.Count > 0 ? [.. state.Filters] : null,
                    SuggestedStartLocation = await Folder(storage, state.InitialFolder),
                });
                // A cancelled picker gives null, as does a file with no local path; Pick turns
                // both into an empty string.
                return file?.TryGetLocalPath();
            }));
        });
        vm.RegisterNativeMethod("SelectFolderDialog", "Show", 0, (v, args) =>
        {
            var state = Require(args[0]);
            return Value.Str(Pick(v, async storage =>
            {
                var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = state.Title,
                    SuggestedStartLocation = await Folder(storage, state.InitialFolder),
                });
                // Only the first chosen folder is returned.
                return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
            }));
        });
    }

    /// <summary>
    /// Runs the picker on the UI thread over the app's active (or first open) window and waits
    /// for the answer; no window to show it over, or no picker, gives an empty string.
    /// </summary>
    private static string Pick(VM.VM vm, Func<IStorageProvider, Task<string?>> pick)
    {
        // The window list is read on the calling thread, before the work moves to the UI thread.
        var windows = WindowMethods.OpenWindows(vm).Select(state => state.AvaloniaWindow).OfType<Window>().ToList();
        // GetResult blocks the calling VM thread until the picker closes.
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Prefers the active window and falls back to the first open one.
            var owner = windows.FirstOrDefault(window => window.IsActive) ?? windows.FirstOrDefault();
            if (owner?.StorageProvider is not { } storage) return "";
            return await pick(storage) ?? "";
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// An empty or nonexistent path gives no start location, so the platform chooses one.
    /// </summary>
    private static async Task<IStorageFolder?> Folder(IStorageProvider storage, string path) =>
        path.Length > 0 && Directory.Exists(path) ? await storage.TryGetFolderFromPathAsync(path) : null;

    private static DialogState Require(Value receiver) =>
        receiver.IsObject && States.TryGetValue(receiver.AsObject, out var state)
            ? state
            : throw new RuntimeError("The dialog has not been initialised.", SourceLocation.None);

    /// <summary>
    /// Registers a getter and a string-checked setter for one DialogState field; the setter returns
    /// the assigned value as its result.
    /// </summary>
    private static void Text(VM.VM vm, string type, string name, Func<DialogState, string> get, Action<DialogState, string> set)
    {
        vm.RegisterNativeProperty(type, name, (_, args) => Value.Str(get(Require(args[0]))));
        vm.RegisterNativePropertySetter(type, name, (_, args) =>
        {
            set(Require(args[0]), ControlMethods.RequireStringPropertyValue(args[1], type, name));
            return args[1];
        });
    }
}
