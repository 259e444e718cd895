/*
 * Toolbar density: Standard, the zero default, or Compact.
 */
namespace Telsaren.Studio.Models;

public enum ToolbarDocumentDensity
{
    Standard = 0,
    Compact = 1,
}
