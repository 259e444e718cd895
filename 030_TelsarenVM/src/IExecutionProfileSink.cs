using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>Frontend-owned receiver for optional execution profiling.</summary>
public interface IExecutionProfileSink
{
    /// <summary>Accepts a compiled method frame.</summary>
    void MethodEntered(
        ExecutionProfileMethod method,
        object? activity,
        int frameDepth);

    /// <summary>Accepts the return from a compiled method frame.</summary>
    void MethodExited(ExecutionProfileMethod method, object? activity);

    /// <summary>Accepts a native boundary transition.</summary>
    void CallStarted(string displayName, SourceLocation location, object? activity);

    /// <summary>Accepts the conclusion of a native boundary transition.</summary>
    void CallEnded(object? activity);

    /// <summary>Accepts activity suspension without ending the frontend scope.</summary>
    void ActivitySuspended(object? activity);

    /// <summary>Accepts activity resumption without creating a new frontend scope.</summary>
    void ActivityResumed(object? activity);
}
