/*
 * Reports whether any inspector sections are collapsed and expands all of them.
 */
namespace Telsaren.Studio.Views;

internal interface IInspectorSectionExpansion
{
    bool HasCollapsedSections { get; }
    void ExpandAllSections();
}
