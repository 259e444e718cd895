using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The bytes behind script MemoryBlock instances, and the VM's buffer bridge over them, through
/// which streams, sockets and plugins hand bytes in and out.
/// </summary>
internal static class MemoryBlockMethods
{
    private static readonly ConditionalWeakTable<TelsarenInstance, byte[]> Blocks = new();

    private sealed class Bridge : IMemoryBlockBridge
    {
        public static readonly Bridge Instance = new();

        public bool TryGetBytes(Value value, out byte[] bytes)
        {
            bytes = [];
            if (!value.IsObject || !Blocks.TryGetValue(value.AsObject, out var data)) return false;
            bytes = data.ToArray();
            return true;
        }

        public Value CreateBuffer(VM.VM vm, byte[] data, bool copy) => CreateInstance(vm.NativeExecution, data, copy, true);
    }

    public static void Register(VM.VM vm)
    {
        vm.MemoryBlockBridge = Bridge.Instance;
        Register(new VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("MemoryBlock", "Constructor", 0, (_, args) =>
        {
            Blocks.AddOrUpdate(args[0].AsObject, []);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("MemoryBlock", "Constructor", 1, (_, args) =>
        {
            var size = args[1].AsIntegral;
            if (size < 0 || size > Array.MaxLength)
                throw new RuntimeError($"MemoryBlock size {size} is out of range.", SourceLocation.None, ErrorCategory.InvalidArgument);
            Blocks.AddOrUpdate(args[0].AsObject, new byte[size]);
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("MemoryBlock", "Size", (_, args) => Value.Int(GetBytes(args[0]).Length));
    }

    /// <summary>
    /// A MemoryBlock holding the bytes: the array itself, or a copy when copy is True. The
    /// readOnly flag is accepted for the callers' form; blocks made here are not resized.
    /// </summary>
    public static Value CreateInstance(ITelsarenExecution execution, byte[] bytes, bool copy, bool readOnly)
    {
        var instance = execution.CreateNativeInstance("MemoryBlock");
        Blocks.AddOrUpdate(instance.AsObject, copy ? bytes.ToArray() : bytes);
        return instance;
    }

    /// <summary>The block's own bytes (not a copy).</summary>
    public static byte[] GetBytes(Value value)
        => value.IsObject && Blocks.TryGetValue(value.AsObject, out var bytes)
            ? bytes
            : throw new RuntimeError($"Expected a MemoryBlock, got {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    public static byte[] CopyBytes(Value value) => GetBytes(value).ToArray();
}
