/*
 * How closely a documentation search hit matches the query's terms.
 */
namespace Telsaren.Studio.Services;

internal enum DocSearchMatchKind
{
    ExactPhrase,
    AllTerms,
    PartialTerms
}
