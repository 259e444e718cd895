/*
 * Summarizes one instance by id, solution display name, Studio product version and availability.
 * Each positional parameter is redeclared with new and initialized from itself, so a
 * JsonPropertyName attribute can fix its camelCase JSON name.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.ExternalAgents;

public sealed record ExternalAgentInstanceSummary(
    string InstanceId,
    string SolutionDisplayName,
    string StudioProductVersion,
    bool Available)
{
    [JsonPropertyName("instanceId")]
    public new string InstanceId { get; init; } = InstanceId;

    [JsonPropertyName("solutionDisplayName")]
    public new string SolutionDisplayName { get; init; } = SolutionDisplayName;

    [JsonPropertyName("studioProductVersion")]
    public new string StudioProductVersion { get; init; } = StudioProductVersion;

    [JsonPropertyName("available")]
    public new bool Available { get; init; } = Available;
}
