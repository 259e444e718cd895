using System.Collections.Generic;

namespace Telsaren.Studio.Services;

/// <summary>
/// The Studio's debugger state across runs: breakpoints by file and line, the pending
/// run-to-cursor target, and the debug session of the current local run. A finished session is
/// replaced by a fresh listening one when the next run asks for it.
/// </summary>
internal sealed class StudioDebugger
{
    private readonly object _lock = new();
    private readonly Dictionary<(string File, int Line), BreakpointInfo> _breakpoints = new();
    private RemoteDebugSession? _session;

    public RemoteDebugSession Session
    {
        get
        {
            lock (_lock)
            {
                if (_session is null || _session.IsTerminated)
                {
                    _session?.Dispose();
                    _session = new RemoteDebugSession();
                }
                return _session;
            }
        }
    }

    /// <summary>Empty file and line -1 mean no run-to-cursor target.</summary>
    public (string File, int Line) RunToCursor { get; private set; } = ("", -1);

    public IReadOnlyDictionary<(string File, int Line), BreakpointInfo> Breakpoints
    {
        get
        {
            lock (_lock)
                return new Dictionary<(string File, int Line), BreakpointInfo>(_breakpoints);
        }
    }

    public void AddBreakpoint(string file, int line, string? condition = null)
    {
        lock (_lock)
            _breakpoints[(file, line)] = new BreakpointInfo { Condition = condition };
    }

    public void RemoveBreakpoint(string file, int line)
    {
        lock (_lock)
            _breakpoints.Remove((file, line));
    }

    public void SetBreakpointCondition(string file, int line, string? condition)
    {
        lock (_lock)
        {
            if (_breakpoints.TryGetValue((file, line), out var breakpoint))
                breakpoint.Condition = condition;
        }
    }

    public void ClearAllBreakpoints()
    {
        lock (_lock)
            _breakpoints.Clear();
    }

    public void SetRunToCursor(string file, int line)
    {
        RunToCursor = (file, line);
        RemoteDebugSession? session;
        lock (_lock)
            session = _session;
        if (session is { IsTerminated: false } && line > 0)
            session.SetRunToCursor(file, line);
    }

    /// <summary>Asks the current run to stop; the run that owns the session stops the app.</summary>
    public void RequestStop()
    {
        RemoteDebugSession? session;
        lock (_lock)
            session = _session;
        session?.RequestStop();
    }
}
