/*
 * Chooses whether the control library lists items by section or alphabetically.
 */
namespace Telsaren.Studio.Models;

public enum ControlLibraryViewMode
{
    Sections = 0,
    Alphabetical = 1,
}
