/*
 * String constants name six on-screen placements for in-app notifications, with a membership check
 * for incoming values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Protocol;

public static class WebInAppNotificationPositions
{
    public const string TopLeading = "topLeading";
    public const string TopCentre = "topCentre";
    public const string TopTrailing = "topTrailing";
    public const string BottomLeading = "bottomLeading";
    public const string BottomCentre = "bottomCentre";
    public const string BottomTrailing = "bottomTrailing";

    /// <summary>
    /// Ordinal, case-sensitive match against the six constants: "topCentre" passes, but
    /// "TopCentre", "topCenter" or null return false.
    /// </summary>
    public static bool IsValid(string position)
    {
        return position == TopLeading
            || position == TopCentre
            || position == TopTrailing
            || position == BottomLeading
            || position == BottomCentre
            || position == BottomTrailing;
    }
}
