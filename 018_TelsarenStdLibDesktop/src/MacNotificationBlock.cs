using System.Runtime.InteropServices;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The block layout and the entry points MacNotificationBackend hands to UserNotifications:
/// completion handlers that finish a Task, and calls of the blocks the framework passes in.
/// </summary>
internal static unsafe partial class MacNotificationBlock
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Block
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
        public nint Context;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DescriptorLayout
    {
        public nuint Reserved;
        public nuint Size;
        public nint Copy;
        public nint Dispose;
    }

    /// <summary>One descriptor for every completion block: its size and its copy and dispose helpers.</summary>
    static readonly nint BlockDescriptor = CreateDescriptor();

    static nint CreateDescriptor()
    {
        var descriptor = (DescriptorLayout*)NativeMemory.Alloc((nuint)sizeof(DescriptorLayout));
        descriptor->Reserved = 0;
        descriptor->Size = (nuint)sizeof(Block);
        descriptor->Copy = (nint)(delegate* unmanaged<Block*, Block*, void>)&CopyContext;
        descriptor->Dispose = (nint)(delegate* unmanaged<Block*, void>)&ReleaseContext;
        return (nint)descriptor;
    }

    /// <summary>A completion handler taking one object; the task ends with what map makes of it.</summary>
    internal static Task<T> WithObject<T>(Func<nint, T> map, Action<nint> submit) =>
        Submit<T>(finish => new Action<nint>(value => finish(() => map(value))),
            (nint)(delegate* unmanaged<Block*, nint, void>)&InvokeObject, submit);

    /// <summary>An authorization handler (granted, error); the task ends with what map makes of them.</summary>
    internal static Task<T> WithAuthorization<T>(Func<bool, nint, T> map, Action<nint> submit) =>
        Submit<T>(finish => new Action<bool, nint>((allowed, error) => finish(() => map(allowed, error))),
            (nint)(delegate* unmanaged<Block*, byte, nint, void>)&InvokeAuthorization, submit);

    /// <summary>Calls a framework block that takes presentation options.</summary>
    internal static void InvokeOptions(nint block, nuint options)
    {
        if (block == 0) return;
        ((delegate* unmanaged<nint, nuint, void>)((Block*)block)->Invoke)(block, options);
    }

    /// <summary>Calls a framework completion block that takes nothing.</summary>
    internal static void InvokeCompletion(nint block)
    {
        if (block == 0) return;
        ((delegate* unmanaged<nint, void>)((Block*)block)->Invoke)(block);
    }
}
