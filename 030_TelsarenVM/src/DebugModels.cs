/*
 * Maps runtime classes to debugger type kinds and display names, and defines read-only snapshots
 * of classes, stack frames and locals for a debugger view. GetDebugTypeKind chooses a kind from
 * the class flags, and ToDisplayName turns that kind into text. DebugClassInfo stores only the
 * kind and derives its IsModule, IsEnum and IsInterface flags from it.
 */
using Telsaren.Compiler;

namespace Telsaren.VM;

public static class DebugTypeKindExtensions
{
    /// <summary>
    /// Flags are checked in the order enum, interface, module. A class marked both enum and module
    /// therefore reports Enumeration, and a class with none of these flags reports Class.
    /// </summary>
    public static DebugTypeKind GetDebugTypeKind(this TelsarenClass klass)
    {
        ArgumentNullException.ThrowIfNull(klass);

        if (klass.IsEnum)
            return DebugTypeKind.Enumeration;

        if (klass.IsInterface)
            return DebugTypeKind.Interface;

        if (klass.IsModule)
            return DebugTypeKind.Module;

        return DebugTypeKind.Class;
    }

    public static string ToDisplayName(this DebugTypeKind kind)
    {
        // Any kind not matched explicitly also falls back to "Class".
        return kind switch
        {
            DebugTypeKind.Class => "Class",
            DebugTypeKind.Module => "Module",
            DebugTypeKind.Enumeration => "Enumeration",
            DebugTypeKind.Interface => "Interface",
            _ => "Class"
        };
    }
}

public readonly struct DebugClassInfo
{
    public string Name { get; }
    public DebugTypeKind Kind { get; }
    public bool IsModule => Kind == DebugTypeKind.Module;
    public bool IsEnum => Kind == DebugTypeKind.Enumeration;
    public bool IsInterface => Kind == DebugTypeKind.Interface;
    public IReadOnlyList<DebugLocal> SharedMembers { get; }

    public DebugClassInfo(string name, DebugTypeKind kind, IReadOnlyList<DebugLocal> sharedMembers)
    {
        Name = name;
        Kind = kind;
        SharedMembers = sharedMembers;
    }
}

public readonly struct DebugFrame
{
    public string Name { get; }
    public SourceLocation Location { get; }
    public int FrameIndex { get; }

    public DebugFrame(string name, SourceLocation location, int frameIndex)
    {
        Name = name;
        Location = location;
        FrameIndex = frameIndex;
    }
}

public readonly struct DebugLocal
{
    public string Name { get; }
    public Value Value { get; }
    public int Slot { get; }

    public DebugLocal(string name, Value value, int slot)
    {
        Name = name;
        Value = value;
        Slot = slot;
    }
}
