/*
 * Whether the toolbar overflow button shows automatically, always, or never.
 */
namespace Telsaren.Studio.Models;

public enum ToolbarDocumentOverflowButtonVisibility
{
    Automatic = 0,
    Always = 1,
    Never = 2,
}
