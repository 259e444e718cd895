namespace Telsaren.VM;

// Immutable signature metadata exposed by the owner of a callable. Unknown or
// incomplete metadata is represented by null.
public sealed record ExecutionCallableSignature(
    IReadOnlyList<string> ParameterTypes,
    string ReturnType,
    bool IsAsync,
    bool HasParamArray,
    bool HasByRef,
    bool IsGeneric);
