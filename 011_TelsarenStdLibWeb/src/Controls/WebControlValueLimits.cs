/*
 * Caps on control values: single string length, collection item count, per-item string length,
 * aggregate collection string bytes and event value count.
 */
namespace Telsaren.StdLib.Web.Controls;

public static class WebControlValueLimits
{
    public const int MaximumStringLength = 65_536;
    public const int MaximumCollectionItems = 1_000;
    public const int MaximumCollectionStringLength = 1_024;
    public const int MaximumAggregateCollectionStringBytes = 131_072;
    public const int MaximumEventValues = 16;
}
