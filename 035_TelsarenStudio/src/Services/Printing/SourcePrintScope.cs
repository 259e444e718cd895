/*
 * What to print: the current item, selected items, or the whole solution.
 */
namespace Telsaren.Studio.Services.Printing;

public enum SourcePrintScope
{
    CurrentItem = 0,
    SelectedItems = 1,
    WholeSolution = 2,
}
