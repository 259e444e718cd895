using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

/// <summary>Script-owned automation operations.</summary>
public static class ScriptOperations
{
    /// <summary>Opaque operation id for waiting for the next workspace input submission.</summary>
    public const string ReadInputLineId = "script.input.read-line";

    /// <summary>Reads the next line submitted through the Studio workspace prompt as the current script input.</summary>
    public static AutomationOperationDescriptor ReadInputLine { get; } = new(ReadInputLineId, "ui.input",
        typeof(ScriptInputReadLineParameters), typeof(ScriptInputReadLineResult));
}

/// <summary>Parameters for script input read.</summary>
public sealed record ScriptInputReadLineParameters;

/// <summary>Completion result for a script input read waiter.</summary>
public sealed record ScriptInputReadLineResult([property: JsonPropertyName("text")] string Text);
