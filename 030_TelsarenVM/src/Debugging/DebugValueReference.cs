/*
 * Identifies something the debugger can expand on a later request: a value's full member list,
 * just the control group of a value, or a class's shared members. The factories fix which of
 * Container and ClassInfo is set. A class reference never includes native properties.
 */
namespace Telsaren.VM.Debugging;

/// <summary>
/// A recursive inspection identity: a value, the control group of a value,
/// or the shared members of a class.
/// </summary>
public sealed class DebugValueReference
{
    public Value? Container { get; }
    public DebugClassInfo? ClassInfo { get; }
    public bool ControlsOnly { get; }
    public bool IncludeNativeProperties { get; }

    private DebugValueReference(
        Value? container,
        DebugClassInfo? classInfo,
        bool controlsOnly,
        bool includeNativeProperties)
    {
        Container = container;
        ClassInfo = classInfo;
        ControlsOnly = controlsOnly;
        IncludeNativeProperties = includeNativeProperties;
    }

    public static DebugValueReference ForValue(
        Value container,
        bool includeNativeProperties = true) =>
        new(container, null, false, includeNativeProperties);

    public static DebugValueReference ForControlGroup(
        Value owner,
        bool includeNativeProperties = true) =>
        new(owner, null, true, includeNativeProperties);

    public static DebugValueReference ForClassInfo(
        DebugClassInfo classInfo) =>
        new(null, classInfo, false, false);
}
