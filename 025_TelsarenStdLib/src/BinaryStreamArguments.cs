using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>Receiver and file lookups for the BinaryStream natives.</summary>
internal static partial class BinaryStreamMethods
{
    private static TelsarenInstance GetReceiver(ReadOnlySpan<Value> args) => args[0].AsObject;

    /// <summary>The stream the constructor opened on the receiver.</summary>
    private static BinaryStreamState GetState(ReadOnlySpan<Value> args)
        => args[0].IsObject && StateTable.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw new RuntimeError("BinaryStream is not open.", SourceLocation.None, ErrorCategory.IO);

    /// <summary>The path of a FileSystemItem (its "$path" field), or a String path.</summary>
    private static string FilePath(Value file)
    {
        if (file.IsObject && file.AsObject.TryGetField("$path", out var path) && path.IsString) return path.AsString;
        if (file.IsString) return file.AsString;
        throw new RuntimeError($"BinaryStream needs a FileSystemItem, not {file.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);
    }
}
