/*
 * Fixed slot dimensions from which heights are derived: a span of n rows covers n pitches minus
 * one trailing gap. RowCapacity works out how many rows fit inside a container of a given span
 * once its insets are removed.
 */
namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Canonical Web grid-slot geometry.
/// </summary>
public static class WebSlotGeometry
{
    public const int ColumnGap = 16;
    public const int RowGap = 12;
    public const int RowHeight = 38;
    public const int RowPitch = RowHeight + RowGap;
    public const int GroupBoxHorizontalInset = 13;
    public const int GroupBoxCaptionContentTopInset = 33;
    public const int GroupBoxContentTopInset = 9;
    public const int GroupBoxBottomInset = 13;
    public const int TabPanelHorizontalInset = 13;
    public const int TabPanelContentTopInset = 58;
    public const int TabPanelBottomInset = 13;
    public const int PagePanelHorizontalInset = 0;
    public const int PagePanelContentTopInset = 0;
    public const int PagePanelBottomInset = 0;

    /// <summary>Returns one slot plus the row-height deltas between its rows.</summary>
    public static double HeightForSpan(int span) =>
        Math.Max(1, span) * (double)RowPitch - RowGap;

    public static int RowCapacity(string ownerType, int ownerRowSpan)
    {
        // Example: a TabPanel spanning 5 rows is 5*50-12=238 high; removing insets 58 and 13
        // leaves 167, adding one gap gives 179, and dividing by 50 gives 3 rows. Any result below
        // 1 becomes 1.
        static int Capacity(int top, int bottom, int rowSpan) =>
            (int)Math.Clamp(
                (Math.Max(1, rowSpan) * (long)RowPitch - RowGap - top - bottom + RowGap) / RowPitch,
                1,
                int.MaxValue);
        // Any other owner type, including a GroupBox, uses the captioned GroupBox insets.
        return ownerType switch
        {
            "TabPanel" => Capacity(TabPanelContentTopInset, TabPanelBottomInset, ownerRowSpan),
            "PagePanel" => Capacity(PagePanelContentTopInset, PagePanelBottomInset, ownerRowSpan),
            _ => Capacity(GroupBoxCaptionContentTopInset, GroupBoxBottomInset, ownerRowSpan)
        };
    }
}
