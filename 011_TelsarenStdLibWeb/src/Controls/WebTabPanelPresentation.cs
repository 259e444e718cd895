namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// TabPanel construction/property invariants shared by the native host
/// and the client state machine. Mask bit N denotes tab N disabled, and
/// SelectedTab == -1 denotes an unavailable panel.
/// </summary>
internal static class WebTabPanelPresentation
{
    /// <summary>
    /// Valid only for 1 to 16 tabs, with no mask bits at or above count. If every tab is disabled,
    /// selected must be -1; otherwise it must point to an enabled tab.
    /// </summary>
    public static bool IsValid(int count, long mask, long selected)
    {
        if (count is < 1 or > 16 ||
            mask < 0 || mask >= 1L << count)
            return false;

        var enabledCount = count - System.Numerics.BitOperations.PopCount((ulong)mask);
        if (enabledCount == 0) return selected == -1;
        return selected >= 0 && selected < count && (mask & (1L << (int)selected)) == 0;
    }
}
