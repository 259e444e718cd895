/*
 * Declares the debug session contract: execution and stepping control, syncing of breakpoints and
 * watchpoints, and variable and expression queries. Some results come back as tasks. Others arrive
 * through the Paused, Resumed and LocalsReceived events, which a caller must subscribe to
 * beforehand. A separate interface raises output text along with a boolean flag.
 */
using System;
using System.Collections.Generic;
using Telsaren.Studio.ViewModels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Telsaren.DebugProtocol;

namespace Telsaren.Studio.Services;

public enum DebugCommand
{
    Continue,
    StepOver,
    StepInto,
    StepOut
}

public interface IDebugSession : IDisposable
{
    void Continue();
    void StepOver();
    void StepInto();
    void StepOut();
    void Pause();
    void Stop();
    void SetRunToCursor(string file, int line);
    /// <summary>
    /// The dictionary is keyed by file and line, so each source location holds at most one
    /// breakpoint entry.
    /// </summary>
    void SyncBreakpoints(IReadOnlyDictionary<(string file, int line), BreakpointInfo> breakpoints, bool breakOnException);
    void SyncWatchpoints(IReadOnlyList<WatchpointSpec> watchpoints);
    /// <summary>
    /// This returns nothing; the locals arrive later through the LocalsReceived event.
    /// </summary>
    void RequestLocals(int frameIndex);
    /// <summary>
    /// Fetches count variables starting at index start under a variables reference, so large
    /// collections can be read a page at a time.
    /// </summary>
    Task<IReadOnlyList<LocalVariableEntry>> GetVariableRangeAsync(int variablesReference, int start, int count, string? expressionPath);
    Task<LocalVariableEntry> EvaluateExpressionAsync(string displayName, string expression, int frameIndex);
    Task<IReadOnlyList<WatchExpressionEvaluation>> EvaluateWatchesAsync(
        IReadOnlyList<WatchExpressionSpec> watches,
        int frameIndex);
    event Action<DebugPauseSnapshot> Paused;
    event Action Resumed;
    event Action<int, List<LocalVariableEntry>> LocalsReceived;
}

public interface IDebugOutputSession
{
    event Action<string, bool>? OutputReceived;
}
