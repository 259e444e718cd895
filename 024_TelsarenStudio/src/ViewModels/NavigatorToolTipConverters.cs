using Avalonia.Data.Converters;
using System;
using System.Linq;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Value converters for the navigator (browser) tab: the git status
/// indicator visibility and the scope tooltip.
/// </summary>
public static class NavigatorToolTipConverters
{
    /// <summary>
    /// True only when the first binding (overlay enabled) and second (git node) are both boolean
    /// true; fewer than two values, unset or non-bool values give false.
    /// </summary>
    public static readonly IMultiValueConverter GitIndicatorVisible =
        new FuncMultiValueConverter<object?, bool>(values =>
        {
            var valueList = values.ToList();
            return valueList.Count >= 2
                && valueList[0] is bool overlayEnabled && overlayEnabled
                && valueList[1] is bool isGitNode && isGitNode;
        });

    /// <summary>
    /// Scope tooltip for a navigator row: the first value as text when the
    /// second value is <see langword="true"/> and the text is not blank;
    /// otherwise <see langword="null"/> so no tooltip shows.
    /// </summary>
    public static readonly IMultiValueConverter ScopeToolTip =
        new FuncMultiValueConverter<object?, object?>(values =>
        {
            var valueList = values.ToList();
            // Only a boxed boolean true enables the tooltip; null, false or non-bool values
            // suppress it.
            if (valueList.Count < 2 || valueList[1] is not true)
            {
                return null;
            }
            var toolTip = valueList[0] as string;
            // Blank text gives null, not an empty string, so no empty tooltip popup appears.
            return string.IsNullOrWhiteSpace(toolTip) ? null : toolTip;
        });
}
