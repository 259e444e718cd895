/*
 * Holds viewport breakpoints and the inclusive range a configured extra-wide threshold must fall
 * in; for example, 1024 is rejected and 1025 accepted.
 */
namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Invariants shared by Telsaren-defined browser responsive behaviour.
/// </summary>
public static class WebResponsiveGrid
{
    public const int ExtraWideDefaultThreshold = 1440;
    public const int ExtraWideMinimumThreshold = 1025;
    public const int ExtraWideMaximumThreshold = 7679;
    public const int MediumMinimumViewport = 600;
    public const int WideMinimumViewport = 1024;

    public static bool IsValidExtraWideThreshold(int threshold) =>
        threshold >= ExtraWideMinimumThreshold &&
        threshold <= ExtraWideMaximumThreshold;
}
