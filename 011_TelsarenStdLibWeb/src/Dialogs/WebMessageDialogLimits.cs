/*
 * Limits for message dialogs, along with their icon and button enums. IconCount is 5, matching the
 * five members of WebMessageDialogIconValue.
 */
namespace Telsaren.StdLib.Web.Dialogs;

public static class WebMessageDialogLimits
{
    public const int IconCount = 5;
    public const int MaximumSessionDialogs = 8;
    public const int MaximumTitleLength = 256;
    public const int MaximumTextLength = 2048;
    public const int MaximumCaptionLength = 256;
}

public enum WebMessageDialogIconValue
{
    None,
    Note,
    Caution,
    Stop,
    Question
}

public enum WebMessageDialogButtonValue
{
    Action,
    Cancel,
    Alternate
}
