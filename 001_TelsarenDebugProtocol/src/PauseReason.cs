/*
 * Lists why execution stopped: breakpoint, step, pause, exception, run-to-cursor or watchpoint.
 */
namespace Telsaren.DebugProtocol;

public enum PauseReason
{
    Breakpoint,

    Step,

    Pause,

    Exception,

    RunToCursor,

    Watchpoint,
}
