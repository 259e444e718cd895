namespace Telsaren.VM;

/// <summary>Provides exact byte access and creation of Memory Block values for
/// a retained process without exposing the interpreter VM.</summary>
public interface IMemoryBlockBridge
{
    /// <summary>Attempts to view a bounded Memory Block and all of its windows;
    /// other values return false without allocation.</summary>
    bool TryGetBytes(Value value, out byte[] bytes);

    /// <summary>Creates a Memory Block from bytes, copying by default.</summary>
    Value CreateBuffer(VM vm, byte[] data, bool copy);
}

/// <summary>Public execution-only equivalent of <see cref="IMemoryBlockBridge"/>
/// for mobile embedders and plugins.</summary>
public interface IExecutionMemoryBlockBridge
{
    /// <summary>Attempts a bounded byte snapshot without exposing the borrowed
    /// buffer or allocating for non-buffer inputs.</summary>
    bool TryGetBytes(Value value, out byte[] bytes);

    /// <summary>Creates a Memory Block through the trusted host bridge for this
    /// same execution.</summary>
    Value CreateBuffer(ITelsarenExecution execution, byte[] data, bool copy);
}

/// <summary>Registration point for host-owned Memory Block operations.</summary>
public interface IExecutionBufferRegistry
{
    /// <summary>Installs the ordinary execution API for buffer operations and
    /// stores the supplied bridge on the same execution.</summary>
    void ConfigureBufferBridge(IExecutionMemoryBlockBridge bridge);
}
