using Telsaren.VM.Debugging;

namespace Telsaren.VM;

/// <summary>
/// Debugger-facing inspection of a <see cref="ITelsarenExecution"/>. Run-loop
/// control is owned by the engine and exposed on the execution itself, keeping
/// the embedding API free of debugging concerns.
/// </summary>
public interface IDebugExecution : IDebugInspection
{
    /// <summary>
    /// Frame indices passed to GetLocals and EvaluateExpression fall between zero and FrameCount
    /// minus one.
    /// </summary>
    int FrameCount { get; }
    IReadOnlyList<DebugFrame> GetCallStack();
    /// <summary>
    /// The frame index addresses an entry of the list returned by GetCallStack.
    /// </summary>
    IReadOnlyList<DebugLocal> GetLocals(int frameIndex);
    IReadOnlyList<DebugLocal> GetVisibleGlobals();
    TelsarenInstance GetApplicationInstance();
    IReadOnlyList<TelsarenInstance> GetOpenWindows();
    IReadOnlyList<DebugClassInfo> GetAllUserTypes();
    /// <summary>
    /// Evaluation is bounded by the caller's policy and runs against the chosen frame's locals.
    /// </summary>
    DebuggerEvalResult EvaluateExpression(
        int frameIndex,
        string expression,
        DebuggerEvaluationPolicy policy);
}

/// <summary>How the engine tells the execution what to do next.</summary>
public enum DebugAction
{
    Continue,
    Pause,
    StepOver,
    StepInto,
    StepOut,
    /// <summary>
    /// Stop ends the run, unlike Pause, which keeps the execution resumable.
    /// </summary>
    Stop,
}
