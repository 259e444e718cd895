using System.Collections.Immutable;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Describes a runtime method of an execution and the handle used to invoke it.
/// </summary>
public sealed class ExecutionMethodMetadata
{
    /// <summary>
    /// Identifies the execution that created this metadata; invocation checks it by reference.
    /// </summary>
    internal object Owner { get; }
    /// <summary>
    /// Either a closure or a native function; any other handle is rejected when invoked.
    /// </summary>
    internal object Handle { get; }

    /// <summary>Runtime callable name.</summary>
    public string RuntimeName { get; }

    /// <summary>Number of declared parameters.</summary>
    public int Arity { get; }

    /// <summary>True for shared/static rather than instance members.</summary>
    public bool IsShared { get; }

    /// <summary>True when the callable is asynchronous.</summary>
    public bool IsAsync { get; }

    /// <summary>True for a native method.</summary>
    public bool IsNative { get; }

    /// <summary>Declared result type, or null when unavailable.</summary>
    public string? ReturnTypeName { get; }

    /// <summary>Runtime parameter names.</summary>
    public IReadOnlyList<string> ParameterNames { get; }

    /// <summary>Declared parameter type names; "Object" for each parameter when none are given.</summary>
    public IReadOnlyList<string> ParameterTypeNames { get; }

    /// <summary>Flag bits per parameter.</summary>
    public IReadOnlyList<byte> ParameterFlags { get; }

    /// <summary>
    /// Owned Telsaren values backing the immutable metadata. Retain these values
    /// for as long as the metadata may be used to invoke the method.
    /// </summary>
    public IReadOnlyList<Value> OwnedEdges { get; }

    internal ExecutionMethodMetadata(
        object owner,
        object handle,
        string runtimeName,
        int arity,
        bool isShared,
        bool isAsync,
        string? returnTypeName,
        IEnumerable<string>? parameterNames,
        IEnumerable<string>? parameterTypeNames,
        IEnumerable<byte>? parameterFlags,
        IEnumerable<Value>? edges = null,
        bool isNative = false)
    {
        Owner = owner;
        Handle = handle;
        RuntimeName = runtimeName;
        Arity = arity;
        IsShared = isShared;
        IsAsync = isAsync;
        IsNative = isNative;
        ReturnTypeName = returnTypeName;
        ParameterNames = Array.AsReadOnly(parameterNames?.ToArray() ?? []);
        // With no type names given, each parameter defaults to "Object", and with no flags given,
        // each parameter gets a zero byte, so all three lists start the same length.
        ParameterTypeNames = Array.AsReadOnly(parameterTypeNames?.ToArray() ??
            ParameterNames.Select(_ => "Object").ToArray());
        ParameterFlags = Array.AsReadOnly(parameterFlags?.ToArray() ?? new byte[ParameterNames.Count]);
        // Explicitly supplied lists of different lengths are rejected; a missing name list counts
        // as zero parameters, so non-empty types or flags then fail.
        if (ParameterNames.Count != ParameterTypeNames.Count ||
            ParameterNames.Count != ParameterFlags.Count)
        {
            throw new ArgumentException("Parameter metadata must match its named slots.");
        }
        OwnedEdges = Array.AsReadOnly(edges?.ToArray() ?? []);
    }
}
