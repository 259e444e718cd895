namespace Telsaren.Studio.Services.AI;

/// <summary>
/// Definition of a callable tool for the AI.
/// </summary>
public class ChatToolDefinition
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public List<ChatToolParameter> Parameters { get; init; } = [];
}

/// <summary>
/// A parameter for a ChatToolDefinition.
/// </summary>
public class ChatToolParameter
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "string";
    public string Description { get; init; } = "";
    /// <summary>
    /// Parameters are required unless they opt out, and untyped ones are treated as strings.
    /// </summary>
    public bool Required { get; init; } = true;
}
