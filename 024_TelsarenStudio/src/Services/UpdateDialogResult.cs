/*
 * The choices a user can make in the update dialog.
 */
namespace Telsaren.Studio.Services;

public enum UpdateDialogResult
{
    Later,
    Skip
}
