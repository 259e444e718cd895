/*
 * Holds one documentation search hit with its section, match kind, term counts and score.
 */
namespace Telsaren.Studio.Services;

internal sealed record DocSearchMatch(
    DocSection Section, DocSearchMatchKind MatchKind, int MatchedTermCount, int QueryTermCount, int Score);
