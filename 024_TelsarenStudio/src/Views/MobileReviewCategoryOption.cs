/*
 * Picker entry that shows a category id in title case, so "HEALTH_AND_FITNESS" becomes "Health And
 * Fitness".
 */
using System.Globalization;

namespace Telsaren.Studio.Views;

internal sealed record MobileReviewCategoryOption(string Id)
{
    public override string ToString() =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
            Id.Replace('_', ' ').ToLowerInvariant());
}
