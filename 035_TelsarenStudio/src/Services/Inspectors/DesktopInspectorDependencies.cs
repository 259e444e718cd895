/*
 * Answers whether an inspector property name is in a fixed set flagged for rebuild; matching is
 * ordinal and case-sensitive, so "controltype" does not match, and a null name returns false.
 */
namespace Telsaren.Studio.Services.Inspectors;

internal static class DesktopInspectorDependencies
{
    private static readonly HashSet<string> Rebuild = new(StringComparer.Ordinal)
    {
        "ControlType", "IsDefault", "IsCancel", "BaseControlType",
        "LockLeft", "LockTop", "LockRight", "LockBottom", "IsLocked",
        "ParentControlName", "ParentTabIndex", "Multiline", "ColumnCount",
        "AllowFocus", "AllowFocusRing",
        "BackdropImageAsset", "BackdropStretch", "UseSeconds", "Use24HourClock",
        "MinuteIncrement", "SplitterManagedControls"
    };

    internal static bool RequiresRebuild(string property) => property is not null && Rebuild.Contains(property);
}
