/*
 * Enumerates who wrote a chat message and the states a tool call can be in.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

public enum ChatRole
{
    User,
    Assistant
}

public enum ToolCallOutcome
{
    Running,
    Succeeded,
    Failed
}
