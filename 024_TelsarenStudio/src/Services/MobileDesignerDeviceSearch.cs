/*
 * Filters the bundled device catalogue by family and ranks the remaining presets against a
 * whitespace-separated query. Both the query and each display name pass through Normalise before
 * Score rates them; negative scores drop a preset, and lower scores sort first.
 */
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Services;

/// <summary>
/// Fuzzy device search over the bundled catalogue. Every query character must occur in order;
/// contiguous matches and tight groups rank first.
/// </summary>
internal static class MobileDesignerDeviceSearch
{
    internal static IReadOnlyList<MobileDesignerScenarioPreset> Find(
        string? query, MobileDesignerDeviceFamily family)
    {
        // A null separator array splits on whitespace. Tokens that normalise to nothing are
        // dropped, so an empty query scores every preset 0 and returns the whole family.
        var tokens = (query ?? "").Split(
                default(char[]),
                StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalise)
            .Where(token => token.Length > 0)
            .ToArray();
        // OrderBy is stable, so presets with equal scores keep their catalogue order.
        return MobileDesignerScenarioPresets.DeviceCatalogue
            .Where(preset => family == MobileDesignerDeviceFamily.All
                             || preset.DisplayName.StartsWith(
                                 family == MobileDesignerDeviceFamily.Iphone ? "iPhone" : "iPad",
                                 StringComparison.OrdinalIgnoreCase))
            .Select(preset => (preset, score: Score(Normalise(preset.DisplayName), tokens)))
            .Where(match => match.score >= 0)
            .OrderBy(match => match.score)
            .Select(match => match.preset)
            .ToArray();
    }

    private static string Normalise(string text) =>
        new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    private static int Score(string name, string[] tokens)
    {
        var score = 0;
        foreach (var token in tokens)
        {
            if (name.Contains(token, StringComparison.Ordinal))
                continue;
            // A digits-only token must occur contiguously, so "15" never matches a name whose 1
            // and 5 are apart.
            if (token.All(char.IsDigit))
                return -1;
            var cursor = 0;
            var first = -1;
            var last = -1;
            foreach (var character in token)
            {
                var at = name.IndexOf(character, cursor);
                if (at < 0)
                    return -1;
                first = first < 0 ? at : first;
                last = at;
                cursor = at + 1;
            }

            // A substring hit adds 0; otherwise the cost is 100 plus the gap of the greedy
            // leftmost match. For "ipro" in "iphone15pro" the hits are 0, 1, 9 and 10, giving 100
            // + (10 - 0 + 1 - 4) = 107.
            score += 100 + (last - first + 1 - token.Length);
        }

        return score;
    }
}
