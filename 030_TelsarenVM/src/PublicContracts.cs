using Telsaren.Compiler;
using Telsaren.VM.Debugging;

namespace Telsaren.VM;

/// <summary>A Telsaren-callable native function. The first parameter lets native
/// callbacks invoke Telsaren callbacks synchronously without capturing any VM.</summary>
/// <param name="execution">The active public execution surface.</param>
/// <param name="arguments">The evaluated arguments, not including the receiver.</param>
/// <returns>A ordinary Telsaren value returned to the caller.</returns>
public delegate Value ExecutionNativeFn(ITelsarenExecution execution, ReadOnlySpan<Value> arguments);

/// <summary>A Telsaren-callable native function that receives the active virtual
/// machine as its first parameter.</summary>
/// <param name="vm">The active virtual machine.</param>
/// <param name="args">The evaluated arguments, not including the receiver.</param>
/// <returns>A ordinary Telsaren value returned to the caller.</returns>
public delegate Value NativeFn(VM vm, ReadOnlySpan<Value> args);

/// <summary>The outcome of interpreting a Telsaren source file.</summary>
public enum InterpretResult
{
    /// <summary>Completed successfully.</summary>
    Ok,
    /// <summary>Failed during compilation.</summary>
    CompileError,
    /// <summary>Failed during execution.</summary>
    RuntimeError,
}

/// <summary>Runtime capabilities shared by local, remote and mobile hosts. Hosts
/// narrow this contract instead of adding bindings directly on <see cref="VM"/>.</summary>
public interface IExecutionPluginRegistry : IExecutionNativeRegistry
{
    /// <summary>Gets the execution to which registrations apply.</summary>
    ITelsarenExecution Execution { get; }

    /// <summary>Indicates whether a global name already exists in this isolated
    /// execution.</summary>
    bool IsGlobalDefined(string name);

    /// <summary>Registers an application-provided Telsaren class before any Telsaren
    /// source can observe this execution's global scope.</summary>
    void RegisterPluginClass(TelsarenClass type);

    /// <summary>Registers a constructor implementation for a specific source
    /// overload. The body runs against the source-declared instance.</summary>
    void RegisterNativeConstructorWithSignature(
        string type,
        string signature,
        int arity,
        ExecutionNativeFn body);

    /// <summary>Registers an instance method implementation for a specific source
    /// overload. The receiver is available via execution.CurrentReceiver.</summary>
    void RegisterNativeMethodWithSignature(
        string type,
        string name,
        string signature,
        int arity,
        ExecutionNativeFn body);

    /// <summary>Registers a shared method implementation for a specific source
    /// overload. There is no ordinary instance receiver available.</summary>
    void RegisterNativeSharedMethodWithSignature(
        string type,
        string name,
        string signature,
        int arity,
        ExecutionNativeFn body);

    /// <summary>Registers a setter implementation for a shared property.</summary>
    void RegisterNativeSharedPropertySetter(
        string type,
        string name,
        ExecutionNativeFn body);
}

/// <summary>Registration of named native globals without exposing the VM type.
/// Values emitted by a native body must belong to this same execution.</summary>
public interface IExecutionNativeRegistry
{
    /// <summary>Registers a native global function that belongs to this execution.</summary>
    void DefineNative(string name, int arity, ExecutionNativeFn body);

    /// <summary>Registers an instance method on a Telsaren class or inheritance root.</summary>
    void RegisterNativeMethod(
        string type, string name, int arity, ExecutionNativeFn body);

    /// <summary>Registers a shared method on a Telsaren class or inheritance root.</summary>
    void RegisterNativeSharedMethod(
        string type, string name, int arity, ExecutionNativeFn body);

    /// <summary>Registers a read-only instance property on a Telsaren class or root.</summary>
    void RegisterNativeProperty(
        string type, string name, ExecutionNativeFn getter);

    /// <summary>Registers a read-only shared property on a Telsaren class or root.</summary>
    void RegisterNativeSharedProperty(
        string type, string name, ExecutionNativeFn getter);

    /// <summary>Registers a setter for an existing or newly declared instance property.</summary>
    void RegisterNativePropertySetter(
        string type, string name, ExecutionNativeFn setter);

    /// <summary>Registers a subscript getter for a Telsaren class or inheritance root.</summary>
    void RegisterNativeIndexGetter(string type, ExecutionNativeFn getter);

    /// <summary>Registers a subscript setter for a Telsaren class or inheritance root.</summary>
    void RegisterNativeIndexSetter(string type, ExecutionNativeFn setter);
}
