namespace Telsaren.Compiler;

/// <summary>
/// The flags of a type a TYPE instruction declares at run time; the emitter writes them as one
/// byte after the type's name, and the VM reads them as the class's abstract, enum, interface and
/// module flags.
/// </summary>
[Flags]
public enum RuntimeTypeKind : byte
{
    Abstract = 1,
    Enum = 2,
    Interface = 4,
    Module = 8
}
