/*
 * Names member access levels and whether a callable binds as a top-level function or a nested
 * closure.
 */
namespace Telsaren.Compiler;

public enum AccessModifier
{
    Public, Protected, Private
}

public enum CallableBindingKind
{
    TopLevelFunction,
    NestedClosure
}
