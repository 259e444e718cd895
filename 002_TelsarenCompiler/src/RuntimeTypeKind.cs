namespace Telsaren.Compiler;

/// <summary>The kind of type a TYPE instruction declares at run time; the emitter writes it as one byte after the type's name.</summary>
public enum RuntimeTypeKind : byte
{
    Enum,
    Interface,
    Module
}
