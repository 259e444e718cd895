using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script MultipartFormData: named text fields (FormFieldPart) and files (FormFilePart) in the
/// order they are added, sent as one multipart/form-data body.
/// </summary>
internal static class MultipartFormDataMethods
{
    private static readonly ConditionalWeakTable<TelsarenInstance, MultipartFormDataState> States = new();

    /// <summary>The parts of a MultipartFormData value, for the request that sends it.</summary>
    internal static MultipartFormDataState? GetState(Value form)
        => form.IsObject && States.TryGetValue(form.AsObject, out var state) ? state : null;

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("MultipartFormData", "Constructor", 0, (_, args) =>
        {
            States.AddOrUpdate(args[0].AsObject, new MultipartFormDataState());
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("MultipartFormData", "AddField", 2, (_, args) =>
        {
            State(args).Parts.Add(new FormFieldPart(args[1].AsString, args[2].AsString));
            return Value.NothingValue;
        });
        // AddFile(name, file, mimeType): the file is read now; its name becomes the part's file name.
        registry.RegisterNativeMethod("MultipartFormData", "AddFile", 3, (_, args) =>
        {
            var path = args[2].IsObject && args[2].AsObject.TryGetField("$path", out var value) && value.IsString
                ? value.AsString
                : throw new RuntimeError("AddFile expects a FileSystemItem.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);
            byte[] content;
            try
            {
                content = File.ReadAllBytes(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new RuntimeError($"{exception.Message} ({path})", Telsaren.Compiler.SourceLocation.None, ErrorCategory.IO);
            }

            State(args).Parts.Add(new FormFilePart(args[1].AsString, content, Path.GetFileName(path), args[3].AsString));
            return Value.NothingValue;
        });
    }

    private static MultipartFormDataState State(ReadOnlySpan<Value> args)
        => States.GetValue(args[0].AsObject, _ => new MultipartFormDataState());
}
