/*
 * An empty value type; Instance is a shared default, and all instances are indistinguishable.
 */
namespace Telsaren.Compiler;

public readonly struct VoidReturn
{
    public static readonly VoidReturn Instance = new();
}
