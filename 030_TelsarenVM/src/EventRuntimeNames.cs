namespace Telsaren.VM;

/// <summary>
/// Hidden instance field used to keep typed <c>Event</c> sugar independent of
/// ordinary script-visible property names.
/// </summary>
public static class EventRuntimeNames
{
    /// <summary>
    /// The "$" prefix keeps these names apart from ordinary property names, and the type name
    /// separates same-named events of different declaring types.
    /// </summary>
    public static string EventField(string declaringTypeName, string eventName) =>
        "$event_" + declaringTypeName + "." + eventName;
}
