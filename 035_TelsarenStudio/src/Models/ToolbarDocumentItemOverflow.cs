/*
 * When a toolbar item goes to overflow: automatically, always, or never.
 */
namespace Telsaren.Studio.Models;

public enum ToolbarDocumentItemOverflow
{
    Automatic = 0,
    Always = 1,
    Never = 2,
}
