using System.Diagnostics;
using System.Text.Json;
using Telsaren.VM;

namespace Telsaren.Profiler;

public enum ProfileMethodKind
{
    Telsaren,
    Native
}

/// <summary>One method's totals over the whole session.</summary>
public sealed record ProfileMethodResult
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public ProfileMethodKind Kind { get; init; }
    public string? File { get; init; }
    public int Line { get; init; }
    public long CallCount { get; init; }
    public TimeSpan TotalTime { get; init; }
    public TimeSpan SelfTime { get; init; }
    public TimeSpan AverageTime { get; init; }
    /// <summary>Self time as a percentage of the session's active time.</summary>
    public double Percentage { get; init; }
}

/// <summary>One method at one place in the call tree.</summary>
public sealed record ProfileCallNode
{
    public string MethodId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public ProfileMethodKind Kind { get; init; }
    public string? File { get; init; }
    public int Line { get; init; }
    public long CallCount { get; init; }
    public int RecursionCount { get; init; }
    public TimeSpan TotalTime { get; init; }
    public TimeSpan SelfTime { get; init; }
    public TimeSpan AverageTime { get; init; }
    /// <summary>Total time as a percentage of the session's active time.</summary>
    public double Percentage { get; init; }
    public IReadOnlyList<ProfileCallNode> Children { get; init; } = [];
}

/// <summary>A completed profile session.</summary>
public sealed record ProfileReport
{
    public string? SessionId { get; init; }
    public string? ProjectName { get; init; }
    public string? TargetName { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public ProfileCompletionKind Completion { get; init; }
    public TimeSpan WallDuration { get; init; }
    public TimeSpan ActiveDuration { get; init; }
    public bool WasTruncated { get; init; }
    public IReadOnlyList<ProfileMethodResult> Methods { get; init; } = [];
    public IReadOnlyList<ProfileCallNode> CallTreeRoots { get; init; } = [];
}

/// <summary>The JSON form a report travels and is saved in.</summary>
public static class ProfileJson
{
    public static string Serialize(ProfileReport report) => JsonSerializer.Serialize(report);

    /// <summary>Throws InvalidDataException for text that is not a report.</summary>
    public static ProfileReport Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<ProfileReport>(json)
                   ?? throw new InvalidDataException("The profile report is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The profile report is not valid JSON.", ex);
        }
    }
}

/// <summary>The time source a collector measures with.</summary>
public interface IProfileClock
{
    long Timestamp { get; }
    /// <summary>Timestamp ticks per second.</summary>
    long Frequency { get; }
    DateTimeOffset UtcNow { get; }
}

public sealed class StopwatchProfileClock : IProfileClock
{
    public long Timestamp => Stopwatch.GetTimestamp();
    public long Frequency => Stopwatch.Frequency;
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
