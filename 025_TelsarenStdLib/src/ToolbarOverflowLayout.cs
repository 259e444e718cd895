/*
 * Splits toolbar candidates into items shown on the toolbar and items moved to an overflow menu,
 * and reports whether the overflow button shows. Partition drops hidden candidates, then calls
 * SelectPrimaryActions at most twice: once with the full width to decide whether the button is
 * needed, and again with the button's width taken off when it is shown. SelectPrimaryActions fits
 * actions greedily with MeasurePrimaryWidth, which measures the same separator-normalised list
 * that Partition later emits, so the measured width matches what is shown.
 */
namespace Telsaren.StdLib;

/// <summary>
/// Divides toolbar actions into primary actions and overflow actions.
/// </summary>
internal static class ToolbarOverflowLayout
{
    /// <summary>
    /// Used in place of a caller's available width that is zero, negative, NaN or infinite.
    /// </summary>
    internal const double DefaultAvailableWidth = 400;
    internal const double DefaultOverflowButtonWidth = 48;

    /// <summary>
    /// Preserves the supplied candidate order in both result lists.
    /// </summary>
    internal static ToolbarOverflowLayoutResult<T> Partition<T>(
        IEnumerable<ToolbarLayoutCandidate<T>> candidates,
        double availableWidth,
        ToolbarLayoutOverflowButtonMode overflowButtonMode,
        double overflowButtonWidth = DefaultOverflowButtonWidth)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // Index is the position among visible candidates only; it is the identity stored in the
        // selected sets and breaks ties between equal priorities.
        var visible = candidates
            .Where(static candidate => candidate.Visible)
            .Select(static (candidate, index) => new IndexedCandidate<T>(candidate, index))
            .ToArray();

        var normalisedAvailableWidth = NormaliseAvailableWidth(availableWidth);
        // Zero is a valid button width; negative or non-finite values fall back to the default.
        var normalisedButtonWidth = NormaliseNonNegativeWidth(
            overflowButtonWidth,
            DefaultOverflowButtonWidth);
        // This pass assumes no overflow button. It decides whether the button is needed, and it is
        // the final selection only when the button stays hidden.
        var preliminarySelection = SelectPrimaryActions(visible, normalisedAvailableWidth);

        // SelectPrimaryActions never selects actions or groups with the Always policy, so they
        // always land in the overflow menu and make an automatic-mode button show.
        var hasAlwaysOverflowAction = visible.Any(candidate =>
            candidate.Candidate.Kind is ToolbarLayoutItemKind.Action or ToolbarLayoutItemKind.Group
            && candidate.Candidate.Overflow == ToolbarLayoutOverflowPolicy.Always);

        var hasDisplacedAction = visible.Any(candidate =>
            candidate.Candidate.Kind is ToolbarLayoutItemKind.Action or ToolbarLayoutItemKind.Group
            && candidate.Candidate.Overflow == ToolbarLayoutOverflowPolicy.Automatic
            && !preliminarySelection.Contains(candidate.Index));

        // Any mode other than Always or Never shows the button only when some action or group goes
        // to the overflow menu.
        var overflowButtonIsVisible = overflowButtonMode switch
        {
            ToolbarLayoutOverflowButtonMode.Always => true,
            ToolbarLayoutOverflowButtonMode.Never => false,
            _ => hasAlwaysOverflowAction || hasDisplacedAction
        };

        // Reserving the button's width can push out more actions. For example, 400 available with
        // a 48 button leaves 352. A button wider than the space leaves 0, so only Never-policy
        // actions and zero-width automatic ones remain.
        var selected = overflowButtonIsVisible
            ? SelectPrimaryActions(
                visible,
                Math.Max(0, normalisedAvailableWidth - normalisedButtonWidth))
            : preliminarySelection;

        // Separators and spacers always stay on the toolbar; separators left adjacent or at an end
        // by removed actions are collapsed here.
        var primaryToolbarItems = NormaliseSeparators(visible.Where(candidate =>
                candidate.Candidate.Kind == ToolbarLayoutItemKind.Separator
                || candidate.Candidate.Kind is ToolbarLayoutItemKind.Spacer or ToolbarLayoutItemKind.FlexibleSpace
                || (candidate.Candidate.Kind is ToolbarLayoutItemKind.Action or ToolbarLayoutItemKind.Group
                    && selected.Contains(candidate.Index))))
            .Select(static candidate => candidate.Candidate.Item)
            .ToArray();

        // Spacers are not carried into the menu, and the menu list is built even when the button
        // is hidden.
        var overflowMenuItems = NormaliseSeparators(visible.Where(candidate =>
                candidate.Candidate.Kind == ToolbarLayoutItemKind.Separator
                || (candidate.Candidate.Kind is ToolbarLayoutItemKind.Action or ToolbarLayoutItemKind.Group
                    && !selected.Contains(candidate.Index))))
            .Select(static candidate => candidate.Candidate.Item)
            .ToArray();

        return new ToolbarOverflowLayoutResult<T>(
            primaryToolbarItems,
            overflowMenuItems,
            overflowButtonIsVisible);
    }

    private static HashSet<int> SelectPrimaryActions<T>(
        IReadOnlyList<IndexedCandidate<T>> visible,
        double availableWidth)
    {
        // Never-policy actions and groups are kept unconditionally, even when they alone exceed
        // the width; in that case every automatic action with a positive width is rejected.
        var selected = visible
            .Where(candidate => candidate.Candidate.Kind is ToolbarLayoutItemKind.Action or ToolbarLayoutItemKind.Group
                && candidate.Candidate.Overflow == ToolbarLayoutOverflowPolicy.Never)
            .Select(static candidate => candidate.Index)
            .ToHashSet();

        // Higher OverflowPriority is tried first, and equal priorities keep toolbar order.
        var automaticActions = visible
            .Where(candidate => candidate.Candidate.Kind is ToolbarLayoutItemKind.Action or ToolbarLayoutItemKind.Group
                && candidate.Candidate.Overflow == ToolbarLayoutOverflowPolicy.Automatic)
            .OrderByDescending(static candidate => candidate.Candidate.OverflowPriority)
            .ThenBy(static candidate => candidate.Index);

        // This is a greedy fit: an action that does not fit is skipped, but later smaller ones may
        // still fit. With 100 available and automatic A (priority 2, width 60), B (1, 50) and C
        // (1, 30), A gives 60, B gives 110 and is removed, and C gives 90 and stays.
        foreach (var action in automaticActions)
        {
            selected.Add(action.Index);
            if (MeasurePrimaryWidth(visible, selected) > availableWidth)
            {
                selected.Remove(action.Index);
            }
        }

        return selected;
    }

    /// <summary>
    /// Sums the primary widths of what the toolbar would show for this selection after separator
    /// normalisation, so dropped separators cost nothing; negative or non-finite widths count as 0.
    /// </summary>
    private static double MeasurePrimaryWidth<T>(
        IReadOnlyList<IndexedCandidate<T>> visible,
        IReadOnlySet<int> selected) =>
        NormaliseSeparators(visible.Where(candidate =>
                candidate.Candidate.Kind == ToolbarLayoutItemKind.Separator
                || candidate.Candidate.Kind is ToolbarLayoutItemKind.Spacer or ToolbarLayoutItemKind.FlexibleSpace
                || (candidate.Candidate.Kind is ToolbarLayoutItemKind.Action or ToolbarLayoutItemKind.Group
                    && selected.Contains(candidate.Index))))
            .Sum(candidate => NormaliseNonNegativeWidth(candidate.Candidate.PrimaryWidth, 0));

    /// <summary>
    /// Drops leading separators, collapses runs of separators into one and drops trailing ones,
    /// keeping order, so [Sep, A, Sep, Sep, B, Sep] becomes [A, Sep, B]. A spacer between two
    /// separators breaks the run, so both separators are kept.
    /// </summary>
    private static List<IndexedCandidate<T>> NormaliseSeparators<T>(
        IEnumerable<IndexedCandidate<T>> source)
    {
        var normalised = new List<IndexedCandidate<T>>();

        foreach (var candidate in source)
        {
            var isSeparator = candidate.Candidate.Kind == ToolbarLayoutItemKind.Separator;
            var previousWasSeparator = normalised.Count > 0
                && normalised[^1].Candidate.Kind == ToolbarLayoutItemKind.Separator;

            if (!isSeparator || (normalised.Count > 0 && !previousWasSeparator))
            {
                normalised.Add(candidate);
            }
        }

        while (normalised.Count > 0
            && normalised[^1].Candidate.Kind == ToolbarLayoutItemKind.Separator)
        {
            normalised.RemoveAt(normalised.Count - 1);
        }

        return normalised;
    }

    /// <summary>
    /// Zero is treated as invalid here and falls back to the default, unlike the button and item
    /// widths.
    /// </summary>
    private static double NormaliseAvailableWidth(double value) =>
        double.IsFinite(value) && value > 0 ? value : DefaultAvailableWidth;

    private static double NormaliseNonNegativeWidth(double value, double fallback) =>
        double.IsFinite(value) && value >= 0 ? value : fallback;

    private sealed record IndexedCandidate<T>(
        ToolbarLayoutCandidate<T> Candidate,
        int Index);
}
