namespace Telsaren.Studio.Services.AI;

/// <summary>
/// A tool call the assistant asked for; ArgumentsJson is kept as the raw text the provider sent.
/// </summary>
public sealed class ToolCallRecord
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string ArgumentsJson { get; set; } = "{}";

    public ProviderContinuation? Continuation { get; set; }
}
