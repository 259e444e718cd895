/*
 * Shows a category id as title case, e.g. "GAME_PUZZLE" becomes "Game Puzzle".
 */
using System.Globalization;

namespace Telsaren.Studio.Views;

internal sealed record MobileReviewCategoryOption(string Id)
{
    public override string ToString() =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
            Id.Replace('_', ' ').ToLowerInvariant());
}
