using Telsaren.Compiler;
using Telsaren.DebugProtocol;

namespace Telsaren.Studio.Services;

/// <summary>What a debug target reported when it paused, with the place it stopped at.</summary>
public sealed record DebugPauseSnapshot(PausedEvent Event)
{
    public SourceLocation Location => new(Event.File, Event.Line, 0);
}
