using System;
using System.Diagnostics;
using System.IO;

namespace Telsaren.Studio.Services;

// Measure an explicit Studio phase and always send it to the installed Studio's
// trace listeners. Set TELSAREN_STUDIO_STARTUP_LOG to a file path to retain the
// same local measurement for investigation.
internal sealed class StudioOpeningTiming : IDisposable
{
    /// <summary>
    /// Static, so timings disposed on different threads do not interleave writes to the shared log
    /// file.
    /// </summary>
    private static readonly object LogLock = new();
    private readonly string _stage;
    private readonly long _started;

    public StudioOpeningTiming(string stage)
    {
        _stage = stage;
        // Raw Stopwatch ticks; GetElapsedTime turns them into a TimeSpan, so a 1234567-tick span
        // at 10 MHz logs as 123.5 ms.
        _started = Stopwatch.GetTimestamp();
    }

    public void Dispose()
    {
        var elapsed = Stopwatch.GetElapsedTime(_started);
        var entry = $"{DateTimeOffset.UtcNow:O} Studio opening: {_stage}: {elapsed.TotalMilliseconds:F1} ms";
        Trace.WriteLine(entry);

        var path = Environment.GetEnvironmentVariable("TELSAREN_STUDIO_STARTUP_LOG");
        // Unset or empty turns off file logging; Trace output has already been written.
        if (path is not { Length: > 0 })
            return;
        // Only IO and access errors are caught; other exceptions such as an invalid path format
        // still reach the caller of Dispose.
        try
        {
            lock (LogLock)
                File.AppendAllText(path, entry + Environment.NewLine);
        }
        catch (IOException)
        {
            // The fixed Trace output above remains the required measurement path.
        }
        catch (UnauthorizedAccessException)
        {
            // A caller-specified diagnostics path may be unavailable after startup.
        }
    }
}
