/*
 * Binds a named toolbar event to a method on a named owner; Clone copies all three strings into a
 * separate object.
 */
namespace Telsaren.Studio.Models;

/// <summary>A toolbar event handler binding.</summary>
public sealed class ToolbarHandlerBinding
{
    public string EventName { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public string MethodName { get; set; } = "";

    public ToolbarHandlerBinding Clone() => new()
    {
        EventName = EventName,
        OwnerName = OwnerName,
        MethodName = MethodName
    };
}
