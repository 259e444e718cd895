/*
 * Names the kinds of bound call, bound method and value ownership used by bound nodes.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public enum BoundCallKind
{
    Generated,
    GeneratedInstance,
    GeneratedShared,
    GeneratedSuper,
    NativeGlobal,
    NativeInstance,
    NativeShared,
    Runtime,
    BuiltinConstructor,
    SourceCallable,
    SourceMember,
    SourceSuper,
    SourceClass,
    SourceGlobal,
    SourceInstance,
    SourceSuperInstance,
    RuntimeMember,
    RuntimeSuperMember,
    BuiltinCallable,
    BuiltinMethod,
    GlobalFunction,
    Dynamic,
    ForeignCallable,
    DotnetExternal
}

public enum BoundMethodKind
{
    Global,
    Instance,
    Shared,
    Constructor,
    Destructor,
    Closure,
    PropertyGetter,
    Initialiser,
    Method,
    /// <summary>
    /// Entry, InstanceMethod and SharedMethod are aliases with the same values as Global, Instance
    /// and Shared, so they compare equal and cannot be separate case labels in one switch.
    /// </summary>
    Entry = Global,
    InstanceMethod = Instance,
    SharedMethod = Shared
}

public enum BoundOwnership
{
    Value,
    Borrowed,
    Owned,
    Transfer
}
