using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

/// <summary>Moves bytes between the web runtime and the language's MemoryBlock (the standard library's).</summary>
internal static class MemoryBlockInterop
{
    /// <summary>A MemoryBlock over <paramref name="bytes"/> (not copied); a managed block is read-only to the script.</summary>
    public static Value Create(VM.VM vm, byte[] bytes, bool isManaged = true)
        => MemoryBlockMethods.CreateInstance(vm.NativeExecution, bytes, copy: false, readOnly: isManaged);

    /// <summary>The MemoryBlock's bytes; <paramref name="what"/> names the argument in the error.</summary>
    public static byte[] Bytes(Value value, string what)
        => value.IsObject ? MemoryBlockMethods.GetBytes(value)
            : throw new RuntimeError($"{what} must be a MemoryBlock.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>A copy of the MemoryBlock's bytes, for use after the script changes the block.</summary>
    public static byte[] Copy(Value value) => MemoryBlockMethods.CopyBytes(value);
}
