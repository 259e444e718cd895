/*
 * Pairs a keyword's name and description with a documentation section id.
 */
namespace Telsaren.Studio.Services;

internal sealed record DocumentedKeyword(string Name, string Description, string SectionId);
